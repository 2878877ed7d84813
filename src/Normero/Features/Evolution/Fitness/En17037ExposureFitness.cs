#nullable enable
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Normero.Features.Evolution.Fitness;

/// <summary>
/// EN 17037-aligned annual-sunlight-hours bucket score.
///
/// Unlike a hard threshold, EN 17037's classification separates insufficient,
/// minimum, recommended and optimal exposure, so many units just below a cut-off
/// no longer look as good as compliant ones.
///
/// Source thresholds: <see cref="En17037Compliance.ClassifySunlightExposure"/> → levels 0..3:
///   * Level 0 (&lt; 2 h)   : insufficient   → score 0.0
///   * Level 1 (2–3 h)     : minimum        → score 0.5
///   * Level 2 (3–4 h)     : recommended    → score 0.75
///   * Level 3 (≥ 4 h)     : optimal        → score 1.0
/// Null / missing key returns <see cref="NeutralScore"/> (0.5) so the scalarized min across
/// objectives is never dragged to zero by a missing metric (mirrors SDA / ASE conventions).
/// </summary>
public class En17037ExposureFitness : IFitnessComponent
{
    /// <summary>Neutral score for missing metrics. Keep at 0.5 like SDA/ASE (no downselection by absence).</summary>
    public const double NeutralScore = 0.5;

    public string Name => "EN 17037 Exposure";
    public FitnessCost Cost => FitnessCost.Cheap;

    public Task<double[]> EvaluateBatchAsync(
        IReadOnlyList<Dictionary<string, object>> plotMetrics,
        CancellationToken ct = default)
    {
        double[] scores = new double[plotMetrics.Count];
        for (int i = 0; i < plotMetrics.Count; i++)
        {
            scores[i] = ScoreFromDictionary(plotMetrics[i]);
        }
        return Task.FromResult(scores);
    }

    internal static double ScoreFromDictionary(Dictionary<string, object>? m)
    {
        // Scores from the maximum sunlight hours only; a missing or null value yields 0.5 so the
        // missing metric does not sink the plot.
        if (m is null || !m.TryGetValue("sunlight_hours_max", out var o) || o is null) return NeutralScore;
        float hours;
        // An unconvertible value is treated as missing instead of failing the batch.
        try { hours = Convert.ToSingle(o); } catch { return NeutralScore; }
        return ScoreForHours(hours);
    }

    /// <summary>Maps a raw hours reading onto the [0,1] bucket score described in the class doc.</summary>
    public static double ScoreForHours(float hours)
    {
        var level = Normero.Features.SunStudy.Core.En17037Compliance.ClassifySunlightExposure(hours);
        return level switch
        {
            Normero.Features.SunStudy.Core.En17037Level.NonCompliant => 0.0,
            Normero.Features.SunStudy.Core.En17037Level.Minimum => 0.5,
            Normero.Features.SunStudy.Core.En17037Level.Medium => 0.75,
            Normero.Features.SunStudy.Core.En17037Level.High => 1.0,
            _ => NeutralScore,
        };
    }
}
