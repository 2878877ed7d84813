/*
 * Supplies the selection, variation and Pareto-ranking steps of a multi-objective genetic
 * algorithm over Genome objects, where higher fitness is better on every objective.
 * NonDominatedSort sets Rank and ComputeCrowdingDistance sets CrowdingDistance, and
 * TournamentSelect compares genomes through both, so those two must run on a population before it
 * is selected from. Crossover clones its parents before blending genes, while Mutate changes a
 * genome in place. Both route new values through Gene.WithValue, which clamps each value to its
 * gene's bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normero.Features.Evolution.Core
{
    public static class GeneticOperators
    {
        /// <summary>
        /// Tournament selection: pick <paramref name="tournamentSize"/> random individuals and return the best.
        /// </summary>
        public static Genome TournamentSelect(Genome[] population, int tournamentSize, Random rng)
        {
            // The first pick seeds the tournament, so a tournamentSize of 1 or less returns a
            // uniformly random genome. Picks are with replacement, so one genome can be drawn
            // several times.
            Genome best = population[rng.Next(population.Length)];
            for (int i = 1; i < tournamentSize; i++)
            {
                var candidate = population[rng.Next(population.Length)];
                if (IsBetter(candidate, best)) best = candidate;
            }
            return best;
        }

        /// <summary>
        /// Simulated binary crossover returning two children from two parents.
        /// </summary>
        public static (Genome child1, Genome child2) Crossover(Genome parent1, Genome parent2, double crossoverRate, Random rng)
        {
            var child1 = parent1.Clone();
            var child2 = parent2.Clone();

            // With probability 1 - crossoverRate the children stay plain clones; at rate 0.8
            // blending is skipped whenever the draw exceeds 0.8.
            if (rng.NextDouble() > crossoverRate) return (child1, child2);

            // Simulated Binary Crossover (SBX) for continuous genes
            double eta = 2.0; // distribution index
            for (int i = 0; i < child1.Genes.Length; i++)
            {
                if (rng.NextDouble() >= 0.5) // 50% chance to swap/blend this gene
                {
                    double u = rng.NextDouble();
                    // With eta 2, u = 0.25 gives beta = 0.5^(1/3) ≈ 0.794, so parents 0 and 10
                    // yield children 1.03 and 8.97. The children's sum always equals the parents'
                    // sum before clamping.
                    double beta = u < 0.5 
                        ? Math.Pow(2.0 * u, 1.0 / (eta + 1.0)) 
                        : Math.Pow(1.0 / (2.0 * (1.0 - u)), 1.0 / (eta + 1.0));

                    double v1 = parent1.Genes[i].Value;
                    double v2 = parent2.Genes[i].Value;

                    double c1 = 0.5 * ((1.0 + beta) * v1 + (1.0 - beta) * v2);
                    double c2 = 0.5 * ((1.0 - beta) * v1 + (1.0 + beta) * v2);

                    // Genes are matched by index, so both parents need the same gene layout.
                    // WithValue clamps, so a child can land exactly on Min or Max.
                    child1.Genes[i] = child1.Genes[i].WithValue(c1);
                    child2.Genes[i] = child2.Genes[i].WithValue(c2);
                }
            }

            return (child1, child2);
        }

        /// <summary>
        /// Polynomial mutation for genes.
        /// </summary>
        public static void Mutate(Genome genome, double mutationRate, double strength, Random rng)
        {
            // Polynomial mutation - much more standard for bounded continuous optimization
            double etaM = 10.0; // distribution index for mutation

            for (int i = 0; i < genome.Genes.Length; i++)
            {
                // Each gene mutates independently with probability mutationRate.
                if (rng.NextDouble() > mutationRate) continue;

                var gene = genome.Genes[i];
                double range = gene.Max - gene.Min;
                // A gene whose Min equals Max has no room to move and is left unchanged.
                if (range < 1e-9) continue;

                double u = rng.NextDouble();
                double delta;

                if (u < 0.5)
                {
                    // delta lies in [-1, 0) here and in [0, 1) in the other branch. etaM 10 keeps
                    // it near zero: u = 0.1 gives 0.2^(1/11) - 1 ≈ -0.136.
                    delta = Math.Pow(2.0 * u, 1.0 / (etaM + 1.0)) - 1.0;
                }
                else
                {
                    delta = 1.0 - Math.Pow(2.0 * (1.0 - u), 1.0 / (etaM + 1.0));
                }

                // The step scales with the gene's full range and the strength; a range of 10,
                // strength 0.2 and delta -0.136 move the value by about -0.27.
                double mutatedValue = gene.Value + delta * range * strength;

                // We don't need explicit clamping here as WithValue clamps,
                // but this distribution is naturally skewed towards current values.
                genome.Genes[i] = gene.WithValue(mutatedValue);
            }
        }

        // ── Pareto Sorting ───────────────────────────────────────────────────

        private static bool IsBetter(Genome a, Genome b)
        {
            // Lower rank wins, and ties go to the larger crowding distance, so boundary genomes
            // with infinite distance beat interior ones.
            if (a.Rank != b.Rank) return a.Rank < b.Rank;
            return a.CrowdingDistance > b.CrowdingDistance;
        }

        /// <summary>
        /// Non-dominated sorting: assigns Pareto ranks to all genomes.
        /// </summary>
        public static void NonDominatedSort(Genome[] population)
        {
            int n = population.Length;
            var dominationCount = new int[n];
            var dominatedSolutions = new List<int>[n];
            var fronts = new List<List<int>> { new List<int>() };

            for (int i = 0; i < n; i++)
                dominatedSolutions[i] = new List<int>();

            for (int i = 0; i < n; i++)
            {
                // Each pair is compared once, and dominance is recorded in whichever direction
                // holds.
                for (int j = i + 1; j < n; j++)
                {
                    if (population[i].Dominates(population[j]))
                    {
                        dominatedSolutions[i].Add(j);
                        dominationCount[j]++;
                    }
                    else if (population[j].Dominates(population[i]))
                    {
                        dominatedSolutions[j].Add(i);
                        dominationCount[i]++;
                    }
                }

                // dominationCount[i] is final here, since pairs with earlier indices were compared
                // in earlier passes and later ones in the inner loop.
                if (dominationCount[i] == 0)
                {
                    population[i].Rank = 0;
                    fronts[0].Add(i);
                }
            }

            int currentRank = 0;
            // Fronts are peeled off: each genome in the current front decrements the counts of the
            // genomes it dominates. Those that reach zero form the next rank, and the loop stops
            // once an empty front is appended.
            while (fronts[currentRank].Count > 0)
            {
                var nextFront = new List<int>();
                foreach (int i in fronts[currentRank])
                {
                    foreach (int j in dominatedSolutions[i])
                    {
                        dominationCount[j]--;
                        if (dominationCount[j] == 0)
                        {
                            population[j].Rank = currentRank + 1;
                            nextFront.Add(j);
                        }
                    }
                }
                currentRank++;
                fronts.Add(nextFront);
            }
        }

        /// <summary>
        /// Crowding distance for diversity preservation across the population.
        /// </summary>
        public static void ComputeCrowdingDistance(Genome[] population)
        {
            int n = population.Length;
            if (n == 0) return;
            // The objective count is taken from the first genome, so every genome must have at
            // least that many fitness values.
            int numObjectives = population[0].Fitness.Length;

            foreach (var ind in population)
                ind.CrowdingDistance = 0;

            for (int m = 0; m < numObjectives; m++)
            {
                var indices = Enumerable.Range(0, n).ToArray();
                int mLocal = m;
                Array.Sort(indices, (a, b) => population[a].Fitness[mLocal].CompareTo(population[b].Fitness[mLocal]));

                // The extremes of each objective get infinite distance so they win ties within a
                // rank.
                population[indices[0]].CrowdingDistance = double.PositiveInfinity;
                population[indices[n - 1]].CrowdingDistance = double.PositiveInfinity;

                double fMin = population[indices[0]].Fitness[m];
                double fMax = population[indices[n - 1]].Fitness[m];
                double range = fMax - fMin;

                // If every genome has the same value, this objective adds nothing beyond the
                // infinite ends.
                if (range < 1e-9) continue;

                for (int i = 1; i < n - 1; i++)
                {
                    // Gaps are normalised by the objective's span and measured across the whole
                    // array, regardless of Rank. Sorted values 0, 2 and 10 give the middle genome
                    // (10 - 0) / 10 = 1.
                    double dist = (population[indices[i + 1]].Fitness[m] - population[indices[i - 1]].Fitness[m]) / range;
                    population[indices[i]].CrowdingDistance += dist;
                }
            }
        }
    }
}
