using Normero.Features.Urban.Services;
using Rhino.Geometry;

namespace Normero.Features.Urban.Contracts;

/// <summary>
///     Puerto que expone operaciones del dominio Urban a la capa Application.
///
///     Application compone estos servicios via DI — no toca Rhino.Geometry
///     ni Rhino.DocObjects directamente.
/// </summary>
public interface IUrbanContext
{
    // === Plot Metrics ===
    UrbanMetrics CalculateMetrics(
        Curve boundary,
        IEnumerable<Curve> roads,
        IEnumerable<Guid> neighbors,
        double tolerance = 0.01,
        double unitScale = 1.0,
        IEnumerable<double>? roadHalfWidths = null);

    /// <summary>
    /// The tolerance decides which parts of the two curves count as shared.
    /// </summary>
    double SharedBoundaryLength(Curve curve1, Curve curve2, double tolerance);
    /// <summary>
    /// The cache must be cleared whenever plot geometry changes outside CalculateMetrics.
    /// </summary>
    void ClearMetricsCache();

    // === Block Generation ===
    Task<List<BlockGenerationResult>> GenerateBlocksAsync(
        List<PlotWithTypology> plots,
        IProgress<BlockGenerationProgress>? progress = null,
        CancellationToken cancellationToken = default,
        double unitScale = 1.0);

    /// <summary>
    /// This clears the block cache separately from the metrics cache. Each one has to be cleared on
    /// its own.
    /// </summary>
    void ClearBlockCache();
}
