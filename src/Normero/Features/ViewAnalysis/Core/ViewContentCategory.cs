namespace Normero.Features.ViewAnalysis.Core;

/// <summary>
/// Human-visual-sensitivity categories for CGVR content classification.
/// </summary>
public enum ViewContentCategory
{
    /// <summary>Sky, clouds, open horizon.</summary>
    Sky = 0,
    /// <summary>Trees, vegetation, greenery.</summary>
    Vegetation = 1,
    /// <summary>Water bodies, rivers, lakes.</summary>
    Water = 2,
    /// <summary>Buildings, structures.</summary>
    Building = 3,
    /// <summary>Ground, pavement, terrain.</summary>
    Ground = 4,
    /// <summary>Roads, infrastructure, vehicles.</summary>
    Infrastructure = 5
}
