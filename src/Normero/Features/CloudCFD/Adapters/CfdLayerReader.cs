/*
 * Builds CFD wind input from a layer tree rather than from object attributes. It finds the first
 * layer whose name contains "Wind" or "wind" and reads a main resolution from that name. It then
 * treats each child layer as a category and each grandchild layer as one entry. All objects on an
 * entry layer are meshed into one mesh by CollectLayerMesh and flattened into triangle arrays.
 * Name, refinement and coefficient come from the entry layer's name through CfdLayers. Geometry,
 * terrain and tree meshes also go into the bounds mesh list.
 */
using Normero.Features.CloudCFD.Core;
using Normero.Features.CloudCFD.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Normero.Features.CloudCFD.Adapters;

/// <summary>
/// Reads CFD wind analysis data from Rhino document layers and geometry.
/// </summary>
public static class CfdLayerReader
{
    /// <summary>
    /// Read wind analysis layers from the active Rhino document.
    /// Looks for layers containing "Wind" and reads child categories:
    ///   wind_N / Geometry → buildings | Terrain → Terrain
    ///   wind_N / Vegetation → Trees
    ///   wind_N / Regions → Regions
    ///   wind_N / Roughness → Roughness
    /// </summary>
    public static (CfdWindData wind, List<CfdMeshDict> meshDicts, string msg) ReadWindLayers()
    {
        RhinoDoc? doc = RhinoDoc.ActiveDoc;
        if (doc == null) return (CfdLayers.EmptyWindData(), new List<CfdMeshDict>(), "No active Rhino document");

        var wind = CfdLayers.EmptyWindData();
        var meshDicts = new List<CfdMeshDict>();

        // Find the wind analysis layer
        Layer? windLayer = null;
        // The first matching layer in document order wins. Other casings, such as "WIND", are not
        // matched.
        foreach (Layer l in doc.Layers)
        {
            if (l.Name != null && (l.Name.Contains("Wind") || l.Name.Contains("wind")))
            {
                windLayer = l;
                break;
            }
        }

        if (windLayer == null)
            return (wind, meshDicts, "No layer containing 'Wind' found");

        // Parse main resolution from the third part of the layer name: e.g. "wind_50_5" → 5
        string[] parts = windLayer.Name.Split('_');
        // For example, "wind_50_5" splits into ["wind","50","5"], which sets MainRes to 5. Names
        // with fewer parts keep the default.
        if (parts.Length > 2 && int.TryParse(parts[2], out int mainRes))
            wind.MainRes = mainRes;

        // Read child layers
        Layer[]? children = windLayer.GetChildren();
        if (children == null || children.Length == 0)
            return (wind, meshDicts, "Wind layer has no child categories");

        // Only grandchild layers become entries. A category without sublayers is skipped, and
        // objects placed directly on a category layer are not read.
        foreach (Layer child in children)
        {
            Layer[]? subLayers = child.GetChildren();
            if (subLayers == null || subLayers.Length == 0)
                continue;

            string category = child.Name;

            // Checks are case-sensitive and run in this order. A category named with "Terrain"
            // marks all of its sublayers as terrain.
            if (category.Contains("Geometry") || category.Contains("Terrain"))
            {
                bool isTerrain = category.Contains("Terrain");
                foreach (Layer sub in subLayers)
                {
                    Mesh? mesh = CollectLayerMesh(doc, sub);
                    if (mesh == null) continue;

                    CfdMeshDict meshDict = RhinoMeshToDict(mesh);
                    int refinement = CfdLayers.ParseRefinement(sub.Name);
                    string name = CfdLayers.ParseName(sub.Name);

                    wind.Geometries.Add(new CfdGeometryEntry
                    {
                        Name = name, Ref = refinement, Mesh = meshDict,
                        IsTerrain = isTerrain, Color = sub.Color.ToString()
                    });
                    meshDicts.Add(meshDict);
                }
            }
            else if (category.Contains("Vegetation"))
            {
                foreach (Layer sub in subLayers)
                {
                    Mesh? mesh = CollectLayerMesh(doc, sub);
                    if (mesh == null) continue;

                    CfdMeshDict meshDict = RhinoMeshToDict(mesh);
                    int refinement = CfdLayers.ParseRefinement(sub.Name);
                    string name = CfdLayers.ParseName(sub.Name);
                    // Density defaults to 1.0 when the layer name carries no coefficient.
                    double lad = CfdLayers.ParseCoefficient(sub.Name, 1.0);

                    wind.Trees.Add(new CfdTreeEntry
                    {
                        Name = name, Ref = refinement, Mesh = meshDict,
                        Color = sub.Color.ToString(), Density = lad
                    });
                    meshDicts.Add(meshDict);
                }
            }
            else if (category.Contains("Regions"))
            {
                foreach (Layer sub in subLayers)
                {
                    Mesh? mesh = CollectLayerMesh(doc, sub);
                    if (mesh == null) continue;

                    // Regions have no color and do not feed the bounds mesh list.
                    CfdMeshDict meshDict = RhinoMeshToDict(mesh);
                    int refinement = CfdLayers.ParseRefinement(sub.Name);
                    string name = CfdLayers.ParseName(sub.Name);

                    wind.Regions.Add(new CfdRegionEntry
                    {
                        Name = name, Ref = refinement, Mesh = meshDict
                    });
                }
            }
            else if (category.Contains("Roughness"))
            {
                foreach (Layer sub in subLayers)
                {
                    Mesh? mesh = CollectLayerMesh(doc, sub);
                    if (mesh == null) continue;

                    CfdMeshDict meshDict = RhinoMeshToDict(mesh);
                    int refinement = CfdLayers.ParseRefinement(sub.Name);
                    string name = CfdLayers.ParseName(sub.Name);
                    // Roughness defaults to 0.0 and, like regions, stays out of the bounds mesh
                    // list.
                    double roughness = CfdLayers.ParseCoefficient(sub.Name, 0.0);

                    wind.Roughness.Add(new CfdRoughnessEntry
                    {
                        Name = name, Ref = refinement, Mesh = meshDict,
                        Color = sub.Color.ToString(), Roughness = roughness
                    });
                }
            }
        }

        // Entries are counted, so a sublayer holding many objects counts as one.
        int totalObjects = wind.Geometries.Count + wind.Trees.Count +
                           wind.Regions.Count + wind.Roughness.Count;
        string msgStr = $"Read {totalObjects} objects (geo={wind.Geometries.Count} " +
                     $"trees={wind.Trees.Count} regions={wind.Regions.Count} " +
                     $"roughness={wind.Roughness.Count})";
        return (wind, meshDicts, msgStr);
    }

    /// <summary>
    /// Collect all mesh geometry from a Rhino layer.
    /// Flattens polysurfaces (BREPs) into a single mesh.
    /// </summary>
    private static Mesh? CollectLayerMesh(RhinoDoc doc, Layer layer)
    {
        RhinoObject[]? objs = doc.Objects.FindByLayer(layer);
        // A layer with no objects yields null, and the caller skips that sublayer.
        if (objs == null || objs.Length == 0) return null;

        var combined = new Mesh();
        int count = 0;

        foreach (RhinoObject obj in objs)
        {
            Mesh? m = AnyToMesh(obj.Geometry);
            if (m != null)
            {
                combined.Append(m);
                count++;
            }
        }

        // Returns null when no object could be meshed. Compact runs after appending so that the
        // combined mesh is tidied before conversion.
        if (count == 0) return null;
        combined.Normals.ComputeNormals();
        combined.Compact();
        return combined;
    }

    /// <summary>Convert any Rhino geometry to a Rhino Mesh.</summary>
    private static Mesh? AnyToMesh(GeometryBase geo)
    {
        // Meshes are copied, and Breps and extrusions are meshed with analysis settings. Other
        // geometry returns null and is left out of the layer mesh.
        if (geo is Mesh mesh) return mesh.DuplicateMesh();
        if (geo is Brep brep) return BrepToMesh(brep);
        if (geo is Extrusion ext)
        {
            Brep? brepFromExt = ext.ToBrep(true);
            if (brepFromExt != null) return BrepToMesh(brepFromExt);
        }
        return null;
    }

    /// <summary>
    /// Convert Rhino BREP to a combined mesh.
    /// </summary>
    private static Mesh? BrepToMesh(Brep brep)
    {
        // CreateFromBrep returns one mesh per face, and these are appended into a single mesh.
        MeshingParameters mp = MeshingParameters.DefaultAnalysisMesh;
        Mesh[] meshes = Mesh.CreateFromBrep(brep, mp);
        if (meshes == null || meshes.Length == 0) return null;

        var combined = new Mesh();
        foreach (var m in meshes) combined.Append(m);
        return combined;
    }

    /// <summary>Convert Rhino Mesh to CfdMeshDict (absolute coords, float vertices, int faces).</summary>
    private static CfdMeshDict RhinoMeshToDict(Mesh rhinoMesh)
    {
        // The copy keeps the layer mesh unchanged, and triangulation guarantees three indices per
        // face.
        Mesh mesh = rhinoMesh.DuplicateMesh();
        mesh.Faces.ConvertQuadsToTriangles();
        mesh.Normals.ComputeNormals();

        float[][] verts = new float[mesh.Vertices.Count][];
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            Point3f v = mesh.Vertices[i];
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
