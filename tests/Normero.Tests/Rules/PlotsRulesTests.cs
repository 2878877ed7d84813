/*
 * Checks the plot, block and evolution rules through the public calls of the subdivision, metrics,
 * feasibility, road-graph and dependency services, and through reflection for one private
 * plot-division method. Small helpers build closed rectangles, straight road lines and areas, so
 * every test states its geometry in plain coordinates. Each test builds its own inputs, so none
 * depends on another's state. The dependency-graph and evolution tests run their calls in sequence
 * and check the state left by earlier ones.
 */
using System.Reflection;
using Normero.Features.Evolution.Core;
using Normero.Features.Semantic.Core;
using Normero.Features.Systems.Core;
using Normero.Features.Systems.Implementations;
using Normero.Features.Urban.Services;
using Rhino.Geometry;
using Xunit;

namespace Normero.Tests.Rules;

/// <summary>The rules the plot, block and evolution jobs rest on.</summary>
public class PlotsRulesTests
{
    /// <summary>
    /// Closed five-point polyline run counterclockwise from (x, y) and back to it, so area and
    /// closest-point calls see a closed loop.
    /// </summary>
    private static PolylineCurve Rect(double x, double y, double w, double h) => new(new[]
    {
        new Point3d(x, y, 0), new Point3d(x + w, y, 0), new Point3d(x + w, y + h, 0), new Point3d(x, y + h, 0), new Point3d(x, y, 0),
    });

    /// <summary>
    /// A road at y = -4 with half-width 3 has its near edge at y = -1, one metre short of a plot
    /// edge at y = 0.
    /// </summary>
    private static Curve Road(double x0, double y0, double x1, double y1) => new LineCurve(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0));

    /// <summary>
    /// The null-forgiving operator assumes Compute succeeds; every curve passed here is a rectangle
    /// or a lot returned by the subdivision.
    /// </summary>
    private static double Area(Curve c) => AreaMassProperties.Compute(c)!.Area;

    [Theory]
    [InlineData("strip")]
    [InlineData("obb_recursive")]
    [InlineData("auto")]
    public void SubdivisionCoversThePlotWithLotsOfMinimumWidth(string strategy)
    {
        // 120 x 40 plot with the road along its 120 m side.
        var plot = Rect(0, 0, 120, 40);
        var result = SubdivisionAlgorithms.Subdivide(new SubdivisionAlgorithms.SubdivisionRequest
        {
            PlotBoundary = plot, RoadCurves = { Road(-10, -4, 130, -4) }, RoadHalfWidths = { 3 },
            TargetDivisions = 5, MinLotWidth = 12, PreferredStrategy = strategy,
        });

        // Six lots that cover the plot, each at least 12 m wide and fronting the road (y = 0).
        Assert.Equal(6, result.Lots.Count);
        // Lot areas must add up to the plot's 4800 m² within 1 m².
        Assert.Equal(Area(plot), result.Lots.Sum(Area), 1.0);
        foreach (var box in result.Lots.Select(l => l.GetBoundingBox(true)))
        {
            // The shorter side of each lot's bounding box must reach 12 m, less a 0.01 tolerance.
            Assert.True(Math.Min(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y) >= 12 - 0.01, $"{strategy}: lot {box}");
            Assert.Equal(0, box.Min.Y, 3);
        }

        // 30 m along the road and 100 m deep: two lots side by side, each the full depth.
        if (strategy != "auto")
        {
            // 30 m of frontage fits two 12 m lots but not three, which would need 36 m; "auto" is
            // left out of this case.
            var deep = SubdivisionAlgorithms.Subdivide(new SubdivisionAlgorithms.SubdivisionRequest
            {
                PlotBoundary = Rect(0, 0, 30, 100), RoadCurves = { Road(-10, -4, 40, -4) }, RoadHalfWidths = { 3 },
                TargetDivisions = 1, MinLotWidth = 12, MaxAspectRatio = 8, PreferredStrategy = strategy,
            });
            Assert.Equal(2, deep.Lots.Count);
            // Two equal lots of 15 x 100 m give 1500 m² each.
            Assert.All(deep.Lots, l => Assert.Equal(1500, Area(l), 1.0));
        }

        // Narrower than two minimum widths in every direction: the plot stays whole.
        var narrow = SubdivisionAlgorithms.Subdivide(new SubdivisionAlgorithms.SubdivisionRequest
        {
            PlotBoundary = Rect(0, 0, 20, 20), TargetDivisions = 5, MinLotWidth = 12, PreferredStrategy = strategy,
        });
        // 20 m is under 2 x 12 = 24 m on both sides, so no cut can leave two lots of minimum
        // width.
        Assert.Single(narrow.Lots);

        // Without roads a plain 100 x 30 plot is cut in three all the same, not taken for a curved one.
        var noRoads = SubdivisionAlgorithms.Subdivide(new SubdivisionAlgorithms.SubdivisionRequest
        {
            PlotBoundary = Rect(0, 0, 100, 30), TargetDivisions = 2, MinLotWidth = 8, PreferredStrategy = strategy,
        });
        Assert.Equal(3, noRoads.Lots.Count);
    }

    [Fact]
    public void PlotBoundaryRoundsOnlyItsObliqueCorners()
    {
        // A trapezoid's two oblique corners are rounded; its two square ones stay.
        var plot = CurveBooleanOperations.RegionizeClosedLoops(new[] { new PolylineCurve(new[]
        {
            new Point3d(0, 0, 0), new Point3d(40, 0, 0), new Point3d(30, 20, 0), new Point3d(0, 20, 0), new Point3d(0, 0, 0),
        }) }, Plane.WorldXY, 0.01).Single();
        // Distance from a point to the closest point on the result; zero means the corner still
        // lies on the boundary.
        double Off(double x, double y) { plot.ClosestPoint(new Point3d(x, y, 0), out var t); return plot.PointAt(t).DistanceTo(new Point3d(x, y, 0)); }
        Assert.Equal((0.0, 0.0), (Off(0, 0), Off(0, 20)));
        // Both oblique corners, at (40, 0) and (30, 20), must have moved more than 0.1 from the
        // new curve.
        Assert.True(Off(40, 0) > 0.1 && Off(30, 20) > 0.1, $"{Off(40, 0)} {Off(30, 20)}");
    }

    [Fact]
    public void FrontagePositionAndOrientation()
    {
        var metrics = new UrbanMetricsService();
        var plot = Rect(0, 0, 60, 30);
        // With half-width 4 the south road's band runs from y = -7 to y = 1 and overlaps the
        // plot's bottom edge.
        var south = Road(-20, -3, 80, -3);
        var west = Road(-3, -20, -3, 50);

        var mid = metrics.Calculate(plot, new[] { south }, Array.Empty<Guid>(), roadHalfWidths: new[] { 4.0 });
        Assert.Equal(PlotPosition.MidBlock, mid.Position);
        // Frontage is the 60 m south edge, within 3 m; the aspect ratio is 60 / 30 = 2.
        Assert.Equal(60, mid.Frontage, 3.0);
        Assert.Equal(SolarOrientation.East, mid.Orientation);
        Assert.Equal(2, mid.AspectRatio, 3);
        Assert.Equal(4, mid.CornerCount);

        var corner = metrics.Calculate(plot, new[] { south, west }, Array.Empty<Guid>(), roadHalfWidths: new[] { 4.0, 4.0 });
        Assert.Equal(PlotPosition.Corner, corner.Position);
        // Adding the west road adds the 30 m west edge: 60 + 30 = 90.
        Assert.Equal(90, corner.Frontage, 3.0);

        // No roads but a neighbour id gives Interior; with neither roads nor neighbours the plot
        // below is an Island.
        Assert.Equal(PlotPosition.Interior, metrics.Calculate(plot, Array.Empty<Curve>(), new[] { Guid.NewGuid() }).Position);
        var tall = metrics.Calculate(Rect(0, 0, 20, 50), Array.Empty<Curve>(), Array.Empty<Guid>());
        Assert.Equal(PlotPosition.Island, tall.Position);
        Assert.Equal(SolarOrientation.North, tall.Orientation);

        // Only the edge that runs along the road is frontage.
        var edges = SubdivisionAlgorithms.IdentifyFrontageEdges(plot, new List<Curve> { south }, new List<double> { 4 }, 0.01);
        // The two 30 m side edges touch the road band's ends but are not counted, leaving only 60
        // m.
        Assert.Equal(60, edges.Sum(e => e.GetLength()), 3);
    }

    [Fact]
    public void PlotDivisionCutsEachSuperplotByTheRoadExtendedToItsOwnBoundary()
    {
        // A dead-end road (x = 50) reaching into two superplots is extended to each one's boundary
        // and cuts both in two. PlotDivisionSystem is not created by the program: called directly.
        var system = new PlotDivisionSystem();
        // The nested type, the method and every property are found by name; renaming them breaks
        // this test at run time, not at compile time.
        var ctxType = typeof(PlotDivisionSystem).GetNestedType("SuperplotContext", BindingFlags.NonPublic)!;
        var compute = typeof(PlotDivisionSystem).GetMethod("ComputeSuperplotResult", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var road = Guid.NewGuid();
        foreach (var y in new[] { 0.0, 60 })
        {
            var ctx = Activator.CreateInstance(ctxType)!;
            var boundary = Rect(0, y, 100, 50);
            // Both contexts share one road id, and the boundary hash uses the same 0.01 tolerance
            // passed to the call below.
            foreach (var (name, value) in new (string, object)[] { ("SuperplotId", Guid.NewGuid()), ("Boundary", boundary),
                ("BoundaryHash", GeometryHasher.ComputeHash(boundary, 0.01)), ("RoadCurves", new List<Curve> { Road(50, 20, 50, 90) }),
                ("RoadOffsets", new List<double> { 3 }), ("RoadIds", new List<Guid> { road }) })
                ctxType.GetProperty(name)!.SetValue(ctx, value);
            // The tolerance is boxed into the argument array; the result is read back through its
            // Plots property as a list.
            var result = compute.Invoke(system, new[] { ctx, 0.01 })!;
            Assert.Equal(2, ((System.Collections.IList)result.GetType().GetProperty("Plots")!.GetValue(result)!).Count);
        }
    }

    [Fact]
    public void PlotMetricsFarGsiOsr()
    {
        // 2000 m² plot, a 20 x 20 manual building 12 m high (4 floors of 3 m) and two floors of a
        // 10 x 10 generated block.
        var manual = new ManualBrepInfo { ObjectId = Guid.NewGuid(), FootprintArea = 400, Height = 12, FloorHeight = 3 };
        var blocks = new[]
        {
            new BlockBrep { FloorNumber = 0, TotalFloors = 2, FootprintArea = 100, UnitIndex = 0 },
            new BlockBrep { FloorNumber = 1, TotalFloors = 2, FootprintArea = 100, UnitIndex = 0 },
        };
        // Manual GFA is 400 x 12 / 3 = 1600 m², blocks add 2 x 100 = 200, total 1800; footprint is
        // 400 + 100 = 500.
        var m = PlotMetricsCalculator.Compute(Rect(0, 0, 50, 40), blocks, new[] { manual }, nearestRoadHalfWidth: 4);

        Assert.Equal(2000, m.SiteArea, 6);
        Assert.Equal(1800, m.Gfa, 6);
        // FAR 1800 / 2000 = 0.9, GSI 500 / 2000 = 0.25, average floors 1800 / 500 = 3.6.
        Assert.Equal(0.9, m.Far, 6);
        Assert.Equal(0.25, m.Gsi, 6);
        Assert.Equal(25, m.Coverage, 6);
        Assert.Equal((1 - 0.25) / 0.9, m.Osr, 6);
        Assert.Equal(3.6, m.AvgFloors, 6);
        Assert.Equal("G+3", m.BuildingHeight);
        // 3.6 floors of 3 m give 10.8 m of height over a road width of 2 x 4 = 8 m.
        Assert.Equal(3.6 * 3 / 8, m.EnclosureRatio, 6);
        Assert.Equal("Moderate", m.OsrBand);

        var empty = PlotMetricsCalculator.Compute(Rect(0, 0, 50, 40), Array.Empty<BlockBrep>(), Array.Empty<ManualBrepInfo>());
        // With no buildings the OSR formula would divide by a zero FAR; the expected value is 0.
        Assert.Equal((0.0, 0.0, 0.0, "G", "Low"), (empty.Far, empty.Gsi, empty.Osr, empty.BuildingHeight, empty.OsrBand));
    }

    [Theory]
    [InlineData(40, 30, "Simple", 3, null, true)]
    [InlineData(6, 6, "Simple", 0, null, false)]      // under 50 m²
    [InlineData(40, 30, "Simple", 16, null, false)]   // setbacks eat the plot
    [InlineData(40, 20, "U", 2, 12.0, false)]         // 20 m frontage < 2 apartments of 12 m
    [InlineData(40, 30, "U", 2, 12.0, true)]
    [InlineData(60, 6, "Villa", 1, 5.0, false)]       // narrower than two 3.5 m ribbons
    [InlineData(60, 12, "Villa", 1, 5.0, true)]
    public void BlockTypologyFeasibility(double w, double h, string shape, double setback, double? apt, bool valid)
    {
        // The same setback is passed in three positions of the input.
        var result = TypologyFeasibilityValidator.Validate(
            new TypologyFeasibilityValidator.Input(Rect(0, 0, w, h), shape, setback, setback, setback, apt, 0.5, null));
        Assert.Equal(valid, result.Valid);
        // A plot is valid exactly when no reason is reported.
        Assert.Equal(valid, result.Reasons.Count == 0);
    }

    [Fact]
    public void RoadTopologyGraphNodes()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid(), d = Guid.NewGuid(), e = Guid.NewGuid();
        var graph = RoadTopologyGraph.Build(new (Guid, Curve)[]
        {
            (a, Road(0, 0, 100, 0)), (b, Road(-100, 0, 0.3, 0)), (c, Road(0, 0, 0, 100)), (d, Road(0, -100, 0, 0.2)),
            (e, Road(100, 0, 100, 50)),
        }, snapTolerance: 0.5);

        var m = graph.Metrics;
        // Ends of a, b, c and d near the origin snap into one X junction, a's end and e's start
        // meet at (100, 0) as a pass-through, and the four far ends are dead ends.
        Assert.Equal((5, 6, 1, 1, 4), (m.TotalRoads, m.TotalNodes, m.XJunctions, m.PassThroughs, m.DeadEnds));
        var cross = graph.Nodes.Single(n => n.Kind == RoadTopologyGraph.NodeKind.XJunction);
        Assert.Equal(4, cross.ConnectedRoadIds.Count);
        // The junction sits at the mean of the snapped ends: x = (0 + 0.3 + 0 + 0) / 4 = 0.075, y
        // = (0 + 0 + 0 + 0.2) / 4 = 0.05.
        Assert.Equal(0, cross.Position.DistanceTo(new Point3d(0.075, 0.05, 0)), 6);
        // Road a touches two nodes: the origin junction and the pass-through at (100, 0).
        Assert.Equal(2, graph.RoadNodeIndex[a].Count);

        // A 4 m gap stays open at a 0.5 m snap: two dead ends and no junction.
        var gap = RoadTopologyGraph.Build(new (Guid, Curve)[] { (a, Road(0, 0, 10, 0)), (b, Road(14, 0, 30, 0)) }, 0.5).Metrics;
        // Four unsnapped ends give four dead-end nodes and an intersection ratio of zero.
        Assert.Equal((4, 4, 0.0), (gap.TotalNodes, gap.DeadEnds, gap.IntersectionRatio));
    }

    [Fact]
    public void DependencyGraphFindsTheSuperplotsToRecompute()
    {
        var graph = new SmartPlotsDependencyGraph();
        Guid sp1 = Guid.NewGuid(), sp2 = Guid.NewGuid(), road = Guid.NewGuid(), p1 = Guid.NewGuid(), p2 = Guid.NewGuid(), other = Guid.NewGuid();
        graph.RegisterGeneratedPlot(sp1, p1);
        graph.RegisterGeneratedPlot(sp2, p2);
        graph.RegisterRoadSuperplotFrontage(road, sp1, 40);
        graph.RegisterRoadSuperplotAdjacency(road, sp2);

        Assert.Equal(new[] { sp1 }, graph.GetAffectedSuperplots(new[] { p1 }));
        // The road reaches sp1 through its frontage registration and sp2 through adjacency.
        Assert.Equal(new[] { sp1, sp2 }.OrderBy(g => g), graph.GetAffectedSuperplots(new[] { road }).OrderBy(g => g));
        Assert.Empty(graph.GetAffectedSuperplots(new[] { other }));
        Assert.Equal(40, graph.GetRelationships(road, RelationshipType.Frontage).Single().Length);

        // A plot moved to another superplot leaves its first parent; a cleared superplot no
        // longer hangs on the road.
        graph.RegisterGeneratedPlot(sp2, p1);
        Assert.Equal(new[] { p2, p1 }.OrderBy(g => g), graph.GetPlotsForSuperplots(new[] { sp2 }).OrderBy(g => g));
        Assert.Empty(graph.GetPlotsForSuperplots(new[] { sp1 }));
        graph.ClearRoadAdjacencyForSuperplot(sp1);
        // sp1 was tied to the road by frontage, so the clear removes that link too.
        Assert.Equal(new[] { sp2 }, graph.GetAffectedSuperplots(new[] { road }));
        graph.RemoveObject(sp2);
        // Removing sp2 also drops its plots p1 and p2 from every lookup.
        Assert.Empty(graph.GetAffectedSuperplots(new[] { road, p1, p2 }));
    }

    private static Genome G(params double[] fitness)
    {
        var g = new Genome(Array.Empty<Gene>(), fitness.Length);
        // CopyTo assumes the constructor sizes Fitness to at least the objective count passed.
        fitness.CopyTo(g.Fitness, 0);
        return g;
    }

    [Fact]
    public void EvolutionDominanceRanksAndCrowding()
    {
        // Higher fitness is better: no worse in every objective and better in one is needed, so
        // equal genomes do not dominate.
        Assert.True(G(2, 2).Dominates(G(1, 2)));
        Assert.False(G(2, 1).Dominates(G(1, 2)));
        Assert.False(G(1, 1).Dominates(G(1, 1)));

        var pop = new[] { G(1, 5), G(3, 3), G(5, 1), G(2, 2), G(1, 1), G(3, 1) };
        GeneticOperators.NonDominatedSort(pop);
        // (1, 5), (3, 3) and (5, 1) are undominated; (2, 2) and (3, 1) lose only to front 0; (1,
        // 1) also loses to (2, 2), so it ranks 2.
        Assert.Equal(new[] { 0, 0, 0, 1, 2, 1 }, pop.Select(g => g.Rank));

        var front = new[] { G(0, 10), G(4, 6), G(5, 5), G(10, 0) };
        GeneticOperators.ComputeCrowdingDistance(front);
        // The extreme points of each objective get infinite distance, so they are always kept.
        Assert.True(double.IsPositiveInfinity(front[0].CrowdingDistance) && double.IsPositiveInfinity(front[3].CrowdingDistance));
        // Each objective adds the normalized gap between the two neighbours: (5-0)/10 twice, (10-4)/10 twice.
        Assert.Equal(1.0, front[1].CrowdingDistance, 9);
        Assert.Equal(1.2, front[2].CrowdingDistance, 9);
    }
}
