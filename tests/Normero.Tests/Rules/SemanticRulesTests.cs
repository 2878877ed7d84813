/*
 * Pins down, by fixed inputs and expected outputs, the semantic-key schema, four clustering
 * methods, graph edge weights, area classification and preset storage. The first class builds
 * records with Rec and Set and runs the services on plain dictionaries. The second writes presets
 * into the host document, so it runs in the "Host" collection with every document call inside
 * HostStandIn.Invoke. Its handlers and added objects are detached or deleted in a finally block,
 * so later tests see the shared service and the document as they were.
 */
using System.Text.Json.Nodes;
using Normero.Features.Area.Adapters;
using Normero.Features.Semantic.Clustering;
using Normero.Features.Semantic.Core;
using Normero.Features.Semantic.Graph;
using Normero.Features.Semantic.Services;
using Normero.Tests.Support;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using Xunit;

namespace Normero.Tests.Rules;

/// <summary>The rules the semantic, clustering and area jobs rest on.</summary>
public class SemanticRulesTests
{
    /// <summary>
    /// Builds a record whose box is a cube of side size centred on (x, y, z), with that centre as
    /// centroid; Rec(2.4, 1) gives the box (1.9, 0.5, -0.5) to (2.9, 1.5, 0.5), and size 0 gives
    /// the point boxes the plane test uses.
    /// </summary>
    private static SceneObjectRecord Rec(double x, double y, double z = 0, double size = 1, Dictionary<string, string>? strings = null)
    {
        var min = new Point3d(x - size / 2, y - size / 2, z - size / 2);
        var max = new Point3d(x + size / 2, y + size / 2, z + size / 2);
        return new SceneObjectRecord
        {
            ObjectId = Guid.NewGuid(),
            BoundingBox = new BoundingBox(min, max),
            Centroid = new Point3d(x, y, z),
            UserStrings = strings ?? new(),
        };
    }

    /// <summary>
    /// Keys the records by ObjectId, the shape every clustering call here takes; Rec draws a new
    /// Guid each time, so keys never collide.
    /// </summary>
    private static Dictionary<Guid, SceneObjectRecord> Set(params SceneObjectRecord[] records) => records.ToDictionary(r => r.ObjectId);

    /// <summary>
    /// Each row is a key, a value and whether the schema accepts it: "castle" as type, a cluster id
    /// below -1, a fractional floor level, a non-number height and an unclosed tag list fail, an
    /// empty height passes, a category blob must be a JSON object, and an unknown key fails
    /// outright.
    /// </summary>
    [Theory]
    [InlineData("mirono:type", "Building", true)]
    [InlineData("mirono:type", "castle", false)]
    [InlineData("mirono:clusterId", "-1", true)]
    [InlineData("mirono:clusterId", "-2", false)]
    [InlineData("mirono:floorLevel", "2.5", false)]
    [InlineData("mirono:height", "abc", false)]
    [InlineData("mirono:height", "", true)]
    [InlineData("mirono:tags", "[\"a\"", false)]
    [InlineData("normero:urban:2d", "{\"preset_id\":\"roads\"}", true)]
    [InlineData("normero:urban:2d", "roads", false)]
    [InlineData("colour", "red", false)]
    public void SchemaValidation(string key, string value, bool valid)
        => Assert.Equal(valid, SemanticKeyManagementService.Instance.IsValidKeyValue(key, value));

    [Fact]
    public void SchemaBlobKeys()
    {
        // Blob keys join the prefix with the lower-cased category and optional sub-category, so
        // ("Urban", "2D") gives "normero:urban:2d"; extraction reads the parts back and gives null
        // when a part is absent or the key has another prefix.
        Assert.Equal("normero:urban:2d", MironoSemanticsSchema.GetCategoryBlobKey("Urban", "2D"));
        Assert.Equal("normero:cfd", MironoSemanticsSchema.GetCategoryBlobKey("cfd"));
        Assert.Equal("cfd", MironoSemanticsSchema.ExtractCategoryFromBlobKey("normero:cfd:roughness"));
        Assert.Equal("roughness", MironoSemanticsSchema.ExtractSubCategoryFromBlobKey("normero:cfd:roughness"));
        Assert.Null(MironoSemanticsSchema.ExtractSubCategoryFromBlobKey("normero:cfd"));
        Assert.Null(MironoSemanticsSchema.ExtractCategoryFromBlobKey("mirono:type"));
    }

    [Fact]
    public void DbscanClustersDenseGroupsAndLeavesNoise()
    {
        // With epsilon 1.5 and two points minimum the unit square a is one dense group; border
        // lies 1.4 from (1, 1) but about 1.72 from (1, 0), so it can only join through one core
        // point.
        var a = new[] { Rec(0, 0), Rec(1, 0), Rec(0, 1), Rec(1, 1) };
        var border = Rec(2.4, 1);               // within 1.5 of one core point only
        var b = new[] { Rec(10, 0), Rec(11, 0), Rec(10, 1) };
        // above shares a's plan position but lies 10 units higher, and it must end as noise, so
        // distance counts height as well.
        var above = Rec(0.5, 0.5, 10);          // close in plan, far in height
        var lone = Rec(30, 30);
        var result = new DBSCANClustering().Cluster(Set([.. a, border, .. b, above, lone]),
            new ClusterConfig { DbscanEpsilon = 1.5, DbscanMinPoints = 2 });

        var first = result[a[0].ObjectId];
        Assert.All(a.Append(border), r => Assert.Equal(first, result[r.ObjectId]));
        Assert.All(b, r => Assert.Equal(result[b[0].ObjectId], result[r.ObjectId]));
        Assert.NotEqual(first, result[b[0].ObjectId]);
        Assert.Equal(-1, result[above.ObjectId]);
        Assert.Equal(-1, result[lone.ObjectId]);
        // Labels come out as -1 for noise and 0 and 1 for the two clusters, with no gaps.
        Assert.Equal(new[] { -1, 0, 1 }, result.Values.Distinct().Order());
    }

    [Fact]
    public void RansacRefitGivesThePlaneNormal()
    {
        // Points on the tilted plane z = x/2 + y/4, spread unevenly in x and y.
        var points = Enumerable.Range(0, 36).Select(i => Rec(i % 9, i / 9, (i % 9) / 2.0 + (i / 9) / 4.0, 0)).ToArray();
        // The plane z = x/2 + y/4 has normal (-1/2, -1/4, 1); after Unitize the dot product with
        // each detected normal must be 1 or -1 to six places, so either orientation passes.
        var normal = new Vector3d(-0.5, -0.25, 1);
        normal.Unitize();
        var planes = new RANSACPlaneDetection().DetectPlanes(Set(points), new ClusterConfig());
        Assert.NotEmpty(planes);
        Assert.All(planes, p => Assert.Equal(1, Math.Abs(p.Normal * normal), 6));
    }

    [Fact]
    public void CrfRelabelsByNeighboursAndRescuesNoise()
    {
        var core = new[] { Rec(0, 0), Rec(1, 0), Rec(0, 1), Rec(1, 1) };
        var stray = Rec(0.5, 0.5);              // labelled 1, surrounded by cluster 0
        var near = Rec(3, 0.5);                 // noise next to cluster 0
        var far = Rec(50, 50);                  // noise with nobody around
        var objects = Set([.. core, stray, near, far]);
        // The core starts in cluster 0, stray in cluster 1 and the other two as noise; only
        // DbscanEpsilon is set, to 2, and the rest of the config is default.
        var initial = core.ToDictionary(r => r.ObjectId, _ => 0);
        initial[stray.ObjectId] = 1;
        initial[near.ObjectId] = -1;
        initial[far.ObjectId] = -1;

        var config = new ClusterConfig { DbscanEpsilon = 2 };
        var refined = new CRFClustering().RefineClusters(objects, initial, config);
        Assert.Equal(0, refined[stray.ObjectId]);
        Assert.Equal(0, refined[near.ObjectId]);
        Assert.Equal(-1, refined[far.ObjectId]);

        // Turning noise rescue off keeps near at -1 on the same objects and labels, so the rescue
        // seen above comes with the default setting.
        config.CrfRescueNoisePoints = false;
        Assert.Equal(-1, new CRFClustering().RefineClusters(objects, initial, config)[near.ObjectId]);
    }

    [Fact]
    public void RuleBasedEngineGroupsBySharedPresetAndPriority()
    {
        // Plot builds the urban 2d blob for preset "plots", writing a priority parameter only when
        // one is given; Plot(null) leaves params empty.
        static Dictionary<string, string> Plot(double? priority) => new()
        {
            ["normero:urban:2d"] = "{\"preset_id\":\"plots\",\"params\":{" + (priority is { } p ? $"\"priority\":{p}" : "") + "}}",
        };
        var a = Rec(0, 0, strings: Plot(0.5));
        var b = Rec(3, 0, strings: Plot(0.6));  // same preset, close priority: joins a
        var c = Rec(0, 3, strings: Plot(null)); // same preset, no priority: 1/3 affinity
        var d = Rec(0.2, 0.2);                  // inside a's box, no preset: 1/3 affinity
        var e = Rec(40, 0, strings: Plot(0.5)); // alike but out of reach
        var engine = new RuleBasedClusteringEngine();
        engine.AddRule(new SemanticZoneRule());
        engine.AddRule(new ParameterSimilarityRule { ParameterKey = "priority" });
        engine.AddRule(new HierarchicalContainmentRule());
        // Three rules score pairs within a search radius of 10 and pairs reaching 0.5 affinity are
        // joined; only a and b qualify, so five objects give four labels: {a, b}, c, d and e.
        var result = engine.Cluster(Set(a, b, c, d, e), new ClusterConfig { RuleBasedSearchRadius = 10, RuleBasedAffinityThreshold = 0.5 });

        Assert.Equal(result[a.ObjectId], result[b.ObjectId]);
        Assert.Equal(4, result.Values.Distinct().Count());
    }

    [Fact]
    public void GraphEdges()
    {
        // Visibility edges are switched off, so only the geometric edge types are weighed.
        var config = new GraphConfig { CreateVisibilityEdges = false };
        var detector = new EdgeDetector();
        // Box builds a typed record with an explicit box and its centre as centroid, replacing the
        // cube Rec makes.
        SceneObjectRecord Box(double x0, double y0, double z0, double x1, double y1, double z1, string type)
        {
            var r = Rec(0, 0, strings: new() { ["mirono:type"] = type });
            r.BoundingBox = new BoundingBox(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1));
            r.Centroid = r.BoundingBox.Center;
            return r;
        }

        var lower = Box(0, 0, 0, 10, 10, 3, "building");
        var upper = Box(0, 0, 3, 10, 10, 6, "building");
        // DetectEdge returns null for unrelated pairs, hence the null-forgiving operator on pairs
        // expected to relate; boxes meeting at z = 3 get full stack weight, contact 0.5 and an
        // offset of 3.
        var stack = detector.DetectEdge(lower, upper, config)!;
        Assert.Equal(1f, stack.EdgeWeights[EdgeType.VerticalStack]);
        Assert.Equal(0.5f, stack.EdgeWeights[EdgeType.PhysicalContact]); // touching faces are in contact
        Assert.Equal(3, stack.VerticalOffset, 6);

        var neighbour = Box(10.1, 0, 0, 20, 10, 3, "building"); // 10 cm party-wall gap
        // A 0.1 gap gives a functional weight of 1 - 0.1/0.3, about 0.667, while a shared wall
        // gives 1.
        Assert.Equal(1 - 0.1 / 0.3, detector.DetectEdge(lower, neighbour, config)!.EdgeWeights[EdgeType.FunctionalRelation], 3);
        var wall = Box(10, 0, 0, 20, 10, 3, "building"); // shares a wall exactly
        Assert.Equal(1f, detector.DetectEdge(lower, wall, config)!.EdgeWeights[EdgeType.FunctionalRelation]);

        var plot = Box(-5, -5, 0, 15, 15, 0, "plot");
        // The flat plot under the building expects 1 - 1.5/50 = 0.97 to three places.
        Assert.Equal(1 - 1.5 / 50, detector.DetectEdge(lower, plot, config)!.EdgeWeights[EdgeType.FunctionalRelation], 3);
        var overlapping = Box(5, 0, 0, 15, 10, 3, "building"); // shares half its volume
        Assert.Equal(0.5f, detector.DetectEdge(lower, overlapping, config)!.EdgeWeights[EdgeType.PhysicalContact]);

        // Boxes 90 units apart get no edge at all.
        Assert.Null(detector.DetectEdge(lower, Box(100, 0, 0, 110, 10, 3, "building"), config));
    }

    [Fact]
    public void AreaClassificationOfFaces()
    {
        // An L-shaped section extruded 10 deep: 10 m ground floor, 20 m upper floor cantilevered
        // over it from z 3 to 6. The underside of the cantilever is a soffit, counted as floor.
        var section = new PolylineCurve(new[]
        {
            new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 0, 3), new Point3d(20, 0, 3),
            new Point3d(20, 0, 6), new Point3d(0, 0, 6), new Point3d(0, 0, 0),
        });
        var brep = Extrusion.Create(section, -10, true).ToBrep();
        var solid = AreaCalculator.ComputeDetailedArea(brep, null, Guid.NewGuid(), 0.01);
        // Floor 200 is the 100 of the ground face plus the 100 of the soffit. Roof is the 20 by 10
        // top. Facade is walls of 30, 30 and 60 plus two L-shaped ends of 20·6 − 10·3 = 90. Volume
        // is 90 · 10.
        Assert.Equal(200, solid.FloorArea, 6);
        Assert.Equal(1, solid.SoffitFaceCount);
        Assert.Equal(200, solid.RoofArea, 6);
        Assert.Equal(30 + 30 + 60 + 2 * 90, solid.FacadeArea, 6);
        Assert.Equal(900, solid.Volume, 6);

        // A mesh: a level 10x10 base and a 45° slope rising from its edge to 10 m; the slope is facade.
        var mesh = new Mesh();
        foreach (var p in new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 10, 0), new Point3d(0, 10, 0), new Point3d(10, 10, 10), new Point3d(10, 0, 10) })
            mesh.Vertices.Add(p);
        // Winding 0, 3, 2, 1 makes the base face point down like the floor of the solid above; the
        // second face rises 10 over a run of 10 and is 10 wide, so its area is 10 · 10√2.
        mesh.Faces.AddFace(0, 3, 2, 1);
        mesh.Faces.AddFace(0, 5, 4, 3);
        var open = AreaCalculator.ComputeDetailedArea(mesh, null, Guid.NewGuid(), 0.01);
        Assert.Equal(100, open.FloorArea, 6);
        Assert.Equal(0, open.RoofArea);
        Assert.Equal(100 * Math.Sqrt(2), open.FacadeArea, 6);

        // A low, wide slab is a floor on the ground and a roof on an upper level.
        var slab = new ContextFeatures { Geometric = { Height = 0.3, Area = 100 } };
        // The same 0.3 high, 100 area slab reads as Floor at the default level and as Roof once
        // its cluster floor level is 2.
        Assert.Equal("Floor", ContextInferenceService.Instance.ClassifySemantics(slab));
        slab.Cluster.FloorLevel = 2;
        Assert.Equal("Roof", ContextInferenceService.Instance.ClassifySemantics(slab));
    }
}

/// <summary>Preset documents as the key service writes them into the objects of the host's document.</summary>
[Collection("Host")]
public class PresetRulesTests(HostFixture host)
{
    [Fact]
    public void PresetApplyAndRemoveWriteTheKeys()
    {
        var service = SemanticKeyManagementService.Instance;
        var square = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 10, 0), new Point3d(0, 10, 0), new Point3d(0, 0, 0) });
        // The probe square is added inside HostStandIn.Invoke, and its id is kept for the event
        // filter and the cleanup.
        var id = HostStandIn.Invoke(() => host.Doc.Objects.Add(square, new ObjectAttributes { Name = "preset probe" }));
        var copy = Guid.Empty;
        var events = new List<string>();
        // Handlers keep only events for the probe id, since the service is a shared instance and
        // other objects may raise events too.
        void Applied(object? s, Normero.Core.Domain.Events.PresetAppliedEventArgs e) { if (e.ObjectId == id) events.Add("applied " + e.PresetId); }
        void Removed(object? s, Normero.Core.Domain.Events.PresetRemovedEventArgs e) { if (e.ObjectId == id) events.Add("removed"); }
        service.PresetApplied += Applied;
        service.PresetRemoved += Removed;
        try
        {
            HostStandIn.Invoke(() =>
            {
                // ApplyPreset answers (success, errorMessage), with a null message on success. The
                // blob carries the preset and category ids, the params and meta with a creation
                // time. The object also gets mirono:modified and an index entry.
                Assert.Equal((true, (string?)null), service.ApplyPreset(new[] { id }, "urban", "roads", new() { ["road_width"] = 12.0 }, "2d"));
                var blob = JsonNode.Parse(host.Doc.Objects.FindId(id).Attributes.GetUserString("normero:urban:2d")!)!;
                Assert.Equal("roads", blob["preset_id"]!.ToString());
                Assert.Equal("urban", blob["category_id"]!.ToString());
                Assert.Equal(12.0, blob["params"]!["road_width"]!.GetValue<double>());
                var created = blob["meta"]!["created_at"]!.ToString();
                Assert.NotNull(host.Doc.Objects.FindId(id).Attributes.GetUserString("mirono:modified"));
                Assert.Contains(id, PresetIndexService.Instance.FindObjectsByPreset("urban", "roads", "2d"));

                // Applying again replaces the parameters and keeps the creation time.
                service.ApplyPreset(new[] { id }, "urban", "roads", new() { ["road_width"] = 9.0 }, "2d");
                // A lookup by category alone still finds the blob stored under the 2d
                // sub-category.
                var again = service.GetPresetData(id, "urban")!;  // found under its sub-category
                // The re-applied width of 9.0 reads back as "9".
                Assert.Equal("9", again.Params["road_width"].ToString());
                Assert.Equal(created, again.Meta!.CreatedAt);

                // An unknown preset and an empty category are refused with these exact messages.
                Assert.Equal("Unknown preset 'castle' in category 'urban', sub-category '2d'",
                    service.ApplyPreset(new[] { id }, "urban", "castle", new(), "2d").errorMessage);
                Assert.Equal("Category and preset ID are required", service.ApplyPreset(new[] { id }, "", "roads", new()).errorMessage);

                // A copy carrying the preset string (paste, undo) is indexed as it is added.
                var attrs = host.Doc.Objects.FindId(id).Attributes.Duplicate();
                attrs.Name = "preset probe copy";
                copy = host.Doc.Objects.Add(square.DuplicateCurve(), attrs);
                Assert.Contains(copy, PresetIndexService.Instance.FindObjectsByPreset("urban", "roads", "2d"));

                // Removal deletes the user string, after which lookup gives null and the index
                // drops the id.
                Assert.True(service.RemovePresetData(new List<Guid> { id }, "urban", "2d"));
                Assert.Null(host.Doc.Objects.FindId(id).Attributes.GetUserString("normero:urban:2d"));
                Assert.Null(service.GetPresetData(id, "urban", "2d"));
                Assert.DoesNotContain(id, PresetIndexService.Instance.FindObjectsByPreset("urban", "roads", "2d"));
            });
            // Two applies and one remove raise exactly three events, in that order; the refused
            // applies add none.
            Assert.Equal(new[] { "applied roads", "applied roads", "removed" }, events);
        }
        finally
        {
            // Detaching and deleting here keeps a failed assertion from leaving handlers or probe
            // objects behind; copy stays Guid.Empty if it was never added.
            service.PresetApplied -= Applied;
            service.PresetRemoved -= Removed;
            HostStandIn.Invoke(() =>
            {
                host.Doc.Objects.Delete(id, true);
                if (copy != Guid.Empty) host.Doc.Objects.Delete(copy, true);
            });
        }
    }
}
