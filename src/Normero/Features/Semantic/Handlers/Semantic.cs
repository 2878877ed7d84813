/*
 * Data carriers for the cluster endpoints. A compute request names object ids, and the compute and
 * get responses pair a success flag and error text with a list of per-cluster aggregates. Each
 * aggregate holds land, plot, unit and Gfa totals, Far, coverage and floor averages, a quality
 * score and a JSON typology list. The get-data and road-metrics requests carry no fields.
 */
using System.Collections.Generic;

namespace Normero.Features.Semantic.Handlers;

public class ComputeClusterRequest
{
    public List<string>? ObjectIds { get; set; }
}

public class ComputeClusterResponse
{
    public bool Success { get; set; }

    public string? Error { get; set; }

    public List<ClusterAggregateDto>? Clusters { get; set; }
}

/// <summary>
/// Per-cluster performance and demographic aggregates.
/// </summary>
public class ClusterAggregateDto
{
    /// <summary>
    /// Defaults to an empty string, so a newly built DTO starts with a non-null id; Name gets no
    /// such initializer.
    /// </summary>
    public string ObjectId { get; set; } = "";

    public string Name { get; set; }

    public double TotalLandArea { get; set; }

    public int TotalPlots { get; set; }

    public int TotalUnits { get; set; }

    public double TotalGfa { get; set; }

    public double AvgFar { get; set; }

    public double AvgCoverage { get; set; }

    public double AvgFloors { get; set; }

    public double UrbanQualityScore { get; set; }

    /// <summary>JSON-serialized typology breakdown.</summary>
    public string TypologyBreakdown { get; set; } = "[]";
}

public class GetClusterDataRequest
{
}

public class GetClusterDataResponse
{
    public bool Success { get; set; }

    public string? Error { get; set; }

    public List<ClusterAggregateDto>? Clusters { get; set; }
}

public class GetRoadMetricsRequest
{
}
