#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Normero.Features.Evolution.Fitness;

/// <summary>
/// ASE — Annual Sunlight Exposure per IES LM-83 (and EN 17037 over-exposure cap).
///
/// Preferred path:
///     over-exposed = sensors with ≥ <see cref="AseOverExposureHours"/> h of ≥
///                    <see cref="AseOverExposureLux"/> lux over the simulated year
///     score = 1 − over-exposed / total sensors
///
/// Sensor matrices are injected via <see cref="IlluminanceResolver"/>; the fitness pipeline keeps
/// <see cref="IFitnessComponent"/> pure and never imports Rhino. If no resolver is supplied, or the
/// resolver returns <see langword="null"/>, we fall back to the legacy per-floor heuristic
/// (raw annual-sunlight-hours vs <see cref="OverExposureThreshold"/>).
/// </summary>
public class AseFitness : IFitnessComponent
{
    /// <summary>LM-83 over-exposure illuminance threshold (lux). Sensors at or above this are counted.</summary>
    public const float AseOverExposureLux = 1000f;

    /// <summary>LM-83 over-exposure hour cap (hours/year). A sensor is over-exposed when it reaches this many hours above the threshold.</summary>
    public const int AseOverExposureHours = 250;

    /// <summary>
    /// Neutral filler returned when no data is available (surfaces missing, resolver not wired,
    /// or matrix/proxy empty). <b>Never</b> returns <c>0</c> — a zero would poison the scalarized
    /// fitness for every genome that happens to lack baking this generation.
    /// </summary>
    public const double NeutralScore = 0.5;

    /// <summary>
    /// Optional resolver that returns per-sensor cumulative annual hours. When null (or when the
    /// resolver returns <c>null</c>), the fitness falls back to the neutral score. Wired from the Rhino layer.
    /// </summary>
    public static Func<System.Guid, float[]>? SunlightHoursResolver { get; set; }

    /// <summary>
    /// Optional resolver returning a sensors × hours illuminance matrix (lux). Preferred over
    /// <see cref="SunlightHoursResolver"/> because ASE requires the ≥1000 lux threshold check,
    /// which cannot be derived from cumulative hours alone.
    /// </summary>
    public static Func<System.Guid, float[][]>? IlluminanceResolver { get; set; }

    /// <summary>
    /// Optional diagnostic logger. When set, detail messages (e.g., resolver returned null for a
    /// given baked surface) are forwarded so the user can see why ASE fell back to the proxy.
    /// Kept optional so non-Rhino test fixtures don't need to provide one.
    /// </summary>
    public static Action<string>? DebugLog { get; set; }

    public string Name => "ASE (Annual Sunlight Exposure, IES LM-83)";

    /// <summary>
    /// <see cref="FitnessCost.Expensive"/>: the primary path reads baked sensor matrices
    /// (see <see cref="IlluminanceResolver"/>); the fallback path reads proxy hours attached
    /// to geometric surfaces.
    /// </summary>
    public FitnessCost Cost => FitnessCost.Expensive;

    /// <summary>
    /// Per-surface over-exposure threshold (fallback path only): total annual hours above which
    /// a floor is considered over-exposed. Ignored when a real ASE matrix is available via
    /// <see cref="IlluminanceResolver"/>.
    /// </summary>
    public float OverExposureThreshold { get; set; } = 6f;

    public Task<double[]> EvaluateBatchAsync(
        IReadOnlyList<Dictionary<string, object>> plotMetrics,
        CancellationToken ct = default)
    {
        double[] scores = new double[plotMetrics.Count];
        for (int i = 0; i < plotMetrics.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            scores[i] = ScoreFromDictionary(plotMetrics[i], OverExposureThreshold);
        }
        return Task.FromResult(scores);
    }

    /// <summary>
    /// Computes ASE (or fallback) for a single plot. Exposed <c>internal</c> so tests can drive it
    /// directly without spinning up the whole <see cref="IFitnessComponent"/> async pipeline.
    /// </summary>
    internal static double ScoreFromDictionary(Dictionary<string, object>? m, float threshold)
    {
        // A plot without surface ids cannot be matched to baked data, so it gets the neutral score
        // rather than 0.
        if (m is null || !m.TryGetValue("surface_ids", out var o) || o is null) return NeutralScore;

        // The static resolvers are copied into locals once so the whole plot is scored against the
        // same pair even if they are reassigned mid-evaluation.
        var hoursResolver = SunlightHoursResolver;
        var matrixResolver = IlluminanceResolver;
        if (hoursResolver is null && matrixResolver is null) return NeutralScore;

        // Ids arrive as one comma-separated string; blank entries are dropped and unparseable ones
        // are skipped further down.
        var idStrings = (o.ToString() ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries);
        if (idStrings.Length == 0) return NeutralScore;

        double weightedSum = 0;
        long totalWeight = 0;
        bool anyData = false;

        foreach (var s in idStrings)
        {
            // A malformed id skips only that surface; the remaining surfaces are still scored.
            if (!System.Guid.TryParse(s.Trim(), out var gid)) continue;

            // Preferred path: real ASE from the 2D sensor matrix (LM-83 proper).
            var matrix = matrixResolver?.Invoke(gid);
            if (matrix is { Length: > 0 })
            {
                int sensors = matrix.Length;
                double ase = ComputeAseScoreFromMatrix(matrix, AseOverExposureLux, AseOverExposureHours);
                // Weighting by sensor count lets large surfaces count more, e.g. 0.9 over 100
                // sensors and 0.5 over 10 gives 95/110 ≈ 0.86, not 0.7.
                weightedSum += ase * sensors;
                totalWeight += sensors;
                anyData = true;
                continue;
            }

            // Legacy proxy path: one heat-map hours array per surface.
            if (matrixResolver is not null)
            {
                // Matrix resolver wired but returned null — we're falling back to the proxy, which
                // has a different semantic (hours threshold vs lux-hours ASE). Log per surface.
                DebugLog?.Invoke($"AseFitness: illuminance resolver returned null for surface {gid}; falling back to proxy.");
            }

            var hours = hoursResolver?.Invoke(gid);
            // A surface with no data from either resolver adds no weight instead of dragging the
            // average toward zero.
            if (hours is null || hours.Length == 0) continue;

            // Proxy path: compares cumulative hours with OverExposureThreshold, not lux over
            // hours.
            double score = ComputeAseScore(hours, threshold);
            weightedSum += score * hours.Length;
            totalWeight += hours.Length;
            anyData = true;
        }

        // Neutral score, not 0, when no surface produced any data.
        if (!anyData || totalWeight == 0) return NeutralScore;

        // Return the raw fraction of sensors/floors that ARE compliant (0..1).
        return weightedSum / totalWeight;
    }

    /// <summary>
    /// Proxy ASE score for a single surface: compliant FRACTION across its sensors (0..1).
    /// 1.0 means no sensor is at or above the threshold (good), 0.0 means every sensor is (bad).
    /// NaN readings are skipped. Null or empty input returns <see cref="NeutralScore"/>.
    /// </summary>
    public static double ComputeAseScore(float[] hours, float threshold)
    {
        if (hours is null || hours.Length == 0) return NeutralScore;

        long total = 0;
        long over = 0;
        for (int i = 0; i < hours.Length; i++)
        {
            float h = hours[i];
            // NaN readings are left out of the denominator as well, so they neither pass nor fail.
            if (float.IsNaN(h)) continue;
            total++;
            if (h >= threshold) over++;
        }

        // Reached when every reading is NaN.
        if (total == 0) return NeutralScore;
        // Example: 10 valid readings, 3 at or above the threshold gives 1 − 3/10 = 0.7.
        return 1.0 - (double)over / total;
    }

    /// <summary>
    /// ASE compliance fraction for a sensors × hours illuminance matrix. A sensor is over-exposed
    /// when it receives ≥ <paramref name="overLux"/> lux in at least <paramref name="overHours"/>
    /// samples. Returns 1 − over-exposure fraction (0..1 where 1.0 = no sensor over-exposed),
    /// consistent with <see cref="ComputeAseScore"/>. Null or empty input returns
    /// <see cref="NeutralScore"/>, never 0.
    /// </summary>
    public static double ComputeAseScoreFromMatrix(float[][] matrix, float overLux, int overHours)
    {
        if (matrix is null || matrix.Length == 0) return NeutralScore;

        int n = matrix.Length;
        int over = 0;
        for (int i = 0; i < n; i++)
        {
            float[] row = matrix[i];
            // A null row is still counted in n, so it acts as a compliant sensor.
            if (row is null) continue;

            int overCount = 0;
            for (int j = 0, l = row.Length; j < l; j++)
            {
                float lux = row[j];
                // A sample counts only when it is at or above overLux; NaN samples never count.
                if (float.IsNaN(lux) || lux < overLux) continue;
                overCount++;
            }
            // Example: a row with 250 samples at ≥1000 lux hits the 250-hour cap and counts as
            // over-exposed; 249 does not.
            if (overCount >= overHours) over++;
        }

        double oveFrac = (double)over / n;
        // 1 − over-exposure fraction = compliance; higher = better.
        return 1.0 - oveFrac;
    }
}
