/*
 * Turns road centerlines into closed buffer regions by offsetting to both sides and capping the
 * ends, plus tolerance and plane helpers. Open roads try offsets of the original curve, then a
 * polyline approximation, then a plain rectangle, and pick one offset per side by closeness to the
 * road midpoint. The two sides are joined with straight caps, pairing ends by the smaller total
 * gap. Closed roads keep the largest offset loop as the outer buffer and the smallest as the inner
 * ring. The asymmetric variant uses different distances per side and delegates to the symmetric
 * one when they nearly match.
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
        private static double GetBooleanTolerance(double modelTol)
        {
            // Doubles the model tolerance with a floor of 0.001: tol 0.01 gives 0.02, and tol
            // 0.0001 gives 0.001.
            return Math.Max(modelTol * 2.0, 0.001);
        }

        public static Plane GetPlane(Curve boundary)
        {
            // A planar curve returns its own plane; otherwise a plane is fitted to sampled points,
            // with world XY as the last resort.
            if (boundary.TryGetPlane(out var plane)) return plane;

            var samples = new List<Point3d>();
            int count = 50;
            double t0 = boundary.Domain.T0;
            double t1 = boundary.Domain.T1;
            // The inclusive loop takes 51 samples evenly spaced in parameter, not arc length, from
            // T0 through T1.
            for (int i = 0; i <= count; i++)
            {
                double t = t0 + (t1 - t0) * i / count;
                samples.Add(boundary.PointAt(t));
            }
            if (Plane.FitPlaneToPoints(samples, out var fitted) == PlaneFitResult.Success) return fitted;
            return Plane.WorldXY;
        }

        /// <summary>
        /// High-fidelity buffer that preserves layout boundaries by performing
        /// an offset regionization (bi-directional offset) instead of a stroke.
        /// </summary>
        public static Curve BufferOpenCenterline(Curve road, double d, Plane plane, double tol, CurveOffsetCornerStyle corner = CurveOffsetCornerStyle.Round)
        {
            // A null road or a non-positive distance yields null.
            if (road == null || d <= 0) {
                PanelLogger.LogWarn($"BufferOpenCenterline: invalid input (road={road != null}, d={d})");
                return null;
            }
            // Closed roads get the outer loop of the closed-road pair instead of capped offsets.
            if (road.IsClosed) return BufferClosedCenterline(road, d, plane, tol, corner);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var posOffsets = road.Offset(plane, d, tol, corner);
                var negOffsets = road.Offset(plane, -d, tol, corner);

                // The midpoint is taken at the middle of the parameter domain and used to pick the
                // offset candidate closest to the road's middle.
                var mid = road.Domain.Mid;
                var midPoint = road.PointAt(mid);
                var pos = SelectBestOffsetCandidate(posOffsets, road, midPoint, plane, tol);
                var neg = SelectBestOffsetCandidate(negOffsets, road, midPoint, plane, tol);

                // Tier 2: simplified road variant
                if (pos == null || neg == null)
                {
                    PanelLogger.LogDebug($"BufferOpenCenterline: Tier 1 offset failed (len={road.GetLength():F1}m, d={d:F2}m) — trying Tier 2 (Simplify)");
                    var roadSimp = road.DuplicateCurve();
                    roadSimp.Simplify(CurveSimplifyOptions.All, tol, RhinoMath.ToRadians(1.0));
                    var posSimp = roadSimp.Offset(plane, d, tol, corner);
                    var negSimp = roadSimp.Offset(plane, -d, tol, corner);
                    var midSimp = roadSimp.PointAt(roadSimp.Domain.Mid);
                    pos = SelectBestOffsetCandidate(posSimp, roadSimp, midSimp, plane, tol);
                    neg = SelectBestOffsetCandidate(negSimp, roadSimp, midSimp, plane, tol);
                    if (pos != null && neg != null) PanelLogger.LogDebug("BufferOpenCenterline: Tier 2 (Simplify) succeeded");
                }

                // Tier 3: polyline approximation
                if (pos == null || neg == null)
                {
                    PanelLogger.LogDebug("BufferOpenCenterline: Tier 2 failed — trying Tier 3 (ToPolyline)");
                    // The polyline may deviate up to 5·tol from the road (0.05 for tol 0.01); the
                    // zero arguments leave the other segment limits unset.
                    var polyline = road.ToPolyline(0, 0, 0, 0, 0, tol * 5.0, 0, 0, true);
                    if (polyline != null)
                    {
                        var posPoly = polyline.Offset(plane, d, tol, corner);
                        var negPoly = polyline.Offset(plane, -d, tol, corner);
                        var midPoly = polyline.PointAt(polyline.Domain.Mid);
                        pos = SelectBestOffsetCandidate(posPoly, polyline, midPoly, plane, tol);
                        neg = SelectBestOffsetCandidate(negPoly, polyline, midPoly, plane, tol);
                        if (pos != null && neg != null) PanelLogger.LogWarn($"BufferOpenCenterline: Tier 3 (ToPolyline) succeeded — road had complex geometry (len={road.GetLength():F1}m, d={d:F2}m)");
                    }
                }

                // Tier 4: minimal rectangular buffer
                if (pos == null || neg == null)
                {
                    PanelLogger.LogWarn($"BufferOpenCenterline: All offset tiers failed (pos={posOffsets?.Length ?? 0}, neg={negOffsets?.Length ?? 0}, len={road.GetLength():F2}m, d={d:F2}m) — using rectangular fallback");
                    // The rectangle spans only the straight chord between the road's endpoints and
                    // ignores any curvature between them.
                    var fallback = BufferShortLine(road, d, plane, tol);
                    if (fallback != null) PanelLogger.LogInfo("BufferOpenCenterline: Rectangular fallback produced buffer");
                    return fallback;
                }

                var p1 = pos.PointAtStart;
                var p2 = pos.PointAtEnd;
                var n1 = neg.PointAtStart;
                var n2 = neg.PointAtEnd;

                double distAB = p1.DistanceTo(n1) + p2.DistanceTo(n2);
                // Compares straight pairing (start to start, end to end) with crossed pairing by
                // summed cap length. Offsets that run the same way as each other make the straight
                // sum smaller.
                double distAC = p1.DistanceTo(n2) + p2.DistanceTo(n1);

                var segments = new List<Curve>();

                if (distAB <= distAC)
                {
                    var c1 = new LineCurve(new Line(p1, n1));
                    var c2 = new LineCurve(new Line(p2, n2));

                    var rev = neg.DuplicateCurve();
                    rev.Reverse();

                    segments.AddRange(new[] { pos, c2, rev, c1 });
                }
                else
                {
                    var c1 = new LineCurve(new Line(p1, n2));
                    var c2 = new LineCurve(new Line(p2, n1));

                    var rev = neg.DuplicateCurve();
                    rev.Reverse();

                    segments.AddRange(new[] { pos, c2, rev, c1 });
                }

                // The list order is not a consistent loop direction in every case; the join relies
                // on the segment ends meeting within tol.
                var joined = Curve.JoinCurves(segments, tol);
                if (joined == null || joined.Length == 0) {
                    PanelLogger.LogWarn($"BufferOpenCenterline: join failed for road (parts={segments.Count})");
                    return null;
                }
                var closedCurves = joined.Where(c => c != null && c.IsClosed).ToList();
                if (closedCurves.Count == 0) {
                    PanelLogger.LogWarn($"BufferOpenCenterline: no closed curves after join (joined={joined.Length} curves)");
                    return null;
                }

                // Several closed results can appear when offsets self-intersect, so the largest
                // area is taken as the buffer.
                var result = closedCurves.OrderByDescending(c => AreaMassProperties.Compute(c)?.Area ?? 0).First();

                sw.Stop();
                // Only buffers taking more than 10 ms are logged.
                if (sw.ElapsedMilliseconds > 10)
                    PanelLogger.LogDebug($"BufferOpenCenterline: heavy buffer for road took {sw.ElapsedMilliseconds}ms (len={road.GetLength():F1}m)");

                return result;
            } catch (Exception ex) {
                PanelLogger.LogError("BufferOpenCenterline: exception: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Like <see cref="BufferOpenCenterline"/> but returns BOTH the outer (largest) and inner
        /// (smallest) closed curves from the two offset branches.
        /// For closed (circular) roads the outer is the road-corridor plot but the inner
        /// represents the buildable area inside the ring.
        /// </summary>
        public static (Curve outer, Curve inner) BufferClosedCenterlinePair(Curve road, double d, Plane plane, double tol, CurveOffsetCornerStyle corner = CurveOffsetCornerStyle.Round)
        {
            // Scans both offset groups and ignores open or invalid curves, keeping the largest
            // absolute area as outer and the smallest as inner. For a circle of radius 50 with d =
            // 5, the loops of radius 55 and 45 become outer and inner.
            try
            {
                var posOffsets = road.Offset(plane, d, tol, corner);
                var negOffsets = road.Offset(plane, -d, tol, corner);

                Curve outer = null, inner = null;
                double outerArea = 0, innerArea = double.MaxValue;

                foreach (var group in new[] { posOffsets, negOffsets })
                {
                    if (group == null) continue;
                    foreach (var c in group)
                    {
                        if (c == null || !c.IsValid || !c.IsClosed) continue;
                        var props = AreaMassProperties.Compute(c);
                        if (props == null) continue;
                        double a = Math.Abs(props.Area);
                        if (a > outerArea) { outerArea = a; outer = c; }
                        if (a < innerArea) { innerArea = a; inner = c; }
                    }
                }
                // A single closed offset is both largest and smallest, so inner is cleared to
                // avoid returning the same curve twice.
                if (outer != null && inner != null && outerArea == innerArea) inner = null;
                Normero.Core.Infrastructure.Services.PanelLogger.LogDebug(
                    $"BufferClosedCenterlinePair: outer={outerArea:F1} inner={innerArea:F1} for closed road (len={road.GetLength():F1}m)");
                return (outer, inner);
            }
            catch (Exception ex)
            {
                Normero.Core.Infrastructure.Services.PanelLogger.LogError(
                    "BufferClosedCenterlinePair: exception: " + ex.Message);
                return (null, null);
            }
        }

        /// <summary>
        /// Returns only the outer loop, which may be null if no closed offset came back.
        /// </summary>
        private static Curve BufferClosedCenterline(Curve road, double d, Plane plane, double tol, CurveOffsetCornerStyle corner)
        {
            return BufferClosedCenterlinePair(road, d, plane, tol, corner).outer;
        }

        /// <summary>
        /// Asymmetric open-curve buffer: builds a closed polygon where the left side
        /// extends by <paramref name="leftD"/> and the right side by <paramref name="rightD"/>.
        /// </summary>
        public static Curve BufferOpenCenterlineAsymmetric(Curve road, double leftD, double rightD, Plane plane, double tol, CurveOffsetCornerStyle corner = CurveOffsetCornerStyle.Round)
        {
            if (road == null || leftD <= 0 || rightD <= 0) return null;
            // A closed road is buffered symmetrically by the larger of the two distances.
            if (road.IsClosed) return BufferClosedCenterline(road, Math.Max(leftD, rightD), plane, tol, corner);
            // Distances count as equal within max(tol, 0.0001 × the larger distance). For example,
            // left 5 and right 5.0003 with tol 0.001 differ by 0.0003, so the symmetric buffer of
            // 5 is used.
            if (Math.Abs(leftD - rightD) < Math.Max(tol, Math.Max(leftD, rightD) * 0.0001)) return BufferOpenCenterline(road, leftD, plane, tol, corner);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // leftD is applied as the positive offset and rightD as the negative offset
                // relative to the plane.
                var posOffsets = road.Offset(plane, leftD, tol, corner);
                var negOffsets = road.Offset(plane, -rightD, tol, corner);

                var mid = road.Domain.Mid;
                var midPoint = road.PointAt(mid);
                var pos = SelectBestOffsetCandidate(posOffsets, road, midPoint, plane, tol);
                var neg = SelectBestOffsetCandidate(negOffsets, road, midPoint, plane, tol);
                // Unlike the symmetric buffer, no simplified, polyline or rectangle fallback is
                // tried.
                if (pos == null || neg == null) return null;

                var p1 = pos.PointAtStart;
                var p2 = pos.PointAtEnd;
                var n1 = neg.PointAtStart;
                var n2 = neg.PointAtEnd;

                double distAB = p1.DistanceTo(n1) + p2.DistanceTo(n2);
                double distAC = p1.DistanceTo(n2) + p2.DistanceTo(n1);

                var segments = new List<Curve>();
                if (distAB <= distAC)
                {
                    var rev = neg.DuplicateCurve();
                    rev.Reverse();
                    segments.AddRange(new[] { pos, new LineCurve(new Line(p2, n2)), rev, new LineCurve(new Line(n1, p1)) });
                }
                else
                {
                    var rev = neg.DuplicateCurve();
                    rev.Reverse();
                    segments.AddRange(new[] { pos, new LineCurve(new Line(p2, n1)), rev, new LineCurve(new Line(n2, p1)) });
                }

                var joined = Curve.JoinCurves(segments, tol);
                if (joined == null || joined.Length == 0) return null;
                var closed = joined.Where(c => c != null && c.IsClosed).ToList();
                if (closed.Count == 0) return null;
                return closed.OrderByDescending(c => AreaMassProperties.Compute(c)?.Area ?? 0).First();
            }
            catch (Exception ex)
            {
                Normero.Core.Infrastructure.Services.PanelLogger.LogError("BufferOpenCenterlineAsymmetric: exception: " + ex.Message);
                return null;
            }
            finally
            {
                // The finally block times every exit path, including early nulls and exceptions,
                // and logs only those over 10 ms.
                sw.Stop();
                if (sw.ElapsedMilliseconds > 10)
                    Normero.Core.Infrastructure.Services.PanelLogger.LogDebug(
                        $"BufferOpenCenterlineAsymmetric: took {sw.ElapsedMilliseconds}ms (left={leftD:F2}m right={rightD:F2}m)");
            }
        }

        /// <summary>
        /// Builds a rectangle 2·d wide around the straight chord between the endpoints. For a road
        /// from (0,0) to (10,0) in the XY plane with d = 2, the corners run (0,−2), (10,−2),
        /// (10,2), (0,2). The first corner is repeated at the end to close the curve.
        /// </summary>
        public static Curve BufferShortLine(Curve road, double d, Plane plane, double tol)
        {
            try
            {
                if (road.GetLength() < tol) return null;
                var p0 = road.PointAtStart;
                var p1 = road.PointAtEnd;
                var dir = p1 - p0;
                dir.Unitize();
                var perp = Vector3d.CrossProduct(dir, plane.ZAxis);
                // When the chord is parallel to the plane normal, the cross product is tiny and
                // the plane's X axis is used as the side direction instead.
                if (perp.IsTiny(tol)) perp = plane.XAxis; else perp.Unitize();

                var pts = new List<Point3d> { p0 + perp * d, p1 + perp * d, p1 - perp * d, p0 - perp * d, p0 + perp * d };
                return new PolylineCurve(pts);
            } catch { return null; }
        }
    }
}
