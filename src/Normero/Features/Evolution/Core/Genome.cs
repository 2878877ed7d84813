using System;

namespace Normero.Features.Evolution.Core
{
    /// <summary>
    /// A single gene: a bounded, named continuous parameter.
    /// </summary>
    public readonly struct Gene
    {
        public readonly string Name;
        public readonly double Value;
        public readonly double Min;
        public readonly double Max;
        public readonly bool IsDiscrete;

        public Gene(string name, double value, double min, double max, bool isDiscrete = false)
        {
            Name = name;
            // Clamping happens only on the value; a Min above Max makes Math.Clamp throw.
            Value = Math.Clamp(value, min, max);
            Min = min;
            Max = max;
            IsDiscrete = isDiscrete;
        }

        /// <summary>
        /// Every update goes through the constructor, so values are always clamped. IsDiscrete does
        /// not round here.
        /// </summary>
        public Gene WithValue(double v) => new Gene(Name, v, Min, Max, IsDiscrete);

        /// <summary>Normalized [0, 1] representation of the gene value.</summary>
        public double Normalized => (Max - Min) > 1e-9 ? (Value - Min) / (Max - Min) : 0;

        /// <summary>Creates a gene from a normalized [0,1] value.</summary>
        public Gene FromNormalized(double n) => WithValue(Min + n * (Max - Min));

        public override string ToString() => $"{Name}={Value:F2} [{Min:F1}–{Max:F1}]{(IsDiscrete ? " (int)" : "")}";
    }

    /// <summary>
    /// A genome encoding of a complete tree configuration.
    /// The encoding follows the target table schema: each row of the table is a "chromosome".
    /// </summary>
    public class Genome
    {
        /// <summary>All genes in this genome, ordered by location.row » type prefix.</summary>
        public Gene[] Genes { get; }

        /// <summary>Fitness scores per objective (higher = better).</summary>
        public double[] Fitness { get; set; }

        /// <summary>Pareto rank (0 = first front, lower is better).</summary>
        public int Rank { get; set; }

        /// <summary>Crowding distance within the same Pareto rank.</summary>
        public double CrowdingDistance { get; set; }

        public Genome(Gene[] genes, int objectiveCount)
        {
            Genes = genes;
            Fitness = new double[objectiveCount];
            // int.MaxValue marks a genome as not yet ranked, so it loses every comparison by rank.
            Rank = int.MaxValue;
            CrowdingDistance = 0;
        }

        /// <summary>Deep clone of this genome.</summary>
        public Genome Clone()
        {
            // Gene is a readonly struct, so the array clone copies values and the clone shares no
            // state with the source.
            var clone = new Genome((Gene[])Genes.Clone(), Fitness.Length);
            Array.Copy(Fitness, clone.Fitness, Fitness.Length);
            clone.Rank = Rank;
            clone.CrowdingDistance = CrowdingDistance;
            return clone;
        }

        /// <summary>Gets the value of a named gene.</summary>
        public double Get(string name)
        {
            for (int i = 0; i < Genes.Length; i++)
                if (Genes[i].Name == name) return Genes[i].Value;
            // NaN signals a missing name. Since NaN compares false, callers should test with
            // double.IsNaN.
            return double.NaN;
        }

        /// <summary>Checks if this genome dominates <paramref name="other"/> (Pareto dominance).</summary>
        public bool Dominates(Genome other)
        {
            bool atLeastOneBetter = false;
            for (int i = 0; i < Fitness.Length; i++)
            {
                // Any worse objective rules out dominance; genomes with equal fitness do not
                // dominate each other.
                if (Fitness[i] < other.Fitness[i]) return false;
                if (Fitness[i] > other.Fitness[i]) atLeastOneBetter = true;
            }
            return atLeastOneBetter;
        }
    }

    /// <summary>
    /// Defines an optimization objective.
    /// </summary>
    public class ObjectiveDefinition
    {
        public string Name { get; init; } = "";
        public string MetricKey { get; init; } = "";   // key into the analysis results
        public double Weight { get; init; } = 1.0;
        public bool Maximize { get; init; } = true;    // if false, minimize

        /// <summary>
        /// Target value to seek with a tolerance band. Used by ratio/coverage objectives
        /// so the optimizer genuinely tries to hit them instead of just maximizing.
        /// Set <see cref="TargetValue"/> ≤ 0 to disable (pure maximize/minimize).
        /// </summary>
        public double TargetValue { get; init; } = 0;
        /// <summary>Half-width tolerance: score reaches max at exact target, penalises beyond ±tolerance.</summary>
        public double Tolerance { get; init; } = 0;

        /// <summary>
        /// Converts a raw metric value into a fitness score.
        /// When <see cref="TargetValue"/> is active, treats the objective as a "seek target" (higher = better).
        /// </summary>
        public double Score(double rawValue)
        {
            // Target mode needs both TargetValue and Tolerance above zero. Example: target 40,
            // tolerance 10, raw 45 gives 0.5, and raw 50 or beyond gives 0.
            if (TargetValue > 0 && Tolerance > 0)
            {
                // Ratio/coverage mode: maximise the score but cap it at 1.0 by dividing by tolerance margin.
                double diff = Math.Abs(rawValue - TargetValue);
                return Math.Max(0, 1.0 - diff / Tolerance);
            }
            // Minimised objectives are negated so that higher is better everywhere.
            return Maximize ? rawValue : -rawValue;
        }
    }
}
