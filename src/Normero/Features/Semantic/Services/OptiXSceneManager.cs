using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Core;
using Normero.Features.Semantic.Interop;

namespace Normero.Features.Semantic.Services
{
    /// <summary>
    /// Manages scene geometry upload to OptiX GPU for accelerated context feature computation.
    /// Converts semantic scene to flattened mesh data for GPU processing.
    /// </summary>
    public class OptiXSceneManager
    {
        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe construction, so only one instance is ever
        /// created.
        /// </summary>
        private static readonly Lazy<OptiXSceneManager> _instance = new Lazy<OptiXSceneManager>(() => new OptiXSceneManager());
        
        public static OptiXSceneManager Instance => _instance.Value;
        
        private bool _sceneUploaded = false;
        /// <summary>
        /// Written on upload and reset but not read in the code shown.
        /// </summary>
        private int _lastSceneObjectCount = 0;
        
        private OptiXSceneManager()
        {
            PanelLogger.LogInfo("OptiXSceneManager: Instance created");
        }

        /// <summary>
        /// Uploads the current scene to OptiX GPU for context computation.
        /// Should be called once at the start of feature computation.
        /// </summary>
        public bool UploadScene(Dictionary<Guid, SceneObjectRecord> objects)
        {
            if (objects == null || objects.Count == 0)
            {
                PanelLogger.LogWarn("OptiXSceneManager: Cannot upload empty scene");
                return false;
            }

            PanelLogger.LogInfo($"OptiXSceneManager: Uploading scene with {objects.Count} objects to GPU...");

            try
            {
                // Step 1: Extract mesh geometry on UI thread (Rhino API requirement)
                var meshes = ExtractSceneMeshesOnUiThread(objects);
                
                // An empty mesh list is reported as failure, leaving any earlier upload flag
                // unchanged.
                if (meshes.Count == 0)
                {
                    PanelLogger.LogWarn("OptiXSceneManager: No valid meshes extracted from scene");
                    return false;
                }

                PanelLogger.LogInfo($"OptiXSceneManager: Extracted {meshes.Count} meshes from scene");

                // Step 2: Upload to GPU (safe for background thread)
                bool success = UploadMeshes(meshes);
                
                return success;
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"OptiXSceneManager: Failed to upload scene: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Gets whether the scene has been uploaded to the GPU.
        /// </summary>
        public bool IsSceneUploaded => _sceneUploaded;
        
        /// <summary>
        /// Resets the scene upload state, forcing re-upload on next computation.
        /// </summary>
        public void ResetScene()
        {
            _sceneUploaded = false;
            _lastSceneObjectCount = 0;
            PanelLogger.LogInfo("OptiXSceneManager: Scene reset - re-upload required");
        }

        /// <summary>
        /// Extracts all mesh geometry from scene objects on the UI thread.
        /// Rhino API requires UI thread for geometry access.
        /// </summary>
        public List<Mesh> ExtractSceneMeshesOnUiThread(Dictionary<Guid, SceneObjectRecord> objects)
        {
            var meshes = new List<Mesh>();
            // Only the active document is searched; objects from another document yield no mesh.
            var doc = RhinoDoc.ActiveDoc;
            
            if (doc == null)
            {
                PanelLogger.LogWarn("OptiXSceneManager: No active Rhino document");
                return meshes;
            }

            foreach (var obj in objects.Values)
            {
                try
                {
                    var rhinoObj = doc.Objects.FindId(obj.ObjectId);
                    // Objects deleted from the document or with no geometry are skipped, so the
                    // mesh list can be shorter than objects and its indices need not match object
                    // order.
                    if (rhinoObj?.Geometry == null) continue;

                    Mesh mesh = ConvertToMesh(rhinoObj.Geometry);
                    
                    if (mesh != null && mesh.IsValid)
                    {
                        meshes.Add(mesh);
                    }
                }
                catch (Exception ex)
                {
                    // A failing object is logged and skipped so one bad geometry does not abort
                    // the whole extraction.
                    PanelLogger.LogWarn($"OptiXSceneManager: Failed to extract mesh for object {obj.ObjectId}: {ex.Message}");
                }
            }

            return meshes;
        }

        /// <summary>
        /// Uploads mesh geometry to OptiX GPU.
        /// Flattens mesh data and calls OptiXWrapper.
        /// 
        /// SurfaceSet order == input mesh order.
        /// </summary>
        public bool UploadMeshes(List<Mesh> meshes)
        {
            if (meshes == null || meshes.Count == 0)
            {
                PanelLogger.LogWarn("OptiXSceneManager: No meshes to upload");
                return false;
            }

            try
            {
                PanelLogger.LogInfo($"OptiXSceneManager: Uploading {meshes.Count} meshes to GPU");

                // Flatten mesh data for FFI
                FlattenMeshData(meshes, out float[] vertices, out float[] normals, out int[] meshIds);

                PanelLogger.LogInfo($"OptiXSceneManager: Flattened to {vertices.Length / 3} vertices");

                // Call OptiX wrapper
                // The SurfaceSet array order == meshes order.
                OptiXWrapper.SetSurfaceSetChecked(vertices, normals, meshIds);

                _sceneUploaded = true;
                _lastSceneObjectCount = meshes.Count;

                PanelLogger.LogInfo($"OptiXSceneManager: Scene uploaded successfully - {vertices.Length / 3} vertices on GPU");
                return true;
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"OptiXSceneManager: Failed to upload meshes: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Converts a Rhino GeometryBase to a triangulated Mesh.
        /// Handles Mesh, Brep, Surface and Extrusion types.
        /// </summary>
        private Mesh ConvertToMesh(GeometryBase geometry)
        {
            if (geometry == null) return null;

            // Direct mesh - just duplicate
            if (geometry is Mesh meshGeom)
            {
                // A duplicate is returned because FlattenMeshData later edits normals, which must
                // not touch the document's mesh.
                return meshGeom.DuplicateMesh();
            }

            // Brep - extract mesh faces
            if (geometry is Brep brep)
            {
                // Rhino's default parameters bounded so edges stay between 0.1 and 10 units,
                // limiting both tiny and oversized triangles.
                var meshingParams = MeshingParameters.Default;
                meshingParams.MinimumEdgeLength = 0.1;
                meshingParams.MaximumEdgeLength = 10.0;
                
                Mesh[] brepMeshes = Mesh.CreateFromBrep(brep, meshingParams);
                
                if (brepMeshes != null && brepMeshes.Length > 0)
                {
                    Mesh combined = new Mesh();
                    foreach (var m in brepMeshes)
                    {
                        // Brep faces mesh separately; appending them yields one mesh, so one
                        // object maps to one mesh index.
                        combined.Append(m);
                    }
                    return combined;
                }
            }

            // Surface - convert to mesh
            if (geometry is Surface surface && !(geometry is Extrusion))
            {
                var meshingParams = MeshingParameters.Default;
                Mesh surfaceMesh = Mesh.CreateFromSurface(surface, meshingParams);
                if (surfaceMesh != null && surfaceMesh.IsValid)
                {
                    return surfaceMesh;
                }
            }

            // Extrusion - convert to mesh
            if (geometry is Extrusion extrusion)
            {
                // Converting to a Brep first reuses the same edge-length limits as plain Breps.
                var extrusionBrep = extrusion.ToBrep();
                if (extrusionBrep != null)
                {
                    var meshingParams = MeshingParameters.Default;
                    meshingParams.MinimumEdgeLength = 0.1;
                    meshingParams.MaximumEdgeLength = 10.0;
                    
                    Mesh[] brepMeshes = Mesh.CreateFromBrep(extrusionBrep, meshingParams);
                    
                    if (brepMeshes != null && brepMeshes.Length > 0)
                    {
                        Mesh combined = new Mesh();
                        foreach (var m in brepMeshes)
                        {
                            combined.Append(m);
                        }
                        return combined;
                    }
                }
            }

            // Null for any other geometry type or failed meshing; the caller then skips the
            // object.
            return null;
        }

        /// <summary>
        /// Flattens mesh geometry for FFI transfer.
        /// 
        /// The order of vertices in the flattened array matches
        /// the order of meshes in the input list, so each vertex carries
        /// the index of the mesh it came from.
        /// </summary>
        private void FlattenMeshData(List<Mesh> meshes, out float[] vertices, out float[] normals, out int[] meshIds)
        {
            var verticesList = new List<float>();
            var normalsList = new List<float>();
            var meshIdsList = new List<int>();

            for (int meshIdx = 0; meshIdx < meshes.Count; meshIdx++)
            {
                var mesh = meshes[meshIdx];
                
                // Compute if needed
                if (mesh.Normals.Count == 0)
                {
                    // Computed only when absent; existing normals are kept and then made
                    // consistent across faces.
                    mesh.Normals.ComputeNormals();
                }
                mesh.UnifyNormals();

                // Add vertices
                foreach (var v in mesh.Vertices)
                {
                    verticesList.Add((float)v.X);
                    verticesList.Add((float)v.Y);
                    verticesList.Add((float)v.Z);
                }

                // Use vertex normals
                for (int i = 0; i < mesh.Vertices.Count; i++)
                {
                    // Vertices with no normal get straight up so the normals array always holds
                    // three floats per vertex.
                    Vector3f normal = i < mesh.Normals.Count ? mesh.Normals[i] : new Vector3f(0, 0, 1);
                    normalsList.Add(normal.X);
                    normalsList.Add(normal.Y);
                    normalsList.Add(normal.Z);
                    
                    // Per-vertex mesh index
                    // Uses mesh index which corresponds to SurfaceSet index
                    meshIdsList.Add(meshIdx);
                }
            }

            vertices = verticesList.ToArray();
            normals = normalsList.ToArray();
            meshIds = meshIdsList.ToArray();
        }
        
        /// <summary>
        /// Compiles material properties for GPU upload.
        /// Returns packed RadiativeMaterialGPU array and mapping to object GUIDs.
        /// </summary>
        public (RadiativeMaterialGPU[] materials, Dictionary<Guid, uint> materialMap) CompileMaterials(
            Dictionary<Guid, SceneObjectRecord> objects)
        {
            PanelLogger.LogInfo($"OptiXSceneManager: Compiling materials for {objects.Count} objects");
            
            var propertyResolver = PropertyResolver.Instance;
            
            // Collect unique materials
            var uniqueMaterials = new List<RadiativeMaterialGPU>();
            var materialMap = new Dictionary<Guid, uint>();
            var materialHashes = new Dictionary<string, uint>(); // Hash -> MaterialSet index
            
            foreach (var obj in objects.Values)
            {
                Guid objectId = obj.ObjectId;
                string semanticClass = GetSemanticClass(obj);
                
                var props = propertyResolver.ResolveRadiativeProperties(objectId, semanticClass);
                // Values are rounded to four decimals, so properties differing only beyond that
                // share one material entry. Alpha_SW is not part of the key, so materials
                // differing only in it are merged.
                string materialHash = ComputeMaterialHash(props);
                
                uint materialIndex;
                
                if (!materialHashes.TryGetValue(materialHash, out materialIndex))
                {
                    // New unique material
                    materialIndex = (uint)uniqueMaterials.Count;
                    materialHashes[materialHash] = materialIndex;
                    
                    var gpuMaterial = new RadiativeMaterialGPU
                    {
                        rho_sw = (float)props.Rho_SW,
                        tau_sw = (float)props.Tau_SW,
                        epsilon_lw = (float)props.Epsilon_LW,
                        alpha_sw = (float)props.Alpha_SW,
                        scattering_model = (uint)props.ScatteringModel,
                        tau_dir = (float)props.Tau_Dir,
                        tau_dif = (float)props.Tau_Dif,
                        padding1 = 0f
                    };
                    
                    uniqueMaterials.Add(gpuMaterial);
                    
                    PanelLogger.LogInfo($"  Material {materialIndex}: {semanticClass} " +
                        $"(rho={props.Rho_SW:F2}, eps={props.Epsilon_LW:F2}, " +
                        $"model={props.ScatteringModel})");
                }
                
                // Map object to material index
                materialMap[objectId] = materialIndex;
            }
            
            PanelLogger.LogInfo($"OptiXSceneManager: Created {uniqueMaterials.Count} unique materials");
            
            return (uniqueMaterials.ToArray(), materialMap);
        }
        
        /// <summary>
        /// Computes hash for material deduplication.
        /// </summary>
        private string ComputeMaterialHash(RadiativePropertySet props)
        {
            return $"{props.Rho_SW:F4}_{props.Tau_SW:F4}_{props.Epsilon_LW:F4}_{props.ScatteringModel}_{props.Tau_Dir:F4}_{props.Tau_Dif:F4}";
        }
        
        /// <summary>
        /// Gets semantic class from scene object.
        /// </summary>
        private string GetSemanticClass(SceneObjectRecord obj)
        {
            // Missing, empty or "undefined" type strings all fall back to the class "object".
            if (obj.UserStrings != null && obj.UserStrings.TryGetValue("mirono:type", out var typeVal) &&
                !string.IsNullOrEmpty(typeVal) && typeVal != "undefined")
            {
                return typeVal;
            }
            return "object";
        }
        
        /// <summary>
        /// Uploads scene with material properties for GPU.
        /// 
        /// ORDER:
        /// 1. Extract meshes
        /// 2. Flatten mesh data
        /// 3. Compile materials
        /// 4. Compile thermal states (does NOT infer temperature)
        /// 5. Upload to GPU
        /// </summary>
        public bool UploadSceneWithMaterials(Dictionary<Guid, SceneObjectRecord> objects, DateTime timeState)
        {
            PanelLogger.LogInfo("OptiXSceneManager: Uploading scene with material support");
            
            try
            {
                // Step 1: Extract meshes
                var meshes = ExtractSceneMeshesOnUiThread(objects);
                
                if (meshes.Count == 0)
                {
                    PanelLogger.LogWarn("OptiXSceneManager: No valid meshes extracted");
                    return false;
                }
                
                // Step 2: Flatten mesh data with material indices
                FlattenMeshData(meshes, out float[] vertices, out float[] normals, out int[] meshIds);
                
                // Step 3: Compile materials
                var (materials, materialMap) = CompileMaterials(objects);
                
                // Step 4: Compile thermal states with Category A/B provenance lookup
                // Uses CategoryOffsetProvider for missing surface temperatures
                var categoryOffsetProvider = new CategoryOffsetProvider(
                    PropertyResolver.Instance,
                    ambientTemp_C: 25.0
                );
                var thermalCompiler = new ThermalStateCompiler(
                    PropertyResolver.Instance,
                    categoryOffsetProvider
                );
                // Passes the vertex count, since meshIds holds one entry per vertex.
                var (thermalStates, surfaceSetIndices) = thermalCompiler.CompileThermalStates(
                    objects, 
                    materialMap, 
                    meshIds.Length, 
                    timeState
                );
                
                // Log provenance distribution
                var provenanceSummary = thermalCompiler.GetProvenanceSummary(thermalStates);
                // Indexes the summary by these four keys; a missing key would throw into the catch
                // and fail the upload.
                PanelLogger.LogInfo($"  Thermal provenance: {provenanceSummary["Ambient"]} ambient, " +
                    $"{provenanceSummary["CategoryOffset"]} category offset, " +
                    $"{provenanceSummary["UserField"]} user field, " +
                    $"{provenanceSummary["EnergyBalance"]} energy balance");
                
                // Step 5: Upload to GPU
                PanelLogger.LogWarn("OptiXSceneManager: Material upload not yet implemented in native layer");
                PanelLogger.LogWarn("  Falling back to basic geometry upload (no material support)");
                
                // Fallback to basic upload
                OptiXWrapper.SetSurfaceSetChecked(vertices, normals, meshIds);
                
                _sceneUploaded = true;
                // Counts input objects here, while UploadMeshes counts meshes; the two differ when
                // objects yield no mesh.
                _lastSceneObjectCount = objects.Count;
                
                return true;
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"OptiXSceneManager: Failed to upload scene with materials: {ex.Message}");
                return false;
            }
        }
    }
}
