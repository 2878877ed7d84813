using System;
using System.Collections.Generic;
using Normero.Core.Infrastructure.Services;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Normero.Features.SunStudy.Core;
using Normero.Core.Geometry;
using Normero.Features.Semantic.Interop;
using RhinoMath = Rhino.RhinoMath;

namespace Normero.Features.SunStudy.Adapters
{
    public partial class SunStudyAnalyzer
    {
        private const double NORMALIZATION_TOLERANCE = 0.001;
        private const float NORMALIZATION_EPSILON = 0.000001f;
        /// <summary>Max cached sky dome entries; oldest (LRU) evicted when exceeded.</summary>
        private const int SkyDomeCacheMaxEntries = 12;
        /// <summary>Max allowed rays (grid × sun positions) to avoid hangs and OOM.</summary>
        private const long MaxTotalRays = 50_000_000;

        /// <summary>
        /// Computes a cheap O(1) signature for a grid (point count + head/mid/tail position hash).
        /// Detects grid changes without recomputing the full sky dome precompute,
        /// avoiding unnecessary sky dome cache misses when grid topology is actually unchanged.
        /// </summary>
        private static long ComputeGridSignature(List<GridGenerator.GridPoint> grid, int uCount, int vCount)
        {
            // An empty or null grid always yields signature 0, so every empty grid for the same
            // surface and sample count shares one cache key.
            if (grid == null || grid.Count == 0) return 0;
            long sig = 31L;
            // The u and v counts are folded in separately so that a 4×6 and a 6×4 grid with the
            // same point count and sampled positions still differ.
            sig = sig * 31 + uCount;
            sig = sig * 31 + vCount;
            sig = sig * 31 + grid.Count;
            var p0 = grid[0].Position;
            // Operator precedence makes this (sig * 31 + X) ^ Y ^ Z, so the coordinates are mixed
            // by XOR after the multiply-add rather than each being added in turn; changing the
            // grouping changes every signature and invalidates existing cache keys.
            sig = sig * 31 + BitConverter.DoubleToInt64Bits(p0.X)
                           ^ BitConverter.DoubleToInt64Bits(p0.Y)
                           ^ BitConverter.DoubleToInt64Bits(p0.Z);
            // The head, tail and middle points are sampled only when they are distinct: one point
            // contributes only the head, two points the head and tail, and three or more all
            // three.
            if (grid.Count > 1)
            {
                var pN = grid[grid.Count - 1].Position;
                sig = sig * 31 + BitConverter.DoubleToInt64Bits(pN.X)
                               ^ BitConverter.DoubleToInt64Bits(pN.Y)
                               ^ BitConverter.DoubleToInt64Bits(pN.Z);
            }
            if (grid.Count > 2)
            {
                var pMid = grid[grid.Count / 2].Position;
                sig = sig * 31 + BitConverter.DoubleToInt64Bits(pMid.X)
                               ^ BitConverter.DoubleToInt64Bits(pMid.Y)
                               ^ BitConverter.DoubleToInt64Bits(pMid.Z);
            }
            return sig;
        }
        private static readonly object _skyDomeCacheLock = new object();
        /// <summary>LRU cache: key (surfaceId, sampleCount, gridSignature) → eye-relative sky dome visibility. Bounded to SkyDomeCacheMaxEntries; LRU eviction. Grid signature ensures correctness across re-discretisation (adaptive grid).</summary>
        private static readonly Dictionary<(Guid surfaceId, int sampleCount, long gridSignature), SkyDomeCacheEntry> _skyDomeCache = new Dictionary<(Guid, int, long), SkyDomeCacheEntry>();

        /// <summary>
        /// Holds one dome and its last access time, which is the only thing the eviction loop
        /// compares.
        /// </summary>
        private sealed class SkyDomeCacheEntry
        {
            public SkyDomeVisibility Value { get; }
            public DateTime LastAccessUtc { get; set; }
            public SkyDomeCacheEntry(SkyDomeVisibility value)
            {
                Value = value;
                LastAccessUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// When operating in UnifiedBrep BFS mode, grid topology may change after surface edits.
        /// Invalidates all cache entries for a given surface ID.
        /// </summary>
        public static void InvalidateSkyDomeCache(Guid surfaceId)
        {
            lock (_skyDomeCacheLock)
            {
                // The matching keys are copied with ToList before removing, because removing from
                // a Dictionary while enumerating its Keys would throw.
                var keysToRemove = _skyDomeCache.Keys.Where(k => k.surfaceId == surfaceId).ToList();
                foreach (var key in keysToRemove)
                    _skyDomeCache.Remove(key);
            }
        }

        /// <summary>Clears the entire sky dome cache.</summary>
        public static void ClearSkyDomeCache()
        {
            lock (_skyDomeCacheLock) { _skyDomeCache.Clear(); }
        }

        /// <summary>Returns cached SkyDomeVisibility or builds, caches, and returns it. Cache key includes sample count and grid signature so re-discretisation with same point count but different topology does not use stale visibility. Bounded LRU: evicts least-recently-used when at capacity. Thread-safe.</summary>
        private static (SkyDomeVisibility dome, bool cacheHit) GetOrAddSkyDome(Guid id, int sampleCount, List<GridGenerator.GridPoint> denseGrid, int uCount, int vCount)
        {
            long sig = ComputeGridSignature(denseGrid, uCount, vCount);
            var key = (id, sampleCount, sig);
            lock (_skyDomeCacheLock)
            {
                if (_skyDomeCache.TryGetValue(key, out var entry))
                {
                    // A hit refreshes the access time so this entry becomes the last candidate for
                    // eviction.
                    entry.LastAccessUtc = DateTime.UtcNow;
                    return (entry.Value, true);
                }
                // A loop rather than a single removal keeps the count under the cap even if the
                // cache already holds more than SkyDomeCacheMaxEntries; the break prevents an
                // endless loop if no entry can be chosen.
                while (_skyDomeCache.Count >= SkyDomeCacheMaxEntries)
                {
                    (Guid, int, long)? lruKey = null;
                    DateTime lruTime = DateTime.MaxValue;
                    foreach (var kv in _skyDomeCache)
                    {
                        // Strict less-than means that when access times tie, the first entry met
                        // in dictionary enumeration order is evicted.
                        if (kv.Value.LastAccessUtc < lruTime)
                        {
                            lruTime = kv.Value.LastAccessUtc;
                            lruKey = kv.Key;
                        }
                    }
                    if (lruKey.HasValue)
                        _skyDomeCache.Remove(lruKey.Value);
                    else
                        break;
                }
                // Precompute runs inside the lock, so concurrent callers wait for it and the same
                // key is never built twice, at the cost of blocking every cache user during the
                // build.
                var value = new SkyDomeVisibility(sampleCount);
                value.Precompute(denseGrid);
                _skyDomeCache[key] = new SkyDomeCacheEntry(value);
                return (value, false);
            }
        }

        /// <summary>Emits a SunStudy Analysis telemetry event on success path (PointCount, SunCount, TotalRays, Tier, SkyDomeCacheHit, SkyDomeSamples).</summary>
        private static void EmitAnalysisSuccessTelemetry(string operation, AnalysisResult result, AnalysisConfig config, bool skyDomeCacheHit = false, int? skyDomeSamples = null)
        {
            try
            {
                int sunCount = result.SunPositions?.Count ?? 0;
                var measurements = new Dictionary<string, object>
                {
                    ["PointCount"] = result.GridPoints.Count,
                    ["SunCount"] = sunCount,
                    ["TotalRays"] = result.TotalRays,
                    ["Tier"] = config?.Tier?.ToString(),
                    ["SkyDomeCacheHit"] = skyDomeCacheHit,
                    ["UseMegaBatching"] = config?.UseMegaBatching
                };
                if (skyDomeSamples.HasValue)
                    measurements["SkyDomeSamples"] = skyDomeSamples.Value;
                TelemetryService.Instance.TrackEvent(
                    "SunStudy.Analysis",
                    measurements,
                    feature: "SunStudy",
                    operation: operation,
                    result: "Success",
                    durationMs: (int)result.Duration.TotalMilliseconds);
            }
            catch { /* non-blocking */ }

            // Meta-event record, gated behind Normero.Core.Observability.Runtime.EmitEnabled.
            try { EmitSunStudyMlEvent(result, config); }
            catch { /* non-blocking — observability never blocks analysis */ }
        }

        /// <summary>
        /// Emits the SunStudy meta-event with context (timeframe, latitude,
        /// grid resolution, mesh count), outcome (hours_sunlight stats), and meta
        /// (the wall-clock duration already recorded on the result).
        /// </summary>
        private static void EmitSunStudyMlEvent(AnalysisResult result, AnalysisConfig config)
        {
            // Single-branch gate; see Normero.Core.Observability.Runtime.EmitEnabled.
            if (!Normero.Core.Observability.Runtime.EmitEnabled)
                return;

            // Any value other than cardinal days, including a null config, is recorded as annual.
            string timeframe = config?.UseCardinalDays == true ? "cardinal_days" : "annual";

            double latitudeDeg = 0d;
            try { latitudeDeg = config?.Location?.Latitude ?? 0d; } catch { /* defensive — Location may be null/non-numeric */ }

            // Grid resolution in metres. Fallback to 0 when unavailable so the field is always present.
            double gridResolutionM = (config != null && config.TargetSpacing > 0)
                ? config.TargetSpacing
                : 0d;

            var locked = new Dictionary<string, object>
            {
                ["timeframe"] = timeframe,
                ["latitude"]  = latitudeDeg,
                ["grid_resolution_m"] = gridResolutionM,
                ["mesh_count"]        = result.GridPoints.Count,
            };

            var outcome = new Dictionary<string, object>
            {
                ["hours_sunlight_avg"] = result.AverageSunlightHours,
                ["hours_sunlight_min"] = result.MinSunlightHours,
                ["hours_sunlight_max"] = result.MaxSunlightHours,
            };

            // Reuse the Duration already recorded on the result.
            var meta = new Dictionary<string, object>
            {
                ["runtime_ms"] = result.Duration.TotalMilliseconds,
            };

            Normero.Core.Observability.Runtime.Emit(
                Normero.Core.Observability.Signals.Ml(
                    "sunstudy",
                    new Normero.Core.Observability.MlPayload(
                        "sunstudy.run.completed",
                        locked,
                        outcome,
                        null,
                        meta)));
        }

        /// <summary>Emits a SunStudy Analysis telemetry event for batch path (ReanalyzeSubset / BatchAnalyzeGrid). Called once per batch run.</summary>
        private static void EmitBatchSuccessTelemetry(string operation, int pointCount, int sunCount, AnalysisConfig config, int durationMs, bool skyDomeCacheHit = false, int? skyDomeSamples = null)
        {
            try
            {
                var measurements = new Dictionary<string, object>
                {
                    ["PointCount"] = pointCount,
                    ["SunCount"] = sunCount,
                    ["TotalRays"] = (long)pointCount * sunCount,
                    ["Tier"] = config?.Tier?.ToString(),
                    ["SkyDomeCacheHit"] = skyDomeCacheHit,
                    ["UseMegaBatching"] = config?.UseMegaBatching
                };
                if (skyDomeSamples.HasValue)
                    measurements["SkyDomeSamples"] = skyDomeSamples.Value;
                TelemetryService.Instance.TrackEvent(
                    "SunStudy.Analysis",
                    measurements,
                    feature: "SunStudy",
                    operation: operation,
                    result: "Success",
                    durationMs: durationMs);
            }
            catch { /* non-blocking */ }
        }

        public class AnalysisConfig
        {
            public Normero.Features.Area.Storage.LocationState Location { get; set; } = new Normero.Features.Area.Storage.LocationState();
            public float MinutesPerStep { get; set; } = 60f;
            public int GridResolutionU { get; set; } = 10;
            public int GridResolutionV { get; set; } = 10;
            public float? MinHours { get; set; }
            public float? MaxHours { get; set; }
            public float RayOffset { get; set; } = 0.1f;
            public float MaxRayDistance { get; set; } = 10000f;
            public int BounceCount { get; set; } = 0;
            public int SamplesPerPoint { get; set; } = 1;
            /// <summary>
            /// Cardinal days cut the number of sun positions and so the ray count; the tier presets
            /// turn it off only for Accurate.
            /// </summary>
            public bool UseCardinalDays { get; set; } = true;
            public bool UseSparseGrid { get; set; } = false;
            public int SparseGridFactor { get; set; } = 4;
            public bool UseSkyDomePrecompute { get; set; } = false;
            public int SkyDomeSamples { get; set; } = 64;
            public AnalysisQualityTier? Tier { get; set; }
            public bool UseMegaBatching { get; set; } = true;
            public double TargetSpacing { get; set; } = 0;
            public bool EnableHourlyIlluminance { get; set; } = false;
        }

        /// <summary>Applies the workflow defaults for a given AnalysisQualityTier. Callers can override any field afterwards.</summary>
        public static AnalysisConfig GetDefaultsForTier(AnalysisQualityTier tier)
        {
            var config = new AnalysisConfig();
            switch (tier)
            {
                case AnalysisQualityTier.Preview:
                    config.GridResolutionU = 6;
                    config.GridResolutionV = 6;
                    config.UseSparseGrid = true;
                    config.SparseGridFactor = 4;
                    config.UseCardinalDays = true;
                    config.UseSkyDomePrecompute = false;
                    config.SkyDomeSamples = 64;
                    break;
                case AnalysisQualityTier.Standard:
                    config.GridResolutionU = 10;
                    config.GridResolutionV = 10;
                    config.UseSparseGrid = false;
                    config.SparseGridFactor = 4;
                    config.UseCardinalDays = true;
                    config.UseSkyDomePrecompute = false;
                    config.SkyDomeSamples = 64;
                    break;
                case AnalysisQualityTier.Accurate:
                    config.GridResolutionU = 20;
                    config.GridResolutionV = 20;
                    config.UseSparseGrid = false;
                    config.SparseGridFactor = 4;
                    config.UseCardinalDays = false;
                    config.UseSkyDomePrecompute = false;
                    config.SkyDomeSamples = 64;
                    break;
                case AnalysisQualityTier.FastRepeated:
                    config.GridResolutionU = 10;
                    config.GridResolutionV = 10;
                    config.UseSparseGrid = false;
                    config.SparseGridFactor = 4;
                    config.UseCardinalDays = true;
                    config.UseSkyDomePrecompute = true;
                    config.SkyDomeSamples = 64;
                    break;
            }
            return config;
        }

        public class AnalysisResult : Normero.Core.Analysis.AnalysisResultBase
        {
            public List<GridGenerator.GridPoint> GridPoints { get; set; } = new List<GridGenerator.GridPoint>();
            public float[] SunlightHours { get; set; } = Array.Empty<float>();
            public List<SunPosition> SunPositions { get; set; } = new List<SunPosition>();
            public TimeSpan Duration { get; set; }
            
            /// <summary>
            /// Both counts are int, so the product is computed in 32-bit arithmetic before widening
            /// to long and can overflow for very large grids; the batch paths cast to long before
            /// multiplying.
            /// </summary>
            public long TotalRays => GridPoints.Count * SunPositions.Count;
            public float MaxSunlightHours => SunlightHours.Length > 0 ? SunlightHours.Max() : 0;
            public float MinSunlightHours => SunlightHours.Length > 0 ? SunlightHours.Min() : 0;
            public float AverageSunlightHours => SunlightHours.Length > 0 ? SunlightHours.Average() : 0;

            /// <summary>
            /// Optional pre-flattened triangle mesh for BFS-unified and MeshFace modes.
            /// Contains the exact triangle set that the tile accumulator counts against.
            /// Passed through to the visualisation pipeline via AnalysisResultCache so
            /// triangles can be rendered directly — this guarantees visual alignment with
            /// the analyzed grid points and avoids any post-hoc re-triangulation.
            /// </summary>
            public Rhino.Geometry.Mesh? WorkMesh { get; set; }
        }

        /// <summary>
        /// Analyze a single surface with a grid of points
        /// </summary>
        public static AnalysisResult AnalyzeSurface(
            RhinoDoc doc,
            Surface surface,
            List<SunPosition> sunPositions,
            AnalysisConfig config)
        {
            if (surface == null)
                throw new ArgumentNullException(nameof(surface));

            if (sunPositions == null || sunPositions.Count == 0)
                throw new ArgumentException("Sun positions cannot be empty", nameof(sunPositions));

            using (var scope = Normero.Core.Observability.AnalysisLifecycleScope.Begin("sunstudy", "AnalyzeSurface"))
            {
                try
                {
                    var startTime = DateTime.Now;

                    // Generate grid points — U-major, uCount × vCount
                    int uCount = Math.Max(2, config.GridResolutionU);
                    int vCount = Math.Max(2, config.GridResolutionV > 0 ? config.GridResolutionV : config.GridResolutionU);
                    var gridPoints = GridGenerator.GenerateUniformGrid(surface, uCount, vCount);
                    
                    var result = AnalyzeGrid(doc, gridPoints, sunPositions, config.MinutesPerStep, config);
                    
                    // Timing covers grid generation plus ray casting, and replaces the zero set
                    // inside AnalyzeGrid.
                    result.Duration = DateTime.Now - startTime;
                    result.GridU = uCount;
                    result.GridV = vCount;
                    EmitAnalysisSuccessTelemetry("AnalyzeSurface", result, config);
                    scope.Complete();
                    return result;
                }
                catch (Exception ex)
                {
                    scope.Fail(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Analyze a mesh using face centers
        /// </summary>
        public static AnalysisResult AnalyzeMeshFaces(
            RhinoDoc doc,
            Mesh mesh,
            List<SunPosition> sunPositions,
            AnalysisConfig config)
        {
            if (mesh == null)
                throw new ArgumentNullException(nameof(mesh));

            if (sunPositions == null || sunPositions.Count == 0)
                throw new ArgumentException("Sun positions cannot be empty", nameof(sunPositions));

            using (var scope = Normero.Core.Observability.AnalysisLifecycleScope.Begin("sunstudy", "AnalyzeMeshFaces"))
            {
                try
                {
                    var startTime = DateTime.Now;

                    // Generate grid points from face centers
                    var gridPoints = GridGenerator.GenerateMeshFaceGrid(mesh);
                    
                    var result = AnalyzeGrid(doc, gridPoints, sunPositions, config.MinutesPerStep, config);
                    
                    result.Duration = DateTime.Now - startTime;
                    EmitAnalysisSuccessTelemetry("AnalyzeMeshFaces", result, config);
                    scope.Complete();
                    return result;
                }
                catch (Exception ex)
                {
                    scope.Fail(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Analyze a mesh using vertices
        /// </summary>
        public static AnalysisResult AnalyzeMeshVertices(
            RhinoDoc doc,
            Mesh mesh,
            List<SunPosition> sunPositions,
            AnalysisConfig config)
        {
            if (mesh == null)
                throw new ArgumentNullException(nameof(mesh));

            if (sunPositions == null || sunPositions.Count == 0)
                throw new ArgumentException("Sun positions cannot be empty", nameof(sunPositions));

            using (var scope = Normero.Core.Observability.AnalysisLifecycleScope.Begin("sunstudy", "AnalyzeMeshVertices"))
            {
                try
                {
                    var startTime = DateTime.Now;

                    var gridPoints = GridGenerator.GenerateMeshVertexGrid(mesh);
                    
                    var result = AnalyzeGrid(doc, gridPoints, sunPositions, config.MinutesPerStep, config);
                    
                    result.Duration = DateTime.Now - startTime;
                    EmitAnalysisSuccessTelemetry("AnalyzeMeshVertices", result, config);
                    scope.Complete();
                    return result;
                }
                catch (Exception ex)
                {
                    scope.Fail(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Surface-set keys that have already been warned about flipped normals
        /// (one warning per surface set).
        /// </summary>
        private static readonly HashSet<string> _flippedNormalsWarned = new HashSet<string>();
        private static readonly object _flippedNormalsLock = new object();

        /// <summary>
        /// Batch analyze multiple surfaces/meshes in ONE OptiX call.
        /// Much faster for multi-surface analysis as BVH is built once.
        /// </summary>
        public static List<float[]> BatchAnalyzeGrid(
            RhinoDoc doc,
            List<List<GridGenerator.GridPoint>> allGridPoints,
            List<SunPosition> sunPositions,
            float minutesPerStep,
            AnalysisConfig config = null,
            string surfaceSetKey = null)
        {
            // An empty input returns an empty list before any GPU setup, and no telemetry is
            // emitted.
            if (allGridPoints == null || !allGridPoints.Any())
                return new List<float[]>();
            
            var startTime = DateTime.Now;

            // Calculate total points
            int totalPoints = allGridPoints.Sum(g => g.Count);
            
            // Flatten all grid points into single arrays
            int flatCapacity = totalPoints * 3;
            float[] flatPoints = new float[flatCapacity];
            float[] flatNormals = new float[flatCapacity];
            int[] surfaceIndices = new int[totalPoints];
            
            int currentIndex = 0;
            for (int surfIdx = 0; surfIdx < allGridPoints.Count; surfIdx++)
            {
                var grid = allGridPoints[surfIdx];
                Normero.Core.Geometry.GridGenerator.ToFlatArrays(grid, out float[] gp, out float[] gn);

                // Each grid is copied at currentIndex * 3, so the flat arrays keep the order of
                // allGridPoints; the result split below relies on this same order.
                Array.Copy(gp, 0, flatPoints, currentIndex * 3, gp.Length);
                Array.Copy(gn, 0, flatNormals, currentIndex * 3, gn.Length);
                // Every point records the index of its source grid so the tracer can tell surfaces
                // apart within one acceleration structure.
                for (int i = 0; i < grid.Count; i++)
                    surfaceIndices[currentIndex + i] = surfIdx;

                currentIndex += grid.Count;
            }

            // Second pass: any grid point whose face normal points *downward* is
            // likely an upside-down surface. We flip those normals silently, but
            // emit one warning per surface-set so the user learns to flip
            // surfaces in Rhino instead of being spammed on every re-analysis.
            int flippedCount = 0;
            for (int i = 0; i < totalPoints; i++)
            {
                // A Z component below -NORMALIZATION_TOLERANCE marks a downward-facing normal, so
                // rounding noise on vertical facades is ignored; all three components are
                // negated so the flipped normal keeps its direction line and unit length.
                if (flatNormals[i * 3 + 2] < -NORMALIZATION_TOLERANCE)
                {
                    flatNormals[i * 3]     = -flatNormals[i * 3];
                    flatNormals[i * 3 + 1] = -flatNormals[i * 3 + 1];
                    flatNormals[i * 3 + 2] = -flatNormals[i * 3 + 2];
                    flippedCount++;
                }
            }
            if (flippedCount > 0)
            {
                lock (_flippedNormalsLock)
                {
                    var setKey = surfaceSetKey ?? "unknown";
                    // HashSet.Add returns false for a key already present, so each surface set
                    // logs the warning once for the process lifetime; a null key falls back to one
                    // shared "unknown" entry.
                    if (_flippedNormalsWarned.Add(setKey))
                    {
                        PanelLogger.LogWarn($"[SUN-STUDY] {flippedCount}/{totalPoints} grid normals pointed " +
                            $"downward and were flipped. Flip the analysis surface(s) in Rhino for best results.");
                    }
                }
            }
            
            // Filter to daytime positions only
            var daylightPositions = sunPositions.Where(p => p.IsDaytime).ToList();
            // With no daytime sun every point gets zero hours; one zero-filled array per input
            // grid keeps the output aligned with the input grids, and no GPU work or telemetry
            // runs.
            if (!daylightPositions.Any())
                return allGridPoints.Select(g => new float[g.Count]).ToList();
            
            // The point count is widened to long before multiplying so the ray total is checked
            // against MaxTotalRays without int overflow.
            long totalRays = (long)totalPoints * daylightPositions.Count;
            if (totalRays > MaxTotalRays)
                throw new InvalidOperationException($"Analysis scale exceeds limit ({totalRays:N0} rays > {MaxTotalRays:N0}). Reduce grid resolution, increase cell size, or shorten the time range.");
            if (totalRays > 5_000_000)
                PanelLogger.LogWarn($"[SUN-STUDY] Large analysis: {totalRays:N0} rays ({totalPoints:N0} pts × {daylightPositions.Count:N0} sun positions). Consider enabling Cardinal Days or Sparse Grid for faster results.");

            var sunKeys = TimePeriodGenerator.ToSunKeys(daylightPositions, minutesPerStep);

            // DLL + PTX check before any OptiX calls — avoids 20+ duplicate dialogs.
            OptiXAvailabilityGuard.RequireOptiX("Sun study");
            OptiXWrapper.ValidatePTXFiles();

            NormalizeSunDirections(sunKeys);

            // Accumulator — caller owns this for the entire analysis
            float[] accumulator = new float[totalPoints];

            // Single shadow acceleration structure for the entire analysis
            OptiXWrapper.SetSurfaceSetChecked(flatPoints, flatNormals, surfaceIndices);

            // Cache scale values — UnitScale allocates a dictionary on every call
            float unitScale = (float)RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            float scaledOffset = (config?.RayOffset ?? 0.1f) * unitScale;
            // The offset is clamped to the range [NORMALIZATION_EPSILON, 1.0] in model units, so a
            // zero or negative RayOffset still moves the ray origin off the surface and a large
            // unit scale cannot push it past 1.0; e.g. 0.1 m in millimetre units is 100, which
            // clamps to 1.0.
            scaledOffset = Math.Max(NORMALIZATION_EPSILON, Math.Min(1.0f, scaledOffset));

            // Upload schedule and launch tracer
            OptiXWrapper.SetSunScheduleChecked(sunKeys, minutesPerStep, scaledOffset);
            // With no config, the per-tile path over every sun key is used, since UseMegaBatching
            // is only read when a config is given.
            if (config != null && config.UseMegaBatching)
                OptiXWrapper.MegaBatchAccumulateTilesChecked(accumulator);
            else
                OptiXWrapper.AccumulateTilesChecked(0, sunKeys.Length, accumulator);
            
            // Split results back to individual surfaces
            var results = new List<float[]>();
            int offset = 0;

            // Results are sliced back in the same order and with the same counts used to flatten,
            // so results[i] matches allGridPoints[i].
            foreach (var grid in allGridPoints)
            {
                var surfaceResults = new float[grid.Count];
                for (int i = 0; i < grid.Count; i++)
                {
                    // The accumulator holds minutes of direct sun per point, so dividing by 60
                    // gives hours; e.g. 150 accumulated minutes becomes 2.5 hours.
                    surfaceResults[i] = accumulator[offset + i] / 60f;
                }
                results.Add(surfaceResults);
                offset += grid.Count;
            }
            
            EmitBatchSuccessTelemetry("BatchAnalyzeGrid", totalPoints, daylightPositions.Count, config, (int)(DateTime.Now - startTime).TotalMilliseconds);
            return results;
        }

        /// <summary>
        /// Re-analyze a specific subset of surfaces in the scene.
        ///
        /// For each surface, generates a DENSE grid (at finest resolution for square-cell
        /// visual fidelity) and optionally a SPARSE grid for the actual ray-cast. Points
        /// are converted to flat float arrays for OptiX upload.
        /// </summary>
        public static async System.Threading.Tasks.Task<Dictionary<Guid, AnalysisResult>> ReanalyzeSubset(
            RhinoDoc doc,
            List<Guid> surfaceIds,
            List<Guid> allSceneIds,
            List<SunPosition> sunPositions,
            AnalysisConfig config)
        {
            if (!OptiXAvailabilityGuard.CheckOptiX("Sun study live re-analysis"))
                return new Dictionary<Guid, AnalysisResult>();

            var startTime = DateTime.Now;
            var results = new Dictionary<Guid, AnalysisResult>();
            var surfacesToAnalyze = new List<(Guid id, List<GridGenerator.GridPoint> sparseGrid, int denseU, int denseV, List<GridGenerator.GridPoint> denseGrid)>();
            bool anySkyDomeCacheHit = false;
            // Samples are reported only when the sky dome path is enabled; otherwise telemetry
            // omits the field.
            int? skyDomeSamplesUsed = config.UseSkyDomePrecompute ? config.SkyDomeSamples : (int?)null;
            var workMeshes           = new Dictionary<Guid, Mesh>();
            var edgeBoundaryTs       = new Dictionary<Guid, Dictionary<(int u, int v), float>>();
            var cellCentreValids     = new Dictionary<Guid, Dictionary<int, bool>>();

            foreach (var id in surfaceIds)
            {
                var obj = doc.Objects.FindId(id);
                // Ids not found in the document or with no geometry are skipped and are absent
                // from the returned dictionary.
                if (obj?.Geometry == null) continue;

                var grid = new List<GridGenerator.GridPoint>();
                int denseU = 0, denseV = 0;

                if (obj.Geometry is Surface srf)
                {
                    if (config.TargetSpacing > 0)
                        grid = GridGenerator.GenerateSpacingGridWithCount(srf, config.TargetSpacing, out denseU, out denseV);
                    else
                        grid = GridGenerator.GenerateResolutionGrid(srf, Math.Max(1, config.GridResolutionU), out denseU, out denseV);
                }
                else if (obj.Geometry is Brep brepObj && brepObj.Faces.Count > 0)
                {
                    if (brepObj.Faces.Count == 1)
                    {
                        var face = brepObj.Faces[0];
                        // Untrimmed single faces take the plain UV grid; only a face with a
                        // meaningful trim gets the trim-aware grid with edge-boundary and
                        // cell-centre data.
                        if (!GridGenerator.FaceHasMeaningfulTrim(face))
                        {
                            if (config.TargetSpacing > 0)
                                grid = GridGenerator.GenerateSpacingGridWithCount(face, config.TargetSpacing, out denseU, out denseV);
                            else
                                grid = GridGenerator.GenerateResolutionGrid(face, Math.Max(1, config.GridResolutionU), out denseU, out denseV);
                        }
                        else
                        {
                            // Trimmed face: trim-aware grid with per-cell edge boundary data.
                            double faceSpacing = config.TargetSpacing > 0
                                ? config.TargetSpacing
                                : GridGenerator.ResolutionToSpacing(face, Math.Max(1, config.GridResolutionU));
                            grid = GridGenerator.GenerateSpacingGridTrimAwareWithEdgeT(face, faceSpacing, out denseU, out denseV, out var edgeT, out var centreValid);
                            edgeBoundaryTs[id] = edgeT;
                            // Cell-centre validity is stored only when non-empty, so an empty map
                            // ends up as null on the result.
                            if (centreValid.Count > 0)
                                cellCentreValids[id] = centreValid;
                        }
                    }
                    else
                    {
                        // Multi-face Brep (scene import): unified mesh for GPU upload + grid UV (face + local u,v).
                        // grid Position must be on real 3D geometry — BFS family walks / rays use p.Position.
                        double spacing = config.TargetSpacing > 0
                            ? config.TargetSpacing
                            : GridGenerator.ResolutionToSpacing(brepObj, Math.Max(1, config.GridResolutionU));
                        grid = GridGenerator.GenerateGridFromUnifiedMesh(brepObj, spacing, out var mergedMesh);
                        if (mergedMesh != null)
                            workMeshes[id] = mergedMesh;
                        // Dense grid == sparse grid for mesh; u=0,v=0 so sparse interpolation is skipped
                        denseU = 0;
                        denseV = 0;
                    }
                }
                else if (obj.Geometry is Mesh meshObj)
                {
                    // Standalone mesh — spacing via edge-length ResolutionToSpacing(Mesh);
                    // the mesh is used directly.
                    double spacing = config.TargetSpacing > 0
                        ? config.TargetSpacing
                        : GridGenerator.ResolutionToSpacing(meshObj, Math.Max(1, config.GridResolutionU));
                    grid = GridGenerator.GeneratePointsFromMeshVertices(meshObj, spacing, out var mergedMesh);
                    if (mergedMesh != null)
                        workMeshes[id] = mergedMesh;
                    denseU = 0;
                    denseV = 0;
                }
                else continue;

                // Sky dome path: sun-agnostic precompute (no dense rays). Per-sun = dot + table lookup.
                if (config.UseSkyDomePrecompute)
                {
                    var (dome, cacheHit) = GetOrAddSkyDome(id, config.SkyDomeSamples, grid, denseU, denseV);
                    if (cacheHit)
                        anySkyDomeCacheHit = true;
                    // The hours come from the cached dome visibility per sun direction, not from
                    // ray casting against the current scene.
                    var hours = dome.EvaluateSunPath(sunPositions, config.MinutesPerStep);
                    edgeBoundaryTs.TryGetValue(id, out var edgeTs);
                    Mesh partnerWorkMesh = workMeshes.TryGetValue(id, out var sm) ? sm : null;
                    cellCentreValids.TryGetValue(id, out var aCcv);
                    results[id] = new AnalysisResult
                    {
                        GridPoints = grid,
                        SunlightHours = hours ?? Array.Empty<float>(),
                        SunPositions = sunPositions.Where(p => p.IsDaytime).ToList(),
                        GridU = denseU,
                        GridV = denseV,
                        WorkMesh = partnerWorkMesh,
                        EdgeBoundaryT = edgeTs,
                        CellCentreValid = aCcv
                    };
                    continue;
                }
                
                // Generate sparse grid for ray-casting (if applicable)
                var sparseGrid = grid;
                // Sparse casting needs a structured grid (denseU > 0) and a factor above 1; a
                // factor of 4 keeps every fourth point in each direction before interpolation back
                // to dense.
                if (config.UseSparseGrid && config.SparseGridFactor > 1 && denseU > 0)
                {
                    sparseGrid = GridGenerator.GenerateSparseGrid(grid, config.SparseGridFactor, denseU, denseV);
                }

                // Log grid dimensions for comparison between runs.
                PanelLogger.LogInfo($"[SUN-GRID-LIVE] id={id.ToString().Substring(0,8)}... " +
                    $"spacing={config.TargetSpacing:F2}m → dense={grid.Count}pts " +
                    $"u={denseU} v={denseV}" +
                    (sparseGrid.Count != grid.Count ? $" sparse={sparseGrid.Count}pts" : ""));

                surfacesToAnalyze.Add((id, sparseGrid, denseU, denseV, grid));
            }

            if (surfacesToAnalyze.Any())
            {
                // Process in batch
                var allGrids = surfacesToAnalyze.Select(s => s.sparseGrid).ToList();
                // Stable key: sorted surface IDs that were re-analyzed
                var reanalyzeKey = string.Join(",", surfaceIds.Select(g => g.ToString()).OrderBy(x => x));
                var allHours = await System.Threading.Tasks.Task.Run(() =>
                {
                    // Ensure this thread has access to the RhinoDoc
                    SetSceneFromObjects(doc, allSceneIds);
                    return BatchAnalyzeGrid(doc, allGrids, sunPositions, config.MinutesPerStep, config, reanalyzeKey);
                });

                // Build results, interpolating sparse to dense where needed
                for (int i = 0; i < surfacesToAnalyze.Count; i++)
                {
                    var (id, _, denseU, denseV, dense) = surfacesToAnalyze[i];
                    var h = allHours[i];
                    
                    // Interpolate sparse results to dense grid
                    if (config.UseSparseGrid && config.SparseGridFactor > 1 && denseU > 0)
                    {
                        h = GridGenerator.InterpolateSparseToDense(
                            h, config.SparseGridFactor, denseU, denseV);
                    }

                    // The dense grid is always stored as GridPoints, so after interpolation the
                    // hours and points have the same length.
                    edgeBoundaryTs.TryGetValue(id, out var edgeTs);
                    Mesh partnerWorkMesh = workMeshes.TryGetValue(id, out var m2) ? m2 : null;
                    cellCentreValids.TryGetValue(id, out var ccv);
                    results[id] = new AnalysisResult
                    {
                        GridPoints     = dense,
                        SunlightHours  = h,
                        SunPositions   = sunPositions.Where(p => p.IsDaytime).ToList(),
                        GridU          = denseU,
                        GridV          = denseV,
                        WorkMesh       = partnerWorkMesh,
                        EdgeBoundaryT  = edgeTs,
                        CellCentreValid = ccv
                    };
                }
            }
            
            // Points and daytime sun counts cover both the sky dome results and the ray-cast
            // results, so TotalRays in this event is an estimate rather than rays actually cast.
            int totalPoints = results.Values.Sum(r => r.GridPoints.Count);
            int totalDaytime = sunPositions.Count(p => p.IsDaytime);
            EmitBatchSuccessTelemetry("ReanalyzeSubset", totalPoints, totalDaytime, config, (int)(DateTime.Now - startTime).TotalMilliseconds, anySkyDomeCacheHit, skyDomeSamplesUsed);
            return results;
        }
        
        /// <summary>
        /// Core analysis method - casts rays from grid to sun positions
        /// </summary>
        private static AnalysisResult AnalyzeGrid(
            RhinoDoc doc,
            List<GridGenerator.GridPoint> gridPoints,
            List<SunPosition> sunPositions,
            float minutesPerStep,
            AnalysisConfig config)
        {
            if (gridPoints == null || gridPoints.Count == 0)
                throw new ArgumentException("Grid points cannot be empty", nameof(gridPoints));

            if (minutesPerStep <= 0)
                throw new ArgumentException("Minutes per step must be greater than zero", nameof(minutesPerStep));

            // Filter to daytime positions only
            var daylightPositions = sunPositions.Where(p => p.IsDaytime).ToList();

            // Unlike the batch path, which returns zeros, a single-grid analysis with no daytime
            // sun throws.
            if (daylightPositions.Count == 0)
                throw new ArgumentException("No daytime sun positions found", nameof(sunPositions));

            // Widening before the multiply keeps the ray total accurate; e.g. 100,000 points × 600
            // suns is 60,000,000, which exceeds the 50,000,000 limit and throws.
            long totalRays = (long)gridPoints.Count * daylightPositions.Count;
            if (totalRays > MaxTotalRays)
                throw new InvalidOperationException($"Analysis scale exceeds limit ({totalRays:N0} rays > {MaxTotalRays:N0}). Reduce grid resolution, increase cell size, or shorten the time range.");
            if (totalRays > 5_000_000)
                PanelLogger.LogWarn($"[SUN-STUDY] Large analysis: {totalRays:N0} rays ({gridPoints.Count:N0} pts × {daylightPositions.Count:N0} sun positions). Consider enabling Cardinal Days or Sparse Grid for faster results.");

            // Extract flat arrays + normals via shared utility (grid points already have oriented normals)
            Normero.Core.Geometry.GridGenerator.ToFlatArrays(gridPoints, out var flatPoints, out var flatNormals);
            
            // Convert sun positions to SunKey format (only daytime positions)
            var sunKeys = TimePeriodGenerator.ToSunKeys(daylightPositions, minutesPerStep);

            // DLL + PTX check before any OptiX calls — avoids repeated error dialogs.
            OptiXAvailabilityGuard.RequireOptiX("Sun study");
            OptiXWrapper.ValidatePTXFiles();

            // Guard: an empty sunKeys array produces a zero-size buffer and causes a silent GPU error.
            if (sunKeys.Length == 0)
                throw new ArgumentException("No valid sun keys generated for daytime positions");

            // Validate sun keys don't contain NaN directions
            foreach (var k in sunKeys)
            {
                var dir = k.Direction;
                if (float.IsNaN(dir.x) || float.IsNaN(dir.y) || float.IsNaN(dir.z))
                    throw new ArgumentException("Invalid sun direction (NaN) detected");
            }

            // Normalize directions (CUDA's half2 conversion requires normalized input)
            NormalizeSunDirections(sunKeys);

            // Create its own accumulator for this specific analysis window
            float[] accumulator = new float[gridPoints.Count];
            
            // Set the shadow acceleration structure — must stay alive during accumulation
            int[] singleSurfIdx = Enumerable.Repeat(0, gridPoints.Count).ToArray();
            OptiXWrapper.SetSurfaceSetChecked(flatPoints, flatNormals, singleSurfIdx);
            
            // Cache scale values — UnitScale allocates a dictionary on every call
            float unitScale = (float)RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            // The same clamp as the batch path: the scaled offset stays within
            // [NORMALIZATION_EPSILON, 1.0] whatever the unit scale or RayOffset.
            float scaledOffset = Math.Max(NORMALIZATION_EPSILON, Math.Min(1.0f, config.RayOffset * unitScale));

            // Upload schedule and launch tracer
            OptiXWrapper.SetSunScheduleChecked(sunKeys, minutesPerStep, scaledOffset);
            OptiXWrapper.AccumulateTilesChecked(0, sunKeys.Length, accumulator);
            
            float[] hours = new float[accumulator.Length];
            for (int i = 0; i < accumulator.Length; i++)
            {
                // The accumulator holds minutes of direct sun, so dividing by 60 converts to
                // hours; e.g. 90 accumulated minutes gives 1.5 hours.
                hours[i] = accumulator[i] / 60f;
            }
            
            return new AnalysisResult
            {
                GridPoints = gridPoints,
                SunlightHours = hours,
                SunPositions = daylightPositions,
                Duration = TimeSpan.Zero
            };
        }

        /// <summary>
        /// Gets statistics about the analysis
        /// </summary>
        public static string GetStatistics(AnalysisResult result)
        {
            if (result == null)
                return "No results";

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Grid Points: {result.GridPoints.Count:N0}");
            sb.AppendLine($"Sun Positions: {result.SunPositions.Count:N0}");
            sb.AppendLine($"Total Rays Cast: {result.TotalRays:N0}");
            sb.AppendLine($"Duration: {result.Duration.TotalSeconds:F2}s");
            sb.AppendLine();
            sb.AppendLine($"Max Sunlight: {result.MaxSunlightHours:F1} hours");
            sb.AppendLine($"Min Sunlight: {result.MinSunlightHours:F1} hours");
            sb.AppendLine($"Avg Sunlight: {result.AverageSunlightHours:F1} hours");

            return sb.ToString();
        }

        /// <summary>
        /// Creates colored mesh from analysis results using Normero.Core.Geometry.HeatmapPresets
        /// </summary>
        public static Mesh CreateColoredMesh(AnalysisResult result, 
            System.Drawing.Color[] customColors = null,
            float? minHours = null,
            float? maxHours = null,
            bool useFaceColoring = false,
            bool showShadows = false)
            => CreateColoredMeshWithVertexValues(result, customColors, minHours, maxHours, useFaceColoring, showShadows).mesh;

        /// <summary>
        /// Creates colored mesh from analysis results and returns per-vertex normalized sun-hour values.
        /// The second tuple element is null in face-coloring mode (useFaceColoring=true).
        /// </summary>
        public static (Mesh mesh, float[] vertexValues) CreateColoredMeshWithVertexValues(AnalysisResult result,
            System.Drawing.Color[] customColors = null,
            float? minHours = null,
            float? maxHours = null,
            bool useFaceColoring = false,
            bool showShadows = false)
        {
            if (result == null || result.GridPoints.Count == 0)
                return (null, null);

            var colors = showShadows ? Normero.Core.Geometry.HeatmapPresets.Shadow : (customColors ?? Normero.Core.Geometry.HeatmapPresets.Sun);

            // Extract positions and normals for heatmap (no alpha)
            Normero.Core.Geometry.GridGenerator.ToHeatmapArrays(
                result.GridPoints, out var positions, out var normals, out var cellMask);

            return Normero.Core.Geometry.HeatmapPresets.BuildWithVertexValues(
                positions: positions!,
                normals: normals!,
                gridU: result.GridU,
                gridV: result.GridV,
                values: result.SunlightHours,
                palette: colors,
                minVal: minHours,
                maxVal: maxHours,
                useFaceColoring: useFaceColoring,
                validMask: cellMask,
                edgeBoundaryT: result.EdgeBoundaryT,
                cellCentreValid: result.CellCentreValid);
        }

        /// <summary>
        /// Normalize sun direction vectors to unit length.
        /// CUDA's half2 conversion requires normalized input for correct precision.
        /// </summary>
        private static void NormalizeSunDirections(OptiXNative.SunKey[] sunKeys)
        {
            for (int i = 0; i < sunKeys.Length; i++)
            {
                double lenSq = (double)sunKeys[i].Direction.x * sunKeys[i].Direction.x + 
                               (double)sunKeys[i].Direction.y * sunKeys[i].Direction.y + 
                               (double)sunKeys[i].Direction.z * sunKeys[i].Direction.z;
                
                // Only renormalize if sufficiently different from 1.0
                if (Math.Abs(lenSq - 1.0) > NORMALIZATION_TOLERANCE)
                {
                    float len = (float)Math.Sqrt(lenSq);
                    // Safety check to avoid division by near-zero
                    if (len > NORMALIZATION_EPSILON)
                    {
                        sunKeys[i].Direction.x /= len;
                        sunKeys[i].Direction.y /= len;
                        sunKeys[i].Direction.z /= len;
                    }
                }
            }
        }

        /// <summary>
        /// Analyze surface illuminance using the EN 17037 daylight model (CIE standard sky).
        /// Computes per-point illuminance in lux at the time of reference.
        /// </summary>
        public static IlluminanceResult AnalyzeSurfaceDaylightProvision(
            RhinoDoc doc, Surface surface, AnalysisConfig config,
            DiffuseSkyModel.SkyType skyType = DiffuseSkyModel.SkyType.CIEOvercast,
            DateTime? referenceInstant = null,
            double latitude = 0, double longitude = 0, double timezoneOffset = 0)
        {
            if (surface == null) throw new ArgumentNullException(nameof(surface));
            if (config == null)  throw new ArgumentNullException(nameof(config));

            // Without a reference instant the model is evaluated at 12:00 UTC on the compliance
            // reference day.
            var refInstant = referenceInstant ?? new DateTime(
                En17037Compliance.ReferenceDayMonthDay.Year, En17037Compliance.ReferenceDayMonthDay.Month, En17037Compliance.ReferenceDayMonthDay.Day,
                12, 0, 0, DateTimeKind.Utc);

            var refSun = SolarCalculator.Calculate(refInstant, latitude, longitude, timezoneOffset);
            var sunList = new List<SunPosition> { refSun };

            var analysis = AnalyzeSurfaceWithDiffuse(
                doc, surface, sunList, config, includeDiffuse: true, skyType: skyType);

            var points = analysis.Direct.GridPoints;
            if (points.Count == 0)
                return new IlluminanceResult
                {
                    PerPointLux      = Array.Empty<float>(),
                    SkyTypeLabel     = SkyTypeLabel(skyType),
                    ReferenceInstant = refInstant,
                    ReferenceSunElevationDeg = refSun?.Elevation ?? 0
                };

            // At least 8 dome samples are used whatever the config says, so a zero or tiny
            // SkyDomeSamples still yields a usable dome.
            var dome = new SkyDomeVisibility(Math.Max(8, config.SkyDomeSamples));
            dome.Precompute(points);

            float[] lux = DaylightIlluminance.ComputeIlluminance(
                dome, points, refSun, skyType, refInstant.DayOfYear);

            // The mean is accumulated in double to limit float rounding across many points, and
            // stays 0 when there are no points.
            double mean = 0;
            for (int i = 0; i < lux.Length; i++) mean += lux[i];
            if (lux.Length > 0) mean /= lux.Length;

            return new IlluminanceResult
            {
                PerPointLux              = lux,
                MeanLux                  = mean,
                SkyTypeLabel             = SkyTypeLabel(skyType),
                ReferenceInstant         = refInstant,
                ReferenceSunElevationDeg = refSun?.Elevation ?? 0
            };
        }

        /// <summary>
        /// Evaluates EN 17037 daylight illuminance on a *cached* grid that is strictly
        /// geometry-derived. The caller owns grid caching and can re-use the grid across
        /// cheap sky-type / date changes. The only external inputs are the grid,
        /// skyType, referenceInstant and lat/lon/tz.
        /// </summary>
        public static IlluminanceResult ComputeIlluminanceForCachedGrid(
            System.Collections.Generic.IReadOnlyList<GridGenerator.GridPoint> cachedGrid,
            AnalysisConfig config,
            DiffuseSkyModel.SkyType skyType,
            DateTime referenceInstantUtc,
            double latitude, double longitude, double timezoneOffset)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));

            // Sun position at the reference instant.
            var refSun = SolarCalculator.Calculate(referenceInstantUtc, latitude, longitude, timezoneOffset);

            // The sun position is computed before this check so even an empty result reports the
            // reference elevation.
            if (cachedGrid == null || cachedGrid.Count == 0)
                return new IlluminanceResult
                {
                    PerPointLux              = Array.Empty<float>(),
                    SkyTypeLabel             = SkyTypeLabel(skyType),
                    ReferenceInstant         = referenceInstantUtc,
                    ReferenceSunElevationDeg = refSun?.Elevation ?? 0
                };

            var dome = new SkyDomeVisibility(Math.Max(8, config.SkyDomeSamples));
            // The cache stores IReadOnlyList; Precompute needs List. Copying avoids
            // mutating the caller's cached reference.
            var precomputeList = (cachedGrid as System.Collections.Generic.List<GridGenerator.GridPoint>)
                                 ?? new System.Collections.Generic.List<GridGenerator.GridPoint>(cachedGrid);
            dome.Precompute(precomputeList);

            float[] lux = DaylightIlluminance.ComputeIlluminance(
                dome, cachedGrid, refSun, skyType, referenceInstantUtc.DayOfYear);

            double mean = 0;
            for (int i = 0; i < lux.Length; i++) mean += lux[i];
            if (lux.Length > 0) mean /= lux.Length;

            return new IlluminanceResult
            {
                PerPointLux              = lux,
                MeanLux                  = mean,
                SkyTypeLabel             = SkyTypeLabel(skyType),
                ReferenceInstant         = referenceInstantUtc,
                ReferenceSunElevationDeg = refSun?.Elevation ?? 0
            };
        }

        /// <summary>Human-readable sky-type label.</summary>
        private static string SkyTypeLabel(DiffuseSkyModel.SkyType type) => type switch
        {
            DiffuseSkyModel.SkyType.CIEOvercast => "CIE Overcast",
            DiffuseSkyModel.SkyType.CIEClear    => "CIE Clear",
            _                                    => type.ToString()
        };

        /// <summary>Illuminance result from EN 17037 daylight model (lux per audit point).</summary>
        public sealed class IlluminanceResult
        {
            public float[] PerPointLux  { get; init; } = Array.Empty<float>();
            public double  MeanLux      { get; init; }
            public string  SkyTypeLabel { get; init; } = string.Empty;
            /// <summary>Reference instant the model was evaluated at.</summary>
            public DateTime ReferenceInstant { get; init; }
            /// <summary>Reference sun elevation in degrees at <see cref="ReferenceInstant"/>.</summary>
            public double   ReferenceSunElevationDeg { get; init; }
        }

        /// <summary>Whether the diffuse sky contribution (EN 17037 sky dome) is included.</summary>
        public bool IncludeDiffuseSky { get; set; } = false;

        /// <summary>Sky type for diffuse model when <see cref="IncludeDiffuseSky"/> is true. Default CIE Overcast.</summary>
        public DiffuseSkyModel.SkyType DiffuseSkyType { get; set; } = DiffuseSkyModel.SkyType.CIEOvercast;

        /// <summary>Result of surface analysis including optional diffuse irradiance (EN 17037).</summary>
        public sealed class DiffuseAnalysisResult
        {
            public AnalysisResult Direct { get; init; } = new AnalysisResult();
            /// <summary>Per-point diffuse irradiance (relative 0..1 from CIE sky + visibility); length equals Direct.GridPoints.Count.</summary>
            public float[] DiffuseIrradianceRelative { get; init; } = Array.Empty<float>();
            public DiffuseSkyModel.SkyType SkyType { get; init; }
        }

        /// <summary>
        /// Analyze a single surface and optionally compute diffuse sky contribution (EN 17037).
        /// When includeDiffuse is true, per-point diffuse irradiance is computed using the sky dome and CIE sky model.
        /// </summary>
        public static DiffuseAnalysisResult AnalyzeSurfaceWithDiffuse(
            RhinoDoc doc,
            Surface surface,
            List<SunPosition> sunPositions,
            AnalysisConfig config,
            bool includeDiffuse = false,
            DiffuseSkyModel.SkyType skyType = DiffuseSkyModel.SkyType.CIEOvercast)
        {
            var direct = AnalyzeSurface(doc, surface, sunPositions, config);
            // Without diffuse, or with no grid points, the dome is never built and the diffuse
            // array is empty.
            if (!includeDiffuse || direct.GridPoints.Count == 0)
                return new DiffuseAnalysisResult { Direct = direct, DiffuseIrradianceRelative = Array.Empty<float>(), SkyType = skyType };

            SunPosition refSun = null;
            if (direct.SunPositions != null && direct.SunPositions.Count > 0)
            {
                // The highest daytime sun among the analysed positions becomes the reference for
                // the diffuse model; if none is daytime, refSun stays null.
                double maxElev = double.NegativeInfinity;
                foreach (var p in direct.SunPositions)
                    if (p.IsDaytime && p.Elevation > maxElev) { maxElev = p.Elevation; refSun = p; }
            }

            var dome = new SkyDomeVisibility(Math.Max(8, config.SkyDomeSamples));
            dome.Precompute(direct.GridPoints);
            var diffuse = DiffuseIrradiance.ComputeDiffuseIrradiance(dome, direct.GridPoints, refSun, skyType);

            return new DiffuseAnalysisResult
            {
                Direct = direct,
                DiffuseIrradianceRelative = diffuse,
                SkyType = skyType
            };
        }

        /// <summary>
        /// Asynchronously runs annual hourly illuminance computation for a surface.
        /// Generates the SkyDomeVisibility and HourlyIlluminance result in the background.
        /// On completion, stores the result in <see cref="Normero.Features.SunStudy.Core.IlluminanceCache"/>.
        /// 
        /// Safety contract:
        /// <list type="bullet">
        ///   <item>Never blocks the Rhino UI thread.</item>
        ///   <item>Cancellable at any point via <paramref name="ct"/>.</item>
        ///   <item>Idempotent — calling a second time with the same surface replaces the cached value.</item>
        /// </list>
        /// </summary>
        public static async System.Threading.Tasks.Task<Normero.Features.SunStudy.Core.HourlyIlluminance.HourlyIlluminanceResult?> RunHourlyIlluminanceAsync(
            RhinoDoc doc,
            Rhino.DocObjects.RhinoObject surface,
            AnalysisConfig config,
            int year,
            System.Collections.Generic.List<GridGenerator.GridPoint> studyGrid = null,
            Normero.Core.Domain.Climate.EPWReader.EPWWeatherData epw = null,
            System.IProgress<double> progress = null,
            System.Threading.CancellationToken ct = default)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (surface == null) throw new ArgumentNullException(nameof(surface));
            if (config == null) throw new ArgumentNullException(nameof(config));

            // Disabled hourly illuminance returns null without building a grid or dome.
            if (!config.EnableHourlyIlluminance)
                return null;

            // Step 1: Take the study's points when given, so each value belongs to that point;
            // otherwise generate a sample grid — respect TargetSpacing when set (Spacing mode),
            // otherwise fall back to ResolutionGrid(+ resolution).
            var grid = null as System.Collections.Generic.List<GridGenerator.GridPoint>;
            int denseU = 0, denseV = 0;
            try
            {
                if (studyGrid != null)
                    grid = studyGrid;
                else if (surface.Geometry is Surface srf)
                {
                    if (config.TargetSpacing > 0)
                        grid = GridGenerator.GenerateSpacingGridWithCount(srf, config.TargetSpacing,
                            out denseU, out denseV);
                    else
                        grid = GridGenerator.GenerateResolutionGrid(srf,
                            Math.Max(1, config.GridResolutionU), out denseU, out denseV);
                }
                else if (surface.Geometry is Brep brepObj && brepObj.Faces.Count > 0)
                {
                    if (brepObj.Faces.Count == 1)
                    {
                        var face = brepObj.Faces[0];
                        if (config.TargetSpacing > 0)
                            grid = GridGenerator.GenerateSpacingGridWithCount(face, config.TargetSpacing,
                                out denseU, out denseV);
                        else
                            grid = GridGenerator.GenerateResolutionGrid(face,
                                Math.Max(1, config.GridResolutionU), out denseU, out denseV);
                    }
                    else
                    {
                        // Multi-face BREP: spacing from combined edge length.
                        double spacing = config.TargetSpacing > 0
                            ? config.TargetSpacing
                            : GridGenerator.ResolutionToSpacing(brepObj,
                                Math.Max(1, config.GridResolutionU));
                        grid = GridGenerator.GenerateGridFromUnifiedMesh(brepObj, spacing, out var mergedMesh);
                        // Dense grid is sparse — sparse interpolation skipped.
                        denseU = 0;
                        denseV = 0;
                    }
                }
                else if (surface.Geometry is Mesh meshObj)
                {
                    // Edge-length-derived spacing (no UV for meshes).
                    double spacing = config.TargetSpacing > 0
                        ? config.TargetSpacing
                        : GridGenerator.ResolutionToSpacing(meshObj,
                            Math.Max(1, config.GridResolutionU));
                    grid = GridGenerator.GeneratePointsFromMeshVertices(meshObj, spacing, out var mergedMesh);
                    denseU = 0;
                    denseV = 0;
                }
            }
            catch (Exception)
            {
                return null;
            }
            if (grid == null || grid.Count == 0)
                return null;

            // Step 2: Build sky-dome visibility
            int sampleCount = Math.Max(8, config.SkyDomeSamples);
            // The cache keys on the surface id and the clamped sample count, so this shares
            // entries with the live re-analysis only when both use the same count and the grid
            // signatures match.
            var (dome, _) = GetOrAddSkyDome(surface.Id, sampleCount, grid, denseU, denseV);

            // Step 3: Determine location — from config first, then fallback to defaults
            Normero.Features.Area.Storage.LocationState defaultLocation = new Normero.Features.Area.Storage.LocationState();
            // Each coordinate falls back on its own to a default LocationState value only when
            // config.Location is null.
            double lat = config.Location?.Latitude ?? defaultLocation.Latitude;
            double lon = config.Location?.Longitude ?? defaultLocation.Longitude;
            double tz = config.Location?.Timezone ?? defaultLocation.Timezone;

            // Step 4: Move CPU-heavy work off the UI thread.
            var hourlyResult = await System.Threading.Tasks.Task.Run(() =>
            {
                return Normero.Features.SunStudy.Core.HourlyIlluminance.ComputeAnnual(
                    dome,
                    grid,
                    lat,
                    lon,
                    tz,
                    year,
                    epw: epw,
                    fallbackSkyType: Normero.Features.SunStudy.Core.DiffuseSkyModel.SkyType.CIEClear,
                    progress: progress,
                    ct: ct);
            }, ct).ConfigureAwait(false);

            // Step 5: Respect cancellation — do not store if cancelled
            if (ct.IsCancellationRequested)
                return hourlyResult;

            // Step 6: Store in cache
            Normero.Features.SunStudy.Core.IlluminanceCache.Instance.Store(surface.Id, hourlyResult);

            return hourlyResult;
        }
    }
}
