namespace Normero.Core.Observability;

/// <summary>Payload for a structured log entry.</summary>
public sealed record LogPayload(
    LogLevel Level,
    string Message,
    string? Op,
    string? Phase,
    double? DurationMs,
    IReadOnlyDictionary<string, object>? Attrs);

/// <summary>Payload for a metric sample.</summary>
public sealed record MetricPayload(
    string Name,
    MetricType Type,
    double Value,
    string? Unit,
    IReadOnlyDictionary<string, object>? Attrs);

/// <summary>Payload for a span.</summary>
public sealed record SpanPayload(
    string Name,
    SpanStatus Status,
    long StartUnixNs,
    long EndUnixNs,
    IReadOnlyDictionary<string, object>? Attrs,
    IReadOnlyList<SpanEvent>? Events);

/// <summary>Payload for a crash envelope.</summary>
public sealed record CrashPayload(
    string Fault,
    string Module,
    string HResult,
    string DumpRelativePath,
    string StackTextRelativePath,
    int PrecedingSignals);
