namespace Normero.Features.Climate.Core;

/// <summary>
/// Mapeia níveis de qualidade para parâmetros de cálculo.
/// </summary>
public static class RadiationQualitySettings
{
    /// <summary>
    /// Retorna o número de amostras de rede para o nível de qualidade.
    /// </summary>
    public static int GetSampleCount(RadiationQuality quality) => quality switch
    {
        RadiationQuality.Preview => 16,
        RadiationQuality.Standard => 64,
        RadiationQuality.High => 256,
        _ => 32
    };

    /// <summary>
    /// Retorna o número máximo de bounces (reflexões) para o nível de qualidade.
    /// </summary>
    public static int GetMaxBounces(RadiationQuality quality) => quality switch
    {
        RadiationQuality.Preview => 0,
        RadiationQuality.Standard => 1,
        RadiationQuality.High => 3,
        _ => 0
    };
}
