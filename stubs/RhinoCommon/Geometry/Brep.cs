// Part of the stand-in for the Rhino host (RhinoCommon): surfaces, extrusions and breps, kept as sets of faces bounded by polygon loops.
using System.Collections;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Polygonize;
using Rhino.DocObjects;
using Rhino.Geometry.Collections;
using NtsGeometry = NetTopologySuite.Geometries.Geometry;

namespace Rhino.Geometry
{
    /// <summary>
    /// Only Outer and Inner exist here; RhinoCommon's BrepLoopType also has Unknown (0) and further
    /// kinds such as Slit.
    /// </summary>
    public enum BrepLoopType
    {
        Outer = 1,
        Inner = 2,
    }

    public enum PointFaceRelation
    {
        Exterior = 0,
        Interior = 1,
        Boundary = 2,
    }

    /// <summary>A parametric surface: a point for each (u, v) of its domain.</summary>
    public abstract class Surface : GeometryBase
    {
        public override ObjectType ObjectType => ObjectType.Surface;

        public abstract Interval Domain(int direction);
        public abstract Point3d PointAt(double u, double v);

        /// <summary>Unit normal from the partial derivatives (central differences).</summary>
        public virtual Vector3d NormalAt(double u, double v)
        {
            // RhinoCommon evaluates the normal from the surface itself; here it is estimated from
            // points a small step (a ten-thousandth of each domain length) either side of (u, v),
            // clamped to the domain, so at a domain edge the difference is one-sided.
            var du = Domain(0); var dv = Domain(1);
            double hu = Math.Max(Math.Abs(du.Length), 1e-9) * 1e-4, hv = Math.Max(Math.Abs(dv.Length), 1e-9) * 1e-4;
            double u0 = Math.Max(du.Min, u - hu), u1 = Math.Min(du.Max, u + hu);
            double v0 = Math.Max(dv.Min, v - hv), v1 = Math.Min(dv.Max, v + hv);
            var su = PointAt(u1, v) - PointAt(u0, v);
            var sv = PointAt(u, v1) - PointAt(u, v0);
            var n = Vector3d.CrossProduct(su, sv);
            n.Unitize();
            return n;
        }

        /// <summary>
        /// The curve of constant parameter, as RhinoCommon documents it: direction 0 runs along u at
        /// v = constant (its point at t is srf(t, c)), direction 1 along v at u = constant (srf(c, t)).
        /// </summary>
        public virtual Curve IsoCurve(int direction, double constantParameter)
        {
            // RhinoCommon returns the exact isocurve; here the curve only passes through the
            // points at IsoParameters (the two domain ends by default), as a polyline where
            // IsoIsStraight holds, so a curved direction can come out as a single straight
            // segment.
            var along = direction;
            var prm = IsoParameters(along);
            var pts = prm.Select(t => along == 0 ? PointAt(t, constantParameter) : PointAt(constantParameter, t)).ToList();
            if (pts.Count < 2) return null;
            var c = IsoIsStraight(along) ? (Curve)new PolylineCurve(pts) : new NurbsCurve(pts, true);
            c.P = prm;
            return c;
        }

        /// <summary>Parameters at which the surface is sampled along a direction.</summary>
        internal virtual List<double> IsoParameters(int direction)
        {
            var d = Domain(direction);
            return Enumerable.Range(0, 2).Select(i => d.ParameterAt(i)).ToList();
        }

        internal virtual bool IsoIsStraight(int direction) => true;

        public bool IsPlanar() => IsPlanar(RhinoMath.ZeroTolerance);
        internal bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);

        internal virtual bool TryGetPlane(out Plane plane, double tolerance)
        {
            // Public in RhinoCommon, internal here; planarity is judged only at the sampled grid
            // points, not over the whole surface.
            var pts = SamplePoints(8).ToList();
            plane = Plane.Unset;
            if (Plane.FitPlaneToPoints(pts, out var fit) == PlaneFitResult.Failure) return false;
            double tol = Math.Max(tolerance, 1e-9);
            if (pts.Any(p => Math.Abs(fit.DistanceTo(p)) > tol)) return false;
            var n = NormalAt(Domain(0).Mid, Domain(1).Mid);
            if (n * fit.ZAxis < 0) fit.Flip();
            plane = fit;
            return true;
        }

        internal IEnumerable<Point3d> SamplePoints(int n)
        {
            var du = Domain(0); var dv = Domain(1);
            var us = IsoParameters(0).Concat(Enumerable.Range(0, n + 1).Select(i => du.ParameterAt((double)i / n))).Distinct().ToList();
            var vs = IsoParameters(1).Concat(Enumerable.Range(0, n + 1).Select(i => dv.ParameterAt((double)i / n))).Distinct().ToList();
            foreach (var u in us) foreach (var v in vs) yield return PointAt(u, v);
        }

        /// <summary>Parameters of the closest point, from a sampled start refined on the nearest mesh triangle.</summary>
        public bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            // RhinoCommon finds the exact closest point and returns false on failure; here (u, v)
            // is interpolated from the nearest triangle of a sampled grid, so it is approximate on
            // curved surfaces and the method always returns true.
            var du = Domain(0); var dv = Domain(1);
            var us = SampleParams(0); var vs = SampleParams(1);
            double bd = double.MaxValue; u = du.Mid; v = dv.Mid;
            for (int i = 0; i < us.Count - 1; i++)
                for (int j = 0; j < vs.Count - 1; j++)
                {
                    var a = PointAt(us[i], vs[j]); var b = PointAt(us[i + 1], vs[j]);
                    var c = PointAt(us[i + 1], vs[j + 1]); var d = PointAt(us[i], vs[j + 1]);
                    var q = Mesh.ClosestOnTriangle(testPoint, a, b, c, out double wa, out double wb, out double wc);
                    double dd = q.DistanceToSquared(testPoint);
                    if (dd < bd) { bd = dd; u = wa * us[i] + wb * us[i + 1] + wc * us[i + 1]; v = wa * vs[j] + wb * vs[j] + wc * vs[j + 1]; }
                    q = Mesh.ClosestOnTriangle(testPoint, a, c, d, out wa, out wc, out double wd);
                    dd = q.DistanceToSquared(testPoint);
                    if (dd < bd) { bd = dd; u = wa * us[i] + wc * us[i + 1] + wd * us[i]; v = wa * vs[j] + wc * vs[j + 1] + wd * vs[j + 1]; }
                }
            return true;
        }

        List<double> SampleParams(int dir)
        {
            var d = Domain(dir);
            var p = IsoParameters(dir);
            if (p.Count >= 2 && IsoIsStraight(dir)) return p;
            return Enumerable.Range(0, 33).Select(i => d.ParameterAt(i / 32.0)).ToList();
        }

        /// <summary>A mesh of the untrimmed surface.</summary>
        internal virtual Mesh MeshSurface(MeshingParameters mp)
        {
            var us = GridParams(0, mp); var vs = GridParams(1, mp);
            var m = new Mesh();
            foreach (var v in vs) foreach (var u in us) m.Pts.Add(PointAt(u, v));
            int nu = us.Count;
            for (int j = 0; j < vs.Count - 1; j++)
                for (int i = 0; i < nu - 1; i++)
                {
                    int a = j * nu + i;
                    var f = new MeshFace(a, a + 1, a + nu + 1, a + nu);
                    if (m.FaceArea(f) > 0) m.FaceList.Add(f);
                }
            m.Compact();
            m.Normals.ComputeNormals();
            return m;
        }

        List<double> GridParams(int dir, MeshingParameters mp)
        {
            var d = Domain(dir);
            var baseP = IsoParameters(dir);
            if (baseP.Count < 2 || !IsoIsStraight(dir)) baseP = Enumerable.Range(0, 17).Select(i => d.ParameterAt(i / 16.0)).ToList();
            double maxLen = mp?.MaximumEdgeLength ?? 0;
            if (maxLen <= 0) return baseP;
            var other = Domain(1 - dir);
            var r = new List<double> { baseP[0] };
            for (int k = 0; k < baseP.Count - 1; k++)
            {
                double len = 0;
                foreach (var c in new[] { other.T0, other.Mid, other.T1 })
                {
                    var a = dir == 0 ? PointAt(baseP[k], c) : PointAt(c, baseP[k]);
                    var b = dir == 0 ? PointAt(baseP[k + 1], c) : PointAt(c, baseP[k + 1]);
                    len = Math.Max(len, a.DistanceTo(b));
                }
                int n = Math.Clamp((int)Math.Ceiling(len / maxLen), 1, 256);
                for (int s = 1; s <= n; s++) r.Add(baseP[k] + (baseP[k + 1] - baseP[k]) * s / n);
            }
            return r;
        }

        internal override IEnumerable<Point3d> BoxPoints() => SamplePoints(4);

        /// <summary>A one-face brep of the whole surface.</summary>
        public virtual Brep ToBrep()
        {
            var b = new Brep();
            b.AddFace(BrepFace.Untrimmed(b, (Surface)Duplicate()));
            return b;
        }

        /// <summary>The surface swept by a curve moved along a vector.</summary>
        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
        {
            if (profile == null || profile.V.Count < 2 || direction.IsTiny(1e-12)) return null;
            return new ExtrudedSurface(profile.DuplicateCurve(), direction);
        }
    }

    /// <summary>A rectangle of a plane.</summary>
    internal class PlaneSurface : Surface
    {
        Plane _plane;
        Interval _x, _y;

        internal PlaneSurface(Plane plane, Interval xExtents, Interval yExtents) { _plane = plane; _x = xExtents; _y = yExtents; }
        public override Interval Domain(int direction) => direction == 0 ? _x : _y;
        public override Point3d PointAt(double u, double v) => _plane.PointAt(u, v);
        public override Vector3d NormalAt(double u, double v) => _plane.ZAxis;
        internal override bool TryGetPlane(out Plane plane, double tolerance) { plane = _plane; plane.Origin = PointAt(_x.Mid, _y.Mid); return true; }
        public override bool Transform(Transform xform)
        {
            // The rectangle keeps its parameters; the plane moves with the transform.
            var o = xform.Apply(_plane.Origin);
            var px = xform.Apply(_plane.PointAt(1, 0)); var py = xform.Apply(_plane.PointAt(0, 1));
            double sx = px.DistanceTo(o), sy = py.DistanceTo(o);
            _plane = new Plane(o, px - o, py - o);
            _x = new Interval(_x.T0 * sx, _x.T1 * sx); _y = new Interval(_y.T0 * sy, _y.T1 * sy);
            return true;
        }
        protected override GeometryBase DuplicateGeometry() => new PlaneSurface(_plane, _x, _y);
    }

    /// <summary>A curve swept along a vector: u is the curve parameter, v runs from 0 to the vector's length.</summary>
    internal class ExtrudedSurface : Surface
    {
        internal Curve Profile;
        internal Vector3d Direction;

        internal ExtrudedSurface(Curve profile, Vector3d direction) { Profile = profile; Direction = direction; }

        public override Interval Domain(int direction) => direction == 0 ? Profile.Domain : new Interval(0, Direction.Length);
        public override Point3d PointAt(double u, double v) => Profile.PointAt(u) + (v / Direction.Length) * Direction;
        public override Vector3d NormalAt(double u, double v)
        {
            var n = Vector3d.CrossProduct(Profile.TangentAt(u), Direction);
            n.Unitize();
            return n;
        }
        internal override List<double> IsoParameters(int direction) => direction == 0 ? new List<double>(Profile.P) : new List<double> { 0, Direction.Length };
        internal override bool IsoIsStraight(int direction) => direction == 1 || Profile.IsPolylineShaped;
        public override bool Transform(Transform xform)
        {
            Profile.Transform(xform);
            Direction = xform.Apply(Direction);
            return true;
        }
        protected override GeometryBase DuplicateGeometry() => new ExtrudedSurface(Profile.DuplicateCurve(), Direction);
    }

    /// <summary>A planar profile extruded along its plane's normal, optionally capped.</summary>
    public class Extrusion : Surface
    {
        Curve _profile;
        Vector3d _path;
        bool _cap;

        Extrusion(Curve profile, Vector3d path, bool cap) { _profile = profile; _path = path; _cap = cap; }

        public override ObjectType ObjectType => ObjectType.Extrusion;

        /// <summary>Extrudes a planar curve by a height along its plane normal (a negative height goes the other way).</summary>
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (planarCurve == null || height == 0 || !planarCurve.TryGetPlane(out var plane, 1e-6)) return null;
            return new Extrusion(planarCurve.DuplicateCurve(), plane.ZAxis * height, cap && planarCurve.IsClosed);
        }

        public bool IsSolid => _cap && _profile.IsClosed;

        public override Interval Domain(int direction) => direction == 0 ? _profile.Domain : new Interval(0, _path.Length);
        public override Point3d PointAt(double u, double v) => _profile.PointAt(u) + (v / _path.Length) * _path;
        internal override List<double> IsoParameters(int direction) => direction == 0 ? new List<double>(_profile.P) : new List<double> { 0, _path.Length };
        internal override bool IsoIsStraight(int direction) => direction == 1 || _profile.IsPolylineShaped;

        /// <summary>Side faces, one per profile segment for polyline profiles, and the two caps.</summary>
        public override Brep ToBrep() => ToBrep(false);

        /// <summary>
        /// splitKinkyFaces is ignored. A polyline profile always gives one side face per segment,
        /// and any other profile gives one side face; RhinoCommon keeps a kinked side as one face
        /// unless splitKinkyFaces is true.
        /// </summary>
        public Brep ToBrep(bool splitKinkyFaces)
        {
            var b = new Brep();
            var pts = _profile.V;
            if (_profile.IsPolylineShaped)
            {
                for (int i = 0; i < pts.Count - 1; i++)
                {
                    if (pts[i].DistanceTo(pts[i + 1]) <= 0) continue;
                    b.AddFace(BrepFace.Untrimmed(b, new ExtrudedSurface(new LineCurve(pts[i], pts[i + 1]), _path)));
                }
            }
            else b.AddFace(BrepFace.Untrimmed(b, new ExtrudedSurface(_profile.DuplicateCurve(), _path)));
            if (_cap)
            {
                var bottom = pts.ToList();
                var top = pts.Select(p => p + _path).ToList();
                // Caps face outwards: the bottom against the path, the top along it.
                var n = Curve.NewellNormal(bottom);
                if (n * _path > 0) bottom.Reverse(); else top.Reverse();
                b.AddFace(BrepFace.Planar(b, bottom, new List<List<Point3d>>()));
                b.AddFace(BrepFace.Planar(b, top, new List<List<Point3d>>()));
            }
            b.OrientOutward();
            return b;
        }

        public override bool Transform(Transform xform)
        {
            _profile.Transform(xform);
            _path = xform.Apply(_path);
            return true;
        }

        internal override IEnumerable<Point3d> BoxPoints() => _profile.V.Concat(_profile.V.Select(p => p + _path));
        internal override Mesh MeshSurface(MeshingParameters mp)
        {
            var m = new Mesh();
            var meshes = Mesh.CreateFromBrep(ToBrep(), mp);
            if (meshes != null) m.Append(meshes);
            return m;
        }
        protected override GeometryBase DuplicateGeometry() => new Extrusion(_profile.DuplicateCurve(), _path, _cap);
    }

    /// <summary>A trim: a piece of a loop in the face's (u, v) parameter space.</summary>
    public class BrepTrim : PolylineCurve
    {
        internal BrepTrim(Point3d a, Point3d b) : base(new[] { a, b }) { }
    }

    public class BrepLoop
    {
        internal BrepLoop(BrepFace face, BrepLoopType type, List<Point3d> points3d, List<Point3d> pointsUv)
        {
            Face = face; LoopType = type; Points = points3d;
            var trims = new List<BrepTrim>();
            for (int i = 0; i < pointsUv.Count - 1; i++)
                if (pointsUv[i].DistanceTo(pointsUv[i + 1]) > 0) trims.Add(new BrepTrim(pointsUv[i], pointsUv[i + 1]));
            Trims = trims;
        }

        internal List<Point3d> Points { get; }
        internal BrepFace Face { get; }
        public BrepLoopType LoopType { get; }
        public IReadOnlyList<BrepTrim> Trims { get; }
    }

    /// <summary>A face: its surface, and for a trimmed planar face the loops that bound it.</summary>
    public class BrepFace : Surface
    {
        internal Surface Srf;
        internal bool Trimmed;
        internal List<BrepLoop> LoopList = new List<BrepLoop>();

        BrepFace(Brep brep, Surface surface) { Brep = brep; Srf = surface; }

        internal Brep Brep { get; set; }
        public int FaceIndex => Brep == null ? -1 : Brep.FaceList.IndexOf(this);
        public bool IsSurface => !Trimmed;
        /// <summary>
        /// RhinoCommon's BrepFace.OrientationIsReversed is public and settable; here it is internal
        /// and normally changed through FlipFace.
        /// </summary>
        internal bool OrientationIsReversed { get; set; }
        public IReadOnlyList<BrepLoop> Loops => LoopList;
        internal BrepLoop OuterLoop => LoopList.FirstOrDefault(l => l.LoopType == BrepLoopType.Outer);

        internal static BrepFace Untrimmed(Brep brep, Surface surface)
        {
            var f = new BrepFace(brep, surface);
            var du = surface.Domain(0); var dv = surface.Domain(1);
            var uv = new List<Point3d>
            {
                new Point3d(du.T0, dv.T0, 0), new Point3d(du.T1, dv.T0, 0), new Point3d(du.T1, dv.T1, 0), new Point3d(du.T0, dv.T1, 0), new Point3d(du.T0, dv.T0, 0),
            };
            var xyz = new List<Point3d>();
            // The 3d boundary follows the surface's sampled edges.
            var us = surface.IsoParameters(0); var vs = surface.IsoParameters(1);
            foreach (var u in us) xyz.Add(surface.PointAt(u, dv.T0));
            foreach (var v in vs.Skip(1)) xyz.Add(surface.PointAt(du.T1, v));
            foreach (var u in Enumerable.Reverse(us).Skip(1)) xyz.Add(surface.PointAt(u, dv.T1));
            foreach (var v in Enumerable.Reverse(vs).Skip(1)) xyz.Add(surface.PointAt(du.T0, v));
            f.LoopList.Add(new BrepLoop(f, BrepLoopType.Outer, xyz, uv));
            return f;
        }

        /// <summary>A planar face bounded by an outer polygon and holes; its surface is the plane rectangle around them.</summary>
        internal static BrepFace Planar(Brep brep, List<Point3d> outer, List<List<Point3d>> holes)
        {
            outer = Closed(outer);
            var n = Curve.NewellNormal(outer);
            if (!n.Unitize()) n = Vector3d.ZAxis;
            var plane = new Plane(outer[0], n);
            var uvOuter = outer.Select(p => { var q = Curve.ToPlane(plane, p); return new Point3d(q.X, q.Y, 0); }).ToList();
            var box = new BoundingBox(uvOuter);
            var srf = new PlaneSurface(plane, new Interval(box.Min.X, box.Max.X), new Interval(box.Min.Y, box.Max.Y));
            var f = new BrepFace(brep, srf) { Trimmed = true };
            f.LoopList.Add(new BrepLoop(f, BrepLoopType.Outer, outer, uvOuter));
            foreach (var h in holes)
            {
                var hc = Closed(h);
                var uvh = hc.Select(p => { var q = Curve.ToPlane(plane, p); return new Point3d(q.X, q.Y, 0); }).ToList();
                f.LoopList.Add(new BrepLoop(f, BrepLoopType.Inner, hc, uvh));
            }
            // A rectangle of the plane is a full untrimmed surface.
            if (holes.Count == 0 && uvOuter.Count == 5)
            {
                bool rect = uvOuter.All(p => (Math.Abs(p.X - box.Min.X) < 1e-9 || Math.Abs(p.X - box.Max.X) < 1e-9) && (Math.Abs(p.Y - box.Min.Y) < 1e-9 || Math.Abs(p.Y - box.Max.Y) < 1e-9));
                if (rect) f.Trimmed = false;
            }
            return f;
        }

        static List<Point3d> Closed(List<Point3d> pts)
        {
            var r = new List<Point3d>(pts);
            if (r.Count > 0 && r[0].DistanceTo(r[r.Count - 1]) > Curve.ClosedTolerance) r.Add(r[0]);
            else if (r.Count > 0) r[r.Count - 1] = r[0];
            return r;
        }

        public Surface UnderlyingSurface() => Srf;

        /// <summary>Where a (u, v) point lies with respect to the face's trim loops.</summary>
        public PointFaceRelation IsPointOnFace(double u, double v)
        {
            var du = Domain(0); var dv = Domain(1);
            double tol = 1e-9 * Math.Max(1, Math.Max(du.Length, dv.Length));
            bool inside = false;
            foreach (var l in LoopList)
            {
                var ring = l.Trims.Select(t => t.PointAtStart).ToList();
                if (l.Trims.Count > 0) ring.Add(l.Trims[l.Trims.Count - 1].PointAtEnd);
                bool inRing = false;
                for (int i = 0; i < ring.Count - 1; i++)
                {
                    var a = new Point2d(ring[i].X, ring[i].Y); var b = new Point2d(ring[i + 1].X, ring[i + 1].Y);
                    if (Curve.SegmentDistance2d(new Point2d(u, v), a, b) <= tol) return PointFaceRelation.Boundary;
                    if ((a.Y > v) != (b.Y > v) && u < a.X + (v - a.Y) * (b.X - a.X) / (b.Y - a.Y)) inRing = !inRing;
                }
                if (l.LoopType == BrepLoopType.Outer) inside = inRing;
                else if (inRing) return PointFaceRelation.Exterior;
            }
            return inside ? PointFaceRelation.Interior : PointFaceRelation.Exterior;
        }

        /// <summary>Turns the face: planar faces reverse their loops, others flag their surface normal as reversed.</summary>
        internal void FlipFace()
        {
            if (Trimmed || Srf is PlaneSurface) foreach (var l in LoopList) l.Points.Reverse();
            OrientationIsReversed = !OrientationIsReversed;
        }

        public override Interval Domain(int direction) => Srf.Domain(direction);
        public override Point3d PointAt(double u, double v) => Srf.PointAt(u, v);
        public override Vector3d NormalAt(double u, double v) { var n = Srf.NormalAt(u, v); return OrientationIsReversed ? -n : n; }
        internal override List<double> IsoParameters(int direction) => Srf.IsoParameters(direction);
        internal override bool IsoIsStraight(int direction) => Srf.IsoIsStraight(direction);
        internal override bool TryGetPlane(out Plane plane, double tolerance)
        {
            if (!Srf.TryGetPlane(out plane, tolerance)) return false;
            if (OrientationIsReversed) plane.Flip();
            return true;
        }

        /// <summary>The face's mesh: triangles of the trimmed polygon for planar faces, a (u, v) grid otherwise.</summary>
        internal Mesh MeshFace(MeshingParameters mp)
        {
            Mesh m;
            if (Trimmed || Srf is PlaneSurface)
            {
                var outer = OuterLoop?.Points;
                if (outer == null || outer.Count < 4) return null;
                var n = Curve.NewellNormal(outer);
                if (!n.Unitize()) return null;
                var plane = new Plane(outer[0], n);
                var holes = LoopList.Where(l => l.LoopType == BrepLoopType.Inner).Select(l => (IList<Point3d>)l.Points);
                m = Mesh.FromTriangles(NtsOps.Triangulate(outer, holes, plane), mp);
            }
            else m = Srf.MeshSurface(mp);
            if (OrientationIsReversed && !Trimmed && !(Srf is PlaneSurface))
                for (int i = 0; i < m.FaceList.Count; i++) m.FaceList[i] = m.FaceList[i].Flip();
            m.NormalList.Clear();
            m.Normals.ComputeNormals();
            return m;
        }

        internal override Mesh MeshSurface(MeshingParameters mp) => MeshFace(mp);

        internal double Area()
        {
            var m = MeshFace(new MeshingParameters());
            return m == null ? 0 : m.FaceList.Sum(f => m.FaceArea(f));
        }

        /// <summary>Boundary segments in 3d, each with its direction along its loop.</summary>
        internal IEnumerable<(Point3d, Point3d)> BoundarySegments()
        {
            foreach (var l in LoopList)
                for (int i = 0; i < l.Points.Count - 1; i++)
                    if (l.Points[i].DistanceTo(l.Points[i + 1]) > 0) yield return (l.Points[i], l.Points[i + 1]);
        }

        /// <summary>
        /// duplicateMeshes is ignored, as faces here hold no meshes to copy.
        /// </summary>
        public Brep DuplicateFace(bool duplicateMeshes)
        {
            var b = new Brep();
            b.AddFace(CopyFor(b));
            return b;
        }

        internal BrepFace CopyFor(Brep b)
        {
            var f = new BrepFace(b, (Surface)Srf.Duplicate()) { Trimmed = Trimmed, OrientationIsReversed = OrientationIsReversed };
            foreach (var l in LoopList)
                f.LoopList.Add(new BrepLoop(f, l.LoopType, new List<Point3d>(l.Points), l.Trims.Count == 0 ? new List<Point3d>() : l.Trims.Select(t => t.PointAtStart).Append(l.Trims[l.Trims.Count - 1].PointAtEnd).ToList()));
            return f;
        }

        public override Brep ToBrep() => DuplicateFace(false);

        public override bool Transform(Transform xform)
        {
            Srf.Transform(xform);
            foreach (var l in LoopList) for (int i = 0; i < l.Points.Count; i++) l.Points[i] = xform.Apply(l.Points[i]);
            return true;
        }

        internal override IEnumerable<Point3d> BoxPoints() => Trimmed ? LoopList.SelectMany(l => l.Points) : Srf.BoxPoints();
        protected override GeometryBase DuplicateGeometry() => CopyFor(null);
    }

    /// <summary>An edge: a boundary segment shared by the faces that meet there.</summary>
    internal class BrepEdge : PolylineCurve
    {
        internal BrepEdge(Brep brep, int index, Point3d a, Point3d b) : base(new[] { a, b }) { Brep = brep; EdgeIndex = index; }

        internal Brep Brep { get; }
        internal int EdgeIndex { get; }
        internal List<int> Faces = new List<int>();
    }

    internal class BrepVertex
    {
        internal BrepVertex(int index, Point3d location) { VertexIndex = index; Location = location; }
        internal int VertexIndex { get; }
        internal Point3d Location { get; }
    }

    public class Brep : GeometryBase
    {
        internal readonly List<BrepFace> FaceList = new List<BrepFace>();
        List<BrepEdge>? _edges;
        List<BrepVertex>? _vertices;

        /// <summary>
        /// RhinoCommon has a public parameterless Brep constructor; here only this assembly can
        /// create an empty brep.
        /// </summary>
        internal Brep()
        {
            Faces = new BrepFaceList(this);
        }

        public override ObjectType ObjectType => ObjectType.Brep;

        /// <summary>The geometry as a Brep: a Brep itself, a surface or extrusion converted; else null.</summary>
        public static Brep TryConvertBrep(GeometryBase geometry) => geometry as Brep ?? (geometry as Surface)?.ToBrep();

        public BrepFaceList Faces { get; }
        public BrepEdgeList Edges => new BrepEdgeList(EdgeList());
        public BrepVertexList Vertices => new BrepVertexList(VertexList());
        /// <summary>
        /// RhinoCommon checks the brep's full topology and geometry; here a brep counts as valid as
        /// soon as it has a face and every face has at least one loop.
        /// </summary>
        public override bool IsValid => FaceList.Count > 0 && FaceList.All(f => f.Loops.Count > 0);

        internal void AddFace(BrepFace f)
        {
            f.Brep = this;
            FaceList.Add(f);
            _edges = null; _vertices = null;
        }

        static (long, long, long) Key(Point3d p) => ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6), (long)Math.Round(p.Z * 1e6));

        /// <summary>
        /// RhinoCommon stores edges as topology. Here they are rebuilt from face boundary segments,
        /// and two segments are one edge when their endpoints round to the same keys at 1e-6, in
        /// either direction. Each polygon segment is its own edge, so a boundary sampled along a
        /// curve counts as many edges where RhinoCommon would have one.
        /// </summary>
        internal List<BrepEdge> EdgeList()
        {
            if (_edges != null) return _edges;
            var edges = new List<BrepEdge>();
            var byKey = new Dictionary<((long, long, long), (long, long, long)), BrepEdge>();
            for (int fi = 0; fi < FaceList.Count; fi++)
                foreach (var (a, b) in FaceList[fi].BoundarySegments())
                {
                    var ka = Key(a); var kb = Key(b);
                    var k = ka.CompareTo(kb) <= 0 ? (ka, kb) : (kb, ka);
                    if (!byKey.TryGetValue(k, out var e))
                    {
                        e = new BrepEdge(this, edges.Count, a, b);
                        byKey[k] = e;
                        edges.Add(e);
                    }
                    if (!e.Faces.Contains(fi)) e.Faces.Add(fi);
                    else e.Faces.Add(fi); // a seam: the same face on both sides
                }
            _edges = edges;
            return edges;
        }

        List<BrepVertex> VertexList()
        {
            if (_vertices != null) return _vertices;
            var seen = new Dictionary<(long, long, long), BrepVertex>();
            var r = new List<BrepVertex>();
            foreach (var e in EdgeList())
                foreach (var p in new[] { e.PointAtStart, e.PointAtEnd })
                {
                    var k = Key(p);
                    if (seen.ContainsKey(k)) continue;
                    var v = new BrepVertex(r.Count, p);
                    seen[k] = v; r.Add(v);
                }
            _vertices = r;
            return r;
        }

        /// <summary>Closed: every edge joins exactly two faces.</summary>
        public bool IsSolid => FaceList.Count > 0 && EdgeList().All(e => e.Faces.Count == 2);

        /// <summary>
        /// RhinoCommon computes the area from the geometry; here it sums mesh triangles. That is
        /// exact for planar faces but only approximate on curved ones, and a face that fails to
        /// mesh adds 0.
        /// </summary>
        public double GetArea() => FaceList.Sum(f => f.Area());

        internal Mesh ToMesh()
        {
            var m = new Mesh();
            var parts = Mesh.CreateFromBrep(this, new MeshingParameters());
            if (parts != null) m.Append(parts);
            return m;
        }

        /// <summary>Turns the faces of a closed brep so that their normals point outwards.</summary>
        internal void OrientOutward()
        {
            if (!IsSolid) return;
            if (VolumeMassProperties.SignedVolume(ToMesh(), out _) < 0) Flip();
        }

        /// <summary>
        /// Public in RhinoCommon, internal here.
        /// </summary>
        internal void Flip()
        {
            foreach (var f in FaceList) f.FlipFace();
        }

        public override bool Transform(Transform xform)
        {
            foreach (var f in FaceList) f.Transform(xform);
            _edges = null; _vertices = null;
            return true;
        }

        internal override IEnumerable<Point3d> BoxPoints() => FaceList.SelectMany(f => f.BoxPoints());

        protected override GeometryBase DuplicateGeometry() => DuplicateBrep();

        public Brep DuplicateBrep()
        {
            var b = new Brep();
            foreach (var f in FaceList) b.AddFace(f.CopyFor(b));
            return b;
        }

        public Curve[] DuplicateEdgeCurves() => DuplicateEdgeCurves(false);
        /// <summary>
        /// Public in RhinoCommon, internal here; every edge comes back as a straight two-point
        /// line.
        /// </summary>
        internal Curve[] DuplicateEdgeCurves(bool nakedOnly) =>
            EdgeList().Where(e => !nakedOnly || e.Faces.Count == 1).Select(e => (Curve)new LineCurve(e.PointAtStart, e.PointAtEnd)).ToArray();

        /// <summary>Adds a planar cap on every closed planar loop of naked edges.</summary>
        public Brep CapPlanarHoles(double tolerance)
        {
            var naked = DuplicateEdgeCurves(true);
            if (naked.Length == 0) return null;
            var loops = Curve.JoinCurves(naked, Math.Max(tolerance, 1e-9));
            var b = DuplicateBrep();
            int added = 0;
            foreach (var l in loops)
            {
                if (!l.IsClosed || !l.TryGetPlane(out _, Math.Max(tolerance, 1e-6))) continue;
                b.AddFace(BrepFace.Planar(b, new List<Point3d>(l.V), new List<List<Point3d>>()));
                added++;
            }
            if (added == 0) return null;
            b.OrientOutward();
            return b;
        }

        /// <summary>Splits planar faces along the cutting curves; the pieces come back as separate breps, or an empty array when nothing is cut.</summary>
        public Brep[] Split(IEnumerable<Curve> cutters, double intersectionTolerance)
        {
            // Only faces that fit a plane and have an outer loop are cut; RhinoCommon splits
            // curved faces too. Here every face, cut or not, comes back as its own one-face brep.
            var cut = cutters?.Where(c => c != null).ToList() ?? new List<Curve>();
            var result = new List<Brep>();
            bool any = false;
            foreach (var f in FaceList)
            {
                if (!f.TryGetPlane(out var plane, Math.Max(intersectionTolerance, 1e-6)) || f.OuterLoop == null)
                {
                    var keep = new Brep(); keep.AddFace(f.CopyFor(keep)); result.Add(keep);
                    continue;
                }
                var pieces = SplitFace(f, plane, cut, intersectionTolerance);
                if (pieces.Count > 1) any = true;
                result.AddRange(pieces);
            }
            return any ? result.ToArray() : Array.Empty<Brep>();
        }

        static List<Brep> SplitFace(BrepFace f, Plane plane, List<Curve> cutters, double tol)
        {
            var gf = new GeometryFactory();
            Coordinate C(Point3d p) { var q = Curve.ToPlane(plane, p); return new Coordinate(q.X, q.Y); }
            var shell = gf.CreateLinearRing(f.OuterLoop.Points.Select(C).ToArray());
            var holes = f.LoopList.Where(l => l.LoopType == BrepLoopType.Inner).Select(l => gf.CreateLinearRing(l.Points.Select(C).ToArray())).ToArray();
            NtsGeometry region = gf.CreatePolygon(shell, holes);
            if (!region.IsValid) region = NetTopologySuite.Geometries.Utilities.GeometryFixer.Fix(region);
            var lines = new List<NtsGeometry> { region.Boundary };
            foreach (var c in cutters) if (c.V.Count >= 2) lines.Add(gf.CreateLineString(c.V.Select(C).ToArray()));
            var noded = NetTopologySuite.Operation.Union.UnaryUnionOp.Union(gf.BuildGeometry(lines));
            var pz = new Polygonizer();
            pz.Add(noded);
            var pieces = new List<Brep>();
            foreach (var g in pz.GetPolygons())
            {
                if (g is not Polygon p || p.Area <= tol * tol) continue;
                if (!region.Contains(p.InteriorPoint)) continue;
                var outer = p.ExteriorRing.Coordinates.Select(c => plane.PointAt(c.X, c.Y)).ToList();
                var inner = p.InteriorRings.Select(r => r.Coordinates.Select(c => plane.PointAt(c.X, c.Y)).ToList()).ToList();
                // Keep the face's orientation.
                if (Curve.NewellNormal(outer) * plane.ZAxis < 0) outer.Reverse();
                foreach (var h in inner) if (Curve.NewellNormal(h) * plane.ZAxis > 0) h.Reverse();
                var b = new Brep();
                b.AddFace(BrepFace.Planar(b, outer, inner));
                pieces.Add(b);
            }
            if (pieces.Count <= 1)
            {
                var keep = new Brep(); keep.AddFace(f.CopyFor(keep));
                return new List<Brep> { keep };
            }
            return pieces;
        }

        // ---- creation -----------------------------------------------------------------------

        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) => CreatePlanarBreps(new[] { inputLoop }, tolerance);

        /// <summary>Planar regions from closed planar curves: a curve inside another is a hole of it, one inside a hole starts a new region.</summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            var loops = inputLoops?.Where(c => c != null && c.IsClosed && c.V.Count >= 4).ToList() ?? new List<Curve>();
            if (loops.Count == 0) return null;
            if (!loops[0].TryGetPlane(out var plane, Math.Max(tolerance, 1e-6))) return null;
            var polys = new List<(Curve curve, NtsGeometry poly)>();
            foreach (var c in loops)
            {
                if (!c.TryGetPlane(out var pc, Math.Max(tolerance, 1e-6))) continue;
                if (Math.Abs(plane.DistanceTo(c.PointAtStart)) > Math.Max(tolerance, 1e-6) || Math.Abs(Math.Abs(pc.ZAxis * plane.ZAxis) - 1) > 1e-6) continue;
                var g = NtsOps.ToPolygon(c, plane);
                if (g != null && g.Area > 0) polys.Add((c, g));
            }
            if (polys.Count == 0) return null;
            polys = polys.OrderByDescending(p => p.poly.Area).ToList();
            int n = polys.Count;
            var parent = new int[n]; var depth = new int[n];
            for (int i = 0; i < n; i++)
            {
                parent[i] = -1;
                for (int j = i - 1; j >= 0; j--)
                    if (polys[j].poly.Contains(polys[i].poly.InteriorPoint)) { parent[i] = j; break; }
                depth[i] = parent[i] < 0 ? 0 : depth[parent[i]] + 1;
            }
            var result = new List<Brep>();
            for (int i = 0; i < n; i++)
            {
                if (depth[i] % 2 != 0) continue;
                var outer = new List<Point3d>(polys[i].curve.V);
                if (Curve.NewellNormal(outer) * plane.ZAxis < 0) outer.Reverse();
                var holes = new List<List<Point3d>>();
                for (int j = 0; j < n; j++)
                    if (parent[j] == i)
                    {
                        var h = new List<Point3d>(polys[j].curve.V);
                        if (Curve.NewellNormal(h) * plane.ZAxis > 0) h.Reverse();
                        holes.Add(h);
                    }
                var b = new Brep();
                b.AddFace(BrepFace.Planar(b, outer, holes));
                result.Add(b);
            }
            return result.ToArray();
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class BrepFaceList : IEnumerable<BrepFace>
    {
        readonly Brep _b;
        internal BrepFaceList(Brep b) { _b = b; }
        public int Count => _b.FaceList.Count;
        public BrepFace this[int index] => _b.FaceList[index];
        public IEnumerator<BrepFace> GetEnumerator() => _b.FaceList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The edges of a brep (the code only counts them).</summary>
    public class BrepEdgeList
    {
        readonly List<BrepEdge> _e;
        internal BrepEdgeList(List<BrepEdge> e) { _e = e; }
        public int Count => _e.Count;
    }

    /// <summary>The vertices of a brep (the code only counts them).</summary>
    public class BrepVertexList
    {
        readonly List<BrepVertex> _v;
        internal BrepVertexList(List<BrepVertex> v) { _v = v; }
        public int Count => _v.Count;
    }
}
