using System;

namespace Normero.Features.Acoustics.Core;

/// <summary>
/// Configuration for acoustics calculation.
/// </summary>
public class AcousticsConfiguration
{
    /// <summary>
    /// Terrain fidelity mode for ground reflection calculations.
    /// </summary>
    public TerrainFidelity TerrainMode { get; set; }
    
    /// <summary>
    /// Enable ground reflections in the calculation (legacy toggle).
    /// </summary>
    public bool EnableReflections { get; set; }
    
    /// <summary>
    /// Maximum reflection order (0 = direct only, 1+ = reflections).
    /// </summary>
    public int MaxReflectionOrder { get; set; } = 1;
    
    /// <summary>
    /// Enable diffraction around obstacles.
    /// </summary>
    public bool EnableDiffraction { get; set; } = true;
    
    /// <summary>
    /// Weather data source (Statistics table or EPW file).
    /// </summary>
    public Normero.Core.Domain.Climate.WeatherDataSource WeatherSource { get; set; }
    
    /// <summary>
    /// Path to EPW file if WeatherSource is EpwFile.
    /// </summary>
    public string? EpwFilePath { get; set; }

    /// <summary>
    /// Enable term-level debugging output.
    /// </summary>
    public bool EnableTermLevelDebugging { get; set; }
    
    /// <summary>
    /// Receiver grid spacing in meters.
    /// </summary>
    public double ReceiverGridSize { get; set; } = 5.0;
    
    /// <summary>
    /// Meteorological class name.
    /// </summary>
    public string MeteoClass { get; set; } = "Neutral";
    
    /// <summary>
    /// Simulation timestamp for temporal meteo analysis.
    /// </summary>
    public DateTime SimulationTimestamp { get; set; } = DateTime.Now;
    
    /// <summary>
    /// Enable CUDA acceleration if available.
    /// </summary>
    public bool UseCuda { get; set; } = true;
    
    /// <summary>
    /// Enable meteorological refraction effects (ray curvature from temperature/wind/humidity gradients).
    /// </summary>
    public bool EnableRefraction { get; set; } = true;
    
    /// <summary>
    /// Maximum source discretization.
    /// </summary>
    public int MaxSourceDiscretization { get; set; } = 5000; 
    
    /// <summary>
    /// LinLog parameter A.
    /// </summary>
    public float LinLogA { get; set; } = 0.05f;

    /// <summary>
    /// LinLog parameter B.
    /// </summary>
    public float LinLogB { get; set; } = 0.02f;

    /// <summary>
    /// Effective surface roughness height (meters). Default 0.05m.
    /// </summary>
    public float Z0 { get; set; } = 0.05f;
}
