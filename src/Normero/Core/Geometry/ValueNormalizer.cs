namespace Normero.Core.Geometry;

/// <summary>
///     Normaliza valores físicos a [0,1] para visualización de gradientes.
///     Soporta modos lineal, logarítmico, logarítmico simétrico y de potencia.
///     Sin dependencias de Rhino — usable y testeable de forma aislada.
/// </summary>
public static class ValueNormalizer
{
    /// <summary>
    /// A threshold of 1 keeps deviations up to one unit linear in SymmetricLog; beyond that the
    /// scale grows logarithmically.
    /// </summary>
    public const float DefaultSymLogThreshold = 1f;
    /// <summary>
    /// A gamma of 0.5 is a square root, so it spreads out the low end: a linear 0.25 becomes 0.5.
    /// </summary>
    public const float DefaultGamma = 0.5f;

    /// <summary>
    ///     Normaliza un valor al rango [0,1].
    /// </summary>
    /// <param name="value">Valor a normalizar.</param>
    /// <param name="min">Mínimo del rango.</param>
    /// <param name="max">Máximo del rango.</param>
    /// <param name="mode">Modo de normalización a aplicar.</param>
    /// <param name="gamma">Exponente para modo Power.</param>
    /// <param name="symLogThreshold">Umbral para modo SymmetricLog.</param>
    public static float Normalize(
        float value,
        float min,
        float max,
        NormalizationMode mode,
        float gamma = DefaultGamma,
        float symLogThreshold = DefaultSymLogThreshold)
    {
        // An empty or inverted range (max <= min) has no scale, so every value maps to the
        // midpoint 0.5.
        float diff = max - min;
        if (diff <= 0f)
        {
            return 0.5f;
        }

        return mode switch
        {
            NormalizationMode.Linear => LinearNorm(value, min, diff),
            NormalizationMode.Log => LogNorm(value, min, diff),
            NormalizationMode.SymmetricLog => SymLogNorm(value, min, max, symLogThreshold),
            NormalizationMode.Power => PowerNorm(value, min, diff, gamma),
            _ => LinearNorm(value, min, diff)
        };
    }

    private static float LinearNorm(float value, float min, float range) =>
        Math.Clamp((value - min) / range, 0f, 1f);

    private static float LogNorm(float value, float min, float range)
    {
        // Values below min are floored to zero and shifted by +1, so the log never sees zero or
        // negatives. Example: min 0, max 99, value 9 gives log10(10)/log10(100) = 0.5.
        float numerator = MathF.Log10(Math.Max(0f, value - min) + 1f);
        float denominator = MathF.Log10(range + 1f);
        return denominator > 0f ? Math.Clamp(numerator / denominator, 0f, 1f) : 0.5f;
    }

    private static float SymLogNorm(float value, float min, float max, float threshold)
    {
        // Centre and symmetry are taken from the range midpoint, not from zero. Example: min 0,
        // max 100 gives centre 50, and value 50 maps to 0.5.
        float center = (min + max) * 0.5f;
        float halfRange = (max - min) * 0.5f;

        if (halfRange <= 0f)
        {
            return 0.5f;
        }

        float deviation = value - center;
        // The threshold is floored at 1e-6 so that a zero or negative threshold never divides by
        // zero.
        threshold = Math.Max(1e-6f, threshold);
        float mapped = MathF.Abs(deviation) <= threshold
            ? deviation / threshold
            : MathF.Sign(deviation) * (1f + MathF.Log10(MathF.Abs(deviation) / threshold));
        // With a centred range, both ends lie the same distance from the centre, so min maps to 0
        // and max maps to 1.
        float maxAbsDev = Math.Max(MathF.Abs(min - center), MathF.Abs(max - center));
        float maxMapped = maxAbsDev <= threshold
            ? maxAbsDev / threshold
            : 1f + MathF.Log10(maxAbsDev / threshold);

        return maxMapped > 0f
            ? Math.Clamp((mapped / maxMapped + 1f) * 0.5f, 0f, 1f)
            : 0.5f;
    }

    private static float PowerNorm(float value, float min, float range, float gamma)
    {
        float linear = Math.Clamp((value - min) / range, 0f, 1f);
        // Gamma is floored at 0.01. Pow with gamma zero would return 1 for every input, and
        // negative gamma would invert the scale.
        gamma = Math.Max(0.01f, gamma);
        return MathF.Pow(linear, gamma);
    }
}
