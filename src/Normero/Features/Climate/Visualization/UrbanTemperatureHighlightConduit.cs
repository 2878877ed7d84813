using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace Normero.Features.Climate.Visualization
{
    /// <summary>
    /// Static helper for enabling/disabling urban temperature visualization.
    /// Uses colored meshes for building skins to show temperature gradients.
    /// </summary>
    public static class UrbanTemperatureHighlightConduit
    {
        /// <summary>
        /// Key used with SimulationVisualExclusion so that activating another simulation visual can
        /// call Disable here.
        /// </summary>
        private const string ExclusionId = "climate";
        /// <summary>
        /// Created lazily and then reused; one conduit instance serves the whole session.
        /// </summary>
        private static UrbanTemperatureConduit _conduit;

        // Static fields for temperature visualization disable flag and lock

        private static bool _isEnabled = false;
        private static readonly object _lock = new object();

        /// <summary>
        /// Whether temperature visualization is currently enabled
        /// </summary>
        public static bool IsEnabled => _isEnabled;

        /// <summary>
        /// Enables temperature visualization
        /// </summary>
        public static void Enable()
        {
            // Registers before activating, so the exclusion service already has the Disable
            // callback when it switches other visuals off.
            Normero.Core.Infrastructure.Services.SimulationVisualExclusion.Register(ExclusionId, Disable);
            Normero.Core.Infrastructure.Services.SimulationVisualExclusion.OnActivating(ExclusionId);

            lock (_lock)
            {
                // A repeated Enable does nothing, but the exclusion calls above still run every
                // time.
                if (_isEnabled) return;

                if (_conduit == null)
                {
                    _conduit = new UrbanTemperatureConduit();
                }

                _conduit.Enabled = true;
                _isEnabled = true;

                var doc = RhinoDoc.ActiveDoc;
                // Redraws only when a document is open; with no active document the change shows
                // on the next redraw.
                doc?.Views.Redraw();
            }
        }

        /// <summary>
        /// Disables temperature visualization
        /// </summary>
        public static void Disable()
        {
            lock (_lock)
            {
                // Disabling also disposes the cached meshes, so results must be set again after
                // the next Enable.
                if (!_isEnabled) return;

                if (_conduit != null)
                {
                    _conduit.Enabled = false;
                    _conduit.Clear();
                }

                _isEnabled = false;

                var doc = RhinoDoc.ActiveDoc;
                doc?.Views.Redraw();
            }
            // Called outside the lock so an exclusion callback that re-enters this class cannot
            // deadlock on _lock.
            Normero.Core.Infrastructure.Services.SimulationVisualExclusion.OnDeactivated(ExclusionId);
        }

        /// <summary>
        /// Sets the colored meshes to display
        /// </summary>
        public static void SetColoredMeshes(Dictionary<Guid, Mesh> meshes, double minK = 273.0, double maxK = 340.0)
        {
            // Can be called while the view is disabled: the meshes are stored and appear on the
            // next Enable.
            lock (_lock)
            {
                if (_conduit == null)
                {
                    _conduit = new UrbanTemperatureConduit();
                }

                // The range is only stored on the conduit; the supplied meshes are drawn with
                // their own vertex colours.
                _conduit.MinTemp_K = minK;
                _conduit.MaxTemp_K = maxK;
                _conduit.SetColoredMeshes(meshes);

                // No redraw is needed while the view is disabled, because the conduit is not
                // drawing.
                if (_isEnabled)
                {
                    var doc = RhinoDoc.ActiveDoc;
                    doc?.Views.Redraw();
                }
            }
        }

        /// <summary>
        /// Clears all cached meshes
        /// </summary>
        public static void Clear()
        {
            lock (_lock)
            {
                // Keeps the enabled state as it is, unlike Disable.
                _conduit?.Clear();

                var doc = RhinoDoc.ActiveDoc;
                doc?.Views.Redraw();
            }
        }
    }
}
