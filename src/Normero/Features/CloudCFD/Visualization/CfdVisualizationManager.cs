/*
 * Keeps one CfdStudyConduit for the application and routes every CFD display call to it under a
 * single static lock, turning raw simulation arrays into Rhino geometry and colours on the way.
 * Enable and Disable switch the conduit on and off and take part in SimulationVisualExclusion
 * under the id "cfd", with Disable registered as this system's callback. The data setters create
 * the conduit when needed but do not enable it, so results can be loaded before the view is
 * switched on. Calls into the conduit are made while holding the manager lock, so its own lock is
 * taken second.
 */
using Rhino;
using Rhino.Geometry;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Viewport.Visualization;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Normero.Features.CloudCFD.Visualization
{
    /// <summary>
    /// Orchestrates CFD 3D visualization in the Rhino viewport.
    /// Provides both real-time probing (hover) and simulation results display.
    /// </summary>
    public static class CfdVisualizationManager
    {
        private static readonly object _lock = new();
        private static CfdStudyConduit? _conduit;
        private static bool _isEnabled;
        /// <summary>
        /// Disable never resets this, so the conduit is registered for hover inspection only once.
        /// </summary>
        private static bool _inspectRegistered;
        private const string ExclusionId = "cfd";

        public static bool IsEnabled
        {
            get
            {
                lock (_lock) { return _isEnabled; }
            }
        }

        /// <summary>
        /// Enable the conduit and register it as an inspect provider for hover.
        /// </summary>
        public static void Enable()
        {
            // These run before the lock and before the already-enabled check, so they happen on
            // every Enable call.
            SimulationVisualExclusion.Register(ExclusionId, Disable);
            SimulationVisualExclusion.OnActivating(ExclusionId);

            lock (_lock)
            {
                if (_isEnabled) return;

                EnsureConduit();
                _conduit!.Enabled = true;
                _isEnabled = true;

                if (!_inspectRegistered)
                {
                    // The conduit itself is the hover provider; its IsActive turns false once it
                    // is disabled or has no heatmap.
                    HeatmapInspectConduit.RegisterProvider(_conduit);
                    _inspectRegistered = true;
                }

                PanelLogger.LogInfo("CfdVisualizationManager: Enabled");
                SafeRedraw();
            }
        }

        public static void Disable()
        {
            lock (_lock)
            {
                if (!_isEnabled) return;

                if (_conduit != null)
                {
                    // Data is cleared as well as hidden, so a later Enable starts with an empty
                    // view.
                    _conduit.ClearAll();
                    _conduit.Enabled = false;
                }

                _isEnabled = false;
                PanelLogger.LogInfo("CfdVisualizationManager: Disabled");
                SafeRedraw();
            }

            // Reached only when the manager was enabled, since the early return leaves the method;
            // it runs outside the lock.
            SimulationVisualExclusion.OnDeactivated(ExclusionId);
        }

        // ── Fast direction switching (cache) ──

        public static void SetPrecomputedDirectionMeshes(Mesh[] meshes, float[][] values)
        {
            lock (_lock)
            {
                EnsureConduit();
                _conduit!.SetPrecomputedDirectionMeshes(meshes, values);
            }
        }

        public static void ShowDirection(int dirIndex)
        {
            lock (_lock)
            {
                EnsureConduit();
                _conduit!.ShowDirection(dirIndex);
            }
        }

        /// <summary>
        /// Show Comfort heatmap.
        /// </summary>
        public static void ShowComfort(Mesh baseMesh, int[] categories)
        {
            lock (_lock)
            {
                EnsureConduit();
                _conduit!.ShowComfort(baseMesh, categories);
            }
        }

        public static void SetVisibleComfortClasses(HashSet<int> visibleClasses)
        {
            lock (_lock)
            {
                _conduit?.SetVisibleComfortClasses(visibleClasses);
            }
        }

        public static void ShowAllComfortClasses()
        {
            lock (_lock)
            {
                _conduit?.ShowAllComfortClasses();
            }
        }

        /// <summary>
        /// Converts streamlines given as [x, y, z] point arrays with per-point speeds into
        /// polylines coloured by their mean speed.
        /// </summary>
        public static void SetStreamlines(List<(float[][] points, float[] speeds)> streamlines, float minSpeed = 0, float maxSpeed = 0)
        {
            lock (_lock)
            {
                EnsureConduit();

                // Compute max speed if not provided
                if (maxSpeed <= minSpeed)
                {
                    // A max not above min means no range was given: use the largest speed overall,
                    // or 1 when there are none above zero. Example: speeds {0.5, 3.2} and {1.0}
                    // give range 0 to 3.2; mean speeds 1.85 and 1.0 pick colours within it.
                    maxSpeed = streamlines.SelectMany(s => s.speeds).DefaultIfEmpty(1).Max();
                    if (maxSpeed <= 0) maxSpeed = 1;
                }

                var polylines = new List<Polyline>();
                var colors = new List<Color>();

                foreach (var (points, speeds) in streamlines)
                {
                    // A skipped line adds no colour either, keeping colours aligned with polylines
                    // by index.
                    if (points.Length < 2) continue;

                    var pts = points.Select(p => new Point3d(p[0], p[1], p[2])).ToList();
                    polylines.Add(new Polyline(pts));

                    // Average speed along streamline
                    float avgSpeed = speeds.Length > 0 ? speeds.Average() : 0;
                    colors.Add(Normero.Features.CloudCFD.Core.CfdVizKernels.ValueToWindColor(avgSpeed, minSpeed, maxSpeed));
                }

                _conduit!.SetStreamlines(polylines, colors);
            }
        }

        /// <summary>
        /// Colours pass through unchanged; if the list is shorter than the arrows, the conduit
        /// draws the rest white.
        /// </summary>
        public static void SetArrows(List<(float[] p1, float[] p2)> arrows, List<Color> colors)
        {
            lock (_lock)
            {
                EnsureConduit();
                var arrowList = arrows.Select(a =>
                    new Line(new Point3d(a.p1[0], a.p1[1], a.p1[2]),
                             new Point3d(a.p2[0], a.p2[1], a.p2[2]))).ToList();
                _conduit!.SetArrows(arrowList, colors);
            }
        }

        public static void ClearArrows()
        {
            lock (_lock)
            {
                _conduit?.ClearArrows();
            }
        }

        /// <summary>
        /// Set heatmap from a probe mesh, coloring a copy of it with the given vertex colors.
        /// </summary>
        public static void SetHeatmapFromProbeMesh(Mesh probeMesh, float[] magnitudes, Color[] colors, string units = "m/s")
        {
            lock (_lock)
            {
                EnsureConduit();

                // Apply colors to the mesh
                var baked = probeMesh.DuplicateMesh();
                // The copy keeps the probe mesh unchanged; vertices beyond the colours array stay
                // white.
                baked.VertexColors.CreateMonotoneMesh(System.Drawing.Color.White);
                for (int i = 0; i < colors.Length && i < baked.Vertices.Count; i++)
                    baked.VertexColors[i] = colors[i];

                // The magnitudes become the values hover inspection reads per vertex.
                _conduit!.SetHeatmapMesh(baked, magnitudes, units);
            }
        }

        /// <summary>
        /// Both arrays hold x, y, z; the box is shown right away.
        /// </summary>
        public static void SetDomainBox(double[] bbMin, double[] bbMax)
        {
            lock (_lock)
            {
                EnsureConduit();
                var box = new BoundingBox(
                    new Point3d(bbMin[0], bbMin[1], bbMin[2]),
                    new Point3d(bbMax[0], bbMax[1], bbMax[2]));
                _conduit!.SetDomainBox(box);
            }
        }

        /// <summary>
        /// Empties the display but keeps the enabled state, unlike Disable, and sends no exclusion
        /// notice.
        /// </summary>
        public static void Clear()
        {
            lock (_lock)
            {
                _conduit?.ClearAll();
            }
        }

        private static void SafeRedraw()
        {
            try
            {
                // Redraws on the UI thread, handing the call over when invoked from another
                // thread; any exception is ignored.
                if (RhinoApp.InvokeRequired)
                {
                    RhinoApp.InvokeOnUiThread(() => RhinoDoc.ActiveDoc?.Views.Redraw());
                }
                else
                {
                    RhinoDoc.ActiveDoc?.Views.Redraw();
                }
            }
            catch { }
        }

        /// <summary>
        /// Called only while _lock is held; the conduit is created once and never replaced.
        /// </summary>
        private static void EnsureConduit()
        {
            if (_conduit == null)
            {
                _conduit = new CfdStudyConduit();
            }
        }
    }
}
