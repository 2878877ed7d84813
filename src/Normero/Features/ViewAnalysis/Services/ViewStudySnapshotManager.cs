using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Normero.Core.Analysis;
using Normero.Core.Infrastructure.Services;
using Normero.Features.ViewAnalysis.Core;

namespace Normero.Features.ViewAnalysis.Services
{
    /// <summary>
    /// Manages dual-slot snapshot storage for View Analysis comparison.
    /// 
    ///   Slot 1 = master result (primary view of analysis)
    ///   Slot 2 = captured snapshot from slot 1 (reference for diff)
    ///   Diff = per-point delta (slot2 − slot1) computed between observers present in both slots
    ///
    /// View analysis matches observers spatially (observer positions may differ between runs).
    ///
    /// ComputeDiff uses an ObserverId-keyed dictionary to match observers across slots.
    /// For observers present in both slots, it computes a signed per-point delta.
    /// Observers present in only one slot are excluded from the diff result.
    /// </summary>
    public class ViewStudySnapshotManager
    {
        private ViewAnalysisSnapshot _slot1;
        private ViewAnalysisSnapshot _slot2;
        private int _activeSlot = 1;
        private readonly object _lock = new object();

        public bool HasSlot1
        {
            get { lock (_lock) return _slot1 != null; }
        }

        public bool HasSlot2
        {
            get { lock (_lock) return _slot2 != null; }
        }

        public int ActiveSlot
        {
            get { lock (_lock) return _activeSlot; }
        }

        public void StoreResult(ViewAnalysisSnapshot snapshot)
        {
            lock (_lock)
            {
                // This replaces the whole slot, so observers missing from the new snapshot are
                // dropped, unlike MergeResult.
                if (_activeSlot == 1)
                    _slot1 = snapshot;
                else
                    _slot2 = snapshot;
            }
            PanelLogger.LogInfo($"[VIEW-SNAPSHOT] Stored result into slot {_activeSlot} ({snapshot.Results.Count} observers)");
        }

        /// <summary>
        /// Overload: store results from routing layer.
        /// </summary>
        public void StoreResult(List<ViewStudyResult> results, ViewStudyConfig config = null)
        {
            var snapshot = new ViewAnalysisSnapshot
            {
                CapturedAt = DateTime.UtcNow,
                Config = config
            };

            foreach (var result in results)
            {
                // Results whose ObserverId is not a GUID are skipped without notice. When an ID
                // repeats, the later result wins.
                if (Guid.TryParse(result.ObserverId, out var id))
                    snapshot.Results[id] = result;
            }

            StoreResult(snapshot);
        }

        /// <summary>
        /// Merges new observer results into the active slot.
        /// Existing observers updated, new ones added. Preserves observers from prior partial runs.
        /// </summary>
        public void MergeResult(List<ViewStudyResult> results, ViewStudyConfig config = null)
        {
            lock (_lock)
            {
                var target = _activeSlot == 1 ? _slot1 : _slot2;

                // The first merge into an empty slot creates it with this call's config. Later
                // merges keep that first config.
                if (target == null)
                {
                    target = new ViewAnalysisSnapshot
                    {
                        CapturedAt = DateTime.UtcNow,
                        Config = config
                    };
                    if (_activeSlot == 1)
                        _slot1 = target;
                    else
                        _slot2 = target;
                }

                // The merged results go into a new dictionary that replaces the old one, so a
                // reader still walking the old one outside the lock is not changed under it.
                var merged = new Dictionary<Guid, ViewStudyResult>(target.Results);
                foreach (var result in results)
                {
                    // As in StoreResult, non-GUID IDs are skipped and a repeated ID overwrites the
                    // earlier entry.
                    if (Guid.TryParse(result.ObserverId, out var id))
                        merged[id] = result;
                }
                target.Results = merged;

                // The timestamp marks the latest merge, not the slot's creation.
                target.CapturedAt = DateTime.UtcNow;
            }

            PanelLogger.LogInfo($"[VIEW-SNAPSHOT] Merged {results.Count} observers into slot {_activeSlot}");
        }

        public bool CaptureToSlot2()
        {
            lock (_lock)
            {
                // Capture does nothing while slot 1 is empty, and the active slot stays unchanged.
                if (_slot1 == null) return false;
                // A deep copy is needed because MergeResult replaces the active slot's Results
                // dictionary. A shared instance would make the reference follow later slot 1
                // changes.
                _slot2 = DeepCopySnapshot(_slot1);
                // Later StoreResult and MergeResult calls now write to slot 2, leaving slot 1 as
                // it was captured.
                _activeSlot = 2;
            }
            PanelLogger.LogInfo("[VIEW-SNAPSHOT] Captured slot 1 → slot 2, active slot = 2");
            return true;
        }

        public void SetActiveSlot(int slot)
        {
            // Values other than 1 or 2 are ignored and the active slot stays as it was.
            if (slot != 1 && slot != 2) return;
            lock (_lock)
            {
                _activeSlot = slot;
            }
            PanelLogger.LogInfo($"[VIEW-SNAPSHOT] Active slot = {slot}");
        }

        public ViewAnalysisSnapshot GetSnapshot(int slot)
        {
            lock (_lock)
            {
                // Any value other than 1 returns slot 2. A null result means that slot has never
                // been filled or has been reset.
                return slot == 1 ? _slot1 : _slot2;
            }
        }

        /// <summary>
        /// Computes the per-point diff (slot2 − slot1) for observers common to both slots.
        /// 
        /// View analysis can have different sample positions between runs.
        /// We use spatial matching: for each point of an observer in slot 2, find the closest
        /// point in slot 1's result for that same observer ID.
        /// 
        /// Fast path: when grid dimensions and VisibilityValues lengths match and the
        /// first and last positions coincide (within tolerance), we do direct subtraction.
        /// This covers the common case where the same observers are re-run on the same
        /// surfaces after a parameter or model change.
        /// </summary>
        public ViewDiffResult ComputeDiff()
        {
            // The Results dictionaries are copied under the lock, so the lock is not held during
            // the diff.
            ViewAnalysisSnapshot s1, s2;
            lock (_lock)
            {
                s1 = _slot1 == null ? null : new ViewAnalysisSnapshot
                {
                    Results = new Dictionary<Guid, ViewStudyResult>(_slot1.Results),
                    CapturedAt = _slot1.CapturedAt,
                    Config = _slot1.Config
                };
                s2 = _slot2 == null ? null : new ViewAnalysisSnapshot
                {
                    Results = new Dictionary<Guid, ViewStudyResult>(_slot2.Results),
                    CapturedAt = _slot2.CapturedAt,
                    Config = _slot2.Config
                };
            }

            if (s1 == null || s2 == null) return null;

            var diffSurfaces = new Dictionary<Guid, ViewDiffSurfaceData>();
            float diffMin = float.MaxValue;
            float diffMax = float.MinValue;

            // The common IDs follow slot 2's enumeration order.
            var commonObserverIds = s2.Results.Keys.Intersect(s1.Results.Keys).ToList();

            PanelLogger.LogInfo($"[VIEW-SNAPSHOT-DIFF] Computing diff for {commonObserverIds.Count} common observers " +
                $"(slot1={s1.Results.Count}, slot2={s2.Results.Count})");

            foreach (var observerId in commonObserverIds)
            {
                var r1 = s1.Results[observerId];
                var r2 = s2.Results[observerId];

                var diffData = ComputeObserverDiff(r1, r2);

                for (int i = 0; i < diffData.Length; i++)
                {
                    float d = diffData[i];
                    if (d < diffMin) diffMin = d;
                    if (d > diffMax) diffMax = d;
                }

                diffSurfaces[observerId] = new ViewDiffSurfaceData
                {
                    ObserverId = observerId,
                    DiffValues = diffData,
                    BaseResult = r2
                };
            }

            // When there are no common observers, the min and max still hold their float.MaxValue
            // and float.MinValue sentinels, so null is returned, as when a slot is empty.
            if (diffSurfaces.Count == 0) return null;

            // Symmetric normalization around zero
            float absMax = Math.Max(Math.Abs(diffMin), Math.Abs(diffMax));
            // Diffs smaller than 0.001 in magnitude would give a near-zero display range, so the
            // range falls back to ±1. For example, raw diffs of −0.2 to 0.5 give a range of ±0.5.
            if (absMax < 0.001f) absMax = 1f;

            return new ViewDiffResult
            {
                Surfaces = diffSurfaces,
                MinDiff = -absMax,
                MaxDiff = absMax,
                RawMinDiff = diffMin,
                RawMaxDiff = diffMax,
                MatchedSurfaceCount = commonObserverIds.Count,
                Slot1OnlySurfaceCount = s1.Results.Keys.Except(s2.Results.Keys).Count(),
                Slot2OnlySurfaceCount = s2.Results.Keys.Except(s1.Results.Keys).Count()
            };
        }

        public void Reset()
        {
            lock (_lock)
            {
                _slot1 = null;
                _slot2 = null;
                // After a reset the next store goes to slot 1, as on a fresh instance.
                _activeSlot = 1;
            }
            PanelLogger.LogInfo("[VIEW-SNAPSHOT] Reset — both slots cleared, active = 1");
        }

        /// <summary>
        /// Computes per-point visibility delta between two observer results.
        /// 
        /// Fast path: if VisibilityValues arrays have same length and
        /// GridU/GridV match, do direct subtraction (covers same-model rerun).
        /// 
        /// Spatial path: for different models (volume changed), match points
        /// across slots by proximity — for each point in slot 2, find closest
        /// point in slot 1 using the observer grid positions.
        /// </summary>
        private float[] ComputeObserverDiff(ViewStudyResult r1, ViewStudyResult r2)
        {
            // Fast path: same grid dimensions → direct subtraction
            if (r1.VisibilityValues.Length == r2.VisibilityValues.Length &&
                r1.GridU == r2.GridU && r1.GridV == r2.GridV)
            {
                // Check position match with tolerance
                var pos1 = r1.SurfacePoints ?? r1.ObserverPoints;
                var pos2 = r2.SurfacePoints ?? r2.ObserverPoints;
                bool positionsMatch = true;

                // The position check runs only when both sides carry at least one xyz triple. If
                // either side lacks positions, positionsMatch stays true, so equal grid sizes
                // alone are enough to take direct subtraction.
                if (pos1 != null && pos2 != null && pos1.Length >= 3 && pos2.Length >= 3)
                {
                    // Check first and last point positions
                    double d1 = Math.Sqrt(
                        Math.Pow(pos1[0] - pos2[0], 2) +
                        Math.Pow(pos1[1] - pos2[1], 2) +
                        Math.Pow(pos1[2] - pos2[2], 2));
                    // This is the start index of the final xyz triple. For 100 points (300 floats)
                    // it is 297, so entries 297 to 299 are compared. pos2 uses its own final triple
                    // offset, so the two arrays may differ in length.
                    int last = pos1.Length - 3;
                    int last2 = pos2.Length - 3;
                    double d2 = Math.Sqrt(
                        Math.Pow(pos1[last] - pos2[last2], 2) +
                        Math.Pow(pos1[last + 1] - pos2[last2 + 1], 2) +
                        Math.Pow(pos1[last + 2] - pos2[last2 + 2], 2));
                    // The tolerance is in model units, and only the first and last points are
                    // tested. Interior points that moved while both ends stayed put still take the
                    // direct path.
                    const double tol = 0.01;
                    positionsMatch = d1 < tol && d2 < tol;
                }

                if (positionsMatch)
                {
                    // The length check above guarantees both arrays hold the same number of
                    // values, so index i is valid in both.
                    var result = new float[r2.VisibilityValues.Length];
                    for (int i = 0; i < result.Length; i++)
                        result[i] = r2.VisibilityValues[i] - r1.VisibilityValues[i];

                    PanelLogger.LogInfo($"[VIEW-SNAPSHOT-DIFF] Observer {r1.ObserverId.Substring(0, 8)}: fast path ({result.Length} points)");
                    return result;
                }
            }

            // Spatial path: different positions → find closest point cross-slot
            return ComputeSpatialDiff(r1, r2);
        }

        /// <summary>
        /// Spatial matching: for each point in slot 2, find the closest point in slot 1.
        /// Works when observer positions differ between runs (e.g. slab area changed,
        /// observer grid regenerated with different bounds).
        /// 
        /// Points of slot 2 without a position, or whose closest slot 1 point has no
        /// visibility value, get diff = 0.
        /// </summary>
        private float[] ComputeSpatialDiff(ViewStudyResult r1, ViewStudyResult r2)
        {
            var pos1 = r1.SurfacePoints ?? r1.ObserverPoints;
            var pos2 = r2.SurfacePoints ?? r2.ObserverPoints;

            // Without slot 1 positions there is nothing to match against, so every slot 2 point
            // gets a diff of 0.
            if (pos1 == null || pos1.Length < 3)
            {
                PanelLogger.LogWarn($"[VIEW-SNAPSHOT-DIFF] Observer {r1.ObserverId.Substring(0, 8)}: slot 1 has no points");
                // The result still has slot 2's length, so callers can index it per slot 2 point.
                // Every delta is 0.
                return new float[r2.VisibilityValues.Length];
            }

            // Build slot 1 point cloud
            var pts1 = new List<Point3d>();
            for (int i = 0; i < pos1.Length; i += 3)
                pts1.Add(new Point3d(pos1[i], pos1[i + 1], pos1[i + 2]));

            var cloud1 = new PointCloud(pts1);
            var result = new float[r2.VisibilityValues.Length];
            int matched = 0;

            // When slot 2 has no positions, count2 is 0 and the whole result stays zero.
            int count2 = pos2 != null ? pos2.Length / 3 : 0;
            // The loop stops at whichever is shorter, slot 2's values or slot 2's point triples.
            // Entries past that limit keep their default of 0.
            for (int i = 0; i < r2.VisibilityValues.Length && i < count2; i++)
            {
                var queryPt = new Point3d(pos2[i * 3], pos2[i * 3 + 1], pos2[i * 3 + 2]);
                // Many slot 2 points may map to the same slot 1 point. Slot 1 points are never
                // consumed by a match.
                int closestIdx = cloud1.ClosestPoint(queryPt);

                // Only the visibility array is bounds-checked here, because the slot 1 cloud can
                // hold more points than r1 has values. A slot 2 point matched to an index outside
                // that array keeps a diff of 0 and is not counted as matched.
                if (closestIdx >= 0 && closestIdx < r1.VisibilityValues.Length)
                {
                    result[i] = r2.VisibilityValues[i] - r1.VisibilityValues[closestIdx];
                    matched++;
                }
            }

            PanelLogger.LogInfo($"[VIEW-SNAPSHOT-DIFF] Observer {r1.ObserverId.Substring(0, 8)}: spatial path " +
                $"(slot1={pts1.Count} pts, slot2={r2.VisibilityValues.Length} pts, matched={matched})");

            // PointCloud wraps native geometry, so it is released once all queries are done.
            cloud1.Dispose();
            return result;
        }

        private static ViewAnalysisSnapshot DeepCopySnapshot(ViewAnalysisSnapshot src)
        {
            var copy = new ViewAnalysisSnapshot
            {
                CapturedAt = DateTime.UtcNow,
                Config = src.Config
            };

            foreach (var kvp in src.Results)
            {
                var r = kvp.Value;
                // Arrays, dictionaries and target lists are copied, so in-place edits to either
                // snapshot's data do not reach the other.
                copy.Results[kvp.Key] = new ViewStudyResult
                {
                    ObserverId = r.ObserverId,
                    ObserverName = r.ObserverName,
                    ObserverPointCount = r.ObserverPointCount,
                    VisibilityValues = (float[])r.VisibilityValues.Clone(),
                    ValidMask = r.ValidMask != null ? (bool[])r.ValidMask.Clone() : null,
                    ObserverPoints = r.ObserverPoints != null ? (float[])r.ObserverPoints.Clone() : null,
                    ObserverNormals = r.ObserverNormals != null ? (float[])r.ObserverNormals.Clone() : null,
                    SurfacePoints = r.SurfacePoints != null ? (float[])r.SurfacePoints.Clone() : null,
                    AverageVisibility = r.AverageVisibility,
                    VisibleTargetCount = r.VisibleTargetCount,
                    TotalTargetCount = r.TotalTargetCount,
                    TotalRaysCast = r.TotalRaysCast,
                    AnalysisDurationMs = r.AnalysisDurationMs,
                    GridU = r.GridU,
                    GridV = r.GridV,
                    EdgeBoundaryT = r.EdgeBoundaryT != null
                        ? new Dictionary<(int, int), float>(r.EdgeBoundaryT)
                        : null,
                    CellCentreValid = r.CellCentreValid != null
                        ? new Dictionary<int, bool>(r.CellCentreValid)
                        : null,
                    TargetResults = r.TargetResults.Select(t => new TargetVisibility
                    {
                        TargetId = t.TargetId,
                        TargetName = t.TargetName,
                        IsVisible = t.IsVisible,
                        VisibilityPercentage = t.VisibilityPercentage,
                        AngularExtent = t.AngularExtent,
                        TotalSampleCount = t.TotalSampleCount,
                        VisibleSampleCount = t.VisibleSampleCount,
                        ObstructingObjectIds = new List<string>(t.ObstructingObjectIds)
                    }).ToList()
                };
            }

            return copy;
        }
    }

    /// <summary>
    /// One snapshot slot. Keyed by observer ID so cross-slot matching
    /// works even when observer positions differ between runs.
    /// </summary>
    public class ViewAnalysisSnapshot
    {
        /// <summary>Observer ID → result.</summary>
        public Dictionary<Guid, ViewStudyResult> Results { get; set; } = new Dictionary<Guid, ViewStudyResult>();
        public DateTime CapturedAt { get; set; }
        public ViewStudyConfig Config { get; set; }
    }

    public class ViewDiffResult
    {
        /// <summary>
        /// Observer ID → diff data. Only populated for observers present in both slots.
        /// </summary>
        public Dictionary<Guid, ViewDiffSurfaceData> Surfaces { get; set; } = new Dictionary<Guid, ViewDiffSurfaceData>();
        public float MinDiff { get; set; }
        public float MaxDiff { get; set; }
        public float RawMinDiff { get; set; }
        public float RawMaxDiff { get; set; }

        /// <summary>Observers that exist in both slots — included in diff.</summary>
        public int MatchedSurfaceCount { get; set; }

        /// <summary>Observers present in slot 1 but not slot 2 (deleted) — excluded from diff.</summary>
        public int Slot1OnlySurfaceCount { get; set; }

        /// <summary>Observers present in slot 2 but not slot 1 (added) — excluded from diff.</summary>
        public int Slot2OnlySurfaceCount { get; set; }
    }

    public class ViewDiffSurfaceData
    {
        public Guid ObserverId { get; set; }
        public float[] DiffValues { get; set; } = Array.Empty<float>();
        public ViewStudyResult BaseResult { get; set; } = new ViewStudyResult();
    }
}
