/*
 * Computes sampling-resolution statistics for a set of grid points: the mean and sample standard
 * deviation of neighbour spacing, the min, max and mean cell area, the coefficient of variation of
 * cell area, and the total area. Structured grids are read in row-major U/V order (index =
 * v*uCount + u). Unstructured grids use the work mesh's edges and faces when its vertex count
 * equals the point count; otherwise they fall back to nearest-neighbour distances found through an
 * RTree, with a square-cell estimate of area. ComputeInputArea measures the source geometry on its
 * own, and both TriangleArea overloads share one cross-product formula.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Normero.Core.Geometry;
using static Normero.Core.Geometry.GridGenerator;

namespace Normero.Features.SunStudy.Core
{
    /// <summary>
    /// Computes spacing/uniformity metrics for a generated grid+mesh so that
    /// downstream sun-study tools (and MCP visualizations) can explain the
    /// sampling resolution independently from the analysis type.
    /// </summary>
    public static class GridMetricsCalculator
    {
        /// <summary>
        /// Computes structured-grid metrics using the U/V topology of a
        /// ParametricUVGenerator result.
        /// </summary>
        public static (double avgSpacing, double spacingStdDev, double minCellArea, double maxCellArea,
                        double avgCellArea, double cellAreaCV, double totalValidArea)
            ComputeStructuredGridMetrics(List<GridPoint> grid, int uCount, int vCount)
        {
            // Fewer than two points in either direction leaves no neighbour pairs and no cells, so
            // all seven metrics come back as zero.
            if (grid == null || grid.Count == 0 || uCount < 2 || vCount < 2)
                return (0, 0, 0, 0, 0, 0, 0);

            // Each valid point adds at most two spacings, one to its +u neighbour and one to its
            // +v neighbour, so each grid edge is counted once. For example, uCount=3 and vCount=2
            // with all points valid give 4 horizontal and 3 vertical spacings, 7 in total.
            var spacings = new List<double>();
            for (int v = 0; v < vCount; v++)
            for (int u = 0; u < uCount; u++)
            {
                int idx = v * uCount + u;
                // These bounds checks let the loops run safely when the grid holds fewer than
                // uCount*vCount points.
                if (idx >= grid.Count) continue;
                var p = grid[idx];
                if (!p.IsValid) continue;

                if (u + 1 < uCount)
                {
                    int nIdx = v * uCount + (u + 1);
                    if (nIdx < grid.Count && grid[nIdx].IsValid)
                        spacings.Add(p.Position.DistanceTo(grid[nIdx].Position));
                }
                if (v + 1 < vCount)
                {
                    int nIdx = (v + 1) * uCount + u;
                    if (nIdx < grid.Count && grid[nIdx].IsValid)
                        spacings.Add(p.Position.DistanceTo(grid[nIdx].Position));
                }
            }

            double avgSpacing = spacings.Count > 0 ? spacings.Average() : 0;
            // This is the sample standard deviation with an n-1 denominator, so a single spacing
            // gives 0 instead of a division by zero.
            double spacingStdDev = spacings.Count > 1
                ? System.Math.Sqrt(spacings.Sum(s => (s - avgSpacing) * (s - avgSpacing)) / (spacings.Count - 1))
                : 0;

            var cellAreas = new List<double>();
            for (int v = 0; v < vCount - 1; v++)
            for (int u = 0; u < uCount - 1; u++)
            {
                // The corners are (u,v), (u+1,v), (u,v+1) and (u+1,v+1). With uCount=3, the cell
                // at u=1, v=0 uses indices 1, 2, 4 and 5.
                int i0 = v * uCount + u;
                int i1 = v * uCount + (u + 1);
                int i2 = (v + 1) * uCount + u;
                int i3 = (v + 1) * uCount + (u + 1);

                if (i0 >= grid.Count || i1 >= grid.Count || i2 >= grid.Count || i3 >= grid.Count)
                    continue;
                // A cell is skipped only when all four corners are invalid. A cell with at least
                // one valid corner still uses the stored positions of its invalid corners.
                if (!grid[i0].IsValid && !grid[i1].IsValid && !grid[i2].IsValid && !grid[i3].IsValid)
                    continue;

                var p0 = grid[i0].Position;
                var p1 = grid[i1].Position;
                var p2 = grid[i2].Position;
                var p3 = grid[i3].Position;

                // The quad is split along the i1–i2 diagonal. For a unit square this gives 0.5 +
                // 0.5 = 1, but for a non-planar cell the sum depends on which diagonal is used.
                double t1 = TriangleArea(p0, p1, p2);
                double t2 = TriangleArea(p1, p3, p2);
                cellAreas.Add(t1 + t2);
            }

            double minCell = cellAreas.Count > 0 ? cellAreas.Min() : 0;
            double maxCell = cellAreas.Count > 0 ? cellAreas.Max() : 0;
            double avgCell = cellAreas.Count > 0 ? cellAreas.Average() : 0;
            double stdCell = cellAreas.Count > 1
                ? System.Math.Sqrt(cellAreas.Sum(a => (a - avgCell) * (a - avgCell)) / (cellAreas.Count - 1))
                : 0;
            // The 1e-12 guard keeps the CV at 0 when the mean area is effectively zero, instead of
            // dividing by it.
            double cellAreaCV = avgCell > 1e-12 ? stdCell / avgCell : 0;

            double totalValidArea = cellAreas.Sum();

            return (avgSpacing, spacingStdDev, minCell, maxCell, avgCell, cellAreaCV, totalValidArea);
        }

        /// <summary>
        /// Computes mesh metrics for unstructured (projected / contour-band)
        /// grids.  Uses the work-mesh triangulation when it matches the grid,
        /// otherwise falls back to nearest-neighbour point spacing.
        /// </summary>
        public static (double avgSpacing, double spacingStdDev, double minCellArea, double maxCellArea,
                        double avgCellArea, double cellAreaCV, double totalValidArea)
            ComputeUnstructuredMeshMetrics(List<GridPoint> grid, Mesh workMesh)
        {
            if (grid == null || grid.Count == 0)
                return (0, 0, 0, 0, 0, 0, 0);

            // The mesh path is taken whenever the counts match. Nothing checks that mesh vertex i
            // is at grid point i.
            if (workMesh != null && workMesh.Vertices.Count == grid.Count)
                return ComputeMeshMetrics(workMesh);

            return ComputePointCloudMetrics(grid);
        }

        private static (double, double, double, double, double, double, double)
            ComputeMeshMetrics(Mesh mesh)
        {
            // Spacing here means the length of every topology edge, boundary edges included,
            // rather than a per-point distance.
            var edgeLengths = new List<double>();
            var topo = mesh.TopologyEdges;
            for (int i = 0; i < topo.Count; i++)
            {
                var line = topo.EdgeLine(i);
                edgeLengths.Add(line.Length);
            }

            double avgSpacing = edgeLengths.Count > 0 ? edgeLengths.Average() : 0;
            double spacingStdDev = edgeLengths.Count > 1
                ? System.Math.Sqrt(edgeLengths.Sum(s => (s - avgSpacing) * (s - avgSpacing)) / (edgeLengths.Count - 1))
                : 0;

            var faceAreas = new List<double>();
            for (int f = 0; f < mesh.Faces.Count; f++)
            {
                var face = mesh.Faces[f];
                var v0 = mesh.Vertices[face.A];
                var v1 = mesh.Vertices[face.B];
                var v2 = mesh.Vertices[face.C];
                // Quad faces are split along the A–C diagonal, while the structured path splits
                // its cells the other way.
                if (face.IsQuad)
                {
                    var v3 = mesh.Vertices[face.D];
                    faceAreas.Add(TriangleArea(v0, v1, v2) + TriangleArea(v0, v2, v3));
                }
                else
                {
                    faceAreas.Add(TriangleArea(v0, v1, v2));
                }
            }

            double minArea = faceAreas.Count > 0 ? faceAreas.Min() : 0;
            double maxArea = faceAreas.Count > 0 ? faceAreas.Max() : 0;
            double avgArea = faceAreas.Count > 0 ? faceAreas.Average() : 0;
            double stdArea = faceAreas.Count > 1
                ? System.Math.Sqrt(faceAreas.Sum(a => (a - avgArea) * (a - avgArea)) / (faceAreas.Count - 1))
                : 0;
            double cv = avgArea > 1e-12 ? stdArea / avgArea : 0;

            double totalArea = faceAreas.Sum();

            return (avgSpacing, spacingStdDev, minArea, maxArea, avgArea, cv, totalArea);
        }

        private static (double, double, double, double, double, double, double)
            ComputePointCloudMetrics(List<GridPoint> grid)
        {
            // Invalid points are dropped before the search, so the neighbour indices refer to pts,
            // not to grid.
            var pts = grid.Where(p => p.IsValid).Select(p => p.Position).ToList();
            var spacings = new List<double>();
            // The two nearest points are taken per point, since one of them is the point itself at
            // distance 0.
            var neighbours = pts.Count > 1 ? RTree.Point3dKNeighbors(pts, pts, 2).ToList() : new List<int[]>();
            for (int i = 0; i < neighbours.Count; i++)
            {
                double best = double.MaxValue;
                foreach (int closest in neighbours[i])
                {
                    double d = pts[i].DistanceTo(pts[closest]);
                    // Distances at or below 1e-10 are ignored, which excludes the point itself and
                    // any coincident duplicate. If both neighbours are at zero distance, best
                    // stays at MaxValue and that point adds no spacing.
                    if (d > 1e-10 && d < best) best = d;
                }
                if (best < double.MaxValue) spacings.Add(best);
            }

            double avgSpacing = spacings.Count > 0 ? spacings.Average() : 0;
            double spacingStdDev = spacings.Count > 1
                ? System.Math.Sqrt(spacings.Sum(s => (s - avgSpacing) * (s - avgSpacing)) / (spacings.Count - 1))
                : 0;

            // Each point is treated as a square cell with side equal to the mean spacing, so min,
            // max and mean area are all equal and the CV is 0. For example, a spacing of 0.5 gives
            // 0.25 per point.
            double specimenArea = avgSpacing * avgSpacing;

            // The total is the per-point area times the number of valid points. For example, 100
            // valid points at 0.25 each give 25.
            return (avgSpacing, spacingStdDev, specimenArea, specimenArea, specimenArea, 0,
                    specimenArea * grid.Count(p => p.IsValid));
        }

        /// <summary>
        /// Returns the area for a Mesh, Brep or Surface. Any other type, or a null result from
        /// AreaMassProperties.Compute, yields 0.
        /// </summary>
        public static double ComputeInputArea(GeometryBase geometry)
        {
            if (geometry is Mesh mesh)
            {
                var amp = AreaMassProperties.Compute(mesh);
                return amp?.Area ?? 0;
            }
            if (geometry is Brep brep)
            {
                var amp = AreaMassProperties.Compute(brep);
                return amp?.Area ?? 0;
            }
            if (geometry is Surface surface)
            {
                var amp = AreaMassProperties.Compute(surface);
                return amp?.Area ?? 0;
            }
            return 0;
        }

        private static double TriangleArea(Point3d a, Point3d b, Point3d c)
        {
            var ab = b - a;
            var ac = c - a;
            // Half the length of the cross product is the triangle's area. For example, ab=(1,0,0)
            // and ac=(0,1,0) give a cross product of length 1, so the area is 0.5.
            return 0.5 * Vector3d.CrossProduct(ab, ac).Length;
        }

        private static double TriangleArea(Point3f a, Point3f b, Point3f c)
        {
            // Mesh vertices come as single-precision points, so they are widened to double
            // precision and passed to the Point3d overload.
            return TriangleArea((Point3d)a, (Point3d)b, (Point3d)c);
        }
    }
}
