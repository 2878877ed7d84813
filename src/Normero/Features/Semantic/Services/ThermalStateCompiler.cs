using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Core;
using Normero.Features.Semantic.Interop;

namespace Normero.Features.Semantic.Services
{
    /// <summary>
    /// Compiles the per-surface thermal states uploaded next to the radiative materials. It does
    /// not infer temperatures: each surface takes the temperature of the provider its thermal
    /// properties name (category A). A provider that has no value for the surface (user field not
    /// set or missing) falls back to the category offset provider (category B), and the state
    /// records the provider that actually produced the value.
    /// </summary>
    public class ThermalStateCompiler
    {
        private readonly PropertyResolver _resolver;
        private readonly CategoryOffsetProvider _categoryOffsetProvider;
        private readonly AmbientTemperatureProvider _ambientProvider;
        private readonly UserFieldProvider _userFieldProvider;
        private readonly EnergyBalanceProvider _energyBalanceProvider;

        public ThermalStateCompiler(PropertyResolver resolver, CategoryOffsetProvider categoryOffsetProvider)
        {
            _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
            _categoryOffsetProvider = categoryOffsetProvider ?? throw new ArgumentNullException(nameof(categoryOffsetProvider));
            _ambientProvider = new AmbientTemperatureProvider();
            _userFieldProvider = new UserFieldProvider(resolver);
            _energyBalanceProvider = new EnergyBalanceProvider(resolver);
        }

        /// <summary>
        /// Builds one thermal state per surface of the surface set, that is per object that yields
        /// a mesh (meshes, Breps, surfaces and extrusions, in the order of objects), restricted to
        /// objects with a compiled material. surfaceSetIndices[i] is the surface-set mesh id that
        /// thermalStates[i] belongs to, the same id the uploaded vertices carry.
        /// </summary>
        public (OptiXNative.SurfaceThermalState[] thermalStates, int[] surfaceSetIndices) CompileThermalStates(
            Dictionary<Guid, SceneObjectRecord> objects,
            Dictionary<Guid, uint> materialMap,
            int vertexCount,
            DateTime timeState)
        {
            var states = new List<OptiXNative.SurfaceThermalState>();
            var indices = new List<int>();

            if (objects == null || objects.Count == 0 || vertexCount <= 0)
                return (states.ToArray(), indices.ToArray());

            var doc = RhinoDoc.ActiveDoc;
            float ambientK = (float)_ambientProvider.GetSurfaceTemperature(Guid.Empty, "object", timeState).tempK;

            int surfaceIndex = 0;
            foreach (var obj in objects.Values)
            {
                var geometry = doc?.Objects.FindId(obj.ObjectId)?.Geometry;
                if (!(geometry is Mesh || geometry is Brep || geometry is Surface || geometry is Extrusion))
                    continue;

                int meshId = surfaceIndex++;
                if (materialMap != null && !materialMap.ContainsKey(obj.ObjectId))
                    continue;

                string semanticClass = GetSemanticClass(obj);
                var (tempK, provenance) = ResolveTemperature(obj.ObjectId, semanticClass, timeState);

                states.Add(new OptiXNative.SurfaceThermalState
                {
                    Ts_K = (float)tempK,
                    ProviderType = (uint)provenance,
                    Ta_K = ambientK,
                    Padding = 0f
                });
                indices.Add(meshId);
            }

            PanelLogger.LogInfo($"ThermalStateCompiler: Compiled {states.Count} thermal states for {surfaceIndex} surfaces ({vertexCount} vertices)");
            return (states.ToArray(), indices.ToArray());
        }

        /// <summary>
        /// Counts the states per provider that produced them, keyed by provider name. Every
        /// provider name is present, with 0 when unused.
        /// </summary>
        public Dictionary<string, int> GetProvenanceSummary(OptiXNative.SurfaceThermalState[] thermalStates)
        {
            var summary = Enum.GetNames(typeof(TemperatureProviderType)).ToDictionary(n => n, n => 0);
            if (thermalStates == null) return summary;

            foreach (var state in thermalStates)
            {
                var name = ((TemperatureProviderType)state.ProviderType).ToString();
                summary.TryGetValue(name, out var count);
                summary[name] = count + 1;
            }
            return summary;
        }

        private (double tempK, TemperatureProviderType provenance) ResolveTemperature(Guid objectId, string semanticClass, DateTime timeState)
        {
            var thermal = _resolver.ResolveThermalProperties(objectId, semanticClass);

            switch (thermal.ProviderType)
            {
                case TemperatureProviderType.Ambient:
                    return (_ambientProvider.GetSurfaceTemperature(objectId, semanticClass, timeState).tempK, TemperatureProviderType.Ambient);

                case TemperatureProviderType.UserField:
                    var (userK, source) = _userFieldProvider.GetSurfaceTemperature(objectId, semanticClass, timeState);
                    if (source != "UserField[not_set]" && source != "UserField[missing]")
                        return (userK, TemperatureProviderType.UserField);
                    break;

                case TemperatureProviderType.EnergyBalance:
                    return (_energyBalanceProvider.GetSurfaceTemperature(objectId, semanticClass, timeState).tempK, TemperatureProviderType.EnergyBalance);
            }

            return (_categoryOffsetProvider.GetSurfaceTemperature(objectId, semanticClass, timeState).tempK, TemperatureProviderType.CategoryOffset);
        }

        private static string GetSemanticClass(SceneObjectRecord obj)
        {
            if (obj.UserStrings != null && obj.UserStrings.TryGetValue("mirono:type", out var typeVal) &&
                !string.IsNullOrEmpty(typeVal) && typeVal != "undefined")
            {
                return typeVal;
            }
            return "object";
        }
    }
}
