// Part of the stand-in for the Rhino host (RhinoCommon): intersections of curves, lines, planes and meshes.
using System.Collections;

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        internal IntersectionEvent() { }

        internal bool IsPoint { get; set; }
        public bool IsOverlap => !IsPoint;
        public Point3d PointA { get; internal set; }
        internal Point3d PointA2 { get; set; }
        internal Point3d PointB { get; set; }
        internal Point3d PointB2 { get; set; }
        public double ParameterA { get; internal set; }
        internal double ParameterB { get; set; }
        public Interval OverlapA { get; internal set; }
        internal Interval OverlapB { get; set; }
    }

    public class CurveIntersections : IEnumerable<IntersectionEvent>, IDisposable
    {
        readonly List<IntersectionEvent> _events;
        internal CurveIntersections(List<IntersectionEvent> events) { _events = events; }

        public int Count => _events.Count;
        public IEnumerator<IntersectionEvent> GetEnumerator() => _events.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// The body is empty here, whereas RhinoCommon's CurveIntersections releases its native
        /// intersection list when disposed.
        /// </summary>
        public void Dispose() { }
    }

    public static class Intersection
    {
        // ---- lines and planes ---------------------------------------------------------------

        /// <summary>Parameters of the closest points of two infinite lines; false when they are parallel.</summary>
        internal static bool LineLine(Line lineA, Line lineB, out double a, out double b)
        {
            var d1 = lineA.Direction; var d2 = lineB.Direction; var r = lineA.From - lineB.From;
            double aa = d1 * d1, ee = d2 * d2, bb = d1 * d2, c = d1 * r, f = d2 * r;
            double den = aa * ee - bb * bb;
            a = b = 0;
            if (aa <= 0 || ee <= 0 || Math.Abs(den) <= 1e-12 * aa * ee) return false;
            a = (bb * f - c * ee) / den;
            b = (aa * f - bb * c) / den;
            return true;
        }

        /// <summary>As above, true only when the closest points are within the tolerance (and on the segments when asked).</summary>
        public static bool LineLine(Line lineA, Line lineB, out double a, out double b, double tolerance, bool finiteSegments)
        {
            if (!LineLine(lineA, lineB, out a, out b)) return false;
            if (finiteSegments)
            {
                if (a < 0 || a > 1 || b < 0 || b > 1)
                {
                    SegmentSegment(lineA.From, lineA.To, lineB.From, lineB.To, out a, out b);
                }
            }
            return lineA.PointAt(a).DistanceTo(lineB.PointAt(b)) <= Math.Max(tolerance, 0);
        }

        /// <summary>Parameter on the line where it meets the plane; false when parallel.</summary>
        public static bool LinePlane(Line line, Plane plane, out double lineParameter)
        {
            var n = plane.ZAxis;
            double den = line.Direction * n;
            lineParameter = 0;
            if (Math.Abs(den) <= 1e-14 * Math.Max(1, line.Direction.Length)) return false;
            lineParameter = ((plane.Origin - line.From) * n) / den;
            return true;
        }

        /// <summary>Closest points of two segments (clamped parameters in [0, 1]).</summary>
        internal static double SegmentSegment(Point3d p1, Point3d q1, Point3d p2, Point3d q2, out double s, out double t)
        {
            var d1 = q1 - p1; var d2 = q2 - p2; var r = p1 - p2;
            double a = d1 * d1, e = d2 * d2, f = d2 * r;
            if (a <= 1e-300 && e <= 1e-300) { s = t = 0; return p1.DistanceTo(p2); }
            if (a <= 1e-300) { s = 0; t = Math.Clamp(f / e, 0, 1); }
            else
            {
                double c = d1 * r;
                if (e <= 1e-300) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
                else
                {
                    double b = d1 * d2, den = a * e - b * b;
                    s = den > 1e-14 * a * e ? Math.Clamp((b * f - c * e) / den, 0, 1) : 0;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
                    else if (t > 1) { t = 1; s = Math.Clamp((b - c) / a, 0, 1); }
                }
            }
            return (p1 + s * d1).DistanceTo(p2 + t * d2);
        }

        // ---- curves -------------------------------------------------------------------------

        static double Param(Curve c, int seg, double f) => c.P[seg] + f * (c.P[seg + 1] - c.P[seg]);

        /// <summary>Crossings and overlaps of two curves, segment by segment, in order along the first curve.</summary>
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            var events = new List<IntersectionEvent>();
            if (curveA == null || curveB == null || curveA.V.Count < 2 || curveB.V.Count < 2) return new CurveIntersections(events);
            double tol = Math.Max(tolerance, 1e-10);
            double otol = Math.Max(overlapTolerance, tol);
            // Both curves are treated as the straight segments between their vertices V, so an arc
            // or circle is intersected only as closely as its sampling follows it, unlike
            // RhinoCommon, which intersects the exact curves.
            var A = curveA.V; var B = curveB.V;
            var boxesB = new BoundingBox[B.Count - 1];
            for (int j = 0; j < B.Count - 1; j++) { boxesB[j] = new BoundingBox(new[] { B[j], B[j + 1] }); boxesB[j].Inflate(tol); }
            var overlaps = new List<(double a0, double a1, double b0, double b1)>();
            var points = new List<IntersectionEvent>();
            for (int i = 0; i < A.Count - 1; i++)
            {
                var boxA = new BoundingBox(new[] { A[i], A[i + 1] });
                var da = A[i + 1] - A[i];
                double la = da.Length;
                if (la <= 0) continue;
                for (int j = 0; j < B.Count - 1; j++)
                {
                    if (!BoundingBox.Intersection(boxA, boxesB[j]).IsValid) continue;
                    var db = B[j + 1] - B[j];
                    double lb = db.Length;
                    if (lb <= 0) continue;
                    var segA = new Line(A[i], A[i + 1]);
                    bool collinear = segA.DistanceTo(B[j], false) <= tol && segA.DistanceTo(B[j + 1], false) <= tol;
                    if (collinear)
                    {
                        // Overlap: the part of A's segment that B's segment covers.
                        double s0 = Math.Clamp(segA.ClosestParameter(B[j]), 0, 1), s1 = Math.Clamp(segA.ClosestParameter(B[j + 1]), 0, 1);
                        double lo = Math.Min(s0, s1), hi = Math.Max(s0, s1);
                        if ((hi - lo) * la > otol)
                        {
                            var segB = new Line(B[j], B[j + 1]);
                            double t0 = Math.Clamp(segB.ClosestParameter(segA.PointAt(lo)), 0, 1);
                            double t1 = Math.Clamp(segB.ClosestParameter(segA.PointAt(hi)), 0, 1);
                            overlaps.Add((Param(curveA, i, lo), Param(curveA, i, hi), Param(curveB, j, t0), Param(curveB, j, t1)));
                            continue;
                        }
                    }
                    double d = SegmentSegment(A[i], A[i + 1], B[j], B[j + 1], out double s, out double t);
                    if (d <= tol)
                    {
                        points.Add(new IntersectionEvent
                        {
                            IsPoint = true,
                            PointA = A[i] + s * da, PointA2 = A[i] + s * da,
                            PointB = B[j] + t * db, PointB2 = B[j] + t * db,
                            ParameterA = Param(curveA, i, s), ParameterB = Param(curveB, j, t),
                        });
                    }
                }
            }
            // Overlap pieces that follow on from each other along A become one overlap.
            overlaps.Sort((x, y) => x.a0.CompareTo(y.a0));
            var merged = new List<(double a0, double a1, double b0, double b1)>();
            foreach (var o in overlaps)
            {
                if (merged.Count > 0)
                {
                    var last = merged[merged.Count - 1];
                    if (curveA.PointAt(last.a1).DistanceTo(curveA.PointAt(o.a0)) <= tol)
                    {
                        double b0 = last.b0, b1 = o.b1;
                        merged[merged.Count - 1] = (last.a0, Math.Max(last.a1, o.a1), b0, b1);
                        continue;
                    }
                }
                merged.Add(o);
            }
            foreach (var o in merged)
            {
                events.Add(new IntersectionEvent
                {
                    IsPoint = false,
                    PointA = curveA.PointAt(o.a0), PointA2 = curveA.PointAt(o.a1),
                    PointB = curveB.PointAt(o.b0), PointB2 = curveB.PointAt(o.b1),
                    ParameterA = o.a0, ParameterB = o.b0,
                    OverlapA = new Interval(o.a0, o.a1),
                    OverlapB = new Interval(o.b0, o.b1),
                });
            }
            // Points: one per place (a crossing at a shared vertex is found on both segments), none inside an overlap.
            foreach (var p in points.OrderBy(p => p.ParameterA))
            {
                if (merged.Any(o => p.ParameterA >= o.a0 - 1e-12 && p.ParameterA <= o.a1 + 1e-12)) continue;
                if (events.Any(e => e.IsPoint && e.PointA.DistanceTo(p.PointA) <= tol && e.PointB.DistanceTo(p.PointB) <= tol)) continue;
                p.OverlapA = new Interval(p.ParameterA, p.ParameterA);
                p.OverlapB = new Interval(p.ParameterB, p.ParameterB);
                events.Add(p);
            }
            events.Sort((x, y) => x.ParameterA.CompareTo(y.ParameterA));
            return new CurveIntersections(events);
        }

        /// <summary>Where a curve crosses a plane, and the parts lying in it.</summary>
        public static CurveIntersections CurvePlane(Curve curve, Plane plane, double tolerance)
        {
            var events = new List<IntersectionEvent>();
            if (curve == null || curve.V.Count < 2) return new CurveIntersections(events);
            double tol = Math.Max(tolerance, 1e-10);
            var V = curve.V;
            var dist = V.Select(p => plane.DistanceTo(p)).ToList();
            for (int i = 0; i < V.Count - 1; i++)
            {
                double d0 = dist[i], d1 = dist[i + 1];
                if (Math.Abs(d0) <= tol && Math.Abs(d1) <= tol)
                {
                    double t0 = curve.P[i], t1 = curve.P[i + 1];
                    if (events.Count > 0 && !events[^1].IsPoint && Math.Abs(events[^1].OverlapA.T1 - t0) < 1e-12)
                    {
                        var e = events[^1];
                        e.OverlapA = new Interval(e.OverlapA.T0, t1); e.PointA2 = V[i + 1];
                        continue;
                    }
                    if (events.Count > 0 && events[^1].IsPoint && Math.Abs(events[^1].ParameterA - t0) < 1e-12) events.RemoveAt(events.Count - 1);
                    events.Add(new IntersectionEvent { IsPoint = false, PointA = V[i], PointA2 = V[i + 1], PointB = plane.ClosestPoint(V[i]), PointB2 = plane.ClosestPoint(V[i + 1]), ParameterA = t0, OverlapA = new Interval(t0, t1) });
                    continue;
                }
                double f;
                if (Math.Abs(d0) <= tol) f = 0;
                else if (Math.Abs(d1) <= tol) f = 1;
                else if ((d0 < 0) != (d1 < 0)) f = d0 / (d0 - d1);
                else continue;
                double t = Param(curve, i, f);
                var p = V[i] + f * (V[i + 1] - V[i]);
                if (events.Count > 0 && (events[^1].IsPoint ? Math.Abs(events[^1].ParameterA - t) < 1e-12 || events[^1].PointA.DistanceTo(p) <= tol : events[^1].OverlapA.IncludesParameter(t))) continue;
                plane.ClosestParameter(p, out double u, out double v);
                events.Add(new IntersectionEvent { IsPoint = true, PointA = p, PointA2 = p, PointB = p, PointB2 = p, ParameterA = t, ParameterB = u, OverlapA = new Interval(t, t), OverlapB = new Interval(u, v) });
            }
            return new CurveIntersections(events);
        }

        // ---- meshes -------------------------------------------------------------------------

        /// <summary>Ray and triangle (Möller and Trumbore); the ray parameter or -1.</summary>
        internal static double RayTriangle(Point3d o, Vector3d d, Point3d a, Point3d b, Point3d c)
        {
            var e1 = b - a; var e2 = c - a;
            var p = Vector3d.CrossProduct(d, e2);
            double det = e1 * p;
            if (Math.Abs(det) < 1e-300) return -1;
            double inv = 1 / det;
            var s = o - a;
            double u = (s * p) * inv;
            if (u < -1e-12 || u > 1 + 1e-12) return -1;
            var q = Vector3d.CrossProduct(s, e1);
            double v = (d * q) * inv;
            if (v < -1e-12 || u + v > 1 + 1e-12) return -1;
            double t = (e2 * q) * inv;
            return t >= 0 ? t : -1;
        }

        /// <summary>Every hit of a ray on a mesh: ray parameter and face index.</summary>
        internal static List<(double t, int face)> RayHits(Mesh mesh, Ray3d ray)
        {
            var hits = new List<(double, int)>();
            var pts = mesh.Pts;
            for (int fi = 0; fi < mesh.FaceList.Count; fi++)
            {
                var f = mesh.FaceList[fi];
                if (!f.IsValid(pts.Count)) continue;
                foreach (var (i, j, k) in Mesh.FaceTriangles(f))
                {
                    double t = RayTriangle(ray.Position, ray.Direction, pts[i], pts[j], pts[k]);
                    if (t >= 0) { hits.Add((t, fi)); break; }
                }
            }
            hits.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            // One hit per place: a ray through a shared edge meets both faces.
            var r = new List<(double, int)>();
            foreach (var h in hits) if (r.Count == 0 || Math.Abs(h.Item1 - r[^1].Item1) * ray.Direction.Length > 1e-9) r.Add(h);
            return r;
        }

        /// <summary>First hit of a ray on a mesh, in units of the ray direction's length; negative when it misses.</summary>
        public static double MeshRay(Mesh mesh, Ray3d ray)
        {
            if (mesh == null || !ray.IsValid) return -1;
            var hits = RayHits(mesh, ray);
            return hits.Count == 0 ? -1 : hits[0].t;
        }

        public static Point3d[] MeshLine(Mesh mesh, Line line, out int[] faceIds)
        {
            faceIds = Array.Empty<int>();
            if (mesh == null || line.Length <= 0) return Array.Empty<Point3d>();
            var hits = RayHits(mesh, new Ray3d(line.From, line.Direction)).Where(h => h.t <= 1 + 1e-12).ToList();
            faceIds = hits.Select(h => h.face).ToArray();
            return hits.Select(h => line.PointAt(h.t)).ToArray();
        }

        /// <summary>Intersection polylines of two meshes from their triangle-triangle crossings.</summary>
        public static Polyline[] MeshMeshAccurate(Mesh meshA, Mesh meshB, double tolerance)
        {
            if (meshA == null || meshB == null) return null;
            var trisA = Triangles(meshA); var trisB = Triangles(meshB);
            var segs = new List<(Point3d, Point3d)>();
            double tol = Math.Max(tolerance, 1e-9);
            foreach (var ta in trisA)
            {
                var ba = new BoundingBox(ta); ba.Inflate(tol);
                foreach (var tb in trisB)
                {
                    if (!BoundingBox.Intersection(ba, new BoundingBox(tb)).IsValid) continue;
                    var pts = new List<Point3d>();
                    EdgeHits(ta, tb, pts);
                    EdgeHits(tb, ta, pts);
                    if (pts.Count < 2) continue;
                    Point3d p0 = pts[0], p1 = pts[0]; double best = 0;
                    for (int i = 0; i < pts.Count; i++)
                        for (int j = i + 1; j < pts.Count; j++)
                        {
                            double d = pts[i].DistanceTo(pts[j]);
                            if (d > best) { best = d; p0 = pts[i]; p1 = pts[j]; }
                        }
                    if (best > tol) segs.Add((p0, p1));
                }
            }
            if (segs.Count == 0) return Array.Empty<Polyline>();
            var curves = Curve.JoinCurves(segs.Select(s => (Curve)new LineCurve(s.Item1, s.Item2)), tol);
            return curves.Select(c => new Polyline(c.V)).ToArray();
        }

        static List<Point3d[]> Triangles(Mesh m)
        {
            var r = new List<Point3d[]>();
            foreach (var f in m.FaceList)
            {
                if (!f.IsValid(m.Pts.Count)) continue;
                foreach (var (i, j, k) in Mesh.FaceTriangles(f)) r.Add(new[] { m.Pts[i], m.Pts[j], m.Pts[k] });
            }
            return r;
        }

        static void EdgeHits(Point3d[] edgesOf, Point3d[] tri, List<Point3d> pts)
        {
            for (int e = 0; e < 3; e++)
            {
                var a = edgesOf[e]; var b = edgesOf[(e + 1) % 3];
                double t = RayTriangle(a, b - a, tri[0], tri[1], tri[2]);
                if (t >= 0 && t <= 1) pts.Add(a + t * (b - a));
            }
        }
    }
}
