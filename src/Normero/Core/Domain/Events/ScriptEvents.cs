using System;
using System.Collections.Generic;

namespace Normero.Core.Domain.Events;

/// <summary>
/// Types of semantic property changes.
/// </summary>
public enum ChangeType
{
    /// <summary>Change affects geometry (thickness, profile).</summary>
    Geometry,

    /// <summary>Change affects semantic properties only.</summary>
    Semantics,

    /// <summary>Change affects both geometry and semantics.</summary>
    Both
}

/// <summary>
/// Event args for semantic property changes.
/// Fired when a semantic object's geometry or semantic properties change.
/// </summary>
public class SemanticObjectChangedEventArgs : EventArgs
{
    /// <summary>Unique semantic object identifier.</summary>
    public Guid ObjectId { get; set; }

    /// <summary>The updated semantic properties.</summary>
    public Normero.Features.Semantic.Core.PresetData Semantics { get; set; }

    /// <summary>Type of change that occurred.</summary>
    public ChangeType ChangeType { get; set; }

    /// <summary>Timestamp of the change.</summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Event args for semantic object deletion.
/// Fired when a semantic object is deleted from the model.
/// </summary>
public class SemanticObjectDeletedEventArgs : EventArgs
{
    /// <summary>Unique semantic object identifier.</summary>
    public Guid ObjectId { get; set; }

    /// <summary>Semantic category of deleted object.</summary>
    public string Category { get; set; }

    /// <summary>Sub-category (structural type) of deleted object.</summary>
    public string SubCategory { get; set; }

    /// <summary>Timestamp of deletion.</summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Event args for semantic object bake.
/// Fired when a semantic object is baked into a host element.
/// </summary>
public class SemanticObjectBakedEventArgs : EventArgs
{
    /// <summary>Unique semantic object identifier.</summary>
    public Guid ObjectId { get; set; }

    /// <summary>Final semantic properties.</summary>
    public Normero.Features.Semantic.Core.PresetData Semantics { get; set; }

    /// <summary>Timestamp of bake.</summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Event args for batch changes to multiple semantic objects.
/// </summary>
public class SemanticObjectsBatchChangedEventArgs : EventArgs
{
    /// <summary>Collection of changes.</summary>
    public IReadOnlyList<SemanticObjectChangedEventArgs> Changes { get; set; } = Array.Empty<SemanticObjectChangedEventArgs>();

    /// <summary>Timestamp of batch.</summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Panel initialization event args.
///
/// BackgroundMaps pattern: Event-driven state tracking.
/// Fired when CEFBridger_Panel initialization completes.
/// </summary>
public class PanelInitializedEvent : EventArgs
{
    /// <summary>
    /// UTC timestamp when panel initialization completed.
    /// </summary>
    public DateTime InitializationTime { get; }

    /// <summary>
    /// The time is supplied by the caller and stored as given, with no conversion to UTC.
    /// </summary>
    public PanelInitializedEvent(DateTime initializationTime)
    {
        InitializationTime = initializationTime;
    }
}

/// <summary>
/// Event fired when a semantic preset is applied to an object.
/// For radiative: 3-layer composition receives separately.
/// </summary>
public class PresetAppliedEventArgs : EventArgs
{
    /// <summary>Object identifier.</summary>
    public Guid ObjectId { get; set; }

    /// <summary>Preset category.</summary>
    public string Category { get; set; } = string.Empty;

    /// <summary>Preset subcategory.</summary>
    public string SubCategory { get; set; }

    /// <summary>Preset ID applied.</summary>
    public string PresetId { get; set; } = string.Empty;

    /// <summary>Preset parameter values applied.</summary>
    public Dictionary<string, object?> Parameters { get; set; }

    /// <summary>Whether this is a transition layer.</summary>
    public bool IsTransition { get; set; }

    /// <summary>Timestamp of application.</summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Event fired when a preset is removed from an object.
/// </summary>
public class PresetRemovedEventArgs : EventArgs
{
    /// <summary>Object identifier.</summary>
    public Guid ObjectId { get; set; }

    /// <summary>Preset category.</summary>
    public string Category { get; set; } = string.Empty;

    /// <summary>Preset subcategory.</summary>
    public string SubCategory { get; set; }

    /// <summary>Whether the preset was a transition layer.</summary>
    public bool WasTransition { get; set; } = true;

    /// <summary>Timestamp of removal.</summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}
