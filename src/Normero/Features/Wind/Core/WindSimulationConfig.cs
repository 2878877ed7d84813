namespace Normero.Features.Wind.Core
{
    /// <summary>
    /// Configuration for D3Q19 wind comfort simulations.
    /// </summary>
    public class WindSimulationConfig
    {
        /// <summary>
        /// Gets or sets a value indicating whether multi-block domain decomposition is enabled.
        /// </summary>
        public bool MultiBlockEnabled { get; set; }

        /// <summary>
        /// Gets or sets the EPW file path for climate-driven comfort analysis.
        /// </summary>
        public string? EpwFilePath { get; set; }

        /// <summary>
        /// Defaults match the Medium preset except MaxTimesteps, which is 10000 here and 15000
        /// there.
        /// </summary>
        public int Nx { get; set; } = 80;
        public int Ny { get; set; } = 80;
        public int Nz { get; set; } = 40;
        /// <summary>
        /// Cell size in metres; PedestrianHeightZ divides by it, so it must be positive.
        /// </summary>
        public float PhysDx { get; set; } = 1.0f;
        public float WindSpeedMps { get; set; } = 5.0f;
        public float WindDirectionDeg { get; set; } = 270f;
        public float SmagorinskyCs { get; set; } = 0.1f;
        public float KinematicViscosity { get; set; } = 1.5e-5f;
        public int StepsPerBatch { get; set; } = 100;
        public int MaxTimesteps { get; set; } = 10000;
        public float ConvergenceThreshold { get; set; } = 1e-5f;
        public int ConvergenceCheckInterval { get; set; } = 10;
        public float WindProfileZ0 { get; set; } = 0.1f;
        public float WindProfileZRef { get; set; } = 10f;

        /// <summary>
        /// Computes the pedestrian height in lattice units (1.5 m above the walking surface).
        /// </summary>
        public int PedestrianHeightZ => System.Math.Max(1, (int)(1.5f / PhysDx));
        /// <summary>
        /// PedestrianHeightZ floors to whole cells and is at least 1, e.g. PhysDx 2 gives 0.75,
        /// which is raised to 1 cell; 0.25 gives 6 cells.
        /// </summary>
        public float GroundRoughness { get; set; } = 0.5f;
        public int BlocksX { get; set; } = 2;
        public int BlocksY { get; set; } = 2;
        public int BlocksZ { get; set; } = 1;
        public int WarmupSteps { get; set; } = 2000;
        public int AveragingSteps { get; set; } = 5000;
        public float NEN8100Threshold { get; set; } = 5f;
        public float StreamlineStepSize { get; set; } = 0.5f;
        public int StreamlineMaxPoints { get; set; } = 500;

        /// <summary>
        /// Use EPW weather data to drive comfort scenarios instead of single-metric UMV.
        /// </summary>
        public bool UseEpwForComfort { get; set; } = true;

        /// <summary>
        /// Lawson standard area threshold: area exceeding limit as fraction of total pedestrian area.
        /// 0.05 = 5%.
        /// </summary>
        public float LawsonThresholdPct { get; set; } = 0.05f;

        /// <summary>
        /// Maximum number of EPW-derived comfort scenarios to evaluate.
        /// </summary>
        public int MaxComfortScenarios { get; set; } = 8;

        /// <summary>
        /// How often to push a render update (every N batches).
        /// </summary>
        public int RenderEveryNBatches { get; set; } = 5;

        /// <summary>
        /// Maximum number of stability guard retries per scenario.
        /// </summary>
        public int MaxStabilityRetries { get; set; } = 3;

        /// <summary>
        /// Auto-tune the Smagorinsky constant based on grid resolution.
        /// Coarser grids need a larger Cs (more subgrid dissipation) for stability.
        /// </summary>
        /// <param name="physDx">Physical cell size in meters (larger = coarser grid)</param>
        /// <param name="windSpeedMps">Wind speed in m/s (higher = more turbulent)</param>
        /// <returns>Recommended Cs constant</returns>
        public static float AutoTuneCs(float physDx, float windSpeedMps)
        {
            // Thresholds go from the coarsest size down, so the first match wins; e.g. PhysDx 2.5
            // gives 0.14.
            float cs;
            if (physDx >= 5f)
                cs = 0.20f;         // City-scale
            else if (physDx >= 3f)
                cs = 0.17f;         // Coarse
            else if (physDx >= 2f)
                cs = 0.14f;         // Building-scale
            else if (physDx >= 1f)
                cs = 0.12f;         // Medium resolution, slightly more subgrid dissipation
            else
                cs = 0.10f;         // Fine resolution needs minimal dissipation

            // Increase slightly for high wind speeds.
            if (windSpeedMps > 8f)
                cs += 0.02f;
            // Both increases apply above 12 m/s, e.g. 3 m cells at 15 m/s give 0.17 + 0.04 = 0.21.
            if (windSpeedMps > 12f)
                cs += 0.02f;

            // The cap matters only for 5 m cells or larger in strong wind: 0.20 + 0.04 is held at
            // 0.25.
            return System.Math.Min(cs, 0.25f);
        }

        /// <summary>
        /// Return a progressively higher Cs for retry attempts after a blow up.
        /// </summary>
        /// <param name="attempt">Retry attempt number (0-based)</param>
        /// <param name="currentCs">Current Cs value</param>
        public static float GetRetryCs(int attempt, float currentCs)
        {
            // The floors 0.15 and 0.20 make even a low starting Cs jump straight to a stable
            // level; the third and later attempts are fixed at 0.25.
            return attempt switch
            {
                0 => System.Math.Max(currentCs + 0.05f, 0.15f),
                1 => System.Math.Max(currentCs + 0.05f, 0.20f),
                _ => 0.25f,
            };
        }

        /// <summary>
        /// Apply the auto-tuned Cs to this config if it's higher than the manually set value.
        /// Call before solver initialization.
        /// </summary>
        public void ApplyAutoTunedCs()
        {
            // Auto-tuning only ever raises Cs, so a user value above the tuned one is kept.
            float tunedCs = AutoTuneCs(PhysDx, WindSpeedMps);
            if (tunedCs > SmagorinskyCs)
                SmagorinskyCs = tunedCs;
        }

        /// <summary>
        /// Coarse 2 m grid covering 80 x 80 x 40 m, with a looser convergence threshold for quick
        /// previews.
        /// </summary>
        public static WindSimulationConfig Fast()
        {
            return new WindSimulationConfig
            {
                Nx = 40, Ny = 40, Nz = 20,
                PhysDx = 2.0f,
                StepsPerBatch = 200,
                MaxTimesteps = 8000,
                WarmupSteps = 1000,
                AveragingSteps = 3000,
                WindProfileZ0 = 0.1f,
                WindProfileZRef = 10f,
                GroundRoughness = 0.3f,
                ConvergenceThreshold = 1e-4f,
                ConvergenceCheckInterval = 5,
            };
        }

        public static WindSimulationConfig Medium()
        {
            return new WindSimulationConfig
            {
                Nx = 80, Ny = 80, Nz = 40,
                PhysDx = 1.0f,
                StepsPerBatch = 100,
                MaxTimesteps = 15000,
                WarmupSteps = 2000,
                AveragingSteps = 5000,
                WindProfileZ0 = 0.1f,
                WindProfileZRef = 10f,
                GroundRoughness = 0.5f,
                ConvergenceThreshold = 1e-5f,
                ConvergenceCheckInterval = 10,
            };
        }

        /// <summary>
        /// Cells are half the size of Medium and MaxTimesteps is larger; the domain grows to 60 x
        /// 60 x 30 m.
        /// </summary>
        public static WindSimulationConfig Detailed()
        {
            return new WindSimulationConfig
            {
                Nx = 120, Ny = 120, Nz = 60,
                PhysDx = 0.5f,
                StepsPerBatch = 50,
                MaxTimesteps = 35000,
                WarmupSteps = 5000,
                AveragingSteps = 15000,
                WindProfileZ0 = 0.1f,
                WindProfileZRef = 10f,
                GroundRoughness = 0.5f,
                ConvergenceThreshold = 1e-6f,
                ConvergenceCheckInterval = 10,
            };
        }

        /// <summary>
        /// The finest preset: 200^3/2 = 4,000,000 cells at 0.25 m covering 50 x 50 x 25 m.
        /// </summary>
        public static WindSimulationConfig Ultra()
        {
            return new WindSimulationConfig
            {
                Nx = 200, Ny = 200, Nz = 100,
                PhysDx = 0.25f,
                StepsPerBatch = 25,
                MaxTimesteps = 60000,
                WarmupSteps = 8000,
                AveragingSteps = 25000,
                WindProfileZ0 = 0.1f,
                WindProfileZRef = 10f,
                GroundRoughness = 0.5f,
                ConvergenceThreshold = 1e-6f,
                ConvergenceCheckInterval = 15,
            };
        }
    }
}
