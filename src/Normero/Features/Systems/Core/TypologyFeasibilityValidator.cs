/*
 * Checks whether a plot boundary can hold a building shape and collects every failed rule as a
 * message instead of stopping at the first. Area, bounding-box proportions and the largest setback
 * are checked for all shapes. Frontage, aspect-ratio and villa length rules are then added by
 * shape name. The result is valid only when no reason was collected, and the length thresholds
 * scale by unitScale while the area threshold scales by its square.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

#nullable enable

namespace Normero.Features.Systems.Core
{
    public static class TypologyFeasibilityValidator
    {
        private const double MinAreaM2 = 50.0;
        private const double MinAspectRatio = 0.25;
        private const double MaxAspectRatio = 4.0;

        public record Result(bool Valid, IReadOnlyList<string> Reasons);

        public record Input(
            Curve Boundary,
            string Shape,
            double SetbackFront,
            double SetbackSide,
            double SetbackRear,
            double? AptWidth,
            double PlotCoverage,
            Curve? FrontEdge);

        public static Result Validate(Input input, double tolerance = 0.01, double unitScale = 1.0)
        {
            var reasons = new List<string>();

            // For example, a unitScale of 2 makes the area floor 50 × 4 = 200.
            double minArea = MinAreaM2 * unitScale * unitScale;
            var amp = AreaMassProperties.Compute(input.Boundary);
            if (amp == null || amp.Area < minArea)
                reasons.Add($"Min area not met: {amp?.Area ?? 0:F1} < {minArea:F1} (50 m² equiv.)");

            // Dimensions come from the world-XY bounding box, so a rotated plot measures larger
            // than its true width and depth.
            var bbox = input.Boundary.GetBoundingBox(Plane.WorldXY);
            double width = bbox.Max.X - bbox.Min.X;
            double height = bbox.Max.Y - bbox.Min.Y;
            double minDim = Math.Min(width, height);
            double maxDim = Math.Max(width, height);
            // The ratio is the smaller dimension over the larger one, so it stays within 0..1, and
            // a degenerate box gives 0.
            double ratio = maxDim > 0 ? minDim / maxDim : 0;

            double setback = Math.Max(input.SetbackFront, Math.Max(input.SetbackSide, input.SetbackRear));
            // The largest of the three setbacks is applied on both sides of the short dimension.
            // For example, a short dimension of 20 with a 10 setback fails.
            if (minDim - 2 * setback <= 0)
                reasons.Add($"Setbacks exceed plot dimensions: min dim {minDim:F1} m, max setback {setback:F1} m");

            if (input.Shape == "L" || input.Shape == "LShape" || input.Shape == "U")
            {
                double apt = (input.AptWidth ?? 14.0) * unitScale;
                double twoApt = 2 * apt;
                // Without a front edge, the short bounding-box side is used as the frontage. With
                // the default apartment width of 14, at least 28 is needed.
                double frontage = input.FrontEdge != null ? input.FrontEdge.GetLength() : minDim;
                if (frontage < twoApt)
                    reasons.Add($"Insufficient frontage for {input.Shape}: {frontage:F1} m < {twoApt:F1} m (2× apt width)");
            }

            if (input.Shape == "Courtyard" || input.Shape == "U")
            {
                if (ratio < MinAspectRatio || ratio > MaxAspectRatio)
                    reasons.Add($"Aspect ratio {ratio:F2} outside [0.25, 4.0] for courtyard-like shape");
            }

            if (input.Shape == "Villa")
            {
                double villaMin = 3.5 * unitScale;
                double minWidthForRibbons = 2 * villaMin;
                if (minDim < minWidthForRibbons)
                    reasons.Add($"Villa: plot too narrow ({minDim / unitScale:F1}m < {minWidthForRibbons / unitScale:F1}m for 2 ribbons minimum)");

                // A given AptWidth is multiplied by unitScale here, as in the L/U branch.
                var apt = (input.AptWidth ?? 5.0) * unitScale;
                double minVilla = 3 * apt;
                // The front and rear setbacks are subtracted from the long dimension. For example,
                // a length of 30 with setbacks of 5 and 5 leaves 20, which covers three default
                // 5-wide units (15).
                double effectiveLength = maxDim - input.SetbackFront - input.SetbackRear;
                if (effectiveLength < minVilla)
                    reasons.Add($"Villa: effective length too short ({effectiveLength / unitScale:F1}m < {minVilla / unitScale:F1}m after setbacks)");
            }

            return new Result(reasons.Count == 0, reasons);
        }
    }
}
