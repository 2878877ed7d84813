/*
 * Declares the C-calling-convention entry points of a native library that runs a population-based
 * search: lifecycle, population setup and transfer, selection, variation, survival, a surrogate
 * network, island migration and size queries. None of the functions take a handle. The current
 * population and surrogate therefore live as state inside the native library between calls, and
 * each call acts on whatever was last created there. Managed arrays are marshaled in or out on
 * each call, and the random steps take their seed and counter from the caller. The integer results
 * are handed back to callers without being checked here.
 */
using System.Runtime.InteropServices;

namespace Normero.Features.Evolution.Interop;

/// <summary>
/// P/Invoke declarations for Evolver.dll.
/// </summary>
public static class EvolverNative
{
    /// <summary>
    /// The platform loader resolves this on the first call to any entry point; if the library
    /// cannot be found, that call throws DllNotFoundException.
    /// </summary>
    private const string DllName = "Evolver.dll";

    // ── Lifecycle ────────────────────────────────────────────────────────
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Evo_Init(int deviceId);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Evo_Shutdown();

    // ── Population ───────────────────────────────────────────────────────
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Evo_CreatePopulation(int popSize, int numGenes, int numObjectives,
        [In] float[] geneMin, [In] float[] geneMax, [In] int[] isDiscrete);

    /// <summary>
    /// The seed is the only input, so this fills the population that already exists on the native
    /// side rather than one that is passed in.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Evo_InitPopulationRandom(ulong seed);

    /// <summary>
    /// The count is passed apart from the array, so the two must agree with the gene layout the
    /// native side expects.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Evo_UploadPopulation([In] float[] genes, int count);

    /// <summary>
    /// [Out] makes the native writes show up in the caller's array, which must be allocated
    /// beforehand and passed with its maxCount.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Evo_DownloadPopulation([Out] float[] outGenes, int maxCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Evo_DownloadFitness([Out] float[] outFitness, int maxCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Evo_DownloadRanks([Out] int[] outRanks, int maxCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Evo_DestroyPopulation();

    // ── Selection ────────────────────────────────────────────────────────
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Evo_TournamentSelect(int tournamentSize, int offspringCount,
        ulong rngSeed, ulong rngCounter);

    // ── Variation ────────────────────────────────────────────────────────
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Evo_CrossoverSBX(float crossoverRate, float eta,
        ulong rngSeed, ulong rngCounter);

    /// <summary>
    /// Like selection and crossover, this takes its seed and counter from the caller instead of
    /// keeping its own random stream.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Evo_MutatePolynomial(float mutationRate, float eta_m,
        ulong rngSeed, ulong rngCounter);

    // ── Combination & Survival ───────────────────────────────────────────
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Evo_UploadOffspringFitness([In] float[] fitness, int count);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Evo_EnvironmentalSelect();

    // ── Utility ──────────────────────────────────────────────────────────
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Evo_GetTopK(int k, [Out] int[] outIndices);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Evo_GetParetoFrontSize();

    // ── Surrogate ────────────────────────────────────────────────────────
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Evo_CreateSurrogate(int inputDim, int hidden1Dim, int hidden2Dim, int outputDim);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Evo_UploadSurrogateWeights([In] float[] weights, int totalCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Evo_SurrogatePredict(int count);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Evo_DownloadSurrogatePredictions([Out] float[] outPredictions, int count);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Evo_DestroySurrogate();

    // ── Island Migration ─────────────────────────────────────────────────
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Evo_SetMigrationParams(int numIslands, int migrationInterval,
        int migrationCount, int topology);

    /// <summary>
    /// Unlike the other calls, the gene buffers arrive as raw pointers. The caller must pin them or
    /// allocate them natively and keep them alive until the call returns. No marshaling or bounds
    /// check happens on this side, so both capacities and the destination size are passed
    /// explicitly.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Evo_MigrateElites(
        IntPtr srcIslandGenes, IntPtr dstIslandGenes,
        [In] int[] eliteIndices, int eliteCount,
        int numGenes, int srcCapacity, int dstCapacity,
        int dstPopSize);

    /// <summary>
    /// These size queries read back values held natively, so callers can size download buffers
    /// without tracking them.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Evo_GetPopSize();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Evo_GetNumGenes();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Evo_GetNumObjectives();
}
