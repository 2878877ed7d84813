/*
 * Tracks objects in the active Rhino document that carry "normero:" user-string keys and
 * republishes their changes as semantic events for the side panel. Enable hooks Rhino document
 * events and preset events from SemanticKeyManagementService, and Disable unhooks them. Attribute
 * edits and transforms go into a pending set that a one-shot timer flushes, so a burst of edits
 * yields one change event per object plus one batch event. Undeletes, preset changes and deletions
 * are raised at once. The bake, update and delete methods write to the document on the UI thread
 * inside an EventSuppressor scope, which silences these handlers until the write finishes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Normero.Core.Domain.Events;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Domain.Models;
using Normero.Features.Semantic.Core;
using Normero.Features.Semantic.Services;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Normero.Core.Infrastructure.Services
{
    /// <summary>
    /// Implementation of IDocumentStateService using Rhino's RhinoDoc events.
    /// 
    /// Design:
    /// - Subscribes to Rhino document events (modified, deleted)
    /// - Filters for objects with MironoSemantics metadata
    /// - Raises structured events for SidePanel consumption
    /// 
    /// Thread Safety: All methods marshal to Rhino's UI thread where required.
    /// </summary>
    public class DocumentStateService : IDocumentStateService
    {
        /// <summary>
        /// Used only in the double-checked creation inside Instance, so the first callers racing on
        /// different threads still end up sharing one service.
        /// </summary>
        private static readonly object _instanceLock = new object();
        private static DocumentStateService _instance;

        /// <summary>
        /// Singleton instance of the service.
        /// </summary>
        public static DocumentStateService Instance
        {
            get
            {
                // Checking once without the lock keeps later reads cheap. The second check inside
                // the lock stops two threads that both saw null from each building an instance.
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new DocumentStateService();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Guards _isEnabled so that Enable and Disable run one at a time and each subscribes or
        /// unsubscribes the full set of handlers.
        /// </summary>
        private readonly object _stateLock = new object();
        private bool _isEnabled;
        /// <summary>
        /// Ids waiting for the debounce flush. Because it is a set, an object modified several
        /// times in one window is reported once. It is read and written only under _debounceLock.
        /// </summary>
        private readonly HashSet<Guid> _pendingChanges = new HashSet<Guid>();
        private readonly object _debounceLock = new object();
        /// <summary>
        /// One-shot timer that is rebuilt on every enqueue. Only the latest instance is kept, so
        /// only the last scheduled flush stays pending.
        /// </summary>
        private System.Threading.Timer _debounceTimer;
        /// <summary>
        /// Read each time a timer is created, so a new interval takes effect from the next enqueued
        /// change.
        /// </summary>
        private int _debounceMs = DEFAULT_DEBOUNCE_MS;
        private const int DEFAULT_DEBOUNCE_MS = 100;
        /// <summary>
        /// A single flag shared by every EventSuppressor, IsEventsSuppressed and IsBaking. It is
        /// read and written only under _suppressLock.
        /// </summary>
        private bool _suppressEvents;
        private readonly object _suppressLock = new object();

        /// <summary>
        /// Event raised when a semantic object is modified.
        /// </summary>
        public event EventHandler<SemanticObjectChangedEventArgs> SemanticObjectChanged;

        /// <summary>
        /// Event raised when a semantic object is deleted.
        /// </summary>
        public event EventHandler<SemanticObjectDeletedEventArgs> SemanticObjectDeleted;

        /// <summary>
        /// Event raised when a semantic object is baked to document.
        /// </summary>
        public event EventHandler<SemanticObjectBakedEventArgs> SemanticObjectBaked;

        /// <summary>
        /// Event raised when multiple semantic objects change in one operation.
        /// </summary>
        public event EventHandler<SemanticObjectsBatchChangedEventArgs> SemanticObjectsBatchChanged;

        /// <summary>
        /// Constructor (private for singleton).
        /// </summary>
        private DocumentStateService()
        {
            PanelLogger.LogInfo("DocumentStateService: Initialized", null);
        }

        /// <summary>
        /// Gets whether the service is enabled.
        /// Enable before using, disable when done to unsubscribe from events.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                lock (_stateLock)
                {
                    return _isEnabled;
                }
            }
        }

        /// <summary>
        /// Gets or sets the debounce interval in milliseconds.
        /// Set to 0 to disable debouncing.
        /// </summary>
        public int DebounceIntervalMs
        {
            // Not locked: a concurrent set is seen by the next EnqueuePendingChange, not by a
            // timer already running.
            get => _debounceMs;
            set
            {
                // Negative values are rejected. Zero is accepted and makes the timer fire right
                // away, so each enqueue is flushed almost at once on a timer thread.
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                _debounceMs = value;
                PanelLogger.LogDebug($"DocumentStateService: Debounce interval set to {value}ms", null);
            }
        }

        /// <summary>
        /// Enables the service and subscribes to Rhino document events.
        /// </summary>
        public void Enable()
        {
            lock (_stateLock)
            {
                // Returning early makes repeat calls harmless. Without it the handlers would be
                // added twice to the static Rhino events and each change would be reported twice.
                if (_isEnabled)
                {
                    return;
                }

                // Subscribe to Rhino document events
                RhinoDoc.ModifyObjectAttributes += OnRhinoObjectModified;
                RhinoDoc.DeleteRhinoObject += OnRhinoObjectDeleted;
                RhinoDoc.UndeleteRhinoObject += OnRhinoObjectUndeleted;
                RhinoDoc.AddRhinoObject += OnRhinoObjectAdded;
                RhinoDoc.BeforeTransformObjects += OnBeforeTransformObjects;
                RhinoDoc.EndOpenDocument += OnEndOpenDocument;

                // Subscribe to preset events from the key management service
                SemanticKeyManagementService.Instance.PresetApplied += OnPresetApplied;
                SemanticKeyManagementService.Instance.PresetRemoved += OnPresetRemoved;

                // Set only after every handler is attached, so IsEnabled is true only once all
                // subscriptions are in place.
                _isEnabled = true;
                PanelLogger.LogInfo("DocumentStateService: Enabled and subscribed to document events", null);
            }
        }

        /// <summary>
        /// Disables the service and unsubscribes from Rhino document events.
        /// </summary>
        public void Disable()
        {
            // Disabling a service that was never enabled does nothing. This avoids removing
            // handlers that were never added.
            lock (_stateLock)
            {
                if (!_isEnabled)
                {
                    return;
                }

                // Unsubscribe from Rhino document events
                RhinoDoc.ModifyObjectAttributes -= OnRhinoObjectModified;
                RhinoDoc.DeleteRhinoObject -= OnRhinoObjectDeleted;
                RhinoDoc.UndeleteRhinoObject -= OnRhinoObjectUndeleted;
                RhinoDoc.AddRhinoObject -= OnRhinoObjectAdded;
                RhinoDoc.BeforeTransformObjects -= OnBeforeTransformObjects;
                RhinoDoc.EndOpenDocument -= OnEndOpenDocument;

                // Unsubscribe from preset events
                SemanticKeyManagementService.Instance.PresetApplied -= OnPresetApplied;
                SemanticKeyManagementService.Instance.PresetRemoved -= OnPresetRemoved;

                // Cleanup debounce timer
                _debounceTimer?.Dispose();
                // Dropping the timer reference lets the next enqueue after a re-enable start with
                // a new timer.
                _debounceTimer = null;

                // Pending ids are dropped without being flushed, so edits still inside the
                // debounce window when the service is disabled produce no change events.
                lock (_debounceLock)
                {
                    _pendingChanges.Clear();
                }

                // Cleared last, so IsEnabled reports false only after every handler has been
                // detached.
                _isEnabled = false;
                PanelLogger.LogInfo("DocumentStateService: Disabled and unsubscribed from events", null);
            }
        }

        /// <summary>
        /// Suppresses events to prevent feedback loops during bulk operations.
        /// Returns a disposable that resumes events when disposed.
        /// </summary>
        private IDisposable SuppressEvents()
        {
            return new EventSuppressor(this);
        }

        /// <summary>
        /// RAII scope for bulk writes: suppresses document events for the duration
        /// of the scope and resumes them on exit.
        /// </summary>
        public IDisposable BeginBulkWrite() => new EventSuppressor(this);

        /// <summary>
        /// Gets whether events are currently suppressed.
        /// </summary>
        private bool IsEventsSuppressed
        {
            // The lock makes the flag set by an EventSuppressor on the UI thread visible to
            // handlers running on other threads.
            get
            {
                lock (_suppressLock)
                {
                    return _suppressEvents;
                }
            }
        }

        /// <summary>
        /// Indikerer om en baking-operation er i gang.
        /// Samme flagget som EventSuppressor allerede setter — dette er bare en
        /// eksponert read-only view.
        /// </summary>
        public bool IsBaking
        {
            // Returns the same flag as IsEventsSuppressed. It is true during any suppression
            // scope, including UpdateSemanticDataAsync and BeginBulkWrite, not only during baking.
            get
            {
                lock (_suppressLock)
                {
                    return _suppressEvents;
                }
            }
        }

        /// <summary>
        /// Handles Rhino object modification event.
        /// </summary>
        private void OnRhinoObjectModified(object sender, RhinoModifyObjectAttributesEventArgs e)
        {
            // Changes made inside a suppression scope are ignored here. Otherwise the service's
            // own bakes and updates would loop back as external edits.
            if (IsEventsSuppressed)
            {
                return;
            }

            // HasSemantics looks the object up again in the active document by id and checks for a
            // "normero:" key. Objects without such a key raise no event.
            if (!HasSemantics(e.RhinoObject.Id))
            {
                return;
            }

            PanelLogger.LogDebug($"DocumentStateService: Semantic object modified: {e.RhinoObject.Id}", null);
            // This is not reported right away. The id goes to the debounce set, and its semantics
            // are read again when the timer fires.
            EnqueuePendingChange(e.RhinoObject.Id);
        }

        /// <summary>
        /// Handles Rhino object deletion event.
        /// </summary>
        private void OnRhinoObjectDeleted(object sender, RhinoObjectEventArgs e)
        {
            // Suppressed deletions, such as those inside a bulk-write scope, raise no
            // SemanticObjectDeleted event.
            if (IsEventsSuppressed)
            {
                return;
            }

            // Reads the keys from the object carried by the event instead of calling HasSemantics,
            // which would look the id up in the active document. The match is the same
            // case-insensitive "normero:" prefix test. A null object, null attributes or null user
            // strings count as "no semantics".
            if (!(e.TheObject?.Attributes?.GetUserStrings()?.AllKeys.Any(k => k != null && k.StartsWith("normero:", StringComparison.OrdinalIgnoreCase)) ?? false))
            {
                return;
            }

            PanelLogger.LogDebug($"DocumentStateService: Semantic object deleted: {e.ObjectId}", null);

            // Fire deletion event
            SemanticObjectDeleted?.Invoke(this, new SemanticObjectDeletedEventArgs
            {
                ObjectId = e.ObjectId,
                Timestamp = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Handles Rhino object undeletion event (undo/redo).
        /// </summary>
        private void OnRhinoObjectUndeleted(object sender, RhinoObjectEventArgs e)
        {
            // Undo that restores an object is silenced in the same way as other handlers while a
            // suppression scope is open.
            if (IsEventsSuppressed)
            {
                return;
            }

            // The restored object has to be findable by id in the active document with a
            // "normero:" key for the change event to fire.
            if (!HasSemantics(e.ObjectId))
            {
                return;
            }

            PanelLogger.LogDebug($"DocumentStateService: Semantic object undeleted (undo): {e.ObjectId}", null);

            // Treat as a change - the object was restored
            var semantics = GetSemanticsInternal(e.ObjectId);
            // If the first "normero:" value fails to deserialize or is blank, GetSemanticsInternal
            // returns null and no change event is raised. Unlike edits, this path skips the
            // debounce and fires at once with ChangeType.Both.
            if (semantics != null)
            {
                SemanticObjectChanged?.Invoke(this, new SemanticObjectChangedEventArgs
                {
                    ObjectId = e.ObjectId,
                    Semantics = semantics,
                    ChangeType = Domain.Events.ChangeType.Both,
                    Timestamp = DateTime.UtcNow
                });
            }
        }

        /// <summary>
        /// Handles Rhino object added event.
        /// </summary>
        private void OnRhinoObjectAdded(object sender, RhinoObjectEventArgs e)
        {
            // Objects added during a bake are ignored here because the bake runs inside a
            // suppression scope. The SemanticObjectBaked event reports them instead.
            if (IsEventsSuppressed)
            {
                return;
            }

            if (!HasSemantics(e.ObjectId))
            {
                return;
            }

            // Adds are only logged. No change event is raised and nothing is queued.
            PanelLogger.LogDebug($"DocumentStateService: Semantic object added: {e.ObjectId}", null);
        }

        /// <summary>
        /// Handles object transformation event (move, rotate, scale).
        /// </summary>
        private void OnBeforeTransformObjects(object sender, RhinoTransformObjectsEventArgs e)
        {
            // Suppressed transforms are not queued, so geometry moved inside a bulk-write scope
            // gets no debounced change event.
            if (IsEventsSuppressed)
            {
                return;
            }

            // Every object in the transform that has semantics is queued. For example, moving
            // three tagged objects and one untagged object queues three ids, and these flush
            // together as one batch.
            foreach (var obj in e.Objects)
            {
                // This handler runs before the transform. The semantics are read later, when the
                // debounce timer fires, not at this point.
                if (HasSemantics(obj.Id))
                {
                    EnqueuePendingChange(obj.Id);
                }
            }
        }

        /// <summary>
        /// Handles document open event.
        /// </summary>
        private void OnEndOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            // Clear visualization conduits when new document opens
            // Prevents stale conduits from persisting when switching documents
            if (!e.Merge)  // Not merging into the current document
            {
                // A merge import keeps the current document, so conduits are cleared only for a
                // fresh open. This handler ignores the suppression flag.
                PanelLogger.LogInfo("DocumentStateService: New document opened, clearing conduits", null);
                VisualizationService.Instance.ClearAllConduits();
            }
        }

        /// <summary>
        /// Enqueu an object change for debounced processing.
        /// </summary>
        private void EnqueuePendingChange(Guid objectId)
        {
            // Adding the id and replacing the timer under the same lock means no id can be added
            // after a flush has taken its snapshot without a new timer being started for it.
            lock (_debounceLock)
            {
                // Adding an id already in the set changes nothing, so repeated edits to one object
                // cost no extra event.
                _pendingChanges.Add(objectId);

                // Reset debounce timer
                _debounceTimer?.Dispose();
                // Disposing the old timer and starting a new one restarts the countdown. With the
                // default 100 ms, edits at 0, 40 and 80 ms lead to a single flush at about 180 ms.
                // The infinite period makes each timer fire only once.
                _debounceTimer = new System.Threading.Timer(
                    _ =>
                    {
                        // The callback runs on a thread-pool thread, so any exception is caught
                        // and logged here rather than escaping the timer.
                        try
                        {
                            // Events raised inside this call, and handlers of
                            // SemanticObjectChanged and SemanticObjectsBatchChanged, run on the
                            // timer's thread-pool thread, not the Rhino UI thread.
                            ProcessPendingChanges();
                        }
                        catch (Exception ex)
                        {
                            PanelLogger.LogError($"DocumentStateService: Error processing pending changes: {ex.Message}", null);
                        }
                    },
                    null,
                    _debounceMs,
                    System.Threading.Timeout.Infinite
                );
            }
        }

        /// <summary>
        /// Processes all pending changes after debounce window.
        /// </summary>
        private void ProcessPendingChanges()
        {
            HashSet<Guid> objectSet;

            lock (_debounceLock)
            {
                // An empty set means another flush already took these ids, or Disable cleared
                // them. Nothing is raised in that case.
                if (_pendingChanges.Count == 0)
                {
                    return;
                }

                // Taking a copy and clearing the set under the lock lets events be raised outside
                // it. Ids added while events are being raised go into a fresh set for the next
                // timer.
                objectSet = new HashSet<Guid>(_pendingChanges);
                _pendingChanges.Clear();
            }

            PanelLogger.LogDebug($"DocumentStateService: Processing {objectSet.Count} pending changes (debounced)", null);

            // Fetch all semantics and create change events
            var changes = new List<SemanticObjectChangedEventArgs>();

            // Each id is read again from the document now. An id whose object has been deleted, or
            // whose semantics do not parse, is skipped, because GetSemanticsInternal returns null
            // for it.
            foreach (var objectId in objectSet)
            {
                var semantics = GetSemanticsInternal(objectId);
                // Only objects whose semantics could be read count. If two of five queued objects
                // were deleted, there are three individual events and a batch of three.
                if (semantics != null)
                {
                    var change = new SemanticObjectChangedEventArgs
                    {
                        ObjectId = objectId,
                        Semantics = semantics,
                        ChangeType = Domain.Events.ChangeType.Both,
                        Timestamp = DateTime.UtcNow
                    };

                    // Fire individual event
                    SemanticObjectChanged?.Invoke(this, change);
                    // Each change object is both raised on its own and collected, so subscribers
                    // to the batch event get the same instances.
                    changes.Add(change);
                }
            }

            // Fire batch event if there are any changes
            if (changes.Count > 0)
            {
                // No batch event is raised when every queued object was skipped, which keeps
                // subscribers from getting an empty Changes list.
                SemanticObjectsBatchChanged?.Invoke(this, new SemanticObjectsBatchChangedEventArgs
                {
                    Changes = changes,
                    Timestamp = DateTime.UtcNow
                });
            }
        }

        /// <summary>
        /// Handles preset application event.
        /// </summary>
        private void OnPresetApplied(object sender, PresetAppliedEventArgs e)
        {
            // ApplyPreset calls made during a bake or UpdateSemanticDataAsync land inside a
            // suppression scope, so their PresetApplied notifications stop here and the callers
            // raise their own events.
            if (IsEventsSuppressed)
            {
                return;
            }

            PanelLogger.LogDebug($"DocumentStateService: Preset applied: {e.PresetId} to {e.ObjectId} (transition: {e.IsTransition})", null);

            // Fetch the semantics and fire change event
            var semantics = GetSemanticsInternal(e.ObjectId);
            // A transition preset is reported as ChangeType.Both, and any other preset as
            // ChangeType.Semantics. Nothing is raised if the object's semantics cannot be read.
            if (semantics != null)
            {
                SemanticObjectChanged?.Invoke(this, new SemanticObjectChangedEventArgs
                {
                    ObjectId = e.ObjectId,
                    Semantics = semantics,
                    ChangeType = e.IsTransition ? Domain.Events.ChangeType.Both : Domain.Events.ChangeType.Semantics,
                    Timestamp = DateTime.UtcNow
                });
            }
        }

        /// <summary>
        /// Handles preset removal event.
        /// </summary>
        private void OnPresetRemoved(object sender, PresetRemovedEventArgs e)
        {
            // Preset removals made inside a suppression scope raise no deletion event.
            if (IsEventsSuppressed)
            {
                return;
            }

            // The object may still exist. Removing a preset is reported through
            // SemanticObjectDeleted, carrying the removed category and subcategory so listeners
            // know which semantics went away.
            PanelLogger.LogDebug($"DocumentStateService: Preset removed from {e.ObjectId} (transition: {e.WasTransition})", null);

            // Fire deletion event
            SemanticObjectDeleted?.Invoke(this, new SemanticObjectDeletedEventArgs
            {
                ObjectId = e.ObjectId,
                Category = e.Category,
                SubCategory = e.SubCategory,
                Timestamp = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Marshals an action to the Rhino UI thread and awaits completion.
        /// </summary>
        private static System.Threading.Tasks.Task RunOnUiThread(Action action)
        {
            // When already on the UI thread, the action runs inline and any exception is thrown
            // directly to the caller instead of being stored in a task.
            if (!RhinoApp.InvokeRequired)
            {
                action();
                return System.Threading.Tasks.Task.CompletedTask;
            }

            // RunContinuationsAsynchronously keeps awaiting code from running inline inside the
            // UI-thread callback when SetResult is called, so the caller's continuation does not
            // run on the UI thread as part of that callback.
            var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            RhinoApp.InvokeOnUiThread(() =>
            {
                // Any exception from the action is moved into the task, so awaiting callers, or
                // GetResult in the synchronous bake, see it on their own thread.
                try { action(); tcs.SetResult(true); }
                catch (Exception ex) { tcs.SetException(ex); }
            });
            // The task completes only after Rhino has run the queued callback on the UI thread.
            return tcs.Task;
        }

        /// <summary>
        /// Bakes geometry objects to the Rhino document with semantic metadata.
        /// </summary>
        public List<Guid> BakeGeometryWithSemantics(IEnumerable<GeometryWithSemantics> items)
        {
            // Both the null check on the active document and the capture of doc happen on the
            // calling thread. The same document instance is then used on the UI thread, even if
            // the active document changes in between.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                throw new InvalidOperationException("No active RhinoDoc");
            }

            // Materialising the items once keeps a lazy sequence from being enumerated again on
            // the UI thread.
            var itemList = items.ToList();
            // No UI-thread trip and no undo record for empty input.
            if (itemList.Count == 0)
            {
                return new List<Guid>();
            }

            var bakedIds = new List<Guid>();
            // Blocks the calling thread until the UI thread finishes. GetResult rethrows the
            // original exception rather than an AggregateException. Called on the UI thread, the
            // bake runs inline.
            RunOnUiThread(() => BakeGeometryCore(doc, itemList, bakedIds)).GetAwaiter().GetResult();
            return bakedIds;
        }

        /// <summary>
        /// Async variant of BakeGeometryWithSemantics. Marshals the Rhino document
        /// add and preset application to the UI thread, but awaits completion via
        /// TaskCompletionSource instead of blocking the calling thread.
        /// </summary>
        public async System.Threading.Tasks.Task<List<Guid>> BakeGeometryWithSemanticsAsync(IEnumerable<GeometryWithSemantics> items)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                throw new InvalidOperationException("No active RhinoDoc");
            }

            var itemList = items.ToList();
            if (itemList.Count == 0)
            {
                return new List<Guid>();
            }

            var bakedIds = new List<Guid>();
            // Shares BakeGeometryCore with the synchronous version, so both get the same undo
            // grouping, suppression and events. Only the waiting differs.
            await RunOnUiThread(() => BakeGeometryCore(doc, itemList, bakedIds));
            return bakedIds;
        }

        /// <summary>
        /// Adds each item, applies its preset through SemanticKeyManagementService and stamps Meta,
        /// all under one undo record. Processing stops at the first failure, and bakedIds then
        /// holds only the ids already baked. Baked events are raised only if every item succeeds.
        /// </summary>
        private void BakeGeometryCore(RhinoDoc doc, List<GeometryWithSemantics> itemList, List<Guid> bakedIds)
        {
            // Suppression covers the document adds, ApplyPreset and CommitChanges, so the add,
            // modify and preset handlers do not report this service's own writes.
            using (SuppressEvents())
            {
                // Groups every add and attribute write into one undo step, so a single Undo
                // removes the whole bake.
                uint undoRecordId = doc.BeginUndoRecord("Bake Smart Geometry");
                try
                {
                    foreach (var item in itemList)
                    {
                        // The switch below either assigns newId or throws, so Guid.Empty after it
                        // always means Rhino rejected the add.
                        Guid newId = Guid.Empty;

                        // Type patterns are tried in order. A geometry that is not a Curve, Brep,
                        // Mesh or Extrusion (for example a Point) ends the whole bake with
                        // NotSupportedException.
                        switch (item.Geometry)
                        {
                            case Curve curve:
                                newId = doc.Objects.AddCurve(curve, item.Attributes);
                                break;
                            case Brep brep:
                                newId = doc.Objects.AddBrep(brep, item.Attributes);
                                break;
                            case Mesh mesh:
                                newId = doc.Objects.AddMesh(mesh, item.Attributes);
                                break;
                            case Extrusion extrusion:
                                newId = doc.Objects.AddExtrusion(extrusion, item.Attributes);
                                break;
                            default:
                                throw new NotSupportedException($"Geometry type {item.Geometry.GetType().Name} not supported for baking");
                        }

                        // Rhino reports a rejected add by returning Guid.Empty rather than by
                        // throwing. This check turns that into an exception so the bake stops.
                        if (newId == Guid.Empty)
                        {
                            throw new InvalidOperationException($"Failed to add {item.Geometry.GetType().Name} to document");
                        }

                        // Apply semantics
                        var result = SemanticKeyManagementService.Instance.ApplyPreset(
                            new[] { newId },
                            item.Semantics.CategoryId,
                            item.Semantics.PresetId,
                            item.Semantics.Params,
                            item.Semantics.SubCategory
                        );

                        // Semantics are written after the object exists, because ApplyPreset works
                        // on object ids. A failure here leaves the newly added object in the
                        // document without its preset.
                        if (!result.success)
                        {
                            throw new InvalidOperationException($"Failed to apply semantics: {result.errorMessage}");
                        }

                        // Stamp Meta directly on the RhinoObject.
                        if (item.Semantics.Meta != null)
                        {
                            // Meta is written as a separate "mirono:meta" user string after
                            // ApplyPreset. CommitChanges pushes the attribute edit back into the
                            // document.
                            var rhinoObj = doc.Objects.FindId(newId);
                            if (rhinoObj != null)
                            {
                                var metaJson = System.Text.Json.JsonSerializer.Serialize(item.Semantics.Meta);
                                rhinoObj.Attributes.SetUserString("mirono:meta", metaJson);
                                rhinoObj.CommitChanges();
                            }
                        }

                        // Update the item's objectId for reference
                        item.ObjectId = newId;
                        // bakedIds is the caller's list, so each id is visible to the caller as
                        // soon as it is added, in the same order as itemList.
                        bakedIds.Add(newId);
                    }

                    PanelLogger.LogInfo($"DocumentStateService: Baked {bakedIds.Count} semantic objects", null);
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError($"DocumentStateService: Bake failed - {ex.Message}", null);
                    // The exception is logged and then rethrown unchanged. The finally block still
                    // closes the undo record, and the baked events below are skipped.
                    throw;
                }
                finally
                {
                    // Runs on success and on failure, so the undo record opened above is always
                    // closed, even after an exception.
                    doc.EndUndoRecord(undoRecordId);
                }
            }

            // Fire baking completion events
            foreach (var objectId in bakedIds)
            {
                // Runs after the suppression scope has ended. Semantics are read back from the
                // document, so the event carries what was stored, which may be null if the value
                // cannot be read back.
                var semantics = GetSemanticsInternal(objectId);
                SemanticObjectBaked?.Invoke(this, new SemanticObjectBakedEventArgs
                {
                    ObjectId = objectId,
                    Semantics = semantics,
                    Timestamp = DateTime.UtcNow
                });
            }

            // Single scene refresh for the entire batch — never per-object.
            SelectionEventCoordinator.Instance?.RequestSceneRefresh();
        }

        /// <summary>
        /// Pre-serializes all JSON for a single geometry item. Thread-safe (no shared state).
        /// Returns the prepared ObjectAttributes ready for batch insertion on the UI thread.
        /// </summary>
        private static ObjectAttributes PrepareBakeAttributes(GeometryWithSemantics item)
        {
            // Works on a duplicate of the item's attributes, or on new attributes when none are
            // given, so the caller's ObjectAttributes are left as they are.
            var attrs = item.Attributes?.Duplicate() ?? new ObjectAttributes();

            // The round-trip "O" format gives an ISO 8601 UTC timestamp. The same value is used
            // for CreatedAt, UpdatedAt and "mirono:modified".
            var now = DateTime.UtcNow.ToString("O");
            var categoryKey = Normero.Features.Semantic.Core.MironoSemanticsSchema.GetCategoryBlobKey(
                item.Semantics.CategoryId, item.Semantics.SubCategory);

            // This changes the caller's PresetData: Meta is created with version "1.0" when
            // missing, and UpdatedAt is refreshed when present. Parallel.For gives each call its
            // own item.
            if (item.Semantics.Meta == null)
            {
                item.Semantics.Meta = new Normero.Features.Semantic.Core.PresetMetadata
                {
                    CreatedAt = now,
                    UpdatedAt = now,
                    Version = "1.0"
                };
            }
            else
            {
                item.Semantics.Meta.UpdatedAt = now;
            }

            // The whole PresetData is stored as compact camelCase JSON with null properties left
            // out, under the key from GetCategoryBlobKey for this category and subcategory.
            var presetDataJson = System.Text.Json.JsonSerializer.Serialize(
                item.Semantics,
                new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = false,
                    PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                });
            attrs.SetUserString(categoryKey, presetDataJson);
            attrs.SetUserString("mirono:modified", now);

            // Meta was set just above, so this also writes the "mirono:meta" string that
            // BakeGeometryCore stamps after adding.
            if (item.Semantics.Meta != null)
            {
                var metaJson = System.Text.Json.JsonSerializer.Serialize(item.Semantics.Meta);
                attrs.SetUserString("mirono:meta", metaJson);
            }

            // Selected parameters are copied into their own flat "mirono:" strings. A key that is
            // present with a null value becomes an empty string. A missing key writes nothing.
            if (item.Semantics.Params != null)
            {
                if (item.Semantics.Params.TryGetValue("footprint_area", out var fp))
                    attrs.SetUserString("mirono:footprint_area", fp?.ToString() ?? "");
                if (item.Semantics.Params.TryGetValue("total_floors", out var tf))
                    attrs.SetUserString("mirono:total_floors", tf?.ToString() ?? "");
                if (item.Semantics.Params.TryGetValue("floor_number", out var fn))
                    attrs.SetUserString("mirono:floor_number", fn?.ToString() ?? "");
                if (item.Semantics.Params.TryGetValue("unit_index", out var ui))
                    attrs.SetUserString("mirono:unit_index", ui?.ToString() ?? "");
                // Unlike the keys above, plot_id is written only when its text is non-empty, so a
                // null or blank plot id leaves no "mirono:plot_id" string at all.
                if (item.Semantics.Params.TryGetValue("plot_id", out var pl))
                    if (!string.IsNullOrEmpty(pl?.ToString()))
                        attrs.SetUserString("mirono:plot_id", pl.ToString());
                // Set whenever Params exists, even if none of the listed keys are in it. Nothing
                // is set when Params is null.
                attrs.SetUserString("mirono:generated_block", "true");
            }

            return attrs;
        }

        /// <summary>
        /// Async batch bake — prepares attributes in parallel, then adds all objects
        /// on the UI thread within a single undo record.
        /// </summary>
        public async System.Threading.Tasks.Task<List<Guid>> BakeGeometryBatchAsync(
            IEnumerable<GeometryWithSemantics> items)
        {
            // Empty input returns right away, before any parallel work or UI-thread call.
            var itemList = items.ToList();
            if (itemList.Count == 0)
                return new List<Guid>();

            // One slot per item, so each parallel iteration writes only to its own index and no
            // lock is needed. Item order is kept for the later adds.
            var prepared = new System.ValueTuple<GeometryWithSemantics, ObjectAttributes>[itemList.Count];
            // JSON serialisation runs on worker threads. Only the document adds below need the UI
            // thread.
            System.Threading.Tasks.Parallel.For(0, itemList.Count, i =>
                prepared[i] = (itemList[i], PrepareBakeAttributes(itemList[i])));

            var bakedIds = new List<Guid>(itemList.Count);

            // Unlike the other bake methods, the active document is looked up here on the UI
            // thread.
            await RunOnUiThread(() =>
            {
                var doc = RhinoDoc.ActiveDoc;
                // With no active document the method returns an empty list instead of throwing as
                // the other bake methods do.
                if (doc == null) return;

                using (SuppressEvents())
                {
                    // Unlike BakeGeometryCore, no preset is applied per object. The attributes
                    // prepared above already hold the semantics blob, and the index is updated
                    // once after the adds.
                    uint undoId = doc.BeginUndoRecord("Bake Smart Geometry");
                    try
                    {
                        foreach (var (item, attrs) in prepared)
                        {
                            var newId = Guid.Empty;
                            switch (item.Geometry)
                            {
                                case Curve curve: newId = doc.Objects.AddCurve(curve, attrs); break;
                                case Brep brep: newId = doc.Objects.AddBrep(brep, attrs); break;
                                case Mesh mesh: newId = doc.Objects.AddMesh(mesh, attrs); break;
                                case Extrusion ext: newId = doc.Objects.AddExtrusion(ext, attrs); break;
                                // Unsupported geometry is skipped here rather than thrown on, and
                                // its item gets no ObjectId, so bakedIds can be shorter than the
                                // input.
                                default: break;
                            }

                            // A rejected add is also skipped without error. Each id that was added
                            // is written back to its item and kept in input order.
                            if (newId != Guid.Empty)
                            {
                                item.ObjectId = newId;
                                bakedIds.Add(newId);
                            }
                        }

                        doc.EndUndoRecord(undoId);
                        PanelLogger.LogInfo($"DocumentStateService: Batch baked {bakedIds.Count} objects", null);
                    }
                    catch (Exception ex)
                    {
                        PanelLogger.LogError($"DocumentStateService: Batch bake failed - {ex.Message}", null);
                        // The exception is rethrown into the TaskCompletionSource, so the caller's
                        // await throws. The index update and events below are skipped.
                        throw;
                    }
                }

                // The index update uses the first item's category, preset and subcategory for
                // every baked id. For example, ten baked walls are all indexed under item 0's
                // preset.
                if (bakedIds.Count > 0 && itemList[0].Semantics != null)
                {
                    SemanticKeyManagementService.Instance.BatchUpdateIndex(
                        bakedIds,
                        itemList[0].Semantics.CategoryId,
                        itemList[0].Semantics.PresetId,
                        itemList[0].Semantics.SubCategory);
                }

                // Fire baking completion events
                foreach (var bakedId in bakedIds)
                {
                    // These events carry no Semantics, unlike BakeGeometryCore's, so subscribers
                    // must read the object again if they need the data.
                    SemanticObjectBaked?.Invoke(this, new SemanticObjectBakedEventArgs
                    {
                        ObjectId = bakedId,
                        Timestamp = DateTime.UtcNow
                    });
                }

                // Single scene refresh for the entire batch — never per-object.
                SelectionEventCoordinator.Instance?.RequestSceneRefresh();

            });

            // The list is complete here, because RunOnUiThread's task finishes only after the
            // callback has run.
            return bakedIds;
        }

        /// <summary>
        /// Updates semantic data for an object.
        /// </summary>
        public async System.Threading.Tasks.Task UpdateSemanticDataAsync(Guid objectId, PresetData semantics)
        {
            // ApplyPreset runs on a thread-pool thread, not through RunOnUiThread. Any exception
            // thrown inside comes back through the returned task.
            await System.Threading.Tasks.Task.Run(() =>
            {
                // Suppression keeps the PresetApplied and attribute-modified handlers from raising
                // a second change event for this update.
                using (SuppressEvents())
                {
                    var result = SemanticKeyManagementService.Instance.ApplyPreset(
                        new[] { objectId },
                        semantics.CategoryId,
                        semantics.PresetId,
                        semantics.Params,
                        semantics.SubCategory
                    );

                    // A failed result is turned into an exception. The change event below is then
                    // skipped.
                    if (!result.success)
                    {
                        throw new InvalidOperationException($"Failed to update semantics: {result.errorMessage}");
                    }

                    PanelLogger.LogDebug($"DocumentStateService: Updated semantics for {objectId}", null);
                }

                // Fire change event
                var updatedSemantics = GetSemanticsInternal(objectId);
                // The event is raised after suppression ends, with ChangeType.Semantics, using the
                // data read back from the document. Nothing is raised if that read returns null.
                if (updatedSemantics != null)
                {
                    SemanticObjectChanged?.Invoke(this, new SemanticObjectChangedEventArgs
                    {
                        ObjectId = objectId,
                        Semantics = updatedSemantics,
                        ChangeType = Domain.Events.ChangeType.Semantics,
                        Timestamp = DateTime.UtcNow
                    });
                }
            });
        }

        /// <summary>
        /// Deletes a semantic object from the document.
        /// </summary>
        public System.Threading.Tasks.Task DeleteSemanticObjectAsync(Guid objectId)
        {
            // The document is captured on the calling thread. An exception is thrown at once, not
            // through the returned task, when none is active.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                throw new InvalidOperationException("No active RhinoDoc");
            }

            // Rhino API calls must run on the UI thread.
            return RunOnUiThread(() =>
            {
                // quiet: true asks Rhino not to report a failed delete through its UI. A false
                // result is simply not logged. No suppression scope is used, so
                // OnRhinoObjectDeleted still raises SemanticObjectDeleted for a tagged object.
                if (doc.Objects.Delete(objectId, quiet: true))
                {
                    PanelLogger.LogDebug($"DocumentStateService: Deleted semantic object {objectId}", null);
                }
            });
        }

        /// <summary>
        /// Gets whether an object has MironoSemantics metadata.
        /// </summary>
        public bool HasSemantics(Guid objectId)
        {
            // Every check is against the active document only. An id from another open document
            // returns false.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return false;

            // Missing objects, missing attributes and empty user strings all return false instead
            // of throwing.
            var obj = doc.Objects.FindId(objectId);
            var attributes = obj?.Attributes;
            if (attributes == null)
                return false;

            var userStrings = attributes.GetUserStrings();
            if (userStrings == null || userStrings.Count == 0)
                return false;

            foreach (var key in userStrings.AllKeys)
            {
                // The prefix test ignores case, so "NORMERO:zoning" and "normero:zoning" both
                // count. Other prefixes such as "mirono:" do not.
                if (key != null && key.StartsWith("normero:", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets semantic data for an object.
        /// </summary>
        public PresetData GetSemantics(Guid objectId, string category, string subCategory)
        {
            // Unlike GetSemanticsInternal, this asks the key management service for one given
            // category and subcategory rather than reading the first "normero:" key found.
            return SemanticKeyManagementService.Instance.GetPresetData(objectId, category, subCategory);
        }

        /// <summary>
        /// Gets all semantic objects matching criteria.
        /// </summary>
        public IEnumerable<Guid> GetSemanticObjects(string category, string subCategory, string presetId)
        {
            // The index service takes presetId before subCategory, so the arguments are reordered
            // here.
            return PresetIndexService.Instance.FindObjectsByPreset(category, presetId, subCategory);
        }

        /// <summary>
        /// Internal method to fetch semantics from the object's user strings.
        /// Reads the PresetData stored under the first "normero:" key,
        /// so the returned object carries both Params AND Meta.
        /// </summary>
        private PresetData GetSemanticsInternal(Guid objectId)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return null;

            var obj = doc.Objects.FindId(objectId);
            var attributes = obj?.Attributes;
            if (attributes == null)
                return null;

            var userStrings = attributes.GetUserStrings();
            if (userStrings == null || userStrings.Count == 0)
                return null;

            // Keys are tried in the order the user-string collection lists them. The first
            // "normero:" key with a value that is not blank decides the result, and blank values
            // are passed over.
            foreach (string key in userStrings.AllKeys)
            {
                if (key == null) continue;
                if (key.StartsWith("normero:", StringComparison.OrdinalIgnoreCase))
                {
                    var json = userStrings[key];
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        try
                        {
                            // Uses System.Text.Json's default options. A value that cannot be
                            // parsed returns null instead of trying later "normero:" keys.
                            return System.Text.Json.JsonSerializer.Deserialize<PresetData>(json);
                        }
                        catch (Exception ex)
                        {
                            PanelLogger.LogDebug($"DocumentStateService: failed to deserialize PresetData from key '{key}': {ex.Message}", null);
                            return null;
                        }
                    }
                }
            }

            // Null here means no key had a usable value, which callers treat as "no semantics".
            return null;
        }

        /// <summary>
        /// Helper class for RAII-style event suppression.
        /// </summary>
        private sealed class EventSuppressor : IDisposable
        {
            /// <summary>
            /// Keeps the owning service so Dispose can clear the same flag it set.
            /// </summary>
            private readonly DocumentStateService _service;
            /// <summary>
            /// Makes a second Dispose harmless, so a disposed scope cannot clear a flag that a
            /// newer scope has set.
            /// </summary>
            private bool _disposed;

            public EventSuppressor(DocumentStateService service)
            {
                _service = service;

                // The flag is a single bool rather than a count. Opening a scope sets it, and
                // disposing any scope clears it, even if another scope is still open.
                lock (service._suppressLock)
                {
                    service._suppressEvents = true;
                }
            }

            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;

                // Clearing the flag under the same lock the handlers read with means event
                // handling resumes as soon as Dispose returns.
                lock (_service._suppressLock)
                {
                    _service._suppressEvents = false;
                }
            }
        }
    }
}
