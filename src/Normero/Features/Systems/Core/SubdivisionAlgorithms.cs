/*
 * Splits a closed plot boundary into lots and returns the lots, their dividing lines, any access
 * roads, the name of the solver that produced them and a score. Subdivide flattens the plot onto
 * its own plane, finds the road frontage and a preferred orientation, and works out the lot count
 * N. It then either runs the one solver the request names, or tries solvers in turn and stops at
 * the first whose ScoreSolution result is low enough. Every accepted result goes through
 * PostProcessResult, which cleans up and merges bad lots, adds streets and roads, and then
 * rescores. The score is a weighted penalty where lower is better, and the acceptance thresholds
 * are built on that scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Systems.Core.Subdividers;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Normero.Features.Systems.Core
{
    /// <summary>
    /// Stateless entry point: every method works only on its arguments and the request, so calls
    /// are independent of one another.
    /// </summary>
    public static class SubdivisionAlgorithms
    {
        /// <summary>
        /// Input to Subdivide; the lot count comes from TargetDivisions first, and from MaxPlotArea
        /// only when TargetDivisions is below 1.
        /// </summary>
        public class SubdivisionRequest
        {
            public Curve PlotBoundary { get; set; }
            public List<Curve> RoadCurves { get; set; } = new List<Curve>();
            /// <summary>
            /// Passed next to RoadCurves to the frontage detectors, so its entries are meant to
            /// line up with RoadCurves by index.
            /// </summary>
            public List<double> RoadHalfWidths { get; set; } = new List<double>();
            public int TargetDivisions { get; set; } = 0; // 0 = no fixed count
            public double MaxPlotArea { get; set; } // if > 0, lot count is derived from this area
            /// <summary>
            /// Used three ways: it caps N through ComputeWidthFeasibleN, it adds penalties in
            /// ScoreSolution, and it triggers merging in RepairSevereLotsByMerging at 70% of this
            /// value (8.0 gives 5.6).
            /// </summary>
            public double MinLotWidth { get; set; } = 8.0;
            /// <summary>
            /// ScoreSolution penalises lots longer than this ratio of their minimum width; the
            /// merge repair uses 1.35 times it (3.5 gives 4.725).
            /// </summary>
            public double MaxAspectRatio { get; set; } = 3.5;
            /// <summary>
            /// Range is not enforced. Raising it lowers every acceptance threshold, 0.30 + (1 -
            /// Strictness) * 0.5, and raises the weight on a wrong lot count, 0.10 * (1 +
            /// Strictness).
            /// </summary>
            public double Strictness { get; set; } = 0.5;
            public double AngleTolerance { get; set; } = 15.0;
            /// <summary>
            /// Geometric tolerance for intersections, projections and metric sampling; the merge
            /// union uses at least twice this value.
            /// </summary>
            public double Tolerance { get; set; } = 0.001;
            /// <summary>
            /// A lot edge midpoint counts as frontage when it lies within UnitScale * 1.0 of a
            /// frontage edge; the value also sets a floor on the union tolerance.
            /// </summary>
            public double UnitScale { get; set; } = 1.0;
            public bool AutoStreets { get; set; } = false;
            /// <summary>
            /// Recognised names are "strip", "obb_recursive" and "curved_frontage"; any other
            /// non-empty name other than "auto" runs the strip solver.
            /// </summary>
            public string PreferredStrategy { get; set; } = ""; // "" or "auto" = pick best
            public double AutoStreetWidth { get; set; } = 6.0;
        }

        /// <summary>
        /// Output of Subdivide and of each individual solver; Subdivide copies the chosen solver's
        /// lists into it.
        /// </summary>
        public class SubdivisionResult
        {
            public List<Curve> Lots { get; set; } = new List<Curve>();
            public List<LineCurve> DivisionLines { get; set; } = new List<LineCurve>();
            public List<Curve> AccessRoads { get; set; } = new List<Curve>();
            /// <summary>
            /// Holds one of "none", "strip", "strip_perp", "obb_recursive", "centroid_radial",
            /// "curved_frontage" or "recursive".
            /// </summary>
            public string SolverUsed { get; set; } = "none";
            /// <summary>
            /// Lower is better; it stays at MaxValue until a result is scored, and ScoreSolution
            /// also returns MaxValue when there are no lots.
            /// </summary>
            public double Score { get; set; } = double.MaxValue;
        }
        
        /// <summary>
        /// Runs the pipeline in order: check whether a split is needed, flatten, detect frontage
        /// and orientation, compute N and cap it by width, then solve. With a preferred strategy,
        /// that one solver runs. In auto mode the curved-frontage solver, then the centroid-radial
        /// solver, then the strip solver along two directions are each tried and accepted early if
        /// good enough. If none qualifies, the best so far competes with OBB recursive and finally
        /// the recursive best-split solver. Every exit that splits the plot goes through
        /// PostProcessResult.
        /// </summary>
        public static SubdivisionResult Subdivide(SubdivisionRequest request)
        {
            var result = new SubdivisionResult();

            // Area of the boundary before flattening, used only in the log line.
            double boundaryArea = AreaMassProperties.Compute(request.PlotBoundary)?.Area ?? 0;
            PanelLogger.LogSmartPlotsGeo(
                $"Subdivide: targetDiv={request.TargetDivisions}, maxArea={request.MaxPlotArea}, " +
                $"minLotW={request.MinLotWidth}, plotArea={boundaryArea:F1}m², roads={request.RoadCurves.Count}",
                "Subdivision", "start");

            // Returns the boundary as given, unflattened, as the single lot, with score 0.
            if (!NeedsSubdivision(request))
            {
                PanelLogger.LogSmartPlotsGeo("Subdivide: no subdivision needed", "Subdivision", "skip");
                result.Lots.Add(request.PlotBoundary);
                result.SolverUsed = "none";
                result.Score = 0;
                return result;
            }

            // Every solver works on this flattened copy, so the returned lots lie in the
            // projection plane rather than on the original curve.
            var plane = CurveBooleanOperations.GetPlane(request.PlotBoundary);
            var tol = request.Tolerance;

            var flatPlot = request.PlotBoundary.DuplicateCurve();
            flatPlot.Transform(Transform.PlanarProjection(plane));

            // Identify frontage edges early so we can use them for orientation and access roads
            List<LineCurve> frontageEdges = IdentifyFrontageEdges(flatPlot, request.RoadCurves, request.RoadHalfWidths, tol, request.UnitScale);
            // When no frontage edges are found, the orientation is taken from the road and plot
            // context instead, as the log label "context_fallback" records.
            Vector3d preferredOrientation = OrientationAnalyzer.ComputePreferredOrientation(frontageEdges, flatPlot, request.RoadCurves, plane, tol, request.UnitScale);
            PanelLogger.LogSmartPlotsGeo(
                $"DIAG Subdivide step1: frontageEdges={frontageEdges.Count}, " +
                $"orientationUsed={(frontageEdges.Count > 0 ? "frontage" : "context_fallback")}, " +
                $"orientation=({preferredOrientation.X:F3},{preferredOrientation.Y:F3},{preferredOrientation.Z:F3}), " +
                $"unitScale={request.UnitScale:F4} (should equal doc-unit-to-meter scale)",
                "SubdivisionDiag", "orientation");

            // Compute total plot area from flat projection
            var plotProps = AreaMassProperties.Compute(flatPlot);
            // A degenerate or open projection gives no area; the original boundary comes back as
            // one lot and the score keeps its MaxValue default.
            if (plotProps == null || plotProps.Area <= 0)
            {
                result.Lots.Add(request.PlotBoundary);
                result.SolverUsed = "none";
                return result;
            }
            double totalArea = plotProps.Area;

            // Determine target number of lots N
            int targetN = ComputeTargetN(request, totalArea);

            // Minimum lot width cap: if the plot is too narrow in the split direction
            // to allow targetN parallel-strip cuts at minLotWidth each, clamp N down.
            // This prevents crazy zigzag sliver patterns when the plot is long and thin.
            if (request.MinLotWidth > 0)
            {
                // Example: a plot 50 wide along the orientation with MinLotWidth 8 gives
                // floor(6.25) = 6, so a target of 10 is lowered to 6. A result of int.MaxValue
                // never clamps.
                int maxFeasibleN = ComputeWidthFeasibleN(flatPlot, preferredOrientation, request.MinLotWidth, tol);
                if (maxFeasibleN > 0 && targetN > maxFeasibleN)
                {
                    PanelLogger.LogSmartPlotsGeo(
                        $"DIAG Subdivide step2.1: targetN clamped {targetN} -> {maxFeasibleN} by minLotWidth=" +
                        $"{request.MinLotWidth:F2}", "SubdivisionDiag", "feasible_n");
                    targetN = maxFeasibleN;
                }
            }

            PanelLogger.LogSmartPlotsGeo(
                $"DIAG Subdivide step2: totalArea={totalArea:F1}, targetDiv={request.TargetDivisions}, " +
                $"targetN(pieces)={targetN} [targetDiv+1={request.TargetDivisions+1}], " +
                $"targetAreaPerLot={totalArea/Math.Max(targetN,1):F1}, " +
                $"minLotWidth={request.MinLotWidth} (doc-units, NOT scaled by unitScale!)",
                "SubdivisionDiag", "targetN");

            // N can fall to 1 here, for example when MaxPlotArea is smaller than the area before
            // flattening but not the flattened area, or when the width cap allows only one lot.
            if (targetN <= 1)
            {
                result.Lots.Add(request.PlotBoundary);
                result.SolverUsed = "none";
                return result;
            }

            // If user selected a specific strategy, use it directly
            if (!string.IsNullOrEmpty(request.PreferredStrategy) && request.PreferredStrategy != "auto")
            {
                SubdivisionResult preferredResult;
                // Each branch sets SolverUsed itself. When "curved_frontage" is chosen but no
                // curved frontage is detected, the strip solver runs and is labelled "strip".
                switch (request.PreferredStrategy)
                {
                    case "strip":
                        preferredResult = StripSweepSubdivider.Subdivide(flatPlot, preferredOrientation, targetN, request, plane, tol);
                        preferredResult.SolverUsed = "strip";
                        break;
                    case "obb_recursive":
                        preferredResult = ObbRecursiveSubdivider.Subdivide(flatPlot, frontageEdges, targetN, request, plane, tol);
                        preferredResult.SolverUsed = "obb_recursive";
                        break;
                    case "curved_frontage":
                        Curve preferredFrontage;
                        double preferredArcLength;
                        if (FrontageDetector.DetectCurvedFrontage(flatPlot, request.RoadCurves, request.RoadHalfWidths, tol, request.UnitScale, out preferredFrontage, out preferredArcLength) && preferredFrontage != null)
                        {
                            preferredResult = CurvedFrontageSubdivider.Subdivide(flatPlot, preferredFrontage, targetN, request, plane, tol);
                            preferredResult.SolverUsed = "curved_frontage";
                        }
                        else
                        {
                            preferredResult = StripSweepSubdivider.Subdivide(flatPlot, preferredOrientation, targetN, request, plane, tol);
                            preferredResult.SolverUsed = "strip";
                        }
                        break;
                    default:
                        preferredResult = StripSweepSubdivider.Subdivide(flatPlot, preferredOrientation, targetN, request, plane, tol);
                        preferredResult.SolverUsed = "strip";
                        break;
                }
                // This score is overwritten by the rescoring at the end of PostProcessResult, so
                // the logged value reflects the post-processed lots.
                preferredResult.Score = ScoreSolution(preferredResult.Lots, totalArea, targetN, request, frontageEdges, tol);
                PostProcessResult(preferredResult, totalArea, targetN, request, frontageEdges, tol);
                PanelLogger.LogSmartPlotsGeo($"Subdivide: preferred strategy '{request.PreferredStrategy}' used, score={preferredResult.Score:F4}, lots={preferredResult.Lots.Count}", "Subdivision", "preferred");
                return preferredResult;
            }

            // Auto mode: try multiple solvers and pick best
            // Track curved-frontage result separately so it doesn't meddle with the main early-exit logic
            SubdivisionResult curvedResult = null;
            double curvedScore = double.MaxValue;

            // Step 2.5: Detect curved frontage and try ribbon subdivision first
            Curve detectedFrontage2;
            double detectedArcLength;
            // A curved frontage found here is tried before any straight solver; a result that is
            // not accepted is kept as a fallback candidate.
            if (FrontageDetector.DetectCurvedFrontage(flatPlot, request.RoadCurves, request.RoadHalfWidths, tol, request.UnitScale, out detectedFrontage2, out detectedArcLength))
            {
                PanelLogger.LogSmartPlotsGeo(
                    $"DIAG Subdivide step2.5: curved frontage detected (arcChord={detectedArcLength:F3}), trying ribbon subdivision",
                    "SubdivisionDiag", "curved_frontage");

                var curvedResult2 = CurvedFrontageSubdivider.Subdivide(flatPlot, detectedFrontage2, targetN, request, plane, tol);
                double curvedScore2 = ScoreSolution(curvedResult2.Lots, totalArea, targetN, request, frontageEdges, tol);
                PanelLogger.LogSmartPlotsGeo(
                    $"DIAG Subdivide step2.5: curvedLots={curvedResult2.Lots.Count}/{targetN}, curvedScore={curvedScore2:F4}",
                    "SubdivisionDiag", "curved_result");

                // Accept directly if the curved solver is clearly better than or equal to the fallback threshold
                double curvedAcceptThreshold = 0.30 + (1.0 - request.Strictness) * 0.5;
                // With Strictness 0.5 the threshold is 0.30 + 0.5 * 0.5 = 0.55; with Strictness 1
                // it is 0.30, and with 0 it is 0.80.
                if (curvedScore2 <= curvedAcceptThreshold)
                {
                    result.Lots = curvedResult2.Lots;
                    result.DivisionLines = curvedResult2.DivisionLines;
                    result.SolverUsed = "curved_frontage";
                    result.Score = curvedScore2;
                    PostProcessResult(result, totalArea, targetN, request, frontageEdges, tol);
                    PanelLogger.LogDebug($"SubdivisionAlgorithms: Curved frontage solver accepted (score={curvedScore2:F3}, N={curvedResult2.Lots.Count}/{targetN})");
                    return result;
                }

                // Otherwise store as best known fallback for later comparisons
                curvedResult = curvedResult2;
                curvedResult.SolverUsed = "curved_frontage";
                curvedScore = curvedScore2;
            }

            // Step 2.6: Detect curved boundary (crescent/ring) and try centroid-radial subdivision
            SubdivisionResult curvedBoundaryResult = null;
            double curvedBoundaryScore = double.MaxValue;
            // Radial subdivision is considered only for plots with no detected frontage and no
            // roads at all.
            if (frontageEdges.Count == 0 && (request.RoadCurves == null || request.RoadCurves.Count == 0))
            {
                double angularExtent;
                if (FrontageDetector.DetectCurvedBoundary(flatPlot, tol, out angularExtent))
                {
                    PanelLogger.LogSmartPlotsGeo(
                        $"DIAG Subdivide step2.6: curved boundary detected (angularExtent={angularExtent * 180.0 / Math.PI:F1}°), trying centroid radial subdivision",
                        "SubdivisionDiag", "curved_boundary");

                    var curvedBoundary = CentroidRadialSubdivider.Subdivide(flatPlot, targetN, request, plane, tol);
                    double curvedBoundaryScore2 = ScoreSolution(curvedBoundary.Lots, totalArea, targetN, request, frontageEdges, tol);
                    PanelLogger.LogSmartPlotsGeo(
                        $"DIAG Subdivide step2.6: centroidRadialLots={curvedBoundary.Lots.Count}/{targetN}, score={curvedBoundaryScore2:F4}",
                        "SubdivisionDiag", "curved_boundary_result");

                    double cbAcceptThreshold = 0.30 + (1.0 - request.Strictness) * 0.5;
                    // There are two acceptance paths: score under the threshold, or exactly N lots
                    // with a score up to three times the threshold (1.65 at Strictness 0.5). The
                    // same rule is used for the strip results below.
                    if (curvedBoundaryScore2 <= cbAcceptThreshold || (curvedBoundary.Lots.Count == targetN && curvedBoundaryScore2 <= cbAcceptThreshold * 3.0))
                    {
                        result.Lots = curvedBoundary.Lots;
                        result.DivisionLines = curvedBoundary.DivisionLines;
                        result.SolverUsed = "centroid_radial";
                        result.Score = curvedBoundaryScore2;
                        PostProcessResult(result, totalArea, targetN, request, frontageEdges, tol);
                        PanelLogger.LogDebug($"SubdivisionAlgorithms: Centroid radial solver accepted (score={result.Score:F3}, N={result.Lots.Count}/{targetN})");
                        return result;
                    }

                    curvedBoundaryResult = curvedBoundary;
                    curvedBoundaryScore = curvedBoundaryScore2;
                }
            }

            // Step 3: For elongated/ribbon shapes, prefer the OBB long axis as strip direction.
            // Non-rectangular plots have bounding-derived preferred orientation that may not
            // match the actual long axis. For aspect > 2:1, the OBB tells us the real direction.
            var stripDir = preferredOrientation;
            var mainObb = SubdivisionGeometryUtils.ComputeCurveObb(flatPlot, tol);
            double mainAspect = mainObb.Width > 0 ? mainObb.Length / mainObb.Width : 1.0;
            // Example: an OBB 100 by 40 has aspect 2.5, so the long axis is checked. It replaces
            // the orientation only when |dot| < 0.5, meaning the two directions are more than 60°
            // apart.
            if (mainAspect > 2.0)
            {
                var obbLongAxis = new Vector3d(mainObb.LongAxisX, mainObb.LongAxisY, 0);
                obbLongAxis.Unitize();
                // If the OBB long axis is closer to perpendicular to the frontage orientation,
                // the plot is oriented "lengthwise" and we should sweep along the actual long axis
                double dotWithFrontage = Math.Abs(Vector3d.Multiply(preferredOrientation, obbLongAxis));
                if (dotWithFrontage < 0.5) // roughly perpendicular
                {
                    stripDir = obbLongAxis;
                    PanelLogger.LogSmartPlotsGeo(
                        $"DIAG Subdivide step3: elongated shape (aspect={mainAspect:F1}) — swapping to OBB long axis for strip sweep",
                        "SubdivisionDiag", "ribbon_orient");
                }
            }
            // The strip solver is the first straight-cut attempt, and its result is the baseline
            // that later candidates must beat.
            var stripResult = StripSweepSubdivider.Subdivide(flatPlot, stripDir, targetN, request, plane, tol);
            double stripScore = ScoreSolution(stripResult.Lots, totalArea, targetN, request, frontageEdges, tol);
            // Same formula as the curved thresholds; below this the strip result is accepted
            // outright, and up to three times it when the lot count equals N.
            double acceptThreshold = 0.3 + (1.0 - request.Strictness) * 0.5;
            PanelLogger.LogSmartPlotsGeo(
                $"DIAG Subdivide step3: stripLots={stripResult.Lots.Count}/{targetN}, stripScore={stripScore:F4}, " +
                $"acceptThreshold={acceptThreshold:F4}, " +
                $"accepted={(stripScore <= acceptThreshold || (stripResult.Lots.Count == targetN && stripScore <= acceptThreshold * 3.0) ? "YES" : "NO")}",
                "SubdivisionDiag", "strip");

            // Apply score bias: prefer complete results over best-scored partial results
            if (stripScore <= acceptThreshold || 
                (stripResult.Lots.Count == targetN && stripScore <= acceptThreshold * 3.0))
            {
                result.Lots = stripResult.Lots;
                result.DivisionLines = stripResult.DivisionLines;
                result.SolverUsed = "strip";
                result.Score = stripScore;
                PostProcessResult(result, totalArea, targetN, request, frontageEdges, tol);
                PanelLogger.LogDebug($"SubdivisionAlgorithms: Strip solver accepted (score={result.Score:F3}, N={result.Lots.Count}/{targetN})");
                return result;
            }

            // Step 3.2: Try perpendicular strip as alternative (good for elongated shapes)
            if (stripScore > acceptThreshold)
            {
                // Rotates the preferred orientation, not stripDir, by 90° in the XY plane. This
                // result replaces the first strip result only when it scores strictly lower.
                var perpDir = new Vector3d(-preferredOrientation.Y, preferredOrientation.X, 0);
                perpDir.Unitize();
                var perpStripResult = StripSweepSubdivider.Subdivide(flatPlot, perpDir, targetN, request, plane, tol);
                double perpScore = ScoreSolution(perpStripResult.Lots, totalArea, targetN, request, frontageEdges, tol);
                if (perpScore < stripScore)
                {
                    PanelLogger.LogSmartPlotsGeo(
                        $"DIAG Subdivide step3.2: perpStripLots={perpStripResult.Lots.Count}/{targetN}, perpScore={perpScore:F4} (better than {stripScore:F4})",
                        "SubdivisionDiag", "perp_strip");
                    stripResult = perpStripResult;
                    stripScore = perpScore;
                    if (stripScore <= acceptThreshold || (stripResult.Lots.Count == targetN && stripScore <= acceptThreshold * 3.0))
                    {
                        result.Lots = stripResult.Lots;
                        result.DivisionLines = stripResult.DivisionLines;
                        result.SolverUsed = "strip_perp";
                        result.Score = stripScore;
                        PostProcessResult(result, totalArea, targetN, request, frontageEdges, tol);
                        return result;
                    }
                }
            }

            // From here the best candidate is picked by strictly lower score, so on a tie the one
            // considered earlier stays: strip, then OBB, centroid radial, curved frontage,
            // recursive.
            var bestResult = stripResult;
            double bestScore = stripScore;
            string bestSolver = "strip";

            // Try OBB recursive
            var obbResult = ObbRecursiveSubdivider.Subdivide(flatPlot, frontageEdges, targetN, request, plane, tol);
            double obbScore = ScoreSolution(obbResult.Lots, totalArea, targetN, request, frontageEdges, tol);
            PanelLogger.LogSmartPlotsGeo(
                $"DIAG Subdivide step3.5: obbLots={obbResult.Lots.Count}/{targetN}, obbScore={obbScore:F4}",
                "SubdivisionDiag", "obb_recursive");
            // The Lots.Count check keeps an empty result from winning; ScoreSolution already gives
            // empty results MaxValue.
            if (obbScore < bestScore && obbResult.Lots.Count > 0)
            {
                bestResult = obbResult;
                bestScore = obbScore;
                bestSolver = "obb_recursive";
            }

            // Include centroid radial result as candidate
            if (curvedBoundaryResult != null && curvedBoundaryScore < bestScore && curvedBoundaryResult.Lots.Count > 0)
            {
                bestResult = curvedBoundaryResult;
                bestScore = curvedBoundaryScore;
                bestSolver = "centroid_radial";
            }

            // Include curved frontage ribbon result as candidate
            if (curvedResult != null && curvedScore < bestScore && curvedResult.Lots.Count > 0)
            {
                bestResult = curvedResult;
                bestScore = curvedScore;
                bestSolver = "curved_frontage";
            }

            // Early exit
            if (bestScore <= acceptThreshold)
            {
                // This early exit uses only the plain threshold; the relaxed rule for a full lot
                // count does not apply at this stage.
                result.Lots = bestResult.Lots;
                result.DivisionLines = bestResult.DivisionLines;
                result.SolverUsed = bestSolver;
                result.Score = bestScore;
                PostProcessResult(result, totalArea, targetN, request, frontageEdges, tol);
                PanelLogger.LogDebug($"SubdivisionAlgorithms: {bestSolver} accepted (score={result.Score:F3}, N={result.Lots.Count}/{targetN})");
                return result;
            }

            // Escalate to recursive best-split as last resort
            PanelLogger.LogDebug($"SubdivisionAlgorithms: Best score {bestScore:F3} > threshold {acceptThreshold:F3}, escalating to recursive solver");

            // The recursive solver uses the frontage-derived orientation, not the OBB-adjusted
            // stripDir.
            var recursiveResult = RecursiveBestSplitSubdivider.Subdivide(flatPlot, preferredOrientation, targetN, request, plane, tol);
            double recursiveScore = ScoreSolution(recursiveResult.Lots, totalArea, targetN, request, frontageEdges, tol);
            PanelLogger.LogSmartPlotsGeo(
                $"DIAG Subdivide step4: recursiveLots={recursiveResult.Lots.Count}/{targetN}, recursiveScore={recursiveScore:F4}, " +
                $"picked={(recursiveScore < bestScore && recursiveResult.Lots.Count > 0 ? "recursive" : bestSolver + "(fallback)")}",
                "SubdivisionDiag", "recursive");
            // When the recursive solver does not score lower, the best earlier candidate is
            // returned even though it failed the threshold.
            if (recursiveScore < bestScore && recursiveResult.Lots.Count > 0)
            {
                bestResult = recursiveResult;
                bestScore = recursiveScore;
                bestSolver = "recursive";
            }

            result.Lots = bestResult.Lots;
            result.DivisionLines = bestResult.DivisionLines;
            result.SolverUsed = bestSolver;
            result.Score = bestScore;
            PostProcessResult(result, totalArea, targetN, request, frontageEdges, tol);
            PanelLogger.LogDebug($"SubdivisionAlgorithms: Final solver={result.SolverUsed}, score={result.Score:F3}, lots={result.Lots.Count}");
            PanelLogger.LogSmartPlotsGeo(
                $"Subdivide DONE: solver={result.SolverUsed}, score={result.Score:F3}, lots={result.Lots.Count}, " +
                $"divLines={result.DivisionLines.Count}, accessRoads={result.AccessRoads.Count}",
                "Subdivision", "done");
            return result;
        }

        /// <summary>
        /// Area here is taken from the boundary before flattening, while ComputeTargetN uses the
        /// flattened area.
        /// </summary>
        private static bool NeedsSubdivision(SubdivisionRequest req)
        {
            if (req.TargetDivisions >= 1) return true;
            if (req.MaxPlotArea > 0)
            {
                var amp = AreaMassProperties.Compute(req.PlotBoundary);
                if (amp != null && amp.Area > req.MaxPlotArea) return true;
            }
            return false;
        }

        /// <summary>
        /// Example: TargetDivisions 3 gives 4 pieces. With no divisions, MaxPlotArea 500 and area
        /// 1200 give ceil(2.4) = 3.
        /// </summary>
        private static int ComputeTargetN(SubdivisionRequest req, double totalArea)
        {
            if (req.TargetDivisions >= 1)
                return req.TargetDivisions + 1;
            if (req.MaxPlotArea > 0 && totalArea > req.MaxPlotArea)
                return (int)Math.Ceiling(totalArea / req.MaxPlotArea);
            return 1;
        }

        /// <summary>
        /// Public so other code can reuse it. Each road that overlaps the boundary contributes a
        /// straight chord from the start to the end of the overlapped boundary span. Proximity
        /// detection runs only when no road overlaps.
        /// </summary>
        public static List<LineCurve> IdentifyFrontageEdges(Curve plotBoundary, List<Curve> roads, List<double> roadHalfWidths, double tolerance, double unitScale = 1.0)
        {
            var edges = new List<LineCurve>();
            if (roads == null || roads.Count == 0) return edges;

            foreach (var road in roads)
            {
                // Closed roads are skipped, so only open road curves can mark frontage.
                if (road == null || !road.IsValid || road.IsClosed) continue;

                // The plot is the first curve, so OverlapA below is a parameter interval on the
                // boundary.
                var intersections = Intersection.CurveCurve(plotBoundary, road, tolerance, tolerance);
                if (intersections != null)
                {
                    foreach (var ev in intersections)
                    {
                        if (ev.IsOverlap)
                        {
                            // A curved overlap is reduced to its end-to-end chord, and spans not
                            // longer than 10 * tol are dropped as noise.
                            var trimmed = plotBoundary.Trim(ev.OverlapA);
                            if (trimmed != null && trimmed.GetLength() > tolerance * 10.0)
                            {
                                var p1 = trimmed.PointAtStart;
                                var p2 = trimmed.PointAtEnd;
                                edges.Add(new LineCurve(p1, p2));
                            }
                        }
                    }
                }
            }

            // Fallback: if geometrically overlapping properties fail, use proximity detection
            if (edges.Count == 0)
            {
                // Replaces the empty list entirely, so the two detection methods never mix their
                // results.
                edges = FrontageDetector.DetectByProximity(plotBoundary, roads, roadHalfWidths, tolerance, unitScale);
            }

            return edges;
        }

        /// <summary>
        /// The order matters. The quality pass and merge repair change the lots before streets and
        /// access roads are built from them, and the final rescore uses the same target area as
        /// solver selection, so Score always describes the lots returned.
        /// </summary>
        private static void PostProcessResult(SubdivisionResult result, double totalArea, int targetN, SubdivisionRequest request, List<LineCurve> frontageEdges, double tol)
        {
            double targetAreaPerLot = targetN > 0 ? totalArea / targetN : totalArea;
            var qualityPlane = Plane.WorldXY;

            // All post-processing uses the world XY plane, whatever plane the plot was flattened
            // to.
            result.Lots = SubdivisionQualityPass.Apply(result.Lots, targetAreaPerLot, request, qualityPlane, tol);
            bool repaired;
            // Merged lots no longer match the solver's cut lines, so the lines are cleared instead
            // of being left to disagree with the lots.
            result.Lots = RepairSevereLotsByMerging(result.Lots, request, tol, out repaired);
            if (repaired)
            {
                // Avoid stale split lines after fusions
                result.DivisionLines.Clear();
            }

            // Streets are inserted only when lot size is area-driven; with a fixed TargetDivisions
            // and no MaxPlotArea this step is skipped.
            if (request.AutoStreets && request.MaxPlotArea > 0.0)
            {
                AutoStreetGenerator.InsertAutoStreets(result, request, frontageEdges, qualityPlane, tol);
            }

            AutoStreetGenerator.GenerateAccessRoads(result, frontageEdges, request, qualityPlane, tol);
            result.Score = ScoreSolution(result.Lots, totalArea, targetN, request, frontageEdges, tol);
        }

        /// <summary>
        /// Upper bound on how many pieces a plot can safely be split into by parallel strips along
        /// <paramref name="sweepDir"/> when each piece must be at least <paramref name="minLotWidth"/> wide.
        /// Returns int.MaxValue if the width or direction is invalid, and 1 if the plot has no width.
        /// </summary>
        private static int ComputeWidthFeasibleN(Curve boundary, Vector3d sweepDir, double minLotWidth, double tol)
        {
            // int.MaxValue means no cap, and the caller ignores it because targetN can never
            // exceed it.
            if (minLotWidth <= 0.0 || !sweepDir.IsValid || sweepDir.Length < tol) return int.MaxValue;

            var u = sweepDir;
            u.Unitize();

            double projMin = double.MaxValue, projMax = double.MinValue;
            // The projection range is the plot's extent along u, found by sampling the boundary,
            // so curved plots are measured approximately.
            SubdivisionGeometryUtils.SampleProjectionRange(boundary, u, tol, ref projMin, ref projMax);

            double plotWidthAlongDir = Math.Max(0.0, projMax - projMin);
            if (plotWidthAlongDir <= tol) return 1;

            // Each resulting piece must be at least minLotWidth wide in the split direction.
            int maxN = (int)Math.Floor(plotWidthAlongDir / minLotWidth);
            // Returns at least 1, so a plot narrower than one lot width still yields a single
            // piece.
            return Math.Max(1, maxN);
        }

        /// <summary>
        /// Repeatedly finds the worst lot by width, aspect and corner penalties and fuses it with
        /// the adjacent lot whose union scores lowest. The fusion happens even when the union
        /// scores worse than the worst lot alone. Each pass lowers the count by one and stops when
        /// no lot has a positive penalty or no partner unites.
        /// </summary>
        private static List<Curve> RepairSevereLotsByMerging(List<Curve> lots, SubdivisionRequest request, double tol, out bool repaired)
        {
            repaired = false;
            if (lots == null || lots.Count <= 1) return lots ?? new List<Curve>();

            // Open, invalid or null lots are dropped here and never come back, and the rest are
            // copied so the caller's curves are not changed.
            var working = lots.Where(l => l != null && l.IsValid && l.IsClosed).Select(l => l.DuplicateCurve()).ToList();
            if (working.Count <= 1) return working;

            // Example: 5 lots allow min(24, 10) = 10 passes. Each pass removes one lot, so the
            // count can never fall below 1.
            int maxPasses = Math.Min(24, working.Count * 2);
            // Thresholds are looser than the scoring limits so only clearly bad lots merge: a
            // MinLotWidth of 8 triggers below 5.6.
            double minWidth = request.MinLotWidth > 0.0 ? request.MinLotWidth * 0.7 : 0.0;
            double maxAspect = request.MaxAspectRatio > 0.0 ? request.MaxAspectRatio * 1.35 : 0.0;
            double unionTol = Math.Max(tol * 2.0, request.UnitScale * 0.001);
            // Cached by list index, so it must be cleared whenever the list changes, as it is
            // after each merge.
            var metricCache = new Dictionary<int, (double minW, double maxDim, double ortho)>();
            (double minW, double maxDim, double ortho) GetMetrics(int idx)
            {
                if (metricCache.TryGetValue(idx, out var cached)) return cached;
                var c = working[idx];
                var metrics = (
                    SubdivisionGeometryUtils.EstimateMinWidth(c, tol),
                    SubdivisionGeometryUtils.EstimateMaxDimension(c, tol),
                    SubdivisionGeometryUtils.ComputeCornerOrthogonality(c, tol));
                metricCache[idx] = metrics;
                return metrics;
            }

            // The worst lot is the first with the highest severity; severities of 0 never qualify.
            for (int pass = 0; pass < maxPasses; pass++)
            {
                int worstIdx = -1;
                double worstSeverity = 0.0;

                for (int i = 0; i < working.Count; i++)
                {
                    var metrics = GetMetrics(i);
                    double minW = metrics.minW;
                    double maxDim = metrics.maxDim;
                    // A width at or below tol makes the aspect MaxValue, and the aspect penalty
                    // then becomes huge, so sliver lots rank first.
                    double aspect = minW > tol ? (maxDim / minW) : double.MaxValue;

                    double widthPenalty = (minWidth > 0.0 && minW < minWidth)
                        ? (minWidth - minW) / Math.Max(minWidth, tol)
                        : 0.0;
                    double aspectPenalty = (maxAspect > 0.0 && aspect > maxAspect)
                        ? (aspect - maxAspect) / Math.Max(maxAspect, 1e-6)
                        : 0.0;
                    double orthoLoss = metrics.ortho;
                    double orthoPenalty = orthoLoss < 0.6 ? (0.6 - orthoLoss) * 3.0 : 0.0;

                    // Example: minW 4, maxDim 20, ortho 0.5 give (5.6-4)/5.6*1.5 = 0.43, plus
                    // (5-4.725)/4.725 = 0.06, plus (0.6-0.5)*3 = 0.30, for a severity of about
                    // 0.79.
                    double severity = widthPenalty * 1.5 + aspectPenalty + orthoPenalty;
                    if (severity > worstSeverity)
                    {
                        worstSeverity = severity;
                        worstIdx = i;
                    }
                }

                if (worstIdx < 0 || worstSeverity <= 0.0) break;

                var baseCurve = working[worstIdx];
                int bestPartnerIdx = -1;
                Curve bestMerged = null;
                double bestMergedSeverity = double.MaxValue;

                var baseBbox = baseCurve.GetBoundingBox(true);
                // Partners are tried in list order, and the first with the lowest merged severity
                // wins a tie.
                for (int j = 0; j < working.Count; j++)
                {
                    if (j == worstIdx) continue;
                    var candidate = working[j];
                    var cbbox = candidate.GetBoundingBox(true);
                    var expanded = baseBbox;
                    expanded.Inflate(tol * 5.0);
                    // Counts as adjacent when any of the candidate's four bounding-box corners
                    // falls inside the base box inflated by 5 * tol. Two of the corners are built
                    // at Z 0.
                    bool adjacent = expanded.Contains(cbbox.Min) || expanded.Contains(cbbox.Max)
                        || expanded.Contains(new Point3d(cbbox.Min.X, cbbox.Max.Y, 0.0))
                        || expanded.Contains(new Point3d(cbbox.Max.X, cbbox.Min.Y, 0.0));
                    if (!adjacent) continue;

                    Curve[] unionResults = null;
                    try
                    {
                        // A union that throws is treated the same as one that returns nothing, and
                        // that candidate is skipped.
                        unionResults = Curve.CreateBooleanUnion(new[] { baseCurve, candidate }, unionTol);
                    }
                    catch { unionResults = null; }
                    if (unionResults == null || unionResults.Length == 0) continue;

                    // When the union returns several closed curves, the largest by area is kept.
                    var merged = unionResults
                        .Where(c => c != null && c.IsValid && c.IsClosed)
                        .OrderByDescending(c => AreaMassProperties.Compute(c)?.Area ?? 0.0)
                        .FirstOrDefault();
                    if (merged == null) continue;

                    double mergedMinW = SubdivisionGeometryUtils.EstimateMinWidth(merged, tol);
                    double mergedMaxDim = SubdivisionGeometryUtils.EstimateMaxDimension(merged, tol);
                    double mergedAspect = mergedMinW > tol ? (mergedMaxDim / mergedMinW) : double.MaxValue;
                    // Scores the union on width and aspect only; corner orthogonality is left out
                    // here.
                    double mergedSeverity = 0.0;
                    if (minWidth > 0.0 && mergedMinW < minWidth)
                        mergedSeverity += (minWidth - mergedMinW) / Math.Max(minWidth, tol);
                    if (maxAspect > 0.0 && mergedAspect > maxAspect)
                        mergedSeverity += (mergedAspect - maxAspect) / Math.Max(maxAspect, 1e-6);

                    if (mergedSeverity < bestMergedSeverity)
                    {
                        bestMergedSeverity = mergedSeverity;
                        bestPartnerIdx = j;
                        bestMerged = merged;
                    }
                }

                // When no neighbour unites, the loop ends even if severe lots remain.
                if (bestPartnerIdx < 0 || bestMerged == null) break;

                // The higher index is removed first so the lower index still points at the right
                // curve.
                int high = Math.Max(worstIdx, bestPartnerIdx);
                int low = Math.Min(worstIdx, bestPartnerIdx);
                working.RemoveAt(high);
                working.RemoveAt(low);
                working.Add(bestMerged);
                metricCache.Clear();
                repaired = true;
            }

            return working;
        }

        /// <summary>
        /// Returns a weighted sum of normalised penalties where 0 is ideal and lower is better.
        /// Per-lot penalties are averaged over the lot count, while count, frontage,
        /// width-violation share and area-loss terms apply to the whole solution.
        /// </summary>
        private static double ScoreSolution(List<Curve> lots, double totalArea, int targetN, SubdivisionRequest request, List<LineCurve> frontageEdges, double tol)
        {
            // Any empty solution gets MaxValue, so it can never beat a non-empty one.
            if (lots.Count == 0) return double.MaxValue;
            
            // targetN must be positive; Subdivide only reaches scoring with N of at least 2.
            double targetAreaPerLot = totalArea / targetN;
            double areaPenalty = 0.0;
            double compactPenalty = 0.0;
            double constraintPenalty = 0.0;
            double ratioPenalty = 0.0;
            int frontagePassFail = 0;
            int widthOkCount = 0;
            double maxMinWidthViolation = 0.0;
            double totalLotArea = 0.0;
            
            foreach (var lot in lots)
            {
                // A lot whose area cannot be computed adds no penalties but still counts in the
                // divisors, which lowers the averages.
                var props = AreaMassProperties.Compute(lot);
                if (props == null) continue;
                
                totalLotArea += props.Area;

                // Balance
                double ratio = (props.Area - targetAreaPerLot) / targetAreaPerLot;
                // Squared relative error: a lot of 120 against a target of 100 adds 0.2² = 0.04.
                areaPenalty += ratio * ratio;

                // Shape compactness and rectangularity heuristics
                double compact = SubdivisionGeometryUtils.ComputeCompactness(lot);
                double rect = SubdivisionGeometryUtils.ComputeRectangularity(lot);
                double orthogonality = SubdivisionGeometryUtils.ComputeCornerOrthogonality(lot, tol);
                // A lot scoring 1 on compactness, rectangularity and orthogonality adds 0; each
                // shortfall adds its weight (0.2, 0.4, 0.4).
                compactPenalty += 1.0 - ((compact * 0.2) + (rect * 0.4) + (orthogonality * 0.4));

                // Min width constraint
                double minW = SubdivisionGeometryUtils.EstimateMinWidth(lot, tol);
                if (minW < request.MinLotWidth && request.MinLotWidth > 0)
                {
                    double violation = (request.MinLotWidth - minW) / request.MinLotWidth;
                    // A lot 6 wide against a minimum of 8 has violation 0.25 and adds 0.0625 +
                    // 0.25 = 0.3125.
                    constraintPenalty += (violation * violation) + violation;
                    widthOkCount++;  // count lots WITH violation
                    if (violation > maxMinWidthViolation) maxMinWidthViolation = violation;
                }

                // Max Aspect Ratio constraint
                if (request.MaxAspectRatio > 0)
                {
                    double maxDim = SubdivisionGeometryUtils.EstimateMaxDimension(lot, tol);
                    double ratioSize = minW > 0 ? maxDim / minW : double.MaxValue;
                    if (ratioSize > request.MaxAspectRatio)
                    {
                        double violation = (ratioSize - request.MaxAspectRatio) / request.MaxAspectRatio;
                        // Every violating lot adds a flat 1.0 on top of the squared term: an
                        // aspect of 7 against 3.5 adds 2 * 1 + 1 = 3.
                        ratioPenalty += (violation * violation * 2.0) + 1.0;
                    }
                }
                
                // Frontage adjacency
                if (frontageEdges.Count > 0)
                {
                    bool hasFrontage = false;
                    Polyline pl = null;
                    if (!lot.TryGetPolyline(out pl))
                    {
                        // Non-polyline lots are approximated within a tolerance of 5 * tol.
                        // If that fails, the lot counts as lacking frontage.
                        pl = lot.ToPolyline(0,0,0,0,0,tol*5,0,0,true)?.TryGetPolyline(out var p) == true ? p : null;
                    }
                    
                    if (pl != null)
                    {
                        // Each segment midpoint is tested against every frontage edge, stopping at
                        // the first match.
                        for (int i = 0; i < pl.Count - 1 && !hasFrontage; i++)
                        {
                            var midpt = (pl[i] + pl[i + 1]) * 0.5;
                            foreach (var fEdge in frontageEdges)
                            {
                                fEdge.ClosestPoint(midpt, out var t);
                                // The distance limit is UnitScale * 1.0.
                                if (midpt.DistanceTo(fEdge.PointAt(t)) < request.UnitScale * 1.0)
                                {
                                    hasFrontage = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (!hasFrontage) frontagePassFail++;
                }
            }
            
            // Each lot more or fewer than N costs 0.5 before weighting; at Strictness 0.5 one
            // missing lot adds 0.5 * 0.15 = 0.075.
            double countPenalty = Math.Abs(lots.Count - targetN) * 0.5;
            double frontageFail = lots.Count > 0 ? (double)frontagePassFail / lots.Count : 0.0;
            // The share of lots below the minimum width, scaled up by the worst single violation:
            // 2 of 4 lots with a worst of 0.25 give 0.5 * 1.25 = 0.625.
            double violationFail = lots.Count > 0 ? ((double)widthOkCount / lots.Count) * (1.0 + maxMinWidthViolation) : 0.0;
            // Lots that cover less than the plot area are penalised; overlapping lots that cover
            // more are clamped to no penalty.
            double areaLossFail = totalArea > 0 ? Math.Max(0.0, 1.0 - (totalLotArea / totalArea)) : 0.0;
            
            double f_area = 0.10;
            double f_compact = 0.25;
            double f_constraint = 0.15;
            double f_ratio = 0.15;
            double f_violation = 0.10;
            double f_frontage = 0.05;
            double f_area_loss = 0.10;
            // This weight ranges from 0.10 to 0.20 for Strictness in 0..1.
            double strict = 0.10 * (1.0 + request.Strictness);

            // Area loss is multiplied by 3, so its weight is 0.30, the largest single weight.
            return (f_area * areaPenalty / lots.Count) 
                 + (f_compact * compactPenalty / lots.Count) 
                 + (f_constraint * constraintPenalty / lots.Count)
                 + (f_violation * violationFail)
                 + (f_ratio * ratioPenalty / lots.Count)
                 + (f_frontage * frontageFail)
                 + (f_area_loss * areaLossFail * 3.0) 
                 + (strict * countPenalty);
        }
    }
}
