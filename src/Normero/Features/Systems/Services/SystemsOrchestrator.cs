/*
 * Turns Rhino document object events into debounced, per-system batches of object changes. The
 * event handlers filter by object type and pass each id to QueueChange, which merges it into a
 * pending map keyed by object id and restarts a one-shot timer (50 ms, or 150 ms while a transform
 * is pending). When the timer fires, ProcessBatchedChangesAsync snapshots and clears the map,
 * matches each changed object against every enabled system's input preset keys on Rhino's UI
 * thread, and then awaits each matched system's OnInputChangedAsync in turn. Document events are
 * subscribed only while at least one registered system is enabled, and EnableSystemAsync only
 * finds systems that were passed to Initialize. _timerLock guards the pending map, the timer and
 * the transform flag; _stateLock guards the registry rebuild and the subscription flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rhino;

using Normero.Adapter.Rhino.Infrastructure;
using Normero.Features.Systems.Core;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Contracts;

namespace Normero.Features.Systems.Services
{
    /// <summary>
    /// Central orchestrator for Systems architecture.
    /// Watches Rhino document events and dispatches changes to active Systems.
    /// </summary>
    public class SystemsOrchestrator : ISystemsOrchestrator
    {
        /// <summary>
        /// Lazily created singleton; the private constructor means the only instance is the one
        /// handed out by Instance.
        /// </summary>
        private static SystemsOrchestrator _instance;
        private static readonly object _lock = new object();

        public static SystemsOrchestrator Instance
        {
            get
            {
                // The lock keeps two threads that read Instance for the first time at once from
                // each creating an orchestrator.
                lock (_lock)
                {
                    return _instance ??= new SystemsOrchestrator();
                }
            }
        }

        /// <summary>
        /// Registry of every system passed to Initialize, keyed by Definition.Id, whether enabled
        /// or not; GetActiveSystems filters it on IsEnabled.
        /// </summary>
        private readonly Dictionary<string, ISystem> _activeSystems = new();
        private readonly object _stateLock = new();
        /// <summary>
        /// True while the six RhinoDoc handlers are attached; it is checked so that attaching and
        /// detaching each happen at most once.
        /// </summary>
        private bool _isEnabled;

        // Batching & Coalescing State
        private readonly Dictionary<Guid, ChangeType> _pendingObjectChanges = new();
        /// <summary>
        /// Guards the pending map, _coalesceTimer and _transformPending, which are touched both
        /// from Rhino event handlers and from timer threads.
        /// </summary>
        private readonly object _timerLock = new();
        /// <summary>
        /// One-shot debounce timer; every queued change disposes it and creates a new one, so a
        /// flush runs only after the debounce window passes with no new change.
        /// </summary>
        private System.Threading.Timer? _coalesceTimer;
        /// <summary>
        /// Example: three changes arriving 20 ms apart produce a single flush, 50 ms after the
        /// third change.
        /// </summary>
        private const int COALESCE_MS = 50;

        // Larger debounce window during geometry transformation to avoid
        // feeding intermediate geometry states to Systems.
        private const int TRANSFORM_COALESCE_MS = 150;

        /// <summary>
        /// The limit counts distinct pending ids, because repeated changes to one object share a
        /// single entry.
        /// </summary>
        private const int MAX_PENDING_CHANGES = 1000; // Back-pressure limit

        /// <summary>
        /// Set for in-place transforms of tracked objects; while it is true, new timers use 150 ms.
        /// It is cleared when a ReplaceRhinoObject event arrives or when the debounce timer fires.
        /// </summary>
        private bool _transformPending;

        // Reentrancy guard — prevents overlapping ProcessBatchedChangesAsync calls
        private int _processingBatch; // 0 = idle, 1 = processing

        // Event suppression — set true during bulk restore to avoid timer thrashing
        private volatile bool _suppressEvents;

        private SystemsOrchestrator()
        {
        }

        /// <summary>
        /// Initialize orchestrator with active systems.
        /// </summary>
        public void Initialize(IEnumerable<ISystem> systems)
        {
            // Replaces the whole registry, and a later system with the same Definition.Id
            // overwrites an earlier one. No events are subscribed here; that waits for
            // EnableSystemAsync.
            lock (_stateLock)
            {
                _activeSystems.Clear();
                foreach (var system in systems)
                {
                    _activeSystems[system.Definition.Id] = system;
                }
            }
        }

        /// <summary>
        /// Enable a specific system. If this is the first active system, starts document watchers.
        /// </summary>
        public async Task EnableSystemAsync(string systemId)
        {
            PanelLogger.LogInfo($"SystemsOrchestrator: EnableSystemAsync called for '{systemId}'");

            // An unknown id is only logged; nothing is thrown and no watcher state changes.
            if (_activeSystems.TryGetValue(systemId, out var system))
            {
                PanelLogger.LogInfo($"SystemsOrchestrator: Found system '{systemId}', calling EnableAsync()");
                await system.EnableAsync();
                // Runs after EnableAsync so the check inside sees this system's new IsEnabled
                // value. If the system is still not enabled and no other system is, no handlers
                // are attached.
                StartWatchingIfNeeded();
                PanelLogger.LogInfo($"SystemsOrchestrator: System '{systemId}' enabled, IsEnabled={system.IsEnabled}");
            }
            else
            {
                PanelLogger.LogError($"SystemsOrchestrator: System '{systemId}' not found in active systems!");
            }
        }

        /// <summary>
        /// Disable a specific system. If no active systems remain, stops document watchers.
        /// </summary>
        public async Task DisableSystemAsync(string systemId)
        {
            PanelLogger.LogInfo($"SystemsOrchestrator: DisableSystemAsync called for '{systemId}'");

            if (_activeSystems.TryGetValue(systemId, out var system))
            {
                PanelLogger.LogInfo($"SystemsOrchestrator: Found system '{systemId}', calling DisableAsync()");
                await system.DisableAsync();
                // Runs after DisableAsync so that disabling the last enabled system detaches the
                // handlers. Changes already queued and a running timer are left in place and still
                // flush.
                StopWatchingIfNoneActive();
                PanelLogger.LogInfo($"SystemsOrchestrator: System '{systemId}' disabled, IsEnabled={system.IsEnabled}");
            }
            else
            {
                PanelLogger.LogError($"SystemsOrchestrator: System '{systemId}' not found in active systems!");
            }
        }

        /// <summary>
        /// Get a system by ID.
        /// </summary>
        public ISystem? GetSystem(string id)
        {
            // Returns null for an unknown id; disabled systems are returned as well.
            return _activeSystems.GetValueOrDefault(id);
        }

        /// <summary>
        /// Get all active systems.
        /// </summary>
        public IEnumerable<ISystem> GetActiveSystems()
        {
            // Lazy query: IsEnabled is read when the caller enumerates the result, not when this
            // method returns.
            return _activeSystems.Values.Where(s => s.IsEnabled);
        }

        /// <summary>
        /// Get all registered systems (both enabled and disabled).
        /// </summary>
        public IEnumerable<ISystem> GetAllRegisteredSystems()
        {
            return _activeSystems.Values;
        }

        /// <summary>
        /// Suppress Rhino document event processing.
        /// Call Dispose() on the returned value to resume; the pending timer and changes are discarded.
        /// Use this before bulk object mutations (e.g. restore from preset) to avoid
        /// ModifyObjectAttributes timer thrashing.
        /// </summary>
        public IDisposable SuppressEvents()
        {
            // From here on QueueChange ignores every event. The flag is volatile because handlers
            // on other threads read it without a lock.
            _suppressEvents = true;
            PanelLogger.LogInfo("SystemsOrchestrator: Events suppressed for bulk operation");
            return new EventSuppressionScope(this);
        }

        /// <summary>
        /// Suppression is a single flag, not a count, so disposing any scope ends it. Disposal also
        /// discards every change queued before or during suppression, so no batch is delivered for
        /// the bulk operation.
        /// </summary>
        private class EventSuppressionScope : IDisposable
        {
            private readonly SystemsOrchestrator _orchestrator;
            public EventSuppressionScope(SystemsOrchestrator orchestrator) { _orchestrator = orchestrator; }
            public void Dispose()
            {
                _orchestrator._suppressEvents = false;
                lock (_orchestrator._timerLock)
                {
                    // Disposing the timer cancels a flush that has not started yet; a batch that
                    // was already snapshotted keeps running.
                    _orchestrator._coalesceTimer?.Dispose();
                    _orchestrator._coalesceTimer = null;
                    _orchestrator._pendingObjectChanges.Clear();
                }
                PanelLogger.LogInfo("SystemsOrchestrator: Events re-enabled, pending changes cleared");
            }
        }



        /// <summary>
        /// Clean shutdown: cancels pending work and unregisters all event handlers.
        /// GC cannot collect the singleton while event subscribers remain,
        /// so explicit teardown is required.
        /// </summary>
        public void Shutdown()
        {
            // The timer is stopped first so that no new flush starts while the handlers are being
            // detached.
            lock (_timerLock)
            {
                _coalesceTimer?.Dispose();
                _coalesceTimer = null;
            }

            lock (_stateLock)
            {
                // Handlers are removed only if StartWatchingIfNeeded attached them, matching its
                // six subscriptions one for one.
                if (_isEnabled)
                {
                    RhinoDoc.AddRhinoObject -= OnObjectAdded;
                    RhinoDoc.ModifyObjectAttributes -= OnObjectAttributesChanged;
                    RhinoDoc.ReplaceRhinoObject -= OnObjectReplaced;
                    RhinoDoc.DeleteRhinoObject -= OnObjectDeleted;
                    RhinoDoc.UndeleteRhinoObject -= OnObjectUndeleted;
                    RhinoDoc.BeforeTransformObjects -= OnBeforeTransformObjects;
                    _isEnabled = false;
                }

                // Pending ids are dropped, so nothing queued before shutdown is delivered by a
                // later flush.
                _pendingObjectChanges.Clear();
            }

            PanelLogger.LogInfo("SystemsOrchestrator: Shutdown complete");
        }

        private void StartWatchingIfNeeded()
        {
            lock (_stateLock)
            {
                if (_isEnabled)
                {
                    return;
                }

                // Both this check and the already-subscribed check run under _stateLock, so two
                // concurrent enables attach the handlers only once.
                bool anyEnabled = _activeSystems.Values.Any(s => s.IsEnabled);
                if (!anyEnabled)
                {
                    return;
                }

                RhinoDoc.AddRhinoObject += OnObjectAdded;
                RhinoDoc.ModifyObjectAttributes += OnObjectAttributesChanged;
                RhinoDoc.ReplaceRhinoObject += OnObjectReplaced;
                RhinoDoc.DeleteRhinoObject += OnObjectDeleted;
                RhinoDoc.UndeleteRhinoObject += OnObjectUndeleted;
                RhinoDoc.BeforeTransformObjects += OnBeforeTransformObjects;

                _isEnabled = true;
                PanelLogger.LogInfo("SystemsOrchestrator: Started watching for document changes (incl. BeforeTransformObjects)");
            }
        }

        private void StopWatchingIfNoneActive()
        {
            lock (_stateLock)
            {
                if (!_isEnabled)
                {
                    return;
                }

                // Disabling one of several enabled systems returns here, so the remaining systems
                // keep receiving events.
                bool anyEnabled = _activeSystems.Values.Any(s => s.IsEnabled);
                if (anyEnabled)
                {
                    return;
                }

                RhinoDoc.AddRhinoObject -= OnObjectAdded;
                RhinoDoc.ModifyObjectAttributes -= OnObjectAttributesChanged;
                RhinoDoc.ReplaceRhinoObject -= OnObjectReplaced;
                RhinoDoc.DeleteRhinoObject -= OnObjectDeleted;
                RhinoDoc.UndeleteRhinoObject -= OnObjectUndeleted;
                RhinoDoc.BeforeTransformObjects -= OnBeforeTransformObjects;

                _isEnabled = false;
                PanelLogger.LogInfo("SystemsOrchestrator: Stopped watching for document changes");
            }
        }

        #region Event Handlers

        private void OnObjectAdded(object sender, Rhino.DocObjects.RhinoObjectEventArgs e)
        {
            // New objects of any type are queued; only attribute, replace and transform events
            // filter by type. Untracked objects drop out later when no preset matches.
            QueueChange(e.TheObject.Id, ChangeType.Added);
        }

        private void OnObjectDeleted(object sender, Rhino.DocObjects.RhinoObjectEventArgs e)
        {
            // Deleted objects are queued regardless of type; at flush time they skip the document
            // lookup and the preset match.
            QueueChange(e.TheObject.Id, ChangeType.Deleted);
        }

        private void OnObjectUndeleted(object sender, Rhino.DocObjects.RhinoObjectEventArgs e)
        {
            // An undelete is reported to systems as Added, exactly like a new object.
            QueueChange(e.TheObject.Id, ChangeType.Added);
        }

        private void OnObjectAttributesChanged(object sender, Rhino.DocObjects.RhinoModifyObjectAttributesEventArgs e)
        {
            // Only curves, Breps and meshes are tracked
            if (e.RhinoObject.ObjectType != Rhino.DocObjects.ObjectType.Curve
                && e.RhinoObject.ObjectType != Rhino.DocObjects.ObjectType.Brep
                && e.RhinoObject.ObjectType != Rhino.DocObjects.ObjectType.Mesh)
            {
                return;
            }
            // Modified is the weakest change: in QueueChange it never overwrites an entry already
            // pending for the same id.
            QueueChange(e.RhinoObject.Id, ChangeType.Modified);
        }

        private void OnObjectReplaced(object sender, Rhino.DocObjects.RhinoReplaceObjectEventArgs e)
        {
            if (e.NewRhinoObject.ObjectType != Rhino.DocObjects.ObjectType.Curve
                && e.NewRhinoObject.ObjectType != Rhino.DocObjects.ObjectType.Brep
                && e.NewRhinoObject.ObjectType != Rhino.DocObjects.ObjectType.Mesh)
            {
                return;
            }

            RhinoApp.WriteLine($"SystemsOrchestrator: ReplaceRhinoObject {e.NewRhinoObject.Id:N} type={e.NewRhinoObject.ObjectType}");

            // Reset any pending transform flag — ReplaceRhinoObject is the real transform
            lock (_timerLock)
            {
                // Clearing the flag makes the timer that QueueChange starts next use the 50 ms
                // window instead of 150 ms.
                _transformPending = false;
            }

            QueueChange(e.NewRhinoObject.Id, ChangeType.Transformed);
        }

        /// <summary>
        /// Fired BEFORE geometry is modified. Stamp flag and use longer debounce
        /// so Systems only see the final geometry, not intermediate states.
        /// </summary>
        private void OnBeforeTransformObjects(object? sender, Rhino.DocObjects.RhinoTransformObjectsEventArgs e)
        {
            if (e.ObjectCount == 0) return;
            // When the transform copies objects, nothing is queued; only in-place transforms of
            // tracked types are queued early.
            if (e.ObjectsWillBeCopied) return;

            int queued = 0;
            for (int i = 0; i < e.ObjectCount; i++)
            {
                var obj = e.Objects[i];
                if (obj == null) continue;
                if (obj.ObjectType != Rhino.DocObjects.ObjectType.Curve
                    && obj.ObjectType != Rhino.DocObjects.ObjectType.Brep
                    && obj.ObjectType != Rhino.DocObjects.ObjectType.Mesh)
                    continue;

                // The flag is set before QueueChange so the timer it schedules uses the 150 ms
                // window. Example: moving two curves and a point queues two ids, each one
                // restarting a 150 ms timer, and logs "queued 2 of 3".
                lock (_timerLock)
                {
                    _transformPending = true;
                }
                QueueChange(obj.Id, ChangeType.Transformed);
                queued++;
            }

            if (queued > 0)
            {
                PanelLogger.LogInfo($"SystemsOrchestrator: BeforeTransformObjects - queued {queued} of {e.ObjectCount} objects");
            }
        }

        #endregion

        #region Batching & Coalescing

        /// <summary>
        /// Merges one change into the pending map and restarts the debounce timer. It is called
        /// from the Rhino event handlers on whatever thread raises them.
        /// </summary>
        private void QueueChange(Guid objectId, ChangeType type)
        {
            // During bulk operations (restore), skip queuing to avoid timer thrashing.
            if (_suppressEvents)
            {
                return;
            }

            bool backpressureHit = false;

            lock (_timerLock)
            {
                // Back-pressure check
                if (_pendingObjectChanges.Count >= MAX_PENDING_CHANGES)
                {
                    // The count is checked before adding, so with 1000 ids already pending the
                    // incoming id is still added, making 1001. The debounce timer is then
                    // cancelled and a flush starts straight away instead of waiting.
                    PanelLogger.LogWarn($"SystemsOrchestrator: Pending changes queue full ({_pendingObjectChanges.Count}), scheduling immediate flush");

                    _coalesceTimer?.Dispose();
                    _coalesceTimer = null;
                    backpressureHit = true;
                    // Fall through to add this change, then flush outside the lock
                }

                // Coalescing Logic: Optimize redundant changes
                if (_pendingObjectChanges.TryGetValue(objectId, out var existing))
                {
                    // Merge rules, traced: Deleted always wins; Added or Transformed replace
                    // anything except Deleted; Modified never replaces. So Added then Modified
                    // stays Added, Transformed then Deleted becomes Deleted, and Deleted then
                    // Added stays Deleted.
                    if (type == ChangeType.Deleted)
                    {
                        _pendingObjectChanges[objectId] = ChangeType.Deleted;
                    }
                    else if (type == ChangeType.Transformed || type == ChangeType.Added)
                    {
                        // A pending Deleted is kept even if the object is undeleted before the
                        // flush, so that batch still reports the id as Deleted.
                        if (existing != ChangeType.Deleted)
                        {
                            _pendingObjectChanges[objectId] = type;
                        }
                    }
                    else if (type == ChangeType.Modified && existing == ChangeType.Modified)
                    {
                        // Already pending modified, nothing to update
                    }
                }
                else
                {
                    // The first change for an id is stored as it is, whatever its type.
                    _pendingObjectChanges[objectId] = type;
                }

                // If back-pressure was hit, skip timer scheduling — we'll flush immediately below
                if (!backpressureHit)
                {
                    // Disposing the previous timer before creating this one is what makes this a
                    // debounce: only the timer from the latest change fires.
                    _coalesceTimer?.Dispose();
                    // Use a longer debounce window when geometry transform is pending,
                    // to avoid feeding intermediate states to Systems during gumballs.
                    int debounce = _transformPending ? TRANSFORM_COALESCE_MS : COALESCE_MS;
                    // The callback clears _transformPending before flushing, so later changes use
                    // 50 ms unless another transform starts. Exceptions are caught inside because
                    // an async lambda given to Timer is async void, and no caller would observe an
                    // escaping exception.
                    _coalesceTimer = new System.Threading.Timer(async _ =>
                    {
                        try
                        {
                            lock (_timerLock)
                            {
                                _transformPending = false;
                            }
                            await ProcessBatchedChangesAsync();
                        }
                        catch (Exception ex)
                        {
                            PanelLogger.LogError($"SystemsOrchestrator: Timer callback error: {ex.Message}");
                            RhinoApp.InvokeOnUiThread(() => RhinoApp.WriteLine($"SystemsOrchestrator: Timer error: {ex.Message}"));
                        }
                    }, null, debounce, Timeout.Infinite);
                }
            } // lock(_timerLock)

            // Back-pressure: flush immediately outside lock to guarantee the flush runs
            if (backpressureHit)
            {
                // Started on the thread pool and not awaited, so the Rhino event handler returns
                // without waiting for the flush.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await ProcessBatchedChangesAsync();
                    }
                    catch (Exception ex)
                    {
                        PanelLogger.LogError($"SystemsOrchestrator: Backpressure flush error: {ex.Message}");
                    }
                });
            }
        }

        /// <summary>
        /// Drains the pending map once: snapshot it under the lock, match objects on the UI thread,
        /// then notify systems. Only one run executes at a time.
        /// </summary>
        private async Task ProcessBatchedChangesAsync()
        {
            // Reentrancy guard — if a batch is already being processed, reschedule
            // and exit, instead of allowing overlapping async tasks to race on system state.
            if (Interlocked.CompareExchange(ref _processingBatch, 1, 0) != 0)
            {
                PanelLogger.LogInfo("SystemsOrchestrator: ProcessBatch skipped - already processing, scheduling retry");
                lock (_timerLock)
                {
                    // Reschedule so the changes queued during this processing run
                    // get picked up once the current batch finishes.
                    _coalesceTimer?.Dispose();
                    _coalesceTimer = new System.Threading.Timer(async _ =>
                    {
                        try { await ProcessBatchedChangesAsync(); }
                        catch (Exception ex) { PanelLogger.LogError($"SystemsOrchestrator: Retry timer error: {ex.Message}"); }
                    }, null, TRANSFORM_COALESCE_MS, Timeout.Infinite);
                }
                return;
            }

            try
            {
                Dictionary<Guid, ChangeType> batch;
                lock (_timerLock)
                {
                    // Returning here still runs the finally block and resets the guard. An empty
                    // map, for example on a retry whose changes were already taken, ends without
                    // notifying anyone.
                    if (_pendingObjectChanges.Count == 0) return;
                    // Copying and then clearing under the lock means changes queued after this
                    // point go into the next batch and do not alter this one.
                    batch = new Dictionary<Guid, ChangeType>(_pendingObjectChanges);
                    _pendingObjectChanges.Clear();
                }

                RhinoApp.InvokeOnUiThread(() => RhinoApp.WriteLine($"SystemsOrchestrator: ProcessBatch START - {batch.Count} changes"));

                // Carries the match result from the UI thread back to this method. Every path
                // through the callback calls SetResult, including the catch, so a matching error
                // still completes the await below.
                var tcs = new TaskCompletionSource<Dictionary<ISystem, List<ObjectChangeContext>>>();

                // Document lookups and semantic data reads run on Rhino's UI thread through
                // InvokeOnUiThread.
                RhinoApp.InvokeOnUiThread(() =>
                {
                    try
                    {
                        var doc = RhinoDoc.ActiveDoc;
                        if (doc == null)
                        {
                            RhinoApp.WriteLine("SystemsOrchestrator: No active doc");
                            tcs.SetResult(new Dictionary<ISystem, List<ObjectChangeContext>>());
                            return;
                        }

                        // Enabled state is read at flush time, so a system disabled after a change
                        // was queued does not receive that change.
                        var activeSystems = GetActiveSystems().ToList();
                        if (!activeSystems.Any())
                        {
                            RhinoApp.WriteLine("SystemsOrchestrator: No active systems!");
                            tcs.SetResult(new Dictionary<ISystem, List<ObjectChangeContext>>());
                            return;
                        }

                        RhinoApp.WriteLine($"SystemsOrchestrator: {activeSystems.Count} active system(s), matching {batch.Count} changes");

                        var systemResults = new Dictionary<ISystem, List<ObjectChangeContext>>();

                        // The system loop is the outer one, so each changed id is invalidated and
                        // looked up once per active system. For example, 2 systems and 10 changes
                        // make 20 InvalidatePresetCache calls.
                        foreach (var system in activeSystems)
                        {
                            var contexts = new List<ObjectChangeContext>();

                            foreach (var change in batch)
                            {
                                Guid objId = change.Key;
                                ChangeType type = change.Value;

                                // Semantic cache must be invalidated for every changed object
                                // regardless of whether it matches any system's input presets.
                                SemanticContext.Instance.InvalidatePresetCache(objId);

                                // Deleted objects are gone from the doc — only the GUID is available.
                                // Pass a minimal context so systems can remove their own data.
                                if (type == ChangeType.Deleted)
                                {
                                    // Every active system receives every deleted id, with no
                                    // preset check and with PresetId left unset.
                                    contexts.Add(new ObjectChangeContext { ObjectId = objId, Type = type });
                                    continue;
                                }

                                // Find the object
                                var obj = doc.Objects.FindId(objId);
                                // An id that is no longer in the active document is left out of
                                // this batch for every system.
                                if (obj == null)
                                {
                                    RhinoApp.WriteLine($"SystemsOrchestrator: Object {objId:N} not found in doc");
                                    continue;
                                }

                                // Match against input presets
                                string? matchedPreset = null;
                                bool hasMatch = false;

                                // Keys are tried in InputPresets order and the first match wins,
                                // so an object that matches several keys is reported once, with
                                // the first key.
                                foreach (var presetKey in system.Definition.InputPresets)
                                {
                                    if (MatchesPreset(obj, presetKey))
                                    {
                                        hasMatch = true;
                                        matchedPreset = presetKey;
                                        break;
                                    }
                                }

                                RhinoApp.WriteLine($"SystemsOrchestrator: {objId:N} type={obj.ObjectType} matched={hasMatch} preset={matchedPreset ?? "none"}");

                                // An object that matches none of this system's presets is left out
                                // of its list.
                                if (hasMatch)
                                {
                                    contexts.Add(new ObjectChangeContext
                                    {
                                        ObjectId = objId,
                                        Type = type,
                                        PresetId = matchedPreset
                                    });
                                }
                            }

                            // A system with no matching change gets no entry, and so no
                            // OnInputChangedAsync call.
                            if (contexts.Any())
                            {
                                systemResults[system] = contexts;
                            }
                        }

                        RhinoApp.WriteLine($"SystemsOrchestrator: Matched {systemResults.Values.Sum(c => c.Count)} changes to {systemResults.Count} system(s)");
                        tcs.SetResult(systemResults);
                    }
                    catch (Exception ex)
                    {
                        PanelLogger.LogError($"SystemsOrchestrator: ProcessBatchedChangesAsync UI error: {ex.Message}");
                        RhinoApp.WriteLine($"SystemsOrchestrator: ERROR in ProcessBatch: {ex.Message}");
                        tcs.SetResult(new Dictionary<ISystem, List<ObjectChangeContext>>());
                    }
                });

                var results = await tcs.Task;

                // Systems are awaited one after another. An exception from one is logged and the
                // remaining systems are still notified.
                foreach (var kvp in results)
                {
                    try
                    {
                        RhinoApp.WriteLine($"SystemsOrchestrator: Notifying system {kvp.Key.Definition.Id} of {kvp.Value.Count} changes");
                        await kvp.Key.OnInputChangedAsync(kvp.Value);
                    }
                    catch (Exception ex)
                    {
                        PanelLogger.LogError($"SystemsOrchestrator: System {kvp.Key.Definition.Id} OnInputChangedAsync error: {ex.Message}");
                    }
                }

                // Log when no systems matched (debugging aid)
                if (!results.Any())
                {
                    RhinoApp.InvokeOnUiThread(() =>
                        RhinoApp.WriteLine($"SystemsOrchestrator: ProcessBatch END - no systems matched"));
                }
            }
            finally
            {
                // The reset sits in finally so an exception or an early return never leaves the
                // guard at 1, which would turn every later flush into a retry.
                Interlocked.Exchange(ref _processingBatch, 0);
            }
        }

        /// <summary>
        /// Splits the key on ':' and compares the object's stored PresetId for that namespace and
        /// contract with the third part. For example, "ns:c:p1" matches when GetPresetData(obj.Id,
        /// "ns", "c") returns PresetId "p1". Keys with fewer than three parts never match, parts
        /// after the third are ignored, and null data gives false.
        /// </summary>
        private bool MatchesPreset(Rhino.DocObjects.RhinoObject obj, string presetKey)
        {
            // Format: $"{semanticNamespace}:{contractName}:{presetId}"
            var parts = presetKey.Split(':');
            if (parts.Length < 3)
            {
                return false;
            }

            var ns = parts[0];
            var contract = parts[1];
            var expectedPreset = parts[2];

            var data = SemanticContext.Instance.GetPresetData(obj.Id, ns, contract);

            return data?.PresetId == expectedPreset;
        }

        #endregion
    }
}
