/*
 * Turns one superplot's boundary and roads into plots and urban metrics. GatherExclusionZones
 * reads green, water and public-space curves from the Rhino document into the context, and
 * ComputeSuperplotResult later adds them as cutters. ComputeSuperplotResult buffers the roads,
 * cuts the buffers, junction patches and exclusion zones out of the boundary, and gives back the
 * inner areas of closed roads. It then removes manual and earlier baked plots, may subdivide what
 * is left, and computes per-plot and whole-superplot metrics. GetBakedPlotsInSuperplotSafe and
 * SubtractBakedPlots find and remove baked plots. Road buffers are cached in the shared
 * _roadBufferCache under a lock.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.DocObjects;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Systems.Core;
using Normero.Features.Systems.Visualization;
using Normero.Features.Semantic.Contracts;
using Normero.Features.Semantic.Core;
using Normero.Features.Semantic.Services;
using Normero.Features.Urban.Contracts;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;


namespace Normero.Features.Systems.Implementations
{
    /// <summary>
    /// System for subdividing land into buildable plots.
    /// </summary>
    public partial class SmartPlotsSystem : ISystem
    {
        /// <summary>
        /// Appends to ctx.ExclusionZones and ctx.ExclusionZoneTypes together, so the same index in
        /// both lists describes one zone. Neither list is cleared here, so entries build up over
        /// repeated calls.
        /// </summary>
        private void GatherExclusionZones(RhinoDoc doc, SuperplotContext ctx,
            Curve boundary, Plane boundaryPlane, double tolerance)
        {
            // Check parameters for which zones to exclude
            bool excludeGreen = _parameters.TryGetValue("exclude_green", out var grV) && grV == "true";
            bool excludeBlue = _parameters.TryGetValue("exclude_blue", out var blV) && blV == "true";
            bool excludePublic = _parameters.TryGetValue("exclude_public", out var pbV) && pbV == "true";

            // With no flag set, the method returns before any bounding box or document lookup.
            if (!excludeGreen && !excludeBlue && !excludePublic) return;

            // Pre-filter candidates using the boundary's bounding box inflated by 1 unit
            var boundaryBBox = boundary.GetBoundingBox(true);
            // The box grows by a fixed 1.0 document unit on each side, not by the tolerance. Zones
            // that stop just short of the boundary still pass the box test and reach the exact
            // checks.
            boundaryBBox.Inflate(1.0);

            // Query exclusion zones by preset using global IDs → local doc resolution
            var exclusionConfigs = new List<(string microId, string exclusionType, bool enabled)>
            {
                ("green_area", "green", excludeGreen),
                ("blue", "water", excludeBlue),
                ("public_space", "public", excludePublic)
            };

            // Each enabled type runs its own preset query. A curve tagged with two of these
            // presets is added once for each matching type.
            foreach (var (microId, exclusionType, enabled) in exclusionConfigs)
            {
                if (!enabled) continue;

                // Get global IDs with preset, then resolve to local Rhino objects
                var globalIds = SemanticContext.Instance.FindObjectsByPreset("urban", microId, "2d");
                foreach (var globalId in globalIds)
                {
                    // IDs that do not resolve in this document, non-curve geometry and open curves
                    // are all skipped.
                    var ro = doc.Objects.FindId(globalId);
                    if (ro?.Geometry is not Curve exCrv || !exCrv.IsClosed) continue;

                    // Fast spatial pre-filter before expensive intersection check
                    var exBBox = exCrv.GetBoundingBox(true);
                    // Box overlap is tested on X and Y only, and Z is ignored. Example: an
                    // inflated boundary box with X from -1 to 101 rejects a zone whose X runs from
                    // 102 to 120.
                    if (boundaryBBox.Min.X > exBBox.Max.X || boundaryBBox.Max.X < exBBox.Min.X ||
                        boundaryBBox.Min.Y > exBBox.Max.Y || boundaryBBox.Max.Y < exBBox.Min.Y)
                        continue;

                    // Check if intersects boundary
                    var intersections = Intersection.CurveCurve(boundary, exCrv, tolerance, tolerance);
                    // Any curve-curve event counts, so a zone that only touches the boundary also
                    // qualifies.
                    bool intersects = intersections != null && intersections.Count > 0;

                    // Check if contained inside boundary
                    var amp = Rhino.Geometry.AreaMassProperties.Compute(exCrv);
                    bool contained = false;
                    if (amp != null)
                    {
                        var containment = boundary.Contains(amp.Centroid, boundaryPlane, tolerance);
                        contained = containment == PointContainment.Inside;
                    }

                    if (intersects || contained)
                    {
                        // The copy means the context does not hold the document object's own
                        // curve.
                        ctx.ExclusionZones.Add(exCrv.DuplicateCurve());
                        ctx.ExclusionZoneTypes.Add(exclusionType);
                        PanelLogger.LogDebug($"SmartPlotsSystem: Found {exclusionType} zone {globalId} for superplot {ctx.SuperplotId}");
                    }
                }

            }

            if (ctx.ExclusionZones.Count > 0)
                PanelLogger.LogInfo($"SmartPlotsSystem: Superplot {ctx.SuperplotId} has {ctx.ExclusionZones.Count} exclusion zones");
        }

        /// <summary>
        /// Works only from ctx and the tolerance and never touches the document. Steps run in this
        /// order: buffers, topology metrics, lane curves, junctions, plot extraction, closed-road
        /// inner blocks, manual and baked subtraction, optional subdivision, per-plot items, then
        /// summary metrics. Subdivision appends access roads to ctx.RoadCurves and ctx.RoadOffsets,
        /// so the context changes as a side effect.
        /// </summary>
        private SuperplotResult ComputeSuperplotResult(SuperplotContext ctx, double tolerance)
        {
            var sw = Stopwatch.StartNew();

            var result = new SuperplotResult
            {
                SuperplotId = ctx.SuperplotId,
                BoundaryHash = ctx.BoundaryHash,
                RoadIds = ctx.RoadIds,
                RoadCurves = ctx.RoadCurves
            };

            // This single plane is used for every buffer, projection and containment test below.
            var boundaryPlane = CurveBooleanOperations.GetPlane(ctx.Boundary);

            // roadBuffers both cut plots and supply front edges. sharedEdgeBuffers collects the
            // inner rings of closed roads, which are added back as plots after extraction.
            var roadBuffers       = new List<Curve>();
            var sharedEdgeBuffers = new List<Curve>(); // calles cerradas — solo para FrontEdge
            var swBuffers = Stopwatch.StartNew();

            // RoadIds, RoadOffsets and RoadCurves are indexed in parallel. Each must have at least
            // RoadCurves.Count entries.
            for (int idx = 0; idx < ctx.RoadCurves.Count; idx++)
            {
                var roadId = ctx.RoadIds[idx];
                var halfWidth = ctx.RoadOffsets[idx];
                var roadCrv = ctx.RoadCurves[idx];

                // A degenerate road is skipped before anything else, so it gets no buffer and no
                // Relationships entry.
                if (roadCrv.GetLength() < 0.001) continue;
                if (!roadCrv.IsValid) continue; // safety guard

                // RoadOffsets holds half widths, so by default each side is offset by that value.
                double leftOffset  = halfWidth;
                double rightOffset = halfWidth;

                // Usar CrossSection para buffers asimétricos si está disponible
                if (ctx.RoadCrossSections.TryGetValue(roadId, out var csData) && csData.Segments.Count > 0)
                {
                    // The sum of segment widths is preferred, and TotalWidth is used only when
                    // that sum is not positive. Example: segments of 3.5, 3.5 and 2.0 give 9.0, so
                    // each side is offset by 4.5.
                    var effectiveWidth = csData.Segments.Sum(s => s.Width);
                    var csWidth        = effectiveWidth > 0 ? effectiveWidth : (csData.TotalWidth > 0 ? csData.TotalWidth : effectiveWidth);
                    // CrossSection widths are drive-lane pair widths:
                    // half stays on each side of the centerline.
                    var halfW = csWidth / 2.0;
                    // Left and right offsets end up equal in both paths, so the side-specific
                    // buffer below always gets the same value twice.
                    leftOffset  = halfW;
                    rightOffset = halfW;
                }

                if (roadCrv.IsClosed)
                {
                    // The closed-road buffer routine takes one width, so the larger side is used.
                    var bufferWidth = Math.Max(leftOffset, rightOffset);
                    var (outerBuffer, innerBuffer) = CurveBooleanOperations.BufferClosedCenterlinePair(
                        roadCrv,
                        bufferWidth,
                        boundaryPlane,
                        tolerance,
                        CurveOffsetCornerStyle.Round);

                    if (outerBuffer is not null)
                        roadBuffers.Add(outerBuffer);
                    if (innerBuffer is not null)
                        sharedEdgeBuffers.Add(innerBuffer); // solo FrontEdge, NO corta plots

                    // The relationship stores the original RoadOffsets half width, even when a
                    // cross-section set the buffer width.
                    var sharedLen = CalculateSharedBoundaryLength(ctx.Boundary, roadCrv, tolerance);
                    result.Relationships[roadId] = (sharedLen, halfWidth);
                }
                else
                {
                    // Access street regimen — offsets per side, cache-aware
                    int leftKey  = (int)Math.Round(leftOffset  * 1000);
                    int rightKey = (int)Math.Round(rightOffset * 1000);
                    var cacheKey = (roadId, (long)leftKey * 100_000L + rightKey);

                    // Look up cache under lock; return a duplicate so caller owns it
                    Curve? roadBuffer = null;
                    // The cache is shared across calls and threads, so every access takes the
                    // lock. Callers get a duplicate and never the cached instance.
                    lock (_roadBufferCache)
                    {
                        if (_roadBufferCache.TryGetValue(cacheKey, out var cachedCurve))
                            roadBuffer = cachedCurve.DuplicateCurve();
                    }

                    if (roadBuffer is null)
                    {
                        var computed = CurveBooleanOperations.BufferOpenCenterlineAsymmetric(
                            roadCrv, leftOffset, rightOffset, boundaryPlane, tolerance, CurveOffsetCornerStyle.Round);

                        if (computed is not null)
                        {
                            // Store independent copy; return the live curve to caller
                            lock (_roadBufferCache)
                            {
                                // Another thread may have stored the same key since the lookup,
                                // and the first stored curve is kept. The caller keeps its freshly
                                // computed curve either way.
                                if (!_roadBufferCache.ContainsKey(cacheKey))
                                    _roadBufferCache[cacheKey] = computed.DuplicateCurve();
                            }
                            roadBuffer = computed;
                        }
                    }

                    // When buffering returns null, the road cuts nothing, but its relationship is
                    // still recorded below.
                    if (roadBuffer is not null)
                        roadBuffers.Add(roadBuffer);

                    var sharedLen = CalculateSharedBoundaryLength(ctx.Boundary, roadCrv, tolerance);
                    result.Relationships[roadId] = (sharedLen, halfWidth);
                }
            }

            swBuffers.Stop();

            // === Topology graph: intersection metrics (cheap — runs before division loop) ===
            if (ctx.RoadCurves.Count > 0)
            {
                // The graph is built from all roads in ctx, including closed ones and ones shorter
                // than 0.001 that were skipped for buffering.
                var roadItems = new List<(Guid id, Curve curve)>(ctx.RoadCurves.Count);
                for (int k = 0; k < ctx.RoadCurves.Count; k++)
                    roadItems.Add((ctx.RoadIds[k], ctx.RoadCurves[k]));

                // Endpoints are joined at ten times the model tolerance when forming nodes.
                var topoGraph   = RoadTopologyGraph.Build(roadItems, tolerance * 10);
                result.TopologyMetrics = topoGraph.Metrics;

                PanelLogger.LogInfo(
                    $"SmartPlotsSystem topology | roads={topoGraph.Metrics.TotalRoads} nodes={topoGraph.Metrics.TotalNodes} " +
                    $"deadEnds={topoGraph.Metrics.DeadEnds} T={topoGraph.Metrics.TJunctions} X={topoGraph.Metrics.XJunctions} " +
                    $"deadEndRatio={topoGraph.Metrics.DeadEndRatio:P0} intersectionRatio={topoGraph.Metrics.IntersectionRatio:P0}");

                // Total road length for metrics (worker-safe: pure curve math)
                result.TotalRoadLengthM = ctx.RoadCurves.Sum(c => c != null && c.IsValid ? c.GetLength() : 0.0);

                // Urban density metrics (in Superplot unit scale)
                var boundaryArea = Rhino.Geometry.AreaMassProperties.Compute(ctx.Boundary)?.Area ?? 0.0;
                if (boundaryArea > 0)
                {
                    var areaKm2        = boundaryArea / 1_000_000.0;
                    var areaHectares   = boundaryArea / 10_000.0;
                    result.NetworkDensity      = result.TotalRoadLengthM / 1000.0 / areaKm2;  // m/km²
                    result.IntersectionCount   = topoGraph.Metrics.TJunctions + topoGraph.Metrics.XJunctions + topoGraph.Metrics.ComplexNodes;
                    result.IntersectionDensity = areaHectares > 0 ? result.IntersectionCount / areaHectares : 0.0; // /ha
                }
            }

            // SuperMesh: compute lane curves with arc tangents (data for Conduit — NO Rhino objects here)
            for (int ri = 0; ri < ctx.RoadCurves.Count; ri++)
            {
                // Every road gets lane curves, including those skipped for buffering, as long as a
                // cross-section exists or can be built.
                var rId = ctx.RoadIds[ri];

                // Resolve cross-section or synthesize from RoadOffsets
                RoadCrossSectionData? csLane = null;
                ctx.RoadCrossSections.TryGetValue(rId, out csLane);
                // Without a cross-section, one drive lane is built covering the full width.
                // Example: a half width of 3 gives one lane 6 wide.
                if (csLane is null && ri < ctx.RoadOffsets.Count)
                {
                    var halfW = ctx.RoadOffsets[ri];
                    csLane = new RoadCrossSectionData
                    {
                        TotalWidth = halfW * 2,
                        Segments   = { new LaneSegmentData { TypeId = "drive-lane", Width = halfW * 2 } }
                    };
                }

                if (csLane is not null)
                {
                    var lanesDtos = ComputeRoadLaneCurves(ctx.RoadCurves[ri], csLane, rId, boundaryPlane, tolerance);
                    result.RoadLanes.AddRange(lanesDtos);
                }
            }

            // Intercambios de 3+ calles
            result.JunctionPatches = BuildJunctionPatches(ctx, result.RoadLanes, boundaryPlane, tolerance);

            // Radios de esquina aplicados a los bordes de calzada de cada lado.
            ApplyCurbReturnFillets(ctx, result.RoadLanes, boundaryPlane, tolerance);

            // Incluir patches de intersección en las cutters
            var junctionCurves = BuildJunctionPatchCurves(ctx, boundaryPlane, tolerance);

            // Construir lista de cutters: buffers de vías + parches de intersección + zonas de exclusión
            var cutters = new List<Curve>(roadBuffers);
            cutters.AddRange(junctionCurves);

            // Add exclusion zones to cutters if any (projected to boundary plane)
            if (ctx.ExclusionZones.Count > 0)
            {
                PanelLogger.LogDebug($"ComputeSuperplotResult: Adding {ctx.ExclusionZones.Count} exclusion zones to cutters");
                foreach (var ex in ctx.ExclusionZones)
                {
                    // Each zone is copied before projection, so the curves in ctx.ExclusionZones
                    // stay unprojected.
                    var exProj = ex.DuplicateCurve();
                    exProj.Transform(Rhino.Geometry.Transform.PlanarProjection(boundaryPlane));
                    cutters.Add(exProj);
                }
            }

            // Extract plots from the boundary minus the cutters
            var swExtract = Stopwatch.StartNew();
            // ctx.MinPlotArea is passed as the area threshold for the extracted regions.
            var plotCurves = CurveBooleanOperations.ExtractPlotsFromBuffers(ctx.Boundary, cutters, tolerance, ctx.MinPlotArea);
            swExtract.Stop();

            // Closed access roads are road space, not buildable plots. Re-add their
            // interior block area after the boundary subtraction of closed buffers.
            if (sharedEdgeBuffers.Count > 0)
            {
                // Used as the intersection tolerance, at least 0.001. Example: a tolerance of 0.01
                // gives 0.02.
                double shrinkAmount = Math.Max(tolerance * 2, 0.001);
                foreach (var innerBlock in sharedEdgeBuffers)
                {
                    if (innerBlock == null || !innerBlock.IsValid || !innerBlock.IsClosed) continue;

                    var innerBlockProj = innerBlock.DuplicateCurve();
                    innerBlockProj.Transform(Rhino.Geometry.Transform.PlanarProjection(boundaryPlane));

                    try
                    {
                        // Intersecting with the boundary clips the inner block to the superplot.
                        // If the result is empty or the call throws, the whole projected block is
                        // added unclipped instead.
                        var regions = Curve.CreateBooleanIntersection(ctx.Boundary, innerBlockProj, shrinkAmount);
                        if (regions != null && regions.Length > 0)
                        {
                            foreach (var region in regions)
                            {
                                if (region != null && region.IsValid && region.IsClosed)
                                    plotCurves.Add(region);
                            }
                        }
                        else
                        {
                            plotCurves.Add(innerBlockProj);
                        }
                    }
                    catch
                    {
                        plotCurves.Add(innerBlockProj);
                    }
                }

                PanelLogger.LogInfo(
                    $"ComputeSuperplotResult {ctx.SuperplotId}: Added {sharedEdgeBuffers.Count} closed-road inner regions → {plotCurves.Count} total raw plots");
            }

            PanelLogger.LogInfo($"ComputeSuperplotResult {ctx.SuperplotId}: Extracted {plotCurves.Count} raw plots, {ctx.ManualPlotCurves.Count} manual plots to subtract");

            // Restar parcelas manuales del host antes de subdivisión
            var rawPlots = ctx.ManualPlotCurves.Any()
                ? SubtractManualPlotsFromGenerated(plotCurves, ctx.ManualPlotCurves, boundaryPlane, tolerance)
                : plotCurves;

            if (ctx.ManualPlotCurves.Any())
                PanelLogger.LogInfo($"ComputeSuperplotResult {ctx.SuperplotId}: After manual subtraction: {rawPlots.Count} plots (was {plotCurves.Count})");

            // Restar parcelas bakeadas previas dentro del mismo superplot
            // Sin esto, cada preview re-subdivide parcelas ya generadas + exportadas
            var excluded        = SubtractBakedPlots(rawPlots, ctx.BakedPlotCurves, boundaryPlane, tolerance);

            // Automatic subdivision
            if (ctx.TargetDivisions >= 1 || ctx.MaxPlotArea > 0.0)
            {
                var allLots      = new List<Curve>();
                var allDivLines  = new List<LineCurve>();

                foreach (var plotCurve in excluded)
                {
                    // Only AutoStreetWidth is multiplied by UnitScale here. The other widths and
                    // areas are passed as stored in ctx.
                    var subdResult = SubdivisionAlgorithms.Subdivide(new SubdivisionAlgorithms.SubdivisionRequest
                    {
                        PlotBoundary     = plotCurve,
                        RoadCurves       = ctx.RoadCurves,
                        RoadHalfWidths   = ctx.RoadOffsets,
                        TargetDivisions  = ctx.TargetDivisions,
                        MaxPlotArea      = ctx.MaxPlotArea,
                        MinLotWidth      = ctx.MinLotWidth,
                        MaxAspectRatio   = ctx.MaxAspectRatio,
                        Strictness       = ctx.Strictness,
                        AngleTolerance   = ctx.AngleTolerance,
                        Tolerance        = tolerance,
                        UnitScale        = ctx.UnitScale,
                        PreferredStrategy = ctx.SubdivisionStrategy,
                        AutoStreets      = ctx.AutoStreets,
                        AutoStreetWidth  = ctx.AutoStreetWidth * ctx.UnitScale,
                    });
                    allLots.AddRange(subdResult.Lots);
                    allDivLines.AddRange(subdResult.DivisionLines);

                    // Create virtual access roads for internal streets
                    if (subdResult.AccessRoads.Count > 0)
                    {
                        foreach (var accessRoad in subdResult.AccessRoads)
                        {
                            // Access roads are appended during the loop, so later plots in the
                            // same loop see them in RoadCurves. They also take part in the
                            // nearest-road search below with a half width of 0.
                            ctx.RoadCurves.Add(accessRoad);
                            ctx.RoadOffsets.Add(0); // No buffer — zero-width lines
                        }
                        PanelLogger.LogInfo($"ComputeSuperplotResult {ctx.SuperplotId}: Added {subdResult.AccessRoads.Count} internal access roads");
                    }
                }

                result.SubdivisionLines = allDivLines;
                PanelLogger.LogInfo($"ComputeSuperplotResult {ctx.SuperplotId}: Subdivision {excluded.Count} → {allLots.Count} lots ({allDivLines.Count} division lines)");
                // From here on, the subdivided lots replace the plots they came from.
                excluded = allLots;
            }

            // Create result items with metrics
            foreach (var plot in excluded)
            {
                // Front edges come only from roadBuffers built earlier, so access roads added by
                // subdivision never form a front edge.
                var frontEdge = ComputeFrontEdgeFromRoadBuffers(plot, roadBuffers, tolerance);

                // Guid.Empty marks a generated plot. Manual plots keep their own object ids.
                var item = new PlotResultItem { Geometry = plot, ObjectId = Guid.Empty, FrontEdge = frontEdge };
                item.Metrics = UrbanContext.Instance.CalculateMetrics(
                    plot,
                    result.RoadCurves,
                    new List<Guid>(),
                    tolerance,
                    ctx.UnitScale,
                    ctx.RoadOffsets);
                // Every plot gets the half width of the road closest to it. Access roads added
                // above count with a zero width.
                item.NearestRoadHalfWidth = 0;
                // Picks the road with the smallest closest-point distance. On a tie, the first
                // road wins. If no road yields closest points, the value stays 0. Example:
                // distances of 5, 2 and 8 with half widths 3, 4 and 6 give 4.
                double nearestRoadDist = double.MaxValue;
                for (int rk = 0; rk < ctx.RoadCurves.Count && rk < ctx.RoadOffsets.Count; rk++)
                {
                    if (ctx.RoadCurves[rk] == null || !plot.ClosestPoints(ctx.RoadCurves[rk], out var onPlot, out var onRoad)) continue;
                    var roadDist = onPlot.DistanceTo(onRoad);
                    if (roadDist < nearestRoadDist) { nearestRoadDist = roadDist; item.NearestRoadHalfWidth = ctx.RoadOffsets[rk]; }
                }

                result.Plots.Add(item);
            }

            // Add manual plots to results
            int manualCount = Math.Min(ctx.ManualPlotCurves.Count, ctx.ManualPlotIds.Count);
            if (manualCount > 0)
                PanelLogger.LogInfo($"ComputeSuperplotResult: Adding {manualCount} manual plots to results");

            for (int mi = 0; mi < manualCount; mi++)
            {
                var manualCurve = ctx.ManualPlotCurves[mi];
                var manualId    = ctx.ManualPlotIds[mi];
                var manualFront = ComputeFrontEdgeFromRoadBuffers(manualCurve, roadBuffers, tolerance);

                // Manual plots are added whole after the generated ones and are never subdivided
                // or clipped.
                var manualItem = new PlotResultItem { Geometry = manualCurve, ObjectId = manualId, FrontEdge = manualFront };
                manualItem.Metrics = UrbanContext.Instance.CalculateMetrics(
                    manualCurve,
                    result.RoadCurves,
                    new List<Guid>(),
                    tolerance,
                    ctx.UnitScale,
                    ctx.RoadOffsets);
                result.Plots.Add(manualItem);

                var manualArea = AreaMassProperties.Compute(manualCurve)?.Area ?? 0.0;
                PanelLogger.LogDebug($"ComputeSuperplotResult: Added manual plot {manualId} with area {manualArea:F1}m²");
            }

            // === Plot metrics ===
            if (result.Plots.Count > 0)
            {
                // A plot whose area cannot be computed counts as 0 here and in the statistics
                // below.
                var plotAreas = result.Plots.Select(p => AreaMassProperties.Compute(p.Geometry)?.Area ?? 0.0).ToArray();
                var totalPlotAreaM2 = plotAreas.Sum();
                var totalFrontageM = result.Plots.Sum(p => p.Metrics?.Frontage ?? 0.0);
                // Despite its name, this is the sum of all plot perimeters and serves as the
                // denominator of the two ratios below.
                var streetLengthM = result.Plots.Sum(p => p.Geometry is { IsValid: true } ? p.Geometry.GetLength() : 0.0);
                var frontEdgeLengthM = result.Plots.Sum(p => p.FrontEdge is { IsValid: true } ? p.FrontEdge.GetLength() : 0.0);
                var plotCount = result.Plots.Count;
                var totalAreaHa = totalPlotAreaM2 / 10_000.0;

                // GrainIndex: plots per hectare
                result.GrainIndex = totalAreaHa > 0 ? plotCount / totalAreaHa : 0;

                // AvgFrontageWidth: mean frontage per plot
                result.AvgFrontageWidth = plotCount > 0 ? totalFrontageM / plotCount : 0;

                // FrontageDensity: total frontage / total plot perimeter
                result.FrontageDensity = streetLengthM > 0 ? totalFrontageM / streetLengthM : 0;

                // EyesOnStreetRatio: total front edge length / total plot perimeter
                result.EyesOnStreetRatio = streetLengthM > 0 ? frontEdgeLengthM / streetLengthM : 0;

                // SpatialCoherence: 1 - CV (coefficient of variation); floored at 0
                double mean = totalPlotAreaM2 > 0 ? plotAreas.Average() : 0.0;
                // Sample variance uses n − 1. A single plot gives variance 0, so its coherence is
                // 1.
                double variance = plotAreas.Length > 1 ? plotAreas.Sum(a => (a - mean) * (a - mean)) / (plotAreas.Length - 1) : 0.0;
                // Example: areas of 100 and 300 give a mean of 200, variance 20000 and a standard
                // deviation of about 141.4. The coefficient of variation is about 0.707, so
                // coherence is about 0.293.
                result.SpatialCoherence = mean > 0 ? Math.Max(0.0, 1.0 - (Math.Sqrt(variance) / mean)) : 0.0;

                // ── Structured geometry log ──────────────────────────
                double unitScaleSq  = ctx.UnitScale * ctx.UnitScale;
                double finalMinArea = plotAreas.Length > 0 ? plotAreas.Min() : 0.0;
                double finalMaxArea = plotAreas.Length > 0 ? plotAreas.Max() : 0.0;
                double stdDev       = Math.Sqrt(variance);

                // The logged target count is ceil(total area / MaxPlotArea) when a maximum area is
                // set, and TargetDivisions + 1 otherwise.
                PanelLogger.LogSmartPlotsGeo(
                    $"Subdivision result: superplot={ctx.SuperplotId:N} strategy={ctx.SubdivisionStrategy} " +
                    $"targetMaxArea={ctx.MaxPlotArea / unitScaleSq:F0}m² targetN={(ctx.MaxPlotArea > 0 ? (int)Math.Ceiling(totalPlotAreaM2 / ctx.MaxPlotArea) : ctx.TargetDivisions + 1)} " +
                    $"actualN={plotCount} areas(m²)=[min={finalMinArea / unitScaleSq:F0} max={finalMaxArea / unitScaleSq:F0} mean={mean / unitScaleSq:F0} stddev={stdDev / unitScaleSq:F0}] " +
                    $"grain={result.GrainIndex:F1}plt/ha coherence={result.SpatialCoherence:F3}",
                    "Subdivision",
                    "result");
            }

            // PermeabilityIndex: geometric mean of frontage density and
            // intersection density (normalized to 10/ha, capped at 1)
            double frontageCompact    = result.FrontageDensity;
            // Intersection density is capped at 1 once it reaches 10 per ha. Example: 5 per ha
            // gives 0.5, and with a frontage density of 0.32 the index is sqrt(0.16) = 0.4.
            double intersectionCompact = Math.Min(result.IntersectionDensity / 10.0, 1.0);
            result.PermeabilityIndex  = Math.Sqrt(frontageCompact * intersectionCompact); // geometric mean

            sw.Stop();
            PanelLogger.LogDebug($"ComputeSuperplotResult {ctx.SuperplotId}: Total {sw.ElapsedMilliseconds}ms (Buffers: {swBuffers.ElapsedMilliseconds}ms, Extract: {swExtract.ElapsedMilliseconds}ms, Metrics: {result.Plots.Count} items)");

            return result;
        }

        /// <summary>
        /// Looks up "plots" preset objects through the preset index and reads their metadata
        /// through the semantic context. It keeps closed curves generated by either plot system
        /// whose InheritedFrom parses to this superplot id, and returns copies of them.
        /// </summary>
        private List<Curve> GetBakedPlotsInSuperplotSafe(RhinoDoc doc, Guid superplotId)
        {
            var ids = Normero.Features.Semantic.Services.PresetIndexService.Instance.FindObjectsByPreset("urban", "plots", "2d");
            var result = new List<Curve>();

            foreach (var id in ids)
            {
                // Only subtract plots generated by the plot systems
                var data = Normero.Features.Semantic.Contracts.SemanticContext.Instance.GetPresetData(id, "urban", "2d");
                var origin = data?.Meta?.GeneratedBy?.System;
                
                // Origins must match these exact strings. Objects without metadata or a generator
                // are skipped.
                if (origin == "smart_plots" || origin == "plot_division")
                {
                    // A missing or unparseable InheritedFrom excludes the object.
                    if (data != null
                        && data.Meta?.InheritedFrom != null
                        && Guid.TryParse(data.Meta.InheritedFrom, out var parentSuperplotId)
                        && parentSuperplotId == superplotId)
                    {
                        var obj = doc.Objects.FindId(id);
                        if (obj?.Geometry is Curve crv && crv.IsClosed)
                            result.Add(crv.DuplicateCurve());
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Cuts each generated plot by every baked plot in turn, carrying a list of pieces forward.
        /// After each baked plot, only the surviving pieces go on to the next one.
        /// </summary>
        private List<Curve> SubtractBakedPlots(List<Curve> generatedPlots, List<Curve> bakedPlots, Plane containmentPlane, double tolerance)
        {
            if (!bakedPlots.Any()) return generatedPlots;

            var validPlots = new List<Curve>();

            foreach (var gen in generatedPlots)
            {
                var pieces = new List<Curve> { gen };

                foreach (var baked in bakedPlots)
                {
                    var nextPieces = new List<Curve>();
                    
                    foreach (var piece in pieces)
                    {
                        // If the area calculation fails, the centroid falls back to the world
                        // origin.
                        var centroid = Rhino.Geometry.AreaMassProperties.Compute(piece)?.Centroid ?? Point3d.Origin;
                        var events = Intersection.CurveCurve(piece, baked, tolerance, tolerance);
                        
                        // A piece that does not cross a previous plot and whose center is inside it
                        // lies within that plot: skip. One that crosses it loses only the overlap.
                        if (events.Count < 2 && baked.Contains(centroid, containmentPlane, tolerance) == PointContainment.Inside)
                            continue;

                        // Fewer than two intersection events are treated as no overlap, so a piece
                        // that only touches a baked plot's edge is kept whole.
                        if (events.Count >= 2)
                        {
                            // Only closed fragments larger than 10 square units are kept. A null
                            // difference drops the piece entirely.
                            var diff = Curve.CreateBooleanDifference(piece, baked, tolerance);
                            if (diff != null)
                                nextPieces.AddRange(diff.Where(d => d.IsClosed && (Rhino.Geometry.AreaMassProperties.Compute(d)?.Area ?? 0) > 10.0));
                        }
                        else
                        {
                            // Either no intersections or a simple tangential touch.
                            // Either way, there is no area overlap to subtract, so we just keep the piece.
                            nextPieces.Add(piece);
                        }
                    }
                    
                    pieces = nextPieces;
                    // Once every piece of a plot is gone, the remaining baked plots are skipped
                    // for it.
                    if (pieces.Count == 0) break;
                }
                
                validPlots.AddRange(pieces);
            }

            return validPlots;
        }
    }
}
