/*
 * Exposes the shared PlotDivisionConduit through IConduitProvider by forwarding removal, clearing
 * and enable or disable calls to it.
 */
using Normero.Core.Domain.Interfaces;
using Rhino;

namespace Normero.Features.Systems.Visualization
{
    public class PlotDivisionConduitProvider : IConduitProvider
    {
        public string ConduitId => "plot-division";
        public bool IsEnabled => PlotDivisionConduit.Instance.Enabled;

        public Task MaterializeAsync(IEnumerable<Guid> objectIds)
        {
            // Not needed for overlay conduit
            return Task.CompletedTask;
        }

        public void Remove(IEnumerable<Guid> objectIds)
        {
            foreach (var id in objectIds)
            {
                // Ids are passed on as superplot ids; each call drops that superplot's plots and
                // subdivision lines.
                PlotDivisionConduit.Instance.ClearPlotsForSuperplot(id);
            }
        }

        public void Clear()
        {
            PlotDivisionConduit.Instance.ClearAll();
            // Clear redraws the active document's views; Remove does not.
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        public void Enable()
        {
            PlotDivisionConduit.Instance.SafeEnable();
        }

        public void Disable()
        {
            PlotDivisionConduit.Instance.SafeDisable();
        }
    }
}
