// Part of the stand-in for the Rhino host (RhinoCommon): curves, kept as polylines (an arc or spline is sampled into straight segments).
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    /// <summary>
    /// Only Sharp and Round are defined in this stub, while RhinoCommon also has None, Smooth and
    /// Chamfer.
    /// </summary>
    public enum CurveOffsetCornerStyle
    {
        Sharp = 1,
        Round = 2,
    }

    public enum PointContainment
    {
        Unset = 0,
        Inside = 1,
        Outside = 2,
        Coincident = 3,
    }

    public enum CurveOrientation
    {
        Undefined = 0,
        Clockwise = -1,
        CounterClockwise = 1,
    }

    /// <summary>
    /// This stub has no None member, unlike RhinoCommon, where None is zero and Start, End and Both
    /// keep the values shown.
    /// </summary>
    public enum CurveEnd
    {
        Start = 1,
        End = 2,
        Both = 3,
    }

    /// <summary>
    /// Line is the only style here, while RhinoCommon also offers Arc and Smooth; Extend below
    /// never reads the style either way.
    /// </summary>
    public enum CurveExtensionStyle
    {
        Line = 0,
    }

    /// <summary>
    /// A curve. Every curve here is held as its vertices and the curve parameter at each vertex;
    /// between two vertices the curve is the straight segment.
    /// </summary>
    public abstract class Curve : GeometryBase
    {
        internal List<Point3d> V = new List<Point3d>();
        internal List<double> P = new List<double>();

        internal const double ClosedTolerance = 1e-8;

        internal void SetPoints(IEnumerable<Point3d> points, IEnumerable<double>? parameters = null)
        {
            V = points.ToList();
            if (parameters != null) P = parameters.ToList();
            else
            {
                P = new List<double>(V.Count);
                for (int i = 0; i < V.Count; i++) P.Add(i);
            }
        }

        /// <summary>True when the curve is made of straight segments (not a sampled arc or spline).</summary>
        internal virtual bool IsPolylineShaped => true;

        /// <summary>Copies this curve into a new curve of the same kind.</summary>
        internal abstract Curve Clone();

        /// <summary>A curve of the kind the operation results take: a line for two points, otherwise a polyline.</summary>
        internal static Curve FromPoints(IList<Point3d> pts, bool keepKind, Curve? template = null)
        {
            if (pts.Count == 2 && (template == null || template is LineCurve)) return new LineCurve(pts[0], pts[1]);
            if (!keepKind || template == null || template.IsPolylineShaped) return new PolylineCurve(pts);
            return new NurbsCurve(pts, true);
        }

        public override ObjectType ObjectType => ObjectType.Curve;
        public override bool IsValid => V.Count >= 2 && V.All(p => p.IsValid) && GetLength() > 0;

        public Interval Domain
        {
            get => P.Count == 0 ? Interval.Unset : new Interval(P[0], P[P.Count - 1]);
            set
            {
                var d = Domain;
                if (P.Count < 2 || d.Length == 0) return;
                for (int i = 0; i < P.Count; i++) P[i] = value.ParameterAt(d.NormalizedParameterAt(P[i]));
            }
        }

        /// <summary>
        /// A non-polyline curve reports degree three here, whatever it is; in RhinoCommon an arc
        /// curve reports degree two.
        /// </summary>
        public int Degree => IsPolylineShaped ? 1 : 3;
        public Point3d PointAtStart => V.Count > 0 ? V[0] : Point3d.Unset;
        public Point3d PointAtEnd => V.Count > 0 ? V[V.Count - 1] : Point3d.Unset;
        public bool IsClosed => V.Count >= 3 && V[0].DistanceTo(V[V.Count - 1]) <= ClosedTolerance;
        internal Vector3d TangentAtStart => TangentAt(Domain.T0);
        internal Vector3d TangentAtEnd => TangentAt(Domain.T1);

        // ---- evaluation -------------------------------------------------------------------

        /// <summary>Index of the segment holding parameter t (clamped to the domain).</summary>
        internal int SegmentIndex(double t)
        {
            int n = V.Count;
            if (n < 2) return 0;
            if (t <= P[0]) return 0;
            if (t >= P[n - 1]) return n - 2;
            int lo = 0, hi = n - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (P[mid] <= t) lo = mid; else hi = mid;
            }
            return lo;
        }

        /// <summary>
        /// Between two vertices the point is taken on the straight chord, so for a sampled arc or
        /// spline it lies off the true curve, unlike RhinoCommon, which evaluates the exact curve;
        /// lengths and tangents here follow the same chords.
        /// </summary>
        public Point3d PointAt(double t)
        {
            if (V.Count == 0) return Point3d.Unset;
            if (V.Count == 1) return V[0];
            int i = SegmentIndex(t);
            double span = P[i + 1] - P[i];
            double f = span == 0 ? 0 : Math.Clamp((t - P[i]) / span, 0, 1);
            return V[i] + f * (V[i + 1] - V[i]);
        }

        public Vector3d TangentAt(double t)
        {
            if (V.Count < 2) return Vector3d.Unset;
            int i = SegmentIndex(t);
            // At an interior vertex the tangent of the segment that starts there is taken.
            var d = V[i + 1] - V[i];
            int k = i;
            while (d.IsTiny(1e-14) && k + 2 < V.Count) { k++; d = V[k + 1] - V[k]; }
            d.Unitize();
            return d;
        }

        /// <summary>Cumulative length at each vertex.</summary>
        internal double[] CumulativeLengths()
        {
            var l = new double[V.Count];
            for (int i = 1; i < V.Count; i++) l[i] = l[i - 1] + V[i - 1].DistanceTo(V[i]);
            return l;
        }

        public double GetLength() => V.Count < 2 ? 0 : CumulativeLengths()[V.Count - 1];

        /// <summary>Parameter at a length from the start.</summary>
        internal double ParameterAtLength(double length)
        {
            if (V.Count < 2) return P.Count > 0 ? P[0] : 0;
            var cl = CumulativeLengths();
            double total = cl[cl.Length - 1];
            if (length <= 0) return P[0];
            if (length >= total) return P[P.Count - 1];
            int lo = 0, hi = cl.Length - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (cl[mid] <= length) lo = mid; else hi = mid;
            }
            double seg = cl[lo + 1] - cl[lo];
            double f = seg == 0 ? 0 : (length - cl[lo]) / seg;
            return P[lo] + f * (P[lo + 1] - P[lo]);
        }

        public bool LengthParameter(double segmentLength, out double t)
        {
            t = ParameterAtLength(segmentLength);
            return V.Count >= 2 && segmentLength >= 0 && segmentLength <= GetLength() + 1e-9;
        }

        public bool NormalizedLengthParameter(double s, out double t)
        {
            t = ParameterAtLength(s * GetLength());
            return V.Count >= 2 && s >= 0 && s <= 1;
        }
        public Point3d PointAtNormalizedLength(double length) => PointAt(ParameterAtLength(length * GetLength()));

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = P.Count > 0 ? P[0] : 0;
            if (V.Count == 0) return false;
            if (V.Count == 1) return true;
            double bd = double.MaxValue;
            for (int i = 0; i < V.Count - 1; i++)
            {
                var seg = new Line(V[i], V[i + 1]);
                double f = Math.Clamp(seg.ClosestParameter(testPoint), 0, 1);
                double d = seg.PointAt(f).DistanceToSquared(testPoint);
                if (d < bd) { bd = d; t = P[i] + f * (P[i + 1] - P[i]); }
            }
            return true;
        }

        /// <summary>The closest pair of points between this curve and another.</summary>
        public bool ClosestPoints(Curve otherCurve, out Point3d pointOnThisCurve, out Point3d pointOnOtherCurve)
        {
            pointOnThisCurve = pointOnOtherCurve = Point3d.Unset;
            if (otherCurve == null || V.Count < 2 || otherCurve.V.Count < 2) return false;
            double best = double.MaxValue;
            for (int i = 0; i < V.Count - 1; i++)
                for (int j = 0; j < otherCurve.V.Count - 1; j++)
                {
                    double d = Intersect.Intersection.SegmentSegment(V[i], V[i + 1], otherCurve.V[j], otherCurve.V[j + 1], out double s, out double t);
                    if (d < best)
                    {
                        best = d;
                        pointOnThisCurve = V[i] + s * (V[i + 1] - V[i]);
                        pointOnOtherCurve = otherCurve.V[j] + t * (otherCurve.V[j + 1] - otherCurve.V[j]);
                    }
                }
            return true;
        }

        // ---- shape queries ------------------------------------------------------------------

        public bool IsLinear() => IsLinear(RhinoMath.ZeroTolerance);
        public bool IsLinear(double tolerance)
        {
            if (V.Count < 2 || IsClosed) return false;
            var line = new Line(PointAtStart, PointAtEnd);
            if (line.Length <= tolerance) return false;
            return V.All(p => line.DistanceTo(p, false) <= tolerance);
        }

        public bool IsPolyline() => IsPolylineShaped && V.Count >= 2;

        public bool TryGetPolyline(out Polyline polyline)
        {
            if (!IsPolyline()) { polyline = null; return false; }
            polyline = new Polyline(V);
            return true;
        }

        public bool IsPlanar() => IsPlanar(RhinoMath.ZeroTolerance);
        public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);

        /// <summary>
        /// Plane of a planar curve, with its origin at the start point and its normal turned to
        /// the world +Z side (or +Y, +X for vertical planes). A straight curve gets the plane that
        /// holds it and the vertical direction.
        /// </summary>
        internal bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset;
            if (V.Count < 2) return false;
            var n = NewellNormal(V);
            if (n.IsTiny(1e-12))
            {
                // A loop that encloses no area (a zigzag, a line): the least squares plane.
                if (Plane.FitPlaneToPoints(V, out var fit) != PlaneFitResult.Failure) n = fit.ZAxis;
            }
            var start = V[0];
            var far = V.OrderByDescending(p => p.DistanceToSquared(start)).First();
            var dir = far - start;
            bool collinear = dir.IsTiny(1e-12) || V.All(p => new Line(start, far).DistanceTo(p, false) <= Math.Max(tolerance, 1e-12));
            if (collinear)
            {
                if (dir.IsTiny(1e-12)) { plane = Plane.WorldXY; plane.Origin = start; return true; }
                var up = Vector3d.ZAxis - (Vector3d.ZAxis * dir) / (dir * dir) * dir;
                if (up.IsTiny(1e-9)) up = Vector3d.XAxis - (Vector3d.XAxis * dir) / (dir * dir) * dir;
                n = Vector3d.CrossProduct(dir, up);
            }
            if (!n.Unitize()) return false;
            if (n.Z < -1e-12 || (Math.Abs(n.Z) <= 1e-12 && (n.Y < -1e-12 || (Math.Abs(n.Y) <= 1e-12 && n.X < 0)))) n = -n;
            var pl = new Plane(start, n);
            double tol = Math.Max(tolerance, 1e-9);
            if (V.Any(p => Math.Abs(pl.DistanceTo(p)) > tol)) return false;
            plane = pl;
            return true;
        }

        /// <summary>Newell's normal of the vertex loop (length twice the enclosed area).</summary>
        internal static Vector3d NewellNormal(IList<Point3d> pts)
        {
            double x = 0, y = 0, z = 0;
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % n];
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new Vector3d(x, y, z);
        }
        public CurveOrientation ClosedCurveOrientation(Plane upDirection) => ClosedCurveOrientation(upDirection.ZAxis);
        internal CurveOrientation ClosedCurveOrientation(Vector3d upDirection)
        {
            if (!IsClosed) return CurveOrientation.Undefined;
            double s = NewellNormal(V) * upDirection;
            if (Math.Abs(s) < 1e-14) return CurveOrientation.Undefined;
            return s > 0 ? CurveOrientation.CounterClockwise : CurveOrientation.Clockwise;
        }

        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed) return PointContainment.Unset;
            var ring = V.Select(p => ToPlane(plane, p)).ToList();
            var q = ToPlane(plane, testPoint);
            double tol = Math.Max(tolerance, 1e-12);
            bool inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                var a = ring[i]; var b = ring[j];
                if (SegmentDistance2d(q, a, b) <= tol) return PointContainment.Coincident;
                if ((a.Y > q.Y) != (b.Y > q.Y))
                {
                    double x = a.X + (q.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y);
                    if (q.X < x) inside = !inside;
                }
            }
            return inside ? PointContainment.Inside : PointContainment.Outside;
        }

        internal static Point2d ToPlane(Plane plane, Point3d p)
        {
            var d = p - plane.Origin;
            return new Point2d(d * plane.XAxis, d * plane.YAxis);
        }

        internal static double SegmentDistance2d(Point2d p, Point2d a, Point2d b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double l2 = dx * dx + dy * dy;
            double t = l2 == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2, 0, 1);
            double x = a.X + t * dx - p.X, y = a.Y + t * dy - p.Y;
            return Math.Sqrt(x * x + y * y);
        }

        // ---- editing ------------------------------------------------------------------------

        public bool Reverse()
        {
            if (V.Count < 2) return false;
            double t0 = P[0], t1 = P[P.Count - 1];
            V.Reverse();
            var np = new List<double>(P.Count);
            for (int i = P.Count - 1; i >= 0; i--) np.Add(t0 + t1 - P[i]);
            P = np;
            OnShapeChanged();
            return true;
        }

        /// <summary>Called after the vertices changed, for kinds that keep their own description.</summary>
        internal virtual void OnShapeChanged() { }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < V.Count; i++) V[i] = xform.Apply(V[i]);
            OnTransformed(xform);
            return true;
        }

        internal virtual void OnTransformed(Transform xform) { }

        internal override IEnumerable<Point3d> BoxPoints() => V;

        protected override GeometryBase DuplicateGeometry() => Clone();
        public Curve DuplicateCurve() => (Curve)Duplicate();

        /// <summary>The straight segments of the curve, one line curve each.</summary>
        public Curve[] DuplicateSegments()
        {
            var r = new List<Curve>();
            for (int i = 0; i < V.Count - 1; i++)
                if (V[i].DistanceTo(V[i + 1]) > 0) r.Add(new LineCurve(V[i], V[i + 1]));
            return r.ToArray();
        }

        public NurbsCurve ToNurbsCurve()
        {
            var n = new NurbsCurve(V, !IsPolylineShaped);
            n.P = new List<double>(P);
            return n;
        }

        /// <summary>The polyline of the curve (the sampling parameters only change how finely arcs were sampled: not at all here).</summary>
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
            => V.Count >= 2 ? new PolylineCurve(V) : null;

        /// <summary>
        /// All sampling arguments are ignored and the stored vertices are returned as they stand;
        /// in RhinoCommon these arguments control how finely the curve is approximated.
        /// </summary>
        public PolylineCurve ToPolyline(int mainSegmentCount, int subSegmentCount, double maxAngleRadians, double maxChordLengthRatio,
            double maxAspectRatio, double tolerance, double minEdgeLength, double maxEdgeLength, bool keepStartPoint)
            => V.Count >= 2 ? new PolylineCurve(V) : null;

        /// <summary>Removes vertices that lie on the straight line through their neighbours.</summary>
        public Curve Simplify(CurveSimplifyOptions options, double distanceTolerance, double angleToleranceRadians)
        {
            // The options and the angle tolerance are never read here; only the distance tolerance
            // is used, to drop collinear vertices, whereas RhinoCommon applies the requested
            // option flags.
            if (V.Count < 3) return null;
            var pts = RemoveCollinear(V, distanceTolerance, IsClosed);
            if (pts.Count == V.Count) return null;
            return FromPoints(pts, false, this);
        }

        internal static List<Point3d> RemoveCollinear(IList<Point3d> input, double tol, bool closed)
        {
            var pts = new List<Point3d>();
            foreach (var p in input) if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(p) > tol) pts.Add(p);
            if (closed && pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) <= tol) pts[pts.Count - 1] = pts[0];
            bool changed = true;
            while (changed && pts.Count > (closed ? 4 : 2))
            {
                changed = false;
                int n = pts.Count;
                for (int i = 1; i < n - 1; i++)
                {
                    if (new Line(pts[i - 1], pts[i + 1]).DistanceTo(pts[i], true) <= tol)
                    {
                        pts.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
                if (!changed && closed && pts.Count > 4)
                {
                    // The seam vertex itself.
                    if (new Line(pts[pts.Count - 2], pts[1]).DistanceTo(pts[0], true) <= tol)
                    {
                        pts.RemoveAt(0);
                        pts[pts.Count - 1] = pts[0];
                        changed = true;
                    }
                }
            }
            return pts;
        }

        public Curve Trim(Interval domain) => Trim(domain.T0, domain.T1);

        /// <summary>The part between two parameters; on a closed curve t0 &gt; t1 takes the part across the seam.</summary>
        public Curve Trim(double t0, double t1)
        {
            if (V.Count < 2) return null;
            var d = Domain;
            t0 = Math.Clamp(t0, d.Min, d.Max);
            t1 = Math.Clamp(t1, d.Min, d.Max);
            if (Math.Abs(t1 - t0) <= 1e-12) return null;
            List<Point3d> pts; List<double> prm;
            if (t0 < t1) (pts, prm) = Sub(t0, t1);
            else
            {
                if (!IsClosed) return null;
                var (a, ap) = Sub(t0, d.T1);
                var (b, bp) = Sub(d.T0, t1);
                pts = new List<Point3d>(a); prm = new List<double>(ap);
                double shift = d.Length;
                for (int i = 1; i < b.Count; i++) { pts.Add(b[i]); prm.Add(bp[i] + shift); }
            }
            var c = MakeLike(pts, prm);
            return c;
        }

        /// <summary>Vertices and parameters between t0 &lt; t1.</summary>
        internal (List<Point3d>, List<double>) Sub(double t0, double t1)
        {
            var pts = new List<Point3d> { PointAt(t0) };
            var prm = new List<double> { t0 };
            for (int i = 0; i < V.Count; i++)
                if (P[i] > t0 + 1e-14 && P[i] < t1 - 1e-14) { pts.Add(V[i]); prm.Add(P[i]); }
            pts.Add(PointAt(t1)); prm.Add(t1);
            return (pts, prm);
        }

        /// <summary>A piece of this curve keeping its kind where that makes sense.</summary>
        internal virtual Curve MakeLike(List<Point3d> pts, List<double> prm)
        {
            Curve c = IsPolylineShaped ? (pts.Count == 2 && this is LineCurve ? new LineCurve(pts[0], pts[1]) : new PolylineCurve(pts)) : new NurbsCurve(pts, true);
            c.P = prm;
            return c;
        }

        public Curve[] Split(double t) => Split(new[] { t });

        public Curve[] Split(IEnumerable<double> t)
        {
            if (V.Count < 2) return Array.Empty<Curve>();
            var d = Domain;
            var ts = t.Where(x => x > d.Min + 1e-12 && x < d.Max - 1e-12).Distinct().OrderBy(x => x).ToList();
            if (ts.Count == 0) return IsClosed && t.Any() ? new[] { Trim(t.First(), t.First()) ?? DuplicateCurve() } : new[] { DuplicateCurve() };
            var r = new List<Curve>();
            if (IsClosed)
            {
                for (int i = 0; i < ts.Count - 1; i++) { var c = Trim(ts[i], ts[i + 1]); if (c != null) r.Add(c); }
                var wrap = ts.Count == 1 ? ChangeSeam(ts[0]) : Trim(ts[ts.Count - 1], ts[0]);
                if (wrap != null) r.Add(wrap);
                return r.ToArray();
            }
            double prev = d.T0;
            foreach (var x in ts) { var c = Trim(prev, x); if (c != null) r.Add(c); prev = x; }
            var last = Trim(prev, d.T1); if (last != null) r.Add(last);
            return r.ToArray();
        }

        /// <summary>A closed curve started at parameter t.</summary>
        internal Curve ChangeSeam(double t)
        {
            var d = Domain;
            var (a, ap) = Sub(t, d.T1);
            var (b, bp) = Sub(d.T0, t);
            var pts = new List<Point3d>(a); var prm = new List<double>(ap);
            for (int i = 1; i < b.Count; i++) { pts.Add(b[i]); prm.Add(bp[i] + d.Length); }
            return MakeLike(pts, prm);
        }

        /// <summary>Lengthens the curve along its end tangents.</summary>
        public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            if (V.Count < 2 || IsClosed || length <= 0) return null;
            var pts = new List<Point3d>(V);
            if (side == CurveEnd.Start || side == CurveEnd.Both)
            {
                var tan = TangentAtStart;
                pts[0] = pts[0] - tan * length;
            }
            if (side == CurveEnd.End || side == CurveEnd.Both)
            {
                var tan = TangentAtEnd;
                pts[pts.Count - 1] = pts[pts.Count - 1] + tan * length;
            }
            return FromPoints(pts, true, this);
        }

        // ---- division -----------------------------------------------------------------------

        /// <summary>Parameters of points at equal lengths; a closed curve gives segmentCount points, an open one segmentCount+1 with the ends.</summary>
        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1 || V.Count < 2) return null;
            double len = GetLength();
            if (len <= 0) return null;
            var r = new List<double>();
            bool closed = IsClosed;
            int last = closed ? segmentCount - 1 : segmentCount;
            for (int i = 0; i <= last; i++)
            {
                if (!includeEnds && (i == 0 || (!closed && i == segmentCount))) continue;
                r.Add(ParameterAtLength(len * i / segmentCount));
            }
            return r.ToArray();
        }

        // ---- offsets, booleans, joins (see Nts.cs) --------------------------------------------

        /// <summary>
        /// Offset in a plane. A positive distance goes to the right of the curve's direction seen
        /// from the plane's normal, so a counter-clockwise closed curve grows and a clockwise one shrinks.
        /// </summary>
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
            => NtsOps.Offset(this, plane, distance, tolerance, cornerStyle);

        public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves, double tolerance) => NtsOps.Boolean(curves, null, NtsOps.Op.Union, tolerance);

        public static Curve[] CreateBooleanIntersection(Curve curveA, Curve curveB, double tolerance) =>
            NtsOps.Boolean(new[] { curveA }, new[] { curveB }, NtsOps.Op.Intersection, tolerance);

        public static Curve[] CreateBooleanDifference(Curve curveA, Curve curveB, double tolerance) =>
            NtsOps.Boolean(new[] { curveA }, new[] { curveB }, NtsOps.Op.Difference, tolerance);

        public static Curve[] CreateBooleanDifference(Curve curveA, IEnumerable<Curve> subtractors, double tolerance) =>
            NtsOps.Boolean(new[] { curveA }, subtractors, NtsOps.Op.Difference, tolerance);
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) => JoinCurves(inputCurves, joinTolerance, false);

        /// <summary>Chains curves whose ends meet within the tolerance (reversing pieces unless the direction is kept).</summary>
        internal static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection)
        {
            var pool = inputCurves.Where(c => c != null && c.V.Count >= 2).Select(c => c.DuplicateCurve()).ToList();
            double tol = Math.Max(joinTolerance, 2.3283064365386963e-10);
            var result = new List<Curve>();
            while (pool.Count > 0)
            {
                var chain = new List<Curve> { pool[0] };
                pool.RemoveAt(0);
                bool grown = true;
                while (grown && !ChainClosed(chain, tol))
                {
                    grown = false;
                    var end = chain[chain.Count - 1].PointAtEnd;
                    var start = chain[0].PointAtStart;
                    for (int i = 0; i < pool.Count; i++)
                    {
                        var c = pool[i];
                        if (c.PointAtStart.DistanceTo(end) <= tol) { chain.Add(c); }
                        else if (!preserveDirection && c.PointAtEnd.DistanceTo(end) <= tol) { c.Reverse(); chain.Add(c); }
                        else if (c.PointAtEnd.DistanceTo(start) <= tol) { chain.Insert(0, c); }
                        else if (!preserveDirection && c.PointAtStart.DistanceTo(start) <= tol) { c.Reverse(); chain.Insert(0, c); }
                        else continue;
                        pool.RemoveAt(i);
                        grown = true;
                        break;
                    }
                }
                result.Add(chain.Count == 1 ? chain[0] : Concatenate(chain, tol));
            }
            return result.ToArray();
        }

        static bool ChainClosed(List<Curve> chain, double tol) =>
            chain.Count > 1 ? chain[0].PointAtStart.DistanceTo(chain[chain.Count - 1].PointAtEnd) <= tol : chain[0].IsClosed;

        /// <summary>One curve from pieces that meet end to start: a polyline when every piece is straight-segmented, else a polycurve.</summary>
        internal static Curve Concatenate(List<Curve> chain, double tol)
        {
            if (chain.All(c => c is LineCurve || c is PolylineCurve || (c is PolyCurve pc && pc.IsPolylineShaped) || (c is NurbsCurve && c.IsPolylineShaped)))
            {
                var pts = new List<Point3d>(chain[0].V);
                for (int i = 1; i < chain.Count; i++)
                {
                    pts[pts.Count - 1] = chain[i].V[0];
                    pts.AddRange(chain[i].V.Skip(1));
                }
                if (pts[0].DistanceTo(pts[pts.Count - 1]) <= tol) pts[pts.Count - 1] = pts[0];
                return new PolylineCurve(pts);
            }
            var poly = new PolyCurve();
            foreach (var c in chain) poly.Append(c);
            if (poly.V.Count > 2 && poly.V[0].DistanceTo(poly.V[poly.V.Count - 1]) <= tol) poly.CloseSeam();
            return poly;
        }

        /// <summary>Rounds every corner that turns by more than the angle tolerance with an arc of the given radius.</summary>
        public static Curve CreateFilletCornersCurve(Curve curve, double radius, double tolerance, double angleTolerance)
        {
            // The fillets come out as sampled vertices inside a single polyline curve, not as arc
            // segments the way RhinoCommon builds them.
            if (curve == null || curve.V.Count < 3 || radius <= 0) return null;
            var pts = RemoveCollinear(curve.V, Math.Max(tolerance, 1e-12), curve.IsClosed);
            bool closed = curve.IsClosed;
            var corners = closed ? pts.Take(pts.Count - 1).ToList() : pts;
            int n = corners.Count;
            var outPts = new List<Point3d>();
            for (int i = 0; i < n; i++)
            {
                bool end = !closed && (i == 0 || i == n - 1);
                var c = corners[i];
                if (end) { outPts.Add(c); continue; }
                var a = corners[(i - 1 + n) % n];
                var b = corners[(i + 1) % n];
                var arc = FilletArc(a, c, b, radius, angleTolerance);
                if (arc == null) { outPts.Add(c); continue; }
                outPts.AddRange(arc);
            }
            if (closed) outPts.Add(outPts[0]);
            return outPts.Count >= 2 ? new PolylineCurve(outPts) : null;
        }

        /// <summary>Sampled arc of a fillet at corner c between the segments to a and b, or null.</summary>
        internal static List<Point3d>? FilletArc(Point3d a, Point3d c, Point3d b, double radius, double angleTolerance)
        {
            var u = a - c; var w = b - c;
            double lu = u.Length, lw = w.Length;
            if (lu <= 0 || lw <= 0) return null;
            u /= lu; w /= lw;
            double cos = Math.Clamp(u * w, -1, 1);
            double inner = Math.Acos(cos);
            double turn = Math.PI - inner;
            if (turn <= Math.Max(angleTolerance, 1e-9) || inner < 1e-9) return null;
            double dist = radius / Math.Tan(inner / 2);
            if (dist > lu || dist > lw) return null;
            var p0 = c + u * dist; var p1 = c + w * dist;
            var bis = u + w; bis.Unitize();
            var center = c + bis * (radius / Math.Sin(inner / 2));
            var x = p0 - center; x.Unitize();
            var normal = Vector3d.CrossProduct(p0 - center, p1 - center);
            if (!normal.Unitize()) return null;
            var plane = new Plane(center, x, Vector3d.CrossProduct(normal, x));
            return Arc.Sample(plane, radius, 0, turn);
        }

        /// <summary>Fillet between two curves near the picked points: trimmed curves and the arc, joined into one when asked.</summary>
        public static Curve[] CreateFilletCurves(Curve curve0, Point3d point0, Curve curve1, Point3d point1, double radius,
            bool join, bool trim, bool arcExtension, double tolerance, double angleTolerance)
        {
            // The arcExtension argument is never read, and the fillet is returned as a polyline
            // curve of samples rather than an arc curve as in RhinoCommon.
            if (curve0 == null || curve1 == null || radius <= 0) return Array.Empty<Curve>();
            // Corner: intersection of the two segments nearest the picked points, taken as infinite lines.
            curve0.ClosestPoint(point0, out double t0);
            curve1.ClosestPoint(point1, out double t1);
            int s0 = curve0.SegmentIndex(t0), s1 = curve1.SegmentIndex(t1);
            var l0 = new Line(curve0.V[s0], curve0.V[s0 + 1]);
            var l1 = new Line(curve1.V[s1], curve1.V[s1 + 1]);
            if (!Intersect.Intersection.LineLine(l0, l1, out double a, out double b)) return Array.Empty<Curve>();
            var corner = l0.PointAt(a);
            // Keep, on each curve, the side holding the picked point.
            var d0 = point0 - corner; var d1 = point1 - corner;
            if (d0.IsTiny(1e-12)) d0 = l0.Direction; if (d1.IsTiny(1e-12)) d1 = l1.Direction;
            var arc = FilletArc(corner + d0, corner, corner + d1, radius, angleTolerance);
            if (arc == null) return Array.Empty<Curve>();
            var arcCurve = new PolylineCurve(arc);
            if (!trim) return new Curve[] { arcCurve };
            var c0 = TrimToward(curve0, arc[0], point0);
            var c1 = TrimToward(curve1, arc[arc.Count - 1], point1);
            var pieces = new List<Curve>();
            if (c0 != null) pieces.Add(c0);
            pieces.Add(arcCurve);
            if (c1 != null) pieces.Add(c1);
            if (join) return JoinCurves(pieces, Math.Max(tolerance, 1e-9));
            return pieces.ToArray();
        }

        static Curve? TrimToward(Curve c, Point3d cut, Point3d keep)
        {
            var ext = c.Extend(CurveEnd.Both, c.GetLength() + cut.DistanceTo(c.PointAtStart) + cut.DistanceTo(c.PointAtEnd), CurveExtensionStyle.Line) ?? c;
            ext.ClosestPoint(cut, out double tc);
            ext.ClosestPoint(keep, out double tk);
            var piece = tk < tc ? ext.Trim(ext.Domain.T0, tc) : ext.Trim(tc, ext.Domain.T1);
            if (piece == null) return null;
            // Remove the extension beyond the original curve on the kept side.
            c.ClosestPoint(piece.PointAtStart, out double a);
            c.ClosestPoint(piece.PointAtEnd, out double b);
            var startOnC = c.PointAt(a); var endOnC = c.PointAt(b);
            if (tk < tc) { piece.ClosestPoint(startOnC, out double s); return piece.Trim(s, piece.Domain.T1); }
            piece.ClosestPoint(endOnC, out double e);
            return piece.Trim(piece.Domain.T0, e);
        }
    }

    /// <summary>
    /// Only All is defined in this stub; RhinoCommon also has None and the individual flags whose
    /// combination gives this value.
    /// </summary>
    public enum CurveSimplifyOptions
    {
        All = 63,
    }

    /// <summary>A polyline curve; its parameter runs from 0 by one per vertex.</summary>
    public class PolylineCurve : Curve
    {
        internal PolylineCurve() { }
        public PolylineCurve(IEnumerable<Point3d> points) { SetPoints(points); }
        public PolylineCurve(Polyline polyline) { SetPoints(polyline); }

        public int PointCount => V.Count;

        public Polyline ToPolyline() => new Polyline(V);

        internal override Curve Clone() { var c = new PolylineCurve(); c.V = new List<Point3d>(V); c.P = new List<double>(P); return c; }
    }

    /// <summary>A straight line curve; its parameter runs from 0 to its length.</summary>
    public class LineCurve : Curve
    {
        public LineCurve(Line line) : this(line.From, line.To) { }
        public LineCurve(Point3d from, Point3d to)
        {
            SetPoints(new[] { from, to }, new[] { 0.0, from.DistanceTo(to) });
        }

        internal override Curve Clone() { var c = new LineCurve(V[0], V[V.Count - 1]); c.P = new List<double>(P); return c; }
    }

    /// <summary>A spline curve, held as points on it (its control polygon when of degree one).</summary>
    public class NurbsCurve : Curve
    {
        readonly bool _smooth;

        internal NurbsCurve(IEnumerable<Point3d> points, bool smooth)
        {
            _smooth = smooth;
            SetPoints(points);
        }

        internal override bool IsPolylineShaped => !_smooth;

        // The stand-in keeps a spline as points on it: those are its control points, of weight one,
        // and its parameters at them are its knots.
        public bool IsRational => false;
        /// <summary>
        /// This is fixed at false, even after Create with periodic set; in RhinoCommon a curve
        /// created as periodic reports true.
        /// </summary>
        public bool IsPeriodic => false;
        public Collections.NurbsCurvePointList Points => new Collections.NurbsCurvePointList(V);
        /// <summary>
        /// Because the knots are the vertex parameters, Knots.Count equals Points.Count here,
        /// whereas in RhinoCommon the knot count is the control point count plus the degree minus
        /// one.
        /// </summary>
        public Collections.NurbsCurveKnotList Knots => new Collections.NurbsCurveKnotList(P);

        /// <summary>A clamped uniform B-spline through control points, sampled densely; degree one is the control polygon.</summary>
        public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> points)
        {
            var cv = points?.ToList() ?? new List<Point3d>();
            if (cv.Count < 2 || degree < 1) return null;
            if (degree == 1) return new NurbsCurve(cv, false);
            int p = Math.Min(degree, cv.Count - 1);
            if (periodic)
            {
                for (int i = 0; i < p; i++) cv.Add(cv[i]);
            }
            int n = cv.Count - 1;
            var knots = new double[n + p + 2];
            for (int i = 0; i < knots.Length; i++)
            {
                if (periodic) knots[i] = i;
                else knots[i] = i <= p ? 0 : i >= n + 1 ? n - p + 1 : i - p;
            }
            double u0 = knots[p], u1 = knots[n + 1];
            int samples = Math.Max(16, 8 * (n - p + 1) * p);
            var pts = new List<Point3d>(samples + 1);
            for (int s = 0; s <= samples; s++)
            {
                double u = u0 + (u1 - u0) * s / samples;
                if (s == samples) u = u1 - 1e-12 * Math.Max(1, u1 - u0);
                pts.Add(DeBoor(cv, knots, p, u));
            }
            if (!periodic) { pts[0] = cv[0]; pts[pts.Count - 1] = cv[cv.Count - 1]; }
            else pts[pts.Count - 1] = pts[0];
            // The Points of the result are the dense samples, not the cv passed in, unlike
            // RhinoCommon, where Points returns the given control points.
            return new NurbsCurve(pts, true);
        }

        static Point3d DeBoor(List<Point3d> cv, double[] knots, int p, double u)
        {
            int n = cv.Count - 1;
            int k = p;
            while (k < n && u >= knots[k + 1]) k++;
            var d = new Point3d[p + 1];
            for (int j = 0; j <= p; j++) d[j] = cv[k - p + j];
            for (int r = 1; r <= p; r++)
                for (int j = p; j >= r; j--)
                {
                    int i = k - p + j;
                    double den = knots[i + p - r + 1] - knots[i];
                    double a = den == 0 ? 0 : (u - knots[i]) / den;
                    d[j] = new Point3d((1 - a) * d[j - 1].X + a * d[j].X, (1 - a) * d[j - 1].Y + a * d[j].Y, (1 - a) * d[j - 1].Z + a * d[j].Z);
                }
            return d[p];
        }

        internal override Curve Clone() { var c = new NurbsCurve(V, _smooth); c.P = new List<double>(P); return c; }
    }

    /// <summary>An arc or circle; sampled into segments, its parameter is the angle.</summary>
    public class ArcCurve : Curve
    {
        public ArcCurve(Arc arc)
        {
            Arc = arc;
            var pts = Arc.Sample(arc.Plane, arc.Radius, arc.AngleDomain.T0, arc.AngleDomain.T1);
            var prm = Enumerable.Range(0, pts.Count).Select(i => arc.AngleDomain.T0 + arc.Angle * i / (pts.Count - 1));
            SetPoints(pts, prm);
        }

        internal Arc Arc { get; private set; }

        internal override bool IsPolylineShaped => false;

        internal override void OnTransformed(Transform xform)
        {
            var pl = Arc.Plane;
            pl.Transform(xform);
            var a = Arc; a.Plane = pl;
            var r = xform.Apply(Arc.Plane.PointAt(Arc.Radius, 0)).DistanceTo(xform.Apply(Arc.Plane.Origin));
            a.Radius = r;
            Arc = a;
        }

        internal override Curve Clone()
        {
            var c = (ArcCurve)MemberwiseClone();
            c.V = new List<Point3d>(V); c.P = new List<double>(P);
            return c;
        }
    }

    /// <summary>A chain of curves joined end to start.</summary>
    public class PolyCurve : Curve
    {
        readonly List<Curve> _segments = new List<Curve>();

        internal PolyCurve() { }

        public int SegmentCount => _segments.Count;
        public Curve SegmentCurve(int index) => index >= 0 && index < _segments.Count ? _segments[index] : null;

        internal override bool IsPolylineShaped => _segments.All(s => s.IsPolylineShaped);

        internal bool Append(Curve curve)
        {
            if (curve == null || curve.V.Count < 2) return false;
            var c = curve.DuplicateCurve();
            if (c is PolyCurve pc) { foreach (var s in pc._segments) Append(s); return true; }
            // Each segment follows on from the previous one in parameter.
            double shift = _segments.Count == 0 ? 0 : P[P.Count - 1];
            var d = c.Domain;
            for (int i = 0; i < c.P.Count; i++) c.P[i] = c.P[i] - d.T0 + shift;
            _segments.Add(c);
            Rebuild();
            return true;
        }

        public Curve[] Explode() => _segments.Select(s => s.DuplicateCurve()).ToArray();

        internal void CloseSeam()
        {
            var last = _segments[_segments.Count - 1];
            last.V[last.V.Count - 1] = _segments[0].V[0];
            Rebuild();
        }

        void Rebuild()
        {
            V = new List<Point3d>(); P = new List<double>();
            foreach (var s in _segments)
            {
                int start = V.Count == 0 ? 0 : 1;
                for (int i = start; i < s.V.Count; i++) { V.Add(s.V[i]); P.Add(s.P[i]); }
            }
        }

        /// <summary>
        /// After a reversal this stub leaves one polyline segment, so SegmentCount drops to one and
        /// arc segments lose their kind; RhinoCommon keeps the segments and reverses each one.
        /// </summary>
        internal override void OnShapeChanged()
        {
            // Reversal or a seam change: the segments are rebuilt from the vertex chain as one piece.
            _segments.Clear();
            var c = IsPolylineShapedFromVertices();
            c.P = new List<double>(P);
            _segments.Add(c);
        }

        Curve IsPolylineShapedFromVertices() => new PolylineCurve(V);

        internal override void OnTransformed(Transform xform)
        {
            foreach (var s in _segments) s.Transform(xform);
        }

        internal override Curve Clone()
        {
            var c = new PolyCurve();
            foreach (var s in _segments) c._segments.Add(s.DuplicateCurve());
            c.V = new List<Point3d>(V); c.P = new List<double>(P);
            return c;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    using System.Collections;

    public class NurbsCurvePointList : IEnumerable<ControlPoint>
    {
        readonly List<Point3d> _pts;
        internal NurbsCurvePointList(List<Point3d> pts) { _pts = pts; }
        public int Count => _pts.Count;
        public IEnumerator<ControlPoint> GetEnumerator() => _pts.Select(p => new ControlPoint(p)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NurbsCurveKnotList : IEnumerable<double>
    {
        readonly List<double> _k;
        internal NurbsCurveKnotList(List<double> knots) { _k = knots; }
        public int Count => _k.Count;
        public IEnumerator<double> GetEnumerator() => _k.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Geometry
{
    public struct ControlPoint
    {
        internal ControlPoint(Point3d pt) { Location = pt; Weight = 1.0; }
        public Point3d Location { get; set; }
        public double Weight { get; set; }
    }
}
