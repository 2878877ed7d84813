/*
 * Computes simpleBox base-mesh extents for combined CFD geometry, starting from the box returned
 * by CfdGeometry.MultiBbox. That box is optionally grounded at z = 0, centred on the origin in x
 * and y, scaled, padded, squared, stretched in z and finally snapped to whole cells. BuildDomain
 * also returns an interior seed point and a rough cell count. DomainToJson packs these results
 * into the nested dictionary shape for the base mesh and the snappyHexMesh overrides. The steps
 * run in a fixed order, each working on the box left by the one before.
 */
using Normero.Features.CloudCFD.Models;

namespace Normero.Features.CloudCFD.Core;

/// <summary>Auto-compute snappyHexMesh base mesh bounding box from combined geometry.</summary>
public static class CfdDomain
{
    /// <summary>
    /// Worked example with the default settings and geometry x -10..30, y 0..20, z 0..15. Centring
    /// gives x ±30 and y ±20, scaling by 3 gives ±90 and ±60, and padding gives ±91 and ±61.
    /// Squaring gives ±91 on both axes, z becomes 0..75, and cell snapping yields ±100 in x and y
    /// with z 0..80.
    /// </summary>
    public static (double[] bbMin, double[] bbMax, double[] locationInMesh, int cellEstimate) BuildDomain(
        IReadOnlyList<CfdMeshDict> meshes,
        Dictionary<string, object?> cfg)
    {
        // Settings are read as top-level keys of cfg, so the domain section is expected here
        // rather than the whole config. Missing keys fall back to the same values as
        // CfdConfig.Defaults.
        var cellSize = GetDouble(cfg, "cell_size", 20.0);
        var alignBottom = GetBool(cfg, "align_bottom", true);
        var centerXy = GetBool(cfg, "center_xy", true);
        var xyScale = GetDouble(cfg, "xy_scale", 3.0);
        var xyOffset = GetDouble(cfg, "xy_offset", 1.0);
        var zScale = GetDouble(cfg, "z_scale", 5.0);
        var square = GetBool(cfg, "square", true);

        var (fullMin, fullMax) = CfdGeometry.MultiBbox(meshes);
        var bbMin = new[] { fullMin[0], fullMin[1], fullMin[2] };
        var bbMax = new[] { fullMax[0], fullMax[1], fullMax[2] };

        if (alignBottom)
            bbMin[2] = 0.0;

        if (centerXy)
        {
            // Centring mirrors the larger absolute extent about the origin, so the box grows
            // rather than shifts; e.g. x -10..30 becomes -30..30.
            var halfX = Math.Max(Math.Abs(bbMax[0]), Math.Abs(bbMin[0]));
            var halfY = Math.Max(Math.Abs(bbMax[1]), Math.Abs(bbMin[1]));
            bbMin[0] = -halfX;
            bbMax[0] = halfX;
            bbMin[1] = -halfY;
            bbMax[1] = halfY;
        }

        // Scaling keeps the current centre and multiplies each half-width. A factor of 0 or less
        // skips the step rather than collapsing the box.
        if (xyScale > 0)
        {
            var cxCenter = (bbMin[0] + bbMax[0]) / 2.0;
            var cyCenter = (bbMin[1] + bbMax[1]) / 2.0;
            var halfDx = (bbMax[0] - bbMin[0]) / 2.0 * xyScale;
            var halfDy = (bbMax[1] - bbMin[1]) / 2.0 * xyScale;
            bbMin[0] = cxCenter - halfDx;
            bbMax[0] = cxCenter + halfDx;
            bbMin[1] = cyCenter - halfDy;
            bbMax[1] = cyCenter + halfDy;
        }

        if (xyOffset > 0)
        {
            bbMin[0] -= xyOffset;
            bbMin[1] -= xyOffset;
            bbMax[0] += xyOffset;
            bbMax[1] += xyOffset;
        }

        // Both axes take the longer side length around their own centres, so the shorter axis
        // widens and nothing is cropped.
        if (square)
        {
            var xyLen = Math.Abs(bbMax[0] - bbMin[0]);
            var yLen = Math.Abs(bbMax[1] - bbMin[1]);
            var squareLen = Math.Max(xyLen, yLen);
            var cxSq = (bbMin[0] + bbMax[0]) / 2.0;
            var cySq = (bbMin[1] + bbMax[1]) / 2.0;
            bbMin[0] = cxSq - squareLen / 2.0;
            bbMax[0] = cxSq + squareLen / 2.0;
            bbMin[1] = cySq - squareLen / 2.0;
            bbMax[1] = cySq + squareLen / 2.0;
        }

        if (zScale > 0)
        {
            // When grounded, only the top moves, so the floor stays at 0; otherwise z grows about
            // its centre.
            if (alignBottom)
            {
                var newZMax = bbMin[2] + (bbMax[2] - bbMin[2]) * zScale;
                bbMax[2] = newZMax;
            }
            else
            {
                var zCenter = (bbMin[2] + bbMax[2]) / 2.0;
                var halfZ = (bbMax[2] - bbMin[2]) / 2.0 * zScale;
                bbMin[2] = zCenter - halfZ;
                bbMax[2] = zCenter + halfZ;
            }
        }

        if (cellSize > 0)
        {
            var dx = Math.Abs(bbMax[0] - bbMin[0]);
            var dy = Math.Abs(bbMax[1] - bbMin[1]);
            var dz = Math.Abs(bbMax[2] - bbMin[2]);
            // Truncating and adding one always gives at least one cell beyond the truncated count,
            // even for an exact fit. For example, 182/20 gives 10 cells (200), but 200/20 gives 11
            // (220).
            var nx = (int)(dx / cellSize) + 1;
            var ny = (int)(dy / cellSize) + 1;
            var nz = (int)(dz / cellSize) + 1;
            dx = nx * cellSize;
            dy = ny * cellSize;
            dz = nz * cellSize;

            var cx = (bbMin[0] + bbMax[0]) / 2.0;
            var cy = (bbMin[1] + bbMax[1]) / 2.0;
            // The snapped size is recentred in x and y. In grounded mode the floor is kept and all
            // the added height goes on top.
            if (alignBottom)
            {
                bbMin = new[] { cx - dx / 2.0, cy - dy / 2.0, bbMin[2] };
                // bbMin was just replaced but kept its z value, so bbMin[2] still holds the floor
                // here.
                bbMax = new[] { cx + dx / 2.0, cy + dy / 2.0, bbMin[2] + dz };
            }
            else
            {
                var cz = (bbMin[2] + bbMax[2]) / 2.0;
                bbMin = new[] { cx - dx / 2.0, cy - dy / 2.0, cz - dz / 2.0 };
                bbMax = new[] { cx + dx / 2.0, cy + dy / 2.0, cz + dz / 2.0 };
            }
        }

        var loc = LocationInMesh(bbMin, bbMax);
        var cells = EstimateCells(meshes, cellSize, xyScale, zScale);
        return (bbMin, bbMax, loc, cells);
    }

    /// <summary>
    /// The seed point is offset from the centre by a fifth of each side length, e.g. a box of ±100
    /// by 0..80 gives (40, 40, 56). Since 0.2 of a side is less than half of it, the point stays
    /// inside the box.
    /// </summary>
    private static double[] LocationInMesh(double[] bbMin, double[] bbMax)
    {
        var cx = (bbMin[0] + bbMax[0]) / 2.0;
        var cy = (bbMin[1] + bbMax[1]) / 2.0;
        var cz = (bbMin[2] + bbMax[2]) / 2.0;
        var offX = (bbMax[0] - bbMin[0]) * 0.2;
        var offY = (bbMax[1] - bbMin[1]) * 0.2;
        var offZ = (bbMax[2] - bbMin[2]) * 0.2;
        return new[] { cx + offX, cy + offY, cz + offZ };
    }

    /// <summary>
    /// The estimate uses the raw geometry box times the scale factors and ignores centring,
    /// padding, squaring and snapping, so it can differ from the final box. For geometry 40 by 20
    /// by 15 at cell size 20 it gives 120·60·75/8000 = 67 after truncation. A cell size of 0 or
    /// less gives 0.
    /// </summary>
    private static int EstimateCells(
        IReadOnlyList<CfdMeshDict> meshes,
        double cellSize,
        double xyScale,
        double zScale)
    {
        var (mmin, mmax) = CfdGeometry.MultiBbox(meshes);
        var dx = (mmax[0] - mmin[0]) * xyScale;
        var dy = (mmax[1] - mmin[1]) * xyScale;
        var dz = (mmax[2] - mmin[2]) * zScale;
        var vol = dx * dy * dz;
        var cellVol = cellSize > 0 ? cellSize * cellSize * cellSize : 0;
        return cellVol > 0 ? (int)(vol / cellVol) : 0;
    }

    public static Dictionary<string, object?> DomainToJson(
        double[] bbMin,
        double[] bbMax,
        double cellSize,
        double[] loc,
        int cells,
        bool alignBottom,
        bool square)
    {
        // The two booleans are written as their ToString text (True/False) rather than as
        // booleans. Surfaces and refinementRegions start empty.
        return new Dictionary<string, object?>
        {
            ["BaseMesh"] = new Dictionary<string, object?>
            {
                ["Type"] = "simpleBox",
                ["CellSize"] = cellSize,
                ["BoundingBox"] = new Dictionary<string, object?>
                {
                    ["min"] = new List<double>(bbMin),
                    ["max"] = new List<double>(bbMax)
                },
                ["Parameters"] = new Dictionary<string, object?>
                {
                    ["square"] = square.ToString(),
                    ["z0"] = alignBottom.ToString()
                }
            },
            ["snappyhex_mesh"] = new Dictionary<string, object?>
            {
                ["Overrides"] = new Dictionary<string, object?>
                {
                    ["castellatedMeshControls"] = new Dictionary<string, object?>
                    {
                        ["locationInMesh"] = new List<double>(loc)
                    }
                },
                ["Surfaces"] = new Dictionary<string, object?>(),
                ["refinementRegions"] = new List<object?>()
            },
            ["CellEstimate"] = cells
        };
    }

    /// <summary>
    /// Common numeric types are widened directly, and any other value is parsed from its text. A
    /// null or unparseable value falls back to def.
    /// </summary>
    private static double GetDouble(Dictionary<string, object?> cfg, string key, double def)
    {
        if (cfg.TryGetValue(key, out var v))
        {
            if (v is double d) return d;
            if (v is int i) return i;
            if (v is float f) return f;
            if (v is long l) return l;
            if (double.TryParse(v?.ToString(), out var parsed)) return parsed;
        }

        return def;
    }

    /// <summary>
    /// Besides real booleans, text such as true or False is accepted, so the strings DomainToJson
    /// writes can be read back.
    /// </summary>
    private static bool GetBool(Dictionary<string, object?> cfg, string key, bool def)
    {
        if (cfg.TryGetValue(key, out var v))
        {
            if (v is bool b) return b;
            if (bool.TryParse(v?.ToString(), out var parsed)) return parsed;
        }

        return def;
    }
}
