/*
 * Declares plain enumerations for the semantic feature: geometry kinds, relationship kinds, space
 * and cluster classifications, parameter value types, and the choices for CFD representation,
 * radiation scattering and representation, and temperature providers; no behavior is attached.
 */
namespace Normero.Features.Semantic.Core;

// ============================================================================
// GEOMETRY
// ============================================================================

public enum MironoGeometryKind
{
    /// <summary>
    /// Unknown is the first member, so it has value 0 and is what an unset field of this type reads
    /// as.
    /// </summary>
    Unknown,
    Point,
    Curve,
    Surface,
    Brep,
    Mesh,
    Extrusion
}

// ============================================================================
// RELATIONSHIPS
// ============================================================================

public enum RelationshipType
{
    Frontage,
    Adjacency,
    Influence,
    Contains,
    Excludes,
    Generates,
    Inherits,
    Neighbor,
    SpatialInheritance,
    IntersectedBy
}

// ============================================================================
// SEMANTIC SPACES
// ============================================================================

public enum SpaceType
{
    Unknown,
    Room,
    Corridor,
    Stairway,
    Balcony,
    Outdoor,
    Void,
    External,
    Internal,
    Underground
}

// ============================================================================
// SEMANTIC ELEMENTS
// ============================================================================

public enum ClusterType
{
    /// <summary>
    /// Unknown is 0, the default; the members count up to Space at 10.
    /// </summary>
    Unknown,
    Building,
    Floor,
    Wall,
    Roof,
    Room,
    Column,
    StructuralElement,
    Furniture,
    Landscape,
    Space,
    /// <summary>
    /// Other is pinned to 99, so a member added before it takes 11 without changing Other's stored
    /// value.
    /// </summary>
    Other = 99
}

public enum ParameterType
{
    /// <summary>
    /// With no Unknown member, an unset ParameterType field reads as String, value 0.
    /// </summary>
    String,
    Number,
    Integer,
    Boolean,
    Enum,
    Color,
    Layer,
    Reference
}

// ============================================================================
// CFD RESOLVER
// ============================================================================

public enum CFDRepresentation
{
    SolidZone,
    PorousZone,
    LADField
}

// ============================================================================
// RADIATION ESTIMATOR
// ============================================================================

public enum ScatteringModel
{
    LambertianOpaque,
    DielectricGlass,
    VegetationPorous
}

public enum RadiationRepresentation
{
    /// <summary>
    /// TriangleMesh is the only member, so every RadiationRepresentation value outside casts is
    /// this one.
    /// </summary>
    TriangleMesh
}

// ============================================================================
// TEMPERATURE COMPUTER
// ============================================================================

public enum TemperatureProviderType
{
    Ambient,
    CategoryOffset,
    UserField,
    EnergyBalance
}
