/*
 * Groups scene object records into clusters and returns, for each object id, a shared assignment
 * describing its cluster. Records whose centroid or bounding box holds NaN or Infinity are dropped
 * first. The remaining records go to the algorithm chosen in the config. Optional floor levels
 * from height binning are attached, and each cluster gets an average height and a coarse type. The
 * records themselves get their ClusterId set. Quality metrics are logged and the result is pushed
 * to the semantic key service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Core;
using Normero.Features.Semantic.Clustering;

namespace Normero.Features.Semantic.Services
{
    /// <summary>
    /// Service layer for clustering operations.
    /// </summary>
    public class ClusteringService
    {
        private static readonly object _lock = new object();
        private static ClusteringService _instance;
        /// <summary>
        /// Lazily creates the single instance with double-checked locking, so concurrent first
        /// calls still construct only one service.
        /// </summary>
        public static ClusteringService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new ClusteringService();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// The algorithm instances are created once per service and reused by every Cluster call.
        /// </summary>
        private readonly RANSACPlaneDetection _ransac = new RANSACPlaneDetection();
        private readonly DBSCANClustering _dbscan = new DBSCANClustering();
        private readonly CRFClustering _crf = new CRFClustering();
        private readonly HeightHistogramBinning _heightBinning = new HeightHistogramBinning();
        /// <summary>
        /// Captures the key service singleton when this service is constructed.
        /// </summary>
        private readonly SemanticKeyManagementService _keyService = SemanticKeyManagementService.Instance;

        private ClusteringService() { }

        /// <summary>
        /// True only when none of the six coordinates is NaN or positive or negative infinity.
        /// </summary>
        private static bool IsFinitePoint(Rhino.Geometry.Point3d pt)
        {
            return !double.IsNaN(pt.X) && !double.IsNaN(pt.Y) && !double.IsNaN(pt.Z)
                && !double.IsInfinity(pt.X) && !double.IsInfinity(pt.Y) && !double.IsInfinity(pt.Z);
        }

        /// <summary>
        /// Cluster objects according to the specified configuration.
        /// </summary>
        public Dictionary<Guid, ClusterAssignment> Cluster(
            Dictionary<Guid, SceneObjectRecord> objects,
            ClusterConfig config)
        {
            // Null or empty input returns a new empty dictionary rather than null, so callers can
            // always enumerate the result.
            if (objects == null || objects.Count == 0)
            {
                PanelLogger.LogWarn("ClusteringService: No objects to cluster");
                return new Dictionary<Guid, ClusterAssignment>();
            }

            // Kept so the number of records the finite-coordinate filter removes can be reported.
            int beforeCount = objects.Count;

            // Filter out objects with corrupt coordinates (NaN or Infinity)
            // These would propagate NaN through all distance calculations and break clustering
            objects = objects.Where(kv => IsFinitePoint(kv.Value.Centroid)
                && kv.Value.BoundingBox.IsValid
                && IsFinitePoint(kv.Value.BoundingBox.Min)
                && IsFinitePoint(kv.Value.BoundingBox.Max))
                .ToDictionary(kv => kv.Key, kv => kv.Value);

            if (objects.Count < beforeCount)
            {
                PanelLogger.LogWarn($"ClusteringService: Filtered out {beforeCount - objects.Count} objects with corrupt coordinates (NaN/Infinity)");
            }

            // Every record may be filtered out, for example if all centroids are NaN, so the empty
            // case is checked again.
            if (objects.Count == 0)
            {
                PanelLogger.LogWarn("ClusteringService: No valid objects remaining after coordinate filtering");
                return new Dictionary<Guid, ClusterAssignment>();
            }

            PanelLogger.LogInfo($"ClusteringService: Clustering {objects.Count} objects using {config.Algorithm}");

            Dictionary<Guid, int> clusterAssignments;

            // Perform clustering based on selected algorithm
            switch (config.Algorithm)
            {
                // Runs plane detection, DBSCAN and CRF refinement in sequence; see
                // PerformRansacDbscanCrf.
                case ClusteringAlgorithm.RansacDbscanCrf:
                    clusterAssignments = PerformRansacDbscanCrf(objects, config);
                    break;

                case ClusteringAlgorithm.Dbscan:
                    clusterAssignments = _dbscan.Cluster(objects, config);
                    break;

                // Rule, like any unlisted algorithm value, runs the same DBSCAN call as Dbscan.
                case ClusteringAlgorithm.Rule:
                    clusterAssignments = _dbscan.Cluster(objects, config);
                    break;

                case ClusteringAlgorithm.RuleBasedEngine:
                    // A new engine with its three rules is built on every call, so no rule state
                    // carries over between calls.
                    var ruleEngine = new RuleBasedClusteringEngine();
                    ruleEngine.AddRule(new SemanticZoneRule());
                    ruleEngine.AddRule(new ParameterSimilarityRule { ParameterKey = "priority" });
                    ruleEngine.AddRule(new HierarchicalContainmentRule());
                    clusterAssignments = ruleEngine.Cluster(objects, config);
                    break;

                default:
                    clusterAssignments = _dbscan.Cluster(objects, config);
                    break;
            }

            // Perform height-based separation as enhancement
            Dictionary<Guid, int> objectFloorLevels = null;
            // When height separation is off, objectFloorLevels stays null and no floor levels are
            // attached.
            if (config.UseHeightSeparation)
            {
                objectFloorLevels = _heightBinning.AssignObjectFloorLevels(objects, config);
            }

            // Build cluster assignments with metadata
            var result = BuildClusterAssignments(objects, clusterAssignments, objectFloorLevels);

            // Counts distinct ids across all assignments, including a negative noise id if
            // present. Clusters 0 and 1 plus noise -1 log as 3.
            int clusterCount = result.Values.Select(a => a.ClusterId).Distinct().Count();
            PanelLogger.LogInfo($"ClusteringService: Created {clusterCount} clusters");

            // Compute and log cluster quality metrics
            var metrics = ClusterQualityMetrics.Compute(objects, clusterAssignments);
            // Metrics are computed from the raw integer assignments, not from the built
            // ClusterAssignment objects.
            PanelLogger.LogInfo($"ClusteringService: Quality — Silhouette: {metrics.SilhouetteCoefficient:F3}, " +
                $"Noise: {metrics.NoiseRatio:P1} ({metrics.NoisePointCount}/{metrics.TotalObjectCount}), " +
                $"Clusters: {metrics.ClusterCount}, Size: {metrics.SmallestClusterSize}–{metrics.LargestClusterSize} (avg {metrics.AverageClusterSize:F1})");

            // Update semantic keys with clustering results
            try
            {
                // A failure here is logged as a warning only; the clustering result is still
                // returned.
                _keyService.UpdateClusteringKeys(result);
                PanelLogger.LogInfo($"ClusteringService: Updated semantic keys with clustering results");
            }
            catch (Exception ex)
            {
                PanelLogger.LogWarn($"ClusteringService: Failed to update semantic keys: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Perform RANSAC+DBSCAN+CRF clustering.
        /// </summary>
        private Dictionary<Guid, int> PerformRansacDbscanCrf(
            Dictionary<Guid, SceneObjectRecord> objects,
            ClusterConfig config)
        {
            // Step 1: RANSAC for robust plane detection
            PlaneDetectionResult planeResult = null;
            // If RANSAC throws, planeResult stays null, and the CRF step receives null plane data.
            try
            {
                planeResult = _ransac.DetectPlanesWithAssignments(objects, config);
                // Only objects with a plane index of 0 or more count as assigned.
                PanelLogger.LogInfo($"ClusteringService: RANSAC detected {planeResult.Planes.Count} planes, " + $"{planeResult.ObjectPlaneIndex.Count(kv => kv.Value >= 0)} objects assigned");
            }
            catch (Exception ex)
            {
                PanelLogger.LogWarn($"ClusteringService: RANSAC failed — skipping plane detection. {ex.Message}");
            }

            // Step 2: DBSCAN for base clustering
            var dbscanAssignments = _dbscan.Cluster(objects, config);
            // Noise ids below zero are excluded from this count, unlike the overall count logged
            // by Cluster.
            PanelLogger.LogInfo($"ClusteringService: DBSCAN created {dbscanAssignments.Values.Where(c => c >= 0).Distinct().Count()} clusters");

            // Step 3: CRF refinement for label consistency
            var refinedAssignments = _crf.RefineClusters(objects, dbscanAssignments, config, planeResult);
            PanelLogger.LogInfo("ClusteringService: CRF refinement completed");

            // These refined ids, not the raw DBSCAN ids, become the assignments used by Cluster.
            return refinedAssignments;
        }

        /// <summary>
        /// Build cluster assignment objects with metadata.
        /// </summary>
        private Dictionary<Guid, ClusterAssignment> BuildClusterAssignments(
            Dictionary<Guid, SceneObjectRecord> objects,
            Dictionary<Guid, int> clusterAssignments,
            Dictionary<Guid, int> objectFloorLevels)
        {
            var result = new Dictionary<Guid, ClusterAssignment>();
            // One ClusterAssignment per cluster id. Every member object later maps to that same
            // instance, so metadata set on it is seen through every member.
            var clusterMap = new Dictionary<int, ClusterAssignment>();

            // Group objects by cluster
            foreach (var kvp in clusterAssignments)
            {
                var objectId = kvp.Key;
                var clusterId = kvp.Value;

                // The first object seen with a given id creates that cluster's assignment; later
                // objects reuse it.
                if (!clusterMap.ContainsKey(clusterId))
                {
                    clusterMap[clusterId] = new ClusterAssignment
                    {
                        ClusterId = clusterId
                    };
                }

                clusterMap[clusterId].ObjectIds.Add(objectId);

                // Assign floor level if available
                if (objectFloorLevels != null && objectFloorLevels.TryGetValue(objectId, out int floorLevel))
                {
                    // Floor levels are stored per object inside the shared cluster assignment.
                    clusterMap[clusterId].ObjectFloorLevels[objectId] = floorLevel;
                }

                // Update scene object with cluster assignment
                if (objects.ContainsKey(objectId))
                {
                    // Negative ids mean noise and are written to the record as null rather than as
                    // a cluster number.
                    objects[objectId].ClusterId = clusterId >= 0 ? clusterId : (int?)null;
                }
            }

            // Compute cluster metadata
            foreach (var cluster in clusterMap.Values)
            {
                // Noise ids are not skipped here, so the noise group also gets an average height
                // and a type.
                if (cluster.ObjectIds.Count > 0)
                {
                    // Compute average height
                    var heights = cluster.ObjectIds
                        .Where(id => objects.ContainsKey(id))
                        .Select(id => objects[id].Height)
                        .Where(h => h > 0)
                        .ToList();

                    // Only positive heights count. If none remain, AverageHeight keeps its default
                    // value.
                    if (heights.Count > 0)
                    {
                        cluster.AverageHeight = heights.Average();
                    }

                    // Determine cluster type based on geometric characteristics
                    cluster.Type = DetermineClusterType(cluster, objects);
                }
            }

            // Convert to result dictionary
            foreach (var kvp in clusterAssignments)
            {
                var objectId = kvp.Key;
                var clusterId = kvp.Value;

                // Every id in clusterAssignments was added to clusterMap in the first loop, so
                // each object gets its cluster's shared assignment.
                if (clusterMap.ContainsKey(clusterId))
                {
                    result[objectId] = clusterMap[clusterId];
                }
            }

            return result;
        }

        /// <summary>
        /// Determine cluster type based on geometric characteristics.
        /// </summary>
        private ClusterType DetermineClusterType(ClusterAssignment cluster, Dictionary<Guid, SceneObjectRecord> objects)
        {
            if (cluster.ObjectIds.Count == 0)
                return ClusterType.Unknown;

            // Only the first ten members present in objects, in list order, are sampled for
            // classification.
            var clusterObjects = cluster.ObjectIds
                .Where(id => objects.ContainsKey(id))
                .Take(10) // Sample for analysis
                .Select(id => objects[id])
                .ToList();

            if (clusterObjects.Count == 0)
                return ClusterType.Unknown;

            // Check for vertical structures (walls, columns)
            var verticalCount = clusterObjects.Count(obj => obj.IsThinVertical);
            // More than 70 percent of the sample must be thin vertical. With ten samples, eight
            // are needed, because 7 is not greater than 7.0.
            if (verticalCount > clusterObjects.Count * 0.7)
            {
                // Determine if wall or column based on height and area
                var avgHeight = clusterObjects.Average(obj => obj.Height);
                // Width is the larger of the X and Y extents of each bounding box, averaged over
                // the sample.
                var avgWidth = clusterObjects.Average(obj => Math.Max(obj.BoundingBox.Max.X - obj.BoundingBox.Min.X, 
                                                                   obj.BoundingBox.Max.Y - obj.BoundingBox.Min.Y));
                
                // An average height of 3 with an average width of 1 gives Column. With an average
                // width of 2, 3 is not greater than 4, so the result is Wall.
                if (avgHeight > avgWidth * 2.0)
                {
                    return ClusterType.Column;
                }
                else
                {
                    return ClusterType.Wall;
                }
            }

            // Check for horizontal structures (floors, ceilings, roofs)
            var horizontalCount = clusterObjects.Count(obj => obj.Height < 0.5);
            // The vertical test takes priority. Only clusters that fail it can become Floor, when
            // over 70 percent of the sample is under 0.5 high.
            if (horizontalCount > clusterObjects.Count * 0.7)
            {
                var avgElevation = clusterObjects.Average(obj => obj.Centroid.Z);
                
                return ClusterType.Floor;
            }

            // Mixed clusters that pass neither threshold are typed Other rather than Unknown.
            return ClusterType.Other;
        }
    }
}
