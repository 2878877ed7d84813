using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Normero.Features.Semantic.Core;
using Normero.Features.Semantic.Contracts;
using Normero.Features.Systems.Core;
using Normero.Features.Systems.Visualization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino.UI;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Normero.Features.Systems.Implementations
{
    public partial class SmartPlotsSystem : ISystem
    {
        // ── Fillet Junction Helpers ──────────────────────────────

        /// <summary>
        /// Checks whether two road IDs are "+"/"-" sides of the same bidirectional segment,
        /// by comparing the first 15 GUID bytes: only the last byte may differ.
        /// </summary>
        private static bool AreZoneSiblings(Guid idA, Guid idB)
        {
            // Equal IDs count as siblings, so a road paired with itself is trimmed rather than
            // filleted.
            if (idA == idB) return true;
            byte[] a = idA.ToByteArray();
            byte[] b = idB.ToByteArray();
            // Only bytes 0 to 14 are compared; a difference in byte 15 alone still counts as
            // siblings.
            for (int i = 0; i < 15; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Computes precise lane-edge polyline pairs for a road by offsetting the centerline
        /// at each cumulative lane boundary. Returns one RoadLaneDisplayItem per lane segment.
        /// </summary>
        private static List<SmartPlotsConduit.RoadLaneDisplayItem> ComputeRoadLaneCurves(
            Curve roadCurve, RoadCrossSectionData crossSection, Guid roadId,
            Plane plane, double tolerance)
        {
            var items = new List<SmartPlotsConduit.RoadLaneDisplayItem>();
            // The segment widths take precedence; TotalWidth is used only when they sum to zero or
            // less. For example, segments 3.5 + 3.0 give a half-width of 3.25, and offsets run
            // from -3.25 up to +3.25.
            double totalW = crossSection.Segments.Sum(s => s.Width);
            double halfW = (totalW > 0 ? totalW : crossSection.TotalWidth) / 2.0;
            double currentOffset = -halfW;

            foreach (var seg in crossSection.Segments)
            {
                double leftOff = currentOffset;
                double rightOff = currentOffset + seg.Width;

                Curve leftEdge = null, rightEdge = null;
                try
                {
                    var lOff = roadCurve.Offset(plane, leftOff, tolerance,
                        CurveOffsetCornerStyle.Round);
                    // Offsetting can split a curve into pieces, so only the longest piece is kept
                    // as the lane edge.
                    if (lOff != null && lOff.Length > 0) leftEdge = SelectLongestCurve(lOff);

                    var rOff = roadCurve.Offset(plane, rightOff, tolerance,
                        CurveOffsetCornerStyle.Round);
                    if (rOff != null && rOff.Length > 0) rightEdge = SelectLongestCurve(rOff);
                }
                catch { }

                if (leftEdge != null || rightEdge != null)
                {
                    items.Add(new SmartPlotsConduit.RoadLaneDisplayItem
                    {
                        RoadId = roadId,
                        LaneTypeId = seg.TypeId,
                        LeftEdge = leftEdge,
                        RightEdge = rightEdge,
                        FillColor = GetLaneColorForType(seg.TypeId),
                        Width = seg.Width
                    });
                }

                // Boundaries are cumulative, so each lane's left offset equals the previous lane's
                // right offset even when an edge failed.
                currentOffset = rightOff;
            }
            return items;
        }

        /// <summary>
        /// At each junction between roads, closes the gap between the facing outer lane
        /// edges of neighbouring roads: collinear or sibling roads are trimmed at a common
        /// cut plane, all others get a curb-return fillet arc.
        /// </summary>
        private static void ApplyCurbReturnFillets(
            SuperplotContext ctx,
            List<SmartPlotsConduit.RoadLaneDisplayItem> lanes,
            Plane plane, double tolerance)
        {
            // Curb returns need at least two roads meeting and some lanes to edit.
            if (ctx.RoadCurves.Count < 2 || lanes.Count == 0)
                return;

            double defaultRad = 3.0;

            // Build topology
            var inputCurves = new List<(Guid roadId, Curve curve)>(ctx.RoadCurves.Count);
            for (int i = 0; i < ctx.RoadCurves.Count; i++)
                inputCurves.Add((ctx.RoadIds[i], ctx.RoadCurves[i]));
            // Endpoints are snapped using ten times the tolerance, with a floor of 0.5. This
            // differs from the patch builder, which scales its floor by UnitScale.
            var graph = RoadTopologyGraph.Build(inputCurves, Math.Max(tolerance * 10, 0.5));

            // Group lanes by road
            var lanesByRoad = lanes.GroupBy(l => l.RoadId).ToDictionary(g => g.Key, g => g.ToList());

            // Road curve lookup
            var curveById = new Dictionary<Guid, Curve>();
            for (int i = 0; i < ctx.RoadIds.Count; i++)
                curveById[ctx.RoadIds[i]] = ctx.RoadCurves[i];

            // Replaces a road's outer curb on the right (or left) of the direction in which the
            // road leaves the node: the right of travel when the road starts there, else its left.
            void SetCurb(Guid rid, bool isAtStart, bool right, Curve curve)
            {
                var roadLanes = lanesByRoad[rid];
                if (right == isAtStart) { roadLanes.Last().RightEdge?.Dispose(); roadLanes.Last().RightEdge = curve; }
                else { roadLanes.First().LeftEdge?.Dispose(); roadLanes.First().LeftEdge = curve; }
            }

            foreach (var node in graph.Nodes)
            {
                if (node.Kind == RoadTopologyGraph.NodeKind.DeadEnd) continue;

                // Pass-through joins get no curb returns
                if (node.Kind == RoadTopologyGraph.NodeKind.PassThrough) continue;

                // Collect edges per road at this junction
                var edges = new List<(Guid roadId, Curve left, Curve right, bool isAtStart, Rhino.Geometry.Vector3d roadTangentInward)>();

                foreach (Guid rid in node.ConnectedRoadIds)
                {
                    if (!lanesByRoad.TryGetValue(rid, out var roadLanes) || roadLanes.Count == 0) continue;
                    // The first lane carries the road's outer left curb and the last lane its
                    // outer right curb, so only these two are trimmed or filleted.
                    Curve leftEdge = roadLanes.First().LeftEdge;
                    Curve rightEdge = roadLanes.Last().RightEdge;

                    bool isAtStart = false;
                    Rhino.Geometry.Vector3d tangent = plane.XAxis;
                    if (curveById.TryGetValue(rid, out Curve roadCurve))
                    {
                        double dStart = node.Position.DistanceTo(roadCurve.PointAtStart);
                        double dEnd = node.Position.DistanceTo(roadCurve.PointAtEnd);
                        // The node is matched to whichever road end lies closer, and that decides
                        // the end at which the curb is cut.
                        isAtStart = dStart < dEnd;
                        tangent = GetRoadTangentAtNode(roadCurve, node.Position);
                    }
                    // Left and right are taken along the direction leaving the node.
                    if (!isAtStart) (leftEdge, rightEdge) = (rightEdge, leftEdge);
                    edges.Add((rid, leftEdge, rightEdge, isAtStart, tangent));
                }
                if (edges.Count < 2) continue;
                // Roads are ordered clockwise round the node by the direction leaving it, so each
                // road's right curb faces the next road's left curb.
                edges = edges.OrderByDescending(ed => Math.Atan2(-ed.roadTangentInward.Y, -ed.roadTangentInward.X)).ToList();

                for (int i = 0; i < edges.Count; i++)
                {
                    var edgeA = edges[i];
                    Guid roadIdA = edgeA.roadId;
                    Curve rightA = edgeA.right;
                    bool isAtStartA = edgeA.isAtStart;
                    Rhino.Geometry.Vector3d tangentA = edgeA.roadTangentInward;

                    // Each road is paired with the next in the list, wrapping round, so road A's
                    // right curb faces road B's left curb.
                    var edgeB = edges[(i + 1) % edges.Count];
                    Guid roadIdB = edgeB.roadId;
                    Curve leftB = edgeB.left;
                    bool isAtStartB = edgeB.isAtStart;
                    Rhino.Geometry.Vector3d tangentB = edgeB.roadTangentInward;

                    if (rightA == null || !rightA.IsValid || leftB == null || !leftB.IsValid) continue;

                    // Tangents within 25 degrees of straight through count as one continuing road
                    // and get a straight closure instead of an arc.
                    bool isCollinear = AreRoadsCollinear(tangentA, tangentB, 25.0);
                    bool isZoneSibling = AreZoneSiblings(roadIdA, roadIdB);

                    if (isCollinear || isZoneSibling)
                    {
                        // ── Zone closure: connect the two facing side lanes ──
                        // Instead of a round fillet arc, the curbs are split at a common
                        // cut plane through the junction so the lanes meet in a straight line.
                        try
                        {
                            // Subtracting works because both tangents point into their roads; for
                            // two collinear roads meeting head-on they are roughly opposite, so
                            // the difference gives the shared road direction. For example (1,0)
                            // and (-1,0) give (2,0).
                            var avgTangent = tangentA - tangentB;
                            avgTangent.Z = 0.0;
                            // Sibling roads can share a direction, which cancels the difference to
                            // zero; falling back to road A's tangent keeps the cut plane defined.
                            if (avgTangent.Length < 1e-6) avgTangent = tangentA;
                            avgTangent.Unitize();

                            // The plane normal is the road direction, so the plane cuts straight
                            // across both curbs through the junction point.
                            var cutPlane = new Plane(node.Position, avgTangent);

                            // Trim Right edge of Road A at the cut plane
                            var intA = Rhino.Geometry.Intersect.Intersection.CurvePlane(rightA, cutPlane, tolerance);
                            if (intA != null && intA.Count > 0)
                            {
                                double targetT = isAtStartA ? rightA.Domain.Min : rightA.Domain.Max;
                                // An edge can cross the cut plane more than once; the crossing
                                // nearest the junction-side end of the edge is taken.
                                var bestEv = intA.OrderBy(ev => Math.Abs(ev.ParameterA - targetT)).First();
                                var splitA = rightA.Split(bestEv.ParameterA);
                                if (splitA != null && splitA.Length == 2)
                                {
                                    // Keep the half that runs away from the junction
                                    Curve kept = isAtStartA ? splitA[1] : splitA[0];
                                    if (kept.IsValid)
                                    {
                                        // The replaced edge curve is disposed before being
                                        // overwritten, so each lane owns exactly one curve per
                                        // side.
                                        SetCurb(roadIdA, isAtStartA, true, kept);
                                    }
                                }
                            }

                            // Trim Left edge of Road B at the cut plane
                            var intB = Rhino.Geometry.Intersect.Intersection.CurvePlane(leftB, cutPlane, tolerance);
                            if (intB != null && intB.Count > 0)
                            {
                                double targetT = isAtStartB ? leftB.Domain.Min : leftB.Domain.Max;
                                var bestEv = intB.OrderBy(ev => Math.Abs(ev.ParameterA - targetT)).First();
                                var splitB = leftB.Split(bestEv.ParameterA);
                                if (splitB != null && splitB.Length == 2)
                                {
                                    Curve kept = isAtStartB ? splitB[1] : splitB[0];
                                    if (kept.IsValid)
                                    {
                                        SetCurb(roadIdB, isAtStartB, false, kept);
                                    }
                                }
                            }
                            continue;
                        }
                        catch { continue; }
                    }

                    // ── Non-collinear: standard fillet cap ──
                    // The fillet keeps the part of each curb holding its base point, so the base
                    // points are the curb ends away from the junction.
                    double splitT1 = isAtStartA ? rightA.Domain.Max : rightA.Domain.Min;
                    double splitT2 = isAtStartB ? leftB.Domain.Max : leftB.Domain.Min;

                    double radius = defaultRad;
                    var presetResult = SemanticContext.Instance
                        .GetPresetData(roadIdA, "urban", "2d");
                    if (presetResult != null &&
                        presetResult.Params.TryGetValue("curb_return_radius", out var rVal))
                    {
                        // A missing or unparsable preset value leaves the parsed value at zero, so
                        // the 3.0 default stays in force.
                        double.TryParse(rVal?.ToString(),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed);
                        if (parsed > 0) radius = parsed;
                    }
                    // A radius below tolerance cannot produce an arc, so this pair is left
                    // untouched.
                    if (radius < tolerance) continue;

                    try
                    {
                        Curve[] arcs = Curve.CreateFilletCurves(
                            rightA, new Point3d(rightA.PointAt(splitT1)),
                            leftB, new Point3d(leftB.PointAt(splitT2)),
                            radius, false, true, false, tolerance,
                            RhinoMath.ToRadians(1.0));

                        if (arcs == null || arcs.Length == 0) continue;

                        // Only with at least three pieces are index 0 and index 2 treated as the
                        // two trimmed curbs; the arc between them is added as a curb line of its
                        // own. Other results are ignored.
                        if (arcs.Length >= 3)
                        {
                            var outerA = lanesByRoad[roadIdA].Last();

                            if (arcs[1] != null && arcs[1].IsValid)
                                lanes.Add(new SmartPlotsConduit.RoadLaneDisplayItem { RoadId = roadIdA, LaneTypeId = outerA.LaneTypeId, LeftEdge = arcs[1], FillColor = outerA.FillColor });

                            if (arcs[0] != null && arcs[0].IsValid)
                            {
                                SetCurb(roadIdA, isAtStartA, true, arcs[0]);
                            }

                            if (arcs[2] != null && arcs[2].IsValid)
                            {
                                SetCurb(roadIdB, isAtStartB, false, arcs[2]);
                            }
                        }
                    }
                    catch { }
                }
            }
        }

        // ─────────────────────────────────────────────────────────────────
        //  Junction Patches
        // ─────────────────────────────────────────────────────────────────

        /// <summary>
        /// Builds closed junction-patch curves.
        ///
        /// Dead end inside the boundary: a circle with the widest half-width.
        /// Pass-through between sibling roads of different widths: a NURBS chamfer
        /// patch on each side that blends the width change.
        /// Intersections: a circular cap with the widest half-width.
        /// </summary>
        private static List<Curve> BuildJunctionPatchCurves(
            SuperplotContext ctx, Plane plane, double tolerance)
        {
            var patchCurves = new List<Curve>();
            if (ctx.RoadCurves.Count < 1) return patchCurves;

            var inputCurves = new List<(Guid roadId, Curve curve)>(ctx.RoadCurves.Count);
            for (int i = 0; i < ctx.RoadCurves.Count; i++)
                inputCurves.Add((ctx.RoadIds[i], ctx.RoadCurves[i]));
            var graph = RoadTopologyGraph.Build(inputCurves, Math.Max(tolerance * 10, 0.5 * ctx.UnitScale));

            var halfWidths = new Dictionary<Guid, double>();
            for (int i = 0; i < ctx.RoadIds.Count; i++)
                halfWidths[ctx.RoadIds[i]] = ctx.RoadOffsets[i];

            foreach (var node in graph.Nodes)
            {
                // A road with no recorded half-width counts as zero, and a node with no roads
                // yields zero, which the tolerance check then skips.
                double maxHW = node.ConnectedRoadIds
                    .Select(rid => halfWidths.TryGetValue(rid, out double hw) ? hw : 0.0)
                    .DefaultIfEmpty(0.0).Max();

                if (maxHW <= tolerance) continue;

                if (node.Kind == RoadTopologyGraph.NodeKind.DeadEnd)
                {
                    // ── Dead-End Circle Patch ──
                    var pos = node.Position;
                    var centerEnd = new Point3d(pos.X, pos.Y, plane.OriginZ);
                    
                    // Only cap dead ends whose center lies inside the boundary
                    if (ctx.Boundary.Contains(centerEnd, plane, tolerance) != PointContainment.Inside)
                        continue; // Skip patching this end cap to avoid an abrupt hard cut!
                    
                    Circle circle = new Circle(new Plane(centerEnd, plane.ZAxis), maxHW);
                    var nc = circle.ToNurbsCurve();
                    if (nc != null && nc.IsValid) patchCurves.Add(nc);
                    continue;
                }

                if (node.Kind == RoadTopologyGraph.NodeKind.PassThrough)
                {
                    // Only sibling roads (+/- sides of one bidirectional segment) whose
                    // widths differ get a chamfer.
                    if (node.ConnectedRoadIds.Count < 2) continue;
                    Guid idA = node.ConnectedRoadIds[0];
                    Guid idB = node.ConnectedRoadIds[1];
                    // Only the first two connected roads are checked; pass-throughs between
                    // unrelated roads get no patch.
                    if (!AreZoneSiblings(idA, idB)) continue;

                    double hwA = 0, hwB = 0;
                    halfWidths.TryGetValue(idA, out hwA);
                    halfWidths.TryGetValue(idB, out hwB);
                    if (Math.Abs(hwA - hwB) < tolerance) continue; // Directly aligned siblings: no fillet needed

                    // ── Pass-through Chamfer ──
                    // Smoothly blends the width change using a NURBS chamfer (Bezier ease).
                    var pos = node.Position;
                    var center = new Point3d(pos.X, pos.Y, plane.OriginZ);

                    Vector3d tangent = plane.XAxis;
                    // The tangent is taken from road A, matching the sign chosen below.
                    for (int i = 0; i < ctx.RoadIds.Count; i++)
                    {
                        if (ctx.RoadIds[i] == idA)
                        {
                            tangent = GetRoadTangentAtNode(ctx.RoadCurves[i], pos);
                            break;
                        }
                    }
                    Vector3d rPerp = Vector3d.CrossProduct(tangent, plane.ZAxis);
                    rPerp.Unitize();

                    double mainW = Math.Max(hwA, hwB);
                    double subW = Math.Min(hwA, hwB);
                    // The blend is six times the width step long, with a minimum of 1.5. For
                    // example, half-widths 4.0 and 3.0 give a length of 6.0.
                    double tLen = Math.Max((mainW - subW) * 6.0, 1.5);
                    // The flip makes the chamfer always run from the wider side (pA, mainW) to the
                    // narrower side (pB, subW).
                    double sign = hwA >= hwB ? 1.0 : -1.0;
                    Vector3d inDir = -tangent * sign;

                    foreach (int side in new int[] { 1, -1 })
                    {
                        try
                        {
                            // Corners
                            Point3d pA = center + (inDir * (-tLen / 2.0)) + (rPerp * (side * mainW));
                            Point3d pB = center + (inDir * (tLen / 2.0)) + (rPerp * (side * subW));
                            
                            // Placing the inner control points a third of the length along the
                            // road direction gives the cubic zero slope at both ends, so it meets
                            // each curb tangentially.
                            double cLen = tLen / 3.0;
                            Point3d c1 = pA + (inDir * cLen);      // Tangent point on curb
                            Point3d c2 = pB - (inDir * cLen);      // Incoming tangent point

                            var chamferNurbs = NurbsCurve.Create(false, 3, new[] { pA, c1, c2, pB });
                            if (chamferNurbs == null || !chamferNurbs.IsValid) continue;

                            // pC coincides with pB, so lineInner has zero length; the closed
                            // outline is chamfer, then pB to pD along the narrow half-width, then
                            // back out to pA.
                            Point3d pC = center + (inDir * (tLen / 2.0)) + (rPerp * (side * subW));
                            Point3d pD = center + (inDir * (-tLen / 2.0)) + (rPerp * (side * subW));

                            var lineInner = new LineCurve(pB, pC);
                            var lineEnd = new LineCurve(pC, pD);
                            var lineMainInner = new LineCurve(pD, pA);

                            // Joining uses ten times the tolerance, and only a single closed valid
                            // result is kept.
                            var joined = Curve.JoinCurves(new Curve[] { chamferNurbs, lineInner, lineEnd, lineMainInner }, tolerance * 10);
                            if (joined != null && joined.Length > 0 && joined[0].IsClosed && joined[0].IsValid)
                                patchCurves.Add(joined[0]);
                        }
                        catch { }
                    }
                    continue;
                }

                // This relies on NodeKind ordering, where TJunction and every later kind count as
                // real intersections.
                if (node.Kind < RoadTopologyGraph.NodeKind.TJunction) continue;

                // ── Real Intersections (3+ roads): circular mouth cap ──
                {
                    // Place the cap at the Z-origin of the zone plane so the arc is coplanar
                    // with all lane edges and can be filled quad-by-quad by the renderer.
                    var pos3 = node.Position;
                    // The centre is flattened to the plane's Z so the cap lies in the same plane
                    // as the lane edges.
                    var centerV = new Point3d(pos3.X, pos3.Y, plane.OriginZ);
                    var capCircle = new Circle(new Plane(centerV, plane.ZAxis), maxHW);
                    var capNurbs = capCircle.ToNurbsCurve();
                    if (capNurbs != null && capNurbs.IsValid)
                        patchCurves.Add(capNurbs);
                }
            }

            return patchCurves;
        }
    }
}
