/*
 * Turns Rhino building, ground and vegetation objects plus sensor points into flat arrays ready
 * for a ray-traced thermal solve. All coordinates are first shifted by the centre of a bounding
 * box that encloses every input. Each surface object is meshed and flattened into one vertex and
 * index buffer, and it gets its own material slot and one patch id. Its radiative and thermal
 * properties come from the resolver, keyed by the object id and the semantic class read from a
 * user string or layer name. Each vegetation object becomes at most 64 box voxels that share one
 * material slot but get no patch. Sensor points are flattened into xyz triples in the same shifted
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Normero.Features.Climate.Core;
using Normero.Features.Semantic.Core;
using Normero.Features.Semantic.Services;

namespace Normero.Features.Climate.Services
{
    /// <summary>
    /// Discretizes Rhino scene into triangle meshes, vegetation voxels, and sensor points
    /// Converts NURBS geometry to triangle soup for raytracing
    /// </summary>
    public class UrbanTemperatureDiscretizer
    {
        private readonly PropertyResolver _resolver;

        public UrbanTemperatureDiscretizer(PropertyResolver resolver)
        {
            // When no resolver is passed, the shared PropertyResolver.Instance is used.
            _resolver = resolver ?? PropertyResolver.Instance;
        }

        /// <summary>
        /// Discretize scene objects into triangle mesh and vegetation data
        /// </summary>
        public DiscretizedScene DiscretizeScene(
            IEnumerable<RhinoObject> buildings,
            IEnumerable<RhinoObject> ground,
            IEnumerable<RhinoObject> vegetation,
            IEnumerable<Point3d> sensorPoints)
        {
            // Buildings come before ground here, so building objects receive the lower material
            // and patch ids.
            var allSurfaces = buildings.Concat(ground).ToList();
            var vegList = vegetation.ToList();
            var sensorList = sensorPoints.ToList();

            // Compute scene bounding box for relative coordinates
            var bbox = ComputeBoundingBox(allSurfaces, vegList, sensorList);
            // The box centre becomes the local origin. Every vertex, voxel corner and sensor point
            // subtracts it before being cast to float, which keeps the float values small and so
            // keeps their precision even when the model sits far from the world origin.
            var origin = new SceneOrigin
            {
                X = (bbox.Min.X + bbox.Max.X) * 0.5,
                Y = (bbox.Min.Y + bbox.Max.Y) * 0.5,
                Z = (bbox.Min.Z + bbox.Max.Z) * 0.5
            };

            // Triangle mesh data
            var vertices = new List<float>();
            var indices = new List<int>();
            var materialIds = new List<uint>();
            var patchIds = new List<uint>();
            var materials = new List<RadiativeMaterialData>();
            var thermalMaterials = new List<ThermalMaterial>();
            var patchObjectIds = new List<Guid>();
            var patchSemanticClasses = new List<string>();

            // The material and patch counters advance together for surface objects. Vegetation
            // advances only materialIndex, so vegetation material ids come after all surface
            // material ids and have no matching patch. For example, 3 surfaces and 2 trees give
            // materials 0 to 4 but patches 0 to 2.
            uint materialIndex = 0;
            uint patchIndex = 0;

            // Process building and ground surfaces
            foreach (var obj in allSurfaces)
            {
                var mesh = ConvertToMesh(obj.Geometry);
                // Objects that cannot be meshed are skipped before any counter advances, so
                // skipped objects leave no gaps in the material or patch numbering.
                if (mesh == null || !mesh.IsValid)
                    continue;

                // Ensure normals
                if (mesh.Normals.Count == 0)
                    mesh.Normals.ComputeNormals();

                // Get semantic properties
                string semanticClass = GetSemanticClass(obj);
                // The same semantic class feeds both property lookups and is also stored per patch
                // further down.
                var radProps = _resolver.ResolveRadiativeProperties(obj.Id, semanticClass);
                var thermProps = _resolver.ResolveThermalProperties(obj.Id, semanticClass);

                // Assign material and VF patch (DEC-7.5A-14505)
                uint materialId = materialIndex++;
                materials.Add(ToRadiativeMaterialData(radProps));
                thermalMaterials.Add(ToThermalMaterial(thermProps, radProps, semanticClass));

                // The buffer holds 3 floats per vertex, so dividing by 3 gives the index of this
                // mesh's first vertex. For example, after a previous 8-vertex mesh the offset is
                // 24 / 3 = 8, and local face index 0 becomes global index 8.
                int vertexOffset = vertices.Count / 3;

                // Add vertices (relative to scene center)
                for (int i = 0; i < mesh.Vertices.Count; i++)
                {
                    var v = mesh.Vertices[i];
                    vertices.Add((float)(v.X - origin.X));
                    vertices.Add((float)(v.Y - origin.Y));
                    vertices.Add((float)(v.Z - origin.Z));
                }

                // Add triangles (quads split into 2 tris)
                for (int i = 0; i < mesh.Faces.Count; i++)
                {
                    // Each output triangle adds one entry to materialIds and one to patchIds, so
                    // both lists stay parallel to the triangle list. Their length is always
                    // indices.Count / 3.
                    var face = mesh.Faces[i];
                    if (face.IsTriangle)
                    {
                        indices.Add(vertexOffset + face.A);
                        indices.Add(vertexOffset + face.B);
                        indices.Add(vertexOffset + face.C);
                        materialIds.Add(materialId);
                        patchIds.Add(patchIndex);
                    }
                    else
                    {
                        // Quad -> 2 triangles
                        indices.Add(vertexOffset + face.A);
                        indices.Add(vertexOffset + face.B);
                        indices.Add(vertexOffset + face.C);
                        materialIds.Add(materialId);
                        patchIds.Add(patchIndex);

                        indices.Add(vertexOffset + face.A);
                        indices.Add(vertexOffset + face.C);
                        indices.Add(vertexOffset + face.D);
                        materialIds.Add(materialId);
                        patchIds.Add(patchIndex);
                    }
                }

                // The patch id equals the position in these two lists, which is how later code
                // maps a patch back to its Rhino object and class.
                patchObjectIds.Add(obj.Id);
                patchSemanticClasses.Add(semanticClass);
                patchIndex++;
            }

            // Process vegetation (volumetric, one patch per tree for VF computation)
            var vegetationVoxels = new List<VegetationVoxel>();
            foreach (var obj in vegList)
            {
                // Vegetation is modelled from its axis-aligned bounding box only; the actual
                // geometry is not meshed.
                var bbox3 = obj.Geometry.GetBoundingBox(false);
                if (!bbox3.IsValid)
                    continue;

                string semanticClass = GetSemanticClass(obj);
                var radProps = _resolver.ResolveRadiativeProperties(obj.Id, semanticClass);
                var thermProps = _resolver.ResolveThermalProperties(obj.Id, semanticClass);

                // Assign material for vegetation (DEC-7.5A-14509)
                uint vegMaterialId = materialIndex++;
                materials.Add(ToRadiativeMaterialData(radProps));
                thermalMaterials.Add(ToThermalMaterial(thermProps, radProps, semanticClass));

                // The 0.5 leaf area density applies unless the airflow properties give a positive
                // LAD.
                float lad = 0.5f; // Default LAD
                var airProps = _resolver.ResolveAirflowProperties(obj.Id, semanticClass);
                if (airProps.LAD > 0)
                    lad = (float)airProps.LAD;

                float extinction = (float)radProps.LAD_ExtinctionCoeff;

                // Simple volumetric decomposition: ~4 m voxels (DEC-7.5A-14527)
                double dx = bbox3.Max.X - bbox3.Min.X;
                double dy = bbox3.Max.Y - bbox3.Min.Y;
                double dz = bbox3.Max.Z - bbox3.Min.Z;

                // Each axis is cut into about 4 m cells, with at least one cell per axis. For
                // example, a 10 × 6 × 3 m crown gives ceil(2.5) = 3, ceil(1.5) = 2 and ceil(0.75)
                // = 1, which is 6 voxels of about 3.33 × 3 × 3 m.
                int nx = Math.Max(1, (int)Math.Ceiling(dx / 4.0));
                int ny = Math.Max(1, (int)Math.Ceiling(dy / 4.0));
                int nz = Math.Max(1, (int)Math.Ceiling(dz / 4.0));

                // Limit voxels per tree to 64 for performance
                if (nx * ny * nz > 64)
                {
                    nx = 4; ny = 4; nz = 4;
                }

                double vx = dx / nx;
                double vy = dy / ny;
                double vz = dz / nz;

                // The voxels tile the bounding box exactly, because each voxel's Max is the next
                // voxel's Min, and all voxels of one tree share its LAD, extinction coefficient
                // and material.
                for (int k = 0; k < nz; k++)
                for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    vegetationVoxels.Add(new VegetationVoxel
                    {
                        MinX = (float)(bbox3.Min.X + i * vx - origin.X),
                        MinY = (float)(bbox3.Min.Y + j * vy - origin.Y),
                        MinZ = (float)(bbox3.Min.Z + k * vz - origin.Z),
                        MaxX = (float)(bbox3.Min.X + (i + 1) * vx - origin.X),
                        MaxY = (float)(bbox3.Min.Y + (j + 1) * vy - origin.Y),
                        MaxZ = (float)(bbox3.Min.Z + (k + 1) * vz - origin.Z),
                        LAD = lad,
                        ExtinctionCoefficient = extinction,
                        MaterialId = vegMaterialId
                    });
                }
            }

            // Process sensor points (apply scene center offset — DEC-7.5A-14535)
            var sensors = new List<float>();
            foreach (var pt in sensorList)
            {
                sensors.Add((float)(pt.X - origin.X));
                sensors.Add((float)(pt.Y - origin.Y));
                sensors.Add((float)(pt.Z - origin.Z));
            }

            // Materials and ThermalMaterials are indexed by material id, PatchObjectIds and
            // PatchSemanticClasses by patch id, and TriangleIndices, MaterialIds and PatchIds per
            // triangle.
            return new DiscretizedScene
            {
                Vertices = vertices.ToArray(),
                TriangleIndices = indices.ToArray(),
                MaterialIds = materialIds.ToArray(),
                PatchIds = patchIds.ToArray(),
                Materials = materials.ToArray(),
                ThermalMaterials = thermalMaterials.ToArray(),
                PatchObjectIds = patchObjectIds.ToArray(),
                PatchSemanticClasses = patchSemanticClasses.ToArray(),
                VegetationVoxels = vegetationVoxels.ToArray(),
                SensorPoints = sensors.ToArray(),
                SceneOrigin = origin
            };
        }

        /// <summary>
        /// Compute bounding box of all scene objects
        /// </summary>
        private static BoundingBox ComputeBoundingBox(
            List<RhinoObject> surfaces,
            List<RhinoObject> vegetation,
            List<Point3d> sensorPoints)
        {
            // BoundingBox.Empty is invalid until the first Union, so if no object or point
            // contributes, the check below can detect an empty scene.
            var bbox = BoundingBox.Empty;

            foreach (var obj in surfaces)
            {
                var objBbox = obj.Geometry?.GetBoundingBox(false);
                if (objBbox != null && objBbox.Value.IsValid)
                    bbox.Union(objBbox.Value);
            }

            foreach (var obj in vegetation)
            {
                var objBbox = obj.Geometry?.GetBoundingBox(false);
                if (objBbox != null && objBbox.Value.IsValid)
                    bbox.Union(objBbox.Value);
            }

            foreach (var pt in sensorPoints)
                bbox.Union(pt);

            // Fallback if scene is empty
            if (!bbox.IsValid)
                bbox = new BoundingBox(-10, -10, -10, 10, 10, 10);

            return bbox;
        }

        /// <summary>
        /// Convert Rhino geometry to triangle mesh
        /// </summary>
        private static Mesh ConvertToMesh(GeometryBase geometry)
        {
            if (geometry == null)
                return null;

            // Already a mesh
            if (geometry is Mesh m)
                return m.DuplicateMesh();

            // Brep to mesh
            if (geometry is Brep brep)
            {
                // A Brep can mesh into several pieces, one per face; they are appended into one
                // mesh so the caller gets a single patch per object. If meshing yields nothing,
                // control falls through the later checks and null is returned.
                var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
                if (meshes != null && meshes.Length > 0)
                {
                    var combined = new Mesh();
                    foreach (var mesh in meshes)
                        combined.Append(mesh);
                    return combined;
                }
            }

            // Surface to mesh
            if (geometry is Surface surface && !(geometry is Extrusion))
            {
                return Mesh.CreateFromSurface(surface, MeshingParameters.Default);
            }

            // Extrusion to mesh
            if (geometry is Extrusion extrusion)
            {
                var brepFromExtrusion = extrusion.ToBrep();
                if (brepFromExtrusion != null)
                {
                    var meshes = Mesh.CreateFromBrep(brepFromExtrusion, MeshingParameters.FastRenderMesh);
                    if (meshes != null && meshes.Length > 0)
                    {
                        var combined = new Mesh();
                        foreach (var mesh in meshes)
                            combined.Append(mesh);
                        return combined;
                    }
                }
            }

            // Any other geometry type, such as curves or points, yields null, and the object is
            // then skipped.
            return null;
        }

        /// <summary>
        /// Get semantic class from object attributes or layer
        /// </summary>
        private static string GetSemanticClass(RhinoObject rhinoObject)
        {
            // Try user string first
            string sem = rhinoObject.Attributes?.GetUserString("mirono:type");
            if (!string.IsNullOrEmpty(sem) && sem != "undefined")
                return sem;

            // Try layer name
            var doc = RhinoDoc.ActiveDoc;
            if (doc != null && rhinoObject.Attributes != null)
            {
                // The keywords are checked in order against the lowercased layer name, so a layer
                // named "Building Trees" maps to "tree" before "building" is tested. Matching
                // needs an active document; with none, or with no keyword match, the class falls
                // back to "object".
                var layer = doc.Layers[rhinoObject.Attributes.LayerIndex];
                string layerName = layer?.Name?.ToLowerInvariant() ?? string.Empty;
                if (layerName.Contains("tree") || layerName.Contains("vegetation"))
                    return "tree";
                if (layerName.Contains("building") || layerName.Contains("facade"))
                    return "building";
                if (layerName.Contains("ground") || layerName.Contains("terrain"))
                    return "ground";
            }

            return "object";
        }

        /// <summary>
        /// Convert semantic radiative properties to GPU format
        /// </summary>
        private static RadiativeMaterialData ToRadiativeMaterialData(RadiativePropertySet p)
        {
            return new RadiativeMaterialData
            {
                Rho_sw = (float)p.Rho_SW,
                Tau_sw = (float)p.Tau_SW,
                Epsilon_lw = (float)p.Epsilon_LW,
                // Scattering model enum: 0=Global, 1=Albedo, 2=Absorption
                ScatteringModel = (uint)p.ScatteringModel,
                // Pre-computed direct/diffuse components
                Tau_dir = (float)p.Tau_Dir,
                Tau_dif = (float)p.Tau_Dif
            };
        }

        /// <summary>
        /// Convert semantic thermal properties to GPU format
        /// Maps material properties per teoria-calculo (DEC-7.5A-14433)
        /// </summary>
        private static ThermalMaterial ToThermalMaterial(ThermalPropertySet p, RadiativePropertySet rad = null, string semanticClass = null)
        {
            // Compute evapotranspiration factor from semantic class
            float leFactor = 0f;
            // The evapotranspiration factor depends only on the class string, so a surface classed
            // "ground" gets 0 and only the listed vegetation and water classes get a nonzero
            // value.
            switch (semanticClass ?? "")
            {
                case "tree":
                case "treecanopy":
                case "vegetation":
                    leFactor = 0.65f; // Moderate ET for urban vegetation
                    break;
                case "grass":
                    leFactor = 0.5f;
                    break;
                case "water":
                    leFactor = 0.8f;
                    break;
                default:
                    leFactor = 0f;
                    break;
            }

            return new ThermalMaterial
            {
                K_thermal = (float)p.ThermalConductivity, // k
                Rho_cp = (float)p.HeatCapacity,   // rho_cp
                H_conv = (float)p.H_Conv,         // h — wind-coupled at render loop
                Thickness = (float)p.Thickness,   // e
                Epsilon_lw = (float)(rad?.Epsilon_LW ?? p.Epsilon_lw), // epsilon
                LE_factor = leFactor
            };
        }
    }
}
