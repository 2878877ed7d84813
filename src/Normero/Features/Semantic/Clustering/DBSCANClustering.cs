using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Core;
using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Strtree;
using Rhino.Geometry;

namespace Normero.Features.Semantic.Clustering;

/// <summary>
/// DBSCAN (Density-Based Spatial Clustering of Applications with Noise) implementation
/// for clustering planar objects by spatial proximity.
/// </summary>
public class DBSCANClustering : IClusteringAlgorithm
{
    // Spatial index for performance optimization (activated for large datasets)
    private STRtree<SceneObjectRecord>? _spatialIndex = null;
    /// <summary>
    /// At or above this many objects, neighbour queries go through an STRtree on X/Y; the same
    /// number also caps the sample size in epsilon auto-tuning.
    /// </summary>
    private const int SpatialIndexThreshold = 500;

    /// <summary>
    /// Validate that a point has finite coordinates (no NaN or Infinity)
    /// </summary>
    private static bool IsFinite(Point3d pt)
    {
        return !double.IsNaN(pt.X) && !double.IsNaN(pt.Y) && !double.IsNaN(pt.Z)
            && !double.IsInfinity(pt.X) && !double.IsInfinity(pt.Y) && !double.IsInfinity(pt.Z);
    }

    /// <summary>
    /// Returns a cluster id per visited object, with -1 for noise. Ids start at 0 and are
    /// consecutive. An empty input yields an empty map.
    /// </summary>
    public Dictionary<Guid, int> Cluster(Dictionary<Guid, SceneObjectRecord> objects, ClusterConfig config)
    {
        // Build spatial index for large datasets
        if (objects.Count >= SpatialIndexThreshold)
        {
            // The index is held in a field and cleared after the run, so one instance must not run
            // two Cluster calls at once.
            BuildSpatialIndex(objects);
        }

        // Auto-tune minPoints based on dataset size if requested
        int effectiveMinPoints = config.DbscanMinPoints;
        if (config.AutoTuneMinPoints && objects.Count > 0)
        {
            // Rule of thumb: sqrt(n) clamped to [3, 50] for typical building datasets
            effectiveMinPoints = Math.Max(3, (int)Math.Ceiling(Math.Sqrt(objects.Count)));
            // Example: 900 objects gives sqrt 30, so MinPoints is 30; 4 objects gives 2, raised to
            // 3; 10000 objects gives 100, capped at 50.
            effectiveMinPoints = Math.Min(effectiveMinPoints, 50);

            if (effectiveMinPoints != config.DbscanMinPoints)
            {
                PanelLogger.LogInfo(
                    $"DBSCAN: Auto-tuned MinPoints {config.DbscanMinPoints} → {effectiveMinPoints} (n={objects.Count})",
                    null);
            }
        }

        // Auto-tune epsilon using K-distance graph analysis if requested
        double effectiveEpsilon = config.DbscanEpsilon;
        if (config.AutoTuneEpsilon && objects.Count > 1)
        {
            double autoEpsilon = ComputeKDistanceEpsilon(objects, effectiveMinPoints);
            // A result of 0 means tuning could not decide, so the configured epsilon is kept.
            if (autoEpsilon > 0)
            {
                PanelLogger.LogInfo(
                    $"DBSCAN: Auto-tuned Epsilon {config.DbscanEpsilon:F2}m → {autoEpsilon:F2}m (K-distance elbow, k={effectiveMinPoints})",
                    null);
                effectiveEpsilon = autoEpsilon;
            }
        }

        if (objects.Count > 1)
        {
            PanelLogger.LogInfo(
                $"DBSCAN: Effective params — Epsilon: {effectiveEpsilon:F2}m, MinPoints: {effectiveMinPoints}, Objects: {objects.Count}",
                null);
        }

        var assignments = new Dictionary<Guid, int>();
        var visited = new HashSet<Guid>();
        var clustered = new HashSet<Guid>();
        int clusterId = 0;
        int processedCount = 0;
        int noiseCount = 0;

        // Visiting order follows the dictionary's key order, so a border point reachable from two
        // clusters joins whichever cluster reaches it first.
        foreach (var objectId in objects.Keys)
        {
            if (visited.Contains(objectId))
                continue;

            visited.Add(objectId);
            processedCount++;

            // The neighbour count excludes the object itself, so a core point needs MinPoints
            // other objects within epsilon.
            var neighbors = GetNeighbors(objectId, objects, effectiveEpsilon);

            // Not a core point - mark as noise
            if (neighbors.Count < effectiveMinPoints)
            {
                // Noise is provisional: a later cluster expansion can overwrite this -1 with a
                // cluster id.
                assignments[objectId] = -1; // Noise
                noiseCount++;
                continue;
            }

            // Core point - expand cluster
            ExpandCluster(objectId, neighbors, objects, effectiveEpsilon, effectiveMinPoints,
                         assignments, visited, clustered, clusterId);
            clusterId++;
        }

        // Clean up spatial index
        _spatialIndex = null;

        // Log clustering summary
        int clusteredCount = assignments.Values.Count(id => id >= 0);
        PanelLogger.LogInfo(
            $"DBSCAN: Created {clusterId} clusters, {clusteredCount} clustered objects, {noiseCount} noise points (out of {objects.Count} total)",
            null);

        // Warn if no clusters were formed
        if (clusterId == 0 && objects.Count > 0)
        {
            // Sample neighbor counts to diagnose why no clusters formed
            var sampleNeighborCounts = new List<int>();
            // Only the first 10 keys are sampled, so the warning figures are an estimate that
            // keeps the diagnostic cheap.
            var sampleSize = Math.Min(10, objects.Count);
            var sampleIds = objects.Keys.Take(sampleSize);

            foreach (var sampleId in sampleIds)
            {
                var neighbors = GetNeighbors(sampleId, objects, effectiveEpsilon);
                sampleNeighborCounts.Add(neighbors.Count);
            }

            var avgNeighbors = sampleNeighborCounts.Average();
            var maxNeighbors = sampleNeighborCounts.Max();

            PanelLogger.LogWarn(
                $"DBSCAN: No clusters formed! Sample analysis - Avg neighbors: {avgNeighbors:F1}, Max: {maxNeighbors}, " +
                $"Required: {effectiveMinPoints}. Try increasing Epsilon or decreasing MinPoints.",
                null);
        }

        return assignments;
    }

    /// <summary>
    /// Breadth-first growth from a core point. Every dequeued object joins the cluster, but only
    /// core points push their neighbours. This puts border points in the cluster without letting
    /// them extend it.
    /// </summary>
    private void ExpandCluster(
        Guid seedId,
        List<Guid> neighbors,
        Dictionary<Guid, SceneObjectRecord> objects,
        double epsilon,
        int minPoints,
        Dictionary<Guid, int> assignments,
        HashSet<Guid> visited,
        HashSet<Guid> clustered,
        int clusterId)
    {
        // Assign seed to cluster
        assignments[seedId] = clusterId;
        clustered.Add(seedId);

        var queue = new Queue<Guid>(neighbors);
        // Tracks what has ever been enqueued, so an object reachable from many core points is
        // queued once per expansion.
        var inQueue = new HashSet<Guid>(neighbors);

        while (queue.Count > 0)
        {
            var currentId = queue.Dequeue();

            // An object already visited, such as earlier noise, is not expanded again but still
            // falls through to be assigned below.
            if (!visited.Contains(currentId))
            {
                visited.Add(currentId);
                var currentNeighbors = GetNeighbors(currentId, objects, epsilon);

                if (currentNeighbors.Count >= minPoints)
                {
                    foreach (var neighborId in currentNeighbors)
                    {
                        // Objects already in any cluster are skipped, so clusters never steal
                        // members from each other.
                        if (!inQueue.Contains(neighborId) && !clustered.Contains(neighborId))
                        {
                            queue.Enqueue(neighborId);
                            inQueue.Add(neighborId);
                        }
                    }
                }
            }

            // Assign to cluster if not already assigned
            if (!clustered.Contains(currentId))
            {
                assignments[currentId] = clusterId;
                clustered.Add(currentId);
            }
        }
    }

    /// <summary>
    /// Compute K-distance epsilon using the "elbow method" on a K-distance graph.
    /// For each object, compute the distance to its k-th nearest neighbor, sort those
    /// distances, and find the point of maximum curvature (the elbow).
    /// This gives a principled estimate of the natural cluster scale.
    /// </summary>
    private double ComputeKDistanceEpsilon(
        Dictionary<Guid, SceneObjectRecord> objects,
        int k)
    {
        var records = objects.Values.ToList();
        int n = records.Count;
        // The k-th neighbour needs at least k other objects, so n must be at least k+1.
        if (n < k + 1)
            return 0; // Not enough data

        // Cap sample size for performance — use a deterministic sample for large datasets
        var rng = new Random(42);
        // The sample uses a fixed seed, so the tuned epsilon is the same across runs on the same
        // data.
        var sampleSize = n > SpatialIndexThreshold ? SpatialIndexThreshold : n;
        var sample = n > SpatialIndexThreshold
            ? records.OrderBy(_ => rng.Next()).Take(sampleSize).ToList()
            : records;

        var kDistances = new List<double>();

        foreach (var record in sample)
        {
            if (!IsFinite(record.Centroid))
                continue;

            // Compute distances to all other objects
            var distances = new List<double>();

            if (_spatialIndex != null)
            {
                // Use spatial index for large datasets
                double queryRadius = 100; // Start with generous radius
                // This fixed 100-unit box means an object with fewer than k candidates inside it
                // gives no k-distance. Such objects are dropped from the sample.
                var searchEnvelope = new Envelope(
                    record.Centroid.X - queryRadius, record.Centroid.X + queryRadius,
                    record.Centroid.Y - queryRadius, record.Centroid.Y + queryRadius);

                var candidates = _spatialIndex.Query(searchEnvelope);
                foreach (var candidate in candidates)
                {
                    if (candidate.ObjectId == record.ObjectId) continue;
                    distances.Add(record.Centroid.DistanceTo(candidate.Centroid));
                }
            }
            else
            {
                // The brute-force path measures against all records, not just the sample, so
                // k-distances are exact.
                foreach (var other in records)
                {
                    if (other.ObjectId == record.ObjectId) continue;
                    distances.Add(record.Centroid.DistanceTo(other.Centroid));
                }
            }

            if (distances.Count >= k)
            {
                distances.Sort();
                // The k-th nearest neighbor distance
                kDistances.Add(distances[k - 1]);
            }
        }

        // FindElbowIndex needs at least three points to have an interior point.
        if (kDistances.Count < 3)
            return 0; // Not enough valid data

        // Sort K-distances ascending
        kDistances.Sort();

        // Find the elbow: the point on the curve farthest from the line connecting
        // the first and last points (Kneedle algorithm simplified)
        int elbowIndex = FindElbowIndex(kDistances);
        // Example: sorted k-distances of 1, 1.1, 1.2, 5 put the elbow at index 2, so epsilon
        // becomes 1.2.
        double elbow = kDistances[elbowIndex];

        // Clamp the result to reasonable bounds
        elbow = Math.Max(0.1, Math.Min(200.0, elbow));

        PanelLogger.LogInfo(
            $"DBSCAN: K-distance analysis — k={k}, samples={kDistances.Count}, " +
            $"min={kDistances[0]:F2}m, median={kDistances[kDistances.Count / 2]:F2}m, " +
            $"max={kDistances[^1]:F2}m, elbow={elbow:F2}m (index {elbowIndex}/{kDistances.Count})",
            null);

        return elbow;
    }

    /// <summary>
    /// Find the elbow point in a sorted curve using the Kneedle method.
    /// Returns the index of the point with maximum perpendicular distance
    /// from the line connecting the first and last points.
    /// </summary>
    private static int FindElbowIndex(List<double> sorted)
    {
        int n = sorted.Count;
        // With fewer than three points there is no interior point, so the middle index is
        // returned.
        if (n < 3) return n / 2;

        // Endpoints of the curve, using the index as X
        double x1 = 0, y1 = sorted[0];
        double x2 = n - 1, y2 = sorted[n - 1];

        // Range of y values (K-distances)
        double yRange = y2 - y1;
        // A flat curve has no elbow, so the middle index is used instead.
        if (Math.Abs(yRange) < 1e-10) return n / 2;

        // Find point of maximum perpendicular distance from the line
        // Distance = |((y2-y1)*x0 - (x2-x1)*y0 + x2*y1 - y2*x1)| / sqrt((y2-y1)^2 + (x2-x1)^2)
        double maxDist = 0;
        int maxIdx = n / 2;

        double dx = x2 - x1; // = n - 1
        double dy = yRange;
        // The X axis is the raw index, not normalised, so with many samples the elbow leans on
        // index spacing more than on distance.
        double lineLen = Math.Sqrt(dx * dx + dy * dy);

        // Endpoints are excluded because their distance to the line is always zero.
        for (int i = 1; i < n - 1; i++)
        {
            double xi = i;
            double yi = sorted[i];
            double dist = Math.Abs(dx * (y1 - yi) - dy * (x1 - xi)) / lineLen;

            if (dist > maxDist)
            {
                maxDist = dist;
                maxIdx = i;
            }
        }

        return maxIdx;
    }

    private void BuildSpatialIndex(Dictionary<Guid, SceneObjectRecord> objects)
    {
        _spatialIndex = new STRtree<SceneObjectRecord>();

        foreach (var record in objects.Values)
        {
            // The index stores bounding boxes, while the queries use centroid envelopes and then
            // test exact centroid distance. The box is only a prefilter.
            var envelope = new Envelope(
                record.BoundingBox.Min.X, record.BoundingBox.Max.X,
                record.BoundingBox.Min.Y, record.BoundingBox.Max.Y
            );
            _spatialIndex.Insert(envelope, record);
        }

        _spatialIndex.Build();
    }

    private List<Guid> GetNeighbors(Guid objectId, Dictionary<Guid, SceneObjectRecord> objects, double epsilon)
    {
        var neighbors = new List<Guid>();

        if (!objects.TryGetValue(objectId, out var obj))
            return neighbors;

        // A centroid with NaN or infinite coordinates gets no neighbours, so that object always
        // ends up as noise.
        if (!IsFinite(obj.Centroid))
            return neighbors;

        // Use spatial index if available for better performance on large datasets
        if (_spatialIndex != null)
        {
            // Query expanded envelope around the object's centroid
            var searchEnvelope = new Envelope(
                obj.Centroid.X - epsilon, obj.Centroid.X + epsilon,
                obj.Centroid.Y - epsilon, obj.Centroid.Y + epsilon
            );

            var candidates = _spatialIndex.Query(searchEnvelope);
            foreach (var candidate in candidates)
            {
                if (candidate.ObjectId == objectId)
                    continue;

                // The envelope is a square in X/Y, but DistanceTo is 3D, so Z also limits who
                // counts as a neighbour.
                if (obj.Centroid.DistanceTo(candidate.Centroid) <= epsilon)
                {
                    neighbors.Add(candidate.ObjectId);
                }
            }
        }
        else
        {
            // Fallback to brute-force for small datasets
            foreach (var (otherId, otherObj) in objects)
            {
                if (otherId == objectId)
                    continue;

                if (obj.Centroid.DistanceTo(otherObj.Centroid) <= epsilon)
                {
                    neighbors.Add(otherId);
                }
            }
        }

        return neighbors;
    }
}
