/*
 * Defines the string keys for per-object semantic attributes as constants, grouped into core, CFD,
 * comfort, LCA, social, radiation, acoustics and thermal sets, all prefixed "mirono:". It also
 * builds and parses category blob keys, which are prefixed "normero:". The helper methods build
 * fresh collections on every call: default core values, the full core key list, per-category key
 * lists, the computed-key set and display names. GetCategoryBlobKey builds keys of the form
 * normero:category[:subcategory], and the two Extract methods read them back. The nested
 * ValidationRules checks single string values and treats null or empty as valid in its numeric,
 * cluster id and JSON checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Normero.Features.Semantic.Core
{
    /// <summary>
    /// Canonical schema for the Mirono Semantic system.
    /// This class defines all valid semantic keys, their types, usage rules, and validation.
    /// </summary>
    public static class MironoSemanticsSchema
    {
        // ============================================
        // CORE SEMANTIC KEYS (Always present)
        // ============================================

        public static class CoreKeys
        {
            // Object Classification
            public const string Type = "mirono:type";
            public const string Subtype = "mirono:subtype";

            // Metadata
            public const string Id = "mirono:id";
            public const string Name = "mirono:name";
            public const string Layer = "mirono:layer";

            // Geometric Computed Properties (calculated by Rhino/Grasshopper)
            public const string Area = "mirono:area";
            public const string Volume = "mirono:volume";
            public const string Height = "mirono:height";
            public const string Elevation = "mirono:elevation";
            public const string Orientation = "mirono:orientation";

            // Topology Properties
            public const string ClusterId = "mirono:clusterId";
            public const string SpaceId = "mirono:spaceId";
            public const string FloorLevel = "mirono:floorLevel";
            public const string GraphNodeId = "mirono:graphNodeId";
            public const string Neighbors = "mirono:neighbors";

            // Contextual Properties
            public const string SemanticType = "mirono:semanticType";
            public const string ContextWeight = "mirono:contextWeight";
            public const string VisibilityScore = "mirono:visibilityScore";
            public const string Complexity = "mirono:complexity";

            // Material & Structure
            public const string Material = "mirono:material";
            public const string MaterialThickness = "mirono:materialThickness";
            public const string StructuralType = "mirono:structuralType";

            // Versioning
            public const string Created = "mirono:created";
            public const string Modified = "mirono:modified";
            public const string Version = "mirono:version";

            // Custom Extensions
            public const string Tags = "mirono:tags";
            public const string Notes = "mirono:notes";
        }

        // ============================================
        // CFD SEMANTIC KEYS
        // ============================================

        public static class CFDKeys
        {
            /// <summary>
            /// Every CFD key shares the "mirono:cfd." prefix. GetCategoryKeys("cfd") returns all
            /// seven of them plus the blob key "normero:cfd", and it is the only multi-key list
            /// that mixes the two prefixes.
            /// </summary>
            public const string Preset = "mirono:cfd.preset";
            public const string BoundaryCondition = "mirono:cfd.boundaryCondition";
            public const string RoughnessPreset = "mirono:cfd.roughnessPreset";
            public const string VegetationPreset = "mirono:cfd.vegetationPreset";
            public const string PorousPreset = "mirono:cfd.porousPreset";
            public const string Parameters = "mirono:cfd.params";
            public const string Mesh = "mirono:cfd.mesh";
        }

        // ============================================
        // COMFORT SEMANTIC KEYS
        // ============================================

        public static class ComfortKeys
        {
            /// <summary>
            /// The comfort, LCA and social groups each end with a Parameters key. GetCategoryKeys
            /// lists every key of each of these groups and adds no blob key for them.
            /// </summary>
            public const string Preset = "mirono:comfort.preset";
            public const string ThermalMass = "mirono:comfort.thermalMass";
            public const string Insulation = "mirono:comfort.insulation";
            public const string SolarGain = "mirono:comfort.solarGain";
            public const string NaturalVentilation = "mirono:comfort.naturalVentilation";
            public const string Parameters = "mirono:comfort.params";
        }

        // ============================================
        // LCA SEMANTIC KEYS
        // ============================================

        public static class LCAKeys
        {
            public const string Preset = "mirono:lca.preset";
            public const string EmbodiedCarbon = "mirono:lca.embodiedCarbon";
            public const string EmbodiedEnergy = "mirono:lca.embodiedEnergy";
            public const string LifespanYears = "mirono:lca.lifespanYears";
            public const string RecyclabilityScore = "mirono:lca.recyclabilityScore";
            public const string Parameters = "mirono:lca.params";
        }

        // ============================================
        // SOCIAL SEMANTIC KEYS
        // ============================================

        public static class SocialKeys
        {
            public const string Preset = "mirono:social.preset";
            public const string AccessibilityScore = "mirono:social.accessibilityScore";
            public const string VisibilityToPublic = "mirono:social.visibilityToPublic";
            public const string ProximityToServices = "mirono:social.proximityToServices";
            public const string CommunityValue = "mirono:social.communityValue";
            public const string Parameters = "mirono:social.params";
        }

        /// <summary>
        /// Default values for core keys.
        /// </summary>
        public static Dictionary<string, string> GetDefaultKeys()
        {
            // Each call returns a new dictionary with a fresh Guid and the current UTC time in
            // round-trip "O" format, so separate calls get distinct ids. Only 13 of the 27 core
            // keys get defaults; Subtype, Name, Layer, Volume and the others are left out rather
            // than set to empty. Computed numbers start as empty strings, which IsValidNumeric
            // accepts. ClusterId starts at "-1", the lowest value IsValidClusterId accepts, and
            // Tags starts as "[]", which IsValidJson accepts.
            return new Dictionary<string, string>
            {
                [CoreKeys.Type] = "object",
                [CoreKeys.Id] = Guid.NewGuid().ToString(),
                [CoreKeys.Created] = DateTime.UtcNow.ToString("O"),
                [CoreKeys.Version] = "1.0",

                // Areas/Heights (computed, initially empty)
                [CoreKeys.Area] = "",
                [CoreKeys.Height] = "",
                [CoreKeys.Elevation] = "",

                // Topology (initially empty)
                [CoreKeys.ClusterId] = "-1",
                [CoreKeys.FloorLevel] = "0",

                [CoreKeys.SemanticType] = "",

                // Context
                [CoreKeys.ContextWeight] = "",

                // Metadata
                [CoreKeys.Tags] = "[]",
                [CoreKeys.Notes] = ""
            };
        }

        /// <summary>
        /// Gets all valid core keys.
        /// </summary>
        public static List<string> GetAllCoreKeys()
        {
            // Returns a new list on every call, holding all 27 CoreKeys constants in declaration
            // order. A constant added to CoreKeys does not appear here unless it is also added to
            // this list.
            return new List<string>
            {
                CoreKeys.Type,
                CoreKeys.Subtype,
                CoreKeys.Id,
                CoreKeys.Name,
                CoreKeys.Layer,
                CoreKeys.Area,
                CoreKeys.Volume,
                CoreKeys.Height,
                CoreKeys.Elevation,
                CoreKeys.Orientation,
                CoreKeys.ClusterId,
                CoreKeys.SpaceId,
                CoreKeys.FloorLevel,
                CoreKeys.GraphNodeId,
                CoreKeys.Neighbors,
                CoreKeys.SemanticType,
                CoreKeys.ContextWeight,
                CoreKeys.VisibilityScore,
                CoreKeys.Complexity,
                CoreKeys.Material,
                CoreKeys.MaterialThickness,
                CoreKeys.StructuralType,
                CoreKeys.Created,
                CoreKeys.Modified,
                CoreKeys.Version,
                CoreKeys.Tags,
                CoreKeys.Notes
            };
        }

        /// <summary>
        /// Matches the category without regard to case and returns a new list on each call. Only
        /// "semantics", "cfd", "comfort", "lca" and "social" have lists. Any other name, including
        /// "radiation", "acoustics", "thermal" and blob-only names such as "urban", yields an empty
        /// list. A null category throws, because ToLower is called on it.
        /// </summary>
        public static List<string> GetCategoryKeys(string category)
        {
            return category.ToLower() switch
            {
                "semantics" => new List<string> { "normero:semantics" },
                "cfd" => new List<string>
                {
                    CFDKeys.Preset,
                    CFDKeys.BoundaryCondition,
                    CFDKeys.RoughnessPreset,
                    CFDKeys.VegetationPreset,
                    CFDKeys.PorousPreset,
                    CFDKeys.Parameters,
                    CFDKeys.Mesh,
                    "normero:cfd"
                },
                "comfort" => new List<string>
                {
                    ComfortKeys.Preset,
                    ComfortKeys.ThermalMass,
                    ComfortKeys.Insulation,
                    ComfortKeys.SolarGain,
                    ComfortKeys.NaturalVentilation,
                    ComfortKeys.Parameters
                },
                "lca" => new List<string>
                {
                    LCAKeys.Preset,
                    LCAKeys.EmbodiedCarbon,
                    LCAKeys.EmbodiedEnergy,
                    LCAKeys.LifespanYears,
                    LCAKeys.RecyclabilityScore,
                    LCAKeys.Parameters
                },
                "social" => new List<string>
                {
                    SocialKeys.Preset,
                    SocialKeys.AccessibilityScore,
                    SocialKeys.VisibilityToPublic,
                    SocialKeys.ProximityToServices,
                    SocialKeys.CommunityValue,
                    SocialKeys.Parameters
                },
                _ => new List<string>()
            };
        }

        /// <summary>
        /// Builds a blob key such as "normero:cfd", or "normero:cfd:roughness" when a
        /// sub-category is given. Unlisted categories still produce "normero:" plus the lowered
        /// name, so any category gets a key.
        /// </summary>
        public static string GetCategoryBlobKey(string category, string? subCategory = null)
        {
            // For example, ("Wind", null) falls through to the last arm and gives "normero:wind",
            // while ("CFD", null) matches the "cfd" arm and gives "normero:cfd".
            var baseKey = category.ToLowerInvariant() switch
            {
                "semantics" => "normero:semantics",
                "urban"     => "normero:urban",
                "climate"   => "normero:climate",
                "cfd"       => "normero:cfd",
                "solar"     => "normero:solar",
                "program"   => "normero:program",
                "structure" => "normero:structure",
                _ => $"normero:{category.ToLowerInvariant()}"
            };

            // Only null or "" counts as missing. A whitespace subCategory such as " " still adds a
            // segment, giving "normero:cfd: ".
            return string.IsNullOrEmpty(subCategory)
                ? baseKey
                : $"{baseKey}:{subCategory.ToLowerInvariant()}";
        }

        /// <summary>
        /// The radiation, acoustics and thermal keys use snake_case suffixes, unlike the camelCase
        /// of the other groups, so lookups must match these exact strings. GetKeyDisplayName turns
        /// their underscores into spaces.
        /// </summary>
        public static class RadiationKeys
        {
            public const string PropertySet    = "mirono:radiation.properties";
            public const string VegetationMode = "mirono:radiation.vegetation_mode";
            public const string AlbedoSW       = "mirono:radiation.albedo_sw";
            public const string EmissivityLW   = "mirono:radiation.emissivity_lw";
            public const string TransmittanceSW = "mirono:radiation.transmittance_sw";
            public const string TauDir         = "mirono:radiation.tau_dir";
            public const string TauDif         = "mirono:radiation.tau_dif";
        }

        public static class AcousticsKeys
        {
            public const string Preset             = "mirono:acoustics.preset";
            public const string RoadSpeed          = "mirono:acoustics.road_speed";
            public const string RoadFlow           = "mirono:acoustics.road_flow";
            public const string HeavyVehicleRatio  = "mirono:acoustics.heavy_vehicle_ratio";
            public const string SourceType         = "mirono:acoustics.type";
            public const string IsAcousticSource   = "mirono:acoustics.is_source";
        }

        public static class ThermalKeys
        {
            public const string PropertySet      = "mirono:thermal.properties";
            public const string ProviderType     = "mirono:thermal.provider";
            public const string CategoryOffset   = "mirono:thermal.category_offset_k";
            public const string UserFieldKey     = "mirono:thermal.user_field_key";
        }

        /// <summary>
        /// Builds its 13-key set on every call and checks membership with the default ordinal,
        /// case-sensitive comparer, so "Mirono:area" is not treated as computed. FloorLevel is not
        /// in the set although GetDefaultKeys fills it, and Modified is in it while Created is not.
        /// </summary>
        public static bool IsComputedKey(string key)
        {
            var computedKeys = new HashSet<string>
            {
                CoreKeys.Area,
                CoreKeys.Volume,
                CoreKeys.Height,
                CoreKeys.Elevation,
                CoreKeys.ClusterId,
                CoreKeys.SpaceId,
                CoreKeys.GraphNodeId,
                CoreKeys.Neighbors,
                CoreKeys.SemanticType,
                CoreKeys.ContextWeight,
                CoreKeys.VisibilityScore,
                CoreKeys.Complexity,
                CoreKeys.Modified
            };
            return computedKeys.Contains(key);
        }

        /// <summary>
        /// Only 12 keys have hand-written names, two of them CFD keys. The dictionary is rebuilt on
        /// each call, and lookup is exact and case-sensitive.
        /// </summary>
        public static string GetKeyDisplayName(string key)
        {
            var names = new Dictionary<string, string>
            {
                [CoreKeys.Type] = "Type",
                [CoreKeys.Subtype] = "Subtype",
                [CoreKeys.Name] = "Name",
                [CoreKeys.Area] = "Area (m²)",
                [CoreKeys.Height] = "Height (m)",
                [CoreKeys.ClusterId] = "Cluster ID",
                [CoreKeys.FloorLevel] = "Floor Level",
                [CoreKeys.SemanticType] = "Semantic Type",
                [CoreKeys.ContextWeight] = "Context Weight",
                [CoreKeys.Material] = "Material",
                [CFDKeys.RoughnessPreset] = "Roughness Preset",
                [CFDKeys.BoundaryCondition] = "Boundary Condition"
            };

            // Keys without a mapped name fall back to a cleaned form of the key. For example
            // "mirono:lca.embodiedCarbon" becomes "lca embodiedCarbon" and
            // "mirono:acoustics.road_speed" becomes "acoustics road speed".
            return names.TryGetValue(key, out var name) ? name : key.Replace("mirono:", "").Replace(".", " ").Replace("_", " ");
        }

        public static bool IsCategoryBlobKey(string key)
        {
            // The prefix check ignores case, so "NormeRo:cfd" also counts as a blob key.
            return key.StartsWith("normero:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the segment after "normero:" and before any next colon, keeping its original
        /// case, so "NORMERO:CFD:roughness" gives "CFD". Keys without the prefix give null, and a
        /// null key throws at the prefix check.
        /// </summary>
        public static string? ExtractCategoryFromBlobKey(string key)
        {
            if (!IsCategoryBlobKey(key)) return null;

            // Splitting into at most two parts keeps any later colons in the remainder. For
            // example "normero:cfd:roughness" gives "cfd:roughness".
            var withoutPrefix = key.Split(':', 2);
            if (withoutPrefix.Length == 2)
            {
                var remainder = withoutPrefix[1];
                var colonIndex = remainder.IndexOf(':');
                // A remainder that starts with a colon, as in "normero::x", has colonIndex 0
                // and is returned whole.
                if (colonIndex > 0)
                {
                    return remainder.Substring(0, colonIndex);
                }
                // A key of just "normero:" reaches here with an empty remainder and returns ""
                // rather than null.
                return remainder;
            }

            return null;
        }

        /// <summary>
        /// Unlike ExtractCategoryFromBlobKey, this splits on every colon, so empty segments count.
        /// For "normero::x" this returns "x", while the category method returns ":x" for the same
        /// key.
        /// </summary>
        public static string? ExtractSubCategoryFromBlobKey(string key)
        {
            if (!IsCategoryBlobKey(key)) return null;

            var parts = key.Split(':');
            // For "normero:cfd:roughness:extra", only "roughness" is returned. For
            // "normero:cfd" the result is null.
            if (parts.Length >= 3)
            {
                return parts[2];
            }

            return null;
        }

        /// <summary>
        /// This class is nested in MironoSemanticsSchema and is separate from the top-level
        /// ValidationRules data class in the same namespace. Inside this schema class, the simple
        /// name refers to this static class.
        /// </summary>
        public static class ValidationRules
        {
            public static bool IsValidType(string value)
            {
                // The value is lowered with the current culture before lookup, so "Building"
                // passes. A null value lowers to null, is not found, and returns false rather than
                // throwing.
                var validTypes = new[] { "building", "terrain", "tree", "porous", "object", "undefined" };
                return Array.IndexOf(validTypes, value?.ToLower()) >= 0;
            }

            /// <summary>
            /// Validates that a value is a valid double.
            /// </summary>
            public static bool IsValidNumeric(string value)
            {
                // Null or empty passes. Otherwise parsing uses the current culture, so whether
                // "1,5" passes depends on the machine's number format.
                return string.IsNullOrEmpty(value) || double.TryParse(value, out _);
            }

            /// <summary>
            /// Validates that a value is a valid integer.
            /// </summary>
            public static bool IsValidClusterId(string value)
            {
                // Null or empty passes. Otherwise the text must be a whole number of at least -1,
                // so "-1" and "7" pass while "-2" and "3.0" fail.
                return string.IsNullOrEmpty(value) || (int.TryParse(value, out var id) && id >= -1);
            }

            /// <summary>
            /// Validates that a value is valid JSON.
            /// </summary>
            public static bool IsValidJson(string value)
            {
                // Null or empty passes without parsing, which lets the default Notes value ""
                // through. The default Tags value "[]" parses as a JSON array.
                if (string.IsNullOrEmpty(value)) return true;
                try
                {
                    // Any parse failure, such as "[1," or "abc", is caught by the bare catch and
                    // reported as false instead of being thrown to the caller.
                    JsonDocument.Parse(value);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
