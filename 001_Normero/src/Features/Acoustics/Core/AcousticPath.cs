using System;
using Rhino.Geometry;
using Normero.Core.Domain.Ops;
using Normero.Features.Semantic.Context;
using Microsoft.Win32;
using Normero.Features.Systems.Brain;
using Normero.Features.Acoustics.Services;
using Normero.Features.Systems.Data;
using Normero.Features.Opendata.Dto;
using Normero.Features.Systems.Serializers.Python;
using Normero.Features.Noise.Models;
using Normero.Features.Urban.ViewModels;
using Normero.Features.Acoustics.Ops;
using Normero.Features.Systems.Consumer;
using Normero.Features.Noise.Services;
using Normero.Features.Systems.Context;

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
