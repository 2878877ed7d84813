/*
 * Divides a closed planar boundary into a target number of pieces by sweeping rays around its area
 * centroid, through one full turn that starts at the long-axis direction of its oriented bounding
 * box. Subdivide chooses each ray angle by bisection on the area of the wedge between the previous
 * ray and a trial ray. WedgePieces builds each wedge as a polygon and intersects it with the
 * boundary. The final wedges become the lots, and the interior rays, clipped to the boundary,
 * become the division lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using static Normero.Features.Systems.Core.SubdivisionAlgorithms;

namespace Normero.Features.Systems.Core.Subdividers
{
    /// <summary>
    /// Splits a curved parcel (crescent or ring) into targetN lots of roughly equal area with rays
    /// from its centroid, starting along the long axis of its oriented bounding box.
    /// </summary>
    internal static class CentroidRadialSubdivider
    {
        public static SubdivisionResult Subdivide(
            Rhino.Geometry.Curve boundary,
            int targetN,
            SubdivisionRequest request,
            Plane plane,
            double tol)
        {
            var result = new SubdivisionResult();
            var amp = AreaMassProperties.Compute(boundary);
            // A single lot, or a boundary with no usable area, returns the boundary unchanged as
            // the only lot.
            if (targetN <= 1 || amp == null || amp.Area <= 0)
            {
                result.Lots.Add(boundary);
                return result;
            }

            var centre = amp.Centroid;
            double totalArea = amp.Area;
            // The area centroid lies inside the bounding box, so a ray of twice the diagonal plus
            // ten units always reaches past the boundary.
            double radius = boundary.GetBoundingBox(true).Diagonal.Length * 2 + 10 * request.UnitScale;

            var obb = SubdivisionGeometryUtils.ComputeCurveObb(boundary, tol);
            var longAxis = new Vector3d(obb.LongAxisX, obb.LongAxisY, 0);
            double start = Math.Atan2(longAxis * plane.YAxis, longAxis * plane.XAxis);
            double end = start + 2 * Math.PI;

            // Ray angles are found one at a time: each wedge takes the remaining area divided by
            // the remaining lot count.
            var angles = new List<double> { start };
            double covered = 0;
            for (int i = 0; i < targetN - 1; i++)
            {
                // Example: area 100 and 4 lots first aims at 25; if the accepted wedge measures
                // 24, the next one aims at (100 − 24) / 3 ≈ 25.33.
                double targetLot = (totalArea - covered) / (targetN - i);
                double from = angles[^1];
                double low = from, high = end, best = (low + high) / 2;
                for (int iter = 0; iter < 30; iter++)
                {
                    double mid = (low + high) / 2;
                    double area = WedgePieces(boundary, centre, from, mid, radius, plane, tol, request.UnitScale)
                        .Sum(p => AreaMassProperties.Compute(p)?.Area ?? 0);
                    best = mid;
                    // Stops within 0.1% of the whole area (0.1 for area 100); otherwise the last
                    // midpoint after 30 steps is used.
                    if (Math.Abs(area - targetLot) < totalArea * 0.001) break;
                    if (area < targetLot) low = mid; else high = mid;
                }
                covered += WedgePieces(boundary, centre, from, best, radius, plane, tol, request.UnitScale)
                    .Sum(p => AreaMassProperties.Compute(p)?.Area ?? 0);
                angles.Add(best);
            }
            angles.Add(end);

            // A wedge crossing a ring or crescent can cut it into several pieces, and all of them
            // are kept, so Lots may hold more than targetN curves.
            for (int i = 0; i < angles.Count - 1; i++)
            {
                result.Lots.AddRange(WedgePieces(boundary, centre, angles[i], angles[i + 1], radius, plane, tol, request.UnitScale));
            }
            for (int i = 1; i < angles.Count - 1; i++)
            {
                var ray = new LineCurve(centre, centre + Direction(angles[i], plane) * radius);
                var clipped = SubdivisionGeometryUtils.ClipLineToBoundary(ray, boundary, plane, tol);
                if (clipped != null) result.DivisionLines.Add(clipped);
            }

            if (result.Lots.Count == 0) result.Lots.Add(boundary);
            return result;
        }

        /// <summary>Pieces of the boundary inside the wedge between two ray angles.</summary>
        private static List<Curve> WedgePieces(Curve boundary, Point3d centre, double from, double to, double radius, Plane plane, double tol, double unitScale)
        {
            var pts = new List<Point3d> { centre };
            // The outer arc is drawn in steps of at most 15° so the wedge stays a close polygon.
            int steps = Math.Max(1, (int)Math.Ceiling((to - from) / (Math.PI / 12)));
            // Example: a quarter-turn wedge gives ceil((π/2)/(π/12)) = 6 steps, so 7 arc points.
            for (int k = 0; k <= steps; k++)
            {
                pts.Add(centre + Direction(from + (to - from) * k / steps, plane) * radius);
            }
            pts.Add(centre);
            var wedge = new PolylineCurve(pts);

            Curve[]? pieces;
            // A failed intersection yields no pieces, so that wedge measures zero area during
            // bisection.
            try { pieces = Curve.CreateBooleanIntersection(boundary, wedge, tol); }
            catch { pieces = null; }
            if (pieces == null) return new List<Curve>();

            // Drops slivers smaller than 1e-4 square units, scaled by unitScale squared.
            double minArea = 1e-4 * unitScale * unitScale;
            return pieces.Where(p => p != null && p.IsValid && p.IsClosed && (AreaMassProperties.Compute(p)?.Area ?? 0) > minArea).ToList();
        }

        private static Vector3d Direction(double angle, Plane plane) => plane.XAxis * Math.Cos(angle) + plane.YAxis * Math.Sin(angle);
    }
}
