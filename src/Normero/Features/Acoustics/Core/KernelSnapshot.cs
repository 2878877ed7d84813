namespace Normero.Features.Acoustics.Core;

using System;

/// <summary>
/// Represents a snapshot of simulation data for computation.
/// </summary>
/// <remarks>Source and receiver data use a SoA (Structure of Arrays) layout.</remarks>
public sealed record KernelSnapshot
{
    /// <summary>
    /// Flattened per-band arrays use this stride; a source or receiver at index i owns entries i *
    /// 27 through i * 27 + 26.
    /// </summary>
    public const int NumBands = 27;

    /// <summary>
    /// --- Sources Data (SoA Layout) ---
    /// </summary>
    public int NumSources { get; init; }
    /// <summary>
    /// Each coordinate array is expected to hold NumSources entries, indexed in parallel with the
    /// others.
    /// </summary>
    public float[] SourceX { get; init; } = [];
    public float[] SourceY { get; init; } = [];
    public float[] SourceZ { get; init; } = [];
    // lw_source[sourceIndex * 27 + bandIndex]
    public float[] LwBands { get; init; } = [];

    /// <summary>
    /// --- Receivers Data ---
    /// </summary>
    public int NumReceivers { get; init; }
    /// <summary>
    /// Each coordinate array is expected to hold NumReceivers entries, indexed in parallel with the
    /// others.
    /// </summary>
    public float[] ReceiverX { get; init; } = [];
    public float[] ReceiverY { get; init; } = [];
    public float[] ReceiverZ { get; init; } = [];

    /// <summary>
    /// --- Atmosphere ---
    /// </summary>
    public float TempCelsius { get; init; } = 15.0f;
    public float RelativeHumidity { get; init; } = 70.0f;
    public float AirPressureHPa { get; init; } = 1013.25f;

    /// <summary>
    /// --- Meteo Classes ---
    /// </summary>
    public int NumMeteoClasses { get; init; } = 1; // Default: 1 class (Neutral/Default)
    /// <summary>
    /// Left empty by default even though NumMeteoClasses defaults to 1, so the count and the array
    /// length can disagree.
    /// </summary>
    public MeteoAttributes[] MeteoClasses { get; init; } = Array.Empty<MeteoAttributes>();

    /// <summary>
    /// --- Integrity & Versioning ---
    /// </summary>
    public long SnapshotHash { get; init; }
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
}
