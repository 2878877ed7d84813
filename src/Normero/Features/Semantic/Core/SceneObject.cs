/*
 * Holds per-object scene data in SceneObjectRecord and scores how alike two records are with
 * SemanticSimilarity.Compute. Compute rates five attributes (layer index, material index, object
 * type, height and user strings) each from 0 to 1. It weights each rating by the optional
 * ClusterConfig, or by the default constants, and divides the weighted sum by the total weight, so
 * non-negative weights keep the result between 0 and 1.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normero.Features.Semantic.Core
{

    public class SceneObjectRecord
    {
        public Guid ObjectId { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Compute compares this with plain string equality, so case and spelling must match
        /// exactly.
        /// </summary>
        public string ObjectType { get; set; } = string.Empty;
        public string LayerName { get; set; } = string.Empty;
        public string MaterialName { get; set; } = string.Empty;
        /// <summary>
        /// Compute reads this dictionary without a null check, so it must stay non-null; the
        /// initializer gives an empty one.
        /// </summary>
        public Dictionary<string, string> UserStrings { get; set; } = new();
        public BoundingBox BoundingBox { get; set; }
        public Point3d Centroid { get; set; }
        public double MinHeight { get; set; }
        public double MaxHeight { get; set; }
        /// <summary>
        /// Compute uses this value, not MinHeight or MaxHeight, when comparing heights.
        /// </summary>
        public double Height { get; set; }
        /// <summary>
        /// Compute matches layers by this index, not by LayerName.
        /// </summary>
        public int LayerIndex { get; set; }
        /// <summary>
        /// Null means unknown: if either record has no index, Compute scores material similarity as
        /// a neutral 0.5.
        /// </summary>
        public int? MaterialIndex { get; set; }
        public int? ClusterId { get; set; }
        public Guid? SpaceId { get; set; }

        // Preprocessing fields
        public bool IsThinVertical { get; set; }
        public Point3d NormalizedCentroid { get; set; }
        public BoundingBox NormalizedBoundingBox { get; set; }

        // Optional features
        public double? Area { get; set; }
        public double? Volume { get; set; }
        public OptiXFeatures OptiXFeatures { get; set; }
    }

    public static class SemanticSimilarity
    {
        // Default weights (used when no config is provided or config weights are null)
        private const double DefaultWeightLayer = 1.0;
        private const double DefaultWeightMaterial = 0.8;
        private const double DefaultWeightObjectType = 1.0;
        private const double DefaultWeightHeight = 0.6;
        private const double DefaultWeightUserStrings = 0.4;

        public static double Compute(SceneObjectRecord obj1, SceneObjectRecord obj2)
        {
            return Compute(obj1, obj2, null);
        }

        /// <summary>
        /// Computes semantic similarity using configurable weights.
        /// Weights are loaded from ClusterConfig, enabling project-specific tuning.
        /// </summary>
        public static double Compute(SceneObjectRecord obj1, SceneObjectRecord obj2, Normero.Features.Semantic.Clustering.ClusterConfig config)
        {
            // A null config, or a null weight in it, falls back to the defaults. Example with
            // defaults: same layer (1.0×1.0), one material index missing (0.5×0.8), same type
            // (1.0×1.0), heights 2 and 3 (1−1/3 ≈ 0.667, ×0.6 = 0.4) and no user strings on either
            // side (0.5×0.4) give 3.0 / 3.8 ≈ 0.79.
            double w_layer = config?.SimilarityWeightLayer ?? DefaultWeightLayer;
            double w_material = config?.SimilarityWeightMaterial ?? DefaultWeightMaterial;
            double w_objectType = config?.SimilarityWeightObjectType ?? DefaultWeightObjectType;
            double w_height = config?.SimilarityWeightHeight ?? DefaultWeightHeight;
            double w_userStrings = config?.SimilarityWeightUserStrings ?? DefaultWeightUserStrings;

            double score = 0.0;
            double totalWeight = 0.0;

            // Layer similarity
            double layerSim = obj1.LayerIndex == obj2.LayerIndex ? 1.0 : 0.0;
            score += layerSim * w_layer;
            totalWeight += w_layer;

            // Material similarity
            double materialSim = 0.5; // default
            if (obj1.MaterialIndex.HasValue && obj2.MaterialIndex.HasValue)
                materialSim = obj1.MaterialIndex.Value == obj2.MaterialIndex.Value ? 1.0 : 0.0;
            score += materialSim * w_material;
            totalWeight += w_material;

            // Object type similarity
            double typeSim = obj1.ObjectType == obj2.ObjectType ? 1.0 : 0.0;
            score += typeSim * w_objectType;
            totalWeight += w_objectType;

            // Height similarity
            double heightDiff = Math.Abs(obj1.Height - obj2.Height);
            double maxHeight = Math.Max(obj1.Height, obj2.Height);
            // When neither height is positive the pair counts as fully similar, which also avoids
            // dividing by zero. The Min cap keeps heights such as 1 and −5 (ratio 6) at a
            // similarity of 0 rather than below it.
            double heightSim = maxHeight > 0 ? 1.0 - Math.Min(1.0, heightDiff / maxHeight) : 1.0;
            score += heightSim * w_height;
            totalWeight += w_height;

            // User strings similarity
            double userSim;
            // Only keys present on both records are compared, and a key on one side alone does not
            // count while at least one key is shared. Example: shared keys A and B, with equal A
            // values and different B values, give 1/2 = 0.5.
            var commonKeys = obj1.UserStrings.Keys.Intersect(obj2.UserStrings.Keys).ToList();
            if (commonKeys.Count > 0)
            {
                var matchCount = commonKeys.Count(key => obj1.UserStrings[key] == obj2.UserStrings[key]);
                userSim = (double)matchCount / commonKeys.Count;
            }
            else if (obj1.UserStrings.Count == 0 && obj2.UserStrings.Count == 0)
            {
                // No user strings on either side counts as neutral; strings on only one side, or
                // on both with no shared key, score 0.
                userSim = 0.5;
            }
            else
            {
                userSim = 0.0;
            }
            score += userSim * w_userStrings;
            totalWeight += w_userStrings;

            // If all weights are zero the division would be undefined, so the score is 0 instead.
            return totalWeight > 0 ? score / totalWeight : 0.0;
        }
    }
}
