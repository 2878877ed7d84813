/*
 * Turns the document's road centrelines into closed block outlines and maps plot curves onto those
 * blocks. DetectBlocks buffers each road into a strip, hands the strips and a rectangle covering
 * every road plus a 500-unit margin to ExtractPlotsFromBuffers, and discards the largest region
 * returned. AssignPlotsToBlocks takes block object IDs, such as those of curves added from
 * DetectBlocks' output, and gives each plot the first block whose outline contains the plot's area
 * centroid. One lazily created instance is shared through Instance.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Systems.Core;

namespace Normero.Features.Urban.Services
{
    /// <summary>
    /// Service for detecting urban blocks from road networks.
    /// Wraps BlockDetectionSystem logic for UI integration.
    /// </summary>
    public class BlockDetectionService
    {
        private static BlockDetectionService? _instance;
        
        /// <summary>
        /// Created on first read and reused after that; the private constructor leaves this as the
        /// only way to get an instance.
        /// </summary>
        public static BlockDetectionService Instance => _instance ??= new BlockDetectionService();
        
        private BlockDetectionService() { }
        
        /// <summary>
        /// Detects blocks from road network in the document.
        /// Reuses BlockDetectionSystem logic.
        /// </summary>
        /// <param name="doc">The Rhino document.</param>
        /// <returns>List of detected block curves.</returns>
        public List<Curve> DetectBlocks(RhinoDoc doc)
        {
            var sw = Stopwatch.StartNew();
            
            // Get road objects
            var roadIds = Semantic.Services.PresetIndexService.Instance.FindObjectsByPreset("urban", "roads", "2d");
            var roadCurves = new List<Curve>();
            var roadBuffers = new List<Curve>();
            // Despite the name, this factor turns metres into model units: in a millimetre model
            // it is 1000, so the 3.5 m default half-width becomes 3500.
            var toMetersScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            
            foreach (var roadId in roadIds)
            {
                var rhinoObj = doc.Objects.FindId(roadId);
                if (rhinoObj?.Geometry is Curve curve)
                {
                    roadCurves.Add(curve);
                    // Buffered as Smart Plots does: half the road_width each side, 3.5 m without one.
                    var width = Semantic.Contracts.SemanticContext.Instance.GetPresetData(roadId, "urban", "2d")?.Params.GetValueOrDefault("road_width");
                    // road_width is parsed with invariant culture, so "12" gives a half-width of 6
                    // m, while a missing value or one written as "7,5" fails the parse and falls
                    // back to 3.5 m.
                    var halfWidth = (double.TryParse(width?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var w) ? w / 2.0 : 3.5) * toMetersScale;
                    var buffer = CurveBooleanOperations.BufferOpenCenterline(curve, halfWidth, Plane.WorldXY, doc.ModelAbsoluteTolerance);
                    // A failed buffer is only left out of the strips; its centreline stays in
                    // roadCurves and still widens the bounds below.
                    if (buffer != null) roadBuffers.Add(buffer);
                }
            }
            
            // With no road curves nothing is extracted or logged.
            if (!roadCurves.Any())
            {
                return new List<Curve>();
            }
            
            // Reuse BlockDetectionSystem logic
            var tolerance = doc.ModelAbsoluteTolerance;
            
            var sourceBounds = BoundingBox.Empty;
            foreach (var curve in roadCurves)
            {
                sourceBounds.Union(curve.GetBoundingBox(true));
            }
            // The 500 margin is in model units and is not scaled by toMetersScale.
            sourceBounds.Inflate(500);
            
            // The fifth point repeats the first, so the polyline is closed at z = 0.
            var universe = new PolylineCurve(new[]
            {
                new Point3d(sourceBounds.Min.X, sourceBounds.Min.Y, 0),
                new Point3d(sourceBounds.Max.X, sourceBounds.Min.Y, 0),
                new Point3d(sourceBounds.Max.X, sourceBounds.Max.Y, 0),
                new Point3d(sourceBounds.Min.X, sourceBounds.Max.Y, 0),
                new Point3d(sourceBounds.Min.X, sourceBounds.Min.Y, 0)
            });
            
            var detectedPlots = CurveBooleanOperations.ExtractPlotsFromBuffers(universe, roadBuffers, tolerance);
            
            // Sort by area (largest first) and drop the largest region
            if (detectedPlots.Count > 1)
            {
                // Each region's area is the sort key, and a region whose area cannot be computed
                // counts as 0 and sorts last. Skip(1) then drops the largest region. A lone region
                // is kept because of the Count > 1 guard.
                detectedPlots = detectedPlots.OrderByDescending(c => 
                {
                    var amp = AreaMassProperties.Compute(c);
                    return amp?.Area ?? 0;
                }).Skip(1).ToList();
            }
            
            sw.Stop();
            PanelLogger.LogInfo($"BlockDetectionService: Detected {detectedPlots.Count} blocks in {sw.ElapsedMilliseconds}ms");
            
            return detectedPlots;
        }
        
        /// <summary>
        /// Assigns plots to block regions using spatial containment.
        /// </summary>
        /// <param name="plotIds">The plot object IDs.</param>
        /// <param name="blockIds">The block object IDs.</param>
        /// <param name="doc">The Rhino document.</param>
        /// <returns>Dictionary mapping plot ID to container block ID.</returns>
        public Dictionary<Guid, Guid> AssignPlotsToBlocks(IEnumerable<Guid> plotIds, IEnumerable<Guid> blockIds, RhinoDoc doc)
        {
            var assignments = new Dictionary<Guid, Guid>();
            var plane = Plane.WorldXY;
            var tolerance = doc.ModelAbsoluteTolerance;
            
            // Get block curves
            var blockCurves = new List<(Guid Id, Curve Curve)>();
            foreach (var blockId in blockIds)
            {
                var rhinoObj = doc.Objects.FindId(blockId);
                // IDs that are not found or are not curves are ignored, so they can never receive
                // plots.
                if (rhinoObj?.Geometry is Curve curve)
                {
                    blockCurves.Add((blockId, curve));
                }
            }
            
            // Spatial containment test
            foreach (var plotId in plotIds)
            {
                var rhinoObj = doc.Objects.FindId(plotId);
                if (rhinoObj?.Geometry is not Curve plotCurve)
                    continue;
                
                // A plot whose area cannot be computed is tested at the world origin.
                var centroid = AreaMassProperties.Compute(plotCurve)?.Centroid ?? Point3d.Origin;
                
                // Blocks are tried in the order their IDs were given, and the first one containing
                // the centroid wins.
                foreach (var (blockId, blockCurve) in blockCurves)
                {
                    var containment = blockCurve.Contains(centroid, plane, tolerance);
                    // Coincident, outside or failed tests all fall through, so a plot with no
                    // containing block is absent from the result rather than mapped to an empty
                    // ID.
                    if (containment == PointContainment.Inside)
                    {
                        assignments[plotId] = blockId;
                        break;
                    }
                }
            }
            
            return assignments;
        }
    }
}
