using System.Threading.Tasks;

namespace Normero.Core.Domain.Interfaces;

/// <summary>
/// CEFBridger communication interface.
/// Supports both send-only and request-response patterns.
/// </summary>
public interface IBridge
{
    /// <summary>
    /// Is bridge ready to send/receive messages?
    /// </summary>
    bool IsReady { get; }

    /// <summary>
    /// Legacy method for backward compatibility.
    /// Executes a script without request-response.
    /// </summary>
    bool ExecuteScript(string script);

    /// <summary>
    /// Send a message and wait for response.
    /// Used for commands that need C# to return data.
    /// Uses WebView2's ExecuteScriptAsync which can return data.
    /// </summary>
    /// <param name="command">Command name to handle in C#</param>
    /// <param name="payload">Data to send</param>
    /// <returns>True if command was executed successfully</returns>
    Task<bool> SendMessageAsync(string command, object payload);

    /// <summary>
    /// Verify WebView2 JS engine is alive and command router is initialized.
    /// </summary>
    Task<bool> VerifyConnectionAsync();
}
