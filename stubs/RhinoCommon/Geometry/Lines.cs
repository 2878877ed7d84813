// Part of the stand-in for the Rhino host (RhinoCommon): lines, polylines, circles, arcs, rectangles and rays.
namespace Rhino.Collections
{
    using Rhino.Geometry;

    /// <summary>A list of points.</summary>
    public class Point3dList : List<Point3d>
    {
        internal Point3dList(int initialCapacity) : base(initialCapacity) { }
        internal Point3dList(IEnumerable<Point3d> collection) : base(collection) { }
        public Point3d Last => this[Count - 1];

        public BoundingBox BoundingBox => new BoundingBox(this);
    }
}

namespace Rhino.Geometry
{
    using Rhino.Collections;

    public struct Line : IEquatable<Line>
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }

        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public double Length => From.DistanceTo(To);
        public Vector3d Direction => To - From;
        public BoundingBox BoundingBox => new BoundingBox(new[] { From, To });

        public Point3d PointAt(double t) => From + t * (To - From);

        /// <summary>Parameter of the closest point on the infinite line.</summary>
        internal double ClosestParameter(Point3d testPoint)
        {
            var d = Direction;
            double dd = d * d;
            return dd == 0 ? 0 : ((testPoint - From) * d) / dd;
        }

        internal Point3d ClosestPoint(Point3d testPoint, bool limitToFiniteSegment)
        {
            double t = ClosestParameter(testPoint);
            if (limitToFiniteSegment) t = Math.Clamp(t, 0, 1);
            return PointAt(t);
        }

        public double DistanceTo(Point3d testPoint, bool limitToFiniteSegment) => ClosestPoint(testPoint, limitToFiniteSegment).DistanceTo(testPoint);

        public bool Equals(Line other) => From == other.From && To == other.To;
        public override bool Equals(object? obj) => obj is Line l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(From, To);
        public override string ToString() => $"{From},{To}";
    }

    /// <summary>An ordered list of points joined by straight segments.</summary>
    public class Polyline : Point3dList
    {
        public Polyline(int initialCapacity) : base(initialCapacity) { }
        public Polyline(IEnumerable<Point3d> collection) : base(collection) { }
        public bool IsClosed => Count >= 4 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance;

        public double Length
        {
            get
            {
                double l = 0;
                for (int i = 1; i < Count; i++) l += this[i - 1].DistanceTo(this[i]);
                return l;
            }
        }

        internal Line SegmentAt(int index) => new Line(this[index], this[index + 1]);

        /// <summary>Point at a parameter: the integer part is the segment index, the fraction the position on it.</summary>
        public Point3d PointAt(double t)
        {
            if (Count == 0) return Point3d.Unset;
            if (Count == 1) return this[0];
            int i = (int)Math.Floor(t);
            if (i < 0) i = 0;
            if (i > Count - 2) i = Count - 2;
            return SegmentAt(i).PointAt(t - i);
        }

        public PolylineCurve ToPolylineCurve() => new PolylineCurve(this);
    }

    public struct Circle
    {
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }

        internal Plane Plane { get; set; }
        internal double Radius { get; set; }
        internal bool IsValid => Plane.IsValid && Radius > 0 && RhinoMath.IsValidDouble(Radius);

        /// <summary>
        /// This gives a chain of straight pieces of at most five degrees each, with its end placed
        /// on its start, instead of the exact rational circle that RhinoCommon's ToNurbsCurve
        /// returns.
        /// </summary>
        public NurbsCurve ToNurbsCurve() => IsValid ? new NurbsCurve(Arc.Sample(Plane, Radius, 0, 2 * Math.PI), false) : null;
    }

    public struct Arc
    {
        /// <summary>Arc in a plane about the plane's origin, from its x axis through an angle in radians.</summary>
        public Arc(Plane plane, double radius, double angleRadians)
        {
            Plane = plane; Radius = radius; AngleDomain = new Interval(0, angleRadians);
        }

        internal Plane Plane { get; set; }
        internal double Radius { get; set; }
        internal Interval AngleDomain { get; set; }
        internal double Angle => AngleDomain.Length;
        public bool IsValid => Plane.IsValid && Radius > 0 && RhinoMath.IsValidDouble(Radius) && Angle != 0 && Math.Abs(Angle) <= 2 * Math.PI + 1e-12;

        /// <summary>Samples an arc into points, one segment per at most five degrees.</summary>
        internal static List<Point3d> Sample(Plane plane, double radius, double a0, double a1)
        {
            int n = Math.Max(4, (int)Math.Ceiling(Math.Abs(a1 - a0) / (Math.PI / 36)));
            var pts = new List<Point3d>(n + 1);
            for (int i = 0; i <= n; i++)
            {
                double a = a0 + (a1 - a0) * i / n;
                pts.Add(plane.PointAt(radius * Math.Cos(a), radius * Math.Sin(a)));
            }
            if (Math.Abs(Math.Abs(a1 - a0) - 2 * Math.PI) < 1e-12) pts[n] = pts[0];
            return pts;
        }
    }

    public struct Rectangle3d
    {
        public Rectangle3d(Plane plane, Interval width, Interval height) { Plane = plane; X = width; Y = height; }

        internal Plane Plane { get; set; }
        internal Interval X { get; set; }
        internal Interval Y { get; set; }
        internal double Width => Math.Abs(X.Length);
        internal double Height => Math.Abs(Y.Length);
        public double Area => Width * Height;
    }

    public struct Ray3d
    {
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }
        internal Point3d Position { get; set; }
        internal Vector3d Direction { get; set; }
        internal bool IsValid => Position.IsValid && Direction.IsValid && !Direction.IsZero;
        public Point3d PointAt(double t) => Position + t * Direction;
    }
}
