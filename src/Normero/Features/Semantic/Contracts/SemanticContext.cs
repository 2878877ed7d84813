/*
 * Serves the ISemanticContext contract by forwarding each call to the singleton key-management,
 * preset-index and scene-index services, and holds no state of its own. Callers reach it through
 * Instance.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Normero.Features.Semantic.Core;
using Normero.Features.Semantic.Services;

namespace Normero.Features.Semantic.Contracts
{
    /// <summary>
    /// Singleton implementation of ISemanticContext.
    /// Provides semantic services to other features via the contract.
    /// </summary>
    public sealed class SemanticContext : ISemanticContext
    {
        /// <summary>
        /// Created once when the type initialises; the private constructor below prevents any other
        /// instance.
        /// </summary>
        public static ISemanticContext Instance { get; } = new SemanticContext();

        private SemanticContext() { }

        public PresetData? GetPresetData(Guid objectId, string category, string? subCategory = null)
        {
            return SemanticKeyManagementService.Instance.GetPresetData(objectId, category, subCategory);
        }

        public bool SetPresetData(IEnumerable<Guid> objectIds, string category, PresetData presetData, string? subCategory = null)
        {
            return SemanticKeyManagementService.Instance.SetPresetData(objectIds, category, presetData, subCategory);
        }

        public void InvalidatePresetCache(Guid objectId)
        {
            // Clears cached preset data for one object so the next GetPresetData reads it fresh
            // from the key-management service.
            SemanticKeyManagementService.Instance.InvalidateCache(objectId);
        }

        public IEnumerable<Guid> FindObjectsByPreset(string category, string presetId, string? subCategory = null)
        {
            return PresetIndexService.Instance.FindObjectsByPreset(category, presetId, subCategory);
        }

        /// <summary>
        /// Read from the index service on every access, so it reflects the service's current state
        /// rather than a snapshot.
        /// </summary>
        public bool PresetIndexEnabled => PresetIndexService.Instance.IsEnabled;

        public void EnablePresetIndex()
        {
            PresetIndexService.Instance.Enable();
        }

        public void RebuildPresetIndex()
        {
            // Uses whichever Rhino document is active at call time and does nothing when no
            // document is open.
            var doc = RhinoDoc.ActiveDoc;
            if (doc != null)
                PresetIndexService.Instance.RebuildIndex(doc);
        }

        public bool SceneHasBeenIndexed => SceneIndexService.Instance.HasBeenIndexed;

        public bool SceneHasRecords => SceneIndexService.Instance.HasRecords;

        public List<SceneObjectRecord> QueryByBoundingBox(BoundingBox bbox)
        {
            return SceneIndexService.Instance.QueryByBoundingBox(bbox);
        }

        public void RemoveSceneRecordDeferred(Guid objectId)
        {
            // Forwards removal to the scene index, which handles it as a deferred operation.
            SceneIndexService.Instance.RemoveRecordDeferred(objectId);
        }
    }
}
