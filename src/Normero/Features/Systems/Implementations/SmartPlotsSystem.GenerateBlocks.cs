/*
 * Builds building blocks for plots and computes metrics for each plot. Plots come from one of four
 * sources, tried in order: cached plots passed in by the caller, goal-driven subdivision from
 * land-use targets, the preview conduit, or the last committed subdivision results. Manual
 * typology plots from the document are then added. Each plot's typology is adjusted by land-use
 * allocation, panel overrides, seeds, a feasibility check and villa side-setback rules. The plots
 * are then handed to UrbanContext for block generation. Manual breps are matched to plots by plan
 * containment and feed the metrics. The results are either only measured, pushed to the preview
 * conduit, or baked into the Rhino document with a FAR check. Rhino document and subdivision work
 * is routed through RunOnUiThread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Normero.Adapter.Rhino.Infrastructure;
using Normero.Core.Domain.Models;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Contracts;
using Normero.Features.Semantic.Core;
using Normero.Features.Systems.Core;
using Normero.Features.Systems.Handlers;
using Normero.Features.Systems.Services;
using Normero.Features.Systems.Visualization;
using Normero.Features.Urban.Contracts;
using Normero.Features.Urban.Services;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Normero.Features.Systems.Implementations;

public partial class SmartPlotsSystem : Normero.Features.Systems.Core.ISystem
{
    /// <summary>
    /// Returns a summary with Success false only when there is no active document or no plot ends
    /// up with a typology. Otherwise Success is true even if every plot failed, with failures
    /// reported through ErrorCount and Diagnostics. Length arguments are in metres and are scaled
    /// to model units with blockUnitScale.
    /// </summary>
    public async Task<BlockGenerationSummary?> GenerateBlocksAsync(
        double? maxHeightOverride = null,
        double? minSetbackOverride = null,
        int? seedOverride = null,
        bool metricsOnly = false,
        bool outputToConduit = false,
        IProgress<BlockGenerationProgress>? progress = null,
        CancellationToken cancellationToken = default,
        LandUseTargetDto[]? landUseTargets = null,
        string? defaultShape = null,
        double? defaultAptWidth = null,
        int? defaultLevels = null,
        double? defaultPlotCoverage = null,
        double? defaultSetbackFront = null,
        double? defaultSetbackSide = null,
        double? defaultSetbackRear = null,
        double? defaultUnitHeight = null,
        int? defaultLevelVariance = null,
        double? defaultFarTarget = null,
        // People-first design params
        List<PlotWithTypology>? cachedPlots = null,
        string? defaultVillaSubType = null,
        double? defaultColumnOffset = null,
        double? defaultGroundFloorScale = null)
    {
        var doc = RhinoDoc.ActiveDoc;
        // Nothing is gathered or written when no document is open.
        if (doc == null) return new BlockGenerationSummary { Success = false, Error = "No active document", Diagnostics = new[] { "No active document" } };

        var plotsWithTypology = new List<PlotWithTypology>();
        // Factor from metres to model units, for example 1000 in a millimetre model. Areas use its
        // square, so 1 m² becomes 1,000,000 there.
        double blockUnitScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

        LogPlots($"GenerateBlocksAsync START: Mode={OutputMode}, IsEnabled={IsEnabled}, maxHeight={maxHeightOverride}, minSetback={minSetbackOverride}, seed={seedOverride}, unitScale={blockUnitScale}", "BlockGen", "start");

        // Use cached plots from evolution loop — skip orchestrator subdivision + preview mode
        if (cachedPlots != null && cachedPlots.Count > 0)
        {
            LogPlots($"GenerateBlocksAsync: Using {cachedPlots.Count} cached plots (skipping subdivision)", "BlockGen", "cached");
            foreach (var cp in cachedPlots)
            {
                // Each record is copied with its own duplicate boundary and front edge, so the
                // gathered list holds curve objects separate from the caller's list.
                plotsWithTypology.Add(cp with { Boundary = cp.Boundary.DuplicateCurve(), FrontEdge = cp.FrontEdge?.DuplicateCurve() });
            }
        }
        // Goal-driven subdivision via the orchestrator
        else if (landUseTargets != null && landUseTargets.Length > 0 && IsEnabled)
        {
            // Weighted average plot size over the targets. A target in "count" mode weighs by its
            // Value, and any other mode weighs as one plot. Targets with no positive PlotArea are
            // ignored entirely.
            double totalArea = 0, totalCount = 0;
            foreach (var t in landUseTargets)
            {
                double count = string.Equals(t.Mode, "count", StringComparison.OrdinalIgnoreCase) ? t.Value : 1.0;
                if (t.PlotArea > 0)
                {
                    totalArea += t.PlotArea * count;
                    totalCount += count;
                }
            }

            // Example: count targets of 3 × 400 m² and 2 × 900 m² give totalArea 3000 and
            // totalCount 5, so the average is 600 m² and targetPlotCount is 5. With no usable
            // target both stay 0.
            double avgPlotAreaM2 = totalCount > 0 ? totalArea / totalCount : 0;
            double avgPlotAreaDocUnits = avgPlotAreaM2 * blockUnitScale * blockUnitScale;
            int targetPlotCount = (int)Math.Round(totalCount);

            LogPlots($"GenerateBlocksAsync: Goals mode — avgPlotArea={avgPlotAreaM2:F1}m² ({avgPlotAreaDocUnits:F1} doc units²), targetPlots={targetPlotCount}", "BlockGen", "goals");

            // A fixed value of 20, handed to the gather step together with whether any target asks
            // for the Villa shape.
            double villaMinLotWidth = 20;
            bool hasVillaTarget = landUseTargets.Any(t => string.Equals(t.Shape, "Villa", StringComparison.OrdinalIgnoreCase));

            // Contexts are gathered on the UI thread with the goal's plot area, plot count and villa
            // lot width set over the system parameters, which are restored afterwards.
            var goalsResults = await RunOnUiThread(() =>
                GatherContextsWithGoalOverrides(doc, avgPlotAreaM2, targetPlotCount, hasVillaTarget, villaMinLotWidth));

            // An empty gather leaves this branch with no plots, and the method then returns the
            // "No plots with typology" failure unless manual plots are found.
            if (goalsResults != null && goalsResults.Count > 0)
            {
                // Read once here so the parallel subdivision tasks do not each query the document.
                var tolerance = doc.ModelAbsoluteTolerance;
                // Each superplot is subdivided in parallel with the overridden parameters.
                var goalsSubResults = await Task.WhenAll(goalsResults.Select(ctx => ComputeSuperplotResultAsync(ctx, tolerance)));

                LogPlots($"GenerateBlocksAsync: Goals subdivision produced {goalsSubResults.Sum(r => r.Plots.Count)} plots from {goalsSubResults.Length} superplots", "BlockGen", "goals");

                // Default typology for goal-derived plots
                var fallbackTypology = BuildDefaultTypology(
                    "Simple", null, null, null, null, null, null, null,
                    seedOverride ?? 1, null, blockUnitScale);

                foreach (var result in goalsSubResults)
                {
                    foreach (var plot in result.Plots)
                    {
                        // Plots without geometry are dropped. Plots without an object id get a
                        // fresh Guid, which will not match any document object.
                        if (plot.Geometry != null)
                        {
                            plotsWithTypology.Add(new PlotWithTypology
                            {
                                PlotId = plot.ObjectId != Guid.Empty ? plot.ObjectId : Guid.NewGuid(),
                                Boundary = plot.Geometry.DuplicateCurve(),
                                FrontEdge = plot.FrontEdge?.DuplicateCurve(),
                                Typology = fallbackTypology,
                                NearestRoadHalfWidth = plot.NearestRoadHalfWidth,
                                SolarOrientationScore = plot.Metrics?.SolarOrientationScore ?? 0
                            });
                        }
                    }
                }
                // The subdivision is written to the document before block generation, but only
                // when this is not a metrics-only run.
                if (!metricsOnly)
                {
                    await RunOnUiThread(() => ApplyResultsToDocument(doc, goalsSubResults));
                }
            }
        }
        else if (IsEnabled && OutputMode == PlotOutputMode.Preview)
        {
            // Preview mode: read current conduit state (actual preview lots)
            var conduitPlots = SmartPlotsConduit.Instance.GetAllPlots();
            // Each conduit plot gets its typology from the first of three sources that applies:
            // its stored preset parameters, then the caller's default shape, then an automatic
            // shape chosen from its area.
            LogPlots($"GenerateBlocksAsync: Preview mode, {conduitPlots.Count} conduit plots", "BlockGen", "gather");
            foreach (var plot in conduitPlots)
            {
                // Use per-plot typology params if available
                TypologyParameters? plotTypology = null;
                // Preset parameters take precedence over the default* arguments. Only the shape,
                // and for villas the three villa fields, are replaced from the caller's arguments.
                if (plot.PresetParameters != null && plot.PresetParameters.Count > 0)
                {
                    plotTypology = ExtractTypologyFromPresetParams(plot.PresetParameters, blockUnitScale);
                    // Apply orchestrator/overall shape as global override —
                    // without this, setback/levels in plotTypology correspond to
                    // the shape stored in PresetParameters, not the shape being
                    // evaluated by the evolution loop or UI sliders.
                    if (plotTypology != null && !string.IsNullOrEmpty(defaultShape) &&
                        !string.Equals(plotTypology.Shape, defaultShape, StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: a preset typology of shape "Slab" with defaultShape "Villa"
                        // becomes a Villa. It keeps the preset's setbacks and levels, and takes
                        // the villa subtype from the argument, then the preset, then "Townhouse".
                        plotTypology = plotTypology with { Shape = defaultShape };
                        if (string.Equals(defaultShape, "Villa", StringComparison.OrdinalIgnoreCase))
                        {
                            plotTypology = plotTypology with
                            {
                                VillaSubType = defaultVillaSubType ?? plotTypology.VillaSubType ?? "Townhouse",
                                ColumnOffset = defaultColumnOffset ?? plotTypology.ColumnOffset,
                                GroundFloorScale = defaultGroundFloorScale ?? plotTypology.GroundFloorScale
                            };
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(defaultShape))
                {
                    // No conduit params — build from orchestrator params
                    plotTypology = BuildDefaultTypology(
                        defaultShape, defaultAptWidth * blockUnitScale, defaultLevels, defaultPlotCoverage,
                        defaultSetbackFront * blockUnitScale, defaultSetbackSide * blockUnitScale, defaultSetbackRear * blockUnitScale,
                        defaultUnitHeight * blockUnitScale, seedOverride ?? 1, defaultLevelVariance, blockUnitScale,
                        defaultVillaSubType, defaultColumnOffset, defaultGroundFloorScale);
                }
                else if (plot.Geometry != null)
                {
                    // Last resort: compute from geometry area + farTarget auto-heuristic
                    var area = AreaMassProperties.Compute(plot.Geometry)?.Area ?? 0;
                    // Without a shape or preset, the shape is chosen from plot area and the FAR
                    // target, with 1.5 as the default target. The area is converted to square metres.
                    var shape = SelectAutoShape(area / (blockUnitScale * blockUnitScale), defaultFarTarget ?? 1.5);
                    // The default* arguments are nullable. Multiplying a missing one by the unit
                    // scale stays null, so BuildDefaultTypology receives null for it.
                    plotTypology = BuildDefaultTypology(
                        shape, defaultAptWidth * blockUnitScale, defaultLevels, defaultPlotCoverage,
                        defaultSetbackFront * blockUnitScale, defaultSetbackSide * blockUnitScale, defaultSetbackRear * blockUnitScale,
                        defaultUnitHeight * blockUnitScale, seedOverride ?? 1, defaultLevelVariance, blockUnitScale,
                        defaultVillaSubType, defaultColumnOffset, defaultGroundFloorScale);
                }

                // A plot with no typology, or with no geometry, is left out of generation.
                if (plotTypology != null && plot.Geometry != null)
                {
                    double nearestRoadHalfWidth = 0;
                    // The road half-width is taken only when the stored value is a double. Any
                    // other stored type leaves it at 0.
                    if (plot.PresetParameters != null && plot.PresetParameters.TryGetValue("nearest_road_half_width", out var rhwObj) && rhwObj is double rhw)
                    {
                        nearestRoadHalfWidth = rhw;
                    }
                    // The solar score is computed for the plot alone, with empty neighbour curve
                    // and id lists.
                    double solarScore = UrbanMetricsService.Instance.Calculate(
                        plot.Geometry, new List<Curve>(), new List<Guid>(), 0.01, 1.0, null)
                        .SolarOrientationScore;

                    // Preview plots get a new id on every call. This is why manual plots are also
                    // filtered by centroid further down, not only by id.
                    plotsWithTypology.Add(new PlotWithTypology
                    {
                        PlotId = Guid.NewGuid(),
                        Boundary = plot.Geometry.DuplicateCurve(),
                        FrontEdge = plot.FrontEdge?.DuplicateCurve(),
                        Typology = plotTypology,
                        NearestRoadHalfWidth = nearestRoadHalfWidth,
                        SolarOrientationScore = solarScore
                    });
                }
            }
        }
        else if (IsEnabled && _lastComputedResults != null)
        {
            // Non-preview mode with results: extract typology from committed plots
            foreach (var result in _lastComputedResults)
            {
                // Committed plots are matched back to their document object so
                // ExtractTypologyFromPlot can read that object's stored typology.
                foreach (var plot in result.Plots)
                {
                    // If ObjectId is empty, resolve it from Rhino objects by matching geometry
                    var plotId = plot.ObjectId != Guid.Empty ? plot.ObjectId : Guid.NewGuid();
                    // An empty ObjectId is resolved by centroid distance against every urban/2d
                    // plot object. The first object within 1 m (scaled to model units) wins, and
                    // without a match the random Guid stays.
                    if (plot.ObjectId == Guid.Empty)
                    {
                        // Try to find the matching object in the document
                        foreach (var objId in FindObjectsByPreset("urban", "plots", "2d"))
                        {
                            var obj = doc.Objects.FindId(objId);
                            if (obj?.Geometry is not Curve crv) continue;
                            var objCentroid = AreaMassProperties.Compute(crv)?.Centroid ?? Point3d.Origin;
                            var plotCentroid = AreaMassProperties.Compute(plot.Geometry)?.Centroid ?? Point3d.Origin;
                            if (objCentroid.DistanceTo(plotCentroid) < 1.0 * blockUnitScale)
                            {
                                plotId = objId;
                                break;
                            }
                        }
                    }

                    // Plots whose typology cannot be extracted are skipped.
                    var typology = ExtractTypologyFromPlot(plotId, plot.Geometry, blockUnitScale);
                    if (typology != null)
                    {
                        plotsWithTypology.Add(new PlotWithTypology
                        {
                            PlotId = plotId,
                            Boundary = plot.Geometry,
                            FrontEdge = plot.FrontEdge,
                            Typology = typology,
                            SolarOrientationScore = plot.Metrics?.SolarOrientationScore ?? 0
                        });
                    }
                }
            }
        }

        // Also collect standalone manual plots that aren't already in plotsWithTypology.
        var alreadyIncluded = new HashSet<Guid>(plotsWithTypology.Select(p => p.PlotId));
        // Kept in step with alreadyIncluded. FindManualPlotsWithTypology adds to both, so manual
        // plots repeated in the document are also caught.
        var alreadyCentroids = plotsWithTypology.Select(p => AreaMassProperties.Compute(p.Boundary)?.Centroid ?? Point3d.Origin).ToList();
        // RunOnUiThread required: FindObjectsByPreset calls doc.Objects.FindId which asserts main thread
        var manualPlots = await RunOnUiThread(() => FindManualPlotsWithTypology(doc, blockUnitScale, alreadyIncluded, alreadyCentroids));
        plotsWithTypology.AddRange(manualPlots);
        if (manualPlots.Count > 0)
        {
            LogPlots($"GenerateBlocksAsync: Added {manualPlots.Count} standalone manual plots with typology", "BlockGen", "gather");
        }

        LogPlots($"GenerateBlocksAsync: {plotsWithTypology.Count} plots with typology", "BlockGen", "typology");
        foreach (var p in plotsWithTypology)
        {
            var area = AreaMassProperties.Compute(p.Boundary)?.Area ?? 0;
            LogPlots($"  Plot {p.PlotId:N}: area={area:F1}m², shape={p.Typology.Shape}, levels={p.Typology.MinLevel}-{p.Typology.MaxLevel}, setbacks=F{p.Typology.SetbackFront}/S{p.Typology.SetbackSide}/R{p.Typology.SetbackRear}", "BlockGen", "typology");
        }

        // Nothing has been generated or written at this point, apart from the goal subdivision
        // when it ran without metricsOnly.
        if (plotsWithTypology.Count == 0)
        {
            LogPlots("GenerateBlocksAsync: No plots with typology — aborting", "BlockGen", "abort");
            return new BlockGenerationSummary
            {
                Success = false,
                Error = "No plots with typology assigned. Assign typologies to plots first.",
                Diagnostics = new[] { "No plots with typology assigned. Assign typologies to plots first." }
            };
        }

        // Capture cached plots before land-use allocation (which may modify the list)
        List<PlotWithTypology>? cachedPlotsForEvolution = null;
        // The snapshot is taken only on a metrics-only goal run that did not itself start from
        // cached plots. Its copies reflect the typology before allocation and before overrides,
        // and can be passed in as cachedPlots on a later call.
        if (metricsOnly && landUseTargets != null && landUseTargets.Length > 0 && cachedPlots == null)
        {
            cachedPlotsForEvolution = plotsWithTypology
                .Select(p => p with { Boundary = p.Boundary.DuplicateCurve(), FrontEdge = p.FrontEdge?.DuplicateCurve() })
                .ToList();
        }

        // --- Land-Use Allocation: assign each plot a target zone based on user specification ---
        var allocationDiagnostics = new List<string>();
        if (landUseTargets != null && landUseTargets.Length > 0)
        {
            // The allocation returns a new list and may change the plots' typologies. Its messages
            // start the Diagnostics list of the summary.
            plotsWithTypology = AllocateLandUseTargets(
                plotsWithTypology, landUseTargets, seedOverride ?? 1, blockUnitScale, allocationDiagnostics);
            LogPlots($"GenerateBlocksAsync: Land-use allocation complete, {allocationDiagnostics.Count} diagnostics", "BlockGen", "allocation");
        }

        // Apply overrides from panel if provided
        if (maxHeightOverride.HasValue || minSetbackOverride.HasValue)
        {
            // maxHeightOverride is a height in metres, turned into levels using each plot's
            // UnitHeight in model units. For example, 21 with a unit height of 3 gives 7 levels. One
            // setback override, in metres, sets front, side and rear.
            plotsWithTypology = plotsWithTypology.Select(p => maxHeightOverride.HasValue || minSetbackOverride.HasValue
                ? p with {
                    Typology = p.Typology with {
                        MaxLevel = maxHeightOverride.HasValue ? (int)Math.Round(maxHeightOverride.Value * blockUnitScale / p.Typology.UnitHeight) : p.Typology.MaxLevel,
                        SetbackFront = minSetbackOverride * blockUnitScale ?? p.Typology.SetbackFront,
                        SetbackSide = minSetbackOverride * blockUnitScale ?? p.Typology.SetbackSide,
                        SetbackRear = minSetbackOverride * blockUnitScale ?? p.Typology.SetbackRear
                    }
                }
                : p).ToList();
        }

        // Apply seed override
        if (seedOverride.HasValue)
        {
            // Seeds rise with list position, for example an override of 7 gives 7, 8, 9 for three
            // plots, so reordering plots changes which plot gets which seed.
            plotsWithTypology = plotsWithTypology.Select((p, i) => p with {
                Typology = p.Typology with { Seed = seedOverride.Value + i }
            }).ToList();
        }

        // Validate each plot's typology against its actual geometry
        foreach (var plot in plotsWithTypology)
        {
            // The check only records diagnostics. Infeasible plots are still sent to block
            // generation.
            var result = TypologyFeasibilityValidator.Validate(new TypologyFeasibilityValidator.Input(
                plot.Boundary, plot.Typology.Shape,
                plot.Typology.SetbackFront, plot.Typology.SetbackSide, plot.Typology.SetbackRear,
                plot.Typology.AptWidth, plot.Typology.PlotCoverage, plot.FrontEdge),
                doc.ModelAbsoluteTolerance, blockUnitScale);
            // A result marked invalid but with no reasons adds nothing.
            if (!result.Valid && result.Reasons.Count > 0)
            {
                allocationDiagnostics.Add($"Plot {plot.PlotId}: typology not feasible — {string.Join("; ", result.Reasons)}");
            }
        }

        // Villa adjacency pattern: detect side edges shared between villa plots
        // and drop the side setback on the attached side(s).
        var villaIndices = plotsWithTypology
            .Select((p, idx) => (Plot: p, Index: idx))
            .Where(x => string.Equals(x.Plot.Typology.Shape, "Villa", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Villa plots only: neighbours are found on each plot's left and right, and side setbacks
        // are then set per subtype. The indices in leftNeighbor and rightNeighbor refer to
        // villaIndices, not to plotsWithTypology.
        if (villaIndices.Count >= 1)
        {
            // A neighbour slot holds -1 when no neighbour was found, which this test rejects.
            bool HasVillaNeighbor(int neighbor) => neighbor >= 0 && neighbor < villaIndices.Count;

            var villaTolerance = doc.ModelAbsoluteTolerance;
            // Shared stretches shorter than 0.5 m do not count as adjacency.
            var minSharedLength = 0.5 * blockUnitScale;
            var leftNeighbor = new int[villaIndices.Count];
            var rightNeighbor = new int[villaIndices.Count];
            Array.Fill(leftNeighbor, -1);
            Array.Fill(rightNeighbor, -1);
            var villaPlanes = new Plane[villaIndices.Count];
            var villaBoxes = new BoundingBox[villaIndices.Count];

            // Orient each villa plot so its X axis runs along the longer side
            for (int v = 0; v < villaIndices.Count; v++)
            {
                var villa = villaIndices[v].Plot;
                // After the optional swap below, the plane's X axis spans the longer extent, and
                // "left" and "right" mean the low and high halves along X in plane coordinates.
                var plane = BlockGeneratorService.ComputePCAOrientedPlanePublic(villa.Boundary, villaTolerance);
                var box = villa.Boundary.GetBoundingBox(plane);
                // Swapping the axes of Plane(origin, x, y) makes the old Y the new X. The box is
                // then recomputed in that plane.
                if (Math.Abs(box.Diagonal.Y) > Math.Abs(box.Diagonal.X))
                {
                    plane = new Plane(plane.Origin, plane.YAxis, plane.XAxis);
                    box = villa.Boundary.GetBoundingBox(plane);
                }
                villaPlanes[v] = plane;
                villaBoxes[v] = box;
            }

            // Each unordered pair of villas is tested once, and both plots' neighbour slots are
            // filled from the one test.
            for (int i = 0; i < villaIndices.Count; i++)
            {
                var plotA = villaIndices[i].Plot;
                for (int j = i + 1; j < villaIndices.Count; j++)
                {
                    var plotB = villaIndices[j].Plot;
                    // Quick rejection before the exact overlap test. The pair goes on if a corner
                    // of either box lies in the other, with A grown by five tolerances. Failing
                    // that, it goes on only if B's box centre lies within A's grown box plus 2 m
                    // more.
                    var boxA = plotA.Boundary.GetBoundingBox(true);
                    var boxB = plotB.Boundary.GetBoundingBox(true);
                    boxA.Inflate(villaTolerance * 5.0);
                    if (!boxA.Contains(boxB.Min) && !boxA.Contains(boxB.Max) && !boxB.Contains(boxA.Min) && !boxB.Contains(boxA.Max))
                    {
                        var nearBox = boxA;
                        nearBox.Inflate(2.0 * blockUnitScale);
                        if (!nearBox.Contains(boxB.Center)) continue;
                    }

                    // Pairs sharing less than minSharedLength of boundary are skipped before the
                    // more costly overlap intersection.
                    if (UrbanContext.Instance.SharedBoundaryLength(plotA.Boundary, plotB.Boundary, villaTolerance) < minSharedLength) continue;

                    // Only overlap events describe a shared edge, while point crossings are
                    // ignored. When several overlaps are found, each later one overwrites the
                    // neighbour slot set by an earlier one.
                    foreach (var ev in Intersection.CurveCurve(plotA.Boundary, plotB.Boundary, villaTolerance, villaTolerance))
                    {
                        if (!ev.IsOverlap) continue;
                        var shared = plotA.Boundary.Trim(ev.OverlapA);
                        if (shared == null) continue;
                        var dir = shared.PointAtEnd - shared.PointAtStart;
                        if (dir.Length < villaTolerance) continue;
                        dir.Unitize();
                        var alongX = Math.Abs(dir * villaPlanes[i].XAxis);
                        // Only edges running along the plot depth are side edges
                        if (Math.Abs(dir * villaPlanes[i].YAxis) < alongX) continue;

                        // The midpoint of the shared edge is projected into each plot's own plane.
                        // It is a left neighbour if its X parameter is below the centre of that
                        // plot's box along X, otherwise a right neighbour.
                        var mid = shared.PointAtNormalizedLength(0.5);
                        villaPlanes[i].ClosestParameter(mid, out double sA, out _);
                        var midA = (villaBoxes[i].Min.X + villaBoxes[i].Max.X) / 2.0;
                        if (sA < midA) leftNeighbor[i] = j; else rightNeighbor[i] = j;

                        villaPlanes[j].ClosestParameter(mid, out double sB, out _);
                        var midB = (villaBoxes[j].Min.X + villaBoxes[j].Max.X) / 2.0;
                        if (sB < midB) leftNeighbor[j] = i; else rightNeighbor[j] = i;
                    }
                }
            }

            // Second pass: the setbacks are written back at each villa's original index in
            // plotsWithTypology.
            for (int v = 0; v < villaIndices.Count; v++)
            {
                var (villa, plotIndex) = villaIndices[v];
                // A missing subtype is treated as Townhouse, and any subtype that is neither
                // Detached nor SemiDetached also takes the Townhouse branch.
                var subType = villa.Typology.VillaSubType ?? "Townhouse";
                var side = villa.Typology.SetbackSide;
                if (string.Equals(subType, "Detached", StringComparison.OrdinalIgnoreCase))
                {
                    // Detached villas keep their full side setback on both sides whatever their
                    // neighbours, and SetbackSide itself is left unchanged.
                    plotsWithTypology[plotIndex] = villa with { Typology = villa.Typology with { SetbackSideLeft = side, SetbackSideRight = side } };
                    PanelLogger.LogDebug($"Villa pattern: plot {villa.PlotId:N} → Detached (setL={side:F1} setR={side:F1})");
                }
                else if (string.Equals(subType, "SemiDetached", StringComparison.OrdinalIgnoreCase))
                {
                    bool hasLeft = HasVillaNeighbor(leftNeighbor[v]);
                    bool hasRight = HasVillaNeighbor(rightNeighbor[v]);
                    double left, right;
                    // At most one side is attached, with left preferred. Example with side 3:
                    // neighbours on both sides give left 0 and right 3, and a right neighbour
                    // alone gives left 3 and right 0.
                    if (hasLeft && hasRight) { left = 0; right = side; }
                    else if (hasLeft) { left = 0; right = side; }
                    else if (hasRight) { left = side; right = 0; }
                    else { left = side; right = side; }

                    // SetbackSide becomes the smaller of the two, so any attached plot reports 0
                    // there.
                    plotsWithTypology[plotIndex] = villa with { Typology = villa.Typology with { SetbackSide = Math.Min(left, right), SetbackSideLeft = left, SetbackSideRight = right } };
                    var attached = left == 0 ? "left" : right == 0 ? "right" : "none";
                    PanelLogger.LogDebug($"Villa pattern: plot {villa.PlotId:N} → SemiDetached (attached={attached}, setL={left:F1} setR={right:F1})");
                }
                else
                {
                    bool hasLeft = HasVillaNeighbor(leftNeighbor[v]);
                    bool hasRight = HasVillaNeighbor(rightNeighbor[v]);
                    // Townhouses drop the setback on every side that has a villa neighbour.
                    // Example with side 2: a left neighbour only gives left 0 and right 2, logged
                    // as an end_unit.
                    var left = hasLeft ? 0.0 : side;
                    var right = hasRight ? 0.0 : side;

                    plotsWithTypology[plotIndex] = villa with { Typology = villa.Typology with { SetbackSide = Math.Min(left, right), SetbackSideLeft = left, SetbackSideRight = right } };
                    var role = left > 0 && right > 0 ? "isolated" : left > 0 || right > 0 ? "end_unit" : "attached";
                    PanelLogger.LogDebug($"Villa pattern: plot {villa.PlotId:N} → Townhouse({role}) " + $"(adjL={leftNeighbor[v]} adjR={rightNeighbor[v]} setL={left:F1} setR={right:F1})");
                }
            }
        }

        // All plots go to generation in one call, with the caller's progress and cancellation
        // passed through.
        var results = await UrbanContext.Instance.GenerateBlocksAsync(
            plotsWithTypology,
            progress: progress,
            cancellationToken: cancellationToken,
            unitScale: blockUnitScale);

        var successCount = results.Count(r => r.Success);
        var failCount = results.Count(r => !r.Success);
        LogPlots($"GenerateBlocksAsync: BlockGeneratorService returned {results.Count} results ({successCount} success, {failCount} fail)", "BlockGen", "results");

        // Log detailed failure/fallback diagnostics
        int persistSuccess = 0, persistFail = 0, persistFallback = 0;
        // A failure without error text is not counted or reported here. A success with a
        // FallbackReason is counted as a fallback, not as a success.
        foreach (var r in results)
        {
            if (!r.Success && !string.IsNullOrEmpty(r.Error))
            {
                allocationDiagnostics.Add($"Plot {r.PlotId}: {r.Error}");
                LogPlots($"  FAIL Plot {r.PlotId:N}: {r.Error}", "BlockGen", "results");
                persistFail++;
            }
            else if (r.Success && !string.IsNullOrEmpty(r.FallbackReason))
            {
                allocationDiagnostics.Add($"Plot {r.PlotId}: fell back to simple — {r.FallbackReason}");
                LogPlots($"  FALLBACK Plot {r.PlotId:N}: {r.FallbackReason}", "BlockGen", "results");
                persistFallback++;
            }
            else if (r.Success)
            {
                persistSuccess++;
            }
        }
        PanelLogger.LogSmartPlotsGeo($"BlockGen result: total={results.Count} success={persistSuccess} fallback={persistFallback} fail={persistFail}", "BlockGen", "summary");

        // Log per-plot detail
        foreach (var p in plotsWithTypology)
        {
            var plotArea = AreaMassProperties.Compute(p.Boundary)?.Area ?? 0;
            // Results are matched back to plots by PlotId. A plot with no result logs success
            // false and 0 blocks.
            var result = results.FirstOrDefault(r => r.PlotId == p.PlotId);
            PanelLogger.LogSmartPlotsGeo(
                $"Plot {p.PlotId:N}: area={plotArea / (blockUnitScale * blockUnitScale):F0}m² shape={p.Typology.Shape} " +
                $"levels={p.Typology.MinLevel}-{p.Typology.MaxLevel} coverage={p.Typology.PlotCoverage:F2} " +
                $"setbacks=F{p.Typology.SetbackFront / blockUnitScale:F1}/S{p.Typology.SetbackSide / blockUnitScale:F1}/R{p.Typology.SetbackRear / blockUnitScale:F1} " +
                $"success={result?.Success ?? false} blocks={result?.Blocks?.Count ?? 0}",
                "BlockGen", "plot_detail");
        }

        // Collect manual breps from the document
        var docBreps = new List<(Guid ObjectId, Point3d Centroid, double FootprintArea, double Height, double FloorHeight)>();
        // Existing breps in the document are collected on the UI thread. Each entry holds its id,
        // centroid, footprint area, height and floor height.
        await RunOnUiThread(() => CollectDocumentBreps(doc, blockUnitScale, docBreps));

        // Build spatial index mapping each plot to manual brep objects via containment.
        var manualBrepsByPlot = new Dictionary<Guid, List<ManualBrepInfo>>();
        var worldPlane = Plane.WorldXY;
        var containmentTolerance = doc.ModelAbsoluteTolerance;

        // Each item's id in the tree is its index in plotsArray, which has the same order as
        // plotsWithTypology. Boxes are flattened to Z = 0 so the index works in plan.
        var rtree = new RTree();
        var plotsArray = new List<PlotWithTypology>(plotsWithTypology.Count);
        for (int i = 0; i < plotsWithTypology.Count; i++)
        {
            var bbox = plotsWithTypology[i].Boundary.GetBoundingBox(true);
            rtree.Insert(new BoundingBox(bbox.Min.X, bbox.Min.Y, 0, bbox.Max.X, bbox.Max.Y, 0), i);
            plotsArray.Add(plotsWithTypology[i]);
        }

        foreach (var brep in docBreps)
        {
            // The search uses a zero-size box at the centroid, taken at Z = 0, so candidates are
            // plots whose bounding box, also taken at Z = 0, contains it in plan, whatever the
            // plot's elevation. An exact containment test follows.
            var searchBox = new BoundingBox(brep.Centroid, brep.Centroid);
            var candidateIndices = new List<int>();
            // The search callback collects the id of every plot box that contains the search box.
            rtree.Search(searchBox, (sender, args) => candidateIndices.Add(args.Id));

            foreach (var idx in candidateIndices)
            {
                var plot = plotsArray[idx];
                // Containment is tested on the world XY plane, so it is a plan test.
                if (plot.Boundary.Contains(brep.Centroid, worldPlane, containmentTolerance) == PointContainment.Inside)
                {
                    if (!manualBrepsByPlot.TryGetValue(plot.PlotId, out var manualList))
                    {
                        manualList = new List<ManualBrepInfo>();
                        manualBrepsByPlot[plot.PlotId] = manualList;
                    }
                    manualList.Add(new ManualBrepInfo
                    {
                        ObjectId = brep.ObjectId,
                        FootprintArea = brep.FootprintArea,
                        Height = brep.Height,
                        Centroid = brep.Centroid,
                        FloorHeight = brep.FloorHeight
                    });
                    // A brep is assigned to the first candidate plot that contains its centroid,
                    // and is never counted in two plots.
                    break;
                }
            }
        }

        // Per-plot metrics
        var plotMetricsMap = new Dictionary<Guid, PlotComputeMetrics>();
        foreach (var plot in plotsWithTypology)
        {
            var result = results.FirstOrDefault(r => r.PlotId == plot.PlotId);
            // A plot whose generation failed is measured with no generated blocks but still with
            // its manual breps.
            var plotBlocks = result?.Success == true ? result.Blocks : new List<BlockBrep>();
            var manualBreps = manualBrepsByPlot.GetValueOrDefault(plot.PlotId) ?? new List<ManualBrepInfo>();
            var pm = PlotMetricsCalculator.Compute(
                plot.Boundary, plotBlocks, manualBreps,
                nearestRoadHalfWidth: plot.NearestRoadHalfWidth,
                solarOrientationScore: plot.SolarOrientationScore,
                unitScale: blockUnitScale);
            // A plot is flagged as lost space only when both values are low. For example, GSI 0.01
            // with enclosure 0.05 is flagged, but GSI 0.01 with enclosure 0.2 is not.
            pm.IsLostSpace = pm.Gsi < 0.02 && pm.EnclosureRatio < 0.1;
            plotMetricsMap[plot.PlotId] = pm;
        }

        int applySuccessCount = 0;
        int applyErrorCount = 0;

        // In metrics-only mode nothing is written, and the counts come straight from the
        // generation results.
        if (metricsOnly)
        {
            applySuccessCount = results.Count(r => r.Success);
            applyErrorCount = results.Count(r => !r.Success);
        }
        else
        {
            // Bake blocks to Rhino document so they are visible in the viewport
            if (outputToConduit)
            {
                // Bake result blocks to SmartPlotsConduit instead of Rhino document
                await RunOnUiThread(() => ApplyBlockResultsToConduits(doc, results, plotsWithTypology, plotMetricsMap, out applySuccessCount, out applyErrorCount));
            }
            else
            {
                // A round-trip ISO 8601 UTC time, shared by every block baked in this run.
                var timestamp = DateTime.UtcNow.ToString("o");
                var blockObjects = new List<GeometryWithSemantics>();

                foreach (var result in results)
                {
                    // Failed plots are counted once each, and logged as warnings only when they
                    // carry error text.
                    if (!result.Success)
                    {
                        applyErrorCount++;
                        if (!string.IsNullOrEmpty(result.Error))
                            PanelLogger.LogWarn($"BlockGenerator: Failed for plot {result.PlotId}: {result.Error}");
                        continue;
                    }

                    foreach (var block in result.Blocks)
                    {
                        // Each generated block becomes one document object under the
                        // urban/buildings/3d preset. Its plot_id parameter is what
                        // AssessFarVsGfaAndWarn groups by.
                        blockObjects.Add(new GeometryWithSemantics
                        {
                            Geometry = block.Brep,
                            Semantics = new PresetData
                            {
                                PresetId = "buildings",
                                CategoryId = "urban",
                                SubCategory = "3d",
                                Params = new Dictionary<string, object>
                                {
                                    ["plot_id"] = result.PlotId != Guid.Empty ? result.PlotId.ToString() : "",
                                    ["unit_index"] = block.UnitIndex,
                                    ["floor_number"] = block.FloorNumber,
                                    ["total_floors"] = block.TotalFloors,
                                    ["footprint_area"] = block.FootprintArea,
                                    ["acoustic_absorption"] = 0.1,
                                    ["transmission_loss"] = 15.0,
                                    ["rho_sw"] = 0.35,
                                    ["embodied_carbon"] = 0.0
                                },
                                Meta = new PresetMetadata
                                {
                                    GeneratedBy = new SystemProvenance
                                    {
                                        System = "smart_plots_blocks",
                                        Version = "2.0",
                                        ComputedAt = timestamp,
                                        Sources = new Dictionary<string, object>
                                        {
                                            ["plot"] = result.PlotId.ToString()
                                        }
                                    }
                                }
                            }
                        });
                        // Counts blocks, not plots. For example, two plots of 12 blocks each give
                        // 24.
                        applySuccessCount++;
                    }
                }

                if (blockObjects.Count > 0)
                {
                    // The batch bake happens inside the scope returned by SuppressEvents, which is
                    // disposed once the bake finishes.
                    using (SystemsOrchestrator.Instance.SuppressEvents())
                    {
                        await AdapterLocator.DocumentState.BakeGeometryBatchAsync(blockObjects);
                    }
                }

                // Runs after the bake because it reads the building objects now in the document.
                await RunOnUiThread(() => AssessFarVsGfaAndWarn());
            }
        }

        if (!metricsOnly)
        {
            // The viewport is redrawn unless this was a metrics-only run.
            doc.Views.Redraw();
        }

        // When nothing was applied, the generation counts are reported instead. UsedSeed is the
        // override if given, otherwise the first plot's seed, otherwise 1. Diagnostics is null
        // rather than empty when there are none.
        return new BlockGenerationSummary
        {
            Success = true,
            GeneratedCount = applySuccessCount > 0 ? applySuccessCount : successCount,
            ErrorCount = applyErrorCount > 0 ? applyErrorCount : failCount,
            UsedSeed = seedOverride ?? plotsWithTypology.FirstOrDefault()?.Typology.Seed ?? 1,
            PlotMetrics = plotMetricsMap,
            Diagnostics = allocationDiagnostics.Count > 0 ? allocationDiagnostics : null,
            CachedPlotsForEvolution = cachedPlotsForEvolution
        };
    }

    /// <summary>
    /// Manual plots of the document (urban/2d "plots" not generated by this system) that carry a
    /// typology ("shape" or "typology_id"). Plots already gathered are skipped, by id or by a
    /// centroid within 1 m of one already gathered. Runs on the UI thread.
    /// </summary>
    private List<PlotWithTypology> FindManualPlotsWithTypology(RhinoDoc doc, double unitScale, HashSet<Guid> alreadyIncluded, List<Point3d> alreadyCentroids)
    {
        // Adds every accepted id and centroid to the caller's alreadyIncluded and
        // alreadyCentroids, so the caller's collections change.
        var manualPlots = new List<PlotWithTypology>();
        foreach (var plotId in FindObjectsByPreset("urban", "plots", "2d"))
        {
            // Ids already gathered are skipped before any preset or geometry lookup.
            if (alreadyIncluded.Contains(plotId)) continue;

            var preset = SemanticContext.Instance.GetPresetData(plotId, "urban", "2d");
            if (preset?.Params == null) continue;
            var generatedBy = preset.Meta?.GeneratedBy?.System;
            // Plots written by the smart_plots or plot_division systems are skipped, so only
            // manual plots get through.
            if (generatedBy == "smart_plots" || generatedBy == "plot_division") continue;
            // A plot without a "shape" or "typology_id" parameter has no typology to build from.
            if (!preset.Params.ContainsKey("shape") && !preset.Params.ContainsKey("typology_id")) continue;

            // Only closed curves are accepted as plot boundaries.
            if (doc.Objects.FindId(plotId)?.Geometry is not Curve boundary || !boundary.IsClosed) continue;

            var centroid = AreaMassProperties.Compute(boundary)?.Centroid ?? Point3d.Origin;
            // A centroid within 1 m of a gathered plot counts as the same plot, even under a
            // different id.
            if (alreadyCentroids.Any(c => c.DistanceTo(centroid) < 1.0 * unitScale)) continue;

            var typology = ExtractTypologyFromPlot(plotId, boundary, unitScale);
            if (typology == null) continue;

            // As for preview plots, the road half-width is read only when it is stored as a
            // double, and is 0 otherwise.
            double nearestRoadHalfWidth = preset.Params.TryGetValue("nearest_road_half_width", out var rhwObj) && rhwObj is double rhw ? rhw : 0;
            // Solar score for the plot alone, as for preview plots.
            double solarScore = UrbanMetricsService.Instance.Calculate(
                boundary, new List<Curve>(), new List<Guid>(), 0.01, 1.0, null).SolarOrientationScore;

            // Manual plots have no front edge.
            manualPlots.Add(new PlotWithTypology
            {
                PlotId = plotId,
                Boundary = boundary.DuplicateCurve(),
                FrontEdge = null!,
                Typology = typology,
                NearestRoadHalfWidth = nearestRoadHalfWidth,
                SolarOrientationScore = solarScore
            });
            // Recording the plot here also excludes later document plots that repeat its id or sit
            // at the same centroid.
            alreadyIncluded.Add(plotId);
            alreadyCentroids.Add(centroid);
        }
        return manualPlots;
    }

    /// <summary>
    /// Compares, for every plot with a FAR target ("far" in its preset), the gross floor area of
    /// the generated buildings baked for it (sum of their unit footprints) with target × plot
    /// area, and logs a warning when they differ by more than 10%. Runs on the UI thread.
    /// </summary>
    private void AssessFarVsGfaAndWarn()
    {
        // Works from the document alone, without the results of the current run.
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;

        // Keys are the plot_id strings stored on the buildings. Buildings with an empty plot_id
        // are left out.
        var gfaByPlot = new Dictionary<string, double>();
        foreach (var buildingId in FindObjectsByPreset("urban", "buildings", "3d"))
        {
            var building = SemanticContext.Instance.GetPresetData(buildingId, "urban", "3d");
            // Only buildings generated by smart_plots_blocks count. This includes those from
            // earlier runs still in the document.
            if (building?.Meta?.GeneratedBy?.System != "smart_plots_blocks" || building.Params == null) continue;
            var plotKey = building.Params.GetValueOrDefault("plot_id")?.ToString();
            if (string.IsNullOrEmpty(plotKey)) continue;
            // A missing or unreadable footprint_area adds 0.
            gfaByPlot[plotKey] = gfaByPlot.GetValueOrDefault(plotKey) + SafeToDouble(building.Params.GetValueOrDefault("footprint_area"), 0);
        }

        int warnings = 0;
        foreach (var (plotKey, gfa) in gfaByPlot)
        {
            // Keys that are not valid Guids are skipped.
            if (!Guid.TryParse(plotKey, out var plotId)) continue;
            var plot = SemanticContext.Instance.GetPresetData(plotId, "urban", "2d");
            double farTarget = SafeToDouble(plot?.Params?.GetValueOrDefault("far"), 0);
            // Plots without a positive "far" value get no check.
            if (farTarget <= 0) continue;
            if (doc.Objects.FindId(plotId)?.Geometry is not Curve boundary) continue;
            double siteArea = AreaMassProperties.Compute(boundary)?.Area ?? 0;
            if (siteArea <= 0) continue;

            // Example: a GFA of 1800 on a site area of 1000 gives a FAR of 1.8. Against a target
            // of 1.5 the gap of 0.3 exceeds 10% of the target (0.15), so a warning is logged.
            double achievedFar = gfa / siteArea;
            if (Math.Abs(achievedFar - farTarget) > farTarget * 0.10)
            {
                warnings++;
                PanelLogger.LogWarn($"SmartPlotsSystem: Plot {plotId:N} FAR {achievedFar:F2} (GFA {gfa:F0}) differs from target FAR {farTarget:F2} (GFA {farTarget * siteArea:F0})");
            }
        }
        LogPlots($"AssessFarVsGfaAndWarn: {gfaByPlot.Count} plots with generated buildings, {warnings} off their FAR target", "BlockGen", "far_check");
    }
}
