/*
 * Command that reports on the Smart Plots system and runs the plot-division geometry steps
 * directly to check them. It prints the system status and counts superplots, roads and plots found
 * through the preset index, including how many plots name the system as their generator. It also
 * counts road-superplot pairs that touch. It then buffers every road against the first superplot
 * as a trial. Finally, for each superplot, it buffers the roads, adds closed green, water and
 * public-space outlines as extra cutters, extracts plots and pushes them to the shared
 * PlotDivisionConduit for preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Normero.Features.Semantic.Services;
using Normero.Features.Systems.Implementations;
using Normero.Features.Systems.Services;
using Normero.Features.Systems.Core;
using Normero.Features.Systems.Visualization;

namespace Normero.Commands
{
    public class PlotDivisionDiagnosticCommand : Command
    {
        public PlotDivisionDiagnosticCommand()
        {
            Instance = this;
        }

        public static PlotDivisionDiagnosticCommand Instance { get; private set; }

        public override string EnglishName => "MironoPlotDivisionDiagnostics";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("=== Smart Plots System Diagnostics ===");
            RhinoApp.WriteLine("");

            // Check if system exists
            var system = SystemsOrchestrator.Instance.GetSystem("plot_division") as SmartPlotsSystem;
            // A missing system and one of another type both land here, since the as-cast yields
            // null for either.
            if (system == null)
            {
                RhinoApp.WriteLine("ERROR: Smart Plots System not found!");
                return Result.Failure;
            }

            var status = system.GetStatus();
            RhinoApp.WriteLine($"System Status:");
            RhinoApp.WriteLine($"  - Enabled: {status.Enabled}");
            RhinoApp.WriteLine($"  - Generated Count: {status.GeneratedCount}");
            RhinoApp.WriteLine($"  - Is Processing: {status.IsProcessing}");
            RhinoApp.WriteLine($"  - Output Mode: {system.OutputMode}");
            // PlotDivisionConduit.Instance is a static shared conduit; its Enabled flag is read
            // here, before this command may change it further down.
            RhinoApp.WriteLine($"  - Conduit Enabled: {PlotDivisionConduit.Instance.Enabled}");
            RhinoApp.WriteLine("");

            // Find superplots using modern semantic service
            var superplots = PresetIndexService.Instance.FindObjectsByPreset("urban", "superplots", "2d").ToList();
            RhinoApp.WriteLine($"Superplots: {superplots.Count}");
            RhinoApp.WriteLine("");

            // Find roads
            var roads = PresetIndexService.Instance.FindObjectsByPreset("urban", "roads", "2d").ToList();
            RhinoApp.WriteLine($"Roads: {roads.Count}");
            RhinoApp.WriteLine("");

            // Find generated plots
            var plots = PresetIndexService.Instance.FindObjectsByPreset("urban", "plots", "2d").ToList();
            // Counts only the plots whose metadata names the system (smart_plots, or plot_division
            // on older plots) as the generator; plots without preset data count as not generated.
            int smartPlotCount = plots.Count(id => {
                var data = SemanticKeyManagementService.Instance.GetPresetData(id, "urban", "2d");
                return data?.Meta?.GeneratedBy?.System is "smart_plots" or "plot_division";
            });
            RhinoApp.WriteLine($"Plots: {plots.Count} ({smartPlotCount} from plot_division)");
            RhinoApp.WriteLine("");

            // Check selected objects
            var selected = doc.Objects.GetSelectedObjects(false, false).ToList();
            RhinoApp.WriteLine(selected.Any() ? $"Selected: {selected.Count} objects" : "Selected: none");

            // Analyze intersections
            int intersectionsFound = 0;
            // Each superplot is tested against every road, so the work grows with superplots times
            // roads; ids whose object is gone or is not a curve are skipped.
            foreach (var superplotId in superplots)
            {
                var superplot = doc.Objects.FindId(superplotId)?.Geometry as Curve;
                if (superplot == null) continue;
                
                var superplotBBox = superplot.GetBoundingBox(true);
                int intersectionsForThisSuperplot = 0;

                foreach (var roadId in roads)
                {
                    var road = doc.Objects.FindId(roadId)?.Geometry as Curve;
                    if (road == null) continue;

                    var roadBBox = road.GetBoundingBox(true);
                    // An invalid box on either side skips the pair, and the check that follows
                    // compares only X and Y extents, so curves at different heights still pass to
                    // the exact tests.
                    if (!superplotBBox.IsValid || !roadBBox.IsValid) continue;
                    
                    // BBox pre-check
                    if (superplotBBox.Min.X > roadBBox.Max.X || superplotBBox.Max.X < roadBBox.Min.X ||
                        superplotBBox.Min.Y > roadBBox.Max.Y || superplotBBox.Max.Y < roadBBox.Min.Y)
                        continue;

                    // Curve Intersection
                    var curvesIntersections = Rhino.Geometry.Intersect.Intersection.CurveCurve(superplot, road, doc.ModelAbsoluteTolerance, doc.ModelAbsoluteTolerance);
                    // Both tolerances are the model absolute tolerance, for point intersections
                    // and for overlaps; a null or empty result means no crossing.
                    bool hasCurveIntersections = curvesIntersections != null && curvesIntersections.Count > 0;
                    
                    // Containment Parsing
                    var roadStartInside = superplot.Contains(road.PointAtStart, Plane.WorldXY, doc.ModelAbsoluteTolerance);
                    // Endpoint containment is tested in the world XY plane, which catches roads
                    // that end inside the superplot without crossing its outline.
                    var roadEndInside = superplot.Contains(road.PointAtEnd, Plane.WorldXY, doc.ModelAbsoluteTolerance);

                    // For simplicity in diagnostic, we count curve intersection OR one of the endpoints being inside.
                    if (hasCurveIntersections || roadStartInside == PointContainment.Inside || roadEndInside == PointContainment.Inside)
                    {
                        // A road counts once per superplot however many times it crosses; for
                        // example, 2 superplots each met by the same 3 roads give 6 pairs.
                        intersectionsForThisSuperplot++;
                    }
                }
                intersectionsFound += intersectionsForThisSuperplot;
            }
            RhinoApp.WriteLine($"Intersections: {intersectionsFound} road-superplot pairs");
            RhinoApp.WriteLine("");

            // Test buffering
            int buffersOk = 0, buffersFailed = 0, plotsFromBuffers = 0;
            
            // The buffer trial uses only the first superplot's plane and outline; its counts say
            // nothing about the others.
            if (superplots.Count > 0 && roads.Count > 0)
            {
                var firstSuperplotId = superplots.First();
                var testSuperplot = doc.Objects.FindId(firstSuperplotId)?.Geometry as Curve;
                if (testSuperplot != null)
                {
                    var plane = CurveBooleanOperations.GetPlane(testSuperplot);
                    var testBuffers = new List<Curve>();
                    
                    foreach (var roadId in roads)
                    {
                        var road = doc.Objects.FindId(roadId)?.Geometry as Curve;
                        if (road != null)
                        {
                            // The value passed to the buffer is used as given, while a semantic
                            // road_width is halved first: a road_width of 7 becomes 3.5, the same
                            // as the fallback.
                            double roadWidth = 3.5; // default fallback
                            
                            // Semantic road width override
                            var roadSemantics = SemanticKeyManagementService.Instance.GetPresetData(roadId, "urban", "2d");
                            // When the road has no preset data, the null-conditional yields null,
                            // the == true test fails and the fallback stands.
                            if (roadSemantics?.Params.TryGetValue("road_width", out var wObj) == true)
                            {
                                // A value that does not parse as a number, in the current culture,
                                // leaves the fallback in place.
                                if (double.TryParse(wObj?.ToString(), out var w)) roadWidth = w / 2.0;
                            }

                            var buffer = CurveBooleanOperations.BufferOpenCenterline(
                                road, roadWidth, plane, doc.ModelAbsoluteTolerance);
                            // A null buffer is counted as failed and left out of the extraction,
                            // so extraction can run with fewer cutters than there are roads.
                            if (buffer != null) { buffersOk++; testBuffers.Add(buffer); }
                            else buffersFailed++;
                        }
                    }
                    
                    var plots_extracted = CurveBooleanOperations.ExtractPlotsFromBuffers(
                        testSuperplot, testBuffers, doc.ModelAbsoluteTolerance);
                    // Only the number of extracted curves is kept; this trial's plots are not
                    // displayed.
                    plotsFromBuffers = plots_extracted.Count;
                }
            }

            RhinoApp.WriteLine($"Buffers: {buffersOk} ok, {buffersFailed} failed | Extracted: {plotsFromBuffers} plots");
            RhinoApp.WriteLine("");

            // Test pushing to conduit
            int pushedCount = 0;
            if (superplots.Count > 0 && roads.Count > 0)
            {
                // Unlike the trial above, this loop builds buffers against each superplot's own
                // plane, so the number of plots pushed can differ from the trial count.
                foreach (var spId in superplots)
                {
                    var superplot = doc.Objects.FindId(spId)?.Geometry as Curve;
                    if (superplot == null) continue;

                    var plane = CurveBooleanOperations.GetPlane(superplot);
                    var madeBuffers = new List<Curve>();
                    foreach (var roadId in roads)
                    {
                        var road = doc.Objects.FindId(roadId)?.Geometry as Curve;
                        if (road != null)
                        {
                            double roadWidth = 3.5; // default fallback
                            
                            // Semantic road width override
                            var roadSemantics = SemanticKeyManagementService.Instance.GetPresetData(roadId, "urban", "2d");
                            if (roadSemantics?.Params.TryGetValue("road_width", out var wObj) == true)
                            {
                                if (double.TryParse(wObj?.ToString(), out var w)) roadWidth = w / 2.0;
                            }

                            var b = CurveBooleanOperations.BufferOpenCenterline(road, roadWidth, plane, doc.ModelAbsoluteTolerance);
                            if (b != null) madeBuffers.Add(b);
                        }
                    }
                    
                    // Add closed green, water and public spaces as cutters
                    var allBuffers = new List<Curve>(madeBuffers);
                    // These three preset queries are repeated for every superplot, and the
                    // combined outlines cut every superplot alike.
                    var greenSpaces = PresetIndexService.Instance.FindObjectsByPreset("urban", "green_area", "2d");
                    var waterSpaces = PresetIndexService.Instance.FindObjectsByPreset("urban", "blue", "2d");
                    var publicSpaces = PresetIndexService.Instance.FindObjectsByPreset("urban", "public_space", "2d");
                    
                    foreach (var greenObjId in greenSpaces.Concat(waterSpaces).Concat(publicSpaces))
                    {
                        var greenObj = doc.Objects.FindId(greenObjId)?.Geometry as Curve;
                        // Only closed curves are used as cutters; open curves and non-curve
                        // objects are ignored.
                        if (greenObj != null && greenObj.IsClosed)
                        {
                            // The curve is duplicated so the projection below changes a copy, not
                            // the document object's geometry.
                            var flatGreen = greenObj.DuplicateCurve();
                            // Projecting onto the superplot's plane puts the cutter at the same
                            // height as the superplot before extraction.
                            flatGreen.Transform(Transform.PlanarProjection(plane));
                            allBuffers.Add(flatGreen);
                        }
                    }

                    var extractedPlots = CurveBooleanOperations.ExtractPlotsFromBuffers(
                        superplot, allBuffers, doc.ModelAbsoluteTolerance);
                    
                    // Superplots that yield no plots make no call to the conduit.
                    if (extractedPlots.Count > 0)
                    {
                        // Every plot gets the same colour, alpha 180 of 255 over RGB 0, 200, 255,
                        // so overlapping plots stay partly see-through.
                        var displayItems = extractedPlots.Select(p => new PlotDivisionConduit.PlotDisplayItem
                        {
                            Geometry = p,
                            DisplayColor = System.Drawing.Color.FromArgb(180, 0, 200, 255)
                        }).ToList();
                        
                        // Items are stored under the superplot id, so each superplot's plots are
                        // set in their own entry.
                        PlotDivisionConduit.Instance.SetPlotsForSuperplot(spId, displayItems);
                        pushedCount += displayItems.Count;
                    }
                }
                
                // The conduit is enabled and the views redrawn only when at least one plot was
                // pushed; with none, the enabled state is left as it was.
                if (pushedCount > 0)
                {
                    PlotDivisionConduit.Instance.SafeEnable();
                    doc.Views.Redraw();
                }
                
                // This summary prints only when both superplots and roads exist.
                RhinoApp.WriteLine($"Conduit: pushed {pushedCount} plots from {superplots.Count} superplots, enabled={PlotDivisionConduit.Instance.Enabled}");
            }

            RhinoApp.WriteLine("");
            RhinoApp.WriteLine("=== End Diagnostics ===");
            
            return Result.Success;
        }
    }
}
