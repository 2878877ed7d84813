/*
 * Checks the weather-file reader, the OpenFOAM case reader and the rate-limit and credit service
 * against known inputs. The EPW test writes its file under host.Home, and the foam test reads a
 * case stored beside the test assembly. The limits test signs in, seeds table rows for fresh user
 * ids, then queries the service through host.Request. Each user gets a new id, so rows left by
 * earlier runs cannot change the counts.
 */
using System.Text.Json.Nodes;
using Azure.Data.Tables;
using Normero.Core.Domain.Climate;
using Normero.Features.CloudCFD.Core;
using Normero.Tests.Support;
using Xunit;

namespace Normero.Tests.Rules;

/// <summary>The rules under the outside-server jobs: weather files, OpenFOAM results, credits and limits.</summary>
[Collection("Host")]
public class ServicesRulesTests(HostFixture host)
{
    /// <summary>
    /// The stored case holds two 10 m cubes side by side, with results for wind at 0° and 90°.
    /// </summary>
    private static readonly string Case = Path.Combine(AppContext.BaseDirectory, "Data", "cfd-case");

    [Fact]
    public void EpwReaderTakesTheFormatsColumns()
    {
        var path = Path.Combine(host.Home, "rules.epw");
        // Eight header lines precede the data. Of the four rows only the first two are complete
        // and numeric. The "n/a" row and the short row must be skipped, leaving two hourly
        // records.
        File.WriteAllLines(path, new[]
        {
            "LOCATION,Testville,ST,TST,model,000001,52.5,-1.25,1.0,42.0",
            "DESIGN CONDITIONS,0",
            "TYPICAL/EXTREME PERIODS,0",
            "GROUND TEMPERATURES,0",
            "HOLIDAYS/DAYLIGHT SAVINGS,No,0,0,0",
            "COMMENTS 1,made for a test",
            "COMMENTS 2,",
            "DATA PERIODS,1,1,Data,Sunday, 1/ 1,12/31",
            // year,month,day,hour,minute,source, dry bulb,dew point,RH,pressure, extraterrestrial horizontal and
            // normal, infrared, global horizontal, direct normal, diffuse horizontal, 3 illuminances, zenith
            // luminance, wind direction, wind speed, total sky cover, ...
            "2017,7,1,13,60,M,21.5,12.0,56,101300,1200,1360,350,600,450,200,60000,45000,20000,5000,225,4.5,4,3,9999,1500,9,999999999,20,0.1,0,99,0.2,0.0,1",
            "2017,7,1,14,60,M,22.0,11.5,52,101300,1150,1360,355,550,400,180,55000,42000,19000,4800,270,6.0,8,6,9999,1500,9,999999999,20,0.1,0,99,0.2,0.0,1",
            "2017,7,1,15,60,M,n/a,11.5,52,101300,1150,1360,355,550,400,180,55000,42000,19000,4800,270,6.0,8,6,9999,1500,9,999999999,20,0.1,0,99,0.2,0.0,1",
            "2017,7,1,16,60,M,22.0",
        });

        var data = new EPWReader().LoadFile(path);
        // Name, latitude, longitude, time zone and elevation come from the LOCATION fields:
        // Testville, 52.5, -1.25, 1.0 and 42.0.
        Assert.Equal(("Testville", 52.5, -1.25, 1.0, 42.0), (data.Location, data.Latitude, data.Longitude, data.TimeZone, data.Elevation));
        Assert.Equal(2, data.HourlyData.Count);
        var h = data.HourlyData[0];
        // File hour 13 becomes a 12:00 timestamp, one hour earlier than the hour field.
        Assert.Equal(new DateTime(2017, 7, 1, 12, 0, 0), h.Timestamp);
        // Relative humidity 56 becomes 0.56; infrared 350 is the horizontal infrared field, not
        // the extraterrestrial fields before it.
        Assert.Equal((21.5, 12.0, 0.56, 350.0), (h.DryBulbTemp_C, h.DewPointTemp_C, h.RelativeHumidity, h.HorizontalInfraredRadiation));
        Assert.Equal((450.0, 200.0), (h.DirectNormalIrradiance, h.DiffuseHorizontalIrradiance));
        // Total sky cover 4 becomes cloudiness 0.4.
        Assert.Equal((225.0, 4.5, 0.4), (h.WindDirection, h.WindSpeed, h.Cloudiness));
        Assert.Throws<FileNotFoundException>(() => new EPWReader().LoadFile(path + ".missing"));
    }

    [Fact]
    public void FoamReaderLoadsTheCaseByWindDirection()
    {
        // Asked for four directions, the reader looks for 0°, 90°, 180° and 270° and finds the
        // first two. The mesh has 12 points, 11 owned faces with one internal face, and 2 cells.
        var data = CfdFoamReader.LoadWindData(Case, maxDirections: 4);
        Assert.Equal((12, 11, 1), (data.Points.Length, data.Owners.Length, data.Neighbours.Length));
        Assert.Equal((2, 2), (data.NCells, data.NDirections));
        Assert.Equal(new[] { 0.0, 90.0 }, data.Angles);
        // Utrans is indexed by direction, then cell: direction 0, cell 0 is (4, 0, 0), and
        // direction 1, cell 1 is (0, 2, 0).
        Assert.Equal(new[] { 4f, 0f, 0f }, data.Utrans[0][0]);
        Assert.Equal(new[] { 0f, 2f, 0f }, data.Utrans[1][1]);
        // The two cells are the 10 m cubes side by side along x.
        Assert.Equal(new[] { new[] { 5f, 5f, 5f }, new[] { 15f, 5f, 5f } }, data.CellCenters);
        // Three directions are 0°, 120° and 240°: the case has only the first.
        Assert.Equal(new[] { 0.0 }, CfdFoamReader.LoadWindData(Case, maxDirections: 3).Angles);

        // A mesh without wind-tunnel results.
        var meshOnly = Path.Combine(host.Home, "mesh-only");
        // Only the polyMesh files are copied, so the mesh is there but the results directory is
        // not.
        Directory.CreateDirectory(Path.Combine(meshOnly, "constant", "polyMesh"));
        foreach (var f in Directory.GetFiles(Path.Combine(Case, "constant", "polyMesh")))
            File.Copy(f, Path.Combine(meshOnly, "constant", "polyMesh", Path.GetFileName(f)), true);
        Assert.StartsWith("Cannot find VWT results directory", Assert.Throws<DirectoryNotFoundException>(() => CfdFoamReader.LoadWindData(meshOnly)).Message);
    }

    [Fact]
    public async Task RateLimitsAndCreditsAnswerFromTheTables()
    {
        await host.SignIn();
        var limits = await HostFixture.Table("UserLimits");
        var credits = await HostFixture.Table("UserCredits");
        // User seeds a limits row keyed by the new id and row key "limits"; the defaults are high,
        // so only the one lowered limit can refuse.
        async Task<string> User(int calls = 1000, int tokens = 500000, int perMinute = 60, bool unlimited = false)
        {
            var id = "rule-" + Guid.NewGuid().ToString("N");
            await limits.AddEntityAsync(new TableEntity(id, "limits")
            {
                ["DailyApiCalls"] = calls, ["DailyTokens"] = tokens, ["RateLimitPerMinute"] = perMinute, ["IsUnlimited"] = unlimited,
            });
            return id;
        }
        // Check and Record call the service's operations; Answer reduces a reply to (isAllowed,
        // remainingCalls, reason).
        async Task<JsonNode> Check(string id) => (await host.Request("checkRateLimit", new { userId = id, operation = "rules" }))!;
        Task Record(string id, int tokens) => host.Request("recordTokenUsage", new { userId = id, tokensUsed = tokens, operation = "rules", model = "m" });
        static (bool, int, string?) Answer(JsonNode r) =>
            (r["isAllowed"]!.GetValue<bool>(), r["remainingCalls"]!.GetValue<int>(), r["reason"]?.GetValue<string>());

        // A new user gets the welcome credits; the daily calls count down to the limit.
        var daily = await User(calls: 2);
        // Each allowed check counts a call: a limit of 2 leaves 1, then 0, and the third is
        // refused with a message naming the limit. A new user starts with 50000 remaining tokens.
        var first = await Check(daily);
        Assert.Equal((true, 1, null), Answer(first));
        Assert.Equal(50000, first["remainingTokens"]!.GetValue<int>());
        Assert.Equal((true, 0, null), Answer(await Check(daily)));
        Assert.Equal((false, 0, "Daily API call limit exceeded (2 calls/day)"), Answer(await Check(daily)));

        var perMinute = await User(perMinute: 1);
        // With one call per minute, a second check right after the first is refused.
        await Check(perMinute);
        Assert.Equal((false, 0, "Rate limit exceeded (1 calls/minute)"), Answer(await Check(perMinute)));

        var tokens = await User(tokens: 100);
        await Check(tokens);
        // Recording 150 tokens against a 100-token day makes the next check fail.
        await Record(tokens, 150);
        Assert.Equal((false, 0, "Daily token limit exceeded (100 tokens/day)"), Answer(await Check(tokens)));

        // Spending more than the balance leaves it at zero.
        var spender = await User();
        await Check(spender);
        // Recording 60000 tokens against the starting 50000 leaves TokenBalance at 0, not below
        // it.
        await Record(spender, 60000);
        Assert.Equal(0, (await credits.GetEntityAsync<TableEntity>(spender, "credits")).Value.GetInt64("TokenBalance"));

        // An unlimited user is let through uncounted and never charged.
        var admin = await User(unlimited: true);
        // An unlimited user reports -1 remaining calls; recorded tokens still show in
        // currentTokens, yet no credits row exists for them.
        Assert.Equal((true, -1, null), Answer(await Check(admin)));
        await Record(admin, 999999);
        var adminLimits = await host.Request("getUserLimits", new { userId = admin });
        Assert.True(adminLimits!["isUnlimited"]!.GetValue<bool>());
        Assert.Equal(999999, adminLimits["currentTokens"]!.GetValue<int>());
        Assert.False((await credits.GetEntityIfExistsAsync<TableEntity>(admin, "credits")).HasValue);
    }
}
