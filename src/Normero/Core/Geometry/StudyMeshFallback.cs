using Normero.Core.Infrastructure.Services;
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Normero.Core.Geometry;

/// <summary>
/// Construye una malla visible inicial a partir de la geometría del objeto.
///
/// Idea clave:
/// - No importa tanto reproducir exactamente el renderer final.
/// - Sí importa tener algo usable en la escena para asociar atributos,
///   estudios y visualizaciones futuras, por ejemplo fachadas.
/// - Posteriormente, otros sistemas pueden reemplazar esta malla por una
///   malla coloreada específica del estudio.
/// </summary>
public static class StudyMeshFallback
{
    /// <summary>
    /// Crea una malla coloreada propia del objeto, evitando elementos externos como floor grid.
    /// </summary>
    public static Mesh CreateColoredMeshFromGeometry(
        GeometryBase geometry,
        IList<Point3d> gridPositions,
        float[] values,
        Color[] colors,
        float? minValue,
        float? maxValue,
        out float[] vertexValues,
        bool useFaceColoring = false)
    {
        // The out parameter stays null on every path that returns null before any colouring.
        vertexValues = null!;

        if (geometry == null ||
            gridPositions == null ||
            gridPositions.Count == 0 ||
            values == null ||
            values.Length == 0 ||
            colors == null ||
            colors.Length < 2)
        {
            return null;
        }

        // An explicit minValue or maxValue wins over the data. Equal or inverted bounds are
        // widened by 1, so GradientColor never divides by zero.
        float min = minValue ?? (values.Length > 0 ? values.Min() : 0f);
        float max = maxValue ?? (values.Length > 0 ? values.Max() : 1f);
        if (min >= max)
        {
            max = min + 1f;
        }

        // CASO 1: geometria Mesh cruda con topologia propia que coincide con el grid N*M.
        //   Entonces SI se puede reusar su triangulacion nativa: CERO welding, face quads
        //   se preservan y la diagonal esperada es la del mesh original.
        if (geometry is Mesh nativeMesh &&
            nativeMesh.Vertices.Count > 0 &&
            nativeMesh.Faces.Count > 0 &&
            gridPositions.Count == nativeMesh.Vertices.Count)
        {
            // This path is taken only when the vertex count equals the grid count. Values are then
            // matched to vertices by index, not by proximity.
            Mesh? native = ColorNativeMeshVertices(nativeMesh, values, colors, min, max, out vertexValues);
            if (native != null && useFaceColoring)
            {
                ApplyFaceColoring(native, vertexValues, colors, min, max);
            }
            return native;
        }

        // CASO 2: geometrias con topologia externa (Brep, Surface): seguimos necesitando
        //   el display mesh interno. Calculamos un MaximumEdgeLength razonable basado en
        //   la malla del grid para que el display produzca al menos tantos vertices como
        //   grid points — logrando verdadera 1:1 perceptual.
        double targetEdgeLength = EstimateGridSpacing(gridPositions);
        // With no usable spacing (fewer than two distinct points), targetEdgeLength is 0 and
        // meshing falls back to QualityRenderMesh.
        Mesh? mesh = CreateDisplayMeshFromGeometry(geometry, targetEdgeLength);
        if (mesh == null || mesh.Vertices.Count == 0 || mesh.Faces.Count == 0)
        {
            return null;
        }

        var pointCloud = new PointCloud(gridPositions);
        var meshColors = new List<Color>(mesh.Vertices.Count);
        var meshValues = new float[mesh.Vertices.Count];

        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            Point3d meshPoint = mesh.Vertices[i];
            // Each display vertex takes the value of the nearest grid point, so several vertices
            // may share one sample.
            int index = pointCloud.ClosestPoint(meshPoint);
            if (index < 0)
            {
                index = 0;
            }

            // The index is clamped because values may be shorter than gridPositions.
            float val = values[Math.Min(index, values.Length - 1)];
            meshValues[i] = val;
            meshColors.Add(GradientColor(val, min, max, colors));
        }

        // Existing colours are cleared first so that the colour list lines up exactly with the
        // vertex order.
        mesh.VertexColors.Clear();
        for (int i = 0; i < meshColors.Count; i++)
        {
            mesh.VertexColors.Add(meshColors[i]);
        }

        vertexValues = meshValues;

        // Face colouring overwrites the per-vertex colours. A vertex shared by several faces ends
        // up with the colour of the last face written.
        if (useFaceColoring)
        {
            ApplyFaceColoring(mesh, meshValues, colors, min, max);
        }

        return mesh;
    }

    /// <summary>
    /// Asigna color a cada cara promediando los valores de sus vertices.
    /// Anchora los colores a la triangulacion (face coloring) en lugar de interpolarlos
    /// a traves de los vertices (per-vertex coloring).
    ///
    /// Esto es importante cuando el mesh tiene mas vertices que grid points en un eje:
    /// con per-vertex coloring, los vertices "extra" sobre el medio de un grid cell
    /// recibirian color interpolado de los corners, mostrando la diagonal fisica de
    /// la pelicula de interpolacion. Con face coloring, el bin del cell se define por
    /// el rango de valores que cae dentro de la cara.
    /// </summary>
    private static void ApplyFaceColoring(Mesh mesh, float[] vertexValues, Color[] colors, float min, float max)
    {
        if (mesh == null || vertexValues == null || mesh.Faces.Count == 0)
        {
            return;
        }

        int faceCount = mesh.Faces.Count;
        for (int fi = 0; fi < faceCount; fi++)
        {
            MeshFace face = mesh.Faces[fi];
            float sum = 0f;
            int count = 0;
            void Accumulate(int vi)
            {
                // Out-of-range vertex indices are skipped. A face with none in range takes the
                // colour of value 0.
                if (vi >= 0 && vi < vertexValues.Length)
                {
                    sum += vertexValues[vi];
                    count++;
                }
            }
            Accumulate(face.A);
            Accumulate(face.B);
            Accumulate(face.C);
            if (face.IsQuad)
            {
                Accumulate(face.D);
            }

            Color faceColor = GradientColor(count > 0 ? sum / count : 0f, min, max, colors);
            mesh.VertexColors.SetColor(face.A, faceColor);
            mesh.VertexColors.SetColor(face.B, faceColor);
            mesh.VertexColors.SetColor(face.C, faceColor);
            if (face.IsQuad)
            {
                mesh.VertexColors.SetColor(face.D, faceColor);
            }
        }
    }

    /// <summary>
    /// Estima el espaciado promedio entre puntos de la grilla muestreando vecinos.
    /// Devuelve 0 si no se puede estimar (p.ej. menos de 2 puntos).
    /// </summary>
    private static double EstimateGridSpacing(IList<Point3d> pts)
    {
        if (pts == null || pts.Count < 2) return 0;
        // Para una grilla N×M ordenada (x primero, y segundo), la distancia a un vecino
        // de cada punto da suficiente señal para promediar el spacing en X o Y. Para
        // evitar muestrear TODOS los puntos, muestreamos 1/20 y promediamos.
        var pc = new PointCloud(pts);
        // The stride samples about 20 points. For example, 1000 points gives a stride of 50.
        int sampleStride = Math.Max(1, pts.Count / 20);
        double sum = 0;
        int samples = 0;
        for (int i = 0; i < pts.Count; i += sampleStride)
        {
            int idx = pc.ClosestPoint(pts[i]);
            if (idx == i)
            {
                // Tomar el vecino anterior/siguiente
                int alt = i > 0 ? i - 1 : i + 1;
                if (alt < pts.Count) idx = alt;
            }
            double d = pts[i].DistanceTo(pts[idx]);
            // Zero distances from duplicate points are skipped, so they do not pull the average
            // down.
            if (d > 0)
            {
                sum += d;
                samples++;
            }
        }
        return samples > 0 ? sum / samples : 0;
    }

    /// <summary>
    /// Duplica la malla nativa y aplica el color de cada vertice.
    /// Preserva los face quads como tales — NO re-triangula.
    /// No modifica la geometria de la malla (no inserts/deletes/welds).
    /// </summary>
    private static Mesh? ColorNativeMeshVertices(
        Mesh sourceMesh,
        float[] values,
        Color[] colors,
        float min,
        float max,
        out float[] vertexValues)
    {
        Mesh colored = sourceMesh.DuplicateMesh();
        int n = colored.Vertices.Count;
        var valuesOut = new float[n];
        var meshColors = new Color[n];
        for (int i = 0; i < n; i++)
        {
            // When there are more vertices than values, the extra vertices repeat the last value.
            float v = values[Math.Min(i, values.Length - 1)];
            valuesOut[i] = v;
            meshColors[i] = GradientColor(v, min, max, colors);
        }
        // SetColors replaces the whole colour list in one call. The array holds exactly one colour
        // per vertex.
        colored.VertexColors.SetColors(meshColors);
        vertexValues = valuesOut;
        return colored;
    }

    /// <summary>
    /// Convierte una geometria en una malla visible para Rhino.
    ///
    /// Reglas:
    /// - Si ya es Mesh, solo se duplica.
    /// - Si es Brep o Surface, se genera una malla de calidad render.
    /// - Esto evita depender de que todos los objetos candidatos ya traigan una malla cruda.
    /// </summary>
    public static Mesh CreateDisplayMeshFromGeometry(GeometryBase geometry)
    {
        // An edge length of 0 selects the QualityRenderMesh preset.
        return CreateDisplayMeshFromGeometry(geometry, 0.0);
    }

    public static Mesh CreateDisplayMeshFromGeometry(GeometryBase geometry, double targetEdgeLength)
    {
        if (geometry == null)
        {
            return null;
        }

        MeshingParameters mp;
        if (targetEdgeLength > 0)
        {
            // Ajustar MaximumEdgeLength a la separacion de la grilla.
            // Con MinimumEdgeLength = targetEdgeLength * 0.1 evitamos que el mesher subdivida
            // mas alla. Con RefineGrid + SimplePlanes para preservar la rejilla regular del Brep.
            mp = new MeshingParameters(1.0)
            {
                MaximumEdgeLength = targetEdgeLength,
                MinimumEdgeLength = targetEdgeLength * 0.1,
                GridAspectRatio = 1.0,
                GridAngle = 0.2617993877991494, // 15 deg
                RefineGrid = true,
                SimplePlanes = true,
            };
        }
        else
        {
            mp = MeshingParameters.QualityRenderMesh;
        }

        if (geometry is Brep brep)
        {
            Mesh[] meshes = Mesh.CreateFromBrep(brep, mp);
            if (meshes == null || meshes.Length == 0)
            {
                return null;
            }

            if (meshes.Length == 1)
            {
                return meshes[0];
            }

            // A Brep that meshes to several pieces is appended into a single mesh, so callers
            // always get one Mesh back.
            var joined = new Mesh();
            foreach (var meshPart in meshes)
            {
                joined.Append(meshPart);
            }
            return joined;
        }

        if (geometry is Surface surface)
        {
            return Mesh.CreateFromSurface(surface, mp);
        }

        if (geometry is Mesh mesh)
        {
            return mesh.DuplicateMesh();
        }

        // Geometry that is not a Brep, Surface or Mesh, such as a curve, yields null.
        return null;
    }

    /// <summary>
    /// Mapea un valor a color usando los colores del gradiente.
    /// </summary>
    private static Color GradientColor(float value, float min, float max, Color[] colors)
    {
        float normalized = (value - min) / (max - min);
        normalized = Math.Max(0f, Math.Min(1f, normalized));

        // With N colours there are N-1 equal segments. For example, 3 colours give a step of 0.5.
        float step = 1f / (colors.Length - 1);
        int idx = (int)Math.Floor(normalized / step);
        // A normalised value of 1 would index past the last segment, so it is pinned to the last
        // pair of colours with t = 1.
        if (idx >= colors.Length - 1)
        {
            idx = colors.Length - 2;
        }

        float t = step > 0f ? (normalized - idx * step) / step : 0f;
        return InterpolateColor(colors[idx], colors[idx + 1], t);
    }

    /// <summary>
    /// Interpola entre dos colores.
    /// </summary>
    private static Color InterpolateColor(Color a, Color b, float t)
    {
        t = Math.Max(0f, Math.Min(1f, t));
        // Alpha is not passed, so the result is always opaque whatever the alpha of the inputs.
        return Color.FromArgb(
            (int)(a.R + (b.R - a.R) * t),
            (int)(a.G + (b.G - a.G) * t),
            (int)(a.B + (b.B - a.B) * t)
        );
    }
}
