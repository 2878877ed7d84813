/*
 * Recomputes smart plots for the active Rhino document after objects or superplots change. It
 * reads the current parameters and cleans stale generated IDs, then indexes the scene and gathers
 * superplot contexts under the preset index lock. If a targeted gather finds nothing, it retries
 * without the filter. Each context is then computed concurrently on the thread pool, and the
 * results are applied to the document. Any exception is logged to the Rhino command line and not
 * rethrown.
 */
using Normero.Adapter.Rhino.Infrastructure;
using Normero.Core.Context.Contracts;
using Normero.Core.Context.Models;
using Normero.Core.Domain.Models;
using Normero.Core.Observability;
using Normero.Features.Global.Usecases;
using Normero.Features.Shared.Helpers;
using Normero.Features.Semantic.Contracts;
using Normero.Features.Semantic.Core;
using Normero.Features.Semantic.Enums;
using Normero.Features.Semantic.Normalization;
using Normero.Features.Semantic.Services;
using Normero.Features.Systems.Contracts;
using Normero.Features.Systems.Core;
using Normero.Features.Systems.Handlers;
using Normero.Features.Systems.Visualization;
using Normero.Features.Urban.Implementations;
using Normero.Features.Urban.Services;
using Normero.Features.Subdivision.Streets.Models;
using Normero.Features.Subdivision.Streets.Services;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace Normero.Features.Systems.Implementations;

public partial class SmartPlotsSystem : ISystem
{
    // == Incremental entry point (object modify / superplot modify) ==

    private async Task ExecuteIncrementalAsync(
        IEnumerable<Guid>? changedObjectIds = null,
        bool treatAsDirectSuperplotIds = false)
    {
        var doc = RhinoDoc.ActiveDoc;
        // An empty or missing document ends the run silently, before any parameters or state are
        // touched.
        if (doc == null || doc.Objects.Count == 0) return;

        try
        {
            SmartPlotParams.SetRegistered(true);

            var context = SystemContextManager.Instance.GetOrCreate(doc);
            var p = GetCurrentParams();
            ApplyOutputMode(p, out bool produceBreps, out bool produceCurves);
            // The preserve setting is kept in a field shared with the rest of the partial class
            // for this run.
            _preservedPlotIds = p.PreservePlotIds;

            // 0. Clean stale generated-object IDs (undone/deleted outputs)
            CleanupStaleGeneratedIds(doc);

            // 1. Index the document (same as other systems)
            Dictionary<Guid, SceneObjectRecord> allRecords =
                await SceneIndexService.Instance.IndexSceneAsync(doc);

            // 2. Gather contexts.
            // treatAsDirectSuperplotIds=true：呼叫端直接明示「這些 ID 是 superplot 曲線」，
            // 例如 preview forced refresh 會把來源 superplot 當作 incremental 變更
            // 重算（pure mode；不繼承 deleted plots）。
            var swGather = System.Diagnostics.Stopwatch.StartNew();
            List<SuperplotContext> contexts;
            // The lock covers only gathering, so preset index updates taking the same lock cannot
            // interleave with it. Computation later runs outside the lock.
            lock (PresetIndexService.IndexUpdateLock)
            {
                contexts = GatherContexts(doc, changedObjectIds, treatAsDirectSuperplotIds, false);
            }
            swGather.Stop();

            RhinoApp.WriteLine($"SmartPlotsSystem: GatherContexts returned {contexts.Count} contexts in {swGather.ElapsedMilliseconds}ms");

            // If a targeted incremental run found no preset params, retry without filter to discover contexts
            if (contexts.Count == 0 && changedObjectIds != null)
            {
                // The retry drops both the ID filter and the direct-superplot flag, so it falls
                // back to a full, unfiltered gather.
                lock (PresetIndexService.IndexUpdateLock)
                {
                    contexts = GatherContexts(doc, null, false, false);
                }
                RhinoApp.WriteLine($"SmartPlotsSystem: Retry GatherContexts returned {contexts.Count} contexts");
            }

            // Returning here skips ApplyResults, so existing outputs in the document are left
            // unchanged.
            if (contexts.Count == 0)
            {
                return;
            }

            // 3. Compute all contexts
            var swCompute = System.Diagnostics.Stopwatch.StartNew();
            // The tolerance has a floor of 0.1. For example, doc tolerance 0.01 and merge
            // tolerance 0.05 give 0.1, while a merge tolerance of 0.5 gives 0.5.
            var tolerance = Math.Max(Math.Max(0.1d, doc.ModelAbsoluteTolerance), p.PlotMergeTolerance);
            // Select is lazy, so the tasks start when Task.WhenAll enumerates them, with one
            // thread-pool task per context.
            var tasks = contexts.Select(ctx => Task.Run(() =>
                ComputeSuperplotResult(ctx, tolerance)));
            // WhenAll returns results in the same order as the contexts.
            var results = await Task.WhenAll(tasks);
            swCompute.Stop();

            int totalPlots = results.Sum(r => r.Plots.Count);
            RhinoApp.WriteLine($"SmartPlotsSystem: Computed {totalPlots} plots from {contexts.Count} superplots in {swCompute.ElapsedMilliseconds}ms");

            // 4. Apply
            ApplyResults(doc, results);

            RhinoApp.WriteLine($"SmartPlotsSystem: Apply complete. Mode={OutputMode}, Preview={_previewPlotCount}, Doc={_generatedObjectIds.Count}");
        }
        catch (Exception ex)
        {
            // The error is swallowed here, so the returned Task still completes successfully for
            // the caller.
            RhinoApp.WriteLine("SmartPlotsSystem ERROR: " + ex.Message);
            // Only the first stack line is kept, or "no stack" when StackTrace is null.
            var stackInfo = ex.StackTrace?.Split('\n').FirstOrDefault() ?? "no stack";
            RhinoApp.WriteLine("SmartPlotsSystem STACK: " + stackInfo);
        }
    }
}
