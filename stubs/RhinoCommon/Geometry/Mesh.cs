// Part of the stand-in for the Rhino host (RhinoCommon): meshes (vertices, triangle and quad faces, normals, colours) and meshing parameters.
using System.Collections;
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public enum MeshType
    {
        Render = 1,
        Any = 4,
    }

    public struct MeshFace : IEquatable<MeshFace>
    {
        public MeshFace(int a, int b, int c) { A = a; B = b; C = c; D = c; }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }

        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }

        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;
        public bool IsValid() => A >= 0 && B >= 0 && C >= 0 && D >= 0 && A != B && B != C && A != C && (C == D || (D != A && D != B));
        internal bool IsValid(int vertexCount) => IsValid() && A < vertexCount && B < vertexCount && C < vertexCount && D < vertexCount;

        internal MeshFace Flip() => IsTriangle ? new MeshFace(A, C, B) : new MeshFace(A, D, C, B);

        public bool Equals(MeshFace other) => A == other.A && B == other.B && C == other.C && D == other.D;
        public override bool Equals(object? obj) => obj is MeshFace f && Equals(f);
        public override int GetHashCode() => HashCode.Combine(A, B, C, D);
        public override string ToString() => IsTriangle ? $"T({A}, {B}, {C})" : $"Q({A}, {B}, {C}, {D})";
    }

    /// <summary>A point on a mesh face: the face and the weights of its corners.</summary>
    public class MeshPoint
    {
        internal MeshPoint(Mesh mesh, int faceIndex, double[] t, Point3d point)
        {
            Mesh = mesh; FaceIndex = faceIndex; T = t; Point = point;
        }

        internal Mesh Mesh { get; }
        public int FaceIndex { get; }
        public double[] T { get; }
        public Point3d Point { get; }
    }

    public class MeshingParameters
    {
        internal MeshingParameters() { }

        /// <summary>Parameters from a density in [0, 1]: denser meshes keep shorter edges relative to the object.</summary>
        public MeshingParameters(double density)
        {
            Density = Math.Clamp(density, 0, 1);
        }

        internal double Density { get; } = 0.5;

        public static MeshingParameters Default => new MeshingParameters(0.5);
        public static MeshingParameters FastRenderMesh => new MeshingParameters(0.0) { SimplePlanes = true };
        public static MeshingParameters QualityRenderMesh => new MeshingParameters(1.0);
        public static MeshingParameters DefaultAnalysisMesh => new MeshingParameters(0.5);

        public double MaximumEdgeLength { get; set; }
        public double MinimumEdgeLength { get; set; } = 0.0001;
        public double GridAspectRatio { get; set; } = 6.0;
        public double GridAngle { get; set; } = 20.0 * Math.PI / 180.0;
        public bool RefineGrid { get; set; } = true;
        public bool SimplePlanes { get; set; }
    }

    public class Mesh : GeometryBase
    {
        internal readonly List<Point3d> Pts = new List<Point3d>();
        internal readonly List<MeshFace> FaceList = new List<MeshFace>();
        internal readonly List<Vector3f> NormalList = new List<Vector3f>();
        internal readonly List<Vector3f> FaceNormalList = new List<Vector3f>();
        internal readonly List<Color> ColorList = new List<Color>();
        internal readonly List<Point2f> TcList = new List<Point2f>();

        public Mesh()
        {
            Vertices = new MeshVertexList(this);
            Faces = new MeshFaceList(this);
            Normals = new MeshVertexNormalList(this);
            FaceNormals = new MeshFaceNormalList(this);
            VertexColors = new MeshVertexColorList(this);
            TextureCoordinates = new MeshTextureCoordinateList(this);
        }

        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; }
        public MeshVertexNormalList Normals { get; }
        public MeshFaceNormalList FaceNormals { get; }
        public MeshVertexColorList VertexColors { get; }
        internal MeshTextureCoordinateList TextureCoordinates { get; }

        /// <summary>The edges between vertices at distinct positions, each shared edge once.</summary>
        public MeshTopologyEdgeList TopologyEdges => new MeshTopologyEdgeList(this);

        public override ObjectType ObjectType => ObjectType.Mesh;
        /// <summary>A disposed mesh has no native object behind it any more: reading it throws.</summary>
        public override bool IsValid => IsDisposed ? throw new ObjectDisposedException(nameof(Mesh))
            : Pts.Count > 0 && FaceList.Count > 0 && FaceList.All(f => f.IsValid(Pts.Count));

        /// <summary>Closed when every edge is shared by exactly two faces.</summary>
        public bool IsClosed
        {
            get
            {
                if (FaceList.Count == 0) return false;
                var count = EdgeUse();
                return count.Values.All(c => c == 2);
            }
        }

        internal Dictionary<(int, int), int> EdgeUse()
        {
            var count = new Dictionary<(int, int), int>();
            var welded = WeldMap();
            foreach (var f in FaceList)
                foreach (var (a, b) in FaceEdges(f))
                {
                    int wa = welded[a], wb = welded[b];
                    if (wa == wb) continue;
                    var k = wa < wb ? (wa, wb) : (wb, wa);
                    count[k] = count.TryGetValue(k, out var c) ? c + 1 : 1;
                }
            return count;
        }

        /// <summary>Index of the first vertex at the same position, for each vertex.</summary>
        internal int[] WeldMap()
        {
            var map = new int[Pts.Count];
            var seen = new Dictionary<Point3d, int>();
            for (int i = 0; i < Pts.Count; i++)
            {
                if (!seen.TryGetValue(Pts[i], out int j)) { seen[Pts[i]] = i; j = i; }
                map[i] = j;
            }
            return map;
        }

        internal static IEnumerable<(int, int)> FaceEdges(MeshFace f)
        {
            yield return (f.A, f.B);
            yield return (f.B, f.C);
            if (f.IsQuad) { yield return (f.C, f.D); yield return (f.D, f.A); }
            else yield return (f.C, f.A);
        }

        /// <summary>The triangles of a face: one, or two for a quad (ABC and ACD).</summary>
        internal static IEnumerable<(int, int, int)> FaceTriangles(MeshFace f)
        {
            yield return (f.A, f.B, f.C);
            if (f.IsQuad) yield return (f.A, f.C, f.D);
        }

        internal Vector3d FaceNormal(MeshFace f)
        {
            Vector3d n;
            if (f.IsQuad) n = Vector3d.CrossProduct(Pts[f.C] - Pts[f.A], Pts[f.D] - Pts[f.B]);
            else n = Vector3d.CrossProduct(Pts[f.B] - Pts[f.A], Pts[f.C] - Pts[f.A]);
            return n;
        }

        internal double FaceArea(MeshFace f)
        {
            double a = 0;
            foreach (var (i, j, k) in FaceTriangles(f)) a += 0.5 * Vector3d.CrossProduct(Pts[j] - Pts[i], Pts[k] - Pts[i]).Length;
            return a;
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Pts.Count; i++) Pts[i] = xform.Apply(Pts[i]);
            for (int i = 0; i < NormalList.Count; i++)
            {
                var n = xform.Apply((Vector3d)NormalList[i]);
                n.Unitize();
                NormalList[i] = new Vector3f((float)n.X, (float)n.Y, (float)n.Z);
            }
            if (FaceNormalList.Count > 0) FaceNormals.ComputeFaceNormals();
            return true;
        }

        internal override IEnumerable<Point3d> BoxPoints() => Pts;

        protected override GeometryBase DuplicateGeometry() => DuplicateMesh();

        public Mesh DuplicateMesh()
        {
            var m = new Mesh();
            m.Pts.AddRange(Pts); m.FaceList.AddRange(FaceList); m.NormalList.AddRange(NormalList);
            m.FaceNormalList.AddRange(FaceNormalList); m.ColorList.AddRange(ColorList); m.TcList.AddRange(TcList);
            return m;
        }

        public void Append(Mesh other)
        {
            if (other == null) return;
            int off = Pts.Count;
            bool normals = NormalList.Count == Pts.Count && other.NormalList.Count == other.Pts.Count;
            bool colors = ColorList.Count == Pts.Count && other.ColorList.Count == other.Pts.Count && (off > 0 || other.ColorList.Count > 0);
            if (off == 0) { normals = other.NormalList.Count == other.Pts.Count; colors = other.ColorList.Count == other.Pts.Count && other.ColorList.Count > 0; }
            Pts.AddRange(other.Pts);
            foreach (var f in other.FaceList) FaceList.Add(new MeshFace(f.A + off, f.B + off, f.C + off, f.D + off));
            if (normals) NormalList.AddRange(other.NormalList); else NormalList.Clear();
            if (colors) ColorList.AddRange(other.ColorList); else ColorList.Clear();
            FaceNormalList.Clear();
            // This stub always drops the texture coordinates of the combined mesh, whereas
            // RhinoCommon's Append keeps them when both meshes carry them.
            TcList.Clear();
        }

        internal void Append(IEnumerable<Mesh> meshes)
        {
            foreach (var m in meshes) Append(m);
        }

        /// <summary>Drops degenerate faces and vertices no face uses.</summary>
        public bool Compact()
        {
            var faces = FaceList.Where(f => f.IsValid(Pts.Count)).ToList();
            var used = new bool[Pts.Count];
            foreach (var f in faces) { used[f.A] = used[f.B] = used[f.C] = used[f.D] = true; }
            var remap = new int[Pts.Count];
            var pts = new List<Point3d>(); var nrm = new List<Vector3f>(); var col = new List<Color>(); var tc = new List<Point2f>();
            for (int i = 0; i < Pts.Count; i++)
            {
                if (!used[i]) { remap[i] = -1; continue; }
                remap[i] = pts.Count;
                pts.Add(Pts[i]);
                if (NormalList.Count == Pts.Count) nrm.Add(NormalList[i]);
                if (ColorList.Count == Pts.Count) col.Add(ColorList[i]);
                if (TcList.Count == Pts.Count) tc.Add(TcList[i]);
            }
            Pts.Clear(); Pts.AddRange(pts);
            NormalList.Clear(); NormalList.AddRange(nrm);
            ColorList.Clear(); ColorList.AddRange(col);
            TcList.Clear(); TcList.AddRange(tc);
            FaceList.Clear();
            foreach (var f in faces) FaceList.Add(new MeshFace(remap[f.A], remap[f.B], remap[f.C], remap[f.D]));
            FaceNormalList.Clear();
            return true;
        }

        /// <summary>Merges vertices at the same position whose normals differ by at most the angle.</summary>
        public void Weld(double angleToleranceRadians)
        {
            if (NormalList.Count != Pts.Count) Normals.ComputeNormals();
            var groups = new Dictionary<Point3d, List<int>>();
            var remap = new int[Pts.Count];
            double cosTol = Math.Cos(Math.Min(angleToleranceRadians, Math.PI));
            for (int i = 0; i < Pts.Count; i++)
            {
                if (!groups.TryGetValue(Pts[i], out var reps)) groups[Pts[i]] = reps = new List<int>();
                int target = i;
                foreach (int r in reps)
                {
                    if (angleToleranceRadians >= Math.PI || (Vector3d)NormalList[r] * (Vector3d)NormalList[i] >= cosTol) { target = r; break; }
                }
                if (target == i) reps.Add(i);
                remap[i] = target;
            }
            for (int f = 0; f < FaceList.Count; f++)
            {
                var fc = FaceList[f];
                FaceList[f] = new MeshFace(remap[fc.A], remap[fc.B], remap[fc.C], remap[fc.D]);
            }
            Compact();
            NormalList.Clear();
            Normals.ComputeNormals();
        }

        /// <summary>Turns faces so that neighbours agree in orientation; returns the number of faces turned.</summary>
        public int UnifyNormals()
        {
            var weld = WeldMap();
            var edgeFaces = new Dictionary<(int, int), List<int>>();
            for (int fi = 0; fi < FaceList.Count; fi++)
                foreach (var (a, b) in FaceEdges(FaceList[fi]))
                {
                    int wa = weld[a], wb = weld[b];
                    var k = wa < wb ? (wa, wb) : (wb, wa);
                    if (!edgeFaces.TryGetValue(k, out var l)) edgeFaces[k] = l = new List<int>();
                    l.Add(fi);
                }
            var visited = new bool[FaceList.Count];
            int flipped = 0;
            for (int seed = 0; seed < FaceList.Count; seed++)
            {
                if (visited[seed]) continue;
                visited[seed] = true;
                var queue = new Queue<int>();
                queue.Enqueue(seed);
                while (queue.Count > 0)
                {
                    int fi = queue.Dequeue();
                    foreach (var (a, b) in FaceEdges(FaceList[fi]))
                    {
                        int wa = weld[a], wb = weld[b];
                        var k = wa < wb ? (wa, wb) : (wb, wa);
                        foreach (int nb in edgeFaces[k])
                        {
                            if (visited[nb]) continue;
                            visited[nb] = true;
                            // Consistent neighbours run the shared edge the other way.
                            bool same = FaceEdges(FaceList[nb]).Any(e => weld[e.Item1] == wa && weld[e.Item2] == wb);
                            if (same) { FaceList[nb] = FaceList[nb].Flip(); flipped++; }
                            queue.Enqueue(nb);
                        }
                    }
                }
            }
            if (flipped > 0) { NormalList.Clear(); FaceNormalList.Clear(); Normals.ComputeNormals(); }
            return flipped;
        }

        /// <summary>Splits the given faces: each triangle into four, each quad into four quads.</summary>
        public bool Subdivide(IEnumerable<int> faceIndices)
        {
            var set = new HashSet<int>(faceIndices);
            if (set.Count == 0) return false;
            var mids = new Dictionary<(int, int), int>();
            bool colors = ColorList.Count == Pts.Count;
            int Mid(int a, int b)
            {
                var k = a < b ? (a, b) : (b, a);
                if (mids.TryGetValue(k, out int m)) return m;
                m = Pts.Count;
                Pts.Add(Pts[a] + 0.5 * (Pts[b] - Pts[a]));
                if (colors) ColorList.Add(Lerp(ColorList[a], ColorList[b]));
                mids[k] = m;
                return m;
            }
            var faces = new List<MeshFace>();
            for (int i = 0; i < FaceList.Count; i++)
            {
                var f = FaceList[i];
                if (!set.Contains(i)) { faces.Add(f); continue; }
                if (f.IsTriangle)
                {
                    int ab = Mid(f.A, f.B), bc = Mid(f.B, f.C), ca = Mid(f.C, f.A);
                    faces.Add(new MeshFace(f.A, ab, ca)); faces.Add(new MeshFace(ab, f.B, bc));
                    faces.Add(new MeshFace(ca, bc, f.C)); faces.Add(new MeshFace(ab, bc, ca));
                }
                else
                {
                    int ab = Mid(f.A, f.B), bc = Mid(f.B, f.C), cd = Mid(f.C, f.D), da = Mid(f.D, f.A);
                    int c = Pts.Count;
                    Pts.Add(new Point3d((Pts[f.A].X + Pts[f.B].X + Pts[f.C].X + Pts[f.D].X) / 4, (Pts[f.A].Y + Pts[f.B].Y + Pts[f.C].Y + Pts[f.D].Y) / 4, (Pts[f.A].Z + Pts[f.B].Z + Pts[f.C].Z + Pts[f.D].Z) / 4));
                    if (colors) ColorList.Add(Lerp(ColorList[f.A], ColorList[f.C]));
                    faces.Add(new MeshFace(f.A, ab, c, da)); faces.Add(new MeshFace(ab, f.B, bc, c));
                    faces.Add(new MeshFace(c, bc, f.C, cd)); faces.Add(new MeshFace(da, c, cd, f.D));
                }
            }
            FaceList.Clear(); FaceList.AddRange(faces);
            NormalList.Clear(); FaceNormalList.Clear(); TcList.Clear();
            Normals.ComputeNormals();
            return true;
        }

        static Color Lerp(Color a, Color b) => Color.FromArgb((a.A + b.A) / 2, (a.R + b.R) / 2, (a.G + b.G) / 2, (a.B + b.B) / 2);

        /// <summary>Vertex clustering on a grid grown until the face count is at most the wanted count.</summary>
        public bool Reduce(int desiredPolygonCount, bool allowDistortion, int accuracy, bool normalizeSize)
        {
            // This stub ignores allowDistortion, accuracy and normalizeSize and instead merges
            // vertices on a growing grid, whereas RhinoCommon's Reduce uses these arguments to
            // steer how it decimates the mesh.
            if (desiredPolygonCount <= 0 || FaceList.Count <= desiredPolygonCount) return false;
            var box = GetBoundingBox(true);
            double diag = box.Diagonal.Length;
            if (diag <= 0) return false;
            double cell = diag / Math.Sqrt(Math.Max(desiredPolygonCount, 1)) / 4;
            for (int iter = 0; iter < 40; iter++, cell *= 1.25)
            {
                var keyOf = new Dictionary<(long, long, long), int>();
                var remap = new int[Pts.Count];
                var sums = new List<(Point3d sum, int n)>();
                for (int i = 0; i < Pts.Count; i++)
                {
                    var p = Pts[i];
                    var k = ((long)Math.Floor((p.X - box.Min.X) / cell), (long)Math.Floor((p.Y - box.Min.Y) / cell), (long)Math.Floor((p.Z - box.Min.Z) / cell));
                    if (!keyOf.TryGetValue(k, out int idx)) { idx = sums.Count; keyOf[k] = idx; sums.Add((Point3d.Origin, 0)); }
                    var s = sums[idx]; sums[idx] = (s.sum + p, s.n + 1);
                    remap[i] = idx;
                }
                var faces = new List<MeshFace>();
                foreach (var f in FaceList)
                {
                    foreach (var (a, b, c) in FaceTriangles(f))
                    {
                        var t = new MeshFace(remap[a], remap[b], remap[c]);
                        if (t.IsValid()) faces.Add(t);
                    }
                }
                if (faces.Count > desiredPolygonCount && iter < 39) continue;
                var newPts = sums.Select(s => s.sum / s.n).ToList();
                Pts.Clear(); Pts.AddRange(newPts);
                FaceList.Clear(); FaceList.AddRange(faces.Distinct());
                NormalList.Clear(); FaceNormalList.Clear(); ColorList.Clear(); TcList.Clear();
                Compact();
                Normals.ComputeNormals();
                return true;
            }
            return false;
        }

        // ---- closest point ------------------------------------------------------------------

        /// <summary>Closest point of triangle abc to p, with the barycentric weights of a, b, c.</summary>
        internal static Point3d ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c, out double wa, out double wb, out double wc)
        {
            var ab = b - a; var ac = c - a; var ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) { wa = 1; wb = 0; wc = 0; return a; }
            var bp = p - b; double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) { wa = 0; wb = 1; wc = 0; return b; }
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) { double v = d1 / (d1 - d3); wa = 1 - v; wb = v; wc = 0; return a + v * ab; }
            var cp = p - c; double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) { wa = 0; wb = 0; wc = 1; return c; }
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) { double w = d2 / (d2 - d6); wa = 1 - w; wb = 0; wc = w; return a + w * ac; }
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
            {
                double w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
                wa = 0; wb = 1 - w; wc = w; return b + w * (c - b);
            }
            double denom = 1.0 / (va + vb + vc);
            double vv = vb * denom, ww = vc * denom;
            wa = 1 - vv - ww; wb = vv; wc = ww;
            return a + ab * vv + ac * ww;
        }

        public MeshPoint ClosestMeshPoint(Point3d testPoint, double maximumDistance)
        {
            int bestFace = -1; double bd = double.MaxValue; Point3d bestP = Point3d.Unset; double[] bestT = null;
            for (int fi = 0; fi < FaceList.Count; fi++)
            {
                var f = FaceList[fi];
                if (!f.IsValid(Pts.Count)) continue;
                var q = ClosestOnTriangle(testPoint, Pts[f.A], Pts[f.B], Pts[f.C], out double wa, out double wb, out double wc);
                double d = q.DistanceToSquared(testPoint);
                if (d < bd) { bd = d; bestFace = fi; bestP = q; bestT = new[] { wa, wb, wc, 0.0 }; }
                if (f.IsQuad)
                {
                    q = ClosestOnTriangle(testPoint, Pts[f.A], Pts[f.C], Pts[f.D], out wa, out wc, out double wd);
                    d = q.DistanceToSquared(testPoint);
                    if (d < bd) { bd = d; bestFace = fi; bestP = q; bestT = new[] { wa, 0.0, wc, wd }; }
                }
            }
            if (bestFace < 0) return null;
            if (maximumDistance > 0 && Math.Sqrt(bd) > maximumDistance) return null;
            return new MeshPoint(this, bestFace, bestT, bestP);
        }

        public Point3d ClosestPoint(Point3d testPoint)
        {
            var mp = ClosestMeshPoint(testPoint, 0);
            return mp == null ? Point3d.Unset : mp.Point;
        }

        // ---- creation -----------------------------------------------------------------------

        /// <summary>One mesh per face of the brep.</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            if (brep == null) return null;
            var r = new List<Mesh>();
            foreach (var face in brep.Faces)
            {
                var m = face.MeshFace(meshingParameters ?? MeshingParameters.Default);
                if (m != null && m.FaceList.Count > 0) r.Add(m);
            }
            return r.Count == 0 ? null : r.ToArray();
        }

        public static Mesh CreateFromSurface(Surface surface, MeshingParameters meshingParameters)
        {
            if (surface == null) return null;
            var m = surface.MeshSurface(meshingParameters ?? MeshingParameters.Default);
            return m != null && m.FaceList.Count > 0 ? m : null;
        }

        /// <summary>A welded mesh from triangles, refined so no edge is longer than the parameters' maximum edge length.</summary>
        internal static Mesh FromTriangles(List<Point3d[]> tris, MeshingParameters? mp)
        {
            var m = new Mesh();
            var index = new Dictionary<Point3d, int>();
            int Vid(Point3d p)
            {
                if (!index.TryGetValue(p, out int i)) { i = m.Pts.Count; m.Pts.Add(p); index[p] = i; }
                return i;
            }
            double maxLen = mp?.MaximumEdgeLength ?? 0;
            foreach (var t in tris)
            {
                double longest = Math.Max(t[0].DistanceTo(t[1]), Math.Max(t[1].DistanceTo(t[2]), t[2].DistanceTo(t[0])));
                int n = maxLen > 0 ? Math.Clamp((int)Math.Ceiling(longest / maxLen), 1, 64) : 1;
                // Barycentric grid of n*n triangles.
                Point3d At(int i, int j) => t[0] + (double)i / n * (t[1] - t[0]) + (double)j / n * (t[2] - t[0]);
                for (int j = 0; j < n; j++)
                    for (int i = 0; i + j < n; i++)
                    {
                        m.FaceList.Add(new MeshFace(Vid(At(i, j)), Vid(At(i + 1, j)), Vid(At(i, j + 1))));
                        if (i + j + 1 < n) m.FaceList.Add(new MeshFace(Vid(At(i + 1, j)), Vid(At(i + 1, j + 1)), Vid(At(i, j + 1))));
                    }
            }
            m.Normals.ComputeNormals();
            return m;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList : IEnumerable<Point3f>
    {
        readonly Mesh _m;
        internal MeshVertexList(Mesh m) { _m = m; }

        public int Count => _m.Pts.Count;
        public int Capacity { get => _m.Pts.Capacity; set { if (value >= _m.Pts.Count) _m.Pts.Capacity = value; } }

        public Point3f this[int index]
        {
            get { var p = _m.Pts[index]; return new Point3f((float)p.X, (float)p.Y, (float)p.Z); }
            set => _m.Pts[index] = value;
        }

        public int Add(float x, float y, float z) => Add(new Point3d(x, y, z));
        public int Add(Point3d vertex) { _m.Pts.Add(vertex); return _m.Pts.Count - 1; }
        public void AddVertices(IEnumerable<Point3f> vertices) { foreach (var v in vertices) _m.Pts.Add(v); }
        public Point3d[] ToPoint3dArray() => _m.Pts.ToArray();

        public IEnumerator<Point3f> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        readonly Mesh _m;
        internal MeshFaceList(Mesh m) { _m = m; }

        public int Count => _m.FaceList.Count;
        public int Capacity { get => _m.FaceList.Capacity; set { if (value >= _m.FaceList.Count) _m.FaceList.Capacity = value; } }
        public int TriangleCount => _m.FaceList.Count(f => f.IsTriangle);

        public MeshFace this[int index]
        {
            get => _m.FaceList[index];
            set => _m.FaceList[index] = value;
        }

        public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(new MeshFace(vertex1, vertex2, vertex3));
        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) => AddFace(new MeshFace(vertex1, vertex2, vertex3, vertex4));
        internal int AddFace(MeshFace face) { _m.FaceList.Add(face); return _m.FaceList.Count - 1; }
        public int[] AddFaces(IEnumerable<MeshFace> faces)
        {
            var r = new List<int>();
            foreach (var f in faces) r.Add(AddFace(f));
            return r.ToArray();
        }

        /// <summary>Splits every quad along its shorter diagonal.</summary>
        public bool ConvertQuadsToTriangles()
        {
            bool any = false;
            var faces = new List<MeshFace>(_m.FaceList.Count);
            foreach (var f in _m.FaceList)
            {
                if (f.IsTriangle) { faces.Add(f); continue; }
                any = true;
                var p = _m.Pts;
                if (p[f.A].DistanceToSquared(p[f.C]) <= p[f.B].DistanceToSquared(p[f.D]))
                { faces.Add(new MeshFace(f.A, f.B, f.C)); faces.Add(new MeshFace(f.A, f.C, f.D)); }
                else
                { faces.Add(new MeshFace(f.A, f.B, f.D)); faces.Add(new MeshFace(f.B, f.C, f.D)); }
            }
            if (any) { _m.FaceList.Clear(); _m.FaceList.AddRange(faces); _m.FaceNormalList.Clear(); }
            return any;
        }

        public IEnumerator<MeshFace> GetEnumerator() => _m.FaceList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexNormalList : IEnumerable<Vector3f>
    {
        readonly Mesh _m;
        internal MeshVertexNormalList(Mesh m) { _m = m; }

        public int Count => _m.NormalList.Count;
        public int Capacity { get => _m.NormalList.Capacity; set { if (value >= _m.NormalList.Count) _m.NormalList.Capacity = value; } }
        public Vector3f this[int index] { get => _m.NormalList[index]; set => _m.NormalList[index] = value; }
        public int Add(Vector3f normal) { _m.NormalList.Add(normal); return _m.NormalList.Count - 1; }
        public int Add(Vector3d normal) => Add(new Vector3f((float)normal.X, (float)normal.Y, (float)normal.Z));

        /// <summary>Each vertex normal is the area-weighted mean of the normals of the faces around it.</summary>
        public bool ComputeNormals()
        {
            var sum = new Vector3d[_m.Pts.Count];
            foreach (var f in _m.FaceList)
            {
                if (!f.IsValid(_m.Pts.Count)) continue;
                var n = _m.FaceNormal(f);
                sum[f.A] += n; sum[f.B] += n; sum[f.C] += n;
                if (f.IsQuad) sum[f.D] += n;
            }
            _m.NormalList.Clear();
            foreach (var s in sum)
            {
                var n = s;
                if (!n.Unitize()) n = Vector3d.ZAxis;
                _m.NormalList.Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z));
            }
            return _m.Pts.Count > 0;
        }

        public bool UnitizeNormals()
        {
            for (int i = 0; i < _m.NormalList.Count; i++)
            {
                var n = _m.NormalList[i];
                n.Unitize();
                _m.NormalList[i] = n;
            }
            return true;
        }

        public IEnumerator<Vector3f> GetEnumerator() => _m.NormalList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceNormalList : IEnumerable<Vector3f>
    {
        readonly Mesh _m;
        internal MeshFaceNormalList(Mesh m) { _m = m; }

        public int Count => _m.FaceNormalList.Count;
        public Vector3f this[int index] { get => _m.FaceNormalList[index]; set => _m.FaceNormalList[index] = value; }

        public bool ComputeFaceNormals()
        {
            _m.FaceNormalList.Clear();
            foreach (var f in _m.FaceList)
            {
                var n = f.IsValid(_m.Pts.Count) ? _m.FaceNormal(f) : Vector3d.Zero;
                n.Unitize();
                _m.FaceNormalList.Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z));
            }
            return true;
        }

        public IEnumerator<Vector3f> GetEnumerator() => _m.FaceNormalList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexColorList : IEnumerable<Color>
    {
        readonly Mesh _m;
        internal MeshVertexColorList(Mesh m) { _m = m; }

        public int Count => _m.ColorList.Count;
        public int Capacity { get => _m.ColorList.Capacity; set { if (value >= _m.ColorList.Count) _m.ColorList.Capacity = value; } }
        public Color this[int index] { get => _m.ColorList[index]; set => _m.ColorList[index] = value; }

        public int Add(Color color) { _m.ColorList.Add(color); return _m.ColorList.Count - 1; }
        public bool AppendColors(Color[] colors) { if (colors == null) return false; _m.ColorList.AddRange(colors); return true; }
        public bool SetColors(Color[] colors)
        {
            if (colors == null) return false;
            _m.ColorList.Clear(); _m.ColorList.AddRange(colors);
            return true;
        }
        public bool SetColor(int index, Color color)
        {
            if (index < 0 || index >= _m.ColorList.Count) return false;
            _m.ColorList[index] = color;
            return true;
        }

        /// <summary>One colour on every vertex.</summary>
        public bool CreateMonotoneMesh(Color baseColor)
        {
            _m.ColorList.Clear();
            for (int i = 0; i < _m.Pts.Count; i++) _m.ColorList.Add(baseColor);
            return true;
        }

        public void Clear() => _m.ColorList.Clear();

        public IEnumerator<Color> GetEnumerator() => _m.ColorList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshTopologyEdgeList
    {
        readonly Mesh _m;
        readonly List<(int a, int b)> _edges = new List<(int, int)>();
        readonly Dictionary<(int, int), List<int>> _faces = new Dictionary<(int, int), List<int>>();

        internal MeshTopologyEdgeList(Mesh m)
        {
            _m = m;
            var weld = m.WeldMap();
            for (int fi = 0; fi < m.FaceList.Count; fi++)
            {
                var f = m.FaceList[fi];
                if (!f.IsValid(m.Pts.Count)) continue;
                foreach (var (a, b) in Mesh.FaceEdges(f))
                {
                    int wa = weld[a], wb = weld[b];
                    if (wa == wb) continue;
                    var k = wa < wb ? (wa, wb) : (wb, wa);
                    if (!_faces.TryGetValue(k, out var list)) { _faces[k] = list = new List<int>(); _edges.Add(k); }
                    list.Add(fi);
                }
            }
        }

        public int Count => _edges.Count;
        public Line EdgeLine(int topologyEdgeIndex) { var e = _edges[topologyEdgeIndex]; return new Line(_m.Pts[e.a], _m.Pts[e.b]); }
    }

    internal class MeshTextureCoordinateList : IEnumerable<Point2f>
    {
        readonly Mesh _m;
        internal MeshTextureCoordinateList(Mesh m) { _m = m; }

        public IEnumerator<Point2f> GetEnumerator() => _m.TcList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
