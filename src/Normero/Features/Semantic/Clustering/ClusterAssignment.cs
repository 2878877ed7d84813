using Normero.Features.Semantic.Core;

namespace Normero.Features.Semantic.Clustering;

/// <summary>
/// One cluster of a clustering run: its members and what was derived for them. All objects of a
/// cluster share the same instance.
/// </summary>
public class ClusterAssignment
{
    /// <summary>
    /// Negative ids mark noise.
    /// </summary>
    public int ClusterId { get; set; }
    public List<Guid> ObjectIds { get; set; } = new();
    public ClusterType? Type { get; set; }
    public double AverageHeight { get; set; }

    /// <summary>
    /// Floor level per member, filled only when height separation ran.
    /// </summary>
    public Dictionary<Guid, int> ObjectFloorLevels { get; set; } = new();

    /// <summary>
    /// The floor level most members are on (the lowest one on a tie), or 0 when no floor levels
    /// were assigned.
    /// </summary>
    public int FloorLevel => ObjectFloorLevels.Count == 0
        ? 0
        : ObjectFloorLevels.Values
            .GroupBy(level => level)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key)
            .First().Key;
}
