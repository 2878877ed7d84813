namespace Normero.Core.Geometry;

/// <summary>
///     Modos de normalización de valores para gradientes.
/// </summary>
public enum NormalizationMode
{
    /// <summary>
    /// Linear is also the fallback that Normalize uses for any value it does not recognise.
    /// </summary>
    Linear,
    Log,
    SymmetricLog,
    Power
}
