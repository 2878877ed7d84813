/*
 * Integration tests that drive noise, view, wind and urban-temperature analyses on a shared host
 * document through named JSON requests, then check the replies and the in-process conduits and
 * state managers those requests fill. Every test belongs to the "Host" xUnit collection, so they
 * share one HostFixture and its document and run one after another rather than in parallel.
 * Geometry edits go through HostStandIn.Invoke and are undone in finally blocks, so later tests
 * see the scene as shipped. Background work such as live re-runs is awaited by polling replies or
 * the host's output log with Until.
 */
using System.Text.Json.Nodes;
using Normero.Core.Domain.Climate;
using Normero.Features.Acoustics.Services;
using Normero.Features.Acoustics.Visualization;
using Normero.Features.Climate.Services;
using Normero.Features.Climate.Storage;
using Normero.Features.Semantic.Interop;
using Normero.Features.SunStudy.Adapters;
using Normero.Features.ViewAnalysis.Services;
using Normero.Features.Wind.Interop;
using Normero.Features.Wind.Visualization;
using Normero.Tests.Support;
using Rhino.Geometry;
using Rhino.Runtime;
using Xunit;

namespace Normero.Tests.Jobs;

/// <summary>Noise, views, wind and urban temperature on the shipped scene (jobs J23-J28, J30, J44).</summary>
[Collection("Host")]
public class FlowJobsTests(HostFixture host)
{
    /// <summary>
    /// Looks up the first document object with this exact name; First throws if none has it, so a
    /// renamed scene object fails the test here.
    /// </summary>
    private Guid Id(string name) => host.Doc.Objects.First(o => o.Name == name).Id;
    /// <summary>
    /// A property rather than a field, so every read looks the three buildings up again and turns
    /// their ids into strings for the requests.
    /// </summary>
    private string[] Buildings => new[] { Id("Tower A"), Id("Block B"), Id("Block C") }.Select(g => g.ToString()).ToArray();

    /// <summary>
    /// Runs the transform through HostStandIn.Invoke with deleteOriginal set to true, so the moved
    /// geometry replaces the original object.
    /// </summary>
    private void Move(Guid id, Vector3d by) => HostStandIn.Invoke(() => host.Doc.Objects.Transform(id, Transform.Translation(by.X, by.Y, by.Z), true));

    /// <summary>
    /// Polls done at once and then every 250 ms; Task.Delay sits in the loop's step, so the clock
    /// is checked after each wait and roughly 120 polls fit into the 30 seconds.
    /// </summary>
    private static async Task Until(Func<Task<bool>> done, string what)
    {
        for (var sw = System.Diagnostics.Stopwatch.StartNew(); sw.Elapsed < TimeSpan.FromSeconds(30); await Task.Delay(250))
            if (await done()) return;
        // Assert.Fail throws, so a condition that never turns true ends the test with the awaited
        // thing named.
        Assert.Fail("timed out waiting for " + what);
    }

    /// <summary>A flat plaza (planar surface) added to the document; the caller deletes it.</summary>
    private Guid AddPlaza(double x0, double y0, double x1, double y1)
    {
        // The first corner is repeated as the fifth point so the polyline is closed, which a
        // planar brep needs.
        var loop = new PolylineCurve(new[] { new Point3d(x0, y0, 0), new Point3d(x1, y0, 0), new Point3d(x1, y1, 0), new Point3d(x0, y1, 0), new Point3d(x0, y0, 0) });
        // Only the first brep from CreatePlanarBreps is used; an axis-aligned rectangle gives a
        // single face.
        var brep = Brep.CreatePlanarBreps(loop, 0.01)[0];
        return HostStandIn.Invoke(() => host.Doc.Objects.AddBrep(brep, null));
    }

    /// <summary>
    /// Samples the current noise map 1.8 above the ground point; the null-forgiving Instance and
    /// .Value throw if no map exists or no level is found there.
    /// </summary>
    private static double Level(double x, double y) => NoiseMapConduit.Instance!.GetNoiseLevelAt(new Point3d(x, y, 1.8))!.Value;

    /// <summary>Tags Main Road as a road with traffic, or (off) untags both roads as the shipped scene has them.</summary>
    private async Task<JsonNode?> TagMainRoad(bool on) => await host.Request(on ? "applypreset" : "removepreset", new
    {
        objectIds = (on ? new[] { "Main Road" } : new[] { "Main Road", "Side Road" }).Select(n => Id(n).ToString()).ToArray(),
        category = "urban", subCategory = "2d", presetId = "roads",
        parameters = new { traffic_flow = 1200, traffic_speed = 50 },
    });

    /// <summary>
    /// Starts from untagged roads, checks that the run refuses with no sources, then runs open,
    /// shielded and plaza-receiver maps, and finally checks terrain profiles at two ground heights.
    /// </summary>
    [Fact]
    public async Task J23_NoiseMap()
    {
        await host.SignIn();
        // Untags first so the empty-source checks hold even if an earlier test left Main Road
        // tagged.
        await TagMainRoad(false);
        Assert.Empty((await host.Request("get_acoustic_sources"))!["sources"]!.AsArray());
        var none = await host.Request("run_acoustics", new { config = new { } });
        Assert.Contains("No acoustic sources", none!["error"]!.ToString());
        Assert.True((await TagMainRoad(true))!["success"]!.GetValue<bool>());
        try
        {
            Assert.Equal("Road", (await host.Request("get_acoustic_sources"))!["sources"]![0]!["type"]!.ToString());
            // Without the buildings as barriers first, then with them: Tower A shields the point south of it.
            var open = await host.Request("run_acoustics", new { config = new { useDiffraction = false }, targetSpacing = 10.0 });
            Assert.True(open!["success"]!.GetValue<bool>(), open.ToJsonString());
            double openBehind = Level(42, 20);
            // The default config replaces the conduit's map, so every Level call after this reads
            // the shielded run.
            Assert.True((await host.Request("run_acoustics", new { config = new { }, targetSpacing = 10.0 }))!["success"]!.GetValue<bool>());
            // (100, 75) lies closer to the road than (100, 100); the near point must be more than
            // 3 dB louder, and the far one must still be above 40 dB.
            Assert.True(Level(100, 75) > Level(100, 100) + 3 && Level(100, 100) > 40, "noise falls with distance from the road");
            Assert.True(Level(42, 20) < openBehind - 10, $"Tower A shields {Level(42, 20):F1} vs {openBehind:F1} dB");
            // Receivers on a 100 x 20 m plaza at 10 m spacing: 11 along it, 3 across.
            var plaza = AddPlaza(100, 55, 200, 75);
            try
            {
                Assert.True((await host.Request("run_acoustics", new { config = new { }, targetSpacing = 10.0, surfaceObjectIds = new[] { plaza.ToString() } }))!["success"]!.GetValue<bool>());
                // NX and NY describe the receiver grid of the last run, here the plaza.
                Assert.Equal((11, 3), (NoiseMapConduit.Instance!.NX, NoiseMapConduit.Instance.NY));
            }
            finally { HostStandIn.Invoke(() => host.Doc.Objects.Delete(plaza, true)); }
            Assert.True((await host.Request("clear_acoustics"))!["success"]!.GetValue<bool>());
            // Clearing must drop the conduit altogether, not only empty it, so Instance reads
            // null.
            Assert.Null(NoiseMapConduit.Instance);

            // The terrain profile between a source and a receiver follows ground 1500 units up (a model in millimetres)
            // or 5 below the origin, not a flat 0.
            foreach (var z in new[] { 1500f, -5f })
            {
                var hill = AddPlaza(0, 0, 200, 150);
                // The flat ground square is lifted or lowered to z so the profile has to follow
                // the geometry rather than assume zero.
                Move(hill, new Vector3d(0, 0, z));
                try
                {
                    // The ray scene is initialised on demand, since this test may be the first in
                    // the run to need it.
                    if (!OptiXLifecycleManager.Instance.IsInitialized) OptiXLifecycleManager.Instance.Initialize();
                    SunStudyAnalyzer.SetSceneFromObjects(host.Doc, new() { hill });
                    // Source and receiver both sit at ground height z, with the receiver 1.6
                    // higher; only the first profile of the batch is checked.
                    var profile = new TerrainProfileService().ExtractProfilesBatch(new() { new Point3d(100, 70, z) }, new() { new Point3d(100, 110, z + 1.6) }, null, 5)[0];
                    // The precision argument 1 compares every sampled elevation with z rounded to
                    // one decimal place.
                    Assert.All(profile.Elevation, e => Assert.Equal(z, e, 1));
                }
                finally { HostStandIn.Invoke(() => host.Doc.Objects.Delete(hill, true)); }
            }
        }
        finally { await TagMainRoad(false); }
    }

    /// <summary>
    /// Checks that the day-evening-night run refuses without sources, then compares its levels with
    /// a plain hourly run at a near and a far point.
    /// </summary>
    [Fact]
    public async Task J24_NoiseDayEveningNight()
    {
        await host.SignIn();
        await TagMainRoad(false);
        // With the road untagged the episode request must report failure instead of producing an
        // empty map.
        var none = await host.Request("run_acoustics_episode", new { config = new { } });
        Assert.False(none!["success"]!.GetValue<bool>());
        await TagMainRoad(true);
        try
        {
            Assert.True((await host.Request("run_acoustics", new { config = new { }, targetSpacing = 10.0 }))!["success"]!.GetValue<bool>());
            // The hourly levels are kept before the episode run replaces the conduit's map.
            double near = Level(100, 75), far = Level(100, 110);
            var r = await host.Request("run_acoustics_episode", new { config = new { }, targetSpacing = 10.0 });
            Assert.True(r!["success"]!.GetValue<bool>(), r.ToJsonString());
            // Evening +5 dB and night +10 dB over 24 steady hours put Lden about 6.4 dB above the hourly level.
            Assert.InRange(Level(100, 75) - near, 4.5, 8.5);
            // The far point must also rise by more than 4.5 dB, and the near-far gap must stay
            // above 3 dB, so the weighting lifts the whole map and leaves its shape.
            Assert.True(Level(100, 75) > Level(100, 110) + 3 && Level(100, 110) - far > 4.5);
            await host.Request("clear_acoustics");
        }
        finally { await TagMainRoad(false); }
    }

    /// <summary>
    /// Request body for a view study from the plaza toward Block C; withTower adds Tower A as the
    /// only obstacle, otherwise the list is empty.
    /// </summary>
    private object ViewRun(Guid plaza, bool withTower) => new
    {
        observerObjectIds = new[] { plaza.ToString() }, targetObjectIds = new[] { Id("Block C").ToString() },
        obstacleObjectIds = withTower ? new[] { Id("Tower A").ToString() } : new string[0],
        config = new { targetSpacing = 5.0, targetSamplesPerSurface = 40, cptedLowerHeight = 1.2 },
    };

    /// <summary>Visibility of Block C from plaza points behind Tower A (x 38..47) and clear of it (x below 8).</summary>
    private static (double Behind, double Clear) Split(JsonNode result)
    {
        // Observer points come as one flat x, y, z array, so point i's x sits at index 3i, and
        // visibility i pairs with it.
        var pts = result["observerPoints"]!.AsArray().Select(v => v!.GetValue<float>()).ToArray();
        var vis = result["visibilityValues"]!.AsArray().Select(v => v!.GetValue<float>()).ToArray();
        var xs = Enumerable.Range(0, vis.Length).Select(i => (X: pts[3 * i], V: vis[i])).ToArray();
        // Average throws on an empty set, so a run with no observers in either x band fails here
        // rather than returning a value.
        return (xs.Where(p => p.X is >= 38 and <= 47).Average(p => p.V), xs.Where(p => p.X < 8).Average(p => p.V));
    }

    /// <summary>
    /// Covers missing input, sample-count gridding, blocking by Tower A, clamp and config state,
    /// persistence, and live re-runs after moving, deleting and undeleting the tower.
    /// </summary>
    [Fact]
    public async Task J25_ViewStudy()
    {
        await host.SignIn();
        var plaza = AddPlaza(0, 0, 100, 20);
        try
        {
            Assert.Equal("No observer surfaces provided.", (await host.Request("runviewstudy", new { targetObjectIds = new[] { Id("Block C").ToString() }, config = new { } }))!["error"]!.ToString());
            // By sample count: 40 observers over the 100 x 20 m plaza, 14 along it and 3 across.
            var bySamples = (await host.Request("runviewstudy", new { observerObjectIds = new[] { plaza.ToString() }, targetObjectIds = new[] { Id("Block C").ToString() }, config = new { targetSpacing = 0.0, observerSamplesPerSurface = 40 } }))!["results"]![0]!;
            // targetSpacing of 0 makes the grid follow observerSamplesPerSurface; 14 by 3 gives 42
            // points, the least grid of that shape reaching 40.
            Assert.Equal((14, 3), (bySamples["gridU"]!.GetValue<int>(), bySamples["gridV"]!.GetValue<int>()));
            var run = await host.Request("runviewstudy", ViewRun(plaza, true));
            Assert.True(run!["success"]!.GetValue<bool>(), run.ToJsonString());
            var (behind, clear) = Split(run["results"]![0]!);
            Assert.True(behind < 1 && clear > 20, $"Tower A blocks the view: behind {behind:F1}%, clear {clear:F1}%");
            Assert.True((await host.Request("updateviewstudyclamp", new { clampMin = 0, clampMax = 100 }))!["success"]!.GetValue<bool>());
            // The cptedLowerHeight of 1.2 sent by ViewRun must come back in the stored config.
            Assert.Equal(1.2f, (await host.Request("getviewstudystate"))!["config"]!["cptedLowerHeight"]!.GetValue<float>());

            // Persistence: the last results are written into the document before the file is written.
            await host.Request("clearpersistedviewstudy");
            Assert.NotNull(host.Save(host.Doc.Path, ViewStudyPersistence.Slot1Key));
            Assert.True((await host.Request("getpersistedviewstudy"))!["hasSlot1"]!.GetValue<bool>());
            await host.Request("clearpersistedviewstudy");
            Assert.False((await host.Request("getpersistedviewstudy"))!["hasSlot1"]!.GetValue<bool>());

            // Live mode: moving Tower A away re-runs the study and opens the view.
            var enabled = DateTimeOffset.UtcNow;
            Assert.True((await host.Request("enableliveviewstudy", ViewRun(plaza, true)))!["isLiveMode"]!.GetValue<bool>());
            Assert.True((await host.Request("updateliveviewstudy", ViewRun(plaza, true)))!["success"]!.GetValue<bool>());
            async Task<double?> LiveBehind()
            {
                var state = await host.Request("getviewstudystate");
                // LiveBehind returns null until live mode is on and a newer analysis exists;
                // lifted comparisons with null are false, so Until keeps polling instead of
                // passing on stale results.
                return state!["isLiveMode"]!.GetValue<bool>() && state["lastAnalysisTime"] is { } t && DateTimeOffset.Parse(t.ToString()) > enabled
                    ? Split(state["cachedResults"]![0]!).Behind : null;
            }
            await Until(async () => await LiveBehind() < 1, "the first live view study");
            await Task.Delay(1000);
            // Moving Tower A 300 along x takes it out of the sight lines, and the finally block
            // moves it back even if the wait fails.
            Move(Id("Tower A"), new Vector3d(300, 0, 0));
            try
            {
                await Until(async () => await LiveBehind() > 20, "the live view study to see past the moved tower");
            }
            finally { Move(Id("Tower A"), new Vector3d(-300, 0, 0)); }
            // Deleting Tower A opens the view; undoing the delete re-runs the study and blocks it again.
            var tower = host.Doc.Objects.FindId(Id("Tower A"));
            // Waits for the view to be blocked again after the move back, so the open view awaited
            // next can only come from the delete.
            await Until(async () => await LiveBehind() < 1, "the live view study behind the moved-back tower");
            HostStandIn.Invoke(() => host.Doc.Objects.Delete(tower, true));
            try
            {
                await Until(async () => await LiveBehind() > 20, "the live view study past the deleted tower");
            }
            finally { HostStandIn.Invoke(() => host.Doc.Objects.Undelete(tower)); }
            await Until(async () => await LiveBehind() < 1, "the live view study behind the undeleted tower");
            // Disabling must report isLiveMode false, leaving no watcher running into later tests.
            Assert.False((await host.Request("disableliveviewstudy"))!["isLiveMode"]!.GetValue<bool>());
        }
        finally { HostStandIn.Invoke(() => host.Doc.Objects.Delete(plaza, true)); }
    }

    /// <summary>
    /// Captures a run with the tower, runs without it, and checks the diff, each slot's contents
    /// and the slot bounds; then checks merging into a slot while it is being walked.
    /// </summary>
    [Fact]
    public async Task J26_ViewSnapshots()
    {
        await host.SignIn();
        var plaza = AddPlaza(0, 0, 100, 20);
        try
        {
            // Resetting first keeps slots left by other tests out of the diff.
            await host.Request("viewresetsnapshots");
            await host.Request("runviewstudy", ViewRun(plaza, true));
            var captured = await host.Request("viewcapturesnapshot");
            Assert.True(captured!["hasSlot2"]!.GetValue<bool>(), captured.ToJsonString());
            await host.Request("runviewstudy", ViewRun(plaza, false));
            var diff = await host.Request("viewcomputediff");
            // One plaza observes in both runs, so exactly one surface is matched.
            Assert.Equal(1, diff!["matchedSurfaces"]!.GetValue<int>());
            Assert.True(diff["maxDiff"]!.GetValue<float>() > 20, diff.ToJsonString());
            // The capture froze slot 1 (with the tower); the later run went to slot 2.
            Assert.True(Split((await host.Request("viewshowsnapshot", new { slot = 1 }))!["results"]![0]!).Behind < 1);
            Assert.True(Split((await host.Request("viewshowsnapshot", new { slot = 2 }))!["results"]![0]!).Behind > 20);
            Assert.Equal("Slot must be 1 or 2.", (await host.Request("viewshowsnapshot", new { slot = 3 }))!["error"]!.ToString());
            await host.Request("viewresetsnapshots");
            var state = await host.Request("viewgetsnapshotstate");
            // After the reset neither slot may report data.
            Assert.False(state!["hasSlot1"]!.GetValue<bool>() || state["hasSlot2"]!.GetValue<bool>());
            // A merge landing while a save still walks the active slot leaves that walk whole.
            var manager = new ViewStudySnapshotManager();
            // A fresh manager with one merged result, so the walk below sees exactly one item.
            manager.MergeResult([new() { ObserverId = Guid.NewGuid().ToString() }]);
            // Each step of the walk merges another result; if the walk read the same collection
            // that MergeResult appends to, a changed List would make the foreach throw.
            foreach (var _ in manager.GetSnapshot(1).Results) manager.MergeResult([new() { ObserverId = Guid.NewGuid().ToString() }]);
            // The walk ran once and added one, so slot 1 holds two results.
            Assert.Equal(2, manager.GetSnapshot(1).Results.Count);
        }
        finally { HostStandIn.Invoke(() => host.Doc.Objects.Delete(plaza, true)); }
    }

    /// <summary>Index in the pedestrian slice of the cell holding (x, y).</summary>
    private static int Cell(double x, double y, int nx)
    {
        // The origin and cell size come from the native wind domain, so they describe whichever
        // domain was last set up.
        LBWindNative.LBW_GetDomainOrigin(out var ox, out var oy, out _);
        double dx = LBWindNative.LBW_GetPhysDx();
        // Row-major index x + nx * y; with origin (0, 0) and dx 2.5, the point (42.5, 40) falls in
        // column 17, row 16, index 17 + 16 * nx.
        return (int)((x - ox) / dx) + nx * (int)((y - oy) / dx);
    }

    /// <summary>
    /// Covers memory estimates, domain setup, a full run with slice checks, stopping and disabling
    /// mid-run, and reset.
    /// </summary>
    [Fact]
    public async Task J27_WindSimulation()
    {
        await host.SignIn();
        Assert.Equal("All dimensions must be positive", (await host.Request("estimatewindmemory", new { nx = 10, ny = 10, nz = 0 }))!["error"]!.ToString());
        var small = (await host.Request("estimatewindmemory", new { nx = 50, ny = 50, nz = 50 }))!["memoryMB"]!.GetValue<float>();
        // Doubling nx must roughly double the estimate, within 1.9 to 2.1 times the 50-cubed
        // figure.
        Assert.InRange((await host.Request("estimatewindmemory", new { nx = 100, ny = 50, nz = 50 }))!["memoryMB"]!.GetValue<float>(), 1.9 * small, 2.1 * small);
        Assert.True((await host.Request("setwindconfig", new { preset = "fast" }))!["success"]!.GetValue<bool>());
        var domain = await host.Request("setupwindgeometry", new { buildingObjectIds = Buildings });
        Assert.Equal(36, domain!["triangleCount"]!.GetValue<int>());
        // Local helper pulling the grid dimensions from a setup reply, so two setups can be
        // compared.
        int[] Cells(JsonNode? d) => new[] { "nx", "ny", "nz" }.Select(k => d![k]!.GetValue<int>()).ToArray();
        Assert.Equal(Cells(domain), Cells(await host.Request("setupwindgeometry", new { buildingObjectIds = Buildings })));   // a repeated setup keeps the grid
        Assert.True((await host.Request("togglewinddomainboundary", new { show = true }))!["success"]!.GetValue<bool>());
        var run = await host.Request("runwindsimulation", new { });
        Assert.True(run!["success"]!.GetValue<bool>() && run["meanPedestrianVelocity"]!.GetValue<float>() > 1, run.ToJsonString());
        var slice = await host.Request("getwindresults", new { zIndex = 1 });
        int nx = slice!["nx"]!.GetValue<int>();
        // Horizontal speed from the vx and vy arrays of the fetched slice.
        float Speed(int i) => MathF.Sqrt(MathF.Pow(slice["vx"]![i]!.GetValue<float>(), 2) + MathF.Pow(slice["vy"]![i]!.GetValue<float>(), 2));
        // An exact zero shows Tower A's cells are solid in the slice.
        Assert.Equal(0f, Speed(Cell(42.5, 40, nx)));   // inside Tower A
        Assert.True(Speed(Cell(10, 75, nx)) > 1);       // open street
        // A run with a warmup too long to end by itself, stopped midway.
        await host.Request("setwindconfig", new { configJson = "{\"warmupSteps\":1000000000}" });
        // The request is not awaited, so stop requests can be sent while it runs.
        var stopped = host.Request("runwindsimulation", new { });
        // Stop is sent on every poll until it succeeds and the run has returned, covering a stop
        // sent before the run has started.
        await Until(async () => (await host.Request("stopwindsimulation"))!["success"]!.GetValue<bool>() && stopped.IsCompleted, "the stopped run");
        Assert.True((await stopped)!["cancelled"]!.GetValue<bool>());
        // Live wind disabled during a run stops the run before the domain is destroyed under it.
        var mark = host.Output.Length;
        var disabled = host.Request("runwindsimulation", new { });
        // Waits for warmup progress so disablelivewind hits a running simulation.
        await Until(() => Task.FromResult(host.Output[mark..].Contains("\"phase\":\"warmup\"")), "the run's first batch");
        Assert.True((await host.Request("disablelivewind"))!["success"]!.GetValue<bool>());
        Assert.True((await disabled)!["cancelled"]!.GetValue<bool>());
        await host.Request("setwindconfig", new { configJson = "{\"physDx\":0.5}" });   // the VRAM limit coarsens dx here
        // Two setups in a row with the coarsened spacing must agree on the grid.
        Assert.Equal(Cells(await host.Request("setupwindgeometry", new { buildingObjectIds = Buildings })), Cells(await host.Request("setupwindgeometry", new { buildingObjectIds = Buildings })));
        Assert.True((await host.Request("resetwindsimulation"))!["success"]!.GetValue<bool>());
        // After reset the results request must fail for want of a domain.
        Assert.Equal("No simulation domain active", (await host.Request("getwindresults", new { zIndex = 1 }))!["error"]!.ToString());
    }

    /// <summary>
    /// Covers comfort classes, a streamline, the heatmap inspection, live re-runs after moving a
    /// building, and a building move during an EPW sweep.
    /// </summary>
    [Fact]
    public async Task J28_WindComfortAndDisplay()
    {
        await host.SignIn();
        // Before any run the comfort request must report failure.
        Assert.False((await host.Request("getwindcomfort", new { }))!["success"]!.GetValue<bool>());
        Assert.True((await host.Request("enablewindmode"))!["success"]!.GetValue<bool>());
        var live = await host.Request("enablelivewind", new { buildingObjectIds = Buildings, preset = "fast" });
        Assert.True(live!["isLiveMode"]!.GetValue<bool>(), live.ToJsonString());
        var comfort = await host.Request("getwindcomfort", new { });
        int nx = comfort!["nx"]!.GetValue<int>(), tower = Cell(42.5, 40, nx), street = Cell(10, 75, nx);
        // -1 marks cells inside a building; open cells hold a class from 0 to 5 and an exceedance
        // fraction from 0 to 1.
        Assert.Equal(-1, comfort["comfortClassification"]![tower]!.GetValue<int>());
        Assert.InRange(comfort["comfortClassification"]![street]!.GetValue<int>(), 0, 5);
        Assert.InRange(comfort["neN8100Exceedance"]![street]!.GetValue<float>(), 0f, 1f);
        var line = await host.Request("getwindstreamline", new { seedX = 2, seedY = 10, seedZ = 1, maxPoints = 40, stepSize = 0.5 });
        // maxPoints is 40, so index 39 is the last point; the streamline must end more than 5
        // further east than it began.
        Assert.True(line!["x"]![39]!.GetValue<float>() > line["x"]![0]!.GetValue<float>() + 5, "wind from the west carries the streamline east");
        Assert.True((await host.Request("showwindvisualization", new { mode = "comfort" }))!["success"]!.GetValue<bool>());
        // Inspecting the upsampled heatmap over the tower reads the tower's class (-1), not an unrelated cell's.
        var inspected = WindVisualizationManager.GetConduit()!.Inspect(new Line(new Point3d(42.5, 40, 500), new Point3d(42.5, 40, -500)))!.Value.Value;
        Assert.True(inspected < 0, inspected.ToString());
        Assert.True((await host.Request("hidewindvisualization"))!["success"]!.GetValue<bool>());

        // The watcher re-runs the live simulation when a building moves: lifting Tower A frees its cells,
        // and moving it back, a second edit of the same building, fills them again.
        async Task<bool> TowerFree(bool free)
        {
            var c = await host.Request("getwindcomfort", new { });
            // The tower's cell counts as free when its class is 0 or more; the result must match
            // the state wanted.
            return c!["success"]!.GetValue<bool>() && (c["comfortClassification"]![Cell(42.5, 40, c["nx"]!.GetValue<int>())]!.GetValue<int>() >= 0) == free;
        }
        var lift = new Vector3d(0, 0, 200);
        var mark = host.Output.Length;
        Move(Id("Tower A"), lift);
        try
        {
            // Besides the freed cell, output since the move must show a run finishing, so the
            // second move does not land during this run.
            await Until(async () => await TowerFree(true) && host.Output[mark..].Contains("\"isRunning\":false"), "the live wind run after Tower A moved");
            Move(Id("Tower A"), -lift);
            // Zeroed once the tower is back, so the finally block does not move it down a second
            // time.
            lift = Vector3d.Zero;
            await Until(() => TowerFree(false), "the live wind run after Tower A moved back");
        }
        finally
        {
            Assert.True((await host.Request("disablelivewind"))!["success"]!.GetValue<bool>());
            // Only undoes the lift when the move back above never ran.
            if (lift.Z != 0) Move(Id("Tower A"), -lift);
        }
        Assert.False((await host.Request("getwindlivestate"))!["isLiveMode"]!.GetValue<bool>());
        // Tower A moved during the EPW sweep: no second cycle starts and rebuilds the domain under the sweep.
        var epw = (await host.Request("downloadepw", new { autoSelect = false, latitude = 51.5074, longitude = -0.1278 }))!["filePath"]!.ToString();
        mark = host.Output.Length;
        // The sweep request is not awaited, so the tower can be moved while it runs.
        var sweep = host.Request("enablelivewind", new { buildingObjectIds = Buildings, preset = "fast", configJson = System.Text.Json.JsonSerializer.Serialize(new { epwFilePath = epw }) });
        await Until(() => Task.FromResult(host.Output[mark..].Contains("\"phase\":\"epw\"")), "the EPW sweep");
        // lift is reassigned so the finally block moves the tower back down.
        Move(Id("Tower A"), lift = new Vector3d(0, 0, 200));
        try
        {
            Assert.True((await sweep)!["success"]!.GetValue<bool>());
            // Split yields one more piece than there are matches, so this requires exactly one run
            // start since the mark.
            Assert.Equal(1, host.Output[mark..].Split("\"isRunning\":true").Length - 1);
        }
        finally
        {
            Assert.True((await host.Request("disablelivewind"))!["success"]!.GetValue<bool>());
            Move(Id("Tower A"), -lift);
        }
        await host.Request("resetwindsimulation");
    }

    /// <summary>
    /// Builds an urban-temperature request with the first sensors of three fixed points;
    /// [..sensors] slices all three coordinate arrays alike.
    /// </summary>
    private object UrbanRun(int sensors = 2, string time = "2026-06-21T11:00:00Z") => new
    {
        buildingObjectIds = Buildings, groundObjectIds = new[] { Id("Ground").ToString() },
        // North of Tower A (in its noon shadow), south of it in the sun, and in the open.
        sensorPointsX = new[] { 42.0, 42.0, 170.0 }[..sensors], sensorPointsY = new[] { 55.0, 20.0, 100.0 }[..sensors], sensorPointsZ = new[] { 1.5, 1.5, 1.5 }[..sensors],
        analysisTimeIso = time, timeScope = "day",
    };

    /// <summary>
    /// Covers the empty-selection error, a vegetation-only run, shaded and sunny sensors, grid
    /// mode, live re-runs, and weather taken from a downloaded EPW file.
    /// </summary>
    [Fact]
    public async Task J30_UrbanTemperature()
    {
        await host.SignIn();
        Assert.Contains("No geometry selected", (await host.Request("runurbantemperature", new { }))!["error"]!.ToString());
        // Vegetation alone (Pavilion D as a tree) at noon, for the instant and for the day at a sensor: no surface patch, yet the run completes.
        foreach (var scope in new[] { "single", "day" })
        {
            var trees = await host.Request("runurbantemperature", new { vegetationObjectIds = new[] { Id("Pavilion D").ToString() }, sensorPointsX = new[] { 170.0 }, sensorPointsY = new[] { 100.0 }, sensorPointsZ = new[] { 1.5 }, analysisTimeIso = "2026-06-21T11:00:00Z", timeScope = scope });
            Assert.True(trees!["success"]!.GetValue<bool>(), trees.ToJsonString());
        }
        var run = await host.Request("runurbantemperature", UrbanRun());
        Assert.True(run!["success"]!.GetValue<bool>(), run.ToJsonString());
        // The default request yields four surface temperatures.
        Assert.Equal(4, run["surfaceTemperatures_K"]!.AsArray().Count);
        // Sensor 0 sits in Tower A's shadow and sensor 1 in the sun, per UrbanRun's order.
        var tmrt = run["sensorTmrt_C"]!.AsArray().Select(v => v!.GetValue<double>()).ToArray();
        Assert.True(tmrt[0] < tmrt[1] - 5, $"shade lowers the radiant temperature: {tmrt[0]:F1} vs {tmrt[1]:F1} °C");
        // Index 1 picks the sunny sensor's hourly series; its 24 entries run from hour 0 to hour
        // 23.
        var sunny = run["sensorTmrt_by_hour"]![1]!.AsArray().Select(v => v!.GetValue<double>()).ToArray();
        Assert.True(sunny.Length == 24 && sunny[0] < sunny[11] - 20, "the radiant temperature is low at night (00 UTC) and high at noon");
        var state = await host.Request("geturbantemperaturestate");
        // The stored state must reflect the two sensors of the last full run, not the later grid
        // or live runs.
        Assert.True(state!["hasResult"]!.GetValue<bool>() && state["sensorCount"]!.GetValue<int>() == 2);
        Assert.True((await host.Request("seturbantemperaturevizmode", new { mode = "svf" }))!["success"]!.GetValue<bool>());

        // Grid mode: each 5 m grid point of a plaza reaching from Tower A's noon shadow into the sun is a patch.
        var plaza = AddPlaza(20, 51, 65, 80);
        try
        {
            var grid = await host.Request("runurbantemperature", new { buildingObjectIds = Buildings, analysisSurfaceObjectIds = new[] { plaza.ToString() }, gridSpacing = 5.0, analysisTimeIso = "2026-06-21T11:00:00Z" });
            var ts = grid!["surfaceTemperatures_K"]!.AsArray().Select(v => v!.GetValue<double>()).ToArray();
            // A plaza that spans shadow and sun at 5 m spacing must yield over 40 cells, with more
            // than 5 K between coolest and warmest.
            Assert.True(ts.Length > 40 && ts.Min() < ts.Max() - 5, $"{ts.Length} cells, shaded ones cooler: {ts.Min():F1}..{ts.Max():F1} K");
            // Each cell's surface temperature feeds back into its radiation, so the loop needs more than two passes.
            Assert.True(grid["iterationsPerformed"]!.GetValue<int>() > 2, grid["iterationsPerformed"]!.ToString());
        }
        finally { HostStandIn.Invoke(() => host.Doc.Objects.Delete(plaza, true)); }

        // Live mode: the watcher re-runs when Tower A moves away, and the shaded sensor warms up.
        Assert.True((await host.Request("enableliveurbantemperature", UrbanRun(3)))!["isLiveMode"]!.GetValue<bool>());
        // Reads the state manager directly; only a three-sensor result counts, so the two-sensor
        // run above cannot end the wait.
        double[]? Live() => UrbanTemperatureStateManager.Instance.GetCachedResults().Solution?.SensorTmrt_C is { Length: 3 } t ? t : null;
        await Until(() => Task.FromResult(Live() != null), "the first live run");
        Assert.True((await host.Request("updateliveurbantemperature", new { analysisTimeIso = "2026-06-21T11:00:00Z" }))!["success"]!.GetValue<bool>());
        Move(Id("Tower A"), new Vector3d(300, 0, 0));
        try
        {
            // Compares the live shaded sensor with its earlier shaded value; a null result makes
            // the comparison false and the wait continue.
            await Until(() => Task.FromResult(Live()?[0] > tmrt[0] + 5),
                "the live run after Tower A moved");
        }
        finally
        {
            // Disabling live mode before moving the tower back keeps the move back from starting
            // another run.
            Assert.False((await host.Request("disableliveurbantemperature"))!["isLiveMode"]!.GetValue<bool>());
            Move(Id("Tower A"), new Vector3d(-300, 0, 0));
        }

        // After downloadepw the run takes the file's air temperature, humidity and wind at the same month, day and hour;
        // its weather gives the file's global horizontal irradiance (beam on the horizontal plus diffuse), not DNI + DHI.
        var path = (await host.Request("downloadepw", new { autoSelect = false, latitude = 51.5074, longitude = -0.1278 }))!["filePath"]!.ToString();
        // The test reads the same file itself to get the reference weather.
        var epw = new EPWReader().LoadFile(path);
        foreach (var month in new[] { 7, 1 })
        {
            // Takes the reader's row at hour 13 on the 15th of each month, one warm month and one
            // cold.
            var w = epw.HourlyData.First(h => h.Timestamp.Month == month && h.Timestamp.Day == 15 && h.Timestamp.Hour == 13);
            var r = await host.Request("runurbantemperature", UrbanRun(1, $"2026-{month:00}-15T13:00:00Z"));
            // UTCI is recomputed from the file's air temperature, wind and humidity and the run's
            // own Tmrt; agreement to three digits shows the run used those weather values.
            var utci = new ThermalComfortService().ComputeUTCI(w.DryBulbTemp_C, r!["sensorTmrt_C"]![0]!.GetValue<double>(), w.WindSpeed, w.RelativeHumidity).UTCI;
            Assert.Equal(utci, r["sensorUTCI_C"]![0]!.GetValue<double>(), 3);
            // Raw CSV row: fields 1, 2 and 3 are month, day and hour, and field 13 is global
            // horizontal irradiance; hour 14 is used because EPW hours count 1 to 24, each ending
            // its hour, and rows shorter than 14 fields are skipped.
            var ghi = double.Parse(File.ReadLines(path).Select(l => l.Split(',')).First(c => c.Length > 13 && c[1] == $"{month}" && c[2] == "15" && c[3] == "14")[13], System.Globalization.CultureInfo.InvariantCulture);
            // The service's irradiance for that hour must be within 15 of the file value.
            Assert.InRange(MeteorologyService.Instance.GetConditions(new DateTime(2026, month, 15, 13, 0, 0)).GlobalHorizontalIrradiance, ghi - 15, ghi + 15);
        }
    }

    [Fact]
    public void J44_ViewStudySelfTest()
    {
        // Runs the named host script and checks only its summary line for 14 passes and no
        // failures.
        var output = host.RunScript("MironoTestViewStudy");
        Assert.Contains("Total: 14  Passed: 14  Failed: 0", output);
    }
}
