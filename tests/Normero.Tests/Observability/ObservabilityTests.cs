/*
 * Tests of the observability runtime: the file, ring and spill sinks, JSON serialization, crash
 * capture, trace sampling, metric forwarding, ML event validation, dirty-exit and native-crash
 * recovery, redaction, watchdogs and legacy log parsing. The Runtime, CrashGuard, TraceSampler and
 * watchdogs hold process-wide state, so the assembly turns off parallel test runs. Each test that
 * changes such state puts it back in a finally block. Every test instance gets its own temporary
 * root, which the session context points at and Dispose deletes.
 */
using System.Text.Json;
using Normero.Core.Observability;
using Normero.Core.Observability.Serialization;
using Normero.Core.Observability.Sinks;
using Normero.Core.Observability.Testing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Normero.Tests.Observability;

/// <summary>
/// xUnit builds a new instance per test, so the constructor and Dispose wrap every test with a
/// fresh root and session context.
/// </summary>
public class ObservabilityTests : IDisposable
{
    /// <summary>
    /// Crash artifacts are resolved against this root, and session folders for the synthesizer and
    /// importer tests are created under it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("obs").FullName;

    public ObservabilityTests()
    {
        // The session id "sess1" reappears as the "sess" field in the file sink test, and _root is
        // where the crash tests look for their files.
        Runtime.SetSessionContext(new SessionContext("sess1", "u1", "b1", "8.0", "8.0", "linux", _root, ConsentFlags.DenyAll));
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Parses one JSON line so its fields can be checked by name.
    /// </summary>
    private static JsonElement Parse(string line) => JsonDocument.Parse(line).RootElement;

    /// <summary>
    /// An attribute value whose text form takes 300 ms to produce, which slows the write of any
    /// signal that carries it.
    /// </summary>
    private sealed class SlowToWrite
    {
        public override string ToString() { Thread.Sleep(300); return "s"; }
    }

    [Fact]
    public async Task FileSink_WritesSignalLineWithDeclaredNames()
    {
        var path = Path.Combine(_root, "main.jsonl");
        // The sink writes to a file inside the per-test root, with emission switched on from the
        // start.
        Runtime.Initialize(SessionContext.Current, new FileSink(path), emitEnabled: true);
        // The "slow" attribute delays serialization, so the flush below must wait for a write
        // still in progress.
        Runtime.Emit(Signals.Log(LogLevel.WARN, "test.comp", "hello", op: "op1", attrs: new Dictionary<string, object> { ["n"] = 3, ["slow"] = new SlowToWrite() }));
        // A flush returns once the queued line is on disk, even when writing it takes a while.
        await Runtime.FlushAsync(TimeSpan.FromSeconds(3));
        // The share mode lets this read open the file while the sink still holds it open for
        // writing before shutdown.
        using (var shared = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            Assert.Contains("hello", shared.ReadToEnd());
        await Runtime.ShutdownAsync(TimeSpan.FromSeconds(3));
        // After shutdown the runtime is pointed at the null sink, so it no longer refers to a file
        // in the directory that Dispose deletes.
        Runtime.SetSink(NullSink.Instance);

        // Exactly one line must exist, so the flush and the shutdown together did not write the
        // signal twice.
        var line = Parse(File.ReadAllLines(path).Single());
        Assert.Equal("sess1", line.GetProperty("sess").GetString());
        Assert.Equal("log", line.GetProperty("kind").GetString());
        Assert.Equal("test.comp", line.GetProperty("comp").GetString());
        Assert.Equal("WARN", line.GetProperty("level").GetString());
        Assert.Equal("op1", line.GetProperty("op").GetString());
        Assert.Equal(3, line.GetProperty("attrs").GetProperty("n").GetInt32());
        // Only the presence of "thr" is checked, not its value.
        Assert.True(line.TryGetProperty("thr", out _));
    }

    [Fact]
    public void Runtime_DropsWhenDisabled_AndSkipsThrowingEnricher()
    {
        using var h = ObservabilityTestHarness.Create();
        // With emission off, the signal is dropped before it reaches the harness sink.
        Runtime.SetEmitEnabled(false);
        Runtime.Emit(Signals.Log(LogLevel.INFO, "c", "dropped"));
        Assert.Equal(0, h.Count);

        Runtime.SetEmitEnabled(true);
        // This enricher throws only for the "boom" component and passes every other signal through
        // unchanged.
        Runtime.AddEnricher(s => s.Component == "boom" ? throw new InvalidOperationException() : s);
        Runtime.Emit(Signals.Log(LogLevel.INFO, "boom", "kept"));
        // The signal still arrives unchanged: a throwing enricher is skipped, and the signal is
        // not lost.
        Assert.Equal("boom", Assert.Single(h.Sink.Snapshot()).Component);
    }

    [Fact]
    public void Serializer_OmitsEmptyOptionalFields_AndRejectsUnknownPayload()
    {
        // Only the fault is set; every optional field is null and the count is 0.
        var sig = Signals.Crash("crash.x", new CrashPayload("F", null, null, null, null, 0));
        var json = Parse(SignalSerializer.ToJsonLine(sig));
        Assert.Equal("crash", json.GetProperty("kind").GetString());
        // Null optional fields are left out of the line entirely.
        Assert.False(json.TryGetProperty("module", out _));
        // A zero count is still written, unlike a null.
        Assert.Equal(0, json.GetProperty("preceding_signals").GetInt32());
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Under the Buddhist calendar the year would print as 2569, so this checks that timestamps
        // do not follow the current culture's calendar.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("th-TH");   // Thai Buddhist calendar
        try { Assert.StartsWith("2026-06-21T", Parse(SignalSerializer.ToJsonLine(sig with { TimestampUtc = new DateTime(2026, 6, 21, 0, 0, 0, DateTimeKind.Utc) })).GetProperty("ts").GetString()); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }

        // The with-expression swaps in a string payload, a type the serializer does not handle, so
        // serializing it must throw.
        var bad = sig with { Payload = "text" };
        Assert.Throws<InvalidOperationException>(() => SignalSerializer.ToJsonLine(bad));
    }

    [Fact]
    public void CrashGuard_RecordsCrashEnvelopeAndArtifacts()
    {
        using var h = ObservabilityTestHarness.Create();
        // The stub writes a small file at the path it is given and reports success.
        CrashGuard.SetMinidumpWriter(p => { File.WriteAllText(p, "dump"); return true; });
        try
        {
            // The reason "Test" ends up as the component "crash.test".
            CrashGuard.EmitCrashSync(new InvalidOperationException("boom"), "Test");
        }
        finally
        {
            // Clearing the stub in finally keeps it from leaking into later tests.
            CrashGuard.SetMinidumpWriter(null);
        }

        var crash = Assert.Single(h.OfKind(SignalKind.Crash));
        Assert.Equal("crash.test", crash.Component);
        var p = Assert.IsType<CrashPayload>(crash.Payload);
        Assert.Equal("System.InvalidOperationException", p.Fault);
        Assert.StartsWith("crashes/", p.DumpRelativePath);
        // The stack text path is relative to the session root set in the constructor.
        Assert.True(File.Exists(Path.Combine(_root, p.StackTextRelativePath!)));
        Assert.Contains("boom", File.ReadAllText(Path.Combine(_root, p.StackTextRelativePath!)));
        // Besides being emitted, the crash envelope is also written as a single signal file under
        // crashes/.
        Assert.Single(Directory.GetFiles(Path.Combine(_root, "crashes"), "*.signal.json"));
    }

    [Fact]
    public void CrashGuard_DumpWriterFailure_LeavesDumpNull()
    {
        using var h = ObservabilityTestHarness.Create();
        // This writer reports failure without writing anything.
        CrashGuard.SetMinidumpWriter(_ => false);
        try
        {
            CrashGuard.EmitCrashSync(new ArgumentException("x"), "Other");
        }
        finally
        {
            CrashGuard.SetMinidumpWriter(null);
        }
        var p = Assert.IsType<CrashPayload>(Assert.Single(h.OfKind(SignalKind.Crash)).Payload);
        // A failed dump leaves no dump path, while the stack text is still recorded.
        Assert.Null(p.DumpRelativePath);
        Assert.NotNull(p.StackTextRelativePath);
    }

    [Fact]
    public void Tracer_EmitsSpanOnStop_SamplerKeepsMacroOpsOnly()
    {
        using var h = ObservabilityTestHarness.Create();
        TraceSampler.Uninstall(); // the plug-in's load installs it, and a second Install keeps the first rate
        // A rate of 0 leaves only root spans, plus the children started inside them.
        TraceSampler.Install(sampleRateOverride: 0.0);
        try
        {
            // The root span is emitted when its scope is disposed; the 1 ms sleep gives it a
            // duration greater than zero.
            using (Tracer.StartRoot("command.test", "command")) Thread.Sleep(1);
            // With no root active and a rate of 0, StartSpan returns null instead of a span.
            Assert.Null(Tracer.StartSpan("minor.step", "x"));
            // A name that differs from the root's only by case also yields null here.
            Assert.Null(Tracer.StartSpan("Command.test", "x"));

            var span = Assert.Single(h.OfKind(SignalKind.Span));
            var p = Assert.IsType<SpanPayload>(span.Payload);
            Assert.Equal("command.test", p.Name);
            Assert.Equal("command", span.Component);
            Assert.True(p.EndUnixNs > p.StartUnixNs);
            // The child span opened inside a root is kept even at a rate of 0.
            using (Tracer.StartRoot("command.outer", "command")) using (Tracer.StartSpan("analysis.step", "x")) { }
            // Skip(1) drops the earlier "command.test" span. The child comes first because its
            // inner using is disposed before the root's.
            var ids = h.OfKind(SignalKind.Span).Skip(1).Select(s => s.Ids!.Value).ToList(); // child, then root
            Assert.NotEqual(ids[1].SpanId, ids[0].SpanId);
            // The child carries the root's span id as its parent.
            Assert.Equal(ids[1].SpanId, ids[0].ParentId);

            TraceSampler.SampleRate = 3;
            // A rate above 1 is clamped to 1.0.
            Assert.Equal(1.0, TraceSampler.SampleRate);
            // At rate 1 even a non-root span outside any root is created.
            Assert.NotNull(Tracer.StartSpan("minor.step", "x"));
        }
        finally
        {
            TraceSampler.SampleRate = TraceSampler.DefaultSampleRate;
            TraceSampler.Uninstall();
        }
    }

    [Fact]
    public void MetricListener_EmitsMeasurementsAsMetricSignals()
    {
        using var h = ObservabilityTestHarness.Create();
        // From here until Uninstall, measurements are forwarded as Metric signals.
        MetricListener.Install();
        try
        {
            Instruments.CommandInvocations.Add(2, new KeyValuePair<string, object?>("command", "ping"));
            // This gauge is created on the shared meter after Install, yet its measurement is
            // still forwarded.
            Instruments.Meter.CreateGauge<double>("test.gauge").Record(5);
        }
        finally
        {
            MetricListener.Uninstall();
        }
        var metrics = h.OfKind(SignalKind.Metric).Select(s => Assert.IsType<MetricPayload>(s.Payload)).ToArray();
        // Exactly two signals: one for the counter measurement and one for the gauge measurement.
        Assert.Equal(2, metrics.Length);
        // Signals arrive in the order the measurements were recorded, so the counter comes first.
        var m = metrics[0];
        Assert.Equal(2, m.Value);
        Assert.Equal(MetricType.Counter, m.Type);
        Assert.Equal("ping", m.Attrs!["command"]);
        Assert.Equal(MetricType.Gauge, metrics[1].Type);
    }

    [Fact]
    public void MlEventValidator_RejectsUnknownAndIncompleteEvents()
    {
        // One empty dictionary is reused for every payload slot that the checks ignore.
        var empty = new Dictionary<string, object>();
        Signal Ml(string name, Dictionary<string, object> inputs) =>
            Signals.Ml("ml.x", new MlPayload(name, inputs, empty, empty, empty));

        var unknown = MlEventValidator.Validate(Ml("no.such.event", empty));
        // An invalid event is not passed through; Validate returns a Log signal from
        // "ml.validator" in its place.
        Assert.Equal(SignalKind.Log, unknown.Kind);
        Assert.Equal("ml.validator", unknown.Component);
        Assert.Contains("unknown event_name", ((LogPayload)unknown.Payload).Message);

        // A known event with only one of its three inputs and none of its outputs.
        var partial = MlEventValidator.Validate(Ml("area.calculation.completed", new() { ["level_ref_count"] = 1 }));
        var msg = ((LogPayload)partial.Payload).Message;
        // Missing names are listed in brackets, in the order shown.
        Assert.Contains("missing inputs: [slab_ref_count, rule_count]", msg);
        Assert.Contains("missing outputs: [row_count, total_gfa_m2]", msg);

        var full = Signals.Ml("ml.x", new MlPayload("area.calculation.completed",
            new Dictionary<string, object> { ["level_ref_count"] = 1, ["slab_ref_count"] = 1, ["rule_count"] = 1 },
            new Dictionary<string, object> { ["row_count"] = 1, ["total_gfa_m2"] = 2.0 }, empty, empty));
        // A complete event comes back as the same instance.
        Assert.Same(full, MlEventValidator.Validate(full));
    }

    /// <summary>
    /// Writes session.json into sessions/&lt;id&gt; under the test root and returns that folder.
    /// </summary>
    private string Session(string id, string json)
    {
        var dir = Path.Combine(_root, "sessions", id);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "session.json"), json);
        return dir;
    }

    [Fact]
    public void DirtyExitSynthesizer_TurnsSessionWithoutExitIntoCrashOnce()
    {
        // No exit code and nested consent values make this the dirty session.
        var dirty = Session("s1", """{"sessionId":"s1","userHash":"u","build":"b","consent":{"telemetry":true},"exitCode":null}""");
        // An exit code of 0 marks a clean exit, which is skipped.
        Session("s2", """{"sessionId":"s2","exitCode":0}""");
        var killed = Session("s3", """{"sessionId":"s3"}""");
        // The kill flag file turns this session's crash fault into "LauncherKilled".
        File.WriteAllText(Path.Combine(killed, LauncherKillMarker.KillFlagFile), "");
        // "cur" is passed as the current session below, so it is skipped even though it has no
        // exit code.
        Session("cur", """{"sessionId":"cur"}""");
        var roots = Path.Combine(_root, "sessions");

        // Two crashes: s1 as DirtyExit and s3 as LauncherKilled.
        Assert.Equal(2, DirtyExitSynthesizer.ScanAndSynthesize(roots, "cur"));
        var line = Parse(File.ReadAllLines(Path.Combine(dirty, "main.jsonl")).Single());
        Assert.Equal("crash.dirty_exit", line.GetProperty("comp").GetString());
        Assert.Equal("DirtyExit", line.GetProperty("fault").GetString());
        Assert.Equal("LauncherKilled", Parse(File.ReadAllText(Path.Combine(killed, "main.jsonl"))).GetProperty("fault").GetString());
        Assert.False(File.Exists(Path.Combine(roots, "cur", "main.jsonl")));
        // The rewritten session.json keeps nested values as JSON, not as text.
        Assert.True(Parse(File.ReadAllText(Path.Combine(dirty, "session.json"))).GetProperty("consent").GetProperty("telemetry").GetBoolean());

        // A second scan over the same roots synthesizes nothing, so each session is reported only
        // once.
        Assert.Equal(0, DirtyExitSynthesizer.ScanAndSynthesize(roots, "cur"));
    }

    [Fact]
    public void WerCrashImporter_MovesDumpToItsSession_AndSynthesizerAdoptsIt()
    {
        // The pid ties this session to the dump file with the same number in its name.
        var session = Session("old", """{"sessionId":"old","pid":4242}""");
        var wer = Path.Combine(_root, "wer");
        Directory.CreateDirectory(wer);
        File.WriteAllText(Path.Combine(wer, "Rhino.exe.4242.dmp"), "d");
        // No session has pid 999, so this dump stays in the WER folder.
        File.WriteAllText(Path.Combine(wer, "Rhino.exe.999.dmp"), "d");
        var roots = Path.Combine(_root, "sessions");

        // One dump is moved, into the crashes folder of the matching session.
        Assert.Equal(1, WerCrashImporter.Import(wer, roots, "cur"));
        Assert.True(File.Exists(Path.Combine(session, "crashes", "Rhino.exe.4242.dmp")));
        Assert.True(File.Exists(Path.Combine(wer, "Rhino.exe.999.dmp")));

        // The session has no exit code and now holds a dump, so the synthesizer reports a
        // NativeCrash and records the dump's relative path.
        Assert.Equal(1, DirtyExitSynthesizer.ScanAndSynthesize(roots, "cur"));
        var line = Parse(File.ReadAllText(Path.Combine(session, "main.jsonl")));
        Assert.Equal("NativeCrash", line.GetProperty("fault").GetString());
        // Path.Combine makes the expected separator match the platform.
        Assert.Equal(Path.Combine("crashes", "Rhino.exe.4242.dmp"), line.GetProperty("dump").GetString());
    }

    [Fact]
    public void Redactor_DropsSecretsAndHashesPaths()
    {
        // "Password" and "token" are removed, "path" is replaced by a hash under "path_hash", and
        // "n" is kept.
        var input = new Dictionary<string, object?> { ["Password"] = "p", ["token"] = "t", ["path"] = "/a/b.3dm", ["n"] = 1 };
        var scrubbed = Redactor.Scrub(input)!;
        Assert.Equal(new[] { "n", "path_hash" }, scrubbed.Keys.OrderBy(k => k));
        Assert.Equal(Redactor.HashPath("/a/b.3dm"), scrubbed["path_hash"]);
        // The hash is 12 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{12}$", Redactor.HashPath("/a/b.3dm"));
        // The input keeps all four keys, because Scrub returns a new dictionary.
        Assert.Equal(4, input.Count);

        var clean = new Dictionary<string, object?> { ["n"] = 1, ["path"] = "" };
        // With nothing to remove and an empty path, Scrub returns the same instance.
        Assert.Same(clean, Redactor.Scrub(clean));
    }

    [Fact]
    public void RingSink_KeepsNewest_SpillSinkRollsAndResumes()
    {
        var ring = new RingSink(3);
        var signals = Enumerable.Range(0, 4).Select(i => Signals.Log(LogLevel.INFO, "c", "m" + i)).ToList();
        signals.ForEach(ring.Emit);
        // With capacity 3, the fourth signal pushes out m0.
        Assert.Equal(new[] { "m1", "m2", "m3" }, ring.Snapshot().Select(s => ((LogPayload)s.Payload).Message));

        var dir = Path.Combine(_root, "spill");
        // A 300-byte limit makes four log lines roll over into more than one file.
        var spill = new SpillSink(dir, bytesPerFile: 300);
        signals.ForEach(spill.Emit);
        // Waiting for disposal ensures every file is closed and complete before it is read.
        spill.DisposeAsync().AsTask().Wait();
        var files = Directory.GetFiles(dir).OrderBy(f => f).ToArray();
        Assert.True(files.Length > 1);
        // Across all files, no line is lost or duplicated.
        Assert.Equal(4, files.Sum(f => File.ReadAllLines(f).Length));
        // A new sink on the same directory takes its file index from the files already there.
        Assert.Equal(files.Length, new SpillSink(dir).CurrentFileIndex);
    }

    [Fact]
    public void Watchdogs_ReportHangsAndHeartbeat()
    {
        using var h = ObservabilityTestHarness.Create();
        var threshold = GpuHangWatchdog.HangThresholdMs;
        // A threshold of 0 makes any open operation count as hung at the first check.
        GpuHangWatchdog.HangThresholdMs = 0;
        try
        {
            using (GpuHangWatchdog.Begin("raytrace"))
            {
                Thread.Sleep(5);
                GpuHangWatchdog.CheckOnceForTests();
                // A second check of the same operation adds no second crash, as the single crash
                // below shows.
                GpuHangWatchdog.CheckOnceForTests();
            }
        }
        finally
        {
            GpuHangWatchdog.HangThresholdMs = threshold;
        }
        Assert.Equal("GpuHang", ((CrashPayload)Assert.Single(h.OfKind(SignalKind.Crash)).Payload).Fault);
        // The hang also produces exactly one WARN log in "gpu.hang".
        Assert.Equal(LogLevel.WARN, ((LogPayload)Assert.Single(h.InComponent("gpu.hang"), s => s.Kind == SignalKind.Log).Payload).Level);

        Heartbeat.Start();
        try
        {
            // Waits up to 5 s for the first heartbeat.
            SpinWait.SpinUntil(() => h.InComponent("diag.heartbeat").Any(), 5000);
        }
        finally
        {
            Heartbeat.Stop();
        }
        // Ticks are counted from 1.
        Assert.Contains("heartbeat tick=1", ((LogPayload)h.InComponent("diag.heartbeat").First().Payload).Message);
    }

    [Fact]
    public void UiThreadWatchdog_ReportsFreezeOnceWithStack()
    {
        UiThreadWatchdog.Stop(); // the plug-in's own watchdog, when the host has started it
        using var h = ObservabilityTestHarness.Create();
        // Stands in for the UI thread.
        var ui = new BlockingContext();
        var prior = SynchronizationContext.Current;
        UiThreadWatchdog.TickIntervalMs = 20;
        // The 400 ms block below is four times this 100 ms threshold.
        UiThreadWatchdog.WarnThresholdMs = 100;
        UiThreadWatchdog.SetStackSnapshotter(tid => "stack of " + tid);
        try
        {
            // Start runs with the blocking context current, and the test thread's own context is
            // put back right after.
            SynchronizationContext.SetSynchronizationContext(ui);
            UiThreadWatchdog.Start();
            SynchronizationContext.SetSynchronizationContext(prior);
            // Queues a 400 ms sleep on the context thread; anything posted after it waits until
            // the sleep ends.
            ui.Block(400);
            SpinWait.SpinUntil(() => h.InComponent("ui.freeze").Any(), 5000);
            // The block continues after the first report, so a repeated report would show up as a
            // second freeze signal.
            Thread.Sleep(200);
        }
        finally
        {
            UiThreadWatchdog.Stop();
            UiThreadWatchdog.SetStackSnapshotter(null);
            // These are the values the test puts back.
            UiThreadWatchdog.TickIntervalMs = 100;
            UiThreadWatchdog.WarnThresholdMs = 500;
            // Ends the context thread's loop once its queue drains.
            ui.Dispose();
        }
        var freeze = (LogPayload)Assert.Single(h.InComponent("ui.freeze")).Payload;
        Assert.Equal(LogLevel.WARN, freeze.Level);
        Assert.StartsWith("stack of ", (string)freeze.Attrs!["stack"]);
    }

    [Fact]
    public void LegacyLogEntryReader_ParsesLinesAndRejectsJunk()
    {
        Assert.True(LegacyLogEntryReader.TryParseJsonLine(
            """{"timestamp":"t","level":"WARN","component":"bridge","message":"m","context":{"operation":"op","duration":2.5}}""",
            out var entry));
        Assert.Equal("bridge", entry!.Component);
        Assert.Equal("op", entry.Context!.Operation);
        Assert.Equal(2.5, entry.Context.DurationMs);
        // "null" is valid JSON but not an object, so parsing fails.
        Assert.False(LegacyLogEntryReader.TryParseJsonLine("null", out _));
        // Malformed input returns false rather than throwing.
        Assert.False(LegacyLogEntryReader.TryParseJsonLine("{not json", out _));
    }

    /// <summary>A one-thread context whose thread can be held busy, like a blocked UI thread.</summary>
    private sealed class BlockingContext : SynchronizationContext, IDisposable
    {
        /// <summary>
        /// Actions run one at a time, in order, on a single thread.
        /// </summary>
        private readonly System.Collections.Concurrent.BlockingCollection<Action> _queue = new();
        private readonly Thread _thread;

        public BlockingContext()
        {
            // The background thread does not keep the process alive; the loop ends once adding is
            // completed and the queue is empty.
            _thread = new Thread(() => { foreach (var a in _queue.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            _thread.Start();
        }

        public void Block(int ms) => _queue.Add(() => Thread.Sleep(ms));

        /// <summary>
        /// Every posted callback runs on the context thread, behind any queued block.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => _queue.Add(() => d(state));

        public void Dispose() => _queue.CompleteAdding();
    }
}
