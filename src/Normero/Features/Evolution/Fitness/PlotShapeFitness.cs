using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Normero.Features.Evolution.Fitness;

/// <summary>
/// Fitness component for plot shape quality.
/// Optimizes toward rectangular-ish plots (not necessarily strict rectangles)
/// with good frontage. Avoids extremely elongated or flag-shaped plots.
/// </summary>
public class PlotShapeFitness : IFitnessComponent
{
    public string Name => "Plot Shape";
    public FitnessCost Cost => FitnessCost.Cheap;

    /// <summary>Maximum acceptable aspect ratio (longest/shortest side of bbox).</summary>
    public double MaxAspectRatio { get; set; } = 5.0;

    /// <summary>Weight for aspect ratio score.</summary>
    public double AspectWeight { get; set; } = 0.5;

    /// <summary>Weight for rectangularity score.</summary>
    public double RectangularityWeight { get; set; } = 0.3;

    /// <summary>Weight for frontage score.</summary>
    public double FrontageWeight { get; set; } = 0.2;

    public Task<double[]> EvaluateBatchAsync(IReadOnlyList<Dictionary<string, object>> plotMetrics, CancellationToken ct = default)
    {
        double[] scores = new double[plotMetrics.Count];

        for (int i = 0; i < plotMetrics.Count; i++)
        {
            var m = plotMetrics[i];

            // Aspect ratio: perfect = 1.0 (square). Penalty for extreme elongation.
            double ar = ToDouble(m, "aspect_ratio", 1.0);
            // Map [1, MaxAspectRatio] → [1.0, 0.0] (linear penalty)
            double arScore = ar <= 1.0 ? 1.0 : ar >= MaxAspectRatio ? 0.0 : 1.0 - (ar - 1.0) / (MaxAspectRatio - 1.0);

            // Rectangularity: already 0-1 from GeometryEngine
            double rect = ToDouble(m, "rectangularity", 0.5);
            double rectScore = Math.Max(0, Math.Min(1, rect));

            // Frontage: binary flag — 1.0 if plot has frontage, 0.0 if landlocked
            double hasFrontage = ToDouble(m, "has_frontage", 1.0);
            // Used as is without clamping, so a value outside 0..1 passes straight into the score.
            double frontageScore = hasFrontage; // direct 0 or 1

            // The default weights sum to 1.0, so the result stays in 0..1 when every input does.
            scores[i] = arScore * AspectWeight + rectScore * RectangularityWeight + frontageScore * FrontageWeight;
        }

        return Task.FromResult(scores);
    }

    private static double ToDouble(Dictionary<string, object> d, string key, double fallback = 0)
    {
        if (!d.TryGetValue(key, out var val)) return fallback;
        return Convert.ToDouble(val);
    }
}
