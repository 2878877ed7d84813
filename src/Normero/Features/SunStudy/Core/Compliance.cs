using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Normero.Features.SunStudy.Core;

/// <summary>
/// Sunlight-exposure report: number of grid points reaching each level over the
/// reference period. Daylight-provision is a separate metric, not represented here.
/// </summary>
public readonly struct SunlightExposureReport
{
    public float MaxHours { get; }
    public int PointsMeetingMinimum { get; }
    public int PointsMeetingMedium { get; }
    public int PointsMeetingHigh { get; }
    public En17037Level OverallLevel { get; }
    public int TotalPoints { get; }

    public SunlightExposureReport(
        float maxHours,
        int pointsMeetingMinimum,
        int pointsMeetingMedium,
        int pointsMeetingHigh,
        En17037Level overallLevel,
        int totalPoints)
    {
        MaxHours = maxHours;
        PointsMeetingMinimum = pointsMeetingMinimum;
        PointsMeetingMedium = pointsMeetingMedium;
        PointsMeetingHigh = pointsMeetingHigh;
        OverallLevel = overallLevel;
        TotalPoints = totalPoints;
    }
}

/// <summary>
/// Daylight-provision (DP) report.
/// When no illuminance values were supplied, <see cref="IsStub"/> is true and
/// <see cref="Reason"/> explains why no classification was made.
/// </summary>
public readonly struct DaylightProvisionReport
{
    public En17037Level OverallLevel { get; }
    public float FractionMeetingMinimum { get; }
    public float FractionMeetingMedium { get; }
    public float FractionMeetingHigh { get; }
    public int TotalPoints { get; }
    public bool IsStub { get; }

    public string Reason { get; }

    public DaylightProvisionReport(
        En17037Level overallLevel,
        float fractionMeetingMinimum,
        float fractionMeetingMedium,
        float fractionMeetingHigh,
        int totalPoints,
        bool isStub,
        string reason)
    {
        OverallLevel = overallLevel;
        FractionMeetingMinimum = fractionMeetingMinimum;
        FractionMeetingMedium = fractionMeetingMedium;
        FractionMeetingHigh = fractionMeetingHigh;
        TotalPoints = totalPoints;
        IsStub = isStub;
        Reason = reason ?? string.Empty;
    }
}

/// <summary>
/// EN 17037 classification rules.
///
/// SUNLIGHT EXPOSURE (SE) — direct sunlight measure:
/// - Class    hours/day
/// - Minimum  1.5  hours (Class 1)
/// - Medium   3.0  hours (Class 2)
/// - High     4.0  hours (Class 3)
///
/// DAYLIGHT PROVISION (DP) — illuminance:
/// - Class    lux
/// - Minimum  300
/// - Medium   500
/// - High     750
/// - Point fraction target: 0.5 (50% of area)
/// </summary>
public static class En17037Compliance
{
    public const float MinimumHours = 1.5f;
    public const float MediumHours = 3.0f;
    public const float HighHours = 4.0f;

    public const float MinimumLux = 300f;
    public const float MediumLux = 500f;
    public const float HighLux = 750f;

    public const float PointFractionTarget = 0.5f;
    public const float DefaultDaylightHourFraction = 0.5f;
    /// <summary>
    /// EN 17037 reference day (spring equinox).
    /// </summary>
    public static readonly DateTime ReferenceDayMonthDay = new DateTime(2001, 3, 21);

    /// <summary>
    /// NaN counts as non-compliant because every comparison with NaN is false.
    /// </summary>
    public static En17037Level ClassifySunlightExposure(float hoursAtReferencePoint)
    {
        if (float.IsNaN(hoursAtReferencePoint) || hoursAtReferencePoint < MinimumHours)
        {
            return En17037Level.NonCompliant;
        }
        if (hoursAtReferencePoint >= HighHours)
        {
            return En17037Level.High;
        }
        if (hoursAtReferencePoint >= MediumHours)
        {
            return En17037Level.Medium;
        }
        return En17037Level.Minimum;
    }

    /// <summary>
    /// Sunlight-exposure classification over a per-point hours buffer.
    /// Reports the max point and the number of points meeting each level;
    /// the overall level is the highest level reached by any point.
    /// </summary>
    public static SunlightExposureReport ClassifySurfaceSunlightExposure(float[] perPointHours)
    {
        // Null or empty input reports zero points, so GridPointCount in the report becomes 0.
        if (perPointHours is null || perPointHours.Length == 0)
        {
            return new SunlightExposureReport(0f, 0, 0, 0, En17037Level.NonCompliant, 0);
        }

        float max = 0f;
        int minCount = 0;
        int mediumCount = 0;
        int highCount = 0;
        for (int i = 0; i < perPointHours.Length; i++)
        {
            float h = perPointHours[i];
            // NaN points are skipped but still counted in TotalPoints, which uses the full array
            // length.
            if (float.IsNaN(h))
            {
                continue;
            }
            if (h > max)
            {
                max = h;
            }
            // The levels are cumulative: a point at 4 hours is counted in all three tallies.
            if (h >= MinimumHours)  { minCount++; }
            if (h >= MediumHours)   { mediumCount++; }
            if (h >= HighHours)     { highCount++; }
        }

        // One point at the High level is enough for an overall High, unlike daylight provision,
        // which needs a fraction of points.
        En17037Level overall = highCount > 0
            ? En17037Level.High
            : (mediumCount > 0 ? En17037Level.Medium : (minCount > 0 ? En17037Level.Minimum : En17037Level.NonCompliant));

        return new SunlightExposureReport(max, minCount, mediumCount, highCount, overall, perPointHours.Length);
    }

    /// <summary>
    /// Daylight-provision classification.
    /// A null or empty `perPointIlluminanceLux` reports `IsStub = true` with `NonCompliant` overall.
    /// Otherwise the fraction of points at or above MinimumLux / MediumLux / HighLux is
    /// compared against `pointFractionTarget`.
    /// </summary>
    public static DaylightProvisionReport ClassifyDaylightProvision(
        float[]? perPointIlluminanceLux,
        float pointFractionTarget = 0.5f)
    {
        if (perPointIlluminanceLux is null || perPointIlluminanceLux.Length == 0)
        {
            return new DaylightProvisionReport(
                En17037Level.NonCompliant,
                0f, 0f, 0f,
                0,
                isStub: true,
                reason: "requires illuminance calibration (DiffuseIrradiance → lux not yet wired)");
        }

        int total = perPointIlluminanceLux.Length;
        int minCount = 0, mediumCount = 0, highCount = 0;
        for (int i = 0; i < total; i++)
        {
            float lux = perPointIlluminanceLux[i];
            // NaN and negative readings meet no level but stay in the denominator, lowering every
            // fraction.
            if (float.IsNaN(lux) || lux < 0f) { continue; }
            if (lux >= MinimumLux) { minCount++; }
            if (lux >= MediumLux)  { mediumCount++; }
            if (lux >= HighLux)    { highCount++; }
        }

        float fractionMin    = (float)minCount    / total;
        float fractionMedium = (float)mediumCount / total;
        float fractionHigh   = (float)highCount   / total;

        En17037Level overall;
        // Checked from High down, so the first level reached by at least the target fraction wins.
        // For example, 60% at 500 lux with 40% at 750 gives Medium.
        if (fractionHigh >= pointFractionTarget)
        {
            overall = En17037Level.High;
        }
        else if (fractionMedium >= pointFractionTarget)
        {
            overall = En17037Level.Medium;
        }
        else if (fractionMin >= pointFractionTarget)
        {
            overall = En17037Level.Minimum;
        }
        else
        {
            overall = En17037Level.NonCompliant;
        }

        return new DaylightProvisionReport(overall, fractionMin, fractionMedium, fractionHigh, total, isStub: false, reason: string.Empty);
    }
}

/// <summary>
/// Compliance report aggregating EN 17037 sunlight exposure and daylight
/// provision results for an analysis run. Serializable as a single JSON line.
/// </summary>
public class ComplianceReport
{
    /// <summary>
    /// Unique ID for this compliance record.
    /// </summary>
    public string ReportId { get; set; } = Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// UTC timestamp of when this report was generated.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Optional cross-reference to the analysis run that produced this report.
    /// </summary>
    public string? AnalysisRunId { get; set; }

    /// <summary>
    /// EN 17037 reference day.
    /// </summary>
    public DateTime ReferenceDay { get; set; } = En17037Compliance.ReferenceDayMonthDay;

    /// <summary>
    /// Site latitude.
    /// </summary>
    public double Latitude { get; set; }

    /// <summary>
    /// Site longitude.
    /// </summary>
    public double Longitude { get; set; }

    /// <summary>
    /// Number of grid points (per-point hours buffer length).
    /// </summary>
    public int GridPointCount { get; set; }

    /// <summary>
    /// Number of surfaces in the multi-surface analysis.
    /// </summary>
    public int SurfaceCount { get; set; }

    /// <summary>
    /// Overall EN 17037 sunlight-exposure classification across the surface set.
    /// </summary>
    public En17037Level SunlightExposureLevel { get; set; }

    /// <summary>
    /// Maximum direct-sun hours any single grid point receives.
    /// </summary>
    public float SunlightMaxHours { get; set; }

    /// <summary>
    /// Per-level point tallies: [0] = minimum threshold met,
    /// [1] = medium, [2] = high. Identical to Sunlight Exposure
    /// `pointsMeetingMinimum / Medium / High`.
    /// </summary>
    public int[] PointCountByLevel { get; set; } = new int[3];

    /// <summary>
    /// Whether the daylight-provision side was actually classified.
    /// </summary>
    public bool DaylightProvisionAvailable { get; set; }

    /// <summary>
    /// Overall daylight provision level, meaningless when
    /// <see cref="DaylightProvisionAvailable"/> is false.
    /// </summary>
    public En17037Level DaylightProvisionLevel { get; set; }

    /// <summary>
    /// Stub reason string surfaced from `DaylightProvisionReport.Reason`;
    /// null when the daylight side was classified.
    /// </summary>
    public string? DaylightProvisionReason { get; set; }

    /// <summary>
    /// Per-level DP point fractions (same indexing as `PointCountByLevel`):
    /// [0] = 300 lux met fraction, [1] = 500 lux, [2] = 750 lux.
    /// Null when DP is stubbed.
    /// </summary>
    public float[]? DaylightFractionByLevel { get; set; }

    /// <summary>
    /// Serializes the report as a single JSON line (no newlines).
    /// </summary>
    public string ToJsonLine()
    {
        // Defaults are omitted, so a NonCompliant level (0), zero coordinates and null fields are
        // all dropped from the JSON.
        var options = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };
        return JsonSerializer.Serialize(this, options);
    }

    /// <summary>
    /// Builds a report from per-point sunlight hours and per-point illuminance values.
    /// </summary>
    public static ComplianceReport Create(
        float[] perPointSunlightHours,
        float[] perPointIlluminanceLux,
        double latitude,
        double longitude,
        int surfaceCount,
        string? analysisRunId = null)
    {
        var se = En17037Compliance.ClassifySurfaceSunlightExposure(perPointSunlightHours);
        // Empty illuminance data still yields a report, with the daylight side marked unavailable
        // instead of failing.
        var dp = En17037Compliance.ClassifyDaylightProvision(perPointIlluminanceLux);

        return new ComplianceReport
        {
            AnalysisRunId = analysisRunId,
            Latitude = latitude,
            Longitude = longitude,
            GridPointCount = se.TotalPoints,
            SurfaceCount = surfaceCount,
            SunlightExposureLevel = se.OverallLevel,
            SunlightMaxHours = se.MaxHours,
            PointCountByLevel = new[]
            {
                se.PointsMeetingMinimum,
                se.PointsMeetingMedium,
                se.PointsMeetingHigh
            },
            DaylightProvisionAvailable = !dp.IsStub,
            DaylightProvisionLevel = dp.OverallLevel,
            DaylightProvisionReason = dp.IsStub ? dp.Reason : null,
            DaylightFractionByLevel = dp.IsStub
                ? null
                : new[]
                {
                    dp.FractionMeetingMinimum,
                    dp.FractionMeetingMedium,
                    dp.FractionMeetingHigh
                }
        };
    }
}
