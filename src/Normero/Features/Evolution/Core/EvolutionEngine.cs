using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Normero.Features.Evolution.Fitness;

namespace Normero.Features.Evolution.Core
{
    public class EvolutionConfig
    {
        public int PopulationSize { get; set; } = 100;
        public int MaxGenerations { get; set; } = 200;
        public int EliteCount { get; set; } = 5;
        public double CrossoverRate { get; set; } = 0.8;
        public double MutationRate { get; set; } = 0.15;
        public double MutationStrength { get; set; } = 0.2;
        public int TournamentSize { get; set; } = 3;
        public int StagnationLimit { get; set; } = 30;
        public double FitnessThreshold { get; set; } = 0.95;
        public int BaseSeed { get; set; } = 42;
        public int SurrogateUpdateInterval { get; set; } = 10;
        public int SurrogateTrainingSize { get; set; } = 500;
        public bool OutputToConduit { get; set; } = true;
        public int TopKVisualize { get; set; } = 5;
    }

    /// <summary>
    /// NSGA-II style loop: parents and offspring compete together, and survivors are chosen by
    /// Pareto rank, then crowding distance.
    /// </summary>
    public class EvolutionEngine
    {
        private readonly EvolutionConfig _config;
        private readonly ObjectiveDefinition[] _objectives;
        private readonly IFitnessComponent[] _fitnessComponents;
        private readonly Func<DecodedPlan, CancellationToken, Task<List<Dictionary<string, object>>>>? _evaluator;

        /// <summary>
        /// When true, the engine runs EXPENSIVE fitness evaluation on the top-K
        /// Pareto-front candidates every <see cref="GroundTruthInterval"/> generations.
        /// </summary>
        public int GroundTruthInterval { get; set; } = 10;
        public int GroundTruthTopK { get; set; } = 10;

        private Genome[] _population;
        private int _generation;
        private int _stagnationCounter;
        private double _bestScalarFitness;
        private bool _running;

        // ── Progress tracking ─────────────────────────────────────────────────

        /// <summary>Genomes evaluated so far in the current generation batch.</summary>
        private volatile int _evaluatedCount;

        /// <summary>Total genomes to evaluate in the current batch.</summary>
        private volatile int _totalToEvaluate;

        /// <summary>Current evolution phase label for UI.</summary>
        private volatile string _phase = "idle";

        /// <summary>Maximum concurrent genome evaluations to prevent CPU/RAM saturation.</summary>
        private const int MaxConcurrentGenomes = 4;

        public int Generation => _generation;
        public bool IsRunning => _running;
        public int EvaluatedCount => _evaluatedCount;
        public int TotalToEvaluate => _totalToEvaluate;
        public string Phase => _phase;

        // ── Analysis view properties ─────────────────────────────────────────

        /// <summary>Current population for analysis panel access.</summary>
        public Genome[] Population => _population;

        /// <summary>Current stagnation counter (generations without improvement).</summary>
        public int StagnationCounter => _stagnationCounter;

        /// <summary>Best scalar fitness ever achieved.</summary>
        public double BestScalarFitness => _bestScalarFitness;

        /// <summary>Configured maximum generations.</summary>
        public int MaxGenerations => _config.MaxGenerations;

        /// <summary>Objective names array.</summary>
        public string[] ObjectiveNames => _objectives?.Select(o => o.Name).ToArray() ?? Array.Empty<string>();

        public event Action<EvolutionProgress>? OnProgress;

        public EvolutionEngine(
            EvolutionConfig config,
            ObjectiveDefinition[] objectives,
            IFitnessComponent[] fitnessComponents,
            Func<DecodedPlan, CancellationToken, Task<List<Dictionary<string, object>>>>? evaluator = null)
        {
            _config = config;
            _objectives = objectives;
            _fitnessComponents = fitnessComponents;
            _evaluator = evaluator;
        }

        /// <summary>
        /// Runs the optimization loop.
        /// </summary>
        public async Task<Genome[]> RunAsync(LandUseTargetDto[]? targets = null, CancellationToken ct = default)
        {
            _running = true;
            _generation = 0;
            _stagnationCounter = 0;
            _bestScalarFitness = double.NegativeInfinity;
            _phase = "initializing";

            try
            {
                // Without targets the decoder is given three typology rows.
                int rowCount = targets?.Length ?? 3;

                // Initialize population
                _population = GenomeFactory.CreatePopulation(_config, targets, _objectives);
                _phase = "evaluating_gen0";
                // Generation zero uses cheap components only, because includeExpensive defaults to
                // false.
                await EvaluatePopulationAsync(_population, rowCount, ct);

                // Sort initial population
                GeneticOperators.NonDominatedSort(_population);
                GeneticOperators.ComputeCrowdingDistance(_population);

                ReportProgress();

                _phase = "evolving";
                // A fixed seed makes selection, crossover and mutation repeatable. Parallel
                // evaluation order does not draw on this generator.
                var rng = new Random(_config.BaseSeed);

                while (_generation < _config.MaxGenerations && !ct.IsCancellationRequested)
                {
                    _generation++;

                    // Dynamic mutation boost when stagnating
                    double strength = _config.MutationStrength;
                    double rate = _config.MutationRate;
                    // The boost starts past a third of the limit. Example: limit 30 and counter 15
                    // give ratio 0.5, strength ×2 and rate ×1.5, with the rate capped at 0.5.
                    if (_stagnationCounter > _config.StagnationLimit / 3)
                    {
                        double stagRatio = (double)_stagnationCounter / _config.StagnationLimit;
                        strength = _config.MutationStrength * (1.0 + 2.0 * stagRatio);
                        rate = Math.Min(0.5, _config.MutationRate * (1.0 + stagRatio));
                    }

                    // Create offspring
                    var offspring = new Genome[_config.PopulationSize];
                    // Children are produced in pairs; for an odd PopulationSize the last c2 is
                    // dropped.
                    for (int i = 0; i < _config.PopulationSize; i += 2)
                    {
                        var parent1 = GeneticOperators.TournamentSelect(_population, _config.TournamentSize, rng);
                        var parent2 = GeneticOperators.TournamentSelect(_population, _config.TournamentSize, rng);
                        var (c1, c2) = GeneticOperators.Crossover(parent1, parent2, _config.CrossoverRate, rng);
                        GeneticOperators.Mutate(c1, rate, strength, rng);
                        GeneticOperators.Mutate(c2, rate, strength, rng);
                        offspring[i] = c1;
                        if (i + 1 < _config.PopulationSize) offspring[i + 1] = c2;
                    }

                    // Evaluate offspring with cheap fitness components only
                    await EvaluatePopulationAsync(offspring, rowCount, ct, includeExpensive: false);

                    // Combine parent + offspring, re-sort, select top PopulationSize
                    var combined = _population.Concat(offspring).ToArray();
                    // Ranks and distances are recomputed over the merged set, because parent
                    // values from the last generation are not comparable with the new offspring.
                    GeneticOperators.NonDominatedSort(combined);
                    GeneticOperators.ComputeCrowdingDistance(combined);

                    // Select best by rank then crowding distance
                    Array.Sort(combined, (a, b) =>
                    {
                        if (a.Rank != b.Rank) return a.Rank.CompareTo(b.Rank);
                        // Within a rank, larger crowding distance sorts first so that diverse
                        // points survive truncation.
                        return b.CrowdingDistance.CompareTo(a.CrowdingDistance);
                    });

                    _population = combined.Take(_config.PopulationSize).ToArray();

                    // Every N gens: evaluate expensive fitness on top-K Pareto-front candidates
                    if (_generation % GroundTruthInterval == 0)
                    {
                        // Rescored survivors must be re-ranked, since their fitness vectors
                        // changed.
                        await EvaluateExpensiveTopKAsync(rowCount, ct);
                        // Re-sort after updating expensive fitness scores
                        GeneticOperators.NonDominatedSort(_population);
                        GeneticOperators.ComputeCrowdingDistance(_population);
                    }

                    // Check stagnation
                    var bestRank0 = _population.Where(g => g.Rank == 0).Select(g => WeightedFitnessAverage(g.Fitness)).DefaultIfEmpty(0).Max();
                    // Gains of 0.0005 or less count as stagnation, so tiny fluctuations do not
                    // reset the counter.
                    if (bestRank0 > _bestScalarFitness + 0.0005)
                    {
                        _bestScalarFitness = bestRank0;
                        _stagnationCounter = 0;
                    }
                    else
                    {
                        _stagnationCounter++;
                    }

                    ReportProgress();

                    // Stopping is checked after reporting, so the final generation is always
                    // reported.
                    if (_stagnationCounter >= _config.StagnationLimit || _bestScalarFitness >= _config.FitnessThreshold)
                        break;
                }

                // Return Pareto front
                return _population.Where(g => g.Rank == 0).ToArray();
            }
            finally
            {
                // IsRunning is cleared even when a cancellation or a failure escapes.
                _running = false;
            }
        }

        /// <summary>
        /// Decodes the top-K individuals from the Pareto front.
        /// </summary>
        public DecodedPlan[] GetTopPlans(int k, int typologyRowCount)
        {
            if (_population == null) return Array.Empty<DecodedPlan>();
            return _population
                .OrderBy(g => g.Rank)
                .ThenByDescending(g => g.CrowdingDistance)
                .Take(k)
                .Select(g => GenomeDecoder.Decode(g, typologyRowCount))
                .ToArray();
        }

        /// <summary>
        /// The progress counters are reset per batch; the UI reads them while evaluation runs on
        /// other threads.
        /// </summary>
        private async Task EvaluatePopulationAsync(Genome[] pop, int rowCount, CancellationToken ct, bool includeExpensive = false)
        {
            _totalToEvaluate = pop.Length;
            _evaluatedCount = 0;

            // With no bridge evaluator, plotMetrics are empty, so every objective becomes 0.
            if (_evaluator == null)
            {
                // Default: parallel proxy evaluation (no semaphore needed — it's CPU-cheap)
                await Parallel.ForEachAsync(pop, new ParallelOptions
                {
                    MaxDegreeOfParallelism = Environment.ProcessorCount,
                    CancellationToken = ct
                }, async (genome, token) =>
                {
                    await EvaluateGenomeAsync(genome, rowCount, token, includeExpensive);
                    System.Threading.Interlocked.Increment(ref _evaluatedCount);
                });
                return;
            }

            // Bridge evaluator: cap concurrent geometry materializations to prevent CPU/RAM saturation
            using var semaphore = new SemaphoreSlim(MaxConcurrentGenomes);
            // Every task is created at once but waits on the semaphore, so at most
            // MaxConcurrentGenomes evaluator calls overlap.
            var tasks = pop.Select(async genome =>
            {
                // A cancelled wait throws before the try, so Release is not called for a slot
                // never taken.
                await semaphore.WaitAsync(ct);
                try
                {
                    await EvaluateGenomeAsync(genome, rowCount, ct, includeExpensive);
                    System.Threading.Interlocked.Increment(ref _evaluatedCount);
                }
                finally
                {
                    semaphore.Release();
                }
            });

            await Task.WhenAll(tasks.ToArray());
        }

        /// <summary>
        /// Re-evaluates the top-K Pareto-front candidates with EXPENSIVE fitness components.
        /// This provides ground-truth GPU feedback to refine the cheap proxy scores found in the main loop.
        /// </summary>
        private async Task EvaluateExpensiveTopKAsync(int rowCount, CancellationToken ct)
        {
            // This only runs from the loop after initialisation, but it guards anyway.
            if (_population == null) return;

            // Skip if no expensive components are registered
            bool hasExpensive = false;
            for (int i = 0; i < _fitnessComponents.Length; i++)
                if (_fitnessComponents[i].Cost == FitnessCost.Expensive) { hasExpensive = true; break; }
            if (!hasExpensive) return;

            // Select top-K Pareto-front candidates by rank → crowding distance
            var topK = _population
                .OrderBy(g => g.Rank)
                .ThenByDescending(g => g.CrowdingDistance)
                .Take(GroundTruthTopK)
                .ToArray();

            foreach (var genome in topK)
            {
                ct.ThrowIfCancellationRequested();
                // Genomes are evaluated one at a time because the GPU path is serialised by its
                // own semaphore.
                await EvaluateGenomeAsync(genome, rowCount, ct, includeExpensive: true);
            }
        }

        /// <summary>
        /// Evaluates a single genome. When <paramref name="includeExpensive"/> is true,
        /// EXPENSIVE fitness components (GPU ground-truth) will also be evaluated.
        /// </summary>
        private async Task EvaluateGenomeAsync(Genome genome, int rowCount, CancellationToken ct, bool includeExpensive = false)
        {
            var plan = GenomeDecoder.Decode(genome, rowCount);
            // Example: 4 target divisions expect 5 plots.
            int totalExpectedPlots = plan.TargetDivisions + 1; // The typology rows + setback row

            // Use bridge evaluator if available, otherwise return empty for proxy components
            List<Dictionary<string, object>> plotMetrics;
            if (_evaluator != null)
            {
                plotMetrics = await _evaluator(plan, ct);
            }
            else
            {
                plotMetrics = new List<Dictionary<string, object>>();
            }

            double infeasibilityMultiplier = 1.0;
            // Example: 3 plots out of 5 expected gives a ratio of 0.6 and a multiplier of 0.36.
            if (totalExpectedPlots > 0 && plotMetrics.Count < totalExpectedPlots)
            {
                // Calculate feasibility ratio
                double feasibilityRatio = (double)plotMetrics.Count / totalExpectedPlots;
                // Use a quadratic penalty to strongly bias against infeasible layouts without flatlining the gradient
                infeasibilityMultiplier = feasibilityRatio * feasibilityRatio;
            }

            // Objectives and components are paired by index; objectives beyond the component count
            // keep their previous fitness.
            for (int objIdx = 0; objIdx < _objectives.Length; objIdx++)
            {
                if (objIdx >= _fitnessComponents.Length) break;
                var component = _fitnessComponents[objIdx];

                // Skip EXPENSIVE fitness components during cheap pop evaluation
                if (component.Cost == FitnessCost.Expensive && !includeExpensive)
                    continue;

                if (plotMetrics.Count > 0)
                {
                    var scores = await component.EvaluateBatchAsync(plotMetrics, ct);

                    // Average the per-plot scores as the objective value for this batch
                    double objValue = scores.Length > 0 ? scores.Average() : 0.0;

                    // Apply the strict infeasibility penalty
                    genome.Fitness[objIdx] = objValue * infeasibilityMultiplier;
                }
                else
                {
                    // If a rigid solver cluster completely failed, penalise the entire genome to zero.
                    genome.Fitness[objIdx] = 0.0;
                }
            }
        }

        /// <summary>
        /// This is a weight-normalised mean. Example: fitness {0.8, 0.4} with weights {3, 1} gives
        /// 0.7, and zero total weight gives 0.
        /// </summary>
        private double WeightedFitnessAverage(double[] fitness)
        {
            double sum = 0;
            double w = 0;
            for (int i = 0; i < Math.Min(fitness.Length, _objectives.Length); i++)
            {
                sum += fitness[i] * _objectives[i].Weight;
                w += _objectives[i].Weight;
            }
            return w > 0 ? sum / w : 0;
        }

        private void ReportProgress()
        {
            if (_population == null) return;
            var rank0 = _population.Where(g => g.Rank == 0).ToArray();
            OnProgress?.Invoke(new EvolutionProgress
            {
                Generation = _generation,
                MaxGenerations = _config.MaxGenerations,
                PopulationSize = _population.Length,
                ParetoFrontSize = rank0.Length,
                Phase = _phase,
                BestScalarFitness = _bestScalarFitness,
                StagnationCounter = _stagnationCounter,
                ObjectiveNames = _objectives.Select(o => o.Name).ToArray(),
                BestFitness = rank0.Length > 0
                    ? rank0.OrderByDescending(g => WeightedFitnessAverage(g.Fitness)).First().Fitness
                    : Array.Empty<double>()
            });
        }
    }

    public class EvolutionProgress
    {
        public int Generation { get; init; }
        public int MaxGenerations { get; init; }
        public int PopulationSize { get; init; }
        public int ParetoFrontSize { get; init; }
        public string Phase { get; init; } = "idle";
        public double BestScalarFitness { get; init; }
        public int StagnationCounter { get; init; }
        public string[] ObjectiveNames { get; init; } = Array.Empty<string>();
        public double[] BestFitness { get; init; } = Array.Empty<double>();
    }
}
