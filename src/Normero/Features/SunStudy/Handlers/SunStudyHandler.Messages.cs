using System;
using System.Collections.Generic;
using Normero.Features.SunStudy.Core;
using AnalysisQualityTier = Normero.Features.SunStudy.Adapters.AnalysisQualityTier;

namespace Normero.Features.SunStudy.Handlers;

/// <summary>
/// Request to get EN 17037 compliance classification for the current analysis.
/// </summary>
public class GetEn17037ComplianceRequest
{
    /// <summary>Optional: analysis ID to classify.</summary>
    public string? AnalysisId { get; set; }
}

/// <summary>
/// Response containing EN 17037 compliance classifications (sunlight exposure and daylight provision).
/// </summary>
public class GetEn17037ComplianceResponse
{
    /// <summary>
    /// True when the request succeeded; when false, Error carries the reason and the classification
    /// fields keep their defaults.
    /// </summary>
    public bool Ok { get; set; }
    public string? Error { get; set; }

    // Sunlight Exposure classification
    public En17037Level SunlightExposureLevel { get; set; }
    /// <summary>
    /// Largest per-point sunlight-hour value behind SunlightExposureLevel, so the tier can be
    /// checked against its source number.
    /// </summary>
    public float SunlightMaxHours { get; set; }

    // Daylight Provision classification
    public bool DaylightProvisionAvailable { get; set; }
    /// <summary>
    /// Meaningful only when DaylightProvisionAvailable is true; otherwise it holds the enum default
    /// and DaylightProvisionReason explains why.
    /// </summary>
    public En17037Level DaylightProvisionLevel { get; set; }
    /// <summary>Human-readable reason for unavailable daylight tier.</summary>
    public string DaylightProvisionReason { get; set; } = "requires illuminance calibration";
    /// <summary>Stage of the daylight pipeline that produced this answer.</summary>
    public string? DaylightProvisionStage { get; set; }
    /// <summary>Sky source feeding the daylight tier.</summary>
    public string? DaylightProvisionSkySource { get; set; }
    /// <summary>Reference day, ISO yyyy-MM-dd.</summary>
    public string ReferenceDayIso { get; set; } = "";

    // Per-point breakdown (for visualization mapping)
    public int GridPointCount { get; set; }
    /// <summary>
    /// Number of surfaces whose grid points make up GridPointCount.
    /// </summary>
    public int SurfaceCount { get; set; }
    /// <summary>
    /// One count per En17037Level, indexed by the level's position in the enum, so the array length
    /// must match the number of levels; the initializer fixes it at three.
    /// </summary>
    public int[] PointCountByLevel { get; set; } = new int[3];

    // Metadata
    public double Latitude { get; set; }
    /// <summary>
    /// Site coordinates the classification was computed for, echoed back so a caller can confirm
    /// which location the levels belong to.
    /// </summary>
    public double Longitude { get; set; }
}

/// <summary>
/// Configuration for sun study analysis
/// </summary>
public class SunStudyConfig
{
    // Location settings
    public double Latitude { get; set; }
    /// <summary>
    /// Longitude and Timezone pair with Latitude to place the sun; Timezone is a numeric hour
    /// offset, so half-hour zones can be written as fractions such as 5.5.
    /// </summary>
    public double Longitude { get; set; }
    /// <summary>
    /// Offset applied to local clock times in StartHour, EndHour and AnalysisDate when sun
    /// positions are computed.
    /// </summary>
    public double Timezone { get; set; }

    /// <summary>
    /// The specific date for single-day analysis.
    /// </summary>
    public DateTime? AnalysisDate { get; set; }

    /// <summary>
    /// "day" or "custom".
    /// </summary>
    public string AnalysisPeriod { get; set; } = "day";

    /// <summary>
    /// Custom date range start (when AnalysisPeriod == "custom").
    /// </summary>
    public DateTime? StartDate { get; set; }

    /// <summary>
    /// Custom date range end (when AnalysisPeriod == "custom").
    /// </summary>
    public DateTime? EndDate { get; set; }

    /// <summary>
    /// Start hour for analysis (0-24)
    /// </summary>
    public double StartHour { get; set; } = 0;

    /// <summary>
    /// End hour for analysis (0-24)
    /// </summary>
    public double EndHour { get; set; } = 24;

    /// <summary>
    /// Grid resolution along U.
    /// </summary>
    public int GridResolutionU { get; set; } = 10;

    /// <summary>
    /// Grid resolution along V.
    /// </summary>
    public int GridResolutionV { get; set; } = 10;

    /// <summary>
    /// Target spacing between grid points.
    /// </summary>
    public double TargetSpacing { get; set; } = 5;

    /// <summary>
    /// Minutes between each analysis step
    /// </summary>
    public float MinutesPerStep { get; set; } = 60;

    /// <summary>
    /// Optional floor for sunlight-hours color mapping. null = auto.
    /// </summary>
    public float? MinHours { get; set; } = null;

    /// <summary>
    /// Optional ceiling for sunlight-hours color mapping. null = auto.
    /// </summary>
    public float? MaxHours { get; set; } = null;

    /// <summary>
    /// Height offset above surface for ray origin (to avoid self-intersection)
    /// </summary>
    public float RayOffset { get; set; } = 0.1f;

    /// <summary>
    /// Maximum ray distance for occlusion testing
    /// </summary>
    public float MaxRayDistance { get; set; } = 10000;

    /// <summary>
    /// Number of surface-bounce iterations to account for indirect lighting.
    /// 0 = direct only.
    /// </summary>
    public int BounceCount { get; set; }

    /// <summary>
    /// Number of samples per grid point (for multi-sample analysis)
    /// </summary>
    public int SamplesPerPoint { get; set; } = 1;

    /// <summary>
    /// When <see cref="AnalysisPeriod"/> = "day", use 4 fixed dates (Sep 21, Dec 21, Mar 21, Jun 21)
    /// to derive min/max hours.
    /// </summary>
    public bool UseCardinalDays { get; set; } = true;

    // ==================== Sparse Progressive Solution ====================

    /// <summary>
    /// When true, uses a sparse grid for instant preview,
    /// then progressively densifies. When false, analyzes all grid points directly.
    /// </summary>
    public bool UseSparseGrid { get; set; }

    /// <summary>
    /// Factor for sparse grid. A factor of 4 means every 4th point is sampled initially.
    /// </summary>
    public int SparseGridFactor { get; set; } = 4;

    /// <summary>
    /// When true, precomputes a sky dome visibility map so analysis uses
    /// dot-product lookups instead of per-step ray casts.
    /// </summary>
    public bool UseSkyDomePrecompute { get; set; }

    /// <summary>
    /// Number of sample directions on the sky dome. Higher = more accurate but slower to compute.
    /// </summary>
    public int SkyDomeSamples { get; set; } = 64;

    /// <summary>
    /// When true, enables mega-batching mode where all surfaces are analyzed in a single pass
    /// and cached for instant time-scrubbing without re-analysis.
    /// </summary>
    public bool UseMegaBatching { get; set; } = true;

    /// <summary>
    /// Optional analysis quality tier.
    /// </summary>
    public AnalysisQualityTier? Tier { get; set; }
}

/// <summary>
/// Lean per-surface result returned by a sun study run.
/// </summary>
public class SunStudyResult
{
    /// <summary>
    /// Identifier of the analysed surface, empty rather than null so comparison and matching code
    /// needs no null check.
    /// </summary>
    public string ObjectId { get; set; } = "";
    public string ObjectName { get; set; } = "";
    /// <summary>
    /// Length of the surface grid; SunlightHours, when present, is expected to hold this many
    /// values.
    /// </summary>
    public int GridPointCount { get; set; }
    /// <summary>
    /// Number of sun positions sampled; together with GridPointCount it bounds TotalRaysCast for a
    /// direct-only run.
    /// </summary>
    public int SunPositionCount { get; set; }
    /// <summary>
    /// Max, Min and Average summarise SunlightHours so a caller can read the range without walking
    /// the array.
    /// </summary>
    public float MaxSunlightHours { get; set; }
    public float MinSunlightHours { get; set; }
    public float AverageSunlightHours { get; set; }
    /// <summary>
    /// Int counter; a dense grid with many steps, samples and bounces can push the product of grid
    /// points, sun positions and samples toward the int range.
    /// </summary>
    public int TotalRaysCast { get; set; }
    /// <summary>
    /// Wall-clock time of the run, reported for display and comparison.
    /// </summary>
    public long AnalysisDurationMs { get; set; }

    /// <summary>
    /// Per-point sunlight-hour values, parallel to the analysed surface's grid.
    /// </summary>
    public float[]? SunlightHours { get; set; }
}

/// <summary>
/// Request to set or update sun study configuration
/// </summary>
public class SetSunStudyConfigRequest
{
    /// <summary>
    /// Left null by the parameterless constructor, so a handler receiving this message must check
    /// it before use.
    /// </summary>
    public SunStudyConfig Config { get; set; }

    /// <summary>
    /// The parameterless constructor lets serializers create the object before setting properties;
    /// every reference property starts null.
    /// </summary>
    public SetSunStudyConfigRequest()
    {
    }
}

/// <summary>
/// Response after setting configuration
/// </summary>
public class SetSunStudyConfigResponse
{
    /// <summary>
    /// Success and Error report the outcome; Config echoes the configuration now in effect so the
    /// caller can sync its own copy.
    /// </summary>
    public bool Success { get; set; }
    public string Message { get; set; }
    public string Error { get; set; }
    public SunStudyConfig Config { get; set; }

    public SetSunStudyConfigResponse()
    {
    }
}

/// <summary>
/// Request to run sunlight analysis on selected surfaces
/// </summary>
public class RunSunlightStudyRequest
{
    /// <summary>
    /// Scene lists select occluding geometry and surface lists select the analysed targets; both
    /// can be given by object id or by group name, and all of them start null.
    /// </summary>
    public List<string> SceneObjectIds { get; set; }
    public List<string> SurfaceObjectIds { get; set; }
    public List<string> SceneGroupNames { get; set; }
    public List<string> SurfaceGroupNames { get; set; }
    /// <summary>
    /// Null here leaves the handler to fall back on whatever configuration is already stored.
    /// </summary>
    public SunStudyConfig Config { get; set; }
    /// <summary>
    /// Chooses per-face coloring over a smooth vertex-colored result mesh.
    /// </summary>
    public bool UseFaceColoring { get; set; } = false;

    /// <summary>
    /// Whether to show shadow visualization on surfaces
    /// </summary>
    public bool ShowShadows { get; set; } = false;

    // Custom Color Gradient Settings
    public List<string> GradientColors { get; set; }
    /// <summary>
    /// Names the interpolation mode applied between GradientColors stops; null lets the handler use
    /// its default.
    /// </summary>
    public string ColorInterpolation { get; set; }
    /// <summary>
    /// Zero sigma means no Gaussian smoothing of the per-point values before coloring.
    /// </summary>
    public float GaussianSigma { get; set; } = 0.0f;

    // Edge Wireframe Visualization Settings
    public bool ShowEdges { get; set; } = true;
    /// <summary>
    /// Edge line width and color apply only when ShowEdges is true; the color string holds eight
    /// hex digits after '#', which adds an alpha channel to the usual six.
    /// </summary>
    public float EdgeThickness { get; set; } = 1.0f;
    public string EdgeColor { get; set; } = "#80808080";

    public RunSunlightStudyRequest()
    {
    }
}

/// <summary>
/// Response containing sunlight study results
/// </summary>
public class RunSunlightStudyResponse
{
    /// <summary>
    /// Results holds one entry per analysed surface; Warnings collects non-fatal issues that did
    /// not stop the run.
    /// </summary>
    public bool Success { get; set; }
    public string Message { get; set; }
    public string Error { get; set; }
    public List<SunStudyResult> Results { get; set; }
    public SunStudyConfig Config { get; set; }
    public List<string> Warnings { get; set; }
    /// <summary>
    /// Serial of the Rhino document the results belong to, so the caller can drop results that
    /// arrive after the document has changed.
    /// </summary>
    public uint DocSerial { get; set; }
}

/// <summary>
/// Request to enable auto sunlight analysis mode
/// </summary>
public class EnableAutoSunlightAnalysisRequest
{
    /// <summary>
    /// Empty body: the request carries no parameters and acts only as a signal.
    /// </summary>
    public EnableAutoSunlightAnalysisRequest() { }
}

/// <summary>
/// Response after enabling auto sunlight analysis
/// </summary>
public class EnableAutoSunlightAnalysisResponse
{
    /// <summary>
    /// IsEnabled reports the mode after the call, so the caller can tell whether auto analysis is
    /// actually running.
    /// </summary>
    public bool Success { get; set; }
    public string Message { get; set; }
    public string Error { get; set; }
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Parameterless constructor for serializers; the string properties start null.
    /// </summary>
    public EnableAutoSunlightAnalysisResponse()
    {
    }
}

/// <summary>
/// Request to disable auto sunlight analysis mode
/// </summary>
public class DisableAutoSunlightAnalysisRequest
{
    /// <summary>
    /// Empty body: the request carries no parameters and acts only as a signal.
    /// </summary>
    public DisableAutoSunlightAnalysisRequest() { }
}

/// <summary>
/// Response after disabling auto sunlight analysis
/// </summary>
public class DisableAutoSunlightAnalysisResponse
{
    /// <summary>
    /// IsEnabled reports the state after the call and is expected to be false when disabling
    /// worked.
    /// </summary>
    public bool Success { get; set; }
    public string Message { get; set; }
    public string Error { get; set; }
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Parameterless constructor for serializers.
    /// </summary>
    public DisableAutoSunlightAnalysisResponse()
    {
    }
}

/// <summary>
/// Request to enable live sun study mode
/// </summary>
public class EnableLiveSunStudyRequest
{
    /// <summary>
    /// Same selection fields as RunSunlightStudyRequest, which lets live mode reuse the one-off
    /// run's target and occluder resolution.
    /// </summary>
    public List<string> SceneObjectIds { get; set; }
    public List<string> SurfaceObjectIds { get; set; }
    public List<string> SceneGroupNames { get; set; }
    public List<string> SurfaceGroupNames { get; set; }
    /// <summary>
    /// Configuration live mode reruns with whenever invalidated surfaces need recomputing.
    /// </summary>
    public SunStudyConfig Config { get; set; }
    /// <summary>
    /// Display options mirror RunSunlightStudyRequest so live results color the same way as a
    /// one-off run.
    /// </summary>
    public bool UseFaceColoring { get; set; } = false;

    /// <summary>
    /// Whether to show shadow visualization on surfaces
    /// </summary>
    public bool ShowShadows { get; set; } = false;

    // Custom Color Gradient Settings
    public List<string> GradientColors { get; set; }
    /// <summary>
    /// Interpolation mode between GradientColors stops; null falls back to the default.
    /// </summary>
    public string ColorInterpolation { get; set; }
    /// <summary>
    /// Zero disables smoothing of the per-point values.
    /// </summary>
    public float GaussianSigma { get; set; } = 0.0f;

    // Invalidation radius in world units; surfaces within this distance of a modified object are marked dirty.
    public float InvalidationRadius { get; set; } = 200f;

    // Edge Wireframe Visualization Settings
    public bool ShowEdges { get; set; } = true;
    /// <summary>
    /// Line width and color for edge display; they apply only when ShowEdges is true.
    /// </summary>
    public float EdgeThickness { get; set; } = 1.0f;
    public string EdgeColor { get; set; } = "#80808080";

    /// <summary>
    /// Parameterless constructor for serializers; the lists and Config start null.
    /// </summary>
    public EnableLiveSunStudyRequest()
    {
    }
}

/// <summary>
/// Response after enabling live sun study mode
/// </summary>
public class EnableLiveSunStudyResponse
{
    /// <summary>
    /// Error is filled only when Success is false.
    /// </summary>
    public bool Success { get; set; }
    public string Error { get; set; }
    /// <summary>
    /// Reports whether live mode is running after the call.
    /// </summary>
    public bool IsLiveMode { get; set; }
    /// <summary>
    /// Serial of the document live mode is bound to, letting the caller spot a document switch.
    /// </summary>
    public uint DocSerial { get; set; }

    /// <summary>
    /// Parameterless constructor for serializers.
    /// </summary>
    public EnableLiveSunStudyResponse()
    {
    }
}

/// <summary>
/// Request to disable live sun study mode
/// </summary>
public class DisableLiveSunStudyRequest
{
    /// <summary>
    /// Empty body: the request carries no parameters.
    /// </summary>
    public DisableLiveSunStudyRequest() { }
}

/// <summary>
/// Response after disabling live sun study mode
/// </summary>
public class DisableLiveSunStudyResponse
{
    /// <summary>
    /// IsLiveMode reports the state after the call and should be false on success.
    /// </summary>
    public bool Success { get; set; }
    public bool IsLiveMode { get; set; }

    /// <summary>
    /// Parameterless constructor for serializers.
    /// </summary>
    public DisableLiveSunStudyResponse()
    {
    }
}

/// <summary>
/// Request to clear sun study visualization
/// </summary>
public class ClearSunStudyVisualizationRequest
{
    /// <summary>
    /// Empty body: clearing takes no parameters.
    /// </summary>
    public ClearSunStudyVisualizationRequest() { }
}

/// <summary>
/// Response after clearing visualization
/// </summary>
public class ClearSunStudyVisualizationResponse
{
    /// <summary>
    /// Only success is reported; nothing else is returned when the visualization is removed.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Parameterless constructor for serializers.
    /// </summary>
    public ClearSunStudyVisualizationResponse()
    {
    }
}

/// <summary>
/// Request to update live sun study mode settings (resubmit current settings to refresh the study)
/// </summary>
public class UpdateLiveSunStudyRequest
{
    /// <summary>
    /// Sends the full live-mode settings again rather than a diff, so every field must be filled,
    /// not only the ones that changed.
    /// </summary>
    public List<string> SceneObjectIds { get; set; }
    public List<string> SurfaceObjectIds { get; set; }
    public List<string> SceneGroupNames { get; set; }
    public List<string> SurfaceGroupNames { get; set; }
    /// <summary>
    /// A null Config leaves the handler to decide whether the stored configuration stays in effect.
    /// </summary>
    public SunStudyConfig Config { get; set; }
    /// <summary>
    /// Display flags mirror EnableLiveSunStudyRequest and replace the current ones.
    /// </summary>
    public bool UseFaceColoring { get; set; } = false;

    /// <summary>
    /// Whether to show shadow visualization on surfaces
    /// </summary>
    public bool ShowShadows { get; set; } = false;

    // Custom Color Gradient Settings
    public List<string> GradientColors { get; set; }
    /// <summary>
    /// Interpolation mode between GradientColors stops; null falls back to the default.
    /// </summary>
    public string ColorInterpolation { get; set; }
    /// <summary>
    /// Zero disables smoothing of the per-point values.
    /// </summary>
    public float GaussianSigma { get; set; } = 0.0f;

    // Invalidation radius in world units; surfaces within this distance of a modified object are marked dirty.
    public float InvalidationRadius { get; set; } = 200f;

    // Edge Wireframe Visualization Settings
    public bool ShowEdges { get; set; } = true;
    /// <summary>
    /// Line width and color for edge display; they apply only when ShowEdges is true.
    /// </summary>
    public float EdgeThickness { get; set; } = 1.0f;
    public string EdgeColor { get; set; } = "#80808080";

    /// <summary>
    /// Parameterless constructor for serializers.
    /// </summary>
    public UpdateLiveSunStudyRequest()
    {
    }
}

/// <summary>
/// Response after updating live sun study mode
/// </summary>
public class UpdateLiveSunStudyResponse
{
    /// <summary>
    /// DocSerial lets the caller match this update to the right document.
    /// </summary>
    public bool Success { get; set; }
    public string Error { get; set; }
    public uint DocSerial { get; set; }

    /// <summary>
    /// Parameterless constructor for serializers.
    /// </summary>
    public UpdateLiveSunStudyResponse()
    {
    }
}

/// <summary>
/// Request to get current sun study document state
/// </summary>
public class GetSunStudyStateRequest
{
    /// <summary>
    /// Empty body: the query takes no parameters.
    /// </summary>
    public GetSunStudyStateRequest() { }
}

/// <summary>
/// Response with current sun study document state
/// </summary>
public class GetSunStudyStateResponse
{
    /// <summary>
    /// Error is filled only when Success is false.
    /// </summary>
    public bool Success { get; set; }
    public string Error { get; set; }
    /// <summary>
    /// Whether live mode is currently active for this document.
    /// </summary>
    public bool IsLiveMode { get; set; }
    /// <summary>Rhino layer full-names of meshes with baked sunlight colors (e.g. Surfaces::TargetMeshName).</summary>
    public List<string> SurfaceGroupNames { get; set; }
    /// <summary>Rhino parent-layer full-names of analyzed source geometry (Points/Planes/Groups/Mesh).</summary>
    public List<string> SceneGroupNames { get; set; }
    /// <summary>
    /// Serial of the document the state describes.
    /// </summary>
    public uint DocSerial { get; set; }

    /// <summary>
    /// Parameterless constructor for serializers; both name lists start null.
    /// </summary>
    public GetSunStudyStateResponse()
    {
    }
}

/// <summary>
/// Request to update the color map clamp range and recolor existing surfaces
/// </summary>
public class UpdateSunStudyClampRequest
{
    /// <summary>
    /// Range in sunlight hours the color map is stretched over; values outside it clamp to the end
    /// colors, so ClampMin is expected to be below ClampMax.
    /// </summary>
    public float ClampMin { get; set; }
    /// <summary>
    /// Upper end of the color range in sunlight hours.
    /// </summary>
    public float ClampMax { get; set; }

    /// <summary>
    /// Parameterless constructor for serializers; both bounds start at zero.
    /// </summary>
    public UpdateSunStudyClampRequest()
    {
    }
}

/// <summary>
/// Response after updating color clamp
/// </summary>
public class UpdateSunStudyClampResponse
{
    /// <summary>
    /// Error is filled only when Success is false.
    /// </summary>
    public bool Success { get; set; }
    public string Error { get; set; }
    /// <summary>
    /// Nullable so no percentage is reported when there are no results to measure.
    /// </summary>
    public float? PercentageInRange { get; set; }

    public UpdateSunStudyClampResponse()
    {
    }
}

/// <summary>
/// Request to focus (zoom/center) on a specific analyzed surface
/// </summary>
public class FocusSunStudySurfaceRequest
{
    /// <summary>
    /// Identifier of the analysed surface to zoom to; null until the serializer sets it.
    /// </summary>
    public string ObjectId { get; set; }

    /// <summary>
    /// Parameterless constructor for serializers.
    /// </summary>
    public FocusSunStudySurfaceRequest()
    {
    }
}

/// <summary>
/// Response after focusing on a surface
/// </summary>
public class FocusSunStudySurfaceResponse
{
    /// <summary>
    /// Error is filled only when Success is false.
    /// </summary>
    public bool Success { get; set; }
    public string Error { get; set; }

    /// <summary>
    /// Parameterless constructor for serializers.
    /// </summary>
    public FocusSunStudySurfaceResponse()
    {
    }
}

/// <summary>
/// Request to capture a 3D study snapshot from current results or in-progress run.
/// </summary>
public class CaptureSnapshotRequest
{
    /// <summary>
    /// Empty body: the capture takes its data from the current study state.
    /// </summary>
    public CaptureSnapshotRequest() { }
}

/// <summary>
/// Response after capturing a study snapshot.
/// </summary>
public class CaptureSnapshotResponse
{
    /// <summary>
    /// ActiveSlot tells which slot received the capture; HasSlot1 and HasSlot2 let the caller
    /// enable the compare action once both are filled.
    /// </summary>
    public bool Success { get; set; }
    public string? Error { get; set; }
    public int ActiveSlot { get; set; }
    public bool HasSlot1 { get; set; }
    public bool HasSlot2 { get; set; }

    /// <summary>
    /// Parameterless constructor for serializers.
    /// </summary>
    public CaptureSnapshotResponse() { }
}

/// <summary>
/// Request to show (display) a previously captured snapshot in the Rhino viewport.
/// </summary>
public class ShowSnapshotRequest
{
    /// <summary>1 or 2 — which snapshot slot to display.</summary>
    public int Slot { get; set; }

    /// <summary>
    /// Parameterless constructor for serializers; Slot starts at 0, which is neither valid slot.
    /// </summary>
    public ShowSnapshotRequest() { }
}

/// <summary>
/// Response after showing a snapshot slot.
/// </summary>
public class ShowSnapshotResponse
{
    /// <summary>
    /// Results carries the per-surface data of the shown slot so the caller can refresh its tables.
    /// </summary>
    public bool Success { get; set; }
    public string? Error { get; set; }
    public List<SunStudyResult>? Results { get; set; }

    /// <summary>
    /// Parameterless constructor for serializers.
    /// </summary>
    public ShowSnapshotResponse() { }
}

/// <summary>
/// Request to compute the diff heatmap between snapshot 1 and snapshot 2.
/// </summary>
public class ComputeDiffRequest
{
    /// <summary>
    /// Selects per-face coloring for the diff heatmap.
    /// </summary>
    public bool UseFaceColoring { get; set; }

    /// <summary>
    /// Parameterless constructor for serializers.
    /// </summary>
    public ComputeDiffRequest() { }
}

/// <summary>
/// Response after computing the diff heatmap.
/// </summary>
public class ComputeDiffResponse
{
    /// <summary>
    /// MinDiff and MaxDiff give the heatmap's range; the diff can be negative where one snapshot's
    /// values are lower than the other's.
    /// </summary>
    public bool Success { get; set; }
    public string? Error { get; set; }
    public float MaxDiff { get; set; }
    public float MinDiff { get; set; }
    public List<SunStudyResult>? Results { get; set; }
    /// <summary>
    /// Surfaces present in both slots; UnmatchedSlot1 and UnmatchedSlot2 count those found in only
    /// one slot, which are left out of the diff.
    /// </summary>
    public int MatchedSurfaces { get; set; }
    public int UnmatchedSlot1 { get; set; }
    public int UnmatchedSlot2 { get; set; }

    /// <summary>
    /// Parameterless constructor for serializers.
    /// </summary>
    public ComputeDiffResponse() { }
}

/// <summary>
/// Request to reset/clear all 3D study snapshots.
/// </summary>
public class ResetSnapshotsRequest
{
    /// <summary>
    /// Empty body: resetting takes no parameters.
    /// </summary>
    public ResetSnapshotsRequest() { }
}

/// <summary>
/// Response after resetting snapshots.
/// </summary>
public class ResetSnapshotsResponse
{
    /// <summary>
    /// Error is filled only when Success is false.
    /// </summary>
    public bool Success { get; set; }
    public string? Error { get; set; }

    /// <summary>
    /// Parameterless constructor for serializers.
    /// </summary>
    public ResetSnapshotsResponse() { }
}

/// <summary>
/// Request to query current snapshot state (which slots are present).
/// </summary>
public class GetSnapshotStateRequest
{
    /// <summary>
    /// Empty body: the query takes no parameters.
    /// </summary>
    public GetSnapshotStateRequest() { }
}

/// <summary>
/// Response with current snapshot state.
/// </summary>
public class SnapshotStateResponse
{
    /// <summary>
    /// Same slot fields as CaptureSnapshotResponse, so the caller can rebuild its snapshot
    /// controls.
    /// </summary>
    public bool Success { get; set; }
    public int ActiveSlot { get; set; }
    public bool HasSlot1 { get; set; }
    public bool HasSlot2 { get; set; }

    /// <summary>
    /// Parameterless constructor for serializers.
    /// </summary>
    public SnapshotStateResponse() { }
}

// ==================== Compliance CSV export ====================

/// <summary>
/// Request to export a CSV of per-point EN 17037 exposure + >300 lx fractions.
/// </summary>
public class ExportComplianceCsvRequest
{
    /// <summary>Optional analysis id.</summary>
    public string? AnalysisId { get; set; }
}

/// <summary>
/// Response carrying the base64-encoded CSV bytes + filename + mime type.
/// <see cref="Base64"/> is the CSV bytes encoded as base64.
/// </summary>
public class ExportComplianceCsvResponse
{
    /// <summary>
    /// When Ok is false, Base64, Filename and Mime are left null and Error explains why.
    /// </summary>
    public bool Ok { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Filename and Mime let the caller save or download the file without guessing its type.
    /// </summary>
    public string? Base64 { get; set; }
    public string? Filename { get; set; }
    public string? Mime { get; set; }
}

// ==================== Sun HUD ====================

/// <summary>
/// Toggle the persistent Sun Position + EN 17037 Level overlay in the Rhino live viewport.
/// </summary>
public class EnableSunHudRequest
{
    /// <summary>
    /// True shows the overlay and false hides it.
    /// </summary>
    public bool Enabled { get; set; }
}

/// <summary>
/// Reply to EnableSunHudRequest; Error is set only when Ok is false.
/// </summary>
public class EnableSunHudResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Update latitude / longitude / timezone / ISO datetime the HUD uses for live
/// sun-position and EN 17037 badge.
/// </summary>
public class SetSunHudTimeRequest
{
    /// <summary>
    /// Site and timezone the HUD uses to place the sun; IsoDateTime is read as local time at this
    /// offset.
    /// </summary>
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double TimezoneOffset { get; set; }
    /// <summary>
    /// ISO 8601 datetime in the sender's local time (no offset suffix), e.g.
    /// "2026-05-12T14:30:00".
    /// </summary>
    public string? IsoDateTime { get; set; } = "";
}

/// <summary>
/// Reply to SetSunHudTimeRequest; Error is set only when Ok is false.
/// </summary>
public class SetSunHudTimeResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
}

// ==================== Cross-session persistence ====================

/// <summary>
/// Request to query whether anything is persisted for the current document.
/// </summary>
public class GetPersistedSunStudyRequest
{
    /// <summary>
    /// Empty body: the query takes no parameters.
    /// </summary>
    public GetPersistedSunStudyRequest() { }
}

/// <summary>
/// Response describing whether Slot 1 / Slot 2 are populated and a short
/// human-readable summary of each.
/// </summary>
public class GetPersistedSunStudyResponse
{
    /// <summary>
    /// Summaries are meant for display; SchemaVersion tells which persisted layout was read.
    /// </summary>
    public bool HasSlot1 { get; set; }
    public bool HasSlot2 { get; set; }
    public string? Slot1Summary { get; set; }
    public string? Slot2Summary { get; set; }
    /// <summary>
    /// Version of the persisted layout, letting the caller tell which data shape it is reading.
    /// </summary>
    public int SchemaVersion { get; set; }
}

/// <summary>
/// Request to clear persisted Slot 1 / Slot 2 + the live in-memory snapshot state.
/// </summary>
public class ClearPersistedSunStudyRequest
{
    /// <summary>
    /// Empty body: this clears both persisted slots and the live snapshot state.
    /// </summary>
    public ClearPersistedSunStudyRequest() { }
}

/// <summary>
/// Reply to ClearPersistedSunStudyRequest; Error is set only when Ok is false.
/// </summary>
public class ClearPersistedSunStudyResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
}

// ==================== 3D Sun Path overlay ====================

/// <summary>
/// Toggle the 3D Sun Path overlay in the Rhino live viewport.
/// </summary>
public class EnableSunPathRequest
{
    /// <summary>
    /// True shows the sun path overlay and false hides it.
    /// </summary>
    public bool Enabled { get; set; }
}

/// <summary>
/// Reply to EnableSunPathRequest; Error is set only when Ok is false.
/// </summary>
public class EnableSunPathResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Update the 3D Sun Path overlay anchor — latitude / longitude / timezone /
/// ISO date — and optionally a current instant for the "sun now" marker.
/// </summary>
public class SetSunPathDateRequest
{
    /// <summary>
    /// Site and offset used to place the day's sun path; IsoDate and CurrentTimeIso are read as
    /// local time at this offset.
    /// </summary>
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double TimezoneOffset { get; set; }
    /// <summary>
    /// ISO date (yyyy-MM-dd) in the sender's local time.
    /// </summary>
    public string IsoDate { get; set; } = "";
    /// <summary>
    /// Optional ISO 8601 datetime (no offset suffix) in the sender's local time,
    /// e.g. "2026-06-21T14:30:00".
    /// </summary>
    public string? CurrentTimeIso { get; set; }
}

/// <summary>
/// Reply to SetSunPathDateRequest; Error is set only when Ok is false.
/// </summary>
public class SetSunPathDateResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
}
