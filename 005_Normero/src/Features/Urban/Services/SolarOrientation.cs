namespace Normero.Features.Urban.Services;

/// <summary>
///     Orientación solar predominante de la disposición del bloque.
/// </summary>
public enum SolarOrientation
{
    NorthSouth,
    EastWest,
    /// <summary>
    /// Unknown is the value used when no orientation applies.
    /// </summary>
    Unknown
}
