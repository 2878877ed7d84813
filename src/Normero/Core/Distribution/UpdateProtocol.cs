namespace Normero.Core.Distribution;

using System.Text.Json.Serialization;

/// <summary>Request for the current Normero update status.</summary>
public sealed class GetUpdateStatusRequest { }

/// <summary>Response containing the package update availability.</summary>
public sealed class GetUpdateStatusResponse
{
    public bool Available { get; set; }
    public string? CurrentVersion { get; set; }
    public string? LatestVersion { get; set; }
    public string? ReleaseUrl { get; set; }

    /// <summary>
    /// These two properties carry fixed camelCase JSON names whatever naming options the serializer
    /// uses.
    /// </summary>
    [JsonPropertyName("shouldNotify")]
    public bool ShouldNotify { get; set; }

    [JsonPropertyName("lastUpdateError")]
    public string? LastUpdateError { get; set; }
    public string? Error { get; set; }
}

/// <summary>Request to snooze an available update notification.</summary>
public sealed class SnoozeUpdateRequest
{
    public string? Version { get; set; }
    public int? Days { get; set; }
}

/// <summary>Response after snoozing an available update notification.</summary>
public sealed class SnoozeUpdateResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}

/// <summary>Request to check whether the active document has unsaved changes or no file path.</summary>
public sealed class GetDocStatusRequest { }

/// <summary>Response with the active document status.</summary>
public sealed class GetDocStatusResponse
{
    /// <summary>
    /// Untitled means the document has no file path yet, so saving it opens a Save As dialog.
    /// </summary>
    public bool Modified { get; set; }
    public bool Untitled { get; set; }
    public string Name { get; set; } = string.Empty;
}

/// <summary>Request to install a target Normero package update.</summary>
public sealed class InstallUpdateRequest
{
    public string? Version { get; set; }

    /// <summary>"save" | other.</summary>
    public string? SaveBehavior { get; set; }
}

/// <summary>Response after scheduling an update install.</summary>
public sealed class InstallUpdateResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }

    /// <summary>True when Rhino has been scheduled to exit on the UI thread.</summary>
    public bool ExitScheduled { get; set; }
}
