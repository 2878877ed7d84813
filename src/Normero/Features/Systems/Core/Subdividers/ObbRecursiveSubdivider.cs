using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using static Normero.Features.Systems.Core.SubdivisionAlgorithms;

namespace Normero.Features.Systems.Core.Subdividers
{
    /// <summary>
    /// Splits a parcel into targetN lots by recursive halving: each piece is cut across its
    /// oriented bounding box (or across the road frontage it touches, so both halves keep
    /// frontage) at the position that gives each half its share of the lot count.
    /// </summary>
    internal static class ObbRecursiveSubdivider
    {
        public static SubdivisionResult Subdivide(
            Rhino.Geometry.Curve boundary,
            List<LineCurve> frontageEdges,
            int targetN,
            SubdivisionRequest request,
            Plane plane,
            double tol)
        {
            var result = new SubdivisionResult();
            Split(boundary, Math.Max(1, targetN), frontageEdges ?? new List<LineCurve>(), request, plane, tol, result);
            return result;
        }

        private static void Split(Curve piece, int n, List<LineCurve> frontageEdges, SubdivisionRequest request, Plane plane, double tol, SubdivisionResult result)
        {
            if (n <= 1)
            {
                result.Lots.Add(piece);
                return;
            }

            var obb = SubdivisionGeometryUtils.ComputeCurveObb(piece, tol);
            var axis = new Vector3d(obb.LongAxisX, obb.LongAxisY, 0);

            // A piece on a road is swept along its longest frontage edge, so the cuts run away from
            // the road and every lot keeps a share of it.
            var touching = frontageEdges
                .Where(e => TouchesPiece(e, piece, request.UnitScale))
                .OrderByDescending(e => e.GetLength())
                .FirstOrDefault();
            if (touching != null)
            {
                axis = touching.PointAtEnd - touching.PointAtStart;
            }
            if (!axis.Unitize())
            {
                result.Lots.Add(piece);
                return;
            }

            int n1 = n / 2;
            int n2 = n - n1;
            var (low, high, cut) = SplitByAreaFraction(piece, axis, (double)n1 / n, plane, tol, request.UnitScale);
            if (low == null || high == null)
            {
                result.Lots.Add(piece);
                return;
            }

            if (cut != null)
            {
                var clipped = SubdivisionGeometryUtils.ClipLineToBoundary(cut, piece, plane, tol);
                if (clipped != null) result.DivisionLines.Add(clipped);
            }

            Split(low, n1, frontageEdges, request, plane, tol, result);
            Split(high, n2, frontageEdges, request, plane, tol, result);
        }

        /// <summary>
        /// Cuts the piece across <paramref name="axis"/> so that the part toward lower projections
        /// holds <paramref name="fraction"/> of its area (bisection, 30 steps or 0.1% of the area).
        /// Returns the lower part, the upper part and the cut line, or nulls when the piece cannot
        /// be cut.
        /// </summary>
        internal static (Curve? Low, Curve? High, LineCurve? Cut) SplitByAreaFraction(
            Curve piece, Vector3d axis, double fraction, Plane plane, double tol, double unitScale)
        {
            var totalArea = SubdivisionGeometryUtils.FastArea(piece) ?? AreaMassProperties.Compute(piece)?.Area ?? 0;
            if (totalArea <= 0) return (null, null, null);

            double minProj = double.MaxValue, maxProj = double.MinValue;
            SubdivisionGeometryUtils.SampleProjectionRange(piece, axis, tol, ref minProj, ref maxProj);
            if (maxProj - minProj < tol * 10) return (null, null, null);

            var across = Vector3d.CrossProduct(axis, plane.ZAxis);
            if (across.Length < 0.01) across = plane.YAxis;
            across.Unitize();

            var centroid = AreaMassProperties.Compute(piece)?.Centroid ?? piece.GetBoundingBox(true).Center;
            double centroidProj = SubdivisionGeometryUtils.ProjectPoint(centroid, axis);
            double extent = maxProj - minProj + piece.GetBoundingBox(true).Diagonal.Length + 10 * unitScale;
            double target = totalArea * fraction;

            LineCurve MakeCut(double pos)
            {
                var point = centroid + axis * (pos - centroidProj);
                return new LineCurve(point - across * extent, point + across * extent);
            }

            double low = minProj + tol, high = maxProj - tol, best = (low + high) / 2;
            for (int iter = 0; iter < 30; iter++)
            {
                double mid = (low + high) / 2;
                var lowPart = SubdivisionGeometryUtils.SplitAndKeepSide(piece, MakeCut(mid), axis, mid, true, plane, tol, unitScale);
                double area = SubdivisionGeometryUtils.FastArea(lowPart) ?? (lowPart != null ? AreaMassProperties.Compute(lowPart)?.Area : null) ?? 0;
                best = mid;
                if (Math.Abs(area - target) < totalArea * 0.001) break;
                if (area < target) low = mid; else high = mid;
            }

            var cut = MakeCut(best);
            var lower = SubdivisionGeometryUtils.SplitAndKeepSide(piece, cut, axis, best, true, plane, tol, unitScale);
            var upper = SubdivisionGeometryUtils.SplitAndKeepSide(piece, cut, axis, best, false, plane, tol, unitScale);
            return (lower, upper, cut);
        }

        private static bool TouchesPiece(LineCurve edge, Curve piece, double unitScale)
        {
            // The edge point nearest the piece's centre: a long frontage edge shared by several
            // pieces touches each of them there, not only at its own midpoint.
            var centre = AreaMassProperties.Compute(piece)?.Centroid ?? piece.GetBoundingBox(true).Center;
            edge.ClosestPoint(centre, out double s);
            var near = edge.PointAt(s);
            return piece.ClosestPoint(near, out double t) && piece.PointAt(t).DistanceTo(near) < unitScale * 1.0;
        }
    }
}
