namespace Normero.Core.Observability
{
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
}
