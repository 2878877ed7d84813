namespace Normero.Features.Systems.Handlers;

/// <summary>
/// Request for bake-plots command.
/// </summary>
public class BakePlotsRequest : SystemsBaseRequest
{
}

/// <summary>
/// Response for bake-plots command.
/// </summary>
public class BakePlotsResponse : SystemsBaseResponse
{
}

/// <summary>
/// Request for clear-plot-preview command.
/// </summary>
public class ClearPlotPreviewRequest : SystemsBaseRequest
{
}

/// <summary>
/// Response for clear-plot-preview command.
/// </summary>
public class ClearPlotPreviewResponse : SystemsBaseResponse
{
}

/// <summary>
/// Request for bake-roads command.
/// </summary>
public class BakeRoadsRequest : SystemsBaseRequest
{
}

/// <summary>
/// Response for bake-roads command.
/// </summary>
public class BakeRoadsResponse : SystemsBaseResponse
{
    /// <summary>Number of lane curves baked.</summary>
    public int BakedLaneCount { get; set; }
}

/// <summary>
/// Request for bake-blocks command.
/// </summary>
public class BakeBlocksRequest : SystemsBaseRequest
{
}

/// <summary>
/// Response for bake-blocks command.
/// </summary>
public class BakeBlocksResponse : SystemsBaseResponse
{
    /// <summary>Number of blocks baked.</summary>
    public int BakedCount { get; set; }

    /// <summary>Number of plots baked with the blocks.</summary>
    public int BakedPlotsCount { get; set; }
}
