/*
 * Runs GPU context analysis on the active Rhino document. The steps are: check OptiX availability
 * and try to initialize it if needed, index all or selected objects with SceneIndexService, make
 * sure the shared OptiXLifecycleManager is initialized, upload the geometry, then compute context
 * features and report counts and elapsed time. HandleCheckOptiXAsync serves both as a standalone
 * availability probe and as the analysis preflight; it locates Renderer.dll before trying to
 * initialize. The handler records whether its own Initialize call succeeded, and Dispose shuts the
 * shared manager down only in that case.
 */
using System.Diagnostics;
using System.Reflection;
using Normero.Core.Infrastructure.Services;
using Rhino;
using Normero.Core.Domain.Interfaces;
using Normero.Features.Semantic.Interop;
using Normero.Features.Semantic.Services;

namespace Normero.Features.Semantic.Handlers;

/// <summary>
/// Handler for GPU-accelerated OptiX scene analysis
/// Integrates with the existing SceneIndexService to compute context features
/// </summary>
public class OptiXSceneAnalysisHandler : IDisposable
{
    private readonly IBridge _bridge;
    private readonly IPanelStateManager _stateManager;
    /// <summary>
    /// This holds the same singleton that OptiXLifecycleManager.Instance returns everywhere else,
    /// including in the diagnostics handler. Initialize and Shutdown calls through it therefore
    /// affect every user.
    /// </summary>
    private readonly OptiXLifecycleManager _optiXLifecycle;
    private bool _disposed;
    /// <summary>
    /// This flag is set to true only after an Initialize call made by this handler succeeds, either
    /// in the analysis run or in the availability check. Dispose relies on it so that it does not
    /// shut down an instance that something else initialized.
    /// </summary>
    private bool _hasInitializedOptiX;
    private const int SystemInfoBufferSize = 1024;

    public OptiXSceneAnalysisHandler(IBridge bridge, IPanelStateManager stateManager)
    {
        _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
        _optiXLifecycle = OptiXLifecycleManager.Instance;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The _disposed flag makes repeated Dispose calls no-ops. Shutdown runs only on the disposing
    /// path, and because it acts on the shared manager, other holders of the singleton also lose
    /// the initialized state.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed) return;

        if (disposing)
        {
            // Only shutdown OptiX if we initialized it
            if (_hasInitializedOptiX)
            {
                _optiXLifecycle.Shutdown();
                _hasInitializedOptiX = false;
            }
        }

        _disposed = true;
    }

    /// <summary>
    /// Runs GPU-accelerated OptiX analysis on the current Rhino scene
    /// </summary>
    public async Task<RunOptiXAnalysisResponse> HandleRunOptiXAnalysisAsync(RunOptiXAnalysisRequest request)
    {
        // A null or empty ObjectIds list means the whole scene, which is logged as "All".
        PanelLogger.LogInfo($"OptiXSceneAnalysisHandler: Starting OptiX analysis (RaysPerObject: {request.RaysPerObject}, ObjectIds: {(request.ObjectIds == null || request.ObjectIds.Count == 0 ? "All" : request.ObjectIds.Count.ToString())})");

        var stopwatch = Stopwatch.StartNew();

        try
        {
            // Preflight — without OptiX the subsequent indexing is wasted work,
            // so report unavailability up front.
            if (!OptiXAvailabilityGuard.IsAvailable())
            {
                // The guard reported OptiX as unavailable, so the full availability check runs,
                // which may itself initialize OptiX. Only if that also fails does the method
                // return early, preferring the check's own message over the guard's generic one.
                PanelLogger.LogWarn("OptiXSceneAnalysisHandler: OptiX not initialized, attempting initialization...");
                var checkResp = await HandleCheckOptiXAsync(new EmptyRequest());
                if (!checkResp.Available)
                {
                    return new RunOptiXAnalysisResponse
                    {
                        Success = false,
                        Error = "OptiXNotAvailable",
                        Message = checkResp.Message ?? OptiXAvailabilityGuard.GetAvailabilityMessage(),
                        ObjectCount = 0,
                        FeatureCount = 0,
                        DurationMs = (int)stopwatch.ElapsedMilliseconds
                    };
                }
            }

            // Get the active Rhino document
            var doc = RhinoDoc.ActiveDoc;
            // Without an active document, nothing is indexed and no GPU work starts. This response
            // leaves the counts and duration at their defaults.
            if (doc == null)
            {
                return new RunOptiXAnalysisResponse
                {
                    Success = false,
                    Error = "No active Rhino document",
                    Message = "Please open a Rhino document before running OptiX analysis"
                };
            }

            // Step 1: Index the scene using SceneIndexService
            PanelLogger.LogInfo("OptiXSceneAnalysisHandler: Starting scene indexing...");
            var sceneIndexService = SceneIndexService.Instance;
            Dictionary<Guid, Core.SceneObjectRecord> objects;
            
            // A non-empty ObjectIds list limits indexing to those objects; otherwise the whole
            // document is indexed. Both paths yield a dictionary keyed by object id.
            if (request.ObjectIds != null && request.ObjectIds.Count > 0)
            {
                objects = await sceneIndexService.IndexSceneSubsetAsync(doc, request.ObjectIds);
            }
            else
            {
                objects = await sceneIndexService.IndexSceneAsync(doc);
            }
            
            PanelLogger.LogInfo($"OptiXSceneAnalysisHandler: Scene indexing completed - {objects.Count} objects indexed in {stopwatch.ElapsedMilliseconds}ms");
            
            // An empty index ends the run before any OptiX initialization or upload, so a scene
            // with nothing to analyze causes no GPU setup.
            if (objects.Count == 0)
            {
                return new RunOptiXAnalysisResponse
                {
                    Success = false,
                    Error = "NoObjectsFound",
                    Message = "The scene contains no valid objects for OptiX analysis",
                    ObjectCount = 0,
                    FeatureCount = 0,
                    DurationMs = stopwatch.Elapsed.TotalMilliseconds
                };
            }

            // Step 2: Initialize OptiX before uploading the scene
            if (!_optiXLifecycle.IsInitialized)
            {
                // Initialization happens here only if no earlier call left the manager
                // initialized. A successful call marks this handler as the owner, which Dispose
                // later uses to decide whether to shut it down.
                PanelLogger.LogInfo("OptiXSceneAnalysisHandler: Initializing OptiX before scene upload...");
                if (!_optiXLifecycle.Initialize())
                {
                    var initError = _optiXLifecycle.LastError ?? "Unknown initialization error";
                    PanelLogger.LogError("OptiXSceneAnalysisHandler: OptiX initialization failed: " + initError);
                    return new RunOptiXAnalysisResponse
                    {
                        Success = false,
                        Error = "InitializationFailed",
                        Message = "OptiX initialization failed: " + initError,
                        ObjectCount = objects.Count,
                        FeatureCount = 0,
                        DurationMs = stopwatch.Elapsed.TotalMilliseconds
                    };
                }
                _hasInitializedOptiX = true;
                PanelLogger.LogInfo("OptiXSceneAnalysisHandler: OptiX initialized successfully");
            }

            // Step 3: Upload scene geometry to OptiX GPU
            PanelLogger.LogInfo("OptiXSceneAnalysisHandler: Uploading scene geometry to OptiX GPU...");
            var sceneManager = OptiXSceneManager.Instance;
            // UploadScene and ComputeContextFeatures are called through Task.Run, so the upload
            // and the ray computation run off the calling thread. An upload failure does not stop
            // the run: feature computation still follows, and only the log records that
            // placeholder features are used.
            var uploadSuccess = await Task.Run(() => sceneManager.UploadScene(objects));
            
            if (!uploadSuccess)
            {
                PanelLogger.LogWarn("OptiXSceneAnalysisHandler: Scene upload failed - using placeholder features");
            }
            else
            {
                PanelLogger.LogInfo("OptiXSceneAnalysisHandler: Scene uploaded successfully to GPU");
            }

            // Step 4: Run OptiX analysis on scene
            PanelLogger.LogInfo($"OptiXSceneAnalysisHandler: Starting OptiX computation for {objects.Count} objects...");
            
            var optiXService = OptiXContextService.Instance;
            // RaysPerObject is passed through unchanged. FeatureCount is taken from the returned
            // collection, so it can differ from ObjectCount.
            var features = await Task.Run(() => optiXService.ComputeContextFeatures(objects, request.RaysPerObject));
            
            stopwatch.Stop();

            PanelLogger.LogInfo($"OptiXSceneAnalysisHandler: OptiX computation completed - {features.Count} features computed in {stopwatch.ElapsedMilliseconds}ms");

            return new RunOptiXAnalysisResponse
            {
                Success = true,
                Message = $"Computed OptiX context features for {features.Count} objects",
                ObjectCount = objects.Count,
                FeatureCount = features.Count,
                DurationMs = stopwatch.Elapsed.TotalMilliseconds
            };
        }
        catch (Exception ex)
        {
            // The full stack trace goes only to the log. The response carries just the exception
            // type name as Error and the message text.
            stopwatch.Stop();
            PanelLogger.LogError("OptiXSceneAnalysisHandler: Error running OptiX analysis: " + ex.Message);
            PanelLogger.LogError("OptiXSceneAnalysisHandler: Stack trace: " + (ex.StackTrace ?? "N/A"));
            return new RunOptiXAnalysisResponse
            {
                Success = false,
                Error = ex.GetType().Name,
                Message = "OptiX analysis failed: " + ex.Message,
                DurationMs = stopwatch.Elapsed.TotalMilliseconds
            };
        }
    }

    /// <summary>
    /// Checks if OptiX is available on this system with comprehensive diagnostics
    /// </summary>
    public async Task<CheckOptiXResponse> HandleCheckOptiXAsync(EmptyRequest request)
    {
        PanelLogger.LogInfo("OptiXSceneAnalysisHandler: Checking OptiX availability (Async)");
        
        // Run the check on a background thread to avoid blocking the UI
        return await Task.Run(() =>
        {
            // The stopwatch starts inside the lambda, so it measures the background work and not
            // the time spent waiting for a thread-pool thread.
            var stopwatch = Stopwatch.StartNew();
            
            try
            {
                // Use centralized state check (most efficient)
                if (_optiXLifecycle.IsInitialized)
                {
                    PanelLogger.LogInfo("OptiXSceneAnalysisHandler: OptiX already initialized");
                    return new CheckOptiXResponse
                    {
                        Available = true,
                        Message = "OptiX is already initialized"
                    };
                }
                
                // Check if Renderer.dll exists before attempting to initialize
                var rendererDllPath = FindRendererDll();
                // If Renderer.dll is not found in any of the three searched directories,
                // Initialize is never attempted and the response reports DllNotFound.
                if (string.IsNullOrEmpty(rendererDllPath))
                {
                    PanelLogger.LogWarn("OptiXSceneAnalysisHandler: Renderer.dll not found");
                    return new CheckOptiXResponse
                    {
                        Available = false,
                        Error = "DllNotFound",
                        Message = "OptiX native library (Renderer.dll) not found. Please ensure the plugin is properly installed."
                    };
                }
                
                PanelLogger.LogInfo($"OptiXSceneAnalysisHandler: Found Renderer.dll at: {rendererDllPath}");

                // RT_CheckSystem is not probed here: it needs a complete scene setup,
                // which is not implemented.
                PanelLogger.LogInfo("OptiXSceneAnalysisHandler: Skipping RT_CheckSystem (scene setup not implemented)");
                
                // Try to initialize using lifecycle manager
                var initSuccess = _optiXLifecycle.Initialize();
                
                stopwatch.Stop();
                
                if (initSuccess)
                {
                    // A successful Initialize here counts as this handler's own initialization,
                    // just like Step 2 of the analysis run, so Dispose will shut it down.
                    _hasInitializedOptiX = true;
                    PanelLogger.LogInfo($"OptiXSceneAnalysisHandler: OptiX initialized successfully in {stopwatch.ElapsedMilliseconds}ms");
                    return new CheckOptiXResponse
                    {
                        Available = true,
                        Message = "OptiX is available and initialized"
                    };
                }
                else
                {
                    // LastError is read from the shared manager right after the failed call, with
                    // a fixed fallback when it is null.
                    var initError = _optiXLifecycle.LastError ?? "Unknown initialization error";
                    PanelLogger.LogWarn($"OptiXSceneAnalysisHandler: Initialization unavailable ({stopwatch.ElapsedMilliseconds}ms): {initError}");
                    return new CheckOptiXResponse
                    {
                        Available = false,
                        Error = "InitializationFailed",
                        Message = "OptiX initialization failed: " + initError
                    };
                }
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                PanelLogger.LogError($"OptiXSceneAnalysisHandler: Error checking OptiX after {stopwatch.ElapsedMilliseconds}ms: {ex.Message}");
                return new CheckOptiXResponse
                {
                    Available = false,
                    Error = ex.GetType().Name,
                    Message = "Error checking OptiX availability: " + ex.Message
                };
            }
        });
    }
    
    /// <summary>
    /// Searches for Renderer.dll in:
    /// - Same directory as the executing assembly
    /// - Current working directory
    /// - AppDomain base directory
    /// </summary>
    private static string? FindRendererDll()
    {
        // Candidates are tried in order, and the first existing file wins: the assembly directory,
        // then the current working directory, then the AppDomain base directory. Any exception
        // during the search is logged and turned into null, which the caller reports as
        // DllNotFound.
        try
        {
            // Strategy 1: Look in the same directory as the executing assembly (Plugin directory)
            // This is the PRIMARY location for our plugin
            var executingAssembly = Assembly.GetExecutingAssembly();
            // GetExecutingAssembly returns the assembly containing this method, so this is the
            // same directory the diagnostics handler's Renderer.dll check looks in.
            var assemblyLocation = executingAssembly.Location;
            
            if (!string.IsNullOrEmpty(assemblyLocation))
            {
                var dllDir = Path.GetDirectoryName(assemblyLocation);
                if (!string.IsNullOrEmpty(dllDir))
                {
                    var pluginDllPath = Path.Combine(dllDir, "Renderer.dll");
                    if (File.Exists(pluginDllPath))
                    {
                        return pluginDllPath;
                    }
                }
            }
            
            // Strategy 2: Check current directory (where Rhino is running from)
            var currentDir = Environment.CurrentDirectory;
            // Environment.CurrentDirectory is process-wide state and can change at runtime, so
            // this candidate depends on the host's working directory at the moment of the call.
            var localPath = Path.Combine(currentDir, "Renderer.dll");
            if (File.Exists(localPath))
            {
                return localPath;
            }
            
            // Strategy 3: Check AppDomain base directory
            var appDomainPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Renderer.dll");
            if (File.Exists(appDomainPath))
            {
                return appDomainPath;
            }
            
            // Returning null rather than throwing lets HandleCheckOptiXAsync treat "not found" and
            // "search failed" the same way.
            return null;
        }
        catch (Exception ex)
        {
            PanelLogger.LogWarn("OptiXSceneAnalysisHandler: Error searching for Renderer.dll: " + ex.Message);
            return null;
        }
    }
}
