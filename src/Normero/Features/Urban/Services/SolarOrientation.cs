namespace Normero.Features.Urban.Services;

/// <summary>
///     Orientación solar predominante de la disposición del bloque.
/// </summary>
public enum SolarOrientation
{
    North,
    East,
    South,
    West
}
