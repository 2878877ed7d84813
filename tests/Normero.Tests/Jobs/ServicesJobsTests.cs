/*
 * Drives the plug-in's commands that reach outside services through the host fixture: sign-in
 * tokens, Key Vault secrets, Azure Table rows for credits, activity, audit and telemetry, the
 * package feed, weather files and the cloud CFD server. Helpers read fields from replies, write
 * JSON settings files into the fixture's home folder before a command reads them, download the
 * weather file for one fixed point, and poll a table until a matching row appears. Tests that sign
 * out or set consent restore the session or the override in finally blocks.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Azure.Data.Tables;
using Normero.Core.Observability;
using Normero.Tests.Support;
using Rhino.Geometry;
using Rhino.Runtime;
using Xunit;

namespace Normero.Tests.Jobs;

/// <summary>The jobs that reach the outside servers, through their stand-ins (stubs/services, azurite).</summary>
[Collection("Host")]
public class ServicesJobsTests(HostFixture host)
{
    /// <summary>
    /// All weather requests use this one point, so later downloads for it are served from the
    /// cache.
    /// </summary>
    private const double LondonLat = 51.5074, LondonLon = -0.1278;

    /// <summary>
    /// Only a literal true under the key passes; a missing reply or field counts as false.
    /// </summary>
    private static bool Ok(JsonNode? r, string key = "success") => r?[key]?.GetValue<bool>() == true;

    /// <summary>
    /// Throws when the field is missing or is not a string.
    /// </summary>
    private static string Str(JsonNode? r, string key) => r![key]!.GetValue<string>();

    /// <summary>
    /// Reads the signed-in user's id from the auth status.
    /// </summary>
    private async Task<string> UserId() => Str((await host.Request("getAuthStatus"))!["user"], "userId");

    /// <summary>
    /// Asks the fixture for a token with the vault scope, passed to commands as their own vault
    /// token.
    /// </summary>
    private static async Task<string> VaultToken() =>
        (await HostFixture.Token(("scope", "https://vault.azure.net/.default")))["access_token"]!.ToString();

    /// <summary>Writes a settings file the plug-in reads into the fixture's XDG config ("config") or data ("data") folder.</summary>
    private void Setting(string root, string file, object value)
    {
        // Builds a path of the form home/root/Normero/file.
        var path = Path.Combine(host.Home, root, "Normero", file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Overwrites any file an earlier test wrote under the same name.
        File.WriteAllText(path, JsonSerializer.Serialize(value));
    }

    private async Task<string> LondonEpw()
    {
        // autoSelect false with explicit coordinates makes the command pick the station for that
        // point.
        var r = await host.Request("downloadepw", new { autoSelect = false, latitude = LondonLat, longitude = LondonLon });
        Assert.True(Ok(r), r?.ToJsonString());
        return Str(r, "filePath");
    }

    /// <summary>
    /// Repeats the query once a second for up to the given seconds, 45 by default, and returns the
    /// first matching row, or null so the caller's assertion fails.
    /// </summary>
    private static async Task<TableEntity?> Until(TableClient table, string filter, Func<TableEntity, bool> match, int seconds = 45)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(1000))
            await foreach (var e in table.QueryAsync<TableEntity>(filter))
                if (match(e)) return e;
        return null;
    }

    [Fact]
    public async Task J3_SignInAndOut()
    {
        Assert.Equal(HostFixture.ClientId, Str(await host.Request("getAuthConfig"), "clientId"));
        // A valid id token from the fixture signs the page in.
        var idToken = (await HostFixture.Token())["id_token"]!.ToString();
        var signedIn = await host.Request("validateToken", new { token = idToken });
        Assert.True(Ok(signedIn), signedIn?.ToJsonString());
        Assert.Equal((HostFixture.User, "Ana"), (Str(signedIn!["user"], "email"), Str(signedIn["user"], "name")));
        Assert.True(Ok(await host.Request("getAuthStatus"), "isAuthenticated"));
        var init = await host.Request("getAuthInitStatus");
        Assert.True(Ok(init, "isInitComplete") && Ok(init, "isAuthenticated"));
        // The access token handed out is the id token just validated.
        Assert.Equal(idToken, Str(await host.Request("getAccessToken"), "accessToken"));

        // An expired token and a token for another app are refused; the session stays as it was.
        var expired = await host.Request("validateToken", new { token = (await HostFixture.Token(("expires_in", "-600")))["id_token"]!.ToString() });
        Assert.Equal("Token expired", Str(expired, "error"));
        // A token for another client id is refused with an error carrying that code.
        var otherApp = await host.Request("validateToken", new { token = (await HostFixture.Token(("client_id", "other-app")))["id_token"]!.ToString() });
        Assert.Contains("IDX10214", Str(otherApp, "error"));
        // Neither refused token replaced the signed-in session.
        Assert.Equal(idToken, Str(await host.Request("getAccessToken"), "accessToken"));

        try
        {
            Assert.True(Ok(await host.Request("logout")));
            Assert.False(Ok(await host.Request("getAuthStatus"), "isAuthenticated"));
            Assert.False(Ok(await host.Request("getAccessToken")));
            // Signed out, a gated command answers with an error instead of data.
            var gated = await host.Request("getUserLimits", new { userId = "anyone" });
            Assert.Equal("Unauthorized: Authentication required", Str(gated, "error"));
        }
        finally
        {
            // Signs back in even if an assertion above failed, so later tests start with a
            // session.
            await host.SignIn();
        }

        // The session lapses while two commands wait: both go through once the page signs in again.
        var lapsed = await host.Request("validateToken", new { token = (await HostFixture.Token(("expires_in", "-60")))["id_token"]!.ToString() });
        Assert.True(Ok(lapsed), lapsed?.ToJsonString());
        // The two requests are started without awaiting them, so they wait on the lapsed session.
        var waiting = new[] { host.Request("getDocStatus"), host.Request("getDocStatus") };
        // Gives both requests time to start waiting before the new sign-in.
        await Task.Delay(1000);
        await host.SignIn();
        // Each waiting request completes with a document status once the page signs in again.
        foreach (var status in await Task.WhenAll(waiting)) Assert.True(status?["name"] != null, status?.ToJsonString());

        // The token's object id, tenant and app roles reach the user.
        var withRoles = (await host.Request("validateToken", new { token = (await HostFixture.Token(("roles", "Planner")))["id_token"]!.ToString() }))!["user"]!;
        Assert.Equal((HostFixture.Tenant, "Planner"), (Str(withRoles, "tenantId"), withRoles["roles"]![0]?.GetValue<string>()));
        // The user id is the token's object id, not the email address.
        Assert.NotEqual(HostFixture.User, Str(withRoles, "userId"));
    }

    [Fact]
    public async Task J4_ApiKeysFromKeyVault()
    {
        await host.SignIn();
        // Without a token of its own the page's request uses the signed-in user's.
        var mapbox = await host.Request("getApiKey", new { keyName = "mapbox" });
        Assert.True(Ok(mapbox), mapbox?.ToJsonString());
        Assert.Equal(await HostFixture.Secret("MapboxAccessToken"), Str(mapbox, "apiKey"));
        // This key is fetched with an explicit vault token.
        var openAi = await host.Request("getApiKey", new { keyName = "OpenAI", kvToken = await VaultToken() });
        Assert.Equal(await HostFixture.Secret("OpenAIApiKey"), Str(openAi, "apiKey"));

        // A name with no configured secret is refused with an error naming it.
        var unknown = await host.Request("getApiKey", new { keyName = "github" });
        Assert.False(Ok(unknown));
        Assert.Equal("API key 'github' not found or not configured in Key Vault", Str(unknown, "error"));
    }

    [Fact]
    public async Task J5_CreditsAndLimits()
    {
        await host.SignIn();
        var userId = await UserId();
        var before = await host.Request("getUserLimits", new { userId });
        Assert.True(Ok(before), before?.ToJsonString());
        var check = await host.Request("checkRateLimit", new { userId, operation = "chat-completion" });
        Assert.True(Ok(check, "isAllowed"), check?.ToJsonString());
        // Before any usage is recorded, the remaining tokens equal the stored balance.
        Assert.Equal(before!["tokenBalance"]!.GetValue<long>(), check!["remainingTokens"]!.GetValue<int>());
        Assert.True(Ok(await host.Request("recordTokenUsage", new { userId, tokensUsed = 250, operation = "chat-completion", model = "gpt-4o" })));

        var after = await host.Request("getUserLimits", new { userId });
        // Recording 250 tokens lowers the balance by 250, raises the used tokens by 250 and adds
        // one API call.
        Assert.Equal(before["tokenBalance"]!.GetValue<long>() - 250, after!["tokenBalance"]!.GetValue<long>());
        Assert.Equal(before["currentTokens"]!.GetValue<int>() + 250, after["currentTokens"]!.GetValue<int>());
        Assert.Equal(before["currentApiCalls"]!.GetValue<int>() + 1, after["currentApiCalls"]!.GetValue<int>());
        var credits = await HostFixture.Table("UserCredits");
        // The table row keyed by user id and "credits" holds the same balance.
        Assert.Equal(after["tokenBalance"]!.GetValue<long>(), (await credits.GetEntityAsync<TableEntity>(userId, "credits")).Value.GetInt64("TokenBalance"));
        Assert.True(Ok(await host.Request("invalidateRateLimitCache"), "ok"));

        // A user whose credits are spent is refused.
        var spent = "spent-" + Guid.NewGuid().ToString("N");
        // A balance of 0 is enough to refuse the check.
        await credits.AddEntityAsync(new TableEntity(spent, "credits") { ["TokenBalance"] = 0L, ["UpdatedAt"] = DateTime.UtcNow });
        var refused = await host.Request("checkRateLimit", new { userId = spent, operation = "chat-completion" });
        Assert.False(Ok(refused, "isAllowed"));
        Assert.Equal(("NoCredits", "No credits remaining"), (Str(refused, "code"), Str(refused, "reason")));
    }

    [Fact]
    public async Task J6_ConsentTelemetryAuditActivity()
    {
        // The lower bound sits 2 s before the test starts, so a row written at the very start
        // still counts.
        var since = DateTimeOffset.UtcNow.AddSeconds(-2);
        // A unique marker sent as the operation lets the audit and telemetry rows of this run be
        // told apart.
        var marker = "j6-" + Guid.NewGuid().ToString("N");
        try
        {
            // Consent is given before sign-in and the rate-limit call.
            Assert.True(Ok(await host.Request("updateConsent", new { telemetry = true }), "ok"));
            await host.SignIn();
            var userId = await UserId();
            // This one call is expected to leave an activity row, an audit row and a telemetry
            // row.
            await host.Request("checkRateLimit", new { userId, operation = marker });

            var activity = await Until(await HostFixture.Table("UserActivity"), TableClient.CreateQueryFilter($"PartitionKey eq {userId}"),
                e => e.GetDateTime("LastSeen") >= since.UtcDateTime);
            Assert.Equal(HostFixture.User, activity?.GetString("Email"));
            // CreateQueryFilter formats the interpolated values into the filter, quoting the
            // strings.
            var audit = await Until(await HostFixture.Table("CommandAuditLog"), TableClient.CreateQueryFilter($"Command eq {"checkRateLimit"} and UserId eq {userId}"),
                e => e.GetString("Payload").Contains(marker));
            Assert.True(audit?.GetBoolean("Success"));
            var telemetry = await Until(await HostFixture.Table("TelemetryLog"), TableClient.CreateQueryFilter($"EventName eq {"RateLimit.Check"} and UserId eq {userId}"),
                e => e.GetString("Properties").Contains(marker));
            Assert.Equal(("RateLimit", "limits-check"), (telemetry?.GetString("Feature"), telemetry?.GetString("Operation")));

            // A consent value that is not a boolean is refused.
            var refused = await host.Request("updateConsent", new { telemetry = "yes" });
            Assert.False(Ok(refused, "ok"));
        }
        finally
        {
            // Clears the consent override even when an assertion failed.
            RuntimeConsentOverride.Clear();
        }
    }

    [Fact]
    public async Task J7_Updates()
    {
        await host.SignIn();
        // A package address on the services host that answers 404.
        Setting("data", "update-state.json", new { packageUrl = $"{HostFixture.Services}/packages/no-such-package" });
        Assert.Equal("Failed to fetch package info (HTTP 404)", Str(await host.Request("getYakPackageInfo"), "error"));

        // Rewrites the same settings file to point at a package that exists.
        Setting("data", "update-state.json", new { packageUrl = $"{HostFixture.Services}/packages/normero" });
        var info = await host.Request("getYakPackageInfo");
        Assert.True(Ok(info), info?.ToJsonString());
        Assert.Equal(("normero", "1.1.0"), (Str(info, "name"), Str(info, "version")));
        var status = await host.Request("getUpdateStatus");
        Assert.Equal(("1.1.0", "1.0.0.0"), (Str(status, "latestVersion"), Str(status, "currentVersion")));
        Assert.True(Ok(status, "available") && Ok(status, "shouldNotify"), status?.ToJsonString());
        // Snoozing that version for three days stops the notification while it stays available.
        Assert.True(Ok(await host.Request("snoozeUpdate", new { version = "1.1.0", days = 3 })));
        Assert.False(Ok(await host.Request("getUpdateStatus"), "shouldNotify"));

        // Here there is no Rhino install beside the host, so the hand-over to Yak stops before PowerShell
        // and the host stays up; the error is kept for the panel.
        var install = await host.Request("installUpdate", new { version = "1.1.0" });
        Assert.False(Ok(install));
        Assert.Equal("Could not locate Yak.exe under the Rhino install directory.", Str(install, "error"));
        // The install error is kept and reported by the update status.
        Assert.Equal(Str(install, "error"), Str(await host.Request("getUpdateStatus"), "lastUpdateError"));
        // The host still answers after the failed install.
        Assert.True(Ok(await host.Request("ping"), "pong"));
    }

    [Fact]
    public async Task J29_WindRoseFromWeatherFile()
    {
        await host.SignIn();
        var epw = await LondonEpw();
        // maxScenarios 4 bounds the significant sectors checked below.
        var rose = await host.Request("getepwwindrose", new { epwPath = epw, maxScenarios = 4 });
        Assert.True(Ok(rose), rose?.ToJsonString());
        // Hours with wind (at least 0.5 m/s) from the file's wind-speed column.
        var speeds = File.ReadLines(epw).Skip(8).Select(l => double.Parse(l.Split(',')[21], CultureInfo.InvariantCulture)).Where(s => s >= 0.5).ToList();
        Assert.Equal(speeds.Count, rose!["qualifyingHours"]!.GetValue<int>());
        Assert.Equal(speeds.Average(), rose["annualMeanSpeedMps"]!.GetValue<double>(), 2);
        // The weights of all sectors add up to 1.
        Assert.Equal(1.0, rose["allSectors"]!.AsArray().Sum(s => s!["frequencyWeight"]!.GetValue<double>()), 3);
        var significant = rose["significantSectors"]!.AsArray();
        Assert.InRange(significant.Count, 1, 4);
        // The significant sectors, between 1 and 4, are weighted again to add up to 1 on their
        // own.
        Assert.Equal(1.0, significant.Sum(s => s!["frequencyWeight"]!.GetValue<double>()), 3);
        // The prevailing direction is a multiple of 45°.
        Assert.Equal(0, rose["prevailingDirectionDeg"]!.GetValue<double>() % 45);

        var empty = Path.Combine(host.Home, "empty.epw");
        // An empty weather file is refused with its own error.
        File.WriteAllText(empty, "");
        Assert.Equal("EPW file is empty", Str(await host.Request("getepwwindrose", new { epwPath = empty }), "error"));
    }

    [Fact]
    public async Task J31_WeatherFiles()
    {
        await host.SignIn();
        var at = new { latitude = LondonLat, longitude = LondonLon };
        var download = await host.Request("downloadepw", new { autoSelect = false, latitude = LondonLat, longitude = LondonLon });
        Assert.True(Ok(download), download?.ToJsonString());
        Assert.Equal("London Heathrow (GBR)", Str(download, "stationName"));
        // The chosen station lies between 22 and 23 km from the point.
        Assert.InRange(download!["distance"]!.GetValue<double>(), 22, 23);
        // The file's first line holds the location; fields 1 and 3 joined as "name (field)" give
        // the station name in the reply.
        var location = File.ReadLines(Str(download, "filePath")).First().Split(',');
        Assert.Equal(Str(download, "stationName"), $"{location[1]} ({location[3]})");
        // The second download for the same point comes from the cache.
        Assert.True(Ok(await host.Request("downloadepw", new { autoSelect = false, latitude = LondonLat, longitude = LondonLon }), "fromCache"));

        var info = await host.Request("getepwinfo", at);
        // The info for the point matches the station and distance of the download.
        Assert.Equal(("London Heathrow (GBR)", download["distance"]!.GetValue<double>()), (Str(info, "stationName"), info!["distanceKm"]!.GetValue<double>()));
        Assert.Equal(Str(download, "filePath"), Str(await host.Request("getepwcachedpath", at), "filePath"));
        var viz = await host.Request("getepwviz", at);
        Assert.True(Ok(viz), viz?.ToJsonString());
        var monthly = viz!["data"]!["monthly"]!.AsArray();
        Assert.Equal(12, monthly.Count);
        // Month 7 averages more than 5 degrees above month 1.
        Assert.True(monthly[6]!["avgTemp"]!.GetValue<double>() > monthly[0]!["avgTemp"]!.GetValue<double>() + 5);

        // Without coordinates a manual selection is refused.
        var noPlace = await host.Request("downloadepw", new { autoSelect = false });
        Assert.Equal("Latitude and Longitude required for manual selection.", Str(noPlace, "error"));
    }

    [Fact]
    public async Task J41_CloudCfdJobs()
    {
        await host.SignIn();
        // Points the CFD client at the services host through its settings file.
        Setting("config", "cfd_config.json", new { server = new { url = HostFixture.Services } });
        // A wrong password fails and asks for an account instead.
        var wrong = await host.Request("cloudcfd-auth", new { username = HostFixture.User, password = "not-the-password" });
        Assert.False(Ok(wrong));
        Assert.True(Ok(wrong, "needsAccount"), wrong?.ToJsonString());
        // The compute password comes from Key Vault with the page's vault token.
        var auth = await host.Request("cloudcfd-auth", new { username = HostFixture.User, kvToken = await VaultToken() });
        Assert.True(Ok(auth), auth?.ToJsonString());
        // The accepted password is not kept as plain text in the profile.
        var saved = Path.Combine(host.Home, "config", "Compute.txt");
        // Passes when the profile file is absent or does not contain the secret.
        Assert.False(File.Exists(saved) && File.ReadAllText(saved).Contains(await HostFixture.Secret("ComputePassword")));

        // The overrides are merged into the configuration: the server address stays and cpus
        // becomes 8.
        var config = JsonNode.Parse(Str(await host.Request("cloudcfd-config", new { configOverrides = "{\"solution\":{\"cpus\":8}}" }), "config"))!;
        Assert.Equal((HostFixture.Services, 8), (Str(config["server"], "url"), config["solution"]!["cpus"]!.GetValue<int>()));
        var preview = await host.Request("cloudcfd-preview", new { cellSize = 10, directions = 4, cpus = 8 });
        Assert.True(Ok(preview), preview?.ToJsonString());
        Assert.True(preview!["cellEstimate"]!.GetValue<int>() > 0);

        // A unique task name, the first 8 characters of a Guid, finds this run's task in the
        // listings.
        var taskName = "J41-" + Guid.NewGuid().ToString("N")[..8];
        var submit = await host.Request("cloudcfd-submit", new { projectName = "Normero tests", taskName, cellSize = 10, directions = 4, cpus = 8 });
        Assert.True(Ok(submit), submit?.ToJsonString());
        var job = submit!["job"]!;
        string projectUid = Str(job, "projectUid"), taskUid = Str(job, "taskUid");
        Assert.NotEmpty(job["subTasks"]!.AsArray());
        // The status reports the job just submitted.
        Assert.Equal(taskUid, Str((await host.Request("cloudcfd-status"))!["job"], "taskUid"));
        var projects = (await host.Request("cloudcfd-listprojects"))!["projects"]!.AsArray();
        Assert.Contains(projects, p => Str(p, "uid") == projectUid && Str(p, "name") == "Normero tests");
        var tasks = (await host.Request("cloudcfd-listtasks", new { projectUid }))!["tasks"]!.AsArray();
        Assert.Contains(tasks, t => Str(t, "uid") == taskUid && Str(t, "name") == taskName);

        // The monitor takes the sub-tasks' states from the server: the first step has started.
        string? actions = "pending";
        // Polls every 200 ms for up to 15 s while the Actions sub-task is still pending.
        for (var end = DateTime.UtcNow.AddSeconds(15); actions == "pending" && DateTime.UtcNow < end; await Task.Delay(200))
            actions = Str((await host.Request("cloudcfd-status"))!["job"]!["subTasks"]!.AsArray().First(t => Str(t, "name") == "Actions"), "status");
        Assert.Contains(actions, new[] { "running", "finished" });

        Assert.True(Ok(await host.Request("cloudcfd-cancel", new { projectUid, taskUid })));
        tasks = (await host.Request("cloudcfd-listtasks", new { projectUid }))!["tasks"]!.AsArray();
        // After the cancel the server lists the task as cancelled.
        Assert.Equal("cancelled", Str(tasks.First(t => Str(t, "uid") == taskUid), "status"));
    }

    [Fact]
    public async Task J42_CloudCfdResults()
    {
        await host.SignIn();
        // The CFD case is read from the Data folder beside the test assembly.
        var casePath = Path.Combine(AppContext.BaseDirectory, "Data", "cfd-case");
        // A folder without a mesh is refused.
        var noCase = await host.Request("cloudcfd-loadresults", new { casePath = Path.Combine(host.Home, "no-case") });
        Assert.StartsWith("Cannot find polyMesh directory", Str(noCase, "error"));

        // An L-shaped plaza is a trimmed face: 9 of the 36 points of the 2 m grid over its box lie in the missing corner.
        var l = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 5, 0), new Point3d(5, 5, 0), new Point3d(5, 10, 0), new Point3d(0, 10, 0), new Point3d(0, 0, 0) });
        // The plaza is added for this check and deleted in the finally block.
        var plaza = HostStandIn.Invoke(() => host.Doc.Objects.AddBrep(Brep.CreatePlanarBreps(l, 0.01)[0], null));
        try { Assert.Equal(27, (await host.Request("cloudcfd-setprobe", new { objectIds = new[] { plaza.ToString() } }))!["probeCount"]!.GetValue<int>()); }
        finally { HostStandIn.Invoke(() => host.Doc.Objects.Delete(plaza, true)); }

        var ground = host.Doc.Objects.First(o => o.Name == "Ground");
        var probe = await host.Request("cloudcfd-setprobe", new { objectIds = new[] { ground.Id.ToString() } });
        Assert.True(Ok(probe), probe?.ToJsonString());
        // The ground's probe count is kept to check the comfort totals.
        var probes = probe!["probeCount"]!.GetValue<int>();
        // The case holds two directions, so a maximum of 4 still loads 2.
        var loaded = await host.Request("cloudcfd-loadresults", new { casePath, maxDirections = 4 });
        Assert.True(Ok(loaded), loaded?.ToJsonString());
        Assert.Equal((2, 2), (loaded!["nCells"]!.GetValue<int>(), loaded["nDirections"]!.GetValue<int>()));
        Assert.Equal(new[] { 0.0, 90.0 }, loaded["angles"]!.AsArray().Select(a => a!.GetValue<double>()));

        // The case's speeds are 4 and 3 m/s at 0°, 5 and 2 m/s at 90°.
        var east = await host.Request("cloudcfd-showheatmap", new { directionIndex = 0 });
        // At 0° the case's speeds are 4 and 3 m/s, so the maximum lies in 3–4.
        Assert.InRange(east!["maxVelocity"]!.GetValue<double>(), 3, 4);
        var north = await host.Request("cloudcfd-showheatmap", new { directionIndex = 1 });
        Assert.InRange(north!["maxVelocity"]!.GetValue<double>(), 2, 5);
        var comfort = await host.Request("cloudcfd-showcomfort", new { epwPath = await LondonEpw() });
        Assert.True(Ok(comfort), comfort?.ToJsonString());
        // Every probe falls into one comfort category, so the counts add up to the probe count.
        Assert.Equal(probes, comfort!["categoryCounts"]!.AsArray().Sum(c => c!.GetValue<int>()));
        Assert.True(Ok(await host.Request("cloudcfd-showstreamlines", new { directionIndex = 1, maxSteps = 20 })));
        Assert.True((await host.Request("cloudcfd-showarrows", new { directionIndex = 0, stride = 1 }))!["arrowCount"]!.GetValue<int>() > 0);
        Assert.True(Ok(await host.Request("cloudcfd-comforttoggle", new { visibleClasses = new[] { 0, 1 } })));
        // Turning the display off answers with isEnabled false.
        Assert.False(Ok(await host.Request("cloudcfd-vizcontrol", new { enable = false }), "isEnabled"));
    }
}
