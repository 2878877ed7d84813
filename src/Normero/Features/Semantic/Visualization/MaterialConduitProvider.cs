/*
 * Holds a single MaterialConduit for the "material" conduit id, turning it on and off and
 * redrawing the active document's views after changes. MaterializeAsync and Remove ignore the id
 * list and only recolor whatever the conduit already caches.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rhino;
using Rhino.Display;
using Normero.Core.Domain.Interfaces;

namespace Normero.Features.Semantic.Visualization
{
    /// <summary>
    /// Conduit provider that controls the MaterialConduit lifecycle.
    /// </summary>
    public class MaterialConduitProvider : IConduitProvider
    {
        private MaterialConduit _conduit;

        public string ConduitId => "material";

        public bool IsEnabled => _conduit?.Enabled == true;

        /// <summary>
        /// Completes synchronously, and does nothing when the conduit is missing or disabled.
        /// </summary>
        public Task MaterializeAsync(IEnumerable<Guid> objectIds)
        {
            if (_conduit != null && _conduit.Enabled)
            {
                _conduit.RefreshColors();
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }
            return Task.CompletedTask;
        }

        public void Remove(IEnumerable<Guid> objectIds)
        {
            if (_conduit != null && _conduit.Enabled)
            {
                _conduit.RefreshColors();
            }
        }

        public void Clear()
        {
            _conduit?.Clear();
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        public void Enable()
        {
            // Creates a conduit on first use. A new conduit starts with an empty cache and Mode
            // None, so nothing is drawn until objects and a mode are set on it.
            if (_conduit == null) _conduit = new MaterialConduit();
            _conduit.Enabled = true;
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Disabling also clears the cache, freeing its meshes, so enabling again does not bring
        /// back the old objects.
        /// </summary>
        public void Disable()
        {
            if (_conduit != null)
            {
                _conduit.Enabled = false;
                _conduit.Clear();
            }
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        public void SetConduit(MaterialConduit conduit)
        {
            _conduit = conduit;
        }
    }
}
