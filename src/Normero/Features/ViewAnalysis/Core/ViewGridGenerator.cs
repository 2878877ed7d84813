using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Normero.Core.Geometry;

namespace Normero.Features.ViewAnalysis.Core
{
    /// <summary>
    /// Thin wrapper that delegates to <see cref="GridGenerator"/> in Core,
    /// then applies eye-height offset on the observer side.
    /// </summary>
    public static class ViewGridGenerator
    {
        // ────────────────────────────────────────────────────────────────────
        // Spacing-based generation
        // ────────────────────────────────────────────────────────────────────

        public static List<GridGenerator.GridPoint> GenerateObserverGridSpacing(
            GeometryBase geometry, double targetSpacing, float eyeHeight,
            out int uCount, out int vCount)
        {
            // Outputs are zeroed first so every early return reports an empty grid.
            uCount = 0;
            vCount = 0;
            // A non-positive spacing would give no usable grid, so an empty list is returned
            // instead.
            if (geometry == null || targetSpacing <= 0) return new List<GridGenerator.GridPoint>();

            var points = GridGenerator.GenerateWorldSpacingGridFromGeometry(geometry, targetSpacing,
                out uCount, out vCount);

            // Apply eye-height offset along the surface normal
            foreach (var p in points)
                p.Position = p.Position + p.Normal * eyeHeight;

            return points;
        }

        // ────────────────────────────────────────────────────────────────────
        // Spacing-based generation for TARGETS (no eye-height offset)
        // ────────────────────────────────────────────────────────────────────

        public static List<GridGenerator.GridPoint> GenerateTargetSamplesSpacing(
            GeometryBase geometry, double targetSpacing)
        {
            // Targets sit on the surface itself, so no eye-height offset is applied here.
            if (geometry == null || targetSpacing <= 0) return new List<GridGenerator.GridPoint>();
            return GridGenerator.GenerateWorldSpacingGridFromGeometry(geometry, targetSpacing,
                out _, out _);
        }

        // ────────────────────────────────────────────────────────────────────
        // Sample-based generation
        // ────────────────────────────────────────────────────────────────────

        public static List<GridGenerator.GridPoint> GenerateObserverGrid(
            GeometryBase geometry, int samples, float eyeHeight, out int uCount, out int vCount)
        {
            return GenerateObserverGrid(geometry, samples, eyeHeight,
                out uCount, out vCount, out _);
        }

        /// <summary>
        /// Overload that additionally reports the per-cell boundary T values.
        /// Null when the geometry is not a single trimmed face.
        /// </summary>
        public static List<GridGenerator.GridPoint> GenerateObserverGrid(
            GeometryBase geometry, int samples, float eyeHeight,
            out int uCount, out int vCount,
            out Dictionary<(int vj, int ui), float>? edgeBoundaryT)
        {
            return GenerateObserverGrid(geometry, samples, eyeHeight,
                out uCount, out vCount, out edgeBoundaryT, out _);
        }

        /// <summary>
        /// Full overload that also reports per-cell trim validity. Null when
        /// no validity information was produced.
        /// </summary>
        public static List<GridGenerator.GridPoint> GenerateObserverGrid(
            GeometryBase geometry, int samples, float eyeHeight,
            out int uCount, out int vCount,
            out Dictionary<(int vj, int ui), float>? edgeBoundaryT,
            out Dictionary<int, bool>? cellCentreValid)
        {
            // Outputs are set up front because the brep and mesh branches may return before
            // assigning them.
            uCount = 0;
            vCount = 0;
            edgeBoundaryT = null;
            cellCentreValid = null;
            List<GridGenerator.GridPoint> points;

            if (geometry is Surface srf)
            {
                // For example, 100 samples on a surface twice as long in U as in V gives uCount 14
                // and vCount 7.
                AspectRatioUV(srf, samples, out uCount, out vCount);
                points = GridGenerator.GenerateUniformGrid(srf, uCount, vCount);
            }
            else if (geometry is Brep brep)
            {
                // A brep with no faces has nothing to sample, so this returns an empty list before
                // Faces[0] is read.
                if (brep.Faces.Count == 0) return new List<GridGenerator.GridPoint>();

                // Trimmed faces need spacing-based generation, because a uniform UV grid would
                // place points inside holes.
                if (brep.Faces.Count == 1 && GridGenerator.FaceHasMeaningfulTrim(brep.Faces[0]))
                {
                    // Single face with real trim holes → trim-aware spacing
                    // generation that also tags each cell with its boundary T.
                    double spacing = FallbackSpacingFromSamples(brep.Faces[0], samples);
                    points = GridGenerator.GenerateSpacingGridTrimAwareWithEdgeT(
                        brep.Faces[0], spacing,
                        out uCount, out vCount,
                        out var edgeT, out var centreValid);
                    edgeBoundaryT = edgeT;
                    // An empty validity map is reported as null, so callers can treat null as "no
                    // validity information".
                    if (centreValid.Count > 0)
                        cellCentreValid = centreValid;
                }
                else if (brep.Faces.Count == 1)
                {
                    // Single face, no trim → uniform UV grid
                    AspectRatioUV(brep.Faces[0], samples, out uCount, out vCount);
                    points = GridGenerator.GenerateUniformGrid(brep.Faces[0], uCount, vCount);
                }
                else
                {
                    // Multi-face brep → unified mesh grid
                    // Estimate spacing from the first face's area
                    double spacing = FallbackSpacingFromSamples(brep.Faces[0], samples);
                    points = GridGenerator.GenerateGridFromUnifiedMesh(brep, spacing, out _);
                    // A unified mesh grid has no UV rows or columns, so both counts are reported
                    // as zero.
                    uCount = 0; // not applicable for unified mesh
                    vCount = 0;
                }
            }
            else if (geometry is Mesh mesh)
            {
                // Meshes emit one observer per vertex.
                points = GridGenerator.GenerateMeshVertexGrid(mesh);
                // A mesh has no UV grid either, so both counts are zero and the point count equals
                // the vertex count.
                uCount = 0;
                vCount = 0;
            }
            else
            {
                // Any other geometry type yields an empty list, with all outputs left at zero or
                // null.
                return new List<GridGenerator.GridPoint>();
            }

            // Apply eye-height offset along the surface normal
            foreach (var p in points)
                p.Position = p.Position + p.Normal * eyeHeight;

            return points;
        }

        // ────────────────────────────────────────────────────────────────────
        // AR-based UV grid sizing
        // ────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Computes uCount/vCount aspect ratio based on the surface's actual
        /// world-space iso-curve lengths sampled at a few points.
        /// </summary>
        private static void AspectRatioUV(Surface surface, int samples,
            out int uCount, out int vCount)
        {
            // Averages the world length of iso-curves at quarter, half and three-quarter
            // positions, so a tapering surface is not sized by one edge alone.
            double AvgIsoLen(Surface srf, int direction, Interval oppDomain)
            {
                double total = 0;
                int cnt = 0;
                // Sample 3 positions along the opposite domain for a representative average
                foreach (double t in new[] { 0.25, 0.5, 0.75 })
                {
                    var iso = srf.IsoCurve(direction, oppDomain.ParameterAt(t));
                    double len = iso?.GetLength() ?? 0;
                    // Missing or zero-length iso-curves are left out of the average; if all are
                    // missing the result is 0.
                    if (len > 0) { total += len; cnt++; }
                }
                return cnt > 0 ? total / cnt : 0;
            }

            var uDomain = surface.Domain(0);
            var vDomain = surface.Domain(1);

            // Direction 0 gives iso-curves of constant V, which run along U, so this measures the
            // U extent.
            double uLength = AvgIsoLen(surface, 0, vDomain);

            double vLength = AvgIsoLen(surface, 1, uDomain);

            if (uLength > 0 && vLength > 0)
            {
                // The two counts keep roughly uCount/vCount = ar with uCount*vCount ≈ samples;
                // each is at least 2 so every axis has both ends.
                double ar = uLength / vLength;
                uCount = Math.Max(2, (int)Math.Round(Math.Sqrt(samples * ar)));
                vCount = Math.Max(2, (int)Math.Round(Math.Sqrt(samples / ar)));
            }
            else
            {
                // If a direction has no measurable length, a square grid is used instead; 50
                // samples gives 7x7.
                int side = Math.Max(2, (int)Math.Round(Math.Sqrt(samples)));
                uCount = side;
                vCount = side;
            }
        }

        /// <summary>
        /// Estimates world-space spacing from surface area and target sample count.
        /// </summary>
        private static double FallbackSpacingFromSamples(Surface surface, int samples)
        {
            var amp = AreaMassProperties.Compute(surface);
            // If area computation fails, a unit area is assumed, so the spacing becomes
            // 1/sqrt(samples).
            double area = amp?.Area ?? 1.0;
            // The sample count is clamped to at least 1 and the spacing floored at 0.01; for
            // example, area 400 and 100 samples gives 2.0.
            return Math.Max(0.01, Math.Sqrt(area / Math.Max(1, samples)));
        }

        // ────────────────────────────────────────────────────────────────────
        // Path observers (gate / corridor)
        // ────────────────────────────────────────────────────────────────────

        public static List<GridGenerator.GridPoint> GeneratePathObservers(
            Curve curve, double spacing, float eyeHeight)
        {
            if (curve == null) return new List<GridGenerator.GridPoint>();

            var points = new List<GridGenerator.GridPoint>();
            double len = curve.GetLength();
            // At least 2 points are placed so both curve ends are always covered; length 10 and
            // spacing 3 gives 4 points.
            int n = (int)Math.Max(2, Math.Ceiling(len / spacing));

            for (int i = 0; i < n; i++)
            {
                // Points are evenly spread by arc length from 0 to 1, so the real gap is at most
                // the spacing.
                double t = (double)i / (n - 1);
                var pt = curve.PointAtNormalizedLength(t);
                // Path observers are always lifted along world Z, not along a curve normal.
                var normal = Vector3d.ZAxis;

                points.Add(new GridGenerator.GridPoint
                {
                    Position = pt + normal * eyeHeight,
                    Normal = normal,
                    Index = i,
                });
            }

            return points;
        }

        // ────────────────────────────────────────────────────────────────────
        // Target sampling (no eye height offset) — sample-based
        // ────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Targets sampled at the given count, no eye-height offset.
        /// </summary>
        public static List<GridGenerator.GridPoint> GenerateTargetSamples(
            GeometryBase geometry, int samples)
        {
            if (geometry is Surface srf)
            {
                AspectRatioUV(srf, samples, out int uCount, out int vCount);
                return GridGenerator.GenerateUniformGrid(srf, uCount, vCount);
            }

            if (geometry is Brep brep)
            {
                if (brep.Faces.Count == 0) return new List<GridGenerator.GridPoint>();

                // This branch order matches GenerateObserverGrid, so targets and observers on the
                // same geometry share a layout, less the eye height.
                if (brep.Faces.Count == 1 && GridGenerator.FaceHasMeaningfulTrim(brep.Faces[0]))
                {
                    double spacing = FallbackSpacingFromSamples(brep.Faces[0], samples);
                    return GridGenerator.GenerateSpacingGridTrimAware(brep.Faces[0], spacing,
                        out _, out _);
                }

                if (brep.Faces.Count == 1)
                {
                    AspectRatioUV(brep.Faces[0], samples, out int uCount, out int vCount);
                    return GridGenerator.GenerateUniformGrid(brep.Faces[0], uCount, vCount);
                }

                double spacingMulti = FallbackSpacingFromSamples(brep.Faces[0], samples);
                return GridGenerator.GenerateGridFromUnifiedMesh(brep, spacingMulti, out _);
            }

            if (geometry is Mesh mesh)
            {
                return GridGenerator.GenerateMeshVertexGrid(mesh);
            }

            return new List<GridGenerator.GridPoint>();
        }
    }
}
