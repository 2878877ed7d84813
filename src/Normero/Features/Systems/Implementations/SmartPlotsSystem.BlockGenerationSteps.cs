/*
 * Helpers for the block-generation stage: they adjust plot typologies with user overrides, collect
 * existing untagged brep buildings, push generated blocks and per-plot metrics to the display
 * overlays and onto document objects, tag manually modelled buildings with preset data, and gather
 * superplot contexts under temporarily changed parameters. ApplyBlockResultsToConduits and
 * ApplyManualBuildingMetadata both write metrics as user strings through
 * WritePlotMetricsToObjects. GatherContextsWithGoalOverrides changes the shared _parameters store,
 * calls GatherContexts, then puts each key back to its earlier value or removes it, so later
 * readers see the original settings. Objects that already carry "urban"/"3d" preset data count as
 * tagged and are skipped by both brep collection and manual tagging.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Normero.Features.Systems.Core;
using Normero.Features.Systems.Visualization;
using Normero.Features.Urban.Services;
using Normero.Features.Semantic.Contracts;
using Normero.Features.Semantic.Core;

namespace Normero.Features.Systems.Implementations
{
    public partial class SmartPlotsSystem : ISystem
    {
        /// <summary>
        /// Returns a copy of the plot whose typology honours the height and setback overrides.
        /// </summary>
        private static PlotWithTypology ApplyTypologyOverrides(PlotWithTypology plot, double? maxHeightOverride, double? minSetbackOverride)
        {
            var typology = plot.Typology;
            // A non-positive unit height falls back to 3.0 so the division below never divides by
            // zero or a negative.
            double unitHeight = typology.UnitHeight > 0 ? typology.UnitHeight : 3.0;
            // The override height is turned into whole levels by truncation, never below MinLevel;
            // e.g. override 10 with unit height 3 gives (int)3.33 = 3, but with MinLevel 4 the
            // result is 4.
            int maxLevel = maxHeightOverride.HasValue
                ? Math.Max(typology.MinLevel, (int)(maxHeightOverride.Value / unitHeight))
                : typology.MaxLevel;

            // The with expressions leave the passed plot and typology unmodified; one setback
            // override replaces front, side and rear alike, while a null override keeps each
            // original setback.
            return plot with
            {
                Typology = typology with
                {
                    MaxLevel = maxLevel,
                    SetbackFront = minSetbackOverride ?? typology.SetbackFront,
                    SetbackSide = minSetbackOverride ?? typology.SetbackSide,
                    SetbackRear = minSetbackOverride ?? typology.SetbackRear
                }
            };
        }

        /// <summary>
        /// Returns a copy of the plot whose typology seed is offset by the plot index.
        /// </summary>
        private static PlotWithTypology ApplySeedOverride(PlotWithTypology plot, int seedOverride, int index)
        {
            // Adding the plot index gives each plot its own repeatable seed, e.g. override 100 at
            // index 3 gives 103.
            return plot with { Typology = plot.Typology with { Seed = seedOverride + index } };
        }

        /// <summary>
        /// True when the neighbouring villa exists and is not a detached villa.
        /// </summary>
        private static bool IsAttachedVillaNeighbor(int neighborIndex, List<(PlotWithTypology Plot, int Index)> villaIndices)
        {
            // A negative index means there is no neighbour; otherwise the index must be valid for
            // villaIndices. The comparison ignores case, so "detached" also counts as detached,
            // and a null subtype counts as attached.
            return neighborIndex >= 0
                && !string.Equals(villaIndices[neighborIndex].Plot.Typology.VillaSubType, "Detached", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Collects untagged brep buildings of the document with their centre, footprint, height and floor height.
        /// </summary>
        private static void CollectDocumentBreps(
            RhinoDoc doc,
            double blockUnitScale,
            List<(Guid Id, Point3d Center, double Area, double Height, double FloorHeight)> docBreps)
        {
            foreach (RhinoObject obj in doc.Objects)
            {
                // Anything other than a Brep, including deleted objects, is not collected.
                if (obj == null || obj.IsDeleted || !(obj.Geometry is Brep))
                    continue;
                // Objects already tagged with urban 3d preset data are left out, so only untagged
                // buildings are gathered.
                if (SemanticContext.Instance.GetPresetData(obj.Id, "urban", "3d") != null)
                    continue;

                var bbox = obj.Geometry.GetBoundingBox(true);
                double height = bbox.Max.Z - bbox.Min.Z;
                // The height threshold scales with blockUnitScale, so with a scale of 1000
                // anything under 1000 units tall is ignored.
                if (height < 1.0 * blockUnitScale)
                    continue;

                // The centre is flattened to Z = 0 so that later comparisons are planar.
                var center = new Point3d((bbox.Min.X + bbox.Max.X) / 2.0, (bbox.Min.Y + bbox.Max.Y) / 2.0, 0.0);
                // This is the axis-aligned bounding-box area, not the true footprint; a 10 by 10
                // square rotated 45 degrees gives about 14.1 by 14.1, roughly 200.
                double area = (bbox.Max.X - bbox.Min.X) * (bbox.Max.Y - bbox.Min.Y);
                // A missing or non-numeric user string leaves floorHeight at 0.
                double.TryParse(obj.Attributes.GetUserString("mirono:floor_height") ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out double floorHeight);
                docBreps.Add((obj.Id, center, area, height, floorHeight));
            }
        }

        /// <summary>
        /// Pushes generated blocks and plot metrics to the overlays and writes the metrics onto the plot objects.
        /// </summary>
        private static void ApplyBlockResultsToConduits(
            RhinoDoc doc,
            List<BlockGenerationResult> results,
            List<PlotWithTypology> plotsWithTypology,
            Dictionary<Guid, PlotComputeMetrics> plotMetricsMap,
            out int applySuccessCount,
            out int applyErrorCount)
        {
            // Only successful results contribute blocks, each paired with the plot ID it came
            // from.
            var blocks = results
                .Where(IsSuccessfulResult)
                .SelectMany(SelectBlockBreps)
                .ToList();
            SmartBlocksConduit.Instance.SetBlocksWithMetadata(blocks);
            SmartBlocksConduit.Instance.SafeEnable();
            // The success count counts blocks, while the error count counts failed results, so the
            // two are in different units.
            applySuccessCount = blocks.Count;
            applyErrorCount = results.Count(IsFailedResult);

            // Plot IDs are keyed by boundary centroid; a later plot with exactly the same centroid
            // replaces an earlier one, and a boundary whose area properties cannot be computed is
            // left out.
            var plotIdsByCentroid = new Dictionary<Point3d, Guid>();
            foreach (var plot in plotsWithTypology)
            {
                var amp = AreaMassProperties.Compute(plot.Boundary);
                if (amp != null)
                {
                    plotIdsByCentroid[amp.Centroid] = plot.PlotId;
                }
            }

            SmartPlotsConduit.Instance.AssignPlotIds(plotIdsByCentroid, 1.0);
            SmartPlotsConduit.Instance.SetPlotComputeMetrics(plotMetricsMap);

            // Each superplot aggregate is refreshed from the metrics of its plots that appear in
            // plotMetricsMap; superplots with no plots or no matching metrics keep their aggregate
            // unchanged.
            foreach (var (superplotId, aggregate) in SmartPlotsConduit.Instance.GetAllAggregateMetrics())
            {
                var plotIds = SmartPlotsConduit.Instance.GetPlotIdsForSuperplot(superplotId);
                if (plotIds.Count == 0)
                    continue;

                var metrics = plotIds
                    .Where(id => plotMetricsMap.ContainsKey(id))
                    .Select(id => plotMetricsMap[id])
                    .ToList();
                if (metrics.Count == 0)
                    continue;

                // The mean score is rounded to one decimal when stored below.
                double avgQuality = metrics.Average(GetUrbanQualityScore);
                // OrderByDescending is a stable sort, so among bands with equal counts the one met
                // first wins; for bands A, B, B, A the result is A.
                string modalBand = metrics
                    .GroupBy(GetOsrBand)
                    .OrderByDescending(GetGroupSize)
                    .FirstOrDefault()?.Key ?? "";

                // The modified aggregate only takes effect through SetSuperplotAggregateMetrics.
                var updated = aggregate;
                updated.AvgUrbanQualityScore = Math.Round(avgQuality, 1);
                updated.ModalOsrBand = modalBand;
                SmartPlotsConduit.Instance.SetSuperplotAggregateMetrics(superplotId, updated);
            }

            WritePlotMetricsToObjects(doc, plotMetricsMap);
        }

        private static bool IsSuccessfulResult(BlockGenerationResult result) => result.Success;

        private static bool IsFailedResult(BlockGenerationResult result) => !result.Success;

        /// <summary>
        /// Each generated block paired with the plot it was generated for.
        /// </summary>
        private static IEnumerable<(BlockBrep Block, Guid SourcePlotId)> SelectBlockBreps(BlockGenerationResult result)
            => result.Blocks.Select(block => (block, result.PlotId));

        private static double GetUrbanQualityScore(PlotComputeMetrics metrics) => metrics.UrbanQualityScore;

        private static string GetOsrBand(PlotComputeMetrics metrics) => metrics.OsrBand;

        private static int GetGroupSize(IGrouping<string, PlotComputeMetrics> group) => group.Count();

        /// <summary>
        /// Writes every plot metric as a "plot:" user string onto the matching document object.
        /// </summary>
        private static void WritePlotMetricsToObjects(RhinoDoc doc, Dictionary<Guid, PlotComputeMetrics> plotMetricsMap)
        {
            foreach (var (plotId, metrics) in plotMetricsMap)
            {
                // Plots whose object is no longer in the document are skipped.
                var obj = doc.Objects.FindId(plotId);
                if (obj == null)
                    continue;

                foreach (var (key, value) in metrics.ToDictionary())
                {
                    // Every key gets the "plot:" prefix, and values are formatted with the
                    // invariant culture so numbers read back the same on any locale.
                    obj.Attributes.SetUserString("plot:" + key, Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
                }
                // Changes are committed once per object, after all of its user strings are set.
                obj.CommitChanges();
            }
        }

        /// <summary>
        /// Writes plot metrics to the plot objects and tags manually modelled buildings with building preset data.
        /// </summary>
        private static void ApplyManualBuildingMetadata(
            RhinoDoc doc,
            Dictionary<Guid, PlotComputeMetrics> plotMetricsMap,
            Dictionary<Guid, List<ManualBrepInfo>> manualBrepsByPlot)
        {
            WritePlotMetricsToObjects(doc, plotMetricsMap);

            foreach (var (plotId, infos) in manualBrepsByPlot)
            {
                foreach (var info in infos)
                {
                    // Buildings that already have urban 3d preset data keep it and are not
                    // re-tagged.
                    if (SemanticContext.Instance.GetPresetData(info.ObjectId, "urban", "3d") != null)
                        continue;

                    // The floor count rounds height over floor height and is at least 1; height 10
                    // with floor height 3 gives 3 floors, and height 1 gives round(0.33) = 0,
                    // raised to 1.
                    double floorHeight = info.FloorHeight > 0 ? info.FloorHeight : 3.0;
                    var preset = new PresetData
                    {
                        PresetId = "buildings",
                        CategoryId = "urban",
                        SubCategory = "3d",
                        Params = new Dictionary<string, object>
                        {
                            { "plot_id", plotId != Guid.Empty ? plotId.ToString() : "" },
                            { "floor_number", 0 },
                            { "total_floors", Math.Max(1, (int)Math.Round(info.Height / floorHeight)) },
                            { "footprint_area", info.FootprintArea },
                            { "acoustic_absorption", 0.1 },
                            { "transmission_loss", 15.0 },
                            { "rho_sw", 0.35 },
                            { "embodied_carbon", 0.0 }
                        },
                        Meta = new PresetMetadata
                        {
                            GeneratedBy = new SystemProvenance
                            {
                                System = "smart_plots_manual_detect",
                                Version = "1.0",
                                ComputedAt = DateTime.UtcNow.ToString("o"),
                                Sources = new Dictionary<string, object> { { "plot", plotId.ToString() } }
                            }
                        }
                    };
                    // Each manual brep is tagged on its own with the preset built above.
                    SemanticContext.Instance.SetPresetData(new[] { info.ObjectId }, "urban", preset, "3d");
                }
            }
        }

        /// <summary>
        /// Gathers superplot contexts with plot area, division count and villa lot width temporarily overridden,
        /// then restores the original parameters.
        /// </summary>
        private List<SuperplotContext> GatherContextsWithGoalOverrides(
            RhinoDoc doc,
            double avgPlotAreaM2,
            int targetPlotCount,
            bool hasVillaTarget,
            double villaMinLotWidth)
        {
            // The original values are captured before any change so they can be restored after
            // GatherContexts.
            _parameters.TryGetValue("max_plot_area", out string? originalMaxPlotArea);
            _parameters.TryGetValue("target_divisions", out string? originalTargetDivisions);
            _parameters.TryGetValue("min_lot_width", out string? originalMinLotWidth);

            if (avgPlotAreaM2 > 0)
            {
                _parameters["max_plot_area"] = avgPlotAreaM2.ToString(CultureInfo.InvariantCulture);
            }

            // A division count is used only when there is no area goal; e.g. 5 target plots give 4
            // divisions. Otherwise the key is removed so it cannot compete with the area limit.
            if (avgPlotAreaM2 <= 0 && targetPlotCount > 1)
            {
                _parameters["target_divisions"] = (targetPlotCount - 1).ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                _parameters.TryRemove("target_divisions", out _);
            }

            if (hasVillaTarget)
            {
                // A missing or unparsable min_lot_width is treated as 8.0.
                double currentMinLotWidth = 8.0;
                if (originalMinLotWidth != null
                    && double.TryParse(originalMinLotWidth, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                {
                    currentMinLotWidth = parsed;
                }

                // The villa width only ever raises the lot width: current 6 with villa 10 becomes
                // 10, while current 12 stays 12.
                if (currentMinLotWidth < villaMinLotWidth)
                {
                    _parameters["min_lot_width"] = villaMinLotWidth.ToString(CultureInfo.InvariantCulture);
                    LogPlots($"GenerateBlocksAsync: Villa target detected — enforcing min_lot_width={villaMinLotWidth}m (was {currentMinLotWidth}m)", "BlockGen", "goals");
                }
            }

            var contexts = GatherContexts(doc, null, false, true);
            foreach (var ctx in contexts)
            {
                // Baked plot curves are cleared on every gathered context before the contexts are
                // returned.
                ctx.BakedPlotCurves.Clear();
            }

            // Each overridden key is restored to its captured value, or removed if it was absent
            // before, whether or not it was changed above.
            if (originalMaxPlotArea != null)
                _parameters["max_plot_area"] = originalMaxPlotArea;
            else
                _parameters.TryRemove("max_plot_area", out _);

            if (originalTargetDivisions != null)
                _parameters["target_divisions"] = originalTargetDivisions;
            else
                _parameters.TryRemove("target_divisions", out _);

            if (originalMinLotWidth != null)
                _parameters["min_lot_width"] = originalMinLotWidth;
            else
                _parameters.TryRemove("min_lot_width", out _);

            return contexts;
        }

        /// <summary>
        /// Computes a superplot result on a worker thread.
        /// </summary>
        private Task<SuperplotResult> ComputeSuperplotResultAsync(SuperplotContext ctx, double tolerance)
        {
            // ComputeSuperplotResult runs on a thread-pool thread, and the caller receives its
            // result by awaiting the returned task.
            return Task.Run(() => ComputeSuperplotResult(ctx, tolerance));
        }
    }
}
