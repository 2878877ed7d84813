/*
 * Rhino plugin entry point, loaded at startup. OnLoad installs crash and observability hooks,
 * assigns service singletons to the locators, queues some tasks for the first Idle event, enables
 * the visualization providers, and then registers the panel. Success is returned only if the panel
 * registration works; any exception ends the load with a dialog error. OnShutdown runs in roughly
 * the reverse order, flushes telemetry and audit data, and disposes the panel icon that OnLoad
 * stored in _panelIcon. The static Instance points to the single object Rhino constructs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Reflection;
using Normero.Core.Infrastructure.Diagnostics;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using Normero.Core.Observability;
using Normero.Core.Infrastructure;
using Normero.Core.Infrastructure.Services;
using Normero.Core.Infrastructure.Observability;
using Normero.Core.Distribution;
using Normero.Features.Semantic.Services;

namespace Normero.Core.Plugin;

/// <summary>
/// Main plugin class for NormeRo.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class NormeRoPlugIn : PlugIn
{
    public NormeRoPlugIn()
    {
        // Instance is set as soon as Rhino builds the plugin, before OnLoad runs.
        Instance = this;
    }

    /// <summary>
    /// The null! initializer means reading Instance before the constructor runs gives null, despite
    /// the non-nullable type.
    /// </summary>
    public static NormeRoPlugIn Instance { get; private set; } = null!;

    /// <summary>
    /// AtStartup makes Rhino load the plugin when it starts, instead of on first use of a command.
    /// </summary>
    public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

    private Icon? _panelIcon;

    private static readonly string PluginVersion =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";

    /// <summary>
    /// Loads the icon for the WebPanel from embedded .ico (multi-size) or PNG.
    /// Tries "Normero.graphics.normero.ico" first, then "Normero.graphics.normero-01.png".
    /// </summary>
    private Icon? LoadPanelIcon()
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();

            // Prefer embedded .ico
            var icoResourceName = "Normero.graphics.normero.ico";
            // Both streams are in using blocks, so each is disposed as soon as its branch has
            // built, or failed to build, the icon.
            using (var icoStream = assembly.GetManifestResourceStream(icoResourceName))
            {
                if (icoStream != null)
                {
                    var icon = new Icon(icoStream);
                    return new Icon(icon, icon.Width, icon.Height);
                }
            }

            // Fallback: PNG → convert to Icon for Panels.RegisterPanel
            var pngResourceName = "Normero.graphics.normero-01.png";
            using (var stream = assembly.GetManifestResourceStream(pngResourceName))
            {
                if (stream != null)
                {
                    using var bmp = new Bitmap(stream);
                    // GetHicon makes a native icon handle from the bitmap, and Icon.FromHandle
                    // wraps that handle; the bitmap itself is disposed when the using declaration
                    // ends.
                    return Icon.FromHandle(bmp.GetHicon());
                }
            }

            // Reached when neither embedded resource exists; RegisterPanel then registers the
            // panel without an icon.
            return null;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"Warning: Failed to load panel icon: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns true if the panel was registered in any form. If registration with an icon throws,
    /// it disposes the icon and tries once more without one; it returns false only when every
    /// attempt fails.
    /// </summary>
    private bool RegisterPanel(Icon? icon)
    {
        try
        {
            if (icon != null)
            {
                Rhino.UI.Panels.RegisterPanel(this, typeof(Core.Panels.WebPanel), "Normero", icon);
                return true;
            }
            else
            {
                // No icon - register without it
                Rhino.UI.Panels.RegisterPanel(this, typeof(Core.Panels.WebPanel), "Normero", null);
                return true;
            }
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"Error registering panel: {ex.Message}");
            
            // Final fallback: try without icon
            if (icon != null)
            {
                try
                {
                    icon?.Dispose();
                    Rhino.UI.Panels.RegisterPanel(this, typeof(Core.Panels.WebPanel), "Normero", null);
                    return true;
                }
                catch (Exception fallbackEx)
                {
                    RhinoApp.WriteLine($"Error in fallback panel registration: {fallbackEx.Message}");
                    return false;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Startup time is measured from method entry until after the panel is registered. Any
    /// exception is caught and turned into an error message with ErrorShowDialog. Steps that
    /// finished before the failure are not rolled back.
    /// </summary>
    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        var pluginLoadStartedUtc = DateTime.UtcNow;
        try
        {
            CrashGuard.Install();

            // Crash-forensics instrumentation.
            Normero.Adapter.Rhino.Observability.MinidumpWriter.UseFullDump = LogConfig.Instance.CrashDumpsFull;
            Normero.Adapter.Rhino.Observability.MinidumpWriter.Register();
            // Both extra guards are off unless LogConfig.Instance turns them on.
            if (LogConfig.Instance.ObservabilityCatchFirstChanceCritical)
                CrashGuard.InstallCriticalFirstChanceObserver();
            if (LogConfig.Instance.ObservabilityInstallNativeExceptionGuard)
            {
                // Opt in via LogConfig.
                Normero.Adapter.Rhino.Observability.NativeExceptionGuard.Install();
            }
            SessionManager.SetPluginVersionOverride(PluginVersion);
            SessionManager.InitializeRhinoSession();

            // Background metrics collector.
            Normero.Core.Observability.MetricListener.Install();
            // Span sampler: without a listener on Tracer.Source no span is started.
            Normero.Core.Observability.TraceSampler.Install();

            Normero.Core.Observability.MlEventValidator.Install();

            Normero.Core.Infrastructure.Observability.RhinoLifecycleHooks.Install(this);
            Normero.Adapter.Rhino.Observability.ThreadSnapshot.Register();
            Normero.Core.Observability.GpuHangWatchdog.Start();
            Normero.Core.Observability.Heartbeat.Start();

            DiagnosticsLog.PluginLoading(PluginVersion);

            // --- Dependency Injection Registration ---
            Normero.Core.Domain.Services.ServiceLocator.TokenValidation = TokenValidationService.Instance;
            // These locator slots are filled before the Idle handler and the visualization
            // providers below are set up.
            Normero.Core.Domain.Services.ServiceLocator.RateLimit = RateLimitService.Instance;
            Normero.Core.Domain.Services.ServiceLocator.Telemetry = TelemetryService.Instance;
            Normero.Core.Domain.Services.ServiceLocator.KeyVault = KeyVaultService.Instance;
            Normero.Core.Domain.Services.ServiceLocator.Audit = AuditService.Instance;
            Normero.Core.Domain.Services.ServiceLocator.UserActivity = UserActivityService.Instance;
            Normero.Core.Domain.Services.ServiceLocator.Visualization = VisualizationService.Instance;
            Normero.Adapter.Rhino.Infrastructure.AdapterLocator.DocumentState = DocumentStateService.Instance;
            Normero.Adapter.Rhino.Infrastructure.AdapterLocator.SystemsOrchestrator = Normero.Features.Systems.Services.SystemsOrchestrator.Instance;

            // --- Post-Startup Tasks (deferred via Rhino.Idle) ---
            EventHandler? onIdle = null;
            // onIdle is first declared as null so the lambda can refer to itself. It unsubscribes
            // on its first call, so these tasks run exactly once, at the first idle moment after
            // the load. The async calls are started but not awaited.
            onIdle = (_, _) =>
            {
                RhinoApp.Idle -= onIdle; 
                UiThreadWatchdog.Start();
                KeyVaultService.Instance.PreWarmAsync();
                AutoUpdateService.BackgroundCheckAsync();
                UIServerManager.Instance.StartAsync();
            };
            RhinoApp.Idle += onIdle;

            // --- Visualization provider Registration ---
            // Enable Centralized Intelligence Services
            PresetIndexService.Instance.Enable();
            DocumentStateService.Instance.Enable();

            // All conduit providers + master switch.
            var viz = VisualizationService.Instance;
            // All providers are registered before viz.Enable() turns on the master switch.
            viz.RegisterProvider(new Normero.Features.ViewAnalysis.Visualization.ViewStudyConduitProvider());
            viz.RegisterProvider(new Normero.Features.Systems.Visualization.SmartPlotsConduitProvider());
            viz.RegisterProvider(new Normero.Features.Systems.Visualization.PlotDivisionConduitProvider());
            viz.RegisterProvider(new Normero.Features.Acoustics.Visualization.NoiseMapConduitProvider());
            viz.RegisterProvider(new Normero.Features.Systems.Visualization.SmartBlocksConduitProvider());
            viz.RegisterProvider(new Normero.Features.Semantic.Visualization.MaterialConduitProvider());
            viz.RegisterProvider(new Normero.Features.Urban.Visualization.UrbanElementsConduitProvider());
            viz.Enable();

            // The icon is kept in a field so that OnShutdown can dispose it.
            _panelIcon = LoadPanelIcon();

            // A failed registration ends the load with this message, although the services and
            // hooks above stay in place.
            if (!RegisterPanel(_panelIcon))
            {
                errorMessage = "Failed to register NormeRo panel";
                return LoadReturnCode.ErrorShowDialog;
            }

            // The elapsed time is cast to int, which drops the fractional milliseconds. For
            // example, 1250.8 ms is recorded as 1250.
            var startupMs = (int)(DateTime.UtcNow - pluginLoadStartedUtc).TotalMilliseconds;

            // rhinoVersion joins the executable version and the service release with a dot. For
            // example, 8 and 5 become "8.5".
            TelemetryService.Instance.TrackEvent("PluginLoaded", new Dictionary<string, object?>
            {
                ["rhinoVersion"] = $"{RhinoApp.ExeVersion}.{RhinoApp.ExeServiceRelease}",
                ["os"] = RuntimeInformation.OSDescription,
                ["uiServerStarted"] = true
            }, durationMs: startupMs,
               feature: "Plugin",
               operation: "PluginLoaded");

            DiagnosticsLog.PluginLoaded(PluginVersion, startupMs);

            RhinoApp.WriteLine($"Normero loaded");

            
            return LoadReturnCode.Success;
        }
        catch (Exception ex)
        {
            // Rhino shows errorMessage in its dialog. The stack trace goes only to the command
            // line.
            errorMessage = $"Failed to load NormeRo: {ex.Message}";
            RhinoApp.WriteLine($"Error details: {ex.StackTrace}");
            DiagnosticsLog.PluginLoadFailed(PluginVersion, ex.Message);
            
            return LoadReturnCode.ErrorShowDialog;
        }
    }

    /// <summary>
    /// Everything runs inside one try block. An exception in any step skips the later steps,
    /// including the flushes and the icon disposal, and is only logged. The finally block still
    /// calls base.OnShutdown.
    /// </summary>
    protected override void OnShutdown()
    {
        try
        {
            DiagnosticsLog.PluginShuttingDown(PluginVersion);
            Heartbeat.Stop(); // signal clean shutdown
            // End user activity session
            try
            {
                // EndSessionAsync is not awaited. The inner try makes sure a synchronous throw
                // does not skip the rest of the shutdown.
                UserActivityService.Instance.EndSessionAsync();
            }
            catch { }

            // Stop all background services
            Normero.Features.Systems.Services.SystemsOrchestrator.Instance.Shutdown();
            
            // Shut down OptiX before VisualizationService.Disable().
            try { Normero.Features.Semantic.Interop.OptiXLifecycleManager.Instance.ShutdownForExit(); }
            catch (Exception optixEx) { RhinoApp.WriteLine($"OptiX shutdown: {optixEx.Message}"); }

            // The services are disabled in the reverse of the order OnLoad enabled them:
            // PresetIndex, then DocumentState, then Visualization on load.
            VisualizationService.Instance.Disable();
            DocumentStateService.Instance.Disable();
            PresetIndexService.Instance.Disable();

            
            // Stop UI Server
            UIServerManager.Instance.Stop();
            
            
            
            // The event is tracked before the blocking flush so that it is part of what FlushSync
            // sends.
            TelemetryService.Instance.TrackEvent("PluginShutdown", feature: "Plugin", operation: "PluginShutdown");

            // Blocking flush.
            TelemetryService.Instance.FlushSync();
            // Queued audit entries, which the 30 s timer would otherwise never write in a short session.
            Task.Run(AuditService.Instance.FlushAllAsync).Wait(TimeSpan.FromSeconds(3));
            
            // Dispose the icon
            _panelIcon?.Dispose();
            // Setting the field to null makes a second call skip the dispose, because of the
            // null-conditional call above.
            _panelIcon = null;

            DiagnosticsLog.PluginShutdownComplete(PluginVersion);
            RhinoApp.WriteLine("NormeRo plugin unloaded");
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"Error during plugin shutdown: {ex.Message}");
            DiagnosticsLog.ComponentException(nameof(NormeRoPlugIn), "OnShutdown", ex);
        }
        finally
        {
            // Runs whether or not the steps above threw.
            base.OnShutdown();
        }
    }
}
