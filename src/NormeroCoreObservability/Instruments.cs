using System.Diagnostics.Metrics;

namespace Normero.Core.Observability;

/// <summary>
/// Canonical per-process <see cref="Meter"/> + instrument definitions.
/// </summary>
/// <remarks>
/// <para>
/// <b>Instrument lifetime.</b> Instruments are registered once at process
/// startup and live for the process lifetime; never disposed.
/// </para>
/// <para>
/// <b>Tag discipline.</b> Tags here are LOW cardinality (command name, document
/// id, pipeline kind). Anything per-element (node id, fragment id, level ref)
/// is a trace attribute, not a metric tag.
/// </para>
/// </remarks>
public static class Instruments
{
    /// <summary>
    /// The listener matches meters whose name starts with this value, so renaming it without
    /// updating that match stops every metric from reaching the signal pipeline.
    /// </summary>
    public const string MeterName    = "Normero";
    public const string MeterVersion = "1.0.0";

    /// <summary>
    /// Created once in the static initializer and never disposed; every instrument below hangs off
    /// this single meter for the process lifetime.
    /// </summary>
    public static readonly Meter Meter = new(MeterName, MeterVersion);

    // ── Bridge ──
    public static readonly Histogram<double> BridgeRoundtripMs =
        Meter.CreateHistogram<double>("bridge.roundtrip.duration_ms", "ms",
            "Time from JS postMessage to the C# reply handler running.");

    /// <summary>
    /// Counters here are monotonic: record with Add and a positive delta, never a negative
    /// correction.
    /// </summary>
    public static readonly Counter<long> BridgeMessagesInbound =
        Meter.CreateCounter<long>("bridge.message.inbound.count", "count",
            "JS → C# bridge messages received.");

    // ── GPU ──
    public static readonly Histogram<double> GpuSceneUploadMs =
        Meter.CreateHistogram<double>("gpu.scene.upload.duration_ms", "ms");

    /// <summary>
    /// Any nonzero value warrants investigation, so dashboards can alert on the first increment
    /// instead of a rate.
    /// </summary>
    public static readonly Counter<long> GpuOomCount =
        Meter.CreateCounter<long>("gpu.oom.count", "count",
            "OptiX/CUDA out-of-memory events. Never expected; each one is a bug or a capacity plan.");

    // ── CFD ──
    /// <summary>Tag: <c>solver</c> (e.g. <c>buoyantPimpleFoam</c>).</summary>
    public static readonly Histogram<double> OpenFoamStepMs =
        Meter.CreateHistogram<double>("cfd.step.duration_ms", "ms");

    // ── Analysis pipeline ──
    /// <summary>Tags: <c>kind</c> (<c>wind_rose</c> / <c>sunlight_iso</c> / <c>sun_view_single</c>),
    /// <c>document_id_hash</c> (low-cardinality fingerprint, never the raw UUID).</summary>
    public static readonly Counter<long> AnalysisStarted =
        Meter.CreateCounter<long>("analysis.started.count", "count");

    /// <summary>Tags: <c>kind</c>, <c>status</c> (<c>success</c> / <c>failed</c> / <c>cancelled</c>).</summary>
    public static readonly Counter<long> AnalysisCompleted =
        Meter.CreateCounter<long>("analysis.completed.count", "count");

    /// <summary>Tags: <c>kind</c>, <c>document_id_hash</c>, <c>category</c> (<c>crash</c> / <c>owner_disposed</c> / <c>client_cancel</c> / <c>bad_data</c>).</summary>
    public static readonly Counter<long> AnalysisFailed =
        Meter.CreateCounter<long>("analysis.failed.count", "count");

    /// <summary>Tags: <c>kind</c>. Wall-clock duration of the full analysis pipeline.</summary>
    public static readonly Histogram<double> AnalysisDurationMs =
        Meter.CreateHistogram<double>("analysis.duration_ms", "ms");

    // ── Commands ──
    /// <summary>Tags: <c>name</c> (e.g. <c>Plan.SaveAs</c>).</summary>
    public static readonly Counter<long> CommandInvocations =
        Meter.CreateCounter<long>("command.invocations.count", "count");

    /// <summary>Tags: <c>name</c>, <c>reason</c> (<c>exception</c> / <c>cancel</c> / <c>validation</c>).</summary>
    public static readonly Counter<long> CommandFailed =
        Meter.CreateCounter<long>("command.failed.count", "count");

    /// <summary>
    /// Recorded per command; pair with CommandInvocations tagged by the same name so durations and
    /// counts line up.
    /// </summary>
    public static readonly Histogram<double> CommandDurationMs =
        Meter.CreateHistogram<double>("command.duration_ms", "ms");

    // ── Documents ──
    public static readonly Counter<long> DocumentOpen  = Meter.CreateCounter<long>("document.open.count", "count");
    /// <summary>
    /// Open, save, close and new are separate counters rather than one tagged counter, so each
    /// keeps its own metric name.
    /// </summary>
    public static readonly Counter<long> DocumentSave  = Meter.CreateCounter<long>("document.save.count", "count");
    public static readonly Counter<long> DocumentClose = Meter.CreateCounter<long>("document.close.count", "count");
    public static readonly Counter<long> DocumentNew   = Meter.CreateCounter<long>("document.new.count", "count");

    /// <summary>
    /// Open and save durations are histograms in milliseconds; callers pass elapsed time as a
    /// double, not ticks.
    /// </summary>
    public static readonly Histogram<double> DocumentOpenDurationMs =
        Meter.CreateHistogram<double>("document.open.duration_ms", "ms");
    public static readonly Histogram<double> DocumentSaveDurationMs =
        Meter.CreateHistogram<double>("document.save.duration_ms", "ms");

    /// <summary>
    /// Untagged here; any tag added must stay low cardinality per the tag rule above.
    /// </summary>
    public static readonly Counter<long> ExportErrors =
        Meter.CreateCounter<long>("export.error.count", "count");

    // ── Geometry ──
    /// <summary>Tags: <c>source</c> (<c>add</c> / <c>delete</c> / <c>replace</c>).</summary>
    public static readonly Counter<long> GeometryObjectsModified =
        Meter.CreateCounter<long>("geometry.objects_modified.count", "count",
            "Aggregated at 1 Hz from RhinoDoc Add/Delete/Replace events.");

    /// <summary>
    /// A histogram of counts rather than a counter: each recording is a snapshot size, not a delta
    /// to sum.
    /// </summary>
    public static readonly Histogram<long> GeometryMeshCount =
        Meter.CreateHistogram<long>("geometry.mesh.count", "count");

    // ── Session ──
    public static readonly Counter<long> SessionStarted = Meter.CreateCounter<long>("session.started.count", "count");

    /// <summary>
    /// Exactly one increment per crash emission, so this equals the number of crash signals sent.
    /// </summary>
    public static readonly Counter<long> CrashesCount =
        Meter.CreateCounter<long>("crash.count", "count",
            "Incremented once per CrashGuard.EmitCrashSync call.");

    /// <summary>
    /// Recorded in milliseconds; only freezes worth reporting should be recorded, or the histogram
    /// fills with near-zero noise.
    /// </summary>
    public static readonly Histogram<double> UiFreezeMs =
        Meter.CreateHistogram<double>("ui.freeze.ms", "ms");
}
