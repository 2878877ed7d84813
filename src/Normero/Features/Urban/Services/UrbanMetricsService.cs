/*
 * Computes per-plot urban context metrics from a boundary curve, road curves and neighbor ids, and
 * keeps results in a lock-guarded cache keyed by object Guid. Calculate derives compactness,
 * bounding-box aspect ratio, orientation and a solar score from the boundary alone. It then
 * derives accessibility, frontage length and plot position from closest-point distances between
 * boundary samples and each road. Calculate does not write to the cache; callers store results
 * through CacheMetrics. The shared-boundary helpers stand apart and use curve-curve overlap
 * events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Normero.Features.Urban.Services;

public class UrbanMetrics
{
    public double        Compactness        { get; set; }
    public double        AspectRatio        { get; set; }
    /// <summary>
    /// North when the bounding box is taller than wide, otherwise East, square boxes included.
    /// </summary>
    public SolarOrientation Orientation     { get; set; }
    public double        SolarOrientationScore { get; set; }  // 0–1 engineering score
    public PlotPosition  Position           { get; set; }
    /// <summary>
    /// 1 / (1 + d / 10) for box-center-to-road distance d: 0 gives 1, 10 gives 0.5.
    /// </summary>
    public double        AccessibilityScore { get; set; }
    public int           CornerCount        { get; set; }
    /// <summary>
    /// Summed length of boundary sample chords that lie near any road, in model units.
    /// </summary>
    public double        Frontage           { get; set; }
    public int           NeighborCount      { get; set; }
}

public class UrbanMetricsService
{
    /// <summary>
    /// Shared by every caller of Instance; all reads and writes go through _cacheLock.
    /// </summary>
    private readonly Dictionary<Guid, UrbanMetrics> _metricsCache = new();
    private readonly object _cacheLock = new();

    private static UrbanMetricsService? _instance;
    /// <summary>
    /// Created on first access through ??=.
    /// </summary>
    public static UrbanMetricsService Instance => _instance ??= new UrbanMetricsService();

    public void CacheMetrics(Guid objectId, UrbanMetrics metrics)
    {
        lock (_cacheLock)
        {
            _metricsCache[objectId] = metrics;
        }
    }

    /// <summary>
    /// Returns null on a miss rather than computing metrics.
    /// </summary>
    public UrbanMetrics? GetCachedMetrics(Guid objectId)
    {
        lock (_cacheLock)
        {
            return _metricsCache.TryGetValue(objectId, out var metrics) ? metrics : null;
        }
    }

    public void ClearCache()
    {
        lock (_cacheLock)
        {
            _metricsCache.Clear();
        }
    }

    public UrbanMetrics Calculate(
        Curve boundary,
        IEnumerable<Curve> roads,
        IEnumerable<Guid> neighbors,
        double tolerance = 0.01,
        double unitScale = 1.0,
        IEnumerable<double>? roadHalfWidths = null)
    {
        var metrics = new UrbanMetrics();

        // Compactness = (4π × Area) / Perimeter²   [0 = elongated, 1 = circular]
        var amp = AreaMassProperties.Compute(boundary);
        // A null area result gives area 0 and so compactness 0; a square of side 10 scores 4π·100
        // / 1600 ≈ 0.785.
        double area = amp?.Area ?? 0.0;
        double perimeter = boundary.GetLength();
        metrics.Compactness = perimeter > 0
            ? (4.0 * Math.PI * area) / (perimeter * perimeter)
            : 0;

        // Aspect ratio from axis-aligned bounding box, shorter side capped at unit-scale minimum
        var bbox = boundary.GetBoundingBox(true);
        double width  = bbox.Max.X - bbox.Min.X;
        double height = bbox.Max.Y - bbox.Min.Y;
        // Axis-aligned, so a rotated plot can read squarer than its true shape; 30 × 10 gives 3,
        // and the 0.001 × unitScale floor keeps a flat box from dividing by zero.
        metrics.AspectRatio = Math.Max(width, height) / Math.Max(Math.Min(width, height), 0.001 * unitScale);
        metrics.Orientation = height > width ? SolarOrientation.North : SolarOrientation.East;

        // Solar orientation score: sub-sample boundary edges, weight by edge length
        metrics.SolarOrientationScore = ComputeSolarOrientationScore(boundary, unitScale);

        // Accessibility: inverse distance to nearest road (scale threshold)
        var centroid = bbox.Center;
        var roadsList = roads.ToList();
        var halfWidthsList = roadHalfWidths?.ToList();
        double minDistToRoad = roadsList.Any()
            ? roadsList.Min(r => DistanceToCurve(centroid, r))
            : double.MaxValue;
        // With no roads the distance is taken as 100, giving 1 / 11 ≈ 0.09.
        metrics.AccessibilityScore = 1.0 / (1.0 + (minDistToRoad == double.MaxValue ? 100 : minDistToRoad) / 10.0);

        // Frontage: proximity to road curves
        double maxHalfWidth = halfWidthsList != null && halfWidthsList.Count > 0 ? halfWidthsList.Max() : 0.0;
        // Largest half width 6 and tolerance 0.01 give 6.05; the helpers use this shared value
        // only for roads beyond the half-width list, and add another 5 × tolerance.
        double frontageThreshold = maxHalfWidth > 0
            ? maxHalfWidth + tolerance * 5
            : 2 * unitScale; // 2m default in meters
        metrics.Frontage = CalculateProximityFrontage(boundary, roadsList, halfWidthsList, frontageThreshold, tolerance);

        // Position: derived from how many distinct roads this plot faces and its neighbor count.
        // Corner    — faces 2+ roads
        // MidBlock  — faces exactly 1 road
        // Interior  — faces no road, has at least 1 neighbor
        // Island    — faces no road, has no neighbor
        int roadsFacedCount = CountFrontageRoads(boundary, roadsList, halfWidthsList, frontageThreshold, tolerance);
        var neighborList    = neighbors.ToList();
        int neighborCount   = neighborList.Count;
        // Road count decides first, so a plot facing two roads is Corner even with no neighbors.
        metrics.Position    = roadsFacedCount >= 2 ? PlotPosition.Corner
                            : roadsFacedCount == 1 ? PlotPosition.MidBlock
                            : neighborCount   > 0  ? PlotPosition.Interior
                            :                        PlotPosition.Island;
        metrics.NeighborCount = neighborCount;
        metrics.CornerCount = EstimateCornerCount(boundary, tolerance);

        return metrics;
    }

    private double DistanceToCurve(Point3d point, Curve curve)
    {
        curve.ClosestPoint(point, out double t);
        return point.DistanceTo(curve.PointAt(t));
    }

    /// <summary>
    /// Counts polyline vertices, dropping the repeated end point of a closed curve: a square gives
    /// 5 points and 4 corners, while a curved boundary splits into many segments and reports many
    /// corners.
    /// </summary>
    private int EstimateCornerCount(Curve curve, double tolerance = 0.01)
    {
        var polyline = curve.ToPolyline(tolerance, tolerance, tolerance, 1000.0);
        return polyline != null ? (polyline.IsClosed ? polyline.PointCount - 1 : polyline.PointCount) : 0;
    }

    private double CalculateProximityFrontage(Curve boundary, List<Curve> roads,
        List<double>? halfWidths, double proximityThreshold, double tolerance)
    {
        if (roads.Count == 0) return 0.0;

        // At least 40 samples; a 200-unit boundary with tolerance 0.01 gives 200 / 0.5 = 400.
        int sampleCount = Math.Max(40, (int)(boundary.GetLength() / (tolerance * 50)));
        // With ends included this returns sampleCount + 1 parameters, so the loop walks
        // sampleCount chords, each tested at its starting sample point.
        double[]? ts = boundary.DivideByCount(sampleCount, true);
        if (ts == null || ts.Length < 2) return 0.0;

        double frontageLength = 0.0;

        for (int i = 0; i < ts.Length - 1; i++)
        {
            Point3d mid  = boundary.PointAt(ts[i]);
            double segLen = boundary.PointAt(ts[i]).DistanceTo(boundary.PointAt(ts[i + 1]));

            for (int ri = 0; ri < roads.Count; ri++)
            {
                // A road's own half width applies when the list covers its index, else the shared
                // threshold, plus 5 × tolerance either way.
                double threshold = (halfWidths != null && ri < halfWidths.Count ? halfWidths[ri] : proximityThreshold) + tolerance * 5;
                roads[ri].ClosestPoint(mid, out double rt);
                if (mid.DistanceTo(roads[ri].PointAt(rt)) <= threshold)
                {
                    frontageLength += segLen;
                    // Stopping at the first matching road keeps a chord near two roads from being
                    // counted twice.
                    break; // counted for this segment, move to next
                }
            }
        }

        return frontageLength;
    }

    private int CountFrontageRoads(Curve boundary, List<Curve> roads,
        List<double>? halfWidths, double proximityThreshold, double tolerance)
    {
        if (roads.Count == 0) return 0;

        // Coarser than frontage sampling: at least 20, else length / (tolerance × 100), such as
        // 200 for a 200-unit boundary.
        int sampleCount = Math.Max(20, (int)(boundary.GetLength() / (tolerance * 100)));
        double[]? ts = boundary.DivideByCount(sampleCount, true);
        if (ts == null || ts.Length < 2) return 0;

        int roadsFaced = 0;
        // Each road is checked on its own, so one plot can face several roads and become Corner.
        for (int ri = 0; ri < roads.Count; ri++)
        {
            double threshold = (halfWidths != null && ri < halfWidths.Count ? halfWidths[ri] : proximityThreshold) + tolerance * 5;
            int hits = 0;
            foreach (double t in ts)
            {
                Point3d p = boundary.PointAt(t);
                roads[ri].ClosestPoint(p, out double rt);
                if (p.DistanceTo(roads[ri].PointAt(rt)) <= threshold) hits++;
            }
            // Needs ≥2 sample hits to claim road-facing (avoids single case noise)
            if (hits >= 2) roadsFaced++;
        }
        return roadsFaced;
    }

    /// <summary>
    /// True only when the curves run along each other within tolerance; plain crossing points do
    /// not count.
    /// </summary>
    public bool HasSharedBoundary(Curve curve1, Curve curve2, double tolerance)
    {
        var intersections = Intersection.CurveCurve(curve1, curve2, tolerance, tolerance);
        return intersections.Any(e => e.IsOverlap);
    }

    public double SharedBoundaryLength(Curve curve1, Curve curve2, double tolerance)
    {
        var intersections = Intersection.CurveCurve(curve1, curve2, tolerance, tolerance);
        double totalLength = 0.0;
        foreach (var evt in intersections)
        {
            if (evt.IsOverlap)
            {
                // Trims curve1 to the overlap interval, so the total is measured along curve1; a
                // null trim adds nothing.
                var overlap = curve1.Trim(evt.OverlapA);
                if (overlap is not null) totalLength += overlap.GetLength();
            }
        }
        return totalLength;
    }

    /// <summary>
    /// Computes a 0–1 score: the share of boundary length whose edges run
    /// within ±30° of the +X direction.
    /// </summary>
    private static double ComputeSolarOrientationScore(Curve boundary, double unitScale = 1.0)
    {
        // Open or invalid boundaries score 0, as do those whose polyline has fewer than three
        // points.
        if (!boundary.IsValid || !boundary.IsClosed) return 0.0;

        // Convert to polyline first — NurbsCurve/LineCurve expose .Point(t) not IList<Point3d>
        var polyCurve2 = boundary.ToPolyline(0.05, 0.05, 0.1 * unitScale, 500.0);
        if (polyCurve2 == null) return 0.0;
        var polyline = polyCurve2.ToPolyline();
        if (polyline == null) return 0.0;
        var pts = polyline.ToArray();
        if (pts.Length < 3) return 0.0;

        // Sub-sample edges, weight by edge length
        double solarWeight = 0.0;
        double totalWeight = 0.0;

        for (int i = 0; i < pts.Length - 1; i++)
        {
            var d = pts[i + 1] - pts[i];
            double len = d.Length;
            if (len < 1e-6) continue;

            // Cosine of the edge's angle to +X, where 0.866 is cos 30°; edges running toward −X
            // never count, so the boundary's traversal direction changes the score.
            double cosAngle = d.X / len;

            totalWeight += len;
            if (cosAngle >= 0.866)  // within ±30°
                solarWeight += len;
        }

        // A 30 × 10 rectangle traced counterclockwise from its lower-left corner counts only its
        // 30-long bottom edge, so 30 / 80 = 0.375.
        return totalWeight > 0 ? solarWeight / totalWeight : 0.0;
    }
}
