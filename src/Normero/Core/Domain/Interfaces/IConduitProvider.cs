using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Normero.Core.Domain.Interfaces;

/// <summary>
/// Interface representing a mechanism for materializing visual, transient overlays 
/// bound to the Revit host elements (e.g., Beams, Floors, Roofs).
/// </summary>
public interface IConduitProvider
{
    /// <summary>
    /// Unique identifier for debugging and diagnostic logging.
    /// </summary>
    string ConduitId { get; }

    /// <summary>
    /// Indicates whether this conduit provider is currently enabled/active.
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Process the given host elements and materialize visual overlays.
    /// Implementations should clear any previously materialized poses for these objectIds.
    /// </summary>
    /// <param name="objectIds">GUIDs of the host semantic elements to visualize.</param>
    /// <returns>A Task indicating the asynchronous operation is complete.</returns>
    Task MaterializeAsync(IEnumerable<Guid> objectIds);

    /// <summary>
    /// Remove materialized poses associated with the given semantic element GUIDs.
    /// </summary>
    /// <param name="objectIds">GUIDs whose poses should be removed.</param>
    void Remove(IEnumerable<Guid> objectIds);

    /// <summary>
    /// Remove all materialized conduit poses.
    /// </summary>
    void Clear();

    /// <summary>
    /// Enable this conduit provider (materializes poses if elements are tracked).
    /// </summary>
    void Enable();

    /// <summary>
    /// Disable this conduit provider (removes all poses).
    /// </summary>
    void Disable();
}
