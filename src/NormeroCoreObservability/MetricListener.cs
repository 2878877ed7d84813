using System.Diagnostics.Metrics;

namespace Normero.Core.Observability;

/// <summary>
/// Subscribes to the in-process <see cref="Meter"/> named <c>Normero</c>
/// and converts every <c>Counter&lt;T&gt;</c>/<c>Histogram&lt;T&gt;</c>/<c>Gauge&lt;T&gt;</c>
/// observation into a <see cref="Signal"/> so the unified pipeline carries them
/// alongside spans, logs, AI requests, etc.
/// </summary>
/// <remarks>
/// <para>
/// <b>Reentrancy.</b> We must not call <see cref="System.Diagnostics.Metrics.Counter{T}.Add"/>
/// from inside the emit path because that would re-enter the listener and
/// recurse.
/// </para>
/// <para>
/// <b>Install order.</b> Call <see cref="Install"/> AFTER <see cref="Runtime.Init"/>,
/// BEFORE the first <see cref="Instruments"/> observation. Late installs miss observations.
/// </para>
/// </remarks>
public static class MetricListener
{
    private static readonly object _lock = new();
    private static System.Diagnostics.Metrics.MeterListener? _listener;

    /// <summary>Subscribe to every observation on the <c>Normero</c> meter.</summary>
    public static void Install()
    {
        lock (_lock)
        {
            // Repeated installs are no-ops; only the first creates and starts a listener.
            if (_listener is not null) return;
            var l = new System.Diagnostics.Metrics.MeterListener
            {
                InstrumentPublished = (instrument, listener) =>
                {
                    // Prefix match with ordinal comparison: meters named "Normero" or anything
                    // starting with it are enabled, all others are ignored.
                    if (instrument.Meter.Name.StartsWith(Instruments.MeterName,
                            StringComparison.Ordinal))
                    {
                        listener.EnableMeasurementEvents(instrument, state: null);
                    }
                },
            };
            l.SetMeasurementEventCallback<long>(OnLong);
            l.SetMeasurementEventCallback<double>(OnDouble);
            // Int and float measurements are widened to long and double so all four numeric types
            // share one emit path.
            l.SetMeasurementEventCallback<int>((inst, val, tags, _) => OnLong(inst, val, tags, null));
            l.SetMeasurementEventCallback<float>((inst, val, tags, _) => OnDouble(inst, val, tags, null));
            // Start runs after the callbacks are set so the first enabled measurement already has
            // a handler.
            l.Start();
            _listener = l;
        }
    }

    /// <summary>Tear-down. Safe to call early-exit.</summary>
    public static void Uninstall()
    {
        lock (_lock)
        {
            // Disposing stops callbacks; clearing the field lets a later Install create a fresh
            // listener.
            _listener?.Dispose();
            _listener = null;
        }
    }

    private static void OnLong(Instrument instrument, long value, ReadOnlySpan<KeyValuePair<string, object?>> tags, object? _)
        => Emit(instrument, value, tags);

    private static void OnDouble(Instrument instrument, double value, ReadOnlySpan<KeyValuePair<string, object?>> tags, object? _)
        => Emit(instrument, value, tags);

    /// <summary>
    /// Longs are passed as doubles, so values beyond 2^53 lose precision.
    /// </summary>
    private static void Emit(Instrument instrument, double value, ReadOnlySpan<KeyValuePair<string, object?>> tags)
    {
        try
        {
            // Both checks drop the measurement silently; observations made before the session is
            // initialized are lost, not buffered.
            if (!Observability.Runtime.EmitEnabled) return;
            if (!SessionContext.IsInitialized)      return;

            // Dictionary<string, object?> already satisfies the
            // IReadOnlyDictionary<string, object?> contract consumed by
            // MetricPayload, so the conversion is a single allocation.
            Dictionary<string, object?>? tagDict = null;
            // With no tags the payload carries null tags instead of an empty dictionary.
            if (tags.Length > 0)
            {
                // A repeated tag key keeps the last value.
                tagDict = new Dictionary<string, object?>(tags.Length);
                foreach (var tag in tags)
                    tagDict[tag.Key] = tag.Value;
            }

            var type = ClassifyInstrument(instrument);
            var component = DeriveComponent(instrument.Name);

            var payload = new MetricPayload(
                Name: instrument.Name,
                Type: type,
                Value: value,
                Unit: instrument.Unit ?? string.Empty,
                Attrs: tagDict);

            Observability.Runtime.Emit(Observability.Runtime.BuildSignal(
                kind: SignalKind.Metric,
                component: component,
                payload: payload));
        }
        catch
        {
            // The metric listener runs on the instrument's emitting thread.
            // Never let a serialization or dispatcher race tear that thread down.
        }
    }

    /// <summary>
    /// Classification goes by the runtime type name, so Counter`1 and Histogram`1 match by prefix;
    /// unknown types fall back to Counter.
    /// </summary>
    private static MetricType ClassifyInstrument(Instrument i)
    {
        var typeName = i.GetType().Name;
        if (typeName.StartsWith("Counter", StringComparison.Ordinal)) return MetricType.Counter;
        // Never reached for UpDownCounter types because the Counter prefix check above does not
        // match them; order matters only for names sharing a prefix.
        if (typeName.StartsWith("UpDownCounter", StringComparison.Ordinal)) return MetricType.UpDownCounter;
        if (typeName.StartsWith("Histogram", StringComparison.Ordinal)) return MetricType.Histogram;
        if (typeName.StartsWith("Gauge", StringComparison.Ordinal)) return MetricType.Gauge;
        if (typeName.StartsWith("ObservableGauge", StringComparison.Ordinal)) return MetricType.Gauge;
        if (typeName.StartsWith("ObservableCounter", StringComparison.Ordinal)) return MetricType.Counter;
        if (typeName.StartsWith("ObservableUpDownCounter", StringComparison.Ordinal)) return MetricType.UpDownCounter;
        return MetricType.Counter;
    }

    /// <summary>
    /// Strips the last segment: "bridge.roundtrip.duration_ms" gives "bridge.roundtrip", and a name
    /// without a dot is returned whole.
    /// </summary>
    private static string DeriveComponent(string metricName)
    {
        if (string.IsNullOrEmpty(metricName)) return "metric";
        var dot = metricName.LastIndexOf('.');
        return dot > 0 ? metricName[..dot] : metricName;
    }
}
