// Part of the stand-in for the Rhino host (RhinoCommon): planes.
namespace Rhino.Geometry
{
    public enum PlaneFitResult
    {
        Failure = -1,
        Success = 0,
        Inexact = 1,
    }

    public struct Plane : IEquatable<Plane>
    {
        Point3d _origin;
        Vector3d _x, _y, _z;

        public Point3d Origin { get => _origin; set => _origin = value; }
        public Vector3d XAxis { get => _x; set => _x = value; }
        public Vector3d YAxis { get => _y; set => _y = value; }
        public Vector3d ZAxis { get => _z; set => _z = value; }
        public Vector3d Normal => _z;
        public double OriginZ { get => _origin.Z; set => _origin.Z = value; }

        /// <summary>Plane through a point with the given normal; the x axis is chosen horizontal where it can be.</summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            _origin = origin;
            var z = normal;
            z.Unitize();
            var x = Vector3d.CrossProduct(Vector3d.ZAxis, z);
            if (x.IsTiny(1e-12)) x = Vector3d.XAxis;
            x.Unitize();
            var y = Vector3d.CrossProduct(z, x);
            y.Unitize();
            _x = x; _y = y; _z = z;
        }

        /// <summary>Plane from an origin and two directions; the y axis is made perpendicular to the x axis.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            _origin = origin;
            var x = xDirection; x.Unitize();
            var z = Vector3d.CrossProduct(xDirection, yDirection); z.Unitize();
            var y = Vector3d.CrossProduct(z, x); y.Unitize();
            _x = x; _y = y; _z = z;
        }

        /// <summary>Plane through three points: origin, a point on the x axis, a point in the xy plane.</summary>
        public Plane(Point3d origin, Point3d xPoint, Point3d yPoint) : this(origin, xPoint - origin, yPoint - origin) { }

        public static Plane WorldXY => new Plane { _origin = Point3d.Origin, _x = Vector3d.XAxis, _y = Vector3d.YAxis, _z = Vector3d.ZAxis };
        public static Plane Unset => new Plane { _origin = Point3d.Unset, _x = Vector3d.Unset, _y = Vector3d.Unset, _z = Vector3d.Unset };

        /// <summary>
        /// Only finite values and unit axis lengths are checked here; RhinoCommon's IsValid also
        /// requires the three axes to form a right-handed orthonormal frame, so skewed axes of unit
        /// length pass here but not there.
        /// </summary>
        public bool IsValid =>
            _origin.IsValid && _x.IsValid && _y.IsValid && _z.IsValid &&
            Math.Abs(_z.Length - 1) < 1e-6 && Math.Abs(_x.Length - 1) < 1e-6 && Math.Abs(_y.Length - 1) < 1e-6;

        internal Point3d PointAt(double u, double v) => _origin + u * _x + v * _y;
        public Point3d PointAt(double u, double v, double w) => _origin + u * _x + v * _y + w * _z;

        public bool ClosestParameter(Point3d testPoint, out double s, out double t)
        {
            var d = testPoint - _origin;
            s = d * _x;
            t = d * _y;
            return IsValid;
        }

        internal Point3d ClosestPoint(Point3d testPoint)
        {
            ClosestParameter(testPoint, out double s, out double t);
            return PointAt(s, t);
        }

        /// <summary>Signed distance from the plane (positive on the normal's side).</summary>
        public double DistanceTo(Point3d testPoint) => (testPoint - _origin) * _z;

        internal bool RemapToPlaneSpace(Point3d ptSample, out Point3d ptPlane)
        {
            var d = ptSample - _origin;
            ptPlane = new Point3d(d * _x, d * _y, d * _z);
            return IsValid;
        }

        internal void Flip()
        {
            (_x, _y) = (_y, _x);
            _z = -_z;
        }

        internal bool Transform(Transform xform)
        {
            var o = xform.Apply(_origin);
            var px = xform.Apply((_origin + _x));
            var py = xform.Apply((_origin + _y));
            var p = new Plane(o, px - o, py - o);
            this = p;
            return IsValid;
        }

        /// <summary>Least squares plane through the points (normal: eigenvector of the smallest eigenvalue of the covariance).</summary>
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane)
            => FitPlaneToPoints(points, out plane, out _);

        internal static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane, out double maximumDeviation)
        {
            var pts = points?.ToList() ?? new List<Point3d>();
            plane = Unset;
            maximumDeviation = 0;
            if (pts.Count < 3) return PlaneFitResult.Failure;
            double cx = 0, cy = 0, cz = 0;
            foreach (var p in pts) { cx += p.X; cy += p.Y; cz += p.Z; }
            cx /= pts.Count; cy /= pts.Count; cz /= pts.Count;
            var c = new double[3, 3];
            foreach (var p in pts)
            {
                double dx = p.X - cx, dy = p.Y - cy, dz = p.Z - cz;
                c[0, 0] += dx * dx; c[0, 1] += dx * dy; c[0, 2] += dx * dz;
                c[1, 1] += dy * dy; c[1, 2] += dy * dz; c[2, 2] += dz * dz;
            }
            c[1, 0] = c[0, 1]; c[2, 0] = c[0, 2]; c[2, 1] = c[1, 2];
            var n = SmallestEigenvector(c);
            if (n.IsTiny(1e-15)) return PlaneFitResult.Failure;
            if (n.Z < 0 || (n.Z == 0 && (n.Y < 0 || (n.Y == 0 && n.X < 0)))) n = -n;
            plane = new Plane(new Point3d(cx, cy, cz), n);
            foreach (var p in pts) maximumDeviation = Math.Max(maximumDeviation, Math.Abs(plane.DistanceTo(p)));
            return maximumDeviation <= 1e-9 ? PlaneFitResult.Success : PlaneFitResult.Inexact;
        }

        // Jacobi rotations on a symmetric 3x3 matrix.
        static Vector3d SmallestEigenvector(double[,] m)
        {
            var a = (double[,])m.Clone();
            var v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int sweep = 0; sweep < 50; sweep++)
            {
                double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
                if (off < 1e-18) break;
                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (Math.Abs(a[p, q]) < 1e-300) continue;
                        double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        double t = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        if (theta == 0) t = 1;
                        double cs = 1 / Math.Sqrt(t * t + 1), sn = t * cs;
                        for (int k = 0; k < 3; k++)
                        {
                            double akp = a[k, p], akq = a[k, q];
                            a[k, p] = cs * akp - sn * akq; a[k, q] = sn * akp + cs * akq;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double apk = a[p, k], aqk = a[q, k];
                            a[p, k] = cs * apk - sn * aqk; a[q, k] = sn * apk + cs * aqk;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double vkp = v[k, p], vkq = v[k, q];
                            v[k, p] = cs * vkp - sn * vkq; v[k, q] = sn * vkp + cs * vkq;
                        }
                    }
            }
            int i = 0;
            if (a[1, 1] < a[i, i]) i = 1;
            if (a[2, 2] < a[i, i]) i = 2;
            var r = new Vector3d(v[0, i], v[1, i], v[2, i]);
            r.Unitize();
            return r;
        }

        public bool Equals(Plane other) => _origin == other._origin && _x.Equals(other._x) && _y.Equals(other._y) && _z.Equals(other._z);
        public override bool Equals(object? obj) => obj is Plane p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(_origin, _x, _y, _z);
        public override string ToString() => $"Origin={_origin} XAxis={_x}, YAxis={_y}, ZAxis={_z}";
    }
}
