/*
 * Plain data holders for a wind-simulation export. CfdWindData groups lists of geometry, tree,
 * region, roughness and probe entries, and each entry pairs a name with a CfdMeshDict of vertex
 * and face arrays. Most entries also carry a Ref number. Arrays, lists and strings start empty
 * rather than null, so readers can iterate them without null checks unless a caller assigns null.
 */
namespace Normero.Features.CloudCFD.Models;

public sealed class CfdMeshDict
{
    /// <summary>
    /// These are jagged arrays: each vertex and each face is its own inner array, and nothing here
    /// checks the inner lengths.
    /// </summary>
    public float[][] Vertices { get; set; } = Array.Empty<float[]>();
    public int[][] Faces { get; set; } = Array.Empty<int[]>();
}

public sealed class CfdGeometryEntry
{
    public int Ref { get; set; }
    public string Name { get; set; } = "";
    public bool IsTerrain { get; set; }
    public CfdMeshDict Mesh { get; set; } = new();
    public string Color { get; set; } = "";
}

public sealed class CfdTreeEntry
{
    public int Ref { get; set; }
    public string Name { get; set; } = "";
    public CfdMeshDict Mesh { get; set; } = new();
    public string Color { get; set; } = "";
    /// <summary>
    /// Density is 1.0 unless the producer sets another value.
    /// </summary>
    public double Density { get; set; } = 1.0;
}

public sealed class CfdRegionEntry
{
    public int Ref { get; set; }
    public string Name { get; set; } = "";
    public CfdMeshDict Mesh { get; set; } = new();
}

public sealed class CfdRoughnessEntry
{
    public int Ref { get; set; }
    public double Roughness { get; set; }
    public string Name { get; set; } = "";
    public CfdMeshDict Mesh { get; set; } = new();
    public string Color { get; set; } = "";
}

public sealed class CfdProbeEntry
{
    public string Name { get; set; } = "";
    public CfdMeshDict Mesh { get; set; } = new();
}

public sealed class CfdWindData
{
    /// <summary>
    /// MainRes is 20 whenever a caller leaves it unset.
    /// </summary>
    public int MainRes { get; set; } = 20;
    public List<CfdGeometryEntry> Geometries { get; set; } = new();
    public List<CfdTreeEntry> Trees { get; set; } = new();
    public List<CfdRegionEntry> Regions { get; set; } = new();
    public List<CfdRoughnessEntry> Roughness { get; set; } = new();
    public List<CfdProbeEntry> Probes { get; set; } = new();
}
