/*
 * Static handlers answer UI requests for urban features: toggling UrbanElementsConduit layers,
 * showing a plot-division preview, detecting and baking city blocks, and reading stored urban
 * metrics back from an object. Both visualization handlers end by reporting the conduit's current
 * flags, so callers see the resulting state rather than their own request echoed. Block detection
 * gets curves from BlockDetectionService, tags each with the urban "blocks" 2d preset and bakes
 * them through the document-state adapter. Metrics are rebuilt from the preset's Params dictionary
 * through GetDouble, which tolerates missing or differently typed values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Rhino;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.UI;
using Normero.Features.Semantic.Core;
using Normero.Features.Semantic.Services;
using Normero.Features.Semantic.Handlers;
using Normero.Features.Urban.Services;
using Normero.Features.Systems.Implementations;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Urban.Visualization;
using Normero.Adapter.Rhino.Infrastructure;
using Normero.Features.Systems.Visualization;

namespace Normero.Features.Urban.Handlers
{
    public class UrbanHandler
    {
        /// <summary>
        /// Every flag is nullable, and a null flag leaves that setting as it is.
        /// </summary>
        public class ToggleUrbanVizRequest
        {
            public bool? Roads { get; set; }
            public bool? Frontage { get; set; }
            public bool? Arrows { get; set; }
            public bool? Enabled { get; set; }
        }

        public class UrbanVizResponse
        {
            public bool Success { get; set; } = true;
            public bool Enabled { get; set; }
            public bool Roads { get; set; }
            public bool Frontage { get; set; }
            public bool Arrows { get; set; }
        }

        public class PlotDivisionPreviewRequest
        {
            public bool Enabled { get; set; }
        }

        /// <summary>
        /// Handle toggle for urban visualization.
        /// </summary>
        public static Task<UrbanVizResponse> HandleToggleUrbanVizAsync(ToggleUrbanVizRequest request)
        {
            var conduit = UrbanElementsConduit.Instance;

            if (request.Enabled.HasValue)
            {
                if (request.Enabled.Value) conduit.Enable();
                else conduit.Disable();
            }

            if (request.Roads.HasValue)
                conduit.ShowRoadClassification = request.Roads.Value;
            if (request.Frontage.HasValue)
                conduit.ShowFrontageHighlights = request.Frontage.Value;
            if (request.Arrows.HasValue)
                conduit.ShowRelationshipArrows = request.Arrows.Value;

            // While the conduit is disabled, flag changes are stored but no refresh is requested.
            if (conduit.Enabled)
                conduit.Refresh();

            return Task.FromResult(new UrbanVizResponse
            {
                Enabled = conduit.Enabled,
                Roads = conduit.ShowRoadClassification,
                Frontage = conduit.ShowFrontageHighlights,
                Arrows = conduit.ShowRelationshipArrows
            });
        }

        /// <summary>
        /// Handle toggle for live plot division preview.
        /// </summary>
        public static async Task<UrbanVizResponse> HandlePlotDivisionPreviewAsync(PlotDivisionPreviewRequest request)
        {
            // 1. Trigger system preview via orchestrator
            var system = AdapterLocator.SystemsOrchestrator?.GetSystem("plot_division") as SmartPlotsSystem;
            
            // If the orchestrator is absent, or "plot_division" is not a SmartPlotsSystem, nothing
            // changes and only the status is returned.
            if (system != null)
            {
                if (request.Enabled)
                {
                    // Showing a preview also enables the conduit so the plots are visible. Turning
                    // the preview off clears the plots but leaves the conduit enabled.
                    var previewPlots = await system.RunPreviewAsync();
                    UrbanElementsConduit.Instance.SetPreviewPlots(previewPlots);
                    // Ensure urban viz is visible
                    UrbanElementsConduit.Instance.Enable();
                }
                else
                {
                    UrbanElementsConduit.Instance.ClearPreviewPlots();
                }
            }

            // 2. Return current status
            var conduit = UrbanElementsConduit.Instance;
            return new UrbanVizResponse
            {
                Enabled = conduit.Enabled,
                Roads = conduit.ShowRoadClassification,
                Frontage = conduit.ShowFrontageHighlights,
                Arrows = conduit.ShowRelationshipArrows
            };
        }
        /// <summary>
        /// Handle block detection request.
        /// </summary>
        public static async Task<List<Guid>> HandleDetectBlocksAsync(EmptyRequest request)
        {
            var doc = RhinoDoc.ActiveDoc;
            // No document, or no detected blocks, yields an empty list rather than null.
            if (doc == null) return new List<Guid>();

            var blockCurves = BlockDetectionService.Instance.DetectBlocks(doc);
            if (blockCurves.Count == 0) return new List<Guid>();

            // Every detected curve gets the same semantics, so all baked objects share the urban
            // "blocks" 2d preset.
            var items = blockCurves.Select(curve => new Core.Domain.Models.GeometryWithSemantics 
            { 
                Geometry = curve,
                Semantics = new PresetData { PresetId = "blocks", CategoryId = "urban", SubCategory = "2d" }
            }).ToList();

            var newIds = await AdapterLocator.DocumentState.BakeGeometryWithSemanticsAsync(items);
            // Redraws so the newly baked objects appear at once.
            doc.Views.Redraw();

            return newIds;
        }

        /// <summary>
        /// Handle urban metrics request.
        /// </summary>
        public class GetUrbanMetricsRequest
        {
            public Guid ObjectId { get; set; }
        }

        public static Task<UrbanMetrics> HandleGetUrbanMetricsAsync(GetUrbanMetricsRequest request)
        {
            var doc = RhinoDoc.ActiveDoc;
            // With no document, a default UrbanMetrics is returned, the same result as an object
            // without stored data.
            if (doc == null) return Task.FromResult(new UrbanMetrics());

            // Get semantic data via the management service
            var presetData = SemanticKeyManagementService.Instance.GetPresetData(request.ObjectId, "urban", "2d");

            // NeighborCount truncates the stored number, so 3.9 becomes 3.
            if (presetData != null && presetData.Params != null)
            {
                // Map params back to UrbanMetrics
                var metrics = new UrbanMetrics
                {
                    Compactness = GetDouble(presetData.Params, "compactness"),
                    AspectRatio = GetDouble(presetData.Params, "aspect_ratio"),
                    Frontage = GetDouble(presetData.Params, "frontage_length"),
                    NeighborCount = (int)GetDouble(presetData.Params, "neighbor_count"),
                    AccessibilityScore = GetDouble(presetData.Params, "accessibility_score")
                };

                // Handle enums
                if (presetData.Params.TryGetValue("position", out var posObj) && Enum.TryParse<PlotPosition>(posObj.ToString(), out var pos))
                    metrics.Position = pos;
                // Position above and orientation here are parsed by name from the stored value's
                // string form. A missing or unrecognized name leaves the default value.
                if (presetData.Params.TryGetValue("orientation", out var oriObj) && Enum.TryParse<SolarOrientation>(oriObj.ToString(), out var ori))
                    metrics.Orientation = ori;

                return Task.FromResult(metrics);
            }

            return Task.FromResult(new UrbanMetrics());
        }

        /// <summary>
        /// Returns double, float and int values directly. Any other type is turned into an
        /// invariant-culture string and parsed, so a long 5 gives 5 and "abc" gives 0.
        /// </summary>
        private static double GetDouble(Dictionary<string, object> dict, string key)
        {
            if (dict.TryGetValue(key, out var val))
            {
                if (val is double d) return d;
                if (val is float f) return f;
                if (val is int i) return i;
                // Parsing uses the invariant culture, so "12.5" reads the same under any
                // locale.
                if (double.TryParse(Convert.ToString(val, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var pd)) return pd;
            }
            // A missing key and an unparsable value both yield 0, so callers cannot tell them
            // apart from a stored zero.
            return 0;
        }
    }
}
