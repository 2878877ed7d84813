namespace Normero.Features.Semantic.Graph
{
    /// <summary>
    /// Kinds of relationship an edge of the spatial graph can carry; an edge holds a weight per
    /// kind it has.
    /// </summary>
    public enum EdgeType
    {
        Adjacency,
        Distance,
        Elevation,
        Material,
        Cluster,
        Correlation,
        PhysicalContact,
        VerticalStack,
        FunctionalRelation,
        VisibilityLine,
        ShadowNeighbor,
        Neighbor,
        Layout,
        ContextContains,
        Terrain
    }
}
