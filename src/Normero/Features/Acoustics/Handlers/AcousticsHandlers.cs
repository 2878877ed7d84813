using System.Collections.Generic;

namespace Normero.Features.Acoustics.Handlers;

/// <summary>
/// Request for a noise calculation run. Every list starts empty rather than null, so a caller that
/// sends no ids for a category gets an empty list.
/// </summary>
public class RunAcousticsRequest
{
    /// <summary>
    /// Never null by default; an omitted config falls back to the defaults declared on
    /// AcousticsConfig.
    /// </summary>
    public AcousticsConfig Config { get; set; } = new();
    public List<string> SurfaceObjectIds { get; set; } = new();
    public List<string> SceneObjectIds { get; set; } = new();
    public List<string> TerrainObjectIds { get; set; } = new();
    
    /// <summary>
    /// Desired grid resolution (receivers per edge). Default 20.
    /// </summary>
    public int GridResolution { get; set; } = 20;

    /// <summary>
    /// Grid spacing in meters. Default 5m.
    /// </summary>
    public double TargetSpacing { get; set; } = 5.0; 
}

/// <summary>
/// Error and Message are both optional; Success alone says whether the run went through.
/// </summary>
public class RunAcousticsResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// Calculation and display settings sent with a run request. Defaults apply to any property left
/// unset.
/// </summary>
public class AcousticsConfig
{
    /// <summary>
    /// Weather class and ground class are kept as free strings here; nothing in this type checks
    /// them against a fixed set.
    /// </summary>
    public string WeatherClass { get; set; } = "M1";
    public double WindSpeed { get; set; }
    public double WindDirection { get; set; }
    public double Temperature { get; set; } = 15.0; 
    public double Humidity { get; set; } = 70.0;
    
    /// <summary>
    /// Follows the same scale as AcousticsConfiguration.MaxReflectionOrder, where 0 is direct only
    /// and 1 or more adds reflections.
    /// </summary>
    public int ReflectionOrder { get; set; } = 1;
    public bool ShowRays { get; set; }
    public bool UseDiffraction { get; set; } = true;
    public string GroundClass { get; set; } = "hard";
    public bool UseMeteoStatistics { get; set; }
    public bool UseCuda { get; set; } = true;
    /// <summary>
    /// Double here, while AcousticsConfiguration holds LinLogA, LinLogB and Z0 as float, so copying
    /// across loses precision.
    /// </summary>
    public double LinLogA { get; set; } = 0.05;
    public double LinLogB { get; set; } = 0.02;
    public double Z0 { get; set; } = 0.05;

    /// <summary>
    /// Enable visual smoothing on the sound level mesh.
    /// </summary>
    public bool SoundMeshSmooth { get; set; } = false;

    /// <summary>
    /// Minimum dB threshold for sound level mesh. Default 30dB.
    /// </summary>
    public double SoundMinDb { get; set; } = 30.0;

    /// <summary>
    /// Maximum dB threshold for sound level mesh. Default 80dB.
    /// </summary>
    public double SoundMaxDb { get; set; } = 80.0;

    /// <summary>
    /// Show outline edges on the sound level mesh.
    /// </summary>
    public bool SoundShowEdges { get; set; } = true;

    /// <summary>
    /// Custom gradient colors for sound level mesh.
    /// </summary>
    public List<string>? GradientColors { get; set; }
}
