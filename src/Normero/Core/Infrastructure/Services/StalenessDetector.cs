using Rhino;
using Rhino.Geometry;
using Normero.Features.Semantic.Services;
using Normero.Features.Systems.Core;

namespace Normero.Core.Infrastructure.Services
{
    /// <summary>
    /// Detects whether semantic objects are stale by comparing their stored geometry hash
    /// against the current geometry hash of their source boundary.
    /// </summary>
    public static class StalenessDetector
    {
        /// <summary>
        /// Any missing link counts as stale: no document, no stored hash, no "boundary" source, an
        /// unparsable id, or a boundary that was deleted or is no longer a curve. Callers treat
        /// "cannot verify" the same as "changed".
        /// </summary>
        public static bool IsStale(Guid generatedObjectId)
        {
            var activeDoc = RhinoDoc.ActiveDoc;
            if (activeDoc == null) return true;

            // Only the "urban"/"2d" preset is looked up, so objects generated under other keys
            // always report stale.
            var presetData = SemanticKeyManagementService.Instance.GetPresetData(generatedObjectId, "urban", "2d");
            var storedHash = presetData?.Meta?.GeneratedBy?.GeometryHash;
            if (string.IsNullOrEmpty(storedHash)) return true;

            // Find the source boundary from stored sources
            var sources = presetData!.Meta!.GeneratedBy!.Sources;
            if (sources == null) return true;

            if (!sources.TryGetValue("boundary", out var boundaryId)) return true;

            // Calling ToString first accepts a Guid, a string, or a deserialized JSON value as the
            // stored source.
            if (!Guid.TryParse(boundaryId?.ToString(), out var boundaryGuid)) return true;

            var rhinoObj = activeDoc.Objects.FindId(boundaryGuid);
            if (rhinoObj?.Geometry is not Curve boundaryCurve) return true;

            // The hash depends on the model tolerance, so changing the document tolerance can mark
            // objects stale even though the curve did not move.
            var currentHash = GeometryHasher.ComputeHash(boundaryCurve, activeDoc.ModelAbsoluteTolerance);
            return currentHash != storedHash;
        }

        public static List<Guid> GetStaleObjects(IEnumerable<Guid> objectIds)
        {
            return objectIds.Where(IsStale).ToList();
        }

        /// <summary>
        /// Check whether the geometry of an object has changed since a given hash was stored.
        /// </summary>
        public static bool HasGeometryChanged(Guid sourceObjectId, string storedHash)
        {
            if (string.IsNullOrEmpty(storedHash)) return true;

            var activeDoc = RhinoDoc.ActiveDoc;
            if (activeDoc == null) return true;

            var rhinoObj = activeDoc.Objects.FindId(sourceObjectId);
            if (rhinoObj?.Geometry is not Curve curve) return true;

            var currentHash = GeometryHasher.ComputeHash(curve, activeDoc.ModelAbsoluteTolerance);
            return currentHash != storedHash;
        }

        /// <summary>
        /// Compute the geometry hash for a curve object.
        /// Returns empty string if the object is not found or not a curve.
        /// </summary>
        public static string ComputeHash(Guid sourceObjectId)
        {
            var activeDoc = RhinoDoc.ActiveDoc;
            // An empty result means "not hashable". HasGeometryChanged treats an empty stored hash
            // as changed, so storing this value never compares equal later.
            if (activeDoc == null) return string.Empty;

            var rhinoObj = activeDoc.Objects.FindId(sourceObjectId);
            if (rhinoObj?.Geometry is not Curve curve) return string.Empty;

            return GeometryHasher.ComputeHash(curve, activeDoc.ModelAbsoluteTolerance);
        }
    }
}
