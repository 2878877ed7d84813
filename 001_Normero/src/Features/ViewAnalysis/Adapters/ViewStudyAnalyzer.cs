using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Display;
using Normero.Core.Geometry;
using SemanticNative = Normero.Features.Semantic.Interop.OptiXNative;
using Normero.Features.ViewAnalysis.Core;
using Normero.Core.Infrastructure.Services;
using Normero.Core.Observability;
using Normero.Core.Analysis;

namespace Normero.Features.ViewAnalysis.Adapters
{
    /// <summary>
    /// Static helper for ViewStudy operations - creates grids, runs analysis
    /// </summary>
    public static class ViewStudyAnalyzer
    {
        private static void DebugLog(string message)
        {
            PanelLogger.LogDebug($"[ViewStudy] {message}");
        }

        private static void CrashSafeLog(string message)
        {
            PanelLogger.LogInfo($"[ViewStudy] {message}");
            // Flush is attempted straight away so the message reaches the log even if the process
            // dies soon after; a failing flush is swallowed so logging can never throw.
            try { PanelLogger.Flush(); } catch { }
        }

        private static void EmitAnalysisTelemetry(int observerCount, int targetCount, int totalRaysCast, string analysisType, long durationMs)
        {
            // Telemetry failures are swallowed so they never abort an analysis that already
            // succeeded.
            try
            {
                var props = new Dictionary<string, object>
                {
                    { "ObserverCount", observerCount },
                    { "TargetCount", targetCount },
                    { "TotalRaysCast", totalRaysCast },
                    { "AnalysisType", analysisType }
                };
                // The duration is narrowed to int milliseconds, so runs past about 24.8 days would
                // overflow.
                Normero.Core.Infrastructure.Services.TelemetryService.Instance.TrackEvent(
                    "ViewStudy.Analysis",
                    properties: props,
                    durationMs: (int)durationMs,
                    featureName: "ViewStudy",
                    operationName: "AnalyzeVisibility",
                    result: "Success");
            }
            catch { }
        }

        private static void EmitViewStudyMlEvent(int observerCount, int targetCount, ViewStudyConfig config, List<ViewStudyResult> results, TimeSpan duration)
        {
            // Returns before any sorting or allocation when emission is off.
            if (!Normero.Core.Observability.Runtime.EmitEnabled) return;

            // Visibility values are percentages; normalize to 0-1.
            var normalized = results
                .SelectMany(r => r.VisibilityValues ?? Array.Empty<float>())
                .Select(v => v / 100.0)
                .ToArray();

            // With no values at all, avg, p50 and p95 all stay 0.0 rather than NaN.
            double avg = 0.0;
            double p50 = 0.0;
            double p95 = 0.0;
            if (normalized.Length > 0)
            {
                Array.Sort(normalized);
                avg = normalized.Average();
                // The upper median is used for even counts: with 4 values this takes index 2.
                p50 = normalized[normalized.Length / 2];
                // Index is floor(n * 0.95) capped at n - 1; with 10 values, 9.5 floors to 9, the
                // maximum.
                p95 = normalized[Math.Min(normalized.Length - 1, (int)(normalized.Length * 0.95))];
            }

            // fov_deg is reported as a fixed 360 whatever the config says.
            var inputs = new Dictionary<string, object>
            {
                ["viewer_count"] = observerCount,
                ["target_mesh_count"] = targetCount,
                ["fov_deg"] = 360.0,
                ["quality"] = config.AnalysisType ?? "visibility"
            };
            var outputs = new Dictionary<string, object>
            {
                ["visibility_avg"] = avg,
                ["visibility_p50"] = p50,
                ["visibility_p95"] = p95
            };
            var timings = new Dictionary<string, object>
            {
                ["runtime_ms"] = duration.TotalMilliseconds
            };

            Normero.Core.Observability.Runtime.Emit(
                Signals.Ml("viewstudy", new MlPayload("viewstudy.run.completed", inputs, outputs, null, timings)));
        }


        /// <summary>
        /// Create a colored mesh from the view study result using TerrainBuilder's heatmap approach
        /// </summary>
        /// <param name="minVisibility">Optional fixed minimum for heatmap scale (normalized 0-1)</param>
        /// <param name="maxVisibility">Optional fixed maximum for heatmap scale (normalized 0-1)</param>
        /// <param name="useFaceColoring">If true, colors each grid cell face independently for crisp boundaries</param>
        public static (Mesh mesh, float[] vertexValues) CreateColoredMesh(
            ViewStudyResult result,
            System.Drawing.Color[] colors,
            float? minVisibility = null,
            float? maxVisibility = null,
            bool useFaceColoring = false)
        {
            // Only result is null-checked here, so a null VisibilityValues array throws instead of
            // returning (null, null).
            if (result == null || result.VisibilityValues.Length == 0)
            {
                PanelLogger.LogWarn("CreateColoredMesh: No visibility values");
                return (null, null);
            }

            // Debug: Log visibility value stats
            var minVal = result.VisibilityValues.Min();
            var maxVal = result.VisibilityValues.Max();
            // Values are percentages, so 0.01 counts anything above one hundredth of a percent as
            // non-zero.
            var nonZeroCount = result.VisibilityValues.Count(v => v > 0.01f);
            DebugLog($"CreateColoredMesh: {result.ObserverName} - {result.VisibilityValues.Length} values, range {minVal:F1}-{maxVal:F1}%, {nonZeroCount} non-zero");

            // Warn if visibility range is very narrow or all zeros
            if (maxVal - minVal < 0.1f)
            {
                PanelLogger.LogWarn($"CreateColoredMesh: Very narrow visibility range ({minVal:F1}-{maxVal:F1}%) for {result.ObserverName}");
            }
            if (nonZeroCount == 0)
            {
                PanelLogger.LogWarn($"CreateColoredMesh: ALL visibility values are zero for {result.ObserverName}");
            }

            // Surface points take precedence; observer points are the fallback when there are
            // none.
            var gridPositions = result.SurfacePoints ?? result.ObserverPoints;

            var vertices = new System.Collections.Generic.List<Point3d>();

            // Parse Vertices
            if (gridPositions != null && gridPositions.Length >= 3)
            {
                // Positions are packed x,y,z triples; a length that is not a multiple of 3 would
                // index past the end on the last triple.
                for (int i = 0; i < gridPositions.Length; i += 3)
                {
                    vertices.Add(new Point3d(
                        gridPositions[i],
                        gridPositions[i + 1],
                        gridPositions[i + 2]));
                }
            }

            // Null or fewer than three floats yields no vertices and ends here.
            if (vertices.Count == 0)
            {
                PanelLogger.LogWarn("CreateColoredMesh: No vertices found in result");
                return (null, null);
            }

            // Observer normals are passed only when they match the vertex count; otherwise null.
            IReadOnlyList<Vector3d> observerNormals = null;

            if (result.ObserverNormals != null && result.ObserverNormals.Length >= 3)
            {
                var nList = new System.Collections.Generic.List<Vector3d>();
                // Normals are read as packed x,y,z triples, the same layout as the positions.
                for (int i = 0; i < result.ObserverNormals.Length; i += 3)
                {
                    nList.Add(new Vector3d(
                        result.ObserverNormals[i],
                        result.ObserverNormals[i + 1],
                        result.ObserverNormals[i + 2]));
                }

                // A count mismatch silently drops all normals rather than pairing them wrongly
                // with vertices.
                if (nList.Count == vertices.Count) observerNormals = nList;
            }

            // The vertex values returned alongside the mesh come from the builder, not from the
            // input array.
            var (mesh, meshVertices) = HeatmapPresets.BuildWithVertexValues(
                vertices, observerNormals,
                result.GridU, result.GridV,
                result.VisibilityValues, colors,
                minVisibility, maxVisibility, useFaceColoring,
                result.ValidMask,
                result.EdgeBoundaryT,
                result.CellCentreValid
                );

            if (mesh != null && mesh.VertexColors.Count == 0)
            {
                 PanelLogger.LogWarn($"CreateColoredMesh: Built mesh for {result.ObserverName} has NO vertex colors!");
            }

            return (mesh, meshVertices);
        }
    }
}
