using System;
using System.Text.Json;
using Normero.Core.Infrastructure.Services;

namespace Normero.Features.Wind.Core
{
    /// <summary>
    /// Structured metrics POCO for CFD wind simulation iterations.
    /// Serialized as a single-line JSON event for log parsing and optimization.
    /// Created per simulation run from WindSimulationConfig.
    /// </summary>
    public class WindSimulationMetrics
    {
        /// <summary>Run identifier (12 hex characters).</summary>
        public string RunId { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 12);

        /// <summary>Timestamp of the run.</summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;

        /// <summary>Grid dimensions.</summary>
        public int Nx { get; set; }
        public int Ny { get; set; }
        public int Nz { get; set; }

        /// <summary>Physical cell size in metres.</summary>
        public float PhysDx { get; set; }

        /// <summary>Total lattice cell count (Nx * Ny * Nz).</summary>
        public long TotalCells { get; set; }

        /// <summary>Estimated memory in MB from grid dimensions.</summary>
        public float MemoryMB { get; set; }

        /// <summary>Wind speed at reference height in m/s.</summary>
        public float WindSpeedMps { get; set; }

        /// <summary>Wind direction in compass degrees (0=N, 90=E, 180=S, 270=W).</summary>
        public float WindDirectionDeg { get; set; }

        /// <summary>Smagorinsky turbulence constant.</summary>
        public float SmagorinskyCs { get; set; }

        /// <summary>Kinematic viscosity m²/s.</summary>
        public float KinematicViscosity { get; set; }

        /// <summary>Final simulation timestep reached.</summary>
        public int FinalTimestep { get; set; }

        /// <summary>Maximum timesteps requested.</summary>
        public int MaxTimesteps { get; set; }

        /// <summary>Steps per batch.</summary>
        public int StepsPerBatch { get; set; }

        /// <summary>Whether the simulation converged.</summary>
        public bool Converged { get; set; }

        /// <summary>Whether the simulation was cancelled by user.</summary>
        public bool Cancelled { get; set; }

        /// <summary>Total wall-clock duration in milliseconds.</summary>
        public long TotalDurationMs { get; set; }

        /// <summary>Last batch GLUPS (giga-lattice-updates per second).</summary>
        public float LastGLUPs { get; set; }

        /// <summary>Last batch step time in ms.</summary>
        public float LastStepTimeMs { get; set; }

        /// <summary>Average GLUPS across all batches.</summary>
        public float AvgGLUPs { get; set; }

        /// <summary>Total lattice updates performed.</summary>
        public long TotalLatticeUpdates { get; set; }

        /// <summary>Wind profile z0 roughness parameter.</summary>
        public float WindProfileZ0 { get; set; }

        /// <summary>Wind profile reference height in metres.</summary>
        public float WindProfileZRef { get; set; }

        /// <summary>Ground roughness parameter.</summary>
        public float GroundRoughness { get; set; }

        /// <summary>Maximum velocity at pedestrian height in m/s.</summary>
        public float MaxVelocity { get; set; }

        /// <summary>Mean velocity at pedestrian height in m/s.</summary>
        public float MeanVelocityAtPedestrianHeight { get; set; }

        /// <summary>Last batch maximum velocity change (convergence indicator).</summary>
        public float LastMaxVelocityChange { get; set; }

        /// <summary>Batch at which convergence was detected.</summary>
        public int ConvergedAtBatch { get; set; }

        /// <summary>Whether multi-block grid partitioning was used.</summary>
        public bool MultiBlockEnabled { get; set; }

        /// <summary>Number of blocks in the simulation grid.</summary>
        public int BlockCount { get; set; }

        /// <summary>Actual memory consumed in MB.</summary>
        public float ActualMemoryMB { get; set; }

        /// <summary>Dominant comfort class.</summary>
        public int DominantComfortClass { get; set; }

        /// <summary>Mean turbulence intensity.</summary>
        public float MeanTurbulenceIntensity { get; set; }

        /// <summary>Whether the GPU was used or CPU fallback.</summary>
        public bool IsGpu { get; set; }

        /// <summary>Number of EPW-derived comfort scenarios evaluated (0 = not used).</summary>
        public int EpwScenarioCount { get; set; }

        /// <summary>EPW file location description.</summary>
        public string? EpwLocation { get; set; }

        /// <summary>Total triangles extracted from Rhino geometry for the simulation.</summary>
        public int TriangleCount { get; set; }

        /// <summary>Total Rhino objects scanned for geometry extraction.</summary>
        public int SceneObjectCount { get; set; }

        /// <summary>Exception message if simulation failed with an error.</summary>
        public string? Error { get; set; }

        /// <summary>
        /// Options are shared and static, since reusing one JsonSerializerOptions avoids rebuilding
        /// its metadata cache on each call; null strings such as Error are left out.
        /// </summary>
        private static readonly JsonSerializerOptions s_jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        };

        /// <summary>Serialize this metrics instance to a single-line JSON string for log events.</summary>
        public string ToJson() => JsonSerializer.Serialize(this, s_jsonOptions);

        /// <summary>
        /// Log this metrics instance as a single-line JSON METRICS event to the session log.
        /// </summary>
        public void LogToSession(string operation = "WindSimulation", string phase = "complete")
        {
            // The "METRICS " prefix marks the line so it can be parsed out of the session log.
            PanelLogger.LogToWindSimulationLog($"METRICS {ToJson()}", operation, phase);
        }

        /// <summary>Convenience factory to create a metrics instance pre-filled from a config.</summary>
        public static WindSimulationMetrics FromConfig(WindSimulationConfig config)
        {
            // Only config-derived fields are filled; the run results keep their defaults until the
            // caller sets them.
            return new WindSimulationMetrics
            {
                Nx = config.Nx,
                Ny = config.Ny,
                Nz = config.Nz,
                PhysDx = config.PhysDx,
                TotalCells = (long)config.Nx * config.Ny * config.Nz,
                MemoryMB = Normero.Features.Wind.Interop.LBWindNative.LBW_EstimateMemoryMB(config.Nx, config.Ny, config.Nz),
                WindSpeedMps = config.WindSpeedMps,
                WindDirectionDeg = config.WindDirectionDeg,
                SmagorinskyCs = config.SmagorinskyCs,
                KinematicViscosity = config.KinematicViscosity,
                MaxTimesteps = config.MaxTimesteps,
                StepsPerBatch = config.StepsPerBatch,
                WindProfileZ0 = config.WindProfileZ0,
                WindProfileZRef = config.WindProfileZRef,
                GroundRoughness = config.GroundRoughness,
            };
        }
    }
}
