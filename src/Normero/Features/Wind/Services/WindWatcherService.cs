using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Normero.Core.Infrastructure.Services;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Normero.Features.Wind.Services
{
    /// <summary>
    /// Watches Rhino document events for building geometry changes (Add, Delete, Undelete, Replace, BeforeTransform)
    /// and triggers debounced wind reanalysis when monitored building geometry changes.
    /// </summary>
    public class WindWatcherService
    {
        /// <summary>
        /// This one lock guards both singleton creation and all instance state, so handlers, Enable
        /// and Disable are serialized together.
        /// </summary>
        private static readonly object _lock = new();
        private static WindWatcherService? _instance;

        public static WindWatcherService Instance
        {
            get
            {
                // Double-checked creation: the lock is taken only on first access.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        _instance ??= new WindWatcherService();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Maps each watched object ID to its last known bounding box. The boxes are refreshed but
        /// never compared, so any event on a monitored ID triggers reanalysis.
        /// </summary>
        private readonly Dictionary<Guid, BoundingBox> _monitoredBuildings = new();
        private readonly HashSet<Guid> _removedBuildings = new();
        private Timer? _debounceTimer;
        private readonly object _timerLock = new();

        private const int DEBOUNCE_MS = 500;
        private const int TRANSFORM_DEBOUNCE_MS = 800;
        /// <summary>
        /// Set by a pre-transform event so the longer 800 ms delay is used while a move or rotate
        /// is still finishing; a replace of a monitored object resets it.
        /// </summary>
        private bool _transformPending;

        private bool _isLiveMode;
        private Action? _onReanalyzeRequested;
        private Action? _onGroupMembershipChanged;

        /// <summary>
        /// Group names to monitor. When set, watcher also reacts to objects that
        /// JOIN or LEAVE a group with one of these names — not just in-place geometry
        /// changes on canvas-monitored IDs. Covers the case where a user tags objects
        /// with a study group AFTER the canvas was already created (the monitored
        /// list would otherwise be stale).
        /// </summary>
        private HashSet<string> _buildingGroupNames = new(StringComparer.OrdinalIgnoreCase);

        public bool IsLiveMode => _isLiveMode;

        private WindWatcherService() { }

        /// <summary>
        /// Enable live monitoring for wind. Reacts to:
        ///   - Geometry changes on canvas-monitored building IDs (existing behavior).
        ///   - Membership transitions: objects added to / removed from a mirono group
        ///     whose name is in <paramref name="buildingGroupNames"/>.
        ///
        /// On any transition, <paramref name="onGroupMembershipChanged"/> is fired so
        /// the caller can re-run group resolution and update the selection — the plain
        /// <paramref name="reanalyzeCallback"/> alone won't pick up new members since
        /// the monitored ID list is captured at enable time.
        /// </summary>
        public void Enable(
            List<Guid> buildingIds,
            Action reanalyzeCallback,
            IEnumerable<string>? buildingGroupNames = null,
            Action? onGroupMembershipChanged = null)
        {
            lock (_lock)
            {
                // Re-enabling resets all state and event subscriptions, which prevents handlers
                // from being attached twice.
                if (_isLiveMode) Disable();

                _onReanalyzeRequested = reanalyzeCallback;
                _onGroupMembershipChanged = onGroupMembershipChanged;
                _buildingGroupNames = new HashSet<string>(
                    buildingGroupNames ?? Enumerable.Empty<string>(),
                    StringComparer.OrdinalIgnoreCase);

                // Snapshot initial bounding boxes
                var doc = RhinoDoc.ActiveDoc;
                // With no active document the callbacks and group names are kept, but nothing is
                // subscribed and live mode stays off.
                if (doc == null) return;

                foreach (var id in buildingIds)
                {
                    var obj = doc.Objects.FindId(id);
                    if (obj != null)
                    {
                        // Object IDs that are not found are silently skipped, so the monitored set
                        // can be smaller than buildingIds.
                        _monitoredBuildings[id] = obj.Geometry.GetBoundingBox(true);
                    }
                }

                // Subscribe to document events
                // Note: ReplaceRhinoObject replaces in-place (same ID), so geometry
                // changes (e.g. grip-drag) are caught by this handler.
                // BeforeTransformObjects catches standard move/rotate commands.
                RhinoDoc.ReplaceRhinoObject += OnObjectReplaced;
                RhinoDoc.DeleteRhinoObject += OnObjectDeleted;
                RhinoDoc.AddRhinoObject += OnObjectAdded;
                RhinoDoc.UndeleteRhinoObject += OnObjectUndeleted;
                RhinoDoc.BeforeTransformObjects += OnBeforeTransformObjects;

                _isLiveMode = true;
                PanelLogger.LogInfo($"WindWatcherService: Enabled live mode for {buildingIds.Count} buildings");
            }
        }

        /// <summary>
        /// Disable live monitoring and unsubscribe from document events.
        /// </summary>
        public void Disable()
        {
            lock (_lock)
            {
                if (!_isLiveMode) return;

                RhinoDoc.ReplaceRhinoObject -= OnObjectReplaced;
                RhinoDoc.DeleteRhinoObject -= OnObjectDeleted;
                RhinoDoc.AddRhinoObject -= OnObjectAdded;
                RhinoDoc.UndeleteRhinoObject -= OnObjectUndeleted;
                RhinoDoc.BeforeTransformObjects -= OnBeforeTransformObjects;

                // Disposing the pending timer stops a reanalysis queued just before disable;
                // OnTimerElapsed also checks live mode in case the timer already fired.
                lock (_timerLock)
                {
                    _debounceTimer?.Dispose();
                    _debounceTimer = null;
                }

                _monitoredBuildings.Clear();
                _removedBuildings.Clear();
                _buildingGroupNames.Clear();
                _isLiveMode = false;
                _onReanalyzeRequested = null;
                _onGroupMembershipChanged = null;

                PanelLogger.LogInfo("WindWatcherService: Disabled live mode");
            }
        }

        /// <summary>
        /// Update the monitored building IDs (e.g. after re-running analysis tool)
        /// without unsubscribing from events.
        /// </summary>
        public void UpdateBuildingIds(List<Guid> buildingIds)
        {
            lock (_lock)
            {
                // An ID list that is entirely stale leaves nothing monitored while events stay
                // subscribed.
                _monitoredBuildings.Clear();
                _removedBuildings.Clear();
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null) return;

                foreach (var id in buildingIds)
                {
                    var obj = doc.Objects.FindId(id);
                    if (obj != null)
                    {
                        _monitoredBuildings[id] = obj.Geometry.GetBoundingBox(true);
                    }
                }
            }
        }

        // ── Document Event Handlers ──────────────────────────────

        private void OnObjectReplaced(object? sender, RhinoReplaceObjectEventArgs e)
        {
            Action? groupChangeCallback = null;

            lock (_lock)
            {
                if (!_isLiveMode) return;

                // Rhino keeps the ID on replace, so the new object's ID also identifies the old
                // one.
                var newId = e.NewRhinoObject.Id;

                // Detect membership transitions first so we can escalate to a
                // selection update even when the geometry didn't move.
                if (CheckGroupMembershipTransition(newId, e.OldRhinoObject))
                {
                    // A membership transition takes precedence: the selection callback runs and
                    // the plain geometry reanalysis is skipped for this event.
                    groupChangeCallback = _onGroupMembershipChanged;
                }
                else if (_monitoredBuildings.ContainsKey(newId))
                {
                    _monitoredBuildings[newId] = e.NewRhinoObject.Geometry.GetBoundingBox(true);
                    _transformPending = false; // Geometry replace detected, no need for pending transform
                    TriggerDebouncedReanalysis();
                }
            }

            // Fire the group-change callback outside the lock so handlers can call
            // back into the watcher (e.g. UpdateBuildingIds) without deadlocking.
            if (groupChangeCallback != null)
            {
                try { groupChangeCallback(); }
                catch (Exception ex)
                {
                    PanelLogger.LogError("WindWatcherService: group-change callback failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// True when the object crossed a watched-group boundary (joined or left)
        /// or is a watched group member that isn't currently being monitored.
        /// </summary>
        private bool CheckGroupMembershipTransition(Guid newId, RhinoObject? oldObj)
        {
            // With no watched group names, membership tracking is off and only monitored IDs
            // react.
            if (_buildingGroupNames.Count == 0) return false;

            var newGroups = Normero.Features.Semantic.Services.GroupResolver.GetGroupNamesForObject(newId);
            // Old names are read from the replaced object's own "mirono:group" user string, while
            // new names come from GroupResolver for the current ID.
            var oldGroups = oldObj != null ? ExtractGroupNames(oldObj) : new List<string>();

            bool isNowInWatchedGroup = newGroups.Any(n => _buildingGroupNames.Contains(n));
            bool wasInWatchedGroup = oldGroups.Any(n => _buildingGroupNames.Contains(n));
            bool isCurrentlyMonitored = _monitoredBuildings.ContainsKey(newId);

            if (isNowInWatchedGroup != wasInWatchedGroup) return true;
            // Also catches members already in a watched group before enable that were never added
            // to the monitored set.
            if (isNowInWatchedGroup && !isCurrentlyMonitored) return true;

            return false;
        }

        private static List<string> ExtractGroupNames(RhinoObject? obj)
        {
            var result = new List<string>();
            var raw = obj?.Attributes?.GetUserString("mirono:group");
            if (string.IsNullOrWhiteSpace(raw)) return result;
            // The value is a comma-separated list; blank entries are dropped, e.g. "A, ,B" gives
            // [A, B].
            foreach (var tok in raw.Split(','))
            {
                var name = tok.Trim();
                if (name.Length > 0) result.Add(name);
            }
            return result;
        }

        private void OnObjectDeleted(object? sender, RhinoObjectEventArgs e)
        {
            lock (_lock)
            {
                if (!_isLiveMode) return;
                // Once removed, the ID is remembered so a later add or undelete of the same
                // object restores monitoring and triggers reanalysis.
                if (!_monitoredBuildings.ContainsKey(e.ObjectId)) return;

                _monitoredBuildings.Remove(e.ObjectId);
                _removedBuildings.Add(e.ObjectId);
                TriggerDebouncedReanalysis();
            }
        }

        private void OnObjectAdded(object? sender, RhinoObjectEventArgs e)
        {
            lock (_lock)
            {
                if (!_isLiveMode) return;

                // Only re-adds of already monitored IDs react; new objects are picked up only
                // through group membership on replace.
                if (_monitoredBuildings.ContainsKey(e.ObjectId) || _removedBuildings.Remove(e.ObjectId))
                {
                    _monitoredBuildings[e.ObjectId] = e.TheObject.Geometry.GetBoundingBox(true);
                    TriggerDebouncedReanalysis();
                }
            }
        }

        private void OnObjectUndeleted(object? sender, RhinoObjectEventArgs e)
        {
            lock (_lock)
            {
                if (!_isLiveMode) return;

                if (_monitoredBuildings.ContainsKey(e.ObjectId) || _removedBuildings.Remove(e.ObjectId))
                {
                    _monitoredBuildings[e.ObjectId] = e.TheObject.Geometry.GetBoundingBox(true);
                    TriggerDebouncedReanalysis();
                }
            }
        }

        private void OnBeforeTransformObjects(object? sender, RhinoTransformObjectsEventArgs e)
        {
            lock (_lock)
            {
                if (!_isLiveMode) return;

                // One monitored object in the transformed set is enough to schedule reanalysis.
                bool involvesMonitored = e.Objects.Any(obj => _monitoredBuildings.ContainsKey(obj.Id));
                if (involvesMonitored)
                {
                    _transformPending = true;
                    TriggerDebouncedReanalysis();
                }
            }
        }

        // ── Debounce Logic ───────────────────────────────────────

        private void TriggerDebouncedReanalysis()
        {
            // Every trigger replaces the pending timer, so a burst of events leads to one callback
            // after the last event plus the delay.
            int debounce = _transformPending ? TRANSFORM_DEBOUNCE_MS : DEBOUNCE_MS;
            lock (_timerLock)
            {
                _debounceTimer?.Dispose();
                // Fires once on a thread-pool thread, not the UI thread; the callback must marshal
                // any document work itself.
                _debounceTimer = new Timer(OnTimerElapsed, null, debounce, Timeout.Infinite);
            }
        }

        private void OnTimerElapsed(object? state)
        {
            Action? callback;
            lock (_lock)
            {
                if (!_isLiveMode) return;
                // The callback is copied under the lock and invoked outside it, so it can call
                // Enable, Disable or UpdateBuildingIds without deadlocking.
                callback = _onReanalyzeRequested;
            }

            try
            {
                callback?.Invoke();
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"WindWatcherService: Reanalysis callback failed: {ex.Message}");
            }
        }
    }
}
