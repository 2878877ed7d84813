/*
 * Computes surface temperatures and outdoor thermal-comfort metrics for selected Rhino objects and
 * shows them as colored meshes in a display conduit. A run turns analysis surfaces into one patch
 * per valid grid point, or buildings and ground into one patch per object. It then builds the GPU
 * obstacle scene and gives the solver a radiation callback that uses OptiX ray fields or a cosine
 * fallback; day and year scopes add a batched hourly sensor sweep. Results, patches, SVF and
 * palettes are cached under _stateLock for recoloring and state queries. Live mode re-runs through
 * a watcher callback, serialised by _liveLock with at most one queued follow-up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Normero.Core.Domain.Climate;
using Normero.Core.Geometry;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Climate.Contracts;
using Normero.Features.Climate.Core;
using Normero.Features.Climate.Services;
using Normero.Features.Climate.Visualization;
using Normero.Features.Location.Services;
using Normero.Features.SunStudy.Core;
using Normero.Features.Semantic.Interop;
using Normero.Features.Semantic.Services;
using Normero.Features.Climate.Storage;
using Normero.Core.Observability;

namespace Normero.Features.Climate.Handlers
{
    /// <summary>
    /// Each instance keeps its own result cache and live-mode state, so requests that must see the
    /// same last result or share the reanalysis queue have to go through the same instance.
    /// </summary>
    public class UrbanTemperatureHandler
    {
        private readonly PropertyResolver _resolver;
        /// <summary>
        /// The discretizer and the solver are built from the same resolver in the constructor, so
        /// scene properties and material lookups come from one source.
        /// </summary>
        private readonly UrbanTemperatureDiscretizer _discretizer;
        private readonly UrbanTemperatureSolver _solver;

        // Last result cache — for viz mode switching and state queries.
        private TemperatureSolution? _lastSolution;
        /// <summary>
        /// _lastScene and _lastSolution are set together under _stateLock at the end of a
        /// successful run; the state and viz-mode handlers treat a null in either as "no result
        /// yet".
        /// </summary>
        private DiscretizedScene? _lastScene;
        /// <summary>
        /// Per-patch SVF proxy in patch order; null when no GPU pass captured it, which makes SVF
        /// mode draw temperature colors instead.
        /// </summary>
        private double[]? _lastPatchSvf;
        /// <summary>
        /// Index i is the object that patch i came from; in grid mode the same analysis surface
        /// repeats once per valid grid point.
        /// </summary>
        private List<RhinoObject>? _lastPatchObjects;
        private List<GridGenerator.GridPoint>? _lastPatchCenters;
        /// <summary>
        /// Set only when at least one analysis surface produced a slice; the grid mesh builders use
        /// it together with _lastHasAnalysisSurfaces.
        /// </summary>
        private List<GridSurfaceSlice>? _lastGridSurfaces;
        /// <summary>
        /// False when analysis surfaces were given but yielded no valid grid point, in which case
        /// the run used one patch per building or ground object.
        /// </summary>
        private bool _lastHasAnalysisSurfaces;
        // Cached gradient palettes for viz-mode switch and live-mode reanalysis
        private Color[]? _lastTempPalette;
        /// <summary>
        /// A run stores whatever its request palettes parsed to, null included, and the mesh
        /// builders then use their default palettes; palette updates and viz-mode requests only
        /// ever replace these with non-null values.
        /// </summary>
        private Color[]? _lastSvfPalette;

        // Live mode state
        private EnableLiveUrbanTemperatureRequest? _lastLiveRequest;
        /// <summary>
        /// _lastLiveRequest is mutated in place by UpdateLive and turned into a run request by
        /// TriggerReanalysisAsync; _isLiveMode gates both.
        /// </summary>
        private bool _isLiveMode;

        // Cooperative analysis lock — prevents concurrent reanalysis races
        private bool _analysisRunning;
        /// <summary>
        /// _analysisRunning and _reanalysisQueued are read and written only inside lock(_liveLock),
        /// which keeps the check-and-set in TriggerReanalysisAsync atomic.
        /// </summary>
        private bool _reanalysisQueued;
        /// <summary>
        /// Guards every _last* cache field; recoloring, viz-mode switching and the state query hold
        /// it while building meshes, so a run finishing at that moment waits before swapping the
        /// cache.
        /// </summary>
        private readonly object _stateLock = new object();
        private readonly object _liveLock = new object();

        /// <summary>
        /// A null resolver falls back to the shared PropertyResolver.Instance.
        /// </summary>
        public UrbanTemperatureHandler(PropertyResolver? resolver = null)
        {
            _resolver = resolver ?? PropertyResolver.Instance;
            _discretizer = new UrbanTemperatureDiscretizer(_resolver);
            _solver = new UrbanTemperatureSolver(_resolver);
        }

        /// <summary>
        /// Runs in order: resolve ids, discretize, build patches, set up the ray scene and
        /// materials, the optional hourly sweep, the snapshot solve, sensor comfort, cache swap,
        /// persistence and display. Every failure comes back as Success = false with an Error
        /// message; exceptions are logged and reported to the lifecycle scope.
        /// </summary>
        public async Task<RunUrbanTemperatureResponse> HandleRunUrbanTemperatureAsync(RunUrbanTemperatureRequest request)
        {
            // Read once at the start; every later step works on this document even if the active
            // document changes during the awaits.
            var doc = RhinoDoc.ActiveDoc;

            long runStart = Environment.TickCount64;
            // The using declaration disposes the scope on every exit path; Complete and Fail
            // record the outcome.
            using var lifecycle = AnalysisLifecycleScope.Begin("climate.urban_temperature", "RunUrbanTemperature");
            try
            {
                if (doc == null)
                {
                    PanelLogger.LogToUrbanTemperatureLog("Run aborted: no active Rhino document.", "RunUrbanTemperature", "Init");
                    return new RunUrbanTemperatureResponse { Success = false, Error = "No active Rhino document." };
                }

                // ParseGuids silently drops null, empty and malformed ids, so a request holding
                // only bad ids behaves like an empty selection.
                var buildingIds = ParseGuids(request.BuildingObjectIds);
                var groundIds = ParseGuids(request.GroundObjectIds);
                var vegIds = ParseGuids(request.VegetationObjectIds);
                var analysisSurfaceIds = ParseGuids(request.AnalysisSurfaceObjectIds);
                // Sensor coordinates arrive as three parallel lists; the shortest list decides how
                // many points are built.
                var sensorPoints = ParseSensorPoints(request.SensorPointsX, request.SensorPointsY, request.SensorPointsZ);

                // Ids without a matching document object are skipped, so the counts below are of
                // objects actually found.
                var buildings = GetObjects(doc, buildingIds);
                var ground = GetObjects(doc, groundIds);
                var vegetation = GetObjects(doc, vegIds);
                var analysisSurfaces = GetObjects(doc, analysisSurfaceIds);

                // Analysis surfaces alone do not allow a run: at least one building, ground or
                // vegetation object must resolve.
                if (buildings.Count == 0 && ground.Count == 0 && vegetation.Count == 0)
                {
                    PanelLogger.LogToUrbanTemperatureLog("Run aborted: no geometry selected.", "RunUrbanTemperature", "Init");
                    return new RunUrbanTemperatureResponse { Success = false, Error = "No geometry selected. Add at least one building, ground, or vegetation object." };
                }

                // Defaults to the current UTC time; RoundtripKind keeps the kind the string states
                // (a trailing Z gives UTC). An empty or unparsable string leaves the default in
                // place.
                var timeState = DateTime.UtcNow;
                if (!string.IsNullOrEmpty(request.AnalysisTimeIso) &&
                    DateTime.TryParse(request.AnalysisTimeIso, null, DateTimeStyles.RoundtripKind, out var parsedTime))
                {
                    timeState = parsedTime;
                }

                // When a most recent EPW path exists it is reloaded on every run before any
                // weather is queried.
                if (EPWDownloaderService.Instance.GetMostRecentEpwPath() is { } epwPath)
                    MeteorologyService.Instance.LoadEPW(epwPath);
                // A missing config becomes a default UrbanTemperatureConfig; the scope is
                // lower-cased so "Day" and "day" both match ExpandTimeScope.
                var config = request.Config ?? new UrbanTemperatureConfig();
                string timeScope = request.TimeScope?.ToLowerInvariant() ?? "single";
                PanelLogger.LogToUrbanTemperatureLog(
                    $"Run started | scope={timeScope} | time={timeState:o} | buildings={buildings.Count} ground={ground.Count} veg={vegetation.Count} sensors={sensorPoints.Count} | rays={config.RaysPerPoint} iters={config.MaxSolverIterations}",
                    "RunUrbanTemperature", "Init");

                // 1. Discretize scene
                var scene = await Task.Run(() => _discretizer.DiscretizeScene(buildings, ground, vegetation, sensorPoints)).ConfigureAwait(false);

                // Compute actual patch count from discretizer output (max PatchId + 1)
                int patchCount = 0;
                // The count is the highest PatchId plus one, not the number of distinct ids: ids
                // {0, 2, 1} give 3 and ids {0, 5} give 6.
                for (int i = 0; i < scene.PatchIds.Length; i++)
                {
                    uint pid = scene.PatchIds[i];
                    if (pid >= patchCount) patchCount = (int)pid + 1;
                }
                if (patchCount == 0) patchCount = 1; // guard against empty scenes
                PanelLogger.LogToUrbanTemperatureLog(
                    $"Scene discretized | patches={patchCount} patchObjects={buildings.Count + ground.Count}",
                    "RunUrbanTemperature", "Discretize");

                // ── Grid-based analysis surface patches ──
                // When the user selects specific analysis surfaces, we sample them at
                // GridSpacing intervals so each cell is independently computed by the
                // solver and colored individually. The rest of the scene uses the
                // standard exterior-patch approach.
                bool useGridSurfaces = request.GridResolution is > 0 && request.GridSpacing is null or <= 0;
                // Resolution mode applies only when a positive GridResolution comes with no
                // positive GridSpacing; each surface's spacing is then derived from the
                // resolution. Otherwise GridSpacing (default 1.0) is used, raised to at least
                // 0.05, so 0.01 becomes 0.05.
                double gridSpacing = request.GridSpacing ?? 1.0;
                if (!useGridSurfaces && gridSpacing < 0.05) gridSpacing = 0.05; // minimum practical spacing
                // Defaults to 32 when absent, but the value is only read in resolution mode.
                int gridRes = request.GridResolution ?? 32;

                // Build exterior patches for the general scene (buildings + ground).
                // Analysis surfaces contribute grid-based patches in addition.
                var allExteriorObjects = buildings.Concat(ground).ToList();

                // These two lists grow in lockstep: index i in one pairs with index i in the
                // other, and that index is the patch index used for materials, radiation fields,
                // solver states and colors.
                var patchCenters = new List<GridGenerator.GridPoint>();
                var patchSourceObjects = new List<RhinoObject>();

                // Collect grid surfaces for vertex-colored mesh display.
                // We capture slices during the patch building loop (alloc-free).
                var gridSurfaces = new List<GridSurfaceSlice>();
                bool hasAnalysisSurfaces = analysisSurfaces.Count > 0;

                if (hasAnalysisSurfaces) // Always do grid-based surface sampling when analysis surfaces are selected,
                                         // regardless of gridRes/gridSpacing. This ensures results are shown on every surface.
                {
                    foreach (var surfObj in analysisSurfaces)
                    {
                        Rhino.Geometry.GeometryBase geom = surfObj.Geometry;

                        // Generate grid with shared cell-aligned lattice for contiguous cells.
                        // Curved/irregular surfaces → parametric grid.

                        List<GridGenerator.GridPoint> grid;
                        Rhino.Geometry.Mesh workMesh = null;
                        int analysisU = 0;
                        int analysisV = 0;
                        // In resolution mode GridGenerator derives the spacing from this surface's
                        // own geometry with a resolution of at least 1; otherwise every surface
                        // shares gridSpacing.
                        double effectiveSpacing = useGridSurfaces
                            ? GridGenerator.ResolutionToSpacing(geom, Math.Max(1, gridRes))
                            : gridSpacing;

                        // Breps with several faces, or one face with more than one loop (an outer
                        // boundary plus inner loops), take the unified-mesh path that also returns
                        // a work mesh; single faces use the UV generators, which report the U and
                        // V counts later needed for UV mesh building.
                        if (geom is Rhino.Geometry.Brep brep)
                        {
                            // Check if the brep has trimmed faces (T-spline or freeform faces with trimming loops)
                            bool faceHasTrim = brep.Faces.Count > 0 && GridGenerator.FaceHasMeaningfulTrim(brep.Faces[0]);

                            bool isUnifiedTrimmedBrep = brep.Faces.Count == 1 && brep.Faces[0].Loops.Count > 1;
                            if (brep.Faces.Count > 1 || isUnifiedTrimmedBrep)
                            {
                                // Multi-face or unified trimmed brep (T-spline): triangulate the
                                // brep mesh and trim grid points outside faces.
                                grid = GridGenerator.GenerateGridFromUnifiedMesh(brep, effectiveSpacing, out workMesh);
                            }
                            else if (faceHasTrim)
                            {
                                // Single trim-aware face: grid respects trim boundaries.
                                grid = GridGenerator.GenerateSpacingGridTrimAwareWithEdgeT(
                                    brep.Faces[0], effectiveSpacing, out analysisU, out analysisV, out var uvToCurvedIdx, out var isCurvedPatch, 50000);
                            }
                            else
                            {
                                // Single plain face: same UV counts as the physical surface.
                                grid = GridGenerator.GenerateSpacingGridWithCount(
                                    brep.Faces[0], effectiveSpacing, out analysisU, out analysisV, 50000);
                            }
                        }
                        else if (geom is Rhino.Geometry.Surface surface)
                        {
                            // Untrimmed surfaces take the UV path with no work mesh, so their
                            // coloring later depends on analysisU and analysisV.
                            grid = GridGenerator.GenerateSpacingGridWithCount(surface, effectiveSpacing, out analysisU, out analysisV, 50000);
                        }
                        else if (geom is Rhino.Geometry.Mesh surfMesh)
                        {
                            // Meshes keep a work mesh so the colored result can follow the
                            // original triangulation when its vertex count matches the grid.
                            grid = GridGenerator.GenerateGridFromUnifiedMesh(surfMesh, effectiveSpacing, out workMesh);
                        }
                        else
                        {
                            // Fallback: center point only
                            Rhino.Geometry.BoundingBox bbox = geom.GetBoundingBox(true);
                            // Any other geometry type yields one grid point at its bounding-box
                            // center facing +Z, so it still contributes exactly one patch.
                            grid = new List<GridGenerator.GridPoint>
                            {
                                new GridGenerator.GridPoint { Position = bbox.Center, Normal = Vector3d.ZAxis }
                            };
                        }

                        {
                            // offset is this surface's first index in patchCenters. Only valid
                            // points become patches, so a 100-point grid with 90 valid points
                            // makes the next surface start 90 indices later.
                            int offset = patchCenters.Count;
                            int validCount = 0;
                            foreach (var pt in grid)
                            {
                                if (pt.IsValid)
                                {
                                    patchCenters.Add(pt);
                                    patchSourceObjects.Add(surfObj);
                                    validCount++;
                                }
                            }

                            // If the work mesh vertex count doesn't match the grid point count,
                            // discard it — vertex-color-by-index requires a 1:1 correspondence
                            // between mesh vertices and grid points.
                            if (workMesh != null && workMesh.Vertices.Count != grid.Count)
                            {
                                // The mesh holds native geometry, so it is disposed before being
                                // dropped; the slice then goes through the UV path when colored.
                                workMesh.Dispose();
                                workMesh = null;
                            }

                            // The slice keeps the full grid, invalid points included, so colors
                            // can later be laid back onto the whole lattice using Offset and
                            // Count.
                            gridSurfaces.Add(new GridSurfaceSlice
                            {
                                Offset = offset,
                                Count = validCount,
                                Grid = grid,
                                WorkMesh = workMesh,
                                U = analysisU,
                                V = analysisV
                            });
                        }
                    }
                    PanelLogger.LogToUrbanTemperatureLog(
                        $"Grid-based patches | surfaces={analysisSurfaces.Count} spacing={gridSpacing:F2}m totalPoints={patchCenters.Count}",
                        "RunUrbanTemperature", "Grid");

                    // If no analysis surface produced a valid point, grid mode is abandoned and
                    // the one-patch-per-object block below runs instead.
                    if (patchCenters.Count == 0)
                    {
                        hasAnalysisSurfaces = false;
                    }
                }

                // Exterior building/ground patches (standard approach — one center per object)
                if (!hasAnalysisSurfaces)
                {
                    // One patch per building or ground object at its bounding-box center;
                    // vegetation never becomes a patch on this path.
                    foreach (var obj in allExteriorObjects)
                    {
                        var bbox = obj.Geometry.GetBoundingBox(true);
                        var pt = bbox.Center;
                        var normal = Vector3d.ZAxis;

                        // The normal comes from the first mesh face normal, or from the first brep
                        // face evaluated at surface parameters (0.5, 0.5); any other geometry
                        // keeps +Z.
                        if (obj.Geometry is Rhino.Geometry.Mesh mesh && mesh.FaceNormals.Count > 0)
                            normal = (Vector3d)mesh.FaceNormals[0];
                        else if (obj.Geometry is Rhino.Geometry.Brep brep && brep.Faces.Count > 0)
                            normal = brep.Faces[0].NormalAt(0.5, 0.5);

                        patchCenters.Add(new GridGenerator.GridPoint { Position = pt, Normal = normal });
                        patchSourceObjects.Add(obj);
                    }
                }

                // If grid-based patches replaced exterior patches, use grid count
                if (hasAnalysisSurfaces || patchCenters.Count != patchCount)
                {
                    patchCount = Math.Max(patchCenters.Count, 1);
                }

                // Grid mode: the solver scene takes one patch per grid point, each with its
                // analysis surface's id, semantic class and materials.
                if (hasAnalysisSurfaces)
                    scene = await Task.Run(() => _discretizer.DiscretizeScene(patchSourceObjects, Enumerable.Empty<RhinoObject>(), vegetation, sensorPoints)).ConfigureAwait(false);

                // ── OptiX scene initialisation ──
                if (!OptiXLifecycleManager.Instance.IsInitialized)
                    OptiXLifecycleManager.Instance.Initialize();

                // Buildings, ground and analysis surfaces become ray-tracing obstacles with
                // duplicate ids removed; vegetation is not loaded into this scene. The log reads a
                // mesh count of 0 as an empty scene.
                var obstacleIds = buildingIds.Concat(groundIds).Concat(analysisSurfaceIds).Distinct().ToList();
                int meshCount = SunStudy.Adapters.SunStudyAnalyzer.SetSceneFromObjects(doc, obstacleIds);
                PanelLogger.LogToUrbanTemperatureLog(
                    $"Scene built | obstacles={obstacleIds.Count} meshes={meshCount} (≥1 means IAS ready, 0 = empty scene)",
                    "RunUrbanTemperature", "Scene");

                // Build radiative material array from resolved properties per patch.
                var patchMaterials = new OptiXNative.RadiativeMaterial[patchCount];
                // One material per patch index. A patch with no source object or no resolved
                // properties gets rho 0.2 and epsilon 0.9. Shortwave absorptance is 1 − rho, so
                // rho 0.3 gives 0.7, and all transmission terms are zero.
                for (int i = 0; i < patchCount; i++)
                {
                    var obj = i < patchSourceObjects.Count ? patchSourceObjects[i] : null;
                    var props = obj != null ? _resolver.ResolveRadiativeProperties(obj.Id) : null;
                    double rho = props?.Rho_SW ?? 0.2;
                    double eps = props?.Epsilon_LW ?? 0.9;
                    patchMaterials[i] = new OptiXNative.RadiativeMaterial
                    {
                        Rho_sw = (float)rho,
                        Tau_sw = 0f,
                        Epsilon_lw = (float)eps,
                        Alpha_sw = (float)(1.0 - rho),
                        ScatteringModel = 0,
                        Tau_dir = 0f, Tau_dif = 0f,
                        Padding1 = 0f
                    };
                }

                // Build patch point/normal arrays (reusable within the run)
                var patchPts = new float[patchCenters.Count * 3];
                var patchNrm = new float[patchCenters.Count * 3];
                // Positions and normals are flattened into x, y, z float triples per patch center;
                // the single-time launch and the batched sweep both read these same arrays.
                for (int i = 0; i < patchCenters.Count; i++)
                {
                    patchPts[i * 3] = (float)patchCenters[i].Position.X;
                    patchPts[i * 3 + 1] = (float)patchCenters[i].Position.Y;
                    patchPts[i * 3 + 2] = (float)patchCenters[i].Position.Z;
                    patchNrm[i * 3] = (float)patchCenters[i].Normal.X;
                    patchNrm[i * 3 + 1] = (float)patchCenters[i].Normal.Y;
                    patchNrm[i * 3 + 2] = (float)patchCenters[i].Normal.Z;
                }

                // Captured from iteration 0 ground-temp radiation launch.
                // SVF is an OASIS visualisation proxy (fraction of never-hit rays), NOT a
                // canonical Steyn (1980) sky-view factor.  Reported QualityWarning instead.
                double[]? capturedSvf = null;
                // The radiation lambdas below assign these captured locals, so the values read
                // after a solve are whatever the lambdas last wrote.
                double[]? capturedConfidence = null;
                string? qualityWarning = null;

                // The solver calls this with its current temperature provider and time; it returns
                // one absorbed shortwave/longwave pair per patch, in patch order. Weather,
                // location and sun position are fetched again on every call.
                UrbanTemperatureSolver.ComputeRadiationForTs computeRadiation = (tsProvider, time) =>
                {
                    var weather = MeteorologyService.Instance.GetConditions(time);
                    var loc = LocationService.Instance.GetLocation();
                    var sun = SolarCalculator.Calculate(time, loc.Latitude, loc.Longitude, loc.Timezone);

                    var patchRadiation = new List<RadiationAbsorption>(patchCount);

                    // Night path: no solar, compute longwave only
                    if (!sun.IsDaytime)
                    {
                        // Night: no shortwave, and longwave depends only on air temperature. At 20
                        // °C, Ta is 293.15 K, the sky temperature is 0.0552 × 293.15^1.5 ≈ 277.1 K
                        // and σT⁴ ≈ 334 W/m², so epsilon 0.9 absorbs about 301 W/m². No patch
                        // emission is subtracted on this path.
                        double Ta_K = weather.Temperature_C + 273.15;
                        double L_down_sky = 0.0552 * Math.Pow(Ta_K, 1.5); // broadband sky (no solar scattering)
                        double L_up_atm = 5.670373e-8 * Math.Pow(L_down_sky, 4.0);
                        for (int i = 0; i < patchCount; i++)
                        {
                            double eps_night = patchMaterials[i < patchMaterials.Length ? i : 0].Epsilon_lw;
                            patchRadiation.Add(new RadiationAbsorption { Q_sw_abs = 0.0, Q_lw_abs = eps_night * L_up_atm });
                        }
                        return patchRadiation;
                    }

                    // Day path: full OptiX GPU ground-temp radiation
                    float Ta = (float)(weather.Temperature_C + 273.15);
                    // The day path computes the same sky temperature and its σT⁴ (sigmaTa4); that
                    // value is both the sky boundary sent to OptiX and the longwave term of the
                    // CPU fallback below.
                    float skyTempK = (float)(0.0552 * Math.Pow(Ta, 1.5));
                    float sigmaTa4 = 5.670373e-8f * (float)Math.Pow(skyTempK, 4.0);
                    // sunElevRad holds the sine of the solar elevation, clamped to 0 below the
                    // horizon; 30° gives 0.5.
                    float sunElevRad = (float)Math.Sin(Math.Max(0.0, sun.Elevation * Math.PI / 180.0));
                    float dni, dhi;

                    // Measured DNI and DHI are used when either is positive. Otherwise GHI is
                    // split: diffuse = GHI × max(0.1, 1 − 0.9 × sine) and direct = (GHI − diffuse)
                    // / sine. GHI 600 at 30° gives DHI 600 × 0.55 = 330 and DNI 270 / 0.5 = 540;
                    // below a sine of 0.01 DNI is 0.
                    if (weather.DirectNormalIrradiance > 0 || weather.DiffuseHorizontalIrradiance > 0)
                    {
                        dni = (float)weather.DirectNormalIrradiance;
                        dhi = (float)weather.DiffuseHorizontalIrradiance;
                    }
                    else
                    {
                        float ghi = (float)weather.GlobalHorizontalIrradiance;
                        dhi = ghi * Math.Max(0.1f, 1.0f - 0.9f * sunElevRad);
                        dni = sunElevRad > 0.01f ? (ghi - dhi) / sunElevRad : 0f;
                    }

                    var boundaryState = new OptiXNative.RadiationBoundaryState
                    {
                        SunDirection = new OptiXNative.Float3 { x = (float)sun.Direction.X, y = (float)sun.Direction.Y, z = (float)sun.Direction.Z },
                        DNI = dni,
                        DHI = dhi,
                        SkyEffectiveTemp_K = skyTempK,
                        L_down_sky = sigmaTa4,
                        Ta_K = Ta,
                        RH = (float)weather.Humidity_0_1,
                        Cloudiness = 0.0f
                    };
                    // The boundary is set before the materials and the field launch, so each
                    // launch sees this call's sun and sky; cloudiness is fixed at 0.
                    OptiXWrapper.SetRadiationBoundary(ref boundaryState);

                    // Per-patch ground temps = material Ts from provider, read by patch index
                    // (grid points share their analysis surface's object id).
                    var patchStates = ((EnergyBalanceTemperatureProvider)tsProvider).GetPatchStatesSnapshot();
                    // The cast requires the solver to pass an EnergyBalanceTemperatureProvider;
                    // any other provider type throws InvalidCastException here.
                    var groundTemps = new OptiXNative.SurfaceThermalState[patchCount];
                    for (int i = 0; i < patchCount; i++)
                    {
                        // Patches without a solver state use air temperature in kelvin as their
                        // surface temperature.
                        double ts = i < patchStates.Count
                            ? patchStates[i].Ts_K
                            : weather.Temperature_C + 273.15;
                        groundTemps[i] = new OptiXNative.SurfaceThermalState
                        {
                            Ts_K = (float)ts,
                            ProviderType = 3,
                            Ta_K = Ta,
                            Padding = 0f
                        };
                    }
                    // Materials and per-patch surface temperatures are uploaded again on every
                    // call of this lambda, so each launch traces against the provider's latest
                    // temperatures.
                    OptiXWrapper.SetRadiationMaterials(patchMaterials, groundTemps);

                    // At least one sample per point. fieldResults has one entry per patch center,
                    // so with zero centers it is empty and the placeholder patch takes the CPU
                    // branch below.
                    int rays = Math.Max(1, config.RaysPerPoint);
                    var fieldResults = new OptiXNative.RadiationFieldResult[patchCenters.Count];
                    int launchResult = OptiXWrapper.ComputeRadiationFields(
                        patchPts, patchNrm, patchCenters.Count,
                        rayOffset: (float)config.RayOffset,
                        samplesPerPoint: rays,
                        out_fields: fieldResults);

                    // A nonzero return sends every patch of this call to the CPU cosine branch;
                    // only the first warning of the run is kept in qualityWarning.
                    if (launchResult != 0)
                    {
                        string opDesc = launchResult == -6 ? "empty scene (no IAS built)"
                                      : launchResult == -7 ? "CUDA context invalid"
                                      : launchResult == -8  ? "kernel crash (illegal memory access)"
                                      : launchResult == -9  ? "cudaMemcpy failed after kernel"
                                      : $"code={launchResult}";
                        PanelLogger.LogToUrbanTemperatureLog(
                            $"GPU radiation failed ({opDesc}) — falling back to CPU cosine model | time={time:o}",
                            "RunUrbanTemperature", "GPUFallback");
                        if (qualityWarning == null)
                            qualityWarning = launchResult == -6
                                ? "No scene geometry loaded — radiation computed using simplified cosine model. Add obstacle geometry for accurate results."
                                : $"GPU radiation failed ({opDesc}) — results use CPU cosine fallback and may be less accurate.";
                    }
                    else if (capturedSvf == null)
                    {
                        // Iteration 0: capture SVF proxy and confidence from ground-temp GPU pass.
                        // NOTE: SVF is the OASIS visualisation proxy (fraction of never-hit rays),
                        // NOT the canonical Steyn (1980) sky-view factor.
                        var svf = new double[patchCount];
                        // SVF and confidence are captured once, from the first successful launch.
                        // In a multi-hour run the sweep may already have set capturedSvf, and then
                        // nothing is captured here.
                        var conf = new double[patchCount];
                        for (int i = 0; i < patchCount; i++)
                        {
                            svf[i] = i < fieldResults.Length ? fieldResults[i].SVF : 0.0;
                            conf[i] = i < fieldResults.Length ? fieldResults[i].Confidence : 0.0;
                        }
                        capturedSvf = svf;
                        capturedConfidence = conf;
                    }

                    // Assembly: Q_sw_abs from GPU fields (K_dir + K_dif + K_ref) * (1 - rho)
                    for (int i = 0; i < patchCount; i++)
                    {
                        double rho = i < patchMaterials.Length ? patchMaterials[i].Rho_sw : 0.2;
                        double eps = i < patchMaterials.Length ? patchMaterials[i].Epsilon_lw : 0.9;
                        double qSW, qLW;
                        // GPU branch: absorbed shortwave is (K_dir + K_dif + K_ref) × (1 − rho),
                        // so fields 500 + 100 + 50 with rho 0.2 give 520 W/m². Net longwave is
                        // epsilon × (L_sky + L_env) × π minus the patch's own emission epsilon × σ
                        // × Ts⁴.
                        if (launchResult == 0 && i < fieldResults.Length)
                        {
                            var f = fieldResults[i];
                            qSW = (f.K_dir + f.K_dif + f.K_ref) * (1.0 - rho);
                            double sigma = 5.670373e-8;
                            double ts = i < patchStates.Count ? patchStates[i].Ts_K : weather.Temperature_C + 273.15;
                            qLW = eps * (f.L_sky + f.L_env) * Math.PI - eps * sigma * Math.Pow(ts, 4.0);
                        }
                        else
                        {
                            // CPU cosine fallback (no OptiX)
                            var sunDir = sun.Direction;
                            // Fallback shortwave is GHI times the cosine between patch normal and
                            // sun direction, clamped to 0 for faces turned away; cosine 0.5 with
                            // GHI 600 and rho 0.2 gives 240 W/m². Longwave is epsilon × sigmaTa4
                            // with no emission term.
                            var patchNormal = i < patchCenters.Count ? patchCenters[i].Normal : Vector3d.ZAxis;
                            double cosTheta = Math.Max(0.0, Vector3d.Multiply(patchNormal, sunDir));
                            qSW = weather.GlobalHorizontalIrradiance * cosTheta * (1.0 - rho);
                            qLW = eps * sigmaTa4;
                        }
                        patchRadiation.Add(new RadiationAbsorption { Q_sw_abs = qSW, Q_lw_abs = qLW });
                    }
                    return patchRadiation;
                };

                // 2. Multi-hour sweep for sensor datasets (the "showpiece")
                var allHours = ExpandTimeScope(timeState, timeScope);
                // These stay null for single-time runs and are returned as null in the response.
                double[][]? sensorUTCI_by_hour = null;
                double[][]? sensorTmrt_by_hour = null;
                double[][]? sensorPMV_by_hour = null;
                int[]? worstHourPerSensor = null;
                string[]? hourlyTimestamps = null;

                // Only "day" (24 hours) and "year" (8760 hours) expand to more than one time, and
                // the sweep also needs at least one sensor; otherwise only the snapshot solve
                // below runs.
                if (timeScope != "single" && sensorPoints.Count > 0 && allHours.Length > 1)
                {
                    // Result arrays are sensor-major: [s][h] is sensor s at hour h, the transpose
                    // of the hour-major GPU layouts used inside the sweep.
                    sensorUTCI_by_hour = new double[sensorPoints.Count][];
                    sensorTmrt_by_hour = new double[sensorPoints.Count][];
                    sensorPMV_by_hour = new double[sensorPoints.Count][];
                    for (int s = 0; s < sensorPoints.Count; s++)
                    {
                        sensorUTCI_by_hour[s] = new double[allHours.Length];
                        sensorTmrt_by_hour[s] = new double[allHours.Length];
                        sensorPMV_by_hour[s] = new double[allHours.Length];
                    }
                    // Timestamps use the round-trip "o" format and are index-aligned with the hour
                    // dimension.
                    hourlyTimestamps = allHours.Select(h => h.ToString("o")).ToArray();

                    await Task.Run(() =>
                    {
                        var thermalComfort = new ThermalComfortService();
                        // ── Pack sensor positions ──
                        var sensorPosFlat = new float[sensorPoints.Count * 3];
                        for (int s = 0; s < sensorPoints.Count; s++)
                        {
                            sensorPosFlat[s * 3]     = (float)sensorPoints[s].X;
                            sensorPosFlat[s * 3 + 1] = (float)sensorPoints[s].Y;
                            sensorPosFlat[s * 3 + 2] = (float)sensorPoints[s].Z;
                        }

                        // ── Receiver config (shared across all hours) ──
                        var rcfg = new OptiXNative.ReceiverConfig
                        {
                            Type = 0,                                      // Human
                            Orientation = new OptiXNative.Float3 { x = 0f, y = 0f, z = 1f },
                            Area_m2 = 1.8f,
                            Alpha_sw = 0.7f,
                            Alpha_lw = 0.97f
                        };
                        int raysPerPt = Math.Max(1, config.RaysPerPoint);

                        // ── BATCHED SWEEP: fan all hours into a single GPU submit per pass type ──
                        // Pass 1 — ground temps for every hour at once
                        //   → single kernel launch, all patches, all hours
                        PanelLogger.LogToUrbanTemperatureLog(
                            $"BatchRadiationLauncher starting | hours={allHours.Length} patches={patchCenters.Count} rays={raysPerPt}",
                            "RunUrbanTemperature", "BatchGPU");

                        long t1 = Environment.TickCount64;
                        // Pass 1 traces every patch center for every hour; the code reads the
                        // result hour-major, as field[h × patchCenters.Count + i]. chunksFailed
                        // counts time chunks whose GPU launch failed.
                        OptiXNative.RadiationFieldResult[] batchFields = BatchRadiationLauncher.Launch(
                            patchPts, patchNrm, patchCenters.Count,
                            allHours, (float)config.RayOffset, raysPerPt,
                            out int chunksFailed);
                        PanelLogger.LogToUrbanTemperatureLog(
                            $"BatchRadiationLauncher done | elapsed={Environment.TickCount64 - t1}ms | fields={batchFields.Length} failedChunks={chunksFailed}",
                            "RunUrbanTemperature", "BatchGPU");

                        // The warning is only set if no earlier warning exists, so the first
                        // problem of the run is the one reported.
                        if (chunksFailed > 0 && qualityWarning == null)
                        {
                            qualityWarning = $"GPU radiation failed for {chunksFailed} time chunk(s). Those hours use zero-shortwave fallback and may underestimate thermal comfort stress.";
                        }

                        // Capture SVF from the last daytime hour (best-illumination result).
                        {
                            // Scans hours backwards for the last one with the sun up and takes SVF
                            // and confidence from that hour's Pass 1 fields, provided the batch
                            // returned enough entries. This replaces any earlier capture, and
                            // because capturedSvf is then non-null the snapshot lambda does not
                            // capture again.
                            int lastDaytimeH = -1;
                            for (int hh = allHours.Length - 1; hh >= 0; hh--)
                            {
                                var loc = LocationService.Instance.GetLocation();
                                var sun = SolarCalculator.Calculate(allHours[hh], loc.Latitude, loc.Longitude, loc.Timezone);
                                if (sun.IsDaytime) { lastDaytimeH = hh; break; }
                            }
                            if (lastDaytimeH >= 0 && batchFields.Length >= (lastDaytimeH + 1) * patchCenters.Count)
                            {
                                var svf = new double[patchCount];
                                var conf = new double[patchCount];
                                for (int i = 0; i < patchCount; i++)
                                {
                                    // Example: with 100 centers and hour 17 as the last daytime
                                    // hour, patch i reads field 1700 + i.
                                    int fi2 = lastDaytimeH * patchCenters.Count + i;
                                    svf[i] = fi2 < batchFields.Length ? batchFields[fi2].SVF : 0.0;
                                    conf[i] = fi2 < batchFields.Length ? batchFields[fi2].Confidence : 0.0;
                                }
                                capturedSvf = svf;
                                capturedConfidence = conf;
                            }
                        }

                        // Pass 2 — ground-referenced Tmrt for all hours, all sensors.
                        // Single GPU submit for every hour — GPU stays fully saturated throughout.
                        var sweepDownDirs = new float[sensorPoints.Count * 3];
                        // Each sensor gets the direction (0, 0, 1) for the Pass 2 launch; the
                        // array starts zeroed, so only the z entries are written.
                        for (int s = 0; s < sensorPoints.Count; s++)
                            sweepDownDirs[s * 3 + 2] = 1.0f;

                        long t2 = Environment.TickCount64;
                        // Pass 2 returns fields per hour and sensor plus the boundary state used
                        // for each hour; both feed the batched receiver call, which fills
                        // allAbsorbed in the hour-major layout noted below.
                        OptiXNative.RadiationFieldResult[] batchFields2 = BatchRadiationLauncher.LaunchWithBoundaries(
                            sensorPosFlat, sweepDownDirs, sensorPoints.Count,
                            allHours, (float)config.RayOffset, raysPerPt,
                            out OptiXNative.RadiationBoundaryState[] boundaries2);
                        PanelLogger.LogToUrbanTemperatureLog(
                            $"SensorBatchLauncher done | elapsed={Environment.TickCount64 - t2}ms fields={batchFields2.Length}",
                            "RunUrbanTemperature", "SensorBatchGPU");

                        var allAbsorbed = new OptiXNative.ReceiverAbsorbedResult[allHours.Length * sensorPoints.Count];
                        // A nonzero return marks the whole receiver batch as failed, and the
                        // mapping below then uses air temperature + 2 °C as Tmrt for every hour
                        // and sensor.
                        int batchReceiverRes = OptiXWrapper.ComputeReceiverAbsorbedBatched(
                            batchFields2, boundaries2,
                            sensorPoints.Count, allHours.Length,
                            ref rcfg, allAbsorbed);

                        // `allAbsorbed[h * sensorPoints.Count + s]` = hour h, sensor s.
                        var weatherByHour = new WeatherRecord[allHours.Length];
                        // Weather is read once per hour up front so the per-hour solves and the
                        // parallel mapping use the same records.
                        for (int h = 0; h < allHours.Length; h++)
                            weatherByHour[h] = MeteorologyService.Instance.GetConditions(allHours[h]);

                        // ── Pass 3 — per-hour solver iteration ──
                        // Ground temp uses pre-computed batch fields.
                        // No per-hour BatchRadiationLauncher call.
                        for (int h2 = 0; h2 < allHours.Length; h2++)
                        {
                            var ct = allHours[h2];
                            var weather = weatherByHour[h2];
                            // Capture variables for the lambda closure.
                            int hFinal = h2;
                            // This callback only reads the precomputed Pass 1 fields for its hour,
                            // so no GPU launch happens during these solves. hFinal is a
                            // per-iteration copy because the for-loop variable is shared by all
                            // iterations. With no patch centers the placeholder patch reads a
                            // default field and gets zero shortwave.
                            UrbanTemperatureSolver.ComputeRadiationForTs patchComputeRadiation = (tsProvider, time) =>
                            {
                                var patchRadiation = new List<RadiationAbsorption>(patchCount);
                                var patchStates = ((EnergyBalanceTemperatureProvider)tsProvider).GetPatchStatesSnapshot();
                                for (int i = 0; i < patchCount; i++)
                                {
                                    double rho = i < patchMaterials.Length ? patchMaterials[i].Rho_sw : 0.2;
                                    double eps = i < patchMaterials.Length ? patchMaterials[i].Epsilon_lw : 0.9;
                                    var f = i < patchCenters.Count ? batchFields[hFinal * patchCenters.Count + i] : default;
                                    double sigma = 5.670373e-8;
                                    double ts = i < patchStates.Count ? patchStates[i].Ts_K : weather.Temperature_C + 273.15;
                                    double qSW = (f.K_dir + f.K_dif + f.K_ref) * (1.0 - rho);
                                    double qLW = eps * (f.L_sky + f.L_env) * Math.PI - eps * sigma * Math.Pow(ts, 4.0);
                                    patchRadiation.Add(new RadiationAbsorption { Q_sw_abs = qSW, Q_lw_abs = qLW });
                                }
                                return patchRadiation;
                            };
                            // Each hourly solve uses half the configured iterations by integer
                            // division, at least 1 (5 gives 2, 1 gives 1), and a 1 K convergence
                            // tolerance; ray settings stay the same.
                            var iterConfig = new UrbanTemperatureConfig
                            {
                                MaxSolverIterations = Math.Max(1, config.MaxSolverIterations / 2),
                                ConvergenceTolerance_K = 1.0,
                                RaysPerPoint = config.RaysPerPoint,
                                RayOffset = config.RayOffset,
                            };
                            _solver.Solve(scene, ct, patchComputeRadiation, iterConfig);
                        }

                        // Map batch results into sensor_by_hour
                        double batchMet = request.Met ?? 1.2;
                        double batchClo = request.Clo ?? 0.5;
                        // Hours run in parallel; iteration h writes only column h of each
                        // per-sensor array, so no two iterations touch the same element. Met and
                        // clo default to 1.2 and 0.5.
                        Parallel.For(0, allHours.Length, h =>
                        {
                            var weather = weatherByHour[h];
                            for (int i = 0; i < sensorPoints.Count; i++)
                            {
                                int idx = h * sensorPoints.Count + i;
                                double tmrt = batchReceiverRes == 0
                                    ? allAbsorbed[idx].Tmrt_C
                                    : weather.Temperature_C + 2.0;
                                var utci = thermalComfort.ComputeUTCI(weather.Temperature_C, tmrt, weather.WindSpeed_ms, weather.Humidity_0_1);
                                sensorUTCI_by_hour[i][h] = utci.UTCI;
                                sensorTmrt_by_hour[i][h] = tmrt;
                                // PMV receives the wind speed converted by WindAt1_1m, while UTCI
                                // above takes the raw weather wind speed.
                                var pmv = thermalComfort.ComputePMV(weather.Temperature_C, tmrt, ThermalComfortService.WindAt1_1m(weather.WindSpeed_ms), weather.Humidity_0_1, batchMet, batchClo);
                                sensorPMV_by_hour[i][h] = pmv.PMV;
                            }
                        });
                        // Batch results set via individual assignment within the Parallel.For above
                    }).ConfigureAwait(false);

                    // Worst (highest UTCI) hour per sensor
                    worstHourPerSensor = new int[sensorPoints.Count];
                    // A strict greater-than keeps the earliest hour on ties; peakUtci is the
                    // highest value over all sensors and is only logged. The branch guarantees at
                    // least one sensor, so index 0 in the log exists.
                    double peakUtci = double.MinValue;
                    for (int s = 0; s < sensorPoints.Count; s++)
                    {
                        int worstHour = 0;
                        double maxUtci = double.MinValue;
                        for (int h = 0; h < allHours.Length; h++)
                        {
                            if (sensorUTCI_by_hour[s][h] > maxUtci)
                            {
                                maxUtci = sensorUTCI_by_hour[s][h];
                                worstHour = h;
                            }
                        }
                        worstHourPerSensor[s] = worstHour;
                        if (maxUtci > peakUtci) peakUtci = maxUtci;
                    }
                    PanelLogger.LogToUrbanTemperatureLog(
                        $"Multi-hour sweep done | scope={timeScope} hours={allHours.Length} sensors={sensorPoints.Count} peakUTCI={peakUtci:F1}°C worstHour={allHours[worstHourPerSensor[0]]:o}",
                        "RunUrbanTemperature", "Sweep");
                }

                // 3. Run solver for current time state (thermal equilibrium snapshot).
                // This produces the canonical state used for visualization and the panel display.
                // The multi-hour sensor_by_hour data is computed separately (correct as-is).
                PanelLogger.LogToUrbanTemperatureLog(
                    $"Single-snapshot solver starting | time={timeState:o} iters={config.MaxSolverIterations}",
                    "RunUrbanTemperature", "Solver");
                // The snapshot solve at timeState runs even after a sweep; its surface
                // temperatures are what get cached, colored and returned. It uses the full config
                // and the GPU-or-fallback callback.
                long solverStart = Environment.TickCount64;
                var solution = await Task.Run(() => _solver.Solve(scene, timeState, computeRadiation, config)).ConfigureAwait(false);
                PanelLogger.LogToUrbanTemperatureLog(
                    $"Solver done | elapsed={Environment.TickCount64 - solverStart}ms iters={solution.IterationsPerformed} converged={solution.Converged} patches={solution.SurfaceTemperatures_K.Length} minTs={solution.SurfaceTemperatures_K.Min():F1}K maxTs={solution.SurfaceTemperatures_K.Max():F1}K",
                    "RunUrbanTemperature", "Solver");

                // Compute sensor pMRT at the final thermal equilibrium state.
                if (sensorPoints.Count > 0)
                {
                    // Sensor comfort at the snapshot time is recomputed only if the GPU receiver
                    // call succeeds; otherwise the solver's own sensor arrays are returned
                    // unchanged.
                    var finalSensorData = new float[sensorPoints.Count * 3];
                    for (int s = 0; s < sensorPoints.Count; s++)
                    {
                        finalSensorData[s * 3] = (float)sensorPoints[s].X;
                        finalSensorData[s * 3 + 1] = (float)sensorPoints[s].Y;
                        finalSensorData[s * 3 + 2] = (float)sensorPoints[s].Z;
                    }
                    var oorientationHuman = new OptiXNative.ReceiverConfig { Type = 0, Orientation = new OptiXNative.Float3 { x = 0f, y = 0f, z = 1f }, Area_m2 = 1.8f, Alpha_sw = 0.7f, Alpha_lw = 0.97f };
                    int raysPerPoint = Math.Max(1, config.RaysPerPoint);
                    var ss = new OptiXNative.ReceiverAbsorbedResult[sensorPoints.Count];
                    // On a zero return the solution is rebuilt: surface temperatures, iteration
                    // count and convergence carry over, and every sensor metric comes from the
                    // receiver Tmrt and the weather at timeState.
                    if (OptiXWrapper.ComputeReceiverAbsorbed(finalSensorData, sensorPoints.Count, ref oorientationHuman, (float)config.RayOffset, raysPerPoint, ss) == 0)
                    {
                        var sensorTmrt = new double[sensorPoints.Count];
                        var sensorUTCI = new double[sensorPoints.Count];
                        var sensorPMVArr = new double[sensorPoints.Count];
                        var sensorPPDArr = new double[sensorPoints.Count];
                        var sensorHI = new double[sensorPoints.Count];
                        var sensorWC = new double[sensorPoints.Count];
                        var sensorHmdx = new double[sensorPoints.Count];
                        var weather = MeteorologyService.Instance.GetConditions(timeState);
                        var thermalComfort = new ThermalComfortService();
                        double met = request.Met ?? 1.2;
                        double clo = request.Clo ?? 0.5;
                        for (int i = 0; i < sensorPoints.Count; i++)
                        {
                            sensorTmrt[i] = ss[i].Tmrt_C;
                            var utci = thermalComfort.ComputeUTCI(weather.Temperature_C, sensorTmrt[i], weather.WindSpeed_ms, weather.Humidity_0_1);
                            sensorUTCI[i] = utci.UTCI;
                            var pmv = thermalComfort.ComputePMV(weather.Temperature_C, sensorTmrt[i], ThermalComfortService.WindAt1_1m(weather.WindSpeed_ms), weather.Humidity_0_1, met, clo);
                            sensorPMVArr[i] = pmv.PMV;
                            sensorPPDArr[i] = pmv.PPD;
                            // Heat index, wind chill and humidex take only weather inputs here, so
                            // every sensor receives the same three values.
                            var extra = thermalComfort.ComputeStressIndices(weather.Temperature_C, weather.Humidity_0_1, weather.WindSpeed_ms);
                            sensorHI[i] = extra.HeatIndex_C;
                            sensorWC[i] = extra.WindChill_C;
                            sensorHmdx[i] = extra.Humidex_C;
                        }
                        solution = new TemperatureSolution
                        {
                            SurfaceTemperatures_K = solution.SurfaceTemperatures_K,
                            SensorTmrt_C = sensorTmrt,
                            SensorUTCI_C = sensorUTCI,
                            SensorPMV = sensorPMVArr,
                            SensorPPD_Pct = sensorPPDArr,
                            SensorHeatIndex_C = sensorHI,
                            SensorWindChill_C = sensorWC,
                            SensorHumidex_C = sensorHmdx,
                            IterationsPerformed = solution.IterationsPerformed,
                            Converged = solution.Converged
                        };
                    }
                }

                // 4. Build colored meshes (grid-aware when analysis surfaces provide specific cells)
                var tempPalette = ParsePalette(request.TemperatureGradientColors);
                var svfPalette2 = ParsePalette(request.SvfGradientColors);
                // The whole cache is swapped under one lock, so readers see either the old result
                // or the new one, never a mix. Grid slices are stored only when at least one was
                // built.
                lock (_stateLock)
                {
                    _lastSolution = solution;
                    _lastScene = scene;
                    _lastPatchSvf = capturedSvf;
                    _lastPatchObjects = patchSourceObjects;
                    _lastPatchCenters = patchCenters;
                    _lastGridSurfaces = gridSurfaces.Count > 0 ? gridSurfaces : null;
                    _lastHasAnalysisSurfaces = hasAnalysisSurfaces;
                    // Persist palettes so live-mode reanalysis uses the same colours
                    // even when no new palette is sent in the live-update request.
                    _lastTempPalette = tempPalette;
                    _lastSvfPalette = svfPalette2;
                }
                // Persist state to disk
                UrbanTemperatureStateManager.Instance.SaveResults(solution, capturedSvf);
                // Results and SVF are saved on every successful run; the config is saved only when
                // the request carried one.
                if (request.Config != null)
                    UrbanTemperatureStateManager.Instance.SaveConfig(request.Config);

                // Build colored meshes on solver thread (BuildColoredMeshes is pure math,
                // no RhinoObject modification). Dispatch to UI thread only for final
                // AddMesh + Redraw so the solver thread is never blocked.
                var coloredMeshes = hasAnalysisSurfaces
                    ? BuildColoredMeshesGrid(solution, gridSurfaces.Count > 0 ? gridSurfaces : null, tempPalette)
                    : BuildColoredMeshes(doc, patchSourceObjects, solution, tempPalette);

                // The conduit range is the solver's min–max surface temperature widened to at
                // least 1 K, so patches all at 300 K give 300–301 K. When no colored mesh was
                // built the conduit is not updated.
                if (coloredMeshes.Count > 0)
                {
                    double minK = solution.SurfaceTemperatures_K.Length > 0 ? solution.SurfaceTemperatures_K.Min() : 273.0;
                    double maxK = solution.SurfaceTemperatures_K.Length > 0 ? solution.SurfaceTemperatures_K.Max() : 340.0;
                    if (maxK - minK < 1.0) maxK = minK + 1.0;
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        UrbanTemperatureHighlightConduit.SetColoredMeshes(coloredMeshes, minK, maxK);
                        UrbanTemperatureHighlightConduit.Enable();
                    });
                }

                // Only sensor 0 is logged; NaN stands in when there are no sensor values.
                double rep = solution.SensorUTCI_C.Length > 0 ? solution.SensorUTCI_C[0] : double.NaN;
                double repT = solution.SensorTmrt_C.Length > 0 ? solution.SensorTmrt_C[0] : double.NaN;
                PanelLogger.LogToUrbanTemperatureLog(
                    $"Run SUCCESS | totalElapsed={Environment.TickCount64 - runStart}ms | UTCI[0]={rep:F1}°C Tmrt[0]={repT:F1}°C | scope={timeScope} hourlyResults={hourlyTimestamps?.Length ?? 0}",
                    "RunUrbanTemperature", "Done");
                lifecycle.Complete();
                // Empty comfort arrays are returned as null, while the UTCI and Tmrt arrays are
                // passed as they are.
                return new RunUrbanTemperatureResponse
                {
                    Success = true,
                    SurfaceTemperatures_K = solution.SurfaceTemperatures_K,
                    SensorUTCI_C = solution.SensorUTCI_C,
                    SensorTmrt_C = solution.SensorTmrt_C,
                    SensorPMV = solution.SensorPMV.Length > 0 ? solution.SensorPMV : null,
                    SensorPPD_Pct = solution.SensorPPD_Pct.Length > 0 ? solution.SensorPPD_Pct : null,
                    SensorHeatIndex_C = solution.SensorHeatIndex_C.Length > 0 ? solution.SensorHeatIndex_C : null,
                    SensorWindChill_C = solution.SensorWindChill_C.Length > 0 ? solution.SensorWindChill_C : null,
                    SensorHumidex_C = solution.SensorHumidex_C.Length > 0 ? solution.SensorHumidex_C : null,
                    IterationsPerformed = solution.IterationsPerformed,
                    Converged = solution.Converged,
                    SensorUTCI_by_hour = sensorUTCI_by_hour,
                    SensorTmrt_by_hour = sensorTmrt_by_hour,
                    SensorPMV_by_hour = sensorPMV_by_hour,
                    WorstHourPerSensor = worstHourPerSensor,
                    HourlyTimestamps = hourlyTimestamps,
                    PatchSVF = capturedSvf,
                    QualityWarning    = qualityWarning,
                    PatchConfidence   = capturedConfidence
                };
            }
            catch (Exception ex)
            {
                // Errors from any stage, including awaited background work, land here and become a
                // failed response instead of an exception for the caller.
                PanelLogger.LogError($"UrbanTemperatureHandler: Run failed - {ex.Message}");
                PanelLogger.LogToUrbanTemperatureLog(
                    $"Run FAILED | elapsed={Environment.TickCount64 - runStart}ms | {ex.GetType().Name}: {ex.Message}",
                    "RunUrbanTemperature", "Error");
                lifecycle.Fail(ex);
                return new RunUrbanTemperatureResponse { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Returns a new list each time, keeping input order; duplicates are not removed.
        /// </summary>
        private static List<Guid> ParseGuids(List<string>? ids)
        {
            if (ids == null || ids.Count == 0) return new List<Guid>();
            var result = new List<Guid>();
            foreach (var s in ids)
                if (!string.IsNullOrEmpty(s) && Guid.TryParse(s, out var g))
                    result.Add(g);
            return result;
        }

        /// <summary>
        /// A null in any of the three lists gives no sensors; extra entries in longer lists are
        /// ignored, so lengths 5, 4 and 6 give 4 points.
        /// </summary>
        private static List<Point3d> ParseSensorPoints(List<double>? x, List<double>? y, List<double>? z)
        {
            if (x == null || y == null || z == null)
                return new List<Point3d>();
            var n = Math.Min(Math.Min(x.Count, y.Count), z.Count);
            var result = new List<Point3d>(n);
            for (int i = 0; i < n; i++)
                result.Add(new Point3d(x[i], y[i], z[i]));
            return result;
        }

        /// <summary>
        /// Anything other than "day" or "year" returns the base time alone. "day" gives 24 hourly
        /// times from midnight of baseTime's date, keeping its kind; "year" gives 8760 hourly UTC
        /// times from 1 January, which is 365 days, so in a leap year the list ends at the close of
        /// 30 December.
        /// </summary>
        private static DateTime[] ExpandTimeScope(DateTime baseTime, string scope)
        {
            switch (scope)
            {
                case "day":
                {
                    var dayBase = baseTime.Date;
                    return Enumerable.Range(0, 24).Select(h => dayBase.AddHours(h)).ToArray();
                }
                case "year":
                {
                    var yearBase = new DateTime(baseTime.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    return Enumerable.Range(0, 8760).Select(h => yearBase.AddHours(h)).ToArray();
                }
                default:
                    return new DateTime[] { baseTime };
            }
        }

        /// <summary>
        /// Looks each id up in the given document, keeps input order and silently skips ids with no
        /// object.
        /// </summary>
        private static List<RhinoObject> GetObjects(RhinoDoc doc, List<Guid> ids)
        {
            var result = new List<RhinoObject>();
            foreach (var id in ids)
            {
                var obj = doc.Objects.FindId(id);
                if (obj != null) result.Add(obj);
            }
            return result;
        }

        /// <summary>
        /// Builds colored meshes (monotone per face) for each surface temp patch,
        /// for the temperature mode.
        /// </summary>
        private static Dictionary<Guid, Mesh> BuildColoredMeshes(RhinoDoc doc, List<RhinoObject> patchObjects, TemperatureSolution solution, Color[]? palette = null)
        {
            var result = new Dictionary<Guid, Mesh>();
            if (solution.SurfaceTemperatures_K.Length == 0) return result;

            // Colors span this solution's own min and max, widened to 1 K as for the conduit, so
            // the palette is always fully used.
            double minK = solution.SurfaceTemperatures_K.Min();
            double maxK = solution.SurfaceTemperatures_K.Max();
            if (maxK - minK < 1.0) maxK = minK + 1.0;

            // A caller palette must have at least two colors; otherwise HeatmapPresets.Temperature
            // is used.
            var colorPalette = palette != null && palette.Length >= 2 ? palette : HeatmapPresets.Temperature;

            // Patch i pairs with patchObjects[i], and the loop stops at the shorter list. Entries
            // are keyed by object id, so if an object sits at several patch indices the last one's
            // color wins.
            for (int i = 0; i < patchObjects.Count && i < solution.SurfaceTemperatures_K.Length; i++)
            {
                var obj = patchObjects[i];
                var color = HeatmapPresets.ColorFromValue(solution.SurfaceTemperatures_K[i], minK, maxK, colorPalette);
                Mesh? meshToColor = null;

                // Meshes are duplicated, and breps and extrusions re-meshed with fast render
                // settings, so document geometry is left untouched.
                if (obj.Geometry is Mesh mesh)
                {
                    meshToColor = mesh.DuplicateMesh();
                }
                else if (obj.Geometry is Brep brep)
                {
                    var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
                    if (meshes != null && meshes.Length > 0)
                    {
                        meshToColor = new Mesh();
                        foreach (var m in meshes) meshToColor.Append(m);
                    }
                }
                else if (obj.Geometry is Surface surf && !(obj.Geometry is Extrusion))
                {
                    // Extrusion derives from Surface in RhinoCommon, so it is excluded here and
                    // reaches the Brep conversion below.
                    meshToColor = Mesh.CreateFromSurface(surf, MeshingParameters.FastRenderMesh);
                }
                else if (obj.Geometry is Extrusion ext)
                {
                    var extBrep = ext.ToBrep();
                    if (extBrep != null)
                    {
                        var meshes = Mesh.CreateFromBrep(extBrep, MeshingParameters.FastRenderMesh);
                        if (meshes != null && meshes.Length > 0)
                        {
                            meshToColor = new Mesh();
                            foreach (var m in meshes) meshToColor.Append(m);
                        }
                    }
                }

                // Objects whose geometry matches no branch, or whose meshing fails or gives an
                // invalid mesh, get no entry.
                if (meshToColor != null && meshToColor.IsValid)
                {
                    // Set monotone vertex colors for face-based coloring
                    meshToColor.VertexColors.CreateMonotoneMesh(color);
                    result[obj.Id] = meshToColor;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds colored meshes (monotone per face coloured by SVF) for the SVF visualisation mode.
        /// Same mesh-copying logic as BuildColoredMeshes but coloured with SvfColorScale.
        /// </summary>
        private static Dictionary<Guid, Mesh> BuildColoredMeshesSvf(RhinoDoc doc, List<RhinoObject> patchObjects, double[] patchSvf, Color[]? palette = null)
        {
            var result = new Dictionary<Guid, Mesh>();
            // SVF is colored on a fixed 0–1 range. Without a usable palette each value goes
            // through UrbanTemperatureConduit.SvfToColor instead of HeatmapPresets.
            if (patchSvf.Length == 0) return result;

            var colorPalette = palette != null && palette.Length >= 2 ? palette : null;
            for (int i = 0; i < patchObjects.Count && i < patchSvf.Length; i++)
            {
                var obj = patchObjects[i];
                var color = colorPalette != null
                    ? HeatmapPresets.ColorFromValue(patchSvf[i], 0.0, 1.0, colorPalette)
                    : UrbanTemperatureConduit.SvfToColor(patchSvf[i]);
                Mesh? meshToColor = null;

                if (obj.Geometry is Mesh mesh)
                    meshToColor = mesh.DuplicateMesh();
                else if (obj.Geometry is Brep brep)
                {
                    var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
                    if (meshes != null && meshes.Length > 0) { meshToColor = new Mesh(); foreach (var m in meshes) meshToColor.Append(m); }
                }
                else if (obj.Geometry is Surface surf && !(obj.Geometry is Extrusion))
                    meshToColor = Mesh.CreateFromSurface(surf, MeshingParameters.FastRenderMesh);
                else if (obj.Geometry is Extrusion ext)
                {
                    var b = ext.ToBrep();
                    if (b != null) { var meshes = Mesh.CreateFromBrep(b, MeshingParameters.FastRenderMesh); if (meshes != null && meshes.Length > 0) { meshToColor = new Mesh(); foreach (var m in meshes) meshToColor.Append(m); } }
                }
                if (meshToColor != null && meshToColor.IsValid)
                {
                    meshToColor.VertexColors.CreateMonotoneMesh(color);
                    result[obj.Id] = meshToColor;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds colored meshes for grid-based analysis surface patches.
        /// Each grid surface is triangulated and vertex-colored per cell —
        /// giving a smooth per-pixel gradient across the analysis surface.
        /// </summary>
        private static Dictionary<Guid, Mesh> BuildColoredMeshesGrid(
            TemperatureSolution solution,
            List<GridSurfaceSlice>? gridSurfaces,
            Color[]? palette = null)
        {
            // Values are converted to float and colored against the solution's min–max range
            // widened to 1 K, the same range the conduit receives.
            var result = new Dictionary<Guid, Mesh>();
            if (solution.SurfaceTemperatures_K.Length == 0 || gridSurfaces == null || gridSurfaces.Count == 0)
                return result;

            float minK = (float)solution.SurfaceTemperatures_K.Min();
            float maxK = (float)solution.SurfaceTemperatures_K.Max();
            if (maxK - minK < 1.0f) maxK = minK + 1.0f;

            // Build per-patch value array (aligned with patchCenters order)
            var allValues = new float[solution.SurfaceTemperatures_K.Length];
            for (int i = 0; i < allValues.Length; i++)
                allValues[i] = (float)solution.SurfaceTemperatures_K[i];

            var colorPalette = palette != null && palette.Length >= 2 ? palette : HeatmapPresets.Temperature;

            // Each surface slice gets its own work mesh and vertex colors.
            foreach (var surf in gridSurfaces)
            {
                // Each slice becomes one mesh keyed by a fresh Guid, so entries never collide and
                // keys do not map back to document objects; slices that yield no faces are
                // dropped.
                var mesh = BuildSurfaceMesh(surf, allValues, colorPalette, minK, maxK);
                if (mesh != null && mesh.Faces.Count > 0)
                    result[Guid.NewGuid()] = mesh;
            }

            return result;
        }

        /// <summary>
        /// Builds colored meshes for grid-based analysis surfaces for SVF mode.
        /// </summary>
        private static Dictionary<Guid, Mesh> BuildColoredMeshesGridSvf(
            double[] patchSvf,
            List<GridSurfaceSlice>? gridSurfaces,
            Color[]? palette = null)
        {
            var result = new Dictionary<Guid, Mesh>();
            // Same as the temperature grid path, but on a fixed 0–1 range with HeatmapPresets.Svf
            // as the default palette.
            if (patchSvf.Length == 0 || gridSurfaces == null || gridSurfaces.Count == 0)
                return result;

            // Build per-patch SVF value array (aligned with patchCenters order)
            var allValues = new float[patchSvf.Length];
            for (int i = 0; i < allValues.Length; i++)
                allValues[i] = (float)patchSvf[i];

            var colorPalette = palette != null && palette.Length >= 2 ? palette : HeatmapPresets.Svf;

            foreach (var surf in gridSurfaces)
            {
                var mesh = BuildSurfaceMesh(surf, allValues, colorPalette, 0f, 1f);
                if (mesh != null && mesh.Faces.Count > 0)
                    result[Guid.NewGuid()] = mesh;
            }

            return result;
        }

        /// <summary>
        /// Slices per-valid-point values out of a combined mesh-point array,
        /// reloading them with their parametric grid positions so the viz
        /// layer can map values to the surface.
        /// </summary>
        private static float[] ExpandValuesToFullGrid(List<GridGenerator.GridPoint> fullGrid, float[] validOnlyValues, int offset)
        {
            // Walks the full grid in order: the k-th valid point receives validOnlyValues[offset +
            // k] and invalid points get 0. With offset 90 and points valid, invalid, valid, the
            // result is [v90, 0, v91]. Valid points past the array length, and indices beyond its
            // end, also get 0.
            var result = new float[fullGrid.Count];
            int valIdx = 0;
            for (int i = 0; i < fullGrid.Count; i++)
            {
                if (fullGrid[i].IsValid && valIdx < validOnlyValues.Length)
                {
                    int combinedIdx = offset + valIdx;
                    result[i] = combinedIdx < validOnlyValues.Length ? validOnlyValues[combinedIdx] : 0f;
                    valIdx++;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a colored plane mesh for a single grid surface slice.
        /// When a work mesh exists (multi-face or trim-refined surfaces),
        /// extracts position/validity from the vertices and routes through
        /// StudyMeshFallback — production-tested and handles mesh-specific issues.
        /// For single-face surfaces without a work mesh, uses HeatmapPresets
        /// with the brep's UV topology.
        /// </summary>
        private static Mesh? BuildSurfaceMesh(
            GridSurfaceSlice surf,
            float[] allValues,
            Color[] palette,
            float minVal,
            float maxVal)
        {
            // Positions, normals and validity come from the full grid, so every array lines up
            // with the expanded values.
            GridGenerator.ToHeatmapArrays(surf.Grid, out var gridPositions, out var gridNormals, out var gridValid);
            var fullValues = ExpandValuesToFullGrid(surf.Grid, allValues, surf.Offset);

            // When a work mesh exists, reconstruct grid data from its vertices and
            // route through StudyMeshFallback's formula colorization path.
            if (surf.WorkMesh != null && surf.WorkMesh.Vertices.Count == gridPositions.Length)
            {
                // Used only when the work mesh has exactly one vertex per grid point, the rule
                // already applied when the slice was built, so vertex k takes value k.
                return StudyMeshFallback.CreateColoredMeshFromGeometry(
                    surf.WorkMesh,
                    gridPositions,
                    fullValues,
                    palette,
                    minVal,
                    maxVal,
                    out _,
                    useFaceColoring: false);
            }

            // No work mesh — fall through to BuildWithVertexValues (brep UV path).
            bool hasAnyInvalid = gridValid.Any(v => !v);
            // The validity mask is passed only when some point is invalid. U and V come from the
            // UV generators and stay 0 for slices that had no UV grid.
            return HeatmapPresets.BuildWithVertexValues(
                gridPositions,
                gridNormals,
                surf.U,
                surf.V,
                fullValues,
                palette,
                minVal,
                maxVal,
                useFaceColoring: false,
                validMask: hasAnyInvalid ? gridValid : null,
                edgeBoundaryT: null,
                cellCentreValid: null,
                colorInterpolation: null,
                gaussianSigma: 0f).mesh;
        }

        /// <summary>
        /// Best-effort estimate of half the grid cell size when face topology is unavailable.
        /// Used to size VertexQuads matching GenerateGridFromBrep's actualHalfSize.
        /// </summary>
        private static double EstimateGridHalfSize(List<GridGenerator.GridPoint> pts)
        {
            // Treats the whole list as a single slice.
            return EstimateGridHalfSize(pts, 0, pts.Count);
        }

        /// <summary>
        /// Best-effort estimate of half the grid cell size for a specific grid slice.
        /// Samples adjacent points within the slice to find typical spacing.
        /// </summary>
        private static double EstimateGridHalfSize(List<GridGenerator.GridPoint> pts, int offset, int count)
        {
            // Looks at up to 20 consecutive points from offset and takes the smallest gap above
            // 1e-6 as the spacing; the half size is 0.48 of it, so 1 m spacing gives 0.48. Fewer
            // than two points, or no usable gap, gives 0.45.
            if (count < 2) return 0.45;
            double dmin = double.MaxValue;
            int sample = Math.Min(offset + count, pts.Count) - offset;
            sample = Math.Min(sample, 20);
            for (int i = offset; i < offset + sample - 1; i++)
            {
                double d = pts[i].Position.DistanceTo(pts[i + 1].Position);
                if (d > 1e-6 && d < dmin) dmin = d;
            }
            if (dmin >= double.MaxValue) return 0.45;
            return dmin * 0.48; // slightly larger than half-spacing to close gaps between cells
        }

        /// <summary>
        /// Appends a single-point quad to a working mesh — matches GenerateGridFromBrep's
        /// VertexQuad approach but without needing trim boundary info.
        /// </summary>
        private static void AppendGridPointQuad(Rhino.Geometry.Mesh mesh, Point3d pos, Vector3d normal, double halfSize, Color color)
        {
            // GridPoint normals should always be unit length, but defend against zero
            // (e.g. diagonal-adjacent points or edge-extrapolation artifacts).
            var n = normal;
            if (!n.Unitize()) n = Vector3d.ZAxis;
            // Build two orthonormal axes perpendicular to the surface normal
            var up = Math.Abs(n.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis;
            // The helper axis is +Z unless the normal is within about 25° of vertical (|n.z| ≥
            // 0.9), where +X keeps the cross product well-conditioned; u, v and n then form a
            // right-handed frame.
            var u = Vector3d.CrossProduct(up, n);
            if (!u.Unitize()) u = Vector3d.XAxis;
            var v = Vector3d.CrossProduct(n, u);

            // Scale by halfSize to form a quad roughly spanning one grid cell
            u *= halfSize;
            v *= halfSize;

            // Corners go counter-clockwise around pos when viewed from the normal side, forming a
            // square of side 2 × halfSize. Each vertex gets the same color, so the color list
            // grows in step with the vertex list as long as the two matched before.
            int baseIdx = mesh.Vertices.Count;
            mesh.Vertices.Add(pos - u - v);
            mesh.Vertices.Add(pos + u - v);
            mesh.Vertices.Add(pos + u + v);
            mesh.Vertices.Add(pos - u + v);

            mesh.VertexColors.Add(color);
            mesh.VertexColors.Add(color);
            mesh.VertexColors.Add(color);
            mesh.VertexColors.Add(color);

            mesh.Faces.AddFace(baseIdx, baseIdx + 1, baseIdx + 2, baseIdx + 3);
        }

        /// <summary>
        /// Validates ids, stores the request, persists live settings, registers the watcher and
        /// starts the first reanalysis without waiting for it. Success only means the analysis was
        /// started; errors during it appear in the log, not in this response.
        /// </summary>
        public async Task<EnableLiveUrbanTemperatureResponse> HandleEnableLiveUrbanTemperatureAsync(EnableLiveUrbanTemperatureRequest request)
        {
            // Awaiting a completed task does not yield, so this handler and the start of each
            // fire-and-forget reanalysis run synchronously on the caller's thread until their
            // first incomplete await.
            await Task.CompletedTask;
            try
            {
                PanelLogger.LogInfo("UrbanTemperatureHandler: EnableLive — entering handler");
                PanelLogger.Flush();

                var buildingIds = ParseGuids(request.BuildingObjectIds);
                var groundIds = ParseGuids(request.GroundObjectIds);
                var vegIds = ParseGuids(request.VegetationObjectIds);
                var analysisSurfaceIds = ParseGuids(request.AnalysisSurfaceObjectIds);

                // Ids are only parsed here, not looked up, so ids missing from the document pass
                // this check and the later run reports no geometry.
                if (buildingIds.Count == 0 && groundIds.Count == 0 && vegIds.Count == 0)
                {
                    return new EnableLiveUrbanTemperatureResponse { Success = false, Error = "No geometry selected. Add at least one building, ground, or vegetation object." };
                }

                // Store for re-use when watcher detects changes
                _lastLiveRequest = request;
                // The request object itself is kept; UpdateLive later mutates it in place.
                _isLiveMode = true;

                PanelLogger.LogInfo($"UrbanTemperatureHandler: EnableLive — parsed {buildingIds.Count} buildings, {groundIds.Count} ground, {vegIds.Count} veg, {analysisSurfaceIds.Count} analysis-surfaces");
                    PanelLogger.Flush();

                // Persist live mode state
                UrbanTemperatureStateManager.Instance.SaveLiveModeState(
                    true, buildingIds, groundIds, vegIds, analysisSurfaceIds,
                    request.GridSpacing ?? 1.0, request.InvalidationRadius,
                    request.Met ?? 1.2, request.Clo ?? 0.5,
                    request.TemperatureGradientColors, request.SvfGradientColors);

                if (request.Config != null)
                    UrbanTemperatureStateManager.Instance.SaveConfig(request.Config);

                // Start watchers
                PanelLogger.LogInfo("UrbanTemperatureHandler: EnableLive — starting watcher");
                    PanelLogger.Flush();

                // The watcher callback and the direct call below both go through
                // SafeTriggerReanalysisAsync; the discard keeps the callback synchronous, and its
                // exceptions are logged inside that method.
                UrbanTemperatureWatcherService.Instance.Enable(
                    buildingIds, groundIds, vegIds, analysisSurfaceIds,
                    () => { _ = SafeTriggerReanalysisAsync(); });

                PanelLogger.LogInfo("UrbanTemperatureHandler: EnableLive — watcher enabled, queuing initial analysis");
                    PanelLogger.Flush();

                // Run initial analysis — SafeTriggerReanalysisAsync catches its own exceptions
                _ = SafeTriggerReanalysisAsync();

                return new EnableLiveUrbanTemperatureResponse { Success = true, IsLiveMode = true };
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"UrbanTemperatureHandler: EnableLive failed: {ex.Message}");
                PanelLogger.Flush();
                return new EnableLiveUrbanTemperatureResponse { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Live mode is switched off first so new triggers return at once, then any queued
        /// follow-up is cleared, then the watcher and persisted state are removed. A run already in
        /// progress is not stopped; it finishes and does not re-queue, since a follow-up needs live
        /// mode.
        /// </summary>
        public Task<DisableLiveUrbanTemperatureResponse> HandleDisableLiveUrbanTemperatureAsync(DisableLiveUrbanTemperatureRequest request)
        {
            try
            {
                _isLiveMode = false;
                lock (_liveLock) _reanalysisQueued = false;
                UrbanTemperatureWatcherService.Instance.Disable();
                UrbanTemperatureStateManager.Instance.ClearLiveModeState();
                // Disable the conduit on the UI thread
                RhinoApp.InvokeOnUiThread(() => UrbanTemperatureHighlightConduit.Disable());
                PanelLogger.LogInfo("UrbanTemperatureHandler: DisableLive — live mode disabled");
                    PanelLogger.Flush();
                return Task.FromResult(new DisableLiveUrbanTemperatureResponse { Success = true, IsLiveMode = false });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"UrbanTemperatureHandler: DisableLive failed: {ex.Message}");
                return Task.FromResult(new DisableLiveUrbanTemperatureResponse { Success = false, Error = ex.Message });
            }
        }

        /// <summary>
        /// Updates geometry/time/palette while live mode is active.
        /// Re-registers watchers with the new geometry IDs and triggers re-analysis.
        /// </summary>
        public async Task<UpdateLiveUrbanTemperatureResponse> HandleUpdateLiveUrbanTemperatureAsync(UpdateLiveUrbanTemperatureRequest request)
        {
            try
            {
                // Requires an earlier Enable on this instance; fields left null or empty keep
                // their stored values.
                if (!_isLiveMode || _lastLiveRequest == null)
                    return new UpdateLiveUrbanTemperatureResponse { Success = false, Error = "Live mode not active." };

                // Merge changes into the stored request
                if (request.BuildingObjectIds      != null) _lastLiveRequest.BuildingObjectIds      = request.BuildingObjectIds;
                if (request.GroundObjectIds        != null) _lastLiveRequest.GroundObjectIds        = request.GroundObjectIds;
                if (request.VegetationObjectIds    != null) _lastLiveRequest.VegetationObjectIds    = request.VegetationObjectIds;
                if (request.AnalysisSurfaceObjectIds != null) _lastLiveRequest.AnalysisSurfaceObjectIds = request.AnalysisSurfaceObjectIds;
                if (request.GridSpacing            != null) _lastLiveRequest.GridSpacing            = request.GridSpacing;
                if (request.GridResolution         != null) _lastLiveRequest.GridResolution         = request.GridResolution;
                if (!string.IsNullOrEmpty(request.AnalysisTimeIso))
                    _lastLiveRequest.AnalysisTimeIso = request.AnalysisTimeIso;
                if (!string.IsNullOrEmpty(request.TimeScope))
                    _lastLiveRequest.TimeScope = request.TimeScope;
                if (request.Config                 != null) _lastLiveRequest.Config                 = request.Config;
                if (request.Met                    != null) _lastLiveRequest.Met                    = request.Met;
                if (request.Clo                    != null) _lastLiveRequest.Clo                    = request.Clo;
                // InvalidationRadius is only stored and persisted here; a request that changes
                // nothing else triggers neither reanalysis nor recoloring.
                if (request.InvalidationRadius     != null) _lastLiveRequest.InvalidationRadius     = request.InvalidationRadius.Value;
                // Decided from what this request carried, before the palettes are merged.
                bool paletteChanged = request.TemperatureGradientColors != null || request.SvfGradientColors != null;
                if (request.TemperatureGradientColors != null) _lastLiveRequest.TemperatureGradientColors = request.TemperatureGradientColors;
                if (request.SvfGradientColors        != null) _lastLiveRequest.SvfGradientColors        = request.SvfGradientColors;

                // Persist state
                UrbanTemperatureStateManager.Instance.SaveLiveModeState(
                    true,
                    ParseGuids(_lastLiveRequest.BuildingObjectIds),
                    ParseGuids(_lastLiveRequest.GroundObjectIds),
                    ParseGuids(_lastLiveRequest.VegetationObjectIds),
                    ParseGuids(_lastLiveRequest.AnalysisSurfaceObjectIds),
                    _lastLiveRequest.GridSpacing ?? 1.0,
                    _lastLiveRequest.InvalidationRadius,
                    _lastLiveRequest.Met ?? 1.2,
                    _lastLiveRequest.Clo ?? 0.5,
                    _lastLiveRequest.TemperatureGradientColors,
                    _lastLiveRequest.SvfGradientColors);

                // Re-register watchers with updated geometry and trigger re-analysis.
                // Skip re-analysis when only the gradient palette changed — viz
                // re-coloring is handled in the block below.
                bool geometryChanged = request.BuildingObjectIds != null ||
                    request.GroundObjectIds != null ||
                    request.VegetationObjectIds != null ||
                    request.AnalysisSurfaceObjectIds != null ||
                    request.GridSpacing != null ||
                    request.GridResolution != null ||
                    request.Config != null ||
                    request.Met != null ||
                    request.Clo != null ||
                    !string.IsNullOrEmpty(request.AnalysisTimeIso) ||
                    !string.IsNullOrEmpty(request.TimeScope);

                // True for any change to ids, grid settings, config, met, clo, time or scope. That
                // path re-registers the watcher with the merged ids and re-runs the analysis,
                // which also picks up merged palettes, so the palette-only branch is skipped.
                if (geometryChanged)
                {
                    UrbanTemperatureWatcherService.Instance.Enable(
                        ParseGuids(_lastLiveRequest.BuildingObjectIds),
                        ParseGuids(_lastLiveRequest.GroundObjectIds),
                        ParseGuids(_lastLiveRequest.VegetationObjectIds),
                        ParseGuids(_lastLiveRequest.AnalysisSurfaceObjectIds),
                        () => { _ = SafeTriggerReanalysisAsync(); });
                    _ = SafeTriggerReanalysisAsync();
                }
                else if (paletteChanged)
                {
                    // Only viz colors changed — re-color the existing conduit.
                    var newTempPalette = ParsePalette(_lastLiveRequest.TemperatureGradientColors);
                    // Parsed from the merged request; a list that parses to null leaves the cached
                    // palette unchanged.
                    var newSvfPalette  = ParsePalette(_lastLiveRequest.SvfGradientColors);
                    // Run on a background task — ApplyPaletteToCurrentMeshes touches
                    // _lastSolution / _lastPatchSvf / _lastPatchObjects and builds
                    // colored meshes.
                    await Task.Run(() => ApplyPaletteToCurrentMeshes(newTempPalette, newSvfPalette));
                }

                return new UpdateLiveUrbanTemperatureResponse { Success = true };
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"UrbanTemperatureHandler: UpdateLive failed: {ex.Message}");
                PanelLogger.Flush();
                return new UpdateLiveUrbanTemperatureResponse { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Safely wraps TriggerReanalysisAsync with a top-level catch.
        /// Using `async void` directly would silently swallow any exception into a broken unhandled-async-void state.
        /// </summary>
        private async System.Threading.Tasks.Task SafeTriggerReanalysisAsync()
        {
            // Always completes normally; failures are logged with type, message and stack trace,
            // so callers can safely discard the returned task.
            try { await TriggerReanalysisAsync(); }
            catch (Exception ex)
            {
                PanelLogger.LogError($"UrbanTemperatureHandler: UNHANDLED in TriggerReanalysisAsync: {ex.GetType().Name}: {ex.Message}");
                PanelLogger.LogError($"UrbanTemperatureHandler: Stack: {ex.StackTrace}");
                PanelLogger.Flush();
            }
        }

        /// <summary>
        /// Triggered by watcher service when geometry changes are detected.
        /// </summary>
        private async Task TriggerReanalysisAsync()
        {
            // Returns at once when live mode is off or was never enabled.
            if (_lastLiveRequest == null || !_isLiveMode) return;

            // Cooperative lock: only one analysis at a time.
            // If already running (likely triggered by our own doc-change event),
            // queue a re-run after the current one finishes.
            lock (_liveLock)
            {
                // A trigger arriving during an active run only sets the flag; several such
                // triggers collapse into a single follow-up run.
                if (_analysisRunning)
                {
                    _reanalysisQueued = true;
                    PanelLogger.LogInfo("UrbanTemperatureHandler: TriggerReanalysis — already running, queued re-run");
                    return;
                }
                // The queued flag is cleared when a run starts because that run already covers
                // every earlier trigger.
                _analysisRunning = true;
                _reanalysisQueued = false;
            }

            try
            {
                PanelLogger.LogInfo("UrbanTemperatureHandler: TriggerReanalysis — starting");
                PanelLogger.Flush();

                // Convert from live request to run request
                var req = _lastLiveRequest!;
                // The live request becomes a run request with TimeScope forced to "single", so
                // live runs never do the hourly sweep. Sensor lists are the ones stored at enable
                // time, since UpdateLive does not merge them.
                var runRequest = new RunUrbanTemperatureRequest()
                {
                    BuildingObjectIds          = req.BuildingObjectIds,
                    GroundObjectIds            = req.GroundObjectIds,
                    VegetationObjectIds        = req.VegetationObjectIds,
                    AnalysisSurfaceObjectIds   = req.AnalysisSurfaceObjectIds,
                    GridSpacing                = req.GridSpacing,
                    GridResolution             = req.GridResolution,
                    SensorPointsX              = req.SensorPointsX,
                    SensorPointsY              = req.SensorPointsY,
                    SensorPointsZ              = req.SensorPointsZ,
                    AnalysisTimeIso            = req.AnalysisTimeIso,
                    TimeScope                  = "single",
                    Config                     = req.Config,
                    Met                        = req.Met,
                    Clo                        = req.Clo,
                    TemperatureGradientColors  = req.TemperatureGradientColors,
                    SvfGradientColors          = req.SvfGradientColors,
                };

                // A failed run is logged, not thrown; HandleRunUrbanTemperatureAsync already turns
                // its own exceptions into failed responses.
                var response = await HandleRunUrbanTemperatureAsync(runRequest);
                if (!response.Success)
                {
                    PanelLogger.LogError($"UrbanTemperatureHandler: Live reanalysis failed: {response.Error}");
                    PanelLogger.Flush();
                }
            }
            finally
            {
                bool runAgain;
                lock (_liveLock)
                {
                    // Cleared in finally so an exception cannot leave live mode blocked; a
                    // follow-up starts only if something was queued and live mode is still on.
                    _analysisRunning = false;
                    runAgain = _reanalysisQueued && _isLiveMode;
                    _reanalysisQueued = false;
                }

                if (runAgain)
                {
                    PanelLogger.LogInfo("UrbanTemperatureHandler: Queued re-analysis detected, starting follow-up run");
                    // Started after the lock is released and not awaited, so this call returns
                    // without waiting for the follow-up.
                    _ = SafeTriggerReanalysisAsync();
                }
            }
        }

        /// <summary>
        /// Re-colors the existing temperature conduit by applying a new palette
        /// to the last solution without re-running the full analysis pipeline.
        /// Called by UpdateLive when only palette colors have changed.
        /// </summary>
        /// <param name="tempPalette">New temperature palette, or null to keep current.</param>
        /// <param name="svfPalette">New SVF palette, or null to keep current.</param>
        private void ApplyPaletteToCurrentMeshes(Color[]? tempPalette, Color[]? svfPalette)
        {
            // Palettes are cached before the checks below, so later viz-mode switches use them
            // even when there is nothing to recolor yet.
            lock (_stateLock)
            {
                // Cache new palettes so subsequent live-mode reanalysis uses them too.
                if (tempPalette != null) _lastTempPalette = tempPalette;
                if (svfPalette  != null) _lastSvfPalette  = svfPalette;

                if (_lastSolution == null)
                    return;

                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                    return;
                // Grid coloring applies only when the last run was in grid mode and kept its patch
                // centers; otherwise each source object gets one color.
                var useGridSurfaces = (_lastHasAnalysisSurfaces) && _lastPatchCenters != null;

                // Rebuild colored meshes with the new palette.
                // BuildColoredMeshes / BuildColoredMeshesGrid are pure math — no RhinoObject
                // modification — safe to call on the solver background thread.
                var coloredMeshes = (useGridSurfaces ? BuildColoredMeshesGrid(_lastSolution, _lastGridSurfaces, _lastTempPalette) :
                    BuildColoredMeshes(doc, _lastPatchObjects, _lastSolution, _lastTempPalette));

                if (coloredMeshes.Count == 0)
                    return;

                // Re-dispatch to UI thread for AddMesh + Redraw only.
                double minK = _lastSolution.SurfaceTemperatures_K.Length > 0 ? _lastSolution.SurfaceTemperatures_K.Min() : 273.0;
                double maxK = _lastSolution.SurfaceTemperatures_K.Length > 0 ? _lastSolution.SurfaceTemperatures_K.Max() : 340.0;
                if (maxK - minK < 1.0) maxK = minK + 1.0;
                RhinoApp.InvokeOnUiThread(() =>
                {
                    UrbanTemperatureHighlightConduit.SetColoredMeshes(coloredMeshes, minK, maxK);
                    UrbanTemperatureHighlightConduit.Enable();
                });
            }
        }

        public Task<GetUrbanTemperatureStateResponse> HandleGetUrbanTemperatureStateAsync(GetUrbanTemperatureStateRequest request)
        {
            lock (_stateLock)
            {
                // Reports no result until a run has completed successfully. Sensor count comes
                // from the scene's flat x, y, z sensor array, so 12 floats mean 4 sensors.
                if (_lastSolution == null || _lastScene == null)
                    return Task.FromResult(new GetUrbanTemperatureStateResponse { Success = true, HasResult = false, PatchCount = 0, SensorCount = 0 });

                int sensorCount = _lastScene.SensorPoints.Length / 3;
                return Task.FromResult(new GetUrbanTemperatureStateResponse
                {
                    Success = true,
                    HasResult = true,
                    PatchCount = _lastSolution.SurfaceTemperatures_K.Length,
                    SensorCount = sensorCount
                });
            }
        }

        public Task<SetUrbanTemperatureVizModeResponse> HandleSetUrbanTemperatureVizModeAsync(SetUrbanTemperatureVizModeRequest request)
        {
            // Capture lock-guarded snapshot fields before the UI thread dispatch.
            lock (_stateLock)
            {
                if (_lastSolution == null || (_lastPatchObjects == null && _lastPatchCenters == null))
                    return Task.FromResult(new SetUrbanTemperatureVizModeResponse { Success = false, Error = "No analysis result available." });

                // Mode matching is case-insensitive and defaults to temperature; any mode other
                // than "svf" draws temperature colors.
                var mode = request.Mode?.ToLowerInvariant() ?? "temperature";
                var doc = RhinoDoc.ActiveDoc;
                var useGridSurfaces = (_lastHasAnalysisSurfaces) && _lastPatchCenters != null;

                // Parse and cache palettes from the request before building meshes
                var tempPalette = ParsePalette(request.TemperatureGradientColors);
                // Only palettes that parse to two or more colors replace the cached ones, and the
                // cached palette is then used for whichever mode is drawn.
                if (tempPalette != null) _lastTempPalette = tempPalette;
                var svfPalette = ParsePalette(request.SvfGradientColors);
                if (svfPalette != null) _lastSvfPalette = svfPalette;

                // If SVF mode is requested but no SVF data is available, fall back to temperature mode.
                // Meshes are built on the calling thread (pure math, no RhinoObject modification).
                // Only RhinoApp.InvokeOnUiThread crosses the thread boundary for the draw update.
                if (mode == "svf" && _lastPatchSvf != null)
                {
                    // SVF is drawn on a fixed 0–1 conduit range. If no mesh is built nothing is
                    // dispatched, but the handler still reports success.
                    var svfColoredMeshes = useGridSurfaces ? BuildColoredMeshesGridSvf(_lastPatchSvf, _lastGridSurfaces, _lastSvfPalette)
                         : BuildColoredMeshesSvf(doc, _lastPatchObjects, _lastPatchSvf, _lastSvfPalette);
                    if (svfColoredMeshes.Count > 0)
                    {
                        // Dispatch to the Rhino UI thread — AddMesh + Redraw must
                        // run there or the conduit silently draws nothing.
                        RhinoApp.InvokeOnUiThread(() =>
                        {
                            UrbanTemperatureHighlightConduit.SetColoredMeshes(svfColoredMeshes, 0.0, 1.0);
                            UrbanTemperatureHighlightConduit.Enable();
                        });
                    }
                }
                else
                {
                    var coloredMeshes = useGridSurfaces ? BuildColoredMeshesGrid(_lastSolution, _lastGridSurfaces, _lastTempPalette)
                        : BuildColoredMeshes(doc, _lastPatchObjects, _lastSolution, _lastTempPalette);
                    if (coloredMeshes.Count > 0)
                    {
                        double minK = _lastSolution.SurfaceTemperatures_K.Length > 0 ? _lastSolution.SurfaceTemperatures_K.Min() : 273.0;
                        double maxK = _lastSolution.SurfaceTemperatures_K.Length > 0 ? _lastSolution.SurfaceTemperatures_K.Max() : 340.0;
                        if (maxK - minK < 1.0) maxK = minK + 1.0;
                        // Dispatch to the Rhino UI thread (see SVF branch above).
                        RhinoApp.InvokeOnUiThread(() =>
                        {
                            UrbanTemperatureHighlightConduit.SetColoredMeshes(coloredMeshes, minK, maxK);
                            UrbanTemperatureHighlightConduit.Enable();
                        });
                    }
                }
                return Task.FromResult(new SetUrbanTemperatureVizModeResponse { Success = true });
            }
        }

        /// <summary>
        /// Parses hex color strings (e.g. "#FF0000FF" or "#FF0000") into Color[].
        /// Returns null if the input is invalid or has fewer than 2 colors.
        /// RGBA here means A=opacity, matching the plugin's 8-digit hex convention.
        /// </summary>
        private static Color[]? ParsePalette(List<string>? hexColors)
        {
            // Fewer than two entries returns null before any parsing. Empty entries, malformed
            // digits and lengths other than 6 or 8 are skipped, and null is returned unless at
            // least two colors remain.
            if (hexColors == null || hexColors.Count < 2) return null;
            var result = new List<Color>(hexColors.Count);
            foreach (var hex in hexColors)
            {
                if (string.IsNullOrEmpty(hex)) continue;
                var h = hex.TrimStart('#');
                try
                {
                    // Eight digits are read as RRGGBBAA: "#FF000080" gives red 255, green 0, blue
                    // 0 and alpha 128, passed to FromArgb alpha first. Six digits go through
                    // ColorTranslator.FromHtml and come out opaque.
                    if (h.Length == 8)
                    {
                        int r = Convert.ToInt32(h.Substring(0, 2), 16);
                        int g = Convert.ToInt32(h.Substring(2, 2), 16);
                        int b = Convert.ToInt32(h.Substring(4, 2), 16);
                        int a = Convert.ToInt32(h.Substring(6, 2), 16);
                        result.Add(Color.FromArgb(a, r, g, b)); // Color.FromArgb takes ARGB order
                    }
                    else if (h.Length == 6)
                    {
                        result.Add(System.Drawing.ColorTranslator.FromHtml("#" + h));
                    }
                }
                catch { /* skip malformed hex */ }
            }
            return result.Count >= 2 ? result.ToArray() : null;
        }

        /// <summary>
        /// Groups grid points by their source analysis surface — each surface gets its own
        /// parametric grid and work mesh.
        /// </summary>
        private struct GridSurfaceSlice
        {
            /// <summary>
            /// Offset and Count span this surface's patches in patchCenters, while Grid also keeps
            /// invalid points, so Grid.Count can exceed Count.
            /// </summary>
            public int Offset;           // starting index in the global patchCenters array
            public int Count;             // number of VALID grid points contributed
            public List<GridGenerator.GridPoint> Grid;  // full parametric grid (including invalid points)
            /// <summary>
            /// Non-null only when its vertex count equals Grid.Count, which BuildSurfaceMesh relies
            /// on for index-to-value mapping.
            /// </summary>
            public Mesh? WorkMesh;        // optional work mesh for trim-aware triangulation
            /// <summary>
            /// Both stay 0 for mesh-based and single-point slices.
            /// </summary>
            public int U, V;              // grid dimensions for fallback triangulation
        }
    }
}
