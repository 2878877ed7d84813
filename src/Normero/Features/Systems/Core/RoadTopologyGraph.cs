/*
 * Builds a junction graph from road curves. Each valid curve contributes its start and end point,
 * the points are bucketed into a cubic grid, and nearby points are merged greedily into nodes
 * whose degree is the number of merged endpoints. Each node records its centroid, a kind derived
 * from that degree, and the distinct road ids that touch it. A reverse index maps each road id to
 * the nodes it reaches, and counts per kind feed the metrics. Build is the only way to get an
 * instance, because the constructor is private.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Normero.Features.Systems.Core
{
    /// <summary>
    /// Grafo de topología viaria. Cada NODO es una junction real (fin de vía,
    /// cruce, T, X) extraído de los extremos de las vías.
    /// </summary>
    public class RoadTopologyGraph
    {
        /// <summary>Tipos de nodo según grado y conectividad.</summary>
        public enum NodeKind
        {
            /// <summary>
            /// Values 1 through 4 match the degree that selects each kind in Build.
            /// </summary>
            DeadEnd = 1,       // grado 1: fin de vía sin continuación
            PassThrough = 2,   // grado 2: conexión de continuidad
            TJunction = 3,     // grado 3: T — 3 segmentos convergen
            XJunction = 4,     // grado 4: cruce simple
            Complex = 5,       // grado ≥5
        }

        public class JunctionNode
        {
            public Point3d Position { get; init; }
            /// <summary>
            /// Counts endpoints in the cluster, not distinct roads: a closed curve whose two ends
            /// coincide gives degree 2 with a single id in ConnectedRoadIds.
            /// </summary>
            public int Degree { get; init; }
            public NodeKind Kind { get; init; }
            /// <summary>
            /// Distinct road ids, in order of first appearance within the cluster.
            /// </summary>
            public IReadOnlyList<Guid> ConnectedRoadIds { get; init; } = Array.Empty<Guid>();
        }

        public class TopologyMetrics
        {
            /// <summary>
            /// Counts every input entry, including null or invalid curves that add no endpoints.
            /// </summary>
            public int TotalRoads { get; init; }
            public int TotalNodes { get; init; }
            public int DeadEnds { get; init; }
            public int PassThroughs { get; init; }
            public int TJunctions { get; init; }
            public int XJunctions { get; init; }
            public int ComplexNodes { get; init; }
            /// <summary>
            /// With 10 nodes and 3 dead ends this gives 0.3; an empty graph yields 0 instead of
            /// dividing by zero.
            /// </summary>
            public double DeadEndRatio => TotalNodes > 0 ? (double)DeadEnds / TotalNodes : 0;
            /// <summary>
            /// Counts nodes of degree 3 or more; 2 T junctions plus 1 X junction among 10 nodes
            /// gives 0.3.
            /// </summary>
            public double IntersectionRatio => TotalNodes > 0 ? (double)(TJunctions + XJunctions + ComplexNodes) / TotalNodes : 0;
        }

        private readonly List<JunctionNode> _nodes;
        private readonly TopologyMetrics _metrics;
        /// <summary>
        /// Maps each road id to indices into _nodes; a road whose two ends share a node lists that
        /// node once.
        /// </summary>
        private readonly Dictionary<Guid, List<int>> _roadNodeIndex;

        /// <summary>
        /// Holds the value passed to Build, not the clamped cell size.
        /// </summary>
        public double SnapTolerance { get; }
        public IReadOnlyList<JunctionNode> Nodes => _nodes;
        public TopologyMetrics Metrics => _metrics;
        public IReadOnlyDictionary<Guid, List<int>> RoadNodeIndex => _roadNodeIndex;

        private RoadTopologyGraph(List<JunctionNode> nodes, TopologyMetrics metrics, Dictionary<Guid, List<int>> roadNodeIndex, double snapTolerance)
        {
            _nodes = nodes;
            _metrics = metrics;
            _roadNodeIndex = roadNodeIndex;
            SnapTolerance = snapTolerance;
        }

        /// <summary>
        /// Construye el grafo de topología a partir de las vías proporcionadas.
        /// Usa spatial hashing para merge de extremos en el mismo nodo físico.
        /// </summary>
        public static RoadTopologyGraph Build(IReadOnlyList<(Guid id, Curve curve)> roads, double snapTolerance = 0.5)
        {
            // 1) Recolectar extremos
            var endpoints = new List<(Point3d pt, Guid roadId)>(roads.Count * 2);
            foreach (var (id, curve) in roads)
            {
                // Skipped curves still count toward TotalRoads but never appear in any node or in
                // RoadNodeIndex.
                if (curve is null || !curve.IsValid) continue;
                endpoints.Add((curve.PointAtStart, id));
                endpoints.Add((curve.PointAtEnd, id));
            }

            // The clamp keeps the cell size positive so the divisions in ToCell stay finite; the
            // distance test below still uses the raw snapTolerance.
            double tol = Math.Max(snapTolerance, 1e-6);

            // 2) Spatial hash: dividir en celdas tol×tol×tol
            var cellSize = tol;
            // Maps a cell key to the indices of the endpoints that fall inside that cell.
            var hash = new Dictionary<(long, long, long), List<int>>();

            for (int i = 0; i < endpoints.Count; i++)
            {
                var cell = ToCell(endpoints[i].pt, cellSize);
                if (!hash.TryGetValue(cell, out var list))
                {
                    hash[cell] = list = new List<int>();
                }
                list.Add(i);
            }

            // 3) Agrupar extremos cercanos en nodos
            var parent = new bool[endpoints.Count];
            var nodeOf = new int[endpoints.Count];
            var clusters = new List<List<int>>();

            for (int i = 0; i < endpoints.Count; i++)
            {
                // Marks endpoints already placed, so each endpoint ends up in exactly one cluster.
                if (parent[i]) continue; // ya asignado
                var cluster = new List<int> { i };
                parent[i] = true;

                // The cell edge equals snapTolerance whenever snapTolerance is at least 1e-6, so
                // any point within that distance differs by at most one cell per axis and lies in
                // these 27 cells.
                var cell = ToCell(endpoints[i].pt, cellSize);
                // Vecinos en 27 celdas (cell y sus adyacentes)
                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                        for (long dz = -1; dz <= 1; dz++)
                        {
                            var key = (cell.Item1 + dx, cell.Item2 + dy, cell.Item3 + dz);
                            if (!hash.TryGetValue(key, out var others)) continue;
                            foreach (var o in others)
                            {
                                if (parent[o]) continue;
                                // Only the distance to the seed i counts, so merging is not
                                // transitive and depends on endpoint order. With tolerance 0.5,
                                // points at 0, 0.4 and 0.8 on a line give a cluster {0, 0.4} and a
                                // separate node at 0.8.
                                if (endpoints[i].pt.DistanceTo(endpoints[o].pt) <= snapTolerance)
                                {
                                    parent[o] = true;
                                    cluster.Add(o);
                                }
                            }
                        }

                // The cluster's position becomes its node index, since nodes are built later in
                // the same order.
                int nodeIndex = clusters.Count;
                clusters.Add(cluster);
                foreach (var idx in cluster) nodeOf[idx] = nodeIndex;
            }

            // 4) Construir nodos con grado, tipo y conectividad
            var nodes = new List<JunctionNode>(clusters.Count);
            var roadNodeIndex = new Dictionary<Guid, List<int>>(); // roadId → [nodeIndices]

            foreach (var cluster in clusters)
            {
                // Centroide del cluster
                double cx = 0, cy = 0, cz = 0;
                foreach (var idx in cluster)
                {
                    cx += endpoints[idx].pt.X;
                    cy += endpoints[idx].pt.Y;
                    cz += endpoints[idx].pt.Z;
                }

                // A cluster always holds at least its seed, so the count is never zero.
                var pos = new Point3d(cx / cluster.Count, cy / cluster.Count, cz / cluster.Count);
                var connectedRoads = cluster
                    .Select(idx => endpoints[idx].roadId)
                    .Distinct()
                    .ToList();

                // Only endpoints form nodes, so a road ending partway along another road's span
                // creates no node where they cross.
                int degree = cluster.Count;
                // Three road ends meeting at one point give degree 3 and TJunction; five or more
                // endpoints all map to Complex.
                NodeKind kind = degree switch
                {
                    1 => NodeKind.DeadEnd,
                    2 => NodeKind.PassThrough,
                    3 => NodeKind.TJunction,
                    4 => NodeKind.XJunction,
                    _ => NodeKind.Complex,
                };

                int nodeIdx = nodes.Count;
                nodes.Add(new JunctionNode
                {
                    Position = pos,
                    Degree = degree,
                    Kind = kind,
                    ConnectedRoadIds = connectedRoads
                });

                // Distinct ids ensure a road gets this node index at most once.
                foreach (var rid in connectedRoads)
                {
                    if (!roadNodeIndex.TryGetValue(rid, out var list))
                    {
                        roadNodeIndex[rid] = list = new List<int>();
                    }
                    list.Add(nodeIdx);
                }
            }

            // 5) Métricas
            var metrics = new TopologyMetrics
            {
                TotalRoads = roads.Count,
                TotalNodes = nodes.Count,
                DeadEnds = nodes.Count(n => n.Kind == NodeKind.DeadEnd),
                PassThroughs = nodes.Count(n => n.Kind == NodeKind.PassThrough),
                TJunctions = nodes.Count(n => n.Kind == NodeKind.TJunction),
                XJunctions = nodes.Count(n => n.Kind == NodeKind.XJunction),
                ComplexNodes = nodes.Count(n => n.Kind == NodeKind.Complex),
            };

            // Passes the raw snapTolerance rather than the clamped tol.
            return new RoadTopologyGraph(nodes, metrics, roadNodeIndex, snapTolerance);
        }

        /// <summary>Celda de la spatial hash a partir de un punto.</summary>
        private static (long, long, long) ToCell(Point3d p, double cellSize)
        {
            // Floor rather than truncation keeps cells uniform across zero: with cell size 0.5, x
            // = -0.2 falls in cell -1 and x = 0.2 in cell 0.
            return ((long)Math.Floor(p.X / cellSize),
                    (long)Math.Floor(p.Y / cellSize),
                    (long)Math.Floor(p.Z / cellSize));
        }
    }
}
