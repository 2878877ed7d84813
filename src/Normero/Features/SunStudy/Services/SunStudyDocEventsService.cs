using System;
using Rhino;
using Rhino.DocObjects;
using Normero.Core.Infrastructure.Services;

namespace Normero.Features.SunStudy.Services
{
    /// <summary>
    /// Subscribes the slot-A / slot-B snapshot manager to Rhino document lifecycle
    /// events so OUT_1 and OUT_2 persist with the .3dm and reload on document open.
    ///
    /// Pairs with <see cref="SunStudyPersistence"/> — the persistence class encodes the
    /// wire format, this class wires it into Rhino's document-event bus.
    ///
    /// Wiring contract:
    ///   - <see cref="Register"/> is called once with the snapshot manager.
    ///   - <see cref="OnEndOpenDocument"/> fires after the doc is fully loaded — at
    ///     that point the user objects from <c>doc.Strings</c> are accessible and we
    ///     can hydrate the manager.
    ///   - <see cref="OnDocumentSaved"/> fires on <c>BeginSaveDocument</c> and writes the
    ///     current snapshots into the document strings.
    /// </summary>
    public static class SunStudyDocEventsService
    {
        /// <summary>
        /// Read and written only under _gate; handlers copy it out under the lock and call it after
        /// releasing, so a slow LoadFromDoc or SaveToDoc never holds the gate.
        /// </summary>
        private static SunStudySnapshotManager? _manager;
        /// <summary>
        /// Guards against double subscription: a second Register only swaps the manager, so each
        /// Rhino event still fires its handler once.
        /// </summary>
        private static bool _subscribed;
        private static readonly object _gate = new();

        /// <summary>
        /// Subscribes to doc-open / BeginSaveDocument and seeds the manager from the
        /// currently active doc.
        /// </summary>
        public static void Register(SunStudySnapshotManager manager)
        {
            if (manager == null) throw new ArgumentNullException(nameof(manager));
            lock (_gate)
            {
                // Assigned before the _subscribed check so a repeat Register replaces the manager
                // that later events will use.
                _manager = manager;
                if (_subscribed) return;

                try
                {
                    RhinoDoc.EndOpenDocument += OnEndOpenDocument;
                    RhinoDoc.BeginSaveDocument += OnDocumentSaved;
                    // Set only after both += succeed; if subscribing throws, the flag stays false
                    // and the next Register tries again.
                    _subscribed = true;
                    PanelLogger.LogInfo(
                        "[SunStudyDocEvents] Subscribed to EndOpenDocument + BeginSaveDocument");
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError(
                        $"[SunStudyDocEvents] Failed to subscribe: {ex.Message}");
                }

                // Seed from the active doc immediately so the panel shows current saved state
                // without waiting for the next doc-open event.
                try
                {
                    var doc = RhinoDoc.ActiveDoc;
                    // Runs even when already subscribed, so every Register call reseeds the new
                    // manager from the active doc.
                    if (doc != null) _manager.LoadFromDoc(doc);
                }
                catch (Exception ex)
                {
                    PanelLogger.LogWarn(
                        $"[SunStudyDocEvents] Initial LoadFromDoc failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Unsubscribes from doc events and clears the registered manager.
        /// </summary>
        public static void Unregister()
        {
            lock (_gate)
            {
                // Without a prior successful subscribe there is nothing to detach, and the manager
                // is left as it is.
                if (!_subscribed) return;

                try
                {
                    RhinoDoc.EndOpenDocument -= OnEndOpenDocument;
                    RhinoDoc.BeginSaveDocument -= OnDocumentSaved;
                }
                catch { /* best-effort — Rhino may be mid-shutdown */ }

                // Cleared even if the -= calls threw, so a later Register subscribes again from a
                // clean state.
                _subscribed = false;
                _manager = null;
                PanelLogger.LogInfo(
                    "[SunStudyDocEvents] Unsubscribed");
            }
        }

        // ──────────────────────────────────────────────
        // Rhino doc-event handlers
        // ──────────────────────────────────────────────

        private static void OnEndOpenDocument(object? sender, DocumentOpenEventArgs e)
        {
            // A merge brings another file's objects into the current doc; reloading slots then
            // would replace the open doc's state.
            if (e.Merge) return; // ignore merges (paste into existing doc)
            SunStudySnapshotManager? manager;
            // Copy under the lock, then call outside it, so Unregister on another thread cannot
            // null the field mid-call.
            lock (_gate) { manager = _manager; }
            if (manager == null) return;
            try { manager.LoadFromDoc(e.Document); }
            catch (Exception ex)
            {
                PanelLogger.LogError(
                    $"[SunStudyDocEvents] LoadFromDoc on EndOpenDocument failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Pre-save handler. Writes the snapshots into the document strings when at
        /// least one slot holds data.
        /// </summary>
        private static void OnDocumentSaved(object? sender, DocumentSaveEventArgs e)
        {
            SunStudySnapshotManager? manager;
            lock (_gate) { manager = _manager; }
            if (manager == null) return;
            // With both slots empty nothing is written, so strings already in the doc stay as they
            // are rather than being deleted by WriteSlot.
            if (!manager.HasSlot1 && !manager.HasSlot2) return;
            // This runs before the file is written, so strings set here are saved with the file.
            try { manager.SaveToDoc(e.Document); }
            catch (Exception ex)
            {
                PanelLogger.LogError(
                    $"[SunStudyDocEvents] SaveToDoc on BeginSaveDocument failed: {ex.Message}");
            }
        }
    }
}
