// Stands in for the weather-file site (climate.onebuilding.org): every EPW file kept under the weather
// folder, laid out as on the site (WMO_Region_{n}_{Region}/{country}/{state}/{file}.epw), is served as a
// ZIP archive at the same path with .zip, zipped on request. The EPW files there were made for the tests
// from a simple climate model (see their COMMENTS lines); they are not measured data.
using System.IO.Compression;

namespace Services;

public static class WeatherFiles
{
    public static void Map(WebApplication app, string root)
    {
        var rootFull = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
        app.MapGet("/{region:regex(^WMO_Region_\\d+_\\w+$)}/{**path}", (string region, string path) =>
        {
            if (!path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                return Results.NotFound();
            var epw = Path.GetFullPath(Path.Combine(rootFull, region, path[..^4] + ".epw"));
            if (!epw.StartsWith(rootFull, StringComparison.Ordinal) || !File.Exists(epw))
                return Results.NotFound();

            using var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
                zip.CreateEntryFromFile(epw, Path.GetFileName(epw), CompressionLevel.Optimal);
            return Results.File(ms.ToArray(), "application/zip", Path.GetFileName(path));
        });
    }
}
