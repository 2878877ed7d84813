/*
 * Watches the Rhino document for changes to a fixed set of object ids and asks for a new urban
 * temperature analysis after edits settle. Enable stores the ids and a callback and subscribes to
 * the static RhinoDoc add, delete, undelete, replace and before-transform events; Disable removes
 * those subscriptions and clears all state. Every matching event restarts one one-shot timer, so a
 * burst of edits produces a single callback after 400 ms of quiet, or 700 ms while a transform is
 * pending. _lock guards the singleton and the enable/disable state, and _timerLock guards the
 * timer and the transform flag.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Rhino;
using Rhino.DocObjects;
using Normero.Core.Infrastructure.Services;

namespace Normero.Features.Climate.Services
{
    public class UrbanTemperatureWatcherService
    {
        // ---------------------------------------------------------
        // SINGLETON
        // ---------------------------------------------------------
        private static UrbanTemperatureWatcherService _instance;
        private static readonly object _lock = new object();
        /// <summary>
        /// Double-checked locking creates exactly one instance. The same _lock also serialises
        /// Enable, Disable and the live-mode check in the timer callback.
        /// </summary>
        public static UrbanTemperatureWatcherService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new UrbanTemperatureWatcherService();
                        }
                    }
                }
                return _instance;
            }
        }
        // ---------------------------------------------------------

        private readonly HashSet<Guid> _monitored = new HashSet<Guid>();
        private readonly object _timerLock = new object();
        private System.Threading.Timer _debounceTimer;
        private const int DEBOUNCE_MS = 400;
        private const int TRANSFORM_DEBOUNCE_MS = 700; // Extra delay for drag-based transforms

        private bool _transformPending;

        private bool _isLiveMode;
        private Action _onReanalyzeRequested;

        private UrbanTemperatureWatcherService() { }

        public bool IsLiveMode => _isLiveMode;

        /// <summary>
        /// Calling Enable while already live first runs Disable, so handlers are never subscribed
        /// twice. The id sets replace, and do not add to, any earlier ones, and duplicate ids
        /// across the four groups collapse in the HashSet. The nested lock inside Disable is on the
        /// same monitor, which C# allows.
        /// </summary>
        public void Enable(
            IEnumerable<Guid> buildingIds,
            IEnumerable<Guid> groundIds,
            IEnumerable<Guid> vegetationIds,
            IEnumerable<Guid> analysisSurfaceIds,
            Action reanalyzeCallback)
        {
            lock (_lock)
            {
                if (_isLiveMode) Disable();

                _onReanalyzeRequested = reanalyzeCallback;

                _monitored.Clear();
                foreach (var id in buildingIds) _monitored.Add(id);
                foreach (var id in groundIds) _monitored.Add(id);
                foreach (var id in vegetationIds) _monitored.Add(id);
                foreach (var id in analysisSurfaceIds) _monitored.Add(id);

                // These are static events, so changes in any open document reach the handlers;
                // only the id check filters them.
                RhinoDoc.ReplaceRhinoObject  += OnObjectReplaced;
                RhinoDoc.DeleteRhinoObject   += OnObjectDeleted;
                RhinoDoc.AddRhinoObject      += OnObjectAdded;
                RhinoDoc.UndeleteRhinoObject += OnObjectUndeleted;
                RhinoDoc.BeforeTransformObjects += OnBeforeTransformObjects;

                _isLiveMode = true;
                PanelLogger.LogInfo($"UrbanTemperatureWatcherService: Enabled with {_monitored.Count} monitored objects");
            }
        }

        public void Disable()
        {
            lock (_lock)
            {
                if (!_isLiveMode) return;

                RhinoDoc.ReplaceRhinoObject  -= OnObjectReplaced;
                RhinoDoc.DeleteRhinoObject   -= OnObjectDeleted;
                RhinoDoc.AddRhinoObject      -= OnObjectAdded;
                RhinoDoc.UndeleteRhinoObject -= OnObjectUndeleted;
                RhinoDoc.BeforeTransformObjects -= OnBeforeTransformObjects;

                // A timer that is still pending is disposed here, and if it has not yet fired, no
                // reanalysis runs after disabling.
                lock (_timerLock)
                {
                    _debounceTimer?.Dispose();
                    _debounceTimer = null;
                    _transformPending = false;
                }

                _monitored.Clear();
                _onReanalyzeRequested = null;
                _isLiveMode = false;
                PanelLogger.LogInfo("UrbanTemperatureWatcherService: Disabled");
            }
        }

        // ---------------------------------------------------------
        // EVENT HANDLERS
        // ---------------------------------------------------------

        private void OnObjectReplaced(object sender, RhinoReplaceObjectEventArgs e)
        {
            if (!_isLiveMode) return;

            // Clear transform flag — this Replace came from a Grasshopper recompute,
            // not a direct drag. The geometry is already in its final position.
            lock (_timerLock) { _transformPending = false; }

            if (_monitored.Contains(e.NewRhinoObject.Id))
            {
                PanelLogger.LogDebug($"UrbanTemperatureWatcher: OnObjectReplaced {e.NewRhinoObject.Id.ToString().Substring(0,8)}");
                TriggerDebouncedReanalysis();
            }
        }

        private void OnObjectAdded(object sender, RhinoObjectEventArgs e)
        {
            if (!_isLiveMode) return;

            if (_monitored.Contains(e.TheObject.Id))
                TriggerDebouncedReanalysis();
        }

        /// <summary>
        /// An undelete is treated exactly like an add of the same id.
        /// </summary>
        private void OnObjectUndeleted(object sender, RhinoObjectEventArgs e)
        {
            OnObjectAdded(sender, e);
        }

        private void OnObjectDeleted(object sender, RhinoObjectEventArgs e)
        {
            if (!_isLiveMode) return;

            if (_monitored.Contains(e.TheObject.Id))
                TriggerDebouncedReanalysis();
        }

        private void OnBeforeTransformObjects(object sender, RhinoTransformObjectsEventArgs e)
        {
            if (!_isLiveMode || e.ObjectCount == 0) return;
            // Skip copy operations
            if (e.ObjectsWillBeCopied) return;

            // Check if any transformed object is one we monitor
            bool isMonitored = false;
            for (int i = 0; i < e.ObjectCount; i++)
            {
                var obj = e.Objects[i];
                if (obj != null && _monitored.Contains(obj.Id))
                {
                    isMonitored = true;
                    break;
                }
            }

            if (isMonitored)
            {
                // The flag is set before triggering so that this restart uses the longer transform
                // delay.
                lock (_timerLock) { _transformPending = true; }
                TriggerDebouncedReanalysis();
            }
        }

        // ---------------------------------------------------------
        // DEBOUNCE
        // ---------------------------------------------------------

        private void TriggerDebouncedReanalysis()
        {
            // Disposing the previous timer and creating a new one restarts the countdown.
            // Timeout.Infinite makes the timer fire once, so at most one callback comes from each
            // quiet period.
            lock (_timerLock)
            {
                _debounceTimer?.Dispose();

                int delay = _transformPending ? TRANSFORM_DEBOUNCE_MS : DEBOUNCE_MS;
                _debounceTimer = new System.Threading.Timer(
                    OnTimerElapsed,
                    null,
                    delay,
                    Timeout.Infinite
                );
            }
        }

        /// <summary>
        /// This runs on a thread-pool thread. Live mode is checked under _lock, but the callback
        /// itself runs outside both locks, so it can itself call Enable or Disable.
        /// </summary>
        private void OnTimerElapsed(object state)
        {
            lock (_lock)
            {
                if (!_isLiveMode) return;
            }

            // Clear transform flag before callback
            lock (_timerLock) { _transformPending = false; }

            // Exceptions from the callback are logged and swallowed so none escapes onto the timer
            // thread.
            try
            {
                _onReanalyzeRequested?.Invoke();
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"UrbanTemperatureWatcher: reanalysis callback failed: {ex.Message}");
            }
        }
    }
}
