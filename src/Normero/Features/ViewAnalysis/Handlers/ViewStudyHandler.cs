/*
 * Drives the panel's view-visibility study in Rhino. It turns panel requests into analyzer runs,
 * colors the results as meshes for a highlight conduit, persists config and results through a
 * state manager, and answers state queries. A one-shot run goes through HandleRunViewStudyAsync.
 * Live mode starts in HandleEnableLiveViewStudyAsync, which binds a document watcher whose
 * callbacks call SafeTriggerReanalysisAsync; later edits arrive through
 * HandleUpdateLiveViewStudyAsync, which either recolors cached results or re-analyzes. Selection
 * lists, the current config, the last live request and the last clamp window are instance state
 * shared by every handler, and GPU work in both paths is serialized through one shared semaphore.
 * A two-slot snapshot manager, fed by each completed analysis, backs the capture, show and diff
 * handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Interop;
using Normero.Features.ViewAnalysis.Adapters;
using Normero.Features.ViewAnalysis.Contracts;
using Normero.Features.ViewAnalysis.Core;
using Normero.Features.ViewAnalysis.Services;
using Normero.Features.ViewAnalysis.Storage;
using Normero.Features.ViewAnalysis.Visualization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Normero.Features.ViewAnalysis.Handlers
{
    /// <summary>
    /// One instance serves all view-study messages, so every field below is shared by the one-shot,
    /// live, snapshot and persistence handlers, and changes made by one request are seen by the
    /// next.
    /// </summary>
    public class ViewStudyHandler
    {
        /// <summary>
        /// Outbound channel to the panel, used for the analysis-state flag and the live result
        /// scorecard messages.
        /// </summary>
        private readonly IBridge _bridge;
        private readonly IPanelStateManager _stateManager;
        /// <summary>
        /// Guards _analysisCancellation, _analysisRunning and _reanalysisQueued, which are touched
        /// both by live re-analysis runs and by HandleDisableLiveViewStudyAsync.
        /// </summary>
        private readonly object _cancellationLock = new();
        /// <summary>
        /// Two-slot store fed by each completed analysis: StoreResult after a one-shot run,
        /// MergeResult after a live run. The capture, show, diff and reset handlers read and change
        /// it.
        /// </summary>
        private readonly ViewStudySnapshotManager _snapshotManager = new();
        /// <summary>
        /// Last config applied. Run and enable requests fall back to it when they omit Config, and
        /// live re-analysis and recoloring read it directly.
        /// </summary>
        private ViewStudyConfig? _currentConfig;
        /// <summary>
        /// Resolved object IDs handed to the analyzer and the watcher. They are replaced whenever a
        /// selection is resolved and cleared when live mode is disabled.
        /// </summary>
        private List<Guid> _observerIds = new();
        private List<Guid> _targetIds = new();
        private List<Guid> _obstacleIds = new();
        /// <summary>
        /// Group-name bindings kept beside the resolved IDs so RefreshFromGroupResolver can
        /// re-resolve membership after edits; an empty list means that role has no group binding.
        /// </summary>
        private List<string> _observerGroupNames = new();
        private List<string> _targetGroupNames = new();
        private List<string> _obstacleGroupNames = new();
        /// <summary>
        /// Request that enabled live mode, later updated in place. Its edge, gradient and
        /// face-coloring settings drive every live and recolor-only mesh build, and
        /// TriggerReanalysisAsync does nothing while it is null.
        /// </summary>
        private EnableLiveViewStudyRequest? _lastLiveRequest;
        private bool _isLiveMode;
        /// <summary>
        /// Token source for the live run in flight. It is replaced at the start of each run and
        /// cancelled by HandleDisableLiveViewStudyAsync.
        /// </summary>
        private CancellationTokenSource? _analysisCancellation;
        /// <summary>
        /// _analysisRunning marks the one live analysis in progress. _reanalysisQueued records that
        /// at least one trigger arrived meanwhile, so exactly one follow-up run is started however
        /// many triggers came in.
        /// </summary>
        private bool _analysisRunning;
        private bool _reanalysisQueued;
        /// <summary>
        /// Clamp window from the last clamp request. Both values must be set for it to be
        /// re-applied after meshes are swapped, and nothing in this class resets them.
        /// </summary>
        private float? _lastClampMin;
        private float? _lastClampMax;
        /// <summary>
        /// Nine-stop default palette. It is used when a request gives no gradient colors, and
        /// snapshot display always uses it; ViewStudyAnalyzer.CreateColoredMesh maps values onto
        /// the stops, bounded by the config's MinVisibility and MaxVisibility.
        /// </summary>
        private static readonly System.Drawing.Color[] VisibilityGradient = new[]
        {
            System.Drawing.ColorTranslator.FromHtml("#d32f2f"),
            System.Drawing.ColorTranslator.FromHtml("#f44336"),
            System.Drawing.ColorTranslator.FromHtml("#ff9800"),
            System.Drawing.ColorTranslator.FromHtml("#ffc107"),
            System.Drawing.ColorTranslator.FromHtml("#ffeb3b"),
            System.Drawing.ColorTranslator.FromHtml("#cddc39"),
            System.Drawing.ColorTranslator.FromHtml("#8bc34a"),
            System.Drawing.ColorTranslator.FromHtml("#4caf50"),
            System.Drawing.ColorTranslator.FromHtml("#2e7d32")
        };

        /// <summary>
        /// Restores persisted state before registering document events, so a new handler already
        /// knows whether the document was left in live mode. A failed registration is logged rather
        /// than thrown, so construction still succeeds.
        /// </summary>
        public ViewStudyHandler(IBridge bridge, IPanelStateManager stateManager)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
            LoadPersistedState();

            // Register the view-study document events.
            try { ViewStudyDocEventsService.Register(ViewStudyStateManager.Instance); }
            catch (Exception ex) { PanelLogger.LogWarn($"ViewStudyHandler: failed to register doc events: {ex.Message}"); }
        }

        /// <summary>Loads persisted configuration and state from document UserDictionary.</summary>
        private void LoadPersistedState()
        {
            // Any exception from the state manager is logged and leaves the fields at their
            // initial values, so construction never fails at this step.
            try
            {
                _currentConfig = ViewStudyStateManager.Instance.GetConfig();
                _isLiveMode = ViewStudyStateManager.Instance.IsLiveMode();
                if (_isLiveMode)
                {
                    // Only live mode restores the selection and rebuilds _lastLiveRequest. Without
                    // that object TriggerReanalysisAsync returns immediately, so this rebuild is
                    // what lets a later update re-analyze after a reload.
                    var (observers, targets, obstacles) = ViewStudyStateManager.Instance.GetLiveModeObjects();
                    _observerIds = observers;
                    _targetIds = targets;
                    _obstacleIds = obstacles;
                    var (invRadius, useFace, showEdges, edgeThick, edgeColor) = ViewStudyStateManager.Instance.GetVisualizationSettings();
                    // IDs are turned back into strings because the request type carries selections
                    // as strings, which is also the form ListsDiffer compares against incoming
                    // update requests.
                    _lastLiveRequest = new EnableLiveViewStudyRequest
                    {
                        ObserverObjectIds = _observerIds.Select(id => id.ToString()).ToList(),
                        TargetObjectIds = _targetIds.Select(id => id.ToString()).ToList(),
                        ObstacleObjectIds = _obstacleIds.Select(id => id.ToString()).ToList(),
                        Config = _currentConfig,
                        InvalidationRadius = invRadius,
                        UseFaceColoring = useFace,
                        ShowEdges = showEdges,
                        EdgeThickness = edgeThick,
                        EdgeColor = edgeColor,
                    };
                    PanelLogger.LogInfo($"ViewStudyHandler: Restored live mode state (Observers: {_observerIds.Count}, Targets: {_targetIds.Count})");
                }
                else
                {
                    PanelLogger.LogInfo("ViewStudyHandler: Loaded config from persistent state");
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"ViewStudyHandler: Failed to load persisted state: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds a selection list for <see cref="ViewStudyAnalyzer.AnalyzeVisibility"/> /
        /// <see cref="ViewStudyWatcherService.Enable"/> from the two transport formats.
        /// Group-name resolution wins when <paramref name="groupNames"/> is non-empty (panel
        /// groups); otherwise the raw GUID strings are parsed. Keeping this normalization at one
        /// call site means the analyzer is agnostic to how the caller expressed its selection.
        /// </summary>
        private static List<Guid> ResolveSelection(List<string>? groupNames, List<string>? rawIds)
        {
            // Group names take precedence: when any are given, rawIds is ignored entirely, even if
            // both are supplied.
            if (groupNames != null && groupNames.Count > 0)
                return Semantic.Services.GroupResolver.ResolveToIds(groupNames, null);

            // Null and empty ID lists both yield a new empty list, never null, so callers can use
            // Count and Any without null checks.
            if (rawIds == null || rawIds.Count == 0)
                return new List<Guid>();

            var result = new List<Guid>(rawIds.Count);
            foreach (var raw in rawIds)
            {
                // Strings that are not GUIDs are dropped without notice: ["abc", one valid GUID]
                // yields a one-element list. Duplicates are kept as given.
                if (Guid.TryParse(raw, out var g)) result.Add(g);
            }
            return result;
        }

        /// <summary>
        /// Stamps the active document's <see cref="RhinoDoc.RuntimeSerialNumber"/> onto a
        /// response so the JS panel can detect stale data from a prior document.
        /// </summary>
        private static uint CurrentDocSerial()
        {
            // Returns 0 when no document is active, so responses built with no document carry
            // serial 0.
            return RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0u;
        }

        /// <summary>Parses hex color strings to System.Drawing.Color.</summary>
        private static System.Drawing.Color ParseRGBAHex(string? hexColor)
        {
            // Null, empty, or values without a leading '#' skip parsing and get the fallback of
            // alpha 128 with 128 on each color channel.
            if (string.IsNullOrEmpty(hexColor) || !hexColor.StartsWith("#"))
                return System.Drawing.Color.FromArgb(128, 128, 128, 128);

            hexColor = hexColor.TrimStart('#');

            try
            {
                // Eight digits are read as RRGGBBAA, with alpha last. For example "#FF000080"
                // gives r=255, g=0, b=0, a=128, which FromArgb takes in a, r, g, b order.
                if (hexColor.Length == 8)
                {
                    int r = System.Convert.ToInt32(hexColor.Substring(0, 2), 16);
                    int g = System.Convert.ToInt32(hexColor.Substring(2, 2), 16);
                    int b = System.Convert.ToInt32(hexColor.Substring(4, 2), 16);
                    int a = System.Convert.ToInt32(hexColor.Substring(6, 2), 16);
                    return System.Drawing.Color.FromArgb(a, r, g, b);
                }
                else if (hexColor.Length == 6)
                {
                    // Six digits go to ColorTranslator.FromHtml, which yields an opaque color.
                    // Other lengths, such as three-digit shorthand, match neither branch and fall
                    // through to the fallback.
                    return System.Drawing.ColorTranslator.FromHtml($"#{hexColor}");
                }
            }
            catch (Exception ex)
            {
                // Non-hex characters make Convert.ToInt32 or FromHtml throw. The exception is
                // logged, and the fallback below is returned instead.
                PanelLogger.LogWarn($"ViewStudyHandler: Failed to parse hex color '{hexColor}': {ex.Message}");
            }

            return System.Drawing.Color.FromArgb(128, 128, 128, 128); // Default fallback
        }

        /// <summary>Handles one-shot view study analysis request.</summary>
        public async Task<RunViewStudyResponse> HandleRunViewStudyAsync(RunViewStudyRequest request)
        {
            // Every failure, including exceptions from analysis or mesh building, becomes a
            // response with Success false rather than an exception reaching the caller.
            try
            {
                // The request's config wins. The stored one is used only when the request omits
                // it, and a successful run then makes the config it used the stored one.
                var config = request.Config ?? _currentConfig;
                if (config == null)
                {
                    return new RunViewStudyResponse
                    {
                        Success = false,
                        Error = "No configuration provided.",
                        DocSerial = CurrentDocSerial()
                    };
                }

                // Each role resolves on its own, so observers can come from group names while
                // targets come from raw IDs in the same request.
                var observerIds = ResolveSelection(request.ObserverGroupNames, request.ObserverObjectIds);
                var targetIds = ResolveSelection(request.TargetGroupNames, request.TargetObjectIds);
                var obstacleIds = ResolveSelection(request.ObstacleGroupNames, request.ObstacleObjectIds);

                // Observers and targets are both required; an empty obstacle list is allowed and
                // passed on as is.
                if (!observerIds.Any())
                {
                    return new RunViewStudyResponse
                    {
                        Success = false,
                        Error = "No observer surfaces provided.",
                        DocSerial = CurrentDocSerial()
                    };
                }

                if (!targetIds.Any())
                {
                    return new RunViewStudyResponse
                    {
                        Success = false,
                        Error = "No target objects provided.",
                        DocSerial = CurrentDocSerial()
                    };
                }

                PanelLogger.LogInfo($"ViewStudyHandler: Running analysis with {observerIds.Count} observers, {targetIds.Count} targets, {obstacleIds.Count} obstacles");
                PanelLogger.LogToViewStudyLog($"RunViewStudy: observers={observerIds.Count} targets={targetIds.Count} obstacles={obstacleIds.Count} spacing={config.TargetSpacing} observerSamples={config.ObserverSamplesPerSurface}", "run", "start");

                // The document is read once here, and the same instance is passed to analysis,
                // quality enrichment and fallback geometry lookups for the rest of the run.
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    return new RunViewStudyResponse { Success = false, Error = "No active document.", DocSerial = CurrentDocSerial() };
                }

                // OptiX is initialized on first use. When it is already initialized, Initialize is
                // not called again; a failure reports the manager's LastError text.
                if (!OptiXLifecycleManager.Instance.IsInitialized && !OptiXLifecycleManager.Instance.Initialize())
                {
                    return new RunViewStudyResponse { Success = false, Error = "OptiX initialization failed: " + OptiXLifecycleManager.Instance.LastError };
                }

                // Perform analysis off-thread
                await OptiXLifecycleManager.GpuAnalysisSemaphore.WaitAsync();
                List<ViewStudyResult> results;
                // The semaphore is shared with live re-analysis. It is awaited before the
                // thread-pool hop and released in finally, so an analyzer exception still frees
                // the GPU for the next caller.
                try
                {
                    // AnalyzeVisibility runs on the thread pool so the awaiting caller is not
                    // blocked. This path passes no cancellation token, so a one-shot run always
                    // goes to completion.
                    results = await Task.Run(() => ViewStudyAnalyzer.AnalyzeVisibility(doc, observerIds, targetIds, obstacleIds, config));
                }
                finally
                {
                    OptiXLifecycleManager.GpuAnalysisSemaphore.Release();
                }

                // Enrich each row with composite quality metrics when possible.
                EnrichWithQualityMetrics(doc, results, targetIds);

                // Enable the highlight conduit to show colored meshes in viewport
                ViewStudyHighlightConduit.Enable();
                // Edge settings are applied before the meshes are set. EdgeColor goes through
                // ParseRGBAHex, so an unparseable value gives the grey fallback.
                ViewStudyHighlightConduit.SetEdgeSettings(
                    request.ShowEdges, request.EdgeThickness,
                    ParseRGBAHex(request.EdgeColor));

                // Create colored meshes for each observer
                var coloredMeshes = new Dictionary<Guid, Rhino.Geometry.Mesh>();
                // Per-observer scalar values kept beside each mesh, so the conduit can clamp later
                // without re-analysis.
                var meshValuesDict = new Dictionary<Guid, float[]>(); // Track original visibility values
                // Results whose ObserverId is not a GUID are skipped and produce no mesh.
                foreach (var result in results)
                {
                    if (Guid.TryParse(result.ObserverId, out var observerId))
                    {
                        // Custom gradient colors replace the default palette. A supplied but empty
                        // list yields an empty array rather than the default, because ?? only
                        // applies to null.
                        var colors = (request.GradientColors?.Select(c => ParseRGBAHex(c)).ToArray())
                            ?? VisibilityGradient;
                        // CreateColoredMesh returns the mesh together with the values it colored
                        // by. The config's MinVisibility and MaxVisibility bound the color scale.
                        var (mesh, colorValues) = ViewStudyAnalyzer.CreateColoredMesh(
                            result, colors,
                            config.MinVisibility, config.MaxVisibility,
                            request.UseFaceColoring);

                        // A non-null mesh with zero faces means no grid topology was built, and
                        // the fallback below is tried. A null mesh skips both the fallback and the
                        // storing further down.
                        if (mesh is not null && mesh.Faces.Count == 0)
                        {
                            // No grid mesh for this observer. Fall back to the actual
                            // surface geometry so the conduit has something to draw.
                            PanelLogger.LogWarn($"[View] No grid topology for {observerId}; using fallback geometry mesh.");
                            // gridPts divides the flat coordinate array by 3 because points are
                            // stored as consecutive x, y, z floats: 30 floats log as 10 points.
                            PanelLogger.LogToViewStudyLog(
                                $"Mesh fallback: observer={observerId} gridPts={result.ObserverPoints?.Length / 3 ?? 0} visPts={result.VisibilityValues?.Length ?? 0}",
                                "run", "fallback");
                            // The observer's current document geometry is used as the surface to
                            // re-mesh. If the object no longer exists, FindId returns null and the
                            // zero-face mesh is kept.
                            var rhinoObject = doc.Objects.FindId(observerId);
                            // SurfacePoints is used when present, ObserverPoints otherwise. At
                            // least one full x, y, z triple and a visibility array are required
                            // before a fallback is attempted.
                            var surfacePoints = result.SurfacePoints ?? result.ObserverPoints;
                            if (rhinoObject?.Geometry != null && surfacePoints != null && surfacePoints.Length >= 3 && result.VisibilityValues != null)
                            {
                                var pts = new List<Point3d>();
                                // Each consecutive triple becomes one point. The loop steps by 3
                                // and reads i+1 and i+2, so the array length has to be a multiple
                                // of 3.
                                for (int i = 0; i < surfacePoints.Length; i += 3)
                                    pts.Add(new Point3d(surfacePoints[i], surfacePoints[i + 1], surfacePoints[i + 2]));

                                var fallbackColors = (request.GradientColors?.Select(c => ParseRGBAHex(c)).ToArray())
                                    ?? VisibilityGradient;

                                var fallbackMesh = Normero.Core.Geometry.StudyMeshFallback.CreateColoredMeshFromGeometry(
                                    rhinoObject.Geometry, pts, result.VisibilityValues,
                                    fallbackColors, config.MinVisibility, config.MaxVisibility,
                                    out var fallbackColorValues);

                                if (fallbackMesh != null)
                                {
                                    PanelLogger.LogToViewStudyLog(
                                        $"Fallback mesh OK: V={fallbackMesh.Vertices.Count} F={fallbackMesh.Faces.Count}",
                                        "run", "fallback");

                                    // The empty grid mesh is disposed before it is replaced,
                                    // because only the fallback mesh is handed on to the conduit.
                                    mesh.Dispose();
                                    mesh = fallbackMesh;
                                    colorValues = fallbackColorValues;
                                }
                                else
                                {
                                    PanelLogger.LogWarn($"[View] Fallback mesh creation failed for {observerId}. Keeping original (even with 0 faces).");
                                    PanelLogger.LogToViewStudyLog(
                                        $"Fallback mesh FAILED for {observerId} — geometry type={rhinoObject.Geometry?.GetType().Name}",
                                        "run", "fallback-fail");
                                }
                            }
                        }

                        if (mesh is not null)
                        {
                            // Diagnostic: report actual visibility value range
                            if (result.VisibilityValues is { Length: > 0 })
                            {
                                // Min, Max and Average each scan the array. This block only writes
                                // logs and does not change the mesh or its values.
                                float minVis = result.VisibilityValues.Min();
                                float maxVis = result.VisibilityValues.Max();
                                float avgVis = result.VisibilityValues.Average();
                                PanelLogger.LogDebug($"ViewStudy: {result.ObserverName} visibility range: {minVis:F1}%-{maxVis:F1}% (avg: {avgVis:F1}%)");
                                PanelLogger.LogToViewStudyLog(
                                    $"Observer={result.ObserverName} vis={minVis:F1}%-{maxVis:F1}% avg={avgVis:F1}% mesh V={mesh.Vertices.Count} F={mesh.Faces.Count}",
                                    "run", "result");
                            }
                            // Meshes are keyed by observer ID, so a repeated ObserverId replaces
                            // the earlier entry. The stored values are the mesh's own colorValues
                            // when they match its vertices one to one (for example 400 values for
                            // 400 vertices); otherwise the raw visibility values are stored.
                            coloredMeshes[observerId] = mesh;
                            // Store original visibility values for clamping
                            if (colorValues is not null &&
                                colorValues.Length == mesh.Vertices.Count)
                                meshValuesDict[observerId] = colorValues;
                            else if (result.VisibilityValues is { Length: > 0 })
                                meshValuesDict[observerId] = result.VisibilityValues;
                        }
                    }
                }

                // Update the conduit with all colored meshes
                ViewStudyHighlightConduit.SetColoredMeshes(coloredMeshes, meshValuesDict);
                ViewStudyHighlightConduit.RequestRedraw(true);

                // Reapply the last known clamp window so the freshly-swapped meshes keep
                // the user's clamp instead of resetting to the default range.
                if (_lastClampMin is float clampMin && _lastClampMax is float clampMax)
                    ViewStudyHighlightConduit.ApplyClamp(clampMin, clampMax);

                // Save results and config to persistent storage
                ViewStudyStateManager.Instance.SaveConfig(config);
                // Config and results are persisted only after the meshes are handed to the
                // conduit. UpdateVisualizationOnly later recolors from these cached results.
                ViewStudyStateManager.Instance.SaveResults(results);

                // The config just used becomes the default for later requests that omit one.
                _currentConfig = config;

                // Store snapshot manager state
                _snapshotManager.StoreResult(results, config);

                PanelLogger.LogInfo($"ViewStudyHandler: Analysis complete - {results.Count} observers processed, conduit enabled with {coloredMeshes.Count} meshes");
                PanelLogger.LogToViewStudyLog($"RunViewStudy DONE: observers={results.Count} meshes={coloredMeshes.Count}", "run", "complete");

                return new RunViewStudyResponse
                {
                    Success = true,
                    Message = $"View analysis complete for {results.Count} observers",
                    Results = results,
                    Config = config,
                    DocSerial = CurrentDocSerial()
                };
            }
            catch (Exception ex)
            {
                // Only the exception message is logged and returned; the stack trace is not kept.
                PanelLogger.LogError("ViewStudyHandler: Analysis failed: " + ex.Message);
                return new RunViewStudyResponse { Success = false, Error = ex.Message, DocSerial = CurrentDocSerial() };
            }
        }

        /// <summary>Handles request to enable live view study mode.</summary>
        public async Task<EnableLiveViewStudyResponse> HandleEnableLiveViewStudyAsync(EnableLiveViewStudyRequest request)
        {
            // Awaiting a completed task keeps the async signature while the whole body runs
            // synchronously on the caller's thread, up to and including starting the
            // fire-and-forget first analysis.
            await Task.CompletedTask;

            try
            {
                PanelLogger.LogInfo("ViewStudyHandler: EnableLive — entering handler");
                // Each step is followed by Flush so the log records how far enabling got, even if
                // a later step hangs or fails.
                PanelLogger.Flush();

                var config = request.Config ?? _currentConfig;
                if (config == null)
                {
                    return new EnableLiveViewStudyResponse { Success = false, Error = "No config provided", DocSerial = CurrentDocSerial() };
                }

                // Missing group-name lists become empty lists and replace any earlier bindings, so
                // RefreshFromGroupResolver only re-resolves roles this request bound by name.
                _observerGroupNames = request.ObserverGroupNames ?? new List<string>();
                _targetGroupNames = request.TargetGroupNames ?? new List<string>();
                _obstacleGroupNames = request.ObstacleGroupNames ?? new List<string>();

                // Group-name resolution wins when provided; the raw ID lists remain as a
                // fallback for callers that pass concrete selections.
                _observerIds = ResolveSelection(request.ObserverGroupNames, request.ObserverObjectIds);
                _targetIds = ResolveSelection(request.TargetGroupNames, request.TargetObjectIds);
                _obstacleIds = ResolveSelection(request.ObstacleGroupNames, request.ObstacleObjectIds);

                PanelLogger.LogInfo($"ViewStudyHandler: EnableLive — resolved {_observerIds.Count} observers, {_targetIds.Count} targets, {_obstacleIds.Count} obstacles (groupNames={_observerGroupNames.Count}/{_targetGroupNames.Count}/{_obstacleGroupNames.Count})");
                PanelLogger.Flush();

                // Only observers are required here. Unlike a one-shot run, an empty target list is
                // accepted and passed on to the watcher and the analyzer.
                if (!_observerIds.Any())
                {
                    return new EnableLiveViewStudyResponse { Success = false, Error = "No observer surfaces provided", DocSerial = CurrentDocSerial() };
                }

                // The config, request and live flag are committed before OptiX initialization, so
                // these fields already hold the new request if initialization then fails.
                _currentConfig = config;
                _lastLiveRequest = request;
                _isLiveMode = true;

                // Initialise OptiX
                PanelLogger.LogInfo("ViewStudyHandler: EnableLive — checking OptiX");
                PanelLogger.Flush();
                if (!OptiXLifecycleManager.Instance.IsInitialized)
                {
                    PanelLogger.LogInfo("ViewStudyHandler: EnableLive — initializing OptiX");
                    if (!OptiXLifecycleManager.Instance.Initialize())
                    {
                        return new EnableLiveViewStudyResponse
                        {
                            Success = false,
                            Error = "OptiX initialization failed: " + OptiXLifecycleManager.Instance.LastError,
                            DocSerial = CurrentDocSerial()
                        };
                    }
                }

                PanelLogger.LogInfo("ViewStudyHandler: EnableLive — saving state");
                // Save state
                ViewStudyStateManager.Instance.SaveConfig(config);
                // The resolved IDs are persisted with the group names and visualization settings;
                // LoadPersistedState reads IDs and settings back to rebuild live mode for the
                // document.
                ViewStudyStateManager.Instance.SaveLiveModeState(
                    _isLiveMode, _observerIds, _targetIds, _obstacleIds,
                    request.InvalidationRadius, request.UseFaceColoring,
                    request.ShowEdges, request.EdgeThickness, request.EdgeColor,
                    _observerGroupNames, _targetGroupNames, _obstacleGroupNames);

                PanelLogger.LogInfo("ViewStudyHandler: Enabling live mode...");
                PanelLogger.Flush();
                PanelLogger.LogToViewStudyLog($"ACTIVATE: observers={_observerIds.Count} targets={_targetIds.Count} obstacles={_obstacleIds.Count} spacing={config.TargetSpacing} invalidRadius={request.InvalidationRadius}", "live", "activate");

                // Disable all other conduits before the first analysis so ViewStudy owns the
                // viewport when results land.
                PanelLogger.LogInfo("ViewStudyHandler: EnableLive — clearing other conduits");
                PanelLogger.Flush();
                RhinoApp.InvokeOnUiThread(() =>
                {
                    // Clear AND disable SunStudy so the conduit is removed entirely from drawing.
                    Normero.Features.SunStudy.Visualization.SunStudyHighlightConduit.Clear();
                    Normero.Features.SunStudy.Visualization.SunStudyHighlightConduit.Disable();
                    // The noise-map conduit is reached through Instance, which may be null, hence
                    // the null-conditional call; SunStudy is both cleared and disabled.
                    Normero.Features.Acoustics.Visualization.NoiseMapConduit.Instance?.SafeDisable();
                }
                );
                PanelLogger.LogInfo("ViewStudyHandler: EnableLive — conduits cleared, enabling watcher");
                PanelLogger.Flush();

                // Enable object watcher; events go through the safe re-analysis wrapper.
                ViewStudyWatcherService.Instance.Enable(_observerIds, _targetIds, _obstacleIds, config, () =>
                {
                    // Every watched change goes through SafeTriggerReanalysisAsync, whose
                    // single-slot queue collapses a burst of events into at most one extra run.
                    // RefreshFromGroupResolver is passed so the watcher can refresh the ID lists
                    // after membership edits.
                    _ = SafeTriggerReanalysisAsync();
                }, _observerGroupNames, _targetGroupNames, _obstacleGroupNames, RefreshFromGroupResolver);

                // NOW run initial analysis after watcher is enabled
                PanelLogger.LogInfo("ViewStudyHandler: EnableLive — watcher enabled, starting initial analysis");
                PanelLogger.Flush();
                // Fire-and-forget: the response returns before the first analysis finishes, and
                // the panel follows progress through the viewstudy-analysis-state messages.
                _ = SafeTriggerReanalysisAsync();

                PanelLogger.LogInfo("ViewStudyHandler: EnableLive — returning success");
                PanelLogger.Flush();
                return new EnableLiveViewStudyResponse { Success = true, IsLiveMode = true, DocSerial = CurrentDocSerial() };
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("ViewStudyHandler: Failed to enable live mode: " + ex.Message);

                return new EnableLiveViewStudyResponse { Success = false, Error = ex.Message, DocSerial = CurrentDocSerial() };
            }
        }

        /// <summary>
        /// Re-resolves group-name bindings into the parallel object-ID lists. Invoked by the
        /// watcher service after a membership edit. Keeping the IDs in sync means the next
        /// analysis pass picks up the new membership.
        /// </summary>
        private void RefreshFromGroupResolver()
        {
            try
            {
                // With no group bindings at all, the explicit ID selection stands, and nothing is
                // re-resolved or persisted.
                if (_observerGroupNames.Count == 0 && _targetGroupNames.Count == 0 && _obstacleGroupNames.Count == 0)
                    return;

                // A role is re-resolved only when it has names, so a role chosen by raw IDs keeps
                // its current IDs.
                if (_observerGroupNames.Count > 0)
                    _observerIds = Semantic.Services.GroupResolver.ResolveToIds(_observerGroupNames, null);
                if (_targetGroupNames.Count > 0)
                    _targetIds = Semantic.Services.GroupResolver.ResolveToIds(_targetGroupNames, null);
                if (_obstacleGroupNames.Count > 0)
                    _obstacleIds = Semantic.Services.GroupResolver.ResolveToIds(_obstacleGroupNames, null);

                // When _lastLiveRequest is null, the settings saved below fall back to the literal
                // defaults shown, so this save does not depend on a live request existing.
                PanelLogger.LogInfo($"ViewStudy: group membership refresh — observers={_observerIds.Count} targets={_targetIds.Count} obstacles={_obstacleIds.Count}");
                // Persist so a panel reload sees the same selection the analyzer just adopted.
                ViewStudyStateManager.Instance.SaveLiveModeState(
                    _isLiveMode, _observerIds, _targetIds, _obstacleIds,
                    _lastLiveRequest?.InvalidationRadius ?? 200f,
                    _lastLiveRequest?.UseFaceColoring ?? false,
                    _lastLiveRequest?.ShowEdges ?? true,
                    _lastLiveRequest?.EdgeThickness ?? 1.0f,
                    _lastLiveRequest?.EdgeColor ?? "#80808080",
                    _observerGroupNames, _targetGroupNames, _obstacleGroupNames);
            }
            catch (Exception ex)
            {
                // Failures are only logged. Any ID list already reassigned before the exception
                // keeps its new value.
                PanelLogger.LogError("ViewStudy: RefreshFromGroupResolver failed: " + ex.Message);
            }
        }

        /// <summary>Handles request to disable live view study mode.</summary>
        public Task<DisableLiveViewStudyResponse> HandleDisableLiveViewStudyAsync(DisableLiveViewStudyRequest request)
        {
            // Clearing the live flag first means TriggerReanalysisAsync returns at its first
            // check, and a running analysis' finally block sees live mode off and starts no
            // follow-up.
            _isLiveMode = false;

            // Cancelling under the lock stops an in-flight live run from pushing meshes, since
            // that run checks the token after GPU work, during mesh building, and on the UI thread
            // before touching the conduit. The queued flag is cleared too. The idle message sent
            // just after is needed because a cancelled run skips its own completion message, and
            // the panel would otherwise keep showing an analysis in progress.
            lock (_cancellationLock)
            {
                _analysisCancellation?.Cancel();
                _analysisCancellation?.Dispose();
                _analysisCancellation = null;
                _reanalysisQueued = false;
            }

            // Send final analysis state update to ensure UI updates
            SendAnalysisStateUpdate(false);

            // The lists are cleared in place rather than replaced with new ones.
            _observerIds.Clear();
            _targetIds.Clear();
            _obstacleIds.Clear();

            // Both the persisted live state and the cached results are cleared, so a later
            // recolor-only update finds nothing cached and falls back to full analysis.
            ViewStudyStateManager.Instance.ClearLiveModeState();
            ViewStudyStateManager.Instance.ClearResults();
            ViewStudyWatcherService.Instance.Disable();

            // Clear visualization
            ViewStudyHighlightConduit.Clear();
            ViewStudyHighlightConduit.Disable();
            ViewStudyHighlightConduit.RequestRedraw(false);

            PanelLogger.LogInfo("ViewStudyHandler: Live mode disabled and visualization cleared");
            PanelLogger.LogToViewStudyLog("DEACTIVATE: live mode disabled, conduit cleared", "live", "deactivate");

            // Unlike the other handlers, this body has no try block, so exceptions from the calls
            // above reach the caller; otherwise it always reports success.
            return Task.FromResult(new DisableLiveViewStudyResponse { Success = true, IsLiveMode = false });
        }

        /// <summary>Handles request to update live view study parameters.</summary>
        public async Task<UpdateLiveViewStudyResponse> HandleUpdateLiveViewStudyAsync(UpdateLiveViewStudyRequest request)
        {
            // Yield the UI thread so queued RhinoApp.InvokeOnUiThread callbacks can run.
            await Task.Yield();

            try
            {
                // A config is mandatory here. Unlike enable, there is no fallback to the stored
                // config.
                if (request.Config == null)
                {
                    return new UpdateLiveViewStudyResponse { Success = false, Error = "No config provided", DocSerial = CurrentDocSerial() };
                }

                // The config is stored even when live mode is off or no live request exists, so a
                // later request that omits its config picks this one up.
                _currentConfig = request.Config;

                // Detect whether the client expressed a new selection, through group names or
                // explicit IDs.
                bool groupNamesProvided =
                    (request.ObserverGroupNames != null && request.ObserverGroupNames.Count > 0) ||
                    (request.TargetGroupNames != null && request.TargetGroupNames.Count > 0) ||
                    (request.ObstacleGroupNames != null && request.ObstacleGroupNames.Count > 0) ||
                    request.ObserverObjectIds != null || request.TargetObjectIds != null || request.ObstacleObjectIds != null;

                // Always persist the names verbatim, even if empty — empty-list semantics are
                // "user explicitly cleared the group binding", which is meaningful state.
                if (request.ObserverGroupNames != null) _observerGroupNames = request.ObserverGroupNames;
                // groupNamesProvided above is true for any non-empty group list or any non-null ID
                // list, even an empty one: ObserverObjectIds = [] alone sets it.
                if (request.TargetGroupNames != null) _targetGroupNames = request.TargetGroupNames;
                if (request.ObstacleGroupNames != null) _obstacleGroupNames = request.ObstacleGroupNames;

                // A role is re-resolved only when the request mentions it. Sending an empty group
                // list with no IDs makes that role's selection empty, while omitting both leaves
                // the current IDs.
                if (request.ObserverGroupNames != null || request.ObserverObjectIds != null)
                    _observerIds = ResolveSelection(request.ObserverGroupNames, request.ObserverObjectIds);
                if (request.TargetGroupNames != null || request.TargetObjectIds != null)
                    _targetIds = ResolveSelection(request.TargetGroupNames, request.TargetObjectIds);
                if (request.ObstacleGroupNames != null || request.ObstacleObjectIds != null)
                    _obstacleIds = ResolveSelection(request.ObstacleGroupNames, request.ObstacleObjectIds);

                // Without a prior enable there is nothing to update in place. The method then
                // stores only the config and selection and returns success without analysis or
                // recoloring.
                if (_lastLiveRequest != null)
                {
                    // Check if only visualization properties changed (no geometry changes needed)
                    bool visualizationOnlyChange = IsVisualizationOnlyChange(request);

                    // Both this check and the one above compare against _lastLiveRequest before it
                    // is overwritten below; done after the assignments, they would always find
                    // equal lists.
                    bool selectionChanged = groupNamesProvided && (
                        ListsDiffer(request.ObserverObjectIds, _lastLiveRequest.ObserverObjectIds) ||
                        ListsDiffer(request.TargetObjectIds, _lastLiveRequest.TargetObjectIds) ||
                        ListsDiffer(request.ObstacleObjectIds, _lastLiveRequest.ObstacleObjectIds) ||
                        ListsDiffer(request.ObserverGroupNames, _lastLiveRequest.ObserverGroupNames) ||
                        ListsDiffer(request.TargetGroupNames, _lastLiveRequest.TargetGroupNames) ||
                        ListsDiffer(request.ObstacleGroupNames, _lastLiveRequest.ObstacleGroupNames));

                    // The stored request is changed in place. Selection lists are copied over only
                    // when the request carries them, so an omitted list keeps its previous value
                    // for later comparisons.
                    _lastLiveRequest.Config = _currentConfig;
                    _lastLiveRequest.UseFaceColoring = request.UseFaceColoring;
                    _lastLiveRequest.ShowEdges = request.ShowEdges;
                    _lastLiveRequest.EdgeThickness = request.EdgeThickness;
                    _lastLiveRequest.EdgeColor = request.EdgeColor;
                    _lastLiveRequest.GradientColors = request.GradientColors;

                    if (request.ObserverObjectIds != null) _lastLiveRequest.ObserverObjectIds = request.ObserverObjectIds;
                    if (request.TargetObjectIds != null) _lastLiveRequest.TargetObjectIds = request.TargetObjectIds;
                    if (request.ObstacleObjectIds != null) _lastLiveRequest.ObstacleObjectIds = request.ObstacleObjectIds;
                    if (request.ObserverGroupNames != null) _lastLiveRequest.ObserverGroupNames = request.ObserverGroupNames;
                    if (request.TargetGroupNames != null) _lastLiveRequest.TargetGroupNames = request.TargetGroupNames;
                    if (request.ObstacleGroupNames != null) _lastLiveRequest.ObstacleGroupNames = request.ObstacleGroupNames;

                    // Save updated state to persistence
                    if (_isLiveMode)
                    {
                        // Persisting, re-binding the watcher, and re-analysis or recoloring happen
                        // only in live mode; outside it, only the in-memory state above changes.
                        ViewStudyStateManager.Instance.SaveConfig(_currentConfig);
                        ViewStudyStateManager.Instance.SaveLiveModeState(
                            _isLiveMode, _observerIds, _targetIds, _obstacleIds,
                            request.InvalidationRadius, request.UseFaceColoring,
                            request.ShowEdges, request.EdgeThickness, request.EdgeColor,
                            _observerGroupNames, _targetGroupNames, _obstacleGroupNames);

                        // Re-bind the doc-event watcher if the selection changed.
                        if (selectionChanged)
                        {
                            // A selection change re-enables the watcher with the new lists and the
                            // same callbacks; otherwise only the watcher's config is refreshed.
                            ViewStudyWatcherService.Instance.Enable(
                                _observerIds, _targetIds, _obstacleIds, _currentConfig,
                                () => { _ = SafeTriggerReanalysisAsync(); },
                                _observerGroupNames, _targetGroupNames, _obstacleGroupNames,
                                RefreshFromGroupResolver);
                        }
                        else
                        {
                            ViewStudyWatcherService.Instance.UpdateConfig(_currentConfig);
                        }

                        // Example: changing only EdgeColor or MinVisibility keeps
                        // IsVisualizationOnlyChange true and recolors the cached results, while
                        // changing TargetSpacing makes it false and starts a full re-analysis.
                        if (visualizationOnlyChange)
                        {
                            // *** Fast path: Update visualization without re-analysis ***
                            UpdateVisualizationOnly();
                        }
                        else
                        {
                            // Trigger re-analysis with updated config
                            _ = SafeTriggerReanalysisAsync();
                        }
                    }
                }

                return new UpdateLiveViewStudyResponse { Success = true, DocSerial = CurrentDocSerial() };
            }
            catch (Exception ex)
            {
                // Exceptions are returned as errors without being logged.
                return new UpdateLiveViewStudyResponse { Success = false, Error = ex.Message, DocSerial = CurrentDocSerial() };
            }
        }

        /// <summary>Handles request to get current view study state.</summary>
        public Task<GetViewStudyStateResponse> HandleGetViewStudyStateAsync(GetViewStudyStateRequest request)
        {
            try
            {
                // Everything reported comes from the state manager rather than this handler's
                // fields, so it reflects what was last persisted.
                var snapshot = ViewStudyStateManager.Instance.GetStateSnapshot();
                var (cachedResults, lastTime) = ViewStudyStateManager.Instance.GetCachedResults();
                var (observerNames, targetNames, obstacleNames) = ViewStudyStateManager.Instance.GetLiveModeGroupNames();

                // Empty group-name lists are mapped to null, so the panel receives no list rather
                // than an empty one.
                return Task.FromResult(new GetViewStudyStateResponse
                {
                    Success = true,
                    Config = snapshot.Config,
                    IsLiveMode = snapshot.IsLiveMode,
                    ObserverCount = snapshot.ObserverCount,
                    TargetCount = snapshot.TargetCount,
                    ObstacleCount = snapshot.ObstacleCount,
                    InvalidationRadius = snapshot.InvalidationRadius,
                    UseFaceColoring = snapshot.UseFaceColoring,
                    ShowEdges = snapshot.ShowEdges,
                    EdgeThickness = snapshot.EdgeThickness,
                    EdgeColor = snapshot.EdgeColor,
                    CachedResults = cachedResults,
                    LastAnalysisTime = lastTime,
                    ObserverGroupNames = observerNames.Count > 0 ? observerNames : null,
                    TargetGroupNames = targetNames.Count > 0 ? targetNames : null,
                    ObstacleGroupNames = obstacleNames.Count > 0 ? obstacleNames : null,
                    DocSerial = CurrentDocSerial()
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"ViewStudyHandler: Failed to get state: {ex.Message}");
                return Task.FromResult(new GetViewStudyStateResponse
                {
                    Success = false,
                    Error = ex.Message,
                    DocSerial = CurrentDocSerial()
                });
            }
        }

        /// <summary>Updates visualization clamping without re-analysis.</summary>
        public Task<UpdateViewStudyClampResponse> HandleUpdateViewStudyClampAsync(UpdateViewStudyClampRequest request)
        {
            try
            {
                // Persist for future re-applies (e.g., after live re-analysis)
                _lastClampMin = request.ClampMin;
                // The window is stored before ApplyClamp runs, so it is kept even if that call
                // throws. The one-shot, live, recolor-only and snapshot display paths re-apply it
                // after swapping meshes; the diff display does not.
                _lastClampMax = request.ClampMax;

                // The value ApplyClamp returns is passed to the panel unchanged as
                // PercentageInRange.
                var percentage = ViewStudyHighlightConduit.ApplyClamp(
                    request.ClampMin, request.ClampMax);

                return Task.FromResult(new UpdateViewStudyClampResponse
                {
                    Success = true,
                    PercentageInRange = percentage
                });
            }
            catch (Exception ex)
            {
                return Task.FromResult(new UpdateViewStudyClampResponse
                {
                    Success = false,
                    Error = ex.Message
                });
            }
        }

        /// <summary>Catch-all wrapper so unhandled exceptions in TriggerReanalysisAsync
        /// are logged instead of escaping fire-and-forget calls.</summary>
        private async Task SafeTriggerReanalysisAsync()
        {
            // Every call site discards the returned task, so this catch is the only place an
            // escaping exception is observed. It logs the type, message and stack and then
            // swallows the exception.
            try
            {
                await TriggerReanalysisAsync();
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"ViewStudyHandler: UNHANDLED in TriggerReanalysisAsync: {ex.GetType().Name}: {ex.Message}");
                PanelLogger.LogError($"ViewStudyHandler: Stack: {ex.StackTrace}");
                // Flush is wrapped so that a logging failure cannot throw out of the catch block
                // itself.
                try { PanelLogger.Flush(); } catch { }
            }
        }

        /// <summary>Triggers re-analysis in live mode.</summary>
        private async Task TriggerReanalysisAsync()
        {
            // Runs only after an enable, or a restore in LoadPersistedState, has set config, live
            // flag and live request. Otherwise the trigger is ignored and nothing is queued.
            if (_currentConfig == null || !_isLiveMode || _lastLiveRequest == null)
                return;

            // Single-slot pending pattern: while one analysis is running, further triggers only
            // queue one re-run. See the `finally` below for the re-arm logic that kicks the
            // queued re-run once this analysis completes.
            lock (_cancellationLock)
            {
                // Example: run A is active and two watcher events arrive. Both set the same flag,
                // so when A ends exactly one follow-up run starts, not two.
                if (_analysisRunning)
                {
                    _reanalysisQueued = true;
                    PanelLogger.LogInfo("ViewStudyHandler: TriggerReanalysis — analysis already running, queued re-run");
                    return;
                }
                // Claiming the slot also clears any stale queued flag, since this run reads the
                // latest fields when it starts.
                _analysisRunning = true;
                _reanalysisQueued = false;
            }

            PanelLogger.LogInfo("ViewStudyHandler: TriggerReanalysis — starting");

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                // This exit comes before the try whose finally normally releases the slot, so the
                // running flag is reset here. No queued trigger is re-run from this path.
                lock (_cancellationLock) { _analysisRunning = false; }
                return;
            }

            CancellationToken token;
            lock (_cancellationLock)
            {
                // Only one run holds the slot, so the previous source belongs to a finished run.
                // Disposing it before replacing it keeps a single source alive at a time.
                _analysisCancellation?.Dispose();
                _analysisCancellation = new CancellationTokenSource();
                token = _analysisCancellation.Token;
            }

            try
            {
                // Notify UI that analysis is starting
                SendAnalysisStateUpdate(true);

                // *** Serialize GPU work through the shared semaphore (see OptiXLifecycleManager.GpuAnalysisSemaphore) ***
                PanelLogger.LogInfo("ViewStudyHandler: TriggerReanalysis — waiting for GPU semaphore");
                try { PanelLogger.Flush(); } catch { }
                // Waiting with the token lets a disable abort the wait. The resulting
                // OperationCanceledException is handled below as a normal cancellation, and
                // because the semaphore was not taken, nothing is released for it.
                await OptiXLifecycleManager.GpuAnalysisSemaphore.WaitAsync(token);
                PanelLogger.LogInfo("ViewStudyHandler: TriggerReanalysis — GPU semaphore acquired, starting analysis");
                try { PanelLogger.Flush(); } catch { }

                List<ViewStudyResult> results;
                try
                {
                    // The lambda reads the fields when it runs, so selection changes made by an
                    // update while this run waited are used. Passing the token to Task.Run also
                    // drops a run that was cancelled before it started.
                    results = await Task.Run(() =>
                        ViewStudyAnalyzer.AnalyzeVisibility(doc, _observerIds, _targetIds, _obstacleIds, _currentConfig, token), token);
                }
                finally
                {
                    OptiXLifecycleManager.GpuAnalysisSemaphore.Release();
                    PanelLogger.LogInfo("ViewStudyHandler: TriggerReanalysis — GPU semaphore released");
                }

                // Check cancellation after analysis
                if (token.IsCancellationRequested)
                {
                    PanelLogger.LogDebug("ViewStudyHandler: Analysis cancelled after GPU work, skipping mesh generation");
                    return; // Don't update conduit if cancelled — old meshes remain visible
                }

                // Enrich each result with composite quality metrics.
                EnrichWithQualityMetrics(doc, results, _targetIds);

                // Mesh fallback needs document geometry (access only on the UI thread)
                var fallbackGeometryLive = new Dictionary<Guid, Rhino.Geometry.GeometryBase?>();
                if (doc != null)
                {
                    // Geometry is duplicated on the UI thread and handed back through a
                    // TaskCompletionSource, so the mesh build below works on copies rather than
                    // live document objects. The await does not capture the context.
                    var tcs = new TaskCompletionSource<Dictionary<Guid, Rhino.Geometry.GeometryBase?>>();
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        try
                        {
                            var localDict = new Dictionary<Guid, Rhino.Geometry.GeometryBase?>();
                            foreach (var result in results)
                            {
                                if (Guid.TryParse(result.ObserverId, out var observerId))
                                {
                                    var rhinoObject = doc.Objects.FindId(observerId);
                                    localDict[observerId] = rhinoObject?.Geometry?.Duplicate();
                                }
                            }
                            tcs.SetResult(localDict);
                        }
                        catch (Exception ex)
                        {
                            // An exception inside the UI callback faults the task instead of
                            // escaping on the UI thread.
                            tcs.SetException(ex);
                        }
                    });

                    try
                    {
                        // If collecting the geometry fails, the empty dictionary stays, and
                        // observers with no grid faces keep their zero-face mesh.
                        fallbackGeometryLive = await tcs.Task.ConfigureAwait(false);
                    }
                    catch { }
                }

                // Create colored meshes for each observer
                var coloredMeshes = new Dictionary<Guid, Rhino.Geometry.Mesh>();
                var liveValuesDict = new Dictionary<Guid, float[]>();

                foreach (var result in results)
                {
                    // Check cancellation during mesh generation loop
                    if (token.IsCancellationRequested)
                    {
                        PanelLogger.LogDebug($"ViewStudyHandler: Analysis cancelled during mesh generation ({coloredMeshes.Count}/{results.Count} meshes built)");
                        // Only meshes built in this run are disposed; the conduit keeps showing
                        // the previous run's meshes.
                        foreach (var existingMesh in coloredMeshes.Values)
                            existingMesh?.Dispose(); // Dispose the incomplete meshes
                        return;
                    }

                    if (Guid.TryParse(result.ObserverId, out var observerId))
                    {
                        // Use gradient colors from request, or fall back to default
                        var colors = (_lastLiveRequest.GradientColors?.Select(c => ParseRGBAHex(c)).ToArray())
                            ?? VisibilityGradient;
                        // Palette, face coloring and bounds come from the stored live request and
                        // the current config as they are at this point, so a viz-only update made
                        // during the GPU work is already reflected.
                        var (mesh, colorValues) = ViewStudyAnalyzer.CreateColoredMesh(result, colors,
                            _currentConfig.MinVisibility, _currentConfig.MaxVisibility,
                            _lastLiveRequest.UseFaceColoring);

                        // Unlike the one-shot path, this fallback uses the geometry copies
                        // gathered above; an observer missing from that dictionary keeps its
                        // zero-face mesh.
                        if (mesh is not null && mesh.Faces.Count == 0 && fallbackGeometryLive.TryGetValue(observerId, out var fallbackGeometry) && fallbackGeometry != null)
                        {
                            PanelLogger.LogWarn($"[View] No grid topology for {observerId}; using fallback geometry mesh.");
                            var surfacePoints = result.SurfacePoints ?? result.ObserverPoints;
                            if (surfacePoints != null && surfacePoints.Length >= 3 && result.VisibilityValues != null)
                            {
                                var pts = new List<Point3d>();
                                for (int i = 0; i < surfacePoints.Length; i += 3)
                                    pts.Add(new Point3d(surfacePoints[i], surfacePoints[i + 1], surfacePoints[i + 2]));

                                var fallbackColors = (_lastLiveRequest.GradientColors?.Select(c => ParseRGBAHex(c)).ToArray())
                                    ?? VisibilityGradient;

                                var fallbackMesh = Normero.Core.Geometry.StudyMeshFallback.CreateColoredMeshFromGeometry(
                                    fallbackGeometry, pts, result.VisibilityValues,
                                    fallbackColors, _currentConfig.MinVisibility, _currentConfig.MaxVisibility,
                                    out var fallbackColorValues);

                                if (fallbackMesh != null)
                                {
                                    mesh.Dispose();
                                    mesh = fallbackMesh;
                                    colorValues = fallbackColorValues;
                                }
                                else
                                {
                                    PanelLogger.LogWarn($"[View] Fallback mesh creation failed for {observerId}. Keeping original (even with 0 faces).");
                                }
                            }
                        }

                        if (mesh is not null)
                        {
                            // Diagnostic: report actual visibility value range
                            if (result.VisibilityValues is { Length: > 0 })
                            {
                                float minVis = result.VisibilityValues.Min();
                                float maxVis = result.VisibilityValues.Max();
                                float avgVis = result.VisibilityValues.Average();
                                PanelLogger.LogDebug($"ViewStudy: {result.ObserverName} visibility range: {minVis:F1}%-{maxVis:F1}% (avg: {avgVis:F1}%)");
                            }
                            coloredMeshes[observerId] = mesh;
                            // Same rule as a one-shot run: the per-vertex values are kept when
                            // their count matches the vertices, otherwise the raw visibility
                            // values.
                            if (colorValues is not null && colorValues.Length == mesh.Vertices.Count)
                                liveValuesDict[observerId] = colorValues;
                            else if (result.VisibilityValues is { Length: > 0 })
                                liveValuesDict[observerId] = result.VisibilityValues;
                        }
                    }
                }

                // Final cancellation check before updating conduit
                if (token.IsCancellationRequested)
                {
                    PanelLogger.LogDebug("ViewStudyHandler: Analysis cancelled before conduit update, disposing new meshes only");
                    foreach (var mesh in coloredMeshes.Values)
                        mesh?.Dispose();
                    return; // Don't update conduit — old meshes remain visible
                }

                // Update ViewStudy conduit on UI thread
                RhinoApp.InvokeOnUiThread(() =>
                {
                    // The UI callback runs later than the checks above, so cancellation is checked
                    // again right before the conduit is touched.
                    if (token.IsCancellationRequested)
                    {
                        PanelLogger.LogDebug("ViewStudyHandler: Analysis cancelled before UI thread update");
                        return;
                    }

                // Enabling, edge settings, new meshes and the clamp are applied in one UI callback
                // and in this order, so the stored clamp lands on the freshly set meshes.
                ViewStudyHighlightConduit.Enable();
                ViewStudyHighlightConduit.SetEdgeSettings(
                    _lastLiveRequest.ShowEdges,
                    _lastLiveRequest.EdgeThickness,
                    ParseRGBAHex(_lastLiveRequest.EdgeColor));

                ViewStudyHighlightConduit.SetColoredMeshes(coloredMeshes, liveValuesDict);
                ViewStudyHighlightConduit.RequestRedraw(true);

                if (_lastClampMin is float clampMin && _lastClampMax is float clampMax)
                    ViewStudyHighlightConduit.ApplyClamp(clampMin, clampMax);

                PanelLogger.LogDebug($"ViewStudyHandler: Successfully updated conduit with {coloredMeshes.Count} meshes");
                });

                // Persist the analysis results so a panel reload comes back to the last
                // computed state. Live mode re-analyses continuously, so this saves on every completion.
                ViewStudyStateManager.Instance.SaveResults(results);

                // Store snapshot manager state
                _snapshotManager.MergeResult(results, _currentConfig);

                // Diagnostic summary of the analysis results
                {
                    // These totals only feed the summary log and the scorecard point count.
                    // totalAvg weights each observer's mean equally, so means of 40 and 60 give 50
                    // whatever the point counts, and it divides by every result, including those
                    // with no values.
                    float totalAvg = 0;
                    float globalMin = float.MaxValue;
                    float globalMax = float.MinValue;
                    int totalVisPoints = 0;
                    foreach (var r in results)
                    {
                        if (r.VisibilityValues is { Length: > 0 })
                        {
                            totalAvg += r.VisibilityValues.Average();
                            var lMin = r.VisibilityValues.Min();
                            var lMax = r.VisibilityValues.Max();
                            if (lMin < globalMin) globalMin = lMin;
                            if (lMax > globalMax) globalMax = lMax;
                            totalVisPoints += r.VisibilityValues.Length;
                        }
                    }
                    if (results.Count > 0) totalAvg /= results.Count;
                    // A sentinel still in place means no observer had values, so that bound logs
                    // as 0 instead of the float extreme.
                    if (globalMin == float.MaxValue) globalMin = 0;
                    if (globalMax == float.MinValue) globalMax = 0;

                    PanelLogger.LogToViewStudyLog(
                        $"LIVE DONE: observers={results.Count} meshes={coloredMeshes.Count} pts={totalVisPoints} vis={globalMin:F1}%-{globalMax:F1}% avg={totalAvg:F1}%",
                        "live", "done");

                    // Push the compact scorecard to the panel for the live-mode InfoBar.
                    var firstQuality = results.FirstOrDefault(r => r.QualityMetrics != null)?.QualityMetrics;
                    // The quality block comes from the first result that has metrics.
                    // averageVisibility is the mean of the per-observer averages, and
                    // analysisDurationMs is the longest observer duration. This send is awaited,
                    // so a bridge failure lands in the catch below after the meshes and results
                    // have already been stored.
                    await _bridge.SendMessageAsync("viewstudy-live-results", new
                    {
                        observerCount = results.Count,
                        pointCount = totalVisPoints,
                        averageVisibility = results.Count > 0 ? results.Average(r => r.AverageVisibility) : 0f,
                        analysisDurationMs = results.Count > 0 ? results.Max(r => r.AnalysisDurationMs) : 0L,
                        quality = firstQuality == null ? null : new
                        {
                            compositeScore = firstQuality.CompositeScore,
                            tier = firstQuality.EN17037Tier.ToString(),
                            leedTypes = firstQuality.LEED.TypeCount,
                            leedHasWater = firstQuality.LEED.IsQualityView,
                            greenView = firstQuality.Content.GreenViewIndex,
                            skyFraction = firstQuality.Content.SkyFraction,
                            buildingFraction = firstQuality.Content.BuildingViewFactor,
                            waterFraction = firstQuality.Content.WaterViewIndex,
                            groundFraction = firstQuality.Content.GroundFraction,
                            infrastructureFraction = firstQuality.Content.InfrastructureFraction,
                            layerCount = firstQuality.Content.LayerCount,
                            shannon = firstQuality.Diversity.ShannonIndex,
                            simpson = firstQuality.Diversity.SimpsonIndex,
                            evenness = firstQuality.Diversity.Evenness,
                            richness = firstQuality.Diversity.Richness,
                            depthMinMeters = firstQuality.Depth.MinDepth,
                            depthMaxMeters = firstQuality.Depth.MaxDepth,
                            depthMeanMeters = firstQuality.Depth.MeanDepth,
                            depthFractionBeyondWellbeing = firstQuality.Depth.FractionBeyond7_5m,
                        },
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // Analysis was cancelled - this is normal during rapid parameter changes
                PanelLogger.LogDebug("ViewStudyHandler: Analysis cancelled via OperationCanceledException - newer parameters received or live mode disabled");
            }
            catch (Exception ex)
            {
                // Other failures are written to both logs. The finally still releases the slot, so
                // later triggers run normally.
                PanelLogger.LogError("ViewStudyHandler: Live re-analysis failed: " + ex.Message);
                PanelLogger.LogToViewStudyLog("ERROR " + ex.Message, "live", "error");
            }
            finally
            {
                // Skipped when cancelled because the disable handler has already sent the idle
                // state.
                if (!token.IsCancellationRequested)
                {
                    // Notify UI that analysis is complete (only if not cancelled).
                    SendAnalysisStateUpdate(false);
                }

                // Release the single-slot claim and re-arm queued re-runs. Every code path
                // that exits TriggerReanalysisAsync after the claim drains here exactly once.
                bool shouldFollowUp;
                lock (_cancellationLock)
                {
                    _analysisRunning = false;
                    // A follow-up needs both a queued trigger and live mode still on. Disabling
                    // also clears the queued flag, so a disable never leaves a re-run behind.
                    shouldFollowUp = _reanalysisQueued && _isLiveMode;
                    _reanalysisQueued = false;
                }

                // Outside the lock to avoid holding while we Task.Run again.
                if (shouldFollowUp)
                {
                    PanelLogger.LogInfo("ViewStudyHandler: Queued re-analysis detected, starting follow-up run");
                    _ = SafeTriggerReanalysisAsync();
                }
            }
        }

        /// <summary>Sends analysis state update to the panel UI.</summary>
        private void SendAnalysisStateUpdate(bool isAnalyzing)
        {
            try
            {
                // The send is not awaited. The catch only sees exceptions thrown while starting
                // it, not a later failure of the returned task.
                _ = _bridge.SendMessageAsync("viewstudy-analysis-state", new
                {
                    isAnalyzing = isAnalyzing
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogDebug($"ViewStudyHandler: Failed to send state update: {ex.Message}");
            }
        }

        /// <summary>Determines if the update is only for visualization properties (no geometry/config changes).</summary>
        private bool IsVisualizationOnlyChange(UpdateLiveViewStudyRequest request)
        {
            // With no stored request there is nothing to compare against, so a full re-analysis is
            // assumed. A list the request omits (null) differs from a stored non-null list, so
            // leaving out the observer IDs counts as a selection change.
            if (_lastLiveRequest == null)
                return false;

            // If scene-changing inputs differ, it's not a visualization-only change. Either an
            // explicit-ID list or a group-name list can express the selection, so check both.
            if (ListsDiffer(request.ObserverObjectIds, _lastLiveRequest.ObserverObjectIds) ||
                ListsDiffer(request.TargetObjectIds, _lastLiveRequest.TargetObjectIds) ||
                ListsDiffer(request.ObstacleObjectIds, _lastLiveRequest.ObstacleObjectIds) ||
                ListsDiffer(request.ObserverGroupNames, _lastLiveRequest.ObserverGroupNames) ||
                ListsDiffer(request.TargetGroupNames, _lastLiveRequest.TargetGroupNames) ||
                ListsDiffer(request.ObstacleGroupNames, _lastLiveRequest.ObstacleGroupNames))
                return false;

            // Check if config properties that affect analysis changed
            var lastConfig = _lastLiveRequest.Config;
            // A config missing on either side is treated as an analysis change.
            var newConfig = request.Config;

            if (lastConfig == null || newConfig == null)
                return false;

            // Any value that influences the raycast output requires a re-analysis.
            bool configChanged =
                lastConfig.AnalysisType != newConfig.AnalysisType ||
                lastConfig.ObserverHeight != newConfig.ObserverHeight ||
                lastConfig.ObserverType != newConfig.ObserverType ||
                lastConfig.ObserverSamplesPerSurface != newConfig.ObserverSamplesPerSurface ||
                lastConfig.TargetSamplesPerSurface != newConfig.TargetSamplesPerSurface ||
                lastConfig.TargetSpacing != newConfig.TargetSpacing ||
                lastConfig.MaxRayDistance != newConfig.MaxRayDistance ||
                lastConfig.RayOffset != newConfig.RayOffset ||
                lastConfig.ThresholdMode != newConfig.ThresholdMode ||
                lastConfig.ThresholdValue != newConfig.ThresholdValue ||
                lastConfig.UseMegaBatching != newConfig.UseMegaBatching ||
                lastConfig.CptedLowerHeight != newConfig.CptedLowerHeight;

            // Check visualization properties
            bool vizParamsChanged =
                _lastLiveRequest.UseFaceColoring != request.UseFaceColoring ||
                _lastLiveRequest.ShowEdges != request.ShowEdges ||
                _lastLiveRequest.EdgeThickness != request.EdgeThickness ||
                _lastLiveRequest.EdgeColor != request.EdgeColor ||
                ListsDiffer(_lastLiveRequest.GradientColors, request.GradientColors) ||
                lastConfig.MinVisibility != newConfig.MinVisibility ||
                lastConfig.MaxVisibility != newConfig.MaxVisibility;

            // Return true only if the analysis config didn't change
            if (!configChanged)
            {
                // vizParamsChanged only feeds this log. The return value depends only on the
                // selection lists and the analysis fields, so an update that changes nothing still
                // takes the recolor path.
                PanelLogger.LogInfo($"ViewStudyHandler: Visualization-only change detected (vizParamsChanged: {vizParamsChanged})");
            }

            return !configChanged;
        }

        /// <summary>Checks if two string lists differ.</summary>
        private bool ListsDiffer(List<string>? list1, List<string>? list2)
        {
            // Two nulls count as equal; null against any list, even an empty one, counts as
            // different.
            if (list1 == null && list2 == null) return false;
            if (list1 == null || list2 == null) return true;
            if (list1.Count != list2.Count) return true;

            // The comparison is ordinal and order-sensitive: ["a","b"] and ["b","a"] differ, and a
            // duplicated entry changes the count.
            for (int i = 0; i < list1.Count; i++)
            {
                if (list1[i] != list2[i]) return true;
            }

            return false;
        }

        /// <summary>Updates visualization without re-analysis (for viz-only changes).</summary>
        private void UpdateVisualizationOnly()
        {
            // Runs synchronously on the calling thread and reads document objects directly for the
            // fallback, unlike the live run, which copies geometry on the UI thread.
            if (_lastLiveRequest == null)
                return;

            // Use cached analysis results instead of re-analyzing
            var (cachedResults, _) = ViewStudyStateManager.Instance.GetCachedResults();
            // The cache holds what the last one-shot or live run saved. After a disable it is
            // empty, and the method falls back to full re-analysis.
            if (cachedResults == null || cachedResults.Count == 0)
            {
                // No cached results, fall back to full re-analysis
                _ = SafeTriggerReanalysisAsync();
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            // With no document, the method returns without recoloring and without starting a
            // re-analysis.
            if (doc == null) return;

            PanelLogger.LogInfo("ViewStudyHandler: Updating visualization only (using cached results)");

            try
            {
                // Update conduit settings immediately
                ViewStudyHighlightConduit.SetEdgeSettings(
                    _lastLiveRequest.ShowEdges,
                    _lastLiveRequest.EdgeThickness,
                    ParseRGBAHex(_lastLiveRequest.EdgeColor));

                // Ensure config is not null
                if (_currentConfig == null)
                {
                    // Edge settings were already applied above, so on this path they stay updated
                    // while the re-analysis rebuilds the meshes.
                    PanelLogger.LogError("ViewStudyHandler: Cannot update visualization - config is null");
                    _ = SafeTriggerReanalysisAsync(); // Fall back to re-analysis
                    return;
                }

                // Use current config's visibility limits
                var minVisibility = _currentConfig.MinVisibility;
                var maxVisibility = _currentConfig.MaxVisibility;

                // Recreate meshes with updated colors and clamping
                var coloredMeshes = new Dictionary<Guid, Rhino.Geometry.Mesh>();
                var liveValuesDict = new Dictionary<Guid, float[]>();
                
                // Meshes are rebuilt from the cached results with the live request's palette and
                // face coloring, so only coloring and bounds change; the cached sample points are
                // reused as they are.
                foreach (var result in cachedResults)
                {
                    if (Guid.TryParse(result.ObserverId, out var observerId))
                    {
                        var colors = (_lastLiveRequest.GradientColors?.Select(c => ParseRGBAHex(c)).ToArray())
                            ?? VisibilityGradient;
                        var (mesh, colorValues) = ViewStudyAnalyzer.CreateColoredMesh(result, colors,
                            minVisibility, maxVisibility,
                            _lastLiveRequest.UseFaceColoring);
                        
                        if (mesh is not null && mesh.Faces.Count == 0)
                        {
                            // Fall back to fallback geometry mesh when grid topology is missing
                            PanelLogger.LogWarn($"[View] No grid topology for {observerId}; using fallback geometry mesh.");
                            // This fallback reads the document object as it is now, which may
                            // differ from the geometry at the time the results were cached.
                            var rhinoObject = doc.Objects.FindId(observerId);
                            var surfacePoints = result.SurfacePoints ?? result.ObserverPoints;
                            if (rhinoObject?.Geometry != null && surfacePoints != null && surfacePoints.Length >= 3 && result.VisibilityValues != null)
                            {
                                var pts = new List<Point3d>();
                                for (int i = 0; i < surfacePoints.Length; i += 3)
                                    pts.Add(new Point3d(surfacePoints[i], surfacePoints[i + 1], surfacePoints[i + 2]));

                                var fallbackColors = (_lastLiveRequest.GradientColors?.Select(c => ParseRGBAHex(c)).ToArray())
                                    ?? VisibilityGradient;

                                var fallbackMesh = Normero.Core.Geometry.StudyMeshFallback.CreateColoredMeshFromGeometry(
                                    rhinoObject.Geometry, pts, result.VisibilityValues,
                                    fallbackColors, minVisibility, maxVisibility,
                                    out var fallbackColorValues);

                                if (fallbackMesh != null)
                                {
                                    mesh.Dispose();
                                    mesh = fallbackMesh;
                                    colorValues = fallbackColorValues;
                                }
                                else
                                {
                                    PanelLogger.LogWarn($"[View] Fallback mesh creation failed for {observerId}. Keeping original (even with 0 faces).");
                                }
                            }
                        }
                        
                        if (mesh is not null)
                        {
                            // Diagnostic: report actual visibility value range (from cached results)
                            if (result.VisibilityValues is { Length: > 0 })
                            {
                                float minVis = result.VisibilityValues.Min();
                                float maxVis = result.VisibilityValues.Max();
                                float avgVis = result.VisibilityValues.Average();
                                PanelLogger.LogDebug($"ViewStudy: {result.ObserverName} (cached) visibility range: {minVis:F1}%-{maxVis:F1}% (avg: {avgVis:F1}%)");
                            }
                            coloredMeshes[observerId] = mesh;
                            if (colorValues is not null && colorValues.Length == mesh.Vertices.Count)
                                liveValuesDict[observerId] = colorValues;
                            else if (result.VisibilityValues is { Length: > 0 })
                                liveValuesDict[observerId] = result.VisibilityValues;
                        }
                    }
                }

                // Update conduit with new visual properties
                ViewStudyHighlightConduit.SetColoredMeshes(coloredMeshes, liveValuesDict);
                ViewStudyHighlightConduit.RequestRedraw(true);

                // Reapply the last clamp after mesh generation.
                if (_lastClampMin is float lvClampMin && _lastClampMax is float lvClampMax)
                    ViewStudyHighlightConduit.ApplyClamp(lvClampMin, lvClampMax);
            }
            catch (Exception ex)
            {
                // Any failure while recoloring falls back to a full re-analysis, which rebuilds
                // the meshes from new results.
                PanelLogger.LogError($"ViewStudyHandler: Visualization update failed: {ex.Message}");
                _ = SafeTriggerReanalysisAsync(); // Fall back to re-analysis on error
            }
        }

        #region Snapshot Diff Handlers

        /// <summary>Captures the active slot's current analysis into Slot 2 (Reference).</summary>
        public Task<ViewCaptureSnapshotResponse> HandleViewCaptureSnapshotAsync(ViewCaptureSnapshotRequest request)
        {
            try
            {
                // A false return becomes an error response; the slot flags are reported only on
                // success.
                var success = _snapshotManager.CaptureToSlot2();
                if (!success)
                {
                    return Task.FromResult(new ViewCaptureSnapshotResponse
                    {
                        Success = false,
                        Error = "No analysis results in Slot 1 to capture. Run a view study first."
                    });
                }

                return Task.FromResult(new ViewCaptureSnapshotResponse
                {
                    Success = true,
                    ActiveSlot = _snapshotManager.ActiveSlot,
                    HasSlot1 = _snapshotManager.HasSlot1,
                    HasSlot2 = _snapshotManager.HasSlot2
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogWarn("[VIEW-SNAPSHOT] Capture failed: " + ex.Message);
                return Task.FromResult(new ViewCaptureSnapshotResponse
                {
                    Success = false,
                    Error = ex.Message
                });
            }
        }

        /// <summary>Shows the selected slot's colored meshes in the viewport.</summary>
        public async Task<ViewShowSnapshotResponse> HandleViewShowSnapshotAsync(ViewShowSnapshotRequest request)
        {
            try
            {
                // Only slots 1 and 2 exist. Any other number, including 0, is rejected before the
                // manager is touched.
                if (request.Slot != 1 && request.Slot != 2)
                {
                    return new ViewShowSnapshotResponse { Success = false, Error = "Slot must be 1 or 2." };
                }

                var snapshot = _snapshotManager.GetSnapshot(request.Slot);
                if (snapshot == null)
                {
                    return new ViewShowSnapshotResponse { Success = false, Error = $"Slot {request.Slot} has no data." };
                }

                // The active slot switches before the meshes are built, so the choice stays
                // changed even if building then fails.
                _snapshotManager.SetActiveSlot(request.Slot);

                // Capture the fallback geometry on the calling thread before the background
                // mesh build.
                var coloredMeshes = new Dictionary<Guid, Rhino.Geometry.Mesh>();
                var meshValueDict = new Dictionary<Guid, float[]>();
                var resultsList = new List<ViewStudyResult>();
                var doc = RhinoDoc.ActiveDoc;
                // Bounds come from the snapshot's own config, then the current config, and 0 to
                // 100 only when neither exists.
                var config = snapshot.Config ?? _currentConfig;
                float minVis = config?.MinVisibility ?? 0f;
                float maxVis = config?.MaxVisibility ?? 100f;

                var fallbackGeometrySnap = new Dictionary<Guid, GeometryBase?>();
                // Geometry is copied only for observers that still exist in the document;
                // observers deleted since the snapshot get no fallback.
                if (doc != null)
                {
                    foreach (var obsId in snapshot.Results.Keys)
                    {
                        var rhinoObject = doc.Objects.FindId(obsId);
                        if (rhinoObject?.Geometry != null)
                            fallbackGeometrySnap[obsId] = rhinoObject.Geometry.Duplicate();
                    }
                }

                await Task.Run(() =>
                {
                    foreach (var kvp in snapshot.Results)
                    {
                        var result = kvp.Value;
                        var observerId = kvp.Key;
                        // Snapshot display always uses the default palette with face coloring off,
                        // whatever the live request's gradient or face-coloring setting.
                        var (mesh, colorValues) = ViewStudyAnalyzer.CreateColoredMesh(result, VisibilityGradient,
                            minVis, maxVis,
                            false);

                        if (mesh is not null && mesh.Faces.Count == 0 && fallbackGeometrySnap.TryGetValue(observerId, out var fallbackGeometry) && fallbackGeometry != null)
                        {
                            var surfacePoints = result.SurfacePoints ?? result.ObserverPoints;
                            if (surfacePoints != null && surfacePoints.Length >= 3 && result.VisibilityValues != null)
                            {
                                var pts = new List<Point3d>();
                                for (int i = 0; i < surfacePoints.Length; i += 3)
                                    pts.Add(new Point3d(surfacePoints[i], surfacePoints[i + 1], surfacePoints[i + 2]));

                                var fallbackMesh = Normero.Core.Geometry.StudyMeshFallback.CreateColoredMeshFromGeometry(
                                    fallbackGeometry, pts, result.VisibilityValues,
                                    VisibilityGradient, minVis, maxVis,
                                    out var fallbackColorValues);

                                if (fallbackMesh != null)
                                {
                                    mesh.Dispose();
                                    mesh = fallbackMesh;
                                    colorValues = fallbackColorValues;
                                }
                            }
                        }

                        // Unlike the run and live paths, meshes still without faces are dropped
                        // here, and missing values become an empty array. Every result is still
                        // added to the response list.
                        if (mesh is not null && mesh.Faces.Count > 0)
                        {
                            coloredMeshes[observerId] = mesh;
                            meshValueDict[observerId] = colorValues ?? result.VisibilityValues ?? Array.Empty<float>();
                        }
                        resultsList.Add(result);
                    }
                });

                // Update the conduit with the snapshot's meshes
                if (coloredMeshes.Count > 0)
                {
                    // The clamp is re-applied after enabling so the snapshot view keeps the stored
                    // window; the views are redrawn directly instead of through the conduit.
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        ViewStudyHighlightConduit.SetColoredMeshes(coloredMeshes, meshValueDict);
                        ViewStudyHighlightConduit.Enable();
                        if (_lastClampMin is float sCMin && _lastClampMax is float sCMax)
                            ViewStudyHighlightConduit.ApplyClamp(sCMin, sCMax);
                        RhinoDoc.ActiveDoc?.Views.Redraw();
                    });
                }

                // Send results to panel for title update
                _ = _bridge.SendMessageAsync("viewstudy-live-results", new
                {
                    averageVisibility = resultsList.Count > 0 ? resultsList.Average(r => r.AverageVisibility) : 0f
                });

                // The message sent just above reuses the live-results channel but carries only
                // averageVisibility, the mean of the per-observer averages.
                return new ViewShowSnapshotResponse { Success = true, Results = resultsList };
            }
            catch (Exception ex)
            {
                PanelLogger.LogWarn("[VIEW-SNAPSHOT] ShowSnapshot failed: " + ex.Message);
                return new ViewShowSnapshotResponse { Success = false, Error = ex.Message };
            }
        }

        /// <summary>Computes the signed visibility difference between the two slots per observer.</summary>
        public async Task<ViewComputeDiffResponse> HandleViewComputeDiffAsync(ViewComputeDiffRequest request)
        {
            try
            {
                // Null means a slot is empty, and an empty Surfaces map means the slots share no
                // observers; both are reported as failures.
                var diffResult = _snapshotManager.ComputeDiff();
                if (diffResult == null)
                {
                    return new ViewComputeDiffResponse
                    {
                        Success = false,
                        Error = "Both slots must have data to compute a diff."
                    };
                }

                if (diffResult.Surfaces.Count == 0)
                {
                    return new ViewComputeDiffResponse
                    {
                        Success = false,
                        Error = "No common observers found between the two slots."
                    };
                }

                var coloredMeshes = new Dictionary<Guid, Rhino.Geometry.Mesh>();
                var meshValueDict = new Dictionary<Guid, float[]>();
                var resultsList = new List<ViewStudyResult>();

                // MinDiff and MaxDiff bound the diverging color scale, while the response reports
                // RawMinDiff and RawMaxDiff, which the diff result keeps separately.
                float minDiff = diffResult.MinDiff;
                float maxDiff = diffResult.MaxDiff;
                bool useFaceColoring = request.UseFaceColoring;

                // Diverging palette: blue (negative) → white (zero) → red (positive)
                var divergingPalette = new System.Drawing.Color[]
                {
                    System.Drawing.ColorTranslator.FromHtml("#2166ac"), // Deep blue: most negative
                    System.Drawing.ColorTranslator.FromHtml("#4393c3"),
                    System.Drawing.ColorTranslator.FromHtml("#92c5de"),
                    System.Drawing.ColorTranslator.FromHtml("#d1e5f0"),
                    System.Drawing.ColorTranslator.FromHtml("#f7f7f7"), // White: zero
                    System.Drawing.ColorTranslator.FromHtml("#fddbc7"),
                    System.Drawing.ColorTranslator.FromHtml("#f4a582"),
                    System.Drawing.ColorTranslator.FromHtml("#d6604d"),
                    System.Drawing.ColorTranslator.FromHtml("#b2182b"), // Deep red: most positive
                };

                // Geometry copies for each matched observer are made on the calling thread before
                // the background build, the same pattern as snapshot display.
                var doc = RhinoDoc.ActiveDoc;
                var fallbackGeometryDiff = new Dictionary<Guid, GeometryBase?>();
                if (doc != null)
                {
                    foreach (var obsId in diffResult.Surfaces.Keys)
                    {
                        var rhinoObject = doc.Objects.FindId(obsId);
                        if (rhinoObject?.Geometry != null)
                            fallbackGeometryDiff[obsId] = rhinoObject.Geometry.Duplicate();
                    }
                }

                await Task.Run(() =>
                {
                    foreach (var kvp in diffResult.Surfaces)
                    {
                        var surfaceData = kvp.Value;
                        var observerId = kvp.Key;
                        // The slot's base result supplies the grid and sample layout. The copy
                        // below puts the per-point diff values in its visibility field, so
                        // CreateColoredMesh colors the differences with the diverging palette.
                        var result = surfaceData.BaseResult;

                        // Build a temporary ViewStudyResult with diff values so mesh creation works unchanged.
                        var tempResult = new ViewStudyResult
                        {
                            ObserverId = result.ObserverId,
                            ObserverName = result.ObserverName,
                            ObserverPointCount = result.ObserverPointCount,
                            VisibilityValues = surfaceData.DiffValues,
                            ValidMask = result.ValidMask,
                            ObserverPoints = result.ObserverPoints,
                            ObserverNormals = result.ObserverNormals,
                            SurfacePoints = result.SurfacePoints,
                            GridU = result.GridU,
                            GridV = result.GridV,
                            EdgeBoundaryT = result.EdgeBoundaryT,
                            CellCentreValid = result.CellCentreValid,
                        };

                        var (mesh, colorValues) = ViewStudyAnalyzer.CreateColoredMesh(
                            tempResult, divergingPalette, minDiff, maxDiff, useFaceColoring);

                        if (mesh is not null && mesh.Faces.Count == 0 && fallbackGeometryDiff.TryGetValue(observerId, out var fallbackGeometry) && fallbackGeometry != null)
                        {
                            var surfacePoints = result.SurfacePoints ?? result.ObserverPoints;
                            // The fallback colors by DiffValues, the same values used for the grid
                            // mesh, with the same diff bounds.
                            if (surfacePoints != null && surfacePoints.Length >= 3)
                            {
                                var pts = new List<Point3d>();
                                for (int i = 0; i < surfacePoints.Length; i += 3)
                                    pts.Add(new Point3d(surfacePoints[i], surfacePoints[i + 1], surfacePoints[i + 2]));

                                var fallbackMesh = Normero.Core.Geometry.StudyMeshFallback.CreateColoredMeshFromGeometry(
                                    fallbackGeometry, pts, surfaceData.DiffValues,
                                    divergingPalette, minDiff, maxDiff,
                                    out var fallbackColorValues);

                                if (fallbackMesh != null)
                                {
                                    mesh.Dispose();
                                    mesh = fallbackMesh;
                                    colorValues = fallbackColorValues;
                                }
                            }
                        }

                        if (mesh is not null && mesh.Faces.Count > 0)
                        {
                            coloredMeshes[observerId] = mesh;
                            meshValueDict[observerId] = colorValues ?? surfaceData.DiffValues;
                        }

                        // Build a results row for the UI list with diff-specific metrics.
                        float avgDiff = surfaceData.DiffValues.Length > 0
                            ? surfaceData.DiffValues.Average() : 0f;

                        // Each listed row carries the diff values, with their mean as
                        // AverageVisibility: diffs of -10, 0 and 40 give 10. The name gains a "
                        // (diff)" suffix.
                        resultsList.Add(new ViewStudyResult
                        {
                            ObserverId = result.ObserverId,
                            ObserverName = result.ObserverName + " (diff)",
                            ObserverPointCount = surfaceData.DiffValues.Length,
                            AverageVisibility = avgDiff,
                            VisibilityValues = surfaceData.DiffValues,
                        });
                    }
                });

                // Update the conduit with the diff meshes
                if (coloredMeshes.Count > 0)
                {
                    // Diff meshes replace the conduit's meshes without re-applying the stored
                    // clamp window.
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        ViewStudyHighlightConduit.SetColoredMeshes(coloredMeshes, meshValueDict);
                        ViewStudyHighlightConduit.Enable();
                        RhinoDoc.ActiveDoc?.Views.Redraw();
                    });
                }

                return new ViewComputeDiffResponse
                {
                    Success = true,
                    MaxDiff = diffResult.RawMaxDiff,
                    MinDiff = diffResult.RawMinDiff,
                    Results = resultsList,
                    MatchedSurfaces = diffResult.MatchedSurfaceCount,
                    UnmatchedSlot1 = diffResult.Slot1OnlySurfaceCount,
                    UnmatchedSlot2 = diffResult.Slot2OnlySurfaceCount,
                };
            }
            catch (Exception ex)
            {
                PanelLogger.LogWarn("[VIEW-SNAPSHOT] ComputeDiff failed: " + ex.Message);
                return new ViewComputeDiffResponse { Success = false, Error = ex.Message };
            }
        }

        /// <summary>Resets both snapshot slots (called on Clear Results).</summary>
        public Task<ViewResetSnapshotsResponse> HandleViewResetSnapshotsAsync(ViewResetSnapshotsRequest request)
        {
            try
            {
                // Both slots are cleared. In live mode a fresh run refills the active slot through
                // MergeResult and redraws; otherwise the views are only redrawn.
                _snapshotManager.Reset();

                // Trigger re-analysis if live mode is active to restore the active slot's visualization
                if (_isLiveMode && _lastLiveRequest != null && _currentConfig != null)
                {
                    _ = SafeTriggerReanalysisAsync();
                }
                else
                {
                    // Just redraw to clear any diff colors that might remain
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        RhinoDoc.ActiveDoc?.Views.Redraw();
                    });
                }

                return Task.FromResult(new ViewResetSnapshotsResponse { Success = true });
            }
            catch (Exception ex)
            {
                PanelLogger.LogWarn("[VIEW-SNAPSHOT] Reset failed: " + ex.Message);
                return Task.FromResult(new ViewResetSnapshotsResponse
                {
                    Success = false,
                    Error = ex.Message
                });
            }
        }

        /// <summary>Returns the current snapshot state (no mutation).</summary>
        public Task<ViewSnapshotStateResponse> HandleViewGetSnapshotStateAsync(ViewGetSnapshotStateRequest request)
        {
            // Reads the manager's slot flags without changing anything.
            return Task.FromResult(new ViewSnapshotStateResponse
            {
                Success = true,
                ActiveSlot = _snapshotManager.ActiveSlot,
                HasSlot1 = _snapshotManager.HasSlot1,
                HasSlot2 = _snapshotManager.HasSlot2
            });
        }

        #endregion

        #region Private Methods — Quality Metrics + Persistence

        /// <summary>
        /// Computes per-observer <see cref="ViewQualityResult"/> against a freshly built source-tag
        /// list and writes it back into <see cref="ViewStudyResult.QualityMetrics"/>. Silent on
        /// metric failures so the base visibility results still ship when the metrics
        /// cannot compute.
        /// </summary>
        private void EnrichWithQualityMetrics(RhinoDoc doc, List<ViewStudyResult> results, List<Guid> targetIds)
        {
            try
            {
                // Scale factor from model units to meters, handed to the quality analyzer; a
                // millimeter model gives 0.001.
                double unitMul = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
                Point3d observerPoint = Point3d.Origin;

                // The observer position is the centroid of every surface sample of every result:
                // points (0,0,0) and (2,0,0) give (1,0,0). This one point stands for all observers
                // when target distances are measured.
                int surfaceSampleCount = 0;
                foreach (var r in results)
                {
                    if (r.SurfacePoints == null || r.SurfacePoints.Length == 0) continue;
                    for (int i = 0; i < r.SurfacePoints.Length; i += 3)
                    {
                        observerPoint += new Point3d(r.SurfacePoints[i], r.SurfacePoints[i + 1], r.SurfacePoints[i + 2]);
                        surfaceSampleCount++;
                    }
                }
                // With no samples at all, the origin stays the observer point.
                if (surfaceSampleCount > 0) observerPoint /= surfaceSampleCount;

                var targetTags = new List<ViewTargetTag>();
                foreach (var tid in targetIds)
                {
                    var robj = doc.Objects.FindId(tid);
                    // Targets no longer in the document are skipped.
                    if (robj == null) continue;
                    // The category comes from two user-string attributes on the target object, and
                    // ResolveCategory receives them even when they are missing.
                    string type = robj.Attributes.GetUserString("mirono:type");
                    string subtype = robj.Attributes.GetUserString("mirono:subtype");
                    var cat = ViewQualityAnalyzer.ResolveCategory(type, subtype);

                    // Distance runs from the centroid to the center of the fast, not necessarily
                    // tight, bounding box and is in model units; unitMul is passed separately for
                    // conversion.
                    BoundingBox bbox = robj.Geometry.GetBoundingBox(false);
                    float dist = (float)observerPoint.DistanceTo(bbox.Center);

                    targetTags.Add(new ViewTargetTag
                    {
                        TargetId = tid.ToString(),
                        Category = cat,
                        Distance = dist,
                    });
                }

                // With no tags, no metrics are computed and the results' QualityMetrics are left
                // unchanged.
                if (targetTags.Count == 0)
                {
                    PanelLogger.LogDebug("[ViewQuality] No target tags resolved — skipping quality metrics");
                    return;
                }

                var qualities = ViewQualityAnalyzer.AnalyzeAll(results, targetTags, unitMul);
                // Metrics are matched to results by index, so AnalyzeAll's output order has to
                // follow its input; extra entries on either side are ignored.
                for (int i = 0; i < results.Count && i < qualities.Count; i++)
                    results[i].QualityMetrics = qualities[i];

                PanelLogger.LogDebug($"[ViewQuality] Enriched {qualities.Count} observers with quality metrics " +
                                     $"(avg composite: {qualities.Average(q => q.CompositeScore):F1})");
            }
            catch (Exception ex)
            {
                // Any exception is only logged as a warning, and the caller goes on to mesh
                // building with the results as they stand.
                PanelLogger.LogWarn("[ViewQuality] Quality metrics enrichment failed (non-fatal): " + ex.Message);
            }
        }

        #endregion

        #region Persistent State Handlers

        /// <summary>
        /// Returns the per-document persisted view-study snapshots for the panel landing screen.
        /// </summary>
        public Task<GetPersistedViewStudyResponse> HandleGetPersistedViewStudyAsync(GetPersistedViewStudyRequest request)
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    return Task.FromResult(new GetPersistedViewStudyResponse
                    {
                        HasSlot1 = false,
                        HasSlot2 = false,
                        SchemaVersion = 1
                    });
                }

                // Both stored slots are loaded, but only slot 1 is summarized for the landing
                // screen.
                var (slot1, slot2) = Services.ViewStudyPersistence.LoadSnapshots(doc);
                bool hasSlot1 = slot1 != null;
                var summary1 = hasSlot1 ? Services.ViewStudyPersistence.Summarize(slot1) : null;

                return Task.FromResult(new GetPersistedViewStudyResponse
                {
                    HasSlot1 = hasSlot1,
                    // Slot 2 is intentionally not restored: it is the user-pinned baseline and should
                    // not be pre-populated from a prior session. The properties stay false/null.
                    HasSlot2 = false,
                    Slot1Summary = summary1,
                    Slot2Summary = null,
                    SchemaVersion = 1
                });
            }
            catch (Exception ex)
            {
                // Errors yield the same empty answer as having no document, so the panel sees no
                // saved data rather than a failure.
                PanelLogger.LogError("ViewStudyHandler.HandleGetPersistedViewStudy: " + ex.Message);
                return Task.FromResult(new GetPersistedViewStudyResponse
                {
                    HasSlot1 = false,
                    HasSlot2 = false,
                    SchemaVersion = 1
                });
            }
        }

        /// <summary>
        /// Wipes the persisted view-study snapshots for the current document (both slots).
        /// Bound to the panel "Clear Results" button.
        /// </summary>
        public Task<ClearPersistedViewStudyResponse> HandleClearPersistedViewStudyAsync(ClearPersistedViewStudyRequest request)
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    return Task.FromResult(new ClearPersistedViewStudyResponse
                    {
                        Ok = false,
                        Error = "No active Rhino document."
                    });
                }

                // Clears only the persisted snapshots; the in-memory snapshot slots and the state
                // manager's cached results are left as they are.
                Services.ViewStudyPersistence.ClearSnapshots(doc);
                return Task.FromResult(new ClearPersistedViewStudyResponse { Ok = true });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("ViewStudyHandler.HandleClearPersistedViewStudy: " + ex.Message);
                return Task.FromResult(new ClearPersistedViewStudyResponse
                {
                    Ok = false,
                    Error = ex.Message
                });
            }
        }

        #endregion
    }
}
