using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Normero.Features.Systems.Core
{
    /// <summary>
    /// Plan geometry helpers shared by the subdividers and the quality passes: shape measures of a
    /// lot, projections along a direction, and splitting a closed curve by cut lines.
    /// </summary>
    public static class SubdivisionGeometryUtils
    {
        /// <summary>
        /// Oriented bounding box of the curve in plan, from its vertices (polylines) or 64 samples.
        /// </summary>
        public static OrientedBoundingBox ComputeCurveObb(Curve curve, double tol)
        {
            var pts = SamplePoints(curve, tol);
            return OrientedBoundingBox.Compute(pts.Select(p => p.X).ToArray(), pts.Select(p => p.Y).ToArray());
        }

        /// <summary>
        /// Shoelace area of a closed polyline curve; null for any other curve, so callers fall back
        /// to AreaMassProperties.
        /// </summary>
        public static double? FastArea(Curve? curve)
        {
            if (curve == null || !curve.IsClosed || !curve.TryGetPolyline(out Polyline pl) || pl.Count < 4)
                return null;

            double sum = 0;
            for (int i = 0; i < pl.Count - 1; i++)
            {
                sum += pl[i].X * pl[i + 1].Y - pl[i + 1].X * pl[i].Y;
            }
            return Math.Abs(sum) * 0.5;
        }

        /// <summary>Short side of the oriented bounding box.</summary>
        public static double EstimateMinWidth(Curve curve, double tol) => ComputeCurveObb(curve, tol).Width;

        /// <summary>Long side of the oriented bounding box.</summary>
        public static double EstimateMaxDimension(Curve curve, double tol) => ComputeCurveObb(curve, tol).Length;

        /// <summary>
        /// Mean closeness of the lot's corners to right angles: 1 when every corner is 90°, 0 for
        /// corners of 0° or 180° or a lot without corners. Vertices that turn by less than 10° are
        /// not counted as corners.
        /// </summary>
        public static double ComputeCornerOrthogonality(Curve curve, double tol)
        {
            var pts = SamplePoints(curve, tol);
            int n = pts.Count;
            if (n < 3) return 0.0;

            double sum = 0;
            int corners = 0;
            for (int i = 0; i < n; i++)
            {
                var prev = pts[(i - 1 + n) % n];
                var cur = pts[i];
                var next = pts[(i + 1) % n];
                var a = new Vector3d(prev.X - cur.X, prev.Y - cur.Y, 0);
                var b = new Vector3d(next.X - cur.X, next.Y - cur.Y, 0);
                if (a.Length <= tol || b.Length <= tol) continue;

                a.Unitize();
                b.Unitize();
                double interior = Math.Acos(Math.Clamp(a * b, -1.0, 1.0)) * 180.0 / Math.PI;
                // A straight-through vertex (interior near 180°) is a sample on an edge, not a corner.
                if (180.0 - interior < 10.0) continue;

                sum += 1.0 - Math.Min(Math.Abs(interior - 90.0), 90.0) / 90.0;
                corners++;
            }
            return corners > 0 ? sum / corners : 0.0;
        }

        /// <summary>Polsby-Popper compactness 4πA/P²: 1 for a circle, lower for elongated shapes.</summary>
        public static double ComputeCompactness(Curve curve)
        {
            double area = FastArea(curve) ?? AreaMassProperties.Compute(curve)?.Area ?? 0;
            double perimeter = curve.GetLength();
            if (area <= 0 || perimeter <= 0) return 0.0;
            return Math.Min(1.0, 4.0 * Math.PI * area / (perimeter * perimeter));
        }

        /// <summary>Area of the lot over the area of its oriented bounding box, at most 1.</summary>
        public static double ComputeRectangularity(Curve curve)
        {
            double area = FastArea(curve) ?? AreaMassProperties.Compute(curve)?.Area ?? 0;
            var obb = ComputeCurveObb(curve, 0.0);
            if (area <= 0 || obb.Area <= 0) return 0.0;
            return Math.Min(1.0, area / obb.Area);
        }

        /// <summary>Signed distance of the point along the direction, measured from the origin.</summary>
        public static double ProjectPoint(Point3d point, Vector3d direction)
        {
            return point.X * direction.X + point.Y * direction.Y + point.Z * direction.Z;
        }

        /// <summary>
        /// Widens [min, max] to cover the projections of the curve's sample points along the
        /// direction. The bounds are only ever widened, so callers seed them with MaxValue/MinValue.
        /// </summary>
        public static void SampleProjectionRange(Curve curve, Vector3d direction, double tol, ref double min, ref double max)
        {
            foreach (var p in SamplePoints(curve, tol))
            {
                double proj = ProjectPoint(p, direction);
                if (proj < min) min = proj;
                if (proj > max) max = proj;
            }
        }

        /// <summary>
        /// Cuts the closed curve with the line (which crosses it at projection <paramref name="position"/>
        /// along <paramref name="axis"/>) and returns the largest piece on one side: with keepAbove
        /// the piece toward lower projections (the lot measured from the start of the sweep),
        /// otherwise the piece toward higher projections. When the line misses the curve, the whole
        /// curve is returned if it lies on the kept side, else null.
        /// </summary>
        public static Curve? SplitAndKeepSide(Curve curve, LineCurve line, Vector3d axis, double position, bool keepAbove, Plane plane, double tol, double unitScale)
        {
            if (curve == null || line == null || !curve.IsClosed) return null;

            var dir = axis;
            dir.Unitize();
            var keepDir = keepAbove ? -dir : dir;

            double reach = line.GetLength() + curve.GetBoundingBox(true).Diagonal.Length;
            var a = line.PointAtStart;
            var b = line.PointAtEnd;
            var halfPlane = new PolylineCurve(new[] { a, b, b + keepDir * reach, a + keepDir * reach, a });

            var pieces = BooleanPieces(curve, halfPlane, tol, unitScale);
            if (pieces.Count > 0)
            {
                return pieces.OrderByDescending(p => FastArea(p) ?? AreaMassProperties.Compute(p)?.Area ?? 0).First();
            }

            // No overlap with the kept half: either the curve lies wholly on the other side, or
            // wholly on this one (the boolean then fails to cut and returns nothing).
            var centroid = AreaMassProperties.Compute(curve)?.Centroid ?? curve.GetBoundingBox(true).Center;
            double c = ProjectPoint(centroid, dir);
            bool onKeptSide = keepAbove ? c < position : c > position;
            return onKeptSide ? curve.DuplicateCurve() : null;
        }

        /// <summary>
        /// Splits the closed boundary into the strips between consecutive cut lines (ordered along
        /// <paramref name="depthDir"/>). A cut closer than half the minimum lot width to the previous
        /// cut or to either end of the boundary is skipped, so no sliver strip is made. A strip that
        /// the boundary crosses more than once yields one lot per piece.
        /// </summary>
        public static List<Curve> SplitByCutLines(Curve boundary, List<LineCurve> cutLines, Plane plane, double tol, double minLotWidth, Vector3d depthDir, double unitScale)
        {
            var lots = new List<Curve>();
            if (boundary == null) return lots;
            if (cutLines == null || cutLines.Count == 0 || !boundary.IsClosed)
            {
                lots.Add(boundary);
                return lots;
            }

            var dir = depthDir;
            dir.Unitize();
            var across = Vector3d.CrossProduct(dir, plane.ZAxis);
            if (across.Length < 0.01) across = plane.XAxis;
            across.Unitize();

            double minProj = double.MaxValue, maxProj = double.MinValue;
            SampleProjectionRange(boundary, dir, tol, ref minProj, ref maxProj);

            double minGap = Math.Max(tol * 10, minLotWidth * 0.5);
            var positions = new List<double>();
            double last = minProj;
            foreach (var pos in cutLines
                .Select(l => ProjectPoint(l.PointAtNormalizedLength(0.5), dir))
                .OrderBy(p => p))
            {
                if (pos - last < minGap || maxProj - pos < minGap) continue;
                positions.Add(pos);
                last = pos;
            }

            if (positions.Count == 0)
            {
                lots.Add(boundary);
                return lots;
            }

            var bbox = boundary.GetBoundingBox(true);
            double reach = bbox.Diagonal.Length + 10 * unitScale;
            var center = bbox.Center;
            double centerProj = ProjectPoint(center, dir);

            var bounds = new List<double> { minProj - reach };
            bounds.AddRange(positions);
            bounds.Add(maxProj + reach);

            for (int i = 0; i < bounds.Count - 1; i++)
            {
                var lo = center + dir * (bounds[i] - centerProj);
                var hi = center + dir * (bounds[i + 1] - centerProj);
                var slab = new PolylineCurve(new[]
                {
                    lo - across * reach, lo + across * reach, hi + across * reach, hi - across * reach, lo - across * reach
                });
                lots.AddRange(BooleanPieces(boundary, slab, tol, unitScale));
            }

            return lots.Count > 0 ? lots : new List<Curve> { boundary };
        }

        /// <summary>
        /// The longest part of the line that lies inside the closed boundary, or null when the line
        /// does not cross it. A line that starts or ends inside is clipped at the boundary only.
        /// </summary>
        public static LineCurve? ClipLineToBoundary(LineCurve line, Curve boundary, Plane plane, double tol)
        {
            if (line == null || boundary == null || !boundary.IsClosed) return null;

            var events = Intersection.CurveCurve(line, boundary, tol, tol);
            if (events == null || events.Count == 0) return null;

            var ts = new List<double> { line.Domain.T0, line.Domain.T1 };
            foreach (var ev in events)
            {
                ts.Add(ev.ParameterA);
                if (ev.IsOverlap) ts.Add(ev.OverlapA.T1);
            }
            ts = ts.Distinct().OrderBy(t => t).ToList();

            LineCurve? best = null;
            double bestLength = 0;
            for (int i = 0; i < ts.Count - 1; i++)
            {
                var p0 = line.PointAt(ts[i]);
                var p1 = line.PointAt(ts[i + 1]);
                double length = p0.DistanceTo(p1);
                if (length <= tol || length <= bestLength) continue;

                var mid = line.PointAt((ts[i] + ts[i + 1]) / 2.0);
                if (boundary.Contains(mid, plane, tol) != PointContainment.Inside) continue;

                best = new LineCurve(p0, p1);
                bestLength = length;
            }
            return best;
        }

        /// <summary>Closed pieces of the intersection of two closed curves, slivers dropped.</summary>
        private static List<Curve> BooleanPieces(Curve curve, Curve cutter, double tol, double unitScale)
        {
            Curve[]? pieces;
            try
            {
                pieces = Curve.CreateBooleanIntersection(curve, cutter, tol);
            }
            catch
            {
                pieces = null;
            }
            if (pieces == null) return new List<Curve>();

            // Pieces under a hundredth of a square unit (scaled) are boolean noise, not lots.
            double minArea = 1e-4 * unitScale * unitScale;
            return pieces
                .Where(p => p != null && p.IsValid && p.IsClosed)
                .Where(p => (FastArea(p) ?? AreaMassProperties.Compute(p)?.Area ?? 0) > minArea)
                .ToList();
        }

        /// <summary>
        /// Plan sample points of a curve: the vertices of a polyline (closing point dropped) or 64
        /// points spread along any other curve.
        /// </summary>
        private static List<Point3d> SamplePoints(Curve curve, double tol)
        {
            var pts = new List<Point3d>();
            if (curve == null) return pts;

            if (curve.TryGetPolyline(out Polyline pl))
            {
                for (int i = 0; i < pl.Count; i++) pts.Add(pl[i]);
                if (pts.Count > 1 && pts[0].DistanceTo(pts[^1]) <= Math.Max(tol, 1e-12)) pts.RemoveAt(pts.Count - 1);
                return pts;
            }

            var ts = curve.DivideByCount(64, !curve.IsClosed);
            if (ts != null)
            {
                foreach (var t in ts) pts.Add(curve.PointAt(t));
            }
            return pts;
        }
    }
}
