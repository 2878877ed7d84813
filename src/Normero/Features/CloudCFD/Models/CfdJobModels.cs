/*
 * Data holders for a cloud CFD run. CfdPreviewResult carries a cell estimate, domain bounds and
 * loosely typed settings, and CfdJobState ties a project and task to a list of CfdSubTaskState
 * entries. Status values are plain strings that start as "pending", and timestamps stay nullable
 * strings, so callers do any parsing or comparison.
 */
namespace Normero.Features.CloudCFD.Models;

public sealed class CfdPreviewResult
{
    public int CellEstimate { get; set; }
    public string Info { get; set; } = "";
    /// <summary>
    /// Both bounds are three-element arrays of zeros until they are set.
    /// </summary>
    public double[] DomainMin { get; set; } = new double[3];
    public double[] DomainMax { get; set; } = new double[3];
    /// <summary>
    /// Values are object? so nested settings fit without a fixed schema.
    /// </summary>
    public Dictionary<string, object?> MeshConfig { get; set; } = new();
    public Dictionary<string, object?> Solution { get; set; } = new();
}

public sealed class CfdSubTaskState
{
    public string Name { get; set; } = "";
    public string Uid { get; set; } = "";
    public string Status { get; set; } = "pending";
    public string? Created { get; set; }
    public string? Started { get; set; }
    public string? Stopped { get; set; }
    public string? Error { get; set; }
}

public sealed class CfdProjectInfo
{
    public string Uid { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Number { get; set; }
    public string? Created { get; set; }
}

public sealed class CfdTaskInfo
{
    public string Uid { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Status { get; set; }
    public string? Created { get; set; }
    public string? MetaCells { get; set; }
    public string? MetaDirections { get; set; }
}

public sealed class CfdJobState
{
    public string ProjectUid { get; set; } = "";
    public string TaskUid { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public string TaskName { get; set; } = "";
    public string Status { get; set; } = "pending";
    public List<CfdSubTaskState> SubTasks { get; set; } = new();
    /// <summary>
    /// The three components stay zero until they are assigned.
    /// </summary>
    public double[] ShiftVector { get; set; } = new double[3];
}
