using System.Numerics;
using Rhino.Geometry;

namespace Normero.Features.Acoustics.Core;

/// <summary>
/// Represents a receiver point in the acoustic calculation grid.
/// </summary>
public struct AcousticReceiver
{
    /// <summary>
    /// Immutable value type. All members are set once, in the constructor.
    /// </summary>
    public int Id { get; }
    public Point3d Location { get; }
    public double HeightAboveGround { get; }

    /// <summary>
    /// Height above ground defaults to 1.5 when the caller omits it. Location is stored as given
    /// and is not adjusted by that height.
    /// </summary>
    public AcousticReceiver(int id, Point3d location, double heightAboveGround = 1.5)
    {
        Id = id;
        Location = location;
        HeightAboveGround = heightAboveGround;
    }
}
