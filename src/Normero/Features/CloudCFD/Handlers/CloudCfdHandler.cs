/*
 * Connects the panel's CloudCFD requests to Rhino geometry, a remote compute service and the
 * viewport displays. The expected flow is: authenticate, preview, submit, then check status or
 * cancel while a CfdJobMonitor tracks the job. Results are then loaded from a case path and shown
 * as heatmaps, comfort classes, streamlines or arrows. State is shared across calls: the API
 * client from authentication, geometry cached under a fingerprint, loaded foam results with a
 * probe-to-cell map and precomputed colors, a parsed EPW, and an optional user probe surface.
 * Display handlers depend on a successful HandleLoadResultsAsync, and submit and listing depend on
 * a client holding an access token.
 */
using Normero.Core.Domain.Climate;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Services;
using Normero.Features.CloudCFD.Adapters;
using Normero.Features.CloudCFD.Core;
using Normero.Features.CloudCFD.Models;
using Normero.Features.CloudCFD.Services;
using Normero.Features.CloudCFD.Visualization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using EpwExtract = Normero.Features.Wind.Core.WindEPWExtractor;

namespace Normero.Features.CloudCFD.Handlers;

/// <summary>
/// All CloudCFD business logic: auth, preview, submit, status, cancel, config and result display.
/// </summary>
public sealed class CloudCfdHandler : IDisposable
{
    /// <summary>
    /// Link to the panel UI: the job monitor is constructed with it, and submit's pipeline log
    /// pushes each message through it.
    /// </summary>
    private readonly IBridge _bridge;
    private readonly IPanelStateManager _stateManager;
    /// <summary>
    /// Null until an authentication gets past the password lookup, then replaced on each later one.
    /// Submit, cancel and the project and task listings all go through it.
    /// </summary>
    private ComputeApiClient? _client;
    /// <summary>
    /// Holds one job at a time: each submit disposes the previous monitor, and status reads the
    /// current monitor's ActiveJob.
    /// </summary>
    private CfdJobMonitor? _jobMonitor;
    /// <summary>
    /// Rebuilt by every preview and submit, so UI overrides from one request never carry into the
    /// next.
    /// </summary>
    private CfdPipeline? _pipeline;

    // Cached read data + fingerprint of the last read geometry
    private CfdWindData? _cachedWindData;
    /// <summary>
    /// Always assigned together with _cachedWindData. Preview reuses both when the fingerprint
    /// matches, and submit and load results re-read geometry only when nothing is cached.
    /// </summary>
    private List<CfdMeshDict>? _cachedMeshes;
    /// <summary>
    /// Result of CfdGeometry.ComputeFingerprint over the meshes, compared by plain string equality.
    /// </summary>
    private string? _geometryFingerprint;

    // Loaded results state (for heatmap/comfort/streamlines/arrows)
    private CfdFoamReader.WindResultData? _loadedResults;
    /// <summary>
    /// For each probe point, in probe order, the index of the nearest foam cell centre. Comfort and
    /// arrows look up velocities through it.
    /// </summary>
    private int[]? _cellIds;
    /// <summary>
    /// Mesh whose vertices are the probe points in model coordinates. Each direction's heatmap is a
    /// copy of it, and comfort display uses it directly.
    /// </summary>
    private Rhino.Geometry.Mesh? _probeMesh;
    /// <summary>
    /// Probe positions in model coordinates, without the results' shift vector; streamlines and
    /// arrows use them as is.
    /// </summary>
    private float[][]? _probePoints;
    /// <summary>
    /// True where a probe lies inside a building volume. It is passed to arrow building.
    /// </summary>
    private bool[]? _buildingMask;
    /// <summary>
    /// Per-direction colors and magnitudes for every probe, built once per load so that switching
    /// the heatmap direction only picks an index.
    /// </summary>
    private CfdVizKernels.PrecomputedWindCache? _windCache;
    private int[]? _comfortCategories;

    // Cached EPW for comfort (avoids re-reading the file every time)
    private (double Angle, double Speed)[]? _cachedEpwHours;
    private string? _cachedEpwLocation;
    /// <summary>
    /// Path behind _cachedEpwHours; a comfort request with a different path forces a re-parse.
    /// </summary>
    private string? _cachedEpwPath;

    // User-defined probe surface (set via HandleSetProbeAsync, used instead of tagged surfaces)
    private Rhino.Geometry.Mesh? _userProbeMesh;
    /// <summary>
    /// Set only by HandleSetProbeAsync and kept across loads. When non-empty it takes priority over
    /// tagged probes and geometry vertices.
    /// </summary>
    private float[][]? _userProbePoints;

    /// <summary>Setup conduit showing the tagged CFD objects.</summary>
    private CfdSetupConduit? _setupConduit;

    /// <summary>
    /// Both dependencies are required; a null for either throws at construction.
    /// </summary>
    public CloudCfdHandler(IBridge bridge, IPanelStateManager stateManager)
    {
        _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
    }

    // ── Authentication ──────────────────────────────────────────────────

    /// <summary>Authenticate against the compute service.
    /// Checks: 1) password in the request, 2) Key Vault via kvToken, 3) stored password, 4) otherwise the UI prompts.</summary>
    public async Task<CloudCfdAuthResponse> HandleAuthAsync(CloudCfdAuthRequest req)
    {
        // The whole lookup and login run on the thread pool, so the Key Vault call, config read
        // and HTTP authentication do not block the caller.
        return await Task.Run(async () =>
        {
            try
            {
                // Without a username in the request, the default username is used for login and
                // echoed in every response.
                var username = req.Username ?? ComputeApiClient.GetDefaultUsername();
                var password = req.Password;

                // 2) Try Key Vault if no password and we have a token
                if (string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(req.KvToken))
                {
                    try
                    {
                        // Key Vault is tried only when the request has no password but carries a
                        // token. A failure is logged and the lookup falls through to the stored
                        // password.
                        password = await KeyVaultService.Instance.GetSecretAsync("ComputePassword", req.KvToken);
                        if (!string.IsNullOrEmpty(password))
                            PanelLogger.LogInfo("CloudCFD: Password retrieved from Key Vault");
                    }
                    catch (Exception ex)
                    {
                        PanelLogger.LogWarn("CloudCFD: KeyVault fetch failed: " + ex.Message);
                    }
                }

                // 3) Try stored password
                if (string.IsNullOrEmpty(password))
                    password = ComputeApiClient.GetStoredPassword();

                // 4) No password anywhere → return response so the UI can prompt for one
                if (string.IsNullOrEmpty(password))
                {
                    // Success false with a null Error and NeedsAccount false signals that no
                    // password was found anywhere. No client is created in this case, and an
                    // existing one is left as is.
                    return new CloudCfdAuthResponse
                    {
                        Success = false,
                        NeedsAccount = false,
                        Username = username,
                        Error = null
                    };
                }

                // If the config has no server section, an empty dictionary stands in, giving the
                // default URL and SSL verification on.
                var serverCfg = CfdConfig.GetSection(CfdConfig.LoadConfig(), "server") ?? new();
                // A missing url key and a null value both fall back to the built-in default
                // address.
                var url = serverCfg.TryGetValue("url", out var u) ? u?.ToString() ?? "https://203.0.113.10" : "https://203.0.113.10";
                // Only a boolean false or a JSON false turns verification off. For example, the
                // string "false" or a missing key both keep verification on.
                var verifySsl = !(serverCfg.TryGetValue("verify_ssl", out var v)
                    && (v is false || v is JsonElement { ValueKind: JsonValueKind.False }));

                // The previous client is disposed before being replaced, so re-authenticating
                // never leaves two clients open.
                _client?.Dispose();
                _client = new ComputeApiClient(url, verifySsl);

                var (success, needsAccount, error) = await _client.AuthenticateAsync(username, password);
                if (success)
                {
                    // A password is saved only after it has authenticated, so the stored-password
                    // step later retries a known good one.
                    ComputeApiClient.SavePassword(password);
                    PanelLogger.LogInfo($"CloudCFD: Authenticated as {username}");
                }

                return new CloudCfdAuthResponse
                {
                    Success = success,
                    NeedsAccount = needsAccount,
                    Username = username,
                    Error = error
                };
            }
            catch (Exception ex)
            {
                // The error response reports the default username rather than the one in the
                // request.
                PanelLogger.LogError($"CloudCFD auth error: {ex.Message}");
                return new CloudCfdAuthResponse
                {
                    Success = false,
                    Username = ComputeApiClient.GetDefaultUsername(),
                    Error = $"Authentication error: {ex.Message}"
                };
            }
        });
    }

    // ── Preview (setup + validate) ─────────────────────────────────────

    public async Task<CloudCfdPreviewResponse> HandlePreviewAsync(CloudCfdPreviewRequest req)
    {
        // Always read geometry fresh from Rhino layers so user edits are picked up
        var (freshWindData, freshMeshes, freshRoleMap, freshAttrMsg) = CfdAttributeReader.ReadCfdObjects();

        // Geometry is always re-read. Only when its fingerprint matches the last one, and both
        // caches are filled, are the earlier wind data and mesh objects kept instead of the new
        // ones. The role map and layer message always come from the new read.
        var freshFp = CfdGeometry.ComputeFingerprint(freshMeshes);

        if (freshFp == _geometryFingerprint && _cachedWindData != null && _cachedMeshes != null)
        {
            // Geometry unchanged — use cached data
            freshWindData = _cachedWindData;
            freshMeshes = _cachedMeshes;
            PanelLogger.LogInfo("CloudCFD: Geometry unchanged — using cached data");
        }
        else
        {
            // Geometry changed — update cache
            _cachedWindData = freshWindData;
            _cachedMeshes = freshMeshes;
            _geometryFingerprint = freshFp;
        }

        // Update interactive setup conduit with freshly-read geometry.
        if (req.DisableSetupConduit)
        {
            // Hide conduit but keep its content
            if (_setupConduit != null)
            {
                // Disabling only hides the conduit; the objects it holds stay for the next time it
                // is enabled.
                _setupConduit.Enabled = false;
            }
        }
        else
        {
            // The conduit is created on the first preview that wants it, then refilled with the
            // current role map on every later preview.
            if (_setupConduit == null)
                _setupConduit = new CfdSetupConduit();
            _setupConduit.SetObjects(freshRoleMap);
            _setupConduit.Enabled = true;
        }

        // Geometry reading and conduit updates above run on the calling thread. Only the pipeline
        // preview, the recommendations and the EPW parse run on the pool.
        return await Task.Run(() =>
        {
            try
            {
                // A fresh pipeline per preview that logs only to the panel log. Its config gets
                // the UI overrides without a roughness value, which submit does pass.
                _pipeline = new CfdPipeline(
                    log: msg => PanelLogger.LogInfo($"CloudCFD: {msg}"));
                _pipeline.ApplyUiOverrides(req.CellSize, req.Cpus, req.Directions, req.CaseType, null);

                // The empty-geometry check comes after the pipeline is built, so even an empty
                // scene replaces _pipeline.
                if (freshMeshes.Count == 0)
                {
                    return new CloudCfdPreviewResponse
                    {
                        Success = false,
                        Error = "No CFD geometry found. Tag objects with mirono:type (building, terrain, tree, ground).",
                        LayerMessage = freshAttrMsg,
                    };
                }

                // The preview supplies the domain bounds, the cell estimate and the info text for
                // the response. Missing bounds are treated below as all zeros, which
                // RecommendSettings turns into 2 m cells and 8 CPUs.
                var preview = _pipeline.Preview(freshWindData, freshMeshes);

                // Domain box visualization
                if (req.ShowDomainBox && preview.DomainMin != null && preview.DomainMax != null)
                {
                    // The domain box is drawn only when requested and both bounds exist; in every
                    // other case the visualization manager is cleared.
                    CfdVisualizationManager.Enable();
                    CfdVisualizationManager.SetDomainBox(preview.DomainMin, preview.DomainMax);
                }
                else
                {
                    CfdVisualizationManager.Clear();
                }

                // Recommend optimal settings based on domain size
                var (recCellSize, recCpus, recTemplate) = RecommendSettings(
                    preview.DomainMin ?? [0, 0, 0],
                    preview.DomainMax ?? [0, 0, 0],
                    freshWindData);

                // Read EPW to auto-set wind directions and speed
                string? epwLocation = null;
                // These stay null when no path is given, the file is missing or parsing fails; the
                // preview still succeeds without them.
                float? prevailingDir = null;
                float? meanSpeed = null;
                int? recDir = null;
                List<float>? epwDirs = null;
                var epwPath = req.EpwPath;
                if (!string.IsNullOrEmpty(epwPath) && File.Exists(epwPath))
                {
                    try
                    {
                        // Extract yields a dominant direction, which may be null, and a rose
                        // carrying the location and the annual mean speed.
                        var (dom, rose) = EpwExtract.Extract(epwPath);
                        epwLocation = rose.Location;
                        meanSpeed = rose.AnnualMeanSpeedMps;
                        if (dom != null)
                            prevailingDir = dom.DirectionDeg;

                        // Up to 16 significant sectors are selected, stopping at 0.8 coverage of
                        // the rose. Duplicate headings are removed and the rest sorted ascending,
                        // so the direction list is stable between runs.
                        var dirs = EpwExtract.SelectSignificantSectors(rose, maxScenarios: 16, minCoverage: 0.8f)
                                       .Select(s => s.DirectionDeg).Distinct().OrderBy(d => d).ToList();
                        // The recommended direction count is the number of distinct headings. For
                        // example, sectors at 0, 22.5, 22.5 and 45 give three.
                        epwDirs = dirs;
                        recDir = dirs.Count;

                        // Update config and pipeline with EPW-derived angles
                        var solCfg = CfdConfig.GetSection(_pipeline.Cfg, "solution");
                        if (solCfg != null)
                            solCfg["number_of_angles"] = dirs.Cast<object>().ToList();

                        PanelLogger.LogInfo($"CloudCFD: EPW '{epwLocation}' → {dirs.Count} directions, " +
                            $"prevailing {prevailingDir:F0}°, mean {meanSpeed:F1} m/s");
                    }
                    catch (Exception epwEx)
                    {
                        PanelLogger.LogWarn("CloudCFD: EPW parse failed: " + epwEx.Message);
                    }
                }

                return new CloudCfdPreviewResponse
                {
                    Success = true,
                    Info = preview.Info,
                    CellEstimate = preview.CellEstimate,
                    DomainMin = preview.DomainMin,
                    DomainMax = preview.DomainMax,
                    LayerMessage = freshAttrMsg,
                    RecommendedCellSize = recCellSize,
                    RecommendedCpus = recCpus,
                    RecommendedCaseType = recTemplate,
                    EpwLocation = epwLocation,
                    PrevailingDirectionDeg = prevailingDir,
                    MeanWindSpeedMps = meanSpeed,
                    RecommendedDirections = recDir,
                    EpwAngles = epwDirs,
                };
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"CloudCFD preview error: {ex.Message}");
                return new CloudCfdPreviewResponse { Success = false, Error = $"Preview error: {ex.Message}" };
            }
        });
    }

    // ── Submit ──────────────────────────────────────────────────────────

    public async Task<CloudCfdSubmitResponse> HandleSubmitAsync(CloudCfdSubmitRequest req)
    {
        try
        {
            // A client exists only after authentication; the token check also rejects a client
            // whose login did not succeed.
            if (_client == null || string.IsNullOrEmpty(_client.AccessToken))
                return new CloudCfdSubmitResponse { Success = false, Error = "Not authenticated. Please login first." };

            if (string.IsNullOrEmpty(req.TaskName))
                return new CloudCfdSubmitResponse { Success = false, Error = "Task name is required." };

            // Besides the panel log, each pipeline message is pushed to the panel as
            // "cloudcfd-progress", so the UI sees progress while the job is sent.
            _pipeline = new CfdPipeline(
                log: msg => { PanelLogger.LogInfo($"CloudCFD: {msg}"); _bridge.SendMessageAsync("cloudcfd-progress", new { message = msg }); });
            // Unlike preview, the roughness override is applied here.
            _pipeline.ApplyUiOverrides(req.CellSize, req.Cpus, req.Directions, req.CaseType, req.Roughness);

            // Read EPW directions and set in pipeline config
            var epwPath = req.EpwPath;
            // Uses the same sector selection as preview, so the submitted config carries the EPW
            // headings even if preview was skipped or used another file. An empty selection or a
            // parse failure leaves the configured angles untouched.
            if (!string.IsNullOrEmpty(epwPath) && File.Exists(epwPath))
            {
                try
                {
                    var (dom, rose) = EpwExtract.Extract(epwPath);
                    var epwDirs = EpwExtract.SelectSignificantSectors(rose, maxScenarios: 16, minCoverage: 0.8f)
                                      .Select(s => s.DirectionDeg).Distinct().OrderBy(d => d).ToList();
                    if (epwDirs.Count > 0)
                    {
                        var solCfg = CfdConfig.GetSection(_pipeline.Cfg, "solution");
                        if (solCfg != null)
                        {
                            solCfg["number_of_angles"] = epwDirs.Cast<object>().ToList();
                            PanelLogger.LogInfo($"CloudCFD: EPW → {epwDirs.Count} directions: [{string.Join(", ", epwDirs.Select(d => $"{d:F0}°"))}]");
                        }
                    }
                }
                catch (Exception epwEx)
                {
                    PanelLogger.LogWarn("CloudCFD: EPW parse failed for submit: " + epwEx.Message);
                }
            }

            // Use the server project name for traceability
            if (!string.IsNullOrEmpty(req.ProjectName))
            {
                // The project name goes into the pipeline config only when the request has one;
                // otherwise the config's own name stays.
                var projCfg = CfdConfig.GetSection(_pipeline.Cfg, "project");
                if (projCfg != null) projCfg["name"] = req.ProjectName;
            }

            // Reuse cached geometry from preview; otherwise re-read
            if (_cachedWindData == null || _cachedMeshes == null)
            {
                // Geometry is re-read only when nothing is cached. Otherwise the meshes cached by
                // the last preview or load are submitted, even if the scene has changed since.
                var (submitWindData, submitMeshes, _, _) = CfdAttributeReader.ReadCfdObjects();
                var submitFp = CfdGeometry.ComputeFingerprint(submitMeshes);
                if (submitFp != _geometryFingerprint || _cachedWindData == null)
                {
                    _cachedWindData = submitWindData;
                    _cachedMeshes = submitMeshes;
                    _geometryFingerprint = submitFp;
                }
            }

            // An empty or missing mesh list fails here, before anything is sent to the server.
            List<CfdMeshDict>? meshesToSubmit = _cachedMeshes;
            if (meshesToSubmit == null || meshesToSubmit.Count == 0)
                return new CloudCfdSubmitResponse { Success = false, Error = "No wind geometry found in Rhino layers." };

            // The returned job carries the sub-tasks that the new monitor tracks and that status
            // later reports.
            var job = await _pipeline.SubmitAsync(
                req.TaskName, _cachedWindData!, meshesToSubmit, _client,
                projectName: req.ProjectName,
                comment: req.Comment);

            // Start monitoring the sub-tasks in background
            _jobMonitor?.Dispose();
            // The monitor from an earlier submit is disposed just above, so only the latest job is
            // polled and reported by status.
            _jobMonitor = new CfdJobMonitor(_bridge, _client);
            _jobMonitor.StartMonitoring(job);

            PanelLogger.LogInfo($"CloudCFD: Submitted '{req.TaskName}' with {job.SubTasks.Count} sub-tasks");

            return new CloudCfdSubmitResponse { Success = true, Job = job };
        }
        catch (Exception ex)
        {
            PanelLogger.LogError($"CloudCFD submit error: {ex.Message}");
            return new CloudCfdSubmitResponse { Success = false, Error = $"Submit error: {ex.Message}" };
        }
    }

    // ── Status ──────────────────────────────────────────────────────────

    public Task<CloudCfdStatusResponse> HandleStatusAsync(CloudCfdStatusRequest req)
    {
        // Status comes from the monitor's in-memory job, not from the server; with no monitor or
        // no active job the response says "No active job".
        var job = _jobMonitor?.ActiveJob;
        return Task.FromResult(new CloudCfdStatusResponse
        {
            Success = job != null,
            Job = job,
            Error = job == null ? "No active job" : null
        });
    }

    // ── Cancel ──────────────────────────────────────────────────────────

    public async Task<CloudCfdCancelResponse> HandleCancelAsync(CloudCfdCancelRequest req)
    {
        try
        {
            if (_client == null)
                return new CloudCfdCancelResponse { Success = false, Error = "Not connected" };

            // Monitoring stops only after the server call returns. If the cancel throws, the
            // monitor keeps polling and the error message is returned.
            await _client.CancelTaskAsync(req.ProjectUid, req.TaskUid);
            _jobMonitor?.StopMonitoring();

            PanelLogger.LogInfo($"CloudCFD: Cancelled task {req.TaskUid}");
            return new CloudCfdCancelResponse { Success = true };
        }
        catch (Exception ex)
        {
            return new CloudCfdCancelResponse { Success = false, Error = ex.Message };
        }
    }

    // ── Config ──────────────────────────────────────────────────────────

    public Task<CloudCfdConfigResponse> HandleConfigAsync(CloudCfdConfigRequest req)
    {
        try
        {
            // A config is loaded for each request and overrides are merged into it. The merged
            // result is only serialized into the response; no handler field or pipeline changes.
            var cfg = CfdConfig.LoadConfig();

            if (!string.IsNullOrEmpty(req.ConfigOverrides))
            {
                // Overrides must be a JSON object; malformed JSON throws and comes back as the
                // error message.
                var overrides = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(req.ConfigOverrides);
                if (overrides != null) cfg = CfdConfig.DeepMerge(cfg, overrides);
            }

            var json = System.Text.Json.JsonSerializer.Serialize(cfg, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            return Task.FromResult(new CloudCfdConfigResponse { Success = true, Config = json });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new CloudCfdConfigResponse { Success = false, Error = ex.Message });
        }
    }

    // ── Private helpers ────────────────────────────────────────────────

    /// <summary>Compute recommended CFD settings based on domain dimensions.</summary>
    private static (int cellSize, int cpus, string template) RecommendSettings(
        double[] domainMin, double[] domainMax, CfdWindData windData)
    {
        // Extents use absolute differences, so swapped bounds still give positive sizes. The
        // largest extent picks the cell size and the box volume picks the CPU count.
        double dx = Math.Abs(domainMax[0] - domainMin[0]);
        double dy = Math.Abs(domainMax[1] - domainMin[1]);
        double dz = Math.Abs(domainMax[2] - domainMin[2]);
        double maxExtent = Math.Max(dx, Math.Max(dy, dz));

        // Target 2m resolution for very small, 5m for small, 10m for medium, 20m for large
        int targetCellSize = maxExtent switch
        {
            < 100 => 2,    // very small domain → very fine (2m)
            < 300 => 5,    // small → fine
            < 800 => 10,   // medium → medium
            _     => 20    // large → coarse
        };

        // Estimate total cells at that size
        double volume = dx * dy * dz;
        // Example: a 250×200×60 m domain has largest extent 250, so 5 m cells; its volume of
        // 3,000,000 over 125 per cell gives 24,000 cells and 8 CPUs. A 600×600×150 domain gives 10
        // m cells, 54,000 cells and 16 CPUs. All-zero bounds give 2 m cells, 0 cells and 8 CPUs.
        double cellVolume = targetCellSize * targetCellSize * targetCellSize;
        long estimatedCells = cellVolume > 0 ? (long)(volume / cellVolume) : 100000L;

        // Scale cores based on cell count
        int recCpus = estimatedCells switch
        {
            < 50000L => 8,
            < 200000L => 16,
            < 1000000L => 36,
            < 5000000L => 64,
            _ => 96
        };

        string recTemplate = "VirtualWindTunnel";
        if (windData.Trees.Count > 0)
            recTemplate = "VirtualWindTunnel";
        else
            recTemplate = "VirtualWindTunnel";

        return (targetCellSize, recCpus, recTemplate);
    }

    /// <summary>Convert CfdMeshDicts to a single Rhino Mesh.</summary>
    private static Rhino.Geometry.Mesh CfdMeshDictToRhinoMesh(IEnumerable<CfdMeshDict> sources)
    {
        // Each source is built as its own mesh and then appended, so face indices stay local to
        // that source's vertex list. Three-index faces become triangles and faces with four or
        // more indices use their first four; shorter ones are dropped. An empty input gives an
        // empty mesh.
        var combined = new Rhino.Geometry.Mesh();
        foreach (var src in sources)
        {
            var m = new Rhino.Geometry.Mesh();
            foreach (var v in src.Vertices) m.Vertices.Add(v[0], v[1], v[2]);
            foreach (var f in src.Faces)
            {
                if (f.Length == 3) m.Faces.AddFace(f[0], f[1], f[2]);
                else if (f.Length >= 4) m.Faces.AddFace(f[0], f[1], f[2], f[3]);
            }
            combined.Append(m);
        }
        // Quads are split so every face is a triangle before normals are computed.
        combined.Faces.ConvertQuadsToTriangles();
        combined.Normals.ComputeNormals();
        return combined;
    }

    /// <summary>Extract vertex positions from a Rhino Mesh as float[][].</summary>
    private static float[][] ExtractVertexPositions(Rhino.Geometry.Mesh mesh)
    {
        // Output order follows the mesh vertex order, so probe i is vertex i of the probe mesh;
        // the per-direction coloring depends on this.
        var result = new float[mesh.Vertices.Count][];
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            var v = mesh.Vertices[i];
            result[i] = new float[] { (float)v.X, (float)v.Y, (float)v.Z };
        }
        return result;
    }

    // ── Set Probe ──────────────────────────────────────────────────────────

    /// <summary>Set a custom probe surface from Rhino objects (given ids, tagged probes or selection).
    /// Surfaces are converted to grid meshes at the requested resolution.</summary>
    public Task<CloudCfdSetProbeResponse> HandleSetProbeAsync(CloudCfdSetProbeRequest req)
    {
        try
        {
            // With no document open, an error response is returned.
            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc == null)
                return Task.FromResult(new CloudCfdSetProbeResponse { Success = false, Error = "No active document" });

            var meshes = new List<Rhino.Geometry.Mesh>();
            int objCount = 0;
            string source = "selection";

            // Sources are tried in order: explicit ids, then tagged probes, then the current
            // selection. Ids that fail to parse or match no object are skipped without being
            // counted.
            if (req.ObjectIds != null && req.ObjectIds.Length > 0)
            {
                source = "group";
                foreach (var idStr in req.ObjectIds)
                {
                    if (Guid.TryParse(idStr, out var id))
                    {
                        var ro = doc.Objects.FindId(id);
                        if (ro != null) { objCount++; CollectProbeGeometry(ro.Geometry, meshes, req.Resolution); }
                    }
                }
            }
            else if (req.UseTagged)
            {
                source = "mirono:type=probe";
                foreach (var ro in doc.Objects)
                {
                    // Only visible objects whose type user string maps to the Probe role are used.
                    if (ro.Visible && CfdAttributeReader.GetRole(ro.Attributes.GetUserString("mirono:type")) == CfdAttributeReader.CfdRole.Probe)
                    { objCount++; CollectProbeGeometry(ro.Geometry, meshes, req.Resolution); }
                }
            }
            else
            {
                source = "selection";
                var selected = doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false);
                foreach (var ro in selected)
                { objCount++; CollectProbeGeometry(ro.Geometry, meshes, req.Resolution); }
            }

            if (meshes.Count == 0)
            {
                // The message depends on the source: the tagged search found nothing, no objects
                // were found at all, or objects were found but none yielded a mesh.
                var msg = source == "mirono:type=probe"
                    ? "No objects with mirono:type='probe' found. Tag surfaces or select manually."
                    : (objCount == 0 ? "No objects found. Select surfaces/meshes in Rhino, tag with mirono:type='probe', or use groups." : "Could not convert selected objects to probe mesh.");
                return Task.FromResult(new CloudCfdSetProbeResponse { Success = false, Error = msg });
            }

            // All collected meshes are merged and triangulated into one probe mesh, and its
            // vertices become the probe points in the same order.
            var combined = new Rhino.Geometry.Mesh();
            foreach (var m in meshes) combined.Append(m);
            combined.Faces.ConvertQuadsToTriangles();
            combined.Normals.ComputeNormals();

            var points = new float[combined.Vertices.Count][];
            for (int i = 0; i < combined.Vertices.Count; i++)
            {
                var pt = combined.Vertices[i];
                points[i] = [(float)pt.X, (float)pt.Y, (float)pt.Z];
            }

            // The surface is only stored here. It takes effect at the next HandleLoadResultsAsync,
            // which prefers it over tagged probes.
            _userProbeMesh = combined;
            _userProbePoints = points;

            PanelLogger.LogInfo($"CloudCFD: Probe set via {source} — {points.Length} points from {objCount} object(s)");

            return Task.FromResult(new CloudCfdSetProbeResponse
            {
                Success = true,
                ProbeCount = points.Length,
                ObjectCount = objCount,
            });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new CloudCfdSetProbeResponse { Success = false, Error = ex.Message });
        }
    }

    /// <summary>Collect probe geometry: meshes as-is, surfaces converted to grid meshes.</summary>
    private static void CollectProbeGeometry(
        Rhino.Geometry.GeometryBase geo,
        List<Rhino.Geometry.Mesh> meshes,
        double resolution)
    {
        // Meshes are duplicated, so later merging never touches the document's object. Surfaces
        // become grid meshes, each Brep face is gridded on its own, and other geometry types add
        // nothing.
        if (geo is Rhino.Geometry.Mesh mesh)
        {
            meshes.Add(mesh.DuplicateMesh());
        }
        else if (geo is Rhino.Geometry.Surface srf)
        {
            var gridMesh = SurfaceToGridMesh(srf, resolution);
            if (gridMesh != null) meshes.Add(gridMesh);
        }
        else if (geo is Rhino.Geometry.Brep brep)
        {
            foreach (var face in brep.Faces)
            {
                var gridMesh = SurfaceToGridMesh(face, resolution);
                if (gridMesh != null) meshes.Add(gridMesh);
            }
        }
        else if (geo is Rhino.Geometry.Extrusion extr)
        {
            var eBrep = extr.ToBrep(true);
            if (eBrep != null)
                foreach (var face in eBrep.Faces)
                {
                    var gridMesh = SurfaceToGridMesh(face, resolution);
                    if (gridMesh != null) meshes.Add(gridMesh);
                }
        }
    }

    /// <summary>Convert a surface to a grid mesh for wind probing.
    /// Uses UV domain sampling so only actual surface area is covered — no empty bbox space.
    /// Spacing is the requested resolution, at least 0.5.</summary>
    private static Rhino.Geometry.Mesh? SurfaceToGridMesh(
        Rhino.Geometry.Surface srf,
        double resolution)
    {
        // UV domain
        var uDomain = srf.Domain(0);
        var vDomain = srf.Domain(1);

        // Bounding box for grid count estimation
        var srfBbox = srf.GetBoundingBox(false);
        // Grid counts come from the world X and Y extents of the bounding box, while sampling is
        // even in UV, so a stretched parameterization gives spacing that differs from the
        // requested value. Only the plan extent is checked: a surface under 0.01 across in XY is
        // skipped even if it is tall.
        double dx = srfBbox.Max.X - srfBbox.Min.X;
        double dy = srfBbox.Max.Y - srfBbox.Min.Y;

        // Skip zero-area surfaces
        if (Math.Sqrt(dx * dx + dy * dy) < 0.01) return null;

        // Target spacing from probe setting, converted to grid counts
        double spacing = Math.Max(0.5, resolution);
        // Example: a 20×10 surface at resolution 2 gives nx 11 and ny 6, which is 66 samples. A
        // resolution of 0.1 is raised to 0.5, giving 41×21. Counts are capped at 500 and never
        // fall below 2, so the divisions by nx−1 and ny−1 are safe. A wall with no Y extent still
        // gets ny 2, which is only two rows along v whatever its height.
        int nx = Math.Max(2, Math.Min(500, (int)(dx / spacing) + 1));
        int ny = Math.Max(2, Math.Min(500, (int)(dy / spacing) + 1));

        // Build grid sampling UV domain — all points are ON the surface by construction
        var mesh = new Rhino.Geometry.Mesh();
        // For a Brep face, each sample records whether its UV point lies on the trimmed face; on a
        // plain surface every sample counts as inside.
        var brepFace = srf as Rhino.Geometry.BrepFace;
        var inside = new bool[nx * ny];
        for (int j = 0; j < ny; j++)
        {
            // ParameterAt maps 0..1 across the domain, so the first and last rows and columns land
            // exactly on the domain ends.
            double v = vDomain.ParameterAt((double)j / (ny - 1));
            for (int i = 0; i < nx; i++)
            {
                double u = uDomain.ParameterAt((double)i / (nx - 1));
                var pt = srf.PointAt(u, v);
                mesh.Vertices.Add(pt);
                inside[j * nx + i] = brepFace == null
                    || brepFace.IsPointOnFace(u, v) != Rhino.Geometry.PointFaceRelation.Exterior;
            }
        }

        // Triangulate
        for (int j = 0; j < ny - 1; j++)
        {
            for (int i = 0; i < nx - 1; i++)
            {
                // Quad corners go (i,j), (i+1,j), (i+1,j+1), (i,j+1) in UV. For example, with nx
                // 11, cell (0,0) uses vertices 0, 1, 12 and 11. A quad is kept only if all four
                // corners are inside, so cells crossing a trim edge are dropped.
                int a = j * nx + i;
                int b = a + 1;
                int c = (j + 1) * nx + i + 1;
                int d = (j + 1) * nx + i;
                if (!inside[a] || !inside[b] || !inside[c] || !inside[d]) continue;
                mesh.Faces.AddFace(a, b, c, d);
            }
        }

        // Vertices outside the trimmed face are left unused by any quad and removed here.
        mesh.Compact();
        // A face lying wholly outside its trim, or with too few inside samples to form a whole
        // quad, yields null, and the caller skips it.
        if (mesh.Faces.Count == 0) return null;

        // Normals are computed after compaction, so only the vertices still in use get them.
        mesh.Normals.ComputeNormals();
        return mesh;
    }

    // ── Load Results ────────────────────────────────────────────────────

    public async Task<CloudCfdLoadResultsResponse> HandleLoadResultsAsync(CloudCfdLoadResultsRequest req)
    {
        // Ensure network share is mapped before reading UNC paths
        try
        {
            // The cluster share is mapped to Z: first so case paths on it can be read. A mapping
            // failure is only logged and loading still goes ahead.
            await NetworkShareService.Instance.EnsureClusterMappedAsync("Z:", req.KvToken);
        }
        catch (Exception netEx)
        {
            PanelLogger.LogWarn("CloudCFD: Network share mapping failed: " + netEx.Message);
        }

        // Read geometry from Rhino layers if not cached yet
        if (_cachedWindData == null)
        {
            // Geometry is read only when nothing is cached; cached geometry from a preview or
            // submit is used otherwise. This read sits outside the try below.
            var (loadWindData, loadMeshes, _, _) = CfdAttributeReader.ReadCfdObjects();
            _cachedWindData = loadWindData;
            _cachedMeshes = loadMeshes;
        }

        return await Task.Run(() =>
        {
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                PanelLogger.LogInfo($"CloudCFD: Loading results from {req.CasePath}");

                // The foam case is read for up to MaxDirections directions. It supplies cell
                // centres, per-direction velocities, angles and the shift vector used below.
                _loadedResults = CfdFoamReader.LoadWindData(
                    req.CasePath, req.MaxDirections,
                    log: msg => PanelLogger.LogInfo($"CloudCFD: {msg}"));

                PanelLogger.LogInfo($"CloudCFD: Foam data loaded in {sw.ElapsedMilliseconds}ms");

                // Build probe mesh and points
                if (_cachedMeshes == null || _cachedMeshes.Count == 0)
                    return new CloudCfdLoadResultsResponse { Success = false, Error = "No CFD geometry found. Tag objects with mirono:type." };

                // Use user probe surface if set, else tagged probe surfaces, else fallback to geometry vertices
                if (_userProbePoints != null && _userProbePoints.Length > 0)
                {
                    // A user probe surface wins; its mesh and points were built together, so their
                    // indices match.
                    _probePoints = _userProbePoints;
                    _probeMesh = _userProbeMesh;
                    PanelLogger.LogInfo($"CloudCFD: Using user probe surface ({_probePoints.Length} points)");
                }
                else if (_cachedWindData != null && _cachedWindData.Probes.Count > 0)
                {
                    // Tagged probe meshes are merged, and their vertices become the probe points.
                    _probeMesh = CfdMeshDictToRhinoMesh(_cachedWindData.Probes.Select(p => p.Mesh));
                    _probePoints = ExtractVertexPositions(_probeMesh);
                    PanelLogger.LogInfo($"CloudCFD: Using {_cachedWindData.Probes.Count} tagged probe surface(s) ({_probePoints.Length} points)");
                }
                else
                {
                    // Without any probe surface, every vertex of the tagged CFD geometry becomes a
                    // probe, so results appear on the buildings and terrain themselves.
                    _probeMesh = CfdMeshDictToRhinoMesh(_cachedMeshes);
                    _probePoints = ExtractVertexPositions(_probeMesh);
                    PanelLogger.LogInfo($"CloudCFD: Using geometry vertices as probes ({_probePoints.Length} points)");
                }

                // Offset probe points by WindField shift so they align with foam cell centers
                var shift = _loadedResults.ShiftVector;
                // The probe points stay in model coordinates; only this copy is moved into the
                // foam frame. For example, a probe at (10, 5, 1.5) with shift (100, 200, 0) is
                // searched at (110, 205, 1.5).
                var offsetProbes = new float[_probePoints.Length][];
                for (int p = 0; p < _probePoints.Length; p++)
                    offsetProbes[p] = new[] {
                        _probePoints[p][0] + shift[0],
                        _probePoints[p][1] + shift[1],
                        _probePoints[p][2] + shift[2]
                    };

                // Find nearest cells
                sw.Restart();
                PanelLogger.LogInfo($"CloudCFD: KD-tree nearest cells ({_probePoints.Length} probes, {_loadedResults.NCells} cells)...");
                // One nearest-cell index per probe, in probe order; every later per-probe velocity
                // lookup goes through this array.
                _cellIds = CfdVizKernels.FindNearestCells(_loadedResults.CellCenters, offsetProbes);
                PanelLogger.LogInfo($"CloudCFD: KD-tree done in {sw.ElapsedMilliseconds}ms");

                // Compute building mask
                bool[]? buildingMask = null;
                if (_cachedWindData != null)
                {
                    // Every non-terrain geometry counts as a building volume, with its bounding
                    // box and vertices shifted into the foam frame to match the offset probes.
                    var buildings = new List<CfdVizKernels.BuildingVolume>();
                    foreach (var geo in _cachedWindData.Geometries)
                    {
                        if (geo.IsTerrain) continue;
                        var (gMin, gMax) = CfdGeometry.Bbox(geo.Mesh);
                        buildings.Add(new CfdVizKernels.BuildingVolume
                        {
                            Min = new[] { shift[0] + (float)gMin[0], shift[1] + (float)gMin[1], shift[2] + (float)gMin[2] },
                            Max = new[] { shift[0] + (float)gMax[0], shift[1] + (float)gMax[1], shift[2] + (float)gMax[2] },
                            Vertices = geo.Mesh.Vertices.Select(v => new[] { shift[0] + v[0], shift[1] + v[1], shift[2] + v[2] }).ToArray(),
                            Faces = geo.Mesh.Faces
                        });
                    }

                    if (buildings.Count > 0)
                    {
                        sw.Restart();
                        PanelLogger.LogInfo($"CloudCFD: Computing building mask ({buildings.Count} buildings)...");
                        // The mask marks probes that fall inside a building volume; it feeds the
                        // direction precompute here.
                        buildingMask = CfdVizKernels.ComputeBuildingMask(offsetProbes, buildings);
                        _buildingMask = buildingMask;
                        int masked = buildingMask.Count(m => m);
                        PanelLogger.LogInfo($"CloudCFD: Building mask done in {sw.ElapsedMilliseconds}ms — {masked} probes masked");
                    }
                }

                // Precompute all direction heatmaps for instant switching
                sw.Restart();
                PanelLogger.LogInfo($"CloudCFD: Precomputing {_loadedResults.NDirections} direction heatmaps...");
                // Colors and magnitudes for all directions are computed once here; the heatmap
                // handler later only selects an index.
                _windCache = CfdVizKernels.PrecomputeAllDirections(
                    _loadedResults.Utrans, _cellIds,
                    buildingMask: buildingMask);
                PanelLogger.LogInfo($"CloudCFD: Precomputed in {sw.ElapsedMilliseconds}ms");

                sw.Restart();

                // Build colored meshes for all directions from the probe mesh.
                if (_probeMesh == null)
                    _probeMesh = CfdMeshDictToRhinoMesh(new List<CfdMeshDict> { new() { Vertices = _probePoints } });

                // One colored mesh and one magnitude array per direction, index-aligned with the
                // result angles.
                var coloredMeshes = new Rhino.Geometry.Mesh[_loadedResults.NDirections];
                var magnitudeArrays = new float[_loadedResults.NDirections][];
                for (int dir = 0; dir < _loadedResults.NDirections; dir++)
                {
                    var cm = _probeMesh.DuplicateMesh();
                    cm.VertexColors.CreateMonotoneMesh(System.Drawing.Color.White);
                    var colors = _windCache.AllColors[dir];
                    // Each copy starts white, then vertex i takes probe i's color from the flat
                    // byte array at 3i, 3i+1 and 3i+2. Only the first min(vertices, probes)
                    // vertices are painted, so any extra vertices stay white.
                    int nApply = Math.Min(cm.Vertices.Count, _windCache.NProbes);
                    for (int i = 0; i < nApply; i++)
                        cm.VertexColors[i] = System.Drawing.Color.FromArgb(colors[i * 3], colors[i * 3 + 1], colors[i * 3 + 2]);
                    coloredMeshes[dir] = cm;
                    magnitudeArrays[dir] = _windCache.AllMagnitudes[dir];
                }

                PanelLogger.LogInfo($"CloudCFD: Built {coloredMeshes.Length} colored meshes in {sw.ElapsedMilliseconds}ms");

                // The manager gets the meshes for every direction and shows direction 0 first; the
                // response gives the UI the counts and angles for its direction list.
                CfdVisualizationManager.SetPrecomputedDirectionMeshes(coloredMeshes, magnitudeArrays);
                CfdVisualizationManager.Enable();
                CfdVisualizationManager.ShowDirection(0);

                return new CloudCfdLoadResultsResponse
                {
                    Success = true,
                    NCells = _loadedResults.NCells,
                    NDirections = _loadedResults.NDirections,
                    Angles = _loadedResults.Angles
                };
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"CloudCFD load results error: {ex.Message}");
                return new CloudCfdLoadResultsResponse { Success = false, Error = ex.Message };
            }
        });
    }

    // ── Show Heatmap ──────────────────────────────────────────────────

    public Task<CloudCfdShowHeatmapResponse> HandleShowHeatmapAsync(CloudCfdShowHeatmapRequest req)
    {
        try
        {
            // Reads only the cache built by a successful load.
            if (_windCache == null)
                return Task.FromResult(new CloudCfdShowHeatmapResponse { Success = false, Error = "No results loaded" });

            // An out-of-range index is clamped; for example, 12 with 8 directions shows direction
            // 7.
            int dirIdx = Math.Clamp(req.DirectionIndex, 0, _windCache.NDirections - 1);

            CfdVisualizationManager.ShowDirection(dirIdx);

            // Max and mean are taken over every entry of the cached magnitudes for that direction;
            // an empty array gives a mean of 0.
            var mags = _windCache.AllMagnitudes[dirIdx];
            float maxVel = 0, meanVel = 0;
            for (int i = 0; i < mags.Length; i++) { if (mags[i] > maxVel) maxVel = mags[i]; meanVel += mags[i]; }

            return Task.FromResult(new CloudCfdShowHeatmapResponse
            {
                Success = true,
                MaxVelocity = maxVel,
                MeanVelocity = mags.Length > 0 ? meanVel / mags.Length : 0,
            });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new CloudCfdShowHeatmapResponse { Success = false, Error = ex.Message });
        }
    }

    // ── Show Comfort ──────────────────────────────────────────────────

    public async Task<CloudCfdShowComfortResponse> HandleShowComfortAsync(CloudCfdShowComfortRequest req)
    {
        return await Task.Run(() =>
        {
            try
            {
                // Depends on results, cell ids and the probe mesh from a load.
                if (_loadedResults == null || _cellIds == null || _probeMesh == null)
                    return new CloudCfdShowComfortResponse { Success = false, Error = "No results loaded" };

                // EPW path comes from the request
                var epwPath = req.EpwPath;
                if (string.IsNullOrEmpty(epwPath) || !File.Exists(epwPath))
                    return new CloudCfdShowComfortResponse
                    {
                        Success = false,
                        Error = "No EPW file selected. Set your location in the Climate panel first."
                    };

                // Cache EPW parse
                if (_cachedEpwHours == null || _cachedEpwPath != epwPath)
                {
                    // Parsed hours are reused until a different path arrives, so a file edited in
                    // place under the same path is not re-read. A file without hourly data returns
                    // before the cache is touched.
                    PanelLogger.LogInfo($"CloudCFD: Loading EPW for comfort: {epwPath}");
                    var reader = new EPWReader();
                    var epw = reader.LoadFile(epwPath);
                    if (epw.HourlyData == null || epw.HourlyData.Count == 0)
                        return new CloudCfdShowComfortResponse { Success = false, Error = "EPW file has no hourly data" };
                    // Only the wind direction and speed of each hour are kept, in file order.
                    _cachedEpwHours = epw.HourlyData.Select(h => (h.WindDirection, h.WindSpeed)).ToArray();
                    _cachedEpwLocation = epw.Location;
                    _cachedEpwPath = epwPath;
                }

                // Defaults: reference speed 5.0 when zero or negative, method lawson2001, season
                // yearly, time of day daily.
                double refSpeed = req.ReferenceSpeed > 0 ? req.ReferenceSpeed : 5.0;
                string method = req.Method ?? "lawson2001";
                string season = req.Season ?? "yearly";
                string tod = req.TimeOfDay ?? "daily";

                var sw = System.Diagnostics.Stopwatch.StartNew();
                PanelLogger.LogInfo($"CloudCFD: Computing comfort ({method}, {season}, {tod})...");
                // One category per probe, from the velocities at each probe's cell, the result
                // angles and the hourly wind record.
                _comfortCategories = CfdVizKernels.ComputeComfort(
                    _loadedResults.Utrans, _cellIds, _loadedResults.Angles,
                    _cachedEpwHours, method, season, tod, refSpeed);
                PanelLogger.LogInfo($"CloudCFD: Comfort computed in {sw.ElapsedMilliseconds}ms");

                CfdVisualizationManager.ShowComfort(_probeMesh, _comfortCategories);

                // Count per-category
                var counts = new int[CfdVizKernels.ComfortColors.Length];
                // Categories outside the color table fall into the nearest end bucket; for
                // example, −1 counts toward class 0 and anything past the end counts toward the
                // last class.
                foreach (var cat in _comfortCategories) counts[System.Math.Clamp(cat, 0, counts.Length - 1)]++;
                // The labels are the method's threshold names followed by a final "Uncomfortable".
                var labels = CfdVizKernels.GetMethod(method).Select(t => t.Item3)
                    .Append("Uncomfortable").ToArray();

                return new CloudCfdShowComfortResponse
                {
                    Success = true,
                    CategoryCounts = counts,
                    CategoryLabels = labels,
                    EpwFile = Path.GetFileName(epwPath),
                    EpwLocation = _cachedEpwLocation
                };
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"CloudCFD comfort error: {ex.Message}");
                return new CloudCfdShowComfortResponse { Success = false, Error = ex.Message };
            }
        });
    }

    // ── Show Streamlines ──────────────────────────────────────────────

    public async Task<CloudCfdShowStreamlinesResponse> HandleShowStreamlinesAsync(CloudCfdShowStreamlinesRequest req)
    {
        return await Task.Run(() =>
        {
            try
            {
                // Depends on results and probe points; cell ids are not used here.
                if (_loadedResults == null || _probePoints == null)
                    return new CloudCfdShowStreamlinesResponse { Success = false, Error = "No results loaded" };

                int dirIdx = Math.Clamp(req.DirectionIndex, 0, _loadedResults.NDirections - 1);
                var velocities = _loadedResults.Utrans[dirIdx];

                // Use subset of probe points as seed points (every Nth point)
                int n = Math.Min(50, _probePoints.Length);
                // Example: 1,234 probes give n 50 and step 24, seeding from indices 0, 24, …
                // 1,176. 30 probes give step 1 and all 30 seeds.
                int step = Math.Max(1, _probePoints.Length / n);
                var seeds = new List<float[]>();
                for (int i = 0; i < _probePoints.Length && seeds.Count < n; i += step)
                    seeds.Add(_probePoints[i]);

                // Seeds are the unshifted probe points, so cell centers are moved back by the
                // shift to share the same model coordinates.
                var shift = _loadedResults.ShiftVector;
                // A new array of moved centres is built on every call; the loaded results
                // themselves stay in the foam frame.
                var modelCenters = _loadedResults.CellCenters
                    .Select(c => new[] { c[0] - shift[0], c[1] - shift[1], c[2] - shift[2] })
                    .ToArray();
                // Tracing uses only the velocity field of the chosen direction.
                var streamlines = CfdVizKernels.TraceStreamlines(
                    modelCenters, seeds.ToArray(), velocities,
                    req.MaxSteps, req.StepSize);

                CfdVisualizationManager.SetStreamlines(streamlines);

                return new CloudCfdShowStreamlinesResponse
                {
                    Success = true,
                    StreamlineCount = streamlines.Count,
                };
            }
            catch (Exception ex)
            {
                return new CloudCfdShowStreamlinesResponse { Success = false, Error = ex.Message };
            }
        });
    }

    // ── Show Arrows ───────────────────────────────────────────────────

    public Task<CloudCfdShowArrowsResponse> HandleShowArrowsAsync(CloudCfdShowArrowsRequest req)
    {
        try
        {
            if (_loadedResults == null || _cellIds == null || _probePoints == null)
                return Task.FromResult(new CloudCfdShowArrowsResponse { Success = false, Error = "No results loaded" });

            // The index is clamped as in the heatmap handler; a stride below 1 becomes 1, and a
            // non-positive scale becomes 1.0.
            int dirIdx = Math.Clamp(req.DirectionIndex, 0, _loadedResults.NDirections - 1);
            int stride = Math.Max(1, req.Stride);
            float scale = req.ScaleFactor > 0 ? req.ScaleFactor : 1.0f;

            // Arrows start at the model-space probe points and use the nearest cells and the
            // building mask from the last load; the mask is null if no mask was computed.
            var (arrows, arrowColors) = CfdVizKernels.BuildArrows(
                _probePoints, _loadedResults.Utrans, _cellIds,
                dirIdx, stride, scale,
                0f, 0f, _buildingMask);

            CfdVisualizationManager.SetArrows(arrows, arrowColors);
            // Visualization is enabled here, so arrows appear even if it was switched off earlier.
            CfdVisualizationManager.Enable();

            return Task.FromResult(new CloudCfdShowArrowsResponse
            {
                Success = true,
                ArrowCount = arrows.Count,
            });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new CloudCfdShowArrowsResponse { Success = false, Error = ex.Message });
        }
    }

    // ── Viz Control ────────────────────────────────────────────────────

    public Task<CloudCfdVizControlResponse> HandleVizControlAsync(CloudCfdVizControlRequest req)
    {
        // Enabling only turns the manager on. Disabling also empties and hides the setup conduit,
        // so the next preview must refill it.
        if (req.Enable)
        {
            CfdVisualizationManager.Enable();
        }
        else
        {
            // Leaving viz mode: hide results and clear the setup conduit
            CfdVisualizationManager.Disable();
            if (_setupConduit != null)
            {
                _setupConduit.Clear();
                _setupConduit.Enabled = false;
            }
        }
        return Task.FromResult(new CloudCfdVizControlResponse
        {
            Success = true,
            IsEnabled = CfdVisualizationManager.IsEnabled
        });
    }

    // ── Comfort Toggle ──────────────────────────────────────────────────

    public Task<CloudCfdComfortToggleResponse> HandleComfortToggleAsync(CloudCfdComfortToggleRequest req)
    {
        // A null or empty list shows every comfort class; otherwise only the listed class indices
        // are shown, with duplicates collapsed by the set.
        if (req.VisibleClasses == null || req.VisibleClasses.Length == 0)
            CfdVisualizationManager.ShowAllComfortClasses();
        else
            CfdVisualizationManager.SetVisibleComfortClasses(new HashSet<int>(req.VisibleClasses));

        return Task.FromResult(new CloudCfdComfortToggleResponse { Success = true });
    }

    // ── List Projects ──────────────────────────────────────────────────

    public async Task<CloudCfdListProjectsResponse> HandleListProjectsAsync(CloudCfdListProjectsRequest req)
    {
        try
        {
            // Needs a client holding an access token, which only a successful authentication
            // gives.
            if (_client == null || string.IsNullOrEmpty(_client.AccessToken))
                return new CloudCfdListProjectsResponse { Success = false, Error = "Not authenticated" };

            var projects = await _client.ListProjectsAsync();
            // A missing name becomes an empty string, while number and created may stay null.
            // Sorting is by the created text, descending, so projects without one end up last.
            var list = projects.Select(p => new CfdProjectInfo
            {
                Uid = ComputeApiClient.ExtractUid(p),
                Name = p.GetValueOrDefault("name")?.ToString() ?? "",
                Number = p.GetValueOrDefault("number")?.ToString(),
                Created = p.GetValueOrDefault("created")?.ToString(),
            }).OrderByDescending(p => p.Created).ToList();

            return new CloudCfdListProjectsResponse { Success = true, Projects = list };
        }
        catch (Exception ex)
        {
            return new CloudCfdListProjectsResponse { Success = false, Error = ex.Message };
        }
    }

    // ── List Tasks ────────────────────────────────────────────────────

    public async Task<CloudCfdListTasksResponse> HandleListTasksAsync(CloudCfdListTasksRequest req)
    {
        try
        {
            // Needs a client holding an access token, which only a successful authentication
            // gives.
            if (_client == null || string.IsNullOrEmpty(_client.AccessToken))
                return new CloudCfdListTasksResponse { Success = false, Error = "Not authenticated" };

            var tasks = await _client.ListTasksAsync(req.ProjectUid);

            // Filter to parent tasks only (no parent field, or parent is null)
            var list = tasks
                .Where(t =>
                {
                    // Only top-level tasks are kept: a missing or empty parent, or the literal
                    // text "null", means no parent, so sub-tasks are dropped.
                    var parent = t.GetValueOrDefault("parent")?.ToString();
                    return string.IsNullOrEmpty(parent) || parent == "null";
                })
                .Select(t =>
                {
                    // Extract cell and direction counts from the task meta
                    var metaObj = t.GetValueOrDefault("meta_json") ?? t.GetValueOrDefault("meta");
                    // Cell and direction counts stay null when meta is absent, malformed or lacks
                    // those keys; meta_json is preferred over meta.
                    string? metaCells = null;
                    string? metaDirs = null;

                    // Meta may already be a dictionary or may be a JSON string. A string is parsed
                    // into a flat dictionary holding the text of each top-level property; for
                    // example, {"cells": 120000} gives "120000".
                    var metaDict = metaObj as Dictionary<string, object>;
                    if (metaDict == null && metaObj is string metaStr && !string.IsNullOrWhiteSpace(metaStr))
                    {
                        // meta may be a JSON string — parse it
                        try
                        {
                            // The JsonDocument is disposed when the try block ends, after its
                            // values have been copied out as strings.
                            using var doc = JsonDocument.Parse(metaStr);
                            metaDict = new Dictionary<string, object>();
                            foreach (var prop in doc.RootElement.EnumerateObject())
                                metaDict[prop.Name] = prop.Value.ToString();
                        }
                        catch { /* ignore malformed JSON */ }
                    }

                    if (metaDict != null)
                    {
                        metaCells = metaDict.GetValueOrDefault("cells")?.ToString();
                        metaDirs = metaDict.GetValueOrDefault("directions")?.ToString();
                    }

                    return new CfdTaskInfo
                    {
                        Uid = ComputeApiClient.ExtractUid(t),
                        Name = t.GetValueOrDefault("name")?.ToString() ?? "",
                        Status = t.GetValueOrDefault("status")?.ToString(),
                        Created = t.GetValueOrDefault("created")?.ToString(),
                        MetaCells = metaCells,
                        MetaDirections = metaDirs,
                    };
                })
                .OrderByDescending(t => t.Created)
                .ToList();

            return new CloudCfdListTasksResponse { Success = true, Tasks = list };
        }
        catch (Exception ex)
        {
            return new CloudCfdListTasksResponse { Success = false, Error = ex.Message };
        }
    }

    /// <summary>Dispose client and monitor resources.</summary>
    public void Dispose()
    {
        // The monitor goes first because it was built on the client. The visualization manager is
        // then disabled, and the setup conduit is emptied and hidden, so nothing from this handler
        // stays drawn.
        _jobMonitor?.Dispose();
        _client?.Dispose();
        Normero.Features.CloudCFD.Visualization.CfdVisualizationManager.Disable();
        if (_setupConduit != null)
        {
            _setupConduit.Clear();
            _setupConduit.Enabled = false;
        }
    }
}
