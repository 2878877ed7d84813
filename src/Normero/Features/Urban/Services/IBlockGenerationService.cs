/*
 * Immutable records carry one plot and its typology settings into block generation, and carry the
 * resulting breps back out; a PlotWithTypology pairs plot geometry with a TypologyParameters, and
 * a BlockGenerationResult gathers the BlockBrep entries made for one plot id.
 */
using Rhino.Geometry;

namespace Normero.Features.Urban.Services;

public record PlotWithTypology
{
    public Guid PlotId { get; init; }
    /// <summary>
    /// The default! initializer only silences nullable warnings: these properties stay null unless
    /// an object initializer sets Boundary, FrontEdge and Typology.
    /// </summary>
    public Curve Boundary { get; init; } = default!;
    public Curve FrontEdge { get; init; } = default!;
    public TypologyParameters Typology { get; init; } = default!;
    public double NearestRoadHalfWidth { get; init; }
    public double SolarOrientationScore { get; init; }
}

public record TypologyParameters
{
    public string Shape { get; init; } = "Simple";
    public double UnitHeight { get; init; } = 3.0;
    public int MinLevel { get; init; } = 2;
    public int MaxLevel { get; init; } = 4;
    public int Levels { get; init; } = 3;
    public double PlotCoverage { get; init; } = 0.6;
    public double SetbackFront { get; init; } = 3.0;
    public double SetbackSide { get; init; } = 2.0;
    public double SetbackRear { get; init; } = 3.0;
    public double? AptWidth { get; init; } = null;
    public double MinAptWidth { get; init; } = 4.0;
    public double MaxAptWidth { get; init; } = 7.0;
    public double MaxFootprint { get; init; } = 2000.0;
    public double RndOffset { get; init; }
    public string OpeningSide { get; init; } = "longest";
    public int OpeningEdgeIndex { get; init; } = -1;
    public int Seed { get; init; } = 1;
    public string VillaSubType { get; init; } = "Townhouse";
    public double ColumnOffset { get; init; }
    public double GroundFloorScale { get; init; } = 1.2;
    /// <summary>
    /// NaN compares unequal to every value, itself included, so these defaults must be tested with
    /// double.IsNaN rather than ==.
    /// </summary>
    public double SetbackSideLeft  { get; init; } = double.NaN;
    public double SetbackSideRight { get; init; } = double.NaN;
}

public record BlockBrep
{
    public Brep Brep { get; init; } = default!;
    public string UnitType { get; init; } = "";
    public int UnitIndex { get; init; }
    public int FloorNumber { get; init; }
    public int TotalFloors { get; init; }
    public double FootprintArea { get; init; }
    public Point3d Centroid { get; init; }
}

public record BlockGenerationResult
{
    public Guid PlotId { get; init; }
    public List<BlockBrep> Blocks { get; init; } = new();
    /// <summary>
    /// Success is computed on each read, not stored, so an empty Blocks list reports failure even
    /// when Error is null.
    /// </summary>
    public bool Success => Blocks.Count > 0;
    public string? Error { get; init; }
    public string? FallbackReason { get; init; }
}
