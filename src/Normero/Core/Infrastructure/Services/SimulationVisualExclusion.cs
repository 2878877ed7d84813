namespace Normero.Core.Infrastructure.Services
{
    /// <summary>
    /// Global mutual-exclusion coordinator for persistent simulation visuals.
    /// Only one simulation system's visuals may be visible at a time. When a system
    /// activates (SHOW), its disable callback is fired on all other registered systems.
    /// </summary>
    public static class SimulationVisualExclusion
    {
        private static readonly object _lock = new();
        private static string? _activeId;
        /// <summary>
        /// Keyed by system id. Registering the same id again replaces its callback, so each id has
        /// at most one.
        /// </summary>
        private static readonly Dictionary<string, Action> _disableCallbacks = new();

        /// <summary>
        /// Register a simulation system with its disable callback.
        /// </summary>
        public static void Register(string systemId, Action disableCallback)
        {
            lock (_lock)
            {
                _disableCallbacks[systemId] = disableCallback;
            }
        }

        /// <summary>
        /// Called when a system activates persistent visuals (SHOW).
        /// Disables all other registered systems.
        /// </summary>
        public static void OnActivating(string systemId)
        {
            lock (_lock)
            {
                // Re-activating the system that is already active does nothing, so its peers are
                // not disabled again.
                if (_activeId == systemId) return;

                // Disable all other systems
                foreach (var kvp in _disableCallbacks)
                {
                    if (kvp.Key == systemId) continue;
                    // One failing callback is logged and the rest still run.
                    try
                    {
                        kvp.Value();
                    }
                    catch (Exception ex)
                    {
                        PanelLogger.LogError($"SimulationVisualExclusion: Error disabling '{kvp.Key}': {ex.Message}");
                    }
                }

                _activeId = systemId;
                PanelLogger.LogInfo($"SimulationVisualExclusion: '{systemId}' is now the active visualization");
            }
        }

        /// <summary>
        /// Called when a system deactivates persistent visuals (HIDE/CLEAR).
        /// </summary>
        public static void OnDeactivated(string systemId)
        {
            lock (_lock)
            {
                // Only the current owner can clear the slot. A late HIDE from a system that was
                // already displaced leaves the new active id in place.
                if (_activeId == systemId)
                    _activeId = null;
            }
        }
    }
}
