/*
 * Computes axis-aligned bounding boxes, recenters meshes and exports them as ASCII STL, JSON, a
 * hash fingerprint or a list of validation messages. MultiBbox builds on Bbox, and MoveToOrigin
 * uses MultiBbox to find the shared center and ApplyMove to shift each mesh by the same vector.
 * Every method reads vertices as float triples and faces as index triples and returns new objects
 * rather than changing its input. NamedMeshesToStlBytes calls TriangleNormal for each facet, and
 * BuildingsToJson reuses Bbox for each building's extent. The methods share no state.
 */
using Normero.Features.CloudCFD.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Normero.Features.CloudCFD.Core
{
    /// <summary>
    /// Geometry manipulation: bbox, move-to-origin, and STL conversion.
    /// </summary>
    public static class CfdGeometry
    {
        public static (double[] Min, double[] Max) Bbox(CfdMeshDict mesh)
        {
            // An empty mesh reports a zero box at the origin rather than the sentinel extremes, so
            // in MultiBbox it pulls the union toward (0,0,0).
            if (mesh.Vertices.Length == 0)
                return (new double[] { 0, 0, 0 }, new double[] { 0, 0, 0 });

            // Starting at the opposite extremes lets the first vertex set every bound, since any
            // finite coordinate beats them.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

            foreach (var v in mesh.Vertices)
            {
                if (v[0] < minX) minX = v[0];
                if (v[1] < minY) minY = v[1];
                if (v[2] < minZ) minZ = v[2];
                if (v[0] > maxX) maxX = v[0];
                if (v[1] > maxY) maxY = v[1];
                if (v[2] > maxZ) maxZ = v[2];
            }

            return (new double[] { minX, minY, minZ }, new double[] { maxX, maxY, maxZ });
        }

        public static (double[] Min, double[] Max) MultiBbox(IReadOnlyList<CfdMeshDict> meshes)
        {
            // With an empty list no loop runs, so Min comes back as double.MaxValue and Max as
            // double.MinValue on every axis.
            var minV = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var maxV = new[] { double.MinValue, double.MinValue, double.MinValue };

            foreach (var mesh in meshes)
            {
                var (min, max) = Bbox(mesh);
                for (int i = 0; i < 3; i++)
                {
                    if (min[i] < minV[i]) minV[i] = min[i];
                    if (max[i] > maxV[i]) maxV[i] = max[i];
                }
            }

            return (minV, maxV);
        }

        public static (List<CfdMeshDict> Meshes, double[] MoveVec, double[] OldMin, double[] OldMax) MoveToOrigin(
            IReadOnlyList<CfdMeshDict> meshes)
        {
            // Only X and Y are centered, and Z is left as it is. For example, a combined X range
            // of 10..30 gives cx = 20 and a move of -20, so the meshes end up spanning -10..10.
            var (oldMin, oldMax) = MultiBbox(meshes);
            double cx = (oldMin[0] + oldMax[0]) / 2.0;
            double cy = (oldMin[1] + oldMax[1]) / 2.0;
            // One vector is used for every mesh, so their relative positions are kept, and it is
            // returned so callers can undo or log the shift.
            double[] moveVec = { -cx, -cy, 0.0 };

            var shifted = new List<CfdMeshDict>(meshes.Count);
            foreach (var mesh in meshes)
                shifted.Add(ApplyMove(mesh, moveVec));

            return (shifted, moveVec, oldMin, oldMax);
        }

        public static CfdMeshDict ApplyMove(CfdMeshDict mesh, double[] vec)
        {
            var newVerts = new float[mesh.Vertices.Length][];
            for (int i = 0; i < mesh.Vertices.Length; i++)
            {
                var v = mesh.Vertices[i];
                // The sum is taken in double and then narrowed back to float, so large offsets can
                // lose precision in the stored coordinates.
                newVerts[i] = new float[]
                {
                    (float)(v[0] + vec[0]),
                    (float)(v[1] + vec[1]),
                    (float)(v[2] + vec[2]),
                };
            }

            var newFaces = new int[mesh.Faces.Length][];
            for (int i = 0; i < mesh.Faces.Length; i++)
                newFaces[i] = new[] { mesh.Faces[i][0], mesh.Faces[i][1], mesh.Faces[i][2] };

            return new CfdMeshDict { Vertices = newVerts, Faces = newFaces };
        }

        public static byte[] NamedMeshesToStlBytes(IReadOnlyList<(string Name, CfdMeshDict Mesh)> namedMeshes)
        {
            var sb = new StringBuilder();
            foreach (var (name, mesh) in namedMeshes)
            {
                // Each named mesh becomes its own solid block, so a multi-solid file keeps one
                // solid per name.
                sb.Append("solid ").AppendLine(name);
                var verts = mesh.Vertices;
                foreach (var face in mesh.Faces)
                {
                    // Indices are used without a range check, so an out-of-range face index throws
                    // here; ValidateMeshes counts such faces instead.
                    var v0 = verts[face[0]]; var v1 = verts[face[1]]; var v2 = verts[face[2]];
                    var (nx, ny, nz) = TriangleNormal(v0, v1, v2);
                    // InvariantCulture keeps a '.' decimal separator whatever the machine locale,
                    // so numbers in the file parse the same way everywhere.
                    sb.AppendFormat(CultureInfo.InvariantCulture, "  facet normal {0} {1} {2}\n", nx, ny, nz);
                    sb.AppendLine("    outer loop");
                    sb.AppendFormat(CultureInfo.InvariantCulture, "      vertex {0} {1} {2}\n", v0[0], v0[1], v0[2]);
                    sb.AppendFormat(CultureInfo.InvariantCulture, "      vertex {0} {1} {2}\n", v1[0], v1[1], v1[2]);
                    sb.AppendFormat(CultureInfo.InvariantCulture, "      vertex {0} {1} {2}\n", v2[0], v2[1], v2[2]);
                    sb.AppendLine("    endloop");
                    sb.AppendLine("  endfacet");
                }
                sb.Append("endsolid ").AppendLine(name);
            }
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        // FNV-1a hash over mesh counts and a sample of vertices.
        // Used as cache key, not equality test.
        public static string ComputeFingerprint(IReadOnlyList<CfdMeshDict> meshes)
        {
            const long Prime = 1099511628211L;
            long h = unchecked((long)0xCBF29CE484222325L);
            h = unchecked((h ^ meshes.Count) * Prime);
            foreach (var mesh in meshes)
            {
                h = unchecked((h ^ mesh.Vertices.Length) * Prime);
                h = unchecked((h ^ mesh.Faces.Length) * Prime);
                // About one vertex in every hundred is sampled. For example, 250 vertices give
                // step 2 and 125 samples, and fewer than 200 vertices give step 1, so every vertex
                // is hashed.
                int step = Math.Max(1, mesh.Vertices.Length / 100);
                for (int i = 0; i < mesh.Vertices.Length; i += step)
                {
                    var v = mesh.Vertices[i];
                    // The raw float bits are hashed, so 0.0 and -0.0, or any last-bit change, give
                    // different keys.
                    h = unchecked((h ^ BitConverter.SingleToInt32Bits(v[0])) * Prime);
                    h = unchecked((h ^ BitConverter.SingleToInt32Bits(v[1])) * Prime);
                    h = unchecked((h ^ BitConverter.SingleToInt32Bits(v[2])) * Prime);
                }
            }
            // The "x16" format pads to 16 lowercase hex digits, so every key has the same length.
            return h.ToString("x16");
        }

        public static byte[] BuildingsToJson(IReadOnlyList<(string Name, CfdMeshDict Mesh)> buildings)
        {
            var list = new List<Dictionary<string, object>>();
            foreach (var (name, mesh) in buildings)
            {
                var (min, max) = Bbox(mesh);
                var verts = new List<float[]>(mesh.Vertices.Length);
                // Only the first three components of each vertex and face are emitted, as new
                // arrays.
                foreach (var v in mesh.Vertices) verts.Add(new[] { v[0], v[1], v[2] });
                var faces = new List<int[]>(mesh.Faces.Length);
                foreach (var f in mesh.Faces) faces.Add(new[] { f[0], f[1], f[2] });
                list.Add(new Dictionary<string, object>
                {
                    ["name"] = name,
                    ["min"] = new[] { min[0], min[1], min[2] },
                    ["max"] = new[] { max[0], max[1], max[2] },
                    ["vertices"] = verts,
                    ["faces"] = faces,
                });
            }
            // The output has the shape {"buildings":[{name,min,max,vertices,faces},...]}, with min
            // and max as double triples.
            return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                new Dictionary<string, object> { ["buildings"] = list });
        }

        public static List<string> ValidateMeshes(IReadOnlyList<(string Name, CfdMeshDict Mesh)> namedMeshes)
        {
            var issues = new List<string>();
            foreach (var (name, mesh) in namedMeshes)
            {
                // A mesh with no vertices or no faces gets one error and no further checks.
                if (mesh.Vertices.Length == 0 || mesh.Faces.Length == 0)
                {
                    issues.Add($"ERROR: '{name}' has no geometry (verts={mesh.Vertices.Length}, faces={mesh.Faces.Length})");
                    continue;
                }

                int degenerateCount = 0;
                double minArea = 0.0;
                int outOfRange = 0;
                foreach (var face in mesh.Faces)
                {
                    int n = mesh.Vertices.Length;
                    // Faces with any index outside 0..n-1 are counted and left out of the area
                    // sum.
                    if (face[0] < 0 || face[0] >= n || face[1] < 0 || face[1] >= n || face[2] < 0 || face[2] >= n)
                    {
                        outOfRange++;
                        continue;
                    }
                    var v0 = mesh.Vertices[face[0]]; var v1 = mesh.Vertices[face[1]]; var v2 = mesh.Vertices[face[2]];
                    float e1x = v1[0] - v0[0], e1y = v1[1] - v0[1], e1z = v1[2] - v0[2];
                    float e2x = v2[0] - v0[0], e2y = v2[1] - v0[1], e2z = v2[2] - v0[2];
                    float cx = e1y * e2z - e1z * e2y;
                    float cy = e1z * e2x - e1x * e2z;
                    float cz = e1x * e2y - e1y * e2x;
                    // Area is half the length of the cross product of the two edges; the products
                    // are taken in float and only the square root in double.
                    double area = 0.5 * Math.Sqrt((double)(cx * cx + cy * cy + cz * cz));
                    if (area < 1e-10) degenerateCount++;
                    // Despite the variable's name, this sums every valid face's area into the
                    // mesh's total surface area.
                    minArea += area;
                }

                if (outOfRange > 0)
                    issues.Add($"ERROR: '{name}' has {outOfRange} faces with out-of-range vertex indices");
                // A near-zero total hides the degenerate-face report. Otherwise 3 of 4 degenerate
                // faces give 75%, which is an ERROR, and 1 of 10 gives 10.0%, which is a WARN.
                if (minArea < 1e-6)
                    issues.Add($"ERROR: '{name}' has near-zero total surface area ({minArea:E2})");
                else if (degenerateCount > 0)
                {
                    // The denominator counts all faces, including out-of-range ones that were
                    // skipped above.
                    double pct = 100.0 * degenerateCount / mesh.Faces.Length;
                    if (pct > 50.0)
                        issues.Add($"ERROR: '{name}' has {degenerateCount}/{mesh.Faces.Length} degenerate faces ({pct:F0}%)");
                    else
                        issues.Add($"WARN: '{name}' has {degenerateCount}/{mesh.Faces.Length} degenerate faces ({pct:F1}%)");
                }
            }
            return issues;
        }

        // -- internal --------------------------------------------------------

        private static (float Nx, float Ny, float Nz) TriangleNormal(float[] v0, float[] v1, float[] v2)
        {
            // The cross product of edges v0→v1 and v0→v2 orients the normal by the right-hand rule
            // over the vertex order.
            float e1x = v1[0] - v0[0], e1y = v1[1] - v0[1], e1z = v1[2] - v0[2];
            float e2x = v2[0] - v0[0], e2y = v2[1] - v0[1], e2z = v2[2] - v0[2];
            float nx = e1y * e2z - e1z * e2y;
            float ny = e1z * e2x - e1x * e2z;
            float nz = e1x * e2y - e1y * e2x;
            float len = MathF.Sqrt(nx * nx + ny * ny + nz * nz);
            // A degenerate triangle has zero length here, and its normal is written as 0 0 0
            // instead of dividing by zero.
            if (len > 0f) { nx /= len; ny /= len; nz /= len; }
            return (nx, ny, nz);
        }
    }
}
