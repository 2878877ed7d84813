using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Geometry;
using Normero.Core.Geometry;
using Normero.Core.Infrastructure.Services;

namespace Normero.Core.Geometry;

/// <summary>
/// Fluent builder para construcción de meshes con mejor legibilidad y trazabilidad
/// </summary>
public static class MeshBuilderExtensions
{
    /// <summary>
    /// Crea una malla de grilla coloreada con un gradiente de tres colores
    /// </summary>
    public static Mesh CreateColoredGridMesh(IEnumerable<Point3d> points,
        IEnumerable<Vector3d> normals,
        float[] values,
        int uCount,
        int vCount,
        Color? minColor = null,
        Color? midColor = null,
        Color? maxColor = null)
    {
        // Valores por defecto (azul-amarillo-rojo)
        var min = minColor ?? Color.FromArgb(0, 0, 255);
        // Default midpoint is yellow, so the stock gradient runs blue, yellow, red from the lowest
        // value to the highest.
        var mid = midColor ?? Color.FromArgb(255, 255, 0);
        var max = maxColor ?? Color.FromArgb(255, 0, 0);

        // Faces are generated after the grid size is set and before colouring, so the gradient is
        // applied to a mesh that already has its full topology.
        return new MeshBuilder()
            .AddVertices(points)
            .AddNormals(normals)
            .SetGridDimensions(uCount, vCount)
            .GenerateGridFaces()
            .ApplyTriGradient(values, min, mid, max)
            .Build();
    }

    /// <summary>
    /// Crea una nube de puntos coloreada
    /// </summary>
    public static Mesh CreatePointCloud(IEnumerable<Point3d> points, IEnumerable<Color> colors)
    {
        // A point cloud carries vertices and colours only, so it goes through BuildUnsafe, which
        // skips the face requirement of Build.
        return new MeshBuilder()
            .AddVertices(points)
            .AddColors(colors)
            .BuildUnsafe(); // Point clouds no requieren caras
    }
}
