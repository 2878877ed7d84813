/*
 * Turns a plot boundary, its generated block breps and any manually placed breps into one
 * PlotComputeMetrics. Compute measures site area and shape first. It then sums floor-0 footprints
 * and gross floor area, where manual breps add footprint × estimated floors. Coverage, FAR/FSI,
 * GSI, OSR and average floors follow under a minimum-area guard. Context metrics come next, and
 * typology, quality score and OSR band are delegated last to PlotComputeMetrics static helpers
 * because they read the ratios set before them. Length and area thresholds scale with unitScale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Normero.Features.Urban.Services;

/// <summary>
/// A manually placed brep on a plot.
/// </summary>
public record ManualBrepInfo
{
    public System.Guid ObjectId      { get; init; }
    public double      FootprintArea { get; init; }
    /// <summary>
    /// Divided by the effective floor height in Compute to estimate a floor count, so it is
    /// expected in model units.
    /// </summary>
    public double      Height        { get; init; }   // actual brep height (all floors combined)
    public Point3d     Centroid      { get; init; }
    /// <summary>
    /// When zero or negative, Compute falls back to the per-object override and then to the scaled
    /// 3 m default.
    /// </summary>
    public double      FloorHeight   { get; init; }   // 0 = use global default
}

/// <summary>
/// Computes per-plot density metrics (FAR, FSI, GSI, OSR).
/// </summary>
public static class PlotMetricsCalculator
{
    private const double DefaultFloorHeightMeters = 3.0;
    private const double DefaultEfficiency = 0.85;
    /// <summary>
    /// An area, so Compute scales it by unitScale squared; with unitScale 1000 the guard becomes
    /// 1000 square units.
    /// </summary>
    private const double MinSiteAreaGuardMetersSquared = 0.001;

    /// <summary>
    /// Computes metrics for a single plot from its closed boundary curve, the block breps
    /// generated inside it (floor-0 breps form the footprint), and any manual breps
    /// placed on the plot.
    /// </summary>
    public static PlotComputeMetrics Compute(
        Curve                        plotBoundary,
        IReadOnlyList<BlockBrep>     generatedBlocks,
        IReadOnlyList<ManualBrepInfo> manualBreps,
        Func<Guid, double>?          floorHeightOverride = null,
        double                       nearestRoadHalfWidth  = 0.0, // 0 = skip EnclosureRatio
        double                       solarOrientationScore = 0.0, // 0–1 composite
        double                       unitScale             = 1.0,
        List<Curve>?                 roadCurves            = null,
        List<double>?                roadHalfWidths        = null)
    {
        var m = new PlotComputeMetrics();

        double defaultFloorHeight = DefaultFloorHeightMeters * unitScale;
        double siteAreaGuardThreshold = MinSiteAreaGuardMetersSquared * unitScale * unitScale;

        // ── Site area from Rhino area mass property ────────────────────────────
        var areaProps = AreaMassProperties.Compute(plotBoundary);
        m.SiteArea = areaProps?.Area ?? 0.0;

        // ── Shape metrics: bounding-box aspect ratio & rectangularity ──────────
        try
        {
            // A boundary that is not already a polyline is approximated with 0.01 × unitScale
            // tolerance; the null and count check below skips shape metrics when no usable
            // polyline results.
            if (plotBoundary.TryGetPolyline(out Polyline boundaryPolyline) == false)
                plotBoundary.ToPolyline(0, 0, 0, 0, 0, 0.01 * unitScale, 0, 0, true)?.TryGetPolyline(out boundaryPolyline);

            if (boundaryPolyline != null && boundaryPolyline.Count >= 3)
            {
                // Build arrays from polyline for OrientedBoundingBox computation
                {
                    // Only X and Y are kept, so the box is measured in plan regardless of boundary
                    // elevation.
                    var xs = new double[boundaryPolyline.Count];
                    var ys = new double[boundaryPolyline.Count];
                    for (int i = 0; i < boundaryPolyline.Count; i++)
                    {
                        xs[i] = boundaryPolyline[i].X;
                        ys[i] = boundaryPolyline[i].Y;
                    }
                    var obb = Normero.Features.Systems.Core.OrientedBoundingBox.Compute(xs, ys);
                    double obbW = obb.Width;
                    double obbH = obb.Length;
                    double obbArea = obb.Area;

                    // A degenerate box leaves both shape metrics at their 1.0 defaults.
                    if (obbW > 1e-6 && obbArea > 1e-6)
                    {
                        m.AspectRatio     = obbH / obbW;
                        // SiteArea comes from the exact curve and the box from its polyline, so
                        // the ratio is capped at 1; a site of 80 in a box of 100 gives 0.8.
                        m.Rectangularity  = Math.Min(1.0, m.SiteArea / obbArea);
                    }
                }
            }

            // ── HasFrontage: Dynamic edge alignment with connected roads ───────
            if (roadCurves != null && roadCurves.Count > 0)
            {
                // Runs only when road curves are supplied; without them HasFrontage keeps its 1.0
                // default.
                var frontageEdges = Normero.Features.Systems.Core.SubdivisionAlgorithms.IdentifyFrontageEdges(
                    plotBoundary, roadCurves, roadHalfWidths ?? new List<double>(), MinSiteAreaGuardMetersSquared * unitScale, unitScale);
                m.HasFrontage = frontageEdges.Count > 0 ? 1.0 : 0.0;
            }
        }
        catch { /* fallback: HasFrontage remains 1.0 */ }

        // ── Sum footprint areas ────────────────────────────────────────────────
        double sumFootprint      = 0.0;
        // sumFootprint counts floor 0 only and drives coverage, while sumFoot adds every floor's
        // footprint into GFA; three 200 m² floors give 200 and 600.
        double sumFoot           = 0.0;
        int    maxGenFloors      = 0;
        // Distinct UnitIndex values, so one unit spread over several floor breps counts once.
        var    capacityUnitIds   = new HashSet<int>();

        foreach (var block in generatedBlocks)
        {
            if (block.FloorNumber == 0)
                sumFootprint += block.FootprintArea;
            sumFoot += block.FootprintArea;
            if (block.TotalFloors > maxGenFloors)
                maxGenFloors = block.TotalFloors;
            capacityUnitIds.Add(block.UnitIndex);
        }

        // ── Manual brep layer ──────────────────────────────────────────────────
        double manualFootprintSum = 0.0;
        double manualGfaSum       = 0.0;
        int    maxManualFloors    = 0;

        foreach (var mb in manualBreps)
        {
            manualFootprintSum += mb.FootprintArea;

            // Precedence: the brep's own FloorHeight, then a positive override result for its
            // ObjectId, then the scaled default.
            double effectiveFloorHeight =
                mb.FloorHeight > 0
                    ? mb.FloorHeight
                    : (floorHeightOverride != null
                        ? floorHeightOverride(mb.ObjectId) is var fh && fh > 0 ? fh : defaultFloorHeight
                        : defaultFloorHeight);

            // Rounded and floored at 1: height 10 over 3 gives 3 floors, while height 1 still
            // counts as one floor.
            int estimatedFloors  = Math.Max(1, (int)Math.Round(mb.Height / effectiveFloorHeight));
            manualGfaSum        += mb.FootprintArea * estimatedFloors;
            if (estimatedFloors > maxManualFloors) maxManualFloors = estimatedFloors;
        }

        // ── Composite totals ───────────────────────────────────────────────────
        m.FootprintArea = sumFootprint + manualFootprintSum;
        // Generated GFA is already per floor; manual GFA is footprint × estimated floors.
        m.Gfa           = sumFoot + manualGfaSum;
        m.Gla           = m.Gfa * DefaultEfficiency;
        m.Bua           = m.Gfa;

        m.ManualBrepCount = manualBreps.Count;
        m.CapacityUnits   = capacityUnitIds.Count;

        // ── Derived efficiency ratios ──────────────────────────────────────────
        if (m.SiteArea > siteAreaGuardThreshold)
        {
            // At or below the guard, Coverage and Far stay 0, which also leaves Fsi, Osr and
            // AvgFloors at 0 downstream.
            m.Coverage = (m.FootprintArea / m.SiteArea) * 100.0;
            m.Far      = m.Gfa / m.SiteArea;
        }

        m.Fsi = m.Far; // Far is defined as Gfa / SiteArea

        m.Gsi = m.SiteArea > siteAreaGuardThreshold
            ? m.FootprintArea / m.SiteArea
            : 0.0;

        // Gsi 0.4 and Fsi 1.2 give (1 − 0.4) / 1.2 = 0.5, which ScoreOsrBand labels Moderate.
        m.Osr = (m.Fsi > 0 && m.Gsi > 0) ? (1.0 - m.Gsi) / m.Fsi : 0.0;

        // Same example: 1.2 / 0.4 = 3 average floors.
        m.AvgFloors     = m.Gsi > 1e-6 ? m.Fsi / m.Gsi : 0.0;

        int maxFloorsOverall = Math.Max(maxGenFloors, maxManualFloors);
        // A tallest count of 4 floors gives G+3; 0 or 1 floor gives G.
        m.BuildingHeight = maxFloorsOverall <= 1 ? "G" : $"G+{maxFloorsOverall - 1}";

        // ── Context metrics (driven by caller) ─────────────────────────────────
        // EnclosureRatio = average building height ÷ road width.
        double roadTotalWidth = nearestRoadHalfWidth * 2.0;
        // Uses the default floor height, not per-brep heights: AvgFloors 3, floor height 3 and
        // half width 6 give 9 / 12 = 0.75.
        if (roadTotalWidth > 0.1 * unitScale && m.AvgFloors > 0)
        {
            m.EnclosureRatio = m.AvgFloors * defaultFloorHeight / roadTotalWidth;
        }

        // PVR: perimeter-weighted — perimeter × 6 m setback height ÷ footprint area.
        double boundaryPerimeter = plotBoundary.GetLength();
        double setbackHeight = 6.0 * unitScale; // 6-meter vertical clearance line
        if (m.FootprintArea > siteAreaGuardThreshold && boundaryPerimeter > 0)
        {
            double enclosedVolumeAtSetback = boundaryPerimeter * setbackHeight;
            // Perimeter 100 × 6 = 600 over a 400 footprint gives 1.5, capped to 1.0.
            m.PassiveVolumeRatio = Math.Min(1.0, enclosedVolumeAtSetback / m.FootprintArea);
        }

        double rawAzimuthScore = Math.Max(0, Math.Min(1.0, solarOrientationScore));
        m.SolarOrientationScore = rawAzimuthScore;

        // These calls read Fsi, Gsi, AvgFloors, EnclosureRatio, PassiveVolumeRatio and Osr, so
        // they must stay after all of them are set.
        m.Typology           = PlotComputeMetrics.Classify(m.Fsi, m.Gsi, m.AvgFloors);
        m.UrbanQualityScore  = PlotComputeMetrics.ComputeUrbanQualityScore(
            m.SolarOrientationScore, m.PassiveVolumeRatio, m.EnclosureRatio, m.Gsi, m.IsLostSpace);
        m.OsrBand            = PlotComputeMetrics.ScoreOsrBand(m.Osr);

        return m;
    }
}
