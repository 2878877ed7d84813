using Normero.Core.Infrastructure.Services;
using Normero.Features.SunStudy.Handlers;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normero.Features.SunStudy.Services
{
    /// <summary>
    /// Singleton service that watches Rhino scene and surface objects for changes.
    /// Triggers debounced reanalysis when monitored objects are modified.
    /// </summary>
    public class SunStudyWatcherService
    {
        /// <summary>
        /// Created lazily on first access to Instance; there is never more than one watcher per
        /// process, so every Enable replaces the previous subscriptions instead of adding a second
        /// set.
        /// </summary>
        private static SunStudyWatcherService _instance;
        private static readonly object _lock = new object();
        private SunStudyConfig _currentConfig;
        private System.Threading.Timer _debounceTimer;
        private const int DEBOUNCE_MS = 150;
        private const int TRANSFORM_DEBOUNCE_MS = 300; // longer debounce for gizmo transforms (commit debounce)
        private bool _transformPending; // true if a bulk transform has started but Replace events may lag
        private bool _isLiveMode;
        private Action<List<Guid>> _onReanalyzeRequested;
        private Action _onGroupMembershipChanged;
        public static SunStudyWatcherService Instance
        {
            get
            {
                // Double-checked locking: the outer null test skips the lock once the instance
                // exists, and the inner test stops two threads that both saw null from each
                // creating an instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new SunStudyWatcherService();
                        }
                    }
                }
                return _instance;
            }
        }
        // Tracked geometry
        private readonly Dictionary<Guid, BoundingBox> _monitoredObstacles = new Dictionary<Guid, BoundingBox>();
        private readonly Dictionary<Guid, BoundingBox> _analysisSurfaces = new Dictionary<Guid, BoundingBox>();
        private readonly HashSet<Guid> _removedSurfaces = new HashSet<Guid>();
        private readonly object _timerLock = new object();
        private float _invalidationRadius = 200f;
        private readonly HashSet<Guid> _pendingInvalidations = new HashSet<Guid>();
        private HashSet<string> _sceneGroupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> _surfaceGroupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Constructor is private to enforce singleton pattern.
        /// </summary>
        private SunStudyWatcherService() { }
        /// <summary>
        /// Gets whether the watcher is currently active.
        /// </summary>
        public bool IsLiveMode => _isLiveMode;
        /// <summary>
        /// Gets the list of analysis surface IDs currently being monitored.
        /// </summary>
        public List<Guid> AnalysisSurfaceIds => _analysisSurfaces.Keys.ToList();
        /// <summary>
        /// Gets the list of obstacle IDs currently being monitored.
        /// </summary>
        public List<Guid> MonitoredObstacleIds => _monitoredObstacles.Keys.ToList();
        /// <summary>
        /// Enables live monitoring for the specified surfaces and obstacles.
        /// </summary>
        /// <param name="sceneIds">IDs of scene objects (obstacles' potential sources of shadow) to monitor</param>
        /// <param name="surfaceIds">IDs of analysis surfaces to monitor</param>
        /// <param name="config">Analysis configuration</param>
        /// <param name="reanalyzeCallback">Callback invoked with surface IDs that need reanalysis</param>
        /// <param name="radius">Invalidation radius in scene units (default: 200)</param>
        /// <param name="sceneGroupNames">Group names whose current membership defines the scene; group-membership transitions in this set trigger reanalysis. Null or empty → membership transitions ignored.</param>
        /// <param name="surfaceGroupNames">Group names whose current membership defines the analysis surfaces. Null or empty → membership transitions ignored.</param>
        /// <param name="onGroupMembershipChanged">Optional callback invoked when a group membership transition is detected — the caller is expected to re-resolve its geometry lists and call UpdateObjectList so the watcher start tracking new members / stop tracking removed ones. Live mode stays on.</param>
        public void Enable(
            List<Guid> sceneIds,
            List<Guid> surfaceIds,
            SunStudyConfig config,
            Action<List<Guid>> reanalyzeCallback,
            float radius = 200f,
            IEnumerable<string> sceneGroupNames = null,
            IEnumerable<string> surfaceGroupNames = null,
            Action onGroupMembershipChanged = null)
        {
            lock (_lock)
            {
                // Calling Enable while live first unsubscribes and clears everything, so handlers
                // are never attached twice and no boxes from the previous study survive.
                if (_isLiveMode)
                {
                    Disable();
                }
                _currentConfig = config;
                _onReanalyzeRequested = reanalyzeCallback;
                _invalidationRadius = radius;
                _onGroupMembershipChanged = onGroupMembershipChanged;
                // Group names compare case-insensitively, so "Trees" in the config matches "trees"
                // on an object. A null argument becomes an empty set, which turns membership
                // checks off.
                _sceneGroupNames = new HashSet<string>(sceneGroupNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                _surfaceGroupNames = new HashSet<string>(surfaceGroupNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                // Capture initial bounding boxes
                var doc = Rhino.RhinoDoc.ActiveDoc;
                // With no active document the callbacks and group names are already stored, but no
                // events are subscribed and live mode stays off, so nothing will fire.
                if (doc == null) return;
                foreach (var id in sceneIds)
                {
                    var obj = doc.Objects.FindId(id);
                    if (obj != null)
                    {
                        // Objects not found in the document are skipped silently, so the counts in
                        // the log below can be larger than what is actually tracked.
                        _monitoredObstacles[id] = obj.Geometry.GetBoundingBox(true);
                    }
                }
                foreach (var id in surfaceIds)
                {
                    var obj = doc.Objects.FindId(id);
                    if (obj != null)
                    {
                        _analysisSurfaces[id] = obj.Geometry.GetBoundingBox(true);
                    }
                }
                // Subscribe to Rhino events
                Rhino.RhinoDoc.ReplaceRhinoObject += OnObjectReplaced;
                Rhino.RhinoDoc.DeleteRhinoObject += OnObjectDeleted;
                Rhino.RhinoDoc.AddRhinoObject += OnObjectAdded;
                Rhino.RhinoDoc.UndeleteRhinoObject += OnObjectUndeleted;
                // Subscribe to transform events to detect gizmo gumball drags
                Rhino.RhinoDoc.BeforeTransformObjects += OnBeforeTransformObjects;
                // Set only after all subscriptions succeed; every handler checks this flag first,
                // so events that arrive before this point are ignored.
                _isLiveMode = true;
                PanelLogger.LogInfo($"SunStudyWatcherService: Enabled live mode for {surfaceIds.Count} surfaces and {sceneIds.Count} obstacles");
            }
        }
        /// <summary>
        /// Disables live monitoring and unsubscribes from all Rhino events.
        /// </summary>
        public void Disable()
        {
            lock (_lock)
            {
                if (!_isLiveMode) return;
                // Unsubscribe from Rhino events
                Rhino.RhinoDoc.ReplaceRhinoObject -= OnObjectReplaced;
                Rhino.RhinoDoc.DeleteRhinoObject -= OnObjectDeleted;
                Rhino.RhinoDoc.AddRhinoObject -= OnObjectAdded;
                Rhino.RhinoDoc.UndeleteRhinoObject -= OnObjectUndeleted;
                Rhino.RhinoDoc.BeforeTransformObjects -= OnBeforeTransformObjects;
                // Cancel pending timer
                lock (_timerLock)
                {
                    // Disposing the timer drops any pending reanalysis. A callback that is already
                    // running still finds live mode off in OnTimerElapsed and returns without
                    // invoking anything.
                    _debounceTimer?.Dispose();
                    _debounceTimer = null;
                    _transformPending = false;
                }
                // Clear state
                _monitoredObstacles.Clear();
                _analysisSurfaces.Clear();
                _removedSurfaces.Clear();
                _pendingInvalidations.Clear();
                _sceneGroupNames.Clear();
                _surfaceGroupNames.Clear();
                _onReanalyzeRequested = null;
                _onGroupMembershipChanged = null;
                _isLiveMode = false;
                // Clear sky dome cache to free memory
                Normero.Features.SunStudy.Adapters.SunStudyAnalyzer.ClearSkyDomeCache();
                PanelLogger.LogInfo("SunStudyWatcherService: Disabled live mode");
            }
        }
        /// <summary>
        /// Updates the configuration used for reanalysis.
        /// </summary>
        public void UpdateConfig(SunStudyConfig config, float invalidationRadius)
        {
            lock (_lock)
            {
                _currentConfig = config;
                _invalidationRadius = invalidationRadius;
            }
        }
        private void OnObjectReplaced(object sender, Rhino.DocObjects.RhinoReplaceObjectEventArgs e)
        {
            // A late event can still arrive after Disable; it is logged and dropped.
            if (!_isLiveMode)
            {
                PanelLogger.LogDebug($"SunStudyWatcher: OnObjectReplaced SKIPPED (not live mode) id={e.NewRhinoObject.Id.ToString().Substring(0,8)}");
                return;
            }
            // Reset the transform-pending flag so the following HandleObjectChanged call
            // doesn't sit on the longer debounce.
            lock (_timerLock)
            {
                _transformPending = false;
            }
            PanelLogger.LogDebug($"SunStudyWatcher: OnObjectReplaced id={e.NewRhinoObject.Id.ToString().Substring(0,8)}");
            // A group change returns before the bounding box is updated. The host is expected to
            // re-resolve its lists and call UpdateObjectList, and the geometry is picked up from
            // there.
            if (CheckGroupMembershipTransition(e.NewRhinoObject.Id, e.OldRhinoObject))
            {
                _onGroupMembershipChanged?.Invoke();
                return;
            }
            HandleObjectChanged(e.NewRhinoObject.Id, e.NewRhinoObject.Geometry.GetBoundingBox(true));
        }

        /// <summary>
        /// Detects whether a replaced object moved INTO or OUT of a watched group since the
        /// previous commit. Recognised patterns, all of which can happen via Rhino's normal
        /// group UI without the underlying geometry changing:
        ///   - object was outside every watched group, now ∈ one → new bound member
        ///   - object was ∈ a watched group, now outside → bound member left
        ///   - object is ∈ a watched group, but our scene/surfaces doesn't track it yet
        /// All three produce a callback to the watcher host so it can re-resolve + re-bind.
        /// </summary>
        private bool CheckGroupMembershipTransition(Guid newId, Rhino.DocObjects.RhinoObject oldObj)
        {
            // When no group names are watched, membership transitions are never reported, which
            // keeps the group lookup off the hot path.
            if (_sceneGroupNames.Count == 0 && _surfaceGroupNames.Count == 0) return false;

            var newGroups = Normero.Features.Semantic.Services.GroupResolver.GetGroupNamesForObject(newId, null);
            // Old groups come from the old object's "mirono:group" user string, while new groups
            // come from GroupResolver. A difference between these two sources is reported as a
            // transition.
            var oldGroups = oldObj != null ? ExtractGroupNames(oldObj) : new List<string>();

            bool newAffiliation = AnyMatch(newGroups);
            bool oldAffiliation = AnyMatch(oldGroups);
            bool alreadyTracked = _monitoredObstacles.ContainsKey(newId) || _analysisSurfaces.ContainsKey(newId);

            // Example: old groups {} and new groups {"Trees"}, with "Trees" watched, means entry.
            // Swapping old and new means exit. Moving between two watched groups is neither.
            if (newAffiliation != oldAffiliation) return true; // entry or exit
            // Covers an object already in a watched group that Enable did not receive in its ID
            // lists, so the host can bind it.
            if (newAffiliation && !alreadyTracked) return true; // newly entered but untracked
            return false;
        }

        private bool AnyMatch(List<string> names)
        {
            foreach (var name in names)
            {
                if (_sceneGroupNames.Contains(name)) return true;
                if (_surfaceGroupNames.Contains(name)) return true;
            }
            return false;
        }

        private static List<string> ExtractGroupNames(RhinoObject obj)
        {
            var list = new List<string>();
            // Parses a comma-separated list of names. Example: " A, ,B " gives ["A","B"]; blank
            // entries are dropped.
            var raw = obj?.Attributes?.GetUserString("mirono:group");
            if (string.IsNullOrWhiteSpace(raw)) return list;
            foreach (var part in raw.Split(','))
            {
                var trimmed = part.Trim();
                if (trimmed.Length > 0) list.Add(trimmed);
            }
            return list;
        }
        private void OnObjectAdded(object sender, Rhino.DocObjects.RhinoObjectEventArgs e)
        {
            if (!_isLiveMode)
                return;

            var id = e.TheObject.Id;
            // Already-tracked IDs are ignored here, so an undelete of a tracked object does not
            // re-register it or double-count it.
            if (_monitoredObstacles.ContainsKey(id) || _analysisSurfaces.ContainsKey(id))
                return;

            var geom = e.TheObject.Geometry;
            if (geom == null)
                return;

            var box = geom.GetBoundingBox(true);
            // Objects whose geometry has no valid bounding box can never intersect a surface, so
            // they are never tracked.
            if (!box.IsValid)
                return;

            // A replace deletes and re-adds the same ID, so a surface coming back (or undeleted) is
            // an analysis surface again.
            lock (_lock)
            {
                if (_removedSurfaces.Remove(id)) _analysisSurfaces[id] = box;
            }
            if (_analysisSurfaces.ContainsKey(id))
            {
                HandleObjectChanged(id, box);
                return;
            }

            // Check if the new object is inside the invalidation radius of any monitored surface
            var inflatedBox = new BoundingBox(box.Min, box.Max);
            // The new object counts as relevant if it lies within the radius of any surface.
            // Example: with radius 200 and a box from 0 to 10 on an axis, the test range is -200
            // to 210.
            inflatedBox.Inflate(_invalidationRadius);

            bool isRelevant = false;

            lock (_lock)
            {
                foreach (var surf in _analysisSurfaces)
                {
                    if (BoundingBox.Intersection(inflatedBox, surf.Value).IsValid)
                    {
                        isRelevant = true;
                        break;
                    }
                }

                if (isRelevant)
                {
                    // Track the new obstacle for future changes
                    _monitoredObstacles[id] = box;
                    PanelLogger.LogDebug($"SunStudyWatcher: OnObjectAdded — tracking new obstacle id={id.ToString().Substring(0, 8)}");
                }
            }

            if (isRelevant)
            {
                // Runs after the insert, because HandleObjectChanged returns immediately for IDs
                // that are not tracked.
                HandleObjectChanged(id, box);
            }
        }

        private void OnObjectUndeleted(object sender, Rhino.DocObjects.RhinoObjectEventArgs e)
        {
            // Reuse the same logic as OnObjectAdded
            OnObjectAdded(sender, e);
        }

        private void OnObjectDeleted(object sender, Rhino.DocObjects.RhinoObjectEventArgs e)
        {
            if (!_isLiveMode)
                return;
            var id = e.TheObject.Id;
            // Must run before the removals below, which would otherwise make the ID untracked. An
            // empty new box means only the last stored box decides which surfaces are affected.
            HandleObjectChanged(id, BoundingBox.Empty);
            // Remove from monitored dictionaries
            lock (_lock)
            {
                _monitoredObstacles.Remove(id);
                // A deleted analysis surface is dropped from tracking until the same ID is added or
                // undeleted again, but it may already have been queued for reanalysis by the call above.
                if (_analysisSurfaces.Remove(id)) _removedSurfaces.Add(id);
            }
        }
        /// <summary>
        /// Fires before a transform (gizmo gumball drag, Move command, etc.) is applied.
        /// Detects whether any of the transformed objects are tracked as sources of occlusion
        /// or as analysis surfaces, and triggers a debounced reanalysis for the surfaces near them.
        /// </summary>
        private void OnBeforeTransformObjects(object sender, Rhino.DocObjects.RhinoTransformObjectsEventArgs e)
        {
            if (!_isLiveMode || e.ObjectCount == 0)
                return;
            // ObjectsWillBeCopied means "Copy Down" geometry will be emitted — new IDs appear,
            // not a modification to existing objects. Reanalysis would be wasted.
            if (e.ObjectsWillBeCopied)
                return;
            bool anyTracked = false;
            lock (_lock)
            {
                for (int i = 0; i < e.ObjectCount; i++)
                {
                    var rhinoObj = e.Objects[i];
                    if (rhinoObj == null)
                        continue;
                    var id = rhinoObj.Id;
                    // The stored box is used as both old and new, since the final position is not
                    // known yet. The destination is covered when the Replace event arrives.
                    var bbox = BoundingBox.Empty;
                    if (_monitoredObstacles.TryGetValue(id, out var b))
                        bbox = b;
                    else if (_analysisSurfaces.TryGetValue(id, out var s))
                        bbox = s;
                    else
                        continue;
                    anyTracked = true;
                    // Also evict the sky-dome cache — any transform means the shadow set may have
                    // changed, and a stale cache would produce wrong heatmap values post-transform.
                    foreach (var surfaceId in FindAffectedSurfaces(id, bbox, bbox))
                    {
                        _pendingInvalidations.Add(surfaceId);
                        Normero.Features.SunStudy.Adapters.SunStudyAnalyzer.InvalidateSkyDomeCache(surfaceId);
                    }
                }
            }
            if (anyTracked)
            {
                // Mark this as a transform-in-progress so the reanalysis waits on the longer debounce.
                lock (_timerLock)
                {
                    // This makes the next timer wait 300 ms instead of 150 ms. OnObjectReplaced
                    // and OnTimerElapsed both reset it.
                    _transformPending = true;
                }
                TriggerDebouncedReanalysis();
            }
        }
        private void HandleObjectChanged(Guid objectId, BoundingBox newBox)
        {
            // Check if this object is monitored
            bool isObstacle = _monitoredObstacles.ContainsKey(objectId);
            bool isSurface = _analysisSurfaces.ContainsKey(objectId);
            if (!isObstacle && !isSurface)
            {
                PanelLogger.LogDebug($"SunStudyWatcher: HandleObjectChanged SKIPPED (not relevant) id={objectId.ToString().Substring(0,8)} obstacles={_monitoredObstacles.Count} surfaces={_analysisSurfaces.Count}");
                return; // Not relevant
            }
            lock (_lock)
            {
                // Get old bounding box for this specific object (may be empty if just deleted)
                BoundingBox oldBox = BoundingBox.Empty;
                if (_monitoredObstacles.TryGetValue(objectId, out var obsBox))
                {
                    oldBox = obsBox;
                }
                else if (_analysisSurfaces.TryGetValue(objectId, out var surfBox))
                {
                    oldBox = surfBox;
                }
                // Update stored bounding box
                if (_monitoredObstacles.ContainsKey(objectId))
                {
                    // An object can be in both dictionaries at once, so both copies are updated to
                    // keep them in sync.
                    _monitoredObstacles[objectId] = newBox;
                }
                if (_analysisSurfaces.ContainsKey(objectId))
                {
                    _analysisSurfaces[objectId] = newBox;
                }
                // Find affected surfaces
                var affectedSurfaces = FindAffectedSurfaces(objectId, newBox, oldBox);
                foreach (var surfId in affectedSurfaces)
                {
                    _pendingInvalidations.Add(surfId);
                    // Evict stale shadow volume cache for this surface (geometry changed or surface modified)
                    Normero.Features.SunStudy.Adapters.SunStudyAnalyzer.InvalidateSkyDomeCache(surfId);
                }
            }
            TriggerDebouncedReanalysis();
        }
        private List<Guid> FindAffectedSurfaces(Guid changedObjectId, BoundingBox newBox, BoundingBox oldBox)
        {
            var affected = new List<Guid>();
            // If the changed object is itself an analysis surface, always include it
            if (_analysisSurfaces.ContainsKey(changedObjectId))
            {
                affected.Add(changedObjectId);
            }
            // Combine new and old boxes (covers move scenarios where object left one area, entered another)
            var combinedBox = BoundingBox.Empty;
            // Empty boxes are skipped in the union. If both are empty the combined box stays
            // invalid and matches no surface, so only the object itself, when it is a surface, is
            // returned.
            if (newBox.IsValid) combinedBox.Union(newBox);
            if (oldBox.IsValid) combinedBox.Union(oldBox);
            // Inflate by invalidation radius
            if (combinedBox.IsValid)
            {
                combinedBox.Inflate(_invalidationRadius);
            }
            // Check all monitored surfaces for intersection
            foreach (var surf in _analysisSurfaces)
            {
                // Compared against every surface, including the changed one when it is a surface;
                // Distinct removes that duplicate.
                if (BoundingBox.Intersection(combinedBox, surf.Value).IsValid)
                {
                    affected.Add(surf.Key);
                }
            }
            return affected.Distinct().ToList();
        }
        private void TriggerDebouncedReanalysis()
        {
            lock (_timerLock)
            {
                // Each event restarts the one-shot timer, so a burst of events produces a single
                // callback about one delay after the last event.
                _debounceTimer?.Dispose();
                // Longer debounce during gizmo transforms so the user has time to confirm / undo
                // before analysis runs on what may be a transient intermediate state.
                var delayMs = _transformPending ? TRANSFORM_DEBOUNCE_MS : DEBOUNCE_MS;
                _debounceTimer = new System.Threading.Timer(
                    state => OnTimerElapsed(null),
                    null,
                    delayMs, // Dynamic debounce — longer when awaiting transform commit
                    System.Threading.Timeout.Infinite
                );
            }
        }
        private void OnTimerElapsed(object state)
        {
            List<Guid> surfacesToReanalyze;
            lock (_lock)
            {
                if (!_isLiveMode || _pendingInvalidations.Count == 0)
                {
                    PanelLogger.LogDebug($"SunStudyWatcher: OnTimerElapsed SKIPPED (live={_isLiveMode}, pending={_pendingInvalidations.Count})");
                    return;
                }
                // The pending set is copied and cleared under _lock, so invalidations that arrive
                // during the callback are queued for the next run rather than lost.
                surfacesToReanalyze = _pendingInvalidations.ToList();
                _pendingInvalidations.Clear();
            }
            // Subsequent events use the short debounce again
            lock (_timerLock)
            {
                _transformPending = false;
            }
            PanelLogger.LogDebug($"SunStudyWatcher: OnTimerElapsed FIRING reanalysis for {surfacesToReanalyze.Count} surfaces, callback={(_onReanalyzeRequested != null ? "SET" : "NULL")}");
            try
            {
                // The callback runs on a thread-pool thread, outside both locks. Exceptions are
                // logged here so they never escape to the timer thread.
                _onReanalyzeRequested?.Invoke(surfacesToReanalyze);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SunStudyWatcher: reanalysis callback failed: {ex.Message}");
            }
        }
    }
}
