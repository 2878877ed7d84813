namespace Normero.Features.Acoustics.Validation;

using Normero.Features.Acoustics.Core;

/// <summary>
/// Reference scenes for validation (TDD Req 7.3, 7.9).
/// Scene 1: Flat ground — baseline coherence validation.
/// Scene 2: Single barrier — insertion loss validation vs Maekawa (1968).
/// </summary>
public static class ReferenceScenes
{
    /// <summary>
    /// Scene 1: Flat ground — single source at (0,0,0.05), single receiver at (100,0,1.5).
    /// No obstacles. Baseline: direct sound + ground reflection.
    /// </summary>
    public static KernelSnapshot CreateFlatGroundScene()
    {
        // Only source and receiver positions, the spectrum, weather and the hash are set here;
        // every other snapshot field keeps its default, so there are no obstacles. The 0.05 m
        // source height keeps the direct path and the ground reflection almost the same length.
        return new KernelSnapshot
        {
            NumSources = 1,
            SourceX = new float[] { 0.0f },
            SourceY = new float[] { 0.0f },
            SourceZ = new float[] { 0.05f },
            LwBands = ConstantSpectrum(100.0f),
            NumReceivers = 1,
            ReceiverX = new float[] { 100.0f },
            ReceiverY = new float[] { 0.0f },
            ReceiverZ = new float[] { 1.5f },
            TempCelsius = 15.0f,
            RelativeHumidity = 70.0f,
            SnapshotHash = 1,
        };
    }

    /// <summary>
    /// Scene 2: Single barrier — source at (0,0,0.5),
    /// receiver at (50,0,1.5).
    /// </summary>
    public static KernelSnapshot CreateSingleBarrierScene()
    {
        // This scene sets neither TempCelsius nor RelativeHumidity, so both keep their defaults
        // rather than the 15 °C and 70 % used in scene 1.
        return new KernelSnapshot
        {
            NumSources = 1,
            SourceX = new float[] { 0.0f },
            SourceY = new float[] { 0.0f },
            SourceZ = new float[] { 0.5f },
            LwBands = ConstantSpectrum(100.0f),
            NumReceivers = 1,
            ReceiverX = new float[] { 50.0f },
            ReceiverY = new float[] { 0.0f },
            ReceiverZ = new float[] { 1.5f },
            SnapshotHash = 2,
        };
    }

    /// <summary>
    /// Fills all 27 bands with one level. For example, 100 gives a flat 100 dB spectrum, so any
    /// change in the output across bands comes from propagation and not from the source.
    /// </summary>
    private static float[] ConstantSpectrum(float value)
    {
        float[] arr = new float[27];
        for (int i = 0; i < arr.Length; i++) arr[i] = value;
        return arr;
    }
}
