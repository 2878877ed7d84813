/*
 * Links two objects when the center of either one's bounding box lies inside the other's box, and
 * scores that pair as fully related.
 */
using System;
using System.Linq;
using Rhino.Geometry;
using Normero.Features.Semantic.Core;

namespace Normero.Features.Semantic.Clustering
{
    public class HierarchicalContainmentRule : IClusteringRule
    {
        public string Name => "HierarchicalContainment";

        public bool ShouldCluster(SceneObjectRecord obj1, SceneObjectRecord obj2)
        {
            var bb1 = obj1.BoundingBox;
            var bb2 = obj2.BoundingBox;

            // Check if one is inside the other (loose check: center contained)
            return bb1.Contains(bb2.Center) || bb2.Contains(bb1.Center);
        }

        public double CalculateAffinity(SceneObjectRecord obj1, SceneObjectRecord obj2)
        {
            // Affinity is binary here: 0 when neither center is contained, 1.0 otherwise, with no
            // partial values.
            if (!ShouldCluster(obj1, obj2))
                return 0;
            
            return 1.0;
        }
    }
}
