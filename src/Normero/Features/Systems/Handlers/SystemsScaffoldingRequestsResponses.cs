using System.Collections.Generic;

namespace Normero.Features.Systems.Handlers;

/// <summary>
/// Request for auto-cluster-buildings command.
/// </summary>
public class AutoClusterBuildingsRequest : SystemsBaseRequest
{
    /// <summary>
    /// Nullable so an omitted value can be told apart from zero.
    /// </summary>
    public double? ClusterRadius { get; set; }
    /// <summary>
    /// Null when the caller does not supply a margin.
    /// </summary>
    public double? PlotMargin { get; set; }
    public string? ClusterCurveId { get; set; }
}

/// <summary>
/// Response for auto-cluster-buildings command.
/// </summary>
public class AutoClusterBuildingsResponse : SystemsBaseResponse
{
    public int PlotsCreated { get; set; }
    public int ClustersCreated { get; set; }
    /// <summary>
    /// Ids of the clusters created, empty when none were made.
    /// </summary>
    public List<string> ClusterIds { get; set; } = new();
}
