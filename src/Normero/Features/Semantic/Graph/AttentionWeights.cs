using System;

namespace Normero.Features.Semantic.Graph
{
    /// <summary>
    /// Attention weights for graph attention networks
    /// Simplified implementation
    /// </summary>
    public class AttentionWeights
    {
        /// <summary>
        /// Compute attention weights for graph edges based on semantic similarity
        /// </summary>
        public static void ComputeAttentionWeights(SpatialGraph graph)
        {
            foreach (var edge in graph.GetAllEdges())
            {
                // This overwrites any earlier AttentionWeight on every edge, so repeated calls
                // give the same result for an unchanged graph.
                edge.AttentionWeight = ComputeEdgeAttention(edge, graph);
            }
        }
        
        private static float ComputeEdgeAttention(GraphEdge edge, SpatialGraph graph)
        {
            var source = graph.GetNode(edge.SourceId);
            var target = graph.GetNode(edge.TargetId);
            
            // An edge whose endpoint is missing from the graph scores 0 instead of throwing.
            if (source == null || target == null) return 0f;
            
            float attention = 0f;
            
            // Adjacency provides highest attention
            if (edge.EdgeWeights.ContainsKey(EdgeType.Adjacency))
            {
                // These multipliers (2.0, 1.5, 1.0, 0.5) set the ranking between edge types. Edge
                // types absent from EdgeWeights add nothing.
                attention += edge.EdgeWeights[EdgeType.Adjacency] * 2.0f;
            }
            
            // Elevation and material similarities
            if (edge.EdgeWeights.ContainsKey(EdgeType.Elevation))
            {
                attention += edge.EdgeWeights[EdgeType.Elevation] * 1.5f;
            }
            
            if (edge.EdgeWeights.ContainsKey(EdgeType.Material))
            {
                attention += edge.EdgeWeights[EdgeType.Material] * 1.0f;
            }
            
            // Distance has lower weight
            if (edge.EdgeWeights.ContainsKey(EdgeType.Distance))
            {
                attention += edge.EdgeWeights[EdgeType.Distance] * 0.5f;
            }
            
            // Normalize by total weight
            var totalWeight = edge.GetTotalWeight();
            // When the total weight is zero or negative the weighted sum is returned undivided, so
            // it is still subject to the cap below.
            if (totalWeight > 0)
            {
                attention /= totalWeight;
            }
            
            // Only the upper end is clamped. With Adjacency 1.0 and Distance 0.5 the sum is
            // 1.0*2.0 + 0.5*0.5 = 2.25, and if GetTotalWeight returns 1.5 the score is 1.5, capped
            // to 1.0. Negative edge weights pass through unclamped.
            return Math.Min(1.0f, attention);
        }
        
        /// <summary>
        /// Apply learned attention (placeholder for ML integration)
        /// </summary>
        public static void ComputeLearnedAttentionWeights(SpatialGraph graph, object? model = null)
        {
            // In a full implementation, this would use a trained GAT model
            // Here, we use rule-based attention weights
            
            ComputeAttentionWeights(graph);
        }
    }
}
