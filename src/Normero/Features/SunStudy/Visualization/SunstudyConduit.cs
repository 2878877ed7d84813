/*
 * Holds colored analysis meshes per object id and draws them in the Rhino viewport, with optional
 * per-vertex values, a snapshot of each mesh's original vertex colors and precomputed face centers
 * kept in parallel dictionaries under one lock. SetColoredMesh and SetColoredMeshes fill those
 * dictionaries. ApplyClamp rebuilds vertex colors from the snapshot and the values.
 * PostDrawObjects draws each mesh lifted along Z, with edges, a focus outline and inspect dots.
 * GetSunlightHoursAt and the IInspectable Inspect read values back by closest point or by ray hit.
 * The setters never request a redraw, so callers must.
 */
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Drawing;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Services;
using Normero.Core.Geometry;
using Normero.Core.Infrastructure.Diagnostics;

namespace Normero.Features.SunStudy.Visualization
{
    /// <summary>
    /// Custom DisplayConduit for sunlight analysis visualization.
    /// Draws sunlight hours meshes with their vertex colors.
    /// </summary>
    public class SunStudyConduit : DisplayConduit, IInspectable
    {
        /// <summary>
        /// Meshes drawn by the conduit, keyed by object id; the four dictionaries share these keys
        /// and are only touched under _lock. SetColoredMesh disposes a replaced mesh when a
        /// different instance arrives, so a caller must not keep using the old one.
        /// </summary>
        private readonly Dictionary<Guid, Mesh> _coloredMeshes;
        /// <summary>
        /// Optional values indexed by vertex index, read by ApplyClamp, the inspect dots and both
        /// value lookups; an object without an entry is drawn but never grayed out or inspected.
        /// </summary>
        private readonly Dictionary<Guid, float[]> _meshValues;
        /// <summary>
        /// Vertex colors copied when a mesh is set, so ApplyClamp always starts from the ungrayed
        /// colors and repeated clamps do not compound.
        /// </summary>
        private readonly Dictionary<Guid, Color[]> _originalColors;
        /// <summary>
        /// Face centers per object, filled when a mesh is set so the draw pass can place inspect
        /// dots without recomputing them every frame.
        /// </summary>
        private readonly Dictionary<Guid, Point3d[]> _cachedFaceCenters = new();

        /// <summary>
        /// Above this many vertices the edge wires are skipped, and above this many faces the
        /// inspect dots are skipped, which bounds per-frame draw work on dense meshes.
        /// </summary>
        private const int EdgeVertexLimit = 50000;
        private const float FocusBorderThickness = 4f;

        // Edge visualization settings
        public bool ShowEdges { get; set; } = true;
        public float EdgeThickness { get; set; } = 1.0f;
        /// <summary>
        /// Black at alpha 30 of 255, so the default wires stay faint over the false colors.
        /// </summary>
        public Color EdgeColor { get; set; } = Color.FromArgb(30, 0, 0, 0);

        // Focus borders
        private Guid _focusedObjectId = Guid.Empty;

        /// <summary>
        /// Largest inspect dot size in pixels; the draw pass shrinks dots toward 1 for dense or
        /// distant meshes.
        /// </summary>
        public int InspectDotMaxSize { get; set; } = 3;
        /// <summary>
        /// Opaque light gray that replaces the color of every vertex whose value falls outside the
        /// ApplyClamp range.
        /// </summary>
        private static readonly Color GrayOutColor = Color.FromArgb(200, 200, 200);

        /// <summary>
        /// Only stored and reported through IInspectable.IsDiffMode; the draw pass does not read
        /// it.
        /// </summary>
        public bool DiffMode { get; set; }

        /// <summary>
        /// Guards every dictionary and the focused id, so a setter cannot change a dictionary while
        /// the draw pass or a lookup enumerates it; modifying a Dictionary during foreach throws.
        /// </summary>
        private readonly object _lock = new();

        // Fallback material for meshes without vertex colors
        private readonly DisplayMaterial _fallbackMaterial = new DisplayMaterial(Color.FromArgb(180, 255, 200, 0));
        private static readonly Color FocusBorderColor = Color.FromArgb(255, 255, 255, 255);

        public SunStudyConduit()
        {
            _coloredMeshes = new Dictionary<Guid, Mesh>();
            _meshValues = new Dictionary<Guid, float[]>();
            _originalColors = new Dictionary<Guid, Color[]>();
        }

        /// <summary>
        /// Averages each face's corner positions, three for a triangle and four for a quad; for
        /// example, corners (0,0,0), (3,0,0) and (0,3,0) give (1,1,0). The result has one entry per
        /// face, so index i always belongs to face i.
        /// </summary>
        private static Point3d[] ComputeFaceCenters(Mesh mesh)
        {
            // An empty mesh yields an empty array, which the draw pass treats as nothing to dot.
            if (mesh.Faces.Count == 0 || mesh.Vertices.Count == 0)
                return Array.Empty<Point3d>();

            var centers = new Point3d[mesh.Faces.Count];
            var verts = mesh.Vertices;
            int vertexCount = verts.Count;

            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var face = mesh.Faces[i];
                // A face pointing past the vertex list gets Point3d.Unset instead of throwing,
                // which keeps the array aligned with face indices.
                if (face.A >= vertexCount || face.B >= vertexCount || face.C >= vertexCount)
                {
                    centers[i] = Point3d.Unset;
                    continue;
                }

                // A quad whose fourth index is out of range falls back to the triangle average of
                // A, B and C.
                if (!face.IsQuad || face.D >= vertexCount)
                {
                    centers[i] = new Point3d(
                        (verts[face.A].X + verts[face.B].X + verts[face.C].X) / 3.0,
                        (verts[face.A].Y + verts[face.B].Y + verts[face.C].Y) / 3.0,
                        (verts[face.A].Z + verts[face.B].Z + verts[face.C].Z) / 3.0);
                }
                else
                {
                    centers[i] = new Point3d(
                        (verts[face.A].X + verts[face.B].X + verts[face.C].X + verts[face.D].X) * 0.25,
                        (verts[face.A].Y + verts[face.B].Y + verts[face.C].Y + verts[face.D].Y) * 0.25,
                        (verts[face.A].Z + verts[face.B].Z + verts[face.C].Z + verts[face.D].Z) * 0.25);
                }
            }
            return centers;
        }

        /// <summary>
        /// Guid.Empty turns the focus outline off; the change appears on the next redraw, which
        /// this method does not request.
        /// </summary>
        public void SetFocusedSurface(Guid objectId)
        {
            lock (_lock)
            {
                _focusedObjectId = objectId;
            }
        }

        /// <summary>
        /// Sets a colored mesh for a specific object.
        /// </summary>
        public void SetColoredMesh(Guid objectId, Mesh coloredMesh, float[]? values = null)
        {
            if (coloredMesh == null)
                return;

            lock (_lock)
            {
                // Remove old mesh if exists
                if (_coloredMeshes.TryGetValue(objectId, out var oldMesh) && !ReferenceEquals(oldMesh, coloredMesh))
                {
                    oldMesh?.Dispose();
                }

                _coloredMeshes[objectId] = coloredMesh;
                _cachedFaceCenters[objectId] = ComputeFaceCenters(coloredMesh); // Pre-compute face centers
                // Passing null values drops any earlier values, so the object stops being
                // clampable and inspectable instead of keeping stale data.
                if (values != null) _meshValues[objectId] = values;
                else _meshValues.Remove(objectId);

                // Store original colors
                if (coloredMesh.VertexColors.Count > 0)
                {
                    // Copied element by element into a new array, so ApplyClamp's later edits to
                    // the mesh colors leave the snapshot unchanged.
                    var colors = new Color[coloredMesh.VertexColors.Count];
                    for (int i = 0; i < colors.Length; i++)
                    {
                        colors[i] = coloredMesh.VertexColors[i];
                    }
                    _originalColors[objectId] = colors;
                }
                else
                {
                    // A mesh without vertex colors gets no snapshot; ApplyClamp then skips it and
                    // the draw pass uses the fallback material.
                    _originalColors.Remove(objectId);
                }
            }
            // Don't redraw here - conduit will handle it when enabled
        }
        
        /// <summary>
        /// Replaces the whole set, unlike SetColoredMesh, which updates one entry. A null
        /// dictionary clears everything, null mesh entries are skipped, and an id missing from
        /// values gets no values. Meshes being replaced are dropped without Dispose.
        /// </summary>
        public void SetColoredMeshes(Dictionary<Guid, Mesh>? meshes, Dictionary<Guid, float[]>? values = null)
        {
            lock (_lock)
            {
                if (meshes == null)
                {
                    // Clear takes _lock again; Monitor locks are re-entrant on the same thread, so
                    // this does not deadlock.
                    Clear();
                    return;
                }

                // Clear existing meshes
                _coloredMeshes.Clear();
                _meshValues.Clear();
                _originalColors.Clear();

                // Set new meshes
                _cachedFaceCenters.Clear();
                
                foreach (var kvp in meshes)
                {
                    if (kvp.Value != null)
                    {
                        var mesh = kvp.Value;
                        _coloredMeshes[kvp.Key] = mesh;
                        _cachedFaceCenters[kvp.Key] = ComputeFaceCenters(mesh);

                        if (values != null && values.TryGetValue(kvp.Key, out var val))
                        {
                            _meshValues[kvp.Key] = val;
                        }

                        if (mesh.VertexColors.Count > 0)
                        {
                            var colors = new Color[mesh.VertexColors.Count];
                            for (int i = 0; i < colors.Length; i++)
                            {
                                colors[i] = mesh.VertexColors[i];
                            }
                            _originalColors[kvp.Key] = colors;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes a colored mesh for a specific object.
        /// </summary>
        public void RemoveColoredMesh(Guid objectId)
        {
            // Drops all four entries for the id without disposing the mesh; an unknown id does
            // nothing.
            lock (_lock)
            {
                _coloredMeshes.Remove(objectId);
                _meshValues.Remove(objectId);
                _originalColors.Remove(objectId);
                _cachedFaceCenters.Remove(objectId);
            }
        }

        /// <summary>
        /// Clears all colored meshes.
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
        /// Applies a value clamp to all tracked meshes, graying out faces outside the range.
        /// Returns the percentage of faces within the clamp range.
        /// </summary>
        public float ApplyClamp(float clampMin, float clampMax)
        {
            // Both counters count vertex colors, one per vertex. The result is totalVisible /
            // totalFaces × 100; for example, 8 of 10 in range gives 80.
            int totalVisible = 0;
            int totalFaces = 0;

            lock (_lock)
            {
                // With no meshes this returns 100 and skips the redraw.
                if (_coloredMeshes.Count == 0)
                    return 100f;

                foreach (var kvp in _coloredMeshes)
                {
                    var objId = kvp.Key;
                    var mesh = kvp.Value;

                    // Meshes without vertex colors or without a snapshot are left untouched and
                    // add nothing to either count.
                    if (mesh is null || !mesh.IsValid || mesh.VertexColors.Count == 0)
                        continue;

                    if (!_originalColors.TryGetValue(objId, out var origColors))
                        continue;

                    // Without values the original colors are restored and every vertex counts as
                    // in range.
                    if (!_meshValues.TryGetValue(objId, out var values) || values.Length == 0)
                    {
                        // No value data — cannot clamp, show as-is
                        mesh.VertexColors.SetColors(origColors);
                        totalVisible += origColors.Length;
                        totalFaces += origColors.Length;
                        continue;
                    }

                    var newColors = new Color[origColors.Length];

                    for (int i = 0; i < newColors.Length; i++)
                    {
                        // Values array may have per-face values (smaller than vertex count)
                        // For mesh color, each vertex has one value in our model
                        float val = (i < values.Length) ? values[i] : values[values.Length - 1];
                        // Vertex i uses values[i], and when values is shorter the last value
                        // repeats; for example, with 5 vertices and 3 values, vertices 3 and 4 use
                        // values[2]. Both bounds are inclusive, so a value equal to clampMin or
                        // clampMax stays colored.
                        bool inRange = val >= clampMin && val <= clampMax;

                        newColors[i] = inRange ? origColors[i] : GrayOutColor;
                        if (inRange) totalVisible++;
                        totalFaces++;
                    }

                    // Writes into the same mesh the draw pass renders, so the gray stays until the
                    // next clamp or set.
                    mesh.VertexColors.SetColors(newColors);
                }
            }

            // The redraw is requested only after the lock is released.
            Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();

            return totalFaces > 0 ? (float)totalVisible / totalFaces * 100f : 100f;
        }

        /// <summary>
        /// Gets the count of tracked meshes.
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

        /// <summary>
        /// Adds every valid mesh to the view's bounding box so the viewport's bounds include the
        /// overlay geometry.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            lock (_lock)
            {
                foreach (var mesh in _coloredMeshes.Values)
                {
                    if (mesh != null && mesh.IsValid)
                    {
                        e.IncludeBoundingBox(mesh.GetBoundingBox(false));
                    }
                }
            }
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            // The whole pass is timed by ConduitPerformanceLogger; a return inside the lambda only
            // leaves the lambda.
            ConduitPerformanceLogger.Measure("SunStudyConduit", "PostDrawObjects", () =>
            {
            lock (_lock)
            {
                if (_coloredMeshes.Count == 0)
                    return;

                try
                {
                foreach (var kvp in _coloredMeshes)
                {
                    var mesh = kvp.Value;
                    if (mesh == null || !mesh.IsValid)
                        continue;

                    // Cull meshes outside the current viewport to save draw calls
                    var bbox = mesh.GetBoundingBox(false);
                    // A mesh whose bounding box is invalid is never culled and is always drawn.
                    if (bbox.IsValid && !e.Display.Viewport.IsVisible(bbox))
                        continue;

                    try
                    {
                        // Lift along world Z scales with mesh size and has a floor: a diagonal of
                        // 100 gives 0.05, a diagonal of 1 gives 0.0005, raised to 0.001, and an
                        // invalid box uses 0.05.
                        double zOffset = bbox.IsValid ? Math.Max(0.001, bbox.Diagonal.Length * 0.0005) : 0.05;

                        var transform = Transform.Translation(0, 0, zOffset);
                        // Each push must be matched by a pop, either at the end of this try block
                        // or in its catch, or later drawing inherits the offset.
                        e.Display.PushModelTransform(transform);

                        // Draw the mesh with vertex colors (sunlight hours)
                        if (mesh.VertexColors.Count > 0)
                        {
                            // Use DrawMeshFalseColors to display the pre-computed vertex colors
                            e.Display.DrawMeshFalseColors(mesh);
                        }
                        else
                        {
                            // Fallback: draw with material color
                            e.Display.DrawMeshShaded(mesh, _fallbackMaterial);
                        }

                        // Draw mesh wireframe edges for method readability.
                        if (ShowEdges && mesh.Vertices.Count <= EdgeVertexLimit)
                        {
                            // The thickness is truncated to an int, so 1.9 draws as 1.
                            e.Display.DrawMeshWires(mesh, EdgeColor, (int)EdgeThickness);
                        }

                        // Focus wireframe for specific wall if applicable
                        if (kvp.Key == _focusedObjectId && _focusedObjectId != Guid.Empty)
                        {
                            // Drawn only when a non-empty focused id matches this object, as a
                            // white outline 4 pixels wide over the normal edges.
                            e.Display.DrawMeshWires(mesh, FocusBorderColor, 4);
                        }


                        // Inspect cursor dots: only when Heatmap Inspect is on
                        if (Normero.Features.Viewport.Visualization.HeatmapInspectConduit.IsInspectActiveFor("sunlight") &&
                            _meshValues.TryGetValue(kvp.Key, out var meshVals) &&
                            mesh.Faces.Count <= EdgeVertexLimit &&
                            mesh.Faces.Count > 0)
                        {
                            // Dots need the inspect overlay to be active for "sunlight", values
                            // for this object, and between 1 and EdgeVertexLimit faces. Model
                            // units per pixel come from the frustum height divided by the
                            // viewport's pixel height; if either is unavailable it stays 0.
                            double unitsPerPixel = 0.0;
                            if (e.Viewport.Size.Height > 0 && e.Viewport.GetFrustum(out double left, out double right, out double bottom, out double top, out double near, out double far))
                            {
                                double height = Math.Abs(top - bottom);
                                unitsPerPixel = height / e.Viewport.Size.Height;
                            }

                            int dotSize = InspectDotMaxSize;
                            // Dot size is about a fifth of a face's estimated pixel width. For
                            // example, a diagonal of 20 with 100 faces gives 20/√100 = 2 units; at
                            // 0.05 units per pixel that is 2/0.05×0.2 = 8, clamped to
                            // InspectDotMaxSize. At 1 unit per pixel it is 0.4, raised to 1.
                            if (unitsPerPixel > 0.001)
                            {
                                var boundingBox = mesh.GetBoundingBox(false);
                                double modelSize = boundingBox.IsValid ? boundingBox.Diagonal.Length : 10.0;
                                double visibleFraction = modelSize / Math.Max(1.0, Math.Sqrt(mesh.Faces.Count)); // Approx single zone/segment size
                                
                                // Size the dots so they fit within a segment
                                dotSize = (int)Math.Clamp((visibleFraction / unitsPerPixel) * 0.2, 1, InspectDotMaxSize);
                            }

                            // Covers a mesh whose centers were never cached and stores them for
                            // later frames.
                            if (!_cachedFaceCenters.TryGetValue(kvp.Key, out var fc))
                            {
                                fc = ComputeFaceCenters(mesh);
                                _cachedFaceCenters[kvp.Key] = fc; // Cache it
                            }

                            if (fc.Length > 0)
                            {
                                // Dots are drawn in translucent black at every face center, under
                                // the same Z lift as the mesh.
                                e.Display.DrawPoints(
                                    fc,
                                    Rhino.Display.PointStyle.RoundSimple,
                                    dotSize,
                                    Color.FromArgb(160, 0, 0, 0));
                            }
                        }

                        e.Display.PopModelTransform();
                    }
                    catch (Exception ex)
                    {
                        // A failure on one mesh is logged and drawing continues with the next.
                        PanelLogger.LogError($"SunStudyConduit: Error drawing mesh: {ex.Message}");
                        // The pop is retried so the transform stack stays balanced after a failure
                        // mid-draw, and its own failure is swallowed.
                        try { e.Display.PopModelTransform(); } catch { }
                    }
                }
                }
                catch (Exception ex)
                {
                    // Catches anything thrown outside the per-mesh try, so an exception never
                    // leaves the draw callback.
                    PanelLogger.LogError($"SunStudyConduit: Error in PostDrawObjects: {ex.Message}");
                }
            }
            });
        }

        /// <summary>
        /// Gets the sunlight hours for the mesh face containing the given world point (for inspect tooltip).
        /// Returns null if no result within maxPickDistance.
        /// </summary>
        public float? GetSunlightHoursAt(Point3d worldPoint)
        {
            // Returns the value at the closest point on any mesh that has values, searching all
            // meshes and keeping the nearest; null when nothing lies within 1 model unit.
            lock (_lock)
            {
                if (_coloredMeshes.Count == 0)
                    return null;

                // Starting at 1.0 means only hits strictly closer than 1 unit count, matching the
                // search radius given to ClosestMeshPoint.
                double bestDist = 1.0;
                float? result = null;

                foreach (var kvp in _coloredMeshes)
                {
                    var id = kvp.Key;
                    var mesh = kvp.Value;
                    if (mesh is null || !mesh.IsValid || !_meshValues.TryGetValue(id, out var faceValues) || faceValues is null)
                        continue;

                    var meshPoint = mesh.ClosestMeshPoint(worldPoint, 1.0);
                    if (meshPoint is null)
                        continue;

                    double dist = worldPoint.DistanceTo(meshPoint.Point);
                    if (dist >= bestDist)
                        continue;

                    int faceIndex = meshPoint.FaceIndex;
                    if (faceIndex < 0 || faceIndex >= mesh.Faces.Count)
                        continue;

                    var face = mesh.Faces[faceIndex];
                    // Values are indexed by vertex index, so a face whose corners fall outside the
                    // values array is skipped.
                    if (face.A < 0 || face.A >= faceValues.Length ||
                        face.B < 0 || face.B >= faceValues.Length ||
                        face.C < 0 || face.C >= faceValues.Length)
                        continue;

                    float value;
                    if (face.IsQuad && face.D >= 0 && face.D < faceValues.Length)
                    {
                        // Interpolates with the barycentric weights in T; for example, weights
                        // (0.5, 0.5, 0, 0) on corner values 2 and 4 give 3. For a triangle, T[3]
                        // is ignored.
                        value = faceValues[face.A] * (float)meshPoint.T[0] +
                                faceValues[face.B] * (float)meshPoint.T[1] +
                                faceValues[face.C] * (float)meshPoint.T[2] +
                                faceValues[face.D] * (float)meshPoint.T[3];
                    }
                    else
                    {
                        value = faceValues[face.A] * (float)meshPoint.T[0] +
                                faceValues[face.B] * (float)meshPoint.T[1] +
                                faceValues[face.C] * (float)meshPoint.T[2];
                    }

                    bestDist = dist;
                    result = value;
                }

                return result;
            }
        }

        #region IInspectable Implementation
        /// <summary>
        /// Matches the key the draw pass passes to IsInspectActiveFor, so both refer to the same
        /// overlay.
        /// </summary>
        string IInspectable.SystemId => "sunlight";
        string IInspectable.Units => "hrs";
        /// <summary>
        /// Reports active only while the conduit itself is enabled.
        /// </summary>
        bool IInspectable.IsActive => Enabled;
        bool IInspectable.IsDiffMode => DiffMode;

        InspectResult? IInspectable.Inspect(Line ray)
        {
            return GetInspectResultAt(ray);
        }

        /// <summary>
        /// Intersects the ray with every mesh that has values and keeps the hit nearest the ray
        /// start. It reports the face's average value at the face center, not an interpolated value
        /// at the hit point. Returns null when nothing is hit.
        /// </summary>
        private InspectResult? GetInspectResultAt(Line ray)
        {
            lock (_lock)
            {
                if (_coloredMeshes.Count == 0)
                    return null;

                double bestT = double.MaxValue;
                Point3d bestPoint = Point3d.Unset;
                float bestValue = 0;
                bool hit = false;

                foreach (var kvp in _coloredMeshes)
                {
                    var id = kvp.Key;
                    var mesh = kvp.Value;
                    if (mesh == null || !mesh.IsValid || !_meshValues.TryGetValue(id, out var faceValues) || faceValues == null)
                        continue;

                    // The face index output is not used; the face is found again through
                    // ClosestMeshPoint below.
                    var intersections = Rhino.Geometry.Intersect.Intersection.MeshLine(mesh, ray, out var indices);
                    
                    if (intersections != null && indices != null)
                    {
                        var verts = mesh.Vertices;
                        for (int i = 0; i < intersections.Length; i++)
                        {
                            // Distance from the ray start ranks hits across all meshes; a hit no
                            // nearer than the current best is skipped.
                            double t = ray.From.DistanceTo(intersections[i]);
                            if (t >= bestT) continue;

                            // Use ClosestMeshPoint on the intersection to get the face and barycentric coordinates
                            var mp = mesh.ClosestMeshPoint(intersections[i], 0.1);
                            // ClosestMeshPoint with a 0.1 tolerance recovers the face and its
                            // index; if it finds nothing the hit is dropped.
                            if (mp == null) continue;

                            int faceIndex = mp.FaceIndex;
                            if (faceIndex < 0 || faceIndex >= mesh.Faces.Count) continue;

                            var face = mesh.Faces[faceIndex];
                            if (face.A < 0 || face.A >= faceValues.Length ||
                                face.B < 0 || face.B >= faceValues.Length ||
                                face.C < 0 || face.C >= faceValues.Length)
                                continue;

                            float value;
                            if (face.IsQuad && face.D >= 0 && face.D < faceValues.Length)
                            {
                                // Plain average of the corner values; for example, a triangle with
                                // values 2, 4 and 6 gives 4.
                                value = (faceValues[face.A] + faceValues[face.B] + faceValues[face.C] + faceValues[face.D]) * 0.25f;
                            }
                            else
                            {
                                value = (faceValues[face.A] + faceValues[face.B] + faceValues[face.C]) / 3.0f;
                            }

                            // Calculate face center (avg of vertices)
                            var v0 = (Point3d)verts[face.A];
                            var v1 = (Point3d)verts[face.B];
                            var v2 = (Point3d)verts[face.C];
                            
                            // The reported point is snapped to the face center, so nearby hits on
                            // one face return the same point.
                            Point3d faceCenter;
                            if (face.IsQuad && face.D >= 0)
                            {
                                var v3 = (Point3d)verts[face.D];
                                faceCenter = new Point3d((v0.X + v1.X + v2.X + v3.X) * 0.25, (v0.Y + v1.Y + v2.Y + v3.Y) * 0.25, (v0.Z + v1.Z + v2.Z + v3.Z) * 0.25);
                            }
                            else
                            {
                                faceCenter = new Point3d((v0.X + v1.X + v2.X) / 3.0, (v0.Y + v1.Y + v2.Y) / 3.0, (v0.Z + v1.Z + v2.Z) / 3.0);
                            }

                            bestT = t;
                            bestPoint = faceCenter;
                            bestValue = value;
                            hit = true;
                        }
                    }
                }

                // The Unset check also rejects a hit whose center could not be formed.
                if (!hit || bestPoint == Point3d.Unset) return null;
                return new InspectResult(bestValue, bestPoint, false);
            }
        }
        #endregion

        // Keep original public entry for backwards compatibility mapping to unified Inspect
        public float? GetSunlightHoursAt(Line line)
        {
            // Returns the ray inspect value as hours, or null when the ray hits no mesh with
            // values.
            var res = GetInspectResultAt(line);
            return res.HasValue ? (float)res.Value.Value : null;
        }
    }
}
