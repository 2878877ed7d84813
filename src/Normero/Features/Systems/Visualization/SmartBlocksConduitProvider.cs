using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Normero.Core.Domain.Interfaces;
using Rhino;

namespace Normero.Features.Systems.Visualization
{
    /// <summary>
    /// Conduit provider para Smart Blocks.
    /// Wrapper que implementa IConduitProvider.
    /// </summary>
    public class SmartBlocksConduitProvider : IConduitProvider
    {
        public string ConduitId => "smart-blocks";

        /// <summary>
        /// This reads the conduit's own Enabled property, not the SafeEnable flag.
        /// </summary>
        public bool IsEnabled => SmartBlocksConduit.Instance.Enabled;

        public Task MaterializeAsync(IEnumerable<Guid> objectIds)
        {
            // Smart Blocks não materializa de RhinoObjects.
            // Recebe dados preenchidos via SetBlocks() pelo SmartBlocks pipeline.
            return Task.CompletedTask;
        }

        public void Remove(IEnumerable<Guid> objectIds)
        {
            // The ids passed in are treated as source plot ids and not as Rhino object ids.
            SmartBlocksConduit.Instance.RemoveBySourcePlotIds(objectIds);
        }

        public void Clear()
        {
            SmartBlocksConduit.Instance.ClearAll();
            // ClearAll does not redraw by itself, so without this line the views keep showing the
            // stale preview.
            Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        public void Enable()
        {
            SmartBlocksConduit.Instance.SafeEnable();
        }

        public void Disable()
        {
            SmartBlocksConduit.Instance.SafeDisable();
        }
    }
}
