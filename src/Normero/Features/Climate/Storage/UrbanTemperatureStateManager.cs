/*
 * Holds one shared store for the saved analysis settings, the Live Mode selection and display
 * settings, and the most recent temperature results. Every read and write takes the same lock.
 * Lists and arrays are copied both when they are saved and when they are read, so callers never
 * share storage with the stored state. The config object is the exception: it is stored and handed
 * back as the same reference. The private constructor seeds a default config, and Instance creates
 * the single object the first time it is asked for.
 */
using System;
using System.Collections.Generic;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Climate.Core;

namespace Normero.Features.Climate.Storage
{
    /// <summary>
    /// Singleton manager for urban temperature analysis state.
    /// Persists configuration and results across commands.
    /// </summary>
    public class UrbanTemperatureStateManager
    {
        /// <summary>
        /// Created lazily by Instance. The same _lock guards this creation and every field access
        /// below.
        /// </summary>
        private static UrbanTemperatureStateManager _instance;
        private static readonly object _lock = new object();

        /// <summary>
        /// Stored and returned as the same reference, not a copy. A caller that changes the object
        /// after SaveConfig therefore changes what GetConfig returns.
        /// </summary>
        private UrbanTemperatureConfig _savedConfig;

        // Live Mode state
        private bool _isLiveMode;
        /// <summary>
        /// These lists start empty rather than null. That lets ClearLiveModeState clear them and
        /// GetLiveModeObjects copy them before any Live Mode state has been saved.
        /// </summary>
        private List<Guid> _buildingIds = new List<Guid>();
        private List<Guid> _groundIds = new List<Guid>();
        private List<Guid> _vegetationIds = new List<Guid>();
        private List<Guid> _analysisSurfaceIds = new List<Guid>();
        /// <summary>
        /// GetLiveModeVisualization returns these defaults until SaveLiveModeState runs: grid
        /// spacing 1.0, radius 200, met 1.2, clo 0.5.
        /// </summary>
        private double _gridSpacing = 1.0;
        private float _invalidationRadius = 200f;
        private double _met = 1.2;
        private double _clo = 0.5;
        /// <summary>
        /// These start null and stay null whenever SaveLiveModeState receives null for them.
        /// Readers must handle null.
        /// </summary>
        private List<string> _temperatureGradientColors;
        private List<string> _svfGradientColors;

        // Cached results
        private TemperatureSolution _lastSolution;
        /// <summary>
        /// This can be null even while a solution is cached, because SaveResults accepts a null
        /// patchSvf.
        /// </summary>
        private double[] _lastPatchSvf;
        /// <summary>
        /// Null until the first successful SaveResults and again after ClearResults. It is set from
        /// the local clock.
        /// </summary>
        private DateTime? _lastAnalysisTime;

        /// <summary>
        /// Private, so Instance is the only way to get an object. The defaults are 5 solver
        /// iterations, a 0.1 K tolerance, 64 rays per point and a 0.001 ray offset.
        /// </summary>
        private UrbanTemperatureStateManager()
        {
            // Default config
            _savedConfig = new UrbanTemperatureConfig
            {
                MaxSolverIterations = 5,
                ConvergenceTolerance_K = 0.1,
                RaysPerPoint = 64,
                RayOffset = 0.001f
            };
            PanelLogger.LogInfo("UrbanTemperatureStateManager: Initialized with default config");
        }

        public static UrbanTemperatureStateManager Instance
        {
            get
            {
                // Double-checked: the outer test skips the lock once the object exists. The inner
                // test stops two threads that both saw null from each building an instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new UrbanTemperatureStateManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Save configuration for future commands
        /// </summary>
        public void SaveConfig(UrbanTemperatureConfig config)
        {
            // Replaces the stored reference in one step under the lock.
            lock (_lock)
            {
                _savedConfig = config;
            }
        }

        /// <summary>
        /// Get saved configuration
        /// </summary>
        public UrbanTemperatureConfig GetConfig()
        {
            lock (_lock)
            {
                return _savedConfig;
            }
        }

        #region Live Mode Management

        /// <summary>
        /// Save Live Mode state
        /// </summary>
        public void SaveLiveModeState(
            bool isLive,
            List<Guid> buildingIds,
            List<Guid> groundIds,
            List<Guid> vegetationIds,
            List<Guid> analysisSurfaceIds,
            double gridSpacing,
            float invalidationRadius,
            double met,
            double clo,
            List<string> temperatureGradientColors,
            List<string> svfGradientColors)
        {
            lock (_lock)
            {
                _isLiveMode = isLive;
                // Copies the lists so later edits to the caller's lists leave the stored state
                // unchanged. A null ID list makes the List constructor throw before the remaining
                // fields are assigned.
                _buildingIds = new List<Guid>(buildingIds);
                _groundIds = new List<Guid>(groundIds);
                _vegetationIds = new List<Guid>(vegetationIds);
                _analysisSurfaceIds = new List<Guid>(analysisSurfaceIds);
                _gridSpacing = gridSpacing;
                _invalidationRadius = invalidationRadius;
                _met = met;
                _clo = clo;
                // A null color list is kept as null; a non-null one is copied.
                _temperatureGradientColors = temperatureGradientColors != null ? new List<string>(temperatureGradientColors) : null;
                _svfGradientColors = svfGradientColors != null ? new List<string>(svfGradientColors) : null;
            }
        }

        /// <summary>
        /// Check if Live Mode is active
        /// </summary>
        public bool IsLiveMode()
        {
            lock (_lock)
            {
                return _isLiveMode;
            }
        }

        /// <summary>
        /// Get Live Mode objects
        /// </summary>
        public (List<Guid> BuildingIds, List<Guid> GroundIds, List<Guid> VegetationIds, List<Guid> AnalysisSurfaceIds) GetLiveModeObjects()
        {
            lock (_lock)
            {
                // Builds fresh copies on each call, so callers may change the returned lists
                // freely.
                return (
                    new List<Guid>(_buildingIds),
                    new List<Guid>(_groundIds),
                    new List<Guid>(_vegetationIds),
                    new List<Guid>(_analysisSurfaceIds)
                );
            }
        }

        /// <summary>
        /// Get Live Mode visualization settings
        /// </summary>
        public (double GridSpacing, float InvalidationRadius, double Met, double Clo, List<string> TemperatureGradientColors, List<string> SvfGradientColors) GetLiveModeVisualization()
        {
            lock (_lock)
            {
                return (
                    _gridSpacing,
                    _invalidationRadius,
                    _met,
                    _clo,
                    _temperatureGradientColors != null ? new List<string>(_temperatureGradientColors) : null,
                    _svfGradientColors != null ? new List<string>(_svfGradientColors) : null
                );
            }
        }

        /// <summary>
        /// Clear Live Mode state
        /// </summary>
        public void ClearLiveModeState()
        {
            lock (_lock)
            {
                // Resets only the flag and the ID lists. Grid spacing, radius, met, clo and the
                // colors keep their last saved values.
                _isLiveMode = false;
                // Clearing in place is sound because the stored lists are private copies made in
                // SaveLiveModeState.
                _buildingIds.Clear();
                _groundIds.Clear();
                _vegetationIds.Clear();
                _analysisSurfaceIds.Clear();
            }
        }

        #endregion

        /// <summary>
        /// Save analysis results
        /// </summary>
        public void SaveResults(TemperatureSolution solution, double[] patchSvf)
        {
            // A null solution is ignored and any previously cached result stays.
            if (solution == null) return;

            // Each result array is cloned inside the initializer. If any array is null, Clone
            // throws before _lastSolution is assigned, so the earlier cache survives.
            lock (_lock)
            {
                // Create a deep copy to avoid reference issues
                _lastSolution = new TemperatureSolution
                {
                    SurfaceTemperatures_K = (double[])solution.SurfaceTemperatures_K.Clone(),
                    SensorUTCI_C = (double[])solution.SensorUTCI_C.Clone(),
                    SensorTmrt_C = (double[])solution.SensorTmrt_C.Clone(),
                    SensorPMV = (double[])solution.SensorPMV.Clone(),
                    SensorPPD_Pct = (double[])solution.SensorPPD_Pct.Clone(),
                    SensorHeatIndex_C = (double[])solution.SensorHeatIndex_C.Clone(),
                    SensorWindChill_C = (double[])solution.SensorWindChill_C.Clone(),
                    SensorHumidex_C = (double[])solution.SensorHumidex_C.Clone(),
                    IterationsPerformed = solution.IterationsPerformed,
                    Converged = solution.Converged
                };

                // The SVF array is copied on its own and may be null.
                _lastPatchSvf = patchSvf != null ? (double[])patchSvf.Clone() : null;
                _lastAnalysisTime = DateTime.Now;

                PanelLogger.LogInfo($"UrbanTemperatureStateManager: Cached {solution.SurfaceTemperatures_K.Length} surface patches");
            }
        }

        /// <summary>
        /// Get cached results
        /// </summary>
        public (TemperatureSolution Solution, double[] PatchSvf, DateTime? AnalysisTime) GetCachedResults()
        {
            lock (_lock)
            {
                // _lastAnalysisTime is only set together with a non-null solution, so the time
                // returned here is null.
                if (_lastSolution == null)
                {
                    return (null, null, _lastAnalysisTime);
                }

                // Return a deep copy to prevent external modification
                var solutionCopy = new TemperatureSolution
                {
                    SurfaceTemperatures_K = (double[])_lastSolution.SurfaceTemperatures_K.Clone(),
                    SensorUTCI_C = (double[])_lastSolution.SensorUTCI_C.Clone(),
                    SensorTmrt_C = (double[])_lastSolution.SensorTmrt_C.Clone(),
                    SensorPMV = (double[])_lastSolution.SensorPMV.Clone(),
                    SensorPPD_Pct = (double[])_lastSolution.SensorPPD_Pct.Clone(),
                    SensorHeatIndex_C = (double[])_lastSolution.SensorHeatIndex_C.Clone(),
                    SensorWindChill_C = (double[])_lastSolution.SensorWindChill_C.Clone(),
                    SensorHumidex_C = (double[])_lastSolution.SensorHumidex_C.Clone(),
                    IterationsPerformed = _lastSolution.IterationsPerformed,
                    Converged = _lastSolution.Converged
                };

                // Copies again on each read, like the solution, so the stored arrays cannot be
                // changed from outside.
                var patchSvfCopy = _lastPatchSvf != null ? (double[])_lastPatchSvf.Clone() : null;

                return (solutionCopy, patchSvfCopy, _lastAnalysisTime);
            }
        }

        /// <summary>
        /// Clear cached results
        /// </summary>
        public void ClearResults()
        {
            lock (_lock)
            {
                // Clears only the results; the saved config and the Live Mode state are left as
                // they are.
                _lastSolution = null;
                _lastPatchSvf = null;
                _lastAnalysisTime = null;
            }
        }
    }
}
