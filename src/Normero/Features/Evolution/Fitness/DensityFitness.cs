using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Normero.Features.Evolution.Fitness;

/// <summary>
/// Density fitness: evaluates plot density against a configurable target FAR/GSI.
/// The closer FAR and GSI are to their targets, the higher the score.
/// </summary>
public class DensityFitness : IFitnessComponent
{
    public string Name => "Density";
    public FitnessCost Cost => FitnessCost.Cheap;

    /// <summary>Target FAR for maximum fitness score.</summary>
    public double TargetFar { get; set; } = 2.0;

    /// <summary>Target GSI for maximum fitness score.</summary>
    public double TargetGsi { get; set; } = 0.35;

    /// <summary>Weight applied to the FAR sub-score.</summary>
    public double FarWeight { get; set; } = 0.6;

    /// <summary>Weight applied to the GSI sub-score.</summary>
    public double GsiWeight { get; set; } = 0.4;

    public Task<double[]> EvaluateBatchAsync(
        IReadOnlyList<Dictionary<string, object>> plotMetrics,
        CancellationToken ct = default)
    {
        double[] scores = new double[plotMetrics.Count];

        for (int i = 0; i < plotMetrics.Count; i++)
        {
            var m = plotMetrics[i];
            double far = ToDouble(m, "far");
            double gsi = ToDouble(m, "gsi");

            // Score based on how close FAR/GSI are to target
            double farScore = 1.0 - Math.Min(1.0, Math.Abs(far - TargetFar) / TargetFar);
            // Dividing by the target assumes TargetFar and TargetGsi are non-zero. Min caps the
            // error at 1, so a FAR of 5 against a target of 2 scores 0, not negative.
            double gsiScore = 1.0 - Math.Min(1.0, Math.Abs(gsi - TargetGsi) / TargetGsi);

            // With the default weights, FAR 2.0 and GSI 0.175 give 1×0.6 + 0.5×0.4 = 0.8.
            scores[i] = farScore * FarWeight + gsiScore * GsiWeight;
        }

        return Task.FromResult(scores);
    }

    private static double ToDouble(Dictionary<string, object> d, string key)
    {
        // A missing key reads as 0, which scores 0 for that term.
        if (!d.TryGetValue(key, out var val)) return 0;
        return Convert.ToDouble(val);
    }
}
