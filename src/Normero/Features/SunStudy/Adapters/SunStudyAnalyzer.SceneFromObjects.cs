using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Geometry;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Core;
using Normero.Features.Semantic.Interop;
using Normero.Features.Semantic.Services;

namespace Normero.Features.SunStudy.Adapters
{
    public partial class SunStudyAnalyzer
    {
        /// <summary>
        /// Uploads the given document objects to the GPU as the occluder scene (one triangle mesh
        /// per object, identity transform) that shadow and view rays are traced against.
        /// Objects that are missing, have no geometry or cannot be meshed are skipped.
        /// </summary>
        /// <returns>The number of meshes uploaded; 0 when none could be made (nothing is uploaded).</returns>
        public static int SetSceneFromObjects(RhinoDoc doc, List<Guid> ids)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));

            var records = new Dictionary<Guid, SceneObjectRecord>();
            foreach (var id in ids ?? new List<Guid>())
            {
                if (id != Guid.Empty)
                    records[id] = new SceneObjectRecord { ObjectId = id };
            }

            var meshes = records.Count > 0
                ? OptiXSceneManager.Instance.ExtractSceneMeshesOnUiThread(records)
                : new List<Mesh>();

            // Flatten each mesh to xyz floats and triangle indices; quads split along A–C.
            var vertexArrays = new List<float[]>(meshes.Count);
            var indexArrays = new List<int[]>(meshes.Count);
            foreach (var mesh in meshes)
            {
                var vertices = new float[mesh.Vertices.Count * 3];
                for (int i = 0; i < mesh.Vertices.Count; i++)
                {
                    var v = mesh.Vertices[i];
                    vertices[i * 3] = (float)v.X;
                    vertices[i * 3 + 1] = (float)v.Y;
                    vertices[i * 3 + 2] = (float)v.Z;
                }

                var indices = new List<int>(mesh.Faces.Count * 6);
                for (int f = 0; f < mesh.Faces.Count; f++)
                {
                    var face = mesh.Faces[f];
                    indices.Add(face.A); indices.Add(face.B); indices.Add(face.C);
                    if (face.IsQuad)
                    {
                        indices.Add(face.A); indices.Add(face.C); indices.Add(face.D);
                    }
                }

                // A mesh without triangles would give the tracer an empty acceleration structure.
                if (vertices.Length == 0 || indices.Count == 0) continue;
                vertexArrays.Add(vertices);
                indexArrays.Add(indices.ToArray());
            }

            // The native scene takes at least one mesh; with none, nothing is uploaded.
            if (vertexArrays.Count == 0)
            {
                PanelLogger.LogWarn($"[SUN-STUDY] Scene not set: no meshable geometry among {records.Count} objects");
                return 0;
            }

            var handles = new List<GCHandle>(vertexArrays.Count * 2);
            try
            {
                var descs = new OptiXNative.MeshDesc[vertexArrays.Count];
                for (int m = 0; m < descs.Length; m++)
                {
                    var vh = GCHandle.Alloc(vertexArrays[m], GCHandleType.Pinned);
                    handles.Add(vh);
                    var ih = GCHandle.Alloc(indexArrays[m], GCHandleType.Pinned);
                    handles.Add(ih);

                    descs[m].vertices = vh.AddrOfPinnedObject();
                    descs[m].vertexCount = vertexArrays[m].Length / 3;
                    descs[m].indices = ih.AddrOfPinnedObject();
                    descs[m].indexCount = indexArrays[m].Length;
                    descs[m].meshId = m;
                    unsafe
                    {
                        // Row-major 3x4 identity: the vertices are already in world space.
                        for (int k = 0; k < 12; k++)
                            descs[m].transform[k] = (k == 0 || k == 5 || k == 10) ? 1f : 0f;
                    }
                }

                OptiXWrapper.SetSceneChecked(descs);
                PanelLogger.LogInfo($"[SUN-STUDY] Scene set: {descs.Length} meshes from {records.Count} objects " +
                    $"({vertexArrays.Sum(v => v.Length / 3):N0} vertices, {indexArrays.Sum(i => i.Length / 3):N0} triangles)");
                return descs.Length;
            }
            finally
            {
                foreach (var h in handles)
                    if (h.IsAllocated) h.Free();
            }
        }
    }
}
