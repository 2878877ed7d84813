/*
 * Cleans up a list of closed lot curves after subdivision. It first drops fragments below an area
 * floor. It then runs up to three rounds, each of which merges undersized lots into a nearby lot,
 * merges poorly orthogonal wedge lots into their nearest neighbour, and splits oversized lots in
 * two. A round adopts a step's output only when that step changes the lot count, and the loop ends
 * after a round with no count change or after the third round. Area comes from FastArea first,
 * then from AreaMassProperties, and counts as zero if both fail.
 */
using Normero.Core.Infrastructure.Services;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

#nullable enable

namespace Normero.Features.Systems.Core
{
    internal static class SubdivisionQualityPass
    {
        /// <summary>
        /// Returns the caller's list itself when there is at most one lot or the target is not
        /// positive. Otherwise it returns a new list built from duplicated or newly created curves.
        /// </summary>
        public static List<Curve> Apply(
            List<Curve> lots,
            double targetArea,
            SubdivisionAlgorithms.SubdivisionRequest request,
            Plane plane,
            double tol)
        {
            if (lots.Count <= 1 || targetArea <= 0) return lots;

            // The floor is 5% of the target but never below 20. For example, a target of 300 gives
            // max(15, 20) = 20, and a target of 1000 gives 50. Lots whose area cannot be computed
            // count as 0 and are removed here.
            double minAllowed = Math.Max(targetArea * 0.05, 20.0);
            var filtered = new List<Curve>();
            int removedCount = 0;
            foreach (var l in lots)
            {
                double area = SubdivisionGeometryUtils.FastArea(l) ?? (AreaMassProperties.Compute(l)?.Area ?? 0);
                if (area >= minAllowed) filtered.Add(l.DuplicateCurve());
                else removedCount++;
            }
            if (removedCount > 0)
                PanelLogger.LogSmartPlotsGeo($"QualityPass: removed {removedCount} degenerate fragments (< {minAllowed:F0}m²)", "Subdivision", "quality_pass");

            // The three-round cap bounds the work even if merges and splits keep changing the
            // count. A step that reshapes lots without changing their count does not trigger
            // another round.
            bool changed = true;
            int pass = 0;
            while (changed && pass < 3)
            {
                changed = false;
                pass++;

                // Merging runs before splitting in each round, so a merged lot that ends up above
                // 1.8× the target can be split in the same round.
                var merged = MergeSmallLots(filtered, targetArea, plane, tol);
                if (merged.Count != filtered.Count)
                {
                    filtered = merged;
                    changed = true;
                }

                var wedgeMerged = MergeWedgeLots(filtered, plane, tol);
                if (wedgeMerged.Count != filtered.Count)
                {
                    filtered = wedgeMerged;
                    changed = true;
                }

                var split = SplitLargeLots(filtered, targetArea, request, plane, tol);
                if (split.Count != filtered.Count)
                {
                    filtered = split;
                    changed = true;
                }
            }

            // The +0;-0 format always prints a sign, so 10 lots becoming 8 logs delta=-2.
            int delta = filtered.Count - lots.Count;
            if (delta != 0)
                PanelLogger.LogSmartPlotsGeo($"QualityPass: lots {lots.Count} → {filtered.Count} (delta={delta:+0;-0}), targetArea={targetArea:F0}m²", "Subdivision", "quality_pass");

            return filtered;
        }

        /// <summary>
        /// Repeatedly takes the smallest lot under 40% of the target and looks for neighbours. A
        /// neighbour is a lot whose bounding box has one of four corners (min, max and the two
        /// mixed X/Y corners at min Z) inside the small lot's box inflated by 5×tol. Of these, the
        /// one whose centroid is nearest is replaced by the boolean union of the two lots. The loop
        /// stops at the first small lot with no neighbour or a union that fails, throws, or isn't a
        /// single closed curve, so any remaining small lots stay as they are.
        /// </summary>
        private static List<Curve> MergeSmallLots(List<Curve> lots, double targetArea, Plane plane, double tol)
        {
            // For example, a target of 300 makes any lot under 120 a merge candidate.
            double minAcceptable = targetArea * 0.4;
            var result = new List<Curve>(lots);
            bool changed = true;

            while (changed)
            {
                changed = false;
                int smallestIdx = -1;
                double smallestArea = double.MaxValue;

                for (int i = 0; i < result.Count; i++)
                {
                    double area = SubdivisionGeometryUtils.FastArea(result[i]) ?? (AreaMassProperties.Compute(result[i])?.Area ?? 0);
                    if (area < minAcceptable && area < smallestArea)
                    {
                        smallestArea = area;
                        smallestIdx = i;
                    }
                }

                if (smallestIdx < 0) break;

                var smallBox = result[smallestIdx].GetBoundingBox(accurate: true);
                smallBox.Inflate(tol * 5);

                int adjacentIdx = -1;
                double bestDist = double.MaxValue;

                for (int i = 0; i < result.Count; i++)
                {
                    if (i == smallestIdx) continue;
                    var box = result[i].GetBoundingBox(accurate: true);
                    if (!(smallBox.Contains(box.Min) || smallBox.Contains(box.Max) ||
                          smallBox.Contains(new Point3d(box.Min.X, box.Max.Y, box.Min.Z)) ||
                          smallBox.Contains(new Point3d(box.Max.X, box.Min.Y, box.Min.Z))))
                        continue;

                    var ca = AreaMassProperties.Compute(result[smallestIdx])?.Centroid ?? smallBox.Center;
                    var cb = AreaMassProperties.Compute(result[i])?.Centroid ?? box.Center;
                    double dist = ca.DistanceTo(cb);
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        adjacentIdx = i;
                    }
                }

                if (adjacentIdx < 0) break;

                // The join tolerance is twice the model tolerance with a floor of 0.001, so tol
                // 0.01 gives 0.02.
                double joinTol = Math.Max(tol * 2, 0.001);
                try
                {
                    var union = Curve.CreateBooleanUnion(new[] { result[smallestIdx], result[adjacentIdx] }, joinTol);
                    if (union != null && union.Length == 1 && union[0].IsClosed)
                    {
                        // The union is written into the neighbour's slot before the small lot is
                        // removed. Removing first would shift the neighbour's index whenever the
                        // small lot sits earlier in the list.
                        result[adjacentIdx] = union[0];
                        result.RemoveAt(smallestIdx);
                        changed = true;
                    }
                    else break;
                }
                catch
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Repeatedly takes the lot with the lowest corner orthogonality below 0.5 and unions it
        /// with the lot whose centroid is nearest to its own. The union is kept only if its
        /// orthogonality is higher than the wedge's. Any rejected, failed or throwing union ends
        /// the loop for all remaining wedges. A missing centroid falls back to the origin.
        /// </summary>
        private static List<Curve> MergeWedgeLots(List<Curve> lots, Plane plane, double tol)
        {
            var result = new List<Curve>(lots);
            bool changed = true;

            while (changed)
            {
                changed = false;
                int worstIdx = -1;
                double worstOrth = 1.0;

                for (int i = 0; i < result.Count; i++)
                {
                    double orth = SubdivisionGeometryUtils.ComputeCornerOrthogonality(result[i], tol);
                    if (orth < 0.5 && orth < worstOrth)
                    {
                        worstOrth = orth;
                        worstIdx = i;
                    }
                }

                if (worstIdx < 0) break;

                var center = AreaMassProperties.Compute(result[worstIdx])?.Centroid ?? Point3d.Origin;

                int adjacentIdx = -1;
                double bestDist = double.MaxValue;

                for (int i = 0; i < result.Count; i++)
                {
                    if (i == worstIdx) continue;
                    var ic = AreaMassProperties.Compute(result[i])?.Centroid ?? Point3d.Origin;
                    double d = center.DistanceTo(ic);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        adjacentIdx = i;
                    }
                }

                if (adjacentIdx < 0) break;

                double joinTol = Math.Max(tol * 2, 0.001);
                try
                {
                    var union = Curve.CreateBooleanUnion(new[] { result[worstIdx], result[adjacentIdx] }, joinTol);
                    if (union != null && union.Length == 1 && union[0].IsClosed)
                    {
                        double newOrth = SubdivisionGeometryUtils.ComputeCornerOrthogonality(union[0], tol);
                        if (newOrth > worstOrth)
                        {
                            // The larger index is removed first so that the smaller one still
                            // points at the intended lot. The union is appended at the end of the
                            // list rather than kept in place.
                            int lo = Math.Max(worstIdx, adjacentIdx);
                            int hi = Math.Min(worstIdx, adjacentIdx);
                            result.RemoveAt(lo);
                            result.RemoveAt(hi);
                            result.Add(union[0]);
                            changed = true;
                            PanelLogger.LogSmartPlotsGeo($"QualityPass: merged wedge lot (ortho={worstOrth:F2} → {newOrth:F2})",
                                "Subdivision", "quality_pass");
                        }
                        else break;
                    }
                    else break;
                }
                catch
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Splits each lot larger than 1.8× the target with a cut line perpendicular to the long
        /// axis of its oriented box. Up to 15 cut positions between 15% and 85% of the lot's extent
        /// along that axis are tried, keeping the most even pair of areas. That pair replaces the
        /// lot only if both parts reach 70% of the request's minimum lot width. Otherwise, or when
        /// the box, the axis range or the area properties are unusable, the lot is kept unchanged.
        /// </summary>
        private static List<Curve> SplitLargeLots(
            List<Curve> lots,
            double targetArea,
            SubdivisionAlgorithms.SubdivisionRequest request,
            Plane plane,
            double tol)
        {
            // For example, a target of 300 splits only lots larger than 540.
            double maxAllowed = targetArea * 1.8;
            var result = new List<Curve>();

            foreach (var l in lots)
            {
                double area = SubdivisionGeometryUtils.FastArea(l) ?? (AreaMassProperties.Compute(l)?.Area ?? 0);
                if (area <= maxAllowed || area <= 0)
                {
                    result.Add(l);
                    continue;
                }

                var obb = SubdivisionGeometryUtils.ComputeCurveObb(l, tol);
                if (obb.Area <= 0 || obb.Width <= 0)
                {
                    result.Add(l);
                    continue;
                }

                var splitAxis = new Vector3d(obb.LongAxisX, obb.LongAxisY, 0);
                splitAxis.Unitize();

                // The cut runs in the plane, perpendicular to the long axis. If the long axis is
                // nearly parallel to the plane normal, the plane's X axis is used instead.
                var perp = Vector3d.CrossProduct(splitAxis, plane.ZAxis);
                if (perp.Length < 0.01) perp = plane.XAxis;
                perp.Unitize();

                var amp = AreaMassProperties.Compute(l);
                if (amp == null)
                {
                    result.Add(l);
                    continue;
                }

                double projMin = double.MaxValue, projMax = double.MinValue;
                SubdivisionGeometryUtils.SampleProjectionRange(l, splitAxis, tol, ref projMin, ref projMax);
                double projRange = projMax - projMin;

                if (projRange < tol * 10)
                {
                    result.Add(l);
                    continue;
                }

                // The search covers the middle 70% of the extent and starts at its centre. For
                // example, an extent of 0..100 searches 15..85, starting at 50.
                double lo = projMin + projRange * 0.15;
                double hi = projMin + projRange * 0.85;
                Curve? bestA = null, bestB = null;
                double bestRatio = double.MaxValue;

                for (int iterCount = 0; iterCount < 15; iterCount++)
                {
                    double mid = (lo + hi) / 2.0;
                    // The half-length is the whole along-axis extent plus 5×UnitScale, so the line
                    // reaches beyond the lot's long extent on both sides of its origin.
                    double halfSpan = projRange + 5.0 * request.UnitScale;
                    // The origin is the centroid moved along the axis until its projection equals
                    // mid.
                    var origin = amp.Centroid + splitAxis * (mid - SubdivisionGeometryUtils.ProjectPoint(amp.Centroid, splitAxis));
                    var cutLine = new LineCurve(origin - perp * halfSpan, origin + perp * halfSpan);

                    var partA = SubdivisionGeometryUtils.SplitAndKeepSide(l, cutLine, splitAxis, mid, keepAbove: true, plane, tol, request.UnitScale);
                    var partB = SubdivisionGeometryUtils.SplitAndKeepSide(l, cutLine, splitAxis, mid, keepAbove: false, plane, tol, request.UnitScale);

                    if (partA == null || partB == null)
                    {
                        if (partA == null) lo = mid; else hi = mid;
                        continue;
                    }

                    double areaA = SubdivisionGeometryUtils.FastArea(partA) ?? (AreaMassProperties.Compute(partA)?.Area ?? 0);
                    double areaB = SubdivisionGeometryUtils.FastArea(partB) ?? (AreaMassProperties.Compute(partB)?.Area ?? 0);
                    if (areaA <= 0 || areaB <= 0)
                    {
                        lo = mid;
                        continue;
                    }

                    // The ratio is 0 for equal halves and approaches 1 for lopsided ones. For
                    // example, areas of 300 and 200 give 100/500 = 0.2.
                    double ratio = Math.Abs(areaA - areaB) / (areaA + areaB);
                    if (ratio < bestRatio)
                    {
                        bestRatio = ratio;
                        bestA = partA;
                        bestB = partB;
                    }

                    // The bracket is narrowed to one side by comparing the part areas. The best
                    // pair seen so far is kept regardless of where the search ends.
                    if (areaA < areaB) lo = mid;
                    else hi = mid;
                }

                if (bestA != null && bestB != null)
                {
                    double wA = SubdivisionGeometryUtils.EstimateMinWidth(bestA, tol);
                    double wB = SubdivisionGeometryUtils.EstimateMinWidth(bestB, tol);
                    // For example, a MinLotWidth of 10 requires both parts to be at least 7 wide.
                    if (wA >= request.MinLotWidth * 0.7 && wB >= request.MinLotWidth * 0.7)
                    {
                        result.Add(bestA); result.Add(bestB);
                        continue;
                    }
                }

                result.Add(l);
            }

            return result;
        }
    }
}
