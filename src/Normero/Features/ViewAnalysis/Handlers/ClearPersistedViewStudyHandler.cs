/*
 * Request and response shapes for clearing a persisted view study, reporting success or an error.
 */
namespace Normero.Features.ViewAnalysis.Handlers;

public class ClearPersistedViewStudyRequest
{
}

public class ClearPersistedViewStudyResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
}
