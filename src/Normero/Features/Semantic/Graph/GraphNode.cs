using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Normero.Features.Semantic.Graph
{
    /// <summary>
    /// Represents a node in the spatial graph.
    /// Each node corresponds to a scene object.
    /// </summary>
    public class GraphNode
    {
        /// <summary>
        /// Object ID from the scene.
        /// </summary>
        public Guid ObjectId { get; set; }

        /// <summary>
        /// Bounding box of the object.
        /// </summary>
        public BoundingBox BoundingBox { get; set; }

        /// <summary>
        /// Centroid of the object.
        /// </summary>
        public Point3d Centroid { get; set; }

        /// <summary>
        /// Cluster ID if the object belongs to a cluster.
        /// </summary>
        public int? ClusterId { get; set; }

        /// <summary>
        /// Space ID if the object belongs to a spatial unit.
        /// </summary>
        public Guid? SpaceId { get; set; }

        /// <summary>
        /// Metadata from semantic segmentation or other sources.
        /// </summary>
        public Dictionary<string, object> Metadata { get; set; } = new Dictionary<string, object>();
    }
}
