/*
 * Computes view-study visibility on the GPU and turns each observer result into a coloured heatmap
 * mesh. AnalyzeVisibility samples every target once and builds the occlusion scene from obstacles,
 * targets and observers. It uploads the target samples a single time, then for each observer
 * surface generates an eye-height grid, uploads it and runs the analysis into a row-major buffer
 * of observer points by target samples. That buffer is reduced to a visibility percentage per grid
 * point and statistics per target, and the run ends with telemetry and an ML event.
 * CreateColoredMesh later unpacks a result's flat float arrays into points and normals for
 * HeatmapPresets.
 */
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
using Normero.Features.Semantic.Interop;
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
        /// <summary>
        /// Debug-level log line tagged with the view-study prefix.
        /// </summary>
        private static void DebugLog(string message)
        {
            PanelLogger.LogDebug($"[ViewStudy] {message}");
        }

        /// <summary>
        /// Logs at info level and flushes at once, so the line is written out before the native
        /// scene and GPU calls that follow it in AnalyzeVisibility; a failing flush is swallowed so
        /// logging never interrupts analysis.
        /// </summary>
        private static void CrashSafeLog(string message)
        {
            PanelLogger.LogInfo($"[ViewStudy] {message}");
            try { PanelLogger.Flush(); } catch { }
        }

        /// <summary>
        /// Reached only after AnalyzeVisibility finishes every observer without throwing, which is
        /// why the result is fixed to Success; any exception from the telemetry service is
        /// swallowed.
        /// </summary>
        private static void EmitAnalysisTelemetry(int observerCount, int targetCount, int totalRaysCast, string analysisType, long durationMs)
        {
            try
            {
                var props = new Dictionary<string, object>
                {
                    { "ObserverCount", observerCount },
                    { "TargetCount", targetCount },
                    { "TotalRaysCast", totalRaysCast },
                    { "AnalysisType", analysisType }
                };
                Normero.Core.Infrastructure.Services.TelemetryService.Instance.TrackEvent(
                    "ViewStudy.Analysis",
                    properties: props,
                    durationMs: (int)durationMs,
                    feature: "ViewStudy",
                    operation: "AnalyzeVisibility",
                    result: "Success");
            }
            catch { }
        }

        /// <summary>
        /// Builds an ML event from every visibility value of every result, scaled from percent to
        /// 0–1; values of points whose ValidMask entry is false stay at 0 and are included too.
        /// </summary>
        private static void EmitViewStudyMlEvent(int observerCount, int targetCount, ViewStudyConfig config, List<ViewStudyResult> results, TimeSpan duration)
        {
            if (!Normero.Core.Observability.Runtime.EmitEnabled) return;

            // Visibility values are percentages; normalize to 0-1.
            var normalized = results
                .SelectMany(r => r.VisibilityValues ?? Array.Empty<float>())
                .Select(v => v / 100.0)
                .ToArray();

            double avg = 0.0;
            double p50 = 0.0;
            double p95 = 0.0;
            if (normalized.Length > 0)
            {
                // The percentiles below are picked by index, so the values must be sorted
                // ascending first.
                Array.Sort(normalized);
                avg = normalized.Average();
                // Upper-middle element: with 4 values the median is index 2, and p95 is index
                // min(3, (int)3.8) = 3, the largest value.
                p50 = normalized[normalized.Length / 2];
                p95 = normalized[Math.Min(normalized.Length - 1, (int)(normalized.Length * 0.95))];
            }

            // A field of view of 360 matches the horizontal field of view given to every observer
            // in AnalyzeVisibility.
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
        /// Runs the visibility analysis: one result per observer surface, with the percentage of
        /// target samples seen from each observer grid point (eye height above the surface).
        /// Observers, targets and obstacles all occlude. The GPU buffer holds, for every observer
        /// point and target sample (row-major by observer), 1 where the sample is seen
        /// (unoccluded within the max distance and the observer's field of view), else 0.
        /// Eye height, ray distance and ray offset are metres and are scaled to model units; the
        /// grid spacing is taken in model units, as the sun study does.
        /// </summary>
        public static List<ViewStudyResult> AnalyzeVisibility(
            RhinoDoc doc,
            List<Guid> observerIds,
            List<Guid> targetIds,
            List<Guid> obstacleIds,
            ViewStudyConfig config,
            System.Threading.CancellationToken ct = default)
        {
            // Null doc or config throws; null ID lists are replaced with empty ones so the loops
            // below simply do nothing.
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (config == null) throw new ArgumentNullException(nameof(config));

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var results = new List<ViewStudyResult>();
            observerIds ??= new List<Guid>();
            targetIds ??= new List<Guid>();
            obstacleIds ??= new List<Guid>();

            // Converts metre settings to model units: in a millimetre model the scale is 1000, so
            // an ObserverHeight of 1.6 becomes an eyeHeight of 1600.
            double unitScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            float eyeHeight = (float)(config.ObserverHeight * unitScale);
            float maxDistance = (float)(config.MaxRayDistance * unitScale);
            float rayOffset = (float)(config.RayOffset * unitScale);

            // Target samples, uploaded once for every observer surface.
            var targetSamples = new List<SemanticNative.TargetSample>();
            // Per target: first is the index of its first sample in targetSamples, count its
            // sample total, and center and radius (half the bbox diagonal) feed the angular extent
            // later.
            var targetInfos = new List<(Guid id, string name, int first, int count, Point3d center, double radius)>();
            foreach (var tid in targetIds)
            {
                ct.ThrowIfCancellationRequested();
                var obj = doc.Objects.FindId(tid);
                if (obj?.Geometry == null) continue;

                // Math.Max requests at least one sample even for a zero or negative setting;
                // invalid samples are dropped, and a target left with none is skipped and takes no
                // target index.
                var samples = ViewGridGenerator.GenerateTargetSamples(obj.Geometry, Math.Max(1, config.TargetSamplesPerSurface));
                samples = samples.Where(s => s.IsValid).ToList();
                if (samples.Count == 0) continue;

                // Area is known only for Brep, Surface and Mesh; other geometry yields 0, and then
                // every sample gets area 1. A Brep of area 20 with 40 samples gives 0.5 per
                // sample.
                double area = obj.Geometry switch
                {
                    Brep b => AreaMassProperties.Compute(b)?.Area ?? 0,
                    Surface s => AreaMassProperties.Compute(s)?.Area ?? 0,
                    Mesh m => AreaMassProperties.Compute(m)?.Area ?? 0,
                    _ => 0
                };
                float sampleArea = area > 0 ? (float)(area / samples.Count) : 1f;

                // Taken before the Add below, so each sample's targetId equals this target's index
                // in targetInfos and in visiblePairs.
                int targetIndex = targetInfos.Count;
                for (int s = 0; s < samples.Count; s++)
                {
                    var p = samples[s];
                    targetSamples.Add(new SemanticNative.TargetSample
                    {
                        position = ToFloat3(p.Position),
                        normal = ToFloat3(p.Normal),
                        area = sampleArea,
                        targetId = targetIndex,
                        sampleId = s
                    });
                }

                var bbox = obj.Geometry.GetBoundingBox(false);
                string name = string.IsNullOrEmpty(obj.Attributes.Name) ? tid.ToString() : obj.Attributes.Name;
                // first is the start of the block just appended: with 30 earlier samples and 10
                // new ones the count is now 40, so first is 30.
                targetInfos.Add((tid, name, targetSamples.Count - samples.Count, samples.Count,
                    bbox.Center, bbox.Diagonal.Length / 2.0));
            }

            // With no samples the method returns an empty list before any scene setup, and no
            // telemetry is sent.
            if (targetSamples.Count == 0)
            {
                PanelLogger.LogWarn("[ViewStudy] AnalyzeVisibility: no target samples could be generated");
                return results;
            }

            // Observers and targets occlude as well as obstacles; Distinct keeps an ID listed in
            // several roles from being meshed twice.
            var sceneIds = obstacleIds.Concat(targetIds).Concat(observerIds).Distinct().ToList();
            int meshCount = Normero.Features.SunStudy.Adapters.SunStudyAnalyzer.SetSceneFromObjects(doc, sceneIds);
            CrashSafeLog($"AnalyzeVisibility: scene {meshCount} meshes, {targetInfos.Count} targets / {targetSamples.Count} samples, {observerIds.Count} observers");

            var targetArray = targetSamples.ToArray();
            // Targets are uploaded once here and reused by every RunViewAnalysis call in the loop;
            // any nonzero return code becomes an OptiXException.
            int rc = OptiXWrapper.SetViewTargets(targetArray);
            if (rc != 0) throw OptiXException.FromResult(rc);

            int totalRays = 0;
            foreach (var oid in observerIds)
            {
                ct.ThrowIfCancellationRequested();
                var obj = doc.Objects.FindId(oid);
                if (obj?.Geometry == null) continue;

                int uCount, vCount;
                // Only the count-based grid fills these edge and cell-centre tables; the spacing
                // grid leaves them null.
                Dictionary<(int vj, int ui), float>? edgeT = null;
                Dictionary<int, bool>? centreValid = null;
                // A positive TargetSpacing is used in model units as given, unscaled, and selects
                // the spacing grid; otherwise the count-based grid is used.
                var points = config.TargetSpacing > 0
                    ? ViewGridGenerator.GenerateObserverGridSpacing(obj.Geometry, config.TargetSpacing, eyeHeight, out uCount, out vCount)
                    : ViewGridGenerator.GenerateObserverGrid(obj.Geometry, Math.Max(1, config.ObserverSamplesPerSurface), eyeHeight,
                        out uCount, out vCount, out edgeT, out centreValid);
                // An observer with no grid points adds no result, so results can hold fewer
                // entries than observerIds.
                if (points.Count == 0) continue;

                int n = points.Count;
                var observers = new SemanticNative.ViewObserver[n];
                var observerPts = new float[n * 3];
                var observerNrm = new float[n * 3];
                var surfacePts = new float[n * 3];
                var validMask = new bool[n];
                for (int i = 0; i < n; i++)
                {
                    var p = points[i];
                    // observerId is the local index i, which is also row i of the result buffer.
                    observers[i] = new SemanticNative.ViewObserver
                    {
                        position = ToFloat3(p.Position),
                        viewDirection = ToFloat3(p.Normal),
                        fovHorizontal = 360f,
                        fovVertical = 180f,
                        observerId = i
                    };
                    // Grid points sit eyeHeight along the normal above the surface; stepping back
                    // gives the surface point that CreateColoredMesh prefers as mesh vertex.
                    var onSurface = p.Position - p.Normal * eyeHeight;
                    observerPts[i * 3] = (float)p.Position.X; observerPts[i * 3 + 1] = (float)p.Position.Y; observerPts[i * 3 + 2] = (float)p.Position.Z;
                    observerNrm[i * 3] = (float)p.Normal.X; observerNrm[i * 3 + 1] = (float)p.Normal.Y; observerNrm[i * 3 + 2] = (float)p.Normal.Z;
                    surfacePts[i * 3] = (float)onSurface.X; surfacePts[i * 3 + 1] = (float)onSurface.Y; surfacePts[i * 3 + 2] = (float)onSurface.Z;
                    // Invalid points still get a buffer row and array slots but are left out of
                    // every statistic below.
                    validMask[i] = p.IsValid;
                }

                rc = OptiXWrapper.SetViewObservers(observers);
                if (rc != 0) throw OptiXException.FromResult(rc);

                int m = targetArray.Length;
                // The size is computed in long so n·m cannot overflow int: 2000 points by 5000
                // samples is 10,000,000 floats, indexed as i·m + j.
                var buffer = new float[(long)n * m];
                rc = OptiXWrapper.RunViewAnalysis(maxDistance, rayOffset, buffer);
                if (rc != 0) throw OptiXException.FromResult(rc);
                totalRays += n * m;

                // Weighted exposure counts each sample by the solid angle it subtends
                // (area · |cos θ| / d²); otherwise every sample counts the same.
                var visibility = new float[n];
                var visiblePairs = new int[targetInfos.Count];
                int validCount = 0;
                for (int i = 0; i < n; i++)
                {
                    // validCount counts only valid points and is later the per-target denominator.
                    if (!validMask[i]) continue;
                    validCount++;
                    var eye = points[i].Position;
                    double seen = 0, total = 0;
                    long row = (long)i * m;
                    for (int j = 0; j < m; j++)
                    {
                        double w = 1.0;
                        if (config.UseWeightedExposure)
                        {
                            var t = targetArray[j];
                            var d = new Vector3d(t.position.x - eye.X, t.position.y - eye.Y, t.position.z - eye.Z);
                            double d2 = d.SquareLength;
                            // A sample at the eye position is skipped entirely, adding to neither
                            // total nor visiblePairs.
                            if (d2 <= 1e-12) continue;
                            // The absolute cosine weights a sample the same from either side. Area
                            // 0.5, distance 10 and cosine 0.8 give w = 0.5·0.8/100 = 0.004.
                            double cos = Math.Abs(d.X * t.normal.x + d.Y * t.normal.y + d.Z * t.normal.z) / Math.Sqrt(d2);
                            w = t.area * cos / d2;
                        }
                        total += w;
                        // Buffer values are 1 or 0, so the 0.5 cut counts 1 as seen.
                        if (buffer[row + j] > 0.5f)
                        {
                            seen += w;
                            // Pairs are counted without weight, so per-target percentages stay
                            // unweighted even when weighted exposure is on.
                            visiblePairs[targetArray[j].targetId]++;
                        }
                    }
                    // With equal weights and 3 of 4 samples seen this yields 75; a point with zero
                    // total weight gets 0.
                    visibility[i] = total > 0 ? (float)(100.0 * seen / total) : 0f;
                }

                // Observer-surface centre, for the angular size of each target.
                var centre = Point3d.Origin;
                // Mean of all eye-height grid positions, invalid ones included; n is at least 1
                // here because empty grids were skipped.
                for (int i = 0; i < n; i++) centre += points[i].Position;
                centre /= n;

                var targetResults = new List<TargetVisibility>(targetInfos.Count);
                for (int t = 0; t < targetInfos.Count; t++)
                {
                    var info = targetInfos[t];
                    // A target with 10 samples and 50 valid points gives 500 pairs; 125 seen pairs
                    // yield 25%.
                    int totalSamples = info.count * validCount;
                    float pct = totalSamples > 0 ? 100f * visiblePairs[t] / totalSamples : 0f;
                    double dist = centre.DistanceTo(info.center);
                    targetResults.Add(new TargetVisibility
                    {
                        TargetId = info.id.ToString(),
                        TargetName = info.name,
                        TotalSampleCount = totalSamples,
                        VisibleSampleCount = visiblePairs[t],
                        VisibilityPercentage = pct,
                        IsVisible = visiblePairs[t] > 0 && pct >= config.ThresholdValue,
                        AngularExtent = dist > 1e-9 ? (float)(2.0 * Math.Atan(info.radius / dist) * 180.0 / Math.PI) : 180f
                    });
                }

                // The average uses valid points only, while VisibilityValues keeps all n entries
                // with invalid points at 0.
                var validValues = visibility.Where((v, i) => validMask[i]).ToArray();
                results.Add(new ViewStudyResult
                {
                    ObserverId = oid.ToString(),
                    ObserverName = string.IsNullOrEmpty(obj.Attributes.Name) ? oid.ToString() : obj.Attributes.Name,
                    ObserverPoints = observerPts,
                    ObserverNormals = observerNrm,
                    ObserverPointCount = n,
                    SurfacePoints = surfacePts,
                    ValidMask = validMask,
                    VisibilityValues = visibility,
                    GridU = uCount,
                    GridV = vCount,
                    EdgeBoundaryT = edgeT != null ? (IReadOnlyDictionary<(int A, int B), float>)edgeT : null,
                    CellCentreValid = centreValid,
                    TargetResults = targetResults,
                    AverageVisibility = validValues.Length > 0 ? validValues.Average() : 0f,
                    VisibleTargetCount = targetResults.Count(r => r.IsVisible),
                    TotalTargetCount = targetResults.Count,
                    TotalRaysCast = n * m,
                    AnalysisDurationMs = sw.ElapsedMilliseconds
                });
                DebugLog($"AnalyzeVisibility: {results[^1].ObserverName} {n} pts × {m} samples, avg {results[^1].AverageVisibility:F1}%");
            }

            sw.Stop();
            // Counts are of the input ID lists, not of objects actually analysed; cancellation or
            // a native error throws before this point, so no telemetry is sent then.
            EmitAnalysisTelemetry(observerIds.Count, targetIds.Count, totalRays, config.AnalysisType, sw.ElapsedMilliseconds);
            try { EmitViewStudyMlEvent(observerIds.Count, targetIds.Count, config, results, sw.Elapsed); }
            catch { /* observability never blocks analysis */ }
            return results;
        }

        private static SemanticNative.Float3 ToFloat3(Point3d p) =>
            new SemanticNative.Float3 { x = (float)p.X, y = (float)p.Y, z = (float)p.Z };

        private static SemanticNative.Float3 ToFloat3(Vector3d v) =>
            new SemanticNative.Float3 { x = (float)v.X, y = (float)v.Y, z = (float)v.Z };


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
            // A null result or empty values returns (null, null) before any geometry is built.
            if (result == null || result.VisibilityValues.Length == 0)
            {
                PanelLogger.LogWarn("CreateColoredMesh: No visibility values");
                return (null, null);
            }

            // Debug: Log visibility value stats
            var minVal = result.VisibilityValues.Min();
            var maxVal = result.VisibilityValues.Max();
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

            // Surface points place the mesh on the observer surface; the eye-height points are the
            // fallback.
            var gridPositions = result.SurfacePoints ?? result.ObserverPoints;

            var vertices = new System.Collections.Generic.List<Point3d>();

            // Parse Vertices
            if (gridPositions != null && gridPositions.Length >= 3)
            {
                // Reads x, y, z triplets; AnalyzeVisibility writes exactly n·3 floats, so the
                // length is a multiple of three.
                for (int i = 0; i < gridPositions.Length; i += 3)
                {
                    vertices.Add(new Point3d(
                        gridPositions[i],
                        gridPositions[i + 1],
                        gridPositions[i + 2]));
                }
            }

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
                for (int i = 0; i < result.ObserverNormals.Length; i += 3)
                {
                    nList.Add(new Vector3d(
                        result.ObserverNormals[i],
                        result.ObserverNormals[i + 1],
                        result.ObserverNormals[i + 2]));
                }

                // Normals are used only when they pair one-to-one with the vertices; otherwise the
                // builder receives null.
                if (nList.Count == vertices.Count) observerNormals = nList;
            }

            // Grid dimensions, valid mask, edge parameters and cell-centre flags pass through
            // unchanged; the optional min and max are handed on for the colour scale range.
            var (mesh, meshVertices) = HeatmapPresets.BuildWithVertexValues(
                vertices, observerNormals,
                result.GridU, result.GridV,
                result.VisibilityValues, colors,
                minVisibility, maxVisibility, useFaceColoring,
                result.ValidMask,
                result.EdgeBoundaryT,
                result.CellCentreValid
                );

            // A mesh without vertex colours is only logged and is still returned to the caller.
            if (mesh != null && mesh.VertexColors.Count == 0)
            {
                 PanelLogger.LogWarn($"CreateColoredMesh: Built mesh for {result.ObserverName} has NO vertex colors!");
            }

            return (mesh, meshVertices);
        }
    }
}
