/*
 * Keeps a web panel in step with the Rhino selection. Selection, deselection, attribute-change,
 * delete and replace events are debounced into one read of the selected objects. That read runs on
 * the UI thread and gathers semantic keys and geometry classification, then sends them over the
 * bridge as "selection:semantic:updated". Init must supply the bridge and state manager before any
 * send can succeed, and Enable subscribes only when no selection coordinator is registered.
 * Non-empty results are sent right away through the thread pool, while empty ones wait in a
 * pending slot flushed by a short timer. ApplySemanticDataToSelection works the other way, writing
 * namespaced user strings from the panel onto the selected objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Normero.Core.Infrastructure.Services;
using Normero.Core.Domain.Services;
using Normero.Features.Semantic.Services;

namespace Normero.Features.Semantic.Services
{
    /// <summary>
    /// Process-wide singleton reached through Instance. Its state is shared by Rhino event
    /// handlers, timer callbacks and thread-pool work, so each mutable group of fields has its own
    /// lock object.
    /// </summary>
    public class SelectionKeySyncService
    {
        /// <summary>
        /// Created lazily by Instance and never reset, so Disable followed by Enable reuses the
        /// same object and its Init dependencies.
        /// </summary>
        private static SelectionKeySyncService? _instance;
        private static readonly object _lock = new object();
        /// <summary>
        /// Written only under _enableLock but read without a lock by handlers and the read path.
        /// Once Disable clears it, late timer callbacks return early.
        /// </summary>
        private bool _isEnabled = false;
        /// <summary>
        /// One-shot timer that is recreated on every triggering event, so only the last event in a
        /// burst causes a read.
        /// </summary>
        private System.Threading.Timer? _debounceTimer;
        /// <summary>
        /// Debounce window in milliseconds. Example: events at 0, 5 and 10 ms cause a single read
        /// at about 25 ms, 15 ms after the last event.
        /// </summary>
        private const int DEBOUNCE_MS = 15;

        // Dependency injection: IBridge and IPanelStateManager instead of MainWindow
        private Normero.Core.Domain.Interfaces.IBridge? _bridge;
        /// <summary>
        /// Both dependencies stay null until Init runs. SendSemanticDataUpdate and the execute path
        /// log and return while either one is missing.
        /// </summary>
        private Normero.Core.Domain.Interfaces.IPanelStateManager? _stateManager;
        /// <summary>
        /// Fires ExecutePendingSemanticUpdate for an empty selection. It is replaced or cancelled
        /// by any later send, and _semanticUpdateLock guards it.
        /// </summary>
        private System.Threading.Timer? _semanticUpdateTimer;
        /// <summary>
        /// Holds the latest empty-selection payload until the coalescing timer fires. A newer send
        /// overwrites it or clears it, so only the last empty payload is delivered.
        /// </summary>
        private (int count, System.Collections.Generic.Dictionary<string, string> semanticData, System.Collections.Generic.List<string> objectIds, System.Collections.Generic.Dictionary<string, object> geometryInfo)? _pendingSemanticUpdate;
        /// <summary>
        /// Normal delay before an empty selection is sent, used when another update went out within
        /// the last MAX_COALESCING_DELAY_MS.
        /// </summary>
        private const int COALESCING_DELAY_MS = 20;
        /// <summary>
        /// Threshold, not a delay. When more time than this has passed since the last update, an
        /// empty selection waits only 5 ms.
        /// </summary>
        private const int MAX_COALESCING_DELAY_MS = 100;
        /// <summary>
        /// Serializes Enable and Disable so event subscriptions are never added or removed twice.
        /// </summary>
        private readonly object _enableLock = new object();
        /// <summary>
        /// Guards _debounceTimer between event handlers, which can run on different threads, and
        /// Disable.
        /// </summary>
        private readonly object _timerLock = new object();
        /// <summary>
        /// Serializes Init so the bridge and state manager are replaced together by one caller at a
        /// time.
        /// </summary>
        private readonly object _initLock = new object();
        /// <summary>
        /// Guards _semanticUpdateTimer, _pendingSemanticUpdate and _lastSemanticUpdateTime as one
        /// unit.
        /// </summary>
        private readonly object _semanticUpdateLock = new object();
        /// <summary>
        /// MinValue makes the first empty-selection send use the short 5 ms delay, because the
        /// elapsed time is always above the threshold.
        /// </summary>
        private DateTime _lastSemanticUpdateTime = DateTime.MinValue;
        /// <summary>
        /// Set to 1 and cleared to 0 only through Interlocked calls, so at most one read is in
        /// progress at a time.
        /// </summary>
        private int _readInFlight = 0; // Guard against concurrent ReadAndSendSemanticData async calls

        /// <summary>
        /// Double-checked lazy creation: the outer null test avoids taking the lock once the
        /// instance exists.
        /// </summary>
        public static SelectionKeySyncService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        // Second test inside the lock stops two threads that both passed the outer
                        // test from creating separate instances.
                        if (_instance == null)
                        {
                            _instance = new SelectionKeySyncService();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Private constructor, so Instance is the only way to obtain the service.
        /// </summary>
        private SelectionKeySyncService() { }

        /// <summary>
        /// Initializes the service with the bridge and state manager dependencies.
        /// </summary>
        public void Init(Normero.Core.Domain.Interfaces.IBridge bridge, Normero.Core.Domain.Interfaces.IPanelStateManager stateManager)
        {
            // Can be called again to swap in new dependencies.
            lock (_initLock)
            {
                // A null bridge throws before anything is assigned. A null state manager throws
                // after _bridge has already been replaced.
                _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
                _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
                PanelLogger.LogInfo("SelectionKeySyncService: Init(bridge, stateManager) completed");
            }
        }

        /// <summary>
        /// Enables selection change listening when button is on
        /// </summary>
        public void Enable()
        {
            // ARCHITECTURE GUARD: when SelectionEventCoordinator is active it owns all
            // selection event subscriptions — legacy RhinoDoc handlers must not run.
            if (ServiceLocator.SelectionCoordinator is not null)
            {
                // The coordinator check happens before taking the lock, so a registered
                // coordinator makes Enable a no-op even when called repeatedly.
                PanelLogger.LogDebug("SelectionKeySyncService: [ENABLE] Skipped — SelectionEventCoordinator is active");
                return;
            }

            lock (_enableLock)
            {
                // Prevents duplicate handler registration, which would make each event trigger the
                // debounce twice.
                if (_isEnabled)
                {
                    PanelLogger.LogDebug("SelectionKeySyncService: Already enabled, skipping");
                    return;
                }

                try
                {
                    PanelLogger.LogInfo("SelectionKeySyncService: [ENABLE] Subscribing to selection change events (legacy path)");

                    // Subscribe to selection-related events, including DeselectObjects and
                    // DeselectAllObjects so that clears are observed.
                    RhinoDoc.SelectObjects += OnSelectionChanged;
                    // Selection and deselection share one handler because both only restart the
                    // debounce.
                    RhinoDoc.DeselectObjects += OnSelectionChanged;
                    // Clearing the whole selection raises this event rather than DeselectObjects,
                    // so without it the panel would not see a full clear.
                    RhinoDoc.DeselectAllObjects += OnDeselectAll;
                    RhinoDoc.ModifyObjectAttributes += OnObjectModified;
                    RhinoDoc.DeleteRhinoObject += OnObjectDeleted;
                    RhinoDoc.ReplaceRhinoObject += OnObjectReplaced;

                    // Set only after every subscription succeeded. An exception part way through
                    // leaves the flag false.
                    _isEnabled = true;
                    PanelLogger.LogInfo("SelectionKeySyncService: [ENABLE] Successfully subscribed");

                    // Read and update UI with current selection immediately on enable
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        // Reads the selection already present at enable time, so the panel is
                        // filled without waiting for the next event.
                        ReadAndSendSemanticData();
                    });
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError($"SelectionKeySyncService: [ENABLE] Error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Disables selection change listening when button is off.
        /// </summary>
        public void Disable()
        {
            // ARCHITECTURE GUARD: see Enable() — nothing to unsubscribe when coordinator owns selection.
            if (ServiceLocator.SelectionCoordinator is not null)
            {
                PanelLogger.LogDebug("SelectionKeySyncService: [DISABLE] Skipped — SelectionEventCoordinator is active");
                return;
            }

            lock (_enableLock)
            {
                // Mirrors the Enable guard so handlers are not removed when they were never added.
                if (!_isEnabled)
                {
                    PanelLogger.LogDebug("SelectionKeySyncService: Already disabled, skipping");
                    return;
                }

                try
                {
                    PanelLogger.LogInfo("SelectionKeySyncService: [DISABLE] Unsubscribing");

                    // Unsubscribe from events
                    RhinoDoc.SelectObjects -= OnSelectionChanged;
                    RhinoDoc.DeselectObjects -= OnSelectionChanged;
                    RhinoDoc.DeselectAllObjects -= OnDeselectAll;
                    RhinoDoc.ModifyObjectAttributes -= OnObjectModified;
                    RhinoDoc.DeleteRhinoObject -= OnObjectDeleted;
                    RhinoDoc.ReplaceRhinoObject -= OnObjectReplaced;

                    // Clean up debounce timers if present
                    lock (_timerLock)
                    {
                        // Cancels any pending debounced read. A callback that has already started
                        // still checks _isEnabled at the start of the read.
                        _debounceTimer?.Dispose();
                        _debounceTimer = null;
                    }

                    lock (_semanticUpdateLock)
                    {
                        _semanticUpdateTimer?.Dispose();
                        _semanticUpdateTimer = null;
                        // Drops a queued empty-selection payload so nothing is sent after
                        // disabling.
                        _pendingSemanticUpdate = null;
                    }

                    _isEnabled = false;
                    PanelLogger.LogInfo("SelectionKeySyncService: [DISABLE] Successfully unsubscribed");
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError($"SelectionKeySyncService: [DISABLE] Error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Called when Rhino selection changes.
        /// This is the trigger to update Area and other values.
        /// </summary>
        private void OnSelectionChanged(object? sender, RhinoObjectSelectionEventArgs e)
        {
            // The event args are treated as possibly null, and Selected falls back to false for
            // the log.
            PanelLogger.LogInfo($"SelectionKeySyncService: [EVENT] OnSelectionChanged fired - Selected={e?.Selected ?? false}");
            // Both selecting and deselecting only restart the debounce. The read works out the
            // final selection itself.
            TriggerDebouncedCalculation();
        }

        private void OnDeselectAll(object? sender, RhinoDeselectAllObjectsEventArgs e)
        {
            PanelLogger.LogInfo("SelectionKeySyncService: [EVENT] OnDeselectAll fired");
            TriggerDebouncedCalculation();
        }

        private void OnObjectModified(object? sender, RhinoModifyObjectAttributesEventArgs e)
        {
            // Recalculate if modified object is selected
            if (e?.RhinoObject == null || !_isEnabled) return;

            // A positive result means the whole object is selected. Unselected objects do not
            // change the panel, so they are skipped.
            bool isSelected = e.RhinoObject.IsSelected(false) > 0;

            if (isSelected)
            {
                TriggerDebouncedCalculation();
            }
        }

        private void OnObjectDeleted(object? sender, RhinoObjectEventArgs e)
        {
            // No selection check here, because a deleted object's selection state cannot be relied
            // on. The next read simply no longer finds it.
            if (!_isEnabled) return;

            // The object is already deleted, so we just trigger a recalculation
            TriggerDebouncedCalculation();
        }

        private void OnObjectReplaced(object? sender, RhinoReplaceObjectEventArgs e)
        {
            // If replaced object was selected, recalculate
            if (e?.NewRhinoObject == null || !_isEnabled) return;

            bool isNewSelected = e.NewRhinoObject.IsSelected(false) > 0;
            // The lifted comparison yields false when OldRhinoObject is null, so a missing old
            // object counts as not selected.
            bool isOldSelected = e.OldRhinoObject?.IsSelected(false) > 0;

            // Either side being selected is enough, because the replacement can change the
            // geometry or attributes of something shown in the panel.
            if (isNewSelected || isOldSelected)
            {
                TriggerDebouncedCalculation();
            }
        }

        /// <summary>
        /// Schedules data send with debounce so multiple events
        /// do not generate multiple messages
        /// </summary>
        private void TriggerDebouncedCalculation()
        {
            // Stops timers from being created after Disable has cleared the flag.
            if (!_isEnabled) return;

            try
            {
                // Lock protects access to _debounceTimer to prevent race conditions
                lock (_timerLock)
                {
                    // Dispose previous timer
                    _debounceTimer?.Dispose();

                    // Create new timer - called after DEBOUNCE_MS ms
                    _debounceTimer = new System.Threading.Timer(_ =>
                    {
                        try
                        {
                            // Runs on a thread-pool thread. The read moves its own document access
                            // onto the UI thread.
                            ReadAndSendSemanticData();
                        }
                        catch (Exception ex)
                        {
                            PanelLogger.LogError($"SelectionKeySyncService: Timer callback error: {ex.Message}");
                        }
                    }, null, DEBOUNCE_MS, System.Threading.Timeout.Infinite);
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SelectionKeySyncService: TriggerDebouncedCalculation error: {ex.Message}");
            }
        }

        /// <summary>
        /// Public helper to force a semantic data read/send.
        /// Executes on Rhino UI thread and uses same path as selection events.
        /// </summary>
        public void RequestSemanticUpdate()
        {
            // Ignored while disabled, like the event path.
            if (!_isEnabled) return;

            try
            {
                // Run on Rhino UI thread and call existing read/send routine
                RhinoApp.InvokeOnUiThread(() =>
                {
                    // Goes through the same in-flight guard as event-driven reads, so it is
                    // dropped if a read is already running.
                    ReadAndSendSemanticData();
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SelectionKeySyncService: RequestSemanticUpdate error: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads semantic data from selected objects, summarizes semantic keys and sends to UI.
        /// Runs asynchronously to avoid blocking the caller thread.
        /// </summary>
        private void ReadAndSendSemanticData()
        {
            // Fire-and-forget. The OnlyOnFaulted continuation only logs, so an exception from the
            // async read is not left unobserved.
            ReadAndSendSemanticDataAsync().ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    // Prefers the inner exception message because faulted tasks wrap failures in
                    // an AggregateException.
                    PanelLogger.LogError($"SelectionKeySyncService: ReadAndSendSemanticData async error: {t.Exception?.InnerException?.Message ?? t.Exception?.Message}");
                }
            }, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        }

        private async System.Threading.Tasks.Task ReadAndSendSemanticDataAsync()
        {
            if (!_isEnabled) return;

            // Guard against concurrent async operations — skip if one is already in flight.
            if (System.Threading.Interlocked.CompareExchange(ref _readInFlight, 1, 0) != 0)
            {
                PanelLogger.LogInfo("SelectionKeySyncService: [READ] Skipping concurrent request (already in flight)");
                return;
            }

            try
            {
                // IMPORTANT: Access to RhinoDoc.SelectedObjects MUST be on UI thread
                var tcs = new System.Threading.Tasks.TaskCompletionSource<(int count, Dictionary<string, string> semanticData, List<string> objectIds, Dictionary<string, object> geometryInfo)>();

                RhinoApp.InvokeOnUiThread(() =>
                {
                    try
                    {
                        var doc = RhinoDoc.ActiveDoc;
                        if (doc == null)
                        {
                            // With no active document the result is an empty selection, which is
                            // still sent and clears the panel.
                            tcs.TrySetResult((0, new Dictionary<string, string>(), new List<string>(), new Dictionary<string, object>()));
                            return;
                        }

                        // The two false arguments leave lights and grips out of the selection.
                        var selectedObjects = doc.Objects.GetSelectedObjects(false, false).ToList();

                        PanelLogger.LogInfo($"SelectionKeySyncService: [READ] GetSelectedObjects returned {selectedObjects.Count} objects");
                        // Used only when the normal query finds nothing. IsSelected(true) also
                        // counts objects where only sub-objects are selected.
                        if (selectedObjects.Count == 0)
                        {
                            // Fallback: scan the document for selected objects, including sub-object selections
                            foreach (var obj in doc.Objects)
                            {
                                if (obj != null)
                                {
                                    if (obj.IsSelected(true) > 0 || obj.IsSelected(false) > 0)
                                    {
                                        selectedObjects.Add(obj);
                                    }
                                }
                            }
                        }

                        // Hidden objects are removed after both queries, so count reflects only
                        // visible selected objects.
                        selectedObjects = selectedObjects.Where(obj => obj != null && !obj.IsHidden).ToList();

                        var count = selectedObjects.Count;
                        var semanticData = new Dictionary<string, string>();
                        var objectIds = new List<string>();
                        var geometryInfo = new Dictionary<string, object>();

                        if (count > 0)
                        {
                            // Get all object IDs
                            var objIds = selectedObjects
                                .Select(obj => obj!.Id)
                                .ToList();

                            // Use SemanticKeyManagementService to get keys for all objects
                            semanticData = SemanticKeyManagementService.Instance.GetAllKeys(
                                objIds,
                                doc) ?? new Dictionary<string, string>();

                            // Collect object IDs for return
                            objectIds = objIds.Select(id => id.ToString()).ToList();

                            // GeometryClassifierService integration
                            try
                            {
                                var geoClassifier = GeometryClassifierService.Instance;

                                foreach (var obj in selectedObjects)
                                {
                                    try
                                    {
                                        // Skip deleted or null objects
                                        if (obj == null || obj.IsDeleted) continue;
                                        if (obj.Geometry == null) continue;

                                        // Call single-object classifier
                                        var classification = geoClassifier.Classify(obj, doc);

                                        // Store with Id.ToString() as key for JSON-safe serialization
                                        var objIdStr = classification.ObjectId.ToString();
                                        // This anonymous object is the per-object shape the panel
                                        // receives under geometryInfo.
                                        geometryInfo[objIdStr] = new
                                        {
                                            type = classification.ObjectTypeName,
                                            closed = classification.IsClosed,
                                            planar = classification.IsPlanar,
                                            semanticCategory = classification.SemanticCategory
                                        };
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure on one object skips only that object's entry.
                                        // The others are still classified.
                                        PanelLogger.LogDebug($"SelectionKeySyncService: Skipping geometry info for object: {ex.Message}");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                PanelLogger.LogWarn($"SelectionKeySyncService: Failed to collect geometry info: {ex.Message}");
                                // A failure outside the per-object loop discards any partial
                                // results, so the panel gets either the collected entries or none.
                                geometryInfo = new Dictionary<string, object>();
                            }
                        }

                        // TrySetResult is used because the timeout path may already have stopped
                        // waiting. A late result is then ignored.
                        tcs.TrySetResult((count, semanticData, objectIds, geometryInfo));
                    }
                    catch (Exception ex)
                    {
                        PanelLogger.LogError($"SelectionKeySyncService: [READ] Error on UI thread: {ex.Message}");
                        // An error while reading on the UI thread is reported as an empty
                        // selection, so the panel is cleared rather than left stale.
                        tcs.TrySetResult((0, new Dictionary<string, string>(), new List<string>(), new Dictionary<string, object>()));
                    }
                });

                // Wait for result with timeout
                if (await System.Threading.Tasks.Task.WhenAny(tcs.Task, System.Threading.Tasks.Task.Delay(2000)) != tcs.Task)
                {
                    PanelLogger.LogWarn("SelectionKeySyncService: [READ] Timeout waiting for UI thread");
                    return;
                }

                // Already complete at this point, so the await returns the tuple without waiting.
                var result = await tcs.Task;
                var (count, semanticData, objectIds, geometryInfo) = result;

                // Dispatch the panel send on the UI thread
                RhinoApp.InvokeOnUiThread(() =>
                {
                    // SendSemanticDataUpdate hands non-empty payloads on to the thread pool, so
                    // the UI thread is held only briefly.
                    SendUpdateToPanel(count, semanticData, objectIds, geometryInfo);
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SelectionKeySyncService: [READ] Error: {ex.Message}");
            }
            finally
            {
                // Runs on every exit path, including timeout and errors, so later reads are never
                // blocked for good.
                System.Threading.Interlocked.Exchange(ref _readInFlight, 0);
            }
        }

        /// <summary>
        /// Sends only semantic data update to panel
        /// </summary>
        private void SendUpdateToPanel(int count, Dictionary<string, string> semanticData, IEnumerable<string> objectIds, Dictionary<string, object> geometryInfo)
        {
            try
            {
                PanelLogger.LogInfo($"[PRESET/SELECTION] Selection changed → gathering data for {count} objects");
                // This wrapper adds logging and a catch around the public send entry point.
                SendSemanticDataUpdate(count, semanticData, objectIds, geometryInfo);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"[PRESET/SELECTION] SendUpdateToPanel error: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends semantic data synchronization event to panel.
        /// Non-empty selections are sent immediately; empty selections are coalesced
        /// with a short delay to reduce UI pressure.
        /// </summary>
        public void SendSemanticDataUpdate(int count, Dictionary<string, string> semanticData, IEnumerable<string>? objectIds = null, Dictionary<string, object>? geometryInfo = null)
        {
            try
            {
                // Copies the ids and geometry info up front so the queued or delayed send does not
                // share collections with the caller.
                var objectIdsList = objectIds?.ToList() ?? new List<string>();
                var geometryInfoCopy = geometryInfo != null ? new Dictionary<string, object>(geometryInfo) : new Dictionary<string, object>();

                // Nothing is queued before Init has run and the state manager is initialized. The
                // payload is dropped with an error log.
                if (_stateManager == null || !_stateManager.IsInitialized || _bridge == null)
                {
                    PanelLogger.LogError($"SelectionKeySyncService: [SEND] Cannot send - StateManager null={_stateManager == null}, IsInitialized={_stateManager?.IsInitialized ?? false}, Bridge null={_bridge == null} (count={count})");
                    return;
                }

                // Lock protects _pendingSemanticUpdate and _semanticUpdateTimer to prevent race conditions
                lock (_semanticUpdateLock)
                {
                    // ALWAYS dispose previous timer and get fresh state
                    _semanticUpdateTimer?.Dispose();
                    _semanticUpdateTimer = null;

                    // Example: after count=3 the panel updates at once. After count=0 it waits 5
                    // or 20 ms, and a non-empty send in that time replaces it.
                    if (count > 0)
                    {
                        // ALWAYS send immediately for non-empty selection
                        // NO COALESCING: Each selection change must update UI independently
                        PanelLogger.LogInfo($"SelectionKeySyncService: [SEND] Queueing immediate send for count={count}");

                        // Clear pending updates
                        _pendingSemanticUpdate = null;
                        _lastSemanticUpdateTime = DateTime.UtcNow;

                        // Schedule on ThreadPool ASAP (no delay)
                        var dataCopy = new Dictionary<string, string>(semanticData);

                        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                        {
                            ExecuteSendSemanticDataUpdate(count, dataCopy, objectIdsList, geometryInfoCopy);
                        });
                    }
                    else
                    {
                        // Store new update for coalescing
                        _pendingSemanticUpdate = (count, semanticData, objectIdsList, geometryInfoCopy);

                        // Assign timer immediately
                        {
                            // More than MAX_COALESCING_DELAY_MS since the last update: 5ms; otherwise COALESCING_DELAY_MS
                            int coalesceDelay = (DateTime.UtcNow - _lastSemanticUpdateTime).TotalMilliseconds > MAX_COALESCING_DELAY_MS
                                ? 5
                                : COALESCING_DELAY_MS;

                            // Each empty send replaces both the pending payload and this timer, so
                            // a run of empty sends delivers only the last one.
                            _semanticUpdateTimer = new System.Threading.Timer(_ =>
                            {
                                try
                                {
                                    ExecutePendingSemanticUpdate();
                                }
                                catch (Exception ex)
                                {
                                    PanelLogger.LogError($"SelectionKeySyncService: Coalescing timer error: {ex.Message}");
                                }
                            }, null, coalesceDelay, System.Threading.Timeout.Infinite);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SelectionKeySyncService: SendSemanticDataUpdate error: {ex.Message}");
            }
        }

        /// <summary>
        /// Executes coalesced semantic update when timer fires.
        /// </summary>
        private void ExecutePendingSemanticUpdate()
        {
            // Nullable tuple, so an empty slot is told apart from a payload with count 0.
            var pending = default((int count, Dictionary<string, string> semanticData, List<string> objectIds, Dictionary<string, object> geometryInfo)?);
            lock (_semanticUpdateLock)
            {
                // Takes and clears the pending payload under the lock, then sends outside it so
                // slow bridge work never holds the lock.
                pending = _pendingSemanticUpdate;
                _pendingSemanticUpdate = null;
                _semanticUpdateTimer = null;
                // Counts the flush as an update, so another empty selection within 100 ms uses the
                // longer 20 ms delay.
                _lastSemanticUpdateTime = DateTime.UtcNow;
            }

            // The slot can already be empty if a non-empty send cleared it just before this
            // callback took the lock.
            if (pending.HasValue)
            {
                ExecuteSendSemanticDataUpdate(pending.Value.count, pending.Value.semanticData, pending.Value.objectIds, pending.Value.geometryInfo);
            }
        }

        /// <summary>
        /// Executes the actual semantic data update send.
        /// Runs asynchronously.
        /// </summary>
        private void ExecuteSendSemanticDataUpdate(int count, Dictionary<string, string> semanticData, List<string> objectIds, Dictionary<string, object> geometryInfo)
        {
            // Same fire-and-forget and fault-logging pattern as ReadAndSendSemanticData.
            ExecuteSendSemanticDataUpdateAsync(count, semanticData, objectIds, geometryInfo).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    PanelLogger.LogError($"SelectionKeySyncService: ExecuteSendSemanticDataUpdate async error: {t.Exception?.InnerException?.Message ?? t.Exception?.Message}");
                }
            }, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        }

        private async System.Threading.Tasks.Task ExecuteSendSemanticDataUpdateAsync(int count, Dictionary<string, string> semanticData, List<string> objectIds, Dictionary<string, object> geometryInfo)
        {
            try
            {
                PanelLogger.LogInfo($"SelectionKeySyncService: [EXECUTE] ExecuteSendSemanticDataUpdate called - count={count}, semanticData.Count={semanticData?.Count ?? 0}");

                // Checked again because this can run on a thread-pool thread after Init swapped
                // dependencies.
                if (_bridge == null || _stateManager == null)
                {
                    PanelLogger.LogError("SelectionKeySyncService: [EXECUTE] Bridge or StateManager is null, cannot send");
                    return;
                }

                // Defensive self-heal: some call paths can mark bridge as ready without
                // explicitly updating stateManager. Sync before queueing to avoid
                // selection updates getting stuck in the queue.
                var stateManagerReady = _stateManager.IsWebViewReady;
                // Only the concrete RhinoBridge exposes IsReady. Other bridge types rely on the
                // state manager's flag alone.
                if (!stateManagerReady && _bridge is Normero.Core.Infrastructure.Bridge.RhinoBridge concreteBridgeForReadySync)
                {
                    stateManagerReady = concreteBridgeForReadySync.IsReady;
                    if (stateManagerReady)
                    {
                        // Copies the bridge's ready state into the state manager so later sends
                        // skip this check.
                        _stateManager.MarkWebViewReady();
                    }
                }

                // Check if webview is ready via StateManager
                if (!stateManagerReady)
                {
                    PanelLogger.LogWarn($"SelectionKeySyncService: [EXECUTE] WebView not ready, queuing update for count={count}");
                    // Copy data to avoid concurrent modification since it's captured by the closure
                    var dataCopy = new Dictionary<string, string>(semanticData ?? new Dictionary<string, string>());
                    // The queued action re-enters SendSemanticDataUpdate, so a replayed update
                    // passes through the immediate-or-coalesce logic again. updateType labels the
                    // entry with its count.
                    _stateManager.QueueUpdate(() => SendSemanticDataUpdate(count, dataCopy, objectIds), updateType: $"SemanticData-{count}");
                    return;
                }

                PanelLogger.LogInfo($"SelectionKeySyncService: [EXECUTE] Preparing to send - count={count}");

                // Sanitize data: round area values to 2 decimals to avoid 14-decimal precision flicker
                var sanitizedData = new Dictionary<string, string>();
                if (semanticData != null)
                {
                    foreach (var kvp in semanticData)
                    {
                        string key = kvp.Key;
                        string? val = kvp.Value;

                        // Intercept area and round to 2 decimals
                        if ((key.Equals("area", StringComparison.OrdinalIgnoreCase) || key.EndsWith(":area", StringComparison.OrdinalIgnoreCase))
                            && double.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double areaVal))
                        {
                            // Uses the invariant culture on both parse and format, so the decimal
                            // separator is always a dot whatever the user's locale.
                            val = Math.Round(areaVal, 2).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                        }
                        // Values that fail to parse, including null, are passed through unchanged.
                        sanitizedData[key] = val!;
                    }
                }

                // Payload of the "selection:semantic:updated" message. Field names here become the
                // JSON names the panel reads.
                var data = new
                {
                    count = count,
                    semanticData = sanitizedData,
                    objectIds = objectIds,
                    geometryInfo = geometryInfo
                };

                PanelLogger.LogInfo($"[PRESET/SELECTION] Sending selection:semantic:updated (count={count}, keys={sanitizedData.Count}, geometryInfo={geometryInfo.Count})");
                // Awaited so send failures land in the catch below instead of being lost.
                await _bridge.SendMessageAsync("selection:semantic:updated", data);
                PanelLogger.LogInfo($"[PRESET/SELECTION] selection:semantic:updated sent successfully (count={count})");

            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"[PRESET/SELECTION] ExecuteSendSemanticDataUpdate error: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies semantic data from the panel back onto the active Rhino selected objects.
        /// Filters only keys updated by the UI to prevent overwriting unrelated metadata.
        /// </summary>
        public void ApplySemanticDataToSelection(Dictionary<string, string> data)
        {
            // An empty dictionary would change nothing, so it returns before touching the
            // document.
            if (data == null || data.Count == 0)
            {
                PanelLogger.LogWarn("SelectionKeySyncService: [APPLY] No data provided");
                return;
            }
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    PanelLogger.LogWarn("SelectionKeySyncService: [APPLY] No active document");
                    return;
                }

                // Uses the same visibility filter as the read path, but without the sub-object
                // fallback scan.
                var selectedObjects = doc.Objects.GetSelectedObjects(false, false)
                    .Where(obj => obj != null && !obj.IsHidden)
                    .ToList();

                foreach (var obj in selectedObjects)
                {
                    if (obj != null && obj.Attributes != null)
                    {
                        try
                        {
                            // Edits a duplicate, so the object's attributes change only through
                            // ModifyAttributes below.
                            var attributes = obj.Attributes.Duplicate();
                            bool modified = false;

                            foreach (var kvp in data)
                            {
                                // Only update keys that match our semantic namespace
                                // This prevents overwriting existing unrelated custom attributes
                                if (kvp.Key.StartsWith("mirono:", StringComparison.OrdinalIgnoreCase) ||
                                    kvp.Key.StartsWith("normero:", StringComparison.OrdinalIgnoreCase))
                                {
                                    // An empty value is a deletion request, and it counts as a
                                    // change only when the key actually exists.
                                    if (string.IsNullOrEmpty(kvp.Value))
                                    {
                                        // Remove the key if the UI sent an empty value (deletion/clear)
                                        if (attributes.GetUserString(kvp.Key) != null)
                                        {
                                            // Setting a null value on a user string removes the
                                            // key.
                                            attributes.SetUserString(kvp.Key, null);
                                            modified = true;
                                        }
                                    }
                                    else
                                    {
                                        // Any non-empty value marks the object modified, even if
                                        // it equals the stored value.
                                        attributes.SetUserString(kvp.Key, kvp.Value);
                                        modified = true;
                                    }
                                }
                            }

                            if (modified)
                            {
                                // Committing raises ModifyObjectAttributes. While enabled,
                                // OnObjectModified then restarts the debounce and the panel
                                // receives the written values back.
                                doc.Objects.ModifyAttributes(obj.Id, attributes, true);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one object is logged, and the remaining objects are
                            // still updated.
                            PanelLogger.LogError($"SelectionKeySyncService: [APPLY] Error for object {obj.Id}: {ex.Message}");
                        }
                    }
                }

                // Redraws once after all objects, not once per object.
                doc.Views.Redraw();
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SelectionKeySyncService: [APPLY] Error: {ex.Message}");
            }
        }
    }
}
