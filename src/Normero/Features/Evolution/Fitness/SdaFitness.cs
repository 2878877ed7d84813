#nullable enable
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Normero.Features.Evolution.Fitness;

/// <summary>
/// sDA (Spatial Daylight Autonomy) — fraction of study sensors that receive ≥ 300 lux
/// for at least 50 % of the occupied hours (IES LM-83 / LEED v4.1 definition).
///
/// Preferred path:
///     sDA% = (#sensors with ≥ 50 % daylight hours at ≥ <see cref="SdaTargetLux"/> lux) / total sensors
///
/// Sensor matrices are injected via the fitness pipeline; we keep <see cref="IFitnessComponent"/>
/// pure and never import Rhino. When the matrix resolver is missing (or resolves null), we fall back
/// to a legacy proxy based on sunlight hours; missing data yields the neutral score, NOT 0.
/// Do not relabel the proxy as sDA in any output.
/// </summary>
public class SdaFitness : IFitnessComponent
{
    /// <summary>LM-83 / LEED sDA target illuminance (lux).</summary>
    public const float SdaTargetLux = 300f;

    /// <summary>LM-83 / LEED sDA daylight-hour fraction (50 % of occupied hours).</summary>
    public const double SdaDaylightHourFraction = 0.5;

    /// <summary>
    /// Neutral filler returned when no data is available. Never 0 — a zero would punch
    /// through the scalarized min and let any genome that lacks baking this generation
    /// dominate the front.
    /// </summary>
    public const double NeutralScore = 0.5;

    /// <summary>
    /// Optional resolver returning per-sensor cumulative annual hours. When wired, the fitness
    /// computes a threshold proxy when no illuminance matrix is available.
    /// </summary>
    public static Func<System.Guid, float[]>? SunlightHoursResolver { get; set; }

    /// <summary>
    /// Optional resolver returning a sensors × hours illuminance matrix. Preferred over
    /// <see cref="SunlightHoursResolver"/> because sDA requires the per-sensor ≥50 %-hours-≥-300-lux check.
    /// </summary>
    public static Func<System.Guid, float[][]>? IlluminanceResolver { get; set; }

    /// <summary>
    /// Optional diagnostic logger, wired from the Rhino layer so the user can see why the
    /// fitness fell back to the proxy.
    /// </summary>
    public static Action<string>? DebugLog { get; set; }

    public string Name => "sDA (Spatial Daylight Autonomy, IES LM-83)";

    /// <summary>
    /// <see cref="FitnessCost.Expensive"/>: requires per-shell illuminance matrices (LM-83 sDA);
    /// the fallback path consumes proxy hours.
    /// </summary>
    public FitnessCost Cost => FitnessCost.Expensive;

    /// <summary>Hours threshold for the fallback proxy. Pass-through for tests / callers.</summary>
    public float Threshold { get; set; } = 3f;

    public Task<double[]> EvaluateBatchAsync(
        IReadOnlyList<Dictionary<string, object>> plotMetrics,
        CancellationToken ct = default)
    {
        double[] scores = new double[plotMetrics.Count];

        for (int i = 0; i < plotMetrics.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            scores[i] = ScoreFromDictionary(plotMetrics[i], Threshold);
        }

        return Task.FromResult(scores);
    }

    /// <summary>
    /// Computes sDA (or fallback) for a single plot. Exposed <c>internal</c> for tests.
    /// Returns a value in [0,1] — higher is more compliant. Missing data returns <see cref="NeutralScore"/>.
    /// </summary>
    internal static double ScoreFromDictionary(Dictionary<string, object>? m, float threshold)
    {
        // Same input handling as AseFitness: a missing plot or missing surface_ids yields the
        // neutral score.
        if (m is null || !m.TryGetValue("surface_ids", out var o) || o is null) return NeutralScore;

        // Both resolvers are read once into locals so one plot is never scored against a mix of
        // old and new resolvers.
        var hoursResolver = SunlightHoursResolver;
        var matrixResolver = IlluminanceResolver;
        if (hoursResolver is null && matrixResolver is null) return NeutralScore;

        var idStrings = (o.ToString() ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries);
        if (idStrings.Length == 0) return NeutralScore;

        double weightedSum = 0;
        long totalWeight = 0;
        bool anyData = false;

        foreach (var s in idStrings)
        {
            // A bad id skips only that surface.
            if (!System.Guid.TryParse(s.Trim(), out var gid)) continue;

            // Preferred path: real sDA from the 2D sensor matrix (LM-83 proper).
            var matrix = matrixResolver?.Invoke(gid);
            if (matrix is { Length: > 0 })
            {
                int sensors = matrix.Length;
                double sda = ComputeSdaFractionFromMatrix(matrix, SdaTargetLux, SdaDaylightHourFraction);
                // Weighted by sensor count so the plot score is the fraction across all sensors,
                // not an average of per-surface averages.
                weightedSum += sda * sensors;
                totalWeight += sensors;
                anyData = true;
                continue;
            }

            // Legacy proxy path: one heat-map hours array per surface.
            if (matrixResolver is not null)
            {
                // Matrix resolver present but no data this time ⇒ we are falling back to the
                // proxy. Do not suppress this diagnostic.
                DebugLog?.Invoke($"SdaFitness: illuminance resolver returned null for surface {gid}; falling back to proxy.");
            }

            var hours = hoursResolver?.Invoke(gid);
            // A surface with no data adds no weight, and a plot where no surface has data returns
            // neutral below.
            if (hours is null || hours.Length == 0) continue;

            // Unlike ASE, this proxy counts sensors at or above the threshold as good, and uses
            // Threshold (default 3 h).
            double s2 = ComputeSdaFraction(hours, threshold);
            weightedSum += s2 * hours.Length;
            totalWeight += hours.Length;
            anyData = true;
        }

        if (!anyData || totalWeight == 0) return NeutralScore;

        // Fraction of sensors that satisfy the criterion → [0,1].
        return weightedSum / totalWeight;
    }

    /// <summary>
    /// Legacy threshold proxy: fraction of floors (heat-map vertex points) whose cumulative annual
    /// sunlight hours ≥ <paramref name="threshold"/>. This is NOT sDA in the strict LM-83 sense
    /// (which requires ≥ 300 lux for ≥ half of occupied hours per sensor) — it is a coarse
    /// per-surface approximation used only when no illuminance matrix is available.
    /// Null or empty input returns <see cref="NeutralScore"/>.
    /// </summary>
    public static double ComputeSdaFraction(float[] hours, float threshold)
    {
        if (hours is null || hours.Length == 0) return NeutralScore;

        long total = 0;
        long over = 0;
        for (int i = 0; i < hours.Length; i++)
        {
            float h = hours[i];
            if (float.IsNaN(h)) continue;
            total++;
            if (h >= threshold) over++;
        }

        if (total == 0) return NeutralScore;
        // Example: 8 valid readings, 6 at or above 3 h gives 0.75.
        return (double)over / total;
    }

    /// <summary>
    /// sDA fraction for a sensors × hours illuminance matrix. Returns the fraction of sensors
    /// whose daylight-hour count ≥ <paramref name="daylightFraction"/> × daytime samples, where
    /// "daylight hour" requires ≥ <paramref name="targetLux"/>. Daytime samples are the columns
    /// with at least one positive reading (LM-83 defines sDA over occupied hours).
    /// Returns <see cref="NeutralScore"/> for null/empty input or zero daytime samples.
    /// </summary>
    public static double ComputeSdaFractionFromMatrix(float[][] matrix, float targetLux, double daylightFraction)
    {
        if (matrix is null || matrix.Length == 0) return NeutralScore;

        int sensors = matrix.Length;
        int totalHours = 0;
        for (int i = 0; i < sensors; i++)
        {
            // Rows may differ in length; the longest row sets the number of hour columns scanned.
            if (matrix[i] is { Length: > 0 } row && row.Length > totalHours)
                totalHours = row.Length;
        }
        if (totalHours == 0) return NeutralScore;

        // Only count occupied (daytime) hours for the 50 %-of-occupied-hours threshold.
        int daytimeSampleCount = 0;
        for (int h = 0; h < totalHours; h++)
        {
            bool anyDaylight = false;
            for (int i = 0; i < sensors; i++)
            {
                var row = matrix[i];
                if (row is null || h >= row.Length) continue;
                float lux = row[h];
                if (float.IsNaN(lux)) continue;
                // An hour is daytime if any sensor reads above 0 lux; the inner loop stops at the
                // first one.
                if (lux > 0f) { anyDaylight = true; break; }
            }
            if (anyDaylight) daytimeSampleCount++;
        }
        if (daytimeSampleCount == 0) return NeutralScore;

        // Example: 4,000 daytime columns with a fraction of 0.5 means a sensor needs 2,000 samples
        // at ≥300 lux.
        double daytimeThreshold = daylightFraction * daytimeSampleCount;
        int compliant = 0;
        for (int i = 0; i < sensors; i++)
        {
            var row = matrix[i];
            if (row is null) continue;

            int daylightCount = 0;
            for (int j = 0, l = row.Length; j < l; j++)
            {
                float lux = row[j];
                // Every column of the row is counted, not just the daytime ones; that matches as
                // long as night samples stay under targetLux.
                if (!float.IsNaN(lux) && lux >= targetLux) daylightCount++;
            }
            if (daylightCount >= daytimeThreshold) compliant++;
        }

        // Null rows remain in the denominator, so they count as non-compliant here (the opposite
        // of ASE).
        return (double)compliant / sensors;
    }
}
