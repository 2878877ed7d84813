/*
 * Defines the request and response shapes for two operations and the handler that serves them.
 * Block generation clears the previous preview blocks and the block cache, finds the
 * "plot_division" system, picks a seed and hands every override to that system. It then copies the
 * per-superplot aggregate metrics held by SmartPlotsConduit into response objects. Allocation
 * suggestion reads the subdivided plot areas and sizes each land-use target from fixed per-shape
 * tables of ideal area, minimum area and estimated floor area. It then scales count targets down
 * when together they ask for more plots than exist. Both handlers catch exceptions, log them and
 * return Success = false with the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Systems.Core;
using Normero.Features.Systems.Services;
using Normero.Features.Systems.Implementations;
using Normero.Features.Systems.Visualization;
using Normero.Features.Urban.Contracts;
using System.Threading.Tasks;

namespace Normero.Features.Systems.Handlers
{
    /// <summary>
    /// The suggestion handler treats Mode "percent" (in any letter case) as a percentage of plots
    /// held in Value. It treats any other Mode as a count, and in that case a PlotArea above zero
    /// is used as the fixed plot size.
    /// </summary>
    public class LandUseTargetDto
    {
        public string Shape { get; set; } = "";
        public string SubType { get; set; } = "";
        public string Mode { get; set; } = "percent";
        public double Value { get; set; }
        public double PlotArea { get; set; }
        public double GfaPerUnit { get; set; }
        public int? Levels { get; set; }
        public double? Coverage { get; set; }
        public double? AptWidth { get; set; }
        public int? LevelVariance { get; set; }
    }

    public class GenerateBlocksRequest : SystemsBaseRequest
    {
        public string[]? PlotIds { get; set; }
        public string? Typology { get; set; }
        public double? MaxHeight { get; set; }
        public double? MinSetback { get; set; }
        public int? Seed { get; set; }
        public bool Preview { get; set; } = true;
        public LandUseTargetDto[]? LandUseTargets { get; set; }
        public string? DefaultShape { get; set; }
        public double? DefaultAptWidth { get; set; }
        public int? DefaultLevels { get; set; }
        public double? DefaultPlotCoverage { get; set; }
        public double? DefaultSetbackFront { get; set; }
        public double? DefaultSetbackSide { get; set; }
        public double? DefaultSetbackRear { get; set; }
        public double? DefaultUnitHeight { get; set; }
        public int? DefaultLevelVariance { get; set; }
        public double? DefaultFarTarget { get; set; }
        public string? DefaultVillaSubType { get; set; }
        public double? DefaultColumnOffset { get; set; }
        public double? DefaultGroundFloorScale { get; set; }
    }

    /// <summary>
    /// UsedSeed carries the seed actually passed to generation, whether the caller supplied it or
    /// it was drawn at random.
    /// </summary>
    public class GenerateBlocksResponse : SystemsBaseResponse
    {
        public int GeneratedCount { get; set; }
        public int ErrorCount { get; set; }
        public string[]? Diagnostics { get; set; }
        public int UsedSeed { get; set; }
        public SuperplotAggregateDto[]? SuperplotAggregates { get; set; }
    }

    /// <summary>
    /// A flattened copy of one superplot's conduit metrics. UrbanQualityScore comes from the
    /// average score, and OsrBand comes from the modal band, with null becoming an empty string.
    /// </summary>
    public class SuperplotAggregateDto
    {
        public string SuperplotId { get; set; } = "";
        public double GrainIndex { get; set; }
        public double AvgFrontageWidth { get; set; }
        public double FrontageDensity { get; set; }
        public double EyesOnStreetRatio { get; set; }
        public double SpatialCoherence { get; set; }
        public double TotalRoadLengthM { get; set; }
        public double NetworkDensity { get; set; }
        public int IntersectionCount { get; set; }
        public double IntersectionDensity { get; set; }
        public double PermeabilityIndex { get; set; }
        public double UrbanQualityScore { get; set; }
        public string OsrBand { get; set; } = "";
    }

    public class SuggestAllocationRequest : SystemsBaseRequest
    {
        public LandUseTargetDto[]? Targets { get; set; }
    }

    public class SuggestAllocationResponse : SystemsBaseResponse
    {
        public SuggestedTarget[]? Suggestions { get; set; }
        public int TotalPlots { get; set; }
        public double TotalLandArea { get; set; }
        public string[]? Diagnostics { get; set; }
    }

    public class SuggestedTarget
    {
        public string Shape { get; set; } = "";
        public string SubType { get; set; } = "";
        public string Mode { get; set; } = "count";
        public double Value { get; set; }
        public double PlotArea { get; set; }
        public double GfaPerUnit { get; set; }
    }

    /// <summary>
    /// Handles block generation requests and land-use allocation suggestions.
    /// </summary>
    public class GenerateBlocksHandler
    {
        public async Task<GenerateBlocksResponse> HandleGenerateBlocksAsync(GenerateBlocksRequest request)
        {
            try
            {
                PanelLogger.LogInfo("GenerateBlocksHandler: Starting block generation");

                // Both clears run before the system lookup. Earlier preview blocks and cached
                // blocks are therefore gone even when this request then fails.
                SmartBlocksConduit.Instance.ClearAll();
                UrbanContext.Instance.ClearBlockCache();

                // A missing system, or one registered under this key with another type, becomes
                // null through the cast, and the request fails.
                var smartPlotsSystem = SystemsOrchestrator.Instance.GetSystem("plot_division") as SmartPlotsSystem;
                if (smartPlotsSystem == null)
                {
                    return new GenerateBlocksResponse
                    {
                        Success = false,
                        Error = "SmartPlotsSystem is not available",
                        GeneratedCount = 0,
                        ErrorCount = 0
                    };
                }

                // No cancellation is wired through, so a started generation always runs to
                // completion.
                var ct = System.Threading.CancellationToken.None;

                // A random seed falls in 1..999998. A caller-supplied 0 is kept, because ?? only
                // replaces null.
                var seed = request.Seed ?? new Random().Next(1, 999999);
                PanelLogger.LogInfo($"GenerateBlocksHandler: Using seed {seed} (user-provided={request.Seed.HasValue})");

                // With Preview (the default) the blocks go to the conduit, where bakeblocks commits
                // them; without it they are baked to the document at once.
                var assemblyResult = await smartPlotsSystem.GenerateBlocksAsync(
                    cancellationToken: ct,
                    maxHeightOverride: request.MaxHeight,
                    minSetbackOverride: request.MinSetback,
                    seedOverride: seed,
                    outputToConduit: request.Preview,
                    landUseTargets: request.LandUseTargets,
                    defaultShape: request.DefaultShape,
                    defaultAptWidth: request.DefaultAptWidth,
                    defaultLevels: request.DefaultLevels,
                    defaultPlotCoverage: request.DefaultPlotCoverage,
                    defaultSetbackFront: request.DefaultSetbackFront,
                    defaultSetbackSide: request.DefaultSetbackSide,
                    defaultSetbackRear: request.DefaultSetbackRear,
                    defaultUnitHeight: request.DefaultUnitHeight,
                    defaultLevelVariance: request.DefaultLevelVariance,
                    defaultFarTarget: request.DefaultFarTarget,
                    defaultVillaSubType: request.DefaultVillaSubType,
                    defaultColumnOffset: request.DefaultColumnOffset,
                    defaultGroundFloorScale: request.DefaultGroundFloorScale);

                // Even a failed run returns its partial counts, its diagnostics and the seed, so
                // the caller can inspect or repeat it.
                if (!assemblyResult.Success)
                {
                    return new GenerateBlocksResponse
                    {
                        Success = false,
                        Error = assemblyResult.Error ?? "Block generation failed",
                        GeneratedCount = assemblyResult.GeneratedCount,
                        ErrorCount = assemblyResult.ErrorCount,
                        Diagnostics = assemblyResult.Diagnostics?.ToArray(),
                        UsedSeed = seed
                    };
                }

                PanelLogger.LogInfo($"GenerateBlocksHandler: Successfully generated {assemblyResult.GeneratedCount} blocks, {assemblyResult.ErrorCount} errors");

                // Aggregates are read only after generation succeeds, from whatever
                // SmartPlotsConduit holds at that point. Superplot keys are converted to text with
                // ToString.
                var aggregates = SmartPlotsConduit.Instance.GetAllAggregateMetrics();
                var aggregateDtos = aggregates.Select(kvp => new SuperplotAggregateDto
                {
                    SuperplotId = kvp.Key.ToString(),
                    GrainIndex = kvp.Value.GrainIndex,
                    AvgFrontageWidth = kvp.Value.AvgFrontageWidth,
                    FrontageDensity = kvp.Value.FrontageDensity,
                    EyesOnStreetRatio = kvp.Value.EyesOnStreetRatio,
                    SpatialCoherence = kvp.Value.SpatialCoherence,
                    TotalRoadLengthM = kvp.Value.TotalRoadLengthM,
                    NetworkDensity = kvp.Value.NetworkDensity,
                    IntersectionCount = kvp.Value.IntersectionCount,
                    IntersectionDensity = kvp.Value.IntersectionDensity,
                    PermeabilityIndex = kvp.Value.PermeabilityIndex,
                    UrbanQualityScore = kvp.Value.AvgUrbanQualityScore,
                    OsrBand = kvp.Value.ModalOsrBand ?? ""
                }).ToArray();

                return new GenerateBlocksResponse
                {
                    Success = true,
                    GeneratedCount = assemblyResult.GeneratedCount,
                    ErrorCount = assemblyResult.ErrorCount,
                    Diagnostics = assemblyResult.Diagnostics?.ToArray(),
                    UsedSeed = seed,
                    SuperplotAggregates = aggregateDtos
                };
            }
            catch (System.Exception ex)
            {
                PanelLogger.LogError($"GenerateBlocksHandler: Error generating blocks: {ex.Message}");
                // UsedSeed is left at 0 on this path, even when a seed had already been chosen.
                return new GenerateBlocksResponse
                {
                    Success = false,
                    Error = ex.Message,
                    GeneratedCount = 0,
                    ErrorCount = 0
                };
            }
        }

        public async Task<SuggestAllocationResponse> HandleSuggestAllocationAsync(SuggestAllocationRequest request)
        {
            try
            {
                var targets = request.Targets;
                if (targets == null || targets.Length == 0)
                    return new SuggestAllocationResponse { Success = false, Error = "No targets to suggest for" };

                var smartPlotsSystem = SystemsOrchestrator.Instance.GetSystem("plot_division") as SmartPlotsSystem;
                if (smartPlotsSystem == null)
                    return new SuggestAllocationResponse { Success = false, Error = "SmartPlotsSystem is not available" };

                // One area per subdivided plot. An empty result means there are no superplots to
                // work from.
                var areas = await smartPlotsSystem.GetSubdividedPlotAreasAsync(System.Threading.CancellationToken.None);
                if (areas == null || areas.Length == 0)
                    return new SuggestAllocationResponse { Success = false, Error = "No superplots found — draw or select superplots first" };

                var plotCount = areas.Length;
                var totalLand = areas.Sum();
                // The areas are sorted in ascending order so that the median fallback can index
                // straight into the middle.
                var sortedAreas = areas.OrderBy(a => a).ToArray();

                var diagnostics = new List<string>();
                var suggestions = new List<SuggestedTarget>();

                foreach (var target in targets)
                {
                    // An empty shape becomes "Simple", which matches no named case in the lookup
                    // tables and gets their defaults: ideal 600, minimum 100, efficiency 0.45 over
                    // 5 levels.
                    var shape = string.IsNullOrEmpty(target.Shape) ? "Simple" : target.Shape;

                    if (string.Equals(target.Mode, "percent", StringComparison.OrdinalIgnoreCase))
                    {
                        // For example, Value 25 with 18 plots gives 0.25 × 18 = 4.5, which
                        // Math.Round takes to the even number 4. A Value of 0 still yields at
                        // least 1.
                        var normalizedPercent = target.Value / 100.0;
                        var count = Math.Max(1, (int)Math.Round(normalizedPercent * plotCount));

                        /* Pick closest-sized plots for quality */
                        var idealArea = GetIdealPlotArea(shape);
                        var minArea = GetMinPlotArea(shape);

                        // Plots smaller than the shape's minimum area are excluded from the size
                        // estimate.
                        var filteredAreas = sortedAreas.Where(a => a >= minArea).ToArray();
                        double avgArea;
                        // When enough plots qualify, avgArea is the mean of the count plots
                        // nearest the ideal area. For Courtyard (ideal 1200) with count 2 and
                        // areas [700, 1100, 1500], the distances are 500, 100 and 300, so 1100 and
                        // 1500 are taken and the mean is 1300.
                        if (filteredAreas.Length >= count)
                        {
                            var closest = filteredAreas.OrderBy(a => Math.Abs(a - idealArea)).Take(count).ToArray();
                            avgArea = Math.Round(closest.Average());
                        }
                        else
                        {
                            // Otherwise the median is used; for an even length it is the upper of
                            // the two middle elements. When no plot reaches the minimum, the
                            // median is taken over all plots instead.
                            var median = filteredAreas.Length > 0 ? filteredAreas[filteredAreas.Length / 2] : sortedAreas[sortedAreas.Length / 2];
                            avgArea = Math.Round(median);
                        }
                        suggestions.Add(new SuggestedTarget
                        {
                            Shape = shape,
                            SubType = target.SubType ?? "",
                            Mode = "percent",
                            Value = target.Value,
                            PlotArea = avgArea,
                            GfaPerUnit = Math.Round(GetEstimatedGfa(shape, avgArea))
                        });
                        // The computed count appears only in this diagnostic. The suggestion
                        // itself keeps the percentage as its Value.
                        diagnostics.Add($"{shape} ({target.Value}%): {count} plots suggested at ~{avgArea:F0}m²");
                    }
                    else
                    {
                        // This branch handles every mode other than "percent", including an empty
                        // one, and always emits Mode "count".
                        var fixedArea = target.PlotArea > 0 ? target.PlotArea : GetIdealPlotArea(shape);
                        var tolerance = 0.35;
                        var minArea = GetMinPlotArea(shape);

                        // A plot matches when it reaches the minimum area and lies within ±35% of
                        // the fixed area. For Villa with no PlotArea, fixed = 300, so 195..405
                        // matches: 200 and 400 count, 450 does not.
                        var matchCount = sortedAreas.Count(a => a >= minArea && Math.Abs(a - fixedArea) <= fixedArea * tolerance);
                        // The count is kept between 1 and plotCount, so a target that matches no
                        // plot is still suggested once.
                        var suggestedCount = Math.Max(1, Math.Min(matchCount, plotCount));

                        suggestions.Add(new SuggestedTarget
                        {
                            Shape = shape,
                            SubType = target.SubType ?? "",
                            Mode = "count",
                            Value = suggestedCount,
                            PlotArea = Math.Round(fixedArea),
                            GfaPerUnit = Math.Round(GetEstimatedGfa(shape, fixedArea))
                        });
                        // The requested count in target.Value is shown here for comparison but
                        // does not affect the suggestion.
                        diagnostics.Add($"{shape} (#{target.Value} → #{suggestedCount}): {matchCount} plots match ~{fixedArea:F0}m² ±{tolerance * 100:F0}%");
                    }
                }

                // Only count suggestions are scaled; percent suggestions are left as they are.
                var countTargets = suggestions.Where(s => string.Equals(s.Mode, "count", StringComparison.OrdinalIgnoreCase)).ToList();
                var totalSuggestedCount = countTargets.Sum(s => (int)s.Value);
                if (totalSuggestedCount > plotCount && countTargets.Count > 0)
                {
                    // For example, counts 10 and 6 against 12 plots give a scale of 0.75, so 7.5
                    // becomes 8 and 4.5 becomes 4, a total of 12. Because of rounding and the
                    // floor of 1, the scaled total can still exceed plotCount.
                    var scale = (double)plotCount / totalSuggestedCount;
                    foreach (var ct in countTargets)
                        ct.Value = Math.Max(1, (int)Math.Round(ct.Value * scale));
                    diagnostics.Add($"Scaled count suggestions from {totalSuggestedCount} to {countTargets.Sum(s => (int)s.Value)} to fit {plotCount} plots");
                }

                return new SuggestAllocationResponse
                {
                    Success = true,
                    Suggestions = suggestions.ToArray(),
                    TotalPlots = plotCount,
                    TotalLandArea = Math.Round(totalLand),
                    Diagnostics = diagnostics.ToArray()
                };
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SuggestAllocationHandler: Error: {ex.Message}");
                return new SuggestAllocationResponse { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// The lookups match exact, case-sensitive shape names. Any other name falls through to the
        /// default arm.
        /// </summary>
        internal static double GetIdealPlotArea(string shape)
        {
            return shape switch
            {
                "Courtyard" => 1200,
                "U" => 800,
                "L" => 500,
                "Villa" => 300,
                _ => 600
            };
        }

        internal static double GetMinPlotArea(string shape)
        {
            return shape switch
            {
                "Courtyard" => 600,
                "U" => 400,
                "L" => 250,
                "Villa" => 150,
                _ => 100
            };
        }

        /// <summary>
        /// Estimated floor area is plot area × efficiency × levels. For example, Courtyard on 1200
        /// m² gives 1200 × 0.65 × 6 = 4680, and Villa on 300 m² gives 300 × 0.35 × 2 = 210.
        /// </summary>
        internal static double GetEstimatedGfa(string shape, double plotArea)
        {
            var efficiency = shape switch
            {
                "Courtyard" => 0.65,
                "U" => 0.45,
                "L" => 0.45,
                "Villa" => 0.35,
                _ => 0.45
            };
            var levels = shape switch
            {
                "Villa" => 2,
                "Courtyard" => 6,
                _ => 5
            };
            return plotArea * efficiency * levels;
        }
    }
}
