namespace Normero.Features.Area.Core;

/// <summary>
/// Clasificación de la geometría de origen del storey.
/// </summary>
public enum AreaGeometryType
{
    Unknown,
    /// <summary>
    /// Unknown comes first, so it is the default for an unset classification.
    /// </summary>
    Curve,         //  Planta explícita (rectángulo, polilínea cerrada).
    Surface,       //  Superficie horizontal.
    ClosedSolid,   //  Brep/Solid cerrado.
    Mixed          //  Mezcla de tipos.
}

/// <summary>
/// Clasificación de cara (face).
/// </summary>
public enum FaceClassification
{
    /// <summary>
    /// Unknown is the default value of an unassigned face classification.
    /// </summary>
    Unknown,
    Floor,
    Roof,
    Facade,
    Soffit
}
