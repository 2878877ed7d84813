/*
 * Message shapes for listing acoustic sources. Sources may be null. Each entry carries a string
 * id, name and type, and the type defaults to "Road".
 */
using System;
using System.Collections.Generic;

namespace Normero.Features.Acoustics.Handlers;

public class GetAcousticSourcesRequest { }

public class GetAcousticSourcesResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public List<AcousticSourceInfo>? Sources { get; set; }
}

public class AcousticSourceInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = "Road";
}
