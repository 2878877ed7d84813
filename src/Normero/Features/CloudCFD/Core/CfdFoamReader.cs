/*
 * Loads a wind result set from disk: it finds a polyMesh directory and a VWT results directory
 * under a root path, parses the mesh and per-direction Utrans files, and returns them in a
 * WindResultData. LoadWindData drives the flow. It reads an optional shift vector from a binary
 * cache, parses the four mesh files in parallel, then averages face centers into cell centers.
 * Last, it parses one Utrans file per evenly spaced angle, also in parallel. The three parsers
 * share one approach: read the whole file, take the text between the first "\n(" and the last ')',
 * and split it into tokens.
 */
using System.Globalization;

namespace Normero.Features.CloudCFD.Core;

/// <summary>
/// OpenFOAM wind result reader — parses polyMesh and Utrans.
/// Provides cell-center computation.
/// </summary>
public sealed class CfdFoamReader
{
    /// <summary>Load polyMesh + Utrans.</summary>
    public static WindResultData LoadWindData(string rootPath, int maxDirections = 16, Action<string>? log = null)
    {
        log ??= _ => { };
        var norm = new WindResultData();

        // The shift vector is read only when this file exists and holds at least 12 bytes: three
        // floats at offsets 0, 4 and 8, in the machine's byte order. Otherwise ShiftVector keeps
        // its default of three zeros.
        var shiftCache = Path.Combine(rootPath, ".wind_cache", "shift_vector.bin");
        if (File.Exists(shiftCache))
        {
            var bytes = File.ReadAllBytes(shiftCache);
            if (bytes.Length >= 12)
            {
                norm.ShiftVector = new[]
                {
                    BitConverter.ToSingle(bytes, 0),
                    BitConverter.ToSingle(bytes, 4),
                    BitConverter.ToSingle(bytes, 8)
                };
            }
        }

        var polyDir = FindPolyMeshDir(rootPath)
            ?? throw new DirectoryNotFoundException(
                $"Cannot find polyMesh directory under '{rootPath}'. Looked for: foam/constant/polyMesh, constant/polyMesh, polyMesh");

        log($"Found polyMesh at: {polyDir}");
        log("Parsing polyMesh...");

        // Parallel.Invoke returns only after all four lambdas finish, so every array is assigned
        // before use. A failure in any parser surfaces as an AggregateException.
        float[][] points = null!;
        int[] owners = null!;
        int[] neighbours = null!;
        int[][] faces = null!;

        Parallel.Invoke(
            () => points = ParsePoints(Path.Combine(polyDir, "points")),
            () => owners = ParseIntList(Path.Combine(polyDir, "owner")),
            () => neighbours = ParseIntList(Path.Combine(polyDir, "neighbour")),
            () => faces = ParseFaces(Path.Combine(polyDir, "faces")));

        norm.Points = points;
        norm.Owners = owners;
        norm.Neighbours = neighbours;
        log($"  Points: {norm.Points.Length:N0}  Owners: {norm.Owners.Length:N0}  Neighbours: {norm.Neighbours.Length:N0}");

        log("Building cell centers...");
        // Faces are used only to build the centers and are not stored on the result.
        norm.CellCenters = BuildCellCenters(norm.Points, faces, norm.Owners, norm.Neighbours);
        norm.NCells = norm.CellCenters.Length;

        var vwtRoot = FindVwtDir(rootPath)
            ?? throw new DirectoryNotFoundException(
                $"Cannot find VWT results directory under '{rootPath}'. Looked for: VWT, foam/VWT, postProcessing/VWT");

        var utransPaths = new List<(double Angle, string UtransPath)>();
        for (var d = 0; d < maxDirections; d++)
        {
            // With the default of 16 the step is 22.5 degrees, giving folder names "0.0", "22.5"
            // and so on up to "337.5". Missing folders are skipped, so Angles[i] records which
            // angle Utrans[i] belongs to. With maxDirections of zero or less, nothing is found and
            // the throw below fires.
            var angle = d * 360.0 / maxDirections;
            var angleStr = angle.ToString("F1", CultureInfo.InvariantCulture);
            var utrans = Path.Combine(vwtRoot, angleStr, "Utrans");
            if (File.Exists(utrans))
                utransPaths.Add((angle, utrans));
        }

        if (utransPaths.Count == 0)
            throw new FileNotFoundException($"No Utrans files found in {vwtRoot}");

        log($"Parsing {utransPaths.Count} Utrans files...");
        var utransResults = new float[utransPaths.Count][][];
        // Each iteration writes only its own slot, so no locking is needed and the results keep
        // the order of utransPaths.
        Parallel.For(0, utransPaths.Count, i =>
        {
            utransResults[i] = ParsePoints(utransPaths[i].UtransPath);
        });

        norm.Utrans = utransResults;
        norm.Angles = utransPaths.Select(p => p.Angle).ToArray();
        norm.NDirections = utransPaths.Count;
        log($"  {norm.NDirections} directions x {norm.NCells:N0} cells");
        return norm;
    }

    public static float[][] ParsePoints(string filepath)
    {
        var content = File.ReadAllText(filepath);
        // Prefers an opening bracket alone on its line, then falls back to any line starting with
        // '('.
        var startIdx = content.IndexOf("\n(\n", StringComparison.Ordinal);
        if (startIdx < 0)
            startIdx = content.IndexOf("\n(", StringComparison.Ordinal);
        if (startIdx < 0)
            throw new FormatException($"Cannot parse: {filepath}");

        // Find the opening '(' after startIdx standalone line
        var openIdx = content.IndexOf('(', startIdx) + 1;
        var closeIdx = content.LastIndexOf(')');
        // Inner brackets become spaces, so "(1 2 3)" yields three separate tokens.
        var dataStr = content[openIdx..closeIdx].Replace('(', ' ').Replace(')', ' ');

        var floats = new List<float>();
        foreach (var token in dataStr.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            // Tokens that fail to parse are skipped silently rather than raising an error.
            if (float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
                floats.Add(f);
        }

        // Floats are grouped in threes and any remainder is dropped. For example, 7 floats give 2
        // points.
        var count = floats.Count / 3;
        var result = new float[count][];
        for (var i = 0; i < count; i++)
        {
            result[i] = new[] { floats[i * 3], floats[i * 3 + 1], floats[i * 3 + 2] };
        }

        return result;
    }

    public static int[] ParseIntList(string filepath)
    {
        var content = File.ReadAllText(filepath);
        var startIdx = content.IndexOf("\n(\n", StringComparison.Ordinal);
        if (startIdx < 0)
            startIdx = content.IndexOf("\n(", StringComparison.Ordinal);
        if (startIdx < 0)
            throw new FormatException($"Cannot parse: {filepath}");

        var openIdx = content.IndexOf('(', startIdx) + 1;
        var closeIdx = content.LastIndexOf(')');
        var dataStr = content[openIdx..closeIdx];

        var ints = new List<int>();
        // One integer is expected per line. A line that does not parse as a single integer is
        // skipped.
        foreach (var line in dataStr.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = line.Trim();
            if (trimmed.Length > 0 && int.TryParse(trimmed, out var v))
                ints.Add(v);
        }

        return ints.ToArray();
    }

    /// <summary>Parse an ASCII faceList: each face is its point count followed by its point labels.</summary>
    public static int[][] ParseFaces(string filepath)
    {
        var content = File.ReadAllText(filepath);
        // Only "\n(" is searched here, and the count written before this bracket lies outside the
        // parsed range.
        var startIdx = content.IndexOf("\n(", StringComparison.Ordinal);
        if (startIdx < 0)
            throw new FormatException($"Cannot parse: {filepath}");

        var openIdx = content.IndexOf('(', startIdx) + 1;
        var closeIdx = content.LastIndexOf(')');
        // Unlike the other parsers, int.Parse throws on any token that is not an integer.
        var ints = content[openIdx..closeIdx].Replace('(', ' ').Replace(')', ' ')
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();

        var faces = new List<int[]>();
        // Each face begins with its point count. For example, tokens "4 0 1 2 3 3 4 5 6" give the
        // face [0,1,2,3] at i=0, then [4,5,6] at i=5, and the loop stops at i=9.
        for (var i = 0; i < ints.Count; i += ints[i] + 1)
            faces.Add(ints.GetRange(i + 1, ints[i]).ToArray());
        return faces.ToArray();
    }

    private static float[][] BuildCellCenters(float[][] points, int[][] faces, int[] owners, int[] neighbours)
    {
        // The cell count is the highest label plus one. Max throws if owners is empty.
        var nCells = owners.Max() + 1;
        if (neighbours.Length > 0)
            nCells = Math.Max(nCells, neighbours.Max() + 1);

        return BuildCellCentersFromPoints(points, faces, owners, neighbours, nCells);
    }

    private static float[][] BuildCellCentersFromPoints(float[][] points, int[][] faces, int[] owners, int[] neighbours, int nCells)
    {
        var centers = new float[nCells][];
        var counts = new int[nCells];
        for (var i = 0; i < nCells; i++)
            centers[i] = new float[3];

        // Each cell center is the mean of its faces' centers (each the mean of the face's points).
        var faceCenters = new float[faces.Length][];
        // A face center is the plain mean of its points, with each coordinate divided before it is
        // added. For example, x values of 0, 3 and 6 contribute 0+1+2=3.
        for (var f = 0; f < faces.Length; f++)
        {
            faceCenters[f] = new float[3];
            foreach (var p in faces[f])
                for (var k = 0; k < 3; k++)
                    faceCenters[f][k] += points[p][k] / faces[f].Length;
        }

        // Face f pairs with owners[f]. Neighbours is indexed by the same f, so faces beyond its
        // length add only to their owner.
        for (var f = 0; f < owners.Length; f++)
        {
            var ownerCell = owners[f];
            centers[ownerCell][0] += faceCenters[f][0];
            centers[ownerCell][1] += faceCenters[f][1];
            centers[ownerCell][2] += faceCenters[f][2];
            counts[ownerCell]++;
        }

        for (var f = 0; f < neighbours.Length; f++)
        {
            var nbCell = neighbours[f];
            // Negative neighbour labels add nothing to any cell.
            if (nbCell < 0)
                continue;
            centers[nbCell][0] += faceCenters[f][0];
            centers[nbCell][1] += faceCenters[f][1];
            centers[nbCell][2] += faceCenters[f][2];
            counts[nbCell]++;
        }

        for (var i = 0; i < nCells; i++)
        {
            // A cell that no face touches keeps the center (0,0,0).
            if (counts[i] > 0)
            {
                centers[i][0] /= counts[i];
                centers[i][1] /= counts[i];
                centers[i][2] /= counts[i];
            }
        }

        return centers;
    }

    /// <summary>
    /// The fixed candidates are tried in order, and each counts only if it contains a points file.
    /// After that, each direct subdirectory is searched one level deep.
    /// </summary>
    private static string? FindPolyMeshDir(string rootPath)
    {
        foreach (var candidate in new[]
                 {
                     Path.Combine(rootPath, "foam", "constant", "polyMesh"),
                     Path.Combine(rootPath, "constant", "polyMesh"),
                     Path.Combine(rootPath, "polyMesh")
                 })
        {
            if (Directory.Exists(candidate) && File.Exists(Path.Combine(candidate, "points")))
                return candidate;
        }

        // Errors while listing subdirectories are swallowed, so the caller only ever sees null and
        // then throws DirectoryNotFoundException.
        try
        {
            foreach (var subdir in Directory.GetDirectories(rootPath))
            {
                var polyDir = Path.Combine(subdir, "constant", "polyMesh");
                if (Directory.Exists(polyDir) && File.Exists(Path.Combine(polyDir, "points")))
                    return polyDir;
            }
        }
        catch (Exception)
        {
            // ignore
        }

        return null;
    }

    /// <summary>
    /// Unlike the polyMesh search, only the folder's existence is checked here, not its contents.
    /// </summary>
    private static string? FindVwtDir(string rootPath)
    {
        foreach (var candidate in new[]
                 {
                     Path.Combine(rootPath, "VWT"),
                     Path.Combine(rootPath, "foam", "VWT"),
                     Path.Combine(rootPath, "postProcessing", "VWT")
                 })
        {
            if (Directory.Exists(candidate))
                return candidate;
        }

        // This uses the same single-level subdirectory fallback and swallows errors in the same
        // way as FindPolyMeshDir.
        try
        {
            foreach (var subdir in Directory.GetDirectories(rootPath))
            {
                var vwt = Path.Combine(subdir, "VWT");
                if (Directory.Exists(vwt))
                    return vwt;
            }
        }
        catch (Exception)
        {
            // ignore
        }

        return null;
    }

    /// <summary>
    /// Utrans[d][i] is the i-th 3-vector parsed from the file for Angles[d]. NCells is set to
    /// CellCenters.Length, and NDirections is set to the length of Angles.
    /// </summary>
    public sealed class WindResultData
    {
        public float[][] Points { get; set; } = Array.Empty<float[]>();
        public int[] Owners { get; set; } = Array.Empty<int>();
        public int[] Neighbours { get; set; } = Array.Empty<int>();
        public float[][] CellCenters { get; set; } = Array.Empty<float[]>();
        public float[][][] Utrans { get; set; } = Array.Empty<float[][]>();
        public double[] Angles { get; set; } = Array.Empty<double>();
        public float[] ShiftVector { get; set; } = new float[3];
        public int NCells { get; set; }
        public int NDirections { get; set; }
    }
}
