/*
 * Holds feature data for one object, identified by a Guid, as plain settable properties. The data
 * is split into five groups (geometric, cluster, graph, OptiX-named ray counts, and topology) plus
 * an optional flat float vector, and each group is created empty when the record is built.
 */
using System;

namespace Normero.Features.Semantic.Core
{
    public class ContextFeatures
    {
        public Guid ObjectId { get; set; }
        /// <summary>
        /// Each of the five group properties starts as a fresh instance, so a new record can be
        /// filled through its groups without creating them first.
        /// </summary>
        public GeometricFeatures Geometric { get; set; } = new();
        public ClusterFeatures Cluster { get; set; } = new();
        public GraphFeatures Graph { get; set; } = new();
        public OptiXFeatures OptiX { get; set; } = new();
        public TopologyFeatures Topology { get; set; } = new();
        /// <summary>
        /// Unlike the groups, this has no default instance and stays null until one is assigned.
        /// </summary>
        public float[]? FeatureVector { get; set; }
    }

    public class GeometricFeatures
    {
        public double Area { get; set; }
        public double Perimeter { get; set; }
        public double Height { get; set; }
        public double Volume { get; set; }
        public double AspectRatio { get; set; }
        public bool IsThinVertical { get; set; }
    }

    public class ClusterFeatures
    {
        /// <summary>
        /// Nullable, so "no cluster" stays distinct from any cluster number, including 0.
        /// </summary>
        public int? ClusterId { get; set; }
        public int ClusterSize { get; set; }
        public double ClusterAverageHeight { get; set; }
        public ClusterType? ClusterType { get; set; }
        public int? FloorLevel { get; set; }
    }

    public class GraphFeatures
    {
        public int NeighborCount { get; set; }
        public float AverageEdgeWeight { get; set; }
        public int PhysicalContactCount { get; set; }
        public int VerticalStackCount { get; set; }
        public int SemanticSimilarityCount { get; set; }
    }

    public class OptiXFeatures
    {
        public double AverageSurroundingHeight { get; set; }
        public double MaxDrop { get; set; }
        /// <summary>
        /// VisibilityScore and TotalRayCount default to 1.0 and 1 instead of zero, while
        /// OccludedRayCount starts at 0, so a fresh instance reports 0 of 1 rays occluded.
        /// </summary>
        public double VisibilityScore { get; set; } = 1.0;
        public int OccludedRayCount { get; set; }
        public int TotalRayCount { get; set; } = 1;
    }

    public class TopologyFeatures
    {
        public Guid? SpaceId { get; set; }
        public string? SpaceName { get; set; }
        public SpaceType SpaceType { get; set; }
        public double SpaceFloorArea { get; set; }
        public int ConnectedSpacesCount { get; set; }
        public int OpeningsCount { get; set; }
    }
}
