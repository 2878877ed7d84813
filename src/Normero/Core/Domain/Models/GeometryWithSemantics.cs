using Normero.Features.Semantic.Core;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Normero.Core.Domain.Models;

/// <summary>
/// Contenedor para geometría con datos semánticos asociados
/// </summary>
public class GeometryWithSemantics
{
    /// <summary>
    /// Geometry, Semantics and Attributes have no initialisers, so they stay null until they are
    /// assigned.
    /// </summary>
    public GeometryBase Geometry { get; set; }
    public PresetData Semantics { get; set; }
    public ObjectAttributes Attributes { get; set; }
    public Guid ObjectId { get; set; }
}
