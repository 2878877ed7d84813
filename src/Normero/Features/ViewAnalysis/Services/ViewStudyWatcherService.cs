/*
 * Watches the active Rhino document for edits to tracked observer, target and obstacle objects,
 * and asks for a fresh view study once the edits settle. Enable stores each found object's
 * bounding box in one of three dictionaries keyed by id, then subscribes five document event
 * handlers; Disable unsubscribes them and clears that state. The replace, delete, undelete, add
 * and pre-transform handlers update stored boxes or add new ids, and each ends in
 * TriggerDebouncedReanalysis. That method restarts one one-shot timer, so a burst of events yields
 * a single callback, which runs on a thread-pool thread only if live mode is still on.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Threading;
using Normero.Features.Semantic.Services;
using Normero.Features.ViewAnalysis.Core;

using System.Linq;
using Normero.Core.Infrastructure.Services;

namespace Normero.Features.ViewAnalysis.Services
{
    /// <summary>
    /// There is one instance per process, reached through Instance; the constructor is private, so
    /// no other instance can be created.
    /// </summary>
    public class ViewStudyWatcherService
    {
        private static ViewStudyWatcherService _instance;
        /// <summary>
        /// This lock guards lazy creation of the instance and is also held when Enable, Disable,
        /// UpdateConfig, OnObjectAdded, HandleObjectChanged and OnTimerElapsed touch tracked state.
        /// </summary>
        private static readonly object _lock = new object();

        public static ViewStudyWatcherService Instance
        {
            get
            {
                // The first check skips the lock once the instance exists. The second check,
                // inside the lock, stops two threads that both saw null from each creating an
                // instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new ViewStudyWatcherService();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Holds the last known accurate box for each tracked observer id. BoundingBox.Empty marks
        /// an id whose object was deleted but is still tracked.
        /// </summary>
        private readonly Dictionary<Guid, BoundingBox> _monitoredObservers = new Dictionary<Guid, BoundingBox>();
        private readonly Dictionary<Guid, BoundingBox> _monitoredTargets = new Dictionary<Guid, BoundingBox>();
        /// <summary>
        /// Apart from the ids passed to Enable, any untracked object added while live lands here,
        /// whatever its group or layer.
        /// </summary>
        private readonly Dictionary<Guid, BoundingBox> _monitoredObstacles = new Dictionary<Guid, BoundingBox>();
        private ViewStudyConfig _currentConfig;
        /// <summary>
        /// At most one pending one-shot timer exists; it is replaced on every trigger under
        /// _timerLock.
        /// </summary>
        private Timer _debounceTimer;
        private readonly object _timerLock = new object();

        /// <summary>Debounce delay for geometry deletion/standard changes (ms).</summary>
        private const int DEBOUNCE_MS = 300;

        /// <summary>Longer debounce for transform operations (Move/Rotate/Scale).</summary>
        private const int TRANSFORM_DEBOUNCE_MS = 450;

        /// <summary>True when a pending debounce timer was scheduled by a transform operation.
        /// Used by <see cref="TriggerDebouncedReanalysis"/> to decide the delay.</summary>
        private bool _transformPending = false;

        // Layer/group names for filtering
        private HashSet<string> _observerGroupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> _targetGroupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> _obstacleGroupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private ViewStudyWatcherService() { }

        /// <summary>
        /// Set to true only at the end of Enable. Every handler checks it first, so events raised
        /// before subscription completes, or after Disable, do nothing.
        /// </summary>
        private bool _isLiveMode = false;
        private Action _onReanalyzeRequested;
        private Action _onGroupMembershipChanged;

        /// <summary>Whether live-mode geometry watching is active.</summary>
        public bool IsLiveMode => _isLiveMode;

        /// <summary>
        /// Enables live-mode geometry watching. Tracks object bounding box changes
        /// and object lifecycle, triggering a debounced re-analysis
        /// whenever the actual objects move, add, or disappear.
        /// </summary>
        public void Enable(List<Guid> observerIds, List<Guid> targetIds, List<Guid> obstacleIds,
            ViewStudyConfig config, Action reanalyzeCallback,
            IEnumerable<string> observerGroupNames = null, IEnumerable<string> targetGroupNames = null, IEnumerable<string> obstacleGroupNames = null,
            Action onGroupMembershipChanged = null)
        {
            // Disable below takes the same lock again on the same thread, which is allowed because
            // Monitor locks are reentrant.
            lock (_lock)
            {
                // Tearing down an earlier session first keeps handlers from being subscribed twice
                // and stops old tracked ids from merging into the new sets.
                if (_isLiveMode)
                {
                    Disable();
                }

                _currentConfig = config;
                _onReanalyzeRequested = reanalyzeCallback;
                _onGroupMembershipChanged = onGroupMembershipChanged;

                // Capture group names for group-based filtering
                _observerGroupNames = new HashSet<string>(
                    observerGroupNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                _targetGroupNames = new HashSet<string>(
                    targetGroupNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                _obstacleGroupNames = new HashSet<string>(
                    obstacleGroupNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);

                // With no active document, Enable returns after storing config, callbacks and
                // group names but before subscribing, so IsLiveMode stays false.
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null) return;

                // Ids with no matching object are skipped and never tracked. An id passed in
                // several lists is tracked in each of them.
                foreach (var id in observerIds)
                {
                    var obj = doc.Objects.FindId(id);
                    if (obj != null)
                        _monitoredObservers[id] = obj.Geometry.GetBoundingBox(true);
                }

                foreach (var id in targetIds)
                {
                    var obj = doc.Objects.FindId(id);
                    if (obj != null)
                        _monitoredTargets[id] = obj.Geometry.GetBoundingBox(true);
                }

                foreach (var id in obstacleIds)
                {
                    var obj = doc.Objects.FindId(id);
                    if (obj != null)
                        _monitoredObstacles[id] = obj.Geometry.GetBoundingBox(true);
                }

                // Subscribe to Rhino events — all handlers guard with _isLiveMode
                RhinoDoc.ReplaceRhinoObject += OnObjectReplaced;
                RhinoDoc.DeleteRhinoObject += OnObjectDeleted;
                RhinoDoc.AddRhinoObject += OnObjectAdded;
                RhinoDoc.UndeleteRhinoObject += OnObjectUndeleted;
                RhinoDoc.BeforeTransformObjects += OnBeforeTransformObjects;

                _isLiveMode = true;
                // The logged counts are the sizes of the input lists, not how many ids were found
                // and tracked.
                PanelLogger.LogInfo($"ViewStudyWatcherService: Enabled live mode for {observerIds.Count} observers, {targetIds.Count} targets, and {obstacleIds.Count} obstacles");
            }
        }

        /// <summary>
        /// Disables live-mode geometry watching and cleans up all subscriptions
        /// and timers.
        /// </summary>
        public void Disable()
        {
            lock (_lock)
            {
                // When not live this is a no-op, so Enable's own call only runs teardown for a
                // real earlier session.
                if (!_isLiveMode) return;

                RhinoDoc.ReplaceRhinoObject -= OnObjectReplaced;
                RhinoDoc.DeleteRhinoObject -= OnObjectDeleted;
                RhinoDoc.AddRhinoObject -= OnObjectAdded;
                RhinoDoc.UndeleteRhinoObject -= OnObjectUndeleted;
                RhinoDoc.BeforeTransformObjects -= OnBeforeTransformObjects;

                // The lock order is _lock then _timerLock; TriggerDebouncedReanalysis takes only
                // _timerLock.
                lock (_timerLock)
                {
                    // Disposing the timer cancels a scheduled reanalysis. A callback that has
                    // already started still checks _isLiveMode under _lock and returns once this
                    // method has finished.
                    _debounceTimer?.Dispose();
                    _debounceTimer = null;
                    _transformPending = false;
                }

                _monitoredObservers.Clear();
                _monitoredTargets.Clear();
                _monitoredObstacles.Clear();
                _observerGroupNames.Clear();
                _targetGroupNames.Clear();
                _obstacleGroupNames.Clear();
                _onReanalyzeRequested = null;
                _onGroupMembershipChanged = null;
                _isLiveMode = false;
                PanelLogger.LogInfo("ViewStudyWatcherService: Disabled live mode");
            }
        }

        /// <summary>
        /// Updates the config used for re-analysis without restarting watchers.
        /// </summary>
        public void UpdateConfig(ViewStudyConfig config)
        {
            // Only the stored config changes; tracked sets, subscriptions and any pending timer
            // are left as they are.
            lock (_lock)
            {
                _currentConfig = config;
            }
        }

        private void OnObjectReplaced(object sender, RhinoReplaceObjectEventArgs e)
        {
            if (!_isLiveMode)
            {
                // The first 8 characters of the id string are logged as a short tag.
                PanelLogger.LogDebug($"ViewStudyWatcher: OnObjectReplaced SKIPPED (not live mode) id={e.NewRhinoObject.Id.ToString().Substring(0, 8)}");
                return;
            }

            // Clearing the flag makes the timer restarted here use DEBOUNCE_MS. For example, if a
            // move raises BeforeTransformObjects (450 ms) followed by replace events, the last
            // restart uses 300 ms.
            lock (_timerLock) { _transformPending = false; }
            PanelLogger.LogDebug($"ViewStudyWatcher: OnObjectReplaced id={e.NewRhinoObject.Id.ToString().Substring(0, 8)}");

            // On a group transition the owner is notified and a reanalysis is scheduled, but the
            // stored box is not updated in this branch.
            if (CheckGroupMembershipTransition(e.NewRhinoObject.Id, e.OldRhinoObject))
            {
                _onGroupMembershipChanged?.Invoke();
                TriggerDebouncedReanalysis();
                return;
            }

            // In the ordinary case the new geometry's box overwrites the stored one if the id is
            // tracked.
            HandleObjectChanged(e.NewRhinoObject.Id, e.NewRhinoObject.Geometry.GetBoundingBox(true));
        }

        private bool CheckGroupMembershipTransition(Guid newId, Rhino.DocObjects.RhinoObject oldObj)
        {
            // With no group names configured, every replacement goes straight to the box update.
            if (_observerGroupNames.Count == 0 && _targetGroupNames.Count == 0 && _obstacleGroupNames.Count == 0)
                return false;

            // The new object's groups come from GroupResolver, while the old object's groups are
            // read directly from its "mirono:group" user string. Both must describe membership the
            // same way for the comparison to be meaningful.
            var newGroups = Semantic.Services.GroupResolver.GetGroupNamesForObject(newId, null);
            // A missing old object counts as belonging to no group.
            var oldGroups = oldObj != null ? ExtractGroupNames(oldObj) : new List<string>();

            // For example, an object that was in a watched group but no longer is gives true and
            // false, which is a transition. A tracked object in a watched group both before and
            // after gives no transition.
            bool newMatched = AnyMatch(newGroups);
            bool oldMatched = AnyMatch(oldGroups);

            bool isTracked = _monitoredObservers.ContainsKey(newId) || _monitoredTargets.ContainsKey(newId) || _monitoredObstacles.ContainsKey(newId);

            if (newMatched != oldMatched) return true;
            // An object newly in a watched group but not yet tracked also counts, so the owner can
            // pick it up.
            if (newMatched && !isTracked) return true;

            return false;
        }

        /// <summary>
        /// Returns true if any name is in any of the three sets; the sets compare
        /// case-insensitively. An empty list gives false.
        /// </summary>
        private bool AnyMatch(List<string> names)
        {
            foreach (var n in names)
            {
                if (_observerGroupNames.Contains(n)) return true;
                if (_targetGroupNames.Contains(n)) return true;
                if (_obstacleGroupNames.Contains(n)) return true;
            }
            return false;
        }

        /// <summary>
        /// Splits the user string on commas, trims each part and drops empty parts, so " A, ,B"
        /// gives A and B. A null object, attributes or value gives an empty list.
        /// </summary>
        private static List<string> ExtractGroupNames(Rhino.DocObjects.RhinoObject obj)
        {
            var names = new List<string>();
            var runtimeValue = obj?.Attributes?.GetUserString("mirono:group");
            if (string.IsNullOrWhiteSpace(runtimeValue)) return names;
            foreach (var raw in runtimeValue.Split(','))
            {
                var trimmed = raw.Trim();
                if (trimmed.Length > 0) names.Add(trimmed);
            }
            return names;
        }

        private void OnObjectAdded(object sender, RhinoObjectEventArgs e)
        {
            if (!_isLiveMode) return;

            // Already-tracked ids are ignored, so a tracked object is not added a second time.
            var objId = e.TheObject.Id;
            // Already-tracked ids are left alone, so an undeleted tracked object that falls
            // through here is not reclassified.
            if (_monitoredObservers.ContainsKey(objId) || _monitoredTargets.ContainsKey(objId) || _monitoredObstacles.ContainsKey(objId))
                return;

            // Objects without geometry or with an invalid box are ignored and trigger nothing.
            var geom = e.TheObject.Geometry;
            if (geom == null) return;

            var box = geom.GetBoundingBox(true);
            if (!box.IsValid) return;

            lock (_lock)
            {
                _monitoredObstacles[objId] = box;
            }
            TriggerDebouncedReanalysis();
        }

        private void OnObjectUndeleted(object sender, RhinoObjectEventArgs e)
        {
            var undeletedId = e.TheObject.Id;
            // Null geometry on a tracked undeleted object stores BoundingBox.Empty.
            if (_isLiveMode && (_monitoredObservers.ContainsKey(undeletedId) || _monitoredTargets.ContainsKey(undeletedId) || _monitoredObstacles.ContainsKey(undeletedId)))
            {
                // A tracked id coming back gets its stored box restored and a reanalysis.
                HandleObjectChanged(undeletedId, e.TheObject.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty);
                return;
            }
            // An untracked undeleted object is handled like a new one and, if it has a valid box,
            // becomes an obstacle; OnObjectAdded makes its own live-mode check.
            OnObjectAdded(sender, e);
        }

        private void OnObjectDeleted(object sender, RhinoObjectEventArgs e)
        {
            if (!_isLiveMode) return;
            // The deleted id stays tracked with BoundingBox.Empty, so OnObjectUndeleted restores its
            // box if it is later undeleted under the same id.
            HandleObjectChanged(e.TheObject.Id, BoundingBox.Empty);
        }

        private void OnBeforeTransformObjects(object sender, RhinoTransformObjectsEventArgs e)
        {
            if (!_isLiveMode || e.ObjectCount == 0) return;
            // Copy transforms leave the originals in place, so nothing is scheduled here; any
            // copies that reach AddRhinoObject go through OnObjectAdded.
            if (e.ObjectsWillBeCopied) return;

            // Check if any of the transforming objects are in our tracked sets
            bool isRelevant = false;
            // The scan stops at the first tracked object and skips null entries.
            for (int i = 0; i < e.ObjectCount; i++)
            {
                var obj = e.Objects[i];
                if (obj != null)
                {
                    var id = obj.Id;
                    if (_monitoredObservers.ContainsKey(id) || _monitoredTargets.ContainsKey(id) || _monitoredObstacles.ContainsKey(id))
                    {
                        isRelevant = true;
                        break;
                    }
                }
            }

            if (isRelevant)
            {
                // The flag is set before triggering, so this restart uses TRANSFORM_DEBOUNCE_MS.
                // Transforms that touch only untracked objects schedule nothing.
                lock (_timerLock) { _transformPending = true; }
                TriggerDebouncedReanalysis();
            }
        }

        private void HandleObjectChanged(Guid objectId, BoundingBox newBox)
        {
            // Untracked ids return before the lock is taken. An id held in several dictionaries
            // gets the new box in each one.
            if (!_monitoredObservers.ContainsKey(objectId) && !_monitoredTargets.ContainsKey(objectId) && !_monitoredObstacles.ContainsKey(objectId))
            {
                PanelLogger.LogDebug($"ViewStudyWatcher: HandleObjectChanged SKIPPED (not relevant) id={objectId.ToString().Substring(0, 8)} observers={_monitoredObservers.Count} targets={_monitoredTargets.Count} obstacles={_monitoredObstacles.Count}");
                return;
            }

            lock (_lock)
            {
                if (_monitoredObservers.ContainsKey(objectId)) _monitoredObservers[objectId] = newBox;
                if (_monitoredTargets.ContainsKey(objectId)) _monitoredTargets[objectId] = newBox;
                if (_monitoredObstacles.ContainsKey(objectId)) _monitoredObstacles[objectId] = newBox;
            }

            TriggerDebouncedReanalysis();
        }

        private void TriggerDebouncedReanalysis()
        {
            lock (_timerLock)
            {
                // Disposing the previous timer means only the latest schedule can fire. For
                // example, events at 0, 100 and 200 ms with a 300 ms delay give one callback at
                // about 500 ms.
                _debounceTimer?.Dispose();

                // Transform operations (Move/Rotate/Scale) use a longer debounce
                // than deletion/standard changes.
                var delay = _transformPending ? TRANSFORM_DEBOUNCE_MS : DEBOUNCE_MS;
                // A period of Timeout.Infinite makes this a one-shot timer.
                _debounceTimer = new Timer(OnTimerElapsed, null, delay, Timeout.Infinite);
            }
        }

        private void OnTimerElapsed(object state)
        {
            // Live mode is checked under _lock so the callback does not run after Disable has
            // completed.
            lock (_lock) {
                if (!_isLiveMode) {
                    PanelLogger.LogDebug("ViewStudyWatcher: OnTimerElapsed SKIPPED (not live mode)");
                    return;
                }
            }

            // Resetting the flag makes the next chain of events start with the short delay unless
            // another transform sets it.
            lock (_timerLock) { _transformPending = false; }
            PanelLogger.LogDebug("ViewStudyWatcher: OnTimerElapsed FIRING reanalysis, callback=" + (_onReanalyzeRequested != null ? "SET" : "NULL"));

            try
            {
                // An exception escaping a thread-pool timer callback would end the process, so
                // failures are logged instead.
                _onReanalyzeRequested?.Invoke();
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("ViewStudyWatcher: reanalysis callback failed: " + ex.Message);
            }
        }
    }
}
