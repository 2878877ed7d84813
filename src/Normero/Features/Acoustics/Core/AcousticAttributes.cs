using System.Numerics;

namespace Normero.Features.Acoustics.Core;

/// <summary>
/// Acoustic attributes applied to Systems (Roads, Rail, Scenes).
/// </summary>
public class AcousticAttributes
{
    /// <summary>
    /// Preset name.
    /// </summary>
    public string Preset { get; set; } = "DefaultRoad";
    
    /// <summary>
    /// Traffic speed in km/h.
    /// </summary>
    public double RoadSpeed { get; set; } = 50.0;
    
    /// <summary>
    /// Traffic flow in vehicles/day.
    /// </summary>
    public double RoadFlow { get; set; } = 1000.0;
    
    /// <summary>
    /// Percentage of heavy vehicles (0.0-1.0).
    /// </summary>
    public double HeavyVehicleRatio { get; set; } = 0.05;
    
    /// <summary>
    /// Acoustic absorption coefficient (0.0-1.0).
    /// </summary>
    public double AbsorptionAlpha { get; set; } = 0.1;
    
    /// <summary>
    /// Sound Transmission Loss (dB).
    /// </summary>
    public double TransmissionLoss { get; set; } = 15.0;
    
    /// <summary>
    /// Source type (Road, Rail, etc.).
    /// </summary>
    public AcousticSourceType SourceType { get; set; } = AcousticSourceType.Road;

    /// <summary>
    /// Whether this System should be evaluated as an acoustic source.
    /// </summary>
    public bool IsAcousticSource { get; set; } = true;
    
    /// <summary>
    /// Create default preset for Road.
    /// </summary>
    public static AcousticAttributes DefaultRoad() => new()
    {
        Preset = "DefaultRoad",
        SourceType = AcousticSourceType.Road,
        RoadFlow = 1000.0,
        RoadSpeed = 50.0,
        HeavyVehicleRatio = 0.05,
        AbsorptionAlpha = 0.1,
        TransmissionLoss = 15.0
    };
    
    /// <summary>
    /// Create default preset for Rail.
    /// </summary>
    public static AcousticAttributes DefaultRail() => new()
    {
        SourceType = AcousticSourceType.Rail,
        RoadFlow = 5.0,  
        RoadSpeed = 100.0
    };
}
