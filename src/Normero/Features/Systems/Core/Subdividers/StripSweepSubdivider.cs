/*
 * Splits a closed parcel boundary into about targetN strips of roughly equal area, using parallel
 * cuts that lie across the road tangent within the plane. Subdivide builds the sweep direction and
 * measures the boundary's range along the road tangent. It asks FindEqualAreaCutPositions for cut
 * positions along that axis, then turns each position into a long line that is split against and
 * also clipped to produce DivisionLines. FindEqualAreaCutPositions bisects for each cut in turn,
 * aiming at the remaining area divided by the remaining lot count, and continues on the leftover
 * piece. Degenerate input returns the boundary unchanged as the only lot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using static Normero.Features.Systems.Core.SubdivisionAlgorithms;

namespace Normero.Features.Systems.Core.Subdividers
{
    internal static class StripSweepSubdivider
    {
        public static SubdivisionResult Subdivide(
            Rhino.Geometry.Curve boundary,
            Vector3d roadTangent,
            int targetN,
            SubdivisionRequest request,
            Plane plane,
            double tol)
        {
            var result = new SubdivisionResult();

            // The sweep direction is perpendicular to the road tangent within the plane. If the
            // tangent is nearly parallel to the plane normal the cross product collapses, so the
            // plane's Y axis is used instead.
            var sweepDir = Vector3d.CrossProduct(roadTangent, plane.ZAxis);
            if (sweepDir.Length < 0.01) sweepDir = plane.YAxis;
            sweepDir.Unitize();

            var depthDir = roadTangent;

            var bb = boundary.GetBoundingBox(true);
            if (!bb.IsValid) { result.Lots.Add(boundary); return result; }

            double minProj = double.MaxValue, maxProj = double.MinValue;
            // Fills minProj and maxProj with the boundary's range projected onto the road tangent;
            // cut positions are measured on this axis.
            SubdivisionGeometryUtils.SampleProjectionRange(boundary, depthDir, tol, ref minProj, ref maxProj);

            double totalRange = maxProj - minProj;
            // A range shorter than ten tolerances is not split. With tol 0.01, anything under 0.1
            // stays one lot.
            if (totalRange < tol * 10) { result.Lots.Add(boundary); return result; }

            // Returns at most targetN - 1 positions, so a targetN of 1 or less ends in the
            // single-lot branch below.
            var cutPositions = FindEqualAreaCutPositions(boundary, depthDir, sweepDir, minProj, maxProj, targetN, plane, tol, request.UnitScale);

            if (cutPositions.Count == 0)
            {
                result.Lots.Add(boundary);
                return result;
            }

            var cutLines = new List<LineCurve>();
            // Cut lines run past the parcel on both sides by its full depth range, its bounding
            // box diagonal and ten model units, so they always cross the boundary.
            double extent = totalRange + bb.Diagonal.Length + 10 * request.UnitScale;

            // Falls back to the box center if area properties cannot be computed.
            var centroid = AreaMassProperties.Compute(boundary)?.Centroid ?? bb.Center;

            foreach (var pos in cutPositions)
            {
                var centroidProj = SubdivisionGeometryUtils.ProjectPoint(centroid, depthDir);
                // Moves the centroid along the road tangent until its projection equals pos. With
                // a centroid projection of 12 and pos 20, it shifts by 8.
                var point = centroid + depthDir * (pos - centroidProj);
                var start = point - sweepDir * extent;
                var end = point + sweepDir * extent;
                cutLines.Add(new LineCurve(start, end));
            }

            var lots = SubdivisionGeometryUtils.SplitByCutLines(boundary, cutLines, plane, tol, request.MinLotWidth, depthDir, request.UnitScale);
            result.Lots = lots;
            // Lines that clip to nothing are dropped, so DivisionLines can hold fewer entries than
            // cutLines.
            result.DivisionLines = cutLines.Select(cl => SubdivisionGeometryUtils.ClipLineToBoundary(cl, boundary, plane, tol)).Where(cl => cl != null).Select(cl => cl!).ToList();

            return result;
        }

        /// <summary>
        /// The parameter named roadTangent receives the sweep direction, and cutNormal receives the
        /// road tangent. Each target is recomputed from what remains: with total area 900 and
        /// targetN 3, the first target is 900/3 = 300, then 600/2 = 300 on the remainder.
        /// </summary>
        private static List<double> FindEqualAreaCutPositions(
            Rhino.Geometry.Curve boundary,
            Vector3d cutNormal,
            Vector3d roadTangent,
            double minProj,
            double maxProj,
            int targetN,
            Plane plane,
            double tol,
            double unitScale = 1.0)
        {
            var positions = new List<double>();

            var totalArea = AreaMassProperties.Compute(boundary)?.Area ?? 0.0;
            if (totalArea <= 0) return positions;

            var currentCurve = boundary.DuplicateCurve();
            double lowerBound = minProj;

            for (var i = 0; i < targetN - 1; i++)
            {
                var remainingArea = AreaMassProperties.Compute(currentCurve)?.Area ?? 0;
                if (remainingArea <= 0) break;

                var remainingCount = targetN - i;
                var targetLot = remainingArea / remainingCount;

                // The search window runs from just past the previous cut to just before the far
                // end, each inset by tol.
                var low = lowerBound + tol;
                var high = maxProj - tol;
                var bestPos = (low + high) / 2;

                var curveCentroid = AreaMassProperties.Compute(currentCurve)?.Centroid ?? Point3d.Origin;
                var extent = maxProj - minProj + boundary.GetBoundingBox(true).Diagonal.Length + 10 * unitScale;

                // Runs up to 30 bisection steps and stops early once the piece is within 0.1% of
                // the total area of its target, which is 0.9 for a total of 900.
                for (int iter = 0; iter < 30; iter++)
                {
                    var mid = (low + high) / 2;
                    var midCentroidProj = SubdivisionGeometryUtils.ProjectPoint(curveCentroid, cutNormal);
                    var point = curveCentroid + cutNormal * (mid - midCentroidProj);

                    var line = new LineCurve(point - roadTangent * extent, point + roadTangent * extent);
                    // Raising low when the piece is too small assumes this kept side grows as mid
                    // increases.
                    var testCurve = SubdivisionGeometryUtils.SplitAndKeepSide(currentCurve, line, cutNormal, mid, true, plane, tol, unitScale);

                    // Tries FastArea first, then full area properties, and treats a missing piece
                    // as 0 area.
                    var testArea = SubdivisionGeometryUtils.FastArea(testCurve) ?? (testCurve != null ? AreaMassProperties.Compute(testCurve)?.Area : null) ?? 0;

                    if (Math.Abs(testArea - targetLot) < totalArea * 0.001)
                    {
                        bestPos = mid;
                        break;
                    }

                    if (testArea < targetLot) low = mid;
                    else high = mid;

                    // If no step lands within tolerance, the last midpoint tried becomes the cut.
                    bestPos = mid;
                }

                positions.Add(bestPos);

                var finalCentroid = AreaMassProperties.Compute(currentCurve)?.Centroid ?? Point3d.Origin;
                var finalCentroidProj = SubdivisionGeometryUtils.ProjectPoint(finalCentroid, cutNormal);
                var finalPoint = finalCentroid + cutNormal * (bestPos - finalCentroidProj);
                var finalLine = new LineCurve(finalPoint - roadTangent * extent, finalPoint + roadTangent * extent);
                // Rebuilds the line at the chosen position and keeps the opposite side, which
                // becomes the region for the next cut.
                var leftSide = SubdivisionGeometryUtils.SplitAndKeepSide(currentCurve, finalLine, cutNormal, bestPos, false, plane, tol, unitScale);
                // If the remainder cannot be produced, the positions found so far are returned.
                if (leftSide == null || !leftSide.IsValid) break;

                currentCurve = leftSide;
                double newMin = double.MaxValue;
                // The next search starts from the remainder's lowest projection rather than the
                // original minimum.
                SubdivisionGeometryUtils.SampleProjectionRange(currentCurve, cutNormal, tol, ref newMin, ref maxProj);
                lowerBound = newMin;
            }

            return positions;
        }
    }
}
