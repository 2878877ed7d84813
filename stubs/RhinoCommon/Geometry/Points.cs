// Part of the stand-in for the Rhino host (RhinoCommon): points and vectors with their plain maths.
using System.Diagnostics;
using System.Globalization;

namespace Rhino.Geometry
{
    [DebuggerDisplay("({X}, {Y}, {Z})")]
    public struct Point3d : IEquatable<Point3d>, IComparable<Point3d>
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Point3d p) { X = p.X; Y = p.Y; Z = p.Z; }

        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

        public double DistanceTo(Point3d other) => Math.Sqrt(DistanceToSquared(other));
        internal double DistanceToSquared(Point3d other)
        {
            double dx = X - other.X, dy = Y - other.Y, dz = Z - other.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator +(Point3d a, Vector3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator -(Point3d a, Vector3d b) => new Point3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Point3d p, double s) => new Point3d(p.X * s, p.Y * s, p.Z * s);
        public static Point3d operator /(Point3d p, double s) => new Point3d(p.X / s, p.Y / s, p.Z / s);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);

        public static implicit operator Point3d(Point3f p) => new Point3d(p.X, p.Y, p.Z);
        public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);
        public static explicit operator Point3d(Vector3d v) => new Point3d(v.X, v.Y, v.Z);

        public int CompareTo(Point3d other)
        {
            int c = X.CompareTo(other.X); if (c != 0) return c;
            c = Y.CompareTo(other.Y); if (c != 0) return c;
            return Z.CompareTo(other.Z);
        }

        public bool Equals(Point3d other) => this == other;
        public override bool Equals(object? obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    [DebuggerDisplay("({X}, {Y}, {Z})")]
    public struct Vector3d : IEquatable<Vector3d>
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        internal static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double SquareLength => X * X + Y * Y + Z * Z;
        internal bool IsZero => X == 0 && Y == 0 && Z == 0;
        public bool IsTiny(double tolerance) => Math.Abs(X) <= tolerance && Math.Abs(Y) <= tolerance && Math.Abs(Z) <= tolerance;

        public bool Unitize()
        {
            double len = Length;
            if (len <= 0 || !IsValid) return false;
            X /= len; Y /= len; Z /= len;
            return true;
        }

        /// <summary>
        /// Every vector is negated here and true is returned; RhinoCommon leaves an invalid vector
        /// unchanged and returns false.
        /// </summary>
        public bool Reverse() { X = -X; Y = -Y; Z = -Z; return true; }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static double Multiply(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d v, double s) => new Vector3d(v.X * s, v.Y * s, v.Z * s);
        public static Vector3d operator *(double s, Vector3d v) => new Vector3d(v.X * s, v.Y * s, v.Z * s);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator /(Vector3d v, double s) => new Vector3d(v.X / s, v.Y / s, v.Z / s);

        public static implicit operator Vector3d(Vector3f v) => new Vector3d(v.X, v.Y, v.Z);

        public bool Equals(Vector3d other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object? obj) => obj is Vector3d v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    [DebuggerDisplay("({X}, {Y}, {Z})")]
    public struct Point3f : IEquatable<Point3f>
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }

        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3f operator -(Point3f a, Point3f b) => new Vector3f(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3f operator +(Point3f a, Point3f b) => new Point3f(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3f operator /(Point3f p, double d) => new Point3f((float)(p.X / d), (float)(p.Y / d), (float)(p.Z / d));

        public bool Equals(Point3f other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object? obj) => obj is Point3f p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    [DebuggerDisplay("({X}, {Y}, {Z})")]
    public struct Vector3f : IEquatable<Vector3f>
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }

        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }

        internal double Length => Math.Sqrt((double)X * X + (double)Y * Y + (double)Z * Z);

        public bool Unitize()
        {
            double len = Length;
            if (len <= 0) return false;
            X = (float)(X / len); Y = (float)(Y / len); Z = (float)(Z / len);
            return true;
        }


        public bool Equals(Vector3f other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object? obj) => obj is Vector3f v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public struct Point2d : IEquatable<Point2d>
    {
        public double X { get; set; }
        public double Y { get; set; }

        public Point2d(double x, double y) { X = x; Y = y; }

        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y);

        public bool Equals(Point2d other) => X == other.X && Y == other.Y;
        public override bool Equals(object? obj) => obj is Point2d p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);
    }

    internal struct Point2f : IEquatable<Point2f>
    {
        internal float X { get; set; }
        internal float Y { get; set; }

        public bool Equals(Point2f other) => X == other.X && Y == other.Y;
        public override bool Equals(object? obj) => obj is Point2f p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);
    }
}
