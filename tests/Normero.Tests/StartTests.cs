/*
 * Tests that drive the plug-in in two ways: through the shared "Host" collection fixture, whose
 * open document and page requests every test reuses, and through a separate `dotnet RhinoHost.dll`
 * process that Start launches with its own data folder. Process tests write page requests built by
 * Page and script lines to that process's input. They then check its captured output, the
 * session.json that Session reads, the spans in the session log, or the audit rows in the storage
 * table. Shared-host tests pick objects with Select and deselect them in a finally block, so the
 * fixture's selection is left as it was even when an assertion fails.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Azure.Data.Tables;
using Normero.Commands;
using Normero.Features.Semantic.Visualization;
using Normero.Tests.Support;
using Rhino.DocObjects;
using Rhino.Runtime;
using Xunit;

namespace Normero.Tests;

/// <summary>
/// Every test in this collection gets the same HostFixture instance, and xUnit runs the
/// collection's tests one at a time rather than in parallel.
/// </summary>
[Collection("Host")]
public class StartTests(HostFixture host)
{
    [Fact]
    public void J1_PlugInLoadsAndUnloads()
    {
        // A fresh folder per test keeps its session files apart, because Session and the log
        // lookups use Single and throw if they find more than one match.
        var data = Directory.CreateTempSubdirectory("normero-j1").FullName;
        var output = Start(data, [Page("getVersion")]);
        // (?s) lets the dots match newlines, so load, the getVersion answer and unload must appear
        // in that order anywhere in the output.
        Assert.Matches("(?s)Normero loaded.*\"requestId\":\"getVersion\".*NormeRo plugin unloaded", output);
        Assert.DoesNotContain("Error during plugin shutdown", output);
        // The exit code is read from the session.json the run wrote under this test's data folder.
        Assert.Equal(0, Session(data)["exitCode"]!.GetValue<int>());
        Directory.Delete(data, true);
    }

    [Fact]
    public async Task J6_AShortSessionsAuditRowsAreWrittenWhenItEnds()
    {
        var data = Directory.CreateTempSubdirectory("normero-j6").FullName;
        var token = (await HostFixture.Token())["id_token"]!.ToString();
        // Each "-" waits for the answers before it, so the token is validated before consent is
        // updated and consent is set before getDocStatus.
        Start(data, [Page("validateToken", new { token }), "-", Page("updateConsent", new { telemetry = true }), "-", Page("getDocStatus")]);
        var session = Session(data)["sessionId"]!.ToString();
        // The session id from session.json narrows the audit table to this run's rows;
        // CreateQueryFilter formats the interpolated value into the filter.
        var rows = (await HostFixture.Table("CommandAuditLog")).QueryAsync<TableEntity>(TableClient.CreateQueryFilter($"SessionId eq {session}"));
        var commands = new List<string>();
        await foreach (var row in rows) commands.Add(row.GetString("Command"));
        // Order sorts the commands alphabetically, so the order the table returns rows in does not
        // matter; no validateToken row is expected.
        Assert.Equal(["getDocStatus", "updateConsent"], commands.Order());
        Directory.Delete(data, true);
    }

    [Fact]
    public async Task J10_TheStartAnswersFolderDialogsWithItsSetting()
    {
        var data = Directory.CreateTempSubdirectory("normero-j10").FullName;
        var token = (await HostFixture.Token())["id_token"]!.ToString();
        // RHINOHOST_FOLDER is the folder the host answers the dialog with, so getdownloadfolder
        // should then report the data folder.
        var output = Start(data, [Page("validateToken", new { token }), "-", Page("choosedownloadfolder"), "-", Page("getdownloadfolder")],
            ("RHINOHOST_FOLDER", data));
        // Only lines starting with '{' are parsed as messages; Single fails if the
        // getdownloadfolder answer is missing or repeated.
        var folder = output.Split('\n').Where(l => l.StartsWith('{')).Select(l => JsonNode.Parse(l)!)
            .Single(m => m["requestId"]?.ToString() == "getdownloadfolder")["payload"]!["path"]?.ToString();
        Assert.Equal(data, folder);
        Directory.Delete(data, true);
    }

    [Fact]
    public async Task J2_PanelOpensAndAnswersThePage()
    {
        Assert.Contains("Normero loaded", host.Output);
        Assert.True((await host.Request("ping"))!["pong"]!.GetValue<bool>());
        Assert.Equal(1, (await host.Request("getVersion"))!["apiVersion"]!.GetValue<int>());
        await host.SignIn();
        var doc = host.Doc;
        var modified = doc.Modified;
        // The flag is flipped so the reported value cannot match by chance, and it is restored
        // before the asserts so a failure does not leave the shared document changed.
        doc.Modified = !modified;
        var status = await host.Request("getDocStatus");
        doc.Modified = modified;
        Assert.Equal(!modified, status!["modified"]!.GetValue<bool>());
        Assert.False(status["untitled"]!.GetValue<bool>());
        Assert.Equal(Path.GetFileName(doc.Path), status["name"]!.ToString());
    }

    [Fact]
    public void J46_DiagnosticsCommands()
    {
        // Objects count as semantic when any user-string key starts with "mirono:".
        var semantic = host.Doc.Objects.Where(o => o.Attributes.GetUserStrings().AllKeys.Any(k => k!.StartsWith("mirono:")))
            .Select(o => o.Id.ToString()).ToHashSet();
        var dump = host.RunScript("MironoDumpState");
        Assert.Contains($"Dumped {semantic.Count} semantic objects.", dump);
        var live = Regex.Match(dump, "Saved to: (.+)").Groups[1].Value.Trim();
        var listed = JsonNode.Parse(File.ReadAllText(live))!.AsArray().Select(o => o!["rhino:guid"]!.ToString());
        // Requiring a non-empty set stops two empty sets from passing as equal.
        Assert.True(semantic.Count > 0 && semantic.SetEquals(listed));
        // Removes every dumped state file next to the dump so later runs start clean.
        foreach (var f in Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(live))!, "normero_*state*.json")) File.Delete(f);

        // Runs before anything is selected, to check the empty-selection message.
        Assert.Contains("No objects selected", host.RunScript("MironoDiagnosticArea"));
        var tower = Select("Tower A");
        try
        {
            var diagnostics = host.RunScript("NormeRoDiagnostics");
            Assert.Contains("Standard Selection Count: 1", diagnostics);
            Assert.Contains($"(ID: {tower.Id})", diagnostics);
            var area = host.RunScript("MironoDiagnosticArea");
            var report = Regex.Match(area, "Diagnostic written to: (.+)").Groups[1].Value.Trim();
            var text = File.ReadAllText(report);
            // The report's folder is removed once its text has been read.
            Directory.Delete(Path.GetDirectoryName(Path.GetFullPath(report))!, true);
            // Tower A: a 25 x 20 footprint, 42 high.
            Assert.Contains($"Object ID: {tower.Id}", text);
            // Roof is the footprint, 25 × 20 = 500.
            Assert.Contains("Roof:    500.0000", text);
            // Facade is the perimeter times the height, 2 × (25 + 20) = 90, and 90 × 42 = 3780.
            Assert.Contains("Facade:  3780.0000", text);
        }
        finally { HostStandIn.Invoke(() => tower.Select(false)); }
    }

    [Fact]
    public void J47_MaterialDisplay()
    {
        // The command keeps its conduit in a private static field, so reflection is the only way
        // to reach it.
        var conduitField = typeof(MironoShowMaterialPropertiesCommand).GetField("_conduit", BindingFlags.NonPublic | BindingFlags.Static)!;
        var tower = Select("Tower A");
        try
        {
            Assert.Contains("Select visualization mode: Albedo", host.RunScript("MironoShowMaterialProperties Albedo"));
            var conduit = (MaterialConduit)conduitField.GetValue(null)!;
            Assert.True(conduit.Enabled);
            Assert.Equal(MaterialConduit.VisualizationMode.Albedo, conduit.Mode);
            // The conduit's private display cache is keyed by object id, and only the selected
            // tower should be in it.
            var shown = (System.Collections.IDictionary)typeof(MaterialConduit)
                .GetField("_displayCache", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(conduit)!;
            Assert.Equal([tower.Id], shown.Keys.Cast<Guid>());

            // An unknown option reports an error and leaves the mode at Albedo.
            Assert.Contains("Unknown option: Glow", host.RunScript("MironoShowMaterialProperties Glow"));
            Assert.Equal(MaterialConduit.VisualizationMode.Albedo, conduit.Mode);
            host.RunScript("MironoShowMaterialProperties None");
            Assert.False(conduit.Enabled);
        }
        finally { HostStandIn.Invoke(() => tower.Select(false)); }
    }

    [Fact]
    public void J48_DocumentOpenAndSaveAreSpansInTheSessionLog()
    {
        var data = Directory.CreateTempSubdirectory("normero-j48").FullName;
        // No page lines are sent: the run opens the shipped scene and saves it into the data
        // folder.
        Start(data, ["_-Open " + Path.Combine(AppContext.BaseDirectory, "scene.json"), "_-Save " + Path.Combine(data, "saved.3dm")]);
        var spans = File.ReadLines(Directory.GetFiles(data, "main.jsonl", SearchOption.AllDirectories).Single())
            .Where(l => l.Contains("\"kind\":\"span\"") && l.Contains("\"name\":\"document.")).Select(l => JsonNode.Parse(l)!).ToList();
        Assert.All(spans, s => Assert.Matches("^[0-9a-f]{32}$", s["trace_id"]?.ToString()));
        Assert.Equal(2, spans.Select(s => s["span_id"]?.ToString()).OfType<string>().Distinct().Count());
        // ToDictionary throws on a repeated name, so together with the key check this means
        // exactly one open span and one save span.
        var durations = spans.ToDictionary(s => s["name"]!.ToString(), s => s["end_ns"]!.GetValue<long>() - s["start_ns"]!.GetValue<long>());
        Assert.Equal(["document.open", "document.save"], durations.Keys.Order());
        Assert.All(durations.Values, d => Assert.True(d > 0));
        Directory.Delete(data, true);
    }

    [Fact]
    public void J48_OpeningAMissingFileKeepsTheDocument()
    {
        var data = Directory.CreateTempSubdirectory("normero-j48-missing").FullName;
        var missing = Path.Combine(data, "missing.json");
        // The failed open is followed by a page request that lists what the document still holds.
        var output = Start(data, ["_-Open " + missing, Page("getallsceneobjects")]);
        Assert.Contains($"File not found: {missing}", output);
        var names = output.Split('\n').Where(l => l.StartsWith('{')).Select(l => JsonNode.Parse(l)!)
            .Single(m => m["requestId"]?.ToString() == "getallsceneobjects")["payload"]!["objects"]!.AsArray().Select(o => o!["name"]!.ToString());
        var scene = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "scene.json")))!["objects"]!.AsArray();
        // Names matching scene.json in order show that the document loaded at start survived the
        // failed open.
        Assert.Equal(scene.Select(o => o!["name"]!.ToString()), names);
        Directory.Delete(data, true);
    }

    /// <summary>A page request as the example host reads it from its input; its requestId is the command.</summary>
    private static string Page(string command, object? payload = null) =>
        JsonSerializer.Serialize(new { type = "request", command, requestId = command, payload = payload ?? new { } });

    /// <summary>
    /// A start of its own with its data in <paramref name="data"/> (the shared host stays loaded): it plays the lines
    /// (a script line, "-" runs no command, waits for the answers before it) and at the end of its input closes as
    /// Rhino does (Closing, then OnShutdown). Returns what it wrote.
    /// </summary>
    private static string Start(string data, string[] lines, params (string Key, string Value)[] environment)
    {
        // The working directory and XDG_DATA_HOME both point at the test's folder, which is where
        // Session looks for the session file.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = data };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RhinoHost.dll"));
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "scene.json"));
        start.Environment["XDG_DATA_HOME"] = data;
        foreach (var (key, value) in environment) start.Environment[key] = value;
        using var run = Process.Start(start)!;
        foreach (var line in lines) run.StandardInput.WriteLine(line);
        // Closing input is the end of input that makes the host close and shut down.
        run.StandardInput.Close();
        // Reading starts before the wait so that a full output pipe cannot block the child while
        // the test waits for it to exit.
        var output = run.StandardOutput.ReadToEndAsync();
        Assert.True(run.WaitForExit(TimeSpan.FromMinutes(2)), "the start hangs");
        Assert.Equal(0, run.ExitCode);
        return output.Result;
    }

    /// <summary>
    /// Single fails unless exactly one session.json exists under the run's Normero/sessions folder.
    /// </summary>
    private static JsonNode Session(string data) => JsonNode.Parse(File.ReadAllText(
        Directory.GetFiles(Path.Combine(data, "Normero", "sessions"), "session.json", SearchOption.AllDirectories).Single()))!;

    private RhinoObject Select(string name)
    {
        // First throws if no object has that name.
        var obj = host.Doc.Objects.First(o => o.Attributes.Name == name);
        HostStandIn.Invoke(() => obj.Select(true));
        return obj;
    }
}
