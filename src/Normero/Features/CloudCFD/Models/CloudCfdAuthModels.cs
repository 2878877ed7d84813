namespace Normero.Features.CloudCFD.Models;

/// <summary>Request to authenticate with Compute API via Infinity SSO or direct username/password.</summary>
public sealed class CloudCfdAuthRequest
{
    /// <summary>Username for direct authentication.</summary>
    public string? Username { get; set; }
    /// <summary>Password for direct authentication.</summary>
    public string? Password { get; set; }
    /// <summary>Infinity OIDC id_token from kv['refresh_token'].</summary>
    public string? KvToken { get; set; }
}

/// <summary>Result of Compute API authentication attempt.</summary>
public sealed class CloudCfdAuthResponse
{
    /// <summary>
    /// The client's authentication result never has this and NeedsAccount true together: a 401
    /// gives NeedsAccount true with Success false.
    /// </summary>
    public bool Success { get; set; }
    /// <summary>True if user has no Compute API account (shows registration form).</summary>
    public bool NeedsAccount { get; set; }
    public string? Username { get; set; }
    public string? Error { get; set; }
}

/// <summary>Request to run the CFD mesh preview.</summary>
public sealed class CloudCfdPreviewRequest
{
    /// <summary>Cell size override (0 = auto).</summary>
    public int? CellSize { get; set; }
    /// <summary>Wind directions override (0 = auto).</summary>
    public int? Directions { get; set; }
    /// <summary>Cpu count override (0 = auto).</summary>
    public int? Cpus { get; set; }
    /// <summary>Case type: "Auto", "Pedestrian_Wind_Comfort", etc.</summary>
    public string? CaseType { get; set; }
    /// <summary>Technical config JSON overrides.</summary>
    public string? ConfigOverrides { get; set; }
    /// <summary>Absolute path to EPW weather file on disk.</summary>
    public string? EpwPath { get; set; }
    /// <summary>Preserve the domain box in the export.</summary>
    public bool ShowDomainBox { get; set; }
    /// <summary>Skip SetupConduit for debug/inspection.</summary>
    public bool DisableSetupConduit { get; set; }
}

/// <summary>Result of running the CFD mesh preview.</summary>
public sealed class CloudCfdPreviewResponse
{
    public bool Success { get; set; }
    public string? Info { get; set; }
    public int CellEstimate { get; set; }
    /// <summary>
    /// Null unless a preview actually computed a domain; check before indexing.
    /// </summary>
    public double[]? DomainMin { get; set; }
    public double[]? DomainMax { get; set; }
    public string? Error { get; set; }
    /// <summary>Message from layer/context assignment (e.g., classification status).</summary>
    public string? LayerMessage { get; set; }
    /// <summary>EPW-derived cell size recommendation (null if no EPW or weather XML unavailable).</summary>
    public int? RecommendedCellSize { get; set; }
    /// <summary>EPW-derived CPU recommendation (null if no EPW).</summary>
    public int? RecommendedCpus { get; set; }
    /// <summary>EPW-derived casetype recommendation (null if no EPW or weather XML unavailable).</summary>
    public string? RecommendedCaseType { get; set; }
    /// <summary>Path to the extracted EPW file in the temp directory (optional, used for preview).</summary>
    public string? EpwLocation { get; set; }
    /// <summary>Prevailing wind direction from EPW, in degrees (0-360, meteorological: direction wind FROM).</summary>
    public float? PrevailingDirectionDeg { get; set; }
    /// <summary>Mean wind speed from EPW, in m/s.</summary>
    public float? MeanWindSpeedMps { get; set; }
    /// <summary>EPW-derived wind direction count (null if no EPW or direction data unavailable).</summary>
    public int? RecommendedDirections { get; set; }
    /// <summary>All 36-degree-bin angles derived from the weibull THWSPD table (for preview plotting).</summary>
    public List<float>? EpwAngles { get; set; }
}

/// <summary>Request to submit a new CFD compute job.</summary>
public sealed class CloudCfdSubmitRequest
{
    /// <summary>Project title.</summary>
    public string ProjectName { get; set; } = "";
    /// <summary>Project task/row name.</summary>
    public string TaskName { get; set; } = "";
    /// <summary>Project number for step-1 search (optional).</summary>
    public string? ProjectNumber { get; set; }
    /// <summary>Task comment.</summary>
    public string? Comment { get; set; }
    /// <summary>Cell size override.</summary>
    public int? CellSize { get; set; }
    /// <summary>Wind directions override.</summary>
    public int? Directions { get; set; }
    /// <summary>Cpu count override.</summary>
    public int? Cpus { get; set; }
    /// <summary>Case type.</summary>
    public string? CaseType { get; set; }
    /// <summary>Roughness level.</summary>
    public double? Roughness { get; set; }
    /// <summary>Technical config JSON overrides.</summary>
    public string? ConfigOverrides { get; set; }
    /// <summary>EPW weather file path.</summary>
    public string? EpwPath { get; set; }
}

/// <summary>Result of submitting a new compute job.</summary>
public sealed class CloudCfdSubmitResponse
{
    /// <summary>
    /// Check Success before reading Job or Error, since both are nullable.
    /// </summary>
    public bool Success { get; set; }
    public CfdJobState? Job { get; set; }
    public string? Error { get; set; }
}
