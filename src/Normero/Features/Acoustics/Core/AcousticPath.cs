using System;

namespace Normero.Features.Acoustics.Core;

/// <summary>
/// Represents a geometric path from a source to a receiver.
/// </summary>
public sealed record AcousticPath
{
    /// <summary>
    /// Total path length in meters.
    /// </summary>
    public float TotalLength { get; init; }

    /// <summary>
    /// Difference in path length compared to direct path.
    /// </summary>
    public float PathDifference { get; init; }

    /// <summary>
    /// Angle of incidence/grazing at the source (radians).
    /// </summary>
    public float SourceGrazingAngle { get; init; }

    /// <summary>
    /// Angle of incidence/grazing at the receiver (radians).
    /// </summary>
    public float ReceiverGrazingAngle { get; init; }

    /// <summary>
    /// IDs of ground segments this path interacts with.
    /// </summary>
    public int[] GroundSegmentIds { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Heights of reflection points.
    /// </summary>
    public float[] Heights { get; init; } = Array.Empty<float>();
}
