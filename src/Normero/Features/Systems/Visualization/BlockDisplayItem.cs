using Rhino.Geometry;

namespace Normero.Features.Systems.Visualization
{
    /// <summary>
    /// Display data for 3D massing geometry materialised from prototype DocObjects.
    /// Hosts the pre-built dual-format (Brep + Mesh) geometry, edge curves,
    /// floor metadata, cached properties, and manual-edit state.
    /// </summary>
    public class BlockDisplayItem
    {
        public string UnitType { get; set; } = "";
        public Brep? Geometry { get; set; }
        public Mesh? RenderMesh { get; set; }
        public Curve[]? EdgeCurves { get; set; }
        public int UnitIndex { get; set; }
        public int FloorNumber { get; set; }
        public int TotalFloors { get; set; }
        public double FootprintArea { get; set; }
        public Point3d Centroid { get; set; }
        public Guid SourcePlotId { get; set; }
        public bool IsManual { get; set; }

        /// <summary>
        /// This frees the mesh and edge curves, and sets their references to null so that a second
        /// call does not dispose them again.
        /// </summary>
        public void Dispose()
        {
            RenderMesh?.Dispose();
            RenderMesh = null;
            if (EdgeCurves is not null)
            {
                foreach (var c in EdgeCurves)
                    c?.Dispose();
                EdgeCurves = null;
            }
            // Geometry is disposed but not set to null, so the reference stays set afterwards and
            // a second call disposes it again.
            Geometry?.Dispose();
        }
    }
}
