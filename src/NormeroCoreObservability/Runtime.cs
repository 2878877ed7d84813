/*
 * Holds the process-wide telemetry state: a sink, an optional ring buffer, an emit switch and an
 * enricher chain. Every signal goes through Emit, which checks the switch and session
 * initialization, runs the enrichers in registration order, and then writes to the sink. Stopped
 * activities become span signals, and BuildSignal stamps session fields and trace ids onto each
 * envelope. Flush and shutdown limit sink work with a timeout and swallow failures.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using Normero.Core.Observability.Sinks;

namespace Normero.Core.Observability;

/// <summary>
/// Central runtime registry. Plugin sets sink + session at init.
/// </summary>
public static class Runtime
{
    /// <summary>
    /// Starts as the null sink and is never null, because both setters replace null with it.
    /// </summary>
    private static ISink _sink = NullSink.Instance;
    /// <summary>
    /// Only SnapshotRecentSignals reads this; Emit writes to _sink alone.
    /// </summary>
    private static RingSink? _ringSink;
    /// <summary>
    /// Stays false until Initialize or SetEmitEnabled, so nothing is emitted before setup.
    /// </summary>
    private static bool _emitEnabled;
    private static readonly List<Func<Signal, Signal>> _enrichers = new();
    private static readonly object _enricherLock = new();

    public static void Initialize(SessionContext ctx, ISink sink, bool emitEnabled)
    {
        SessionContext.SetCurrent(ctx);
        _sink = sink ?? NullSink.Instance;
        _emitEnabled = emitEnabled;
    }

    public static void SetSessionContext(SessionContext ctx)
    {
        SessionContext.SetCurrent(ctx);
    }

    public static void SetSink(ISink sink) => _sink = sink ?? NullSink.Instance;

    public static ISink Sink => _sink;

    public static void SetRingSink(RingSink ring) => _ringSink = ring;

    public static IReadOnlyList<Signal> SnapshotRecentSignals() =>
        _ringSink?.Snapshot() ?? Array.Empty<Signal>();

    public static void SetEmitEnabled(bool enabled) => _emitEnabled = enabled;

    public static bool EmitEnabled => _emitEnabled;

    public static void AddEnricher(Func<Signal, Signal> enricher)
    {
        if (enricher is null) return;
        lock (_enricherLock) _enrichers.Add(enricher);
    }

    public static void Emit(Signal signal)
    {
        if (!_emitEnabled) return;
        if (!SessionContext.IsInitialized) return;
        try
        {
            Signal s = signal;
            // Holding the lock during iteration keeps AddEnricher from changing the list
            // mid-enumeration. If an enricher throws, it is skipped and the signal it received
            // passes on to the next one.
            lock (_enricherLock)
            {
                foreach (var enricher in _enrichers)
                {
                    try { s = enricher(s); } catch { }
                }
            }
            _sink.Emit(s);
        }
        catch
        {
            // Swallow — module infrastructure failure must never propagate
        }
    }

    /// <summary>
    /// Builds a SpanPayload from the activity.
    /// </summary>
    public static void EmitSpanOnStop(Activity? a)
    {
        if (!_emitEnabled || a is null) return;

        Dictionary<string, object?>? attrs = null;
        // attrs stays null when the activity has no tags.
        foreach (var tag in a.TagObjects)
        {
            attrs ??= new Dictionary<string, object?>();
            attrs[tag.Key] = tag.Value;
        }

        var status = a.Status switch
        {
            ActivityStatusCode.Ok => SpanStatus.Ok,
            ActivityStatusCode.Error => SpanStatus.Error,
            _ => SpanStatus.Unset,
        };

        // A string "comp" tag wins; failing that, the ActivitySource name is used, and otherwise
        // "unknown".
        var comp = (attrs is not null && attrs.TryGetValue("comp", out var c) && c is string cs)
            ? cs
            : a.Source?.Name ?? "unknown";

        var payload = new SpanPayload(
            Name: a.OperationName,
            Status: status,
            StartUnixNs: ToUnixNs(a.StartTimeUtc),
            EndUnixNs: ToUnixNs(a.StartTimeUtc + a.Duration),
            Attrs: attrs,
            Events: null);

        // Ids come from the stopped activity itself: Activity.Current is by now its parent or null.
        var sig = BuildSignal(SignalKind.Span, comp, payload, a);
        Emit(sig);
    }

    /// <summary>
    /// Needs a session context, because SessionContext.Current throws when none has been set.
    /// </summary>
    internal static Signal BuildSignal(SignalKind kind, string component, object payload, Activity? activity = null)
    {
        var ctx = SessionContext.Current;
        SpanIds? ids = null;
        var current = activity ?? Activity.Current;
        if (current is not null)
        {
            // A default parent span id, meaning a root span, becomes a null ParentId.
            ids = new SpanIds(
                current.TraceId.ToHexString(),
                current.SpanId.ToHexString(),
                current.ParentSpanId == default ? null : current.ParentSpanId.ToHexString());
        }

        return new Signal(
            TimestampUtc: DateTime.UtcNow,
            SessionId: ctx.SessionId,
            UserHash: ctx.UserHash,
            Build: ctx.Build,
            Kind: kind,
            Ids: ids,
            Component: component,
            ThreadId: System.Threading.Thread.CurrentThread.ManagedThreadId,
            Payload: payload);
    }

    /// <summary>
    /// Converts through fractional milliseconds: 1.5 ms after the epoch gives 1_500_000 ns, with
    /// precision limited by the double.
    /// </summary>
    private static long ToUnixNs(DateTime dt) =>
        (long)((dt.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc))
            .TotalMilliseconds * 1_000_000L);

    public static async Task FlushAsync(TimeSpan timeout)
    {
        try
        {
            // The token cancels once the timeout passes. Both cancellation and sink errors are
            // swallowed, so callers never see them.
            using var cts = new CancellationTokenSource(timeout);
            await _sink.FlushAsync(cts.Token).ConfigureAwait(false);
        }
        catch { }
    }

    public static async Task ShutdownAsync(TimeSpan timeout)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            await _sink.FlushAsync(cts.Token).ConfigureAwait(false);
            await _sink.DisposeAsync().ConfigureAwait(false);
        }
        catch { }
    }
}
