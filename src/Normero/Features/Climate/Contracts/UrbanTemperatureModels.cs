using System.Collections.Generic;
using Normero.Features.Climate.Core;

namespace Normero.Features.Climate.Contracts;

/// <summary>
/// Sensor coordinates arrive as three parallel lists; sensor i is (SensorPointsX[i],
/// SensorPointsY[i], SensorPointsZ[i]), so the lists are expected to have equal length.
/// </summary>
public class RunUrbanTemperatureRequest
{
    public List<string>? BuildingObjectIds { get; set; }
    public List<string>? GroundObjectIds { get; set; }
    public List<string>? VegetationObjectIds { get; set; }
    public List<string>? AnalysisSurfaceObjectIds { get; set; }
    /// <summary>
    /// Both GridSpacing and GridResolution are nullable, so either may be omitted by the caller.
    /// </summary>
    public double? GridSpacing { get; set; }
    public int? GridResolution { get; set; }
    public List<double>? SensorPointsX { get; set; }
    public List<double>? SensorPointsY { get; set; }
    public List<double>? SensorPointsZ { get; set; }

    // Entrada de controle temporal.
    public string? AnalysisTimeIso { get; set; }
    /// <summary>
    /// Only the four listed values are meaningful; anything other than "snapshot" selects the
    /// per-hour matrices in the response.
    /// </summary>
    public string? TimeScope { get; set; } // "snapshot" | "daily" | "monthly" | "range"

    public UrbanTemperatureConfig? Config { get; set; }

    /// <summary>
    /// Atividade metabólica [MET] para cálculo de índices de conforto.
    /// </summary>
    public double? Met { get; set; }

    /// <summary>
    /// Isolamento do vestuário [clo] para cálculo de índices de conforto.
    /// </summary>
    public double? Clo { get; set; }

    /// <summary>
    /// Paleta de cores para o gradiente térmico (temperatura/sensores), em hex (#RRGGBB).
    /// null = usa a paleta default.
    /// </summary>
    public List<string>? TemperatureGradientColors { get; set; }

    /// <summary>
    /// Paleta de cores para o gradiente de SVF (View Factor), em hex (#RRGGBB).
    /// null = usa a paleta default.
    /// </summary>
    public List<string>? SvfGradientColors { get; set; }
}

/// <summary>
/// Success false means Error carries the reason and the result arrays may be null.
/// </summary>
public class RunUrbanTemperatureResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }

    // Resultados
    public double[]? SurfaceTemperatures_K { get; set; }
    /// <summary>
    /// Single-hour results; multi-hour runs fill the *_by_hour matrices indexed [sensor][hour]
    /// instead.
    /// </summary>
    public double[]? SensorTmrt_C { get; set; }
    public int IterationsPerformed { get; set; }
    public bool Converged { get; set; }

    // ── Multi-hora ───────────────────────────────────────────────────────────
    // Quando TimeScope = "daily", "monthly" ou "range", as matrizes de tempo
    // são indexadas por [sensor][hora].

    /// <summary>SVF por patch [0..1].</summary>
    public double[]? PatchSVF { get; set; }

    /// <summary>UTCI em °C por sensor.</summary>
    public double[]? SensorUTCI_C { get; set; }

    /// <summary>UTCI matriz [sensor][hora]. Modo multi-hora (daily/monthly/range).</summary>
    public double[][]? SensorUTCI_by_hour { get; set; }

    /// <summary>Tmrt matriz [sensor][hora]. Modo multi-hora.</summary>
    public double[][]? SensorTmrt_by_hour { get; set; }

    /// <summary>PMV matriz [sensor][hora]. Modo multi-hora.</summary>
    public double[][]? SensorPMV_by_hour { get; set; }

    /// <summary>Índice da hora de pior UTCI por sensor.</summary>
    public int[]? WorstHourPerSensor { get; set; }

    /// <summary>Timestamps UTC ISO das horas calculadas.</summary>
    public string[]? HourlyTimestamps { get; set; }

    /// <summary>PMV nos pontos sensores (adimensional, Fanger 1970).</summary>
    public double[]? SensorPMV { get; set; }

    /// <summary>PPD nos pontos sensores [%] (Fanger 1970).</summary>
    public double[]? SensorPPD_Pct { get; set; }

    // Warning do validador de triangulos
    public string? QualityWarning { get; set; }

    // Confiança por patch [0..1].
    public double[]? PatchConfidence { get; set; }

    /// <summary>Heat Index nos pontos sensores [°C].</summary>
    public double[]? SensorHeatIndex_C { get; set; }

    /// <summary>Wind Chill nos pontos sensores [°C].</summary>
    public double[]? SensorWindChill_C { get; set; }

    /// <summary>Humidex nos pontos sensores [°C].</summary>
    public double[]? SensorHumidex_C { get; set; }
}

// ========== ViewMode Switching (Live) ==========

public class SetUrbanTemperatureVizModeRequest
{
    /// <summary>"Temperatura" ou "SVF".</summary>
    public string? Mode { get; set; }

    /// <summary>
    /// Paleta de cores para o gradiente térmico (temperatura/sensores), em hex (#RRGGBB).
    /// null = mantém a paleta atualmente aplicada.
    /// </summary>
    public List<string>? TemperatureGradientColors { get; set; }

    /// <summary>
    /// Paleta de cores para o gradiente de SVF, em hex (#RRGGBB).
    /// null = mantém a paleta atualmente aplicada.
    /// </summary>
    public List<string>? SvfGradientColors { get; set; }
}

public class SetUrbanTemperatureVizModeResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}
// ========== Live Mode ==========

public class EnableLiveUrbanTemperatureRequest
{
    public List<string>? BuildingObjectIds { get; set; }
    public List<string>? GroundObjectIds { get; set; }
    public List<string>? VegetationObjectIds { get; set; }
    public List<string>? AnalysisSurfaceObjectIds { get; set; }
    public double? GridSpacing { get; set; }
    public int? GridResolution { get; set; }
    public List<double>? SensorPointsX { get; set; }
    public List<double>? SensorPointsY { get; set; }
    public List<double>? SensorPointsZ { get; set; }

    public string? AnalysisTimeIso { get; set; }
    public string? TimeScope { get; set; }

    public UrbanTemperatureConfig? Config { get; set; }

    /// <summary>
    /// Atividade metabólica [MET] para cálculo de índices de conforto.
    /// </summary>
    public double? Met { get; set; }

    /// <summary>
    /// Isolamento do vestuário [clo] para cálculo de índices de conforto.
    /// </summary>
    public double? Clo { get; set; }

    /// <summary>
    /// Raio de invalidação em metros. Default: 200 m.
    /// </summary>
    public float InvalidationRadius { get; set; } = 200.0f;

    /// <summary>
    /// Paleta de cores para o gradiente térmico (temperatura/sensores), em hex (#RRGGBB).
    /// null = usa a paleta default.
    /// </summary>
    public List<string>? TemperatureGradientColors { get; set; }

    /// <summary>
    /// Paleta de cores para o gradiente de SVF (View Factor), em hex (#RRGGBB).
    /// null = usa a paleta default.
    /// </summary>
    public List<string>? SvfGradientColors { get; set; }
}

public class EnableLiveUrbanTemperatureResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public bool IsLiveMode { get; set; }
}

public class DisableLiveUrbanTemperatureRequest { }

public class DisableLiveUrbanTemperatureResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public bool IsLiveMode { get; set; }
}

/// <summary>
/// Every field is nullable, so an update can change only part of the live setup; Met, Clo and
/// InvalidationRadius likewise have no defaults here.
/// </summary>
public class UpdateLiveUrbanTemperatureRequest
{
    public List<string>? BuildingObjectIds { get; set; }
    public List<string>? GroundObjectIds { get; set; }
    public List<string>? VegetationObjectIds { get; set; }
    public List<string>? AnalysisSurfaceObjectIds { get; set; }
    public double? GridSpacing { get; set; }
    public int? GridResolution { get; set; }

    public string? AnalysisTimeIso { get; set; }
    public string? TimeScope { get; set; }

    public UrbanTemperatureConfig? Config { get; set; }

    public double? Met { get; set; }
    public double? Clo { get; set; }
    public float? InvalidationRadius { get; set; }

    /// <summary>
    /// Paleta de cores para o gradiente térmico (temperatura/sensores), em hex (#RRGGBB).
    /// null = usa a paleta default.
    /// </summary>
    public List<string>? TemperatureGradientColors { get; set; }

    /// <summary>
    /// Paleta de cores para o gradiente de SVF (View Factor), em hex (#RRGGBB).
    /// null = usa a paleta default.
    /// </summary>
    public List<string>? SvfGradientColors { get; set; }
}

public class UpdateLiveUrbanTemperatureResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}

public class GetUrbanTemperatureStateRequest { }

/// <summary>
/// Counts describe the last stored result and are meaningful only when HasResult is true.
/// </summary>
public class GetUrbanTemperatureStateResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public bool HasResult { get; set; }
    public int PatchCount { get; set; }
    public int SensorCount { get; set; }
}
