/*
 * Runs a fixed series of OptiX readiness checks and returns each as a DiagnosticCheck inside one
 * OptiXDiagnosticsResponse. The checks probe the plugin directory for Renderer.dll, the PTX
 * kernels and CUDA runtime DLLs, read the shared OptiXLifecycleManager state, query nvidia-smi and
 * the driver version on Windows, and finally try to initialize OptiX. Every check method catches
 * its own exceptions and returns a failed result instead of throwing. Checks run in a fixed order,
 * and the initialization test comes last because it can change the lifecycle state that the
 * earlier check reports. The handler then tallies passed and failed results into a summary
 * message.
 */
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using Normero.Core.Infrastructure.Services;
using Normero.Core.Domain.Interfaces;
using Normero.Features.Semantic.Interop;
using Normero.Features.Semantic.Services;

namespace Normero.Features.Semantic.Handlers;

/// <summary>
/// Handler for OptiX diagnostics information
/// Provides detailed diagnostics about OptiX availability and configuration
/// </summary>
public class OptiXDiagnosticsHandler
{
    private readonly IBridge _bridge;
    private readonly IPanelStateManager _stateManager;

    public OptiXDiagnosticsHandler(IBridge bridge, IPanelStateManager stateManager)
    {
        // A null argument for either dependency throws ArgumentNullException, so a constructed
        // handler always holds both references.
        _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
    }

    /// <summary>
    /// Gets comprehensive OptiX diagnostics information
    /// </summary>
    public async Task<OptiXDiagnosticsResponse> HandleOptiXDiagnosticsAsync(EmptyRequest request)
    {
        PanelLogger.LogInfo("═══════════════════════════════════════════════════════════");
        PanelLogger.LogInfo("OptiXDiagnosticsHandler: Starting OptiX diagnostics...");
        PanelLogger.LogInfo("═══════════════════════════════════════════════════════════");
        
        // Success starts true, and only the outer catch sets it to false. Individual failed checks
        // leave Success true and show up in FailedChecks instead. The timestamp is UTC but carries
        // no zone marker.
        var response = new OptiXDiagnosticsResponse
        {
            Success = true,
            Timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
            Checks = new List<DiagnosticCheck>()
        };

        // The checks do file probing, start nvidia-smi and may initialize OptiX, so they run on a
        // thread-pool thread. The response is filled inside the lambda and is returned only after
        // the await has completed.
        await Task.Run(() =>
        {
            // The lifecycle state check must run before the initialization test. The test can
            // initialize the shared manager, and a later state check would then report the state
            // the test created rather than the state before diagnostics. If this outer catch
            // fires, the checks added so far stay in the list, but PassedChecks, FailedChecks and
            // Message keep their defaults.
            try
            {
                // Check 1: Plugin location
                response.Checks.Add(CheckPluginLocation());
                
                // Check 2: Renderer DLL existence and details
                response.Checks.Add(CheckRendererDll());
                
                // Check 3: PTX files
                response.Checks.Add(CheckPTXFiles());
                
                // Check 4: CUDA runtime DLLs
                response.Checks.Add(CheckCudaDependencies());
                
                // Check 5: OptiX lifecycle manager state
                response.Checks.Add(CheckLifecycleManagerState());
                
                // Check 6: GPU availability via nvidia-smi (Windows only)
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // The GPU and driver checks are added only on Windows. The list therefore
                    // holds eight entries on Windows and six elsewhere, and the "x/y" summary
                    // denominator changes with it.
                    response.Checks.Add(CheckGPUAvailability());
                    response.Checks.Add(CheckNvidiaDriverVersion());
                }
                
                // Check 7: Test initialization
                response.Checks.Add(CheckOptiXInitialization());
                
                // Calculate summary
                var passed = 0;
                var failed = 0;
                // Each check lands in exactly one counter, so PassedChecks plus FailedChecks
                // always equals Checks.Count. For example, eight checks with only the CUDA check
                // failing give 7 passed and 1 failed.
                foreach (var check in response.Checks)
                {
                    if (check.Passed)
                        passed++;
                    else
                        failed++;
                }
                response.PassedChecks = passed;
                response.FailedChecks = failed;
                
                // The denominator is the actual list size, so on Windows with the CUDA check
                // failing the message reads "Diagnostics complete: 7/8 checks passed".
                response.Message = $"Diagnostics complete: {passed}/{response.Checks.Count} checks passed";
                PanelLogger.LogInfo("OptiXDiagnosticsHandler: " + response.Message);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("OptiXDiagnosticsHandler: Error during diagnostics: " + ex.Message);
                response.Success = false;
                response.Error = ex.Message;
            }
        });

        PanelLogger.LogInfo("═══════════════════════════════════════════════════════════");
        PanelLogger.LogInfo("OptiXDiagnosticsHandler: Diagnostics complete");
        PanelLogger.LogInfo("═══════════════════════════════════════════════════════════");
        
        return response;
    }

    /// <summary>
    /// Passes only when Assembly.Location is non-empty. .NET returns an empty string for assemblies
    /// loaded from a byte array, and that case falls into the else branch as a failure.
    /// </summary>
    private DiagnosticCheck CheckPluginLocation()
    {
        var check = new DiagnosticCheck { Name = "Plugin Location", Passed = false };
        
        try
        {
            var assemblyLocation = typeof(OptiXDiagnosticsHandler).Assembly.Location;
            if (!string.IsNullOrEmpty(assemblyLocation))
            {
                check.Passed = true;
                check.Message = "Plugin assembly: " + assemblyLocation;
                check.Details = "Directory: " + System.IO.Path.GetDirectoryName(assemblyLocation);
                PanelLogger.LogInfo("  ✓ Plugin Location: " + assemblyLocation);
            }
            else
            {
                check.Message = "Could not determine assembly location";
                PanelLogger.LogWarn("  ✗ Plugin Location: Unknown");
            }
        }
        catch (Exception ex)
        {
            check.Message = "Error: " + ex.Message;
            PanelLogger.LogError("  ✗ Plugin Location: " + ex.Message);
        }
        
        return check;
    }

    private DiagnosticCheck CheckRendererDll()
    {
        // This check looks only in this assembly's own directory, while FindRendererDll in the
        // analysis handler also tries the current and AppDomain base directories. If the location
        // or its directory is empty, the check returns failed with Message left null.
        var check = new DiagnosticCheck { Name = "Renderer.dll", Passed = false };
        
        try
        {
            var assemblyLocation = typeof(OptiXDiagnosticsHandler).Assembly.Location;
            if (!string.IsNullOrEmpty(assemblyLocation))
            {
                var dir = System.IO.Path.GetDirectoryName(assemblyLocation);
                if (!string.IsNullOrEmpty(dir))
                {
                    var dllPath = System.IO.Path.Combine(dir, "Renderer.dll");
                    if (System.IO.File.Exists(dllPath))
                    {
                        var fileInfo = new System.IO.FileInfo(dllPath);
                        check.Passed = true;
                        check.Message = "Found at: " + dllPath;
                        // The size uses integer division, so it rounds down to whole kilobytes:
                        // 1,536,500 bytes / 1024 gives 1500 KB.
                        check.Details = $"Size: {fileInfo.Length / 1024} KB, Modified: {fileInfo.LastWriteTime:yyyy-MM-dd HH:mm:ss}";
                        PanelLogger.LogInfo($"  ✓ Renderer.dll: {dllPath} ({fileInfo.Length / 1024} KB)");
                    }
                    else
                    {
                        check.Message = "Not found in plugin directory";
                        check.Details = "Expected path: " + dllPath;
                        PanelLogger.LogWarn($"  ✗ Renderer.dll: Not found at {dllPath}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            check.Message = "Error: " + ex.Message;
            PanelLogger.LogError("  ✗ Renderer.dll check failed: " + ex.Message);
        }
        
        return check;
    }

    private DiagnosticCheck CheckPTXFiles()
    {
        var check = new DiagnosticCheck { Name = "PTX Kernel Files", Passed = false };
        
        try
        {
            var assemblyLocation = typeof(OptiXDiagnosticsHandler).Assembly.Location;
            if (!string.IsNullOrEmpty(assemblyLocation))
            {
                var dir = System.IO.Path.GetDirectoryName(assemblyLocation);
                if (!string.IsNullOrEmpty(dir))
                {
                    // The list holds nine names, a raygen, miss and hit kernel for each of the
                    // sun, context and view passes. All nine must exist in the plugin directory
                    // for the check to pass.
                    string[] ptxFiles = { "sun_raygen.ptx", "sun_miss.ptx", "sun_hit.ptx", 
                                         "context_raygen.ptx", "context_miss.ptx", "context_hit.ptx",
                                         "view_raygen.ptx", "view_miss.ptx", "view_hit.ptx" };
                    
                    var foundFiles = new List<string>();
                    var missingFiles = new List<string>();
                    
                    foreach (var file in ptxFiles)
                    {
                        var filePath = System.IO.Path.Combine(dir, file);
                        if (System.IO.File.Exists(filePath))
                        {
                            foundFiles.Add(file);
                        }
                        else
                        {
                            missingFiles.Add(file);
                        }
                    }
                    
                    // On a partial match the message reports found over expected, for example "7/9
                    // PTX files found", and Details lists the missing names joined with commas.
                    if (missingFiles.Count == 0)
                    {
                        check.Passed = true;
                        check.Message = $"All {foundFiles.Count} PTX files found";
                        PanelLogger.LogInfo($"  ✓ PTX Files: All {foundFiles.Count} files found");
                    }
                    else
                    {
                        check.Message = $"{foundFiles.Count}/{ptxFiles.Length} PTX files found";
                        check.Details = "Missing: " + string.Join(", ", missingFiles);
                        PanelLogger.LogWarn($"  ✗ PTX Files: Missing {missingFiles.Count} files: {string.Join(", ", missingFiles)}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            check.Message = "Error: " + ex.Message;
            PanelLogger.LogError("  ✗ PTX Files check failed: " + ex.Message);
        }
        
        return check;
    }

    private DiagnosticCheck CheckCudaDependencies()
    {
        var check = new DiagnosticCheck { Name = "CUDA Runtime", Passed = false };
        
        try
        {
            // Any single one of these four names is enough to pass. Only the plugin directory is
            // searched, so a runtime installed elsewhere still yields Passed = false, even though
            // the log marks it as a warning.
            string[] cudaDlls = { "cudart64_11.dll", "cudart64_12.dll", "cudart64_110.dll", "cudart64_120.dll" };
            var foundCudaDlls = new List<string>();
            
            var assemblyLocation = typeof(OptiXDiagnosticsHandler).Assembly.Location;
            if (!string.IsNullOrEmpty(assemblyLocation))
            {
                var dir = System.IO.Path.GetDirectoryName(assemblyLocation);
                if (!string.IsNullOrEmpty(dir))
                {
                    foreach (var dll in cudaDlls)
                    {
                        var dllPath = System.IO.Path.Combine(dir, dll);
                        if (System.IO.File.Exists(dllPath))
                        {
                            foundCudaDlls.Add(dll);
                        }
                    }
                }
            }
            
            if (foundCudaDlls.Count > 0)
            {
                check.Passed = true;
                check.Message = "Found: " + string.Join(", ", foundCudaDlls);
                PanelLogger.LogInfo("  ✓ CUDA Runtime: " + string.Join(", ", foundCudaDlls));
            }
            else
            {
                check.Message = "CUDA runtime DLLs not found in plugin directory";
                check.Details = "May be installed system-wide or missing";
                PanelLogger.LogWarn("  ⚠ CUDA Runtime: Not found in plugin directory (may be system-wide)");
            }
        }
        catch (Exception ex)
        {
            check.Message = "Error: " + ex.Message;
            PanelLogger.LogError("  ✗ CUDA Runtime check failed: " + ex.Message);
        }
        
        return check;
    }

    private DiagnosticCheck CheckLifecycleManagerState()
    {
        var check = new DiagnosticCheck { Name = "OptiX Lifecycle Manager", Passed = false };
        
        try
        {
            // The check has three outcomes. Initialized passes. Not initialized with a recorded
            // LastError fails, with the error in Details. Not initialized with no error passes as
            // a clean state. Only a null Instance or an exception counts as a hard failure.
            var lifecycle = OptiXLifecycleManager.Instance;
            
            if (lifecycle != null)
            {
                var isInitialized = lifecycle.IsInitialized;
                var lastError = lifecycle.LastError;
                
                if (isInitialized)
                {
                    check.Passed = true;
                    check.Message = "OptiX is initialized";
                    PanelLogger.LogInfo("  ✓ Lifecycle Manager: OptiX is initialized");
                }
                else if (lastError != null)
                {
                    check.Message = "OptiX not initialized (previous error)";
                    check.Details = lastError;
                    PanelLogger.LogWarn("  ✗ Lifecycle Manager: Not initialized, last error: " + lastError);
                }
                else
                {
                    check.Passed = true; // Not a failure, just not initialized yet
                    check.Message = "OptiX not initialized yet (clean state)";
                    PanelLogger.LogInfo("  ○ Lifecycle Manager: Not initialized (clean state)");
                }
            }
            else
            {
                check.Message = "Lifecycle manager is null";
                PanelLogger.LogError("  ✗ Lifecycle Manager: Instance is null");
            }
        }
        catch (Exception ex)
        {
            check.Message = "Error: " + ex.Message;
            PanelLogger.LogError("  ✗ Lifecycle Manager check failed: " + ex.Message);
        }
        
        return check;
    }

    private DiagnosticCheck CheckGPUAvailability()
    {
        var check = new DiagnosticCheck { Name = "NVIDIA GPU Detection", Passed = false };

        try
        {
            // FileName has no directory, so nvidia-smi is resolved through the PATH. If it cannot
            // be started, Process.Start throws, and the catch below reports the tool as not
            // available with the exception text in Details.
            var startInfo = new ProcessStartInfo
            {
                FileName = "nvidia-smi",
                Arguments = "--query-gpu=name,driver_version --format=csv,noheader",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(startInfo);

            if (process != null)
            {
                // Standard output is read to the end before waiting, so the child cannot stall on
                // a full output pipe. WaitForExit then allows at most five seconds for the process
                // to finish. With noheader, the output has one "name, driver_version" line per
                // GPU, trimmed into Details.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit(5000);

                if (process.ExitCode == 0 && !string.IsNullOrWhiteSpace(output))
                {
                    check.Passed = true;
                    check.Message = "NVIDIA GPU detected";
                    check.Details = output.Trim();
                    PanelLogger.LogInfo("  ✓ GPU: " + output.Trim());
                }
                else
                {
                    check.Message = "nvidia-smi failed or no output";
                    PanelLogger.LogWarn($"  ✗ GPU: nvidia-smi failed (exit code: {process.ExitCode})");
                }
            }
        }
        catch (Exception ex)
        {
            check.Message = "nvidia-smi not available (GPU drivers may not be installed)";
            check.Details = ex.Message;
            PanelLogger.LogWarn("  ⚠ GPU: nvidia-smi not available: " + ex.Message);
        }

        return check;
    }

    /// <summary>
    /// Read NVIDIA driver version + CUDA API version and gate on the 522.06
    /// floor. Distinct from CheckGPUAvailability: gpu detect tells you a card is
    /// present; this tells you whether the driver is recent enough.
    /// </summary>
    private DiagnosticCheck CheckNvidiaDriverVersion()
    {
        // The pass or fail decision comes from NvidiaDriverCheck.Check() through IsOutdated and
        // the detected values. The floor constants below only feed the message text and do not
        // take part in the comparison.
        var check = new DiagnosticCheck { Name = "NVIDIA Driver Version", Passed = false };

        try
        {
            var result = NvidiaDriverCheck.Check();

            // Decode 11030 → 11.3 for human-readable diagnostics.
            int major = result.CudaApiVersion / 1000;
            // The API version is stored as major*1000 + minor*10. For example, 12020 gives 12020 /
            // 1000 = 12 and (12020 % 1000) / 10 = 20 / 10 = 2, which yields "12.2".
            int minor = (result.CudaApiVersion % 1000) / 10;
            // Minimum supported CUDA version.
            const int floorMajor = 11;
            const int floorMinor = 8;
            const string floorDriver = "522.06";

            // The branches are checked in this order: outdated first, then undetected (API version
            // 0 and no driver string), otherwise pass. A result with API version 0 but a driver
            // string therefore passes with the driver-only message.
            if (result.IsOutdated)
            {
                check.Passed = false;
                check.Message = $"Driver outdated — needs CUDA {floorMajor}.{floorMinor}+ (driver >= {floorDriver})";
                check.Details = result.Warning;
                PanelLogger.LogError("  ✗ Driver: " + check.Message + " — " + result.Warning);
            }
            else if (result.CudaApiVersion == 0 && result.DriverVersion == null)
            {
                check.Passed = false;
                check.Message = "Could not detect NVIDIA driver (nvcuda.dll missing or nvidia-smi unavailable)";
                PanelLogger.LogWarn("  ⚠ Driver: undetected");
            }
            else
            {
                check.Passed = true;
                // When the API version is known, the message shows it decoded. Otherwise only the
                // driver string is shown, for example "Driver 531.14 — meets 522.06+ floor".
                check.Message = result.CudaApiVersion > 0
                    ? $"CUDA {major}.{minor} (driver {result.DriverVersion ?? "?"}) — meets {floorMajor}.{floorMinor}+ floor"
                    : $"Driver {result.DriverVersion} — meets {floorDriver}+ floor";
                PanelLogger.LogInfo("  ✓ Driver: " + check.Message);
            }
        }
        catch (Exception ex)
        {
            check.Message = "Error: " + ex.Message;
            PanelLogger.LogError("  ✗ Driver check failed: " + ex.Message);
        }

        return check;
    }

    private DiagnosticCheck CheckOptiXInitialization()
    {
        var check = new DiagnosticCheck { Name = "OptiX Initialization Test", Passed = false };
        
        try
        {
            // This is a live test rather than a read-only probe. On success it leaves the shared
            // lifecycle manager initialized, so later analysis reuses that state, and the earlier
            // lifecycle check has already recorded the state from before.
            var lifecycle = OptiXLifecycleManager.Instance;
            
            // Check if already initialized
            if (lifecycle.IsInitialized)
            {
                check.Passed = true;
                check.Message = "OptiX already initialized";
                PanelLogger.LogInfo("  ✓ OptiX Init: Already initialized");
                return check;
            }
            
            // Try to initialize to test
            PanelLogger.LogInfo("  → OptiX Init: Attempting initialization...");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The stopwatch brackets only the Initialize call. The already-initialized branch
            // above returns without timing.
            var result = lifecycle.Initialize();
            sw.Stop();
            
            if (result)
            {
                check.Passed = true;
                check.Message = $"OptiX initialized successfully ({sw.ElapsedMilliseconds}ms)";
                PanelLogger.LogInfo($"  ✓ OptiX Init: Success in {sw.ElapsedMilliseconds}ms");
            }
            else
            {
                check.Message = $"OptiX initialization failed ({sw.ElapsedMilliseconds}ms)";
                // When Initialize returns false without setting LastError, Details falls back to
                // "Unknown error" so it is never null on this path.
                check.Details = lifecycle.LastError ?? "Unknown error";
                PanelLogger.LogError($"  ✗ OptiX Init: Failed in {sw.ElapsedMilliseconds}ms - {check.Details}");
            }
        }
        catch (Exception ex)
        {
            check.Message = "Exception during initialization test";
            check.Details = ex.GetType().Name + ": " + ex.Message;
            PanelLogger.LogError("  ✗ OptiX Init: Exception - " + check.Details);
        }
        
        return check;
    }
}

/// <summary>
/// Response for OptiX diagnostics
/// </summary>
public class OptiXDiagnosticsResponse
{
    /// <summary>
    /// Success reports whether the diagnostic run itself completed. Per-check outcomes are in
    /// PassedChecks, FailedChecks and the individual Checks entries.
    /// </summary>
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
    public string? Timestamp { get; set; }
    public int PassedChecks { get; set; }
    public int FailedChecks { get; set; }
    public List<DiagnosticCheck>? Checks { get; set; }
}

/// <summary>
/// Individual diagnostic check result
/// </summary>
public class DiagnosticCheck
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Every check starts with Passed = false and sets it to true only on its success paths. Any
    /// early exit, unmatched branch or exception therefore counts as a failure in the summary.
    /// </summary>
    public bool Passed { get; set; }
    public string? Message { get; set; }
    public string? Details { get; set; }
}
