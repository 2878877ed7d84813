/*
 * Defines the data that view analysis works on: per-target category tags, run settings, and
 * per-observer results. ViewQualityAnalyzer joins TargetVisibility entries to ViewTargetTag
 * entries by equal TargetId strings. It uses VisibilityPercentage as the category weight and
 * Distance as depth in model units. ViewStudyResult inherits grid dimensions, edge boundaries and
 * cell validity from AnalysisResultBase.
 */
using System.Collections.Generic;
using Normero.Core.Analysis;

namespace Normero.Features.ViewAnalysis.Core;

/// <summary>
/// Per-target tagging used for spectral view analysis.
/// Derived from the engine type (Tree, Building, Roof, Road, Terrain, Water, etc.).
/// </summary>
public class ViewTargetTag
{
    /// <summary>
    /// Must equal a TargetVisibility.TargetId for the tag to be used; targets without a matching
    /// tag are skipped by the analyzer.
    /// </summary>
    public string TargetId { get; set; } = "";
    /// <summary>
    /// This default matches the fallback category in ResolveCategory.
    /// </summary>
    public ViewContentCategory Category { get; set; } = ViewContentCategory.Building;
    /// <summary>
    /// Given in model units; ComputeDepth multiplies it by unitsToMeters.
    /// </summary>
    public float Distance { get; set; }
}

/// <summary>
/// Execution parameters for view study analysis.
/// </summary>
public class ViewStudyConfig
{
    public string AnalysisType { get; set; } = "visibility";
    public float ObserverHeight { get; set; } = 1.6f;
    public string ObserverType { get; set; } = "pedestrian";
    public int ObserverSamplesPerSurface { get; set; } = 100;
    public int TargetSamplesPerSurface { get; set; } = 100;
    public double TargetSpacing { get; set; } = 5.0;
    public float MaxRayDistance { get; set; } = 10000.0f;
    public float RayOffset { get; set; } = 0.001f;
    public float ThresholdValue { get; set; }
    public string ThresholdMode { get; set; } = "any";
    public float? MinVisibility { get; set; }
    public float? MaxVisibility { get; set; }
    public bool UseWeightedExposure { get; set; }
    public bool UseMegaBatching { get; set; } = true;
    public float CptedLowerHeight { get; set; } = 0.61f;
}

/// <summary>
/// Per-target visibility result for a single observer point.
/// </summary>
public class TargetVisibility
{
    public string TargetId { get; set; } = "";
    public string TargetName { get; set; } = "";
    public bool IsVisible { get; set; }
    /// <summary>
    /// Only values above zero count as visible in view-quality analysis, where the value also
    /// weights the target's category.
    /// </summary>
    public float VisibilityPercentage { get; set; }
    public float AngularExtent { get; set; }
    public int TotalSampleCount { get; set; }
    public int VisibleSampleCount { get; set; }
    public List<string> ObstructingObjectIds { get; set; } = new();
}

/// <summary>
/// Complete results of a view study analysis grid.
/// </summary>
public class ViewStudyResult : AnalysisResultBase
{
    public string ObserverId { get; set; } = "";
    public string ObserverName { get; set; } = "";
    public float[]? ObserverPoints { get; set; }
    public float[]? ObserverNormals { get; set; }
    public int ObserverPointCount { get; set; }
    public bool[]? ValidMask { get; set; }
    public List<TargetVisibility> TargetResults { get; set; } = new();
    public float[] VisibilityValues { get; set; } = System.Array.Empty<float>();
    public float[]? SurfacePoints { get; set; }
    public float AverageVisibility { get; set; }
    public int VisibleTargetCount { get; set; }
    public int TotalTargetCount { get; set; }
    public int TotalRaysCast { get; set; }
    public long AnalysisDurationMs { get; set; }
    /// <summary>
    /// Holds the per-observer output type produced by ViewQualityAnalyzer.
    /// </summary>
    public ViewQualityResult? QualityMetrics { get; set; }
}
