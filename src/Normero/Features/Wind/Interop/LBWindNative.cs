/*
 * Declares managed entry points into a native wind-flow solver library, plus the status and
 * cell-material codes it exchanges and two helpers that turn native C strings into managed
 * strings. Every import uses the C calling convention and takes no handle or context argument, so
 * each call works on state the library keeps between calls, such as the current domain,
 * accumulators, stored results, probes and particles. This class holds no state of its own. Arrays
 * go across as pinned buffers whose capacity the caller passes explicitly. Text comes back as raw
 * pointers that only the helpers at the end convert.
 */
using System;
using System.Runtime.InteropServices;

namespace Normero.Features.Wind.Interop;

/// <summary>
/// P/Invoke interop with LBWind.dll (CUDA D3Q19 LBM solver for wind microclimate).
/// </summary>
public static class LBWindNative
{
    /// <summary>
    /// The bare file name means the runtime finds the library through its normal native search path
    /// when the first import is called. If the file is missing, a DllNotFoundException is thrown at
    /// that call, not when the class loads.
    /// </summary>
    private const string DllName = "LBWind.dll";

    // Error codes
    public const int LBW_OK = 0;
    /// <summary>
    /// Failures are negative and success is zero, so an int result can be tested against LBW_OK or
    /// simply for less than zero.
    /// </summary>
    public const int LBW_ERR_NOT_INIT = -1;
    public const int LBW_ERR_INVALID_PARAM = -2;
    public const int LBW_ERR_CUDA = -3;
    public const int LBW_ERR_OUT_OF_MEMORY = -4;
    public const int LBW_ERR_NO_DOMAIN = -5;

    // Material flags
    public const int LBW_MAT_EXTERIOR = 0;
    /// <summary>
    /// Cell-type codes. Each element of the int array handed to LBW_SetMaterials carries one of
    /// these values.
    /// </summary>
    public const int LBW_MAT_FLUID = 1;
    public const int LBW_MAT_WALL = 2;
    public const int LBW_MAT_INLET = 3;
    public const int LBW_MAT_OUTLET = 4;
    public const int LBW_MAT_SYMMETRY = 5;

    // --- Lifecycle ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_Init(int deviceId);

    /// <summary>
    /// Returns void, so the caller gets no status from shutdown.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void LBW_Shutdown();

    /// <summary>
    /// Declared as int rather than bool, so the caller interprets the returned number itself.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_IsReady();

    // --- Domain ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_CreateDomain(int nx, int ny, int nz, float physDx);

    /// <summary>
    /// [In] makes the array flow to native only. A blittable int[] is pinned for the call, so the
    /// native side cannot rely on the pointer afterwards. count is passed separately and is not
    /// checked here against materials.Length.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_SetMaterials([In] int[] materials, int count);

    /// <summary>
    /// Returns void with no status, unlike LBW_CreateDomain.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void LBW_DestroyDomain();

    // --- Wind conditions ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_SetWindConditions(float speedMps, float directionDeg);

    /// <summary>
    /// Takes only a speed, while LBW_SetWindConditions also takes a direction.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_RescaleVelocity(float newSpeedMps);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_SetSmagorinskyConstant(float cs);

    /// <summary>
    /// Takes only a kinematic viscosity, as a single float.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_SetFluidProperties(float kinematicViscosity);

    // --- Simulation ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_InitializeEquilibrium();

    /// <summary>
    /// numSteps lets several steps run in one call into the library.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_Step(int numSteps);

    /// <summary>
    /// Returns the step count directly as an int, not through a status code.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetTimestep();

    /// <summary>
    /// Reset simulation: reinitialize distributions to equilibrium, zero velocity, reset timestep.
    /// Domain geometry and materials are preserved.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_Reset();

    // --- Extraction ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetVelocitySlice(int zIndex,
        [Out] float[] outVx, [Out] float[] outVy, [Out] float[] outVz, int bufferSize);

    /// <summary>
    /// A single output array filled for the plane at zIndex. bufferSize tells the native side its
    /// capacity.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetPressureSlice(int zIndex,
        [Out] float[] outPressure, int bufferSize);

    /// <summary>
    /// The out floats are passed as pointers to the caller's locals, so a point query needs no
    /// array allocation.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetVelocityAtPoint(int ix, int iy, int iz,
        out float outVx, out float outVy, out float outVz);

    /// <summary>
    /// The three component arrays share one bufferSize, so each must hold at least that many
    /// elements.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetVelocityField(
        [Out] float[] outVx, [Out] float[] outVy, [Out] float[] outVz, int bufferSize);

    // --- Accessors ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetDomainNx();

    /// <summary>
    /// The domain size is read back from the library instead of being cached here.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetDomainNy();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetDomainNz();

    /// <summary>
    /// Returns the value directly, with no status code.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern float LBW_GetPhysDx();

    /// <summary>
    /// Takes its own nx, ny, nz instead of reading the current domain's size.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern float LBW_EstimateMemoryMB(int nx, int ny, int nz);

    /// <summary>
    /// Both metrics come back through out floats, and the int is the status.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetPerformanceMetrics(out float outGLUPs, out float outStepTimeMs);

    /// <summary>
    /// Returns IntPtr instead of string because a string return would make the marshaler free the
    /// native buffer with CoTaskMemFree. GetLastErrorString reads the text without taking
    /// ownership.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr LBW_GetLastError();

    // --- Wind Atmospheric Model ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_SetWindProfile(float z0, float zRef);

    /// <summary>
    /// q is passed as a single float, with no height or location argument.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_SetGroundRoughness(float q);

    // --- Convergence & Diagnostics ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_CheckConvergence(float threshold);

    /// <summary>
    /// A float result with no status code, so failures cannot be told apart from values here.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern float LBW_GetMaxVelocityChange();

    /// <summary>
    /// zIndex picks the horizontal plane, and the mean comes back as the return value itself.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern float LBW_GetMeanVelocityAtZ(int zIndex);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern float LBW_GetMaxVelocity();

    /// <summary>
    /// Returns a raw pointer for the same reason as LBW_GetLastError and is read by
    /// GetDiagnosticsString.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr LBW_GetDiagnostics();

    // --- GPU/CPU Backend ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_IsGpuAvailable();

    /// <summary>
    /// The flag is an int, following the int-for-boolean style of LBW_IsGpuAvailable.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_SetBackend(int useGpu);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetBackend();

    // --- Voxelization ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_VoxelizeMesh(
        [In] float[] vertices, int numTriangles,
        float originX, float originY, float originZ,
        float windDirDeg);

    // --- Domain origin & auto-configure ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetDomainOrigin(out float outX, out float outY, out float outZ);

    /// <summary>
    /// Besides the status, returns the chosen grid size through three out ints. padding and physDx
    /// are inputs to that choice.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_AutoDomainFromMesh(
        [In] float[] vertices, int numTriangles,
        float physDx, int padding, float windDirDeg,
        out int outNx, out int outNy, out int outNz);

    // --- Multi-block Domain Decomposition ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_EnableMultiBlock(int blocksX, int blocksY, int blocksZ);

    /// <summary>
    /// Takes no arguments, so it acts on whatever decomposition LBW_EnableMultiBlock set up.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_DisableMultiBlock();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_IsMultiBlockEnabled();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetBlockCount();

    /// <summary>
    /// Reports memory of the live domain, while LBW_EstimateMemoryMB works from given dimensions.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern float LBW_GetActualMemoryMB();

    // --- Polish 1: Pedestrian Comfort ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetComfortClassification(
        int pedestrianZ, [Out] int[] outComfort, int bufferSize);

    /// <summary>
    /// All four output arrays are bounded by one bufferSize, so each must be at least that long.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetWindStatistics(int zIndex,
        [Out] float[] outMean, [Out] float[] outMax, [Out] float[] outMin,
        [Out] float[] outTurbulenceIntensity, int bufferSize);

    /// <summary>
    /// There is no separate bufferSize here; maxPoints serves as the capacity of outX, outY and
    /// outZ.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_TraceStreamline(float seedX, float seedY, float seedZ,
        [Out] float[] outX, [Out] float[] outY, [Out] float[] outZ,
        int maxPoints, float stepSize);

    /// <summary>
    /// threshold is passed through to native, and one float per element comes back in
    /// outProbExceedance.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetNEN8100(int pedestrianZ, float threshold,
        [Out] float[] outProbExceedance, int bufferSize);

    /// <summary>
    /// outFractions is written natively up to bufferSize.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetComfortAreaFractions(int pedestrianZ,
        [Out] float[] outFractions, int bufferSize);

    /// <summary>
    /// No handle is passed, so Accumulate, Finalize and Reset all act on one accumulator held
    /// inside the library. weight scales this call's contribution.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_AccumulateWeightedComfort(
        [In] int[] comfortClasses, float weight, int bufferSize);

    /// <summary>
    /// lawsonThresholdPct is a percentage passed as a float. The result comes back as int classes
    /// in outComfort.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_FinalizeWeightedComfort(
        [Out] int[] outComfort, int bufferSize, float lawsonThresholdPct);

    /// <summary>
    /// Void with no status; it clears the accumulator shared with the two calls above.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void LBW_ResetWeightedComfort();

    // --- Polish 3: GPU-accelerated analysis ---

    /// <summary>
    /// Velocity slice with precomputed magnitudes.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetVelocitySliceFast(int zIndex,
        [Out] float[] outVx, [Out] float[] outVy, [Out] float[] outVz,
        [Out] float[] outMag, int bufferSize);

    /// <summary>
    /// Runs steps and extracts a velocity slice in one DLL call.
    /// Returns Vx,Vy,Vz,Mag arrays.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_StepAndExtract(int numSteps, int zIndex,
        [Out] float[] outVx, [Out] float[] outVy, [Out] float[] outVz,
        [Out] float[] outMag, int bufferSize);

    /// <summary>
    /// No arrays are passed, so the slice stays in native memory under directionIndex until
    /// LBW_GetDirectionResult copies it out.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_StoreDirectionResult(int directionIndex, int zIndex);

    /// <summary>
    /// Copies a result saved by LBW_StoreDirectionResult into four arrays sharing one bufferSize.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetDirectionResult(int directionIndex,
        [Out] float[] outVx, [Out] float[] outVy, [Out] float[] outVz,
        [Out] float[] outMag, int bufferSize);

    /// <summary>
    /// Returns the count directly, letting the caller know which directionIndex values to read.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetStoredDirectionCount();

    /// <summary>
    /// Void, clearing native-held direction results without any status.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void LBW_ClearDirectionResults();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern float LBW_ConvergenceMaxDeltaGPU();

    /// <summary>
    /// Takes no arrays; the running statistics stay native until LBW_GetSliceStats reads them.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_AccumulateSliceStats();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void LBW_ResetSliceStats();

    /// <summary>
    /// Reads statistics gathered by LBW_AccumulateSliceStats into three arrays bounded by one
    /// bufferSize.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetSliceStats([Out] float[] outMean, [Out] float[] outTI,
                                                 [Out] float[] outMax, int bufferSize);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_AccumulateComponentStats();

    /// <summary>
    /// One float per element for the turbulent kinetic energy slice, bounded by bufferSize.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetTKESlice([Out] float[] outTKE, int bufferSize);

    // --- Polish 4: Pressure Probes ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_SetProbes([In] int[] probeX, [In] int[] probeY, [In] int[] probeZ,
                                            int numProbes, int historyLen);

    /// <summary>
    /// Takes no arguments and samples the probe set fixed by LBW_SetProbes, whose three index
    /// arrays share the length numProbes.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_SampleProbes();

    /// <summary>
    /// probeIndex chooses the probe. The three component arrays share one bufferSize.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetProbeTimeSeries(int probeIndex,
        [Out] float[] outVx, [Out] float[] outVy, [Out] float[] outVz,
        int bufferSize);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetProbeCount();

    /// <summary>
    /// Void; frees native probe state without any status.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void LBW_DestroyProbes();

    // --- Polish 5: Mass Conservation ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetDensityStats(out float outRhoMin, out float outRhoMax);

    /// <summary>
    /// The balance comes back through an out float, and the int is the status.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetMassFluxBalance(out float outBalance);

    // --- Polish 6: NaN/Inf Detection ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_ValidateField([In] float[] field, int count);

    /// <summary>
    /// Like LBW_GetVelocityAtPoint, it uses grid indices and an out result, so no array is needed.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetCpAtPoint(int ix, int iy, int iz, out float outCp);

    // --- Polish 2: Particle Tracers ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_InitParticles(int maxParticles, int maxAge);

    /// <summary>
    /// dt is a float passed on each call to move the particle set created by LBW_InitParticles.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_AdvectParticles(float dt);

    /// <summary>
    /// The four output arrays share one bufferSize.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetParticlePositions(
        [Out] float[] outX, [Out] float[] outY, [Out] float[] outZ,
        [Out] float[] outSpeed, int bufferSize);

    /// <summary>
    /// Trail coordinates go into three arrays bounded by one bufferSize.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetParticleTrails(
        [Out] float[] outTrailX, [Out] float[] outTrailY, [Out] float[] outTrailZ,
        int bufferSize);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int LBW_GetParticleCount();

    /// <summary>
    /// Void; releases native particle state with no status.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void LBW_DestroyParticles();

    // --- Utility: null-terminated string from native ---

    public static string GetDiagnosticsString()
    {
        // Only reads the native buffer and never frees it, so the text must stay valid until the
        // copy below.
        var ptr = LBW_GetDiagnostics();
        // A null pointer yields an empty string, so callers never see null.
        if (ptr == IntPtr.Zero) return "";
        // Copies bytes up to the first null terminator into a new managed string, decoding them as
        // ANSI. The ?? fallback guards the nullable return type.
        return Marshal.PtrToStringAnsi(ptr) ?? "";
    }

    public static string GetLastErrorString()
    {
        var ptr = LBW_GetLastError();
        // Same null-to-empty rule as GetDiagnosticsString, folded into one conditional expression.
        return ptr != IntPtr.Zero ? Marshal.PtrToStringAnsi(ptr) ?? "" : "";
    }
}
