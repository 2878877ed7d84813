using System;
using System.Collections.Generic;
using System.Linq;
using Normero.Core.Observability.Sinks;

namespace Normero.Core.Observability.Testing;

/// <summary>
/// Swap-in harness for unit tests. Installs an <see cref="InMemorySink"/>,
/// enables emission, sets a synthetic SessionContext when none is initialized,
/// and exposes query helpers tests can use to assert on captured signals.
///
/// <para>
/// Usage:
/// <code>
/// using var harness = ObservabilityTestHarness.Create();
/// // ... call commands under test ...
/// var signals = harness.OfKind(SignalKind.Span);
/// Assert.Equal(2, signals.Count());
/// </code>
/// </para>
/// </summary>
public sealed class ObservabilityTestHarness : IDisposable
{
    private readonly ISink _priorSink;
    private readonly bool _priorEmitEnabled;
    private readonly SessionContext? _priorContext;
    private bool _disposed;

    /// <summary>The in-memory sink capturing emitted signals.</summary>
    public InMemorySink Sink { get; }

    private ObservabilityTestHarness(InMemorySink sink, ISink priorSink, bool priorEmitEnabled, SessionContext? priorContext)
    {
        Sink = sink;
        _priorSink = priorSink;
        _priorEmitEnabled = priorEmitEnabled;
        _priorContext = priorContext;
    }

    /// <summary>
    /// Install a test-mode Runtime with an InMemorySink and, when no session
    /// is initialized, a synthetic SessionContext. Caller is responsible for
    /// wrapping in a using-statement so cleanup happens even on test failure.
    /// </summary>
    public static ObservabilityTestHarness Create(string sessionId = "rhino_test_session", string build = "test-0.0.0")
    {
        var priorSink = Runtime.Sink;
        var priorEmit = Runtime.EmitEnabled;
        // Null when no session existed, which is why Dispose restores the context only when one
        // was captured.
        SessionContext? priorContext = SessionContext.IsInitialized ? SessionContext.Current : null;

        if (!SessionContext.IsInitialized)
        {
            // DenyAll consent keeps the synthetic session from granting any consent-gated
            // behaviour during tests.
            Runtime.SetSessionContext(new SessionContext(
                sessionId,
                "u_testhash",
                build,
                "test",
                "test",
                Environment.OSVersion.VersionString,
                "(test)",
                ConsentFlags.DenyAll
            ));
        }

        var sink = new InMemorySink();
        // The sink is swapped and emission enabled after the context is set, so no signal is
        // captured without a session.
        Runtime.SetSink(sink);
        Runtime.SetEmitEnabled(true);

        return new ObservabilityTestHarness(sink, priorSink, priorEmit, priorContext);
    }

    /// <summary>Signals matching the supplied kind.</summary>
    public IEnumerable<Signal> OfKind(SignalKind kind) =>
        Sink.Snapshot().Where(s => s.Kind == kind);

    /// <summary>Signals whose Component starts with the supplied prefix.</summary>
    public IEnumerable<Signal> InComponent(string prefix) =>
        Sink.Snapshot().Where(s => s.Component.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>Signals sharing a TraceId (useful for parent/child assertions).</summary>
    public IEnumerable<Signal> WithTraceId(string traceId) =>
        Sink.Snapshot().Where(s => s.Ids is not null && s.Ids.Value.TraceId == traceId);

    /// <summary>Total captured count.</summary>
    public int Count => Sink.Count;

    /// <summary>Drain the captured signals — useful inside long-running tests.</summary>
    public void Clear() => Sink.Drain();

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        // Restores sink and emit flag unconditionally; a synthetic SessionContext installed by
        // Create is left in place.
        Runtime.SetSink(_priorSink);
        Runtime.SetEmitEnabled(_priorEmitEnabled);
        if (_priorContext is not null)
        {
            Runtime.SetSessionContext(_priorContext);
        }
    }
}
