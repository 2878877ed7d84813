/*
 * Keeps one colored mesh per observer id, plus optional per-vertex values, a snapshot of the
 * mesh's initial vertex colors and cached face centroids, and draws them in Rhino viewports after
 * scene objects. SetColoredMesh and SetColoredMeshes register meshes and build the snapshot and
 * centroid entries. ApplyClamp then repaints vertex colors from the snapshot according to the
 * values, and PostDrawObjects renders false colors, optional wires and inspect dots.
 * GetVisibilityAt and Inspect cast a ray against the meshes and interpolate the stored values at
 * the nearest hit. One lock object guards all four dictionaries, so setters, clamping, ray queries
 * and the draw callback never see them half-updated.
 */
using System;
using System.Collections.Generic;
using Normero.Core.Infrastructure.Services;
using Normero.Core.Infrastructure.Diagnostics;
using Normero.Features.Viewport.Visualization;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.UI;
using System.Drawing;
using Normero.Core.Domain.Interfaces;
using SystemColor = System.Drawing.Color;

namespace Normero.Features.ViewAnalysis.Visualization
{
    /// <summary>
    /// Conduit per colorear en tiempo real las caras de las mallas según su visibilidad (View Study).
    /// </summary>
    public class ViewStudyConduit : DisplayConduit, IInspectable
    {
        // Dictionary para asociar ObjectId -> Mesh coloreada
        private readonly Dictionary<Guid, Mesh> _coloredMeshes;
        
        /// <summary>
        /// Optional scalar values per observer. GetVisibilityAt reads them by vertex index, and
        /// ApplyClamp reads them by vertex-color index. An observer with no entry is never clamped
        /// and never answers a ray query.
        /// </summary>
        private readonly Dictionary<Guid, float[]> _meshValues = new Dictionary<Guid, float[]>();
        /// <summary>
        /// Shared by every public member and by the draw callback, so all four dictionaries change
        /// together under one lock.
        /// </summary>
        private readonly object _lock = new object();

        public bool ShowEdges { get; set; } = true;
        public float EdgeThickness { get; set; } = 1.0f;
        /// <summary>
        /// The default alpha of 30 draws the wires as a faint translucent black over the false
        /// colors.
        /// </summary>
        public SystemColor EdgeColor { get; set; } = SystemColor.FromArgb(30, 0, 0, 0);
        /// <summary>
        /// The largest inspect dot, in pixels; PostDrawObjects clamps the computed dot size between
        /// 1 and this value.
        /// </summary>
        public int InspectDotMaxSize { get; set; } = 3;

        /// <summary>
        /// Serves two limits: the vertex count above which wires are skipped, and the face count
        /// above which inspect dots are skipped.
        /// </summary>
        private const int EdgeVertexLimit = 50000;
        /// <summary>
        /// Copy of the vertex colors taken when a mesh is registered. ApplyClamp always starts from
        /// this copy, so repeated clamps with different ranges do not keep earlier gray-outs.
        /// </summary>
        private readonly Dictionary<Guid, SystemColor[]> _originalColors = new Dictionary<Guid, SystemColor[]>();
        /// <summary>
        /// Face centroids per observer, computed at registration so the draw loop does not
        /// recompute them every frame.
        /// </summary>
        private readonly Dictionary<Guid, Point3d[]> _cachedFaceCenters = new Dictionary<Guid, Point3d[]>();
        
        public ViewStudyConduit()
        {
            _coloredMeshes = new Dictionary<Guid, Mesh>();
        }

        /// <summary>
        /// Averages the corner vertices of each face: a triangle at (0,0,0), (3,0,0) and (0,3,0)
        /// gives (1,1,0). A mesh with no faces or no vertices yields an empty array, and the result
        /// always has one slot per face.
        /// </summary>
        private static Point3d[] ComputeFaceCenters(Mesh mesh)
        {
            if (mesh.Faces.Count == 0 || mesh.Vertices.Count == 0)
                return Array.Empty<Point3d>();
            var centers = new Point3d[mesh.Faces.Count];
            var verts = mesh.Vertices;
            int vertCount = verts.Count;
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var f = mesh.Faces[i];
                // A face referencing a vertex beyond the vertex list gets Point3d.Unset instead of
                // throwing an index error.
                if (f.A >= vertCount || f.B >= vertCount || f.C >= vertCount)
                {
                    centers[i] = Point3d.Unset;
                    continue;
                }
                // A quad whose fourth index is out of range falls back to the average of its first
                // three corners.
                centers[i] = f.IsQuad && f.D < vertCount
                    ? (verts[f.A] + verts[f.B] + verts[f.C] + verts[f.D]) / 4.0
                    : (verts[f.A] + verts[f.B] + verts[f.C]) / 3.0;
            }
            return centers;
        }

        /// <summary>
        /// Establece una malla coloreada para un objeto específico
        /// </summary>
        public void SetColoredMesh(Guid observerId, Mesh coloredMesh, float[]? values = null)
        {
            // A null mesh is ignored, and any existing entry for this observer stays untouched.
            if (coloredMesh is null) return;

            lock (_lock)
            {
                // Disposes the previous mesh only when a different instance replaces it; setting
                // the same instance again keeps it alive.
                if (_coloredMeshes.TryGetValue(observerId, out var existing)
                    && !ReferenceEquals(existing, coloredMesh))
                {
                    existing?.Dispose();
                }
                _coloredMeshes[observerId] = coloredMesh;
                _cachedFaceCenters[observerId] = ComputeFaceCenters(coloredMesh);
                
                // Passing null values deletes any earlier values, so this observer stops taking
                // part in clamping and ray queries.
                if (values != null)
                {
                    _meshValues[observerId] = values;
                }
                else
                {
                    _meshValues.Remove(observerId);
                }

                // Guardar colores originales
                if (coloredMesh.VertexColors.Count > 0)
                {
                    // Copies the colors element by element, so later SetColors calls in ApplyClamp
                    // cannot change the snapshot.
                    var originalCols = new SystemColor[coloredMesh.VertexColors.Count];
                    for (int i = 0; i < originalCols.Length; i++)
                        originalCols[i] = coloredMesh.VertexColors[i];
                    _originalColors[observerId] = originalCols;
                }
                else
                {
                    // A mesh without vertex colors keeps no snapshot, which makes ApplyClamp skip
                    // it.
                    _originalColors.Remove(observerId);
                }
            }
        }

        /// <summary>
        /// Replaces the whole set in one step. Null entries are filtered out before taking the
        /// lock, and a null or empty map leaves the conduit empty.
        /// </summary>
        public void SetColoredMeshes(
            Dictionary<Guid, Mesh> meshes,
            Dictionary<Guid, float[]>? values = null)
        {
            // 1) Construir un mapa limpio en memoria de todas las mallas coloreadas
            var clean = new Dictionary<Guid, Mesh>();
            if (meshes != null)
            {
                foreach (var kvp in meshes)
                {
                    if (kvp.Value is null) continue;
                    clean[kvp.Key] = kvp.Value;
                }
            }

            lock (_lock)
            {
                // 2) Sustitución atómica bajo el lock
                foreach (var old in _coloredMeshes.Values)
                    if (!clean.ContainsValue(old)) old?.Dispose();
                // All four maps are emptied before repopulating, so ids missing from the new map
                // also lose their values, snapshots and centroids. Old meshes are disposed first,
                // unless the new map still holds them.
                _coloredMeshes.Clear();
                _meshValues.Clear();
                _originalColors.Clear();
                _cachedFaceCenters.Clear();

                foreach (var kvp in clean)
                {
                    var coloredMesh = kvp.Value;
                    _coloredMeshes[kvp.Key] = coloredMesh;
                    _cachedFaceCenters[kvp.Key] = ComputeFaceCenters(coloredMesh);

                    // Values are matched by key; an id with a mesh but no values gets no value
                    // entry.
                    if (values != null &&
                        values.TryGetValue(kvp.Key, out var vals))
                    {
                        _meshValues[kvp.Key] = vals;
                    }

                    // Builds the same color snapshot as SetColoredMesh.
                    if (coloredMesh.VertexColors.Count > 0)
                    {
                        var originalCols = new SystemColor[coloredMesh.VertexColors.Count];
                        for (int i = 0; i < originalCols.Length; i++)
                            originalCols[i] = coloredMesh.VertexColors[i];
                        _originalColors[kvp.Key] = originalCols;
                    }
                }
            }
        }

        /// <summary>
        /// Elimina una malla coloreada específica
        /// </summary>
        public void RemoveColoredMesh(Guid objectId)
        {
            // Drops the id from all four maps; an unknown id changes nothing.
            lock (_lock)
            {
                _coloredMeshes.Remove(objectId);
                _meshValues.Remove(objectId);
                _originalColors.Remove(objectId);
                _cachedFaceCenters.Remove(objectId);
            }
        }

        /// <summary>
        /// Limpia todas las mallas coloreadas
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                _coloredMeshes.Clear();
                _meshValues.Clear();
                _originalColors.Clear();
                _cachedFaceCenters.Clear();
            }
        }

        /// <summary>
        /// Aplica filtro clamp min/max.
        /// Los vértices con valor FUERA del rango se repintan a gris claro.
        /// Los que están dentro conservan su coloración heatmap original.
        /// Retorna el porcentaje de cobertura actual (% vis).
        /// </summary>
        public float ApplyClamp(float clampMin, float clampMax)
        {
            // Despite the names, these count vertex-color entries, not faces.
            int visibleFaces = 0;
            int totalFaces = 0;
            
            lock (_lock)
            {
                foreach (var kvp in _coloredMeshes)
                {
                    var observerId = kvp.Key;
                    var coloredMesh = kvp.Value;
                    
                    // Invalid meshes, colorless meshes and meshes without a snapshot add nothing
                    // to either count.
                    if (coloredMesh is null || !coloredMesh.IsValid || coloredMesh.VertexColors.Count == 0)
                        continue;
                        
                    if (!_originalColors.TryGetValue(observerId, out var originalCols))
                        continue;

                    // Without values the original colors are restored and every entry counts as
                    // visible. For example, 120 colors add 120 to both counts.
                    if (!_meshValues.TryGetValue(observerId, out var vals) || vals.Length == 0)
                    {
                        // Si no tenemos valores, restauramos los colores originales
                        coloredMesh.VertexColors.SetColors(originalCols);
                        visibleFaces += originalCols.Length; // Asumimos vista si no hay valores
                        totalFaces += originalCols.Length;
                        continue;
                    }

                    // Sized from the snapshot, so the color count sets the loop length whatever
                    // the number of values.
                    var faceColors = new SystemColor[originalCols.Length];
                    for (int i = 0; i < faceColors.Length; i++)
                    {
                        // A short values array reuses its last value. For example, with 10 colors
                        // and 8 values, entries 8 and 9 read vals[7].
                        float v = vals[Math.Min(i, vals.Length - 1)];
                        // Both bounds are inclusive. A NaN value fails both comparisons and is
                        // painted gray.
                        bool inRange = v >= clampMin && v <= clampMax;
                        faceColors[i] = inRange ? originalCols[i] : GrayOutColor;
                        if (inRange) visibleFaces++;
                        totalFaces++;
                    }
                    coloredMesh.VertexColors.SetColors(faceColors);
                }
            }
            
            // Forzar redraw
            Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
            
            // Percentage of in-range entries across all meshes: 30 of 40 gives 75. With nothing
            // counted, the result is 100.
            return totalFaces > 0 ? ((float)visibleFaces / totalFaces) * 100f : 100f;
        }

        /// <summary>
        /// Número de mallas coloreadas actualmente
        /// </summary>
        public int MeshCount
        {
            get
            {
                lock (_lock)
                {
                    return _coloredMeshes.Count;
                }
            }
        }

        // ── IInspectable ──────────────────────────────────────────────────────

        string IInspectable.SystemId => "view";
        string IInspectable.Units    => "% vis";
        bool IInspectable.IsActive   => Enabled;

        /// <summary>
        /// Retorna el valor de visibilidad (0-100 %) en el punto de intersección del rayo con la malla coloreada.
        /// Retorna null si el rayo no cruza ninguna malla con valores.
        /// </summary>
        public float? GetVisibilityAt(Line ray)
        {
            lock (_lock)
            {
                if (_coloredMeshes.Count == 0) return null;

                // Tracks the hit nearest to the ray's start across every mesh that has values.
                double bestDist   = double.MaxValue;
                Point3d bestPoint = Point3d.Unset;
                Guid    bestKey   = Guid.Empty;
                float[] bestVals  = null;
                MeshPoint bestMp  = null;

                foreach (var kvp in _coloredMeshes)
                {
                    var mesh = kvp.Value;
                    if (mesh is null || !mesh.IsValid) continue;
                    if (!_meshValues.TryGetValue(kvp.Key, out var vals) || vals is null) continue;

                    // Intersection.MeshLine tests the finite segment, not an infinite ray.
                    Point3d[] pts = Intersection.MeshLine(mesh, ray, out _);
                    if (pts is null || pts.Length == 0) continue;

                    foreach (var pt in pts)
                    {
                        double d = ray.From.DistanceTo(pt);
                        // Farther hits are dropped before the closer-point query, which is the
                        // costlier step.
                        if (d >= bestDist) continue;
                        // Finds the face index and barycentric weights T of the hit, within 0.1
                        // model units.
                        var mp = mesh.ClosestMeshPoint(pt, 0.1);
                        if (mp is null) continue;
                        bestDist  = d; bestPoint = pt;
                        bestMp   = mp; bestVals  = vals; bestKey = kvp.Key;
                    }
                }

                // No accepted hit on any mesh with values yields null.
                if (bestPoint == Point3d.Unset || bestMp is null || bestVals is null) return null;

                if (!_coloredMeshes.TryGetValue(bestKey, out var renderMesh) || renderMesh is null)
                    return null;

                // The values are indexed by the face's vertex indices, so an out-of-range face or
                // corner returns null instead of throwing.
                int faceIdx = bestMp.FaceIndex;
                if (faceIdx < 0 || faceIdx >= renderMesh.Faces.Count) return null;
                var face = renderMesh.Faces[faceIdx];
                if (face.A < 0 || face.A >= bestVals.Length ||
                    face.B < 0 || face.B >= bestVals.Length ||
                    face.C < 0 || face.C >= bestVals.Length) return null;

                // Weights each corner's value by T. With T = (0.5, 0.5, 0) and corner values 40
                // and 80, the result is 60. A quad whose fourth index lies past the values array
                // uses only three weights.
                float value = face.IsQuad && face.D >= 0 && face.D < bestVals.Length
                    ? bestVals[face.A] * (float)bestMp.T[0] + bestVals[face.B] * (float)bestMp.T[1] +
                      bestVals[face.C] * (float)bestMp.T[2] + bestVals[face.D] * (float)bestMp.T[3]
                    : bestVals[face.A] * (float)bestMp.T[0] + bestVals[face.B] * (float)bestMp.T[1] +
                      bestVals[face.C] * (float)bestMp.T[2];

                return value;
            }
        }

        /// <summary>
        /// Gets the value first, then searches again for the nearest hit point across every valid
        /// mesh, with or without values. That point is the location reported.
        /// </summary>
        InspectResult? IInspectable.Inspect(Line ray)
        {
            var val = GetVisibilityAt(ray);
            if (val is null) return null;
            lock (_lock)
            {
                double bestDist = double.MaxValue;
                Point3d bestPoint = Point3d.Unset;
                foreach (var mesh in _coloredMeshes.Values)
                {
                    if (mesh is null || !mesh.IsValid) continue;
                    var pts = Intersection.MeshLine(mesh, ray, out _);
                    if (pts is null) continue;
                    foreach (var pt in pts)
                    {
                        double d = ray.From.DistanceTo(pt);
                        if (d < bestDist) { bestDist = d; bestPoint = pt; }
                    }
                }
                // Null is returned when no mesh is hit, even though a value was found.
                if (bestPoint == Point3d.Unset) return null;
                return new InspectResult(val.Value, bestPoint, true);
            }
        }

        /// <summary>
        /// Adds each valid mesh's box so that viewport clipping and zoom extents include the drawn
        /// meshes.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            lock (_lock)
            {
                foreach (var coloredMesh in _coloredMeshes.Values)
                {
                    if (coloredMesh is not null && coloredMesh.IsValid)
                    {
                        e.IncludeBoundingBox(coloredMesh.GetBoundingBox(false));
                    }
                }
            }
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            // The whole draw pass runs inside the performance logger's timing wrapper.
            ConduitPerformanceLogger.Measure("ViewStudyConduit", "PostDrawObjects", () =>
            {
                lock (_lock)
                {
                    if (_coloredMeshes.Count == 0)
                        return;

                    try
                    {
                        foreach (var kvp in _coloredMeshes)
                        {
                            var coloredMesh = kvp.Value;
                            if (coloredMesh is not null && coloredMesh.IsValid)
                            {
                                // Optimización: Frustum Culling
                                var bbox = coloredMesh.GetBoundingBox(false);
                                // Skips meshes whose box lies outside the view; an invalid box is
                                // never culled.
                                if (bbox.IsValid && !e.Display.Viewport.IsVisible(bbox))
                                    continue;
                                    
                                try
                                {
                                    if (coloredMesh.Faces.Count > 0)
                                    {
                                        // Dibujar la malla completa con colores.
                                        // Si la malla no tiene vertex colors usar material fallback.
                                        if (coloredMesh.VertexColors.Count > 0)
                                            e.Display.DrawMeshFalseColors(coloredMesh);
                                        else
                                            e.Display.DrawMeshShaded(coloredMesh, _fallbackMaterial);

                                        // Wires are drawn only when enabled and the mesh has at
                                        // most 50,000 vertices.
                                        if (ShowEdges && coloredMesh.Vertices.Count <= EdgeVertexLimit)
                                        {
                                            e.Display.DrawMeshWires(coloredMesh, EdgeColor, (int)EdgeThickness);
                                        }

                                        // ── Inspect puntos en centroides de caras ───────────────
                                        // Solo si hay valores y pocas caras
                                        if (HeatmapInspectConduit.IsInspectActiveFor("view")
                                            && _meshValues.TryGetValue(kvp.Key, out _)
                                            && coloredMesh.Faces.Count <= EdgeVertexLimit
                                            && coloredMesh.Faces.Count > 0)
                                        {
                                            // Falls back to the maximum size when the frustum
                                            // cannot be read.
                                            int dotSize = InspectDotMaxSize;
                                            if (e.Display.Viewport.GetFrustum(out double fl, out double fr, out _, out _, out _, out _))
                                            {
                                                // World units per pixel across the viewport width;
                                                // the width is floored at 1 to avoid dividing by
                                                // zero.
                                                double wpp = (fr - fl) / Math.Max(1, e.Display.Viewport.Size.Width);
                                                var bbox2 = coloredMesh.GetBoundingBox(false);
                                                // The dot is about a fifth of an average face, in
                                                // pixels. A diagonal of 100 with 400 faces gives 5
                                                // units per face; at 0.5 units per pixel that is 10
                                                // px, times 0.2 gives 2. The result is then clamped
                                                // and truncated.
                                                dotSize = (int)Math.Clamp(
                                                    (bbox2.IsValid ? bbox2.Diagonal.Length : 10.0) /
                                                    Math.Max(1.0, Math.Sqrt(coloredMesh.Faces.Count)) / wpp * 0.2,
                                                    1.0, InspectDotMaxSize);
                                            }
                                            // A missing cache entry is computed once here and
                                            // stored for later frames.
                                            if (!_cachedFaceCenters.TryGetValue(kvp.Key, out var faceCenters))
                                            {
                                                faceCenters = ComputeFaceCenters(coloredMesh);
                                                _cachedFaceCenters[kvp.Key] = faceCenters;
                                            }
                                            // Unset centroids from faces with bad indices are
                                            // passed through with the rest.
                                            if (faceCenters.Length > 0)
                                            {
                                                var dotColor = SystemColor.FromArgb(160, 255, 255, 255);
                                                e.Display.DrawPoints(faceCenters, PointStyle.RoundSimple, dotSize, dotColor);
                                            }
                                        }
                                    }
                                    else if (coloredMesh.Vertices.Count > 0)
                                    {
                                        // A mesh with vertices but no faces is drawn as points, in
                                        // its first vertex color or in gray.
                                        var points = coloredMesh.Vertices.ToPoint3dArray();
                                        var color = coloredMesh.VertexColors.Count > 0
                                            ? coloredMesh.VertexColors[0]
                                            : SystemColor.Gray;
                                        e.Display.DrawPoints(points, PointStyle.RoundSimple, 3, color);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure on one mesh is logged, and the loop continues with
                                    // the next mesh.
                                    PanelLogger.LogError("ViewStudyConduit: Error drawing mesh: " + ex.Message, null);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches errors outside the per-mesh handler, so the draw callback does
                        // not throw back into the display pipeline.
                        PanelLogger.LogError("ViewStudyConduit: Error in PostDrawObjects: " + ex.Message, null);
                    }
                }
            });
        }
        
        /// <summary>
        /// Paint used by ApplyClamp for values outside the clamp range.
        /// </summary>
        private static readonly SystemColor GrayOutColor = SystemColor.FromArgb(200, 200, 200);
        /// <summary>
        /// Semi-transparent blue shading for meshes that have faces but no vertex colors.
        /// </summary>
        private static readonly DisplayMaterial _fallbackMaterial =
            new DisplayMaterial(SystemColor.FromArgb(180, 0, 120, 255));
    }
}
