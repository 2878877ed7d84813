/*
 * Builds flat junction meshes where roads meet and declares the private data holders that carry
 * per-superplot inputs and results. BuildJunctionPatches pairs each road id with its centreline,
 * builds a topology graph and walks its nodes. At pass-through nodes whose two roads are zone
 * siblings with different offsets, it emits two curved strip meshes. At other non-dead-end nodes
 * it gathers nearby lane-edge endpoints and hands them to BuildConvexHullFanMesh. RoadCurves,
 * RoadIds and RoadOffsets are read by a shared index, so they must be kept in the same order. An
 * exception at one junction skips only that junction.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Timers;
using System.Runtime.InteropServices;
using Normero.Features.Semantic.Contracts;
using Normero.Features.Semantic.Core;
using Normero.Features.Systems.Core;
using Normero.Features.Systems.Handlers;
using Normero.Features.Urban.Services;
using Normero.Features.Systems.Visualization;
using Rhino;
using Rhino.Geometry;

namespace Normero.Features.Systems.Implementations;

public partial class SmartPlotsSystem : ISystem
{

    // ──── Persistent Junction Patches ────────────────────────────────────────────

    /// <summary>
    /// Creates asymmetric chamfer patches at PassThrough junction nodes and fan patches at other junctions.
    /// </summary>
    private static List<Mesh> BuildJunctionPatches(SuperplotContext ctx,
        List<SmartPlotsConduit.RoadLaneDisplayItem> lanes, Plane plane, double tolerance)
    {
        var meshes = new List<Mesh>();
        // With fewer than two roads no junction can exist, so an empty list is returned.
        if (ctx.RoadCurves.Count < 2) return meshes;

        var roadList = new List<(Guid RoadId, Curve Center)>(ctx.RoadCurves.Count);
        for (int i = 0; i < ctx.RoadCurves.Count; i++)
            roadList.Add((ctx.RoadIds[i], ctx.RoadCurves[i]));

        // Merge distance is ten times the tolerance, floored at 0.5; e.g. tolerance 0.01 gives
        // 0.1, so 0.5 is used, while tolerance 0.1 gives 1.0.
        var graph = RoadTopologyGraph.Build(roadList, Math.Max(tolerance * 10, 0.5));

        // A repeated road id keeps its last offset, and an id absent here reads back as 0 through
        // TryGetValue below.
        var roadOffsetMap = new Dictionary<Guid, double>();
        for (int i = 0; i < ctx.RoadIds.Count; i++)
            roadOffsetMap[ctx.RoadIds[i]] = ctx.RoadOffsets[i];

        foreach (var node in graph.Nodes)
        {
            if (node.Kind == RoadTopologyGraph.NodeKind.DeadEnd) continue;

            if (node.Kind == RoadTopologyGraph.NodeKind.PassThrough)
            {
                // Median patch between exactly two zone-sibling edges
                if (node.ConnectedRoadIds.Count < 2) continue;
                // Only the first two connected roads are considered, even if the node lists more.
                var idA = node.ConnectedRoadIds[0];
                var idB = node.ConnectedRoadIds[1];

                // Both roads must share a zone
                if (!AreZoneSiblings(idA, idB)) continue;

                roadOffsetMap.TryGetValue(idA, out var offA);
                roadOffsetMap.TryGetValue(idB, out var offB);
                // Skip when both offsets match
                if (Math.Abs(offA - offB) < tolerance) continue;

                // An exception drops the rest of this node, but a mesh already added for the first
                // side stays in the result.
                try
                {
                    // Create an asymmetric Bezier curve that starts at offA and ends at offB,
                    // giving a smooth junction chamfer between the two offsets.
                    var patchPos = node.Position;
                    // The node's XY is kept while Z is taken from the plane origin, flattening the
                    // patch to that height.
                    var centre = new Point3d(patchPos.X, patchPos.Y, plane.OriginZ); // Project to planar Z
                    var plInX = plane.XAxis;
                    // The tangent comes from whichever of the two roads appears first in the
                    // context lists; if neither matches, the plane X axis is used.
                    for (int i = 0; i < ctx.RoadIds.Count; i++)
                    {
                        if (ctx.RoadIds[i] == idA || ctx.RoadIds[i] == idB)
                        {
                            plInX = GetRoadTangentAtNode(ctx.RoadCurves[i], patchPos);
                            break;
                        }
                    }

                    // Crossing the tangent with the plane normal gives an in-plane side vector; it
                    // is unitized so that offsets below are measured in model units.
                    var toLeft = Vector3d.CrossProduct(plInX, plane.ZAxis);
                    toLeft.Unitize();
                    
                    double maxOff = Math.Max(offA, offB);
                    double minOff = Math.Min(offA, offB);
                    
                    // Traverse at least 6x the difference
                    double runLength = Math.Max((maxOff - minOff) * 6.0, 1.5);
                    
                    // Which road is the "Outer" one along the run path? (if L is positive, outerOff = maxOff)
                    double outLeft = offA >= offB ? 1.0 : -1.0;
                    // Flipping the tangent when offA is not the larger offset controls which end
                    // of the run gets the wide (maxOff) edge.
                    var runDir = plInX * -outLeft; 
                    
                    // Generate two half-plugs (Left half and Right half)
                    // Each gridMesh spans along the road, and toSide spans across
                    for (int side = 1; side >= -1; side -= 2)
                    {
                        // 32 spans give 33 samples, so 66 vertices and 32 quads per strip.
                        int maxDiv = 32;
                        Mesh gridMesh = new Mesh();
                        // The curve starts at the far end of the run at the wider offset and
                        // finishes at the near end at the narrower one.
                        var pA = centre + runDir * (-runLength / 2.0) + toLeft * (side * maxOff);
                        var pB = centre + runDir * (runLength / 2.0) + toLeft * (side * minOff);
                        
                        // Control points a third of the run inward, along runDir, keep the curve
                        // parallel to the road at both ends. The control points are evenly spaced
                        // along the run, so each sample's position along the run is exactly (t −
                        // 0.5) × runLength.
                        double dragLen = runLength / 3.0;
                        var cpLeft = pA + runDir * dragLen;
                        var cpRight = pB - runDir * dragLen;
                        
                        for (int i = 0; i <= maxDiv; i++)
                        {
                            double t = (double)i / maxDiv;
                            double mt = 1.0 - t;
                            // Cubic Bezier in Bernstein form: t = 0 gives pA, t = 1 gives pB, and
                            // t = 0.5 weights the points 1/8, 3/8, 3/8, 1/8.
                            var pt = (Point3d)((Vector3d)pA * (mt*mt*mt) + (Vector3d)cpLeft * (3 * mt*mt * t) + (Vector3d)cpRight * (3 * mt * t*t) + (Vector3d)pB * (t*t*t));
                            
                            // The paired point lies on the straight line at minOff at the same
                            // station as the curve sample, so each rung of the strip is
                            // perpendicular to the run; at t = 1 the two points coincide.
                            double jointT = (t - 0.5) * runLength;
                            var jointPt = centre + runDir * jointT + toLeft * (side * minOff);
                            
                            gridMesh.Vertices.Add(pt);
                            gridMesh.Vertices.Add(jointPt);
                        }
                        for (int i = 0; i < maxDiv; i++)
                        {
                            // Even vertex indices are curve samples and odd indices are their
                            // paired points on the minOff line.
                            int v0 = i * 2, v1 = (i * 2) + 1;
                            int v2 = (i + 1) * 2, v3 = (i + 1) * 2 + 1;
                            // Each quad joins two consecutive rungs: curve i, curve i+1, line i+1,
                            // line i.
                            gridMesh.Faces.AddFace(v0, v2, v3, v1);
                        }
                        gridMesh.Normals.ComputeNormals();
                        gridMesh.Compact();
                        // An invalid strip is dropped without error.
                        if (gridMesh.IsValid) meshes.Add(gridMesh);
                    }
                }
                catch { }
            }
            else
            {
                // Corner or multi-road junction → convex-hull fan mesh of all boundary edge vertices
                double searchRadius = 8.0;
                // The search radius starts at 8 and grows to half the widest connected
                // cross-section; e.g. a total width of 20 raises it to 10.
                foreach (var rid in node.ConnectedRoadIds)
                    if (ctx.RoadCrossSections.TryGetValue(rid, out var cs))
                        searchRadius = Math.Max(searchRadius, cs.TotalWidth / 2.0);

                var pts = new List<Point3d>();
                // Points are kept within 1.5 times the radius, measured in 3D; with radius 8 that
                // is 12 units.
                void TryAdd(Point3d pt) { if (node.Position.DistanceTo(pt) <= searchRadius * 1.5) pts.Add(pt); }

                foreach (var lane in lanes)
                {
                    // Only lanes on roads that meet at this node contribute points.
                    if (!node.ConnectedRoadIds.Contains(lane.RoadId)) continue;
                    // Both ends of each edge are tested because the node may lie at either end of
                    // the lane.
                    if (lane.LeftEdge is not null && lane.LeftEdge.IsValid)
                    { TryAdd(lane.LeftEdge.PointAtStart); TryAdd(lane.LeftEdge.PointAtEnd); }
                    if (lane.RightEdge is not null && lane.RightEdge.IsValid)
                    { TryAdd(lane.RightEdge.PointAtStart); TryAdd(lane.RightEdge.PointAtEnd); }
                }

                // At least three points are needed to form a fan.
                if (pts.Count < 3) continue;
                try
                {
                    var patch = BuildConvexHullFanMesh(pts, node.Position, plane);
                    if (patch is not null && patch.IsValid) meshes.Add(patch);
                }
                catch { }
            }
        }

        return meshes;
    }

    /// <summary>
    /// Projects pts to 2D using plane for angle ordering, sorts them CCW,
    /// then fan-triangulates from centre.
    /// Returns null if fewer than 3 pts or the mesh is invalid.
    /// </summary>
    private static Mesh? BuildConvexHullFanMesh(List<Point3d> pts, Point3d centre, Plane plane)
    {
        // Fewer than three points cannot enclose an area, so null is returned.
        if (pts.Count < 3) return null;

        // Project to local 2D space relative to plane origin
        var proj = pts.Select(p =>
        {
            // ClosestParameter yields the point's u,v coordinates in the plane's own axes, which
            // are used only for ordering.
            plane.ClosestParameter(p, out double u, out double v);
            return (Pt: p, U: u, V: v);
        }).ToList();

        // Sort CCW from centroid
        double cU = proj.Average(p => p.U);
        double cV = proj.Average(p => p.V);
        // Atan2 around the centroid of the u,v coordinates orders the points counterclockwise in
        // the plane frame, from −π to π. Points at equal angles keep their input order because
        // OrderBy is stable.
        var sorted = proj.OrderBy(p => Math.Atan2(p.V - cV, p.U - cU)).Select(p => p.Pt).ToList();

        // Fan triangulation: centre (index 0), then sorted ring (indices 1..N)
        var mesh = new Mesh();
        // The fan apex is the node position supplied by the caller, not the centroid, and it is
        // not projected onto the plane.
        mesh.Vertices.Add(centre);
        foreach (var p in sorted) mesh.Vertices.Add(p);

        int n = sorted.Count;
        // The modulo closes the ring; with n = 4 the faces are (0,1,2), (0,2,3), (0,3,4) and
        // (0,4,1).
        for (int i = 0; i < n; i++)
            mesh.Faces.AddFace(0, i + 1, ((i + 1) % n) + 1);

        mesh.Normals.ComputeNormals();
        mesh.Compact();
        // Returns null instead of an invalid mesh, so callers only need a null check.
        return mesh.IsValid ? mesh : null;
    }

    /// <summary>
    /// Returns null for a null or empty array and returns a single candidate without measuring it;
    /// among curves of equal length the earliest wins, because OrderByDescending is stable.
    /// </summary>
    private static Curve? SelectLongestCurve(Curve[] candidates)
    {
        if (candidates == null || candidates.Length == 0)
            return null;

        if (candidates.Length == 1)
            return candidates[0];

        // Select curve with maximum length
        return candidates.OrderByDescending(c => c.GetLength()).First();
    }

    /// <summary>
    /// Returns display color by lane type (for 3D road lane strip).
    /// </summary>
    private static Color GetLaneColorForType(string laneTypeId)
    {
        // Matching is exact and case-sensitive; any unlisted lane type falls back to mid-grey at
        // alpha 100.
        return laneTypeId switch
        {
            "sidewalk"   => Color.FromArgb(120, 180, 180, 180),
            "drive-lane" => Color.FromArgb(100, 60, 60, 60),
            "bike-lane"  => Color.FromArgb(120, 0, 180, 0),
            "parking"    => Color.FromArgb(120, 200, 100, 100),
            "bus-lane"   => Color.FromArgb(120, 255, 200, 0),
            "tree"       => Color.FromArgb(120, 34, 139, 34),
            "median"     => Color.FromArgb(120, 100, 100, 100),
            _            => Color.FromArgb(100, 128, 128, 128)
        };
    }

    /// <summary>Per-superplot context: boundary, roads, manual plots, exclusions, and subdivision params.</summary>
    private class SuperplotContext
    {
        public Guid SuperplotId { get; set; }
        public int TargetDivisions { get; set; }
        public Curve? Boundary { get; set; }
        public double MinPlotArea { get; set; }
        public double MaxPlotArea { get; set; }
        public bool NeedsRegen { get; set; }

        public bool AutoStreets { get; set; }
        public string BoundaryHash { get; set; } = string.Empty;
        /// <summary>
        /// RoadCurves, RoadOffsets and RoadIds are parallel lists indexed together by the junction
        /// builder.
        /// </summary>
        public List<Curve> RoadCurves { get; set; } = new();
        public List<double> RoadOffsets { get; set; } = new();
        public List<Guid> RoadIds { get; set; } = new();
        public List<Curve> ManualPlotCurves { get; set; } = new();
        public List<Guid> ManualPlotIds { get; set; } = new();
        public List<Curve> ExclusionZones { get; set; } = new();
        public List<string> ExclusionZoneTypes { get; set; } = new();
        public List<Curve> BakedPlotCurves { get; set; } = new();

        public double MinLotWidth { get; set; } = 8.0;
        public double Strictness { get; set; } = 0.5;
        public double MaxAspectRatio { get; set; } = 5.0;
        public double AngleTolerance { get; set; } = 15.0;
        public string SubdivisionStrategy { get; set; } = "";

        public double AutoStreetWidth { get; set; } = 6.0;

        /// <summary>
        /// Keyed by road id; the junction builder reads TotalWidth from here to widen its endpoint
        /// search radius.
        /// </summary>
        public Dictionary<Guid, RoadCrossSectionData> RoadCrossSections { get; set; } = new();
        public Dictionary<Guid, List<RoadVariationZoneData>> RoadVariationZones { get; set; } = new();
        public double UnitScale { get; set; } = 1.0;
    }

    private class RoadCrossSectionData
    {
        /// <summary>
        /// Halved at junctions to give the search radius, so it must be a full curb-to-curb width.
        /// </summary>
        public double TotalWidth { get; set; }
        public List<LaneSegmentData> Segments { get; set; } = new();
    }

    private class LaneSegmentData
    {
        public string TypeId { get; set; } = "";
        public double Width { get; set; }
    }

    private class RoadVariationZoneData
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public double Length { get; set; }
        public RoadCrossSectionData CrossSection { get; set; } = new();
        public double RoadWidth { get; set; }
    }

    private class SuperplotResult
    {
        public Guid SuperplotId { get; set; }
        public List<PlotResultItem> Plots { get; set; } = new();
        public Dictionary<Guid, (double frontage, double spatialDist)> Relationships { get; set; } = new();
        public string BoundaryHash { get; set; } = string.Empty;
        public List<Guid> RoadIds { get; set; } = new();
        public List<Curve> RoadCurves { get; set; } = new();
        public List<LineCurve> SubdivisionLines { get; set; } = new();

        // Enriched Telemetry Metrics
        public Normero.Features.Systems.Core.RoadTopologyGraph.TopologyMetrics? TopologyMetrics { get; set; }
        public double GrainIndex { get; set; }
        public double AvgFrontageWidth { get; set; }
        public double FrontageDensity { get; set; }
        public double EyesOnStreetRatio { get; set; }
        public double SpatialCoherence { get; set; }
        public double TotalRoadLengthM { get; set; }
        public double NetworkDensity { get; set; }
        public int IntersectionCount { get; set; }
        public double IntersectionDensity { get; set; }
        public double PermeabilityIndex { get; set; }
        public double AvgUrbanQualityScore { get; set; }
        public string ModalOsrBand { get; set; } = "";

        public List<SmartPlotsConduit.RoadLaneDisplayItem> RoadLanes { get; set; } = new();
        public List<Mesh> JunctionPatches { get; set; } = new();
    }

    private class PlotResultItem
    {
        public Curve? Geometry { get; set; }
        public UrbanMetrics Metrics { get; set; } = null!;
        public Guid ObjectId { get; set; }
        public Curve? FrontEdge { get; set; }
        public double NearestRoadHalfWidth { get; set; }
        public List<Guid> NeighborPlotIds { get; set; } = new();
    }

    public class AutoClusterResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public int PlotsCreated { get; set; }
        public int ClustersCreated { get; set; }
        public List<string> ClusterIds { get; set; } = new();
    }
}
