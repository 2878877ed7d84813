using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Area.Adapters;
using Normero.Features.Area.Handlers;
using Normero.Features.Area.Config;
using Normero.Features.Area.Core;
namespace Normero.Features.Area.Services
{
    /// <summary>
    /// Service that monitors Rhino selection changes and calculates area for selected objects.
    /// </summary>
    public class SelectionAreaService
    {
        /// <summary>
        /// Shared lock that guards only the lazy creation of the single instance.
        /// </summary>
        private static readonly object _lock = new object();
        private static SelectionAreaService _instance;
        private readonly object _enableLock = new object(); // Lock for Enable/Disable
        
        public static SelectionAreaService Instance
        {
            get
            {
                // Double-checked lazy creation: the outer test skips the lock once the instance
                // exists, and the inner test stops two threads that both passed the outer test
                // from each creating an instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new SelectionAreaService();
                        }
                    }
                }
                return _instance;
            }
        }
        
        private bool _isEnabled = false;
        private System.Threading.Timer _debounceTimer;
        private const int DEBOUNCE_MS = 100; // Debounce selection changes - reduced for faster response
        private readonly object _timerLock = new object();
        private CancellationTokenSource _currentCalculationCts;
        private readonly object _calculationLock = new object();
        
        // Session cache for selection results (cache key -> (breakdown, timestamp))
        private readonly Dictionary<long, (AreaBreakdown breakdown, DateTime timestamp)> _selectionCache = new Dictionary<long, (AreaBreakdown, DateTime)>();
        private readonly object _cacheLock = new object();
        private const int CACHE_EXPIRY_SECONDS = 300; // 5 minutes
        private const int MAX_CACHE_SIZE = 1000; // Maximum cache entries
        
        private SelectionAreaService()
        {
        }
        
        /// <summary>
        /// Enable automatic area calculation on selection changes.
        /// </summary>
        public void Enable()
        {
            // If SelectionEventCoordinator is managing, skip - it handles everything
            if (Normero.Core.Domain.Services.ServiceLocator.SelectionCoordinator != null)
            {
                PanelLogger.LogDebug("SelectionAreaService: [ENABLE] Skipped — SelectionEventCoordinator is active");
                return;
            }
            
            lock (_enableLock)
            {
                if (_isEnabled)
                {
                    PanelLogger.LogDebug("SelectionAreaService: Already enabled, skipping");
                    return;
                }
                
                try
                {
                    PanelLogger.LogInfo("SelectionAreaService: [ENABLE] Subscribing to selection change events (legacy path)");
                    // These are static RhinoDoc events, so they fire for every document. Disable
                    // must remove exactly this set of handlers, or the handlers keep running after
                    // the service is disabled.
                    RhinoDoc.SelectObjects += OnSelectionChanged;
                    RhinoDoc.DeselectObjects += OnSelectionChanged;
                    RhinoDoc.DeselectAllObjects += OnDeselectAll;
                    RhinoDoc.ModifyObjectAttributes += OnObjectModified;
                    RhinoDoc.DeleteRhinoObject += OnObjectDeleted;
                    RhinoDoc.ReplaceRhinoObject += OnObjectReplaced;
                    _isEnabled = true;
                    PanelLogger.LogInfo("SelectionAreaService: [ENABLE] Successfully subscribed to selection and modification events");
                    
                    // Trigger initial calculation if there's already a selection
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        CalculateAndSendArea();
                    });
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError($"SelectionAreaService: [ENABLE] Error enabling service: {ex.Message}");
                }
            }
        }
        
        /// <summary>
        /// Disable automatic area calculation on selection changes.
        /// </summary>
        public void Disable()
        {
            // If SelectionEventCoordinator is managing, skip - it handles everything
            if (Normero.Core.Domain.Services.ServiceLocator.SelectionCoordinator != null)
            {
                PanelLogger.LogDebug("SelectionAreaService: [DISABLE] Skipped — SelectionEventCoordinator is active");
                return;
            }
            
            lock (_enableLock)
            {
                if (!_isEnabled)
                {
                    PanelLogger.LogDebug("SelectionAreaService: Already disabled, skipping");
                    return;
                }
                
                try
                {
                    PanelLogger.LogInfo("SelectionAreaService: [DISABLE] Unsubscribing from selection change events");
                    RhinoDoc.SelectObjects -= OnSelectionChanged;
                    RhinoDoc.DeselectObjects -= OnSelectionChanged;
                    RhinoDoc.DeselectAllObjects -= OnDeselectAll;
                    RhinoDoc.ModifyObjectAttributes -= OnObjectModified;
                    RhinoDoc.DeleteRhinoObject -= OnObjectDeleted;
                    RhinoDoc.ReplaceRhinoObject -= OnObjectReplaced;
                    
                    // Dispose timer safely
                    lock (_timerLock)
                    {
                        _debounceTimer?.Dispose();
                        _debounceTimer = null;
                    }
                    
                    // Cancel current calculation safely
                    lock (_calculationLock)
                    {
                        _currentCalculationCts?.Cancel();
                        _currentCalculationCts?.Dispose();
                        _currentCalculationCts = null;
                    }
                    
                    // The flag is cleared only after every handler is removed and pending work is
                    // cancelled. If an exception is thrown before this line, the service stays
                    // marked as enabled.
                    _isEnabled = false;
                    PanelLogger.LogInfo("SelectionAreaService: [DISABLE] Successfully unsubscribed from selection events");
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError($"SelectionAreaService: [DISABLE] Error disabling service: {ex.Message}");
                }
            }
        }
        
        
        /// <summary>
        /// Handle selection change events.
        /// </summary>
        private void OnSelectionChanged(object sender, RhinoObjectSelectionEventArgs e)
        {
            TriggerDebouncedCalculation();
        }
        
        /// <summary>
        /// Handle deselect all events.
        /// </summary>
        private void OnDeselectAll(object sender, RhinoDeselectAllObjectsEventArgs e)
        {
            TriggerDebouncedCalculation();
        }
        
        /// <summary>
        /// Trigger debounced calculation by resetting the timer.
        /// </summary>
        private void TriggerDebouncedCalculation()
        {
            // Check enabled state safely
            if (!_isEnabled)
            {
                PanelLogger.LogWarn("SelectionAreaService: [SELECTION CHANGED] Service is disabled, skipping");
                return;
            }
            
            try
            {
                PanelLogger.LogInfo("SelectionAreaService: [SELECTION CHANGED] Event received, debouncing calculation");
                
                lock (_timerLock)
                {
                    // Each event replaces the pending timer, so a burst of events closer together
                    // than DEBOUNCE_MS starts only one calculation. Example: events at 0, 40 and
                    // 90 ms lead to a single run at about 190 ms.
                    _debounceTimer?.Dispose();
                    
                    // This is a one-shot timer because the period is Timeout.Infinite. The
                    // callback runs on a thread-pool thread, so CalculateAndSendArea must not
                    // touch document objects directly.
                    _debounceTimer = new System.Threading.Timer((_) =>
                    {
                        try
                        {
                            CalculateAndSendArea();
                        }
                        catch (Exception ex)
                        {
                            PanelLogger.LogError($"SelectionAreaService: Timer callback error: {ex.Message}");
                        }
                    }, null, DEBOUNCE_MS, System.Threading.Timeout.Infinite);
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SelectionAreaService: [SELECTION CHANGED] Error handling selection change: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Request an immediate area calculation for current selection (e.g., after wrapper creation).
        /// </summary>
        public void RequestAreaUpdate()
        {
            // Skips the debounce and still needs _isEnabled to be true. Otherwise nothing happens.
            CalculateAndSendArea();
        }
        
        /// <summary>
        /// Calculate area for currently selected objects and send to panel.
        /// </summary>
        private async void CalculateAndSendArea()
        {
            if (!_isEnabled) return;
            
            try
            {
                // Use TaskCompletionSource for proper async communication between UI and background threads
                var tcs = new TaskCompletionSource<(RhinoDoc doc, List<(GeometryBase geometry, Guid id)> geometryData, List<string> objectIdsForUI, int totalCount, int badObjectCount, UnitSystem unitSystem, double metersPerUnit, double tolerance)>();
                
                // Marshal to UI thread to get selected objects and document, then duplicate geometry safely
                RhinoApp.InvokeOnUiThread(() =>
                {
                    try
                    {
                        var doc = RhinoDoc.ActiveDoc;
                        if (doc == null)
                        {
                            PanelLogger.LogWarn("SelectionAreaService: [CALCULATE] No active document");
                            // A null doc in the result marks "nothing to do". Later code tests doc
                            // for null and returns without updating the panel.
                            tcs.SetResult((null, null, new List<string>(), 0, 0, UnitSystem.None, 1.0, 0.001));
                            return;
                        }
                        
                        // Get selected objects in Rhino
                        var selectedObjectsArray = doc.Objects.GetSelectedObjects(false, false);
                        var objects = selectedObjectsArray.ToList();
                        
                        // In Rhino 8, GetSelectedObjects() only returns fully selected objects.
                        // If nothing is fully selected (e.g., polyline in edit mode where only control points are selected),
                        // check for objects with IsSelected() > 0 (partially selected includes all child components)
                        if (objects.Count == 0)
                        {
                            // This fallback scan runs only when nothing is fully selected. It adds
                            // objects that have selected sub-components, such as control points.
                            // It walks every object in the document, so its cost grows with
                            // document size.
                            foreach (var obj in doc.Objects)
                            {
                                if (obj != null)
                                {
                                    // IsSelected(true) returns > 0 if object or any of its child components are selected
                                    // IsSelected(false) returns > 0 if only the object itself is selected
                                    int selectState = obj.IsSelected(checkSubObjects: true);
                                    if (selectState > 0 || obj.IsSelected(checkSubObjects: false) > 0)
                                    {
                                        objects.Add(obj);
                                    }
                                }
                            }
                        }
                        
                        // Filter out deleted/invalid objects
                        objects = objects.Where(obj => obj != null && obj.Geometry != null && !obj.IsHidden).ToList();
                        
                        // Get document properties
                        var unitSystem = doc.ModelUnitSystem;
                        // Scale from model units to meters. For example, a millimeter model gives
                        // 0.001 and a meter model gives 1.0.
                        var metersPerUnit = RhinoMath.UnitScale(unitSystem, UnitSystem.Meters);
                        var totalCount = objects.Count;
                        
                        // The UI id list is taken before the type and size filter, so it also
                        // includes objects that are skipped later.
                        var objectIdsForUI = objects.Select(obj => obj.Id.ToString()).ToList();
                        
                        // Duplicate geometry now so background thread doesn't access RhinoObject
                        var geometryData = objects
                        .Where(obj => 
                        {
                            // Filtrar objetos que não devem ser considerados na área da selecção
                            var geometry = obj.Geometry;
                            
                            // Excluir pontos isolados
                            if (geometry is Point)
                                return false;
                            
                            // Excluir texto (não faz parte da área da selecção)
                            if (geometry is TextEntity || geometry is TextDot)
                                return false;
                            
                            // Excluir dimensões, hatches, anotações
                            if (geometry is Dimension || geometry is Hatch || geometry is AnnotationBase)
                                return false;
                            
                            // Verificar validade e tamanho mínimo
                            var bbox = geometry.GetBoundingBox(false);
                            // Degenerate geometry and objects whose bounding-box diagonal is below
                            // MinObjectSize are counted as bad objects rather than given a zero
                            // area.
                            if (!bbox.IsValid || bbox.Diagonal.Length < AreaCalculationConfig.MinObjectSize)
                                return false;
                            
                            return true;
                        })
                        .Select(obj => (geometry: obj.Geometry.Duplicate(), id: obj.Id))
                        .ToList();
                        
                        // Calcular número de objetos que foram filtrados
                        var badObjectCount = totalCount - geometryData.Count;
                        
                        tcs.SetResult((doc, geometryData, objectIdsForUI, totalCount, badObjectCount, unitSystem, metersPerUnit, doc.ModelAbsoluteTolerance));
                    }
                    catch (Exception ex)
                    {
                        PanelLogger.LogError($"SelectionAreaService: [CALCULATE] Error getting objects on UI thread: {ex.Message}");
                        tcs.SetResult((null, null, new List<string>(), 0, 0, UnitSystem.None, 1.0, 0.001));
                    }
                });
                
                // Wait for UI thread to complete (with timeout using natural async pattern)
                const int timeoutMs = 1000;
                // If the UI thread does not answer within 1000 ms, the run is abandoned without
                // updating the panel. A late answer still finishes its work on the UI thread,
                // including the duplication.
                var task = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));
                
                if (task != tcs.Task)
                {
                    PanelLogger.LogWarn("SelectionAreaService: [CALCULATE] Timeout waiting for UI thread");
                    return;
                }
                
                // The task has already completed at this point, so this await returns the result
                // without blocking.
                var result = await tcs.Task;
                var doc = result.doc;
                var geometryData = result.geometryData;
                var objectIdsForUI = result.objectIdsForUI;
                var count = result.totalCount;
                var badObjectCount = result.badObjectCount;
                var docUnitSystem = result.unitSystem; // Renamed to avoid confusion
                var metersPerUnit = result.metersPerUnit;
                var tolerance = result.tolerance;
                
                if (doc == null)
                {
                    PanelLogger.LogWarn("SelectionAreaService: [CALCULATE] No active document");
                    return;
                }
                
                // Any run started earlier is now out of date, whatever this selection turns out to be
                lock (_calculationLock)
                {
                    _currentCalculationCts?.Cancel();
                }
                
                // Safety check for very large selections (can block Rhino for a long time)
                if (count > AreaCalculationConfig.MaxSelectionSize)
                {
                    PanelLogger.LogWarn($"SelectionAreaService: [CALCULATE] Selection too large ({count} > {AreaCalculationConfig.MaxSelectionSize}), skipping detailed calculation");
                    // Dispose geometry clones if any
                    if (geometryData != null)
                    {
                        foreach (var (geometry, _) in geometryData)
                        {
                            geometry.Dispose();
                        }
                    }
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        var errorBreakdown = new AreaBreakdown
                        {
                            ErrorMessage = $"Selection too large ({count} objects). Limit: {AreaCalculationConfig.MaxSelectionSize}"
                        };
                        // Called with 0 bad objects because no analysis was done for a selection
                        // this large.
                        SendUpdateToPanel(count, errorBreakdown, docUnitSystem, metersPerUnit, objectIdsForUI, 0);
                    });
                    return;
                }
                
                if (count > AreaCalculationConfig.WarningSelectionSize)
                {
                    PanelLogger.LogInfo($"SelectionAreaService: [CALCULATE] Large selection ({count} objects), performance may be impacted");
                }
                
                PanelLogger.LogInfo($"SelectionAreaService: [CALCULATE] Calculating area for {count} selected objects");
                
                // For empty selection, send immediate update (use default zeros)
                if (count == 0)
                {
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        // Empty selection - use default zeros
                        SendUpdateToPanel(0, new AreaBreakdown(), docUnitSystem, metersPerUnit, new List<string>(), 0);
                    });
                    return;
                }
                
                // Cancel previous calculation (thread-safe)
                CancellationTokenSource tokenSource = null;
                // Replacing the token source under the lock makes every run started earlier see
                // cancellation. Only the newest run keeps a live token.
                lock (_calculationLock)
                {
                    // Get reference to cancel after lock
                    tokenSource = _currentCalculationCts;
                    _currentCalculationCts = new CancellationTokenSource();
                }
                
                // Cancel and dispose outside lock (safer)
                tokenSource?.Cancel();
                tokenSource?.Dispose();
                // The field is read again after the lock. If another run swaps the field in
                // between, this run takes the newer token.
                var cancellationToken = _currentCalculationCts.Token;
                
                // Geometry data was already duplicated on UI thread, so we can work with it safely on background thread
                if (geometryData == null || geometryData.Count == 0)
                {
                    if (count > 0)
                    {
                        PanelLogger.LogInfo($"SelectionAreaService: [CALCULATE] All {count} objects filtered out (unsupported types or too small)");
                        // Keep previous calculation
                    }
                    // Don't send update - keep previous calculation
                    return;
                }
                
                // Calculate area on background thread (safe, after UI thread extraction)
                // Session caching - Check cache first
                var cacheKey = CreateCacheKey(geometryData.Select(g => g.id).ToList());
                AreaBreakdown? cachedBreakdown = null;
                lock (_cacheLock)
                {
                    if (_selectionCache.TryGetValue(cacheKey, out var cached))
                    {
                        // Entries expire 300 seconds after they were written. An expired entry is
                        // removed when it is found.
                        var age = DateTime.Now - cached.timestamp;
                        if (age.TotalSeconds < CACHE_EXPIRY_SECONDS)
                        {
                            cachedBreakdown = cached.breakdown;
                            PanelLogger.LogInfo($"SelectionAreaService: [CALCULATE] Using cached result for {count} objects (age: {age.TotalSeconds:F1}s)");
                        }
                        else
                        {
                            // Cache expired
                            _selectionCache.Remove(cacheKey);
                            PanelLogger.LogDebug($"SelectionAreaService: [CALCULATE] Cache expired for {count} objects");
                        }
                    }
                }
                
                // If we have cached result, use it immediately
                if (cachedBreakdown != null)
                {
                    // Dispose geometry clones if any
                    if (geometryData != null)
                    {
                        foreach (var (geometry, _) in geometryData)
                        {
                            geometry.Dispose();
                        }
                    }
                    // Send cached result to UI thread
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        RhinoApp.InvokeOnUiThread(() =>
                        {
                            try
                            {
                                SendUpdateToPanel(count, cachedBreakdown, docUnitSystem, metersPerUnit, objectIdsForUI, badObjectCount);
                            }
                            catch (Exception ex)
                            {
                                PanelLogger.LogError($"SelectionAreaService: [SEND UPDATE] Error sending cached update to UI: {ex.Message}");
                            }
                        });
                    }
                    return;
                }
                
                // Passing the token to Task.Run means a run cancelled before it is scheduled never
                // starts. In that case the clones are not disposed inside the delegate.
                await Task.Run(() =>
                {
                    try
                    {
                        // Check cancellation at start
                        if (cancellationToken.IsCancellationRequested)
                        {
                            PanelLogger.LogDebug("SelectionAreaService: [CALCULATE] Calculation cancelled before start");
                            return;
                        }
                        
                        // Upload scene to OptiX if enabled (requires Rhino context)
                        RhinoApp.InvokeOnUiThread(() =>
                        {
                            AreaCalculator.EnsureOptiXSceneUploaded(doc);
                        });
                        int maxLevels = 0;
                        int calculatedObjects = 0;

                        AreaBreakdown aggregatedBreakdown = new AreaBreakdown();
                        
                        // Process objects in batches for progressive updates
                        foreach (var (geometry, objectId) in geometryData)
                        {
                            // The counter is incremented before the cancellation check, so the
                            // item being processed sits at index calculatedObjects - 1.
                            calculatedObjects++;
                            
                            // Check cancellation before processing each object
                            if (cancellationToken.IsCancellationRequested)
                            {
                                // Dispose remaining clones
                                foreach (var (remainingGeometry, _) in geometryData.Skip(calculatedObjects - 1))
                                {
                                    remainingGeometry.Dispose();
                                }
                                PanelLogger.LogDebug("SelectionAreaService: [CALCULATE] Calculation cancelled during processing");
                                return;
                            }
                            
                            try
                            {
                                // Validate duplicated geometry
                                if (geometry == null || !geometry.IsValid)
                                {
                                    // The continue still runs the finally block, so invalid clones
                                    // are disposed too.
                                    continue;
                                }
                                
                                AreaBreakdown objectBreakdown = null;
                                
                                // Per-Object Area Cache - check before calculation
                                if (AreaCalculationConfig.EnablePerObjectCache)
                                {
                                    objectBreakdown = AreaCacheService.Instance.GetValidEntry(objectId, geometry);
                                }
                                
                                // If not in cache, calculate
                                if (objectBreakdown == null)
                                {
                                    // Use ContextAware area calculation
                                    // isSolid: pass null and let CalculateNetArea detect based on geometry type
                                    // This allows correct handling: surfaces/breps use Floor+Facade+Roof, closed curves use FloorArea scaled
                                    objectBreakdown = AreaCalculator.ComputeContextAwareArea(
                                        geometry, 
                                        null, // Let geometry type determine logic in CalculateNetArea
                                        objectId, 
                                        tolerance, 
                                        null,
                                        null); // null = detect automatically based on geometry type (solid vs surface)
                                    
                                    // Fallback: if all areas are zero, try direct ComputeArea
                                    if (objectBreakdown.FloorArea + objectBreakdown.FacadeArea + objectBreakdown.RoofArea <= 0.0001)
                                    {
                                        var directArea = AreaCalculator.ComputeArea(geometry);
                                        if (directArea.HasValue && directArea.Value > 0)
                                        {
                                            // Distribute area among categories (simple fallback)
                                            objectBreakdown.FloorArea = directArea.Value / 3.0;
                                            objectBreakdown.FacadeArea = directArea.Value / 3.0;
                                            objectBreakdown.RoofArea = directArea.Value / 3.0;
                                        }
                                    }
                                    
                                    // Store in per-object cache with duplicated geometry
                                    if (AreaCalculationConfig.EnablePerObjectCache)
                                    {
                                        AreaCacheService.Instance.AddOrUpdate(objectId, geometry, objectBreakdown);
                                    }
                                }
                                
                                // Aggregate totals
                                aggregatedBreakdown.FloorArea += objectBreakdown.FloorArea;
                                aggregatedBreakdown.FacadeArea += objectBreakdown.FacadeArea;
                                aggregatedBreakdown.RoofArea += objectBreakdown.RoofArea;
                                
                                // Track maximum levels
                                if (objectBreakdown.LevelCount > maxLevels)
                                {
                                    maxLevels = objectBreakdown.LevelCount;
                                }
                                
                                // Send intermediate update every batch
                                if (calculatedObjects % AreaCalculationConfig.BatchSize == 0 && calculatedObjects < geometryData.Count)
                                {
                                    var currentTotalBreakdown = new AreaBreakdown
                                    {
                                        FloorArea = aggregatedBreakdown.FloorArea,
                                        FacadeArea = aggregatedBreakdown.FacadeArea,
                                        RoofArea = aggregatedBreakdown.RoofArea,
                                        LevelCount = maxLevels > 0 ? maxLevels : 1,
                                        ErrorMessage = $"Calculating... ({calculatedObjects}/{geometryData.Count})"
                                    };
                                    // Send intermediate update on UI thread
                                    RhinoApp.InvokeOnUiThread(() =>
                                    {
                                        // Final cancellation check on UI thread
                                        if (!cancellationToken.IsCancellationRequested)
                                        {
                                            SendUpdateToPanel(count, currentTotalBreakdown, docUnitSystem, metersPerUnit, objectIdsForUI, badObjectCount);
                                        }
                                    });
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure on one object is logged and skipped. The other objects
                                // still contribute to the totals.
                                PanelLogger.LogError($"SelectionAreaService: [CALCULATE] Error calculating area for object {objectId}: {ex.Message}");
                            }
                            finally
                            {
                                // Dispose duplicated geometry clone
                                geometry.Dispose();
                            }
                        }
                        
                        // Check cancellation before sending final update
                        if (cancellationToken.IsCancellationRequested)
                        {
                            PanelLogger.LogDebug("SelectionAreaService: [CALCULATE] Calculation cancelled before sending update");
                            return;
                        }
                        
                        // Ensure minimum levels is at least 1
                        aggregatedBreakdown.LevelCount = maxLevels > 0 ? maxLevels : 1;
                        
                        PanelLogger.LogInfo($"SelectionAreaService: [CALCULATE] Context-aware calculation complete - Count: {count}, Floor: {aggregatedBreakdown.FloorArea:F2}, Facade: {aggregatedBreakdown.FacadeArea:F2}, Roof: {aggregatedBreakdown.RoofArea:F2}, Levels: {aggregatedBreakdown.LevelCount}");
                        
                        // Cache the result before sending update
                        lock (_cacheLock)
                        {
                            // Limit cache size to prevent unbounded growth
                            if (_selectionCache.Count >= MAX_CACHE_SIZE)
                            {
                                // Remove oldest entry (simple FIFO)
                                var oldestKey = _selectionCache.OrderBy(kvp => kvp.Value.timestamp).First().Key;
                                _selectionCache.Remove(oldestKey);
                                PanelLogger.LogDebug($"SelectionAreaService: [CACHE] Removed oldest cache entry (cache size: {_selectionCache.Count})");
                            }
                            
                            // The cache is written before the cancellation check below, so a run
                            // that was cancelled late still stores its totals.
                            _selectionCache[cacheKey] = (aggregatedBreakdown, DateTime.Now);
                            PanelLogger.LogDebug($"SelectionAreaService: [CACHE] Cached result for {count} objects (cache size: {_selectionCache.Count})");
                        }
                        
                        // Only send update if not cancelled
                        if (!cancellationToken.IsCancellationRequested)
                        {
                        // Send update on UI thread
                        RhinoApp.InvokeOnUiThread(() =>
                        {
                            try
                            {
                                // Sends the same breakdown instance that was stored in the cache.
                                SendUpdateToPanel(count, aggregatedBreakdown, docUnitSystem, metersPerUnit, objectIdsForUI, badObjectCount);
                            }
                            catch (Exception ex)
                            {
                                PanelLogger.LogError($"SelectionAreaService: [SEND UPDATE] Error sending update to UI: {ex.Message}");
                            }
                        });
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        PanelLogger.LogDebug("SelectionAreaService: [CALCULATE] Calculation was cancelled");
                    }
                    catch (Exception ex)
                    {
                        PanelLogger.LogError($"SelectionAreaService: [CALCULATE] Error in background calculation: {ex.Message}");
                        if (ex.StackTrace != null)
                        {
                            PanelLogger.LogError($"SelectionAreaService: [CALCULATE] Stack trace: {ex.StackTrace}");
                        }
                    }
                }, cancellationToken);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SelectionAreaService: [CALCULATE] Error calculating area: {ex.Message}");
                if (ex.StackTrace != null)
                {
                    PanelLogger.LogError($"SelectionAreaService: [CALCULATE] Stack trace: {ex.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Create a cache key from selected object IDs.
        /// </summary>
        private long CreateCacheKey(List<Guid> objectIds)
        {
            // An empty or null id list gives key 0.
            if (objectIds == null || objectIds.Count == 0)
                return 0;
            
            // Combine GUIDs into a single hash
            long hash = 0;
            foreach (var id in objectIds)
            {
                var bytes = id.ToByteArray();
                // Each GUID's 16 bytes are read as two 64-bit halves, and both halves are folded
                // into the hash.
                hash ^= BitConverter.ToInt64(bytes, 0);
                hash ^= BitConverter.ToInt64(bytes, 8);
            }
            
            return hash;
        }
        
        /// <summary>
        /// Get cached breakdown for selection.
        /// </summary>
        public AreaBreakdown GetCachedBreakdown(long cacheKey)
        {
            lock (_cacheLock)
            {
                if (_selectionCache.TryGetValue(cacheKey, out var cached))
                {
                    var age = DateTime.Now - cached.timestamp;
                    if (age.TotalSeconds < CACHE_EXPIRY_SECONDS)
                    {
                        return cached.breakdown;
                    }
                    else
                    {
                        _selectionCache.Remove(cacheKey);
                    }
                }
            }
            return null;
        }
        
        /// <summary>
        /// Set cached breakdown for selection.
        /// </summary>
        public void SetCachedBreakdown(long cacheKey, AreaBreakdown breakdown)
        {
            lock (_cacheLock)
            {
                // Limit cache size
                if (_selectionCache.Count >= MAX_CACHE_SIZE)
                {
                    // Uses the same oldest-first eviction as the background calculation path, so
                    // the size never exceeds MAX_CACHE_SIZE.
                    var oldestKey = _selectionCache.OrderBy(kvp => kvp.Value.timestamp).First().Key;
                    _selectionCache.Remove(oldestKey);
                }
                
                _selectionCache[cacheKey] = (breakdown, DateTime.Now);
            }
        }
        
        /// <summary>
        /// Clear all cached entries.
        /// </summary>
        public void ClearCache()
        {
            lock (_cacheLock)
            {
                var count = _selectionCache.Count;
                _selectionCache.Clear();
                PanelLogger.LogInfo($"SelectionAreaService: [CACHE] Cleared {count} selection cache entries");
            }
            // Also clears the per-object cache, so the next calculation recomputes every object.
            AreaCacheService.Instance.Clear();
        }

        /// <summary>
        /// Send area update to panel via handler.
        /// </summary>
        private void SendUpdateToPanel(int count, AreaBreakdown breakdown, UnitSystem documentUnitSystem, double metersPerUnit, System.Collections.Generic.IEnumerable<string> objectIds = null, int badObjectCount = 0)
        {
            try
            {
                var handler = AreaHandler.Instance;
                if (handler != null)
                {
                    // Count() enumerates objectIds once, only to produce the log line.
                    var objectIdsCount = objectIds != null ? objectIds.Count() : 0;
                    PanelLogger.LogDebug($"SelectionAreaService: [SEND UPDATE] Sending update via AreaHandler - {count} objects, {objectIdsCount} objectIds");
                    handler.SendAreaCalculationUpdate(count, breakdown, documentUnitSystem, metersPerUnit, objectIds, badObjectCount);
                }
                else
                {
                    PanelLogger.LogWarn($"SelectionAreaService: [SEND UPDATE] AreaHandler.Instance is null, cannot send update for {count} objects");
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SelectionAreaService: [SEND UPDATE] Error sending update to panel: {ex.Message}");
                if (ex.StackTrace != null)
                {
                    PanelLogger.LogError($"SelectionAreaService: [SEND UPDATE] Stack trace: {ex.StackTrace}");
                }
            }
        }
        
        /// <summary>
        /// Handle object attribute modification (if the object being modified is selected, trigger recalculation).
        /// </summary>
        private void OnObjectModified(object sender, Rhino.DocObjects.RhinoModifyObjectAttributesEventArgs e)
        {
            if (e?.RhinoObject?.Id == null) return;
            
            try
            {
                var objectId = e.RhinoObject.Id;
                PanelLogger.LogDebug($"SelectionAreaService: [MODIFY] Object {objectId} was modified, invalidating cache entries");
                
                // Remove cache entry for this object
                AreaCacheService.Instance.Remove(objectId);
                
                // Also invalidate all session cache entries (they might contain this object)
                lock (_cacheLock)
                {
                    if (_selectionCache.Count > 0)
                    {
                        PanelLogger.LogInfo($"SelectionAreaService: [MODIFY] Invalidating {_selectionCache.Count} selection cache entries due to modification of {objectId}");
                        // A hashed key cannot show which objects an entry covers, so any
                        // modification drops every selection entry.
                        _selectionCache.Clear(); // Clear all since cache key is based on selection state
                    }
                }
                
                // If the modified object is selected, trigger recalculation
                if (e.RhinoObject.IsSelected(false) > 0)
                {
                    TriggerDebouncedCalculation();
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SelectionAreaService: [MODIFY] Error handling object modification: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Handle object deletion (remove from cache and trigger recalculation if it was part of selection).
        /// </summary>
        private void OnObjectDeleted(object sender, Rhino.DocObjects.RhinoObjectEventArgs e)
        {
            if (e == null || e.ObjectId == Guid.Empty) return;
            
            try
            {
                var objectId = e.ObjectId;
                PanelLogger.LogDebug($"SelectionAreaService: [DELETE] Object {objectId} was deleted, invalidating cache entries");
                
                // Remove cache entry for this object
                AreaCacheService.Instance.Remove(objectId);
                
                // Invalidate all session cache entries
                lock (_cacheLock)
                {
                    if (_selectionCache.Count > 0)
                    {
                        PanelLogger.LogInfo($"SelectionAreaService: [DELETE] Invalidating {_selectionCache.Count} selection cache entries due to deletion of {objectId}");
                        // A deletion clears both caches but does not start a calculation. The
                        // deselect event that goes with it is expected to trigger one.
                        _selectionCache.Clear();
                    }
                }
                
                // Deletion might affect selection, but we can't check directly since object is gone
                // The selection change event should handle this
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SelectionAreaService: [DELETE] Error handling object deletion: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Handle object replacement (cache old object, process new one, trigger recalculation).
        /// </summary>
        private void OnObjectReplaced(object sender, Rhino.DocObjects.RhinoReplaceObjectEventArgs e)
        {
            // Unlike the modify and delete handlers, this handler skips all cache invalidation
            // while the service is disabled.
            if (e?.NewRhinoObject == null || !_isEnabled) return;
            
            try
            {
                var oldObjectId = e.OldRhinoObject?.Id ?? Guid.Empty;
                var newObjectId = e.NewRhinoObject.Id;
                
                PanelLogger.LogDebug($"SelectionAreaService: [REPLACE] Object {oldObjectId} replaced by {newObjectId}, invalidating cache");
                
                // Invalidate cache for old object
                if (oldObjectId != Guid.Empty)
                {
                    AreaCacheService.Instance.Remove(oldObjectId);
                }
                
                // Invalidate cache for new object (in case it was cached before)
                AreaCacheService.Instance.Remove(newObjectId);
                
                // Invalidate all session cache entries
                lock (_cacheLock)
                {
                    if (_selectionCache.Count > 0)
                    {
                        PanelLogger.LogInfo($"SelectionAreaService: [REPLACE] Invalidating {_selectionCache.Count} selection cache entries due to replacement of {oldObjectId}");
                        _selectionCache.Clear();
                    }
                }
                
                // If the new object is selected, trigger recalculation
                if (e.NewRhinoObject.IsSelected(false) > 0)
                {
                    PanelLogger.LogInfo($"SelectionAreaService: [REPLACE] Replaced object is selected, triggering debounced recalculation");
                    TriggerDebouncedCalculation();
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SelectionAreaService: [REPLACE] Error handling object replacement: {ex.Message}");
            }
        }
    }
}
