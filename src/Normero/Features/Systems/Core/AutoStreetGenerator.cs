using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Normero.Features.Systems.Core;

/// <summary>
/// Rewrites result.Lots and appends to result.AccessRoads and the caller's frontageEdges in place;
/// GenerateAccessRoads can then treat the new street centerlines as frontage.
/// </summary>
internal static class AutoStreetGenerator
{
    /// <summary>
    /// Splits lots that are too large for business by cutting internal access streets.
    /// For each oversized lot, finds its dominant axis, creates a street strip along it
    /// through the centroid, and boolean-differences it from the lot. Splitting repeats
    /// (up to three passes) until no lot exceeds the business size.
    /// </summary>
    public static void InsertAutoStreets(
        SubdivisionAlgorithms.SubdivisionResult result,
        SubdivisionAlgorithms.SubdivisionRequest request,
        List<LineCurve> frontageEdges,
        Plane plane,
        double tol)
    {
        // Determine half-width from the user-set parameter
        var streetHalfW = request.AutoStreetWidth / 2.0;

        // Skip if no street would be generated
        if (streetHalfW < tol * 10d)
            return;

        // Example: MaxPlotArea 1000 gives a threshold of 1500, so a 1400 lot is kept and a 1600
        // lot is split.
        double maxBusinessArea = request.MaxPlotArea * 1.5; // split any lot above 1.5× max business size

        // Iterative splitting: keep splitting until no lot exceeds maxBusinessArea
        int maxIterations = 3; // safety limit
        // Each pass re-measures every lot, so a piece cut in one pass can be split again in the
        // next, up to three passes in all.
        for (int iter = 0; iter < maxIterations; iter++)
        {
            var newLots = new List<Curve>();
            bool splitOccurred = false;

            foreach (var lot in result.Lots)
            {
                // A null mass-properties result gives area 0, which the next check keeps unchanged
                // instead of splitting.
                var lotArea = AreaMassProperties.Compute(lot)?.Area ?? 0.0;

                // Skip lots that are already small enough or unmeasurable
                if (lotArea <= maxBusinessArea || lotArea <= 0.0)
                {
                    newLots.Add(lot);
                    continue;
                }

                // Get lot geometry
                var obb = SubdivisionGeometryUtils.ComputeCurveObb(lot, tol);
                if (obb.Area <= 0.0 || obb.Width <= 0.0)
                {
                    newLots.Add(lot);
                    continue;
                }

                // Create a street strip that runs through the lot's centroid
                var centroid = AreaMassProperties.Compute(lot);
                if (centroid == null)
                {
                    newLots.Add(lot);
                    continue;
                }
                var cp = centroid.Centroid;

                // Street runs along the lot's LONG axis
                var streetDir = new Vector3d(obb.LongAxisX, obb.LongAxisY, 0.0);
                streetDir.Unitize();
                // Despite its name this is the long-axis direction, so the strip crosses the short
                // axis and halves the lot lengthwise.
                var perpDir = streetDir; // street direction is parallel to long axis (axis of travel)
                // Lengthened by one unit-scale past each end so the strip fully crosses the lot
                // boundary; a strip stopping inside would not divide it.
                var stripLength = Math.Max(obb.Length, obb.Width) + 2.0 * request.UnitScale;
                var stripA = cp - perpDir * (stripLength / 2.0);
                var stripB = cp + perpDir * (stripLength / 2.0);
                var strip = new LineCurve(stripA, stripB);
                var streetStrip = CurveBooleanOperations.BufferOpenCenterline(
                    strip, streetHalfW, plane, tol,
                    Rhino.Geometry.CurveOffsetCornerStyle.Round);

                if (streetStrip == null || !streetStrip.IsValid || !streetStrip.IsClosed)
                {
                    newLots.Add(lot);
                    continue;
                }

                // Cut the street from the lot using boolean difference
                try
                {
                    // The boolean tolerance never drops below a thousandth of a unit scale,
                    // however small tol is.
                    var diffTol = Math.Max(tol * 2.0, request.UnitScale * 0.001);
                    var cut = Curve.CreateBooleanDifference(lot, streetStrip, diffTol);

                    // Fewer than two pieces means the strip did not divide the lot, so the lot is
                    // kept whole.
                    if (cut != null && cut.Length >= 2)
                    {
                        // Filter: keep only pieces above minimum business-viable size
                        var minPieceArea = request.MaxPlotArea * 0.1; // 10% of max = minimum viable
                        var validPieces = new List<Curve>();

                        foreach (var piece in cut)
                        {
                            if (!piece.IsClosed) continue;
                            var pieceArea = AreaMassProperties.Compute(piece)?.Area ?? 0.0;
                            if (pieceArea < minPieceArea) continue;
                            validPieces.Add(piece);
                        }

                        // Only a split leaving two viable pieces is committed; otherwise the
                        // strip, frontage line and pieces are all dropped.
                        if (validPieces.Count >= 2)
                        {
                            newLots.AddRange(validPieces);
                            result.AccessRoads.Add(streetStrip);
                            // Records the strip centerline so lots along the new street count as
                            // fronted.
                            frontageEdges.Add(new LineCurve(strip.PointAtStart, strip.PointAtEnd));
                            splitOccurred = true;

                            Normero.Core.Infrastructure.Services.PanelLogger.LogSmartPlotsGeo(
                                $"AutoStreet: split oversized lot ({lotArea / (request.UnitScale * request.UnitScale):F0}m²) into {validPieces.Count} pieces, street width={request.AutoStreetWidth / request.UnitScale:F1}m",
                                "Subdivision", "auto_street");
                            // Skips the fallback add below, which would otherwise keep the
                            // original lot beside its pieces.
                            continue;
                        }
                    }
                }
                catch { /* skip problematic cuts */ }

                // If we couldn't split, keep the original lot
                newLots.Add(lot);
            }

            // Swapped only after the pass so the foreach above never sees a modified collection.
            result.Lots = newLots;

            // Stop if no more splits this iteration (all lots are acceptable size)
            if (!splitOccurred)
                break;
        }
    }

    /// <summary>
    /// Gives landlocked lots (lots without frontage) an access road: each is connected from
    /// its centroid to the nearest point on the nearest frontage edge, the road strip is cut
    /// from the lot, and the largest remaining piece replaces the lot.
    /// </summary>
    public static void GenerateAccessRoads(
        SubdivisionAlgorithms.SubdivisionResult result,
        List<LineCurve> frontageEdges,
        SubdivisionAlgorithms.SubdivisionRequest request,
        Plane plane,
        double tol)
    {
        // With no frontage or only one lot there is nothing to connect, and result is left
        // untouched.
        if (frontageEdges.Count == 0 || result.Lots.Count <= 1) return;

        // The access-road half-width, keyed to the lot width with a 2-unit-scale floor.
        var accessStreetHalfW = System.Math.Max(request.MinLotWidth / 4d,
            2d * request.UnitScale);

        // Indices are collected before any cut so the frontage test sees the lots as they were;
        // replaced lots keep their index.
        var unfronted = new List<int>();
        for (int i = 0; i < result.Lots.Count; i++)
        {
            if (!FrontageDetector.LotHasFrontage(result.Lots[i], frontageEdges, tol, request.UnitScale))
                unfronted.Add(i);
        }
        if (unfronted.Count == 0) return;

        Normero.Core.Infrastructure.Services.PanelLogger.LogSmartPlotsGeo(
            $"GenerateAccessRoads: {unfronted.Count} landlocked lots found, generating access roads",
            "Subdivision", "access_roads");

        // Connect each landlocked lot to the nearest frontage edge.
        foreach (var idx in unfronted)
        {
            var lot = result.Lots[idx];
            var centroid = AreaMassProperties.Compute(lot);
            if (centroid == null) continue;
            var cp = centroid.Centroid;

            // Picks the edge whose closest point lies nearest the centroid; ties keep the earlier
            // edge.
            double bestDist = double.MaxValue;
            LineCurve? nearestEdge = null;
            double nearestParam = 0d;
            foreach (var edge in frontageEdges)
            {
                edge.ClosestPoint(cp, out double t);
                double dist = cp.DistanceTo(edge.PointAt(t));
                if (dist < bestDist)
                {
                    bestDist = dist;
                    nearestEdge = edge;
                    nearestParam = t;
                }
            }

            if (nearestEdge == null) continue;

            // The road runs from the edge's closest point to the centroid, so it reaches only the
            // middle of the lot, not through it.
            var accessRoad = CurveBooleanOperations.BufferOpenCenterline(
                new LineCurve(nearestEdge.PointAt(nearestParam), cp),
                accessStreetHalfW,
                plane, tol,
                Rhino.Geometry.CurveOffsetCornerStyle.Round);

            if (accessRoad != null && accessRoad.IsValid && accessRoad.IsClosed)
            {
                try
                {
                    var diffTol = System.Math.Max(tol * 2d, request.UnitScale * 0.001);
                    var cut = Curve.CreateBooleanDifference(lot, accessRoad, diffTol);
                    if (cut != null && cut.Length > 0)
                    {
                        Curve? bestPiece = null;
                        double bestArea = 0;
                        foreach (var piece in cut)
                        {
                            if (!piece.IsClosed) continue;
                            var pm = AreaMassProperties.Compute(piece);
                            if (pm != null && pm.Area > bestArea)
                            {
                                bestArea = pm.Area;
                                bestPiece = piece;
                            }
                        }
                        // Tiny leftovers up to 100×tol are rejected and the lot stays unchanged
                        // without a road.
                        if (bestPiece != null && bestArea > tol * 100d)
                        {
                            // Only the largest closed piece survives; any other pieces of the cut
                            // are discarded.
                            result.Lots[idx] = bestPiece;
                            result.AccessRoads.Add(accessRoad);
                        }
                    }
                }
                catch { }
            }
        }
    }
}
