using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace Normero.Features.SunStudy.Core
{
    /// <summary>
    /// Grid quality metrics of one analysis surface in a sun study run.
    /// Areas are in square model units, spacings in model units.
    /// </summary>
    public class GridSurfaceMetrics
    {
        /// <summary>Short object id (first 8 characters of the Guid).</summary>
        public string ObjectId { get; set; } = string.Empty;
        /// <summary>Grid generation route taken for the surface.</summary>
        public string Route { get; set; } = string.Empty;
        public int TotalPoints { get; set; }
        public int ValidPoints { get; set; }
        public double InputArea { get; set; }
        public double CoveredArea { get; set; }
        public double AvgSpacing { get; set; }
        public double SpacingStdDev { get; set; }
        public double MinCellArea { get; set; }
        public double MaxCellArea { get; set; }
        public double AvgCellArea { get; set; }
        public double CellAreaCV { get; set; }
        public long GridGenMs { get; set; }
    }

    /// <summary>
    /// Timings, grid coverage and ray throughput of one sun study run, written to the sun study
    /// log as a JSON line and to the command line as a summary.
    /// </summary>
    public class SunStudyMetrics
    {
        public int SurfaceCount { get; set; }
        public int ObstacleCount { get; set; }
        public double TargetSpacing { get; set; }

        public long GridGenDurationMs { get; set; }
        public long AnalysisDurationMs { get; set; }
        public long MeshBuildDurationMs { get; set; }
        public long TotalDurationMs { get; set; }

        public List<GridSurfaceMetrics> Surfaces { get; set; } = new List<GridSurfaceMetrics>();
        public List<string> GridRoutes { get; set; } = new List<string>();

        public int TotalPoints { get; set; }
        public int ValidPoints { get; set; }
        public int InvalidPoints { get; set; }
        public double CoverageRatio { get; set; }
        public double SurfaceAreaInput { get; set; }
        public double SurfaceAreaCovered { get; set; }
        public double AreaCoverageRatio { get; set; }
        public double PointsPerSqMeter { get; set; }
        public double ActualAvgSpacing { get; set; }
        public double SpacingStdDev { get; set; }
        public double MinCellArea { get; set; }
        public double MaxCellArea { get; set; }
        public double AvgCellArea { get; set; }
        public double CellAreaCoeffOfVariation { get; set; }

        public int SunPositionCount { get; set; }
        public long TotalRaysCast { get; set; }
        public double RaysPerSecond { get; set; }

        /// <summary>Serializes the metrics as a single JSON line (no newlines).</summary>
        public string ToJsonLine()
        {
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = false
            };
            return JsonSerializer.Serialize(this, options);
        }

        /// <summary>One-line human-readable summary of the run.</summary>
        public string ToSummaryLine()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "surfaces={0} obstacles={1} routes=[{2}] pts={3} valid={4} ({5:P1}) area={6:F2}/{7:F2} ({8:P1}) " +
                "spacing={9:F3}±{10:F3} (target {11:F3}) cellCV={12:F3} suns={13} rays={14:N0} ({15:N0}/s) " +
                "grid={16}ms analysis={17}ms mesh={18}ms total={19}ms",
                SurfaceCount, ObstacleCount, string.Join(",", GridRoutes), TotalPoints, ValidPoints, CoverageRatio,
                SurfaceAreaCovered, SurfaceAreaInput, AreaCoverageRatio,
                ActualAvgSpacing, SpacingStdDev, TargetSpacing, CellAreaCoeffOfVariation, SunPositionCount,
                TotalRaysCast, RaysPerSecond,
                GridGenDurationMs, AnalysisDurationMs, MeshBuildDurationMs, TotalDurationMs);
        }
    }
}
