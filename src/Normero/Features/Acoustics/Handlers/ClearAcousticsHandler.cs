/*
 * Message shapes for clearing acoustics: an empty request and a reply with a success flag and an
 * optional error.
 */
namespace Normero.Features.Acoustics.Handlers;

public class ClearAcousticsRequest { }

public class ClearAcousticsResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}
