using System;
using System.Collections.Generic;
using System.Linq;

namespace Normero.Features.Systems.Core
{
    /// <summary>
    /// Minimum-area rectangle around a set of plan points (rotating calipers over the convex
    /// hull). Width is the short side, Length the long side, and LongAxisX/Y the unit direction of
    /// the long side. CornersX/Y hold the four corners in order, or null for fewer than three
    /// distinct hull points.
    /// </summary>
    public sealed class OrientedBoundingBox
    {
        public double Width { get; private set; }
        public double Length { get; private set; }
        public double Area { get; private set; }
        public double LongAxisX { get; private set; } = 1.0;
        public double LongAxisY { get; private set; }
        public double[]? CornersX { get; private set; }
        public double[]? CornersY { get; private set; }

        public static OrientedBoundingBox Compute(double[] xs, double[] ys)
        {
            var result = new OrientedBoundingBox();
            int n = Math.Min(xs?.Length ?? 0, ys?.Length ?? 0);
            if (n == 0) return result;

            var hull = ConvexHull(Enumerable.Range(0, n).Select(i => (X: xs![i], Y: ys![i])).ToList());
            if (hull.Count < 3)
            {
                // Collinear or repeated points: the box is a segment, with no width and no area.
                if (hull.Count == 2)
                {
                    double dx = hull[1].X - hull[0].X, dy = hull[1].Y - hull[0].Y;
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    result.Length = len;
                    if (len > 0) { result.LongAxisX = dx / len; result.LongAxisY = dy / len; }
                }
                return result;
            }

            double bestArea = double.MaxValue;
            for (int i = 0; i < hull.Count; i++)
            {
                var a = hull[i];
                var b = hull[(i + 1) % hull.Count];
                double ex = b.X - a.X, ey = b.Y - a.Y;
                double el = Math.Sqrt(ex * ex + ey * ey);
                if (el <= 0) continue;
                ex /= el; ey /= el;

                // Extent of the hull along the edge (u) and along its normal (v).
                double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
                foreach (var p in hull)
                {
                    double u = p.X * ex + p.Y * ey;
                    double v = -p.X * ey + p.Y * ex;
                    minU = Math.Min(minU, u); maxU = Math.Max(maxU, u);
                    minV = Math.Min(minV, v); maxV = Math.Max(maxV, v);
                }

                double sideU = maxU - minU, sideV = maxV - minV;
                double area = sideU * sideV;
                if (area >= bestArea) continue;
                bestArea = area;

                result.Area = area;
                result.Width = Math.Min(sideU, sideV);
                result.Length = Math.Max(sideU, sideV);
                if (sideU >= sideV) { result.LongAxisX = ex; result.LongAxisY = ey; }
                else { result.LongAxisX = -ey; result.LongAxisY = ex; }

                // Corners back from (u, v) to plan coordinates, counter-clockwise.
                var us = new[] { minU, maxU, maxU, minU };
                var vs = new[] { minV, minV, maxV, maxV };
                result.CornersX = new double[4];
                result.CornersY = new double[4];
                for (int k = 0; k < 4; k++)
                {
                    result.CornersX[k] = us[k] * ex - vs[k] * ey;
                    result.CornersY[k] = us[k] * ey + vs[k] * ex;
                }
            }
            return result;
        }

        /// <summary>Andrew's monotone chain; returns the hull counter-clockwise without repeats.</summary>
        private static List<(double X, double Y)> ConvexHull(List<(double X, double Y)> points)
        {
            var pts = points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            if (pts.Count < 3) return pts;

            static double Cross((double X, double Y) o, (double X, double Y) a, (double X, double Y) b)
                => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

            var hull = new List<(double X, double Y)>();
            foreach (var p in pts)
            {
                while (hull.Count >= 2 && Cross(hull[^2], hull[^1], p) <= 0) hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }
            int lower = hull.Count + 1;
            for (int i = pts.Count - 2; i >= 0; i--)
            {
                var p = pts[i];
                while (hull.Count >= lower && Cross(hull[^2], hull[^1], p) <= 0) hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }
            hull.RemoveAt(hull.Count - 1);
            return hull;
        }
    }
}
