/*
 * Stores a graph of scene nodes keyed by ObjectId, with an outgoing edge list per node, and
 * answers lookup, neighbor, radius and breadth-first queries over it. Every public member that
 * reads or changes nodes or edges holds _rwLock: reads share the read lock and changes take the
 * write lock. Each change to nodes or edges raises Version. Nodes must be added before the edges
 * that reference them. An STR tree over node bounding boxes exists only after BuildSpatialIndex
 * and is dropped by AddNode, RemoveNode and Clear; radius queries scan linearly until it is
 * rebuilt.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Strtree;

namespace Normero.Features.Semantic.Graph
{

    // Spatial graph - nodes and edges
    // Purpose: Represent geometric adjacency and spatial relationships

    /// <summary>
    /// SpatialGraph - Nodes = SceneObjects, Edges = spatial relationships.
    /// Thread-safe via ReaderWriterLockSlim.
    /// </summary>
    public class SpatialGraph
    {
        /// <summary>
        /// Every key here also has a list in _adjacency; AddNode creates both entries, and
        /// RemoveNode and Clear remove them together.
        /// </summary>
        private readonly Dictionary<Guid, GraphNode> _nodes = new();
        /// <summary>
        /// Outgoing edges per source node. An undirected edge is held twice, once under each
        /// endpoint, with the second copy made by GraphEdge.Reverse.
        /// </summary>
        private readonly Dictionary<Guid, List<GraphEdge>> _adjacency = new();
        /// <summary>
        /// With its default settings this lock rejects recursion, so a locked member must not call
        /// another locking member; private helpers run under the caller's lock instead.
        /// </summary>
        private readonly ReaderWriterLockSlim _rwLock = new();

        // Spatial index for efficient neighbor queries
        private STRtree<GraphNode> _spatialIndex;
        /// <summary>
        /// True only from BuildSpatialIndex until the next AddNode, RemoveNode or Clear; while it
        /// is false, radius queries scan every node.
        /// </summary>
        private bool _isSpatialIndexBuilt = false;

        // Version counter for invalidation tracking
        private int _version = 0;
        /// <summary>
        /// Rises once per AddNode, AddEdge, Clear and successful RemoveNode, so comparing two
        /// readings shows whether the graph changed. It is read without taking the lock.
        /// </summary>
        public int Version => _version;

        public int NodeCount
        {
            get
            {
                _rwLock.EnterReadLock();
                try { return _nodes.Count; }
                finally { _rwLock.ExitReadLock(); }
            }
        }

        public int EdgeCount
        {
            get
            {
                _rwLock.EnterReadLock();
                // Counts stored edge entries, so one undirected edge between A and B counts 2 and
                // one directed edge counts 1.
                try { return _adjacency.Values.Sum(edges => edges.Count); }
                finally { _rwLock.ExitReadLock(); }
            }
        }

        public void AddNode(GraphNode node)
        {
            if (node == null) throw new ArgumentNullException(nameof(node));

            _rwLock.EnterWriteLock();
            try
            {
                // Re-adding an existing ObjectId replaces the node and gives it a new empty
                // outgoing list; edges from other nodes that point to it stay in place.
                _nodes[node.ObjectId] = node;
                _adjacency[node.ObjectId] = new List<GraphEdge>();
                Interlocked.Increment(ref _version);

                // A built STR tree accepts no further inserts; invalidate it instead
                if (_isSpatialIndexBuilt && _spatialIndex != null)
                {
                    _isSpatialIndexBuilt = false;
                    _spatialIndex = null;
                }
            }
            finally
            {
                _rwLock.ExitWriteLock();
            }
        }

        public void AddEdge(GraphEdge edge)
        {
            if (edge == null) throw new ArgumentNullException(nameof(edge));

            _rwLock.EnterWriteLock();
            try
            {
                if (!_nodes.ContainsKey(edge.SourceId) || !_nodes.ContainsKey(edge.TargetId))
                    throw new ArgumentException("Both source and target nodes must exist in the graph");

                // The endpoint check above guarantees this list exists. The spatial index holds
                // only nodes, so adding an edge leaves it valid, and the version rises once even
                // when a reverse copy is added.
                _adjacency[edge.SourceId].Add(edge);
                Interlocked.Increment(ref _version);

                // For undirected graphs, add reverse edge (thread-safe)
                if (!edge.IsDirected)
                {
                    var reverseEdge = edge.Reverse();
                    _adjacency[edge.TargetId].Add(reverseEdge);
                }
            }
            finally
            {
                _rwLock.ExitWriteLock();
            }
        }

        public GraphNode GetNode(Guid nodeId)
        {
            _rwLock.EnterReadLock();
            try
            {
                // An unknown id gives null rather than an exception.
                _nodes.TryGetValue(nodeId, out var node);
                return node;
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        public List<GraphEdge> GetEdges(Guid nodeId)
        {
            _rwLock.EnterReadLock();
            try
            {
                if (_adjacency.TryGetValue(nodeId, out var edges))
                    return new List<GraphEdge>(edges);  // Return copy for thread safety
                // An unknown id gives an empty list, the same as a node with no outgoing edges.
                return new List<GraphEdge>();
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Follows outgoing edges only, so for a directed edge A→B, B is a neighbor of A but A is
        /// not a neighbor of B. The HashSet lists each target once even when several edges join the
        /// same pair.
        /// </summary>
        public List<GraphNode> GetNeighbors(Guid nodeId)
        {
            _rwLock.EnterReadLock();
            try
            {
                var neighbors = new HashSet<Guid>();
                var result = new List<GraphNode>();

                if (!_adjacency.TryGetValue(nodeId, out var edges))
                    return result;

                foreach (var edge in edges)
                {
                    if (neighbors.Add(edge.TargetId))
                    {
                        if (_nodes.TryGetValue(edge.TargetId, out var neighbor))
                            result.Add(neighbor);
                    }
                }

                return result;
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        public List<GraphNode> GetNeighborsWithin(GraphNode node, double radius)
        {
            _rwLock.EnterReadLock();
            try
            {
                // Use spatial index if available (O(log n))
                if (!_isSpatialIndexBuilt || _spatialIndex == null)
                    return GetNeighborsWithinLinear(node, radius);

                // Query spatial index for candidates
                var searchEnvelope = new Envelope(
                    node.Centroid.X - radius,
                    node.Centroid.X + radius,
                    node.Centroid.Y - radius,
                    node.Centroid.Y + radius);

                var candidates = _spatialIndex.Query(searchEnvelope);

                var result = new List<GraphNode>();
                foreach (var candidate in candidates)
                {
                    // The query node is skipped by id, so the node passed in need not be in the
                    // graph.
                    if (candidate.ObjectId == node.ObjectId) continue;

                    // Check exact distance
                    if (node.Centroid.DistanceTo(candidate.Centroid) <= radius)
                        result.Add(candidate);
                }

                return result;
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        // Fallback linear search if spatial index not built
        private List<GraphNode> GetNeighborsWithinLinear(GraphNode node, double radius)
        {
            // Must only run with the read lock held, because it reads _nodes directly.
            var result = new List<GraphNode>();

            foreach (var other in _nodes.Values)
            {
                if (other.ObjectId == node.ObjectId) continue;

                if (node.Centroid.DistanceTo(other.Centroid) <= radius)
                    result.Add(other);
            }

            return result;
        }

        // Build or rebuild the spatial index for fast neighbor queries
        public void BuildSpatialIndex()
        {
            _rwLock.EnterWriteLock();
            try
            {
                // The tree is rebuilt from scratch on every call, so it picks up every node added
                // since the last build.
                _spatialIndex = new STRtree<GraphNode>();

                foreach (var node in _nodes.Values)
                {
                    // Only the XY extent of each bounding box is indexed; Z plays no part in the
                    // candidate search.
                    var envelope = new Envelope(
                        node.BoundingBox.Min.X, node.BoundingBox.Max.X,
                        node.BoundingBox.Min.Y, node.BoundingBox.Max.Y);
                    _spatialIndex.Insert(envelope, node);
                }

                // After Build the tree takes no more inserts; setting the flag next is what lets
                // GetNeighborsWithin use it.
                _spatialIndex.Build();
                _isSpatialIndexBuilt = true;
            }
            finally
            {
                _rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns nodes in order of hop distance, starting with startId, over outgoing edges only;
        /// an unknown start gives an empty list.
        /// </summary>
        public List<GraphNode> BreadthFirstSearch(Guid startId)
        {
            _rwLock.EnterReadLock();
            try
            {
                if (!_nodes.ContainsKey(startId))
                    return new List<GraphNode>();

                var visited = new HashSet<Guid>();
                var queue = new Queue<Guid>();
                var result = new List<GraphNode>();

                queue.Enqueue(startId);
                // Marking a node visited when it is enqueued, not when it is dequeued, keeps it
                // from being queued twice, so cycles terminate.
                visited.Add(startId);

                while (queue.Count > 0)
                {
                    var currentId = queue.Dequeue();
                    result.Add(_nodes[currentId]);

                    if (_adjacency.TryGetValue(currentId, out var edges))
                    {
                        foreach (var edge in edges)
                        {
                            if (visited.Add(edge.TargetId))
                                queue.Enqueue(edge.TargetId);
                        }
                    }
                }

                return result;
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        public IEnumerable<GraphNode> GetAllNodes()
        {
            _rwLock.EnterReadLock();
            try
            {
                // ToList copies the nodes inside the lock; returning the lazy view would enumerate
                // the dictionary after the lock is released.
                return _nodes.Values.ToList();
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        public IEnumerable<GraphEdge> GetAllEdges()
        {
            _rwLock.EnterReadLock();
            try
            {
                // Materialized inside the lock for the same reason; the result includes both
                // stored copies of each undirected edge.
                return _adjacency.Values.SelectMany(edges => edges).ToList();
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Produces the JSON that GraphSerializer.Deserialize reads, so these property names must
        /// stay in step with it. EdgeWeights keys become EdgeType names that Enum.TryParse can read
        /// back, and Direction is not written. The lazy Select projections run during Serialize, so
        /// that call has to stay inside the read lock.
        /// </summary>
        public string ToJson()
        {
            _rwLock.EnterReadLock();
            try
            {
                // Comprehensive serialization including ClusterId and SpaceId for ghost tracking
                var serialized = new
                {
                    Nodes = _nodes.Values.Select(n => new
                    {
                        ObjectId = n.ObjectId,
                        Centroid = new { X = n.Centroid.X, Y = n.Centroid.Y, Z = n.Centroid.Z },
                        BoundingBox = new
                        {
                            Min = new { X = n.BoundingBox.Min.X, Y = n.BoundingBox.Min.Y, Z = n.BoundingBox.Min.Z },
                            Max = new { X = n.BoundingBox.Max.X, Y = n.BoundingBox.Max.Y, Z = n.BoundingBox.Max.Z }
                        },
                        ClusterId = n.ClusterId,
                        SpaceId = n.SpaceId
                    }),
                    Edges = _adjacency.Values.SelectMany(edges => edges).Select(e => new
                    {
                        SourceId = e.SourceId,
                        TargetId = e.TargetId,
                        IsDirected = e.IsDirected,
                        EdgeWeights = e.EdgeWeights.ToDictionary(kvp => kvp.Key.ToString(), kvp => kvp.Value),
                        SharedBoundaryLength = e.SharedBoundaryLength,
                        OverlapArea = e.OverlapArea,
                        VerticalOffset = e.VerticalOffset,
                        AttentionWeight = e.AttentionWeight
                    })
                };
                return System.Text.Json.JsonSerializer.Serialize(serialized, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        public void Clear()
        {
            _rwLock.EnterWriteLock();
            try
            {
                _nodes.Clear();
                _adjacency.Clear();
                // The index is dropped along with the nodes, because it would still reference
                // nodes that were removed.
                _spatialIndex = null;
                _isSpatialIndexBuilt = false;
                Interlocked.Increment(ref _version);
            }
            finally
            {
                _rwLock.ExitWriteLock();
            }
        }

        // Remove a node and its edges
        public bool RemoveNode(Guid nodeId)
        {
            _rwLock.EnterWriteLock();
            try
            {
                // An unknown id returns false without changing the version or the index.
                if (!_nodes.Remove(nodeId))
                    return false;

                _adjacency.Remove(nodeId);

                // Remove any edges pointing to this node
                foreach (var edges in _adjacency.Values)
                {
                    // Every remaining list is scanned, so the cost grows with the total edge
                    // count; this also removes the reverse copies of undirected edges that point
                    // here.
                    edges.RemoveAll(e => e.TargetId == nodeId);
                }

                // Invalidate spatial index
                _isSpatialIndexBuilt = false;
                _spatialIndex = null;

                Interlocked.Increment(ref _version);
                return true;
            }
            finally
            {
                _rwLock.ExitWriteLock();
            }
        }
    }
}
