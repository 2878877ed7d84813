using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Normero.Features.Semantic.Graph
{
    /// <summary>
    /// Represents an edge (relationship) between two objects in the spatial graph.
    /// </summary>
    public class GraphEdge
    {
        /// <summary>
        /// Source object ID.
        /// </summary>
        public Guid SourceId { get; set; }

        /// <summary>
        /// Target object ID.
        /// </summary>
        public Guid TargetId { get; set; }

        /// <summary>
        /// Weights for each edge type.
        /// Maps EdgeType to weight value.
        /// </summary>
        public Dictionary<EdgeType, float> EdgeWeights { get; set; } = new Dictionary<EdgeType, float>();

        /// <summary>
        /// Attention weight of the edge.
        /// </summary>
        public float AttentionWeight { get; set; } = 1f;

        /// <summary>
        /// Indicates if the edge is directed (e.g., physical contact) or undirected (e.g., semantic similarity).
        /// </summary>
        public bool IsDirected { get; set; } = false;

        /// <summary>
        /// Direction vector from source to target (for directed edges).
        /// </summary>
        public Vector3d Direction { get; set; }

        /// <summary>
        /// Shared boundary length - characterizes party walls and edges alignment.
        /// </summary>
        public double SharedBoundaryLength { get; set; } = 0.0;

        /// <summary>
        /// Overlap area in the XY plane - characterizes footprint intersection.
        /// </summary>
        public double OverlapArea { get; set; } = 0.0;

        /// <summary>
        /// Relative vertical offset/load path access (Z_target - Z_source).
        /// </summary>
        public double VerticalOffset { get; set; } = 0.0;

        /// <summary>
        /// Gets the total weight (sum of all edge weights).
        /// </summary>
        public float GetTotalWeight()
        {
            // Adding weights of different types lets several weak relations reach the confidence
            // threshold together.
            float total = 0f;
            foreach (var weight in EdgeWeights.Values)
                total += weight;
            return total;
        }

        /// <summary>
        /// Creates a reverse edge (target -> source).
        /// </summary>
        public GraphEdge Reverse()
        {
            // The weights dictionary is copied so changes to the reverse edge do not affect the
            // original. Direction and VerticalOffset are negated to describe target to source.
            return new GraphEdge
            {
                SourceId = TargetId,
                TargetId = SourceId,
                EdgeWeights = new Dictionary<EdgeType, float>(EdgeWeights),
                IsDirected = IsDirected,
                Direction = -Direction,
                SharedBoundaryLength = SharedBoundaryLength,
                OverlapArea = OverlapArea,
                VerticalOffset = -VerticalOffset, // Inverse offset
                AttentionWeight = AttentionWeight
            };
        }
    }
}
