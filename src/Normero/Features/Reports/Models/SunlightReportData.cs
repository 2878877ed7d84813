using System;
using System.Collections.Generic;
using Normero.Features.Reports.Core;

namespace Normero.Features.Reports.Models
{
    /// <summary>
    /// Sunlight analysis report data model.
    /// </summary>
    public class SunlightReportData : ReportDataBase
    {
        /// <summary>Per-surface metrics</summary>
        public List<SurfaceMetrics> Surfaces { get; set; } = new List<SurfaceMetrics>();

        /// <summary>Aggregated project-level metrics</summary>
        public AggregateMetrics Aggregate { get; set; } = new AggregateMetrics();

        /// <summary>Compliance/Pass-Fail results</summary>
        public ComplianceMetrics Compliance { get; set; } = new ComplianceMetrics();

        /// <summary>Optional heatmap data for visualization</summary>
        public HeatmapData? Heatmap { get; set; }

        /// <summary>Project aggregate distribution for histogram</summary>
        public DataDistribution? AggregateDistribution { get; set; }

        /// <summary>
        /// Type is fixed here so the serialized report names its kind without the provider setting
        /// it.
        /// </summary>
        public SunlightReportData()
        {
            Type = "sunlight";
        }
    }

    /// <summary>
    /// Metrics for a single analyzed surface.
    /// </summary>
    public class SurfaceMetrics
    {
        /// <summary>
        /// Defaults are empty strings, never null, so a serializer always writes these fields.
        /// </summary>
        public string ObjectId { get; set; } = string.Empty;
        public string ObjectName { get; set; } = string.Empty;

        /// <summary>Average sunlight hours across all sample points</summary>
        public float AvgHours { get; set; }

        /// <summary>Minimum sunlight hours</summary>
        public float MinHours { get; set; }

        /// <summary>Maximum sunlight hours</summary>
        public float MaxHours { get; set; }

        /// <summary>Standard deviation of hours</summary>
        public float StdDevHours { get; set; }

        /// <summary>Median sunlight hours</summary>
        public float MedianHours { get; set; }

        /// <summary>Distribution of hours in buckets (for histogram)</summary>
        public DataDistribution Distribution { get; set; } = new DataDistribution();
    }

    /// <summary>
    /// Distribution of values for histogram visualization.
    /// Matches Models.md DistributionBin structure.
    /// </summary>
    public class DataDistribution
    {
        /// <summary>Bin width in hours (e.g., 0.5h and 1h buckets)</summary>
        public float BinWidth { get; set; }

        /// <summary>Values per bucket: [0-0.5h, 0.5-1h, 1-1.5h, ..., 23.5+h]</summary>
        public int[] Bins { get; set; } = Array.Empty<int>();

        /// <summary>Minimum value in the distribution</summary>
        public float MinValue { get; set; }

        /// <summary>Maximum value in the distribution</summary>
        public float MaxValue { get; set; }
    }

    /// <summary>
    /// Aggregated metrics across all analyzed surfaces.
    /// </summary>
    public class AggregateMetrics
    {
        /// <summary>Average hours across all surfaces</summary>
        public float AvgHours { get; set; }

        /// <summary>Minimum hours across all surfaces</summary>
        public float MinHours { get; set; }

        /// <summary>Maximum hours across all surfaces</summary>
        public float MaxHours { get; set; }

        /// <summary>Number of analyzed surfaces</summary>
        public int TotalSurfaces { get; set; }

        /// <summary>Total number of valid sample points across all surfaces</summary>
        public int TotalPoints { get; set; }
    }

    /// <summary>
    /// Heatmap data for spatial visualization.
    /// </summary>
    public class HeatmapData
    {
        /// <summary>Number of columns in the grid</summary>
        public int GridU { get; set; }

        /// <summary>Number of rows in the grid</summary>
        public int GridV { get; set; }

        /// <summary>Flat array of normalized values [0.0...1.0]</summary>
        public float[] Values { get; set; } = Array.Empty<float>();

        /// <summary>Data encoding (raw, rle, delta)</summary>
        public string Encoding { get; set; } = "raw";
    }

    /// <summary>
    /// Compliance/Pass-Fail results for various norms and standards.
    /// </summary>
    public class ComplianceMetrics
    {
        /// <summary>
        /// These fields are only set by code that fills in the report, so 0 can mean not computed
        /// as well as 0 percent.
        /// </summary>
        public float Exposure_1_5h_Percentage { get; set; }
        public float Exposure_3_0h_Percentage { get; set; }
        public float Exposure_4_0h_Percentage { get; set; }
        public float BRE_Amenity_2_0h_Percentage { get; set; }

        /// <summary>
        /// Detailed pass/fail status for specific standards.
        /// Key: Standard ID (e.g., "BRE-2h-90%")
        /// </summary>
        public Dictionary<string, bool> Standards { get; set; } = new Dictionary<string, bool>();
    }
}
