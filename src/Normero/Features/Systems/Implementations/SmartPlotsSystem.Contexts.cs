using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Contracts;
using Normero.Features.Semantic.Core;
using Normero.Features.Systems.Core;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Action = System.Action;

namespace Normero.Features.Systems.Implementations;

/// <summary>
///     Smart Plots system that generates subdivision footprints from superplot areas.
///     Provides real-time or on-demand plot generation based on planning constraints.
///     Operates in a multi-superplot manner.
/// </summary>
public partial class SmartPlotsSystem : ISystem
{
    /// <summary>
    ///     Gathers all superplots and their context (roads, exclusion zones, manual plots).
    ///     Optimizes performance by pre-computing content per superplot.
    /// </summary>
    /// <param name="doc">Document</param>
    /// <param name="changedObjectIds">Optional changed object IDs condition for context creation.</param>
    /// <param name="treatAsDirectSuperplotIds">If true, changedObjectIds are treated as direct superplot IDs (used by Force Generate All).</param>
    /// <param name="isPreview">Set to true when generating a preview. Then geometry mutations are skipped to ensure no varying of initial state of plots and other objects in the scene.</param>
    private List<SuperplotContext> GatherContexts(
        RhinoDoc doc,
        IEnumerable<Guid>? changedObjectIds,
        bool treatAsDirectSuperplotIds = false,
        bool isPreview = false)
    {
        RhinoApp.WriteLine("SmartPlotsSystem: GatherContexts ENTER");
        IEnumerable<Guid> superplotIds;
        bool isFullRun = changedObjectIds == null; // true when changedObjectIds is null (full run scenarios)

        if (isFullRun)
        {
            // FULL RUN: Perform cleanup and include all superplots
            if (!isPreview) // disable mutations on preview
            {
                RhinoApp.WriteLine("SmartPlotsSystem: GatherContexts - cleanup start");
                // Cleanup runs before the superplot lookup, and both caches are cleared, so no
                // stale geometry or hashes survive a full run.
                CleanupGeneratedObjects(doc);
                _dependencyGraph.ClearAll();

                // Clear road buffer cache on full run to ensure fresh geometry (thread-safe)
                lock (_roadBufferCache)
                {
                    _roadBufferCache.Clear();
                }

                // Clear road metadata cache to ensure fresh hashes after cleanup (thread-safe)
                lock (_roadMetadataLock)
                {
                    _cachedRoadMetadata.Clear();
                }

                RhinoApp.WriteLine("SmartPlotsSystem: GatherContexts - cleanup done");
            }

            RhinoApp.WriteLine("SmartPlotsSystem: GatherContexts - finding superplots");
            superplotIds = FindObjectsByPreset("urban", "superplots", "2d").ToList();
            RhinoApp.WriteLine($"SmartPlotsSystem: GatherContexts - found {superplotIds.Count()} superplots");
            PanelLogger.LogInfo($"SmartPlotsSystem: Full run - {superplotIds.Count()} superplots");
        }
        else if (treatAsDirectSuperplotIds)
        {
            // DIRECT SUPERPLOT IDS: Used by Force Generate All - changedObjectIds are superplot IDs directly
            superplotIds = changedObjectIds!;
            PanelLogger.LogInfo($"SmartPlotsSystem: Processing {superplotIds.Count()} specified superplots");
        }
        else
        {
            // INCREMENTAL: Filter by changed superplots only
            superplotIds = changedObjectIds!.Where(id =>
                SemanticContext.Instance.GetPresetData(id, "urban", "2d")?.PresetId == "superplots").ToList();
            PanelLogger.LogInfo($"SmartPlotsSystem: Processing {superplotIds.Count()} affected superplots");
        }

        // Find all roads ONCE (expensive operation)
        var roadIds = FindObjectsByPreset("urban", "roads", "2d").ToList();
        PanelLogger.LogInfo($"SmartPlotsSystem: Found {roadIds.Count} roads in document");

        // Cache road metadata once (cross-section HALF-WIDTH, geoHash, typeHash)
        // IMPORTANT: Tool Road Line is the CENTERLINE, but Superplots avoidance expects EDGE offsets.
        // So we cache HALF-WIDTH (width/2) in meters so the center-line can be buffered correctly.
        Dictionary<Guid, (string geoHash, string typeHash, double halfWidth)> roadMeta = new();

        // Optional global default road width (centerline buffer). By default we do NOT inflate all roads.
        double globalRoadOffsetOverride = 0.0;
        // Only a positive value takes effect; zero, negative or unparseable values leave the
        // override disabled.
        if (_parameters.TryGetValue("road_offset_override", out var roadOffsetValue) &&
            double.TryParse(roadOffsetValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedOffset) &&
            parsedOffset > 0)
        {
            globalRoadOffsetOverride = parsedOffset;
            PanelLogger.LogInfo($"SmartPlotsSystem: Using road offset override = {globalRoadOffsetOverride}m");
        }

        double modelTolerance = doc.ModelAbsoluteTolerance;
        var toMetersScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

        foreach (var roadId in roadIds)
        {
            // INCREMENTAL: Try to use cached metadata first
            if (!isFullRun)
            {
                lock (_roadMetadataLock)
                {
                    // On incremental runs a cached entry is reused without re-reading semantic
                    // params, so width or cross-section edits only take effect after the cache
                    // entry is cleared; full runs clear it first.
                    if (_cachedRoadMetadata.TryGetValue(roadId, out var cachedMeta))
                    {
                        roadMeta[roadId] = cachedMeta;
                        continue; // Skip recalculation for unchanged roads
                    }
                }
            }

            // FULL-RUN or CACHE-MISS: Calculate metadata for this road
            if (doc.Objects.FindId(roadId)?.Geometry is not Curve curve)
                continue;

            // Compute HALF cross-section width (meters) for buffering road CENTERLINE to road EDGE.
            // This makes Smart Plots avoidance respect actual road width and avoidance margins correctly.
            // Priority:
            // 1) road_cross_section semantic param (authoritative)
            // 2) road_offset_override (legacy override, but should be small/intentional)
            // 3) road_width semantic param (legacy)
            // 4) 3.5 m default
            double widthHalfMetersDefault = 3.5 * toMetersScale;

            var data = SemanticContext.Instance.GetPresetData(roadId, "urban", "2d");
            RoadCrossSectionData? xsec = null;

            if (data != null && data.Params.TryGetValue("road_cross_section", out var xsRaw))
            {
                xsec = ParseRoadCrossSection(xsRaw);
            }

            if (xsec is not null)
            {
                // Prefer the sum of the segment widths (semantic params always in meters);
                // fall back to the stored total width when there are no segment widths.
                double xsTotal = xsec.Segments.Sum(s => s.Width);
                // Example: segments of 3, 3.5 and 3.5 m give 10 m total and a 5 m half-width; with
                // no segment widths, the stored TotalWidth is used instead.
                double totalForBuffer = xsTotal > 0 ? xsTotal : xsec.TotalWidth;
                // This mutates the parsed object, which is then cached in _roadCrossSections with
                // the corrected total.
                if (xsTotal > 0) xsec.TotalWidth = xsTotal; // ensure totalWidth is populated

                widthHalfMetersDefault = (totalForBuffer / 2.0) * toMetersScale;
            }
            else if (globalRoadOffsetOverride > 0)
            {
                // The override acts as a multiplier only when it is small (<= 3); otherwise 1 is used.
                double offsetM = globalRoadOffsetOverride;
                // The override scales the width only when it is at most 3; larger overrides fall
                // back to a factor of 1. Example: override 2 with road_width 10 gives half-width
                // 10/2*2 = 10 m before unit scaling.
                double markerOffsetUnits = (offsetM <= 3.0) ? offsetM : 1.0; // default marker
                
                // Check for road_width param override parsing
                 if (data != null && data.Params.TryGetValue("road_width", out var rwRaw))
                {
                   // Default full width of 7 m when the road_width value cannot be read as a
                   // number; the half-width is then 3.5 m times the factor.
                   double w = 7.0;
                   if (rwRaw is double d) w = d;
                   else if (rwRaw is JsonElement je) {
                       if (je.ValueKind == JsonValueKind.Number && je.TryGetDouble(out var parsedD)) w = parsedD;
                       else if (je.ValueKind == JsonValueKind.String && double.TryParse(je.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var ws)) w = ws;
                   } else {
                       // On a failed parse, TryParse sets w to 0, so an unreadable non-JSON value
                       // gives a half-width of zero rather than the 7 m default.
                       double.TryParse(rwRaw?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out w);
                   }
                   
                   widthHalfMetersDefault = (w / 2.0) * markerOffsetUnits * toMetersScale;
                }
                else
                {
                    // No width param: scale the 3.5 m default by the marker units
                    widthHalfMetersDefault = 3.5 * markerOffsetUnits * toMetersScale;
                }
            }
            else if (data != null && data.Params.TryGetValue("road_width", out var roadWidthRaw))
            {
                // A road_width of an unrecognised JsonElement kind leaves the 3.5 m default in
                // place.
                if (roadWidthRaw is double rw0) widthHalfMetersDefault = (rw0 / 2.0) * toMetersScale;
                else if (roadWidthRaw is JsonElement je)
                {
                    if (je.ValueKind == JsonValueKind.Number && je.TryGetDouble(out var rw1)) widthHalfMetersDefault = (rw1 / 2.0) * toMetersScale;
                    else if (je.ValueKind == JsonValueKind.String && double.TryParse(je.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var rw2)) widthHalfMetersDefault = (rw2 / 2.0) * toMetersScale;
                }
                else if (double.TryParse(roadWidthRaw?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var rw3)) widthHalfMetersDefault = (rw3 / 2.0) * toMetersScale;
            }

            // Both hashes are read with the model tolerance, so changing the tolerance changes the
            // hashes of unchanged geometry.
            var geoHash = GeometryHasher.ComputeHash(curve, modelTolerance);
            var typeHash = GeometryHasher.ComputeSecondFactor(curve, modelTolerance);

            roadMeta[roadId] = (geoHash, typeHash, widthHalfMetersDefault);

            // Store cross-section data for this road (may be null for roads without it)
            if (xsec is not null)
            {
                _roadCrossSections[roadId] = xsec;
            }

            // Parse and store variation zones if present
            if (data != null && data.Params.TryGetValue("road_variation_zones", out var zonesRaw))
            {
                var zones = ParseRoadVariationZones(zonesRaw);
                if (zones != null && zones.Count > 0)
                {
                    _roadVariationZones[roadId] = zones;
                }
                else
                {
                    // Parameter exists but empty (user deleted zones) - clear stale data from memory
                    _roadVariationZones.Remove(roadId);
                }
            }
            else
            {
                // No variation_zones param - clear any stale data
                _roadVariationZones.Remove(roadId);
            }

            // Store in cache for instant retrieval on next iteration
            lock (_roadMetadataLock)
            {
                _cachedRoadMetadata[roadId] = (geoHash, typeHash, widthHalfMetersDefault);
            }
        }

        RhinoApp.WriteLine($"SmartPlotsSystem: GatherContexts - roads={roadIds.Count}, roadMeta={roadMeta.Count}");
        // Max road buffer offset used for intersection filtering
        var maxRoadOffset = roadMeta.Values.Any() ? roadMeta.Values.Max(m => m.halfWidth) : 10.0;

        var rTree = new RTree();
        var indexToRoadIdMap = new List<Guid>();
        var roadIdToCurveMap = new Dictionary<Guid, Curve>();

        foreach (var roadId in roadIds)
        {
            // Roads skipped during metadata calculation (non-curve geometry) are left out of the
            // index too.
            if (!roadMeta.ContainsKey(roadId)) continue;
            if (doc.Objects.FindId(roadId)?.Geometry is not Curve curve) continue;

            var bbox = curve.GetBoundingBox(true);
            if (!bbox.IsValid) continue;

            // The R-tree stores list indexes, not GUIDs; indexToRoadIdMap must be appended in the
            // same order as Insert so that a search hit maps back to the right road.
            int currentIndex = indexToRoadIdMap.Count;
            indexToRoadIdMap.Add(roadId);
            roadIdToCurveMap[roadId] = curve;
            rTree.Insert(bbox, currentIndex);
        }
        
        var contexts = new List<SuperplotContext>();

        // Note: We still do the spatial search for roads for each superplot to keep it robust
        // regardless of whether the road was the one who triggered the update or not.
        foreach (var superplotId in superplotIds)
        {
            if (doc.Objects.FindId(superplotId)?.Geometry is not Curve superplotCurve)
            {
                PanelLogger.LogWarn($"SmartPlotsSystem: Superplot {superplotId} has no curve geometry");
                continue;
            }

            // Get the plane of the superplot for 2D intersection checks (avoid planarity/shared face issues)
            var smartPlane = CurveBooleanOperations.GetPlane(superplotCurve);

            // Use model tolerance for robust geometric checks
            var context = new SuperplotContext
            {
                SuperplotId = superplotId,
                Boundary = superplotCurve.DuplicateCurve(),
                BoundaryHash = GeometryHasher.ComputeHash(superplotCurve, modelTolerance),
                UnitScale = toMetersScale,
                MinLotWidth = 8.0 * toMetersScale
            };

            var superBbox = superplotCurve.GetBoundingBox(true);

            if (superBbox.IsValid)
            {
                // The bounding box grows by the widest half-width so that roads lying just outside
                // the boundary but within their buffer are still candidates for the distance check
                // below.
                superBbox.Inflate(maxRoadOffset + modelTolerance);

                var candidateIndices = new List<int>();
                rTree.Search(superBbox, (sender, args) => candidateIndices.Add(args.Id));

                foreach (var index in candidateIndices)
                {
                    var roadId = indexToRoadIdMap[index];
                    if (roadMeta.TryGetValue(roadId, out var meta) &&
                        roadIdToCurveMap.TryGetValue(roadId, out var roadCurve))
                    {
                        // Robust road intersection check:
                        // 1. Curve vs Curve intersection (using model tolerance)
                        bool intersects = false;
                        if (Intersection.CurveCurve(superplotCurve, roadCurve, modelTolerance, modelTolerance).Count > 0)
                        {
                            intersects = true;
                        }
                        else
                        {
                            // 2. Containment or proximity check
                            // If the road is entirely or partially inside the superplot
                            Point3d roadMidPoint = roadCurve.GetLength() > modelTolerance 
                                ? roadCurve.PointAtNormalizedLength(0.5) 
                                : roadCurve.PointAtStart;
                                
                            if (!roadMidPoint.IsValid)
                            {
                                roadMidPoint = roadCurve.PointAtStart;
                            }

                            // Check if midpoint is inside
                            if (superplotCurve.Contains(roadMidPoint, smartPlane, modelTolerance) == PointContainment.Inside)
                            {
                                intersects = true;
                            }
                            else
                            {
                                // 3. Distance-based check (handle near-miss cases)
                                // If the road is slightly outside but within its own half-width (+ tolerance)
                                if (superplotCurve.ClosestPoints(roadCurve, out var p1, out var p2))
                                {
                                    // Near-miss rule: a road counts when the gap to the boundary
                                    // is at most its half-width plus tolerance, i.e. when its
                                    // buffered edge reaches the superplot.
                                    if (p1.DistanceTo(p2) <= (meta.halfWidth + modelTolerance))
                                    {
                                        intersects = true;
                                        PanelLogger.LogDebug($"SmartPlotsSystem: Road {roadId} found via distance check ({p1.DistanceTo(p2):F2}m <= {meta.halfWidth:F2}m half-width)");
                                    }
                                }
                            }
                        }

                        if (intersects)
                        {
                            // --- Generate Variation Zone Split for this road (if it has variation zones) ---
                            bool variationZoneSplitApplied = false;
                            
                            // Check if this road has more than one variation zone
                            if (_roadVariationZones.TryGetValue(roadId, out var variationZones) && variationZones.Count > 1)
                            {
                                bool shouldAttemptSplit = false;
                                
                                // If ANY zone has specific segments (complex array), we MUST split.
                                bool hasComplexSegments = variationZones.Any(z => z.CrossSection.Segments.Count > 0);
                                
                                // If ANY zone has a different width, we MUST split.
                                bool hasDifferentWidths = variationZones.Any(z => z.RoadWidth > 0) && 
                                                          variationZones.Select(z => z.RoadWidth > 0 ? z.RoadWidth : -1).Distinct().Count() > 1;
                                                          
                                if (hasComplexSegments || hasDifferentWidths)
                                {
                                    shouldAttemptSplit = true;
                                }

                                if (shouldAttemptSplit)
                                {
                                    // Split the road curve to match variation zones
                                    var zoneSplitCurves = SplitCurveByZones(roadCurve, variationZones, toMetersScale);
                                    
                                    // Add each split curve with its corresponding half-width
                                    for (int i = 0; i < Math.Min(zoneSplitCurves.Count, variationZones.Count); i++)
                                    {
                                        var zone = variationZones[i];
                                        
                                        // Create/inject synthetic cross-section for this zone
                                        var zoneCrossSection = new RoadCrossSectionData
                                        {
                                            TotalWidth = zone.CrossSection.TotalWidth,
                                            Segments = zone.CrossSection.Segments.Select(s => new LaneSegmentData 
                                            { 
                                                TypeId = s.TypeId, 
                                                Width = s.Width 
                                            }).ToList()
                                        };

                                        // Compute half-width from the zone's road width or cross-section,
                                        // falling back to the road's own half-width
                                        double zoneHalfWidthMeters;
                                        // Zone width takes priority over its segments; the zone's
                                        // total width is overwritten so the cross-section matches
                                        // the buffer used.
                                        if (zone.RoadWidth > 0)
                                        {
                                            zoneHalfWidthMeters = (zone.RoadWidth / 2.0) * toMetersScale;
                                            zoneCrossSection.TotalWidth = zone.RoadWidth;
                                        }
                                        else if (zoneCrossSection.Segments.Count > 0)
                                        {
                                            double zoneTotal = zoneCrossSection.TotalWidth > 0
                                                ? zoneCrossSection.TotalWidth
                                                : zoneCrossSection.Segments.Sum(s => s.Width);
                                            zoneCrossSection.TotalWidth = zoneTotal;
                                            zoneHalfWidthMeters = (zoneTotal / 2.0) * toMetersScale;
                                        }
                                        else
                                        {
                                            // A zone with neither width nor segments inherits the
                                            // whole road's half-width, which is already in model
                                            // units.
                                            zoneHalfWidthMeters = meta.halfWidth;
                                        }
                                        
                                        // Generate stable child ID for this zone split
                                        var zoneRoadId = i == 0 
                                            ? roadId 
                                            : new Guid(roadId.ToByteArray().Select((b, idx) => idx == 15 ? (byte)i : b).ToArray());
                                        
                                        context.RoadCurves.Add(zoneSplitCurves[i]);
                                        context.RoadOffsets.Add(zoneHalfWidthMeters);
                                        context.RoadIds.Add(zoneRoadId);
                                        
                                        // Register zone-specific cross-section with the split curve's child ID
                                        context.RoadCrossSections[zoneRoadId] = zoneCrossSection;
                                    }
                                    
                                    // Register variation zones metadata keyed by ORIGINAL road ID
                                    // (needed by SkirtType overrides which iterate road IDs)
                                    context.RoadVariationZones[roadId] = variationZones;
                                    // Setting this suppresses the fallback below, so a split road
                                    // is never added a second time as a whole curve.
                                    variationZoneSplitApplied = true;
                                }
                            }

                            // --- Fallback: Process Road Normally (no variation zone split) ---
                            if (!variationZoneSplitApplied)
                            {
                                context.RoadCurves.Add(roadCurve.DuplicateCurve());
                                context.RoadOffsets.Add(meta.halfWidth);
                                context.RoadIds.Add(roadId);
                                
                                // Fallback: assign cross-section for global parameters if it exists
                                if (_roadCrossSections.TryGetValue(roadId, out var sectionData))
                                {
                                    context.RoadCrossSections[roadId] = sectionData;
                                }
                            }
                        }
                    }
                }
            }

            PanelLogger.LogInfo($"SmartPlotsSystem: Superplot {superplotId} has {context.RoadCurves.Count} intersecting roads");

            // Warn if no roads intersect this superplot
            if (context.RoadCurves.Count == 0)
            {
                PanelLogger.LogWarn($"SmartPlotsSystem: Superplot {superplotId} has NO intersecting roads!");
            }

            // Expand search slightly to 1.0m for candidates to catch plots vaguely intersecting
            superBbox = superplotCurve.GetBoundingBox(true);
            // Manual plot search uses a fixed 1.0 model-unit margin, not a metre value, and does
            // not follow the road margin.
            superBbox.Inflate(1.0);
            var candidatePlotIds = SemanticContext.Instance.QueryByBoundingBox(superBbox)
                .Where(o =>
                {
                    var data = SemanticContext.Instance.GetPresetData(o.ObjectId, "urban", "2d");
                    if (data?.PresetId != "plots") return false;

                    var system = data.Meta?.GeneratedBy?.System;
                    // Plots produced by this system or by plot division are excluded, so only
                    // hand-drawn plots constrain the subdivision.
                    return system != "smart_plots" && system != "plot_division";
                })
                .Select(o => o.ObjectId)
                .ToList();

            PanelLogger.LogInfo($"SmartPlotsSystem: Found {candidatePlotIds.Count()} candidate manual plots near superplot {superplotId}");

            foreach (var plotId in candidatePlotIds)
            {
                var obj = doc.Objects.FindId(plotId);
                if (obj?.Geometry is Curve plotCurve)
                {
                    // Check if plot is essentially within or touching the superplot.
                    // Coincident counts too: plots extracted from a coincident subdivision may have
                    // their centroid exactly ON THE EDGE rather than Inside the boundary.
                    bool isClosed = plotCurve.IsClosed;
                    PanelLogger.LogInfo($"SmartPlotsSystem: Manual plot {plotId:N} - closed={isClosed}");
                    
                    if (!isClosed)
                    {
                        PanelLogger.LogWarn($"SmartPlotsSystem: Manual plot {plotId:N} SKIPPED - curve is not closed");
                        continue;
                    }

                    // Get centroid of the plot curve for inclusion check
                    var plotCentroid = AreaMassProperties.Compute(plotCurve)?.Centroid ?? Point3d.Origin;
                    var containment = superplotCurve.Contains(plotCentroid, smartPlane, modelTolerance);
                    PanelLogger.LogInfo($"SmartPlotsSystem: Manual plot {plotId:N} - containment={containment}, centroid=({plotCentroid.X:F2}, {plotCentroid.Y:F2})");
                    
                    if (containment == PointContainment.Inside || containment == PointContainment.Coincident)
                    {
                        context.ManualPlotCurves.Add(plotCurve.DuplicateCurve());
                        context.ManualPlotIds.Add(plotId);
                        // Manual plots are registered as dependents of the superplot even during
                        // preview runs.
                        _dependencyGraph.RegisterGeneratedPlot(superplotId, plotId);
                        PanelLogger.LogInfo($"SmartPlotsSystem: Added manual plot {plotId:N} to context and dependency graph for superplot {superplotId:N}");
                    }
                    else
                    {
                        PanelLogger.LogWarn($"SmartPlotsSystem: Manual plot {plotId:N} SKIPPED - not contained in superplot {superplotId:N} (centroid outside boundary, containment={containment})");
                    }
                }
                else
                {
                    PanelLogger.LogWarn($"SmartPlotsSystem: Manual plot {plotId:N} SKIPPED - not a Curve geometry (type: {obj?.Geometry?.GetType().Name ?? "null"})");
                }
            }

            // Process Exclusion Zones
            GatherExclusionZones(doc, context, superplotCurve, smartPlane, modelTolerance);

            // Populate Constraints from Parameters
            double modelScale = toMetersScale;

            // Validation Constraints
            double minArea = 0.0;
            if (_parameters.TryGetValue("min_plot_area", out var minAreaStr) && double.TryParse(minAreaStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var minAreaVal))
            {
                // Areas are given in m² and scaled by the unit factor twice to get model square
                // units. Example: 200 m² in millimetres is 200 × 1000 × 1000.
                if (minAreaVal > 0) minArea = minAreaVal * modelScale * modelScale;
            }
            
            // Per-superplot override takes priority over global parameter
            var superplotData = SemanticContext.Instance.GetPresetData(superplotId, "urban", "2d");

            // Per-superplot values replace the global value only when they parse to a positive
            // number; otherwise the global value stays.
            if (superplotData?.Params.TryGetValue("min_plot_area", out var perSpMinArea) == true &&
                double.TryParse(perSpMinArea?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var perSpMinAreaVal) &&
                perSpMinAreaVal > 0)
            {
                minArea = perSpMinAreaVal * modelScale * modelScale;
            }

            context.MinPlotArea = minArea;

            // Division Targets
            if (_parameters.TryGetValue("target_divisions", out var targetDivStr) && int.TryParse(targetDivStr, out var target) && target > 0)
            {
                context.TargetDivisions = target;
            }

            // Maximum Plot Area (global)
            if (_parameters.TryGetValue("max_plot_area", out var maxAreaStr) && double.TryParse(maxAreaStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var maxAreaVal))
            {
                if (maxAreaVal > 0) context.MaxPlotArea = maxAreaVal * modelScale * modelScale;
            }

            // Minimum Lot Width
            if (_parameters.TryGetValue("min_lot_width", out var mlwStr) && double.TryParse(mlwStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var mlwVal))
            {
                if (mlwVal > 0) context.MinLotWidth = mlwVal * modelScale; // Convert m to model units
            }

            // Advanced shape-control parameters
            if (_parameters.TryGetValue("subdivision_strictness", out var sStr) && double.TryParse(sStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var sVal))
                context.Strictness = Math.Clamp(sVal, 0.0, 1.0);
            if (_parameters.TryGetValue("subdivision_angle_tolerance", out var atStr) && double.TryParse(atStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var atVal))
                if (atVal > 0) context.AngleTolerance = atVal;
            if (_parameters.TryGetValue("max_aspect_ratio", out var arStr) && double.TryParse(arStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var arVal))
                if (arVal > 0) context.MaxAspectRatio = arVal;

            // Intelligent Subdivision Strategy Parameters
            if (_parameters.TryGetValue("subdivision_strategy", out var stratStr) && !string.IsNullOrEmpty(stratStr))
                context.SubdivisionStrategy = stratStr;
            if (_parameters.TryGetValue("auto_streets", out var autoStr))
                context.AutoStreets = string.Equals(autoStr, "true", StringComparison.OrdinalIgnoreCase);
            if (_parameters.TryGetValue("auto_street_width", out var autoWidthStr) && double.TryParse(autoWidthStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var autoWidthVal))
                if (autoWidthVal > 0) context.AutoStreetWidth = autoWidthVal; // meters

            // Per-superplot overrides (highest priority — stored as semantic params)
            if (superplotData?.Params.TryGetValue("target_divisions", out var perSpTargetDiv) == true &&
                int.TryParse(perSpTargetDiv?.ToString(), out var perSpTargetDivVal) && perSpTargetDivVal > 0)
            {
                context.TargetDivisions = perSpTargetDivVal;
            }

            if (superplotData?.Params.TryGetValue("max_plot_area", out var perSpMaxArea) == true &&
                double.TryParse(perSpMaxArea?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var perSpMaxAreaVal) &&
                perSpMaxAreaVal > 0)
            {
                context.MaxPlotArea = perSpMaxAreaVal * modelScale * modelScale;
            }

            // --- Bake information & Check for existing plots ---
            context.BakedPlotCurves = GetBakedPlotsInSuperplotSafe(doc, superplotId);
            // Every gathered context is marked for regeneration, whatever baked plots exist.
            context.NeedsRegen = true;

            contexts.Add(context);

            // Diagnostic: per-superplot geometry summary
            double spAreaM2   = AreaMassProperties.Compute(superplotCurve)?.Area ?? 0.0;
            double perimeterM = superplotCurve.GetLength();
            PanelLogger.LogSmartPlotsGeo(
                $"Superplot context: id={superplotId:N} area={spAreaM2 / (modelScale * modelScale):F0}m² perimeter={perimeterM / modelScale:F0}m "
                + $"roads={context.RoadCurves.Count} manualPlots={context.ManualPlotCurves.Count} exclusions={context.ExclusionZones.Count} "
                + $"maxPlotArea={context.MaxPlotArea / (modelScale * modelScale):F0}m² targetDiv={context.TargetDivisions} strategy={context.SubdivisionStrategy}",
                "GatherContexts", "superplot");
        }

        RhinoApp.WriteLine($"SmartPlotsSystem: GatherContexts - built {contexts.Count} contexts");

        // --- Proactive Deletion of Children for Stale/Missing Superplots ---
        // If these are stale, they won't be "dependent" later, so we MUST find and delete their children NOW.
        if (!isFullRun && !isPreview && contexts.Any())
        {
            var foundSpIds = contexts.Select(c => c.SuperplotId).ToList();
            var childrenToDelete = FindPlotsForSuperplots(doc, foundSpIds);
            CacheAndPreparePlotsForDeletion(doc, childrenToDelete, foundSpIds);
        }

        // --- STEP 6: Post-Gather Hash cache update (Bulk) ---
        if (!isPreview)
        {
            foreach (var kvp in roadMeta)
            {
                // The dependency cache gets hashes for every road, including those that came from
                // the incremental cache, so later change detection compares against current
                // values.
                _dependencyGraph.UpdateCache(kvp.Key, kvp.Value.geoHash, kvp.Value.halfWidth, kvp.Value.typeHash);
            }
        }

        RhinoApp.WriteLine($"SmartPlotsSystem: GatherContexts EXIT with {contexts.Count} contexts");
        return contexts;
    }
}
