/*
 * Watches Rhino documents for object additions, deletions, replacements and attribute changes, and
 * tells the UI through a bridge that the scene changed. Bursts of events collapse into one message
 * sent 250 ms after the last event. A single instance is created by Initialize and read through
 * Instance, which throws until then. Enable attaches one handler to all four document events and
 * Disable detaches them and drops any pending timer; both return early while a
 * SelectionEventCoordinator is registered in the service locator.
 */
using System;
using System.Threading.Tasks;
using Rhino;
using Rhino.DocObjects;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Domain.Services;
using Normero.Core.Infrastructure.Services;

namespace Normero.Features.Semantic.Services
{
    public class SceneWatcherService
    {
        /// <summary>
        /// Assigned at most once, inside the lock taken by Initialize.
        /// </summary>
        private static SceneWatcherService _instance;
        private static readonly object _lock = new object();
        /// <summary>
        /// Serializes Enable and Disable so the four subscriptions are added or removed together
        /// and never twice.
        /// </summary>
        private readonly object _enableLock = new object();
        /// <summary>
        /// Guards replacement of _debounceTimer between event threads and Disable.
        /// </summary>
        private readonly object _timerLock = new object();

        private readonly IBridge _bridge;
        private bool _isEnabled;
        private System.Threading.Timer _debounceTimer;
        /// <summary>
        /// Example: events at 0, 100 and 200 ms restart the window each time, so one message goes
        /// out near 450 ms.
        /// </summary>
        private const int DEBOUNCE_MS = 250;

        public static SceneWatcherService Instance
        {
            get
            {
                if (_instance == null)
                {
                    throw new InvalidOperationException(
                        "SceneWatcherService must be initialized with a bridge first.");
                }
                return _instance;
            }
        }

        /// <summary>
        /// Double-checked locking: only the first call creates the instance, and later calls with a
        /// different bridge are ignored. A null bridge throws from the constructor.
        /// </summary>
        public static void Initialize(IBridge bridge)
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new SceneWatcherService(bridge);
                    }
                }
            }
        }

        private SceneWatcherService(IBridge bridge)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        }

        public void Enable()
        {
            // Adapter-Gating: SelectionEventCoordinator handles OCC subscription when active
            if (ServiceLocator.SelectionCoordinator != null)
            {
                PanelLogger.LogDebug("SceneWatcherService: [ENABLE] Skipped — SelectionEventCoordinator is active");
                return;
            }

            lock (_enableLock)
            {
                // Without this check, a second Enable would subscribe the handler again, and one
                // Disable would then leave a copy attached.
                if (_isEnabled)
                {
                    return;
                }

                try
                {
                    PanelLogger.LogInfo("SceneWatcherService: [ENABLE] Subscribing to document events (legacy path)");

                    RhinoDoc.AddRhinoObject += OnSceneChanged;
                    RhinoDoc.DeleteRhinoObject += OnSceneChanged;
                    RhinoDoc.ReplaceRhinoObject += OnSceneChanged;
                    RhinoDoc.ModifyObjectAttributes += OnSceneChanged;

                    // Set only after all four subscriptions succeed. If one of them throws, the
                    // earlier ones stay attached while the flag stays false.
                    _isEnabled = true;
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError("SceneWatcherService: [ENABLE] Error: " + ex.Message);
                }
            }
        }

        public void Disable()
        {
            // Adapter-Gating: SelectionEventCoordinator handles OCC unsubscription when active
            if (ServiceLocator.SelectionCoordinator != null)
            {
                PanelLogger.LogDebug("SceneWatcherService: [DISABLE] Skipped — SelectionEventCoordinator is active");
                return;
            }

            lock (_enableLock)
            {
                if (!_isEnabled)
                {
                    return;
                }

                try
                {
                    PanelLogger.LogInfo("SceneWatcherService: [DISABLE] Unsubscribing from document events");

                    RhinoDoc.AddRhinoObject -= OnSceneChanged;
                    RhinoDoc.DeleteRhinoObject -= OnSceneChanged;
                    RhinoDoc.ReplaceRhinoObject -= OnSceneChanged;
                    RhinoDoc.ModifyObjectAttributes -= OnSceneChanged;

                    lock (_timerLock)
                    {
                        // Disposing the timer cancels a notification that has not fired yet.
                        _debounceTimer?.Dispose();
                        _debounceTimer = null;
                    }

                    _isEnabled = false;
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError("SceneWatcherService: [DISABLE] Error: " + ex.Message);
                }
            }
        }

        private void OnSceneChanged(object sender, EventArgs e)
        {
            TriggerDebouncedNotification();
        }

        private void TriggerDebouncedNotification()
        {
            // Read without a lock, so this check is a quick exit for events arriving after
            // Disable.
            if (!_isEnabled)
            {
                return;
            }

            lock (_timerLock)
            {
                // Dropping the previous timer restarts the quiet period, so only the last event in
                // a burst leads to a send.
                _debounceTimer?.Dispose();
                // One-shot because the period is Infinite. The callback runs on a thread-pool
                // thread, and the timer object stays alive until the next event or Disable
                // replaces it.
                _debounceTimer = new System.Threading.Timer(
                    callback: async _ => await NotifyUIOfSceneChange(),
                    state: null,
                    dueTime: DEBOUNCE_MS,
                    period: System.Threading.Timeout.Infinite
                );
            }
        }

        private async System.Threading.Tasks.Task NotifyUIOfSceneChange()
        {
            try
            {
                PanelLogger.LogDebug("SceneWatcherService: Notifying UI of scene change");

                // The payload carries only the local time of sending, not which objects changed.
                await _bridge.SendMessageAsync(
                    "scene:changed",
                    new
                    {
                        timestamp = DateTime.Now
                    }
                );
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed here because the timer callback has no caller to
                // observe them.
                PanelLogger.LogError("SceneWatcherService: Error notifying UI: " + ex.Message);
            }
        }
    }
}
