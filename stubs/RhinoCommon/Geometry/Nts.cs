// Part of the stand-in for the Rhino host (RhinoCommon): curve offsets, region booleans and polygon triangulation handed on to NetTopologySuite.
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Utilities;
using NetTopologySuite.Operation.Buffer;
using NetTopologySuite.Operation.Overlay;
using NetTopologySuite.Operation.OverlayNG;
using NetTopologySuite.Triangulate.Polygon;
using NtsGeometry = NetTopologySuite.Geometries.Geometry;

namespace Rhino.Geometry
{
    /// <summary>Planar work on curves: coordinates in a plane are the 2d coordinates of the operation.</summary>
    internal static class NtsOps
    {
        internal enum Op { Union, Intersection, Difference }

        static readonly GeometryFactory Factory = new GeometryFactory();

        static Coordinate[] ToCoords(IEnumerable<Point3d> pts, Plane plane) =>
            pts.Select(p => { var q = Curve.ToPlane(plane, p); return new Coordinate(q.X, q.Y); }).ToArray();

        static List<Point3d> FromCoords(Coordinate[] cs, Plane plane, double height) =>
            cs.Select(c => plane.PointAt(c.X, c.Y, height)).ToList();

        /// <summary>The working plane of a set of curves: the first curve's plane, or world XY through its start.</summary>
        internal static Plane PlaneOf(Curve curve)
        {
            if (curve.TryGetPlane(out var plane, 1e-6)) return plane;
            var p = Plane.WorldXY;
            p.Origin = new Point3d(0, 0, curve.PointAtStart.Z);
            return p;
        }

        /// <summary>A closed curve as a valid polygon (self-overlaps resolved), or null.</summary>
        internal static NtsGeometry? ToPolygon(Curve curve, Plane plane)
        {
            if (curve == null || !curve.IsClosed || curve.V.Count < 4) return null;
            var cs = ToCoords(curve.V, plane);
            cs[cs.Length - 1] = cs[0].Copy();
            try
            {
                var poly = Factory.CreatePolygon(cs);
                NtsGeometry g = poly.IsValid ? poly : GeometryFixer.Fix(poly);
                return g.IsEmpty ? null : g;
            }
            catch (ArgumentException) { return null; }
        }

        static IEnumerable<Polygon> Polygons(NtsGeometry g)
        {
            for (int i = 0; i < g.NumGeometries; i++)
                if (g.GetGeometryN(i) is Polygon p && !p.IsEmpty) yield return p;
        }

        static double SignedArea(Coordinate[] ring)
        {
            double a = 0;
            for (int i = 0; i < ring.Length - 1; i++) a += ring[i].X * ring[i + 1].Y - ring[i + 1].X * ring[i].Y;
            return a / 2;
        }

        static Curve RingCurve(Coordinate[] ring, Plane plane, double height, bool counterClockwise)
        {
            var cs = (Coordinate[])ring.Clone();
            if ((SignedArea(cs) > 0) != counterClockwise) Array.Reverse(cs);
            var pts = FromCoords(cs, plane, height);
            pts[pts.Count - 1] = pts[0];
            return new PolylineCurve(pts);
        }

        /// <summary>Region boolean of closed planar curves; the results are the outer and inner boundary curves of the regions.</summary>
        internal static Curve[] Boolean(IEnumerable<Curve> a, IEnumerable<Curve>? b, Op op, double tolerance)
        {
            var first = a?.FirstOrDefault(c => c != null);
            if (first == null) return Array.Empty<Curve>();
            var plane = PlaneOf(first);
            var ga = a.Select(c => ToPolygon(c, plane)).Where(g => g != null).ToList();
            var gb = (b ?? Enumerable.Empty<Curve>()).Select(c => ToPolygon(c, plane)).Where(g => g != null).ToList();
            if (ga.Count == 0) return Array.Empty<Curve>();
            NtsGeometry result;
            try
            {
                var ua = ga.Count == 1 ? ga[0] : OverlayNGRobust.Union(ga);
                switch (op)
                {
                    case Op.Union:
                        result = ua;
                        break;
                    case Op.Intersection:
                        if (gb.Count == 0) return Array.Empty<Curve>();
                        result = OverlayNGRobust.Overlay(ua, gb.Count == 1 ? gb[0] : OverlayNGRobust.Union(gb), SpatialFunction.Intersection);
                        break;
                    default:
                        result = gb.Count == 0 ? ua : OverlayNGRobust.Overlay(ua, gb.Count == 1 ? gb[0] : OverlayNGRobust.Union(gb), SpatialFunction.Difference);
                        break;
                }
            }
            catch (Exception) { return Array.Empty<Curve>(); }
            var curves = new List<Curve>();
            double tol = Math.Max(tolerance, 0);
            foreach (var p in Polygons(result))
            {
                // Slivers thinner than the tolerance are not regions.
                if (tol > 0 && 2 * p.Area / Math.Max(p.Length, 1e-300) < tol / 2) continue;
                // The boolean results are polylines through the overlay's corner points;
                // RhinoCommon's region booleans return curves built from pieces of the input
                // curves, so an arc in the input stays an arc there.
                curves.Add(RingCurve(p.ExteriorRing.Coordinates, plane, 0, true));
                foreach (var hole in p.InteriorRings) curves.Add(RingCurve(hole.Coordinates, plane, 0, false));
            }
            return curves.ToArray();
        }

        static (JoinStyle, double) Join(CurveOffsetCornerStyle style) => style switch
        {
            CurveOffsetCornerStyle.Round => (JoinStyle.Round, 5.0),
            _ => (JoinStyle.Mitre, 100.0),
        };

        internal static Curve[] Offset(Curve curve, Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            if (curve == null || curve.V.Count < 2 || !plane.IsValid) return null;
            if (distance == 0) return new[] { curve.DuplicateCurve() };
            double height = plane.DistanceTo(curve.PointAtStart);
            var (join, mitre) = Join(cornerStyle);
            // Round corners come out as straight segments, eight per quarter circle; RhinoCommon's
            // round-corner offset inserts true arcs at the corners.
            var prm = new BufferParameters { JoinStyle = join, MitreLimit = mitre, QuadrantSegments = 8, EndCapStyle = EndCapStyle.Flat };
            var r = new List<Curve>();
            try
            {
                if (curve.IsClosed)
                {
                    var poly = ToPolygon(curve, plane);
                    if (poly == null) return null;
                    var ring = ToCoords(curve.V, plane);
                    ring[ring.Length - 1] = ring[0];
                    bool ccw = SignedArea(ring) > 0;
                    // To the right of a counter-clockwise curve is outside.
                    double d = ccw ? distance : -distance;
                    var buffered = BufferOp.Buffer(poly, d, prm);
                    foreach (var p in Polygons(buffered))
                        r.Add(RingCurve(p.ExteriorRing.Coordinates, plane, height, ccw));
                }
                else
                {
                    var line = Factory.CreateLineString(ToCoords(curve.V, plane));
                    // NetTopologySuite offsets positive distances to the left.
                    var off = OffsetCurve.GetCurve(line, -distance, prm.QuadrantSegments, join, mitre);
                    for (int i = 0; i < off.NumGeometries; i++)
                    {
                        if (off.GetGeometryN(i) is not LineString ls || ls.NumPoints < 2) continue;
                        var pts = FromCoords(ls.Coordinates, plane, height);
                        var c = Curve.FromPoints(pts, false, curve);
                        // Keep the direction of the input.
                        if ((c.PointAtEnd - c.PointAtStart) * (curve.PointAtEnd - curve.PointAtStart) < 0 && pts.Count >= 2)
                        {
                            var startDist = c.PointAtStart.DistanceTo(curve.PointAtStart);
                            var endDist = c.PointAtEnd.DistanceTo(curve.PointAtStart);
                            if (endDist < startDist) c.Reverse();
                        }
                        r.Add(c);
                    }
                }
            }
            catch (Exception) { return null; }
            return r.Count == 0 ? null : r.ToArray();
        }

        /// <summary>Triangles of a planar polygon with holes, as 3d corner triples in the plane.</summary>
        internal static List<Point3d[]> Triangulate(IList<Point3d> outer, IEnumerable<IList<Point3d>> holes, Plane plane)
        {
            var tris = new List<Point3d[]>();
            var shellCs = ToCoords(outer, plane).ToList();
            if (shellCs.Count < 3) return tris;
            if (!shellCs[0].Equals2D(shellCs[shellCs.Count - 1])) shellCs.Add(shellCs[0].Copy());
            else shellCs[shellCs.Count - 1] = shellCs[0].Copy();
            if (shellCs.Count < 4) return tris;
            try
            {
                var holeRings = new List<LinearRing>();
                foreach (var h in holes)
                {
                    var hc = ToCoords(h, plane).ToList();
                    if (hc.Count < 3) continue;
                    if (!hc[0].Equals2D(hc[hc.Count - 1])) hc.Add(hc[0].Copy()); else hc[hc.Count - 1] = hc[0].Copy();
                    if (hc.Count >= 4) holeRings.Add(Factory.CreateLinearRing(hc.ToArray()));
                }
                NtsGeometry poly = Factory.CreatePolygon(Factory.CreateLinearRing(shellCs.ToArray()), holeRings.ToArray());
                if (!poly.IsValid) poly = GeometryFixer.Fix(poly);
                var result = ConstrainedDelaunayTriangulator.Triangulate(poly);
                for (int i = 0; i < result.NumGeometries; i++)
                {
                    if (result.GetGeometryN(i) is not Polygon t) continue;
                    var c = t.ExteriorRing.Coordinates;
                    if (c.Length < 4) continue;
                    var a = c[0]; var b = c[1]; var d = c[2];
                    // Counter-clockwise in the plane, so the normal is the plane's.
                    double cross = (b.X - a.X) * (d.Y - a.Y) - (b.Y - a.Y) * (d.X - a.X);
                    if (Math.Abs(cross) < 1e-300) continue;
                    if (cross < 0) (b, d) = (d, b);
                    tris.Add(new[] { plane.PointAt(a.X, a.Y), plane.PointAt(b.X, b.Y), plane.PointAt(d.X, d.Y) });
                }
            }
            catch (Exception) { }
            return tris;
        }
    }
}
