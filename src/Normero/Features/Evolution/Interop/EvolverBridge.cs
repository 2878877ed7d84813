/*
 * Connects an evolution run to a native GPU backend, with every method reporting failure so the
 * caller can fall back to CPU. Initialize has to succeed first: it makes sure the shared lifecycle
 * singleton is set up and then creates a native population sized from the config and shaped by a
 * template genome. Later calls move gene values to and from native memory, run the selection,
 * crossover, mutation and environmental-selection steps, and read back Pareto results. The
 * _gpuAvailable flag is the only state the methods share. When it is false, each method returns
 * false, 0 or empty arrays without making a native call.
 */
using System;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Evolution.Core;

namespace Normero.Features.Evolution.Interop
{
    /// <summary>
    /// Bridges the C# evolution engine (CPU-side) with the native GPU DLL.
    /// </summary>
    public class EvolverBridge
    {
        /// <summary>
        /// Supplies the population size, base seed, crossover rate and mutation rate read by
        /// Initialize and RunGpuOperators.
        /// </summary>
        private readonly EvolutionConfig _config;
        /// <summary>
        /// Set to true only by a successful Initialize and cleared by Dispose; every public
        /// operation checks it before touching native code.
        /// </summary>
        private bool _gpuAvailable;

        public EvolverBridge(EvolutionConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// True if Evolver.dll is available and native population initialization succeeded.
        /// </summary>
        public bool IsGpuAvailable => _gpuAvailable;

        /// <summary>
        /// Attempts to initialize the native GPU backend and allocate a population
        /// matching the provided template genome.
        /// Returns true if GPU was successfully initialized; false means CPU fallback.
        /// </summary>
        public bool Initialize(Genome template)
        {
            try
            {
                // The singleton tries to initialize only once per process. If an earlier attempt
                // failed, IsInitialized is already true and IsAvailable stays false, so this
                // returns false without retrying.
                var lifecycleManager = EvolverLifecycleManager.Instance;
                if (!lifecycleManager.IsInitialized)
                {
                    lifecycleManager.Initialize();
                }

                if (!lifecycleManager.IsAvailable)
                {
                    PanelLogger.LogInfo("EvolverBridge: GPU not available — using CPU-only evolution.");
                    _gpuAvailable = false;
                    return false;
                }

                // Gene and objective counts come from the template, so genomes passed to Upload
                // and Download later must have the same gene count. The population size comes from
                // the config here, while those methods take it from the array length.
                int numGenes = template.Genes.Length;
                int numObjectives = template.Fitness.Length;

                float[] minBounds = new float[numGenes];
                float[] maxBounds = new float[numGenes];
                int[] isDiscrete = new int[numGenes];
                // Bounds are narrowed from double to float, and the discrete flag is passed as an
                // int of 1 or 0.
                for (int i = 0; i < numGenes; i++)
                {
                    minBounds[i] = (float)template.Genes[i].Min;
                    maxBounds[i] = (float)template.Genes[i].Max;
                    isDiscrete[i] = template.Genes[i].IsDiscrete ? 1 : 0;
                }

                int status = EvolverNative.Evo_CreatePopulation(
                    _config.PopulationSize,
                    numGenes,
                    numObjectives,
                    minBounds,
                    maxBounds,
                    isDiscrete);

                // Any nonzero status counts as failure, and the bridge stays in CPU mode.
                if (status != 0)
                {
                    PanelLogger.LogWarn($"EvolverBridge: Evo_CreatePopulation failed ({status}) — falling back to CPU.");
                    _gpuAvailable = false;
                    return false;
                }

                _gpuAvailable = true;
                PanelLogger.LogInfo($"EvolverBridge: GPU population created ({_config.PopulationSize} × {numGenes} genes, {numObjectives} objectives).");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception thrown during setup is logged and turned into a CPU fallback
                // instead of propagating.
                PanelLogger.LogWarn($"EvolverBridge: GPU init failed: {ex.Message} — using CPU.");
                _gpuAvailable = false;
                return false;
            }
        }



        /// <summary>
        /// Uploads the current C# population to the GPU backend.
        /// </summary>
        public bool UploadPopulation(Genome[] population)
        {
            if (!_gpuAvailable) return false;

            // The size comes from the array itself. Reading population[0] means an empty array
            // throws here, because this method has no try block.
            int popSize = population.Length;
            int numGenes = population[0].Genes.Length;
            float[] geneData = new float[numGenes * popSize];

            // Packs genes gene-major: all individuals' values for gene 0, then gene 1, and so on.
            // For example, with popSize 4, gene 1 of individual 2 lands at 1*4+2 = 6.
            for (int g = 0; g < numGenes; g++)
                for (int i = 0; i < popSize; i++)
                    geneData[g * popSize + i] = (float)population[i].Genes[g].Value;

            // Any non-negative status is treated as success here.
            int status = EvolverNative.Evo_UploadPopulation(geneData, popSize);
            return status >= 0;
        }

        /// <summary>
        /// Downloads the evolved population back from the GPU backend into the C# Genome array.
        /// </summary>
        public bool DownloadPopulation(Genome[] population)
        {
            if (!_gpuAvailable) return false;

            int popSize = population.Length;
            int numGenes = population[0].Genes.Length;
            float[] geneData = new float[numGenes * popSize];

            // A positive status is the number of individuals returned. Only the first min(status,
            // popSize) genomes are overwritten; with status 50 and popSize 64, individuals 50 to
            // 63 keep their old genes.
            int status = EvolverNative.Evo_DownloadPopulation(geneData, popSize);
            if (status <= 0) return false;

            for (int i = 0; i < Math.Min(status, popSize); i++)
                for (int g = 0; g < numGenes; g++)
                {
                    // Uses the same gene-major index as the upload, so values pass through float
                    // precision on each round trip.
                    double val = geneData[g * popSize + i];
                    // WithValue's result is stored back into the array slot, replacing the gene
                    // rather than changing it in place.
                    population[i].Genes[g] = population[i].Genes[g].WithValue(val);
                }

            return true;
        }

        /// <summary>
        /// Runs one generation of GPU-accelerated operators.
        /// </summary>
        public bool RunGpuOperators(int generation)
        {
            if (!_gpuAvailable) return false;

            try
            {
                // The seed stays fixed across generations, while each operator gets stream
                // generation*3 plus an offset. Generation 5 uses streams 15, 16 and 17, and
                // generation 6 uses 18, 19 and 20, so no two calls share a stream.
                ulong seed = (ulong)_config.BaseSeed;
                ulong stream = (ulong)generation;

                // The operators run in the order selection, crossover, mutation. The first nonzero
                // status returns false and skips the steps after it.
                int status = EvolverNative.Evo_TournamentSelect(3, _config.PopulationSize, seed, stream * 3);
                if (status != 0)
                {
                    PanelLogger.LogWarn($"EvolverBridge: GPU tournament select failed ({status}).");
                    return false;
                }

                status = EvolverNative.Evo_CrossoverSBX(
                    (float)_config.CrossoverRate,
                    2.0f,
                    seed,
                    stream * 3 + 1);

                if (status != 0)
                {
                    PanelLogger.LogWarn($"EvolverBridge: GPU crossover failed ({status}).");
                    return false;
                }

                status = EvolverNative.Evo_MutatePolynomial(
                    (float)_config.MutationRate,
                    20.0f,
                    seed,
                    stream * 3 + 2);

                if (status != 0)
                {
                    PanelLogger.LogWarn($"EvolverBridge: GPU mutation failed ({status}).");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                PanelLogger.LogWarn($"EvolverBridge: GPU operators failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Uploads offspring fitness and runs GPU environmental selection.
        /// </summary>
        public bool RunGpuEnvironmentalSelect(double[] offspringFitness, int offspringCount, int numObjectives)
        {
            if (!_gpuAvailable) return false;

            try
            {
                // Fitness values are narrowed to float; the count of offspring is passed
                // separately from the array length.
                float[] fitnessF = new float[offspringFitness.Length];
                for (int i = 0; i < offspringFitness.Length; i++)
                    fitnessF[i] = (float)offspringFitness[i];

                // Environmental selection runs only after the fitness upload returns 0.
                int status = EvolverNative.Evo_UploadOffspringFitness(fitnessF, offspringCount);
                if (status != 0)
                {
                    PanelLogger.LogWarn($"EvolverBridge: Fitness upload failed ({status}).");
                    return false;
                }

                status = EvolverNative.Evo_EnvironmentalSelect();
                if (status != 0)
                {
                    PanelLogger.LogWarn($"EvolverBridge: Environmental select failed ({status}).");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                PanelLogger.LogWarn($"EvolverBridge: Environmental select failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Gets the count of individuals in Pareto Front 0.
        /// </summary>
        public int GetParetoFrontSize()
        {
            if (!_gpuAvailable) return 0;
            try
            {
                // An exception returns 0, the same as when the GPU is unavailable, so callers
                // cannot tell the two apart.
                return EvolverNative.Evo_GetParetoFrontSize();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Gets the indices of the top-K individuals by crowding distance.
        /// </summary>
        public int[] GetTopKIndices(int k)
        {
            if (!_gpuAvailable) return Array.Empty<int>();
            try
            {
                // The buffer holds k entries and is trimmed to the count the call returns. For
                // example, k 10 with count 6 gives a 6-element array, and a count of 0 or less
                // gives an empty one.
                int[] indices = new int[k];
                int count = EvolverNative.Evo_GetTopK(k, indices);
                if (count <= 0) return Array.Empty<int>();
                if (count < k) Array.Resize(ref indices, count);
                return indices;
            }
            catch
            {
                return Array.Empty<int>();
            }
        }

        /// <summary>
        /// Downloads fitness values and Pareto ranks from GPU.
        /// </summary>
        public (double[] fitness, int[] ranks) DownloadFitnessAndRanks(int popSize, int numObjectives)
        {
            if (!_gpuAvailable) return (Array.Empty<double>(), Array.Empty<int>());
            try
            {
                // The fitness buffer holds numObjectives*popSize floats and ranks hold one int per
                // individual. Fitness values are widened to double before returning.
                float[] fitnessData = new float[numObjectives * popSize];
                int[] ranks = new int[popSize];

                EvolverNative.Evo_DownloadFitness(fitnessData, popSize);
                EvolverNative.Evo_DownloadRanks(ranks, popSize);

                double[] fitness = new double[fitnessData.Length];
                for (int i = 0; i < fitnessData.Length; i++)
                    fitness[i] = fitnessData[i];

                return (fitness, ranks);
            }
            catch
            {
                return (Array.Empty<double>(), Array.Empty<int>());
            }
        }

        /// <summary>
        /// Destroys the native population only if Initialize succeeded, ignores any native
        /// exception, and clears the flag so a second call does nothing. The lifecycle singleton is
        /// left running; its Shutdown is separate.
        /// </summary>
        public void Dispose()
        {
            if (_gpuAvailable)
            {
                try { EvolverNative.Evo_DestroyPopulation(); } catch { }
                _gpuAvailable = false;
            }
        }
    }
}
