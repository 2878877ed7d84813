/*
 * Locates LBWind.dll, loads it and starts the native wind engine once per process, and records
 * whether that worked. Initialize runs the whole sequence under a lock: it searches for the file,
 * preloads it on Windows, calls LBW_Init and then reports GPU status. Every failure is logged and
 * turned into a false result rather than an exception. Shutdown stops the engine and resets the
 * flags so that a later Initialize runs the full sequence again.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Normero.Core.Infrastructure.Services;

namespace Normero.Features.Wind.Interop
{
    /// <summary>
    /// Thread-safe singleton manager for LBWind.dll lifecycle.
    /// Handles initialization with graceful fallback.
    /// </summary>
    public sealed class LBWindLifecycleManager
    {
        /// <summary>
        /// Lazy&lt;T&gt; uses thread-safe publication by default, so the single instance is built
        /// once, on first access to Instance; the private constructor blocks any other instances.
        /// </summary>
        private static readonly Lazy<LBWindLifecycleManager> _instance =
            new(() => new LBWindLifecycleManager());
        public static LBWindLifecycleManager Instance => _instance.Value;

        private readonly object _lock = new();
        /// <summary>
        /// This marks that an attempt was made, not that it succeeded.
        /// </summary>
        private bool _initialized = false;
        private bool _available = false;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string lpPathName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        private LBWindLifecycleManager() { }

        public bool IsAvailable => _available;

        public bool IsInitialized => _initialized;

        public bool Initialize(int deviceId = 0)
        {
            lock (_lock)
            {
                if (_initialized) return _available;
                // Set before any work is done, so a failed attempt also counts as initialized.
                // Later calls then return the cached false without searching again, because
                // Shutdown resets the flags only after a successful start.
                _initialized = true;

                try
                {
                    var dllPath = FindLBWindDll();
                    if (string.IsNullOrEmpty(dllPath))
                    {
                        PanelLogger.LogInfo(
                            "LBWindLifecycleManager: LBWind.dll not found — wind simulation disabled.");
                        _available = false;
                        return false;
                    }

                    PanelLogger.LogInfo("LBWindLifecycleManager: Found LBWind.dll at " + dllPath);

                    // Rhino's assembly resolution may otherwise look for LBWind.dll in the wrong place.
                    // SetDllDirectory adds the folder holding LBWind.dll to the Windows DLL search path
                    // so P/Invoke finds LBWind.dll and its companion files there first.
                    var computeCoreBuildDir = Path.GetDirectoryName(dllPath);
                    // On other systems the kernel32 steps are skipped, and LBW_Init relies on the
                    // runtime's own library resolution.
                    if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(computeCoreBuildDir))
                    {
                        SetDllDirectory(computeCoreBuildDir);

                        // Loading by full path before the first LBWindNative call means an
                        // unloadable DLL or a missing dependency stops here. The Win32 error code
                        // goes to the log instead of surfacing as an exception from LBW_Init.
                        var handle = LoadLibrary(dllPath);
                        if (handle == IntPtr.Zero)
                        {
                            var lastError = Marshal.GetLastWin32Error();
                            PanelLogger.LogWarn($"LBWindLifecycleManager: LoadLibrary failed (Win32 error {lastError}) for {dllPath}");
                            _available = false;
                            return false;
                        }
                    }

                    // Any nonzero code counts as failure, and the engine's own error text is added
                    // to the log.
                    var initResult = LBWindNative.LBW_Init(deviceId);
                    if (initResult != 0)
                    {
                        var errMsg = LBWindNative.GetLastErrorString();
                        PanelLogger.LogWarn(
                            $"LBWindLifecycleManager: LBW_Init failed with code {initResult}: {errMsg}");
                        _available = false;
                        return false;
                    }

                    // A value of 1 is logged as GPU available; availability is set to true
                    // whatever this returns.
                    var gpuResult = LBWindNative.LBW_IsGpuAvailable();
                    _available = true;
                    PanelLogger.LogInfo(
                        $"LBWindLifecycleManager: Wind engine initialized — GPU available={gpuResult == 1}, device={deviceId}.");
                    return true;
                }
                catch (DllNotFoundException dllEx)
                {
                    PanelLogger.LogInfo(
                        $"LBWindLifecycleManager: LBWind.dll not found — wind simulation disabled. ({dllEx.Message})");
                    _available = false;
                    return false;
                }
                catch (Exception ex)
                {
                    PanelLogger.LogWarn(
                        $"LBWindLifecycleManager: Initialization failed: {ex.GetType().Name}: {ex.Message}");
                    _available = false;
                    return false;
                }
            }
        }

        /// <summary>
        /// Does nothing unless the engine started successfully. Errors from LBW_Shutdown are
        /// logged, and both flags are still cleared.
        /// </summary>
        public void Shutdown()
        {
            lock (_lock)
            {
                if (!_available) return;
                try
                {
                    LBWindNative.LBW_Shutdown();
                    PanelLogger.LogInfo("LBWindLifecycleManager: Wind engine shutdown.");
                }
                catch (Exception ex)
                {
                    PanelLogger.LogWarn($"LBWindLifecycleManager: Shutdown error: {ex.Message}");
                }
                _available = false;
                _initialized = false;
            }
        }

        /// <summary>
        /// Returns the full path of the first LBWind.dll found, or an empty string, which
        /// Initialize treats as not found.
        /// </summary>
        private static string FindLBWindDll()
        {
            var assemblyFile = Assembly.GetExecutingAssembly().Location;

            PanelLogger.LogInfo(
                $"LBWindLifecycleManager: DLL search — asmDir='{Path.GetDirectoryName(assemblyFile)}' appBase='{AppContext.BaseDirectory}' domainBase='{AppDomain.CurrentDomain.BaseDirectory}'");

            // Strategy 1: Co-located next to Normero.Features.rhp (most robust for bundled deployment).
            var assemblyDir = string.IsNullOrEmpty(assemblyFile) ? null : Path.GetDirectoryName(assemblyFile);
            // Listed in priority order. The assembly directory is null when Location is empty, and
            // null or empty entries are skipped in both loops.
            var candidateDirectories = new System.Collections.Generic.List<string?>
            {
                assemblyDir,
                AppContext.BaseDirectory,
                AppDomain.CurrentDomain.BaseDirectory,
            };

            foreach (var dir in candidateDirectories)
            {
                if (string.IsNullOrEmpty(dir)) continue;
                var coLocated = Path.Combine(dir, "LBWind.dll");
                if (File.Exists(coLocated))
                {
                    return coLocated;
                }
            }

            // Strategy 2: Walk up from known asmDir/domainBase for dev build directories.
            var devRelativeCandidates = new[]
            {
                @"ComputeCore\build\bin\Debug\Debug\LBWind.dll",
                @"ComputeCore\build\bin\Release\Release\LBWind.dll",
                @"ComputeCore\build\bin\Debug\LBWind.dll",
                @"ComputeCore\build\bin\Release\LBWind.dll",
            };
            foreach (var dir in candidateDirectories)
            {
                if (string.IsNullOrEmpty(dir)) continue;
                // Walk up: asmDir → inner Debug → Debug → NormeroCS → src → repo
                var current = dir;
                // Checks the start directory and up to five ancestors, stopping early at the root
                // where GetDirectoryName returns null. At each level the four build subpaths are
                // tried in order and then the folder itself. All levels of one candidate directory
                // are searched before the next candidate.
                for (int i = 0; i < 6 && current != null; i++)
                {
                    foreach (var rel in devRelativeCandidates)
                    {
                        var candidate = Path.Combine(current, rel);
                        if (File.Exists(candidate))
                        {
                            return candidate;
                        }
                    }
                    var direct = Path.Combine(current, "LBWind.dll");
                    if (File.Exists(direct)) return direct;
                    current = Path.GetDirectoryName(current);
                }
            }

            PanelLogger.LogWarn("LBWindLifecycleManager: Exhausted all search paths for LBWind.dll");
            return "";
        }
    }
}
