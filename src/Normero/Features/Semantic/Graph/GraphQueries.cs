/*
 * Answers neighborhood, path, subgraph and grouping queries over a SpatialGraph. The hop and path
 * queries run a breadth-first search over graph.GetNeighbors and never read edge weights or
 * distances. The subgraph copy adds the selected nodes first, then the edges between them, and
 * builds the spatial index last. Cluster and space lookups go through static id indexes held in
 * this class, which the next cluster or space query rebuilds whenever the graph it is given is not
 * the one last indexed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Normero.Features.Semantic.Graph
{
    /// <summary>
    /// Query operations on the spatial graph.
    /// </summary>
    public class GraphQueries
    {
        #region Neighborhood Queries

        /// <summary>
        /// Gets neighbors within N hops.
        /// </summary>
        public static List<GraphNode> GetNeighborsWithinHops(SpatialGraph graph, Guid nodeId, int maxHops)
        {
            var visited = new HashSet<Guid>();
            var result = new List<GraphNode>();
            var queue = new Queue<(Guid id, int hops)>();

            // The start node is marked visited at once, so a cycle back to it cannot enqueue it
            // again.
            queue.Enqueue((nodeId, 0));
            visited.Add(nodeId);

            while (queue.Count > 0)
            {
                var (currentId, hops) = queue.Dequeue();
                var currentNode = graph.GetNode(currentId);
                // Hop 0 is the start node itself, which is left out of the result.
                if (currentNode != null && hops > 0)
                    result.Add(currentNode);

                // Only nodes below maxHops are expanded: on a chain A-B-C with maxHops 1, B is
                // returned but never expanded, so the result is [B]; a maxHops of 0 or less gives
                // an empty list.
                if (hops < maxHops)
                {
                    var neighbors = graph.GetNeighbors(currentId);
                    foreach (var neighbor in neighbors)
                    {
                        // Marking a node as visited when it is enqueued, rather than when it is
                        // dequeued, keeps a node reached over several edges from appearing twice.
                        if (!visited.Contains(neighbor.ObjectId))
                        {
                            visited.Add(neighbor.ObjectId);
                            queue.Enqueue((neighbor.ObjectId, hops + 1));
                        }
                    }
                }
            }

            // The queue makes the list come out in order of nondecreasing hop count.
            return result;
        }

        /// <summary>
        /// Finds shortest path between two objects.
        /// </summary>
        public static List<GraphNode> FindPath(SpatialGraph graph, Guid sourceId, Guid targetId)
        {
            var sourceNode = graph.GetNode(sourceId);
            var targetNode = graph.GetNode(targetId);

            // A missing endpoint returns null, the same as an unreachable target.
            if (sourceNode == null || targetNode == null)
                return null;

            // BFS for shortest path
            var visited = new HashSet<Guid>();
            var queue = new Queue<Guid>();
            // Each discovered node maps to the node that first reached it; the source never gets
            // an entry because it is visited before the loop starts.
            var parent = new Dictionary<Guid, Guid>();

            queue.Enqueue(sourceId);
            visited.Add(sourceId);

            while (queue.Count > 0)
            {
                var currentId = queue.Dequeue();
                // When sourceId equals targetId, the first dequeue matches and the path is just
                // [source].
                if (currentId == targetId)
                {
                    // Reconstruct path
                    var path = new List<GraphNode>();
                    var current = targetId;
                    // The walk stops at the source because it has no parent entry: for A->B->C it
                    // adds C, then B, then the source A is appended, and reversing the list gives
                    // [A, B, C].
                    while (parent.ContainsKey(current))
                    {
                        var node = graph.GetNode(current);
                        if (node != null) path.Add(node);
                        current = parent[current];
                    }
                    if (sourceNode != null) path.Add(sourceNode);
                    path.Reverse();
                    return path;
                }

                // Search is unweighted, so the result has the fewest hops, not the shortest
                // geometric length.
                var neighbors = graph.GetNeighbors(currentId);
                foreach (var neighbor in neighbors)
                {
                    if (!visited.Contains(neighbor.ObjectId))
                    {
                        visited.Add(neighbor.ObjectId);
                        parent[neighbor.ObjectId] = currentId;
                        queue.Enqueue(neighbor.ObjectId);
                    }
                }
            }

            return null; // No path found
        }

        #endregion

        #region Subgraph Operations

        /// <summary>
        /// Extracts a subgraph containing only specified nodes.
        /// </summary>
        public static SpatialGraph GetSubgraph(SpatialGraph graph, HashSet<Guid> nodeIds)
        {
            var subgraph = new SpatialGraph();

            // Add nodes
            foreach (var nodeId in nodeIds)
            {
                var node = graph.GetNode(nodeId);
                if (node != null)
                    subgraph.AddNode(node);
            }

            // Add edges (only if both endpoints are in subgraph)
            foreach (var nodeId in nodeIds)
            {
                var edges = graph.GetEdges(nodeId);
                foreach (var edge in edges)
                {
                    // The edge is copied only when its target is also in the requested set.
                    if (nodeIds.Contains(edge.TargetId))
                    {
                        subgraph.AddEdge(edge);
                    }
                }
            }

            // The spatial index is built once, after every node and edge has been added.
            subgraph.BuildSpatialIndex();
            return subgraph;
        }

        #endregion

        #region Cluster Queries

        /// <summary>
        /// These indexes are shared by all graphs; they are rebuilt when a query comes from a
        /// different graph than the one last indexed.
        /// </summary>
        private static Dictionary<int, List<Guid>> _clusterIndex;
        private static Dictionary<Guid, List<Guid>> _spaceIndex;
        /// <summary>
        /// The value -1 is set on invalidation; together with the nulled dictionaries it forces a
        /// rebuild on the next query.
        /// </summary>
        private static int _indexedVersion;
        /// <summary>
        /// The weak reference lets the last indexed graph be collected; once it is gone,
        /// TryGetTarget fails and the next query rebuilds.
        /// </summary>
        private static WeakReference<SpatialGraph> _indexedGraph;

        /// <summary>
        /// Clears both indexes, so the next cluster or space query rebuilds them from whatever
        /// graph it is given.
        /// </summary>
        public static void InvalidateIndexes()
        {
            _clusterIndex = null;
            _spaceIndex = null;
            _indexedVersion = -1;
        }

        private static void EnsureIndexes(SpatialGraph graph)
        {
            // A rebuild happens only when the graph or its Version changes, so edits that do not
            // bump Version leave the indexes stale.
            if (_clusterIndex != null && _spaceIndex != null && _indexedVersion == graph.Version
                && _indexedGraph != null && _indexedGraph.TryGetTarget(out var indexed)
                && ReferenceEquals(indexed, graph))
                return;

            // New dictionaries replace the old ones whole, so no entries from a previous graph
            // remain.
            _clusterIndex = new Dictionary<int, List<Guid>>();
            _spaceIndex = new Dictionary<Guid, List<Guid>>();

            // A node with both a ClusterId and a SpaceId is listed in both indexes; within a list,
            // ids keep the order of GetAllNodes.
            foreach (var node in graph.GetAllNodes())
            {
                if (node.ClusterId.HasValue)
                {
                    if (!_clusterIndex.TryGetValue(node.ClusterId.Value, out var list))
                    {
                        list = new List<Guid>();
                        _clusterIndex[node.ClusterId.Value] = list;
                    }
                    list.Add(node.ObjectId);
                }

                if (node.SpaceId.HasValue)
                {
                    if (!_spaceIndex.TryGetValue(node.SpaceId.Value, out var list))
                    {
                        list = new List<Guid>();
                        _spaceIndex[node.SpaceId.Value] = list;
                    }
                    list.Add(node.ObjectId);
                }
            }

            _indexedVersion = graph.Version;
            _indexedGraph = new WeakReference<SpatialGraph>(graph);
        }

        /// <summary>
        /// Gets all nodes belonging to a cluster.
        /// </summary>
        public static List<GraphNode> GetNodesByCluster(SpatialGraph graph, int clusterId)
        {
            EnsureIndexes(graph);

            // The index holds ids only, so nodes are looked up again in the graph each call and
            // ids that no longer resolve are skipped.
            if (_clusterIndex != null && _clusterIndex.TryGetValue(clusterId, out var nodeIds))
            {
                var results = new List<GraphNode>(nodeIds.Count);
                foreach (var nodeId in nodeIds)
                {
                    var node = graph.GetNode(nodeId);
                    if (node != null) results.Add(node);
                }
                return results;
            }

            // An unknown cluster gives a fresh empty list rather than null.
            return new List<GraphNode>();
        }

        /// <summary>
        /// Gets all nodes belonging to a space.
        /// </summary>
        public static List<GraphNode> GetNodesBySpace(SpatialGraph graph, Guid spaceId)
        {
            EnsureIndexes(graph);

            if (_spaceIndex != null && _spaceIndex.TryGetValue(spaceId, out var nodeIds))
            {
                var results = new List<GraphNode>(nodeIds.Count);
                foreach (var nodeId in nodeIds)
                {
                    var node = graph.GetNode(nodeId);
                    if (node != null) results.Add(node);
                }
                return results;
            }

            // An unknown space likewise gives a fresh empty list rather than null.
            return new List<GraphNode>();
        }

        #endregion
    }
}
