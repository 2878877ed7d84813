using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;
using Normero.Core.Geometry;

namespace Normero.Features.Climate.Visualization
{
    /// <summary>
    /// Display conduit for urban temperature heatmap visualization with false colors.
    /// Draws colored meshes for building skins directly on the viewport.
    /// </summary>
    public class UrbanTemperatureConduit : DisplayConduit
    {
        /// <summary>
        /// Keyed by object id; each stored mesh is owned by this conduit and is disposed when it is
        /// replaced or cleared.
        /// </summary>
        private readonly Dictionary<Guid, Mesh> _coloredMeshes;
        /// <summary>
        /// Guards the dictionary, because it is written by SetColoredMeshes/Clear and read by the
        /// draw and bounding-box overrides.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Minimum temperature for color mapping (K)
        /// </summary>
        public double MinTemp_K { get; set; } = 273.0; // 0°C

        /// <summary>
        /// Maximum temperature for color mapping (K)
        /// </summary>
        public double MaxTemp_K { get; set; } = 340.0; // 67°C - very hot, for solar gain simulation

        /// <summary>
        /// Whether to draw edge wireframes on meshes
        /// </summary>
        public bool ShowEdges { get; set; } = true;

        /// <summary>
        /// Edge thickness in pixels
        /// </summary>
        public float EdgeThickness { get; set; } = 1.0f;

        /// <summary>
        /// Edge color (semi-transparent for subtle grid effect)
        /// </summary>
        public System.Drawing.Color EdgeColor { get; set; } = System.Drawing.Color.FromArgb(80, 128, 128, 128);

        /// <summary>
        /// Starts with no meshes, so nothing is drawn until SetColoredMeshes is called.
        /// </summary>
        public UrbanTemperatureConduit()
        {
            _coloredMeshes = new Dictionary<Guid, Mesh>();
        }

        /// <summary>
        /// Sets the colored meshes to display
        /// </summary>
        public void SetColoredMeshes(Dictionary<Guid, Mesh> meshes)
        {
            // The whole swap runs under the lock so a draw pass never sees a half-replaced set or
            // a mesh that is already disposed.
            lock (_lock)
            {
                // Store old meshes to dispose later
                var oldMeshes = new List<Mesh>(_coloredMeshes.Values);
                
                // The old meshes were captured first, so clearing here does not lose the
                // references needed for disposal.
                _coloredMeshes.Clear();
                
                // Add new meshes
                if (meshes != null)
                {
                    // The caller hands over ownership: these meshes are stored rather than copied,
                    // so the caller must not dispose or reuse them afterwards.
                    foreach (var kvp in meshes)
                    {
                        // Null entries are dropped, so MeshCount counts only drawable meshes.
                        if (kvp.Value != null)
                        {
                            _coloredMeshes[kvp.Key] = kvp.Value;
                        }
                    }
                }

                // Dispose old meshes to prevent memory leaks
                foreach (var oldMesh in oldMeshes)
                {
                    // Disposal waits until after the new set is installed. A Mesh instance
                    // that is passed again stays stored and is not disposed.
                    if (oldMesh != null && !_coloredMeshes.Values.Any(m => ReferenceEquals(m, oldMesh)))
                    {
                        oldMesh.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Clears all cached meshes and stops rendering
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                // Dispose all meshes before clearing
                foreach (var mesh in _coloredMeshes.Values)
                {
                    // Meshes are disposed while the lock is held, so no draw can still be using
                    // them.
                    mesh?.Dispose();
                }
                _coloredMeshes.Clear();
            }
        }

        /// <summary>
        /// Number of meshes currently displayed
        /// </summary>
        public int MeshCount
        {
            get
            {
                lock (_lock)
                {
                    // Read under the lock because Count may be changing on another thread.
                    return _coloredMeshes.Count;
                }
            }
        }

        /// <summary>
        /// Converts temperature in Kelvin to color using unified heatmap thermal preset.
        /// </summary>
        public static System.Drawing.Color TemperatureToColor(double temp_K, double minK, double maxK)
        {
            // Use unified heatmap thermal preset
            return HeatmapPresets.ColorFromValue(
                temp_K, 
                minK, 
                maxK, 
                HeatmapPresets.Temperature);
        }

        /// <summary>
        /// Multi-stop SVF gradient (0 = sky blocked, 1 = sky open).
        /// Navy → sky blue → grey (neutral 0.5) → sand → gold (open).
        /// </summary>
        private static readonly (double t, System.Drawing.Color color)[] _svfGradient = new[]
        {
            (0.00, System.Drawing.Color.FromArgb( 26,  35, 126)), // navy        — very sky-closed
            (0.25, System.Drawing.Color.FromArgb( 66, 165, 245)), // sky blue
            (0.50, System.Drawing.Color.FromArgb(224, 224, 224)), // neutral grey — midpoint
            (0.75, System.Drawing.Color.FromArgb(255, 241, 118)), // amber/sand
            (1.00, System.Drawing.Color.FromArgb(249, 168,  37)), // gold        — fully open
        };

        /// <summary>
        /// Converts a Sky View Factor value [0–1] to a color using a perceptually
        /// consistent multi-stop gradient. White is never used as a background.
        /// 0 → navy (sky blocked) … 0.5 → neutral grey … 1 → gold (sky open)
        /// </summary>
        public static System.Drawing.Color SvfToColor(double svf)
        {
            // Clamps to [0,1], so out-of-range or negative SVF maps to the end colours instead of
            // extrapolating. A NaN input falls through to gold.
            double t = Math.Max(0.0, Math.Min(1.0, svf));

            // Walk stops and lerp between two adjacent ones.
            for (int i = 0; i < _svfGradient.Length - 1; i++)
            {
                // Stops must be sorted by ascending t; the walk returns at the first stop whose t
                // is at or above the value.
                var (t0, c0) = _svfGradient[i];
                var (t1, c1) = _svfGradient[i + 1];
                // Example: svf 0.375 falls in the 0.25–0.50 segment with u = 0.5, so R = 66 +
                // 0.5*(224-66) = 145.
                if (t <= t1)
                {
                    double span = t1 - t0;
                    // Guards against division by zero if two stops share the same t.
                    double u = span > 0.0 ? (t - t0) / span : 0.0;
                    // The cast truncates toward zero instead of rounding, so a channel can land
                    // one below the exact midpoint.
                    int r = (int)(c0.R + u * (c1.R - c0.R));
                    int g = (int)(c0.G + u * (c1.G - c0.G));
                    int b = (int)(c0.B + u * (c1.B - c0.B));
                    return System.Drawing.Color.FromArgb(
                        Math.Max(0, Math.Min(255, r)),
                        Math.Max(0, Math.Min(255, g)),
                        Math.Max(0, Math.Min(255, b)));
                }
            }
            // Reached only when t exceeds every stop, which the clamp prevents for finite input.
            return _svfGradient[_svfGradient.Length - 1].color;
        }

        /// <summary>
        /// Extends the view bounds to cover the meshes so zoom-extents and clipping include the
        /// heatmap.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            lock (_lock)
            {
                foreach (var mesh in _coloredMeshes.Values)
                {
                    if (mesh != null && mesh.IsValid)
                    {
                        // The true argument asks for an accurate box rather than a fast estimate.
                        e.IncludeBoundingBox(mesh.GetBoundingBox(true));
                    }
                }
            }
        }

        /// <summary>
        /// Drawn after the scene objects so the false colours sit on top of the building geometry.
        /// </summary>
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            lock (_lock)
            {
                // Holding the lock for the whole draw makes SetColoredMeshes/Clear wait until the
                // frame finishes.
                if (_coloredMeshes.Count == 0) return;

                try
                {
                    foreach (var kvp in _coloredMeshes)
                    {
                        var mesh = kvp.Value;
                        if (mesh == null || !mesh.IsValid) continue;

                        // A per-mesh catch lets one bad mesh be skipped without stopping the
                        // others from drawing.
                        try
                        {
                            // Draw filled mesh with vertex colors (false colors)
                            // Use DrawMeshFalseColors to ignore lighting and show raw analysis colors
                            if (mesh.VertexColors.Count > 0)
                            {
                                e.Display.DrawMeshFalseColors(mesh);
                            }
                            else
                            {
                                // Fallback to shaded mode if no vertex colors
                                e.Display.DrawMeshShaded(mesh, new DisplayMaterial(System.Drawing.Color.FromArgb(200, 255, 128, 0)));
                            }

                            // Draw edges for subtle grid/segmentation effect
                            if (ShowEdges)
                            {
                                // The float thickness is truncated, so values below 1 become 0.
                                e.Display.DrawMeshWires(mesh, EdgeColor, (int)EdgeThickness);
                            }
                        }
                        catch (Exception ex)
                        {
                            Normero.Core.Infrastructure.Services.PanelLogger.LogError($"UrbanTemperatureConduit: Error drawing mesh: {ex.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Normero.Core.Infrastructure.Services.PanelLogger.LogError($"UrbanTemperatureConduit: Error in PostDrawObjects: {ex.Message}");
                }
            }
        }
    }
}
