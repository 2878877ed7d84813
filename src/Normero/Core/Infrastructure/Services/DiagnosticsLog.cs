/*
 * Formats plugin events into single-line messages tagged with a category and passes each one to
 * PanelLogger.LogToDiagnosticsLog through Write. The categories are STARTUP, SHUTDOWN, CRASH,
 * FREEZE, GPU, BRIDGE and ANALYSIS. The class holds no state, and callers supply every duration,
 * count and reason. Only PluginLoading collects data of its own. Exception messages pass stack
 * traces through Truncate.
 */
using Rhino;
using System;
using System.Runtime.InteropServices;

namespace Normero.Core.Infrastructure.Services
{
    /// <summary>
    /// Broad diagnostics log for the plugin lifetime.
    ///
    /// Captures startup/shutdown, crashes, UI freezes, GPU events, bridge
    /// events and analysis lifecycle.
    /// </summary>
    public static class DiagnosticsLog
    {
        // ------------------------------------------------------------------ startup / shutdown

        /// <summary>Logs plugin version and environment info as the first entry of each session.</summary>
        public static void PluginLoading(string version)
        {
            // If reading any environment value throws, the catch still writes a STARTUP line with
            // just the version, so the session keeps its first entry.
            try
            {
                // Example: ExeVersion 8 and ExeServiceRelease 4 produce "8.4".
                var rhinoVer = $"{RhinoApp.ExeVersion}.{RhinoApp.ExeServiceRelease}";
                var os = RuntimeInformation.OSDescription;
                var cpus = Environment.ProcessorCount;
                var machine = Environment.MachineName;
                var user = Environment.UserName;
                long ramMb;
                // Integer division turns bytes into MiB, e.g. 17179869184 bytes become 16384; the
                // inner try means a failure here only sets RAM to 0.
                try { ramMb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024); }
                catch { ramMb = 0; }

                // The machine and user names go into the log line as they are.
                Write("STARTUP", $"Plugin {version} loading | Rhino {rhinoVer} | OS: {os} | CPU cores: {cpus} | RAM: {ramMb} MB | Machine: {machine} | User: {user}");
            }
            catch { Write("STARTUP", $"Plugin {version} loading (system info unavailable)"); }
        }

        /// <summary>
        /// Uses the STARTUP category so it groups with the PluginLoading entry.
        /// </summary>
        public static void PluginLoaded(string version, int durationMs)
            => Write("STARTUP", $"Plugin {version} loaded OK in {durationMs} ms");

        /// <summary>
        /// Filed under CRASH rather than STARTUP, so load failures appear alongside runtime
        /// crashes.
        /// </summary>
        public static void PluginLoadFailed(string version, string error)
            => Write("CRASH", $"Plugin {version} load FAILED: {error}");

        /// <summary>
        /// Paired with PluginShutdownComplete under the same SHUTDOWN category.
        /// </summary>
        public static void PluginShuttingDown(string version)
            => Write("SHUTDOWN", $"Plugin {version} shutting down");

        public static void PluginShutdownComplete(string version)
            => Write("SHUTDOWN", $"Plugin {version} shutdown complete");

        // ------------------------------------------------------------------ crashes / exceptions

        /// <summary>Logs an unobserved exception from a fire-and-forget Task.</summary>
        public static void UnobservedTaskException(Exception? ex)
            => Write("CRASH", $"UnobservedTaskException: {ex?.GetType().Name}: {ex?.Message} | Stack: {Truncate(ex?.StackTrace, 300)}");

        /// <summary>Logs an AppDomain-level unhandled exception.</summary>
        public static void UnhandledException(Exception? ex)
            => Write("CRASH", $"UnhandledException: {ex?.GetType().Name}: {ex?.Message} | Stack: {Truncate(ex?.StackTrace, 300)}");

        /// <summary>Logs a caught exception inside a named plugin component.</summary>
        public static void ComponentException(string component, string operation, Exception ex)
            => Write("CRASH", $"{component}.{operation} threw {ex.GetType().Name}: {ex.Message}");

        // ------------------------------------------------------------------ freezes / timeouts

        /// <summary>Logs a slow UI-thread operation that exceeded the expected threshold (potential freeze).</summary>
        public static void UiThreadBlocked(string operation, int durationMs)
            => Write("FREEZE", $"UI thread blocked {durationMs} ms in '{operation}'");

        /// <summary>Logs a Task that timed out waiting for an operation to finish.</summary>
        public static void OperationTimeout(string operation, int timeoutMs)
            => Write("FREEZE", $"Timeout after {timeoutMs} ms waiting for '{operation}'");

        // ------------------------------------------------------------------ GPU

        public static void GpuInitialized(int deviceId, int durationMs)
            => Write("GPU", $"OptiX initialized on device {deviceId} in {durationMs} ms");

        public static void GpuInitFailed(string reason)
            => Write("GPU", $"OptiX init FAILED: {reason}");

        public static void GpuSceneUploaded(int meshCount, int durationMs)
            => Write("GPU", $"Scene uploaded: {meshCount} meshes in {durationMs} ms");

        public static void GpuSceneUploadFailed(string reason)
            => Write("GPU", $"Scene upload FAILED: {reason}");

        /// <summary>
        /// The message states the geometric fallback; this method only logs and performs no
        /// fallback itself.
        /// </summary>
        public static void GpuOutOfMemory(string operation)
            => Write("GPU", $"GPU OOM during '{operation}' — falling back to geometric");

        /// <summary>
        /// Only records that the wait began; it does not wait on anything.
        /// </summary>
        public static void GpuAnalysisQueued(string system)
            => Write("GPU", $"{system} queued — waiting for GPU semaphore");

        public static void GpuShutdown()
            => Write("GPU", "OptiX shutdown");

        // ------------------------------------------------------------------ bridge

        public static void BridgeInitializing(int port)
            => Write("BRIDGE", $"WebView2 initializing on port {port}");

        /// <summary>
        /// String interpolation writes the bool as True or False.
        /// </summary>
        public static void BridgeReady(bool persistentScript)
            => Write("BRIDGE", $"Bridge ready | persistent-script={persistentScript}");

        public static void BridgeReinjected(string reason)
            => Write("BRIDGE", $"Bridge re-injected: {reason}");

        public static void BridgeCrashed(string reason)
            => Write("BRIDGE", $"Bridge CRASH: {reason}");

        /// <summary>
        /// The URL is written as given, with no shortening.
        /// </summary>
        public static void BridgeNavigatedToApp(string url)
            => Write("BRIDGE", $"Navigated to app: {url}");

        // ------------------------------------------------------------------ analysis

        public static void AnalysisStarted(string system, string detail)
            => Write("ANALYSIS", $"{system} started: {detail}");

        public static void AnalysisComplete(string system, int durationMs, string summary)
            => Write("ANALYSIS", $"{system} complete in {durationMs} ms: {summary}");

        public static void AnalysisCancelled(string system, string reason)
            => Write("ANALYSIS", $"{system} cancelled: {reason}");

        /// <summary>
        /// The error text is written in full; only stack traces are truncated.
        /// </summary>
        public static void AnalysisFailed(string system, string error)
            => Write("ANALYSIS", $"{system} FAILED: {error}");

        // ------------------------------------------------------------------ internal

        internal static void Write(string category, string message)
            => PanelLogger.LogToDiagnosticsLog(category, message);

        /// <summary>
        /// The exception methods call this with a limit of 300 characters to cap stack traces.
        /// </summary>
        private static string Truncate(string? s, int maxLength)
        {
            // A null input gives "(null)", so a missing stack trace still shows in the line.
            if (s == null) return "(null)";
            // Example: a 450-character trace with maxLength 300 keeps the first 300 characters and
            // adds "…"; a trace of exactly 300 characters is returned unchanged.
            return s.Length <= maxLength ? s : s.Substring(0, maxLength) + "…";
        }
    }
}
