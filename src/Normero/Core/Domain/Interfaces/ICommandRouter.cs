using System;
using System.Threading.Tasks;

namespace Normero.Core.Domain.Interfaces;

/// <summary>
/// Command router for JavaScript ??C# communication.
/// </summary>
public interface ICommandRouter
{
    /// <summary>
    /// Register a command handler.
    /// </summary>
    /// <typeparam name="TRequest">Request DTO type</typeparam>
    /// <typeparam name="TResponse">Response DTO type</typeparam>
    void Register<TRequest, TResponse>(
        string command,
        Func<TRequest, Task<TResponse>> handler)
        where TRequest : class
        where TResponse : class;

    /// <summary>
    /// Register a direct handler that bypasses JSON serialization.
    /// </summary>
    void RegisterDirect(string command, Func<object, Task<object>> handler);

    /// <summary>
    /// Handle a command from JavaScript.
    /// </summary>
    /// <param name="command">Command name</param>
    /// <param name="payload">JSON payload</param>
    /// <returns>Response object or null</returns>
    Task<object> HandleAsync(string command, object payload);
}
