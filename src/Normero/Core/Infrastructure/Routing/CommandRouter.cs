/*
 * Dispatches named commands to registered asynchronous handlers, matching names without regard to
 * case. Register wraps a handler that expects a specific request type. The wrapper turns whatever
 * payload arrives (a System.Text.Json element, a Newtonsoft token, an instance of the type or any
 * other object) into that type. RegisterDirect stores a raw object handler as is. HandleAsync
 * looks the handler up under the shared lock and passes it to AuthorizationMiddleware, which
 * decides whether it runs. Both registration paths and removal write the same dictionary, so the
 * latest registration for a name wins.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Normero.Core.Infrastructure.Services;
using Normero.Core.Domain.Interfaces;
using Newtonsoft.Json.Linq;
namespace Normero.Core.Infrastructure.Routing;
public class CommandRouter : ICommandRouter
{
    /// <summary>
    /// Keys are lowercased on every write and read, and the comparer also ignores case, so
    /// 'GetArea' and 'getarea' share one entry.
    /// </summary>
    private readonly Dictionary<string, Func<object, Task<object>>> _typedHandlers = new Dictionary<string, Func<object, Task<object>>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards every read and write of the dictionary; handlers are invoked after it is released.
    /// </summary>
    private readonly object _lock = new object();
    private readonly AuthorizationMiddleware _authMiddleware = new AuthorizationMiddleware();
    public void Register<TRequest, TResponse>(string command, Func<TRequest, Task<TResponse>> handler) where TRequest : class where TResponse : class
    {
        if (string.IsNullOrEmpty(command))
        {
            throw new ArgumentException("Command cannot be null or empty", "command");
        }
        if (handler == null)
        {
            throw new ArgumentNullException("handler");
        }
        lock (_lock)
        {
            string key = command.ToLower();
            // Registering a name again replaces the earlier handler, whether it was typed or
            // direct; only the log level differs.
            if (_typedHandlers.ContainsKey(key))
            {
                PanelLogger.LogWarn("CommandRouter: Overwriting existing handler for command '" + command + "'");
            }
            else
            {
                PanelLogger.LogInfo("CommandRouter: Registering typed handler for command '" + command + "'");
            }
            // The stored delegate captures command and handler, so each registration gets its own
            // deserialization and timing wrapper.
            _typedHandlers[key] = async delegate (object payload)
            {
                DateTime handlerStartTime = DateTime.Now;
                PanelLogger.LogDebug("CommandRouter: [HANDLER START] Command='" + command + "', PayloadType=" + (payload?.GetType().Name ?? "null"));
                TRequest typedRequest = null;
                try
                {
                    // Built anew on each call: property names match case-insensitively and enums
                    // may arrive as their names, e.g. "Mode": "Fast".
                    JsonSerializerOptions jsonOptionsForRequest = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        Converters = { new JsonStringEnumConverter() }
                    };
                    // Tracks whether a null request is expected, so the warning below fires only
                    // when real data failed to deserialize.
                    bool isEmptyPayload = payload == null;
                    switch (payload)
                    {
                        case JsonElement jsonElement:
                            {
                                JsonValueKind valueKind = jsonElement.ValueKind;
                                // JSON null, undefined and an empty object {} count as empty. An
                                // object with at least one property, or any other kind such as an
                                // array or a string, is deserialized.
                                if (valueKind != JsonValueKind.Null && valueKind != JsonValueKind.Undefined && (valueKind != JsonValueKind.Object || jsonElement.EnumerateObject().MoveNext()))
                                {
                                    PanelLogger.LogDebug("CommandRouter: Deserializing JsonElement for command '" + command + "'");
                                    typedRequest = JsonSerializer.Deserialize<TRequest>(jsonElement.GetRawText(), jsonOptionsForRequest);
                                }
                                else
                                {
                                    isEmptyPayload = true;
                                }
                                break;
                            }
                        // Newtonsoft tokens are turned back into text and parsed with
                        // System.Text.Json, so the same options apply; a null token or an object
                        // with no values counts as empty.
                        case JToken jToken:
                            {
                                JTokenType type = jToken.Type;
                                if (type != JTokenType.Null && (type != JTokenType.Object || jToken.HasValues))
                                {
                                    PanelLogger.LogDebug("CommandRouter: Deserializing JToken for command '" + command + "'");
                                    typedRequest = JsonSerializer.Deserialize<TRequest>(jToken.ToString(), jsonOptionsForRequest);
                                }
                                else
                                {
                                    isEmptyPayload = true;
                                }
                                break;
                            }
                        // A payload that already is the request type is passed through as is.
                        case TRequest request:
                            typedRequest = request;
                            break;
                        // Other objects are serialized and parsed back, e.g. a dictionary or
                        // anonymous object whose keys match the request's property names. A null
                        // payload leaves the request null.
                        default:
                            if (payload != null)
                            {
                                PanelLogger.LogDebug("CommandRouter: Round-trip deserializing payload for command '" + command + "'");
                                JsonSerializerOptions options = jsonOptionsForRequest;
                                typedRequest = JsonSerializer.Deserialize<TRequest>(JsonSerializer.Serialize(payload, options), options);
                            }
                            break;
                    }
                    // An empty payload, or one that deserialized to null, still gives the handler
                    // an instance built by the parameterless constructor. Activator throws if the
                    // type has none, and that exception lands in the catch below.
                    if (typedRequest == null)
                    {
                        if (!isEmptyPayload)
                        {
                            PanelLogger.LogWarn("CommandRouter: Deserialization returned null for command '" + command + "' despite non-empty payload, creating default instance");
                        }
                        typedRequest = Activator.CreateInstance<TRequest>();
                        if (typedRequest == null)
                        {
                            PanelLogger.LogError("CommandRouter: Failed to create default instance for command '" + command + "'");
                            throw new InvalidOperationException("Cannot create request instance for command '" + command + "'");
                        }
                    }
                    PanelLogger.LogDebug("CommandRouter: [HANDLER EXECUTING] Command='" + command + "', TypedRequest=" + typedRequest.GetType().Name);
                    TResponse handlerResult = await handler(typedRequest);
                    // Measured with wall-clock DateTime.Now from the wrapper's start, so it
                    // includes deserialization as well as the handler.
                    double handlerDurationMs = (DateTime.Now - handlerStartTime).TotalMilliseconds;
                    PanelLogger.LogDebug($"CommandRouter: [HANDLER COMPLETE] Command='{command}' completed in {handlerDurationMs:F2}ms");
                    try
                    {
                        // A failure to record the metric is ignored, so it cannot turn a
                        // successful command into an error.
                        Normero.Core.Observability.Instruments.CommandDurationMs.Record(handlerDurationMs, new KeyValuePair<string, object>("command", command));
                    }
                    catch
                    {
                    }
                    return handlerResult;
                }
                catch (Exception ex)
                {
                    // Deserialization and handler exceptions alike are logged with timing, stack
                    // trace and inner message, then rethrown unchanged to the middleware and
                    // caller.
                    double handlerDurationMs2 = (DateTime.Now - handlerStartTime).TotalMilliseconds;
                    PanelLogger.LogError($"CommandRouter: [HANDLER ERROR] Command='{command}' failed after {handlerDurationMs2:F2}ms: {ex.Message}");
                    if (ex.StackTrace != null)
                    {
                        PanelLogger.LogError("CommandRouter: Stack trace: " + ex.StackTrace);
                    }
                    if (ex.InnerException != null)
                    {
                        PanelLogger.LogError("CommandRouter: Inner exception: " + ex.InnerException.Message);
                    }
                    throw;
                }
            };
        }
    }
    /// <summary>
    /// Not an async method: an empty command or a missing handler throws directly to the caller,
    /// while everything after the lookup travels inside the returned task.
    /// </summary>
    public Task<object> HandleAsync(string command, object payload)
    {
        Func<object, Task<object>> handler;
        DateTime handlerStartTime = DateTime.Now;
        if (string.IsNullOrEmpty(command))
        {
            PanelLogger.LogError("CommandRouter: [ROUTE] Empty command received");
            throw new ArgumentException("Command cannot be null or empty", "command");
        }
        string key = command.ToLower();
        PanelLogger.LogDebug("CommandRouter: [ROUTE] Routing command '" + command + "' (key='" + key + "')");
        // Extra diagnostics for one command: logs the payload's JSON cut to 200 characters, e.g. a
        // 450-character body logs its first 200 plus '...'; serialization errors are ignored.
        if (key == "system_update")
        {
            PanelLogger.LogInfo("CommandRouter: [DIAGNOSTIC] system_update command received, payload type: " + (payload?.GetType().Name ?? "null"));
            if (payload != null)
            {
                try
                {
                    string json = JsonSerializer.Serialize(payload);
                    string preview = ((json.Length > 200) ? (json.Substring(0, 200) + "...") : json);
                    PanelLogger.LogInfo($"CommandRouter: [DIAGNOSTIC] system_update payload preview: {preview}");
                }
                catch
                {
                }
            }
        }
        // Only the lookup is locked; the handler runs later through the middleware, so a slow
        // command does not block registration or other lookups.
        lock (_lock)
        {
            if (!_typedHandlers.TryGetValue(key, out handler) || handler == null)
            {
                PanelLogger.LogWarn("CommandRouter: [ROUTE] No typed handler registered for command '" + command + "' (key='" + key + "')");
                // Lists every registered key, already lowercased, to help spot a misspelled
                // command.
                string availableCommands = string.Join(", ", _typedHandlers.Keys);
                PanelLogger.LogWarn($"CommandRouter: [ROUTE] Available commands ({_typedHandlers.Count} total): {availableCommands}");
                throw new InvalidOperationException("No handler registered for command '" + command + "'.");
            }
        }
        try
        {
            PanelLogger.LogDebug("CommandRouter: [ROUTE] Handler found for command '" + command + "', executing...");
            double routingMs = (DateTime.Now - handlerStartTime).TotalMilliseconds;
            PanelLogger.LogDebug($"CommandRouter: [ROUTE] Routing completed in {routingMs:F2}ms, handler execution starting");
            // The middleware receives the caller's original casing and payload and decides whether
            // the handler delegate is invoked at all.
            return _authMiddleware.ExecuteAsync(command, payload, () => handler(payload));
        }
        catch (Exception ex)
        {
            double elapsedMs = (DateTime.Now - handlerStartTime).TotalMilliseconds;
            PanelLogger.LogError($"CommandRouter: [ROUTE] Error executing command '{command}' after {elapsedMs:F2}ms: {ex.Message}");
            if (ex.StackTrace != null)
            {
                PanelLogger.LogError("CommandRouter: Stack trace: " + ex.StackTrace);
            }
            if (ex.InnerException != null)
            {
                PanelLogger.LogError("CommandRouter: Inner exception: " + ex.InnerException.Message);
            }
            throw;
        }
    }
    /// <summary>
    /// Stores the handler unchanged, with no deserialization, timing or metric wrapper, though its
    /// calls still pass through the middleware in HandleAsync.
    /// </summary>
    public void RegisterDirect(string command, Func<object, Task<object>> handler)
    {
        if (string.IsNullOrEmpty(command))
        {
            throw new ArgumentException("Command cannot be null or empty", "command");
        }
        if (handler == null)
        {
            throw new ArgumentNullException("handler");
        }
        lock (_lock)
        {
            string key = command.ToLower();
            if (_typedHandlers.ContainsKey(key))
            {
                PanelLogger.LogWarn("CommandRouter: Overwriting existing handler for command '" + command + "'");
            }
            else
            {
                PanelLogger.LogInfo("CommandRouter: Registering direct handler for command '" + command + "'");
            }
            _typedHandlers[key] = handler;
        }
    }
    /// <summary>
    /// Null, empty and unknown names are ignored.
    /// </summary>
    public void UnregisterHandler(string command)
    {
        if (string.IsNullOrEmpty(command))
        {
            return;
        }
        lock (_lock)
        {
            string key = command.ToLower();
            _typedHandlers.Remove(key);
        }
    }
}
