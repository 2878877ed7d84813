namespace Normero.Features.Semantic.Graph
{
    /// <summary>
    /// Settings of the spatial graph build (EdgeDetector and GraphModelService). Distances are in
    /// model units.
    /// </summary>
    public class GraphConfig
    {
        /// <summary>
        /// Pairs whose centroids are farther apart get no edge.
        /// </summary>
        public double MaxEdgeDistance { get; set; } = 50.0;
        public double PhysicalContactThreshold { get; set; } = 0.5;
        public double SemanticSimilarityDistanceThreshold { get; set; } = 20.0;
        public double VerticalStackThreshold { get; set; } = 10.0;
        public double VerticalStackHorizontalThreshold { get; set; } = 2.0;

        /// <summary>
        /// Edges whose summed weight stays below this are dropped.
        /// </summary>
        public float MinEdgeConfidence { get; set; } = 0.1f;

        public bool CreateClusterEdges { get; set; } = true;
        public bool CreateFunctionalEdges { get; set; } = true;
        public bool CreateVisibilityEdges { get; set; } = true;
        public bool UsePreciseOverlap { get; set; } = false;
        public bool EnableSpatialOptimization { get; set; } = true;
    }
}
