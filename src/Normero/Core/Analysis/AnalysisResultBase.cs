using System.Collections.Generic;

namespace Normero.Core.Analysis;

public abstract class AnalysisResultBase
{
    /// <summary>
    /// Zero in either dimension means the result carries no grid layout, which HasGridTopology
    /// reports as false.
    /// </summary>
    public int GridU { get; set; }
    public int GridV { get; set; }
    public bool HasGridTopology => GridU > 0 && GridV > 0;

    /// <summary>
    /// Edge-encoded boundary primitive: key = (cell_a, cell_b) with a &lt; b, value = parameter
    /// <c>t in [0,1]</c> along the edge where the metric threshold crossing occurred.
    /// </summary>
    public IReadOnlyDictionary<(int A, int B), float>? EdgeBoundaryT { get; set; }

    /// <summary>
    /// Dense per-cell validity (cell index = flat GridU × GridV index).
    /// True: cell valid. False: cell degenerate or empty.
    /// </summary>
    public IReadOnlyDictionary<int, bool>? CellCentreValid { get; set; }
}
