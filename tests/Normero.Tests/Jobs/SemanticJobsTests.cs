/*
 * Exercises the page's semantic commands against the shared host scene, sending each request
 * through the fixture and reading the replies as JSON nodes. Small helpers look up object ids by
 * name, test the success flag, and poll the host's output for page events written after a recorded
 * length. Tests that write object user strings run inside KeepingUserStrings, which snapshots
 * every object's strings on the UI thread and writes them back afterwards. The other tests undo
 * the selection, the selection cap, the location and the download folder in finally blocks.
 * Membership in the "Host" collection keeps these tests from running in parallel with the others
 * that use the same document.
 */
using System.Text.Json.Nodes;
using Normero.Features.Semantic.Interop;
using Normero.Tests.Support;
using Rhino.Runtime;
using Xunit;

namespace Normero.Tests.Jobs;

/// <summary>
/// J8-J17 through the page's requests on the shipped scene. Each test puts the objects' user
/// strings, the selection and the settings it changes back as it found them.
/// </summary>
[Collection("Host")]
public class SemanticJobsTests(HostFixture host)
{
    /// <summary>
    /// First throws when no object has that name, so a renamed scene object fails the test at the
    /// lookup instead of sending a bad id.
    /// </summary>
    private string Id(string name) => host.Doc.Objects.First(o => o.Name == name).Id.ToString();

    /// <summary>
    /// A null payload sends the command without one.
    /// </summary>
    private Task<JsonNode?> R(string command, object? payload = null) => host.Request(command, payload);

    /// <summary>
    /// Only a literal true passes; a missing reply, a missing field or false all count as failure.
    /// </summary>
    private static bool Ok(JsonNode? r) => r?["success"]?.GetValue<bool>() == true;

    /// <summary>
    /// Throws on a missing node, so an absent field shows up as an error rather than as a zero.
    /// </summary>
    private static double D(JsonNode? n) => n!.GetValue<double>();

    /// <summary>Waits until the UI thread has run what handlers posted to it.</summary>
    private static void Flush() => HostStandIn.Invoke(() => { });

    /// <summary>The payload of the newest page event of that name posted after mark that matches.</summary>
    private async Task<JsonNode> Event(int mark, string command, Func<JsonNode, bool> match)
    {
        // Polls up to 200 times with 50 ms between tries, about ten seconds, before giving up.
        for (var i = 0; i < 200; i++)
        {
            // Only output appended after mark is scanned, so an event from an earlier step cannot
            // satisfy the match; lines that start with '{' and name the command are parsed, and
            // the last payload that matches wins.
            var found = host.Output[mark..].Split('\n').Select(l => l.Trim())
                .Where(l => l.StartsWith('{') && l.Contains($"\"command\":\"{command}\""))
                .Select(l => JsonNode.Parse(l)!["payload"]!).LastOrDefault(match);
            if (found != null) return found;
            await Task.Delay(50);
        }
        // Reached only when no matching event turned up within the polling window.
        throw new Xunit.Sdk.XunitException($"no {command} event matched");
    }

    /// <summary>Runs the body, then gives every object back the user strings it had before.</summary>
    private async Task KeepingUserStrings(Func<Task> body)
    {
        // Takes a snapshot of every object's user strings keyed by object id, read on the UI
        // thread.
        var before = HostStandIn.Invoke(() => host.Doc.Objects.ToDictionary(o => o.Id, o =>
        {
            var us = o.Attributes.GetUserStrings();
            // Copies the keys and values into a new dictionary, so later edits to the attributes
            // leave the snapshot as it was.
            return us.AllKeys.ToDictionary(k => k!, k => us[k]);
        }));
        try { await body(); }
        finally
        {
            // Lets handlers the body queued finish first, so a late handler cannot overwrite the
            // values about to be restored.
            Flush();
            HostStandIn.Invoke(() =>
            {
                foreach (var (id, strings) in before)
                {
                    var obj = host.Doc.Objects.FindId(id);
                    // Works on a duplicate and commits it through ModifyAttributes, so the change
                    // goes through the document.
                    var attrs = obj.Attributes.Duplicate();
                    // Keys added during the body are absent from the snapshot, so
                    // GetValueOrDefault passes null for them, which removes them from the
                    // attributes.
                    foreach (var k in attrs.GetUserStrings().AllKeys) attrs.SetUserString(k!, strings.GetValueOrDefault(k!));
                    // Then writes back every value from the snapshot, restoring keys the body
                    // changed or removed.
                    foreach (var (k, v) in strings) attrs.SetUserString(k, v);
                    host.Doc.Objects.ModifyAttributes(id, attrs, true);
                }
                // Leaves the next test with an empty selection.
                host.Doc.Objects.UnselectAll();
            });
        }
    }

    /// <summary>
    /// Floor and roof are 25x20 + 60x20 = 500 + 1200 = 1700 m² each; facade is 90 x 42 + 160 x 18 =
    /// 3780 + 2880 = 6660 m².
    /// </summary>
    [Fact]
    public async Task J8_FloorAreaOverlay()
    {
        await host.SignIn();
        // The selection goes through the page, and Flush lets its handlers run before the area
        // request.
        await R("setrhinoselection", new { objectIds = new[] { Id("Tower A"), Id("Block B") } });
        Flush();
        try
        {
            // Floor, roof and facade come from the extrusions' faces: footprints 25x20 and 60x20,
            // perimeters 90 and 160 at heights 42 and 18.
            var mark = host.Output.Length;
            Assert.True(Ok(await R("requestareaupdate")));
            // Waits for the event that counts both objects, skipping any earlier update for a
            // partial selection.
            var area = await Event(mark, "selection:area:updated", p => p["objectCount"]?.GetValue<int>() == 2);
            Assert.Equal(1700, D(area["floorArea"]));
            Assert.Equal(1700, D(area["roofArea"]));
            Assert.Equal(90 * 42 + 160 * 18, D(area["facadeArea"]));

            // Over the selection cap the update carries the error instead of areas.
            Assert.Equal(1, (await R("setareaselectioncap", new { maxSelectionSize = 1 }))!["appliedCap"]!.GetValue<int>());
            // A fresh mark keeps the earlier successful update from matching the capped one.
            mark = host.Output.Length;
            await R("requestareaupdate");
            var capped = await Event(mark, "selection:area:updated", p => p["errorMessage"] != null);
            Assert.Contains("Limit: 1", capped["errorMessage"]!.ToString());
            // So does a selection made in Rhino over the cap.
            mark = host.Output.Length;
            // Clears the selection first, so selecting the same two objects again is a real change
            // that the capped selection path reacts to.
            HostStandIn.Invoke(() => host.Doc.Objects.UnselectAll());
            await R("setrhinoselection", new { objectIds = new[] { Id("Tower A"), Id("Block B") } });
            await Event(mark, "selection:area:updated", p => p["errorMessage"]?.ToString().EndsWith("Area calculation skipped.") == true);
        }
        finally
        {
            // Puts the cap back to 3000 even when an assertion above failed.
            await R("setareaselectioncap", new { maxSelectionSize = 3000 });
            HostStandIn.Invoke(() => host.Doc.Objects.UnselectAll());
        }

        // A slab 3 m over a fifth of Block B's roof turns that fifth into floor, not the whole roof.
        var blockB = Guid.Parse(Id("Block B"));
        // Writes Block B's own attributes back unchanged, so the document reports a modification
        // of Block B without altering its data.
        void Touch() => HostStandIn.Invoke(() => host.Doc.Objects.ModifyAttributes(blockB, host.Doc.Objects.FindId(blockB).Attributes.Duplicate(), true));
        // The slab spans 80–92 by 25–45, 12 x 20 = 240 m², a fifth of Block B's 1200 m² roof, and
        // starts at z 21, 3 m above the 18 m roof.
        var slab = HostStandIn.Invoke(() => host.Doc.Objects.Add(Rhino.Geometry.Extrusion.Create(new Rhino.Geometry.PolylineCurve(new[]
            { new Rhino.Geometry.Point3d(80, 25, 21), new(92, 25, 21), new(92, 45, 21), new(80, 45, 21), new(80, 25, 21) }), 3, true), null));
        Touch();
        // The renderer starts clean, so its rays see the slab and not a scene an earlier study left.
        OptiXLifecycleManager.Instance.Shutdown();
        try
        {
            var mark = host.Output.Length;
            await R("setrhinoselection", new { objectIds = new[] { blockB.ToString() } });
            await R("requestareaupdate");
            var covered = await Event(mark, "selection:area:updated", p => p["objectCount"]?.GetValue<int>() == 1);
            // Floor is the 1200 m² footprint plus the 240 m² under the slab, 1440; roof keeps 1200
            // − 240 = 960.
            Assert.Equal((1200 + 240.0, 960.0), (D(covered["floorArea"]), D(covered["roofArea"])));
        }
        finally
        {
            // Removes the slab and clears the selection before Touch, so Block B is reported again
            // without it.
            HostStandIn.Invoke(() => { host.Doc.Objects.Delete(slab, true); host.Doc.Objects.UnselectAll(); });
            Touch();
        }

        // The overlay switch and the highlight colours are kept in the document's strings.
        var was = (await R("getareaoverlaystatus"))!["isEnabled"]!.GetValue<bool>();
        Assert.Equal(!was, (await R("toggleareaoverlay"))!["isEnabled"]!.GetValue<bool>());
        // The switch is stored in the document strings as lowercase "true" or "false".
        Assert.Equal((!was).ToString().ToLowerInvariant(), host.Doc.Strings.GetValue("Normero", "areaoverlay_enabled"));
        Assert.Equal(was, (await R("toggleareaoverlay"))!["isEnabled"]!.GetValue<bool>());
        var colour = (await R("getconduitappearance"))!["floorColorHex"]!.ToString();
        await R("setconduitappearance", new { floorColorHex = "#37112233" });
        Assert.Equal("#37112233", host.Doc.Strings.GetValue("Normero", "conduit_floor_color"));
        Assert.Equal("#37112233", (await R("getconduitappearance"))!["floorColorHex"]!.ToString());
        // Restores the floor colour read before the change.
        await R("setconduitappearance", new { floorColorHex = colour });
    }

    /// <summary>
    /// The location read at the start is written back in the finally block, without syncing it to
    /// the document.
    /// </summary>
    [Fact]
    public async Task J9_SiteLocation()
    {
        await host.SignIn();
        var before = await R("getlocation");
        try
        {
            await R("setlocation", new { latitude = 48.8566, longitude = 2.3522, placeName = "Paris", timezone = 1 });
            Flush();
            // Latitude lands in the document strings with six decimals.
            Assert.Equal("48.856600", host.Doc.Strings.GetValue("Rhino.Location.Latitude"));
            // Read back from the document; the time zone follows from the longitude.
            var synced = await R("synclocationfromrhino");
            Assert.Equal("Paris", synced!["placeName"]!.ToString());
            Assert.Equal(2.3522, D(synced["longitude"]), 4);
            // The reply's time zone is not the 1 that was sent: it is taken from the longitude.
            Assert.Equal(0.2, D(synced["timezone"]));
            // A document saved where the decimal separator is a comma.
            host.Doc.Strings.SetString("Rhino.Location.Latitude", "48,856600");
            Assert.Equal(48.8566, D((await R("synclocationfromrhino"))!["latitude"]), 4);
            // A document without a location: the default, also for later readers.
            foreach (var k in new[] { "Latitude", "Longitude" }) host.Doc.Strings.Delete("Rhino.Location." + k);
            await R("synclocationfromrhino");
            // Reading the location after the sync shows the default was stored, not just returned
            // once.
            Assert.Equal("Copenhagen, Denmark", (await R("getlocation"))!["placeName"]!.ToString());
            // (0, 0) counts as never set: the default comes back.
            await R("setlocation", new { latitude = 0, longitude = 0, syncToRhino = false });
            Assert.Equal("Copenhagen, Denmark", (await R("getlocation"))!["placeName"]!.ToString());
        }
        finally
        {
            await R("setlocation", new { latitude = D(before!["latitude"]), longitude = D(before["longitude"]),
                placeName = before["placeName"]!.ToString(), timezone = D(before["timezone"]), syncToRhino = false });
            // Removes the document location strings the test itself wrote through setlocation and
            // the direct write.
            foreach (var k in new[] { "Latitude", "Longitude", "PlaceName" }) host.Doc.Strings.Delete("Rhino.Location." + k);
        }
    }

    [Fact]
    public async Task J10_DownloadFolderAndSavedImages()
    {
        await host.SignIn();
        // A fresh temporary folder so files from other runs cannot affect the checks.
        var folder = Directory.CreateTempSubdirectory("normero-downloads").FullName;
        // The headless folder dialog answers with the temporary folder.
        Eto.Headless.HeadlessPlatform.SelectFolder = (_, _) => folder;
        try
        {
            Assert.Equal(folder, (await R("choosedownloadfolder"))!["path"]!.ToString());
            Assert.Equal(folder, (await R("getdownloadfolder"))!["path"]!.ToString());
            var file = Path.Combine(folder, "views", "a.png");
            // The views subfolder does not exist yet; reading the bytes back shows the command
            // created it.
            Assert.True(Ok(await R("saveimagefile", new { path = file, base64Data = Convert.ToBase64String([1, 2, 3]) })));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file));
            // This path shares the folder's text as a prefix but names a sibling folder, and is
            // refused.
            var outside = await R("saveimagefile", new { path = folder + "-other/a.png", base64Data = "AQID" });
            Assert.Equal("Path must be inside the download folder.", outside!["error"]!.ToString());
            // A cancelled dialog keeps the folder.
            Eto.Headless.HeadlessPlatform.SelectFolder = null;
            // A null dialog answer comes back as a null path, while the default path still reports
            // the chosen folder.
            Assert.Null((await R("choosedownloadfolder"))!["path"]);
            Assert.Equal(folder, (await R("getdefaultdownloadpath"))!["path"]!.ToString());
        }
        finally
        {
            Eto.Headless.HeadlessPlatform.SelectFolder = null;
            // Clears the stored folder and deletes the temporary files even if an assertion
            // failed.
            host.Doc.Strings.Delete("Normero.DownloadFolder");
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task J11_SceneObjectsAndSelection()
    {
        await host.SignIn();
        var objects = (await R("getallsceneobjects"))!["objects"]!.AsArray();
        var tower = objects.Single(o => o!["name"]!.ToString() == "Tower A")!;
        Assert.Equal("Buildings", tower["layerName"]!.ToString());
        // Attribute values come back as strings under attributes.
        Assert.Equal("42", tower["attributes"]!["height"]!.ToString());

        // A range of 15 to 50 on height takes Tower A at 42 and Block B at 18 and leaves out the
        // 12 m Block C.
        var ranged = await R("getobjectsbyattribute", new { filters = new[] { new { attributeKey = "mirono:height", matchType = "range", minValue = 15, maxValue = 50 } } });
        // Both sides are ordered, so the order of the reply's ids is not checked.
        Assert.Equal(new[] { Id("Tower A"), Id("Block B") }.Order(), ranged!["objectIds"]!.AsArray().Select(i => i!.ToString()).Order());
        Assert.Equal("No valid filters provided", (await R("getobjectsbyattribute", new { filters = Array.Empty<object>() }))!["error"]!.ToString());

        try
        {
            // The unparseable id is dropped and only Block C ends up selected.
            await R("setrhinoselection", new { objectIds = new[] { Id("Block C"), "not-an-id" } });
            Flush();
            Assert.Equal(new[] { Id("Block C") }, (await R("getselection"))!["objectIds"]!.AsArray().Select(i => i!.ToString()));
            // The viewport pick takes the selected objects and answers later.
            var mark = host.Output.Length;
            // The reply only acknowledges; the ids arrive later in a selectobjects:late event.
            Assert.True((await R("selectobjects", new { context = "scene" }))!["isAck"]!.GetValue<bool>());
            var late = await Event(mark, "selectobjects:late", _ => true);
            Assert.Equal("scene", late["context"]!.ToString());
            Assert.Equal(Id("Block C"), late["objectIds"]![0]!.ToString());
        }
        finally { HostStandIn.Invoke(() => host.Doc.Objects.UnselectAll()); }
    }

    [Fact]
    public async Task J12_GeometryGroups() => await KeepingUserStrings(async () =>
    {
        await host.SignIn();
        // The site outline is a curve, which the page never reads, so its tag must outlive every set.
        var site = host.Doc.Objects.FindId(Guid.Parse(Id("Site")));
        HostStandIn.Invoke(() => site.Attributes.SetUserString("mirono:group", "Outline"));
        // Block B is put in both groups, and the second group names a new Guid that matches no
        // object.
        var set = await R("setgeometrygroups", new
        {
            groups = new[]
            {
                new { name = "North", objectIds = new[] { Id("Tower A"), Id("Block B") } },
                new { name = "South", objectIds = new[] { Id("Block B"), Guid.NewGuid().ToString() } },
            }
        });
        // The missing object produces a warning instead of failing the whole set.
        Assert.Contains("1 object(s) no longer exist", set!["warnings"]![0]!.ToString());
        // An object in two groups keeps both names, comma-joined in the order given.
        Assert.Equal("North,South", host.Doc.Objects.FindId(Guid.Parse(Id("Block B"))).Attributes.GetUserString("mirono:group"));
        var groups = (await R("getgeometrygroups"))!["groups"]!.AsArray();
        Assert.Equal(["North", "South"], groups.Select(g => g!["name"]!.ToString()));
        // North holds Tower A and Block B.
        Assert.Equal(2, groups[0]!["objectIds"]!.AsArray().Count);
        // An empty set clears every group.
        await R("setgeometrygroups", new { groups = Array.Empty<object>() });
        Assert.Empty((await R("getgeometrygroups"))!["groups"]!.AsArray());
        // Clearing every group leaves the tag on the curve, which the set never read.
        Assert.Equal("Outline", site.Attributes.GetUserString("mirono:group"));
    });

    [Fact]
    public async Task J13_SemanticKeysAndSchema() => await KeepingUserStrings(async () =>
    {
        await host.SignIn();
        var c = Id("Block C");
        // A plain key write for Block C, kept through the core key initialisation below.
        Assert.True(Ok(await R("setkeys", new { objectIds = new[] { c }, keyValues = new Dictionary<string, string> { ["mirono:material"] = "brick" } })));
        // A negative cluster id is refused, and the error lists the offending pair.
        var bad = await R("setkeys", new { objectIds = new[] { c }, keyValues = new Dictionary<string, string> { ["mirono:clusterId"] = "-5" } });
        Assert.Equal("Invalid key-value pairs: mirono:clusterId=-5", bad!["error"]!.ToString());

        // Core keys: defaults added, geometric ones computed from the 40x30x12 block.
        Assert.Equal(1, (await R("initializecorekeys", new { objectIds = new[] { c } }))!["initializedObjects"]!.GetValue<int>());
        var keys = (await R("getallkeys", new { objectIds = new[] { c } }))!["semanticData"]!;
        Assert.Equal("brick", keys["mirono:material"]!.ToString());
        // Area is both 40x30 ends, 2 x 1200, plus the walls, perimeter 140 x height 12 = 1680, for
        // 4080; it is stored as text and parsed with the invariant culture.
        Assert.Equal(2 * 1200 + 140 * 12, double.Parse(keys["mirono:area"]!.ToString(), System.Globalization.CultureInfo.InvariantCulture));
        Assert.Equal("building", keys["mirono:type"]!.ToString());
        Assert.Equal("1.0", keys["mirono:version"]!.ToString());
        Assert.Equal("No object IDs provided", (await R("getallkeys"))!["error"]!.ToString());

        // The older semantickeys command routes by its operation field.
        var legacy = await R("semantickeys", new { operation = "deletekeys", objectIds = new[] { c }, keysToRemove = new[] { "mirono:material" } });
        Assert.True(Ok(legacy));
        Assert.Null(host.Doc.Objects.FindId(Guid.Parse(c)).Attributes.GetUserString("mirono:material"));

        var stats = (await R("getstatistics"))!["statistics"]!;
        // Block C and the two other buildings count under building.
        Assert.Equal(3, stats["objectsByType"]!["building"]!.GetValue<int>());
        var schema = (await R("getschema"))!["schema"]!;
        Assert.Contains("mirono:area", schema["computedKeys"]!.AsArray().Select(k => k!.ToString()));
        // Area is reported as computed, so it is not among the keys the panel may edit.
        Assert.DoesNotContain("mirono:area", schema["editableKeys"]!.AsArray().Select(k => k!.ToString()));

        // The panel's edits go to the selection.
        HostStandIn.Invoke(() => host.Doc.Objects.Select(Guid.Parse(c), true, true));
        Assert.True(Ok(await R("savesemanticdata", new { semanticData = new Dictionary<string, string> { ["mirono:notes"] = "corner" } })));
        Flush();
        Assert.Equal("corner", host.Doc.Objects.FindId(Guid.Parse(c)).Attributes.GetUserString("mirono:notes"));
    });

    [Fact]
    public async Task J14_SemanticPresets() => await KeepingUserStrings(async () =>
    {
        await host.SignIn();
        var road = Id("Main Road");
        // Builds the payload for Main Road under urban/2d with the given parameters.
        object Preset(object parameters) => new { objectIds = new[] { road }, category = "urban", subCategory = "2d", presetId = "roads", parameters };
        Assert.Contains("\"roads\"", (await R("getpresetregistry"))!["registryJson"]!.ToString());
        Assert.True(Ok(await R("applypreset", Preset(new { road_width = 12 }))));
        // Updates the width to 16 after it was first applied as 12.
        Assert.True(Ok(await R("updatepresetparams", Preset(new { road_width = 16 }))));
        // The preset data arrives as a JSON string inside the reply and is parsed a second time.
        var data = JsonNode.Parse((await R("getpresetdata", new { objectId = road, category = "urban", subCategory = "2d" }))!["presetDataJson"]!.ToString())!;
        Assert.Equal("roads", data["preset_id"]!.ToString());
        Assert.Equal(16, D(data["params"]!["road_width"]));

        var selected = await R("selectobjectsbypreset", new { category = "urban", subCategory = "2d", presetId = "roads" });
        Assert.Equal(new[] { road }, selected!["objectIds"]!.AsArray().Select(i => i!.ToString()));
        // Main Road is 200 m long.
        Assert.Equal(200, D((await R("getcurvelength", new { objectIds = new[] { road } }))!["results"]![0]!["length"]));
        // Plot 1's outline has four segments.
        Assert.Equal(4, (await R("getplotedgecount", new { objectIds = new[] { Id("Plot 1") } }))!["results"]![0]!["segmentCount"]!.GetValue<int>());

        var unknown = await R("applypreset", new { objectIds = new[] { road }, category = "urban", subCategory = "2d", presetId = "castle" });
        Assert.StartsWith("Unknown preset 'castle'", unknown!["error"]!.ToString());
        Assert.True(Ok(await R("removepreset", new { objectIds = new[] { road }, category = "urban", subCategory = "2d" })));
        // Removing the preset deletes the user string that held it.
        Assert.Null(host.Doc.Objects.FindId(Guid.Parse(road)).Attributes.GetUserString("normero:urban:2d"));
        // With the string gone, selecting by the preset finds nothing.
        Assert.Equal(0, (await R("selectobjectsbypreset", new { category = "urban", subCategory = "2d", presetId = "roads" }))!["selectedCount"]!.GetValue<int>());

        // The panel's own preset library.
        Assert.True(Ok(await R("savesemanticpresets", new { presetsJson = "{\"mine\":[\"roads\"]}" })));
        Assert.Equal("{\"mine\":[\"roads\"]}", (await R("getsemanticpresets"))!["presetsJson"]!.ToString());
        // Resets the library to an empty object after the check.
        await R("savesemanticpresets", new { presetsJson = "{}" });
    });

    [Fact]
    public async Task J15_ClusterAreasAndRoadMetrics() => await KeepingUserStrings(async () =>
    {
        await host.SignIn();
        // Tags both plots, then the road with a width of 16, before the cluster is computed.
        Assert.True(Ok(await R("applypreset", new { objectIds = new[] { Id("Plot 1"), Id("Plot 2") }, category = "urban", subCategory = "2d", presetId = "plots" })));
        Assert.True(Ok(await R("applypreset", new { objectIds = new[] { Id("Main Road") }, category = "urban", subCategory = "2d", presetId = "roads", parameters = new { road_width = 16 } })));
        Flush();

        // The site boundary holds both plots: 80x55 and 130x40.
        var cluster = (await R("computecluster", new { objectIds = new[] { Id("Site") } }))!["clusters"]![0]!;
        // Land area is 80 x 55 + 130 x 40 = 4400 + 5200 = 9600 m².
        Assert.Equal(9600, D(cluster["totalLandArea"]));
        Assert.Equal(2, cluster["totalPlots"]!.GetValue<int>());
        // Pavilion D (a closed polysurface, three 10x10 floors) in Plot 1 counts once.
        Assert.Equal(300, D(cluster["totalGfa"]));
        // Its footprint covers 100 of Plot 1's 4400 m², given as a fraction.
        Assert.Equal(100 / 4400.0, D(cluster["avgCoverage"]), 0.001);
        // getclusterdata returns the result of the last computation, here the single cluster for
        // the Site object.
        var stored = (await R("getclusterdata"))!["clusters"]!.AsArray().Single()!;
        Assert.Equal(Id("Site"), stored["objectId"]!.ToString());
        Assert.Equal(9600, D(stored["totalLandArea"]));
        Assert.Equal("No object IDs provided", (await R("computecluster", new { objectIds = Array.Empty<string>() }))!["error"]!.ToString());

        // Plot 1 and Pavilion D drawn 5 m up: the pavilion still counts once, through the plot.
        void Lift(double dz) => HostStandIn.Invoke(() => { foreach (var n in new[] { "Plot 1", "Pavilion D" }) host.Doc.Objects.Transform(Guid.Parse(Id(n)), Rhino.Geometry.Transform.Translation(0, 0, dz), true); });
        Lift(5);
        try
        {
            // Reapplies the plot preset after the move, and Flush lets the write finish before the
            // cluster is computed.
            Assert.True(Ok(await R("applypreset", new { objectIds = new[] { Id("Plot 1") }, category = "urban", subCategory = "2d", presetId = "plots" })));
            Flush();
            var lifted = (await R("computecluster", new { objectIds = new[] { Id("Site") } }))!["clusters"]![0]!;
            Assert.Equal(300, D(lifted["totalGfa"]));
            Assert.Equal(100 / 4400.0, D(lifted["avgCoverage"]), 0.001);
        }
        finally { Lift(-5); }

        var roads = await R("getroadmetrics");
        var road = roads!["roads"]![0]!;
        Assert.Equal(200, D(road["length"]));
        // Area is length times width: 200 x 16 = 3200 m².
        Assert.Equal(3200, D(road["area"]));
        Assert.Equal("arterial", road["roadClass"]!.ToString());
        Assert.Equal(1, roads["summary"]!["totalRoads"]!.GetValue<int>());

        // With Smart Plots on, Plot 1 stays a standalone plot and Plot 2 becomes a superplot that the
        // Side Road cuts into 2660 and 2260 m²: three plots, each counted once, before and after
        // generateblocks. Plot 1's coverage is its own measured 100/4400.
        Assert.True(Ok(await R("applypreset", new { objectIds = new[] { Id("Plot 2") }, category = "urban", subCategory = "2d", presetId = "superplots" })));
        // Side Road is tagged as a road too, so the division has a road that can cut Plot 2.
        Assert.True(Ok(await R("applypreset", new { objectIds = new[] { Id("Side Road") }, category = "urban", subCategory = "2d", presetId = "roads" })));
        Assert.True(Ok(await R("system_update", new { systemId = "plot_division", enabled = true })));
        try
        {
            // Polls up to 240 times at 250 ms, about a minute, until the first system has
            // generated three plots; there is no assertion here, the counts below fail if it never
            // does.
            for (var i = 0; i < 240 && (await R("system_list"))!["systems"]![0]!["generatedCount"]!.GetValue<int>() != 3; i++) await Task.Delay(250);
            async Task<JsonNode> Site() => (await R("computecluster", new { objectIds = new[] { Id("Site") } }))!["clusters"]![0]!;
            var before = await Site();
            // 4400 + 2660 + 2260 = 9320, 280 m² less than 9600 because that part of Plot 2 lies
            // under Side Road.
            Assert.Equal((3, 9320.0), (before["totalPlots"]!.GetValue<int>(), D(before["totalLandArea"])));
            Assert.Equal(100 / 4400.0, D(before["avgCoverage"]), 0.001);
            // A fixed seed keeps the block layout the same from run to run.
            Assert.True(Ok(await R("generateblocks", new { seed = 7 })));
            // Picks the two sub-plots by their site areas and reads their coverage.
            var gsi = (await R("getplotmetrics"))!["plots"]!.AsArray().Select(p => p!["metrics"]!)
                .Where(m => D(m["site_area"]) is 2660 or 2260).Select(m => D(m["gsi"])).ToList();
            var after = await Site();
            Assert.Equal((3, 9320.0), (after["totalPlots"]!.GetValue<int>(), D(after["totalLandArea"])));
            // The average takes three coverages: the two sub-plots' gsi and Plot 1's 100/4400.
            Assert.Equal((gsi.Sum() + 100 / 4400.0) / 3, D(after["avgCoverage"]), 0.001);
        }
        finally
        {
            // Turns plot division off and clears its preview even when an assertion failed.
            await R("system_update", new { systemId = "plot_division", enabled = false });
            await R("clearplotpreview");
        }
    });

    [Fact]
    public async Task J16_Clustering() => await KeepingUserStrings(async () =>
    {
        await host.SignIn();
        // Site, ground and the two roads have centroids within 12 m of each other; the
        // buildings and plots lie farther out.
        var run = await R("runclustering", new { config = new { algorithm = "dbscan", dbscanEpsilon = 12.0, dbscanMinPoints = 2, useHeightSeparation = false } });
        // The reply's JSON is shown as the failure message when the run does not succeed.
        Assert.True(Ok(run), run?.ToJsonString());
        Assert.Equal(1, run!["clusterCount"]!.GetValue<int>());
        // Reads the cluster id the run wrote into an object's user strings.
        string Cluster(string name) => host.Doc.Objects.FindId(Guid.Parse(Id(name))).Attributes.GetUserString("mirono:clusterId");
        Assert.All(new[] { "Site", "Ground", "Main Road", "Side Road" }, n => Assert.Equal("0", Cluster(n)));
        // -1 marks objects left out of every cluster.
        Assert.All(new[] { "Tower A", "Block B", "Block C", "Plot 1", "Plot 2" }, n => Assert.Equal("-1", Cluster(n)));
        // Every object's stored cluster id must match the reply's assignments, as ordered pairs of
        // id and cluster; an object missing from either side fails.
        Assert.Equal(host.Doc.Objects.Select(o => (o.Id.ToString(), o.Attributes.GetUserString("mirono:clusterId"))).Order(),
            run["clusterAssignments"]!.AsObject().Select(a => (a.Key, a.Value!["clusterId"]!.ToString())).Order());

        // The run stored its own configuration, so dbscan is reported afterwards.
        Assert.Equal("dbscan", (await R("getclusteringconfig"))!["config"]!["algorithm"]!.ToString());
        Assert.True(Ok(await R("setclusteringconfig", new { config = new { algorithm = "ruleBasedEngine", ruleBasedSearchRadius = 20.0 } })));
        var config = (await R("getclusteringconfig"))!["config"]!;
        Assert.Equal("ruleBasedEngine", config["algorithm"]!.ToString());
        Assert.Equal(20, D(config["ruleBasedSearchRadius"]));
        // A null configuration is refused.
        Assert.False(Ok(await R("setclusteringconfig", new { config = (object?)null })));
        // A run that finds nothing to cluster runs no scene analysis either.
        Assert.False((await R("runclustering", new { objectIds = new[] { Guid.NewGuid() } }))!["optiXAnalysisRan"]!.GetValue<bool>());
        await R("setclusteringconfig", new { config = new { } });

        // Probing for the renderer while it runs leaves it running.
        Assert.True(OptiXLifecycleManager.Instance.Initialize());
        Assert.True(OptiXNative.IsOptiXAvailable());
        // A ray cast made after the probe does not report NotInitialized, so the probe left the
        // context up.
        Assert.NotEqual((int)RenderResult.NotInitialized, OptiXWrapper.ContextRayCast([new()], [new() { z = 1 }], 1, 10, null!));
    });

    [Fact]
    public async Task J17_ClusterGraphFollowsClustering() => await KeepingUserStrings(async () =>
    {
        await host.SignIn();
        // Sends a clustergraph request with only an operation name.
        async Task<JsonNode> Graph(string operation) => (await R("clustergraph", new { operation }))!;
        async Task<bool> Stale() => (await Graph("checkstaleness"))["isStale"]!.GetValue<bool>();
        // Removes the type key from the named object through the semantickeys command.
        Task Untype(string name) => R("semantickeys", new { operation = "deletekeys", objectIds = new[] { Id(name) }, keysToRemove = new[] { "mirono:type" } });
        // Pavilion D and the untyped road are clustered with the rest, but are not typed.
        await Untype("Main Road");
        Assert.True(Ok(await R("runclustering", new { config = new { algorithm = "dbscan", dbscanEpsilon = 12.0, dbscanMinPoints = 2 } })));
        Assert.False(await Stale());
        var stats = (await Graph("getclusterstats"))["clusterStats"]!;
        // Some objects fall outside every cluster at these settings.
        Assert.True(stats["noiseCount"]!.GetValue<int>() > 0);
        // The statistics cover every object in the document.
        Assert.Equal(host.Doc.Objects.Count(), stats["totalObjects"]!.GetValue<int>());

        // Untyping another object makes the graph stale until it is computed again.
        await Untype("Side Road");
        // Removing the type from Side Road marks the graph stale.
        Assert.True(await Stale());
        Assert.True(Ok(await Graph("ensurecomputed")));
        Assert.False(await Stale());
    });
}
