/*
 * Builds the CloudCFD settings tree as nested string-keyed dictionaries, starting from a fresh
 * default tree and deep-merging in the first user JSON file that can be read. ValidateConfig can
 * then check the result, and GetSection reads it one section at a time. JSON is converted into the
 * same dictionary, list and primitive shapes the defaults use, so merged values can be read the
 * same way whatever their source. Callers normally call LoadConfig first and pass its result on.
 * The other public methods only read or copy the dictionaries they are given.
 */
using System.Text.Json;

namespace Normero.Features.CloudCFD.Core;

/// <summary>Layered JSON config loader with deep-merge defaults.</summary>
public static class CfdConfig
{
    /// <summary>Default connection and CFD pipeline settings.</summary>
    public static Dictionary<string, object?> Defaults => new()
    {
        ["server"] = new Dictionary<string, object?>
        {
            ["url"] = "https://203.0.113.10",
            ["verify_ssl"] = false
        },
        ["project"] = new Dictionary<string, object?>
        {
            ["name"] = "",
            ["number"] = "",
            ["company"] = ""
        },
        ["domain"] = new Dictionary<string, object?>
        {
            ["cell_size"] = 20.0,
            ["align_bottom"] = true,
            ["center_xy"] = true,
            ["square"] = true,
            ["xy_scale"] = 3.0,
            ["xy_offset"] = 1.0,
            ["z_scale"] = 5.0
        },
        ["mesh"] = new Dictionary<string, object?>
        {
            ["default_surface"] = new Dictionary<string, object?>
            {
                ["Plane"] = new Dictionary<string, object?>
                {
                    ["level"] = new Dictionary<string, object?> { ["min"] = 3, ["max"] = 3 }
                }
            },
            ["snappy_overrides"] = new Dictionary<string, object?>()
        },
        ["solution"] = new Dictionary<string, object?>
        {
            ["cpus"] = 64,
            ["case_type"] = "VirtualWindTunnel",
            ["iterations"] = new Dictionary<string, object?> { ["init"] = 2400, ["run"] = 1500 },
            ["number_of_angles"] = 16,
            ["boundary_conditions"] = new Dictionary<string, object?>
            {
                ["MaxY"] = new Dictionary<string, object?>
                {
                    ["preset"] = "atmBoundaryLayer",
                    ["overrides"] = new Dictionary<string, object?>
                    {
                        ["U"] = "{Uref 5; Zref 10; flowDir (0 -1 0);}",
                        ["epsilon"] = "{Uref 5; Zref 10; flowDir (0 -1 0);}"
                    }
                },
                ["MinY"] = new Dictionary<string, object?> { ["preset"] = "fixedPressure" },
                ["MaxZ"] = new Dictionary<string, object?> { ["preset"] = "wallSlip" },
                ["MinX"] = new Dictionary<string, object?> { ["preset"] = "wallSlip" },
                ["MaxX"] = new Dictionary<string, object?> { ["preset"] = "wallSlip" },
                ["MinZ"] = new Dictionary<string, object?>
                {
                    ["preset"] = "wall",
                    ["overrides"] = new Dictionary<string, object?>
                    {
                        ["nut"] = "{value uniform 0.5;}"
                    }
                }
            }
        },
        ["vegetation"] = new Dictionary<string, object?>
        {
            ["darcy_coefficient"] = 0,
            ["default_coefficients"] = new Dictionary<string, object?>
            {
                ["TreesLight"] = 0.25,
                ["TreesStandard"] = 1.0,
                ["TreesDense"] = 2.5,
                ["TreesVeryDense"] = 5.0,
                ["TreesUBERDense"] = 8.0
            }
        },
        ["animation"] = new Dictionary<string, object?>
        {
            ["enabled"] = false,
            ["frames"] = 200,
            ["write_interval"] = 5
        }
    };

    /// <summary>Load config from optional explicit path and default locations.</summary>
    public static Dictionary<string, object?> LoadConfig(string? path = null)
    {
        // Candidates are tried in the order they are added: the explicit path, then the two
        // per-user application-data files. Only the first one that exists and parses is used, and
        // later candidates are never merged in.
        var candidates = new List<string>();
        if (!string.IsNullOrEmpty(path))
            candidates.Add(path);

        // If the application-data folder can't be resolved, only the explicit path is tried. With
        // neither available, the defaults alone are returned.
        var appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (!string.IsNullOrEmpty(appdata))
            candidates.Add(Path.Combine(appdata, "Normero", "cfd_config.json"));

        if (!string.IsNullOrEmpty(appdata))
            candidates.Add(Path.Combine(appdata, "sol", "wind_config.json"));

        Dictionary<string, object?>? userCfg = null;
        string? configPath = null;
        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                // A read or parse failure skips to the next candidate instead of failing the load.
                // That includes a JSON root that isn't an object, because EnumerateObject throws
                // on it.
                try
                {
                    userCfg = ParseJsonDict(File.ReadAllText(candidate));
                    configPath = candidate;
                    break;
                }
                catch (Exception)
                {
                    // continue
                }
            }
        }

        // Both branches go through DeepMerge, so the result has every default key, and user values
        // replace defaults leaf by leaf.
        var merged = userCfg != null ? DeepMerge(Defaults, userCfg) : DeepMerge(Defaults, new Dictionary<string, object?>());
        // _config_path records which file was loaded and is present only when one was. It sits
        // beside the real sections, so any code that iterates top-level keys will see it.
        if (configPath != null)
            merged["_config_path"] = configPath;

        return merged;
    }

    /// <summary>Recursively merge overrideDict into baseDict copy.</summary>
    public static Dictionary<string, object?> DeepMerge(
        Dictionary<string, object?> baseDict,
        Dictionary<string, object?> overrideDict)
    {
        // Only the top level is copied here. Nested dictionaries are rebuilt only where the
        // override also holds a dictionary under that key; all other nested values are carried
        // over as the same instances.
        var result = new Dictionary<string, object?>(baseDict);
        foreach (var (key, val) in overrideDict)
        {
            // A null override value leaves the base value in place rather than erasing it.
            if (val == null)
                continue;

            // Recursion happens only when both sides are dictionaries; a list, a scalar or a type
            // mismatch replaces the base value whole. For example, base solution {cpus 64,
            // case_type VirtualWindTunnel} with override solution {cpus 32} gives {cpus 32,
            // case_type VirtualWindTunnel}. An override of iterations = 10 would instead replace
            // the whole iterations dictionary.
            if (result.TryGetValue(key, out var baseVal) &&
                baseVal is Dictionary<string, object?> baseChild &&
                val is Dictionary<string, object?> overrideChild)
            {
                result[key] = DeepMerge(baseChild, overrideChild);
            }
            else
            {
                result[key] = val;
            }
        }

        return result;
    }

    /// <summary>Validate minimum required fields. Returns list of issues.</summary>
    public static List<string> ValidateConfig(Dictionary<string, object?> cfg)
    {
        // Issues are collected rather than thrown, so an empty list means every check passed. Only
        // the server section is required; a missing domain or solution section is not reported.
        var issues = new List<string>();

        var server = GetSection(cfg, "server");
        if (server == null || !server.ContainsKey("url") || string.IsNullOrEmpty(server["url"]?.ToString()))
            issues.Add("server.url is empty");

        var domain = GetSection(cfg, "domain");
        // cell_size and cpus are checked only when their keys are present. Values are converted
        // before comparison, so both int and double entries coming from JSON are accepted.
        if (domain != null && domain.TryGetValue("cell_size", out var cellSize) && Convert.ToDouble(cellSize) <= 0)
            issues.Add($"domain.cell_size must be > 0 (got {cellSize})");

        var solution = GetSection(cfg, "solution");
        if (solution != null)
        {
            if (solution.TryGetValue("cpus", out var cpus) && Convert.ToInt32(cpus) <= 0)
                issues.Add("solution.cpus must be > 0");

            var validTypes = new HashSet<string>
            {
                "SimpleCase", "VirtualWindTunnel", "MeshOnly", "MeshIndependenceStudy"
            };
            // A null case_type is compared as empty text, which is not in the set, so it is
            // reported. An absent key is not checked at all.
            if (solution.TryGetValue("case_type", out var caseType) && !validTypes.Contains(caseType?.ToString() ?? ""))
                issues.Add($"solution.case_type '{caseType}' not in [{string.Join(", ", validTypes)}]");
        }

        return issues;
    }

    public static Dictionary<string, object?>? GetSection(Dictionary<string, object?> cfg, string key)
    {
        // Returns null both when the key is absent and when it holds something other than a
        // dictionary, such as a list or a scalar.
        return cfg.TryGetValue(key, out var val) && val is Dictionary<string, object?> dict ? dict : null;
    }

    private static Dictionary<string, object?> ParseJsonDict(string json)
    {
        // The JsonDocument is disposed on return, which is why every element is converted into
        // plain objects before this method exits.
        using var doc = JsonDocument.Parse(json);
        return ElementToDict(doc.RootElement);
    }

    private static Dictionary<string, object?> ElementToDict(JsonElement element)
    {
        var dict = new Dictionary<string, object?>();
        foreach (var prop in element.EnumerateObject())
            dict[prop.Name] = ElementToObject(prop.Value);
        return dict;
    }

    private static object? ElementToObject(JsonElement element)
    {
        // Numbers that fit in Int32 become int and all others become double, e.g. 64 becomes int
        // while 2.5 and 3000000000 become double. This is why readers convert with Convert or type
        // checks rather than a single cast.
        return element.ValueKind switch
        {
            JsonValueKind.Object => ElementToDict(element),
            JsonValueKind.Array => ElementToList(element),
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.TryGetInt32(out var i) ? i : element.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => element.ToString()
        };
    }

    /// <summary>
    /// Arrays become List&lt;object?&gt;, which DeepMerge treats as a leaf and replaces whole.
    /// </summary>
    private static List<object?> ElementToList(JsonElement element)
    {
        var list = new List<object?>();
        foreach (var item in element.EnumerateArray())
            list.Add(ElementToObject(item));
        return list;
    }
}
