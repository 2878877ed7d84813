/*
 * Holds fixed color palettes and turns scalar values into colors or colored meshes. ColorFromValue
 * normalizes a value against a range and blends the two nearest palette stops through
 * InterpolateColor. Build and BuildWithVertexValues both load positions and optional normals into
 * a MeshBuilder and, on a complete grid, generate faces: full quads when the valid mask has no
 * false entry, triangulated faces otherwise. They then color by palette gradient, per vertex or
 * per face, or by the turbo colormap, and build with a BuildUnsafe fallback. BuildWithVertexValues
 * can also smooth values first and returns the builder's expanded values with the mesh.
 */
using System;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Normero.Core.Geometry;

/// <summary>
/// Modern heatmap color gradients for analysis visualization.
/// </summary>
public static class HeatmapPresets
{
    /// <summary>
    /// ColorFromValue reads each palette in order, so the first entry is the color for minVal and
    /// the last for maxVal, with stops spaced evenly; with five entries the stops sit at t = 0,
    /// 0.25, 0.5, 0.75 and 1.
    /// </summary>
    public static readonly System.Drawing.Color[] Sun =
    {
        System.Drawing.Color.FromArgb(250, 250, 240),
        System.Drawing.Color.FromArgb(251, 224, 142),
        System.Drawing.Color.FromArgb(255, 190, 0),
        System.Drawing.Color.FromArgb(255, 146, 0),
        System.Drawing.Color.FromArgb(255, 102, 0)
    };

    public static readonly System.Drawing.Color[] Shadow =
    {
        System.Drawing.Color.FromArgb(20, 20, 20),
        System.Drawing.Color.FromArgb(70, 70, 70),
        System.Drawing.Color.FromArgb(130, 130, 130),
        System.Drawing.Color.FromArgb(190, 190, 190),
        System.Drawing.Color.FromArgb(255, 255, 255)
    };

    /// <summary>
    /// With four entries the stops fall at t = 0, 1/3, 2/3 and 1.
    /// </summary>
    public static readonly System.Drawing.Color[] Noise =
    {
        System.Drawing.Color.FromArgb(0, 128, 0),
        System.Drawing.Color.FromArgb(255, 255, 0),
        System.Drawing.Color.FromArgb(255, 165, 0),
        System.Drawing.Color.FromArgb(255, 0, 0)
    };

    /// <summary>
    /// With six entries the stops fall every 0.2 of the normalized range.
    /// </summary>
    public static readonly System.Drawing.Color[] View =
    {
        System.Drawing.Color.FromArgb(33, 102, 172),
        System.Drawing.Color.FromArgb(103, 169, 207),
        System.Drawing.Color.FromArgb(209, 229, 240),
        System.Drawing.Color.FromArgb(253, 219, 199),
        System.Drawing.Color.FromArgb(239, 138, 98),
        System.Drawing.Color.FromArgb(178, 24, 43)
    };

    public static readonly System.Drawing.Color[] Temperature =
    {
        System.Drawing.Color.FromArgb(0, 0, 255),
        System.Drawing.Color.FromArgb(0, 255, 255),
        System.Drawing.Color.FromArgb(0, 255, 0),
        System.Drawing.Color.FromArgb(255, 255, 0),
        System.Drawing.Color.FromArgb(255, 0, 0)
    };

    public static readonly System.Drawing.Color[] Wind =
    {
        System.Drawing.Color.FromArgb(44, 123, 182),
        System.Drawing.Color.FromArgb(115, 198, 141),
        System.Drawing.Color.FromArgb(255, 255, 128),
        System.Drawing.Color.FromArgb(253, 174, 97),
        System.Drawing.Color.FromArgb(215, 48, 39)
    };

    /// <summary>Wind comfort: blue/green = comfortable, yellow = uncomfortable, orange/red = dangerous.</summary>
    public static readonly System.Drawing.Color[] WindComfort =
    {
        System.Drawing.Color.FromArgb(44, 123, 182),
        System.Drawing.Color.FromArgb(102, 194, 165),
        System.Drawing.Color.FromArgb(171, 221, 164),
        System.Drawing.Color.FromArgb(255, 255, 128),
        System.Drawing.Color.FromArgb(253, 174, 97),
        System.Drawing.Color.FromArgb(215, 48, 39)
    };

    public static readonly System.Drawing.Color[] Svf =
    {
        System.Drawing.Color.FromArgb(26, 35, 126),
        System.Drawing.Color.FromArgb(66, 165, 245),
        System.Drawing.Color.FromArgb(224, 224, 224),
        System.Drawing.Color.FromArgb(255, 241, 118),
        System.Drawing.Color.FromArgb(249, 168, 37)
    };

    /// <summary>Diverging blue–red; midpoint = neutral.</summary>
    public static readonly System.Drawing.Color[] Diverging =
    {
        System.Drawing.Color.FromArgb(33, 102, 172),
        System.Drawing.Color.FromArgb(103, 169, 207),
        System.Drawing.Color.FromArgb(247, 247, 247),
        System.Drawing.Color.FromArgb(239, 138, 98),
        System.Drawing.Color.FromArgb(178, 24, 43)
    };

    /// <summary>
    /// Map a value in [minVal, maxVal] to a color using the palette.
    /// </summary>
    public static System.Drawing.Color ColorFromValue(
        double value,
        double minVal,
        double maxVal,
        System.Drawing.Color[] palette)
    {
        // A missing or empty palette yields gray instead of throwing.
        if (palette == null || palette.Length == 0)
            return System.Drawing.Color.Gray;
        // Values are normalized to t in [0, 1] and clamped, so out-of-range values take the end
        // colors; for example value 15 with range 10 to 20 gives t = 0.5. If maxVal is not above
        // minVal, t is fixed at 0.5, the middle of the palette.
        double t = maxVal > minVal
            ? Math.Clamp((value - minVal) / (maxVal - minVal), 0, 1)
            : 0.5;
        // A one-color palette has no segments; returning here also keeps the segment width from
        // dividing by zero.
        if (palette.Length == 1)
            return palette[0];
        double segment = 1.0 / (palette.Length - 1);
        // With five stops the segment is 0.25; t = 0.6 gives index 2 and localT = (0.6 - 0.5) /
        // 0.25 = 0.4, a 40% blend from palette[2] toward palette[3].
        int index = (int)(t / segment);
        // Only t = 1 reaches the last index, and there is no next stop to blend with, so the last
        // color is returned directly.
        if (index >= palette.Length - 1)
            return palette[^1];
        double localT = (t - index * segment) / segment;
        return InterpolateColor(palette[index], palette[index + 1], (float)localT);
    }

    private static System.Drawing.Color InterpolateColor(System.Drawing.Color a, System.Drawing.Color b, float t)
    {
        // Each channel is blended linearly and truncated toward zero, so 250 to 251 at u = 0.5
        // gives 250. The three-argument FromArgb makes the result fully opaque, dropping any alpha
        // in a or b.
        float u = Math.Clamp(t, 0f, 1f);
        int r = (int)(a.R + (b.R - a.R) * u);
        int g = (int)(a.G + (b.G - a.G) * u);
        int bl = (int)(a.B + (b.B - a.B) * u);
        return System.Drawing.Color.FromArgb(r, g, bl);
    }

    /// <summary>
    /// Build a colored mesh for heatmap visualization. Values as float for performance; one value per position.
    /// <para>
    /// useFaceColoring = false (default): colors are applied per vertex from the palette.
    /// </para>
    /// <para>
    /// useFaceColoring = true: colors are applied per face from the palette, with hard edges between colors.
    /// </para>
    /// </summary>
    public static Mesh? Build(
        System.Collections.Generic.IReadOnlyList<Point3d> positions,
        System.Collections.Generic.IReadOnlyList<Vector3d>? normals,
        int gridU,
        int gridV,
        float[] values,
        System.Drawing.Color[] palette,
        float? minVal,
        float? maxVal,
        bool useFaceColoring = false,
        System.Collections.Generic.IReadOnlyList<bool>? validMask = null,
        System.Collections.Generic.IReadOnlyDictionary<(int vertIdx, int faceIdx), float>? edgeBoundaryT = null,
        System.Collections.Generic.IReadOnlyDictionary<int, bool>? cellCentreValid = null)
    {
        // One value is required per position, so empty input or a count mismatch returns null
        // rather than a partial mesh.
        if (positions == null || positions.Count == 0 || values == null || values.Length == 0)
            return null;
        if (positions.Count != values.Length)
            return null;

        // Faces are generated only for a complete grid of at least 2 by 2; gridU 3 and gridV 4
        // need exactly 12 positions. Otherwise the mesh gets vertices and colors but no faces.
        bool hasGrid = gridU >= 2 && gridV >= 2 && positions.Count == gridU * gridV;

        var builder = new MeshBuilder();
        builder.AddVertices(positions);
        // Normals are used only when there is exactly one per position; otherwise they are ignored
        // without error.
        if (normals is { Count: var nCount } && nCount == positions.Count)
            builder.AddNormals(normals);

        if (hasGrid)
        {
            // A null mask or an all-true mask takes the plain quad path; one false entry is enough
            // to switch to triangulated faces.
            bool hasInvalid = validMask is not null && validMask.Any(v => !v);
            if (hasInvalid)
            {
                builder.SetGridDimensions(gridU, gridV);
                // The trim context is set only when edge boundary data is present. It is cleared
                // right after face generation, so it applies to this triangulation alone.
                if (edgeBoundaryT is { Count: > 0 })
                    builder.SetTrimContext(edgeBoundaryT);
                builder.GenerateGridFacesTriangulated(validMask, cellCentreValid);
                builder.ClearTrimContext();
            }
            else
            {
                builder.SetGridDimensions(gridU, gridV).GenerateGridFaces();
            }
            // Palettes with fewer than two colors fall back to the turbo colormap here, unlike
            // ColorFromValue, which returns a single color unchanged.
            if (palette is { Length: >= 2 })
            {
                if (useFaceColoring)
                    builder.ApplyMultiGradientPerFace(values, palette, minVal, maxVal);
                else
                    builder.ApplyMultiGradient(values, palette, minVal, maxVal);
            }
            else
            {
                builder.ApplyTurboColormap(values, minVal, maxVal);
            }
        }
        else if (palette is { Length: >= 2 })
        {
            // Without a grid there are no faces, so only the per-vertex gradient is applied;
            // per-face coloring is not possible on this path.
            builder.ApplyMultiGradient(values, palette, minVal, maxVal);
        }
        else
        {
            builder.ApplyTurboColormap(values, minVal, maxVal);
        }

        try
        {
            // A grid mesh goes through Build. If Build throws InvalidOperationException,
            // BuildUnsafe is tried on the same builder, so a mesh is still returned. Non-grid
            // meshes use BuildUnsafe directly.
            return hasGrid ? builder.Build() : builder.BuildUnsafe();
        }
        catch (InvalidOperationException)
        {
            return builder.BuildUnsafe();
        }
    }

    /// <summary>
    /// Builds a heatmap mesh and returns the expanded per-vertex values alongside it.
    /// When <paramref name="edgeBoundaryT"/> is provided, the returned array has one entry per mesh
    /// vertex (length = positions.Count + edgeBoundaryT.Count); original vertices occupy indices
    /// [0..positions.Count-1] with their original value, and trim-boundary vertices occupy
    /// [positions.Count..] with a distance-weighted interpolating value, enabling
    /// value-space isoline extraction on the trimmed mesh.
    /// </summary>
    public static (Mesh? mesh, float[]? expandedValues) BuildWithVertexValues(
        System.Collections.Generic.IReadOnlyList<Point3d> positions,
        System.Collections.Generic.IReadOnlyList<Vector3d>? normals,
        int gridU,
        int gridV,
        float[] values,
        System.Drawing.Color[] palette,
        float? minVal,
        float? maxVal,
        bool useFaceColoring = false,
        System.Collections.Generic.IReadOnlyList<bool>? validMask = null,
        System.Collections.Generic.IReadOnlyDictionary<(int vertIdx, int faceIdx), float>? edgeBoundaryT = null,
        System.Collections.Generic.IReadOnlyDictionary<int, bool>? cellCentreValid = null,
        string? colorInterpolation = null,
        float gaussianSigma = 0f)
    {
        // Same input checks as Build, returning a pair of nulls so callers can deconstruct the
        // result uniformly.
        if (positions == null || positions.Count == 0 || values == null || values.Length == 0)
            return (null, null);
        if (positions.Count != values.Length)
            return (null, null);

        bool hasGrid = gridU >= 2 && gridV >= 2 && positions.Count == gridU * gridV;

        // Gaussian smoothing needs the grid layout, so it runs only when hasGrid is true and sigma
        // is positive; otherwise the caller's array is used as is.
        float[] valuesToUse = hasGrid && gaussianSigma > 0f
            ? MeshBuilder.GaussianSmoothValues(values, gridU, gridV, gaussianSigma)
            : values;

        var builder = new MeshBuilder();
        builder.AddVertices(positions);
        if (normals is { Count: var nCount } && nCount == positions.Count)
            builder.AddNormals(normals);

        if (hasGrid)
        {
            // The choice of face generation matches Build; only coloring differs, through the
            // smoothed values and colorInterpolation.
            bool hasInvalid = validMask is not null && validMask.Any(v => !v);
            if (hasInvalid)
            {
                builder.SetGridDimensions(gridU, gridV);
                if (edgeBoundaryT is { Count: > 0 })
                    builder.SetTrimContext(edgeBoundaryT);
                builder.GenerateGridFacesTriangulated(validMask, cellCentreValid);
                builder.ClearTrimContext();
            }
            else
            {
                builder.SetGridDimensions(gridU, gridV).GenerateGridFaces();
            }
            // The same values array feeds both coloring paths, so with smoothing on, the colors
            // follow the smoothed values rather than the raw ones.
            if (palette is { Length: >= 2 })
            {
                if (useFaceColoring)
                    builder.ApplyMultiGradientPerFace(valuesToUse, palette, minVal, maxVal, colorInterpolation);
                else
                    builder.ApplyMultiGradient(valuesToUse, palette, minVal, maxVal, colorInterpolation);
            }
            else
            {
                builder.ApplyTurboColormap(valuesToUse, minVal, maxVal);
            }
        }
        else if (palette is { Length: >= 2 })
        {
            builder.ApplyMultiGradient(valuesToUse, palette, minVal, maxVal, colorInterpolation);
        }
        else
        {
            builder.ApplyTurboColormap(valuesToUse, minVal, maxVal);
        }

        // The mesh is held in a local instead of returned directly, so that the builder can still
        // be queried for expanded values afterwards.
        Mesh mesh;
        try
        {
            mesh = hasGrid ? builder.Build() : builder.BuildUnsafe();
        }
        catch (InvalidOperationException)
        {
            // The fallback uses the same builder, so the expanded values read below come from that
            // builder whichever build call succeeded.
            mesh = builder.BuildUnsafe();
        }

        // The expanded values are read from the builder after faces, colors and build are done;
        // the nullable return allows them to be absent.
        var expanded = builder.GetLastExpandedValues();
        return (mesh, expanded);
    }

    /// <summary>Array convenience overload with default parameters.</summary>
    public static Mesh? Build(
        Point3d[] positions,
        Vector3d[]? normals,
        int gridU,
        int gridV,
        float[] values,
        System.Drawing.Color[] palette,
        float? minVal = null,
        float? maxVal = null,
        bool useFaceColoring = false,
        System.Collections.Generic.IReadOnlyList<bool>? validMask = null) =>
        Build((System.Collections.Generic.IReadOnlyList<Point3d>)positions, normals, gridU, gridV, values, palette, minVal, maxVal, useFaceColoring, validMask);
}
