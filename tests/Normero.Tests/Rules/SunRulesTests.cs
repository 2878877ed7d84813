using Normero.Core.Geometry;
using Normero.Features.SunStudy.Core;
using Normero.Features.SunStudy.Handlers;
using Normero.Features.SunStudy.Services;
using Rhino.Geometry;
using Xunit;

namespace Normero.Tests.Rules;

/// <summary>The rules the sun-study jobs rest on: sun position, time periods, sky models, EN 17037, grids, diffs.</summary>
public class SunRulesTests
{
    // Reda and Andreas' worked example (Golden, Colorado, 17 October 2003 12:30:30 at UTC-7):
    // zenith 50.11162 deg (elevation 39.888), azimuth 194.34024 deg. And the June solstice of 2024
    // at the Tropic of Cancer, local solar noon: the sun stands in the zenith.
    [Theory]
    [InlineData(2003, 10, 17, 12, 30, 30, -7, 39.742476, -105.1786, 39.888, 194.340, 0.05)]
    [InlineData(2024, 6, 20, 12, 1, 40, 0, 23.44, 0, 90.0, double.NaN, 0.2)]
    public void SolarPositionMatchesAlmanac(int y, int mo, int d, int h, int mi, int s, double tz,
        double lat, double lon, double elevation, double azimuth, double tolerance)
    {
        var local = new DateTime(y, mo, d, h, mi, s);
        var sun = SolarCalculator.Calculate(local, lat, lon, tz);
        Assert.InRange(sun.Elevation, elevation - tolerance, elevation + tolerance);
        if (!double.IsNaN(azimuth)) Assert.InRange(sun.Azimuth, azimuth - tolerance, azimuth + tolerance);
        Assert.Equal(local.AddHours(-tz), sun.DateTime);
        // Direction: east = +X, north = +Y, up = +Z, so the sun's height is sin(elevation).
        Assert.Equal(Math.Sin(sun.Elevation * Math.PI / 180), sun.Direction.Z, 6);
        Assert.Equal(1.0, sun.Direction.Length, 6);

        // Morning sun stands in the east, afternoon sun in the west.
        Assert.True(SolarCalculator.Calculate(new DateTime(2024, 3, 20, 9, 0, 0), 52, 5, 0).Direction.X > 0.5);
        Assert.True(SolarCalculator.Calculate(new DateTime(2024, 3, 20, 15, 0, 0), 52, 5, 0).Direction.X < -0.5);
        Assert.Throws<ArgumentOutOfRangeException>(() => SolarCalculator.Calculate(local, 91, 0, 0));
    }

    [Fact]
    public void TimePeriods()
    {
        var equinox = new DateTime(2024, 3, 20);
        var day = TimePeriodGenerator.GenerateDay(equinox, 0, 0);
        // At the equator on the equinox the sun is up from about 06:07 to 18:07 UTC: 07:00..18:00.
        Assert.Equal(12, day.Count);
        Assert.Equal(7, day[0].DateTime.Hour);
        Assert.True(day.All(p => p.IsDaytime));
        Assert.Equal(24, TimePeriodGenerator.GenerateDay(equinox, 0, 0, onlyDaytime: false).Count);
        var window = TimePeriodGenerator.GenerateDay(equinox, 0, 0, 1, 30, false, 8, 10);
        Assert.Equal(new[] { 7.0, 7.5, 8.0, 8.5 }, window.Select(p => p.DateTime.TimeOfDay.TotalHours));
        Assert.Throws<ArgumentException>(() => TimePeriodGenerator.GenerateDay(equinox, 0, 0, intervalMinutes: 0));

        var cardinal = TimePeriodGenerator.GenerateCardinalDays(2024, 52, 5, onlyDaytime: false);
        Assert.Equal(new[] { 80, 173, 266, 356 }, cardinal.Select(p => p.DateTime.DayOfYear).Distinct());
        Assert.Equal(12, TimePeriodGenerator.GenerateYear(2024, 52, 5, onlyDaytime: false).Select(p => p.DateTime.Month).Distinct().Count());
        // Midsummer days are longer than midwinter days in the north.
        var summer = TimePeriodGenerator.GenerateDay(new DateTime(2024, 6, 21), 52, 5, intervalMinutes: 30);
        var winter = TimePeriodGenerator.GenerateDay(new DateTime(2024, 12, 21), 52, 5, intervalMinutes: 30);
        Assert.InRange(TimePeriodGenerator.GetTotalSunlightHours(summer, 30), 16, 17.5);
        Assert.InRange(TimePeriodGenerator.GetTotalSunlightHours(winter, 30), 7, 8.5);

        var keys = TimePeriodGenerator.ToSunKeys(TimePeriodGenerator.GenerateDay(equinox, 0, 0, onlyDaytime: false));
        Assert.Equal(Enumerable.Range(0, 12), keys.Select(k => k.TimeIndex));
        Assert.Equal((float)day[5].Direction.Z, keys[5].Direction.z, 5);
    }

    [Fact]
    public void SkyAndIlluminanceModels()
    {
        var zenith = new Vector3d(0, 0, 1);
        var horizon = new Vector3d(1, 0, 0.0001);
        // CIE overcast: three times brighter at the zenith than at the horizon; nothing below it.
        Assert.Equal(100.0, DiffuseSkyModel.Luminance(zenith, null, DiffuseSkyModel.SkyType.CIEOvercast, 100), 6);
        Assert.Equal(100.0 / 3, DiffuseSkyModel.Luminance(horizon, null, DiffuseSkyModel.SkyType.CIEOvercast, 100), 1);
        Assert.Equal(0.0, DiffuseSkyModel.Luminance(new Vector3d(0, 0, -1), null, DiffuseSkyModel.SkyType.CIEOvercast, 100));
        // CIE clear: normalised to the zenith, brightest around the sun.
        var sun = SolarCalculator.Calculate(new DateTime(2024, 6, 21, 12, 0, 0), 52, 0, 0);
        Assert.Equal(100.0, DiffuseSkyModel.Luminance(zenith, sun, DiffuseSkyModel.SkyType.CIEClear, 100), 6);
        var nearSun = sun.Direction + new Vector3d(0, 0.05, 0);
        nearSun.Unitize();
        var awayFromSun = new Vector3d(-sun.Direction.X, -sun.Direction.Y, sun.Direction.Z);
        Assert.True(DiffuseSkyModel.Luminance(nearSun, sun, DiffuseSkyModel.SkyType.CIEClear)
                    > 3 * DiffuseSkyModel.Luminance(awayFromSun, sun, DiffuseSkyModel.SkyType.CIEClear));

        // Kasten and Young air mass; beam attenuated by exp(-0.15 T AM).
        Assert.InRange(ClearSkyModel.AirMass(90), 0.99, 1.01);
        Assert.InRange(ClearSkyModel.AirMass(30), 1.99, 2.01);
        Assert.Equal(38.0, ClearSkyModel.AirMass(-1));
        Assert.InRange(ClearSkyModel.ExtraterrestrialIrradiance(1), 1411, 1413);
        Assert.Equal(ClearSkyModel.ExtraterrestrialIrradiance(80) * Math.Exp(-0.375 * ClearSkyModel.AirMass(60)),
            ClearSkyModel.ClearSkyDniAshrae(80, 60), 6);
        Assert.Equal(0.0, ClearSkyModel.ClearSkyDniAshrae(80, 0));
        Assert.Equal(104.5, LuminousEfficacy.DirectBeamEfficacy(30), 6);
        Assert.Equal(150.0, LuminousEfficacy.DiffuseSkyEfficacy(DiffuseSkyModel.SkyType.CIEClear));
        Assert.Equal(11500.0, LuminousEfficacy.IrradianceToIlluminance(100, LuminousEfficacy.OvercastSkyLmW));

        // Hourly illuminance: share of daylight hours at or above a target, and the median lit hour.
        var hourly = new HourlyIlluminance.HourlyIlluminanceResult
        {
            PerPointPerHour = new float[,] { { 0, 100, 300, 500, 700 }, { 0, 0, 0, 0, 0 } },
            DaylightHourCount = 4,
        };
        Assert.Equal(new[] { 0.75f, 0f }, HourlyIlluminance.FractionOfDaylightHoursAbove(hourly, 300));
        Assert.Equal(new[] { 400f, 0f }, HourlyIlluminance.PerPointMedianDaylightLux(hourly));
    }

    [Theory]
    [InlineData(1.49f, En17037Level.NonCompliant)]
    [InlineData(1.5f, En17037Level.Minimum)]
    [InlineData(2.99f, En17037Level.Minimum)]
    [InlineData(3.0f, En17037Level.Medium)]
    [InlineData(4.0f, En17037Level.High)]
    [InlineData(float.NaN, En17037Level.NonCompliant)]
    public void En17037Levels(float hours, En17037Level level)
    {
        Assert.Equal(level, En17037Compliance.ClassifySunlightExposure(hours));

        // Sunlight: one point at a level is enough. Daylight: half of the points must reach it.
        var report = ComplianceReport.Create(new[] { 0.5f, 2f, 3.5f, float.NaN }, new[] { 800f, 600f, 320f, 100f }, 52, 5, 1);
        Assert.Equal(En17037Level.Medium, report.SunlightExposureLevel);
        Assert.Equal(new[] { 2, 1, 0 }, report.PointCountByLevel);
        Assert.Equal(4, report.GridPointCount);
        Assert.True(report.DaylightProvisionAvailable);
        Assert.Equal(En17037Level.Medium, report.DaylightProvisionLevel);
        Assert.Equal(new[] { 0.75f, 0.5f, 0.25f }, report.DaylightFractionByLevel);
        var stub = ComplianceReport.Create(new[] { 5f }, null, 0, 0, 1);
        Assert.False(stub.DaylightProvisionAvailable);
        Assert.Equal(En17037Level.NonCompliant, stub.DaylightProvisionLevel);
    }

    [Fact]
    public void GridGeneration()
    {
        var rect = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(20, 0, 0), new Point3d(20, 10, 0), new Point3d(0, 10, 0), new Point3d(0, 0, 0) });
        var face = Brep.CreatePlanarBreps(rect, 0.001)[0].Faces[0];
        GridGenerator.ClearCache();
        var grid = GridGenerator.GenerateSpacingGridWithCount(face, 5, out var u, out var v);
        // Square 5 m cells: 5 points along the 20 m side, 3 along the 10 m side, rows of U.
        Assert.Equal((5, 3), (u, v));
        Assert.Equal(15, grid.Count);
        Assert.All(grid, p => Assert.Equal(1.0, Math.Abs(p.Normal.Z), 6));
        Assert.True(grid[1].Position.DistanceTo(new Point3d(5, 0, 0)) < 1e-6);
        Assert.True(grid[u].Position.DistanceTo(new Point3d(0, 5, 0)) < 1e-6);

        // Sparse sampling (every 2nd point) and bilinear interpolation back restore a linear field.
        var sparse = GridGenerator.GenerateSparseGrid(grid, 2, u, v);
        Assert.Equal(6, sparse.Count);
        var dense = GridGenerator.InterpolateSparseToDense(sparse.Select(p => (float)(p.Position.X + 2 * p.Position.Y)).ToArray(), 2, u, v);
        Assert.All(grid, p => Assert.Equal(p.Position.X + 2 * p.Position.Y, dense[p.Index], 3));

        // A triangle's heatmap, clipped at its trim: each vertex carries the linear field at its
        // own place, and the clipped edge vertices lie on the trim (x + 2y = 20), not beyond it.
        var triangle = Brep.CreatePlanarBreps(new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(20, 0, 0), new Point3d(0, 10, 0), new Point3d(0, 0, 0) }), 0.001)[0].Faces[0];
        var tg = GridGenerator.GenerateSpacingGridTrimAwareWithEdgeT(triangle, 3, out var tu, out var tv, out var edgeT, out var centre);
        var (heat, values) = HeatmapPresets.BuildWithVertexValues(tg.Select(p => p.Position).ToList(), null, tu, tv,
            tg.Select(p => (float)(p.Position.X + 2 * p.Position.Y)).ToArray(), HeatmapPresets.Sun, null, null,
            validMask: tg.Select(p => p.IsValid).ToList(), edgeBoundaryT: edgeT, cellCentreValid: centre);
        Assert.Equal(heat!.Vertices.Count, values!.Length);
        Assert.All(Enumerable.Range(0, values.Length), i => Assert.Equal(heat.Vertices[i].X + 2 * heat.Vertices[i].Y, values[i], 2));
        Assert.All(Enumerable.Range(tg.Count(p => p.IsValid), heat.Vertices.Count - tg.Count(p => p.IsValid)),
            i => Assert.Equal(20, heat.Vertices[i].X + 2 * heat.Vertices[i].Y, 2));
    }

    [Fact]
    public void SnapshotDiff()
    {
        static SurfaceSnapshotData Surface(Guid id, float[] values, double shift = 0) => new()
        {
            ObjectId = id,
            GridPoints = values.Select((_, i) => new GridGenerator.GridPoint { Position = new Point3d(i + shift, 0, 0), Normal = Vector3d.ZAxis, Index = i }).ToList(),
            Values = values,
            GridU = values.Length,
            GridV = 1,
            SummaryResult = new SunStudyResult { MaxSunlightHours = values.Max() },
        };
        var a = Guid.NewGuid();
        var b = Guid.NewGuid();
        var manager = new SunStudySnapshotManager();
        Assert.False(manager.CaptureToSlot2());
        manager.StoreResult(new AnalysisSnapshot { Surfaces = { [a] = Surface(a, new[] { 4f, 6f, 8f }) } });
        Assert.Null(manager.ComputeDiff());
        Assert.True(manager.CaptureToSlot2());
        Assert.Equal(2, manager.ActiveSlot);

        // Option 2 replaces surface a with less sun at its last point and adds surface b.
        manager.MergeResult(new() { [a] = Surface(a, new[] { 4f, 7f, 5f }), [b] = Surface(b, new[] { 1f }) });
        var diff = manager.ComputeDiff()!;
        Assert.Equal(new[] { 0f, 1f, -3f }, diff.Surfaces[a].DiffValues);
        Assert.Equal((-3f, 3f), (diff.MinDiff, diff.MaxDiff));
        Assert.Equal((1, 0, 1), (diff.MatchedSurfaceCount, diff.Slot1OnlySurfaceCount, diff.Slot2OnlySurfaceCount));
        Assert.Equal(new[] { 4f, 6f, 8f }, manager.GetSnapshot(1)!.Surfaces[a].Values);

        // A grid that moved is matched point by point to the nearest point of slot 1.
        manager.MergeResult(new() { [a] = Surface(a, new[] { 10f, 10f, 10f, 10f }, shift: 0.9) });
        Assert.Equal(new[] { 4f, 2f, 2f, 2f }, manager.ComputeDiff()!.Surfaces[a].DiffValues);

        // A merge landing while a save still walks the active snapshot leaves that walk whole.
        var walked = 0;
        foreach (var _ in manager.GetSnapshot(2)!.Surfaces) { walked++; manager.MergeResult(new() { [Guid.NewGuid()] = Surface(b, new[] { 1f }) }); }
        Assert.Equal((2, 4), (walked, manager.GetSnapshot(2)!.Surfaces.Count));

        manager.Reset();
        Assert.False(manager.HasSlot1 || manager.HasSlot2);
    }
}
