using System;

namespace Normero.Features.Evolution.Handlers;

/// <summary>Request to start evolutionary optimization.</summary>
public class StartEvolutionRequest
{
    /// <summary>
    /// Only the shape of the request is defined here; no range checks on these values are made in
    /// these types.
    /// </summary>
    public int PopulationSize { get; set; }
    public int MaxGenerations { get; set; }
    public double CrossoverRate { get; set; }
    public double MutationRate { get; set; }
    public double MutationStrength { get; set; }
    public int StagnationLimit { get; set; }
    public double FitnessThreshold { get; set; }
    public int Seed { get; set; }
    /// <summary>
    /// Left null unless the sender supplies it; there is no empty-array default as on the response
    /// arrays.
    /// </summary>
    public EvolutionObjectiveDto[] Objectives { get; set; }
    public EvolutionTargetDto[] Targets { get; set; }
}

/// <summary>Response for evolution start.</summary>
public class StartEvolutionResponse
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public string Error { get; set; }
    /// <summary>Estimated seconds per genome.</summary>
    public double EstimatedPerGenomeSec { get; set; }
    /// <summary>Estimated total time in minutes.</summary>
    public int EstimatedTotalMinutes { get; set; }
    /// <summary>Number of geometric plots being optimized.</summary>
    public int PlotCount { get; set; }
}

/// <summary>Request to stop a running evolution.</summary>
public class StopEvolutionRequest { }

/// <summary>Response for evolution stop.</summary>
public class StopEvolutionResponse
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public string Error { get; set; }
}

/// <summary>Request to poll evolution progress.</summary>
public class GetEvolutionProgressRequest { }

/// <summary>Response with current evolution progress.</summary>
public class GetEvolutionProgressResponse
{
    public bool Success { get; set; }
    public int Generation { get; set; }
    public int MaxGenerations { get; set; }
    /// <summary>
    /// Defaults to empty arrays so a poll before any generation has finished still serializes
    /// arrays rather than nulls.
    /// </summary>
    public double[] BestFitness { get; set; } = Array.Empty<double>();
    /// <summary>
    /// Expected to line up index by index with BestFitness, one name per objective score.
    /// </summary>
    public string[] ObjectiveNames { get; set; } = Array.Empty<string>();
    public bool IsRunning { get; set; }
    public int ParetoFrontSize { get; set; }
    /// <summary>
    /// Scalarized aggregate of <see cref="BestFitness"/> using the configured per-objective weights.
    /// Higher is better. For Pareto/NSGA-II runs (weights all zero) the orchestrator falls back
    /// to a max-of-objectives rank so this field still reflects real progress.
    /// </summary>
    public double BestScalarFitness { get; set; }
    public int Stagnation { get; set; }
    public int EvaluatedCount { get; set; }
    public int TotalToEvaluate { get; set; }
    /// <summary>Current evolution phase: orchestrator, initializing, evaluating, sunstudy, simulation, finalizing, idle.</summary>
    public string Phase { get; set; } = "idle";
    public string Error { get; set; }
}

/// <summary>Request to get the top N decoded plans from the Pareto front.</summary>
public class GetTopPlansRequest
{
    /// <summary>
    /// Default of 5 plans when the caller leaves Count unset.
    /// </summary>
    public int Count { get; set; } = 5;
    /// <summary>How many typology rows (starting from level 1 = first non-ground floor) to include per plan.</summary>
    public int TypologyRowCount { get; set; } = 3;
}

/// <summary>Response with decoded plan previews.</summary>
public class GetTopPlansResponse
{
    public bool Success { get; set; }
    public DecodedPlanDto[] Plans { get; set; }
    public string Error { get; set; }
}

/// <summary>DTO for an evolutionary objective.</summary>
public class EvolutionObjectiveDto
{
    public string Name { get; set; }
    public string MetricKey { get; set; }
    public double TargetValue { get; set; }
    /// <summary>
    /// Defaults to 1.0 so an objective sent without a weight still counts toward the scalarized
    /// score.
    /// </summary>
    public double Weight { get; set; } = 1.0;
    public bool Maximize { get; set; } = true;
    public double Tolerance { get; set; }
}

/// <summary>DTO for an evolutionary target.</summary>
public class EvolutionTargetDto
{
    public string Id { get; set; }
    /// <summary>
    /// Free-form strings; values outside the listed ones are not rejected by this type.
    /// </summary>
    public string Shape { get; set; } // "polygon" or "disk"
    public string SubType { get; set; } // "urban", "rural"
    public string Mode { get; set; } // "preserved", "minimize", "control"
    public double Value { get; set; }
    public double PlotArea { get; set; }
    public double GfaPerUnit { get; set; }
    /// <summary>
    /// Nullable overrides: null means the sender gave no value, which is distinct from an explicit
    /// zero.
    /// </summary>
    public int? Levels { get; set; }
    public double? Coverage { get; set; }
    public double? AptWidth { get; set; }
    public int? LevelVariance { get; set; }
}

/// <summary>Decoded plan preview from a Pareto-optimal genome.</summary>
public class DecodedPlanDto
{
    public int TargetDivisions { get; set; }
    public double MinLotWidth { get; set; }
    /// <summary>
    /// Dominant geometric strategy for the 2D subdivision.
    /// Serialized as a string to keep the JS bridge language-agnostic.
    /// </summary>
    public string SubdivisionStrategy { get; set; } = "auto";
    /// <summary>
    /// Defaults to an empty array so a plan with no allocations serializes as [] rather than null.
    /// </summary>
    public double[] Allocations { get; set; } = Array.Empty<double>();
    public int TotalPlots { get; set; }
    public DecodedTypologyDto[] Typologies { get; set; } = Array.Empty<DecodedTypologyDto>();
}

/// <summary>Typology parameters decoded from a genome.</summary>
public class DecodedTypologyDto
{
    public string Shape { get; set; } = "Simple";
    public string OpeningSide { get; set; } = "longest";
    public int Levels { get; set; }
    /// <summary>Per-typology level cap (evolved, 1–rule.Levels). <c>0</c> = legacy / unset; consumers fall back to <see cref="Levels"/>.</summary>
    public int LevelVariance { get; set; }
    public int MinLevel { get; set; }
    public int MaxLevel { get; set; }
    public double AptWidth { get; set; }
    public double MinAptWidth { get; set; }
    public double MaxAptWidth { get; set; }
    public double PlotCoverage { get; set; }
    public double SetbackFront { get; set; }
    public double SetbackSide { get; set; }
    public double SetbackRear { get; set; }
    public double UnitHeight { get; set; }
    public double MaxFootprint { get; set; }
    public double RndOffset { get; set; }
    public int Seed { get; set; }
    /// <summary>
    /// Empty string rather than null when the typology has no villa subtype.
    /// </summary>
    public string VillaSubType { get; set; } = "";
    public double ColumnOffset { get; set; }
    public double GroundFloorScale { get; set; }
}
