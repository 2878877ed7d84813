using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Normero.Features.Evolution.Fitness;

/// <summary>
/// Fitness component targeting a specific Gross Floor Area.
/// Score = 1 - |actualGfa - targetGfa| / targetGfa.
/// </summary>
public class GfaFitness : IFitnessComponent
{
    public string Name => "GFA";
    public FitnessCost Cost => FitnessCost.Cheap;

    /// <summary>Target GFA in m². Set to 0 to disable (uses maximize behavior).</summary>
    public double TargetGfa { get; set; }

    /// <summary>Maximum achievable GFA for normalization when TargetGfa=0.</summary>
    public double MaxReferenceGfa { get; set; } = 100_000;

    public Task<double[]> EvaluateBatchAsync(
        IReadOnlyList<Dictionary<string, object>> plotMetrics,
        CancellationToken ct = default)
    {
        double[] scores = new double[plotMetrics.Count];

        for (int i = 0; i < plotMetrics.Count; i++)
        {
            double gfa = ToDouble(plotMetrics[i], "gfa");

            // Any non-positive target switches to maximize mode, so a negative value acts like 0.
            if (TargetGfa > 0)
            {
                // Target-seeking mode: score = 1 - relative error
                scores[i] = 1.0 - Math.Min(1.0, Math.Abs(gfa - TargetGfa) / TargetGfa);
            }
            else
            {
                // Maximize mode: score = normalized against a reference max
                scores[i] = gfa > 0 ? Math.Min(1.0, Math.Log(1 + gfa) / Math.Log(1 + MaxReferenceGfa)) : 0.0;
            }
        }

        return Task.FromResult(scores);
    }

    private static double ToDouble(Dictionary<string, object> d, string key)
    {
        if (!d.TryGetValue(key, out var val)) return 0;
        return Convert.ToDouble(val);
    }
}
