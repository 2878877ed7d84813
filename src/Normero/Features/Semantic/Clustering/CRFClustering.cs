/*
 * Refines a map from object ids to cluster ids. It repeatedly moves each non-noise object to the
 * cluster whose nearby assigned neighbors give it the highest total score, then can attach noise
 * objects (negative ids) to the best-scoring neighbor within a wider radius. RefineClusters runs
 * both passes. GetSpatialNeighbors supplies neighbor ids, either from an STRtree over XY bounding
 * boxes (built only when there are at least 500 objects) or from a linear scan. ComputeBestCluster
 * sums pair scores per cluster. The tree and the optional plane result sit in instance fields set
 * at the start of each call and read by the helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Strtree;
using Rhino.Geometry;
using Normero.Features.Semantic.Core;
using Normero.Core.Infrastructure.Services;

namespace Normero.Features.Semantic.Clustering
{
    /// <summary>
    /// Conditional Random Field (CRF) clustering to refine initial assignments.
    /// Uses spatial relationships and semantic similarity to improve cluster quality.
    /// Optimized with spatial indexing for O(n log n) neighbor queries.
    /// </summary>
    public class CRFClustering
    {
        /// <summary>
        /// Built by BuildSpatialIndex only for large inputs and cleared at the end of
        /// RefineClusters; while it is null, neighbor lookups scan every object.
        /// </summary>
        private STRtree<SceneObjectRecord>? _spatialIndex;
        /// <summary>
        /// At 500 or more objects the tree is built; below that each neighbor lookup compares
        /// against every object.
        /// </summary>
        private const int SpatialIndexThreshold = 500;
        /// <summary>
        /// Replaced on each RefineClusters call; while null, ComputeBestCluster adds no plane
        /// bonus.
        /// </summary>
        private PlaneDetectionResult? _planeResult;

        /// <summary>
        /// Check if a point is valid (no NaN or Infinity coordinates).
        /// </summary>
        private static bool IsFinite(Point3d pt)
        {
            // Used to skip objects whose centroid would turn every distance into NaN or infinity.
            return !double.IsNaN(pt.X) && !double.IsNaN(pt.Y) && !double.IsNaN(pt.Z) &&
                   !double.IsInfinity(pt.X) && !double.IsInfinity(pt.Y) && !double.IsInfinity(pt.Z);
        }

        /// <summary>
        /// Refine clusters using Conditional Random Fields.
        /// </summary>
        public Dictionary<Guid, int> RefineClusters(
            Dictionary<Guid, SceneObjectRecord> objects,
            Dictionary<Guid, int> initialAssignments,
            ClusterConfig config,
            PlaneDetectionResult? planeResult = null)
        {
            // Assigned before scoring so ComputeBestCluster can read plane indexes; a call without
            // a plane result clears any earlier one.
            _planeResult = planeResult;

            // Build spatial index for large datasets
            if (objects.Count >= SpatialIndexThreshold)
            {
                BuildSpatialIndex(objects);
            }

            // Copied so the caller's map is left as given; a change made during a pass is seen by
            // objects processed later in that pass, so results depend on the iteration order of
            // objects.Keys.
            var assignments = new Dictionary<Guid, int>(initialAssignments);

            // Iterative refinement
            bool changed = true;
            int iteration = 0;
            int totalChanged = 0;
            int totalObjects = objects.Count;

            // At most 10 passes, ending sooner when a pass reassigns nothing.
            while (changed && iteration < 10)
            {
                changed = false;
                // Reset each pass so the change ratio below counts only the latest pass.
                totalChanged = 0;
                iteration++;

                // Process each object
                foreach (var objId in objects.Keys)
                {
                    // Indexing throws if an object has no initial assignment, so
                    // initialAssignments must cover every key of objects.
                    var currentCluster = assignments[objId];
                    if (currentCluster < 0) continue; // Skip noise

                    // Get spatial neighbors
                    var neighbors = GetSpatialNeighbors(objId, objects, config.DbscanEpsilon * 1.5);
                    // Neighbors are searched within 1.5 times the DBSCAN epsilon; an object with
                    // none keeps its cluster.
                    if (neighbors.Count == 0) continue;

                    // Compute cluster scores
                    var bestCluster = ComputeBestCluster(
                        objId,
                        objects,
                        neighbors,
                        assignments,
                        config);

                    if (bestCluster != currentCluster)
                    {
                        assignments[objId] = bestCluster;
                        changed = true;
                        totalChanged++;
                    }
                }

                // Early termination if less than 1% of objects changed
                if (changed && totalObjects > 0)
                {
                    double changeRatio = (double)totalChanged / totalObjects;
                    // Example: with 1000 objects and 9 reassigned in a pass, the ratio is 0.009,
                    // so the loop stops even though changed is true.
                    if (changeRatio < 0.01) // Less than 1% changed
                    {
                        break;
                    }
                }
            }

            // Noise rescue: second pass for noise points (cluster == -1) using larger radius
            if (config.CrfRescueNoisePoints)
            {
                // The rescue pass uses its own radius multiplier instead of 1.5, and a neighbor
                // must score strictly above CrfNoiseRescueMinScore to be chosen.
                double rescueRadius = config.DbscanEpsilon * config.CrfNoiseRescueRadiusMultiplier;
                double minScore = config.CrfNoiseRescueMinScore;
                int rescued = 0;

                // Collected into a list before the loop because assignments is written inside it;
                // a point rescued here can then serve as a neighbor for noise points handled after
                // it.
                var noisePoints = assignments
                    .Where(kv => kv.Value < 0)
                    .Select(kv => kv.Key)
                    .ToList();

                foreach (var objId in noisePoints)
                {
                    if (!objects.TryGetValue(objId, out var obj)) continue;

                    var neighbors = GetSpatialNeighbors(objId, objects, rescueRadius);
                    int bestCluster = -1;
                    double bestScore = minScore;

                    foreach (var neighborId in neighbors)
                    {
                        if (!assignments.TryGetValue(neighborId, out int nc) || nc < 0)
                            continue; // Skip unassigned and noise neighbors

                        if (!objects.TryGetValue(neighborId, out var neighbor)) continue;

                        double semanticSim = SemanticSimilarity.Compute(obj, neighbor, config);
                        double dist = obj.Centroid.DistanceTo(neighbor.Centroid);
                        // Gives 1 at distance 0 and falls toward 0 as distance grows; for example,
                        // distance 3 gives 0.25.
                        double spatialSim = 1.0 / (1.0 + dist);

                        // Each neighbor is scored on its own, not summed per cluster, and without
                        // visibility or plane terms, so the single best neighbor decides the
                        // rescued cluster.
                        double score = config.CrfSemanticWeight * semanticSim +
                                       config.CrfSpatialWeight * spatialSim;

                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestCluster = nc;
                        }
                    }

                    if (bestCluster >= 0)
                    {
                        assignments[objId] = bestCluster;
                        rescued++;
                    }
                }

                if (rescued > 0)
                {
                    PanelLogger.LogInfo($"CRF: Rescued {rescued} noise points out of {noisePoints.Count}");
                }
            }

            // Cleared so a later call with fewer than 500 objects does not query a tree built over
            // another object set.
            _spatialIndex = null;
            return assignments;
        }

        /// <summary>
        /// Build NetTopologySuite STRtree for O(n log n) neighbor queries.
        /// </summary>
        private void BuildSpatialIndex(Dictionary<Guid, SceneObjectRecord> objects)
        {
            // Each object's XY bounding-box rectangle is indexed and Z is ignored, so hits are
            // only candidates that GetSpatialNeighbors filters by 3D centroid distance.
            _spatialIndex = new STRtree<SceneObjectRecord>();

            foreach (var obj in objects.Values)
            {
                // Create envelope from bounding box
                var envelope = new Envelope(
                    obj.BoundingBox.Min.X, obj.BoundingBox.Max.X,
                    obj.BoundingBox.Min.Y, obj.BoundingBox.Max.Y);

                _spatialIndex.Insert(envelope, obj);
            }

            // Packs the inserted items into the tree before any query runs.
            _spatialIndex.Build();
        }

        /// <summary>
        /// Get spatial neighbors of an object (optimized with STRtree when available).
        /// </summary>
        private List<Guid> GetSpatialNeighbors(
            Guid objectId,
            Dictionary<Guid, SceneObjectRecord> objects,
            double radius)
        {
            var neighbors = new List<Guid>();

            // An unknown id or a non-finite centroid gives an empty list, which callers treat as
            // having no neighbors.
            if (!objects.TryGetValue(objectId, out var obj))
                return neighbors;

            // Skip objects with invalid Centroid (NaN/Infinity)
            if (!IsFinite(obj.Centroid))
                return neighbors;

            // The query square is centred on the centroid with half-width radius. A candidate
            // whose box overlaps it is still dropped below if its centroid lies farther than
            // radius in 3D.
            if (_spatialIndex != null)
            {
                // Use spatial index for fast queries
                var envelope = new Envelope(
                    obj.Centroid.X - radius, obj.Centroid.X + radius,
                    obj.Centroid.Y - radius, obj.Centroid.Y + radius);

                var candidates = _spatialIndex.Query(envelope);

                foreach (var candidate in candidates)
                {
                    if (candidate.ObjectId == objectId)
                        continue;

                    // A candidate with a NaN centroid gives a NaN distance, which fails the
                    // comparison and is left out; the linear scan behaves the same way.
                    double distance = obj.Centroid.DistanceTo(candidate.Centroid);
                    if (distance <= radius)
                    {
                        neighbors.Add(candidate.ObjectId);
                    }
                }
            }
            else
            {
                // Linear scan
                foreach (var (id, other) in objects)
                {
                    if (id == objectId)
                        continue;

                    double distance = obj.Centroid.DistanceTo(other.Centroid);
                    if (distance <= radius)
                    {
                        neighbors.Add(id);
                    }
                }
            }

            return neighbors;
        }

        /// <summary>
        /// Compute best cluster assignment using CRF-like scoring.
        /// </summary>
        private int ComputeBestCluster(
            Guid objectId,
            Dictionary<Guid, SceneObjectRecord> objects,
            List<Guid> neighbors,
            Dictionary<Guid, int> assignments,
            ClusterConfig config)
        {
            // Throws if objectId is not in objects; RefineClusters passes only ids taken from
            // objects.Keys.
            var obj = objects[objectId];
            var clusterScores = new Dictionary<int, double>();

            // Compute scores for each neighbor's cluster
            foreach (var neighborId in neighbors)
            {
                // Noise and unassigned neighbors add nothing, so an object surrounded only by
                // noise returns its current cluster.
                if (!assignments.ContainsKey(neighborId) || assignments[neighborId] < 0)
                    continue; // Skip unassigned or noise neighbors

                var neighborCluster = assignments[neighborId];
                var neighbor = objects[neighborId];

                // Spatial similarity
                double distance = obj.Centroid.DistanceTo(neighbor.Centroid);
                double spatialSimilarity = 1.0 / (1.0 + distance);

                // Semantic similarity
                double semanticSimilarity = SemanticSimilarity.Compute(obj, neighbor, config);

                // OptiX visibility feature refinement
                double optixScore = 0;
                // The visibility term applies only when both objects have OptiX features built
                // from more than one ray.
                if (obj.OptiXFeatures != null && neighbor.OptiXFeatures != null &&
                    obj.OptiXFeatures.TotalRayCount > 1 && neighbor.OptiXFeatures.TotalRayCount > 1)
                {
                    double heightDiffOptiX = Math.Abs(obj.OptiXFeatures.AverageSurroundingHeight -
                                                     neighbor.OptiXFeatures.AverageSurroundingHeight);
                    double visibilityDiff = Math.Abs(obj.OptiXFeatures.VisibilityScore -
                                                    neighbor.OptiXFeatures.VisibilityScore);
                    
                    // Example: with both weights 1, a height difference of 1 and a visibility
                    // difference of 0.5, the term is 0.3 * 0.5 + 0.2 * 0.5 = 0.25.
                    optixScore = (config.CrfSpatialWeight * 0.3) * (1.0 / (1.0 + heightDiffOptiX)) +
                                  (config.CrfSemanticWeight * 0.2) * (1.0 - visibilityDiff);
                }

                // Plane affinity bonus: same-plane objects get a spatial bonus
                double planeBonus = 0;
                // A shared non-negative plane index adds 0.4 times the spatial weight; a negative
                // index counts as no plane.
                if (_planeResult != null &&
                    _planeResult.ObjectPlaneIndex.TryGetValue(objectId, out var objPlane) &&
                    _planeResult.ObjectPlaneIndex.TryGetValue(neighborId, out var neighborPlane) &&
                    objPlane >= 0 && objPlane == neighborPlane)
                {
                    planeBonus = config.CrfSpatialWeight * 0.4;
                }

                double pairScore =
                    config.CrfSpatialWeight * spatialSimilarity +
                    config.CrfSemanticWeight * semanticSimilarity +
                    optixScore +
                    planeBonus;

                if (!clusterScores.ContainsKey(neighborCluster))
                {
                    clusterScores[neighborCluster] = 0;
                }
                // Summing per cluster lets a cluster with many moderately similar neighbors
                // outrank one with a single very similar neighbor.
                clusterScores[neighborCluster] += pairScore;
            }

            // Return cluster with highest score
            if (clusterScores.Count == 0)
                return assignments[objectId];

            // The object's current cluster gets no score from the object itself. Ties keep the
            // cluster first added to clusterScores, since OrderByDescending is stable.
            return clusterScores.OrderByDescending(kvp => kvp.Value).First().Key;
        }
    }
}
