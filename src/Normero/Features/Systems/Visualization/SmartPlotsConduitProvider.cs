/*
 * Exposes the shared SmartPlotsConduit singleton as the "smart-plots" conduit provider, forwarding
 * enable, disable, per-id removal and clear calls to it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Normero.Core.Domain.Interfaces;
using Normero.Adapter.Rhino.Infrastructure;
using Rhino;

namespace Normero.Features.Systems.Visualization
{
    /// <summary>
    /// Conduit provider for Smart Plot visualization.
    /// Manages the lifecycle of the shared SmartPlotsConduit instance.
    /// </summary>
    public class SmartPlotsConduitProvider : IConduitProvider
    {
        public string ConduitId => "smart-plots";

        public bool IsEnabled => SmartPlotsConduit.Instance.Enabled;

        public Task MaterializeAsync(IEnumerable<Guid> objectIds)
        {
            // Nothing is built here; the returned task is already complete.
            return Task.CompletedTask;
        }

        public void Remove(IEnumerable<Guid> objectIds)
        {
            foreach (var id in objectIds)
            {
                // Each id is cleared separately, and no redraw follows, unlike Clear.
                SmartPlotsConduit.Instance.ClearPlotsForSuperplot(id);
            }
        }

        public void Clear()
        {
            SmartPlotsConduit.Instance.ClearAll();
            // Redraws the active document's views so the cleared plots disappear; with no active
            // document nothing is redrawn.
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        public void Enable()
        {
            SmartPlotsConduit.Instance.SafeEnable();
        }

        public void Disable()
        {
            SmartPlotsConduit.Instance.SafeDisable();
        }
    }
}
