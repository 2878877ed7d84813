/*
 * Draws CFD results in the Rhino viewport and answers hover queries about them. It holds one
 * heatmap mesh with per-vertex values, streamline polylines, arrow lines and an optional domain
 * box; the public setters swap these in under _lock and then request a redraw, and drawing reads
 * them under the same lock. The heatmap is set from a coloured mesh with values, from a cached
 * per-direction mesh chosen by index, or from a comfort mesh coloured by category. A snapshot of
 * the heatmap's vertex colours lets comfort classes be greyed out and restored in place. Inspect
 * casts the hover ray onto the heatmap and blends vertex values at the hit.
 */
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Normero.Core.Domain.Interfaces;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Normero.Features.CloudCFD.Visualization
{
    public sealed class CfdStudyConduit : DisplayConduit, IInspectable
    {
        private readonly object _lock = new();
        private Mesh? _heatmapMesh;
        /// <summary>
        /// One value per heatmap vertex, indexed like the mesh vertices; Inspect returns null when
        /// they are absent.
        /// </summary>
        private float[]? _vertexValues;
        private string _units = "m/s";

        // Streamlines
        private List<Polyline> _streamlines = new();
        /// <summary>
        /// Parallel to _streamlines by index; lines beyond its end are drawn white.
        /// </summary>
        private List<Color> _streamlineColors = new();

        // Arrows
        private List<Line> _arrows = new();
        private List<Color> _arrowColors = new();

        // Comfort/Original Colors support
        private Color[]? _originalColors;
        /// <summary>
        /// Cached heatmap meshes per direction; _precomputedDirValues holds each mesh's vertex
        /// values at the same index.
        /// </summary>
        private Mesh[]? _precomputedDirMeshes;
        private float[][]? _precomputedDirValues;
        /// <summary>
        /// Comfort class per vertex, deciding which vertices SetVisibleComfortClasses greys out.
        /// </summary>
        private int[]? _comfortCategories;
        /// <summary>
        /// True only after ShowComfort; class filtering is ignored for other heatmaps.
        /// </summary>
        private bool _isComfortMode;

        // Domain box
        private Box _domainBox;
        private bool _showDomainBox;

        // IInspectable
        string IInspectable.SystemId => "cfd";
        string IInspectable.Units => _units;
        /// <summary>
        /// Hover inspection is offered only while the conduit is enabled and has a heatmap.
        /// </summary>
        bool IInspectable.IsActive => Enabled && _heatmapMesh != null;

        /// <summary>
        /// Intersects the ray with the heatmap, takes the hit nearest the ray start, finds the face
        /// there and blends its vertex values by the mesh point's weights. Returns null when there
        /// is no heatmap or values, no hit, no nearby face, or a vertex index outside the value
        /// array.
        /// </summary>
        InspectResult? IInspectable.Inspect(Line ray)
        {
            lock (_lock)
            {
                if (_heatmapMesh == null || _vertexValues == null || _vertexValues.Length == 0)
                    return null;

                // Intersect ray with the CFD heatmap mesh
                var intersections = Intersection.MeshLine(_heatmapMesh, ray, out _);

                if (intersections == null || intersections.Length == 0)
                    return null;

                // Use the closest intersection
                double minDist = double.MaxValue;
                Point3d closest = Point3d.Unset;

                for (int i = 0; i < intersections.Length; i++)
                {
                    // A ray can cross the mesh several times; the hit nearest ray.From is the
                    // surface seen first.
                    double dist = ray.From.DistanceTo(intersections[i]);
                    if (dist < minDist)
                    {
                        minDist = dist;
                        closest = intersections[i];
                    }
                }

                if (closest == Point3d.Unset)
                    return null;

                // Get the closest mesh point (includes face index)
                var meshPoint = _heatmapMesh.ClosestMeshPoint(closest, 0.1);
                // ClosestMeshPoint searches within 0.1 of the hit; finding nothing there gives no
                // value.
                if (meshPoint == null)
                    return null;

                // Interpolate vertex values using barycentric coordinates
                // Get the face and its vertex indices
                int faceIdx = meshPoint.FaceIndex;
                if (faceIdx < 0 || faceIdx >= _heatmapMesh.Faces.Count)
                    return null;

                // The value array can be shorter than the vertex list, as with comfort categories
                // not covering every vertex, so out-of-range faces yield null instead of an
                // exception.
                var face = _heatmapMesh.Faces[faceIdx];

                // Ensure we have valid vertex indices
                if (face.A < 0 || face.A >= _vertexValues.Length ||
                    face.B < 0 || face.B >= _vertexValues.Length ||
                    face.C < 0 || face.C >= _vertexValues.Length)
                    return null;

                // Example for a triangle: values 2, 4, 6 with weights 0.5, 0.25, 0.25 give 1 + 1 +
                // 1.5 = 3.5.
                double value;
                // A quad whose fourth index has no value is blended from its first three vertices
                // only.
                if (face.IsQuad && face.D >= 0 && face.D < _vertexValues.Length)
                {
                    // Quad face - use 4-point interpolation
                    value = _vertexValues[face.A] * meshPoint.T[0]
                          + _vertexValues[face.B] * meshPoint.T[1]
                          + _vertexValues[face.C] * meshPoint.T[2]
                          + _vertexValues[face.D] * meshPoint.T[3];
                }
                else
                {
                    // Triangle face - use 3-point interpolation
                    value = _vertexValues[face.A] * meshPoint.T[0]
                          + _vertexValues[face.B] * meshPoint.T[1]
                          + _vertexValues[face.C] * meshPoint.T[2];
                }

                return new InspectResult(
                    value: value,
                    hitPoint: closest,
                    isInterpolated: true);
            }
        }

        /// <summary>
        /// Only stores the cache, without changing what is shown; ShowDirection picks from it. The
        /// arrays are kept as given, not copied.
        /// </summary>
        public void SetPrecomputedDirectionMeshes(Mesh[] meshes, float[][] values)
        {
            lock (_lock)
            {
                _precomputedDirMeshes = meshes;
                _precomputedDirValues = values;
            }
        }

        public void ShowDirection(int dirIndex)
        {
            lock (_lock)
            {
                // An empty cache or out-of-range index leaves the current heatmap as it is.
                if (_precomputedDirMeshes == null || dirIndex < 0 || dirIndex >= _precomputedDirMeshes.Length)
                    return;

                // The cached mesh itself becomes the heatmap, not a copy.
                _heatmapMesh = _precomputedDirMeshes[dirIndex];
                // With no values entry for this index, Inspect returns nothing for this direction.
                _vertexValues = _precomputedDirValues != null && dirIndex < _precomputedDirValues.Length
                    ? _precomputedDirValues[dirIndex]
                    : null;
                // The colour snapshot lets ShowAllComfortClasses restore them; a mesh without
                // vertex colours leaves it null.
                _originalColors = _heatmapMesh?.VertexColors?.Count > 0
                    ? System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(_heatmapMesh.VertexColors, c => c))
                    : null;
                _units = "m/s";
                _isComfortMode = false;
            }
            RequestRedraw();
        }

        public void ShowComfort(Mesh baseMesh, int[] categories, float[]? values = null)
        {
            lock (_lock)
            {
                // Works on a copy so the caller's mesh keeps its colours; the white fill gives
                // every vertex a colour, so vertices without a category stay white.
                var mesh = baseMesh.DuplicateMesh();
                        mesh.VertexColors.CreateMonotoneMesh(Color.White);
                        for (int i = 0; i < categories.Length && i < mesh.Vertices.Count; i++)
                        {
                            // Out-of-range categories are clamped to the palette ends: with a
                            // five-colour palette, -1 becomes 0 and 7 becomes 4.
                            int cat = Math.Clamp(categories[i], 0, Normero.Features.CloudCFD.Core.CfdVizKernels.ComfortColors.Length - 1);
                            mesh.VertexColors[i] = Normero.Features.CloudCFD.Core.CfdVizKernels.ComfortColors[cat];
                        }

                _heatmapMesh = mesh;
                _comfortCategories = categories;
                // Without explicit values the category numbers become the hover values, so Inspect
                // reports a class number blended across the face.
                _vertexValues = values ?? System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(categories, c => (float)c));
                _originalColors = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(mesh.VertexColors, c => c));
                _units = "class";
                _isComfortMode = true;
            }
            RequestRedraw();
        }

        /// <summary>
        /// Recolours the shown mesh in place, greying vertices whose class is not in
        /// visibleClasses, while _originalColors stays intact for restoring; does nothing outside
        /// comfort mode.
        /// </summary>
        public void SetVisibleComfortClasses(HashSet<int> visibleClasses)
        {
            lock (_lock)
            {
                if (_heatmapMesh == null || !_isComfortMode || _comfortCategories == null || _originalColors == null) return;

                // Translucent light grey, so hidden areas stay faintly visible.
                var hiddenColor = Color.FromArgb(60, 200, 200, 200);
                int count = Math.Min(_originalColors.Length, _heatmapMesh.VertexColors.Count);
                int catsLen = _comfortCategories.Length;

                for (int i = 0; i < count; i++)
                {
                    // Vertices past the end of the category list count as class 0.
                    int cat = (i < catsLen) ? _comfortCategories[i] : 0;
                    if (visibleClasses.Contains(cat))
                        _heatmapMesh.VertexColors[i] = _originalColors[i];
                    else
                        _heatmapMesh.VertexColors[i] = hiddenColor;
                }
            }
            RequestRedraw();
        }

        /// <summary>
        /// Writes the snapshot back onto the mesh; unlike class filtering, this runs in any mode
        /// that has a snapshot.
        /// </summary>
        public void ShowAllComfortClasses()
        {
            lock (_lock)
            {
                if (_heatmapMesh == null || _originalColors == null) return;
                int count = Math.Min(_originalColors.Length, _heatmapMesh.VertexColors.Count);
                for (int i = 0; i < count; i++)
                {
                    _heatmapMesh.VertexColors[i] = _originalColors[i];
                }
            }
            RequestRedraw();
        }

        public void SetHeatmapMesh(Mesh coloredMesh, float[]? values = null, string units = "m/s")
        {
            lock (_lock)
            {
                _heatmapMesh = coloredMesh;
                _vertexValues = values;
                _originalColors = coloredMesh?.VertexColors?.Count > 0
                    ? System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(coloredMesh.VertexColors, c => c))
                    : null;
                _units = units;
                _isComfortMode = false;
            }
            RequestRedraw();
        }

        public void SetStreamlines(List<Polyline> lines, List<Color> colors)
        {
            lock (_lock)
            {
                // The caller's lists are stored themselves, so ClearStreamlines and ClearAll empty
                // those same list objects.
                _streamlines = lines;
                _streamlineColors = colors;
            }
            RequestRedraw();
        }

        public void SetArrows(List<Line> arrows, List<Color> colors)
        {
            lock (_lock)
            {
                _arrows = arrows;
                _arrowColors = colors;
            }
            RequestRedraw();
        }

        public void ClearArrows()
        {
            lock (_lock)
            {
                _arrows.Clear();
                _arrowColors.Clear();
            }
            RequestRedraw();
        }

        public void ClearStreamlines()
        {
            lock (_lock)
            {
                _streamlines.Clear();
                _streamlineColors.Clear();
            }
            RequestRedraw();
        }

        public void SetDomainBox(BoundingBox box, bool show = true)
        {
            lock (_lock)
            {
                // The box is kept even when hidden; ClearAll only turns _showDomainBox off.
                _domainBox = new Box(box);
                _showDomainBox = show;
            }
            RequestRedraw();
        }

        /// <summary>
        /// Drops all displayed data and the direction cache; the domain box value stays but is no
        /// longer drawn.
        /// </summary>
        public void ClearAll()
        {
            lock (_lock)
            {
                _heatmapMesh = null;
                _vertexValues = null;
                _originalColors = null;
                _comfortCategories = null;
                _isComfortMode = false;
                _precomputedDirMeshes = null;
                _precomputedDirValues = null;
                _streamlines.Clear();
                _streamlineColors.Clear();
                _arrows.Clear();
                _arrowColors.Clear();
                _showDomainBox = false;
            }
            RequestRedraw();
        }

        /// <summary>
        /// Reports the heatmap and the visible domain box to Rhino so the viewport's bounds include
        /// them and they are not clipped.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            lock (_lock)
            {
                if (_heatmapMesh != null)
                    e.IncludeBoundingBox(_heatmapMesh.GetBoundingBox(false));
                if (_showDomainBox && _domainBox.IsValid)
                    e.IncludeBoundingBox(_domainBox.BoundingBox);
            }
        }

        /// <summary>
        /// Copies the shared lists and values under the lock and draws from the copies, so setters
        /// called mid-draw do not change what this pass iterates.
        /// </summary>
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            Mesh? mesh;
            List<Polyline> lines;
            List<Color> lineColors;
            List<Line> arrowsCopy;
            List<Color> arrowColorsCopy;
            bool showBox;
            Box boxCopy;

            lock (_lock)
            {
                mesh = _heatmapMesh;
                lines = new List<Polyline>(_streamlines);
                lineColors = new List<Color>(_streamlineColors);
                arrowsCopy = new List<Line>(_arrows);
                arrowColorsCopy = new List<Color>(_arrowColors);
                showBox = _showDomainBox;
                boxCopy = _domainBox;
            }

            // Draw heatmap mesh; under the lock, since comfort filtering recolours it in place
            if (mesh != null)
            {
                lock (_lock) e.Display.DrawMeshFalseColors(mesh);
            }

            // Draw streamlines (white if no color given)
            for (int i = 0; i < lines.Count; i++)
            {
                Color color = i < lineColors.Count ? lineColors[i] : Color.White;
                // Streamlines are drawn two pixels wide.
                e.Display.DrawPolyline(lines[i], color, 2);
            }

            // Draw custom arrows (white if no color given)
            for (int i = 0; i < arrowsCopy.Count; i++)
            {
                Color color = i < arrowColorsCopy.Count ? arrowColorsCopy[i] : Color.White;
                // Draw as an arrow by default using direction
                e.Display.DrawArrow(arrowsCopy[i], color);
            }

            // Draw domain box wireframe (grey)
            if (showBox && boxCopy.IsValid)
                e.Display.DrawBox(boxCopy, Color.FromArgb(100, 80, 80, 80), 1);
        }

        /// <summary>
        /// Redraws the active document's views; callers invoke it after releasing the lock.
        /// </summary>
        private static void RequestRedraw()
        {
            try
            {
                Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
            }
            catch
            {
                // Ignore if RhinoApp is not available
            }
        }
    }
}
