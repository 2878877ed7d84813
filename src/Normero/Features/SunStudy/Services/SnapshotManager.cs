using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Normero.Core.Infrastructure.Services;
using Normero.Features.SunStudy.Core;
using Normero.Features.SunStudy.Handlers;
using Rhino;

namespace Normero.Features.SunStudy.Services
{
    /// <summary>
    /// Manages dual analysis snapshots for A/B comparison in Sun Study.
    /// Slot 1 and Slot 2 each store a complete AnalysisSnapshot with per-object
    /// grid point data, values, and metadata.
    /// </summary>
    public class SunStudySnapshotManager
    {
        private AnalysisSnapshot? _slot1;
        private AnalysisSnapshot? _slot2;
        private int _activeSlot = 1;   // 1 = main mesh → Slot 1, 2 = main mesh → Slot 2
        private readonly object _lock = new object();

        // ── Public state queries ──

        public bool HasSlot1
        {
            get { lock (_lock) { return _slot1 != null; } }
        }

        public bool HasSlot2
        {
            get { lock (_lock) { return _slot2 != null; } }
        }

        /// <summary>Which slot the main mesh is currently displaying (1 or 2).</summary>
        public int ActiveSlot
        {
            get { lock (_lock) { return _activeSlot; } }
        }

        // ── Store ──

        /// <summary>
        /// Stores a completed analysis snapshot into the current active slot.
        /// </summary>
        public void StoreResult(AnalysisSnapshot snapshot)
        {
            lock (_lock)
            {
                if (_activeSlot == 1)
                    _slot1 = snapshot;
                else
                    _slot2 = snapshot;
            }

            // _activeSlot is read here outside the lock, so the logged slot can differ from the
            // one written if SetActiveSlot runs in between.
            PanelLogger.LogInfo(
                $"[SNAPSHOT] Stored result into slot {_activeSlot} ({snapshot.Surfaces.Count} surfaces)");
        }

        /// <summary>
        /// Merges surfaces into the existing snapshot for the current active slot.
        /// Preserves surfaces from other analyses but updates matching IDs.
        /// </summary>
        public void MergeResult(Dictionary<Guid, SurfaceSnapshotData> surfaces, SunStudyConfig? config = null)
        {
            lock (_lock)
            {
                // Writes go into the existing snapshot object, so anyone holding it from
                // GetSnapshot sees the merged surfaces too; matching IDs are overwritten and other
                // surfaces are kept. The merged surfaces go into a new dictionary that replaces the
                // old one, so a reader still walking the old one outside the lock (SaveToDoc,
                // GetSnapshot callers) is not changed under it.
                var target = _activeSlot == 1 ? _slot1 : _slot2;
                if (target == null)
                {
                    // Initialize new snapshot
                    target = new AnalysisSnapshot
                    {
                        CapturedAt = DateTime.UtcNow,
                        Config = config
                    };
                    if (_activeSlot == 1) _slot1 = target;
                    else _slot2 = target;
                }

                // Apply updates surface-by-surface
                var merged = new Dictionary<Guid, SurfaceSnapshotData>(target.Surfaces);
                foreach (var kvp in surfaces)
                {
                    merged[kvp.Key] = kvp.Value;
                }
                target.Surfaces = merged;

                // The timestamp moves forward on every merge, even when the surfaces dictionary is
                // empty.
                target.CapturedAt = DateTime.UtcNow;
            }

            PanelLogger.LogInfo($"[SNAPSHOT] Merged {surfaces.Count} surfaces into slot {_activeSlot}");
        }

        // ── Capture ──

        /// <summary>
        /// Deep-copies Slot 1 → Slot 2 and makes Slot 2 the active slot.
        /// </summary>
        public bool CaptureToSlot2()
        {
            lock (_lock)
            {
                if (_slot1 == null) return false;
                // A deep copy is taken so later merges into Slot 2 leave Slot 1 unchanged; Config
                // stays shared.
                _slot2 = DeepCopySnapshot(_slot1);
                _activeSlot = 2;
            }
            PanelLogger.LogInfo("[SNAPSHOT] Captured slot 1 → slot 2, active slot = 2");
            return true;
        }

        public void SetActiveSlot(int slot)
        {
            // Values other than 1 or 2 are ignored silently, so the active slot is always 1 or 2.
            if (slot != 1 && slot != 2) return;
            lock (_lock) { _activeSlot = slot; }
            PanelLogger.LogInfo($"[SNAPSHOT] Active slot = {slot}");
        }

        // ── Snapshot access ──

        public AnalysisSnapshot? GetSnapshot(int slot)
        {
            // Any value other than 1 returns Slot 2. The returned instance is the live one, not a
            // copy.
            lock (_lock) { return slot == 1 ? _slot1 : _slot2; }
        }

        // ── Diff computation ──

        /// <summary>
        /// Computes Slot2.Values[i] − Slot1.Values[i] for each matching
        /// object by grid position index. If grids don't match, falls back to
        /// spatial nearest-point lookup via a PointCloud.
        /// </summary>
        public DiffResult? ComputeDiff()
        {
            AnalysisSnapshot? s1, s2;
            // The Surfaces dictionaries are copied under the lock; the diff runs outside it, so a
            // concurrent Store or Merge does not change the snapshots being read here.
            lock (_lock)
            {
                s1 = _slot1 == null ? null : new AnalysisSnapshot { Surfaces = new Dictionary<Guid, SurfaceSnapshotData>(_slot1.Surfaces) };
                s2 = _slot2 == null ? null : new AnalysisSnapshot { Surfaces = new Dictionary<Guid, SurfaceSnapshotData>(_slot2.Surfaces) };
            }
            if (s1 == null || s2 == null) return null;

            var diffSurfaces = new Dictionary<Guid, DiffSurfaceData>();
            // These stay at MaxValue/MinValue if every common surface has an empty diff; the
            // symmetric range below then comes out of those extremes, not zeros.
            float minDiff = float.MaxValue, maxDiff = float.MinValue;

            // Only process surfaces that exist in BOTH snapshots
            var commonIds = s2.Surfaces.Keys.Intersect(s1.Surfaces.Keys).ToList();
            PanelLogger.LogInfo($"[SNAPSHOT-DIFF] Computing diff for {commonIds.Count} common surfaces " +
                $"(slot1={s1.Surfaces.Count}, slot2={s2.Surfaces.Count})");

            foreach (var id in commonIds)
            {
                var surf1 = s1.Surfaces[id];
                var surf2 = s2.Surfaces[id];

                var diffValues = ComputeSurfaceDiff(surf1, surf2);

                // Track global min/max
                foreach (var v in diffValues)
                {
                    if (v < minDiff) minDiff = v;
                    if (v > maxDiff) maxDiff = v;
                }

                // Values are Slot 2 minus Slot 1, so positive means option 2 gets more sunlight.
                // Slot 2 geometry is kept because the spatial path returns one value per Slot 2
                // point.
                diffSurfaces[id] = new DiffSurfaceData
                {
                    ObjectId = id,
                    DiffValues = diffValues,
                    BaseSurface = surf2 // Slot 2 provides structural baseline
                };
            }

            // No common surfaces, or both sets empty, gives null just like a missing slot, so
            // callers treat "nothing to compare" in one way.
            if (diffSurfaces.Count == 0) return null;

            // Symmetrise and handle near-zero
            float absMax = Math.Max(Math.Abs(minDiff), Math.Abs(maxDiff));
            // Both bounds are made symmetric around zero so that zero sits in the middle of a
            // diverging colour range, e.g. raw −2 and +5 give −5..+5. When every difference is
            // within ±0.001 the range becomes ±1 so a later scale does not divide by near zero.
            if (absMax < 0.001f) absMax = 1f;

            return new DiffResult
            {
                Surfaces = diffSurfaces,
                MinDiff = -absMax,
                MaxDiff = absMax,
                RawMinDiff = minDiff,
                RawMaxDiff = maxDiff,
                MatchedSurfaceCount = commonIds.Count,
                Slot1OnlySurfaceCount = s1.Surfaces.Keys.Except(s2.Surfaces.Keys).Count(),
                Slot2OnlySurfaceCount = s2.Surfaces.Keys.Except(s1.Surfaces.Keys).Count()
            };
        }

        /// <summary>
        /// Computes the diff for a single surface pair. If grids match exactly (same U/V dimensions),
        /// uses fast index-based comparison. Otherwise falls back to spatial nearest-point lookup
        /// via Rhino.Geometry.PointCloud.
        /// </summary>
        private float[] ComputeSurfaceDiff(SurfaceSnapshotData surf1, SurfaceSnapshotData surf2)
        {
            // Fast path: grids match exactly — same dimensions, same point count
            if (surf1.GridPoints.Count == surf2.GridPoints.Count &&
                surf1.GridU == surf2.GridU &&
                surf1.GridV == surf2.GridV &&
                surf1.Values.Length == surf2.Values.Length)
            {
                // Verify grid positions actually match (compare first and last points)
                bool positionsMatch = true;
                // Only the first and last points are compared, so a grid with the same size but
                // shifted interior points still takes the fast path. An empty grid counts as
                // matching.
                if (surf1.GridPoints.Count > 0)
                {
                    var firstDist = surf1.GridPoints[0].Position.DistanceTo(surf2.GridPoints[0].Position);
                    var lastDist = surf1.GridPoints[^1].Position.DistanceTo(surf2.GridPoints[^1].Position);
                    // Tolerance of 0.01 in model units; a larger offset sends the pair to the
                    // spatial path even when the dimensions agree.
                    positionsMatch = firstDist < 0.01 && lastDist < 0.01;
                }

                if (positionsMatch)
                {
                    var diff = new float[surf2.Values.Length];
                    for (int i = 0; i < diff.Length; i++)
                        diff[i] = surf2.Values[i] - surf1.Values[i];
                    PanelLogger.LogInfo($"[SNAPSHOT-DIFF] Surface {surf1.ObjectId.ToString()[..8]}: fast path ({diff.Length} points)");
                    return diff;
                }
            }

            // Slow path: spatial nearest-point lookup via PointCloud
            return ComputeSpatialDiff(surf1, surf2);
        }

        /// <summary>
        /// Builds a Rhino PointCloud from Slot 1 valid points, then for each Slot 2 valid
        /// point, finds the nearest Slot 1 point and computes the difference.
        /// Only valid (sun-visible) points participate in the diff computation.
        /// </summary>
        private float[] ComputeSpatialDiff(SurfaceSnapshotData surf1, SurfaceSnapshotData surf2)
        {
            // Build point cloud from Slot 1 valid points only
            var slot1Points = surf1.GridPoints.Where(p => p.IsValid).Select(p => p.Position).ToList();
            if (slot1Points.Count == 0)
            {
                PanelLogger.LogWarn($"[SNAPSHOT-DIFF] Surface {surf1.ObjectId.ToString()[..8]}: slot 1 has no valid points");
                // With no valid Slot 1 point there is no neighbour to match, so every point
                // returns a zero difference, sized to Slot 2 so callers can index it like Values.
                return new float[surf2.Values.Length];
            }

            var cloud = new Rhino.Geometry.PointCloud(slot1Points);

            // Map cloud index back to grid index for value lookup
            var cloudToGridIndex = new List<int>();
            for (int i = 0; i < surf1.GridPoints.Count; i++)
            {
                if (surf1.GridPoints[i].IsValid)
                    cloudToGridIndex.Add(i);
            }

            var diff = new float[surf2.Values.Length];
            int matchedCount = 0;

            // For each valid Slot 2 point, find nearest Slot 1 point
            for (int j = 0; j < surf2.GridPoints.Count; j++)
            {
                // Slot 2 points beyond the end of Values cannot be written, and invalid points
                // have nothing to compare, so both are skipped; indexes past the end of diff are
                // left out of range checks for that reason.
                if (!surf2.GridPoints[j].IsValid || j >= surf2.Values.Length)
                {
                    if (j < diff.Length)
                        diff[j] = 0f; // Invalid/obstructed points → zero diff (no surface to compare)
                    continue;
                }

                int nearestCloudIndex = cloud.ClosestPoint(surf2.GridPoints[j].Position);
                // An index outside the mapping list would throw on lookup, so such a point falls
                // back to a zero difference and is not counted as matched.
                if (nearestCloudIndex < 0 || nearestCloudIndex >= cloudToGridIndex.Count)
                {
                    diff[j] = 0f;
                    continue;
                }

                int gridIdx = cloudToGridIndex[nearestCloudIndex];
                // Values may be shorter than GridPoints; a missing Slot 1 value counts as 0, so
                // the difference becomes the raw Slot 2 value.
                float val1 = gridIdx < surf1.Values.Length ? surf1.Values[gridIdx] : 0f;
                float val2 = surf2.Values[j];
                diff[j] = val2 - val1;
                matchedCount++;
            }

            PanelLogger.LogInfo($"[SNAPSHOT-DIFF] Surface {surf1.ObjectId.ToString()[..8]}: spatial path " +
                $"(slot1={slot1Points.Count} pts, slot2={surf2.Values.Length} pts, matched={matchedCount})");

            cloud.Dispose();
            return diff;
        }

        // ── Reset ──

        public void Reset()
        {
            lock (_lock)
            {
                _slot1 = null;
                _slot2 = null;
                _activeSlot = 1;
            }
            PanelLogger.LogInfo("[SNAPSHOT] Reset — both slots cleared, active = 1");
        }

        // ── Persistence ──

        /// <summary>
        /// Rehydrates snapshots from the document.
        /// </summary>
        public void LoadFromDoc(RhinoDoc doc)
        {
            if (doc == null) return;
            var (snap1, snap2) = SunStudyPersistence.LoadSnapshots(doc);
            lock (_lock)
            {
                // A slot missing in the document keeps its current in-memory value instead of
                // being cleared, and the active slot is not changed.
                if (snap1 != null)
                {
                    // Copies are stored, so the slots do not share instances with the ones the
                    // persistence layer returned.
                    _slot1 = DeepCopySnapshot(snap1);
                    PanelLogger.LogInfo($"[SNAPSHOT] Rehydrated slot 1 from doc ({_slot1.Surfaces.Count} surfaces)");
                }
                if (snap2 != null)
                {
                    _slot2 = DeepCopySnapshot(snap2);
                    PanelLogger.LogInfo($"[SNAPSHOT] Rehydrated slot 2 from doc ({_slot2.Surfaces.Count} surfaces)");
                }
            }
        }

        /// <summary>
        /// Serialises current snapshots to the document, or clears them when both slots are empty.
        /// Also stamps per-surface metrics of the active slot on the RhinoObjects.
        /// </summary>
        public void SaveToDoc(RhinoDoc doc)
        {
            if (doc == null) return;
            AnalysisSnapshot? s1, s2;
            lock (_lock) { s1 = _slot1; s2 = _slot2; }

            // Clearing instead of saving two nulls removes stale data from the document after a
            // Reset.
            if (s1 == null && s2 == null)
            {
                SunStudyPersistence.ClearSnapshots(doc);
                return;
            }

            SunStudyPersistence.SaveSnapshots(doc, s1, s2);

            // Stamp per-surface metrics on RhinoObjects
            AnalysisSnapshot? active;
            // Only the active slot is stamped, so the object attributes reflect what the main mesh
            // is showing.
            lock (_lock) { active = _activeSlot == 1 ? _slot1 : _slot2; }
            if (active != null)
            {
                StampPerSurfaceMetrics(doc, active);
            }
        }

        /// <summary>
        /// Iterates the snapshot surfaces and writes per-surface EN 17037 metrics directly on
        /// each RhinoObject. Guarded in a try/catch — failure logs but doesn't break the save operation.
        /// </summary>
        private static void StampPerSurfaceMetrics(RhinoDoc doc, AnalysisSnapshot snapshot)
        {
            try
            {
                // The validity date is built from the compliance reference day at UTC midnight, so
                // every stamp in a save carries the same value.
                var validAsOf = new DateTime(
                    En17037Compliance.ReferenceDayMonthDay.Year,
                    En17037Compliance.ReferenceDayMonthDay.Month,
                    En17037Compliance.ReferenceDayMonthDay.Day,
                    0, 0, 0, DateTimeKind.Utc);

                int stamped = 0;
                foreach (var kvp in snapshot.Surfaces)
                {
                    var surfaceData = kvp.Value;
                    var rhObj = doc.Objects.FindId(kvp.Key);
                    // Surfaces whose objects were deleted from the document are skipped without a
                    // warning.
                    if (rhObj == null) continue;

                    var level = En17037Compliance.ClassifySunlightExposure(
                        surfaceData.SummaryResult?.MaxSunlightHours ?? 0f);
                    SurfaceSunMetrics.WritePerSurfaceMetrics(
                        rhObj,
                        maxHours: surfaceData.SummaryResult?.MaxSunlightHours ?? 0f,
                        en17037Tier: level.ToString(),
                        referenceDay: validAsOf);
                    stamped++;
                }

                if (stamped > 0)
                    PanelLogger.LogInfo($"[SNAPSHOT] Stamped per-surface EN 17037 metrics on {stamped} objects");
            }
            catch (Exception ex)
            {
                PanelLogger.LogWarn($"[SNAPSHOT] Stamping per-surface metrics failed (non-fatal): {ex.Message}");
            }
        }

        // ── Deep copy helper ──

        private static AnalysisSnapshot DeepCopySnapshot(AnalysisSnapshot src)
        {
            // The copy is stamped with the current time, not the source's capture time.
            var dst = new AnalysisSnapshot
            {
                CapturedAt = DateTime.UtcNow,
                Config = src.Config // shared reference
            };

            foreach (var kvp in src.Surfaces)
            {
                var surfSrc = kvp.Value;
                dst.Surfaces[kvp.Key] = new SurfaceSnapshotData
                {
                    ObjectId = surfSrc.ObjectId,
                    ObjectName = surfSrc.ObjectName,
                    GridPoints = new List<Normero.Core.Geometry.GridGenerator.GridPoint>(surfSrc.GridPoints),
                    Values = (float[])surfSrc.Values.Clone(),
                    GridU = surfSrc.GridU,
                    GridV = surfSrc.GridV,
                    Route = surfSrc.Route,
                    EdgeBoundaryT = surfSrc.EdgeBoundaryT != null
                        ? new Dictionary<(int, int), float>(surfSrc.EdgeBoundaryT)
                        : null,
                    CellCentreValid = surfSrc.CellCentreValid != null
                        ? new Dictionary<int, bool>(surfSrc.CellCentreValid)
                        : null,
                    SummaryResult = new SunStudyResult
                    {
                        ObjectId = surfSrc.SummaryResult.ObjectId,
                        ObjectName = surfSrc.SummaryResult.ObjectName,
                        GridPointCount = surfSrc.SummaryResult.GridPointCount,
                        SunPositionCount = surfSrc.SummaryResult.SunPositionCount,
                        MaxSunlightHours = surfSrc.SummaryResult.MaxSunlightHours,
                        MinSunlightHours = surfSrc.SummaryResult.MinSunlightHours,
                        AverageSunlightHours = surfSrc.SummaryResult.AverageSunlightHours,
                        TotalRaysCast = surfSrc.SummaryResult.TotalRaysCast,
                        AnalysisDurationMs = surfSrc.SummaryResult.AnalysisDurationMs,
                        SunlightHours = surfSrc.SummaryResult.SunlightHours != null
                            ? (float[])surfSrc.SummaryResult.SunlightHours.Clone()
                            : null
                    }
                };
            }

            return dst;
        }
    }

    // ── Diff result types ──

    public class DiffResult
    {
        public Dictionary<Guid, DiffSurfaceData> Surfaces { get; set; } = new();
        public float MinDiff { get; set; }
        public float MaxDiff { get; set; }
        public float RawMinDiff { get; set; }
        public float RawMaxDiff { get; set; }
        public int MatchedSurfaceCount { get; set; }
        public int Slot1OnlySurfaceCount { get; set; }
        public int Slot2OnlySurfaceCount { get; set; }
    }

    public class DiffSurfaceData
    {
        public Guid ObjectId { get; set; }
        public float[] DiffValues { get; set; } = System.Array.Empty<float>();
        public SurfaceSnapshotData BaseSurface { get; set; } = new();
    }
}
