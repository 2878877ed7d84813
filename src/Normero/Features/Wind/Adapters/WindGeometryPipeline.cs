using Normero.Core.Infrastructure.Services;
using Rhino;
using Rhino.Geometry;
using System.Collections.Generic;
using System;

namespace Normero.Features.Wind.Adapters
{
    /// <summary>
    /// Converts Rhino scene objects to triangle meshes suitable for voxelization.
    /// Handles Brep → Mesh, Surface → Mesh conversion, and combines all objects
    /// into a single mesh for the simulation grid.
    /// </summary>
    public static class WindGeometryPipeline
    {
        /// <summary>
        /// Result of geometry extraction from a Rhino document.
        /// </summary>
        public class ExtractionResult
        {
            /// <summary>
            /// Gets or sets the combined triangle vertices as flat xyz array [x0,y0,z0,x1,y1,z1,...].
            /// </summary>
            public float[] Vertices { get; set; } = System.Array.Empty<float>();

            /// <summary>
            /// Gets or sets the total number of triangles extracted from all scene objects.
            /// </summary>
            public int TriangleCount { get; set; }

            /// <summary>
            /// Gets or sets the bounding box enclosing all extracted geometry.
            /// </summary>
            public BoundingBox BoundingBox { get; set; } = BoundingBox.Empty;

            /// <summary>
            /// Gets or sets the number of Rhino objects successfully converted to meshes.
            /// </summary>
            public int ObjectCount { get; set; }

            /// <summary>
            /// Gets or sets the number of Rhino objects skipped due to unsupported geometry types.
            /// </summary>
            public int SkippedCount { get; set; }
        }

        /// <summary>
        /// Extracts the given scene objects into triangle meshes.
        /// Supports Brep, Mesh, Surface, and Extrusion geometry types.
        /// </summary>
        /// <param name="doc">Rhino document containing scene geometry.</param>
        /// <param name="objectIds">GUIDs of objects to include.</param>
        /// <returns>Extraction result with combined triangle data.</returns>
        public static ExtractionResult ExtractTriangles(RhinoDoc doc, List<string> objectIds)
        {
            // Object ids that fail to parse, cannot be found or do not mesh are counted as skipped
            // and never raise.
            var result = new ExtractionResult();
            var meshes = new List<Mesh>();

            int skipped = 0;

            foreach (var idStr in objectIds)
            {
                if (!System.Guid.TryParse(idStr, out var guid))
                {
                    skipped++;
                    continue;
                }

                var rhinoObj = doc.Objects.FindId(guid);
                if (rhinoObj?.Geometry == null)
                {
                    skipped++;
                    continue;
                }

                var geometry = rhinoObj.Geometry;

                // Skip non-geometry types
                if (geometry is Rhino.Geometry.Curve || geometry is AnnotationBase ||
                    geometry is Hatch || geometry is Rhino.Geometry.Point ||
                    geometry is PointCloud || geometry is TextEntity)
                {
                    skipped++;
                    continue;
                }

                // Convert to mesh
                var mesh = GeometryToMesh(geometry);
                // Meshes with no faces count as skipped, so ObjectCount covers only geometry that
                // adds triangles.
                if (mesh != null && mesh.Faces.Count > 0)
                {
                    meshes.Add(mesh);
                    result.ObjectCount++;
                }
                else
                {
                    skipped++;
                }
            }

            result.SkippedCount = skipped;

            // An empty selection returns zero triangles, an empty vertex array and an empty
            // bounding box.
            if (meshes.Count == 0)
            {
                PanelLogger.LogToWindSimulationLog($"No valid meshes extracted from {objectIds.Count} objects ({skipped} skipped)", "GeometryPipeline", "warning");
                return result;
            }

            // Combine all meshes into a single mesh for voxelization
            var combinedMesh = new Mesh();
            foreach (var m in meshes)
            {
                combinedMesh.Append(m);
            }

            // Convert quads to triangles
            combinedMesh.Faces.ConvertQuadsToTriangles();

            // The box is computed after every object has been appended, so it covers the whole
            // combined mesh.
            result.BoundingBox = combinedMesh.GetBoundingBox(false);
            result.TriangleCount = combinedMesh.Faces.TriangleCount;

            // Extract triangle vertices as flat float array
            var triangleVerts = new float[result.TriangleCount * 9];
            int vertIdx = 0;

            for (int i = 0; i < combinedMesh.Faces.Count; i++)
            {
                var face = combinedMesh.Faces[i];
                // Any face still a quad after conversion is skipped; the array is trimmed below to
                // match.
                if (face.IsTriangle)
                {
                    var a = combinedMesh.Vertices[face.A];
                    var b = combinedMesh.Vertices[face.B];
                    var c = combinedMesh.Vertices[face.C];

                    triangleVerts[vertIdx++] = a.X; triangleVerts[vertIdx++] = a.Y; triangleVerts[vertIdx++] = a.Z;
                    triangleVerts[vertIdx++] = b.X; triangleVerts[vertIdx++] = b.Y; triangleVerts[vertIdx++] = b.Z;
                    triangleVerts[vertIdx++] = c.X; triangleVerts[vertIdx++] = c.Y; triangleVerts[vertIdx++] = c.Z;
                }
            }

            // Resize to actual triangle count
            if (vertIdx < triangleVerts.Length)
            {
                // TriangleCount is reset to the number actually written, so it always equals
                // Vertices.Length / 9.
                result.TriangleCount = vertIdx / 9;
                System.Array.Resize(ref triangleVerts, vertIdx);
            }

            result.Vertices = triangleVerts;

            PanelLogger.LogToWindSimulationLog($"Extracted {result.TriangleCount} triangles from {result.ObjectCount} objects " +
                $"bbox=[{result.BoundingBox.Min:F1}→{result.BoundingBox.Max:F1}]", "GeometryPipeline", "complete");

            return result;
        }

        /// <summary>
        /// Convert a Rhino geometry object to a triangle mesh.
        /// </summary>
        private static Mesh? GeometryToMesh(GeometryBase geometry)
        {
            // Render-quality tessellation; for voxelization, speed matters more than surface
            // accuracy.
            var meshingParams = MeshingParameters.FastRenderMesh;

            if (geometry is Mesh mesh)
            {
                // Duplicated so that the later Append and quad conversion never change the
                // document's own mesh.
                return mesh.DuplicateMesh();
            }

            if (geometry is Brep brep)
            {
                var meshes = Mesh.CreateFromBrep(brep, meshingParams);
                if (meshes == null || meshes.Length == 0) return null;
                if (meshes.Length == 1) return meshes[0];

                var combined = new Mesh();
                foreach (var m in meshes)
                {
                    combined.Append(m);
                }
                return combined;
            }

            if (geometry is Surface surface && !(geometry is Extrusion))
            {
                return Mesh.CreateFromSurface(surface, meshingParams);
            }

            if (geometry is Extrusion extrusion)
            {
                // Convert the extrusion to a Brep first
                var brepFromExt = extrusion.ToBrep();
                // A failed Brep conversion returns null and is counted as skipped by the caller.
                if (brepFromExt == null) return null;
                var meshes = Mesh.CreateFromBrep(brepFromExt, meshingParams);
                if (meshes == null || meshes.Length == 0) return null;
                if (meshes.Length == 1) return meshes[0];

                var combined = new Mesh();
                foreach (var m in meshes)
                {
                    combined.Append(m);
                }
                return combined;
            }

            // Unsupported geometry type
            return null;
        }

        /// <summary>
        /// Get visible Brep, Mesh, Surface and Extrusion object GUIDs from a Rhino document.
        /// </summary>
        public static List<string> GetVisibleSceneObjectIds(RhinoDoc doc)
        {
            var ids = new List<string>();

            foreach (var obj in doc.Objects)
            {
                // Hidden layers, hidden or deleted objects and block definition members are left
                // out of the simulation.
                if (obj == null) continue;

                // Skip block definition objects
                if (obj.Attributes.IsInstanceDefinitionObject) continue;

                // Skip hidden/deleted objects
                if (!obj.Attributes.Visible || obj.IsHidden || obj.IsDeleted) continue;

                // Skip objects on hidden layers
                var layer = doc.Layers.FindIndex(obj.Attributes.LayerIndex);
                // A layer that cannot be found does not exclude its object.
                if (layer != null && !layer.IsVisible) continue;

                // Only include geometry types
                var geom = obj.Geometry;
                // Kept in line with the types GeometryToMesh can convert.
                if (geom is Brep || geom is Mesh || geom is Surface || geom is Extrusion)
                    ids.Add(obj.Id.ToString());
            }

            return ids;
        }
    }
}
