using System.Text.Json.Serialization;

namespace Normero.Core.Observability;

/// <summary>
/// Shared legacy line-log payload shape: <c>{ timestamp, level, component, message, context }</c>.
/// Kept regardless of the detailed trace/metric/log layers because it is the fastest way
/// to inspect a broad <c>.log</c> plain-text tail or post a concise triage payload.
/// </summary>
public sealed record LegacyLogEntry
{
    /// <summary>
    /// Wire names are fixed by these attributes, so renaming the C# property does not change the
    /// JSON.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public string Timestamp { get; set; } = string.Empty;

    [JsonPropertyName("level")]
    public string Level { get; set; } = string.Empty;

    /// <summary>
    /// Omitted from output when null, which keeps short lines for entries without a component.
    /// </summary>
    [JsonPropertyName("component")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Component { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Null context is dropped on write; readers must treat a missing context as null, not empty.
    /// </summary>
    [JsonPropertyName("context")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyLogContext? Context { get; set; }
}

/// <summary>
/// Every field is optional and skipped when null, so a context object may serialize as an empty
/// object.
/// </summary>
public sealed record LegacyLogContext
{
    [JsonPropertyName("component")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Component { get; set; }

    [JsonPropertyName("threadId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ThreadId { get; set; }

    [JsonPropertyName("operation")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Operation { get; set; }

    [JsonPropertyName("phase")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Phase { get; set; }

    /// <summary>
    /// The wire name is "duration" but the value is in milliseconds, as the property name says.
    /// </summary>
    [JsonPropertyName("duration")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? DurationMs { get; set; }

    [JsonPropertyName("correlationId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CorrelationId { get; set; }
}
