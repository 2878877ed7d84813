/*
 * Translates panel requests into calls on the shared systems orchestrator and on the
 * SmartPlotsSystem registered as "plot_division", and returns response objects rather than
 * throwing: each public handler logs any exception it catches and reports it as Success=false with
 * the message. Generic handlers list, update and re-run any system by id, while the plot handlers
 * bake, compute metrics and cluster. Conduit and document work is marshalled to the UI thread, and
 * the block bake awaits completion sources so its stages run in order. Conduit line and hatch
 * styles are read from and saved to the document through nested transfer types.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Systems.Services;
using Normero.Features.Systems.Visualization;
using Normero.Features.Systems.Implementations;
using Normero.Features.Systems.Core;
using Normero.Features.Urban.Services;
using Rhino;
using Normero.Adapter.Rhino.Infrastructure;
using Normero.Features.Semantic.Contracts;
using Normero.Features.Semantic.Core;
using Normero.Core.Domain.Models;

namespace Normero.Features.Systems.Handlers
{
    /// <summary>
    /// Its only state is the orchestrator reference, so instances are interchangeable; system state
    /// lives behind the orchestrator and the conduit singletons.
    /// </summary>
    public class SystemsHandler
    {
        /// <summary>
        /// Taken from the orchestrator's shared Instance, so every handler instance reads and
        /// changes the same registered systems.
        /// </summary>
        private readonly SystemsOrchestrator _orchestrator;

        public SystemsHandler()
        {
            _orchestrator = SystemsOrchestrator.Instance;
        }

        /// <summary>
        /// Each public entry point pairs with a private worker. This one delegates to
        /// HandleUpdateSystemAsync and turns any exception into a failed response that carries the
        /// exception message, including one thrown by an awaited enable, disable or parameter
        /// update.
        /// </summary>
        public async Task<SystemsBaseResponse> HandleUpdateSystemRequestAsync(UpdateSystemRequest request)
        {
            try
            {
                return await HandleUpdateSystemAsync(request);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SystemsHandler: Error handling update request: {ex.Message}");
                return new SystemsBaseResponse { Success = false, Error = ex.Message };
            }
        }


        /// <summary>
        /// Building the list is synchronous, so the result is wrapped with Task.FromResult, and the
        /// catch covers any exception raised while the list is built.
        /// </summary>
        public Task<ListSystemsResponse> HandleListSystemsRequestAsync(ListSystemsRequest request)
        {
            try
            {
                return Task.FromResult(HandleListSystems());
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SystemsHandler: Error handling list request: {ex.Message}");
                return Task.FromResult(new ListSystemsResponse { Success = false, Error = ex.Message });
            }
        }

        /// <summary>
        /// Wrapped the same way as the update handler, but it delegates to
        /// HandleRefreshSystemAsync, which re-executes the system.
        /// </summary>
        public async Task<SystemsBaseResponse> HandleRefreshSystemRequestAsync(UpdateSystemRequest request)
        {
            try
            {
                return await HandleRefreshSystemAsync(request);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SystemsHandler: Error handling refresh request: {ex.Message}");
                return new SystemsBaseResponse { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Builds one SystemStatusInfo per registered system by combining its static Definition
        /// with the live GetStatus snapshot, so the panel sees both the declared parameters and
        /// their current values.
        /// </summary>
        private ListSystemsResponse HandleListSystems()
        {
            var systems = _orchestrator.GetAllRegisteredSystems();

            var systemInfos = systems.Select(s =>
            {
                // Status is fetched once per system, so every parameter of that system is read
                // from the same snapshot.
                var status = s.GetStatus();
                // Each parameter takes the runtime value when the status dictionary holds its key
                // and falls back to the declared Default otherwise. For example, a key absent from
                // status.Parameters with Default 10 is reported with Value 10.
                var parameters = s.Definition.Parameters.Select(p => new SystemParameter
                {
                    Key = p.Key,
                    Name = p.Name,
                    Type = p.Type,
                    Default = p.Default,
                    Value = status.Parameters.TryGetValue(p.Key, out var v) ? v : p.Default, // Use runtime value from status
                    Units = p.Units
                }).ToList();

                return new SystemStatusInfo
                {
                    Id = s.Definition.Id,
                    Name = s.Definition.Name,
                    Description = s.Definition.Description,
                    Enabled = status.Enabled,
                    GeneratedCount = status.GeneratedCount,
                    Parameters = parameters
                };
            }).ToList();

            return new ListSystemsResponse
            {
                Success = true,
                Systems = systemInfos
            };
        }

        /// <summary>
        /// Applies an update in a fixed order: look up the system, change its enabled state if
        /// asked, then apply parameter values. If a parameter update throws, the enabled change and
        /// any earlier parameters stay applied, and the public wrapper reports failure.
        /// </summary>
        private async Task<SystemsBaseResponse> HandleUpdateSystemAsync(UpdateSystemRequest request)
        {
            PanelLogger.LogInfo($"SystemsHandler: Received update request for system '{request.SystemId}' (Enabled={request.Enabled}, Operation={request.Operation})");

            var system = _orchestrator.GetSystem(request.SystemId);
            // An unknown id returns a failed response without touching any system.
            if (system == null)
            {
                PanelLogger.LogError($"SystemsHandler: System not found: {request.SystemId}");
                return new SystemsBaseResponse
                {
                    Success = false,
                    Error = $"System not found: {request.SystemId}"
                };
            }

            // The explicit Enabled flag takes precedence over Operation, so Enabled=false with
            // Operation "Enable" disables the system. Operation is consulted only when Enabled is
            // null.
            bool? shouldEnable = request.Enabled;
            if (shouldEnable == null && !string.IsNullOrEmpty(request.Operation))
            {
                // Only Enable and Disable affect the state. Any other operation, or text that does
                // not parse, leaves shouldEnable null, so no enable or disable call is made.
                var op = ParseOperation(request.Operation);
                if (op == SystemOperation.Enable) shouldEnable = true;
                else if (op == SystemOperation.Disable) shouldEnable = false;
            }

            // When neither input yields a value, the enabled state is left unchanged, and the
            // request can still carry parameter updates.
            if (shouldEnable.HasValue)
            {
                PanelLogger.LogInfo($"SystemsHandler: {(shouldEnable.Value ? "Enabling" : "Disabling")} system '{request.SystemId}'");
                if (shouldEnable.Value)
                {
                    // Enabling and disabling go through the orchestrator by id rather than through
                    // the looked-up system object.
                    await _orchestrator.EnableSystemAsync(request.SystemId);
                }
                else
                {
                    await _orchestrator.DisableSystemAsync(request.SystemId);
                }
            }

            // Parameters are applied whether or not the system ended up enabled, one key at a time
            // in the request's enumeration order.
            if (request.Parameters != null)
            {
                foreach (var param in request.Parameters)
                {
                    system.UpdateParameter(param.Key, param.Value);
                }
            }

            return new SystemsBaseResponse
            {
                Success = true,
                Message = "System updated successfully"
            };
        }

        /// <summary>
        /// Parses case-insensitively, so "enable", "Enable" and "ENABLE" all give
        /// SystemOperation.Enable. Null, empty or unmatched text yields null instead of throwing.
        /// </summary>
        private static SystemOperation? ParseOperation(string operation) =>
            string.IsNullOrEmpty(operation) ? null :
            Enum.TryParse<SystemOperation>(operation, ignoreCase: true, out var op) ? op : null;

        /// <summary>
        /// Re-runs the system by calling ExecuteAsync directly. Unlike the bake handlers, it makes
        /// no enabled check, and it uses no field of the request other than SystemId.
        /// </summary>
        private async Task<SystemsBaseResponse> HandleRefreshSystemAsync(UpdateSystemRequest request)
        {
            var system = _orchestrator.GetSystem(request.SystemId);
            if (system == null)
            {
                return new SystemsBaseResponse
                {
                    Success = false,
                    Error = $"System not found: {request.SystemId}"
                };
            }

            // ExecuteAsync is awaited, so its exceptions reach the wrapper's catch and become a
            // failed response.
            await system.ExecuteAsync();

            return new SystemsBaseResponse
            {
                Success = true,
                Message = "System refreshed successfully"
            };
        }

        /// <summary>
        /// Bakes plots into the Rhino document, then recomputes their metrics.
        /// </summary>
        public async Task<BakePlotsResponse> HandleBakePlotsAsync(BakePlotsRequest request)
        {
            try
            {
                // The as-cast yields null both when nothing is registered under "plot_division"
                // and when the registered system is not a SmartPlotsSystem; both cases give the
                // same not-found error.
                var system = _orchestrator.GetSystem("plot_division") as SmartPlotsSystem;
                if (system == null)
                {
                    return new BakePlotsResponse
                    {
                        Success = false,
                        Error = "Plot division system not found"
                    };
                }

                // Check if system is enabled
                if (!system.IsEnabled)
                {
                    return new BakePlotsResponse
                    {
                        Success = false,
                        Error = "Plot division system is not enabled"
                    };
                }

                // Metrics are recomputed only after the bake has finished, so they reflect the
                // plots after baking. An exception in either step lands in the catch below.
                await system.BakePlotsAsync();
                // Re-compute metrics for baked plots
                await system.ComputeMetricsForExistingPlotsAsync();

                return new BakePlotsResponse
                {
                    Success = true,
                    Message = "Plots baked successfully"
                };
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SystemsHandler: Error baking plots: {ex.Message}");
                return new BakePlotsResponse
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Bakes road lane edge curves to the "Smart Plots::Roads" layer.
        /// </summary>
        public async Task<BakeRoadsResponse> HandleBakeRoadsAsync(BakeRoadsRequest request)
        {
            try
            {
                var system = _orchestrator.GetSystem("plot_division") as SmartPlotsSystem;
                if (system == null)
                {
                    return new BakeRoadsResponse
                    {
                        Success = false,
                        Error = "Plot division system not found"
                    };
                }

                // A bake request for a disabled system is refused before any geometry is written.
                if (!system.IsEnabled)
                {
                    return new BakeRoadsResponse
                    {
                        Success = false,
                        Error = "Plot division system is not enabled"
                    };
                }

                // The returned count is the number of lane edge curves baked, and it is echoed in
                // both BakedLaneCount and the message.
                int baked = await system.BakeRoadsAsync();

                return new BakeRoadsResponse
                {
                    Success = true,
                    BakedLaneCount = baked,
                    Message = $"{baked} lane edge curves baked to 'Smart Plots::Roads'"
                };
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SystemsHandler: Error baking roads: {ex.Message}");
                return new BakeRoadsResponse
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Bakes all previewed building blocks to the Rhino document with metadata,
        /// bakes plots and writes their metrics to the document.
        /// </summary>
        public async Task<BakeBlocksResponse> HandleBakeBlocksAsync(BakeBlocksRequest request)
        {
            // Runs in four ordered stages: snapshot preview blocks and plot metrics on the UI
            // thread, batch-bake the valid blocks, bake plots and recompute their metrics, then on
            // the UI thread clear the block preview and write metrics onto plot objects. The
            // metrics written in the last stage come from the first-stage snapshot, which is taken
            // before plots are baked.
            try
            {
                // Read the preview blocks from the conduit
                IReadOnlyList<Visualization.BlockDisplayItem> blocks = Array.Empty<Visualization.BlockDisplayItem>();
                // Both locals are initialized so they are definitely assigned before the lambda
                // captures them. The UI-thread callback replaces both before the await below
                // returns successfully.
                Dictionary<Guid, PlotComputeMetrics> plotMetrics = new Dictionary<Guid, PlotComputeMetrics>();
                
                // Take blocks and plot metrics - call on UI thread and wait
                var collectTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                
                // RunContinuationsAsynchronously keeps the code after the await from running
                // inline inside SetResult on the UI thread. SetException makes the await rethrow,
                // so a conduit failure goes to the outer catch.
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    try
                    {
                        blocks = SmartBlocksConduit.Instance.TakeBlocksForBake();
                        plotMetrics = SmartPlotsConduit.Instance.GetComputeMetricsSnapshot();
                        collectTcs.SetResult(true);
                    }
                    catch (Exception ex)
                    {
                        collectTcs.SetException(ex);
                    }
                }));
                
                // Wait for UI thread operation to complete
                await collectTcs.Task;

                PanelLogger.LogInfo($"SystemsHandler: BakeBlocks collected {blocks.Count} blocks from conduit");

                // With nothing to bake, the method returns success at once: plots are not baked,
                // the block conduit is not cleared and no metrics are written.
                if (blocks.Count == 0)
                {
                    return new BakeBlocksResponse
                    {
                        Success = true,
                        BakedCount = 0,
                        BakedPlotsCount = 0
                    };
                }

                // Collect all items (blocks) for batch baking
                var itemsToBake = new List<GeometryWithSemantics>();
                // A single UTC timestamp in round-trip ("o") format is shared by every block in
                // this batch, so their provenance records carry the same time.
                var timestamp = DateTime.UtcNow.ToString("o");

                foreach (var block in blocks)
                {
                    // Null blocks and blocks with missing or invalid geometry are skipped without
                    // logging, so BakedCount counts only the items passed to the batch bake, which
                    // can be fewer than blocks.Count.
                    if (block?.Geometry != null && block.Geometry.IsValid)
                    {
                        // plot_id is an empty string when the block has no source plot, but the
                        // provenance "plot" source is written without that check. The
                        // acoustic_absorption, transmission_loss, rho_sw and embodied_carbon
                        // params are fixed values, the same for every block.
                        itemsToBake.Add(new GeometryWithSemantics
                        {
                            Geometry = block.Geometry,
                            Semantics = new PresetData
                            {
                                PresetId = "buildings",
                                CategoryId = "urban",
                                SubCategory = "3d",
                                Params = new Dictionary<string, object>
                                {
                                    { "plot_id", block.SourcePlotId != Guid.Empty ? block.SourcePlotId.ToString() : "" },
                                    { "unit_index", block.UnitIndex },
                                    { "floor_number", block.FloorNumber },
                                    { "total_floors", block.TotalFloors },
                                    { "footprint_area", block.FootprintArea },
                                    { "acoustic_absorption", 0.10 },
                                    { "transmission_loss", 15.0 },
                                    { "rho_sw", 0.35 },
                                    { "embodied_carbon", 0.0 }
                                },
                                Meta = new PresetMetadata
                                {
                                    GeneratedBy = new SystemProvenance
                                    {
                                        System = block.IsManual ? "smart_plots_manual_detect" : "smart_plots_blocks",
                                        Version = "1.0",
                                        ComputedAt = timestamp,
                                        Sources = new Dictionary<string, object>
                                        {
                                            { "plot", block.SourcePlotId.ToString() } // Plot dependency for regeneration
                                        }
                                    }
                                }
                            }
                        });
                    }
                }

                // Wrap in SuppressEvents to prevent document events from triggering invalidation
                using (SystemsOrchestrator.Instance.SuppressEvents())
                {
                    // Because the bake runs inside a using scope, the event suppression is
                    // released whether the batch bake completes or throws.
                    await Normero.Adapter.Rhino.Infrastructure.AdapterLocator.DocumentState.BakeGeometryBatchAsync(itemsToBake);
                }

                // Bake plots if plot division is enabled
                int bakedPlotsCount = 0;
                // Plot baking here is conditional and non-fatal, unlike in the standalone bake
                // handler. A missing or disabled plot system is skipped, and a failure is logged
                // as a warning while the already-baked blocks stay in place.
                var plotSystem = _orchestrator.GetSystem("plot_division") as SmartPlotsSystem;
                if (plotSystem != null && plotSystem.IsEnabled)
                {
                    try
                    {
                        await plotSystem.BakePlotsAsync();
                        // Re-compute metrics for baked plots
                        await plotSystem.ComputeMetricsForExistingPlotsAsync();
                        // The reported count is the number of entries in the first-stage metrics
                        // snapshot, not a count returned by the bake.
                        bakedPlotsCount = plotMetrics.Count;
                    }
                    catch (Exception plotEx)
                    {
                        PanelLogger.LogWarn($"SystemsHandler: Plot bake during block bake failed (non-fatal): {plotEx.Message}");
                    }
                }

                // Call UI operations first, then await completion
                var finalizeTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                // This second UI-thread stage runs only after both bakes have been awaited, so the
                // document lookups below see their results.
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    try
                    {
                        // Clear conduit preview before disabling
                        var doc = RhinoDoc.ActiveDoc;
                        // The preview is cleared and the conduit disabled even when there is no
                        // active document.
                        SmartBlocksConduit.Instance.ClearAll();
                        SmartBlocksConduit.Instance.SafeDisable();

                        if (doc != null)
                        {
                            // Suppress DocumentModified events while writing metadata
                            using (AdapterLocator.DocumentState.BeginBulkWrite())
                            {
                                // Write plot metrics for baked plots
                                foreach (var (plotId, plotMetric) in plotMetrics)
                                {
                                    // Empty ids are skipped, and ids that do not resolve to a
                                    // document object are passed over without error.
                                    if (plotId == Guid.Empty) continue;

                                    var obj = doc.Objects.FindId(plotId);
                                    if (obj != null)
                                    {
                                        var metricsDictionary = plotMetric.ToDictionary();
                                        
                                        // Write each metric as separate key-value pair (format: "plot:metricName")
                                        foreach (var kvp in metricsDictionary)
                                        {
                                            // Values are converted with the invariant culture, so
                                            // a metric of 1250.5 becomes "1250.5" in any locale,
                                            // which matches the invariant parse in
                                            // HandleGetPlotMetricsAsync. A null value becomes an
                                            // empty string.
                                            obj.Attributes.SetUserString($"plot:{kvp.Key}", Convert.ToString(kvp.Value, CultureInfo.InvariantCulture) ?? "");
                                        }

                                        // Commit changes to object attributes
                                        obj.CommitChanges();
                                    }
                                }
                                
                                // The redraw happens while the bulk-write scope is still open.
                                doc.Views.Redraw();
                            }
                        }

                        finalizeTcs.SetResult(true);
                    }
                    catch (Exception ex)
                    {
                        finalizeTcs.SetException(ex);
                    }
                }));

                // An exception from the finalize stage is rethrown here, so the handler reports
                // failure with BakedCount 0 even though the blocks were already baked.
                await finalizeTcs.Task;

                // BakedCount is the number of items handed to the batch bake, not the number of
                // preview blocks collected.
                return new BakeBlocksResponse
                {
                    Success = true,
                    BakedCount = itemsToBake.Count,
                    BakedPlotsCount = bakedPlotsCount
                };
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SystemsHandler: Error baking blocks: {ex.Message}");
                return new BakeBlocksResponse
                {
                    Success = false,
                    Error = ex.Message,
                    BakedCount = 0
                };
            }
        }

        /// <summary>
        /// Clears block preview without baking (opposite of BakeBlocks).
        /// </summary>
        public Task<ClearPlotPreviewResponse> HandleClearPlotPreviewAsync(ClearPlotPreviewRequest request)
        {
            try
            {
                // Clear building block preview, then disable the conduit
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    // Runs the same clear-and-disable pair as the finalize stage of the block
                    // bake, but bakes nothing and writes no metrics.
                    SmartBlocksConduit.Instance.ClearAll();
                    SmartBlocksConduit.Instance.SafeDisable();
                    var doc = RhinoDoc.ActiveDoc;
                    // A null active document skips only the redraw.
                    doc?.Views.Redraw();
                }));
                // Unlike the block bake handler, this one awaits no completion source, so this
                // response is built without waiting for the queued action.
                return Task.FromResult(new ClearPlotPreviewResponse
                {
                    Success = true,
                    Message = "Block preview cleared"
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SystemsHandler: Error clearing block preview: {ex.Message}");
                return Task.FromResult(new ClearPlotPreviewResponse
                {
                    Success = false,
                    Error = ex.Message
                });
            }
        }

        /// <summary>
        /// Gets plot metrics for all plots (preview and baked).
        /// </summary>
        public Task<GetPlotMetricsResponse> HandleGetPlotMetricsAsync(GetPlotMetricsRequest request)
        {
            // Merges two sources into one list keyed by plot id string: conduit plots that have
            // computed metrics come first, then document plots with preset urban/plots/2d that are
            // not already listed. The addedPlotIds set makes the conduit entry win when a plot
            // appears in both sources.
            try
            {
                var response = new GetPlotMetricsResponse { Success = true };
                var addedPlotIds = new HashSet<string>();

                // 1) Plots from conduit
                var plots = SmartPlotsConduit.Instance.GetAllPlots();
                foreach (var plot in plots)
                {
                    // A conduit plot without ComputeMetrics is neither listed nor added to
                    // addedPlotIds, so a document object with the same id can still be reported by
                    // the second pass.
                    if (plot.ComputeMetrics != null)
                    {
                        var metricsDict = plot.ComputeMetrics.ToDictionary();
                        if (plot.PresetParameters != null)
                        {
                            // The preset's subType is reported under the key sub_type. Both shape
                            // and sub_type overwrite any metric of the same name.
                            if (plot.PresetParameters.TryGetValue("shape", out var shapeVal) && shapeVal != null)
                                metricsDict["shape"] = shapeVal.ToString();
                            if (plot.PresetParameters.TryGetValue("subType", out var subTypeVal) && subTypeVal != null)
                                metricsDict["sub_type"] = subTypeVal.ToString();
                        }
                        var plotIdStr = plot.PlotId.ToString();
                        addedPlotIds.Add(plotIdStr);
                        response.Plots.Add(new PlotMetricsItem
                        {
                            PlotId = plotIdStr,
                            Metrics = metricsDict
                        });
                    }
                }

                // 2) Plots from document: any urban 2d plot not in conduit
                var doc = RhinoDoc.ActiveDoc;
                if (doc != null)
                {
                    var plotObjectIds = SemanticContext.Instance.FindObjectsByPreset("urban", "plots", "2d");
                    foreach (var objId in plotObjectIds)
                    {
                        var idStr = objId.ToString();
                        if (addedPlotIds.Contains(idStr)) continue;
                        var obj = doc.Objects.FindId(objId);
                        if (obj == null) continue;
                        // A document plot without a non-empty plot:gfa user string is skipped
                        // entirely, even if it holds other plot: keys.
                        var gfa = obj.Attributes.GetUserString("plot:gfa");
                        if (string.IsNullOrEmpty(gfa)) continue;
                        var metrics = new Dictionary<string, object>();
                        var userStrings = obj.Attributes.GetUserStrings();
                        if (userStrings != null)
                        {
                            foreach (string key in userStrings.AllKeys)
                            {
                                if (key != null && key.StartsWith("plot:"))
                                {
                                    // Strips the five-character "plot:" prefix, so "plot:gfa"
                                    // becomes "gfa". A value that parses as an invariant float is
                                    // returned as a double ("1250.5" gives 1250.5); anything else
                                    // is returned as the raw string.
                                    var metricKey = key.Substring(5);
                                    var valueStr = userStrings[key];
                                    if (double.TryParse(valueStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double num))
                                        metrics[metricKey] = num;
                                    else
                                        metrics[metricKey] = valueStr ?? "";
                                }
                            }
                        }
                        // Shape and sub type come from the stored preset, as in the conduit
                        // branch, and overwrite any metric keys named shape or sub_type.
                        var preset = SemanticContext.Instance.GetPresetData(objId, "urban", "2d");
                        if (preset?.Params != null)
                        {
                            if (preset.Params.TryGetValue("shape", out var shapeVal) && shapeVal != null)
                                metrics["shape"] = shapeVal.ToString();
                            if (preset.Params.TryGetValue("subType", out var subTypeVal) && subTypeVal != null)
                                metrics["sub_type"] = subTypeVal.ToString();
                        }
                        // Recording the id also keeps a second occurrence of the same object id
                        // from FindObjectsByPreset out of the list.
                        addedPlotIds.Add(idStr);
                        response.Plots.Add(new PlotMetricsItem
                        {
                            PlotId = idStr,
                            Metrics = metrics
                        });
                    }
                }

                return Task.FromResult(response);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SystemsHandler: Error getting plot metrics: {ex.Message}");
                return Task.FromResult(new GetPlotMetricsResponse
                {
                    Success = false,
                    Error = ex.Message
                });
            }
        }

        /// <summary>
        /// Forces re-computation of plot metrics for all existing plots.
        /// </summary>
        public async Task<ComputePlotMetricsResponse> HandleComputePlotMetricsAsync(ComputePlotMetricsRequest request)
        {
            try
            {
                // Returns the count reported by ComputeMetricsForExistingPlotsAsync; this handler
                // makes no enabled check.
                var system = _orchestrator.GetSystem("plot_division") as SmartPlotsSystem;
                if (system == null)
                {
                    return new ComputePlotMetricsResponse { Success = false, Error = "Smart Plots system not found" };
                }

                return new ComputePlotMetricsResponse { Success = true, UpdatedCount = await system.ComputeMetricsForExistingPlotsAsync() };
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SystemsHandler: Error computing plot metrics: {ex.Message}");
                return new ComputePlotMetricsResponse { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Creates plots from selected 3D Rhino geometry.
        /// </summary>
        public async Task<CreatePlotsFromGeoResponse> HandleCreatePlotsFromGeoAsync(CreatePlotsFromGeoRequest request)
        {
            try
            {
                var system = _orchestrator.GetSystem("plot_division") as SmartPlotsSystem;
                if (system == null)
                {
                    return new CreatePlotsFromGeoResponse { Success = false, Error = "Smart Plots system not found" };
                }

                // A missing ClusterRadius defaults to 5.0, which differs from the 15.0 default
                // used by radius auto-clustering.
                double clusterRadius = request.ClusterRadius ?? 5.0;
                int created = await system.CreatePlotsFromGeometryAsync(clusterRadius);

                // Zero created plots is reported as a failure with a hint to select geometry, not
                // as an empty success.
                if (created == 0)
                {
                    return new CreatePlotsFromGeoResponse
                    {
                        Success = false,
                        Error = "No plots created. Select 3D geometry in the Rhino viewport first."
                    };
                }
                return new CreatePlotsFromGeoResponse
                {
                    Success = true,
                    CreatedCount = created,
                    Message = $"{created} plot(s) created from selected geometry."
                };
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SystemsHandler: Error creating plots from geometry: {ex.Message}");
                return new CreatePlotsFromGeoResponse { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Auto-clusters 3D buildings and creates plots from them.
        /// </summary>
        public async Task<AutoClusterBuildingsResponse> HandleAutoClusterBuildingsAsync(AutoClusterBuildingsRequest request)
        {
            try
            {
                var system = _orchestrator.GetSystem("plot_division") as SmartPlotsSystem;
                if (system == null)
                {
                    return new AutoClusterBuildingsResponse { Success = false, Error = "Smart Plots system not found" };
                }

                // PlotMargin defaults to 1.0 for both clustering modes.
                double margin = request.PlotMargin ?? 1.0;
                SmartPlotsSystem.AutoClusterResult result;

                // A ClusterCurveId that is empty or not a valid Guid falls back to radius
                // clustering instead of failing.
                if (!string.IsNullOrEmpty(request.ClusterCurveId) && Guid.TryParse(request.ClusterCurveId, out var curveGuid))
                {
                    // Cluster from the given curve
                    result = await system.AutoClusterFromCurveAsync(curveGuid, margin);
                }
                else
                {
                    // Radius-based clustering
                    double radius = request.ClusterRadius ?? 15.0;
                    result = await system.AutoClusterBuildingsAsync(radius, margin);
                }

                if (!result.Success)
                {
                    // Failures reported by the system come back through result.Error, and a
                    // generic text is used when that is null.
                    return new AutoClusterBuildingsResponse { Success = false, Error = result.Error ?? "Unknown error" };
                }
                return new AutoClusterBuildingsResponse
                {
                    Success = true,
                    PlotsCreated = result.PlotsCreated,
                    ClustersCreated = result.ClustersCreated,
                    ClusterIds = result.ClusterIds,
                    Message = $"Created {result.PlotsCreated} plot(s) and {result.ClustersCreated} cluster area(s)."
                };
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SystemsHandler: Error auto-clustering buildings: {ex.Message}");
                return new AutoClusterBuildingsResponse { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Nested transfer types for the conduit style endpoints, in which pattern enums travel as
        /// plain ints.
        /// </summary>
        public class GetConduitLineTypesRequest { }

        public class GetConduitLineTypesResponse
        {
            public bool Success { get; set; }
            public string Error { get; set; }
            public Dictionary<string, LaneLineTypeInfo> Styles { get; set; }
            public Dictionary<string, LaneHatchInfo> Hatches { get; set; }
        }

        public class LaneLineTypeInfo
        {
            public int Pattern { get; set; }
            public int Thickness { get; set; }
        }

        public class LaneHatchInfo
        {
            public bool Enabled { get; set; }
            public int Pattern { get; set; }
            /// <summary>
            /// Defaults to 1.0, so an object built without setting Scale still carries a usable
            /// value.
            /// </summary>
            public double Scale { get; set; } = 1.0;
        }

        public Task<GetConduitLineTypesResponse> HandleGetConduitLineTypesAsync(GetConduitLineTypesRequest request)
        {
            try
            {
                ConduitLineTypeSettings.LoadFromDocument();
                var allStyles = ConduitLineTypeSettings.GetAllStyles();
                // Keys compare case-insensitively, so two keys that differ only in case collapse
                // into one entry and the later one wins.
                var styleInfos = new Dictionary<string, LaneLineTypeInfo>(StringComparer.OrdinalIgnoreCase);
                foreach (var kvp in allStyles)
                {
                    // Pattern is sent as the enum's underlying int, which
                    // HandleSetConduitLineTypesAsync casts back after validating it.
                    styleInfos[kvp.Key] = new LaneLineTypeInfo
                    {
                        Pattern = (int)kvp.Value.Pattern,
                        Thickness = kvp.Value.Thickness
                    };
                }
                var allHatches = ConduitLineTypeSettings.GetAllHatchStyles();
                var hatchInfos = new Dictionary<string, LaneHatchInfo>(StringComparer.OrdinalIgnoreCase);
                foreach (var kvp in allHatches)
                {
                    hatchInfos[kvp.Key] = new LaneHatchInfo
                    {
                        Enabled = kvp.Value.Enabled,
                        Pattern = (int)kvp.Value.Pattern,
                        Scale = kvp.Value.Scale
                    };
                }
                return Task.FromResult(new GetConduitLineTypesResponse
                {
                    Success = true,
                    Styles = styleInfos,
                    Hatches = hatchInfos
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SystemsHandler: GetConduitLineTypes failed: {ex.Message}");
                return Task.FromResult(new GetConduitLineTypesResponse { Success = false, Error = ex.Message });
            }
        }

        /// <summary>
        /// Mirrors the maps of the get response; either map may be null to leave that group
        /// untouched.
        /// </summary>
        public class SetConduitLineTypesRequest
        {
            public Dictionary<string, LaneLineTypeInfo> Styles { get; set; }
            public Dictionary<string, LaneHatchInfo> Hatches { get; set; }
        }

        public class SetConduitLineTypesResponse
        {
            public bool Success { get; set; }
            public string Error { get; set; }
        }

        /// <summary>
        /// Applies only entries whose pattern int is a defined enum value. An undefined pattern
        /// such as 999 drops the whole entry silently, thickness or scale included. The settings
        /// are saved to the document even when both maps are null.
        /// </summary>
        public Task<SetConduitLineTypesResponse> HandleSetConduitLineTypesAsync(SetConduitLineTypesRequest request)
        {
            try
            {
                if (request.Styles != null)
                {
                    foreach (var kvp in request.Styles)
                    {
                        if (Enum.IsDefined(typeof(ConduitLineTypeSettings.LinePattern), kvp.Value.Pattern))
                        {
                            ConduitLineTypeSettings.SetStyle(
                                kvp.Key,
                                (ConduitLineTypeSettings.LinePattern)kvp.Value.Pattern,
                                kvp.Value.Thickness);
                        }
                    }
                }
                if (request.Hatches != null)
                {
                    foreach (var kvp in request.Hatches)
                    {
                        if (Enum.IsDefined(typeof(ConduitLineTypeSettings.HatchPattern), kvp.Value.Pattern))
                        {
                            ConduitLineTypeSettings.SetHatchStyle(
                                kvp.Key,
                                kvp.Value.Enabled,
                                (ConduitLineTypeSettings.HatchPattern)kvp.Value.Pattern,
                                kvp.Value.Scale);
                        }
                    }
                }
                // Saving happens once, after all entries have been applied, rather than once per
                // entry.
                ConduitLineTypeSettings.SaveToDocument();
                return Task.FromResult(new SetConduitLineTypesResponse { Success = true });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SystemsHandler: SetConduitLineTypes failed: {ex.Message}");
                return Task.FromResult(new SetConduitLineTypesResponse { Success = false, Error = ex.Message });
            }
        }

    }
}
