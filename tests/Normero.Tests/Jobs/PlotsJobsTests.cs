/*
 * Runs the plot, block, cluster, urban-metric, display, report, image and evolution commands end
 * to end against a shared host, sending each command with an anonymous payload through R and
 * reading the JSON reply. Most tests call SmartPlots, which tags the scene, enables plot_division
 * and waits for three generated plots. Its Restore goes to await using, so disposal switches the
 * systems and overlays off, removes the tags and deletes every object added since. Document access
 * runs inside HostStandIn.Invoke. Until polls because the preview updates some time after each
 * change.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Normero.Features.Semantic.Contracts;
using Normero.Features.Systems.Visualization;
using Normero.Features.Urban.Visualization;
using Normero.Features.Viewport.Visualization;
using Normero.Tests.Support;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using Xunit;

namespace Normero.Tests.Jobs;

/// <summary>
/// J32-J40 and J45 on the shipped scene. Smart Plots runs as a user sets it up: the two plot outlines
/// tagged as superplots, the two roads as roads, the buildings as buildings, then the system enabled.
/// The Side Road (x = 90, 7 m wide) crosses Plot 2, so the preview holds three plots: 4400 m² (Plot 1),
/// 2660 m² and 2260 m² (Plot 2 less the road). Every test restores the scene it found.
/// </summary>
[Collection("Host")]
public class PlotsJobsTests(HostFixture host)
{
    /// <summary>
    /// Preset assignments that SmartPlots applies and Restore removes, as category, sub-category,
    /// preset id and the names of the scene objects to tag. The names are resolved through Ids, so
    /// each one must match an object in the document.
    /// </summary>
    private static readonly (string Category, string Sub, string Preset, string[] Names)[] Tags =
    {
        ("urban", "2d", "superplots", new[] { "Plot 1", "Plot 2" }),
        ("urban", "2d", "roads", new[] { "Main Road", "Side Road" }),
        ("urban", "3d", "buildings", new[] { "Tower A", "Block B", "Block C" }),
    };

    /// <summary>
    /// Sends one named command with an optional payload to the host and returns its parsed JSON
    /// reply, which may be null.
    /// </summary>
    private Task<JsonNode?> R(string command, object? payload = null) => host.Request(command, payload);

    /// <summary>
    /// True only when the reply has a boolean "success" that is true. A missing reply, a missing
    /// key or false all give false, so Assert.False(Ok(...)) also passes for error replies that
    /// carry only "error".
    /// </summary>
    private static bool Ok(JsonNode? r) => r?["success"]?.GetValue<bool>() == true;

    /// <summary>
    /// Reads a JSON number as double and throws if the node is null. Tests use it for metric values
    /// they expect the reply to contain.
    /// </summary>
    private static double D(JsonNode? n) => n!.GetValue<double>();

    /// <summary>
    /// Maps scene object names to id strings. First throws when no object has the name. When two
    /// share a name, the first one enumerated wins.
    /// </summary>
    private string[] Ids(params string[] names) =>
        names.Select(n => HostStandIn.Invoke(() => host.Doc.Objects.First(o => o.Name == n).Id.ToString())).ToArray();

    /// <summary>
    /// Adds geometry to the document with a name and optional user strings, inside
    /// HostStandIn.Invoke, and returns the new object id.
    /// </summary>
    private Guid Add(string name, GeometryBase geometry, params (string Key, string Value)[] strings) => HostStandIn.Invoke(() =>
    {
        // Attributes are built before the Add call so the name and user strings are stored with
        // the object when it is created.
        var attributes = new ObjectAttributes { Name = name };
        // User strings carry settings the commands read from the object, such as the floor height
        // given to the building in J33.
        foreach (var (k, v) in strings) attributes.SetUserString(k, v);
        return host.Doc.Objects.Add(geometry, attributes);
    });

    /// <summary>
    /// Closed axis-aligned rectangle in the XY plane at z = 0. The first corner is repeated as the
    /// fifth point so the polyline is closed. For example, Rect(130, 97.5, 20, 20) encloses 400 m².
    /// </summary>
    private static PolylineCurve Rect(double x, double y, double dx, double dy) => new(new[]
    {
        new Point3d(x, y, 0), new Point3d(x + dx, y, 0), new Point3d(x + dx, y + dy, 0), new Point3d(x, y + dy, 0), new Point3d(x, y, 0),
    });

    /// <summary>
    /// Closed solid box: the rectangle extruded by h with caps, then converted to a Brep. Box(120,
    /// 90, 20, 20, 12) is 20 × 20 m in plan and 12 m tall.
    /// </summary>
    private static Brep Box(double x, double y, double dx, double dy, double h) => Extrusion.Create(Rect(x, y, dx, dy), h, true).ToBrep();

    /// <summary>The ids of the plots (urban 2d "plots" preset) in the document.</summary>
    private List<Guid> Plots() => HostStandIn.Invoke(() => SemanticContext.Instance.FindObjectsByPreset("urban", "plots", "2d").ToList());

    /// <summary>
    /// Areas of the plot objects in the document, rounded to whole square metres and sorted
    /// ascending, so they can be compared with fixed arrays such as { 2260, 2660, 4400 }.
    /// </summary>
    private double[] PlotAreas() => HostStandIn.Invoke(() => Plots()
        .Select(id => Math.Round(AreaMassProperties.Compute((Curve)host.Doc.Objects.FindId(id)!.Geometry)!.Area)).Order().ToArray());

    /// <summary>The areas of the plots in the preview.</summary>
    private static double[] PreviewAreas() => SmartPlotsConduit.Instance.GetAllPlots()
        .Select(p => Math.Round(AreaMassProperties.Compute(p.Geometry)!.Area)).Order().ToArray();

    /// <summary>
    /// Adds an untagged two-point road centreline named "Road". The caller applies the roads preset
    /// itself.
    /// </summary>
    private Guid Road(double x0, double y0, double x1, double y1) => Add("Road", new PolylineCurve(new[] { new Point3d(x0, y0, 0), new Point3d(x1, y1, 0) }));

    /// <summary>
    /// Polls a command until its reply is non-null and satisfies done, then returns that reply.
    /// Some callers ignore the reply and test the conduit state instead, using system_list only as
    /// a pacing call.
    /// </summary>
    private async Task<JsonNode> Until(Func<Task<JsonNode?>> poll, Func<JsonNode, bool> done)
    {
        // 240 tries with a 250 ms pause after each gives roughly one minute before the wait is
        // given up.
        for (var i = 0; i < 240; i++)
        {
            var r = await poll();
            // A null reply counts as not done, so done never sees null.
            if (r != null && done(r)) return r;
            await Task.Delay(250);
        }
        // Reached only when the condition never held, which fails the calling test.
        throw new TimeoutException();
    }

    /// <summary>Tags the scene, enables Smart Plots and waits for its preview; disposing restores the scene.</summary>
    private async Task<IAsyncDisposable> SmartPlots()
    {
        // Commands are sent only after sign-in, which every test does before its first request.
        await host.SignIn();
        // Snapshot of existing ids, taken before anything is tagged or generated. Restore deletes
        // every object whose id is not in this set.
        var before = HostStandIn.Invoke(() => host.Doc.Objects.Select(o => o.Id).ToHashSet());
        foreach (var (category, sub, preset, names) in Tags)
            Assert.True(Ok(await R("applypreset", new { objectIds = Ids(names), category, subCategory = sub, presetId = preset })));
        Assert.True(Ok(await R("system_update", new { systemId = "plot_division", enabled = true })));
        // Waits until the first listed system reports three generated plots: Plot 1 plus the two
        // halves of Plot 2.
        await Until(() => R("system_list"), r => r["systems"]![0]!["generatedCount"]!.GetValue<int>() == 3);
        return new Restore(this, host, before);
    }

    /// <summary>
    /// Undo scope returned by SmartPlots, and built directly in J34_BlocksFromRoadGrid. It holds
    /// the id snapshot taken before the test changed anything.
    /// </summary>
    private sealed class Restore(PlotsJobsTests t, HostFixture host, HashSet<Guid> before) : IAsyncDisposable
    {
        /// <summary>
        /// Replies are not checked, so a command that fails during cleanup does not mask the test's
        /// own assertion failure.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            // The system is disabled first, so it stops regenerating the preview while tags and
            // objects are being removed below.
            await t.R("system_update", new { systemId = "plot_division", enabled = false });
            await t.R("clearplotpreview");
            await t.R("plot_division_preview", new { enabled = false });
            await t.R("toggle_urban_viz", new { enabled = false });
            // Removes every preset SmartPlots applied, by category and sub-category, using the
            // same names.
            foreach (var (category, sub, _, names) in Tags)
                await t.R("removepreset", new { objectIds = t.Ids(names), category, subCategory = sub });
            HostStandIn.Invoke(() =>
            {
                // ToList materialises the ids before deleting, so the object table is not changed
                // while it is being enumerated. Objects that existed before the test are kept.
                foreach (var id in host.Doc.Objects.Select(o => o.Id).Where(id => !before.Contains(id)).ToList())
                    host.Doc.Objects.Delete(id, true);
                // Clears any selection a test made with setrhinoselection.
                host.Doc.Objects.UnselectAll();
            });
        }
    }

    /// <summary>
    /// Covers the system's error replies, manual plots inside a superplot, curb geometry at a road
    /// T, target_divisions, regeneration after baked lots are deleted, and baking roads before
    /// plots.
    /// </summary>
    [Fact]
    public async Task J32_SmartPlots()
    {
        await host.SignIn();
        // Before the system is enabled, bakeplots replies with this error text.
        Assert.Equal("Plot division system is not enabled", (string?)(await R("bakeplots"))!["error"]);
        // System ids are exact: "plots" is not an alias for plot_division.
        Assert.Equal("System not found: plots", (string?)(await R("system_update", new { systemId = "plots", enabled = true }))!["error"]);
        await using var scene = await SmartPlots();

        // A manual plot round Plot 1's centre shows once, not a second time as a piece of Plot 1.
        var manual = Add("Manual plot", Rect(130, 97.5, 20, 20));
        // The manual rectangle tagged as a plot (not a superplot) must appear once in the preview,
        // with 400 m².
        Assert.True(Ok(await R("applypreset", new { objectIds = new[] { manual.ToString() }, category = "urban", subCategory = "2d", presetId = "plots" })));
        Assert.True(Ok(await R("system_refresh", new { systemId = "plot_division" })));
        // Single, below, fails if the manual area also appears as a generated piece cut out of
        // Plot 1.
        await Until(() => R("system_list"), _ => PreviewAreas().Contains(400));
        Assert.Single(PreviewAreas(), a => a == 400);

        // A T of 7 m roads in a third superplot: a 3 m curb return in each corner by the branch,
        // and the curbs there end where the returns start.
        var ids = HostStandIn.Invoke(() => host.Doc.Objects.Select(o => o.Id).ToHashSet());
        // Three 60 m roads meeting at (350, 50): two along y = 50 forming the bar, one running
        // north as the stem of the T.
        var tee = new[] { Road(290, 50, 350, 50), Road(350, 50, 350, 110), Road(350, 50, 410, 50) };
        Assert.True(Ok(await R("applypreset", new { objectIds = tee, category = "urban", subCategory = "2d", presetId = "roads" })));
        var plot3 = Add("Plot 3", Rect(300, 0, 100, 100));
        // A third superplot from x = 300 to 400 that contains the T, so the system subdivides it
        // along these roads.
        Assert.True(Ok(await R("applypreset", new { objectIds = new[] { plot3 }, category = "urban", subCategory = "2d", presetId = "superplots" })));
        await Until(() => R("system_list"), _ => PreviewAreas().Length > 4);
        // Ids after tagging but before baking, so the filter below keeps only curves that
        // bakeroads adds.
        var unbaked = HostStandIn.Invoke(() => host.Doc.Objects.Select(o => o.Id).ToHashSet());
        Assert.True(Ok(await R("bakeroads")));
        // Curves lying wholly east of x = 280 belong only to the T. Each 4.71 is a quarter circle
        // of radius 3 (2π·3/4). Each 53.5 is a 60 m road less its 3.5 m half-width and the 3 m
        // return: 60 − 3.5 − 3. The two 60 m curves are the south side of each bar segment, with
        // no corner to stop at.
        Assert.Equal(new[] { 4.71, 4.71, 53.5, 53.5, 53.5, 53.5, 60, 60 }, HostStandIn.Invoke(() => host.Doc.Objects
            .Where(o => !unbaked.Contains(o.Id) && o.Geometry is Curve c && c.PointAtStart.X > 280 && c.PointAtEnd.X > 280)
            .Select(o => Math.Round(((Curve)o.Geometry).GetLength(), 2)).Order().ToArray()));
        HostStandIn.Invoke(() =>
        {
            // Removes everything this section added, plus the manual plot added earlier, so the
            // preview returns to the three base plots.
            foreach (var id in host.Doc.Objects.Select(o => o.Id).Where(id => !ids.Contains(id)).Append(manual).ToList())
                host.Doc.Objects.Delete(id, true);
        });
        await Until(() => R("system_list"), _ => PreviewAreas().SequenceEqual(new double[] { 2260, 2660, 4400 }));

        var system = (await R("system_list"))!["systems"]![0]!;
        // The first listed system is plot_division and it is still enabled.
        Assert.Equal(("plot_division", true), ((string)system["id"]!, system["enabled"]!.GetValue<bool>()));
        // Two cuts per parcel: nine plots; back to the default.
        foreach (var (divisions, count) in new[] { ("2", 9), ("0", 3) })
        {
            // target_divisions is sent as a string. "2" gives nine plots and "0" returns to three.
            Assert.True(Ok(await R("system_update", new { systemId = "plot_division", parameters = new { target_divisions = divisions } })));
            await Until(() => R("system_list"), r => r["systems"]![0]!["generatedCount"]!.GetValue<int>() == count);
            // Baking and lot deletion run only in the nine-plot pass.
            if (count != 9) continue;
            // Baked, then Plot 1's two outer lots deleted: a change to Plot 1 brings back plots in
            // their place, Plot 1 less the middle lot it keeps (4400 - 1465 m²).
            Assert.True(Ok(await R("bakeplots")));
            HostStandIn.Invoke(() =>
            {
                // Lots whose lower bound lies above y = 70, ordered west to east. The test treats
                // these as Plot 1's lots, so indexes 0 and 2 are its outer lots.
                var lots = Plots().Select(id => host.Doc.Objects.FindId(id)!).Where(o => o.Geometry.GetBoundingBox(true).Min.Y > 70)
                    .OrderBy(o => o.Geometry.GetBoundingBox(true).Min.X).ToList();
                host.Doc.Objects.Delete(lots[0].Id, true);
                host.Doc.Objects.Delete(lots[2].Id, true);
                var plot1 = host.Doc.Objects.First(o => o.Name == "Plot 1");
                // Replacing Plot 1 with a copy of its own curve changes nothing geometrically, but
                // counts as a change that makes the system regenerate.
                host.Doc.Objects.Replace(plot1.Id, ((Curve)plot1.Geometry).DuplicateCurve());
            });
            // The preview must total 2935 m², that is 4400 − 1465 for the middle lot still baked,
            // within 10 m².
            await Until(() => R("system_list"), _ => Math.Abs(PreviewAreas().Sum() - 2935) < 10);
        }
        Assert.True(Ok(await R("system_refresh", new { systemId = "plot_division" })));
        Assert.True((await R("plot_division_preview", new { enabled = true }))!["enabled"]!.GetValue<bool>());
        // Once target_divisions is back to "0" and the system has refreshed, no object in the
        // document carries the plots preset.
        Assert.Empty(Plots());

        // Roads first: baking the plots consumes the preview.
        Assert.InRange((await R("bakeroads"))!["bakedLaneCount"]!.GetValue<int>(), 2, 20);
        Assert.True(Ok(await R("bakeplots")));
        // The baked outlines match the three preview plots to the square metre.
        Assert.Equal(new double[] { 2260, 2660, 4400 }, PlotAreas());
        Assert.True(Ok(await R("clearplotpreview")));
    }

    /// <summary>
    /// Covers plot metrics (also with the site raised), plots from selected geometry,
    /// auto-clustering by radius and by drawn curve, and computecluster.
    /// </summary>
    [Fact]
    public async Task J33_PlotMetricsAndPlotsFromGeo()
    {
        await using var scene = await SmartPlots();
        // A solid 20 x 20 x 12 m building with 3 m floors inside Plot 1: 4 floors, 1600 m²; with the scene's
        // Pavilion D (10 x 10 m, 3 floors) 1900 m² on 500 m².
        var building = Add("Brep building", Box(120, 90, 20, 20, 12), ("mirono:floor_height", "3"));
        Assert.True(Ok(await R("bakeplots")));
        // One metrics update per plot in the document.
        Assert.Equal(Plots().Count, (await R("computeplotmetrics"))!["updatedCount"]!.GetValue<int>());
        var metrics = (await R("getplotmetrics"))!["plots"]!.AsArray().Select(p => p!["metrics"]!).ToList();
        Assert.Equal(3, metrics.Count);
        // Plot 1 is picked by its 4400 m² site area.
        var plot1 = metrics.Single(m => D(m["site_area"]) == 4400);
        Assert.Equal(1900, D(plot1["gfa"]), 3);
        // FAR = 1900 / 4400 ≈ 0.432.
        Assert.Equal(1900 / 4400.0, D(plot1["far"]), 3);
        // GSI = 500 / 4400 ≈ 0.114.
        Assert.Equal(500 / 4400.0, D(plot1["gsi"]), 3);
        // OSR = (1 − 0.114) / 0.432 ≈ 2.05, compared to two decimals.
        Assert.Equal((1 - 500 / 4400.0) / (1900 / 4400.0), D(plot1["osr"]), 2);
        // The other two plots hold no buildings.
        Assert.All(metrics.Where(m => m != plot1), m => Assert.Equal(0, D(m["gfa"])));
        // The site drawn 10 m up keeps its buildings on Plot 1.
        void Lift(double dz) => HostStandIn.Invoke(() => { foreach (var o in host.Doc.Objects.ToList()) host.Doc.Objects.Transform(o.Id, Transform.Translation(0, 0, dz), true); });
        // Every object, including the plots, is moved up 10 m. The finally block moves it back
        // even if the assertion fails.
        Lift(10);
        try
        {
            await R("computeplotmetrics");
            Assert.Equal(1900, D((await R("getplotmetrics"))!["plots"]!.AsArray().Select(p => p!["metrics"]!).Single(m => D(m["site_area"]) == 4400)["gfa"]), 3);
        }
        finally { Lift(-10); }

        // With nothing selected, the command replies with this error.
        Assert.Equal("No plots created. Select 3D geometry in the Rhino viewport first.", (string?)(await R("createplotsfromgeo"))!["error"]);
        Assert.True(Ok(await R("setrhinoselection", new { objectIds = new[] { building.ToString() } })));
        // The selected brep building yields exactly one plot.
        Assert.Equal(1, (await R("createplotsfromgeo", new { clusterRadius = 5 }))!["createdCount"]!.GetValue<int>());

        // Two solids outside every plot, 13 m apart: one cluster and its plot.
        Add("Kiosk 1", Box(155, 5, 10, 10, 4));
        // The kiosks span x 155–165 and 168–178: centres 13 m apart with a 3 m gap, so a 15 m
        // cluster radius groups them as one.
        Add("Kiosk 2", Box(168, 5, 10, 10, 4));
        var clustered = await R("autoclusterbuildings", new { clusterRadius = 15, plotMargin = 1 });
        Assert.Equal(1, clustered!["clustersCreated"]!.GetValue<int>());
        // At least one plot is required. The reply JSON is the failure message.
        Assert.True(clustered["plotsCreated"]!.GetValue<int>() >= 1, clustered.ToJsonString());

        // A typed solid inside a drawn cluster curve gets its plot. An area over it and Plot 1 mixes coverage
        // from computeplotmetrics with auto-clustering's.
        var kiosk = Add("Kiosk 3", Box(220, 20, 10, 10, 4));
        Assert.True(Ok(await R("applypreset", new { objectIds = new[] { kiosk.ToString() }, category = "urban", subCategory = "3d", presetId = "buildings" })));
        var curve = Add("Cluster", Rect(210, 10, 30, 30)).ToString();
        var fromCurve = await R("autoclusterbuildings", new { clusterCurveId = curve });
        Assert.True(fromCurve!["plotsCreated"]!.GetValue<int>() > 0, fromCurve.ToJsonString());
        // The curve is the cluster: kept, and stored with its new plots.
        Assert.Equal(curve, (string?)fromCurve["clusterIds"]![0]);
        // getclusterdata keeps the cluster under the curve's id, with the same plot count.
        var stored = (await R("getclusterdata"))!["clusters"]!.AsArray().Single(c => (string?)c!["objectId"] == curve)!;
        Assert.Equal(fromCurve["plotsCreated"]!.GetValue<int>(), stored["totalPlots"]!.GetValue<int>());
        // computecluster on a plot-less cluster with a building makes its plot and keeps the cluster.
        var kiosk4 = Add("Kiosk 4", Box(260, 20, 10, 10, 4));
        Assert.True(Ok(await R("applypreset", new { objectIds = new[] { kiosk4.ToString() }, category = "urban", subCategory = "3d", presetId = "buildings" })));
        var cluster2 = Add("Cluster 2", Rect(250, 10, 30, 30)).ToString();
        var first = (await R("computecluster", new { objectIds = new[] { cluster2 } }))!["clusters"]![0]!;
        Assert.True(first["totalPlots"]!.GetValue<int>() > 0, first.ToJsonString());
        // A second computecluster on the same curve returns identical JSON, so running it again
        // does not change the result.
        Assert.Equal(first.ToJsonString(), (await R("computecluster", new { objectIds = new[] { cluster2 } }))!["clusters"]![0]!.ToJsonString());
        // An area from x 100 to 240 that takes in Plot 1 and the kiosk plots. Only the coverage
        // range is checked.
        var area = (await R("computecluster", new { objectIds = new[] { Add("Area", Rect(100, 0, 140, 140)).ToString() } }))!["clusters"]![0]!;
        Assert.InRange(D(area["avgCoverage"]), 0, 1);
    }

    /// <summary>
    /// Covers block generation on a raised site, allocation suggestions, floor counts in a feet
    /// model, baking blocks and detect_blocks.
    /// </summary>
    [Fact]
    public async Task J34_Blocks()
    {
        await using var scene = await SmartPlots();
        // The site drawn 10 m up: the untagged Pavilion D still counts on Plot 1 when blocks are generated.
        async Task Site(double dz, double z)
        {
            // Moves every object by dz.
            HostStandIn.Invoke(() => { foreach (var o in host.Doc.Objects.ToList()) host.Doc.Objects.Transform(o.Id, Transform.Translation(0, 0, dz), true); });
            // Waits until some preview plot has its lower bound at z.
            await Until(() => R("system_list"), _ => SmartPlotsConduit.Instance.GetAllPlots().Any(p => p.Geometry.GetBoundingBox(true).Min.Z == z));
            Assert.True(Ok(await R("system_refresh", new { systemId = "plot_division" })));
            // After the refresh, all three preview plots must be at z before the test goes on.
            await Until(() => R("system_list"), _ => SmartPlotsConduit.Instance.GetAllPlots().Count(p => p.Geometry.GetBoundingBox(true).Min.Z == z) == 3);
        }
        await Site(10, 10);
        try
        {
            Assert.True(Ok(await R("generateblocks", new { seed = 7 })));
            // The untagged pavilion is counted once as a manual brep.
            Assert.Equal(1, SmartPlotsConduit.Instance.GetComputeMetricsSnapshot().Values.Sum(m => m.ManualBrepCount));
        }
        finally { await Site(-10, 0); }

        var suggestion = await R("suggestallocation", new { targets = new[] { new { shape = "Simple", mode = "percent", value = 100 } } });
        // Three plots totalling 4400 + 2660 + 2260 = 9320 m².
        Assert.Equal((3, 9320.0), (suggestion!["totalPlots"]!.GetValue<int>(), D(suggestion["totalLandArea"])));

        // The panel's height is in metres: 21 m of 3 m floors is 7 floors in a model in feet too.
        HostStandIn.Invoke(() => host.Doc.ModelUnitSystem = Rhino.UnitSystem.Feet);
        try
        {
            Assert.True(Ok(await R("generateblocks", new { seed = 7, maxHeight = 21 })));
            Assert.Equal(7, SmartBlocksConduit.Instance.GetBlocksSnapshot().Max(b => b.TotalFloors));
            // The same holds when the default shape and unit height are given explicitly.
            Assert.True(Ok(await R("generateblocks", new { seed = 7, maxHeight = 21, defaultShape = "Simple", defaultUnitHeight = 3 })));
            Assert.Equal(7, SmartBlocksConduit.Instance.GetBlocksSnapshot().Max(b => b.TotalFloors));
        }
        finally { HostStandIn.Invoke(() => host.Doc.ModelUnitSystem = Rhino.UnitSystem.Meters); }

        var blocks = await R("generateblocks", new { seed = 7 });
        var generated = blocks!["generatedCount"]!.GetValue<int>();
        Assert.True(generated > 0, blocks.ToJsonString());
        // The seed is echoed back, with one aggregate for each of the two superplots.
        Assert.Equal((7, 2), (blocks["usedSeed"]!.GetValue<int>(), blocks["superplotAggregates"]!.AsArray().Count));

        var buildings = () => HostStandIn.Invoke(() => SemanticContext.Instance.FindObjectsByPreset("urban", "buildings", "3d").Count());
        var before = buildings();
        var baked = await R("bakeblocks");
        // One baked object per generated block, across the three plots.
        Assert.Equal((generated, 3), (baked!["bakedCount"]!.GetValue<int>(), baked["bakedPlotsCount"]!.GetValue<int>()));
        // Each baked block is tagged as a building.
        Assert.Equal(before + generated, buildings());
        Assert.Equal(0, (await R("bakeblocks"))!["bakedCount"]!.GetValue<int>()); // the preview is spent

        // Blocks from the road network: the region the roads lie in, baked as urban blocks.
        var detected = (await R("detect_blocks"))!.AsArray().Select(n => Guid.Parse((string)n!)).ToList();
        Assert.NotEmpty(detected);
        HostStandIn.Invoke(() =>
        {
            var box = host.Doc.Objects.FindId(detected[0])!.Geometry.GetBoundingBox(true);
            // The first detected block's box spans (0, 70) and (90, 150). It carries the urban 2d
            // blocks preset.
            Assert.True(box.Contains(new Point3d(0, 70, 0)) && box.Contains(new Point3d(90, 150, 0)));
            Assert.Equal("blocks", SemanticContext.Instance.GetPresetData(detected[0], "urban", "2d")!.PresetId);
        });
    }

    [Fact]
    public async Task J34_BlocksFromRoadGrid()
    {
        await host.SignIn();
        // No SmartPlots here. Restore is built directly so the grid roads and detected blocks are
        // deleted. Its removepreset calls on the scene names run too.
        await using var scene = new Restore(this, host, HostStandIn.Invoke(() => host.Doc.Objects.Select(o => o.Id).ToHashSet()));
        // A 3 x 3 grid of 7 m roads 60 m apart, east of the site: four blocks of 53 x 53 m.
        var roads = new[] { 0.0, 60, 120 }.SelectMany(c => new[]
        {
            Add("Grid road", new PolylineCurve(new[] { new Point3d(1000 + c, 0, 0), new Point3d(1000 + c, 120, 0) })),
            Add("Grid road", new PolylineCurve(new[] { new Point3d(1000, c, 0), new Point3d(1120, c, 0) })),
        }).Select(id => id.ToString()).ToArray();
        Assert.True(Ok(await R("applypreset", new { objectIds = roads, category = "urban", subCategory = "2d", presetId = "roads" })));
        var blocks = (await R("detect_blocks"))!.AsArray().Select(n => Guid.Parse((string)n!)).ToList();
        // Each cell loses half of a 7 m road on every side: (60 − 7)² = 53² = 2809 m², four times,
        // in detection order, to three decimals.
        Assert.Equal(Enumerable.Repeat((60.0 - 7) * (60 - 7), 4), HostStandIn.Invoke(() =>
            blocks.Select(id => Math.Round(AreaMassProperties.Compute((Curve)host.Doc.Objects.FindId(id)!.Geometry)!.Area, 3)).ToArray()));
    }

    [Fact]
    public async Task J35_UrbanOverlayAndMetrics()
    {
        await using var scene = await SmartPlots();
        // arrows is sent, but the reply is checked only for enabled, roads and frontage.
        var viz = await R("toggle_urban_viz", new { enabled = true, roads = true, frontage = false, arrows = true });
        Assert.Equal((true, true, false), (viz!["enabled"]!.GetValue<bool>(), viz["roads"]!.GetValue<bool>(), viz["frontage"]!.GetValue<bool>()));
        Assert.True(UrbanElementsConduit.Instance.Enabled);

        Assert.True(Ok(await R("bakeplots")));
        var metrics = new List<JsonNode>();
        // Metrics are read for every baked plot.
        foreach (var plot in Plots()) metrics.Add((await R("get_urban_metrics", new { objectId = plot }))!);
        // The two halves of Plot 2 front the Side Road along their 40 m edge; Plot 1 fronts none.
        var fronting = metrics.Where(m => D(m["frontage"]) > 0).ToList();
        Assert.Equal(2, fronting.Count);
        // Each half of Plot 2 fronts the Side Road along a 40 m edge, to whole metres, and is
        // classed midBlock.
        Assert.All(fronting, m => { Assert.Equal(40, D(m["frontage"]), 0); Assert.Equal("midBlock", (string?)m["position"]); });
        // Some plot is an island with an aspect ratio over 1.4.
        Assert.Contains(metrics, m => (string?)m["position"] == "island" && D(m["aspectRatio"]) > 1.4);

        var unknown = await R("get_urban_metrics", new { objectId = Guid.NewGuid() });
        // An id that matches no object gives zero frontage and compactness.
        Assert.Equal((0.0, 0.0), (D(unknown!["frontage"]), D(unknown["compactness"])));
    }

    [Fact]
    public async Task J36_PlotDisplaySettingsAndBlockInspect()
    {
        await host.SignIn();
        // The current styles are read first so the finally block can restore them.
        var original = await R("getconduitlinetypes");
        var bike = original!["styles"]!["bike-lane"]!;
        try
        {
            // Sets a valid bike-lane style and parking hatch, and a median pattern of 99 that the
            // check below expects to be skipped.
            Assert.True(Ok(await R("setconduitlinetypes", new
            {
                styles = new Dictionary<string, object> { ["bike-lane"] = new { pattern = 2, thickness = 3 }, ["median"] = new { pattern = 99, thickness = 9 } },
                hatches = new Dictionary<string, object> { ["parking"] = new { enabled = true, pattern = 1, scale = 2.5 } },
            })));
            var now = await R("getconduitlinetypes");
            Assert.Equal((2, 3), (now!["styles"]!["bike-lane"]!["pattern"]!.GetValue<int>(), now["styles"]!["bike-lane"]!["thickness"]!.GetValue<int>()));
            // The median style is unchanged, compared as JSON.
            Assert.Equal(original["styles"]!["median"]!.ToJsonString(), now["styles"]!["median"]!.ToJsonString()); // unknown pattern skipped
            Assert.Equal((true, 2.5), (now["hatches"]!["parking"]!["enabled"]!.GetValue<bool>(), D(now["hatches"]!["parking"]!["scale"])));
        }
        finally
        {
            // DeepClone is needed because a JsonNode can have only one parent and these nodes
            // still belong to the original reply.
            await R("setconduitlinetypes", new
            {
                styles = new Dictionary<string, JsonNode> { ["bike-lane"] = bike.DeepClone() },
                hatches = new Dictionary<string, JsonNode> { ["parking"] = original["hatches"]!["parking"]!.DeepClone() },
            });
        }

        Assert.Equal("density", (string?)(await R("setplotcolormode", new { mode = "Density" }))!["mode"]);
        Assert.Equal(SmartPlotsConduit.PlotColorMode.Density, SmartPlotsConduit.Instance.ColorMode);
        // Mode names are matched without regard to case. An unknown name gives "default".
        Assert.Equal("default", (string?)(await R("setplotcolormode", new { mode = "rainbow" }))!["mode"]);
        Assert.Equal("typology", (string?)(await R("setplotcolormode", new { mode = "typology" }))!["mode"]);

        Assert.True((await R("setblockinspect", new { enabled = true }))!["enabled"]!.GetValue<bool>());
        // The enabled flag is static on the conduit, so the reply and the conduit state must
        // agree.
        Assert.True(BlockInspectConduit.IsEnabled);
        Assert.True(Ok(await R("setblockinspect", new { enabled = false })));
        Assert.False(BlockInspectConduit.IsEnabled);
    }

    [Fact]
    public async Task J37_HeatmapInspect()
    {
        await host.SignIn();
        var on = await R("setheatmapinspect", new { enabled = true, systemId = "sunlight", inspectDotMaxSize = 12 });
        Assert.True(on!["enabled"]!.GetValue<bool>());
        // Inspection is tied to one system id at a time.
        Assert.True(HeatmapInspectConduit.IsInspectActiveFor("sunlight"));
        Assert.False(HeatmapInspectConduit.IsInspectActiveFor("view"));
        Assert.True(Ok(await R("setheatmapinspect", new { enabled = true, systemId = "view" })));
        // Enabling for view replaces sunlight as the active system.
        Assert.True(HeatmapInspectConduit.IsInspectActiveFor("view"));
        Assert.True(Ok(await R("setheatmapinspect", new { enabled = false, systemId = "view" })));
        // Disabling for view turns inspection off entirely.
        Assert.False(HeatmapInspectConduit.IsEnabled);
    }

    [Fact]
    public async Task J38_Reports()
    {
        await host.SignIn();
        // Missing type and a type without a provider each give their own error text.
        Assert.Equal("Report type not specified", (string?)(await R("getreportdata", new { }))!["error"]);
        Assert.Equal("No provider registered for noise", (string?)(await R("getreportdata", new { type = "noise" }))!["error"]);

        // Two ground triangles: one 10 m north of Tower A, one in the open; the equinox from 6 to 19 h.
        var mesh = new Mesh();
        // Six vertices at z = 0.01, three per face. The first triangle lies near Tower A, the
        // second in the open.
        foreach (var (x, y) in new[] { (40.0, 58.0), (44, 58), (42, 62), (178, 8), (182, 8), (180, 12) }) mesh.Vertices.Add(new Point3d(x, y, 0.01));
        mesh.Faces.AddFace(0, 1, 2);
        mesh.Faces.AddFace(3, 4, 5);
        var probe = Add("Report probe", mesh);
        try
        {
            var config = new
            {
                latitude = 52.37, longitude = 4.9, timezone = 1, analysisDate = "2026-03-21T00:00:00", analysisPeriod = "day",
                startHour = 6, endHour = 19, targetSpacing = 50, minutesPerStep = 30, useCardinalDays = false,
            };
            // Sunlight study on the probe, with the three tagged scene buildings as obstructions,
            // from 6 to 19 h in 30-minute steps.
            Assert.True(Ok(await R("runsunlightstudy", new { surfaceObjectIds = new[] { probe.ToString() }, sceneObjectIds = Ids("Tower A", "Block B", "Block C"), config })));
            var report = await R("getreportdata", new { type = "sunlight", objectIds = new[] { probe.ToString() } });
            Assert.True(Ok(report), report?.ToJsonString());
            var surface = report!["data"]!["surfaces"]!.AsArray().Single()!;
            Assert.Equal("Report probe", (string?)surface["objectName"]);
            // The unobstructed triangle gets between 11.5 and 12.5 hours.
            Assert.InRange(D(surface["maxHours"]), 11.5, 12.5);
            // The shaded triangle gets 2 to 8 hours.
            Assert.InRange(D(surface["minHours"]), 2, 8);
            // One surface with six points, the same as the probe's vertex count.
            Assert.Equal((1, 6), (report["data"]!["aggregate"]!["totalSurfaces"]!.GetValue<int>(), report["data"]!["aggregate"]!["totalPoints"]!.GetValue<int>()));
            // No ids: every analysed surface is reported, the probe among them.
            var all = await R("getreportdata", new { type = "sunlight" });
            Assert.True(Ok(all), all?.ToJsonString());
            Assert.Contains("Report probe", all!["data"]!["surfaces"]!.AsArray().Select(s => (string?)s!["objectName"]));
        }
        finally
        {
            // The study results are cleared and the probe deleted even when an assertion fails.
            await R("clearsunstudy");
            HostStandIn.Invoke(() => host.Doc.Objects.Delete(probe, true));
        }
    }

    /// <summary>
    /// Checks a PNG reply and reads its pixel size from the image header.
    /// </summary>
    private static (int Width, int Height) Png(JsonNode? r)
    {
        Assert.True(Ok(r), r?.ToJsonString());
        // Only the part after the first comma is decoded, so a prefix such as a data-URL header is
        // dropped.
        var bytes = Convert.FromBase64String(((string)r!["imageBase64"]!).Split(',')[1]);
        // PNG files start with one byte followed by the ASCII "PNG".
        Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(bytes, 1, 3));
        // In the IHDR chunk, width and height are big-endian 32-bit integers at byte offsets 16
        // and 20.
        return (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20)));
    }

    [Fact]
    public async Task J39_ViewportImages()
    {
        await host.SignIn();
        var size = new { width = 64, height = 48 };
        Assert.Equal((64, 48), Png(await R("getviewportcapture", size)));
        Assert.Equal((64, 48), Png(await R("getcannyedge", size)));
        Assert.Equal((64, 48), Png(await R("getlineart", size)));
        Assert.Equal((64, 48), Png(await R("getheatmapvisualization", size)));
        var view = HostStandIn.Invoke(() => host.Doc.Views.ActiveView!.Size);
        // The depth pass ignores the requested size and uses the active view's size.
        Assert.Equal((view.Width, view.Height), Png(await R("getdepthpass", size))); // the depth map keeps the view's size

        var roads = Ids("Main Road", "Side Road");
        Assert.True(Ok(await R("applypreset", new { objectIds = roads, category = "urban", subCategory = "2d", presetId = "roads" })));
        try
        {
            // The roads are tagged only for the mask, and the finally block removes the tag again.
            var mask = await R("getsemanticmask", new { width = 64, height = 48, maskType = "material" });
            Assert.Equal((64, 48), Png(mask));
            // The two tagged roads are counted, and their legend entry is a colour starting with
            // "#".
            Assert.Equal(2, mask!["objectCounts"]!["roads"]!.GetValue<int>());
            Assert.StartsWith("#", (string?)mask["legend"]!["roads"]);
        }
        finally { await R("removepreset", new { objectIds = roads, category = "urban", subCategory = "2d" }); }
    }

    [Fact]
    public async Task J40_PlanEvolution()
    {
        await using var scene = await SmartPlots();
        // Stopping before any evolution has started fails.
        Assert.False(Ok(await R("stopevolution")));
        var targets = new[] { new { shape = "Simple", mode = "percent", value = 60.0 }, new { shape = "Villa", mode = "percent", value = 40.0 } };
        Assert.True(Ok(await R("startevolution", new { populationSize = 6, maxGenerations = 3, targets })));
        // A second start while one is running is refused.
        Assert.Equal("Evolution is already running. Stop it first.", (string?)(await R("startevolution", new { targets }))!["error"]);

        // Waits for a successful reply past the pre_subdivision phase with no run in progress.
        var progress = await Until(() => R("getevolutionprogress"), p => Ok(p) && p["phase"]!.ToString() != "pre_subdivision" && !p["isRunning"]!.GetValue<bool>());
        Assert.Equal(3, progress["generation"]!.GetValue<int>());
        // With maxGenerations 3, the bestFitness array holds four values, at least one above zero.
        Assert.Equal(4, progress["bestFitness"]!.AsArray().Count);
        Assert.True(progress["bestFitness"]!.AsArray().Any(f => D(f) > 0), progress.ToJsonString());

        var plans = (await R("gettopplans", new { count = 2, typologyRowCount = 2 }))!["plans"]!.AsArray();
        Assert.Equal(2, plans.Count);
        Assert.All(plans, p =>
        {
            // Each plan's allocations sum to 1 within six decimals.
            Assert.Equal(1, p!["allocations"]!.AsArray().Sum(a => D(a)), 6);
            Assert.Equal(3, p["totalPlots"]!.GetValue<int>());
            // Two typologies per plan, matching typologyRowCount.
            Assert.Equal(2, p["typologies"]!.AsArray().Count);
        });
        Assert.Equal("No evolution is currently running.", (string?)(await R("stopevolution"))!["error"]);

        // The subdivision variants tried on the way leave the system's own parameters as they were.
        var parameters = (await R("system_list"))!["systems"]![0]!["parameters"]!.AsArray().ToDictionary(p => (string)p!["key"]!, p => (string?)p!["value"]);
        // The parameters still read min_lot_width 8, subdivision_strategy auto and
        // subdivision_strictness 0.5.
        Assert.Equal(("8", "auto", "0.5"), (parameters["min_lot_width"], parameters["subdivision_strategy"], parameters["subdivision_strictness"]));
    }

    [Fact]
    public async Task J45_PlotCommands()
    {
        await using var scene = await SmartPlots();
        var diagnostics = host.RunScript("MironoPlotDivisionDiagnostics");
        // Diagnostics report the enabled state, the tagged counts, one road–superplot intersection
        // (the Side Road through Plot 2) and three plots pushed to the conduit.
        foreach (var line in new[] { "Enabled: True", "Superplots: 2", "Roads: 2", "Intersections: 1 road-superplot pairs", "Conduit: pushed 3 plots from 2 superplots" })
            Assert.Contains(line, diagnostics);

        Assert.Contains("Plot baking complete.", host.RunScript("MironoBakePlots"));
        Assert.Equal(new double[] { 2260, 2660, 4400 }, PlotAreas());
        // After baking, diagnostics count three plots, all from plot_division.
        Assert.Contains("Plots: 3 (3 from plot_division)", host.RunScript("MironoPlotDivisionDiagnostics"));

        var plots = Plots();
        // The seed command needs a selection, and without one it reports none.
        Assert.Contains("No objects selected.", host.RunScript("MironoSetPlotSeed 7"));
        Assert.True(Ok(await R("setrhinoselection", new { objectIds = new[] { plots[0].ToString() } })));
        Assert.Contains("Set seed to 7 for 1 plot(s)", host.RunScript("MironoSetPlotSeed 7"));
        // The seed is stored as generation_seed in the plot's urban 2d preset parameters.
        Assert.Equal("7", HostStandIn.Invoke(() => SemanticContext.Instance.GetPresetData(plots[0], "urban", "2d")!.Params["generation_seed"].ToString()));

        var cleanup = host.RunScript("MironoCleanupOrphanedPlots");
        Assert.Contains("Total plots found: 3", cleanup);
        Assert.Contains("No orphaned plots found.", cleanup);

        // A plot that lost its link to its superplot is an orphan: listed when scripted, deleted on request.
        HostStandIn.Invoke(() =>
        {
            // Clearing inherited_from in the stored metadata cuts the plot's link to its parent
            // superplot.
            var obj = host.Doc.Objects.FindId(plots[1])!;
            var meta = JsonNode.Parse(obj.Attributes.GetUserString("mirono:meta"))!;
            meta["inherited_from"] = null;
            // The attributes are edited on a duplicate, then written back with ModifyAttributes.
            var attributes = obj.Attributes.Duplicate();
            attributes.SetUserString("mirono:meta", meta.ToJsonString());
            host.Doc.Objects.ModifyAttributes(obj, attributes, true);
        });
        // The dash-prefixed run lists the orphan by id but deletes nothing.
        var scripted = host.RunScript("-MironoCleanupOrphanedPlots");
        Assert.Contains($"Orphan found (Generated but no parent): {plots[1]}", scripted);
        Assert.Contains("No plots deleted.", scripted);
        // The Delete option removes the one orphan, which leaves two plots.
        Assert.Contains("Successfully deleted 1 orphaned plots.", host.RunScript("MironoCleanupOrphanedPlots Delete"));
        Assert.Equal(2, Plots().Count);
    }
}
