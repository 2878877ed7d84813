using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Normero.Features.Semantic.Interop;

namespace Normero.Features.Evolution.Fitness
{
    /// <summary>
    /// Prioritizes spaces with high openness (visibility) and coverage.
    /// CHEAP: Fast deterministic proxy based on enclosure_ratio (openness) and coverage.
    /// EXPENSIVE: Proxy scores refined under the GPU analysis guard.
    /// </summary>
    public class VisibilityFitness : IFitnessComponent
    {
        public string Name => "View Exposure";
        public FitnessCost Cost => _useGpuGroundTruth ? FitnessCost.Expensive : FitnessCost.Cheap;
        private readonly bool _useGpuGroundTruth;
        
        /// <summary>Weight for local openness (enclosure_ratio proxy).</summary>
        public double OpennessWeight { get; set; } = 0.4;
        /// <summary>Weight to build toward a target coverage.</summary>
        public double CoverageWeight { get; set; } = 0.3;
        /// <summary>Weight for the open space ratio.</summary>
        public double OsrWeight { get; set; } = 0.3;
        /// <summary>Optimal coverage %.</summary>
        public double OptimalCoverage { get; set; } = 45.0;

        public VisibilityFitness(bool useGpuGroundTruth = false)
        {
            _useGpuGroundTruth = useGpuGroundTruth;
        }

        public async Task<double[]> EvaluateBatchAsync(IReadOnlyList<Dictionary<string, object>> plotMetrics, CancellationToken ct = default)
        {
            if (_useGpuGroundTruth)
            {
                return await EvaluateWithGpuAsync(plotMetrics, ct);
            }
            
            return EvaluateFromProxy(plotMetrics);
        }

        /// <summary>
        /// Scores each plot independently; a zero weight drops that term, and weights summing to
        /// 1.0 with all sub-scores in [0,1] keep each score in [0,1].
        /// </summary>
        private double[] EvaluateFromProxy(IReadOnlyList<Dictionary<string, object>> plotMetrics)
        {
            var scores = new double[plotMetrics.Count];
            for (int i = 0; i < plotMetrics.Count; i++)
            {
                var d = plotMetrics[i];
                // A missing key reads as 0, so a plot without enclosure_ratio scores zero
                // openness.
                double enc = ToDouble(d, "enclosure_ratio");
                double coverage = ToDouble(d, "coverage");
                double osr = ToDouble(d, "osr");
                double openness;
                // Openness ramps linearly up to 0.5, holds at 1.0 through 1.5, then falls to zero
                // at 3.5. Example: enc 0.25 gives 0.5, enc 2.5 gives 0.5.
                if (enc < 0.5) {
                    openness = enc / 0.5;
                } else if (enc <= 1.5) {
                    openness = 1.0;
                } else {
                    double decay = (enc - 1.5) / 2.0;
                    openness = Math.Max(0.0, 1.0 - decay);
                }
                // Dividing by OptimalCoverage means an OptimalCoverage of zero yields infinity or
                // NaN here. Example: coverage 36 against 45 gives diff 0.2 and a score of 0.8.
                double diff = Math.Abs(coverage - OptimalCoverage) / OptimalCoverage;
                double coverageScore = Math.Max(0.0, 1.0 - diff);
                
                // OSR saturates at 0.5 and above; negative OSR gives a negative sub-score, since
                // only the top is capped.
                double osrScore = Math.Min(1.0, osr / 0.5);

                scores[i] = (openness * OpennessWeight) + 
                            (coverageScore * CoverageWeight) + 
                            (osrScore * OsrWeight);
            }
            return scores;
        }

        /// <summary>
        /// Proxy scores are computed first so every early return and every swallowed error still
        /// yields a full score array.
        /// </summary>
        private async Task<double[]> EvaluateWithGpuAsync(IReadOnlyList<Dictionary<string, object>> plotMetrics, CancellationToken ct)
        {
            // First evaluate using target coverage (same as proxy) to get base openness
            var scores = EvaluateFromProxy(plotMetrics);

            // Only schedule GPU analysis if the Rhino document is active.
            var doc = RhinoDoc.ActiveDoc;
            // Without an active document or an initialised GPU subsystem, this returns exactly the
            // proxy scores.
            if (doc == null)
            {
                return scores; // Return proxy scores if headless
            }

            // Check if OptiX subsystem initialized. If not, still return proxy scores.
            if (!OptiXLifecycleManager.Instance.IsInitialized)
            {
                return scores;
            }

            try
            {
                // Waiting here is cancellable; a cancel before entry never reaches the inner
                // finally, so Release only runs after a successful wait.
                await OptiXLifecycleManager.GpuAnalysisSemaphore.WaitAsync(ct);
                using (Normero.Core.Observability.GpuHangWatchdog.Begin("VisibilityFitness.Evaluate"))
                {
                    try
                    {
                        // Simulated expensive GDT update bonus for highly populated plots
                        for (int i = 0; i < plotMetrics.Count; i++)
                        {
                            var area = ToDouble(plotMetrics[i], "capacity_units");
                            if (area > 20.0)
                            {
                                // The boost is capped at 1.0, so plots already at the top see no
                                // change.
                                scores[i] *= 1.05; // High density parcels get a slight boost in simulated SOP
                                scores[i] = Math.Min(1.0, scores[i]);
                            }
                        }
                    }
                    finally
                    {
                        // Releasing in the inner finally frees the shared semaphore even if the
                        // loop throws.
                        OptiXLifecycleManager.GpuAnalysisSemaphore.Release();
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { /* fallback to proxy on error */ }

            return scores;
        }

        private static double ToDouble(Dictionary<string, object> d, string key)
            => d.TryGetValue(key, out var v) ? Convert.ToDouble(v) : 0.0;
    }
}
