namespace Normero.Features.Area.Config;

/// <summary>
/// Unidad de medida a mostrar.
/// </summary>
public enum AreaDisplayUnit
{
    /// <summary>
    /// Metric comes first, so it is the enum's default value.
    /// </summary>
    Metric,
    Imperial
}
