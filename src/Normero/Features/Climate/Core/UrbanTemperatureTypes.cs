using System;

namespace Normero.Features.Climate.Core;

/// <summary>
/// Shortwave reflectance/transmittance and longwave emissivity for one surface type; MaterialIds in
/// DiscretizedScene index an array of these.
/// </summary>
public struct RadiativeMaterialData
{
    public float Rho_sw { get; set; }
    public float Tau_sw { get; set; }
    public float Epsilon_lw { get; set; }
    public uint ScatteringModel { get; set; }
    public float Tau_dir { get; set; }
    public float Tau_dif { get; set; }
}

/// <summary>
/// Material termodinâmico para balanço de energia.
/// Unidades: k_thermal [W/(m·K)], rho_cp [J/(m³·K)], h_conv [W/(m²·K)], thickness [m].
/// </summary>
public struct ThermalMaterial
{
    public float K_thermal { get; set; }       // [W/(m·K)]
    public float Rho_cp { get; set; }          // [J/(m³·K)]
    public float H_conv { get; set; }           // [W/(m²·K)]
    public float Thickness { get; set; }        // [m]
    public float Epsilon_lw { get; set; }
    public float LE_factor { get; set; }
    /// <summary>
    /// The two padding fields bring the struct to eight floats; removing them changes its size and
    /// field layout.
    /// </summary>
    public float Padding0 { get; set; }
    public float Padding1 { get; set; }
}

/// <summary>
/// Voxel de vegetação com Leaf Area Density (LAD) para atenuação solar/PAR.
/// </summary>
public struct VegetationVoxel
{
    /// <summary>
    /// Min and Max corners bound the voxel as an axis-aligned box; nothing here checks that Min is
    /// below Max.
    /// </summary>
    public float MinX { get; set; }
    public float MinY { get; set; }
    public float MinZ { get; set; }
    public float MaxX { get; set; }
    public float MaxY { get; set; }
    public float MaxZ { get; set; }
    public float LAD { get; set; }       // Leaf Area Density [m²/m³]
    public float ExtinctionCoefficient { get; set; }
    public uint MaterialId { get; set; }
}

/// <summary>
/// Defaults apply whenever a request carries no Config of its own.
/// </summary>
public class UrbanTemperatureConfig
{
    /// <summary>
    /// Máximo de iterações do solver (padrão 5).
    /// </summary>
    public int MaxSolverIterations { get; set; } = 5;

    /// <summary>
    /// Tolerância de convergência em Kelvin (padrão 0.1K).
    /// </summary>
    public double ConvergenceTolerance_K { get; set; } = 0.1;

    /// <summary>
    /// Número de raios lançados por ponto de avaliação (padrão 64).
    /// </summary>
    public int RaysPerPoint { get; set; } = 64;

    /// <summary>
    /// Offset da origem dos raios acima da superfície [m].
    /// </summary>
    public float RayOffset { get; set; } = 0.001f;
}

/// <summary>
/// Resultado da simulação de temperatura: temperaturas de superfície por patch
/// e índices de conforto térmico por sensor.
/// </summary>
public class TemperatureSolution
{
    /// <summary>Temperaturas de superfície por patch [K].</summary>
    public double[] SurfaceTemperatures_K { get; set; } = Array.Empty<double>();

    /// <summary>UTCI nos pontos sensores [°C].</summary>
    public double[] SensorUTCI_C { get; set; } = Array.Empty<double>();

    /// <summary>Tmrt nos pontos sensores [°C].</summary>
    public double[] SensorTmrt_C { get; set; } = Array.Empty<double>();

    /// <summary>PMV nos pontos sensores (adimensional, Fanger 1970).</summary>
    public double[] SensorPMV { get; set; } = Array.Empty<double>();

    /// <summary>PPD nos pontos sensores [%] (Fanger 1970).</summary>
    public double[] SensorPPD_Pct { get; set; } = Array.Empty<double>();

    /// <summary>Heat Index nos pontos sensores [°C].</summary>
    public double[] SensorHeatIndex_C { get; set; } = Array.Empty<double>();

    /// <summary>Wind Chill nos pontos sensores [°C]. Indicador de sensacao termica em frio.</summary>
    public double[] SensorWindChill_C { get; set; } = Array.Empty<double>();

    /// <summary>Humidex nos pontos sensores [°C].</summary>
    public double[] SensorHumidex_C { get; set; } = Array.Empty<double>();

    /// <summary>Número de iterações que o solver executou.</summary>
    public int IterationsPerformed { get; set; }

    /// <summary>True se o solver convergiu abaixo de ConvergenceTolerance_K.</summary>
    public bool Converged { get; set; }
}
