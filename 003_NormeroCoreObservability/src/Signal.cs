using System.Text.Json.Serialization;

namespace Normero.Core.Observability;

/// <summary>
/// Top-level envelope for every signal.
/// </summary>
public sealed record Signal(
    DateTime TimestampUtc,
    string SessionId,
    string UserHash,
    string Build,
    SignalKind Kind,
    SpanIds? Ids,
    string Component,
    int ThreadId,
    object Payload);
