/*
 * Collects building breps inside a closed boundary curve that no plot claims yet, groups those
 * lying near each other, and bakes one rectangular plot curve with computed metrics for each
 * group. Document reads run on the UI thread, grouping uses a union-find over bounding-box
 * proximity, and the boundary's id is finally passed to a cluster handler for its own metrics. The
 * remaining members find plots tied to superplots, cache and record them for deletion, drop cached
 * data for one road, report plot areas in square metres, and build typology parameters from
 * defaults, stored presets or land-use targets. Deletion tracking shares _generatedObjectIds and
 * _plotsToDeleteOnApply under _stateLock, and the road caches use their own locks.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Normero.Core.Domain.Models;
using Normero.Adapter.Rhino.Infrastructure;
using Normero.Core.Infrastructure.Services;
using SemanticPreset = Normero.Features.Semantic.Core.PresetData;
using Normero.Features.Semantic.Contracts;
using Normero.Features.Semantic.Handlers;
using Normero.Features.Systems.Core;
using Normero.Features.Systems.Services;
using Normero.Features.Systems.Visualization;
using Normero.Features.Urban.Services;
using Normero.Features.Systems.Handlers;

namespace Normero.Features.Systems.Implementations;

public partial class SmartPlotsSystem : ISystem
{
    /// <summary>
    /// Auto-cluster plots: process ALL uncovered buildings INSIDE the cluster boundary,
    /// merge buildings lying within a small gap of each other into building groups, and create
    /// one plot per building group.
    /// </summary>
    public async Task<AutoClusterResult> AutoClusterFromCurveAsync(Guid clusterCurveId, double plotMargin = 1.0)
    {
        var result = new AutoClusterResult();

        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            result.Error = "No active document";
            return result;
        }

        // Factor from metres to model units, so metre constants can be written once; in a
        // millimetre model it is 1000, making minBrepHeight 1000.
        var modelUnitScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
        var docTolerance = doc.ModelAbsoluteTolerance;
        var minBrepHeight = 1.0 * modelUnitScale;

        // Find the cluster boundary curve
        Curve? clusterBoundary = null;
        Plane clusterPlane = Plane.WorldXY;

        // Document access happens inside the awaited UI-thread delegate; the captured locals are
        // assigned there and read only after the await returns.
        await RunOnUiThread(() =>
        {
            var rhinoObj = doc.Objects.FindId(clusterCurveId);
            if (rhinoObj?.Geometry is Curve curve && curve.IsValid && curve.IsClosed)
            {
                clusterBoundary = curve;
                // The plane found here is the one IsPointInside later tests each building centroid
                // against.
                curve.TryGetPlane(out clusterPlane);
            }
        });

        // Still null when the id matches nothing, or the object is not a valid closed curve.
        if (clusterBoundary == null)
        {
            result.Error = "Selected object is not a valid closed curve";
            return result;
        }

        // Get existing plot preset IDs for filtering out covered buildings
        var existingPlotIds = SemanticContext.Instance.FindObjectsByPreset("urban", "plots", "2d").ToHashSet();

        // Collect ALL uncovered buildings inside the cluster boundary
        var buildings = new List<(Guid Id, Point3d Center, BoundingBox BBox, double Height)>();

        await RunOnUiThread(() =>
        {
            // Only normal, visible, unlocked breps are enumerated, so hidden or locked buildings
            // are never clustered.
            foreach (var obj in doc.Objects.GetObjectList(new ObjectEnumeratorSettings
            {
                IncludeLights = false,
                IncludeGrips = false,
                NormalObjects = true,
                LockedObjects = false,
                HiddenObjects = false,
                ObjectTypeFilter = ObjectType.Brep
            }))
            {
                if (obj.Geometry is not Brep brep) continue;

                // Skip buildings already assigned to a plot
                if (existingPlotIds.Contains(obj.Id)) continue;

                // A brep counts as a building only when its urban 3d preset has params and the
                // preset id "buildings".
                var preset = SemanticContext.Instance.GetPresetData(obj.Id, "urban", "3d");
                if (preset?.Params == null || preset.PresetId != "buildings") continue;

                // A non-empty plot_id parameter also marks the building as covered, beside the
                // lookup against existing plot objects.
                if (preset.Params.TryGetValue("plot_id", out var plotVal) &&
                    plotVal?.ToString() is string id && !string.IsNullOrEmpty(id))
                    continue;

                // Surface area and area centroid of the whole brep; the centroid feeds the
                // containment test and the area feeds the size filter.
                var area = AreaMassProperties.Compute(brep);
                if (area == null) continue;

                var centroid = area.Centroid;
                double height = 12.0 * modelUnitScale; // default fallback
                // A stored height is parsed with invariant culture and used as given, without unit
                // scaling; otherwise the Z extent of the bounding box is used.
                if (preset.Params.TryGetValue("height", out var hVal) && hVal != null &&
                    double.TryParse(hVal.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var hVal2))
                {
                    height = hVal2;
                }
                else
                {
                    var bbox = brep.GetBoundingBox(true);
                    height = bbox.Max.Z - bbox.Min.Z;
                }

                // Minimum size filter: skip tiny, low breps
                // (~6 m² area / ~1m height threshold).
                var area2 = Math.Abs(area.Area);
                // Both conditions must hold to skip: in a metre model a 5 m² brep 0.5 m tall is
                // dropped, while a 5 m² brep 3 m tall is kept.
                if (area2 < 6.0 * modelUnitScale * modelUnitScale && height < minBrepHeight) continue;

                // Centroids lying on the boundary itself are rejected too, since only a strict
                // Inside result passes.
                if (!IsPointInside(centroid, clusterBoundary, clusterPlane, docTolerance)) continue;

                // The tight bounding box is kept because grouping and footprint sums below work
                // only on boxes.
                buildings.Add((obj.Id, centroid, brep.GetBoundingBox(true), height));
            }
        });

        // An empty selection still reports success, with no plots created.
        if (buildings.Count == 0)
        {
            PanelLogger.LogInfo("AutoClusterFromCurve: No uncovered buildings found inside cluster boundary.");
            result.Success = true;
            return result;
        }

        // Group adjacent buildings within 2m gap (6.56 ft) — buildings are rarely
        // directly adjacent, so allow a small gap before considering them separate.
        var mergeGap = 2.0 * modelUnitScale; // 2m
        // One ISO 8601 round-trip timestamp is shared by every plot baked in this run.
        var now = DateTime.UtcNow.ToString("o");
        var plotItemsToBake = new List<GeometryWithSemantics>();

        // Union-find grouping: propagate through ALL buildings, not just the
        // ones currently adjacent to buildings[i]. This correctly handles
        // chains where building A connects B and C transitively.
        var n = buildings.Count;
        // Each building starts as its own root; parent[x] == x marks a root.
        var parent = Enumerable.Range(0, n).ToArray();

        // Walks parent links to the root without path compression, so a chain is walked in full on
        // each call.
        int FindRoot(int x)
        {
            while (parent[x] != x)
                x = parent[x];
            return x;
        }

        // Hangs b's root under a's root; joining already connected buildings changes nothing.
        void UnionGroups(int a, int b)
        {
            var ra = FindRoot(a);
            var rb = FindRoot(b);
            if (ra != rb)
                parent[rb] = ra;
        }

        // Only union buildings that are within merge distance (O(n²) but fine
        // for typical cluster sizes)
        for (int i = 0; i < n; i++)
        {
            var bbA = buildings[i].BBox;
            for (int j = i + 1; j < n; j++)
            {
                // Each box is widened by mergeGap, so two buildings join when their gap is at most
                // twice mergeGap on both X and Y; in metres, A.Max.X 10 and B.Min.X 13.5 give 12
                // >= 11.5, so a 3.5 m gap still joins. Z is ignored.
                var bbB = buildings[j].BBox;
                // Quick bbox proximity check before union
                if (bbA.Min.X - mergeGap <= bbB.Max.X + mergeGap &&
                    bbA.Max.X + mergeGap >= bbB.Min.X - mergeGap &&
                    bbA.Min.Y - mergeGap <= bbB.Max.Y + mergeGap &&
                    bbA.Max.Y + mergeGap >= bbB.Min.Y - mergeGap)
                {
                    UnionGroups(i, j);
                }
            }
        }

        // Build group dictionary from roots
        var allGroups = new Dictionary<int, List<int>>();
        // Keying by root puts every building into exactly one group.
        for (int i = 0; i < n; i++)
        {
            var root = FindRoot(i);
            if (!allGroups.TryGetValue(root, out var group))
            {
                group = new List<int>();
                allGroups[root] = group;
            }
            group.Add(i);
        }

        PanelLogger.LogInfo($"AutoClusterFromCurve: {buildings.Count} breps merged into {allGroups.Count} building groups");

        foreach (var (_, groupIndices) in allGroups)
        {
            // Compute total bounding box for this building group
            var totalBbox = BoundingBox.Unset;
            double totalFootprintArea = 0.0;
            double totalGfa = 0.0;
            double maxHeight = 0.0;
            double totalFloorHeight = 0.0;
            int floorCount = 0;
            // Floor height of 3 m, expressed in model units.
            var floorHeight = 3.0 * modelUnitScale;

            foreach (var idx in groupIndices)
            {
                var info = buildings[idx];
                var bb = info.BBox;
                var height = info.Height;

                // The box starts Unset, which is invalid, so the first building's box is taken as
                // it is.
                if (totalBbox.IsValid)
                    totalBbox = BoundingBox.Union(totalBbox, bb);
                else
                    totalBbox = bb;

                // Footprint is the XY area of the bounding box, not the true outline, so
                // overlapping boxes are counted twice.
                var footprintArea = (bb.Max.X - bb.Min.X) * (bb.Max.Y - bb.Min.Y);
                // Rounded to the nearest floor with at least one: 10 m gives 3.33, so 3; 1 m gives
                // 0, raised to 1; 13.5 m gives 4.5, which rounds to even, 4.
                var floors = Math.Max(1, (int)Math.Round(height / floorHeight));

                totalFootprintArea += footprintArea;
                totalGfa += footprintArea * floors;
                // Despite its name, this sums floor counts, which are averaged into levels below.
                totalFloorHeight += floors;
                floorCount++;
                if (height > maxHeight) maxHeight = height;
            }

            if (!totalBbox.IsValid) continue;

            // Expand bbox by plotMargin on all sides
            var plotCurve = new PolylineCurve(new[]
            {
                new Point3d(totalBbox.Min.X - plotMargin, totalBbox.Min.Y - plotMargin, 0),
                new Point3d(totalBbox.Max.X + plotMargin, totalBbox.Min.Y - plotMargin, 0),
                new Point3d(totalBbox.Max.X + plotMargin, totalBbox.Max.Y + plotMargin, 0),
                new Point3d(totalBbox.Min.X - plotMargin, totalBbox.Max.Y + plotMargin, 0),
                new Point3d(totalBbox.Min.X - plotMargin, totalBbox.Min.Y - plotMargin, 0)
            });
            // Corners are flattened to Z 0, and plotMargin is applied in model units as given,
            // without metre scaling.
            if (!plotCurve.IsValid || !plotCurve.IsClosed) continue;

            var plotArea = AreaMassProperties.Compute(plotCurve)?.Area ?? 0;
            // Example: footprints 100 and 200 with 3 and 5 floors on a 600 plot give coverage 0.5,
            // GFA 1300, FAR 2.17 and levels 4.
            var avgLevels = floorCount > 0 ? totalFloorHeight / floorCount : 1.0;
            var plotCoverage = plotArea > 0 ? Math.Min(1.0, totalFootprintArea / plotArea) : 0;
            var far = plotArea > 0 ? totalGfa / plotArea : 0.0;
            // Units take the truncated average level count, never below 1.
            var units = Math.Max(1, (int)avgLevels);

            // The plot area is converted to square metres before it is compared with the thresholds.
            // For example, 600 with FAR 2 gives "U".
            var shape = SelectAutoShape(plotArea / (modelUnitScale * modelUnitScale), far);

            // Values are rounded before storage, and the provenance records this routine with the
            // shared timestamp.
            var presetValue = new SemanticPreset
            {
                PresetId = "plots",
                CategoryId = "urban",
                SubCategory = "2d",
                Params = new Dictionary<string, object>
                {
                    { "area", Math.Round(plotArea, 2) },
                    { "perimeter", Math.Round(plotCurve.GetLength(), 2) },
                    { "shape", shape },
                    { "levels", Math.Round(avgLevels, 1) },
                    { "gfa", Math.Round(totalGfa, 2) },
                    { "far", Math.Round(far, 4) },
                    { "plot_coverage", Math.Round(plotCoverage, 4) },
                    { "units", units }
                },
                Meta = new Features.Semantic.Core.PresetMetadata
                {
                    GeneratedBy = new Features.Systems.Core.SystemProvenance
                    {
                        System = "auto_cluster",
                        Version = "1.0",
                        ComputedAt = now
                    }
                }
            };

            plotItemsToBake.Add(new GeometryWithSemantics { Geometry = plotCurve, Semantics = presetValue });
        }

        // No plots to bake — nothing to do
        if (plotItemsToBake.Count == 0)
        {
            // Success is reported even if every group was skipped.
            result.Success = true;
            return result;
        }

        // Bake all new plots with system events suppressed
        using (SystemsOrchestrator.Instance.SuppressEvents())
        {
            // The disposable from SuppressEvents is released only after the bake completes, so
            // suppression spans the whole bake.
            await AdapterLocator.DocumentState.BakeGeometryWithSemanticsAsync(plotItemsToBake);
        }

        result.Success = true;
        // Only items whose ObjectId is non-empty after baking are counted.
        result.PlotsCreated = plotItemsToBake.Count(i => i.ObjectId != Guid.Empty);
        // No new cluster object is made; ClusterIds holds the boundary curve's own id.
        result.ClustersCreated = 0;
        result.ClusterIds = new List<string> { clusterCurveId.ToString() };

        PanelLogger.LogInfo($"AutoClusterFromCurve: Created {result.PlotsCreated} plots inside cluster {clusterCurveId} from {buildings.Count} buildings.");
        
        // Compute metrics for the new cluster
        var clusterHandler = new ClusterAreaHandler();
        // Runs after baking, so the cluster computation follows the creation of the new plots.
        await clusterHandler.HandleComputeClusterAsync(new ComputeClusterRequest
        {
            ObjectIds = result.ClusterIds
        });
        return result;
    }

    private List<Guid> FindPlotsForSuperplots(RhinoDoc doc, IEnumerable<Guid> superplotIds)
    {
        // Set form gives constant-time membership checks during the document scan.
        var superplotIdSet = new HashSet<Guid>(superplotIds);
        var plotsToDelete = new HashSet<Guid>(
            _dependencyGraph.GetPlotsForSuperplots(superplotIds));

        // Fallback: scan document for legacy plots (created before dependency graph existed)
        // that reference the selected superplots via meta
        foreach (var plotId in FindObjectsByPreset("urban", "plots", "2d"))
        {
            // Plots already returned by the dependency graph are not examined again.
            if (plotsToDelete.Contains(plotId))
                continue;

            // Plots without an urban 2d preset cannot carry the inheritance reference and are
            // skipped.
            var preset = SemanticContext.Instance.GetPresetData(plotId, "urban", "2d");
            if (preset == null)
                continue;

            // Check meta.InheritedFrom
            if (preset.Meta?.InheritedFrom != null &&
                Guid.TryParse(preset.Meta.InheritedFrom, out var inheritedFromId) &&
                superplotIdSet.Contains(inheritedFromId))
            {
                // A plot matches when Meta.InheritedFrom parses as a Guid found among the
                // requested superplots.
                plotsToDelete.Add(plotId);
            }
        }

        // The hash set removes duplicates between the graph and the scan; the resulting order is
        // not defined.
        return plotsToDelete.ToList();
    }

    private void CacheAndPreparePlotsForDeletion(RhinoDoc doc, List<Guid> plotsToDelete, IEnumerable<Guid> superplotsToProcess)
    {
        // Cache parameters of plots that will be deleted (for inheritance in re-generated plots)
        foreach (var oldPlotId in plotsToDelete)
        {
            // Parameters are cached only for ids that still resolve to a curve with stored params.
            var oldPlotObj = doc.Objects.FindId(oldPlotId);
            if (oldPlotObj?.Geometry is Curve plotCurve)
            {
                var oldPreset = SemanticContext.Instance.GetPresetData(oldPlotId, "urban", "2d");
                if (oldPreset?.Params is not null)
                {
                    // The centroid is kept with the params, keyed by the old plot id; no entry is
                    // made when Compute returns null.
                    var areaProps = AreaMassProperties.Compute(plotCurve);
                    if (areaProps != null)
                        _parameterCache[oldPlotId] = (areaProps.Centroid, oldPreset.Params);
                }
            }

            // Track deleted plots to avoid re-adding as generic plots
            lock (_stateLock)
            {
                _generatedObjectIds.Add(oldPlotId);
                _plotsToDeleteOnApply.Add(oldPlotId);
            }
        }
    }

    private void InvalidateRoadBufferCache(Guid roadId)
    {
        // Entries are matched on the first key item, and keys are copied to a list first so
        // removal does not alter the collection being enumerated.
        lock (_roadBufferCache)
        {
            foreach (var key in _roadBufferCache.Keys.Where(k => k.Item1 == roadId).ToList())
                _roadBufferCache.Remove(key);
        }
        lock (_roadMetadataLock)
        {
            _cachedRoadMetadata.Remove(roadId);
        }
        // These two maps are cleared outside any lock, unlike the two caches above.
        _roadCrossSections.Remove(roadId);
        _roadVariationZones.Remove(roadId);
    }

    /// <summary>
    /// Gets areas (in m²) of all existing subdivided plots.
    /// </summary>
    public Task<double[]> GetSubdividedPlotAreasAsync(CancellationToken cancellationToken)
    {
        // Plots come from the conduit, not from a document scan.
        var plots = SmartPlotsConduit.Instance.GetAllPlots();
        if (plots == null || plots.Count == 0)
            return Task.FromResult(Array.Empty<double>());

        var unitScale = 1.0;
        var unitDoc = RhinoDoc.ActiveDoc;
        if (unitDoc != null)
            unitScale = RhinoMath.UnitScale(UnitSystem.Meters, unitDoc.ModelUnitSystem);
        // Areas scale by the square of the length factor: in millimetres it is 1,000,000, so
        // 2,500,000 mm² becomes 2.5 m².
        var areaScale = unitScale * unitScale;

        // Failed area computations become 0, and only areas above 1 m² are kept.
        var areas = plots
            .Select(p => (AreaMassProperties.Compute(p.Geometry)?.Area ?? 0) / areaScale)
            .Where(a => a > 1.0)
            .ToArray();

        return Task.FromResult(areas);
    }

    /// <summary>
    /// Reads the typology parameters stored on a plot.
    /// </summary>
    private TypologyParameters? ExtractTypologyFromPlot(Guid plotId, Curve plotCurve, double unitScale = 1.0)
    {
        // Null when the plot has no urban 2d preset or that preset has no params.
        var plotPreset = SemanticContext.Instance.GetPresetData(plotId, "urban", "2d");
        if (plotPreset?.Params == null)
            return null;

        return ExtractTypologyFromPresetParams(plotPreset.Params, unitScale);
    }

    /// <summary>
    /// Auto-selects plot shape based on site area and FAR target.
    /// </summary>
    private static string SelectAutoShape(double siteArea, double farTarget)
    {
        // Checks run in order: 350 m² gives Simple at any FAR, 500 m² with FAR 1.0 skips U and
        // gives L, and 1500 m² with FAR 2 gives Courtyard.
        if (siteArea < 400 || farTarget > 3.0) return "Simple";
        if (siteArea < 800 && farTarget >= 1.5) return "U";
        if (siteArea < 1200) return "L";
        return "Courtyard";
    }

    /// <summary>
    /// Builds typology parameters from user overrides.
    /// </summary>
    private static TypologyParameters BuildDefaultTypology(string shape, double? aptWidth, int? levels, double? plotCoverage,
                                                            double? setbackFront, double? setbackSide, double? setbackRear,
                                                            double? unitHeight, int seed, int? levelVariance = null, double unitScale = 1.0,
                                                            string? villaSubType = null, double? columnOffset = null, double? groundFloorScale = null)
    {
        // Missing overrides fall back to defaults; AptWidth itself stays null while both width
        // bounds become 5.5 m. Levels 5 with variance 1 gives 4 to 6, and levels 1 with variance 2
        // gives 1 to 3 because MinLevel is held at 1.
        var typology = new TypologyParameters
        {
            Shape = shape,
            AptWidth = aptWidth,
            MinAptWidth = aptWidth ?? 5.5 * unitScale,
            MaxAptWidth = aptWidth ?? 5.5 * unitScale,
            UnitHeight = unitHeight ?? 3.0 * unitScale,
            Levels = levels ?? 5,
            MinLevel = Math.Max(1, (levels ?? 5) - (levelVariance ?? 0)),
            MaxLevel = (levels ?? 5) + (levelVariance ?? 0),
            PlotCoverage = plotCoverage ?? 0.60,
            SetbackFront = setbackFront ?? 3.0 * unitScale,
            SetbackSide = setbackSide ?? 2.0 * unitScale,
            SetbackRear = setbackRear ?? 3.0 * unitScale,
            MaxFootprint = 2000 * unitScale * unitScale,
            RndOffset = 0,
            OpeningSide = "longest",
            OpeningEdgeIndex = 0,
            Seed = seed,
            VillaSubType = villaSubType ?? "Townhouse",
            ColumnOffset = columnOffset ?? 0.0,
            GroundFloorScale = groundFloorScale ?? 1.2
        };
        return typology;
    }

    /// <summary>
    /// Builds typology from a land-use target DTO.
    /// Supports apartment shapes and Villa sub-types.
    /// </summary>
    private static TypologyParameters BuildTypologyFromTarget(LandUseTargetDto target, int seed, double unitScale = 1.0)
    {
        // An empty or null shape is treated as Simple.
        var shape = string.IsNullOrEmpty(target.Shape) ? "Simple" : target.Shape;

        // Villas ignore the target's levels, coverage and width and use fixed values; only the
        // sub-type is read.
        if (string.Equals(shape, "Villa", StringComparison.OrdinalIgnoreCase))
        {
            var subType = string.IsNullOrEmpty(target.SubType) ? "Townhouse" : target.SubType;

            // All villa sub-types default to G+1 with tight 5m apt width.

            return new TypologyParameters
            {
                Shape = "Villa",
                Levels = 2,
                MinLevel = 2,
                MaxLevel = 2,
                UnitHeight = 3.0 * unitScale,
                PlotCoverage = 0.35,
                SetbackFront = 3.0 * unitScale,
                SetbackSide = 2.0 * unitScale,
                SetbackRear = 3.0 * unitScale,
                AptWidth = 5.0 * unitScale,
                MinAptWidth = 5.0 * unitScale,
                MaxAptWidth = 5.0 * unitScale,
                MaxFootprint = 2000 * unitScale * unitScale,
                VillaSubType = subType,
                ColumnOffset = 0.0,
                GroundFloorScale = 1.2,
                Seed = seed
            };
        }

        // For apartment buildings
        var levels = target.Levels ?? 5;
        // Apartment defaults are in metres and are scaled by unitScale only in the call below.
        var coverage = target.Coverage ?? 0.45;
        var aptWidth = target.AptWidth ?? 5.5;
        var levelVariance = target.LevelVariance ?? 1;

        var setbackFront = 5.0;
        var setbackSide = 10.0;
        var setbackRear = 5.0;

        // Courtyards get 4 m front and rear setbacks, and coverage is raised to at least 0.5, so a
        // target of 0.45 becomes 0.5.
        if (string.Equals(shape, "Courtyard", StringComparison.OrdinalIgnoreCase))
        {
            setbackFront = 4.0;
            setbackRear = 4.0;
            coverage = Math.Max(coverage, 0.50);
        }

        // Unit height is fixed at 3 m here, and the villa-specific arguments keep their defaults.
        return BuildDefaultTypology(shape,
            aptWidth * unitScale, levels, coverage,
            setbackFront * unitScale, setbackSide * unitScale, setbackRear * unitScale, 3.0 * unitScale,
            seed: seed, levelVariance: levelVariance, unitScale: unitScale);
    }

    /// <summary>
    /// True when the point lies strictly inside the closed curve; points on the boundary do not
    /// count.
    /// </summary>
    private static bool IsPointInside(Point3d point, Curve boundary, Plane plane, double tolerance)
    {
        // Only PointContainment.Inside passes; any other result returns false.
        return boundary.Contains(point, plane, tolerance) == PointContainment.Inside;
    }
}
