namespace Normero.Features.Systems.Visualization;

/// <summary>
/// Resultado de hit testing sobre la pointcloud de BlockColorVisualizationSystem.
/// El panel Block Semantics muestra los datos del bloque al que pertenece la cara hit.
/// </summary>
public struct BlockHitResult
{
    /// <summary>
    /// When Hit is false, the other fields hold their defaults and carry no data.
    /// </summary>
    public bool Hit;
    public Guid SourcePlotId;
    public int TotalFloors;
    public string UnitType;
    public double FootprintArea;
}
