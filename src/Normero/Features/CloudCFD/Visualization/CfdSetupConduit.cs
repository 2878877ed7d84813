/*
 * Draws a translucent overlay of CFD-tagged Rhino objects in the viewports, coloured by refinement
 * level and optionally labelled with role and level. SetObjects resolves each non-ignored object
 * id in the active document into duplicated meshes, a colour and a tag, and stores them in a
 * lock-guarded dictionary. Clear empties that dictionary, and ShowTags toggles the labels. Rhino's
 * display pipeline then calls CalculateBoundingBox so the overlay is included in the view extents,
 * and PostDrawObjects to render a copy of the dictionary. Each mutator asks the active document's
 * views to redraw afterwards and discards any exception from that request.
 */
using System.Collections.Generic;
using Drawing = System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Normero.Features.CloudCFD.Adapters;

namespace Normero.Features.CloudCFD.Visualization
{
    public sealed class CfdSetupConduit : DisplayConduit
    {
        /// <summary>
        /// Every access to _objects goes through this lock; PostDrawObjects copies under it and
        /// then draws without holding it.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by Rhino object id, each entry holds that object's duplicated meshes, its level
        /// colour and its label text; SetObjects rebuilds the whole dictionary on each call.
        /// </summary>
        private readonly Dictionary<System.Guid, (Mesh[] meshes, Drawing.Color color, string tag)> _objects = new();
        private bool _showTags = true;

        // Refinement -> color mapping based on level
        private static readonly Drawing.Color[] RefinementColors = {
            Drawing.Color.FromArgb(100, 149, 237),  // 1: cornflower blue (lightest)
            Drawing.Color.FromArgb(65, 185, 210),   // 2
            Drawing.Color.FromArgb(72, 201, 150),   // 3
            Drawing.Color.FromArgb(160, 217, 80),   // 4
            Drawing.Color.FromArgb(240, 210, 50),   // 5
            Drawing.Color.FromArgb(255, 165, 0),    // 6
            Drawing.Color.FromArgb(240, 90, 40),    // 7
            Drawing.Color.FromArgb(215, 40, 40)     // 8 (warmest)
        };

        /// <summary>
        /// The palette index is level minus one, clamped into the array: level 3 gives index 2,
        /// level 0 or a negative level gives index 0 (the first colour), and level 12 gives index 7
        /// (the last colour).
        /// </summary>
        private static Drawing.Color GetRefinementColor(int level)
        {
            int idx = System.Math.Clamp(level - 1, 0, RefinementColors.Length - 1);
            return RefinementColors[idx];
        }

        /// <summary>
        /// Replaces the whole overlay with the given roles. Ids not found in the document, Ignored
        /// roles and objects that still have no mesh after the fallback are dropped. With no active
        /// document it returns before clearing, so the previous contents stay on screen.
        /// </summary>
        public void SetObjects(Dictionary<System.Guid, CfdAttributeReader.CfdRole> objectRoles)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            
            lock (_lock)
            {
                // Clearing first makes ids absent from objectRoles disappear from the overlay
                // rather than linger from an earlier call.
                _objects.Clear();
                foreach (var (id, role) in objectRoles)
                {
                    if (role == CfdAttributeReader.CfdRole.Ignored) continue;
                    
                    var obj = doc.Objects.FindId(id);
                    if (obj == null) continue;

                    var meshes = obj.GetMeshes(MeshType.Any);
                    if (meshes == null || meshes.Length == 0)
                    {
                        // Fallback to fast render mesh if not already generated
                        obj.CreateMeshes(MeshType.Render, Rhino.Geometry.MeshingParameters.FastRenderMesh, false);
                        // Queries again because the meshes created on the line above are only
                        // picked up by a fresh GetMeshes call.
                        meshes = obj.GetMeshes(MeshType.Any);
                    }
                    
                    // An object that still yields no meshes gets no entry, so every stored entry
                    // has at least one mesh.
                    if (meshes == null || meshes.Length == 0) continue;

                    // Clone meshes so we don't mutate cache
                    var clonedMeshes = new Mesh[meshes.Length];
                    for (int i = 0; i < meshes.Length; i++)
                    {
                        clonedMeshes[i] = meshes[i].DuplicateMesh();
                    }
                    
                    // Only the first item of the property tuple is used here, as the refinement
                    // level that drives both the colour and the tag.
                    var level = CfdAttributeReader.ReadCfdProperties(obj, role).Item1;
                    var color = GetRefinementColor(level);
                    
                    // A role with no case here gets an empty prefix, so its tag starts with a
                    // space, for example " L3".
                    string prefix = role switch
                    {
                        CfdAttributeReader.CfdRole.Geometry => "Geo",
                        CfdAttributeReader.CfdRole.Terrain => "Terrain",
                        CfdAttributeReader.CfdRole.Vegetation => "Veg",
                        CfdAttributeReader.CfdRole.Roughness => "Rough",
                        _ => ""
                    };
                    string tag = $"{prefix} L{level}";

                    _objects[id] = (clonedMeshes, color, tag);
                }
            }
            
            // The redraw runs after the lock is released, and any exception it throws is discarded
            // so the stored state is kept even when the refresh fails.
            try { RhinoDoc.ActiveDoc?.Views.Redraw(); }
            catch { /* During document operations, redraw may fail */ }
        }

        public void Clear()
        {
            lock (_lock) { _objects.Clear(); }
            try { RhinoDoc.ActiveDoc?.Views.Redraw(); }
            catch { }
        }

        /// <summary>
        /// Changing the flag redraws at once; PostDrawObjects reads the value under the lock at the
        /// start of each draw.
        /// </summary>
        public bool ShowTags
        {
            get => _showTags;
            set
            {
                _showTags = value;
                try { RhinoDoc.ActiveDoc?.Views.Redraw(); }
                catch { }
            }
        }

        /// <summary>
        /// Adds the box of every stored mesh to the view's bounding box so the overlay is taken
        /// into account for view extents and clipping. A collected document skips only that one
        /// mesh.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            lock (_lock)
            {
                foreach (var meshData in _objects.Values)
                {
                    foreach (var mesh in meshData.meshes)
                    {
                        try { e.IncludeBoundingBox(mesh.GetBoundingBox(false)); }
                        catch (Rhino.Runtime.DocumentCollectedException) { /* Doc closed during draw */ }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the dictionary and the tag flag under the lock, then draws from the copy. The
        /// copy is shallow: the mesh arrays are shared with the stored entries.
        /// </summary>
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            Dictionary<System.Guid, (Mesh[] meshes, Drawing.Color color, string tag)> snapshot;
            bool showTagsSnapshot;
            lock (_lock)
            {
                snapshot = new Dictionary<System.Guid, (Mesh[] meshes, Drawing.Color color, string tag)>(_objects);
                showTagsSnapshot = _showTags;
            }

            var display = e.Display;
            var viewport = e.Viewport;
            var activeView = e.RhinoDoc?.Views.ActiveView;
            // Labels are drawn only on screen and only in the active viewport, never while
            // printing or capturing a view; when either the active view or the viewport is
            // unknown, labels are allowed.
            bool allowInteractiveViewportDecorations =
                display != null &&
                !display.IsPrinting &&
                !display.IsInViewCapture &&
                (activeView == null || viewport == null || viewport.Id == activeView.ActiveViewportID);
            // A non-positive DPI scale falls back to 1, giving a 12-point label; a scale of 1.5
            // gives Round(18.0) = 18.
            float dpiScale = display != null && display.DpiScale > 0 ? display.DpiScale : 1.0f;
            int tagFontSize = (int)System.Math.Round(12f * dpiScale);

            foreach (var kvp in snapshot)
            {
                var (meshes, color, tag) = kvp.Value;
                // The fill uses alpha 100 of 255 plus material transparency 0.5, and the wires
                // below use alpha 60, so the underlying geometry stays visible.
                var mat = new DisplayMaterial(Drawing.Color.FromArgb(100, color.R, color.G, color.B), 0.5);
                
                // A DocumentCollectedException ends the whole draw pass, so objects after the
                // failing one are not drawn in that frame.
                try
                {
                    foreach (var mesh in meshes)
                    {
                        e.Display.DrawMeshShaded(mesh, mat);
                        e.Display.DrawMeshWires(mesh, Drawing.Color.FromArgb(60, color.R, color.G, color.B), 1);
                    }

                    // The label sits at the bounding-box centre of the object's first mesh only,
                    // even when the object has several meshes.
                    if (allowInteractiveViewportDecorations && showTagsSnapshot && !string.IsNullOrEmpty(tag) && meshes.Length > 0)
                    {
                        BoundingBox bbox = meshes[0].GetBoundingBox(false);
                        Point3d tagPos = bbox.Center;
                        e.Display.Draw2dText(tag, color, tagPos, false, tagFontSize);
                    }
                }
                catch (Rhino.Runtime.DocumentCollectedException)
                {
                    // Document closed during draw -- safe to exit
                    return;
                }
            }
        }
    }
}
