using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Normero.Core.Observability;

/// <summary>
/// ActivitySource wrapper. StartRoot / StartSpan return null when no listener
/// records the activity (e.g. the sampler dropped it).
/// </summary>
public static class Tracer
{
    /// <summary>Name of the shared <see cref="ActivitySource"/>.</summary>
    public const string SourceName = "Normero";

    /// <summary>
    /// Shared source for all Normero activities. Listened to by
    /// <see cref="TraceSampler"/>.
    /// </summary>
    public static readonly ActivitySource Source = new(
        SourceName,
        typeof(Tracer).Assembly.GetName().Version?.ToString() ?? "0.0.0");

    /// <summary>
    /// Start an activity at the outer boundary of a user action. Returns null
    /// when the activity is not recorded — callers MUST handle the null case
    /// (use ?.).
    /// </summary>
    /// <remarks>
    /// Caller owns disposal of the returned <see cref="IDisposable"/>. The
    /// caller is expected to pass it via the normal using-declaration:
    /// <code>using var _ = Tracer.StartRoot("command.x", "command");</code>
    /// </remarks>
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Ownership transfers to caller via IDisposable return value.")]
    public static IDisposable? StartRoot(string name, string component) =>
        StartSpan(name, component, attrs: null, kind: ActivityKind.Internal);

    /// <summary>
    /// Start a child span attached to the currently ambient activity. When no
    /// ambient activity exists, the span becomes a root. Returns null when the
    /// activity is not recorded.
    /// </summary>
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Ownership transfers to caller via IDisposable return value.")]
    public static IDisposable? StartSpan(
        string name,
        string component,
        IReadOnlyDictionary<string, object>? attrs = null,
        ActivityKind kind = ActivityKind.Internal)
    {
        // Returns null when no listener is attached or the sampler answered None, so nothing below
        // runs for dropped spans.
        var activity = Source.StartActivity(name, kind);
        if (activity is null)
        {
            return null;
        }

        // "comp" is set before caller attrs, so an attrs entry keyed "comp" overwrites the
        // component tag.
        activity.SetTag("comp", component);
        if (attrs is not null)
        {
            foreach (var kvp in attrs)
            {
                activity.SetTag(kvp.Key, kvp.Value);
            }
        }

        // The scope is what emits the span; disposing it is the only path that reaches
        // Runtime.EmitSpanOnStop.
        return new ActivityScope(activity);
    }

    /// <summary>
    /// Current ambient trace ids. Null when no activity is active.
    /// </summary>
    public static (string traceId, string spanId, string? parentSpanId)? CurrentIds()
    {
        var activity = Activity.Current;
        if (activity is null)
        {
            return null;
        }
        return (
            activity.TraceId.ToHexString(),
            activity.SpanId.ToHexString(),
            activity.ParentSpanId == default ? null : activity.ParentSpanId.ToHexString()
        );
    }

    /// <summary>
    /// Activity Disposable. When disposed, hands the activity to
    /// Runtime.EmitSpanOnStop and disposes the underlying Activity.
    /// </summary>
    private sealed class ActivityScope : IDisposable
    {
        private readonly Activity _activity;
        private bool _disposed;

        public ActivityScope(Activity activity) => _activity = activity;

        public void Dispose()
        {
            // Guards against double disposal so a span is emitted at most once.
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            try
            {
                // Emitted before the Activity is disposed so the stopped activity's data is still
                // readable; the finally still disposes it if emitting throws.
                _activity.Stop();
                Runtime.EmitSpanOnStop(_activity);
            }
            finally
            {
                _activity.Dispose();
            }
        }
    }
}
