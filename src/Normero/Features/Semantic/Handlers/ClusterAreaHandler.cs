/*
 * Computes, stores and reports area metrics for closed planar "cluster" boundary curves in the
 * active Rhino document, and also summarises road curves. For each requested cluster,
 * HandleComputeClusterAsync first lets TryAutoGeneratePlotsAsync create plots when the boundary
 * holds solid buildings but no plots. It then calls AggregateContainedObjects, which sums
 * conduit-tracked plots, baked plot curves, standalone solid breps and grouped blocks inside the
 * boundary, and writes the totals back as cluster preset parameters through the key service.
 * HandleGetClusterDataAsync only reads those stored parameters back, so it reflects the last
 * compute run. HandleGetRoadMetricsAsync derives length, area, class and lane data from curves
 * carrying the "roads" preset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Normero.Features.Semantic.Services;
using Normero.Features.Semantic.Core;
using Normero.Features.Systems.Visualization;
using Normero.Features.Urban.Services;
using Normero.Core.Infrastructure.Services;

namespace Normero.Features.Semantic.Handlers
{
    public class ClusterAreaHandler
    {
        /// <summary>
        /// Category and SubCategory form the preset lookup key used for every GetPresetData and
        /// ApplyPreset call here, so clusters, plots and roads must all be stored under the same
        /// pair.
        /// </summary>
        private const string Category = "urban";
        private const string SubCategory = "2d";
        /// <summary>
        /// Preset id that marks a curve as a cluster: it is applied on compute and is the filter
        /// HandleGetClusterDataAsync uses to find clusters.
        /// </summary>
        private const string ClusterPresetId = "cluster_area";

        /// <summary>
        /// Processes each requested id in order and returns one DTO per usable cluster. Ids that
        /// fail to parse, are not found, are not closed curves or are not planar are skipped
        /// silently, so Success is true even when no cluster was processed.
        /// </summary>
        public async Task<ComputeClusterResponse> HandleComputeClusterAsync(ComputeClusterRequest request)
        {
            var objectIds = request.ObjectIds ?? new List<string>();
            if (objectIds.Count == 0)
            {
                return new ComputeClusterResponse { Success = false, Error = "No object IDs provided" };
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return new ComputeClusterResponse { Success = false, Error = "No active document" };
            }

            var keyService = SemanticKeyManagementService.Instance;
            var results = new List<ClusterAggregateDto>();
            // The document's absolute tolerance is passed to every containment test, so points
            // lying on a boundary within this distance count as inside.
            double tolerance = doc.ModelAbsoluteTolerance;

            foreach (var idStr in objectIds)
            {
                if (!Guid.TryParse(idStr, out var clusterGuid)) continue;

                var clusterObj = doc.Objects.FindId(clusterGuid);
                var boundaryCurve = clusterObj?.Geometry as Curve;
                // TryGetPlane both rejects non-planar boundaries and supplies the plane used for
                // all later containment checks.
                if (boundaryCurve == null || !boundaryCurve.IsClosed || !boundaryCurve.TryGetPlane(out Plane plane))
                    continue;

                // AUTO-GENERATE PLOTS IF MISSING
                if (await TryAutoGeneratePlotsAsync(doc, clusterGuid, boundaryCurve, plane, tolerance, keyService))
                {
                    // Auto-generation must run before aggregation so that newly created plots are
                    // included in the totals computed next.
                    PanelLogger.LogInfo($"ClusterAreaHandler: Auto-generated plots for cluster {idStr}, re-aggregating", null);
                }

                // AGGREGATE all objects contained in the cluster boundary
                var agg = AggregateContainedObjects(doc, clusterGuid, boundaryCurve, plane, tolerance, keyService);

                // The response DTO is built from the same aggregate that is written back, so the
                // returned values and the stored parameters match for this run.
                results.Add(new ClusterAggregateDto
                {
                    ObjectId = idStr,
                    TotalLandArea = agg.TotalLandArea,
                    TotalPlots = agg.TotalPlots,
                    TotalUnits = agg.TotalUnits,
                    TotalGfa = agg.TotalGfa,
                    AvgFar = agg.AvgFar,
                    AvgCoverage = agg.AvgCoverage,
                    AvgFloors = agg.AvgFloors,
                    UrbanQualityScore = agg.UrbanQualityScore,
                    TypologyBreakdown = agg.TypologyBreakdown
                });

                // Write computed params back to cluster geometry via KeyService
                var computedParams = new Dictionary<string, object>
                {
                    ["total_land_area"] = agg.TotalLandArea,
                    ["total_plots"] = agg.TotalPlots,
                    ["total_units"] = agg.TotalUnits,
                    ["total_gfa"] = agg.TotalGfa,
                    ["avg_far"] = agg.AvgFar,
                    ["avg_coverage"] = agg.AvgCoverage,
                    ["avg_floors"] = agg.AvgFloors,
                    ["urban_quality_score"] = agg.UrbanQualityScore,
                    ["typology_breakdown"] = agg.TypologyBreakdown
                };

                // Preserve existing parameters from key service that are not overwritten by computed values
                var existingData = keyService.GetPresetData(clusterGuid, Category, SubCategory);
                // Merging keeps keys such as a cluster name that the aggregate does not produce;
                // computed keys always win because they are already in the dictionary and
                // ContainsKey blocks the old value.
                if (existingData?.Params != null)
                {
                    foreach (var kvp in existingData.Params)
                    {
                        if (!computedParams.ContainsKey(kvp.Key))
                        {
                            computedParams[kvp.Key] = kvp.Value;
                        }
                    }
                }

                // A failed write is only logged: the cluster still appears in the response, but
                // HandleGetClusterDataAsync would then return older or zero values for it.
                var applyResult = keyService.ApplyPreset(new[] { clusterGuid }, Category, ClusterPresetId, computedParams, SubCategory);
                if (!applyResult.success)
                {
                    PanelLogger.LogWarn($"ClusterAreaHandler: Failed to write computed params to cluster {idStr}", null);
                }
            }

            // Clusters holds only the boundaries that passed the validity checks, so its count can
            // be smaller than the number of requested ids.
            return new ComputeClusterResponse
            {
                Success = true,
                Clusters = results
            };
        }

        /// <summary>
        /// Checks if a cluster boundary contains any plot geometry.
        /// If not, but solid buildings lie inside, calls SmartPlotsSystem.AutoClusterFromCurveAsync to generate plots automatically.
        /// </summary>
        private async Task<bool> TryAutoGeneratePlotsAsync(
            RhinoDoc doc, Guid clusterId, Curve boundary, Plane plane,
            double tolerance, SemanticKeyManagementService keyService)
        {
            // The 1 m threshold is converted into model units. In a millimetre model, for example,
            // minBrepHeight becomes 1000.
            var unitScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            // Only solids at least this tall count as buildings, which filters out flat or sliver
            // breps.
            double minBrepHeight = 1.0 * unitScale;

            // 1. Check if any conduit plots are inside boundary
            var conduit = SmartPlotsConduit.Instance;
            // Unlike AggregateContainedObjects, this check accepts any conduit plot, including
            // standalone ones, so a single plot centroid inside the boundary is enough to suppress
            // generation.
            var allConduitPlots = conduit.GetAllPlots();
            bool hasPlotsInside = false;
            foreach (var item in allConduitPlots)
            {
                if (IsInsideBoundary(item.CachedCentroid, boundary, plane, tolerance))
                {
                    hasPlotsInside = true;
                    break;
                }
            }

            // 2. Check for plot geometry (closed curves) inside boundary
            if (!hasPlotsInside)
            {
                // Falls back to scanning document curves only when no conduit plot is inside,
                // since finding one already settles the question.
                foreach (var obj in doc.Objects.GetObjectList(ObjectType.Curve))
                {
                    var curve = obj?.Geometry as Curve;
                    if (curve == null) continue;
                    // The cluster boundary itself is a closed curve inside its own area, so it
                    // must be excluded or it could be taken as a plot.
                    if (obj.Id == clusterId) continue;
                    if (!curve.IsClosed) continue;

                    var areaMass = AreaMassProperties.Compute(curve);
                    // When area properties can't be computed, the bounding-box centre stands in
                    // for the centroid.
                    Point3d centroid = areaMass?.Centroid ?? curve.GetBoundingBox(true).Center;

                    if (IsInsideBoundary(centroid, boundary, plane, tolerance))
                    {
                        var preset = keyService.GetPresetData(obj.Id, Category, SubCategory);
                        // A closed curve counts as a plot if its preset is "plots" or
                        // "superplots", or failing that if any of its user-string keys starts with
                        // "plot:".
                        bool isPlot = preset?.PresetId == "plots" || preset?.PresetId == "superplots";
                        if (!isPlot)
                        {
                            var userStrings = obj.Attributes.GetUserStrings();
                            isPlot = userStrings != null && userStrings.AllKeys.Any(k => k != null && k.StartsWith("plot:"));
                        }
                        if (isPlot)
                        {
                            hasPlotsInside = true;
                            break;
                        }
                    }
                }
            }

            // If plots found, no auto-gen needed
            if (hasPlotsInside) return false;

            // 3. Check for solid breps inside boundary (they count as "buildings")
            bool hasGeneratedBlocksInside = false;

            // All document objects are scanned, not only breps, because the type filter is done by
            // the Brep cast below.
            foreach (var rhObj in doc.Objects)
            {
                if (rhObj == null || rhObj.IsDeleted) continue;
                var brep = rhObj.Geometry as Brep;
                if (brep == null || !brep.IsSolid) continue;

                var bb = brep.GetBoundingBox(true);
                // Height is the bounding-box Z extent, so a solid counts only if it spans at least
                // minBrepHeight vertically.
                if (bb.Max.Z - bb.Min.Z < minBrepHeight) continue;

                var rMinX = bb.Min.X; var rMaxX = bb.Max.X;
                var rMinY = bb.Min.Y; var rMaxY = bb.Max.Y;
                // The test point is the XY centre of the bounding box with Z set to 0, so tall
                // buildings are tested by their footprint position rather than by their height.
                var brepPoint = new Point3d((rMinX + rMaxX) / 2.0, (rMinY + rMaxY) / 2.0, 0);

                if (IsInsideBoundary(brepPoint, boundary, plane, tolerance))
                {
                    hasGeneratedBlocksInside = true;
                    break;
                }
            }

            // No plots and no buildings → nothing to generate from
            if (!hasGeneratedBlocksInside) return false;

            // 4. Auto-generate plots via SmartPlotsSystem
            PanelLogger.LogInfo($"ClusterAreaHandler: Cluster {clusterId} has buildings but no plots — auto-generating plots from breps", null);

            // The plot system is looked up by the "plot_division" key at call time; if the
            // orchestrator is absent or returns another type, generation is skipped with a
            // warning.
            var plotsSystem = Normero.Adapter.Rhino.Infrastructure.AdapterLocator.SystemsOrchestrator
                ?.GetSystem("plot_division") as Normero.Features.Systems.Implementations.SmartPlotsSystem;

            if (plotsSystem == null)
            {
                PanelLogger.LogWarn("ClusterAreaHandler: SmartPlotsSystem not available, cannot auto-generate plots", null);
                return false;
            }

            // Generation is driven from the cluster id with a plot margin of 1.0; the handler only
            // inspects Success, PlotsCreated and Error from the result.
            var genResult = await plotsSystem.AutoClusterFromCurveAsync(clusterId, plotMargin: 1.0);
            // True is returned only when at least one plot was created; a successful call that
            // creates nothing yields false with no log unless an error text is present.
            if (genResult.Success && genResult.PlotsCreated > 0)
            {
                PanelLogger.LogInfo($"ClusterAreaHandler: Auto-generated {genResult.PlotsCreated} plots inside cluster {clusterId}", null);
                return true;
            }
            else if (!string.IsNullOrEmpty(genResult.Error))
            {
                PanelLogger.LogWarn($"ClusterAreaHandler: Auto-generate failed: {genResult.Error}", null);
            }

            return false;
        }

        /// <summary>
        /// Sums metrics for all plots, orphan breps and grouped blocks inside the cluster boundary.
        /// </summary>
        private static (double TotalLandArea, int TotalPlots, int TotalUnits, double TotalGfa,
                        double AvgFar, double AvgCoverage, double AvgFloors, double UrbanQualityScore,
                        string TypologyBreakdown)
            AggregateContainedObjects(RhinoDoc doc, Guid clusterId, Curve boundary, Plane plane,
                double tolerance, SemanticKeyManagementService keyService)
        {
            // Totals are plain sums, while FAR, coverage, floors and quality are averaged later
            // over only the plots with a positive value for each metric.
            double totalLandArea = 0;
            int totalPlots = 0;
            int totalUnits = 0;
            double totalGfa = 0;
            double sumFar = 0, sumCoverage = 0, sumFloors = 0, sumQuality = 0;
            int countWithFar = 0, countWithCoverage = 0, countWithFloors = 0, countWithQuality = 0;
            // Keyed by "shape:subType"; each entry holds the plot count plus summed GFA and land
            // area for that typology.
            var typologyCounts = new Dictionary<string, (int Count, double Gfa, double Area)>();

            // ---- Local helper: containment check ----
            bool IsInside(Point3d pt)
            {
                // Same rule as IsInsideBoundary, but captures the boundary, plane and tolerance so
                // each call needs only the point.
                var r = boundary.Contains(pt, plane, tolerance);
                return r == PointContainment.Inside || r == PointContainment.Coincident;
            }

            // ---- Local helper: accumulate a plot ----
            void Accumulate(PlotAccum a)
            {
                totalPlots++;
                totalLandArea += a.Area;
                totalGfa += a.Gfa;
                totalUnits += a.Units;
                if (a.Far > 0)      { sumFar += a.Far;           countWithFar++; }
                if (a.Coverage > 0) { sumCoverage += a.Coverage; countWithCoverage++; }
                if (a.Levels > 0)   { sumFloors += a.Levels;     countWithFloors++; }
                if (a.Quality > 0)  { sumQuality += a.Quality;   countWithQuality++; }

                // A null shape becomes "Unknown" and a null subtype becomes an empty string, so
                // shape "Block" with no subtype gives the key "Block:".
                var tKey = $"{a.Shape ?? "Unknown"}:{a.SubType}";
                if (!typologyCounts.TryGetValue(tKey, out var tc)) tc = (0, 0, 0);
                typologyCounts[tKey] = (tc.Count + 1, tc.Gfa + a.Gfa, tc.Area + a.Area);
            }

            // Ids collected here keep SOURCE 2 from counting a conduit plot again, and SOURCE 3
            // and 4 use them to find the plots that belong to this cluster.
            var includedIds = new HashSet<Guid>();
            // Baked plots whose preset or "plot:" strings gave them GFA (SOURCE 2).
            var plotsWithGfa = new HashSet<Guid>();

            // ---- SOURCE 1: Conduit-tracked plots ----
            int conduitCount = 0;
            var conduitPlots = Normero.Features.Systems.Visualization.SmartPlotsConduit.Instance.GetAllPlots();
            foreach (var item in conduitPlots)
            {
                // Standalone plots (Guid.Empty slot) are document plots, counted once in SOURCE 2.
                if (item.SourceSuperplotId == Guid.Empty || !IsInside(item.CachedCentroid)) continue;
                includedIds.Add(item.PlotId);
                conduitCount++;

                var a = new PlotAccum
                {
                    Area = item.CachedArea,
                    Gfa = 0, Far = 0, Coverage = 0, Levels = 0, Units = 0, Quality = 0,
                    Shape = null, SubType = null
                };

                string shape = null, subType = null;
                if (item.PresetParameters != null)
                {
                    // Shape and subType come from the preset parameters first; a classified
                    // typology from the metrics then overrides the subType.
                    if (item.PresetParameters.TryGetValue("shape", out var sVal) && sVal != null)
                        shape = sVal.ToString();
                    if (item.PresetParameters.TryGetValue("subType", out var stVal) && stVal != null)
                        subType = stVal.ToString();
                }

                // Without computed metrics the plot still counts with its cached area, but it adds
                // no GFA, units or averages; SOURCE 4 may later supply GFA for it from blocks.
                var metrics = item.ComputeMetrics;
                if (metrics != null)
                {
                    a.Gfa = metrics.Gfa;
                    a.Far = metrics.Far;
                    // The metrics' Gsi value feeds the coverage average.
                    a.Coverage = metrics.Gsi;
                    a.Levels = metrics.AvgFloors;
                    a.Units = metrics.CapacityUnits;
                    a.Quality = metrics.UrbanQualityScore;
                    if (metrics.Typology != SpacematrixTypology.Unclassified)
                        subType = metrics.Typology.ToString();
                }

                // With no shape parameter but a subtype or typology, that name is promoted to
                // shape and subtype is cleared, so the breakdown key becomes "<typology>:" instead
                // of "Unknown:<typology>".
                if (shape == null && !string.IsNullOrEmpty(subType))
                {
                    shape = subType;
                    subType = null;
                }
                a.Shape = shape;
                a.SubType = subType;
                Accumulate(a);
            }

            PanelLogger.LogInfo($"[ClusterCompute] SOURCE 1: {conduitCount} conduit plots inside boundary", null);
            int bakedCount = 0;
            foreach (var rhObj in doc.Objects.GetObjectList(ObjectType.Curve))
            {
                var curve = rhObj?.Geometry as Curve;
                if (curve == null || rhObj.Id == clusterId) continue;
                // Curves already taken from the conduit in SOURCE 1 are skipped here by id.
                if (!curve.IsClosed || includedIds.Contains(rhObj.Id)) continue;

                var centroidVal = AreaMassProperties.Compute(curve)?.Centroid
                    ?? curve.GetBoundingBox(true).Center;
                if (!IsInside(centroidVal)) continue;

                var preset = keyService.GetPresetData(rhObj.Id, Category, SubCategory);
                // A superplot whose plots are in the conduit is counted through them in SOURCE 1.
                if (preset?.PresetId == "superplots" && conduitPlots.Any(p => p.SourceSuperplotId == rhObj.Id)) continue;
                bool isPlot = preset?.PresetId == "plots" || preset?.PresetId == "superplots";
                var userStrings = rhObj.Attributes.GetUserStrings();
                bool hasPlotUserStrings = userStrings != null
                    && userStrings.AllKeys.Any(k => k != null && k.StartsWith("plot:"));
                if (!isPlot && hasPlotUserStrings) isPlot = true;
                // Curves with a preset that is not a plot still pass this point and are added to
                // includedIds, but they are never accumulated; only curves with neither a plot
                // marker nor any preset are dropped here.
                if (!isPlot && preset == null) continue;

                includedIds.Add(rhObj.Id);

                double ba = 0;
                // Land area is computed only for planar curves; a non-planar plot keeps an area of
                // 0 unless a positive "plot:site_area" user string overrides it.
                if (curve.TryGetPlane(out Plane curvePlane))
                {
                    var am = AreaMassProperties.Compute(curve);
                    if (am != null) ba = am.Area;
                }
                var a = new PlotAccum { Area = ba };

                string fpShape = null, fpTypo = null;
                // Preset parameters are read first and user strings afterwards, so where both
                // carry the same metric the user string wins. Several alias keys map to one field,
                // and for aliases the last one met in dictionary order takes effect.
                if (preset?.Params != null)
                {
                    foreach (var pkvp in preset.Params)
                    {
                        var pv = pkvp.Value;
                        if (pv == null) continue;
                        switch (pkvp.Key)
                        {
                            case "units":
                                if (pv is int pvi) a.Units = pvi;
                                else if (double.TryParse(pv.ToString(), out double pvd)) a.Units = (int)pvd;
                                break;
                            case "gfa": case "total_gfa":
                                if (double.TryParse(pv.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double pg)) a.Gfa = pg;
                                break;
                            case "far": case "far_target":
                                if (double.TryParse(pv.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double pf)) a.Far = pf;
                                break;
                            case "plot_coverage": case "gsi":
                                if (double.TryParse(pv.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double pc)) a.Coverage = pc;
                                break;
                            case "levels":
                                if (double.TryParse(pv.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double pl)) a.Levels = pl;
                                break;
                            case "urban_quality_score":
                                if (double.TryParse(pv.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double pq)) a.Quality = pq;
                                break;
                            case "shape":
                                fpShape = pv.ToString();
                                break;
                            case "typology_class": case "villa_sub_type":
                                fpTypo = pv.ToString();
                                break;
                        }
                    }
                }
                // User strings are read only when a "plot:" key exists; each value is parsed with
                // the invariant culture and an unparsable value leaves the earlier value in place.
                if (hasPlotUserStrings && userStrings != null)
                {
                    foreach (var col in userStrings.AllKeys)
                    {
                        if (col == null || !col.StartsWith("plot:")) continue;
                        var uv = userStrings[col];
                        if (string.IsNullOrEmpty(uv)) continue;
                        switch (col)
                        {
                            case "plot:gfa":
                                if (double.TryParse(uv, NumberStyles.Any, CultureInfo.InvariantCulture, out double ug)) a.Gfa = ug; break;
                            case "plot:far":
                                if (double.TryParse(uv, NumberStyles.Any, CultureInfo.InvariantCulture, out double uf)) a.Far = uf; break;
                            case "plot:coverage":
                                // When the "plot:coverage" key is met, a "plot:gsi" value takes
                                // priority over it if present; "plot:gsi" alone, with no
                                // "plot:coverage" key, is not read.
                                if (double.TryParse(userStrings["plot:gsi"] ?? uv, NumberStyles.Any, CultureInfo.InvariantCulture, out double ucv)) a.Coverage = ucv; break;
                            case "plot:avg_floors":
                                if (double.TryParse(uv, NumberStyles.Any, CultureInfo.InvariantCulture, out double ul)) a.Levels = ul; break;
                            case "plot:capacity_units":
                                // Units and site area from user strings are applied only when
                                // positive, so a stored 0 does not erase a value taken from the
                                // preset.
                                if (int.TryParse(uv, out int uu) && uu > 0) a.Units = uu; break;
                            case "plot:urban_quality_score":
                                if (double.TryParse(uv, NumberStyles.Any, CultureInfo.InvariantCulture, out double uq)) a.Quality = uq; break;
                            case "plot:site_area":
                                if (double.TryParse(uv, NumberStyles.Any, CultureInfo.InvariantCulture, out double usa) && usa > 0) a.Area = usa; break;
                            case "plot:typology_class":
                                if (!string.IsNullOrEmpty(uv) && uv != "Unclassified")
                                    fpTypo = uv;
                                break;
                        }
                    }
                    // Same promotion as in SOURCE 1: a typology with no shape becomes the shape.
                    // Within this block a missing shape then defaults to "Unknown".
                    if (fpShape == null && !string.IsNullOrEmpty(fpTypo))
                    {
                        fpShape = fpTypo;
                        fpTypo = null;
                    }
                    if (fpShape == null) fpShape = "Unknown";
                }
                // Plots with levels but no units get one unit per whole level, with a minimum of
                // one: levels 3.7 gives 3 units and levels 0.5 gives 1.
                if (a.Units <= 0 && a.Levels > 0) a.Units = (int)Math.Max(1, a.Levels);
                a.Shape = fpShape;
                a.SubType = fpTypo;

                if (isPlot)
                {
                    bakedCount++;
                    // Plots with positive GFA are recorded so SOURCE 3 will not add the floor area
                    // of buildings standing on them a second time.
                    if (a.Gfa > 0) plotsWithGfa.Add(rhObj.Id);
                    Accumulate(a);
                }
            }
            PanelLogger.LogInfo($"[ClusterCompute] SOURCE 2: {bakedCount} baked plots inside boundary", null);

            // ---- SOURCE 3: Orphan breps — standalone 3D building geometry ----
            var units = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            const double minBrepHeightMeters = 1.0; // meters
            // The same 1 m minimum height as in auto-generation, expressed in model units; for
            // example 1000 in a millimetre model.
            double minBrepHeight = minBrepHeightMeters * units;
            double orphanGfa = 0;
            int orphanCount = 0;

            // Orphan breps add only to totalGfa: they add no plots, land area, units or averages,
            // and they do not appear in the typology breakdown.
            foreach (var rhObj in doc.Objects)
            {
                if (rhObj == null || rhObj.IsDeleted) continue;
                var brep = rhObj.Geometry as Brep;
                if (brep == null || !brep.IsSolid) continue;

                var bb = brep.GetBoundingBox(true);
                if (bb.Max.Z - bb.Min.Z < minBrepHeight) continue;

                var minX = bb.Min.X; var maxX = bb.Max.X;
                var minY = bb.Min.Y; var maxY = bb.Max.Y;
                // The containment point is the XY centre of the bounding box at Z = 0, the same
                // point rule the auto-generation check uses.
                var brepPoint = new Point3d((minX + maxX) / 2.0, (minY + maxY) / 2.0, 0);

                if (!IsInside(brepPoint)) continue;

                bool alreadyCounted = false;
                // For each candidate building this rescans every document curve, looking for an
                // included plot curve that contains the building's centre point.
                foreach (var obj2 in doc.Objects.GetObjectList(ObjectType.Curve))
                {
                    var curve = obj2?.Geometry as Curve;
                    if (curve == null || !curve.IsClosed) continue;
                    if (!includedIds.Contains(obj2.Id)) continue;

                    var crv = curve.GetBoundingBox(true);
                    // A cheap bounding-box rejection runs before the exact Contains test, which
                    // uses the cluster plane and tolerance.
                    if (brepPoint.X < crv.Min.X || brepPoint.X > crv.Max.X ||
                        brepPoint.Y < crv.Min.Y || brepPoint.Y > crv.Max.Y) continue;

                    var cr = curve.Contains(brepPoint, plane, tolerance);
                    if (cr != PointContainment.Inside && cr != PointContainment.Coincident) continue;

                    var uStrings = obj2.Attributes.GetUserStrings();
                    // The "plot:gfa" key counts only by its presence, not by its value; conduit
                    // plots are checked last through their metric GFA.
                    bool hasGfa = plotsWithGfa.Contains(obj2.Id) || uStrings != null && uStrings.AllKeys.Any(k => k == "plot:gfa");
                    if (!hasGfa)
                    {
                        var plot = conduitPlots.FirstOrDefault(p => p.PlotId == obj2.Id);
                        hasGfa = plot?.ComputeMetrics != null && plot.ComputeMetrics.Gfa > 0;
                    }
                    // A building is skipped only when an included plot around it already carries
                    // GFA, either from its preset, as a "plot:gfa" key or as positive metric GFA. Otherwise its
                    // floor area would be counted twice.
                    if (hasGfa) { alreadyCounted = true; break; }
                }
                if (alreadyCounted) continue;

                // Blocks flagged as generated carry their own footprint area and floor count in
                // user strings. A missing or unparsable value parses to 0 and falls back to the
                // bounding-box footprint, or to floors derived from height at 3 m per floor. For
                // example, a height of 10 m gives round(3.33) = 3 floors, and a 200 m² footprint
                // gives 600 m² of GFA.
                if (rhObj.Attributes.GetUserString("mirono:generated_block") == "true")
                {
                    double.TryParse(rhObj.Attributes.GetUserString("mirono:footprint_area") ?? "",
                        NumberStyles.Any, CultureInfo.InvariantCulture, out double fpArea);
                    int.TryParse(rhObj.Attributes.GetUserString("mirono:total_floors") ?? "", out int totalFloors);
                    if (fpArea <= 0)
                        fpArea = (maxX - minX) * (maxY - minY);
                    if (totalFloors <= 0)
                        totalFloors = Math.Max(1, (int)Math.Round((bb.Max.Z - bb.Min.Z) / (3.0 * units)));
                    orphanGfa += fpArea * totalFloors;
                }
                else
                {
                    // Other solids use the bounding-box footprint times floors. The floor height
                    // comes from a user string, or defaults to 3 m in model units. A 7 m solid at
                    // 3 m per floor gives round(2.33) = 2 floors, and any result of 0 is raised to
                    // 1.
                    double brepHeight = bb.Max.Z - bb.Min.Z;
                    double brepFootprint = (maxX - minX) * (maxY - minY);
                    double.TryParse(rhObj.Attributes.GetUserString("mirono:floor_height") ?? "",
                        NumberStyles.Any, CultureInfo.InvariantCulture, out double fh);
                    if (fh <= 0) fh = 3.0 * units;
                    int floors = Math.Max(1, (int)Math.Round(brepHeight / fh));
                    orphanGfa += brepFootprint * floors;
                }
                orphanCount++;
            }
            // The orphan GFA is added after all per-plot accumulation, so it raises the cluster
            // GFA total without affecting any average.
            if (orphanGfa > 0)
            {
                totalGfa += orphanGfa;
            }
            PanelLogger.LogInfo($"[ClusterCompute] SOURCE 3: {orphanCount} orphan breps, GFA={orphanGfa:N0}", null);

            // ---- SOURCE 4: Grouped BuildingBlocks without ComputeMetrics ----
            var allBlocks = SmartBlocksConduit.Instance.GetBlocksSnapshot();
            // Included conduit plots without computed metrics contributed no GFA in SOURCE 1, so
            // their block footprints are summed here instead.
            var orphanPlotIds = new HashSet<Guid>();
            foreach (var plot in conduitPlots)
            {
                if (!includedIds.Contains(plot.PlotId)) continue;
                if (plot.ComputeMetrics == null)
                    orphanPlotIds.Add(plot.PlotId);
            }
            if (orphanPlotIds.Count > 0 && allBlocks.Count > 0)
            {
                var orphanFootprints = new Dictionary<Guid, double>();
                var orphanFloors = new Dictionary<Guid, HashSet<int>>();
                // Blocks are grouped by source plot; floor numbers are collected per plot, while
                // only the summed footprint areas are added to totalGfa.
                foreach (var block in allBlocks)
                {
                    if (orphanPlotIds.Contains(block.SourcePlotId))
                    {
                        if (!orphanFootprints.ContainsKey(block.SourcePlotId))
                        {
                            orphanFootprints[block.SourcePlotId] = 0;
                            orphanFloors[block.SourcePlotId] = new HashSet<int>();
                        }
                        orphanFootprints[block.SourcePlotId] += block.FootprintArea;
                        orphanFloors[block.SourcePlotId].Add(block.FloorNumber);
                    }
                }
                foreach (var fpEntry in orphanFootprints)
                    totalGfa += fpEntry.Value;
            }
            // Every block from the snapshot is disposed once aggregation is done, including blocks
            // that matched no plot.
            foreach (var block in allBlocks)
                block.Dispose();

            // Each average falls back to 0 when no plot had a positive value for that metric,
            // which avoids dividing by zero.
            double avgFar = countWithFar > 0 ? sumFar / countWithFar : 0;
            double avgCoverage = countWithCoverage > 0 ? sumCoverage / countWithCoverage : 0;
            double avgFloors = countWithFloors > 0 ? sumFloors / countWithFloors : 0;
            double urbanQualityScore = countWithQuality > 0 ? sumQuality / countWithQuality : 0;

            // The breakdown is serialised as a JSON array with one object per typology key. For
            // example, two "Block:" plots with 500 and 300 m² of GFA give shape "Block", subType
            // "", count 2 and totalGfa 800.
            var breakdownJson = JsonSerializer.Serialize(
                typologyCounts.Select(kvp =>
                {
                    // Splitting at most once keeps any later colons inside the subtype.
                    var parts = kvp.Key.Split(':', 2);
                    return new Dictionary<string, object>
                    {
                        ["shape"] = parts[0],
                        ["subType"] = parts.Length > 1 ? parts[1] : "",
                        ["count"] = kvp.Value.Count,
                        ["totalGfa"] = kvp.Value.Gfa,
                        ["totalArea"] = kvp.Value.Area
                    };
                }).ToList()
            );

            PanelLogger.LogInfo($"[ClusterCompute] RESULT: {totalPlots} plots, {totalUnits} units, " +
                $"land={totalLandArea:N0}m², GFA={totalGfa:N0}m², FAR={avgFar:F2}, " +
                $"coverage={avgCoverage:P0}, floors={avgFloors:F1}", null);

            return (totalLandArea, totalPlots, totalUnits, totalGfa,
                    avgFar, avgCoverage, avgFloors, urbanQualityScore, breakdownJson);
        }

        /// <summary>
        /// Performs no geometry work and reads only the parameters stored by
        /// HandleComputeClusterAsync, so a cluster that was never computed reports zeros and an
        /// empty breakdown. The awaited Task.CompletedTask finishes at once, so the body runs
        /// synchronously.
        /// </summary>
        public async Task<GetClusterDataResponse> HandleGetClusterDataAsync(GetClusterDataRequest request)
        {
            await Task.CompletedTask.ConfigureAwait(false);

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return new GetClusterDataResponse
                {
                    Success = false,
                    Error = "No active document"
                };
            }

            var keyService = SemanticKeyManagementService.Instance;
            var clusters = new List<ClusterAggregateDto>();

            // Cluster curves are collected first by their preset id, and their preset data is read
            // again in the second loop.
            var clustersToProcess = new List<RhinoObject>();
            var objects = doc.Objects.GetObjectList(ObjectType.Curve);
            foreach (var obj in objects)
            {
                if (obj == null) continue;
                var clusterId = obj.Id;
                if (clusterId == Guid.Empty) continue;

                var preset = keyService.GetPresetData(clusterId, Category, SubCategory);
                if (preset == null || preset.PresetId != ClusterPresetId) continue;

                clustersToProcess.Add(obj);
            }

            foreach (var clusterObj in clustersToProcess)
            {
                var clusterId = clusterObj.Id;
                var clusterPreset = keyService.GetPresetData(clusterId, Category, SubCategory);
                var p = clusterPreset?.Params ?? new Dictionary<string, object>();

                // These helpers return 0 or null for missing, null or unparsable values, so a
                // corrupt parameter shows as zero rather than as an error. GetInt rejects decimal
                // text such as "12.5", which also yields 0.
                double GetDouble(string key) {
                    if (!p.TryGetValue(key, out var v) || v == null) return 0;
                    return double.TryParse(v.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;
                }
                int GetInt(string key) {
                    if (!p.TryGetValue(key, out var v) || v == null) return 0;
                    return int.TryParse(v.ToString(), out var i) ? i : 0;
                }
                string GetStr(string key) {
                    if (!p.TryGetValue(key, out var v)) return null;
                     return v?.ToString();
                }

                // The typology breakdown is passed through as the stored JSON string and defaults
                // to "[]" when absent.
                clusters.Add(new ClusterAggregateDto
                {
                    ObjectId = clusterId.ToString(),
                    Name = GetStr("name"),
                    TotalLandArea = GetDouble("total_land_area"),
                    TotalPlots = GetInt("total_plots"),
                    TotalUnits = GetInt("total_units"),
                    TotalGfa = GetDouble("total_gfa"),
                    AvgFar = GetDouble("avg_far"),
                    AvgCoverage = GetDouble("avg_coverage"),
                    AvgFloors = GetDouble("avg_floors"),
                    UrbanQualityScore = GetDouble("urban_quality_score"),
                    TypologyBreakdown = p.TryGetValue("typology_breakdown", out var td) && td != null
                        ? td.ToString() ?? "[]"
                        : "[]"
                });
            }

            return new GetClusterDataResponse
            {
                Success = true,
                Clusters = clusters
            };
        }

        /// <summary>
        /// Each curve carrying the "roads" preset becomes one DTO, and the summary totals are
        /// accumulated in the same pass. Curves without that preset or without curve geometry are
        /// ignored.
        /// </summary>
        public async Task<GetRoadMetricsResponse> HandleGetRoadMetricsAsync(GetRoadMetricsRequest request)
        {
            await Task.CompletedTask.ConfigureAwait(false);

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return new GetRoadMetricsResponse { Success = false, Error = "No active document" };

            var keyService = SemanticKeyManagementService.Instance;
            var roads = new List<RoadMetricsDto>();
            double totalLength = 0, totalArea = 0, totalWidth = 0;
            var byClass = new Dictionary<string, int>();

            var objects = doc.Objects.GetObjectList(ObjectType.Curve);
            foreach (var obj in objects)
            {
                if (obj == null || obj.Id == Guid.Empty) continue;

                var preset = keyService.GetPresetData(obj.Id, Category, SubCategory);
                if (preset == null || preset.PresetId != "roads") continue;

                var curve = obj.Geometry as Curve;
                if (curve == null) continue;

                var p = preset.Params ?? new Dictionary<string, object>();

                double GetDbl(string key)
                {
                    if (!p.TryGetValue(key, out var v) || v == null) return 0;
                    return double.TryParse(v.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;
                }
                string GetStr(string key)
                {
                    if (!p.TryGetValue(key, out var v) || v == null) return null;
                    return v.ToString();
                }

                double length = curve.GetLength();
                double width = GetDbl("road_width");
                // A missing or non-positive width defaults to 7.0, so a 100-unit-long road without
                // a width reports an area of 700.
                if (width <= 0) width = 7.0;

                string roadClass = "local";
                string crossSection = GetStr("road_cross_section");
                // If the cross-section text holds a roadClass entry, the regex takes it, and if
                // that match fails the class stays "local". Otherwise the class comes from width:
                // 20 gives "arterial", 10 gives "collector" and 7 gives "local".
                if (!string.IsNullOrEmpty(crossSection) && crossSection.Contains("\"roadClass\""))
                {
                    var m = Regex.Match(crossSection, "\"roadClass\"\\s*:\\s*\"([^\"]+)\"");
                    if (m.Success) roadClass = m.Groups[1].Value;
                }
                else
                    roadClass = width > 15 ? "arterial" : width > 8 ? "collector" : "local";

                int laneCount = 2;
                // Lanes are counted only when the compact text "type":"drive-lane" appears; the
                // count regex then also accepts whitespace around the colon. Otherwise the count
                // stays at 2.
                if (!string.IsNullOrEmpty(crossSection) && crossSection.Contains("\"type\":\"drive-lane\""))
                    laneCount = Regex.Matches(crossSection, "\"type\"\\s*:\\s*\"drive-lane\"").Count;

                bool hasSidewalk = false;
                // An explicit sidewalk parameter decides the answer even when it is false; only
                // when it is absent does a sidewalk entry in the cross-section set it.
                if (p.TryGetValue("sidewalk", out var swVal))
                    hasSidewalk = swVal?.ToString()?.ToLower() == "true" || swVal?.ToString() == "1";
                else if (!string.IsNullOrEmpty(crossSection) && crossSection.Contains("\"type\":\"sidewalk\""))
                    hasSidewalk = true;

                double area = length * width;

                var dto = new RoadMetricsDto
                {
                    ObjectId = obj.Id.ToString(),
                    Name = GetStr("name") ?? $"Road {roads.Count + 1}",
                    Length = Math.Round(length, 2),
                    Width = Math.Round(width, 2),
                    Area = Math.Round(area, 2),
                    RoadClass = roadClass,
                    CurbReturnRadius = GetDbl("curb_return_radius"),
                    HasSidewalk = hasSidewalk,
                    LaneCount = laneCount,
                    TrafficFlow = GetDbl("traffic_flow"),
                    TrafficSpeed = GetDbl("traffic_speed"),
                    HeavyVehiclePct = GetDbl("heavy_vehicle_pct"),
                    SoundPowerLw = GetDbl("sound_power_lw")
                };

                roads.Add(dto);
                totalLength += length;
                totalArea += area;
                totalWidth += width;

                // GetValueOrDefault yields 0 for a class not seen yet, so the first road of a
                // class stores 1.
                byClass[roadClass] = byClass.GetValueOrDefault(roadClass) + 1;
            }

            // Totals are rounded to two decimals only here, after summing the unrounded values;
            // AvgWidth is 0 when there are no roads.
            var summary = new RoadMetricsSummary
            {
                TotalRoads = roads.Count,
                TotalLength = Math.Round(totalLength, 2),
                TotalArea = Math.Round(totalArea, 2),
                AvgWidth = roads.Count > 0 ? Math.Round(totalWidth / roads.Count, 2) : 0,
                ByClass = byClass
            };

            return new GetRoadMetricsResponse
            {
                Success = true,
                Roads = roads,
                Summary = summary
            };
        }

        // ---- Containment helper ----
        private static bool IsInsideBoundary(Point3d pt, Curve boundary, Plane plane, double tolerance)
        {
            // Coincident counts as inside, so a point on the boundary within tolerance is treated
            // as contained.
            var r = boundary.Contains(pt, plane, tolerance);
            return r == PointContainment.Inside || r == PointContainment.Coincident;
        }

        // ---- Helper structs ----
        private struct PlotAccum
        {
            /// <summary>
            /// A value type, so Accumulate receives a copy and the totals change only through the
            /// captured locals. All metrics start at zero, and zero means absent for the averages.
            /// </summary>
            public double Area, Gfa, Far, Coverage, Levels, Quality;
            public int Units;
            public string Shape, SubType;
        }
    }
}
