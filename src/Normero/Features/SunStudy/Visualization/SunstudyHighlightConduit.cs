using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Geometry;
using Normero.Core.Infrastructure.Services;

namespace Normero.Features.SunStudy.Visualization
{
    /// <summary>
    /// Singleton manager for sunlight analysis visualization conduit.
    /// Ensures only one instance of the conduit exists across the application.
    /// </summary>
    public static class SunStudyHighlightConduit
    {
        /// <summary>
        /// A single lazily created conduit is shared by every static entry point. All access to it
        /// goes through _lock.
        /// </summary>
        private static SunStudyConduit? _conduit;
        private static bool _isEnabled = false;
        private static readonly object _lock = new();
        private const string ExclusionId = "sunlight";

        /// <summary>
        /// Toggles the sunlight analysis conduit on/off.
        /// </summary>
        public static bool Toggle(bool verbose = false)
        {
            lock (_lock)
            {
                if (_isEnabled)
                {
                    Disable();
                    if (verbose)
                        PanelLogger.LogInfo($"SunStudyHighlightConduit: Disabled");
                    return false;
                }
                else
                {
                    Enable();
                    if (verbose)
                        PanelLogger.LogInfo($"SunStudyHighlightConduit: Enabled");
                    return true;
                }
            }
        }

        /// <summary>
        /// Enables the analysis conduit.
        /// </summary>
        public static void Enable()
        {
            // Registration and activation happen before taking _lock. The exclusion callback may
            // call Disable, which takes the same lock.
            SimulationVisualExclusion.Register(ExclusionId, () => Disable());
            SimulationVisualExclusion.OnActivating(ExclusionId);
            lock (_lock)
            {
                if (_isEnabled)
                    return;

                if (_conduit == null)
                    _conduit = new SunStudyConduit();
                _conduit.Enabled = true;
                _isEnabled = true;

                PanelLogger.LogInfo($"SunStudyHighlightConduit: Enabled");
            }

            // Trigger redraw
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;

            doc.Views.Redraw();
        }

        /// <summary>
        /// Disables the analysis conduit.
        /// </summary>
        public static void Disable()
        {
            lock (_lock)
            {
                if (!_isEnabled)
                    return;

                if (_conduit != null)
                {
                    _conduit.Enabled = false;
                    // Disabling also discards all meshes, so enabling again shows nothing until
                    // new meshes are set.
                    _conduit.Clear(); // Clear colored meshes
                }
                _isEnabled = false;

                PanelLogger.LogInfo($"SunStudyHighlightConduit: Disabled");
            }

            // Runs outside the lock and only after a real transition, because an early return
            // above skips it.
            SimulationVisualExclusion.OnDeactivated(ExclusionId);

            // Trigger redraw
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;

            doc.Views.Redraw();
        }

        /// <summary>
        /// Sets a colored mesh for a specific object.
        /// </summary>
        public static void SetColoredMesh(Guid objectId, Mesh coloredMesh)
        {
            SetColoredMesh(objectId, coloredMesh, null);
        }

        /// <summary>
        /// Sets a colored mesh for a specific object.
        /// </summary>
        public static void SetColoredMesh(Guid objectId, Mesh coloredMesh, float[]? values)
        {
            bool redraw;
            lock (_lock)
            {
                if (_conduit == null)
                    _conduit = new SunStudyConduit();

                _conduit.SetColoredMesh(objectId, coloredMesh, values);
                // Meshes can be set while the overlay is disabled. In that case only the stored
                // data changes and no redraw happens.
                redraw = _isEnabled;
            }
            if (redraw)
            {
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }
        }
        
        /// <summary>
        /// Sets colored meshes for multiple objects at once.
        /// </summary>
        public static void SetColoredMeshes(Dictionary<Guid, Mesh>? meshes, Dictionary<Guid, float[]>? values = null)
        {
            bool redraw;
            lock (_lock)
            {
                if (_conduit == null)
                    _conduit = new SunStudyConduit();

                _conduit.SetColoredMeshes(meshes, values);
                redraw = _isEnabled;
            }
            if (redraw)
            {
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }
        }

        /// <summary>
        /// Sets the edge visualization settings.
        /// </summary>
        public static void SetEdgeSettings(bool show, float thickness, Color color)
        {
            bool redraw;
            lock (_lock)
            {
                if (_conduit == null)
                    _conduit = new SunStudyConduit();

                _conduit.ShowEdges = show;
                _conduit.EdgeThickness = thickness;
                _conduit.EdgeColor = color;
                redraw = _isEnabled;
            }
            if (redraw)
            {
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }
        }

        public static void SetFocusedSurface(Guid objectId)
        {
            bool redraw;
            lock (_lock)
            {
                if (_conduit == null)
                    _conduit = new SunStudyConduit();

                _conduit.SetFocusedSurface(objectId);
                redraw = _isEnabled;
            }
            if (redraw)
            {
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }
        }

        /// <summary>
        /// Applies a value clamp to all tracked meshes via the conduit.
        /// Returns the percentage of faces within the clamp range, or null if no conduit exists.
        /// </summary>
        public static float? ApplyClamp(float clampMin, float clampMax)
        {
            lock (_lock)
            {
                // Returns null when no conduit was ever created. An existing conduit with no
                // meshes returns 100.
                return _conduit?.ApplyClamp(clampMin, clampMax);
            }
        }

        /// <summary>
        /// Clears all colored meshes.
        /// </summary>
        public static void Clear()
        {
            lock (_lock)
            {
                _conduit?.Clear();
            }
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Gets the count of tracked meshes.
        /// </summary>
        public static int MeshCount
        {
            get
            {
                lock (_lock)
                {
                    return _conduit?.MeshCount ?? 0;
                }
            }
        }

        /// <summary>
        /// Gets the sunlight hours for the mesh face under the given world point (for inspect tooltip).
        /// Returns null if the analysis is not active or no mesh is under the point.
        /// </summary>
        public static float? GetSunlightHoursAt(Point3d worldPoint)
        {
            lock (_lock)
            {
                return _conduit?.GetSunlightHoursAt(worldPoint);
            }
        }

        public static float? GetSunlightHoursAt(Line ray)
        {
            lock (_lock)
            {
                return _conduit?.GetSunlightHoursAt(ray);
            }
        }

        /// <summary>
        /// Checks whether the conduit overlay is currently enabled.
        /// </summary>
        public static bool IsEnabled
        {
            get
            {
                // This read skips the lock, so the value may be briefly stale relative to a
                // concurrent toggle.
                return _isEnabled;
            }
        }

        public static void SetInspectDotMaxSize(int size)
        {
            lock (_lock)
            {
                if (_conduit == null)
                    _conduit = new SunStudyConduit();
                // Limits the dot size to 1..8 pixels. For example, 12 becomes 8.
                _conduit.InspectDotMaxSize = Math.Clamp(size, 1, 8);
            }
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        public static void SetDiffMode(bool isDiff)
        {
            lock (_lock)
            {
                if (_conduit == null)
                    _conduit = new SunStudyConduit();
                _conduit.DiffMode = isDiff;
            }
        }

        public static bool IsDiffMode
        {
            get
            {
                lock (_lock)
                {
                    return _conduit?.DiffMode ?? false;
                }
            }
        }

        public static Normero.Core.Domain.Interfaces.IInspectable AsInspectable()
        {
            lock (_lock)
            {
                // Creates the conduit on demand, so the inspect system always gets a live instance
                // even before Enable is called.
                if (_conduit == null)
                    _conduit = new SunStudyConduit();
                return _conduit;
            }
        }
    }
}
