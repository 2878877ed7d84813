using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Normero.Features.Urban.Services;

// ── Per-plot computed metrics ──────────────────────────────────────────────────
public class PlotComputeMetrics
{
    public double  SiteArea        { get; set; }
    public double  FootprintArea   { get; set; }   // sum of all block footprints (floor 0)
    public double  Coverage        { get; set; }   // FootprintArea / SiteArea × 100  (%)
    public double  Gfa             { get; set; }   // sum of all generated block footprints plus manual footprint × floors  [m²]
    public double  Gla             { get; set; }   // Gfa × 0.85 — standard efficiency ratio [m²]
    public double  Bua             { get; set; }   // alias of Gfa [m²]
    public double  Far             { get; set; }   // Gfa / SiteArea  — belongs in [m²/m²]
    public double  Fsi             { get; set; }   // alias of Far
    public double  Gsi             { get; set; }   // Sum(footprint) / SiteArea
    public double  Osr             { get; set; }   // (1 − Gsi) / Fsi
    public double  AvgFloors       { get; set; }   // Fsi / Gsi
    public string  BuildingHeight  { get; set; } = ""; // "G", "G+1", ..., "G+N"
    public int     CapacityUnits   { get; set; }   // Count of distinct unit groupings
    public int     ManualBrepCount { get; set; }   // Count of manual breps on this plot

    // ── Shape metrics ──────────────────────────────────────────────────────────
    // Oriented bounding-box aspect ratio of the plot boundary: length / width.
    public double  AspectRatio          { get; set; } = 1.0;

    // Rectangularity = SiteArea / OBB_Area (0–1).
    // 1.0 = perfect rectangle; lower = increasingly irregular polygon.
    public double  Rectangularity       { get; set; } = 1.0;

    // HasFrontage = 1.0 if the boundary has frontage edges on the given roads; 0.0 otherwise.
    public double  HasFrontage          { get; set; } = 1.0;

    // OSR qualifier label: "Low" / "Moderate" / "High" / "Very High".
    public string  OsrBand              { get; set; } = "";

    // ── Context-Aware Metrics ──────────────────────────────────────────────────
    // EnclosureRatio = AvgFloors × FloorHeight / RoadWidth  (0 = not computed).
    public double EnclosureRatio          { get; set; }

    // Passive Volume Ratio = boundary perimeter × setback height / footprint area (0–1).
    public double PassiveVolumeRatio      { get; set; }

    // 0–1 solar orientation score.
    public double SolarOrientationScore   { get; set; }

    // True when this plot is flagged as lost space.
    public bool IsLostSpace               { get; set; } = false;
    public SpacematrixTypology Typology   { get; set; } = SpacematrixTypology.Unclassified;

    // Composite 0–100 score.
    public double UrbanQualityScore       { get; set; }

    // Estimated max daylight hours.
    public double SunlightHoursMax        { get; set; }

    // Generated block surface GUIDs (comma-separated)
    public string                    SurfaceIds        { get; set; } = "";

    // ── Payload serializer ─────────────────────────────────────────────────────
    public Dictionary<string, object> ToDictionary()
    {
        // Ratios are rounded to 3 places and areas to 2, so consumers see rounded values while the
        // properties keep full precision.
        return new Dictionary<string, object>
        {
            ["site_area"]        = Math.Round(SiteArea,      2),
            ["coverage"]         = Math.Round(Coverage,      1),
            ["gfa"]              = Math.Round(Gfa,           2),
            ["gla"]              = Math.Round(Gla,           2),
            ["bua"]              = Math.Round(Bua,           2),
            ["far"]              = Math.Round(Far,           3),
            ["fsi"]              = Math.Round(Fsi,           3),
            ["gsi"]              = Math.Round(Gsi,           3),
            ["osr"]              = Math.Round(Osr,           3),
            ["avg_floors"]       = Math.Round(AvgFloors,     2),
            ["building_height"]  = BuildingHeight,
            ["capacity_units"]   = CapacityUnits,
            ["retail_space"]     = 0.0,                  // reserved
            ["aspect_ratio"]     = Math.Round(AspectRatio,   2),
            ["rectangularity"]   = Math.Round(Rectangularity, 3),
            ["has_frontage"]     = HasFrontage,          // 1.0 = has road frontage
            ["enclosure_ratio"]  = Math.Round(EnclosureRatio, 2),
            ["pvr"]              = Math.Round(PassiveVolumeRatio, 3),
            ["solar_orientation_score"] = Math.Round(SolarOrientationScore, 3),
            ["lost_space"]       = IsLostSpace,
            ["typology_class"]   = Typology.ToString(),
            ["urban_quality_score"] = Math.Round(UrbanQualityScore, 1),
            ["osr_band"]         = OsrBand,              // "Low" / "Moderate" / "High" / "Very High"
            ["sunlight_hours_max"]= Math.Round(SunlightHoursMax, 3),
            ["surface_ids"]      = SurfaceIds,           // comma-separated list of Rhino Guids of generated blocks
        };
    }

    /// <summary>
    /// Urban Quality Score: composite of solar score and PVR, enclosure ratio (peak at 1.5)
    /// and GSI (best between 0.20 and 0.50); zero for lost space.
    /// </summary>
    public static double ComputeUrbanQualityScore(
        double solarOrientationScore,
        double passiveVolumeRatio,
        double enclosureRatio,
        double gsi,
        bool   isLostSpace)
    {
        if (isLostSpace) return 0.0;

        // PVR is capped at 1 and the solar score clamped to 0–1 by the calculator, so this mean
        // stays in 0–1.
        double solarComponent = (solarOrientationScore + passiveVolumeRatio) * 0.50;

        // Peaks at 1.0 when the ratio is 1.5 and falls to 0 at 4.0; e.g. 2.75 gives 1 − 1.25/2.5 =
        // 0.5. A zero ratio means not computed and scores 0.
        double enclosureComponent = enclosureRatio > 0
            ? Math.Max(0, 1.0 - Math.Abs(enclosureRatio - 1.5) / 2.5)
            : 0.0;

        // Ramps up linearly below 0.20 and down above 0.50, reaching 0 at GSI 1.0; e.g. GSI 0.10
        // gives 0.5 and 0.75 gives 0.5.
        double gsiComponent;
        if (gsi >= 0.20 && gsi <= 0.50) gsiComponent = 1.0;
        else if (gsi < 0.20)            gsiComponent = gsi / 0.20;
        else                            gsiComponent = Math.Max(0, 1.0 - (gsi - 0.50) / 0.50);

        // Weights sum to 1, so raw lies in 0–1 and ×100 maps to 0–100; e.g. solar 0.6, enclosure
        // 0.5, GSI 1.0 give 30 + 15 + 20 = 65.
        double raw = solarComponent * 0.50 + enclosureComponent * 0.30 + gsiComponent * 0.20;
        return Math.Round(Math.Max(0, Math.Min(100, raw * 100)), 1);
    }

    // ── OSR qualifier labels ───────────────────────────────────────────────────
    public static string ScoreOsrBand(double osr)
    {
        // Bands are half-open: exactly 0.5 is "Moderate" and exactly 4.0 is "Very High". The OSR
        // of 0 set for empty plots lands in "Low".
        if (osr < 0.5)  return "Low";
        if (osr < 1.5)  return "Moderate";
        if (osr < 4.0)  return "High";
        return              "Very High";
    }

    // ── Spacematrix typology classification ────────────────────────────────────
    public static SpacematrixTypology Classify(double fsi, double gsi, double avgFloors)
    {
        // Rules are tested in order, so a plot matching several gets the first; Court wins over
        // Slab for high coverage at four floors or fewer.
        if (fsi <= 0 || gsi <= 0) return SpacematrixTypology.Unclassified;

        if (gsi >= 0.50 && avgFloors <= 4.0)
            return SpacematrixTypology.Court;          // high coverage, low height

        if (fsi >= 2.50 && gsi < 0.25)
            return SpacematrixTypology.Tower;          // slender vertical mass

        // Reached only when GSI < 0.50 or floors > 4, and not Tower.
        if (fsi >= 1.20 && gsi >= 0.20)
            return SpacematrixTypology.Slab;           // Standard horizontal volume

        if (fsi >= 0.50 && gsi >= 0.40)
            return SpacematrixTypology.Row;            // Linear/low-rise mass

        // Catch-all for any positive FSI/GSI pair that matched nothing above.
        return SpacematrixTypology.Villa;              // Loose individual structure
    }
}
