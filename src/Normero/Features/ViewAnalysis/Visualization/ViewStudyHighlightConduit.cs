using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using Normero.Core.Infrastructure.Services;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Diagnostics;
using Normero.Features.ViewAnalysis.Visualization;
using RhinoMesh = Rhino.Geometry.Mesh;

namespace Normero.Features.ViewAnalysis.Visualization
{
    /// <summary>
    /// Manager estático para ViewStudyConduit
    /// </summary>
    public static class ViewStudyHighlightConduit
    {
        private static ViewStudyConduit _conduit;
        private static bool _isEnabled = false;
        private static readonly object _lock = new object();
        
        /// <summary>
        /// Redraw throttled para conduits de muchas mallas (evita 1ms/malla).
        /// Si <paramref name="force"/> es false, solo redibuja si pasaron al menos
        /// <see cref="MIN_REDRAW_INTERVAL_MS"/> desde el último.
        /// </summary>
        private static DateTime _lastRedraw = DateTime.MinValue;
        private const int MIN_REDRAW_INTERVAL_MS = 33; // ~30 fps

        public static void RequestRedraw(bool force = false)
        {
            lock (_lock)
            {
                // Uses local wall-clock time; a clock change can delay or let through one redraw.
                var now = DateTime.Now;
                // Non-forced calls within 33 ms of the last redraw are dropped, not queued, so the
                // final change can wait for the next redraw.
                if (!force && (now - _lastRedraw).TotalMilliseconds < MIN_REDRAW_INTERVAL_MS)
                    return;
                Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
                _lastRedraw = now;
            }
        }
        
        /// <summary>
        /// Toggle del conduit
        /// </summary>
        public static bool Toggle(bool verbose = false)
        {
            lock (_lock)
            {
                // Both branches are called with the lock already held.
                if (_isEnabled)
                {
                    Disable();
                    if (verbose) PanelLogger.LogInfo("ViewStudyHighlightConduit: Disabled");
                    return false;
                }
                else
                {
                    Enable();
                    if (verbose) PanelLogger.LogInfo("ViewStudyHighlightConduit: Enabled");
                    return true;
                }
            }
        }
        
        private const string ExclusionId = "view";

        /// <summary>
        /// Habilitar el conduit
        /// </summary>
        public static void Enable()
        {
            // Registers Disable as the way to switch this view off, then announces activation,
            // before taking the lock, so other simulation visuals can be turned off without
            // waiting on this lock.
            SimulationVisualExclusion.Register(ExclusionId, Disable);
            SimulationVisualExclusion.OnActivating(ExclusionId);
            lock (_lock)
            {
                if (_isEnabled) return;
                
                // The conduit is created lazily and kept for reuse after Disable.
                if (_conduit is null)
                {
                    _conduit = new ViewStudyConduit();
                }
                
                _conduit.Enabled = true;
                _isEnabled = true;
                RequestRedraw(force: true);
                PanelLogger.LogInfo("ViewStudyHighlightConduit: Enabled");
            }
        }

        /// <summary>
        /// Deshabilitar el conduit
        /// </summary>
        public static void Disable()
        {
            lock (_lock)
            {
                if (!_isEnabled) return;
                
                if (_conduit is not null)
                {
                    _conduit.Enabled = false;
                    // Disabling also throws away all meshes, so enabling again shows nothing until
                    // meshes are set anew.
                    _conduit.Clear();
                }
                _isEnabled = false;
                RequestRedraw(force: true);
                PanelLogger.LogInfo("ViewStudyHighlightConduit: Disabled");
            }
            // Called after the lock is released, even when the call above returned early.
            SimulationVisualExclusion.OnDeactivated(ExclusionId);
        }

        /// <summary>
        /// Establece una malla coloreada para un objeto específico
        /// </summary>
        public static void SetColoredMesh(Guid objectId, RhinoMesh coloredMesh, float[]? values = null)
        {
            lock (_lock)
            {
                if (_conduit is null)
                {
                    _conduit = new ViewStudyConduit();
                }
                _conduit.SetColoredMesh(objectId, coloredMesh, values);
                // Meshes set while disabled are stored but trigger no redraw.
                if (_isEnabled) RequestRedraw();
            }
        }

        public static void SetColoredMeshes(
            Dictionary<Guid, RhinoMesh> meshes,
            Dictionary<Guid, float[]>? values = null)
        {
            lock (_lock)
            {
                if (_conduit is null)
                {
                    _conduit = new ViewStudyConduit();
                }
                _conduit.SetColoredMeshes(meshes, values);
                // Clearing everything forces a redraw so stale colours vanish at once; other
                // updates are throttled.
                if (_isEnabled) RequestRedraw(force: meshes is null || meshes.Count == 0);
            }
        }

        /// <summary>
        /// Aplica un filtro Clamp a los resultados dibujados.
        /// Devuelve el porcentaje de cobertura actual del filtro (ej: % Vis).
        /// </summary>
        public static float? ApplyClamp(float clampMin, float clampMax)
        {
            lock (_lock)
            {
                // Returns null when no conduit has ever been created.
                return _conduit?.ApplyClamp(clampMin, clampMax);
            }
        }

        /// <summary>
        /// Configura las aristas de las mallas
        /// </summary>
        public static void SetEdgeSettings(bool show, float thickness, System.Drawing.Color color)
        {
            lock (_lock)
            {
                if (_conduit is null)
                {
                    _conduit = new ViewStudyConduit();
                }
                _conduit.ShowEdges = show;
                _conduit.EdgeThickness = thickness;
                _conduit.EdgeColor = color;
                if (_isEnabled) RequestRedraw();
            }
        }

        /// <summary>
        /// Elimina una malla coloreada específica
        /// </summary>
        public static void RemoveColoredMesh(Guid objectId)
        {
            lock (_lock)
            {
                _conduit?.RemoveColoredMesh(objectId);
                if (_isEnabled) RequestRedraw();
            }
        }

        /// <summary>
        /// Limpia todas las mallas coloreadas
        /// </summary>
        public static void Clear()
        {
            lock (_lock)
            {
                _conduit?.Clear();
                // Redraws even when disabled.
                RequestRedraw(force: true);
            }
        }

        /// <summary>
        /// Número de mallas coloreadas actualmente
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
        /// Indica si el conduit está habilitado
        /// </summary>
        public static bool IsEnabled => _isEnabled;

        /// <summary>
        /// Ajusta el tamaño máximo de los dots de inspect (1–8). Force redraw.
        /// </summary>
        public static void SetInspectDotMaxSize(int size)
        {
            lock (_lock)
            {
                if (_conduit is null) _conduit = new ViewStudyConduit();
                // Sizes are kept between 1 and 8 whatever the caller passes.
                _conduit.InspectDotMaxSize = Math.Clamp(size, 1, 8);
            }
            Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Devuelve el conduit como IInspectable para registrarse en Inspect Click.
        /// </summary>
        public static IInspectable? AsInspectable()
        {
            lock (_lock)
            {
                // Creates the conduit if needed, so registering for inspect works before the first
                // Enable.
                if (_conduit is null) _conduit = new ViewStudyConduit();
                return _conduit;
            }
        }
    }
}
