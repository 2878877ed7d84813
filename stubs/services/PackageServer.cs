// Stands in for the Rhino package server (Yak): each published version of a package is a folder
// {packages}/{name}/{version}/ holding its manifest.yml. GET /packages/{name} answers the newest version.
using System.Text.Json.Nodes;

namespace Services;

public static class PackageServer
{
    public static void Map(WebApplication app, string root)
    {
        app.MapGet("/packages/{name}", (string name, HttpRequest r) =>
        {
            var versions = Versions(root, name);
            return versions.Count == 0 ? NotFound() : Results.Json(Describe(r, root, name, versions[^1]));
        });
    }

    /// <summary>The published versions of a package (folders with a manifest.yml), oldest first.</summary>
    private static List<string> Versions(string root, string name)
    {
        var dir = Path.Combine(root, name);
        if (name.Contains("..") || !Directory.Exists(dir)) return new List<string>();
        var versions = Directory.GetDirectories(dir)
            .Where(d => File.Exists(Path.Combine(d, "manifest.yml")))
            .Select(d => Path.GetFileName(d)!)
            .ToList();
        versions.Sort(CompareVersions);
        return versions;
    }

    private static JsonObject Describe(HttpRequest r, string root, string name, string version)
    {
        var manifestPath = Path.Combine(root, name, version, "manifest.yml");
        var manifest = ReadManifest(manifestPath);
        return new JsonObject
        {
            ["name"] = manifest.TryGetValue("name", out var n) ? n[0] : name,
            ["version"] = manifest.TryGetValue("version", out var v) ? v[0] : version,
            ["authors"] = manifest.TryGetValue("authors", out var a) ? string.Join(", ", a) : "",
            ["description"] = manifest.TryGetValue("description", out var d) ? d[0] : "",
            ["updated_at"] = File.GetLastWriteTimeUtc(manifestPath).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            ["url"] = $"{SignIn.BaseUrl(r)}/packages/{name}",
        };
    }

    /// <summary>Reads the "key: value" lines and "- item" lists of a package manifest.</summary>
    private static Dictionary<string, List<string>> ReadManifest(string path)
    {
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        List<string>? current = null;
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.TrimEnd();
            if (line.Length == 0 || line.TrimStart().StartsWith('#')) continue;
            if (line.TrimStart().StartsWith("- ") && current != null)
            {
                current.Add(Unquote(line.TrimStart()[2..]));
                continue;
            }
            var colon = line.IndexOf(':');
            if (colon <= 0 || char.IsWhiteSpace(line[0])) continue;
            current = new List<string>();
            result[line[..colon].Trim()] = current;
            var value = line[(colon + 1)..].Trim();
            if (value.Length > 0 && value != "|" && value != ">") current.Add(Unquote(value));
        }
        return result;
    }

    private static string Unquote(string s) => s.Trim().Trim('"', '\'');

    /// <summary>Numeric order where both parse as versions (pre-release suffix dropped), else ordinal.</summary>
    private static int CompareVersions(string a, string b) =>
        Version.TryParse(a.Split('-')[0], out var va) && Version.TryParse(b.Split('-')[0], out var vb)
            ? va.CompareTo(vb) != 0 ? va.CompareTo(vb) : string.CompareOrdinal(b, a)
            : string.CompareOrdinal(a, b);

    private static IResult NotFound() => Results.Json(new JsonObject { ["detail"] = "Not found." }, statusCode: 404);
}
