/*
 * Draws shaded copies of a chosen set of objects' meshes in the viewport, each colored from the
 * object's resolved radiative or thermal properties. SetObjects duplicates each meshable object's
 * meshes and pairs them with a color chosen by GetColorForObject for the current Mode.
 * RefreshColors recomputes those colors for cached ids still in the active document and keeps the
 * meshes. CalculateBoundingBox and PreDrawObjects read the same cache under _lock, and drawing
 * happens only while Mode is not None. The cache owns the duplicated meshes, and DisposeCache
 * frees them and empties the color-to-material map.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Normero.Features.Semantic.Services;
using Normero.Features.Semantic.Core;

namespace Normero.Features.Semantic.Visualization
{
    /// <summary>
    /// Visualization conduit that draws semantic colors directly in the viewport.
    /// Uses meshes cached from selected objects for real-time feedback.
    /// </summary>
    public class MaterialConduit : DisplayConduit
    {
        public enum VisualizationMode
        {
            None,
            Albedo,
            Emissivity,
            VegetationMode,
            TemperatureProvider
        }

        private VisualizationMode _mode = VisualizationMode.None;
        /// <summary>
        /// Setting the mode does not recolor anything. Colors are fixed when SetObjects or
        /// RefreshColors runs, so a mode change shows new colors only after one of those runs
        /// again.
        /// </summary>
        public VisualizationMode Mode
        {
            get => _mode;
            set
            {
                if (_mode != value)
                {
                    _mode = value;
                }
            }
        }

        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by object id. It holds duplicated meshes owned by this conduit together with the
        /// color chosen for that object.
        /// </summary>
        private readonly Dictionary<Guid, (Mesh[] Meshes, Color Color)> _displayCache = new();
        /// <summary>
        /// One DisplayMaterial per ARGB value, created on first draw and shared by every cached
        /// object with that color.
        /// </summary>
        private readonly Dictionary<int, DisplayMaterial> _materialCache = new();

        public MaterialConduit() { }

        /// <summary>
        /// Replaces the whole cache: old meshes are disposed first, and a null argument leaves the
        /// cache empty. Null or non-meshable objects are skipped.
        /// </summary>
        public void SetObjects(IEnumerable<RhinoObject> objects)
        {
            lock (_lock)
            {
                DisposeCache();
                if (objects == null) return;

                var resolver = PropertyResolver.Instance;
                foreach (var obj in objects)
                {
                    if (obj == null || !obj.IsMeshable(MeshType.Any)) continue;

                    var color = GetColorForObject(obj, resolver);
                    var meshes = obj.GetMeshes(MeshType.Any);
                    // Objects that return no meshes are left out of the cache entirely.
                    if (meshes != null && meshes.Length > 0)
                    {
                        var duplicated = new Mesh[meshes.Length];
                        for (int i = 0; i < meshes.Length; i++)
                        {
                            // The cache keeps its own copies so it can dispose them independently
                            // of the document's meshes.
                            duplicated[i] = meshes[i].DuplicateMesh();
                        }
                        _displayCache[obj.Id] = (duplicated, color);
                    }
                }
            }
        }

        public void RefreshColors()
        {
            lock (_lock)
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null) return;

                var resolver = PropertyResolver.Instance;
                // New colors are collected first and written in a second pass, because assigning
                // into the dictionary while enumerating it would invalidate the enumerator.
                var keys = new List<(Guid Id, Color Color)>();

                foreach (var kvp in _displayCache)
                {
                    var obj = doc.Objects.FindId(kvp.Key);
                    // An id no longer found in the document keeps its old meshes and color.
                    if (obj != null)
                    {
                        keys.Add((kvp.Key, GetColorForObject(obj, resolver)));
                    }
                }

                foreach (var k in keys)
                {
                    if (_displayCache.TryGetValue(k.Item1, out var entry))
                    {
                        _displayCache[k.Item1] = (entry.Meshes, k.Item2);
                    }
                }
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                DisposeCache();
            }
        }

        /// <summary>
        /// Both callers hold _lock when they call this.
        /// </summary>
        private void DisposeCache()
        {
            foreach (var entry in _displayCache.Values)
            {
                if (entry.Meshes != null)
                {
                    foreach (var mesh in entry.Meshes) mesh.Dispose();
                }
            }
            _displayCache.Clear();
            _materialCache.Clear();
        }

        /// <summary>
        /// Adds the cached meshes' accurate boxes to the viewport bounds so the drawn meshes are
        /// not clipped. It does this even when Mode is None.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            lock (_lock)
            {
                foreach (var entry in _displayCache.Values)
                {
                    if (entry.Meshes != null)
                    {
                        foreach (var mesh in entry.Meshes)
                        {
                            e.IncludeBoundingBox(mesh.GetBoundingBox(true));
                        }
                    }
                }
            }
        }

        protected override void PreDrawObjects(DrawEventArgs e)
        {
            // When the mode is None, drawing returns before taking the lock.
            if (_mode == VisualizationMode.None) return;

            lock (_lock)
            {
                if (_displayCache.Count == 0) return;

                foreach (var (Meshes, Color) in _displayCache.Values)
                {
                    int argb = Color.ToArgb();
                    if (!_materialCache.TryGetValue(argb, out var mat))
                    {
                        // Creates a 50% transparent material with this color as its diffuse color,
                        // cached by ARGB for later frames.
                        mat = new DisplayMaterial(Color, 0.5);
                        _materialCache[argb] = mat;
                    }

                    if (Meshes != null)
                    {
                        foreach (var mesh in Meshes)
                        {
                            e.Display.DrawMeshShaded(mesh, mat);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Albedo maps Rho_SW to a gray level, so 0.3 × 255 = 76.5 truncates to 76. Emissivity puts
        /// Epsilon_LW × 255 in red with green and blue fixed at 50, so 0.9 gives 229. A value
        /// outside 0 to 1 makes FromArgb throw, and the catch turns that into gray.
        /// </summary>
        private Color GetColorForObject(RhinoObject obj, PropertyResolver resolver)
        {
            try
            {
                var id = obj.Id;
                // Any mode without its own case, including None, yields gray.
                switch (_mode)
                {
                    case VisualizationMode.Albedo:
                        var albedo = resolver.ResolveRadiativeProperties(id).Rho_SW;
                        int gray = (int)(albedo * 255);
                        return Color.FromArgb(gray, gray, gray);

                    case VisualizationMode.Emissivity:
                        var emissivity = resolver.ResolveRadiativeProperties(id).Epsilon_LW;
                        return Color.FromArgb((int)(emissivity * 255), 50, 50);

                    case VisualizationMode.VegetationMode:
                        var props = resolver.ResolveRadiativeProperties(id);
                        if (props.ScatteringModel == ScatteringModel.VegetationPorous) return Color.LimeGreen;
                        if (props.ScatteringModel == ScatteringModel.DielectricGlass) return Color.SkyBlue;
                        return Color.Gray;

                    case VisualizationMode.TemperatureProvider:
                        var thermal = resolver.ResolveThermalProperties(id);
                        return thermal.ProviderType switch
                        {
                            TemperatureProviderType.Ambient => Color.Blue,
                            TemperatureProviderType.EnergyBalance => Color.Orange,
                            TemperatureProviderType.UserField => Color.Purple,
                            TemperatureProviderType.CategoryOffset => Color.Red,
                            _ => Color.Gray
                        };

                    default:
                        return Color.Gray;
                }
            }
            catch
            {
                return Color.Gray;
            }
        }
    }
}
