/*
 * Serves cluster and spatial-graph requests against the active Rhino document: one entry point
 * lower-cases the operation name and routes it to one handler per operation. The ensurecomputed
 * path indexes objects, computes per-object context features, clusters them, builds the graph,
 * writes graph attributes back into object user strings and records the typed-object count. The
 * stats, staleness, fallback-relationship and cluster-colouring handlers later read those user
 * strings back, while live relationships and graph drawing read the graph held by
 * GraphModelService. Staleness depends on the count and time that ensurecomputed stores on the
 * singleton, so its answers reflect only computations run through that same instance. The two
 * drawing handlers put their output on one shared layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Clustering;
using Normero.Features.Semantic.Graph;
using Normero.Features.Semantic.Services;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Normero.Features.Semantic.Handlers
{
    /// <summary>
    /// Handles ClusterGraph operations for urban analysis.
    /// Provides ensurecomputed, getclusterstats, getgraphrelationships, and getgraphstats.
    /// </summary>
    public class ClusterGraphHandler
    {
        /// <summary>
        /// Backing field for the lazily created singleton; the staleness fields below live on this
        /// one instance.
        /// </summary>
        private static ClusterGraphHandler? _instance;
        
        // Track when cluster/graph attributes were last computed
        private int _lastComputedObjectCount = 0;
        private string _lastComputedHash = string.Empty;
        /// <summary>
        /// DateTime.MinValue means ensurecomputed has not completed on this instance, and
        /// HandleCheckStaleness switches to a different rule in that case.
        /// </summary>
        private DateTime _lastComputedTime = DateTime.MinValue;
        /// <summary>
        /// Graph and topology drawings both go on this layer, and visualizegraph deletes every
        /// object on it, topology points and lines included, before it redraws.
        /// </summary>
        private const string GraphVizLayerName = "mirono:graph-viz";
        
        /// <summary>
        /// Created on first access; calls need to go through this instance so that staleness checks
        /// see the state that ensurecomputed recorded.
        /// </summary>
        public static ClusterGraphHandler Instance => _instance ??= new ClusterGraphHandler();
        
        /// <summary>
        /// Handles a ClusterGraph request.
        /// </summary>
        public async Task<ClusterGraphResponse> HandleClusterGraphAsync(ClusterGraphRequest request)
        {
            // Lower-casing makes operation names case-insensitive; a null operation becomes
            // "unknown", which falls through to the unsupported-operation error.
            var operation = request.Operation?.ToLower() ?? "unknown";
            PanelLogger.LogInfo($"ClusterGraphHandler: Handling operation '{operation}'");
            
            // Every handler needs a document, so a missing active document fails the request
            // before any routing.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return new ClusterGraphResponse { Success = false, Error = "No active document" };
            }
            
            // Only ensurecomputed is awaited; every other handler runs synchronously on the
            // calling thread and returns a finished result.
            return operation switch
            {
                "getclusterstats" => HandleGetClusterStats(doc),
                "getgraphstats" => HandleGetGraphStats(doc),
                "checkstaleness" => HandleCheckStaleness(doc),
                "ensurecomputed" => await HandleEnsureComputedAsync(doc, request),
                "getgraphrelationships" => HandleGetGraphRelationships(doc),
                "visualizeclusters" => HandleVisualizeClusters(doc),
                "visualizegraph" => HandleVisualizeGraph(doc),
                "visualizetopology" => HandleVisualizeTopology(doc),
                _ => new ClusterGraphResponse { Success = false, Error = $"Operation '{operation}' not supported" }
            };
        }
        
        /// <summary>
        /// Gets cluster statistics from objects with cluster attributes.
        /// </summary>
        private ClusterGraphResponse HandleGetClusterStats(RhinoDoc doc)
        {
            // Stats come purely from user strings written earlier, not from the live graph.
            var objects = doc.Objects.GetObjectList(ObjectType.AnyObject).ToList();
            
            var clusterCounts = new Dictionary<int, List<string>>(); // clusterId -> object types
            var clusterHeights = new Dictionary<int, List<double>>(); // clusterId -> heights
            var noiseCount = 0;
            var totalClustered = 0;
            
            foreach (var obj in objects)
            {
                if (obj == null || obj.IsDeleted) continue;
                
                var attrs = obj.Attributes;
                if (attrs == null) continue;
                
                var userStrings = attrs.GetUserStrings();
                if (userStrings == null) continue;
                
                // The user-string collection returns null for a missing key, so objects that were
                // never clustered are skipped along with those whose id does not parse.
                var clusterIdStr = userStrings["mirono:clusterId"];
                if (string.IsNullOrEmpty(clusterIdStr) || !int.TryParse(clusterIdStr, out var clusterId)) continue;
                
                // Counts objects with a parsable id, noise included.
                totalClustered++;
                
                // Negative ids mark noise: they count toward totalObjects and noiseCount but never
                // get a cluster entry.
                if (clusterId < 0)
                {
                    noiseCount++;
                    continue;
                }
                
                // mirono:type takes precedence over sim.core.type. Untyped members are grouped as
                // "object" when the most common type is chosen.
                var objType = userStrings["mirono:type"] ?? userStrings["sim.core.type"] ?? "object";
                
                // Both dictionaries gain a key together, so every cluster id in clusterCounts also
                // has a height list, possibly empty.
                if (!clusterCounts.ContainsKey(clusterId))
                {
                    clusterCounts[clusterId] = new List<string>();
                    clusterHeights[clusterId] = new List<double>();
                }
                
                clusterCounts[clusterId].Add(objType);
                
                // Heights parse with the invariant culture, so "12.5" reads as 12.5 whatever the
                // system locale; an unparsable height is dropped without removing the object from
                // the cluster's count.
                var heightStr = userStrings["mirono:height"];
                if (!string.IsNullOrEmpty(heightStr) && double.TryParse(heightStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var height))
                {
                    clusterHeights[clusterId].Add(height);
                }
            }
            
            // Build cluster stats sorted by cluster ID
            var clusterStats = clusterCounts
                .Select(kv =>
                {
                    var types = kv.Value;
                    // GroupBy keeps first-seen order and OrderByDescending is stable, so on a tie
                    // the type met first in document order wins; for [road, road, building,
                    // building] the result is road.
                    var mostCommonType = types.GroupBy(t => t).OrderByDescending(g => g.Count()).First().Key;
                    // Clusters whose members carry no parsable height report 0.0 rather than
                    // failing on an empty Average; heights 10 and 20 give 15.
                    var avgHeight = clusterHeights.TryGetValue(kv.Key, out var heights) && heights.Count > 0 ? heights.Average() : 0.0;
                    
                    return new Dictionary<string, object>
                    {
                        { "clusterId", kv.Key },
                        { "objectCount", types.Count },
                        { "type", mostCommonType },
                        { "averageHeight", avgHeight }
                    };
                })
                .OrderBy(c => (int)c["clusterId"])
                .ToList<object>();
            
            PanelLogger.LogInfo($"ClusterGraphHandler: getclusterstats — {clusterCounts.Count} clusters, {totalClustered} assigned, {noiseCount} noise");
            
            // ClusterCount and clusterCount exclude noise while totalObjects includes it; clusters
            // 0 and 1 holding 5 objects plus 2 noise objects give 2 clusters, 7 total and 2 noise.
            return new ClusterGraphResponse
            {
                Success = true,
                ClusterCount = clusterCounts.Count,
                ClusterStats = new Dictionary<string, object>
                {
                    { "totalObjects", totalClustered },
                    { "clusterCount", clusterCounts.Count },
                    { "noiseCount", noiseCount },
                    { "clusters", clusterStats }
                }
            };
        }
        
        /// <summary>
        /// Gets graph statistics from objects with graph attributes.
        /// </summary>
        private ClusterGraphResponse HandleGetGraphStats(RhinoDoc doc)
        {
            var objects = doc.Objects.GetObjectList(ObjectType.AnyObject).ToList();
            
            var nodeCount = 0;
            var edgeCount = 0;
            var neighborCounts = new List<int>();
            var edgeTypeCounts = new Dictionary<string, int>();
            
            foreach (var obj in objects)
            {
                if (obj == null || obj.IsDeleted) continue;
                
                var attrs = obj.Attributes;
                if (attrs == null) continue;
                
                var userStrings = attrs.GetUserStrings();
                if (userStrings == null) continue;
                
                // Only objects with a mirono:graphNodeId count as nodes. Neighbour lists on any
                // other objects are ignored.
                var graphNodeId = userStrings["mirono:graphNodeId"];
                // A non-empty graph node id makes the object a node even when its neighbour string
                // is missing or malformed.
                if (!string.IsNullOrEmpty(graphNodeId))
                {
                    nodeCount++;
                    
                    var neighborsStr = userStrings["mirono:neighbors"];
                    if (!string.IsNullOrEmpty(neighborsStr))
                    {
                        try
                        {
                            // mirono:neighbors is expected to be a JSON array of id strings. A
                            // literal "null" gives zero neighbours.
                            var neighbors = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<string>>(neighborsStr);
                            var neighborCount = neighbors?.Count ?? 0;
                            edgeCount += neighborCount;
                            neighborCounts.Add(neighborCount);
                        }
                        catch (System.Text.Json.JsonException ex)
                        {
                            Normero.Core.Infrastructure.Services.PanelLogger.LogWarn(
                                $"ClusterGraphHandler: Malformed neighbors JSON on object {obj.Id}: {ex.Message}");
                            // A malformed list still records a zero for this node, so the average
                            // is taken over every node rather than over well-formed ones only.
                            neighborCounts.Add(0);
                        }
                    }
                    else
                    {
                        // Nodes with no neighbour string also enter the average as zero-degree
                        // nodes.
                        neighborCounts.Add(0);
                    }
                }
            }
            
            // Get actual graph from GraphModelService for edge type counts
            var graph = GraphModelService.Instance.GetGraph();
            // Edge-type counts come from the in-memory graph rather than user strings, so they
            // stay empty when no graph is held even if user strings exist.
            if (graph != null)
            {
                var allEdges = graph.GetAllEdges();
                foreach (var edge in allEdges)
                {
                    // An edge carrying weights for several types adds one to each of those types'
                    // counts.
                    foreach (var edgeType in edge.EdgeWeights.Keys)
                    {
                        var typeName = edgeType.ToString();
                        edgeTypeCounts.TryGetValue(typeName, out var count);
                        edgeTypeCounts[typeName] = count + 1;
                    }
                }
            }
            
            // Each relation is listed on both endpoints: A with [B, C], B with [A] and C with [A]
            // sum to 4 and give 2 edges. Integer division drops the half from an odd sum.
            edgeCount /= 2; // Each edge counted twice
            
            // Average degree over nodes; degrees 2, 1 and 1 give 1.33, logged as 1.3.
            var avgNeighbors = neighborCounts.Count > 0 ? neighborCounts.Average() : 0.0;
            
            PanelLogger.LogInfo($"ClusterGraphHandler: getgraphstats — {nodeCount} nodes, {edgeCount} edges, avg={avgNeighbors:F1}");
            
            return new ClusterGraphHandler.ClusterGraphResponse
            {
                Success = true,
                GraphNodeCount = nodeCount,
                GraphEdgeCount = edgeCount,
                GraphStats = new Dictionary<string, object>
                {
                    { "nodeCount", nodeCount },
                    { "edgeCount", edgeCount },
                    { "averageNeighbors", avgNeighbors },
                    { "edgeTypes", edgeTypeCounts }
                }
            };
        }
        
        /// <summary>
        /// Checks if cluster/graph data is stale based on object count changes.
        /// </summary>
        private ClusterGraphResponse HandleCheckStaleness(RhinoDoc doc)
        {
            var objects = doc.Objects.GetObjectList(ObjectType.AnyObject).ToList();
            
            var currentObjectCount = 0;
            var objectsWithType = 0;
            var objectsWithCluster = 0;
            var objectsWithGraph = 0;
            
            foreach (var obj in objects)
            {
                if (obj == null || obj.IsDeleted) continue;
                
                var attrs = obj.Attributes;
                if (attrs == null) continue;
                
                var userStrings = attrs.GetUserStrings();
                if (userStrings == null) continue;
                
                // Count objects with type
                var objType = userStrings["mirono:type"];
                var simType = userStrings["sim.core.type"];
                // An empty mirono:type falls back to sim.core.type. The "undefined" value then
                // excludes the object either way.
                var effectiveType = !string.IsNullOrEmpty(objType) ? objType : simType;
                
                // Untyped objects and objects typed "undefined" are left out of both counters,
                // which always move together, so currentObjectCount equals objectsWithType.
                if (!string.IsNullOrEmpty(effectiveType) && effectiveType != "undefined")
                {
                    currentObjectCount++;
                    objectsWithType++;
                }
                
                // Cluster and graph presence are counted on every object with user strings, typed
                // or not, and only test for a non-empty value.
                if (!string.IsNullOrEmpty(userStrings["mirono:clusterId"])) objectsWithCluster++;
                if (!string.IsNullOrEmpty(userStrings["mirono:graphNodeId"])) objectsWithGraph++;
            }
            
            // Determine staleness
            var isStale = false;
            
            // Computed with 40 typed objects, 42 now is stale and 40 is fresh even if different
            // objects were typed in between, since only the count is compared. Before any run on
            // this instance, 10 typed objects with no clusterId strings are stale, while clusterId
            // strings left from an earlier session make them fresh.
            if (_lastComputedTime != DateTime.MinValue)
            {
                // Stale if the typed object count changed since the last computation
                isStale = currentObjectCount != _lastComputedObjectCount;
            }
            else
            {
                // Never computed - needs computation if we have typed objects but no clusters
                isStale = currentObjectCount > 0 && objectsWithCluster == 0;
            }
            
            // Check if OptiX features are needed for shadow edges
            var graph = GraphModelService.Instance.GetGraph();
            // Context features are reported as needed when typed objects exist and either no graph
            // is held or no edge carries a ShadowNeighbor weight.
            var needsOptiX = (graph == null || !graph.GetAllEdges().Any(e => e.EdgeWeights.ContainsKey(EdgeType.ShadowNeighbor))) && currentObjectCount > 0;
            
            PanelLogger.LogInfo($"ClusterGraphHandler: checkstaleness — {objectsWithType} typed, {objectsWithCluster} clustered, {objectsWithGraph} graphed, isStale={isStale}");
            
            // NeedsClusters and NeedsGraph both report only whether any typed object exists and do
            // not depend on isStale. In the stale message the last count is 0 if nothing has been
            // computed on this instance yet.
            return new ClusterGraphResponse
            {
                Success = true,
                IsStale = isStale,
                NeedsClusters = objectsWithType > 0,
                NeedsGraph = objectsWithType > 0,
                NeedsOptiX = needsOptiX,
                ObjectsWithType = objectsWithType,
                Message = isStale 
                    ? $"Graph is stale — {objectsWithType} typed objects, last computed for {_lastComputedObjectCount}" 
                    : objectsWithType > 0 
                        ? $"Graph is up-to-date — {objectsWithType} typed objects, {objectsWithCluster} clustered"
                        : "No objects with mirono:type found. Assign types to objects first."
            };
        }
        
        /// <summary>
        /// Internal method for workflow orchestrator — computes clusters + graph using existing pipeline.
        /// </summary>
        public async Task<ClusterGraphResponse> HandleEnsureComputedInternalAsync(RhinoDoc doc, ClusterConfig? clusterConfig = null, GraphConfig? graphConfig = null, List<Guid>? objectIds = null, int raysPerObject = 16)
        {
            // Wraps the arguments in a request so the workflow path runs exactly the same
            // pipeline, staleness bookkeeping included, as the public ensurecomputed operation.
            var request = new ClusterGraphRequest
            {
                Operation = "ensurecomputed",
                ClusterConfig = clusterConfig,
                GraphConfig = graphConfig,
                ObjectIds = objectIds,
                RaysPerObject = raysPerObject
            };
            // Awaited directly; the pipeline's own catch blocks already turn errors and
            // cancellation into failed responses.
            return await HandleEnsureComputedAsync(doc, request);
        }
        
        /// <summary>
        /// Ensures clusters and graph are computed, running the full pipeline if needed.
        /// </summary>
        private async Task<ClusterGraphResponse> HandleEnsureComputedAsync(RhinoDoc doc, ClusterGraphRequest request)
        {
            // One stopwatch spans all steps, so each logged time is cumulative from the start, not
            // the length of that step alone.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            
            try
            {
                // Step 1: Index scene objects
                PanelLogger.LogInfo("ClusterGraphHandler: ensurecomputed — Step 1/3: Indexing scene objects...");
                var sceneIndexService = SceneIndexService.Instance;
                // A non-empty ObjectIds list limits indexing to those objects; null or empty
                // indexes the whole scene. The returned records feed every later step.
                var objects = request.ObjectIds != null && request.ObjectIds.Count > 0
                    ? await sceneIndexService.IndexSceneSubsetAsync(doc, request.ObjectIds)
                    : await sceneIndexService.IndexSceneAsync(doc);
                    
                // An empty index stops before any feature, cluster or graph work and leaves the
                // recorded computation state untouched.
                if (objects.Count == 0)
                {
                    return new ClusterGraphResponse
                    {
                        Success = false,
                        Error = "No objects found to compute graph from. Index the scene first."
                    };
                }
                
                PanelLogger.LogInfo($"ClusterGraphHandler: ensurecomputed — Indexed {objects.Count} objects in {sw.ElapsedMilliseconds}ms");
                
                // Step 1.5: Compute OptiX features (multi-ray casting for shadow/adjacency)
                PanelLogger.LogInfo("ClusterGraphHandler: ensurecomputed — Step 1.5: Computing OptiX context features...");
                var optiXService = OptiXContextService.Instance;
                // Runs before clustering and graph building, which receive the same object
                // records; RaysPerObject is 16 unless the request sets it. Task.Run moves this and
                // the next two heavy steps off the calling thread.
                await Task.Run(() => optiXService.ComputeContextFeatures(objects, request.RaysPerObject));
                PanelLogger.LogInfo($"ClusterGraphHandler: ensurecomputed — OptiX features computed in {sw.ElapsedMilliseconds}ms");
                
                // Step 2: Run clustering
                PanelLogger.LogInfo("ClusterGraphHandler: ensurecomputed — Step 2/3: Clustering objects...");
                // A missing or unconvertible config falls back to default settings instead of
                // failing the request.
                var clusterConfig = DeserializeConfig<ClusterConfig>(request.ClusterConfig) ?? new ClusterConfig();
                var clusteringService = ClusteringService.Instance;
                var clusterAssignments = await Task.Run(() => clusteringService.Cluster(objects, clusterConfig));
                
                // Counts distinct non-negative ids only, so noise never adds a cluster;
                // assignments with ids 0, 0, 1 and -1 give 2.
                var clusterCount = clusterAssignments.Values
                    .Where(a => a.ClusterId >= 0)
                    .Select(a => a.ClusterId)
                    .Distinct()
                    .Count();
                    
                PanelLogger.LogInfo($"ClusterGraphHandler: ensurecomputed — {clusterCount} clusters found in {sw.ElapsedMilliseconds}ms");
                
                // Step 3: Build graph
                PanelLogger.LogInfo("ClusterGraphHandler: ensurecomputed — Step 3/3: Building spatial graph...");
                var graphConfig = DeserializeConfig<GraphConfig>(request.GraphConfig) ?? new GraphConfig();
                var graphService = GraphModelService.Instance;
                // The graph is built from the same indexed records and the resolved graph config.
                var graph = await Task.Run(() => graphService.BuildGraph(objects, graphConfig));
                
                // Step 4: Persist attributes to Rhino user strings
                var autoService = AutoComputedAttributesService.Instance;
                // The write-back walks graph nodes, so indexed objects that did not become nodes
                // are not updated here.
                foreach (var node in graph.GetAllNodes())
                {
                    // Passes the node's object id as both the object and the node id. The
                    // neighbour list feeds mirono:neighbors, which the stats and fallback paths read
                    // later.
                    var neighbors = graph.GetNeighbors(node.ObjectId).Select(n => n.ObjectId).ToList();
                    autoService.UpdateGraphAttributes(node.ObjectId, node.ObjectId, neighbors);
                }
                
                // Step 5: Invalidate GraphQueries caches so adjacency uses the new graph
                GraphQueries.InvalidateIndexes();
                
                // Records the typed count that staleness later compares with.
                _lastComputedObjectCount = HandleCheckStaleness(doc).ObjectsWithType;
                // Recorded only after every step succeeded; a failure or cancellation above leaves
                // the previous count and time in place, so staleness keeps comparing against the
                // last successful run.
                _lastComputedTime = DateTime.UtcNow;
                
                sw.Stop();
                PanelLogger.LogInfo($"ClusterGraphHandler: ensurecomputed — Complete in {sw.ElapsedMilliseconds}ms — {graph.NodeCount} nodes, {graph.EdgeCount} edges, {clusterCount} clusters");
                
                // Build cluster assignments response
                var assignmentsDict = new Dictionary<Guid, int>();
                // Noise objects stay in the assignments with their negative ids, so callers get
                // every entry the clustering returned, not only cluster members.
                foreach (var kvp in clusterAssignments)
                {
                    assignmentsDict[kvp.Key] = kvp.Value.ClusterId;
                }
                
                return new ClusterGraphResponse
                {
                    Success = true,
                    ClusterCount = clusterCount,
                    GraphNodeCount = graph.NodeCount,
                    GraphEdgeCount = graph.EdgeCount,
                    ClusterAssignments = assignmentsDict,
                    // Placeholder features are never written to the records, so none there means OptiX did not run.
                    NeedsOptiX = objects.Values.All(o => o.OptiXFeatures == null),
                    Message = $"Computed {graph.NodeCount} nodes, {graph.EdgeCount} edges, {clusterCount} clusters in {sw.ElapsedMilliseconds}ms"
                };
            }
            catch (OperationCanceledException)
            {
                // This catch must stay ahead of the general one, since OperationCanceledException
                // is also an Exception and would otherwise be reported as a failure.
                return new ClusterGraphResponse { Success = false, Error = "Computation was cancelled" };
            }
            catch (Exception ex)
            {
                // Any other error is logged and returned as an unsuccessful response instead of
                // propagating to the caller.
                PanelLogger.LogError($"ClusterGraphHandler: ensurecomputed failed: {ex.Message}");
                return new ClusterGraphResponse { Success = false, Error = $"Computation failed: {ex.Message}" };
            }
        }

        /// <summary>
        /// Deserializes a config object from either the typed C# instance or JsonElement.
        /// </summary>
        private T? DeserializeConfig<T>(object? configObj) where T : class
        {
            // Null means the caller gave no config; callers then fall back to defaults.
            if (configObj == null) return null;
            
            // Direct type match (common case)
            if (configObj is T typed) return typed;
            
            // JsonSerializer deserialization for JsonElement or other objects
            try
            {
                // JSON payloads arrive as JsonElement; their raw text is deserialized with default
                // options, so property names must match the target type's names in case.
                if (configObj is JsonElement je)
                {
                    return System.Text.Json.JsonSerializer.Deserialize<T>(je.GetRawText());
                }
                // Any other object is converted by a serialize-then-deserialize round trip, which
                // works for dictionaries or objects whose property names match the target type.
                var json = System.Text.Json.JsonSerializer.Serialize(configObj);
                return System.Text.Json.JsonSerializer.Deserialize<T>(json);
            }
            catch
            {
                // Conversion failures of every kind return null, which callers treat as "use the
                // default config", so a bad config never aborts the pipeline.
                return null;
            }
        }
        
        /// <summary>
        /// Gets graph relationships from the live SpatialGraph model (edges with types and weights).
        /// Falls back to reading mirono:neighbors from Rhino user strings if the graph has not been built yet.
        /// </summary>
        private ClusterGraphResponse HandleGetGraphRelationships(RhinoDoc doc)
        {
            var graph = GraphModelService.Instance.GetGraph();
            // A graph with at least one node wins; an empty or absent graph falls back to the
            // neighbour lists stored in user strings.
            if (graph != null && graph.NodeCount > 0)
            {
                return BuildRelationshipsFromLiveGraph(doc, graph);
            }
            
            // Fallback: scan user strings (legacy path, used before graph has been computed)
            return BuildRelationshipsFromUserStrings(doc);
        }
        
        /// <summary>
        /// Builds relationship list from the live SpatialGraph with EdgeType and Weight breakdown.
        /// </summary>
        private ClusterGraphResponse BuildRelationshipsFromLiveGraph(RhinoDoc doc, SpatialGraph graph)
        {
            var relationships = new List<Dictionary<string, object>>();
            // Keys put the smaller id first, so A→B and B→A collapse into one entry.
            var seenEdges = new HashSet<string>();
            // Caps the response at 200 relationships; edges past the cap are dropped without
            // notice, in the graph's enumeration order.
            var maxEdges = 200;
            
            var nodeData = new Dictionary<Guid, (string name, string type, int clusterId)>();
            
            foreach (var node in graph.GetAllNodes())
            {
                // Nodes whose objects are gone from the document get no entry; their edges still
                // appear, named by the first 8 characters of the id and typed "object".
                var obj = doc.Objects.FindId(node.ObjectId);
                if (obj == null) continue;
                
                var userStrings = obj.Attributes?.GetUserStrings();
                // Name falls back through mirono:name, the object name, then the first 8 characters
                // of the id.
                var name = userStrings?["mirono:name"] ?? obj.Name ?? node.ObjectId.ToString()[..8];
                // An empty mirono:type is not null, so it is kept as an empty type rather than
                // falling back as it does in the staleness check.
                var type = userStrings?["mirono:type"] ?? userStrings?["sim.core.type"] ?? "object";
                
                nodeData[node.ObjectId] = (name, type, node.ClusterId ?? -1);
            }
            
            foreach (var edge in graph.GetAllEdges())
            {
                // The cap is checked before deduplication, so at most 200 distinct relationships
                // are returned.
                if (relationships.Count >= maxEdges) break;
                
                var edgeKey = edge.SourceId.CompareTo(edge.TargetId) < 0 
                    ? $"{edge.SourceId}→{edge.TargetId}" 
                    : $"{edge.TargetId}→{edge.SourceId}";
                
                if (!seenEdges.Add(edgeKey)) continue;
                
                // A missing node leaves the default tuple with null name and type, which the
                // fallbacks below replace.
                nodeData.TryGetValue(edge.SourceId, out var src);
                nodeData.TryGetValue(edge.TargetId, out var tgt);
                
                var edgeTypes = edge.EdgeWeights.Keys.Select(k => k.ToString()).ToList();
                // Weights become doubles keyed by edge-type name, one map per relationship.
                var weightsDict = edge.EdgeWeights.ToDictionary(kvp => kvp.Key.ToString(), kvp => (double)kvp.Value);
                
                // Edges with no weights are reported as a plain "neighbor" relationship; distance
                // is the length of the edge's direction vector.
                relationships.Add(new Dictionary<string, object>
                {
                    { "sourceId", edge.SourceId.ToString() },
                    { "targetId", edge.TargetId.ToString() },
                    { "sourceName", src.name ?? edge.SourceId.ToString()[..8] },
                    { "targetName", tgt.name ?? edge.TargetId.ToString()[..8] },
                    { "sourceType", src.type ?? "object" },
                    { "targetType", tgt.type ?? "object" },
                    { "edgeTypes", edgeTypes.Count > 0 ? edgeTypes : new List<string> { "neighbor" } },
                    { "weights", weightsDict },
                    { "distance", edge.Direction.Length }
                });
            }
            
            PanelLogger.LogInfo($"ClusterGraphHandler: getgraphrelationships (live) — {relationships.Count} edges");
            return new ClusterGraphResponse { Success = true, GraphRelationships = relationships };
        }
        
        /// <summary>
        /// Legacy path: builds relationship list by reading mirono:neighbors from Rhino user strings.
        /// Used when no graph has been computed yet.
        /// </summary>
        private ClusterGraphResponse BuildRelationshipsFromUserStrings(RhinoDoc doc)
        {
            var objects = doc.Objects.GetObjectList(ObjectType.AnyObject).ToList();
            
            // First pass indexes only objects carrying a mirono:graphNodeId, keyed by their Guid
            // string, so the second pass can name both ends of each edge.
            var objectData = new Dictionary<string, (string name, string type, int clusterId)>();
            
            foreach (var obj in objects)
            {
                if (obj == null || obj.IsDeleted) continue;
                
                var userStrings = obj.Attributes?.GetUserStrings();
                if (userStrings == null) continue;
                
                var graphNodeId = userStrings["mirono:graphNodeId"];
                if (string.IsNullOrEmpty(graphNodeId)) continue;
                
                var name = userStrings["mirono:name"] ?? obj.Name ?? obj.Id.ToString()[..8];
                var type = userStrings["mirono:type"] ?? userStrings["sim.core.type"] ?? "object";
                var clusterIdStr = userStrings["mirono:clusterId"];
                // A missing or unparsable cluster id leaves clusterId at 0, so such objects are
                // recorded as cluster 0 rather than -1.
                int.TryParse(clusterIdStr, out var clusterId);
                
                objectData[obj.Id.ToString()] = (name, type, clusterId);
            }
            
            var relationships = new List<Dictionary<string, object>>();
            var seenEdges = new HashSet<string>();
            
            // Second pass walks each object's mirono:neighbors list and turns every entry into one
            // relationship.
            foreach (var obj in objects)
            {
                // The 200 limit is checked in both loops, so the list stops growing as soon as it
                // is reached.
                if (relationships.Count >= 200) break;
                if (obj == null || obj.IsDeleted) continue;
                
                var userStrings = obj.Attributes?.GetUserStrings();
                if (userStrings == null) continue;
                
                var neighborsStr = userStrings["mirono:neighbors"];
                if (string.IsNullOrEmpty(neighborsStr)) continue;
                
                List<string>? neighborIds = null;
                try
                {
                    neighborIds = System.Text.Json.JsonSerializer.Deserialize<List<string>>(neighborsStr);
                }
                catch (System.Text.Json.JsonException ex)
                {
                    Normero.Core.Infrastructure.Services.PanelLogger.LogWarn(
                        $"ClusterGraphHandler: Malformed neighbors JSON on object {obj.Id}: {ex.Message}");
                    continue;
                }
                
                // A literal "null" list deserializes to null and is skipped like a missing one.
                if (neighborIds == null) continue;
                
                var sourceId = obj.Id.ToString();
                // Only objects that also carry a mirono:graphNodeId can act as a source.
                if (!objectData.TryGetValue(sourceId, out var source)) continue;
                
                foreach (var neighborId in neighborIds)
                {
                    if (relationships.Count >= 200) break;
                    
                    // Ordinal ordering of the two id strings gives one key per unordered pair, so
                    // the reverse listing on the neighbour is skipped.
                    var edgeKey = string.Compare(sourceId, neighborId, StringComparison.Ordinal) < 0 ? $"{sourceId}→{neighborId}" : $"{neighborId}→{sourceId}";
                    if (!seenEdges.Add(edgeKey)) continue;
                    
                    // Neighbours without a graph node id, or no longer in the document, still
                    // produce an edge named by the first 8 characters of their id and typed
                    // "unknown".
                    if (!objectData.TryGetValue(neighborId, out var target))
                        target = (neighborId.Substring(0, 8), "unknown", -1);
                    
                    // Fallback relationships carry no weights and a distance of 0.0, since user
                    // strings store only neighbour ids.
                    relationships.Add(new Dictionary<string, object>
                    {
                        { "sourceId", sourceId },
                        { "targetId", neighborId },
                        { "sourceName", source.name },
                        { "targetName", target.name ?? neighborId.Substring(0, 8) },
                        { "sourceType", source.type },
                        { "targetType", target.type ?? "unknown" },
                        { "edgeTypes", new List<string> { "neighbor" } },
                        { "weights", new Dictionary<string, double>() },
                        { "distance", 0.0 }
                    });
                }
            }
            
            PanelLogger.LogInfo($"ClusterGraphHandler: getgraphrelationships (UserStrings) — {relationships.Count} edges");
            return new ClusterGraphResponse { Success = true, GraphRelationships = relationships };
        }
        
        /// <summary>
        /// Visualizes clusters by assigning distinct display colors to cluster members.
        /// </summary>
        private ClusterGraphResponse HandleVisualizeClusters(RhinoDoc doc)
        {
            var objects = doc.Objects.GetObjectList(ObjectType.AnyObject).ToList();
            var clusterColorCount = 0;
            // Caches one colour per cluster id so all members of a cluster share it;
            // colorMap.Count is the number of distinct ids seen, noise ids included.
            var colorMap = new Dictionary<int, System.Drawing.Color>();
            
            foreach (var obj in objects)
            {
                if (obj == null || obj.IsDeleted) continue;
                
                var userStrings = obj.Attributes?.GetUserStrings();
                var clusterIdStr = userStrings?["mirono:clusterId"];
                
                // Objects without a parsable cluster id keep their current colour, and noise, with
                // negative ids, is painted gray.
                if (!string.IsNullOrEmpty(clusterIdStr) && int.TryParse(clusterIdStr, out var clusterId))
                {
                    if (!colorMap.TryGetValue(clusterId, out var color))
                    {
                        color = clusterId < 0 ? System.Drawing.Color.Gray : GetDistinctColor(clusterId);
                        colorMap[clusterId] = color;
                    }
                    
                    // Works on a copy of the attributes and commits it through ModifyAttributes;
                    // the colour source has to switch to object colour, or a layer-driven colour
                    // would keep showing.
                    var attrs = obj.Attributes.Duplicate();
                    attrs.ObjectColor = color;
                    attrs.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
                    doc.Objects.ModifyAttributes(obj, attrs, true);
                    clusterColorCount++;
                }
            }
            
            // One redraw after all changes instead of one per object.
            doc.Views.Redraw();
            
            PanelLogger.LogInfo($"ClusterGraphHandler: visualizeclusters — colored {clusterColorCount} objects in {colorMap.Count} clusters");
            
            return new ClusterGraphResponse
            {
                Success = true,
                Message = $"Colored {clusterColorCount} objects across {colorMap.Count} clusters"
            };
        }
        
        /// <summary>
        /// Visualizes graph edges as curves between connected nodes.
        /// </summary>
        private ClusterGraphResponse HandleVisualizeGraph(RhinoDoc doc)
        {
            // FindByFullPath returns the given -1 when no layer has this path, which leads to
            // creating the layer.
            var vizLayerIndex = doc.Layers.FindByFullPath(GraphVizLayerName, -1);
            
            if (vizLayerIndex < 0)
            {
                var vizLayer = new Rhino.DocObjects.Layer();
                { vizLayer.Name = GraphVizLayerName; vizLayer.Color = System.Drawing.Color.CornflowerBlue; }
                vizLayerIndex = doc.Layers.Add(vizLayer);
            }
            else
            {
                // Reusing the layer first deletes what an earlier graph or topology drawing left
                // on it, so repeated calls do not stack lines.
                var existingObjs = doc.Objects.FindByLayer(GraphVizLayerName);
                if (existingObjs != null)
                {
                    foreach (var obj in existingObjs)
                    {
                        doc.Objects.Delete(obj, true);
                    }
                }
            }
            
            // The graph check comes after the clearing, so a request that finds no graph still
            // removes the previous drawing.
            var graph = GraphModelService.Instance.GetGraph();
            if (graph == null || graph.NodeCount == 0)
            {
                return new ClusterGraphResponse { Success = false, Error = "No graph available. Run 'ensurecomputed' first." };
            }
            
            // One colour per edge type; types not listed here fall back to cornflower blue.
            var edgeColors = new Dictionary<EdgeType, System.Drawing.Color>
            {
                { EdgeType.Neighbor, System.Drawing.Color.Red },
                { EdgeType.Layout, System.Drawing.Color.Blue },
                { EdgeType.ContextContains, System.Drawing.Color.Green },
                { EdgeType.Adjacency, System.Drawing.Color.Orange },
                { EdgeType.Terrain, System.Drawing.Color.Purple },
                { EdgeType.ShadowNeighbor, System.Drawing.Color.Yellow }
            };
            
            var edgesDrawn = 0;
            var edges = graph.GetAllEdges();
            var drawnPairs = new HashSet<string>();
            
            foreach (var edge in edges)
            {
                // Same unordered pair key as the relationship output, so a pair stored in both
                // directions is drawn once.
                var pairKey = edge.SourceId.CompareTo(edge.TargetId) < 0 
                    ? $"{edge.SourceId}:{edge.TargetId}"
                    : $"{edge.TargetId}:{edge.SourceId}";
                
                if (!drawnPairs.Add(pairKey)) continue;
                
                // Edges whose endpoints do not resolve to nodes are skipped and not counted.
                var sourceNode = graph.GetNode(edge.SourceId);
                var targetNode = graph.GetNode(edge.TargetId);
                if (sourceNode == null || targetNode == null) continue;
                
                // Each line runs between the two node centroids.
                var line = new Line(sourceNode.Centroid, targetNode.Centroid);
                var attrs = new Rhino.DocObjects.ObjectAttributes { LayerIndex = vizLayerIndex, ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject };
                // The colour follows the edge type with the largest weight; with Adjacency 0.8 and
                // Neighbor 0.3 the line is orange. An edge with no weights yields the enum's
                // default value as its key.
                var dominantType = edge.EdgeWeights.OrderByDescending(kvp => kvp.Value).FirstOrDefault().Key;
                attrs.ObjectColor = edgeColors.GetValueOrDefault(dominantType, System.Drawing.Color.CornflowerBlue);
                doc.Objects.AddLine(line, attrs);
                edgesDrawn++;
            }
            
            doc.Views.Redraw();
            
            PanelLogger.LogInfo($"ClusterGraphHandler: visualizegraph — drew {edgesDrawn} edges on layer '{GraphVizLayerName}'");
            
            return new ClusterGraphResponse
            {
                Success = true,
                Message = $"Drew {edgesDrawn} graph edges on layer '{GraphVizLayerName}'"
            };
        }
        
        /// <summary>
        /// Visualizes road topology as connected center lines.
        /// </summary>
        private ClusterGraphResponse HandleVisualizeTopology(RhinoDoc doc)
        {
            // Reuses or creates the shared layer; objects already on it are left in place.
            var vizLayerIndex = doc.Layers.FindByFullPath(GraphVizLayerName, -1);
            if (vizLayerIndex < 0)
            {
                var vizLayer = new Rhino.DocObjects.Layer();
                { vizLayer.Name = GraphVizLayerName; vizLayer.Color = System.Drawing.Color.CornflowerBlue; }
                vizLayerIndex = doc.Layers.Add(vizLayer);
            }
            
            var objects = doc.Objects.GetObjectList(ObjectType.AnyObject).ToList();
            var roadCount = 0;
            var edgesDrawn = 0;
            var roadCenters = new List<Point3d>();
            
            foreach (var obj in objects)
            {
                if (obj == null || obj.IsDeleted) continue;
                
                var userStrings = obj.Attributes?.GetUserStrings();
                var type = userStrings?["mirono:type"] ?? userStrings?["sim.core.type"];
                
                // Only the exact string "road" matches. mirono:type is preferred over sim.core.type.
                if (type == "road")
                {
                    roadCount++;
                    // An object without geometry gets an empty box, which is invalid, so it counts
                    // as a road but adds no centre point.
                    var bbox = obj.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;
                    if (bbox.IsValid)
                    {
                        var center = bbox.Center;
                        roadCenters.Add(center);
                        
                        var attrs = new Rhino.DocObjects.ObjectAttributes 
                        { 
                            LayerIndex = vizLayerIndex,
                            ObjectColor = System.Drawing.Color.DarkOrange,
                            ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject,
                            Name = "road-center-" + obj.Id.ToString()[..8]
                        };
                        // Each road centre is marked with a point whose name holds the first 8
                        // characters of the road's id.
                        doc.Objects.AddPoint(center, attrs);
                    }
                }
            }
            
            // Compares every pair of centres once, n(n-1)/2 checks; 10 roads mean 45 distance
            // tests.
            for (int i = 0; i < roadCenters.Count; i++)
            {
                for (int j = i + 1; j < roadCenters.Count; j++)
                {
                    var dist = roadCenters[i].DistanceTo(roadCenters[j]);
                    // Connects centres closer than 50 model units; centres at (0,0,0) and
                    // (30,40,0) are exactly 50 apart and are not joined.
                    if (dist < 50.0)
                    {
                        var line = new Line(roadCenters[i], roadCenters[j]);
                        var attrs = new Rhino.DocObjects.ObjectAttributes { LayerIndex = vizLayerIndex, ObjectColor = System.Drawing.Color.DarkOrange, ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject };
                        doc.Objects.AddLine(line, attrs);
                        edgesDrawn++;
                    }
                }
            }
            
            doc.Views.Redraw();
            
            PanelLogger.LogInfo($"ClusterGraphHandler: visualizetopology — {roadCount} roads, {edgesDrawn} connections");
            
            return new ClusterGraphResponse
            {
                Success = true,
                Message = $"Visualized topology: {roadCount} roads, {edgesDrawn} connections"
            };
        }

        /// <summary>
        /// Generates a distinct color for a cluster ID using golden-angle spacing.
        /// </summary>
        private static System.Drawing.Color GetDistinctColor(int index)
        {
            // Use golden-angle (137.508°) distribution for maximum hue spread
            var hue = (index * 137.508) % 360.0;
            // Index 1 gives hue 137.508 and index 3 gives 412.524 mod 360 = 52.524; saturation and
            // lightness stay fixed, so clusters differ only in hue.
            var saturation = 0.7;
            var lightness = 0.5;
            return HslToRgb(hue, saturation, lightness);
        }

        /// <summary>
        /// Converts HSL (hue, saturation, lightness) to RGB Color.
        /// </summary>
        private static System.Drawing.Color HslToRgb(double h, double s, double l)
        {
            // Chroma; with s = 0.7 and l = 0.5 it is 0.7, and m below is 0.15.
            var c = (1 - Math.Abs(2 * l - 1)) * s;
            // Second component for the 60-degree sector that h falls in; for h = 137.508, (h/60)
            // mod 2 is 0.2918, so x is about 0.204.
            var x = c * (1 - Math.Abs((h / 60.0) % 2 - 1));
            var m = l - c / 2;

            double r, g, b;
            // Hue picks one of six sectors; h = 137.508 lands in the 120–180 sector, giving r = 0,
            // g = 0.7, b = 0.204.
            if (h < 60) { r = c; g = x; b = 0; }
            else if (h < 120) { r = x; g = c; b = 0; }
            else if (h < 180) { r = 0; g = c; b = x; }
            else if (h < 240) { r = 0; g = x; b = c; }
            else if (h < 300) { r = x; g = 0; b = c; }
            else { r = c; g = 0; b = x; }

            // Adding m and scaling to 0–255 truncates toward zero: the example becomes (38, 216,
            // 90), and index 0 gives (216, 38, 38).
            return System.Drawing.Color.FromArgb(
                (int)((r + m) * 255),
                (int)((g + m) * 255),
                (int)((b + m) * 255));
        }
        
        /// <summary>
        /// ClusterConfig and GraphConfig are untyped so they can hold either a config instance or
        /// raw JSON, which DeserializeConfig resolves.
        /// </summary>
        public class ClusterGraphRequest
        {
            public string Operation { get; set; } = string.Empty;
            public object? ClusterConfig { get; set; }
            public object? GraphConfig { get; set; }
            public List<Guid>? ObjectIds { get; set; }
            public object? VisualizationOptions { get; set; }
            /// <summary>
            /// Rays per object for the context-feature step.
            /// </summary>
            public int RaysPerObject { get; set; } = 16;
        }
        
        /// <summary>
        /// One response shape shared by all operations; each handler fills only its own fields and
        /// leaves the rest at their defaults.
        /// </summary>
        public class ClusterGraphResponse
        {
            public bool Success { get; set; }
            public string? Error { get; set; }
            public string? Message { get; set; }
            public int ClusterCount { get; set; }
            public int GraphNodeCount { get; set; }
            public int GraphEdgeCount { get; set; }
            /// <summary>
            /// Maps object id to cluster id, negative for noise; only ensurecomputed fills it.
            /// </summary>
            public Dictionary<Guid, int>? ClusterAssignments { get; set; }
            public string? GraphJson { get; set; }
            /// <summary>
            /// ClusterStats, GraphStats and GraphRelationships are filled by getclusterstats,
            /// getgraphstats and getgraphrelationships respectively.
            /// </summary>
            public Dictionary<string, object>? ClusterStats { get; set; }
            public Dictionary<string, object>? GraphStats { get; set; }
            public List<Dictionary<string, object>>? GraphRelationships { get; set; }
            
            // Staleness detection fields for workflow system
            public bool IsStale { get; set; }
            public bool NeedsClusters { get; set; }
            public bool NeedsGraph { get; set; }
            /// <summary>
            /// Set by both checkstaleness and ensurecomputed under different rules: there by
            /// missing ShadowNeighbor edges, here by missing features on every indexed record.
            /// </summary>
            public bool NeedsOptiX { get; set; }
            /// <summary>
            /// Typed-object count from checkstaleness; ensurecomputed reads it to record the
            /// baseline for later staleness checks.
            /// </summary>
            public int ObjectsWithType { get; set; }
        }
    }
}
