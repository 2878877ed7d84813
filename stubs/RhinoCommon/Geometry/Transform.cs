// Part of the stand-in for the Rhino host (RhinoCommon): 4x4 transformations.
namespace Rhino.Geometry
{
    public struct Transform
    {
        /// <summary>
        /// These sixteen entries are internal fields in this stub, while RhinoCommon exposes M00
        /// through M33 as public read-write properties, so code outside this assembly cannot read
        /// or set them here.
        /// </summary>
        internal double M00, M01, M02, M03;
        internal double M10, M11, M12, M13;
        internal double M20, M21, M22, M23;
        internal double M30, M31, M32, M33;

        public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };

        public static Transform Translation(double dx, double dy, double dz)
        {
            var t = Identity;
            t.M03 = dx; t.M13 = dy; t.M23 = dz;
            return t;
        }

        /// <summary>Projection of every point onto the plane along the plane's normal.</summary>
        public static Transform PlanarProjection(Plane plane)
        {
            var n = plane.ZAxis;
            n.Unitize();
            var o = plane.Origin;
            double d = n.X * o.X + n.Y * o.Y + n.Z * o.Z;
            var t = Identity;
            t.M00 = 1 - n.X * n.X; t.M01 = -n.X * n.Y; t.M02 = -n.X * n.Z; t.M03 = d * n.X;
            t.M10 = -n.Y * n.X; t.M11 = 1 - n.Y * n.Y; t.M12 = -n.Y * n.Z; t.M13 = d * n.Y;
            t.M20 = -n.Z * n.X; t.M21 = -n.Z * n.Y; t.M22 = 1 - n.Z * n.Z; t.M23 = d * n.Z;
            return t;
        }

        /// <summary>The transform that applies b first, then a.</summary>
        internal static Transform Multiply(Transform a, Transform b)
        {
            var A = a.ToArray(); var B = b.ToArray();
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++) r[i * 4 + j] += A[i * 4 + k] * B[k * 4 + j];
            return new Transform
            {
                M00 = r[0], M01 = r[1], M02 = r[2], M03 = r[3],
                M10 = r[4], M11 = r[5], M12 = r[6], M13 = r[7],
                M20 = r[8], M21 = r[9], M22 = r[10], M23 = r[11],
                M30 = r[12], M31 = r[13], M32 = r[14], M33 = r[15],
            };
        }

        double[] ToArray() => new[] { M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33 };

        /// <summary>A point moved by the transform (with the projective divide).</summary>
        internal Point3d Apply(Point3d p)
        {
            double x = M00 * p.X + M01 * p.Y + M02 * p.Z + M03;
            double y = M10 * p.X + M11 * p.Y + M12 * p.Z + M13;
            double z = M20 * p.X + M21 * p.Y + M22 * p.Z + M23;
            double w = M30 * p.X + M31 * p.Y + M32 * p.Z + M33;
            if (w != 0 && w != 1) { x /= w; y /= w; z /= w; }
            return new Point3d(x, y, z);
        }

        /// <summary>A direction turned by the transform (no translation).</summary>
        internal Vector3d Apply(Vector3d v) => new Vector3d(
            M00 * v.X + M01 * v.Y + M02 * v.Z,
            M10 * v.X + M11 * v.Y + M12 * v.Z,
            M20 * v.X + M21 * v.Y + M22 * v.Z);
    }
}
