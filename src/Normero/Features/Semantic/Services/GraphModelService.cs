using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Core;
using Normero.Features.Semantic.Graph;
using Normero.Features.Semantic.Services;

namespace Normero.Features.Semantic.Services
{
    /// <summary>
    /// H2: Graph Model Service
    /// Singleton service for building and querying spatial graph
    /// </summary>
    public class GraphModelService
    {
        /// <summary>
        /// Lazily created on first access; the double null check around the lock means the lock is
        /// only taken while the instance is still null.
        /// </summary>
        private static GraphModelService _instance;
        private static readonly object _lock = new object();

        public static GraphModelService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new GraphModelService();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Replaced wholesale by each BuildGraph call and set to null by Clear, so callers holding
        /// an earlier graph keep the old instance.
        /// </summary>
        private SpatialGraph _graph;
        private readonly EdgeDetector _edgeDetector = new EdgeDetector();
        private readonly SemanticKeyManagementService _keyService = SemanticKeyManagementService.Instance;

        private GraphModelService() { }

        /// <summary>
        /// Build graph from scene objects
        /// </summary>
        /// <param name="objects">Scene objects dictionary</param>
        /// <param name="config">Graph configuration</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Built spatial graph</returns>
        public SpatialGraph BuildGraph(Dictionary<Guid, SceneObjectRecord> objects, GraphConfig config, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Checked before anything else so a cancelled request leaves the previously built
            // graph in place.
            cancellationToken.ThrowIfCancellationRequested();
            PanelLogger.LogInfo($"GraphModelService: Building graph from {objects.Count} objects");
            
            // The new graph is built locally and published only once complete, so GetGraph during a
            // build returns the previous graph.
            var graph = new SpatialGraph();
            
            // Create nodes from scene objects
            foreach (var record in objects.Values)
            {
                cancellationToken.ThrowIfCancellationRequested();
                
                var node = new GraphNode
                {
                    ObjectId = record.ObjectId,
                    BoundingBox = record.BoundingBox,
                    Centroid = record.Centroid,
                    ClusterId = record.ClusterId,
                    SpaceId = record.SpaceId
                };
                graph.AddNode(node);
            }

            cancellationToken.ThrowIfCancellationRequested();
            
            // Build spatial index for optimization
            graph.BuildSpatialIndex();
            
            // Convert to list for index-based access (required for spatially optimized path)
            var objectsList = objects.Values.ToList();
            
            // Create edges between nearby objects
            int edgeCount = 0;
            // Keys are ordered pairs (smaller Guid first), so A-B and B-A map to the same entry
            // and each pair reaches DetectEdge once.
            var edgesAdded = new HashSet<(Guid, Guid)>();
            
            // H9: Track last progress log time
            var lastProgressLog = DateTime.Now;
            
            // H2: Use spatial optimization for edge detection to reduce O(n²) complexity
            if (config.EnableSpatialOptimization)
            {
                // H2: Spatial optimization - only compare objects within proximity bounds
                for (int i = 0; i < objectsList.Count; i++)
                {
                    // This per-iteration check makes the masked check below redundant in this
                    // branch.
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    // Check cancellation periodically
                    if ((i & 0x3F) == 0 && i > 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    
                    // H9: Log progress periodically
                    if ((DateTime.Now - lastProgressLog).TotalSeconds >= 5 || i == 0 || i == objectsList.Count - 1)
                    {
                        // With a single object this gives 1/1 (100.0%); the first and last objects
                        // always log, and others log only after 5 seconds have passed.
                        var progress = ((double)(i + 1) / objectsList.Count) * 100;
                        PanelLogger.LogInfo($"GraphModelService: Edge detection progress: {i + 1}/{objectsList.Count} objects ({progress:F1}%), {edgeCount} edges found");
                        lastProgressLog = DateTime.Now;
                    }
                    
                    var record1 = objectsList[i];
                    var node1 = graph.GetNode(record1.ObjectId);
                    // Only skips when the record's ObjectId never became a node, e.g. when a
                    // record's ObjectId differs from its dictionary key.
                    if (node1 == null) continue;
                    
                    // Get neighbors within max edge distance using spatial index
                    var nearbyNodes = graph.GetNeighborsWithin(node1, config.MaxEdgeDistance);
                    
                    foreach (var nearbyNode in nearbyNodes)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        
                        // Indexing by the node's ObjectId throws KeyNotFoundException when a
                        // record's ObjectId differs from its dictionary key.
                        var record2 = objects[nearbyNode.ObjectId];
                        if (record2 == null) continue;
                        
                        // Avoid duplicate edges
                        var key = record1.ObjectId.CompareTo(record2.ObjectId) < 0 
                            ? (record1.ObjectId, record2.ObjectId) 
                            : (record2.ObjectId, record1.ObjectId);
                        
                        // Marked as seen even when DetectEdge returns null, so a rejected pair is
                        // not tested again from the other side.
                        if (edgesAdded.Contains(key)) continue;
                        edgesAdded.Add(key);
                        
                        // A node returned by the neighbor query may be node1 itself; the ordered
                        // key then pairs the object with itself.
                        var edge = _edgeDetector.DetectEdge(record1, record2, config);
                        if (edge != null)
                        {
                            graph.AddEdge(edge);
                            edgeCount++;
                        }
                    }
                }
            }
            else
            {
                // Original O(n²) approach - compare all pairs
                for (int i = 0; i < objectsList.Count; i++)
                {
                    // Unlike the spatial branch, this branch has no dedup set; j > i alone
                    // guarantees each unordered pair is tested once.
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    // Check cancellation periodically
                    if ((i & 0x3F) == 0 && i > 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    
                    // H9: Log progress periodically
                    if ((DateTime.Now - lastProgressLog).TotalSeconds >= 5 || i == 0 || i == objectsList.Count - 1)
                    {
                        var progress = ((double)(i + 1) / objectsList.Count) * 100;
                        PanelLogger.LogInfo($"GraphModelService: Edge detection progress: {i + 1}/{objectsList.Count} objects ({progress:F1}%), {edgeCount} edges found");
                        lastProgressLog = DateTime.Now;
                    }
                    
                    for (int j = i + 1; j < objectsList.Count; j++)
                    {
                        // Checks cancellation every 64 inner steps (j multiple of 64) to keep the
                        // n² loop responsive without checking on every pair.
                        if ((j & 0x3F) == 0)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                        }
                        
                        var record1 = objectsList[i];
                        var record2 = objectsList[j];
                        
                        var edge = _edgeDetector.DetectEdge(record1, record2, config);
                        if (edge != null)
                        {
                            graph.AddEdge(edge);
                            edgeCount++;
                        }
                    }
                }
            }

            // H2: Calculate node metadata (neighbor counts) after all edges are created
            cancellationToken.ThrowIfCancellationRequested();
            
            // Runs only after all edges exist, because the counts depend on the complete edge set.
            foreach (var node in graph.GetAllNodes())
            {
                var edges = graph.GetEdges(node.ObjectId);
                node.Metadata["neighborCount"] = edges.Count.ToString();
                // An edge can carry several weight types, so one edge may count toward both the
                // contact and the functional counts.
                node.Metadata["physicalContactCount"] = edges.Count(e => e.EdgeWeights.ContainsKey(EdgeType.PhysicalContact)).ToString();
                node.Metadata["functionalRelationCount"] = edges.Count(e => e.EdgeWeights.ContainsKey(EdgeType.FunctionalRelation)).ToString();
            }
            
            // H2: Compute attention weights for all nodes
            cancellationToken.ThrowIfCancellationRequested();
            // Called after the metadata pass; ordering relative to the counts is kept in case the
            // weights read them.
            AttentionWeights.ComputeAttentionWeights(graph);
            
            // H2: Clean up memory after graph construction
            objectsList.Clear();
            // Local collections only; the graph returned keeps its own nodes and edges.
            edgesAdded.Clear();

            _graph = graph;
            PanelLogger.LogInfo($"GraphModelService: Graph built with {graph.NodeCount} nodes and {edgeCount} edges");
            return graph;
        }

        /// <summary>
        /// H2: Build graph asynchronously
        /// </summary>
        /// <param name="objects">Scene objects dictionary</param>
        /// <param name="config">Graph configuration</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Built spatial graph</returns>
        public async Task<SpatialGraph> BuildGraphAsync(Dictionary<Guid, SceneObjectRecord> objects, GraphConfig config, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Passing the token to Task.Run as well means an already cancelled token yields a
            // cancelled task without starting the build.
            return await Task.Run(() => BuildGraph(objects, config, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Get graph
        /// </summary>
        /// <returns>Spatial graph</returns>
        public SpatialGraph GetGraph()
        {
            return _graph;
        }

        /// <summary>
        /// Get neighbors of object
        /// </summary>
        /// <param name="objectId">Object ID</param>
        /// <returns>List of neighboring nodes</returns>
        public List<GraphNode> GetNeighbors(Guid objectId)
        {
            if (_graph == null)
            {
                PanelLogger.LogWarn("GraphModelService: Graph not built");
                return new List<GraphNode>();
            }
            // Every query below returns an empty list or null, or "{}" for serialization, when no
            // graph has been built.
            return _graph.GetNeighbors(objectId);
        }

        /// <summary>
        /// Get neighbors within radius
        /// </summary>
        /// <param name="objectId">Object ID</param>
        /// <param name="radius">Search radius</param>
        /// <returns>List of neighboring nodes</returns>
        public List<GraphNode> GetNeighborsWithin(Guid objectId, double radius)
        {
            if (_graph == null)
            {
                PanelLogger.LogWarn("GraphModelService: Graph not built");
                return new List<GraphNode>();
            }

            var node = _graph.GetNode(objectId);
            if (node == null)
                return new List<GraphNode>();

            return _graph.GetNeighborsWithin(node, radius);
        }

        /// <summary>
        /// Find path between two objects
        /// </summary>
        /// <param name="sourceId">Source object ID</param>
        /// <param name="targetId">Target object ID</param>
        /// <returns>Path from source to target</returns>
        public List<GraphNode> FindPath(Guid sourceId, Guid targetId)
        {
            if (_graph == null)
            {
                PanelLogger.LogWarn("GraphModelService: Graph not built");
                // Returns null here rather than an empty list, so callers must distinguish "no
                // graph" from "no path" themselves.
                return null;
            }
            return GraphQueries.FindPath(_graph, sourceId, targetId);
        }

        /// <summary>
        /// Get subgraph by object IDs
        /// </summary>
        /// <param name="objectIds">Set of object IDs</param>
        /// <returns>Subgraph</returns>
        public SpatialGraph GetSubgraph(HashSet<Guid> objectIds)
        {
            if (_graph == null)
            {
                PanelLogger.LogWarn("GraphModelService: Graph not built");
                return null;
            }
            return GraphQueries.GetSubgraph(_graph, objectIds);
        }

        /// <summary>
        /// Serialize graph to JSON
        /// </summary>
        /// <returns>JSON string</returns>
        public string SerializeGraph()
        {
            if (_graph == null)
            {
                PanelLogger.LogWarn("GraphModelService: Graph not built");
                return "{}";
            }
            return GraphSerializer.Serialize(_graph);
        }

        /// <summary>
        /// Clear graph
        /// </summary>
        public void Clear()
        {
            _graph = null;
        }
    }
}
