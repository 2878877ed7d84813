/*
 * Runs a multi-objective evolutionary search over plot-division plans and serves its start, stop,
 * progress and top-plan requests. Start checks that no run is active, clamps the configuration,
 * builds objectives and one fitness component per objective, then launches a background pipeline
 * and returns at once; callers poll for progress. The pipeline tries five subdivision variants,
 * keeps the best-scoring plot set, builds an evaluator closure that runs the plot system in
 * metrics-only mode on a sample of those plots, then creates and runs the engine. A progress
 * handler feeds a surrogate trainer and writes per-generation logs. The request handlers and the
 * background pipeline share _handlerPhase, _engine and _cts, and the phase returns to idle when
 * the pipeline ends.
 */
using Normero.Core.Infrastructure.Services;
using Normero.Features.Evolution.Core;
using Normero.Features.Evolution.Fitness;
using Normero.Features.Evolution.Surrogate;
using Normero.Features.Reports.Providers;
using Normero.Features.Systems.Implementations;
using Normero.Features.Systems.Services;
using Normero.Features.SunStudy.Core;
using Normero.Features.Urban.Services;
using Rhino;
using Rhino.Geometry;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using LandUseTargetDto = Normero.Features.Evolution.Core.LandUseTargetDto;

namespace Normero.Features.Evolution.Handlers;

/// <summary>
/// Handles StartEvolution, StopEvolution, GetEvolutionProgress, GetTopPlans.
/// Runs the full pipeline: pre-subdivision → engine-driven evolution,
/// logging progress for each generation.
/// </summary>
public class EvolutionHandler
{
    /// <summary>
    /// Created only once pre-subdivision finishes, so it stays null until the first pipeline
    /// reaches that point. It is not cleared after a run, which lets progress and top-plan requests
    /// read the last run, and the next start replaces it.
    /// </summary>
    private EvolutionEngine _engine;
    /// <summary>
    /// A new source is created for each start. Stop cancels it, and its token flows through
    /// pre-subdivision, every evaluator call and the engine run.
    /// </summary>
    private CancellationTokenSource _cts;
    /// <summary>
    /// Rebuilt for each run once the engine exists, sized from the engine's first genome.
    /// </summary>
    private SurrogateTrainer _surrogateTrainer;
    /// <summary>
    /// Marked volatile because the background pipeline writes it while request handlers read it on
    /// other threads. It is what blocks a second start and allows a stop during pre-subdivision,
    /// when _engine is still null or left over from an earlier run.
    /// </summary>
    private volatile string _handlerPhase = "idle"; // idle | pre_subdivision | running
    /// <summary>
    /// RunEvolutionAsync reads this field rather than taking a parameter, so it must be set before
    /// the pipeline reaches the engine phase.
    /// </summary>
    private int _currentOptimizeRunNumber;
    /// <summary>
    /// Raw plot count of the chosen subdivision, before sampling. Every top plan reports it as
    /// TotalPlots.
    /// </summary>
    private int _cachedPlotCount;

    /// <summary>
    /// Start evolutionary optimization.
    /// Request: population_size, max_generations, crossover_rate, mutation_rate, objectives[].
    /// </summary>
    public Task<StartEvolutionResponse> HandleStartEvolutionAsync(StartEvolutionRequest request)
    {
        // Any exception during setup becomes a failed response, and the phase is put back to idle
        // so a later start is not blocked.
        try
        {
            // Both checks are needed. During pre-subdivision _engine is null or belongs to a
            // finished run, so IsRunning alone would let a second pipeline start.
            if ((_engine != null && _engine.IsRunning) || _handlerPhase == "pre_subdivision")
            {
                return Task.FromResult(new StartEvolutionResponse
                {
                    Success = false,
                    Error = "Evolution is already running. Stop it first."
                });
            }

            // Non-positive request fields fall back to defaults, and population and generations
            // are capped. For example, PopulationSize 50 becomes 30, 0 becomes 20, and
            // MaxGenerations 500 becomes 200. Crossover, mutation and threshold rates get no upper
            // bound here.
            var config = new EvolutionConfig
            {
                PopulationSize = request.PopulationSize > 0 ? Math.Min(request.PopulationSize, 30) : 20,
                MaxGenerations = request.MaxGenerations > 0 ? Math.Min(request.MaxGenerations, 200) : 50,
                CrossoverRate = request.CrossoverRate > 0 ? request.CrossoverRate : 0.8,
                MutationRate = request.MutationRate > 0 ? request.MutationRate : 0.15,
                MutationStrength = request.MutationStrength > 0 ? request.MutationStrength : 0.1,
                StagnationLimit = request.StagnationLimit > 0 ? request.StagnationLimit : 15,
                FitnessThreshold = request.FitnessThreshold > 0 ? request.FitnessThreshold : 0.95,
                BaseSeed = request.Seed > 0 ? request.Seed : 42
            };

            // Objectives are built first because the fitness components are derived from them
            // one-to-one, in the same order.
            var objectives = BuildObjectives(request.Objectives);

            // Build fitness components from objective definitions
            var fitnessComponents = BuildFitnessComponents(objectives);

            // Extract targets for evaluation context
            LandUseTargetDto[] targets = null;
            // Null strings in each target are replaced with defaults. A null or empty target list
            // leaves targets null, which later makes pre-subdivision return null, so the evaluator
            // runs without cached plots.
            if (request.Targets != null && request.Targets.Length > 0)
                targets = request.Targets.Select(t => new LandUseTargetDto {
                    Id = t.Id ?? "", Shape = t.Shape ?? "Simple", SubType = t.SubType ?? "", Mode = t.Mode ?? "percent",
                    Value = t.Value, PlotArea = t.PlotArea, GfaPerUnit = t.GfaPerUnit, Levels = t.Levels,
                    Coverage = t.Coverage, AptWidth = t.AptWidth, LevelVariance = t.LevelVariance
                }).ToArray();

            // Set up logging
            _currentOptimizeRunNumber = PanelLogger.BeginSmartPlotsOptimization();
            // A local copy is captured so the background pipeline logs under the run number of
            // this start.
            var optimizeRunNumber = _currentOptimizeRunNumber;

            _cts = new CancellationTokenSource();
            // The phase is set before the fire-and-forget call, so an immediate poll, stop or
            // second start sees the run as active.
            _handlerPhase = "pre_subdivision";

            // Fire-and-forget: pre-compute subdivision + run evaluation in background
            // Frontend polls GetEvolutionProgress for updates
            _ = RunFullEvolutionPipelineAsync(config, objectives, fitnessComponents, targets, optimizeRunNumber, _cts.Token);

            // This returns before any subdivision or evaluation work is done. Success only means
            // the pipeline was launched, and later failures show up in logs and in progress polls.
            return Task.FromResult(new StartEvolutionResponse
            {
                Success = true,
                Message = $"Evolution starting: pop={config.PopulationSize}, maxGen={config.MaxGenerations}, " +
                          $"objectives={objectives.Length}. Pre-computing subdivisions..."
            });
        }
        catch (Exception ex)
        {
            // Resetting here matters only if the exception came after the phase was set. Otherwise
            // the phase is already idle.
            _handlerPhase = "idle";
            return Task.FromResult(new StartEvolutionResponse { Success = false, Error = ex.Message });
        }
    }

    /// <summary>Stop the running evolution.</summary>
    public Task<StopEvolutionResponse> HandleStopEvolutionAsync(StopEvolutionRequest request)
    {
        try
        {
            // Stopping is allowed while the engine runs or while pre-subdivision is still
            // underway.
            if ((_engine == null || !_engine.IsRunning) && _handlerPhase != "pre_subdivision")
            {
                return Task.FromResult(new StopEvolutionResponse
                {
                    Success = false,
                    Error = "No evolution is currently running."
                });
            }

            // Cancel only signals the token. The pipeline notices it at its next check or inside
            // awaited calls, and its finally block sets the phase back to idle.
            _cts?.Cancel();

            return Task.FromResult(new StopEvolutionResponse
            {
                Success = true,
                Message = "Evolution stop requested."
            });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new StopEvolutionResponse { Success = false, Error = ex.Message });
        }
    }

    /// <summary>Get current evolution progress.</summary>
    public Task<GetEvolutionProgressResponse> HandleGetEvolutionProgressAsync(GetEvolutionProgressRequest request)
    {
        try
        {
            // Here no run has reached engine creation. The response counts as successful only
            // while pre-subdivision is in progress.
            if (_engine == null)
            {
                // During pre-subdivision phase, _engine is null but we're running
                bool isPreSub = _handlerPhase == "pre_subdivision";
                return Task.FromResult(new GetEvolutionProgressResponse
                {
                    Success = isPreSub,
                    IsRunning = isPreSub,
                    Phase = _handlerPhase,
                    Error = isPreSub ? null : "No evolution engine initialized."
                });
            }

            // Rank 0 marks the first Pareto front. The best entry is the front member with the
            // largest unweighted sum of objective values, so objective weights play no part in
            // this choice.
            Genome[] pareto = _engine.Population?.Where(g => g.Rank == 0).ToArray();
            double[] bestFitness = (pareto != null && pareto.Length > 0)
                ? pareto.OrderByDescending(g => g.Fitness.Sum()).First().Fitness
                : Array.Empty<double>();

            // Sanitize for JSON: replace NaN/Infinity with fallback
            if (bestFitness.Length > 0)
                bestFitness = bestFitness.Select(v => double.IsFinite(v) ? v : 0.0).ToArray();
            // Clamp bestScalarFitness: -Infinity when no evaluations yet
            double safeBestScalar = _engine.BestScalarFitness;
            // This happens, for example, when the engine's best scalar is still -Infinity before
            // any evaluation. Zero is reported instead, so the JSON response stays valid.
            if (!double.IsFinite(safeBestScalar)) safeBestScalar = 0.0;

            // Phase is taken from the engine, not from _handlerPhase, once the engine exists.
            return Task.FromResult(new GetEvolutionProgressResponse
            {
                Success = true,
                Generation = _engine.Generation,
                MaxGenerations = _engine.MaxGenerations,
                IsRunning = _engine.IsRunning,
                ParetoFrontSize = pareto?.Length ?? 0,
                BestFitness = bestFitness,
                BestScalarFitness = safeBestScalar,
                Stagnation = _engine.StagnationCounter,
                ObjectiveNames = _engine.ObjectiveNames,
                EvaluatedCount = _engine.EvaluatedCount,
                TotalToEvaluate = _engine.TotalToEvaluate,
                Phase = _engine.Phase
            });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new GetEvolutionProgressResponse { Success = false, Error = ex.Message });
        }
    }

    /// <summary>Get the top N Pareto-optimal plans from the last completed run.</summary>
    public Task<GetTopPlansResponse> HandleGetTopPlansAsync(GetTopPlansRequest request)
    {
        try
        {
            if (_engine == null)
            {
                return Task.FromResult(new GetTopPlansResponse
                {
                    Success = false,
                    Error = "No evolution engine initialized."
                });
            }

            // Non-positive request values fall back to 5 plans and 3 typology rows.
            int count = request.Count > 0 ? request.Count : 5;
            int typoRows = request.TypologyRowCount > 0 ? request.TypologyRowCount : 3;

            // Reads whatever the current engine holds, so during a run this returns the best plans
            // found so far rather than a finished result.
            var topPlans = _engine.GetTopPlans(count, typoRows);

            // Each plan and its typology parameters are copied field by field into transport DTOs.
            // TotalPlots is the same cached count for every plan.
            var dtos = topPlans.Select(p => new DecodedPlanDto
            {
                Allocations = p.Allocations,
                TargetDivisions = p.TargetDivisions,
                MinLotWidth = p.MinLotWidth,
                TotalPlots = _cachedPlotCount,
                SubdivisionStrategy = p.SubdivisionStrategy,
                Typologies = p.TypologyParams.Select(tp => new DecodedTypologyDto
                {
                    Shape = tp.Shape,
                    Levels = tp.Levels,
                    LevelVariance = tp.LevelVariance,
                    MinLevel = tp.MinLevel,
                    MaxLevel = tp.MaxLevel,
                    AptWidth = tp.AptWidth,
                    MinAptWidth = tp.MinAptWidth,
                    MaxAptWidth = tp.MaxAptWidth,
                    PlotCoverage = tp.PlotCoverage,
                    SetbackFront = tp.SetbackFront,
                    SetbackSide = tp.SetbackSide,
                    SetbackRear = tp.SetbackRear,
                    UnitHeight = tp.UnitHeight,
                    MaxFootprint = tp.MaxFootprint,
                    RndOffset = tp.RndOffset,
                    OpeningSide = tp.OpeningSide,
                    Seed = tp.Seed,
                    ColumnOffset = tp.ColumnOffset,
                    GroundFloorScale = tp.GroundFloorScale,
                    VillaSubType = tp.VillaSubType
                }).ToArray()
            }).ToArray();

            return Task.FromResult(new GetTopPlansResponse
            {
                Success = true,
                Plans = dtos
            });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new GetTopPlansResponse { Success = false, Error = ex.Message });
        }
    }

    // --- Private helpers ---

    /// <summary>
    /// Full evolution pipeline: pre-subdivision → evaluator → evolution engine.
    /// </summary>
    private async Task RunFullEvolutionPipelineAsync(
        EvolutionConfig config,
        ObjectiveDefinition[] objectives,
        IFitnessComponent[] fitnessComponents,
        LandUseTargetDto[] targets,
        int runNum,
        CancellationToken ct)
    {
        // Exceptions thrown here are mostly from setup, because RunEvolutionAsync catches its own
        // errors and cancellation.
        try
        {
            // ── Phase 1: Pre-subdivision ──
            _handlerPhase = "pre_subdivision";
            List<PlotWithTypology> preSubdividedPlots = null;

            var preSubSw = Stopwatch.StartNew();
            // The stopwatch times all subdivision variants together, and that time feeds the
            // per-evaluation estimate below.
            preSubdividedPlots = await PrecomputeBestSubdivision(targets, config.BaseSeed, runNum, ct);
            preSubSw.Stop();

            // A cancellation inside the variant loop makes the loop exit instead of throwing. This
            // check is what stops the pipeline before an engine is created.
            if (ct.IsCancellationRequested) return;

            // The rest of the pipeline has to work when the subdivision result is null, so the
            // counts fall back to zero.
            int rawPlotCount = preSubdividedPlots?.Count ?? 0;
            int sampledPlotCount = Math.Min(rawPlotCount, MaxPlotsPerEval);
            // The 5.0 matches the five subdivision variants, giving the time per full run, scaled
            // to the share of plots actually evaluated. For example, 10000 ms over 100 plots gives
            // 2000 × 40 / 100 = 800 ms, logged as 0.8 s. Math.Max avoids division by zero when no
            // plots exist.
            double estimatedSecPerEval = preSubSw.ElapsedMilliseconds / 5.0 * sampledPlotCount / Math.Max(rawPlotCount, 1);
            // Stored so that top-plan requests can report the full plot count.
            _cachedPlotCount = rawPlotCount;

            // Build evaluator over the pre-subdivided plots
            var evaluator = BuildEvaluator(targets, runNum, preSubdividedPlots);

            // Create engine and wire progress
            _engine = new EvolutionEngine(config, objectives, fitnessComponents, evaluator);

            // Log start
            // Use anonymous type to guarantee camelCase JSON keys
            var evolInfo = JsonSerializer.Serialize(new
            {
                mode = "start",
                runNumber = runNum,
                config = new
                {
                    popSize = config.PopulationSize,
                    maxGens = config.MaxGenerations,
                    crossover = config.CrossoverRate,
                    mutation = config.MutationRate,
                    mutStrength = config.MutationStrength,
                    stagnation = config.StagnationLimit,
                    threshold = config.FitnessThreshold,
                    baseSeed = config.BaseSeed,
                    groundTruthInterval = _engine.GroundTruthInterval
                },
                objectives = objectives.Select(o => new { name = o.Name, metricKey = o.MetricKey, weight = o.Weight, maximize = o.Maximize, targetValue = o.TargetValue, tolerance = o.Tolerance }),
                targets = targets?.Select(t => new { id = t.Id, shape = t.Shape, subType = t.SubType, mode = t.Mode, value = t.Value, plotArea = t.PlotArea, levels = t.Levels, coverage = t.Coverage, aptWidth = t.AptWidth }),
                totalPlots = rawPlotCount,
                inputPlots = sampledPlotCount,
                estimatedSecPerEval = Math.Round(estimatedSecPerEval / 1000.0, 1)
            });
            // The start record is written only after the engine exists, so the logged ground-truth
            // interval is the engine's own value.
            PanelLogger.LogSmartPlotsOptimize(runNum, evolInfo, "Evolution", "Start");

            // Set only after the engine is assigned, so from here stop and start checks can rely
            // on IsRunning as well.
            _handlerPhase = "running";

            // ── Phase 2: Run evolution engine ──
            await RunEvolutionAsync(targets, ct);
        }
        catch (OperationCanceledException)
        {
            // The engine hasn't started yet (cancelled during pre-subdivision).
            RhinoApp.WriteLine("[Evolution] Cancelled during setup.");
        }
        catch (Exception ex)
        {
            // Setup errors are reported both to the Rhino console and to the panel log, tagged
            // with the phase they occurred in.
            RhinoApp.WriteLine("[Evolution] Pipeline error: " + ex.Message);
            var errInfo = JsonSerializer.Serialize(new
            {
                mode = "error",
                phase = _handlerPhase,
                message = ex.Message
            });
            PanelLogger.LogSmartPlotsOptimize(runNum, errInfo, "Evolution", "Error");
        }
        finally
        {
            // Runs on completion, cancellation and error alike, so the handler can always accept a
            // new start afterwards.
            _handlerPhase = "idle";
        }
    }

    /// <summary>
    /// Wires the progress handler onto the engine, runs it, and logs a completion, cancellation or
    /// error record. It handles its own exceptions, so none of them reach the pipeline's catch
    /// blocks.
    /// </summary>
    private async Task RunEvolutionAsync(LandUseTargetDto[] targets, CancellationToken ct)
    {
        // Captured at the start so the progress closure and the completion logs all use the same
        // run number.
        int runNum = _currentOptimizeRunNumber;
        var sw = Stopwatch.StartNew();

        try
        {
            if (_engine != null)
            {
                // Build surrogate trainer (use actual plan dimension count from engine config)
                int planDimCount = _engine.Population?.FirstOrDefault()?.Genes.Length ?? 30;
                int fitnessCountGuess = _engine.Population?.FirstOrDefault()?.Fitness.Length ?? 3;
                // The surrogate is sized with the input dimension count and the output count taken
                // from the first genome.
                _surrogateTrainer = new SurrogateTrainer(planDimCount, fitnessCountGuess, 64, 32);

                // Subscribed once per engine and invoked on each progress report. It reads _engine
                // and _surrogateTrainer from the fields, not from locals.
                _engine.OnProgress += (progress) =>
                {
                    if (_engine.Population == null || _surrogateTrainer == null) return;

                    // Collect samples from ground-truth evaluated genomes
                    foreach (var g in _engine.Population)
                    {
                        // A genome that survives several generations is added again at each
                        // report. A genome whose fitness values are all zero or negative is never
                        // sampled.
                        if (g.Fitness.Any(f => f > 0)) // Only evaluated genomes
                        {
                            // Inputs are the genes' normalized values and outputs are the raw
                            // fitness values, both converted to float for the trainer.
                            var inputs = new float[g.Genes.Length];
                            for (int i = 0; i < g.Genes.Length; i++)
                                inputs[i] = (float)g.Genes[i].Normalized;

                            var outputs = g.Fitness.Select(f => (float)f).ToArray();
                            _surrogateTrainer.AddSample(inputs, outputs);
                        }
                    }

                    // Retrain surrogate at ground-truth intervals
                    if (_engine.Generation > 0 && _engine.Generation % _engine.GroundTruthInterval == 0)
                    {
                        // Training runs only on generations that are multiples of the interval,
                        // for example 5, 10 and 15 when it is 5. A negative loss from Train skips
                        // the GPU upload and the log line.
                        float loss = _surrogateTrainer.Train();
                        if (loss >= 0)
                        {
                            _surrogateTrainer.UploadToGpu();
                            RhinoApp.WriteLine($"[Evolution] Surrogate retrained at gen {_engine.Generation}: loss={loss:F6}, samples={_surrogateTrainer.SampleCount}");
                        }
                    }

                    // Log per-generation performance
                    try
                    {
                        // Values are rounded to six decimals to keep log entries compact. The
                        // elapsed time is measured from the start of RunEvolutionAsync, not from
                        // the start of pre-subdivision.
                        var genInfo = JsonSerializer.Serialize(new
                        {
                            mode = "generation",
                            generation = progress.Generation,
                            paretoFrontSize = progress.ParetoFrontSize,
                            bestScalarFitness = Math.Round(progress.BestScalarFitness, 6),
                            stagnation = progress.StagnationCounter,
                            elapsedMs = sw.ElapsedMilliseconds,
                            bestFitness = progress.BestFitness.Select(f => Math.Round(f, 6)),
                            objectiveNames = progress.ObjectiveNames
                        });
                        PanelLogger.LogSmartPlotsOptimize(runNum, genInfo, "Evolution", "Generation");

                        // The statistics below cover only the rank-0 front of the current
                        // population.
                        var paretoGenomes = _engine.Population?.Where(g => g.Rank == 0).ToArray();
                        if (paretoGenomes != null && paretoGenomes.Length > 0)
                        {
                            var paretoBest = paretoGenomes.OrderByDescending(g => g.Fitness.Sum()).First();
                            // Per-objective mean over the front, with a genome that has fewer
                            // entries counting as 0 for the missing objective.
                            var dimMeans = Enumerable.Range(0, paretoBest.Fitness.Length)
                                .Select(i => Math.Round(paretoGenomes.Average(g => i < g.Fitness.Length ? g.Fitness[i] : 0), 6));
                            var dimStds = Enumerable.Range(0, paretoBest.Fitness.Length)
                                .Select(i => {
                                    var vals = paretoGenomes.Select(g => i < g.Fitness.Length ? g.Fitness[i] : 0).ToArray();
                                    var mean = vals.Average();
                                    // Population standard deviation, dividing by the count. For
                                    // example, values 0.2 and 0.4 give mean 0.3, variance 0.01 and
                                    // std 0.1.
                                    var variance = vals.Average(v => (v - mean) * (v - mean));
                                    return Math.Round(Math.Sqrt(variance), 6);
                                });
                            // Infinite crowding distances count as 0 in the average. A front of
                            // one genome reports 0.
                            var statsInfo = JsonSerializer.Serialize(new
                            {
                                generation = progress.Generation,
                                paretoSize = paretoGenomes.Length,
                                paretoBest = paretoBest.Fitness.Select(f => Math.Round(f, 6)),
                                paretoMean = dimMeans,
                                paretoStd = dimStds,
                                avgCrowding = paretoGenomes.Length > 1 ? Math.Round(paretoGenomes.Average(g => g.CrowdingDistance == double.PositiveInfinity ? 0 : g.CrowdingDistance), 6) : 0
                            });
                            PanelLogger.LogSmartPlotsOptimizeStats(runNum, statsInfo, "Evolution", "GenStats");
                        }
                    }
                    catch { /* logging is non-critical */ }
                };
            }

            // Returns the final Pareto front. A cancellation that surfaces as an exception goes to
            // the catch below instead.
            var pareto = await _engine.RunAsync(targets, ct);
            sw.Stop();

            string stopReason = ct.IsCancellationRequested ? "cancelled" :
                                _engine.Generation >= (_engine.Population?.Length > 0 ? 200 : 0) ? "max_generations" :
                                "converged_or_stagnation";
            var completeInfo = JsonSerializer.Serialize(new
            {
                mode = "complete",
                generations = _engine.Generation,
                elapsedMs = sw.ElapsedMilliseconds,
                paretoSize = pareto.Length,
                stopReason,
                bestScore = pareto.Length > 0
                    ? pareto.OrderByDescending(g => g.Fitness.Sum()).First().Fitness.Select(f => Math.Round(f, 6))
                    : Enumerable.Empty<double>()
            });
            PanelLogger.LogSmartPlotsOptimize(runNum, completeInfo, "Evolution", "Complete");

            RhinoApp.WriteLine($"[Evolution] Complete: {pareto.Length} Pareto-optimal solutions found.");
        }
        catch (OperationCanceledException)
        {
            // This record is still tagged "complete", with stopReason user_cancelled and a Pareto
            // size of 0 whatever the engine held.
            sw.Stop();
            var cancelInfo = JsonSerializer.Serialize(new
            {
                mode = "complete",
                generations = _engine?.Generation ?? 0,
                elapsedMs = sw.ElapsedMilliseconds,
                paretoSize = 0,
                stopReason = "user_cancelled"
            });
            PanelLogger.LogSmartPlotsOptimize(runNum, cancelInfo, "Evolution", "Complete");
            RhinoApp.WriteLine("[Evolution] Stopped by user.");
        }
        catch (Exception ex)
        {
            sw.Stop();
            // The stack trace is cut to its first 500 characters to bound the log entry size.
            var errInfo = JsonSerializer.Serialize(new
            {
                mode = "error",
                generation = _engine?.Generation ?? 0,
                elapsedMs = sw.ElapsedMilliseconds,
                message = ex.Message,
                stack = ex.StackTrace?.Substring(0, Math.Min(ex.StackTrace?.Length ?? 0, 500))
            });
            PanelLogger.LogSmartPlotsOptimize(runNum, errInfo, "Evolution", "Error");
            RhinoApp.WriteLine("[Evolution] Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Missing fields get defaults: a null name becomes "Unnamed", a weight of 0 becomes 1.0 and a
    /// tolerance of 0 becomes 0.1. With no request objectives, four defaults are used with weights
    /// 1.0, 1.0, 0.5 and 0.3.
    /// </summary>
    private static ObjectiveDefinition[] BuildObjectives(EvolutionObjectiveDto[] requested)
    {
        if (requested != null && requested.Length > 0)
        {
            return requested.Select(o => new ObjectiveDefinition
            {
                Name = o.Name ?? "Unnamed",
                MetricKey = o.MetricKey ?? "",
                Weight = o.Weight > 0 ? o.Weight : 1.0,
                Maximize = o.Maximize,
                TargetValue = o.TargetValue,
                Tolerance = o.Tolerance > 0 ? o.Tolerance : 0.1
            }).ToArray();
        }

        // Default: balanced urban planning objectives mapped to our metric keys
        return new[]
        {
            new ObjectiveDefinition { Name = "Density", MetricKey = "far", Weight = 1.0, Maximize = true },
            new ObjectiveDefinition { Name = "Quality", MetricKey = "urban_quality_score", Weight = 1.0, Maximize = true },
            new ObjectiveDefinition { Name = "Spatial", MetricKey = "enclosure_ratio", Weight = 0.5, Maximize = true },
            new ObjectiveDefinition { Name = "Plot Shape", MetricKey = "plot_shape", Weight = 0.3, Maximize = true }
        };
    }

    /// <summary>
    /// Build fitness components from objective definitions.
    /// Each component wraps a metric computation for its objective.
    /// </summary>
    private static IFitnessComponent[] BuildFitnessComponents(ObjectiveDefinition[] objectives)
    {
        // Every case below adds exactly one component, so component i always lines up with
        // objective i.
        var components = new List<IFitnessComponent>();

        foreach (var obj in objectives)
        {
            switch (obj.MetricKey)
            {
                case "far":
                    // "far" and "gsi" both use DensityFitness but set different targets. A
                    // non-positive target value falls back to 2.0 for "far" and 0.35 for "gsi".
                    components.Add(new DensityFitness { TargetFar = obj.TargetValue > 0 ? obj.TargetValue : 2.0 });
                    break;
                case "gsi":
                    components.Add(new DensityFitness { TargetGsi = obj.TargetValue > 0 ? obj.TargetValue : 0.35 });
                    break;
                case "urban_quality_score":
                    components.Add(new QualityFitness());
                    break;
                // Several metric keys map to the same component, so two objectives can end up
                // scoring the same thing.
                case "pvr":
                case "enclosure_ratio":
                    components.Add(new SpatialFitness());
                    break;
                case "solar_orientation_score":
                case "solar_exposure":
                case "sunlight_hours":
                    components.Add(new SolarFitness(false));
                    break;
                case "view_exposure":
                case "visibility":
                    components.Add(new VisibilityFitness(false));
                    break;
                case "rectangularity":
                case "plot_shape":
                case "aspect_ratio":
                    components.Add(new PlotShapeFitness());
                    break;
                case "gfa":
                    // The target is passed through even when it is 0, unlike the density cases,
                    // which substitute a default.
                    components.Add(new GfaFitness { TargetGfa = obj.TargetValue });
                    break;
                case "en17037_exposure":
                    components.Add(new En17037ExposureFitness());
                    break;
                case "sda":
                    // The resolvers and logger are static and assigned only when null, so the
                    // first assignment stays in place across runs and is shared by every
                    // SdaFitness instance.
                    if (SdaFitness.SunlightHoursResolver == null)
                        SdaFitness.SunlightHoursResolver = SunlightReportProvider.TryGetCachedSunlightHours;
                    if (SdaFitness.IlluminanceResolver == null)
                        SdaFitness.IlluminanceResolver = IlluminanceCache.Instance.AsIlluminanceResolver();
                    if (SdaFitness.DebugLog == null)
                        SdaFitness.DebugLog = msg => PanelLogger.LogDebug(msg, "SdaFitness");
                    components.Add(new SdaFitness());
                    break;
                case "ase":
                    // Same rule as for sda: the static hooks are assigned once and are shared by
                    // every AseFitness instance.
                    if (AseFitness.SunlightHoursResolver == null)
                        AseFitness.SunlightHoursResolver = SunlightReportProvider.TryGetCachedSunlightHours;
                    if (AseFitness.IlluminanceResolver == null)
                        AseFitness.IlluminanceResolver = IlluminanceCache.Instance.AsIlluminanceResolver();
                    if (AseFitness.DebugLog == null)
                        AseFitness.DebugLog = msg => PanelLogger.LogDebug(msg, "AseFitness");
                    components.Add(new AseFitness());
                    break;
                // Unknown keys, including the empty key from a null MetricKey, still add a
                // component so the one-to-one alignment with objectives holds.
                default:
                    // Unknown metric → use density as default fitness
                    components.Add(new DensityFitness());
                    break;
            }
        }

        return components.ToArray();
    }

    /// <summary>
    /// Build the evaluator that runs SmartPlotsSystem.GenerateBlocksAsync with
    /// metricsOnly=true (no model creation) for each candidate.
    /// Returns plot metrics dictionaries for scoring.
    /// </summary>
    private static Func<DecodedPlan, CancellationToken, Task<List<Dictionary<string, object>>>> BuildEvaluator(LandUseTargetDto[] targets = null, int optimizeRunNumber = 0, List<PlotWithTypology> cachedPlots = null)
    {
        // Build per-target volumetric params from the land use targets
        Normero.Features.Systems.Handlers.LandUseTargetDto[] systemsTargets = null;
        // The evolution targets are translated into the plot system's own target DTO. Id is not
        // carried over.
        if (targets != null && targets.Length > 0)
        {
            systemsTargets = targets.Select(t => new Normero.Features.Systems.Handlers.LandUseTargetDto
            {
                Shape = t.Shape, SubType = t.SubType, Mode = t.Mode, Value = t.Value,
                PlotArea = t.PlotArea, GfaPerUnit = t.GfaPerUnit, Levels = t.Levels,
                Coverage = t.Coverage, AptWidth = t.AptWidth, LevelVariance = t.LevelVariance
            }).ToArray();
        }

        // Dynamic plot sampling: evaluate a stratified subset (max 40) of cached plots
        List<PlotWithTypology> sampledPlots = cachedPlots;
        // Stratified sampling picks evenly spaced indices. For example, 100 plots gives a step of
        // 2.5 and indices 0, 2, 5, 7, up to 97. With 40 or fewer plots, the cached list is used
        // unchanged.
        if (cachedPlots != null && cachedPlots.Count > MaxPlotsPerEval)
        {
            sampledPlots = new List<PlotWithTypology>(MaxPlotsPerEval);
            double step = (double)cachedPlots.Count / MaxPlotsPerEval;
            for (int i = 0; i < MaxPlotsPerEval; i++)
                sampledPlots.Add(cachedPlots[(int)(i * step)]);
        }

        // The closure captures the sampled plots and translated targets, so each candidate plan
        // reuses the same subdivision and only varies the typology and allocation inputs.
        return async (plan, ct) =>
        {
            try
            {
                // Looked up on every call. If the plot system is missing, the result is empty
                // metrics.
                var smartPlots = SystemsOrchestrator.Instance.GetSystem("plot_division") as SmartPlotsSystem;
                if (smartPlots == null) return new List<Dictionary<string, object>>();

                // Extract typology params from the plan for the FIRST target (primary)
                var primaryTypo = plan.TypologyParams.Length > 0
                    ? plan.TypologyParams[0]
                    : new DecodedTypology();

                // Build per-target volumetric params from plan data
                Normero.Features.Systems.Handlers.LandUseTargetDto[] perTargetParams = systemsTargets;
                // Per-target overrides apply only when the plan has one allocation per target.
                // Otherwise the translated targets, or null, pass through unchanged. For example,
                // an allocation of 0.25 becomes a Value of 25 percent.
                if (systemsTargets != null && plan.Allocations != null && plan.Allocations.Length == systemsTargets.Length)
                {
                    perTargetParams = new Normero.Features.Systems.Handlers.LandUseTargetDto[systemsTargets.Length];
                    for (int t = 0; t < systemsTargets.Length; t++)
                    {
                        // If the plan has fewer typologies than targets, the remaining targets
                        // keep their own shape, levels, coverage and widths.
                        var typo = t < plan.TypologyParams.Length ? plan.TypologyParams[t] : null;
                        perTargetParams[t] = new Normero.Features.Systems.Handlers.LandUseTargetDto
                        {
                            Shape = typo?.Shape ?? systemsTargets[t].Shape,
                            SubType = typo?.VillaSubType ?? systemsTargets[t].SubType,
                            Mode = "percent",
                            Value = plan.Allocations[t] * 100.0, // allocation now in 0-1 range, convert to percent
                            Levels = typo != null ? typo.Levels : systemsTargets[t].Levels,
                            Coverage = typo != null ? typo.PlotCoverage : systemsTargets[t].Coverage,
                            AptWidth = typo != null ? typo.AptWidth : systemsTargets[t].AptWidth,
                            LevelVariance = typo != null ? typo.LevelVariance : systemsTargets[t].LevelVariance,
                            GfaPerUnit = systemsTargets[t].GfaPerUnit,
                            PlotArea = systemsTargets[t].PlotArea
                        };
                    }
                }

                // Run SmartPlotsSystem with all plan parameters passed as direct arguments
                var summary = await smartPlots.GenerateBlocksAsync(
                    progress: null,
                    cancellationToken: ct,
                    metricsOnly: true,
                    seedOverride: primaryTypo.Seed,
                    landUseTargets: perTargetParams,
                    defaultShape: primaryTypo.Shape,   // Pass the actual typology from the genome!
                    defaultAptWidth: primaryTypo.AptWidth,
                    defaultLevels: primaryTypo.Levels,
                    defaultPlotCoverage: primaryTypo.PlotCoverage,
                    defaultSetbackFront: primaryTypo.SetbackFront,
                    defaultSetbackSide: primaryTypo.SetbackSide,
                    defaultSetbackRear: primaryTypo.SetbackRear,
                    defaultUnitHeight: primaryTypo.UnitHeight,
                    defaultLevelVariance: primaryTypo.LevelVariance,
                    defaultVillaSubType: primaryTypo.VillaSubType,
                    defaultColumnOffset: primaryTypo.ColumnOffset,
                    defaultGroundFloorScale: primaryTypo.GroundFloorScale,
                    cachedPlots: sampledPlots);

                // metricsOnly generates no models — plot metrics are returned in PlotMetrics
                if (!summary.Success || summary.PlotMetrics == null)
                    return new List<Dictionary<string, object>>();

                // Convert plot metrics to dictionaries
                var metricsList = new List<Dictionary<string, object>>(summary.PlotMetrics.Count);
                // One dictionary per plot entry, in the order the metrics collection enumerates
                // them.
                foreach (var m in summary.PlotMetrics.Values)
                    metricsList.Add(m.ToDictionary());

                return metricsList;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Return empty but log the actual exception for diagnostics
                RhinoApp.WriteLine("[Evolution] Evaluator error: " + ex.Message);
                // Run number 0, the parameter default, turns off panel logging of evaluator
                // errors. The console line above is still written.
                if (optimizeRunNumber > 0)
                {
                    try
                    {
                        var evalErrInfo = JsonSerializer.Serialize(new
                        {
                            mode = "eval_error",
                            message = ex.Message,
                            typology = plan.TypologyParams.Length > 0 ? plan.TypologyParams[0].Shape : "unknown"
                        });
                        PanelLogger.LogSmartPlotsOptimize(optimizeRunNumber, evalErrInfo, "Evolution", "EvalError");
                    }
                    catch { }
                }
                // Every non-cancellation failure is turned into an empty metrics list, which the
                // engine then scores like any other result.
                return new List<Dictionary<string, object>>();
            }
        };
    }

    /// <summary>
    /// Run the full SmartPlotsSystem pipeline multiple times with varied subdivision parameters,
    /// score each variant, and return the best plots. The original subdivision parameters
    /// are restored afterwards.
    /// </summary>
    private static async Task<List<PlotWithTypology>> PrecomputeBestSubdivision(LandUseTargetDto[] targets, int baseSeed, int runNum, CancellationToken ct = default)
    {
        // Changes the plot system's stored subdivision parameters for each of five variants and
        // restores them afterwards. It returns null when there are no targets, no plot system, or
        // no variant yields plots.
        if (targets == null || targets.Length == 0) return null;

        var smartPlots = SystemsOrchestrator.Instance.GetSystem("plot_division") as SmartPlotsSystem;
        if (smartPlots == null) return null;

        // Build the targets array once for all variants
        var preSubTargets = targets.Select(t => new Normero.Features.Systems.Handlers.LandUseTargetDto
        {
            Shape = t.Shape, SubType = t.SubType, Mode = t.Mode, Value = t.Value,
            PlotArea = t.PlotArea, GfaPerUnit = t.GfaPerUnit, Levels = t.Levels,
            Coverage = t.Coverage, AptWidth = t.AptWidth, LevelVariance = t.LevelVariance
        }).ToArray();
        // Any Villa target, matched case-insensitively, raises the base minimum lot width from 10
        // to 20. The wider variants then use 15 or 25.
        bool hasVilla = targets.Any(t => string.Equals(t.Shape, "Villa", StringComparison.OrdinalIgnoreCase));
        double baseMinLot = hasVilla ? 20.0 : 10.0;

        // Five variants. This count is what the 5.0 in the pipeline's time estimate divides by.
        var variants = new (double minLotWidth, string strategy, double strictness, string label)[]
        {
            (baseMinLot, "auto", 0.5, "baseline"),
            (baseMinLot + 5, "auto", 0.7, "wider+strict"),
            (baseMinLot, "strip", 0.5, "strip"),
            (baseMinLot, "obb_recursive", 0.5, "obb"),
            (baseMinLot + 5, "strip", 0.8, "strip+wider+strict"),
        };

        // Save the system's current values (stored or default) so we can restore after
        var original = smartPlots.GetStatus().Parameters;
        // Values are read as strings, and a parameter absent from the status is not restored.
        string origMinLotWidth = original.GetValueOrDefault("min_lot_width");
        string origStrategy = original.GetValueOrDefault("subdivision_strategy");
        string origStrictness = original.GetValueOrDefault("subdivision_strictness");

        List<PlotWithTypology> bestPlots = null;
        double bestScore = double.NegativeInfinity;
        string bestLabel = "none";
        try
        {
        foreach (var (minLotWidth, strategy, strictness, label) in variants)
        {
            // Checked before each variant. Breaking out keeps the best result found so far rather
            // than discarding it.
            if (ct.IsCancellationRequested) break;
            // A failure in one variant is logged and the next variant is tried. An
            // OperationCanceledException from the pipeline is also caught here, and the next loop
            // check then ends the loop.
            try
            {
                // Update subdivision params
                smartPlots.UpdateParameter("min_lot_width", minLotWidth.ToString(CultureInfo.InvariantCulture));
                smartPlots.UpdateParameter("subdivision_strategy", strategy);
                smartPlots.UpdateParameter("subdivision_strictness", strictness.ToString(CultureInfo.InvariantCulture));

                // Run the full pipeline with metricsOnly — no BIM models created
                var summary = await smartPlots.GenerateBlocksAsync(
                    progress: null,
                    cancellationToken: ct,
                    metricsOnly: true,
                    seedOverride: baseSeed,
                    landUseTargets: preSubTargets,
                    defaultShape: "Simple");

                // Variants that fail or produce no plots are skipped without changing the best
                // score.
                if (!summary.Success || summary.CachedPlotsForEvolution == null) continue;

                var plots = summary.CachedPlotsForEvolution;
                if (plots.Count == 0) continue;

                // Score: penalize plots with width < minLotWidth (they can't fit buildings),
                // reward higher area/bbox ratio (consistent subdivision)
                double score = ScoreSubdivisionVariant(plots, minLotWidth);
                PanelLogger.LogSmartPlotsOptimize(runNum, JsonSerializer.Serialize(new
                {
                    mode = "subdivision_variant",
                    label,
                    minLotWidth,
                    strategy,
                    strictness,
                    plotCount = plots.Count,
                    score = Math.Round(score, 4)
                }), "Evolution", "SubdivisionVariant");

                // Strict comparison means that on a tie the earlier variant, starting with the
                // baseline, is kept.
                if (score > bestScore)
                {
                    bestScore = score;
                    bestPlots = plots;
                    bestLabel = label;
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[Evolution] Subdivision variant '" + label + "' failed: " + ex.Message);
            }
        }
        if (bestPlots != null)
        {
            PanelLogger.LogSmartPlotsOptimize(runNum, JsonSerializer.Serialize(new
            {
                mode = "subdivision_selected",
                label = bestLabel,
                plotCount = bestPlots.Count,
                score = Math.Round(bestScore, 4)
            }), "Evolution", "SubdivisionSelected");
        }
        }
        finally
        {
            // Restore original subdivision parameters — do NOT leave evolution's variant settings in SmartScope
            if (origMinLotWidth != null) smartPlots.UpdateParameter("min_lot_width", origMinLotWidth);
            if (origStrategy != null) smartPlots.UpdateParameter("subdivision_strategy", origStrategy);
            if (origStrictness != null) smartPlots.UpdateParameter("subdivision_strictness", origStrictness);
        }

        return bestPlots;
    }

    /// <summary>
    /// Score a subdivision variant by analyzing the actual plot geometries.
    /// Higher score = better subdivision for optimization.
    /// Scoring: weighted width fit, squareness and area efficiency, minus a penalty for undersized plots.
    /// </summary>
    private static double ScoreSubdivisionVariant(List<PlotWithTypology> plots, double minLotWidth)
    {
        // An empty list scores 0, which still beats the initial negative infinity in the caller.
        if (plots.Count == 0) return 0;

        double totalScore = 0;
        int fitCount = 0;

        foreach (var p in plots)
        {
            var props = AreaMassProperties.Compute(p.Boundary);
            // Plots without computable area properties add nothing to the total but still count in
            // the divisor below, so they lower the average.
            if (props == null) continue;

            // The bounding box is axis-aligned in world XY, so a rotated plot is measured by its
            // aligned extents and not its own sides.
            var bbox = p.Boundary.GetBoundingBox(Plane.WorldXY);
            double w = bbox.Max.X - bbox.Min.X;
            double h = bbox.Max.Y - bbox.Min.Y;
            double minDim = Math.Min(w, h);
            double maxDim = Math.Max(w, h);

            // How well does the plot fit the typical building width?
            double fitScore = minDim >= minLotWidth ? 1.0 : Math.Max(0, minDim / minLotWidth);

            // Linear penalty for elongated plots: ratio 2 → 1.0, ratio 5 → 0.0
            double squarenessRatio = minDim > 0 ? maxDim / minDim : 10.0;
            // For example, a ratio of 3.5 gives 1 − 1.5 / 3 = 0.5. A zero-width box is treated as
            // ratio 10 and scores 0.
            double orthoScore = squarenessRatio <= 2.0 ? 1.0 :
                                squarenessRatio >= 5.0 ? 0.0 :
                                1.0 - (squarenessRatio - 2.0) / 3.0;

            // Area efficiency: how close bbox is to actual area (1.0 = perfect rectangle)
            double areaRatio = w * h > 0 ? props.Area / (w * h) : 0;
            // The area-to-box ratio is clamped to the range 0 to 1.
            double areaScore = Math.Max(0, Math.Min(1, areaRatio));

            // The weights sum to 1, so each plot contributes at most 1.0. For example, fit 0.8,
            // ortho 0.5 and area 0.9 give 0.4 + 0.15 + 0.18 = 0.73.
            totalScore += fitScore * 0.5 + orthoScore * 0.3 + areaScore * 0.2;
            // Counts plots whose smaller side falls below minLotWidth. These already score lower
            // through fitScore and are penalized again below.
            if (minDim < minLotWidth) fitCount++;
        }

        double avgScore = totalScore / plots.Count;
        // Penalty: too many plots get split below minimum (building won't fit)
        double splittingPenalty = ((double)fitCount / plots.Count) * 0.3;
        return avgScore - splittingPenalty;
    }

    /// <summary>
    /// Maximum plots to evaluate per candidate. Stratified sampling from the full cached set.
    /// </summary>
    private const int MaxPlotsPerEval = 40;
}
