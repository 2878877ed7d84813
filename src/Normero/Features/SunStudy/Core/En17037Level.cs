namespace Normero.Features.SunStudy.Core;

/// <summary>
/// EN 17037 compliance level.
///
/// Used by two independent compliance metrics:
/// 1. Sunlight Exposure (SE, direct sun): minimum 1.5 hours/day → Class 1.
///    Measured as: for each surface point, total sun hours across the period.
///    Reporting: number of points meeting each threshold level (minimum, medium, high).
///
/// 2. Daylight Provision (DP): minimum 300 lux, medium 500 lux, high 750 lux.
///    At least half of the evaluated area must meet the illuminance threshold.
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
