/*
 * Assigns every scene object an integer cluster id by growing clusters breadth-first from seed
 * objects. Cluster builds an STR-tree over each object's X/Y bounding-box footprint and stores it
 * in _spatialIndex. GrowCluster then reads that index through GetNearbyCandidates to fetch
 * neighbors. A neighbor joins when the mean affinity of all rules added through AddRule reaches
 * the configured threshold. With no rules every pair scores 0, so objects only group when that
 * threshold is 0 or below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Strtree;
using Normero.Features.Semantic.Core;

namespace Normero.Features.Semantic.Clustering
{
    public class RuleBasedClusteringEngine
    {
        private readonly List<IClusteringRule> _rules = new List<IClusteringRule>();
        /// <summary>
        /// Exists only during a Cluster call. Outside one it is null and neighbor lookups return
        /// nothing.
        /// </summary>
        private STRtree<SceneObjectRecord>? _spatialIndex;

        public void AddRule(IClusteringRule rule)
        {
            _rules.Add(rule);
        }

        public Dictionary<Guid, int> Cluster(
            Dictionary<Guid, SceneObjectRecord> objects, 
            ClusterConfig config)
        {
            // 1. Build spatial index for neighbor lookups
            BuildSpatialIndex(objects);

            // 2. Prepare for clustering
            var assignments = new Dictionary<Guid, int>();
            var currentClusterId = 0;
            // Each grown cluster includes its seed and is removed from this set, so the loop
            // always ends and gives each object exactly one id, counting up from 0.
            var unassigned = new HashSet<Guid>(objects.Keys);

            // 3. Seed-based clustering expansion
            // While there are unassigned objects
            while (unassigned.Any())
            {
                // Seed choice follows HashSet enumeration order, so cluster ids, and with
                // order-sensitive rules even memberships, can vary between runs.
                var seedId = unassigned.First();
                var cluster = GrowCluster(seedId, objects, unassigned, config);

                foreach (var id in cluster)
                {
                    assignments[id] = currentClusterId;
                    unassigned.Remove(id);
                }

                currentClusterId++;
            }

            _spatialIndex = null; // Cleanup
            return assignments;
        }

        /// <summary>
        /// Candidates are added to the cluster set as soon as they are found, so none is queued
        /// twice. Unassigned is only updated by the caller after growth finishes, which is why
        /// candidate filtering also checks this set.
        /// </summary>
        private HashSet<Guid> GrowCluster(
            Guid seedId, 
            Dictionary<Guid, SceneObjectRecord> objects, 
            HashSet<Guid> unassigned, 
            ClusterConfig config)
        {
            var cluster = new HashSet<Guid> { seedId };
            var queue = new Queue<Guid>();
            queue.Enqueue(seedId);

            while (queue.Any())
            {
                var currentId = queue.Dequeue();
                var currentObj = objects[currentId];

                // Find candidates from spatial index
                var candidates = GetNearbyCandidates(currentObj, unassigned, cluster, config.RuleBasedSearchRadius);

                foreach (var candidate in candidates)
                {
                    // Affinity is measured against the object being expanded, not the seed, so
                    // membership chains. If A–B and B–C pass, C joins A's cluster even when A–C
                    // would fail.
                    if (CalculateAggregateAffinity(currentObj, candidate) >= config.RuleBasedAffinityThreshold)
                    {
                        cluster.Add(candidate.ObjectId);
                        queue.Enqueue(candidate.ObjectId);
                    }
                }
            }

            return cluster;
        }

        private void BuildSpatialIndex(Dictionary<Guid, SceneObjectRecord> objects)
        {
            _spatialIndex = new STRtree<SceneObjectRecord>();
            foreach (var obj in objects.Values)
            {
                // Only X and Y are indexed. Objects stacked vertically share a footprint and are
                // found as neighbors regardless of height.
                var envelope = new Envelope(
                    obj.BoundingBox.Min.X, obj.BoundingBox.Max.X,
                    obj.BoundingBox.Min.Y, obj.BoundingBox.Max.Y);
                _spatialIndex.Insert(envelope, obj);
            }
            _spatialIndex.Build();
        }

        private List<SceneObjectRecord> GetNearbyCandidates(SceneObjectRecord current, HashSet<Guid> unassigned, HashSet<Guid> cluster, double searchRadius)
        {
            if (_spatialIndex == null) return new List<SceneObjectRecord>();

            // Square query of side 2×radius around the centroid. For example, centroid (10,10)
            // with radius 5 queries [5,15]×[5,15]. Any box overlapping the square matches, even
            // when its own centroid is farther away.
            var searchEnvelope = new Envelope(
                current.Centroid.X - searchRadius, current.Centroid.X + searchRadius,
                current.Centroid.Y - searchRadius, current.Centroid.Y + searchRadius);

            var results = _spatialIndex.Query(searchEnvelope);
            
            // Results include the current object and earlier members. The cluster check drops
            // them.
            return results
                .Where(c => unassigned.Contains(c.ObjectId) && !cluster.Contains(c.ObjectId))
                .ToList();
        }

        private double CalculateAggregateAffinity(SceneObjectRecord obj1, SceneObjectRecord obj2)
        {
            // With no rules, affinity is 0 for every pair rather than a division by zero.
            if (_rules.Count == 0) return 0;

            double totalAffinity = 0.0;
            foreach (var rule in _rules)
            {
                totalAffinity += rule.CalculateAffinity(obj1, obj2);
            }

            // Plain mean over rules. For example, scores of 1.0 and 0.4 from two rules give 0.7.
            return totalAffinity / _rules.Count;
        }
    }
}
