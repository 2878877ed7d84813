using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;
using Normero.Core.Observability;

namespace Normero.Core.Geometry
{
    /// <summary>
    /// Orchestrates complete mesh creation by combining vertices, faces, colors, and normals.
    /// Produces RhinoCommon Mesh objects ready for viewport rendering.
    /// </summary>
    public class MeshBuilder
    {
        private readonly List<Point3d> _vertices;
        private readonly List<Vector3d> _normals;
        private readonly List<Color> _colors;
        private readonly List<Color> _faceColors;
        private readonly List<MeshFace> _faces;
        private int? _gridU;
        private int? _gridV;
        private readonly Dictionary<(int, int), int> _maskEdgeVertexCache;
        private readonly Dictionary<int, (int SourceA, int SourceB, float T)> _generatedVertexSources;
        private int _generatedSourceVertexCount;

        /// <summary>
        /// Optional edge-to-boundary-T lookup for trimmed surfaces.
        /// Keyed by (min(A,B), max(A,B)) → T parameter on the domain boundary curve.
        /// When set, mask clipping uses these values instead of midpoint interpolation.
        /// </summary>
        private IReadOnlyDictionary<(int A, int B), float>? _edgeBoundaryT;

        private float[]? _lastExpandedValues;
        private List<float>? _lastFaceValues;

        public MeshBuilder()
        {
            _vertices = new List<Point3d>();
            _normals = new List<Vector3d>();
            _colors = new List<Color>();
            _faceColors = new List<Color>();
            _faces = new List<MeshFace>();
            _maskEdgeVertexCache = new Dictionary<(int, int), int>();
            _generatedVertexSources = new Dictionary<int, (int SourceA, int SourceB, float T)>();
            _generatedSourceVertexCount = -1;
            _edgeBoundaryT = null;
        }

        /// <summary>
        /// Attaches a per-edge boundary T lookup for trimmed-surface mask clipping.
        /// Keys are <c>(min(A,B), max(A,B))</c> on the grid indexing; values are T
        /// parameters on the surface's domain boundary curve corresponding to the
        /// edge-midpoint position. When set, mask clipping uses these precomputed T
        /// values instead of the <c>0.5f</c> midpoint approximation, so silhouette
        /// vertices created during clipping land on the true trim curve.
        /// </summary>
        /// <param name="edgeBoundaryT">T lookup, or null to clear.</param>
        public MeshBuilder SetTrimContext(IReadOnlyDictionary<(int A, int B), float>? edgeBoundaryT)
        {
            _edgeBoundaryT = edgeBoundaryT;
            return this;
        }

        /// <summary>
        /// Clears any previously attached trim context, restoring midpoint behaviour.
        /// </summary>
        public MeshBuilder ClearTrimContext()
        {
            _edgeBoundaryT = null;
            return this;
        }

        /// <summary>
        /// Adds a vertex to the mesh.
        /// </summary>
        /// <param name="vertex">3D point in world coordinates</param>
        /// <returns>This builder for method chaining</returns>
        public MeshBuilder AddVertex(Point3d vertex)
        {
            _vertices.Add(vertex);
            return this;
        }

        /// <summary>
        /// Adds multiple vertices to the mesh.
        /// </summary>
        /// <param name="vertices">Collection of 3D points</param>
        /// <returns>This builder for method chaining</returns>
        public MeshBuilder AddVertices(IEnumerable<Point3d> vertices)
        {
            _vertices.AddRange(vertices);
            return this;
        }

        /// <summary>
        /// Adds a vertex normal.
        /// Normals should be accompanied by a corresponding vertex.
        /// </summary>
        /// <param name="normal">Unit vector representing surface normal</param>
        /// <returns>This builder for method chaining</returns>
        public MeshBuilder AddNormal(Vector3d normal)
        {
            _normals.Add(normal);
            return this;
        }

        /// <summary>
        /// Adds multiple vertex normals.
        /// </summary>
        /// <param name="normals">Collection of normal vectors</param>
        /// <returns>This builder for method chaining</returns>
        public MeshBuilder AddNormals(IEnumerable<Vector3d> normals)
        {
            _normals.AddRange(normals);
            return this;
        }

        /// <summary>
        /// Adds a vertex color.
        /// </summary>
        /// <param name="color">Color to apply to vertex</param>
        /// <returns>This builder for method chaining</returns>
        public MeshBuilder AddColor(Color color)
        {
            _colors.Add(color);
            return this;
        }

        /// <summary>
        /// Adds multiple vertex colors.
        /// </summary>
        /// <param name="colors">Collection of colors</param>
        /// <returns>This builder for method chaining</returns>
        public MeshBuilder AddColors(IEnumerable<Color> colors)
        {
            _colors.AddRange(colors);
            return this;
        }

        /// <summary>
        /// Adds a triangular face to the mesh.
        /// </summary>
        /// <param name="i0">First vertex index</param>
        /// <param name="i1">Second vertex index</param>
        /// <param name="i2">Third vertex index</param>
        /// <returns>This builder for method chaining</returns>
        public MeshBuilder AddTriangle(int i0, int i1, int i2)
        {
            _faces.Add(new MeshFace(i0, i1, i2));
            return this;
        }

        /// <summary>
        /// Adds a quadrilateral face to the mesh.
        /// </summary>
        /// <param name="i0">First vertex index</param>
        /// <param name="i1">Second vertex index</param>
        /// <param name="i2">Third vertex index</param>
        /// <param name="i3">Fourth vertex index</param>
        /// <returns>This builder for method chaining</returns>
        public MeshBuilder AddQuad(int i0, int i1, int i2, int i3)
        {
            _faces.Add(new MeshFace(i0, i1, i2, i3));
            return this;
        }
        
        /// <summary>
        /// Adds a single color for the next face being added.
        /// Used with flat shading to color individual faces.
        /// </summary>
        /// <param name="c">Color for the face</param>
        /// <returns>This builder for method chaining</returns>
        public MeshBuilder AddFaceColor(Color c)
        {
            _faceColors.Add(c);
            return this;
        }

        /// <summary>
        /// Sets uniform face color for entire mesh.
        /// </summary>
        /// <param name="c">Color to apply to all faces</param>
        /// <returns>This builder for method chaining</returns>
        public MeshBuilder SetUniformFaceColor(Color c)
        {
            if (_faces.Count == 0)
            {
                throw new InvalidOperationException("Faces must be generated before setting uniform face color.");
            }

            _faceColors.Clear();
            for (int i = 0; i < _faces.Count; i++)
            {
                _faceColors.Add(c);
            }

            return this;
        }

        /// <summary>
        /// Sets grid dimensions for systematic face generation.
        /// </summary>
        /// <param name="uCount">Number of grid lines in U direction</param>
        /// <param name="vCount">Number of grid lines in V direction</param>
        /// <returns>This builder for method chaining</returns>
        public MeshBuilder SetGridDimensions(int uCount, int vCount)
        {
            if (uCount < 2 || vCount < 2)
            {
                throw new ArgumentException("Grid dimensions must be at least 2x2");
            }
            
            _gridU = uCount; // grid column count
            _gridV = vCount; // grid row count
            return this;
        }

        private static void ValidateValidMaskLength(IReadOnlyList<bool>? validMask, int expectedCount)
        {
            if (validMask != null && validMask.Count != expectedCount)
            {
                throw new ArgumentException($"validMask length ({validMask.Count}) must match vertex count ({expectedCount})");
            }
        }

        /// <summary>
        /// Must be called before any edge vertex is created for a new pass. Stale cache entries
        /// would map edges to indices from an earlier vertex list.
        /// </summary>
        private void ResetMaskClippingState(int sourceVertexCount)
        {
            _maskEdgeVertexCache.Clear();
            _generatedVertexSources.Clear();
            _generatedSourceVertexCount = sourceVertexCount;
        }

        /// <summary>
        /// Looks up the boundary-T parameter for a grid edge using the attached
        /// trim context. The edge is canonicalised to
        /// <c>(min(A,B), max(A,B))</c> before lookup. When the context is unset or
        /// the edge has no stored T (e.g. it lies entirely interior), the
        /// <c>0.5f</c> midpoint is returned.
        /// </summary>
        /// <param name="indexA">First grid vertex index.</param>
        /// <param name="indexB">Second grid vertex index.</param>
        private float FindTrimBoundaryT(int indexA, int indexB)
        {
            // Without a trim context, or for an edge with no stored entry, the new vertex sits at
            // the midpoint of the edge.
            if (_edgeBoundaryT == null)
            {
                return 0.5f;
            }

            // Canonical ordering so that the lookup matches keys stored as (min, max).
            var key = indexA < indexB ? (indexA, indexB) : (indexB, indexA);
            if (!_edgeBoundaryT.TryGetValue(key, out var t))
            {
                return 0.5f;
            }

            return t;
        }

        /// <summary>
        /// Returns the vertex index on the edge between two grid vertices, creating it only the
        /// first time. The key is the ordered pair, so (a,b) and (b,a) map to the same vertex.
        /// Normals and colours are extended only while their lists still hold exactly one entry per
        /// existing vertex. This keeps each list paired by index with _vertices once new vertices
        /// are appended.
        /// </summary>
        private int GetOrCreateMaskEdgeVertex(int indexA, int indexB)
        {
            var key = indexA < indexB ? (indexA, indexB) : (indexB, indexA);
            if (_maskEdgeVertexCache.TryGetValue(key, out var generatedIndex))
            {
                return generatedIndex;
            }

            // Read before the new vertex is added. The normal and colour checks below compare
            // against this count, so they only extend lists that were fully in step with the
            // vertices.
            var sourceVertexCount = _vertices.Count;
            var start = _vertices[indexA];
            var end = _vertices[indexB];

            // When a trim context is attached, prefer the stored boundary T over
            // the 0.5f midpoint approximation so silhouette vertices align with
            // the true trim curve.
            var t = FindTrimBoundaryT(indexA, indexB);

            var point = new Point3d(
                start.X + (end.X - start.X) * t,
                start.Y + (end.Y - start.Y) * t,
                start.Z + (end.Z - start.Z) * t);

            var edgeIndex = _vertices.Count;
            _vertices.Add(point);
            _maskEdgeVertexCache[key] = edgeIndex;
            // The source pair and t are recorded so that later value arrays sized to the original
            // grid can be expanded. The new vertex's value is interpolated with the same t used
            // for its position.
            _generatedVertexSources[edgeIndex] = (indexA, indexB, t);

            if (_normals.Count == sourceVertexCount)
            {
                var normal = new Vector3d(
                    _normals[indexA].X + (_normals[indexB].X - _normals[indexA].X) * t,
                    _normals[indexA].Y + (_normals[indexB].Y - _normals[indexA].Y) * t,
                    _normals[indexA].Z + (_normals[indexB].Z - _normals[indexA].Z) * t);

                // Unitize fails on a zero-length result, for example when the two source normals
                // point in opposite directions at t = 0.5. In that case the normal from indexA is
                // used instead.
                if (!normal.Unitize())
                {
                    normal = _normals[indexA];
                }

                _normals.Add(normal);
            }

            // Colors are only derived while they still pair one-to-one with the
            // source vertices; otherwise the color list is left untouched.
            if (_colors.Count == sourceVertexCount)
            {
                _colors.Add(InterpolateColor(_colors[indexA], _colors[indexB], t));
            }
            return edgeIndex;
        }

        private void AddTriangleIfValid(int a, int b, int c)
        {
            // Drops faces with repeated indices, which RhinoCommon would treat as degenerate.
            if (a == b || b == c || a == c)
            {
                return;
            }

            _faces.Add(new MeshFace(a, b, c));
        }

        /// <summary>
        /// Fans from the first index. This assumes the polygon is convex, which holds for the
        /// clipped cell shapes passed in.
        /// </summary>
        private void AddPolygonFan(params int[] polygon)
        {
            if (polygon == null || polygon.Length < 3)
            {
                return;
            }

            for (var index = 1; index < polygon.Length - 1; index++)
            {
                AddTriangleIfValid(polygon[0], polygon[index], polygon[index + 1]);
            }
        }

        /// <summary>
        /// Marching-squares clipping of one grid cell against the per-vertex mask. Corners follow
        /// the cell layout: i0 bottom-left, i1 bottom-right, i2 top-right, i3 top-left. Each
        /// polygon keeps only the valid corners plus one new vertex on every edge whose ends differ
        /// in validity. For example, with only i0 and i1 valid (case 0b0011), the cell becomes the
        /// quad i0, i1, right, left, emitted as a fan of two triangles.
        /// </summary>
        private void EmitMaskedCellTriangles(
            int i0, int i1, int i2, int i3,
            bool v0, bool v1, bool v2, bool v3,
            bool? centreValid = null,
            GridFaceDiagnostics? diagnostics = null)
        {
            // Diagnostics are recorded before the early return so cells without
            // any valid corner are still counted (they never touch _faces).
            // Mask convention: true = VALID. The case bits encode the valid corners.
            var caseIndex = (v0 ? 1 : 0) | (v1 ? 2 : 0) | (v2 ? 4 : 0) | (v3 ? 8 : 0);
            // A cell with no valid corner produces no faces and no edge vertices.
            if (caseIndex == 0)
            {
                if (diagnostics != null) diagnostics.CellsSkippedByAllCornersInvalid++;
                return;
            }

            if (diagnostics != null && caseIndex != 0b1111)
            {
                diagnostics.CellsClipped++;
            }

            if (diagnostics != null && caseIndex == 0b1111)
            {
                diagnostics.CellsFullQuad++;
            }

            // An edge vertex is only created where the two corners differ, so every edge index
            // used by a case below is set and never -1. Neighbouring cells share the edge through
            // the cache, so the mesh stays welded along clipped boundaries.
            var bottom = v0 != v1 ? GetOrCreateMaskEdgeVertex(i0, i1) : -1;
            var right = v1 != v2 ? GetOrCreateMaskEdgeVertex(i1, i2) : -1;
            var top = v2 != v3 ? GetOrCreateMaskEdgeVertex(i2, i3) : -1;
            var left = v3 != v0 ? GetOrCreateMaskEdgeVertex(i3, i0) : -1;

            switch (caseIndex)
            {
                case 0b0001:
                    AddTriangleIfValid(i0, bottom, left);
                    break;
                case 0b0010:
                    AddTriangleIfValid(i1, right, bottom);
                    break;
                case 0b0011:
                    AddPolygonFan(i0, i1, right, left);
                    break;
                case 0b0100:
                    AddTriangleIfValid(i2, top, right);
                    break;
                // In this saddle case the mask alone cannot tell whether the two valid corners are
                // joined through the cell. centreValid decides: true bridges them with one
                // six-sided polygon, while false or null keeps two separate corner triangles.
                case 0b0101:
                    // valid: bottom-left (i0) and top-right (i2)
                    // invalid: top-left (i3) and bottom-right (i1)
                    if (centreValid == true)
                    {
                        // The bridging polygon includes every edge vertex of the cell.
                        AddPolygonFan(i0, bottom, right, i2, top, left);
                    }
                    else
                    {
                        AddTriangleIfValid(i0, bottom, left);
                        AddTriangleIfValid(i2, top, right);
                    }
                    break;
                case 0b0110:
                    AddPolygonFan(i1, i2, top, bottom);
                    break;
                case 0b0111:
                    AddPolygonFan(i0, i1, i2, top, left);
                    break;
                case 0b1000:
                    AddTriangleIfValid(i3, left, top);
                    break;
                case 0b1001:
                    AddPolygonFan(i0, bottom, top, i3);
                    break;
                case 0b1010:
                    // valid: bottom-right (i1) and top-left (i3)
                    // invalid: bottom-left (i0) and top-right (i2)
                    if (centreValid == true)
                    {
                        AddPolygonFan(i1, right, top, i3, left, bottom);
                    }
                    else
                    {
                        AddTriangleIfValid(i1, right, bottom);
                        AddTriangleIfValid(i3, left, top);
                    }
                    break;
                case 0b1011:
                    AddPolygonFan(i0, i1, right, top, i3);
                    break;
                case 0b1100:
                    AddPolygonFan(right, i2, i3, left);
                    break;
                case 0b1101:
                    AddPolygonFan(i0, bottom, right, i2, i3);
                    break;
                case 0b1110:
                    AddPolygonFan(bottom, i1, i2, i3, left);
                    break;
                case 0b1111:
                    _faces.Add(new MeshFace(i0, i1, i2, i3));
                    break;
            }
        }

        /// <summary>
        /// Accepts values sized either to the current vertex list, or to the grid before clipping
        /// added edge vertices. In the second case the result is extended: each generated vertex
        /// gets the value lerped from its two grid sources. For example, sources valued 2 and 6
        /// with t = 0.25 give 3. Any other length throws.
        /// </summary>
        private float[] ExpandValuesForGeneratedVertices(float[] values)
        {
            if (values == null)
            {
                throw new ArgumentNullException(nameof(values));
            }

            if (values.Length == _vertices.Count)
            {
                return values;
            }

            // The count stays -1 after an unmasked face build. Then no generated vertices exist,
            // and only an exact-length array is accepted.
            if (_generatedVertexSources.Count == 0 || _generatedSourceVertexCount < 0)
            {
                throw new ArgumentException($"Values array length ({values.Length}) must match vertex count ({_vertices.Count})");
            }

            // GenerateGridFacesTriangulated may have injected mask-edge vertices
            // after the caller built its value array. Either the expanded vertex
            // count or the source (pre-mask) vertex count is accepted; derived
            // edge vertices are interpolated so values[i] pairs with _vertices[i].
            if (values.Length != _generatedSourceVertexCount)
            {
                throw new ArgumentException(
                    $"Values array length ({values.Length}) must match source vertex count ({_generatedSourceVertexCount}) " +
                    $"or expanded vertex count ({_vertices.Count}).");
            }

            var expanded = new float[_vertices.Count];
            Array.Copy(values, expanded, values.Length);

            foreach (var kvp in _generatedVertexSources)
            {
                var edgeIndex = kvp.Key;
                var sourceA = kvp.Value.SourceA;
                var sourceB = kvp.Value.SourceB;
                var t = kvp.Value.T;

                // Sources are always grid indices below the source count, and those were copied
                // above. So no generated vertex reads another generated slot, and the order of the
                // loop does not matter.
                expanded[edgeIndex] = expanded[sourceA] + (expanded[sourceB] - expanded[sourceA]) * t;
            }

            return expanded;
        }

        /// <summary>
        /// Generates quad faces systematically from grid structure.
        /// Cleans up stale mask-edge-vertex cache state every call so repeated
        /// invocations within a single builder lifecycle don't cross-contaminate
        /// vertex-index maps.
        /// </summary>
        /// <param name="validMask">Optional per-vertex validity (true = valid).
        /// When it marks any vertex invalid, faces are generated by
        /// <see cref="GenerateGridFacesTriangulated"/> with mask clipping.
        /// Passing <c>null</c> applies no filtering.</param>
        public MeshBuilder GenerateGridFaces(IReadOnlyList<bool>? validMask = null)
        {
            if (!_gridU.HasValue || !_gridV.HasValue)
            {
                throw new InvalidOperationException("Grid dimensions must be set with SetGridDimensions() before generating grid faces");
            }

            var gridCountU = _gridU.Value;
            var gridCountV = _gridV.Value;

            if (_vertices.Count != gridCountU * gridCountV)
            {
                throw new InvalidOperationException($"Vertex count ({_vertices.Count}) does not match grid dimensions ({gridCountU} × {gridCountV} = {gridCountU * gridCountV})");
            }

            ValidateValidMaskLength(validMask, _vertices.Count);

            // A mask with any invalid vertex is clipped by the triangulated path.
            if (validMask != null && validMask.Any(v => !v))
            {
                return GenerateGridFacesTriangulated(validMask);
            }

            // Clears clipping state left by an earlier masked build. Otherwise
            // ExpandValuesForGeneratedVertices could accept arrays sized to a grid that no longer
            // matches.
            _maskEdgeVertexCache.Clear();
            _generatedVertexSources.Clear();
            _generatedSourceVertexCount = -1;

            var quadCount = (gridCountU - 1) * (gridCountV - 1);
            if (_faces.Capacity < _faces.Count + quadCount)
            {
                _faces.Capacity = _faces.Count + quadCount;
            }

            for (var v = 0; v < gridCountV - 1; v++)
            {
                for (var u = 0; u < gridCountU - 1; u++)
                {
                    // Row-major indexing with u fastest. For example, with gridCountU = 4, the
                    // cell at u=1, v=2 uses i0=9, i1=10, i2=14, i3=13, in counter-clockwise order
                    // from bottom-left.
                    var i0 = v * gridCountU + u;
                    var i1 = i0 + 1;
                    var i2 = i0 + gridCountU + 1;
                    var i3 = i0 + gridCountU;

                    _faces.Add(new MeshFace(i0, i1, i2, i3));
                }
            }

            return this;
        }

        /// <summary>
        /// Generates all-triangle faces with optional trimmed-domain clipping.
        /// The caller owns final diagonal correction after optional coloring has run.
        /// </summary>
        /// <param name="validMask">
        /// Optional per-vertex validity mask (<c>true</c> = corner contributes geometry).
        /// When <paramref name="cellCentreValid"/> is also supplied, the explicit
        /// per-cell completeness flag determines whether a <c>0b0101</c> /
        /// <c>0b1010</c> cell becomes a single quad or two separate corner triangles.
        /// </param>
        /// <param name="diagnostics">Optional tallies; emission counts are written back when supplied.</param>
        /// <param name="cellCentreValid">
        /// Analytic per-cell completeness. When non-null, entries are
        /// keyed by <c>vGridIndex * (gridU - 1) + uGridIndex</c> and value is
        /// <c>true</c> iff the cell centre lies inside the valid region.
        /// Passing <c>null</c> splits such cells into corner triangles.
        /// </param>
        public MeshBuilder GenerateGridFacesTriangulated(
            IReadOnlyList<bool>? validMask = null,
            IReadOnlyDictionary<int, bool>? cellCentreValid = null,
            GridFaceDiagnostics? diagnostics = null)
        {
            if (!_gridU.HasValue || !_gridV.HasValue)
            {
                throw new InvalidOperationException("Grid dimensions must be set with SetGridDimensions() before generating grid faces");
            }

            var gridCountU = _gridU.Value;
            var gridCountV = _gridV.Value;

            if (_vertices.Count != gridCountU * gridCountV)
            {
                throw new InvalidOperationException($"Vertex count ({_vertices.Count}) does not match grid dimensions ({gridCountU} × {gridCountV} = {gridCountU * gridCountV})");
            }

            var sourceVertexCount = _vertices.Count;

            ValidateValidMaskLength(validMask, sourceVertexCount);
            if (validMask != null)
            {
                ResetMaskClippingState(sourceVertexCount);
            }
            else
            {
                _maskEdgeVertexCache.Clear();
                _generatedVertexSources.Clear();
                _generatedSourceVertexCount = -1;
            }

            // Capacity is only a hint. With a mask, 3 per cell covers fans of up to five vertices.
            // Without a mask, each cell is split into exactly two triangles.
            var triangleCount = validMask != null
                ? 3 * (gridCountU - 1) * (gridCountV - 1)
                : 2 * (gridCountU - 1) * (gridCountV - 1);
            if (_faces.Capacity < _faces.Count + triangleCount)
            {
                _faces.Capacity = _faces.Count + triangleCount;
            }

            var faceEmissionStart = _faces.Count;
            var cellsPerRow = gridCountU - 1;
            for (var v = 0; v < gridCountV - 1; v++)
            {
                for (var u = 0; u < gridCountU - 1; u++)
                {
                    var i0 = v * gridCountU + u;
                    var i1 = i0 + 1;
                    var i2 = i0 + gridCountU + 1;
                    var i3 = i0 + gridCountU;

                    if (validMask != null)
                    {
                        bool? centreValid = null;
                        if (cellCentreValid != null)
                        {
                            // Flat index over cells, not vertices. The row stride is gridCountU -
                            // 1, matching the key format documented for cellCentreValid.
                            var cellFlatIndex = v * cellsPerRow + u;
                            if (cellCentreValid.TryGetValue(cellFlatIndex, out var cv))
                            {
                                centreValid = cv;
                            }
                        }

                        EmitMaskedCellTriangles(
                            i0, i1, i2, i3,
                            validMask[i0], validMask[i1], validMask[i2], validMask[i3],
                            centreValid,
                            diagnostics);
                    }
                    else
                    {
                        // Each cell is split along the i0 to i2 diagonal.
                        AddTriangleIfValid(i0, i1, i2);
                        AddTriangleIfValid(i0, i2, i3);
                    }
                }
            }

            if (diagnostics != null)
            {
                // Counts only faces added by this call, so faces added earlier are excluded.
                diagnostics.FacesEmitted = _faces.Count - faceEmissionStart;
            }

            return this;
        }

        /// <summary>
        /// Sets uniform color for all vertices.
        /// </summary>
        /// <param name="color">Color to apply to all vertices</param>
        /// <returns>This builder for method chaining</returns>
        public MeshBuilder SetUniformColor(Color color)
        {
            _colors.Clear();
            
            for (var i = 0; i < _vertices.Count; i++)
            {
                _colors.Add(color);
            }
            
            return this;
        }

        /// <summary>
        /// Applies gradient colors based on value array.
        /// </summary>
        /// <param name="values">Float array of values in range 0-1</param>
        /// <param name="minColor">Color for minimum value</param>
        /// <param name="maxColor">Color for maximum value</param>
        /// <returns>This builder for method chaining</returns>
        public MeshBuilder ApplyGradient(float[] values, Color minColor, Color maxColor)
        {
            if (values == null)
            {
                throw new ArgumentNullException(nameof(values));
            }

            var expanded = ExpandValuesForGeneratedVertices(values);

            _colors.Clear();
            
            // Starting min at MaxValue and max at MinValue makes the first value set both. An
            // empty array gives a negative range, and all values then map to 0.5.
            var minVal = float.MaxValue;
            var maxVal = float.MinValue;
            
            foreach (var value in expanded)
            {
                if (value < minVal) minVal = value;
                if (value > maxVal) maxVal = value;
            }
            
            var range = maxVal - minVal;
            
            foreach (var value in expanded)
            {
                // When all values are equal, range is 0, and every vertex gets the midpoint colour
                // instead of dividing by zero.
                var normalized = range > 0 ? (value - minVal) / range : 0.5f;
                var color = InterpolateColor(minColor, maxColor, normalized);
                _colors.Add(color);
            }
            
            return this;
        }

        /// <summary>
        /// Applies colors using three-color interpolation based on value array (0-1).
        /// Low values → minColor, mid values → midColor, high values → maxColor.
        /// </summary>
        /// <param name="values">Float array of normalized values in range 0-1</param>
        /// <param name="minColor">Color for minimum ratio (0.0)</param>
        /// <param name="midColor">Color for mid ratio (0.5)</param>
        /// <param name="maxColor">Color for maximum ratio (1.0)</param>
        /// <param name="fixedMin">Optional fixed minimum for normalization (defaults to array min)</param>
        /// <param name="fixedMax">Optional fixed maximum for normalization (defaults to array max)</param>
        /// <returns>This builder for method chaining</returns>
        public MeshBuilder ApplyTriGradient(
            float[] values,
            Color minColor,
            Color midColor,
            Color maxColor,
            float? fixedMin = null,
            float? fixedMax = null)
        {
            if (values == null)
            {
                throw new ArgumentNullException(nameof(values));
            }

            var expanded = ExpandValuesForGeneratedVertices(values);

            _colors.Clear();

            var minVal = fixedMin ?? float.MaxValue;
            var maxVal = fixedMax ?? float.MinValue;

            if (!fixedMin.HasValue || !fixedMax.HasValue)
            {
                foreach (var value in expanded)
                {
                    if (!fixedMin.HasValue && value < minVal)
                    {
                        minVal = value;
                    }
                    if (!fixedMax.HasValue && value > maxVal)
                    {
                        maxVal = value;
                    }
                }
            }

            var range = maxVal - minVal;

            foreach (var value in expanded)
            {
                // Fixed bounds can leave values outside [min, max], so the result is clamped to
                // [0, 1]. For example, with min=0 and max=10, the value 15 maps to 1.
                var normalized = range > 0 ? (value - minVal) / range : 0.5f;
                normalized = Math.Max(0.0f, Math.Min(1.0f, normalized));

                Color color;
                // Splits the gradient into two halves. For example, normalized 0.25 gives t=0.5
                // between min and mid, and 0.75 gives t=0.5 between mid and max.
                if (normalized < 0.5f)
                {
                    // Interpolate between minColor and midColor for values < 0.5
                    var t = normalized * 2.0f;  // Map [0, 0.5) to [0, 1)
                    color = InterpolateColor(minColor, midColor, t);
                }
                else
                {
                    // Interpolate between midColor and maxColor for values >= 0.5
                    var t = (normalized - 0.5f) * 2.0f;  // Map [0.5, 1] to [0, 1]
                    color = InterpolateColor(midColor, maxColor, t);
                }

                _colors.Add(color);
            }

            return this;
        }

        /// <summary>
        /// Computes vertex normals for smooth shading.
        /// Supports weighted averaging of normals from adjacent faces.
        /// </summary>
        /// <returns>This builder for method chaining</returns>
        public MeshBuilder ComputeNormals()
        {
            if (_faces.Count == 0)
            {
                throw new InvalidOperationException("Cannot compute normals without faces. Add faces first.");
            }

            // Create temporary mesh for normal computation
            var tempMesh = new Mesh();
            // Vertices are reduced to float precision here, the same as in Build.
            var vertexCount = _vertices.Count;

            // Pre-allocate exact capacity
            tempMesh.Vertices.Capacity = vertexCount;
            tempMesh.Faces.Capacity = _faces.Count;

            Point3f[] pts = new Point3f[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                var v = _vertices[i];
                pts[i] = new Point3f((float)v.X, (float)v.Y, (float)v.Z);
            }
            tempMesh.Vertices.AddVertices(pts);

            tempMesh.Faces.AddFaces(_faces);

            tempMesh.Normals.ComputeNormals();
            tempMesh.FaceNormals.ComputeFaceNormals();
            tempMesh.Normals.UnitizeNormals();
            
            // Extract computed normals
            _normals.Clear();
            // Only the per-vertex normals are copied back. The face normals computed above are not
            // read in this method.
            foreach (var n in tempMesh.Normals)
            {
                _normals.Add(n);
            }
            
            return this;
        }

        /// <summary>
        /// Builds the complete mesh from all added components.
        /// </summary>
        /// <returns>Valid RhinoCommon Mesh object</returns>
        /// <exception cref="InvalidOperationException">Thrown if mesh invalid</exception>
        public Mesh Build()
        {
            if (_vertices.Count == 0)
            {
                throw new InvalidOperationException("Cannot build mesh without vertices");
            }

            // Any face colours switch the output to the flat-shaded path. Vertex colours and
            // shared vertices are then ignored.
            if (_faceColors.Count > 0)
            {
                return BuildFlatMesh();
            }
            
            var vertexCount = _vertices.Count;
            var faceCount = _faces.Count;

            // Create mesh
            var mesh = new Mesh();

            // Pre-allocate exact capacity
            mesh.Vertices.Capacity = vertexCount;
            mesh.Faces.Capacity = faceCount;
            if (_colors.Count > 0)
            {
                mesh.VertexColors.Capacity = vertexCount;
            }
            if (_normals.Count > 0)
            {
                mesh.Normals.Capacity = vertexCount;
            }

            Point3f[] pts = new Point3f[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                var v = _vertices[i];
                pts[i] = new Point3f((float)v.X, (float)v.Y, (float)v.Z);
            }
            mesh.Vertices.AddVertices(pts);

            mesh.Faces.AddFaces(_faces);

            if (_normals.Count > 0)
            {
                // Validate normal count
                if (_normals.Count != vertexCount)
                {
                    throw new InvalidOperationException(
                        $"Normal count ({_normals.Count}) must match vertex count ({vertexCount})");
                }

                foreach (var normal in _normals)
                {
                    mesh.Normals.Add(normal);
                }
            }
            else if (faceCount > 0)
            {
                // Compute normals if faces exist but normals don't
                mesh.Normals.ComputeNormals();
                mesh.Normals.UnitizeNormals();
            }

            if (_colors.Count > 0)
            {
                if (_colors.Count != vertexCount)
                {
                    throw new InvalidOperationException(
                        $"Color count ({_colors.Count}) must match vertex count ({vertexCount})");
                }
                
                // Append all vertex colors in one call
                mesh.VertexColors.AppendColors(_colors.ToArray());
            }

            // Compact can remove unused vertices. Vertex indices in the returned mesh may then
            // differ from the builder's; the stored per-vertex values follow them.
            CompactLastExpandedValues(vertexCount);
            mesh.Compact();

            if (!mesh.IsValid)
            {
                throw new InvalidOperationException("Generated mesh is not valid");
            }

            return mesh;
        }

        /// <summary>
        /// Returns the per-vertex value array from the most recent ApplyMultiGradient call
        /// or flat-shaded build, or null if none is available.
        /// </summary>
        public float[]? GetLastExpandedValues() => _lastExpandedValues;

        /// <summary>
        /// Builds a mesh with duplicated vertices per face, enabling flat shading per face with its own color.
        /// </summary>
        /// <returns>Mesh with flat shading</returns>
        private Mesh BuildFlatMesh()
        {
            // One colour per face, in the order the faces were added.
            if (_faceColors.Count != _faces.Count)
            {
                throw new InvalidOperationException($"Face color count ({_faceColors.Count}) must match face count ({_faces.Count})");
            }

            int totalVerts = 0;
            foreach (var f in _faces)
            {
                totalVerts += f.IsQuad ? 4 : 3;
            }

            var newVertices = new List<Point3f>(totalVerts);
            var newColors = new List<Color>(totalVerts);
            // Normals are carried over only when there is one per vertex. Otherwise the flat mesh
            // has no normals.
            var newNormals = _normals.Count == _vertices.Count ? new List<Vector3f>(totalVerts) : null;
            var newFaces = new List<MeshFace>(_faces.Count);
            var expandedValues = new List<float>(totalVerts);

            int currentVertexIndex = 0;

            for (int i = 0; i < _faces.Count; i++)
            {
                var face = _faces[i];
                var faceColor = _faceColors[i];
                // Face values come from the last ApplyMultiGradientPerFace call. Missing or
                // out-of-range entries become 0.
                var faceValue = (_lastFaceValues != null && i < _lastFaceValues.Count) ? _lastFaceValues[i] : 0f;

                // Add vertices
                newVertices.Add(ToPoint3f(_vertices[face.A]));
                newVertices.Add(ToPoint3f(_vertices[face.B]));
                newVertices.Add(ToPoint3f(_vertices[face.C]));
                newColors.Add(faceColor);
                newColors.Add(faceColor);
                newColors.Add(faceColor);
                expandedValues.Add(faceValue);
                expandedValues.Add(faceValue);
                expandedValues.Add(faceValue);
                if (newNormals != null)
                {
                    newNormals.Add(ToVector3f(_normals[face.A]));
                    newNormals.Add(ToVector3f(_normals[face.B]));
                    newNormals.Add(ToVector3f(_normals[face.C]));
                }

                if (face.IsQuad)
                {
                    newVertices.Add(ToPoint3f(_vertices[face.D]));
                    newColors.Add(faceColor);
                    expandedValues.Add(faceValue);
                    if (newNormals != null)
                    {
                        newNormals.Add(ToVector3f(_normals[face.D]));
                    }
                    newFaces.Add(new MeshFace(
                        currentVertexIndex, 
                        currentVertexIndex + 1, 
                        currentVertexIndex + 2, 
                        currentVertexIndex + 3));
                    currentVertexIndex += 4;
                }
                else
                {
                    newFaces.Add(new MeshFace(
                        currentVertexIndex, 
                        currentVertexIndex + 1, 
                        currentVertexIndex + 2));
                    currentVertexIndex += 3;
                }
            }
            // One value per output vertex, in the same order as the duplicated vertices.
            _lastExpandedValues = expandedValues.ToArray();

            var mesh = new Mesh();
            
            mesh.Vertices.Capacity = totalVerts;
            mesh.Faces.Capacity = newFaces.Count;
            mesh.VertexColors.Capacity = totalVerts;
            if (newNormals != null)
            {
                mesh.Normals.Capacity = totalVerts;
            }
            
            mesh.Vertices.AddVertices(newVertices);
            mesh.VertexColors.AppendColors(newColors.ToArray());
            
            if (newNormals != null)
            {
                foreach (var n in newNormals)
                {
                    mesh.Normals.Add(n);
                }
            }

            mesh.Faces.AddFaces(newFaces);
            
            mesh.Compact();
            
            return mesh;
        }

        private static Point3f ToPoint3f(Point3d p) => new Point3f((float)p.X, (float)p.Y, (float)p.Z);
        private static Vector3f ToVector3f(Vector3d v) => new Vector3f((float)v.X, (float)v.Y, (float)v.Z);

        /// <summary>
        /// Builds mesh without IsValid check (for downstream optimisations).
        /// </summary>
        /// <returns>Mesh (may be invalid, but technically has same topology)</returns>
        public Mesh BuildUnsafe()
        {
            // If face colours do not match the face count, BuildFlatMesh throws. That is swallowed
            // here, and the shared-vertex build below is used instead.
            if (_faceColors.Count > 0)
            {
                try
                {
                    return BuildFlatMesh();
                }
                catch
                {
                    // Fall back to the shared-vertex build if face counts are inconsistent
                }
            }

            var vertexCount = _vertices.Count;
            var mesh = new Mesh();

            mesh.Vertices.Capacity = vertexCount;
            mesh.Faces.Capacity = _faces.Count;
            if (_colors.Count > 0) mesh.VertexColors.Capacity = vertexCount;
            if (_normals.Count > 0) mesh.Normals.Capacity = vertexCount;

            Point3f[] pts = new Point3f[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                var v = _vertices[i];
                pts[i] = new Point3f((float)v.X, (float)v.Y, (float)v.Z);
            }
            mesh.Vertices.AddVertices(pts);

            mesh.Faces.AddFaces(_faces);

            // Normals or colours whose counts do not match the vertices are silently left out,
            // rather than thrown as Build does.
            if (_normals.Count > 0 && _normals.Count == vertexCount)
            {
                foreach (var normal in _normals)
                {
                    mesh.Normals.Add(normal);
                }
            }
            else if (_faces.Count > 0)
            {
                mesh.Normals.ComputeNormals();
                mesh.Normals.UnitizeNormals();
            }

            if (_colors.Count > 0 && _colors.Count == vertexCount)
            {
                mesh.VertexColors.AppendColors(_colors.ToArray());
            }

            CompactLastExpandedValues(vertexCount);
            mesh.Compact();

            return mesh;
        }

        /// <summary>
        /// Stored per-vertex values keep only the vertices that a face references, matching the
        /// mesh after Compact.
        /// </summary>
        private void CompactLastExpandedValues(int vertexCount)
        {
            if (_lastExpandedValues != null && _lastExpandedValues.Length == vertexCount)
            {
                var used = new bool[vertexCount];
                foreach (var f in _faces)
                {
                    used[f.A] = used[f.B] = used[f.C] = used[f.D] = true;
                }
                _lastExpandedValues = _lastExpandedValues.Where((_, i) => used[i]).ToArray();
            }
        }

        /// <summary>
        /// Applies turbo colormap to mesh colors based on normalized values (0-1).
        /// </summary>
        /// <param name="values">Float array of normalized values in range 0-1</param>
        /// <param name="fixedMin">Optional fixed minimum for normalization</param>
        /// <param name="fixedMax">Optional fixed maximum for normalization</param>
        /// <returns>This builder for method chaining</returns>
        public MeshBuilder ApplyTurboColormap(float[] values, float? fixedMin = null, float? fixedMax = null)
        {
            return ApplyMultiGradient(values, TurboColormapLUT, fixedMin, fixedMax);
        }

        // Uses 7 key color stops interpolated into 256-entry LUT
        private static Color[] GenerateTurboColormapLUT()
        {
            var keyStops = new[]
            {
                Color.FromArgb(48, 18, 59),    // Dark navy (0.0)
                Color.FromArgb(61, 82, 161),   // Blue
                Color.FromArgb(33, 145, 140),  // Teal
                Color.FromArgb(94, 201, 98),   // Green
                Color.FromArgb(253, 231, 37),  // Yellow
                Color.FromArgb(234, 91, 12),   // Orange
                Color.FromArgb(165, 15, 21)    // Dark red (1.0)
            };

            var lut = new Color[256];
            for (var i = 0; i < 256; i++)
            {
                var t = i / 255.0f;  // normalized 0-1
                var stopSize = 1.0f / (keyStops.Length - 1);
                var lowerIdx = (int)(t / stopSize);
                // At t=1 the division gives lowerIdx=6, which has no next stop. Clamping to 5
                // yields frac=1, which is exactly the last colour.
                if (lowerIdx >= keyStops.Length - 1)
                {
                    lowerIdx = keyStops.Length - 2;
                }
                var frac = (t - lowerIdx * stopSize) / stopSize;

                lut[i] = InterpolateColor(keyStops[lowerIdx], keyStops[lowerIdx + 1], frac);
            }
            return lut;
        }

        private static readonly Color[] TurboColormapLUT = GenerateTurboColormapLUT();

/// <summary>
        /// Applies multi-gradient coloring using custom color array.
        /// Uses OKLab interpolation if specified in colorInterpolation.
        /// </summary>
        /// <param name="values">Float array of normalized values in range 0-1</param>
        /// <param name="colors">Color array for gradient (at least 2 colors)</param>
        /// <param name="fixedMin">Optional fixed minimum for normalization</param>
        /// <param name="fixedMax">Optional fixed maximum for normalization</param>
        /// <param name="colorInterpolation">"oklab" for OKLab space, null/other for sRGB</param>
        /// <returns>This builder for method chaining</returns>
        public MeshBuilder ApplyMultiGradient(
            float[] values,
            Color[] colors,
            float? fixedMin = null,
            float? fixedMax = null,
            string? colorInterpolation = null,
            NormalizationMode normMode = NormalizationMode.Linear,
            float normGamma = ValueNormalizer.DefaultGamma,
            float normSymLogThreshold = ValueNormalizer.DefaultSymLogThreshold)
        {
            if (values == null)
            {
                throw new ArgumentNullException(nameof(values));
            }

            var expanded = ExpandValuesForGeneratedVertices(values);
            // Stored so callers can read per-vertex values that match the final vertex order. The
            // per-face values are cleared so a later flat build does not use stale ones.
            _lastExpandedValues = expanded;
            _lastFaceValues = null;

            if (colors == null || colors.Length < 2)
            {
                throw new ArgumentException("At least two colors are required for a gradient");
            }

            _colors.Clear();

            var minVal = fixedMin ?? float.MaxValue;
            var maxVal = fixedMax ?? float.MinValue;

            if (!fixedMin.HasValue || !fixedMax.HasValue)
            {
                foreach (var value in expanded)
                {
                    if (!fixedMin.HasValue && value < minVal)
                    {
                        minVal = value;
                    }
                    if (!fixedMax.HasValue && value > maxVal)
                    {
                        maxVal = value;
                    }
                }
            }

            var range = maxVal - minVal;
            var useOklab = string.Equals(colorInterpolation, "oklab", StringComparison.OrdinalIgnoreCase);

            foreach (var value in expanded)
            {
                var normalized = normMode == NormalizationMode.Linear
                    ? (range > 0 ? Math.Clamp((value - minVal) / range, 0.0f, 1.0f) : 0.5f)
                    : ValueNormalizer.Normalize(value, minVal, maxVal, normMode, normGamma, normSymLogThreshold);

                // Map normalized value to color stops
                var stopIndex = normalized / (1.0f / (colors.Length - 1));
                var lowerIdx = (int)Math.Floor(stopIndex);

                // Clamp to valid range
                if (lowerIdx >= colors.Length - 1)
                {
                    lowerIdx = colors.Length - 2;
                }

                var frac = (normalized - lowerIdx * (1.0f / (colors.Length - 1))) / (1.0f / (colors.Length - 1));
                var color = useOklab
                    ? InterpolateColorOklab(colors[lowerIdx], colors[lowerIdx + 1], frac)
                    : InterpolateColor(colors[lowerIdx], colors[lowerIdx + 1], frac);
                _colors.Add(color);
            }

            return this;
        }

        /// <summary>
        /// Applies multi-gradient coloring per face: each face gets one color from the
        /// average of its corner values, for flat-shaded rendering.
        /// </summary>
        /// <param name="values">Per-vertex values.</param>
        /// <param name="colors">Color array for gradient (at least 2 colors).</param>
        /// <param name="fixedMin">Optional fixed minimum for normalization</param>
        /// <param name="fixedMax">Optional fixed maximum for normalization</param>
        /// <param name="colorInterpolation">"oklab" for OKLab space, null/other for sRGB</param>
        /// <returns>This builder for method chaining</returns>
        public MeshBuilder ApplyMultiGradientPerFace(
            float[] values,
            Color[] colors,
            float? fixedMin = null,
            float? fixedMax = null,
            string? colorInterpolation = null,
            NormalizationMode normMode = NormalizationMode.Linear,
            float normGamma = ValueNormalizer.DefaultGamma,
            float normSymLogThreshold = ValueNormalizer.DefaultSymLogThreshold)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            var expanded = ExpandValuesForGeneratedVertices(values);
            _lastExpandedValues = null;
            // A new list is created before the colour and face checks. A call that then throws
            // still leaves the earlier per-face values discarded.
            _lastFaceValues = new List<float>(_faces.Count);

            if (colors == null || colors.Length < 2) throw new ArgumentException("At least two colors are required for a gradient");
            if (_faces.Count == 0) throw new InvalidOperationException("Faces must be generated before applying per-face coloring");

            _faceColors.Clear();

            var minVal = fixedMin ?? float.MaxValue;
            var maxVal = fixedMax ?? float.MinValue;
            if (!fixedMin.HasValue || !fixedMax.HasValue)
            {
                foreach (var value in expanded)
                {
                    if (!fixedMin.HasValue && value < minVal) minVal = value;
                    if (!fixedMax.HasValue && value > maxVal) maxVal = value;
                }
            }

            var range = maxVal - minVal;

            foreach (var face in _faces)
            {
                // The face value is the plain mean of its corners. For example, corners 1, 2, 3
                // and 6 give 3. It is normalised against the vertex min and max, not the face
                // values.
                float faceAnalyticalValue = 0f;
                var faceVertexCount = face.IsQuad ? 4 : 3;
                faceAnalyticalValue += expanded[face.A];
                faceAnalyticalValue += expanded[face.B];
                faceAnalyticalValue += expanded[face.C];
                if (face.IsQuad) faceAnalyticalValue += expanded[face.D];
                faceAnalyticalValue /= faceVertexCount;
                _lastFaceValues.Add(faceAnalyticalValue);

                var normalized = normMode == NormalizationMode.Linear
                    ? (range > 0 ? Math.Clamp((faceAnalyticalValue - minVal) / range, 0.0f, 1.0f) : 0.5f)
                    : ValueNormalizer.Normalize(faceAnalyticalValue, minVal, maxVal, normMode, normGamma, normSymLogThreshold);

                // Map normalized value to color stops
                // Each stop spans 1.0f / (colors.Length - 1) of the gradient range
                var stopIndex = normalized / (1.0f / (colors.Length - 1));
                var lowerIdx = (int)Math.Floor(stopIndex);

                // Clamp to valid range
                if (lowerIdx >= colors.Length - 1)
                {
                    lowerIdx = colors.Length - 2;
                }

                var frac = (normalized - lowerIdx * (1.0f / (colors.Length - 1))) / (1.0f / (colors.Length - 1));
                var useOklab = string.Equals(colorInterpolation, "oklab", StringComparison.OrdinalIgnoreCase);
                var color = useOklab
                    ? InterpolateColorOklab(colors[lowerIdx], colors[lowerIdx + 1], frac)
                    : InterpolateColor(colors[lowerIdx], colors[lowerIdx + 1], frac);

                _faceColors.Add(color);
            }

            return this;
        }

        /// <summary>
        /// Computes per-vertex colors from raw scalar values with gradient mapping,
        /// optionally in OKLab space. No mesh modification — returns Color[] for a given array.
        /// </summary>
        /// <param name="values">Raw per-vertex scalar values.</param>
        /// <param name="colors">User-supplied color array; at least 2 entries. If null or
        /// shorter than 2, falls back to TurboColormapLUT.</param>
        public static Color[] ComputeColors(
            float[] values,
            Color[]? colors = null,
            float? fixedMin = null,
            float? fixedMax = null,
            string? colorInterpolation = null,
            NormalizationMode normMode = NormalizationMode.Linear,
            float normGamma = ValueNormalizer.DefaultGamma,
            float normSymLogThreshold = ValueNormalizer.DefaultSymLogThreshold)
        {
            // Returns an empty result for null or empty input, instead of throwing as the instance
            // methods do.
            if (values == null || values.Length == 0) return Array.Empty<Color>();

            // With no usable colour array, the 256-entry turbo table is used as a dense set of 256
            // evenly spaced stops.
            var lut = (colors != null && colors.Length >= 2) ? colors : TurboColormapLUT;

            var minVal = fixedMin ?? float.MaxValue;
            var maxVal = fixedMax ?? float.MinValue;

            if (!fixedMin.HasValue || !fixedMax.HasValue)
            {
                foreach (var value in values)
                {
                    if (!fixedMin.HasValue && value < minVal) minVal = value;
                    if (!fixedMax.HasValue && value > maxVal) maxVal = value;
                }
            }

            var range = maxVal - minVal;
            var stopCount = lut.Length;
            var stopSize = 1.0f / (stopCount - 1);
            var useOklab = string.Equals(colorInterpolation, "oklab", StringComparison.OrdinalIgnoreCase);

            var result = new Color[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                var normalized = normMode == NormalizationMode.Linear
                    ? (range > 0 ? Math.Clamp((values[i] - minVal) / range, 0.0f, 1.0f) : 0.5f)
                    : ValueNormalizer.Normalize(values[i], minVal, maxVal, normMode, normGamma, normSymLogThreshold);

                var stopIndex = normalized / stopSize;
                var lowerIdx = (int)Math.Floor(stopIndex);
                if (lowerIdx >= stopCount - 1) lowerIdx = stopCount - 2;
                var frac = (normalized - lowerIdx * stopSize) / stopSize;
                result[i] = useOklab
                    ? InterpolateColorOklab(lut[lowerIdx], lut[lowerIdx + 1], frac)
                    : InterpolateColor(lut[lowerIdx], lut[lowerIdx + 1], frac);
            }

            return result;
        }

        /// <summary>
        /// Linearly interpolates between two colors.
        /// </summary>
        /// <param name="a">First color</param>
        /// <param name="b">Second color</param>
        /// <param name="t">Interpolation factor (0-1)</param>
        /// <returns>Interpolated color</returns>
        private static Color InterpolateColor(Color a, Color b, float t)
        {
            // t is clamped, and each channel is rounded by adding 0.5 before truncating. For
            // example, 0 to 255 at t=0.5 gives 127.5 + 0.5, which becomes 128.
            t = Math.Max(0.0f, Math.Min(1.0f, t));
            var r = (int)(a.R + (b.R - a.R) * t + 0.5f);
            var g = (int)(a.G + (b.G - a.G) * t + 0.5f);
            var bb = (int)(a.B + (b.B - a.B) * t + 0.5f);
            var ea = (int)(a.A + (b.A - a.A) * t + 0.5f);

            return Color.FromArgb(ClampByte(ea), ClampByte(r), ClampByte(g), ClampByte(bb));
        }

        /// <summary>
        /// Linearly interpolates between two colors in OKLab perceptual space.
        /// Converts to linear RGB, then cube-root LMS, interpolates in Lab, converts back.
        /// Produces smoother perceptual gradients, especially for diverging color scales.
        /// </summary>
        private static Color InterpolateColorOklab(Color a, Color b, float t)
        {
            // Convert sRGB [0,255] to linear [0,1]
            static float ToLinear(byte bv) { var v = bv / 255f; return v <= 0.04045f ? v / 12.92f : MathF.Pow((v + 0.055f) / 1.055f, 2.4f); }
            static byte FromLinear(float lv) { var v = lv <= 0.0031308f ? lv * 12.92f : 1.055f * MathF.Pow(lv, 1f / 2.4f) - 0.055f; return (byte)Math.Max(0, Math.Min(255, (int)(v * 255f + 0.5f))); }

            t = Math.Max(0.0f, Math.Min(1.0f, t));
            var ar = ToLinear(a.R);
            var ag = ToLinear(a.G);
            var ab = ToLinear(a.B);
            var br = ToLinear(b.R);
            var bg = ToLinear(b.G);
            var bb = ToLinear(b.B);

            // Linear RGB to LMS, then to OKLab
            var (l1, m1, s1) = RgbToLms(ar, ag, ab);
            var (l1Lab, a1Lab, b1Lab) = LmsToOklab(l1, m1, s1);
            var (l2, m2, s2) = RgbToLms(br, bg, bb);
            var (l2Lab, a2Lab, b2Lab) = LmsToOklab(l2, m2, s2);

            // Interpolate in OKLab
            var lLab = l1Lab + (l2Lab - l1Lab) * t;
            var aLab = a1Lab + (a2Lab - a1Lab) * t;
            var bLab = b1Lab + (b2Lab - b1Lab) * t;

            // OKLab to LMS
            var (l3, m3, s3) = OklabToLms(lLab, aLab, bLab);

            // Inverse LMS to linear RGB, clamp negatives
            var (fr, fg, fb) = LmsToRgb(l3, m3, s3);

            // Convert linear [0,1] back to sRGB bytes
            var r = FromLinear(Math.Max(0f, fr));
            var g = FromLinear(Math.Max(0f, fg));
            var bColor = FromLinear(Math.Max(0f, fb));

            // Alpha is not part of OKLab, so it is blended linearly on its own.
            var alpha = (int)(a.A + (b.A - a.A) * t + 0.5f);
            return Color.FromArgb(ClampByte(alpha), r, g, bColor);
        }

        // RGB → LMS (M1 matrix)
        internal static (float l, float m, float s) RgbToLms(float r, float g, float b)
        {
            return (
                0.4122214708f * r + 0.5363325363f * g + 0.0514459929f * b,
                0.2119034982f * r + 0.6806995451f * g + 0.1073969566f * b,
                0.0883024619f * r + 0.2817188376f * g + 0.6299787005f * b
            );
        }

        // LMS → OKLab (cube root with sign preservation, then M2 matrix)
        internal static (float l, float a, float b) LmsToOklab(float l, float m, float s)
        {
            // Cbrt keeps the sign, so negative LMS input still maps to a real value.
            var lc = MathF.Cbrt(l);
            var mc = MathF.Cbrt(m);
            var sc = MathF.Cbrt(s);
            return (
                 0.2104542553f * lc + 0.7936177850f * mc - 0.0040720468f * sc,
                 1.9779983283f * lc - 2.4285922708f * mc + 0.4505937425f * sc,
                 0.0259037170f * lc + 0.7827717223f * mc - 0.8086754051f * sc
            );
        }

        // OKLab → LMS
        internal static (float l, float m, float s) OklabToLms(float L, float a, float b)
        {
            float lc = L + 0.3963377774f * a + 0.2158037573f * b;
            float mc = L - 0.1055613458f * a - 0.0638541728f * b;
            float sc = L - 0.0894841775f * a - 1.2914855480f * b;
            // Cubing undoes the cube root taken in LmsToOklab.
            return (lc * lc * lc, mc * mc * mc, sc * sc * sc);
        }

        // LMS → Linear RGB
        internal static (float r, float g, float b) LmsToRgb(float l, float m, float s)
        {
            return (
                 4.0767416621f * l - 3.3077115913f * m + 0.2309699292f * s,
                -1.2684380046f * l + 2.6097574011f * m - 0.3413193965f * s,
                -0.0041960863f * l - 0.7034186147f * m + 1.7076147010f * s
            );
        }

        /// <summary>
        /// Applies Gaussian smoothing to 2D scalar field values. Each output value is the
        /// weighted average of its neighbours within 3 sigma, normalised by the weights
        /// that fall inside the grid.
        /// </summary>
        /// <param name="values">Input float array of values (width * height).</param>
        /// <param name="gridU">Grid dimension in U direction.</param>
        /// <param name="gridV">Grid dimension in V direction.</param>
        /// <param name="sigma">Gaussian standard deviation (higher = more blur).</param>
        /// <returns>Smoothed values array.</returns>
        public static float[] GaussianSmoothValues(
            float[] values,
            int gridU,
            int gridV,
            float sigma)
        {
            // Bad input returns the original array unchanged, and null returns an empty array.
            // Callers may therefore get back the same instance rather than a copy.
            if (values == null || values.Length != gridU * gridV || sigma <= 0) return values ?? Array.Empty<float>();

            // Weights beyond 3 sigma are ignored. For example, sigma 1.2 gives a radius of 4, so a
            // window of 9 by 9.
            var kernelRadius = (int)Math.Ceiling(sigma * 3.0);
            // This holds 2·sigma², so the weight below is exp(-d²/(2σ²)).
            var sigmaSq = 2.0f * sigma * sigma;

            var smoothed = new float[values.Length];
            for (int v = 0; v < gridV; v++)
            {
                for (int u = 0; u < gridU; u++)
                {
                    float weightSum = 0;
                    float accum = 0;
                    for (int dv = -kernelRadius; dv <= kernelRadius; dv++)
                    {
                        for (int du = -kernelRadius; du <= kernelRadius; du++)
                        {
                            var uIdx = u + du;
                            var vIdx = v + dv;
                            // Neighbours outside the grid are skipped, and the sum is normalised
                            // by the weights that were used. Edge values are therefore not pulled
                            // toward zero.
                            if (uIdx < 0 || uIdx >= gridU || vIdx < 0 || vIdx >= gridV) continue;
                            var w = MathF.Exp(-(du * du + dv * dv) / sigmaSq);
                            weightSum += w;
                            accum += w * values[vIdx * gridU + uIdx];
                        }
                    }
                    smoothed[v * gridU + u] = weightSum > 0 ? accum / weightSum : values[v * gridU + u];
                }
            }

            return smoothed;
        }

        private static byte ClampByte(int value) => (byte)Math.Max(0, Math.Min(255, value));
    }
}
