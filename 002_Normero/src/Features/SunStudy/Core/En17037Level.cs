namespace Normero.Features.SunStudy.Core;

/// <summary>
/// EN 17037 Insolation Level (NA, Minimum, Medium, High). 
/// </summary>
public enum En17037Level
{
    /// <summary>Non-Compliant.</summary>
    NonCompliant = 0,
    /// <summary>Level 1: Minimum.</summary>
    Minimum = 1,
    /// <summary>Level 2: Medium.</summary>
    Medium = 2,
    /// <summary>Level 3: High.</summary>
    High = 3
}
