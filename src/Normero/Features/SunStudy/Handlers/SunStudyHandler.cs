/*
 * Serves the sun-study panel's requests. A run resolves the selected objects and gives each
 * analysis surface a grid along a route chosen from its geometry. Sunlight hours are ray-traced on
 * the GPU under a shared semaphore, turned into coloured heatmap meshes and handed to the
 * highlight conduit. Each result is also stored in a two-slot snapshot manager, which backs the EN
 * 17037 compliance summary, the CSV export, slot display and slot diffs. Live mode registers a
 * watcher whose callbacks re-run subset analyses, and every new live run cancels the one before it
 * through a shared cancellation source. Generated grids are cached per object, spacing and
 * resolution, and reused across runs until the visualization is cleared.
 */
using Normero.Core.Infrastructure.Services;
using Normero.Core.Domain.Interfaces;
using Normero.Features.SunStudy.Core;
using Normero.Features.SunStudy.Adapters;
using Normero.Features.SunStudy.Services;
using Normero.Features.SunStudy.Visualization;
using Normero.Features.ViewAnalysis.Visualization;
using Normero.Features.Semantic.Services;
using Normero.Features.Semantic.Interop;
using Normero.Features.Area.Storage;
using Normero.Features.Location.Services;
using Normero.Features.Reports.Providers;
using Normero.Core.Geometry;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Normero.Features.SunStudy.Handlers
{
    /// <summary>
    /// Handles sun study (sunlight hours) analysis operations.
    /// </summary>
    public class SunStudyHandler
    {
        /// <summary>
        /// Only used to push "sunstudy-results" messages to the front end after runs, live
        /// rebuilds, snapshot display and diffs; the sends are not awaited.
        /// </summary>
        private readonly IBridge _bridge;
        private readonly IPanelStateManager _stateManager;

        /// <summary>
        /// Last configuration set through the config, enable-live or update-live handlers. Runs and
        /// live enables fall back to it when their request carries no config, and watcher callbacks
        /// read it at the moment they fire.
        /// </summary>
        private SunStudyConfig _currentConfig;
        /// <summary>
        /// The live request whose display settings the update handler overwrites in place. Every
        /// watcher-driven reanalysis reads it, so changes made by an update reach later callbacks
        /// without re-registering them. Null until live mode has been enabled once.
        /// </summary>
        private EnableLiveSunStudyRequest _lastLiveRequest;
        /// <summary>
        /// Last clamp bounds from the front end. They are reapplied after every run, live rebuild
        /// and snapshot display, but only when both have values. Clearing the visualization resets
        /// them to null.
        /// </summary>
        private float? _lastClampMin;
        private float? _lastClampMax;
        /// <summary>
        /// Layer names from the last enable or update. When non-empty they take precedence over raw
        /// object ids, and the group-refresh path only acts when at least one list has entries.
        /// </summary>
        private List<string> _sceneGroupNames = new List<string>();
        private List<string> _surfaceGroupNames = new List<string>();
        /// <summary>
        /// Concrete ids resolved from the layer names or raw ids. Watcher callbacks read these
        /// fields at call time rather than capturing them, so a group refresh changes the sets that
        /// later callbacks analyse.
        /// </summary>
        private List<Guid> _resolvedSceneIds = new List<Guid>();
        private List<Guid> _resolvedSurfaceIds = new List<Guid>();
        /// <summary>
        /// Current live-analysis cancellation source. It is swapped atomically by StartLiveAnalysis
        /// and by disabling live mode, and each swap cancels the previous source, so only the
        /// newest live reanalysis can finish and publish.
        /// </summary>
        private CancellationTokenSource _liveAnalysisCts;
        /// <summary>
        /// Holds the analysis results in slots 1 and 2 together with the active-slot index;
        /// compliance, CSV export, display, diff and the persisted summaries all read from it.
        /// </summary>
        private readonly SunStudySnapshotManager _snapshotManager = new SunStudySnapshotManager();
        /// <summary>Per-surface cached grid data for incremental live updates.</summary>
        private readonly Dictionary<(Guid ObjectId, double TargetSpacing, int GridResolutionU), CachedGridData> _gridCache = new();
        /// <summary>
        /// When the cache already holds this many entries, the oldest quarter by CachedAt is
        /// evicted before an insert: at 200 entries, 50 are removed, leaving room for 49 more
        /// before the next eviction.
        /// </summary>
        private const int MaxGridCacheEntries = 200;

        /// <summary>How the analysis grid of a surface was generated.</summary>
        private enum GridRoute
        {
            /// <summary>
            /// Each value is cast to int and stored as SurfaceSnapshotData.Route, then cast back
            /// when snapshots and diffs are redrawn, so the numbers must stay as they are or stored
            /// routes would be misread. Multi-face Breps take this route and are meshed as a whole.
            /// </summary>
            UnifiedMesh = 0,
            /// <summary>
            /// Used for untrimmed single surfaces or faces when a target spacing above zero is
            /// configured.
            /// </summary>
            SurfaceSpacing = 1,
            /// <summary>
            /// Used for untrimmed single surfaces or faces when no target spacing is configured;
            /// the grid comes from GridResolutionU instead.
            /// </summary>
            SurfaceResolution = 2,
            /// <summary>
            /// Used for Mesh inputs; grid points come from the mesh vertices and no U/V topology is
            /// produced.
            /// </summary>
            MeshVertices = 3,
            /// <summary>
            /// Used for a single Brep face with a meaningful trim and no inner loops; this route
            /// also yields boundary intersections and centre-based cell validity.
            /// </summary>
            TrimAware = 4,
            /// <summary>
            /// Used for a single-face Brep with more than one loop; grid generation shares the
            /// unified-mesh path, but the route is kept separate for reporting and mesh fallback.
            /// </summary>
            HoledSurface = 5
        }

        /// <summary>Cached grid data per surface — avoids recomputing grid on every live rebuild.</summary>
        private class CachedGridData
        {
            /// <summary>
            /// The grid list is stored by reference and handed out as-is on a cache hit, so the
            /// same list instance can appear in several runs.
            /// </summary>
            public List<GridGenerator.GridPoint> Grid { get; set; } = new List<GridGenerator.GridPoint>();
            public int GridU { get; set; }
            public int GridV { get; set; }
            public Mesh DisplayMesh { get; set; }
            public Mesh NativeMesh { get; set; }
            /// <summary>
            /// Boundary intersections keyed by grid cell (u, v) from the trim-aware generator; null
            /// for every other route.
            /// </summary>
            public Dictionary<(int u, int v), float> EdgeBoundaryT { get; set; }
            /// <summary>
            /// Centre-based validity per cell index from the trim-aware generator; null when the
            /// generator produced no entries.
            /// </summary>
            public Dictionary<int, bool> CellCentreValid { get; set; }
            /// <summary>
            /// A cache hit also requires the stored route to equal the route chosen this run, so an
            /// object whose geometry changed type or trim state gets a fresh grid even under the
            /// same key.
            /// </summary>
            public GridRoute Route { get; set; }
            /// <summary>
            /// UTC time of insertion, used only to order entries for eviction.
            /// </summary>
            public DateTime CachedAt { get; set; }
        }

        /// <summary>
        /// Both dependencies are required and throw on null. Failing to register the document
        /// save/close events is logged and does not stop construction, but snapshots then do not
        /// follow document lifecycle.
        /// </summary>
        public SunStudyHandler(IBridge bridge, IPanelStateManager stateManager)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));

            // Register for document lifecycle events to snapshot on save / clear on close+new
            try
            {
                SunStudyDocEventsService.Register(_snapshotManager);
            }
            catch (Exception ex)
            {
                PanelLogger.LogWarn("SunStudyHandler: failed to register doc events: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the EN 17037 summary from one stored snapshot. Sunlight hours are flattened
        /// across all surfaces. A stage-2 illuminance estimate at equinox noon is attempted, and a
        /// stage-3 tier is taken from cached hourly illuminance when every surface has it. The
        /// stage-3 tier, when present, overrides the report's daylight level, reason and point
        /// count. Failures in stages 2 or 3 only lower what the response carries; any other
        /// exception becomes Ok=false.
        /// </summary>
        public Task<GetEn17037ComplianceResponse> HandleGetEn17037ComplianceAsync(
            GetEn17037ComplianceRequest request)
        {
            try
            {
                // The front end may pick the slot through AnalysisId, but only the strings parsing
                // to 1 or 2 are honoured: "2" selects slot 2, while "3", "abc" or an empty id keep
                // the manager's active slot.
                var activeSlot = _snapshotManager.ActiveSlot;
                if (!string.IsNullOrWhiteSpace(request.AnalysisId)
                    && int.TryParse(request.AnalysisId, out var slotFromFe)
                    && (slotFromFe == 1 || slotFromFe == 2))
                {
                    activeSlot = slotFromFe;
                }

                var snapshot = _snapshotManager.GetSnapshot(activeSlot);
                // A missing snapshot and one without surfaces are treated alike, returning an
                // error before any illuminance work starts.
                if (snapshot == null || snapshot.Surfaces.Count == 0)
                {
                    return Task.FromResult(new GetEn17037ComplianceResponse
                    {
                        Ok    = false,
                        Error = "No sun study result available. Run an analysis first."
                    });
                }

                // Flatten across surfaces — sun hours per grid point across the
                // whole analysis target.
                var allValues = new List<float>(1024);
                // Values arrays are appended in snapshot enumeration order; a surface with null
                // Values adds nothing, so the flattened count can be smaller than the sum of grid
                // sizes.
                foreach (var kv in snapshot.Surfaces)
                {
                    var s = kv.Value;
                    if (s.Values != null) allValues.AddRange(s.Values);
                }

                // A snapshot without a stored config falls back to zero latitude, longitude and
                // timezone, and the calibrations below then run for that location.
                double latitude = snapshot.Config?.Latitude ?? 0.0;
                double longitude = snapshot.Config?.Longitude ?? 0.0;
                double timezone = snapshot.Config?.Timezone ?? 0.0;

                // ── Stage-2 illuminance calibration ──────────────────────
                // Use the equinox solar noon as the representative instant to
                // convert the grid into illuminance values comparable to
                // the EN-17037 daylight-provision thresholds.
                float[] perPointLux = null;
                string stage2Period = null;
                string illuminanceFailedReason = null;
                try
                {
                    // The reference day comes from the compliance module's reference date, with
                    // 12:00 used as the representative instant.
                    var equinox = new DateTime(
                        En17037Compliance.ReferenceDayMonthDay.Year,
                        En17037Compliance.ReferenceDayMonthDay.Month,
                        En17037Compliance.ReferenceDayMonthDay.Day,
                        12, 0, 0, DateTimeKind.Utc);

                    // Convert UTC noon to the local clock the analyzer expects.
                    var localEquinox = equinox.AddHours(-timezone);

                    // The stage-2 estimate always uses the CIE overcast sky model, whatever sky
                    // the snapshot's run used.
                    var analysisType = DiffuseSkyModel.SkyType.CIEOvercast;
                    // Sky-dome sampling follows the snapshot's setting when it is positive and
                    // otherwise uses 64. A null config makes the comparison null, which is not
                    // true, so 64 is used then as well.
                    var analysisCfg = new SunStudyAnalyzer.AnalysisConfig
                    {
                        SkyDomeSamples = snapshot.Config?.SkyDomeSamples > 0
                            ? snapshot.Config.SkyDomeSamples
                            : 64,
                    };

                    // Collect per-point lux across all surfaces in the snapshot.
                    var aggregated = new List<float>(1024);
                    foreach (var kv in snapshot.Surfaces)
                    {
                        var surfSnap = kv.Value;
                        // Surfaces without grid points are skipped, and a surface whose result has
                        // no lux values adds nothing, so aggregated holds only the surfaces that
                        // produced values, in enumeration order.
                        if (surfSnap.GridPoints == null || surfSnap.GridPoints.Count == 0) continue;
                        var illum = SunStudyAnalyzer.ComputeIlluminanceForCachedGrid(
                            surfSnap.GridPoints,
                            analysisCfg,
                            analysisType,
                            localEquinox,
                            latitude,
                            longitude,
                            timezone);
                        if (illum?.PerPointLux != null && illum.PerPointLux.Length > 0)
                            aggregated.AddRange(illum.PerPointLux);
                    }

                    // An empty aggregate leaves perPointLux null, so the report decides daylight
                    // availability without lux and the stored reason explains why.
                    if (aggregated.Count > 0)
                    {
                        perPointLux   = aggregated.ToArray();
                        stage2Period  = "Stage-2: representative-instant illuminance (equinox noon). " +
                                        "Hourly integration = Phase 3.";
                    }
                    else
                    {
                        illuminanceFailedReason = "no grid points available for illuminance calibration";
                    }
                }
                catch (Exception ex)
                {
                    // Calibration is best-effort: a failure here does not fail
                    // the response.
                    PanelLogger.LogWarn("[EN17037] Stage-2 illuminance calibration failed: " + ex.Message);
                    // The exception text is kept as the fallback reason; the daylight reason in
                    // the response uses it only when the report itself has none.
                    illuminanceFailedReason = "stage-2 illuminance failed: " + ex.Message;
                }

                // ── Stage-3 hourly classification ───────────────────────
                // Walk each cached surface result; sum min/med/high hour
                // counts across surfaces, pick the highest grade reachable
                // by ≥ 50 % of grid points × daylight hours.
                En17037Level? hourlyTier = null;
                string hourlySkySource = null;
                int hourlyPointsTotal  = 0;
                try
                {
                    var hourlyResults = new List<HourlyIlluminance.HourlyIlluminanceResult>();
                    bool miss = false;
                    foreach (var kv in snapshot.Surfaces)
                    {
                        // Stage 3 is all-or-nothing: one surface missing from the illuminance
                        // cache, or with an empty hourly table, abandons the hourly tier for the
                        // whole snapshot rather than grading a subset.
                        if (!IlluminanceCache.Instance.TryGet(kv.Key, out var cached)
                            || cached.PerPointPerHour == null
                            || cached.PerPointPerHour.GetLength(0) == 0)
                        {
                            miss = true;
                            break;
                        }
                        hourlyResults.Add(cached);
                    }

                    if (!miss && hourlyResults.Count > 0)
                    {
                        // Running counts over all surfaces of points meeting each threshold, kept
                        // apart from the per-surface fractions below.
                        int minPts = 0, medPts = 0, highPts = 0;
                        foreach (var cached in hourlyResults)
                        {
                            // Each surface contributes some points; count how
                            // many of them meet each threshold for ≥ half
                            // their daylight hours.
                            var minFrac  = HourlyIlluminance.FractionOfDaylightHoursAbove(cached, 300f);
                            var medFrac  = HourlyIlluminance.FractionOfDaylightHoursAbove(cached, 500f);
                            var highFrac = HourlyIlluminance.FractionOfDaylightHoursAbove(cached, 750f);
                            // A point counts for a level when its fraction is at least 0.5. Levels
                            // are counted independently, so a point reaching 750 lux for that
                            // share is counted under all three.
                            for (int i = 0; i < minFrac.Length; i++)
                            {
                                if (minFrac[i] >= 0.5f)  minPts++;
                                if (medFrac[i] >= 0.5f)  medPts++;
                                if (highFrac[i] >= 0.5f) highPts++;
                            }
                            // The total is taken from the minimum-threshold array length, so the
                            // three arrays are assumed to have one entry per point.
                            hourlyPointsTotal += minFrac.Length;
                        }

                        // Half the total point count. With 1,000 points the bar is 500; with
                        // high=420, medium=610 and minimum=900 the tier is Medium.
                        double halfPoints = hourlyPointsTotal * 0.5f;
                        // Levels are tested from High down, and the first one that at least half
                        // the points reach wins; if none does, the result is NonCompliant.
                        hourlyTier = highPts >= halfPoints
                            ? En17037Level.High
                            : medPts >= halfPoints
                                ? En17037Level.Medium
                                : minPts >= halfPoints
                                    ? En17037Level.Minimum
                                    : En17037Level.NonCompliant;
                        // The sky source is read from the first surface only and reported for the
                        // whole snapshot.
                        hourlySkySource = hourlyResults[0].SkySource
                            == HourlyIlluminance.SkySource.EPW
                                ? "epw" : "synthetic";
                        PanelLogger.LogInfo($"[EN17037] Phase-3 hourly: tier={hourlyTier} sky={hourlySkySource} " +
                                        $"points={hourlyPointsTotal} min={minPts} med={medPts} high={highPts}");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception here leaves hourlyTier null, so the response falls back to the
                    // stage-2 report values.
                    PanelLogger.LogWarn("[EN17037] Phase-3 hourly classification failed: " + ex.Message);
                }

                // The report always receives the flattened sunlight hours; perPointLux is null
                // whenever stage 2 produced nothing.
                var report = ComplianceReport.Create(
                    perPointSunlightHours:  allValues.ToArray(),
                    perPointIlluminanceLux: perPointLux,
                    latitude:               latitude,
                    longitude:              longitude,
                    surfaceCount:           snapshot.Surfaces.Count);

                PanelLogger.LogInfo($"[EN17037] slot={activeSlot} surfaces={report.SurfaceCount} " +
                                $"points={report.GridPointCount} sunlight={report.SunlightExposureLevel} " +
                                $"(max={report.SunlightMaxHours:F2}h) daylightAvail={report.DaylightProvisionAvailable} " +
                                $"daylight={report.DaylightProvisionLevel}");

                // Daylight counts as available when either the hourly tier exists or the report
                // found illuminance data.
                bool daylightAvailable = hourlyTier.HasValue || report.DaylightProvisionAvailable;
                En17037Level daylightLevel = hourlyTier.HasValue
                    ? hourlyTier.Value
                    : report.DaylightProvisionLevel;
                // The stage text describes the hourly integration when stage 3 succeeded, the
                // stage-2 text when the report had lux, and is null otherwise.
                string stageStr = hourlyTier.HasValue
                    ? "Phase 3: hourly integration over 8760 h (" + hourlySkySource + " sky)."
                    : report.DaylightProvisionAvailable ? stage2Period : null;
                return Task.FromResult(new GetEn17037ComplianceResponse
                {
                    Ok                        = true,
                    SunlightExposureLevel     = report.SunlightExposureLevel,
                    SunlightMaxHours          = report.SunlightMaxHours,
                    PointCountByLevel         = report.PointCountByLevel,
                    DaylightProvisionAvailable = daylightAvailable,
                    DaylightProvisionLevel    = daylightLevel,
                    DaylightProvisionReason   = hourlyTier.HasValue
                                                    ? string.Empty
                                                    : report.DaylightProvisionReason
                                                      ?? illuminanceFailedReason
                                                      ?? "requires illuminance calibration",
                    DaylightProvisionStage    = stageStr,
                    DaylightProvisionSkySource = hourlySkySource,
                    GridPointCount            = hourlyTier.HasValue
                                                    ? hourlyPointsTotal
                                                    : report.GridPointCount,
                    SurfaceCount              = report.SurfaceCount,
                    ReferenceDayIso           = report.ReferenceDay.ToString("yyyy-MM-dd"),
                    Latitude                  = report.Latitude,
                    Longitude                 = report.Longitude,
                });
            }
            catch (Exception ex)
            {
                // Any failure outside the two best-effort stages is logged and returned as
                // Ok=false with the exception message.
                PanelLogger.LogError("SunStudyHandler.HandleGetEn17037Compliance: " + ex.Message);
                return Task.FromResult(new GetEn17037ComplianceResponse
                {
                    Ok    = false,
                    Error = ex.Message
                });
            }
        }

        /// <summary>Current Rhino document serial number, used by the JS side to detect
        /// document/instance changes and force a full state resync.</summary>
        private static uint CurrentDocSerial()
        {
            // Returns 0 when no document is open, so callers compare serials without a null check.
            return Rhino.RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0u;
        }

        /// <summary>
        /// Resolve either layer names (preferred) or raw GUID strings to a list of object Guids.
        /// Layer names take precedence if non-empty; raw IDs used as fallback for backward compat.
        /// </summary>
        private static List<Guid> ResolveSelection(List<string> groupNames, List<string> rawIds)
        {
            // A non-empty layer-name list wins outright and raw ids are then ignored. Otherwise
            // raw strings are parsed one by one and unparsable entries are dropped without a
            // warning: ["abc", "<valid guid>"] yields one id.
            if (groupNames != null && groupNames.Count > 0)
                return GroupResolver.ResolveToIds(groupNames);
            if (rawIds == null || rawIds.Count == 0)
                return new List<Guid>();
            var parsed = new List<Guid>(rawIds.Count);
            foreach (var s in rawIds)
                if (Guid.TryParse(s, out var g)) parsed.Add(g);
            return parsed;
        }

        /// <summary>Handle setting sun study configuration</summary>
        public Task<SetSunStudyConfigResponse> HandleSetSunStudyConfigAsync(SetSunStudyConfigRequest request)
        {
            try
            {
                // Rejects a missing config before any validation or document lookups.
                if (request.Config == null)
                {
                    return Task.FromResult(new SetSunStudyConfigResponse
                    {
                        Success = false,
                        Error = "No configuration provided"
                    });
                }

                // Validate config
                if (request.Config.MinutesPerStep <= 0)
                {
                    // A non-positive step is rejected here. GenerateSunPositions would otherwise
                    // fall back to hourly steps, but such a config is never stored.
                    return Task.FromResult(new SetSunStudyConfigResponse
                    {
                        Success = false,
                        Error = "MinutesPerStep must be greater than zero"
                    });
                }

                // If location is not set (0,0), try to get it from the document
                if (request.Config.Latitude == 0 && request.Config.Longitude == 0)
                {
                    // The document location is used only when latitude and longitude are both
                    // exactly 0. It replaces timezone as well; if the lookup fails the config
                    // keeps 0,0 and is still stored.
                    try
                    {
                        var docLocation = LocationService.Instance.GetLocation();
                        request.Config.Latitude = docLocation.Latitude;
                        request.Config.Longitude = docLocation.Longitude;
                        request.Config.Timezone = docLocation.Timezone;
                        PanelLogger.LogInfo($"SunStudyHandler: Using document location: {docLocation.PlaceName}");
                    }
                    catch (Exception locEx)
                    {
                        PanelLogger.LogWarn($"SunStudyHandler: Could not get document location: {locEx.Message}");
                    }
                }

                // The request's config object itself is stored, not a copy, and later runs and
                // live enables without their own config use it.
                _currentConfig = request.Config;
                PanelLogger.LogInfo($"SunStudyHandler: Config set - Location: ({_currentConfig.Latitude:F4}, {_currentConfig.Longitude:F4}), Period: {_currentConfig.AnalysisPeriod}");

                return Task.FromResult(new SetSunStudyConfigResponse
                {
                    Success = true,
                    Message = "Sun study configuration updated",
                    Config = _currentConfig
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SunStudyHandler: Failed to set config: {ex.Message}");
                return Task.FromResult(new SetSunStudyConfigResponse
                {
                    Success = false,
                    Error = $"Failed to set configuration: {ex.Message}"
                });
            }
        }

        /// <summary>Handle run sunlight study request</summary>
        public async Task<RunSunlightStudyResponse> HandleRunSunlightStudyAsync(RunSunlightStudyRequest request)
        {
            try
            {
                // A config in the request wins for this run only; it is not written back to the
                // stored config.
                var config = request.Config ?? _currentConfig;
                if (config == null)
                    return new RunSunlightStudyResponse { Success = false, Error = "No configuration provided.", DocSerial = CurrentDocSerial() };

                // Resolve selection: prefer layer names, fall back to raw GUIDs
                var surfaceObjectIds = ResolveSelection(request.SurfaceGroupNames, request.SurfaceObjectIds);
                // Scene and surface selections each prefer layer names and otherwise use raw ids,
                // through the same resolver.
                var sceneObjectIds = ResolveSelection(request.SceneGroupNames, request.SceneObjectIds);
                // Resolved ids are turned back into strings; the later loops parse them again and
                // the sorted string form also builds the analyzer's surface-set key.
                var surfaceIds = surfaceObjectIds.Select(g => g.ToString()).ToList();
                var obstacleIds = sceneObjectIds.Select(g => g.ToString()).ToList();

                // With no analysis surface the run is rejected before touching the document or the
                // GPU.
                if (!surfaceIds.Any())
                {
                    PanelLogger.LogWarn("[SUN-STUDY] RunSunlightStudy rejected: no analysis surfaces provided");
                    return new RunSunlightStudyResponse { Success = false, Error = "No analysis surfaces provided.", DocSerial = CurrentDocSerial() };
                }

                PanelLogger.LogToSunStudyLog($"RUN surfaces={surfaceIds.Count} obstacles={obstacleIds.Count}", "RunSunlightStudy", "start");

                // Times the whole run for the metrics line, covering grid generation, tracing and
                // mesh building.
                var metricsTotal = Stopwatch.StartNew();
                var metrics = new Core.SunStudyMetrics
                {
                    SurfaceCount = surfaceIds.Count,
                    ObstacleCount = obstacleIds.Count,
                    TargetSpacing = config.TargetSpacing
                };
                var perGridSurfaceMetrics = new Dictionary<Guid, Core.GridSurfaceMetrics>();

                var results = new List<SunStudyResult>();
                var inputAreas = new Dictionary<Guid, double>();

                // The document is checked only after selection resolution and logging, so a
                // missing document still reports the selection counts in the log.
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                    return new RunSunlightStudyResponse { Success = false, Error = "No active document.", DocSerial = CurrentDocSerial() };

                // OptiX is started on first use; if initialisation fails the run returns an error
                // without generating any grid.
                if (!OptiXLifecycleManager.Instance.IsInitialized)
                {
                    if (!OptiXLifecycleManager.Instance.Initialize())
                        return new RunSunlightStudyResponse { Success = false, Error = "OptiX init failed.", DocSerial = CurrentDocSerial() };
                }

                // Occluders are the scene objects plus the analysis surfaces themselves,
                // deduplicated, so surfaces can shade one another and their own parts.
                var allObstacleIds = obstacleIds.Select(id => new Guid(id)).Concat(surfaceIds.Select(id => new Guid(id))).Distinct().ToList();
                // Per-surface work tuple read by position in the rest of the method: Item1 object
                // id, Item2 grid points, Item3 U count, Item4 V count, Item5 native work mesh or
                // null.
                var surfaces = new List<(Guid, List<GridGenerator.GridPoint>, int, int, Mesh)>();
                // Precomputed display mesh per surface, built in step 1, reused for heatmap visualization
                var displayMeshes = new Dictionary<Guid, Mesh>();
                // TrimAware boundary intersections (edgeT) per surface that generated
                // TrimAware cells. Passed to BuildFaceMesh so the visualization mesh
                // boundary matches the analysis grid.
                var edgeBoundaryTs = new Dictionary<Guid, Dictionary<(int u, int v), float>>();
                // Centre-based cell classification per surface, when the TrimAware grid produced one.
                var cellCentreValids = new Dictionary<Guid, Dictionary<int, bool>>();
                // Problems with single surfaces go here instead of failing the run; they are
                // returned to the front end and, when no surface survives, form the error text.
                var warnings = new List<string>();

                // Sun positions are computed once and shared by the grid point cap, the trace and
                // the per-object ray counts.
                var sunPositions = GenerateSunPositions(config);
                // Geometry duplicate and chosen route per accepted surface; grid generation
                // consumes these in a second loop and disposes each duplicate.
                var workItems = new List<(Guid ObjectId, string Name, GeometryBase Geometry, GridRoute Route)>();

                foreach (var surfaceId in surfaceIds)
                {
                    // Each failure below adds a warning and skips only that surface, so one
                    // deleted or empty object does not stop the others.
                    if (!Guid.TryParse(surfaceId, out var objId)) { warnings.Add($"Invalid object id: {surfaceId}"); continue; }
                    var obj = doc.Objects.FindId(objId);
                    if (obj == null) { warnings.Add($"Object not found: {objId}. It may have been deleted."); continue; }
                    if (obj.Geometry == null) { warnings.Add($"Object has no geometry: {(string.IsNullOrEmpty(obj.Name) ? objId.ToString() : obj.Name)}."); continue; }
                    var geom = obj.Geometry;

                    // Normalise Extrusions to Brep
                    if (geom is Extrusion extr)
                    {
                        // Extrusions are converted so they can take the Brep routes; kinked faces
                        // are split during conversion, which can give several faces and so the
                        // unified-mesh route.
                        var extrBrep = extr.ToBrep(splitKinkyFaces: true);
                        if (extrBrep != null) geom = extrBrep;
                    }

                    GridRoute route;
                    if (geom is Brep brep)
                    {
                        // Multi-face Breps are meshed as a whole, a single face with
                        // inner loops takes the holed-surface path, a meaningfully
                        // trimmed face uses the trim-aware grid, and everything else
                        // gets a UV grid by spacing or resolution.
                        var hasTrimmedFace0 = brep.Faces.Count > 0
                            && GridGenerator.FaceHasMeaningfulTrim(brep.Faces[0]);
                        // An inner loop needs more than one loop on a lone face; a multi-face Brep
                        // never takes the holed route even when faces have holes.
                        var hasLoopedFace0  = brep.Faces.Count == 1
                            && brep.Faces[0].Loops.Count > 1;

                        // Order matters: a box with six faces is UnifiedMesh, a single face with a
                        // window opening is HoledSurface, a single face trimmed without holes is
                        // TrimAware, and only an untrimmed single face falls through to the
                        // spacing or resolution grid.
                        if (brep.Faces.Count > 1)
                            route = GridRoute.UnifiedMesh;
                        else if (hasLoopedFace0)
                            route = GridRoute.HoledSurface;
                        else if (hasTrimmedFace0)
                            route = GridRoute.TrimAware;
                        else if (config.TargetSpacing > 0)
                            route = GridRoute.SurfaceSpacing;
                        else
                            route = GridRoute.SurfaceResolution;

                        // The route decision is written to the Rhino command line and the study
                        // log, with the id cut to its first eight characters.
                        var routeDetail = $"ROUTE id={objId.ToString()[..8]} type=Brep faces={brep.Faces.Count} loops={brep.Faces[0].Loops.Count} hasTrim={hasTrimmedFace0} hasHoles={hasLoopedFace0} → {route}";
                        RhinoApp.WriteLine("[SUN-ROUTE] " + routeDetail);
                        PanelLogger.LogToSunStudyLog(routeDetail, "Grid", "route");
                    }
                    else if (geom is Surface)
                    {
                        // A bare Surface carries no trim information here, so it only chooses
                        // between spacing and resolution.
                        route = config.TargetSpacing > 0 ? GridRoute.SurfaceSpacing : GridRoute.SurfaceResolution;
                    }
                    else if (geom is Mesh)
                    {
                        // Mesh inputs always use their vertices as grid points.
                        route = GridRoute.MeshVertices;
                    }
                    else
                    {
                        // Anything else, such as curves or points, is skipped with a warning that
                        // names its type.
                        warnings.Add($"Unsupported geometry type ({geom.GetType().Name}). Analysis surfaces must be Brep, Surface, or Mesh. Curves, points, and other types are skipped.");
                        continue;
                    }

                    // Grid generation works on a duplicate, disposed in the loop's finally, so the
                    // document object is never changed; a failed duplicate skips the surface.
                    var dup = geom.Duplicate();
                    if (dup == null) { warnings.Add($"Could not duplicate geometry: {(string.IsNullOrEmpty(obj.Name) ? objId.ToString() : obj.Name)}."); continue; }

                    // Build a display mesh for heatmap visualization while the route is known.
                    var visMeshDensity = config.TargetSpacing > 0
                        ? config.TargetSpacing
                        : GridGenerator.ResolutionToSpacing(geom, Math.Max(1, config.GridResolutionU));
                    // Display-mesh edges are capped at the grid spacing, with a minimum of a tenth
                    // of it; with a 0.5 spacing edges fall between 0.05 and 0.5. In resolution
                    // mode the spacing is derived from GridResolutionU, using at least 1.
                    var meshParams = new MeshingParameters(1.0)
                    {
                        // Cap edge length to the grid spacing so the display mesh covers
                        // the full surface at a comparable density.
                        MaximumEdgeLength = visMeshDensity,
                        MinimumEdgeLength = visMeshDensity * 0.1,
                        GridAspectRatio = 1.0,
                        GridAngle = Math.PI / 12,
                        RefineGrid = true,
                        SimplePlanes = true
                    };
                    Mesh detailVisMesh = null;
                    if (geom is Mesh meshInput)
                    {
                        // Mesh inputs are shown with a copy of their own faces.
                        detailVisMesh = (Mesh)meshInput.Duplicate();
                    }
                    else if (geom is Brep brepSrc)
                    {
                        // Meshing a Brep can return one mesh per face. They are appended into the
                        // first, the rest are disposed, and welding at an angle of pi joins
                        // vertices shared along edges whatever the crease angle.
                        var meshResult = Mesh.CreateFromBrep(brepSrc, meshParams);
                        if (meshResult != null && meshResult.Length > 0)
                        {
                            detailVisMesh = meshResult[0];
                            for (int mi = 1; mi < meshResult.Length; mi++)
                            {
                                detailVisMesh.Append(meshResult[mi]);
                                meshResult[mi].Dispose();
                            }
                            detailVisMesh.Weld(Math.PI);
                        }
                    }
                    else if (geom is Surface surfSrc)
                    {
                        // A Surface is turned into a temporary Brep only for meshing and disposed
                        // afterwards.
                        var brepFromSurf = surfSrc.ToBrep();
                        if (brepFromSurf != null)
                        {
                            var meshResult = Mesh.CreateFromBrep(brepFromSurf, meshParams);
                            if (meshResult != null && meshResult.Length > 0)
                            {
                                detailVisMesh = meshResult[0];
                                for (int mi = 1; mi < meshResult.Length; mi++)
                                {
                                    detailVisMesh.Append(meshResult[mi]);
                                    meshResult[mi].Dispose();
                                }
                                detailVisMesh.Weld(Math.PI);
                            }
                            brepFromSurf.Dispose();
                        }
                    }
                    // A surface whose meshing failed has no display mesh, so BuildFaceMesh has no
                    // fallback path for it later.
                    if (detailVisMesh != null)
                        displayMeshes[objId] = detailVisMesh;

                    // Input area is taken from the original geometry and later compared with the
                    // area the grid covers.
                    inputAreas[objId] = Core.GridMetricsCalculator.ComputeInputArea(geom);
                    // The object name falls back to its id string for warnings and logs.
                    workItems.Add((objId, obj.Name ?? objId.ToString(), dup, route));
                }

                // ── Primitive limit enforcement ──────────────────
                // Derive a grid point cap from the daytime sun position count and the
                // number of surfaces, so the total ray budget stays bounded.
                int daytimeSunCount = Math.Max(1, sunPositions.Count(p => p.IsDaytime));
                // Both counts are floored at 1 so the cap below never divides by zero.
                int validSurfaces = Math.Max(1, workItems.Count);

                // Per-surface point cap that keeps points × daytime positions within a fixed
                // budget. With 500 daytime positions and 4 surfaces: 50,000,000 / 500 = 100,000,
                // divided by 4 gives 25,000, under the 200,000 ceiling. Mesh routes do not receive
                // this cap.
                int maxGridCells = (int)Math.Min((50_000_000L / daytimeSunCount) / validSurfaces,
                                                  200_000);

                var sw = Stopwatch.StartNew();
                foreach (var (objId, name, geom, route) in workItems)
                {
                    // Any exception in one surface's grid step becomes a warning and skips it, and
                    // the duplicate geometry is disposed in the finally either way.
                    try
                    {
                        var sw2 = Stopwatch.StartNew();

                        // Check grid cache first
                        var cacheKey = (objId, config.TargetSpacing, config.GridResolutionU);
                        // A cache hit skips generation and also the metrics block, so
                        // perGridSurfaceMetrics has no entry for cached surfaces and the run
                        // metrics cover only regenerated ones.
                        if (_gridCache.TryGetValue(cacheKey, out var cached) && cached.Route == route)
                        {
                            surfaces.Add((objId, cached.Grid, cached.GridU, cached.GridV, cached.NativeMesh));
                            if (cached.DisplayMesh != null)
                                displayMeshes[objId] = (Mesh)cached.DisplayMesh.Duplicate();
                            if (cached.EdgeBoundaryT != null)
                                edgeBoundaryTs[objId] = cached.EdgeBoundaryT;
                            if (cached.CellCentreValid != null)
                                cellCentreValids[objId] = cached.CellCentreValid;
                            PanelLogger.LogInfo($"[SUN-GRID] Cache hit for {objId.ToString()[..8]}");
                            continue;
                        }

                        // U and V stay 0 for the mesh-based routes; the zero counts later select
                        // the unstructured metrics and rule out the UV-grid mesh path.
                        int px = 0, py = 0;
                        Mesh nm = null;
                        // Same spacing rule as the display mesh: target spacing when set,
                        // otherwise a spacing derived from the resolution.
                        var density = config.TargetSpacing > 0
                            ? config.TargetSpacing
                            : GridGenerator.ResolutionToSpacing(geom, Math.Max(1, config.GridResolutionU));

                        List<GridGenerator.GridPoint> grid;
                        switch (route)
                        {
                            // The native mesh produced here is kept as Item5 and lets
                            // BuildFaceMesh colour it directly when its vertices match the grid
                            // one-to-one.
                            case GridRoute.UnifiedMesh:
                            case GridRoute.HoledSurface:
                                // HoledSurface reuses the UnifiedMesh path.
                                grid = GridGenerator.GenerateGridFromUnifiedMesh(geom, density, out nm);
                                break;
                            case GridRoute.TrimAware:
                                // Only the first face is gridded. Boundary intersections and
                                // centre validity from this call travel with the surface into mesh
                                // building and the snapshot.
                                if (geom is Brep trimmedBrep && trimmedBrep.Faces.Count > 0)
                                {
                                    grid = GridGenerator.GenerateSpacingGridTrimAwareWithEdgeT(
                                        trimmedBrep.Faces[0],
                                        density,
                                        out px, out py,
                                        out var edgeT,
                                        out var centreValid,
                                        maxPointsHint: maxGridCells);
                                    // Boundary intersections are stored even when empty, while
                                    // centre validity is stored only when entries exist.
                                    edgeBoundaryTs[objId] = edgeT;
                                    if (centreValid.Count > 0)
                                        cellCentreValids[objId] = centreValid;

                                    // Invalid points are points outside the trimmed region; the
                                    // counts are for the log line only.
                                    int invalidCount = grid.Count(p => !p.IsValid);
                                    int validCount = grid.Count - invalidCount;
                                    var gridLog = $"GRID id={objId.ToString()[..8]} TrimAware u={px} v={py} total={grid.Count} valid={validCount} invalid={invalidCount} edgeT={edgeT.Count} cellCentre={centreValid.Count} spacing={density:F2}m";
                                    RhinoApp.WriteLine("[SUN-GRID] " + gridLog);
                                    PanelLogger.LogToSunStudyLog(gridLog, "Grid", "trimaware");
                                }
                                else
                                {
                                    grid = new List<GridGenerator.GridPoint>();
                                }
                                break;
                            case GridRoute.SurfaceSpacing:
                                // The configured spacing is passed directly, which equals density
                                // here because this route needs a positive target spacing.
                                if (geom is Surface spacingSurf)
                                    grid = GridGenerator.GenerateSpacingGridWithCount(spacingSurf, config.TargetSpacing, out px, out py, maxPointsHint: maxGridCells);
                                else if (geom is Brep spacingBrep && spacingBrep.Faces.Count > 0)
                                    grid = GridGenerator.GenerateSpacingGridWithCount(spacingBrep.Faces[0], config.TargetSpacing, out px, out py, maxPointsHint: maxGridCells);
                                else
                                    grid = new List<GridGenerator.GridPoint>();
                                break;
                            case GridRoute.SurfaceResolution:
                                // Resolution mode uses only the U resolution; the generator
                                // reports the actual U and V point counts.
                                if (geom is Surface resSurf)
                                    grid = GridGenerator.GenerateResolutionGrid(resSurf, config.GridResolutionU, out px, out py, maxPointsHint: maxGridCells);
                                else if (geom is Brep resBrep && resBrep.Faces.Count > 0)
                                    grid = GridGenerator.GenerateResolutionGrid(resBrep.Faces[0], config.GridResolutionU, out px, out py, maxPointsHint: maxGridCells);
                                else
                                    grid = new List<GridGenerator.GridPoint>();
                                break;
                            case GridRoute.MeshVertices:
                                // Vertex points are thinned or kept according to density, and the
                                // mesh used is returned as the native mesh.
                                if (geom is Mesh mesh)
                                    grid = GridGenerator.GeneratePointsFromMeshVertices(mesh, density, out nm);
                                else
                                    grid = new List<GridGenerator.GridPoint>();
                                break;
                            default:
                                grid = new List<GridGenerator.GridPoint>();
                                break;
                        }

                        // An empty grid releases the native mesh and skips the surface with a
                        // route-specific hint; routes other than unified mesh and trim-aware share
                        // the generic message.
                        if (grid == null || grid.Count == 0)
                        {
                            nm?.Dispose();
                            var emptyMsg = route == GridRoute.UnifiedMesh
                                ? $"No grid points generated from unified mesh: {name}."
                                : route == GridRoute.TrimAware
                                    ? $"No grid points generated from trimmed surface: {name}. Try a larger cell size."
                                    : $"No grid points generated: {name}. Try different resolution or target spacing.";
                            warnings.Add(emptyMsg);
                            continue;
                        }

                        // Diagnostics: for Surface / Brep routes where the UV grid path
                        // was used, log the achieved density.
                        if (route == GridRoute.SurfaceSpacing
                            || route == GridRoute.SurfaceResolution
                            || route == GridRoute.TrimAware)
                        {
                            // Points are px × py and cells one fewer in each direction: an 11 × 6
                            // point grid is logged as 66 points and 10 × 5 cells.
                            PanelLogger.LogInfo(
                                $"[SUN-GRID] surface/brep ({route}): " +
                                $"mode={(config.TargetSpacing > 0 ? $"spacing={config.TargetSpacing:F2}m" : $"resolution={config.GridResolutionU}cells")} " +
                                $"→ points={px}×{py}={px * py} (cells={(px > 0 ? px - 1 : 0)}×{(py > 0 ? py - 1 : 0)})");
                        }

                        // Surfaces are appended in work order, and this order is what maps each
                        // entry to its row of trace results.
                        surfaces.Add((objId, grid, px, py, nm));

                        sw2.Stop();

                        // Compute per-surface grid metrics
                        double avgSpacing, spacingStdDev, minCellArea, maxCellArea, avgCellArea, cellAreaCV, coveredArea;
                        // Structured metrics need both counts above zero; mesh routes with zero
                        // counts are measured against the native mesh instead.
                        if (px > 0 && py > 0)
                        {
                            (avgSpacing, spacingStdDev, minCellArea, maxCellArea, avgCellArea, cellAreaCV, coveredArea) =
                                GridMetricsCalculator.ComputeStructuredGridMetrics(grid, px, py);
                        }
                        else
                        {
                            (avgSpacing, spacingStdDev, minCellArea, maxCellArea, avgCellArea, cellAreaCV, coveredArea) =
                                GridMetricsCalculator.ComputeUnstructuredMeshMetrics(grid, nm);
                        }
                        // A missing input area leaves 0, which the area-coverage ratio later
                        // treats as no input area.
                        inputAreas.TryGetValue(objId, out var inputArea);

                        // The metrics record counts every grid point, valid ones separately, and
                        // the time spent generating this grid.
                        var surfMetrics = new Core.GridSurfaceMetrics
                        {
                            ObjectId = objId.ToString()[..8],
                            Route = route.ToString(),
                            TotalPoints = grid.Count,
                            ValidPoints = grid.Count(p => p.IsValid),
                            InputArea = inputArea,
                            CoveredArea = coveredArea,
                            AvgSpacing = avgSpacing,
                            SpacingStdDev = spacingStdDev,
                            MinCellArea = minCellArea,
                            MaxCellArea = maxCellArea,
                            AvgCellArea = avgCellArea,
                            CellAreaCV = cellAreaCV,
                            GridGenMs = sw2.ElapsedMilliseconds
                        };
                        perGridSurfaceMetrics[objId] = surfMetrics;

                        // Store in cache (evict oldest if full)
                        if (_gridCache.Count >= MaxGridCacheEntries)
                        {
                            // Eviction removes the quarter of entries with the earliest CachedAt;
                            // integer division gives 50 at 200 entries.
                            var oldest = _gridCache
                                .OrderBy(kv => kv.Value.CachedAt)
                                .Take(_gridCache.Count / 4)
                                .Select(kv => kv.Key).ToList();
                            foreach (var k in oldest) _gridCache.Remove(k);
                        }
                        // The cached entry shares the grid list, boundary map and centre map with
                        // this run instead of copying them.
                        _gridCache[cacheKey] = new CachedGridData
                        {
                            Grid = grid,
                            GridU = px,
                            GridV = py,
                            DisplayMesh = displayMeshes.TryGetValue(objId, out var dm) ? dm : null,
                            NativeMesh = nm,
                            EdgeBoundaryT = edgeBoundaryTs.TryGetValue(objId, out var eb) ? eb : null,
                            CellCentreValid = cellCentreValids.TryGetValue(objId, out var ccv) ? ccv : null,
                            Route = route,
                            CachedAt = DateTime.UtcNow
                        };
                    }
                    catch (Exception ex) { warnings.Add($"Grid generation error for {name}: {ex.Message}"); }
                    finally { geom?.Dispose(); }
                }

                // Grid time covers cache hits and failures as well as generated grids.
                sw.Stop();
                metrics.GridGenDurationMs = sw.ElapsedMilliseconds;

                // When no surface produced a grid, the collected warnings and the accepted
                // geometry types make up the error text.
                if (!surfaces.Any())
                {
                    var reason = warnings.Count > 0
                        ? string.Join(" ", warnings) + " Analysis surfaces must be Brep, Surface, or Mesh. Curves, points, and other types are skipped."
                        : "Analysis surfaces must be Brep, Surface, or Mesh. Curves, points, and other types are skipped. Select at least one Brep, Surface, or Mesh as analysis surface.";
                    return new RunSunlightStudyResponse { Success = false, Error = "No valid surfaces found. " + reason, Warnings = warnings.Count > 0 ? warnings : null, DocSerial = CurrentDocSerial() };
                }

                // Tier defaults overlaid with every setting from the panel config.
                var analysisConfig = BuildAnalysisConfig(config);

                var analysisSw = Stopwatch.StartNew();
                List<float[]> rays;
                // Setting the scene and tracing it happen within one hold of the semaphore that
                // live reanalysis also takes, and the release is in a finally so a failed trace
                // does not block later runs.
                await OptiXLifecycleManager.GpuAnalysisSemaphore.WaitAsync();
                try
                {
                    SunStudyAnalyzer.SetSceneFromObjects(doc, allObstacleIds);

                    // One grid list per surface in surfaces order; the trace returns a values
                    // array per list, so rays[i] belongs to surfaces[i].
                    var allGridPoints = surfaces.Select(s => s.Item2).ToList();
                    // Surface ids are sorted before joining, so the key does not depend on
                    // selection order.
                    string surfaceSetKey = string.Join(",", surfaceIds.OrderBy(x => x));

                    // The trace runs on a pool thread while the semaphore is held.
                    rays = await Task.Run(() => SunStudyAnalyzer.BatchAnalyzeGrid(doc, allGridPoints, sunPositions, config.MinutesPerStep, analysisConfig, surfaceSetKey));
                }
                finally
                {
                    OptiXLifecycleManager.GpuAnalysisSemaphore.Release();
                }
                analysisSw.Stop();
                metrics.AnalysisDurationMs = analysisSw.ElapsedMilliseconds;
                var meshSw = Stopwatch.StartNew();

                bool showShadows = request.ShowShadows;
                // Pre-parse color strings once here instead of once per surface
                Color[] baseColors = showShadows ? HeatmapPresets.Shadow : (request.GradientColors?.Select(c => ParseColor(c)).ToArray() ?? HeatmapPresets.Sun);

                var coloredMeshes = new Dictionary<Guid, Mesh>();
                var meshValueDict = new Dictionary<Guid, float[]>();

                // Each entry keeps its index into the analysis result rows.
                var groups = surfaces
                    .Select((s, idx) => (Surface: s, Index: idx))
                    .GroupBy(x => x.Surface.Item1)
                    .ToList();

                // Entries are grouped by object id while keeping their index into the trace
                // results, so repeated entries for one object merge into one result and one mesh.
                foreach (var grp in groups)
                {
                    var objId = grp.Key;
                    var obj = doc.Objects.FindId(objId);
                    var surfs = grp.ToList();

                    var allHourValues = new List<float>();
                    // The extremes start at sentinel values and are reset to 0 below when no value
                    // was seen.
                    float surfaceMax = float.MinValue, surfaceMin = float.MaxValue;
                    ulong totalRaysForObject = 0;
                    var allPointsForObject = new List<GridGenerator.GridPoint>();

                    foreach (var entry in surfs)
                    {
                        // The group index, not the loop position, selects this entry's row of the
                        // results.
                        var hourHits = rays[entry.Index];
                        allHourValues.AddRange(hourHits);
                        if (hourHits.Length > 0)
                        {
                            float m = hourHits.Max(), n2 = hourHits.Min();
                            if (m > surfaceMax) surfaceMax = m;
                            if (n2 < surfaceMin) surfaceMin = n2;
                        }
                        // Rays are counted as grid points × daytime positions: 400 points and 300
                        // daytime positions give 120,000 for that entry.
                        totalRaysForObject += (ulong)entry.Surface.Item2.Count * (ulong)sunPositions.Count(p => p.IsDaytime);
                        allPointsForObject.AddRange(entry.Surface.Item2);
                    }

                    // Empty value sets report 0 instead of float.MinValue / float.MaxValue.
                    float avgHours = allHourValues.Count > 0 ? allHourValues.Average() : 0f;
                    // Both extremes fall back to 0 only when the object had no values at all.
                    if (allHourValues.Count == 0) surfaceMax = 0f;
                    if (allHourValues.Count == 0) surfaceMin = 0f;

                    // The report cache receives the flattened points and hours with zero U and V,
                    // so it gets no grid topology.
                    var syntheticResult = new SunStudyAnalyzer.AnalysisResult
                    {
                        GridPoints = allPointsForObject,
                        SunlightHours = allHourValues.ToArray(),
                        SunPositions = sunPositions.Where(p => p.IsDaytime).ToList(),
                        GridU = 0,
                        GridV = 0
                    };
                    SunlightReportProvider.UpdateCache(objId, syntheticResult);

                    // The per-object summary is added even when its mesh fails later, so results
                    // can contain surfaces that are not drawn.
                    results.Add(new SunStudyResult
                    {
                        ObjectId = objId.ToString(),
                        ObjectName = obj?.Name ?? objId.ToString(),
                        GridPointCount = allHourValues.Count,
                        SunPositionCount = sunPositions.Count(p => p.IsDaytime),
                        MaxSunlightHours = surfaceMax,
                        MinSunlightHours = surfaceMin,
                        AverageSunlightHours = avgHours,
                        TotalRaysCast = (int)totalRaysForObject,
                        SunlightHours = allHourValues.ToArray()
                    });

                    // The first built mesh becomes the combined mesh; later ones are appended into
                    // it and then disposed.
                    Mesh combined = null;
                    var snapshotValueChunks = new List<float>();
                    displayMeshes.TryGetValue(objId, out var displayMesh);
                    foreach (var entry in surfs)
                    {
                        var surf = entry.Surface;
                        var hourValues = rays[entry.Index];
                        // The route is looked up by object id; a miss yields the default tuple,
                        // whose route is the enum's zero value.
                        var surfRoute = workItems.FirstOrDefault(w => w.ObjectId == surf.Item1).Route;

                        edgeBoundaryTs.TryGetValue(surf.Item1, out var edgeBoundaryT);
                        cellCentreValids.TryGetValue(surf.Item1, out var cellCentreValid);
                        // Boundary data is passed for every route, but BuildFaceMesh uses it only
                        // when the route is TrimAware.
                        var (faceMesh, thisHourValues) = BuildFaceMesh(surf, surfRoute, hourValues, baseColors,
                            config.MinHours, config.MaxHours, request.UseFaceColoring, edgeBoundaryT, cellCentreValid,
                            displayMesh, out var pathUsed,
                            colorInterpolation: request.ColorInterpolation, gaussianSigma: request.GaussianSigma);
                        // Per-vertex values are kept when their count equals the mesh's vertex
                        // count; otherwise the raw grid values are stored for the conduit.
                        if (faceMesh != null && faceMesh.Faces.Count > 0)
                        {
                            // Use the mesh-vertex values when they line up with the mesh.
                            if (thisHourValues != null && thisHourValues.Length == faceMesh.Vertices.Count)
                                snapshotValueChunks.AddRange(thisHourValues);
                            else
                                snapshotValueChunks.AddRange(hourValues);
                            var meshDbg = $"MESH id={surf.Item1.ToString()[..8]} route={surfRoute} path={pathUsed} V={faceMesh.Vertices.Count} F={faceMesh.Faces.Count} pts={hourValues.Length}";
                            RhinoApp.WriteLine("[SUN-MESH] " + meshDbg);
                            PanelLogger.LogToSunStudyLog(meshDbg, "Mesh", "built");
                            if (combined == null) combined = faceMesh;
                            else { combined.Append(faceMesh); faceMesh.Dispose(); }
                        }
                        else
                        {
                            faceMesh?.Dispose();
                            var failDbg = $"MESH id={surf.Item1.ToString()[..8]} route={surfRoute} path={pathUsed} → NO MESH PRODUCED pts={hourValues.Length}";
                            PanelLogger.LogWarn("[SUN-MESH] " + failDbg);
                            PanelLogger.LogToSunStudyLog(failDbg, "Mesh", "warn");
                            // A failed mesh becomes a user warning with the short id; the sunlight
                            // values for that surface stay in results.
                            warnings.Add($"Surface {surf.Item1.ToString()[..8]}… could not be visualized (mesh generation failed).");
                        }
                    }

                    if (combined != null)
                    {
                        var conduitDbg = $"CONDUIT id={objId.ToString()[..8]} V={combined.Vertices.Count} F={combined.Faces.Count}";
                        RhinoApp.WriteLine("[SUN-CONDUIT] " + conduitDbg);
                        PanelLogger.LogToSunStudyLog(conduitDbg, "Conduit", "set");
                        // Only objects with a mesh reach the conduit, each paired with the values
                        // that were collected for it.
                        coloredMeshes[objId] = combined;
                        meshValueDict[objId] = snapshotValueChunks.ToArray();
                    }
                }

                // Capture snapshot before disposing the native grid meshes
                try
                {
                    // The snapshot shares the run's config object; its surfaces are filled from
                    // the same groups as the meshes.
                    var snapshot = new AnalysisSnapshot
                    {
                        CapturedAt = DateTime.UtcNow,
                        Config = config
                    };
                    foreach (var grp in groups)
                    {
                        var snapObjId = grp.Key;
                        var snapSurfs = grp.ToList();
                        var snapPoints = new List<GridGenerator.GridPoint>();
                        var snapValues = new List<float>();
                        // U and V come from the first entry with a non-zero size, while the route
                        // is taken from the last entry whose work item is found.
                        int snapU = 0, snapV = 0, snapRoute = 0;
                        Dictionary<(int u, int v), float> snapEdgeT = null;
                        Dictionary<int, bool> snapCellCentre = null;
                        foreach (var entry in snapSurfs)
                        {
                            var surf = entry.Surface;
                            snapPoints.AddRange(surf.Item2);
                            snapValues.AddRange(rays[entry.Index]);
                            if (snapU == 0 && snapV == 0)
                            {
                                snapU = surf.Item3;
                                snapV = surf.Item4;
                            }
                            var surfRouteMatch = workItems.FirstOrDefault(w => w.Item1 == surf.Item1);
                            if (surfRouteMatch.Item1 != Guid.Empty)
                                snapRoute = (int)surfRouteMatch.Item4;
                            // The first boundary map and the first centre map found for the object
                            // are kept; both are copied into the snapshot.
                            if (snapEdgeT == null) edgeBoundaryTs.TryGetValue(surf.Item1, out snapEdgeT);
                            if (snapCellCentre == null) cellCentreValids.TryGetValue(surf.Item1, out snapCellCentre);
                        }

                        // Looked up by id string so the snapshot reuses the per-object summary
                        // built above.
                        var matchingResult = results.FirstOrDefault(r => r.ObjectId == snapObjId.ToString());

                        // Serialise topology + EdgeBoundaryT + CellCentreValid into the
                        // snapshot so later diffs can rebuild the same mesh.
                        snapshot.Surfaces[snapObjId] = new SurfaceSnapshotData
                        {
                            ObjectId = snapObjId,
                            ObjectName = matchingResult?.ObjectName ?? snapObjId.ToString(),
                            GridPoints = snapPoints,
                            Values = snapValues.ToArray(),
                            GridU = snapU,
                            GridV = snapV,
                            Route = snapRoute,
                            EdgeBoundaryT = snapEdgeT != null
                                ? new Dictionary<(int u, int v), float>(snapEdgeT)
                                : null,
                            CellCentreValid = snapCellCentre != null
                                ? new Dictionary<int, bool>(snapCellCentre)
                                : null,
                            SummaryResult = matchingResult ?? new SunStudyResult()
                        };
                    }
                    // The sunlight snapshot is stored before hourly illuminance runs, so a failure
                    // in the hourly loop still leaves it in place.
                    _snapshotManager.StoreResult(snapshot);
                    // Each stored surface also gets its hourly illuminance, read by the EN 17037 report and CSV.
                    analysisConfig.EnableHourlyIlluminance = true;
                    // Each surface's hourly illuminance is awaited in turn, using the analysis
                    // date's year or the current year; the run response waits for all of them.
                    foreach (var snapObjId in snapshot.Surfaces.Keys)
                        await SunStudyAnalyzer.RunHourlyIlluminanceAsync(doc, doc.Objects.FindId(snapObjId), analysisConfig, (config.AnalysisDate ?? DateTime.Now).Year, snapshot.Surfaces[snapObjId].GridPoints);
                }
                catch (Exception snapEx)
                {
                    // Snapshot and hourly failures are logged only and do not fail the run.
                    PanelLogger.LogWarn("[SNAPSHOT] Failed to capture snapshot: " + snapEx.Message);
                }

                // Native work meshes are released only after mesh building and the snapshot, both
                // of which read them.
                foreach (var surf in surfaces)
                    surf.Item5?.Dispose();

                // Dispose precomputed visualization meshes from step 1 now that
                // BuildFaceMesh no longer needs them.
                foreach (var vm in displayMeshes.Values)
                    vm?.Dispose();
                // Emptied after disposal so later code in this method finds no display mesh.
                displayMeshes.Clear();

                // Copies of the dictionaries and settings are taken before posting, so the
                // UI-thread work sees fixed values.
                if (coloredMeshes.Count > 0)
                {
                    bool edges = request.ShowEdges;
                    float thickness = request.EdgeThickness;
                    Color edgeColor = ParseColor(request.EdgeColor);

                    var meshesToSet = new Dictionary<Guid, Mesh>(coloredMeshes);
                    var valuesToSet = new Dictionary<Guid, float[]>(meshValueDict);

                    // Conduit changes run on the UI thread; the clamp is reapplied after the
                    // meshes are set so the new heatmap keeps the last manual bounds.
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        SunStudyHighlightConduit.SetEdgeSettings(edges, thickness, edgeColor);
                        SunStudyHighlightConduit.SetColoredMeshes(meshesToSet, valuesToSet);
                        SunStudyHighlightConduit.Enable();
                        if (_lastClampMin.HasValue && _lastClampMax.HasValue)
                            SunStudyHighlightConduit.ApplyClamp(_lastClampMin.Value, _lastClampMax.Value);
                        Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
                    });
                }
                else
                {
                    // A run that traced but drew nothing still succeeds, with a warning and a
                    // redraw.
                    warnings.Add("No visualization meshes could be created. Analysis completed but heatmap cannot be displayed.");
                    RhinoApp.InvokeOnUiThread(() => { Rhino.RhinoDoc.ActiveDoc?.Views.Redraw(); });
                }

                meshSw.Stop();
                metrics.MeshBuildDurationMs = meshSw.ElapsedMilliseconds;

                // Values for the completion log: the mean of per-object averages, the largest
                // maximum and the summed point count.
                var avg = results.Select(r => r.AverageSunlightHours).ToList();
                var avgOfAvg = avg.Count > 0 ? avg.Average() : 0f;
                var maxOfMax = results.Count > 0 ? results.Max(r => r.MaxSunlightHours) : 0f;
                var totalPts = results.Sum(r => r.GridPointCount);
                var warnStr = warnings.Count > 0 ? $" WARN={warnings.Count}" : "";
                PanelLogger.LogToSunStudyLog($"DONE surfaces={results.Count} meshes={coloredMeshes.Count} pts={totalPts} avg={avgOfAvg:F1}h max={maxOfMax:F1}h sunPos={sunPositions.Count(p => p.IsDaytime)}{warnStr}", "RunSunlightStudy", "done");

                metricsTotal.Stop();
                metrics.TotalDurationMs = metricsTotal.ElapsedMilliseconds;
                // Every aggregate below is taken from perGridSurfaceMetrics, which holds only
                // surfaces whose grids were generated this run.
                metrics.Surfaces = perGridSurfaceMetrics.Values.ToList();
                metrics.GridRoutes = perGridSurfaceMetrics.Values.Select(s => s.Route).Distinct().ToList();
                metrics.TotalPoints = perGridSurfaceMetrics.Values.Sum(s => s.TotalPoints);
                metrics.ValidPoints = perGridSurfaceMetrics.Values.Sum(s => s.ValidPoints);
                metrics.InvalidPoints = metrics.TotalPoints - metrics.ValidPoints;
                metrics.CoverageRatio = metrics.TotalPoints > 0 ? (double)metrics.ValidPoints / metrics.TotalPoints : 0;
                metrics.SurfaceAreaInput = perGridSurfaceMetrics.Values.Sum(s => s.InputArea);
                metrics.SurfaceAreaCovered = perGridSurfaceMetrics.Values.Sum(s => s.CoveredArea);
                // Both ratios are guarded against areas near zero and report 0 then.
                metrics.AreaCoverageRatio = metrics.SurfaceAreaInput > 1e-6 ? metrics.SurfaceAreaCovered / metrics.SurfaceAreaInput : 0;
                metrics.PointsPerSqMeter = metrics.SurfaceAreaCovered > 1e-6 ? metrics.ValidPoints / metrics.SurfaceAreaCovered : 0;
                int sumPos = perGridSurfaceMetrics.Values.Sum(s => s.ValidPoints);
                // Spacing values are weighted by valid points: 100 points at 0.5 and 300 points at
                // 1.0 give (50 + 300) / 400 = 0.875.
                metrics.ActualAvgSpacing = sumPos > 0 ? perGridSurfaceMetrics.Values.Sum(s => s.AvgSpacing * s.ValidPoints) / sumPos : 0;
                metrics.SpacingStdDev = sumPos > 0 ? perGridSurfaceMetrics.Values.Sum(s => s.SpacingStdDev * s.ValidPoints) / sumPos : 0;
                // Only surfaces with a positive average cell area take part in the cell-area
                // minimum, maximum and mean.
                var cellMetricSurfs = perGridSurfaceMetrics.Values.Where(s => s.AvgCellArea > 0).ToList();
                metrics.MinCellArea = cellMetricSurfs.Count > 0 ? cellMetricSurfs.Min(s => s.MinCellArea) : 0;
                metrics.MaxCellArea = cellMetricSurfs.Count > 0 ? cellMetricSurfs.Max(s => s.MaxCellArea) : 0;
                metrics.AvgCellArea = cellMetricSurfs.Count > 0 ? cellMetricSurfs.Sum(s => s.AvgCellArea * s.ValidPoints) / sumPos : 0;
                metrics.CellAreaCoeffOfVariation = sumPos > 0 ? perGridSurfaceMetrics.Values.Sum(s => s.CellAreaCV * s.ValidPoints) / sumPos : 0;
                int daylightSunPositions = sunPositions.Count(p => p.IsDaytime);
                metrics.SunPositionCount = daylightSunPositions;
                // Rays are counted from valid points only: 10,000 valid points and 200 daytime
                // positions give 2,000,000 rays, and over 4,000 ms that is 500,000 rays per
                // second.
                metrics.TotalRaysCast = (long)metrics.ValidPoints * daylightSunPositions;
                metrics.RaysPerSecond = metrics.AnalysisDurationMs > 0 ? metrics.TotalRaysCast / (metrics.AnalysisDurationMs / 1000.0) : 0;

                PanelLogger.LogToSunStudyLog(metrics.ToJsonLine(), "Metrics", "complete");
                RhinoApp.WriteLine("[SUN-METRICS] " + metrics.ToSummaryLine());

                // The results message also carries the snapshot slot flags so the front end can
                // update its slot controls.
                _bridge.SendMessageAsync("sunstudy-results", new
                {
                    results,
                    warnings = warnings.Count > 0 ? warnings : null,
                    activeSlot = _snapshotManager.ActiveSlot,
                    hasSlot1 = _snapshotManager.HasSlot1,
                    hasSlot2 = _snapshotManager.HasSlot2
                });
                // Warnings are sent as null when empty, and the document serial lets the front end
                // detect a document change.
                return new RunSunlightStudyResponse { Success = true, Message = $"Analysis complete for {results.Count} surfaces", Results = results, Config = config, Warnings = warnings.Count > 0 ? warnings : null, DocSerial = CurrentDocSerial() };
            }
            catch (Exception ex)
            {
                // Any failure is logged to both logs and returned as an error; a CUDA fault also
                // shuts OptiX down so the next run initialises it again.
                PanelLogger.LogError("[SUN-STUDY] RunSunlightStudy failed: " + ex.Message);
                PanelLogger.LogToSunStudyLog("ERROR " + ex.Message, "RunSunlightStudy", "error");
                // After a CUDA fault (-9 OPTIX_ERROR_CUDA_ERROR) force an OptiX shutdown
                // so the next run starts from a clean context.
                if (ex is Normero.Features.Semantic.Interop.OptiXException oex
                    && oex.Result == RenderResult.CUDAError)
                {
                    PanelLogger.LogError("[SUN-STUDY] CUDA context faulted — forcing OptiX shutdown for recovery on next run.");
                    try
                    {
                        Normero.Features.Semantic.Interop.OptiXLifecycleManager.Instance.ShutdownForExit();
                    }
                    catch (Exception shutdownEx)
                    {
                        PanelLogger.LogError("[SUN-STUDY] OptiX shutdown after fault failed: " + shutdownEx.Message);
                    }
                }
                return new RunSunlightStudyResponse { Success = false, Error = ex.Message, DocSerial = CurrentDocSerial() };
            }
        }

        /// <summary>
        /// Starts live mode. It stores the selection and config, initialises OptiX, clears this and
        /// other overlays, and registers a watcher whose callbacks run subset reanalysis. One full
        /// analysis is then started without being awaited, so the response returns before any
        /// result exists.
        /// </summary>
        public async Task<EnableLiveSunStudyResponse> HandleEnableLiveSunStudyAsync(EnableLiveSunStudyRequest request)
        {
            await Task.CompletedTask;
            try
            {
                // Same config fallback as a run, but here the chosen config is also stored as the
                // current one.
                var config = request.Config ?? _currentConfig;
                if (config == null)
                    return new EnableLiveSunStudyResponse { Success = false, Error = "No config provided", DocSerial = CurrentDocSerial() };

                // Layer names are kept even when empty so group refresh and state queries know
                // whether layer-driven selection is active.
                _sceneGroupNames = request.SceneGroupNames ?? new List<string>();
                _surfaceGroupNames = request.SurfaceGroupNames ?? new List<string>();

                // Resolve to concrete Guid lists for the watcher: layer names take precedence
                var sceneObjectIds = ResolveSelection(request.SceneGroupNames, request.SceneObjectIds);
                var surfaceObjectIds = ResolveSelection(request.SurfaceGroupNames, request.SurfaceObjectIds);
                _resolvedSceneIds = sceneObjectIds;
                _resolvedSurfaceIds = surfaceObjectIds;

                // The selection fields above are already overwritten when this rejects the
                // request.
                if (!surfaceObjectIds.Any())
                    return new EnableLiveSunStudyResponse { Success = false, Error = "No analysis surfaces", DocSerial = CurrentDocSerial() };

                // Stored only after validation; watcher callbacks use these fields, not the local
                // values.
                _currentConfig = config;
                _lastLiveRequest = request;

                // Ensure OptiX is initialised, as the run path does.
                if (!OptiXLifecycleManager.Instance.IsInitialized)
                {
                    PanelLogger.LogInfo("SunStudyHandler: EnableLive — initializing OptiX");
                    // Failure includes OptiX's last error in the response, unlike the run path.
                    if (!OptiXLifecycleManager.Instance.Initialize())
                        return new EnableLiveSunStudyResponse { Success = false, Error = "OptiX initialization failed: " + OptiXLifecycleManager.Instance.LastError, DocSerial = CurrentDocSerial() };
                }

                // Drop any visualization a previous run left behind, and clear + disable the
                // View Analysis and Noise Map conduits so their meshes do not survive the
                // mode transition.
                RhinoApp.InvokeOnUiThread(() =>
                {
                    // Conduits are cleared on the UI thread before the first live result arrives.
                    SunStudyHighlightConduit.Clear();
                    ViewStudyHighlightConduit.Clear();
                    ViewStudyHighlightConduit.Disable();
                    Normero.Features.Acoustics.Visualization.NoiseMapConduit.Instance?.SafeDisable();
                });

                // Use resolved GUIDs in the watcher — layer names get resolved to live GUIDs
                SunStudyWatcherService.Instance.Enable(sceneObjectIds, surfaceObjectIds, config,
                    affectedIds =>
                    {
                        // The callback checks the stored config and request at the moment it
                        // fires, so it does nothing if either is missing then.
                        PanelLogger.LogInfo($"SunStudyHandler: Watcher callback invoked with {affectedIds.Count} affected surfaces, config={_currentConfig != null}, request={_lastLiveRequest != null}");
                        if (_currentConfig != null && _lastLiveRequest != null)
                        {
                            // Each callback starts a new token, which cancels any live reanalysis
                            // still running; the continuation only logs how the task ended.
                            var watcherCt = StartLiveAnalysis();
                            _ = TriggerReanalysisAsync(affectedIds, _resolvedSceneIds, _resolvedSurfaceIds,
                                _currentConfig, _lastLiveRequest, watcherCt)
                                .ContinueWith(t =>
                                {
                                    if (t.IsCanceled) PanelLogger.LogInfo("SunStudyHandler: Watcher reanalysis was CANCELLED");
                                    else if (t.IsFaulted) PanelLogger.LogError("SunStudyHandler: Watcher reanalysis FAILED: " + t.Exception?.InnerException?.Message);
                                    else PanelLogger.LogInfo($"SunStudyHandler: Watcher reanalysis COMPLETED for {affectedIds.Count} surfaces");
                                });
                        }
                    },
                    request.InvalidationRadius,
                    _sceneGroupNames,
                    _surfaceGroupNames,
                    RefreshSunFromGroupResolver);

                // The first live analysis treats every surface as affected and uses the freshly
                // resolved scene and surface sets.
                var ct = StartLiveAnalysis();
                _ = TriggerReanalysisAsync(surfaceObjectIds, sceneObjectIds, surfaceObjectIds, config, request, ct);

                return new EnableLiveSunStudyResponse { Success = true, IsLiveMode = true, DocSerial = CurrentDocSerial() };
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SunStudyHandler: Failed to enable live mode: {ex.Message}");
                return new EnableLiveSunStudyResponse { Success = false, Error = ex.Message, DocSerial = CurrentDocSerial() };
            }
        }

        /// <summary>
        /// Called when geometry in a selected layer changes. Re-resolves the layer names
        /// to capture any new objects, re-attaches the watcher, and re-runs analysis with
        /// the fresh sets.
        /// </summary>
        private void RefreshSunFromGroupResolver()
        {
            try
            {
                // Only layer-driven selections are refreshed, and only while a live config and
                // request exist.
                if (_sceneGroupNames.Count == 0 && _surfaceGroupNames.Count == 0)
                    return; // Not using layer-driven selection
                if (_currentConfig == null || _lastLiveRequest == null)
                    return;

                // Re-resolve both layer name lists to pick up new/removed members
                if (_sceneGroupNames.Count > 0)
                    _resolvedSceneIds = GroupResolver.ResolveToIds(_sceneGroupNames);
                // Lists without layer names keep their previously resolved ids.
                if (_surfaceGroupNames.Count > 0)
                    _resolvedSurfaceIds = GroupResolver.ResolveToIds(_surfaceGroupNames);

                // Counts after re-resolution, logged before the watcher is re-attached.
                PanelLogger.LogInfo($"SunStudy: group membership refresh — scene={_resolvedSceneIds.Count} surfaces={_resolvedSurfaceIds.Count}");

                // Re-attach watcher with the refreshed sets so new layer members are monitored.
                SunStudyWatcherService.Instance.Enable(
                    _resolvedSceneIds,
                    _resolvedSurfaceIds,
                    _currentConfig,
                    affectedIds =>
                    {
                        if (_currentConfig != null && _lastLiveRequest != null)
                        {
                            var watcherCt = StartLiveAnalysis();
                            _ = TriggerReanalysisAsync(affectedIds, _resolvedSceneIds,
                                _resolvedSurfaceIds, _currentConfig, _lastLiveRequest, watcherCt);
                        }
                    },
                    _lastLiveRequest.InvalidationRadius,
                    _sceneGroupNames,
                    _surfaceGroupNames,
                    RefreshSunFromGroupResolver);

                // Full re-analysis of all surfaces.
                var ct = StartLiveAnalysis();
                // Every resolved surface is treated as affected. The method passes itself as the
                // refresh callback, so later layer changes repeat this cycle.
                _ = TriggerReanalysisAsync(_resolvedSurfaceIds, _resolvedSceneIds, _resolvedSurfaceIds,
                    _currentConfig, _lastLiveRequest, ct);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SunStudy: RefreshSunFromGroupResolver failed: {ex.Message}");
            }
        }

        public Task<DisableLiveSunStudyResponse> HandleDisableLiveSunStudyAsync(DisableLiveSunStudyRequest request)
        {
            // The watcher is stopped first so no new callback starts a reanalysis during teardown.
            SunStudyWatcherService.Instance.Disable();
            // The source is detached atomically before cancelling and disposing it; each step
            // tolerates a source that is already disposed.
            var prev = Interlocked.Exchange(ref _liveAnalysisCts, null);
            try { prev?.Cancel(); } catch (ObjectDisposedException) { }
            try { prev?.Dispose(); } catch (ObjectDisposedException) { }
            SunStudyHighlightConduit.Disable();
            // Force viewport redraw so the cleared conduit disappears immediately.
            if (RhinoDoc.ActiveDoc != null)
                RhinoDoc.ActiveDoc.Views.Redraw();
            PanelLogger.LogInfo("SunStudyHandler: Live mode disabled and visualization cleared");
            return Task.FromResult(new DisableLiveSunStudyResponse { Success = true, IsLiveMode = false });
        }

        /// <summary>
        /// Layer names are returned as copies, and as null when empty, so the front end can tell
        /// raw-id selection from layer selection.
        /// </summary>
        public Task<GetSunStudyStateResponse> HandleGetSunStudyStateAsync(GetSunStudyStateRequest request)
        {
            try
            {
                return Task.FromResult(new GetSunStudyStateResponse
                {
                    Success = true,
                    IsLiveMode = SunStudyWatcherService.Instance.IsLiveMode,
                    SurfaceGroupNames = _surfaceGroupNames.Count > 0 ? new List<string>(_surfaceGroupNames) : null,
                    SceneGroupNames = _sceneGroupNames.Count > 0 ? new List<string>(_sceneGroupNames) : null,
                    DocSerial = CurrentDocSerial()
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("SunStudyHandler: Failed to get state: " + ex.Message);
                return Task.FromResult(new GetSunStudyStateResponse { Success = false, Error = ex.Message, DocSerial = CurrentDocSerial() });
            }
        }

        public Task<ClearSunStudyVisualizationResponse> HandleClearSunStudyVisualizationAsync(ClearSunStudyVisualizationRequest request)
        {
            // Only the display, the grid cache and the clamp are reset; the watcher, live request
            // and snapshots stay as they are.
            SunStudyHighlightConduit.Disable();
            _gridCache.Clear();     // drop stale cache — geometry likely changed
            _lastClampMin = null;   // reset manual clamp hints
            _lastClampMax = null;
            RhinoDoc.ActiveDoc?.Views.Redraw();
            PanelLogger.LogInfo("SunStudyHandler: Visualization cleared (grid cache reset, clamp reset)");
            return Task.FromResult(new ClearSunStudyVisualizationResponse { Success = true });
        }

        /// <summary>
        /// Applies new settings to live mode. The config and display settings are always stored,
        /// and a changed selection re-resolves ids and re-registers the watcher. While live mode is
        /// on, every surface the watcher tracks is then reanalysed, so even pure colour changes
        /// rebuild the heatmap.
        /// </summary>
        public async Task<UpdateLiveSunStudyResponse> HandleUpdateLiveSunStudyAsync(UpdateLiveSunStudyRequest request)
        {
            await Task.CompletedTask;
            try
            {
                if (request.Config == null)
                    return new UpdateLiveSunStudyResponse { Success = false, Error = "No config provided", DocSerial = CurrentDocSerial() };

                // Stored before anything else, so it holds even if a later step throws.
                _currentConfig = request.Config;

                // Comparison is order-sensitive and null-aware: a request omitting SceneObjectIds
                // when the previous one had a list counts as changed, and ["A","B"] against
                // ["B","A"] differs too.
                bool geometryChanged = ListsDiffer(request.SceneObjectIds, _lastLiveRequest?.SceneObjectIds)
                    || ListsDiffer(request.SurfaceObjectIds, _lastLiveRequest?.SurfaceObjectIds)
                    || ListsDiffer(request.SceneGroupNames, _lastLiveRequest?.SceneGroupNames)
                    || ListsDiffer(request.SurfaceGroupNames, _lastLiveRequest?.SurfaceGroupNames);

                // A null list in the request keeps the previous layer names instead of clearing
                // them.
                if (request.SceneGroupNames != null) _sceneGroupNames = request.SceneGroupNames;
                if (request.SurfaceGroupNames != null) _surfaceGroupNames = request.SurfaceGroupNames;

                // Always update visualization settings
                if (_lastLiveRequest != null)
                {
                    // Settings are written into the stored live request, the object every watcher
                    // callback passes on.
                    _lastLiveRequest.Config = _currentConfig;
                    _lastLiveRequest.UseFaceColoring = request.UseFaceColoring;
                    _lastLiveRequest.ShowEdges = request.ShowEdges;
                    _lastLiveRequest.EdgeThickness = request.EdgeThickness;
                    _lastLiveRequest.EdgeColor = request.EdgeColor;
                    _lastLiveRequest.InvalidationRadius = request.InvalidationRadius;
                    _lastLiveRequest.ShowShadows = request.ShowShadows;
                    _lastLiveRequest.GradientColors = request.GradientColors;
                    _lastLiveRequest.ColorInterpolation = request.ColorInterpolation;
                    _lastLiveRequest.GaussianSigma = request.GaussianSigma;
                    if (request.SceneObjectIds != null) _lastLiveRequest.SceneObjectIds = request.SceneObjectIds;
                    if (request.SurfaceObjectIds != null) _lastLiveRequest.SurfaceObjectIds = request.SurfaceObjectIds;
                    if (request.SceneGroupNames != null) _lastLiveRequest.SceneGroupNames = request.SceneGroupNames;
                    if (request.SurfaceGroupNames != null) _lastLiveRequest.SurfaceGroupNames = request.SurfaceGroupNames;
                }

                // The current heatmap is hidden while the selection is re-resolved, so stale
                // meshes are not left on screen.
                if (geometryChanged)
                {
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        SunStudyHighlightConduit.Disable();
                        Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
                    });

                    // Layer names win, then the request's ids, then the stored request's ids. Ids
                    // are parsed with new Guid, so an unparsable id throws and the request fails
                    // through the catch below.
                    var resolvedSceneIds = _sceneGroupNames.Count > 0
                        ? GroupResolver.ResolveToIds(_sceneGroupNames)
                        : request.SceneObjectIds?.Select(id => new Guid(id)).ToList() ?? _lastLiveRequest?.SceneObjectIds?.Select(id => new Guid(id)).ToList() ?? new List<Guid>();
                    var resolvedSurfIds = _surfaceGroupNames.Count > 0
                        ? GroupResolver.ResolveToIds(_surfaceGroupNames)
                        : request.SurfaceObjectIds?.Select(id => new Guid(id)).ToList() ?? _lastLiveRequest?.SurfaceObjectIds?.Select(id => new Guid(id)).ToList() ?? new List<Guid>();
                    _resolvedSceneIds = resolvedSceneIds;
                    _resolvedSurfaceIds = resolvedSurfIds;
                    // The watcher is re-registered with the new sets and the same callback scheme
                    // as the enable path.
                    SunStudyWatcherService.Instance.Enable(
                        resolvedSceneIds,
                        resolvedSurfIds,
                        _currentConfig,
                        affectedIds =>
                        {
                            PanelLogger.LogInfo($"SunStudyHandler: Watcher callback (update path) invoked with {affectedIds.Count} affected surfaces");
                            if (_currentConfig != null && _lastLiveRequest != null)
                            {
                                var ct = StartLiveAnalysis();
                                _ = TriggerReanalysisAsync(affectedIds, _resolvedSceneIds, _resolvedSurfaceIds,
                                    _currentConfig, _lastLiveRequest, ct)
                                    .ContinueWith(t =>
                                    {
                                        if (t.IsCanceled) PanelLogger.LogInfo("SunStudyHandler: Watcher reanalysis (update path) was CANCELLED");
                                        else if (t.IsFaulted) PanelLogger.LogError("SunStudyHandler: Watcher reanalysis (update path) FAILED: " + t.Exception?.InnerException?.Message);
                                        else PanelLogger.LogInfo($"SunStudyHandler: Watcher reanalysis (update path) COMPLETED for {affectedIds.Count} surfaces");
                                    });
                            }
                        },
                        request.InvalidationRadius,
                        _sceneGroupNames,
                        _surfaceGroupNames,
                        RefreshSunFromGroupResolver);
                }
                else
                {
                    // Without a selection change only the watcher's config and invalidation radius
                    // are updated.
                    SunStudyWatcherService.Instance.UpdateConfig(_currentConfig, request.InvalidationRadius);
                }

                PanelLogger.LogInfo($"SunStudyHandler: HandleUpdateLiveSunStudy geometryChanged={geometryChanged} isLive={SunStudyWatcherService.Instance.IsLiveMode}");

                // Config changes must drive a fresh reanalysis even when geometry is unchanged.
                if (SunStudyWatcherService.Instance.IsLiveMode && _lastLiveRequest != null)
                {
                    // sceneIds holds the watcher's analysis surface ids and serves as both the
                    // affected list and the surface list.
                    var sceneIds = SunStudyWatcherService.Instance.AnalysisSurfaceIds;
                    var obstacleIds = SunStudyWatcherService.Instance.MonitoredObstacleIds;
                    var ctAffect = StartLiveAnalysis();
                    _ = TriggerReanalysisAsync(sceneIds, obstacleIds, sceneIds, _currentConfig, _lastLiveRequest, ctAffect);
                }

                return new UpdateLiveSunStudyResponse { Success = true, DocSerial = CurrentDocSerial() };
            }
            catch (Exception ex)
            {
                // Failures are returned without logging.
                return new UpdateLiveSunStudyResponse { Success = false, Error = ex.Message, DocSerial = CurrentDocSerial() };
            }
        }

        public async Task<UpdateSunStudyClampResponse> HandleUpdateSunStudyClampAsync(UpdateSunStudyClampRequest request)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // The bounds are stored before the conduit check so the next run or live rebuild
                // applies them.
                _lastClampMin = request.ClampMin;
                _lastClampMax = request.ClampMax;

                // When no conduit is active (e.g. pre-analysis), skip — the bounds are
                // applied after the next analysis.
                if (SunStudyHighlightConduit.MeshCount == 0)
                    return new UpdateSunStudyClampResponse { Success = true, PercentageInRange = 100f };

                // With meshes present the clamp runs on the UI thread and its in-range percentage
                // is returned; a null percentage becomes 100.
                var pct = await ApplyClampOnUiThreadAsync(request.ClampMin, request.ClampMax).ConfigureAwait(false);
                // Telemetry is wrapped in an empty catch so a logging failure cannot fail the
                // clamp response.
                try { Normero.Core.Observability.Runtime.Emit(Normero.Core.Observability.Signals.Log(Normero.Core.Observability.LogLevel.DEBUG, "sun_study", $"clamp min={request.ClampMin} max={request.ClampMax} pct={pct:F1}", "UpdateClamp", "done", sw.Elapsed.TotalMilliseconds)); } catch {}
                return new UpdateSunStudyClampResponse { Success = true, PercentageInRange = pct };
            }
            catch (Exception ex)
            {
                try { Normero.Core.Observability.Runtime.Emit(Normero.Core.Observability.Signals.Log(Normero.Core.Observability.LogLevel.ERROR, "sun_study", "clamp failed: " + ex.GetType().Name + ": " + ex.Message, "UpdateClamp", "error", sw.Elapsed.TotalMilliseconds)); } catch {}
                return new UpdateSunStudyClampResponse { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// InvokeOnUiThread doesn't return a Task; wrap it in TaskCompletionSource so the
        /// caller can genuinely await the UI-thread work completing before responding.
        /// </summary>
        private static Task<float> ApplyClampOnUiThreadAsync(float clampMin, float clampMax)
        {
            // Continuations run asynchronously, so the awaiting handler does not resume inline on
            // the UI thread inside the posted action.
            var tcs = new TaskCompletionSource<float>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    try
                    {
                        // The percentage and any exception from the conduit are passed through the
                        // completion source to the awaiting caller.
                        var pct = SunStudyHighlightConduit.ApplyClamp(clampMin, clampMax);
                        tcs.TrySetResult(pct ?? 100f);
                    }
                    catch (Exception innerEx)
                    {
                        tcs.TrySetException(innerEx);
                    }
                }));
            }
            catch (Exception ex)
            {
                // Covers a failure to post the work at all, so the returned task still completes.
                tcs.TrySetException(ex);
            }
            return tcs.Task;
        }

        private CancellationToken StartLiveAnalysis()
        {
            // A new source is installed atomically and the old one cancelled, so a reanalysis
            // holding the older token stops at its next cancellation check.
            var cts = new CancellationTokenSource();
            var old = Interlocked.Exchange(ref _liveAnalysisCts, cts);
            try { old?.Cancel(); } catch (ObjectDisposedException) { }
            return cts.Token;
        }

        private async Task TriggerReanalysisAsync(
            List<Guid> affectedSurfaceIds,
            List<Guid> allSceneIds,
            List<Guid> allSurfaceIds,
            SunStudyConfig config,
            EnableLiveSunStudyRequest originalRequest,
            CancellationToken ct = default)
        {
            // Reanalyses only the affected surfaces against all occluders, colours each result,
            // pushes the meshes to the conduit, merges the surfaces into the snapshot and reports
            // them to the front end. Cancellation is checked around the semaphore wait and the
            // trace; a cancelled run exits quietly through the OperationCanceledException handler.
            try
            {
                if (originalRequest == null)
                {
                    PanelLogger.LogWarn("SunStudyHandler: TriggerReanalysisAsync skipped — originalRequest is null");
                    return;
                }
                // While a diff is shown a live rebuild would overwrite the diff heatmap, so
                // reanalysis is skipped until diff mode is cleared.
                if (SunStudyHighlightConduit.IsDiffMode)
                {
                    PanelLogger.LogInfo("SunStudyHandler: TriggerReanalysisAsync skipped — diff mode active");
                    return;
                }
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null) return;
                if (ct.IsCancellationRequested) return;

                // Occluders include every analysis surface, not only the affected ones.
                var allObstacleIds = allSceneIds.Concat(allSurfaceIds).Distinct().ToList();
                var analysisConfig = BuildAnalysisConfig(config);

                var sunPositions = GenerateSunPositions(config);
                ct.ThrowIfCancellationRequested();
                // Waiting honours the token; a cancelled wait throws before the try, so the
                // finally never releases a semaphore it did not acquire.
                await OptiXLifecycleManager.GpuAnalysisSemaphore.WaitAsync(ct);
                Dictionary<Guid, SunStudyAnalyzer.AnalysisResult> analysisResults;
                try
                {
                    ct.ThrowIfCancellationRequested();
                    // The analyzer regenerates grids for the affected surfaces itself; the
                    // handler's grid cache is not used on this path.
                    analysisResults = await SunStudyAnalyzer.ReanalyzeSubset(
                        doc, affectedSurfaceIds, allObstacleIds, sunPositions, analysisConfig);
                }
                finally
                {
                    OptiXLifecycleManager.GpuAnalysisSemaphore.Release();
                }

                // A run cancelled during the trace stops before touching the conduit or the
                // snapshot.
                ct.ThrowIfCancellationRequested();
                if (analysisResults.Count > 0)
                {
                    bool liveShowShadows = originalRequest.ShowShadows;
                    // Colours follow the stored live request, so an update's palette change
                    // applies from the next rebuild.
                    Color[] baseColors = liveShowShadows ? HeatmapPresets.Shadow : (originalRequest.GradientColors?.Select(c => ParseColor(c)).ToArray() ?? HeatmapPresets.Sun);

                    var liveMeshes = new Dictionary<Guid, Mesh>();
                    var liveValues = new Dictionary<Guid, float[]>();

                    foreach (var kvp in analysisResults)
                    {
                        // The report cache is updated before mesh building, even for surfaces
                        // whose mesh later fails.
                        SunlightReportProvider.UpdateCache(kvp.Key, kvp.Value);

                        int liveU = kvp.Value.GridU;
                        int liveV = kvp.Value.GridV;
                        // The route is inferred from the result: a work mesh matching the grid is
                        // UnifiedMesh, a grid of at least 2 × 2 with centre data is TrimAware, and
                        // everything else is SurfaceSpacing. A 12 × 8 grid with no work mesh and
                        // no centre data is SurfaceSpacing.
                        var liveRoute = kvp.Value.WorkMesh != null && kvp.Value.WorkMesh.Vertices.Count == kvp.Value.GridPoints.Count
                            ? GridRoute.UnifiedMesh
                            : (liveU >= 2 && liveV >= 2
                                ? (kvp.Value.CellCentreValid != null
                                    ? GridRoute.TrimAware
                                    : GridRoute.SurfaceSpacing)
                                : GridRoute.SurfaceSpacing);

                        // Pick a display mesh fallback: the work mesh when it is not
                        // one-to-one with the grid, otherwise a mesh built from the
                        // document geometry for UV-grid routes.
                        Mesh displayMeshForSurface = null;
                        // A work mesh that does not match the grid one-to-one is used as the
                        // display fallback; UV routes instead mesh the document geometry afresh.
                        if (kvp.Value.WorkMesh != null && kvp.Value.WorkMesh.Vertices.Count != kvp.Value.GridPoints.Count)
                        {
                            displayMeshForSurface = kvp.Value.WorkMesh;
                        }
                        else if (liveRoute == GridRoute.SurfaceSpacing || liveRoute == GridRoute.TrimAware)
                        {
                            var geomForMesh = doc.Objects.FindId(kvp.Key)?.Geometry;
                            if (geomForMesh != null)
                                displayMeshForSurface = StudyMeshFallback.CreateDisplayMeshFromGeometry(geomForMesh);
                        }

                        // Missing sunlight hours become an empty array so the builder always
                        // receives a values array.
                        var (faceMesh, hourValues) = BuildFaceMesh(
                            (kvp.Key, kvp.Value.GridPoints, kvp.Value.GridU, kvp.Value.GridV, kvp.Value.WorkMesh),
                            liveRoute,
                            kvp.Value.SunlightHours ?? Array.Empty<float>(),
                            baseColors,
                            config.MinHours,
                            config.MaxHours,
                            originalRequest.UseFaceColoring,
                            kvp.Value.EdgeBoundaryT,
                            kvp.Value.CellCentreValid,
                            displayMeshForSurface,
                            out var pathUsed,
                            colorInterpolation: originalRequest.ColorInterpolation,
                            gaussianSigma: originalRequest.GaussianSigma);
                        // Dispose the display mesh and the work mesh now that faceMesh
                        // has been built, and clear the reference.
                        displayMeshForSurface?.Dispose();
                        // The work mesh is disposed and the reference cleared, so the code below
                        // sees no work mesh on these results.
                        kvp.Value.WorkMesh?.Dispose();
                        kvp.Value.WorkMesh = null;

                        var dbg = $"DBG-LIVE id={kvp.Key.ToString()[..8]} route={liveRoute} path={pathUsed} gridU={kvp.Value.GridU} gridV={kvp.Value.GridV} meshFaces={(faceMesh?.Faces.Count ?? 0)}";
                        PanelLogger.LogToSunStudyLog(dbg, "TriggerReanalysis", "coverage");

                        if (faceMesh != null)
                        {
                            liveMeshes[kvp.Key] = faceMesh;
                            // Values fall back to the raw sunlight hours when the builder returned
                            // no per-vertex values.
                            liveValues[kvp.Key] = hourValues ?? kvp.Value.SunlightHours ?? Array.Empty<float>();
                        }
                    }

                    // Clamp bounds are read once before posting so the UI-thread action applies
                    // one consistent pair.
                    var clampMin = _lastClampMin;
                    var clampMax = _lastClampMax;
                    // Only the affected surfaces' meshes are passed to the conduit.
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        SunStudyHighlightConduit.SetEdgeSettings(originalRequest.ShowEdges, originalRequest.EdgeThickness, ParseColor(originalRequest.EdgeColor));
                        SunStudyHighlightConduit.SetColoredMeshes(liveMeshes, liveValues);
                        SunStudyHighlightConduit.Enable();
                        if (clampMin.HasValue && clampMax.HasValue)
                            SunStudyHighlightConduit.ApplyClamp(clampMin.Value, clampMax.Value);
                        Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
                    });

                    try
                    {
                        // Points and value arrays are copied into the snapshot, so later changes
                        // to the analyzer's arrays do not reach stored results.
                        var mergedSurfaces = new Dictionary<Guid, SurfaceSnapshotData>();
                        foreach (var kvp in analysisResults)
                        {
                            var surfResult = kvp.Value;
                            var obj = doc.Objects.FindId(kvp.Key);
                            var thisRoute = surfResult.WorkMesh != null && surfResult.WorkMesh.Vertices.Count == surfResult.GridPoints.Count
                                ? GridRoute.UnifiedMesh
                                : (surfResult.GridU >= 2 && surfResult.GridV >= 2
                                    ? (surfResult.CellCentreValid != null
                                        ? GridRoute.TrimAware
                                        : GridRoute.SurfaceSpacing)
                                    : GridRoute.SurfaceSpacing);

                            mergedSurfaces[kvp.Key] = new SurfaceSnapshotData
                            {
                                ObjectId = kvp.Key,
                                ObjectName = obj?.Name ?? kvp.Key.ToString(),
                                GridPoints = new List<GridGenerator.GridPoint>(surfResult.GridPoints),
                                Values = surfResult.SunlightHours != null
                                    ? (float[])surfResult.SunlightHours.Clone()
                                    : Array.Empty<float>(),
                                GridU = surfResult.GridU,
                                GridV = surfResult.GridV,
                                Route = (int)thisRoute,
                                EdgeBoundaryT = surfResult.EdgeBoundaryT != null
                                    ? new Dictionary<(int u, int v), float>(surfResult.EdgeBoundaryT)
                                    : null,
                                CellCentreValid = surfResult.CellCentreValid != null
                                    ? new Dictionary<int, bool>(surfResult.CellCentreValid)
                                    : null,
                                SummaryResult = new SunStudyResult
                                {
                                    ObjectId = kvp.Key.ToString(),
                                    ObjectName = obj?.Name ?? kvp.Key.ToString(),
                                    GridPointCount = surfResult.SunlightHours?.Length ?? 0,
                                    SunPositionCount = surfResult.SunPositions?.Count ?? 0,
                                    MaxSunlightHours = surfResult.MaxSunlightHours,
                                    MinSunlightHours = surfResult.MinSunlightHours,
                                    AverageSunlightHours = surfResult.AverageSunlightHours,
                                    TotalRaysCast = (int)surfResult.TotalRays,
                                    SunlightHours = surfResult.SunlightHours != null
                                        ? (float[])surfResult.SunlightHours.Clone()
                                        : null
                                }
                            };
                        }
                        // Only the reanalysed surfaces are merged into the stored snapshot; a
                        // merge failure is logged and does not stop the results message.
                        _snapshotManager.MergeResult(mergedSurfaces);
                    }
                    catch (Exception mergeEx)
                    {
                        PanelLogger.LogWarn("[SNAPSHOT] Live snapshot merge failed: " + mergeEx.Message);
                    }

                    // Summaries for the front end are built from the same analysis results as the
                    // meshes.
                    var liveResults = new List<SunStudyResult>();
                    foreach (var kvp in analysisResults)
                    {
                        var obj = doc.Objects.FindId(kvp.Key);
                        var surfResult = kvp.Value;
                        liveResults.Add(new SunStudyResult
                        {
                            ObjectId = kvp.Key.ToString(),
                            ObjectName = obj?.Name ?? kvp.Key.ToString(),
                            GridPointCount = surfResult.SunlightHours?.Length ?? 0,
                            SunPositionCount = surfResult.SunPositions?.Count ?? 0,
                            MaxSunlightHours = surfResult.MaxSunlightHours,
                            MinSunlightHours = surfResult.MinSunlightHours,
                            AverageSunlightHours = surfResult.AverageSunlightHours,
                            TotalRaysCast = (int)surfResult.TotalRays,
                            SunlightHours = surfResult.SunlightHours
                        });
                    }

                    if (liveResults.Count > 0)
                    {
                        var avg = liveResults.Count > 0 ? liveResults.Average(r => r.AverageSunlightHours) : 0f;
                        var max = liveResults.Count > 0 ? liveResults.Max(r => r.MaxSunlightHours) : 0f;
                        var pts = liveResults.Sum(r => r.GridPointCount);
                        PanelLogger.LogToSunStudyLog($"LIVE affected={affectedSurfaceIds.Count} meshes={liveMeshes.Count} pts={pts} avg={avg:F1}h max={max:F1}h", "TriggerReanalysis", "done");
                        // A newer live run started within these 200 ms cancels this one before its
                        // results message is sent, which drops superseded updates.
                        await Task.Delay(200, ct);
                        ct.ThrowIfCancellationRequested();
                        _bridge.SendMessageAsync("sunstudy-results", new { results = liveResults, activeSlot = _snapshotManager.ActiveSlot, hasSlot1 = _snapshotManager.HasSlot1, hasSlot2 = _snapshotManager.HasSlot2 });
                    }
                }
            }
            catch (Normero.Features.Semantic.Interop.OptiXException oex) when (oex.Result == RenderResult.CUDAError)
            {
                // CUDA fault during live reanalysis — force shutdown so the
                // next attempt triggered by the watcher recovers.
                PanelLogger.LogError("[SUN-STUDY] Live reanalysis hit CUDA fault: " + oex.Message);
                // A CUDA fault shuts OptiX down so the next watcher-triggered run initialises a
                // fresh context.
                PanelLogger.LogError("[SUN-STUDY] CUDA context faulted — forcing OptiX shutdown for recovery on next run.");
                try { Normero.Features.Semantic.Interop.OptiXLifecycleManager.Instance.ShutdownForExit(); }
                catch (Exception e) { PanelLogger.LogError("[SUN-STUDY] OptiX shutdown after fault failed: " + e.Message); }
            }
            catch (OperationCanceledException)
            {
                // Expected when a newer reanalysis supersedes the current one.
            }
            catch (Exception ex)
            {
                // Other failures are logged with their type; nothing is shown to the user.
                PanelLogger.LogError("[SUN-STUDY] Live reanalysis faulted: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        public Task<FocusSunStudySurfaceResponse> HandleFocusSunStudySurfaceAsync(FocusSunStudySurfaceRequest request)
        {
            try
            {
                // An empty or unparsable ObjectId takes the else branch instead of failing the
                // request.
                if (!string.IsNullOrEmpty(request.ObjectId) && Guid.TryParse(request.ObjectId, out var objId))
                    SunStudyHighlightConduit.SetFocusedSurface(objId);
                else
                    SunStudyHighlightConduit.SetFocusedSurface(Guid.Empty);
                return Task.FromResult(new FocusSunStudySurfaceResponse { Success = true });
            }
            catch (Exception ex)
            {
                return Task.FromResult(new FocusSunStudySurfaceResponse { Success = false, Error = ex.Message });
            }
        }

        public Task<EnableAutoSunlightAnalysisResponse> HandleEnableAutoSunlightAnalysisAsync(EnableAutoSunlightAnalysisRequest request)
        {
            try
            {
                PanelLogger.LogInfo("SunStudyHandler: Auto sun study analysis enabled");
                
                return Task.FromResult(new EnableAutoSunlightAnalysisResponse
                {
                    Success = true,
                    Message = "Auto sun study analysis enabled",
                    IsEnabled = true
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SunStudyHandler: Failed to enable auto analysis: {ex.Message}");
                return Task.FromResult(new EnableAutoSunlightAnalysisResponse
                {
                    Success = false,
                    Error = $"Failed to enable: {ex.Message}"
                });
            }
        }

        public Task<DisableAutoSunlightAnalysisResponse> HandleDisableAutoSunlightAnalysisAsync(DisableAutoSunlightAnalysisRequest request)
        {
            try
            {
                PanelLogger.LogInfo("SunStudyHandler: Auto sun study analysis disabled");
                
                return Task.FromResult(new DisableAutoSunlightAnalysisResponse
                {
                    Success = true,
                    Message = "Auto sun study analysis disabled",
                    IsEnabled = false
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SunStudyHandler: Failed to disable auto analysis: {ex.Message}");
                return Task.FromResult(new DisableAutoSunlightAnalysisResponse
                {
                    Success = false,
                    Error = $"Failed to disable: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Analyze a single surface object for sunlight hours
        /// </summary>
        private async Task<SunStudyResult> AnalyzeObjectAsync(Guid objectId, SunStudyConfig config)
        {
            var (result, _) = await AnalyzeObjectWithResultAsync(objectId, config);
            return result;
        }

        private async Task<(SunStudyResult, SunStudyAnalyzer.AnalysisResult)> AnalyzeObjectWithResultAsync(Guid objectId, SunStudyConfig config)
        {
            // Analyses one object on its own: duplicates its geometry, initialises OptiX,
            // generates sun positions, copies the panel config into the analyzer config and traces
            // by geometry type. Every failure returns (null, null), with a CUDA fault also
            // shutting OptiX down.
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                    return (null, null);

                var rhinoObj = doc.Objects.FindId(objectId);
                if (rhinoObj?.Geometry == null)
                {
                    PanelLogger.LogWarn($"SunStudyHandler: Object {objectId} not found");
                    return (null, null);
                }

                // The duplicate is analysed so the document object is not changed by the analyzer.
                var geometry = rhinoObj.Geometry.Duplicate();
                
                // Ensure OptiX is initialized
                if (!OptiXLifecycleManager.Instance.IsInitialized)
                {
                    PanelLogger.LogInfo($"SunStudyHandler: Initializing OptiX...");
                    if (!OptiXLifecycleManager.Instance.Initialize())
                    {
                        var error = OptiXLifecycleManager.Instance.LastError ?? "Unknown OptiX error";
                        PanelLogger.LogError($"SunStudyHandler: OptiX initialization failed: {error}");
                        return (null, null);
                    }
                }

                // Generate sun positions from config
                var sunPositions = GenerateSunPositions(config);
                // With no sun position the object is not analysed at all.
                if (!sunPositions.Any())
                {
                    PanelLogger.LogWarn($"SunStudyHandler: No sun positions generated for config");
                    return (null, null);
                }

                PanelLogger.LogInfo($"SunStudyHandler: Generated {sunPositions.Count} sun positions");

                // Configure analysis based on tier
                var analyzerConfig = config.Tier.HasValue
                    ? SunStudyAnalyzer.GetDefaultsForTier(config.Tier.Value)
                    : new SunStudyAnalyzer.AnalysisConfig();

                // Override with config settings from frontend
                analyzerConfig.Tier = config.Tier;
                analyzerConfig.Location = new LocationState
                {
                    Latitude = config.Latitude,
                    Longitude = config.Longitude,
                    Timezone = config.Timezone
                };
                analyzerConfig.MinutesPerStep = config.MinutesPerStep;
                analyzerConfig.GridResolutionU = config.GridResolutionU;
                analyzerConfig.GridResolutionV = config.GridResolutionV;
                analyzerConfig.TargetSpacing = config.TargetSpacing;
                analyzerConfig.MinHours = config.MinHours;
                analyzerConfig.MaxHours = config.MaxHours;
                analyzerConfig.RayOffset = config.RayOffset;
                analyzerConfig.MaxRayDistance = config.MaxRayDistance;
                analyzerConfig.BounceCount = config.BounceCount;
                analyzerConfig.SamplesPerPoint = config.SamplesPerPoint;
                analyzerConfig.UseCardinalDays = config.UseCardinalDays;
                analyzerConfig.UseSparseGrid = config.UseSparseGrid;
                analyzerConfig.SparseGridFactor = config.SparseGridFactor;
                analyzerConfig.UseSkyDomePrecompute = config.UseSkyDomePrecompute;
                analyzerConfig.SkyDomeSamples = config.SkyDomeSamples;
                analyzerConfig.UseMegaBatching = config.UseMegaBatching;

                // Analyze the object
                SunStudyAnalyzer.AnalysisResult analysisResult = null;
                
                // Surfaces and meshes are analysed whole; a Brep is analysed through its first
                // face only, and any other type leaves the result null.
                if (geometry is Surface surface)
                {
                    analysisResult = await Task.Run(() => 
                        SunStudyAnalyzer.AnalyzeSurface(doc, surface, sunPositions, analyzerConfig));
                }
                else if (geometry is Brep brep)
                {
                    // For Brep, analyze the first face
                    if (brep.Faces.Count > 0)
                    {
                        analysisResult = await Task.Run(() =>
                            SunStudyAnalyzer.AnalyzeSurface(doc, brep.Faces[0], sunPositions, analyzerConfig));
                    }
                }
                else if (geometry is Mesh mesh)
                {
                    analysisResult = await Task.Run(() =>
                        SunStudyAnalyzer.AnalyzeMeshFaces(doc, mesh, sunPositions, analyzerConfig));
                }

                // A Brep with no faces or an unsupported type ends here with a warning.
                if (analysisResult == null)
                {
                    PanelLogger.LogWarn($"SunStudyHandler: No analysis result for object {objectId}");
                    return (null, null);
                }

                // Convert to result object
                var result = new SunStudyResult
                {
                    ObjectId = objectId.ToString(),
                    ObjectName = rhinoObj.Name ?? objectId.ToString(),
                    GridPointCount = analysisResult.GridPoints.Count,
                    SunPositionCount = analysisResult.SunPositions.Count,
                    MaxSunlightHours = analysisResult.MaxSunlightHours,
                    MinSunlightHours = analysisResult.MinSunlightHours,
                    AverageSunlightHours = analysisResult.AverageSunlightHours,
                    TotalRaysCast = (int)analysisResult.TotalRays,
                    AnalysisDurationMs = (long)analysisResult.Duration.TotalMilliseconds,
                    SunlightHours = analysisResult.SunlightHours
                };

                PanelLogger.LogInfo($"SunStudyHandler: Object {objectId} analyzed - Avg: {result.AverageSunlightHours:F2}h, Max: {result.MaxSunlightHours:F2}h");
                return (result, analysisResult);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SunStudyHandler: Error analyzing object {objectId}: {ex.Message}");
                
                // If we got a CUDA or OptiX error, try to recover
                if (ex is OptiXException oex && (oex.Result == RenderResult.CUDAError))
                {
                    PanelLogger.LogError("[SUN-STUDY] CUDA context faulted — forcing OptiX shutdown for recovery on next run.");
                    try
                    {
                        OptiXLifecycleManager.Instance.ShutdownForExit();
                    }
                    catch (Exception shutdownEx)
                    {
                        PanelLogger.LogError("[SUN-STUDY] OptiX shutdown after fault failed: " + shutdownEx.Message);
                    }
                }
                
                return (null, null);
            }
        }

        /// <summary>Build the analyzer configuration from the panel's sun study configuration.</summary>
        private static SunStudyAnalyzer.AnalysisConfig BuildAnalysisConfig(SunStudyConfig config)
        {
            // Tier defaults are a starting point only; every field copied below replaces its
            // default, so only settings not listed here keep the tier's value.
            var analysisConfig = config.Tier.HasValue
                ? SunStudyAnalyzer.GetDefaultsForTier(config.Tier.Value)
                : new SunStudyAnalyzer.AnalysisConfig();
            analysisConfig.Tier = config.Tier;
            analysisConfig.Location = new LocationState
            {
                Latitude = config.Latitude,
                Longitude = config.Longitude,
                Timezone = config.Timezone
            };
            analysisConfig.MinutesPerStep = config.MinutesPerStep;
            analysisConfig.GridResolutionU = config.GridResolutionU;
            analysisConfig.GridResolutionV = config.GridResolutionV;
            analysisConfig.TargetSpacing = config.TargetSpacing;
            analysisConfig.MinHours = config.MinHours;
            analysisConfig.MaxHours = config.MaxHours;
            analysisConfig.RayOffset = config.RayOffset;
            analysisConfig.MaxRayDistance = config.MaxRayDistance;
            analysisConfig.BounceCount = config.BounceCount;
            analysisConfig.SamplesPerPoint = config.SamplesPerPoint;
            analysisConfig.UseCardinalDays = config.UseCardinalDays;
            analysisConfig.UseSparseGrid = config.UseSparseGrid;
            analysisConfig.SparseGridFactor = config.SparseGridFactor;
            analysisConfig.UseSkyDomePrecompute = config.UseSkyDomePrecompute;
            analysisConfig.SkyDomeSamples = config.SkyDomeSamples;
            analysisConfig.UseMegaBatching = config.UseMegaBatching;
            return analysisConfig;
        }

        private List<SunPosition> GenerateSunPositions(SunStudyConfig config)
        {
            double latitude = config.Latitude;
            double longitude = config.Longitude;
            double timezone = config.Timezone;
            // Without an analysis date the current local date is used, so a day study depends on
            // when it runs; the year is also taken from it for cardinal-day and year studies.
            DateTime date = config.AnalysisDate ?? DateTime.Now;
            // A non-positive step falls back to hourly positions.
            double timeStep = config.MinutesPerStep > 0 ? config.MinutesPerStep : 60; // Default to hourly

            // Use the analysis period to generate sun positions
            List<SunPosition> positions;
            // Matching ignores case; any period not listed falls through to a single-day study.
            switch (config.AnalysisPeriod.ToLower())
            {
                case "day":
                    positions = TimePeriodGenerator.GenerateDay(date, latitude, longitude, timezone, timeStep, true, config.StartHour, config.EndHour);
                    break;
                case "cardinaldays":
                    positions = TimePeriodGenerator.GenerateCardinalDays(date.Year, latitude, longitude, timezone, timeStep, true, config.StartHour, config.EndHour);
                    break;
                case "year":
                    positions = TimePeriodGenerator.GenerateYear(date.Year, latitude, longitude, timezone, timeStep, true, config.StartHour, config.EndHour);
                    break;
                case "custom":
                    // A custom period needs both dates; with either missing it becomes a
                    // single-day study of the analysis date.
                    if (config.StartDate.HasValue && config.EndDate.HasValue)
                    {
                        positions = TimePeriodGenerator.GenerateDateRange(
                            config.StartDate.Value,
                            config.EndDate.Value,
                            latitude,
                            longitude,
                            timezone,
                            1,
                            timeStep,
                            true,
                            config.StartHour,
                            config.EndHour
                        );
                    }
                    else
                    {
                        positions = TimePeriodGenerator.GenerateDay(date, latitude, longitude, timezone, timeStep, true, config.StartHour, config.EndHour);
                    }
                    break;
                default:
                    positions = TimePeriodGenerator.GenerateDay(date, latitude, longitude, timezone, timeStep, true, config.StartHour, config.EndHour);
                    break;
            }

            return positions;
        }

        /// <summary>
        /// Build a coloured Mesh for a single surface using the route recorded at grid-generation time:
        ///   "A" → the native work mesh, when its vertices match the grid one-to-one
        ///   "B" → UV-grid heatmap mesh
        ///   "C" → display-mesh fallback when A/B yield no mesh
        ///   "none" → diagnostic; returns null.
        /// </summary>
        private (Mesh, float[]) BuildFaceMesh((Guid, List<GridGenerator.GridPoint>, int, int, Mesh) surf,
            GridRoute route,
            float[] hours,
            Color[] palette,
            float? minHours,
            float? maxHours,
            bool useFaceColoring,
            IReadOnlyDictionary<(int u, int v), float> edgeBoundaryT,
            IReadOnlyDictionary<int, bool> cellCentreValid,
            Mesh displayMeshFallback,
            out string pathUsed,
            string colorInterpolation = null,
            float gaussianSigma = 0f)
        {
            // Positions, normals and validity flags are taken from the grid in grid order, so
            // index i matches hours[i].
            GridGenerator.ToHeatmapArrays(surf.Item2, out var positions, out var normals, out var validity);
            // Topology needs at least 2 × 2 points and a full U × V position count: 10 × 5 with 50
            // positions qualifies. The flag only feeds the diagnostic line.
            bool hasTopology = surf.Item3 >= 2 && surf.Item4 >= 2 && positions.Length == surf.Item3 * surf.Item4;
            int invalidCount = validity != null ? validity.Count(v => !v) : 0;

            var entryDbg = $"DBG-ENTRY id={surf.Item1.ToString()[..8]} route={route} U={surf.Item3} V={surf.Item4} gridCount={surf.Item2.Count} posLen={positions.Length} hoursLen={hours.Length} hasTopology={hasTopology} invalid={invalidCount} hasNativeMesh={surf.Item5 != null} nativeVerts={surf.Item5?.Vertices.Count ?? 0} hasFallback={displayMeshFallback != null}";
            PanelLogger.LogToSunStudyLog(entryDbg, "BuildFaceMesh", "entry");

            // Path A — only when the grid is one-to-one with the native mesh.
            switch (route)
            {
                case GridRoute.UnifiedMesh:
                case GridRoute.MeshVertices:
                case GridRoute.HoledSurface:
                    // Path A needs a mesh-family route and a native mesh whose vertex count equals
                    // the grid point count. Snapshot and diff rebuilds pass no native mesh, so
                    // they never take this path.
                    if (surf.Item5 != null && surf.Item5.Vertices.Count == surf.Item2.Count)
                    {
                        var mesh = StudyMeshFallback.CreateColoredMeshFromGeometry(
                            surf.Item5,
                            positions,
                            hours,
                            palette,
                            minHours,
                            maxHours,
                            out var valuesWorkMesh,
                            useFaceColoring);
                        if (mesh != null && mesh.Faces.Count > 0)
                        {
                            pathUsed = "A-workMesh";
                            return (mesh, valuesWorkMesh);
                        }
                        mesh?.Dispose();
                    }
                    break;
            }

            // Path B: UV-grid mesh builder, with TrimAware boundary clipping.
            bool isTrimmedFace0 = route == GridRoute.TrimAware;
            // Boundary validity, edge intersections and centre validity are passed only for
            // TrimAware, so other routes draw their full UV grid.
            var allBoundaryCells = isTrimmedFace0 ? validity : null;
            var effectiveBoundaryT = isTrimmedFace0 ? edgeBoundaryT : null;
            var effectiveCellCentre = isTrimmedFace0 ? cellCentreValid : null;
            // Path B runs for every route, including mesh routes that did not qualify for path A.
            var (builtMesh, builtValues) = HeatmapPresets.BuildWithVertexValues(
                positions, normals, surf.Item3, surf.Item4, hours, palette,
                minHours, maxHours, useFaceColoring, allBoundaryCells, effectiveBoundaryT, effectiveCellCentre,
                colorInterpolation: colorInterpolation,
                gaussianSigma: gaussianSigma);

            if (builtMesh != null && builtMesh.Faces.Count > 0)
            {
                // A trim-aware mesh that covers less than a tenth of the grid cells is discarded
                // when a fallback exists: a 21 × 11 grid has 200 cells, so under 20 faces switches
                // to path C.
                if (isTrimmedFace0 && surf.Item3 >= 2 && surf.Item4 >= 2 &&
                    displayMeshFallback != null &&
                    builtMesh.Faces.Count < 0.10 * (surf.Item3 - 1) * (surf.Item4 - 1))
                {
                    builtMesh.Dispose();
                    builtMesh = null;
                }
                else
                {
                    pathUsed = "B-uvGrid";
                    return (builtMesh, builtValues);
                }
            }
            builtMesh?.Dispose();

            // Path C: display-mesh fallback.
            if (displayMeshFallback != null)
            {
                // The fallback colours the display mesh from the grid positions and hours and
                // returns whatever it produces, which may be null.
                PanelLogger.LogWarn($"[SUN-MESH] Used display-mesh fallback for {surf.Item1.ToString()[..8]} route={route}");
                pathUsed = "C-fallback";
                return (StudyMeshFallback.CreateColoredMeshFromGeometry(displayMeshFallback,
                    positions, hours, palette, minHours, maxHours, out var valuesFallback, useFaceColoring), valuesFallback);
            }

            // With no mesh from any path, null values are returned and the caller decides how to
            // report the surface.
            pathUsed = "none";
            PanelLogger.LogToSunStudyLog($"DBG-NOMESH id={surf.Item1.ToString()[..8]} route={route} U={surf.Item3} V={surf.Item4} gridCount={surf.Item2.Count} hoursLen={hours.Length}", "BuildFaceMesh", "nomesh");
            return (null, null);
        }

        private static bool ListsDiffer(List<string> list1, List<string> list2)
        {
            // Two null lists are equal and one null list differs. Otherwise items are compared in
            // order with string equality, so the same names in a different order count as a
            // change.
            if (list1 == null && list2 == null) return false;
            if (list1 == null || list2 == null) return true;
            if (list1.Count != list2.Count) return true;
            for (int i = 0; i < list1.Count; i++)
                if (list1[i] != list2[i]) return true;
            return false;
        }

        // ==============================================================================
        // Snapshot & Diff Handlers
        // ==============================================================================

        /// <summary>
        /// Copies the Slot 1 analysis result into Slot 2 for later comparison.
        /// </summary>
        public Task<CaptureSnapshotResponse> HandleCaptureSnapshotAsync(CaptureSnapshotRequest request)
        {
            try
            {
                // A false result is read as slot 1 having no results to copy.
                var success = _snapshotManager.CaptureToSlot2();
                if (!success)
                {
                    return Task.FromResult(new CaptureSnapshotResponse
                    {
                        Success = false,
                        Error = "No analysis results in Slot 1 to capture. Run a sun study first."
                    });
                }

                return Task.FromResult(new CaptureSnapshotResponse
                {
                    Success = true,
                    ActiveSlot = _snapshotManager.ActiveSlot,
                    HasSlot1 = _snapshotManager.HasSlot1,
                    HasSlot2 = _snapshotManager.HasSlot2
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogWarn("[SNAPSHOT] Capture failed: " + ex.Message);
                return Task.FromResult(new CaptureSnapshotResponse
                {
                    Success = false,
                    Error = ex.Message
                });
            }
        }

        public async Task<ShowSnapshotResponse> HandleShowSnapshotAsync(ShowSnapshotRequest request)
        {
            try
            {
                // Only slots 1 and 2 exist; any other number is rejected before the manager is
                // touched.
                int slot = request.Slot;
                if (slot != 1 && slot != 2)
                {
                    return new ShowSnapshotResponse
                    {
                        Success = false,
                        Error = "Slot must be 1 or 2."
                    };
                }

                var snapshot = _snapshotManager.GetSnapshot(slot);
                if (snapshot == null)
                {
                    return new ShowSnapshotResponse
                    {
                        Success = false,
                        Error = $"Slot {slot} has no data."
                    };
                }

                // The active slot is switched before meshes are built, so a later failure still
                // leaves the requested slot active.
                _snapshotManager.SetActiveSlot(slot);

                // Build heatmap meshes + track results for JS
                var coloredMeshes = new Dictionary<Guid, Mesh>();
                var meshValueDict = new Dictionary<Guid, float[]>();
                var resultsList = new List<SunStudyResult>();

                var doc = RhinoDoc.ActiveDoc;
                var fallbackMeshes = new Dictionary<Guid, Mesh>();  // per-surface display mesh, disposed after its build
                // Pre-compute display meshes for mesh-derived surfaces without grid topology.
                foreach (var kvp in snapshot.Surfaces)
                {
                    var s = kvp.Value;
                    var sRoute = (GridRoute)s.Route;
                    // Mesh-family routes without U/V topology need a display-mesh fallback, built
                    // here from the live document geometry before the pool-thread work starts. A
                    // deleted object simply gets none.
                    bool needsFallback = (sRoute == GridRoute.UnifiedMesh
                            || sRoute == GridRoute.MeshVertices
                            || sRoute == GridRoute.HoledSurface)
                        && s.GridU < 2;
                    if (needsFallback && doc != null)
                    {
                        var liveGeom = doc.Objects.FindId(s.ObjectId)?.Geometry;
                        if (liveGeom != null)
                        {
                            var fb = StudyMeshFallback.CreateDisplayMeshFromGeometry(liveGeom);
                            if (fb != null) fallbackMeshes[s.ObjectId] = fb;
                        }
                    }
                }

                // Meshes are rebuilt off the calling thread with the sun palette, no hour range
                // and vertex colouring, whatever the run used.
                await Task.Run(() =>
                {
                    foreach (var kvp in snapshot.Surfaces)
                    {
                        var sData = kvp.Value;
                        var meshColors = HeatmapPresets.Sun;

                        // The snapshot stores the producing route, so this reproduces
                        // the live analysis mesh.
                        var snapSurfTuple = (sData.ObjectId,
                            sData.GridPoints,
                            sData.GridU,
                            sData.GridV,
                            (Mesh)null);
                        var snapRoute = (GridRoute)sData.Route;
                        fallbackMeshes.TryGetValue(sData.ObjectId, out var snapFallback);
                        var (faceMesh, thisHourValues) = BuildFaceMesh(snapSurfTuple, snapRoute,
                            sData.Values, meshColors,
                            null, null, false, sData.EdgeBoundaryT, sData.CellCentreValid,
                            snapFallback, out _);
                        // Each fallback is released right after its surface's mesh is built.
                        snapFallback?.Dispose();

                        if (faceMesh != null && faceMesh.Faces.Count > 0)
                        {
                            coloredMeshes[sData.ObjectId] = faceMesh;
                            // Per-vertex values are used when the builder returns them; otherwise
                            // the stored grid values are used.
                            meshValueDict[sData.ObjectId] = thisHourValues ?? sData.Values;
                        }

                        // Stored summaries are returned for every surface, including those that
                        // could not be drawn.
                        resultsList.Add(sData.SummaryResult);
                    }
                });

                // Update conduit visualization on the UI thread
                if (coloredMeshes.Count > 0)
                {
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        // Diff mode is cleared so live reanalysis may update the display again.
                        SunStudyHighlightConduit.SetColoredMeshes(coloredMeshes, meshValueDict);
                        SunStudyHighlightConduit.SetDiffMode(false);
                        SunStudyHighlightConduit.Enable();
                        if (_lastClampMin.HasValue && _lastClampMax.HasValue)
                            SunStudyHighlightConduit.ApplyClamp(_lastClampMin.Value, _lastClampMax.Value);
                        Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
                    });
                }

                // This message has no slot flags, unlike the run and live messages.
                _bridge.SendMessageAsync("sunstudy-results", new
                {
                    results = resultsList
                });

                return new ShowSnapshotResponse
                {
                    Success = true,
                    Results = resultsList
                };
            }
            catch (Exception ex)
            {
                PanelLogger.LogWarn("[SNAPSHOT] ShowSnapshot failed: " + ex.Message);
                return new ShowSnapshotResponse
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        public async Task<ComputeDiffResponse> HandleComputeDiffAsync(ComputeDiffRequest request)
        {
            try
            {
                // A null result means one of the two slots is empty.
                var diffResult = _snapshotManager.ComputeDiff();
                if (diffResult == null)
                {
                    return new ComputeDiffResponse
                    {
                        Success = false,
                        Error = "Both slots must have data to compute a diff."
                    };
                }

                // Only surfaces present in both slots are diffed; no overlap is reported as an
                // error.
                if (diffResult.Surfaces.Count == 0)
                {
                    return new ComputeDiffResponse
                    {
                        Success = false,
                        Error = "No common surfaces found between the two slots."
                    };
                }

                // Build diff heatmap meshes + track results for JS
                var coloredMeshes = new Dictionary<Guid, Mesh>();
                var meshValueDict = new Dictionary<Guid, float[]>();
                var resultsList = new List<SunStudyResult>();

                // Colours span the diff's MinDiff to MaxDiff, while the response reports the
                // RawMinDiff and RawMaxDiff values.
                float rangeMin = diffResult.MinDiff;
                float rangeMax = diffResult.MaxDiff;
                bool useFaceColoring = request.UseFaceColoring;

                var doc = RhinoDoc.ActiveDoc;
                var fallbackMeshes = new Dictionary<Guid, Mesh>();  // per-surface display mesh, disposed after its build
                // Same predicate as the ShowSnapshot path above.
                foreach (var kvp in diffResult.Surfaces)
                {
                    // The fallback decision uses the base surface's route and grid size, with the
                    // same predicate as snapshot display.
                    var s = kvp.Value.BaseSurface;
                    var sRoute = (GridRoute)s.Route;
                    bool needsFallback = (sRoute == GridRoute.UnifiedMesh
                            || sRoute == GridRoute.MeshVertices
                            || sRoute == GridRoute.HoledSurface)
                        && s.GridU < 2;
                    if (needsFallback && doc != null)
                    {
                        var liveGeom = doc.Objects.FindId(s.ObjectId)?.Geometry;
                        if (liveGeom != null)
                        {
                            var fb = StudyMeshFallback.CreateDisplayMeshFromGeometry(liveGeom);
                            if (fb != null) fallbackMeshes[s.ObjectId] = fb;
                        }
                    }
                }

                await Task.Run(() =>
                {
                    foreach (var kvp in diffResult.Surfaces)
                    {
                        var data = kvp.Value;
                        var surfData = data.BaseSurface;

                        // Diffs use the diverging palette with oklab interpolation and no
                        // smoothing, whatever the live settings are.
                        var diffPalette = HeatmapPresets.Diverging;

                        // Reproduce the producing-route mesh for each surface.
                        var diffSurfTuple = (surfData.ObjectId,
                            surfData.GridPoints,
                            surfData.GridU,
                            surfData.GridV,
                            (Mesh)null);
                        var diffRoute = (GridRoute)surfData.Route;
                        fallbackMeshes.TryGetValue(surfData.ObjectId, out var diffFallback);
                        // The mesh is built from the base surface's grid and topology, with the
                        // diff values in place of sunlight hours.
                        var (faceMesh, thisDiffValues) = BuildFaceMesh(diffSurfTuple, diffRoute,
                            data.DiffValues, diffPalette,
                            rangeMin, rangeMax, useFaceColoring,
                            surfData.EdgeBoundaryT, surfData.CellCentreValid,
                            diffFallback, out _,
                            colorInterpolation: "oklab", gaussianSigma: 0f);
                        diffFallback?.Dispose();

                        if (faceMesh != null && faceMesh.Faces.Count > 0)
                        {
                            coloredMeshes[surfData.ObjectId] = faceMesh;
                            meshValueDict[surfData.ObjectId] = thisDiffValues ?? data.DiffValues;
                        }

                        // Build per-surface summary for the panel
                        float avg = data.DiffValues.Length > 0 ? data.DiffValues.Average() : 0f;
                        // Summary extremes and mean are taken over the diff values and fall back
                        // to 0 for an empty array.
                        float min = data.DiffValues.Length > 0 ? data.DiffValues.Min() : 0f;
                        float max2 = data.DiffValues.Length > 0 ? data.DiffValues.Max() : 0f;
                        resultsList.Add(new SunStudyResult
                        {
                            ObjectId = surfData.ObjectId.ToString(),
                            ObjectName = surfData.ObjectName + " (diff)",
                            GridPointCount = data.DiffValues.Length,
                            MaxSunlightHours = max2,
                            MinSunlightHours = min,
                            AverageSunlightHours = avg,
                            SunlightHours = data.DiffValues
                        });
                    }
                });

                if (coloredMeshes.Count > 0)
                {
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        SunStudyHighlightConduit.SetColoredMeshes(coloredMeshes, meshValueDict);
                        // Diff mode makes live reanalysis skip, so the diff stays visible until a
                        // reset or a snapshot display clears it.
                        SunStudyHighlightConduit.SetDiffMode(true);
                        SunStudyHighlightConduit.Enable();
                        Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
                    });
                }

                _bridge.SendMessageAsync("sunstudy-results", new
                {
                    results = resultsList
                });

                return new ComputeDiffResponse
                {
                    Success = true,
                    MaxDiff = diffResult.RawMaxDiff,
                    MinDiff = diffResult.RawMinDiff,
                    Results = resultsList,
                    MatchedSurfaces = diffResult.MatchedSurfaceCount,
                    UnmatchedSlot1 = diffResult.Slot1OnlySurfaceCount,
                    UnmatchedSlot2 = diffResult.Slot2OnlySurfaceCount
                };
            }
            catch (Exception ex)
            {
                PanelLogger.LogWarn("[SNAPSHOT] ComputeDiff failed: " + ex.Message);
                return new ComputeDiffResponse
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        public Task<ResetSnapshotsResponse> HandleResetSnapshotsAsync(ResetSnapshotsRequest request)
        {
            try
            {
                // Both slots are reset and diff mode cleared before deciding how to restore the
                // display.
                _snapshotManager.Reset();
                SunStudyHighlightConduit.SetDiffMode(false);
                
                // Re-trigger reanalysis to restore the default heatmap
                if (SunStudyWatcherService.Instance.IsLiveMode && _lastLiveRequest != null && _currentConfig != null)
                {
                    var ids = SunStudyWatcherService.Instance.AnalysisSurfaceIds;
                    var obstacles = SunStudyWatcherService.Instance.MonitoredObstacleIds;
                    var ct = StartLiveAnalysis();
                    _ = TriggerReanalysisAsync(ids, obstacles, ids, _currentConfig, _lastLiveRequest, ct);
                }
                else
                {
                    RhinoApp.InvokeOnUiThread(() => { Rhino.RhinoDoc.ActiveDoc?.Views.Redraw(); });
                }

                return Task.FromResult(new ResetSnapshotsResponse { Success = true });
            }
            catch (Exception ex)
            {
                PanelLogger.LogWarn("[SNAPSHOT] Reset failed: " + ex.Message);
                return Task.FromResult(new ResetSnapshotsResponse
                {
                    Success = false,
                    Error = ex.Message
                });
            }
        }

        public Task<SnapshotStateResponse> HandleGetSnapshotStateAsync(GetSnapshotStateRequest request)
        {
            return Task.FromResult(new SnapshotStateResponse
            {
                Success = true,
                ActiveSlot = _snapshotManager.ActiveSlot,
                HasSlot1 = _snapshotManager.HasSlot1,
                HasSlot2 = _snapshotManager.HasSlot2
            });
        }

        /// <summary>Parse hex color with optional alpha channel</summary>
        private Color ParseColor(string hexColor)
        {
            try
            {
                // Empty input gives a half-transparent mid grey, the same value returned for any
                // parse failure.
                if (string.IsNullOrEmpty(hexColor))
                    return Color.FromArgb(128, 128, 128, 128);

                string hex = hexColor.StartsWith("#") ? hexColor.Substring(1) : hexColor;
                
                // Eight hex digits are read as RRGGBBAA: "#FF000080" is red with alpha 128. Six
                // digits are opaque RRGGBB.
                if (hex.Length == 8)
                {
                    int r = Convert.ToInt32(hex.Substring(0, 2), 16);
                    int g = Convert.ToInt32(hex.Substring(2, 2), 16);
                    int b = Convert.ToInt32(hex.Substring(4, 2), 16);
                    int a = Convert.ToInt32(hex.Substring(6, 2), 16);
                    return Color.FromArgb(a, r, g, b);
                }
                else if (hex.Length == 6)
                {
                    int r = Convert.ToInt32(hex.Substring(0, 2), 16);
                    int g = Convert.ToInt32(hex.Substring(2, 2), 16);
                    int b = Convert.ToInt32(hex.Substring(4, 2), 16);
                    return Color.FromArgb(255, r, g, b);
                }
                else
                {
                    // Other lengths go to the HTML colour parser, which accepts forms such as
                    // named colours; anything it rejects falls to the grey in the catch.
                    return ColorTranslator.FromHtml(hexColor);
                }
            }
            catch
            {
                return Color.FromArgb(128, 128, 128, 128);
            }
        }

        // ==================================================================
        // Live EN17037 compliance CSV export
        // ==================================================================

        /// <summary>
        /// Build the EN17037 compliance CSV from the active slot's snapshot
        /// and return the file base64-encoded.
        /// </summary>
        public Task<ExportComplianceCsvResponse> HandleExportComplianceCsvAsync(
            ExportComplianceCsvRequest request)
        {
            try
            {
                // Same slot rule as the compliance request: only "1" or "2" in AnalysisId
                // overrides the active slot.
                var activeSlot = _snapshotManager.ActiveSlot;
                if (!string.IsNullOrWhiteSpace(request.AnalysisId)
                    && int.TryParse(request.AnalysisId, out var slotFromFe)
                    && (slotFromFe == 1 || slotFromFe == 2))
                {
                    activeSlot = slotFromFe;
                }

                var snapshot = _snapshotManager.GetSnapshot(activeSlot);
                if (snapshot == null || snapshot.Surfaces.Count == 0)
                {
                    return Task.FromResult(new ExportComplianceCsvResponse
                    {
                        Ok    = false,
                        Error = "No sun study result available. Run an analysis first."
                    });
                }

                // The CSV is encoded as UTF-8 and returned base64-encoded, with no file written.
                var csv = ComplianceCsvExporter.BuildCsv(snapshot);
                var bytes = System.Text.Encoding.UTF8.GetBytes(csv);
                var base64 = Convert.ToBase64String(bytes);

                // The file name carries the local time to the second, formatted with the invariant
                // culture so the digits do not depend on regional settings.
                var ts = DateTime.Now.ToString("yyyy-MM-dd-HHmmss",
                                               System.Globalization.CultureInfo.InvariantCulture);
                var filename = "sunstudy-compliance-" + ts + ".csv";

                PanelLogger.LogInfo($"[EN17037-CSV] slot={activeSlot} surfaces={snapshot.Surfaces.Count} " +
                                $"bytes={bytes.Length} filename={filename}");

                return Task.FromResult(new ExportComplianceCsvResponse
                {
                    Ok       = true,
                    Base64   = base64,
                    Filename = filename,
                    Mime     = "text/csv"
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("SunStudyHandler.HandleExportComplianceCsv: " + ex.Message);
                return Task.FromResult(new ExportComplianceCsvResponse
                {
                    Ok    = false,
                    Error = ex.Message
                });
            }
        }

        public Task<EnableSunHudResponse> HandleEnableSunHudAsync(EnableSunHudRequest request)
        {
            try
            {
                // The flag switches the sun-position HUD on or off; nothing else is changed.
                if (request.Enabled)
                    SunPositionHudConduit.Enable();
                else
                    SunPositionHudConduit.Disable();
                return Task.FromResult(new EnableSunHudResponse { Ok = true });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("SunStudyHandler.HandleEnableSunHud: " + ex.Message);
                return Task.FromResult(new EnableSunHudResponse { Ok = false, Error = ex.Message });
            }
        }

        public Task<SetSunHudTimeResponse> HandleSetSunHudTimeAsync(SetSunHudTimeRequest request)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(request.IsoDateTime))
                    return Task.FromResult(new SetSunHudTimeResponse { Ok = false, Error = "IsoDateTime is required" });

                // Parsing uses the invariant culture and treats strings without an offset as local
                // time; surrounding whitespace is allowed.
                if (!DateTime.TryParse(request.IsoDateTime,
                                       System.Globalization.CultureInfo.InvariantCulture,
                                       System.Globalization.DateTimeStyles.AssumeLocal |
                                       System.Globalization.DateTimeStyles.AllowWhiteSpaces,
                                       out var t))
                {
                    return Task.FromResult(new SetSunHudTimeResponse
                    {
                        Ok = false, Error = $"Could not parse IsoDateTime: '{request.IsoDateTime}'"
                    });
                }

                // Time and location are passed to the HUD as given; latitude, longitude and offset
                // are not validated here.
                SunPositionHudConduit.SetTime(t, request.Latitude, request.Longitude, request.TimezoneOffset);
                return Task.FromResult(new SetSunHudTimeResponse { Ok = true });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("SunStudyHandler.HandleSetSunHudTime: " + ex.Message);
                return Task.FromResult(new SetSunHudTimeResponse { Ok = false, Error = ex.Message });
            }
        }

        public Task<GetPersistedSunStudyResponse> HandleGetPersistedSunStudyAsync(GetPersistedSunStudyRequest request)
        {
            try
            {
                // Summaries are built only for filled slots; an empty slot gets null.
                bool has1 = _snapshotManager.HasSlot1;
                bool has2 = _snapshotManager.HasSlot2;
                string s1 = has1 ? Summarize(_snapshotManager.GetSnapshot(1)) : null;
                string s2 = has2 ? Summarize(_snapshotManager.GetSnapshot(2)) : null;
                return Task.FromResult(new GetPersistedSunStudyResponse
                {
                    HasSlot1 = has1,
                    HasSlot2 = has2,
                    Slot1Summary = s1,
                    Slot2Summary = s2,
                    SchemaVersion = 1
                });
            }
            catch (Exception ex)
            {
                // On failure both slots are reported empty and no error text is returned.
                PanelLogger.LogError("SunStudyHandler.HandleGetPersistedSunStudy: " + ex.Message);
                return Task.FromResult(new GetPersistedSunStudyResponse
                {
                    HasSlot1 = false, HasSlot2 = false,
                    SchemaVersion = 1
                });
            }
        }

        public Task<ClearPersistedSunStudyResponse> HandleClearPersistedSunStudyAsync(ClearPersistedSunStudyRequest request)
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                    return Task.FromResult(new ClearPersistedSunStudyResponse
                    {
                        Ok = false, Error = "No active Rhino document."
                    });

                // Clears the snapshots stored with the document through the persistence layer; the
                // in-memory slots are not reset here.
                SunStudyPersistence.ClearSnapshots(doc);
                return Task.FromResult(new ClearPersistedSunStudyResponse { Ok = true });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("SunStudyHandler.HandleClearPersistedSunStudy: " + ex.Message);
                return Task.FromResult(new ClearPersistedSunStudyResponse { Ok = false, Error = ex.Message });
            }
        }

        private static string Summarize(AnalysisSnapshot snapshot)
        {
            // A null snapshot gives an empty string.
            if (snapshot == null) return "";
            int surfaces = snapshot.Surfaces.Count;
            int points = 0;
            float maxHours = 0f;
            foreach (var s in snapshot.Surfaces)
            {
                // Points are counted from the stored values, and the maximum is the largest
                // summary maximum across surfaces.
                points += s.Value.Values?.Length ?? 0;
                var surfMax = s.Value.SummaryResult?.MaxSunlightHours ?? 0f;
                if (surfMax > maxHours) maxHours = surfMax;
            }
            // The tier is the sunlight-exposure class of that overall maximum.
            var level = En17037Compliance.ClassifySunlightExposure(maxHours);
            var tier = level.ToString();
            // Counts of 1,000 or more are shown in thousands with one decimal: 1,540 points
            // becomes "1.5k points", so two surfaces read "2 surfaces, 1.5k points, … tier".
            var pointsStr = points >= 1000 ? $"{points / 1000.0:0.0}k points" : $"{points} points";
            return $"{surfaces} surface{(surfaces == 1 ? "" : "s")}, {pointsStr}, {tier} tier";
        }

        /// <summary>
        /// Enable/disable the live Sun Path conduit.
        /// </summary>
        public Task<EnableSunPathResponse> HandleEnableSunPathAsync(EnableSunPathRequest request)
        {
            try
            {
                // The flag switches the sun-path conduit on or off; nothing else is changed.
                if (request.Enabled) SunPathConduit.Enable();
                else SunPathConduit.Disable();
                return Task.FromResult(new EnableSunPathResponse { Ok = true });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("SunStudyHandler.HandleEnableSunPath: " + ex.Message);
                return Task.FromResult(new EnableSunPathResponse { Ok = false, Error = ex.Message });
            }
        }

        /// <summary>
        /// Update the Sun Path conduit's date and location.
        /// </summary>
        public Task<SetSunPathDateResponse> HandleSetSunPathDateAsync(SetSunPathDateRequest request)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(request.IsoDate))
                    return Task.FromResult(new SetSunPathDateResponse { Ok = false, Error = "IsoDate is required" });

                // Dates are parsed with the invariant culture and read as local when they carry no
                // offset.
                if (!DateTime.TryParse(request.IsoDate,
                                       System.Globalization.CultureInfo.InvariantCulture,
                                       System.Globalization.DateTimeStyles.AssumeLocal |
                                       System.Globalization.DateTimeStyles.AllowWhiteSpaces,
                                       out var d))
                {
                    return Task.FromResult(new SetSunPathDateResponse
                    {
                        Ok = false, Error = $"Could not parse IsoDate: '{request.IsoDate}'"
                    });
                }

                // The date and location are applied before the current time is parsed, so a bad
                // CurrentTimeIso returns Ok=false with the new date already in effect.
                SunPathConduit.SetDate(d, request.Latitude, request.Longitude, request.TimezoneOffset);
                if (!string.IsNullOrWhiteSpace(request.CurrentTimeIso))
                {
                    if (!DateTime.TryParse(request.CurrentTimeIso,
                                           System.Globalization.CultureInfo.InvariantCulture,
                                           System.Globalization.DateTimeStyles.AssumeLocal |
                                           System.Globalization.DateTimeStyles.AllowWhiteSpaces,
                                           out var t))
                    {
                        return Task.FromResult(new SetSunPathDateResponse
                        {
                            Ok = false, Error = $"Could not parse CurrentTimeIso: '{request.CurrentTimeIso}'"
                        });
                    }
                    // The current time is optional; when it is absent the conduit keeps its
                    // previous time.
                    SunPathConduit.SetCurrentTime(t);
                }
                return Task.FromResult(new SetSunPathDateResponse { Ok = true });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("SunStudyHandler.HandleSetSunPathDate: " + ex.Message);
                return Task.FromResult(new SetSunPathDateResponse { Ok = false, Error = ex.Message });
            }
        }
    }
}
