using System.Collections.Concurrent;
using System.Text.Json;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Contracts;
using Normero.Features.Semantic.Core;
using Normero.Features.Systems.Core;
using Normero.Features.Systems.Visualization;
using Normero.Features.Urban.Contracts;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Normero.Features.Systems.Implementations
{
    /// <summary>
    /// Smart Plots System: Hierarchical superplot definition -> highway network -> secondary roads -> plot generation
    /// </summary>
    public partial class SmartPlotsSystem : ISystem
    {
        #region Helper Methods

        /// <summary>
        /// Subtracts manual plots (closed curves) from generated plots (post-validation).
        /// Specifically designed for closed curves from AXIS_C -> RoadPath pipeline.
        /// Uses centroid-based containment for reliable manual plot detection.
        /// </summary>
        private List<Curve> SubtractManualPlotsFromGenerated(
            List<Curve> generatedPlots,
            List<Curve> manualPlots,
            Plane containmentPlane,
            double tolerance)
        {
            // Each generated plot is cut by every manual plot in turn, so one generated plot can
            // come out as zero, one or several pieces. An empty list of manual plots returns the
            // generated plots unchanged.
            var adjusted = new List<Curve>();

            foreach (var generated in generatedPlots)
            {
                // Pieces are carried from one manual plot to the next, so a later manual plot cuts
                // what earlier cuts left behind rather than the uncut original.
                var pieces = new List<Curve> { generated };

                foreach (var manual in manualPlots)
                {
                    var nextPieces = new List<Curve>();

                    foreach (var piece in pieces)
                    {
                        // Calculate centroids for reliable containment detection
                        var pieceCentroid = AreaMassProperties.Compute(piece)?.Centroid ?? Point3d.Origin;
                        // A failed area computation yields the origin as the centroid, and the
                        // containment tests below then work with that point instead of throwing.
                        var manualCentroid = AreaMassProperties.Compute(manual)?.Centroid ?? Point3d.Origin;

                        // CHECK 1: Generated piece centroid inside manual (highest priority)
                        var manualInGenerated = manual.Contains(pieceCentroid, containmentPlane, tolerance);
                        // The two tests run in opposite directions. The first asks whether the
                        // piece's centroid lies in the manual plot, and the second asks whether
                        // the manual plot's centroid lies in the piece. The variable names read
                        // the other way round.
                        var generatedInManual = piece.Contains(manualCentroid, containmentPlane, tolerance);

                        // When the piece's centroid falls inside the manual plot and the
                        // difference returns nothing, nothing is added, so the piece is dropped as
                        // covered by the manual plot. The other two branches keep the piece on
                        // failure.
                        if (manualInGenerated == PointContainment.Inside)
                        {
                            // Manual fully contains this piece - subtract it
                            var diff = Curve.CreateBooleanDifference(piece, manual, tolerance);
                            // Only closed results with an area above 10 square model units
                            // survive. This removes slivers left by the boolean at shared edges,
                            // and it also removes small legitimate remnants. A hole curve (one
                            // lying inside another result curve) is the manual outline itself.
                            if (diff != null && diff.Length > 0)
                            {
                                nextPieces.AddRange(
                                    diff.Where(c => c.IsClosed &&
                                        (AreaMassProperties.Compute(c)?.Area ?? 0) > 10 &&
                                        !diff.Any(o => o != c && o.Contains(c.PointAtStart, containmentPlane, tolerance) == PointContainment.Inside)));
                            }
                        }
                        else if (generatedInManual == PointContainment.Inside)
                        {
                            // Manual centroid lies inside generated piece - subtract manual from generated
                            PanelLogger.LogDebug($"SubtractManualPlots: Manual plot is inside generated plot, subtracting");
                            // If the manual plot sits wholly inside the piece, the difference can
                            // come back as the outer boundary alone or as several curves. Every
                            // closed curve above the area floor is kept, except a hole curve that
                            // lies inside another result curve.
                            var diff = Curve.CreateBooleanDifference(piece, manual, tolerance);
                            if (diff != null && diff.Length > 0)
                            {
                                nextPieces.AddRange(
                                    diff.Where(c => c.IsClosed &&
                                        (AreaMassProperties.Compute(c)?.Area ?? 0) > 10 &&
                                        !diff.Any(o => o != c && o.Contains(c.PointAtStart, containmentPlane, tolerance) == PointContainment.Inside)));
                            }
                            else
                            {
                                // If difference fails, log warning and keep original
                                PanelLogger.LogWarn($"SubtractManualPlots: Boolean difference failed, keeping original piece");
                                // Keeping the uncut piece on failure means the manual plot
                                // overlaps the generated one on display, but no plot disappears.
                                nextPieces.Add(piece);
                            }
                        }
                        else
                        {
                            // CHECK 2: Curves intersect directly (edge crossing at 2+ points)
                            var intersections = Intersection.CurveCurve(piece, manual, tolerance, tolerance);
                            // Two or more crossings are needed for one curve to enter and leave
                            // the other. A single touch point, such as a shared corner vertex,
                            // does not trigger a cut.
                            if (intersections.Count >= 2)
                            {
                                // Curves intersect - subtract
                                var diff = Curve.CreateBooleanDifference(piece, manual, tolerance);
                                if (diff != null && diff.Length > 0)
                                {
                                    nextPieces.AddRange(
                                        diff.Where(c => c.IsClosed &&
                                            (AreaMassProperties.Compute(c)?.Area ?? 0) > 10));
                                }
                                else
                                {
                                    // Unlike the first branch, a failed difference here keeps the
                                    // piece, since a partial overlap should not delete the whole
                                    // plot.
                                    nextPieces.Add(piece); // Diff failed, keep original
                                }
                            }
                            else
                            {
                                // Manual doesn't affect this piece - keep original
                                nextPieces.Add(piece);
                            }
                        }
                    }

                    // When every piece has been consumed, the remaining manual plots cannot affect
                    // this generated plot, so the loop stops early.
                    pieces = nextPieces;
                    if (pieces.Count == 0)
                        break;
                }

                // The result carries no link back to the generated plot a piece came from, and its
                // order follows the input order of the generated plots.
                adjusted.AddRange(pieces);
            }

            return adjusted;
        }

        #endregion

        #region UI and Visualization

        /// <summary>
        /// The output mode picks one path only. Conduit mode is a preview that changes no document
        /// geometry.
        /// </summary>
        private void ApplyResults(RhinoDoc doc, SuperplotResult[] results)
        {
            PanelLogger.LogInfo($"SmartPlotsSystem: ApplyResults called with {results.Length} results, OutputMode={OutputMode}");
            // This count runs over every result before any branching, so it includes plots that
            // may later be filtered out during document creation.
            int totalPlots = results.Sum(r => r.Plots.Count);
            PanelLogger.LogInfo($"SmartPlotsSystem: Total plots across all results: {totalPlots}");

            if (OutputMode == PlotOutputMode.Preview)
            {
                ApplyResultsToConduit(results);
                return;
            }

            // Document mode - create actual plot geometry in model
            ApplyResultsToDocument(doc, results);
        }

        /// <summary>
        /// Constrói parâmetros herdados do superplot para exibição no conduit.
        /// Garante coerência entre geometria e renderização 3D.
        /// </summary>
        private Dictionary<string, object> BuildInheritedParamsForConduit(Guid superplotId, Urban.Services.UrbanMetrics? metrics)
        {
            // A fresh dictionary is built on each call, so the caller may add keys to it without
            // touching the stored preset data.
            var inheritedParams = new Dictionary<string, object>();
            
            // 1. Herdar do superplot
            var superplotData = SemanticContext.Instance.GetPresetData(superplotId, "urban", "2d");
            if (superplotData?.Params != null)
            {
                foreach (var kvp in superplotData.Params)
                {
                    // The superplot's name and priority are copied, and so is every key that is
                    // not a standard plot parameter. Standard plot parameters are left out so each
                    // plot computes its own.
                    if (kvp.Key == "name" || kvp.Key == "priority" || 
                        !IsStandardPlotParam(kvp.Key))
                    {
                        inheritedParams[kvp.Key] = kvp.Value;
                    }
                }
            }
            
            // 2. Adicionar métricas urbanas (obrigatórias para conduit)
            if (metrics != null)
            {
                // Metrics overwrite any same-named superplot parameter, because they describe this
                // plot rather than the parent.
                inheritedParams["compactness"] = metrics.Compactness;
                inheritedParams["aspect_ratio"] = metrics.AspectRatio;
                inheritedParams["orientation"] = metrics.Orientation.ToString();
                inheritedParams["position"] = metrics.Position.ToString();
                inheritedParams["accessibility_score"] = metrics.AccessibilityScore;
                inheritedParams["frontage_length"] = metrics.Frontage;
                inheritedParams["neighbor_count"] = metrics.NeighborCount;
                
                // 3. Aplicar regras de zoneamento
                if (metrics.Position == Urban.Services.PlotPosition.Corner)
                {
                    // A setback given on the superplot takes precedence. The 7.0 default for
                    // corner plots and the 5.0 default for mid-block plots apply only when none is
                    // given.
                    if (!inheritedParams.ContainsKey("setback_front"))
                        inheritedParams["setback_front"] = 7.0;
                }
                else if (metrics.Position == Urban.Services.PlotPosition.MidBlock)
                {
                    if (!inheritedParams.ContainsKey("setback_front"))
                        inheritedParams["setback_front"] = 5.0;
                }
            }
            
            // Verificar se temos parâmetros mínimos para renderização
            // Se não tiver tipologia específica, retornar vazio (será tratado fora)
            bool hasMinimalParams = new[] { "shape", "typology_id", "levels", "min_level", "max_level", "apt_width", "unit_height" }
                .Any(k => inheritedParams.ContainsKey(k) && !string.IsNullOrEmpty(inheritedParams[k]?.ToString()));
            
            // An empty dictionary tells the caller that no typology could be derived. The caller
            // then tries the parent superplot. Metrics alone never make the result non-empty.
            return hasMinimalParams ? inheritedParams : new Dictionary<string, object>();
        }
        
        /// <summary>
        /// Pushes visualization data to the conduit (non-destructive preview).
        /// </summary>
        private void ApplyResultsToConduit(SuperplotResult[] results)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Track which superplot IDs are currently being processed
            var currentSuperplotIds = new HashSet<Guid>(results.Select(r => r.SuperplotId));

            // Get the current Rhino document
            var doc = RhinoDoc.ActiveDoc;

            // Clear superplots that no longer exist OR were converted to axes/roads (track-only behavior)
            lock (_stateLock)
            {
                // Clearing is deferred into a list because the tracked set cannot be changed while
                // it is being enumerated.
                var deletedSuperplotIds = new List<Guid>();
                // Only ids from earlier runs that are absent now are checked. Current ids are left
                // in place because they are about to be overwritten.
                foreach (var existingId in _lastProcessedSuperplotIds)
                {
                    // Skip Guid.Empty (standalone manual plots group)
                    if (existingId == Guid.Empty) continue;

                    // Check if this superplot was in the last batch but not in current batch
                    if (!currentSuperplotIds.Contains(existingId))
                    {
                        // Check if object still exists in document
                        var object_ = doc?.Objects.FindId(existingId);
                        // A missing document also lands here, since the lookup becomes null and
                        // every stale id is then treated as deleted.
                        if (object_ == null)
                        {
                            // Object was deleted - clear from conduit
                            SmartPlotsConduit.Instance.ClearPlotsForSuperplot(existingId);
                            deletedSuperplotIds.Add(existingId);
                        }
                        else
                        {
                            // Object exists but is no longer a superplot (e.g., converted to AXIS_C or ROAD_PATH)
                            var presetData = SemanticContext.Instance.GetPresetData(existingId, "urban", "2d");
                            // The object still exists but no longer carries the superplots preset,
                            // so its old preview would linger unless it is cleared here.
                            if (presetData == null || presetData.PresetId != "superplots")
                            {
                                SmartPlotsConduit.Instance.ClearPlotsForSuperplot(existingId);
                                deletedSuperplotIds.Add(existingId);
                            }
                        }
                    }
                }

                // Remove deleted superplot IDs from tracking
                if (deletedSuperplotIds.Count > 0)
                {
                    PanelLogger.LogInfo($"SmartPlotsSystem: Cleared conduit for {deletedSuperplotIds.Count} deleted superplots");
                    foreach (var deletedId in deletedSuperplotIds)
                    {
                        _lastProcessedSuperplotIds.Remove(deletedId);
                    }
                }
            }

            int totalPlots = 0;
            // Colours are assigned by position in the result array, so a superplot's colour can
            // change when the set or order of results changes. Colours repeat once the palette is
            // exhausted.
            int colorIndex = 0;

            foreach (var res in results)
            {
                // Build display items with parameters per plot
                // Cor da paleta por superplote (ciclo pela paleta)
                var superplotColor = SmartPlotsConduit.SuperplotPalette[colorIndex % SmartPlotsConduit.SuperplotPalette.Length];
                colorIndex++;
                
                var displayItems = res.Plots.Select(p =>
                {
                    // Tentar obter parâmetros herdados do preset original do plot (se existir)
                    // Caso contrário, construir parâmetros padrão baseados na hierarquia
                    Dictionary<string, object> presetParams;

                    // A plot with its own object id first uses that object's preset. It falls back
                    // to the parent superplot only when its own preset gives no renderable
                    // parameters.
                    if (p.ObjectId != Guid.Empty)
                    {
                        // Plot tem preset específico - usar seus params
                        presetParams = BuildInheritedParamsForConduit(p.ObjectId, p.Metrics);
                        if (presetParams.Count == 0)
                        {
                            // Fallback: usar params do superplot pai
                            presetParams = BuildInheritedParamsForConduit(res.SuperplotId, p.Metrics);
                        }
                    }
                    else
                    {
                        // Sub-lote gerado - usar params herdados do superplot + calibração de zoneamento
                        presetParams = BuildInheritedParamsForConduit(res.SuperplotId, p.Metrics);
                    }
                    
                    // Adicionar criterio de acesso se disponivel (para hard corners)
                    if (p.NearestRoadHalfWidth > 0)
                    {
                        // The half-width is added after the empty check, so a plot with no
                        // typology can still leave here with a single key.
                        presetParams["nearest_road_half_width"] = p.NearestRoadHalfWidth;
                    }
                    
                    // The front edge is duplicated so the conduit does not share a mutable curve
                    // with the result.
                    return new SmartPlotsConduit.PlotDisplayItem
                    {
                        Geometry = p.Geometry,
                        Metrics = p.Metrics,
                        DisplayColor = superplotColor,
                        PresetParameters = presetParams,
                        SourceSuperplotId = res.SuperplotId,
                        FrontEdge = p.FrontEdge?.DuplicateCurve()
                    };
                }).ToList();

                // The conduit replaces the plots per superplot id, so only this superplot's
                // previous preview is discarded.
                totalPlots += displayItems.Count;
                PanelLogger.LogInfo($"SmartPlotsSystem: Updating conduit for superplot {res.SuperplotId:N} with {displayItems.Count} plots");

                // Clear existing plots for this specific superplot only, then add new ones
                // This ensures each superplot maintains its own isolated visualization
                SmartPlotsConduit.Instance.SetPlotsForSuperplot(res.SuperplotId, displayItems);

                // Store aggregate metrics for real-time UI display
                // Calcular centroid do superplote para displays do lado da viewport
                var plotCentroids = res.Plots
                    .Select(p => AreaMassProperties.Compute(p.Geometry)?.Centroid ?? Point3d.Origin)
                    .Where(c => c != Point3d.Origin)
                    .ToList();
                // This is an unweighted average of plot centroids. For centroids (0,0,0) and
                // (10,0,0) it gives (5,0,0) whatever the plot areas. Centroids at the exact origin
                // are dropped as failed computations.
                var superplotCentroid = plotCentroids.Count > 0
                    ? new Point3d(
                        plotCentroids.Average(c => c.X),
                        plotCentroids.Average(c => c.Y),
                        plotCentroids.Average(c => c.Z))
                    : Point3d.Origin;

                // The aggregate metrics are keyed by superplot, so the viewport labels follow each
                // superplot independently.
                SmartPlotsConduit.Instance.SetSuperplotAggregateMetrics(res.SuperplotId, new SmartPlotsConduit.SuperplotAggregateMetrics
                {
                    GrainIndex = res.GrainIndex,
                    AvgFrontageWidth = res.AvgFrontageWidth,
                    FrontageDensity = res.FrontageDensity,
                    EyesOnStreetRatio = res.EyesOnStreetRatio,
                    SpatialCoherence = res.SpatialCoherence,
                    TotalRoadLengthM = res.TotalRoadLengthM,
                    NetworkDensity = res.NetworkDensity,
                    IntersectionCount = res.IntersectionCount,
                    IntersectionDensity = res.IntersectionDensity,
                    PermeabilityIndex = res.PermeabilityIndex,
                    Centroid = superplotCentroid
                });

                // Pass subdivision lines for incremental creation
                SmartPlotsConduit.Instance.SetSubdivisionLines(res.SuperplotId, res.SubdivisionLines.Count > 0 ? res.SubdivisionLines : null);

                // Pass road lanes for 3D visualization (axis + block gap rects)
                if (res.RoadLanes.Count > 0)
                    SmartPlotsConduit.Instance.SetRoadLanes(res.SuperplotId, res.RoadLanes);
                else
                    SmartPlotsConduit.Instance.ClearRoadLanes(res.SuperplotId);

                // Pass junction patches for 3D visualization (intersection blocks projecting road edges)
                if (res.JunctionPatches.Count > 0)
                    SmartPlotsConduit.Instance.SetJunctionPatches(res.SuperplotId, res.JunctionPatches);
                else
                    SmartPlotsConduit.Instance.ClearJunctionPatches(res.SuperplotId);

                // Populate dependency graph cache with current state
                // This ensures subsequent setback change operations can find correct normals
                _dependencyGraph.ClearRoadAdjacencyForSuperplot(res.SuperplotId);

                // Register road adjacency so inner plots adjacent to highway boundaries are detected
                RhinoApp.WriteLine($"SmartPlotsSystem: ApplyResultsToConduit - registering {res.RoadIds.Count} roads for superplot {res.SuperplotId:N}");
                // Adjacency is cleared first and then re-registered, so roads removed since the
                // last run no longer point at this superplot.
                foreach (var roadId in res.RoadIds)
                {
                    _dependencyGraph.RegisterRoadSuperplotAdjacency(roadId, res.SuperplotId);
                    RhinoApp.WriteLine($"  - Registered road {roadId:N} -> superplot {res.SuperplotId:N}");
                }

                // Area and normal hashes are passed as null, so only the boundary hash is
                // refreshed here.
                _dependencyGraph.UpdateCache(
                    superplotId: res.SuperplotId,
                    boundaryHash: res.BoundaryHash,
                    boundaryArea: null,
                    boundaryNormalHash: null
                );
            }

            // Process standalone manual plots that are not part of any superplot result
            var processedPlotIds = new HashSet<Guid>();
            foreach (var superplotResult in results)
            {
                foreach (var plot in superplotResult.Plots)
                {
                    // Excluding the superplot's own id keeps a superplot outline from being
                    // treated as a manual plot that was already handled.
                    if (plot.ObjectId != Guid.Empty && plot.ObjectId != superplotResult.SuperplotId)
                    {
                        processedPlotIds.Add(plot.ObjectId);
                    }
                }
            }

            var standaloneDisplayItems = new List<SmartPlotsConduit.PlotDisplayItem>();

            if (doc != null)
            {
                var allPlotIds = SemanticContext.Instance.FindObjectsByPreset("urban", "plots", "2d");

                // Plots produced by the generators are excluded, so only hand-drawn plots can
                // become standalone items.
                var validStandalonePlotIds = allPlotIds
                    .Where(plotId =>
                    {
                        var data = SemanticContext.Instance.GetPresetData(plotId, "urban", "2d");
                        if (data?.PresetId != "plots")
                            return false;
                        var generatedBy = data.Meta?.GeneratedBy?.System;
                        return generatedBy != "smart_plots" && generatedBy != "plot_division";
                    })
                    .ToList();

                var tolerance = doc.ModelAbsoluteTolerance;
                // This converts metres into model units for the metrics calculation.
                var unitScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

                foreach (var plotId in validStandalonePlotIds)
                {
                    // Manual plots already shown inside a superplot result are skipped, so each
                    // one is drawn only once.
                    if (processedPlotIds.Contains(plotId))
                        continue;

                    var obj = doc.Objects.FindId(plotId);
                    // Open or non-curve geometry cannot form a plot and is skipped silently.
                    if (obj?.Geometry is not Curve curve || !curve.IsClosed)
                        continue;

                    try
                    {
                        // Empty neighbour and road lists are passed, so the neighbour count and
                        // any road-derived metrics reflect an isolated plot.
                        var manualMetrics = UrbanContext.Instance.CalculateMetrics(
                            curve,
                            new List<Curve>(),
                            new List<Guid>(),
                            tolerance,
                            unitScale,
                            null);

                        // Use existing params if available; only apply defaults when neither typology nor shape was assigned
                        var existingData = SemanticContext.Instance.GetPresetData(plotId, "urban", "2d");
                        // The stored parameters are copied, so the metrics written below never
                        // change the preset data.
                        var displayParams = existingData?.Params != null
                            ? new Dictionary<string, object>(existingData.Params)
                            : new Dictionary<string, object>();

                        displayParams["compactness"] = manualMetrics.Compactness;
                        displayParams["aspect_ratio"] = manualMetrics.AspectRatio;
                        displayParams["orientation"] = manualMetrics.Orientation.ToString();
                        displayParams["position"] = manualMetrics.Position.ToString();
                        displayParams["accessibility_score"] = manualMetrics.AccessibilityScore;
                        displayParams["frontage_length"] = manualMetrics.Frontage;
                        displayParams["neighbor_count"] = manualMetrics.NeighborCount;

                        // Defaults apply only when both the typology and the shape are missing. A
                        // plot that has a shape but no typology keeps its own values and gets no
                        // typology.
                        if (!displayParams.TryGetValue("typology_id", out var tid) || string.IsNullOrEmpty(tid?.ToString()))
                        {
                            // Apply defaults only when this plot has no typology assigned yet
                            if (!displayParams.TryGetValue("shape", out var shp) || string.IsNullOrEmpty(shp?.ToString()))
                            {
                                displayParams["typology_id"] = "U_HD";
                                displayParams["shape"] = "U";
                                displayParams["unit_height"] = 3.0;
                                displayParams["min_level"] = 7;
                                displayParams["max_level"] = 12;
                                displayParams["levels"] = 7;
                                displayParams["apt_width"] = 3.5;
                                displayParams["plot_coverage"] = 0.6;
                                displayParams["opening_side"] = "longest";
                            }
                        }

                        standaloneDisplayItems.Add(new SmartPlotsConduit.PlotDisplayItem
                        {
                            Geometry = curve,
                            Metrics = manualMetrics,
                            DisplayColor = System.Drawing.Color.FromArgb(180, 0, 200, 255), // Cor ciano forte para plots manuais
                            PresetParameters = displayParams,
                            SourceSuperplotId = Guid.Empty  // Standalone plot
                        });
                        PanelLogger.LogInfo($"SmartPlotsSystem: Found standalone manual plot {plotId:N} (not in any superplot)");
                    }
                    catch (Exception ex)
                    {
                        PanelLogger.LogWarn($"SmartPlotsSystem: Error processing standalone plot {plotId:N}: {ex.Message}");
                    }
                }
            }

            if (standaloneDisplayItems.Count > 0)
            {
                PanelLogger.LogInfo($"SmartPlotsSystem: Adding {standaloneDisplayItems.Count} standalone manual plots to conduit");
                // Standalone plots share the Guid.Empty slot in the conduit. The deletion sweep
                // above skips that slot, and it is handled here instead.
                SmartPlotsConduit.Instance.SetPlotsForSuperplot(Guid.Empty, standaloneDisplayItems);
                totalPlots += standaloneDisplayItems.Count;
                // Guid.Empty is tracked only when it has items, so the empty branch below clears
                // it only if the previous run drew standalone plots.
                currentSuperplotIds.Add(Guid.Empty);
            }
            else
            {
                // Clear old standalone plots if none found
                lock (_stateLock)
                {
                    // When no standalone plots exist, Guid.Empty stays in the tracked set after
                    // being cleared. Later runs therefore clear it again, which does no harm.
                    if (_lastProcessedSuperplotIds.Contains(Guid.Empty))
                    {
                        SmartPlotsConduit.Instance.ClearPlotsForSuperplot(Guid.Empty);
                        PanelLogger.LogInfo("SmartPlotsSystem: Cleared standalone plots (none found)");
                    }
                }
            }

            // Update all tracked superplot IDs to include all current superplots
            lock (_stateLock)
            {
                // Ids are only added here. Removal happens in the sweep at the start of each run.
                foreach (var id in currentSuperplotIds)
                {
                    _lastProcessedSuperplotIds.Add(id);
                }
                _previewPlotCount = totalPlots;
            }

            // Enable conduit visualization unless disabled
            if (!_parameters.TryGetValue("show_conduit", out var showConduit) || showConduit != "false")
            {
                // The conduit is on by default. Only the exact string "false" disables it.
                SmartPlotsConduit.Instance.SafeEnable();
            }

            // Apply visibility toggle state from parameters to conduit
            if (_parameters.TryGetValue("plot_visualization_visible", out var visValue) && !string.IsNullOrEmpty(visValue))
            {
                // The list is comma separated with entries trimmed and empty entries dropped. An
                // absent or empty value leaves the previous visibility setting unchanged.
                var visibleAttrs = visValue.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
                SmartPlotsConduit.Instance.SetVisibleAttributes(visibleAttrs);
            }

            PanelLogger.LogInfo($"SmartPlotsSystem: Triggering viewport redraw for {totalPlots} plots");
            // The redraw runs after the counts and lock updates, so the frame shows the complete
            // state.
            RhinoDoc.ActiveDoc?.Views.Redraw();
            sw.Stop();
            PanelLogger.LogInfo($"SmartPlotsSystem: ApplyResultsToConduit completed - {totalPlots} plots pushed to conduit in {sw.ElapsedMilliseconds}ms");
        }
        #endregion
    }
}
