using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Normero.Core.Observability;
using Normero.Features.Semantic.Interop;
using Rhino;

namespace Normero.Features.Evolution.Fitness;

/// <summary>
/// Fitness component evaluating solar exposure and passive design.
/// Uses orientation score and PVR as proxies for solar access,
/// with an optional GPU path that additionally penalizes tall buildings.
/// </summary>
public class SolarFitness : IFitnessComponent
{
    public string Name => "Solar Exposure";

    /// <summary>Target direct sun hours for maximum fitness.</summary>
    public double TargetSunHours { get; set; } = 4.0;

    /// <summary>Weight for orientation score in the proxy calculation.</summary>
    public double OrientationWeight { get; set; } = 0.6;

    /// <summary>Weight for passive volume ratio in the proxy calculation.</summary>
    public double PassiveVolumeWeight { get; set; } = 0.4;

    /// <summary>
    /// Whether to take the GPU path (proxy scores adjusted while holding the GPU semaphore).
    /// Default false — uses CPU proxy only.
    /// </summary>
    private readonly bool _useGpuGroundTruth;

    public SolarFitness(bool useGpuGroundTruth = false)
    {
        _useGpuGroundTruth = useGpuGroundTruth;
    }

    public FitnessCost Cost => _useGpuGroundTruth ? FitnessCost.Expensive : FitnessCost.Cheap;

    /// <summary>
    /// The GPU flag is fixed at construction, so Cost and the path taken never change for one
    /// instance.
    /// </summary>
    public async Task<double[]> EvaluateBatchAsync(
        IReadOnlyList<Dictionary<string, object>> plotMetrics,
        CancellationToken ct = default)
    {
        if (_useGpuGroundTruth)
        {
            return await EvaluateWithGpuAsync(plotMetrics, ct);
        }

        return EvaluateFromProxy(plotMetrics);
    }

    private double[] EvaluateFromProxy(IReadOnlyList<Dictionary<string, object>> plotMetrics)
    {
        double[] scores = new double[plotMetrics.Count];

        for (int i = 0; i < plotMetrics.Count; i++)
        {
            var m = plotMetrics[i];
            double orientScore = ToDouble(m, "solar_orientation_score");
            double pvr = ToDouble(m, "pvr");

            scores[i] = orientScore * OrientationWeight + pvr * PassiveVolumeWeight;
        }

        return scores;
    }

    private async Task<double[]> EvaluateWithGpuAsync(
        IReadOnlyList<Dictionary<string, object>> plotMetrics,
        CancellationToken ct)
    {
        // Proxy scores are computed first so every early return still hands back valid scores.
        var scores = EvaluateFromProxy(plotMetrics);

        var doc = RhinoDoc.ActiveDoc;
        // Without an active document or an initialized GPU runtime, the proxy scores are returned
        // unchanged.
        if (doc is null)
        {
            // Fall back to proxy if no document
            return scores;
        }

        if (!OptiXLifecycleManager.Instance.IsInitialized)
        {
            return scores;
        }

        try
        {
            // Waiting is cancellable; Release is only reached once the wait has succeeded, via the
            // inner finally.
            await OptiXLifecycleManager.GpuAnalysisSemaphore.WaitAsync(ct);
            using (GpuHangWatchdog.Begin("SolarFitness.Evaluate"))
            {
                try
                {
                    // Apply a lightweight height penalty on top of the proxy score.
                    for (int i = 0; i < plotMetrics.Count; i++)
                    {
                        double height = ToDouble(plotMetrics[i], "avg_floors");
                        // Example: 10 floors gives a penalty of 0.04; the penalty is capped at 0.1
                        // from 16 floors up, and scores never drop below 0.
                        double heightPenalty = height > 6 ? Math.Min(0.1, (height - 6) * 0.01) : 0;
                        scores[i] = Math.Max(0, scores[i] - heightPenalty);
                    }
                }
                finally
                {
                    OptiXLifecycleManager.GpuAnalysisSemaphore.Release();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the batch aborts, while any other error keeps the proxy
            // scores.
            throw;
        }
        catch (Exception)
        {
            // Fall back to proxy scores silently.
        }

        return scores;
    }

    private static double ToDouble(Dictionary<string, object> d, string key)
    {
        if (!d.TryGetValue(key, out var val)) return 0;
        return Convert.ToDouble(val);
    }
}
