using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Normero.Features.Evolution.Surrogate;

namespace Normero.Features.Evolution.Fitness;

/// <summary>
/// Fitness component gated by a <see cref="SurrogateTrainer"/>.
/// Once the trainer is fitted, reads the selected objective's metric (clamped to 0..1).
/// Returns zeros when the trainer is not yet fitted.
/// </summary>
public class SurrogateFitness : IFitnessComponent
{
    private readonly SurrogateTrainer _trainer;
    private readonly int _objectiveIndex;

    /// <param name="trainer">A <see cref="SurrogateTrainer"/> instance (may not yet be fitted).</param>
    /// <param name="objectiveIndex">
    /// Which objective head to read: 0=FAR, 1=UrbanQuality, 2=Enclosure.
    /// Preferred over a string lookup for compile-time safety.
    /// </param>
    public SurrogateFitness(SurrogateTrainer trainer, int objectiveIndex)
    {
        _trainer = trainer;
        _objectiveIndex = objectiveIndex;
    }

    public string Name => "Surrogate Approximation";

    /// <summary>Far cheaper than a GPU sun study, so <see cref="FitnessCost.Moderate"/>.</summary>
    public FitnessCost Cost => FitnessCost.Moderate;

    /// <inheritdoc />
    public Task<double[]> EvaluateBatchAsync(IReadOnlyList<Dictionary<string, object>> plotMetrics, CancellationToken ct = default)
    {
        // An untrained trainer yields all-zero scores, not a neutral value.
        if (!_trainer.IsTrained || plotMetrics.Count == 0)
        {
            return Task.FromResult(new double[plotMetrics.Count]);
        }

        var scores = new double[plotMetrics.Count];
        for (int i = 0; i < plotMetrics.Count; i++)
        {
            scores[i] = GetMetricValue(plotMetrics[i]);
        }
        return Task.FromResult(scores);
    }

    private double GetMetricValue(Dictionary<string, object> metrics)
    {
        // Any index other than 0–2 falls back to FAR.
        string key = _objectiveIndex switch
        {
            0 => "far",
            1 => "urban_quality_score",
            2 => "enclosure_ratio",
            _ => "far"
        };

        if (metrics.TryGetValue(key, out var val))
        {
            double d = Convert.ToDouble(val);
            // Urban quality is on a 0–100 scale, so it is brought to 0..1 before clamping, as in
            // QualityFitness.
            if (key == "urban_quality_score") d /= 100.0;
            // Raw FAR and enclosure are clamped, so any FAR at or above 1 saturates at 1.
            return Math.Clamp(d, 0, 1);
        }
        return 0;
    }
}
