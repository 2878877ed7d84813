using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Normero.Features.Evolution.Fitness;

/// <summary>
/// Fitness component for spatial quality of the plot subdivision.
/// Evaluates enclosure ratio, solar orientation, and passive volume ratio
/// to ensure plots have good spatial relationships.
/// </summary>
public class SpatialFitness : IFitnessComponent
{
    public string Name => "Spatial Quality";
    public FitnessCost Cost => FitnessCost.Cheap;

    /// <summary>Weight for enclosure ratio score (width vs height).</summary>
    public double EnclosureWeight { get; set; } = 0.3;

    /// <summary>Weight for solar orientation score.</summary>
    public double SolarWeight { get; set; } = 0.4;

    /// <summary>Weight for passive volume ratio.</summary>
    public double PvrWeight { get; set; } = 0.3;

    /// <summary>Ideal enclosure ratio for maximum score.</summary>
    public double IdealEnclosure { get; set; } = 1.5;

    public Task<double[]> EvaluateBatchAsync(IReadOnlyList<Dictionary<string, object>> plotMetrics, CancellationToken ct = default)
    {
        double[] scores = new double[plotMetrics.Count];

        for (int i = 0; i < plotMetrics.Count; i++)
        {
            var m = plotMetrics[i];

            // Enclosure: score drops linearly with distance from the ideal ratio.
            double enclosure = ToDouble(m, "enclosure_ratio");
            double enclosureDist = Math.Abs(enclosure - IdealEnclosure);
            // Example: with an ideal of 1.5, a ratio of 2.25 scores 0.5. A ratio of 0 or 3 scores
            // 0; a missing key reads as 0 and also scores 0.
            double enclosureScore = Math.Max(0, 1.0 - enclosureDist / IdealEnclosure);

            // Solar: raw orientation score
            double solar = ToDouble(m, "solar_orientation_score");

            // PVR: already normalized 0-1
            double pvr = ToDouble(m, "pvr");

            // Solar and PVR are not clamped, so the sum stays in 0..1 only if those inputs do.
            scores[i] = enclosureScore * EnclosureWeight + solar * SolarWeight + pvr * PvrWeight;
        }

        return Task.FromResult(scores);
    }

    private static double ToDouble(Dictionary<string, object> d, string key)
    {
        if (!d.TryGetValue(key, out var val)) return 0;
        return Convert.ToDouble(val);
    }
}
