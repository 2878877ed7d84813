using System;
using System.Collections.Generic;
using System.Linq;
using Normero.Features.Climate.Core;
using Normero.Core.Domain.Climate;
using Normero.Features.Semantic.Services;
using Normero.Features.Semantic.Core;

namespace Normero.Features.Climate.Services
{
    /// <summary>
    /// Gauss-Seidel iterative solver for urban temperature field.
    /// ARCHITECTURE (DEC-7.5A-14511): Simultaneous Ts + radiation convergence loop.
    /// Radiation → surface temps → radiation → convergence check → radiant temps → UTCI → field.
    /// Each iteration updates convection (wind-coupled) and re-solves Ts for all patches.
    /// </summary>
    public class UrbanTemperatureSolver
    {
        private readonly PropertyResolver _resolver;

        public UrbanTemperatureSolver(PropertyResolver? resolver = null)
        {
            _resolver = resolver ?? PropertyResolver.Instance;
        }

        // Callback delegate: takes Ts provider + timeState, returns AL decisor result.
        public delegate IReadOnlyList<RadiationAbsorption> ComputeRadiationForTs(
            ISurfaceTemperatureProvider tsProvider,
            System.DateTime timeState);

        /// <summary>
        /// Run urban temperature solution for a discretized scene and time state.
        /// Runs thermal solver, computes comfort grid.
        /// </summary>
        public TemperatureSolution Solve(
            DiscretizedScene scene,
            System.DateTime timeState,
            ComputeRadiationForTs computeRadiation,
            UrbanTemperatureConfig? config = null)
        {
            // Weather comes from a shared service keyed by time, and both ambient temperature and
            // wind feed everything below.
            config ??= new UrbanTemperatureConfig();

            // Get weather from meteorology service
            var weather = MeteorologyService.Instance.GetConditions(timeState);

            // ARCHITECTURE (DEC-7.5A-14504): Initialize at T_ambient, set ambient for MBE
            var tsProvider = new EnergyBalanceTemperatureProvider(_resolver);
            tsProvider.SetAmbientTemperature(weather.Temperature_C);

            int patchCount = 0;

            // Determine patch count from PatchIds
            foreach (var pid in scene.PatchIds)
                if (pid >= patchCount) patchCount = (int)pid + 1;
            if (patchCount == 0) patchCount = 1;

            // Register patches from PatchObjectIds
            for (int p = 0; p < patchCount; p++)
            {
                // Patches with no recorded object get Guid.Empty and the class "object".
                var objId = p < scene.PatchObjectIds.Length ? scene.PatchObjectIds[p] : Guid.Empty;
                var semClass = p < scene.PatchSemanticClasses.Length ? scene.PatchSemanticClasses[p] : "object";
                tsProvider.RegisterPatch((uint)p, objId, semClass);
            }

            // Initialize all patches at ambient temp
            tsProvider.InitializeWithAmbient(weather);

            // Setup convection coefficients based on wind (ASHRAE formulation)
            double windSpeed = Math.Max(0.0, weather.WindSpeed_ms);
            // With wind at 4 m/s, the horizontal coefficient is 2 + 11.6 × 2 = 25.2 and the
            // vertical one is 3.9 × 2 = 7.8. Both are floored at 2. Negative wind is clamped to 0
            // first.
            double horizontalH = Math.Max(2.0, 2.0 + 11.6 * Math.Sqrt(windSpeed));
            double verticalH = Math.Max(2.0, 3.9 * Math.Sqrt(windSpeed));

            for (int i = 0; i < scene.ThermalMaterials.Length; i++)
            {
                // The class comes from the first patch whose triangles use this material.
                int tri = Array.IndexOf(scene.MaterialIds, (uint)i);
                uint matPatch = tri >= 0 && tri < scene.PatchIds.Length ? scene.PatchIds[tri] : uint.MaxValue;
                string semClass = matPatch < scene.PatchSemanticClasses.Length ? scene.PatchSemanticClasses[(int)matPatch] : "object";
                bool isVertical = (semClass == "building" || semClass == "buildingfacade" || semClass == "glass");

                var mat = scene.ThermalMaterials[i];
                mat.H_conv = (float)(isVertical ? verticalH : horizontalH);
                // ThermalMaterials is written back element by element, so the scene's array now
                // carries the wind-dependent h.
                scene.ThermalMaterials[i] = mat;
            }

            // Build thermal properties list from scene materials (DEF-7.5A-SYS-0002)
            var thermalProps = Enumerable.Range(0, patchCount).Select(_ => SemanticCategoryDefaults.GetThermalDefaults("object")).ToList();
            var seenPatches = new HashSet<uint>();
            // The first triangle seen for each patch decides its material. Each property set is
            // stored at its patch id.
            for (int i = 0; i < scene.PatchIds.Length && i < scene.MaterialIds.Length; i++)
            {
                uint patchId = scene.PatchIds[i];
                if (seenPatches.Add(patchId))
                {
                    uint matId = scene.MaterialIds[i];
                    if (matId < scene.ThermalMaterials.Length)
                    {
                        var tm = scene.ThermalMaterials[(int)matId];
                        // Emissivity falls back to 0.90 when the radiative material is missing.
                        double rad_eps = matId < scene.Materials.Length ? scene.Materials[(int)matId].Epsilon_lw : 0.90;
                        string pClass = patchId < scene.PatchSemanticClasses.Length ? scene.PatchSemanticClasses[(int)patchId] : "object";
                        bool pVertical = (pClass == "building" || pClass == "buildingfacade" || pClass == "glass");
                        thermalProps[(int)patchId] = new ThermalPropertySet
                        {
                            ThermalConductivity = tm.K_thermal,
                            HeatCapacity = tm.Rho_cp,
                            H_Conv = (float)(pVertical ? verticalH : horizontalH),
                            Thickness = tm.Thickness,
                            Epsilon_lw = rad_eps
                        };
                    }
                    else
                    {
                        thermalProps[(int)patchId] = SemanticCategoryDefaults.GetThermalDefaults("object");
                    }
                }
            }
            // This pads the list so every registered patch has a property set.
            while (thermalProps.Count < patchCount)
                thermalProps.Add(SemanticCategoryDefaults.GetThermalDefaults("object"));

            // === CONVERGENCE LOOP (DEC-7.5A-14511) ===
            var prevSnapshot = tsProvider.GetPatchStatesSnapshot();
            bool converged = false;
            int iterations = 0;

            for (iterations = 0; iterations < config.MaxSolverIterations; iterations++)
            {
                // Step 1 — Compute incident radiation using current Ts + wind h
                var radResult = computeRadiation(tsProvider, timeState);

                // An empty radiation result ends the loop early. The converged flag then stays
                // false, and surface temperatures stay at their initial or last values.
                if (radResult.Count == 0)
                    break; // no radiation computed — stop convergence

                // Step 2 — Update Ts via MBE for every patch
                tsProvider.UpdateSurfaceTemperatures(radResult, thermalProps, timeState);

                // Step 3 — Check convergence
                converged = tsProvider.HasConverged(prevSnapshot, config.ConvergenceTolerance_K);
                // The snapshot is taken after the check so the next iteration compares against
                // this one.
                prevSnapshot = tsProvider.GetPatchStatesSnapshot();

                if (converged)
                    break;
            }

            // === POST-PROCESS: compute UTCI at sensor points (DEC-7.5A-14523) ===
            var surfaceTemps = new List<double>();
            foreach (var ps in prevSnapshot) surfaceTemps.Add(ps.Ts_K);

            var comfortService = new ThermalComfortService();
            var sensorUTCI = new List<double>();
            var sensorTmrt = new List<double>();

            double avgSurfaceTemp_K = 0.0;
            if (surfaceTemps.Count > 0)
            {
                foreach (var ts in surfaceTemps) avgSurfaceTemp_K += ts;
                avgSurfaceTemp_K /= surfaceTemps.Count;
            }
            else
            {
                // With no patches, the mean falls back to air temperature converted to kelvin.
                avgSurfaceTemp_K = weather.Temperature_C + 273.15;
            }

            // One scene-wide mean surface temperature is used as the mean radiant temperature, so
            // every sensor gets the same comfort result.
            double meanRadiantTemp_C = avgSurfaceTemp_K - 273.15;

            int pointCount = scene.SensorPoints.Length / 3;
            for (int i = 0; i < pointCount; i++)
            {
                var comfort = comfortService.ComputeUTCI(
                    weather.Temperature_C,
                    meanRadiantTemp_C,
                    weather.WindSpeed_ms,
                    weather.Humidity_0_1);

                sensorUTCI.Add(comfort.UTCI);
                sensorTmrt.Add(comfort.Tmrt_C);
            }

            return new TemperatureSolution
            {
                SurfaceTemperatures_K = surfaceTemps.ToArray(),
                SensorUTCI_C = sensorUTCI.ToArray(),
                SensorTmrt_C = sensorTmrt.ToArray(),
                IterationsPerformed = iterations + 1,
                Converged = converged
            };
        }
    }
}
