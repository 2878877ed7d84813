using System;
using Rhino;
using Normero.Core.Infrastructure.Services;
using Rhino.Geometry;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using Normero.Features.Systems.Core;

namespace Normero.Features.Urban.Services
{
    /// <summary>
    /// Generates building blocks (typologies) on plot coverage surfaces.
    /// RhinoDoc calls are wrapped in RhinoApp.InvokeOnUiThread().
    /// </summary>
    public class BlockGeneratorService
    {
        /// <summary>
        /// The lazy singleton below is not synchronized. Concurrent first access can create two
        /// instances, each with its own cache.
        /// </summary>
        private static BlockGeneratorService _instance;

        // =====================================================================
        // LRU CACHE WITH MAX SIZE
        // =====================================================================
        private const int MAX_CACHE_SIZE = 1000;

        // =====================================================================
        // PARALLEL PROCESSING CONFIG
        // =====================================================================
        private const int BATCH_SIZE = 50;
        private const double COVERAGE_TOLERANCE = 0.05; // 5% tolerance for footprint validation

        // =====================================================================
        // COORDINATE SYSTEM CONFIG
        // =====================================================================
        // Default tolerance in case we can't get it from Rhino
        private const double DEFAULT_TOLERANCE = 0.01;

        /// <summary>
        /// SNAP_DISTANCE_SQ and DEFAULT_TOLERANCE feed the cache key hashing. Changing
        /// DEFAULT_TOLERANCE changes every cache key.
        /// </summary>
        private const double SNAP_DISTANCE_SQ = 25.0;

        /// <summary>
        /// Delay between batches to allow UI updates (milliseconds).
        /// </summary>
        private const int DELAY_BETWEEN_BATCHES_MS = 50;

        public static BlockGeneratorService Instance => _instance ?? (_instance = new BlockGeneratorService());

        // LRU Cache Implementation
        private readonly Dictionary<string, (List<BlockBrep> blocks, string reason, LinkedListNode<string> node)> _blockCache = new();
        private readonly LinkedList<string> _cacheOrder = new(); // Most recently used at end
        private readonly object _cacheLock = new();

        private BlockGeneratorService()
        {
        }

        /// <summary>
        /// Generate blocks for multiple plots asynchronously with streaming and cancellation.
        /// Reads the RhinoDoc tolerance inside RhinoApp.InvokeOnUiThread().
        /// </summary>
        /// <param name="plots">Plots to process.</param>
        /// <param name="progress">Progress reporter.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="unitScale">Scale factor from meters to doc units. If &lt;= 0, auto-detect.</param>
        public async Task<List<BlockGenerationResult>> GenerateBlocksAsync(
            List<PlotWithTypology> plots,
            IProgress<BlockGenerationProgress> progress = null,
            CancellationToken cancellationToken = default,
            double unitScale = 1.0)
        {
            // Get tolerance and unitScale on UI thread safely
            double tolerance = DEFAULT_TOLERANCE;
            // unitScale is the document-units-per-metre factor. Values ≤ 0 mean it is detected
            // from the active document's unit system.
            double capturedUnitScale = unitScale;
            // The UI-thread callback hands back its result through this TCS. Both branches call
            // SetResult, so the await below always completes.
            var tcs = new TaskCompletionSource<(double tolerance, double unitScale)>();
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try
                {
                    var doc = RhinoDoc.ActiveDoc;
                    double tol = doc?.ModelAbsoluteTolerance ?? DEFAULT_TOLERANCE;
                    // Example: a document in millimetres gives UnitScale(Meters, Millimeters) =
                    // 1000, so 4 m² becomes 4,000,000 mm².
                    double uScale = unitScale > 0 ? unitScale
                        : (doc != null ? RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem) : 1.0);
                    tcs.SetResult((tol, uScale));
                }
                catch (Exception ex)
                {
                    PanelLogger.LogWarn($"BlockGenerator: Failed to get tolerance/units: {ex.Message}", null);
                    // On failure the defaults are used silently after logging, so generation
                    // continues with a tolerance of 0.01 and a scale of 1.
                    tcs.SetResult((DEFAULT_TOLERANCE, 1.0));
                }
            }));
            (tolerance, capturedUnitScale) = await tcs.Task;

            var allResults = new List<BlockGenerationResult>();
            int totalPlots = plots.Count;

            PanelLogger.LogSmartPlotsGeneral(
                $"BlockGeneratorService.GenerateBlocksAsync: {totalPlots} plots, tolerance={tolerance}, unitScale={capturedUnitScale}",
                "BlockGen", "start");

            // For large batches, use sequential streaming approach
            if (totalPlots > BATCH_SIZE)
            {
                // Process in streaming chunks to allow UI updates and partial renders
                for (int i = 0; i < plots.Count; i += BATCH_SIZE)
                {
                    // Cancellation between batches returns the results gathered so far instead of
                    // throwing.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    var batch = plots.Skip(i).Take(BATCH_SIZE).ToList();
                    var batchResults = await GenerateBatchAsync(
                        batch, tolerance, capturedUnitScale, progress, totalPlots, i, cancellationToken);

                    allResults.AddRange(batchResults);

                    // Small delay between batches to allow UI updates
                    if (i + BATCH_SIZE < plots.Count)
                    {
                        // This delay throws on cancellation, unlike the check above, so cancelling
                        // during the pause ends the whole call with an exception.
                        await Task.Delay(DELAY_BETWEEN_BATCHES_MS, cancellationToken);
                    }
                }
            }
            else
            {
                // Small batches: parallel processing for performance
                allResults = await GenerateBatchAsync(plots, tolerance, capturedUnitScale, progress, totalPlots, 0, cancellationToken);
            }

            int ok = allResults.Count(r => r.Success);
            int fail = allResults.Count(r => !r.Success);
            PanelLogger.LogSmartPlotsGeneral(
                $"BlockGeneratorService.GenerateBlocksAsync DONE: {allResults.Count} results ({ok} ok, {fail} fail)",
                "BlockGen", "done");

            return allResults;
        }

        /// <summary>
        /// Generate blocks for a batch of plots using parallel processing.
        /// Uses System.Threading.Tasks.Parallel.ForEach for multi-core usage.
        /// </summary>
        private async Task<List<BlockGenerationResult>> GenerateBatchAsync(
            List<PlotWithTypology> plots,
            double tolerance,
            double unitScale,
            IProgress<BlockGenerationProgress> progress,
            int totalPlots,
            int startIndex,
            CancellationToken cancellationToken)
        {
            var results = new System.Collections.Concurrent.ConcurrentBag<BlockGenerationResult>();
            // processedCount starts at the batch offset, so progress counts over all plots rather
            // than per batch.
            int processedCount = startIndex;
            int lastReportedPercentage = 0;

            // Use Parallel.ForEach with MaxDegreeOfParallelism
            await Task.Run(() =>
            {
                try
                {
                    // The ConcurrentBag does not keep input order, so results come back in
                    // arbitrary order and are matched by PlotId.
                    System.Threading.Tasks.Parallel.ForEach(
                        plots,
                        new System.Threading.Tasks.ParallelOptions
                        {
                            MaxDegreeOfParallelism = Environment.ProcessorCount,
                            CancellationToken = cancellationToken
                        },
                        plot =>
                        {
                            try
                            {
                                // GenerateBlock is the only call that reaches the shared cache;
                                // everything else here works on per-plot state.
                                var (blocks, reason) = GenerateBlock(plot, tolerance, unitScale);

                                // Track fallback reason for diagnostics
                                results.Add(new BlockGenerationResult
                                {
                                    PlotId = plot.PlotId,
                                    Blocks = blocks,
                                    Error = blocks.Count > 0 ? null : reason ?? "Failed to generate block",
                                    FallbackReason = reason
                                });
                            }
                            catch (OperationCanceledException)
                            {
                                results.Add(new BlockGenerationResult
                                {
                                    PlotId = plot.PlotId,
                                    Error = "Operation cancelled"
                                });
                            }
                            catch (Exception ex) when (ex is not OutOfMemoryException and not AccessViolationException)
                            {
                                PanelLogger.LogError($"BlockGenerator: Error generating block for plot {plot.PlotId}: {ex.Message}", null);
                                results.Add(new BlockGenerationResult
                                {
                                    PlotId = plot.PlotId,
                                    Error = $"{ex.GetType().Name}: {ex.Message}"
                                });
                            }

                            // Report progress with 5% threshold - track with Interlocked
                            int currentCount = Interlocked.Increment(ref processedCount);
                            // Progress is reported about every 5%, plus once when the last plot
                            // finishes. The read-then-exchange is not atomic, so two threads may
                            // both report the same step.
                            int percent = (int)((double)currentCount / totalPlots * 100);
                            if (percent >= lastReportedPercentage + 5 || currentCount == totalPlots)
                            {
                                Interlocked.Exchange(ref lastReportedPercentage, percent);
                                progress?.Report(new BlockGenerationProgress
                                {
                                    ProcessedCount = currentCount,
                                    TotalCount = totalPlots
                                });
                            }
                        });
                }
                catch (OperationCanceledException)
                {
                    // Expected
                }
            }, cancellationToken);

            return results.ToList();
        }

        /// <summary>
        /// Generate blocks for a single plot based on its typology.
        /// Returns fallback reason when shape falls back to simple.
        /// </summary>
        private (List<BlockBrep> blocks, string fallbackReason) GenerateBlock(PlotWithTypology plot, double tolerance, double unitScale = 1.0)
        {
            // plotArea is used only for the log line below.
            var plotArea = AreaMassProperties.Compute(plot.Boundary)?.Area ?? 0;

            // COMPREHENSIVE LOGGING: Log input parameters
            PanelLogger.LogSmartPlotsGeneral(
                $"GenerateBlock: plot={plot.PlotId:N}, area={plotArea:F1}m², " +
                $"shape={plot.Typology.Shape}, levels={plot.Typology.MinLevel}-{plot.Typology.MaxLevel}, " +
                $"setbacks=F{plot.Typology.SetbackFront}/S{plot.Typology.SetbackSide}/R{plot.Typology.SetbackRear}, " +
                $"hasFrontEdge={plot.FrontEdge != null}",
                "BlockGen", "generate");

            // Ensure MinLevel <= MaxLevel to prevent Random.Next(min, max) exceptions
            if (plot.Typology.MinLevel > plot.Typology.MaxLevel)
            {
                // The record's with-copy keeps the caller's plot unchanged. Without the clamp,
                // Random.Next(MinLevel, MaxLevel + 1) would throw when MinLevel exceeds MaxLevel +
                // 1.
                plot = plot with
                {
                    Typology = plot.Typology with
                    {
                        MinLevel = plot.Typology.MaxLevel // Clamp min to max when mismatch occurs
                    }
                };
            }

            // Generate cache key based on input parameters
            var cacheKey = $"{GetBlockCacheKey(plot)}_{unitScale}";

            // LRU Cache with locking
            lock (_cacheLock)
            {
                if (_blockCache.TryGetValue(cacheKey, out var cached))
                {
                    // Return duplicates to prevent external modifications
                    return (cached.blocks.Select(b => b with { Brep = b.Brep.DuplicateBrep() }).ToList(), cached.reason);
                }
            }

            // Cascade fallback: every shape failure cascades down to simpler shapes,
            // including generators that return 0 blocks without an error.
            string fallbackReason = null;
            // Each shape lists the chain it falls through when it produces no blocks. Simple is
            // always last, and unknown shape names go straight to Simple.
            var shapeChain = plot.Typology.Shape switch
            {
                // Courtyard: cascade down when the ring cannot produce blocks
                "Courtyard" => new[] { "Courtyard", "U", "L", "Simple" },
                // U-shape cascades to L → Simple
                "U" => new[] { "U", "L", "Simple" },
                // LShape and L mean the same shape; collapse to one canonical value.
                "L" or "LShape" => new[] { "L", "Simple" },
                // Villa subtype: try Villa first, fallback Simple on failure
                "Villa" => new[] { "Villa", "Simple" },
                _ => new[] { "Simple" },
            };

            var resultBlocks = new List<BlockBrep>();
            string fallback = null;
            string firstFailureReason = null;

            foreach (var shape in shapeChain)
            {
                var shapeTypology = plot.Typology with { Shape = shape };
                var stepPlot = plot;

                // Adaptive setbacks for cascaded shapes: cap side setback at 25% and
                // front/rear setbacks at 20% of the plot's smaller bounding dimension.
                if (shape != plot.Typology.Shape)
                {
                    var bbox = plot.Boundary.GetBoundingBox(Plane.WorldXY);
                    double minDim = Math.Min(bbox.Max.X - bbox.Min.X, bbox.Max.Y - bbox.Min.Y);
                    double adaptiveSideSetback = minDim * 0.25;
                    double adaptiveFrontSetback = minDim * 0.20;
                    shapeTypology = shapeTypology with
                    {
                        SetbackSide = Math.Min(shapeTypology.SetbackSide, adaptiveSideSetback),
                        SetbackFront = Math.Min(shapeTypology.SetbackFront, adaptiveFrontSetback),
                        SetbackRear = Math.Min(shapeTypology.SetbackRear, adaptiveFrontSetback),
                    };
                }

                stepPlot = shape != plot.Typology.Shape
                    ? plot with { Typology = shapeTypology }
                    : plot;

                var (blocks, reason) = shapeTypology.Shape switch
                {
                    "L" or "LShape" => GenerateLShapeBlock(stepPlot, tolerance, unitScale),
                    "U" => GenerateUShapeBlock(stepPlot, tolerance, unitScale),
                    "Courtyard" => GenerateCourtyardBlock(stepPlot, tolerance, unitScale),
                    "Villa" => GenerateVillaBlock(stepPlot, tolerance, unitScale),
                    _ => GenerateSimpleBlock(stepPlot, tolerance, unitScale),
                };

                if (blocks.Count > 0)
                {
                    resultBlocks = blocks;
                    // A success after cascading reports the cascade path instead of the
                    // generator's own reason.
                    fallback = shape != plot.Typology.Shape
                        ? $"Cascade {plot.Typology.Shape}→{shape}"
                        : reason;
                    break;
                }

                // Same generator failed — capture reason and try next cascade level
                if (shape == plot.Typology.Shape && !string.IsNullOrEmpty(reason))
                {
                    firstFailureReason = reason;
                }
            }

            if (resultBlocks.Count == 0 && firstFailureReason != null)
            {
                fallback = firstFailureReason;
            }

            // Failed plots are never cached, so a retry always regenerates them.
            if (resultBlocks.Count > 0)
            {
                // Store in LRU cache with max size enforcement
                lock (_cacheLock)
                {
                    // Check if already in cache (update access order)
                    if (_blockCache.TryGetValue(cacheKey, out var existing))
                    {
                        // Dispose old breps
                        foreach (var block in existing.blocks)
                        {
                            block.Brep?.Dispose();
                        }

                        // Remove from LRU list (will re-add at end)
                        _cacheOrder.Remove(existing.node);
                        _blockCache.Remove(cacheKey);
                    }

                    // Enforce max cache size - evict least recently used
                    if (_blockCache.Count >= MAX_CACHE_SIZE)
                    {
                        var oldestNode = _cacheOrder.First;
                        if (oldestNode != null)
                        {
                            var oldestKey = oldestNode.Value;
                            if (_blockCache.TryGetValue(oldestKey, out var evicted))
                            {
                                // Dispose evicted breps
                                foreach (var block in evicted.blocks)
                                {
                                    block.Brep?.Dispose();
                                }
                            }
                            _cacheOrder.RemoveFirst();
                            _blockCache.Remove(oldestKey);
                        }
                    }

                    // Store with new LRU position (most recently used)
                    var cachedBlocks = resultBlocks.Select(b => b with { Brep = b.Brep.DuplicateBrep() }).ToList();
                    var newNode = _cacheOrder.AddLast(cacheKey);
                    _blockCache[cacheKey] = (cachedBlocks, fallback, newNode);
                }
            }

            PanelLogger.LogSmartPlotsGeneral(
                $"GenerateBlock DONE: plot={plot.PlotId:N}, blocks={resultBlocks.Count}, fallback={fallback ?? "none"}",
                "BlockGen", "generate");

            return (resultBlocks, fallback);
        }

        /// <summary>
        /// Generate cache key from plot geometry + typology params.
        /// </summary>
        private string GetBlockCacheKey(PlotWithTypology plot)
        {
            // Create deterministic hash from plot boundary and typology
            var boundaryHash = Normero.Features.Systems.Core.GeometryHasher.ComputeHash(
                plot.Boundary, DEFAULT_TOLERANCE);
            var typology = plot.Typology;

            // Include ALL geometry-relevant parameters so changed settings
            // (apt width, opening side, villa subtype etc.) never hit stale cached breps.
            var typologyString =
                $"{typology.Shape}_{typology.Levels}_" +
                $"{typology.PlotCoverage}_{typology.Seed}_{typology.UnitHeight}_" +
                $"{typology.SetbackFront}_{typology.SetbackSide}_{typology.SetbackRear}_" +
                $"{typology.AptWidth}_" +
                $"{typology.OpeningSide}_{typology.OpeningEdgeIndex}_" +
                $"{typology.MinAptWidth}_{typology.MaxAptWidth}_{typology.MaxFootprint}_" +
                $"{typology.RndOffset}_{typology.MinLevel}_{typology.MaxLevel}_" +
                $"{typology.VillaSubType}_{typology.ColumnOffset}_{typology.GroundFloorScale}_" +
                $"{typology.SetbackSideLeft}_{typology.SetbackSideRight}";

            // The key contains the front edge; the caller appends unitScale, so plots with the
            // same boundary and typology but a different front edge or scale get separate entries.
            var frontEdgeHash = plot.FrontEdge != null
                ? Normero.Features.Systems.Core.GeometryHasher.ComputeHash(plot.FrontEdge, DEFAULT_TOLERANCE).ToString()
                : "none";
            return $"{boundaryHash}_{frontEdgeHash}_{typologyString}";
        }

        /// <summary>
        /// Generate simple block (box). Footprints larger than MaxFootprint are split
        /// into strips across the two longest segments, each stacked as its own unit.
        /// </summary>
        private (List<BlockBrep> blocks, string fallbackReason) GenerateSimpleBlock(PlotWithTypology plot, double tolerance, double unitScale = 1.0)
        {
            var result = new List<BlockBrep>();
            var plotBoundary = plot.Boundary;
            var rndOffset = plot.Typology.RndOffset;

            // Calculate footprint with setbacks
            var footprintCurve = ApplySetbacks(
                plotBoundary,
                plot.Typology.SetbackFront,
                plot.Typology.SetbackSide,
                plot.Typology.SetbackRear,
                plot.FrontEdge,
                tolerance);

            if (footprintCurve == null)
                return (result, null);

            var footprintArea = AreaMassProperties.Compute(footprintCurve)?.Area ?? 0;
            if (footprintArea <= 0)
            {
                return (result, null);
            }

            var rnd = new Random(plot.Typology.Seed);
            var unitHeight = plot.Typology.UnitHeight;

            // MaxFootprint is compared directly with the area in doc units, with no unitScale
            // conversion.
            if (footprintArea <= plot.Typology.MaxFootprint)
            {
                // Single stacked block covering the full footprint
                var blockLevels = rnd.Next(plot.Typology.MinLevel, plot.Typology.MaxLevel + 1);
                return (StackFace(footprintCurve, blockLevels, unitHeight, rndOffset, rnd, tolerance, "simple_block", 0), fallbackReason: null);
            }

            // Footprint is larger than MaxFootprint: split it into strips.
            var breps = Brep.CreatePlanarBreps(footprintCurve, tolerance);
            if (breps == null || breps.Length == 0)
            {
                var blockLevels2 = rnd.Next(plot.Typology.MinLevel, plot.Typology.MaxLevel + 1);
                return (StackFace(footprintCurve, blockLevels2, unitHeight, rndOffset, rnd, tolerance, "simple_divided", 0), fallbackReason: null);
            }

            var planarBrep = breps[0];

            var segments = footprintCurve.DuplicateSegments();
            if (segments == null || segments.Length < 2)
            {
                var blockLevels3 = rnd.Next(plot.Typology.MinLevel, plot.Typology.MaxLevel + 1);
                return (StackFace(footprintCurve, blockLevels3, unitHeight, rndOffset, rnd, tolerance, "simple_divided", 0), fallbackReason: null);
            }

            // Sort segments by length descending — cut between the two longest segments
            var sortedSegments = segments.OrderByDescending(s => s.GetLength()).ToArray();
            var firstSegment = sortedSegments[0];
            var secondSegment = sortedSegments[1];

            double desiredAptWidth = (plot.Typology.MinAptWidth + plot.Typology.MaxAptWidth) / 2;
            if (plot.Typology.AptWidth.HasValue)
            {
                desiredAptWidth = plot.Typology.AptWidth.Value;
            }

            // Number of pieces from the longer of the two segments divided by the apartment width.
            double referenceLength = Math.Max(firstSegment.GetLength(), secondSegment.GetLength());
            // At least 2 pieces are made. Example: a 40 m long side with 7 m apartments gives
            // round(5.7) = 6 pieces and 5 cuts.
            int numberOfPieces = Math.Max(2, (int)Math.Round(referenceLength / desiredAptWidth));

            var cuttingCurves = new List<Curve>();
            for (int i = 1; i < numberOfPieces; i++)
            {
                double t = (double)i / numberOfPieces;
                var pt1 = firstSegment.PointAtNormalizedLength(t);
                // The cut goes to the closest point on the second segment, so it is perpendicular
                // only when the two segments are parallel.
                secondSegment.ClosestPoint(pt1, out double param);
                var pt2 = secondSegment.PointAt(param);
                var dir = pt2 - pt1;
                dir.Unitize();
                var start = pt1 - dir * 0.5;
                var end = pt2 + dir * 0.5;
                cuttingCurves.Add(new LineCurve(start, end));
            }

            if (cuttingCurves.Count == 0)
            {
                var blockLevels4 = rnd.Next(plot.Typology.MinLevel, plot.Typology.MaxLevel + 1);
                return (StackFace(footprintCurve, blockLevels4, unitHeight, rndOffset, rnd, tolerance, "simple_divided", 0), fallbackReason: null);
            }

            // Split the planar brep with the cutting curves
            var splitBreps = planarBrep.Split(cuttingCurves.Cast<Curve>(), tolerance);

            if (splitBreps == null || splitBreps.Length <= 1)
            {
                // Fallback: single stacked block
                var blockLevelsFb = rnd.Next(plot.Typology.MinLevel, plot.Typology.MaxLevel + 1);
                return (StackFace(footprintCurve, blockLevelsFb, unitHeight, rndOffset, rnd, tolerance, "simple_divided", 0), fallbackReason: null);
            }

            // Minimum sub-block area filter — 4 m² in real m², scaled to doc units.
            double minSubBlockArea = 4.0 * unitScale * unitScale;
            var splitBlocks = new List<BlockBrep>();
            int splitIdx = 0;

            foreach (var splitBrep in splitBreps)
            {
                if (splitBrep == null || splitBrep.Faces.Count == 0)
                    continue;

                var boundary = ExtractFaceBoundary(splitBrep.Faces[0], tolerance);
                if (boundary == null)
                    continue;

                var area = AreaMassProperties.Compute(boundary)?.Area ?? 0;
                if (area < minSubBlockArea)
                    continue;

                // Stack each cut footprint as an independent multi-floor block
                var blockLevels = rnd.Next(plot.Typology.MinLevel, plot.Typology.MaxLevel + 1);
                splitBlocks.AddRange(StackFace(boundary, blockLevels, unitHeight, rndOffset, rnd, tolerance, "simple_divided", splitIdx));
                splitIdx++;
            }

            // If every piece is filtered out, an empty list is returned with no reason, and since
            // Simple ends the chain, the plot fails.
            return (splitBlocks.Count > 0 ? splitBlocks : result, null);
        }

        /// <summary>
        /// Generate L-shaped block: removes the opening edge and its neighbour, offsets the
        /// remaining arm inward, splits it into units and stacks each unit.
        /// </summary>
        private (List<BlockBrep> blocks, string fallbackReason) GenerateLShapeBlock(PlotWithTypology plot, double tolerance, double unitScale = 1.0)
        {
            var footprintCurve = ApplySetbacks(
                plot.Boundary,
                plot.Typology.SetbackFront,
                plot.Typology.SetbackSide,
                plot.Typology.SetbackRear,
                plot.FrontEdge,
                tolerance);

            if (footprintCurve == null)
                return (new List<BlockBrep>(), null);

            var segments = footprintCurve.DuplicateSegments();
            if (segments == null || segments.Length < 4)
                return (new List<BlockBrep>(), null);

            // Find opening edge — explicit or PCA-oriented
            int openingIndex;
            // With OpeningSide "custom", the user's index is clamped into the valid segment range,
            // so an out-of-range index picks the first or last segment instead of throwing.
            if (string.Equals(plot.Typology.OpeningSide, "custom", StringComparison.OrdinalIgnoreCase))
            {
                // Explicit index wins — respects user's OPENING_EDGE_INDEX setting.
                openingIndex = Math.Clamp(plot.Typology.OpeningEdgeIndex, 0, segments.Length - 1);
            }
            else
            {
                var plotPlane = ComputePCAOrientedPlane(footprintCurve, tolerance);
                var plotX = plotPlane.XAxis;
                openingIndex = 0;
                var maxScore = double.MinValue;
                for (int i = 0; i < segments.Length; i++)
                {
                    var seg = segments[i];
                    var nextSeg = segments[(i + 1) % segments.Length];
                    var segD = seg.PointAtEnd - seg.PointAtStart;
                    segD.Unitize();
                    var nextD = nextSeg.PointAtEnd - nextSeg.PointAtStart;
                    nextD.Unitize();
                    var al1 = Math.Abs(segD * plotX);
                    var nextAl = Math.Abs(nextD * plotX);
                    // Each segment is scored together with the segment after it, because the L
                    // removes both. The pair whose combined length is longest and best aligned
                    // with the PCA X axis is taken as the opening.
                    var score = (al1 + nextAl) * (seg.GetLength() + nextSeg.GetLength());
                    if (score > maxScore) { maxScore = score; openingIndex = i; }
                }
            }

            // L-curve: all segments except the opening edge and the one following it
            var uSegments = new List<Curve>();
            for (int i = 0; i < segments.Length; i++)
            {
                // The modulo wraps the pair, so when the opening is the last segment, its partner
                // is segment 0.
                if (i != openingIndex && i != (openingIndex + 1) % segments.Length)
                    uSegments.Add(segments[i]);
            }

            // Join arms into a single curve
            var uCurves = Curve.JoinCurves(uSegments, tolerance);
            if (uCurves == null || uCurves.Length == 0)
            {
                return (new List<BlockBrep>(), null);
            }
            var uCurve = uCurves[0];

            // Create back arm - use APT_WIDTH if specified
            var backArmDistance = plot.Typology.AptWidth ?? plot.Typology.SetbackSide;
            var plane = Normero.Features.Systems.Core.CurveBooleanOperations.GetPlane(footprintCurve);
            // The negative distance asks for an inward offset. Which side that ends up on depends
            // on the curve direction and the plane returned by GetPlane.
            var offsetCurves = uCurve.Offset(plane, -backArmDistance, tolerance, CurveOffsetCornerStyle.Sharp);

            if (offsetCurves == null || offsetCurves.Length == 0)
            {
                return (new List<BlockBrep>(), null);
            }

            var backArmCurve = offsetCurves[0];

            // Validate back arm geometry — must be shorter than the arm curve
            if (backArmCurve.GetLength() >= uCurve.GetLength())
            {
                return (new List<BlockBrep>(), null);
            }

            // Connect curves to close the L
            var uEnd = uCurve.PointAtEnd;

            // Determine which end of back arm connects to U end
            var distToEnd = uEnd.DistanceTo(backArmCurve.PointAtEnd);
            var distToStart = uEnd.DistanceTo(backArmCurve.PointAtStart);

            // The back arm is turned so that it runs from the arm's end back toward the arm's
            // start. Without this, the two connector lines would cross and the joined curve would
            // not enclose the strip.
            if (distToEnd < distToStart)
            {
                // Reverse back arm so it connects properly
                backArmCurve.Reverse();
            }

            // Create closed curve: arm → end connector → back arm → start connector
            var combined = Curve.JoinCurves(new[] {
                uCurve,
                new LineCurve(uCurve.PointAtEnd, backArmCurve.PointAtStart),
                backArmCurve,
                new LineCurve(backArmCurve.PointAtEnd, uCurve.PointAtStart)
            }, tolerance);

            if (combined == null || combined.Length == 0 || !combined[0].IsClosed)
            {
                return (new List<BlockBrep>(), null);
            }

            var lShapeCurve = combined[0];
            var brepList = Brep.CreatePlanarBreps(lShapeCurve, tolerance);

            if (brepList == null || brepList.Length == 0)
            {
                return (new List<BlockBrep>(), null);
            }

            var rnd = new Random(plot.Typology.Seed);
            double desiredAptWidth = (plot.Typology.MinAptWidth + plot.Typology.MaxAptWidth) / 2;
            if (plot.Typology.AptWidth.HasValue)
            {
                desiredAptWidth = plot.Typology.AptWidth.Value;
            }

            double uLength = backArmCurve.GetLength();
            // The unit count comes from the inner back-arm length. Example: a 36 m back arm with 6
            // m apartments gives 6 units and 5 cuts; anything under half an apartment width still
            // gives 1 unit and no cuts.
            int numberOfUnits = Math.Max(1, (int)Math.Round(uLength / desiredAptWidth));

            // Divide the back arm length into segments and create perpendicular cutting lines
            var cuttingCurves = new List<Curve>();

            for (int i = 1; i < numberOfUnits; i++)
            {
                double t = (double)i / numberOfUnits;
                var pt = backArmCurve.PointAtNormalizedLength(t);

                // Find closest point on the arm curve to determine orientation
                uCurve.ClosestPoint(pt, out double closestParam);
                var closestPt = uCurve.PointAt(closestParam);

                // Create perpendicular cutting line from backArm point to nearest arm point
                var dir = closestPt - pt;
                dir.Unitize();

                // Extend line slightly beyond footprint to ensure clean split
                var start = pt - dir * 0.5;
                var end = closestPt + dir * 0.5;

                cuttingCurves.Add(new LineCurve(start, end));
            }

            var blocks = new List<BlockBrep>();
            var unitHeight = plot.Typology.UnitHeight;
            var rndOffset = plot.Typology.RndOffset;

            // Min sub-block = 4 m² → 4·unitScale² doc units
            double minSubBlockArea = 4.0 * unitScale * unitScale;

            if (cuttingCurves.Count > 0)
            {
                // Split the L footprint using the cutting curves
                var lShapeBrep = brepList[0];
                var splitBreps = lShapeBrep.Split(cuttingCurves.Cast<Curve>(), tolerance);

                if (splitBreps != null && splitBreps.Length > 1)
                {
                    var lShapeSplitFootprints = new List<Curve>();
                    foreach (var splitBrep in splitBreps)
                    {
                        if (splitBrep == null || splitBrep.Faces.Count == 0)
                            continue;

                        var boundary = ExtractFaceBoundary(splitBrep.Faces[0], tolerance);
                        if (boundary == null)
                            continue;

                        var area = AreaMassProperties.Compute(boundary)?.Area ?? 0;
                        if (area < minSubBlockArea)
                            continue;

                        lShapeSplitFootprints.Add(boundary);
                    }

                    // L-shape: levels rise towards the middle unit and fall off towards the end
                    int unitCount = lShapeSplitFootprints.Count;
                    for (int si = 0; si < unitCount; si++)
                    {
                        double profile;
                        if (unitCount <= 1)
                        {
                            profile = 1.0;
                        }
                        else
                        {
                            // The profile rises from 0 at the first unit to 1 at the middle
                            // (exponent 0.7, concave) and falls back to 0 at the last (exponent
                            // 1.3). Example: with 5 units and levels 3 to 9, the levels come out
                            // as 3, 7, 9, 7 and 3.
                            double position = (double)si / (unitCount - 1);
                            if (position <= 0.5)
                            {
                                profile = Math.Pow(position * 2.0, 0.7);
                            }
                            else
                            {
                                double falloff = (position - 0.5) * 2.0;
                                profile = 1.0 - Math.Pow(falloff, 1.3);
                            }
                        }

                        int blockLevels = plot.Typology.MinLevel + (int)Math.Round(profile * (plot.Typology.MaxLevel - plot.Typology.MinLevel));
                        // The clamp guards against rounding. profile stays within [0, 1], so the
                        // result is already within range whenever MinLevel ≤ MaxLevel.
                        blockLevels = Math.Max(plot.Typology.MinLevel, Math.Min(blockLevels, plot.Typology.MaxLevel));

                        blocks.AddRange(StackFace(
                            lShapeSplitFootprints[si],
                            blockLevels,
                            unitHeight,
                            rndOffset,
                            rnd,
                            tolerance,
                            "l_shape_unit",
                            si));
                    }

                    if (blocks.Count > 0)
                    {
                        return (blocks, null);
                    }
                }
            }

            // Fallback: single stacked block using the whole L footprint
            var fallbackLevels = rnd.Next(plot.Typology.MinLevel, plot.Typology.MaxLevel + 1);
            blocks = StackFace(
                lShapeCurve,
                fallbackLevels,
                unitHeight,
                rndOffset,
                rnd,
                tolerance,
                "l_shape_unit",
                0);

            return (blocks, blocks.Count == 0 ? "L-shape: StackFace failed" : null);
        }

        /// <summary>
        /// Generate U-shaped block by removing the opening edge, offsetting the remaining arms
        /// inward, splitting into units and stacking each unit.
        /// </summary>
        private (List<BlockBrep> blocks, string fallbackReason) GenerateUShapeBlock(PlotWithTypology plot, double tolerance, double unitScale = 1.0)
        {
            var footprintCurve = ApplySetbacks(
                plot.Boundary,
                plot.Typology.SetbackFront,
                plot.Typology.SetbackSide,
                plot.Typology.SetbackRear,
                plot.FrontEdge,
                tolerance);

            if (footprintCurve == null)
                return (new List<BlockBrep>(), null);

            // These are segments, not points. The U needs at least 3 of them; the L requires 4
            // because it removes two.
            var points = footprintCurve.DuplicateSegments();
            if (points == null || points.Length < 3)
                return (new List<BlockBrep>(), null);

            // Find opening edge — explicit or PCA-oriented
            int openingIndex;
            if (string.Equals(plot.Typology.OpeningSide, "custom", StringComparison.OrdinalIgnoreCase))
            {
                openingIndex = Math.Clamp(plot.Typology.OpeningEdgeIndex, 0, points.Length - 1);
            }
            else
            {
                var plotPlane = ComputePCAOrientedPlane(footprintCurve, tolerance);
                var plotX = plotPlane.XAxis;
                openingIndex = 0;
                var maxScore = double.MinValue;
                for (int i = 0; i < points.Length; i++)
                {
                    var seg = points[i];
                    var len = seg.GetLength();
                    var segD = seg.PointAtEnd - seg.PointAtStart;
                    segD.Unitize();
                    var al = Math.Abs(segD * plotX);
                    // Unlike the L, the U scores a single segment by length × alignment with the
                    // PCA X axis, and removes only that segment.
                    var score = len * al;
                    if (score > maxScore) { maxScore = score; openingIndex = i; }
                }
            }

            // Directly split boundary into arms (NOT by junction points)
            // U-curve (wings): all segments except opening
            var uSegments = new List<Curve>();
            for (int i = 0; i < points.Length; i++)
            {
                if (i != openingIndex)  // Skip opening edge
                    uSegments.Add(points[i]);
            }

            // Join U arms into a single curve
            var uCurves = Curve.JoinCurves(uSegments, tolerance);
            if (uCurves == null || uCurves.Length == 0)
            {
                return (new List<BlockBrep>(), null);
            }
            var uCurve = uCurves[0];

            // Create back arm - use APT_WIDTH if specified
            var backArmDistance = plot.Typology.AptWidth ?? plot.Typology.SetbackSide;
            var plane = Normero.Features.Systems.Core.CurveBooleanOperations.GetPlane(footprintCurve);
            var offsetCurves = uCurve.Offset(plane, -backArmDistance, tolerance, CurveOffsetCornerStyle.Sharp);

            if (offsetCurves == null || offsetCurves.Length == 0)
            {
                return (new List<BlockBrep>(), null);
            }

            var backArmCurve = offsetCurves[0];

            // Validate back arm geometry — must be shorter than the U-curve
            if (backArmCurve.GetLength() >= uCurve.GetLength())
            {
                return (new List<BlockBrep>(), null);
            }

            // Connect curves to close the U-shape at both ends
            var uEnd = uCurve.PointAtEnd;

            // Determine which end of back arm connects to U end
            var distToEnd = uEnd.DistanceTo(backArmCurve.PointAtEnd);
            var distToStart = uEnd.DistanceTo(backArmCurve.PointAtStart);

            if (distToEnd < distToStart)
            {
                // Reverse back arm so it connects properly
                backArmCurve.Reverse();
            }

            // Create closed curve: U-arm → end connector → back arm → start connector
            var combined = Curve.JoinCurves(new[] {
                uCurve,
                new LineCurve(uCurve.PointAtEnd, backArmCurve.PointAtStart),
                backArmCurve,
                new LineCurve(backArmCurve.PointAtEnd, uCurve.PointAtStart)
            }, tolerance);

            if (combined == null || combined.Length == 0 || !combined[0].IsClosed)
            {
                return (new List<BlockBrep>(), null);
            }

            var uShapeCurve = combined[0];
            var brepList = Brep.CreatePlanarBreps(uShapeCurve, tolerance);

            if (brepList == null || brepList.Length == 0)
            {
                return (new List<BlockBrep>(), null);
            }

            var rnd = new Random(plot.Typology.Seed);
            double desiredAptWidth = (plot.Typology.MinAptWidth + plot.Typology.MaxAptWidth) / 2;
            if (plot.Typology.AptWidth.HasValue)
            {
                desiredAptWidth = plot.Typology.AptWidth.Value;
            }

            double uLength = backArmCurve.GetLength();
            int numberOfUnits = Math.Max(1, (int)Math.Round(uLength / desiredAptWidth));

            // Divide the back arm length into segments and create perpendicular cutting lines
            var cuttingCurves = new List<Curve>();

            for (int i = 1; i < numberOfUnits; i++)
            {
                double t = (double)i / numberOfUnits;
                var pt = backArmCurve.PointAtNormalizedLength(t);

                // Find closest point on wing curves to determine orientation
                uCurve.ClosestPoint(pt, out double closestParam);
                var closestPt = uCurve.PointAt(closestParam);

                // Create perpendicular cutting line from backArm point to nearest wing point
                var dir = closestPt - pt;
                dir.Unitize();

                // Extend line slightly beyond footprint to ensure clean split
                var start = pt - dir * 0.5;
                var end = closestPt + dir * 0.5;

                cuttingCurves.Add(new LineCurve(start, end));
            }

            var blocks = new List<BlockBrep>();
            var unitH = plot.Typology.UnitHeight;
            var rndOff = plot.Typology.RndOffset;

            // Min sub-block = 4 m² → 4·unitScale² doc units
            double minSubBlockArea = 4.0 * unitScale * unitScale;

            if (cuttingCurves.Count > 0)
            {
                // Split the U footprint using the cutting curves
                var uShapeBrep = brepList[0];
                var splitBreps = uShapeBrep.Split(cuttingCurves.Cast<Curve>(), tolerance);

                if (splitBreps != null && splitBreps.Length > 1)
                {
                    int splitIdx = 0;
                    foreach (var splitBrep in splitBreps)
                    {
                        if (splitBrep == null || splitBrep.Faces.Count == 0)
                            continue;

                        var boundary = ExtractFaceBoundary(splitBrep.Faces[0], tolerance);
                        if (boundary == null)
                            continue;

                        var area = AreaMassProperties.Compute(boundary)?.Area ?? 0;
                        if (area < minSubBlockArea)
                            continue;

                        // Each unit gets a random level in full MIN_LEVEL–MAX_LEVEL range
                        var blockLevels = rnd.Next(plot.Typology.MinLevel, plot.Typology.MaxLevel + 1);

                        blocks.AddRange(StackFace(boundary, blockLevels, unitH, rndOff, rnd, tolerance, "u_shape_unit", splitIdx));
                        splitIdx++;
                    }

                    if (blocks.Count > 0)
                    {
                        return (blocks, null);
                    }
                }
            }

            // Fallback: single stacked block using the whole U footprint
            int fallbackLevels = rnd.Next(plot.Typology.MinLevel, plot.Typology.MaxLevel + 1);
            blocks = StackFace(
                uShapeCurve,
                fallbackLevels,
                unitH,
                rndOff,
                rnd,
                tolerance,
                "u_shape_unit",
                0);

            return (blocks, blocks.Count == 0 ? "U-shape: StackFace failed" : null);
        }

        /// <summary>
        /// Generate courtyard block: a ring between the footprint and an inward offset,
        /// split radially into strips with levels varying around the ring.
        /// </summary>
        private (List<BlockBrep> blocks, string fallbackReason) GenerateCourtyardBlock(PlotWithTypology plot, double tolerance, double unitScale = 1.0)
        {
            var footprintCurve = ApplySetbacks(
                plot.Boundary,
                plot.Typology.SetbackFront,
                plot.Typology.SetbackSide,
                plot.Typology.SetbackRear,
                plot.FrontEdge,
                tolerance);

            if (footprintCurve == null)
                return (new List<BlockBrep>(), null);

            // Offset the setback-applied footprint inward to get the courtyard void boundary.
            double innerOffset = plot.Typology.AptWidth ?? plot.Typology.SetbackSide;
            var plane = Normero.Features.Systems.Core.CurveBooleanOperations.GetPlane(footprintCurve);
            var offset1 = footprintCurve.Offset(plane, -innerOffset, tolerance, CurveOffsetCornerStyle.Sharp);

            if (offset1 == null || offset1.Length == 0)
            {
                return (new List<BlockBrep>(), null);
            }

            var outerBoundary = offset1[0];

            // Ensure closed curve
            if (!outerBoundary.IsClosed)
            {
                return (new List<BlockBrep>(), null);
            }

            // Give the inner curve the opposite winding of the footprint
            var footprintOrient = footprintCurve.ClosedCurveOrientation(Plane.WorldXY);
            var innerOrient = outerBoundary.ClosedCurveOrientation(Plane.WorldXY);

            // CreatePlanarBreps treats the inner loop as a hole only when it runs opposite to the
            // outer loop, so the inner curve is reversed when both have the same winding.
            if (footprintOrient == innerOrient)
            {
                outerBoundary.Reverse();
            }

            // Create planar brep of footprint minus inner curve to get courtyard ring
            var outerPlanar = Brep.CreatePlanarBreps(new[] { footprintCurve, outerBoundary }, tolerance);

            if (outerPlanar == null || outerPlanar.Length == 0)
            {
                return (new List<BlockBrep>(), null);
            }

            // Split the ring radially using points divided along the inner curve
            var innerLength = outerBoundary.GetLength();
            // Strips are about 8 doc units wide along the inner curve, with at least 6 of them.
            // Example: an inner perimeter of 100 gives 12 strips.
            int numSegments = Math.Max(6, (int)(innerLength / 8.0));
            // DivideByCount with true includes both ends, so on a closed curve the seam can
            // produce a doubled cut at the same point.
            var innerParameters = outerBoundary.DivideByCount(numSegments, true);

            if (innerParameters == null || innerParameters.Length < 2)
            {
                return (new List<BlockBrep>(), null);
            }

            var splitCurvesList = new List<Curve>();

            foreach (var paramInner in innerParameters)
            {
                var ptInner = outerBoundary.PointAt(paramInner);
                footprintCurve.ClosestPoint(ptInner, out double paramOuter);
                var ptOuter = footprintCurve.PointAt(paramOuter);

                // Ray from inner to outer
                var dir = ptOuter - ptInner;
                dir.Unitize();

                // Extend slightly past both boundaries
                var start = ptInner - dir * 0.5;
                var end = ptOuter + dir * 0.5;

                splitCurvesList.Add(new LineCurve(start, end));
            }

            var blocks = new List<BlockBrep>();
            var rnd = new Random(plot.Typology.Seed);
            var unitHeight = plot.Typology.UnitHeight;
            var rndOffset = plot.Typology.RndOffset;

            // Min block = 4 m² → 4·unitScale² doc units
            double minSubBlockArea = 4.0 * unitScale * unitScale;

            if (splitCurvesList.Count > 0)
            {
                // Perform the radial split
                var outerRingBrep = outerPlanar[0];
                var splitBreps = outerRingBrep.Split(splitCurvesList.Cast<Curve>(), tolerance);

                if (splitBreps != null && splitBreps.Length > 1)
                {
                    int splitIdx = 0;
                    foreach (var splitBrep in splitBreps)
                    {
                        if (splitBrep == null || splitBrep.Faces.Count == 0)
                            continue;

                        var boundary = ExtractFaceBoundary(splitBrep.Faces[0], tolerance);
                        if (boundary == null)
                            continue;

                        var area = AreaMassProperties.Compute(boundary)?.Area ?? 0;
                        if (area < minSubBlockArea)
                            continue;

                        // Level modulation: cosine wave around the ring, highest at the first strip
                        double wave = (Math.Cos((double)splitIdx / numSegments * 2.0 * Math.PI) + 1.0) / 2.0;
                        int variedLevel = plot.Typology.MinLevel + (int)Math.Round(wave * (plot.Typology.MaxLevel - plot.Typology.MinLevel));
                        variedLevel = Math.Max(plot.Typology.MinLevel, Math.Min(variedLevel, plot.Typology.MaxLevel));

                        var stackResult = StackFace(boundary, variedLevel, unitHeight, rndOffset, rnd, tolerance, "courtyard_radial", splitIdx);
                        blocks.AddRange(stackResult);
                        splitIdx++;
                    }

                    if (blocks.Count > 0)
                    {
                        return (blocks, null);
                    }
                }
            }

            // Radial split failed — stack the whole ring as a single block.
            var retrySplit = Curve.CreateBooleanDifference(footprintCurve, outerBoundary, tolerance);
            if (retrySplit != null && retrySplit.Length > 0)
            {
                int fallbackLevels = rnd.Next(plot.Typology.MinLevel, plot.Typology.MaxLevel + 1);
                var retryBlocks = StackFace(retrySplit[0], fallbackLevels, unitHeight, rndOffset, rnd, tolerance, "courtyard_radial", 0);
                if (retryBlocks.Count > 0)
                {
                    return (retryBlocks, "Courtyard: radial split failed, used single ring");
                }
            }

            // An empty result with no reason lets the cascade in GenerateBlock move on to U.
            return (new List<BlockBrep>(), null);
        }

        /// <summary>
        /// Generate villa block as parallel ribbons: each ribbon has a ground part and a
        /// shorter upper part stacked on top, laid out along the plot's principal axis.
        /// </summary>
        private (List<BlockBrep> blocks, string fallbackReason) GenerateVillaBlock(PlotWithTypology plot, double tolerance, double unitScale = 1.0)
        {
            return GenerateVillaBlockAdaptive(plot, tolerance, unitScale, 0);
        }

        /// <summary>
        /// Adaptive villa generator with optional ribbon fallback.
        /// requestedRibbons = 0 means "start at 4 ribbons".
        /// Otherwise tries requestedRibbons down to 2 until one fits.
        /// </summary>
        private (List<BlockBrep> blocks, string fallbackReason) GenerateVillaBlockAdaptive(
            PlotWithTypology plot,
            double tolerance,
            double unitScale,
            int requestedRibbons)
        {
            var result = new List<BlockBrep>();

            // VILLA SUBTYPES — side setbacks either user-defined or derived from the subtype.
            double setbackLeft, setbackRight;
            bool hasDefaultLeft = double.IsNaN(plot.Typology.SetbackSideLeft);
            bool hasDefaultRight = double.IsNaN(plot.Typology.SetbackSideRight);

            if (!hasDefaultLeft && !hasDefaultRight)
            {
                // User-defined independent setbacks present — use them
                setbackLeft = plot.Typology.SetbackSideLeft;
                setbackRight = plot.Typology.SetbackSideRight;
            }
            else
            {
                // Fallback: symmetric setback based on VillaSubType
                double symmetricSetback = plot.Typology.VillaSubType switch
                {
                    "Detached" => plot.Typology.SetbackSide,
                    "SemiDetached" => plot.Typology.SetbackSide / 2.0,
                    _ => 0.0
                };
                setbackRight = setbackLeft = symmetricSetback;
            }

            // Apply front/rear setbacks to get the effective footprint.
            // Side setbacks are applied to the ribbon layout, not to the footprint itself.
            var footprintCurve = ApplySetbacks(
                plot.Boundary,
                plot.Typology.SetbackFront,
                0,
                plot.Typology.SetbackRear,
                plot.FrontEdge,
                tolerance);

            if (footprintCurve == null)
                return (result, null);

            var footprint2 = AreaMassProperties.Compute(footprintCurve)?.Area ?? 0;
            if (footprint2 <= 0)
                return (result, null);

            var rnd = new Random(plot.Typology.Seed);

            // ORIENTATION + dimension setup
            Plane obbPlane = ComputePCAOrientedPlane(footprintCurve, tolerance);
            var obbBB = footprintCurve.GetBoundingBox(obbPlane);
            double obbLen = Math.Abs(obbBB.Diagonal.X);  // Long axis
            // The PCA X axis is not guaranteed to be the long side of the bounding box, so the
            // axes are compared and swapped below; every ribbon length is measured along X and
            // every ribbon width along Y.
            double obbWid = Math.Abs(obbBB.Diagonal.Y);  // Short axis (ribbon width axis)

            // Ensure obbLen > obbWid — swap if needed so X is always the long axis
            if (obbWid > obbLen)
            {
                // The old Y becomes X and the negated old X becomes Y, which rotates the plane
                // by 90° and keeps its normal pointing up. The bounding box has to be recomputed in
                // the new frame before the centre is read from it.
                obbPlane = new Plane(obbPlane.Origin, obbPlane.YAxis, -obbPlane.XAxis);
                obbBB = footprintCurve.GetBoundingBox(obbPlane);
                (obbLen, obbWid) = (obbWid, obbLen);
            }

            // RIBBON WIDTH — default 5 m, minimum squeezed width 3.5 m.
            double ribbonWidth = (plot.Typology.AptWidth ?? 5.0) * unitScale;
            double minRibbonLen = 3.5 * unitScale;
            double availWidth = obbWid;

            // Adaptive: start at requestedRibbons (or 4 if auto) and step down to 2 until fits.
            int startCount = requestedRibbons > 0 ? requestedRibbons : 4;
            int numRibbons = 0;
            for (int n = startCount; n >= 2; n--)
            {
                double totalNeeded = n * ribbonWidth;
                // The first n whose full ribbon width fits (within tolerance) wins. Example: with
                // a 12 m wide plot and 5 m ribbons, n=4 needs 20 m and does not fit, but the
                // squeeze check gives 12/4 = 3 m, below 3.5 m, so n=3 is tried next. There 12/3 =
                // 4 m passes the squeeze check, so 3 ribbons of 4 m are used.
                if (availWidth >= totalNeeded - tolerance)
                {
                    numRibbons = n;
                    // The width is reset here because an earlier iteration never changes it, yet
                    // this keeps the unsqueezed width explicit whenever a full-width count fits.
                    ribbonWidth = (plot.Typology.AptWidth ?? 5.0) * unitScale;
                    break;
                }
                // Ribbons squeeze: at least minRibbonLen per ribbon
                double squeezeWidth = availWidth / n;
                if (squeezeWidth >= minRibbonLen)
                {
                    numRibbons = n;
                    ribbonWidth = squeezeWidth;
                    break;
                }
            }
            if (numRibbons < 2)
            {
                // This is reached only when even 2 squeezed ribbons would be narrower than
                // minRibbonLen. The message converts doc units back to metres by dividing by
                // unitScale.
                return (result, $"Villa: plot too narrow ({availWidth / unitScale:F1}m < {2 * minRibbonLen / unitScale:F1}m minimum for 2 ribbons)");
            }
            double clusterW = numRibbons * ribbonWidth;

            // EFFECTIVE plot length after side setbacks
            double effectiveLen = obbLen - setbackLeft - setbackRight;
            // Side setbacks shorten the long axis. Example: obbLen 30 m minus 2 m on each side
            // gives 26 m, which is enough for 5 m ribbons because the 15 m minimum is met.
            double minEffectiveLen = 3.0 * ribbonWidth;
            if (effectiveLen < minEffectiveLen)
            {
                return (result, $"Villa: effective length too short ({effectiveLen / unitScale:F1}m < {minEffectiveLen / unitScale:F1}m after setbacks)");
            }

            // DYNAMIC ADAPTATION: ribbon lengths scale with the available length
            // Ground ribbons: 70%–100% of the effective length
            double ribbonGroundMin = effectiveLen * 0.7;
            double ribbonGroundMax = effectiveLen;
            // Middle ribbons: 50%–80% of the effective length
            double ribbonUpperMin = effectiveLen * 0.5;
            double ribbonUpperMax = effectiveLen * 0.8;

            double ribbonShiftRange = effectiveLen * 0.08;      // 8% of plot length
            double columnOffset = plot.Typology.ColumnOffset;
            double ribbonOverlapMin = effectiveLen * COVERAGE_TOLERANCE;
            // ColumnOffset is floored at 0.3, so the maximum overlap is never below 6% of
            // effectiveLen, while the minimum is 5% (COVERAGE_TOLERANCE). Example: effectiveLen 20
            // m with ColumnOffset 0 gives an overlap range of 1.0 to 1.2 m.
            double ribbonOverlapMax = effectiveLen * 0.2 * Math.Max(0.3, columnOffset);

            double unitH = plot.Typology.UnitHeight;
            double ribbonGroundH = unitH * plot.Typology.GroundFloorScale;  // ground ribbon taller
            // If GroundFloorScale is below 1, the two heights are swapped, so the ground height
            // range always runs from the smaller value to the larger one and the NextDouble spans
            // below stay non-negative.
            if (ribbonGroundH < unitH)
            {
                // Ensure ground is at least as tall as upper
                var temp = unitH;
                unitH = ribbonGroundH;
                ribbonGroundH = temp;
            }
            // The ground ribbon height is drawn uniformly from [unitH, ribbonGroundH). It is
            // shared by every ribbon and is also the base Z of every upper ribbon.
            double zGround = rnd.NextDouble() * (ribbonGroundH - unitH) + unitH;

            // Cluster centre in the oriented plane
            double centreX = (obbBB.Min.X + obbBB.Max.X) * 0.5;
            double centreY = (obbBB.Min.Y + obbBB.Max.Y) * 0.5;

            // Adjust cluster centre for asymmetric side setbacks.
            centreX += (setbackLeft - setbackRight) * 0.5;

            double halfLen = effectiveLen * 0.5;

            // ribbon/cluster params for local helpers
            double cvw = ribbonWidth, ccw = clusterW, ccx = centreX, ccy = centreY;
            var o = obbPlane;
            var tol = tolerance;

            // Generate ground ribbon parameters
            var groundLen = new double[numRibbons];
            var groundShift = new double[numRibbons];
            for (int i = 0; i < numRibbons; i++)
            {
                bool isMid = i > 0 && i < numRibbons - 1;
                double minLen = isMid ? ribbonUpperMin : ribbonGroundMin;
                double maxLen = isMid ? ribbonUpperMax : ribbonGroundMax;
                // End ribbons (index 0 and the last one) take the longer ground range and middle
                // ribbons take the upper range. With 2 ribbons, both are end ribbons.
                groundLen[i] = rnd.NextDouble() * (maxLen - minLen) + minLen;
                groundShift[i] = rnd.NextDouble() * (2 * ribbonShiftRange) - ribbonShiftRange;
                double maxShift = halfLen - groundLen[i];
                // The clamp keeps shift + length within halfLen of the centre on the +X side. The
                // lower bound uses -halfLen rather than a length-dependent bound, so a ribbon can
                // start as far back as the centre minus halfLen.
                groundShift[i] = Math.Clamp(groundShift[i], -halfLen, maxShift);
            }

            // Generate upper ribbon parameters (middle ribbons shortened by a random overlap)
            var upperLen = new double[numRibbons];
            var upperShift = new double[numRibbons];
            var upperZ = new double[numRibbons];
            for (int i = 0; i < numRibbons; i++)
            {
                if (i > 0 && i < numRibbons - 1)
                {
                    // Middle ribbons: vary overlap per ribbon
                    double middleOverlap = rnd.NextDouble() * (ribbonOverlapMax - ribbonOverlapMin) + ribbonOverlapMin;
                    // Middle upper ribbons are shortened by the drawn overlap but never drop below
                    // half of ribbonUpperMin. End upper ribbons keep the ground length.
                    upperLen[i] = Math.Max(ribbonUpperMin * 0.5, groundLen[i] - middleOverlap);
                }
                else
                {
                    // End ribbons: same length as the ground ribbon
                    upperLen[i] = groundLen[i];
                }
                upperShift[i] = groundShift[i];
                double maxShift = halfLen - upperLen[i];
                upperShift[i] = Math.Clamp(upperShift[i], -halfLen, maxShift);
                // Each upper ribbon's height is drawn independently from the same range as
                // zGround. This call is the last draw per ribbon, so the order of Random calls
                // here decides the output for a given Seed.
                upperZ[i] = rnd.NextDouble() * (ribbonGroundH - unitH) + unitH;
            }

            // Build ground ribbons
            for (int i = 0; i < numRibbons; i++)
            {
                var brep = CreateRibbon(i, groundLen[i], groundShift[i], 0.0, zGround);
                if (brep != null)
                {
                    result.Add(new BlockBrep
                    {
                        Brep = brep,
                        UnitType = "villa_ground",
                        UnitIndex = i,
                        FloorNumber = 0,
                        TotalFloors = 2,
                        FootprintArea = groundLen[i] * ribbonWidth,
                        Centroid = brep.GetBoundingBox(true).Center,
                    });
                }
            }

            // Build upper ribbons on top of the ground ribbons
            for (int i = 0; i < numRibbons; i++)
            {
                var brep = CreateRibbon(i, upperLen[i], upperShift[i], zGround, upperZ[i]);
                if (brep != null)
                {
                    result.Add(new BlockBrep
                    {
                        Brep = brep,
                        UnitType = "villa_upper",
                        UnitIndex = i,
                        FloorNumber = 1,
                        TotalFloors = 2,
                        FootprintArea = upperLen[i] * ribbonWidth,
                        Centroid = brep.GetBoundingBox(true).Center,
                    });
                }
            }

            // A fallback reason is reported only when the ribbon count dropped below startCount.
            // Squeezing the width at the start count alone does not produce a reason.
            string villaFallback = numRibbons < startCount
                ? $"Villa adapted: {startCount}→{numRibbons} ribbons (plot width {availWidth / unitScale:F1}m)"
                : null;
            if (villaFallback != null)
            {
                // Structured telemetry as a JSON blob for downstream log processing.
                PanelLogger.LogSmartPlotsGeo(
                    $"{{\"villa_adapt\":true,\"plot\":\"{plot.PlotId:N}\",\"from_ribbons\":{startCount},\"to_ribbons\":{numRibbons},\"plot_width\":{availWidth / unitScale:F1},\"ribbon_width\":{ribbonWidth / unitScale:F2}}}",
                    "BlockGen",
                    "VillaAdapt");
            }

            if (result.Count <= 0)
                return (result, "Villa: no ribbon footprints generated");

            return (result, villaFallback);

            // LOCAL HELPERS
            Brep CreateRibbon(int ribbonIdx, double len, double shift, double zBase, double height)
            {
                if (len <= tol || height <= tol)
                    return null;

                // Ribbon Y bounds: centered on cluster.
                double yOffset = ribbonIdx * cvw - ccw * 0.5;
                double y0 = ccy + yOffset;
                double y1 = y0 + cvw;

                // Ribbon X bounds: start at cluster centre (shifted), extend along length.
                double x0 = ccx + shift;
                double x1 = ccx + shift + len;

                var corners = new[]
                {
                    o.PointAt(x0, y0, zBase),
                    o.PointAt(x1, y0, zBase),
                    o.PointAt(x1, y1, zBase),
                    o.PointAt(x0, y1, zBase),
                    o.PointAt(x0, y0, zBase)
                };

                var profile = new PolylineCurve(corners);
                if (!profile.IsClosed || !profile.IsValid)
                    return null;

                // The polyline lies in the oriented plane at height zBase. Extrusion.Create
                // extrudes along the curve's plane normal and caps both ends to give a closed box.
                var extrusion = Extrusion.Create(profile, height, true);
                if (extrusion == null)
                    return null;

                var brep = extrusion.ToBrep();
                if (brep != null && brep.IsValid)
                    return brep;

                // An invalid brep is disposed here, so the caller only ever receives valid breps
                // or null.
                brep?.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Apply setbacks to plot boundary with directional front/rear/side setbacks.
        /// Uses directional per-edge offsets when a front edge is given and the boundary is a polyline.
        /// Falls back to symmetric offset otherwise.
        /// </summary>
        private Curve ApplySetbacks(Curve boundary, double front, double side, double rear, Curve frontEdge, double tolerance)
        {
            var plot = Normero.Features.Systems.Core.CurveBooleanOperations.GetPlane(boundary);

            // Try directional offset if we have front edge and a polyline boundary
            if (frontEdge != null && boundary is PolylineCurve poly)
            {
                var result = ApplyDirectionalSetbacks(poly, front, side, rear, frontEdge, tolerance);
                if (result != null)
                    return result;
            }

            // Fallback: symmetric offset using the median setback (capped at 45% of shorter dimension)
            var values = new[] { front, side, rear };
            Array.Sort(values);
            // The symmetric fallback uses the median of front, side and rear. Example: setbacks 6,
            // 3 and 2 give 3.
            double symmetricSetback = values[1];

            // Cap at 45% of the shorter bounding dimension
            var bbox = boundary.GetBoundingBox(plot);
            double shorterDim = Math.Min(bbox.Diagonal.X, bbox.Diagonal.Y);
            // The setback is capped at 45% of the shorter box side, so the two opposite offsets
            // together consume at most 90% of the width and leave something for the inner curve.
            if (symmetricSetback > shorterDim * 0.45)
            {
                symmetricSetback = shorterDim * 0.45;
            }

            var offsetCurves = boundary.Offset(plot, -symmetricSetback, tolerance, CurveOffsetCornerStyle.Sharp);
            var offsetCurve = offsetCurves?.FirstOrDefault();

            // Verify inner curve is valid (has area and keeps the boundary's orientation)
            if (offsetCurve != null)
            {
                var area = AreaMassProperties.Compute(offsetCurve);
                // Offsets that collapse to less than 0.1 square units are rejected. The threshold
                // is in doc units and is not scaled.
                if (area == null || area.Area < 0.1)
                {
                    return null;
                }

                var outer = boundary.ClosedCurveOrientation(plot);
                var inner = offsetCurve.ClosedCurveOrientation(plot);

                // A flipped orientation means the offset passed through itself and inverted, so
                // that result is rejected. An Undefined orientation on either curve skips this
                // check.
                if (outer != CurveOrientation.Undefined &&
                    inner != CurveOrientation.Undefined &&
                    outer != inner)
                {
                    return null;
                }
            }

            // The result can be null when Offset returned nothing; callers treat null as "no
            // footprint".
            return offsetCurve;
        }

        /// <summary>
        /// Apply directional setbacks to a polyline boundary based on front edge position.
        /// Edges whose midpoint lies on the front edge get the front setback; edges facing away
        /// from the front edge (relative to the centroid) get the rear setback; others get the side setback.
        /// </summary>
        private Curve ApplyDirectionalSetbacks(PolylineCurve boundary, double front, double side, double rear, Curve frontEdge, double tolerance)
        {
            var polyline = boundary.ToPolyline();
            if (polyline == null || !polyline.IsClosed || polyline.Count < 3)
                return null;

            var centroid = AreaMassProperties.Compute(boundary)?.Centroid ?? Point3d.Origin;

            var offsetLines = new List<(Point3d start, Point3d end, double dist)>();

            // Process each edge of the polyline (skip last duplicate point)
            for (int i = 0; i < polyline.Count - 1; i++)
            {
                var edge0 = polyline[i];
                var edge1 = polyline[i + 1];
                var edgeMidpoint = (edge0 + edge1) * 0.5;

                double distance;
                double distToFront;

                // Classify front vs rear vs side:
                // 1. Distance from this edge's midpoint to the front edge
                if (frontEdge.GetLength() > tolerance && frontEdge.ClosestPoint(edgeMidpoint, out double frontParam))
                {
                    var frontPt = frontEdge.PointAt(frontParam);
                    distToFront = edgeMidpoint.DistanceTo(frontPt);
                }
                else
                {
                    distToFront = double.MaxValue;
                }

                // An edge counts as front when its midpoint lies within ten times the tolerance of
                // the front edge curve.
                if (distToFront < tolerance * 10)
                {
                    distance = front;
                }
                else
                {
                    // 2. Edge is rear if it lies on the opposite side of the centroid from the front edge
                    var frontNormalWorldXy = frontEdge.PointAtNormalizedLength(0.5) - centroid;
                    var edgeNormalWorldXy = edgeMidpoint - centroid;
                    var alignment = (frontNormalWorldXy.X * edgeNormalWorldXy.X) +
                                    (frontNormalWorldXy.Y * edgeNormalWorldXy.Y);
                    // The rear test is a dot product of centroid-relative vectors, with a small
                    // negative margin. Edges that are nearly perpendicular to the front direction
                    // therefore count as side edges.
                    distance = alignment < -0.1 ? rear : side;
                }

                // Cap setback at 45% of edge length to prevent collapse
                var edgeLength = edge0.DistanceTo(edge1);
                // Each per-edge setback is capped at 45% of that edge's own length. Short edges
                // therefore get smaller offsets than requested.
                if (distance > edgeLength * 0.45)
                {
                    distance = edgeLength * 0.45;
                }

                offsetLines.Add((edge0, edge1, distance));
            }

            // Offset each edge inward by its distance
            var orderedPoints = new List<Point3d>();
            for (int i = 0; i < offsetLines.Count; i++)
            {
                var prev = offsetLines[(i + offsetLines.Count - 1) % offsetLines.Count];
                var curr = offsetLines[i];

                var dirPrev = prev.end - prev.start;
                var dirCurr = curr.end - curr.start;
                dirPrev.Unitize();
                dirCurr.Unitize();

                // Compute normals
                var normPrev = new Vector3d(-dirPrev.Y, dirPrev.X, 0);
                var normCurr = new Vector3d(-dirCurr.Y, dirCurr.X, 0);

                // Ensure normals point inward (toward centroid)
                if (normPrev.X * (centroid.X - prev.start.X) + normPrev.Y * (centroid.Y - prev.start.Y) < 0)
                    normPrev = -normPrev;
                if (normCurr.X * (centroid.X - curr.start.X) + normCurr.Y * (centroid.Y - curr.start.Y) < 0)
                    normCurr = -normCurr;

                // Offset both edges inward
                var prevStart = prev.start + normPrev * prev.dist;
                var prevEnd = prev.end + normPrev * prev.dist;
                var currStart = curr.start + normCurr * curr.dist;
                var currEnd = curr.end + normCurr * curr.dist;

                // Intersect offset lines to find new vertex
                var line1 = new Line(prevStart, prevEnd);
                var line2 = new Line(currStart, currEnd);

                // Each new vertex is the intersection of the previous and current offset edge
                // lines, treated as infinite. Parallel consecutive edges make the whole
                // directional result null, and the caller then uses the symmetric offset.
                if (Rhino.Geometry.Intersect.Intersection.LineLine(line1, line2, out double a, out double b, tolerance, true))
                {
                    var intersection = line1.PointAt(a);
                    orderedPoints.Add(intersection);
                }
                else
                {
                    return null;
                }
            }

            if (orderedPoints.Count < 3)
                return null;

            // Close the polyline
            orderedPoints.Add(orderedPoints[0]);
            var offsetPolyline = new Polyline(orderedPoints);
            var offsetCurve = new PolylineCurve(offsetPolyline);

            // Validate result
            var area2 = AreaMassProperties.Compute(offsetCurve);
            if (area2 == null || area2.Area < 0.1)
                return null;

            // Reject a result whose orientation flipped relative to the boundary.
            var plane = Normero.Features.Systems.Core.CurveBooleanOperations.GetPlane(boundary);
            var baseOrientation = boundary.ClosedCurveOrientation(plane);
            var resultOrientation = offsetCurve.ClosedCurveOrientation(plane);
            if (baseOrientation != CurveOrientation.Undefined &&
                resultOrientation != CurveOrientation.Undefined &&
                baseOrientation != resultOrientation)
            {
                return null;
            }

            return offsetCurve;
        }

        /// <summary>
        /// Create multi-floor block by extruding a footprint curve into one floor
        /// and stacking copies of it, one per floor.
        /// </summary>
        private List<BlockBrep> StackFace(Curve footprintCurve, int floors, double unitHeight,
            double rndOffset, Random rnd, double tolerance, string unitType, int unitIndex, double unitScale = 1.0)
        {
            var result = new List<BlockBrep>();

            // A footprint that is null, open or has zero floors yields an empty list rather than
            // an exception.
            if (footprintCurve == null || !footprintCurve.IsClosed || floors < 1)
                return result;

            var areaProps = AreaMassProperties.Compute(footprintCurve);
            // 4m² minimum block area (2m × 2m), in doc units².
            double minFootprintArea = 4.0 * unitScale * unitScale;
            if (areaProps == null || areaProps.Area < minFootprintArea)
                return result;

            var footprint = areaProps.Area;

            Brep extrudedBrep = null;

            // Method 1: Extrusion.Create(curve, height, true) — extrudes and caps both ends (closed solid)
            var extrusion = Extrusion.Create(footprintCurve, unitHeight, true);
            if (extrusion != null)
            {
                var extBrep = extrusion.ToBrep();
                if (extBrep != null && extBrep.IsSolid)
                {
                    extrudedBrep = extBrep;
                }
                else
                {
                    extBrep?.Dispose();
                }
            }

            // Method 2: Fallback — use Surface.CreateExtrusion(curve, direction) then CapPlanarHoles for solid
            if (extrudedBrep == null)
            {
                var direction = new Vector3d(0, 0, unitHeight);
                var surface = Surface.CreateExtrusion(footprintCurve, direction);
                if (surface != null)
                {
                    var brep = surface.ToBrep();
                    if (brep != null)
                    {
                        brep = brep.CapPlanarHoles(tolerance);
                        // CapPlanarHoles returns a new brep. The uncapped brep from ToBrep is then
                        // no longer referenced.
                        if (brep != null && brep.IsSolid)
                        {
                            extrudedBrep = brep;
                        }
                        else
                        {
                            brep?.Dispose();
                        }
                    }
                }
            }

            // Method 3: Fallback — flat planar brep of the footprint (no true solid)
            if (extrudedBrep == null)
            {
                // The last resort is a flat face with no height. Its floors are still offset in Z
                // by unitHeight, giving stacked planar plates.
                var breps = Brep.CreatePlanarBreps(footprintCurve, tolerance);
                if (breps == null || breps.Length == 0)
                    return result;
                extrudedBrep = breps[0];
            }

            // Determine placement Z positions for each floor
            for (int i = 0; i < floors; i++)
            {
                // Floors sit directly on top of one another, so floor i spans i·unitHeight to
                // (i+1)·unitHeight. The random X/Y jitter is applied per floor.
                var placementZ = i * unitHeight;

                // Apply small X/Y randomization if specified
                double dx = rndOffset > 0 ? (rnd.NextDouble() * rndOffset) - rndOffset / 2 : 0;
                double dy = rndOffset > 0 ? (rnd.NextDouble() * rndOffset) - rndOffset / 2 : 0;

                // Duplicate and transform
                var brep = extrudedBrep.DuplicateBrep();
                var transform = Transform.Translation(dx, dy, placementZ);
                brep.Transform(transform);

                // If the volume centroid cannot be computed, the centroid of the area shifted by
                // the floor offset plus half a floor height is used instead.
                var centroid = VolumeMassProperties.Compute(brep)?.Centroid ?? areaProps.Centroid + new Vector3d(dx, dy, placementZ + unitHeight / 2);

                result.Add(new BlockBrep
                {
                    Brep = brep,
                    UnitType = unitType,
                    UnitIndex = unitIndex,
                    FloorNumber = i,
                    TotalFloors = floors,
                    FootprintArea = footprint,
                    Centroid = centroid,
                });
            }

            // The template brep is disposed because every floor holds its own duplicate.
            extrudedBrep.Dispose();
            return result;
        }

        /// <summary>
        /// Extract outer boundary from a Brep face.
        /// Note: Brep.DuplicateEdgeCurves() works on all face types,
        /// while Surface.IsoCurve() only works on untrimmed surface faces.
        /// </summary>
        private Curve ExtractFaceBoundary(BrepFace face, double tolerance)
        {
            // Duplicate the face as a Brep, then use DuplicateEdgeCurves()
            // This works reliably for all face types.
            var singleFaceBrep = face.DuplicateFace(duplicateMeshes: false);
            var edges = singleFaceBrep.DuplicateEdgeCurves();

            if (edges == null || edges.Length == 0)
                return null;

            // Join edge curves to form a closed boundary
            var joined = Curve.JoinCurves(edges, tolerance);
            if (joined == null || joined.Length == 0)
                return null;

            // Return the largest closed boundary (outer)
            Curve largest = null;
            double largestArea = 0;

            foreach (var curve in joined)
            {
                if (curve.IsClosed)
                {
                    var area = AreaMassProperties.Compute(curve)?.Area ?? 0;
                    // The outer loop is taken to be the largest closed curve by area. Inner hole
                    // loops are smaller and are ignored.
                    if (area > largestArea)
                    {
                        largestArea = area;
                        largest = curve;
                    }
                }
            }

            return largest;
        }

        /// <summary>
        /// A footprint passes when its area lies within 5% of plotArea × targetCoverage. Example:
        /// plot 1000, coverage 0.4 gives a target of 400 and an accepted range of 380 to 420. A
        /// negative precomputed area means the area is computed here.
        /// </summary>
        private bool ValidateFootprint(Curve footprint, double targetCoverage, double plotArea, double precomputedFootprintArea = -1)
        {
            if (footprint == null || !footprint.IsClosed)
                return false;

            double footprintArea;
            if (precomputedFootprintArea < 0)
            {
                var footprintAreaProps = AreaMassProperties.Compute(footprint);
                footprintArea = footprintAreaProps?.Area ?? 0;
            }
            else
            {
                footprintArea = precomputedFootprintArea;
            }

            var targetArea = plotArea * targetCoverage;
            var tolerance = targetArea * COVERAGE_TOLERANCE;

            if (Math.Abs(footprintArea - targetArea) > tolerance)
                return false;

            return true;
        }

        /// <summary>
        /// Clear all cached blocks.
        /// </summary>
        public void ClearCache()
        {
            lock (_cacheLock)
            {
                // Cached breps are owned by the cache only, because callers always receive
                // duplicates. Disposing them here does not touch geometry already handed out.
                foreach (var (blocks, _, _) in _blockCache.Values)
                {
                    foreach (var block in blocks)
                    {
                        block.Brep?.Dispose();
                    }
                }
                _blockCache.Clear();
                _cacheOrder.Clear();
            }
        }

        /// <summary>
        /// Public wrapper for ComputePCAOrientedPlane — for callers that need the
        /// PCA-oriented plot axis instead of a simple bounding box.
        /// </summary>
        public static Plane ComputePCAOrientedPlanePublic(Curve footprint, double tolerance)
        {
            // This goes through the singleton because the PCA method is an instance method,
            // although it uses no instance state.
            return Instance.ComputePCAOrientedPlane(footprint, tolerance);
        }

        /// <summary>
        /// Compute PCA-oriented plane aligned with plot's principal curve direction.
        /// This keeps arm extensions aligned with the plot's main axis, not world X-axis.
        /// </summary>
        private Plane ComputePCAOrientedPlane(Curve footprint, double tolerance)
        {
            var plot = Normero.Features.Systems.Core.CurveBooleanOperations.GetPlane(footprint);

            // Sample points along the footprint curve
            var sampleCount = 100;
            var points = new List<Point3d>();
            var curveLength = footprint.GetLength();

            for (int i = 0; i < sampleCount; i++)
            {
                var t = (double)i / sampleCount;
                var pt = footprint.PointAtNormalizedLength(t);
                // The points are flattened to the Z of the plane's origin, so the covariance is
                // purely 2D.
                points.Add(new Point3d(pt.X, pt.Y, plot.OriginZ));
            }

            // Compute centroid
            double cx = 0, cy = 0;
            foreach (var pt in points)
            {
                cx += pt.X;
                cy += pt.Y;
            }
            var centroid = new Point3d(cx / sampleCount, cy / sampleCount, plot.OriginZ);

            // Compute covariance matrix for PCA
            double cxx = 0, cxy = 0, cyy = 0;
            foreach (var pt in points)
            {
                var dx = pt.X - centroid.X;
                var dy = pt.Y - centroid.Y;
                cxx += dx * dx;
                cxy += dx * dy;
                cyy += dy * dy;
            }
            cxx /= sampleCount;
            cxy /= sampleCount;
            cyy /= sampleCount;

            // Compute eigenvalues and eigenvectors via 2x2 characteristic polynomial
            var trace = cxx + cyy;
            var det = cxx * cyy - cxy * cxy;
            // The discriminant is clamped at zero to protect Math.Sqrt against a slightly negative
            // value from floating-point rounding in near-isotropic cases.
            var discriminant = Math.Sqrt(Math.Max(0, (trace * trace) / 4 - det));
            var lambda1 = trace / 2 + discriminant; // Larger eigenvalue = primary direction

            // Primary eigenvector (direction of maximum variance = major axis)
            Vector3d primaryAxis;
            if (cxy != 0)
            {
                // (λ1 − cyy, cxy) solves the 2×2 eigen equation for the larger eigenvalue. It is
                // valid only when cxy is nonzero; otherwise the axes are already aligned with X
                // and Y.
                primaryAxis = new Vector3d(lambda1 - cyy, cxy, 0);
            }
            else
            {
                // Degenerate case: axis-aligned curve
                primaryAxis = cxx > cyy ? new Vector3d(1, 0, 0) : new Vector3d(0, 1, 0);
            }
            primaryAxis.Unitize();

            // Perpendicular axis (for Y direction)
            var perpendicularAxis = new Vector3d(-primaryAxis.Y, primaryAxis.X, 0);

            // The plane is centred on the sample centroid with X along the major axis, which is
            // the orientation used for villa layout and opening-edge scoring.
            return new Plane(centroid, primaryAxis, perpendicularAxis);
        }
    }
}
