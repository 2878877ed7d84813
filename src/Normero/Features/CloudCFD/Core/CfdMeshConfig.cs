/*
 * Builds the snappyHexMesh section of a mesh configuration from a template dictionary, wind data
 * and user mesh settings. BuildMeshConfig works in five ordered steps: it picks a default surface
 * level, adds one surface level per geometry and tree, adds one tree refinement region, adds one
 * set region per tree, and finally deep-merges any snappy_overrides from the config. The private
 * helpers create missing nested dictionaries and coerce loosely typed JSON-like values into
 * numbers.
 */
using Normero.Features.CloudCFD.Models;
using System.Collections.Generic;
using System.Linq;

namespace Normero.Features.CloudCFD.Core
{
    /// <summary>
    /// Mesh configuration builder: merges the domain mesh template with the mesh config
    /// and populates refinement regions, castellated surfaces, and set regions.
    /// </summary>
    public static class CfdMeshConfig
    {
        /// <summary>
        /// Build the fully-populated mesh config dict from the domain mesh template,
        /// the wind data and the mesh config.
        /// </summary>
        public static Dictionary<string, object> BuildMeshConfig(
            Dictionary<string, object> domainMesh,
            CfdWindData windData,
            Dictionary<string, object> cfgMesh,
            double cellSize)
        {
            // Every later step writes into the dictionary returned by this merge of the template
            // with an empty dictionary.
            var meshConfig = CfdConfig.DeepMerge(domainMesh, new Dictionary<string, object>());

            var snappy = GetOrCreateDict(meshConfig, "snappyhex_mesh");

            // --- 1. Default surface levels ----------------------------------
            int defaultRef = 3;
            if (cfgMesh.TryGetValue("default_surface", out var dsObj) &&
                dsObj is Dictionary<string, object> dsDict)
            {
                // The first usable value wins: an int, a double (truncated), or a dictionary with
                // "level" that is either a scalar or holds "min". For example,
                // {"Plane":{"level":{"min":4,"max":6}}} gives 4. A dictionary without "level"
                // stops the search with the level left at 3, and values of other types are
                // skipped.
                foreach (var val in dsDict.Values)
                {
                    if (val is int dsInt) { defaultRef = dsInt; break; }
                    if (val is double dsDouble) { defaultRef = (int)dsDouble; break; }
                    if (val is Dictionary<string, object> levelDict)
                    {
                        if (!levelDict.TryGetValue("level", out var levelObj)) break;
                        if (levelObj is Dictionary<string, object> lvlDict &&
                            lvlDict.TryGetValue("min", out var minObj))
                            defaultRef = ToInt(minObj, 3);
                        else
                            defaultRef = ToInt(levelObj, 3);
                        break;
                    }
                }
            }

            // Only one number is written, so min and max are always equal, even when the config
            // gave a different max.
            snappy["DefaultSurface"] = new Dictionary<string, object>
            {
                ["Plane"] = new Dictionary<string, object>
                {
                    ["level"] = new Dictionary<string, object>
                    {
                        ["min"] = defaultRef,
                        ["max"] = defaultRef,
                    },
                },
            };

            // --- 2. Castellated surfaces ------------------------------------
            var surfaces = new Dictionary<string, object>();

            // Surface entries are keyed by sanitized name, so a tree whose name sanitizes to the
            // same key as a geometry overwrites that geometry's level.
            foreach (var geo in windData.Geometries)
            {
                string sanitized = CfdLayers.SanitizeName(geo.Name);
                surfaces[sanitized] = new Dictionary<string, object>
                {
                    ["level"] = new Dictionary<string, object>
                    {
                        ["min"] = geo.Ref,
                        ["max"] = geo.Ref,
                    },
                };
            }

            foreach (var tree in windData.Trees)
            {
                string sanitized = CfdLayers.SanitizeName(tree.Name);
                surfaces[sanitized] = new Dictionary<string, object>
                {
                    ["level"] = new Dictionary<string, object>
                    {
                        ["min"] = tree.Ref,
                        ["max"] = tree.Ref,
                    },
                };
            }

            snappy["Surfaces"] = surfaces;

            // --- 3. Refinement regions (trees) ------------------------------
            var refRegions = new List<object>();
            foreach (var tree in windData.Trees)
            {
                string sanitized = CfdLayers.SanitizeName(tree.Name);
                refRegions.Add(new Dictionary<string, object>
                {
                    ["name"] = sanitized,
                    ["details"] = new Dictionary<string, object>
                    {
                        ["mode"] = "inside",
                        ["levels"] = $"(( {tree.Ref} {tree.Ref} ))",
                    },
                });
            }
            snappy["refinementRegions"] = refRegions;

            // --- 4. setSetRegions for trees ---------------------------------
            var setSetRegions = new List<object>();

            // Read locationInMesh from the existing Overrides
            double[]? locationInMesh = null;
            // This reads the template's Overrides before step 5 merges snappy_overrides, so a
            // locationInMesh given only in the config overrides does not reach keep_point.
            if (snappy.TryGetValue("Overrides", out var ovObj) &&
                ovObj is Dictionary<string, object> ovDict &&
                ovDict.TryGetValue("castellatedMeshControls", out var cmcObj) &&
                cmcObj is Dictionary<string, object> cmcDict &&
                cmcDict.TryGetValue("locationInMesh", out var locObj))
            {
                locationInMesh = ToDoubleArray(locObj);
            }

            foreach (var tree in windData.Trees)
            {
                string sanitized = CfdLayers.SanitizeName(tree.Name);
                var entry = new Dictionary<string, object>
                {
                    ["name"] = sanitized,
                    ["locations"] = new List<object> { true, true, false },
                    ["cell_zone"] = true,
                };
                if (locationInMesh != null)
                    entry["keep_point"] = new List<double>(locationInMesh);
                setSetRegions.Add(entry);
            }

            // BaseMesh is created or touched only when at least one tree exists.
            if (setSetRegions.Count > 0)
            {
                var baseMesh = GetOrCreateDict(meshConfig, "BaseMesh");
                baseMesh["setSetRegions"] = setSetRegions;
            }

            // --- 5. Apply snappy_overrides from config ----------------------
            if (cfgMesh.TryGetValue("snappy_overrides", out var soObj) &&
                soObj is Dictionary<string, object> soDict && soDict.Count > 0)
            {
                // A missing or non-dictionary Overrides entry is treated as empty before the
                // merge, and the merged result replaces it.
                var overrides = snappy.TryGetValue("Overrides", out var o) &&
                                o is Dictionary<string, object> od
                    ? od
                    : new Dictionary<string, object>();
                snappy["Overrides"] = CfdConfig.DeepMerge(overrides, soDict);
            }

            return meshConfig;
        }

        private static Dictionary<string, object> GetOrCreateDict(
            Dictionary<string, object> parent, string key)
        {
            // An existing value that is not a dictionary is overwritten with a new, empty one.
            if (parent.TryGetValue(key, out var existing) && existing is Dictionary<string, object> d)
                return d;
            var created = new Dictionary<string, object>();
            parent[key] = created;
            return created;
        }

        private static int ToInt(object? val, int def)
        {
            if (val is int i) return i;
            if (val is double d) return (int)d;
            if (val is long l) return (int)l;
            // Anything else, including null, goes through its string form, and def is returned
            // when parsing fails.
            return int.TryParse(val?.ToString(), out int r) ? r : def;
        }

        private static double[]? ToDoubleArray(object? val)
        {
            if (val is List<double> doubleList) return doubleList.ToArray();
            if (val is List<object> list)
            {
                var arr = new double[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    // Elements that cannot be read as a double stay 0, so the array always keeps
                    // the list's length.
                    if (list[i] is double dv) arr[i] = dv;
                    else if (double.TryParse(list[i]?.ToString(), out double p)) arr[i] = p;
                }
                return arr;
            }
            // Any other type, such as a double[], yields null, and keep_point is then omitted.
            return null;
        }
    }
}
