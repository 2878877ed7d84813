/*
 * Runs a wind CFD job in two phases: Preview shifts the input meshes to the origin, builds the
 * flow domain, the mesh config and the solution settings from the config dictionary, and caches
 * them in private fields. SubmitAsync reuses that cached state. It only calls Preview when no
 * moved meshes are cached yet. It then creates or finds the project and task on the compute
 * server, patches metadata and uploads the shifted geometry. Finally it creates a dependent chain
 * of sub-tasks: Actions, WriteSolution, Mesh, then either a single solve task or a preparation
 * step followed by parallel angle groups.
 */
using System.Text.Json;
using Normero.Features.CloudCFD.Models;
using Normero.Features.CloudCFD.Services;

namespace Normero.Features.CloudCFD.Core;

/// <summary>
/// CFD workflow: preview → submit to server.
/// </summary>
public sealed class CfdPipeline
{
    /// <summary>
    /// Config tree loaded from file and merged with any JSON overrides. ApplyUiOverrides mutates it
    /// in place, and Preview reads it again on every call.
    /// </summary>
    public Dictionary<string, object?> Cfg { get; private set; }

    private readonly Action<string> _log;
    /// <summary>
    /// Cached results of the last successful Preview, consumed by SubmitAsync. A later config
    /// change does not reach SubmitAsync until Preview is run again.
    /// </summary>
    private List<CfdMeshDict>? _movedMeshes;
    private double[]? _moveVec;
    private double[]? _domainMin;
    private double[]? _domainMax;
    private Dictionary<string, object?>? _meshJson;
    private Dictionary<string, object?>? _solution;
    private int _cellEstimate;

    /// <summary>
    /// Written into the task metadata as pipeline_version so a submitted job records which pipeline
    /// built it.
    /// </summary>
    public const string Version = "2026.04.07";

    /// <summary>
    /// A missing log callback becomes a no-op, so the rest of the class calls _log without null
    /// checks.
    /// </summary>
    public CfdPipeline(string? configPath = null, string? configOverrides = null, Action<string>? log = null)
    {
        Cfg = CfdConfig.LoadConfig(configPath);
        if (!string.IsNullOrEmpty(configOverrides))
        {
            // Malformed override JSON throws here from System.Text.Json. The JSON literal null
            // deserializes to null and is skipped, leaving the file config unchanged.
            var overrides = JsonSerializer.Deserialize<Dictionary<string, object?>>(configOverrides!);
            if (overrides is not null)
                Cfg = CfdConfig.DeepMerge(Cfg, overrides);
        }
        _log = log ?? (_ => { });
    }

    /// <summary>
    /// Each null argument leaves its setting untouched. A missing domain or solution section
    /// silently drops the related values instead of creating the section.
    /// </summary>
    public void ApplyUiOverrides(int? cellSize, int? cpus, int? directions, string? caseType, double? roughness)
    {
        var domainSec = CfdConfig.GetSection(Cfg, "domain");
        if (domainSec is not null && cellSize.HasValue)
            domainSec["cell_size"] = (double)cellSize.Value;

        var solSec = CfdConfig.GetSection(Cfg, "solution");
        if (solSec is not null)
        {
            if (cpus.HasValue) solSec["cpus"] = cpus.Value;
            if (directions.HasValue) solSec["number_of_angles"] = directions.Value;
            if (caseType is not null) solSec["case_type"] = caseType;

            // The roughness is applied only when the whole path
            // solution.boundary_conditions.MinZ.overrides already exists as nested dictionaries.
            // Otherwise it is ignored without any message.
            if (roughness.HasValue && solSec.TryGetValue("boundary_conditions", out var bc)
                && bc is Dictionary<string, object?> bcDict
                && bcDict.TryGetValue("MinZ", out var minZv) && minZv is Dictionary<string, object?> minZ
                && minZ.TryGetValue("overrides", out var ovr) && ovr is Dictionary<string, object?> ovrDict)
            {
                // The doubled braces are literal braces, so a roughness of 0.5 produces "{value
                // uniform 0.5;}". Invariant formatting keeps the decimal point regardless of the
                // machine's culture.
                ovrDict["nut"] = FormattableString.Invariant($"{{value uniform {roughness.Value};}}");
            }
        }
    }

    /// <summary>
    /// Order matters: the domain is built from the shifted meshes, the domain JSON feeds the mesh
    /// config, and the cell size from the domain section is used by both.
    /// </summary>
    public CfdPreviewResult Preview(CfdWindData windData, List<CfdMeshDict> meshes)
    {
        // Returns early without clearing or replacing any cached state from an earlier call.
        if (meshes.Count == 0)
            return new CfdPreviewResult { Info = "No geometry provided" };

        _log("Moving to origin...");
        // The shift vector is kept so that SubmitAsync can move the upload geometry by exactly the
        // same amount and it stays inside the domain.
        var (movedMeshes, moveVec, _, _) = CfdGeometry.MoveToOrigin(meshes);
        _movedMeshes = movedMeshes;
        _moveVec = moveVec;

        _log("Building CFD domain...");
        var domainCfg = CfdConfig.GetSection(Cfg, "domain") ?? new Dictionary<string, object?>();
        var (dMin, dMax, mov, estCells) = CfdDomain.BuildDomain(movedMeshes, domainCfg);
        _domainMin = dMin;
        _domainMax = dMax;
        _cellEstimate = estCells;

        var cellSize = domainCfg.TryGetValue("cell_size", out var csVal) ? Convert.ToDouble(csVal) : 20.0;
        // The pattern 'is true' matches only a boxed boolean true, so a string such as "true"
        // counts as false.
        var alignBottom = domainCfg.TryGetValue("align_bottom", out var ab) && ab is true;
        var square = domainCfg.TryGetValue("square", out var sq) && sq is true;

        var domJson = CfdDomain.DomainToJson(dMin, dMax, cellSize, mov, estCells, alignBottom, square);

        var meshCfgRaw = CfdConfig.GetSection(Cfg, "mesh") ?? new Dictionary<string, object?>();
        _meshJson = CfdMeshConfig.BuildMeshConfig(domJson, windData, meshCfgRaw, cellSize);

        var rawSol = CfdConfig.GetSection(Cfg, "solution") ?? new Dictionary<string, object?>();
        var vegSec = CfdConfig.GetSection(Cfg, "vegetation") ?? new Dictionary<string, object?>();
        var animSec = CfdConfig.GetSection(Cfg, "animation") ?? new Dictionary<string, object?>();
        _solution = CfdSolution.BuildSolution(rawSol, vegSec, animSec, windData);

        // Taking the absolute value makes the extent independent of corner order. For example, min
        // (-100,-50,0) and max (300,250,120) give "Domain 400x300x120m".
        var dx = Math.Abs(dMax[0] - dMin[0]);
        var dy = Math.Abs(dMax[1] - dMin[1]);
        var dz = Math.Abs(dMax[2] - dMin[2]);
        var solver = _solution.TryGetValue("Solver", out var sv) ? sv?.ToString() ?? "?" : "?";
        // Counts angles only when they are stored as List<object?>; any other shape reports 0.
        var nAngles = _solution.TryGetValue("Angles", out var av) && av is List<object?> angLst ? angLst.Count : 0;
        var info = $"Domain {dx:F0}x{dy:F0}x{dz:F0}m | ~{estCells:N0} cells | solver={solver} | {nAngles} angles";

        return new CfdPreviewResult
        {
            Info = info,
            CellEstimate = estCells,
            DomainMin = dMin,
            DomainMax = dMax,
            MeshConfig = _meshJson,
            Solution = _solution,
        };
    }

    /// <summary>
    /// Throws if there is no geometry, no project name, or no UID from the server for the project
    /// or the task. The returned state lists the Actions, Mesh and solve sub-tasks, but not
    /// WriteSolution.
    /// </summary>
    public async Task<CfdJobState> SubmitAsync(
        string taskName, CfdWindData windData, List<CfdMeshDict> meshes,
        ComputeApiClient client, string? projectName = null, string? comment = null,
        string? username = null, Dictionary<string, object?>? metaData = null)
    {
        // Preview runs only if nothing is cached. If Preview already ran, the cached domain and
        // configs are reused even when different windData or meshes are passed here.
        if (_movedMeshes is null)
            Preview(windData, meshes);
        // Checked again because Preview returns early, leaving the field null, when the mesh list
        // is empty.
        if (_movedMeshes is null || _movedMeshes.Count == 0)
            throw new InvalidOperationException("No geometry - cannot submit");

        var projSec = CfdConfig.GetSection(Cfg, "project") ?? new Dictionary<string, object?>();
        // An explicit projectName takes precedence over project.name from the config.
        var name = projectName ?? projSec.GetValueOrDefault("name")?.ToString() ?? "";
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException("No project name - set in config or pass projectName");
        var number = projSec.GetValueOrDefault("number")?.ToString();

        _log("[1/9] Ensuring authentication...");
        await client.EnsureValidTokenAsync();

        _log($"[2/9] Getting project '{name}'...");
        var projResult = await client.GetOrCreateProjectAsync(name, number);
        var projectUid = ComputeApiClient.ExtractUid(projResult);
        if (string.IsNullOrEmpty(projectUid))
            throw new InvalidOperationException($"Server returned no UID for project '{name}'");

        _log($"[3/9] Getting task '{taskName}'...");
        var taskResult = await client.GetOrCreateTaskAsync(projectUid, taskName, parentUid: null, comment: comment);
        var taskUid = ComputeApiClient.ExtractUid(taskResult);
        if (string.IsNullOrEmpty(taskUid))
            throw new InvalidOperationException($"Server returned no UID for task '{taskName}'");

        var user = username ?? ComputeApiClient.GetDefaultUsername();
        // Keeps only the part before the first '@', so "abc@xyz" is recorded as "abc".
        var submittedBy = user.Contains('@') ? user.Split('@')[0] : user;
        var meta = new Dictionary<string, object?>
        {
            ["submitted_by"] = submittedBy,
            ["pipeline_version"] = Version,
            ["geometry"] = $"{windData.Geometries.Count} buildings, {windData.Trees.Count} trees, {windData.Regions.Count} regions, {windData.Roughness.Count} roughness",
            ["cells"] = _cellEstimate > 0 ? $"{_cellEstimate:N0}" : "unknown",
            ["shift_vector"] = _moveVec is not null ? new List<double>(_moveVec) : new List<double> { 0, 0, 0 },
        };
        // Caller metadata is applied last and overwrites any built-in key with the same name.
        if (metaData is not null)
            foreach (var (k, v) in metaData)
                meta[k] = v;

        // A failed metadata patch is logged but does not stop the submission.
        try
        {
            await client.PatchTaskAsync(projectUid, taskUid, new Dictionary<string, object?> { ["meta_json"] = meta });
        }
        catch (Exception ex)
        {
            _log($"Warning: metadata patch failed: {ex.Message}");
        }

        _log("[4/9] Preparing configs...");
        // These fields were set by the same Preview call that filled _movedMeshes. A result that
        // is not a dictionary is replaced by an empty one.
        var meshConfigServer = CfdServerJson.ToServerJson(_meshJson!, false) as Dictionary<string, object?> ?? new();
        var solutionServer = CfdServerJson.ToServerJson(_solution!, false) as Dictionary<string, object?> ?? new();
        var subTasks = new List<CfdSubTaskState>();

        _log("[5/9] Uploading geometry...");
        // Buildings, terrain and trees all come from windData, not from the meshes argument. Each
        // one is shifted by the cached vector before upload.
        var taggedMeshes = new List<(string, CfdMeshDict)>();
        foreach (var entry in windData.Geometries)
        {
            var moved = CfdGeometry.ApplyMove(entry.Mesh, _moveVec!);
            taggedMeshes.Add((CfdLayers.SanitizeName(entry.Name), moved));
        }
        foreach (var tree in windData.Trees)
        {
            var moved = CfdGeometry.ApplyMove(tree.Mesh, _moveVec!);
            taggedMeshes.Add((CfdLayers.SanitizeName(tree.Name), moved));
        }

        // Issues are prefixed WARN: or ERROR:. Warnings are only logged, while any error aborts
        // before the upload. By then the project and task already exist on the server.
        var issues = CfdGeometry.ValidateMeshes(taggedMeshes);
        foreach (var iss in issues)
            if (iss.StartsWith("WARN:")) _log(iss);
        var errors = issues.Where(i => i.StartsWith("ERROR:")).ToList();
        if (errors.Count > 0)
            throw new InvalidOperationException($"Geometry validation failed:\n{string.Join("\n", errors)}");

        var geomStl = CfdGeometry.NamedMeshesToStlBytes(taggedMeshes);
        await client.UploadStlAsync(taskUid, geomStl, "cfdGeom");

        // buildings.json holds only geometries not flagged as terrain; trees are excluded. It is
        // uploaded only when at least one such entry exists.
        var bldMeshes = new List<(string, CfdMeshDict)>();
        foreach (var entry in windData.Geometries)
        {
            if (!entry.IsTerrain)
            {
                var moved = CfdGeometry.ApplyMove(entry.Mesh, _moveVec!);
                bldMeshes.Add((CfdLayers.SanitizeName(entry.Name), moved));
            }
        }
        if (bldMeshes.Count > 0)
        {
            _log("[5b/9] Uploading buildings.json...");
            var bldJson = CfdGeometry.BuildingsToJson(bldMeshes);
            await client.UploadJsonAsync(taskUid, bldJson, "buildings.json");
        }

        _log("[6/9] Creating Actions (write_mesh)...");
        var snappy = meshConfigServer.TryGetValue("snappyhex_mesh", out var sh) ? sh : new Dictionary<string, object?>();
        // The Actions task is a child of the main task, created with pending status. It writes the
        // mesh dictionaries that the later Mesh task runs against.
        var actionsTask = await client.GetOrCreateTaskAsync(projectUid, "Actions", taskUid,
            new Dictionary<string, object?>
            {
                ["task_type"] = "magpy",
                ["cmd"] = "cfd.io.tasks.write_mesh",
                ["case_dir"] = "foam",
                ["base_mesh"] = meshConfigServer.GetValueOrDefault("base_mesh") ?? new Dictionary<string, object?>(),
                ["snappyhex_mesh"] = snappy,
            }, status: "pending");
        var actionsUid = ComputeApiClient.ExtractUid(actionsTask);
        subTasks.Add(new CfdSubTaskState { Name = "Actions", Uid = actionsUid, Status = "pending" });

        _log("[7/9] Creating WriteSolution...");
        // WriteSolution hangs under Actions and depends on it. It is not added to subTasks.
        var writeSolTask = await client.GetOrCreateTaskAsync(projectUid, "WriteSolution", actionsUid,
            new Dictionary<string, object?>
            {
                ["task_type"] = "magpy",
                ["cmd"] = "cfd.io.tasks.write_solution",
                ["case_dir"] = "foam",
                ["solution"] = solutionServer,
            }, dependentOn: actionsUid);
        var writeSolUid = ComputeApiClient.ExtractUid(writeSolTask);

        _log("[8/9] Creating Mesh task...");
        // The cpus value is used only when it is an int[]; otherwise it defaults to {2,2,1}. The
        // product is the total process count, so {2,2,1} gives 4 and adds reconstructParMesh,
        // while {1,1,1} gives 1 and skips it.
        var cpus = _solution!.TryGetValue("cpus", out var cpuVal) && cpuVal is int[] ca ? ca : new[] { 2, 2, 1 };
        var totalParallel = 1;
        foreach (var c in cpus) totalParallel *= c;
        var meshCommands = new List<object?>
        {
            "remove_processor_directories",
            "blockMesh",
            "snappyHexMesh -overwrite"
        };
        if (totalParallel > 1)
            meshCommands.Add("reconstructParMesh -constant -mergeTol 1e-6");
        meshCommands.Add("!checkMesh -writeSets vtk");
        meshCommands.Add("foamToSurface -constant surfaceMesh.obj");

        // Mesh depends on WriteSolution, so the chain runs Actions, WriteSolution, Mesh, and then
        // the solve tasks below.
        var meshTask = await client.GetOrCreateTaskAsync(projectUid, "Mesh", taskUid,
            new Dictionary<string, object?>
            {
                ["task_type"] = "cfd",
                ["cmd"] = "pipeline",
                ["case_dir"] = "foam",
                ["commands"] = meshCommands,
                ["cpus"] = cpus.Select(c => (object?)c).ToList(),
            }, dependentOn: writeSolUid);
        var meshUid = ComputeApiClient.ExtractUid(meshTask);
        subTasks.Add(new CfdSubTaskState { Name = "Mesh", Uid = meshUid, Status = "pending" });

        var caseType = _solution.TryGetValue("CaseType", out var ct) ? ct?.ToString() ?? "VirtualWindTunnel" : "VirtualWindTunnel";
        var solver = _solution.TryGetValue("Solver", out var so) ? so?.ToString() ?? "simpleFoam" : "simpleFoam";
        var iterations = _solution.GetValueOrDefault("Iterations") ?? new Dictionary<string, object?> { ["init"] = 100 };
        // Angles are converted to doubles and sorted ascending before any grouping, so the groups
        // and their task names follow numeric order.
        var angles = _solution.TryGetValue("Angles", out var aVal) && aVal is List<object?> angLst
            ? angLst.Select(a => Convert.ToDouble(a)).OrderBy(a => a).ToList()
            : new List<double>();
        // Read from the raw config rather than the built solution, with a default of 2.
        var parallelSplits = CfdConfig.GetSection(Cfg, "solution")?.TryGetValue("parallel_splits", out var ps) == true
            ? Convert.ToInt32(ps) : 2;

        // MeshOnly is matched case-insensitively, but the VirtualWindTunnel test below is
        // case-sensitive. Other spellings therefore go to the generic solver branch.
        if (!caseType.Equals("MeshOnly", StringComparison.OrdinalIgnoreCase))
        {
            _log($"[9/9] Creating {caseType} task...");

            if (caseType == "VirtualWindTunnel")
            {
                // Caps the splits at half the angle count and at least 1. For example, 8 angles
                // with 2 splits stays at 2, while 3 angles with 4 splits drops to 1 and uses the
                // single tunnel task.
                parallelSplits = Math.Min(parallelSplits, Math.Max(1, angles.Count / 2));
                if (parallelSplits > 1 && angles.Count > 1)
                {
                    var prepareTask = await client.GetOrCreateTaskAsync(projectUid, "prepare_wind_tunnel", taskUid,
                        new Dictionary<string, object?>
                        {
                            ["task_type"] = "cfd",
                            ["cmd"] = "prepare_wind_tunnel",
                            ["case_dir"] = "foam",
                            ["cpus"] = cpus.Select(c => (object?)c).ToList(),
                        }, dependentOn: meshUid);
                    var prepareUid = ComputeApiClient.ExtractUid(prepareTask);
                    subTasks.Add(new CfdSubTaskState { Name = "prepare_wind_tunnel", Uid = prepareUid, Status = "pending" });

                    // Deals the angles round-robin. Sorted angles 0,45,90,135,180 with 2 splits
                    // give group 0 = 0,90,180 and group 1 = 45,135.
                    var groups = new List<List<double>>();
                    for (var ng = 0; ng < parallelSplits; ng++) groups.Add(new List<double>());
                    for (var ai = 0; ai < angles.Count; ai++) groups[ai % parallelSplits].Add(angles[ai]);

                    foreach (var grp in groups.Where(c => c.Count > 0))
                    {
                        // The name lists the group's angles to one decimal, such as
                        // "run_wind_tunnel - 0.0, 90.0, 180.0", so each group has its own task
                        // name.
                        var groupCmd = $"run_wind_tunnel - {string.Join(", ", grp.Select(a => $"{a:F1}"))}";
                        // Every group depends only on prepare_wind_tunnel, so the groups have no
                        // ordering between them.
                        var angleTask = await client.GetOrCreateTaskAsync(projectUid, groupCmd, taskUid,
                            new Dictionary<string, object?>
                            {
                                ["task_type"] = "cfd",
                                ["cmd"] = "run_wind_tunnel",
                                ["case_dir"] = "foam",
                                ["angles"] = grp.Cast<object?>().ToList(),
                                ["cpus"] = cpus.Select(c => (object?)c).ToList(),
                                ["iterations"] = iterations,
                                ["solver"] = solver,
                            }, dependentOn: prepareUid);
                        subTasks.Add(new CfdSubTaskState
                        {
                            Name = groupCmd, Uid = ComputeApiClient.ExtractUid(angleTask), Status = "pending"
                        });
                    }

                    _log($"Split {angles.Count} angles into {parallelSplits} groups");
                }
                else
                {
                    // With one group or a single angle, one wind_tunnel task takes all angles
                    // under the commands key and depends directly on Mesh.
                    var tunnelTask = await client.GetOrCreateTaskAsync(projectUid, caseType, taskUid,
                        new Dictionary<string, object?>
                        {
                            ["task_type"] = "cfd",
                            ["cmd"] = "wind_tunnel",
                            ["case_dir"] = "foam",
                            ["commands"] = angles.Cast<object?>().ToList(),
                            ["cpus"] = cpus.Select(c => (object?)c).ToList(),
                            ["iterations"] = iterations,
                            ["solver"] = solver,
                        }, dependentOn: meshUid);
                    subTasks.Add(new CfdSubTaskState
                    {
                        Name = caseType, Uid = ComputeApiClient.ExtractUid(tunnelTask), Status = "pending"
                    });
                }
            }
            else
            {
                // For other case types, the solver runs and then reconstructPar -noZero. These run
                // as one pipeline task that depends on Mesh.
                var solveTask = await client.GetOrCreateTaskAsync(projectUid, caseType, taskUid,
                    new Dictionary<string, object?>
                    {
                        ["task_type"] = "cfd",
                        ["cmd"] = "pipeline",
                        ["case_dir"] = "foam",
                        ["commands"] = new List<object?> { solver, "reconstructPar -noZero" },
                        ["cpus"] = cpus.Select(c => (object?)c).ToList(),
                        ["iterations"] = iterations,
                    }, dependentOn: meshUid);
                subTasks.Add(new CfdSubTaskState
                {
                    Name = caseType, Uid = ComputeApiClient.ExtractUid(solveTask), Status = "pending"
                });
            }
        }

        // The count covers Actions, Mesh, prepare_wind_tunnel when present, and each solve task,
        // but not WriteSolution.
        _log($"Done — {subTasks.Count} sub-tasks created");
        return new CfdJobState
        {
            ProjectUid = projectUid,
            TaskUid = taskUid,
            ProjectName = name,
            TaskName = taskName,
            Status = "submitted",
            SubTasks = subTasks,
            ShiftVector = _moveVec ?? new double[3],
        };
    }
}
