/*
 * Holds the fixed table of CFD layer names with their group and RGB color, plus helpers that split
 * names of the form "<refinement>_<name>_<coefficient>" into their parts. Each parser splits on
 * '_' independently and falls back to a default when a part is missing or not numeric.
 */
using Normero.Features.CloudCFD.Models;
using System;
using System.Globalization;

namespace Normero.Features.CloudCFD.Core
{
    /// <summary>
    /// Layer definitions and CFD-name parsers.
    /// </summary>
    public static class CfdLayers
    {
        /// <summary>
        /// Each entry holds a group, a CFD name and an RGB color in 0..255. Names in the same group
        /// share a group string, so the group is not a unique key.
        /// </summary>
        public static readonly (string LayerName, string CfdName, int R, int G, int B)[] LayerDefs =
        {
            ("Vegetation", "4_TreesLight_0.25",       40, 136,  8),
            ("Vegetation", "4_TreesStandard_1.0",    120, 186, 81),
            ("Vegetation", "4_TreesDense_2.5",       164, 216, 94),
            ("Vegetation", "4_TreesVeryDense_5.0",   196, 245, 47),
            ("Vegetation", "4_TreesUBERDense_8.0",   221, 255, 53),

            ("Geometry", "3_buildings-Far",     255, 220,  0),
            ("Geometry", "4_building-Medium",   255, 171,  0),
            ("Geometry", "5_buildings-Close",   253, 144,  0),
            ("Geometry", "6_buildings-Precise", 224,  28,  0),

            ("Terrain", "2_Terrain-Far",    91,  63, 34),
            ("Terrain", "3_Terrain-Medium", 156, 108, 89),
            ("Terrain", "4_Terrain-Close",  176, 136, 56),

            ("Regions", "4_Ref-medium", 130, 247, 255),
            ("Regions", "5_Ref-close",   77, 164, 227),

            ("Probes", "Probes_srf",      133, 0, 113),
            ("Probes", "Probes_paraview", 216, 0, 192),
            ("Probes", "Probes_livePT",   255, 0, 230),

            ("Roughness", "3_DenseCity_1.00",        148, 34,  53),
            ("Roughness", "3_CityLikeCarlsberg_0.70", 132, 59, 143),
            ("Roughness", "3_VeryRoughBush_0.50",    156, 129,  73),
            ("Roughness", "3_Rough_0.25",            105, 194, 117),
            ("Roughness", "3_RoughlyOpen_0.10",      192, 222, 169),
            ("Roughness", "3_Beach_0.005",           247, 252, 189),
            ("Roughness", "3_Sea_0.0002",            166, 215, 255),
            ("Roughness", "3_DEFAULT_0",             125, 125, 125),
            ("Roughness", "4_NearBy_50",             186, 135, 108),
        };

        /// <summary>
        /// Parsed with the helpers below, this name gives refinement 0, name "Wind" and coefficient
        /// 20.
        /// </summary>
        public const string TopLayerName = "0_Wind_20";

        /// <summary>
        /// For example, "4_building-Medium" becomes "4_building_Medium", which adds an underscore
        /// and so changes how the Parse methods would split it.
        /// </summary>
        public static string SanitizeName(string name) =>
            name.Replace("-", "_").Replace(" ", "").Trim();

        public static int ParseRefinement(string name)
        {
            var parts = name.Split('_');
            // "4_TreesDense_2.5" gives 4, while "Probes_srf" gives 0 because its first part is not
            // an integer.
            return parts.Length > 0 && int.TryParse(parts[0], out int r) ? r : 0;
        }

        public static string ParseName(string name)
        {
            var parts = name.Split('_');
            if (parts.Length < 2) return name;
            string before = parts[1];
            int pipe = before.IndexOf('|');
            // Anything after '|' in the second part is dropped, so "4_Trees|x_1" gives "Trees". A
            // name with no '_' is returned whole.
            return pipe >= 0 ? before.Substring(0, pipe) : before;
        }

        public static double ParseCoefficient(string name, double defaultValue = 0.0)
        {
            var parts = name.Split('_');
            // "3_Beach_0.005" gives 0.005, read with InvariantCulture, while "3_buildings-Far" has
            // no third part and returns defaultValue.
            return parts.Length > 2 && double.TryParse(parts[2], NumberStyles.Float,
                CultureInfo.InvariantCulture, out double v) ? v : defaultValue;
        }

        public static CfdWindData EmptyWindData() => new() { MainRes = 20 };
    }
}
