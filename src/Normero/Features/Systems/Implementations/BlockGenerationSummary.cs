using Normero.Core.Infrastructure.Services;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Normero.Features.Systems.Core;
using Normero.Features.Systems.Services;
using Normero.Features.Systems.Visualization;
using Normero.Features.Urban.Services;

namespace Normero.Features.Systems.Implementations
{
    /// <summary>
    /// Result of a generation run: counts, diagnostics and data captured during generation.
    /// </summary>
    public record BlockGenerationSummary
    {
        /// <summary>
        /// False means the run failed; Error then carries the message and the counts may still
        /// reflect partial progress.
        /// </summary>
        public bool Success { get; init; }
        public string? Error { get; init; }
        public int GeneratedCount { get; init; }
        public int ErrorCount { get; init; }
        /// <summary>
        /// Null when no diagnostics were gathered; the handler passes null through to its response
        /// rather than an empty array.
        /// </summary>
        public IReadOnlyList<string>? Diagnostics { get; init; }

        /// <summary>
        /// Per-plot compute metrics keyed by the selected superplot Guid.
        /// </summary>
        public Dictionary<Guid, Normero.Features.Urban.Services.PlotComputeMetrics>? PlotMetrics { get; init; }

        /// <summary>
        /// The seed used for generation.
        /// </summary>
        public int UsedSeed { get; init; }

        /// <summary>
        /// Plots collected during generation, cached for a later evolution pass.
        /// </summary>
        public List<PlotWithTypology>? CachedPlotsForEvolution { get; init; }
    }
}
