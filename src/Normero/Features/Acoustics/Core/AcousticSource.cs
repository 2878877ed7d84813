/*
 * Immutable value holding one acoustic source: an id, position, direction, source type and a level
 * spectrum.
 */
using System;
using System.Numerics;
using Rhino.Geometry;

namespace Normero.Features.Acoustics.Core;

/// <summary>
/// Represents an acoustic source.
/// </summary>
public struct AcousticSource
{
    public int Id { get; }
    public Point3d Location { get; }
    public Vector3d Direction { get; }
    public float[] SpectrumLw { get; }
    public AcousticSourceType Type { get; }

    public AcousticSource(int id, Point3d location, Vector3d direction, float[] spectrumLw, AcousticSourceType type)
    {
        Id = id;
        Location = location;
        Direction = direction;
        // This constructor turns a null spectrum into an empty array. A default(AcousticSource)
        // still has a null SpectrumLw.
        SpectrumLw = spectrumLw ?? Array.Empty<float>();
        Type = type;
    }
}
