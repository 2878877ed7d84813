using System.Text;
using System.Text.Json.Nodes;
using Normero.Features.Semantic.Services;
using Normero.Features.SunStudy.Services;
using Normero.Features.SunStudy.Visualization;
using Normero.Tests.Support;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using Xunit;

namespace Normero.Tests.Jobs;

/// <summary>
/// J17-J22 and J43 over the renderer stand-in. The sun probe is two small ground triangles: one 10 m
/// north of Tower A (shaded from mid-morning to mid-afternoon), one in the open south-east corner.
/// Each test deletes the objects it adds and leaves the snapshot slots empty.
/// </summary>
[Collection("Host")]
public class SunJobsTests(HostFixture host)
{
    private static readonly object Equinox = Config(6, 19);

    private static object Config(int startHour, int endHour) => new
    {
        latitude = 52.37, longitude = 4.9, timezone = 1, analysisDate = "2026-03-21T00:00:00", analysisPeriod = "day",
        startHour, endHour, targetSpacing = 50, minutesPerStep = 30, useCardinalDays = false,
    };

    private Task<JsonNode?> R(string command, object? payload = null) => host.Request(command, payload);

    private static bool Ok(JsonNode? r) => r?["success"]?.GetValue<bool>() == true || r?["ok"]?.GetValue<bool>() == true;

    private string Id(string name) => host.Doc.Objects.First(o => o.Name == name).Id.ToString();

    private static float[] Hours(JsonNode result) => result["sunlightHours"]!.AsArray().Select(h => h!.GetValue<float>()).ToArray();

    private Guid Add(string name, GeometryBase geometry) =>
        HostStandIn.Invoke(() => host.Doc.Objects.Add(geometry, new ObjectAttributes { Name = name }));

    private static Mesh Triangles(double z, params double[] xy)
    {
        var mesh = new Mesh();
        for (var i = 0; i < xy.Length; i += 2) mesh.Vertices.Add(new Point3d(xy[i], xy[i + 1], z));
        for (var i = 0; i < xy.Length / 2; i += 3) mesh.Faces.AddFace(i, i + 1, i + 2);
        return mesh;
    }

    /// <summary>A horizontal 20 x 20 roof at z = 5 with its corner at (x, y).</summary>
    private static Mesh Roof(double x, double y) => Triangles(5, x, y, x + 20, y, x + 20, y + 20, x, y, x + 20, y + 20, x, y + 20);

    private Guid AddProbe() => Add("SunProbe", Triangles(0.01, 40, 58, 44, 58, 42, 62, 178, 8, 182, 8, 180, 12));

    private static Extrusion Box(double x, double y, double dx, double dy, double h) => Extrusion.Create(new PolylineCurve(new[]
    {
        new Point3d(x, y, 0), new Point3d(x + dx, y, 0), new Point3d(x + dx, y + dy, 0), new Point3d(x, y + dy, 0), new Point3d(x, y, 0),
    }), h, true);

    private async Task Cleanup(params Guid[] ids)
    {
        await R("disablelivesunstudy");
        await R("resetsnapshots");
        await R("clearsunstudy");
        HostStandIn.Invoke(() => { foreach (var id in ids) host.Doc.Objects.Delete(id, true); });
    }

    private Task<JsonNode?> Study(Guid surface, object config, params string[] scene) =>
        R("runsunlightstudy", new { surfaceObjectIds = new[] { surface.ToString() }, sceneObjectIds = scene, config });

    private string[] Buildings => new[] { Id("Tower A"), Id("Block B"), Id("Block C") };

    /// <summary>The payload of the newest page event of that name posted after mark that matches.</summary>
    private async Task<JsonNode> Event(int mark, string command, Func<JsonNode, bool> match)
    {
        for (var i = 0; i < 300; i++)
        {
            var found = host.Output[mark..].Split('\n').Select(l => l.Trim())
                .Where(l => l.StartsWith('{') && l.Contains($"\"command\":\"{command}\""))
                .Select(l => JsonNode.Parse(l)!["payload"]!).LastOrDefault(match);
            if (found != null) return found;
            await Task.Delay(100);
        }
        throw new Xunit.Sdk.XunitException($"no {command} event matched");
    }

    [Fact]
    public async Task J17_ClusterGraphVisibilityEdges()
    {
        await host.SignIn();
        // A and B stand 30 m apart with a wall between them; C stands 30 m north of A in the open.
        var a = Add("VisA", Box(300, 0, 4, 4, 4));
        var b = Add("VisB", Box(330, 0, 4, 4, 4));
        var c = Add("VisC", Box(300, 30, 4, 4, 4));
        var wall = Add("VisWall", Box(315, -10, 2, 24, 10));
        try
        {
            // The sun study uploads these objects as the renderer's scene.
            Assert.True(Ok(await Study(a, Equinox, b.ToString(), c.ToString(), wall.ToString())));
            var ids = new[] { a, b, c, wall };
            Assert.True(Ok(await R("clustergraph", new { operation = "ensurecomputed", objectIds = ids })));
            var edges = (await R("clustergraph", new { operation = "getgraphrelationships" }))!["graphRelationships"]!.AsArray();
            bool Visible(Guid x, Guid y) => edges.Any(e =>
                new[] { (string)e!["sourceId"]!, (string)e["targetId"]! }.Order().SequenceEqual(new[] { x.ToString(), y.ToString() }.Order())
                && e["edgeTypes"]!.AsArray().Any(t => (string)t! == "VisibilityLine"));
            Assert.True(Visible(a, c));
            Assert.True(Visible(c, b));
            Assert.False(Visible(a, b));
            Assert.Contains("not supported", (string?)(await R("clustergraph", new { operation = "bogus" }))!["error"]);
        }
        finally { await Cleanup(a, b, c, wall); }
    }

    [Fact]
    public async Task J18_SceneContextAnalysis()
    {
        await host.SignIn();
        var probe = AddProbe();
        try
        {
            Assert.True((await R("checkoptix"))!["available"]!.GetValue<bool>());
            var diagnostics = (await R("optixdiagnostics"))!["checks"]!.AsArray();
            Assert.True(diagnostics.First(c => (string)c!["name"]! == "Renderer.dll")!["passed"]!.GetValue<bool>());
            Assert.Equal("NoObjectsFound", (string?)(await R("runoptixanalysis", new { objectIds = new[] { Guid.NewGuid() } }))!["error"]);

            // The scene the rays meet: the ground and the three buildings (set by a sun study).
            Assert.True(Ok(await Study(new Guid(Id("Ground")), Equinox, Buildings)));
            var run = await R("runoptixanalysis", new { objectIds = new[] { Id("Tower A"), Id("Plot 1") }, raysPerObject = 8 });
            Assert.Equal(2, run!["featureCount"]!.GetValue<int>());
            var tower = OptiXContextService.Instance.GetCachedFeatures(new Guid(Id("Tower A")));
            var plot = OptiXContextService.Instance.GetCachedFeatures(new Guid(Id("Plot 1")));
            // Rays from inside the tower all meet its walls; from the open plot most escape.
            Assert.Equal((8, 8), (tower.TotalRayCount, tower.OccludedRayCount));
            Assert.True(plot.VisibilityScore > 0.5, $"plot visibility {plot.VisibilityScore}");

            // A later run for the plot alone keeps the tower's features cached.
            Assert.True(Ok(await R("runoptixanalysis", new { objectIds = new[] { Id("Plot 1") }, raysPerObject = 8 })));
            Assert.Same(tower, OptiXContextService.Instance.GetCachedFeatures(new Guid(Id("Tower A"))));
        }
        finally { await Cleanup(probe); }
    }

    [Fact]
    public async Task J19_SunHoursStudy()
    {
        await host.SignIn();
        await R("resetsnapshots");
        var probe = AddProbe();
        var roof = Add("SunRoof", Roof(570, 0));
        try
        {
            Assert.Equal("No analysis surfaces provided.", (string?)(await R("runsunlightstudy", new { config = Equinox }))!["error"]);
            Assert.True(Ok(await R("setsunstudyconfig", new { config = Equinox })));
            var scene = Buildings.Append(roof.ToString()).ToArray();
            var run = await R("runsunlightstudy", new { surfaceObjectIds = new[] { probe.ToString() }, sceneObjectIds = scene });
            var hours = Hours(run!["results"]![0]!);
            // The equinox from 6 to 19 h: the open triangle has the sun all day, Tower A shades the other.
            Assert.All(hours[3..], h => Assert.InRange(h, 11.5, 12.5));
            Assert.All(hours[..3], h => Assert.InRange(h, 2, 8));

            // Live: moving the roof over the open triangle re-runs the study there.
            var mark = host.Output.Length;
            Assert.True(Ok(await R("enablelivesunstudy", new { surfaceObjectIds = new[] { probe.ToString() }, sceneObjectIds = scene, config = Equinox })));
            Assert.True((await R("getsunstudystate"))!["isLiveMode"]!.GetValue<bool>());
            await Event(mark, "sunstudy-results", p => true);
            mark = host.Output.Length;
            HostStandIn.Invoke(() => host.Doc.Objects.Replace(roof, Roof(170, 0)));
            var live = Hours((await Event(mark, "sunstudy-results", p => Hours(p["results"]![0]!)[4] < 10))["results"]![0]!);
            Assert.All(live[3..], h => Assert.InRange(h, 2, 9));
            Assert.Equal(hours[..3], live[..3]);
            // Each of two edits of the analysis surface itself re-runs the study.
            foreach (var z in new[] { 0.02, 0.03 })
            {
                mark = host.Output.Length;
                HostStandIn.Invoke(() => host.Doc.Objects.Replace(probe, Triangles(z, 40, 58, 44, 58, 42, 62, 178, 8, 182, 8, 180, 12)));
                await Event(mark, "sunstudy-results", p => true);
            }
            Assert.True(Ok(await R("disablelivesunstudy")));

            // Saving the document embeds slot 1 before the file is written; clearing removes it.
            Assert.True(Ok(await R("clearpersistedsunstudy")));
            Assert.NotNull(host.Save(Path.Combine(host.Home, "sun.3dm"), SunStudyPersistence.Slot1Key));
            Assert.NotNull(host.Doc.Strings.GetValue(SunStudyPersistence.Slot1Key));
            Assert.Equal("1 surface, 6 points, High tier", (string?)(await R("getpersistedsunstudy"))!["slot1Summary"]);
            Assert.True(Ok(await R("clearpersistedsunstudy")));
            Assert.Null(host.Doc.Strings.GetValue(SunStudyPersistence.Slot1Key));
        }
        finally { await Cleanup(probe, roof); }
    }

    [Fact]
    public async Task J20_SunStudySnapshots()
    {
        await host.SignIn();
        await R("resetsnapshots");
        var probe = AddProbe();
        var roof = Add("SunRoof", Roof(570, 0));
        try
        {
            Assert.False(Ok(await R("capturesnapshot")));
            var scene = Buildings.Append(roof.ToString()).ToArray();
            Assert.True(Ok(await Study(probe, Equinox, scene)));
            var captured = await R("capturesnapshot");
            Assert.Equal((2, true), (captured!["activeSlot"]!.GetValue<int>(), captured["hasSlot2"]!.GetValue<bool>()));

            // Option 2: the roof over the open triangle; the run fills slot 2.
            HostStandIn.Invoke(() => host.Doc.Objects.Replace(roof, Roof(170, 0)));
            Assert.True(Ok(await Study(probe, Equinox, scene)));
            var diff = await R("computediff");
            var delta = Hours(diff!["results"]![0]!);
            Assert.All(delta[..3], d => Assert.Equal(0, d));
            Assert.All(delta[3..], d => Assert.InRange(d, -10, -3));
            Assert.Equal(delta.Min(), diff["minDiff"]!.GetValue<float>());

            var shown = await R("showsnapshot", new { slot = 1 });
            Assert.InRange(shown!["results"]![0]!["maxSunlightHours"]!.GetValue<float>(), 11.5, 12.5);
            Assert.True(Ok(await R("resetsnapshots")));
            Assert.False((await R("getsnapshotstate"))!["hasSlot1"]!.GetValue<bool>());
        }
        finally { await Cleanup(probe, roof); }
    }

    [Fact]
    public async Task J21_SunHudAndSunPath()
    {
        await host.SignIn();
        try
        {
            Assert.True(Ok(await R("enablesunhud", new { enabled = true })));
            Assert.True(SunPositionHudConduit.IsEnabled);
            Assert.True(Ok(await R("setsunhudtime", new { latitude = 52.37, longitude = 4.9, timezoneOffset = 1, isoDateTime = "2026-06-21T14:30:00" })));
            Assert.Contains("Could not parse", (string?)(await R("setsunhudtime", new { isoDateTime = "noon" }))!["error"]);
            Assert.True(Ok(await R("enablesunpath", new { enabled = true })));
            Assert.True(SunPathConduit.IsEnabled);
            Assert.True(Ok(await R("setsunpathdate", new { latitude = 52.37, longitude = 4.9, timezoneOffset = 1, isoDate = "2026-06-21", currentTimeIso = "2026-06-21T14:30:00" })));
            Assert.Equal("IsoDate is required", (string?)(await R("setsunpathdate", new { isoDate = "" }))!["error"]);
        }
        finally
        {
            await R("enablesunhud", new { enabled = false });
            await R("enablesunpath", new { enabled = false });
        }
        Assert.False(SunPositionHudConduit.IsEnabled || SunPathConduit.IsEnabled);
    }

    [Fact]
    public async Task J22_DaylightCompliance()
    {
        await host.SignIn();
        await R("resetsnapshots");
        var probe = AddProbe();
        var box = Add("SunBox", Box(45, 40, 20, 20, 10));
        try
        {
            Assert.False(Ok(await R("geten17037compliance")));
            // 11 to 14 h: three hours of sun in the open, none behind Tower A.
            Assert.True(Ok(await Study(probe, Config(11, 14), Buildings)));
            var compliance = await R("geten17037compliance");
            Assert.True(Ok(compliance));
            Assert.Equal("medium", (string?)compliance!["sunlightExposureLevel"]);
            Assert.Equal(new[] { 3, 3, 0 }, compliance["pointCountByLevel"]!.AsArray().Select(n => n!.GetValue<int>()));
            // Daylight, from the hourly illuminance of the study's surface: both triangles see most of the sky.
            Assert.True(compliance["daylightProvisionAvailable"]!.GetValue<bool>());
            Assert.Equal("high", (string?)compliance["daylightProvisionLevel"]);
            Assert.Equal("synthetic", (string?)compliance["daylightProvisionSkySource"]);

            var csv = await R("exportcompliancecsv");
            var rows = Encoding.UTF8.GetString(Convert.FromBase64String((string)csv!["base64"]!))
                .Split('\n').Where(l => l.StartsWith(probe.ToString())).Select(l => l.Split(',')).ToArray();
            Assert.Equal(new[] { "NonCompliant", "NonCompliant", "NonCompliant", "Medium", "Medium", "Medium" }, rows.Select(r => r[8]));
            // Hourly daylight per point: the median illuminance behind Tower A stays below the open triangle's.
            double Median(string[] r) => double.Parse(r[9], System.Globalization.CultureInfo.InvariantCulture);
            Assert.True(rows[..3].Max(Median) < rows[3..].Min(Median), string.Join(' ', rows.Select(r => r[9])));

            // An extrusion crossing Tower A, studied as its closed polysurface: each point has its own daylight, none inside the tower.
            Assert.True(Ok(await Study(box, Config(11, 14), Buildings)));
            csv = await R("exportcompliancecsv");
            rows = Encoding.UTF8.GetString(Convert.FromBase64String((string)csv!["base64"]!))
                .Split('\n').Where(l => l.StartsWith(box.ToString())).Select(l => l.Split(',')).ToArray();
            Assert.All(rows, r => Assert.NotEqual("", r[9]));
            double P(string v) => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture);
            var inside = rows.Where(r => P(r[4]) is > 30 and < 55 && P(r[5]) is > 30 and < 50).ToArray();
            Assert.NotEmpty(inside);
            Assert.All(inside, r => Assert.Equal(("0.000", "0.00"), (r[7], r[9])));
        }
        finally { await Cleanup(probe, box); }
    }

    [Fact]
    public async Task J43_SunStudyCommand()
    {
        var probe = AddProbe();
        var heatmaps = new List<Guid>();
        Mesh Heatmap(string output)
        {
            heatmaps.Add(Guid.Parse(output.Split("(ID: ")[1][..36]));
            return (Mesh)host.Doc.Objects.FindId(heatmaps[^1])!.Geometry;
        }
        try
        {
            var output = host.RunScript("MironoSunStudy SunProbe 52.37 4.9 2 0");
            Assert.Contains("Sun study analysis complete", output);
            double Value(string label) => double.Parse(output.Split('\n').First(l => l.StartsWith(label)).Split(' ')[2], System.Globalization.CultureInfo.InvariantCulture);
            // Four cardinal days: the open triangle's sum of day lengths, and much less behind Tower A.
            Assert.InRange(Value("Max Sunlight:"), 44, 52);
            Assert.True(Value("Min Sunlight:") < Value("Max Sunlight:") - 10, output);
            // The heatmap is the probe's two triangles coloured by their hours: the open one deeper (less green).
            var probeMap = Heatmap(output);
            var green = probeMap.VertexColors.Select(c => c.G).ToArray();
            Assert.True(probeMap.Faces.Count == 2 && green[3..].Max() < green[..3].Min(), string.Join(' ', green));

            // A building's faces: Tower A's south wall gets more sun than its north wall.
            var tower = Heatmap(host.RunScript("MironoSunStudy \"Tower A\" 52.37 4.9 2 0"));
            double Green(double y) => Enumerable.Range(0, tower.Vertices.Count).Where(i => Math.Abs(tower.Vertices[i].Y - y) < 0.01).Average(i => tower.VertexColors[i].G);
            Assert.True(Green(30) < Green(50), $"{Green(30)} {Green(50)}");

            // A closed polysurface: every face is studied and coloured, not only the first.
            var pavilion = Heatmap(host.RunScript("MironoSunStudy \"Pavilion D\" 52.37 4.9 2 0"));
            var bounds = pavilion.GetBoundingBox(true);
            Assert.True(pavilion.Faces.Count > 0 && bounds.Min.DistanceTo(new Point3d(160, 115, 0)) < 0.01
                && bounds.Max.DistanceTo(new Point3d(170, 125, 9)) < 0.01, $"{pavilion.Faces.Count} {bounds.Min} {bounds.Max}");

            // An L-shaped planar face: its trim's missing corner gets no points.
            var ell = Brep.CreatePlanarBreps(new PolylineCurve(new[] { new Point3d(150, 130, 0), new Point3d(170, 130, 0), new Point3d(170, 135, 0),
                new Point3d(155, 135, 0), new Point3d(155, 145, 0), new Point3d(150, 145, 0), new Point3d(150, 130, 0) }), 0.001)[0];
            heatmaps.Add(Add("SunL", ell));
            var ellMap = Heatmap(host.RunScript("MironoSunStudy SunL 52.37 4.9 2 0"));
            Assert.True(ellMap.Faces.Count > 0 && ellMap.Vertices.All(p => p.X < 155.01 || p.Y < 135.01), string.Join(' ', ellMap.Vertices));

            Assert.DoesNotContain("analysis complete", host.RunScript("MironoSunStudy Site"));
        }
        finally { HostStandIn.Invoke(() => { foreach (var id in heatmaps.Append(probe)) host.Doc.Objects.Delete(id, true); }); }
    }
}
