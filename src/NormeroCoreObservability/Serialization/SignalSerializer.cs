/*
 * Turns a Signal into one compact JSON object. ToJsonLine writes through a Utf8JsonWriter into a
 * memory buffer and decodes the result as UTF-8 text, while WriteSignal can also write into a
 * caller's own writer. WriteSignal first emits a shared envelope: timestamp, session, build, kind,
 * optional trace ids, component and thread. It then dispatches on the payload's runtime type to
 * one of five payload writers. Those writers send free-form dictionaries through WriteDict and
 * WriteValue, which map common CLR types to JSON types and fall back to ToString text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Normero.Core.Observability.Serialization
{
    /// <summary>
    /// Serialises a <see cref="Signal"/> into the single-line JSON wire format.
    /// </summary>
    public static class SignalSerializer
    {
        /// <summary>
        /// Indented false keeps each object on a single line, which the one-signal-per-line files
        /// rely on. Validation stays on, so a mismatched start or end call throws.
        /// </summary>
        private static readonly JsonWriterOptions WriterOpts = new()
        {
            Indented = false,
            SkipValidation = false
        };

        public static string ToJsonLine(Signal signal)
        {
            // 256 is only the starting capacity; the stream grows as the JSON gets longer.
            using var ms = new MemoryStream(256);
            // The writer is disposed in its own block before ms.ToArray. Disposing flushes its
            // buffered bytes into the stream, so reading the stream earlier could return truncated
            // JSON.
            using (var w = new Utf8JsonWriter(ms, WriterOpts))
            {
                WriteSignal(w, signal);
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Writes one complete object into w but does not flush it, so the caller owns flushing.
        /// </summary>
        public static void WriteSignal(Utf8JsonWriter w, Signal s)
        {
            // The ts format appends Z as literal text and does not convert the value, so
            // TimestampUtc is taken as already being UTC.
            w.WriteStartObject();

            // Common envelope.
            w.WriteString("ts",    s.TimestampUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
            w.WriteString("sess",  s.SessionId);
            // sess, build and comp are always written, as JSON null when unset; user appears only
            // when UserHash is non-null.
            if (s.UserHash != null) w.WriteString("user", s.UserHash);
            w.WriteString("build", s.Build);
            w.WriteString("kind",  KindToken(s.Kind));

            // The property pattern binds ids only when Ids is non-null. trace_id and span_id then
            // always appear, and parent_id only when ParentId is set.
            if (s.Ids is { } ids)
            {
                w.WriteString("trace_id", ids.TraceId);
                w.WriteString("span_id",  ids.SpanId);
                if (ids.ParentId != null) w.WriteString("parent_id", ids.ParentId);
            }

            w.WriteString("comp",  s.Component);
            w.WriteNumber("thr",   s.ThreadId);

            // An unknown or null payload throws after the envelope is already in w, leaving the
            // writer mid-object.
            switch (s.Payload)
            {
                case LogPayload  p: WriteLog   (w, p); break;
                case MetricPayload p: WriteMetric(w, p); break;
                case SpanPayload  p: WriteSpan (w, p); break;
                case CrashPayload p: WriteCrash(w, p); break;
                case MlPayload   p: WriteMl    (w, p); break;
                default:             throw new InvalidOperationException(
                    "Unknown payload " + (s.Payload?.GetType().Name ?? "null"));
            }

            w.WriteEndObject();
        }

        private static void WriteLog(Utf8JsonWriter w, LogPayload p)
        {
            // The enum is written as its member name, not its numeric value.
            w.WriteString("level",  p.Level.ToString());
            w.WriteString("msg",    p.Message);
            if (p.Op     != null) w.WriteString("op",    p.Op);
            if (p.Phase  != null) w.WriteString("phase", p.Phase);
            if (p.DurationMs is { } ms) w.WriteNumber("dur_ms", ms);
            WriteAttrs(w, p.Attrs);
        }

        private static void WriteMetric(Utf8JsonWriter w, MetricPayload p)
        {
            w.WriteString("name", p.Name);
            w.WriteString("type", p.Type.ToString()); // "Counter","Gauge","Histogram","UpDownCounter"
            w.WriteNumber("value", p.Value);
            w.WriteString("unit",  p.Unit);
            WriteAttrs(w, p.Attrs);
        }

        private static void WriteSpan(Utf8JsonWriter w, SpanPayload p)
        {
            w.WriteString("name", p.Name);
            w.WriteString("status", p.Status.ToString()); // "Unset","Ok","Error"
            w.WriteNumber("start_ns", p.StartUnixNs);
            w.WriteNumber("end_ns",   p.EndUnixNs);
            WriteAttrs(w, p.Attrs);
            // The events array is left out when Events is null or empty. The ! after Events only
            // silences the compiler, since the pattern has already ruled out null.
            if (p.Events is { Count: > 0 })
            {
                w.WriteStartArray("events");
                foreach (var e in p.Events!)
                {
                    w.WriteStartObject();
                    w.WriteString("name", e.Name);
                    w.WriteNumber("ns",   e.UnixNs);
                    WriteAttrs(w, e.Attrs);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }
        }

        private static void WriteCrash(Utf8JsonWriter w, CrashPayload p)
        {
            w.WriteString("fault", p.Fault);
            if (p.Module            != null) w.WriteString("module", p.Module);
            if (p.HResult           != null) w.WriteString("hresult", p.HResult);
            if (p.DumpRelativePath  != null) w.WriteString("dump",    p.DumpRelativePath);
            if (p.StackTextRelativePath != null) w.WriteString("stack", p.StackTextRelativePath);
            // preceding_signals is written even when zero, unlike the optional string fields above
            // it.
            w.WriteNumber("preceding_signals", p.PrecedingSignals);
        }

        private static void WriteMl(Utf8JsonWriter w, MlPayload p)
        {
            w.WriteString("event_name", p.EventName);
            // Inputs and Outputs must be non-null, because WriteDict enumerates them without a
            // check; Context and Quality are optional.
            WriteDict(w, "inputs",  p.Inputs);
            WriteDict(w, "outputs", p.Outputs);
            if (p.Context != null) WriteDict(w, "context", p.Context);
            if (p.Quality != null) WriteDict(w, "quality", p.Quality);
        }

        private static void WriteAttrs(Utf8JsonWriter w, IReadOnlyDictionary<string, object?>? attrs)
        {
            // A null or empty dictionary leaves the attrs key out entirely, so an empty attrs
            // object never appears.
            if (attrs == null || attrs.Count == 0) return;
            WriteDict(w, "attrs", attrs);
        }

        private static void WriteDict(Utf8JsonWriter w, string key, IReadOnlyDictionary<string, object?> dict)
        {
            w.WriteStartObject(key);
            // Entries are written in the dictionary's own enumeration order.
            foreach (var kv in dict) WriteValue(w, kv.Key, kv.Value);
            w.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter w, string key, object? value)
        {
            // DateTime uses the round-trip "O" form, and Guid uses "N", which is 32 hex digits
            // with no hyphens. Any other type, such as an enum, becomes its ToString text, and a
            // null ToString result becomes an empty string.
            switch (value)
            {
                case null:      w.WriteNull(key); break;
                case string s:  w.WriteString(key, s); break;
                case bool b:    w.WriteBoolean(key, b); break;
                case int  i:    w.WriteNumber(key, i); break;
                case long l:    w.WriteNumber(key, l); break;
                // Utf8JsonWriter rejects NaN and infinities, so a non-finite double or float
                // throws here.
                case double d:  w.WriteNumber(key, d); break;
                case float f:   w.WriteNumber(key, f); break;
                case decimal m: w.WriteNumber(key, m); break;
                case DateTime dt: w.WriteString(key, dt.ToString("O")); break;
                case Guid g:    w.WriteString(key, g.ToString("N")); break;
                default:        w.WriteString(key, value.ToString() ?? string.Empty); break;
            }
        }

        /// <summary>
        /// Kinds not listed map to "unknown" rather than throwing, unlike the payload switch.
        /// </summary>
        private static string KindToken(SignalKind kind) => kind switch
        {
            SignalKind.Log    => "log",
            SignalKind.Metric => "metric",
            SignalKind.Span   => "span",
            SignalKind.Crash  => "crash",
            SignalKind.Ml     => "ml",
            _                 => "unknown"
        };
    }
}
