/*
 * Adds W3C trace context headers from the current Activity to outgoing HTTP requests, then passes
 * each request to the inner handler. InjectTraceContext skips requests when there is no activity
 * or its ID format is not W3C, and it never replaces headers the caller already set.
 * BuildTraceparent builds the header from version 00, the trace id, the span id and the sampled
 * flag.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Normero.Core.Observability
{
    public sealed class NormeroHttpMessageHandler : DelegatingHandler
    {
        private const string TraceparentHeader = "traceparent";
        private const string TracestateHeader = "tracestate";

        public NormeroHttpMessageHandler() { }

        public NormeroHttpMessageHandler(HttpMessageHandler inner) : base(inner) { }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            InjectTraceContext(request);
            return base.SendAsync(request, cancellationToken);
        }

        internal static void InjectTraceContext(HttpRequestMessage? request)
        {
            if (request is null)
                return;

            var activity = Activity.Current;
            if (activity is null)
                return;

            // parita s C++: bez W3C ID nemá smysl posílat header (zbytečný šum).
            if (activity.IdFormat != ActivityIdFormat.W3C)
                return;

            try
            {
                var traceparent = BuildTraceparent(activity);
                // A null result means neither header is added, tracestate included.
                if (traceparent is null)
                    return;

                // TryAddWithoutValidation — bez HttpHeaders UTF-8 guardu.
                if (!request.Headers.Contains(TraceparentHeader))
                    request.Headers.TryAddWithoutValidation(TraceparentHeader, traceparent);

                var tracestate = activity.TraceStateString;
                // tracestate is sent only when non-empty and only if the request does not already
                // carry one.
                if (!string.IsNullOrEmpty(tracestate) && !request.Headers.Contains(TracestateHeader))
                    request.Headers.TryAddWithoutValidation(TracestateHeader, tracestate);
            }
            catch
            {
            }
        }

        internal static string? BuildTraceparent(Activity activity)
        {
            if (activity is null)
                return null;

            var traceIdHex = activity.TraceId != default ? activity.TraceId.ToHexString() : null;
            var spanIdHex = activity.SpanId != default ? activity.SpanId.ToHexString() : null;
            if (string.IsNullOrEmpty(traceIdHex) || string.IsNullOrEmpty(spanIdHex))
                return null;

            // Only the Recorded bit is carried, e.g. a recorded activity gives "00-<32 hex trace
            // id>-<16 hex span id>-01", otherwise the last field is "00".
            var flags = (activity.ActivityTraceFlags & ActivityTraceFlags.Recorded) != 0 ? "01" : "00";
            return $"00-{traceIdHex}-{spanIdHex}-{flags}";
        }
    }
}
