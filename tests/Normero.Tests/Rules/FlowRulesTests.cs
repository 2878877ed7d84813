using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Normero.Core.Domain.Climate;
using Normero.Features.Acoustics.Models;
using Normero.Features.Acoustics.Services;
using Normero.Features.CloudCFD.Core;
using Normero.Features.Wind.Core;
using Xunit;

namespace Normero.Tests.Rules;

/// <summary>The rules the noise and wind jobs rest on: emission, attenuation per band, Lden, comfort classes, wind rose.</summary>
public class FlowRulesTests
{
    private const double TenLg2 = 3.0103, TenLg3 = 4.7712;

    [Fact]
    public void RoadAndRailEmissionPerBand()
    {
        // 70 000 light vehicles an hour at the 70 km/h reference speed make 1 vehicle per metre: the
        // 1 kHz octave's coefficients A_R = 97.3 and A_P = 84.2, split over three one-third bands.
        var rolling = CnossosEuEmission.ComputeLwRollingPerMeter(70000, 70, 0, "dense");
        var propulsion = CnossosEuEmission.ComputeLwPropulsionPerMeter(70000, 70, 0, "dense");
        Assert.Equal(97.3 - TenLg3, rolling[16], 2);
        Assert.Equal(84.2 - TenLg3, propulsion[16], 2);
        Assert.Equal(27, rolling.Length);
        var total = CnossosEuEmission.ComputeLwPerMeter(70000, 70, 0, "dense");
        Assert.Equal(10 * Math.Log10(Math.Pow(10, rolling[16] / 10) + Math.Pow(10, propulsion[16] / 10)), total[16], 3);

        // Twice the flow: +3 dB in every band. Half the speed: rolling drops by 32.5 lg 2 per
        // vehicle, less the 10 lg 2 of the sparser stream. Speeds above 130 km/h are held at 130.
        var doubled = CnossosEuEmission.ComputeLwPerMeter(2000, 50, 0.1, "dense");
        var single = CnossosEuEmission.ComputeLwPerMeter(1000, 50, 0.1, "dense");
        Assert.All(Enumerable.Range(0, 27), b => Assert.Equal(TenLg2, doubled[b] - single[b], 2));
        Assert.Equal(22.5 * 0.30103, rolling[16] - CnossosEuEmission.ComputeLwRollingPerMeter(70000, 35, 0, "dense")[16], 2);
        Assert.Equal(CnossosEuEmission.ComputeLwRollingPerMeter(1000, 130, 0.1, "dense"), CnossosEuEmission.ComputeLwRollingPerMeter(1000, 200, 0.1, "dense"));

        // Porous asphalt: -1.3 dB at 1 kHz, +0.5 dB rolling at 63 Hz where propulsion takes no gain.
        var porous = CnossosEuEmission.ComputeLwRollingPerMeter(70000, 70, 0, "porous asphalt");
        Assert.Equal(-1.3, porous[16] - rolling[16], 2);
        Assert.Equal(0.5, porous[4] - rolling[4], 2);
        Assert.Equal(propulsion[4], CnossosEuEmission.ComputeLwPropulsionPerMeter(70000, 70, 0, "porous")[4], 3);

        // Rail: rolling grows with 30 lg v less the line term's 10 lg v; slab track adds 2 dB at 1 kHz.
        var rail = CnossosEuEmission.ComputeRailLwRollingPerMeter(10, 100, "ballast");
        Assert.Equal(2 * 10 * 0.30103, CnossosEuEmission.ComputeRailLwRollingPerMeter(10, 200, "ballast")[16] - rail[16], 2);
        Assert.Equal(2.0, CnossosEuEmission.ComputeRailLwRollingPerMeter(10, 100, "slab")[16] - rail[16], 2);
        Assert.True(CnossosEuEmission.ComputeRailLwTractionPerMeter(10, 100, "diesel")[10] > CnossosEuEmission.ComputeRailLwTractionPerMeter(10, 100, "electric")[10]);
    }

    [Fact]
    public void BarrierAttenuationPerBand()
    {
        var service = new DiffractionService();
        // No path difference: 10 lg 3 in every band. 0.17 m at 1 kHz is a Fresnel number of 1: 10 lg 23.
        Assert.All(service.CalculateDiffraction(0), d => Assert.Equal(TenLg3, d, 3));
        var bands = service.CalculateDiffraction(0.17);
        Assert.Equal(10 * Math.Log10(23), bands[16], 2);
        Assert.True(bands.Zip(bands.Skip(1)).All(p => p.Second > p.First), "higher bands are attenuated more");
    }

    [Theory]
    [InlineData(60, 60, 60, 66.395)]
    [InlineData(60, 55, 50, 60.0)]   // evening +5 and night +10 dB make every hour count the same
    public void Lden(double day, double evening, double night, double expected)
        => Assert.Equal(expected, new StatisticsService().CalculateLden(day, evening, night), 2);

    /// <summary>Comfort classes of probes with the given speeds at the 5 m/s reference wind, over a year of hourly winds.</summary>
    private static int[] Comfort(string method, float[] speeds, Func<int, double> hourlyWind) =>
        CfdVizKernels.ComputeComfort(
            new[] { speeds.Select(s => new[] { s, 0f, 0f }).ToArray() },
            Enumerable.Range(0, speeds.Length).ToArray(), new[] { 0.0 },
            Enumerable.Range(0, 8760).Select(h => (0.0, hourlyWind(h))).ToArray(), method);

    [Fact]
    public void LawsonClasses()
    {
        var speeds = new[] { 2f, 5f, 7f, 9f, 11f };
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, Comfort("lawson2001", speeds, _ => 5.0));
        Assert.Equal(new[] { 1, 2, 3, 4, 4 }, Comfort("lawson1978", speeds, _ => 5.0));
        // The hourly wind scales the field: at twice the reference wind, 2 m/s becomes 4 and 5 becomes 10.
        Assert.Equal(new[] { 0, 3, 4, 4, 4 }, Comfort("lawson2001", speeds, _ => 10.0));
    }

    [Fact]
    public void CfdRoughnessWrittenForTheSolver()
    {
        // The solver reads "0.03" on a machine that writes decimal commas too.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var pipeline = new CfdPipeline();
            pipeline.ApplyUiOverrides(null, null, null, null, 0.03);
            var minZ = JsonNode.Parse(JsonSerializer.Serialize(pipeline.Cfg))!["solution"]!["boundary_conditions"]!["MinZ"]!;
            Assert.Equal("{value uniform 0.03;}", minZ["overrides"]!["nut"]!.ToString());
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Theory]
    [InlineData(0.01, 0)] // A: 5 m/s exceeded under 2.5 % of the time
    [InlineData(0.03, 1)] // B: under 5 %
    [InlineData(0.08, 2)] // C: under 10 %
    [InlineData(0.15, 3)] // D: under 20 %
    [InlineData(0.25, 4)] // E: more often
    public void Nen8100Classes(double exceeded, int expected)
    {
        // A 3 m/s probe passes 5 m/s at the reference wind and is at 6 m/s in the windy hours.
        int windy = (int)(exceeded * 8760);
        Assert.Equal(expected, Comfort("nen8100", new[] { 3f }, h => h < windy ? 10.0 : 5.0)[0]);
    }

    private static WindEPWExtractor.WindRose Rose()
    {
        var data = new EPWReader.EPWWeatherData();
        void Add(int hours, double dir, double speed)
        {
            for (int i = 0; i < hours; i++) data.HourlyData.Add(new EPWReader.EPWHourlyRecord { WindDirection = dir, WindSpeed = speed });
        }
        Add(60, 270, 3); Add(30, 350, 5); Add(10, 180, 3); Add(20, 90, 0.2); // the calm hours are left out
        var (dominant, rose) = WindEPWExtractor.ExtractFromData(data);
        Assert.Equal(270f, dominant!.DirectionDeg);
        Assert.Equal(100, rose.QualifyingHours);
        return rose;
    }

    [Fact]
    public void WindRoseSectors()
    {
        var rose = Rose();
        Assert.Equal(new[] { 270f, 0f, 180f }, rose.Sectors.Select(s => s.DirectionDeg));   // 350 deg is north
        Assert.Equal(new[] { 0.6f, 0.3f, 0.1f }, rose.Sectors.Select(s => s.FrequencyWeight));

        // Enough sectors to cover 80 % of the hours, renormalised to sum to 1.
        var two = WindEPWExtractor.SelectSignificantSectors(rose);
        Assert.Equal(new[] { 270f, 0f }, two.Select(s => s.DirectionDeg));
        Assert.Equal(2 / 3f, two[0].FrequencyWeight, 4);
        Assert.Equal(1 / 3f, two[1].FrequencyWeight, 4);
        Assert.Equal(new[] { 0.6f, 0.3f, 0.1f }, rose.Sectors.Select(s => s.FrequencyWeight));   // the rose keeps its weights for the next selection
        var one = WindEPWExtractor.SelectSignificantSectors(rose, maxScenarios: 1);
        Assert.Equal(1f, Assert.Single(one).FrequencyWeight, 4);
        Assert.Equal(3, WindEPWExtractor.SelectSignificantSectors(rose, minCoverage: 0.95f).Count);
    }
}
