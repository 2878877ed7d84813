/*
 * Computes floor, facade and roof area for the objects selected in the active Rhino document and
 * sends the totals to a web panel over a bridge, and also serves the panel's requests to read or
 * change overlay, unit, appearance and selection-cap settings. An area request starts a background
 * task. That task reads the selection and units on the UI thread, then copies geometry in
 * UI-thread batches into a blocking collection. A separate background consumer sums per-object
 * results from that collection. Results then pass through SendAreaCalculationUpdate, which uses a
 * one-shot timer to send only the newest value of a burst. A generation counter and a cancellation
 * source, both guarded by _areaRequestLock, let only the newest request send its result. Settings
 * handlers write static configuration, save it to the document and ask the selection coordinator
 * to refresh.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Domain.Services;
using Normero.Core.Infrastructure.Services;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Normero.Core.Infrastructure.Bridge;
using Normero.Features.Area.Adapters;
using Normero.Features.Area.Config;
using Normero.Features.Area.Core;


namespace Normero.Features.Area.Handlers
{
    /// <summary>
    /// Handles all area calculation operations: select, show, and highlight modes.
    /// </summary>
    public class AreaHandler
    {
        /// <summary>
        /// Channel used both for the structured area message and for raw scripts sent to the web
        /// panel.
        /// </summary>
        private readonly IBridge _bridge;
        /// <summary>
        /// Supplies the readiness flags checked before sending, plus a queue that replays work once
        /// the web view is ready.
        /// </summary>
        private readonly IPanelStateManager _stateManager;
        /// <summary>
        /// Overwritten by every constructor call, so Instance returns the handler built most
        /// recently, or null before any has been built.
        /// </summary>
        private static AreaHandler _instance;
        /// <summary>
        /// Guards _pendingAreaUpdate, _areaUpdateTimer and _lastAreaUpdateTime, which are written
        /// both by callers of SendAreaCalculationUpdate and by the timer callback on a thread-pool
        /// thread.
        /// </summary>
        private readonly object _areaUpdateLock = new();
        /// <summary>
        /// One-shot timer. While it is non-null a send is already scheduled, so further updates
        /// only replace the pending value instead of scheduling another send.
        /// </summary>
        private Timer _areaUpdateTimer;
        /// <summary>
        /// Newest update not yet sent. Each call overwrites it, so a burst of updates produces a
        /// single send with the last values. The timer callback takes it and resets it to null.
        /// </summary>
        private (int count, AreaBreakdown breakdown, Rhino.UnitSystem unitSystem, double metersPerUnit, List<string> objectIds, int badObjectCount)? _pendingAreaUpdate;
        /// <summary>
        /// Time of the last actual send, not of the last request. MinValue makes the very first
        /// update count as overdue, so it is scheduled after only 5 ms.
        /// </summary>
        private DateTime _lastAreaUpdateTime = DateTime.MinValue;
        /// <summary>
        /// Example: an update arriving 30 ms after the last send, with no timer pending, is sent 20
        /// ms later, together with any updates that replace it in the meantime.
        /// </summary>
        private const int COALESCING_DELAY_MS = 20; // Only update every 20ms during rapid changes
        /// <summary>
        /// Once more than 100 ms have passed since the last send, a new update replaces any pending
        /// timer with a 5 ms one.
        /// </summary>
        private const int MAX_COALESCING_DELAY_MS = 100; // Max wait before forcing update
        /// <summary>
        /// Number of objects duplicated per UI-thread dispatch. For example, 1000 selected objects
        /// take 25 dispatches.
        /// </summary>
        private const int SnapshotBatchSize = 40;
        /// <summary>
        /// Guards _areaRequestCts and _areaRequestGeneration so that cancelling, replacing and
        /// numbering a request happen as one step.
        /// </summary>
        private readonly object _areaRequestLock = new();
        /// <summary>
        /// Cancellation source of the newest area request. The next request cancels it, disposes it
        /// and replaces it.
        /// </summary>
        private CancellationTokenSource _areaRequestCts;
        /// <summary>
        /// Incremented once per accepted area request. Background work compares its own number with
        /// this one to find out whether a newer request has replaced it.
        /// </summary>
        private long _areaRequestGeneration;

        public static AreaHandler Instance => _instance;

        /// <summary>
        /// Both dependencies are required and are checked for null before the instance is published
        /// through the static field.
        /// </summary>
        public AreaHandler(IBridge bridge, IPanelStateManager stateManager)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
            _instance = this;
        }

        #region Message Handlers

        /// <summary>
        /// Handles toggle floor highlight messages - sends state to panel
        /// </summary>
        public Task<ToggleFloorHighlightResponse> HandleToggleFloorHighlightAsync(
            ToggleFloorHighlightRequest request)
        {
            // Ignores the request and reports the highlight as off. The response always has
            // IsEnabled false and HighlightCount 0, and the panel is also told the state is off
            // through a script.
            PanelLogger.LogInfo("═══════════════════════════════════════════════════════════");
            PanelLogger.LogInfo("AreaHandler: HandleToggleFloorHighlightAsync CALLED");
            PanelLogger.LogInfo($"  Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
            PanelLogger.LogInfo("═══════════════════════════════════════════════════════════");

            // Conduit state removed, cannot toggle. Defaulting to false.
            SendFloorHighlightState(false);

            // The response is built from constants, so it does not depend on the panel-state call
            // above, which can return early when the state manager is not initialized.
            return Task.FromResult(new ToggleFloorHighlightResponse
            {
                Success = true,
                IsEnabled = false,
                HighlightCount = 0
            });
        }

        /// <summary>
        /// Handles updating floor highlight config from panel - reloads and refreshes
        /// </summary>
        public Task<UpdateFloorHighlightConfigResponse> HandleUpdateFloorHighlightConfigAsync(
            UpdateFloorHighlightConfigRequest request)
        {
            PanelLogger.LogInfo("═══════════════════════════════════════════════════════════");
            PanelLogger.LogInfo("AreaHandler: HandleUpdateFloorHighlightConfigAsync CALLED");
            PanelLogger.LogInfo($"  Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
            PanelLogger.LogInfo("═══════════════════════════════════════════════════════════");
            try
            {
                // Only a null Config is rejected, and it returns Success false instead of
                // throwing. Any non-null object passes.
                if (request.Config == null)
                {
                    PanelLogger.LogError("AreaHandler: HandleUpdateFloorHighlightConfigAsync - Invalid floor highlight config data (null)");
                    return Task.FromResult(new UpdateFloorHighlightConfigResponse { Success = false, Error = "Config is null" });
                }
                PanelLogger.LogDebug("AreaHandler: HandleUpdateFloorHighlightConfigAsync - Received floor highlight config");
                // Conduit config update removed.

                PanelLogger.LogInfo("AreaHandler: Floor highlight configuration update skipped (conduit removed)");

                // Success here leaves highlight state unchanged; only the log line above records
                // the request.
                return Task.FromResult(new UpdateFloorHighlightConfigResponse { Success = true });
            }
            catch (Exception ex)
            {
                // Exceptions are turned into a failed response with the message, so the caller
                // never sees a thrown exception from this handler.
                PanelLogger.LogError($"AreaHandler: Error updating floor highlight config: {ex.Message}");
                if (ex.StackTrace != null)
                {
                    PanelLogger.LogError($"AreaHandler: Stack trace: {ex.StackTrace}");
                }
                return Task.FromResult(new UpdateFloorHighlightConfigResponse { Success = false, Error = ex.Message });
            }
        }

        /// <summary>
        /// Handles request for area calculation update - triggers immediate calculation.
        /// INSTANT BRIDGE: Calculates in background, sends via bridge (never blocks UI).
        /// </summary>
        public Task<RequestAreaUpdateResponse> HandleRequestAreaUpdateAsync(RequestAreaUpdateRequest request)
        {
            // Returns as soon as the work is scheduled. The actual figures reach the panel later
            // as a separate bridge message, not in this response.
            PanelLogger.LogInfo("AreaHandler: HandleRequestAreaUpdateAsync (Instant Bridge Pattern)");

            // This try only covers setup. Failures inside the background task are logged there and
            // cannot change the returned response.
            try
            {
                // Keep area metrics idle until the selection overlay is requested.
                try { ServiceLocator.SelectionCoordinator?.Enable(); } catch (Exception ex) { PanelLogger.LogWarn("AreaHandler: Enable coordinator: " + ex.Message); }
                // Guard: Only process if WebView is ready
                if (!_stateManager.IsWebViewReady)
                {
                    // Reports success even though nothing is computed yet; the work is deferred to
                    // the state manager's queue.
                    PanelLogger.LogDebug("AreaHandler: HandleRequestAreaUpdateAsync - WebView not ready, will queue update when ready");
                    // Queue the update to be processed when WebView becomes ready
                    _stateManager.QueueUpdate(() => HandleRequestAreaUpdateAsync(request), "RequestAreaUpdate");
                    return Task.FromResult(new RequestAreaUpdateResponse { Success = true }); // Return success, will process when ready
                }

                // Captured copies of the source and generation. The background task uses these,
                // not the fields, because the fields may already belong to a newer request.
                CancellationTokenSource cts;
                long myGeneration;
                // Example: request A gets generation 1. Request B then cancels A's token and takes
                // generation 2, so every IsCurrentAreaRequest(1) check in A's work fails and A
                // sends nothing.
                lock (_areaRequestLock)
                {
                    _areaRequestCts?.Cancel();
                    _areaRequestCts?.Dispose();
                    _areaRequestCts = new CancellationTokenSource();
                    cts = _areaRequestCts;
                    myGeneration = ++_areaRequestGeneration;
                }

                // INSTANT BRIDGE PATTERN: Run calculation in background task, never block UI thread
                // This prevents Rhino from becoming unresponsive during heavy selections
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    // Any exception in the background work, including cancellation surfacing from
                    // the awaited consumer, ends here and is never returned to the caller.
                    try
                    {
                        // 1. Get active document on UI thread
                        // Binding contract: areaDocRead
                        var docTcs = new System.Threading.Tasks.TaskCompletionSource<(Rhino.RhinoDoc doc, List<Guid> ids, Rhino.UnitSystem unitSystem, double metersPerUnit, double tolerance)>();

                        // The document, selection, units and tolerance are read on Rhino's UI
                        // thread. The TaskCompletionSource carries them back to this background
                        // task.
                        Rhino.RhinoApp.InvokeOnUiThread(() =>
                        {
                            try
                            {
                                var doc = Rhino.RhinoDoc.ActiveDoc;
                                // With no active document the tuple holds a null document, and the
                                // worker then returns without sending any update to the panel.
                                if (doc == null) { docTcs.SetResult((null, null, Rhino.UnitSystem.None, 1.0, 0.001)); return; }

                                // Only visible objects that have geometry are counted. This list
                                // fixes the object count and the ids reported for the whole
                                // request.
                                var ids = doc.Objects.GetSelectedObjects(false, false)
                                    .Where(obj => obj != null && !obj.IsHidden && obj.Geometry != null) // Hidden objects are now excluded from selection/calculation
                                    .Select(obj => obj.Id)
                                    .ToList();

                                // The scene upload is skipped for an empty selection, which is
                                // then answered with zero totals.
                                if (ids.Count > 0)
                                {
                                    AreaCalculator.EnsureOptiXSceneUploaded(doc);
                                }

                                // Get unit system and tolerance on UI thread
                                var unitSystem = doc.ModelUnitSystem;
                                // Conversion factor from model units to meters, for example 0.001
                                // when the model is in millimeters. It is sent with the payload so
                                // the panel can convert.
                                var metersPerUnit = Rhino.RhinoMath.UnitScale(unitSystem, Rhino.UnitSystem.Meters);
                                var tolerance = doc.ModelAbsoluteTolerance;

                                docTcs.SetResult((doc, ids, unitSystem, metersPerUnit, tolerance));
                            }
                            catch (Exception ex)
                            {
                                PanelLogger.LogError("AreaHandler: Error getting selection on UI thread: " + ex.Message);
                                // An error produces the same null result as having no document, so
                                // this request ends silently apart from the log entry.
                                docTcs.SetResult((null, null, Rhino.UnitSystem.None, 1.0, 0.001)); // Fallback
                            }
                        });

                        // ConfigureAwait(false) keeps the rest of the work on the thread pool
                        // instead of returning to the UI thread.
                        var (doc, ids, unitSystem, metersPerUnit, tolerance) = await docTcs.Task.ConfigureAwait(false);

                        // These checks run before any geometry is copied, so a request that was
                        // superseded while waiting for the UI thread costs nothing more.
                        if (doc == null || ids == null) return;
                        if (cts.IsCancellationRequested) return;

                        // Latest-request-wins: a newer request superseded this one while we
                        // were queued — skip the expensive calculation and response.
                        if (!IsCurrentAreaRequest(myGeneration)) return;

                        // Counts ids, not valid geometries. Objects skipped later, such as invalid
                        // or deleted ones, are still included in the reported count.
                        int count = ids.Count;

                        // 2. Handle zero selection
                        if (count == 0)
                        {
                            // Unified contract: SendAreaCalculationUpdate is the single path for
                            // AreaUpdateResponse emissions (FIX-01).
                            if (IsCurrentAreaRequest(myGeneration))
                            {
                                // An empty selection sends zero totals with UnitSystem.None. That
                                // value makes the sending step read the unit from the document
                                // again.
                                SendAreaCalculationUpdate(0, new AreaBreakdown(),
                                    Rhino.UnitSystem.None, 1.0, null);
                            }
                            return;
                        }

                        // 3. Check selection cap
                        if (count > Config.AreaCalculationConfig.MaxSelectionSize)
                        {
                            if (IsCurrentAreaRequest(myGeneration))
                            {
                                var breakdown = new AreaBreakdown
                                {
                                    ErrorMessage = $"Selection too large ({count} objects). Limit: {Config.AreaCalculationConfig.MaxSelectionSize}"
                                };
                                SendAreaCalculationUpdate(count, breakdown, unitSystem, metersPerUnit, ids.Select(g => g.ToString()).ToList());
                            }
                            return;
                        }

                        // 4. Create collection for pipeline (producer-consumer)
                        var geometryCollection = new BlockingCollection<(Guid id, GeometryBase geo)>();
                        // String ids are built once, before calculation, for the final payload.
                        var objectIdsList = ids.Select(g => g.ToString()).ToList();

                        // 5. Start consumer thread (calculation on background)
                        var consumerTask = System.Threading.Tasks.Task.Run(() =>
                        {
                            // Running totals for the whole selection. They are sent only if this
                            // request is still the newest when the loop ends.
                            var total = new AreaBreakdown { FloorArea = 0, FacadeArea = 0, RoofArea = 0, LevelCount = 0 };
                            // Tracks the largest level count of any single object, not a sum.
                            int maxLevels = 0;

                            try
                            {
                                // GetConsumingEnumerable blocks until items are available or collection is completed
                                foreach (var item in geometryCollection.GetConsumingEnumerable(cts.Token))
                                {
                                    // Check cancellation before processing each item
                                    if (cts.IsCancellationRequested)
                                    {
                                        try { item.geo?.Dispose(); } catch { }
                                        continue;
                                    }

                                    try
                                    {
                                        // Null or invalid geometry is skipped. The finally block
                                        // below still disposes it.
                                        if (item.geo == null || !item.geo.IsValid) continue;

                                        // Calculate area - this runs on background thread
                                        var bd = AreaCalculator.ComputeContextAwareArea(item.geo, null, item.id, tolerance);

                                        // Aggregate results
                                        total.FloorArea += bd.FloorArea;
                                        total.FacadeArea += bd.FacadeArea;
                                        total.RoofArea += bd.RoofArea;
                                        if (bd.LevelCount > maxLevels) maxLevels = bd.LevelCount;
                                    }
                                    catch (Exception ex)
                                    {
                                        // One failing object is logged and left out of the totals,
                                        // and the remaining objects are still summed and sent.
                                        PanelLogger.LogError($"AreaHandler: Area calc error for {item.id}: {ex.Message}");
                                    }
                                    finally
                                    {
                                        // Dispose cloned geometry on thread pool to prevent UI blocking
                                        try { item.geo?.Dispose(); } catch { }
                                    }
                                }

                                // Check cancellation before finalizing
                                if (cts.IsCancellationRequested) return;

                                // Latest-request-wins: if a newer request superseded this one
                                // while we were calculating, drop the stale result (BUG-02).
                                if (!IsCurrentAreaRequest(myGeneration)) return;

                                // The level count is at least 1. For example, objects that all
                                // report 0 levels still give LevelCount 1.
                                total.LevelCount = maxLevels > 0 ? maxLevels : 1;

                                PanelLogger.LogInfo($"AreaHandler: Sending area update: {count} objects, Floor: {total.FloorArea:F2}");

                                // Goes through the coalescing sender, so a burst of completed
                                // requests still reaches the panel as one message.
                                SendAreaCalculationUpdate(
                                    count,
                                    total,
                                    unitSystem,
                                    metersPerUnit,
                                    objectIdsList);
                            }
                            catch (OperationCanceledException)
                            {
                                // Normal cancellation, clean up remaining items
                                while (geometryCollection.TryTake(out var remaining))
                                {
                                    // Copies left in the collection when the request is cancelled
                                    // are taken out and disposed here, since the loop above never
                                    // reached them.
                                    remaining.geo.Dispose();
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any other consumer error is logged and the same draining step
                                // runs, and nothing is sent for this request.
                                PanelLogger.LogError($"AreaHandler: Error in area consumer: {ex.Message}");
                                while (geometryCollection.TryTake(out var remaining))
                                {
                                    remaining.geo.Dispose();
                                }
                            }
                        }, cts.Token);

                        // 6. Producer: snapshot geometry in batches.
                        //
                        // Why: batched off-thread geometry snapshot so Rhino stays responsive
                        // during large selections. Each batch only dispatches to the UI thread
                        // for doc lookup + Duplicate(); the CPU-heavy calc loop runs on the
                        // background consumer. If the collection closes early (cancellation),
                        // remaining batches short-circuit.
                        Rhino.RhinoApp.InvokeOnUiThread(() =>
                        {
                            // Starts the batch chain at offset 0. Each batch schedules the next
                            // one itself and the last one completes the collection.
                            SnapshotGeometryBatch(doc, ids, 0, geometryCollection, cts);
                        });

                        // Awaiting the consumer keeps this task alive until the result has been
                        // handed to the sender or dropped. A consumer task cancelled before
                        // starting surfaces here as a cancellation.
                        await consumerTask.ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Cancellation is the normal result of a newer request replacing this one,
                        // so only other errors are logged.
                        if (ex is not OperationCanceledException)
                        {
                            PanelLogger.LogError("AreaHandler: Error in area update: " + ex.Message);
                        }
                    }
                });

                // Success means only that the background work was scheduled.
                return Task.FromResult(new RequestAreaUpdateResponse { Success = true });
            }
            catch (Exception ex)
            {
                // Reached only if setup fails, for example while replacing the cancellation
                // source. Nothing is scheduled in that case.
                PanelLogger.LogError("AreaHandler: Error initiating area update request: " + ex.Message);
                return Task.FromResult(new RequestAreaUpdateResponse { Success = false, Error = ex.Message });
            }
        }

        // True when the given generation is still the newest area request (BUG-02:
        // latest-selection-wins — stale async results are discarded).
        private bool IsCurrentAreaRequest(long generation)
        {
            // Reads under the same lock used for the increment, so the comparison never sees a
            // partly replaced request.
            lock (_areaRequestLock)
            {
                return generation == _areaRequestGeneration;
            }
        }

        /// <summary>
        /// Snapshots geometry in UI-thread batches, pushing clones to <paramref name="collection"/>
        /// until the batch end is reached. Re-dispatches to UI thread between batches
        /// so Rhino's viewport stays responsive during 1000+ object selections.
        /// </summary>
        private void SnapshotGeometryBatch(
            Rhino.RhinoDoc doc,
            List<Guid> ids,
            int offset,
            System.Collections.Concurrent.BlockingCollection<(Guid, GeometryBase)> collection,
            CancellationTokenSource cts)
        {
            // The collection must still be completed when cancelling. Otherwise the consumer could
            // wait on GetConsumingEnumerable indefinitely.
            if (cts.IsCancellationRequested)
            {
                try { collection.CompleteAdding(); } catch { }
                return;
            }

            // Example: with 95 ids the batches cover offsets 0, 40 and 80, ending at 40, 80 and
            // 95.
            int end = Math.Min(offset + SnapshotBatchSize, ids.Count);
            for (int i = offset; i < end; i++)
            {
                // Breaking out still reaches the end check. If this was not the last batch, the
                // next dispatch sees the cancellation at its start and completes the collection.
                if (cts.IsCancellationRequested) break;

                // An object may have been deleted since the selection was read. A missing object
                // or missing geometry is skipped, so the consumer can receive fewer items than the
                // reported count.
                var rhObj = doc.Objects.FindId(ids[i]);
                if (rhObj?.Geometry == null) continue;

                try
                {
                    // ARCHITECTURE: METADATA-FIRST NON-BLOCKING INTERACTION
                    // All geometry processing (including Extraction from Blocks/Groups)
                    // is handled entirely within the background AreaCalculator.
                    collection.Add((rhObj.Id, rhObj.Geometry.Duplicate()));
                }
                catch (Exception ex)
                {
                    // A failed copy is logged and that object is left out of the totals, while the
                    // batch continues.
                    PanelLogger.LogError("AreaHandler: SnapshotGeometryBatch duplicate failed: " + ex.Message);
                }
            }

            // After the last batch the collection is completed, which lets the consumer's loop
            // finish once it has drained the items.
            if (end >= ids.Count)
            {
                try { collection.CompleteAdding(); } catch { }
                return;
            }

            // Each batch is dispatched separately rather than run as one loop, so the UI thread
            // can handle other work between batches.
            Rhino.RhinoApp.InvokeOnUiThread(() =>
                SnapshotGeometryBatch(doc, ids, end, collection, cts));
        }

        /// <summary>
        /// Handles request for semantic update - triggers immediate semantic update
        /// </summary>
        public Task<RequestSemanticUpdateResponse> HandleRequestSemanticUpdateAsync(
            RequestSemanticUpdateRequest request)
        {
            // Unlike area requests, this handler does no calculation itself; it only asks another
            // component to refresh.
            PanelLogger.LogInfo("AreaHandler: HandleRequestSemanticUpdateAsync (delegate to coordinator)");

            try
            {
                // Route through the coordinator (BUG-01 / FIX-03). The coordinator
                // performs processOpenings + retraces + emission — bypassing it here
                // breaks the one-calculation-per-emission contract.
                var coordinator = ServiceLocator.SelectionCoordinator;
                // The coordinator is preferred. The sync service is used only when the service
                // locator has no coordinator yet.
                if (coordinator != null)
                {
                    coordinator.RequestRefresh();
                }
                else
                {
                    // Fallback: coordinator not yet wired (very early boot). The legacy
                    // sync service is orchestration-only now — retraces, no emission.
                    Features.Semantic.Services.SelectionKeySyncService.Instance.RequestSemanticUpdate();
                }

                // Success means the refresh was requested, not that it finished or emitted
                // anything.
                return Task.FromResult(new RequestSemanticUpdateResponse { Success = true });
            }
            catch (Exception ex)
            {
                // Failures are returned in the response with the message instead of being thrown.
                PanelLogger.LogError("AreaHandler: Error initiating semantic update request: " + ex.Message);
                return Task.FromResult(new RequestSemanticUpdateResponse { Success = false, Error = ex.Message });
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Sends area calculation update to WebView via modern bridge (with coalescing)
        /// </summary>
        public void SendAreaCalculationUpdate(
            int count,
            AreaBreakdown breakdown,
            Rhino.UnitSystem documentUnitSystem = Rhino.UnitSystem.None,
            double metersPerUnit = 1.0,
            IEnumerable<string> objectIds = null,
            int badObjectCount = 0)
        {
            try
            {
                // A null id list becomes an empty list, so the payload always carries an array.
                var objectIdsList = objectIds?.ToList() ?? new List<string>();
                // Before initialization, or without a bridge, the update is dropped rather than
                // queued.
                if (!_stateManager.IsInitialized || _bridge == null) return;

                // Store pending update (instead of immediate send)
                lock (_areaUpdateLock)
                {
                    // Replaces any update that has not been sent yet, so a timer scheduled earlier
                    // sends these newer values.
                    _pendingAreaUpdate = (count, breakdown, documentUnitSystem, metersPerUnit, objectIdsList, badObjectCount);

                    // Calculate coalescing delay based on time since last update
                    var timeSinceLastUpdate = (DateTime.UtcNow - _lastAreaUpdateTime).TotalMilliseconds;
                    var shouldForceUpdate = timeSinceLastUpdate > MAX_COALESCING_DELAY_MS;

                    // Example: after a send 50 ms ago, calls at t=0, 5 and 10 ms produce one
                    // timer, scheduled at t=0. At t=20 it sends a single message carrying the
                    // values from the t=10 call.
                    if (shouldForceUpdate || _areaUpdateTimer == null)
                    {
                        // Replace existing timer
                        _areaUpdateTimer?.Dispose();

                        // An overdue update uses a short 5 ms delay instead of 20 ms.
                        var delayMs = shouldForceUpdate ? 5 : COALESCING_DELAY_MS;

                        // Store send in timer callback (tick-based coalescing)
                        _areaUpdateTimer = new Timer(_ =>
                        {
                            try
                            {
                                ExecutePendingAreaCalculationUpdate();
                            }
                            catch (Exception ex)
                            {
                                PanelLogger.LogError("AreaHandler: Timer callback error: " + ex.Message);
                            }
                        }, null, delayMs, Timeout.Infinite);
                    }
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("AreaHandler: SendAreaCalculationUpdate error: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on the timer thread. It moves the pending update out under the lock, then starts
        /// the send without holding the lock.
        /// </summary>
        private void ExecutePendingAreaCalculationUpdate()
        {
            (int count, AreaBreakdown breakdown, Rhino.UnitSystem unitSystem, double metersPerUnit, List<string> objectIds, int badObjectCount)? pending;
            // Clearing the timer reference lets the next SendAreaCalculationUpdate schedule a
            // fresh timer. Stamping the time here is what the next overdue check measures from.
            lock (_areaUpdateLock)
            {
                pending = _pendingAreaUpdate;
                _pendingAreaUpdate = null;
                _areaUpdateTimer = null;
                _lastAreaUpdateTime = DateTime.UtcNow;
            }

            // Pending can be null when another callback has already taken the value, and then
            // nothing is sent.
            if (pending != null)
            {
                // Fire-and-forget. The continuation only logs failures, and the timer thread does
                // not wait for the send to finish.
                _ = ExecuteSendAreaCalculationUpdateAsync(pending.Value.count, pending.Value.breakdown, pending.Value.unitSystem, pending.Value.metersPerUnit, pending.Value.objectIds, pending.Value.badObjectCount)
                    .ContinueWith(t =>
                        {
                            if (t.IsFaulted)
                                PanelLogger.LogError("AreaHandler: SendAreaUpdate async error: " + (t.Exception?.InnerException?.Message ?? t.Exception?.Message));
                        },
                        TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        /// <summary>
        /// Sends one update that has already been coalesced. If the web view is not ready, the
        /// update is queued to go through SendAreaCalculationUpdate again later.
        /// </summary>
        private async Task ExecuteSendAreaCalculationUpdateAsync(
            int count,
            AreaBreakdown breakdown,
            Rhino.UnitSystem documentUnitSystem,
            double metersPerUnit,
            List<string> objectIds,
            int badObjectCount = 0)
        {
            try
            {
                // Check if WebView is ready, and also check bridge state if available
                bool isReady = _stateManager.IsWebViewReady;
                // The state manager's flag can lag behind the bridge. When a RhinoBridge already
                // reports ready, the flag is corrected and sending continues.
                if (!isReady)
                {
                    // Double-check by checking RhinoBridge.IsReady directly as fallback
                    if (_bridge is RhinoBridge rhinoBridge)
                    {
                        isReady = rhinoBridge.IsReady;
                        if (isReady)
                        {
                            PanelLogger.LogDebug("AreaHandler: Bridge ready but state manager not notified - fixing");
                            _stateManager.MarkWebViewReady();
                        }
                    }
                }

                if (!isReady)
                {
                    // The update is queued in the state manager under a label that includes the
                    // count, for example "AreaCalculation-12", and replays through the coalescing
                    // path.
                    _stateManager.QueueUpdate(
                        () => SendAreaCalculationUpdate(count, breakdown, documentUnitSystem, metersPerUnit, objectIds),
                        $"AreaCalculation-{count}");
                    return;
                }

                // GET UNIT SYSTEM ON UI THREAD IF NOT PROVIDED
                // Only get unit system if not already provided (background calculation provides it)
                if (documentUnitSystem == Rhino.UnitSystem.None)
                {
                    // Request unit system from UI thread and await the result
                    var unitSystemTcs = new System.Threading.Tasks.TaskCompletionSource<(Rhino.UnitSystem unitSystem, double metersPerUnit)>();
                    // UnitSystem.None means the caller did not supply units, as in the
                    // empty-selection case, so they are read from the active document on the UI
                    // thread.
                    Rhino.RhinoApp.InvokeOnUiThread(() =>
                    {
                        try
                        {
                            var doc = Rhino.RhinoDoc.ActiveDoc;
                            if (doc != null)
                            {
                                // Binding contract: areaDocRead
                                var unitSystem = doc.ModelUnitSystem;
                                var metersPerUnit = Rhino.RhinoMath.UnitScale(unitSystem, Rhino.UnitSystem.Meters);
                                unitSystemTcs.TrySetResult((unitSystem, metersPerUnit));
                            }
                            else
                            {
                                unitSystemTcs.TrySetResult((Rhino.UnitSystem.None, 1.0));
                            }
                        }
                        catch (Exception ex)
                        {
                            PanelLogger.LogError("AreaHandler: Error getting unit system on UI thread: " + ex.Message);
                            unitSystemTcs.TrySetResult((Rhino.UnitSystem.None, 1.0));
                        }
                    });

                    var unitSystemResult = await unitSystemTcs.Task;
                    // If there is no document or the read fails, the values passed in are kept,
                    // which leaves None and a factor of 1.0.
                    if (unitSystemResult.unitSystem != Rhino.UnitSystem.None)
                    {
                        documentUnitSystem = unitSystemResult.unitSystem;
                        metersPerUnit = unitSystemResult.metersPerUnit;
                    }
                }

                // Round only for transmission (UI formatter expects specific rounding)
                var payload = new
                {
                    objectCount = count,
                    badObjectCount = badObjectCount,
                    floorArea = Math.Round(breakdown.FloorArea, 2),
                    facadeArea = Math.Round(breakdown.FacadeArea, 2),
                    roofArea = Math.Round(breakdown.RoofArea, 2),
                    levelCount = breakdown.LevelCount,
                    documentUnitSystem = documentUnitSystem.ToString(),
                    metersPerUnit = metersPerUnit,
                    clusterId = breakdown.ClusterId,
                    contextWeight = breakdown.ContextWeight,
                    spaceId = breakdown.SpaceId,
                    semanticType = breakdown.SemanticType,
                    errorMessage = breakdown.ErrorMessage,
                    objectIds = objectIds
                };

                PanelLogger.LogInfo($"AreaHandler: Sending coalesced area update via modern bridge - {count} objects");
                // The panel receives camelCase fields under "selection:area:updated", with areas
                // rounded to two decimals, for example 12.3456 becomes 12.35. Level count and
                // metersPerUnit are sent unrounded.
                await _bridge.SendMessageAsync("selection:area:updated", payload);
            }
            catch (Exception ex)
            {
                // Send errors are logged here and not rethrown.
                PanelLogger.LogError($"AreaHandler: ExecuteSendAreaCalculationUpdate ERROR - {ex.Message}");
            }
        }

        /// <summary>
        /// Handler for binary toggle of area overlay
        /// </summary>
        public Task<ToggleAreaOverlayResponse> HandleToggleAreaOverlayAsync(ToggleAreaOverlayRequest request)
        {
            try
            {
                // Flips the current value and saves it to the document before the response is
                // built. The response therefore reports the value after the toggle.
                Config.AreaOverlaySettings.IsEnabled = !Config.AreaOverlaySettings.IsEnabled;
                Config.AreaOverlaySettings.SaveToDocument();
                PanelLogger.LogInfo($"AreaOverlay: Toggled to {Config.AreaOverlaySettings.IsEnabled}");

                // Kick the coordinator so the new overlay state (and area breakdown
                // for the current selection) is emitted immediately.
                ServiceLocator.SelectionCoordinator?.RequestRefresh();

                return Task.FromResult(new ToggleAreaOverlayResponse { Success = true, IsEnabled = Config.AreaOverlaySettings.IsEnabled });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"AreaOverlay: Toggle failed: {ex.Message}");
                // On failure the response still reports the current setting, which may already
                // have been flipped if only the save failed.
                return Task.FromResult(new ToggleAreaOverlayResponse { Success = false, Error = ex.Message, IsEnabled = Config.AreaOverlaySettings.IsEnabled });
            }
        }

        /// <summary>
        /// Handler for getting the current area overlay status
        /// </summary>
        public Task<GetAreaOverlayStatusResponse> HandleGetAreaOverlayStatusAsync(
            GetAreaOverlayStatusRequest request)
        {
            try
            {
                // Returns the in-memory setting without reloading it from the document.
                return Task.FromResult(new GetAreaOverlayStatusResponse { Success = true, IsEnabled = Config.AreaOverlaySettings.IsEnabled });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"AreaOverlay: Get status failed: {ex.Message}");
                // On failure the response reports the overlay as off.
                return Task.FromResult(new GetAreaOverlayStatusResponse { Success = false, Error = ex.Message, IsEnabled = false });
            }
        }

        /// <summary>
        /// Handler for setting the area overlay display unit.
        /// Args: { unit: "metric" | "imperial" }. Persists the choice, then kicks the
        /// coordinator so the overlay re-renders in the new unit without waiting for a new selection.
        /// </summary>
        public Task<SetAreaOverlayUnitResponse> HandleSetAreaOverlayUnitAsync(SetAreaOverlayUnitRequest request)
        {
            try
            {
                // A null unit counts as "metric", and the value is trimmed and lowercased first.
                // Example: " Imperial " selects Imperial, while "m²" or an empty string selects
                // Metric.
                var unitWire = (request.Unit ?? "metric").Trim().ToLowerInvariant();
                var newUnit =
                    unitWire == "imperial" || unitWire == "ft" || unitWire == "ft²"
                        ? Config.AreaDisplayUnit.Imperial
                        : Config.AreaDisplayUnit.Metric;
                // Stored in memory and saved to the document before the coordinator is asked to
                // refresh, so the refresh reads the new unit.
                Config.AreaOverlaySettings.DisplayUnit = newUnit;
                Config.AreaOverlaySettings.SaveToDocument();
                PanelLogger.LogInfo($"AreaOverlay: Display unit set to {Config.AreaOverlaySettings.DisplayUnit}");

                // Force the overlay to re-emit with the new unit on the next pipeline tick.
                ServiceLocator.SelectionCoordinator?.RequestRefresh();

                return Task.FromResult(new SetAreaOverlayUnitResponse { Success = true });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"AreaOverlay: Set unit failed: {ex.Message}");
                return Task.FromResult(new SetAreaOverlayUnitResponse { Success = false, Error = ex.Message });
            }
        }

        /// <summary>
        /// Get conduit (selection highlight) appearance settings
        /// </summary>
        public Task<GetConduitAppearanceResponse> HandleGetConduitAppearanceAsync(GetConduitAppearanceRequest request)
        {
            try
            {
                // Values are reloaded from the document on every read, so the response reflects
                // what is stored in the document.
                ConduitAppearanceSettings.LoadFromDocument();
                return Task.FromResult(new GetConduitAppearanceResponse
                {
                    Success = true,
                    SelectionHighlightEnabled = ConduitAppearanceSettings.SelectionHighlightEnabled,
                    FloorColorHex = ConduitAppearanceSettings.FloorColorHex,
                    RoofColorHex = ConduitAppearanceSettings.RoofColorHex,
                    FacadeColorHex = ConduitAppearanceSettings.FacadeColorHex
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"ConduitAppearance: Get failed: {ex.Message}");
                return Task.FromResult(new GetConduitAppearanceResponse { Success = false, Error = ex.Message });
            }
        }

        /// <summary>
        /// Set conduit (selection highlight) appearance settings (partial: only provided fields updated)
        /// </summary>
        public Task<SetConduitAppearanceResponse> HandleSetConduitAppearanceAsync(SetConduitAppearanceRequest request)
        {
            try
            {
                // Loading first makes this a partial update. Fields the request leaves null keep
                // their stored values and are saved back unchanged. Example: sending only
                // RoofColorHex changes just the roof color.
                ConduitAppearanceSettings.LoadFromDocument();
                // Highlight on/off changes only when the request supplies a value, because a null
                // flag means leave it as is.
                if (request.SelectionHighlightEnabled.HasValue)
                    ConduitAppearanceSettings.SelectionHighlightEnabled = request.SelectionHighlightEnabled.Value;
                if (request.FloorColorHex != null)
                    ConduitAppearanceSettings.FloorColorHex = request.FloorColorHex;
                if (request.RoofColorHex != null)
                    ConduitAppearanceSettings.RoofColorHex = request.RoofColorHex;
                if (request.FacadeColorHex != null)
                    ConduitAppearanceSettings.FacadeColorHex = request.FacadeColorHex;
                // Everything is saved together after all changes are applied. If loading or saving
                // fails, the error is returned in the response.
                ConduitAppearanceSettings.SaveToDocument();
                return Task.FromResult(new SetConduitAppearanceResponse { Success = true });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"ConduitAppearance: Set failed: {ex.Message}");
                return Task.FromResult(new SetConduitAppearanceResponse { Success = false, Error = ex.Message });
            }
        }
        #endregion

        #region Floor Highlight State Management

        /// <summary>
        /// Sends floor highlight state to the panel
        /// </summary>
        private void SendFloorHighlightState(bool isEnabled)
        {
            try
            {
                // Nothing is sent before the state manager is initialized; the call returns
                // silently.
                if (!_stateManager.IsInitialized)
                    return;

                // Conduit removed — floor highlight display no longer uses conduit items.
                var highlightCount = 0;

                // Use camelCase to match frontend expectations
                var script = $@"
          if (window.onFloorHighlightStateChanged) {{
            window.onFloorHighlightStateChanged({{
              enabled: {(isEnabled ? "true" : "false")},
              highlightCount: {highlightCount}
            }});
          }}
        ";

                // Execute on UI thread
                Rhino.RhinoApp.InvokeOnUiThread(() =>
                {
                    // The script runs on the UI thread and calls
                    // window.onFloorHighlightStateChanged only if the page defines it, so a panel
                    // without that handler ignores it.
                    try
                    {
                        _bridge.ExecuteScript(script);
                    }
                    catch (Exception ex)
                    {
                        PanelLogger.LogError($"AreaHandler: Error sending floor highlight state on UI thread: {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                // Errors while building or scheduling the script are logged and not thrown to the
                // calling handler.
                PanelLogger.LogError($"AreaHandler: Error sending floor highlight state: {ex.Message}");
            }
        }

        #endregion
        /// <summary>
        /// Handler for setting the area-calc selection cap (1..3000).
        /// </summary>
        public Task<SetAreaSelectionCapResponse> HandleSetAreaSelectionCapAsync(SetAreaSelectionCapRequest request)
        {
            try
            {
                // Clamp to safe range: 1..3000
                int capped = Math.Max(1, Math.Min(request.MaxSelectionSize, 3000));
                // The value is clamped to 1..3000 before it is stored, for example 0 becomes 1,
                // 5000 becomes 3000 and 250 stays 250. The area request handler reads this static
                // value at its cap check, so it applies from the next request.
                AreaCalculationConfig.MaxSelectionSize = capped;
                PanelLogger.LogInfo($"AreaHandler: Selection cap set to {capped}");
                return Task.FromResult(new SetAreaSelectionCapResponse { Success = true, AppliedCap = capped });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"AreaHandler: SetAreaSelectionCap failed: {ex.Message}");
                // On failure the response reports the cap that is currently in effect.
                return Task.FromResult(new SetAreaSelectionCapResponse { Success = false, Error = ex.Message, AppliedCap = AreaCalculationConfig.MaxSelectionSize });
            }
        }

        #region Request/Response Classes

        public class ToggleFloorHighlightRequest { }
        public class ToggleFloorHighlightResponse
        {
            public bool Success { get; set; }
            public string? Error { get; set; }
            public bool IsEnabled { get; set; }
            public int HighlightCount { get; set; }
        }

        public class UpdateFloorHighlightConfigRequest
        {
            /// <summary>
            /// Typed as object, and the handler checks only that it is not null.
            /// </summary>
            public object? Config { get; set; }
        }
        public class UpdateFloorHighlightConfigResponse
        {
            public bool Success { get; set; }
            public string? Error { get; set; }
        }

        public class RequestAreaUpdateRequest { }
        public class RequestAreaUpdateResponse
        {
            public bool Success { get; set; }
            public string? Error { get; set; }
        }

        public class RequestSemanticUpdateRequest { }
        public class RequestSemanticUpdateResponse
        {
            public bool Success { get; set; }
            public string? Error { get; set; }
        }

        public class ToggleAreaOverlayRequest { }
        public class ToggleAreaOverlayResponse
        {
            public bool Success { get; set; }
            public string? Error { get; set; }
            public bool IsEnabled { get; set; }
        }

        public class GetAreaOverlayStatusRequest { }
        public class GetAreaOverlayStatusResponse
        {
            public bool Success { get; set; }
            public string? Error { get; set; }
            public bool IsEnabled { get; set; }
        }

        /// <summary>Panel ⇄ adapter message: set the display unit (metric / imperial).</summary>
        public class SetAreaOverlayUnitRequest
        {
            /// <summary>"metric" or "imperial" (also accepts shorthand "ft", "ft²").</summary>
            public string Unit { get; set; } = "metric";
        }
        public class SetAreaOverlayUnitResponse
        {
            public bool Success { get; set; }
            public string? Error { get; set; }
        }

        /// <summary>Conduit appearance: selection highlight toggle and floor/roof/facade colors (hex)</summary>
        public class GetConduitAppearanceRequest { }
        public class GetConduitAppearanceResponse
        {
            public bool Success { get; set; }
            public string? Error { get; set; }
            public bool SelectionHighlightEnabled { get; set; }
            /// <summary>
            /// Default to empty strings, so a failed read sends empty colors rather than null.
            /// </summary>
            public string FloorColorHex { get; set; } = string.Empty;
            public string RoofColorHex { get; set; } = string.Empty;
            public string FacadeColorHex { get; set; } = string.Empty;
        }

        public class SetConduitAppearanceRequest
        {
            /// <summary>
            /// Null means leave that setting unchanged. Only non-null fields are written by the set
            /// handler.
            /// </summary>
            public bool? SelectionHighlightEnabled { get; set; }
            public string? FloorColorHex { get; set; }
            public string? RoofColorHex { get; set; }
            public string? FacadeColorHex { get; set; }
        }
        public class SetConduitAppearanceResponse
        {
            public bool Success { get; set; }
            public string? Error { get; set; }
        }

        public class SetAreaSelectionCapRequest
        {
            /// <summary>
            /// May be out of range. The handler clamps it to 1..3000.
            /// </summary>
            public int MaxSelectionSize { get; set; }
        }
        public class SetAreaSelectionCapResponse
        {
            public bool Success { get; set; }
            public string? Error { get; set; }
            /// <summary>
            /// The value actually stored after clamping, which can differ from the requested one.
            /// </summary>
            public int AppliedCap { get; set; }
        }

        #endregion
    }
}
