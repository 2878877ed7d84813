// Part of the stand-in for the Rhino host (RhinoCommon): intervals, axis-aligned bounding boxes and boxes.
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Interval : IEquatable<Interval>
    {
        public double T0 { get; set; }
        public double T1 { get; set; }

        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }

        /// <summary>
        /// Internal here, while RhinoCommon exposes Interval.Unset publicly.
        /// </summary>
        internal static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Mid => 0.5 * (T0 + T1);
        public double Length => T1 - T0;
        public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);

        public double ParameterAt(double normalizedParameter) => T0 + normalizedParameter * (T1 - T0);
        /// <summary>
        /// This and IncludesParameter are internal in this stub but public in RhinoCommon.
        /// </summary>
        internal double NormalizedParameterAt(double intervalParameter) => T1 == T0 ? 0 : (intervalParameter - T0) / (T1 - T0);
        internal bool IncludesParameter(double t) => t >= Min && t <= Max;

        public bool Equals(Interval other) => T0 == other.T0 && T1 == other.T1;
        public override bool Equals(object? obj) => obj is Interval i && Equals(i);
        public override int GetHashCode() => HashCode.Combine(T0, T1);
        public static bool operator ==(Interval a, Interval b) => a.Equals(b);
        public static bool operator !=(Interval a, Interval b) => !a.Equals(b);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", T0, T1);
    }

    public struct BoundingBox : IEquatable<BoundingBox>
    {
        Point3d _min, _max;

        public BoundingBox(Point3d min, Point3d max) { _min = min; _max = max; }
        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        {
            _min = new Point3d(minX, minY, minZ); _max = new Point3d(maxX, maxY, maxZ);
        }
        /// <summary>
        /// This constructor is internal here but public in RhinoCommon.
        /// </summary>
        internal BoundingBox(IEnumerable<Point3d> points)
        {
            this = Empty;
            if (points == null) return;
            foreach (var p in points) Union(p);
        }

        /// <summary>The empty box: invalid, and the neutral element of a union.</summary>
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);

        public Point3d Min { get => _min; set => _min = value; }
        public Point3d Max { get => _max; set => _max = value; }

        public bool IsValid => _min.IsValid && _max.IsValid && _min.X <= _max.X && _min.Y <= _max.Y && _min.Z <= _max.Z;
        public Point3d Center => new Point3d(0.5 * (_min.X + _max.X), 0.5 * (_min.Y + _max.Y), 0.5 * (_min.Z + _max.Z));
        public Vector3d Diagonal => _max - _min;

        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            _min = new Point3d(Math.Min(_min.X, other._min.X), Math.Min(_min.Y, other._min.Y), Math.Min(_min.Z, other._min.Z));
            _max = new Point3d(Math.Max(_max.X, other._max.X), Math.Max(_max.Y, other._max.Y), Math.Max(_max.Z, other._max.Z));
        }

        public void Union(Point3d point)
        {
            if (!point.IsValid) return;
            if (!IsValid) { _min = point; _max = point; return; }
            _min = new Point3d(Math.Min(_min.X, point.X), Math.Min(_min.Y, point.Y), Math.Min(_min.Z, point.Z));
            _max = new Point3d(Math.Max(_max.X, point.X), Math.Max(_max.Y, point.Y), Math.Max(_max.Z, point.Z));
        }

        public static BoundingBox Union(BoundingBox a, BoundingBox b) { var r = a; r.Union(b); return r; }

        /// <summary>The common part of two boxes, or Empty when they do not overlap.</summary>
        public static BoundingBox Intersection(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid || !b.IsValid) return Empty;
            var min = new Point3d(Math.Max(a._min.X, b._min.X), Math.Max(a._min.Y, b._min.Y), Math.Max(a._min.Z, b._min.Z));
            var max = new Point3d(Math.Min(a._max.X, b._max.X), Math.Min(a._max.Y, b._max.Y), Math.Min(a._max.Z, b._max.Z));
            var r = new BoundingBox(min, max);
            return r.IsValid ? r : Empty;
        }

        public void Inflate(double amount) => Inflate(amount, amount, amount);
        /// <summary>
        /// The per-axis Inflate is internal here but public in RhinoCommon.
        /// </summary>
        internal void Inflate(double xAmount, double yAmount, double zAmount)
        {
            if (!IsValid) return;
            _min = new Point3d(_min.X - xAmount, _min.Y - yAmount, _min.Z - zAmount);
            _max = new Point3d(_max.X + xAmount, _max.Y + yAmount, _max.Z + zAmount);
        }

        public bool Contains(Point3d point) => Contains(point, false);
        public bool Contains(Point3d point, bool strict)
        {
            if (!IsValid || !point.IsValid) return false;
            if (strict)
                return point.X > _min.X && point.X < _max.X && point.Y > _min.Y && point.Y < _max.Y && point.Z > _min.Z && point.Z < _max.Z;
            return point.X >= _min.X && point.X <= _max.X && point.Y >= _min.Y && point.Y <= _max.Y && point.Z >= _min.Z && point.Z <= _max.Z;
        }

        /// <summary>
        /// ClosestPoint is internal here but public in RhinoCommon.
        /// </summary>
        internal Point3d ClosestPoint(Point3d point) => new Point3d(
            Math.Clamp(point.X, _min.X, _max.X), Math.Clamp(point.Y, _min.Y, _max.Y), Math.Clamp(point.Z, _min.Z, _max.Z));

        /// <summary>The eight corners: bottom counter-clockwise from Min, then top.</summary>
        public Point3d[] GetCorners() => new[]
        {
            new Point3d(_min.X, _min.Y, _min.Z), new Point3d(_max.X, _min.Y, _min.Z),
            new Point3d(_max.X, _max.Y, _min.Z), new Point3d(_min.X, _max.Y, _min.Z),
            new Point3d(_min.X, _min.Y, _max.Z), new Point3d(_max.X, _min.Y, _max.Z),
            new Point3d(_max.X, _max.Y, _max.Z), new Point3d(_min.X, _max.Y, _max.Z),
        };

        public static bool operator ==(BoundingBox a, BoundingBox b) => a._min == b._min && a._max == b._max;
        public static bool operator !=(BoundingBox a, BoundingBox b) => !(a == b);
        public bool Equals(BoundingBox other) => this == other;
        public override bool Equals(object? obj) => obj is BoundingBox b && this == b;
        public override int GetHashCode() => HashCode.Combine(_min, _max);
        public override string ToString() => $"{_min} - {_max}";
    }

    /// <summary>A box spanned by three intervals along the axes of a plane.</summary>
    public struct Box
    {
        public Box(BoundingBox bbox)
        {
            Plane = Plane.WorldXY;
            X = new Interval(bbox.Min.X, bbox.Max.X);
            Y = new Interval(bbox.Min.Y, bbox.Max.Y);
            Z = new Interval(bbox.Min.Z, bbox.Max.Z);
        }

        /// <summary>
        /// This constructor is internal here but public in RhinoCommon.
        /// </summary>
        internal Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize)
        {
            Plane = basePlane; X = xSize; Y = ySize; Z = zSize;
        }

        public static Box Empty => new Box(Plane.WorldXY, new Interval(0, 0), new Interval(0, 0), new Interval(0, 0));

        /// <summary>
        /// Plane, X, Y and Z are internal here, so only this assembly can read or set them;
        /// RhinoCommon makes all four public properties.
        /// </summary>
        internal Plane Plane { get; set; }
        internal Interval X { get; set; }
        internal Interval Y { get; set; }
        internal Interval Z { get; set; }

        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid && Z.IsValid && X.Length != 0 && Y.Length != 0 && Z.Length != 0;

        public BoundingBox BoundingBox => new BoundingBox(GetCorners());

        /// <summary>The eight corners: bottom counter-clockwise, then top.</summary>
        internal Point3d[] GetCorners() => new[]
        {
            Plane.PointAt(X.Min, Y.Min, Z.Min), Plane.PointAt(X.Max, Y.Min, Z.Min),
            Plane.PointAt(X.Max, Y.Max, Z.Min), Plane.PointAt(X.Min, Y.Max, Z.Min),
            Plane.PointAt(X.Min, Y.Min, Z.Max), Plane.PointAt(X.Max, Y.Min, Z.Max),
            Plane.PointAt(X.Max, Y.Max, Z.Max), Plane.PointAt(X.Min, Y.Max, Z.Max),
        };
    }
}
