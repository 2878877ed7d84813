/*
 * A sealed singleton facade that forwards each urban call unchanged to the UrbanMetricsService or
 * BlockGeneratorService singleton, so callers use IUrbanContext instead of those services
 * directly.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Normero.Features.Urban.Services;

namespace Normero.Features.Urban.Contracts
{
    /// <summary>
    /// Facade for urban metrics and block generation.
    /// </summary>
    public sealed class UrbanContext : IUrbanContext
    {
        public static IUrbanContext Instance { get; } = new UrbanContext();

        private UrbanContext() { }

        /// <summary>
        /// The defaults (tolerance 0.01, unitScale 1.0, null half-widths) are passed straight
        /// through, so the metrics service decides what a null roadHalfWidths means.
        /// </summary>
        public UrbanMetrics CalculateMetrics(
            Curve boundary,
            IEnumerable<Curve> roads,
            IEnumerable<Guid> neighbors,
            double tolerance = 0.01,
            double unitScale = 1.0,
            IEnumerable<double> roadHalfWidths = null)
        {
            return UrbanMetricsService.Instance.Calculate(
                boundary, roads, neighbors, tolerance, unitScale, roadHalfWidths);
        }

        public double SharedBoundaryLength(Curve curve1, Curve curve2, double tolerance)
        {
            return UrbanMetricsService.Instance.SharedBoundaryLength(curve1, curve2, tolerance);
        }

        /// <summary>
        /// Clears only the metrics cache; generated blocks are cleared separately through
        /// ClearBlockCache.
        /// </summary>
        public void ClearMetricsCache()
        {
            UrbanMetricsService.Instance.ClearCache();
        }

        /// <summary>
        /// Returns the service's task without awaiting it, so any exception or cancellation
        /// surfaces from that task.
        /// </summary>
        public System.Threading.Tasks.Task<List<BlockGenerationResult>> GenerateBlocksAsync(
            List<PlotWithTypology> plots,
            IProgress<BlockGenerationProgress> progress = null,
            System.Threading.CancellationToken cancellationToken = default,
            double unitScale = 1.0)
        {
            return BlockGeneratorService.Instance.GenerateBlocksAsync(
                plots, progress, cancellationToken, unitScale);
        }

        public void ClearBlockCache()
        {
            BlockGeneratorService.Instance.ClearCache();
        }
    }
}
