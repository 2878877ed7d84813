using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Normero.Adapter.Rhino.Infrastructure;
using Normero.Core.Domain.Models;
using Normero.Core.Domain.Services;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Contracts;
using Normero.Features.Semantic.Core;
using Normero.Features.Semantic.Services;
using Normero.Features.Systems.Core;
using Normero.Features.Systems.Visualization;
using Normero.Features.Urban.Contracts;
using Normero.Features.Urban.Services;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.UI;
using UnitSystem = Rhino.UnitSystem;

namespace Normero.Features.Systems.Implementations;

/// <summary>
/// System that automatically generates plots inside superplots when roads are present.
/// Uses incremental ISystem semantics with result caching and selective re-execution.
/// </summary>
public class PlotDivisionSystem : ISystem
{
    public SystemDefinition Definition => SystemsRegistry.PlotDivision;

    public bool IsEnabled { get; private set; }

    /// <summary>
    /// Dependency graph tracking relationships between superplots, roads, and generated plots.
    /// </summary>
    public SmartPlotsDependencyGraph DependencyGraph => _dependencyGraph;

    /// <summary>
    /// Current output mode - Preview (conduit) or Baked (document).
    /// </summary>
    public PlotOutputMode OutputMode { get; set; } = PlotOutputMode.Preview;

    private readonly Dictionary<string, string> _parameters = new();
    private readonly HashSet<Guid> _generatedObjectIds = new();
    private readonly SmartPlotsDependencyGraph _dependencyGraph = new();
    private readonly Dictionary<Guid, (Point3d Centroid, Dictionary<string, object> Params)> _parameterCache = new();


    // Debounce state for preview mode
    private Timer? _debounceTimer;
    private HashSet<Guid> _pendingChanges = new();
    private readonly object _timerLock = new();
    private const int DEBOUNCE_MS = 80;

    // Road buffer cache - stores buffered road curves keyed by (roadId, boundaryHash, widthMm):
    // an open road is extended to the superplot's boundary before it is buffered
    // Avoids expensive Curve.OffsetCurve → RegionBoolean → ExtractPlotsFromBuffers recomputation
    private readonly Dictionary<(Guid roadId, string boundaryHash, int widthMm), Curve> _roadBufferCache = new();

    // State tracking
    private bool _isProcessing;
    private int _previewPlotCount;
    private readonly HashSet<Guid> _plotsToDeleteOnApply = new(); // Plot IDs to delete before next apply
    private readonly object _stateLock = new();

    // Cache to store the results of the last computation, so we can "bake" without recomputing
    private SuperplotResult[]? _lastComputedResults;

    // Cache road metadata to avoid expensive centroid/offset calc on every change event
    // Key: Road ID, Value: (GeometryHash, GeometrySignature, Offset)
    private readonly Dictionary<Guid, (string Hash, string Sig, double offset)> _cachedRoadMetadata = new();
    private readonly object _roadMetadataLock = new object();

    public PlotDivisionSystem()
    {
        // Initialize defaults
        foreach (var param in Definition.Parameters)
        {
            _parameters[param.Key] = param.Default;
        }
    }

    /// <summary>
    /// Faults are only logged, never rethrown. Callers get no signal that the task failed.
    /// </summary>
    private void FireAndForget(Task task, string context)
    {
        task.ContinueWith(t =>
        {
            if (t.IsFaulted && t.Exception != null)
            {
                foreach (var inner in t.Exception.InnerExceptions)
                    PanelLogger.LogError($"PlotDivisionSystem: {context} failed: {inner.Message}");
            }
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Marshals an action to the Rhino UI thread and waits for completion.
    /// Use this when background threads need to run on the main thread.
    /// </summary>
    private Task RunOnUiThread(System.Action action)
    {
        // Already on the UI thread, the action runs inline. Calling InvokeOnUiThread and waiting
        // here could block on the thread that must run it.
        if (!RhinoApp.InvokeRequired) // We are already on Rhino UI Thread
        {
            action();
            return Task.CompletedTask;
        }

        var tcs = new TaskCompletionSource<bool>();
        RhinoApp.InvokeOnUiThread(new System.Action(() =>
        {
            try
            {
                action();
                tcs.SetResult(true);
            }
            catch (Exception ex)
            {
                // Exceptions thrown on the UI thread are passed to the awaiting caller through the
                // task.
                tcs.SetException(ex);
            }
        }));
        return tcs.Task;
    }

    /// <summary>
    /// Marshals a function to the Rhino UI thread and returns a task with the result.
    /// </summary>
    private Task<T> RunOnUiThread<T>(System.Func<T> func)
    {
        if (!RhinoApp.InvokeRequired)
        {
            // Runs inline on the UI thread. Exceptions are thrown directly rather than placed in
            // the returned task.
            return Task.FromResult(func());
        }

        var tcs = new TaskCompletionSource<T>();
        RhinoApp.InvokeOnUiThread(new System.Action(() =>
        {
            try
            {
                var result = func();
                tcs.SetResult(result);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        }));
        return tcs.Task;
    }

    public Task EnableAsync()
    {
        PanelLogger.LogInfo("PlotDivisionSystem: EnableAsync called");

        lock (_stateLock)
        {
            if (IsEnabled)
            {
                PanelLogger.LogInfo("PlotDivisionSystem: Already enabled");
                return Task.CompletedTask;
            }

            // The flags are set before the document check. With no active document, the system
            // stays enabled without running.
            IsEnabled = true;
            _isProcessing = false;
        }

        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            PanelLogger.LogError("PlotDivisionSystem: No active document");
            return Task.CompletedTask;
        }

        // RebuildPresetIndex() runs on the calling (UI) thread before the background run starts.
        SemanticContext.Instance.RebuildPresetIndex();
        PanelLogger.LogInfo("PlotDivisionSystem: PresetIndexService rebuilt for current document");

        // Enable background execution
        PanelLogger.LogInfo("PlotDivisionSystem: Launching background execution on enable");
        FireAndForget(Task.Run(async () =>
        {
            await ExecuteIncrementalAsync(null, false);
        }), "EnableAsync full run");

        return Task.CompletedTask;
    }
    // Helper method to restore state with validity checks
    // Returns set of superplots that need regeneration (geometry changed)
    private HashSet<Guid> RestoreStateFromDocument(RhinoDoc doc)
    {
        var totalSw = Stopwatch.StartNew();
        PanelLogger.LogInfo("PlotDivisionSystem: RestoreStateFromDocument - Starting");

        // 1. Restore Parameters
        var paramSw = Stopwatch.StartNew();
        foreach (var param in Definition.Parameters)
        {
            // Parameters are stored in the document string table under this key, the same one
            // UpdateParameter writes. Empty stored values keep the defaults.
            var storedKey = $"normero:systems:plot_division:param:{param.Key}";
            var storedValue = doc.Strings.GetValue("Normero", storedKey);
            if (!string.IsNullOrEmpty(storedValue))
            {
                _parameters[param.Key] = storedValue;
                PanelLogger.LogDebug($"PlotDivisionSystem: Restored parameter {param.Key}={storedValue}");
            }
        }
        paramSw.Stop();
        PanelLogger.LogDebug($"PlotDivisionSystem: Parameter restoration took {paramSw.ElapsedMilliseconds}ms");


        // Sync PlotVisualizationConduit with restored parameter
        if (_parameters.TryGetValue("plot_visualization_visible", out var visibleAttrsCsv) && !string.IsNullOrEmpty(visibleAttrsCsv))
        {
            var attrs = visibleAttrsCsv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                       .Select(s => s.Trim())
                                       .ToList();
            PlotDivisionConduit.Instance.SetVisibleAttributes(attrs);
        }

        // 2. Restore Generated Plot IDs and rebuild relationship graph from semantic data
        var superplotsToRegen = new HashSet<Guid>();
        try
        {
            var graphSw = Stopwatch.StartNew();
            lock (_stateLock)
            {
                // Tracking and the graph are rebuilt from scratch using provenance metadata stored
                // on the plots.
                _generatedObjectIds.Clear();
                _dependencyGraph.ClearAll(); // Fresh start for relationship graph
            }

            // Find plots by preset
            var findPlotsSw = Stopwatch.StartNew();
            var existingPlots = SemanticContext.Instance.FindObjectsByPreset(
                "urban", "plots", "2d"
            ).ToList();
            findPlotsSw.Stop();
            PanelLogger.LogInfo($"PlotDivisionSystem: RestoreStateFromDocument - Finding {existingPlots.Count} existing plots took {findPlotsSw.ElapsedMilliseconds}ms");

            var processPlotsSw = Stopwatch.StartNew();
            int generatedCount = 0;
            foreach (var id in existingPlots)
            {
                var data = SemanticContext.Instance.GetPresetData(id, "urban", "2d");
                if (data?.Meta?.GeneratedBy?.System == "plot_division")
                {
                    lock (_stateLock)
                    {
                        if (!_generatedObjectIds.Contains(id))
                            _generatedObjectIds.Add(id);

                        // Rebuild relationship graph from stored InheritedFrom
                        if (data.Meta.InheritedFrom != null && Guid.TryParse(data.Meta.InheritedFrom, out var parentId))
                        {
                            _dependencyGraph.RegisterGeneratedPlot(parentId, id);
                        }
                        generatedCount++;
                    }
                }
            }
            processPlotsSw.Stop();
            PanelLogger.LogInfo($"PlotDivisionSystem: RestoreStateFromDocument - Processing metadata for {generatedCount} plots took {processPlotsSw.ElapsedMilliseconds}ms");

            // Snapshot existing superplots to rebuild cache
            var cacheSw = Stopwatch.StartNew();
            var superplots = FindObjectsByPreset("urban", "superplots", "2d");
            PanelLogger.LogInfo($"PlotDivisionSystem: RestoreStateFromDocument - Found {superplots.Count} superplots.");
            foreach (var id in superplots)
            {
                var rhinoObj = doc.Objects.FindId(id);
                if (rhinoObj?.Geometry is Curve crv)
                {
                    // Compute full hash from actual geometry
                    var toleranceDoc = doc.ModelAbsoluteTolerance;
                    var geomHash = GeometryHasher.ComputeHash(crv, toleranceDoc);
                    var geomSig = GeometryHasher.ComputeSecondFactor(crv, toleranceDoc);
                    
                    _dependencyGraph.UpdateCache(id, geomHash, null, geomSig);
                }
            }
            cacheSw.Stop();
            PanelLogger.LogInfo($"PlotDivisionSystem: RestoreStateFromDocument - Rebuilding caches took {cacheSw.ElapsedMilliseconds}ms");

            // Invalidation checking:
            // We check against the stored GeometryHash on the Plot item
            // This prevents flagging regeneration when geometry hasn't changed

            var validitySw = Stopwatch.StartNew();
            foreach (var sp in superplots)
            {
                // A superplot with no linked plots always needs regeneration.
                var plotsForSp = _dependencyGraph.GetPlotsForSuperplots(new[] { sp }).ToList();
                if (!plotsForSp.Any())
                {
                    superplotsToRegen.Add(sp);
                    continue;
                }
                
                // Check against first plot (approximation)
                var firstPlotId = plotsForSp.First();
                var storedHash = SemanticContext.Instance.GetPresetData(firstPlotId, "urban", "2d")?.Meta?.GeneratedBy?.GeometryHash;
                storedHash ??= "";

                var cached = _dependencyGraph.GetCache(sp);
                var computedHash = cached?.GeometryHash ?? "";
                var computedSig = cached?.GeometrySignature ?? "";

                // An empty signature also forces regeneration. This covers superplots whose
                // geometry was not a curve when the cache was built.
                if (storedHash != computedHash || string.IsNullOrEmpty(computedSig))
                {
                    PanelLogger.LogInfo($"PlotDivisionSystem: Superplot {sp} needs regeneration (hash/signature mismatch)");
                    superplotsToRegen.Add(sp);
                }
            }

            validitySw.Stop();
            PanelLogger.LogInfo($"PlotDivisionSystem: RestoreStateFromDocument - Validity check took {validitySw.ElapsedMilliseconds}ms");

            totalSw.Stop();
            PanelLogger.LogInfo($"PlotDivisionSystem: RestoreStateFromDocument - Total Complete in {totalSw.ElapsedMilliseconds}ms. {superplotsToRegen.Count} superplots need regen");
        }
        catch (Exception ex)
        {
            PanelLogger.LogError($"PlotDivisionSystem: RestoreStateFromDocument - Exception: {ex.Message}");
            // On any failure, an empty set is returned, so nothing is queued for regeneration.
            return new HashSet<Guid>();
        }
        
        return superplotsToRegen;
    }

    public Task DisableAsync()
    {
        lock (_stateLock)
        {
            if (!IsEnabled)
                return Task.CompletedTask;

            IsEnabled = false;
            _isProcessing = false;
        }

        // Cancel any pending debounce timer
        lock (_timerLock)
        {
            // The pending timer is disposed first so no debounced run starts after disabling.
            // ExecuteIncrementalAsync also checks IsEnabled.
            _debounceTimer?.Dispose();
            _debounceTimer = null;
            _pendingChanges.Clear();
        }

        // Clear conduit synchronously (fast - just removes from list + clears dictionary)
        lock (_stateLock)
        {
            _previewPlotCount = 0;
        }
        PlotDivisionConduit.Instance.ClearAll();
        PlotDivisionConduit.Instance.SafeDisable();

        // Clear caches synchronously
        _dependencyGraph.ClearAll();
        _parameterCache.Clear();
        _lastComputedResults = null;
        lock (_roadBufferCache)
        {
            _roadBufferCache.Clear();
        }

        lock (_roadMetadataLock)
        {
            _cachedRoadMetadata.Clear();
        }

        // Document cleanup is the expensive part - move to background thread
        var doc = RhinoDoc.ActiveDoc;
        if (doc != null)
        {
            // Document deletion must run on the UI thread. The pool task only posts it there, and
            // DisableAsync returns before cleanup finishes.
            FireAndForget(Task.Run(() =>
            {
                RhinoApp.InvokeOnUiThread(new System.Action(() =>
                {
                    CleanupGeneratedObjects(doc);

                    lock (_stateLock)
                    {
                        _generatedObjectIds.Clear();
                        _plotsToDeleteOnApply.Clear();
                    }

                    doc.Views.Redraw();
                    PanelLogger.LogInfo("PlotDivisionSystem: Background cleanup complete");
                }));
            }), "DisableAsync cleanup");
        }
        else
        {
            lock (_stateLock)
            {
                _generatedObjectIds.Clear();
                _plotsToDeleteOnApply.Clear();
            }
        }

        PanelLogger.LogInfo("PlotDivisionSystem: Disabled (cleanup running in background)");
        return Task.CompletedTask;
    }

    public void UpdateParameter(string key, string value)
    {
        PanelLogger.LogInfo($"PlotDivisionSystem.UpdateParameter: {key} = {value}");
        // The value is stored as given. Parsing happens later in GatherContexts, and invalid
        // values fall back to defaults there.
        _parameters[key] = value;

        // Persist to document string table
        var doc = RhinoDoc.ActiveDoc;
        if (doc != null)
        {
            var storedKey = $"normero:systems:plot_division:param:{key}";
            doc.Strings.SetString("Normero", storedKey, value);
            PanelLogger.LogDebug($"PlotDivisionSystem: Persisted parameter {key}={value}");
        }

        // road_offset_override: clear the road buffer cache so next execution uses fresh offsets
        if (key == "road_offset_override")
        {
            // Cached buffers and metadata hold the old half-widths, so both are cleared to force
            // recomputation.
            lock (_roadBufferCache)
            {
                _roadBufferCache.Clear();
            }

            lock (_roadMetadataLock)
            {
                _cachedRoadMetadata.Clear();
            }
            PanelLogger.LogInfo("PlotDivisionSystem: road_offset_override changed - cleared road caches");
        }

        if (key == "plot_visualization_visible")
        {
            var attrs = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                             .Select(s => s.Trim())
                             .ToList();
            PlotDivisionConduit.Instance.SetVisibleAttributes(attrs);
            RhinoDoc.ActiveDoc?.Views.Redraw();
            // Changing visibility only redraws the preview and does not re-run plot generation.
            return;
        }

        if (IsEnabled)
        {
            // Fire and forget execution on parameter update
            FireAndForget(ExecuteAsync(), "UpdateParameter ExecuteAsync");
        }
    }

    public SystemStatus GetStatus()
    {
        int createdCount;
        bool isProcessing;

        lock (_stateLock)
        {
            // In preview mode the count is the number of conduit plots; otherwise it is the number
            // of tracked document plots.
            createdCount = OutputMode == PlotOutputMode.Preview
                ? _previewPlotCount
                : _generatedObjectIds.Count;
            isProcessing = _isProcessing;
        }

        // Need to clone to avoid threading issues when reading from UI
        var parametersCopy = new Dictionary<string, string>();
        foreach (var kvp in _parameters)
        {
            parametersCopy[kvp.Key] = kvp.Value;
        }

        return new SystemStatus(
            IsEnabled,
            createdCount,
            isProcessing,
            parametersCopy // Pass copy of parameters to UI to show in system panel for debugging
        );
    }

    /// <summary>
    /// Handle document object changes.
    /// Called by SystemsToolController.OnDocumentObjectChanged.
    /// </summary>
    public Task OnInputChangedAsync(IEnumerable<Guid> modifiedObjectIds)
    {
        var contexts = modifiedObjectIds.Select(id => new ObjectChangeContext
        {
            ObjectId = id,
            Type = ChangeType.Modified
        });

        return OnInputChangedAsync(contexts);
    }

    public async Task OnInputChangedAsync(IEnumerable<ObjectChangeContext> changes)
    {
        if (!IsEnabled)
            return;

        var changeList = changes.ToList();
        if (changeList.Count == 0)
            return;

        PanelLogger.LogDebug($"PlotDivisionSystem: OnInputChangedAsync - {changeList.Count} changes");

        // Document lookups and index updates happen on the UI thread. Only the resulting superplot
        // ids leave it.
        var affectedSuperplots = await RunOnUiThread(() =>
        {
            var doc = RhinoDoc.ActiveDoc;

            if (doc == null)
            {
                return new HashSet<Guid>();
            }

            // Immediate Index Cleanup for Deleted Objects & Targeted Index Update for Modified ones
            foreach (var change in changeList)
            {
                if (change.Type == ChangeType.Deleted)
                {
                    // Use deferred removal to protect neighbors from being dropped during the modification transaction
                    Normero.Features.Semantic.Contracts.SemanticContext.Instance.RemoveSceneRecordDeferred(change.ObjectId);

                    // Road deleted - invalidate cache entries
                    InvalidateRoadBufferCache(change.ObjectId);

                    lock (_roadMetadataLock)
                    {
                        _cachedRoadMetadata.Remove(change.ObjectId);
                    }

                    continue;
                }
                else
                {
                    // For Modified/Added/Undeleted:
                    // Only update the specific object's index record.
                    var obj = doc.Objects.FindId(change.ObjectId);
                    if (obj != null)
                    {
                        // Use deferred update to protect neighbors from being dropped during the modification transaction
                        Normero.Features.Semantic.Services.SceneIndexService.Instance.AddOrUpdateRecordDeferred(obj, doc);

                        // If it is a road, we need to invalidate its buffer cache
                        var data = SemanticContext.Instance.GetPresetData(change.ObjectId, "urban", "2d");
                        if (data?.PresetId == "roads")
                        {
                            InvalidateRoadBufferCache(change.ObjectId);
                            lock (_roadMetadataLock)
                            {
                                _cachedRoadMetadata.Remove(change.ObjectId);
                            }
                        }
                    }
                }
            }

            // Map changes to Superplots
            var affected = new HashSet<Guid>();

            foreach (var change in changeList)
            {
                // Preset id from the change (third segment), else from semantic data
                string? presetId = null;
                if (!string.IsNullOrEmpty(change.PresetId))
                {
                    var parts = change.PresetId.Split(':');
                    if (parts.Length >= 3) presetId = parts[2];
                }

                PresetData? dataOut = null;
                if (presetId == null)
                {
                    dataOut = SemanticContext.Instance.GetPresetData(change.ObjectId, "urban", "2d");
                    presetId = dataOut?.PresetId;
                }

                if (presetId != null)
                {
                    if (presetId == "superplots")
                    {
                        affected.Add(change.ObjectId);
                    }
                    else if (presetId == "roads")
                    {
                        // Determine if Geometry OR Key Parameters changed
                        var geometryChanged = true;

                        // Ensure we have data cached
                        if (dataOut == null)
                        {
                            dataOut = SemanticContext.Instance.GetPresetData(change.ObjectId, "urban", "2d");
                        }

                        // Calculate current metadata
                        double currentWidth = 10.0;
                        // This parse uses the current culture. GatherContexts parses the same
                        // parameter with the invariant culture, so the two may read a
                        // comma-decimal string differently.
                        if (dataOut?.Params != null && 
                            dataOut.Params.TryGetValue("road_width", out var wVal) &&
                            double.TryParse(wVal?.ToString(), out var w))
                        {
                            currentWidth = w;
                        }
                        // The fallback here is a full width of 10, which gives a 5.0 half-width
                        // for the comparison. GatherContexts uses a different fallback: 3.5 m,
                        // treated as the half-width.
                        double currentHalfWidth = currentWidth * 0.5;

                        // Check cache
                        lock (_roadMetadataLock)
                        {
                            if (_cachedRoadMetadata.TryGetValue(change.ObjectId, out var cached))
                            {
                                // Same width and not a plain modification: nothing to regenerate
                                if (Math.Abs(cached.offset - currentHalfWidth) < 0.001 && change.Type != ChangeType.Modified)
                                {
                                    geometryChanged = false;
                                    PanelLogger.LogDebug($"PlotDivisionSystem: Ignoring update for road {change.ObjectId} - Width {currentWidth} unchanged");
                                }
                            }
                        }

                        if (geometryChanged)
                        {
                            var relatedSuperplots = _dependencyGraph.GetAffectedSuperplots(new[] { change.ObjectId }).ToList();
                            foreach (var sp in relatedSuperplots)
                            {
                                affected.Add(sp);
                            }

                            // Spatial Query: Find any superplots near this road
                            var roadObj = doc.Objects.FindId(change.ObjectId)?.Geometry;

                            if (roadObj != null)
                            {
                                var bbox = roadObj.GetBoundingBox(true);
                                // The road box is inflated by a fixed 25.0 document units to find
                                // superplots near the road, independent of the road's width.
                                bbox.Inflate(25.0);
                                
                                var intersecting = Normero.Features.Semantic.Contracts.SemanticContext.Instance.QueryByBoundingBox(bbox);
                                foreach (var rec in intersecting)
                                {
                                    var recData = Normero.Features.Semantic.Contracts.SemanticContext.Instance.GetPresetData(rec.ObjectId, "urban", "2d");
                                    if (recData?.PresetId == "superplots")
                                    {
                                        affected.Add(rec.ObjectId);
                                    }
                                }
                            }

                            // If we didn't find superplots, scan ALL superplots (safe fallback)
                            if (affected.Count == 0)
                            {
                                var allSp = FindObjectsByPreset("urban", "superplots", "2d");
                                foreach (var sp in allSp) 
                                {
                                    affected.Add(sp);
                                }
                            }
                        }
                    }
                    else if (presetId == "green_area" || presetId == "blue" || presetId == "public_space")
                    {
                        // Exclusion zone changed - mark all superplots dirty
                        PanelLogger.LogInfo($"PlotDivisionSystem: Exclusion zone '{presetId}' changed, marking all superplots for reprocessing");
                        var allSuperplots = FindObjectsByPreset("urban", "superplots", "2d");
                        foreach (var sp in allSuperplots)
                        {
                            affected.Add(sp);
                        }
                    }
                }
            }
            return affected;
        });

        if (affectedSuperplots.Count > 0)
        {
            ScheduleDebouncedExecution(affectedSuperplots);
        }
    }

    /// <summary>
    /// Schedules debounced execution for preview mode.
    /// Changes are accumulated and processed after debounce window.
    /// </summary>
    private void ScheduleDebouncedExecution(IEnumerable<Guid> affectedSuperplots)
    {
        lock (_timerLock)
        {
            // Accumulate changes
            foreach (var id in affectedSuperplots)
                _pendingChanges.Add(id);

            // Reset timer
            _debounceTimer?.Dispose();
            // Each new change discards the previous timer. Execution therefore starts 80 ms after
            // the last change in a burst, covering all ids gathered so far.
            _debounceTimer = new Timer(_ =>
            {
                HashSet<Guid> changesToProcess;
                lock (_timerLock)
                {
                    // The pending set is swapped for a fresh one under the lock. Changes arriving
                    // during the run then go into a new batch.
                    changesToProcess = _pendingChanges;
                    _pendingChanges = new HashSet<Guid>();
                    _debounceTimer?.Dispose();
                    _debounceTimer = null;
                }

                if (changesToProcess.Count > 0)
                {
                    PanelLogger.LogDebug($"PlotDivisionSystem: Debounce fired - processing {changesToProcess.Count} superplots");
                    FireAndForget(ExecuteIncrementalAsync(changesToProcess, treatAsDirectSuperplotIds: true), "Debounced ExecuteIncrementalAsync");
                }
            }, null, DEBOUNCE_MS, Timeout.Infinite);
        }
    }

    public async Task ExecuteAsync()
    {
        await ExecuteIncrementalAsync(null, false);
    }

    /// <summary>
    /// "Bakes" the current preview results into actual Rhino geometry.
    /// If no preview results are cached, triggers a background computation first.
    /// </summary>
    public void BakePlots()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;

        var cachedResults = _lastComputedResults;
        // Cached results are baked once and then cleared. A second bake recomputes.
        if (cachedResults != null && cachedResults.Length > 0)
        {
            PanelLogger.LogInfo($"PlotDivisionSystem: Baking {cachedResults.Sum(r => r.Plots.Count)} plots from cached results");
            ApplyResultsToDocument(doc, cachedResults);
            _lastComputedResults = null; // Clear cache after baking
            return;
        }

        // No cached results - trigger async computation then bake
        PanelLogger.LogInfo("PlotDivisionSystem: No cached results, scheduling background computation for bake");
        // OutputMode is switched to Baked only for the fallback run and restored afterwards, even
        // if the run throws. Other runs in that window also bake.
        OutputMode = PlotOutputMode.Baked;
        FireAndForget(Task.Run(async () =>
        {
            try
            {
                await ExecuteIncrementalAsync(null, false);
            }
            finally
            {
                OutputMode = PlotOutputMode.Preview;
            }
        }), "BakePlots fallback");
    }

    public async Task BakePlotsAsync()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;

        var cachedResults = _lastComputedResults;
        if (cachedResults != null && cachedResults.Length > 0)
        {
            PanelLogger.LogInfo($"PlotDivisionSystem: Baking {cachedResults.Sum(r => r.Plots.Count)} plots from cached results");
            // The document write is marshalled to the UI thread because this method may continue
            // on a pool thread.
            await RunOnUiThread(() => ApplyResultsToDocument(doc, cachedResults));
            _lastComputedResults = null; // Clear cache after baking
            return;
        }

        // Fall back to full computation
        PanelLogger.LogInfo("PlotDivisionSystem: No cached results, running full computation for bake");
        OutputMode = PlotOutputMode.Baked;
        try
        {
            await ExecuteIncrementalAsync(null, false);
        }
        finally
        {
            OutputMode = PlotOutputMode.Preview;
        }
    }

    public async Task<List<Curve>> RunPreviewAsync()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return new List<Curve>();

        var contexts = new List<SuperplotContext>();

        // If scene hasn't been indexed yet, do it now
        if (!SemanticContext.Instance.SceneHasBeenIndexed)
        {
            await Task.Run(async () =>
                await Normero.Features.Semantic.Services.SceneIndexService.Instance
                    .IndexSceneAsync(doc, null, CancellationToken.None));
        }

        // GatherContexts must run on the Rhino UI thread (uses Curve.Offset, RegionBoolean).
        // Capture all UI-thread work in a single lambda to avoid nested InvokeOnUiThread calls.
        contexts = await RunOnUiThread(() => GatherContexts(doc, null, false, isPreview: true));

        if (!contexts.Any()) return new List<Curve>();

        // Compute in parallel (CPU-bound, no Rhino API calls - safe off UI thread)
        var toleranceDoc = doc.ModelAbsoluteTolerance;
        var resultTasks = contexts.Select(ctx => Task.Run(() => ComputeSuperplotResult(ctx, toleranceDoc))).ToArray();
        var results = await Task.WhenAll(resultTasks);

        var resultCurves = new List<Curve>();
        foreach (var result in results)
        {
            foreach (var p in result.Plots)
            {
                resultCurves.Add(p.Geometry);
            }
        }

        return resultCurves;
    }

    /// <summary>
    /// Executes incremental dependency-tracked updates.
    /// Only recomputes superplots that are dirty or have changed roads.
    /// </summary>
    /// <param name="changedObjectIds">
    ///   Object IDs that changed. Interpretation depends on treatAsDirectSuperplotIds:
    ///   - null: Full document run - find ALL superplots and recompute all
    ///   - false: Road/parameter change - affected superplots discovered via dependency graph
    ///   - true: Direct superplot invalidation - changedObjectIds ARE the superplot IDs to process
    /// </param>
    /// <param name="treatAsDirectSuperplotIds">
    ///   When true, changedObjectIds contains superplot IDs directly (e.g., from property change).
    ///   When false, changedObjectIds are road/plot IDs that need dependency lookup.
    /// </param>
    public async Task ExecuteIncrementalAsync(IEnumerable<Guid>? changedObjectIds,
        bool treatAsDirectSuperplotIds = false)
    {
        var totalSw = Stopwatch.StartNew();

        PanelLogger.LogInfo($"PlotDivisionSystem: ExecuteIncrementalAsync START - ids={(changedObjectIds == null ? "null (full)" : "incremental")}, Mode={OutputMode}");

        lock (_stateLock)
        {
            if (!IsEnabled)
            {
                PanelLogger.LogInfo("PlotDivisionSystem: Skipping execution - IsEnabled=false");
                return;
            }

            // While a run is in progress, incremental ids are queued through the debounce timer. A
            // full-run request (null ids) made at this time is dropped.
            if (_isProcessing)
            {
                if (changedObjectIds != null)
                {
                    PanelLogger.LogInfo("PlotDivisionSystem: Already processing - requeuing changes");
                    ScheduleDebouncedExecution(changedObjectIds);
                }
                return;
            }
            // _isProcessing is set under the lock, so only one execution proceeds at a time. It is
            // cleared in the finally block on every exit path.
            _isProcessing = true;
        }

        try
        {

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                PanelLogger.LogError("PlotDivisionSystem: No active document");
                return;
            }

            RhinoApp.InvokeOnUiThread(new System.Action(() =>
            {
                Rhino.RhinoApp.WriteLine($"PlotDivisionSystem: Execution started (UIThread={!RhinoApp.InvokeRequired}, HasRecords={Normero.Features.Semantic.Contracts.SemanticContext.Instance.SceneHasRecords})");
            }));

            // Stale tracked ids are pruned only on full runs.
            if (changedObjectIds == null)
            {
                // Clean up any stale generated IDs before we start
                await RunOnUiThread(() => CleanupStaleGeneratedIds(doc));
            }

            // If scene hasn't been indexed yet, do it now
            if (!Normero.Features.Semantic.Contracts.SemanticContext.Instance.SceneHasBeenIndexed)
            {
                var indexSw = Stopwatch.StartNew();
                await Task.Run(async () => await Normero.Features.Semantic.Services.SceneIndexService.Instance.IndexSceneAsync(doc, null, CancellationToken.None));
                indexSw.Stop();
                PanelLogger.LogDebug($"PlotDivisionSystem: Initial scene index took {indexSw.ElapsedMilliseconds}ms");
            }

            var contexts = new List<SuperplotContext>();
            var swGather = Stopwatch.StartNew();
            contexts = await RunOnUiThread(() => GatherContexts(doc, changedObjectIds, treatAsDirectSuperplotIds, false));
            swGather.Stop();
            PanelLogger.LogInfo($"PlotDivisionSystem: GatherContexts took {swGather.ElapsedMilliseconds}ms for {contexts.Count} contexts");

            RhinoApp.InvokeOnUiThread(new System.Action(() => Rhino.RhinoApp.WriteLine($"PlotDivisionSystem: GatherContexts returned {contexts.Count} contexts in {swGather.ElapsedMilliseconds}ms")));

            // For null-id ("cleanup") mode: if PresetIndex was stale when GatherContexts ran,
            // find superplots returned 0 results, yielding 0 contexts and no plots to display.
            // Retry once after forcing a full PresetIndex rebuild from current SceneIndex data.
            if (contexts.Count == 0 && changedObjectIds == null)
            {
                PanelLogger.LogWarn("PlotDivisionSystem: Full run returned 0 contexts — rebuilding PresetIndex and retrying");
                await RunOnUiThread(() =>
                    Normero.Features.Semantic.Contracts.SemanticContext.Instance
                        .RebuildPresetIndex());
                swGather.Restart();
                contexts = await RunOnUiThread(() => GatherContexts(doc, null, false, isPreview: false));
                swGather.Stop();
                PanelLogger.LogInfo($"PlotDivisionSystem: Retry GatherContexts took {swGather.ElapsedMilliseconds}ms for {contexts.Count} contexts");

                 RhinoApp.InvokeOnUiThread(new System.Action(() => Rhino.RhinoApp.WriteLine($"PlotDivisionSystem: Retry GatherContexts returned {contexts.Count} contexts")));
            }

            if (!contexts.Any())
            {
                PanelLogger.LogWarn("PlotDivisionSystem: No contexts to process. Check if superplots and roads have correct semantic presets.");

                RhinoApp.InvokeOnUiThread(new System.Action(() => Rhino.RhinoApp.WriteLine("PlotDivisionSystem: No contexts found - check superplot/road presets")));
                return;
            }

            // 2. Parallel Processing (Pure Calculation)
            var swCompute = Stopwatch.StartNew();
            var toleranceDoc = doc.ModelAbsoluteTolerance;

            // Each superplot is computed on its own pool task. ComputeSuperplotResult shares only
            // the road buffer cache, which is guarded by its lock.
            var resultTasks = contexts.Select(ctx => Task.Run(() => ComputeSuperplotResult(ctx, toleranceDoc))).ToArray();
            var results = await Task.WhenAll(resultTasks);
            swCompute.Stop();
            PanelLogger.LogInfo($"PlotDivisionSystem: Parallel computation of {contexts.Count} superplots took {swCompute.ElapsedMilliseconds}ms (avg {(double)swCompute.ElapsedMilliseconds / contexts.Count:F2}ms/SP)");

            int totalPlots = results.Sum(r => r.Plots.Count);
            RhinoApp.InvokeOnUiThread(new System.Action(() => Rhino.RhinoApp.WriteLine($"PlotDivisionSystem: Computed {totalPlots} plots from {contexts.Count} superplots in {swCompute.ElapsedMilliseconds}ms")));

            // The results are stored before Apply, so BakePlots can write them later without
            // recomputing. A failed Apply leaves them in place.
            _lastComputedResults = results;

            // 3. Apply
            var swApply = Stopwatch.StartNew();
            // Apply touches the document and the conduit, so it is marshalled to the UI thread.
            // The computation before it ran on pool threads.
            await RunOnUiThread(() => ApplyResults(doc, results));
            swApply.Stop();
            PanelLogger.LogDebug($"PlotDivisionSystem: ApplyResults took {swApply.ElapsedMilliseconds}ms");

            RhinoApp.InvokeOnUiThread(new System.Action(() => Rhino.RhinoApp.WriteLine($"PlotDivisionSystem: Apply complete. Mode={OutputMode}, Preview={_previewPlotCount}, Doc={_generatedObjectIds.Count}")));
        }
        catch (Exception ex)
        {
            PanelLogger.LogError($"PlotDivisionSystem: Error during execution: {ex.Message}\n{ex.StackTrace}");
            var stackInfo = string.Join(" -> ", ex.StackTrace?.Split('\n').Take(5).Select(l => l.Trim()) ?? Array.Empty<string>());

            RhinoApp.InvokeOnUiThread(new System.Action(() =>
            {
                Rhino.RhinoApp.WriteLine($"PlotDivisionSystem ERROR: {ex.Message}");
            }));
            RhinoApp.InvokeOnUiThread(new System.Action(() =>
            {
                Rhino.RhinoApp.WriteLine($"PlotDivisionSystem STACK: {stackInfo}");
            }));

        }
        finally
        {
            lock (_stateLock)
            {
                _isProcessing = false;
            }

            totalSw.Stop();
            PanelLogger.LogInfo($"PlotDivisionSystem: Total ExecuteIncrementalAsync took {totalSw.ElapsedMilliseconds}ms, Mode={OutputMode}, PreviewCount={_previewPlotCount}, DocCount={_generatedObjectIds.Count}");
        }
    }

    /// <summary>
    /// Gathers contexts for superplots that need processing.
    /// Separates Scene interaction (main thread) from computation (parallel).
    /// </summary>
    private List<SuperplotContext> GatherContexts(RhinoDoc doc, IEnumerable<Guid>? changedObjectIds, bool treatAsDirectSuperplotIds, bool isPreview)
    {
        Rhino.RhinoApp.WriteLine("PlotDivisionSystem: GatherContexts ENTER");
        IEnumerable<Guid> superplots;

        if (changedObjectIds == null)
        {
            // Full document re-execution - cleanup only for document path
            if (!isPreview)
            {
                Rhino.RhinoApp.WriteLine("PlotDivisionSystem: GatherContexts - cleanup start");
                foreach (var oldPlotId in FindObjectsByPreset("urban", "plots", "2d"))
                {
                    var oldData = SemanticContext.Instance.GetPresetData(oldPlotId, "urban", "2d");
                    if (oldData?.Meta?.GeneratedBy?.System != "plot_division" || oldData.Params == null) continue;
                    if (doc.Objects.FindId(oldPlotId)?.Geometry is Curve oldCurve &&
                        AreaMassProperties.Compute(oldCurve) is AreaMassProperties oldAmp)
                        _parameterCache[oldPlotId] = (oldAmp.Centroid, oldData.Params);
                }
                CleanupGeneratedObjects(doc);
                _dependencyGraph.ClearAll();

                lock (_roadBufferCache)
                {
                    _roadBufferCache.Clear();
                }
                
                lock (_roadMetadataLock)
                {
                    _cachedRoadMetadata.Clear();
                }
                Rhino.RhinoApp.WriteLine("PlotDivisionSystem: GatherContexts - cleanup done");
            }
            
            Rhino.RhinoApp.WriteLine("PlotDivisionSystem: GatherContexts - finding superplots");
            superplots = FindObjectsByPreset("urban", "superplots", "2d");
            Rhino.RhinoApp.WriteLine($"PlotDivisionSystem: GatherContexts - found {superplots.Count()} superplots");
            PanelLogger.LogInfo($"PlotDivisionSystem: Full run - {superplots.Count()} superplots");
        }
        else if (treatAsDirectSuperplotIds)
        {
            // Direct superplot IDs (parameter changed on superplot, etc.)
            superplots = changedObjectIds;
            PanelLogger.LogInfo($"PlotDivisionSystem: Processing {superplots.Count()} specified superplots");
        }
        else
        {
            // Road/parameter change - filter to only actual superplots
            superplots = changedObjectIds.Where(id =>
            {
                var data = SemanticContext.Instance.GetPresetData(id, "urban", "2d");
                return data?.PresetId == "superplots";
            });
            PanelLogger.LogInfo($"PlotDivisionSystem: Processing {superplots.Count()} affected superplots");
        }

        var roads = FindObjectsByPreset("urban", "roads", "2d");
        PanelLogger.LogInfo($"PlotDivisionSystem: Found {roads.Count} roads in document");

        // Calculate Road Metadata on Main Thread; checking against cache avoids expensive computation
        
        // Get road offset override if set (in meters)
        double roadOffsetOverrideMm = 0;
        if (_parameters.TryGetValue("road_offset_override", out var offsetOverrideStr) &&
            double.TryParse(offsetOverrideStr, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var offsetPercent) &&
            offsetPercent > 0)
        {
            // Values that are zero, negative or unparsable leave the override off, and the
            // per-road widths apply.
            roadOffsetOverrideMm = offsetPercent;
            PanelLogger.LogInfo($"PlotDivisionSystem: Using road offset override = {roadOffsetOverrideMm}m");
        }

        var toleranceDoc = doc.ModelAbsoluteTolerance;
        // This factor converts meters to document units. It is 1 for meters and 1000 for
        // millimetres. Areas use its square.
        var unitScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
        var roadMeta = new Dictionary<Guid, (string, string, double)>();

        foreach (var roadId in roads)
        {
            // Check cache on main thread
            if (changedObjectIds != null)
            {
                lock (_roadMetadataLock)
                {
                    if (_cachedRoadMetadata.TryGetValue(roadId, out var cachedMeta))
                    {
                        roadMeta[roadId] = (cachedMeta.Item1, cachedMeta.Item2, cachedMeta.Item3);
                        continue;
                    }
                }
            }

            if (doc.Objects.FindId(roadId)?.Geometry is not Curve roadCurve) continue;

            double halfWidth;

            // Use road offset override if set, otherwise read from semantic data
            if (roadOffsetOverrideMm > 0)
            {
                // Override value is used as the half-width in meters, converted to doc units
                halfWidth = roadOffsetOverrideMm * unitScale;
            }
            else
            {
                // Default 3.5 is in Meters
                double roadWidthM = 3.5;
                var roadData = Normero.Features.Semantic.Contracts.SemanticContext.Instance.GetPresetData(roadId, "urban", "2d");
                if (roadData?.Params != null)
                {
                    // Try to read road_width (full width) and convert to half-width
                    if (roadData.Params.TryGetValue("road_width", out var widthValue))
                    {
                        if (widthValue is double w)
                        {
                            // The local is named roadWidthM, but from here on it holds the
                            // half-width. For example, road_width = 12 gives 6 m, and then 6 ×
                            // unitScale in document units.
                            roadWidthM = w / 2.0; // Half width
                        }
                        else if (widthValue is System.Text.Json.JsonElement je)
                        {
                            if (je.ValueKind == System.Text.Json.JsonValueKind.Number && je.TryGetDouble(out var w2))
                                roadWidthM = w2 / 2.0; // Half width
                            else if (je.ValueKind == System.Text.Json.JsonValueKind.String && double.TryParse(je.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var w3))
                                roadWidthM = w3 / 2.0; // Half width
                        }
                        else if (double.TryParse(widthValue?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var w4))
                            roadWidthM = w4 / 2.0; // Half width
                    }
                }

                halfWidth = roadWidthM * unitScale;
            }

            var hash = Normero.Features.Systems.Core.GeometryHasher.ComputeHash(roadCurve, toleranceDoc);
            var sig = Normero.Features.Systems.Core.GeometryHasher.ComputeSecondFactor(roadCurve, toleranceDoc);

            roadMeta[roadId] = (hash, sig, halfWidth);

            // Update cache
            lock (_roadMetadataLock)
            {
                _cachedRoadMetadata[roadId] = (hash, sig, halfWidth);
            }
        }

        Rhino.RhinoApp.WriteLine($"PlotDivisionSystem: GatherContexts - roads={roads.Count}, roadMeta={roadMeta.Count}");

        var contexts = new List<SuperplotContext>();
        var superplotCount = superplots.Count();

        foreach (var superplotId in superplots)
        {
            // Get boundary
            if (doc.Objects.FindId(superplotId)?.Geometry is not Curve boundary)
            {
                PanelLogger.LogWarn($"PlotDivisionSystem: Superplot {superplotId} has no curve geometry");
                continue;
            }

            var boundaryPlane = CurveBooleanOperations.GetPlane(boundary);
            var tolerance = doc.ModelAbsoluteTolerance;

            // Create context
            var ctx = new SuperplotContext
            {
                SuperplotId = superplotId,
                Boundary = boundary.DuplicateCurve(),
                BoundaryHash = GeometryHasher.ComputeHash(boundary, tolerance)
            };

            // Bounding box for optimization
            var bbox = boundary.GetBoundingBox(true);
            // Inflate by max half-width to catch roads close to boundary
            var inflateDist = roadMeta.Values.Any() ? roadMeta.Values.Max(m => m.Item3) : 10.0; // Fallback 10m
            bbox.Inflate(inflateDist + tolerance); // Inflate by max offset + tolerance

            // Find intersecting roads
            foreach (var roadId in roads)
            {
                if (!roadMeta.TryGetValue(roadId, out var meta)) continue;
                if (doc.Objects.FindId(roadId)?.Geometry is not Curve road) continue;

                // INTERSECT CHECK
                var roadBBox = road.GetBoundingBox(true);
                if (!bbox.IsValid || !roadBBox.IsValid) continue;
                // Only X and Y are compared, so roads at a different elevation still pass the box
                // test when they overlap in plan.
                if (bbox.Min.X > roadBBox.Max.X || bbox.Max.X < roadBBox.Min.X ||
                    bbox.Min.Y > roadBBox.Max.Y || bbox.Max.Y < roadBBox.Min.Y)
                    continue;

                bool intersects = false;

                // 1. Graph/Curve intersection (Standard crossing)
                if (Rhino.Geometry.Intersect.Intersection.CurveCurve(boundary, road, tolerance, tolerance).Count > 0)
                {
                    intersects = true;
                }
                else
                {
                    // 2. Containment check (Road entirely inside boundary)
                    // Test midpoint of road
                    Point3d testPoint;
                    // A road too short to measure is tested at its start point. A point that comes
                    // back invalid also falls back to the start.
                    if (road.GetLength() > tolerance)
                        testPoint = road.PointAtNormalizedLength(0.5);
                    else
                        testPoint = road.PointAtStart;

                    // Ensure valid point
                    if (!testPoint.IsValid) testPoint = road.PointAtStart;

                    // Only the road's midpoint is tested. A road that lies inside the boundary but
                    // does not cross it is included only when that midpoint is inside.
                    if (boundary.Contains(testPoint, boundaryPlane, tolerance) == PointContainment.Inside)
                    {
                        intersects = true;
                    }
                    else
                    {
                        // 3. Distance Check (Road is just outside boundary but within offset influence)
                        // This catches the case where the road is between superplots
                        var ptB = boundary.ClosestPoints(road, out var p1, out var p2);
                        // This check catches roads that lie outside the boundary but whose buffer,
                        // at this half-width plus tolerance, still touches it.
                        if (ptB && p1.DistanceTo(p2) <= meta.Item3 + tolerance)
                        {
                            intersects = true;
                            PanelLogger.LogDebug($"PlotDivisionSystem: Road {roadId} found via distance check ({p1.DistanceTo(p2):F2}m <= {meta.Item3:F2}m half-width)");
                        }
                    }
                }


                if (intersects)
                {
                    ctx.RoadCurves.Add(road.DuplicateCurve());
                    ctx.RoadOffsets.Add(meta.Item3);
                    ctx.RoadIds.Add(roadId);
                }
            }

            PanelLogger.LogInfo($"PlotDivisionSystem: Superplot {superplotId} has {ctx.RoadCurves.Count} intersecting roads");
            if (ctx.RoadCurves.Count == 0)
            {
                PanelLogger.LogWarn($"PlotDivisionSystem: Superplot {superplotId} has NO intersecting roads!");
            }

            // Capture existing manual plots (Standard preset plots that are inside the superplot boundary)
            var plotBBox = boundary.GetBoundingBox(true);
            plotBBox.Inflate(1.0); // 1m tolerance

            var nearbyPlots = Normero.Features.Semantic.Contracts.SemanticContext.Instance
                .QueryByBoundingBox(plotBBox)
                .Where(o => {
                    var data = Normero.Features.Semantic.Contracts.SemanticContext.Instance.GetPresetData(o.ObjectId, "urban", "2d");
                    if (data?.PresetId != "plots") return false;
                    // Exclude plots generated by PlotDivisionSystem (those are auto-generated, not manual)
                    var genSys = data.Meta?.GeneratedBy?.System;
                    // Plots marked as plot_division output are left out, so earlier generated
                    // plots never act as fixed manual areas.
                    return genSys != "plot_division";
                })
                .Select(o => o.ObjectId);

            foreach (var plotId in nearbyPlots)
            {
                if (doc.Objects.FindId(plotId)?.Geometry is Curve plotCurve && plotCurve.IsClosed)
                {
                    var centroid = AreaMassProperties.Compute(plotCurve)?.Centroid ?? Point3d.Origin;
                    var containment = boundary.Contains(centroid, boundaryPlane, tolerance);
                    // Manual plots are kept when their centroid is inside or on the boundary. Open
                    // curves and generated plots are never taken as manual.
                    if (containment == PointContainment.Inside || containment == PointContainment.Coincident)
                    {
                        ctx.ManualPlotCurves.Add(plotCurve.DuplicateCurve());
                        ctx.ManualPlotIds.Add(plotId);
                    }
                }
            }

            // Capture exclusion zones (green_area, blue, public_space) if enabled
            GatherExclusionZones(doc, ctx, boundary, boundaryPlane, tolerance);

            // Default min plot area from parameter (Scaled from m2 to doc units)
            double defaultMinArea = 0;
            // For example, in a millimetre document, min_plot_area = 50 m² becomes 50 × 1,000,000
            // = 50,000,000 doc units².
            double areaScale = unitScale * unitScale;
            if (_parameters.TryGetValue("min_plot_area", out var areaStr) &&
                double.TryParse(areaStr, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var area) && area > 0)
            {
                defaultMinArea = area * areaScale;
            }

            // Check for superplot-specific parameter (overrides system param)
            var superplotData = Normero.Features.Semantic.Contracts.SemanticContext.Instance.GetPresetData(superplotId, "urban", "2d");
            if (superplotData?.Params.TryGetValue("min_plot_area", out var spArea) == true)
            {
                if (double.TryParse(spArea?.ToString(),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var sa) && sa > 0)
                {
                    defaultMinArea = sa * areaScale;
                }
            }

            ctx.MinPlotArea = defaultMinArea;

            // Handle auto-subdivision parameters
            // System-level defaults (Geometric & Policy)
            if (_parameters.TryGetValue("target_divisions", out var tdStr) && int.TryParse(tdStr, out var td) && td > 0)
                ctx.TargetDivisions = td;

            if (_parameters.TryGetValue("max_plot_area", out var spaStr) && double.TryParse(spaStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var spa) && spa > 0)
                ctx.MaxPlotArea = spa * areaScale;

            if (_parameters.TryGetValue("min_lot_width", out var mwStr) && double.TryParse(mwStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var mw) && mw > 0)
                ctx.MinLotWidth = mw * unitScale; // Convert meters to doc units

            if (_parameters.TryGetValue("subdivision_strictness", out var strictStr) && double.TryParse(strictStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var strict))
                ctx.Strictness = Math.Clamp(strict, 0.0, 1.0);

            if (_parameters.TryGetValue("subdivision_angle_tolerance", out var angStr) && double.TryParse(angStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ang) && ang > 0)
                ctx.AngleTolerance = ang;

            if (_parameters.TryGetValue("max_aspect_ratio", out var arStr) && double.TryParse(arStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ar) && ar > 0)
                ctx.MaxAspectRatio = ar;

            if (_parameters.TryGetValue("subdivision_strategy", out var stratStr) && !string.IsNullOrEmpty(stratStr))
                ctx.SubdivisionStrategy = stratStr;

            // Per-superplot overrides
            if (superplotData?.Params.TryGetValue("target_divisions", out var spTd) == true &&
                int.TryParse(spTd?.ToString(), out var spTdVal) && spTdVal > 0)
                ctx.TargetDivisions = spTdVal;

            if (superplotData?.Params.TryGetValue("max_plot_area", out var spSpa) == true &&
                double.TryParse(spSpa?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var spSpaVal) && spSpaVal > 0)
                ctx.MaxPlotArea = spSpaVal * areaScale;

            ctx.NeedsRegen = true;

            contexts.Add(ctx);
        }

        Rhino.RhinoApp.WriteLine($"PlotDivisionSystem: GatherContexts - built {contexts.Count} contexts");

        // Cache the parameters of existing plots and queue them for deletion during apply
        if (changedObjectIds != null && !isPreview && contexts.Any())
        {
            var superplotIds = contexts.Select(c => c.SuperplotId).ToList();
            var plotsToDelete = FindPlotsForSuperplots(doc, superplotIds);
            CacheAndPreparePlotsForDeletion(doc, plotsToDelete, superplotIds);
        }

        // Update graph caches (only for actual document modification, not preview)

        if (!isPreview)
        {
            // Road caches go into the graph only for document runs. Preview runs leave the
            // dependency graph untouched.
            foreach (var kvp in roadMeta)
            {
                _dependencyGraph.UpdateCache(kvp.Key, kvp.Value.Item1, kvp.Value.Item3, kvp.Value.Item2);
            }
        }

        Rhino.RhinoApp.WriteLine($"PlotDivisionSystem: GatherContexts EXIT with {contexts.Count} contexts");
        return contexts;
    }

    /// <summary>
    /// Gathers exclusion zones (green_area, blue, public_space) for a superplot context.
    /// </summary>
    private void GatherExclusionZones(RhinoDoc doc, SuperplotContext ctx, Curve boundary, Plane boundaryPlane, double tolerance)
    {
        // Check if any exclusion zone types are enabled
        var excludeGreen = _parameters.TryGetValue("exclude_green", out var exGreen) && exGreen == "true";
        var excludeBlue = _parameters.TryGetValue("exclude_blue", out var exBlue) && exBlue == "true";
        var excludePublic = _parameters.TryGetValue("exclude_public", out var exPublic) && exPublic == "true";

        if (!excludeGreen && !excludeBlue && !excludePublic)
            return;

        // Build bounding box for spatial query
        var bbox = boundary.GetBoundingBox(true);
        bbox.Inflate(1.0);

        // Query configurations - structure: (presetId, semanticType, isEnabled)
        var zoneConfigs = new List<(string presetId, string semanticType, bool enabled)>
        {
            ("green_area", "green", excludeGreen),
            ("blue", "water", excludeBlue),
            ("public_space", "public", excludePublic)
        };

        foreach (var (area, kind, enabled) in zoneConfigs)
        {
            if (!enabled) continue;
            var presetId = area;
            var semanticType = kind;

            var records = Normero.Features.Semantic.Contracts.SemanticContext.Instance
                .FindObjectsByPreset("urban", presetId, "2d");

            foreach (var objId in records)
            {
                if (doc.Objects.FindId(objId)?.Geometry is not Curve zoneCurve || !zoneCurve.IsClosed)
                    continue;

                // Check if zone is within bbox and intersects/is inside boundary
                var zoneBBox = zoneCurve.GetBoundingBox(true);
                if (bbox.Min.X > zoneBBox.Max.X || bbox.Max.X < zoneBBox.Min.X ||
                    bbox.Min.Y > zoneBBox.Max.Y || bbox.Max.Y < zoneBBox.Min.Y)
                    continue;

                // For exclusion zones, we want zones that overlap with our superplot
                bool overlaps = false;

                // Check curve intersection
                var intersections = Rhino.Geometry.Intersect.Intersection.CurveCurve(boundary, zoneCurve, tolerance, tolerance);
                if (intersections != null && intersections.Count > 0)
                {
                    overlaps = true;
                }

                // Also check if zone's centroid is inside superplot
                if (!overlaps)
                {
                    var zoneProps = AreaMassProperties.Compute(zoneCurve);
                    if (zoneProps != null)
                    {
                        var zoneContainment = boundary.Contains(zoneProps.Centroid, boundaryPlane, tolerance);
                        if (zoneContainment == PointContainment.Inside)
                        {
                            overlaps = true;
                        }
                    }
                }

                if (overlaps)
                {
                    ctx.ExclusionZones.Add(zoneCurve.DuplicateCurve());
                    ctx.ExclusionZoneTypes.Add(semanticType);
                    PanelLogger.LogDebug($"PlotDivisionSystem: Found {semanticType} zone {objId} for superplot {ctx.SuperplotId}");
                }
            }
        }

        if (ctx.ExclusionZones.Count > 0)
        {
            PanelLogger.LogInfo($"PlotDivisionSystem: Superplot {ctx.SuperplotId} has {ctx.ExclusionZones.Count} exclusion zones");
        }
    }

    /// <summary>
    /// Pure function to compute plots for a single superplot context.
    /// Uses road curves directly as buffer source (no offset curve intermediary).
    /// Road width is the diameter: buffer radius = roadOffset (half-width).
    /// - Creates a mask of the union of road buffers + manual plots using PlanarBoolean.
    /// - Extracts the enclosed plot regions from the Superplot boundary using PlanarBoolean.
    /// </summary>
    private SuperplotResult ComputeSuperplotResult(SuperplotContext ctx, double toleranceDoc)
    {
        var swTotal = Stopwatch.StartNew();
        var result = new SuperplotResult { 
            SuperplotId = ctx.SuperplotId, 
            BoundaryHash = ctx.BoundaryHash,
            RoadIds = ctx.RoadIds,
            RoadCurves = ctx.RoadCurves
        };
        var boundaryPlane = CurveBooleanOperations.GetPlane(ctx.Boundary);

        // 1. Generate Road Buffer Curves (using road curves directly, no OffsetCurve)
        var cutters = new List<Curve>();
        var innerCutters = new List<Curve>(); // For closed roads: inner rings
        var swBuffers = Stopwatch.StartNew();

        // Note: This buffer generation can be slow for complex networks

        for (int i = 0; i < ctx.RoadCurves.Count; i++)
        {
            var roadId = ctx.RoadIds[i];
            var offset = ctx.RoadOffsets[i];
            var roadCurve = ctx.RoadCurves[i];

            // Validate road geometry
            if (roadCurve.GetLength() < 0.001 || !roadCurve.IsValid) continue;

            // Extend open roads to hard-boundary-clip them so their buffer never bleeds outside
            // the superplot even if the road curve was drawn slightly short of the boundary.
            if (!roadCurve.IsClosed)
            {
                roadCurve = CurveBooleanOperations.ExtendRoadToBoundary(
                    roadCurve, ctx.Boundary, boundaryPlane, toleranceDoc);
            }

            // Create cache key: (roadId, boundaryHash, widthMm) - offset is 50% of road width for
            // PlanarBoolean; the boundary the road was extended to is part of the key
            var cacheKey = (roadId, ctx.BoundaryHash, (int)Math.Round(offset * 1000));

            // For closed roads: we need BOTH outer buffer AND inner ring to carve the center hole
            // For open polylines: single-sided buffer suffices
            if (roadCurve.IsClosed)
            {
                // Two separate cache entries for closed roads: outer buffer and inner ring
                // Use negative keyMm for inner ring to distinguish from outer buffer
                var outerCacheKey = cacheKey;
                // The inner ring gets its own key: the negated width in millimetres minus one.
                // This keeps it apart from the outer key even when the width rounds to zero. For
                // example, an offset of 3.5 gives an outer key of 3500 and an inner key of -3501;
                // an offset of 0.0002 gives 0 and -1.
                var innerCacheKey = (roadId, ctx.BoundaryHash, -(int)Math.Round(offset * 1000) - 1);

                Curve? outerBuffer = null;
                Curve? innerRing = null;

                lock (_roadBufferCache)
                {
                    _roadBufferCache.TryGetValue(outerCacheKey, out outerBuffer);
                    _roadBufferCache.TryGetValue(innerCacheKey, out innerRing);
                    // Return duplicates so callers don't share (and mutate) the cached curve instances
                    if (outerBuffer != null) outerBuffer = outerBuffer.DuplicateCurve();
                    if (innerRing != null) innerRing = innerRing.DuplicateCurve();
                }

                // The pair is rebuilt only when the outer buffer is missing. A cached outer buffer
                // with no cached inner ring is not rebuilt.
                if (outerBuffer == null)
                {
                    var (newOuter, newInner) = CurveBooleanOperations.BufferClosedCenterlinePair(
                        roadCurve, offset, boundaryPlane, toleranceDoc, CurveOffsetCornerStyle.Round);
                    if (newOuter != null)
                    {
                        lock (_roadBufferCache)
                        {
                            // Another parallel task may have stored this road first. The first
                            // stored buffer is kept, and this task still uses its own newly built
                            // curve.
                            if (!_roadBufferCache.ContainsKey(outerCacheKey))
                                _roadBufferCache[outerCacheKey] = newOuter.DuplicateCurve();
                            if (newInner != null && !_roadBufferCache.ContainsKey(innerCacheKey))
                                _roadBufferCache[innerCacheKey] = newInner.DuplicateCurve();
                        }
                        outerBuffer = newOuter;
                        innerRing = newInner;
                    }
                }

                if (outerBuffer != null) cutters.Add(outerBuffer);
                if (innerRing != null) innerCutters.Add(innerRing);
                PanelLogger.LogDebug($"PlotDivisionSystem: Closed road {roadId}: outer={outerBuffer != null}, innerRing={innerRing != null}");
            }
            else
            {
                // Open polyline road: single one-sided buffer
                Curve? bufferedRoad = null;
                lock (_roadBufferCache)
                {
                    if (_roadBufferCache.TryGetValue(cacheKey, out var cached))
                        bufferedRoad = cached.DuplicateCurve();
                }

                if (bufferedRoad == null)
                {
                    var newBuffer = CurveBooleanOperations.BufferOpenCenterline(
                        roadCurve, offset, boundaryPlane, toleranceDoc, CurveOffsetCornerStyle.Round);
                    if (newBuffer != null)
                    {
                        lock (_roadBufferCache)
                        {
                            if (!_roadBufferCache.ContainsKey(cacheKey))
                                _roadBufferCache[cacheKey] = newBuffer.DuplicateCurve();
                        }
                        bufferedRoad = newBuffer;
                    }
                }

                if (bufferedRoad != null) cutters.Add(bufferedRoad);
            }

            // Register relationship
            var sharedLen = CalculateSharedBoundaryLength(ctx.Boundary, roadCurve, toleranceDoc);
            result.Relationships[roadId] = (sharedLen, offset);
        }
        swBuffers.Stop();

        // 2. Add exclusion zones (green_area, blue, public_space) to cutters
        // This prevents plots from being generated inside these areas
        if (ctx.ExclusionZones.Count > 0)
        {
            PanelLogger.LogDebug($"ComputeSuperplotResult: Adding {ctx.ExclusionZones.Count} exclusion zones to cutters");
            foreach (var zone in ctx.ExclusionZones)
            {
                var projected = zone.DuplicateCurve();
                // Zones are projected onto the boundary plane so the planar boolean sees them in
                // the same plane as the boundary.
                projected.Transform(Transform.PlanarProjection(boundaryPlane));
                cutters.Add(projected);
            }
        }

        // 3. Extract Plots
        var swExtract = Stopwatch.StartNew();
        // innerCutters is passed as null when no closed road produced an inner ring.
        var plots = CurveBooleanOperations.ExtractPlotsFromBuffers(ctx.Boundary, cutters, innerCutters.Count > 0 ? innerCutters : null, toleranceDoc, ctx.MinPlotArea);
        swExtract.Stop();

        // 4. Subtract manual plots from generated results
        var generatedPlots = ctx.ManualPlotCurves.Any()
            ? SubtractManualPlotsFromGenerated(plots, ctx.ManualPlotCurves, boundaryPlane, toleranceDoc)
            : plots;

        // 5. Auto-Subdivision: if parameters are configured, subdivide each plot
        PanelLogger.LogToSmartPlotsLog($"DIAG SubdivGuard: sp={ctx.SuperplotId.ToString().Substring(0,8)}, targetDiv={ctx.TargetDivisions}, maxArea={ctx.MaxPlotArea:F1}, " +
            $"willSubdivide={(ctx.TargetDivisions > 1 || ctx.MaxPlotArea > 0 ? "YES" : "NO (targetDiv must be >1 not >=1)")}, " +
            $"rawPlots={plots.Count}, filteredPlots={generatedPlots.Count}", "SubdivisionDiag", "guard");

        // Subdivision runs when more than one division is requested or a maximum area is set.
        // TargetDivisions = 1 alone does not subdivide.
        if (ctx.TargetDivisions > 1 || ctx.MaxPlotArea > 0)
        {
            var subdivDoc = RhinoDoc.ActiveDoc;
            var sdUnitScale = subdivDoc != null
                ? RhinoMath.UnitScale(subdivDoc.ModelUnitSystem, UnitSystem.Meters)
                : 1.0;
            PanelLogger.LogToSmartPlotsLog($"DIAG UnitScale={sdUnitScale:F6} (doc→metres), values pre-scaled to doc units", "SubdivisionDiag", "unit_ok");

            // This is the piece count that goes into the log. For example, TargetDivisions = 3
            // gives 4 pieces, and 0 gives 0.
            int originalSplitCount = ctx.TargetDivisions >= 1 ? ctx.TargetDivisions + 1 : 0;

            PanelLogger.LogToSmartPlotsLog($"DIAG SuperplotCtx: sp={ctx.SuperplotId.ToString().Substring(0,8)}, targetDiv={ctx.TargetDivisions}, targetN(pieces)={originalSplitCount}, " +
                $"maxArea={ctx.MaxPlotArea:F1}, minLotW={ctx.MinLotWidth}, strictness={ctx.Strictness:F2}, " +
                $"inputPlots={generatedPlots.Count}, roads={ctx.RoadCurves.Count}, tolerance={toleranceDoc:G4}", "SubdivisionDiag", "ctx");

            for (int pi = 0; pi < generatedPlots.Count; pi++)
            {
                var pArea = AreaMassProperties.Compute(generatedPlots[pi])?.Area ?? -1;
                PanelLogger.LogToSmartPlotsLog($"DIAG  Input plot[{pi}]: area={pArea:F1} doc-units² ({pArea / (sdUnitScale * sdUnitScale):F1}m²), " +
                    $"isValid={generatedPlots[pi].IsValid}, isClosed={generatedPlots[pi].IsClosed}", "SubdivisionDiag", "input_plot");
            }

            var subdividedPlots = new List<Curve>();
            var allDivisionLines = new List<LineCurve>();
            foreach (var plot in generatedPlots)
            {
                // Pass road curves directly — these are the actual polyline center-lines.
                var request = new Features.Systems.Core.SubdivisionAlgorithms.SubdivisionRequest
                {
                    PlotBoundary = plot,
                    RoadCurves = ctx.RoadCurves,
                    RoadHalfWidths = ctx.RoadOffsets,
                    TargetDivisions = ctx.TargetDivisions,
                    MaxPlotArea = ctx.MaxPlotArea,
                    MinLotWidth = ctx.MinLotWidth,
                    MaxAspectRatio = ctx.MaxAspectRatio,
                    Strictness = ctx.Strictness,
                    AngleTolerance = ctx.AngleTolerance,
                    Tolerance = toleranceDoc,
                    PreferredStrategy = ctx.SubdivisionStrategy
                };
                var subResult = Features.Systems.Core.SubdivisionAlgorithms.Subdivide(request);
                subdividedPlots.AddRange(subResult.Lots);
                allDivisionLines.AddRange(subResult.DivisionLines);

                if (subResult.AccessRoads.Count > 0)
                {
                    foreach (var ar in subResult.AccessRoads)
                    {
                        // Access roads found by subdivision are appended to this context's road
                        // lists with a zero half-width. Later plots in the same loop and the
                        // metrics step see them. RoadCurves is the same list object as
                        // result.RoadCurves, so the result gains them too.
                        ctx.RoadCurves.Add(ar);
                        ctx.RoadOffsets.Add(0.0);
                    }
                }
                PanelLogger.LogToSmartPlotsLog($"DIAG  Plot result: inputArea={AreaMassProperties.Compute(plot)?.Area:F1}, lots={subResult.Lots.Count}, " +
                    $"solver={subResult.SolverUsed}, score={subResult.Score:F4}, divLines={subResult.DivisionLines.Count}", "SubdivisionDiag", "plot_result");

                // Per-lot area diagnostics
                for (int li = 0; li < subResult.Lots.Count; li++)
                {
                    var lotArea = AreaMassProperties.Compute(subResult.Lots[li])?.Area ?? -1;
                    PanelLogger.LogToSmartPlotsLog($"DIAG    Lot[{li}]: area={lotArea:F1} doc-units² ({lotArea / (sdUnitScale * sdUnitScale):F1}m²)", "SubdivisionDiag", "lot");
                }
            }

            result.SubdivisionLines = allDivisionLines;

            PanelLogger.LogInfo($"ComputeSuperplotResult {ctx.SuperplotId}: Subdivision {generatedPlots.Count} → {subdividedPlots.Count} lots ({allDivisionLines.Count} division lines)");
            PanelLogger.LogToSmartPlotsLog($"DIAG Subdivision TOTAL: {generatedPlots.Count} input plots → {subdividedPlots.Count} output lots, {allDivisionLines.Count} divLines", "SubdivisionDiag", "total");
            generatedPlots = subdividedPlots;
        }

        // 6. Create Result
        foreach (var p in generatedPlots)
        {
            var item = new PlotResultItem { Geometry = p };
            // Metrics use result.RoadCurves and ctx.RoadOffsets. After subdivision these lists
            // also include any access roads added above, each at offset 0.
            item.Metrics = UrbanContext.Instance.CalculateMetrics(p, result.RoadCurves, new List<Guid>(), toleranceDoc, 1.0, ctx.RoadOffsets);
            result.Plots.Add(item);
        }

        swTotal.Stop();

        PanelLogger.LogDebug($"ComputeSuperplotResult {ctx.SuperplotId}: Total {swTotal.ElapsedMilliseconds}ms (Buffers: {swBuffers.ElapsedMilliseconds}ms, Extract: {swExtract.ElapsedMilliseconds}ms, Metrics: {result.Plots.Count} items)");
        return result;
    }

    private List<Curve> SubtractManualPlotsFromGenerated(
        List<Curve> generatedPlots,
        List<Curve> manualPlots,
        Plane containmentPlane,
        double tolerance)
    {
        var result = new List<Curve>();

        foreach (var generatedPlot in generatedPlots)
        {
            var currentPlots = new List<Curve> { generatedPlot };

            foreach (var manualPlot in manualPlots)
            {
                var nextPlots = new List<Curve>();

                foreach (var cp in currentPlots)
                {
                    // Check if manual plot is INSIDE this generated plot
                    var centroid = AreaMassProperties.Compute(cp)?.Centroid ?? Point3d.Origin;
                    var containment = manualPlot.Contains(centroid, containmentPlane, tolerance);

                    // Containment is tested using the generated piece's centroid inside the manual
                    // plot. A manual plot that does not contain that centroid is subtracted only
                    // when the curves cross at least twice.
                    if (containment == PointContainment.Inside)
                    {
                        // Manual plot is INSIDE - use PlanarBoolean to subtract it
                        var diffRes = Curve.CreateBooleanDifference(cp, manualPlot, tolerance);
                        if (diffRes != null && diffRes.Length > 0)
                        {
                            // Closed pieces of 10.0 square document units or less are dropped. If
                            // every piece is dropped, the generated plot disappears. A hole curve
                            // (one lying inside another result curve) is the manual outline itself.
                            nextPlots.AddRange(diffRes.Where(c => c.IsClosed && (AreaMassProperties.Compute(c)?.Area ?? 0) > 10.0 &&
                                !diffRes.Any(o => o != c && o.Contains(c.PointAtStart, containmentPlane, tolerance) == PointContainment.Inside)));
                        }
                    }
                    else
                    {
                        // Check for intersection - crossing plot
                        var intersects = Rhino.Geometry.Intersect.Intersection.CurveCurve(cp, manualPlot, tolerance, tolerance);
                        if (intersects.Count >= 2)
                        {
                            var diffRes = Curve.CreateBooleanDifference(cp, manualPlot, tolerance);
                            if (diffRes != null && diffRes.Length > 0)
                            {
                                nextPlots.AddRange(diffRes.Where(c => c.IsClosed && (AreaMassProperties.Compute(c)?.Area ?? 0) > 10.0));
                            }
                            else
                            {
                                nextPlots.Add(cp);
                            }
                        }
                        else
                        {
                            nextPlots.Add(cp);
                        }
                    }
                }

                currentPlots = nextPlots;
                // Once no pieces remain, the remaining manual plots are not checked for this
                // generated plot.
                if (currentPlots.Count == 0) break; // Generated plot fully replaced before we even finished manual checks
            }

            result.AddRange(currentPlots);
        }

        return result;
    }

    private void ApplyResults(RhinoDoc doc, SuperplotResult[] results)
    {
        PanelLogger.LogInfo($"PlotDivisionSystem: ApplyResults called with {results.Length} results, OutputMode={OutputMode}");
        var totalPlots = results.Sum(r => r.Plots.Count);
        PanelLogger.LogInfo($"PlotDivisionSystem: Total plots across all results: {totalPlots}");

        // The output mode is read once per apply. Preview only updates the conduit; Baked writes
        // to the document.
        if (OutputMode == PlotOutputMode.Preview)
        {
            ApplyResultsToConduit(results);
        }
        else // Baked
        {
            ApplyResultsToDocument(doc, results);
        }
    }

    private void ApplyResultsToConduit(SuperplotResult[] results)
    {
        var swTotal = Stopwatch.StartNew();
        // Clear conduit and populate with new plot display data
        int plotCount = 0;
        foreach (var result in results)
        {
            var displayItems = result.Plots.Select(p => new PlotDivisionConduit.PlotDisplayItem
            {
                Geometry = p.Geometry,
                Metrics = p.Metrics,
                DisplayColor = System.Drawing.Color.FromArgb(180, 0, 200, 255)
            }).ToList();

            plotCount += displayItems.Count;
            // Each superplot's conduit entry is replaced. Superplots not in this batch keep their
            // previous preview.
            PlotDivisionConduit.Instance.SetPlotsForSuperplot(result.SuperplotId, displayItems);

            // Also push subdivision lines so the user can see division preview
            PlotDivisionConduit.Instance.SetSubdivisionLines(
                result.SuperplotId,
                result.SubdivisionLines.Count > 0 ? result.SubdivisionLines : null);
        }
        // The count covers only this batch, so after an incremental run it can be lower than the
        // number of plots shown.
        lock (_stateLock) { _previewPlotCount = plotCount; }
        PlotDivisionConduit.Instance.SafeEnable();

        // Sync visibility
        if (_parameters.TryGetValue("plot_visualization_visible", out var visibleAttrsCsv) && !string.IsNullOrEmpty(visibleAttrsCsv))
        {
            var attrs = visibleAttrsCsv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                       .Select(s => s.Trim())
                                       .ToList();
            PlotDivisionConduit.Instance.SetVisibleAttributes(attrs);
        }

        RhinoDoc.ActiveDoc?.Views.Redraw();
        swTotal.Stop();
        PanelLogger.LogInfo($"PlotDivisionSystem: ApplyResultsToConduit completed - {plotCount} plots pushed to conduit in {swTotal.ElapsedMilliseconds}ms");
    }

    private void ApplyResultsToDocument(RhinoDoc doc, SuperplotResult[] results)
    {
        var swTotal = Stopwatch.StartNew();
        var allRoads = FindObjectsByPreset("urban", "roads", "2d");
        var tolerance = doc.ModelAbsoluteTolerance;

        // Clear conduit preview data
        PlotDivisionConduit.Instance.ClearAll();
        PlotDivisionConduit.Instance.SafeDisable();

        // 1. Delete old plots inside a single bulk write
        var swDelete = Stopwatch.StartNew();
        // The old plots are deleted in one bulk write before the new ones are baked. Both steps
        // use the same state lock, so the queue cannot grow during deletion.
        using (AdapterLocator.DocumentState.BeginBulkWrite())
        {
            lock (_stateLock)
            {
                int deletedCount = 0;
                int failedCount = 0;
                foreach (var plotId in _plotsToDeleteOnApply)
                {
                    if (doc.Objects.Delete(plotId, true))
                    {
                        // A plot is dropped from tracking only when its deletion succeeds. Failed
                        // ids stay tracked, but the queue is still cleared.
                        _generatedObjectIds.Remove(plotId);
                        deletedCount++;
                    }
                    else
                    {
                        PanelLogger.LogWarn($"PlotDivisionSystem: Failed to delete plot {plotId}");
                        failedCount++;
                    }
                }
                PanelLogger.LogInfo($"PlotDivisionSystem: Deleted {deletedCount} plots, {failedCount} failures");
                _plotsToDeleteOnApply.Clear();
            }
        }
        swDelete.Stop();

        // 2. Apply new geometries
        int createdCount = 0;
        foreach (var result in results)
        {
            // Clear old mappings for this superplot
            _dependencyGraph.ClearGeneratedPlotsForSuperplot(result.SuperplotId);

            // Update derived cache
            var spObj = doc.Objects.FindId(result.SuperplotId);
            var secondFactor = string.Empty;
            if (spObj?.Geometry is Curve spCurve)
                secondFactor = Features.Systems.Core.GeometryHasher.ComputeSecondFactor(spCurve, doc.ModelAbsoluteTolerance);
            // The cache holds the boundary hash computed at gather time along with a freshly
            // computed signature. RestoreStateFromDocument compares the hash with the one stored
            // on each plot.
            _dependencyGraph.UpdateCache(result.SuperplotId, result.BoundaryHash, null, secondFactor);

            // Update road->superplot relationships
            _dependencyGraph.ClearRoadAdjacencyForSuperplot(result.SuperplotId);
            foreach (var rel in result.Relationships)
            {
                _dependencyGraph.RegisterRoadSuperplotFrontage(rel.Key, result.SuperplotId, rel.Value.Length, null);
            }

            // Apply plots
            var unitScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            // This is the factor from meters to document units, squared. In a millimetre document
            // it is 1000² = 1,000,000, so the 50 m² default becomes 50,000,000 doc units².
            var baseUnitSq = unitScale * unitScale; // 1.0 for m, ~0.0001 for mm

            // Default min area is the system min_plot_area, else 50m2
            double minAreaDoc = 50.0 * baseUnitSq;
            if (_parameters.TryGetValue("min_plot_area", out var sysAreaStr) &&
                double.TryParse(sysAreaStr, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var sysArea))
            {
                minAreaDoc = sysArea * baseUnitSq;
            }

            // A per-superplot min_plot_area replaces the default here, even when it is zero
            // or negative. A value of zero or less keeps every plot. This is a second filter,
            // separate from ctx.MinPlotArea used during extraction.
            if (SemanticContext.Instance.GetPresetData(result.SuperplotId, "urban", "2d")?.Params.TryGetValue("min_plot_area", out var spArea) == true)
            {
                if (double.TryParse(spArea?.ToString(),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var sa))
                {
                    minAreaDoc = sa * baseUnitSq;
                }
            }

            // Build all plot presets for this superplot
            var plotsToWrite = new List<GeometryWithSemantics>();
            foreach (var p in result.Plots)
            {
                // Plots whose area cannot be computed are kept.
                if (minAreaDoc > 0)
                {
                    var amp = AreaMassProperties.Compute(p.Geometry);
                    if (amp != null && amp.Area < minAreaDoc)
                    {
                        continue;
                    }
                }
                var data = BuildPlotPresetData(doc, result.SuperplotId, result.RoadIds, p.Geometry, result.BoundaryHash, p.Metrics);
                plotsToWrite.Add(new GeometryWithSemantics
                {
                    Geometry = p.Geometry,
                    Semantics = data
                });
            }

            // Write all plots for this superplot via the manager
            if (plotsToWrite.Count > 0)
            {
                AdapterLocator.DocumentState.BakeGeometryWithSemantics(plotsToWrite);
                foreach (var plotData in plotsToWrite)
                {
                    var plotId = plotData.ObjectId;
                    // Ids left empty by the bake are skipped, so they are neither tracked nor
                    // linked in the graph.
                    if (plotId != Guid.Empty)
                    {
                        _dependencyGraph.RegisterGeneratedPlot(result.SuperplotId, plotId);
                        foreach (var roadId in result.RoadIds)
                        {
                            _dependencyGraph.RegisterTypedRelationship(roadId, plotId, Features.Semantic.Core.RelationshipType.SpatialInheritance);
                        }
                        lock (_stateLock)
                        {
                            _generatedObjectIds.Add(plotId);
                        }
                        createdCount++;
                    }
                }
            }
        }

        swTotal.Stop();
        PanelLogger.LogInfo($"PlotDivisionSystem: ApplyResults for {createdCount} plots took {swTotal.ElapsedMilliseconds}ms (Delete: {swDelete.ElapsedMilliseconds}ms)");
        // The parameter cache is used only for this apply; later applies start empty.
        _parameterCache.Clear();
        doc.Views.Redraw();
    }

    private PresetData BuildPlotPresetData(
        RhinoDoc doc,
        Guid superplotId,
        List<Guid> sourceRoads,
        Curve plotCurve,
        string geometryHash,
        UrbanMetrics? metrics = null)
    {
        // GeometryHash stores the superplot boundary hash. RestoreStateFromDocument checks it to
        // decide on regeneration.
        var provenance = new SystemProvenance
        {
            System = Definition.Id,
            Version = "1.0",
            ComputedAt = DateTime.UtcNow.ToString("O"),
            GeometryHash = geometryHash,
            Sources = new Dictionary<string, object>
            {
                ["boundary"] = superplotId,
                ["roads"] = sourceRoads
            }
        };

        // Store params with plot identity (id/name already set)
        var plotParams = new Dictionary<string, object>();
        var parentData = SemanticContext.Instance.GetPresetData(superplotId, "urban", "2d");

        if (parentData?.Params != null)
        {
            // Copy only plot-relevant params from parent
            // Check for typology first to link categories
            bool hasTypology = parentData.Params.TryGetValue("typology_id", out var typVal) && typVal != null && !string.IsNullOrEmpty(typVal.ToString());

            foreach (var kvp in parentData.Params)
            {
                // Always keep identity and stats
                if (kvp.Key == "name" || kvp.Key == "priority" || !IsStandardPlotParam(kvp.Key))
                {
                    plotParams[kvp.Key] = kvp.Value;
                }
                else if (hasTypology && IsStandardPlotParam(kvp.Key))
                {
                    // If we have a typology link, we can ALSO keep standard params if they exist on parent
                    if (kvp.Key == "setback_front" || kvp.Key == "setback_side" || kvp.Key == "setback_rear")
                    {
                        if (!plotParams.ContainsKey(kvp.Key))
                            plotParams[kvp.Key] = kvp.Value;
                    }
                }
            }
        }

        // Retrieve per-plot parameters from sidecar cache (captured during gathering)
        // The previous plot IDs no longer exist at this point, so we use centroid matching
        // against the parameter cache (captured during Gather phase before deletion).
        if (_parameterCache.Any())
        {
            var centroid = AreaMassProperties.Compute(plotCurve)?.Centroid ?? Point3d.Origin;
            Guid nearestCachedId = Guid.Empty;
            // The 5.0 threshold is compared in document units without scaling. Only cached
            // centroids closer than this are matched, and the nearest one wins.
            double nearestDist = 5.0; // 5m threshold for same plot region

            foreach (var kvp in _parameterCache)
            {
                var dist = centroid.DistanceTo(kvp.Value.Centroid);
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearestCachedId = kvp.Key;
                }
            }

            if (nearestCachedId != Guid.Empty)
            {
                foreach (var kvp in _parameterCache[nearestCachedId].Params)
                {
                    // Only non-setback parameters carry over from the matched old plot. Setbacks
                    // come from the parent superplot or from the position defaults below.
                    if (!IsStandardPlotParam(kvp.Key))
                        plotParams[kvp.Key] = kvp.Value;
                }
            }
        }

        // Build metadata
        var meta = new PresetMetadata
        {
            CreatedAt = DateTime.UtcNow.ToString("O"),
            UpdatedAt = DateTime.UtcNow.ToString("O"),
            Version = "1.0",
            GeneratedBy = provenance,
            InheritedFrom = superplotId.ToString()
        };

        // Add LIVE urban metrics if calculated
        if (metrics != null)
        {
            plotParams["compactness"] = metrics.Compactness;
            plotParams["aspect_ratio"] = metrics.AspectRatio;
            plotParams["orientation"] = metrics.Orientation.ToString();
            plotParams["position"] = metrics.Position.ToString();
            plotParams["accessibility_score"] = metrics.AccessibilityScore;
            plotParams["frontage_length"] = metrics.Frontage;
            plotParams["neighbor_count"] = metrics.NeighborCount;

            // Typology-driven defaults
            if (metrics.Position == PlotPosition.Corner)
            {
                // Position defaults are applied only when no setback_front came from the parent or
                // the matched old plot.
                if (!plotParams.ContainsKey("setback_front")) plotParams["setback_front"] = 7.0; // Primary frontage
            }
            else if (metrics.Position == PlotPosition.MidBlock)
            {
                if (!plotParams.ContainsKey("setback_front")) plotParams["setback_front"] = 5.0;
            }
        }

        // Typology-driven property suggestions (Inherit & Scale pattern)
        if (plotParams.TryGetValue("typology_id", out var tVal) && tVal != null && !string.IsNullOrEmpty(tVal.ToString()))
        {
            // Suggest levels if missing
            if (!plotParams.ContainsKey("levels"))
            {
                // These are filled only when a typology is linked and the value is still absent. A
                // min_level that does not parse as an int is ignored.
                if (plotParams.TryGetValue("min_level", out var minLvlVal))
                {
                    if (int.TryParse(minLvlVal?.ToString(), out var lvl))
                        plotParams["levels"] = lvl;
                }
            }

            // Suggest apt_width if missing
            if (!plotParams.ContainsKey("apt_width"))
            {
                if (plotParams.TryGetValue("min_apt_width", out var minAwVal))
                {
                    if (double.TryParse(minAwVal?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var aw))
                        plotParams["apt_width"] = aw;
                }
            }
        }

        return new PresetData
        {
            PresetId = "plots",
            CategoryId = "urban",
            SubCategory = "2d",
            Params = plotParams,
            Meta = meta
        };
    }

    private bool IsStandardPlotParam(string key)
    {
        // Standard plot params only (Metrics moved to Meta)
        return key == "setback_front" ||
               key == "setback_side" ||
               key == "setback_rear";
    }

    private List<Guid> GetNeighborPlots(Guid plotId)
    {
        // Neighbor search via bounding-box query on the scene index
        var neighbors = new List<Guid>();
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return neighbors;

        var targetObj = doc.Objects.FindId(plotId);
        if (targetObj?.Geometry == null) return neighbors;

        // Inflate by 1.0m (tolerance for "touching" edges)
        var bbox = targetObj.Geometry.GetBoundingBox(true);
        bbox.Inflate(1.0);

        var candidates = Normero.Features.Semantic.Contracts.SemanticContext.Instance.QueryByBoundingBox(bbox);

        foreach (var rec in candidates)
        {
            if (rec.ObjectId == plotId) continue;

            // Check semantic type cheaply from index data
            var data = Normero.Features.Semantic.Contracts.SemanticContext.Instance.GetPresetData(rec.ObjectId, "urban", "2d");
            if (data?.PresetId == "plots")
            {
                neighbors.Add(rec.ObjectId);
            }
        }
        return neighbors;
    }

    private double CalculateSharedBoundaryLength(Curve curve1, Curve curve2, double tolerance)
    {
        var intersections = Intersection.CurveCurve(curve1, curve2, tolerance, tolerance);
        double totalOverlap = 0;
        foreach (var ev in intersections)
        {
            if (ev.IsOverlap)
            {
                // Only overlap spans count; plain crossings add nothing. For example, a road
                // running along 20 units of the boundary gives 20.
                var subCurve = curve1.Trim(ev.OverlapA);
                if (subCurve != null)
                    totalOverlap += subCurve.GetLength();
            }
        }
        return totalOverlap;
    }

    #region Cleanup

    private async Task CleanupGeneratedObjectsAsync(RhinoDoc doc)
    {
        var tcs = new TaskCompletionSource<bool>();

        RhinoApp.InvokeOnUiThread(new System.Action(() =>
        {
            try
            {
                CleanupGeneratedObjects(doc);
                tcs.SetResult(true);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"PlotDivisionSystem: Error during cleanup: {ex.Message}");
                tcs.SetException(ex);
            }
        }));

        await tcs.Task;
    }

    /// <summary>
    /// Removes all plots that were generated by this system.
    /// Searches both by stored IDs and by metadata provenance.
    /// </summary>
    private void CleanupGeneratedObjects(RhinoDoc doc)
    {
        PanelLogger.LogInfo($"PlotDivisionSystem: CleanupGeneratedObjects - STARTING CLEANUP");

        // Collect IDs from multiple sources
        var idsToDelete = new HashSet<Guid>();

        // 1. From our tracked IDs
        lock (_stateLock)
        {
            // Tracked ids and any plot carrying plot_division provenance are both deleted. Plots
            // left untracked after a reload are still removed.
            idsToDelete.UnionWith(_generatedObjectIds);
            PanelLogger.LogInfo($"PlotDivisionSystem: Found {_generatedObjectIds.Count} tracked plots to delete");
        }

        // 2. Search all plot objects for plot_division provenance (fallback for orphaned objects)
        var allPlots = FindObjectsByPreset("urban", "plots", "2d")
            .ToList();
        PanelLogger.LogInfo($"PlotDivisionSystem: Searching {allPlots.Count} total plots for plot_division provenance");

        var orphanCount = 0;
        foreach (var id in allPlots)
        {
            // Skip if already in our cleanup list
            if (idsToDelete.Contains(id)) continue;

            // Check if this plot was generated by us
            var data = SemanticContext.Instance.GetPresetData(id, "urban", "2d");
            if (data?.Meta?.GeneratedBy?.System == "plot_division")
            {
                idsToDelete.Add(id);
                orphanCount++;
                PanelLogger.LogDebug($"PlotDivisionSystem: Found untracked generated plot: {id}");
            }
        }

        PanelLogger.LogInfo($"PlotDivisionSystem: Found {orphanCount} additional untracked plots");

        // Delete all found plots
        PanelLogger.LogInfo($"PlotDivisionSystem: DELETING {idsToDelete.Count} plots total");

        var deletedCount = 0;
        using (AdapterLocator.DocumentState.BeginBulkWrite())
        {
            foreach (var id in idsToDelete)
            {
                if (doc.Objects.Delete(id, true))
                {
                    deletedCount++;
                }
                else
                {
                    PanelLogger.LogWarn($"PlotDivisionSystem: Failed to delete plot {id}");
                }
            }
        }

        // Redraw after deletion
        doc.Views.Redraw();

        // Notify UI to refresh Scene Explorer
        Normero.Core.Domain.Services.ServiceLocator.SelectionCoordinator?.RequestSceneRefresh();

        PanelLogger.LogInfo($"PlotDivisionSystem: Successfully deleted {deletedCount} of {idsToDelete.Count} plots");

        // Clear tracking
        lock (_stateLock)
        {
            // Tracking is cleared even for plots whose deletion failed.
            _generatedObjectIds.Clear();
        }

        PanelLogger.LogInfo($"PlotDivisionSystem: CleanupGeneratedObjects - FINISHED");
    }

    /// <summary>
    /// Finds the ids of all objects with the given preset.
    /// </summary>
    private List<Guid> FindObjectsByPreset(string category, string presetId, string subCategory) 
        => SemanticContext.Instance.FindObjectsByPreset(category, presetId, subCategory).ToList();

    /// <summary>
    /// Finds plots that were generated by this system for the given superplots.
    /// </summary>
    private List<Guid> FindPlotsForSuperplots(RhinoDoc doc, IEnumerable<Guid> superplotIds)
    {
        var targetSpIds = new HashSet<Guid>(superplotIds);
        // Graph links are combined with InheritedFrom metadata, so plots are found even when the
        // graph is empty.
        var result = new HashSet<Guid>(_dependencyGraph.GetPlotsForSuperplots(superplotIds));

        // Index-based fallback for restored documents (Undo/Recovery)
        // If dependency graph is missing (e.g. after Undo), we must find plots via metadata
        var allPlots = FindObjectsByPreset("urban", "plots", "2d");

        foreach (var plotId in allPlots)
        {
            if (result.Contains(plotId)) continue; // Already found via graph

            var data = SemanticContext.Instance.GetPresetData(plotId, "urban", "2d");
            if (data != null)
            {
                // Check InheritedFrom
                if (data.Meta?.InheritedFrom != null && Guid.TryParse(data.Meta.InheritedFrom, out var parentId))
                {
                    if (targetSpIds.Contains(parentId))
                    {
                        result.Add(plotId);
                    }
                }
            }
        }

        return result.ToList();
    }

    private void CacheAndPreparePlotsForDeletion(RhinoDoc doc, List<Guid> plotsToDelete, IEnumerable<Guid> superplotsToProcess)
    {
        // Read params for caching and bookkeeping
        foreach (var plotId in plotsToDelete)
        {
            var curve = doc.Objects.FindId(plotId)?.Geometry as Curve;
            if (curve != null)
            {
                var data = SemanticContext.Instance.GetPresetData(plotId, "urban", "2d");
                if (data?.Params != null)
                {
                    var amp = AreaMassProperties.Compute(curve);
                    if (amp != null)
                    {
                        _parameterCache[plotId] = (amp.Centroid, data.Params);
                    }
                }
            }

            lock (_stateLock)
            {
                // Queued plots are tracked as generated. The apply step that deletes them then
                // removes them from tracking.
                _generatedObjectIds.Add(plotId);
            }
        }

        // Store for deletion during Apply (which happens after computation)
        lock (_stateLock)
        {
            _plotsToDeleteOnApply.UnionWith(plotsToDelete);
        }
    }

    /// <summary>
    /// Evicts all cached road buffers for a given road ID.
    /// Handles both outer buffer cache entries (positive width) and
    /// inner ring cache entries (negative sentinel width) for closed roads.
    /// Must be called when a road is deleted or its geometry is changed.
    /// </summary>
    private void InvalidateRoadBufferCache(Guid roadId)
    {
        lock (_roadBufferCache)
        {
            // Remove ALL cache entries for this road regardless of width/sentinel suffix
            var toRemove = _roadBufferCache.Keys.Where(k => k.roadId == roadId).ToList();
            foreach (var k in toRemove)
                _roadBufferCache.Remove(k);
        }
    }

    /// <summary>
    /// Removes tracked generated IDs that no longer exist.
    /// Called after document changes to keep tracking accurate.
    /// </summary>
    private void CleanupStaleGeneratedIds(RhinoDoc doc)
    {
        lock (_stateLock)
        {
            var validIds = new List<Guid>();

            foreach (var id in _generatedObjectIds)
            {
                // Ids are kept only when the object still exists and still carries plot_division
                // provenance.
                if (doc.Objects.FindId(id) == null)
                {
                    PanelLogger.LogDebug($"PlotDivisionSystem: Removing {id} from tracking (object deleted)");
                }
                else
                {
                    // Verify it still has our metadata
                    var data = SemanticContext.Instance.GetPresetData(id, "urban", "2d");
                    if (data?.Meta?.GeneratedBy?.System == "plot_division")
                    {
                        validIds.Add(id);
                    }
                    else
                    {
                        PanelLogger.LogDebug($"PlotDivisionSystem: Removing {id} from tracking (no metadata)");
                    }
                }
            }

            if (validIds.Count != _generatedObjectIds.Count)
            {
                PanelLogger.LogInfo($"PlotDivisionSystem: Cleaned up {_generatedObjectIds.Count - validIds.Count} stale plot IDs");
                _generatedObjectIds.Clear();
                foreach (var id in validIds)
                {
                    _generatedObjectIds.Add(id);
                }
            }
        }
    }
    #endregion


    #region Private Types
    private class SuperplotContext
    {
        public Guid SuperplotId { get; set; }
        public Curve Boundary { get; set; }
        public List<Curve> RoadCurves { get; set; } = new();
        /// <summary>
        /// RoadCurves, RoadOffsets and RoadIds are parallel when gathered. Access roads from
        /// subdivision are added to RoadCurves and RoadOffsets only.
        /// </summary>
        public List<double> RoadOffsets { get; set; } = new();
        public List<Guid> RoadIds { get; set; } = new();
        public List<Curve> ManualPlotCurves { get; set; } = new();
        public List<Guid> ManualPlotIds { get; set; } = new();
        // Exclusion zones (green_area, blue, public_space) - plots will not overlap these
        public List<Curve> ExclusionZones { get; set; } = new();
        public List<string> ExclusionZoneTypes { get; set; } = new(); // Semantic types for classification
        public double MinPlotArea { get; set; }
        public string BoundaryHash { get; set; } = string.Empty;
        public bool NeedsRegen { get; set; }

        // Auto-subdivision parameters
        public int TargetDivisions { get; set; }
        public double MaxPlotArea { get; set; }
        /// <summary>
        /// The defaults are used when the matching system parameter is missing or invalid. The 8.0
        /// default is not scaled, while a parsed min_lot_width is converted from meters.
        /// </summary>
        public double MinLotWidth { get; set; } = 8.0;
        public double MaxAspectRatio { get; set; } = 5.0;
        public double Strictness { get; set; } = 0.5;
        public double AngleTolerance { get; set; } = 15.0;
        public string SubdivisionStrategy { get; set; } = "";
    }

    private class SuperplotResult
    {
        public Guid SuperplotId { get; set; }
        public List<PlotResultItem> Plots { get; set; } = new();
        public Dictionary<Guid, (double Length, double RoadOffset)> Relationships { get; set; } = new();
        public string BoundaryHash { get; set; } = string.Empty;
        public List<Guid> RoadIds { get; set; } = new();
        public List<Curve> RoadCurves { get; set; } = new();
        // Division lines drawn by auto-subdivision, for preview
        public List<LineCurve> SubdivisionLines { get; set; } = new();
    }


    private class PlotResultItem
    {
        public Curve Geometry { get; set; } = null!;
        public UrbanMetrics? Metrics { get; set; }
        public List<Guid> NeighborPlotIds { get; set; } = new();
    }
    #endregion
}
