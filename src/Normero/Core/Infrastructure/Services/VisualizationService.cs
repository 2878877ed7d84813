/*
 * Holds one process-wide registry of conduit providers keyed by ConduitId. While enabled, it keeps
 * their previews in step with DocumentStateService events. A changed object is re-materialized in
 * each enabled provider, and a baked object has its preview removed. Deletions are collected and
 * flushed in one batch after 50 ms with no new deletion, followed by a view redraw on Rhino's UI
 * thread. Separate locks guard the enabled flag, the provider map and the pending-deletion set;
 * Disable takes the state lock and then the deletion lock. MaterializeAsync, Remove and Clear run
 * outside the provider lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Normero.Core.Domain.Events;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Domain.Models;
using Normero.Features.Semantic.Core;
using Rhino;
using Rhino.DocObjects;
namespace Normero.Core.Infrastructure.Services;
public class VisualizationService : IVisualizationService
{
    private static VisualizationService _instance;
    private bool _isEnabled;
    /// <summary>
    /// One-shot debounce timer; it is replaced on every deletion and is null once a batch has been
    /// flushed or the service is disabled.
    /// </summary>
    private Timer _deletionDebounceTimer;
    /// <summary>
    /// Quiet period in milliseconds that must pass with no new deletion before a batch is flushed.
    /// </summary>
    private const int DeletionDebounceMs = 50;
    public static VisualizationService Instance
    {
        get
        {
            // Double-checked locking: the lock is taken only while no instance exists, and the
            // second check stops two racing threads from each creating one.
            if (_instance == null)
            {
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = new VisualizationService();
                    }
                }
            }
            return _instance;
        }
    }
    /// <summary>
    /// One provider per ConduitId; registering an id again replaces the previous provider.
    /// </summary>
    private readonly Dictionary<string, IConduitProvider> _providers = new Dictionary<string, IConduitProvider>();
    private readonly object _providersLock = new object();
    private readonly object _stateLock = new object();
    private readonly HashSet<Guid> _pendingDeletions = new HashSet<Guid>();
    private readonly object _deletionLock = new object();
    private static readonly object _instanceLock = new object();
    private VisualizationService()
    {
        PanelLogger.LogInfo("VisualizationService: Initialized");
    }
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
    public void Enable()
    {
        lock (_stateLock)
        {
            // Repeated Enable calls return here, so the handlers are never subscribed twice and
            // each event is handled once.
            if (_isEnabled)
            {
                return;
            }
            DocumentStateService.Instance.SemanticObjectChanged += OnSemanticObjectChanged;
            DocumentStateService.Instance.SemanticObjectDeleted += OnSemanticObjectDeleted;
            DocumentStateService.Instance.SemanticObjectBaked += OnSemanticObjectBaked;
            _isEnabled = true;
            PanelLogger.LogInfo("VisualizationService: Enabled and subscribed to DocumentStateService events");
        }
    }
    public void Disable()
    {
        lock (_stateLock)
        {
            if (!_isEnabled)
            {
                return;
            }
            DocumentStateService.Instance.SemanticObjectChanged -= OnSemanticObjectChanged;
            DocumentStateService.Instance.SemanticObjectDeleted -= OnSemanticObjectDeleted;
            DocumentStateService.Instance.SemanticObjectBaked -= OnSemanticObjectBaked;
            // Pending deletions are dropped rather than flushed; a timer callback that reaches its
            // lock afterward finds the set empty and returns.
            lock (_deletionLock)
            {
                _deletionDebounceTimer?.Dispose();
                _deletionDebounceTimer = null;
                _pendingDeletions.Clear();
            }
            _isEnabled = false;
            PanelLogger.LogInfo("VisualizationService: Disabled and unsubscribed from events");
        }
    }
    public void RegisterProvider(IConduitProvider provider)
    {
        lock (_providersLock)
        {
            _providers[provider.ConduitId] = provider;
            PanelLogger.LogInfo("VisualizationService: Registered provider '" + provider.ConduitId + "'");
        }
    }
    public void UnregisterProvider(string conduitId)
    {
        lock (_providersLock)
        {
            if (_providers.Remove(conduitId))
            {
                PanelLogger.LogInfo("VisualizationService: Unregistered provider '" + conduitId + "'");
            }
        }
    }
    public IConduitProvider GetProvider(string conduitId)
    {
        lock (_providersLock)
        {
            // Returns null when no provider has that id.
            _ = _providers.TryGetValue(conduitId, out IConduitProvider conduitProvider);
            return conduitProvider;
        }
    }
    public async Task RefreshConduitAsync(string conduitId, IEnumerable<Guid> objectIds = null)
    {
        IConduitProvider provider;
        lock (_providersLock)
        {
            if (!_providers.TryGetValue(conduitId, out provider))
            {
                PanelLogger.LogWarn("VisualizationService: Provider '" + conduitId + "' not found");
                return;
            }
        }
        // A disabled provider is skipped without error, like a missing one, but logged at debug
        // level.
        if (!provider.IsEnabled)
        {
            PanelLogger.LogDebug("VisualizationService: Skipping refresh for disabled conduit '" + conduitId + "'");
            return;
        }
        try
        {
            // Awaited outside the lock; errors are logged and not rethrown. A null objectIds is
            // passed on as is and logged as 0 objects.
            await provider.MaterializeAsync(objectIds);
            PanelLogger.LogDebug($"VisualizationService: Refreshed conduit '{conduitId}' for {objectIds?.Count() ?? 0} objects");
        }
        catch (Exception ex)
        {
            PanelLogger.LogError("VisualizationService: Error refreshing conduit '" + conduitId + "': " + ex.Message);
        }
    }
    public async Task RefreshAllConduitsAsync()
    {
        IConduitProvider[] enabledProviders;
        lock (_providersLock)
        {
            // Snapshot taken under the lock, so providers can be registered or removed while the
            // refreshes below are awaited one after another; one failing provider does not stop
            // the rest.
            enabledProviders = (from p in _providers.Values
                                where p.IsEnabled
                                select p).ToArray();
        }
        PanelLogger.LogInfo($"VisualizationService: Refreshing {enabledProviders.Length} conduits");
        foreach (IConduitProvider provider in enabledProviders)
        {
            try
            {
                await provider.MaterializeAsync(null);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("VisualizationService: Error refreshing conduit '" + provider.ConduitId + "': " + ex.Message);
            }
        }
    }
    public void ClearConduit(string conduitId)
    {
        IConduitProvider conduitProvider = GetProvider(conduitId);
        if (conduitProvider != null)
        {
            conduitProvider.Clear();
            PanelLogger.LogDebug("VisualizationService: Cleared conduit '" + conduitId + "'");
        }
    }
    /// <summary>
    /// Clears every registered provider, enabled or not.
    /// </summary>
    public void ClearAllConduits()
    {
        IConduitProvider[] allProviders;
        lock (_providersLock)
        {
            allProviders = _providers.Values.ToArray();
        }
        foreach (IConduitProvider conduitProvider in allProviders)
        {
            conduitProvider.Clear();
        }
        PanelLogger.LogInfo($"VisualizationService: Cleared {allProviders.Length} conduits");
    }
    private void OnSemanticObjectChanged(object sender, SemanticObjectChangedEventArgs e)
    {
        PanelLogger.LogDebug($"VisualizationService: Semantic object changed: {e.ObjectId} (type: {e.ChangeType})");
        foreach (IConduitProvider item in FindRelevantProviders(e.Semantics))
        {
            try
            {
                IConduitProvider conduitProvider = item;
                Guid[] objectIds = new Guid[1] { e.ObjectId };
                // Started but not awaited, so the event handler returns at once; the catch sees
                // only exceptions thrown before the task is returned.
                _ = conduitProvider.MaterializeAsync(objectIds);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"VisualizationService: Error materializing '{item.ConduitId}' for {e.ObjectId}: {ex.Message}");
            }
        }
    }
    private void OnSemanticObjectDeleted(object sender, SemanticObjectDeletedEventArgs e)
    {
        PanelLogger.LogDebug($"VisualizationService: Semantic object deleted: {e.ObjectId}");
        lock (_deletionLock)
        {
            // Each deletion adds its id and restarts the timer. For example, deletions at 0, 20
            // and 40 ms give one flush near 90 ms with all three ids, and a repeated id is kept
            // once.
            _pendingDeletions.Add(e.ObjectId);
            _deletionDebounceTimer?.Dispose();
            _deletionDebounceTimer = new Timer(FlushPendingDeletions, null, DeletionDebounceMs, Timeout.Infinite);
        }
    }
    /// <summary>
    /// Runs on a thread-pool timer thread. It takes and clears the batch under the deletion lock,
    /// then calls providers without that lock, so new deletions can start the next batch.
    /// </summary>
    private void FlushPendingDeletions(object state)
    {
        Guid[] deletedIds;
        lock (_deletionLock)
        {
            if (_pendingDeletions.Count == 0)
            {
                return;
            }
            deletedIds = _pendingDeletions.ToArray();
            _pendingDeletions.Clear();
            _deletionDebounceTimer?.Dispose();
            _deletionDebounceTimer = null;
        }
        PanelLogger.LogDebug($"VisualizationService: Flushing {deletedIds.Length} pending deletion(s)");
        IConduitProvider[] enabledProviders;
        lock (_providersLock)
        {
            enabledProviders = (from p in _providers.Values
                                where p.IsEnabled
                                select p).ToArray();
        }
        foreach (IConduitProvider provider in enabledProviders)
        {
            try
            {
                // Every enabled provider gets the whole batch, whichever conduit showed the
                // objects.
                provider.Remove(deletedIds);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("VisualizationService: Error removing batch from '" + provider.ConduitId + "': " + ex.Message);
            }
        }
        // The redraw is queued to Rhino's UI thread and happens even if some providers failed.
        RhinoApp.InvokeOnUiThread((Action)delegate
        {
            RhinoDoc.ActiveDoc?.Views.Redraw();
        });
    }
    private void OnSemanticObjectBaked(object sender, SemanticObjectBakedEventArgs e)
    {
        PanelLogger.LogDebug($"VisualizationService: Semantic object baked: {e.ObjectId}");
        // Only the baked object's id is removed; its semantics only decide whether any provider is
        // chosen.
        foreach (IConduitProvider relevantProvider in FindRelevantProviders(e.Semantics))
        {
            try
            {
                Guid[] objectIds = new Guid[1] { e.ObjectId };
                relevantProvider.Remove(objectIds);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("VisualizationService: Error removing preview for '" + relevantProvider.ConduitId + "': " + ex.Message);
            }
        }
    }
    private IEnumerable<IConduitProvider> FindRelevantProviders(PresetData semantics)
    {
        // Null semantics select no provider; any other value selects every enabled provider,
        // returned as an array so callers iterate without holding the lock.
        if (semantics == null)
        {
            return Enumerable.Empty<IConduitProvider>();
        }
        lock (_providersLock)
        {
            return (from p in _providers.Values
                    where p.IsEnabled
                    select p).ToArray();
        }
    }
}
