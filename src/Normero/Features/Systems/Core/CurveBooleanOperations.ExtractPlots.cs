/*
 * Splits a boundary curve into plot regions by subtracting closed road buffers from it.
 * ExtractPlots projects the boundary and roads onto the boundary's plane and buffers each road by
 * its offset. It adds any closed exclusions and hands everything to ExtractPlotsFromBuffers. That
 * method unions the buffers, subtracts the union from the boundary, and falls back to
 * cutter-by-cutter splitting when coverage looks poor. It then drops nested loops and tiny
 * regions, recovers gaps left by heavily overlapping buffers, and restores enclosed rings as
 * plots. Each surviving region goes through SimplifyPlotBoundary, whose collapse and fillet stages
 * are each discarded if they change the area by more than a small fraction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Normero.Core.Infrastructure.Services;

namespace Normero.Features.Systems.Core
{
    public static partial class CurveBooleanOperations
    {
        public static List<Curve> RegionizeClosedLoops(IEnumerable<Curve> curves, Plane plane, double tol, double minArea = 0.0)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The area floor is at least 100·tol²: with tol 0.01 and minArea 0 it is 0.01, while a
            // minArea of 5 wins over it.
            double effectiveMin = Math.Max(minArea, tol * tol * 100.0);
            var result = curves
                .Where(c => {
                    if (c == null || !c.IsClosed) return false;
                    var props = AreaMassProperties.Compute(c);
                    // Loops whose area cannot be computed are dropped, and the comparison is
                    // strict, so a loop exactly at the floor is dropped too.
                    return props != null && Math.Abs(props.Area) > effectiveMin;
                })
                .Select(c => SimplifyPlotBoundary(c, tol) ?? c)
                .ToList();
            sw.Stop();
            PanelLogger.LogDebug($"RegionizeClosedLoops: returning {result.Count} regions in {sw.ElapsedMilliseconds}ms");
            return result;
        }

        /// <summary>
        /// Runs the two simplification stages in order: the fillet stage sees the collapsed curve.
        /// Each stage falls back to its input, so a rejected collapse still lets the fillet run on
        /// the original curve.
        /// </summary>
        private static Curve SimplifyPlotBoundary(Curve curve, double tol)
        {
            if (curve == null) return null;
            var collapsed = CollapseShortSegments(curve, tol);
            if (collapsed == null || !collapsed.IsClosed) collapsed = curve;
            var filleted = FilletNonOrthogonalCorners(collapsed, tol);
            return filleted ?? collapsed;
        }

        /// <summary>
        /// Removes polyline vertices that sit on a short edge and barely turn the outline, then
        /// rebuilds a closed PolylineCurve. The result is discarded whenever it degenerates or its
        /// area drifts by more than 2%.
        /// </summary>
        private static Curve CollapseShortSegments(Curve curve, double tol)
        {
            var polyline = CurveToPolyline(curve, tol);
            // A closed polyline repeats its first point at the end, so fewer than 4 points means
            // fewer than three distinct corners; curves that cannot be read as a polyline are
            // returned as they are.
            if (polyline == null || polyline.Count < 4) return curve;

            // With tol 0.01 an edge shorter than 0.1 makes its vertices candidates for removal.
            double collapseThreshold = tol * 10.0;
            var filteredPts = new List<Point3d> { polyline[0] };

            // The last polyline point duplicates the first and is skipped here; the loop is closed
            // again from filteredPts[0] after the walk.
            for (int i = 1; i < polyline.Count - 1; i++)
            {
                // The previous distance is measured from the last kept point, not polyline[i-1],
                // so a run of removed vertices is judged against the surviving anchor.
                double dPrev = filteredPts[filteredPts.Count - 1].DistanceTo(polyline[i]);
                double dNext = polyline[i].DistanceTo(polyline[i + 1]);
                if (dPrev < collapseThreshold || dNext < collapseThreshold)
                {
                    var vPrev = polyline[i] - filteredPts[filteredPts.Count - 1];
                    var vNext = polyline[i + 1] - polyline[i];
                    // If either edge vector is within tol the direction is undefined and the
                    // vertex is kept.
                    if (vPrev.Length > tol && vNext.Length > tol)
                    {
                        vPrev.Unitize(); vNext.Unitize();
                        // |cos| above 0.95 means the edges are within about 18° of straight or of
                        // a full reversal. For example, a vertex on a 0.05-long edge that turns by
                        // 10° (cos ≈ 0.985) is removed.
                        if (Math.Abs(vPrev * vNext) > 0.95) continue;
                    }
                }
                filteredPts.Add(polyline[i]);
            }
            filteredPts.Add(filteredPts[0]);
            // Fewer than 4 points after closing means fewer than three corners remain, which
            // cannot bound an area.
            if (filteredPts.Count < 4) return curve;

            var closedPoly = new PolylineCurve(filteredPts);
            if (!closedPoly.IsClosed) return curve;

            double origArea = AreaMassProperties.Compute(curve)?.Area ?? 0.0;
            double newArea = AreaMassProperties.Compute(closedPoly)?.Area ?? 0.0;
            // The area check only runs when the original area is positive. For example, with an
            // original area of 100 and a new area of 97.5, the 2.5% change exceeds 2% and the
            // original is returned.
            if (origArea > 0 && Math.Abs(newArea - origArea) / origArea > 0.02) return curve;
            return closedPoly;
        }

        /// <summary>
        /// Returns an exact polyline for polyline curves, or rebuilds one from segment endpoints
        /// for a PolyCurve whose every segment is linear within tol. Any curved segment or other
        /// curve type yields null, and both callers then leave the curve unchanged.
        /// </summary>
        private static Polyline CurveToPolyline(Curve curve, double tol)
        {
            if (curve.TryGetPolyline(out var poly)) return poly;
            if (curve is PolyCurve pc)
            {
                var segments = pc.Explode();
                if (segments == null || segments.Length == 0) return null;
                var pts = new List<Point3d> { segments[0].PointAtStart };
                foreach (var seg in segments)
                {
                    if (seg.IsLinear(tol)) pts.Add(seg.PointAtEnd);
                    else return null;
                }
                // The endpoint of each exploded segment follows the first segment's start, so a
                // closed PolyCurve produces a closed point list.
                return new Polyline(pts);
            }
            return null;
        }

        /// <summary>
        /// Rounds corners that are neither near-square nor near-straight with fillets of one shared
        /// radius. The whole result is rejected if the area moves by more than 5% from the input
        /// curve.
        /// </summary>
        private static Curve FilletNonOrthogonalCorners(Curve curve, double tol)
        {
            var polyline = CurveToPolyline(curve, tol);
            if (polyline == null || polyline.Count < 4) return curve;

            // n counts distinct vertices, because the closing point repeats polyline[0].
            int n = polyline.Count - 1;
            if (n < 3) return curve;

            var indices = new List<int>();
            for (int i = 0; i < n; i++)
            {
                // The modulo wrap makes vertex 0 use polyline[n-1] as its predecessor, so the seam
                // corner is tested like any other.
                var prev = polyline[(i - 1 + n) % n];
                var pt = polyline[i];
                var next = polyline[(i + 1) % n];
                var v1 = pt - prev;
                var v2 = next - pt;
                if (v1.Length < tol || v2.Length < tol) continue;
                v1.Unitize(); v2.Unitize();
                double cosA = Math.Abs(v1 * v2);
                // |cos| below 0.15 is within about 8.6° of a right angle and above 0.97 is within
                // about 14° of straight. Only turns outside both bands (roughly 14°–81° or their
                // mirrors) are filleted.
                if (cosA < 0.15 || cosA > 0.97) continue;
                indices.Add(i);
            }
            if (indices.Count == 0) return curve;

            // The working curve is rebuilt from the polyline, so a PolyCurve input comes back as a
            // PolylineCurve even when no fillet succeeds.
            Curve workingCurve = new PolylineCurve(polyline);
            if (!workingCurve.IsClosed) return curve;

            double minSeg = double.MaxValue;
            for (int i = 0; i < n; i++)
            {
                double d = polyline[i].DistanceTo(polyline[(i + 1) % n]);
                if (d > tol && d < minSeg) minSeg = d;
            }
            // The radius is 15% of the shortest edge longer than tol, clamped to [0.3, 3.0]. A
            // shortest edge of 10 gives 1.5, 40 gives 3.0, and 1 gives 0.3; with no qualifying
            // edge, minSeg stays at MaxValue and the radius is 3.0.
            double radius = Math.Max(Math.Min(minSeg * 0.15, 3.0), 0.3);

            // Corners are processed from the highest index down. Each corner's piece, between the
            // midpoints of its two edges looked up again on the updated curve, is filleted on its
            // own and joined back, so only the targeted corner is rounded. A failed fillet is
            // skipped without ending the pass.
            foreach (int idx in indices.OrderByDescending(x => x))
            {
                try
                {
                    Point3d cornerPt = polyline[idx];
                    // Edge midpoints are located again on the current curve because each fillet
                    // rebuilds the curve and shifts its parameters. The corner lies on the piece
                    // from t0 to t1, and the rest of the loop runs from t1 back to t0.
                    if (!workingCurve.ClosestPoint((polyline[(idx - 1 + n) % n] + cornerPt) * 0.5, out double t0) ||
                        !workingCurve.ClosestPoint((cornerPt + polyline[(idx + 1) % n]) * 0.5, out double t1)) continue;
                    var corner = Curve.CreateFilletCornersCurve(workingCurve.Trim(t0, t1), radius, tol, RhinoMath.ToRadians(1.0));
                    var joined = corner == null ? null : Curve.JoinCurves(new[] { corner, workingCurve.Trim(t1, t0) }, tol);
                    // A fillet is kept only when the rounded piece and the remainder join into
                    // exactly one closed curve; otherwise the working curve is unchanged.
                    var filleted = joined?.Length == 1 ? joined[0] : null;
                    if (filleted != null && filleted.IsClosed) workingCurve = filleted;
                }
                catch { }
            }

            double origArea = AreaMassProperties.Compute(curve)?.Area ?? 0.0;
            double filletedArea = AreaMassProperties.Compute(workingCurve)?.Area ?? 0.0;
            // The area is compared with the input curve, not the intermediate polyline. For
            // example, an original area of 200 and a filleted area of 189 differ by 5.5%, so every
            // fillet is discarded.
            if (origArea > 0 && Math.Abs(filletedArea - origArea) / origArea > 0.05) return curve;
            return workingCurve;
        }

        /// <summary>
        /// Picks the curve with the largest GetLength; null or empty input gives null.
        /// </summary>
        private static Curve Longest(Curve[] curves) =>
            curves == null || curves.Length == 0 ? null : curves.OrderByDescending(c => c.GetLength()).FirstOrDefault();

        private static double GetClosestDistance(Curve c, Point3d targetPoint)
        {
            // The ClosestPoint return value is not checked; t is used as it comes back.
            c.ClosestPoint(targetPoint, out double t);
            return c.PointAt(t).DistanceTo(targetPoint);
        }

        /// <summary>
        /// Selects the best offset candidate by proximity to the target point,
        /// then by how central the closest point lies on the candidate, then by length.
        /// More robust than simple midpoint proximity for complex curves (S-curves, self-overlaps).
        /// </summary>
        private static Curve SelectBestOffsetCandidate(Curve[] candidates, Curve road, Point3d targetPoint, Plane plane, double tol)
        {
            if (candidates == null || candidates.Length == 0) return null;
            if (candidates.Length == 1) return candidates[0];

            return candidates
                .Select(c => {
                    // The closest point on each candidate to the target gives both the distance
                    // and the parameter used for centrality.
                    c.ClosestPoint(targetPoint, out double crossParam);
                    var pt = c.PointAt(crossParam);
                    double distToTarget = pt.DistanceTo(targetPoint);

                    // Prefer candidates where crossing is near the curve midpoint
                    double crossNormalized = c.Domain.IsValid
                        ? (crossParam - c.Domain.T0) / (c.Domain.T1 - c.Domain.T0)
                        : 0.5;
                    // Centrality is measured in parameter space, not arc length. For a domain of
                    // [0, 10] and a closest parameter of 7, the normalized value is 0.7 and
                    // midOffset is 0.2.
                    double midOffset = Math.Abs(crossNormalized - 0.5);

                    // Score by length (larger is better for wide buffers)
                    double length = c.GetLength();

                    // Candidates are ranked by these three keys in order, so centrality and length
                    // only separate candidates at exactly equal distance.
                    return new { Curve = c, DistanceToTarget = distToTarget, MidOffset = midOffset, Length = length };
                })
                .OrderBy(x => x.DistanceToTarget)  // Primary: proximity
                .ThenBy(x => x.MidOffset)          // Secondary: centrality
                .ThenByDescending(x => x.Length)   // Tertiary: length
                .FirstOrDefault()?.Curve;
        }

        /// <summary>
        /// Ranks only by closest distance to the target, with no centrality or length tie-break.
        /// </summary>
        [Obsolete("Use SelectBestOffsetCandidate instead for improved selection on S-curves and self-overlaps")]
        private static Curve SelectByMidpointProximity(Curve[] curves, Point3d targetPoint)
        {
            if (curves == null || curves.Length == 0) return null;
            return curves.Select(c => new { Curve = c, Distance = GetClosestDistance(c, targetPoint) })
                         .OrderBy(x => x.Distance)
                         .FirstOrDefault()?.Curve;
        }

        /// <summary>
        /// Subtracts each cutter in turn from every current piece, so the pieces multiply as
        /// cutters are applied. A final pass keeps closed pieces of enough area whose centroid is
        /// inside the boundary and outside every cutter. Any exception empties the result instead
        /// of propagating.
        /// </summary>
        private static List<Curve> ExtractPlotsBySplitting(Curve boundary, Curve[] cutters, Plane plane, double tol, double minArea = 0.0)
        {
            try
            {
                double boolTol = GetBooleanTolerance(tol);
                var pieces = new List<Curve> { boundary };
                // Each cutter's box is grown by the boolean tolerance so pieces that only touch it
                // still go through the boolean.
                double cutterMargin = boolTol;
                foreach (var cutter in cutters)
                {
                    if (cutter == null || !cutter.IsValid) continue;
                    var cutBox = cutter.GetBoundingBox(true);
                    if (!cutBox.IsValid) continue;
                    cutBox.Inflate(cutterMargin);
                    var next = new List<Curve>();
                    foreach (var piece in pieces)
                    {
                        var pbox = piece.GetBoundingBox(true);
                        // The box test compares only X and Y. Pieces clear of the cutter skip the
                        // boolean, and pieces with an invalid box always go through it.
                        if (pbox.IsValid && (pbox.Min.X > cutBox.Max.X || pbox.Max.X < cutBox.Min.X ||
                            pbox.Min.Y > cutBox.Max.Y || pbox.Max.Y < cutBox.Min.Y))
                        {
                            next.Add(piece);
                            continue;
                        }
                        try
                        {
                            // A null or empty difference, or a thrown exception, keeps the piece
                            // whole. A piece lying entirely inside a cutter therefore survives
                            // here and is removed later by the centroid test.
                            var diff = Curve.CreateBooleanDifference(piece, cutter, boolTol);
                            if (diff != null && diff.Length > 0)
                            {
                                foreach (var r in diff)
                                {
                                    if (r != null && r.IsClosed)
                                    {
                                        if (minArea > 0)
                                        {
                                            var m = AreaMassProperties.Compute(r);
                                            // With minArea set, difference regions under it, or
                                            // with no computable area, are dropped during cutting
                                            // rather than in the final pass.
                                            if (m != null && m.Area >= minArea) next.Add(r);
                                        }
                                        else
                                            next.Add(r);
                                    }
                                }
                            }
                            else next.Add(piece);
                        }
                        catch { next.Add(piece); }
                    }
                    pieces = next;
                }

                var resultPieces = new List<Curve>();
                foreach (var p in pieces)
                {
                    if (p == null || !p.IsClosed) continue;
                    var m = AreaMassProperties.Compute(p);
                    if (m == null || m.Area <= 0) continue;
                    if (minArea > 0 && m.Area < minArea) continue;
                    var c = m.Centroid;
                    if (boundary.Contains(c, plane, boolTol) == PointContainment.Inside)
                    {
                        bool inside = false;
                        // A centroid inside any valid cutter marks the piece as road rather than
                        // plot.
                        foreach(var cutter in cutters) if (cutter != null && cutter.IsValid && cutter.Contains(c, plane, boolTol) == PointContainment.Inside) { inside = true; break; }
                        if (!inside) {
                            var plotCandidate = SimplifyPlotBoundary(p, tol);
                            resultPieces.Add(plotCandidate ?? p);
                        }
                    }
                }
                PanelLogger.LogInfo($"ExtractPlotsBySplitting: generated {resultPieces.Count} plots from {pieces.Count} pieces");
                return resultPieces;
            }
            catch (System.Exception ex)
            {
                PanelLogger.LogWarn("ExtractPlotsBySplitting: failed (" + ex.Message + "), returning empty list");
                return new List<Curve>();
            }
        }

        /// <summary>
        /// The boundary and roads are projected onto the boundary's plane before buffering. Offsets
        /// pair with roads by index, and roads beyond the list reuse the last offset: three roads
        /// with offsets [5, 8] buffer the third by 8. An empty offset list gives 0, which skips
        /// every road, as does any offset ≤ 0.
        /// </summary>
        public static List<Curve> ExtractPlots(Curve boundary, IEnumerable<Curve> roads, IEnumerable<double> offsets, double tol, IEnumerable<Curve> exclusions = null)
        {
            var plane = GetPlane(boundary);
            var boundaryPlanar = boundary.DuplicateCurve();
            boundaryPlanar.Transform(Transform.PlanarProjection(plane));
            var roadBuffers = new List<Curve>();
            var roadsList = roads.ToList();
            var offsetsList = offsets.ToList();
            for (int i = 0; i < roadsList.Count; i++)
            {
                var r = roadsList[i];
                double d = (offsetsList.Count > i) ? offsetsList[i] : offsetsList.LastOrDefault();
                if (d <= 0) continue;
                var rPlanar = r.DuplicateCurve();
                rPlanar.Transform(Transform.PlanarProjection(plane));
                // A road whose buffer comes back null is silently left out of the cutters.
                var buffer = BufferOpenCenterline(rPlanar, d, plane, tol, CurveOffsetCornerStyle.Round);
                if (buffer != null) roadBuffers.Add(buffer);
            }
            if (exclusions != null)
            {
                foreach (var ex in exclusions)
                {
                    // Only closed exclusions are used, added directly as cutters without
                    // buffering.
                    if (ex == null || !ex.IsClosed) continue;
                    var exPlanar = ex.DuplicateCurve();
                    exPlanar.Transform(Transform.PlanarProjection(plane));
                    roadBuffers.Add(exPlanar);
                }
            }
            return ExtractPlotsFromBuffers(boundaryPlanar, roadBuffers, tol);
        }

        /// <summary>
        /// Extends only the ends that lie strictly inside the boundary, as straight lines of half
        /// the boundary's bounding-box diagonal. For example, a diagonal of 200 gives extensions of
        /// 100. Closed roads, and roads with both ends outside or on the boundary, are returned as
        /// the same instance.
        /// </summary>
        public static Curve ExtendRoadToBoundary(Curve road, Curve boundary, Plane plane, double tol)
        {
            if (road.IsClosed) return road;
            bool startInside = boundary.Contains(road.PointAtStart, plane, tol) == PointContainment.Inside;
            bool endInside = boundary.Contains(road.PointAtEnd, plane, tol) == PointContainment.Inside;
            if (!startInside && !endInside) return road;

            var bbox = boundary.GetBoundingBox(true);
            double diag = bbox.Diagonal.Length;
            if (diag <= 0) return road;
            double extDist = diag * 0.5;
            var extended = road.DuplicateCurve();
            if (startInside)
            {
                extended = extended.Extend(CurveEnd.Start, extDist, CurveExtensionStyle.Line);
                // A failed start extension reverts to an unextended copy so the end can still be
                // extended.
                if (extended == null) extended = road.DuplicateCurve();
            }
            if (endInside)
            {
                extended = extended.Extend(CurveEnd.End, extDist, CurveExtensionStyle.Line);
                if (extended == null)
                {
                    // If the end extension fails after a successful start extension, the start
                    // extension is rebuilt from a fresh copy so it is not lost.
                    if (startInside)
                    {
                        extended = road.DuplicateCurve();
                        extended = extended.Extend(CurveEnd.Start, extDist, CurveExtensionStyle.Line) ?? road.DuplicateCurve();
                    }
                    else
                        extended = road.DuplicateCurve();
                }
            }
            PanelLogger.LogDebug($"ExtendRoadToBoundary: extended road (startInside={startInside}, endInside={endInside}, len {road.GetLength():F1} → {extended.GetLength():F1})");
            return extended;
        }

        /// <summary>
        /// Same as the main overload with no inner rings to restore.
        /// </summary>
        public static List<Curve> ExtractPlotsFromBuffers(Curve boundary, IEnumerable<Curve> roadBuffers, double tol, double minArea = 0.0)
        {
            return ExtractPlotsFromBuffers(boundary, roadBuffers, null, tol, minArea);
        }

        /// <summary>
        /// Decomposes a boundary polygon into non-overlapping cells by subtracting road buffers.
        /// Primary path: union → difference (all-at-once or iterative).
        /// Fallback: per-buffer boolean difference (guarantees no overlaps, zero gaps).
        /// When overlapping buffers are detected, compares area coverage of both methods
        /// and keeps whichever has less overlap / more coverage.
        /// </summary>
        /// <summary>
        /// <paramref name="innerRingsToRestore"/>: closed curves (e.g. outer ring from
        /// <see cref="BufferClosedCenterlinePair"/>) that must appear as plot regions even though they
        /// overlap with road buffers. Each is intersected with the boundary so only the part
        /// inside the parcel survives, then added after the main extraction.
        /// </summary>
        public static List<Curve> ExtractPlotsFromBuffers(
            Curve boundary,
            IEnumerable<Curve> roadBuffers,
            IEnumerable<Curve> innerRingsToRestore,
            double tol,
            double minArea = 0.0)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // The plane comes from the boundary itself, and the boundary is projected onto that
            // plane so every boolean runs in 2D. The input curve is left untouched.
            var plane = GetPlane(boundary);
            var boundaryPlanar = boundary.DuplicateCurve();
            boundaryPlanar.Transform(Transform.PlanarProjection(plane));

            // Null or invalid buffers are dropped after projection; open buffers are not filtered
            // here.
            var buffersPlanar = roadBuffers
                .Select(b => {
                    if (b == null) return null;
                    var cv = b.DuplicateCurve();
                    cv.Transform(Transform.PlanarProjection(plane));
                    return cv;
                })
                .Where(b => b != null && b.IsValid)
                .ToList();

            // Only closed, valid rings can be restored.
            var innerRings = (innerRingsToRestore ?? Enumerable.Empty<Curve>())
                .Select(r => {
                    if (r == null) return null;
                    var cv = r.DuplicateCurve();
                    cv.Transform(Transform.PlanarProjection(plane));
                    return cv;
                })
                .Where(r => r != null && r.IsValid && r.IsClosed)
                .Cast<Curve>().ToList();

            // With no buffers, the projected boundary is returned as-is, without area filtering or
            // simplification.
            if (buffersPlanar.Count == 0)
            {
                PanelLogger.LogInfo("ExtractPlotsFromBuffers: 0 road buffers, returning boundary as single plot");
                return new List<Curve> { boundaryPlanar };
            }

            // GetBooleanTolerance doubles the model tolerance with a floor of 0.001, so tol 0.01
            // gives 0.02.
            double boolTol = GetBooleanTolerance(tol);

            // --- Step 1: Union of all road buffers ---
            Curve[] unionedRoads;
            var swUnion = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // The union is rejected when it is empty or has more loops than inputs. For
                // example, 4 buffers producing 6 curves triggers the iterative union.
                unionedRoads = Curve.CreateBooleanUnion(buffersPlanar, boolTol);
                swUnion.Stop();
                PanelLogger.LogDebug($"ExtractPlotsFromBuffers: Union of {buffersPlanar.Count} buffers took {swUnion.ElapsedMilliseconds}ms (result: {unionedRoads?.Length ?? 0} curves)");
                if (unionedRoads == null || unionedRoads.Length == 0 ||
                    unionedRoads.Length > buffersPlanar.Count)
                {
                    PanelLogger.LogWarn($"ExtractPlotsFromBuffers: Union produced {unionedRoads?.Length ?? 0} curves from {buffersPlanar.Count} buffers — trying iterative union");
                    unionedRoads = IterativeBufferUnion(buffersPlanar, boolTol);
                }
            }
            catch (System.Exception ex)
            {
                PanelLogger.LogWarn("ExtractPlotsFromBuffers: Union failed (" + ex.Message + "), trying iterative union");
                unionedRoads = IterativeBufferUnion(buffersPlanar, boolTol);
            }
            // Loops of the union inside another loop are the places the roads enclose, not roads:
            // they are restored as plots like closed-road inner rings instead of being subtracted.
            var enclosed = unionedRoads.Where(h => unionedRoads.Any(o => o != h && o.Contains(h.PointAtStart, plane, boolTol) == PointContainment.Inside)).ToList();
            // A loop counts as enclosed when its start point lies inside another union loop.
            innerRings.AddRange(enclosed);
            // Except compares by reference, so only the exact enclosed curve instances are
            // removed.
            unionedRoads = unionedRoads.Except(enclosed).ToArray();

            double boundaryArea = AreaMassProperties.Compute(boundaryPlanar)?.Area ?? 0.0;
            // Road area counts whole union loops, including any part outside the boundary, which
            // lowers the expected plot area used below.
            double roadsArea = unionedRoads.Sum(r => AreaMassProperties.Compute(r)?.Area ?? 0.0);

            // --- Step 2: Primary path – boundary minus union (all-at-once or iterative) ---
            Curve[] primaryPlots = null;
            var swPrimary = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // A failure leaves primaryPlots null, which sends control to the splitting path.
                primaryPlots = Curve.CreateBooleanDifference(boundaryPlanar, unionedRoads, boolTol);
                PanelLogger.LogDebug($"ExtractPlotsFromBuffers: All-at-once boolean difference → {primaryPlots?.Length ?? 0} curves");
            }
            catch (System.Exception ex)
            {
                PanelLogger.LogWarn("ExtractPlotsFromBuffers: All-at-once difference failed (" + ex.Message + ")");
            }

            // Compute total area of primary plots
            double primaryTotalArea = 0.0;
            bool primaryChecked = false;
            if (primaryPlots != null && primaryPlots.Length > 0)
            {
                primaryTotalArea = primaryPlots
                    .Where(d => d != null && d.IsClosed)
                    .Sum(d => AreaMassProperties.Compute(d)?.Area ?? 0.0);
                double expectedArea = boundaryArea - roadsArea;
                // The fast path is accepted when it covers more than 98% of the boundary area
                // minus the road area. For example, with a boundary of 10000 and roads of 2000,
                // 7900 of plots (98.75%) passes but 7800 (97.5%) does not. A non-positive expected
                // area never passes.
                primaryChecked = expectedArea > 0 && (primaryTotalArea / expectedArea) > 0.98;
                if (!primaryChecked)
                {
                    double pct = (expectedArea > 0) ? (primaryTotalArea / expectedArea) * 100.0 : 0;
                    PanelLogger.LogWarn($"ExtractPlotsFromBuffers: Fast path covers only {pct:F1}% of expected area ({primaryTotalArea:F0}/{expectedArea:F0}m²) — using iterative subtraction");
                }
            }

            // --- Step 3: If primary is poor, run splitting to get per-buffer pieces ---
            if (!primaryChecked)
            {
                // Splitting uses the union loops as cutters, so enclosed loops removed above are
                // not subtracted here either.
                var splitPieces = ExtractPlotsBySplitting(boundaryPlanar, unionedRoads, plane, tol, minArea);
                double splitTotalArea = splitPieces.Sum(p => AreaMassProperties.Compute(p)?.Area ?? 0.0);
                PanelLogger.LogDebug($"ExtractPlotsFromBuffers: Iterative subtraction → {splitPieces.Count} plots, coverage={splitTotalArea:F0}m²");

                // Use whichever result has better (less overlap, more coverage)
                if (splitTotalArea > primaryTotalArea * 1.02)
                {
                    swPrimary.Stop();
                    PanelLogger.LogInfo($"ExtractPlotsFromBuffers: Using iterative result ({splitTotalArea:F0}m² > {primaryTotalArea:F0}m²)");
                    primaryPlots = splitPieces.ToArray();
                }
                else if (primaryPlots == null || primaryPlots.Length == 0)
                {
                    primaryPlots = splitPieces.ToArray();
                }
            }

            swPrimary.Stop();

            // When both methods give nothing, splitting is run again and returned directly. That
            // skips regionizing, gap recovery and inner-ring restoration.
            if (primaryPlots == null || primaryPlots.Length == 0)
            {
                PanelLogger.LogWarn("ExtractPlotsFromBuffers: No geometry from either method. Last resort: splitting fallback.");
                return ExtractPlotsBySplitting(boundaryPlanar, unionedRoads, plane, tol, minArea);
            }

            PanelLogger.LogInfo($"ExtractPlotsFromBuffers: boundary={boundaryArea:F0}m² roads={roadsArea:F0}m² cells={primaryPlots.Length}");

            // --- Step 5: Regionize, filter and simplify ---
            // A loop inside another is a hole of that cell (roads lying within it), not a cell.
            primaryPlots = primaryPlots.Where(p => !primaryPlots.Any(o => o != p && o.Contains(p.PointAtStart, plane, boolTol) == PointContainment.Inside)).ToArray();
            // RegionizeClosedLoops drops open loops and those below max(minArea, 100·tol²), then
            // simplifies each remaining loop.
            var plots = RegionizeClosedLoops(primaryPlots, plane, tol, minArea);
            // Gap detection: when many road buffers overlap significantly (e.g. intersections
            // with thick roads), the union method may leave unassigned regions between buffers.
            // Detect this by comparing union area with sum of individual buffer areas.
            if (buffersPlanar.Count >= 3)
            {
                double sumBufferArea = buffersPlanar
                    .Where(b => b != null && b.IsValid)
                    .Sum(b => AreaMassProperties.Compute(b)?.Area ?? 0.0);
                if (sumBufferArea > roadsArea * 1.1)
                {
                    // Significant overlap between buffers — union may have dropped gap regions.
                    // Run per-buffer difference as recovery pass to find orphaned pieces.
                    PanelLogger.LogDebug($"ExtractPlotsFromBuffers: Buffer overlap detected " +
                        $"(union={roadsArea:F0}m², sum={sumBufferArea:F0}m², ratio={sumBufferArea/roadsArea:F2}). " +
                        $"Running per-buffer recovery.");
                    try
                    {
                        double recoverMin = Math.Max(minArea, tol * tol * 100.0);
                        // The individual buffers are the cutters here, not the union loops, so
                        // regions the union closed off can come back.
                        var recoveredPiecesArr = ExtractPlotsBySplitting(boundaryPlanar,
                            buffersPlanar.Where(b => b != null && b.IsValid).ToArray(),
                            plane, tol, recoverMin);
                        var recoveredAreaSum = recoveredPiecesArr.Sum(p => AreaMassProperties.Compute(p)?.Area ?? 0.0);
                        var existingArea = plots.Sum(p => AreaMassProperties.Compute(p)?.Area ?? 0.0);
                        PanelLogger.LogDebug($"ExtractPlotsFromBuffers: Per-buffer={recoveredAreaSum:F0}m² " +
                            $"({recoveredPiecesArr.Count} plots) vs union={existingArea:F0}m² ({plots.Count} plots)");
                        // If recovery found significantly more area, add orphaned pieces
                        if (recoveredAreaSum > existingArea * 1.03)
                        {
                            PanelLogger.LogWarn($"ExtractPlotsFromBuffers: Recovering gap regions — " +
                                $"per-buffer found {recoveredAreaSum - existingArea:F0}m² more plot area.");
                            int added = 0;
                            foreach (var piece in recoveredPiecesArr)
                            {
                                if (piece == null || !piece.IsClosed) continue;
                                var m = AreaMassProperties.Compute(piece);
                                if (m == null || m.Area <= recoverMin) continue;
                                // Only add if it's not already covered by existing plots
                                bool alreadyCovered = false;
                                for (int ei = 0; ei < plots.Count; ei++)
                                {
                                    // A piece counts as covered when its centroid is inside any
                                    // existing plot. Pieces added earlier in this loop also count,
                                    // so overlapping recovered pieces are not added twice.
                                    if (plots[ei].Contains(m.Centroid, plane, boolTol) == PointContainment.Inside) { alreadyCovered = true; break; }
                                }
                                if (!alreadyCovered)
                                {
                                    plots.Add(SimplifyPlotBoundary(piece, tol) ?? piece);
                                    added++;
                                }
                            }
                            if (added > 0) PanelLogger.LogInfo($"ExtractPlotsFromBuffers: Recovered {added} gap region(s)");
                        }
                    }
                    catch (Exception ex)
                    {
                        PanelLogger.LogWarn("ExtractPlotsFromBuffers: Per-buffer gap recovery failed (" + ex.Message + ")");
                    }
                }
            }
            // Restore closed-road inner rings as plot regions (e.g. circular road interior).
            // These were excluded from boolean operations because they overlap with road buffers,
            // which would otherwise subtract them. We intersect with the boundary and add directly.
            if (innerRings.Count > 0)
            {
                PanelLogger.LogDebug($"ExtractPlotsFromBuffers: Restoring {innerRings.Count} closed-road inner rings as plot regions");
                foreach (var ring in innerRings)
                {
                    try
                    {
                        // Intersect ring with boundary: only the part inside the parcel survives.
                        var clipped = Curve.CreateBooleanIntersection(boundaryPlanar, ring, boolTol);
                        if (clipped != null && clipped.Length > 0)
                        {
                            foreach (var c in clipped)
                            {
                                if (c != null && c.IsClosed)
                                {
                                    var m = AreaMassProperties.Compute(c);
                                    // Clipped ring pieces must exceed minArea, or 100·tol² when no
                                    // minimum is set. They are added without simplification and
                                    // without checks against existing plots.
                                    if (m != null && m.Area > (minArea > 0 ? minArea : tol * tol * 100.0))
                                        plots.Add(c);
                                }
                            }
                        }
                        else
                        {
                            // No intersection result — add the ring directly.
                            var m = AreaMassProperties.Compute(ring);
                            // The unclipped ring is held to the same area floor before being
                            // added.
                            if (m != null && m.Area > (minArea > 0 ? minArea : tol * tol * 100.0))
                                plots.Add(ring);
                        }
                    }
                    catch (Exception ex)
                    {
                        PanelLogger.LogWarn("ExtractPlotsFromBuffers: inner ring restore failed (" + ex.Message + ")");
                    }
                }
                PanelLogger.LogDebug($"ExtractPlotsFromBuffers: After inner ring restore: {plots.Count} plots");
            }

            sw.Stop();
            PanelLogger.LogInfo($"ExtractPlotsFromBuffers: generated {plots.Count} plots in {sw.ElapsedMilliseconds}ms");
            return plots;
        }

        /// <summary>
        /// Iteratively unions road buffers one at a time. Fallback when
        /// CreateBooleanUnion fails or returns an implausible result.
        /// </summary>
        private static Curve[] IterativeBufferUnion(List<Curve> buffers, double boolTol)
        {
            // Merges buffers greedily in input order. Each candidate joins the first result whose
            // widened box overlaps it in X and Y and whose pairwise union is a single curve;
            // otherwise it is kept as a separate result. Results are never merged with each other
            // afterwards, so a buffer bridging two existing groups joins only the first.
            var valid = buffers.Where(b => b != null && b.IsValid).ToList();
            if (valid.Count == 0) return Array.Empty<Curve>();
            if (valid.Count == 1) return new[] { valid[0] };

            var result = new List<Curve> { valid[0] };
            for (int i = 1; i < valid.Count; i++)
            {
                var candidate = valid[i];
                bool mergedIn = false;
                for (int j = 0; j < result.Count; j++)
                {
                    var bbi = result[j].GetBoundingBox(true);
                    var bbc = candidate.GetBoundingBox(true);
                    // Only the existing result's box is widened, by twice the boolean tolerance,
                    // so buffers that nearly touch are still tried.
                    bbi.Inflate(boolTol * 2);
                    if (bbi.Min.X <= bbc.Max.X && bbi.Max.X >= bbc.Min.X &&
                        bbi.Min.Y <= bbc.Max.Y && bbi.Max.Y >= bbc.Min.Y)
                    {
                        try
                        {
                            var pair = new[] { result[j], candidate };
                            var u = Curve.CreateBooleanUnion(pair, boolTol);
                            // A union that returns two or more curves means the pair did not
                            // actually merge, so the next result is tried.
                            if (u != null && u.Length == 1)
                            {
                                result[j] = u[0];
                                mergedIn = true;
                                break;
                            }
                        }
                        catch { }
                    }
                }
                if (!mergedIn) result.Add(candidate);
            }
            PanelLogger.LogDebug($"IterativeBufferUnion: {buffers.Count} buffers → {result.Count} unioned curves");
            return result.ToArray();
        }
    }
}
