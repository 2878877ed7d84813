using System.Threading.Tasks;

namespace Normero.Core.Domain.Interfaces;

/// <summary>
/// Service for tracking telemetry events in Dataverse.
/// </summary>
public interface ITelemetryService
{
    /// <summary>
    /// Record a telemetry event with optional custom properties.
    /// Enhanced with FieldWorks-aligned dimension support.
    /// </summary>
    /// <param name="eventName">Event type (e.g., "message_sent", "view_loaded")</param>
    /// <param name="properties">Optional event properties (anonymous object or dictionary)</param>
    /// <param name="tokensUsed">Optional tokens consumed (default 0)</param>
    /// <param name="feature">Optional feature name (e.g., "idle_updates_check")</param>
    /// <param name="operation">Optional specific operation (e.g., "GetSelectionSemantics")</param>
    /// <param name="result">Optional outcome ("success", "error", "timeout")</param>
    /// <param name="durationMs">Optional operation duration in milliseconds</param>
    /// <param name="correlationId">Optional correlation ID for multi-step operations</param>
    void TrackEvent(string eventName, object properties = null, int tokensUsed = 0,
        string feature = null, string operation = null, string result = null,
        int? durationMs = null, string correlationId = null);

    /// <summary>
    /// Flush all pending telemetry events to Dataverse.
    /// Called on add-in shutdown to ensure no data loss.
    /// </summary>
    Task FlushAsync();

    /// <summary>
    /// Synchronous flush (called from non-async contexts like Application_Released).
    /// </summary>
    void FlushSync();
}
