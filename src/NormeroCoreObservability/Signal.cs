using System.Text.Json.Serialization;

namespace Normero.Core.Observability;

/// <summary>
/// Top-level envelope for every signal.
/// </summary>
public sealed record Signal(
    DateTime TimestampUtc,
    string SessionId,
    string UserHash,
    string Build,
    SignalKind Kind,
    SpanIds? Ids,
    string Component,
    int ThreadId,
    object Payload);

/// <summary>
/// KindToken maps these to lowercase wire tokens; a new member needs a mapping there or it is
/// written as "unknown".
/// </summary>
public enum SignalKind
{
    Log,
    Metric,
    Span,
    Crash,
    Ml
}

/// <summary>
/// Names are written verbatim as the log "level" value.
/// </summary>
public enum LogLevel { DEBUG, INFO, WARN, ERROR }

public enum MetricType { Counter, UpDownCounter, Gauge, Histogram }

public enum SpanStatus { Unset, Ok, Error }
