// Part of the stand-in for the Rhino host (RhinoCommon): area and volume with their centroids.
namespace Rhino.Geometry
{
    public class AreaMassProperties : IDisposable
    {
        AreaMassProperties(double area, Point3d centroid) { Area = area; Centroid = centroid; }

        public double Area { get; }
        public Point3d Centroid { get; }

        /// <summary>Area and centroid of the region a closed planar curve bounds, or null for other curves.</summary>
        public static AreaMassProperties Compute(Curve closedPlanarCurve) => Compute(closedPlanarCurve, 1e-6);

        internal static AreaMassProperties Compute(Curve closedPlanarCurve, double planarTolerance)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed) return null;
            if (!closedPlanarCurve.TryGetPlane(out var plane, Math.Max(planarTolerance, 1e-9))) return null;
            var pts = closedPlanarCurve.V.Select(p => Curve.ToPlane(plane, p)).ToList();
            double a = 0, cx = 0, cy = 0;
            for (int i = 0; i < pts.Count - 1; i++)
            {
                double cross = pts[i].X * pts[i + 1].Y - pts[i + 1].X * pts[i].Y;
                a += cross;
                cx += (pts[i].X + pts[i + 1].X) * cross;
                cy += (pts[i].Y + pts[i + 1].Y) * cross;
            }
            a /= 2;
            if (a == 0) return null;
            cx /= 6 * a; cy /= 6 * a;
            return new AreaMassProperties(Math.Abs(a), plane.PointAt(cx, cy));
        }

        public static AreaMassProperties Compute(Mesh mesh)
        {
            if (mesh == null || mesh.FaceList.Count == 0) return null;
            return FromTriangles(mesh);
        }

        public static AreaMassProperties Compute(Brep brep)
        {
            if (brep == null || brep.FaceList.Count == 0) return null;
            return FromTriangles(brep.ToMesh());
        }

        public static AreaMassProperties Compute(Surface surface)
        {
            if (surface == null) return null;
            if (surface is Extrusion e) return Compute(e.ToBrep());
            return FromTriangles(surface.MeshSurface(new MeshingParameters()));
        }

        static AreaMassProperties FromTriangles(Mesh m)
        {
            double area = 0; var c = Vector3d.Zero;
            foreach (var f in m.FaceList)
                foreach (var (i, j, k) in Mesh.FaceTriangles(f))
                {
                    var a = m.Pts[i]; var b = m.Pts[j]; var d = m.Pts[k];
                    double t = 0.5 * Vector3d.CrossProduct(b - a, d - a).Length;
                    area += t;
                    c += t / 3 * ((Vector3d)a + (Vector3d)b + (Vector3d)d);
                }
            if (area <= 0) return null;
            return new AreaMassProperties(area, (Point3d)(c / area));
        }

        /// <summary>
        /// Dispose does nothing in this stub, whereas RhinoCommon's frees the native
        /// mass-properties object behind the instance.
        /// </summary>
        public void Dispose() { }
    }

    public class VolumeMassProperties : IDisposable
    {
        VolumeMassProperties(double volume, Point3d centroid) { Volume = volume; Centroid = centroid; }

        public double Volume { get; }
        public Point3d Centroid { get; }

        /// <summary>Volume and centroid of a closed brep, or null when it is open.</summary>
        public static VolumeMassProperties Compute(Brep brep)
        {
            if (brep == null || !brep.IsSolid) return null;
            return FromMesh(brep.ToMesh());
        }

        public static VolumeMassProperties Compute(Mesh mesh)
        {
            if (mesh == null || !mesh.IsClosed) return null;
            return FromMesh(mesh);
        }

        static VolumeMassProperties FromMesh(Mesh m)
        {
            double v = SignedVolume(m, out var c);
            if (v == 0) return null;
            return new VolumeMassProperties(Math.Abs(v), c);
        }

        /// <summary>Signed volume (positive when the faces point outwards) by the divergence theorem, with the centroid.</summary>
        internal static double SignedVolume(Mesh m, out Point3d centroid)
        {
            double vol = 0; var c = Vector3d.Zero;
            foreach (var f in m.FaceList)
                foreach (var (i, j, k) in Mesh.FaceTriangles(f))
                {
                    var a = (Vector3d)m.Pts[i]; var b = (Vector3d)m.Pts[j]; var d = (Vector3d)m.Pts[k];
                    double t = a * Vector3d.CrossProduct(b, d) / 6.0;
                    vol += t;
                    c += t / 4 * (a + b + d);
                }
            centroid = vol != 0 ? (Point3d)(c / vol) : Point3d.Unset;
            return vol;
        }

        /// <summary>
        /// Dispose does nothing in this stub, whereas RhinoCommon's frees the native
        /// mass-properties object behind the instance.
        /// </summary>
        public void Dispose() { }
    }
}
