namespace Normero.Core.Infrastructure.Services
{
  using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Normero.Features.Area.Adapters;
using Normero.Features.Area.Config;
using Normero.Features.Area.Core;
using Normero.Features.Area.Handlers;
using Normero.Features.Area.Services;
using Normero.Features.Semantic.Services;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Bridge;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

/// <summary>
/// Central coordinator for selection event handling.
/// Singleton pattern to ensure single instance across all UserControl instances.
/// 
/// Key design:
/// 1. Coordinator ALWAYS active (subscribed on first Enable() call)
/// 2. Per-instance Enable/Disable controls whether state is pushed
/// 3. Events are debounced to prevent rapid firing
/// 4. Thread-safe access to Rhino document
/// </summary>
public class SelectionEventCoordinator : ISelectionCoordinator
{
    private static readonly object _singletonLock = new object();
    private static SelectionEventCoordinator? _instance;
    
    /// <summary>
    /// Gets the singleton instance. Null if not yet initialized.
    /// </summary>
    public static SelectionEventCoordinator? Instance 
    { 
        get 
        { 
            lock (_singletonLock)
            {
                return _instance;
            }
        }
    }
    
    /// <summary>
    /// Initializes the singleton instance with dependencies.
    /// Must be called once at application startup.
    /// </summary>
    public static void Initialize(IBridge bridge, IPanelStateManager stateManager)
    {
        lock (_singletonLock)
        {
            if (_instance == null)
            {
                _instance = new SelectionEventCoordinator(bridge, stateManager);
            }
        }
    }
    
    private readonly IBridge _bridge;
    private readonly IPanelStateManager _stateManager;
    private readonly BridgeSendQueue _sendQueue;  // BridgeSendQueue for batching
    private readonly object _enableLock = new();
    private readonly object _timerLock = new();
    private readonly object _areaLock = new();
    private bool _isEnabled;
    private Timer? _debounceTimer;
    private const int DEBOUNCE_MS = 30;
    private const int STARTUP_DEBOUNCE_MS = 500;

    // Debounce applied after a document finishes opening.
    private const int DOC_OPEN_DEBOUNCE_MS = 800;
    private int _processingInFlight;  // Interlocked guard for single in-flight snapshot
    private CancellationTokenSource? _shutdownCts;
    private volatile bool _sceneMutated;  // Scene metadata dirty flag — set on ADD/DELETE/REPLACE/DOC_OPEN
    private CancellationTokenSource? _areaCts;  // Cancellation source for area calculation
    private SelectionAreaOverlayService? _areaOverlayService;  // Overlay service for area display
    private readonly ConcurrentDictionary<Guid, byte> _recentlyAddedIds = new();  // Newly added objects (drained in CaptureSnapshot)
    private volatile bool _isOpeningDocument;  // Suppress per-object events during document open
    
    // Private constructor for singleton
    private SelectionEventCoordinator(IBridge bridge, IPanelStateManager stateManager)
    {
        _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
        _sendQueue = new BridgeSendQueue(bridge);
        _areaOverlayService = new SelectionAreaOverlayService();
    }

    /// <summary>Public access to BridgeSendQueue for components that need to send events</summary>
    public BridgeSendQueue SendQueue => _sendQueue;

    /// <summary>
    /// Queues an event to be sent via BridgeSendQueue (batching support)
    /// </summary>
    public void QueueEvent(string command, object payload)
    {
        _sendQueue.QueueEvent(command, payload);
    }

    /// <summary>
    /// Sends immediate event via BridgeSendQueue (bypasses queue for critical events)
    /// </summary>
    public void SendImmediate(string command, object payload)
    {
        _sendQueue.SendImmediate(command, payload);
    }

    /// <summary>
    /// Enables event subscription.
    /// Coordinator always subscribes to Rhino events in singleton pattern.
    /// </summary>
    public void Enable()
    {
        lock (_enableLock)
        {
            if (_isEnabled)
            {
                PanelLogger.LogDebug("[ENABLE] Already enabled");
                return;
            }

            // Reset CancellationTokenSource before re-subscribing.
            // Calling Disable() Cancel()s the CTS; if Enable() is then called again,
            // _shutdownCts.Token must be a live, non-cancelled token — otherwise every
            // background operation immediately cancels and no data is returned.
            _shutdownCts?.Dispose();
            _shutdownCts = new CancellationTokenSource();

            PanelLogger.LogInfo("SelectionEventCoordinator: [ENABLE] Subscribing to Rhino events");
            RhinoDoc.SelectObjects += OnSelectionChanged;
            RhinoDoc.DeselectObjects += OnSelectionChanged;
            RhinoDoc.DeselectAllObjects += OnDeselectAll;
            RhinoDoc.ModifyObjectAttributes += OnObjectModified;
            RhinoDoc.DeleteRhinoObject += OnObjectDeleted;
            RhinoDoc.ReplaceRhinoObject += OnObjectReplaced;
            RhinoDoc.AddRhinoObject += OnObjectAdded;
            RhinoDoc.UndeleteRhinoObject += OnObjectAdded;
            RhinoDoc.ActiveDocumentChanged += OnActiveDocumentChanged;
            RhinoDoc.BeginOpenDocument += OnBeginOpenDocument;
            RhinoDoc.EndOpenDocument += OnEndOpenDocument;
            _isEnabled = true;
            PanelLogger.LogInfo("SelectionEventCoordinator: [ENABLE] Subscribed");

            // Load persisted conduit appearance from document user strings.
            Normero.Features.Area.Config.ConduitAppearanceSettings.LoadFromDocument();
            
            // Enable overlay service (conduit drawing for area visualization)
            _areaOverlayService?.Enable();

            // Ensure initial state is propagated after subscription
            // (Rhino events only fire on user actions, not on subscription)
            Task.Delay(3000).ContinueWith(_ => { if (_isEnabled) ScheduleSnapshot(); });
        }
    }

    /// <summary>
    /// Disables event subscription.
    /// Disposes timers, cancellation tokens and the overlay service.
    /// </summary>
    public void Disable()
    {
        lock (_enableLock)
        {
            if (!_isEnabled)
            {
                PanelLogger.LogDebug("[DISABLE] Already disabled");
                return;
            }

            PanelLogger.LogInfo("SelectionEventCoordinator: [DISABLE] Unsubscribing");

            // Cancel in-flight operations first
            try
            {
                _shutdownCts?.Cancel();
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SelectionEventCoordinator: Error cancelling operations: {ex.Message}");
            }

            RhinoDoc.SelectObjects -= OnSelectionChanged;
            RhinoDoc.DeselectObjects -= OnSelectionChanged;
            RhinoDoc.DeselectAllObjects -= OnDeselectAll;
            RhinoDoc.ModifyObjectAttributes -= OnObjectModified;
            RhinoDoc.DeleteRhinoObject -= OnObjectDeleted;
            RhinoDoc.ReplaceRhinoObject -= OnObjectReplaced;
            RhinoDoc.AddRhinoObject -= OnObjectAdded;
            RhinoDoc.UndeleteRhinoObject -= OnObjectAdded;
            RhinoDoc.ActiveDocumentChanged -= OnActiveDocumentChanged;
            RhinoDoc.BeginOpenDocument -= OnBeginOpenDocument;
            RhinoDoc.EndOpenDocument -= OnEndOpenDocument;
            // This flag is cleared in case Disable ran between BeginOpenDocument and
            // EndOpenDocument. Otherwise add, delete and replace events would stay suppressed
            // after the next Enable.
            _isOpeningDocument = false;
            
            // Dispose timer
            lock (_timerLock)
            {
                _debounceTimer?.Dispose();
                _debounceTimer = null;
            }
            
            // Dispose area calculation cancellation source
            lock (_areaLock)
            {
                _areaCts?.Cancel();
                _areaCts?.Dispose();
                _areaCts = null;
            }
            
            // Disable overlay service
            _areaOverlayService?.Disable();
            
            // Dispose BridgeSendQueue
            _sendQueue.Dispose();

            _isEnabled = false;
            PanelLogger.LogInfo("SelectionEventCoordinator: [DISABLE] Unsubscribed");
        }
    }

    // ==================== EVENT HANDLERS ====================

    private void OnSelectionChanged(object? sender, RhinoObjectSelectionEventArgs e)
    {
        ScheduleSnapshot();
    }

    private void OnDeselectAll(object? sender, RhinoDeselectAllObjectsEventArgs e)
    {
        ScheduleSnapshot();
    }

    /// <summary>
    /// Invalidate cache when object attributes are modified (e.g., material assignment).
    /// Also schedules a snapshot if the modified object is selected, so the area panel
    /// updates automatically when materials change.
    /// </summary>
    private void OnObjectModified(object? sender, RhinoModifyObjectAttributesEventArgs e)
    {
        if (e?.RhinoObject == null || !_isEnabled) return;
        
        AreaCacheService.Instance.Remove(e.RhinoObject.Id);
        
        // If the modified object is selected, force a snapshot refresh
        // This handles: material assignment on selected object, attribute changes
        if (e.RhinoObject.IsSelected(false) > 0)
        {
            ScheduleSnapshot();
        }
    }

    /// <summary>
    /// Invalidate cache and scene index entry when an object is deleted, then schedule a snapshot.
    /// </summary>
    private void OnObjectDeleted(object? sender, RhinoObjectEventArgs e)
    {
        if (!_isEnabled) return;

        // Suppress per-object events during bake operations.
        // The bake operation sends scene:changed after the full bake batch completes.
        if (DocumentStateService.Instance.IsBaking) return;

        // Suppress per-object events during document open (BeginOpenDocument → EndOpenDocument).
        // OnEndOpenDocument clears the SceneIndex once the load completes.
        if (_isOpeningDocument) return;

        _sceneMutated = true;  // Scene was mutated — triggers scene:changed at next snapshot

        if (e != null && e.ObjectId != Guid.Empty)
        {
            AreaCacheService.Instance.Remove(e.ObjectId);
        }
        if (e != null && e.ObjectId != Guid.Empty)
        {
            SceneIndex_RemoveDeferred(e.ObjectId);
        }
        // Any deletion invalidates the uploaded full scene, whether or not the deleted object was
        // selected.
        AreaCalculator.ResetSceneUpload();  // Drop baked full-scene upload
        ScheduleSnapshot();
    }

    /// <summary>
    /// Invalidate cache and update the scene index when geometry is replaced (e.g., curve edit).
    /// </summary>
    private void OnObjectReplaced(object? sender, RhinoReplaceObjectEventArgs e)
    {
        if (e?.NewRhinoObject == null || !_isEnabled) return;

        // Suppress per-object events during bake operations.
        if (DocumentStateService.Instance.IsBaking) return;

        // Suppress during document open
        if (_isOpeningDocument) return;

        _sceneMutated = true;  // Scene was mutated — triggers scene:changed at next snapshot

        AreaCacheService.Instance.Remove(e.NewRhinoObject.Id);  // Remove old and new geometry
        if (e.OldRhinoObject != null)
        {
            AreaCacheService.Instance.Remove(e.OldRhinoObject.Id);
        }

        var doc = RhinoDoc.ActiveDoc;
        if (doc != null)
        {
            SceneIndex_AddOrUpdateDeferred(e.NewRhinoObject, doc);
        }
        else if (e.OldRhinoObject != null)
        {
            SceneIndex_RemoveDeferred(e.OldRhinoObject.Id);
        }

        AreaCalculator.ResetSceneUpload();  // Geometry changed — rebake needed
        // A replace triggers a snapshot only when the old or new object is selected. Cache and
        // scene-index invalidation happen regardless.
        if (e.NewRhinoObject.IsSelected(false) > 0 || e.OldRhinoObject?.IsSelected(false) > 0)
        {
            ScheduleSnapshot();
        }
    }

    /// <summary>Suppress per-object event storm during .3dm load.</summary>
    private void OnBeginOpenDocument(object? sender, DocumentOpenEventArgs e)
    {
        _isOpeningDocument = true;
        PanelLogger.LogDebug("SelectionEventCoordinator: Document opening — suppressing per-object events");
    }

    /// <summary>Clears the SceneIndex once after document load completes and schedules a scene refresh.</summary>
    private void OnEndOpenDocument(object? sender, DocumentOpenEventArgs e)
    {
        _isOpeningDocument = false;
        // The clear and rebuild happen once here, because the per-object add, delete and replace
        // events during load were suppressed.
        _sceneMutated = true;  // document open always changes scene
        SceneIndex_Clear();
        AreaCalculator.ResetSceneUpload();
        ScheduleSnapshotWithDebounce(DOC_OPEN_DEBOUNCE_MS);
        PanelLogger.LogDebug("SelectionEventCoordinator: Document open complete — scene refresh scheduled (800ms debounce)");
    }

    /// <summary>
    /// Marks the scene as mutated when an object is added or undeleted, tracks its id
    /// for the next snapshot, updates the SceneIndex and schedules a snapshot.
    /// </summary>
    private void OnObjectAdded(object? sender, RhinoObjectEventArgs e)
    {
        if (!_isEnabled) return;

        // Suppress per-event handling during bake — the bake operation handles
        // SceneIndex/cache/scene:changed after the entire batch completes.
        if (DocumentStateService.Instance.IsBaking) return;

        // Suppress during document open.
        if (_isOpeningDocument) return;

        // e.ObjectId is a Guid, so the null test only guards a null e. Guid.Empty is not tracked.
        var tracked = e?.ObjectId != null && e.ObjectId != Guid.Empty;
        _sceneMutated = true;
        if (tracked)
        {
            // Track the Rhino-assigned GUID so CaptureSnapshot can include
            // newly-created objects when the selection is empty.
            _recentlyAddedIds.TryAdd(e.ObjectId, 0);
        }

        try
        {
            if (e?.TheObject != null)
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc != null)
                {
                    SceneIndex_AddOrUpdateDeferred(e.TheObject, doc);
                }
            }
            AreaCalculator.ResetSceneUpload();
        }
        catch (Exception ex)
        {
            PanelLogger.LogWarn($"SelectionEventCoordinator: OnObjectAdded mutation failed: {ex.Message}");
        }

        ScheduleSnapshot();
    }

    /// <summary>
    /// Handles active document change - notifies UI to refresh document-scoped data
    /// </summary>
    private void OnActiveDocumentChanged(object? sender, DocumentEventArgs e)
    {
        if (!_isEnabled) return;
        
        // A missing document is reported as serial 0.
        var docSerial = e.Document?.RuntimeSerialNumber ?? 0;
        
        // Notify UI about document change
        var message = new { documentId = docSerial, changedAt = DateTime.UtcNow };
        _bridge.SendMessageAsync("document:changed", message);
        
        PanelLogger.LogInfo($"SelectionEventCoordinator: Active document changed (serial={docSerial}), sent document:changed to UI");
        
        // Also schedule snapshot refresh
        ScheduleSnapshot();
    }

    // ==================== SCHEDULE SNAPSHOT WITH DEBOUNCE ====================

    /// <summary>
    /// Schedules a snapshot with an explicit debounce duration.
    /// Used after document open completes — 800ms gives Rhino time to finish loading
    /// all objects before the scene is computed.
    /// </summary>
    private void ScheduleSnapshotWithDebounce(int debounceMs)
    {
        if (!_isEnabled) return;
        lock (_timerLock)
        {
            ScheduleSnapshotCore(debounceMs);
        }
    }

    /// <summary>
    /// Chooses the debounce window based on WebView readiness:
    /// WebView ready     → 30ms  (real-time selection feedback)
    /// WebView not ready → 500ms (startup)
    /// Rapid selection events collapse into a single snapshot via ScheduleSnapshotCore.
    /// </summary>
    private void ScheduleSnapshot()
    {
        if (!_isEnabled) return;

        lock (_timerLock)
        {
            // This reads readiness on every event, so the first events after load use the longer
            // 500ms window.
            var debounce = _stateManager.IsWebViewReady ? DEBOUNCE_MS : STARTUP_DEBOUNCE_MS;
            ScheduleSnapshotCore(debounce);
        }
    }

    /// <summary>
    /// Shared core for scheduling the debounced snapshot. Must be called
    /// INSIDE _timerLock. The timer callback picks up whatever state the world
    /// is in by then, so many selection gestures in quick succession
    /// coalesce into one snapshot.
    /// </summary>
    private void ScheduleSnapshotCore(int debounceMs)
    {
        // Each call replaces the pending timer, so only the last event within the window fires.
        // The timer is one-shot, with Timeout.Infinite as the period.
        _debounceTimer?.Dispose();
        _debounceTimer = new Timer(_ =>
        {
            try
            {
                TakeSnapshotAndProcessSafe().ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        PanelLogger.LogError($"SelectionEventCoordinator: Async process error: {t.Exception?.InnerException?.Message ?? t.Exception?.Message}");
                    }
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SelectionEventCoordinator: Timer callback error: {ex.Message}");
            }
        }, null, debounceMs, Timeout.Infinite);
    }

    /// <summary>
    /// Public entry point for any caller (handler) that wants the snapshot scheduled,
    /// so the selection panel refreshes immediately without waiting for the next
    /// user selection event.
    ///
    /// If the coordinator is disabled it is enabled first, so a refresh request
    /// is never silently dropped.
    /// </summary>
    public void RequestRefresh()
    {
        // This check runs outside _enableLock. Enable re-checks under the lock, so concurrent
        // callers still subscribe only once.
        if (!_isEnabled)
        {
            PanelLogger.LogInfo("SelectionEventCoordinator: RequestRefresh auto-enabling coordinator");
            Enable();
        }
        ScheduleSnapshot();
    }

    /// <summary>
    /// Marks the scene as mutated and schedules a snapshot, so that scene:changed
    /// is emitted to the UI. Does nothing while the coordinator is disabled.
    /// </summary>
    public void RequestSceneRefresh()
    {
        if (!_isEnabled) return;
        _sceneMutated = true;
        ScheduleSnapshot();
    }

    // ==================== SNAPSHOT & PROCESSING ====================

    /// <summary>
    /// Concurrency-safe snapshot+process.
    /// Flow: timer callback → RhinoApp.InvokeOnUiThread captures SelectionSnapshot →
    /// semantic update, classification and area calculation off the UI thread.
    /// Interlocked gate prevents overlapping snapshots when user clicks rapidly.
    /// </summary>
    private async Task TakeSnapshotAndProcessSafe()
    {
        if (!_isEnabled) return;
        // Only one snapshot runs at a time. A caller that loses the 0→1 exchange reschedules
        // instead of waiting, so the latest state is still captured once the running pass releases
        // the flag in the finally block.
        if (Interlocked.CompareExchange(ref _processingInFlight, 1, 0) != 0)
        {
            // A snapshot is already in-flight. Reschedule (debouncer handles timing).
            ScheduleSnapshot();
            return;
        }

        // The dirty flag is read and cleared before any await. A mutation that lands while this
        // snapshot runs sets it again and is reported by the next snapshot, not lost. If this pass
        // bails out on timeout or cancellation, its scene:changed is dropped.
        var wasSceneMutated = _sceneMutated;
        _sceneMutated = false;
        try
        {
            var tcs = new TaskCompletionSource<SelectionSnapshot>();

            // Capture selection state on Rhino's main UI thread.
            Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                try
                {
                    tcs.TrySetResult(CaptureSnapshot());
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError($"SelectionEventCoordinator: Snapshot error: {ex.Message}");
                    tcs.TrySetResult(SelectionSnapshot.Empty);
                }
            });

            // Timeout + cancellation: if coordinator shuts down mid-snapshot,
            // the await would hang forever. Cap at 10s (safe for large drawings on slow UI thread).
            var ct = _shutdownCts?.Token ?? CancellationToken.None;
            // Task.Delay throws when the token is already cancelled, and the outer catch logs that
            // case as a process error.
            var timeoutTask = Task.Delay(10000, ct);
            var completed = await Task.WhenAny(tcs.Task, timeoutTask);
            
            // Check if cancellation requested (coordinator disabled mid-operation)
            if (ct.IsCancellationRequested)
            {
                PanelLogger.LogInfo("SelectionEventCoordinator: Snapshot cancelled (coordinator shutting down)");
                return;
            }
            
            if (completed != tcs.Task)
            {
                PanelLogger.LogWarn("SelectionEventCoordinator: Snapshot timeout (10s) - UI thread blocked");
                return;
            }
            // This await cannot block here: WhenAny has already shown tcs.Task complete, and every
            // path in the UI callback sets a result, never an exception.
            var snapshot = await tcs.Task;

            // ---- Light semantic update ----
            SendSemanticUpdate(snapshot);

            if (wasSceneMutated)
            {
            // Scene was mutated (ADD/DELETE/REPLACE/DOC_OPEN) since the last snapshot
            _sendQueue.QueueEvent("scene:changed", new { changedAt = DateTime.Now });
            }

            // ---- CLASSIFY RAW OBJECTS (geometry-based, no I/O) ----
            // Started before the area calc so both can run concurrently via Task.WhenAll.
            var classifyTask = ClassifySnapshotAsync(snapshot);

            // ---- Classification and area calculation run concurrently ----
            if (snapshot.Count > 0 && (snapshot.Count > AreaCalculationConfig.MaxSelectionSize || (snapshot.GeometryData != null && snapshot.GeometryData.Count > 0)))
            {
                await Task.WhenAll(
                    classifyTask,
                    RunAreaCalculation(snapshot)
                );
            }
            // Selection without processable geometry: wait for classification, then send a zero/default area update.
            else if (snapshot.Count > 0)
            {
                var breakdown = new AreaBreakdown();
                if (snapshot.GeometryData != null && snapshot.GeometryData.Count == 0)
                {
                    PanelLogger.LogDebug($"SelectionEventCoordinator: {snapshot.Count} objects selected but 0 processable (likely annotations/hatches)");
                }
                await classifyTask;
                SendAreaUpdate(snapshot.Count, breakdown, snapshot.UnitSystem, snapshot.MetersPerUnit, snapshot.ObjectIds);
            }
            else
            {
                // An empty selection still sends a zero update, so the panel and the overlay clear
                // instead of keeping the previous totals.
                SendAreaUpdate(0, new AreaBreakdown(), snapshot.UnitSystem, snapshot.MetersPerUnit, new List<string>());
            }
        }
        catch (Exception ex)
        {
            PanelLogger.LogError($"SelectionEventCoordinator: Process error: {ex.Message}");
        }
        finally
        {
            Interlocked.Exchange(ref _processingInFlight, 0);
        }
    }

    /// <summary>
    /// Instantánea del estado de selección capturada en el UI thread de Rhino.
    /// Se pasa al hilo de fondo para procesar área + semántica sin bloquear la UI.
    /// </summary>
    private class SelectionSnapshot
    {
        public RhinoDoc? Doc { get; set; }
        public int Count { get; set; }
        public List<string> ObjectIds { get; set; } = new();
        public Dictionary<string, string> SemanticData { get; set; } = new();
        public Dictionary<string, object> GeometryClassification { get; set; } = new();
        public List<(GeometryBase Geometry, Guid ObjectId)>? GeometryData { get; set; }  // For area calc (HAS geometry)
        public List<(GeometryBase Geometry, Guid ObjectId, string ObjectType)>? RawObjectsForClassification { get; set; }  // For classification (BYPASSES UI thread)
        public UnitSystem UnitSystem { get; set; }
        public double MetersPerUnit { get; set; }
        public double Tolerance { get; set; }

        public static readonly SelectionSnapshot Empty = new()
        {
            Count = 0,
            ObjectIds = new(),
            SemanticData = new(),
            GeometryClassification = new(),
            GeometryData = null,
            RawObjectsForClassification = null,
            UnitSystem = UnitSystem.None,
            MetersPerUnit = 1.0,
            Tolerance = 0.001
        };
    }

    // ==================== CAPTURE & PROCESS ====================

    /// <summary>
    /// Captures a SelectionSnapshot on the UI thread.
    /// MUST run on UI thread.
    /// Queries Rhino document for currently selected objects with all their data.
    /// </summary>
    private SelectionSnapshot CaptureSnapshot()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
            return SelectionSnapshot.Empty;

        // Combine GetSelectedObjects with recently added ids: if the selection is
        // empty, fall back to recently-added objects that are selected.
        var selectedObjects = doc.Objects.GetSelectedObjects(false, false).ToList();
        var recentIds = _recentlyAddedIds.Keys.ToList();
        // The ids are drained on every capture, whether or not they were used. An id added before
        // this capture is never considered again by a later snapshot.
        _recentlyAddedIds.Clear();

        // If selection is empty but we just added objects, include them.
        if (selectedObjects.Count == 0 && recentIds.Count > 0)
        {
            foreach (var id in recentIds)
            {
                var recentObj = doc.Objects.FindId(id);
                if (recentObj != null && !recentObj.IsDeleted)
                {
                    if (recentObj.IsSelected(true) > 0 || recentObj.IsSelected(false) > 0)
                    {
                        selectedObjects.Add(recentObj);
                    }
                }
            }
        }

        // Small documents: scan the whole object table for selected objects
        // when neither the selection nor the recently added ids yielded anything.
        if (selectedObjects.Count == 0 && recentIds.Count == 0 && doc.Objects.Count <= 500)
        {
            foreach (var docObj in doc.Objects)
            {
                if (docObj != null)
                {
                    if (docObj.IsSelected(true) > 0 || docObj.IsSelected(false) > 0)
                    {
                        selectedObjects.Add(docObj);
                    }
                }
            }
        }

        // Hidden objects can still be reported as selected; drop them so the
        // panel never shows a selection the user can't see.
        selectedObjects = selectedObjects.Where(obj => obj != null && !obj.IsHidden).ToList();

        var count = selectedObjects.Count;

        var objectIds = new List<string>();
        var semanticData = new Dictionary<string, string>();
        var geometryClassification = new Dictionary<string, object>();

        if (count > 0)
        {
            var selectedObjectIds = selectedObjects.Select(obj => obj.Id).ToList();
            objectIds = selectedObjectIds.Select(g => g.ToString()).ToList();

            // Batch-read all semantic keys — runs on the UI thread
            // because RhinoObject property access is NOT thread-safe.
            try
            {
                semanticData = SemanticKeyManagementService.Instance.GetAllKeys(selectedObjectIds, doc) ?? new Dictionary<string, string>();
            }
            catch (Exception ex)
            {
                PanelLogger.LogWarn($"SelectionEventCoordinator: GetAllKeys failed: {ex.Message}");
            }
        }

        // ---- COLLECT RAW DATA for background processing ----
        // GeometryData: requires Rhino.Geometry reads → MUST stay on UI thread
        List<(GeometryBase Geometry, Guid ObjectId)>? geometryData = null;
        var unitSystem = doc.ModelUnitSystem;
        var metersPerUnit = RhinoMath.UnitScale(unitSystem, UnitSystem.Meters);
        var tolerance = doc.ModelAbsoluteTolerance;

        // Always compute area for selected drawing objects, regardless of semantic keys.
        if (count > 0 && count <= AreaCalculationConfig.MaxSelectionSize)
            {
                var filteredCount = 0;
                var tooSmallCount = 0;
                var annotationCount = 0;

                geometryData = selectedObjects
                    .Where(obj =>
                    {
                        var geom = obj.Geometry;
                        if (geom == null || !geom.IsValid) return false;
                        switch (geom)
                        {
                            case Point:
                            case TextEntity:
                            case TextDot:
                            case Dimension:
                            case Hatch:
                            case AnnotationBase:
                                // This counter and tooSmallCount are only used for the diagnostic
                                // log line below. Points, text, dimensions and hatches never
                                // contribute area.
                                annotationCount++;
                                return false;
                        }
                        var bb = geom.GetBoundingBox(accurate: false);
                        // Objects are skipped when their rough bounding-box diagonal is under
                        // MinObjectSize. The diagonal is measured in model units, not meters.
                        if (!bb.IsValid || bb.Diagonal.Length < AreaCalculationConfig.MinObjectSize)
                        {
                            tooSmallCount++;
                            return false;
                        }
                        filteredCount++;
                        return true;
                    })
                    .Select(obj =>
                    {
                        try
                        {
                            // Each object's geometry is duplicated so the background area pass
                            // owns an independent copy and can dispose it after use. The
                            // classification list below makes a second duplicate of its own,
                            // because each consumer disposes what it receives.
                            var dup = obj.Geometry.Duplicate();
                            return (dup != null && dup.IsValid)
                                ? (Geometry: dup, ObjectId: obj.Id)
                                : ((GeometryBase, Guid))default;
                        }
                        catch
                        {
                            return ((GeometryBase, Guid))default;
                        }
                    })
                    .Where(item => item.Item1 != null)
                    .ToList();

                // Diagnóstico de selección completa
                if (count > 100 && (annotationCount > 0 || tooSmallCount > 0))
                {
                    PanelLogger.LogInfo($"SelectionEventCoordinator: Filtered {count} objects → {geometryData.Count} processable ({annotationCount} annotations/hatches, {tooSmallCount} too small)");
                }
            }

            // Format area values to fixed decimal strings
            var formattedSemanticData = new Dictionary<string, string>();
            foreach (var kvp in semanticData)
            {
                var value = kvp.Value;
                // Only keys named "area" or ending in ":area" are reformatted. A value of
                // "12.3456" becomes "12.35". Values that don't parse with the invariant culture
                // pass through unchanged.
                if (kvp.Key.Equals("area", StringComparison.OrdinalIgnoreCase) || kvp.Key.EndsWith(":area", StringComparison.OrdinalIgnoreCase))
                {
                    if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var numArea))
                    {
                        value = Math.Round(numArea, 2).ToString("F2", CultureInfo.InvariantCulture);
                    }
                }
                formattedSemanticData[kvp.Key] = value;
            }

        // Raw objects for classification - extract data BEFORE async task
        // IMPORTANT: Duplicate geometry on UI thread to prevent access violation in background thread
        List<(GeometryBase Geometry, Guid ObjectId, string ObjectType)>? rawObjects = null;
        if (count > 0)
        {
            rawObjects = new List<(GeometryBase, Guid, string)>(count);
            
            foreach (var obj in selectedObjects)
            {
                try 
                {
                    // Objects that are deleted or have no geometry are left out here. Because of
                    // that, RawObjectsForClassification can hold fewer entries than Count.
                    if (obj.IsDeleted || obj.Geometry == null)
                    {
                        continue;
                    }

                    var geom = obj.Geometry.Duplicate();
                    if (geom == null) continue;
                    
                    rawObjects.Add((geom, obj.Id, obj.ObjectType.ToString()));
                }
                catch 
                {
                    // Skip objects that can't be processed
                }
            }
        }

        return new SelectionSnapshot
        {
            Doc = doc,
            Count = count,
            ObjectIds = objectIds,
            SemanticData = formattedSemanticData,
            GeometryClassification = geometryClassification,
            GeometryData = geometryData,
            RawObjectsForClassification = rawObjects,
            UnitSystem = unitSystem,
            MetersPerUnit = metersPerUnit,
            Tolerance = tolerance
        };
    }

    /// <summary>
    /// Sends the light semantic update to the UI (fast, no area calc).
    /// </summary>
    private void SendSemanticUpdate(SelectionSnapshot snapshot)
    {
        // Heuristic: If we are receiving semantic updates, we must be ready.
        if (!_stateManager.IsWebViewReady)
        {
            // The semantic update doubles as a readiness probe. Once the bridge reports ready, the
            // state manager is marked ready and later schedules use the 30ms debounce instead of
            // the 500ms one.
            if (_bridge is RhinoBridge rb && rb.IsReady)
            {
                 _stateManager.MarkWebViewReady();
            }
        }

        var semanticPayload = new
        {
            count = snapshot.Count,
            data = snapshot.SemanticData,
            ids = snapshot.ObjectIds,
            geometryClassification = snapshot.GeometryClassification
        };
        
        try
        {
            // Semantic data sent immediately (no debounce, already computed)
            _bridge.SendMessageAsync("selection:semantic:updated", semanticPayload);
        }
        catch (Exception ex)
        {
            PanelLogger.LogError($"SelectionEventCoordinator: Error sending semantic update: {ex.Message}");
        }
    }

    /// <summary>
    /// Async classification using pre-duplicated raw objects.
    /// Runs on thread pool — reads only from duplicated geometry (no UI thread locks).
    /// Sends follow-up semanticUpdate with classification once done.
    /// </summary>
    private async Task ClassifySnapshotAsync(SelectionSnapshot snapshot)
    {
        if (snapshot.RawObjectsForClassification == null || snapshot.RawObjectsForClassification.Count == 0)
            return;

        var rawObjects = snapshot.RawObjectsForClassification;
        
        // Classification reads from duplicated geometry (independent copy)
        // created on the UI thread in CaptureSnapshot().
        var geometryClassification = await Task.Run(() =>
        {
            var results = new ConcurrentDictionary<string, object>();
            var classifier = GeometryClassifierService.Instance;
            
            // Classification runs in parallel over the duplicated copies. Results are keyed by
            // object id in a concurrent dictionary because several workers write to it at once.
            Parallel.ForEach(rawObjects, item =>
            {
                try
                {
                    var classification = classifier.ClassifyGeometry(item.Geometry, item.ObjectId, item.ObjectType);
                    results[item.ObjectId.ToString()] = new
                    {
                        objectType = classification.ObjectTypeName,
                        isClosed = classification.IsClosed,
                        isPlanar = classification.IsPlanar,
                        semanticCategory = classification.SemanticCategory
                    };
                }
                catch
                {
                    // Skip unclassifiable objects silently
                }
                finally
                {
                    // Dispose duplicated geometry to free memory
                    try { item.Geometry?.Dispose(); } catch { }
                }
            });
            
            return results;
        });

        // With no classifications, no follow-up is sent, and the UI keeps the payload from
        // SendSemanticUpdate, which has an empty classification map.
        if (geometryClassification.Count == 0)
            return;

        // Send classification as a follow-up update
        var classificationPayload = new
        {
            count = snapshot.Count,
            data = snapshot.SemanticData,
            ids = snapshot.ObjectIds,
            geometryClassification = geometryClassification
        };

        try
        {
            _bridge.SendMessageAsync("selection:semantic:updated", classificationPayload);
        }
        catch (Exception ex)
        {
            PanelLogger.LogError($"SelectionEventCoordinator: Error sending classified semantic update: {ex.Message}");
        }
    }

    /// <summary>
    /// Sends the area update to the UI. Runs AFTER background area calc.
    /// </summary>
    /// <param name="count">Number of selected objects</param>
    /// <param name="breakdown">Calculated area breakdown</param>
    /// <param name="unitSystem">Model unit system from snapshot</param>
    /// <param name="metersPerUnit">Conversion factor from snapshot</param>
    /// <param name="objectIds">Object IDs of selected objects (for frontend correlation)</param>
    private void SendAreaUpdate(int count, AreaBreakdown breakdown, UnitSystem unitSystem, double metersPerUnit, List<string> objectIds)
    {
        // When AreaHandler has no instance, the overlay is not updated either, because both
        // updates are skipped together.
        if (AreaHandler.Instance == null)
        {
            PanelLogger.LogWarn("SelectionEventCoordinator: AreaHandler.Instance is null");
            return;
        }

        // Update SC panel (SelectionCoordinatorPage)
        AreaHandler.Instance.SendAreaCalculationUpdate(
            count: count,
            breakdown: breakdown,
            documentUnitSystem: unitSystem,
            metersPerUnit: metersPerUnit,
            objectIds: objectIds
        );

        // Also update the overlay display
        _areaOverlayService?.UpdateAreaDisplay(breakdown, count, unitSystem, metersPerUnit);
    }

    /// <summary>
    /// Runs area calculation in the background (ThreadPool) on the geometry duplicated in the snapshot.
    /// Cancels previous calculation before starting new one.
    /// </summary>
    private async Task RunAreaCalculation(SelectionSnapshot snapshot)
    {
        CancellationTokenSource? oldCts;
        // The new token source is swapped in under the lock. Any earlier calculation is cancelled
        // outside the lock and stops at its next per-object check.
        lock (_areaLock)
        {
            oldCts = _areaCts;
            _areaCts = new CancellationTokenSource();
        }
        
        // Cancel and dispose old calculation if exists
        if (oldCts != null)
        {
            oldCts.Cancel();
            oldCts.Dispose();
        }
        // Reading _areaCts again outside the lock can race with Disable setting it to null.
        var ct = _areaCts.Token;

        // We already have the duplicated geometry and ObjectIds in the snapshot
        // This is safe to read from the background thread because we duplicated them on the UI thread
        var geometryData = snapshot.GeometryData ?? new List<(GeometryBase Geometry, Guid ObjectId)>();
        var count = snapshot.Count;

        // Check selection size limit
        if (count > AreaCalculationConfig.MaxSelectionSize)
        {
            // Cleanup geometry on size limit exceeded
            foreach (var item in geometryData)
            {
                item.Geometry.Dispose();
            }
            
            var errorBreakdown = new AreaBreakdown
            {
                ErrorMessage = $"Selection too large ({count} objects). Limit: {AreaCalculationConfig.MaxSelectionSize}. Area calculation skipped."
            };
            
            PanelLogger.LogWarn($"SelectionEventCoordinator: Selection size {count} exceeds limit {AreaCalculationConfig.MaxSelectionSize}, skipping area calculation");
            
            // Send error to UI
            SendAreaUpdate(count, errorBreakdown, snapshot.UnitSystem, snapshot.MetersPerUnit, snapshot.ObjectIds);
            return;
        }

        // Check warning threshold
        if (count > AreaCalculationConfig.WarningSelectionSize && geometryData.Count > 200)
        {
            PanelLogger.LogInfo($"SelectionEventCoordinator: Large selection detected ({count} objects, {geometryData.Count} processable). Area calculation may take longer.");
        }

        // Create cache key from ObjectIds
        var cacheKey = CreateCacheKey(geometryData.Select(g => g.ObjectId).ToList());

        // Check selection cache first
        var cachedBreakdown = SelectionAreaService.Instance?.GetCachedBreakdown(cacheKey);
        if (cachedBreakdown != null)
        {
            // Cleanup geometry when returning cached result
            foreach (var item in geometryData)
            {
                item.Geometry.Dispose();
            }
            
            SendAreaUpdate(count, cachedBreakdown, snapshot.UnitSystem, snapshot.MetersPerUnit, snapshot.ObjectIds);
            return;
        }

        // Ensure the OptiX scene is uploaded on the UI thread, waiting at most 1s
        // before continuing with the calculation in the background.
        var optiXTcs = new TaskCompletionSource<bool>();
        Rhino.RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                AreaCalculator.EnsureOptiXSceneUploaded(snapshot.Doc);
                optiXTcs.TrySetResult(true);
            }
            catch (Exception ex)
            {
                PanelLogger.LogWarn($"SelectionEventCoordinator: EnsureOptiXSceneUploaded error: {ex.Message}");
                optiXTcs.TrySetResult(false);
            }
        });
        await Task.WhenAny(optiXTcs.Task, Task.Delay(1000)); // 1s timeout, non-blocking

        // Process the duplicated geometry on a background thread
        var backgroundTask = Task.Run(() =>
        {
            try
            {
                // Check cancellation before starting
                if (ct.IsCancellationRequested) return;

                int maxLevels = 0;
            var accumulatedBreakdown = new AreaBreakdown();
            var geometryTypes = new HashSet<AreaGeometryType>();
            var processedCount = 0;
            var batchSize = AreaCalculationConfig.BatchSize;
            var isLargeSelection = geometryData.Count > 100;

            foreach (var item in geometryData)
            {
                // Check cancellation token before each object
                if (ct.IsCancellationRequested)
                {
                    // On cancellation, every item is disposed, including ones already disposed in
                    // earlier iterations. Each Dispose is wrapped in try/catch for that reason.
                    foreach (var (geom, _) in geometryData)
                    {
                        try { geom?.Dispose(); }
                        catch { /* ignored */ }
                    }
                    return;
                }

                try
                {
                    if (item.Geometry == null || !item.Geometry.IsValid)
                    {
                        PanelLogger.LogWarn($"SelectionEventCoordinator: Skipping invalid geometry for {item.ObjectId}");
                        continue;
                    }

                    // PER-OBJECT CACHE: Check persistent cache before computing
                    AreaBreakdown? result = null;
                    
                    if (AreaCalculationConfig.EnablePerObjectCache)
                    {
                        result = AreaCacheService.Instance.GetValidEntry(item.ObjectId, item.Geometry);
                    }
                    
                    if (result == null)
                    {
                        // Cache miss — compute the area.
                        result = AreaCalculator.ComputeContextAwareArea(
                            item.Geometry,
                            doc: null,
                            objectId: item.ObjectId,
                            tolerance: snapshot.Tolerance,
                            contextFeatures: null);

                        // A near-zero classified split falls back to the plain scalar area divided
                        // into equal thirds. For example, 90 becomes 30 floor, 30 facade and 30
                        // roof. That fallback result is also cached.
                        if (result.FloorArea + result.FacadeArea + result.RoofArea <= 0.0001)
                        {
                            // Empty result — fall back to the scalar area split evenly.
                            var scalarArea = AreaCalculator.ComputeArea(item.Geometry);
                            if (scalarArea.HasValue && scalarArea.Value > 0)
                            {
                                result.FloorArea = scalarArea.Value / 3.0;
                                result.FacadeArea = scalarArea.Value / 3.0;
                                result.RoofArea = scalarArea.Value / 3.0;
                            }
                        }
                        
                        // Save to cache
                        if (AreaCalculationConfig.EnablePerObjectCache)
                        {
                            AreaCacheService.Instance.AddOrUpdate(item.ObjectId, item.Geometry, result);
                        }
                    }
                    
                    // Combine results
                    accumulatedBreakdown.FloorArea += result.FloorArea;
                    accumulatedBreakdown.FacadeArea += result.FacadeArea;
                    accumulatedBreakdown.RoofArea += result.RoofArea;
                    accumulatedBreakdown.Perimeter += result.Perimeter;
                    
                    // Volume sums up
                    accumulatedBreakdown.Volume += result.Volume;

                    // LevelCount is the maximum across objects, not a sum. Volume and the areas
                    // are summed.
                    if (result.LevelCount > maxLevels) maxLevels = result.LevelCount;
                    if (result.GeometryType != AreaGeometryType.Unknown)
                    {
                        geometryTypes.Add(result.GeometryType);
                    }
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError($"SelectionEventCoordinator: Area calc error for {item.ObjectId}: {ex.Message}");
                }
                finally
                {
                    // DISPOSE: Explicitly release duplicated geometry to prevent memory leaks
                    try
                    {
                        item.Geometry?.Dispose();
                    }
                    catch { /* Best-effort disposal */ }
                }

                // Progressive updates for large selections (every N objects)
                processedCount++;
                // Progress updates are sent only for more than 100 processable objects, once every
                // BatchSize items. Skipped invalid items still count toward processedCount.
                if (isLargeSelection && processedCount % batchSize == 0)
                {
                    // Send intermediate update with accumulated results
                    var intermediateBreakdown = new AreaBreakdown
                    {
                        FloorArea = accumulatedBreakdown.FloorArea,
                        FacadeArea = accumulatedBreakdown.FacadeArea,
                        RoofArea = accumulatedBreakdown.RoofArea,
                        Perimeter = accumulatedBreakdown.Perimeter,
                        Volume = accumulatedBreakdown.Volume,
                        LevelCount = maxLevels > 0 ? maxLevels : 1,
                        GeometryType = geometryTypes.Count > 1 ? AreaGeometryType.Mixed :
                                       geometryTypes.Count == 1 ? geometryTypes.First() : AreaGeometryType.Unknown
                    };
                    
                    SendAreaUpdate(count, intermediateBreakdown, snapshot.UnitSystem, snapshot.MetersPerUnit, snapshot.ObjectIds);
                    PanelLogger.LogDebug($"SelectionEventCoordinator: Progressive update ({processedCount}/{geometryData.Count} objects)");
                }
            }

            // Check cancellation before sending final result
            if (ct.IsCancellationRequested) return;

            accumulatedBreakdown.LevelCount = maxLevels > 0 ? maxLevels : 1;
            // Mixed is reported when more than one non-None geometry type was seen. None is
            // reported when no type was seen.
            accumulatedBreakdown.GeometryType = geometryTypes.Count > 1 ? AreaGeometryType.Mixed :
                                                geometryTypes.Count == 1 ? geometryTypes.First() : AreaGeometryType.Unknown;

            // Store in selection cache before dispatching
            SelectionAreaService.Instance?.SetCachedBreakdown(cacheKey, accumulatedBreakdown);

            SendAreaUpdate(count, accumulatedBreakdown, snapshot.UnitSystem, snapshot.MetersPerUnit, snapshot.ObjectIds);
        }
        catch (OperationCanceledException)
        {
            // Cancelled — don't send stale results
        }
        catch (Exception ex)
        {
            PanelLogger.LogError($"SelectionEventCoordinator: Area background error: {ex.Message}");
        }
        }, ct);
        
        await backgroundTask;
    }

    /// <summary>
    /// Creates an order-independent cache key from the ObjectIds.
    /// </summary>
    private static long CreateCacheKey(List<Guid>? ids)
    {
        // An empty id list maps to key 0.
        if (ids == null || ids.Count == 0)
            return 0;
        
        long key = 0;
        foreach (var id in ids)
        {
            var bytes = id.ToByteArray();
            // XOR-folding both 8-byte halves of each Guid makes the key independent of order. For
            // example, {A,B} and {B,A} give the same key. An id listed twice cancels itself out.
            key ^= BitConverter.ToInt64(bytes, 0);
            key ^= BitConverter.ToInt64(bytes, 8);
        }
        return key;
    }

    // ==================== SCENE INDEX WRAPPERS ====================

    /// <summary>
    /// Calls SceneIndexService.RemoveRecordDeferred in its own non-inlined method frame.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SceneIndex_RemoveDeferred(Guid objectId)
    {
        SceneIndexService.Instance.RemoveRecordDeferred(objectId);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SceneIndex_AddOrUpdateDeferred(RhinoObject obj, RhinoDoc doc)
    {
        SceneIndexService.Instance.AddOrUpdateRecordDeferred(obj, doc);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SceneIndex_Clear()
    {
        SceneIndexService.Instance.Clear();
    }
}
}
