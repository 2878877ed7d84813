using Rhino.Geometry;

namespace Normero.Features.Acoustics.Core
{
    /// <summary>
    /// Members carry implicit values 0 to 4 in declaration order, so reordering changes any stored
    /// numeric value.
    /// </summary>
    public enum AcousticSourceType
    {
        Point,          // Transformer, HVAC
        LineSegment,    // Fence, Barrier
        Road,           // Traffic noise (flow-based)
        Rail,           // Train noise (speed-based)
        Industrial      // Complex sources
    }

    public interface IAttenuationModel
    {
        /// <summary>
        /// Attenuation is computed per frequency band, selected by bandIndex, along a path already
        /// resolved by an IPathSolver.
        /// </summary>
        float CalculateAttenuation(AcousticPath path, int bandIndex, KernelSnapshot snapshot);
    }

    public interface IPathSolver
    {
        /// <summary>
        /// Resolves geometric path between source and receiver, avoiding/diffracting over obstacles.
        /// </summary>
        AcousticPath SolvePath(Point3d source, Point3d receiver, KernelSnapshot snapshot);
    }

    public enum TerrainFidelity
    {
        Fast,
        HighFidelity
    }
}
