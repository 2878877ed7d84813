using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Normero.Features.Semantic.Core;
using Normero.Features.Semantic.Interop;

namespace Normero.Features.Semantic.Graph
{
    /// <summary>
    /// Detects spatial relationships (edges) between objects.
    /// Includes geometric edge refinement with precise overlap and semantic adjacency.
    /// </summary>
    public class EdgeDetector
    {
        /// <summary>
        /// Functional relation rules (semantic adjacency).
        /// Maps (typeA, typeB) pairs to relation descriptors.
        /// </summary>
        private static readonly Dictionary<(string, string), string> _functionalPairs = new Dictionary<(string, string), string>
        {
            // Infrastructure and urban fabric
            { ("road", "plot"), "frontage_access" },
            { ("road", "superplot"), "frontage_access" },
            { ("building", "plot"), "containment" },
            { ("building", "superplot"), "containment" },
            { ("parking", "road"), "access_point" },
        };

        // ========== PHASE 5: PARTY WALL TOLERANCE ==========
        /// <summary>
        /// Party wall tolerance: buildings separated by less than this distance are considered adjacent.
        /// Accounts for real-world gaps (utilities, air gaps, setbacks standards).
        /// </summary>
        private const double PartyWallThreshold = 0.3; // 30 cm

        /// <summary>
        /// Detects relationship between two objects.
        /// </summary>
        public GraphEdge DetectEdge(SceneObjectRecord obj1, SceneObjectRecord obj2, GraphConfig config)
        {
            // Check distance
            double distance = obj1.Centroid.DistanceTo(obj2.Centroid);
            // Pairs whose centroids are farther apart than MaxEdgeDistance get no edge at all, so
            // no other rule below can reach them.
            if (distance > config.MaxEdgeDistance)
                return null;

            var edge = new GraphEdge
            {
                SourceId = obj1.ObjectId,
                TargetId = obj2.ObjectId
            };

            // Each detector that fires adds its own weight under its own EdgeType key; a pair with
            // no detection returns null rather than an empty edge.
            bool hasRelationship = false;

            // Detect physical contact
            var contactWeight = DetectPhysicalContact(obj1, obj2, config);
            if (contactWeight.HasValue)
            {
                edge.EdgeWeights[EdgeType.PhysicalContact] = contactWeight.Value;
                hasRelationship = true;
            }

            // Detect vertical stack (piling)
            var stackWeight = DetectVerticalStack(obj1, obj2, config);
            if (stackWeight.HasValue)
            {
                edge.EdgeWeights[EdgeType.VerticalStack] = stackWeight.Value;
                hasRelationship = true;
            }

            // Detect semantic similarity (for correlation edges)
            var similarityWeight = DetectSemanticSimilarity(obj1, obj2, config);
            if (similarityWeight.HasValue)
            {
                edge.EdgeWeights[EdgeType.Correlation] = similarityWeight.Value;
                hasRelationship = true;
            }

            // Cluster edges
            if (config.CreateClusterEdges && obj1.ClusterId.HasValue && obj2.ClusterId.HasValue)
            {
                // Objects that share a cluster always get a fixed weight of 1.0, whatever their
                // distance within MaxEdgeDistance.
                if (obj1.ClusterId.Value == obj2.ClusterId.Value)
                {
                    edge.EdgeWeights[EdgeType.Cluster] = 1.0f;
                    hasRelationship = true;
                }
            }

            // Functional relation (semantic adjacency)
            if (config.CreateFunctionalEdges)
            {
                var functionalWeight = DetectFunctionalRelation(obj1, obj2, config);
                if (functionalWeight.HasValue)
                {
                    edge.EdgeWeights[EdgeType.FunctionalRelation] = functionalWeight.Value;
                    hasRelationship = true;
                }
            }

            // ========== PHASE 5: VISUAL CONNECTIVITY EDGES ==========
            // Visibility edges (line-of-sight between objects via OptiX)
            if (config.CreateVisibilityEdges)
            {
                var visibilityWeight = DetectVisualLineOfSight(obj1, obj2);
                if (visibilityWeight.HasValue)
                {
                    edge.EdgeWeights[EdgeType.VisibilityLine] = visibilityWeight.Value;
                    hasRelationship = true;
                }
            }

            // Geometric features and direction are computed only for pairs that already have at
            // least one weight.
            if (!hasRelationship)
                return null;

            // ========== PHASE 5: COMPUTE GEOMETRIC FEATURES ==========
            ComputeGeometricFeatures(edge, obj1, obj2);

            // Compute direction
            var direction = new Vector3d(
                obj2.Centroid.X - obj1.Centroid.X,
                obj2.Centroid.Y - obj1.Centroid.Y,
                obj2.Centroid.Z - obj1.Centroid.Z);
            // Identical centroids give a zero vector, and Unitize then fails and leaves it
            // unchanged, so Direction can be zero.
            direction.Unitize();
            edge.Direction = direction;

            // Check minimum confidence
            if (edge.GetTotalWeight() < config.MinEdgeConfidence)
                return null;

            // The confidence check uses the sum of all weights, so several weak links can pass
            // together where none would pass alone.
            return edge;
        }

        /// <summary>
        /// Detects physical contact between two objects.
        /// Enhanced with strict spatial validation and precise overlap checks.
        /// </summary>
        private float? DetectPhysicalContact(SceneObjectRecord obj1, SceneObjectRecord obj2, GraphConfig config)
        {
            double distance = obj1.Centroid.DistanceTo(obj2.Centroid);
            
            // Check bounding box overlap
            var bbox1 = obj1.BoundingBox;
            var bbox2 = obj2.BoundingBox;
            
            // Touching faces count as overlap, because the comparisons are strict and equal bounds
            // do not separate the boxes.
            bool boundingBoxesOverlap = !(bbox1.Min.X > bbox2.Max.X || bbox1.Max.X < bbox2.Min.X ||
                                         bbox1.Min.Y > bbox2.Max.Y || bbox1.Max.Y < bbox2.Min.Y ||
                                         bbox1.Min.Z > bbox2.Max.Z || bbox1.Max.Z < bbox2.Min.Z);

            // Only proceed if bounding boxes overlap or centroids are very close
            if (!boundingBoxesOverlap && distance > config.PhysicalContactThreshold)
                return null;

            if (boundingBoxesOverlap)
            {
                // HIGH CONFIDENCE: Bounding boxes overlap
                double overlapVolume = ComputeBoundingBoxOverlap(bbox1, bbox2);
                // Boxes that only touch, or flat boxes, have zero overlap volume; without the
                // precise check they count as contact with the default weight.
                if (overlapVolume <= 0 && !config.UsePreciseOverlap)
                    return 0.5f; // Touching faces or flat objects

                // Check for precise geometric overlap if configured
                if (config.UsePreciseOverlap)
                {
                    // When precise overlap is enabled, its result replaces the volume ratio
                    // completely, and a failed precise check means no contact at all.
                    var preciseOverlap = CheckPreciseOverlap(obj1, obj2);
                    if (!preciseOverlap.HasValue)
                        return null; // Failed precise check
                    return preciseOverlap.Value;
                }

                // Calculate confidence based on overlap volume
                double totalVolume = Math.Min(
                    ComputeBoundingBoxVolume(bbox1),
                    ComputeBoundingBoxVolume(bbox2));
                // A flat box has zero volume; for example, a 10 by 10 by 0 slab still gets 0.5
                // instead of a division by zero.
                if (totalVolume <= 0)
                    return 0.5f; // Default for very small objects

                // The overlap is divided by the smaller box, so a small box fully inside a large
                // one scores 1.0.
                float normalizedOverlap = (float)Math.Min(1.0, overlapVolume / totalVolume);
                return normalizedOverlap;
            }

            // MEDIUM-HIGH CONFIDENCE: Very close proximity (within threshold)
            if (distance <= config.PhysicalContactThreshold)
            {
                // This is reached only when the boxes are disjoint but the centroids lie within
                // the contact threshold.
                return 0.8f; // High confidence based on very close proximity
            }

            return null; // Not in contact
        }

        /// <summary>
        /// Checks for precise geometric overlap using RhinoCommon Mesh-Mesh intersection.
        /// Uses true mesh intersection instead of bounding box approximation.
        /// </summary>
        private float? CheckPreciseOverlap(
            SceneObjectRecord obj1,
            SceneObjectRecord obj2)
        {
            try
            {
                // Geometry is looked up in the active Rhino document by ObjectId, so records whose
                // objects are not in that document never count as precise contact.
                var doc = Rhino.RhinoDoc.ActiveDoc;
                if (doc == null)
                    return null;

                var rhinoObj1 = doc.Objects.FindId(obj1.ObjectId);
                var rhinoObj2 = doc.Objects.FindId(obj2.ObjectId);
                if (rhinoObj1 == null || rhinoObj2 == null)
                    return null;

                var geom1 = rhinoObj1.Geometry;
                var geom2 = rhinoObj2.Geometry;
                if (geom1 == null || geom2 == null)
                    return null;

                // Convert surfaces/polysurfaces to meshes if necessary
                Mesh mesh1 = geom1 as Mesh;
                if (mesh1 == null && (geom1 as Brep ?? Brep.TryConvertBrep(geom1)) is Brep brep1)
                {
                    // The meshes of all Brep faces are joined, so contact on any face is seen.
                    mesh1 = JoinMeshes(Mesh.CreateFromBrep(brep1, MeshingParameters.FastRenderMesh));
                }
                
                Mesh mesh2 = geom2 as Mesh;
                if (mesh2 == null && (geom2 as Brep ?? Brep.TryConvertBrep(geom2)) is Brep brep2)
                {
                    mesh2 = JoinMeshes(Mesh.CreateFromBrep(brep2, MeshingParameters.FastRenderMesh));
                }

                // Geometry that is neither a Mesh nor convertible to a Brep is not meshed
                // here and yields null.
                if (mesh1 == null || mesh2 == null)
                    return null;

                // Perform true mesh intersection
                var intersections = Rhino.Geometry.Intersect.Intersection.MeshMeshAccurate(
                    mesh1, 
                    mesh2, 
                    tolerance: 0.001); // 1mm tolerance

                if (intersections == null || intersections.Length == 0)
                    return null; // No intersection

                // Calculate intersection metrics
                double totalLength = intersections.Sum(p => p.Length);
                // Total intersection length is divided by the smaller box diagonal; for example, a
                // length of 2 against a diagonal of 4 gives about 0.5, capped at 1. The 0.001
                // keeps a zero diagonal from dividing by zero.
                double minSize = Math.Min(
                    obj1.BoundingBox.Diagonal.Length,
                    obj2.BoundingBox.Diagonal.Length);

                // Normalized weight: longer intersection = higher confidence
                // Normalize against diagonal to prevent extreme values for small objects
                return (float)Math.Min(1.0, totalLength / (minSize + 0.001));
            }
            catch
            {
                // Any exception is treated the same as no contact, so contact detection never
                // throws.
                return null; // Precise check failed
            }
        }

        /// <summary>
        /// Detects vertical stacking (piling).
        /// </summary>
        private float? DetectVerticalStack(SceneObjectRecord obj1, SceneObjectRecord obj2, GraphConfig config)
        {
            // Only centroid positions are compared here; object extents play no part in the
            // stacking test.
            double horizontalDistance = Math.Sqrt(
                Math.Pow(obj1.Centroid.X - obj2.Centroid.X, 2) +
                Math.Pow(obj1.Centroid.Y - obj2.Centroid.Y, 2));

            // The lower bound of 0.1 keeps coplanar objects from being read as stacked.
            double verticalDistance = Math.Abs(obj1.Centroid.Z - obj2.Centroid.Z);

            // Check if objects are vertically aligned
            if (horizontalDistance <= config.VerticalStackHorizontalThreshold &&
                verticalDistance <= config.VerticalStackThreshold &&
                verticalDistance > 0.1) // Not in same plane
            {
                // Higher weight for closer alignment
                return (float)(1.0 - (horizontalDistance / config.VerticalStackHorizontalThreshold));
            }

            // When the horizontal offset equals the threshold the weight is exactly 0, yet it is
            // still returned rather than null.
            return null;
        }

        /// <summary>
        /// Detects semantic similarity.
        /// </summary>
        private float? DetectSemanticSimilarity(SceneObjectRecord obj1, SceneObjectRecord obj2, GraphConfig config)
        {
            double distance = obj1.Centroid.DistanceTo(obj2.Centroid);
            
            // Only compute similarity if objects are reasonably close
            if (distance > config.SemanticSimilarityDistanceThreshold)
                return null;

            // The similarity score fades linearly with distance; for example, a similarity of 0.8
            // at half the threshold gives 0.4.
            float similarity = (float)SemanticSimilarity.Compute(obj1, obj2);
            
            // Weight by proximity
            double proximityFactor = 1.0 - (distance / config.SemanticSimilarityDistanceThreshold);
            float weight = similarity * (float)proximityFactor;

            // Weights of 0.1 or less are dropped, so distant or weakly similar pairs add nothing.
            return weight > 0.1f ? weight : null;
        }

        /// <summary>
        /// Detects functional relations between objects based on semantic adjacency rules.
        /// Examples: road -> plot (frontage access), building -> building (party wall).
        /// </summary>
        private float? DetectFunctionalRelation(SceneObjectRecord obj1, SceneObjectRecord obj2, GraphConfig config)
        {
            string type1 = GetSemanticType(obj1);
            string type2 = GetSemanticType(obj2);

            if (string.IsNullOrEmpty(type1) || string.IsNullOrEmpty(type2))
                return null;

            // Check if types form a functional pair
            var pair1 = (type1, type2);
            // The pair is checked in both orders, so the rule table only needs one entry per pair.
            var pair2 = (type2, type1);

            if (_functionalPairs.ContainsKey(pair1) || _functionalPairs.ContainsKey(pair2))
            {
                // Functional relation detected, weight by proximity
                double distance = obj1.Centroid.DistanceTo(obj2.Centroid);
                double maxDistance = config.MaxEdgeDistance;
                // Weight falls from 1 at zero distance to 0 at MaxEdgeDistance; the cap keeps it
                // from going negative.
                float proximityWeight = (float)(1.0 - Math.Min(1.0, distance / maxDistance));
                return proximityWeight > 0.1f ? proximityWeight : null;
            }

            // Special case: building-to-building with alignment (party walls)
            if (type1 == "building" && type2 == "building")
            {
                var bbox1 = obj1.BoundingBox;
                var bbox2 = obj2.BoundingBox;

                // Check for alignment on X or Y axis
                double distanceX = Math.Max(0, Math.Max(bbox1.Min.X - bbox2.Max.X, bbox2.Min.X - bbox1.Max.X));
                // Each axis gap is 0 when the boxes overlap on that axis, otherwise it is the
                // distance between facing sides.
                double distanceY = Math.Max(0, Math.Max(bbox1.Min.Y - bbox2.Max.Y, bbox2.Min.Y - bbox1.Max.Y));

                if (distanceX < PartyWallThreshold && distanceY < PartyWallThreshold)
                {
                    // Party wall: buildings very close or aligned
                    if (distanceX > 0 || distanceY > 0)
                    {
                        // Only strictly positive gaps count; a gap of 0.15 gives a weight of 0.5.
                        // Boxes with no gap on either axis, such as a shared wall, get 1.0.
                        double minDistance = Math.Min(distanceX > 0 ? distanceX : double.MaxValue,
                            distanceY > 0 ? distanceY : double.MaxValue);
                        if (minDistance < double.MaxValue)
                        {
                            return (float)(1.0 - (minDistance / PartyWallThreshold));
                        }
                    }
                    else
                    {
                        return 1.0f; // No gap on either axis: shared wall
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Detects line-of-sight visibility between two objects using OptiX ray tracing.
        /// </summary>
        private float? DetectVisualLineOfSight(SceneObjectRecord obj1, SceneObjectRecord obj2)
        {
            try
            {
                // Without an initialised OptiX context no visibility edge is made, and the call
                // does not throw.
                if (!OptiXLifecycleManager.Instance.IsInitialized)
                    return null;

                var origins = new OptiXNative.Float3[]
                {
                    new OptiXNative.Float3 { x = (float)obj1.Centroid.X, y = (float)obj1.Centroid.Y, z = (float)obj1.Centroid.Z }
                };

                var targets = new OptiXNative.Float3[]
                {
                    new OptiXNative.Float3 { x = (float)obj2.Centroid.X, y = (float)obj2.Centroid.Y, z = (float)obj2.Centroid.Z }
                };

                var visibility = new float[1];
                int status = OptiXWrapper.ComputeVisibility(origins, targets, visibility);
                // A non-zero status is treated as no line of sight.
                if (status != 0)
                    return null;

                float visibilityScore = visibility[0];
                return visibilityScore > 0.05f ? visibilityScore : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets semantic type from object user strings.
        /// </summary>
        private string GetSemanticType(SceneObjectRecord obj)
        {
            // The "mirono:type" key wins unless it holds "undefined"; "sim.core.type" is the
            // fallback. Both are lowercased so they match the rule table.
            if (obj.UserStrings.TryGetValue("mirono:type", out var type) && !string.IsNullOrEmpty(type) && type != "undefined")
                return type.ToLower();
            
            if (obj.UserStrings.TryGetValue("sim.core.type", out var simType) && !string.IsNullOrEmpty(simType))
                return simType.ToLower();

            // An empty result turns off every functional rule for this object.
            return string.Empty;
        }
        
        /// <summary>
        /// Computes geometric features for edge (shared boundaries, overlaps, offsets).
        /// Uses bounding box math for approximations.
        /// </summary>
        private void ComputeGeometricFeatures(GraphEdge edge, SceneObjectRecord obj1, SceneObjectRecord obj2)
        {
            var bbox1 = obj1.BoundingBox;
            var bbox2 = obj2.BoundingBox;

            // 1. Calculate XY Overlap Area
            bool overlapX = bbox1.Min.X <= bbox2.Max.X && bbox1.Max.X >= bbox2.Min.X;
            bool overlapY = bbox1.Min.Y <= bbox2.Max.Y && bbox1.Max.Y >= bbox2.Min.Y;
            bool overlapZ = bbox1.Min.Z <= bbox2.Max.Z && bbox1.Max.Z >= bbox2.Min.Z;

            // OverlapArea and SharedBoundaryLength are set only for boxes that meet on all three
            // axes; otherwise they keep their defaults of 0.
            if (overlapX && overlapY && overlapZ)
            {
                double overlapWidth = Math.Max(0, Math.Min(bbox1.Max.X, bbox2.Max.X) - Math.Max(bbox1.Min.X, bbox2.Min.X));
                double overlapDepth = Math.Max(0, Math.Min(bbox1.Max.Y, bbox2.Max.Y) - Math.Max(bbox1.Min.Y, bbox2.Min.Y));
                
                // This is the footprint overlap only; the Z extent is tested but not used in the
                // area. For example, a 2 by 3 overlap gives an area of 6 and a boundary of 2.
                edge.OverlapArea = overlapWidth * overlapDepth;
                // Shared boundary is approximated by the minimum overlapping dimension
                edge.SharedBoundaryLength = Math.Min(overlapWidth, overlapDepth);
            }

            // 2. Vertical Offset (Useful for structural stacking or low/high distinctions)
            edge.VerticalOffset = obj2.Centroid.Z - obj1.Centroid.Z;
        }

        /// <summary>
        /// Computes overlap volume between two bounding boxes.
        /// </summary>
        private double ComputeBoundingBoxOverlap(BoundingBox bbox1, BoundingBox bbox2)
        {
            double overlapX = Math.Max(0, 
                Math.Min(bbox1.Max.X, bbox2.Max.X) - Math.Max(bbox1.Min.X, bbox2.Min.X));
            double overlapY = Math.Max(0,
                Math.Min(bbox1.Max.Y, bbox2.Max.Y) - Math.Max(bbox1.Min.Y, bbox2.Min.Y));
            double overlapZ = Math.Max(0,
                Math.Min(bbox1.Max.Z, bbox2.Max.Z) - Math.Max(bbox1.Min.Z, bbox2.Min.Z));

            // Any axis with no overlap makes the product 0, and callers rely on that to mean the
            // boxes are separate.
            return overlapX * overlapY * overlapZ;
        }

        /// <summary>
        /// Computes volume of a bounding box.
        /// </summary>
        private double ComputeBoundingBoxVolume(BoundingBox bbox)
        {
            // Bounding boxes that are not valid give a negative or zero size, and the caller
            // treats a volume of 0 or less as "very small".
            var size = bbox.Max - bbox.Min;
            return size.X * size.Y * size.Z;
        }

        /// <summary>
        /// Joins the given meshes into one mesh, or returns null when there are none.
        /// </summary>
        private static Mesh JoinMeshes(Mesh[] meshes)
        {
            if (meshes == null || meshes.Length == 0)
                return null;
            var joined = new Mesh();
            foreach (var mesh in meshes)
            {
                if (mesh != null)
                    joined.Append(mesh);
            }
            return joined;
        }
    }
}
