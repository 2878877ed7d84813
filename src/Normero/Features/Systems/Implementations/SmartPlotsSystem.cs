#pragma warning disable CS0618

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Contracts;
using Normero.Features.Semantic.Core;
using static Rhino.DocObjects.ObjectAttributes;
using Normero.Features.Systems.Core;
using Normero.Features.Systems.Visualization;

namespace Normero.Features.Systems.Implementations
{
    /// <summary>
    /// SmartPlotsSystem - Parametric lot generation (3-Layer Pipeline Version)
    /// Refactored for high-performance geometric footprint extraction (BFF layer).
    /// 
    /// Pipeline:
    /// 1. Footprint Extraction (PrecomputedFootprint - Offset/Buffer -> Normalized space)
    /// 2. 3-Layer Cake Pipeline (MixedStretchStrategy - Multi-strategy blend)
    /// 3. Final Rotation/Recombination against the Footprint's MBR.
    /// </summary>
    public partial class SmartPlotsSystem : ISystem
    {
        /// <summary>
        /// Routes a log line to one of two panels. Only the exact operations "Subdivision" and
        /// "SubdivisionDiag" go to the geometry log. A null or any other operation, such as
        /// "Parameter", goes to the general log.
        /// </summary>
        private static void LogPlots(string message, string operation = null, string phase = null)
        {
            if (operation == "Subdivision" || operation == "SubdivisionDiag")
            {
                PanelLogger.LogSmartPlotsGeo(message, operation, phase);
                return;
            }

            // Reached for every operation not matched above, including the default null.
            PanelLogger.LogSmartPlotsGeneral(message, operation, phase);
        }

        /// <summary>
        /// Get the singleton definition from SystemsRegistry
        /// Ensures consistency between menu, commands, and system logic
        /// </summary>
        public SystemDefinition Definition => SystemsRegistry.PlotDivision;
        
        /// <summary>
        /// Enabled state
        /// </summary>
        public bool IsEnabled { get; private set; }

        // Parameters storage
        private readonly ConcurrentDictionary<string, string> _parameters = new ConcurrentDictionary<string, string>();
        
        // Generated objects (IDs) - managed in managed memory
        private readonly HashSet<Guid> _generatedObjectIds = new HashSet<Guid>();
        
        // Incremental Pipeline State
        private readonly SmartPlotsDependencyGraph _dependencyGraph = new SmartPlotsDependencyGraph();

        // Parameter-Based Cache (Key: SuperplotId, Val: (Centroid, Params)) for ZERO geometric analysis on move
        private readonly Dictionary<Guid, (Point3d Centroid, Dictionary<string, object> Params)> _parameterCache =
            new Dictionary<Guid, (Point3d, Dictionary<string, object>)>();
        
        // Preview state tracking (No rhino object generation in preview mode)
        private int _previewPlotCount;
        
        // Debouncing
        private Timer _debounceTimer;
        private const int DEBOUNCE_MS = 30;

        // Guard-Dog for deep auto-commit re-entrancy
        private volatile bool _rerunRequested;
        /// <summary>
        /// Declared volatile so that a write from one thread is seen by reads on other threads
        /// without taking a lock.
        /// </summary>
        private volatile bool _fullRerunRequested;
        /// <summary>
        /// Set to null by DisableAsync so a later enable cannot reuse results computed before the
        /// disable.
        /// </summary>
        private SuperplotResult[] _lastComputedResults; // Cached for preview-apply path

        /// <summary>
        /// Held together with _debounceTimer and _pendingChanges in DisableAsync, so the timer is
        /// disposed and the buffer emptied as one step.
        /// </summary>
        private readonly object _timerLock = new object();
        
        // Pending changes (Debouncing buffer) - Using HashSet for speed init
        private System.Collections.Generic.HashSet<Guid> _pendingChanges = 
            new System.Collections.Generic.HashSet<Guid>();
        
        // Road Buffer Cache - stores buffered geometry for roads to avoid regeneration on unrelated updates
        // Key: SuperplotId + Resolution (DigitLimit), Value: Cached Buffer Curve (Strict Boundary approach - no extra tolerance)
        private readonly System.Collections.Generic.Dictionary<(Guid, long), Curve> _roadBufferCache = 
            new System.Collections.Generic.Dictionary<(Guid, long), Curve>();
        
        // ═══════════════════════════════════════════════════════════════════════════════════
        // STATE LOCK - Serializes access to shared state (PendingChanges, ProcessingState, Timer)
        // Prevents desynchronization where one is updated but others are not (Race Condition)
        // ═══════════════════════════════════════════════════════════════════════════════════
        private readonly object _stateLock = new object();
        
        // ═══════════════════════════════════════════════════════════════════════════════════
        // DEFERRED CLEANUP TASK (Speed Optimization)
        // Completes when the full background cleanup finishes. Enable() awaits this
        // so it always starts with a clean slate, while DisableAsync can return instantly.
        // ═══════════════════════════════════════════════════════════════════════════════════
        private Task _disableCleanupTask = Task.CompletedTask;
        
        // Tracking for "deferred deletion" (Master Preview Mode)
        private readonly System.Collections.Generic.HashSet<Guid> _plotsToDeleteOnApply = 
            new System.Collections.Generic.HashSet<Guid>();
        /// <summary>
        /// Read and written only inside _stateLock in this code, and reset to false on every enable
        /// and disable.
        /// </summary>
        private bool _isProcessing;
        
        // Mode for output generation (Replaces SuperLocalDoc)
        public PlotOutputMode OutputMode { get; set; }
        
        // Dependency graph for incremental updates
        public SmartPlotsDependencyGraph DependencyGraph => _dependencyGraph;

        /// <summary>
        /// Seeds every parameter with its registry default, so GetStatus and lookups have a value
        /// before any document restore runs.
        /// </summary>
        public SmartPlotsSystem()
        {
            // Initialize parameters with defaults
            foreach (var param in Definition.Parameters)
            {
                // RestoreStateFromDocument later overwrites these entries only where the document
                // holds a non-empty stored value.
                _parameters[param.Key] = param.Default;
            }
        }

        // Cache for OSM metadata (Key: RoadID, Value: {type, name, width})
        private readonly System.Collections.Generic.Dictionary<Guid, (string Type, string Scene, double Width)> _cachedRoadMetadata = 
            new System.Collections.Generic.Dictionary<Guid, (string Type, string Scene, double Width)>();
        /// <summary>
        /// Guards _cachedRoadMetadata. That cache is cleared on disable and whenever
        /// road_offset_override changes.
        /// </summary>
        private readonly object _roadMetadataLock = new object();
        private readonly Dictionary<Guid, RoadCrossSectionData> _roadCrossSections = new Dictionary<Guid, RoadCrossSectionData>();
        private readonly Dictionary<Guid, List<RoadVariationZoneData>> _roadVariationZones = new Dictionary<Guid, List<RoadVariationZoneData>>();
        
        private System.Collections.Generic.HashSet<Guid> _lastProcessedSuperplotIds = new System.Collections.Generic.HashSet<Guid>();


        #region ISystem Implementation

        /// <summary>
        /// Helper to execute async task with logging
        /// </summary>
        private void FireAndForget(Task task, string context)
        {
            // The continuation runs only when the task faults, because of OnlyOnFaulted. Reading
            // t.Exception marks the fault as observed, so failures end up in the log instead of
            // surfacing as unobserved task exceptions. The caller gets nothing to await.
            task.ContinueWith(t => 
            {
                if (t.IsFaulted && t.Exception != null)
                {
                    // Logs each inner exception of the AggregateException on its own line. A task
                    // that fails with two exceptions therefore writes two error entries.
                    foreach (var ex in t.Exception.InnerExceptions)
                    {
                        PanelLogger.LogError($"SmartPlotsSystem: {context} failed: {ex.Message}");
                    }
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Helper for UI thread invocation with Task result
        /// </summary>
        private Task RunOnUiThread(Action action)
        {
            // When already on the UI thread, the action runs inline. Any exception is then thrown
            // straight to the caller instead of being stored in the returned task.
            if (!RhinoApp.InvokeRequired)
            {
                action();
                return Task.CompletedTask;
            }
            
            // Bridges the posted UI callback to an awaitable task. The task completes with true,
            // or faults with whatever the action threw.
            var tcs = new TaskCompletionSource<bool>();
            RhinoApp.InvokeOnUiThread(() => 
            {
                try
                {
                    action();
                    tcs.SetResult(true);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            return tcs.Task;
        }
        
        private Task<T> RunOnUiThread<T>(Func<T> func)
        {
            if (!RhinoApp.InvokeRequired)
            {
                // As in the non-generic overload, an exception from func here is thrown
                // synchronously rather than carried by the task.
                return Task.FromResult(func());
            }
            
            var tcs = new TaskCompletionSource<T>();
            RhinoApp.InvokeOnUiThread(() => 
            {
                try
                {
                    tcs.SetResult(func());
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            return tcs.Task;
        }

        /// <summary>
        /// Idempotent under _stateLock: a second call while enabled only logs. IsEnabled is set
        /// before the document check, so with no active document the system stays marked enabled
        /// and no run starts.
        /// </summary>
        public Task EnableAsync()
        {
            PanelLogger.LogInfo("SmartPlotsSystem: EnableAsync called");
            lock (_stateLock)
            {
                if (IsEnabled)
                {
                    PanelLogger.LogInfo("SmartPlotsSystem: Already enabled");
                    return Task.CompletedTask;
                }

                IsEnabled = true;
                _isProcessing = false;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                PanelLogger.LogError("SmartPlotsSystem: No active document");
                return Task.CompletedTask;
            }

            // Turns on the semantic preset index if it is off. The preset lookups used in this
            // class (FindObjectsByPreset, GetPresetData) go through that index.
            if (!SemanticContext.Instance.PresetIndexEnabled)
            {
                SemanticContext.Instance.EnablePresetIndex();
                PanelLogger.LogInfo("SmartPlotsSystem: PresetIndexService enabled with chunked rebuild");
            }

            PanelLogger.LogInfo("SmartPlotsSystem: Launching background execution on enable");
            // Captures the current cleanup task in a local before starting. The background run
            // therefore waits for the cleanup from the last DisableAsync. A later disable that
            // replaces the field does not change what this run awaits.
            var pendingCleanup = _disableCleanupTask;
            FireAndForget(Task.Run(async () =>
            {
                await pendingCleanup;
                await ExecuteIncrementalAsync();
            }), "EnableAsync full run");

            // Returns at once; the run continues in the background and any failure is only logged
            // by FireAndForget.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Rebuilds tracking from the open document and returns the superplot ids that need
        /// regeneration. First it restores parameters. Then it re-registers plots whose preset
        /// metadata names smart_plots or plot_division as their generator, recomputes each
        /// superplot's geometry hash and signature, and flags superplots whose plots are missing or
        /// stale. Any exception yields an empty set, so no regeneration is requested.
        /// </summary>
        private HashSet<Guid> RestoreStateFromDocument(RhinoDoc doc)
        {
            var overallSw = Stopwatch.StartNew();
            PanelLogger.LogInfo("SmartPlotsSystem: RestoreStateFromDocument - Starting");
            
            // 1. Restore Parameters
            var swParams = Stopwatch.StartNew();
            foreach (var param in Definition.Parameters)
            {
                // Try new prefix first
                string keyNew = "normero:systems:smart_plots:param:" + param.Key;
                string keyOld = "normero:systems:plot_division:param:" + param.Key; // Fallback for legacy
                
                string val = doc.Strings.GetValue("Normero", keyNew);
                // Reads the current key first and falls back to the legacy plot_division key only
                // when the current one is missing or empty.
                if (string.IsNullOrEmpty(val))
                {
                    val = doc.Strings.GetValue("Normero", keyOld);
                }

                // When neither key holds a value, the default set in the constructor stays in
                // place.
                if (!string.IsNullOrEmpty(val))
                {
                    _parameters[param.Key] = val;
                    PanelLogger.LogDebug($"SmartPlotsSystem: Restored parameter {param.Key}={val}");
                }
            }
            swParams.Stop();
            PanelLogger.LogDebug($"SmartPlotsSystem: Parameter restoration took {swParams.ElapsedMilliseconds}ms");

            // Restore visibility setting for Conduit Display
            if (_parameters.TryGetValue("plot_visualization_visible", out string visibleStr) && !string.IsNullOrEmpty(visibleStr))
            {
                // The setting is a comma-separated list. For example "area, frontage,,depth"
                // becomes three trimmed names, because empty pieces are dropped.
                var attrs = visibleStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                      .Select(s => s.Trim())
                                      .ToList();
                SmartPlotsConduit.Instance.SetVisibleAttributes(attrs);
            }
            
            // 2. Refresh Dependency Graph Caches
            var invalidIds = new System.Collections.Generic.HashSet<Guid>();
            
            try
            {
                // Clears the generated ids and dependency links under the lock before rebuilding.
                // Links from an earlier session or document would otherwise survive alongside the
                // new ones.
                lock (_stateLock)
                {
                    _generatedObjectIds.Clear();
                    _dependencyGraph.ClearAll();
                }
                
                // SPEED FIX: Use filtered lookup instead of iterating ALL Rhino objects
                var swQuery = Stopwatch.StartNew();
                var plotIds = SemanticContext.Instance.FindObjectsByPreset("urban", "plots", "2d").ToList();
                swQuery.Stop();
                PanelLogger.LogInfo($"SmartPlotsSystem: RestoreStateFromDocument - Finding {plotIds.Count} existing plots took {swQuery.ElapsedMilliseconds}ms");

                var swMeta = Stopwatch.StartNew();
                int foundPlots = 0;
                foreach (var id in plotIds)
                {
                    // Metadata is now fast from index
                    var meta = SemanticContext.Instance.GetPresetData(id, "urban", "2d");
                    string generatedBy = meta?.Meta?.GeneratedBy?.System;
                    // Accepts both generator names, so plots made under the legacy system name are
                    // tracked as well.
                    if (generatedBy == "smart_plots" || generatedBy == "plot_division")
                    {
                        lock (_stateLock)
                        {
                            if (!_generatedObjectIds.Contains(id))
                                _generatedObjectIds.Add(id);
                                
                            // Restore relationship links
                            if (Guid.TryParse(meta?.Meta?.InheritedFrom, out Guid parentId))
                            {
                                _dependencyGraph.RegisterGeneratedPlot(parentId, id);
                            }
                            foundPlots++;
                        }
                    }
                }
                swMeta.Stop();
                PanelLogger.LogInfo($"SmartPlotsSystem: RestoreStateFromDocument - Processing metadata for {foundPlots} plots took {swMeta.ElapsedMilliseconds}ms");
                
                var swCache = Stopwatch.StartNew();
                var superplots = FindObjectsByPreset("urban", "superplots", "2d");
                PanelLogger.LogInfo($"SmartPlotsSystem: RestoreStateFromDocument - Found {superplots.Count} superplots.");
                foreach (var superplotId in superplots)
                {
                    // Objects that are missing or whose geometry is not a Curve are skipped, so
                    // they get no cache entry.
                    var superplot = doc.Objects.FindId(superplotId)?.Geometry as Curve;
                    if (superplot == null) continue;
                    
                    double tolerance = doc.ModelAbsoluteTolerance;
                    string hash = GeometryHasher.ComputeHash(superplot, tolerance);
                    string sig = GeometryHasher.ComputeSecondFactor(superplot, tolerance);
                    // Stores the hash and the second-factor signature, both computed at the
                    // model's absolute tolerance. Null is passed for the third argument.
                    _dependencyGraph.UpdateCache(superplotId, hash, null, sig);
                }
                swCache.Stop();
                PanelLogger.LogInfo($"SmartPlotsSystem: RestoreStateFromDocument - Rebuilding caches took {swCache.ElapsedMilliseconds}ms");
                
                var swValidity = Stopwatch.StartNew();
                // Runs as a second pass because the check below reads the cache filled by the loop
                // above.
                foreach (var superplotId in superplots)
                {
                    // Check if superplot has associated plots
                    var existingPlots = _dependencyGraph.GetPlotsForSuperplots(new[] { superplotId }).ToList();
                    
                    // A superplot with no registered plots is always flagged, since it has nothing
                    // generated to compare against.
                    if (!existingPlots.Any())
                    {
                        invalidIds.Add(superplotId);
                        continue;
                    }

                    // Check Geometry Hash AND Signature
                    // SPEED FIX: Get cached value from Index instead of searching LDB
                    var firstPlotId = existingPlots.First();
                    // Only the first linked plot's stored hash is compared. Other plots of the
                    // same superplot are assumed to carry the same value.
                    var plotMeta = SemanticContext.Instance.GetPresetData(firstPlotId, "urban", "2d");
                    string dataHash = plotMeta?.Meta?.GeneratedBy?.GeometryHash ?? "";
                    var cache = _dependencyGraph.GetCache(superplotId);
                    string currentHash = cache?.GeometryHash ?? "";
                    string dataSignature = cache?.GeometrySignature ?? "";

                    // A superplot skipped above as non-curve has no cache entry. Both current
                    // values then coalesce to empty, so if it has plots it is flagged through the
                    // signature test.
                    if (dataHash != currentHash || string.IsNullOrEmpty(dataSignature))
                    {
                        PanelLogger.LogInfo($"SmartPlotsSystem: Superplot {superplotId} needs regeneration (hash/signature mismatch)");
                        invalidIds.Add(superplotId);
                    }
                }
                swValidity.Stop();
                PanelLogger.LogInfo($"SmartPlotsSystem: RestoreStateFromDocument - Validity check took {swValidity.ElapsedMilliseconds}ms");
                
                overallSw.Stop();
                PanelLogger.LogInfo($"SmartPlotsSystem: RestoreStateFromDocument - Total Complete in {overallSw.ElapsedMilliseconds}ms. {invalidIds.Count} superplots need regen");
                return invalidIds;
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SmartPlotsSystem: RestoreStateFromDocument - Exception: {ex.Message}");
                return new HashSet<Guid>();
            }
        }

        /// <summary>
        /// Marks the system disabled at once, stops debouncing, drops the preview count, clears the
        /// conduit and every cache. Deletion of generated Rhino objects is deferred to the UI
        /// thread. Returns without waiting for that deletion.
        /// </summary>
        public Task DisableAsync()
        {
            // DEFERRED CLEANUP PATTERN (Speed Optimization)
            // State marking is instant; heavyweight cleanup runs in background.
            // Enable() stays safe because it awaits _disableCleanupTask first.
            TaskCompletionSource<bool> cleanupTcs;
            
            lock (_stateLock)
            {
                if (!IsEnabled)
                    return Task.CompletedTask;

                IsEnabled = false;
                _isProcessing = false;
            }

            // Disposing the timer under _timerLock means no further debounce tick starts from this
            // timer, and the pending buffer is emptied together with it.
            lock (_timerLock)
            {
                _debounceTimer?.Dispose();
                _debounceTimer = null;
                _pendingChanges.Clear();
            }

            lock (_stateLock)
            {
                _previewPlotCount = 0;
            }

            SmartPlotsConduit.Instance.ClearAll();
            SmartPlotsConduit.Instance.SafeDisable();

            _dependencyGraph.ClearAll();
            _parameterCache.Clear();
            _lastComputedResults = null;
            
            lock (_roadBufferCache) { _roadBufferCache.Clear(); }
            lock (_roadMetadataLock) { _cachedRoadMetadata.Clear(); }

            var doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                cleanupTcs = new TaskCompletionSource<bool>();
                // The field is replaced before the work is scheduled. An EnableAsync that starts
                // right after this call therefore captures and awaits this cleanup.
                _disableCleanupTask = cleanupTcs.Task;

                // Task.Run completes as soon as the callback is posted to the UI thread.
                // Completion of the real cleanup is signalled only through cleanupTcs.
                FireAndForget(Task.Run(() =>
                {
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        try
                        {
                            // Checked again when the callback runs. If the system was re-enabled
                            // in the meantime, generated objects and id sets are left alone.
                            if (!IsEnabled)
                            {
                                CleanupGeneratedObjects(doc);
                                lock (_stateLock)
                                {
                                    _generatedObjectIds.Clear();
                                    _plotsToDeleteOnApply.Clear();
                                }
                                doc.Views.Redraw();
                            }
                            PanelLogger.LogInfo("SmartPlotsSystem: Background cleanup complete");
                        }
                        finally
                        {
                            // Completed in finally so an EnableAsync awaiting this task is
                            // released even when cleanup throws.
                            cleanupTcs.TrySetResult(true);
                        }
                    });
                }), "DisableAsync cleanup");
            }
            else
            {
                // With no document there is nothing to delete. The id sets are cleared directly
                // and _disableCleanupTask keeps its earlier value.
                lock (_stateLock)
                {
                    _generatedObjectIds.Clear();
                    _plotsToDeleteOnApply.Clear();
                }
            }

            PanelLogger.LogInfo("SmartPlotsSystem: Disabled (cleanup running in background)");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stores the value in memory and persists it under the current key prefix only; the legacy
        /// key is never written. A few keys change only the display and return early. Every other
        /// key triggers a full ExecuteAsync run when the system is enabled.
        /// </summary>
        public void UpdateParameter(string key, string value)
        {
            PanelLogger.LogInfo($"SmartPlotsSystem.UpdateParameter: {key} = {value}");
            LogPlots($"UpdateParameter: {key} = {value}", "Parameter", "update");
            _parameters[key] = value;
            
            // Persist to Rhino document immediately
            var doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                string persistKey = "normero:systems:smart_plots:param:" + key;
                doc.Strings.SetString("Normero", persistKey, value);
                PanelLogger.LogDebug($"SmartPlotsSystem: Persisted parameter {key}={value}");
            }
            
            // SPECIAL CASE: road_offset_override affects cached buffers
            if (key == "road_offset_override")
            {
                // Clears both road caches and then falls through, so this key still leads to a
                // regeneration run.
                lock (_roadBufferCache) { _roadBufferCache.Clear(); }
                lock (_roadMetadataLock) { _cachedRoadMetadata.Clear(); }
                PanelLogger.LogInfo($"SmartPlotsSystem: road_offset_override changed - cleared road caches");
            }
            
            // SPECIAL CASE: plot_visualization_visible only changes Conduit display, no regen needed
            if (key == "plot_visualization_visible")
            {
                // Splits the value the same way as restoration does and redraws. The return below
                // skips regeneration because only the conduit display changes.
                var attrs = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                 .Select(s => s.Trim())
                                 .ToList();
                SmartPlotsConduit.Instance.SetVisibleAttributes(attrs);
                RhinoDoc.ActiveDoc?.Views.Redraw();
                return; // NO EXECUTION
            }

            if (key == "road_lanes_visible")
            {
                // The comparison is exact and case-sensitive: only "true" turns lanes on, and
                // "True" or "1" turn them off.
                SmartPlotsConduit.Instance.SetShowRoadLanes(value == "true");
                RhinoDoc.ActiveDoc?.Views.Redraw();
                return;
            }

            if (key == "show_obb_overlay")
            {
                SmartPlotsConduit.Instance.SetShowObb(value == "true");
                RhinoDoc.ActiveDoc?.Views.Redraw();
                return;
            }
            
            if (key == "show_conduit")
            {
                // Same exact "true" rule: any other value disables the conduit.
                if(value == "true") SmartPlotsConduit.Instance.SafeEnable();
                else SmartPlotsConduit.Instance.SafeDisable();
                RhinoDoc.ActiveDoc?.Views.Redraw();
                return;
            }

            // Stored and persisted like any other key but never starts a run from here.
            if (key == "live_update") return;

            if (IsEnabled)
            {
                // Runs on the thread pool so the caller is not blocked, and failures are only
                // logged.
                FireAndForget(Task.Run(async () => await ExecuteAsync()), "UpdateParameter ExecuteAsync");
            }
        }


        public SystemStatus GetStatus()
        {
            int count;
            bool isProcessing;
            
            lock (_stateLock)
            {
                // In Preview mode the count comes from _previewPlotCount, since preview creates no
                // Rhino objects. Otherwise it is the number of tracked generated object ids.
                count = OutputMode == PlotOutputMode.Preview ? _previewPlotCount : _generatedObjectIds.Count;
                isProcessing = _isProcessing;
            }
            
            // Copies the parameters into a new dictionary, so the caller receives a snapshot it
            // can change without affecting the live parameter store.
            var parameters = new Dictionary<string, string>();
            foreach (var kvp in _parameters)
            {
                parameters[kvp.Key] = kvp.Value;
            }
            
            return new SystemStatus(IsEnabled, count, isProcessing, parameters);
        }

        public Task OnInputChangedAsync(IEnumerable<Guid> modifiedObjectIds)
        {
            // Wraps each id as a geometry change and forwards it to the context-based overload.
            // The Select is lazy, so the ids are enumerated only when that overload iterates them.
            return OnInputChangedAsync(modifiedObjectIds.Select(id => new ObjectChangeContext { ObjectId = id, Type = ChangeType.Geometry }));
        }

        #endregion
    }
}
