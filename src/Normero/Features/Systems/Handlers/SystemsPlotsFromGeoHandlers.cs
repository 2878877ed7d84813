namespace Normero.Features.Systems.Handlers;

/// <summary>
/// Request for create-plots-from-geo command.
/// </summary>
public class CreatePlotsFromGeoRequest : SystemsBaseRequest
{
    /// <summary>
    /// Clustering radius.
    /// </summary>
    public double? ClusterRadius { get; set; }
}

/// <summary>
/// Response for create-plots-from-geo command.
/// </summary>
public class CreatePlotsFromGeoResponse : SystemsBaseResponse
{
    /// <summary>
    /// Count of plots created; zero when nothing was created.
    /// </summary>
    public int CreatedCount { get; set; }
}
