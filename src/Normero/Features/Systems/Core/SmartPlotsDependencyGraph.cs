/*
 * Keeps an in-memory index of how superplots, the plots they generate and the roads that touch
 * them depend on each other, plus cached geometry per object, so that a set of changed ids can be
 * mapped to the superplots that need to run again. Plot ownership is held in two maps kept in step
 * (superplot to plots and plot to superplot). Road contact is held in a road-to-superplots map,
 * mirrored by Adjacency and Frontage records in the relationship list. Every public method takes
 * one shared lock, and queries return new lists so callers enumerate them outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normero.Features.Semantic.Core;

namespace Normero.Features.Systems.Core
{
    /// <summary>
    /// Records which plots a superplot generated, which roads border or front a superplot, typed
    /// links between objects, and a hash cache per input object, so an incremental run can find
    /// the superplots a changed object affects. Safe to use from several threads.
    /// </summary>
    public class SmartPlotsDependencyGraph
    {
        /// <summary>
        /// Cached state of an input object: geometry hash, an optional measure (area or road
        /// half-width) and a second geometry signature.
        /// </summary>
        public class CacheEntry
        {
            public string GeometryHash { get; set; } = string.Empty;
            public double? Area { get; set; }
            public string GeometrySignature { get; set; } = string.Empty;
        }

        /// <summary>
        /// A typed link from one object to another. Length and RoadOffset are set for road
        /// frontages.
        /// </summary>
        public class Relationship
        {
            public Guid SourceId { get; set; }
            public Guid TargetId { get; set; }
            public RelationshipType Type { get; set; }
            public double Length { get; set; }
            public double? RoadOffset { get; set; }
        }

        /// <summary>
        /// One lock guards all five collections; every public member takes it, and AddRoadLink
        /// relies on its callers already holding it.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Kept as inverses of _superplotByPlot: a plot in a superplot's set maps back to that
        /// superplot, and RegisterGeneratedPlot, ClearGeneratedPlotsForSuperplot and RemoveObject
        /// update both maps together.
        /// </summary>
        private readonly Dictionary<Guid, HashSet<Guid>> _plotsBySuperplot = new();
        private readonly Dictionary<Guid, Guid> _superplotByPlot = new();
        /// <summary>
        /// Road id to the superplots it borders or fronts, filled through AddRoadLink by both road
        /// registration methods.
        /// </summary>
        private readonly Dictionary<Guid, HashSet<Guid>> _superplotsByRoad = new();
        /// <summary>
        /// A plain list, so lookups scan it linearly; duplicates are kept out by the registering
        /// methods, not by the collection.
        /// </summary>
        private readonly List<Relationship> _relationships = new();
        private readonly Dictionary<Guid, CacheEntry> _cache = new();

        public void ClearAll()
        {
            lock (_lock)
            {
                _plotsBySuperplot.Clear();
                _superplotByPlot.Clear();
                _superplotsByRoad.Clear();
                _relationships.Clear();
                _cache.Clear();
            }
        }

        public void RegisterGeneratedPlot(Guid superplotId, Guid plotId)
        {
            lock (_lock)
            {
                // A plot re-registered under a different superplot is first taken out of the old
                // set, so a plot belongs to at most one superplot; the old set stays in the map
                // even when this empties it.
                if (_superplotByPlot.TryGetValue(plotId, out var previous) && previous != superplotId &&
                    _plotsBySuperplot.TryGetValue(previous, out var previousPlots))
                {
                    previousPlots.Remove(plotId);
                }

                if (!_plotsBySuperplot.TryGetValue(superplotId, out var plots))
                {
                    plots = new HashSet<Guid>();
                    _plotsBySuperplot[superplotId] = plots;
                }
                plots.Add(plotId);
                _superplotByPlot[plotId] = superplotId;
            }
        }

        public void ClearGeneratedPlotsForSuperplot(Guid superplotId)
        {
            lock (_lock)
            {
                // An unknown superplot is a no-op; the superplot's road links and relationships
                // are left as they are.
                if (!_plotsBySuperplot.TryGetValue(superplotId, out var plots)) return;
                foreach (var plotId in plots)
                {
                    _superplotByPlot.Remove(plotId);
                }
                _plotsBySuperplot.Remove(superplotId);
            }
        }

        public IEnumerable<Guid> GetPlotsForSuperplots(IEnumerable<Guid> superplotIds)
        {
            lock (_lock)
            {
                // A superplot id listed twice contributes its plots twice; unknown ids contribute
                // nothing.
                var result = new List<Guid>();
                foreach (var superplotId in superplotIds)
                {
                    if (_plotsBySuperplot.TryGetValue(superplotId, out var plots))
                    {
                        result.AddRange(plots);
                    }
                }
                return result;
            }
        }

        public void RegisterRoadSuperplotAdjacency(Guid roadId, Guid superplotId)
        {
            lock (_lock)
            {
                AddRoadLink(roadId, superplotId);
                // Adjacency is recorded once; a repeat call keeps the existing record.
                if (!_relationships.Any(r => r.SourceId == roadId && r.TargetId == superplotId && r.Type == RelationshipType.Adjacency))
                {
                    _relationships.Add(new Relationship { SourceId = roadId, TargetId = superplotId, Type = RelationshipType.Adjacency });
                }
            }
        }

        public void RegisterRoadSuperplotFrontage(Guid roadId, Guid superplotId, double length, double? roadOffset = null)
        {
            lock (_lock)
            {
                AddRoadLink(roadId, superplotId);
                // Frontage replaces any earlier record for the same road and superplot, so the
                // latest length and offset win: registering 12 and then 15 leaves one record with
                // Length 15.
                _relationships.RemoveAll(r => r.SourceId == roadId && r.TargetId == superplotId && r.Type == RelationshipType.Frontage);
                _relationships.Add(new Relationship
                {
                    SourceId = roadId,
                    TargetId = superplotId,
                    Type = RelationshipType.Frontage,
                    Length = length,
                    RoadOffset = roadOffset
                });
            }
        }

        public void ClearRoadAdjacencyForSuperplot(Guid superplotId)
        {
            lock (_lock)
            {
                // Removes the superplot from every road, then drops roads left with no superplots;
                // relationships of other types that point at it are kept.
                foreach (var superplots in _superplotsByRoad.Values)
                {
                    superplots.Remove(superplotId);
                }
                foreach (var roadId in _superplotsByRoad.Where(kvp => kvp.Value.Count == 0).Select(kvp => kvp.Key).ToList())
                {
                    _superplotsByRoad.Remove(roadId);
                }
                _relationships.RemoveAll(r => r.TargetId == superplotId &&
                    (r.Type == RelationshipType.Adjacency || r.Type == RelationshipType.Frontage));
            }
        }

        public void RegisterTypedRelationship(Guid sourceId, Guid targetId, RelationshipType type)
        {
            lock (_lock)
            {
                if (!_relationships.Any(r => r.SourceId == sourceId && r.TargetId == targetId && r.Type == type))
                {
                    _relationships.Add(new Relationship { SourceId = sourceId, TargetId = targetId, Type = type });
                }
            }
        }

        /// <summary>
        /// Links of the given type in which the object is the source or the target.
        /// </summary>
        public IEnumerable<Relationship> GetRelationships(Guid objectId, RelationshipType type)
        {
            lock (_lock)
            {
                return _relationships
                    .Where(r => r.Type == type && (r.SourceId == objectId || r.TargetId == objectId))
                    .ToList();
            }
        }

        /// <summary>
        /// The superplots that depend on any of the objects: a known superplot itself, the
        /// superplot that generated a plot, and the superplots a road borders or fronts.
        /// </summary>
        public IEnumerable<Guid> GetAffectedSuperplots(IEnumerable<Guid> objectIds)
        {
            lock (_lock)
            {
                var affected = new HashSet<Guid>();
                foreach (var id in objectIds)
                {
                    // An id counts as a superplot itself when it has a generated-plot set (even an
                    // empty one) or is linked to a road; a superplot with neither is not reported
                    // when passed alone.
                    if (_plotsBySuperplot.ContainsKey(id) || _superplotsByRoad.Values.Any(s => s.Contains(id)))
                    {
                        affected.Add(id);
                    }
                    if (_superplotByPlot.TryGetValue(id, out var parent))
                    {
                        affected.Add(parent);
                    }
                    // A road id adds every superplot it borders or fronts; for example, a road
                    // linked to A and B, with A also the parent of a changed plot, yields A and B
                    // once each, since the result is a set.
                    if (_superplotsByRoad.TryGetValue(id, out var superplots))
                    {
                        affected.UnionWith(superplots);
                    }
                }
                return affected.ToList();
            }
        }

        public void UpdateCache(Guid superplotId, string boundaryHash, double? boundaryArea, string boundaryNormalHash)
        {
            lock (_lock)
            {
                // Replaces the whole entry; null hashes are stored as empty strings, so readers
                // never see null in those two properties.
                _cache[superplotId] = new CacheEntry
                {
                    GeometryHash = boundaryHash ?? string.Empty,
                    Area = boundaryArea,
                    GeometrySignature = boundaryNormalHash ?? string.Empty
                };
            }
        }

        public CacheEntry? GetCache(Guid objectId)
        {
            lock (_lock)
            {
                // Returns the stored instance itself, not a copy, so setting its properties
                // changes the cached values.
                return _cache.TryGetValue(objectId, out var entry) ? entry : null;
            }
        }

        /// <summary>
        /// Forgets everything recorded about the object, whether plot, road or superplot.
        /// </summary>
        public void RemoveObject(Guid objectId)
        {
            lock (_lock)
            {
                // Each role is checked in turn, because one id may be a plot, a superplot, a road
                // or a relationship end: the id is detached from its parent superplot, then its
                // own plots are released, then its road entries, links and cache entry are
                // dropped.
                if (_superplotByPlot.TryGetValue(objectId, out var parent))
                {
                    if (_plotsBySuperplot.TryGetValue(parent, out var siblings)) siblings.Remove(objectId);
                    _superplotByPlot.Remove(objectId);
                }
                if (_plotsBySuperplot.TryGetValue(objectId, out var plots))
                {
                    foreach (var plotId in plots) _superplotByPlot.Remove(plotId);
                    _plotsBySuperplot.Remove(objectId);
                }
                _superplotsByRoad.Remove(objectId);
                foreach (var superplots in _superplotsByRoad.Values) superplots.Remove(objectId);
                _relationships.RemoveAll(r => r.SourceId == objectId || r.TargetId == objectId);
                _cache.Remove(objectId);
            }
        }

        /// <summary>
        /// Creates the road's set on first use; adding a superplot already present changes nothing,
        /// since the set ignores duplicates.
        /// </summary>
        private void AddRoadLink(Guid roadId, Guid superplotId)
        {
            if (!_superplotsByRoad.TryGetValue(roadId, out var superplots))
            {
                superplots = new HashSet<Guid>();
                _superplotsByRoad[roadId] = superplots;
            }
            superplots.Add(superplotId);
        }
    }
}
