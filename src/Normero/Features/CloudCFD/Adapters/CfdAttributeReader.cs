/*
 * Turns visible Rhino objects into CFD wind input, using each object's "mirono:type" user string
 * to choose its role. ReadCfdObjects drives the process. For each object it picks a role with
 * GetRole, meshes the geometry with AnyToMesh, flattens the mesh into triangle arrays with
 * RhinoMeshToDict, and reads refinement, roughness and density with ReadCfdProperties. It then
 * files the result into the geometry, tree, roughness or probe list of one CfdWindData. Once every
 * object is read, geometry entries that share a name are merged, and the bounds mesh list is
 * rebuilt from the merged geometry and the trees.
 */
using System.Globalization;
using System.Text.Json;
using Normero.Features.CloudCFD.Core;
using Normero.Features.CloudCFD.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Normero.Features.CloudCFD.Adapters;

/// <summary>
/// Reads CFD parameters from Rhino geometry attributes and meshes BREPs.
/// </summary>
public static class CfdAttributeReader
{
    /// <summary>
    /// Vegetation meshes with more faces than this are reduced to this count before they are
    /// exported.
    /// </summary>
    private const int MaxVegetationFaces = 50000;

    /// <summary>
    /// Ignored objects are only recorded in the annotations. Probe objects go into wind.Probes but
    /// never into the bounds mesh list.
    /// </summary>
    public enum CfdRole { Geometry, Terrain, Vegetation, Roughness, Probe, Ignored }

    /// <summary>Map mirono.* semantic types to CFD roles.</summary>
    public static CfdRole GetRole(string? semanticType)
    {
        // Matching is case-insensitive, so "Tree" maps to Vegetation. A null or unknown type falls
        // through to Geometry.
        string t = semanticType?.ToLowerInvariant() ?? "";
        return t switch
        {
            "building" or "buildingfacade" or "roof" => CfdRole.Geometry,
            "terrain" => CfdRole.Terrain,
            "tree" or "treecanopy" or "vegetation" => CfdRole.Vegetation,
            "porous" => CfdRole.Vegetation,
            "ground" => CfdRole.Roughness,
            "probe" or "analysissurface" or "windsurface" => CfdRole.Probe,
            "water" or "glass" => CfdRole.Ignored,
            _ => CfdRole.Geometry // generic objects default to geometry
        };
    }

    /// <summary>
    /// Read CFD-relevant properties from a Rhino object's user strings.
    /// Checks climate, urban and explicit CFD attributes.
    /// Returns (refinement, roughness, lad/density).
    /// </summary>
    public static (int refinement, double roughness, double lad) ReadCfdProperties(
        RhinoObject obj, CfdRole role)
    {
        // DefaultRefinement has keys only for Geometry, Terrain, Vegetation and Roughness (all 1),
        // so Probe and Ignored start at 4.
        int refinement = DefaultRefinement.GetValueOrDefault(role, 4);
        double roughness = 0.0;
        double lad = 1.0;

        // Check climate params first (user sets via wind analysis)
        string climateJson = obj.Attributes.GetUserString("normero:climate:wind");
        // The three sources are read in a fixed order: climate, then urban, then explicit CFD.
        // Each later value overwrites an earlier one. Malformed JSON is swallowed and keeps
        // whatever values were set before it.
        if (!string.IsNullOrEmpty(climateJson))
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(climateJson);
                JsonElement root = doc.RootElement;
                if (root.TryGetProperty("params", out JsonElement p))
                {
                    // The keys lad, porosity and drag_coefficient all write the same lad slot, in
                    // that order. If both lad and drag_coefficient are present, drag_coefficient
                    // wins.
                    if (p.TryGetProperty("refinement", out var rv)) refinement = ParseInt(rv, refinement);
                    if (p.TryGetProperty("roughness_length", out var roughV)) roughness = ParseDouble(roughV, roughness);
                    if (p.TryGetProperty("lad", out var ladV)) lad = ParseDouble(ladV, lad);
                    if (p.TryGetProperty("porosity", out var porV)) lad = ParseDouble(porV, lad);
                    if (p.TryGetProperty("drag_coefficient", out var dragV)) lad = ParseDouble(dragV, lad);
                }
            }
            catch (Exception) { }
        }

        // Then check urban params (may override)
        string urbanJson = obj.Attributes.GetUserString("normero:urban:3d");
        if (!string.IsNullOrEmpty(urbanJson))
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(urbanJson);
                JsonElement root = doc.RootElement;
                if (root.TryGetProperty("params", out JsonElement p))
                {
                    // Urban keys carry a cfd_ prefix, and this source never changes lad.
                    if (p.TryGetProperty("cfd_refinement", out var rv)) refinement = ParseInt(rv, refinement);
                    if (p.TryGetProperty("cfd_roughness", out var roughV)) roughness = ParseDouble(roughV, roughness);
                }
            }
            catch (Exception) { }
        }

        // Check explicit CFD override attribute
        string cfdJson = obj.Attributes.GetUserString("normero:cfd");
        // The explicit normero:cfd tag is read last and wins over both climate and urban values;
        // its keys sit at the root, not under "params".
        if (!string.IsNullOrEmpty(cfdJson))
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(cfdJson);
                JsonElement root = doc.RootElement;
                if (root.TryGetProperty("refinement", out var refVal)) refinement = ParseInt(refVal, refinement);
                if (root.TryGetProperty("roughness", out var roughVal)) roughness = ParseDouble(roughVal, roughness);
                if (root.TryGetProperty("density", out var densVal)) lad = ParseDouble(densVal, lad);
            }
            catch (Exception) { }
        }

        return (refinement, roughness, lad);
    }

    private static int ParseInt(JsonElement el, int fallback)
    {
        // Tries an integer number first, then a numeric string, then any number truncated toward
        // zero. For example, 3.7 gives 3 and "7" gives 7. Booleans, null and unparsable strings
        // return the fallback.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out int v)) return v;
        if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out int sv)) return sv;
        if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out double d)) return (int)d;
        return fallback;
    }

    private static double ParseDouble(JsonElement el, double fallback)
    {
        // String values are parsed with the invariant culture, so "0.5" reads as 0.5 whatever the
        // machine locale. Every other kind of value returns the fallback.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out double v)) return v;
        if (el.ValueKind == JsonValueKind.String &&
            double.TryParse(el.GetString(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double sv)) return sv;
        return fallback;
    }

    // Role → color mapping
    public static readonly Dictionary<CfdRole, System.Drawing.Color> RoleColors = new()
    {
        [CfdRole.Geometry]   = System.Drawing.Color.FromArgb(255, 171, 0),
        [CfdRole.Terrain]    = System.Drawing.Color.FromArgb(156, 108, 89),
        [CfdRole.Vegetation] = System.Drawing.Color.FromArgb(120, 186, 81),
        [CfdRole.Roughness]  = System.Drawing.Color.FromArgb(186, 135, 108),
        [CfdRole.Probe]      = System.Drawing.Color.FromArgb(100, 149, 237),
        [CfdRole.Ignored]    = System.Drawing.Color.FromArgb(128, 128, 128),
    };

    /// <summary>
    /// Default refinement per role.
    /// </summary>
    public static readonly Dictionary<CfdRole, int> DefaultRefinement = new()
    {
        [CfdRole.Geometry]   = 1,
        [CfdRole.Terrain]    = 1,
        [CfdRole.Vegetation] = 1,
        [CfdRole.Roughness]  = 1,
    };

    /// <summary>
    /// Read all CFD-relevant objects from the active Rhino document.
    /// Returns wind data + object metadata for annotation:
    ///   annotations - Dictionary mapping ObjectId (Guid) → role for annotation
    ///   meshDicts - list of all meshes for bounds calculation
    /// </summary>
    public static (CfdWindData wind, List<CfdMeshDict> meshDicts,
                   Dictionary<Guid, CfdRole> annotations, string msg) ReadCfdObjects()
    {
        RhinoDoc? doc = RhinoDoc.ActiveDoc;
        // With no open document, all results come back empty and only the message explains why.
        if (doc == null)
            return (CfdLayers.EmptyWindData(), new List<CfdMeshDict>(),
                    new Dictionary<Guid, CfdRole>(), "No active Rhino document");

        var wind = CfdLayers.EmptyWindData();
        var meshDicts = new List<CfdMeshDict>();
        var annotations = new Dictionary<Guid, CfdRole>();

        // These counters track input objects before any merging. Probes are counted later from
        // wind.Probes.
        int gCount = 0, tCount = 0, vCount = 0, rCount = 0, iCount = 0;

        foreach (RhinoObject obj in doc.Objects)
        {
            // Hidden objects are skipped, and so is any type other than Brep, Extrusion, Mesh or
            // Surface.
            if (!obj.Visible) continue;
            if (obj.ObjectType != ObjectType.Brep &&
                obj.ObjectType != ObjectType.Extrusion &&
                obj.ObjectType != ObjectType.Mesh &&
                obj.ObjectType != ObjectType.Surface) continue;

            CfdRole role = GetRole(obj.Attributes.GetUserString("mirono:type"));
            // Ignored objects are annotated but never meshed.
            if (role == CfdRole.Ignored) { iCount++; annotations[obj.Id] = role; continue; }

            // Get mesh from geometry
            Mesh? mesh = AnyToMesh(obj.Geometry);
            // Objects that cannot be meshed get no annotation and are not counted.
            if (mesh == null) continue;

            // Convert to dict
            CfdMeshDict meshDict = RhinoMeshToDict(mesh);
            (int refinement, double roughness, double density) =
                ReadCfdProperties(obj, role);

            // An unnamed object gets its role plus the first 8 characters of its Guid, for example
            // "Terrain_1a2b3c4d". Named objects keep their name, which later decides merging.
            string name = string.IsNullOrEmpty(obj.Name) ?
                $"{role}_{obj.Id.ToString().Substring(0, 8)}" : obj.Name;

            // Track annotations
            annotations[obj.Id] = role;

            // Classify into buckets
            switch (role)
            {
                // Buildings and terrain share one list and are told apart only by IsTerrain.
                // Color.Name of an ARGB color is its hex text, for example "ffffab00" for
                // Geometry.
                case CfdRole.Geometry:
                case CfdRole.Terrain:
                    wind.Geometries.Add(new CfdGeometryEntry
                    {
                        Name = name, Ref = refinement, Mesh = meshDict,
                        IsTerrain = role == CfdRole.Terrain,
                        Color = RoleColors[role].Name
                    });
                    meshDicts.Add(meshDict);
                    if (role == CfdRole.Terrain) tCount++; else gCount++;
                    break;

                case CfdRole.Vegetation:
                    // Decimate mesh if too dense
                    if (mesh.Faces.Count > MaxVegetationFaces)
                    {
                        // Reduce runs on a copy, and meshDict is rebuilt afterwards so that the
                        // exported arrays match the reduced face count.
                        mesh = mesh.DuplicateMesh();
                        mesh.Reduce(MaxVegetationFaces, true, 10, true);
                        meshDict = RhinoMeshToDict(mesh);
                    }
                    var treeEntry = new CfdTreeEntry
                    {
                        Name = name, Ref = refinement, Mesh = meshDict,
                        Color = RoleColors[role].Name, Density = density,
                    };
                    wind.Trees.Add(treeEntry);
                    meshDicts.Add(meshDict);
                    vCount++;
                    break;

                // Roughness entries keep their mesh but are not added to the bounds mesh list.
                case CfdRole.Roughness:
                    var roughnessEntry = new CfdRoughnessEntry
                    {
                        Name = name, Ref = refinement, Mesh = meshDict,
                        Color = RoleColors[role].Name, Roughness = roughness,
                    };
                    wind.Roughness.Add(roughnessEntry);
                    rCount++;
                    break;

                case CfdRole.Probe:
                    // Probes carry no refinement or color.
                    var probeEntry = new CfdProbeEntry
                    {
                        Name = name, Mesh = meshDict,
                    };
                    wind.Probes.Add(probeEntry);
                    break;
            }
        }

        // Merge buildings/terrain sharing the same Name into one mesh.
        wind.Geometries = MergeBuildingsByName(wind.Geometries);

        // The list is rebuilt after merging, so it holds exactly one mesh per merged geometry
        // entry plus every tree mesh. The meshes added during the loop are dropped.
        meshDicts.Clear();
        foreach (var g in wind.Geometries) meshDicts.Add(g.Mesh);
        foreach (var t in wind.Trees) meshDicts.Add(t.Mesh);

        int probeCount = wind.Probes.Count;
        // The total counts input objects before merging and leaves out ignored ones.
        int totalObjects = gCount + tCount + vCount + rCount + probeCount;
        string msg = $"CFD: {totalObjects} objects (buildings={gCount} terrain={tCount} " +
                     $"vegetation={vCount} roughness={rCount}" +
                     (probeCount > 0 ? $" probe={probeCount}" : "") +
                     $" ignored={iCount})";
        return (wind, meshDicts, annotations, msg);
    }

    /// <summary>
    /// Concatenate geometries that share a Name into one merged mesh entry,
    /// without geometric cleanup. Preserves Ref as the highest refinement
    /// across the group. If no names repeat, the input list is returned unchanged.
    /// </summary>
    private static List<CfdGeometryEntry> MergeBuildingsByName(List<CfdGeometryEntry> entries)
    {
        // GroupBy keeps the order in which each name first appears. Equal counts mean no name
        // repeats, and the same list instance is returned.
        var groups = entries.GroupBy(e => e.Name).ToList();
        if (groups.Count == entries.Count) return entries;

        var result = new List<CfdGeometryEntry>(groups.Count);
        foreach (var g in groups)
        {
            var items = g.ToList();
            if (items.Count == 1) { result.Add(items[0]); continue; }

            // Sum sizes → single big mesh
            int totalV = items.Sum(e => e.Mesh.Vertices.Length);
            int totalF = items.Sum(e => e.Mesh.Faces.Length);
            var verts = new float[totalV][];
            var faces = new int[totalF][];
            int vOffset = 0, fOffset = 0, ref_ = 0;
            foreach (var e in items)
            {
                // Array.Copy copies references to the per-vertex float arrays, so the merged mesh
                // shares them with the source entries.
                Array.Copy(e.Mesh.Vertices, 0, verts, vOffset, e.Mesh.Vertices.Length);
                for (int i = 0; i < e.Mesh.Faces.Length; i++)
                {
                    var f = e.Mesh.Faces[i];
                    // Only three indices per face are read, which relies on RhinoMeshToDict
                    // producing triangles.
                    faces[fOffset + i] = new[] { f[0] + vOffset, f[1] + vOffset, f[2] + vOffset };
                }
                fOffset += e.Mesh.Faces.Length;
                vOffset += e.Mesh.Vertices.Length;
                // Ref starts at 0, so the merged refinement is the group's maximum but never below
                // 0.
                if (e.Ref > ref_) ref_ = e.Ref;
            }
            // IsTerrain and Color come from the first entry of the group, even if later entries
            // differ.
            result.Add(new CfdGeometryEntry
            {
                Name = items[0].Name,
                Ref = ref_,
                Mesh = new CfdMeshDict { Vertices = verts, Faces = faces },
                IsTerrain = items[0].IsTerrain,
                Color = items[0].Color,
            });
        }
        return result;
    }

    /// <summary>Convert any Rhino geometry to a Rhino Mesh.</summary>
    private static Mesh? AnyToMesh(GeometryBase geo)
    {
        // Meshes are returned as copies, so later reduction or conversion never touches the
        // document object.
        if (geo is Mesh mesh) return mesh.DuplicateMesh();
        if (geo is Brep brep) return BrepToMesh(brep);
        if (geo is Extrusion ext)
        {
            // The argument splits faces at kinks before meshing.
            Brep? brepFromExt = ext.ToBrep(true);
            if (brepFromExt != null) return BrepToMesh(brepFromExt);
        }
        // Any other geometry type yields null, and the caller then skips the object.
        return null;
    }

    /// <summary>Convert Rhino BREP to a combined mesh.</summary>
    private static Mesh? BrepToMesh(Brep brep)
    {
        // Analysis mesh settings produce one mesh per Brep face, and these are appended into one
        // mesh.
        MeshingParameters mp = MeshingParameters.DefaultAnalysisMesh;
        Mesh[] meshes = Rhino.Geometry.Mesh.CreateFromBrep(brep, mp);
        if (meshes == null || meshes.Length == 0) return null;

        var combined = new Mesh();
        foreach (var m in meshes) combined.Append(m);
        return combined;
    }

    /// <summary>Convert Rhino Mesh to CfdMeshDict.</summary>
    private static CfdMeshDict RhinoMeshToDict(Mesh rhinoMesh)
    {
        // Working on a copy keeps the input unchanged. Splitting quads guarantees that A, B and C
        // describe every face.
        Mesh mesh = rhinoMesh.DuplicateMesh();
        mesh.Faces.ConvertQuadsToTriangles();
        mesh.Normals.ComputeNormals();

        float[][] verts = new float[mesh.Vertices.Count][];
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            Point3f v = mesh.Vertices[i];
            // Coordinates stay absolute in document units and are narrowed to float.
            verts[i] = new[] { v.X, v.Y, v.Z };
        }

        int[][] faces = new int[mesh.Faces.Count][];
        for (int i = 0; i < mesh.Faces.Count; i++)
        {
            MeshFace f = mesh.Faces[i];
            faces[i] = new[] { f.A, f.B, f.C };
        }

        return new CfdMeshDict { Vertices = verts, Faces = faces };
    }
}
