using Rhino.DocObjects;
using Normero.Features.Semantic.Core;

namespace Normero.Features.Semantic.Adapters
{
    /// <summary>
    /// Static mapper for translating Rhino native ObjectType to Normero MironoGeometryKind
    /// </summary>
    public static class MironoGeometryKindMapper
    {
        /// <summary>
        /// Maps a Rhino ObjectType to the Normero MironoGeometryKind enum
        /// </summary>
        /// <param name="type">The Rhino ObjectType to convert</param>
        /// <returns>The corresponding MironoGeometryKind</returns>
        public static MironoGeometryKind ToMironoKind(this ObjectType type)
        {
            // Object types not listed here map to Unknown.
            return type switch
            {
                ObjectType.Point => MironoGeometryKind.Point,
                ObjectType.Curve => MironoGeometryKind.Curve,
                ObjectType.Surface => MironoGeometryKind.Surface,
                ObjectType.Brep => MironoGeometryKind.Brep,
                ObjectType.Mesh => MironoGeometryKind.Mesh,
                ObjectType.Extrusion => MironoGeometryKind.Extrusion,
                _ => MironoGeometryKind.Unknown
            };
        }
    }
}
