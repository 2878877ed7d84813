/*
 * Switches two services on and off as a pair: the SelectionEventCoordinator singleton is called
 * directly, and PresetIndexService is called through the reflective EnableService and
 * DisableService helpers. _coordinatorEnabled and _presetIndexEnabled record which calls
 * succeeded, and they are read and written only under _lock. _isTransitioning stops EnableAll and
 * DisableAll from starting while either one is running. Each public call logs its steps and sends
 * a telemetry event with its outcome. Exceptions are caught, logged and reported as "Fail" instead
 * of reaching the caller.
 */
using Normero.Core.Domain.Interfaces;
using Normero.Features.Semantic.Services;

namespace Normero.Core.Infrastructure.Services
{
    public class ServiceCoordinator : IServiceCoordinator
    {
        /// <summary>
        /// Guards only reads and writes of the two enabled flags; the services' own Enable and
        /// Disable calls run outside it.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Set only after the selection coordinator's Enable or Disable has returned without
        /// throwing.
        /// </summary>
        private bool _coordinatorEnabled;
        /// <summary>
        /// Passed by ref into EnableService and DisableService, which flip it only after the
        /// reflective call returns.
        /// </summary>
        private bool _presetIndexEnabled;
        /// <summary>
        /// Volatile so a check on another thread sees the latest value; it is set at the start of
        /// each transition and cleared in its finally block.
        /// </summary>
        private volatile bool _isTransitioning;

        /// <summary>
        /// Reflects only the selection coordinator flag, so this stays true even if the preset
        /// index service failed to enable.
        /// </summary>
        public bool AreServicesEnabled
        {
            get
            {
                lock (_lock)
                {
                    return _coordinatorEnabled;
                }
            }
        }

        public void EnableAll()
        {
            // While another transition runs, one retry is scheduled after 100 ms; if a transition
            // is still running at that point, the request is dropped without a further log.
            if (_isTransitioning)
            {
                PanelLogger.LogWarn("ServiceCoordinator: State transition in progress, deferring EnableAll");
                // The continuation runs on the thread pool, so the retried EnableAll does not run
                // on the caller's thread.
                Task.Delay(100).ContinueWith(_ =>
                {
                    if (!_isTransitioning)
                        EnableAll();
                });
                return;
            }

            _isTransitioning = true;
            try
            {
                PanelLogger.LogInfo("ServiceCoordinator: Enabling all services");

                lock (_lock)
                {
                    // Returns early only when both flags are set; with just one set, the code
                    // below still runs, and EnableService skips the preset index if its flag is
                    // already true.
                    if (_coordinatorEnabled && _presetIndexEnabled)
                    {
                        PanelLogger.LogDebug("ServiceCoordinator: All services already enabled");
                        TelemetryService.Instance.TrackEvent("Service.EnableAll", new Dictionary<string, object?>
                        {
                            ["servicesToggled"] = "none"
                        }, feature: "Plugin", operation: "EnableAll", result: "Success");
                        return;
                    }
                }

                // A null instance leaves _coordinatorEnabled false, and the method still goes on
                // to the preset index.
                var selectionEventCoordinator = SelectionEventCoordinator.Instance;
                if (selectionEventCoordinator != null)
                {
                    selectionEventCoordinator.Enable();
                    lock (_lock)
                    {
                        _coordinatorEnabled = true;
                    }
                    PanelLogger.LogInfo("ServiceCoordinator: SelectionEventCoordinator enabled");
                }
                else
                {
                    PanelLogger.LogError("ServiceCoordinator: SelectionEventCoordinator.Instance is null - not initialized");
                }

                EnableService<PresetIndexService>(() => PresetIndexService.Instance, ref _presetIndexEnabled, "Preset index");

                // servicesToggled lists every flag that is true after the attempt: both enabled
                // gives "Coordinator,PresetIndex", and a null coordinator instance gives
                // "PresetIndex". Failures inside EnableService are caught there, so the result is
                // still "Success".
                lock (_lock)
                {
                    var toggledServices = new List<string>();
                    if (_coordinatorEnabled) toggledServices.Add("Coordinator");
                    if (_presetIndexEnabled) toggledServices.Add("PresetIndex");

                    TelemetryService.Instance.TrackEvent("Service.EnableAll", new Dictionary<string, object?>
                    {
                        ["servicesToggled"] = string.Join(",", toggledServices)
                    }, feature: "Plugin", operation: "EnableAll", result: "Success");

                    PanelLogger.LogInfo($"ServiceCoordinator: EnableAll complete - Coordinator={_coordinatorEnabled}, PresetIndex={_presetIndexEnabled}");
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"ServiceCoordinator: Error in EnableAll: {ex.Message}");
                TelemetryService.Instance.TrackEvent("Service.EnableAll", new Dictionary<string, object?>
                {
                    ["error"] = ex.Message
                }, feature: "Plugin", operation: "EnableAll", result: "Fail");
            }
            finally
            {
                // Runs on every path, including the early return taken when everything is already
                // enabled.
                _isTransitioning = false;
            }
        }

        public void DisableAll()
        {
            // Unlike EnableAll, no retry is scheduled, so a DisableAll that collides with a
            // transition is simply skipped.
            if (_isTransitioning)
            {
                PanelLogger.LogWarn("ServiceCoordinator: State transition in progress, skipping DisableAll");
                return;
            }

            _isTransitioning = true;
            try
            {
                PanelLogger.LogInfo("ServiceCoordinator: Disabling all services");

                lock (_lock)
                {
                    // Returns early only when both flags are already false.
                    if (!_coordinatorEnabled && !_presetIndexEnabled)
                    {
                        PanelLogger.LogDebug("ServiceCoordinator: All services already disabled");
                        TelemetryService.Instance.TrackEvent("Service.DisableAll", new Dictionary<string, object?>
                        {
                            ["servicesToggled"] = "none"
                        }, feature: "Plugin", operation: "DisableAll", result: "Success");
                        return;
                    }
                }

                var selectionEventCoordinator = SelectionEventCoordinator.Instance;
                // A null instance here is skipped without logging and leaves _coordinatorEnabled
                // unchanged.
                if (selectionEventCoordinator != null)
                {
                    selectionEventCoordinator.Disable();
                    lock (_lock)
                    {
                        _coordinatorEnabled = false;
                    }
                    PanelLogger.LogInfo("ServiceCoordinator: SelectionEventCoordinator disabled");
                }

                DisableService<PresetIndexService>(() => PresetIndexService.Instance, ref _presetIndexEnabled, "Preset index");

                lock (_lock)
                {
                    // servicesToggled is a fixed string here, whatever actually changed.
                    TelemetryService.Instance.TrackEvent("Service.DisableAll", new Dictionary<string, object?>
                    {
                        ["servicesToggled"] = "Coordinator,PresetIndex"
                    }, feature: "Plugin", operation: "DisableAll", result: "Success");
                    PanelLogger.LogInfo($"ServiceCoordinator: DisableAll complete - Coordinator={_coordinatorEnabled}, PresetIndex={_presetIndexEnabled}");
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"ServiceCoordinator: Error in DisableAll: {ex.Message}");
                TelemetryService.Instance.TrackEvent("Service.DisableAll", new Dictionary<string, object?>
                {
                    ["error"] = ex.Message
                }, feature: "Plugin", operation: "DisableAll", result: "Fail");
            }
            finally
            {
                _isTransitioning = false;
            }
        }

        /// <summary>
        /// Finds a public method named "Enable" on the runtime type by reflection, so any class
        /// with a parameterless Enable works and T only constrains the getter. The flag is set
        /// after Invoke returns. If the service is null or has no such method, the error is logged
        /// and the flag is left as it was. An exception thrown by the service reaches the catch
        /// below and is not passed to EnableAll.
        /// </summary>
        private void EnableService<T>(Func<T?> getService, ref bool enabledFlag, string serviceName) where T : class
        {
            try
            {
                lock (_lock)
                {
                    if (enabledFlag)
                    {
                        PanelLogger.LogDebug($"ServiceCoordinator: {serviceName} service already enabled");
                        return;
                    }
                }

                var service = getService();
                if (service != null)
                {
                    var enableMethod = service.GetType().GetMethod("Enable");
                    if (enableMethod != null)
                    {
                        enableMethod.Invoke(service, null);
                        lock (_lock)
                        {
                            enabledFlag = true;
                        }
                        PanelLogger.LogInfo($"ServiceCoordinator: {serviceName} service enabled");
                    }
                    else
                    {
                        PanelLogger.LogError($"ServiceCoordinator: {serviceName} service does not have Enable() method");
                    }
                }
                else
                {
                    PanelLogger.LogError($"ServiceCoordinator: {serviceName} service instance is null");
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"ServiceCoordinator: Failed to enable {serviceName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Mirrors EnableService with a method named "Disable"; a null instance is logged as a
        /// warning here, not as an error.
        /// </summary>
        private void DisableService<T>(Func<T?> getService, ref bool enabledFlag, string serviceName) where T : class
        {
            try
            {
                lock (_lock)
                {
                    if (!enabledFlag)
                    {
                        PanelLogger.LogDebug($"ServiceCoordinator: {serviceName} service already disabled");
                        return;
                    }
                }

                var service = getService();
                if (service != null)
                {
                    var disableMethod = service.GetType().GetMethod("Disable");
                    if (disableMethod != null)
                    {
                        disableMethod.Invoke(service, null);
                        lock (_lock)
                        {
                            enabledFlag = false;
                        }
                        PanelLogger.LogInfo($"ServiceCoordinator: {serviceName} service disabled");
                    }
                    else
                    {
                        PanelLogger.LogError($"ServiceCoordinator: {serviceName} service does not have Disable() method");
                    }
                }
                else
                {
                    PanelLogger.LogWarn($"ServiceCoordinator: {serviceName} service instance is null");
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"ServiceCoordinator: Failed to disable {serviceName}: {ex.Message}");
            }
        }
    }
}
