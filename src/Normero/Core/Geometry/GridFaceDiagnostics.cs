namespace Normero.Core.Geometry;

/// <summary>
/// Diagnostics for grid face generation.
/// </summary>
public class GridFaceDiagnostics
{
    /// <summary>Cells skipped because all 4 corners were invalid (no spawn).</summary>
    public int CellsSkippedByAllCornersInvalid { get; set; }
    /// <summary>Cells clipped (splitting to triangles) because at least one corner valid and one invalid.</summary>
    public int CellsClipped { get; set; }
    /// <summary>Cells preserved as full quads.</summary>
    public int CellsFullQuad { get; set; }
    /// <summary>Total faces emitted (triangles or N-gons/quads).</summary>
    public int FacesEmitted { get; set; }
}
