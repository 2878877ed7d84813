using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Normero.Features.Semantic.Interop;
using System.Linq;
using System.Threading;

namespace Normero.Core.Geometry
{
    public static class GridGenerator
    {
        /// <summary>
        /// A single sample point of an analysis grid.
        /// </summary>
        public class GridPoint
        {
            public Point3d Position { get; set; }
            public Vector3d Normal { get; set; }
            public int Index { get; set; }
            public double U { get; set; }
            public double V { get; set; }
            public bool IsValid { get; set; } = true;
        }

        // ───────────────────────────────────────────────────────────
        //  Grid result cache (1.12)
        //  Avoids regenerating identical grids across repeated runs
        //  of the same analysis (e.g. spinner changes that don't
        //  affect the grid config).
        // ───────────────────────────────────────────────────────────

        private sealed class GridCacheEntry
        {
            public readonly int SurfaceFingerprintHash;
            public readonly int UCount;
            public readonly int VCount;
            /// <summary>Spacing part of the cache key (0 for uniform grids).</summary>
            public readonly double Spacing;
            public readonly List<GridPoint> Grid;

            public GridCacheEntry(int fingerprint, int u, int v, double spacing, List<GridPoint> grid)
            {
                SurfaceFingerprintHash = fingerprint;
                UCount = u;
                VCount = v;
                Spacing = spacing;
                Grid = grid;
            }

            public bool Matches(int fingerprint, int u, int v, double spacing)
                => SurfaceFingerprintHash == fingerprint && UCount == u && VCount == v
                   && Math.Abs(Spacing - spacing) < 1e-9;
        }

        private static GridCacheEntry? _cachedGrid;

        /// <summary>
        /// The cache holds a single entry, so alternating between two surfaces or configurations
        /// misses every time. The fingerprint is a hash of domain, bounding box and face index, so
        /// different geometry with equal values also hits.
        /// </summary>
        private static List<GridPoint>? TryGetCached(Surface surface, int uCount, int vCount, double spacing = 0)
        {
            // Reads a local snapshot of the field, so a concurrent CacheGrid or ClearCache cannot
            // swap the entry between the null check and the match.
            var cache = _cachedGrid;
            if (cache == null) return null;
            var fp = ComputeSurfaceFingerprint(surface);
            if (!cache.Matches(fp, uCount, vCount, spacing)) return null;
            // Deep-copy so callers can mutate GridPoint.IsValid without corrupting the cache
            var copy = new List<GridPoint>(cache.Grid.Count);
            foreach (var g in cache.Grid)
                copy.Add(new GridPoint { Position = g.Position, Normal = g.Normal, Index = g.Index, U = g.U, V = g.V, IsValid = g.IsValid });
            return copy;
        }

        private static void CacheGrid(Surface surface, int uCount, int vCount, double spacing, List<GridPoint> grid)
        {
            var fp = ComputeSurfaceFingerprint(surface);
            // The entry is replaced atomically with a single store; the last writer wins. The list
            // passed in is stored as given, so the caller and the cache share those GridPoint
            // objects.
            Interlocked.Exchange(ref _cachedGrid, new GridCacheEntry(fp, uCount, vCount, spacing, grid));
        }

        /// <summary>Clears the grid result cache.</summary>
        public static void ClearCache()
            => Interlocked.Exchange(ref _cachedGrid, null);

        private static int ComputeSurfaceFingerprint(Surface surface)
        {
            // The bounding box alone is not enough: trimmed faces that share a surface can have
            // the same 3D box, so the domain and face index are mixed in as well.
            var bbox = surface.GetBoundingBox(false);
            var domain = surface.Domain(0);
            var vDomain = surface.Domain(1);
            // Include domain extents so grids for trimmed sub-spans do not collide (1.22: T-face 3D bbox matches full panel).
            int hash = System.HashCode.Combine(
                domain.T0, domain.T1, vDomain.T0, vDomain.T1);
            hash = System.HashCode.Combine(hash, bbox.Min.X, bbox.Min.Y, bbox.Min.Z);
            hash = System.HashCode.Combine(hash, bbox.Max.X, bbox.Max.Y, bbox.Max.Z);
            if (surface is BrepFace face)
                hash = System.HashCode.Combine(hash, face.FaceIndex);
            return hash;
        }

        /// <summary>
        /// Returns the effective surface parametric domain.
        /// For a <see cref="BrepFace"/>, if an outer loop is present, uses its
        /// trim-curve bounding box; otherwise falls back to the underlying surface domain.
        /// </summary>
        private static void EffectiveDomain(Surface surface, out Interval uDomain, out Interval vDomain)
        {
            uDomain = surface.Domain(0);
            vDomain = surface.Domain(1);

            if (surface is BrepFace face)
            {
                BrepLoop? outerLoop = null;
                foreach (var loop in face.Loops)
                    if (loop.LoopType == BrepLoopType.Outer) { outerLoop = loop; break; }

                if (outerLoop != null)
                {
                    // Start with inverted extremes so the first trim box always sets them; if the
                    // loop has no trims or only degenerate ones, the check below keeps the full
                    // surface domain.
                    double uMin = double.MaxValue, uMax = double.MinValue;
                    double vMin = double.MaxValue, vMax = double.MinValue;

                    foreach (var trim in outerLoop.Trims)
                    {
                        // X/Y of a trim's bounding box are its U/V parameters, because trims are
                        // 2D curves in the face's parameter space.
                        var bb = trim.GetBoundingBox(false);
                        if (bb.Min.X < uMin) uMin = bb.Min.X;
                        if (bb.Max.X > uMax) uMax = bb.Max.X;
                        if (bb.Min.Y < vMin) vMin = bb.Min.Y;
                        if (bb.Max.Y > vMax) vMax = bb.Max.Y;
                    }

                    if (uMin < uMax && vMin < vMax)
                    {
                        uDomain = new Interval(uMin, uMax);
                        vDomain = new Interval(vMin, vMax);
                    }
                }
            }
        }

        /// <summary>
        /// Generates a uniform grid of points on the specified surface using full surface domain.
        /// </summary>
        public static List<GridPoint> GenerateUniformGrid(Surface surface, int uCount, int vCount)
        {
            if (surface == null) throw new ArgumentNullException(nameof(surface));
            EffectiveDomain(surface, out var uDomain, out var vDomain);
            return GenerateUniformGrid(surface, uCount, vCount, uDomain, vDomain);
        }

        private static List<GridPoint> GenerateUniformGrid(Surface surface, int uCount, int vCount,
            Interval uDomain, Interval vDomain)
        {
            // Trim returns null when the interval does not lie within the curve's domain; the
            // whole isocurve is then used, so arc lengths can span past the requested sub-domain.
            Curve? IsoCurveInDomain(int dir, double c, Interval trimDomain)
            {
                Curve? iso = surface.IsoCurve(dir, c);
                if (iso == null)
                    return null;
                return iso.Trim(trimDomain) ?? iso;
            }

            if (surface == null) throw new ArgumentNullException(nameof(surface));
            if (uCount < 2 || vCount < 2)
                throw new ArgumentException("Grid must have at least 2 points in each direction");

            // ── Cache hit: return copy of a previous identical grid ──
            // Only grids over the effective domain are cached, since the cache key does not hold the domain.
            EffectiveDomain(surface, out var effU, out var effV);
            bool cacheable = effU == uDomain && effV == vDomain;
            var cached = cacheable ? TryGetCached(surface, uCount, vCount) : null;
            if (cached != null) return cached;

            // ── Cache miss: generate and store ───────────────────────
            var grid = new List<GridPoint>(uCount * vCount);

            // Pass 1: Identify V coordinates via 25%/50%/75% U-lines (arc-length uniform, trim-aware via intersection)
            double[] thirdU25 = ArcLengthParams(IsoCurveInDomain(1, uDomain.ParameterAt(0.25), vDomain), vCount);
            double[] thirdU50 = ArcLengthParams(IsoCurveInDomain(1, uDomain.ParameterAt(0.50), vDomain), vCount);
            double[] thirdU75 = ArcLengthParams(IsoCurveInDomain(1, uDomain.ParameterAt(0.75), vDomain), vCount);

            double[] allV = new double[vCount];
            for (int j = 0; j < vCount; j++)
                allV[j] = (thirdU25[j] + thirdU50[j] + thirdU75[j]) / 3.0;

            // Pass 2: For each V coordinate, generate arc-length uniform U coordinates along the U-curve
            double[][] allU = new double[vCount][];
            for (int j = 0; j < vCount; j++)
            {
                double v = allV[j];
                // Each row gets its own U parameters so points are spaced evenly by arc length
                // along that row, even where the surface tapers.
                allU[j] = ArcLengthParams(IsoCurveInDomain(0, v, uDomain), uCount);
            }

            // Pass 3: Evaluate surface at each (U,V)
            int index = 0;
            for (int j = 0; j < vCount; j++)
            {
                double v = allV[j];
                double[] uArr = allU[j];
                for (int i = 0; i < uCount; i++)
                {
                    double u = uArr[i];
                    Point3d position = surface.PointAt(u, v);
                    Vector3d normal = surface.NormalAt(u, v);
                    // Unitize leaves a zero normal unchanged at singular points such as poles;
                    // unlike the mesh paths, no fallback axis is applied here.
                    normal.Unitize();

                    grid.Add(new GridPoint
                    {
                        Position = position,
                        Normal = normal,
                        Index = index++,
                        U = u,
                        V = v
                    });
                }
            }

            if (cacheable)
                CacheGrid(surface, uCount, vCount, 0, grid);
            return grid;
        }

        /// <summary>
        /// Builds target curve parameters with uniform arc-length spacing between the first and last parameter.
        /// Falls back to uniform parameter spacing when the curve is missing or degenerate.
        /// </summary>
        private static double[] ArcLengthParams(Curve? curve, int count)
        {
            double[] arr = new double[count];
            if (curve != null && curve.GetLength() > 0)
            {
                double totalLen = curve.GetLength();
                for (int i = 0; i < count; i++)
                {
                    // count must be at least 2 or this divides by zero; GenerateUniformGrid
                    // enforces that. With count 5, t runs 0, 0.25, 0.5, 0.75, 1.
                    double t = (double)i / (count - 1);
                    double len = t * totalLen;
                    // LengthParameter can fail at degenerate spans; the fallback uses a
                    // parameter-uniform value for that sample, so one row can mix both spacings.
                    if (curve.LengthParameter(len, out double p))
                    {
                        arr[i] = p;
                    }
                    else
                    {
                        arr[i] = curve.Domain.ParameterAt(t);
                    }
                }
            }
            else
            {
                // degenerate or falling back cleanly onto unit interval of isocurve domain
                var iso = curve?.Domain ?? new Interval(0, 1);
                for (int i = 0; i < count; i++)
                    arr[i] = iso.ParameterAt(i / (double)(count - 1));
            }
            return arr;
        }

        /// <summary>
        /// Adjusts grid dimensions (uCount, vCount) so that cells are approximately square:
        /// cellU == cellV within 2%. Increments the over-dimension by 1 until balanced (max 3 iterations).
        /// </summary>
        private static (int u, int v) EnforceSquareCells(double worldU, double worldV,
            int uCount, int vCount)
        {
            // At most three increments, and only ever adding points, so the result can still be
            // outside ±2%. For example, worldU = 10, worldV = 5 and a 6×6 grid give a ratio of 2
            // after three steps become 9×6 (1.25 ratio).
            for (int iter = 0; iter < 3; iter++)
            {
                double cellU = worldU / Math.Max(1, uCount - 1);
                double cellV = worldV / Math.Max(1, vCount - 1);
                // cellV is never zero as long as worldV > 0, which every caller ensures with the
                // 1e-6 floors.
                double ratio = cellU / cellV;
                if (ratio > 1.02) uCount++;
                else if (ratio < 0.98) vCount++;
                else break;
            }
            return (uCount, vCount);
        }

        /// <summary>
        /// Generates a UV grid with approximately square cells (cellU == cellV) for 2D surfaces.
        /// Uses the average arc-length of isocurves as an unbiased estimator of world-space domain extents.
        /// </summary>
        public static List<GridPoint> GenerateSpacingGrid(Surface surface, double targetSpacing)
        {
            return GenerateSpacingGridWithCount(surface, targetSpacing, out _, out _);
        }

        /// <summary>
        /// Same as <see cref="GenerateSpacingGrid"/> but exposes the final UV dimensions so heatmap arrays match grid for trimmed faces.
        /// </summary>
        /// <param name="maxPointsHint">Optional upper bound on uCount*vCount. When > 0 and the
        /// target-spacing grid would exceed this limit, both dimensions are reduced proportionally
        /// while the cell aspect ratio is preserved.</param>
        public static List<GridPoint> GenerateSpacingGridWithCount(Surface surface, double targetSpacing, out int uCount, out int vCount, int maxPointsHint = 0)
        {
            double AverageIsoLength(Surface srf, int direction, Interval oppDomain)
            {
                double totalLen = 0;
                int count = 0;
                // Sample three parameters to average out any trim anomalies
                double[] tParams = { 0.25, 0.50, 0.75 };
                foreach (double t in tParams)
                {
                    double p = oppDomain.ParameterAt(t);
                    var c = srf.IsoCurve(direction, p);
                    if (c != null)
                    {
                        double len = c.GetLength();
                        if (len > 0)
                        {
                            totalLen += len;
                            count++;
                        }
                    }
                }
                return count > 0 ? totalLen / count : 0.0;
            }

            if (surface == null)
                throw new ArgumentNullException(nameof(surface));
            if (targetSpacing <= 0)
                throw new ArgumentException("Target spacing must be positive", nameof(targetSpacing));

            // Trimmed faces take the padded, validity-marked path; untrimmed ones fall through to
            // the plain grid over the effective domain.
            if (surface is BrepFace trimFace && FaceHasMeaningfulTrim(trimFace))
                return GenerateSpacingGridTrimAware(trimFace, targetSpacing,
                    out uCount, out vCount, maxPointsHint);

            EffectiveDomain(surface, out var uDomain, out var vDomain);

            // Primary worldU: V-direction isocurves span U-extent → use V-isocurve arc lengths.
            // Primary worldV: U-direction isocurves span V-extent → use U-isocurve arc lengths.
            double worldU = AverageIsoLength(surface, 0, vDomain); // V-direction isocurves span U
            double worldV = AverageIsoLength(surface, 1, uDomain); // U-direction isocurves span V

            // The fallback uses the full bounding-box diagonal for a missing extent, which
            // overestimates it and gives more points along that direction.
            if (worldU <= 0 || worldV <= 0)
            {
                var bb = surface.GetBoundingBox(false);
                double diag = Math.Max(1e-6, bb.Diagonal.Length);
                if (worldU <= 0) worldU = Math.Max(1e-6, diag);
                if (worldV <= 0) worldV = Math.Max(1e-6, diag);
            }

            // Align UV cell sizes: choose right dimension count however they are called
            double primaryLength = Math.Min(worldU, worldV);
            double secondaryLength = Math.Max(worldU, worldV);

            // At least 2 segments on the short side. For example, a short side of 7 m at 2 m
            // spacing needs ceil(3.5) = 4 segments of 1.75 m.
            int segmentsNeeded = Math.Max(2, (int)Math.Ceiling(primaryLength / targetSpacing));
            double cellSize = primaryLength / segmentsNeeded;

            // If cellSize is completely degenerate, fall back gracefully
            if (cellSize <= 0)
                cellSize = targetSpacing;

            double rawDims = secondaryLength / cellSize;
            // The long side is capped at 10000 segments before the +1, so one grid dimension never
            // exceeds 10002 points here. For example, 20 m / 1.75 m = 11.43, so dim1 = 11 and dim2
            // = 12.
            int dim1 = Math.Max(2, Math.Min(10000, (int)Math.Floor(rawDims)));
            int dim2 = dim1 + 1;

            // Pick the dimension whose cell size is closest to the primary cell size.
            double err1 = Math.Abs((secondaryLength / dim1) - cellSize);
            double err2 = Math.Abs((secondaryLength / dim2) - cellSize);
            // 20/11 = 1.818 has an error of 0.068 and 20/12 = 1.667 has an error of 0.083, so 11
            // segments are chosen; ties go to the smaller count.
            int optimalSecondaryDims = err1 <= err2 ? dim1 : dim2;

            // Allocate priority dimension (u -> X, v -> Y). The higher spatial scale dimension 
            // receives the endpoint correction counts.
            if (worldU <= worldV)
            {
                uCount = segmentsNeeded + 1;
                vCount = optimalSecondaryDims + 1;
            }
            else
            {
                vCount = segmentsNeeded + 1;
                uCount = optimalSecondaryDims + 1;
            }

            // ── Optional point-budget cap ────────────────────────────
            if (maxPointsHint > 0 && uCount * vCount > maxPointsHint)
            {
                // The cap keeps the aspect ratio: with budget 10000 and a 200×50 grid, the aspect
                // is 4, so newV = sqrt(2500) = 50 and newU = 200, giving 10000. Truncation means
                // the result can land slightly under the budget, and the minimum of 3 can push it
                // over a very small one.
                double aspect = (double)uCount / vCount;
                int newV = Math.Max(3, (int)Math.Sqrt(maxPointsHint / aspect));
                int newU = Math.Max(3, (int)(newV * aspect));
                global::Rhino.RhinoApp.WriteLine(
                    $"[SUN-GRID] Grid capped: {uCount}×{vCount}={uCount * vCount} pts → " +
                    $"{newU}×{newV}={newU * newV} pts (budget={maxPointsHint})");
                uCount = newU;
                vCount = newV;
            }

            // Enforce square cells: numerical rounding/flooring can skew cellU/cellV.
            // Allow up to 2% ratio drift before adding a dimension.
            {
                // This runs after the cap and can add up to three rows or columns, so the final
                // count can exceed maxPointsHint.
                var (adjU, adjV) = EnforceSquareCells(worldU, worldV, uCount, vCount);
                uCount = adjU; vCount = adjV;
            }

            // VALIDATION: Log final cell sizes for debugging equal cell sizing
            double finalCellU = worldU / Math.Max(1, uCount - 1);
            double finalCellV = worldV / Math.Max(1, vCount - 1);
            global::Rhino.RhinoApp.WriteLine(
                $"[SUN-GRID] SpacingGrid: worldU={worldU:F2} worldV={worldV:F2} spacing={targetSpacing:F2} → " +
                $"{uCount}×{vCount} cellU={finalCellU:F3} cellV={finalCellV:F3} ratio={finalCellU/finalCellV:F3}");

            // The public overload is used, so EffectiveDomain is applied again and the grid spans
            // the outer trim box, not necessarily the domain that was measured.
            return GenerateUniformGrid(surface, uCount, vCount);
        }

        /// <summary>
        /// Resolution mode: <paramref name="cellsAlongShortEdge"/> is along the <b>shorter</b> world UV extent
        /// (<paramref name="uCount"/> = cells + 1 on that dimension); the longer dimension scales to match that cell size.
        /// </summary>
        public static List<GridPoint> GenerateResolutionGrid(Surface surface, int cellsAlongShortEdge,
            out int uCount, out int vCount, int maxPointsHint = 0)
        {
            double AverageIsoLength(Surface srf, int direction, Interval oppDomain, Interval trimDomain)
            {
                double totalLen = 0;
                int count = 0;
                double[] tParams = { 0.25, 0.50, 0.75 };
                foreach (double t in tParams)
                {
                    double p = oppDomain.ParameterAt(t);
                    var c = srf.IsoCurve(direction, p);
                    if (c != null)
                    {
                        c = c.Trim(trimDomain) ?? c;
                        double len = c.GetLength();
                        if (len > 0) { totalLen += len; count++; }
                    }
                }
                return count > 0 ? totalLen / count : 0.0;
            }

            if (surface == null)
                throw new ArgumentNullException(nameof(surface));

            // Values of 0 or less are treated as one cell, so the short edge still gets two
            // points.
            cellsAlongShortEdge = Math.Max(1, cellsAlongShortEdge);

            // Every BrepFace, trimmed or not, goes through the trim-aware path here, unlike
            // GenerateSpacingGridWithCount, which checks FaceHasMeaningfulTrim first.
            if (surface is BrepFace resFace)
            {
                double spacing = ResolutionToSpacing(resFace, cellsAlongShortEdge);
                return GenerateSpacingGridTrimAware(resFace, spacing, out uCount, out vCount, maxPointsHint);
            }

            EffectiveDomain(surface, out var uDomain, out var vDomain);

            // Use average isocurve lengths for noise-free world extents
            double worldU = AverageIsoLength(surface, 0, vDomain, uDomain);
            double worldV = AverageIsoLength(surface, 1, uDomain, vDomain);

            if (worldU <= 0 || worldV <= 0)
            {
                var bb = surface.GetBoundingBox(false);
                // This fallback uses the world X/Y extents of the bounding box, not the diagonal
                // used elsewhere, so a surface lying in a vertical plane can get the 1e-6 floor
                // for one side.
                if (worldU <= 0) worldU = Math.Max(1e-6, bb.Max.X - bb.Min.X);
                if (worldV <= 0) worldV = Math.Max(1e-6, bb.Max.Y - bb.Min.Y);
            }

            double dx, dy;
            if (worldU <= worldV)
            {
                double cell = worldU / cellsAlongShortEdge;
                dx = cell;
                dy = Math.Max(cell, worldV);
                uCount = cellsAlongShortEdge + 1;
                // The long side is rounded to the nearest whole number of short-side cells. For
                // example, worldU = 4, worldV = 10 and 4 cells give 1 m cells, so uCount = 5 and
                // vCount = 11.
                vCount = Math.Max(2, (int)Math.Round(dy / cell) + 1);
            }
            else
            {
                double cell = worldV / cellsAlongShortEdge;
                dx = Math.Max(cell, worldU);
                dy = cell;
                vCount = cellsAlongShortEdge + 1;
                uCount = Math.Max(2, (int)Math.Round(dx / cell) + 1);
            }

            // ── Optional point-budget cap ────────────────────────────
            if (maxPointsHint > 0 && uCount * vCount > maxPointsHint)
            {
                double aspect = (double)uCount / vCount;
                // This path floors at 2 per side, while the spacing paths floor at 3.
                int newV = Math.Max(2, (int)Math.Sqrt(maxPointsHint / aspect));
                int newU = Math.Max(2, (int)(newV * aspect));
                global::Rhino.RhinoApp.WriteLine(
                    $"[SUN-GRID] Resolution grid capped: {uCount}×{vCount}={uCount * vCount} pts → " +
                    $"{newU}×{newV}={newU * newV} pts (budget={maxPointsHint})");
                uCount = newU;
                vCount = newV;
            }

            // Enforce square cells after all dimension adjustments (spacing → resolution path)
            {
                var (adjU, adjV) = EnforceSquareCells(worldU, worldV, uCount, vCount);
                uCount = adjU; vCount = adjV;
            }

            return GenerateUniformGrid(surface, uCount, vCount);
        }

        /// <summary>
        /// Resolution mode on a <see cref="BrepFace"/>; also rasterises cell-centre validity for trimmed faces
        /// (same algorithm as <see cref="GenerateSpacingGridTrimAwareWithEdgeT(BrepFace,double,out int,out int,out Dictionary{ValueTuple{int,int},float},out Dictionary{int,bool},int)"/>).
        /// </summary>
        public static List<GridPoint> GenerateResolutionGridTrimAware(
            BrepFace face,
            int cellsAlongShortEdge,
            out int uCount,
            out int vCount,
            out Dictionary<(int, int), float> edgeBoundaryT,
            out Dictionary<int, bool> cellCentreValid,
            int maxPointsHint = 0)
        {
            double spacing = ResolutionToSpacing(face, cellsAlongShortEdge);
            return GenerateSpacingGridTrimAwareWithEdgeT(
                face, spacing, out uCount, out vCount, out edgeBoundaryT, out cellCentreValid,
                maxPointsHint);
        }

        /// <summary>
        /// World distance per cell along the <b>shorter</b> world extent (square-cell resolution mode).
        /// </summary>
        public static double ResolutionToSpacing(GeometryBase geometry, int cellsAlongShortEdge)
        {
            double AvgIsoLen(Surface s, int direction, Interval oppDomain, Interval trimDomain)
            {
                double total = 0; int cnt = 0;
                foreach (double t in new[] { 0.25, 0.50, 0.75 })
                {
                    var c = s.IsoCurve(direction, oppDomain.ParameterAt(t));
                    if (c != null) c = c.Trim(trimDomain) ?? c;
                    double len = c?.GetLength() ?? 0;
                    if (len > 0) { total += len; cnt++; }
                }
                return cnt > 0 ? total / cnt : 0.0;
            }

            cellsAlongShortEdge = Math.Max(1, cellsAlongShortEdge);

            if (geometry is Surface s2)
            {
                EffectiveDomain(s2, out var uDom, out var vDom);
                double worldU = AvgIsoLen(s2, 0, vDom, uDom);
                double worldV = AvgIsoLen(s2, 1, uDom, vDom);
                double primary = Math.Min(worldU, worldV);
                // If either extent measures 0, the isocurve result is dropped and sizing falls
                // through to the area estimate below.
                if (primary > 0)
                    return Math.Max(0.01, primary / cellsAlongShortEdge);
            }
            else if (geometry is Brep b && b.Faces.Count > 0)
            {
                // A Brep is sized from its first face only, so the spacing can suit the other
                // faces poorly.
                return ResolutionToSpacing(b.Faces[0], cellsAlongShortEdge);
            }

            // Area fallback for meshes, and for surfaces whose isocurves have no length: the
            // spacing is the side of an equal-area square divided by the cell count. For example,
            // an area of 100 and 5 cells give 10 / 5 = 2. An unknown or zero area is treated as 1.
            var mp = geometry is Brep brep ? AreaMassProperties.Compute(brep)
                   : geometry is Surface srf  ? AreaMassProperties.Compute(srf)
                   : geometry is Mesh mesh    ? AreaMassProperties.Compute(mesh)
                   : null;
            double area = mp is { Area: > 0 } ? mp.Area : 1.0;
            return Math.Max(0.01, Math.Sqrt(area) / cellsAlongShortEdge);
        }

        /// <summary>
        /// Generates a spacing grid on a trimmed <see cref="BrepFace"/> and marks each point as valid when it lies on the face.
        /// Cells whose corners all fall outside the trim but whose centre lies on the face are kept.
        /// </summary>
        public static List<GridPoint> GenerateSpacingGridTrimAware(
            BrepFace face,
            double targetSpacing,
            out int uCount,
            out int vCount,
            int maxPointsHint = 0)
        {
            double AvgIsoLenInDomain(Surface srf, int direction, Interval oppDomain, Interval trimDomain)
            {
                double totalLen = 0;
                int count = 0;
                double[] tParams = { 0.25, 0.50, 0.75 };
                foreach (double t in tParams)
                {
                    double p = oppDomain.ParameterAt(t);
                    var c = srf.IsoCurve(direction, p);
                    if (c != null)
                    {
                        c = c.Trim(trimDomain) ?? c;
                        double len = c.GetLength();
                        if (len > 0) { totalLen += len; count++; }
                    }
                }
                return count > 0 ? totalLen / count : 0.0;
            }

            uCount = 0;
            vCount = 0;
            if (face == null)
                throw new ArgumentNullException(nameof(face));
            if (targetSpacing <= 0)
                throw new ArgumentException("targetSpacing must be positive");

            // Step 1: raw outer trim bounds (full solid/surface extent for this face)
            EffectiveDomain(face, out var uDomain, out var vDomain);

            // Step 2: world-space UV extents using intersection-trimmed isocurve arc-lengths
            var domainU = face.Domain(0);
            var domainV = face.Domain(1);

            // The first measurement is only used to convert the padding into UV units.
            double rawWorldU = AvgIsoLenInDomain(face, 0, vDomain, uDomain);
            double rawWorldV = AvgIsoLenInDomain(face, 1, uDomain, vDomain);

            if (rawWorldU <= 0) rawWorldU = Math.Max(1e-6, face.GetBoundingBox(false).Diagonal.Length);
            if (rawWorldV <= 0) rawWorldV = Math.Max(1e-6, face.GetBoundingBox(false).Diagonal.Length);

            // Step 3: pad the UV bounds by 0.6 × target spacing (converted to UV units),
            // shifting the padding back inside the surface domain where it overflows.
            double halfTargetOver = targetSpacing * 0.6;
            double padU = uDomain.Length * (halfTargetOver / rawWorldU);
            double padV = vDomain.Length * (halfTargetOver / rawWorldV);

            double umin = uDomain.Min - padU;
            double umax = uDomain.Max + padU;
            // When the padding overflows one end of the surface domain, the excess is moved to the
            // other end so the padded span keeps its width where possible; both ends stay clamped
            // to the surface domain.
            if (umin < domainU.Min) { umax = Math.Min(domainU.Max, umax + (domainU.Min - umin)); umin = domainU.Min; }
            if (umax > domainU.Max) { umin = Math.Max(domainU.Min, umin - (umax - domainU.Max)); umax = domainU.Max; }

            double vmin = vDomain.Min - padV;
            double vmax = vDomain.Max + padV;
            if (vmin < domainV.Min) { vmax = Math.Min(domainV.Max, vmax + (domainV.Min - vmin)); vmin = domainV.Min; }
            if (vmax > domainV.Max) { vmin = Math.Max(domainV.Min, vmin - (vmax - domainV.Max)); vmax = domainV.Max; }

            uDomain = new Interval(umin, umax);
            vDomain = new Interval(vmin, vmax);

            // Step 4: recompute world extents with the expanded grid bounds
            double worldU = AvgIsoLenInDomain(face, 0, vDomain, uDomain);
            double worldV = AvgIsoLenInDomain(face, 1, uDomain, vDomain);

            if (worldU <= 0 || worldV <= 0)
            {
                var bb = face.GetBoundingBox(false);
                if (worldU <= 0) worldU = Math.Max(1e-6, bb.Diagonal.Length);
                if (worldV <= 0) worldV = Math.Max(1e-6, bb.Diagonal.Length);
            }

            // Step 5: align UV cell sizes: choose right dimension count however they are called
            double primaryLength = Math.Min(worldU, worldV);
            double secondaryLength = Math.Max(worldU, worldV);

            int segmentsNeeded = Math.Max(2, (int)Math.Ceiling(primaryLength / targetSpacing));
            double cellSize = primaryLength / segmentsNeeded;

            if (cellSize <= 0)
                cellSize = targetSpacing;

            double rawDims = secondaryLength / cellSize;
            int dim1 = Math.Max(2, Math.Min(10000, (int)Math.Floor(rawDims)));
            int dim2 = dim1 + 1;

            double err1 = Math.Abs((secondaryLength / dim1) - cellSize);
            double err2 = Math.Abs((secondaryLength / dim2) - cellSize);
            int optimalSecondaryDims = err1 <= err2 ? dim1 : dim2;

            // Allocate priority dimension (u -> X, v -> Y). The higher spatial scale dimension
            // receives the endpoint correction counts.
            if (worldU <= worldV)
            {
                uCount = segmentsNeeded + 1;
                vCount = optimalSecondaryDims + 1;
            }
            else
            {
                vCount = segmentsNeeded + 1;
                uCount = optimalSecondaryDims + 1;
            }

            // ── Optional point-budget cap ────────────────────────────
            if (maxPointsHint > 0 && uCount * vCount > maxPointsHint)
            {
                double aspect = (double)uCount / vCount;
                int newV = Math.Max(3, (int)Math.Sqrt(maxPointsHint / aspect));
                int newU = Math.Max(3, (int)(newV * aspect));
                global::Rhino.RhinoApp.WriteLine(
                    $"[SUN-GRID] TrimAware grid capped: {uCount}×{vCount}={uCount * vCount} pts → " +
                    $"{newU}×{newV}={newU * newV} pts (budget={maxPointsHint})");
                uCount = newU;
                vCount = newV;
            }

            // Enforce square cells (same rationale as GenerateSpacingGridWithCount).
            {
                var (adjU, adjV) = EnforceSquareCells(worldU, worldV, uCount, vCount);
                uCount = adjU; vCount = adjV;
            }

            // The padded uDomain/vDomain are passed directly. This bypasses EffectiveDomain, which
            // would shrink the grid back to the outer trim box.
            var grid = GenerateUniformGrid(face, uCount, vCount, uDomain, vDomain);

            foreach (var gp in grid)
            {
                var relation = face.IsPointOnFace(gp.U, gp.V);
                // Points on the trim boundary count as valid; only Exterior is rejected.
                gp.IsValid = relation != PointFaceRelation.Exterior;
            }

            // Step 6: keep cells whose four corners are all outside the trim but whose centre lies on the face.
            for (int j = 0; j < vCount - 1; j++)
            {
                for (int i = 0; i < uCount - 1; i++)
                {
                    // Row-major layout: point (i, j) sits at j * uCount + i, matching the loop
                    // order in GenerateUniformGrid; TR is one row up and one column right of BL.
                    int idBL = j * uCount + i;
                    int idBR = idBL + 1;
                    int idTR = idBL + uCount + 1;
                    int idTL = idBL + uCount;

                    if (!grid[idBL].IsValid && !grid[idBR].IsValid && !grid[idTR].IsValid && !grid[idTL].IsValid)
                    {
                        // Sample surface at the cell center
                        double midU = (grid[idBL].U + grid[idBR].U + grid[idTR].U + grid[idTL].U) * 0.25;
                        double midV = (grid[idBL].V + grid[idBR].V + grid[idTR].V + grid[idTL].V) * 0.25;

                        if (face.IsPointOnFace(midU, midV) != PointFaceRelation.Exterior)
                        {
                            grid[idBL].IsValid = true;
                            grid[idBR].IsValid = true;
                            grid[idTR].IsValid = true;
                            grid[idTL].IsValid = true;
                        }
                    }
                }
            }

            return grid;
        }

        /// <summary>
        /// Runs <see cref="GenerateSpacingGridTrimAware"/> and computes, for each interior
        /// grid edge that crosses the trim boundary, the exact normalised parameter
        /// <c>t ∈ [0, 1]</c> at which the edge first exits the valid face domain.
        /// </summary>
        /// <param name="face">Brep face to mesh.</param>
        /// <param name="targetSpacing">World-space target grid spacing.</param>
        /// <param name="uCount">Returned U grid dimension.</param>
        /// <param name="vCount">Returned V grid dimension.</param>
        /// <param name="edgeBoundaryT">
        /// Maps the canonical ordered vertex-index pair <c>(min, max)</c> to
        /// <c>t</c>.  Only edges whose two endpoints differ in validity are included.
        /// </param>
        public static List<GridPoint> GenerateSpacingGridTrimAwareWithEdgeT(
            BrepFace face,
            double targetSpacing,
            out int uCount,
            out int vCount,
            out Dictionary<(int, int), float> edgeBoundaryT,
            int maxPointsHint = 0)
            => GenerateSpacingGridTrimAwareWithEdgeT(face, targetSpacing, out uCount, out vCount, out edgeBoundaryT, out _, maxPointsHint);

        /// <summary>
        /// As the overload without <paramref name="cellCentreValid"/>, but also returns the
        /// cell-centre validity of the ambiguous diagonal cells, keyed by cell index.
        /// </summary>
        public static List<GridPoint> GenerateSpacingGridTrimAwareWithEdgeT(
            BrepFace face,
            double targetSpacing,
            out int uCount,
            out int vCount,
            out Dictionary<(int, int), float> edgeBoundaryT,
            out Dictionary<int, bool> cellCentreValid,
            int maxPointsHint = 0)
        {
            var grid = GenerateSpacingGridTrimAware(face, targetSpacing, out uCount, out vCount, maxPointsHint);
            edgeBoundaryT = ComputeEdgeBoundaryT(face, grid, uCount, vCount, out cellCentreValid);
            return grid;
        }

        /// <summary>
        /// For every grid cell on the trim corner, finds the exact <c>t ∈ [0, 1]</c> parameter along
        /// each of the four cell edges where the surface crosses the trim boundary (16-case marching-squares analog).
        /// </summary>
        private static Dictionary<(int, int), float> ComputeEdgeBoundaryT(
            BrepFace face,
            List<GridPoint> grid,
            int uCount,
            int vCount,
            out Dictionary<int, bool> cellCentreValid)
        {
            var result = new Dictionary<(int, int), float>();
            cellCentreValid = new Dictionary<int, bool>();
            // A grid whose count does not match uCount*vCount cannot be indexed as rows, so both
            // outputs are returned empty instead of throwing.
            if (uCount < 2 || vCount < 2 || grid.Count != uCount * vCount)
                return result;

            int cellCountU = uCount - 1;

            for (int j = 0; j < vCount - 1; j++)
            {
                for (int i = 0; i < uCount - 1; i++)
                {
                    int idBL = j * uCount + i;
                    int idBR = idBL + 1;
                    int idTR = idBL + uCount + 1;
                    int idTL = idBL + uCount;

                    TryAddEdgeT(face, grid, idBL, idBR, result);   // horizontal bottom
                    TryAddEdgeT(face, grid, idBR, idTR, result);   // vertical right
                    TryAddEdgeT(face, grid, idTR, idTL, result);   // horizontal top
                    TryAddEdgeT(face, grid, idTL, idBL, result);   // vertical left

                    // Cell-centre validity: only meaningful for corner cells.
                    // Determine if this cell is in the trim-corner mask.
                    bool bl = grid[idBL].IsValid;
                    bool br = grid[idBR].IsValid;
                    bool tl = grid[idTL].IsValid;
                    bool tr = grid[idTR].IsValid;
                    // Bit order BL=1, BR=2, TR=4, TL=8 is counter-clockwise from bottom-left; mask
                    // 5 is BL+TR and mask 10 is BR+TL, so changing the order changes which masks
                    // are the diagonals.
                    int mask = (bl ? 1 : 0) | (br ? 2 : 0) | (tr ? 4 : 0) | (tl ? 8 : 0);
                    // Mask 5 = 0101 (BL+TR) and mask 10 = 1010 (BR+TL) are the exact two ambiguous
                    // diagonal cases where no side contains a solid cell. All other corner masks
                    // are resolved by the per-edge contour solver.
                    if (mask == 5 || mask == 10)
                    {
                        double midU = (grid[idBL].U + grid[idBR].U + grid[idTR].U + grid[idTL].U) * 0.25;
                        double midV = (grid[idBL].V + grid[idBR].V + grid[idTR].V + grid[idTL].V) * 0.25;
                        bool centreInside = face.IsPointOnFace(midU, midV) != PointFaceRelation.Exterior;
                        cellCentreValid[j * cellCountU + i] = centreInside;
                    }
                }
            }

            return result;
        }

        private static void TryAddEdgeT(
            BrepFace face,
            List<GridPoint> grid,
            int ia, int ib,
            Dictionary<(int, int), float> result)
        {
            bool va = grid[ia].IsValid;
            bool vb = grid[ib].IsValid;
            if (va == vb) return;            // both inside or both outside — no crossing

            // Edges are keyed as (min, max) so the shared edge between two neighbouring cells is
            // solved once; the second visit returns early here.
            var key = ia < ib ? (ia, ib) : (ib, ia);
            if (result.ContainsKey(key)) return;

            // Binary-search along UV lerp to find the boundary crossing (trim can bend inside the UV quad).
            double u0 = grid[ia].U, v0 = grid[ia].V;
            double u1 = grid[ib].U, v1 = grid[ib].V;
            bool inAtA = va;
            // The search below assumes the inside end is at t = 0, so the endpoints are swapped
            // when the valid point is ib; t is flipped back afterwards so it is always measured
            // from ia.
            if (!inAtA)
            {
                var tu = u1;
                var tv = v1;
                u1 = u0;
                v1 = v0;
                u0 = tu;
                v0 = tv;
            }

            double lo = 0, hi = 1;
            // Twenty halvings narrow the crossing to 1/2^20 (about 1e-6) of the edge length in UV,
            // well below float resolution for t in [0, 1].
            for (int k = 0; k < 20; k++)
            {
                double mid = 0.5 * (lo + hi);
                double um = u0 + (u1 - u0) * mid;
                double vm = v0 + (v1 - v0) * mid;
                bool inside = face.IsPointOnFace(um, vm) != PointFaceRelation.Exterior;
                if (inside)
                    lo = mid;
                else
                    hi = mid;
            }

            // The midpoint of the final bracket is stored; the result is only as exact as
            // IsPointOnFace is at that UV, and if the trim crosses the edge more than once, the
            // search finds just one crossing.
            float t = (float)(0.5 * (lo + hi));
            if (!inAtA)
                t = 1f - t;
            result[key] = t;
        }

        /// <summary>
        /// Returns <see langword="true"/> when the face outer boundary is a curvilinear trim (more than
        /// straight rectangle edges) — same domain as trim-aware UV grids and cross-panel shell seam vertices.
        /// </summary>
        public static bool FaceHasMeaningfulTrim(BrepFace face)
        {
            if (face == null) return false;
            // Any inner loop (a hole) counts as a meaningful trim, even if the outer boundary is a
            // full rectangle.
            if (face.Loops.Count > 1) return true;

            if (face.IsSurface) return false;

            BrepLoop? outerLoop = null;
            foreach (var loop in face.Loops)
                if (loop.LoopType == BrepLoopType.Outer) { outerLoop = loop; break; }
            if (outerLoop is null) return true;
            // A rectangular outer boundary has exactly four trims; any other count counts as
            // trimmed. Four curved trims can still pass on to the coverage test below.
            if (outerLoop.Trims.Count != 4) return true;

            double uMin = double.MaxValue, uMax = double.MinValue;
            double vMin = double.MaxValue, vMax = double.MinValue;
            foreach (var trim in outerLoop.Trims)
            {
                var bb = trim.GetBoundingBox(false);
                if (bb.Min.X < uMin) uMin = bb.Min.X;
                if (bb.Max.X > uMax) uMax = bb.Max.X;
                if (bb.Min.Y < vMin) vMin = bb.Min.Y;
                if (bb.Max.Y > vMax) vMax = bb.Max.Y;
            }

            // When the underlying surface is unavailable, the face itself is used; Domain on a
            // BrepFace gives the same parameter space.
            Surface? srf = face.UnderlyingSurface() ?? face;
            Interval uD = srf.Domain(0), vD = srf.Domain(1);
            double uLen = uD.Length, vLen = vD.Length;
            if (uLen <= 0 || vLen <= 0) return true;

            double trimU = (uMax - uMin) / uLen;
            double trimV = (vMax - vMin) / vLen;

            // The face counts as untrimmed only when the trim box covers at least 98% of the
            // surface domain in both U and V; the trims' curvature is not checked.
            if (trimU >= 0.98 && trimV >= 0.98) return false;

            return true;
        }

        /// <summary>
        /// Generates grid points from mesh vertices. This is the canonical method for mesh-based
        /// analysis — one point per vertex, with the computed vertex normal.
        /// </summary>
        public static List<GridPoint> GeneratePointsFromMeshVertices(Mesh mesh, double targetSpacing)
        {
            return GeneratePointsFromMeshVertices(mesh, targetSpacing, out _);
        }

        /// <summary>
        /// Low-level version that returns the (optionally refined) work mesh used.
        /// Callers that do face extraction or other topology operations should use this version.
        /// </summary>
        public static List<GridPoint> GeneratePointsFromMeshVertices(Mesh mesh, double targetSpacing, out Mesh workMesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));

            // The input mesh is never modified; the duplicate is refined and also returned as
            // workMesh, so callers must index topology against workMesh, not against mesh.
            var work = mesh.DuplicateMesh();
            workMesh = work;

            // Only subdivide when the existing mesh is coarser than the requested analysis grid.
            // Repeatedly subdividing an already fine mesh, such as Brep.CreateFromMesh output,
            // explodes memory on large models and makes the panel appear to crash.
            if (targetSpacing > 0 && work.Vertices.Count >= 3)
            {
                double avgEdgeLength = EstimateAverageMeshEdgeLength(work);
                // The 1.8 factor means edges up to 1.8 × spacing are kept as they are. Subdivision
                // runs at most once here, so very coarse meshes can still end up coarser than the
                // spacing.
                if (avgEdgeLength > targetSpacing * 1.8)
                    work.Subdivide(Enumerable.Range(0, work.Faces.Count));
            }

            work.Normals.ComputeNormals();

            var gridPoints = new List<GridPoint>(work.Vertices.Count);

            for (int i = 0; i < work.Vertices.Count; i++)
            {
                var normal = (Vector3d)work.Normals[i];
                // Zero normals, such as on unreferenced vertices, fall back to +Z so every output
                // normal is unit length.
                if (!normal.Unitize())
                    normal = Vector3d.ZAxis; // Fallback

                gridPoints.Add(new GridPoint
                {
                    Position = (Point3d)work.Vertices[i],
                    Normal = normal,
                    Index = i,
                    U = 0, // Mesh doesn't have UV in the same sense as surfaces
                    V = 0
                });
            }

            return gridPoints;
        }

        /// <summary>
        /// Estimates the average mesh edge length by sampling up to 200 edges.
        /// Used to decide whether mesh subdivision is needed before spacing-grid generation.
        /// </summary>
        private static double EstimateAverageMeshEdgeLength(Mesh mesh)
        {
            var edges = mesh.TopologyEdges;
            int sampleCount = Math.Min(200, edges.Count);
            if (sampleCount == 0) return 0;

            double totalLength = 0;
            // The stride is a whole number, so up to about twice sampleCount edges are read. For
            // example, 350 edges give step 1, and all 350 are read.
            int step = Math.Max(1, edges.Count / sampleCount);
            int edgesSampled = 0;
            for (int e = 0; e < edges.Count; e += step)
            {
                totalLength += edges.EdgeLine(e).Length;
                edgesSampled++;
            }
            return edgesSampled > 0 ? totalLength / edgesSampled : 0;
        }

        /// <summary>
        /// Returns the max edge length from a sample of mesh topology edges (up to 500 samples).
        /// Used to check whether explicit face subdivision is needed before generating a grid.
        /// </summary>
        private static double EstimateMaxMeshEdgeLength(Mesh mesh)
        {
            var edges = mesh.TopologyEdges;
            int sampleCount = Math.Min(500, edges.Count);
            if (sampleCount == 0) return 0;

            double maxLength = 0;
            int step = Math.Max(1, edges.Count / sampleCount);
            for (int e = 0; e < edges.Count; e += step)
            {
                double len = edges.EdgeLine(e).Length;
                if (len > maxLength) maxLength = len;
            }
            return maxLength;
        }

        /// <summary>
        /// Universal rasterizer for complex multi-face geometry using Rhino's native meshing engine,
        /// supporting Meshes, Breps and Surfaces (including Extrusions).
        /// </summary>
        public static List<GridPoint> GenerateGridFromUnifiedMesh(GeometryBase geometry, double targetSpacing, out Mesh workMesh)
        {
            workMesh = null!;
            if (geometry == null) throw new ArgumentNullException(nameof(geometry));
            if (targetSpacing <= 0) throw new ArgumentException("Target spacing must be positive", nameof(targetSpacing));

            // MaximumEdgeLength ties tessellation to the analysis spacing; the 0.1 × spacing
            // minimum limits slivers at curved or tight regions.
            var meshParams = new MeshingParameters(1.0)
            {
                MaximumEdgeLength = targetSpacing,
                MinimumEdgeLength = targetSpacing * 0.1,
                GridAspectRatio = 1.0, // Eliminate relative meshing aspect (target absolute spacing)
                GridAngle = Math.PI / 12.0, // Fine angular tolerance for high fidelity
                RefineGrid = true,
                SimplePlanes = true
            };

            // Record original unified bounding box before processing to check for broken components
            var originalBbox = geometry.GetBoundingBox(false);

            Mesh combinedMesh;
            if (geometry is Mesh m)
            {
                combinedMesh = m.DuplicateMesh();
            }
            else if (geometry is Brep brep)
            {
                var compMeshes = Mesh.CreateFromBrep(brep, meshParams);
                if (compMeshes == null || compMeshes.Length == 0)
                {
                    Normero.Core.Infrastructure.Services.PanelLogger.LogWarn(
                        $"[GRID] Mesh.CreateFromBrep returned null/empty for {brep.Faces.Count}-face Brep — trying per-face fallback",
                        null);
                    // The retry uses coarser settings (edges up to 2 × spacing); an empty result
                    // here returns an empty grid with workMesh still null.
                    var coarseParams = new MeshingParameters(0.5)
                    {
                        MaximumEdgeLength = targetSpacing * 2.0,
                        SimplePlanes = true
                    };
                    compMeshes = Mesh.CreateFromBrep(brep, coarseParams);
                    if (compMeshes == null || compMeshes.Length == 0)
                        return [];
                }
                combinedMesh = new Mesh();
                int successCount = 0;
                foreach (var cm in compMeshes)
                    if (cm != null && cm.Vertices.Count > 0) { combinedMesh.Append(cm); successCount++; }

                // Faces that failed to tessellate are only logged; their area is left out of the
                // grid without any error.
                if (successCount < brep.Faces.Count)
                    Normero.Core.Infrastructure.Services.PanelLogger.LogWarn(
                        $"[GRID] Brep has {brep.Faces.Count} faces but only {successCount} produced mesh vertices. " +
                        "Some faces may not appear in analysis.",
                        null);
            }
            else if (geometry is Surface srf)
            {
                var surfMesh = Mesh.CreateFromSurface(srf, meshParams);
                if (surfMesh == null) return [];
                combinedMesh = surfMesh;
            }
            else
            {
                return [];
            }

            // Check if mesh fully covers the original unified geometry bounding box
            if (originalBbox.IsValid && combinedMesh.Vertices.Count > 0)
            {
                var meshBbox = combinedMesh.GetBoundingBox(false);
                double origDiag = originalBbox.Diagonal.Length;
                double meshDiag = meshBbox.Diagonal.Length;
                
                // If our tessellated mesh covers less than 50% of the true bbox diagonal, 
                // it indicates a broken multi-component solid or a high-distortion compound surface.
                if (origDiag > 0 && (meshDiag / origDiag) < 0.50)
                {
                    Normero.Core.Infrastructure.Services.PanelLogger.LogWarn(
                        $"[GRID] Mesh covers only {(meshDiag / origDiag) * 100.0:F0}% of geometry bbox diagonal. " +
                        $"The surface may be too complex for uniform meshing — consider splitting it.",
                        null);
                }
            }

            // Weld vertices at shared edges so boundary solar curves traverse along connected edges
            combinedMesh.Weld(Math.PI);

            // Post-weld edge-length check: if no complete sub-mesh faces were available at this spacing
            // (single-face curvilinear panels where all faces are clipped to partial quads), subdivide the
            // welded mesh in-place until the grid is fine enough.  Welding is done before subdivision so
            // that newly-inserted vertices are properly connected without creating duplicate-vertex sliver
            // faces that would otherwise confuse GenerateMeshFaceGrid's centroid computation.
            // Cap at 10 iterations to prevent runaway loops on degenerate geometry.
            for (int subdivIter = 0; subdivIter < 10; subdivIter++)
            {
                double maxEdge = EstimateMaxMeshEdgeLength(combinedMesh);
                // The check uses the sampled maximum edge, so an unsampled longer edge can
                // survive. Each pass roughly quadruples the face count, and ten passes bound the
                // growth.
                if (maxEdge <= 0 || maxEdge <= targetSpacing * 1.5) break;
                combinedMesh.Subdivide(Enumerable.Range(0, combinedMesh.Faces.Count));
            }
            combinedMesh.Normals.ComputeNormals();

            workMesh = combinedMesh; // pass out for face extraction in analysis path

            var gridPoints = new List<GridPoint>(combinedMesh.Vertices.Count);
            for (int i = 0; i < combinedMesh.Vertices.Count; i++)
            {
                // The guard covers a normals list shorter than the vertex list.
                var normal = combinedMesh.Normals.Count > i ? (Vector3d)combinedMesh.Normals[i] : Vector3d.ZAxis;
                if (!normal.Unitize()) normal = Vector3d.ZAxis;
                gridPoints.Add(new GridPoint
                {
                    Position = (Point3d)combinedMesh.Vertices[i],
                    Normal = normal,
                    Index = i,
                    U = 0,
                    V = 0
                });
            }
            return gridPoints;
        }

        /// <summary>
        /// Converts any supported RhinoObject Geometry to a spacing grid of sample points.
        /// Routes to <see cref="GenerateSpacingGridTrimAware"/> for trimmed single-face Breps,
        /// <see cref="GenerateSpacingGridWithCount"/> for surfaces and untrimmed single faces,
        /// <see cref="GenerateGridFromUnifiedMesh"/> for multi-face Breps, and face-centroid sampling for Meshes.
        /// </summary>
        public static List<GridPoint> GenerateWorldSpacingGridFromGeometry(
            GeometryBase geometry,
            double targetSpacing,
            out int totalUCount,
            out int totalVCount)
        {
            totalUCount = 0;
            totalVCount = 0;

            if (geometry == null) throw new ArgumentNullException(nameof(geometry));
            if (targetSpacing <= 0) throw new ArgumentException("Target spacing must be positive", nameof(targetSpacing));

            switch (geometry)
            {
                case Surface s:
                    return GenerateSpacingGridWithCount(s, targetSpacing, out totalUCount, out totalVCount);

                case Brep brepGeom:
                    if (brepGeom.Faces.Count == 0)
                        return new List<GridPoint>();
                        
                    // single-face Brep: trim-aware grid
                    if (brepGeom.Faces.Count == 1)
                    {
                        var face = brepGeom.Faces[0];
                        if (!FaceHasMeaningfulTrim(face))
                            return GenerateSpacingGridWithCount(face, targetSpacing, out totalUCount, out totalVCount);
                        return GenerateSpacingGridTrimAware(face, targetSpacing, out totalUCount, out totalVCount);
                    }
                    
                    // Multi-face: unified solid mesh to avoid duplicating shared face boundaries
                    var unifiedGrid = GenerateGridFromUnifiedMesh(brepGeom, targetSpacing, out _);
                    totalUCount = 0;
                    totalVCount = 0;
                    return unifiedGrid;
                    
                case Mesh mesh:
                    // Meshes use one point per face; if the face count is above the area-based
                    // budget, they are thinned by even index striding below.
                    var faceGrid = GenerateMeshFaceGrid(mesh);
                    double faceCellArea = 0;
                    
                    var meshProps = AreaMassProperties.Compute(mesh);
                    if (meshProps != null && meshProps.Area > 0)
                    {
                        faceCellArea = meshProps.Area;
                    }
                    else
                    {
                        for (int f = 0; f < mesh.Faces.Count; f++)
                        {
                            var face = mesh.Faces[f];
                            var p0 = mesh.Vertices[face.A];
                            var p1 = mesh.Vertices[face.B];
                            var p2 = mesh.Vertices[face.C];
                            faceCellArea += 0.5 * Vector3d.CrossProduct(p1 - p0, p2 - p0).Length;
                            // A quad's area is split along the p0–p2 diagonal into two triangles;
                            // this matches the true area only for planar quads.
                            if (face.IsQuad)
                            {
                                var p3 = mesh.Vertices[face.D];
                                faceCellArea += 0.5 * Vector3d.CrossProduct(p2 - p0, p3 - p0).Length;
                            }
                        }
                    }

                    // Target count is area / spacing². For example, 50 m² at 0.5 m spacing is 200
                    // points. With no area, every face point is kept.
                    int targetPoints = faceCellArea > 0 ? Math.Max(1, (int)Math.Ceiling(faceCellArea / (targetSpacing * targetSpacing))) : faceGrid.Count;
                    if (faceGrid.Count <= targetPoints)
                    {
                        totalUCount = 0;
                        totalVCount = 0;
                        return faceGrid;
                    }

                    var sampledGrid = new List<GridPoint>(targetPoints);
                    // The stride spreads picks across the whole index range, keeping the first and
                    // last faces. For example, 1000 faces and 200 targets give a step of 999/199 ≈
                    // 5.02. Spatial evenness depends on the mesh's face order.
                    double step = (double)(faceGrid.Count - 1) / Math.Max(1, targetPoints - 1);
                    for (int i = 0; i < targetPoints; i++)
                    {
                        int idx = (int)Math.Round(i * step);
                        if (idx >= faceGrid.Count) idx = faceGrid.Count - 1;
                        sampledGrid.Add(faceGrid[idx]);
                    }

                    totalUCount = 0;
                    totalVCount = 0;
                    return sampledGrid;

                default:
                    return new List<GridPoint>();
            }
        }

        /// <summary>
        /// Converts a Mesh into a grid by applying one point per face (at the face centroid).
        /// This uses natively extracted face-level centroid and normal information.
        /// </summary>
        public static List<GridPoint> GenerateMeshFaceGrid(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));

            var grid = new List<GridPoint>(mesh.Faces.Count);
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var face = mesh.Faces[i];
                var p0 = (Point3d)mesh.Vertices[face.A];
                var p1 = (Point3d)mesh.Vertices[face.B];
                var p2 = (Point3d)mesh.Vertices[face.C];
                var p3 = face.IsQuad ? (Point3d)mesh.Vertices[face.D] : p2;

                Point3d centroid = face.IsQuad
                    ? new Point3d((p0.X + p1.X + p2.X + p3.X) / 4.0, (p0.Y + p1.Y + p2.Y + p3.Y) / 4.0, (p0.Z + p1.Z + p2.Z + p3.Z) / 4.0)
                    : new Point3d((p0.X + p1.X + p2.X) / 3.0, (p0.Y + p1.Y + p2.Y) / 3.0, (p0.Z + p1.Z + p2.Z) / 3.0);

                // The normal comes from the first three corners only, so a non-planar quad gets
                // the normal of its A-B-C triangle. A degenerate face is left with a zero normal.
                var normal = Vector3d.CrossProduct(p1 - p0, p2 - p0);
                normal.Unitize();

                grid.Add(new GridPoint
                {
                    Position = centroid,
                    Normal = normal,
                    Index = i,
                    U = 0,
                    V = 0
                });
            }
            return grid;
        }

        /// <summary>
        /// Converts Mesh vertices to grid points (one point per vertex, using the vertex normals).
        /// </summary>
        public static List<GridPoint> GenerateMeshVertexGrid(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));

            // The mesh passed in is modified when its normals are recomputed.
            if (mesh.Normals.Count != mesh.Vertices.Count)
                mesh.Normals.ComputeNormals();

            var grid = new List<GridPoint>(mesh.Vertices.Count);
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                var position = (Point3d)mesh.Vertices[i];
                var normal = (Vector3d)mesh.Normals[i];
                normal.Unitize();

                grid.Add(new GridPoint
                {
                    Position = position,
                    Normal = normal,
                    Index = i,
                    U = 0,
                    V = 0
                });
            }
            return grid;
        }

        /// <summary>
        /// Generates a sparse grid (1 in N interval) for progressive rendering
        /// </summary>
        /// <param name="denseGrid">Original grid</param>
        /// <param name="factor">Interval factor (e.g., 4 for 1 in 4 sampling)</param>
        /// <param name="uCount">Original U dimension</param>
        /// <param name="vCount">Original V dimension</param>
        /// <returns>Sparse grid points</returns>
        public static List<GridPoint> GenerateSparseGrid(
            List<GridPoint> denseGrid,
            int factor,
            int uCount,
            int vCount)
        {
            if (denseGrid == null)
                throw new ArgumentNullException(nameof(denseGrid));

            if (factor <= 1)
                return denseGrid; // No sparsing needed

            var sparseGrid = new List<GridPoint>();

            // Stepping by factor from 0 means the last row or column is included only when
            // (count-1) is a multiple of factor. The sparse grid then has ceil(uCount/factor) ×
            // ceil(vCount/factor) points, matching InterpolateSparseToDense.
            for (int v = 0; v < vCount; v += factor)
            {
                for (int u = 0; u < uCount; u += factor)
                {
                    int denseIndex = v * uCount + u;
                    if (denseIndex < denseGrid.Count)
                    {
                        sparseGrid.Add(denseGrid[denseIndex]);
                    }
                }
            }

            return sparseGrid;
        }

        /// <summary>
        /// Interpolates sparse results to dense using bilinear interpolation
        /// </summary>
        /// <param name="sparseValues">Sparse result values</param>
        /// <param name="factor">Interpolation factor (e.g., 4)</param>
        /// <param name="uCount">Target U dimension</param>
        /// <param name="vCount">Target V dimension</param>
        /// <returns>Interpolated dense values</returns>
        public static float[] InterpolateSparseToDense(
            float[] sparseValues,
            int factor,
            int uCount,
            int vCount)
        {
            if (uCount < 2 || vCount < 2)
                throw new ArgumentException(
                    "InterpolateSparseToDense requires uCount >= 2 and vCount >= 2 (rectilinear UV grid only).");

            float[] denseValues = new float[uCount * vCount];

            // Sparse dimensions
            int sparseUCount = (int)Math.Ceiling((double)uCount / factor);
            int sparseVCount = (int)Math.Ceiling((double)vCount / factor);

            if (sparseValues.Length < sparseUCount * sparseVCount)
                throw new ArgumentException("Sparse values array too small for dimensions");

            for (int v = 0; v < vCount; v++)
            {
                float ySparse = (float)v / factor;
                int y0 = (int)Math.Floor(ySparse);
                // Beyond the last sparse sample, x1/y1 are clamped, so trailing dense points copy
                // the edge value and are not extrapolated. factor must be at least 1, and no value
                // here rejects 0.
                int y1 = Math.Min(y0 + 1, sparseVCount - 1);
                float yFrac = ySparse - y0;

                for (int u = 0; u < uCount; u++)
                {
                    float xSparse = (float)u / factor;
                    int x0 = (int)Math.Floor(xSparse);
                    int x1 = Math.Min(x0 + 1, sparseUCount - 1);
                    float xFrac = xSparse - x0;

                    // Bilinear interpolation
                    float v00 = sparseValues[y0 * sparseUCount + x0]; // Bottom-left
                    float v10 = sparseValues[y0 * sparseUCount + x1]; // Bottom-right
                    float v01 = sparseValues[y1 * sparseUCount + x0]; // Top-left
                    float v11 = sparseValues[y1 * sparseUCount + x1]; // Top-right

                    float v0 = v00 * (1 - xFrac) + v10 * xFrac; // Bottom edge
                    float v1 = v01 * (1 - xFrac) + v11 * xFrac; // Top edge

                    denseValues[v * uCount + u] = v0 * (1 - yFrac) + v1 * yFrac;
                }
            }

            return denseValues;
        }

        /// <summary>
        /// Converts grid points to simple arrays for solver interop
        /// </summary>
        /// <param name="gridPoints">Grid points to convert</param>
        /// <param name="positions">Output positions array (3 floats per point)</param>
        /// <param name="normals">Output normals array (3 floats per point)</param>
        public static void ToFlatArrays(List<GridPoint> gridPoints, out float[] positions, out float[] normals)
        {
            if (gridPoints == null || gridPoints.Count == 0)
            {
                positions = new float[0];
                normals = new float[0];
                return;
            }

            int count = gridPoints.Count;
            positions = new float[count * 3];
            normals = new float[count * 3];

            for (int i = 0; i < count; i++)
            {
                var gp = gridPoints[i];
                int idx = i * 3;

                positions[idx] = (float)gp.Position.X;
                positions[idx + 1] = (float)gp.Position.Y;
                positions[idx + 2] = (float)gp.Position.Z;

                normals[idx] = (float)gp.Normal.X;
                normals[idx + 1] = (float)gp.Normal.Y;
                normals[idx + 2] = (float)gp.Normal.Z;
            }
        }

        /// <summary>
        /// Converts grid points to <see cref="global::Rhino.Geometry.Point3d"/> and
        /// <see cref="global::Rhino.Geometry.Vector3d"/> arrays plus a per-point validity mask.
        /// </summary>
        public static void ToHeatmapArrays(
            IReadOnlyList<GridPoint> gridPoints,
            out Point3d[] positions,
            out Vector3d[] normals,
            out bool[] validMask)
        {
            if (gridPoints == null || gridPoints.Count == 0)
            {
                positions = Array.Empty<Point3d>();
                normals = Array.Empty<Vector3d>();
                validMask = Array.Empty<bool>();
                return;
            }

            int count = gridPoints.Count;
            positions = new Point3d[count];
            normals = new Vector3d[count];
            validMask = new bool[count];

            for (int i = 0; i < count; i++)
            {
                var gp = gridPoints[i];
                positions[i] = gp.Position;
                normals[i] = gp.Normal;
                validMask[i] = gp.IsValid;
            }
        }

        /// <summary>
        /// Converts grid points to optimized Float3 arrays for P/Invoke interop
        /// </summary>
        /// <param name="gridPoints">Grid points to convert</param>
        /// <param name="positions">Output positions</param>
        /// <param name="normals">Output normals</param>
        public static void ToFloat3Arrays(List<GridPoint> gridPoints, out OptiXNative.Float3[] positions, out OptiXNative.Float3[] normals)
        {
            if (gridPoints == null || gridPoints.Count == 0)
            {
                positions = new OptiXNative.Float3[0];
                normals = new OptiXNative.Float3[0];
                return;
            }

            int count = gridPoints.Count;
            positions = new OptiXNative.Float3[count];
            normals = new OptiXNative.Float3[count];

            for (int i = 0; i < count; i++)
            {
                var gp = gridPoints[i];
                positions[i] = new OptiXNative.Float3
                {
                    x = (float)gp.Position.X,
                    y = (float)gp.Position.Y,
                    z = (float)gp.Position.Z
                };
                normals[i] = new OptiXNative.Float3
                {
                    x = (float)gp.Normal.X,
                    y = (float)gp.Normal.Y,
                    z = (float)gp.Normal.Z
                };
            }
        }

        /// <summary>
        /// Validates grid points (checks that every normal is of unit length)
        /// </summary>
        public static bool ValidateNormals(List<GridPoint> gridPoints)
        {
            foreach (var gp in gridPoints)
            {
                // A 0.001 tolerance on length accepts normals that were unitized in double and
                // later rounded; a zero normal fails.
                if (Math.Abs(gp.Normal.Length - 1.0) > 0.001)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Gets bounding box of grid points
        /// </summary>
        public static BoundingBox GetBoundingBox(List<GridPoint> gridPoints)
        {
            if (gridPoints == null || gridPoints.Count == 0)
                return BoundingBox.Empty;

            var min = gridPoints[0].Position;
            var max = gridPoints[0].Position;

            for (int i = 1; i < gridPoints.Count; i++)
            {
                min = new Point3d(
                    Math.Min(min.X, gridPoints[i].Position.X),
                    Math.Min(min.Y, gridPoints[i].Position.Y),
                    Math.Min(min.Z, gridPoints[i].Position.Z)
                );

                max = new Point3d(
                    Math.Max(max.X, gridPoints[i].Position.X),
                    Math.Max(max.Y, gridPoints[i].Position.Y),
                    Math.Max(max.Z, gridPoints[i].Position.Z)
                );
            }

            return new BoundingBox(min, max);
        }

        /// <summary>
        /// Same three-sample average as the local helpers above: isocurves at 25%, 50% and 75% of
        /// oppDomain, each trimmed to trimDomain when Trim succeeds, zero-length samples skipped,
        /// and 0 returned when none remain.
        /// </summary>
        internal static double AverageTrimToIsocurveLen(Surface s, int direction, Interval oppDomain, Interval trimDomain)
        {
            double total = 0; int cnt = 0;
            foreach (double t in new[] { 0.25, 0.50, 0.75 })
            {
                var c = s.IsoCurve(direction, oppDomain.ParameterAt(t));
                if (c != null)
                {
                    c = c.Trim(trimDomain) ?? c;
                    double len = c.GetLength();
                    if (len > 0) { total += len; cnt++; }
                }
            }
            return cnt > 0 ? total / cnt : 0.0;
        }
    }
}
