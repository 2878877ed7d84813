/*
 * Checks ML signals against the schemas in MlEventRegistry as a Runtime enricher. Install
 * registers Validate once, and Runtime.Emit then passes every emitted signal through it. An ML
 * event with an unknown name, or with required input or output keys missing, becomes a WARN log
 * signal and is not forwarded as ML.
 */
using System.Collections.Generic;

namespace Normero.Core.Observability;

public static class MlEventValidator
{
    private static readonly object _lock = new();
    private static bool _installed;

    public static void Install()
    {
        // The lock and the flag together stop Validate from being added twice, even when Install
        // races on several threads, so no signal is validated twice.
        lock (_lock)
        {
            if (_installed) return;
            Runtime.AddEnricher(Validate);
            _installed = true;
        }
    }

    public static Signal Validate(Signal signal)
    {
        // Any signal that is not an ML signal carrying an MlPayload is returned unchanged.
        if (signal.Kind != SignalKind.Ml)
            return signal;

        if (signal.Payload is not MlPayload ml)
            return signal;

        if (!MlEventRegistry.TryGet(ml.EventName, out var schema))
            return ToWarn(signal, $"ml_event rejected: unknown event_name '{ml.EventName}'");

        var missingInputs = FindMissing(schema.RequiredInputs, ml.Inputs);
        var missingOutputs = FindMissing(schema.RequiredOutputs, ml.Outputs);

        if (missingInputs.Count == 0 && missingOutputs.Count == 0)
            return signal;

        // For example, a schema that needs inputs a and b, given only a, produces "missing inputs:
        // [b]". The input and output parts are joined with "; ".
        var parts = new List<string>(2);
        if (missingInputs.Count > 0)
            parts.Add($"missing inputs: [{string.Join(", ", missingInputs)}]");
        if (missingOutputs.Count > 0)
            parts.Add($"missing outputs: [{string.Join(", ", missingOutputs)}]");

        return ToWarn(signal, $"ml_event rejected: {ml.EventName} — {string.Join("; ", parts)}");
    }

    private static List<string> FindMissing(IReadOnlyList<string> required, IReadOnlyDictionary<string, object?> actual)
    {
        var missing = new List<string>();
        foreach (var key in required)
        {
            // A null dictionary counts every required key as missing.
            if (actual is null || !actual.ContainsKey(key))
                missing.Add(key);
        }
        return missing;
    }

    private static Signal ToWarn(Signal original, string message)
    {
        var logPayload = new LogPayload(
            LogLevel.WARN,
            message,
            Op: null,
            Phase: null,
            DurationMs: null,
            Attrs: new Dictionary<string, object?>
            {
                ["rejected_event"] = (original.Payload as MlPayload)?.EventName,
                ["source_component"] = original.Component,
            });

        // The with-copy keeps the rejected event's timestamp, session fields, ids and thread, but
        // relabels it as a log from ml.validator.
        return original with
        {
            Kind = SignalKind.Log,
            Component = "ml.validator",
            Payload = logPayload,
        };
    }
}
