/*
 * Holds one system's reported status, and a request that picks a system by id and may change its
 * enabled state or its string-keyed parameter values.
 */
using System.Collections.Generic;
using Normero.Features.Systems.Core;

namespace Normero.Features.Systems.Handlers;

/// <summary>
/// System status information.
/// </summary>
public class SystemStatusInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    /// <summary>
    /// Starts as an empty list, so readers need no null check unless a caller assigns null.
    /// </summary>
    public List<SystemParameter> Parameters { get; set; } = new();
    public int GeneratedCount { get; set; }
}

/// <summary>
/// Request for updating system parameters
/// </summary>
public class UpdateSystemRequest : SystemsBaseRequest
{
    public string SystemId { get; set; } = string.Empty;
    /// <summary>
    /// Both are nullable, so a request can carry either change alone.
    /// </summary>
    public bool? Enabled { get; set; }
    public Dictionary<string, string>? Parameters { get; set; }
}
