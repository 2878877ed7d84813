/*
 * Resolves the radiative, airflow, thermal and acoustics property sets for a Rhino object. It
 * starts from the class defaults, then applies a global override, a per-layer override and an
 * object-level override, each one taking priority over the last. Acoustics uses only the class
 * defaults and the object level. Object-level values come from user strings on the object, tried
 * in a fixed order: preset JSON blobs, then a serialized property-set blob, then single
 * user-string keys. Each resolved set is cached per object id until InvalidateCache or
 * InvalidateObject drops it, and the radiative scope setters clear every cache. Radiative
 * resolution can call airflow resolution to turn leaf area density into transmittance values.
 */
using System;
using System.Collections.Concurrent;
using Normero.Core.Infrastructure.Services;
using Rhino;

namespace Normero.Features.Semantic.Services
{
    using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Normero.Features.Semantic.Core;

    /// <summary>
    /// Service for resolving physical property inheritance.
    /// Priority Chain: Object > Layer > Global > ClassDefaults
    /// 
    /// Example: An Object overrides its Layer's property, which overrides the Global property,
    /// which falls back to the ClassDefaults.
    /// 
    /// This allows users to set defaults at different scopes and override them locally as needed.
    /// </summary>
    public class PropertyResolver
    {
        // --- Singleton Instance ---
        private static readonly Lazy<PropertyResolver> _instance = new Lazy<PropertyResolver>(() => new PropertyResolver());
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode runs the factory once even when several threads ask at
        /// the same time. Because the constructor is private, this property is the only way to
        /// obtain an instance.
        /// </summary>
        public static PropertyResolver Instance => _instance.Value;
        
        // --- Caches ---
        private readonly ConcurrentDictionary<string, RadiativePropertySet> _radiativeCache = new ConcurrentDictionary<string, RadiativePropertySet>();
        /// <summary>
        /// Like the radiative cache above, this cache and the next two are keyed only by the object
        /// Guid string. The semanticClass argument is not part of the key, so the first resolve of
        /// an object fixes its result until that entry is invalidated, whatever class later callers
        /// pass.
        /// </summary>
        private readonly ConcurrentDictionary<string, AirflowPropertySet> _airflowCache = new ConcurrentDictionary<string, AirflowPropertySet>();
        private readonly ConcurrentDictionary<string, ThermalPropertySet> _thermalCache = new ConcurrentDictionary<string, ThermalPropertySet>();
        private readonly ConcurrentDictionary<string, AcousticsPropertySet> _acousticsCache = new ConcurrentDictionary<string, AcousticsPropertySet>();

        // Global and Layer scope storage
        private RadiativePropertySet _globalRadiativeOverride = null;
        /// <summary>
        /// Global overrides are plain fields, not concurrent types. A null value means the global
        /// scope is skipped during resolution.
        /// </summary>
        private AirflowPropertySet _globalAirflowOverride = null;
        private ThermalPropertySet _globalThermalOverride = null;
        /// <summary>
        /// Layer overrides use the dictionary's default ordinal, case-sensitive string comparison.
        /// At resolve time they are matched against the current name of the object's layer.
        /// </summary>
        private readonly ConcurrentDictionary<string, RadiativePropertySet> _layerRadiativeOverrides = new ConcurrentDictionary<string, RadiativePropertySet>();
        private readonly ConcurrentDictionary<string, AirflowPropertySet> _layerAirflowOverrides = new ConcurrentDictionary<string, AirflowPropertySet>();
        private readonly ConcurrentDictionary<string, ThermalPropertySet> _layerThermalOverrides = new ConcurrentDictionary<string, ThermalPropertySet>();

        private PropertyResolver()
        {
            PanelLogger.LogInfo("PropertyResolver: Instance created");
        }

        /// <summary>
        /// Invalidate all caches (call after edits or document changes)
        /// </summary>
        public void InvalidateCache()
        {
            // Only resolved results are dropped. Global and layer overrides stay in place, so the
            // next resolve rebuilds each set from them.
            _radiativeCache.Clear();
            _airflowCache.Clear();
            _thermalCache.Clear();
            _acousticsCache.Clear();
            PanelLogger.LogInfo("PropertyResolver: Cache invalidated");
        }

        /// <summary>
        /// Invalidate cache for specific object
        /// </summary>
        public void InvalidateObject(Guid objectId)
        {
            // Builds the key with the same Guid.ToString() form as the resolve methods, so the
            // keys match. TryRemove on a key that is not present does nothing. The entries in all
            // four caches are dropped together, which matters because a radiative result can
            // depend on the object's airflow LAD.
            string key = objectId.ToString();
            _radiativeCache.TryRemove(key, out _);
            _airflowCache.TryRemove(key, out _);
            _thermalCache.TryRemove(key, out _);
            _acousticsCache.TryRemove(key, out _);
        }

        // --- Radiative Properties Resolution ---

        /// <summary>
        /// Resolve radiative properties with full inheritance chain.
        /// Results are cached. Call InvalidateCache() or InvalidateObject() after modifications.
        /// </summary>
        public RadiativePropertySet ResolveRadiativeProperties(Guid objectId, string semanticClass = null)
        {
            // A cache hit returns the same instance stored earlier. A caller that changes fields
            // on the returned set therefore also changes what later callers of this object
            // receive.
            string cacheKey = objectId.ToString();
            if (_radiativeCache.TryGetValue(cacheKey, out var cached))
            {
                return cached;
            }

            var doc = RhinoDoc.ActiveDoc;
            // Without an active document, the class defaults are cached and returned. A null class
            // becomes "object", while an empty string is passed on unchanged.
            if (doc == null)
            {
                PanelLogger.LogWarn("PropertyResolver: No active document, using class defaults");
                var defaults = SemanticCategoryDefaults.GetRadiativeDefaults(semanticClass ?? "object");
                _radiativeCache[cacheKey] = defaults;
                return defaults;
            }

            // Get object
            var rhinoObject = doc.Objects.FindId(objectId);
            // An id with no object in the document also caches the defaults. That entry remains
            // until invalidated, even if an object with this id is added later.
            if (rhinoObject == null)
            {
                PanelLogger.LogWarn($"PropertyResolver: Object {objectId} not found, using class defaults");
                var defaults = SemanticCategoryDefaults.GetRadiativeDefaults(semanticClass ?? "object");
                _radiativeCache[cacheKey] = defaults;
                return defaults;
            }

            // Determine semantic class if not provided
            if (string.IsNullOrEmpty(semanticClass))
            {
                // The class comes from the object's stored type or its layer name, as worked out
                // by GetSemanticClass. It selects the defaults below and is passed on to the
                // airflow resolve for LAD derivation.
                semanticClass = GetSemanticClass(rhinoObject);
            }

            // Start with class defaults
            RadiativePropertySet resolved = SemanticCategoryDefaults.GetRadiativeDefaults(semanticClass);

            // Layer 3: Apply global override if set
            if (_globalRadiativeOverride != null)
            {
                // Each Apply call merges into a clone of its base, so neither the defaults object
                // nor the stored override objects are changed by resolution.
                resolved = ApplyRadiativeOverride(resolved, _globalRadiativeOverride);
            }

            // Layer 2: Apply layer override
            var layerName = doc.Layers[rhinoObject.Attributes.LayerIndex].Name;
            // The layer is looked up by the name of the layer at the object's LayerIndex. A layer
            // renamed after its override was stored no longer matches that override.
            if (_layerRadiativeOverrides.TryGetValue(layerName, out var layerOverride))
            {
                resolved = ApplyRadiativeOverride(resolved, layerOverride);
            }

            // Layer 1 (highest priority): Apply object-level override
            var objectOverride = ReadRadiativePropertiesFromObject(rhinoObject);
            // The object level is applied last, so its non-sentinel fields win over the layer and
            // global values. The reader returns null when the object carries no radiative data,
            // and this step is then skipped.
            if (objectOverride != null)
            {
                resolved = ApplyRadiativeOverride(resolved, objectOverride);
            }

            // Derive Tau if using LAD-based scattering
            if (resolved.DeriveFromLAD && resolved.ScatteringModel == ScatteringModel.VegetationPorous)
            {
                // Read LAD from airflow properties
                var airflow = ResolveAirflowProperties(objectId, semanticClass);
                // Airflow is resolved, and cached, with the class found above, so the LAD used
                // here already includes the global, layer and object airflow overrides. The
                // derivation writes Tau_Dir, Tau_Dif and Tau_SW on this set in place, overwriting
                // any transmittance that an override set.
                ApplyLADtoTauDerivation(resolved, airflow);
            }

            // Validate and cache
            if (!resolved.Validate(out string error))
            {
                // An invalid set is only logged. It is still cached and returned below, so callers
                // see the same values on every later call until invalidation.
                PanelLogger.LogWarn($"PropertyResolver: Invalid radiative properties for {objectId}: {error}");
            }

            _radiativeCache[cacheKey] = resolved;
            return resolved;
        }

        // --- Airflow Properties Resolution ---

        public AirflowPropertySet ResolveAirflowProperties(Guid objectId, string semanticClass = null)
        {
            // Follows the same steps as the radiative resolve: cache, no document or object falls
            // back to defaults, then class defaults, global, layer and object. It has no
            // validation and no derived step.
            string cacheKey = objectId.ToString();
            if (_airflowCache.TryGetValue(cacheKey, out var cached))
            {
                return cached;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                // A null class becomes "object" here as well, and this defaults result is cached
                // under the object id like a resolved one.
                var defaults = SemanticCategoryDefaults.GetAirflowDefaults(semanticClass ?? "object");
                _airflowCache[cacheKey] = defaults;
                return defaults;
            }

            var rhinoObject = doc.Objects.FindId(objectId);
            if (rhinoObject == null)
            {
                var defaults = SemanticCategoryDefaults.GetAirflowDefaults(semanticClass ?? "object");
                _airflowCache[cacheKey] = defaults;
                return defaults;
            }

            if (string.IsNullOrEmpty(semanticClass))
            {
                // When the radiative resolve calls this method, semanticClass is already filled
                // in, so this inference runs only for direct callers that omit it.
                semanticClass = GetSemanticClass(rhinoObject);
            }

            // Start with class defaults
            AirflowPropertySet resolved = SemanticCategoryDefaults.GetAirflowDefaults(semanticClass);

            // Apply global override
            if (_globalAirflowOverride != null)
            {
                resolved = ApplyAirflowOverride(resolved, _globalAirflowOverride);
            }

            // Apply layer override
            var layerName = doc.Layers[rhinoObject.Attributes.LayerIndex].Name;
            if (_layerAirflowOverrides.TryGetValue(layerName, out var layerOverride))
            {
                resolved = ApplyAirflowOverride(resolved, layerOverride);
            }

            // Apply object-level override
            var objectOverride = ReadAirflowPropertiesFromObject(rhinoObject);
            if (objectOverride != null)
            {
                resolved = ApplyAirflowOverride(resolved, objectOverride);
            }

            // When this method is reached through the radiative resolve, this entry is written
            // first. Airflow for that object is then served from the cache afterward.
            _airflowCache[cacheKey] = resolved;
            return resolved;
        }

        // --- Thermal Properties Resolution ---

        public ThermalPropertySet ResolveThermalProperties(Guid objectId, string semanticClass = null)
        {
            // Uses the same scope chain as airflow. The object reader also receives the
            // lower-scope result so its provider/offset path can start from it.
            string cacheKey = objectId.ToString();
            if (_thermalCache.TryGetValue(cacheKey, out var cached))
            {
                return cached;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                // Without a document there are no scopes to apply, so the class defaults are the
                // whole result.
                var defaults = SemanticCategoryDefaults.GetThermalDefaults(semanticClass ?? "object");
                _thermalCache[cacheKey] = defaults;
                return defaults;
            }

            var rhinoObject = doc.Objects.FindId(objectId);
            if (rhinoObject == null)
            {
                var defaults = SemanticCategoryDefaults.GetThermalDefaults(semanticClass ?? "object");
                _thermalCache[cacheKey] = defaults;
                return defaults;
            }

            if (string.IsNullOrEmpty(semanticClass))
            {
                semanticClass = GetSemanticClass(rhinoObject);
            }

            // Start with class defaults
            ThermalPropertySet resolved = SemanticCategoryDefaults.GetThermalDefaults(semanticClass);

            // Apply global override
            if (_globalThermalOverride != null)
            {
                resolved = ApplyThermalOverride(resolved, _globalThermalOverride);
            }

            // Apply layer override
            var layerName = doc.Layers[rhinoObject.Attributes.LayerIndex].Name;
            if (_layerThermalOverrides.TryGetValue(layerName, out var layerOverride))
            {
                resolved = ApplyThermalOverride(resolved, layerOverride);
            }

            // Apply object-level override
            var objectOverride = ReadThermalPropertiesFromObject(rhinoObject, resolved);
            // The reader was given the merged class, global and layer set. Its provider/offset
            // path returns a clone of that set, which makes applying it below leave those
            // lower-scope values in place.
            if (objectOverride != null)
            {
                resolved = ApplyThermalOverride(resolved, objectOverride);
            }

            _thermalCache[cacheKey] = resolved;
            return resolved;
        }

        public AcousticsPropertySet ResolveAcousticsProperties(Guid objectId, string semanticClass = null)
        {
            // Acoustics has no global or layer scope. Only the class defaults and the object's
            // acoustics preset blob are combined.
            string cacheKey = objectId.ToString();
            if (_acousticsCache.TryGetValue(cacheKey, out var cached))
            {
                return cached;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                // Falls back to the defaults for the given class, or for "object" when none is
                // given, and caches them.
                var defaults = SemanticCategoryDefaults.GetAcousticsDefaults(semanticClass ?? "object");
                _acousticsCache[cacheKey] = defaults;
                return defaults;
            }

            var rhinoObject = doc.Objects.FindId(objectId);
            if (rhinoObject == null)
            {
                var defaults = SemanticCategoryDefaults.GetAcousticsDefaults(semanticClass ?? "object");
                _acousticsCache[cacheKey] = defaults;
                return defaults;
            }

            if (string.IsNullOrEmpty(semanticClass))
            {
                semanticClass = GetSemanticClass(rhinoObject);
            }

            AcousticsPropertySet resolved = SemanticCategoryDefaults.GetAcousticsDefaults(semanticClass);
            // A null result means the object has no readable acoustics blob, and the class
            // defaults are returned as they are.
            AcousticsPropertySet objectOverride = ReadAcousticsPropertiesFromObject(rhinoObject);
            if (objectOverride != null)
            {
                resolved = ApplyAcousticsOverride(resolved, objectOverride);
            }

            _acousticsCache[cacheKey] = resolved;
            return resolved;
        }

        // --- LAD to Tau Derivation ---

        private void ApplyLADtoTauDerivation(RadiativePropertySet radiative, AirflowPropertySet airflow)
        {
            // Zero or negative LAD gives full transmittance, with Tau_SW clamped by Rho_SW.
            if (airflow.LAD <= 0)
            {
                // No leaf area: full transmittance
                radiative.Tau_Dir = 1.0;
                // Tau_Dir and Tau_Dif are both set to 1 in this branch.
                radiative.Tau_Dif = 1.0;
                // For example, Rho_SW = 0.3 gives Tau_SW = 0.7, while Rho_SW = 1.2 gives 0 instead
                // of a negative value.
                radiative.Tau_SW = Math.Max(0.0, 1.0 - radiative.Rho_SW);
                return;
            }

            // Beer-Lambert law: tau = exp(-k * LAD * thickness)
            // thickness assumed 1.0 m for point evaluation
            double extinctionCoeff = radiative.LAD_ExtinctionCoeff;
            // A fixed one-metre depth means LAD multiplied by thickness equals LAD, so the result
            // depends only on the extinction coefficient and the density.
            double thickness = 1.0; // meters

            // Worked example: with an extinction coefficient of 0.5 and LAD = 1.0, tauDir =
            // exp(-0.5) ≈ 0.607. A larger LAD or coefficient drives it toward 0.
            double tauDir = Math.Exp(-extinctionCoeff * airflow.LAD * thickness);
            radiative.Tau_Dir = tauDir;

            // Diffuse transmittance typically higher than direct for dense canopy
            radiative.Tau_Dif = Math.Min(1.0, tauDir * 1.6); // Heuristic: diffuse = 1.6x direct

            // Also update Tau_SW for consistency
            radiative.Tau_SW = Math.Min(radiative.Tau_Dir, Math.Max(0.0, 1.0 - radiative.Rho_SW));

            // With the numbers above and Rho_SW = 0.3: Tau_Dif = min(1, 0.607 × 1.6 ≈ 0.971) =
            // 0.971, and Tau_SW = min(0.607, 0.7) = 0.607. For LAD = 0.2, tauDir ≈ 0.905 and 0.905
            // × 1.6 ≈ 1.448, so Tau_Dif is clamped to 1.0.
            PanelLogger.LogInfo($"PropertyResolver: Derived tau from LAD={airflow.LAD:F3}: tau_dir={radiative.Tau_Dir:F3}, tau_dif={radiative.Tau_Dif:F3}, tau_sw={radiative.Tau_SW:F3} (clamped by rho_sw={radiative.Rho_SW:F3})");
        }

        // --- Semantic Class Detection ---

        private string GetSemanticClass(Rhino.DocObjects.RhinoObject rhinoObject)
        {
            // Check if object has semantic class stored
            var semSet = rhinoObject.Attributes.GetUserString("mirono:type");
            // A stored "mirono:type" value wins unless it is empty or the literal "undefined". It
            // is returned exactly as stored, without case normalization.
            if (!string.IsNullOrEmpty(semSet) && semSet != "undefined")
            {
                return semSet;
            }

            // Fallback: try to infer from layer name
            var doc = RhinoDoc.ActiveDoc;
            // Reads the active document again. When there is none, no inference from the layer
            // name takes place and the generic class is returned.
            if (doc != null)
            {
                var layer = doc.Layers[rhinoObject.Attributes.LayerIndex];
                // The layer name is lowercased with the invariant culture, so the substring checks
                // below ignore case.
                var layerName = layer.Name.ToLowerInvariant();

                // The checks run in this order and the first match wins. For example, a layer
                // named "Tree_Building" lowercases to "tree_building" and returns "tree" before
                // the building check is reached.
                if (layerName.Contains("tree") || layerName.Contains("vegetation")) return "tree";
                if (layerName.Contains("building") || layerName.Contains("facade")) return "building";
                if (layerName.Contains("ground") || layerName.Contains("terrain")) return "ground";
                if (layerName.Contains("water")) return "water";
            }

            // The class used when neither the stored type nor the layer name gives a match.
            return "object"; // Generic default
        }

        // --- Physics Pack Defaults ---

        /// <summary>
        /// Apply material preset defaults to radiative properties. Only overrides when preset key exists.
        /// </summary>
        private static void ApplyMaterialDefaultsToRadiative(RadiativePropertySet target, IReadOnlyDictionary<string, string> materialDefaults)
        {
            // A key that is missing, blank or unparsable leaves the target's existing value in
            // place.
            if (materialDefaults == null)
                return;
            double v;
            if (TryGetDouble(materialDefaults, "rho_sw", out v))
                target.Rho_SW = v;
            if (TryGetDouble(materialDefaults, "epsilon_lw", out v))
                target.Epsilon_LW = v;
            if (TryGetDouble(materialDefaults, "lad_extinction_coeff", out v))
                target.LAD_ExtinctionCoeff = v;
        }

        /// <summary>
        /// Apply dictionary (from preset params or blob params) to radiative properties.
        /// </summary>
        private static void ApplyDictToRadiative(RadiativePropertySet target, IReadOnlyDictionary<string, object> presetParams)
        {
            // The parameter values can be any objects. Each is turned to text and parsed, and only
            // keys that parse overwrite the target.
            if (presetParams == null)
                return;
            double v;
            if (TryGetDoubleObj(presetParams, "rho_sw", out v))
                target.Rho_SW = v;
            if (TryGetDoubleObj(presetParams, "epsilon_lw", out v))
                target.Epsilon_LW = v;
            // The three transmittance keys can be set here, but they are overwritten later if the
            // resolved set has DeriveFromLAD and the vegetation scattering model.
            if (TryGetDoubleObj(presetParams, "tau_sw", out v))
                target.Tau_SW = v;
            if (TryGetDoubleObj(presetParams, "tau_dir", out v))
                target.Tau_Dir = v;
            if (TryGetDoubleObj(presetParams, "tau_dif", out v))
                target.Tau_Dif = v;
            if (TryGetDoubleObj(presetParams, "lad_extinction_coeff", out v))
                target.LAD_ExtinctionCoeff = v;
            // Accepts a boxed bool or the text "true", "false", "1" or "0" in any case. Other
            // values leave DeriveFromLAD unchanged.
            if (TryGetBoolObj(presetParams, "derive_from_lad", out bool db))
                target.DeriveFromLAD = db;
            // The model name is matched case-insensitively. Enum.TryParse also accepts a numeric
            // string, and a value that does not match leaves the current model in place.
            if (TryGetStringObj(presetParams, "scattering_model", out string ss) && Enum.TryParse<ScatteringModel>(ss, true, out var sm))
                target.ScatteringModel = sm;
        }

        /// <summary>
        /// Apply material preset defaults to airflow properties. roughness mapping: roughness_length is direct (m).
        /// </summary>
        private static void ApplyMaterialDefaultsToAirflow(AirflowPropertySet target, IReadOnlyDictionary<string, string> materialDefaults)
        {
            if (materialDefaults == null)
                return;
            double v;
            // The material value is taken directly as the roughness length in metres, with no
            // mapping from the preset name.
            if (TryGetDouble(materialDefaults, "roughness_length", out v))
                target.RoughnessLength = v;
            // A blank roughness_preset leaves the current preset unchanged.
            if (TryGetString(materialDefaults, "roughness_preset", out string r) && !string.IsNullOrEmpty(r))
                target.RoughnessPreset = r;
            if (TryGetDouble(materialDefaults, "lad", out v))
                target.LAD = v;
            if (TryGetDouble(materialDefaults, "cd", out v))
                target.Cd = v;
            if (TryGetDouble(materialDefaults, "porosity", out v))
                target.Porosity = v;
        }

        /// <summary>
        /// Apply dictionary to airflow properties. roughness mapping: roughness, roughness_length, roughness_preset.
        /// </summary>
        private static void ApplyDictToAirflow(AirflowPropertySet target, IReadOnlyDictionary<string, object> presetParams)
        {
            if (presetParams == null)
                return;
            double v;
            // "roughness_length" takes precedence. "roughness" is read only when roughness_length
            // is absent or unparsable, and either key writes RoughnessLength.
            if (TryGetDoubleObj(presetParams, "roughness_length", out v))
                target.RoughnessLength = v;
            else if (TryGetDoubleObj(presetParams, "roughness", out v))
                target.RoughnessLength = v;
            if (TryGetDoubleObj(presetParams, "porosity", out v))
                target.Porosity = v;
            // The same precedence applies here: "leaf_area_index" fills LAD only when "lad" is
            // missing or unparsable. Below, "drag_coefficient" fills Cd only when "cd" is missing
            // or unparsable.
            if (TryGetDoubleObj(presetParams, "lad", out v))
                target.LAD = v;
            else if (TryGetDoubleObj(presetParams, "leaf_area_index", out v))
                target.LAD = v;
            if (TryGetDoubleObj(presetParams, "cd", out v))
                target.Cd = v;
            else if (TryGetDoubleObj(presetParams, "drag_coefficient", out v))
                target.Cd = v;
            // Only a non-blank string replaces the preset, since TryGetStringObj returns false for
            // whitespace.
            if (TryGetStringObj(presetParams, "roughness_preset", out string ss))
                target.RoughnessPreset = ss ?? target.RoughnessPreset;
        }

        private static bool TryGetString(IReadOnlyDictionary<string, string> d, string key, out string value)
        {
            value = null;
            // A null dictionary, a missing key or a whitespace value all return false and leave
            // value null.
            if (d == null || !d.TryGetValue(key, out var s) || string.IsNullOrWhiteSpace(s))
                return false;
            value = s;
            return true;
        }

        /// <summary>
        /// Apply material preset defaults to thermal properties. k_thermal -> thermal_conductivity; rho_cp -> heat_capacity; thickness only if provided.
        /// </summary>
        private static void ApplyMaterialDefaultsToThermal(ThermalPropertySet target, IReadOnlyDictionary<string, string> materialDefaults)
        {
            // Unlike ApplyDictToThermal, the material defaults cannot supply h_conv. That field
            // comes only from preset params or from a serialized thermal blob.
            if (materialDefaults == null)
                return;
            double v;
            if (TryGetDouble(materialDefaults, "k_thermal", out v))
                target.ThermalConductivity = v;
            if (TryGetDouble(materialDefaults, "rho_cp", out v))
                target.HeatCapacity = v;
            if (TryGetDouble(materialDefaults, "thickness", out v))
                target.Thickness = v;
        }

        /// <summary>
        /// Apply dictionary to thermal properties.
        /// </summary>
        private static void ApplyDictToThermal(ThermalPropertySet target, IReadOnlyDictionary<string, object> presetParams)
        {
            if (presetParams == null)
                return;
            double v;
            if (TryGetDoubleObj(presetParams, "k_thermal", out v))
                target.ThermalConductivity = v;
            if (TryGetDoubleObj(presetParams, "rho_cp", out v))
                target.HeatCapacity = v;
            // This is the only source of H_Conv among the preset paths.
            if (TryGetDoubleObj(presetParams, "h_conv", out v))
                target.H_Conv = v;
            if (TryGetDoubleObj(presetParams, "thickness", out v))
                target.Thickness = v;
        }

        private static bool TryGetDouble(IReadOnlyDictionary<string, string> d, string key, out double value)
        {
            value = 0;
            if (d == null || !d.TryGetValue(key, out var s) || string.IsNullOrWhiteSpace(s))
                return false;
            // NumberStyles.Any with the invariant culture accepts signs, exponents, surrounding
            // whitespace, currency symbols and group separators. Because a comma is a group
            // separator here, "0.5" parses as 0.5 but "0,5" parses as 5.
            return double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        private static bool TryGetDoubleObj(IReadOnlyDictionary<string, object> d, string key, out double value)
        {
            value = 0;
            if (d == null || !d.TryGetValue(key, out var o) || o == null)
                return false;
            // Any non-null value is turned to text with ToString and then parsed the same way as
            // in TryGetDouble.
            var s = o.ToString();
            if (string.IsNullOrWhiteSpace(s))
                return false;
            return double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        private static bool TryGetBoolObj(IReadOnlyDictionary<string, object> d, string key, out bool value)
        {
            value = false;
            if (d == null || !d.TryGetValue(key, out var o) || o == null)
                return false;
            if (o is bool b)
            {
                value = b;
                return true;
            }
            // Trimming and lowercasing make " TRUE " and "1" both count as true. Text such as
            // "yes" returns false and leaves value false.
            var s = o.ToString()?.Trim().ToLowerInvariant();
            if (s == "true" || s == "1") { value = true; return true; }
            if (s == "false" || s == "0") { value = false; return true; }
            return false;
        }

        private static bool TryGetStringObj(IReadOnlyDictionary<string, object> d, string key, out string value)
        {
            value = null;
            if (d == null || !d.TryGetValue(key, out var o) || o == null)
                return false;
            // On blank text, value still holds that text while the method returns false. Callers
            // use value only when the method returns true.
            value = o.ToString();
            return !string.IsNullOrWhiteSpace(value);
        }

        // --- Read Object-Level Physics Packs ---
        // Physics packs (Material ⊕ Physics) take precedence over the legacy per-key fallbacks.

        private RadiativePropertySet ReadRadiativePropertiesFromObject(Rhino.DocObjects.RhinoObject rhinoObject)
        {
            // 1) Physics pack: climate:radiation (preset:radiation + params)
            var radBlob = rhinoObject.Attributes.GetUserString(MironoSemanticsSchema.GetCategoryBlobKey("climate", "radiation"));
            // The sources are tried in order and the first one that yields a set wins. A blob that
            // throws while being read is logged, and a blob with no Params is skipped; either way
            // the next source is tried.
            if (!string.IsNullOrEmpty(radBlob))
            {
                try
                {
                    var presetData = JsonSerializer.Deserialize<PresetData>(radBlob);
                    if (presetData?.Params != null)
                    {
                        // Starts from a blank set, so fields that neither the material preset nor
                        // the params set keep blank values. ApplyRadiativeOverride then skips most
                        // of those as unset.
                        var result = new RadiativePropertySet();
                        // A material_preset_id param seeds the material defaults first. The params
                        // applied next overwrite them, so explicit params win over the material
                        // preset.
                        if (presetData.Params.TryGetValue("material_preset_id", out var matId) && !string.IsNullOrWhiteSpace(matId?.ToString()))
                        {
                            var matParams = PresetRegistry.GetPresetDefaultParams("climate", matId.ToString(), "material");
                            ApplyMaterialDefaultsToRadiative(result, matParams);
                        }
                        ApplyDictToRadiative(result, presetData.Params);
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    PanelLogger.LogWarn($"PropertyResolver: Failed to deserialize climate:radiation preset: {ex.Message}");
                }
            }

            // 2) Physics pack: climate:material (preset:material → radiation seed)
            var matBlob = rhinoObject.Attributes.GetUserString(MironoSemanticsSchema.GetCategoryBlobKey("climate", "material"));
            if (!string.IsNullOrEmpty(matBlob))
            {
                try
                {
                    var presetData = JsonSerializer.Deserialize<PresetData>(matBlob);
                    if (presetData?.Params != null)
                    {
                        var result = new RadiativePropertySet();
                        // Here the blob's own PresetId names the material preset, whereas the
                        // radiation blob uses a material_preset_id param instead.
                        var matParams = PresetRegistry.GetPresetDefaultParams("climate", presetData.PresetId, "material");
                        ApplyMaterialDefaultsToRadiative(result, matParams);
                        ApplyDictToRadiative(result, presetData.Params);
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    PanelLogger.LogWarn($"PropertyResolver: Failed to deserialize climate:material preset: {ex.Message}");
                }
            }

            // 3) Per-object overrides (mirono:radiation.properties JSON blob)
            var propsJson = rhinoObject.Attributes.GetUserString("mirono:radiation.properties");
            if (!string.IsNullOrEmpty(propsJson))
            {
                // A serialized full RadiativePropertySet. Properties absent from the JSON keep the
                // values the type's constructor gives them.
                try { return JsonSerializer.Deserialize<RadiativePropertySet>(propsJson); }
                catch (Exception ex) { PanelLogger.LogWarn($"PropertyResolver: Failed to deserialize radiative properties blob: {ex.Message}"); }
            }

            // 4) Fallback: read from custom user string keys (mirono:radiation.*)
            bool hasOverride = false;
            // Maps the keys as follows: albedo_sw to Rho_SW, emissivity_lw to Epsilon_LW,
            // transmittance_sw to Tau_SW, plus tau_dir and tau_dif. Each key is parsed on its own,
            // and an unparsable key is simply ignored.
            var props = new RadiativePropertySet();
            var albedoStr = rhinoObject.Attributes.GetUserString("mirono:radiation.albedo_sw");
            // These legacy keys parse with InvariantCulture, as the preset parsers do.
            if (!string.IsNullOrEmpty(albedoStr) && double.TryParse(albedoStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double albedo)) { props.Rho_SW = albedo; hasOverride = true; }
            var emissStr = rhinoObject.Attributes.GetUserString("mirono:radiation.emissivity_lw");
            if (!string.IsNullOrEmpty(emissStr) && double.TryParse(emissStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double emiss)) { props.Epsilon_LW = emiss; hasOverride = true; }
            var tranmStr = rhinoObject.Attributes.GetUserString("mirono:radiation.transmittance_sw");
            if (!string.IsNullOrEmpty(tranmStr) && double.TryParse(tranmStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double tranm)) { props.Tau_SW = tranm; hasOverride = true; }
            var taudir = rhinoObject.Attributes.GetUserString("mirono:radiation.tau_dir");
            if (!string.IsNullOrEmpty(taudir) && double.TryParse(taudir, NumberStyles.Float, CultureInfo.InvariantCulture, out double tDir)) { props.Tau_Dir = tDir; hasOverride = true; }
            var taudif = rhinoObject.Attributes.GetUserString("mirono:radiation.tau_dif");
            if (!string.IsNullOrEmpty(taudif) && double.TryParse(taudif, NumberStyles.Float, CultureInfo.InvariantCulture, out double tDif)) { props.Tau_Dif = tDif; hasOverride = true; }
            // Returns null only when none of the five keys parsed, so the resolve step skips the
            // object level.
            return hasOverride ? props : null;
        }

        private AirflowPropertySet ReadAirflowPropertiesFromObject(Rhino.DocObjects.RhinoObject rhinoObject)
        {
            // 1) Physics pack: climate:wind (preset + representation from preset; Cd, LAD, Porosity, etc.)
            var windBlob = rhinoObject.Attributes.GetUserString(MironoSemanticsSchema.GetCategoryBlobKey("climate", "wind"));
            // Uses the same first-source-wins order as the radiative reader. A wind blob with
            // Params returns before the material blob is looked at.
            if (!string.IsNullOrEmpty(windBlob))
            {
                try
                {
                    var presetData = JsonSerializer.Deserialize<PresetData>(windBlob);
                    if (presetData?.Params != null)
                    {
                        var result = new AirflowPropertySet();
                        if (presetData.Params.TryGetValue("material_preset_id", out var matId) && !string.IsNullOrWhiteSpace(matId?.ToString()))
                        {
                            var matParams = PresetRegistry.GetPresetDefaultParams("climate", matId.ToString(), "material");
                            ApplyMaterialDefaultsToAirflow(result, matParams);
                        }
                        ApplyDictToAirflow(result, presetData.Params);
                        // The representation depends only on the preset id, compared in lowercase:
                        // "tree" gives LADField, "porous" gives PorousZone, and any other id gives
                        // SolidZone.
                        result.CFDRepresentation = presetData.PresetId.ToLowerInvariant() switch
                        {
                            "tree" => CFDRepresentation.LADField,
                            "porous" => CFDRepresentation.PorousZone,
                            _ => CFDRepresentation.SolidZone
                        };
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    PanelLogger.LogWarn($"PropertyResolver: Failed to deserialize climate:wind preset: {ex.Message}");
                }
            }

            // 2) Physics pack: climate:material (preset:material → Cd, LAD, Porosity, RoughnessLength, RoughnessPreset)
            var matBlob = rhinoObject.Attributes.GetUserString(MironoSemanticsSchema.GetCategoryBlobKey("climate", "material"));
            if (!string.IsNullOrEmpty(matBlob))
            {
                try
                {
                    var presetData = JsonSerializer.Deserialize<PresetData>(matBlob);
                    if (presetData?.Params != null)
                    {
                        // This path does not set CFDRepresentation, so it keeps the blank set's
                        // value. ApplyAirflowOverride copies that value unconditionally.
                        var result = new AirflowPropertySet();
                        var matParams = PresetRegistry.GetPresetDefaultParams("climate", presetData.PresetId, "material");
                        ApplyMaterialDefaultsToAirflow(result, matParams);
                        ApplyDictToAirflow(result, presetData.Params);
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    PanelLogger.LogWarn($"PropertyResolver: Failed to deserialize climate:material for airflow: {ex.Message}");
                }
            }

            // 3) Fallback: mirono:cfd.* legacy fields
            var roughnessPreset = rhinoObject.Attributes.GetUserString("mirono:cfd.roughnessPreset");
            var ladStr = rhinoObject.Attributes.GetUserString("mirono:cfd.LAD");
            // When neither the roughness preset key nor the LAD key exists, the object has no
            // airflow override.
            if (string.IsNullOrEmpty(roughnessPreset) && string.IsNullOrEmpty(ladStr))
            {
                return null;
            }

            var props = new AirflowPropertySet();
            bool hasOverride = false;
            if (!string.IsNullOrEmpty(roughnessPreset))
            {
                props.RoughnessPreset = roughnessPreset;
                hasOverride = true;
            }
            // An unparsable LAD with no roughness preset leaves hasOverride false, so null is
            // returned.
            if (!string.IsNullOrEmpty(ladStr) && double.TryParse(ladStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double lad))
            {
                props.LAD = lad;
                hasOverride = true;
            }

            return hasOverride ? props : null;
        }

        private ThermalPropertySet ReadThermalPropertiesFromObject(Rhino.DocObjects.RhinoObject rhinoObject, ThermalPropertySet baseProps)
        {
            // 1) Physics pack: climate:radiation or climate:material (k_thermal, rho_cp, h_conv, thickness)
            var radBlob = rhinoObject.Attributes.GetUserString(MironoSemanticsSchema.GetCategoryBlobKey("climate", "radiation"));
            // The radiation blob is also checked first for thermal values. Because it returns
            // whenever its Params are present, a material blob on the same object is not read for
            // thermal, even when the radiation params carry no thermal keys.
            if (!string.IsNullOrEmpty(radBlob))
            {
                try
                {
                    var presetData = JsonSerializer.Deserialize<PresetData>(radBlob);
                    if (presetData?.Params != null)
                    {
                        // Starts blank. ApplyThermalOverride copies conductivity, capacity, h_conv
                        // and thickness unconditionally, so any of these not supplied by the
                        // material preset or the params replace the lower-scope values with the
                        // blank set's values.
                        var result = new ThermalPropertySet();
                        if (presetData.Params.TryGetValue("material_preset_id", out var matId) && !string.IsNullOrWhiteSpace(matId?.ToString()))
                        {
                            var matParams = PresetRegistry.GetPresetDefaultParams("climate", matId.ToString(), "material");
                            ApplyMaterialDefaultsToThermal(result, matParams);
                        }
                        ApplyDictToThermal(result, presetData.Params);
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    PanelLogger.LogWarn($"PropertyResolver: Failed to deserialize climate:radiation preset for thermal: {ex.Message}");
                }
            }
            var matBlob = rhinoObject.Attributes.GetUserString(MironoSemanticsSchema.GetCategoryBlobKey("climate", "material"));
            if (!string.IsNullOrEmpty(matBlob))
            {
                try
                {
                    var presetData = JsonSerializer.Deserialize<PresetData>(matBlob);
                    if (presetData?.Params != null)
                    {
                        var result = new ThermalPropertySet();
                        // As in the radiative reader, the material blob's own PresetId selects the
                        // material preset.
                        var matParams = PresetRegistry.GetPresetDefaultParams("climate", presetData.PresetId, "material");
                        ApplyMaterialDefaultsToThermal(result, matParams);
                        ApplyDictToThermal(result, presetData.Params);
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    PanelLogger.LogWarn($"PropertyResolver: Failed to deserialize climate:material for thermal: {ex.Message}");
                }
            }

            // 2) Per-object ThermalPropertySet blob
            var thJson = rhinoObject.Attributes.GetUserString("mirono:thermal.properties");
            if (!string.IsNullOrEmpty(thJson))
            {
                // A serialized full ThermalPropertySet. Like the preset paths, its four physical
                // fields replace the lower scopes when the set is applied.
                try { return JsonSerializer.Deserialize<ThermalPropertySet>(thJson); }
                catch (Exception ex) { PanelLogger.LogWarn($"PropertyResolver: Failed to deserialize thermal properties: {ex.Message}"); }
            }

            // 3) Fallback: legacy explicit provider key + offset
            var provider = rhinoObject.Attributes.GetUserString("mirono:thermal.provider");
            var offset = rhinoObject.Attributes.GetUserString("mirono:thermal.category_offset_k");
            // A provider key with no offset still returns a set. It starts from the lower scopes,
            // so their conductivity, capacity, h_conv and thickness are kept.
            if (string.IsNullOrEmpty(provider) && string.IsNullOrEmpty(offset))
            {
                return null;
            }

            // Clones the merged lower scopes instead of starting blank, so applying this set
            // changes only the provider type and, when the offset parses, the offset.
            var th = baseProps.Clone();
            // The provider type is set to CategoryOffset whenever either key exists, even if the
            // offset is missing.
            th.ProviderType = TemperatureProviderType.CategoryOffset;
            // An unparsable offset leaves the offset inherited from the lower scopes.
            if (!string.IsNullOrEmpty(offset) && double.TryParse(offset, NumberStyles.Float, CultureInfo.InvariantCulture, out double offVal))
                th.CategoryOffset_K = offVal;
            return th;
        }

        private AcousticsPropertySet ReadAcousticsPropertiesFromObject(Rhino.DocObjects.RhinoObject rhinoObject)
        {
            var acousticsBlob = rhinoObject.Attributes.GetUserString(MironoSemanticsSchema.GetCategoryBlobKey("climate", "acoustics"));
            if (string.IsNullOrEmpty(acousticsBlob))
            {
                return null;
            }

            try
            {
                // A blob that fails to deserialize is caught below and treated as having no
                // acoustics override.
                var presetData = JsonSerializer.Deserialize<PresetData>(acousticsBlob);
                if (presetData?.Params == null)
                {
                    return null;
                }

                var result = new AcousticsPropertySet();
                // Only a non-blank source_type replaces the value that the new set starts with.
                if (TryGetStringObj(presetData.Params, "source_type", out var sourceType))
                    result.SourceType = sourceType ?? result.SourceType;
                if (TryGetDoubleObj(presetData.Params, "traffic_flow", out var flow))
                    result.TrafficFlow = flow;
                if (TryGetDoubleObj(presetData.Params, "traffic_speed", out var speed))
                    result.TrafficSpeed = speed;
                if (TryGetDoubleObj(presetData.Params, "heavy_vehicle_pct", out var heavy))
                    result.HeavyVehiclePct = heavy;
                if (TryGetDoubleObj(presetData.Params, "sound_power_lw", out var soundPowerLw))
                    result.SoundPowerLw = soundPowerLw;
                // Fields absent from the params keep the new set's values. ApplyAcousticsOverride
                // copies all five fields, so those values replace the class defaults.
                return result;
            }
            catch (Exception ex)
            {
                PanelLogger.LogWarn($"PropertyResolver: Failed to deserialize climate:acoustics preset: {ex.Message}");
                // Null tells the resolve step to keep the class defaults unchanged.
                return null;
            }
        }

        // --- Override Application Methods ---

        private RadiativePropertySet ApplyRadiativeOverride(RadiativePropertySet baseProps, RadiativePropertySet override_)
        {
            // Create a copy to avoid modifying the original
            var result = baseProps.Clone();

            // Apply override fields (only if override differs from its default)
            if (Math.Abs(override_.Rho_SW - 0.3) > 0.001) result.Rho_SW = override_.Rho_SW;
            // Rho_SW, Epsilon_LW and the three transmittances use fixed sentinels: 0.3, 0.9 and 0
            // respectively. An override equal to its sentinel counts as unset. For example, an
            // override Rho_SW of 0.3 over a base of 0.5 leaves 0.5, and no override can set
            // Tau_SW, Tau_Dir or Tau_Dif to 0.
            if (Math.Abs(override_.Tau_SW) > 0.001) result.Tau_SW = override_.Tau_SW;
            if (Math.Abs(override_.Epsilon_LW - 0.9) > 0.001) result.Epsilon_LW = override_.Epsilon_LW;
            // Likewise, an override cannot bring the scattering model back to LambertianOpaque
            // once a lower scope has changed it.
            if (override_.ScatteringModel != ScatteringModel.LambertianOpaque) result.ScatteringModel = override_.ScatteringModel;
            if (Math.Abs(override_.Tau_Dir) > 0.001) result.Tau_Dir = override_.Tau_Dir;
            if (Math.Abs(override_.Tau_Dif) > 0.001) result.Tau_Dif = override_.Tau_Dif;
            // DeriveFromLAD and LAD_ExtinctionCoeff are taken only when they differ from the
            // values of a blank set.
            var blank = new RadiativePropertySet();
            // The comparison uses the current constructor values of a new set rather than fixed
            // constants, so these two fields follow the type's own defaults.
            if (override_.DeriveFromLAD != blank.DeriveFromLAD) result.DeriveFromLAD = override_.DeriveFromLAD;
            if (Math.Abs(override_.LAD_ExtinctionCoeff - blank.LAD_ExtinctionCoeff) > 0.001) result.LAD_ExtinctionCoeff = override_.LAD_ExtinctionCoeff;

            return result;
        }

        private AirflowPropertySet ApplyAirflowOverride(AirflowPropertySet baseProps, AirflowPropertySet override_)
        {
            var result = baseProps.Clone();

            // RoughnessLength uses a tighter tolerance (0.0001) than the other numeric fields. The
            // sentinels are 0.01 for roughness length, "rough" for the preset, 1.0 for porosity, 0
            // for LAD, 0.2 for Cd and "uniform" for distribution.
            if (Math.Abs(override_.RoughnessLength - 0.01) > 0.0001) result.RoughnessLength = override_.RoughnessLength;
            if (override_.RoughnessPreset != "rough") result.RoughnessPreset = override_.RoughnessPreset;
            // The coefficient collections are taken whole when any element exceeds 0.001 in
            // magnitude. There is no merging element by element.
            if (override_.DarcyCoeff.Any(d => Math.Abs(d) > 0.001)) result.DarcyCoeff = override_.DarcyCoeff;
            if (override_.ForchheimerCoeff.Any(f => Math.Abs(f) > 0.001)) result.ForchheimerCoeff = override_.ForchheimerCoeff;
            if (Math.Abs(override_.Porosity - 1.0) > 0.001) result.Porosity = override_.Porosity;
            if (Math.Abs(override_.LAD) > 0.001) result.LAD = override_.LAD;
            if (Math.Abs(override_.Cd - 0.2) > 0.001) result.Cd = override_.Cd;
            if (override_.LADDistribution != "uniform") result.LADDistribution = override_.LADDistribution;
            // Copied without a sentinel check, so whichever scope is applied last decides the
            // representation, even if that scope never set it.
            result.CFDRepresentation = override_.CFDRepresentation;

            return result;
        }

        private ThermalPropertySet ApplyThermalOverride(ThermalPropertySet baseProps, ThermalPropertySet override_)
        {
            var result = baseProps.Clone();

            // Every field here is copied except CategoryOffset_K (only when not near zero) and
            // UserFieldKey (only when not null). The legacy provider/offset path starts its set
            // from the lower scopes, so it keeps their conductivity and capacity values.
            result.ProviderType = override_.ProviderType;
            if (Math.Abs(override_.CategoryOffset_K) > 0.001) result.CategoryOffset_K = override_.CategoryOffset_K;
            if (override_.UserFieldKey != null) result.UserFieldKey = override_.UserFieldKey;
            result.ThermalConductivity = override_.ThermalConductivity;
            result.HeatCapacity = override_.HeatCapacity;
            result.H_Conv = override_.H_Conv;
            result.Thickness = override_.Thickness;

            return result;
        }

        private AcousticsPropertySet ApplyAcousticsOverride(AcousticsPropertySet baseProps, AcousticsPropertySet override_)
        {
            var result = baseProps.Clone();
            // All five fields are copied with no sentinel checks, so an object-level set fully
            // replaces the class defaults.
            result.SourceType = override_.SourceType;
            result.TrafficFlow = override_.TrafficFlow;
            result.TrafficSpeed = override_.TrafficSpeed;
            result.HeavyVehiclePct = override_.HeavyVehiclePct;
            result.SoundPowerLw = override_.SoundPowerLw;
            return result;
        }

        // --- Scope Management (for global/layer settings) ---

        public void SetGlobalRadiativeOverride(RadiativePropertySet override_)
        {
            // Assigning null removes the global scope. Every cache is cleared, including airflow,
            // thermal and acoustics, because a radiative result can depend on airflow.
            _globalRadiativeOverride = override_;
            InvalidateCache();
        }

        public void SetLayerRadiativeOverride(string layerName, RadiativePropertySet override_)
        {
            // Adds or replaces the override under the exact layer name. ConcurrentDictionary
            // throws ArgumentNullException for a null name.
            _layerRadiativeOverrides[layerName] = override_;
            InvalidateCache();
        }

        public void ClearLayerRadiativeOverride(string layerName)
        {
            // Removing a name that has no override does nothing, but the caches are still cleared.
            _layerRadiativeOverrides.TryRemove(layerName, out _);
            InvalidateCache();
        }
    }
}
