using System.Collections.Generic;
using Normero.Features.Reports.Core;
using Normero.Features.ViewAnalysis.Core;

namespace Normero.Features.Reports.Models
{
    /// <summary>
    /// Data model for View Study analysis reports.
    /// Supports both single observer and multi-observer analysis.
    /// </summary>
    public class ViewReportData : ReportDataBase
    {
        /// <summary>Per-observer metrics</summary>
        public List<ObserverMetrics> Observers { get; set; } = new();

        /// <summary>Per-target metrics</summary>
        public List<TargetMetrics> Targets { get; set; } = new();

        /// <summary>Aggregated analysis metrics</summary>
        public AggregateViewMetrics Aggregate { get; set; } = new();

        /// <summary>Observer -> Target visibility matrix for heatmap data</summary>
        /// <remarks>Key: ObserverId, Value: (TargetId -> VisibilityPercentage)</remarks>
        public Dictionary<string, Dictionary<string, float>> VisibilityMatrix { get; set; } = new();

        /// <summary>The actual configuration used for this analysis</summary>
        public ViewStudyConfig Config { get; set; } = new();

        /// <summary>
        /// Type matches ViewReportProvider.ReportType, the key ReportHandler routes by.
        /// </summary>
        public ViewReportData()
        {
            Type = "view";
        }
    }

    /// <summary>
    /// Metrics for a single observer's view analysis.
    /// </summary>
    public class ObserverMetrics
    {
        /// <summary>Unique observer identifier</summary>
        public string ObserverId { get; set; } = "";
        
        /// <summary>Display name of the observer</summary>
        public string ObserverName { get; set; } = "";
        
        /// <summary>Average visibility percentage across all targets (0-100)</summary>
        public float AverageVisibility { get; set; }
        
        /// <summary>Number of targets visible from this observer</summary>
        public int VisibleTargetCount { get; set; }
        
        /// <summary>Total number of targets analyzed</summary>
        public int TotalTargetCount { get; set; }
        
        /// <summary>Analysis duration in milliseconds</summary>
        public long AnalysisDurationMs { get; set; }

        /// <summary>Distribution of visibility values for histogram visualization</summary>
        public DataDistribution? Distribution { get; set; }

        /// <summary>Sighthouse-derived quality reporting metrics</summary>
        public ViewQualityResult? QualityMetrics { get; set; }
    }

    /// <summary>
    /// Metrics for a single target's visibility.
    /// </summary>
    public class TargetMetrics
    {
        /// <summary>Unique target identifier</summary>
        public string TargetId { get; set; } = "";
        
        /// <summary>Display name of the target</summary>
        public string TargetName { get; set; } = "";
        
        /// <summary>Average visibility percentage from all observers</summary>
        public float AverageVisibilityPercentage { get; set; }
        
        /// <summary>Total number of observers</summary>
        public int TotalObserverCount { get; set; }
        
        /// <summary>Number of observers with visibility > 0</summary>
        public int ObserversWithVisibilityCount { get; set; }
        
        /// <summary>IDs of the most frequent obstructing objects (up to 5)</summary>
        public List<string> CommonObstructingObjectIds { get; set; } = new();
    }

    /// <summary>
    /// Aggregated metrics across all view analyses.
    /// </summary>
    public class AggregateViewMetrics
    {
        /// <summary>Overall average visibility across all observers</summary>
        public float AverageVisibility { get; set; }
        
        /// <summary>Total observers analyzed in this study</summary>
        public int TotalObservers { get; set; }
        
        /// <summary>Total targets tracked in this study</summary>
        public int TotalTargets { get; set; }
        
        /// <summary>Total rays cast across all analyses (complexity metric)</summary>
        public int TotalRaysCast { get; set; }
        
        /// <summary>Observer with the highest visibility score name</summary>
        public string BestObserverName { get; set; } = "";
        
        /// <summary>Highest visibility score</summary>
        public float BestObserverVisibility { get; set; }
        
        /// <summary>Observer with the lowest visibility score name</summary>
        public string WorstObserverName { get; set; } = "";
        
        /// <summary>Lowest visibility score</summary>
        public float WorstObserverVisibility { get; set; }

        // ── Sighthouse Quality Aggregates ──────────────────────────
        /// <summary>Average composite score across all observers (0-100), null if quality analysis not run</summary>
        public float? AverageCompositeScore { get; set; }

        /// <summary>Average Green View Index across all observers (%), null if quality analysis not run</summary>
        public float? AverageGreenViewIndex { get; set; }

        /// <summary>Most common EN 17037 tier across observers, null if quality analysis not run</summary>
        public string? EN17037TierSummary { get; set; }

        /// <summary>Percentage of observers meeting LEED quality criteria, null if quality analysis not run</summary>
        public float? LEEDQualityViewPercentage { get; set; }
    }
}
