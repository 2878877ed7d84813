/*
 * Manages the process-wide native GPU backend through a single lazily created instance. Initialize
 * runs under a lock and tries only once: it looks for the library beside the executing assembly or
 * in build output folders above it, loads it, and calls the native init. The outcome is cached in
 * the two flags that bridges read. Shutdown releases the backend and clears both flags, which lets
 * Initialize run again.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Normero.Core.Infrastructure.Services;

namespace Normero.Features.Evolution.Interop
{
    /// <summary>
    /// Thread-safe singleton wrapping the native GPU evolution backend lifecycle.
    /// </summary>
    public sealed class EvolverLifecycleManager
    {
        /// <summary>
        /// Lazy's default mode is thread-safe, so concurrent first accesses still build exactly one
        /// instance.
        /// </summary>
        private static readonly Lazy<EvolverLifecycleManager> _instance = new Lazy<EvolverLifecycleManager>(
            () => new EvolverLifecycleManager());
        /// <summary>
        /// Serializes Initialize and Shutdown so the two flags change together.
        /// </summary>
        private readonly object _lock = new object();
        private bool _initialized;
        private bool _available;

        public static EvolverLifecycleManager Instance => _instance.Value;

        private EvolverLifecycleManager() { }

        /// <summary>
        /// True if Evolver.dll is present and native init succeeded.
        /// False means all GPU paths fall back to CPU-only evolution.
        /// </summary>
        public bool IsAvailable => _available;

        /// <summary>
        /// True if initialization has been attempted (regardless of success).
        /// </summary>
        public bool IsInitialized => _initialized;

        /// <summary>
        /// Initializes the GPU evolution backend. Safe to call multiple times.
        /// On first failure, sets <see cref="IsAvailable"/> to false permanently.
        /// </summary>
        public bool Initialize(int deviceId = 0)
        {
            lock (_lock)
            {
                if (_initialized) return _available;
                // This flag is set before the attempt, so any failure below still counts as tried.
                // Because Shutdown returns early when nothing is available, a failed attempt is
                // never retried in this process.
                _initialized = true;

                try
                {
                    string dllPath = FindEvolverDll();
                    if (string.IsNullOrEmpty(dllPath))
                    {
                        PanelLogger.LogInfo("EvolverLifecycleManager: Evolver.dll not found — GPU evolution disabled. CPU fallback active.");
                        _available = false;
                        return false;
                    }
                    // Loads the found file into the process before the first native call; the
                    // returned handle is not kept.
                    LoadLibrary(dllPath);

                    // Device 0 is used unless the caller passes another; any nonzero status
                    // disables the GPU path.
                    int status = EvolverNative.Evo_Init(deviceId);
                    if (status != 0)
                    {
                        PanelLogger.LogWarn($"EvolverLifecycleManager: Evo_Init failed with code {status}. GPU evolution disabled.");
                        _available = false;
                        return false;
                    }

                    _available = true;
                    PanelLogger.LogInfo($"EvolverLifecycleManager: GPU evolution initialized on device {deviceId}.");
                    return true;
                }
                catch (DllNotFoundException)
                {
                    // This case logs the same message as the file not being found.
                    PanelLogger.LogInfo("EvolverLifecycleManager: Evolver.dll not found — GPU evolution disabled. CPU fallback active.");
                    _available = false;
                    return false;
                }
                catch (Exception ex)
                {
                    PanelLogger.LogWarn($"EvolverLifecycleManager: Initialization failed: {ex.Message}");
                    _available = false;
                    return false;
                }
            }
        }

        /// <summary>
        /// Shuts down the GPU backend. Safe to call multiple times.
        /// </summary>
        public void Shutdown()
        {
            lock (_lock)
            {
                // Does nothing unless the backend is up, so after a failed Initialize both flags
                // stay as they were.
                if (!_available) return;
                try
                {
                    EvolverNative.Evo_Shutdown();
                    PanelLogger.LogInfo("EvolverLifecycleManager: GPU evolution shutdown.");
                }
                catch (Exception ex)
                {
                    PanelLogger.LogWarn($"EvolverLifecycleManager: Shutdown error: {ex.Message}");
                }
                // Both flags are cleared even if the native shutdown threw, so a later Initialize
                // tries again from scratch.
                _available = false;
                _initialized = false;
            }
        }

        /// <summary>
        /// Windows API import that takes a Unicode path and returns a module handle.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        private static string FindEvolverDll()
        {
            string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (assemblyDir != null)
            {
                // A copy next to the executing assembly takes priority over any build output
                // folder.
                string sibling = Path.Combine(assemblyDir, "Evolver.dll");
                if (File.Exists(sibling)) return sibling;
            }

            // The Debug build path is searched across every directory level before the Release
            // path is tried.
            string[] generatorPaths = new[]
            {
                @"ComputeCore\build\bin\Debug\Debug\Evolver.dll",
                @"ComputeCore\build\bin\Release\Release\Evolver.dll"
            };

            foreach (var gp in generatorPaths)
            {
                if (assemblyDir != null)
                {
                    string search = assemblyDir;
                    // Checks five directories: the assembly folder and its four nearest ancestors.
                    // For example, from A\B\C\D\E\bin it tries bin, E, D, C and B, stopping early
                    // if the root is reached.
                    for (int i = 0; i < 5 && search != null; i++)
                    {
                        string candidate = Path.Combine(search, gp);
                        if (File.Exists(candidate)) return candidate;
                        search = Path.GetDirectoryName(search);
                    }
                }
            }

            // An empty string means not found, which Initialize checks with IsNullOrEmpty.
            return "";
        }
    }
}
