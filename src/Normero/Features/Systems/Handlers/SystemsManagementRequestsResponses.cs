namespace Normero.Features.Systems.Handlers;

/// <summary>
/// Request for listing systems
/// </summary>
public class ListSystemsRequest : SystemsBaseRequest
{
}

/// <summary>
/// Request for retrieving plot metrics.
/// </summary>
public class GetPlotMetricsRequest : SystemsBaseRequest
{
}

/// <summary>
/// Request for computing plot metrics.
/// </summary>
public class ComputePlotMetricsRequest : SystemsBaseRequest
{
}

/// <summary>
/// Response for compute-plot-metrics command.
/// </summary>
public class ComputePlotMetricsResponse : SystemsBaseResponse
{
    /// <summary>
    /// Number of plots whose metrics were written by this run.
    /// </summary>
    public int UpdatedCount { get; set; }
}

/// <summary>
/// Plot metrics item for get-plot-metrics response.
/// </summary>
public class PlotMetricsItem
{
    /// <summary>
    /// Empty rather than null when no id is set.
    /// </summary>
    public string PlotId { get; set; } = "";
    /// <summary>
    /// Values are typed as object, so each metric may serialize as a number, string or other value.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, object> Metrics { get; set; } = new();
}

/// <summary>
/// Response for get-plot-metrics command.
/// </summary>
public class GetPlotMetricsResponse : SystemsBaseResponse
{
    /// <summary>
    /// Empty list, not null, when there are no plots.
    /// </summary>
    public System.Collections.Generic.List<PlotMetricsItem> Plots { get; set; } = new();
}
