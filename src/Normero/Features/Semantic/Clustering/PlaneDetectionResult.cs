using Rhino.Geometry;

namespace Normero.Features.Semantic.Clustering;

/// <summary>
/// Result of plane detection phase before clustering.
/// </summary>
public class PlaneDetectionResult
{
    /// <summary>
    /// Holds the planes found before clustering.
    /// </summary>
    public List<Plane> Planes { get; set; } = new();
    /// <summary>
    /// Maps each object to a position in Planes.
    /// </summary>
    public Dictionary<Guid, int> ObjectPlaneIndex { get; set; } = new();
}
