/*
 * Turns a Genome's named gene values into a DecodedPlan, and from that plan into the two DTO forms
 * that the land-use and urban-division code take. Decode reads genes by the names
 * GenomeFactory.CreateTemplate gives them: alloc_i, three global names and t{i}_-prefixed per-row
 * names. For this reason typologyRowCount has to equal the row count the genome was built with.
 * Allocation genes pass through a softmax so they sum to one; index genes are rounded and clamped
 * into GenomeFactory's lookup arrays, and count-like genes are only rounded. ToLandUseTargets and
 * ToTypologyParameters then map each decoded row to one output element, in the same row order.
 */
using System;
using System.Linq;

namespace Normero.Features.Evolution.Core
{
    /// <summary>
    /// Converts a normalized genome [0,1] into a real DecodedPlan with actual values.
    /// </summary>
    public static class GenomeDecoder
    {
        /// <summary>
        /// Decode a genome into a DecodedPlan using the gene layout from GenomeFactory.
        /// </summary>
        public static DecodedPlan Decode(Genome genome, int typologyRowCount)
        {
            // Every DecodedPlan property is overwritten below, so the class defaults never reach
            // the result.
            var plan = new DecodedPlan();

            // Allocations: collect raw values and apply softmax so they sum to 1.0
            var raw = new double[typologyRowCount];
            for (int i = 0; i < typologyRowCount; i++)
                raw[i] = genome.Get($"alloc_{i}");
            // Example: raw [0.2, 0.8, 0.5] becomes exponentials relative to the max [0.549, 1,
            // 0.741] with sum 2.290, giving shares of about [0.240, 0.437, 0.324]. Raw values that
            // lie within [0, 1] can never push a row's share to zero.
            plan.Allocations = Softmax(raw);

            // Global params
            plan.TargetDivisions = (int)Math.Round(genome.Get("target_divisions"));
            plan.MinLotWidth = genome.Get("min_lot_width");

            // A gene in 0..3.99 rounds to 0..4, and the clamp folds 4 back to index 3; for example
            // 3.7 rounds to 4, is clamped to 3 and selects "curved_frontage".
            int stratIdx = (int)Math.Round(genome.Get("subdivision_strategy"));
            stratIdx = Math.Clamp(stratIdx, 0, GenomeFactory.SubdivisionStrategies.Length - 1);
            plan.SubdivisionStrategy = GenomeFactory.SubdivisionStrategies[stratIdx];

            // Per-typology params
            plan.TypologyParams = new DecodedTypology[typologyRowCount];
            for (int i = 0; i < typologyRowCount; i++)
            {
                var prefix = $"t{i}_";
                // Shape, opening side and villa sub-type follow the same round-then-clamp pattern,
                // each against its own GenomeFactory array, so an out-of-range gene selects the
                // nearest end of the array.
                int shapeIdx = (int)Math.Round(genome.Get($"{prefix}shape"));
                shapeIdx = Math.Clamp(shapeIdx, 0, GenomeFactory.ShapeNames.Length - 1);

                int openingIdx = (int)Math.Round(genome.Get($"{prefix}opening_side"));
                openingIdx = Math.Clamp(openingIdx, 0, GenomeFactory.OpeningSides.Length - 1);

                // Levels and variance are rounded but not clamped here, so they keep whatever
                // range the genes hold.
                int levels = (int)Math.Round(genome.Get($"{prefix}levels"));
                int variance = (int)Math.Round(genome.Get($"{prefix}level_variance"));

                int villaSubIdx = (int)Math.Round(genome.Get($"{prefix}villa_sub_type"));
                villaSubIdx = Math.Clamp(villaSubIdx, 0, GenomeFactory.VillaSubTypes.Length - 1);
                string shape = GenomeFactory.ShapeNames[shapeIdx];
                // MinLevel is floored at 1 while MaxLevel is not capped: levels 2 with variance 3
                // gives MinLevel Max(1, -1) = 1 and MaxLevel 5. VillaSubType is left empty unless
                // the shape is "Villa".
                plan.TypologyParams[i] = new DecodedTypology
                {
                    Shape = shape,
                    Levels = levels,
                    LevelVariance = variance,
                    MinLevel = Math.Max(1, levels - variance),
                    MaxLevel = levels + variance,
                    AptWidth = genome.Get($"{prefix}apt_width"),
                    MinAptWidth = genome.Get($"{prefix}min_apt_width"),
                    MaxAptWidth = genome.Get($"{prefix}max_apt_width"),
                    PlotCoverage = genome.Get($"{prefix}plot_coverage"),
                    SetbackFront = genome.Get($"{prefix}setback_front"),
                    SetbackSide = genome.Get($"{prefix}setback_side"),
                    SetbackRear = genome.Get($"{prefix}setback_rear"),
                    UnitHeight = genome.Get($"{prefix}unit_height"),
                    ColumnOffset = genome.Get($"{prefix}column_offset"),
                    GroundFloorScale = genome.Get($"{prefix}ground_floor_scale"),
                    MaxFootprint = genome.Get($"{prefix}max_footprint"),
                    RndOffset = genome.Get($"{prefix}rnd_offset"),
                    OpeningSide = GenomeFactory.OpeningSides[openingIdx],
                    Seed = (int)Math.Round(genome.Get($"{prefix}seed")),
                    VillaSubType = shape == "Villa" ? GenomeFactory.VillaSubTypes[villaSubIdx] : ""
                };
            }

            return plan;
        }

        /// <summary>
        /// Convert a DecodedPlan into LandUseTargetDto[] for SiteEditor.AssignType().
        /// </summary>
        public static LandUseTargetDto[] ToLandUseTargets(DecodedPlan plan)
        {
            // Produces one "percent" target per row with Id evo_i. Value is the softmax share
            // times 100, so 0.437 becomes 43.7. The nullable level, coverage, width and variance
            // fields are left unset. Allocations needs at least as many entries as TypologyParams,
            // which holds when both come from Decode.
            var targets = new LandUseTargetDto[plan.TypologyParams.Length];
            for (int i = 0; i < plan.TypologyParams.Length; i++)
            {
                var tp = plan.TypologyParams[i];
                targets[i] = new LandUseTargetDto
                {
                    Id = $"evo_{i}",
                    Shape = tp.Shape,
                    SubType = tp.VillaSubType,
                    Mode = "percent",
                    Value = plan.Allocations[i] * 100.0,
                    PlotArea = 0,
                    GfaPerUnit = 0
                };
            }
            return targets;
        }

        /// <summary>
        /// Convert a DecodedPlan into TypologyParameters[] for UrbanDivisionService.
        /// </summary>
        public static Normero.Features.Urban.Services.TypologyParameters[] ToTypologyParameters(DecodedPlan plan)
        {
            var result = new Normero.Features.Urban.Services.TypologyParameters[plan.TypologyParams.Length];
            for (int i = 0; i < plan.TypologyParams.Length; i++)
            {
                var tp = plan.TypologyParams[i];
                // A non-positive AptWidth is passed on as null; all other fields are copied as
                // decoded, with MinLevel and MaxLevel carrying the level spread.
                result[i] = new Normero.Features.Urban.Services.TypologyParameters
                {
                    Shape = tp.Shape,
                    Levels = tp.Levels,
                    MinLevel = tp.MinLevel,
                    MaxLevel = tp.MaxLevel,
                    UnitHeight = tp.UnitHeight,
                    PlotCoverage = tp.PlotCoverage,
                    SetbackFront = tp.SetbackFront,
                    SetbackSide = tp.SetbackSide,
                    SetbackRear = tp.SetbackRear,
                    AptWidth = tp.AptWidth > 0 ? tp.AptWidth : null,
                    MinAptWidth = tp.MinAptWidth,
                    MaxAptWidth = tp.MaxAptWidth,
                    MaxFootprint = tp.MaxFootprint,
                    RndOffset = tp.RndOffset,
                    OpeningSide = tp.OpeningSide,
                    Seed = tp.Seed,
                    VillaSubType = tp.VillaSubType,
                    ColumnOffset = tp.ColumnOffset,
                    GroundFloorScale = tp.GroundFloorScale
                };
            }
            return result;
        }

        /// <summary>
        /// Subtracting the maximum before Exp keeps every exponent at or below 0, so large inputs
        /// cannot overflow; the largest element contributes exactly 1 to the sum. If the sum is
        /// below 1e-9, each element gets 1/n instead. The input must be non-empty, because Max
        /// throws on an empty sequence.
        /// </summary>
        private static double[] Softmax(double[] values)
        {
            double max = values.Max();
            var exp = values.Select(v => Math.Exp(v - max)).ToArray();
            double sum = exp.Sum();
            if (sum < 1e-9)
                return values.Select(_ => 1.0 / values.Length).ToArray();
            return exp.Select(e => e / sum).ToArray();
        }
    }

    /// <summary>
    /// These defaults apply only to plans built directly rather than through Decode.
    /// </summary>
    public class DecodedPlan
    {
        public double[] Allocations { get; set; } = Array.Empty<double>();
        public int TargetDivisions { get; set; } = 12;
        public double MinLotWidth { get; set; } = 20.0;
        public string SubdivisionStrategy { get; set; } = "auto";
        public DecodedTypology[] TypologyParams { get; set; } = Array.Empty<DecodedTypology>();
    }

    /// <summary>
    /// Decode sets every property, so these defaults matter only for directly built instances.
    /// MinLevel 4 and MaxLevel 6 match Levels 5 plus or minus LevelVariance 1.
    /// </summary>
    public class DecodedTypology
    {
        public string Shape { get; set; } = "Simple";
        public int Levels { get; set; } = 5;
        public int LevelVariance { get; set; } = 1;
        public int MinLevel { get; set; } = 4;
        public int MaxLevel { get; set; } = 6;
        public double AptWidth { get; set; } = 5.5;
        public double MinAptWidth { get; set; } = 4.0;
        public double MaxAptWidth { get; set; } = 7.0;
        public double PlotCoverage { get; set; } = 0.5;
        public double SetbackFront { get; set; } = 5.0;
        public double SetbackSide { get; set; } = 3.0;
        public double SetbackRear { get; set; } = 5.0;
        public double UnitHeight { get; set; } = 3.0;
        public double MaxFootprint { get; set; } = 2000.0;
        public double RndOffset { get; set; }
        public string OpeningSide { get; set; } = "longest";
        public int Seed { get; set; } = 1;
        public double GroundFloorScale { get; set; } = 1.2;
        public double ColumnOffset { get; set; }
        public string VillaSubType { get; set; } = "";
    }
}
