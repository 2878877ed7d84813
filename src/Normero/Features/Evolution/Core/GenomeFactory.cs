/*
 * Builds the genomes an evolutionary run starts from. CreateTemplate lays out named genes in a
 * fixed order: one allocation gene per row, three global genes, then eighteen per-row genes
 * prefixed t{i}_. Each gene gets a random start value, bounds and a flag that is true on exactly
 * the genes GenomeDecoder rounds. CreateFromTargets starts from a random template and overwrites
 * genes by name from land-use targets, optionally adding symmetric noise. CreatePopulation fills
 * half the population that way, with rising noise, and the rest with plain random templates. All
 * of these draw from one Random seeded by BaseSeed, so the same seed and inputs reproduce the same
 * population.
 */
using System;
using System.Collections.Generic;

namespace Normero.Features.Evolution.Core
{
    /// <summary>
    /// Creates genome templates and populations from gene layout definitions.
    /// </summary>
    public static class GenomeFactory
    {
        /// <summary>
        /// The shape, villa_sub_type, opening_side and subdivision_strategy genes decode to
        /// positions in these arrays, so reordering an array changes what existing genomes decode
        /// to.
        /// </summary>
        public static readonly string[] ShapeNames = { "Simple", "U", "L", "Courtyard", "Villa" };
        public static readonly string[] VillaSubTypes = { "Townhouse", "SemiDetached", "Detached" };
        public static readonly string[] OpeningSides = { "longest", "shortest", "north", "south", "east", "west" };
        public static readonly string[] SubdivisionStrategies = { "auto", "strip", "obb_recursive", "curved_frontage" };

        /// <summary>
        /// Create a genome template from typology configuration.
        /// Gene layout:
        /// [0..N)           alloc_0..N-1         continuous [0,1]
        /// [N]              target_divisions     4-30
        /// [N+1]            min_lot_width        10-50
        /// [N+2]            subdivision_strategy  0..3 (auto)
        /// Per typology row i:
        ///   [prefix+0]     shape                0..4 (auto)
        ///   [prefix+1]     levels               2..14
        ///   [prefix+2]     level_variance       0..6 (auto)
        ///   [prefix+3]     apt_width            3.5..9
        ///   [prefix+4]     min_apt_width        3.5..6
        ///   [prefix+5]     max_apt_width        5..9
        ///   [prefix+6]     plot_coverage        0.1..0.9
        ///   [prefix+7]     setback_front        0..15
        ///   [prefix+8]     setback_side         0..15
        ///   [prefix+9]     setback_rear          0..15
        ///   [prefix+10]    unit_height           2.5..5
        ///   [prefix+11]    max_footprint         500..5000
        ///   [prefix+12]    rnd_offset            0..0.5
        ///   [prefix+13]    opening_side         0..5 (auto)
        ///   [prefix+14]    seed                 1..100 (auto)
        ///   [prefix+15]    column_offset       0..1 (auto)
        ///   [prefix+16]    ground_floor_scale  1..1.5
        ///   [prefix+17]    villa_sub_type        0..2 (auto)
        /// </summary>
        public static Genome CreateTemplate(int typologyRowCount, int objectiveCount, Random rng)
        {
            // Several start ranges are narrower than their bounds; for example target_divisions
            // starts in 8..24 within 4..30, level_variance starts in 0..3 within 0..6, and each
            // setback starts in 0..10 within 0..15.
            var genes = new List<Gene>();

            // Allocations (N continuous genes)
            for (int i = 0; i < typologyRowCount; i++)
                genes.Add(new Gene($"alloc_{i}", rng.NextDouble(), 0, 1, false));

            // Global parameters
            genes.Add(new Gene("target_divisions", 8.0 + rng.NextDouble() * 16.0, 4, 30, true));
            genes.Add(new Gene("min_lot_width", 15.0 + rng.NextDouble() * 25.0, 10, 50, false));
            // For the index genes, an upper bound of n.99 still rounds to n+1 in GenomeDecoder,
            // and that value is then clamped back to the last index.
            genes.Add(new Gene("subdivision_strategy", rng.NextDouble() * 3.99, 0, 3.99, true));

            // Per-typology parameters
            for (int i = 0; i < typologyRowCount; i++)
            {
                var prefix = $"t{i}_";
                genes.Add(new Gene($"{prefix}shape", rng.NextDouble() * 4.99, 0, 4.99, true));
                genes.Add(new Gene($"{prefix}levels", 2.0 + rng.NextDouble() * 12.0, 2, 14, true));
                genes.Add(new Gene($"{prefix}level_variance", rng.NextDouble() * 3.0, 0, 6, true));
                genes.Add(new Gene($"{prefix}apt_width", 3.5 + rng.NextDouble() * 5.5, 3.5, 9, false));
                genes.Add(new Gene($"{prefix}min_apt_width", 3.5 + rng.NextDouble() * 2.5, 3.5, 6, false));
                genes.Add(new Gene($"{prefix}max_apt_width", 5.0 + rng.NextDouble() * 4.0, 5, 9, false));
                genes.Add(new Gene($"{prefix}plot_coverage", 0.15 + rng.NextDouble() * 0.75, 0.1, 0.9, false));
                genes.Add(new Gene($"{prefix}setback_front", rng.NextDouble() * 10, 0, 15, false));
                genes.Add(new Gene($"{prefix}setback_side", rng.NextDouble() * 10, 0, 15, false));
                genes.Add(new Gene($"{prefix}setback_rear", rng.NextDouble() * 10, 0, 15, false));
                genes.Add(new Gene($"{prefix}unit_height", 2.5 + rng.NextDouble() * 2.5, 2.5, 5, false));
                genes.Add(new Gene($"{prefix}max_footprint", 500 + rng.NextDouble() * 4500, 500, 5000, false));
                genes.Add(new Gene($"{prefix}rnd_offset", rng.NextDouble() * 0.5, 0, 0.5, false));
                genes.Add(new Gene($"{prefix}opening_side", rng.NextDouble() * 5.99, 0, 5.99, true));
                // The seed gene spans 1..100 and is rounded on decode, so decoded seeds fall
                // between 1 and 100.
                genes.Add(new Gene($"{prefix}seed", 1.0 + rng.NextDouble() * 99, 1, 100, true));
                genes.Add(new Gene($"{prefix}column_offset", rng.NextDouble() * 1.0, 0, 1, false));
                genes.Add(new Gene($"{prefix}ground_floor_scale", 1.0 + rng.NextDouble() * 0.5, 1, 1.5, false));
                genes.Add(new Gene($"{prefix}villa_sub_type", rng.NextDouble() * 2.99, 0, 2.99, true));
            }

            // The genome holds 19N+3 genes for N rows; for example 3 rows give 60 genes.
            return new Genome(genes.ToArray(), objectiveCount);
        }

        /// <summary>
        /// Seed a genome from land-use targets.
        /// </summary>
        public static Genome CreateFromTargets(LandUseTargetDto[] targets, int objectiveCount,
            Random rng, double mutationNoise = 0.0)
        {
            // Starting from a full template means every gene exists; genes the targets do not
            // mention keep their random start values.
            var genome = CreateTemplate(targets.Length, objectiveCount, rng);

            // Global params from targets
            double totalArea = 0;
            double totalSlots = 0;
            foreach (var t in targets)
            {
                if (t.PlotArea > 0)
                {
                    // In count mode a target fills at least one slot. Any other mode scales the
                    // percentage by the row count, floored at 1: 25 percent with 4 rows gives 1.0,
                    // and 10 percent with 4 rows gives 0.4, raised to 1. Targets with no positive
                    // PlotArea are skipped entirely.
                    double slots = t.Mode == "count" ? Math.Max(t.Value, 1) : Math.Max(1.0, (t.Value / 100.0) * targets.Length);
                    totalArea += t.PlotArea * slots;
                    totalSlots += slots;
                }
            }

            // The global genes change only when at least one target has a positive plot area.
            if (totalSlots > 0)
            {
                // Example: targets with 400 m² over 1 slot and 900 m² over 2 slots give (400 +
                // 1800) / 3 = 733.3. Its square root is 27.08, and times 0.4 that makes a
                // min_lot_width of about 10.83 before noise.
                double avgSlotArea = totalArea / totalSlots;
                SetGene(genome, "target_divisions", 0.0); // let optimizer refine
                SetGene(genome, "min_lot_width", Math.Sqrt(avgSlotArea) * 0.4 + Noise(rng, mutationNoise * 5));
            }

            // Per-typology from targets
            for (int i = 0; i < targets.Length; i++)
            {
                var t = targets[i];
                var prefix = $"t{i}_";

                // Allocation gene
                double allocVal = t.Mode == "percent" ? t.Value / 100.0 : 0.5;
                SetGene(genome, $"alloc_{i}", allocVal + Noise(rng, mutationNoise));

                // Shape
                int shapeIdx = Array.IndexOf(ShapeNames, t.Shape);
                if (shapeIdx >= 0)
                    SetGene(genome, $"{prefix}shape", shapeIdx + Noise(rng, mutationNoise * 0.5));

                // Levels, coverage, apt width, level variance from targets
                if (t.Levels.HasValue)
                    SetGene(genome, $"{prefix}levels", t.Levels.Value + Noise(rng, mutationNoise * 2));
                // Each gene gets noise scaled to its own range; with noise 0.3 and 6 target
                // levels, the levels gene lands within 5.4..6.6. A null field leaves the random
                // gene in place.
                if (t.Coverage.HasValue)
                    SetGene(genome, $"{prefix}plot_coverage", t.Coverage.Value + Noise(rng, mutationNoise * 0.1));
                if (t.AptWidth.HasValue)
                    SetGene(genome, $"{prefix}apt_width", t.AptWidth.Value + Noise(rng, mutationNoise * 1.0));
                if (t.LevelVariance.HasValue)
                    SetGene(genome, $"{prefix}level_variance", t.LevelVariance.Value + Noise(rng, mutationNoise));

                // Villa sub-type
                if (t.Shape == "Villa")
                {
                    // The sub-type gene is seeded only for Villa targets whose SubType appears in
                    // VillaSubTypes.
                    int sub = Array.IndexOf(VillaSubTypes, t.SubType);
                    if (sub >= 0)
                        SetGene(genome, $"{prefix}villa_sub_type", sub + Noise(rng, mutationNoise * 0.5));
                }
            }

            return genome;
        }

        /// <summary>
        /// Create initial population: mix of template-seeded and random genomes.
        /// </summary>
        public static Genome[] CreatePopulation(EvolutionConfig config, LandUseTargetDto[] targets,
            ObjectiveDefinition[] objectives)
        {
            // One Random drives every genome, so each genome's values depend on the ones generated
            // before it.
            var rng = new Random(config.BaseSeed);
            // Without targets, every genome is a random template with 3 rows.
            int rowCount = targets?.Length ?? 3;
            var pop = new Genome[config.PopulationSize];

            // Integer division seeds half the population from targets, so 7 yields 3, and none are
            // seeded when targets is null. Noise rises linearly as i / seedCount × 0.3; with 10
            // seeded genomes the noise runs 0, 0.03, ..., 0.27, so the first one is noise-free.
            int seedCount = targets != null ? config.PopulationSize / 2 : 0;
            for (int i = 0; i < seedCount; i++)
            {
                double noise = (double)i / seedCount * 0.3;
                pop[i] = CreateFromTargets(targets, objectives.Length, rng, noise);
            }

            for (int i = seedCount; i < config.PopulationSize; i++)
            {
                pop[i] = CreateTemplate(rowCount, objectives.Length, rng);
            }

            return pop;
        }

        /// <summary>
        /// Searches linearly and replaces only the first gene whose name matches; a name that
        /// matches no gene is ignored without error.
        /// </summary>
        private static void SetGene(Genome genome, string name, double value)
        {
            for (int i = 0; i < genome.Genes.Length; i++)
            {
                if (genome.Genes[i].Name == name)
                {
                    genome.Genes[i] = genome.Genes[i].WithValue(value);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns a value uniform in [-strength, strength). A zero, negative or NaN strength
        /// returns 0 without drawing from rng, so noise-free seeding advances the shared random
        /// sequence less.
        /// </summary>
        private static double Noise(Random rng, double strength)
        {
            if (!(strength > 0)) return 0;
            return (rng.NextDouble() - 0.5) * 2 * strength;
        }
    }

    /// <summary>
    /// DTO for land use targets used by the evolution genome.
    /// </summary>
    public class LandUseTargetDto
    {
        public string Id { get; set; } = "";
        public string Shape { get; set; } = "Simple";
        public string SubType { get; set; } = "";
        /// <summary>
        /// CreateFromTargets treats "count" and "percent" specially; any other string counts slots
        /// like percent but seeds the allocation at 0.5.
        /// </summary>
        public string Mode { get; set; } = "percent";
        public double Value { get; set; } = 25;
        /// <summary>
        /// A PlotArea of zero leaves the target out of the min_lot_width estimate.
        /// </summary>
        public double PlotArea { get; set; }
        public double GfaPerUnit { get; set; }
        /// <summary>
        /// The nullable fields seed genes only when set; a null field keeps the template's random
        /// value.
        /// </summary>
        public int? Levels { get; set; }
        public double? Coverage { get; set; }
        public double? AptWidth { get; set; }
        public int? LevelVariance { get; set; }
    }
}
