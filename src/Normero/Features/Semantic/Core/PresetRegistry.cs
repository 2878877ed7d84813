/*
 * Builds an in-memory catalogue of parameter presets for two categories, urban and climate, on
 * every call, and answers lookups against it. Requests enter through GetPresetsForCategory, which
 * lowercases the category and hands the sub-category to a per-category dispatcher. The dispatcher
 * returns one sub-category's list or, when the sub-category is null or unrecognised, all of its
 * lists joined together. GetPreset and GetPresetDefaultParams build on that path: one filters by
 * id, the other flattens a preset's parameters into key/default pairs. No state is kept between
 * calls, so callers may modify what they receive without affecting later calls.
 * TransformPresetForGeometryType works on separate PresetData values and turns an urban 2D plot
 * into an urban 3D buildings preset for solid geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normero.Features.Semantic.Core
{
    /// <summary>
    /// Registry of preset definitions for Urban and Climate categories.
    /// Each preset defines its values and UI-required parameters with metadata.
    /// </summary>
    public static class PresetRegistry
    {
        /// <summary>
        /// Gets all available presets for the specified category and optionally sub-category.
        /// </summary>
        public static List<PresetDefinition> GetPresetsForCategory(string category, string? subCategory = null)
        {
            // Only the category is normalised here, so "Urban" and "URBAN" both reach the urban
            // arm. The sub-category is passed through unchanged and is later compared with ==,
            // which is case-sensitive; "2D" therefore counts as unknown and yields every urban
            // preset. A null category throws from ToLowerInvariant. An unknown category returns an
            // empty list rather than null, so callers can enumerate the result without a null
            // check.
            return category.ToLowerInvariant() switch
            {
                "urban" => GetUrbanPresets(subCategory),
                "climate" => GetClimatePresets(subCategory),
                _ => new List<PresetDefinition>()
            };
        }

        /// <summary>
        /// Gets all sub-categories available for the specified category.
        /// </summary>
        public static List<string> GetSubCategoriesForCategory(string category)
        {
            // Mirrors the branches of GetUrbanPresets and GetClimatePresets: each value returned
            // here is one those dispatchers recognise. The climate order matches the order in
            // which GetClimatePresets joins its lists when no sub-category is given. Nothing ties
            // this list to the dispatchers or to the SubCategories constants, so adding a
            // sub-category means updating all three by hand. Unknown categories give an empty
            // list; a null category throws.
            return category.ToLowerInvariant() switch
            {
                "urban" => new List<string> { "2d", "3d" },
                "climate" => new List<string> { "material", "radiation", "wind", "acoustics" },
                _ => new List<string>()
            };
        }

        /// <summary>
        /// Gets a specific preset by ID.
        /// </summary>
        public static PresetDefinition? GetPreset(string category, string presetId, string? subCategory = null)
        {
            // Builds the whole list for the category, then takes the first preset whose Id matches
            // by case-sensitive ordinal equality, or null if none does. Ids are unique only within
            // a sub-category. With a null sub-category, the climate ids concrete_light,
            // asphalt_dark, grass_lawn and glass_clear exist in both material and radiation, and
            // material is added first. So GetPreset("climate", "glass_clear") returns the material
            // definition, while passing "radiation" reaches the one with tau_sw and
            // scattering_model.
            return GetPresetsForCategory(category, subCategory)
                .FirstOrDefault(p => p.Id == presetId);
        }

        /// <summary>
        /// Gets the default parameter values for a preset.
        /// </summary>
        public static Dictionary<string, string> GetPresetDefaultParams(string category, string presetId, string? subCategory = null)
        {
            // Resolves the preset through GetPreset, so the same case rules apply here, and so
            // does the first-match choice between duplicate ids when no sub-category is given.
            var preset = GetPreset(category, presetId, subCategory);
            // Covers both an unknown id or category and a preset whose Parameters list is null.
            // The caller gets an empty dictionary in either case, never null.
            if (preset?.Parameters == null)
            {
                // This empty dictionary uses the default case-sensitive comparer, unlike the one
                // built below. The difference only shows if the caller adds keys to it and then
                // looks them up with different casing.
                return new Dictionary<string, string>();
            }

            // Keys are compared ignoring case, so a caller reading defaults["Road_Width"] gets the
            // road_width entry. The dictionary is filled in the order of the preset's Parameters
            // list.
            var defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Every parameter contributes exactly one key, including computed, read-only ones; the
            // result is not limited to editable values.
            foreach (var parameter in preset.Parameters)
            {
                // Uses the indexer rather than Add, so keys that match ignoring case do not throw;
                // the later parameter overwrites the earlier one. Parameters without a
                // DefaultValue still get an entry, with an empty string. Examples are the computed
                // plot metrics such as compactness, gfa and far, and district_name. For the plots
                // preset this means building_height maps to an empty string, not a number.
                defaults[parameter.Key] = parameter.DefaultValue ?? "";
            }

            // The result holds only strings. A numeric default such as "7.0" for road_width, or
            // the JSON text "[]" for typology_breakdown, is left for the caller to parse.
            return defaults;
        }

        /// <summary>
        /// Gets all available categories.
        /// </summary>
        public static List<string> GetAllCategories()
        {
            // Returns a new list on each call, holding the same two lowercase values that the two
            // category switches match and that the Categories constants hold, so any entry can be
            // passed straight back into those methods.
            return new List<string> { "urban", "climate" };
        }

        /// <summary>
        /// Transforms a preset from one geometry type to another.
        /// For example, converts a 2D plot preset to a 3D building preset.
        /// </summary>
        /// <param name="sourcePreset">The source preset to transform</param>
        /// <param name="targetGeometryType">The target geometry type the preset will be applied to</param>
        /// <returns>A transformed preset, or null if no transformation is applicable</returns>
        public static PresetData? TransformPresetForGeometryType(PresetData sourcePreset, MironoGeometryKind targetGeometryType)
        {
            // A null source preset or a null parameter dictionary returns null, the same value
            // used below for "no transformation applies", so callers cannot tell the two apart
            // from the result. The category, sub-category and preset-id checks that follow ignore
            // case, so a source with CategoryId "Urban" and PresetId "Plots" still converts.
            if (sourcePreset?.Params == null)
            {
                // Returning here avoids copying a null dictionary, which the Dictionary
                // constructor below would reject.
                return null;
            }

            // Urban 2D Plots -> Urban 3D Buildings transformation
            if (string.Equals(sourcePreset.CategoryId, "urban", StringComparison.OrdinalIgnoreCase)
                && string.Equals(sourcePreset.SubCategory, "2d", StringComparison.OrdinalIgnoreCase)
                && string.Equals(sourcePreset.PresetId, "plots", StringComparison.OrdinalIgnoreCase))
            {
                // Check if applying to 3D buildings geometry
                if (targetGeometryType == MironoGeometryKind.Brep || targetGeometryType == MironoGeometryKind.Mesh)
                {
                    // Transform to 3D building preset using Urban 2D Plot metrics
                    var buildingParams = new Dictionary<string, object>(sourcePreset.Params);
                    
                    // Ensure we have a building height parameter for 3D
                    if (!buildingParams.ContainsKey("building_height"))
                    {
                        // Default building height if not specified
                        buildingParams["building_height"] = 9.0; // 3 floors × 3m each
                    }

                    // The new preset carries the copied dictionary, so adding building_height does
                    // not touch sourcePreset.Params; the values inside are shared references. Meta
                    // is assigned by reference, so source and result point at the same object. The
                    // copy uses the default case-sensitive key comparer, so the building_height
                    // check above recognises only that exact spelling. A key present with any
                    // value, including the empty string GetPresetDefaultParams gives the plots
                    // preset's computed building_height, is kept and not replaced. When 9.0 is
                    // added, it is stored as a double whatever type the other values have.
                    return new PresetData
                    {
                        PresetId = "buildings",
                        CategoryId = "urban",
                        SubCategory = "3d",
                        Params = buildingParams,
                        Meta = sourcePreset.Meta
                    };
                }
            }

            // Reached in every other case: a source that is not the urban 2D plots preset, or a
            // plots source aimed at any geometry kind other than Brep or Mesh. That includes
            // Curve, Surface and Extrusion, even though the buildings preset lists Extrusion among
            // its applicable types.
            return null;
        }

        // ========== Climate Category Presets ==========

        private static List<PresetDefinition> GetClimatePresets(string? subCategory)
        {
            // If subCategory is specified, return only presets for that subcategory
            if (subCategory == "material")
            {
                // Sub-categories are compared with ==, an ordinal case-sensitive comparison. Only
                // the exact lowercase values from SubCategories select a single list; anything
                // else, such as null, "Wind" or a misspelling, falls through to the combined list
                // below instead of producing an error or an empty list.
                return GetMaterialPresets();
            }

            // Same exact-match rule as for material; the branch order does not matter because each
            // value can match only one branch.
            if (subCategory == "wind")
            {
                // Wind presets refer to materials only by the string in material_preset_id; no
                // lookup into the material list happens at this point.
                return GetWindPresets();
            }

            // Radiation presets repeat material values inline instead of reading them from
            // GetMaterialPresets.
            if (subCategory == "radiation")
            {
                // Because the values are copied inline, a change to a material's albedo or thermal
                // values must be repeated in the matching radiation entry to keep the two lists in
                // agreement.
                return GetRadiationPresets();
            }

            // Acoustics is the last recognised value; any other string goes on to the combined
            // list.
            if (subCategory == "acoustics")
            {
                // Acoustics presets do not use the material helpers and carry only source and
                // emission parameters.
                return GetAcousticsPresets();
            }

            // If no sub-category, return presets from all subcategories
            var allPresets = new List<PresetDefinition>();
            // The lists are joined in the order material, radiation, wind, acoustics, matching
            // GetSubCategoriesForCategory. This order decides which definition GetPreset returns
            // for ids defined in more than one sub-category: material entries come first, so they
            // win over radiation entries with the same id.
            allPresets.AddRange(GetMaterialPresets());
            // Radiation follows material, so its four ids that repeat material ids can only be
            // reached by passing "radiation" explicitly.
            allPresets.AddRange(GetRadiationPresets());
            // Wind ids (blocks, porous, tree) do not repeat any other climate id, so their
            // position in the joined list does not affect lookups.
            allPresets.AddRange(GetWindPresets());
            // Acoustics ids (road, rail, point_source) are also unique within climate.
            allPresets.AddRange(GetAcousticsPresets());

            // The combined list can contain several presets with the same Id. Code that keys
            // presets by Id alone must pass a sub-category or allow for repeats.
            return allPresets;
        }

        /// <summary>
        /// Returns fifteen surface and vegetation materials, built fresh on each call. Every
        /// parameter list comes from MaterialParamList or MaterialParamListVegetation. Their
        /// positional arguments are albedo, emissivity, thermal conductivity, volumetric heat
        /// capacity and thickness, plus leaf area density for vegetation. A null argument falls
        /// back to the helper's own default instead of leaving the value empty.
        /// </summary>
        private static List<PresetDefinition> GetMaterialPresets()
        {
            // The ids in this list are what the material_preset_id parameters of the radiation and
            // wind presets name. Renaming an id here leaves those string defaults naming an id
            // that no longer exists in this list.
            return new List<PresetDefinition>
            {
                // Urban Materials
                new PresetDefinition
                {
                    // Trace for this entry: MaterialParamList("0.35", null, "1.4", "2000000",
                    // null) gives rho_sw 0.35, epsilon_lw 0.90 (fallback), k_thermal 1.4, rho_cp
                    // 2000000 and thickness 0.1 (fallback). The fixed values h_conv 10.0,
                    // roughness_length 0.01 and roughness_preset rough are added on top. The
                    // radiation concrete_light preset repeats the same five numbers. Further down,
                    // the glass entries pass 0.01 as thickness, and the metals pass 50 for
                    // k_thermal, above its 0.01 minimum.
                    Id = "concrete_light",
                    Category = "climate",
                    SubCategory = "material",
                    Name = "Light Concrete",
                    Description = "Light colored concrete; shared by radiation, thermal, wind",
                    Parameters = MaterialParamList("0.35", null, "1.4", "2000000", null)
                },
                new PresetDefinition
                {
                    Id = "concrete_dark",
                    Category = "climate",
                    SubCategory = "material",
                    Name = "Dark Concrete",
                    Description = "Dark or weathered concrete",
                    Parameters = MaterialParamList("0.22", null, "1.4", null, null)
                },
                new PresetDefinition
                {
                    Id = "asphalt_dark",
                    Category = "climate",
                    SubCategory = "material",
                    Name = "Dark Asphalt",
                    Description = "Typical asphalt pavement",
                    Parameters = MaterialParamList("0.10", "0.93", "0.75", "1500000", null)
                },
                new PresetDefinition
                {
                    Id = "brick_red",
                    Category = "climate",
                    SubCategory = "material",
                    Name = "Red Brick",
                    Description = "Red brick masonry",
                    Parameters = MaterialParamList("0.28", null, "0.72", null, null)
                },
                new PresetDefinition
                {
                    Id = "brick_light",
                    Category = "climate",
                    SubCategory = "material",
                    Name = "Light Brick",
                    Description = "Light or sand-colored brick",
                    Parameters = MaterialParamList("0.40", null, "0.72", null, null)
                },
                new PresetDefinition
                {
                    Id = "glass_clear",
                    Category = "climate",
                    SubCategory = "material",
                    Name = "Clear Glass",
                    Description = "Clear architectural glass",
                    Parameters = MaterialParamList("0.10", null, "1.0", null, "0.01")
                },
                new PresetDefinition
                {
                    Id = "glass_tinted",
                    Category = "climate",
                    SubCategory = "material",
                    Name = "Tinted Glass",
                    Description = "Tinted or reflective glass",
                    Parameters = MaterialParamList("0.25", null, "1.0", null, "0.01")
                },
                // Vegetation Materials
                new PresetDefinition
                {
                    Id = "tree_deciduous",
                    Category = "climate",
                    SubCategory = "material",
                    Name = "Deciduous Tree",
                    Description = "Deciduous tree canopy; shared LAD and extinction for wind and radiation",
                    Parameters = MaterialParamListVegetation("0.15", "0.98", "0.2", "800000", "0.5", "0.5")
                },
                new PresetDefinition
                {
                    Id = "tree_evergreen",
                    Category = "climate",
                    SubCategory = "material",
                    Name = "Evergreen Tree",
                    Description = "Evergreen tree canopy",
                    Parameters = MaterialParamListVegetation("0.12", "0.98", "0.2", null, null, "0.6")
                },
                new PresetDefinition
                {
                    Id = "tree_palm",
                    Category = "climate",
                    SubCategory = "material",
                    Name = "Palm",
                    Description = "Palm or sparse canopy",
                    Parameters = MaterialParamListVegetation("0.18", null, null, null, null, "0.25")
                },
                new PresetDefinition
                {
                    Id = "shrub",
                    Category = "climate",
                    SubCategory = "material",
                    Name = "Shrub",
                    Description = "Shrub or low vegetation",
                    Parameters = MaterialParamListVegetation("0.18", null, null, null, null, "0.35")
                },
                new PresetDefinition
                {
                    Id = "grass_lawn",
                    Category = "climate",
                    SubCategory = "material",
                    Name = "Grass Lawn",
                    Description = "Lawn or grass surface",
                    Parameters = MaterialParamList("0.22", "0.95", "0.5", "1200000", "0.5")
                },
                new PresetDefinition
                {
                    Id = "water_surface",
                    Category = "climate",
                    SubCategory = "material",
                    Name = "Water Surface",
                    Description = "Water body surface",
                    Parameters = MaterialParamList("0.06", "0.98", "0.6", "4200000", null)
                },
                new PresetDefinition
                {
                    Id = "metal_galvanized",
                    Category = "climate",
                    SubCategory = "material",
                    Name = "Galvanized Metal",
                    Description = "Galvanized or light metal",
                    Parameters = MaterialParamList("0.40", "0.25", "50", null, null)
                },
                new PresetDefinition
                {
                    Id = "metal_oxidized",
                    Category = "climate",
                    SubCategory = "material",
                    Name = "Oxidized Metal",
                    Description = "Weathered or oxidized metal",
                    Parameters = MaterialParamList("0.30", "0.65", "50", null, null)
                }
            };
        }

        /// <summary>
        /// Builds the eight shared material parameters in a fixed order: rho_sw, epsilon_lw,
        /// k_thermal, rho_cp, h_conv, thickness, roughness_length, roughness_preset. Only the first
        /// five vary per call; h_conv, roughness_length and roughness_preset always get the same
        /// defaults. rho_sw takes its fallback from the signature, so that fallback applies only
        /// when the argument is omitted. The other four arguments fall back inside the body
        /// whenever they are null.
        /// </summary>
        private static List<ParameterDefinition> MaterialParamList(
            string rho_sw = "0.30",
            string? epsilon_lw = null,
            string? k_thermal = null,
            string? rho_cp = null,
            string? thickness = null)
        {
            // A new list on each call, so MaterialParamListVegetation can append to it without
            // changing any other preset's parameters.
            var list = new List<ParameterDefinition>();
            // Albedo is kept within 0–1 and has no units. The value passed in lands here
            // unchanged, for example 0.10 for dark asphalt or 0.06 for a water surface.
            list.Add(new ParameterDefinition
            {
                Key = "rho_sw",
                Name = "Albedo (ρ_sw)",
                Type = ParameterType.Number,
                DefaultValue = rho_sw,
                Validation = new ValidationRules { MinValue = 0, MaxValue = 1 }
            });
            // Falls back to 0.90 when the caller passes null. Six of the direct calls do so: both
            // concretes, both bricks and both glasses. The vegetation helper always passes a value
            // here, 0.98 unless told otherwise.
            list.Add(new ParameterDefinition
            {
                Key = "epsilon_lw",
                Name = "Emissivity (ε_lw)",
                Type = ParameterType.Number,
                DefaultValue = epsilon_lw ?? "0.90",
                Validation = new ValidationRules { MinValue = 0, MaxValue = 1 }
            });
            // Conductivity falls back to 1.4 W/m·K, and the 0.01 minimum excludes zero. The
            // vegetation helper always supplies a value here, so canopies get 0.2 rather than 1.4
            // unless they pass something else.
            list.Add(new ParameterDefinition
            {
                Key = "k_thermal",
                Name = "Thermal Conductivity (k)",
                Type = ParameterType.Number,
                DefaultValue = k_thermal ?? "1.4",
                Validation = new ValidationRules { MinValue = 0.01, Units = "W/m·K" }
            });
            // Volumetric heat capacity falls back to 2000000 J/m³·K, with a minimum of 1000. Dark
            // concrete, both bricks, both glasses and both metals pass null and end up with that
            // fallback, the same value light concrete passes explicitly.
            list.Add(new ParameterDefinition
            {
                Key = "rho_cp",
                Name = "Volumetric Heat Capacity",
                Type = ParameterType.Number,
                DefaultValue = rho_cp ?? "2000000",
                Validation = new ValidationRules { MinValue = 1000, Units = "J/m³·K" }
            });
            // Not an argument of the helper, so every material built here, vegetation included,
            // gets 10.0 W/m²·K. A material with a different convection coefficient would need its
            // value edited after the list is built.
            list.Add(new ParameterDefinition
            {
                Key = "h_conv",
                Name = "Convection Coefficient",
                Type = ParameterType.Number,
                DefaultValue = "10.0",
                Validation = new ValidationRules { MinValue = 0.1, Units = "W/m²·K" }
            });
            // Listed after h_conv even though thickness is the helper's fifth argument. Callers
            // walking Parameters see list order, not argument order. The fallback is 0.1 m and the
            // minimum 0.001 m.
            list.Add(new ParameterDefinition
            {
                Key = "thickness",
                Name = "Surface Thickness",
                Type = ParameterType.Number,
                DefaultValue = thickness ?? "0.1",
                Validation = new ValidationRules { MinValue = 0.001, Units = "m" }
            });
            // Fixed at 0.01 m for every material and bounded to 0–0.5 m, the same default and
            // range as the wind blocks preset's own roughness_length.
            list.Add(new ParameterDefinition
            {
                Key = "roughness_length",
                Name = "Roughness Length",
                Type = ParameterType.Number,
                DefaultValue = "0.01",
                Validation = new ValidationRules { MinValue = 0, MaxValue = 0.5, Units = "m" }
            });
            // A five-way enum that always defaults to rough. No Validation object is set, so only
            // EnumOptions limits the value.
            list.Add(new ParameterDefinition
            {
                Key = "roughness_preset",
                Name = "Roughness Preset",
                Type = ParameterType.Enum,
                DefaultValue = "rough",
                EnumOptions = new[] { "smooth", "polished", "rough", "very_rough", "extreme" }
            });
            // Returns eight parameters; vegetation materials end up with twelve after
            // MaterialParamListVegetation appends four more.
            return list;
        }

        /// <summary>Material parameters for vegetation (canopy): shared LAD and extinction for wind, radiation; per-sim LI via ground density.</summary>
        private static List<ParameterDefinition> MaterialParamListVegetation(
            string rho_sw = "0.15",
            string? epsilon_lw = null,
            string? k_thermal = null,
            string? rho_cp = null,
            string? thickness = null,
            string? lad = null)
        {
            // Fills in vegetation fallbacks before delegating: emissivity 0.98, conductivity 0.2,
            // heat capacity 800000 and thickness 0.5. MaterialParamList's own fallbacks therefore
            // never apply to vegetation. Trace for tree_palm ("0.18", null, null, null, null,
            // "0.25"): rho_sw 0.18, epsilon_lw 0.98, k_thermal 0.2, rho_cp 800000, thickness 0.5,
            // then lad 0.25 below. tree_deciduous passes exactly the fallback values, so its list
            // matches a call with every argument omitted.
            var list = MaterialParamList(rho_sw, epsilon_lw ?? "0.98", k_thermal ?? "0.2", rho_cp ?? "800000", thickness ?? "0.5");
            // Leaf area density falls back to 0.5 m²/m³ and is bounded to 0–5. Evergreen passes
            // 0.6, palm 0.25 and shrub 0.35.
            list.Add(new ParameterDefinition
            {
                Key = "lad",
                Name = "Leaf Area Density (LAD)",
                Type = ParameterType.Number,
                DefaultValue = lad ?? "0.5",
                Validation = new ValidationRules { MinValue = 0, MaxValue = 5, Units = "m²/m³" }
            });
            // Every vegetation material gets 0.5 here, because the helper has no argument for it;
            // the allowed range is 0.1–2.0.
            list.Add(new ParameterDefinition
            {
                Key = "lad_extinction_coeff",
                Name = "LAD Extinction Coefficient",
                Type = ParameterType.Number,
                DefaultValue = "0.5",
                Validation = new ValidationRules { MinValue = 0.1, MaxValue = 2.0 }
            });
            // Drag is fixed at 0.20 for every canopy, with range 0–2.0. The key is cd, while the
            // urban 3D trees preset stores its own 0.20 under drag_coefficient, so code reading by
            // key treats them as different values.
            list.Add(new ParameterDefinition
            {
                Key = "cd",
                Name = "Drag Coefficient",
                Type = ParameterType.Number,
                DefaultValue = "0.20",
                Validation = new ValidationRules { MinValue = 0, MaxValue = 2.0 }
            });
            // Porosity is fixed at 0.85 for vegetation, range 0–1. The wind porous preset and the
            // urban 3D porous preset each default their own porosity to 0.5 instead.
            list.Add(new ParameterDefinition
            {
                Key = "porosity",
                Name = "Porosity",
                Type = ParameterType.Number,
                DefaultValue = "0.85",
                Validation = new ValidationRules { MinValue = 0, MaxValue = 1.0 }
            });
            // Twelve parameters: the eight shared ones followed by lad, lad_extinction_coeff, cd
            // and porosity, in that order.
            return list;
        }

        /// <summary>
        /// Three noise sources: road, rail and point. Each carries a source_type enum whose default
        /// matches the preset's own kind. Unlike the material list, these presets set
        /// ApplicableGeometryTypes: the line sources accept Curve and Brep, and the point source
        /// also accepts Point.
        /// </summary>
        private static List<PresetDefinition> GetAcousticsPresets()
        {
            // A new list on each call, filled in the order the presets are added below.
            var presets = new List<PresetDefinition>();

            // The road source has editable flow (0–1000000 veh/h, default 1000), speed (0–130
            // km/h, default 50) and heavy-vehicle share (0–100 %, default 5). sound_power_lw is
            // flagged IsComputed with a default of 100 and no range. The urban 2D roads preset
            // carries these same four acoustic keys with identical defaults and ranges.
            presets.Add(new PresetDefinition
            {
                Id = "road",
                Category = "climate",
                SubCategory = "acoustics",
                Name = "Road (Line Source)",
                Description = "Road traffic noise source (Nord2000)",
                ApplicableGeometryTypes = new List<MironoGeometryKind> { MironoGeometryKind.Curve, MironoGeometryKind.Brep },
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition
                    {
                        // All three acoustics presets offer the same three options and differ only
                        // in the default. A preset chosen as road can therefore still have its
                        // source_type changed to rail or point.
                        Key = "source_type",
                        Name = "Source Type",
                        Type = ParameterType.Enum,
                        DefaultValue = "road",
                        EnumOptions = new[] { "road", "rail", "point" }
                    },
                    new ParameterDefinition
                    {
                        Key = "traffic_flow",
                        Name = "Traffic Flow",
                        Type = ParameterType.Number,
                        DefaultValue = "1000",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 1000000, Units = "veh/h" }
                    },
                    new ParameterDefinition
                    {
                        Key = "traffic_speed",
                        Name = "Traffic Speed",
                        Type = ParameterType.Number,
                        DefaultValue = "50",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 130, Units = "km/h" }
                    },
                    new ParameterDefinition
                    {
                        Key = "heavy_vehicle_pct",
                        Name = "Heavy Vehicle %",
                        Type = ParameterType.Number,
                        DefaultValue = "5",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 100, Units = "%" }
                    },
                    new ParameterDefinition
                    {
                        Key = "sound_power_lw",
                        Name = "Sound Power (Lw dB)",
                        Type = ParameterType.Number,
                        DefaultValue = "100",
                        IsComputed = true,
                        ComputedDescription = "Estimated from flow/speed (Nord2000)"
                    }
                }
            });

            // Rail reuses the keys traffic_flow and traffic_speed with rail meanings: trains per
            // hour (default 4, no upper bound) and speed capped at 300 km/h instead of the road's
            // 130. There is no heavy_vehicle_pct, so code reading that key finds nothing for a
            // rail source. sound_power_lw is again computed, defaulting to 95.
            presets.Add(new PresetDefinition
            {
                Id = "rail",
                Category = "climate",
                SubCategory = "acoustics",
                Name = "Rail (Line Source)",
                Description = "Railway noise source",
                ApplicableGeometryTypes = new List<MironoGeometryKind> { MironoGeometryKind.Curve, MironoGeometryKind.Brep },
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition
                    {
                        // Defaults to rail; the options are the same list as on the road preset.
                        Key = "source_type",
                        Name = "Source Type",
                        Type = ParameterType.Enum,
                        DefaultValue = "rail",
                        EnumOptions = new[] { "road", "rail", "point" }
                    },
                    new ParameterDefinition
                    {
                        Key = "traffic_flow",
                        Name = "Trains per hour",
                        Type = ParameterType.Number,
                        DefaultValue = "4",
                        Validation = new ValidationRules { MinValue = 0, Units = "1/h" }
                    },
                    new ParameterDefinition
                    {
                        Key = "traffic_speed",
                        Name = "Speed",
                        Type = ParameterType.Number,
                        DefaultValue = "80",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 300, Units = "km/h" }
                    },
                    new ParameterDefinition
                    {
                        Key = "sound_power_lw",
                        Name = "Sound Power (Lw dB)",
                        Type = ParameterType.Number,
                        DefaultValue = "95",
                        IsComputed = true,
                        ComputedDescription = "From rail type and speed"
                    }
                }
            });

            // The point source accepts Point geometry as well as Curve and Brep, and keeps only
            // source_type and sound_power_lw.
            presets.Add(new PresetDefinition
            {
                Id = "point_source",
                Category = "climate",
                SubCategory = "acoustics",
                Name = "Point Source",
                Description = "Point noise source (HVAC, equipment)",
                ApplicableGeometryTypes = new List<MironoGeometryKind> { MironoGeometryKind.Point, MironoGeometryKind.Curve, MironoGeometryKind.Brep },
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition
                    {
                        // Here sound_power_lw is an ordinary editable value (default 85 dB, range
                        // 0–120) rather than a computed one; this preset has no flow or speed
                        // parameters beside it.
                        Key = "source_type",
                        Name = "Source Type",
                        Type = ParameterType.Enum,
                        DefaultValue = "point",
                        EnumOptions = new[] { "road", "rail", "point" }
                    },
                    new ParameterDefinition
                    {
                        Key = "sound_power_lw",
                        Name = "Sound Power (Lw dB)",
                        Type = ParameterType.Number,
                        DefaultValue = "85",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 120, Units = "dB" }
                    }
                }
            });

            // Returned in the order road, rail, point_source; all three ids are unique within
            // acoustics.
            return presets;
        }

        /// <summary>
        /// Five radiation presets. Each names a material through material_preset_id and also
        /// repeats that material's values inline, so GetPresetDefaultParams returns usable numbers
        /// without consulting GetMaterialPresets. The inline numbers currently equal the named
        /// materials' values; asphalt_dark, for example, has 0.10, 0.93, 0.75, 1500000 and 0.1 in
        /// both lists. Nothing links the two, so editing a material changes only the material
        /// entry.
        /// </summary>
        private static List<PresetDefinition> GetRadiationPresets()
        {
            // A new list on each call, in the order the five presets are added below.
            var presets = new List<PresetDefinition>();

            // Unlike the material version, albedo and emissivity carry no Validation range here;
            // only the four thermal parameters do. scattering_model is opaque for concrete,
            // asphalt and lawn, glass for clear glass and porous_vegetation for the canopy.
            presets.Add(new PresetDefinition
            {
                Id = "concrete_light",
                Category = "climate",
                SubCategory = "radiation",
                Name = "Light Concrete",
                Description = "Light colored concrete; references climate:material for shared properties",
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition { Key = "material_preset_id", Name = "Material Preset", Type = ParameterType.String, DefaultValue = "concrete_light" },
                    new ParameterDefinition { Key = "rho_sw", Name = "Albedo (ρ_sw)", Type = ParameterType.Number, DefaultValue = "0.35" },
                    new ParameterDefinition { Key = "epsilon_lw", Name = "Emissivity (ε_lw)", Type = ParameterType.Number, DefaultValue = "0.90" },
                    new ParameterDefinition { Key = "scattering_model", Name = "Scattering Model", Type = ParameterType.Enum, DefaultValue = "opaque", EnumOptions = new[] { "opaque", "glass", "porous_vegetation" } },
                    new ParameterDefinition { Key = "k_thermal", Name = "Thermal Conductivity (k)", Type = ParameterType.Number, DefaultValue = "1.4", Validation = new ValidationRules { MinValue = 0.01, Units = "W/m·K" } },
                    new ParameterDefinition { Key = "rho_cp", Name = "Volumetric Heat Capacity", Type = ParameterType.Number, DefaultValue = "2000000", Validation = new ValidationRules { MinValue = 1000, Units = "J/m³·K" } },
                    new ParameterDefinition { Key = "h_conv", Name = "Convection Coefficient", Type = ParameterType.Number, DefaultValue = "10.0", Validation = new ValidationRules { MinValue = 0.1, Units = "W/m²·K" } },
                    new ParameterDefinition { Key = "thickness", Name = "Surface Thickness", Type = ParameterType.Number, DefaultValue = "0.1", Validation = new ValidationRules { MinValue = 0.001, Units = "m" } }
                }
            });

            // Same eight keys in the same order as concrete_light, differing only in values. No
            // radiation preset carries roughness_length or roughness_preset.
            presets.Add(new PresetDefinition
            {
                Id = "asphalt_dark",
                Category = "climate",
                SubCategory = "radiation",
                Name = "Dark Asphalt",
                Description = "Dark asphalt; references climate:material",
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition { Key = "material_preset_id", Name = "Material Preset", Type = ParameterType.String, DefaultValue = "asphalt_dark" },
                    new ParameterDefinition { Key = "rho_sw", Name = "Albedo (ρ_sw)", Type = ParameterType.Number, DefaultValue = "0.10" },
                    new ParameterDefinition { Key = "epsilon_lw", Name = "Emissivity (ε_lw)", Type = ParameterType.Number, DefaultValue = "0.93" },
                    new ParameterDefinition { Key = "scattering_model", Name = "Scattering Model", Type = ParameterType.Enum, DefaultValue = "opaque", EnumOptions = new[] { "opaque", "glass", "porous_vegetation" } },
                    new ParameterDefinition { Key = "k_thermal", Name = "Thermal Conductivity (k)", Type = ParameterType.Number, DefaultValue = "0.75", Validation = new ValidationRules { MinValue = 0.01, Units = "W/m·K" } },
                    new ParameterDefinition { Key = "rho_cp", Name = "Volumetric Heat Capacity", Type = ParameterType.Number, DefaultValue = "1500000", Validation = new ValidationRules { MinValue = 1000, Units = "J/m³·K" } },
                    new ParameterDefinition { Key = "h_conv", Name = "Convection Coefficient", Type = ParameterType.Number, DefaultValue = "10.0", Validation = new ValidationRules { MinValue = 0.1, Units = "W/m²·K" } },
                    new ParameterDefinition { Key = "thickness", Name = "Surface Thickness", Type = ParameterType.Number, DefaultValue = "0.1", Validation = new ValidationRules { MinValue = 0.001, Units = "m" } }
                }
            });

            // Lawn is modelled as opaque with 0.5 m thickness, the same values as the grass_lawn
            // material, including emissivity 0.95 and heat capacity 1200000.
            presets.Add(new PresetDefinition
            {
                Id = "grass_lawn",
                Category = "climate",
                SubCategory = "radiation",
                Name = "Grass Lawn",
                Description = "Lawn grass; references climate:material",
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition { Key = "material_preset_id", Name = "Material Preset", Type = ParameterType.String, DefaultValue = "grass_lawn" },
                    new ParameterDefinition { Key = "rho_sw", Name = "Albedo (ρ_sw)", Type = ParameterType.Number, DefaultValue = "0.22" },
                    new ParameterDefinition { Key = "epsilon_lw", Name = "Emissivity (ε_lw)", Type = ParameterType.Number, DefaultValue = "0.95" },
                    new ParameterDefinition { Key = "scattering_model", Name = "Scattering Model", Type = ParameterType.Enum, DefaultValue = "opaque", EnumOptions = new[] { "opaque", "glass", "porous_vegetation" } },
                    new ParameterDefinition { Key = "k_thermal", Name = "Thermal Conductivity (k)", Type = ParameterType.Number, DefaultValue = "0.5", Validation = new ValidationRules { MinValue = 0.01, Units = "W/m·K" } },
                    new ParameterDefinition { Key = "rho_cp", Name = "Volumetric Heat Capacity", Type = ParameterType.Number, DefaultValue = "1200000", Validation = new ValidationRules { MinValue = 1000, Units = "J/m³·K" } },
                    new ParameterDefinition { Key = "h_conv", Name = "Convection Coefficient", Type = ParameterType.Number, DefaultValue = "10.0", Validation = new ValidationRules { MinValue = 0.1, Units = "W/m²·K" } },
                    new ParameterDefinition { Key = "thickness", Name = "Surface Thickness", Type = ParameterType.Number, DefaultValue = "0.5", Validation = new ValidationRules { MinValue = 0.001, Units = "m" } }
                }
            });

            // The only radiation preset whose id differs from its material id: tree_dense names
            // tree_deciduous. It adds three transmittances, tau_sw 0.15, tau_dir 0.15 and tau_dif
            // 0.25, between scattering_model and the thermal block, for eleven parameters in all.
            // Its thermal numbers match the deciduous material: 0.2, 800000 and 0.5 m.
            presets.Add(new PresetDefinition
            {
                Id = "tree_dense",
                Category = "climate",
                SubCategory = "radiation",
                Name = "Dense Tree Canopy",
                Description = "Dense vegetation; references climate:material (tree_deciduous)",
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition { Key = "material_preset_id", Name = "Material Preset", Type = ParameterType.String, DefaultValue = "tree_deciduous" },
                    new ParameterDefinition { Key = "rho_sw", Name = "Albedo (ρ_sw)", Type = ParameterType.Number, DefaultValue = "0.15" },
                    new ParameterDefinition { Key = "epsilon_lw", Name = "Emissivity (ε_lw)", Type = ParameterType.Number, DefaultValue = "0.98" },
                    new ParameterDefinition { Key = "scattering_model", Name = "Scattering Model", Type = ParameterType.Enum, DefaultValue = "porous_vegetation", EnumOptions = new[] { "opaque", "glass", "porous_vegetation" } },
                    new ParameterDefinition { Key = "tau_sw", Name = "Transmittance (τ_sw)", Type = ParameterType.Number, DefaultValue = "0.15" },
                    new ParameterDefinition { Key = "tau_dir", Name = "Direct Transmittance", Type = ParameterType.Number, DefaultValue = "0.15" },
                    new ParameterDefinition { Key = "tau_dif", Name = "Diffuse Transmittance", Type = ParameterType.Number, DefaultValue = "0.25" },
                    new ParameterDefinition { Key = "k_thermal", Name = "Thermal Conductivity (k)", Type = ParameterType.Number, DefaultValue = "0.2", Validation = new ValidationRules { MinValue = 0.01, Units = "W/m·K" } },
                    new ParameterDefinition { Key = "rho_cp", Name = "Volumetric Heat Capacity", Type = ParameterType.Number, DefaultValue = "800000", Validation = new ValidationRules { MinValue = 1000, Units = "J/m³·K" } },
                    new ParameterDefinition { Key = "h_conv", Name = "Convection Coefficient", Type = ParameterType.Number, DefaultValue = "10.0", Validation = new ValidationRules { MinValue = 0.1, Units = "W/m²·K" } },
                    new ParameterDefinition { Key = "thickness", Name = "Surface Thickness", Type = ParameterType.Number, DefaultValue = "0.5", Validation = new ValidationRules { MinValue = 0.001, Units = "m" } }
                }
            });

            // Clear glass places tau_sw 0.70 right after albedo and ahead of emissivity, so its
            // key order differs from the opaque presets; code must find parameters by key, not
            // position. Thickness 0.01 m and conductivity 1.0 match the glass_clear material.
            presets.Add(new PresetDefinition
            {
                Id = "glass_clear",
                Category = "climate",
                SubCategory = "radiation",
                Name = "Clear Glass",
                Description = "Clear glass; references climate:material",
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition { Key = "material_preset_id", Name = "Material Preset", Type = ParameterType.String, DefaultValue = "glass_clear" },
                    new ParameterDefinition { Key = "rho_sw", Name = "Albedo (ρ_sw)", Type = ParameterType.Number, DefaultValue = "0.10" },
                    new ParameterDefinition { Key = "tau_sw", Name = "Transmittance (τ_sw)", Type = ParameterType.Number, DefaultValue = "0.70" },
                    new ParameterDefinition { Key = "epsilon_lw", Name = "Emissivity (ε_lw)", Type = ParameterType.Number, DefaultValue = "0.90" },
                    new ParameterDefinition { Key = "scattering_model", Name = "Scattering Model", Type = ParameterType.Enum, DefaultValue = "glass", EnumOptions = new[] { "opaque", "glass", "porous_vegetation" } },
                    new ParameterDefinition { Key = "k_thermal", Name = "Thermal Conductivity (k)", Type = ParameterType.Number, DefaultValue = "1.0", Validation = new ValidationRules { MinValue = 0.01, Units = "W/m·K" } },
                    new ParameterDefinition { Key = "rho_cp", Name = "Volumetric Heat Capacity", Type = ParameterType.Number, DefaultValue = "2000000", Validation = new ValidationRules { MinValue = 1000, Units = "J/m³·K" } },
                    new ParameterDefinition { Key = "h_conv", Name = "Convection Coefficient", Type = ParameterType.Number, DefaultValue = "10.0", Validation = new ValidationRules { MinValue = 0.1, Units = "W/m²·K" } },
                    new ParameterDefinition { Key = "thickness", Name = "Surface Thickness", Type = ParameterType.Number, DefaultValue = "0.01", Validation = new ValidationRules { MinValue = 0.001, Units = "m" } }
                }
            });

            // Returned as concrete_light, asphalt_dark, grass_lawn, tree_dense, glass_clear. Four
            // of these ids also exist in the material list, which matters for GetPreset calls
            // without a sub-category.
            return presets;
        }

        /// <summary>
        /// Three wind obstacle presets: blocks, porous and tree. All are limited to Brep and Mesh
        /// geometry, and all carry a CFD refinement level from 1 to 8 with default 1.
        /// </summary>
        private static List<PresetDefinition> GetWindPresets()
        {
            // A new list on each call.
            var presets = new List<PresetDefinition>();

            // Blocks keeps two roughness keys, both defaulting to 0.01: roughness_length (0–0.5 m)
            // and the one labelled legacy, roughness (0–0.1 m). They are separate entries, so
            // editing one leaves the other unchanged. solid_type is required and defaults to
            // impermeable, with porous as the only other option.
            presets.Add(new PresetDefinition
            {
                Id = "blocks",
                Category = "climate",
                SubCategory = "wind",
                Name = "Blocks",
                Description = "Building block for wind simulation; references climate:material for roughness",
                ApplicableGeometryTypes = new List<MironoGeometryKind> { MironoGeometryKind.Brep, MironoGeometryKind.Mesh },
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition
                    {
                        // Defaults to concrete_light, an id in the material list. The value is a
                        // plain string, so nothing here checks that it names an existing material.
                        Key = "material_preset_id",
                        Name = "Material Preset",
                        Type = ParameterType.String,
                        DefaultValue = "concrete_light"
                    },
                    new ParameterDefinition
                    {
                        Key = "solid_type",
                        Name = "Solid Type",
                        Type = ParameterType.Enum,
                        DefaultValue = "impermeable",
                        EnumOptions = new[] { "impermeable", "porous" },
                        Validation = new ValidationRules { Required = true }
                    },
                    new ParameterDefinition
                    {
                        Key = "roughness_length",
                        Name = "Roughness Length (m)",
                        Type = ParameterType.Number,
                        DefaultValue = "0.01",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 0.5, Units = "m" }
                    },
                    new ParameterDefinition
                    {
                        Key = "roughness",
                        Name = "Roughness (m) [legacy]",
                        Type = ParameterType.Number,
                        DefaultValue = "0.01",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 0.1, Units = "m" }
                    },
                    new ParameterDefinition
                    {
                        Key = "refinement",
                        Name = "CFD Refinement Level",
                        Type = ParameterType.Integer,
                        DefaultValue = "1",
                        Validation = new ValidationRules { MinValue = 1, MaxValue = 8, Units = "level" }
                    }
                }
            });

            // Porous media with porosity 0.5 (0–1), permeability 1.0 (0–10) and drag 0.5 (0–2).
            // The drag key here is drag_coefficient, not cd as in the vegetation materials.
            presets.Add(new PresetDefinition
            {
                Id = "porous",
                Category = "climate",
                SubCategory = "wind",
                Name = "Porous",
                Description = "Porous media; references climate:material for porosity/drag",
                ApplicableGeometryTypes = new List<MironoGeometryKind> { MironoGeometryKind.Brep, MironoGeometryKind.Mesh },
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition
                    {
                        // An empty default, making porous the only wind preset that names no
                        // material by default; GetPresetDefaultParams returns an empty string for
                        // this key.
                        Key = "material_preset_id",
                        Name = "Material Preset",
                        Type = ParameterType.String,
                        DefaultValue = ""
                    },
                    new ParameterDefinition
                    {
                        Key = "porosity",
                        Name = "Porosity",
                        Type = ParameterType.Number,
                        DefaultValue = "0.5",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 1 }
                    },
                    new ParameterDefinition
                    {
                        Key = "permeability",
                        Name = "Permeability",
                        Type = ParameterType.Number,
                        DefaultValue = "1.0",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 10 }
                    },
                    new ParameterDefinition
                    {
                        Key = "drag_coefficient",
                        Name = "Drag Coefficient",
                        Type = ParameterType.Number,
                        DefaultValue = "0.5",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 2 }
                    },
                    new ParameterDefinition
                    {
                        Key = "refinement",
                        Name = "CFD Refinement Level",
                        Type = ParameterType.Integer,
                        DefaultValue = "1",
                        Validation = new ValidationRules { MinValue = 1, MaxValue = 8, Units = "level" }
                    }
                }
            });

            // Tree carries both lad (default 0.5, range 0–5 m²/m³, matching the vegetation
            // material helper) and the legacy leaf_area_index (3.0, range 0–10). Height 5.0 m
            // (0.5–50) and canopy diameter 4.0 m (0.5–30) give the size. tree_type is required and
            // defaults to deciduous.
            presets.Add(new PresetDefinition
            {
                Id = "tree",
                Category = "climate",
                SubCategory = "wind",
                Name = "Tree",
                Description = "Tree or vegetation; references climate:material (tree_deciduous, etc.) for LAD",
                ApplicableGeometryTypes = new List<MironoGeometryKind> { MironoGeometryKind.Brep, MironoGeometryKind.Mesh },
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition
                    {
                        // tree_type and this material id are independent strings, so choosing
                        // evergreen as the tree type leaves material_preset_id at tree_deciduous
                        // unless it is changed as well.
                        Key = "material_preset_id",
                        Name = "Material Preset",
                        Type = ParameterType.String,
                        DefaultValue = "tree_deciduous"
                    },
                    new ParameterDefinition
                    {
                        Key = "tree_type",
                        Name = "Tree Type",
                        Type = ParameterType.Enum,
                        DefaultValue = "deciduous",
                        EnumOptions = new[] { "deciduous", "evergreen", "palm", "shrub" },
                        Validation = new ValidationRules { Required = true }
                    },
                    new ParameterDefinition
                    {
                        Key = "height",
                        Name = "Height (m)",
                        Type = ParameterType.Number,
                        DefaultValue = "5.0",
                        Validation = new ValidationRules { MinValue = 0.5, MaxValue = 50, Units = "m" }
                    },
                    new ParameterDefinition
                    {
                        Key = "canopy_diameter",
                        Name = "Canopy Diameter (m)",
                        Type = ParameterType.Number,
                        DefaultValue = "4.0",
                        Validation = new ValidationRules { MinValue = 0.5, MaxValue = 30, Units = "m" }
                    },
                    new ParameterDefinition
                    {
                        Key = "lad",
                        Name = "Leaf Area Density (LAD)",
                        Type = ParameterType.Number,
                        DefaultValue = "0.5",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 5, Units = "m²/m³" }
                    },
                    new ParameterDefinition
                    {
                        Key = "leaf_area_index",
                        Name = "Leaf Area Index [legacy]",
                        Type = ParameterType.Number,
                        DefaultValue = "3.0",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 10 }
                    },
                    new ParameterDefinition
                    {
                        Key = "refinement",
                        Name = "CFD Refinement Level",
                        Type = ParameterType.Integer,
                        DefaultValue = "1",
                        Validation = new ValidationRules { MinValue = 1, MaxValue = 8, Units = "level" }
                    }
                }
            });

            // Returned in the order blocks, porous, tree.
            return presets;
        }

        // ========== Urban Category Presets ==========

        private static List<PresetDefinition> GetUrbanPresets(string? subCategory)
        {
            // If subCategory is specified, return only presets for that subcategory
            if (subCategory == "2d")
            {
                // Only the exact lowercase "2d" selects this branch, because the comparison is
                // case-sensitive.
                return GetUrban2DPresets();
            }
            else if (subCategory == "3d")
            {
                // Likewise only exact "3d"; "3D" falls through to the combined list.
                return GetUrban3DPresets();
            }

            // If no sub-category, return presets from all subcategories
            var allPresets = new List<PresetDefinition>();
            // A null or unrecognised sub-category yields the 2D presets followed by the 3D ones.
            // No urban id appears in both, so GetPreset finds the same urban preset with or
            // without a sub-category.
            allPresets.AddRange(GetUrban2DPresets());
            // 3D presets come last, so buildings, the target of TransformPresetForGeometryType,
            // follows all 2D presets in the combined list.
            allPresets.AddRange(GetUrban3DPresets());
            
            // A new list holding sixteen presets: eleven 2D and five 3D.
            return allPresets;
        }

        /// <summary>
        /// Eleven 2D presets, all accepting Curve geometry; green_area, public_space and blue also
        /// accept Brep. Every area preset sets both RequireClosed and RequirePlanar to true. Rails
        /// sets RequireClosed to false explicitly, and roads leaves both flags unset.
        /// </summary>
        private static List<PresetDefinition> GetUrban2DPresets()
        {
            // A new list on each call; presets are added in the order they are declared below.
            var presets = new List<PresetDefinition>();

            // Roads Preset
            presets.Add(new PresetDefinition
            {
                Id = "roads",
                Category = "urban",
                SubCategory = "2d",
                Name = "Roads",
                Description = "Road centerline with width and classification",
                ApplicableGeometryTypes = new List<MironoGeometryKind> { MironoGeometryKind.Curve },
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition
                    {
                        // Roads combine street geometry with the same four acoustic keys and
                        // defaults as the climate road source. road_cross_section and
                        // road_variation_zones are strings holding JSON, according to their
                        // descriptions, and default to empty. ComputedDescription also appears on
                        // editable parameters here, such as curb_return_radius (0–15 m), so
                        // IsComputed, not the presence of a description, marks read-only values.
                        // road_length_m and sidewalk are the computed ones.
                        Key = "road_width",
                        Name = "Road Width (m)",
                        Type = ParameterType.Number,
                        DefaultValue = "7.0",
                        Validation = new ValidationRules { MinValue = 3, MaxValue = 50, Units = "m" }
                    },
                    new ParameterDefinition
                    {
                        Key = "road_cross_section",
                        Name = "Cross-section",
                        Type = ParameterType.String,
                        DefaultValue = "",
                        ComputedDescription = "JSON cross-section payload managed by the street designer"
                    },
                    new ParameterDefinition
                    {
                        Key = "road_length_m",
                        Name = "Road Length (m)",
                        Type = ParameterType.Number,
                        DefaultValue = "0",
                        IsComputed = true,
                        ComputedDescription = "Curve length in meters"
                    },
                    new ParameterDefinition
                    {
                        Key = "road_variation_zones",
                        Name = "Variation Zones",
                        Type = ParameterType.String,
                        DefaultValue = "",
                        ComputedDescription = "JSON array of variation zones managed by the street designer"
                    },
                    new ParameterDefinition
                    {
                        Key = "curb_return_radius",
                        Name = "Curb Return Radius",
                        Type = ParameterType.Number,
                        DefaultValue = "3.0",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 15, Units = "m" },
                        ComputedDescription = "Fillet radius applied to lane edges at junctions"
                    },
                    new ParameterDefinition
                    {
                        Key = "sidewalk",
                        Name = "Has Sidewalk",
                        Type = ParameterType.Boolean,
                        DefaultValue = "false",
                        IsComputed = true,
                        ComputedDescription = "Inferred from cross-section — true when any segment has type 'sidewalk'"
                    },
                    new ParameterDefinition
                    {
                        Key = "traffic_flow",
                        Name = "Traffic Flow (veh/h)",
                        Type = ParameterType.Number,
                        DefaultValue = "1000",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 1000000, Units = "veh/h" }
                    },
                    new ParameterDefinition
                    {
                        Key = "traffic_speed",
                        Name = "Traffic Speed (km/h)",
                        Type = ParameterType.Number,
                        DefaultValue = "50",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 130, Units = "km/h" }
                    },
                    new ParameterDefinition
                    {
                        Key = "heavy_vehicle_pct",
                        Name = "Heavy Vehicle %",
                        Type = ParameterType.Number,
                        DefaultValue = "5",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 100, Units = "%" }
                    },
                    new ParameterDefinition
                    {
                        Key = "sound_power_lw",
                        Name = "Sound Power (Lw dB)",
                        Type = ParameterType.Number,
                        DefaultValue = "100",
                        IsComputed = true,
                        ComputedDescription = "Estimated from flow/speed (Nord2000)"
                    }
                }
            });

            // Rails Preset
            presets.Add(new PresetDefinition
            {
                Id = "rails",
                Category = "urban",
                SubCategory = "2d",
                Name = "Rails",
                Description = "Railway track centerline",
                ApplicableGeometryTypes = new List<MironoGeometryKind> { MironoGeometryKind.Curve },
                RequireClosed = false,
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition
                    {
                        // Rails use their own keys, train_flow and train_speed, rather than the
                        // acoustics rail preset's traffic_flow and traffic_speed, and different
                        // defaults: 10 trains/h here against 4, and 100 km/h against 80, with a
                        // 350 km/h cap against 300. Code moving values between the two presets
                        // must map the keys explicitly. rail_type, track_type and train_type are
                        // enums defaulting to standard, ballast and electric.
                        Key = "track_width",
                        Name = "Track Width (m)",
                        Type = ParameterType.Number,
                        DefaultValue = "1.5",
                        Validation = new ValidationRules { MinValue = 0.5, MaxValue = 10, Units = "m" }
                    },
                    new ParameterDefinition
                    {
                        Key = "rail_type",
                        Name = "Rail Type",
                        Type = ParameterType.Enum,
                        DefaultValue = "standard",
                        EnumOptions = new[] { "standard", "tram", "metro" }
                    },
                    new ParameterDefinition
                    {
                        Key = "train_flow",
                        Name = "Train Flow (trains/h)",
                        Type = ParameterType.Number,
                        DefaultValue = "10",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 500, Units = "trains/h" }
                    },
                    new ParameterDefinition
                    {
                        Key = "train_speed",
                        Name = "Train Speed (km/h)",
                        Type = ParameterType.Number,
                        DefaultValue = "100",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 350, Units = "km/h" }
                    },
                    new ParameterDefinition
                    {
                        Key = "track_type",
                        Name = "Track Type",
                        Type = ParameterType.Enum,
                        DefaultValue = "ballast",
                        EnumOptions = new[] { "ballast", "slab", "embedded" }
                    },
                    new ParameterDefinition
                    {
                        Key = "train_type",
                        Name = "Train Type",
                        Type = ParameterType.Enum,
                        DefaultValue = "electric",
                        EnumOptions = new[] { "diesel", "electric" }
                    }
                }
            });

            // Super-Plots Preset
            presets.Add(new PresetDefinition
            {
                Id = "superplots",
                Category = "urban",
                SubCategory = "2d",
                Name = "Super-Plots",
                Description = "Large plot boundary grouping",
                ApplicableGeometryTypes = new List<MironoGeometryKind> { MironoGeometryKind.Curve },
                RequireClosed = true,
                RequirePlanar = true,
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition
                    {
                        // Super-plots hold only a name, empty by default, and an integer priority
                        // from 1 to 10 with default 1. The plots preset uses the same two keys
                        // with the same ranges.
                        Key = "name",
                        Name = "Name",
                        Type = ParameterType.String,
                        DefaultValue = ""
                    },
                    new ParameterDefinition
                    {
                        Key = "priority",
                        Name = "Priority",
                        Type = ParameterType.Integer,
                        DefaultValue = "1",
                        Validation = new ValidationRules { MinValue = 1, MaxValue = 10 }
                    }
                }
            });

            // Cluster Area Preset
            presets.Add(new PresetDefinition
            {
                Id = "cluster_area",
                Category = "urban",
                SubCategory = "2d",
                Name = "Cluster Area",
                Description = "Analysis boundary that aggregates stats from contained objects",
                ApplicableGeometryTypes = new List<MironoGeometryKind> { MironoGeometryKind.Curve },
                RequireClosed = true,
                RequirePlanar = true,
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition
                    {
                        // Apart from name, every parameter is computed. The defaults are zero, and
                        // typology_breakdown defaults to the JSON empty array "[]", so
                        // GetPresetDefaultParams returns zeros for all the aggregates. total_plots
                        // and total_units are integers, while the area and ratio values are
                        // numbers. urban_quality_score and avg_floors reuse key names from the
                        // plots preset.
                        Key = "name",
                        Name = "Name",
                        Type = ParameterType.String,
                        DefaultValue = ""
                    },
                    new ParameterDefinition
                    {
                        Key = "total_land_area",
                        Name = "Total Land Area",
                        Type = ParameterType.Number,
                        DefaultValue = "0",
                        IsComputed = true,
                        ComputedDescription = "Sum of plot areas inside boundary (m²)"
                    },
                    new ParameterDefinition
                    {
                        Key = "total_plots",
                        Name = "Total Plots",
                        Type = ParameterType.Integer,
                        DefaultValue = "0",
                        IsComputed = true,
                        ComputedDescription = "Number of plots inside boundary"
                    },
                    new ParameterDefinition
                    {
                        Key = "total_units",
                        Name = "Total Units",
                        Type = ParameterType.Integer,
                        DefaultValue = "0",
                        IsComputed = true,
                        ComputedDescription = "Number of units in contained plots"
                    },
                    new ParameterDefinition
                    {
                        Key = "total_gfa",
                        Name = "Total GFA",
                        Type = ParameterType.Number,
                        DefaultValue = "0",
                        IsComputed = true,
                        ComputedDescription = "Total gross floor area (m²)"
                    },
                    new ParameterDefinition
                    {
                        Key = "avg_far",
                        Name = "Avg FAR",
                        Type = ParameterType.Number,
                        DefaultValue = "0",
                        IsComputed = true,
                        ComputedDescription = "Average floor area ratio"
                    },
                    new ParameterDefinition
                    {
                        Key = "avg_coverage",
                        Name = "Avg Coverage",
                        Type = ParameterType.Number,
                        DefaultValue = "0",
                        IsComputed = true,
                        ComputedDescription = "Average plot coverage (0–1)"
                    },
                    new ParameterDefinition
                    {
                        Key = "avg_floors",
                        Name = "Avg Floors",
                        Type = ParameterType.Number,
                        DefaultValue = "0",
                        IsComputed = true,
                        ComputedDescription = "Average number of floors"
                    },
                    new ParameterDefinition
                    {
                        Key = "urban_quality_score",
                        Name = "Urban Quality Score",
                        Type = ParameterType.Number,
                        DefaultValue = "0",
                        IsComputed = true,
                        ComputedDescription = "Aggregate urban quality score"
                    },
                    new ParameterDefinition
                    {
                        Key = "typology_breakdown",
                        Name = "Typology Breakdown",
                        Type = ParameterType.String,
                        DefaultValue = "[]",
                        IsComputed = true,
                        ComputedDescription = "JSON array of shape/subType counts and GFA"
                    }
                }
            });

            // Plots Preset
            presets.Add(new PresetDefinition
            {
                Id = "plots",
                Category = "urban",
                SubCategory = "2d",
                Name = "Plots",
                Description = "Individual plot definition with setback rules",
                ApplicableGeometryTypes = new List<MironoGeometryKind> { MironoGeometryKind.Curve },
                RequireClosed = true,
                RequirePlanar = true,
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition
                    {
                        // Plots mix editable inputs with computed metrics that have no defaults.
                        // The inputs are setbacks (front 5, side 3, rear 4 m), shape, typology,
                        // floors, apartment widths, coverage 0.45, courtyard opening and max
                        // footprint; GetPresetDefaultParams maps each metric to an empty string.
                        // The floor defaults satisfy min_level 2 ≤ levels 3 ≤ max_level 6, though
                        // each is only checked against 1–50. By the metric descriptions, a 1000 m²
                        // site with a 450 m² footprint over 3 floors has GSI 0.45, FSI 1.35,
                        // average floors 3.0 and OSR 0.55 / 1.35 ≈ 0.41, which falls in the Low
                        // band.
                        Key = "setback_front",
                        Name = "Front Setback",
                        Type = ParameterType.Number,
                        DefaultValue = "5.0",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 20, Units = "m" }
                    },
                    new ParameterDefinition
                    {
                        Key = "setback_side",
                        Name = "Side Setback",
                        Type = ParameterType.Number,
                        DefaultValue = "3.0",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 15, Units = "m" }
                    },
                    new ParameterDefinition
                    {
                        Key = "setback_rear",
                        Name = "Rear Setback",
                        Type = ParameterType.Number,
                        DefaultValue = "4.0",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 15, Units = "m" }
                    },
                    new ParameterDefinition
                    {
                        Key = "name",
                        Name = "Name",
                        Type = ParameterType.String,
                        DefaultValue = ""
                    },
                    new ParameterDefinition
                    {
                        Key = "priority",
                        Name = "Priority",
                        Type = ParameterType.Integer,
                        DefaultValue = "1",
                        Validation = new ValidationRules { MinValue = 1, MaxValue = 10 }
                    },
                    new ParameterDefinition
                    {
                        Key = "typology_id",
                        Name = "Typology ID",
                        Type = ParameterType.Enum,
                        DefaultValue = "",
                        EnumOptions = new[] { "U_LD", "U_MD", "U_HD", "U_CMP", "L_LD", "L_MD", "L_HD", "L_CMP", "SIM_LD", "SIM_MD", "SIM_HD", "SIM_CMP", "SIM_FULL", "SIM_PERIM", "CRT_LD", "CRT_MD", "CRT_HD", "VIL_TH", "VIL_DT" }
                    },
                    new ParameterDefinition
                    {
                        Key = "shape",
                        Name = "Building Shape",
                        Type = ParameterType.Enum,
                        DefaultValue = "Simple",
                        EnumOptions = new[] { "U", "L", "Simple", "Courtyard", "Villa" }
                    },
                    new ParameterDefinition
                    {
                        Key = "unit_height",
                        Name = "Floor Height (m)",
                        Type = ParameterType.Number,
                        DefaultValue = "3.0",
                        Validation = new ValidationRules { MinValue = 2.5, MaxValue = 5.0, Units = "m" }
                    },
                    new ParameterDefinition
                    {
                        Key = "min_level",
                        Name = "Min Floors",
                        Type = ParameterType.Integer,
                        DefaultValue = "2",
                        Validation = new ValidationRules { MinValue = 1, MaxValue = 50 }
                    },
                    new ParameterDefinition
                    {
                        Key = "max_level",
                        Name = "Max Floors",
                        Type = ParameterType.Integer,
                        DefaultValue = "6",
                        Validation = new ValidationRules { MinValue = 1, MaxValue = 50 }
                    },
                    new ParameterDefinition
                    {
                        Key = "levels",
                        Name = "Number of Floors",
                        Type = ParameterType.Integer,
                        DefaultValue = "3",
                        Validation = new ValidationRules { MinValue = 1, MaxValue = 50 }
                    },
                    new ParameterDefinition
                    {
                        Key = "level_variance",
                        Name = "Level Variance (±)",
                        Type = ParameterType.Integer,
                        DefaultValue = "1",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 6 }
                    },
                    new ParameterDefinition
                    {
                        Key = "min_apt_width",
                        Name = "Min Apartment Width (m)",
                        Type = ParameterType.Number,
                        DefaultValue = "4.5",
                        Validation = new ValidationRules { MinValue = 3.0, MaxValue = 15.0, Units = "m" }
                    },
                    new ParameterDefinition
                    {
                        Key = "max_apt_width",
                        Name = "Max Apartment Width (m)",
                        Type = ParameterType.Number,
                        DefaultValue = "8.0",
                        Validation = new ValidationRules { MinValue = 3.0, MaxValue = 15.0, Units = "m" }
                    },
                    new ParameterDefinition
                    {
                        Key = "apt_width",
                        Name = "Apartment Width (m)",
                        Type = ParameterType.Number,
                        DefaultValue = "6.0",
                        Validation = new ValidationRules { MinValue = 3.0, MaxValue = 15.0, Units = "m" }
                    },
                    new ParameterDefinition
                    {
                        Key = "plot_coverage",
                        Name = "Plot Coverage",
                        Type = ParameterType.Number,
                        DefaultValue = "0.45",
                        Validation = new ValidationRules { MinValue = 0.0, MaxValue = 1.0 }
                    },
                    new ParameterDefinition
                    {
                        Key = "opening_side",
                        Name = "Courtyard Opening Side",
                        Type = ParameterType.Enum,
                        DefaultValue = "longest",
                        EnumOptions = new[] { "longest", "custom" }
                    },
                    new ParameterDefinition
                    {
                        Key = "opening_edge_index",
                        Name = "Opening Edge Index (Custom)",
                        Type = ParameterType.Integer,
                        DefaultValue = "0",
                        Validation = new ValidationRules { MinValue = 0 }
                    },
                    new ParameterDefinition
                    {
                        Key = "max_footprint",
                        Name = "Max Footprint (m²)",
                        Type = ParameterType.Number,
                        DefaultValue = "",
                        Validation = new ValidationRules { MinValue = 0, Units = "m²" }
                    },
                    // Computed/Read-only parameters (calculated from geometry)
                    new ParameterDefinition
                    {
                        Key = "compactness",
                        Name = "Compactness",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "Shape compactness (0-1, circle=1)"
                    },
                    new ParameterDefinition
                    {
                        Key = "aspect_ratio",
                        Name = "Aspect Ratio",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "Length to width ratio"
                    },
                    new ParameterDefinition
                    {
                        Key = "orientation",
                        Name = "Orientation",
                        Type = ParameterType.String,
                        IsComputed = true,
                        ComputedDescription = "Primary axis direction"
                    },
                    new ParameterDefinition
                    {
                        Key = "position",
                        Name = "Position",
                        Type = ParameterType.String,
                        IsComputed = true,
                        ComputedDescription = "Plot position type (Corner, MidBlock, Island)"
                    },
                    new ParameterDefinition
                    {
                        Key = "accessibility_score",
                        Name = "Accessibility Score",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "Road accessibility score (0-1)"
                    },
                    new ParameterDefinition
                    {
                        Key = "frontage_length",
                        Name = "Frontage Length",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "Road frontage length in meters",
                        Validation = new ValidationRules { Units = "m" }
                    },
                    new ParameterDefinition
                    {
                        Key = "neighbor_count",
                        Name = "Neighbor Count",
                        Type = ParameterType.Integer,
                        IsComputed = true,
                        ComputedDescription = "Number of adjacent plots"
                    },
                    new ParameterDefinition
                    {
                        Key = "site_area",
                        Name = "Site Area",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "Total plot area",
                        Validation = new ValidationRules { Units = "m²" }
                    },
                    new ParameterDefinition
                    {
                        Key = "coverage",
                        Name = "Coverage (%)",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "Building footprint as percentage of site area",
                        Validation = new ValidationRules { Units = "%" }
                    },
                    new ParameterDefinition
                    {
                        Key = "gfa",
                        Name = "Gross Floor Area (GFA)",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "Total floor area in m²",
                        Validation = new ValidationRules { Units = "m²" }
                    },
                    new ParameterDefinition
                    {
                        Key = "gla",
                        Name = "Gross Leasable Area (GLA)",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "Leasable floor area in m²",
                        Validation = new ValidationRules { Units = "m²" }
                    },
                    new ParameterDefinition
                    {
                        Key = "bua",
                        Name = "Building Up Area (BUA)",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "Building footprint × floors in m²",
                        Validation = new ValidationRules { Units = "m²" }
                    },
                    new ParameterDefinition
                    {
                        Key = "far",
                        Name = "Floor Area Ratio (FAR)",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "GFA / site area"
                    },
                    new ParameterDefinition
                    {
                        Key = "fsi",
                        Name = "FSI (Floor Space Index)",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "GFA / site area (Spacematrix)"
                    },
                    new ParameterDefinition
                    {
                        Key = "gsi",
                        Name = "GSI (Ground Space Index)",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "Footprint / site area (0–1)"
                    },
                    new ParameterDefinition
                    {
                        Key = "osr",
                        Name = "OSR (Open Space Ratio)",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "(1 − GSI) / FSI"
                    },
                    new ParameterDefinition
                    {
                        Key = "avg_floors",
                        Name = "Avg Floors (L)",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "FSI / GSI — average number of floors"
                    },
                    new ParameterDefinition
                    {
                        Key = "building_height",
                        Name = "Building Height",
                        Type = ParameterType.String,
                        IsComputed = true,
                        ComputedDescription = "e.g. G+4 (ground plus 4 levels)"
                    },
                    new ParameterDefinition
                    {
                        Key = "capacity_units",
                        Name = "Capacity (Units)",
                        Type = ParameterType.Integer,
                        IsComputed = true,
                        ComputedDescription = "Number of units or capacity"
                    },
                    new ParameterDefinition
                    {
                        Key = "retail_space",
                        Name = "Retail Space (m²)",
                        Type = ParameterType.Number,
                        DefaultValue = "0",
                        Validation = new ValidationRules { MinValue = 0, Units = "m²" }
                    },
                    new ParameterDefinition
                    {
                        Key = "enclosure_ratio",
                        Name = "Enclosure Ratio (H/W)",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "Avg building height / street width. Ideal 1.0–2.0"
                    },
                    new ParameterDefinition
                    {
                        Key = "pvr",
                        Name = "Passive Volume Ratio",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "Fraction of floor area within 6 m of facade (0–1)"
                    },
                    new ParameterDefinition
                    {
                        Key = "solar_orientation_score",
                        Name = "Solar Orientation Score",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "South-facing perimeter / total perimeter (0–1, North=+Y)"
                    },
                    new ParameterDefinition
                    {
                        Key = "lost_space",
                        Name = "Lost Space",
                        Type = ParameterType.Boolean,
                        IsComputed = true,
                        ComputedDescription = "True when plot is too fragmented or isolated to form useful urban space"
                    },
                    new ParameterDefinition
                    {
                        Key = "grain_index",
                        Name = "Grain Index (plots/ha)",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "Number of plots per hectare of superplot area — fine grain = walkable"
                    },
                    new ParameterDefinition
                    {
                        Key = "avg_frontage_width",
                        Name = "Avg Frontage Width (m)",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "Average street frontage length per plot (m)"
                    },
                    new ParameterDefinition
                    {
                        Key = "frontage_density",
                        Name = "Frontage Density",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "Total frontage / total plot perimeter (0–1)"
                    },
                    new ParameterDefinition
                    {
                        Key = "eyes_on_street",
                        Name = "Eyes on Street",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "Total front-edge / total perimeter (0–1) — passive surveillance proxy"
                    },
                    new ParameterDefinition
                    {
                        Key = "spatial_coherence",
                        Name = "Spatial Coherence",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "1 − CV(plot areas). 1 = uniform grain, 0 = highly mixed plot sizes"
                    },
                    new ParameterDefinition
                    {
                        Key = "total_road_length_m",
                        Name = "Total Road Length (m)",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "Sum of all road centreline lengths inside the superplot"
                    },
                    new ParameterDefinition
                    {
                        Key = "network_density",
                        Name = "Network Density (km/km²)",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "Total road length (km) per km² of superplot area"
                    },
                    new ParameterDefinition
                    {
                        Key = "intersection_count",
                        Name = "Intersection Count",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "T-junction + X-junction + complex node count (genuine decision points)"
                    },
                    new ParameterDefinition
                    {
                        Key = "intersection_density",
                        Name = "Intersection Density (/ha)",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "Intersections per hectare of superplot area"
                    },
                    new ParameterDefinition
                    {
                        Key = "permeability_index",
                        Name = "Permeability Index",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "Geometric mean of FrontageDensity and normalised IntersectionDensity (0–1)"
                    },
                    new ParameterDefinition
                    {
                        Key = "typology_class",
                        Name = "Spacematrix Typology",
                        Type = ParameterType.String,
                        IsComputed = true,
                        ComputedDescription = "Morphological type: Villa / Row / Slab / Tower / Court (van den Hoeven & Schoorl 2010)"
                    },
                    new ParameterDefinition
                    {
                        Key = "urban_quality_score",
                        Name = "Urban Quality Score (0–100)",
                        Type = ParameterType.Number,
                        IsComputed = true,
                        ComputedDescription = "Composite urban quality: 50% environmental (solar + passive), 30% spatial (enclosure), 20% density (GSI band)"
                    },
                    new ParameterDefinition
                    {
                        Key = "osr_band",
                        Name = "OSR Band",
                        Type = ParameterType.String,
                        IsComputed = true,
                        ComputedDescription = "Open Space Ratio quality band: Low (<0.5) / Moderate (0.5–1.5) / High (1.5–4.0) / Very High (>4.0)"
                    }
                }
            });

            // Green Area Preset
            presets.Add(new PresetDefinition
            {
                Id = "green_area",
                Category = "urban",
                SubCategory = "2d",
                Name = "Green Area",
                Description = "Green space or park area",
                ApplicableGeometryTypes = new List<MironoGeometryKind> { MironoGeometryKind.Curve, MironoGeometryKind.Brep },
                RequireClosed = true,
                RequirePlanar = true,
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition
                    {
                        // Green areas require area_type, which defaults to park and has four
                        // options; maintenance_level is optional and defaults to medium.
                        Key = "area_type",
                        Name = "Area Type",
                        Type = ParameterType.Enum,
                        DefaultValue = "park",
                        EnumOptions = new[] { "park", "garden", "playground", "sports_field" },
                        Validation = new ValidationRules { Required = true }
                    },
                    new ParameterDefinition
                    {
                        Key = "maintenance_level",
                        Name = "Maintenance Level",
                        Type = ParameterType.Enum,
                        DefaultValue = "medium",
                        EnumOptions = new[] { "low", "medium", "high" }
                    }
                }
            });

            // Public Space Preset
            presets.Add(new PresetDefinition
            {
                Id = "public_space",
                Category = "urban",
                SubCategory = "2d",
                Name = "Public Space",
                Description = "Public space or plaza",
                ApplicableGeometryTypes = new List<MironoGeometryKind> { MironoGeometryKind.Curve, MironoGeometryKind.Brep },
                RequireClosed = true,
                RequirePlanar = true,
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition
                    {
                        // Public spaces require space_type, which defaults to plaza; accessibility
                        // defaults to public and has two more restrictive options.
                        Key = "space_type",
                        Name = "Space Type",
                        Type = ParameterType.Enum,
                        DefaultValue = "plaza",
                        EnumOptions = new[] { "plaza", "square", "courtyard", "pedestrian_zone" },
                        Validation = new ValidationRules { Required = true }
                    },
                    new ParameterDefinition
                    {
                        Key = "accessibility",
                        Name = "Accessibility",
                        Type = ParameterType.Enum,
                        DefaultValue = "public",
                        EnumOptions = new[] { "public", "semi_public", "restricted" }
                    }
                }
            });

            // Blue Preset
            presets.Add(new PresetDefinition
            {
                Id = "blue",
                Category = "urban",
                SubCategory = "2d",
                Name = "Blue",
                Description = "Water body or blue infrastructure",
                ApplicableGeometryTypes = new List<MironoGeometryKind> { MironoGeometryKind.Curve, MironoGeometryKind.Brep },
                RequireClosed = true,
                RequirePlanar = true,
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition
                    {
                        // Water bodies require water_type, which defaults to pond, and take a
                        // depth of 1.5 m bounded to 0.1–50 m.
                        Key = "water_type",
                        Name = "Water Type",
                        Type = ParameterType.Enum,
                        DefaultValue = "pond",
                        EnumOptions = new[] { "pond", "lake", "river", "canal", "fountain" },
                        Validation = new ValidationRules { Required = true }
                    },
                    new ParameterDefinition
                    {
                        Key = "depth",
                        Name = "Depth (m)",
                        Type = ParameterType.Number,
                        DefaultValue = "1.5",
                        Validation = new ValidationRules { MinValue = 0.1, MaxValue = 50, Units = "m" }
                    }
                }
            });

            // Districts Preset
            presets.Add(new PresetDefinition
            {
                Id = "districts",
                Category = "urban",
                SubCategory = "2d",
                Name = "Districts",
                Description = "Administrative or planning district boundary",
                ApplicableGeometryTypes = new List<MironoGeometryKind> { MironoGeometryKind.Curve },
                RequireClosed = true,
                RequirePlanar = true,
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition
                    {
                        // district_name and zoning_code have no DefaultValue, so
                        // GetPresetDefaultParams maps them to empty strings. max_far defaults to
                        // 2.5 and has no Validation range.
                        Key = "district_name",
                        Name = "District Name",
                        Type = ParameterType.String
                    },
                    new ParameterDefinition
                    {
                        Key = "zoning_code",
                        Name = "Zoning Code",
                        Type = ParameterType.String
                    },
                    new ParameterDefinition
                    {
                        Key = "max_far",
                        Name = "Max FAR",
                        Type = ParameterType.Number,
                        DefaultValue = "2.5"
                    }
                }
            });

            // Blocks Preset
            presets.Add(new PresetDefinition
            {
                Id = "blocks",
                Category = "urban",
                SubCategory = "2d",
                Name = "Blocks",
                Description = "Urban block enclosed by roads",
                ApplicableGeometryTypes = new List<MironoGeometryKind> { MironoGeometryKind.Curve },
                RequireClosed = true,
                RequirePlanar = true,
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition
                    {
                        // Both block parameters are plain strings without defaults. The id blocks
                        // also names a climate wind preset, but the two live in different
                        // categories, so lookups never confuse them.
                        Key = "block_id",
                        Name = "Block ID",
                        Type = ParameterType.String
                    },
                    new ParameterDefinition
                    {
                        Key = "perimeter_roads",
                        Name = "Perimeter Roads",
                        Type = ParameterType.String
                    }
                }
            });

            // Parcels Preset
            presets.Add(new PresetDefinition
            {
                Id = "parcels",
                Category = "urban",
                SubCategory = "2d",
                Name = "Parcels",
                Description = "Pre-divided plots from external sources",
                ApplicableGeometryTypes = new List<MironoGeometryKind> { MironoGeometryKind.Curve },
                RequireClosed = true,
                RequirePlanar = true,
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition
                    {
                        // Parcels carry only two free-text strings, parcel_id and owner, neither
                        // with a default.
                        Key = "parcel_id",
                        Name = "Parcel ID",
                        Type = ParameterType.String
                    },
                    new ParameterDefinition
                    {
                        Key = "owner",
                        Name = "Owner",
                        Type = ParameterType.String
                    }
                }
            });

            // Returned in declaration order, from roads to parcels.
            return presets;
        }

        /// <summary>
        /// Five 3D presets. None accepts Curve geometry, and buildings is the preset that
        /// TransformPresetForGeometryType produces from plots.
        /// </summary>
        private static List<PresetDefinition> GetUrban3DPresets()
        {
            // A new list on each call; presets are added in the order they are declared below.
            var presets = new List<PresetDefinition>();

            // Buildings Preset
            presets.Add(new PresetDefinition
            {
                Id = "buildings",
                Category = "urban",
                SubCategory = "3d",
                Name = "Buildings",
                Description = "3D building volume (from plot division / block generation)",
                ApplicableGeometryTypes = new List<MironoGeometryKind>
                {
                    MironoGeometryKind.Brep,
                    MironoGeometryKind.Extrusion,
                    MironoGeometryKind.Mesh
                },
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition
                    {
                        // The first five building parameters are computed: plot_id, floor_number
                        // (0 is ground), total_floors, unit_index and footprint_area. Together
                        // they place a volume within its plot's stack. The rest are editable
                        // inputs: acoustic absorption 0.1, transmission loss 15 dB, rho_sw 0.35,
                        // embodied carbon, CFD refinement 1–8, and a boundary of wall or slip.
                        // building_height is not declared here; TransformPresetForGeometryType
                        // adds it to converted plots.
                        Key = "plot_id",
                        Name = "Plot ID",
                        Type = ParameterType.String,
                        DefaultValue = "",
                        IsComputed = true,
                        ComputedDescription = "Parent plot this block belongs to"
                    },
                    new ParameterDefinition
                    {
                        Key = "floor_number",
                        Name = "Floor",
                        Type = ParameterType.Number,
                        DefaultValue = "0",
                        IsComputed = true,
                        ComputedDescription = "Floor index (0 = ground)"
                    },
                    new ParameterDefinition
                    {
                        Key = "total_floors",
                        Name = "Total Floors",
                        Type = ParameterType.Number,
                        DefaultValue = "1",
                        IsComputed = true,
                        ComputedDescription = "Total floors in this block stack"
                    },
                    new ParameterDefinition
                    {
                        Key = "unit_index",
                        Name = "Unit ID",
                        Type = ParameterType.Number,
                        DefaultValue = "0",
                        IsComputed = true,
                        ComputedDescription = "Unit index within the plot"
                    },
                    new ParameterDefinition
                    {
                        Key = "footprint_area",
                        Name = "Floor Area (m²)",
                        Type = ParameterType.Number,
                        DefaultValue = "0",
                        IsComputed = true,
                        ComputedDescription = "Floor plate area (m²)"
                    },
                    new ParameterDefinition
                    {
                        Key = "acoustic_absorption",
                        Name = "Acoustic Absorption (α)",
                        Type = ParameterType.Number,
                        DefaultValue = "0.1",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 1 }
                    },
                    new ParameterDefinition
                    {
                        Key = "transmission_loss",
                        Name = "Transmission Loss (dB)",
                        Type = ParameterType.Number,
                        DefaultValue = "15.0",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 100, Units = "dB" }
                    },
                    new ParameterDefinition
                    {
                        Key = "rho_sw",
                        Name = "Reflectivity (ρ_sw)",
                        Type = ParameterType.Number,
                        DefaultValue = "0.35",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 1 }
                    },
                    new ParameterDefinition
                    {
                        Key = "embodied_carbon",
                        Name = "Embodied Carbon (kgCO₂/m²)",
                        Type = ParameterType.Number,
                        DefaultValue = "0",
                        Validation = new ValidationRules { MinValue = 0, Units = "kgCO₂/m²" }
                    },
                    new ParameterDefinition
                    {
                        Key = "cfd_refinement",
                        Name = "CFD Refinement Level",
                        Type = ParameterType.Integer,
                        DefaultValue = "1",
                        Validation = new ValidationRules { MinValue = 1, MaxValue = 8, Units = "level" }
                    },
                    new ParameterDefinition
                    {
                        Key = "cfd_boundary",
                        Name = "CFD Boundary Type",
                        Type = ParameterType.Enum,
                        DefaultValue = "wall",
                        EnumOptions = new[] { "wall", "slip" }
                    }
                }
            });

            // Road Surfaces Preset (3D extension of Roads)
            presets.Add(new PresetDefinition
            {
                Id = "road_surfaces",
                Category = "urban",
                SubCategory = "3d",
                Name = "Road Surfaces",
                Description = "3D road surface (extruded from road centerline)",
                ApplicableGeometryTypes = new List<MironoGeometryKind>
                {
                    MironoGeometryKind.Brep,
                    MironoGeometryKind.Mesh
                },
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition
                    {
                        // Road surfaces keep only road_width and road_cross_section, with the same
                        // keys, defaults and range as the 2D roads preset, so the two values can
                        // be carried across by key unchanged.
                        Key = "road_width",
                        Name = "Road Width (m)",
                        Type = ParameterType.Number,
                        DefaultValue = "7.0",
                        Validation = new ValidationRules { MinValue = 3, MaxValue = 50, Units = "m" }
                    },
                    new ParameterDefinition
                    {
                        Key = "road_cross_section",
                        Name = "Cross-section",
                        Type = ParameterType.String,
                        DefaultValue = "",
                        ComputedDescription = "JSON cross-section payload managed by the street designer"
                    }
                }
            });

            // Terrain Preset
            presets.Add(new PresetDefinition
            {
                Id = "terrain",
                Category = "urban",
                SubCategory = "3d",
                Name = "Terrain",
                Description = "Heightfield terrain surface",
                ApplicableGeometryTypes = new List<MironoGeometryKind>
                {
                    MironoGeometryKind.Brep,
                    MironoGeometryKind.Mesh,
                    MironoGeometryKind.Surface
                },
                RequireClosed = false,
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition
                    {
                        // Terrain has elevation_min and elevation_max as computed values with zero
                        // defaults. cfd_roughness defaults to 0.03 m within 0.0001–2.0 m, a
                        // different key from the wind presets' roughness_length. RequireClosed is
                        // false, so open surfaces qualify.
                        Key = "name",
                        Name = "Name",
                        Type = ParameterType.String,
                        DefaultValue = ""
                    },
                    new ParameterDefinition
                    {
                        Key = "elevation_min",
                        Name = "Min Elevation (m)",
                        Type = ParameterType.Number,
                        DefaultValue = "0",
                        IsComputed = true,
                        ComputedDescription = "Minimum Z from geometry"
                    },
                    new ParameterDefinition
                    {
                        Key = "elevation_max",
                        Name = "Max Elevation (m)",
                        Type = ParameterType.Number,
                        DefaultValue = "0",
                        IsComputed = true,
                        ComputedDescription = "Maximum Z from geometry"
                    },
                    new ParameterDefinition
                    {
                        Key = "cfd_refinement",
                        Name = "CFD Refinement Level",
                        Type = ParameterType.Integer,
                        DefaultValue = "1",
                        Validation = new ValidationRules { MinValue = 1, MaxValue = 8, Units = "level" }
                    },
                    new ParameterDefinition
                    {
                        Key = "cfd_roughness",
                        Name = "Aerodynamic Roughness z₀ (m)",
                        Type = ParameterType.Number,
                        DefaultValue = "0.03",
                        Validation = new ValidationRules { MinValue = 0.0001, MaxValue = 2.0, Units = "m" }
                    }
                }
            });

            // Trees Preset
            presets.Add(new PresetDefinition
            {
                Id = "trees",
                Category = "urban",
                SubCategory = "3d",
                Name = "Trees",
                Description = "Vegetation volume (tree canopy, shrub mass)",
                ApplicableGeometryTypes = new List<MironoGeometryKind>
                {
                    MironoGeometryKind.Brep,
                    MironoGeometryKind.Extrusion,
                    MironoGeometryKind.Mesh
                },
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition
                    {
                        // Trees offer ten named canopy types in vegetation_preset, defaulting to
                        // conifer_sparse. drag_coefficient 0.20 and leaf_area_density 0.12, both
                        // bounded to 0.01–1.0, are separate numbers, so choosing a different
                        // canopy type does not change them. This LAD range tops out at 1.0, below
                        // the 5 allowed for the climate lad key.
                        Key = "name",
                        Name = "Name",
                        Type = ParameterType.String,
                        DefaultValue = ""
                    },
                    new ParameterDefinition
                    {
                        Key = "vegetation_preset",
                        Name = "Vegetation Preset",
                        Type = ParameterType.Enum,
                        DefaultValue = "conifer_sparse",
                        EnumOptions = new[]
                        {
                            "deciduous_dense_summer", "deciduous_sparse_summer", "deciduous_winter_leaf_off",
                            "conifer_dense", "conifer_sparse", "palm",
                            "street_tree_mature", "street_tree_young", "orchard_tree", "shrub_layer"
                        }
                    },
                    new ParameterDefinition
                    {
                        Key = "drag_coefficient",
                        Name = "Drag Coefficient (Cd)",
                        Type = ParameterType.Number,
                        DefaultValue = "0.20",
                        Validation = new ValidationRules { MinValue = 0.01, MaxValue = 1.0 }
                    },
                    new ParameterDefinition
                    {
                        Key = "leaf_area_density",
                        Name = "Leaf Area Density (LAD)",
                        Type = ParameterType.Number,
                        DefaultValue = "0.12",
                        Validation = new ValidationRules { MinValue = 0.01, MaxValue = 1.0 }
                    },
                    new ParameterDefinition
                    {
                        Key = "acoustic_absorption",
                        Name = "Acoustic Absorption (α)",
                        Type = ParameterType.Number,
                        DefaultValue = "0.6",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 1 }
                    },
                    new ParameterDefinition
                    {
                        Key = "rho_sw",
                        Name = "Reflectivity (ρ_sw)",
                        Type = ParameterType.Number,
                        DefaultValue = "0.20",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 1 }
                    }
                }
            });

            // Porous Preset (fencing, hedges, screens)
            presets.Add(new PresetDefinition
            {
                Id = "porous",
                Category = "urban",
                SubCategory = "3d",
                Name = "Porous",
                Description = "Porous obstacle (fence, hedge, screen, green wall)",
                ApplicableGeometryTypes = new List<MironoGeometryKind>
                {
                    MironoGeometryKind.Brep,
                    MironoGeometryKind.Extrusion,
                    MironoGeometryKind.Mesh,
                    MironoGeometryKind.Surface
                },
                RequireClosed = false,
                Parameters = new List<ParameterDefinition>
                {
                    new ParameterDefinition
                    {
                        // Porous obstacles offer ten options in porous_preset, defaulting to
                        // porous_fence_light. Porosity 0.5 (0–1), absorption 0.4 and transmission
                        // loss 5 dB (0–50) do not change with the enum choice. RequireClosed is
                        // false, so open surfaces such as screens are accepted.
                        Key = "name",
                        Name = "Name",
                        Type = ParameterType.String,
                        DefaultValue = ""
                    },
                    new ParameterDefinition
                    {
                        Key = "porous_preset",
                        Name = "Porous Preset",
                        Type = ParameterType.Enum,
                        DefaultValue = "porous_fence_light",
                        EnumOptions = new[]
                        {
                            "hedge_dense_summer", "hedge_moderate_summer", "hedge_winter_leaf_off",
                            "green_wall_dense", "green_wall_light",
                            "porous_fence_heavy", "porous_fence_light", "wire_mesh_fence",
                            "bush_belt", "reed_bed"
                        }
                    },
                    new ParameterDefinition
                    {
                        Key = "porosity",
                        Name = "Porosity",
                        Type = ParameterType.Number,
                        DefaultValue = "0.5",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 1 }
                    },
                    new ParameterDefinition
                    {
                        Key = "acoustic_absorption",
                        Name = "Acoustic Absorption (α)",
                        Type = ParameterType.Number,
                        DefaultValue = "0.4",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 1 }
                    },
                    new ParameterDefinition
                    {
                        Key = "transmission_loss",
                        Name = "Transmission Loss (dB)",
                        Type = ParameterType.Number,
                        DefaultValue = "5.0",
                        Validation = new ValidationRules { MinValue = 0, MaxValue = 50, Units = "dB" }
                    }
                }
            });

            // Returned as buildings, road_surfaces, terrain, trees, porous.
            return presets;
        }

        /// <summary>
        /// The category switches and every preset definition above use literal strings, not these
        /// constants, so changing a value here alone would leave lookups and stored categories
        /// unchanged.
        /// </summary>
        public static class Categories
        {
            /// <summary>
            /// Equals the literal the urban switch arm matches after lowercasing.
            /// </summary>
            public const string Urban = "urban";
            /// <summary>
            /// Equals the literal the climate switch arm matches after lowercasing.
            /// </summary>
            public const string Climate = "climate";
        }

        /// <summary>
        /// The dispatchers compare sub-categories with ==, so callers must pass these exact
        /// lowercase values to get a single sub-category's presets; any other casing returns the
        /// whole category.
        /// </summary>
        public static class SubCategories
        {
            /// <summary>
            /// Selects GetUrban2DPresets in GetUrbanPresets and is the SubCategory of every 2D
            /// urban definition.
            /// </summary>
            public const string Urban2D = "2d";
            /// <summary>
            /// Selects GetUrban3DPresets and is the SubCategory that TransformPresetForGeometryType
            /// writes on converted plots.
            /// </summary>
            public const string Urban3D = "3d";
            /// <summary>
            /// Selects GetMaterialPresets; climate presets in other sub-categories name these
            /// material ids through material_preset_id.
            /// </summary>
            public const string Material = "material";
            /// <summary>
            /// Selects GetWindPresets, whose presets apply only to Brep and Mesh geometry.
            /// </summary>
            public const string Wind = "wind";
            /// <summary>
            /// Selects GetRadiationPresets, whose four ids that repeat material ids are reachable
            /// only through this value.
            /// </summary>
            public const string Radiation = "radiation";
            /// <summary>
            /// Selects GetAcousticsPresets, the last list joined in the climate catalogue when no
            /// sub-category is given.
            /// </summary>
            public const string Acoustics = "acoustics";
        }
    }
}
