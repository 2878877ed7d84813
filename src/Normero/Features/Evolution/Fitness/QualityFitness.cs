using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Normero.Features.Evolution.Fitness;

/// <summary>
/// Fitness component for urban quality score.
/// Rewards plots with quality attributes (front/rear position, equal width, good aspect ratio).
/// </summary>
public class QualityFitness : IFitnessComponent
{
    public string Name => "Urban Quality";
    public FitnessCost Cost => FitnessCost.Cheap;

    public Task<double[]> EvaluateBatchAsync(
        IReadOnlyList<Dictionary<string, object>> plotMetrics,
        CancellationToken ct = default)
    {
        double[] scores = new double[plotMetrics.Count];

        for (int i = 0; i < plotMetrics.Count; i++)
        {
            double quality = ToDouble(plotMetrics[i], "urban_quality_score");
            // Out-of-range inputs are not clamped, so 120 gives 1.2 and a missing key gives 0.
            scores[i] = quality / 100.0; // Normalize 0–100 to 0–1
        }

        return Task.FromResult(scores);
    }

    private static double ToDouble(Dictionary<string, object> d, string key)
    {
        if (!d.TryGetValue(key, out var val)) return 0;
        return Convert.ToDouble(val);
    }
}
