/*
 * Finds solid objects that no closed plot curve already contains and groups them by planar
 * distance. It bakes one rectangular plot curve per group of touching buildings and one boundary
 * curve per cluster, each carrying preset data and metrics. AutoClusterBuildingsAsync reads the
 * document on the UI thread and computes clusters off it. It then bakes through the document-state
 * adapter with orchestrator events suppressed, copies plot metrics into object user strings, and
 * asks the cluster handler to aggregate the new boundaries. CleanupGeneratedObjects deletes plots
 * tracked in _generatedObjectIds or marked with smart_plots or plot_division provenance, reading
 * that set under _stateLock.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Normero.Core.Domain.Services;
using Normero;
using Normero.Core.Domain.Models;
using Normero.Core.Infrastructure.Services;
using Normero.Adapter.Rhino.Infrastructure;
using Normero.Features.Systems.Core;
using Normero.Features.Semantic.Contracts;
using Normero.Features.Semantic.Core;
using Normero.Features.Semantic.Services;
using Normero.Features.Semantic.Handlers;
using Normero.Features.Systems.Services;
using Newtonsoft.Json;

namespace Normero.Features.Systems.Implementations;

public partial class SmartPlotsSystem : ISystem
{
    /// <summary>
    /// Removes generated plot curves and leaves in place any plot that lacks matching provenance,
    /// then empties the tracked id set.
    /// </summary>
    private void CleanupGeneratedObjects(RhinoDoc doc)
    {
        PanelLogger.LogInfo("SmartPlotsSystem: CleanupGeneratedObjects - STARTING CLEANUP");
        
        // Snapshot of the tracked ids, copied under the lock so the lock is not held while the
        // document is searched and modified.
        var idsToDelete = new HashSet<Guid>();
        lock (_stateLock)
        {
            idsToDelete.UnionWith(_generatedObjectIds);
            PanelLogger.LogInfo($"SmartPlotsSystem: Found {_generatedObjectIds.Count} tracked plots to delete");
        }

        var potentialPlots = FindObjectsByPreset("urban", "plots", "2d");
        PanelLogger.LogInfo($"SmartPlotsSystem: Searching {potentialPlots.Count} total plots for plot_division provenance");
        
        int foundCount = 0;
        foreach (var id in potentialPlots)
        {
            // Plots already in the snapshot skip the provenance lookup here, but they are still
            // checked before deletion below.
            if (!idsToDelete.Contains(id))
            {
                // Only the system name in the 2d urban preset metadata decides whether an
                // untracked plot was generated. A missing preset or missing metadata yields null,
                // and the plot is kept.
                var generatedBy = SemanticContext.Instance.GetPresetData(id, "urban", "2d")?.Meta?.GeneratedBy?.System;
                if (generatedBy == "smart_plots" || generatedBy == "plot_division")
                {
                    idsToDelete.Add(id);
                    foundCount++;
                    PanelLogger.LogDebug($"SmartPlotsSystem: Found untracked generated plot: {id}");
                }
                else
                {
                    PanelLogger.LogDebug($"SmartPlotsSystem: Skipping manual plot (no provenance): {id:N}");
                }
            }
        }
        PanelLogger.LogInfo($"SmartPlotsSystem: Found {foundCount} additional untracked plots");
        PanelLogger.LogInfo($"SmartPlotsSystem: DELETING up to {idsToDelete.Count} generated plots (manual plots skipped)");

        int deletedCount = 0;
        // All deletes are grouped in one bulk write on the adapter.
        using (AdapterLocator.DocumentState.BeginBulkWrite())
        {
            foreach (var id in idsToDelete)
            {
                // Double-check provenance before permanent deletion
                var generatedBy = SemanticContext.Instance.GetPresetData(id, "urban", "2d")?.Meta?.GeneratedBy?.System;
                // Tracked ids are re-checked too, so a tracked plot whose provenance names another
                // system, or none, survives the cleanup.
                if (generatedBy != "smart_plots" && generatedBy != "plot_division")
                {
                    PanelLogger.LogDebug($"SmartPlotsSystem: Skipping delete for manual plot (no provenance): {id:N}");
                    continue;
                }

                // The second argument requests a quiet delete. A false return is logged and not
                // counted.
                if (doc.Objects.Delete(id, true))
                    deletedCount++;
                else
                    PanelLogger.LogWarn($"SmartPlotsSystem: Failed to delete plot {id}");
            }
        }
        
        doc.Views.Redraw();
        ServiceLocator.SelectionCoordinator?.RequestSceneRefresh();
        
        PanelLogger.LogInfo($"SmartPlotsSystem: Successfully deleted {deletedCount} of {idsToDelete.Count} plots");

        lock (_stateLock)
        {
            // The tracked set is cleared even when some deletes failed or were skipped, so those
            // objects are no longer tracked.
            _generatedObjectIds.Clear();
        }
        PanelLogger.LogInfo("SmartPlotsSystem: CleanupGeneratedObjects - FINISHED");
    }

    /// <summary>
    /// Materializes the semantic query into a list so the caller can count and iterate it.
    /// </summary>
    private List<Guid> FindObjectsByPreset(string category, string presetId, string subCategory)
    {
        return SemanticContext.Instance.FindObjectsByPreset(category, presetId, subCategory).ToList();
    }

    /// <summary>
    /// Sets Error when no document is open. Sets Success with zero counts when no building is
    /// uncovered or no plot curve is valid. clusterRadius and plotMargin are used as given in model
    /// units, while the internal thresholds below are meters scaled to model units.
    /// </summary>
    public async Task<AutoClusterResult> AutoClusterBuildingsAsync(double clusterRadius = 15.0, double plotMargin = 1.0)
    {
        var result = new AutoClusterResult();
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) { result.Error = "No active document"; return result; }

        // Reads the service instance only for the effect of accessing it; the value is discarded.
        _ = SemanticKeyManagementService.Instance;

        // 1. Extract existing buildings and plots on UI thread
        var unitScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
        // Tolerance for the point-in-curve test that decides whether an existing plot covers a
        // building.
        var tolerance = doc.ModelAbsoluteTolerance;
        // Solids shorter than one meter are not treated as buildings. In a millimeter model
        // unitScale is 1000, so the threshold is 1000 units.
        var minBrepHeight = 1.0 * unitScale;

        var buildings = new List<(Guid id, Point3d center, BoundingBox bbox, double height)>();
        // Queried before switching to the UI thread. Ids that do not resolve to a closed curve are
        // dropped inside the callback.
        var existingPlotIds = SemanticContext.Instance.FindObjectsByPreset("urban", "plots", "2d").ToHashSet();
        await RunOnUiThread(() =>
        {
            var existingPlotCurves = new List<(Guid id, Curve crv)>();
            foreach (var pId in existingPlotIds)
            {
                var pCrv = ((CommonComponentTable<RhinoObject>)doc.Objects).FindId(pId)?.Geometry as Curve;
                if (pCrv != null && pCrv.IsClosed)
                {
                    existingPlotCurves.Add((pId, pCrv));
                }
            }

            foreach (var obj in ((CommonComponentTable<RhinoObject>)doc.Objects))
            {
                // Deleted and hidden objects are never clustered, so hiding a solid excludes it.
                if (obj == null || obj.IsDeleted || obj.IsHidden) continue;
                
                // Only closed solid breps count; open surfaces and meshes are ignored.
                if (obj.Geometry is Brep brep && brep.IsSolid)
                {
                    var bbox = brep.GetBoundingBox(true);
                    double height = bbox.Max.Z - bbox.Min.Z;
                    if (height < minBrepHeight)
                        continue;

                    // The center is flattened to z = 0 so that clustering and containment work in
                    // plan.
                    var center = new Point3d((bbox.Min.X + bbox.Max.X) / 2, (bbox.Min.Y + bbox.Max.Y) / 2, 0);
                    
                    // Check if any existing plot covers this building
                    bool covered = false;
                    foreach (var (pId, pCurve) in existingPlotCurves)
                    {
                        var pBbox = pCurve.GetBoundingBox(true);
                        // A bounding-box test, with the point lifted to the box's minimum z,
                        // filters plots before the costlier containment test.
                        if (pBbox.Contains(new Point3d(center.X, center.Y, pBbox.Min.Z)))
                        {
                            // Check if center is inside the plot footprint
                            if (pCurve.TryGetPlane(out var plane))
                            {
                                // Plot curves for which TryGetPlane fails never cover a building.
                                // A center lying on the curve (Coincident) counts as covered.
                                var pc = pCurve.Contains(center, plane, tolerance);
                                if (pc == PointContainment.Inside || pc == PointContainment.Coincident)
                                {
                                    covered = true;
                                    break;
                                }
                            }
                        }
                    }

                    // Each building is recorded once with its own bounding box, because the first
                    // covering plot ends the search.
                    if (!covered)
                    {
                        buildings.Add((obj.Id, center, bbox, height));
                    }
                }
            }
        });

        if (buildings.Count == 0)
        {
            PanelLogger.LogInfo("AutoClusterBuildings: No uncovered buildings found.");
            result.Success = true;
            return result;
        }

        // 2. Spatial clustering (greedy nearest-centroid assignment)
        var clusterAssignments = new Dictionary<Guid, int>();
        var centroids = new List<Point3d>();
        var memberCounts = new List<int>();
        int nextClusterId = 0;
        // Squared distances avoid a square root; with the default radius of 15 the bound is 225.
        double clusterRadiusSq = clusterRadius * clusterRadius;

        // Assignment is greedy and follows the document's object order, so a different order can
        // produce different clusters.
        foreach (var b in buildings)
        {
            int bestCluster = -1;
            double bestDistSq = double.MaxValue;
            for (int i = 0; i < centroids.Count; i++)
            {
                double dx = b.center.X - centroids[i].X;
                double dy = b.center.Y - centroids[i].Y;
                double distSq = dx * dx + dy * dy;
                // Distance is measured in XY only and must be strictly less than the radius. When
                // two clusters are equally close, the lower index wins.
                if (distSq < clusterRadiusSq && distSq < bestDistSq)
                {
                    bestDistSq = distSq;
                    bestCluster = i;
                }
            }

            // A building with no centroid in range starts a new cluster centered on itself. Its
            // count starts at 0 and is incremented just below.
            if (bestCluster < 0)
            {
                bestCluster = nextClusterId++;
                centroids.Add(b.center);
                memberCounts.Add(0);
            }
            else
            {
                // Update running centroid as running mean
                int n = memberCounts[bestCluster];
                // Running mean example: with one member at (0,0) and a new building at (10,0), 100
                // < 225, so the building joins and the centroid moves to (5,0). Earlier members
                // are not reassigned when a centroid moves.
                var c = centroids[bestCluster];
                centroids[bestCluster] = new Point3d(
                    (c.X * n + b.center.X) / (n + 1),
                    (c.Y * n + b.center.Y) / (n + 1),
                    0);
            }
            memberCounts[bestCluster]++;
            clusterAssignments[b.id] = bestCluster;
        }

        // 3. Create Plots per Cluster
        string isoDate = DateTime.UtcNow.ToString("o");

        var plotItemsToBake = new List<GeometryWithSemantics>();
        var clusterItemsToBake = new List<GeometryWithSemantics>();
        var clusterDataIdx = new List<int>(); // Base cluster ID per memory index

        // Two bounding boxes whose plan gap is at most twice this value, 4 m, are treated as
        // touching.
        double mergeTolerance = 2.0 * unitScale;

        for (int i = 0; i < nextClusterId; i++)
        {
            // Scans all buildings once per cluster id; an id with no members is skipped.
            var clusterMembers = buildings.Where(b => clusterAssignments[b.id] == i).ToList();
            if (clusterMembers.Count == 0) continue;

            // Calculate relevant stats
            int memberCount = clusterMembers.Count;
            // Union-find over indexes into clusterMembers, with each index starting as its own
            // root.
            var parent = Enumerable.Range(0, memberCount).ToArray();
            
            for (int a = 0; a < memberCount; a++)
            {
                var bboxA = clusterMembers[a].bbox;
                for (int b = a + 1; b < memberCount; b++)
                {
                    var bboxB = clusterMembers[b].bbox;
                    // Both boxes grow by mergeTolerance on every side before the overlap test. For
                    // example, boxes spanning x 0..10 and 13..20 with equal y ranges merge because
                    // 10 + 2 >= 13 - 2. Merging is transitive, so a chain of close buildings forms
                    // one group.
                    if (bboxA.Min.X - mergeTolerance <= bboxB.Max.X + mergeTolerance &&
                        bboxA.Max.X + mergeTolerance >= bboxB.Min.X - mergeTolerance &&
                        bboxA.Min.Y - mergeTolerance <= bboxB.Max.Y + mergeTolerance &&
                        bboxA.Max.Y + mergeTolerance >= bboxB.Min.Y - mergeTolerance)
                    {
                        Union(a, b, ref parent);
                    }
                }
            }

            // Groups member indexes by root; each group becomes one plot.
            var components = new Dictionary<int, List<int>>();
            for (int a = 0; a < memberCount; a++)
            {
                int root = Find(a, ref parent);
                if (!components.TryGetValue(root, out var list))
                {
                    list = new List<int>();
                    components[root] = list;
                }
                list.Add(a);
            }

            // These totals accumulate across all groups of the cluster and feed the cluster
            // boundary below.
            BoundingBox clusterBounds = BoundingBox.Unset;
            double totalGfa = 0;
            int totalUnits = 0;
            double totalLevels = 0;
            double totalCoverage = 0;
            double totalLandArea = 0;
            int clusterCountInCluster = 0;

            foreach (var comp in components.Values)
            {
                BoundingBox compBounds = BoundingBox.Unset;
                double compArea = 0;
                double compGfa = 0;
                double sumHeight = 0;
                // One level per three meters of height, scaled to model units.
                double scaledUnitResolution = 3.0 * unitScale;

                foreach (var idx in comp)
                {
                    var b = clusterMembers[idx];
                    var bBox = b.bbox;
                    // An unset box is invalid, so the first member's box seeds the union.
                    compBounds = compBounds.IsValid ? BoundingBox.Union(compBounds, bBox) : bBox;
                    clusterBounds = clusterBounds.IsValid ? BoundingBox.Union(clusterBounds, bBox) : bBox;

                    // Footprint area comes from the plan bounding box, not from the solid's actual
                    // outline.
                    double area = (bBox.Max.X - bBox.Min.X) * (bBox.Max.Y - bBox.Min.Y);
                    // Height is rounded to whole levels with a minimum of one: 10 m gives 3.33,
                    // rounded to 3; 2 m gives 0.67, rounded to 1. sumHeight accumulates these
                    // level counts.
                    int units = Math.Max(1, (int)Math.Round(b.height / scaledUnitResolution));

                    compArea += area;
                    compGfa += area * units;
                    sumHeight += units;
                }

                if (compBounds.IsValid)
                {
                    // Create plot curve (expanded bounds for the group)
                    var points = new[] {
                        new Point3d(compBounds.Min.X - plotMargin, compBounds.Min.Y - plotMargin, 0),
                        new Point3d(compBounds.Max.X + plotMargin, compBounds.Min.Y - plotMargin, 0),
                        new Point3d(compBounds.Max.X + plotMargin, compBounds.Max.Y + plotMargin, 0),
                        new Point3d(compBounds.Min.X - plotMargin, compBounds.Max.Y + plotMargin, 0),
                        new Point3d(compBounds.Min.X - plotMargin, compBounds.Min.Y - plotMargin, 0)
                    };
                    
                    // Rectangle of the group's plan bounds grown by plotMargin, closed by
                    // repeating the first point.
                    var plotCurve = new PolylineCurve(points);
                    // A curve that fails this check is skipped without adding to the cluster
                    // totals.
                    if (!plotCurve.IsValid || !plotCurve.IsClosed) continue;

                    var amp = AreaMassProperties.Compute(plotCurve);
                    double plotArea = amp?.Area ?? 0;
                    
                    // Mean level count per building in the group; for buildings of 3 and 1 levels
                    // it is 2.
                    double avgLevels = comp.Count > 0 ? (sumHeight / comp.Count) : 1.0;
                    // Clamped to 1 because overlapping footprint boxes can sum past the plot area.
                    double coverage = plotArea > 0 ? Math.Min(1.0, compArea / plotArea) : 0.0;
                    // Floor area ratio example: a 12 by 12 plot (144) around a 10 by 10 footprint
                    // with 3 levels gives gfa 300 and far 300/144 ≈ 2.0833.
                    double far = plotArea > 0 ? compGfa / plotArea : 0.0;

                    // Units are the truncated average level count, at least 1; for example, 2.6
                    // gives 2.
                    int typologyCap = Math.Max(1, (int)avgLevels);
                    totalGfa += compGfa;
                    totalUnits += typologyCap;
                    totalLevels += avgLevels;
                    totalCoverage += coverage;
                    totalLandArea += plotArea;
                    clusterCountInCluster++;

                    // Area is converted back to square meters for shape selection; in a millimeter
                    // model it is divided by 1000 squared.
                    string shape = SelectAutoShape(plotArea / (unitScale * unitScale), far);

                    var plotSemantics = new PresetData
                    {
                        PresetId = "plots", CategoryId = "urban", SubCategory = "2d",
                        Params = new Dictionary<string, object>
                        {
                            ["area"] = Math.Round(plotArea, 2),
                            ["perimeter"] = Math.Round(plotCurve.GetLength(), 2),
                            ["shape"] = shape,
                            ["levels"] = Math.Round(avgLevels, 1),
                            ["gfa"] = Math.Round(compGfa, 2),
                            ["far"] = Math.Round(far, 4),
                            ["plot_coverage"] = Math.Round(coverage, 4),
                            ["units"] = typologyCap,
                        },
                        Meta = new PresetMetadata {
                            GeneratedBy = new SystemProvenance { System = "auto_cluster", Version = "1.0", ComputedAt = isoDate }
                        }
                    };
                    // Tagged with auto_cluster provenance. item.ObjectId is read after baking to
                    // find the created object.
                    plotItemsToBake.Add(new GeometryWithSemantics { Geometry = plotCurve, Semantics = plotSemantics });
                    clusterDataIdx.Add(i);
                }
            }

            // Create Cluster Area Boundary
            if (clusterBounds.IsValid)
            {
                // The cluster boundary spans every member's box, including groups whose plot was
                // skipped, plus a 3 m margin.
                double clusterMargin = 3.0 * unitScale;
                var clusterPoints = new[] {
                    new Point3d(clusterBounds.Min.X - clusterMargin, clusterBounds.Min.Y - clusterMargin, 0),
                    new Point3d(clusterBounds.Max.X + clusterMargin, clusterBounds.Min.Y - clusterMargin, 0),
                    new Point3d(clusterBounds.Max.X + clusterMargin, clusterBounds.Max.Y + clusterMargin, 0),
                    new Point3d(clusterBounds.Min.X - clusterMargin, clusterBounds.Max.Y + clusterMargin, 0),
                    new Point3d(clusterBounds.Min.X - clusterMargin, clusterBounds.Min.Y - clusterMargin, 0)
                };
                var clusterCurve = new PolylineCurve(clusterPoints);

                if (clusterCurve.IsValid && clusterCurve.IsClosed)
                {
                    // avg_far is weighted by plot area, whereas coverage and floors are plain
                    // means over the plots.
                    double avgFar = totalLandArea > 0 ? totalGfa / totalLandArea : 0.0;
                    double avgCov = clusterCountInCluster > 0 ? totalCoverage / clusterCountInCluster : 0.0;
                    double avgFl = clusterCountInCluster > 0 ? totalLevels / clusterCountInCluster : 0.0;
                    // total_land_area is the area of the boundary rectangle, which includes the
                    // margin and any gaps, not the sum of plot areas.
                    var totalCaptestArea = AreaMassProperties.Compute(clusterCurve)?.Area ?? 0;

                    var clusterSemantics = new PresetData
                    {
                        PresetId = "cluster_area", CategoryId = "urban", SubCategory = "2d",
                        Params = new Dictionary<string, object>
                        {
                            ["name"] = $"Auto Cluster {i + 1}",
                            ["total_land_area"] = Math.Round(totalCaptestArea, 2),
                            ["total_plots"] = clusterCountInCluster,
                            ["total_units"] = totalUnits,
                            ["total_gfa"] = Math.Round(totalGfa, 2),
                            ["avg_far"] = Math.Round(avgFar, 4),
                            ["avg_coverage"] = Math.Round(avgCov, 4),
                            ["avg_floors"] = Math.Round(avgFl, 1),
                            ["urban_quality_score"] = 0.0,
                            ["typology_breakdown"] = "[]",
                        },
                        Meta = new PresetMetadata {
                            GeneratedBy = new SystemProvenance { System = "auto_cluster", Version = "1.0", ComputedAt = isoDate }
                        }
                    };
                    // Cluster items are baked only when at least one plot was produced.
                    clusterItemsToBake.Add(new GeometryWithSemantics { Geometry = clusterCurve, Semantics = clusterSemantics });
                }
            }
        }

        // With no plots, nothing is baked, cluster boundaries included, and the result still
        // reports success.
        if (plotItemsToBake.Count == 0)
        {
            result.Success = true;
            return result;
        }

        // 4. Bake results using Adapter with logical event suppression
        using (SystemsOrchestrator.Instance.SuppressEvents())
        {
            // Plots are baked before cluster boundaries, and orchestrator events stay suppressed
            // until both finish.
            await AdapterLocator.DocumentState.BakeGeometryWithSemanticsAsync(plotItemsToBake);
            await AdapterLocator.DocumentState.BakeGeometryWithSemanticsAsync(clusterItemsToBake);
        }

        // User-string writes run on the UI thread inside one bulk write.
        await RunOnUiThread(() =>
        {
            using (AdapterLocator.DocumentState.BeginBulkWrite())
            {
                foreach (var item in plotItemsToBake)
                {
                    // An item whose ObjectId is still empty after baking, or whose object cannot
                    // be found, is skipped.
                    if (item.ObjectId == Guid.Empty) continue;
                    var rhinoObj = ((CommonComponentTable<RhinoObject>)doc.Objects).FindId(item.ObjectId);
                    if (rhinoObj == null) continue;

                    // Writes the attribute only when its text differs, so unchanged plots are not
                    // marked as modified.
                    void SetAttrIfChanged(string key, object? value)
                    {
                        var text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
                        if (rhinoObj.Attributes.GetUserString(key) != text)
                            rhinoObj.Attributes.SetUserString(key, text);
                    }

                    if (item.Semantics?.Params != null)
                    {
                        var p = item.Semantics.Params;
                        // Params keys are copied to user-string keys with the plot: prefix. A
                        // missing key gives null, which is written as an empty string.
                        SetAttrIfChanged("plot:site_area", p.GetValueOrDefault("area"));
                        SetAttrIfChanged("plot:gfa", p.GetValueOrDefault("gfa"));
                        SetAttrIfChanged("plot:far", p.GetValueOrDefault("far"));
                        SetAttrIfChanged("plot:coverage", p.GetValueOrDefault("plot_coverage"));
                        SetAttrIfChanged("plot:avg_floors", p.GetValueOrDefault("levels"));
                        SetAttrIfChanged("plot:capacity_units", p.GetValueOrDefault("units"));
                        // Committed once per object, after all six strings are set.
                        rhinoObj.CommitChanges();
                    }
                }
                doc.Views.Redraw();
            }
        });

        result.Success = true;
        // Counts only items that received an object id, so failed bakes are excluded.
        result.PlotsCreated = plotItemsToBake.Count(i => i.ObjectId != Guid.Empty);
        result.ClustersCreated = clusterItemsToBake.Count(i => i.ObjectId != Guid.Empty);
        result.ClusterIds = clusterItemsToBake.Where(i => i.ObjectId != Guid.Empty).Select(i => i.ObjectId.ToString()).ToList();

        PanelLogger.LogInfo($"AutoClusterBuildings: Created {result.PlotsCreated} plots and {result.ClustersCreated} cluster areas from {buildings.Count} buildings in {nextClusterId} clusters.");

        // Trigger Cluster Aggregation
        if (result.ClusterIds.Count > 0)
        {
            // Aggregation runs after the plot user strings are written, over the ids of the baked
            // boundaries only.
            var clusterHandler = new ClusterAreaHandler();
            await clusterHandler.HandleComputeClusterAsync(new ComputeClusterRequest { ObjectIds = result.ClusterIds });
        }

        return result;
    }

    /// <summary>
    /// Union-find root of <paramref name="i"/>, compressing the path on the way up.
    /// </summary>
    private static int Find(int i, ref int[] parent)
    {
        while (parent[i] != i)
        {
            // Path halving: each visited node is pointed at its grandparent before stepping up,
            // which shortens later searches.
            parent[i] = parent[parent[i]];
            i = parent[i];
        }
        return i;
    }

    /// <summary>
    /// Joins the union-find sets of <paramref name="a"/> and <paramref name="b"/>.
    /// </summary>
    private static void Union(int a, int b, ref int[] parent)
    {
        int rootA = Find(a, ref parent);
        int rootB = Find(b, ref parent);
        // B's root is attached under A's root with no rank balancing; Find keeps the resulting
        // chains short.
        if (rootA != rootB) parent[rootB] = rootA;
    }
}
