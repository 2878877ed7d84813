using System;
using Rhino;
using Normero.Core.Infrastructure.Services;
using Normero.Features.ViewAnalysis.Storage;

namespace Normero.Features.ViewAnalysis.Services
{
  /// <summary>
  /// Wires RhinoDoc open/save events to the persisted view-analysis snapshot.
  /// EndOpenDocument  -> rehydrate the state manager's cached state from the doc's
  /// UserData snapshot.
  /// BeginSaveDocument -> write the state manager's cached state into the doc's
  /// UserData snapshot.
  ///
  /// Wired via Register / Unregister.
  ///
  /// Handlers swallow exceptions so a persistence failure never breaks a host
  /// document-save command.
  /// </summary>
  public static class ViewStudyDocEventsService
  {
    private static readonly object _gate = new object();
    private static bool _subscribed = false;
    private static ViewStudyStateManager _manager;

    /// <summary>
    /// Subscribe to doc-level events. The manager reference is captured so
    /// HasPersistableData / LoadFromDoc / SaveToDoc can be called without
    /// re-resolving the singleton. Idempotent: re-registering replaces the
    /// manager reference without double-subscribing the handlers.
    /// </summary>
    /// <param name="manager">The live state manager to load/save snapshots for.</param>
    public static void Register(ViewStudyStateManager manager)
    {
      if (manager == null)
        throw new ArgumentNullException(nameof(manager));

      lock (_gate)
      {
        // The manager reference is replaced even when the handlers are already subscribed, so a
        // second Register only swaps the target.
        _manager = manager;

        if (_subscribed)
          return;

        try
        {
          RhinoDoc.EndOpenDocument += OnEndOpenDocument;
          RhinoDoc.BeginSaveDocument += OnDocumentSaved;
          // The flag is set only after both handlers are attached. If attaching fails, a later
          // Register tries again.
          _subscribed = true;
          PanelLogger.LogInfo("[ViewStudyDocEvents] Subscribed to EndOpenDocument + BeginSaveDocument");
        }
        catch (Exception ex)
        {
          PanelLogger.LogError($"[ViewStudyDocEvents] Failed to subscribe: {ex.Message}");
        }

        // Rehydrate from the doc that is open at registration time (plugin
        // loaded into an already-open doc) so the state manager is populated
        // even when EndOpenDocument has already fired.
        try
        {
          // Runs on every Register call, so re-registering also reloads from the active document.
          var doc = RhinoDoc.ActiveDoc;
          if (doc != null)
            _manager.LoadFromDoc(doc);
        }
        catch (Exception ex)
        {
          PanelLogger.LogWarn($"[ViewStudyDocEvents] Initial LoadFromDoc failed: {ex.Message}");
        }
      }
    }

    public static void Unregister()
    {
      lock (_gate)
      {
        if (!_subscribed)
          return;

        try
        {
          RhinoDoc.EndOpenDocument -= OnEndOpenDocument;
          RhinoDoc.BeginSaveDocument -= OnDocumentSaved;
        }
        catch { /* ignore */ }
        // The manager is dropped so any events still in flight stop when they hit the null check.
        _subscribed = false;
        _manager = null;
        PanelLogger.LogInfo("[ViewStudyDocEvents] Unsubscribed");
      }
    }

    private static void OnEndOpenDocument(object sender, DocumentOpenEventArgs e)
    {
      if (e.Merge)
        return; // a merge is not a fresh document -- keep the existing state

      ViewStudyStateManager manager;
      // The manager is read under the gate but called outside it, so a slow load does not block
      // Register or Unregister.
      lock (_gate) { manager = _manager; }
      if (manager == null)
        return;

      try
      {
        manager.LoadFromDoc(e.Document);
      }
      catch (Exception ex)
      {
        PanelLogger.LogError($"[ViewStudyDocEvents] LoadFromDoc on EndOpenDocument failed: {ex.Message}");
      }
    }

    private static void OnDocumentSaved(object sender, DocumentSaveEventArgs e)
    {
      ViewStudyStateManager manager;
      lock (_gate) { manager = _manager; }
      if (manager == null)
        return;

      // Don't clobber the doc's existing snapshot with empty state when no
      // analysis has been run this session (HasPersistableData guard).
      if (!manager.HasPersistableData())
        return;

      try
      {
        manager.SaveToDoc(e.Document);
      }
      catch (Exception ex)
      {
        PanelLogger.LogError($"[ViewStudyDocEvents] SaveToDoc on BeginSaveDocument failed: {ex.Message}");
      }
    }
  }
}
