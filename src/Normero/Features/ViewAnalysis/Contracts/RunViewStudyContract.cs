using System.Collections.Generic;
using Normero.Features.ViewAnalysis.Core;

namespace Normero.Features.ViewAnalysis.Contracts;

public class RunViewStudyRequest
{
    public List<string>? ObserverObjectIds { get; set; }
    public List<string>? TargetObjectIds { get; set; }
    public List<string>? ObstacleObjectIds { get; set; }
    public List<string>? ObserverGroupNames { get; set; }
    public List<string>? TargetGroupNames { get; set; }
    public List<string>? ObstacleGroupNames { get; set; }
    public ViewStudyConfig? Config { get; set; }

    /// <summary>
    /// When true, results are applied to the preview by per-face
    /// ObjectColor.
    /// </summary>
    public bool UseFaceColoring { get; set; } = false;

    /// <summary>
    /// Colors for the DisplayMaterial gradient, passed from the client.
    /// </summary>
    public List<string>? GradientColors { get; set; }

    // ── Edge rendering ──
    /// <summary>Enable edges on colorized surfaces.</summary>
    public bool ShowEdges { get; set; } = true;
    /// <summary>Thickness of rendered edges.</summary>
    public float EdgeThickness { get; set; } = 1.0f;
    /// <summary>Edge color in web hex format (e.g. "#80808080").</summary>
    public string EdgeColor { get; set; } = "#80808080";
}

public class RunViewStudyResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Per-surface aggregated results.
    /// </summary>
    public List<ViewStudyResult>? Results { get; set; }
    public ViewStudyConfig? Config { get; set; }
    /// <summary>
    /// Identifies which open document the results belong to, so a client can ignore replies for a
    /// different document.
    /// </summary>
    public uint DocSerial { get; set; }
}

public class EnableLiveViewStudyRequest
{
    public List<string>? ObserverObjectIds { get; set; }
    public List<string>? TargetObjectIds { get; set; }
    public List<string>? ObstacleObjectIds { get; set; }
    public List<string>? ObserverGroupNames { get; set; }
    public List<string>? TargetGroupNames { get; set; }
    public List<string>? ObstacleGroupNames { get; set; }
    public ViewStudyConfig? Config { get; set; }
    /// <summary>
    /// Same default radius as in UpdateLiveViewStudyRequest, so an update that leaves it unset
    /// keeps the enabled value.
    /// </summary>
    public float InvalidationRadius { get; set; } = 200f;
    /// <summary>Use per-face ObjectColor.</summary>
    public bool UseFaceColoring { get; set; } = false;
    /// <summary>Gradient colors for DisplayMaterial mode.</summary>
    public List<string>? GradientColors { get; set; }

    // ── Edge rendering ──
    public bool ShowEdges { get; set; } = true;
    public float EdgeThickness { get; set; } = 1.0f;
    public string EdgeColor { get; set; } = "#80808080";
}

public class EnableLiveViewStudyResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public bool IsLiveMode { get; set; }
    /// <summary>
    /// Ties live mode to one document; replies from another document can be told apart by this
    /// serial.
    /// </summary>
    public uint DocSerial { get; set; }
}

public class DisableLiveViewStudyRequest
{
}

public class DisableLiveViewStudyResponse
{
    public bool Success { get; set; }
    public bool IsLiveMode { get; set; }
    public string? Error { get; set; }
}

public class UpdateLiveViewStudyRequest
{
    public List<string>? ObserverObjectIds { get; set; }
    public List<string>? TargetObjectIds { get; set; }
    public List<string>? ObstacleObjectIds { get; set; }
    public List<string>? ObserverGroupNames { get; set; }
    public List<string>? TargetGroupNames { get; set; }
    public List<string>? ObstacleGroupNames { get; set; }
    public ViewStudyConfig? Config { get; set; }
    public float InvalidationRadius { get; set; } = 200f;
    public bool UseFaceColoring { get; set; } = false;
    public List<string>? GradientColors { get; set; }

    // ── Edge rendering ──
    public bool ShowEdges { get; set; } = true;
    public float EdgeThickness { get; set; } = 1.0f;
    public string EdgeColor { get; set; } = "#80808080";
}

public class UpdateLiveViewStudyResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public uint DocSerial { get; set; }
}

public class GetViewStudyStateRequest
{
}

public class GetViewStudyStateResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public ViewStudyConfig? Config { get; set; }
    public bool IsLiveMode { get; set; }
    public int ObserverCount { get; set; }
    public int TargetCount { get; set; }
    public int ObstacleCount { get; set; }
    public float InvalidationRadius { get; set; }
    public bool UseFaceColoring { get; set; }

    // ── Edge rendering ──
    public bool ShowEdges { get; set; }
    public float EdgeThickness { get; set; }
    /// <summary>
    /// Edge color in web hex format (e.g. "#80808080").
    /// </summary>
    public string EdgeColor { get; set; } = "#80808080";
    /// <summary>
    /// Per-surface results from the last computation.
    /// </summary>
    public List<ViewStudyResult>? CachedResults { get; set; }
    /// <summary>
    /// Null until a computation has run.
    /// </summary>
    public System.DateTime? LastAnalysisTime { get; set; }

    // ── Editable config ──
    /// <summary>Observer layer names from the live controller.</summary>
    public List<string>? ObserverGroupNames { get; set; }
    /// <summary>Target layer names from the live controller.</summary>
    public List<string>? TargetGroupNames { get; set; }
    /// <summary>Obstacle layer names from the live controller.</summary>
    public List<string>? ObstacleGroupNames { get; set; }

    /// <summary>
    /// The document serial the live controller belongs to.
    /// </summary>
    public uint DocSerial { get; set; }
}

// ── Visibility snapshot comparison contracts ───────────────────────────

public class ViewCaptureSnapshotRequest
{
}

public class ViewCaptureSnapshotResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// The slot that was written by this capture.
    /// </summary>
    public int ActiveSlot { get; set; }
    public bool HasSlot1 { get; set; }
    public bool HasSlot2 { get; set; }
}

public class ViewShowSnapshotRequest
{
    /// <summary>1 or 2.</summary>
    public int Slot { get; set; }
}

public class ViewShowSnapshotResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Results from the captured snapshot, in the same shape as the main
    /// study results.
    /// </summary>
    public List<ViewStudyResult>? Results { get; set; }
}

/// <summary>
/// Compares the two captured snapshots.
/// </summary>
public class ViewComputeDiffRequest
{
    /// <summary>
    /// Chooses per-face ObjectColor display for the diff results, as with the main study request.
    /// </summary>
    public bool UseFaceColoring { get; set; }
}

public class ViewComputeDiffResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    /// <summary>Highest diff across all matched cells.</summary>
    public float MaxDiff { get; set; }
    /// <summary>Lowest diff across all matched cells.</summary>
    public float MinDiff { get; set; }
    public List<ViewStudyResult>? Results { get; set; }
    public int MatchedSurfaces { get; set; }
    /// <summary>
    /// Surfaces present in only one slot are counted here and left out of MaxDiff and MinDiff.
    /// </summary>
    public int UnmatchedSlot1 { get; set; }
    public int UnmatchedSlot2 { get; set; }
}

public class ViewResetSnapshotsRequest
{
}

public class ViewResetSnapshotsResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}

public class ViewGetSnapshotStateRequest
{
}

public class ViewSnapshotStateResponse
{
    public bool Success { get; set; }
    public int ActiveSlot { get; set; }
    public bool HasSlot1 { get; set; }
    public bool HasSlot2 { get; set; }
}

// ── Clamp value change on existing results ──
public class UpdateViewStudyClampRequest
{
    /// <summary>
    /// ClampMin is expected to be no greater than ClampMax.
    /// </summary>
    public float ClampMin { get; set; }
    public float ClampMax { get; set; }
}

public class UpdateViewStudyClampResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    /// <summary>Percentage of visibility values in range after clamping.</summary>
    public float? PercentageInRange { get; set; }
}
