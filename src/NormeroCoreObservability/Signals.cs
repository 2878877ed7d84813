using System.Collections.Generic;

namespace Normero.Core.Observability;

/// <summary>
/// Factory methods for constructing Signals. These methods pack the per-kind
/// payload and hand off to Runtime.BuildSignal.
/// </summary>
public static class Signals
{
    /// <summary>
    /// Packs the arguments into a LogPayload; op, phase, durationMs and attrs are optional and stay
    /// null when omitted.
    /// </summary>
    public static Signal Log(
        LogLevel level,
        string component,
        string message,
        string? op = null,
        string? phase = null,
        double? durationMs = null,
        IReadOnlyDictionary<string, object>? attrs = null)
    {
        var payload = new LogPayload(level, message, op, phase, durationMs, attrs);
        return Runtime.BuildSignal(SignalKind.Log, component, payload);
    }

    /// <summary>
    /// Metric signal; value and unit travel together in the payload, so unit should name what value
    /// measures (for example "ms").
    /// </summary>
    public static Signal Metric(
        string name,
        MetricType type,
        double value,
        string unit,
        string component,
        IReadOnlyDictionary<string, object>? attrs = null)
    {
        var payload = new MetricPayload(name, type, value, unit, attrs);
        return Runtime.BuildSignal(SignalKind.Metric, component, payload);
    }

    /// <summary>
    /// The caller builds the CrashPayload itself; this only tags it with SignalKind.Crash and the
    /// component.
    /// </summary>
    public static Signal Crash(string component, CrashPayload payload) =>
        Runtime.BuildSignal(SignalKind.Crash, component, payload);

    /// <summary>
    /// AI / ML event signal carrying an <see cref="MlPayload"/>.
    /// </summary>
    public static Signal Ml(string component, MlPayload payload) =>
        Runtime.BuildSignal(SignalKind.Ml, component, payload);
}
