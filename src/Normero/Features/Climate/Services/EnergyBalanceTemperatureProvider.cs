/*
 * Estimates surface temperatures for numbered patches by solving a steady-state balance between
 * emitted longwave radiation, convection to the air and absorbed radiation. RegisterPatch stores
 * patches by id in three parallel lists (temperature, object id, semantic class) and in an
 * object-to-patch map. GetSurfaceTemperature reads through that map. UpdateSurfaceTemperatures
 * expects its radiation and property lists in patch-id order. HasConverged compares current states
 * with a list taken earlier by GetPatchStatesSnapshot, so the snapshot must be taken before the
 * update it is meant to check.
 */
using System;
using System.Collections.Generic;
using Normero.Features.Semantic.Services;

namespace Normero.Features.Climate.Services;

public struct RadiationAbsorption
{
    public double Q_sw_abs; // W/m2
    public double Q_lw_abs; // W/m2
    
    /// <summary>
    /// Net absorbed radiation in W/m2; for example, 500 shortwave plus 300 longwave gives 800.
    /// </summary>
    public double Q_rad_net => Q_sw_abs + Q_lw_abs;
}

public class EnergyBalanceTemperatureProvider : ISurfaceTemperatureProvider
{
    private readonly PropertyResolver _resolver;

    public EnergyBalanceTemperatureProvider(PropertyResolver? resolver = null)
    {
        _resolver = resolver ?? PropertyResolver.Instance;
    }
    
    public string ProviderTypeName => "EnergyBalance";

    public struct PatchState
    {
        public double Ts_K;
    }
    
    private double _ambientTemp_C = 25.0;
    private const double Sigma = 5.670373e-8;

    private readonly Dictionary<Guid, uint> _objectIdToPatchId = new();
    private readonly List<PatchState> _patchStates = new();
    private readonly List<Guid> _patchObjectIds = new();
    private readonly List<string> _patchSemanticClasses = new();

    public void SetAmbientTemperature(double temp_C)
    {
        _ambientTemp_C = temp_C;
    }

    /// <summary>
    /// Grows the parallel lists until patchId is a valid index, filling any gaps with
    /// ambient-temperature patches of class "object" and an empty object id; registering patch 3 on
    /// an empty provider creates entries 0 through 3. Re-registering an object under a new id
    /// repoints the map but leaves the data in the old slot.
    /// </summary>
    public void RegisterPatch(uint patchId, Guid objectId, string semanticClass)
    {
        while (_patchStates.Count <= patchId)
        {
            // Initialize at ambient temp
            _patchStates.Add(new PatchState { Ts_K = _ambientTemp_C + 273.15 });
            _patchObjectIds.Add(Guid.Empty);
            _patchSemanticClasses.Add("object");
        }
        
        _patchObjectIds[(int)patchId] = objectId;
        _patchSemanticClasses[(int)patchId] = semanticClass ?? "object";
        _objectIdToPatchId[objectId] = patchId;
    }

    /// <summary>
    /// Resets every registered patch to the weather's air temperature, discarding the results of
    /// earlier updates.
    /// </summary>
    public void InitializeWithAmbient(Normero.Core.Domain.Climate.WeatherRecord weather)
    {
        _ambientTemp_C = weather.Temperature_C;
        double ambientK = _ambientTemp_C + 273.15;
        for (int i = 0; i < _patchStates.Count; i++)
        {
            _patchStates[i] = new PatchState { Ts_K = ambientK };
        }
    }

    /// <summary>
    /// Returns Kelvin without consulting semanticClass or timeState. Unregistered objects get the
    /// stored ambient temperature, tagged as a fallback.
    /// </summary>
    public (double tempK, string source) GetSurfaceTemperature(Guid objectId, string semanticClass, DateTime timeState)
    {
        if (_objectIdToPatchId.TryGetValue(objectId, out uint patchId) && patchId < _patchStates.Count)
        {
            return (_patchStates[(int)patchId].Ts_K, "EnergyBalance");
        }
        
        return (_ambientTemp_C + 273.15, "EnergyBalance[fallback]");
    }

    public void UpdateSurfaceTemperatures(
        IReadOnlyList<RadiationAbsorption> absorbedRadiation,
        IReadOnlyList<Normero.Features.Semantic.Core.ThermalPropertySet> thermalPropsPerPatch,
        DateTime timeState)
    {
        // This air temperature and wind apply only to this update; the stored ambient temperature
        // that seeds new patches and fallbacks is not changed.
        var weather = Normero.Core.Domain.Climate.MeteorologyService.Instance.GetConditions(timeState);
        double Ta_K = weather.Temperature_C + 273.15;
        double v = Math.Max(0, weather.WindSpeed_ms);
        
        // Convective coefficients
        double h_out_ext = Math.Max(2.0, 2.0 + 11.6 * Math.Sqrt(v));
        // At 4 m/s wind the exterior coefficient above is 2 + 11.6*2 = 25.2 and this one is 3.9*2
        // = 7.8; in calm air both become 2.
        double h_out_in = Math.Max(2.0, 3.9 * Math.Sqrt(v));
        
        // Only the overlap of the three lists is updated; patches beyond the shortest input keep
        // their previous temperature.
        for (int i = 0; i < _patchStates.Count && i < absorbedRadiation.Count && i < thermalPropsPerPatch.Count; i++)
        {
            var q = absorbedRadiation[i];
            var props = thermalPropsPerPatch[i];
            
            double eps = props.Epsilon_lw;
            
            string semanticClass = _patchSemanticClasses.Count > i ? _patchSemanticClasses[i] : "object";
            bool isInterior = semanticClass == "building" || semanticClass == "buildingfacade" || semanticClass == "glass";
            
            double h = isInterior ? h_out_in : h_out_ext;
            
            // For vegetation, grass and water, a fixed share of absorbed shortwave is removed
            // before solving. A tree absorbing 500 W/m2 shortwave and 300 longwave solves with 800
            // - 325 = 475.
            double Q = q.Q_rad_net;
            switch (semanticClass)
            {
                case "tree":
                case "treecanopy":
                case "vegetation":
                    Q -= 0.65 * q.Q_sw_abs;
                    break;
                case "grass":
                    Q -= 0.5 * q.Q_sw_abs;
                    break;
                case "water":
                    Q -= 0.8 * q.Q_sw_abs;
                    break;
            }
            
            double Ts = SolveSteadyStateRadiationBalance(Q, Ta_K, eps, h);
            
            _patchStates[i] = new PatchState { Ts_K = Ts };
        }
    }
    
    /// <summary>
    /// Newton's method on eps*sigma*Ts^4 + h*(Ts - Ta) - Q = 0, starting from air temperature. Each
    /// step is clamped to 200-400 K, and iteration stops when a step is under 0.01 K or after 20
    /// steps. With eps = 0, h = 10 and Q = 100, the first step lands exactly on Ta + 10.
    /// </summary>
    private static double SolveSteadyStateRadiationBalance(double Q, double Ta_K, double eps, double h)
    {
        double Ts = Ta_K;
        for (int iter = 0; iter < 20; iter++)
        {
            double f = eps * Sigma * Ts * Ts * Ts * Ts + h * (Ts - Ta_K) - Q;
            double df = 4 * eps * Sigma * Ts * Ts * Ts + h;
            
            double dTs = -f / df;
            Ts += dTs;
            
            if (Ts < 200.0) Ts = 200.0;
            if (Ts > 400.0) Ts = 400.0;
            
            if (Math.Abs(dTs) < 0.01) break;
        }
        return Ts;
    }

    /// <summary>
    /// Returns false at once when the patch counts differ, such as after a new patch is registered.
    /// Otherwise every patch must be within tolerance_K Kelvin of the earlier state.
    /// </summary>
    public bool HasConverged(IReadOnlyList<PatchState> previous, double tolerance_K = 0.1)
    {
        if (previous.Count != _patchStates.Count) return false;
        
        for (int i = 0; i < _patchStates.Count; i++)
        {
            if (Math.Abs(_patchStates[i].Ts_K - previous[i].Ts_K) > tolerance_K) return false;
        }
        
        return true;
    }
    
    /// <summary>
    /// PatchState is a struct, so the returned list holds independent copies that later updates do
    /// not change.
    /// </summary>
    public IReadOnlyList<PatchState> GetPatchStatesSnapshot()
    {
        var snapshot = new List<PatchState>(_patchStates.Count);
        for(int i = 0; i < _patchStates.Count; i++)
        {
            snapshot.Add(new PatchState { Ts_K = _patchStates[i].Ts_K });
        }
        return snapshot;
    }
}
