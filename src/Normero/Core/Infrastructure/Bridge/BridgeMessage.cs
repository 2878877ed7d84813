using Normero.Core.Domain.Models;

namespace Normero.Core.Infrastructure.Bridge
{
    /// <summary>
    /// One message of the bridge protocol between the page and C#:
    /// { type, requestId, command, payload }.
    /// </summary>
    public class BridgeMessage
    {
        public MironoMessageType Type { get; set; }

        /// <summary>
        /// Set on requests and their responses; null on events initiated by C#.
        /// </summary>
        public string? RequestId { get; set; }

        public string? Command { get; set; }

        public object? Payload { get; set; }
    }

    /// <summary>
    /// Payload of the "bridge.error" response.
    /// </summary>
    public class BridgeErrorPayload
    {
        public string Error { get; set; } = string.Empty;

        public string? Details { get; set; }
    }
}
