/*
 * Runs one pass of the superplot-to-plot pipeline. It first stops overlapping runs. It then
 * gathers one context per superplot on the UI-side path, computes each result in parallel on the
 * thread pool, and applies the results back to the document. Shared flags under _stateLock and
 * _pendingChanges under _timerLock let calls that arrive mid-run queue their ids or a full-run
 * request instead of running. The finally block drains these requests and starts at most one
 * follow-up run. A null id set means a full run, which also cleans up stale generated ids and
 * retries once when nothing is gathered.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Contracts;
using Normero.Features.Semantic.Core;
using Normero.Features.Semantic.Services;
using Normero.Features.Systems.Core;
using Normero.Features.Systems.Handlers;
using Normero.Features.Urban;
using Normero.Features.Urban.Services;
using NetTopologySuite.Geometries;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.DocObjects;
using Rhino.Commands;
using Command = Rhino.Commands.Command;
using Result = Rhino.Commands.Result;
using RhinoColor = System.Drawing.Color;

namespace Normero.Features.Systems.Implementations
{
    /// <summary>
    /// Sistema para geração de lotes automáticos a partir de SuperPlots.
    /// Observa o documento e gera novas curvas PLOT dentro dos polígonos SUPERPLOT.
    /// 
    /// Responsabilidade: Gerar plots dentro de superplots quando estes são alterados.
    /// </summary>
    public partial class SmartPlotsSystem : ISystem
    {
        /// <summary>
        /// A null changedObjectIds selects a full run. The treatAsDirectSuperplotIds flag is passed
        /// unchanged to both GatherContexts calls and to any deferred re-run started from the
        /// finally block.
        /// </summary>
        public async Task ExecuteIncrementalAsync(IEnumerable<Guid>? changedObjectIds = null, bool treatAsDirectSuperplotIds = false)
        {
            var swTotal = Stopwatch.StartNew();
            PanelLogger.LogInfo($"SmartPlotsSystem: ExecuteIncrementalAsync START - ids={(changedObjectIds == null ? "null (full)" : "incremental")}, Mode={OutputMode}");
            LogPlots($"ExecuteIncrementalAsync START - ids={(changedObjectIds != null ? $"incremental ({changedObjectIds?.Count() ?? 0})" : "null (full)")}, Mode={OutputMode}", "Execute", "start");

            // Checking and setting _isProcessing inside one lock means only one caller proceeds;
            // any other caller returns at once after recording its request.
            lock (_stateLock)
            {
                if (!IsEnabled)
                {
                    PanelLogger.LogInfo("SmartPlotsSystem: Skipping execution - IsEnabled=false");
                    return;
                }

                if (_isProcessing)
                {
                    if (changedObjectIds != null)
                    {
                        // Both places that touch _pendingChanges take _stateLock first and
                        // _timerLock second; keep that order when adding new code. Ids merge as a
                        // set, so calls with {A,B} then {B,C} during a run leave {A,B,C} for one
                        // re-run.
                        lock (_timerLock)
                        {
                            foreach (var id in changedObjectIds)
                            {
                                _pendingChanges.Add(id);
                            }
                        }
                    }
                    else
                    {
                        // A full request carries no ids to queue, so it is remembered as a flag
                        // that outranks queued ids in the finally block.
                        _fullRerunRequested = true;
                    }

                    _rerunRequested = true;
                    PanelLogger.LogInfo($"SmartPlotsSystem: Already processing - flagged for re-run (full={changedObjectIds == null})");
                    return;
                }

                _isProcessing = true;
                // Flags are cleared as this run claims the work. Only requests that arrive after
                // this point cause a re-run. Ids already sitting in _pendingChanges are left for
                // the finally block.
                _rerunRequested = false;
                _fullRerunRequested = false;
            }

            try
            {
                var doc = RhinoDoc.ActiveDoc;
                // Returning here still passes through finally, so _isProcessing is reset and
                // queued requests are still honoured.
                if (doc == null)
                {
                    PanelLogger.LogError("SmartPlotsSystem: No active document");
                    return;
                }

                RhinoApp.InvokeOnUiThread(new Action(() =>
                    RhinoApp.WriteLine($"SmartPlotsSystem: Execution started (UIThread={!RhinoApp.InvokeRequired}, HasRecords={SemanticContext.Instance.SceneHasRecords})")));

                // Stale generated ids are cleaned up only on full runs; incremental runs skip this
                // step.
                if (changedObjectIds == null)
                {
                    await RunOnUiThread(() => CleanupStaleGeneratedIds(doc));
                }

                // Indexing happens once, on the thread pool, before contexts are gathered.
                if (!SemanticContext.Instance.SceneHasBeenIndexed)
                {
                    var swIndex = Stopwatch.StartNew();
                    await Task.Run(() => SceneIndexService.Instance.IndexSceneAsync(doc));
                    swIndex.Stop();
                    PanelLogger.LogDebug($"SmartPlotsSystem: Initial scene index took {swIndex.ElapsedMilliseconds}ms");
                }

                var contexts = new List<SuperplotContext>();
                var swGather = Stopwatch.StartNew();
                contexts = await RunOnUiThread(() => GatherContexts(doc, changedObjectIds, treatAsDirectSuperplotIds));
                swGather.Stop();
                PanelLogger.LogInfo($"SmartPlotsSystem: GatherContexts took {swGather.ElapsedMilliseconds}ms for {contexts.Count} contexts");
                LogPlots($"GatherContexts: {contexts.Count} contexts in {swGather.ElapsedMilliseconds}ms", "Execute", "gather");
                foreach (var context in contexts)
                {
                    LogPlots($"  Context {context.SuperplotId:N}: roads={context.RoadCurves.Count}, exclusions={context.ExclusionZones.Count}, manual={context.ManualPlotCurves.Count}, targetDiv={context.TargetDivisions}, minLotW={context.MinLotWidth}, minArea={context.MinPlotArea}, crossSections={context.RoadCrossSections.Count}", "Execute", "gather");
                }

                RhinoApp.InvokeOnUiThread(new Action(() =>
                    RhinoApp.WriteLine($"SmartPlotsSystem: {contexts.Count} contexts gathered in {swGather.ElapsedMilliseconds}ms")));

                // Only a full run retries. It enables the preset index if it is off, waits 500 ms,
                // and gathers again. An incremental run that finds nothing falls straight through
                // to the empty check below.
                if (!contexts.Any() && changedObjectIds == null)
                {
                    PanelLogger.LogWarn("SmartPlotsSystem: Full run returned 0 contexts — ensuring PresetIndex and retrying");
                    if (!SemanticContext.Instance.PresetIndexEnabled)
                    {
                        await RunOnUiThread(() => SemanticContext.Instance.EnablePresetIndex());
                    }

                    await Task.Delay(500);

                    swGather.Restart();
                    contexts = await RunOnUiThread(() => GatherContexts(doc, changedObjectIds, treatAsDirectSuperplotIds));
                    swGather.Stop();
                    PanelLogger.LogInfo($"SmartPlotsSystem: Retry GatherContexts took {swGather.ElapsedMilliseconds}ms for {contexts.Count} contexts");
                    RhinoApp.InvokeOnUiThread(new Action(() =>
                        RhinoApp.WriteLine($"SmartPlotsSystem: Retry gathered {contexts.Count} contexts")));
                }

                // From here on, contexts is non-empty, so the per-superplot average below never
                // divides by zero.
                if (!contexts.Any())
                {
                    PanelLogger.LogWarn("SmartPlotsSystem: No contexts to process. Check if superplots and roads have correct semantic presets.");
                    RhinoApp.InvokeOnUiThread(new Action(() =>
                        RhinoApp.WriteLine("SmartPlotsSystem: No contexts found - check superplot/road presets")));
                    return;
                }

                var swCompute = Stopwatch.StartNew();
                // Tolerance is read once here and captured by value by every compute task.
                // Task.WhenAll returns its results in the same order as contexts.
                double tolerance = doc.ModelAbsoluteTolerance;
                var results = await Task.WhenAll(contexts.Select(context => Task.Run(() => ComputeSuperplotResult(context, tolerance))));
                swCompute.Stop();
                // Example: 4 superplots computed in 10 ms log an average of 2.50 ms/SP.
                PanelLogger.LogInfo($"SmartPlotsSystem: Parallel computation of {contexts.Count} superplots took {swCompute.ElapsedMilliseconds}ms (avg {(double)swCompute.ElapsedMilliseconds / contexts.Count:F2}ms/SP)");

                int totalPlots = results.Sum(r => r.Plots.Count);
                int totalLines = results.Sum(r => r.SubdivisionLines.Count);
                int totalLanes = results.Sum(r => r.RoadLanes.Count);
                LogPlots($"ComputeResults: {totalPlots} plots, {totalLines} subdivision lines, {totalLanes} road lanes from {contexts.Count} superplots in {swCompute.ElapsedMilliseconds}ms", "Execute", "compute");
                foreach (var result in results)
                {
                    LogPlots($"  Superplot {result.SuperplotId:N}: {result.Plots.Count} plots, {result.SubdivisionLines.Count} divLines, {result.RoadLanes.Count} lanes, roads={result.RoadIds.Count}", "Execute", "compute");
                }

                RhinoApp.InvokeOnUiThread(new Action(() =>
                    RhinoApp.WriteLine($"SmartPlotsSystem: {totalPlots} plots computed for {contexts.Count} superplots in {swCompute.ElapsedMilliseconds}ms")));

                // Results are stored before they are applied, so they are kept even if
                // ApplyResults throws.
                _lastComputedResults = results;

                var swApply = Stopwatch.StartNew();
                await RunOnUiThread(() => ApplyResults(doc, results));
                swApply.Stop();
                PanelLogger.LogDebug($"SmartPlotsSystem: ApplyResults took {swApply.ElapsedMilliseconds}ms");
                LogPlots($"ApplyResults: {swApply.ElapsedMilliseconds}ms, Mode={OutputMode}, Preview={_previewPlotCount}, Doc={_generatedObjectIds.Count}", "Execute", "apply");

                RhinoApp.InvokeOnUiThread(new Action(() =>
                    RhinoApp.WriteLine($"SmartPlotsSystem: Execution finished (full={changedObjectIds == null})")));
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the returned task completes normally
                // and the finally block still schedules any re-run. Only the first five stack
                // lines, trimmed, go to the Rhino command line.
                PanelLogger.LogError("SmartPlotsSystem: Error during execution: " + ex.Message + "\n" + ex.StackTrace);
                string stackInfo = string.Join(" -> ", ex.StackTrace?.Split('\n').Take(5).Select(l => l.Trim()) ?? Array.Empty<string>());
                RhinoApp.InvokeOnUiThread(new Action(() => RhinoApp.WriteLine("SmartPlotsSystem ERROR: " + ex.Message)));
                RhinoApp.InvokeOnUiThread(new Action(() => RhinoApp.WriteLine("SmartPlotsSystem STACK: " + stackInfo)));
            }
            finally
            {
                // Requests are read and reset under the same locks used at entry, so a call
                // arriving now either lands in this drain or sees _isProcessing false and runs
                // itself.
                HashSet<Guid> rerunIds = null;
                bool fullRerun = false;
                lock (_stateLock)
                {
                    _isProcessing = false;
                    if (_rerunRequested)
                    {
                        _rerunRequested = false;
                        fullRerun = _fullRerunRequested;
                        _fullRerunRequested = false;
                        lock (_timerLock)
                        {
                            // With a full re-run pending, the ids are still drained here and then
                            // dropped, because the full run that follows covers every superplot.
                            if (_pendingChanges.Count > 0)
                            {
                                // The set itself is handed to the re-run and replaced with a new
                                // one. Later calls then add to the fresh set while the re-run
                                // enumerates the old one.
                                rerunIds = _pendingChanges;
                                _pendingChanges = new HashSet<Guid>();
                            }
                        }
                    }
                }

                swTotal.Stop();
                PanelLogger.LogInfo($"SmartPlotsSystem: Total ExecuteIncrementalAsync took {swTotal.ElapsedMilliseconds}ms, Mode={OutputMode}, PreviewCount={_previewPlotCount}, DocCount={_generatedObjectIds.Count}");
                LogPlots($"ExecuteIncrementalAsync DONE: {swTotal.ElapsedMilliseconds}ms total, Preview={_previewPlotCount}, Doc={_generatedObjectIds.Count}", "Execute", "done");

                // When pending ids exist and no full rerun was requested they are rerun
                // incrementally, otherwise a full rerun is started if one was requested. Both
                // run only if the system is still enabled.
                if (rerunIds != null && rerunIds.Count > 0 && !fullRerun && IsEnabled)
                {
                    PanelLogger.LogInfo($"SmartPlotsSystem: Re-running with {rerunIds.Count} deferred changes");
                    // The re-run is started on the thread pool without being awaited, so this call
                    // ends without waiting for it. It runs with the drained ids and the same
                    // treatAsDirectSuperplotIds value.
                    FireAndForget(Task.Run(() => ExecuteIncrementalAsync(rerunIds, treatAsDirectSuperplotIds)), "Deferred re-run");
                }
                else if (fullRerun && IsEnabled)
                {
                    PanelLogger.LogInfo("SmartPlotsSystem: Re-running full execution (deferred)");
                    // A full re-run passes null ids, so it goes through stale cleanup and the
                    // empty-context retry again.
                    FireAndForget(Task.Run(() => ExecuteIncrementalAsync(null, treatAsDirectSuperplotIds)), "Deferred full re-run");
                }
            }
        }
    }
}
