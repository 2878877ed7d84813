using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using static Normero.Features.Systems.Core.SubdivisionAlgorithms;

namespace Normero.Features.Systems.Core.Subdividers
{
    /// <summary>
    /// Splits a parcel on a curved road into targetN lots of roughly equal area with cuts that
    /// stand square to the frontage curve, so the lots fan out along the curve like ribbons.
    /// </summary>
    internal static class CurvedFrontageSubdivider
    {
        public static SubdivisionResult Subdivide(
            Rhino.Geometry.Curve boundary,
            Rhino.Geometry.Curve frontage,
            int targetN,
            SubdivisionRequest request,
            Plane plane,
            double tol)
        {
            var result = new SubdivisionResult();
            var totalArea = AreaMassProperties.Compute(boundary)?.Area ?? 0.0;
            double frontageLength = frontage?.GetLength() ?? 0.0;
            if (targetN <= 1 || totalArea <= 0 || frontage == null || frontageLength <= tol * 10)
            {
                result.Lots.Add(boundary);
                return result;
            }

            var bb = boundary.GetBoundingBox(true);
            double extent = bb.Diagonal.Length + 10 * request.UnitScale;
            var current = boundary.DuplicateCurve();
            double lowerS = 0.0;

            // Cuts are placed one at a time from the start of the frontage; each takes the
            // remaining area divided by the remaining lot count.
            for (int i = 0; i < targetN - 1; i++)
            {
                var remainingArea = AreaMassProperties.Compute(current)?.Area ?? 0;
                if (remainingArea <= 0) break;
                double targetLot = remainingArea / (targetN - i);

                double low = lowerS, high = 1.0, best = (low + high) / 2;
                for (int iter = 0; iter < 30; iter++)
                {
                    double mid = (low + high) / 2;
                    var lot = CutAt(current, frontage, mid, extent, true, plane, tol, request.UnitScale, out _);
                    double area = SubdivisionGeometryUtils.FastArea(lot) ?? (lot != null ? AreaMassProperties.Compute(lot)?.Area : null) ?? 0;
                    best = mid;
                    if (Math.Abs(area - targetLot) < totalArea * 0.001) break;
                    if (area < targetLot) low = mid; else high = mid;
                }

                var piece = CutAt(current, frontage, best, extent, true, plane, tol, request.UnitScale, out var cutLine);
                var rest = CutAt(current, frontage, best, extent, false, plane, tol, request.UnitScale, out _);
                // A failed cut ends the sweep with the lots found so far plus the remainder.
                if (piece == null || rest == null || !rest.IsValid) break;

                result.Lots.Add(piece);
                var clipped = SubdivisionGeometryUtils.ClipLineToBoundary(cutLine, current, plane, tol);
                if (clipped != null) result.DivisionLines.Add(clipped);
                current = rest;
                lowerS = best;
            }

            result.Lots.Add(current);
            return result;
        }

        /// <summary>
        /// Cuts the piece square to the frontage at normalized length <paramref name="s"/> and
        /// returns the side toward the start of the frontage (keepStart) or toward its end.
        /// </summary>
        private static Curve? CutAt(Curve piece, Curve frontage, double s, double extent, bool keepStart, Plane plane, double tol, double unitScale, out LineCurve cutLine)
        {
            var point = frontage.PointAtNormalizedLength(s);
            // Tangent from a short chord around the point, clamped to the curve's ends.
            var before = frontage.PointAtNormalizedLength(Math.Max(0.0, s - 0.01));
            var after = frontage.PointAtNormalizedLength(Math.Min(1.0, s + 0.01));
            var tangent = after - before;
            tangent = tangent - plane.ZAxis * (tangent * plane.ZAxis);
            if (!tangent.Unitize()) tangent = plane.XAxis;

            var across = Vector3d.CrossProduct(tangent, plane.ZAxis);
            across.Unitize();
            cutLine = new LineCurve(point - across * extent, point + across * extent);

            double position = SubdivisionGeometryUtils.ProjectPoint(point, tangent);
            return SubdivisionGeometryUtils.SplitAndKeepSide(piece, cutLine, tangent, position, keepStart, plane, tol, unitScale);
        }
    }
}
