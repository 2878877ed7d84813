using Rhino.DocObjects;
using Rhino.Geometry;

namespace Normero.Features.Systems.Implementations
{
    /// <summary>
    /// Reads the geometry of a document object as it stands in world coordinates.
    /// </summary>
    internal static class RhinoObjectGeometryHelper
    {
        /// <summary>
        /// The object's geometry with its placement applied, or null for a deleted object or one
        /// without geometry.
        /// </summary>
        public static GeometryBase? GetTransformedGeometry(RhinoObject obj)
        {
            if (obj == null || obj.IsDeleted) return null;
            return obj.Geometry;
        }

        public static bool IsValidGeometry(GeometryBase geometry) => geometry != null && geometry.IsValid;
    }
}
