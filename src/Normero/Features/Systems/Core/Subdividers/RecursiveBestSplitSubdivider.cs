using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using static Normero.Features.Systems.Core.SubdivisionAlgorithms;

namespace Normero.Features.Systems.Core.Subdividers
{
    /// <summary>
    /// Splits a parcel into targetN lots by recursive halving, trying at each step cuts across
    /// the preferred orientation, across its perpendicular and across both axes of the piece's
    /// oriented bounding box, with either rounding of the lot count, and keeping the split whose
    /// halves are widest (against the minimum lot width) and most rectangular.
    /// </summary>
    internal static class RecursiveBestSplitSubdivider
    {
        public static SubdivisionResult Subdivide(
            Rhino.Geometry.Curve boundary,
            Vector3d preferredOrientation,
            int targetN,
            SubdivisionRequest request,
            Plane plane,
            double tol)
        {
            var result = new SubdivisionResult();
            Split(boundary, Math.Max(1, targetN), preferredOrientation, request, plane, tol, result);
            return result;
        }

        private static void Split(Curve piece, int n, Vector3d preferred, SubdivisionRequest request, Plane plane, double tol, SubdivisionResult result)
        {
            if (n <= 1)
            {
                result.Lots.Add(piece);
                return;
            }

            var obb = SubdivisionGeometryUtils.ComputeCurveObb(piece, tol);
            var candidates = new List<Vector3d>
            {
                preferred,
                new Vector3d(-preferred.Y, preferred.X, 0),
                new Vector3d(obb.LongAxisX, obb.LongAxisY, 0),
                new Vector3d(-obb.LongAxisY, obb.LongAxisX, 0)
            };
            var counts = new HashSet<int> { n / 2, n - n / 2 };

            Curve? bestLow = null, bestHigh = null;
            LineCurve? bestCut = null;
            int bestN1 = 0;
            double bestScore = double.MaxValue;

            foreach (var candidate in candidates)
            {
                var axis = candidate;
                if (!axis.Unitize()) continue;

                foreach (var n1 in counts)
                {
                    var (low, high, cut) = ObbRecursiveSubdivider.SplitByAreaFraction(piece, axis, (double)n1 / n, plane, tol, request.UnitScale);
                    if (low == null || high == null) continue;

                    double score = ScoreHalf(low, n1, request, tol) + ScoreHalf(high, n - n1, request, tol);
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestLow = low;
                        bestHigh = high;
                        bestCut = cut;
                        bestN1 = n1;
                    }
                }
            }

            if (bestLow == null || bestHigh == null)
            {
                result.Lots.Add(piece);
                return;
            }

            if (bestCut != null)
            {
                var clipped = SubdivisionGeometryUtils.ClipLineToBoundary(bestCut, piece, plane, tol);
                if (clipped != null) result.DivisionLines.Add(clipped);
            }

            Split(bestLow, bestN1, preferred, request, plane, tol, result);
            Split(bestHigh, n - bestN1, preferred, request, plane, tol, result);
        }

        /// <summary>
        /// Penalty of a half that will hold <paramref name="lots"/> lots: its shortfall from the
        /// minimum lot width (a half still to be split must fit that many widths along its long
        /// side) plus how far it is from a rectangle. Lower is better.
        /// </summary>
        private static double ScoreHalf(Curve half, int lots, SubdivisionRequest request, double tol)
        {
            double penalty = 1.0 - SubdivisionGeometryUtils.ComputeRectangularity(half);
            if (request.MinLotWidth > 0)
            {
                var obb = SubdivisionGeometryUtils.ComputeCurveObb(half, tol);
                double perLotWidth = lots > 1 ? Math.Min(obb.Width, obb.Length / lots) : obb.Width;
                if (perLotWidth < request.MinLotWidth)
                {
                    double shortfall = (request.MinLotWidth - perLotWidth) / request.MinLotWidth;
                    penalty += 2.0 * shortfall;
                }
            }
            return penalty;
        }
    }
}
