// Stands in for the weather-file site (climate.onebuilding.org): a station of the plug-in's station list
// (epw-stations.json, copied beside the program) is served under a WMO region folder as {FileName}.zip,
// holding {FileName}.epw computed on request from a simple climate model seeded by the station id: annual
// and daily temperature waves with day-to-day weather, clear-sky sun through cloud, and a prevailing wind
// with random veer. Not measured data.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;

namespace Services;

public static class WeatherFiles
{
    public static void Map(WebApplication app, string stationList)
    {
        app.MapGet("/{region:regex(^WMO_Region_\\d+_\\w+$)}/{**path}", (string path) =>
        {
            var name = Path.GetFileName(path);
            var station = JsonNode.Parse(File.ReadAllText(stationList))!.AsArray()
                .FirstOrDefault(s => name.Equals($"{s!["FileName"]}.zip", StringComparison.OrdinalIgnoreCase));
            if (station == null)
                return Results.NotFound();

            using var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            using (var w = new StreamWriter(zip.CreateEntry($"{station["FileName"]}.epw").Open()))
                w.Write(Epw(station));
            return Results.File(ms.ToArray(), "application/zip", name);
        });
    }

    /// <summary>The header with the station's name and position, then the 8760 hours of 2017.</summary>
    private static string Epw(JsonNode s)
    {
        double lat = (double)s["Latitude"]!, lon = (double)s["Longitude"]!, phi = lat * Math.PI / 180;
        int tz = (int)Math.Round(lon / 15);
        var rnd = new Random(int.Parse((string)s["StationId"]!, CultureInfo.InvariantCulture));
        var epw = new StringBuilder();
        epw.Append(CultureInfo.InvariantCulture, $"LOCATION,{s["Location"]},{s["StateCode"]},{s["CountryCode"]},model,{s["StationId"]},{lat},{lon},{tz},0\n")
           .Append("DESIGN CONDITIONS,0\nTYPICAL/EXTREME PERIODS,0\nGROUND TEMPERATURES,0\nHOLIDAYS/DAYLIGHT SAVINGS,No,0,0,0\n")
           .Append("COMMENTS 1,Computed from a simple climate model; not measured data\nCOMMENTS 2,\nDATA PERIODS,1,1,Data,Sunday, 1/ 1,12/31\n");

        // Warmer towards the equator; the coldest day is about 20 January in the north, 20 July in the south.
        double mean = 30 - 0.35 * Math.Abs(lat), swing = 0.15 * lat, anomaly = 0, cloud = 0.5, veer = 0;
        for (var day = new DateTime(2017, 1, 1); day.Year == 2017; day = day.AddDays(1))
        {
            anomaly = 0.7 * anomaly + 4 * (rnd.NextDouble() - 0.5);
            cloud = 0.5 * cloud + 0.5 * rnd.NextDouble();
            var daily = mean - swing * Math.Cos(2 * Math.PI * (day.DayOfYear - 20) / 365) + anomaly;
            var dew = daily - 4 - 6 * (1 - cloud);
            var decl = 23.45 * Math.PI / 180 * Math.Sin(2 * Math.PI * (284 + day.DayOfYear) / 365);
            for (int h = 1; h <= 24; h++)
            {
                var t = daily + (2 + 4 * (1 - cloud)) * Math.Cos(2 * Math.PI * (h - 15) / 24);
                var rh = 100 * Math.Exp(17.625 * dew / (243.04 + dew) - 17.625 * t / (243.04 + t));
                var omega = (h - 12.5 + lon / 15 - tz) * Math.PI / 12;
                var cosz = Math.Max(0, Math.Sin(phi) * Math.Sin(decl) + Math.Cos(phi) * Math.Cos(decl) * Math.Cos(omega));
                var dni = cosz > 0 ? 1367 * Math.Pow(0.7, Math.Pow(1 / cosz, 0.678)) * (1 - cloud) : 0;
                var dhi = 1367 * cosz * (0.1 + 0.3 * cloud);
                var ghi = dni * cosz + dhi;
                var ir = (0.75 + 0.2 * cloud) * 5.67e-8 * Math.Pow(t + 273.15, 4);
                veer = 0.9 * veer + 80 * (rnd.NextDouble() - 0.5);
                var speed = Math.Max(0, 2 + 4 * cloud + 4 * (rnd.NextDouble() - 0.5));
                epw.Append(CultureInfo.InvariantCulture, $"2017,{day.Month},{day.Day},{h},60,?,{t:0.0},{dew:0.0},{rh:0},101325,{1367 * cosz:0},{(cosz > 0 ? 1367 : 0)},{ir:0},")
                   .Append(CultureInfo.InvariantCulture, $"{ghi:0},{dni:0},{dhi:0},{ghi * 110:0},{dni * 95:0},{dhi * 120:0},0,{(int)Math.Round((585 + veer) / 10) % 36 * 10},{speed:0.0},")
                   .Append(CultureInfo.InvariantCulture, $"{cloud * 10:0},{cloud * 10:0},9999,99999,9,999999999,999,.999,999,99,999,999,99\n");
            }
        }
        return epw.ToString();
    }
}
