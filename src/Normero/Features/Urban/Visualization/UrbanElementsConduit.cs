/*
 * Overlays road classification colours, neighbour arrows and shared-edge frontage highlights for
 * urban plots on the viewports, plus caller-supplied preview curves. Refresh rebuilds the road,
 * arrow and frontage caches from the active document under the shared static lock and stores
 * copies of the geometry. CalculateBoundingBox and PostDrawObjects read the same caches under that
 * lock. Preview curves are set and cleared on their own: they outlive Refresh but not Disable.
 * UrbanElementsConduitProvider exposes the singleton through IConduitProvider and rebuilds it on
 * object changes only while it is enabled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Core;
using Normero.Features.Semantic.Services;
using Normero.Features.Systems.Implementations;
using Rhino.DocObjects;
using Rhino.Geometry.Intersect;

namespace Normero.Features.Urban.Visualization
{
    public class UrbanElementsConduit : DisplayConduit
    {
        private static UrbanElementsConduit? _instance;
        /// <summary>
        /// Static, so the same object guards singleton creation and every read or write of the
        /// caches below.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// These flags only gate drawing; Refresh fills the caches whatever they are set to.
        /// </summary>
        public bool ShowRoadClassification { get; set; } = true;
        public bool ShowFrontageHighlights { get; set; } = true;
        public bool ShowRelationshipArrows { get; set; } = true;

        private readonly Dictionary<Guid, (Curve Curve, Color Color)> _roadDisplayCache = new();
        /// <summary>
        /// Keyed by plot ID; each entry is a piece of the plot's own outline that overlaps a
        /// neighbour's curve.
        /// </summary>
        private readonly Dictionary<Guid, List<(Curve Curve, Color Color)>> _frontageDisplayCache = new();
        private readonly List<(Line Line, Color Color)> _relationshipArrows = new();
        private readonly List<Curve> _previewPlots = new();

        private UrbanElementsConduit() { }

        public static UrbanElementsConduit Instance
        {
            get
            {
                lock (_lock)
                {
                    return _instance ??= new UrbanElementsConduit();
                }
            }
        }

        public void Enable()
        {
            // Enabled is set before Refresh, which rebuilds the caches and then redraws.
            Enabled = true;
            Refresh();
        }

        /// <summary>
        /// Clears every cache, previews included, but requests no redraw itself.
        /// </summary>
        public void Disable()
        {
            Enabled = false;
            lock (_lock)
            {
                _roadDisplayCache.Clear();
                _frontageDisplayCache.Clear();
                _relationshipArrows.Clear();
                _previewPlots.Clear();
            }
        }
        
        public void SetPreviewPlots(IEnumerable<Curve> curves)
        {
            lock (_lock)
            {
                _previewPlots.Clear();
                // Copies are stored, so later edits to the caller's curves do not change the
                // preview.
                foreach (var c in curves) _previewPlots.Add(c.DuplicateCurve());
            }
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }
        
        public void ClearPreviewPlots()
        {
            lock (_lock) _previewPlots.Clear();
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        public void Refresh()
        {
            var doc = RhinoDoc.ActiveDoc;
            // Without an active document the existing caches are left as they are.
            if (doc == null) return;

            lock (_lock)
            {
                _roadDisplayCache.Clear();
                _frontageDisplayCache.Clear();
                // _previewPlots is left alone here, so previews persist across refreshes.
                _relationshipArrows.Clear();

                var roads = PresetIndexService.Instance.FindObjectsByPreset("urban", "roads", "2d");
                
                // Plots are only collected when the plot division system is available
                var plotsSystem = Adapter.Rhino.Infrastructure.AdapterLocator.SystemsOrchestrator?.GetSystem("plot_division") as SmartPlotsSystem;
                
                // Without the plot division system the plot list is empty, so no arrows or
                // frontages are built.
                var plots = plotsSystem != null 
                    ? PresetIndexService.Instance.FindObjectsByPreset("urban", "plots", "2d")
                    : Array.Empty<Guid>();

                // Combine IDs we need to fetch
                var neededIds = new HashSet<Guid>(roads);
                neededIds.UnionWith(plots);
                
                // Optimize lookup using GUID dictionary
                var docObjects = new Dictionary<Guid, RhinoObject>(neededIds.Count);
                // A single pass over the document checks each object against the hash set. IDs
                // with no matching object are simply missing from docObjects and are skipped
                // below.
                foreach (var obj in doc.Objects)
                {
                    if (neededIds.Contains(obj.Id))
                    {
                        docObjects[obj.Id] = obj;
                    }
                }

                // 1. Process Roads
                foreach (var roadId in roads)
                {
                    if (docObjects.TryGetValue(roadId, out var rhinoObj))
                    {
                        if (rhinoObj.Geometry is Curve roadCurve)
                        {
                            var data = SemanticKeyManagementService.Instance.GetPresetData(roadId, "urban", "2d");
                            // Case is ignored and a missing value counts as local. "Arterial"
                            // gives red, "Collector" gives orange, and anything else gives pale
                            // yellow, all at alpha 200.
                            var cls = data?.Params.GetValueOrDefault("classification")?.ToString()?.ToLower() ?? "local";
                            
                            Color color = cls switch
                            {
                                "arterial" => Color.FromArgb(200, 255, 50, 50),
                                "collector" => Color.FromArgb(200, 255, 165, 0),
                                _ => Color.FromArgb(200, 255, 255, 100)
                            };
                            
                            _roadDisplayCache[roadId] = (roadCurve.DuplicateCurve(), color);
                        }
                    }
                }

                if (plotsSystem != null)
                {
                    var graph = plotsSystem.DependencyGraph;
                    
                    // 2. Process Plots & Front-facing calculation
                    foreach (var plotId in plots)
                    {
                        if (!docObjects.TryGetValue(plotId, out var rhinoObj)) continue;
                        if (rhinoObj.Geometry is not Curve plotCurve) continue;

                        Curve effectivePlotCurve = plotCurve;

                        // Relations can name the plot as either source or target, so the other end
                        // is picked below.
                        var relations = graph.GetRelationships(plotId, RelationshipType.Neighbor);
                        var amp = AreaMassProperties.Compute(effectivePlotCurve);
                        // A failed area computation puts the arrow's start at the world origin.
                        var plotCentroid = amp?.Centroid ?? Point3d.Origin;

                        foreach (var rel in relations)
                        {
                            var neighborId = rel.SourceId == plotId ? rel.TargetId : rel.SourceId;
                            // docObjects holds only road and plot IDs, so a neighbour that is
                            // neither gets no arrow or frontage.
                            if (docObjects.TryGetValue(neighborId, out var neighborObj))
                            {
                                if (neighborObj.Geometry is Curve neighborCurve)
                                {
                                    // Find closest point on neighbor to plot centroid for the arrow
                                    neighborCurve.ClosestPoint(plotCentroid, out double t);
                                    var closestPt = neighborCurve.PointAt(t);
                                    _relationshipArrows.Add((new Line(plotCentroid, closestPt), Color.FromArgb(150, 0, 255, 255))); // Cyan arrows

                                    // Only overlap events are used, so neighbours that merely
                                    // cross or touch at a point add no frontage. OverlapA is the
                                    // interval on the plot curve, so the trimmed piece lies on the
                                    // plot's own edge.
                                    var curveIntersections = Intersection.CurveCurve(effectivePlotCurve, neighborCurve, doc.ModelAbsoluteTolerance, doc.ModelAbsoluteTolerance);
                                    foreach (var evt in curveIntersections)
                                    {
                                        if (evt.IsOverlap)
                                        {
                                            var shared = effectivePlotCurve.Trim(evt.OverlapA);
                                            if (shared != null)
                                            {
                                                // A plot's list is created on its first frontage, so
                                                // plots without any have no entry.
                                                if (!_frontageDisplayCache.ContainsKey(plotId))
                                                {
                                                    _frontageDisplayCache[plotId] = new();
                                                }
                                                
                                                _frontageDisplayCache[plotId].Add((shared, Color.Cyan));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            
            // The redraw is requested after the lock has been released.
            doc.Views.Redraw();
        }

        /// <summary>
        /// Every cache is included even when its Show flag is off, so view clipping covers hidden
        /// overlays as well.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            lock (_lock)
            {
                foreach (var road in _roadDisplayCache.Values)
                {
                    e.IncludeBoundingBox(road.Curve.GetBoundingBox(true));
                }
                
                foreach (var arrow in _relationshipArrows)
                {
                    e.IncludeBoundingBox(arrow.Line.BoundingBox);
                }

                foreach (var frontages in _frontageDisplayCache.Values)
                {
                    foreach (var f in frontages)
                    {
                        e.IncludeBoundingBox(f.Curve.GetBoundingBox(true));
                    }
                }
                
                foreach (var p in _previewPlots)
                {
                    e.IncludeBoundingBox(p.GetBoundingBox(true));
                }
            }
        }

        /// <summary>
        /// Drawing order puts frontages (thickness 5) over roads (thickness 3). Previews are drawn
        /// last and have no flag to hide them.
        /// </summary>
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            lock (_lock)
            {
                if (ShowRoadClassification)
                {
                    foreach (var road in _roadDisplayCache.Values)
                    {
                        e.Display.DrawCurve(road.Curve, road.Color, thickness: 3);
                    }
                }

                if (ShowRelationshipArrows)
                {
                    foreach (var arrow in _relationshipArrows)
                    {
                        // A screen size of 0 with a relative size of 0.2 sizes the arrowhead from
                        // the line's length instead of in pixels.
                        e.Display.DrawArrow(arrow.Line, arrow.Color, 0, 0.2);
                    }
                }

                if (ShowFrontageHighlights)
                {
                    foreach (var frontages in _frontageDisplayCache.Values)
                    {
                        foreach (var f in frontages)
                        {
                            e.Display.DrawCurve(f.Curve, f.Color, thickness: 5);
                        }
                    }
                }

                foreach (var p in _previewPlots)
                {
                    e.Display.DrawCurve(p, Color.Cyan, thickness: 2);
                }
            }
        }
    }

    public class UrbanElementsConduitProvider : IConduitProvider
    {
        public string ConduitId => "urban-elements";
        public bool IsEnabled => UrbanElementsConduit.Instance.Enabled;

        /// <summary>
        /// The IDs are ignored; any change triggers a full Refresh, and only while the conduit is
        /// enabled.
        /// </summary>
        public System.Threading.Tasks.Task MaterializeAsync(IEnumerable<Guid> objectIds)
        {
            if (IsEnabled) UrbanElementsConduit.Instance.Refresh();
            return System.Threading.Tasks.Task.CompletedTask;
        }

        public void Remove(IEnumerable<Guid> objectIds)
        {
            if (IsEnabled) UrbanElementsConduit.Instance.Refresh();
        }

        /// <summary>
        /// Clear and Disable are the same call, and both empty every cache.
        /// </summary>
        public void Clear() => UrbanElementsConduit.Instance.Disable();

        public void Enable() => UrbanElementsConduit.Instance.Enable();
        public void Disable() => UrbanElementsConduit.Instance.Disable();
    }
}
