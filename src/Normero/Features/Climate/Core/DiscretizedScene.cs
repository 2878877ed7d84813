using System;

namespace Normero.Features.Climate.Core;

/// <summary>
/// Origem absoluta da cena.
/// </summary>
public struct SceneOrigin
{
    /// <summary>
    /// Absolute position of the scene; the flat float vertex arrays are kept separately from this
    /// double-precision origin.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
}

/// <summary>
/// Cena energetica discretizada em patches para o solver de balanco termico urbano.
/// Cada patch representa uma superficie (piso, parede, telhado) com vertices, indices
/// de triangulos, IDs de material e IDs de patch.
/// A estrutura e flat (vertices como floats X,Y,Z, indices como 3 vertices por triangulo).
/// </summary>
public class DiscretizedScene
{
    /// <summary>Vertices flat: [x0,y0,z0, x1,y1,z1, ...]. Tamanho = N_vertices * 3.</summary>
    public float[] Vertices { get; set; } = Array.Empty<float>();

    /// <summary>Indices de triangulos: [t0a,t0b,t0c, t1a,t1b,t1c, ...].</summary>
    public int[] TriangleIndices { get; set; } = Array.Empty<int>();

    /// <summary>ID de material por triangulo. Indexa o array Materials.</summary>
    public uint[] MaterialIds { get; set; } = Array.Empty<uint>();

    /// <summary>ID de patch por triangulo. Cada patch = superficie agrupada (piso, parede norte, etc.).</summary>
    public uint[] PatchIds { get; set; } = Array.Empty<uint>();

    /// <summary>
    /// Origem absoluta da cena.
    /// </summary>
    public SceneOrigin SceneOrigin { get; set; }

    /// <summary>Material radiativo (tau, rho, emissividade) por tipo de superficie.</summary>
    public RadiativeMaterialData[] Materials { get; set; } = Array.Empty<RadiativeMaterialData>();

    /// <summary>Propriedades termodinâmicas por material (k, ρ·cp, h_conv, espessura).</summary>
    public ThermalMaterial[] ThermalMaterials { get; set; } = Array.Empty<ThermalMaterial>();

    /// <summary>
    /// Voxels de vegetação (AABB com Leaf Area Density).
    /// </summary>
    public VegetationVoxel[] VegetationVoxels { get; set; } = Array.Empty<VegetationVoxel>();

    /// <summary>Pontos de sensor para calculo de conforto termico (UTCI, PMV, PPD).</summary>
    public float[] SensorPoints { get; set; } = Array.Empty<float>();

    /// <summary>GUID do Rhino por patch.</summary>
    public Guid[] PatchObjectIds { get; set; } = Array.Empty<Guid>();

    /// <summary>Semantica por patch: wall_ext, ground, roof, glass, etc.</summary>
    public string[] PatchSemanticClasses { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Integer division drops any trailing partial triple, so a Vertices array whose length is not
    /// a multiple of 3 still reports whole vertices only; 10 floats give 3 vertices.
    /// </summary>
    public int TriangleCount => TriangleIndices.Length / 3;
    public int VertexCount => Vertices.Length / 3;
}
