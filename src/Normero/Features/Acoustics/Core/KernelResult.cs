using System;

namespace Normero.Features.Acoustics.Core;

/// <summary>
/// Represents the result data from the native kernel computation (27 bands).
/// </summary>
public sealed record KernelResult
{
    /// <summary>
    /// Number of receivers processed in this result.
    /// </summary>
    public int NumReceivers { get; init; }

    /// <summary>
    /// Total sound pressure levels per receiver, in dB.
    /// Size: NumReceivers
    /// </summary>
    public float[] TotalLevels { get; init; } = Array.Empty<float>();
    
    /// <summary>
    /// Spectral Levels (SPL) per receiver per band, in dB.
    /// Layout: [ReceiverIndex * NumBands + BandIndex]
    /// </summary>
    public float[] SpectralLevels { get; init; } = Array.Empty<float>();

    /// <summary>
    /// Debug data per receiver per band (27 entries).
    /// Layout: [ReceiverIndex * NumBands + BandIndex]
    /// </summary>
    public TermDebugData[] DebugData { get; init; } = Array.Empty<TermDebugData>();
}

/// <summary>
/// Debug breakdown of the propagation terms for a receiver, in dB.
/// </summary>
public record TermDebugData
{
    /// <summary>
    /// Ties a debug entry back to its receiver when entries are read out of the flattened array.
    /// </summary>
    public int ReceiverIndex { get; init; }
    public float SpreadingDb { get; init; }
    public float AbsorptionDb { get; init; }
    public float GroundDb { get; init; }
    public float DiffractionDb { get; init; }
    public float MeteoDb { get; init; }
}
