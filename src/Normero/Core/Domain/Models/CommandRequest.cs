namespace Normero.Core.Domain.Models;

/// <summary>
/// Base class for command request DTOs.
/// Provides type-safe deserialization.
/// </summary>
public abstract class CommandRequest
{
}

/// <summary>
/// Base class for command response DTOs.
/// </summary>
public abstract class CommandResponse
{
    /// <summary>
    /// Defaults to false, so a response that never sets it reads as a failure.
    /// </summary>
    public bool Success { get; set; }

    public string? Error { get; set; }
}
