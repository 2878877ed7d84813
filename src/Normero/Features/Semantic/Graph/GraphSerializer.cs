/*
 * Converts a SpatialGraph to and from JSON and a compact binary layout, and writes cluster
 * assignments as indented JSON. The JSON reader expects the property names that
 * SpatialGraph.ToJson writes. The binary writer and reader handle the same fields in one fixed
 * order, so the two must change together. Both readers add every node before any edge, rebuild
 * each edge's Direction from the centroids, skip edges with an unknown endpoint and build the
 * spatial index. Both turn empty or malformed input into a null result.
 */
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;

namespace Normero.Features.Semantic.Graph
{

    public class GraphSerializer
    {
        /// <summary>
        /// Delegates to SpatialGraph.ToJson, whose property names Deserialize expects to read back.
        /// </summary>
        public static string Serialize(SpatialGraph graph)
        {
            return graph.ToJson();
        }

        public static SpatialGraph Deserialize(string json)
        {
            // Null, empty or whitespace input yields null, the same result that malformed input
            // gets below.
            if (string.IsNullOrWhiteSpace(json)) return null;

            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                var graph = new SpatialGraph();

                // Every node is added before any edge is read, because each edge looks up its
                // endpoints in the graph built so far. A missing Nodes or Edges property just
                // leaves that part empty.
                if (root.TryGetProperty("Nodes", out var nodesElement))
                {
                    foreach (var nodeElement in nodesElement.EnumerateArray())
                    {
                        // ObjectId is required: GetProperty throws KeyNotFoundException when it is
                        // absent, and the catch below turns that into a null result for the whole
                        // graph.
                        var node = new GraphNode
                        {
                            ObjectId = nodeElement.GetProperty("ObjectId").GetGuid()
                        };

                        // Centroid and BoundingBox are optional; when one is absent the node keeps
                        // whatever initial value GraphNode gives it.
                        if (nodeElement.TryGetProperty("Centroid", out var centroidElement))
                        {
                            node.Centroid = new Rhino.Geometry.Point3d(
                                centroidElement.GetProperty("X").GetDouble(),
                                centroidElement.GetProperty("Y").GetDouble(),
                                centroidElement.GetProperty("Z").GetDouble());
                        }

                        if (nodeElement.TryGetProperty("BoundingBox", out var boundsElement))
                        {
                            var min = boundsElement.GetProperty("Min");
                            var max = boundsElement.GetProperty("Max");
                            node.BoundingBox = new Rhino.Geometry.BoundingBox(
                                new Rhino.Geometry.Point3d(min.GetProperty("X").GetDouble(), min.GetProperty("Y").GetDouble(), min.GetProperty("Z").GetDouble()),
                                new Rhino.Geometry.Point3d(max.GetProperty("X").GetDouble(), max.GetProperty("Y").GetDouble(), max.GetProperty("Z").GetDouble()));
                        }

                        // The value-kind checks let the null that ToJson writes for an unset
                        // ClusterId or SpaceId pass without error and leave the property unset. A
                        // SpaceId string that is not a GUID throws FormatException.
                        if (nodeElement.TryGetProperty("ClusterId", out var clusterIdElement) && clusterIdElement.ValueKind == JsonValueKind.Number)
                            node.ClusterId = clusterIdElement.GetInt32();

                        if (nodeElement.TryGetProperty("SpaceId", out var spaceIdElement) && spaceIdElement.ValueKind == JsonValueKind.String)
                            node.SpaceId = spaceIdElement.GetGuid();

                        graph.AddNode(node);
                    }
                }

                if (root.TryGetProperty("Edges", out var edgesElement))
                {
                    foreach (var edgeElement in edgesElement.EnumerateArray())
                    {
                        var edge = new GraphEdge
                        {
                            SourceId = edgeElement.GetProperty("SourceId").GetGuid(),
                            TargetId = edgeElement.GetProperty("TargetId").GetGuid()
                        };

                        // These edge fields are optional, but a value of the wrong JSON kind
                        // throws InvalidOperationException and fails the whole parse.
                        if (edgeElement.TryGetProperty("IsDirected", out var isDirectedElement))
                            edge.IsDirected = isDirectedElement.GetBoolean();

                        if (edgeElement.TryGetProperty("SharedBoundaryLength", out var sharedBoundaryElement))
                            edge.SharedBoundaryLength = sharedBoundaryElement.GetDouble();

                        if (edgeElement.TryGetProperty("OverlapArea", out var overlapAreaElement))
                            edge.OverlapArea = overlapAreaElement.GetDouble();

                        if (edgeElement.TryGetProperty("VerticalOffset", out var verticalOffsetElement))
                            edge.VerticalOffset = verticalOffsetElement.GetDouble();

                        if (edgeElement.TryGetProperty("AttentionWeight", out var attentionWeightElement))
                            edge.AttentionWeight = attentionWeightElement.GetSingle();

                        if (edgeElement.TryGetProperty("EdgeWeights", out var edgeWeightsElement))
                        {
                            // Keys are EdgeType names as ToJson writes them; a name that does not
                            // parse as an EdgeType is skipped rather than failing the graph.
                            foreach (var weight in edgeWeightsElement.EnumerateObject())
                            {
                                if (System.Enum.TryParse<EdgeType>(weight.Name, out var edgeType))
                                    edge.EdgeWeights[edgeType] = weight.Value.GetSingle();
                            }
                        }

                        // Compute direction from node positions
                        var sourceNode = graph.GetNode(edge.SourceId);
                        var targetNode = graph.GetNode(edge.TargetId);
                        // Direction is not stored in the JSON, so it is rebuilt as the target
                        // centroid minus the source centroid. Example: a source at (0,0,0) and a
                        // target at (3,4,0) give (3,4,0).
                        if (sourceNode != null && targetNode != null)
                            edge.Direction = targetNode.Centroid - sourceNode.Centroid;

                        // Edges with an unknown endpoint are dropped here, because AddEdge would
                        // throw ArgumentException for them.
                        if (sourceNode != null && targetNode != null)
                            graph.AddEdge(edge);
                    }
                }

                // The STR tree is built once, after all nodes are in, so GetNeighborsWithin on the
                // returned graph uses the index instead of a linear scan.
                graph.BuildSpatialIndex();
                return graph;
            }
            catch (JsonException)
            {
                // Each of these four exception types ends in null; any other exception type
                // propagates to the caller.
                return null;
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
            catch (System.FormatException)
            {
                return null;
            }
            catch (System.InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes a node count, the node records, an edge count and the edge records, which
        /// DeserializeBinary reads back field for field in the same order.
        /// </summary>
        public static byte[] SerializeBinary(SpatialGraph graph)
        {
            using var ms = new System.IO.MemoryStream();
            using var writer = new System.IO.BinaryWriter(ms);

            // Both calls return lists taken under the graph's lock, so the counts written below
            // match the records that follow them.
            var nodes = graph.GetAllNodes().ToList();
            var edges = graph.GetAllEdges().ToList();

            writer.Write(nodes.Count);

            foreach (var node in nodes)
            {
                // A node record is 16 GUID bytes, three centroid doubles and six bounding-box
                // doubles (88 bytes), then a flag byte with an optional 4-byte ClusterId and a
                // flag byte with an optional 16-byte SpaceId. That makes 90 bytes with neither
                // value and 110 with both.
                writer.Write(node.ObjectId.ToByteArray());

                writer.Write(node.Centroid.X);
                writer.Write(node.Centroid.Y);
                writer.Write(node.Centroid.Z);

                writer.Write(node.BoundingBox.Min.X);
                writer.Write(node.BoundingBox.Min.Y);
                writer.Write(node.BoundingBox.Min.Z);
                writer.Write(node.BoundingBox.Max.X);
                writer.Write(node.BoundingBox.Max.Y);
                writer.Write(node.BoundingBox.Max.Z);

                // The flag comes before the optional value so the reader knows whether to read it;
                // a false flag writes nothing more.
                writer.Write(node.ClusterId.HasValue);
                if (node.ClusterId.HasValue)
                    writer.Write(node.ClusterId.Value);

                writer.Write(node.SpaceId.HasValue);
                if (node.SpaceId.HasValue)
                    writer.Write(node.SpaceId.Value.ToByteArray());
            }

            writer.Write(edges.Count);

            foreach (var edge in edges)
            {
                // An edge record, as DeserializeBinary reads it, is two 16-byte GUIDs, a flag
                // byte, three doubles and a 4-byte weight (65 bytes), then a 4-byte count and 8
                // bytes per typed weight. Direction is not written. Example: two plain nodes and
                // one edge with one weight take 4 + 2×90 + 4 + 73 = 261 bytes.
                writer.Write(edge.SourceId.ToByteArray());
                writer.Write(edge.TargetId.ToByteArray());

                writer.Write(edge.IsDirected);
                writer.Write(edge.SharedBoundaryLength);
                writer.Write(edge.OverlapArea);
                writer.Write(edge.VerticalOffset);
                writer.Write(edge.AttentionWeight);

                writer.Write(edge.EdgeWeights.Count);
                foreach (var weight in edge.EdgeWeights)
                {
                    // EdgeType is stored as its integer value, so renumbering the enum changes how
                    // stored data reads back.
                    writer.Write((int)weight.Key);
                    writer.Write(weight.Value);
                }
            }

            // Flush pushes any buffered bytes into the MemoryStream before ToArray copies it out.
            writer.Flush();
            return ms.ToArray();
        }

        public static SpatialGraph DeserializeBinary(byte[] data)
        {
            // Null or empty input returns null before any read is attempted.
            if (data == null || data.Length == 0)
                return null;

            try
            {
                using var ms = new System.IO.MemoryStream(data);
                using var reader = new System.IO.BinaryReader(ms);

                var graph = new SpatialGraph();

                // Reads must mirror SerializeBinary exactly, because one field out of order shifts
                // every later read. A count of zero or less skips the loop.
                int nodeCount = reader.ReadInt32();
                for (int i = 0; i < nodeCount; i++)
                {
                    // Object initializers and constructor arguments are evaluated left to right,
                    // so the GUID, centroid and box doubles are consumed in the order they were
                    // written.
                    var node = new GraphNode
                    {
                        ObjectId = new System.Guid(reader.ReadBytes(16)),
                        Centroid = new Rhino.Geometry.Point3d(
                            reader.ReadDouble(),
                            reader.ReadDouble(),
                            reader.ReadDouble()),
                        BoundingBox = new Rhino.Geometry.BoundingBox(
                            new Rhino.Geometry.Point3d(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()),
                            new Rhino.Geometry.Point3d(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()))
                    };

                    if (reader.ReadBoolean())
                        node.ClusterId = reader.ReadInt32();

                    if (reader.ReadBoolean())
                        node.SpaceId = new System.Guid(reader.ReadBytes(16));

                    graph.AddNode(node);
                }

                int edgeCount = reader.ReadInt32();
                for (int i = 0; i < edgeCount; i++)
                {
                    var edge = new GraphEdge
                    {
                        SourceId = new System.Guid(reader.ReadBytes(16)),
                        TargetId = new System.Guid(reader.ReadBytes(16)),
                        IsDirected = reader.ReadBoolean(),
                        SharedBoundaryLength = reader.ReadDouble(),
                        OverlapArea = reader.ReadDouble(),
                        VerticalOffset = reader.ReadDouble(),
                        AttentionWeight = reader.ReadSingle()
                    };

                    int weightCount = reader.ReadInt32();
                    for (int j = 0; j < weightCount; j++)
                    {
                        var edgeType = (EdgeType)reader.ReadInt32();
                        edge.EdgeWeights[edgeType] = reader.ReadSingle();
                    }

                    // Compute direction from node positions
                    var sourceNode = graph.GetNode(edge.SourceId);
                    var targetNode = graph.GetNode(edge.TargetId);
                    // As in the JSON path, Direction is recomputed from the centroids and edges
                    // with an unknown endpoint are dropped rather than passed to AddEdge.
                    if (sourceNode != null && targetNode != null)
                        edge.Direction = targetNode.Centroid - sourceNode.Centroid;

                    if (sourceNode != null && targetNode != null)
                        graph.AddEdge(edge);
                }

                graph.BuildSpatialIndex();
                return graph;
            }
            catch (System.Exception)
            {
                // Truncated data (end of stream, or a GUID array shorter than 16 bytes) and every
                // other exception give a null result.
                return null;
            }
        }

        /// <summary>
        /// Writes one object per dictionary entry, with the key written as ObjectId; a null Type
        /// becomes JSON null. A null dictionary throws from Select.
        /// </summary>
        public static string SerializeClusterAssignments(Dictionary<System.Guid, Normero.Features.Semantic.Clustering.ClusterAssignment> assignments)
        {
            var serialized = new
            {
                Assignments = assignments.Select(kvp => new
                {
                    ObjectId = kvp.Key,
                    ClusterId = kvp.Value.ClusterId,
                    ObjectIds = kvp.Value.ObjectIds,
                    Type = kvp.Value.Type?.ToString(),
                    AverageHeight = kvp.Value.AverageHeight,
                    FloorLevel = kvp.Value.FloorLevel
                })
            };

            return JsonSerializer.Serialize(serialized, new JsonSerializerOptions { WriteIndented = true });
        }
    }
}
