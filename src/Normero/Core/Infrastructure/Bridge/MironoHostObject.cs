/*
 * Exposes a command bridge to a COM client. Each call gets a short request id, its JSON payload is
 * parsed, and `CallAsync` sends the command to the `ICommandRouter` on one of three paths:
 * directly on the caller's thread for a fixed set of auth, config and status commands, marshaled
 * to the Rhino UI thread when the caller is off it, or directly otherwise. The result comes back
 * as JSON. Errors do not escape; they come back as a JSON error object. Every call logs a start
 * and an end signal and records its roundtrip time. The UI-thread path shares a static pending
 * counter that adds a short delay when many calls queue up.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Services;
using Normero.Core.Observability;

namespace Normero.Core.Infrastructure.Bridge
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IMironoHostObject))]
    [Guid("B4A14B01-0002-4000-8000-000000000002")]
    public class MironoHostObject : IMironoHostObject
    {
        private readonly ICommandRouter _router;
        /// <summary>
        /// Reads payloads case-insensitively and writes camelCase JSON with null properties omitted
        /// and enums as camelCase strings; the same options serialize both results and error
        /// objects.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions;
        private readonly string _version;

        public MironoHostObject(ICommandRouter router)
        {
            _router = router ?? throw new ArgumentNullException(nameof(router));
            // Falls back to "0.0.0" when the assembly has no version; `GetVersion` reports this
            // value.
            _version = typeof(MironoHostObject).Assembly.GetName().Version?.ToString() ?? "0.0.0";
            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
            };
            PanelLogger.LogInfo($"[MironoHostObject] Initialized (version {_version})");
        }

        /// <summary>
        /// Always returns a JSON string, even on failure: any exception from routing, marshaling,
        /// timeout or result serialization is caught below and turned into an error object, so the
        /// caller never sees a faulted task for command errors.
        /// </summary>
        public async System.Threading.Tasks.Task<string> CallAsync(string command, string payloadJson)
        {
            var startTime = DateTime.Now;
            // Concatenates the tick count, a dash and 32 GUID hex digits, then keeps the first 24
            // characters; with an 18-digit tick count that is the ticks, the dash and five GUID
            // characters.
            var requestId = ($"{startTime.Ticks}-{Guid.NewGuid():N}").Substring(0, 24);
            EmitBridgeSignal(LogLevel.DEBUG, $"[HostObject] CallAsync START: {command}", command, requestId);

            try
            {
                object payload = null;
                // Empty input and the literal strings "{}" and "null" all leave the payload null,
                // so handlers see no payload rather than an empty element.
                if (!string.IsNullOrEmpty(payloadJson) && payloadJson != "{}" && payloadJson != "null")
                {
                    try
                    {
                        // A malformed payload is only logged as a warning; the command still runs
                        // with a null payload.
                        payload = JsonSerializer.Deserialize<JsonElement>(payloadJson, _jsonOptions);
                    }
                    catch (JsonException ex)
                    {
                        PanelLogger.LogWarn($"[HostObject] Payload parse warning for {command}: {ex.Message}");
                    }
                }

                object result;
                
                // The off-UI-thread check comes first, so listed commands never wait on the UI
                // thread, even when the caller is off it.
                if (IsOffUiThreadCommand(command))
                {
                    PanelLogger.LogDebug($"[HostObject] Running {command} off UI thread (auth/config)");
                    result = await _router.HandleAsync(command, payload);
                }
                else if (Rhino.RhinoApp.InvokeRequired)
                {
                    PanelLogger.LogDebug($"[HostObject] Marshaling {command} to UI thread");
                    result = await ExecuteOnUiThreadAsync(command, payload);
                }
                else
                {
                    result = await _router.HandleAsync(command, payload);
                }

                var duration = (DateTime.Now - startTime).TotalMilliseconds;
                EmitBridgeSignal(LogLevel.DEBUG, $"[HostObject] CallAsync COMPLETE: {command} in {duration:F2}ms",
                                 command, requestId, duration);
                // The metric is recorded inside its own empty catch, so a failing instrument
                // cannot turn a successful call into an error response.
                try
                {
                    Core.Observability.Instruments.BridgeRoundtripMs.Record(
                        duration,
                        new System.Collections.Generic.KeyValuePair<string, object>("command", command),
                        new System.Collections.Generic.KeyValuePair<string, object>("request_id", requestId));
                }
                catch { }

                return JsonSerializer.Serialize(result, _jsonOptions);
            }
            catch (Exception ex)
            {
                var duration = (DateTime.Now - startTime).TotalMilliseconds;
                EmitBridgeSignal(LogLevel.ERROR, $"[HostObject] CallAsync ERROR: {command} after {duration:F2}ms - {ex.Message}",
                                 command, requestId, duration);
                if (ex.StackTrace != null)
                    PanelLogger.LogError($"[HostObject] Stack trace: {ex.StackTrace}");
                // The error shape is `success`=false, the exception message, the exception type
                // name as `code` (for example "TimeoutException" after the 60 s UI wait), the
                // command and the request id the client can match against logs.
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    error = ex.Message,
                    code = ex.GetType().Name,
                    command = command,
                    requestId
                }, _jsonOptions);
            }
        }

        /// <summary>
        /// Sends the message to the observability runtime only when emitting is enabled, and
        /// swallows any failure there. The same message is always written to `PanelLogger`
        /// afterward, so logging still happens when the runtime is off or throws.
        /// </summary>
        private static void EmitBridgeSignal(LogLevel level, string message, string command, string requestId,
                                             double? durationMs = null)
        {
            try
            {
                var extras = new Dictionary<string, object>
                {
                    ["command"] = command,
                    ["request_id"] = requestId,
                };
                if (Core.Observability.Runtime.EmitEnabled)
                {
                    Core.Observability.Runtime.Emit(Core.Observability.Signals.Log(
                        level, "bridge.host", message,
                        op: "CallAsync", durationMs: durationMs, attrs: extras));
                }
            }
            catch { }

            switch (level)
            {
                case LogLevel.ERROR: PanelLogger.LogError(message); break;
                case LogLevel.WARN:  PanelLogger.LogWarn(message);  break;
                case LogLevel.INFO:  PanelLogger.LogInfo(message);  break;
                // Levels other than ERROR, WARN and INFO, including DEBUG, go to the debug log.
                default:             PanelLogger.LogDebug(message); break;
            }
        }

        /// <summary>
        /// Matching trims whitespace and ignores case, so " GetVersion " matches. Any command
        /// starting with "cloudcfd-" also qualifies. A null or empty command returns false and
        /// takes the UI-thread path.
        /// </summary>
        private static bool IsOffUiThreadCommand(string command)
        {
            if (string.IsNullOrEmpty(command)) return false;

            var trimmed = command.Trim();

            return trimmed.Equals("validateToken", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.Equals("getAuthConfig", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.Equals("getAuthInitStatus", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.Equals("getAuthStatus", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.Equals("logout", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.Equals("getApiKey", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.Equals("checkRateLimit", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.Equals("recordTokenUsage", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.Equals("getUserLimits", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.Equals("checkoptix", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.Equals("getYakPackageInfo", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.Equals("getVersion", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.Equals("getUpdateStatus", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.StartsWith("cloudcfd-", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Static, so the count is shared by every instance. It is changed only through
        /// `Interlocked`, because calls increment and decrement it from different threads.
        /// </summary>
        private static int _pendingUiInvocations;
        private const int UiBackpressureSoftLimit = 4;
        private const int UiBackpressureMaxDelayMs = 80;

        /// <summary>
        /// Counts itself as pending, may delay, posts the router call to the UI thread, then waits
        /// up to 60 s for the result. The counter is decremented in `finally` whether the call
        /// completes, throws or times out.
        /// </summary>
        private async Task<object> ExecuteOnUiThreadAsync(string command, object payload)
        {
            int depth = System.Threading.Interlocked.Increment(ref _pendingUiInvocations);
            try
            {
                // The delay is 10 ms for each pending call above 4, capped at 80 ms. A depth of 5
                // waits 10 ms; a depth of 12 or more waits 80 ms.
                if (depth > UiBackpressureSoftLimit)
                {
                    await System.Threading.Tasks.Task.Delay(
                        Math.Min((depth - UiBackpressureSoftLimit) * 10, UiBackpressureMaxDelayMs)
                    ).ConfigureAwait(false);
                }

                var tcs = new TaskCompletionSource<object>();
                // The async lambda becomes an async-void `Action`, so its own try/catch is the
                // only thing that moves handler exceptions into `tcs`. `TrySet*` is used because
                // the waiter may already have given up after the timeout.
                Rhino.RhinoApp.InvokeOnUiThread(new Action(async () =>
                {
                    try
                    {
                        var result = await _router.HandleAsync(command, payload);
                        tcs.TrySetResult(result);
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                    }
                }));
                var timeoutTask = System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(60));
                
                var completedTask = await System.Threading.Tasks.Task.WhenAny(tcs.Task, timeoutTask).ConfigureAwait(false);
                
                // After a timeout the posted work is not cancelled. It may still run to completion
                // on the UI thread, and its result is then discarded.
                if (completedTask == timeoutTask)
                {
                    throw new TimeoutException($"Command '{command}' timed out after 60 seconds");
                }
                
                return await tcs.Task.ConfigureAwait(false);
            }
            finally
            {
                System.Threading.Interlocked.Decrement(ref _pendingUiInvocations);
            }
        }

        /// <summary>
        /// Returns at once. `CallAsync` runs on the thread pool, its JSON result is dropped, and
        /// only exceptions that escape `CallAsync` are logged here.
        /// </summary>
        public void FireAndForget(string command, string payloadJson)
        {
            PanelLogger.LogDebug($"[HostObject] FireAndForget: {command}");
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await CallAsync(command, payloadJson);
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError($"[HostObject] FireAndForget error for {command}: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Does no work and returns an already-completed `true`.
        /// </summary>
        public System.Threading.Tasks.Task<bool> PingAsync()
        {
            PanelLogger.LogDebug("[HostObject] PingAsync called");
            return System.Threading.Tasks.Task.FromResult(true);
        }

        public string GetVersion()
        {
            // `protocolVersion` is fixed at 1. The timestamp is UTC in round-trip ("O") format.
            var info = new
            {
                version = _version,
                protocolVersion = 1,
                runtime = "HostObject",
                adapter = "WebView2",
                timestamp = DateTime.UtcNow.ToString("O")
            };
            return JsonSerializer.Serialize(info, _jsonOptions);
        }
    }
}
