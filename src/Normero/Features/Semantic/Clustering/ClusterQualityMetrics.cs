using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Normero.Features.Semantic.Core;

namespace Normero.Features.Semantic.Clustering
{
    /// <summary>
    /// Comprehensive quality metrics for clustering assessment.
    /// </summary>
    public class ClusterQualityMetrics
    {
        /// <summary>
        /// Silhouette coefficient: measures cluster cohesion vs separation.
        /// Range: [-1, 1]. Higher = better, >0.5 = reasonable, >0.7 = strong.
        /// </summary>
        public double SilhouetteCoefficient { get; set; }

        /// <summary>
        /// Percentage of unclustered (noise) points.
        /// </summary>
        public double NoiseRatio { get; set; }

        /// <summary>
        /// Total number of clusters.
        /// </summary>
        public int ClusterCount { get; set; }

        /// <summary>
        /// Number of noise points (unclustered).
        /// </summary>
        public int NoisePointCount { get; set; }

        /// <summary>
        /// Total number of objects.
        /// </summary>
        public int TotalObjectCount { get; set; }

        /// <summary>
        /// Average cluster size.
        /// </summary>
        public double AverageClusterSize { get; set; }

        /// <summary>
        /// Size of largest cluster.
        /// </summary>
        public int LargestClusterSize { get; set; }

        /// <summary>
        /// Size of smallest cluster.
        /// </summary>
        public int SmallestClusterSize { get; set; }

        /// <summary>
        /// Compute all quality metrics for a clustering result.
        /// </summary>
        public static ClusterQualityMetrics Compute(
            Dictionary<Guid, SceneObjectRecord> objects,
            Dictionary<Guid, int> assignments)
        {
            var metrics = new ClusterQualityMetrics();

            // Counting noise and clusters
            metrics.TotalObjectCount = assignments.Count;
            var noisePoints = assignments.Where(kv => kv.Value < 0).ToList();
            var clusteredPoints = assignments.Where(kv => kv.Value >= 0).ToList();

            metrics.NoisePointCount = noisePoints.Count;
            // Fraction in [0, 1], not a percentage; 0 when there are no assignments.
            metrics.NoiseRatio = metrics.TotalObjectCount > 0
                ? (double)metrics.NoisePointCount / metrics.TotalObjectCount
                : 0;

            // Cluster statistics
            var clusters = clusteredPoints
                .GroupBy(kv => kv.Value)
                .ToDictionary(g => g.Key, g => g.Select(kv => kv.Key).ToList());

            metrics.ClusterCount = clusters.Count;

            // With no clusters, sizes and silhouette stay at their default 0.
            if (clusters.Count == 0)
            {
                return metrics; // No clusters to evaluate
            }

            var clusterSizes = clusters.Values.Select(c => c.Count).ToList();
            metrics.AverageClusterSize = clusterSizes.Average();
            metrics.LargestClusterSize = clusterSizes.Max();
            metrics.SmallestClusterSize = clusterSizes.Min();

            // Compute Silhouette Coefficient
            metrics.SilhouetteCoefficient = ComputeSilhouette(objects, clusters);

            return metrics;
        }

        /// <summary>
        /// Compute Silhouette coefficient.
        /// s(i) = (b(i) - a(i)) / max(a(i), b(i))
        /// where a(i) = mean distance to points in same cluster
        ///       b(i) = distance to the nearest other cluster centroid
        /// Range: [-1, 1], higher is better.
        /// </summary>
        private static double ComputeSilhouette(
            Dictionary<Guid, SceneObjectRecord> objects,
            Dictionary<int, List<Guid>> clusters)
        {
            // Needs at least two clusters, since b(i) requires another cluster; returns 0 rather
            // than an undefined value.
            if (clusters.Count < 2)
            {
                return 0; // Silhouette undefined for fewer than 2 clusters
            }

            // Create cluster assignment map
            var clusterMap = new Dictionary<Guid, int>();
            // Built but not read below.
            foreach (var (cluster, objectIds) in clusters)
            {
                foreach (var objId in objectIds)
                {
                    clusterMap[objId] = cluster;
                }
            }

            // Compute centroid for each cluster for b(i) calculation
            var clusterCentroids = new Dictionary<int, Point3d>();
            foreach (var (cluster, objectIds) in clusters)
            {
                double sumX = 0, sumY = 0, sumZ = 0;
                int count = 0;
                foreach (var objId in objectIds)
                {
                    if (objects.TryGetValue(objId, out var obj))
                    {
                        sumX += obj.Centroid.X;
                        sumY += obj.Centroid.Y;
                        sumZ += obj.Centroid.Z;
                        count++;
                    }
                }
                // A cluster whose members are all missing from objects gets no centroid and is
                // never used as the nearest other cluster.
                if (count > 0)
                {
                    clusterCentroids[cluster] = new Point3d(sumX / count, sumY / count, sumZ / count);
                }
            }

            // Compute silhouette for each object (using sampling for large datasets)
            double silhouetteSum = 0;
            int validCount = 0;
            // Fixed seed so sampled silhouette values repeat across runs for the same input and
            // dictionary order.
            var rng = new Random(42);

            foreach (var (cluster, objectIds) in clusters)
            {
                // Singleton clusters have no a(i) and are left out of the average entirely, not
                // scored as 0.
                if (objectIds.Count <= 1)
                    continue; // Skip singleton clusters

                // Sample for large clusters
                var samples = objectIds.Count > 50
                    ? objectIds.OrderBy(_ => rng.Next()).Take(50).ToList()
                    : objectIds;

                foreach (var objId in samples)
                {
                    if (!objects.TryGetValue(objId, out var obj))
                        continue;

                    // Mean distance to points in same cluster (sampled)
                    var samePoints = objectIds.Count > 50
                        ? objectIds.Where(m => m != objId).OrderBy(_ => rng.Next()).Take(50).ToList()
                        : objectIds.Where(m => m != objId).ToList();

                    if (samePoints.Count == 0)
                        continue;

                    double aScore = 0;
                    int aCount = 0;
                    foreach (var otherId in samePoints)
                    {
                        if (objects.TryGetValue(otherId, out var other))
                        {
                            aScore += obj.Centroid.DistanceTo(other.Centroid);
                            aCount++;
                        }
                    }
                    double a = aCount > 0 ? aScore / aCount : 0;

                    // Minimum distance to the centroids of other clusters
                    double bScore = double.MaxValue;
                    foreach (var (otherCluster, otherCentroid) in clusterCentroids)
                    {
                        if (otherCluster == cluster)
                            continue;

                        double distToOtherCentroid = obj.Centroid.DistanceTo(otherCentroid);
                        if (distToOtherCentroid < bScore)
                        {
                            bScore = distToOtherCentroid;
                        }
                    }

                    if (bScore == double.MaxValue)
                        continue; // Only one cluster

                    // Silhouette coefficient for this object
                    double s = Math.Max(a, bScore) > 0
                        ? (bScore - a) / Math.Max(a, bScore)
                        : 0;

                    silhouetteSum += s;
                    validCount++;
                }
            }

            // Mean over scored samples only, so large clusters weigh at most 50 samples each
            // regardless of their size.
            return validCount > 0 ? silhouetteSum / validCount : 0;
        }
    }
}
