#pragma warning disable IDE0060, CS8321
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Normero.Core.Domain.Climate;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Services;
using Normero.Core.Observability;
using Normero.Features.Wind.Adapters;
using Normero.Features.Wind.Core;
using Normero.Features.Wind.Interop;
using Normero.Features.Wind.Services;
using Normero.Features.Wind.Visualization;
using Rhino;
using Rhino.Geometry;
using Color = System.Drawing.Color;
using Normero.Features.Semantic.Services;

namespace Normero.Features.Wind.Handlers {
    public class WindSimulationHandler {
        private readonly IBridge _bridge;
        private readonly IPanelStateManager _stateManager;
        private CancellationTokenSource? _simulationCts;
        private CancellationTokenSource? _liveCts;
        private bool _isRunning;
        // Set for a whole live cycle, its EPW sweep included, when _isRunning is already false.
        private bool _isLiveCycleRunning;
        private bool _isLiveMode;
        private List<string>? _liveBuildingIds;
        private List<string>? _liveResultObjectIds;
        private List<string>? _liveGradientColors;

        private WindSessionLogger? _windSession;

        private static uint CurrentDocSerial() => RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0;

        // Raw ids + group names from the panel → concrete ids for simulation.
        private static List<string> ResolveSelectionAsStrings(List<string>? groupNames, List<string>? rawIds) {
            if (groupNames != null && groupNames.Count > 0) {
                return GroupResolver.ResolveToIds(groupNames)
                    .Select(g => g.ToString()).ToList();
            }
            return rawIds ?? new List<string>();
        }

        private float[]? _cachedSliceMean, _cachedSliceTI, _cachedSliceMax;
        private float[]? _cachedSliceVx, _cachedSliceVy, _cachedSliceVz, _cachedSliceMag;
        private int _cachedSliceNx, _cachedSliceNy;

        private const int ProbeHistoryCapacity = 4096;

        private WindSimulationConfig _config = new WindSimulationConfig();
        // The config whose dx the geometry setups start from, and that dx as it was given.
        private WindSimulationConfig? _physDxConfig;
        private float _configuredPhysDx;

        private List<string>? _liveBuildingGroupNames = new List<string>();
        private List<string>? _liveResultGroupNames   = new List<string>();
        private int _livePadding = 10;
        private float _liveSliceHeightM = 1.5f;
        private string _liveResultLayer = "velocity";

        public WindSimulationHandler(IBridge bridge, IPanelStateManager stateManager) {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
        }

        /// <summary>
        /// Fewer than two colours gives null so the default palette applies. Entries that are not
        /// 6-digit hex become gray rather than failing.
        /// </summary>
        private static Color[]? ParseGradientColors(List<string>? hexColors) {
            if (hexColors == null || hexColors.Count < 2) return null;
            var result = new Color[hexColors.Count];
            for (int i = 0; i < hexColors.Count; i++) {
                string hex = hexColors[i].TrimStart('#');
                if (hex.Length == 6 &&
                    int.TryParse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, null, out int r) &&
                    int.TryParse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, null, out int g) &&
                    int.TryParse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, null, out int b)) {
                    result[i] = Color.FromArgb(r, g, b);
                } else {
                    result[i] = Color.Gray;
                }
            }
            return result;
        }

        public class SetWindConfigRequest {
            public string? ConfigJson { get; set; }
            public string? Preset { get; set; } 
        }

        public class SetWindConfigResponse {
            public bool Success { get; set; }
            public string? Error { get; set; }
            public float EstimatedMemoryMB { get; set; }
        }

        public Task<SetWindConfigResponse> HandleSetWindConfigAsync(SetWindConfigRequest request) {
            try {
                if (request.Preset != null) {
                    // An unknown preset name keeps the current config.
                    _config = request.Preset.ToLower() switch {
                        "fast" => WindSimulationConfig.Fast(),
                        "medium" => WindSimulationConfig.Medium(),
                        "detailed" => WindSimulationConfig.Detailed(),
                        _ => _config
                    };
                } else if (request.ConfigJson != null) {
                    var deserialized = JsonSerializer.Deserialize<WindSimulationConfig>(
                        request.ConfigJson,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (deserialized != null) _config = deserialized;
                }

                // The estimate reflects whatever grid _config holds after the change.
                float est = LBWindNative.LBW_EstimateMemoryMB(_config.Nx, _config.Ny, _config.Nz);
                PanelLogger.LogToWindSimulationLog(
                    $"Config: {_config.Nx}x{_config.Ny}x{_config.Nz} dx={_config.PhysDx}m " +
                    $"wind={_config.WindSpeedMps}m/s@{_config.WindDirectionDeg}° " +
                    $"Cs={_config.SmagorinskyCs} mem={est:F1}MB",
                    "SetConfig", "complete");

                return Task.FromResult(new SetWindConfigResponse {
                    Success = true,
                    EstimatedMemoryMB = est
                });
            } catch (Exception ex) {
                PanelLogger.LogError("WindSimulationHandler: SetConfig failed: " + ex.Message);
                return Task.FromResult(new SetWindConfigResponse { Success = false, Error = ex.Message });
            }
        }
        public class EstimateWindMemoryRequest { public int Nx { get; set; } public int Ny { get; set; } public int Nz { get; set; } }
        public class EstimateWindMemoryResponse { public bool Success { get; set; } public string? Error { get; set; } public float MemoryMB { get; set; } public int TotalCells { get; set; } }

        public Task<EstimateWindMemoryResponse> HandleEstimateWindMemoryAsync(EstimateWindMemoryRequest request) {
            try {
                // Dimensions are validated before the native call. The cell count is an int
                // product and can overflow for very large grids.
                if (request.Nx <= 0 || request.Ny <= 0 || request.Nz <= 0)
                    return Task.FromResult(new EstimateWindMemoryResponse { Success = false, Error = "All dimensions must be positive" });

                float memMB = LBWindNative.LBW_EstimateMemoryMB(request.Nx, request.Ny, request.Nz);
                return Task.FromResult(new EstimateWindMemoryResponse {
                    Success = true, MemoryMB = memMB, TotalCells = request.Nx * request.Ny * request.Nz
                });
            } catch (Exception ex) {
                PanelLogger.LogError("WindSimulationHandler: EstimateMemory failed: " + ex.Message);
                return Task.FromResult(new EstimateWindMemoryResponse { Success = false, Error = ex.Message });
            }
        }

        public class RunWindSimulationRequest { public int[]? Materials { get; set; } }
        public class RunWindSimulationResponse {
            public bool Success { get; set; }
            public string? Error { get; set; }
            public bool Cancelled { get; set; }
            public int FinalTimestep { get; set; }
            public float LastGLUPs { get; set; }
            public float LastStepTimeMs { get; set; }
            public bool Converged { get; set; } 
            public float MaxVelocity { get; set; } 
            public float MeanPedestrianVelocity { get; set; }
        }

        public async Task<RunWindSimulationResponse> HandleRunWindSimulationAsync(RunWindSimulationRequest request) {
            // Only one run at a time is allowed; this flag is cleared only in the finally block
            // below.
            if (_isRunning)
                return new RunWindSimulationResponse { Success = false, Error = "Simulation already running — call stopwindsimulation first" };

            var lifecycleMgr = LBWindLifecycleManager.Instance;
            if (!lifecycleMgr.IsInitialized)
                lifecycleMgr.Initialize();
            if (!lifecycleMgr.IsAvailable) {
                PanelLogger.LogToWindSimulationLog("Engine unavailable — LBWind.dll not found or init failed", "RunSimulation", "error");
                return new RunWindSimulationResponse { Success = false, Error = "LBWind engine not available — LBWind.dll not found or GPU init failed" };
            }

            int gpuAvail = LBWindNative.LBW_IsGpuAvailable();
            int backend = LBWindNative.LBW_GetBackend();
            PanelLogger.LogToWindSimulationLog($"Backend: {(backend == 1 ? "GPU" : "CPU")} (gpuAvailable={gpuAvail == 1})", "RunSimulation", "backend");

            _simulationCts = new CancellationTokenSource();
            _isRunning = true;

            var metrics = WindSimulationMetrics.FromConfig(_config);
            var sw = Stopwatch.StartNew();
            _windSession = new WindSessionLogger();

            using var analysisScope = AnalysisLifecycleScope.Begin("wind.simulation", "RunSimulation");

            PanelLogger.LogToWindSimulationLog(
                $"Starting: {_config.Nx}x{_config.Ny}x{_config.Nz} " +
                $"wind={_config.WindSpeedMps}m/s@{_config.WindDirectionDeg}° " +
                $"maxSteps={_config.MaxTimesteps} batchSize={_config.StepsPerBatch}",
                "RunSimulation", "start");

            try {
                // If a domain is already loaded from a geometry setup, it and its voxelized
                // materials are reused; Materials in the request are then ignored.
                if (LBWindNative.LBW_IsReady() == 1) {
                    PanelLogger.LogToWindSimulationLog("Using pre-voxelized domain from setupwindgeometry", "RunSimulation", "domain_reused");
                } else {
                    int rc = LBWindNative.LBW_CreateDomain(_config.Nx, _config.Ny, _config.Nz, _config.PhysDx);
                    if (rc != 0) {
                        string err = $"CreateDomain failed: {LBWindNative.GetLastErrorString()}";
                        PanelLogger.LogToWindSimulationLog(err, "RunSimulation", "error");
                        metrics.Error = err; metrics.TotalDurationMs = sw.ElapsedMilliseconds;
                        metrics.LogToSession("RunSimulation", "error");
                        return new RunWindSimulationResponse { Success = false, Error = err };
                    }
                    PanelLogger.LogToWindSimulationLog(
                        $"Domain created: {_config.Nx}x{_config.Ny}x{_config.Nz} " +
                        $"({metrics.TotalCells} cells, {metrics.MemoryMB:F1}MB)",
                        "RunSimulation", "domain_created");

                    if (request.Materials != null && request.Materials.Length > 0) {
                        int matRc = LBWindNative.LBW_SetMaterials(request.Materials, request.Materials.Length);
                        if (matRc != 0) {
                            string err = $"SetMaterials failed: {LBWindNative.GetLastErrorString()}";
                            PanelLogger.LogToWindSimulationLog(err, "RunSimulation", "error");
                            metrics.Error = err; metrics.TotalDurationMs = sw.ElapsedMilliseconds;
                            metrics.LogToSession("RunSimulation", "error");
                            return new RunWindSimulationResponse { Success = false, Error = err };
                        }
                        PanelLogger.LogToWindSimulationLog($"Materials uploaded: {request.Materials.Length} cells", "RunSimulation", "materials_set");
                    }
                }
                // The GPU is switched on only when it is not already active; if the switch fails
                // the run continues on the CPU.
                if (LBWindNative.LBW_GetBackend() == 1) {
                    PanelLogger.LogToWindSimulationLog("Backend: GPU (already active from geometry setup)", "RunSimulation", "backend");
                } else if (LBWindNative.LBW_IsGpuAvailable() == 1) {
                    int gpuRc = LBWindNative.LBW_SetBackend(1);
                    if (gpuRc == 0) {
                        PanelLogger.LogToWindSimulationLog("GPU backend activated", "RunSimulation", "gpu_activated");
                    } else {
                        PanelLogger.LogToWindSimulationLog($"SetBackend(GPU) failed ({gpuRc}): {LBWindNative.GetLastErrorString()} — using CPU", "RunSimulation", "gpu_fallback");
                    }
                } else {
                    PanelLogger.LogToWindSimulationLog("Backend: CPU (no GPU available)", "RunSimulation", "backend");
                }

                int activeBackend = LBWindNative.LBW_GetBackend();
                int dNx = LBWindNative.LBW_GetDomainNx(), dNy = LBWindNative.LBW_GetDomainNy(), dNz = LBWindNative.LBW_GetDomainNz();
                float dPhysDx = LBWindNative.LBW_GetPhysDx();
                float dMemMB = metrics.MemoryMB;

                _windSession!.WriteSettings(_config, metrics.RunId, activeBackend == 1,
                    dNx, dNy, dNz, dPhysDx, metrics.TotalCells, dMemMB);
                _windSession.LogEvent("start", $"Run started: {dNx}x{dNy}x{dNz} dx={dPhysDx:F2}m wind={_config.WindSpeedMps}m/s@{_config.WindDirectionDeg}°",
                    new { backend = activeBackend == 1 ? "GPU" : "CPU", dir = _windSession.RunDir });
                _windSession.LogNative("init", $"LBWind backend={(activeBackend == 1 ? "GPU" : "CPU")} domain={dNx}x{dNy}x{dNz} dx={dPhysDx:F2}m cells={(long)dNx*dNy*dNz}");

                // A failed wind-condition or equilibrium call returns without logging session
                // metrics; _isRunning is still cleared in finally.
                int windRc = LBWindNative.LBW_SetWindConditions(_config.WindSpeedMps, _config.WindDirectionDeg);
                if (windRc != 0) {
                    string err = $"SetWindConditions failed: {LBWindNative.GetLastErrorString()}";
                    PanelLogger.LogToWindSimulationLog(err, "RunSimulation", "error");
                    return new RunWindSimulationResponse { Success = false, Error = err };
                }

                
                int smagRc = LBWindNative.LBW_SetSmagorinskyConstant(_config.SmagorinskyCs);
                int viscRc = LBWindNative.LBW_SetFluidProperties(_config.KinematicViscosity);
                PanelLogger.LogToWindSimulationLog(
                    $"Physics: Cs={_config.SmagorinskyCs} ν={_config.KinematicViscosity:E2} " +
                    $"(smag={smagRc} visc={viscRc})",
                    "RunSimulation", "physics_set");
                if (smagRc != 0) PanelLogger.LogWarn("WindSimulationHandler: SetSmagorinskyConstant failed: " + LBWindNative.GetLastErrorString());
                if (viscRc != 0) PanelLogger.LogWarn("WindSimulationHandler: SetFluidProperties failed: " + LBWindNative.GetLastErrorString());

                
                // A roughness length of zero or less keeps the solver's default inflow profile.
                if (_config.WindProfileZ0 > 0f) {
                    int profRc = LBWindNative.LBW_SetWindProfile(_config.WindProfileZ0, _config.WindProfileZRef);
                    if (profRc != 0) {
                        PanelLogger.LogToWindSimulationLog($"SetWindProfile failed: {LBWindNative.GetLastErrorString()}", "RunSimulation", "warning");
                    } else {
                        PanelLogger.LogToWindSimulationLog(
                            $"Wind profile: z0={_config.WindProfileZ0}m zRef={_config.WindProfileZRef}m",
                            "RunSimulation", "wind_profile_set");
                    }
                }

                if (_config.GroundRoughness > 0f) {
                    LBWindNative.LBW_SetGroundRoughness(_config.GroundRoughness);
                    PanelLogger.LogToWindSimulationLog($"Ground roughness: q={_config.GroundRoughness}", "RunSimulation", "ground_roughness_set");
                }

                if (_config.MultiBlockEnabled) {
                    int mbRc = LBWindNative.LBW_EnableMultiBlock(_config.BlocksX, _config.BlocksY, _config.BlocksZ);
                    if (mbRc != 0) {
                        PanelLogger.LogToWindSimulationLog($"EnableMultiBlock failed: {LBWindNative.GetLastErrorString()}", "RunSimulation", "warning");
                    } else {
                        float mbMemMB = LBWindNative.LBW_GetActualMemoryMB();
                        PanelLogger.LogToWindSimulationLog(
                            $"Multi-block: {_config.BlocksX}x{_config.BlocksY}x{_config.BlocksZ} " +
                            $"({LBWindNative.LBW_GetBlockCount()} blocks) mem={mbMemMB:F1}MB",
                            "RunSimulation", "multiblock_enabled");
                    }
                }

                int eqRc = LBWindNative.LBW_InitializeEquilibrium();
                if (eqRc != 0) {
                    string err = $"InitializeEquilibrium failed: {LBWindNative.GetLastErrorString()}";
                    PanelLogger.LogToWindSimulationLog(err, "RunSimulation", "error");
                    return new RunWindSimulationResponse { Success = false, Error = err };
                }
                // Uses the dimensions of the domain as actually built, which may differ from
                // _config after a geometry setup.
                int fttDomNx = LBWindNative.LBW_GetDomainNx();
                int fttDomNy = LBWindNative.LBW_GetDomainNy();
                
                int fttDomExt = Math.Max(fttDomNx, fttDomNy);
                // Lattice-unit inflow speed used only to size the flow-through time below; it is
                // not passed to the solver.
                float fttLatticeVelocity = 0.057f;
                
                // One flow-through time in steps is the larger horizontal extent divided by the
                // lattice velocity, floored at 500. Example: a 400-cell domain gives 400 / 0.057 ≈
                // 7017 steps, so warmup is raised to 21051 and averaging to 35085.
                int fttN = Math.Max(500, (int)(fttDomExt / fttLatticeVelocity));
                int requiredWarmup = fttN * 3;
                int requiredAvg = fttN * 5;
                // Configured warmup and averaging are only ever raised here, never lowered, and
                // the raised values are written back into _config so later runs and the EPW
                // scenarios start from them.
                if (_config.WarmupSteps < requiredWarmup) {
                    PanelLogger.LogToWindSimulationLog(
                        $"Warmup override: {_config.WarmupSteps}→{requiredWarmup} steps (3 FTT pre-seeded, FTT={fttN} steps, domExt={fttDomExt})",
                        "RunSimulation", "ftt_warmup");
                    _config.WarmupSteps = requiredWarmup;
                }
                if (_config.AveragingSteps < requiredAvg) {
                    PanelLogger.LogToWindSimulationLog(
                        $"Averaging override: {_config.AveragingSteps}→{requiredAvg} steps (5 FTT)",
                        "RunSimulation", "ftt_averaging");
                    _config.AveragingSteps = requiredAvg;
                }

                int warmupTarget = _config.WarmupSteps > 0 ? _config.WarmupSteps : 0;
                int avgTarget = _config.AveragingSteps > 0 ? _config.AveragingSteps : 0;
                // When both phases are zero the run falls back to MaxTimesteps; otherwise
                // MaxTimesteps is ignored.
                int maxTotal = warmupTarget + avgTarget > 0 ? warmupTarget + avgTarget : _config.MaxTimesteps;
                PanelLogger.LogToWindSimulationLog(
                    $"Equilibrium initialized — warmup={warmupTarget} averaging={avgTarget} total={maxTotal}",
                    "RunSimulation", "equilibrium_ready");
                var ct = _simulationCts.Token;
                int totalSteps = 0, batchCount = 0;
                float glupsSum = 0f;
                bool converged = false;
                int convergedAtBatch = 0;
                float lastMaxDelta = 0f;
                float convThreshold = _config.ConvergenceThreshold;
                int convCheckInterval = _config.ConvergenceCheckInterval;
                bool inWarmup = warmupTarget > 0;

                var progressSw = Stopwatch.StartNew();

                if (inWarmup) {
                    PanelLogger.LogToWindSimulationLog(
                        $"Phase 1: WARMUP ({warmupTarget} steps) — developing flow",
                        "RunSimulation", "warmup_start");
                    _windSession.LogEvent("warmup_start", $"Warmup phase: {warmupTarget} steps");
                    _windSession.LogNative("warmup", $"Phase 1: WARMUP {warmupTarget} steps");
                }

                
                WindVisualizationManager.Enable();
                WindVisualizationManager.SetDomainBoundary(true);
                int nx = LBWindNative.LBW_GetDomainNx(), ny = LBWindNative.LBW_GetDomainNy(), nz = LBWindNative.LBW_GetDomainNz();
                float physDx = LBWindNative.LBW_GetPhysDx();
                LBWindNative.LBW_GetDomainOrigin(out float vizOx, out float vizOy, out float vizOz);
                // Pedestrian height here is a voxel index, so the slice height in world units is
                // the origin Z plus index × dx.
                int vizZ = _config.PedestrianHeightZ;
                float vizSliceZ = vizOz + vizZ * physDx;
                int vizSliceSize = nx * ny;
                float[] vxBuf = new float[vizSliceSize], vyBuf = new float[vizSliceSize], vzBuf = new float[vizSliceSize];
                float[] magBuf = new float[vizSliceSize];
                float[] prevMagBuf = new float[vizSliceSize];
                bool hasPrevSlice = false;

                
                int maxDomDim = Math.Max(Math.Max(nx, ny), nz);
                // Convergence may not end warmup before this step count, at least 2000 or ten
                // times the largest domain dimension, so an early quiet slice cannot cut warmup
                // short.
                int minConvergenceStep = Math.Max(2000, maxDomDim * 10);

                long lastVizUpdateMs = 0;
                long lastStreamlineUpdateMs = 0;

                
                const int maxParticles = 2000;
                const int trailLength = 8;
                bool particlesActive = false;
                float[] particleXBuf = new float[maxParticles], particleYBuf = new float[maxParticles];
                float[] particleZBuf = new float[maxParticles], particleSpeedBuf = new float[maxParticles];
                float[] trailXBuf = new float[maxParticles * trailLength];
                float[] trailYBuf = new float[maxParticles * trailLength];
                float[] trailZBuf = new float[maxParticles * trailLength];
                if (LBWindNative.LBW_InitParticles(maxParticles, maxParticles) == 0) {
                    particlesActive = true;
                    PanelLogger.LogToWindSimulationLog($"Particle system initialized: {maxParticles} particles", "RunSimulation", "particles_init");
                }

                
                try {
                    int probeDomNx = LBWindNative.LBW_GetDomainNx(), probeDomNy = LBWindNative.LBW_GetDomainNy();
                    int probePedZ = Math.Max(1, _config.PedestrianHeightZ);
                    // Eight probes sit at pedestrian height: centre, inlet and outlet edges, and
                    // quarter points. At least one layer above the ground is enforced.
                    int[] probeX = { probeDomNx / 2, 2, probeDomNx - 3, probeDomNx / 4, 3 * probeDomNx / 4, probeDomNx / 4, 3 * probeDomNx / 4, probeDomNx / 2 };
                    int[] probeY = { probeDomNy / 2, probeDomNy / 2, probeDomNy / 2, probeDomNy / 4, probeDomNy / 4, 3 * probeDomNy / 4, 3 * probeDomNy / 4, probeDomNy / 4 };
                    int[] probeZ = { probePedZ, probePedZ, probePedZ, probePedZ, probePedZ, probePedZ, probePedZ, probePedZ };
                    if (LBWindNative.LBW_SetProbes(probeX, probeY, probeZ, 8, ProbeHistoryCapacity) == 0) {
                        PanelLogger.LogToWindSimulationLog("Point probes initialized: 8 probes, 4096-sample history", "RunSimulation", "probes_init");
                    }
                } catch (EntryPointNotFoundException) {
                    PanelLogger.LogToWindSimulationLog("Probe system not available in this DLL version (skipped)", "RunSimulation", "probes_skip");
                }

                await Task.Run(() => {
                    while (totalSteps < maxTotal && !ct.IsCancellationRequested) {
                        // Warmup ends by step count; warmupTarget may already have been pulled
                        // down to the current step by convergence detection further down.
                        if (inWarmup && totalSteps >= warmupTarget) {
                            inWarmup = false;
                            PanelLogger.LogToWindSimulationLog(
                                $"Phase 2: AVERAGING started at t={totalSteps} ({avgTarget} steps)",
                                "RunSimulation", "averaging_start");
                            _windSession.LogEvent("averaging_start", $"Averaging phase: {avgTarget} steps at t={totalSteps}");
                            _windSession.LogNative("averaging", $"Phase 2: AVERAGING {avgTarget} steps (t={totalSteps})");
                        }

                        int stepsThisBatch = _config.StepsPerBatch;
                        // Early warmup runs 8× larger batches and late warmup 2×, so the flow
                        // develops with fewer round trips; averaging uses the plain batch size.
                        if (inWarmup && totalSteps < warmupTarget / 2) {
                            stepsThisBatch = _config.StepsPerBatch * 8; 
                        } else if (inWarmup) {
                            stepsThisBatch = _config.StepsPerBatch * 2; 
                        }

                        int stepRc = LBWindNative.LBW_StepAndExtract(stepsThisBatch, vizZ, vxBuf, vyBuf, vzBuf, magBuf, vizSliceSize);
                        if (stepRc != 0) {
                            PanelLogger.LogToWindSimulationLog($"StepAndExtract failed at t={totalSteps}: {LBWindNative.GetLastErrorString()}",
                                "RunSimulation", "step_error");
                            break;
                        }

                        // totalSteps advances by whole batches, so it can overshoot maxTotal by up
                        // to one batch.
                        totalSteps += stepsThisBatch;

                        // Diagnostics are logged for the first batch only.
                        if (++batchCount == 1) {
                            {
                                string diag = LBWindNative.GetDiagnosticsString();
                                if (!string.IsNullOrEmpty(diag))
                                    PanelLogger.LogToWindSimulationLog(diag, "RunSimulation", "gpu_verify");
                                // Check slice data non-zero
                                float sliceMax = 0f; int nonZero = 0;
                                for (int i = 0; i < vizSliceSize; i++) { if (magBuf[i] > sliceMax) sliceMax = magBuf[i]; if (magBuf[i] > 1e-6f) nonZero++; }
                                float midVx = vizSliceSize > 0 ? vxBuf[vizSliceSize / 2] : 0f;
                                float midVy = vizSliceSize > 0 ? vyBuf[vizSliceSize / 2] : 0f;
                                PanelLogger.LogToWindSimulationLog(
                                    $"Slice diag (z={vizZ}): sliceMax={sliceMax:E3} nonZero={nonZero}/{vizSliceSize} " +
                                    $"midVx={midVx:E3} midVy={midVy:E3}",
                                    "RunSimulation", "slice_diag");
                            }
                        }

                        LBWindNative.LBW_GetPerformanceMetrics(out float lastGLUPs, out float lastStepTimeMs);
                        glupsSum += lastGLUPs;


            // Slice and component statistics are accumulated only after warmup, so the means
            // exclude the developing flow.
            if (!inWarmup) {
                            LBWindNative.LBW_AccumulateSliceStats();
                            LBWindNative.LBW_AccumulateComponentStats();
                        }
                        LBWindNative.LBW_SampleProbes();

                        // A negative GPU delta means no device result, so the CPU compares against
                        // the previous magnitude slice; on the first check with no previous slice
                        // the delta is MaxValue, which blocks convergence.
                        if (inWarmup && convThreshold > 0f) {
                            // GPU-side convergence
                            float maxDelta;
                            float gpuDelta = LBWindNative.LBW_ConvergenceMaxDeltaGPU();
                            if (gpuDelta >= 0f) {
                                maxDelta = gpuDelta;
                            } else if (hasPrevSlice) {
                                // Fallback: CPU comparison on previous buffer
                                maxDelta = 0f;
                                for (int i = 0; i < vizSliceSize; i++) {
                                    float d = Math.Abs(magBuf[i] - prevMagBuf[i]);
                                    if (d > maxDelta) maxDelta = d;
                                }
                            } else {
                                maxDelta = float.MaxValue; // first check, no prev frame
                            }
                            lastMaxDelta = maxDelta;
                            // A delta of exactly zero is not taken as convergence, since an
                            // unchanged or empty slice would also give zero.
                            if (totalSteps >= minConvergenceStep && maxDelta > 0f && maxDelta < convThreshold) {
                                converged = true;
                                convergedAtBatch = batchCount;
                                PanelLogger.LogToWindSimulationLog(
                                    $"Warmup CONVERGED at t={totalSteps} (batch {batchCount}) " +
                                    $"sliceMaxDelta={maxDelta:E3} — transitioning to averaging",
                                    "RunSimulation", "converged");
                                // Lowering warmupTarget to the current step ends warmup at the
                                // next loop pass; maxTotal is left as it was, so the averaging
                                // phase becomes longer.
                                warmupTarget = totalSteps; // end warmup
                            }
                        }

                        // prevMagBuf must be copied every batch, during warmup and averaging
                        // alike, because the next StepAndExtract overwrites magBuf in place.
                        Array.Copy(magBuf, prevMagBuf, vizSliceSize);
                        hasPrevSlice = true;

                        
                        // Skip viz updates during the first half of warmup.
                        bool vizSkip = inWarmup && totalSteps < warmupTarget / 2;
                        long nowMs = progressSw.ElapsedMilliseconds;
                        if (!vizSkip && nowMs - lastVizUpdateMs >= 1000) {
                            lastVizUpdateMs = nowMs;
                            try {
                                // Particle advection + read on background thread
                                bool hasParticles = false;
                                float particleMaxSpeed = 0f;
                                if (particlesActive) {
                                    LBWindNative.LBW_AdvectParticles(0.5f);
                                    int gotParticles = LBWindNative.LBW_GetParticlePositions(
                                        particleXBuf, particleYBuf, particleZBuf, particleSpeedBuf, maxParticles);
                                    if (gotParticles == 0) {
                                        hasParticles = true;
                                        LBWindNative.LBW_GetParticleTrails(trailXBuf, trailYBuf, trailZBuf, maxParticles * trailLength);
                                        // Compute particle speed range for gradient
                                        for (int i = 0; i < vizSliceSize; i++)
                                            if (magBuf[i] > particleMaxSpeed) particleMaxSpeed = magBuf[i];
                                    }
                                }

                                // Capture locals for the conduit update
                                float[] capMagBuf = magBuf;
                                float[] capVxBuf  = vxBuf;
                                float[] capVyBuf  = vyBuf;
                                float[] capVzBuf  = vzBuf;
                                int capNx = nx, capNy = ny;
                                float  capPhysDx   = physDx;
                                float  capVizOx    = vizOx, capVizOy = vizOy;
                                float  capVizSliceZ = vizSliceZ;
                                bool   capHasParticles = hasParticles;
                                float  capParticleMaxSpeed = particleMaxSpeed;
                                float[] capPxBuf = particleXBuf, capPyBuf = particleYBuf, capPzBuf = particleZBuf, capPsBuf = particleSpeedBuf;
                                float[] capTxBuf = trailXBuf,    capTyBuf = trailYBuf,    capTzBuf = trailZBuf;

                                Color[]? capPalette = ParseGradientColors(_liveGradientColors);
                                WindVisualizationManager.BatchUpdate(conduit => {
                                    conduit.SetHeatmapFromSlice(capMagBuf, capNx, capNy, capPhysDx, capVizOx, capVizOy, capVizSliceZ, palette: capPalette);
                                    conduit.SetArrowsFromSlice(capVxBuf, capVyBuf, capVzBuf,
                                        capNx, capNy, capPhysDx, capVizOx, capVizOy, capVizSliceZ, 4, capPalette);
                                    if (capHasParticles) {
                                        conduit.SetParticles(capPxBuf, capPyBuf, capPzBuf, capPsBuf, maxParticles, capParticleMaxSpeed,
                                            capTxBuf, capTyBuf, capTzBuf, trailLength, capPalette);
                                    }
                                });
                                // Streamlines every 5 s — CPU tracing on background thread
                                if (nowMs - lastStreamlineUpdateMs >= 5000 && !inWarmup) {
                                    lastStreamlineUpdateMs = nowMs;
                                    WindVisualizationManager.SetStreamlines(new List<Polyline>());
                                    int slCount = 6;
                                    float slMax = 0f;
                                    for (int i = 0; i < vizSliceSize; i++) if (magBuf[i] > slMax) slMax = magBuf[i];
                                    for (int s = 0; s < slCount; s++) {
                                        // Seeds are spread evenly across Y at x=2 voxels on the
                                        // slice height. Example: 6 seeds on ny=70 give
                                        // y=10,20,…,60.
                                        float seedY = (s + 1f) / (slCount + 1f) * ny;
                                        float seedX = 2f, seedZ = vizZ;
                                        var tmpX = new float[500]; var tmpY = new float[500]; var tmpZ = new float[500];
                                        int cnt = LBWindNative.LBW_TraceStreamline(seedX, seedY, seedZ,
                                            tmpX, tmpY, tmpZ, 500, 0.5f);
                                        if (cnt > 1) {
                                            // Sample speed at each point in slice buffer (nearest-neighbour)
                                            float[] spd = new float[cnt];
                                            for (int k = 0; k < cnt; k++) {
                                                // Trace points are in voxel units; they are clamped
                                                // into the slice to look up speed, then converted to
                                                // world coordinates in place.
                                                int i2= Math.Clamp((int)tmpX[k], 0, nx - 1);
                                                int j= Math.Clamp((int)tmpY[k], 0, ny - 1);
                                                spd[k] = magBuf[i2 + j * nx];
                                                tmpX[k] = vizOx + tmpX[k] * physDx;
                                                tmpY[k] = vizOy + tmpY[k] * physDx;
                                                tmpZ[k] = vizOz + tmpZ[k] * physDx;
                                            }
                                            WindVisualizationManager.AddColoredStreamline(tmpX, tmpY, tmpZ, spd, cnt, slMax, capPalette);
                                        }
                                    }
                                }
                            } catch { }
                        }

                                                // Progress is reported on the first batch and every
                                                // fifth batch after that.
                                                if (batchCount == 1 || batchCount % 5 == 0) {
                            float avgGlups = glupsSum / batchCount;
                            float pct = (float)totalSteps / maxTotal * 100f;
                            string phase = inWarmup ? "warmup" : "avg";
                            string subphase = inWarmup
                                ? (totalSteps < warmupTarget / 2 ? "developing" : "converging")
                                : "averaging";
                            string convInfo = inWarmup && convThreshold > 0f ? $" maxDelta={lastMaxDelta:E3}" : "";
                            PanelLogger.LogToWindSimulationLog(
                                $"[{phase}] t={totalSteps}/{maxTotal} ({pct:F0}%) GLUPs={lastGLUPs:F3} avg={avgGlups:F3} stepMs={lastStepTimeMs:F1}{convInfo}",
                                "RunSimulation", "progress");

                            _windSession.LogPerf(batchCount, totalSteps, maxTotal, lastGLUPs, lastStepTimeMs, progressSw.ElapsedMilliseconds, phase);

                            long elapsedMs = progressSw.ElapsedMilliseconds;
                            // The remaining time assumes a constant rate per step. Example: 2000
                            // of 10000 steps in 20 s leaves an estimate of 80 s.
                            long? estMsRemaining = totalSteps > 0 && elapsedMs > 0
                                ? (long)((double)(maxTotal - totalSteps) / totalSteps * elapsedMs)
                                : null;
                            _ = _bridge.SendMessageAsync("wind-progress", new {
                                phase,
                                phaseProgress = subphase,
                                progress = (int)pct,
                                timestep = totalSteps,
                                totalSteps = maxTotal,
                                elapsedMs,
                                estimatedMsRemaining = estMsRemaining,
                                glups = lastGLUPs,
                                maxDelta = lastMaxDelta
                            });
                        }
                    }
                }, ct);

                sw.Stop();
                LBWindNative.LBW_GetPerformanceMetrics(out float finalGLUPs, out float finalStepMs);
                int finalStep = LBWindNative.LBW_GetTimestep();

                metrics.FinalTimestep = finalStep;
                metrics.LastGLUPs = finalGLUPs;
                metrics.LastStepTimeMs = finalStepMs;
                metrics.AvgGLUPs = batchCount > 0 ? glupsSum / batchCount : 0f;
                metrics.TotalDurationMs = sw.ElapsedMilliseconds;
                metrics.TotalLatticeUpdates = metrics.TotalCells * finalStep;
                metrics.Cancelled = ct.IsCancellationRequested;
                metrics.Converged = converged;
                metrics.ConvergedAtBatch = convergedAtBatch;
                metrics.LastMaxVelocityChange = lastMaxDelta;
                metrics.IsGpu = LBWindNative.LBW_GetBackend() == 1;

                metrics.MaxVelocity = LBWindNative.LBW_GetMaxVelocity();
                int pedZ = _config.PedestrianHeightZ;
                // Mean pedestrian velocity is read only when the index lies inside the configured
                // Z range; otherwise the metric keeps its default.
                if (pedZ >= 0 && pedZ < _config.Nz)
                    metrics.MeanVelocityAtPedestrianHeight = LBWindNative.LBW_GetMeanVelocityAtZ(pedZ);

                
                LBWindNative.LBW_GetDensityStats(out float minRho, out float maxRho);
                LBWindNative.LBW_GetMassFluxBalance(out float massBalance);
                // Density is checked against the lattice reference of 1; a spread over 1 %, a mass
                // imbalance over 1 %, or any NaN/Inf in the last magnitude slice marks the run
                // WARN. The run still succeeds.
                float rhoDeviationPct = Math.Max(Math.Abs(maxRho - 1f), Math.Abs(minRho - 1f)) * 100f;
                float massBalanceImbalancePct = Math.Abs(1f - massBalance) * 100f;
                int nanInfCount = LBWindNative.LBW_ValidateField(magBuf, vizSliceSize);
                string integrityStatus = (rhoDeviationPct < 1f && massBalanceImbalancePct < 1f && nanInfCount == 0) ? "PASS" : "WARN";
                PanelLogger.LogToWindSimulationLog(
                    $"INTEGRITY {integrityStatus}: rho=[{minRho:F6},{maxRho:F6}] dev={rhoDeviationPct:F2}% " +
                    $"massBalance={massBalance:F4} imbalance={massBalanceImbalancePct:F2}% NaN/Inf={nanInfCount}",
                    "RunSimulation", "integrity");

                string convStatus = converged ? $"CONVERGED at batch {convergedAtBatch}" : "not converged";
                PanelLogger.LogToWindSimulationLog(
                    $"Complete: t={finalStep} GLUPs={finalGLUPs:F3} " +
                    $"maxV={metrics.MaxVelocity:F2}m/s pedV={metrics.MeanVelocityAtPedestrianHeight:F2}m/s {convStatus} totalTime={sw.ElapsedMilliseconds}ms",
                    "RunSimulation", "complete");

                
                // Mean, TI and max slice statistics are cached for the turbulence view; the
                // velocity buffers are cloned so later runs cannot overwrite the cache.
                var snapMean = new float[vizSliceSize]; var snapTI = new float[vizSliceSize]; var snapMax = new float[vizSliceSize];
                int slRenc = LBWindNative.LBW_GetSliceStats(snapMean, snapTI, snapMax, vizSliceSize);
                if (slRenc == 0) {
                    _cachedSliceMean = snapMean; _cachedSliceTI = snapTI; _cachedSliceMax = snapMax;
                } else {
                    PanelLogger.LogToWindSimulationLog($"SliceStats snapshot failed (rc={slRenc}) — turbulence view may be unavailable", "RunSimulation", "stats_snapshot");
                }
                _cachedSliceVx = (float[])vxBuf.Clone(); _cachedSliceVy = (float[])vyBuf.Clone();
                _cachedSliceVz = (float[])vzBuf.Clone(); _cachedSliceMag = (float[])magBuf.Clone();
                _cachedSliceNx = nx; _cachedSliceNy = ny;

                _ = _bridge.SendMessageAsync("wind-progress", new {
                    phase = "avg",
                    phaseProgress = "ready",
                    progress = 100,
                    timestep = finalStep,
                    totalSteps = maxTotal,
                    elapsedMs = sw.ElapsedMilliseconds,
                    estimatedMsRemaining = 0,
                    glups = finalGLUPs,
                    maxDelta = lastMaxDelta,
                    meanPedestrianVelocity = metrics.MeanVelocityAtPedestrianHeight
                });

                metrics.LogToSession("WindSimulation", "complete");

                _windSession!.WriteSummary(converged, metrics.Cancelled, finalStep,
                    metrics.MaxVelocity, metrics.MeanVelocityAtPedestrianHeight,
                    metrics.AvgGLUPs, sw.ElapsedMilliseconds);
                _windSession.LogNative("complete", $"t={finalStep} GLUPs={finalGLUPs:F3} maxV={metrics.MaxVelocity:F2}m/s duration={sw.ElapsedMilliseconds}ms");

                analysisScope.Complete();

                return new RunWindSimulationResponse {
                    Success = true,
                    Cancelled = metrics.Cancelled,
                    FinalTimestep = finalStep,
                    LastGLUPs = finalGLUPs,
                    LastStepTimeMs = finalStepMs,
                    Converged = converged,
                    MaxVelocity = metrics.MaxVelocity,
                    MeanPedestrianVelocity = metrics.MeanVelocityAtPedestrianHeight
                };
            } catch (OperationCanceledException) {
                sw.Stop();
                metrics.Cancelled = true;
                metrics.FinalTimestep = LBWindNative.LBW_GetTimestep();
                metrics.TotalDurationMs = sw.ElapsedMilliseconds;
                metrics.LogToSession("RunSimulation", "cancelled");
                PanelLogger.LogToWindSimulationLog($"Cancelled at t={metrics.FinalTimestep} after {sw.ElapsedMilliseconds}ms", "RunSimulation", "cancelled");
                // A cancelled run still reports Success=true, with Cancelled set.
                _windSession!.WriteSummary(converged: false, cancelled: true, metrics.FinalTimestep, 0f, 0f, metrics.AvgGLUPs, sw.ElapsedMilliseconds);
                _windSession.LogNative("cancelled", $"Cancelled at t={metrics.FinalTimestep}");
                analysisScope.Complete();
                return new RunWindSimulationResponse { Success = true, Cancelled = true, FinalTimestep = metrics.FinalTimestep, Error = "Cancelled" };
            } catch (Exception ex) {
                sw.Stop();
                metrics.Error = ex.Message;
                metrics.TotalDurationMs = sw.ElapsedMilliseconds;
                metrics.LogToSession("RunSimulation", "error");
                PanelLogger.LogError("WindSimulationHandler: Simulation failed: " + ex.Message);
                PanelLogger.LogToWindSimulationLog($"Exception: {ex.Message}", "RunSimulation", "error");
                _windSession!.LogEvent("error", ex.Message, new { type = ex.GetType().Name });
                _windSession.LogNative("error", $"Exception: {ex.GetType().Name}: {ex.Message}");
                analysisScope.Fail(ex);
                return new RunWindSimulationResponse { Success = false, Error = ex.Message };
            } finally {
                // These are reset on every exit path, including early returns, so a failed start
                // never leaves the handler locked as running.
                _isRunning = false;
                _simulationCts?.Dispose();
                _simulationCts = null;
            }
        }

        public class StopWindSimulationRequest { }
        public class StopWindSimulationResponse { public bool Success { get; set; } public string? Error { get; set; } }

        public Task<StopWindSimulationResponse> HandleStopWindSimulationAsync(StopWindSimulationRequest request) {
            try {
                if (_simulationCts != null && !_simulationCts.IsCancellationRequested) {
                    _simulationCts.Cancel();
                    PanelLogger.LogToWindSimulationLog("User requested cancellation", "StopSimulation", "requested");
                }
                return Task.FromResult(new StopWindSimulationResponse { Success = true });
            } catch (Exception ex) {
                return Task.FromResult(new StopWindSimulationResponse { Success = false, Error = ex.Message });
            }
        }

        public class SetupWindGeometryRequest {
            public List<string>? BuildingObjectIds { get; set; }
            public List<string>? BuildingGroupNames { get; set; }
            public int Padding { get; set; } = 10;
            public bool AutoDetect { get; set; } = true;
        }
        public class SetupWindGeometryResponse {
            public bool Success { get; set; }
            public string? Error { get; set; }
            public int Nx { get; set; }
            public int Ny { get; set; }
            public int Nz { get; set; }
            public int TriangleCount { get; set; }
            public float MemoryMB { get; set; }
            public uint DocSerial { get; set; }
        }

        public Task<SetupWindGeometryResponse> HandleSetupWindGeometryAsync(SetupWindGeometryRequest request) {
            try {
                if (_isRunning)
                    return Task.FromResult(new SetupWindGeometryResponse { Success = false, Error = "Cannot setup geometry while simulation is running" });

                var lifecycleMgr = Normero.Features.Wind.Interop.LBWindLifecycleManager.Instance;
                if (!lifecycleMgr.IsInitialized)
                    lifecycleMgr.Initialize();
                if (!lifecycleMgr.IsAvailable)
                    return Task.FromResult(new SetupWindGeometryResponse { Success = false, Error = "LBWind engine not available" });

                var doc = RhinoDoc.ActiveDoc;
                if (doc == null) return Task.FromResult(new SetupWindGeometryResponse { Success = false, Error = "No active Rhino document" });

                var resolvedIds = ResolveSelectionAsStrings(request.BuildingGroupNames, request.BuildingObjectIds);
                if (resolvedIds.Count == 0 && request.AutoDetect) {
                    resolvedIds = WindGeometryPipeline.GetVisibleSceneObjectIds(doc);
                    if (resolvedIds.Count > 0) {
                        PanelLogger.LogToWindSimulationLog(
                            $"Auto-detected {resolvedIds.Count} visible scene objects", "SetupGeometry", "auto_detect");
                    }
                }
                if (resolvedIds.Count == 0)
                    return Task.FromResult(new SetupWindGeometryResponse { Success = false, Error = "No 3D objects found in scene — add geometry to the Rhino document" });

                var sw = Stopwatch.StartNew();
                var extraction = WindGeometryPipeline.ExtractTriangles(doc, resolvedIds);
                if (extraction.TriangleCount == 0)
                    return Task.FromResult(new SetupWindGeometryResponse { Success = false, Error = $"No triangles extracted from {resolvedIds.Count} objects ({extraction.SkippedCount} skipped)" });

                PanelLogger.LogToWindSimulationLog(
                    $"Geometry: {extraction.TriangleCount} tris from {extraction.ObjectCount} objects " +
                    $"({extraction.SkippedCount} skipped) extractTime={sw.ElapsedMilliseconds}ms",
                    "SetupGeometry", "extracted");

                // Each setup starts from the dx the configuration was given (preset, setwindconfig or
                // live wind preset), not from the dx an earlier setup chose for its run.
                if (!ReferenceEquals(_physDxConfig, _config)) { _physDxConfig = _config; _configuredPhysDx = _config.PhysDx; }
                _config.PhysDx = _configuredPhysDx;
                // Pre-scale physDx analytically before AutoDomainFromMesh to avoid a second geometry pass.
                // When the analytic VRAM cap is binding, inflate dx
                // so the safety rescale below doesn't need a double-extraction pass.
                float analyticPhysDx = _config.PhysDx;
                {
                    // Height is floored at 10 m so flat geometry still gets a usable domain.
                    // Padding per side is min(7·height, 80·dx). Example: a 100 m footprint, 30 m
                    // tall at dx=1 gives 100 + 2·80 = 260 m across and 30 + 80 = 110 m high.
                    double maxZ = Math.Max(extraction.BoundingBox.Max.Z, 10.0);
                    // Domain Z extends by delta = min(7*maxZ, 80*dx).
                    const float targetVRAM = 8_000_000f;
                    double domainXY = extraction.BoundingBox.Max.X - extraction.BoundingBox.Min.X + 2.0 * Math.Min(maxZ * 7.0, 80.0 * _config.PhysDx);
                    double domainYY = extraction.BoundingBox.Max.Y - extraction.BoundingBox.Min.Y + 2.0 * Math.Min(maxZ * 7.0, 80.0 * _config.PhysDx);
                    double domainZZ = maxZ + Math.Min(maxZ * 7.0, 80.0 * _config.PhysDx);
                    double globalVol = domainXY * domainYY * domainZZ;
                    if (globalVol > 0.0) {
                        // The analytic dx starts at the configured dx and is raised only by the
                        // VRAM limit, at most to three times the configured dx.
                        float dtMax = _config.PhysDx * 3.0f;
                        float cappedAnalyticDx = _config.PhysDx;
                        long estCells = (long)(globalVol / (cappedAnalyticDx * cappedAnalyticDx * cappedAnalyticDx));
                        // Above 8M estimated cells, dx is solved from the cube root of volume / 8M
                        // with a 5 % margin. Example: 64e6 m³ gives (8)^(1/3)·1.05 = 2.1 m.
                        if (estCells > 8_000_000L) {
                            // Solve (dx_new)^3 = globalVol / targetVRam.
                            cappedAnalyticDx = Math.Min((float)Math.Pow(globalVol / targetVRAM, 1.0 / 3.0) * 1.05f, dtMax);
                            PanelLogger.LogToWindSimulationLog(
                                $"Analytic physDx VRAM-limited: {_config.PhysDx:F2}→{cappedAnalyticDx:F2}m " +
                                $"(domain {domainXY:F0}×{domainYY:F0}×{domainZZ:F0}m estCells={estCells} limit={8_000_000L})",
                                "SetupGeometry", "prescale_vram");
                        }
                        if (cappedAnalyticDx > _config.PhysDx) {
                            PanelLogger.LogToWindSimulationLog(
                                $"Analytic physDx pre-scale: {_config.PhysDx:F2}→{cappedAnalyticDx:F2}m " +
                                $"(domain {domainXY:F0}×{domainYY:F0}×{domainZZ:F0}m cap={dtMax:F2}m)",
                                "SetupGeometry", "prescale");
                            analyticPhysDx = cappedAnalyticDx;
                            // _config.PhysDx carries the chosen dx for this run; the next setup
                            // starts again from the configured dx.
                            _config.PhysDx = analyticPhysDx;
                        }
                    }
                }

                int nx, ny, nz;
                int rc = LBWindNative.LBW_AutoDomainFromMesh(
                    extraction.Vertices, extraction.TriangleCount,
                    _config.PhysDx, request.Padding, _config.WindDirectionDeg,
                    out nx, out ny, out nz);

                if (rc != 0) {
                    string err = "AutoDomainFromMesh failed: " + LBWindNative.GetLastErrorString();
                    PanelLogger.LogToWindSimulationLog(err, "SetupGeometry", "error");
                    return Task.FromResult(new SetupWindGeometryResponse { Success = false, Error = err });
                }

                // Safety: if the domain still exceeds 20M cells, coarsen physDx and rebuild the domain.
                const long safetyLimit = 20_000_000L;
                long safetyCells = (long)nx * ny * nz;
                if (safetyCells > safetyLimit) {
                    float safetyRescale = MathF.Cbrt((float)safetyCells / safetyLimit) * 1.05f;
                    float safetyDx = _config.PhysDx * safetyRescale;
                    PanelLogger.LogToWindSimulationLog(
                        $"Safety rescale: {safetyCells} > {safetyLimit} — physDx {_config.PhysDx:F2}→{safetyDx:F2}m",
                        "SetupGeometry", "safety_rescale");
                    _config.PhysDx = safetyDx;
                    rc = LBWindNative.LBW_AutoDomainFromMesh(
                        extraction.Vertices, extraction.TriangleCount,
                        _config.PhysDx, request.Padding, _config.WindDirectionDeg,
                        out nx, out ny, out nz);
                    if (rc != 0) {
                        string err = "AutoDomainFromMesh (safety rescale) failed: " + LBWindNative.GetLastErrorString();
                        PanelLogger.LogToWindSimulationLog(err, "SetupGeometry", "error");
                        return Task.FromResult(new SetupWindGeometryResponse { Success = false, Error = err });
                    }
                }

                sw.Stop();
                float memMB = LBWindNative.LBW_EstimateMemoryMB(nx, ny, nz);
                // The grid size in _config is replaced by the one the engine chose, so later
                // memory estimates and Z clamps match the built domain.
                _config.Nx = nx; _config.Ny = ny; _config.Nz = nz;

                PanelLogger.LogToWindSimulationLog(
                    $"Domain: {nx}x{ny}x{nz} dx={_config.PhysDx:F2}m ({(long)nx*ny*nz} cells) " +
                    $"mem={memMB:F1}MB voxelTime={sw.ElapsedMilliseconds}ms",
                    "SetupGeometry", "complete");

                return Task.FromResult(new SetupWindGeometryResponse {
                    Success = true, Nx = nx, Ny = ny, Nz = nz,
                    TriangleCount = extraction.TriangleCount,
                    MemoryMB = memMB, DocSerial = CurrentDocSerial()
                });
            } catch (Exception ex) {
                PanelLogger.LogError("WindSimulationHandler: SetupGeometry failed: " + ex.Message);
                PanelLogger.LogToWindSimulationLog($"Exception: {ex.Message}", "SetupGeometry", "error");
                return Task.FromResult(new SetupWindGeometryResponse { Success = false, Error = ex.Message, DocSerial = CurrentDocSerial() });
            }
        }

        public class GetWindResultsRequest {
            public int ZIndex { get; set; }
            public string? DataType { get; set; }
        }

        public class GetWindResultsResponse {
            public bool Success { get; set; }
            public string? Error { get; set; }
            public float[]? Vx { get; set; }
            public float[]? Vy { get; set; }
            public float[]? Vz { get; set; }
            public float[]? Pressure { get; set; }
            public int Nx { get; set; }
            public int Ny { get; set; }
            public int Timestep { get; set; }
        }

        public Task<GetWindResultsResponse> HandleGetWindResultsAsync(GetWindResultsRequest request) {
            try {
                if (LBWindNative.LBW_IsReady() == 0)
                    return Task.FromResult(new GetWindResultsResponse { Success = false, Error = "No simulation domain active" });

                int nx = LBWindNative.LBW_GetDomainNx(), ny = LBWindNative.LBW_GetDomainNy();
                int sliceSize = nx * ny;
                int z = request.ZIndex;
                string type = request.DataType?.ToLower() ?? "velocity";

                var response = new GetWindResultsResponse { Nx = nx, Ny = ny, Timestep = LBWindNative.LBW_GetTimestep() };
                var extractSw = Stopwatch.StartNew();

                if (type == "pressure") {
                    var pres = new float[sliceSize];
                    if (LBWindNative.LBW_GetPressureSlice(z, pres, sliceSize) != 0)
                        return Task.FromResult(new GetWindResultsResponse { Success = false, Error = "GetPressureSlice failed: " + LBWindNative.GetLastErrorString() });
                    response.Pressure = pres;
                } else {
                    var vx = new float[sliceSize]; var vy = new float[sliceSize]; var vz = new float[sliceSize];
                    if (LBWindNative.LBW_GetVelocitySliceFast(z, vx, vy, vz, null, sliceSize) != 0)
                        return Task.FromResult(new GetWindResultsResponse { Success = false, Error = "GetVelocitySlice failed: " + LBWindNative.GetLastErrorString() });
                    response.Vx = vx; response.Vy = vy; response.Vz = vz;
                }

                extractSw.Stop();
                PanelLogger.LogToWindSimulationLog(
                    $"Extract: z={z} type={type} cells={sliceSize} time={extractSw.ElapsedMilliseconds}ms",
                    "GetResults", "complete");

                response.Success = true;
                return Task.FromResult(response);
            } catch (Exception ex) {
                PanelLogger.LogError("WindSimulationHandler: GetResults failed: " + ex.Message);
                return Task.FromResult(new GetWindResultsResponse { Success = false, Error = ex.Message });
            }
        }

        public class GetWindComfortRequest { public int? ZIndex { get; set; } public float NEN8100Threshold { get; set; } = 5.0f; }
        public class GetWindComfortResponse {
            public bool Success { get; set; }
            public string? Error { get; set; }
            public int[]? ComfortClassification { get; set; }
            public float[]? MeanVelocity { get; set; }
            public float[]? TurbulenceIntensity { get; set; }
            public float[]? NEN8100Exceedance { get; set; }
            public int Nx { get; set; }
            public int Ny { get; set; }
            public int ZIndex { get; set; }
            public int Timestep { get; set; }
        }

        public Task<GetWindComfortResponse> HandleGetWindComfortAsync(GetWindComfortRequest request) {
            try {
                if (LBWindNative.LBW_IsReady() == 0)
                    return Task.FromResult(new GetWindComfortResponse { Success = false, Error = "No simulation domain active" });

                int nx = LBWindNative.LBW_GetDomainNx(), ny = LBWindNative.LBW_GetDomainNy();
                int sliceSize = nx * ny;
                int z = request.ZIndex ?? _config.PedestrianHeightZ;
                var perfSw = Stopwatch.StartNew();

                var comfortClass = new int[sliceSize];
                int crc1 = LBWindNative.LBW_GetComfortClassification(z, comfortClass, sliceSize);
                if (crc1 != 0) {
                    return Task.FromResult(new GetWindComfortResponse {
                        Success = false,
                        Error = "GetComfortClassification failed: " + LBWindNative.GetLastErrorString()
                    });
                }

                var meanVelocity = new float[sliceSize];
                var turbIntensity = new float[sliceSize];
                int crc2 = LBWindNative.LBW_GetWindStatistics(z, meanVelocity, null, null, turbIntensity, sliceSize);
                if (crc2 != 0) {
                    PanelLogger.LogToWindSimulationLog("GetWindStatistics warning: " + LBWindNative.GetLastErrorString(), "GetComfort", "warning");
                }

                var nen8100 = new float[sliceSize];
                int crc3 = LBWindNative.LBW_GetNEN8100(z, request.NEN8100Threshold, nen8100, sliceSize);
                if (crc3 != 0) {
                    PanelLogger.LogToWindSimulationLog("GetNEN8100 warning: " + LBWindNative.GetLastErrorString(), "GetComfort", "warning");
                }

                perfSw.Stop();
                PanelLogger.LogToWindSimulationLog(
                    $"Comfort: z={z} NEN8100_thresh={request.NEN8100Threshold}m/s time={perfSw.ElapsedMilliseconds}ms",
                    "GetComfort", "complete");

                return Task.FromResult(new GetWindComfortResponse {
                    Success = true,
                    ComfortClassification = comfortClass,
                    MeanVelocity = meanVelocity,
                    TurbulenceIntensity = turbIntensity,
                    NEN8100Exceedance = nen8100,
                    Nx = nx, Ny = ny, ZIndex = z,
                    Timestep = LBWindNative.LBW_GetTimestep()
                });
            } catch (Exception ex) {
                PanelLogger.LogError("WindSimulationHandler: GetComfort failed: " + ex.Message);
                return Task.FromResult(new GetWindComfortResponse { Success = false, Error = ex.Message });
            }
        }

        public class GetWindStreamlineRequest {
            public float SeedX { get; set; }
            public float SeedY { get; set; }
            public float SeedZ { get; set; }
            public int MaxPoints { get; set; } = 500;
            public float StepSize { get; set; } = 0.5f;
        }

        public class GetWindStreamlineResponse {
            public bool Success { get; set; }
            public string? Error { get; set; }
            public float[]? X { get; set; }
            public float[]? Y { get; set; }
            public float[]? Z { get; set; }
            public int PointCount { get; set; }
        }

        public Task<GetWindStreamlineResponse> HandleGetWindStreamlineAsync(GetWindStreamlineRequest request) {
            try {
                if (LBWindNative.LBW_IsReady() == 0)
                    return Task.FromResult(new GetWindStreamlineResponse { Success = false, Error = "No simulation domain active" });

                // Non-positive request values fall back to the configured point count and step
                // size.
                int maxPts = request.MaxPoints > 0 ? request.MaxPoints : _config.StreamlineMaxPoints;
                float step = request.StepSize > 0 ? request.StepSize : _config.StreamlineStepSize;
                var bufX = new float[maxPts]; var bufY = new float[maxPts]; var bufZ = new float[maxPts];

                int rc = LBWindNative.LBW_TraceStreamline(request.SeedX, request.SeedY, request.SeedZ,
                    bufX, bufY, bufZ, maxPts, step);

                if (rc < 0)
                    return Task.FromResult(new GetWindStreamlineResponse { Success = false, Error = "TraceStreamline failed: " + LBWindNative.GetLastErrorString() });

                // The buffers are trimmed to the count the native trace returned.
                Array.Resize(ref bufX, rc); Array.Resize(ref bufY, rc); Array.Resize(ref bufZ, rc);

                PanelLogger.LogToWindSimulationLog(
                    $"Streamline: seed=({request.SeedX},{request.SeedY},{request.SeedZ}) pts={rc}",
                    "GetStreamline", "complete");

                return Task.FromResult(new GetWindStreamlineResponse { Success = true, X = bufX, Y = bufY, Z = bufZ, PointCount = rc });
            } catch (Exception ex) {
                PanelLogger.LogError("WindSimulationHandler: GetStreamline failed: " + ex.Message);
                return Task.FromResult(new GetWindStreamlineResponse { Success = false, Error = ex.Message });
            }
        }

        public class ShowWindVisualizationRequest {
            public string? Mode { get; set; }
            public int? ZIndex { get; set; }
            public List<string>? ResultObjectIds { get; set; }
            public List<string>? ResultGroupNames { get; set; }
            public float SliceHeightM { get; set; } = 1.5f;
            public int ArrowSubsample { get; set; } = 4;
            public int StreamlineCount { get; set; } = 8;
            public List<string>? GradientColors { get; set; }
        }
        public class ShowWindVisualizationResponse {
            public bool Success { get; set; }
            public string? Error { get; set; }
            public uint DocSerial { get; set; }
        }

        public Task<ShowWindVisualizationResponse> HandleShowWindVisualizationAsync(ShowWindVisualizationRequest request) {
            try {
                if (LBWindNative.LBW_IsReady() == 0)
                    return Task.FromResult(new ShowWindVisualizationResponse {
                        Success = false, Error = "No simulation domain active — run simulation first"
                    });

                int nx = LBWindNative.LBW_GetDomainNx(), ny = LBWindNative.LBW_GetDomainNy();
                int sliceSize = nx * ny;
                float physDx = LBWindNative.LBW_GetPhysDx();
                string mode = request.Mode?.ToLower() ?? "all";
                Color[]? customPalette = ParseGradientColors(request.GradientColors);
                var resultIds = ResolveSelectionAsStrings(
                    request.ResultGroupNames,
                    request.ResultObjectIds);

                // When result surfaces are specified, query their Z elevation and compute the slice height above them
                float domOx, domOy, domOz;
                LBWindNative.LBW_GetDomainOrigin(out domOx, out domOy, out domOz);
                int z;
                float sliceZ;
                if (resultIds.Count > 0) {
                    Rhino.RhinoDoc doc = RhinoDoc.ActiveDoc;
                    double minSurfaceZ = double.MaxValue;
                    foreach (var idStr in resultIds) {
                        if (!System.Guid.TryParse(idStr, out var guid)) continue;
                        var rhObj = doc?.Objects.FindId(guid);
                        var geo = rhObj?.Geometry;
                        if (geo != null) {
                            var bb = geo.GetBoundingBox(false);
                            if (bb.IsValid) {
                                if (bb.Min.Z < minSurfaceZ) minSurfaceZ = bb.Min.Z;
                            }
                        }
                    }
                    // If no valid result surface resolves, the slice is measured from the domain
                    // floor.
                    if (minSurfaceZ == double.MaxValue) minSurfaceZ = domOz; // fallback
                    // Slice Z in voxel units
                    z = (int)(((float)minSurfaceZ + request.SliceHeightM - domOz) / physDx);
                    z = Math.Max(0, Math.Min(z, _config.Nz - 1));
                    sliceZ = domOz + z * physDx;
                } else {
                    z = request.ZIndex ?? _config.PedestrianHeightZ;
                    sliceZ = domOz + z * physDx;
                }

                var vizSw = Stopwatch.StartNew();
                WindVisualizationManager.Enable();

                // Clear stale particles/arrows/streamlines before fresh results
                if (mode != "all" && mode != "arrows") {
                    // 'all' and 'arrows' are refreshed by heatmap + arrows below.
                    WindVisualizationManager.BatchUpdate(conduit => {
                        conduit.ClearArrows();
                        conduit.ClearStreamlines();
                        conduit.ClearParticles();
                    });
                }

                // Build and push heatmap surface
                if (mode == "all" || mode == "velocity" || mode == "comfort" ||
                    mode == "pressure" || mode == "turbulence") {

                    if (mode == "comfort") {
                        var comfortMap = new int[sliceSize];
                        if (LBWindNative.LBW_GetComfortClassification(z, comfortMap, sliceSize) == 0) {
                            WindVisualizationManager.SetComfortHeatmap(comfortMap, nx, ny,
                                physDx, domOx, domOy, sliceZ);
                        }
                    } else {
                        float[] magBuf;
                        var palette = customPalette;
                        if (mode == "pressure") {
                            magBuf = new float[sliceSize];
                            if (LBWindNative.LBW_GetPressureSlice(z, magBuf, sliceSize) == 0) {
                                WindVisualizationManager.SetHeatmap(magBuf, nx, ny,
                                    physDx, domOx, domOy, sliceZ, palette: palette);
                            }
                        } else if (mode == "turbulence") {
                            // Reuse cached slice stats if valid; otherwise fetch fresh
                            float[]? tiData;
                            // The cached TI is used only when its length equals the current slice.
                            // It was taken at the run's slice height, not at z.
                            if (_cachedSliceTI != null && _cachedSliceTI.Length == sliceSize) {
                                tiData = _cachedSliceTI;
                            } else {
                                tiData = new float[sliceSize];
                                // Sources are tried in turn: slice stats first, then wind
                                // statistics at z; TI is drawn only if one of them succeeds.
                                if (LBWindNative.LBW_GetSliceStats(null, tiData, null, sliceSize) != 0 &&
                                    LBWindNative.LBW_GetWindStatistics(z, null, null, null, tiData, sliceSize) != 0)
                                    tiData = null;
                            }
                            if (tiData != null) {
                                WindVisualizationManager.SetHeatmap(tiData, nx, ny,
                                    physDx, domOx, domOy, sliceZ, palette: palette);
                            }
                        } else {
                            // velocity / all — use cached sliceMag if dims match current domain,
                            // otherwise fetch live from GPU
                            if (_cachedSliceMag != null && _cachedSliceNx == nx && _cachedSliceNy == ny) {
                                var magArr = _cachedSliceMag; var nxc = nx; var nyc = ny;
                                float dxc = physDx; var oxc = domOx; var oyc = domOy; var zc = sliceZ;
                                WindVisualizationManager.SetHeatmap(magArr, nxc, nyc,
                                    dxc, oxc, oyc, zc, palette: palette);
                                if (mode == "all" && _cachedSliceVx != null)
                                    WindVisualizationManager.SetArrows(_cachedSliceVx, _cachedSliceVy!, _cachedSliceVz!,
                                        nx, ny, physDx, domOx, domOy, sliceZ, request.ArrowSubsample, palette);
                            } else {
                                // Fallback: fetch live
                                var vx = new float[sliceSize]; var vy = new float[sliceSize]; var vz = new float[sliceSize];
                                if (LBWindNative.LBW_GetVelocitySliceFast(z, vx, vy, vz, null, sliceSize) == 0) {
                                    var mag = new float[sliceSize];
                                    for (int i = 0; i < sliceSize; i++) mag[i] = MathF.Sqrt(vx[i] * vx[i] + vy[i] * vy[i] + vz[i] * vz[i]);
                                    WindVisualizationManager.SetHeatmap(mag, nx, ny,
                                        physDx, domOx, domOy, sliceZ, palette: palette);
                                    if (mode == "all")
                                        WindVisualizationManager.SetArrows(vx, vy, vz, nx, ny,
                                            physDx, domOx, domOy, sliceZ, request.ArrowSubsample, palette);
                                }
                            }
                        }
                    }
                } else if (mode == "arrows") {
                    var vx = new float[sliceSize]; var vy = new float[sliceSize]; var vz = new float[sliceSize];
                    if (LBWindNative.LBW_GetVelocitySliceFast(z, vx, vy, vz, null, sliceSize) == 0) {
                        WindVisualizationManager.SetArrows(vx, vy, vz, nx, ny,
                            physDx, domOx, domOy, sliceZ, request.ArrowSubsample, customPalette);
                    }
                }

                // Trace and push streamlines (volumetric, not surface-bound)
                if (mode == "all" && request.StreamlineCount > 0) {
                    int nz2 = LBWindNative.LBW_GetDomainNz();
                    for (int s = 0; s < request.StreamlineCount; s++) {
                        float seedY = (s + 1f) / (request.StreamlineCount + 1f) * ny;
                        // Streamline seeds use the voxel index z, but points are converted to
                        // world units with the domain origin.
                        float seedX = 2f, seedZ = z;
                        var bx = new float[_config.StreamlineMaxPoints];
                        var by = new float[_config.StreamlineMaxPoints];
                        var bz = new float[_config.StreamlineMaxPoints];
                        int cnt = LBWindNative.LBW_TraceStreamline(seedX, seedY, seedZ,
                            bx, by, bz, _config.StreamlineMaxPoints, _config.StreamlineStepSize);
                        if (cnt > 1) {
                            // Convert voxel → world
                            for (int i = 0; i < cnt; i++) {
                                bx[i] = domOx + bx[i] * physDx;
                                by[i] = domOy + by[i] * physDx;
                                bz[i] = domOz + bz[i] * physDx;
                            }
                            WindVisualizationManager.AddStreamline(bx, by, bz, cnt);
                        }
                    }
                }

                vizSw.Stop();
                PanelLogger.LogToWindSimulationLog(
                    $"Visualization: mode={mode} z={z} time={vizSw.ElapsedMilliseconds}ms",
                    "ShowVisualization", "complete");

                return Task.FromResult(new ShowWindVisualizationResponse {
                    Success = true, DocSerial = CurrentDocSerial()
                });
            } catch (Exception ex) {
                PanelLogger.LogError("WindSimulationHandler: ShowVisualization failed: " + ex.Message);
                return Task.FromResult(new ShowWindVisualizationResponse { Success = false, Error = ex.Message, DocSerial = CurrentDocSerial() });
            }
        }

        public class HideWindVisualizationRequest { }
        public class HideWindVisualizationResponse { public bool Success { get; set; } public string? Error { get; set; } }

        public Task<HideWindVisualizationResponse> HandleHideWindVisualizationAsync(HideWindVisualizationRequest request) {
            try {
                WindVisualizationManager.Disable();
                return Task.FromResult(new HideWindVisualizationResponse { Success = true });
            } catch (Exception ex) {
                return Task.FromResult(new HideWindVisualizationResponse { Success = false, Error = ex.Message });
            }
        }

        // ======= Live Wind Analysis =======

        public class EnableLiveWindRequest {
            public List<string>? BuildingObjectIds { get; set; }
            public List<string>? BuildingGroupNames { get; set; }
            public int Padding { get; set; } = 10;
            public string? Preset { get; set; }
            public string? ConfigJson { get; set; }
            public List<string>? ResultObjectIds { get; set; }
            public List<string>? ResultGroupNames { get; set; }
            public float SliceHeightM { get; set; } = 1.5f;
            public string ResultLayer { get; set; } = "velocity";
            public List<string>? GradientColors  { get; set; }
        }
        public class EnableLiveWindResponse {
            public bool Success { get; set; }
            public string? Error { get; set; }
            public bool IsLiveMode { get; set; }
            public uint DocSerial { get; set; }
        }

        /// Opens the wind gate: starts the geometry watcher with an empty target list
        /// and registers the inspect provider. Does not run a simulation.
        public Task<EnableWindModeResponse> HandleEnableWindModeAsync(EnableWindModeRequest request) {
            // Watches no objects yet, so only a later target list leads to any cycle being
            // triggered.
            try {
                WindWatcherService.Instance.Enable(
                    new System.Collections.Generic.List<System.Guid>(),
                    reanalyzeCallback: () => {
                        // Callbacks check live mode at fire time, so events after a disable are
                        // ignored.
                        if (!_isLiveMode) return;
                        Normero.Core.Infrastructure.Services.PanelLogger.LogToWindSimulationLog(
                            "Geometry changed — re-running wind simulation", "LiveWind", "triggered");
                        _ = RunLiveWindCycleAsync();
                    });
                _isLiveMode = true;
                WindVisualizationManager.RegisterInspectProvider();
                PanelLogger.LogToWindSimulationLog("Wind mode enabled (gate open, awaiting Run)", "EnableWindMode", "enabled");
                return Task.FromResult(new EnableWindModeResponse { Success = true });
            } catch (Exception ex) {
                return Task.FromResult(new EnableWindModeResponse { Success = false, Error = ex.Message });
            }
        }

        public async Task<EnableLiveWindResponse> HandleEnableLiveWindAsync(EnableLiveWindRequest request) {
            try {
                // If a simulation or a live cycle's EPW sweep is already running (e.g. user clicked
                // Run again mid-sim), cancel it and wait for it to exit before starting a new one.
                if (_isRunning || _isLiveCycleRunning) {
                    // Waits up to 3 s for the running simulation to exit. If it is still running
                    // after that, the live cycle started below returns immediately.
                    PanelLogger.LogToWindSimulationLog(
                        "EnableLiveWind: simulation already running — cancelling before restart",
                        "EnableLiveWind", "restart");
                    _simulationCts?.Cancel();
                    _liveCts?.Cancel();
                    var waitSw = Stopwatch.StartNew();
                    while ((_isRunning || _isLiveCycleRunning) && waitSw.ElapsedMilliseconds < 3000) {
                        await Task.Delay(100);
                    }
                }
                if (request.Preset != null) {
                    _config = request.Preset.ToLower() switch {
                        "fast" => WindSimulationConfig.Fast(),
                        "medium" => WindSimulationConfig.Medium(),
                        "detailed" => WindSimulationConfig.Detailed(),
                        _ => _config
                    };
                }
                // The JSON is applied as an overlay. Speed, direction, roughness, EPW path and
                // scenario count change only when set to a valid value. The comfort flags and
                // thresholds are always copied, so missing fields reset them to their defaults.
                if (request.ConfigJson != null) {
                    try {
                        var overlay = JsonSerializer.Deserialize<WindSimulationConfig>(
                            request.ConfigJson,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (overlay != null) {
                            if (overlay.WindSpeedMps > 0) _config.WindSpeedMps = overlay.WindSpeedMps;
                            // A direction of 0 is a valid heading, so only negative values are
                            // treated as unset.
                            if (overlay.WindDirectionDeg >= 0) _config.WindDirectionDeg = overlay.WindDirectionDeg;
                            if (overlay.WindProfileZ0 > 0) _config.WindProfileZ0 = overlay.WindProfileZ0;
                            if (!string.IsNullOrEmpty(overlay.EpwFilePath)) _config.EpwFilePath = overlay.EpwFilePath;
                            _config.UseEpwForComfort = overlay.UseEpwForComfort;
                            _config.LawsonThresholdPct = overlay.LawsonThresholdPct;
                            _config.NEN8100Threshold = overlay.NEN8100Threshold;
                            if (overlay.MaxComfortScenarios > 0) _config.MaxComfortScenarios = overlay.MaxComfortScenarios;
                            PanelLogger.LogToWindSimulationLog(
                                $"Config overlay: wind={_config.WindSpeedMps}m/s@{_config.WindDirectionDeg}° " +
                                $"z0={_config.WindProfileZ0} epw={_config.UseEpwForComfort} " +
                                $"lawson={_config.LawsonThresholdPct:P0} NEN={_config.NEN8100Threshold}m/s " +
                                $"scenarios={_config.MaxComfortScenarios}",
                                "EnableLiveWind", "config_overlay");
                        }
                    } catch (Exception ex) {
                        PanelLogger.LogWarn("WindSimulationHandler: ConfigJson overlay warning: " + ex.Message);
                        PanelLogger.LogToWindSimulationLog("ConfigJson parse failed: " + ex.Message, "EnableLiveWind", "config_error");
                    }
                }

                _liveBuildingGroupNames = request.BuildingGroupNames ?? new List<string>();
                _liveResultGroupNames   = request.ResultGroupNames ?? new List<string>();
                _liveBuildingIds = ResolveSelectionAsStrings(request.BuildingGroupNames, request.BuildingObjectIds);
                _livePadding = request.Padding;
                _liveSliceHeightM = request.SliceHeightM > 0 ? request.SliceHeightM : 1.5f;
                _liveResultLayer = request.ResultLayer ?? "velocity";
                _liveResultObjectIds = ResolveSelectionAsStrings(
                    request.ResultGroupNames,
                    request.ResultObjectIds);
                _liveGradientColors = request.GradientColors;
                // Convert string ids → Guids for WindWatcherService
                var guidIds = _liveBuildingIds
                    .Select(id => System.Guid.TryParse(id, out var g) ? g : System.Guid.Empty)
                    .Where(g => g != System.Guid.Empty)
                    .ToList();

                // Cancelling the previous token stops any EPW sweep still in progress before the
                // new cycle begins.
                _liveCts?.Cancel();
                _liveCts = new CancellationTokenSource();

                WindWatcherService.Instance.Enable(
                    guidIds,
                    reanalyzeCallback: () => {
                        if (!_isLiveMode) return;
                        Normero.Core.Infrastructure.Services.PanelLogger.LogToWindSimulationLog(
                            "Geometry changed — re-running wind simulation", "LiveWind", "triggered");
                        _ = RunLiveWindCycleAsync();
                    },
                    buildingGroupNames: _liveBuildingGroupNames,
                    onGroupMembershipChanged: () => RefreshWindFromGroupResolver());
                _isLiveMode = true;
                WindVisualizationManager.RegisterInspectProvider();

                PanelLogger.LogToWindSimulationLog(
                    $"Live wind enabled: {guidIds.Count} buildings, preset={request.Preset ?? "custom"}",
                    "EnableLiveWind", "enabled");

                await RunLiveWindCycleAsync();

                return new EnableLiveWindResponse {
                    Success = true, IsLiveMode = true, DocSerial = CurrentDocSerial()
                };
            } catch (Exception ex) {
                PanelLogger.LogError("WindSimulationHandler: EnableLiveWind failed: " + ex.Message);
                return new EnableLiveWindResponse { Success = false, Error = ex.Message, DocSerial = CurrentDocSerial() };
            }
        }

        private void RefreshWindFromGroupResolver() {
            try {
                // With no groups at all, membership changes have nothing to refresh.
                if ((_liveBuildingGroupNames == null || _liveBuildingGroupNames.Count == 0) &&
                    (_liveResultGroupNames  == null || _liveResultGroupNames.Count == 0)) return;

                if (_liveBuildingGroupNames != null && _liveBuildingGroupNames.Count > 0) {
                    _liveBuildingIds = GroupResolver.ResolveToIds(_liveBuildingGroupNames)
                        .Select(g => g.ToString()).ToList();
                }
                if (_liveResultGroupNames != null && _liveResultGroupNames.Count > 0) {
                    _liveResultObjectIds = GroupResolver.ResolveToIds(_liveResultGroupNames)
                        .Select(g => g.ToString()).ToList();
                }
                PanelLogger.LogInfo($"Wind: group membership refresh — buildings={_liveBuildingIds?.Count ?? 0} resultSurfaces={_liveResultObjectIds?.Count ?? 0}");

                var guidIds = (_liveBuildingIds ?? new List<string>())
                    .Select(id => Guid.TryParse(id, out var g) ? g : Guid.Empty)
                    .Where(g => g != Guid.Empty).ToList();
                // The watcher is re-armed with the new id list so later edits to new members also
                // trigger a cycle.
                WindWatcherService.Instance.Enable(guidIds,
                    reanalyzeCallback: () => {
                        if (!_isLiveMode) return;
                        _ = RunLiveWindCycleAsync();
                    },
                    buildingGroupNames: _liveBuildingGroupNames,
                    onGroupMembershipChanged: () => RefreshWindFromGroupResolver());

                if (_isLiveMode)
                    _ = RunLiveWindCycleAsync();
            } catch (Exception ex) {
                PanelLogger.LogError("Wind: RefreshWindFromGroupResolver failed: " + ex.Message);
            }
        }

        public class DisableLiveWindRequest { }
        public class DisableLiveWindResponse { public bool Success { get; set; } public string? Error { get; set; } }

        public async Task<DisableLiveWindResponse> HandleDisableLiveWindAsync(DisableLiveWindRequest request) {
            try {
                _isLiveMode = false;
                _liveCts?.Cancel();
                // A run or EPW sweep still stepping on the domain is stopped and waited for before
                // the domain is destroyed below.
                _simulationCts?.Cancel();
                while (_isRunning || _isLiveCycleRunning)
                    await Task.Delay(100);
                WindWatcherService.Instance.Disable();
                WindVisualizationManager.Disable();

                // The domain is destroyed only if one exists; particles go first because they
                // belong to the domain.
                if (LBWindNative.LBW_IsReady() == 1) {
                    LBWindNative.LBW_DestroyParticles();
                    LBWindNative.LBW_DestroyDomain();
                }

                PanelLogger.LogToWindSimulationLog("Live wind disabled", "DisableLiveWind", "disabled");
                return new DisableLiveWindResponse { Success = true };
            } catch (Exception ex) {
                return new DisableLiveWindResponse { Success = false, Error = ex.Message };
            }
        }

        public class GetWindLiveStateRequest { }
        public class GetWindLiveStateResponse {
            public bool Success { get; set; }
            public string? Error { get; set; }
            public bool IsLiveMode { get; set; }
            public List<string>? BuildingGroupNames { get; set; }
            public List<string>? ResultGroupNames   { get; set; }
            public uint DocSerial { get; set; }
        }

        public Task<GetWindLiveStateResponse> HandleGetWindLiveStateAsync(GetWindLiveStateRequest request) {
            try {
                return Task.FromResult(new GetWindLiveStateResponse {
                    Success          = true,
                    IsLiveMode       = _isLiveMode,
                    BuildingGroupNames = _liveBuildingGroupNames?.Count > 0 ? new List<string>(_liveBuildingGroupNames) : null,
                    ResultGroupNames   = _liveResultGroupNames?.Count   > 0 ? new List<string>(_liveResultGroupNames)   : null,
                    DocSerial = CurrentDocSerial()
                });
            } catch (Exception ex) {
                PanelLogger.LogError("WindSimulationHandler: Failed to get live state: " + ex.Message);
                return Task.FromResult(new GetWindLiveStateResponse { Success = false, Error = ex.Message, DocSerial = CurrentDocSerial() });
            }
        }

        public class ToggleWindDomainBoundaryRequest { public bool Show { get; set; } }
        public class ToggleWindDomainBoundaryResponse { public bool Success { get; set; } public string? Error { get; set; } }

        public Task<ToggleWindDomainBoundaryResponse> HandleToggleWindDomainBoundaryAsync(ToggleWindDomainBoundaryRequest request) {
            try {
                if (request.Show) WindVisualizationManager.Enable();
                WindVisualizationManager.SetDomainBoundary(request.Show);
                PanelLogger.LogToWindSimulationLog(
                    "Domain boundary: " + (request.Show ? "shown" : "hidden"),
                    "DomainBoundary", "toggled");
                return Task.FromResult(new ToggleWindDomainBoundaryResponse { Success = true });
            } catch (Exception ex) {
                return Task.FromResult(new ToggleWindDomainBoundaryResponse { Success = false, Error = ex.Message });
            }
        }

        /// <summary>
        /// Guarded by _isRunning and _isLiveCycleRunning so overlapping geometry-change events
        /// cannot start a second run, also while an earlier cycle is in its EPW sweep.
        /// </summary>
        private async Task RunLiveWindCycleAsync() {
            // Skip when a simulation or another cycle is already in progress or live mode is off.
            if (_isRunning || _isLiveCycleRunning || !_isLiveMode) return;
            _isLiveCycleRunning = true;
            try {
                await _bridge.SendMessageAsync("wind-analysis-state", new { isRunning = true });

                // ── Phase 1: Build geometry + voxelize ──────────────────────
                _ = _bridge.SendMessageAsync("wind-progress", new { phase = "setup", progress = 0, timestep = 0, totalSteps = 0, elapsedMs = 0L, estimatedMsRemaining = (long?)null, glups = (double?)null });

                // An empty building list is passed as null so setup falls back to auto-detecting
                // visible objects.
                var setupResult = await HandleSetupWindGeometryAsync(new SetupWindGeometryRequest {
                    BuildingObjectIds = _liveBuildingIds != null && _liveBuildingIds.Count > 0 ? _liveBuildingIds : null,
                    AutoDetect = true,
                    Padding = _livePadding
                });

                if (!setupResult.Success) {
                    PanelLogger.LogToWindSimulationLog("Live wind: setup failed: " + setupResult.Error, "LiveWind", "error");
                    await _bridge.SendMessageAsync("wind-progress", new { phase = "error", error = "Setup failed: " + setupResult.Error, progress = 0, timestep = 0, totalSteps = 0, elapsedMs = 0L, estimatedMsRemaining = (long?)null, glups = (double?)null });
                    await _bridge.SendMessageAsync("wind-analysis-state", new { isRunning = false });
                    return;
                }

                // ── Phase 2: Simulate ────────────────────────────────────────
                var simResult = await HandleRunWindSimulationAsync(new RunWindSimulationRequest());

                if (!simResult.Success) {
                    PanelLogger.LogToWindSimulationLog("Live wind: simulation failed: " + simResult.Error, "LiveWind", "error");
                    await _bridge.SendMessageAsync("wind-progress", new { phase = "error", error = "Simulation failed: " + simResult.Error, progress = 0, timestep = 0, totalSteps = 0, elapsedMs = 0L, estimatedMsRemaining = (long?)null, glups = (double?)null });
                    await _bridge.SendMessageAsync("wind-analysis-state", new { isRunning = false });
                    return;
                }

                if (simResult.Cancelled) {
                    PanelLogger.LogToWindSimulationLog("Live wind: run was cancelled — skipping EPW comfort", "LiveWind", "cancelled");
                    await _bridge.SendMessageAsync("wind-analysis-state", new { isRunning = false });
                    return;
                }

                // ── Phase 3: EPW weighted comfort ────────────────────────────
                // Sets up per-direction comfort accumulation BEFORE extracting display layer
                int[]? epwComfortMap = null;
                float[]? epwComfortFractions = null;
                string? epwPath = _config.EpwFilePath;
                bool epwIsFallback = false;
                // A missing or absent configured EPW falls back to the most recently downloaded
                // file.
                if (string.IsNullOrEmpty(epwPath) || !File.Exists(epwPath)) {
                    epwPath = EPWDownloaderService.Instance.GetMostRecentEpwPath();
                    epwIsFallback = !string.IsNullOrEmpty(epwPath);
                }
                if (!string.IsNullOrEmpty(epwPath) && File.Exists(epwPath)) {
                    Normero.Core.Infrastructure.Services.PanelLogger.LogToWindSimulationLog(
                        "EPW resolved: " + epwPath + (epwIsFallback ? " (cached fallback)" : ""),
                        "LiveWind", "epw_resolved");
                } else {
                    Normero.Core.Infrastructure.Services.PanelLogger.LogToWindSimulationLog(
                        "No EPW file available — using single-scenario comfort",
                        "LiveWind", "epw_none");
                }
                if (!string.IsNullOrEmpty(epwPath) && File.Exists(epwPath)) {
                    try {
                        var (_, windRose) = WindEPWExtractor.Extract(epwPath);
                        var scenarios = WindEPWExtractor.SelectSignificantSectors(
                            windRose, _config.MaxComfortScenarios, 0.80f);

                        Normero.Core.Infrastructure.Services.PanelLogger.LogToWindSimulationLog(
                            $"EPW comfort: {scenarios.Count} scenarios from {windRose.Location}",
                            "LiveWind", "epw_start");
                        _windSession?.LogEvent("epw_start", $"EPW comfort: {scenarios.Count} scenarios from {windRose.Location}",
                            new { location = windRose.Location, count = scenarios.Count });
                        _windSession?.LogNative("epw", $"EPW: {scenarios.Count} scenarios from {windRose.Location}");

                        LBWindNative.LBW_ResetWeightedComfort();
                        LBWindNative.LBW_ClearDirectionResults();

                        // Sort scenarios by direction (clockwise sweep)
                        scenarios.Sort((a, b) => a.DirectionDeg.CompareTo(b.DirectionDeg));

                        int nx  = LBWindNative.LBW_GetDomainNx();
                        int ny  = LBWindNative.LBW_GetDomainNy();
                        int nz2 = LBWindNative.LBW_GetDomainNz();
                        float physDx2 = LBWindNative.LBW_GetPhysDx();
                        // Pedestrian height is 1.5 m converted to a voxel index, clamped to [1,
                        // nz−1]. Example: dx=0.5 gives index 3.
                        int pedZ2 = physDx2 > 0 ? Math.Min(Math.Max(1, (int)(1.5f / physDx2)), nz2 - 1) : Math.Min(_config.PedestrianHeightZ, nz2 - 1);
                        pedZ2 = Math.Max(1, pedZ2);
                        int sliceSize2 = nx * ny;

                        int totalSc = scenarios.Count;
                        int scenarioDone = 0;
                        var epwSw = Stopwatch.StartNew();

                        foreach (var scenario in scenarios) {
                            // Stops early when live mode is cancelled or the domain has been
                            // destroyed during a disable.
                            if (_liveCts?.IsCancellationRequested == true || LBWindNative.LBW_IsReady() != 1) {
                                Normero.Core.Infrastructure.Services.PanelLogger.LogToWindSimulationLog(
                                    "EPW aborted: cancellation requested or domain destroyed",
                                    "LiveWind",
                                    "epw_cancelled");
                                break;
                            }

                            scenarioDone++;
                            // Progress counts completed scenarios; the estimate scales the elapsed
                            // time by remaining over done. Example: 2 of 8 done in 10 s gives 30
                            // s.
                            int epwPct  = (int)(((float)(scenarioDone - 1) / totalSc) * 100);
                            long epwMsElapsed = epwSw.ElapsedMilliseconds;
                            long? epwMsEst = scenarioDone > 1 && epwMsElapsed > 0
                                ? (long)((double)(totalSc - scenarioDone + 1) / (scenarioDone - 1) * epwMsElapsed)
                                : null;
                            _ = _bridge.SendMessageAsync("wind-progress", new {
                                phase = "epw",
                                progress = epwPct,
                                timestep = scenarioDone - 1,
                                totalSteps = totalSc,
                                elapsedMs = epwMsElapsed,
                                estimatedMsRemaining = epwMsEst,
                                glups = (double?)null,
                                scenarioIndex = scenarioDone,
                                scenarioCount = totalSc,
                                directionDeg = scenario.DirectionDeg,
                                speedMps = scenario.RepSpeedMps
                            });
                            Normero.Core.Infrastructure.Services.PanelLogger.LogToWindSimulationLog(
                                $"EPW scenario {scenarioDone}/{totalSc}: dir={scenario.DirectionDeg}° speed={scenario.RepSpeedMps:F1}m/s freq={scenario.FrequencyWeight:F4}",
                                "LiveWind", "epw_scenario");
                            _windSession?.LogEvent("epw_scenario",
                                $"Scenario {scenarioDone}/{totalSc}: {scenario.DirectionDeg}° {scenario.RepSpeedMps:F1}m/s freq={scenario.FrequencyWeight:F4}",
                                new { scenario = scenarioDone, total = totalSc, dir = scenario.DirectionDeg, speed = scenario.RepSpeedMps, freq = scenario.FrequencyWeight });
                            _windSession?.LogNative("epw",
                                $"Scenario {scenarioDone}/{totalSc}: dir={scenario.DirectionDeg}° speed={scenario.RepSpeedMps:F1}m/s freq={scenario.FrequencyWeight:F4}");

                            int rc = LBWindNative.LBW_SetWindConditions(scenario.RepSpeedMps, scenario.DirectionDeg);
                            if (rc != 0) {
                                string err = $"EPW scenario {scenarioDone}: SetWindConditions failed: {LBWindNative.GetLastErrorString()}";
                                Normero.Core.Infrastructure.Services.PanelLogger.LogToWindSimulationLog(err, "LiveWind", "epw_scenario_error");
                                _windSession?.LogEvent("epw_scenario_error", err, new { scenario = scenarioDone });
                                continue;
                            }
                            // Force fresh equilibrium on the first scenario or a large direction change.
                            bool dirChanged = scenarioDone == 1;
                            bool speedOnly = false;
                            if (!dirChanged) {
                                // scenarioDone is 1-based, so index −2 is the previous scenario,
                                // even when that one failed and was skipped.
                                float prevDir = scenarios[scenarioDone - 2].DirectionDeg;
                                float d = Math.Abs(scenario.DirectionDeg - prevDir);
                                if (d > 180f) d = 360f - d;
                                if (d < 1f) speedOnly = true;
                                else if (d > 60f) dirChanged = true;
                            }
                            if (dirChanged) {
                                rc = LBWindNative.LBW_InitializeEquilibrium();
                                if (rc != 0) {
                                    Normero.Core.Infrastructure.Services.PanelLogger.LogToWindSimulationLog(
                                        $"EPW scenario {scenarioDone}: InitializeEquilibrium failed: {LBWindNative.GetLastErrorString()}",
                                        "LiveWind", "epw_scenario_error");
                                    continue;
                                }
                            } else if (speedOnly) {
                                if (LBWindNative.LBW_RescaleVelocity(scenario.RepSpeedMps) != 0) {
                                    LBWindNative.LBW_InitializeEquilibrium();
                                }
                            }

                            // Pre-convergence: step until near-converged (slice max delta stable)
                            int totalEpwSteps = Math.Max(1000, _config.WarmupSteps / 2 + _config.AveragingSteps / 2);
                            int batchSize = Math.Max(50, _config.StepsPerBatch);

                            // Slice buffers are reused across all step batches of this scenario.
                            // LBW_StepAndExtract overwrites on each extraction, so we must
                            // save prevMag to a separate managed array before the next call.
                            var epwVx   = new float[sliceSize2];
                            var epwVy   = new float[sliceSize2];
                            var epwVz   = new float[sliceSize2];
                            var epwMag  = new float[sliceSize2];
                            var epwPrevMag = new float[sliceSize2];
                            int scenarioStepsDone = 0;
                            int rcStep = 0;
                            var cts = _liveCts;

                            await Task.Run(() => {
                                while (scenarioStepsDone < totalEpwSteps) {
                                    // A cancel leaves rcStep at −99, so the scenario is skipped as
                                    // failed without storing results.
                                    if (cts?.IsCancellationRequested == true) { rcStep = -99; break; }
                                    rcStep = LBWindNative.LBW_StepAndExtract(
                                        batchSize, pedZ2, epwVx, epwVy, epwVz, epwMag, sliceSize2);
                                    if (rcStep != 0) break;
                                    scenarioStepsDone += batchSize;

                                    // Convergence check: slice max delta
                                    if (scenarioStepsDone > batchSize) {
                                        float maxDelta = 0f;
                                        for (int i = 0; i < sliceSize2; i++) {
                                            float d = MathF.Abs(epwMag[i] - epwPrevMag[i]);
                                            if (d > maxDelta) maxDelta = d;
                                        }
                                        // Convergence is accepted only after 500 steps, with a
                                        // threshold ten times looser than the main run; a zero
                                        // delta is not taken as convergence.
                                        if (scenarioStepsDone >= 500 && maxDelta > 0 && maxDelta < _config.ConvergenceThreshold * 10f) {
                                            break; // scenario converged
                                        }
                                    }
                                    Array.Copy(epwMag, epwPrevMag, sliceSize2);
                                }
                            });
                            if (rcStep != 0) {
                                Normero.Core.Infrastructure.Services.PanelLogger.LogToWindSimulationLog(
                                    $"EPW scenario {scenarioDone}: StepAndExtract failed: {LBWindNative.GetLastErrorString()}",
                                    "LiveWind", "epw_scenario_error");
                                continue;
                            }

                            // Store per-direction result, then accumulate weighted comfort
                            LBWindNative.LBW_StoreDirectionResult(scenarioDone, pedZ2);
                            var velClass = new int[sliceSize2];
                            for (int i = 0; i < sliceSize2; i++) {
                                float v = MathF.Sqrt(epwVx[i]*epwVx[i] + epwVy[i]*epwVy[i] + epwVz[i]*epwVz[i]);
                                // A near-zero speed, as inside solids, gets class −1; the others
                                // are bucketed at 1.8, 2.5, 4, 6 and 8 m/s into classes 0–5.
                                if (v < 1e-10f)      velClass[i] = -1;
                                else if (v < 1.8f)   velClass[i] = 0;
                                else if (v < 2.5f)   velClass[i] = 1;
                                else if (v < 4.0f)   velClass[i] = 2;
                                else if (v < 6.0f)   velClass[i] = 3;
                                else if (v < 8.0f)   velClass[i] = 4;
                                else                  velClass[i] = 5;
                            }
                            int acRc = LBWindNative.LBW_AccumulateWeightedComfort(
                                velClass, scenario.FrequencyWeight, sliceSize2);
                            if (acRc != 0) {
                                Normero.Core.Infrastructure.Services.PanelLogger.LogToWindSimulationLog(
                                    $"EPW scenario {scenarioDone}: AccumulateWeightedComfort failed: {LBWindNative.GetLastErrorString()}",
                                    "LiveWind", "epw_scenario_error");
                            }
                        }

                        // Finalize weighted comfort map
                        epwComfortMap = new int[LBWindNative.LBW_GetDomainNx() * LBWindNative.LBW_GetDomainNy()];
                        int finRc = LBWindNative.LBW_FinalizeWeightedComfort(epwComfortMap, epwComfortMap.Length, _config.LawsonThresholdPct);
                        if (finRc != 0) {
                            Normero.Core.Infrastructure.Services.PanelLogger.LogToWindSimulationLog(
                                "EPW FinalizeWeightedComfort failed: " + LBWindNative.GetLastErrorString(),
                                "LiveWind", "epw_error");
                            _windSession?.LogEvent("epw_error", "FinalizeWeightedComfort failed", null);
                            epwComfortMap = null;
                        }

                        // Capture frequency-weighted comfort-area fractions
                        // for the panel BEFORE setting conditions back.
                        var epwFractions = new float[7];
                        int fracRc = LBWindNative.LBW_GetComfortAreaFractions(
                            pedZ2, epwFractions, epwFractions.Length);
                        if (fracRc == 0) epwComfortFractions = epwFractions;
                        else Normero.Core.Infrastructure.Services.PanelLogger.LogToWindSimulationLog(
                            $"EPW GetComfortAreaFractions failed (rc={fracRc})",
                            "LiveWind", "epw_error");

                        // Restores the configured wind so later single-scenario queries use it;
                        // the flow field itself is left from the last scenario.
                        LBWindNative.LBW_SetWindConditions(_config.WindSpeedMps, _config.WindDirectionDeg);
                        epwSw.Stop();
                        Normero.Core.Infrastructure.Services.PanelLogger.LogToWindSimulationLog(
                            $"EPW comfort finalized: {totalSc} scenarios in {epwSw.ElapsedMilliseconds}ms",
                            "LiveWind", "epw_complete");
                        _windSession?.LogEvent("epw_complete", $"EPW finalized: {totalSc} scenarios in {epwSw.ElapsedMilliseconds}ms",
                            new { scenarios = totalSc, ms = epwSw.ElapsedMilliseconds, mapReady = epwComfortMap != null });
                    } catch (Exception epwEx) {
                        Normero.Core.Infrastructure.Services.PanelLogger.LogToWindSimulationLog(
                            "EPW comfort warning: " + epwEx.Message, "LiveWind", "epw_error");
                    }
                } else {
                    // No EPW: single-scenario comfort fractions at the configured wind.
                    try {
                        var fractions   = new float[7];
                        int  domNz      = LBWindNative.LBW_GetDomainNz();
                        float physDx3   = LBWindNative.LBW_GetPhysDx();
                        // Same pedestrian index rule as the EPW branch, applied to the configured
                        // single wind.
                        int  pedZ3      = physDx3 > 0
                            ? Math.Max(1, Math.Min((int)(1.5f / physDx3), domNz - 1))
                            : Math.Max(1, Math.Min(_config.PedestrianHeightZ, domNz - 1));
                        int gotRc = LBWindNative.LBW_GetComfortAreaFractions(
                            pedZ3, fractions, fractions.Length);
                        if (gotRc == 0) epwComfortFractions = fractions;
                    } catch (Exception singleEx) {
                        Normero.Core.Infrastructure.Services.PanelLogger.LogToWindSimulationLog(
                            "Single-scenario comfort fractions failed: " + singleEx.Message,
                            "LiveWind", "comfort_error");
                    }
                }
                // ─────────────────────────────────────────────────────────────

                // Extract display layer AFTER comfort finalization (read-only from engine)
                await Task.Run(() => {
                    // With an EPW map and the comfort layer active, the weighted map is drawn
                    // directly instead of the single-wind classification.
                    if (epwComfortMap != null && _liveResultLayer == "comfort") {
                        int cNx = LBWindNative.LBW_GetDomainNx();
                        int cNy = LBWindNative.LBW_GetDomainNy();
                        int cNz = LBWindNative.LBW_GetDomainNz();
                        float cDx = LBWindNative.LBW_GetPhysDx();
                        LBWindNative.LBW_GetDomainOrigin(out float cOx, out float cOy, out float cOz);
                        int cPedZ = cDx > 0
                            ? Math.Max(1, Math.Min((int)(1.5f / cDx), cNz - 1))
                            : Math.Max(1, Math.Min(_config.PedestrianHeightZ, cNz - 1));
                        float cSliceZ = cOz + cPedZ * cDx;
                        WindVisualizationManager.Enable();
                        WindVisualizationManager.SetComfortHeatmap(epwComfortMap, cNx, cNy, cDx, cOx, cOy, cSliceZ);
                        return;
                    }
                    // Not awaited; failures inside are logged by that handler itself.
                    _ = HandleShowWindVisualizationAsync(new ShowWindVisualizationRequest {
                        Mode = _liveResultLayer == "pressure" ? "pressure" :
                               _liveResultLayer == "comfort" ? "comfort" :
                               _liveResultLayer == "turbulence" ? "turbulence" : "all",
                        ResultObjectIds = _liveResultObjectIds,
                        SliceHeightM = _liveSliceHeightM,
                        ArrowSubsample = 4,
                        StreamlineCount = 6,
                        GradientColors = _liveGradientColors
                    });
                });

                // ── End-state notification: values per active results layer ──
                bool isGpu = LBWindNative.LBW_GetBackend() == 1;
                await _bridge.SendMessageAsync("wind-live-results", new {
                    maxVelocity = simResult.MaxVelocity,
                    meanPedestrianVelocity = simResult.MeanPedestrianVelocity,
                    converged = simResult.Converged,
                    timestep = simResult.FinalTimestep,
                    glups = simResult.LastGLUPs,
                    isGpu = isGpu,
                    gridNx = _config.Nx,
                    gridNy = _config.Ny,
                    gridNz = _config.Nz,
                    sliceZ    = _liveResultLayer,
                    physDx    = _config.PhysDx,
                    comfortAreaFractions = epwComfortFractions,
                    hasEpw = epwComfortMap != null,
                    docSerial = CurrentDocSerial()
                });
                await _bridge.SendMessageAsync("wind-analysis-state", new { isRunning = false });

                PanelLogger.LogToWindSimulationLog(
                    $"Live wind cycle complete: maxV={simResult.MaxVelocity:F2} pedV={simResult.MeanPedestrianVelocity:F2} converged={simResult.Converged}",
                    "LiveWind", "complete");
            } catch (Exception ex) {
                PanelLogger.LogError("WindSimulationHandler: Live wind cycle failed: " + ex.Message);
                try { await _bridge.SendMessageAsync("wind-analysis-state", new { isRunning = false }); } catch { }
            } finally {
                _isLiveCycleRunning = false;
            }
        }

        public class EnableWindModeRequest { }
        public class EnableWindModeResponse    { public bool Success { get; set; } public string? Error { get; set; } }

        public class GetEpwWindRoseRequest {
            public string? EpwPath { get; set; }
            public int MaxScenarios { get; set; } = 8;
        }
        public class EpwWindRoseSector {
            public float DirectionDeg { get; set; }
            public int SpeedBinIndex { get; set; }
            public float RepSpeedMps { get; set; }
            public float FrequencyWeight { get; set; }
        }
        public class GetEpwWindRoseResponse {
            public bool Success { get; set; }
            public string? Error { get; set; }
            public string? Location { get; set; }
            public float AnnualMeanSpeedMps { get; set; }
            public int QualifyingHours { get; set; }
            public List<EpwWindRoseSector>? AllSectors { get; set; }
            public List<EpwWindRoseSector>? SignificantSectors { get; set; }
            public float? PrevailingDirectionDeg { get; set; }
            public float? PrevailingSpeedMps { get; set; }
        }

        public Task<GetEpwWindRoseResponse> HandleGetEpwWindRoseAsync(GetEpwWindRoseRequest request) {
            try {
                string epwPath = request.EpwPath ?? _config.EpwFilePath;
                if (string.IsNullOrWhiteSpace(epwPath) || !File.Exists(epwPath))
                    epwPath = EPWDownloaderService.Instance.GetMostRecentEpwPath();
                // Both the configured and the cached path may be missing; this error is returned
                // before any file access.
                if (string.IsNullOrWhiteSpace(epwPath))
                    return Task.FromResult(new GetEpwWindRoseResponse { Success = false, Error = "No EPW file available — download one from the Location panel first" });
                if (!File.Exists(epwPath))
                    return Task.FromResult(new GetEpwWindRoseResponse { Success = false, Error = "EPW file not found: " + epwPath });

                var (prevailing, rose) = WindEPWExtractor.Extract(epwPath);
                var allSectors = rose.Sectors.Where(s => s.FrequencyWeight > 0f)
                    .Select(s => new EpwWindRoseSector {
                        DirectionDeg = s.DirectionDeg,
                        SpeedBinIndex = s.SpeedBinIndex,
                        RepSpeedMps = s.RepSpeedMps,
                        FrequencyWeight = s.FrequencyWeight
                    }).ToList();
                // Significant sectors are chosen to cover 80 % of the frequency, capped at
                // MaxScenarios, which defaults to 8 when not positive.
                var significant = WindEPWExtractor.SelectSignificantSectors(rose, request.MaxScenarios > 0 ? request.MaxScenarios : 8, 0.80f);

                var sigSectors = significant.Select(s => new EpwWindRoseSector {
                    DirectionDeg = s.DirectionDeg,
                    SpeedBinIndex = s.SpeedBinIndex,
                    RepSpeedMps = s.RepSpeedMps,
                    FrequencyWeight = s.FrequencyWeight
                }).ToList();

                PanelLogger.LogToWindSimulationLog(
                    $"EPW: {rose.Location} {rose.QualifyingHours}h meanSpeed={rose.AnnualMeanSpeedMps:F2}m/s " +
                    $"allSectors={allSectors.Count} significant={sigSectors.Count}",
                    "GetEpwWindRose", "complete");

                return Task.FromResult(new GetEpwWindRoseResponse {
                    Success = true,
                    Location = rose.Location,
                    AnnualMeanSpeedMps = rose.AnnualMeanSpeedMps,
                    QualifyingHours = rose.QualifyingHours,
                    AllSectors = allSectors,
                    SignificantSectors = sigSectors,
                    PrevailingDirectionDeg = prevailing?.DirectionDeg,
                    PrevailingSpeedMps = prevailing?.SpeedMps
                });
            } catch (Exception ex) {
                PanelLogger.LogError("WindSimulationHandler: GetEpwWindRose failed: " + ex.Message);
                return Task.FromResult(new GetEpwWindRoseResponse { Success = false, Error = ex.Message });
            }
        }

        public class ResetWindSimulationRequest : object { }
        public class ResetWindSimulationResponse { public bool Success { get; set; } public string? Error { get; set; } }

        public Task<ResetWindSimulationResponse> HandleResetWindSimulationAsync(ResetWindSimulationRequest request) {
            try {
                // Destroying the domain mid-run would pull it from under the stepping loop, so
                // this is refused while a run or a live cycle (its EPW sweep included) is active.
                if (_isRunning || _isLiveCycleRunning)
                    return Task.FromResult(new ResetWindSimulationResponse { Success = false, Error = "Cannot reset while simulation is running — stop it first" });

                LBWindNative.LBW_DestroyDomain();
                PanelLogger.LogToWindSimulationLog("Domain destroyed", "ResetSimulation", "complete");
                return Task.FromResult(new ResetWindSimulationResponse { Success = true });
            } catch (Exception ex) {
                PanelLogger.LogError("WindSimulationHandler: Reset failed: " + ex.Message);
                return Task.FromResult(new ResetWindSimulationResponse { Success = false, Error = ex.Message });
            }
        }
    }
}
#pragma warning restore
