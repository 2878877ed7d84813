/*
 * Gathers acoustic sources from semantic presets on curves and points in the active Rhino
 * document, turns them into emission points with 27-band spectra, builds receiver points, and runs
 * a native batch kernel that writes one level per receiver. The full run goes: one-time native
 * setup, source discovery and discretization, receiver grid or point cloud, terrain profiles,
 * obstacles and meteo classes, arrays pinned into a snapshot struct, the kernel call on a worker
 * thread, then results stored in LastResults and drawn through a NoiseMapConduit. The 24-hour
 * episode path hands off to an episode service and only recolours the map already on screen.
 * Shared state is a static native-init flag, a static tuple of last logged source counts, and a
 * cached conduit reference that gives way to the static conduit instance whenever one exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normero.Core.Domain.Interfaces;
using System.Threading.Tasks;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Normero.Features.Acoustics.Core;
using Normero.Features.Acoustics.Models;
using Normero.Features.Acoustics.Services;
using Normero.Features.Acoustics.Visualization;
using Normero.Features.Semantic.Core;
using Normero.Core.Geometry;
using Normero.Core.Domain.Climate;

using Normero.Core.Infrastructure.Services;
using Normero.Core.Observability;
using System.Runtime.InteropServices;

namespace Normero.Features.Acoustics.Handlers
{
    /// <summary>
    /// Keeps per-instance references to the bridge, panel state and conduit, while native
    /// initialization and source-count logging use static fields shared by every instance in the
    /// process.
    /// </summary>
    public class AcousticsHandler
    {
        /// <summary>
        /// Set to true only after Nord2000_Initialize returns without throwing, so a failed
        /// initialization is retried on the next run.
        /// </summary>
        static bool _nativeInitialized = false;
        static readonly object _initLock = new object();
        
        // Track last logged source counts to prevent log spam
        private static (int total, int road, int rail, int point) _lastLoggedSourceCounts = (-1, -1, -1, -1);
        /// <summary>
        /// Serializes the compare-and-update of the static last-logged count tuple, so concurrent
        /// source queries can't both decide to log the same change. The tuple starts at
        /// (-1,-1,-1,-1), which no real count can equal, so the first query logs even when it finds
        /// zero sources.
        /// </summary>
        private static readonly object _sourceLogLock = new object();
        
        private readonly IBridge _bridge;
        private readonly IPanelStateManager _stateManager;
        /// <summary>
        /// Cached conduit used when no static NoiseMapConduit.Instance exists; GetOrCreateConduit
        /// replaces it with the static instance whenever one is set, and clearing sets it back to
        /// null.
        /// </summary>
        private NoiseMapConduit _conduit;
        /// <summary>
        /// One level per receiver, in the same order as the receiver points passed to the kernel.
        /// It is replaced only after a native batch finishes, so a failed run leaves the previous
        /// results in place, and clearing sets it to null.
        /// </summary>
        public float[] LastResults { get; private set; }

        public AcousticsHandler(IBridge bridge, IPanelStateManager stateManager)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
        }

        /// <summary>
        /// Double-checked lock: the first check skips the lock once initialized, the second stops
        /// two threads that both passed the first check from initializing twice. If the native call
        /// throws, the error is logged and rethrown and the flag stays false.
        /// </summary>
        private void EnsureNativeInitialized()
        {
            if (_nativeInitialized) return;
            
            lock (_initLock)
            {
                if (_nativeInitialized) return;
                try
                {
                    NativeMethods.Nord2000_Initialize();
                    _nativeInitialized = true;
                    PanelLogger.LogInfo("AcousticsHandler: Native Nord2000 kernel initialized");
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError($"AcousticsHandler: Failed to initialize Nord2000 kernel: {ex.Message}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Lists the document's sources for the panel without building any emission data. Curves
        /// qualify through a climate:acoustics preset, or an urban:2d preset whose ID is roads or
        /// rails; points qualify only through climate:acoustics. Any exception becomes a failed
        /// response carrying the message instead of propagating.
        /// </summary>
        public Task<GetAcousticSourcesResponse> HandleGetAcousticSourcesAsync(GetAcousticSourcesRequest request)
        {
             try
             {
                 var doc = RhinoDoc.ActiveDoc;
                 if (doc == null) return Task.FromResult(new GetAcousticSourcesResponse { Success = false, Error = "No active document" });

                 var sources = new List<AcousticSourceInfo>();
                 
                 // 1. Find Curves (Infrastructure)
                 var curves = doc.Objects.FindByObjectType(ObjectType.Curve);
                 
                // Each curve is tried against climate:acoustics first; the urban:2d lookup runs
                // only when that returns nothing, so an acoustics preset decides the type even if
                // a roads or rails preset is also attached.
                foreach (var obj in curves)
                {
                    // Check semantic preset first (climate:acoustics or urban:2d with traffic)
                    var acousticPreset = Normero.Features.Semantic.Services.SemanticKeyManagementService.Instance.GetPresetData(
                        obj.Id, "climate", "acoustics");
                    PresetData preset = null;
                    // Kept when the acoustics preset is neither a rail preset nor has a
                    // source_type of rail or point. For example, an acoustics preset with no
                    // source_type lists the curve as Road.
                    string sourceType = "Road"; // Default
                    
                    if (acousticPreset != null)
                    {
                        preset = acousticPreset;
                        // A preset ID of rail wins outright; otherwise source_type is compared as
                        // a string, with a null value treated as empty so it matches neither rail
                        // nor point.
                        if (preset.PresetId.Equals("rail", StringComparison.OrdinalIgnoreCase))
                        {
                            sourceType = "Rail";
                        }
                        else if (preset.Params.TryGetValue("source_type", out object st) && 
                                 (st?.ToString() ?? "").Equals("rail", StringComparison.OrdinalIgnoreCase))
                        {
                            sourceType = "Rail";
                        }
                        else if (preset.Params.TryGetValue("source_type", out object st2) && 
                                 (st2?.ToString() ?? "").Equals("point", StringComparison.OrdinalIgnoreCase))
                        {
                            sourceType = "Point";
                        }
                    }
                    
                    // Fallback: check urban:2d preset with roads/rails
                    if (preset == null)
                    {
                        // Fallback classification: the rails preset ID gives Rail, and roads gives
                        // Road; any other urban:2d preset ID leaves preset null, so the curve is
                        // not listed.
                        var urbanPreset = Normero.Features.Semantic.Services.SemanticKeyManagementService.Instance.GetPresetData(
                            obj.Id, "urban", "2d");
                        if (urbanPreset != null && 
                            (urbanPreset.PresetId.Equals("roads", StringComparison.OrdinalIgnoreCase) || 
                             urbanPreset.PresetId.Equals("rails", StringComparison.OrdinalIgnoreCase)))
                        {
                            preset = urbanPreset;
                            sourceType = urbanPreset.PresetId.Equals("rails", StringComparison.OrdinalIgnoreCase) ? "Rail" : "Road";
                        }
                    }
                    
                    // Only curves that matched one of the two preset routes are listed; the ID is
                    // the object's GUID as a string.
                    if (preset != null)
                    {
                        string name = obj.Name;
                        // Display name falls back in three steps: object name, then the name of
                        // the object's layer when it has a valid layer index, then a generic label
                        // such as "Rail Source".
                        if (string.IsNullOrEmpty(name) && obj.Attributes.LayerIndex >= 0)
                        {
                            var layer = doc.Layers[obj.Attributes.LayerIndex];
                            name = layer.Name;
                        }
                        if (string.IsNullOrEmpty(name)) name = $"{sourceType} Source";

                        sources.Add(new AcousticSourceInfo 
                        {
                            Id = obj.Id.ToString(),
                            Name = name,
                            Type = sourceType
                        });
                    }
                }
                 
                 // 2. Find Points (Stationary Sources)
                 var points = doc.Objects.FindByObjectType(ObjectType.Point);
                 
                 // Point objects are listed with type Point whenever they carry a
                 // climate:acoustics preset, whatever that preset's parameters say.
                 foreach (var obj in points)
                 {
                     // Check semantic preset (climate:acoustics)
                     var preset = Normero.Features.Semantic.Services.SemanticKeyManagementService.Instance.GetPresetData(
                         obj.Id, "climate", "acoustics");
                     
                     if (preset != null)
                     {
                         string name = obj.Name;
                         if (string.IsNullOrEmpty(name) && obj.Attributes.LayerIndex >= 0)
                         {
                             var layer = doc.Layers[obj.Attributes.LayerIndex];
                             name = layer.Name;
                         }
                         if (string.IsNullOrEmpty(name)) name = "Point Source";

                         sources.Add(new AcousticSourceInfo 
                         {
                             Id = obj.Id.ToString(),
                             Name = name,
                             Type = "Point"
                         });
                     }
                 }
                 
                 // Log found sources (debounced - only log when counts change)
                 var roadCount = sources.Count(s => s.Type == "Road");
                 var railCount = sources.Count(s => s.Type == "Rail");
                 var pointCount = sources.Count(s => s.Type == "Point");
                 
                 // Totals per type drive the debounce: the log lines are written only when at
                 // least one of the four counts differs from the last logged tuple. For example,
                 // (3,2,1,0) followed by (3,2,1,0) logs once, while a change to (4,2,1,1) logs
                 // again.
                 var currentCounts = (sources.Count, roadCount, railCount, pointCount);
                 bool shouldLog;
                 lock (_sourceLogLock)
                 {
                     // The stored tuple is updated inside the same lock as the comparison, so only
                     // the caller that sees a change writes the new counts.
                     shouldLog = (currentCounts.Item1 != _lastLoggedSourceCounts.Item1 ||
                                  currentCounts.Item2 != _lastLoggedSourceCounts.Item2 ||
                                  currentCounts.Item3 != _lastLoggedSourceCounts.Item3 ||
                                  currentCounts.Item4 != _lastLoggedSourceCounts.Item4);
                     if (shouldLog) _lastLoggedSourceCounts = currentCounts;
                 }
                 
                 if (shouldLog)
                 {
                     PanelLogger.LogInfo($"AcousticsHandler: Found {sources.Count} acoustic sources (via semantic presets)");
                     PanelLogger.LogToAcousticsLog($"GetAcousticSources: found {sources.Count} sources ({roadCount} road, {railCount} rail, {pointCount} point)", "GetSources", "Result");
                 }

                 // The work is synchronous; the result is wrapped in a completed task to fit the
                 // async handler signature.
                 return Task.FromResult(new GetAcousticSourcesResponse { Success = true, Sources = sources });
             }
             catch(Exception ex)
             {
                 PanelLogger.LogError($"AcousticsHandler: Failed to get acoustic sources: {ex.Message}");
                 return Task.FromResult(new GetAcousticSourcesResponse { Success = false, Error = ex.Message });
             }
        }

        /// <summary>
        /// Full single-run pipeline; suppressVisualization skips the map and ray update while still
        /// storing LastResults. Missing document, no sources or no receivers return a failed
        /// response before any native memory is pinned, and any exception inside the try is logged,
        /// reported to the lifecycle scope and returned as a failed response.
        /// </summary>
        public async Task<RunAcousticsResponse> HandleRunAcousticsAsync(RunAcousticsRequest request, bool suppressVisualization = false)
        {
            // This call comes before the try block, so an initialization failure reaches the
            // caller as an exception rather than as a failed response, and no lifecycle scope has
            // begun yet.
            EnsureNativeInitialized();
            // The scope is disposed when the method exits; Complete or Fail is called on it
            // explicitly at the success and catch exits.
            using var lifecycle = AnalysisLifecycleScope.Begin("acoustics", "RunAcoustics");
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null) return new RunAcousticsResponse { Success = false, Error = "No active document" };

                var config = request.Config;
                PanelLogger.LogInfo($"AcousticsHandler: Running simulation. Class: {config.WeatherClass}, Ground: {config.GroundClass}");
                PanelLogger.LogToAcousticsLog($"=== SIMULATION START === WeatherClass={config.WeatherClass}, Ground={config.GroundClass}, Temp={config.Temperature}°C, Humidity={config.Humidity}%, Wind={config.WindSpeed}m/s@{config.WindDirection}°, Diffraction={config.UseDiffraction}, ShowRays={config.ShowRays}", "RunAcoustics", "Init");
                PanelLogger.LogToAcousticsLog($"LinLogA={config.LinLogA}, LinLogB={config.LinLogB}, Z0={config.Z0}, MinDb={config.SoundMinDb}, MaxDb={config.SoundMaxDb}, ShowEdges={config.SoundShowEdges}, MeshSmooth={config.SoundMeshSmooth}, GradientColors={config.GradientColors?.Count ?? 0}", "RunAcoustics", "Config");
                
                // 1. Extract Sources (Scene + Presence)
                var sources = new List<AcousticSource>();
                 
                 // 1. Find Curves (Infrastructure)
                 var curves = doc.Objects.FindByObjectType(ObjectType.Curve);
                 // Counts curves, not emission points, whose spectra came from the
                 // CnossosEuEmission functions: rail curves, parsed traffic curves and traffic
                 // defaults. Curves using sound_power_lw or the flat parse-failure spectrum are
                 // not counted, and the later diagnostics rely on that.
                 int cnossosRoadCount = 0;
                 PanelLogger.LogToAcousticsLog("Source extraction: Looking for curves with 'climate:acoustics' OR 'urban:2d:roads'/'urban:2d:rails' presets containing traffic_flow+traffic_speed parameters", "SourceExtraction", "Info");
                 
                 // Per curve the branch order is rail, then sound_power_lw, then traffic_flow plus
                 // traffic_speed, then fixed traffic defaults. Each matched curve becomes emission
                 // points spaced about 10 m apart along its length.
                 foreach (var obj in curves)
                 {
                     if (obj.Geometry is Curve crv)
                    {
                        // Check semantic preset (climate:acoustics preferred, or urban:{2d} with traffic)
                        var acousticPreset = Normero.Features.Semantic.Services.SemanticKeyManagementService.Instance.GetPresetData(
                            obj.Id, "climate", "acoustics");
                        PresetData preset = null;
                        if (acousticPreset != null)
                        {
                            preset = acousticPreset;
                        }
                        else
                        {
                            // Fallback: check urban:2d preset with traffic parameters
                            var urbanPreset = Normero.Features.Semantic.Services.SemanticKeyManagementService.Instance.GetPresetData(
                                obj.Id, "urban", "2d");
                            if (urbanPreset != null && 
                                (urbanPreset.PresetId.Equals("roads", StringComparison.OrdinalIgnoreCase) ||
                                 urbanPreset.PresetId.Equals("rails", StringComparison.OrdinalIgnoreCase)))
                            {
                                preset = urbanPreset;
                            }
                        }
                        
                        if (preset != null)
                        {
                            // Rail is chosen by a rails preset ID or by a source_type of rail in
                            // any casing; a null source_type counts as not rail.
                            bool isRail = preset.PresetId.Equals("rails", StringComparison.OrdinalIgnoreCase) ||
                                         (preset.Params.TryGetValue("source_type", out object srcType) && 
                                          (srcType?.ToString()?.Equals("rail", StringComparison.OrdinalIgnoreCase) ?? false));
                            
                            if (isRail)
                            {
                                // FTA Manual method: rail/noise.cs
                                var trainFlow = 10.0;
                                var maxSpeed = 100.0;
                                var trackType = "ballast";
                                var trainType = "diesel";
                                
                                // train_flow is read first and traffic_flow only when train_flow
                                // is absent. If a key exists but does not parse, TryParse writes 0
                                // into trainFlow, replacing the default of 10; the speed lookup
                                // below behaves the same way.
                                if (preset.Params.TryGetValue("train_flow", out object rfVal) || 
                                    preset.Params.TryGetValue("traffic_flow", out rfVal))
                                    double.TryParse(rfVal?.ToString(), out trainFlow);
                                if (preset.Params.TryGetValue("train_speed", out object rsVal) || 
                                    preset.Params.TryGetValue("traffic_speed", out rsVal))
                                    double.TryParse(rsVal?.ToString(), out maxSpeed);
                                if (preset.Params.TryGetValue("track_type", out object tt))
                                    trackType = tt?.ToString() ?? "ballast";
                                if (preset.Params.TryGetValue("train_type", out object tty))
                                    trainType = tty?.ToString() ?? "diesel";
                                
                                // CNOSSOS-EU Part B: dual-height rail emission
                                // Rolling noise at low h (0.01m), traction at high h (0.5-4.0m)
                                var rollingLw = CnossosEuEmission.ComputeRailLwRollingPerMeter(trainFlow, maxSpeed, trackType);
                                // Rolling uses the track type and traction uses the train type.
                                // The traction height is 4.0 m when the train type contains
                                // "electric" in any casing (for example "Electric-EMU") and 0.5 m
                                // otherwise.
                                var tractionLw = CnossosEuEmission.ComputeRailLwTractionPerMeter(trainFlow, maxSpeed, trainType);
                                
                                // Traction height depends on vehicle type
                                float tractionHeight = trainType.ToLower().Contains("electric") ? 4.0f : 0.5f;
                                
                                // Rail curves increase the same counter as roads, so the later
                                // ACTIVE diagnostic counts both kinds.
                                cnossosRoadCount++; // Count as acoustic curve with CNOSSOS emission
                                PanelLogger.LogToAcousticsLog($"Rail source: CNOSSOS-EU Part B (flow={trainFlow}tr/h, speed={maxSpeed}km/h, track={trackType}, type={trainType}) rolling h=0.01m + traction h={tractionHeight}m", 
                                    "SourceExtraction", "CNOSSOS-RAIL");
                                
                                // Each discretized point yields two sources, rolling 0.01 m and
                                // traction tractionHeight above the curve, both pointing at the
                                // same spectrum arrays. A 35 m track therefore gives 4 points and
                                // 8 sources.
                                foreach (var pt in DiscretizeCurve(crv, 10.0))
                                {
                                    // Rolling noise source at near-ground (railhead)
                                    sources.Add(new AcousticSource {
                                        Position = new Point3d(pt.X, pt.Y, pt.Z + 0.01),
                                        Lw27 = rollingLw
                                    });
                                    // Traction noise source at overhead wire/engine height
                                    sources.Add(new AcousticSource {
                                        Position = new Point3d(pt.X, pt.Y, pt.Z + tractionHeight),
                                        Lw27 = tractionLw
                                    });
                                }
                            }
                            else if (preset.Params.TryGetValue("sound_power_lw", out object lwObj) && 
                                float.TryParse(lwObj?.ToString(), out float lw))
                            {
                                // Point-based emission (logger/stationary source)
                                var spectrum = Enumerable.Repeat(lw, 27).ToArray();
                                // A flat spectrum repeats the single sound_power_lw value in all
                                // 27 bands, and one source sits at each curve point with no height
                                // offset. This branch runs only when the value parses as a float;
                                // otherwise the traffic branches are tried.
                                foreach(var pt in DiscretizeCurve(crv, 10.0))
                                {
                                    sources.Add(new AcousticSource { Position = pt, Lw27 = spectrum });
                                }
                            }
                            else if (preset.Params.TryGetValue("traffic_flow", out object tfObj) && 
                                     preset.Params.TryGetValue("traffic_speed", out object tsObj))
                            {
                                // Both values must parse as doubles; if either fails, the else
                                // branch below uses a flat spectrum instead of the traffic
                                // defaults.
                                if (double.TryParse(tfObj?.ToString(), out double tf) && 
                                    double.TryParse(tsObj?.ToString(), out double ts))
                            {
                                // Use CNOSSOS-EU Dual-Height Model (Eq. 2.5-12 & 2.5-13)
                                // Rolling noise at 0.01m + Propulsion noise at 0.3m
                                double percentHeavy = 0.1;
                                string roadSurface = "dense";
                                
                                if (preset.Params.TryGetValue("heavy_vehicle_pct", out object heavyObj) &&
                                    double.TryParse(heavyObj?.ToString(), out double heavyPctVal))
                                {
                                    // heavy_vehicle_pct is given in percent and turned into a
                                    // fraction: 15 becomes 0.15. A missing or unparsable value
                                    // keeps 0.1.
                                    percentHeavy = heavyPctVal / 100.0;
                                }
                                
                                if (preset.Params.TryGetValue("road_surface", out object surfaceObj))
                                {
                                    roadSurface = surfaceObj?.ToString() ?? "dense";
                                }
                                
                                // Compute dual-height emission spectra per meter
                                var rollingLw = Normero.Features.Acoustics.Models.CnossosEuEmission.ComputeLwRollingPerMeter(tf, ts, percentHeavy, roadSurface);
                                var propulsionLw = Normero.Features.Acoustics.Models.CnossosEuEmission.ComputeLwPropulsionPerMeter(tf, ts, percentHeavy, roadSurface);
                                
                                // Test 1: Verify dual-height is active (per CNOSSOS-EU Directive 2015/996)
                                cnossosRoadCount++;
                                // Curve.ToString is cut to at most 30 characters for the log;
                                // Math.Min keeps Substring within the string's length when it is
                                // shorter.
                                var curveName = crv.ToString() ?? "";
                                PanelLogger.LogToAcousticsLog($"Road curve '{curveName.Substring(0, Math.Min(30, curveName.Length))}': Using CNOSSOS-EU dual-height (flow={tf}veh/h, speed={ts}km/h, heavy={percentHeavy:P0}, surface={roadSurface}) rolling h=0.01m + propulsion h=0.30m", 
                                                          "SourceExtraction", "CNOSSOS");
                                
                                foreach(var pt in DiscretizeCurve(crv, 10.0))
                                {
                                    // Rolling noise source at near-ground
                                    sources.Add(new AcousticSource { 
                                        Position = new Point3d(pt.X, pt.Y, pt.Z + 0.01), 
                                        Lw27 = rollingLw 
                                    });
                                    
                                    // Propulsion noise source at engine height
                                    sources.Add(new AcousticSource { 
                                        Position = new Point3d(pt.X, pt.Y, pt.Z + 0.3), 
                                        Lw27 = propulsionLw 
                                    });
                                }
                                // Moves on to the next curve once this one's dual-height sources
                                // are added; nothing after this branch inside the curve loop
                                // applies to it.
                                continue; // Already processed
                            }
                                else
                                {
                                    // Parsing failed, use flat 100dB default
                                    var spectrum = Enumerable.Repeat(100f, 27).ToArray();
                                    // Flat 100 dB in all 27 bands at each curve point with no
                                    // height offset. This curve is not counted in
                                    // cnossosRoadCount, which feeds the later flat-spectrum
                                    // warning.
                                    var curveName = crv.ToString() ?? "";
                                    PanelLogger.LogToAcousticsLog($"Road curve '{curveName.Substring(0, Math.Min(30, curveName.Length))}': traffic_flow/traffic_speed parsing FAILED (flow={tfObj}, speed={tsObj}) - using flat 100dB spectrum", 
                                                              "SourceExtraction", "WARNING");
                                    foreach(var pt in DiscretizeCurve(crv, 10.0))
                                    {
                                        sources.Add(new AcousticSource { Position = pt, Lw27 = spectrum });
                                    }
                                    continue;
                                }
                            }
                            else
                            {
                                // No sound_power_lw, no traffic_flow, no traffic_speed
                                // Apply default FTA urban road — Test 2: Ignores flat 100dB spectrum, uses CNOSSOS-EU (no exceptions)
                                double defaultFlow = 1000; // veh/h - typical urban arterial
                                double defaultSpeed = 80;  // km/h - typical urban arterial
                                double defaultHeavyPct = 0.1; // 10% heavy vehicles
                                string defaultSurface = "dense"; // Dense/Drivable Pavement
                                
                                // Same dual-height layout as parsed traffic, using fixed inputs of
                                // 1000 veh/h, 80 km/h, 10 % heavy and dense surface, for any
                                // preset that supplies none of the known emission keys.
                                var rollingLw = Normero.Features.Acoustics.Models.CnossosEuEmission.ComputeLwRollingPerMeter(
                                    defaultFlow, defaultSpeed, defaultHeavyPct, defaultSurface);
                                var propulsionLw = Normero.Features.Acoustics.Models.CnossosEuEmission.ComputeLwPropulsionPerMeter(
                                    defaultFlow, defaultSpeed, defaultHeavyPct, defaultSurface);
                                
                                // Test 1: Verify dual-height is active (per CNOSSOS-EU Directive 2015/996)
                                cnossosRoadCount++;
                                var curveName = crv.ToString() ?? "";
                                var presetInfo = preset != null ? $"preset={preset.PresetId}, category={preset.CategoryId}" : "NO PRESET";
                                PanelLogger.LogToAcousticsLog($"Road curve '{curveName.Substring(0, Math.Min(30, curveName.Length))}': Using CNOSSOS-EU DEFAULTS dual-height (flow={defaultFlow}veh/h, speed={defaultSpeed}km/h) — {presetInfo}", 
                                                          "SourceExtraction", "CNOSSOS-DEFAULT");
                                
                                foreach(var pt in DiscretizeCurve(crv, 10.0))
                                {
                                    // Rolling noise source at near-ground
                                    sources.Add(new AcousticSource { 
                                        Position = new Point3d(pt.X, pt.Y, pt.Z + 0.01), 
                                        Lw27 = rollingLw 
                                    });
                                    
                                    // Propulsion noise source at engine height
                                    sources.Add(new AcousticSource { 
                                        Position = new Point3d(pt.X, pt.Y, pt.Z + 0.3), 
                                        Lw27 = propulsionLw 
                                    });
                                }
                            }
                        }
                    }
                 }
                 
                // 2. Find Points (e.g. Industrial, Loudspeaker)
                // These must be POINT geometry with presence:acoustic
                var points = doc.Objects.FindByObjectType(ObjectType.Point);
                // Point sources need a climate:acoustics preset and actual Point geometry; each
                // becomes one source at the point's location with no height offset.
                foreach (var obj in points)
                {
                    // Check semantic preset (climate:acoustics)
                    var preset = Normero.Features.Semantic.Services.SemanticKeyManagementService.Instance.GetPresetData(
                        obj.Id, "climate", "acoustics");
                    
                    if (preset != null && obj.Geometry is Point pt)
                    {
                        // Replaced only when sound_power_lw parses as a float; the chosen level
                        // fills all 27 bands.
                        float lw = 105f; // Default industrial level
                        if (preset.Params.TryGetValue("sound_power_lw", out object lwObj) && 
                            float.TryParse(lwObj?.ToString(), out float parsedLw))
                        {
                            lw = parsedLw;
                        }
                        
                        sources.Add(new AcousticSource { 
                            Position = pt.Location, 
                            Lw27 = Enumerable.Repeat(lw, 27).ToArray() 
                        });
                    }
                 }

                PanelLogger.LogToAcousticsLog($"Source discovery complete: {sources.Count} point sources total", "RunAcoustics", "Sources");
                
                // Diagnostic logging for CNOSSOS-EU road sources
                if (cnossosRoadCount > 0)
                {
                    // cnossosRoadCount here counts curves, while sources.Count counts emission
                    // points, so 3 road curves of 40 m give 3 curves and 30 sources.
                    PanelLogger.LogToAcousticsLog($"✓ CNOSSOS-EU ACTIVE: {cnossosRoadCount} road/rail curves using EU Directive 2015/996 traffic noise emission model. Dual-height sources: rolling@h=0.01m + propulsion@h=0.30m (CNOSSOS §2.3.1). Total source points: {sources.Count}", "RunAcoustics", "CNOSSOS");
                }
                else if (sources.Count > 0)
                {
                    // Reached when no curve went through the emission functions, for example when
                    // every source is a point object or a sound_power_lw curve, even if none of
                    // them uses 100 dB.
                    PanelLogger.LogToAcousticsLog($"⚠ CNOSSOS-EU NOT ACTIVE: All sources using flat 100dB spectrum. To enable realistic traffic noise emission, assign 'urban:2d:roads' preset with traffic_flow+traffic_speed parameters to road curves. See docs/systems/simulation/ACOUSTIC_TESTING_WORKFLOW.md Test 1.", "RunAcoustics", "WARNING");
                }
                if (sources.Count > 0)
                {
                    // Log source spectrum range for diagnostics
                    var lwRange = sources.Select(s => s.Lw27[16]).ToArray();
                    // Index 16 of each 27-band spectrum is the band these log lines label 1 kHz;
                    // min, max and average are taken over all emission points.
                    var minLw = lwRange.Min();
                    var maxLw = lwRange.Max();
                    var avgLw = lwRange.Average();
                    PanelLogger.LogToAcousticsLog($"Source Lw@1kHz range: min={minLw:F1}dB, max={maxLw:F1}dB, avg={avgLw:F1}dB", "RunAcoustics", "Sources");
                    // Triggers when no curve used the emission functions and the 1 kHz average is
                    // at least 99 dB. For example, only default point sources give 105 dB and
                    // print this hint.
                    if (cnossosRoadCount == 0 && avgLw >= 99f)
                    {
                        PanelLogger.LogToAcousticsLog($"⚠ Lw@1kHz={avgLw:F1}dB suggests flat spectrum (expected ~88-90dB for CNOSSOS-EU road traffic). Check semantic presets.", "RunAcoustics", "HINT");
                    }
                    // Log first 5 source positions for spatial verification
                    for (int i = 0; i < Math.Min(sources.Count, 5); i++)
                    {
                        var s = sources[i];
                        PanelLogger.LogToAcousticsLog($"  Source[{i}]: pos=({s.Position.X:F1},{s.Position.Y:F1},{s.Position.Z:F1}), Lw@1kHz={s.Lw27[16]:F1}dB", "RunAcoustics", "Sources");
                    }
                    if (sources.Count > 5)
                    {
                        PanelLogger.LogToAcousticsLog($"  ... and {sources.Count - 5} more sources", "RunAcoustics", "Sources");
                    }
                }

                // Stops before any receiver generation or native allocation when no source was
                // found.
                if (sources.Count == 0) 
                {
                    PanelLogger.LogToAcousticsLog("ABORT: No acoustic sources found", "RunAcoustics", "Error");
                    return new RunAcousticsResponse { Success = false, Error = "No acoustic sources found. Assign 'urban:2d → roads/rails' or 'climate:acoustics' presets to curves." };
                }

                // 2. Generate Receivers (Resolution-Based Grid via Core.GridGenerator.GenerateResolutionGrid)
                var targetPoints = new List<Point3d>();
                // Grid dimensions for the map; left at 0×0 the receivers are treated as a point
                // cloud rather than a structured grid.
                int receiverGridNx = 0, receiverGridNy = 0;
                
                // Determine the Target Spacing (dx)
                double effectiveSpacing = request.TargetSpacing > 0 ? request.TargetSpacing : (request.GridResolution > 0 ? 5.0 : 5.0);
                // Text for the log only; the grid itself is chosen per surface further down.
                string resolutionInfo = request.GridResolution > 0 
                    ? $"resolution={request.GridResolution}" 
                    : $"spacing={effectiveSpacing:F1}m";

                PanelLogger.LogToAcousticsLog($"Receiver mode: {(request.SurfaceObjectIds != null && request.SurfaceObjectIds.Count > 0 ? $"Surface ({request.SurfaceObjectIds.Count} surfaces)" : "Auto-grid")}, {resolutionInfo}", "RunAcoustics", "Receivers");

                // With surface IDs the receivers come from the selected geometry; without them an
                // auto-grid is built around the sources. IDs that don't parse as GUIDs or whose
                // objects have no geometry are skipped.
                if (request.SurfaceObjectIds != null && request.SurfaceObjectIds.Count > 0)
                {
                    PanelLogger.LogInfo($"AcousticsHandler: Generating receivers from {request.SurfaceObjectIds.Count} selected surfaces");
                    foreach (var idStr in request.SurfaceObjectIds)
                    {
                        if (Guid.TryParse(idStr, out Guid guid))
                        {
                            var obj = doc.Objects.FindId(guid);
                            if (obj?.Geometry != null)
                            {
                                Surface srf = null;
                                
                                // Handle Brep as surface — prefer the LARGEST planar face
                                // to avoid tiny edge/corner faces from imported model geometry
                                if (obj.Geometry is Brep brep && brep.Faces.Count > 0)
                                {
                                    // A single-face Brep uses face 0 directly. With several faces,
                                    // the face with the largest area computed by
                                    // AreaMassProperties wins; faces where the computation returns
                                    // null are skipped, and face 0 stays selected if none yields
                                    // an area.
                                    BrepFace selectedFace = brep.Faces[0];
                                    if (brep.Faces.Count > 1)
                                    {
                                        // Select the face with the largest planar area
                                        double maxArea = 0;
                                        foreach (var face in brep.Faces)
                                        {
                                            var amp = AreaMassProperties.Compute(face);
                                            if (amp != null && amp.Area > maxArea)
                                            {
                                                maxArea = amp.Area;
                                                selectedFace = face;
                                            }
                                        }
                                    }
                                    srf = selectedFace;
                                }
                                else if (obj.Geometry is Surface singleSrf)
                                {
                                    srf = singleSrf;
                                }
                                // Handle Mesh directly (e.g. imported building geometry) — use vertices as receivers
                                else if (obj.Geometry is Mesh mesh)
                                {
                                    // For irregular/imported meshes, vertices are already in world coordinates.
                                    // Horizontal-only filtering was removed because rejecting any vertex
                                    // with |Z| > tolerance creates ragged grid edges for irregular surfaces.
                                    double meshSpacing = request.TargetSpacing > 0 ? request.TargetSpacing : GridGenerator.ResolutionToSpacing(mesh, Math.Max(1, request.GridResolution));
                                    
                                    // Mesh receivers come from the mesh vertices thinned to the
                                    // spacing. An explicit TargetSpacing takes precedence over the
                                    // resolution, and the resolution passed is at least 1. The
                                    // grid dimensions are not set here, so a mesh-only selection
                                    // stays a point cloud.
                                    foreach (var meshPt in GridGenerator.GeneratePointsFromMeshVertices(mesh, meshSpacing, out _))
                                    {
                                        targetPoints.Add(meshPt.Position);
                                    }
                                    // Jumps to the next selected ID, so a mesh never enters the
                                    // surface grid code below.
                                    continue; // Skip the surface grid loop below
                                }
                                
                                if (srf != null)
                                {
                                    // Primary path: Resolution-based grid (exact percentile formula from Ground Level Study)
                                    if (request.GridResolution > 0 && request.TargetSpacing <= 0)
                                    {
                                        // The resolution grid is used only when a resolution is
                                        // given and no explicit spacing is set; an explicit
                                        // spacing sends every surface to the spacing grid.
                                        int gridNx, gridNy;
                                        foreach (var gridPt in GridGenerator.GenerateResolutionGrid(srf, request.GridResolution, out gridNx, out gridNy))
                                        {
                                            targetPoints.Add(gridPt.Position);
                                        }
                                        // Only the first surface that produces a grid sets the
                                        // dimensions; later surfaces add points but leave nx and
                                        // ny alone, which the mismatch guard below detects.
                                        if (receiverGridNx == 0 && receiverGridNy == 0)
                                        {
                                            receiverGridNx = gridNx;
                                            receiverGridNy = gridNy;
                                        }
                                        PanelLogger.LogToAcousticsLog($"ResolutionGrid: cells={request.GridResolution} (short edge) → points={gridNx}×{gridNy}={gridNx*gridNy}, worldU/V measured via isocurve averaging", "RunAcoustics", "Grid");
                                    }
                                    else
                                    {
                                        // Fallback path: Spacing-based grid (legacy, preserves surface as-given without forceHorizontal)
                                        double dUv = AverageSurfaceEdgeLength(srf, 0, srf.Domain(1)); 
                                        // World lengths are estimated by averaging isocurve
                                        // lengths in U and in V; the result is 0 when every
                                        // sampled isocurve has zero length.
                                        double dVv = AverageSurfaceEdgeLength(srf, 1, srf.Domain(0));
                                        // With zero isocurve lengths, the bounding box X and Y
                                        // extents stand in for U and V respectively.
                                        if (dUv <= 0 || dVv <= 0) 
                                        { var bbox = srf.GetBoundingBox(true); if (dUv <= 0) dUv = bbox.Diagonal.X; if (dVv <= 0) dVv = bbox.Diagonal.Y; }
                                        
                                         // Points per direction are one more than the number of
                                         // cells, with a floor of 2. For example, dUv 23 m at 5 m
                                         // spacing gives ceil(4.6)+1 = 6 points, that is 5 cells
                                         // of 4.6 m.
                                         int nx = Math.Max(2, (int)Math.Ceiling(dUv / effectiveSpacing) + 1);
                                         int ny = Math.Max(2, (int)Math.Ceiling(dVv / effectiveSpacing) + 1);
                                         PanelLogger.LogToAcousticsLog($"SpacingGrid: spacing={effectiveSpacing:F2}m, worldU={dUv:F1}m, worldV={dVv:F1}m → points={nx}×{ny}={nx*ny} (cells={nx-1}×{ny-1})", "RunAcoustics", "Grid");
                                        
                                           var u0 = srf.Domain(0);
                                           var v0 = srf.Domain(1);
                                           for (int v = 0; v < ny; v++)
                                           {
                                               // Points are spaced evenly in parameter space, not
                                               // by arc length, so on a non-uniformly parameterized
                                               // surface the world spacing varies across the grid.
                                               double vp = v0.ParameterAt((double)v / Math.Max(1, ny - 1));
                                               for (int u = 0; u < nx; u++)
                                               {
                                                   double up = u0.ParameterAt((double)u / Math.Max(1, nx - 1));
                                                   var pt = srf.PointAt(up, vp);
                                                   // DO NOT force horizontal - preserve surface as-given
                                                   targetPoints.Add(pt);
                                               }
                                           }
                                           // Row-major order is used, with u varying fastest
                                           // within each v row; the first surface's nx and ny
                                           // become the map dimensions.
                                           if (receiverGridNx == 0 && receiverGridNy == 0) { receiverGridNx = nx; receiverGridNy = ny; }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Simple Resolution-Based Grid logic inside core:
                    // Using dx supplied by the UI (Spacing).
                    double avgSourceZ = sources.Count > 0 ? sources.Average(s => s.Position.Z) : 0;
                    // Auto-grid receivers sit 1.6 m above the mean source Z. For example, sources
                    // at 0.01 m and 0.3 m average 0.155 m, which puts receivers at 1.755 m.
                    PanelLogger.LogInfo($"AcousticsHandler: No surfaces selected, generating auto-grid at Z={avgSourceZ + 1.6:F2}m (avgSourceZ={avgSourceZ:F2} + 1.6m ear height)");
                    
                    // Auto-grid Fallback: bounding box of sources
                    var bbox = Rhino.Geometry.BoundingBox.Unset;
                    // BoundingBox.Unset is grown to enclose every source position.
                    foreach(var s in sources) bbox.Union(s.Position);
                    // Adds 50 m on every side, so even a single source gives a 100 m by 100 m
                    // area.
                    bbox.Inflate(50.0); // Standard padding for auto-grid

                    // Receiver must be floating slightly above the ground (1.6m ear height)
                    
                    int nx = Math.Max(2, (int)Math.Ceiling(bbox.Diagonal.X / effectiveSpacing));
                    // The extent is divided by the spacing with a floor of 2 points, and no extra
                    // point is added. For example, a 200 m by 100 m box at 5 m gives 40×20 = 800
                    // receivers whose real spacing is 200/39 ≈ 5.13 m along X.
                    int ny = Math.Max(2, (int)Math.Ceiling(bbox.Diagonal.Y / effectiveSpacing));
                    receiverGridNx = nx;
                    receiverGridNy = ny;
                    
                    // Simple resolution grid (point at UV 0..1, not cell corners)
                    for (int v = 0; v < ny; v++)
                    {
                        for(int u = 0; u < nx; u++)
                        {
                            // Endpoints are included, so u = 0 sits at Min.X and u = nx-1 at
                            // Max.X; Math.Max avoids division by zero when a count is 1.
                            double x = bbox.Min.X + u * (bbox.Diagonal.X / Math.Max(1, nx - 1));
                            double y = bbox.Min.Y + v * (bbox.Diagonal.Y / Math.Max(1, ny - 1));
                            targetPoints.Add(new Point3d(x, y, avgSourceZ + 1.6));
                        }
                    }
                }

                // Receiver guard: multi-surface receivers (anti-aliasing intent where multiple
                // surfaces are selected) cause geometry/topology mismatch with source noise maps,
                // which can spike per-pixel levels. Force Nx×Ny = 0 (point cloud mode) in that case.
                if (targetPoints.Count > 0 && receiverGridNx > 0 && receiverGridNy > 0)
                {
                    // When the point count differs from nx×ny the grid is dropped and the map
                    // treats the receivers as a point cloud. For example, two 6×5 surfaces give 60
                    // points against a recorded 6×5 = 30.
                    if (targetPoints.Count != receiverGridNx * receiverGridNy)
                    {
                        PanelLogger.LogToAcousticsLog($"Multi-surface receiver mismatch: receivers={targetPoints.Count} != nx×ny={receiverGridNx}×{receiverGridNy}={receiverGridNx*receiverGridNy} → resetting to point cloud", "RunAcoustics", "Grid");
                        receiverGridNx = 0;
                        receiverGridNy = 0;
                    }
                }

                // Reached when the selected objects gave no usable geometry, for example when
                // every ID failed to parse; the run stops before any native allocation.
                if (targetPoints.Count == 0)
                {
                    PanelLogger.LogToAcousticsLog("ABORT: No receiver points generated", "RunAcoustics", "Error");
                    return new RunAcousticsResponse { Success = false, Error = "No receiver points generated. Select surfaces or check geometry." };
                }
                
                PanelLogger.LogInfo($"AcousticsHandler: {sources.Count} sources, {targetPoints.Count} receivers, grid topology: {receiverGridNx}×{receiverGridNy}");
                PanelLogger.LogToAcousticsLog($"Receivers generated: count={targetPoints.Count}, grid={receiverGridNx}x{receiverGridNy}, expected={receiverGridNx*receiverGridNy}, match={targetPoints.Count == receiverGridNx * receiverGridNy}", "RunAcoustics", "Receivers");
                
                // Log receiver bounds for coverage verification
                var minX = targetPoints.Min(r => r.X);
                var maxX = targetPoints.Max(r => r.X);
                var minY = targetPoints.Min(r => r.Y);
                var maxY = targetPoints.Max(r => r.Y);
                var minZ = targetPoints.Min(r => r.Z);
                var maxZ = targetPoints.Max(r => r.Z);
                // Bounds are computed over all receivers after the grid decision.
                PanelLogger.LogToAcousticsLog($"Receiver bounds: X=[{minX:F1},{maxX:F1}], Y=[{minY:F1},{maxY:F1}], Z=[{minZ:F1},{maxZ:F1}]", "RunAcoustics", "Receivers");

                // 3. Prepare Native Structures
                // Detect if terrain is non-flat (Z-variance > 0.5m across source+receiver heights)
                var allHeights = sources.Select(s => s.Position.Z).Distinct().ToList();
                // The spread is taken only over distinct source Z values. On flat ground, road
                // sources at +0.01 m and +0.3 m differ by 0.29 m and stay under 0.5 m, while
                // electric rail with traction at +4.0 m exceeds it.
                bool isTerrainVariable = allHeights.Count > 1 && (allHeights.Max() - allHeights.Min() > 0.5);
                
                if (isTerrainVariable)
                {
                    PanelLogger.LogWarn("AcousticsHandler: Terrain is NOT flat (Z-variance > 0.5m). Extracting terrain profiles via OptiX GPU ray tracing.");
                }
                
                var terrainService = new TerrainProfileService();
                var sourcePoints = sources.Select(s => s.Position).ToList();
                
                // Profiles are requested for every source-receiver set whatever the terrain test
                // says; the log below counts 20 elevation samples per profile.
                List<TerrainProfileData> terrainProfiles = terrainService.ExtractProfilesBatch(
                    sourcePoints, targetPoints, null, 20);
                
                // Profiles reach the kernel only when the terrain varies and at least one profile
                // came back; otherwise the snapshot gets a zero count and a null pointer.
                bool useTerrainProfiles = isTerrainVariable && terrainProfiles != null && terrainProfiles.Count > 0;
                
                if (useTerrainProfiles)
                {
                    PanelLogger.LogToAcousticsLog(
                        $"Terrain profiles: {terrainProfiles.Count} profiles extracted ({terrainProfiles.Count * 20} elevation samples)",
                        "RunAcoustics", "Terrain");
                }
                
                    // Positions are narrowed to float for the native layout, one array per axis,
                    // in the same order as the sources list.
                    var srcX = sources.Select(s => (float)s.Position.X).ToArray();
                    var srcY = sources.Select(s => (float)s.Position.Y).ToArray();
                    var srcZ = sources.Select(s => (float)s.Position.Z).ToArray();
                    var srcLw = new float[sources.Count * 27];
                    // Spectra are flattened source-major: source i occupies indices i*27 to
                    // i*27+26. For example, source 2 covers 54 to 80.
                    for (int i = 0; i < sources.Count; i++) Array.Copy(sources[i].Lw27, 0, srcLw, i * 27, 27);
                    
                    var recX = targetPoints.Select(r => (float)r.X).ToArray();
                    var recY = targetPoints.Select(r => (float)r.Y).ToArray();
                    var recZ = targetPoints.Select(r => (float)r.Z).ToArray();
                    // Output buffer with one level per receiver that the native call writes
                    // through the pinned pointer.
                    var results = new float[targetPoints.Count];
                    
                    // Pin memory
                    var pSrcX = GCHandle.Alloc(srcX, GCHandleType.Pinned);
                    // Pinned handles keep the garbage collector from moving these arrays while the
                    // native code reads and writes them through raw addresses; each is freed in
                    // the finally block below.
                    var pSrcY = GCHandle.Alloc(srcY, GCHandleType.Pinned);
                    var pSrcZ = GCHandle.Alloc(srcZ, GCHandleType.Pinned);
                    var pSrcLw = GCHandle.Alloc(srcLw, GCHandleType.Pinned);
                    var pRecX = GCHandle.Alloc(recX, GCHandleType.Pinned);
                    var pRecY = GCHandle.Alloc(recY, GCHandleType.Pinned);
                    var pRecZ = GCHandle.Alloc(recZ, GCHandleType.Pinned);
                    var pRes = GCHandle.Alloc(results, GCHandleType.Pinned);
                    
                    // Obstacles
                    var obstacles = new List<ObstacleNative>();
                    // Obstacles are gathered only when diffraction is enabled; otherwise the list
                    // stays empty.
                    if (config.UseDiffraction)
                    {
                        obstacles = ExtractObstacles(doc, request.SceneObjectIds);
                    }
                    var nativeObstacles = obstacles.ToArray();
                    
                    // The array is pinned even when empty, but the snapshot passes IntPtr.Zero
                    // when there are no obstacles.
                    var pObstacles = GCHandle.Alloc(nativeObstacles, GCHandleType.Pinned);
            
                    // Terrain profile structures
                    TerrainProfileNative[] nativeProfiles = null;
                    List<GCHandle> profileHandles = null;
                    // A default GCHandle reports IsAllocated as false, which lets the snapshot and
                    // the finally block tell whether profiles were pinned.
                    GCHandle pProfiles = default; // Initialize for null case
            
                    if (useTerrainProfiles && terrainProfiles != null)
                    {
                        // The conversion returns the native profile array together with handles
                        // for nested memory; those handles are released with FreeNativeHandles
                        // after the call.
                        var pair = TerrainProfileService.ToNative(terrainProfiles);
                        nativeProfiles = pair.Item1;
                        profileHandles = pair.Item2;
                        pProfiles = GCHandle.Alloc(nativeProfiles, GCHandleType.Pinned);
                    }
                    
                    // Current weather is looked up by UTC time; only its irradiance is used, to
                    // adjust LinLogB.
                    var weather = MeteorologyService.Instance.GetConditions(DateTime.UtcNow);
                    // A ground class of "soft" in any casing maps to 200, and every other value,
                    // such as "Medium", maps to 20000; the snapshot below uses the same rule.
                    PanelLogger.LogToAcousticsLog($"Obstacles: {obstacles.Count} segments ({obstacles.Count / 4} buildings), FlowResistivity={(config.GroundClass.ToLower() == "soft" ? 200f : 20000f)}σ", "RunAcoustics", "NativePrep");
                    // Irradiance lowers LinLogB by 0.05 per 1000 W/m². For example, 800 W/m² turns
                    // a LinLogB of 0.10 into 0.06.
                    PanelLogger.LogToAcousticsLog($"Weather: GHI={weather.GlobalHorizontalIrradiance:F1}W/m², adjusted LinLogB={config.LinLogB + (weather.GlobalHorizontalIrradiance/1000.0 * -0.05):F4}", "RunAcoustics", "NativePrep");
                    
                    // Build Meteo data for statistical modeling (6 CNOSSOS-EU classes: D/E/F downwind/upwind)
                    // True statistical concatenation per CNOSSOS-EU Annex I — all 6 classes active
                    MeteoDataNative[] meteoData = null;
                    GCHandle pMeteo = default; 
                    // Six fixed classes are built from the configured temperature and wind
                    // direction when statistics are on; otherwise the count is 0 and the pointer
                    // is null.
                    if (config.UseMeteoStatistics)
                    {
                        // CNOSSOS-EU weather class definitions based on Pasquill-Gifford stability categories:
                        // D (Neutral): dT/dz = -0.003 to -0.01 °C/m (standard lapse rate)
                        // E (Slightly Stable): dT/dz = -0.01 to -0.03 °C/m (early evening)
                        // F (Stable): dT/dz < -0.03 °C/m (clear night, calm conditions)
                        
                        double prevailingWind = config.WindDirection;
                        // The reverse bearing is kept within 0 to 360: 270° gives 90°, and 350°
                        // gives 170°.
                        double oppositeWind = (prevailingWind + 180.0) % 360.0;
                        
                        // The weights 0.12, 0.08, 0.05, 0.30, 0.30 and 0.15 add up to 1.00, as the
                        // log line after this reports. Temperatures shift by ±2 °C and ±4 °C from
                        // the configured value, and wind speeds step down from 3 to 1 m/s across
                        // the three classes in each direction.
                        meteoData = new MeteoDataNative[] {
                            // Downwind (wind blowing toward receiver): refraction carries sound upward → LOWER noise
                            new MeteoDataNative { Temperature = (float)config.Temperature, WindSpeed = 3.0, WindDir = prevailingWind, TGradient = -0.003, Weight = 0.12 }, // Day
                            new MeteoDataNative { Temperature = (float)(config.Temperature - 2.0), WindSpeed = 2.0, WindDir = prevailingWind, TGradient = -0.010, Weight = 0.08 }, // Eve
                            new MeteoDataNative { Temperature = (float)(config.Temperature - 4.0), WindSpeed = 1.0, WindDir = prevailingWind, TGradient = -0.030, Weight = 0.05 }, // Night
                            
                            // Upwind (wind blowing away from receiver): refraction bends sound away → HIGHER noise
                            new MeteoDataNative { Temperature = (float)config.Temperature, WindSpeed = 3.0, WindDir = oppositeWind, TGradient = 0.003, Weight = 0.30 }, // Upwind Day
                            new MeteoDataNative { Temperature = (float)(config.Temperature + 2.0), WindSpeed = 2.0, WindDir = oppositeWind, TGradient = 0.010, Weight = 0.30 }, // Upwind Eve
                            new MeteoDataNative { Temperature = (float)(config.Temperature + 4.0), WindSpeed = 1.0, WindDir = oppositeWind, TGradient = 0.030, Weight = 0.15 }  // Upwind Night
                        };
                        
                        // Pinned only in this branch; the snapshot and the finally block check
                        // IsAllocated before using or freeing it.
                        pMeteo = GCHandle.Alloc(meteoData, GCHandleType.Pinned);
                        PanelLogger.LogToAcousticsLog($"MeteoStatistics: 6 CNOSSOS-EU classes active (D/E/F × downwind/upwind). Weights sum={meteoData.Sum(m => m.Weight):F2}", "RunAcoustics", "Meteo");
                    }
                    
                    // The finally block releases every pinned handle whether the native call
                    // succeeds or throws.
                    try
                    {
                        // Counts must match the pinned array lengths, because the kernel reads
                        // through bare addresses. Optional inputs are switched off with a zero
                        // count and IntPtr.Zero, including the per-receiver wind and temperature
                        // arrays, which are always null here.
                        var snapshot = new KernelSnapshotNative {
                            NumSources = sources.Count,
                            SourceX = pSrcX.AddrOfPinnedObject(),
                            SourceY = pSrcY.AddrOfPinnedObject(),
                            SourceZ = pSrcZ.AddrOfPinnedObject(),
                            SourceLw = pSrcLw.AddrOfPinnedObject(),
                            NumReceivers = targetPoints.Count,
                            ReceiverX = pRecX.AddrOfPinnedObject(),
                            ReceiverY = pRecY.AddrOfPinnedObject(),
                            ReceiverZ = pRecZ.AddrOfPinnedObject(),
                            TempCelsius = (float)config.Temperature,
                            RelHumidity = (float)config.Humidity,
                            AirPressure = 101.325f,
                            FlowResistivity = config.GroundClass.ToLower() == "soft" ? 200f : 20000f,
                            NumObstacles = obstacles.Count,
                            Obstacles = obstacles.Count > 0 ? pObstacles.AddrOfPinnedObject() : IntPtr.Zero,
                            UseCuda = config.UseCuda,
                            ReceiverWindSpeed = IntPtr.Zero, // Not using per-receiver wind for now
                            ReceiverWindDir = IntPtr.Zero,
                            ReceiverTemp = IntPtr.Zero,
                            LinLogA = (float)config.LinLogA,
                            LinLogB = (float)config.LinLogB + (float)(weather.GlobalHorizontalIrradiance / 1000.0 * -0.05),
                            Z0 = (float)config.Z0,
                            // Terrain profiles
                            NumProfiles = useTerrainProfiles && nativeProfiles != null ? nativeProfiles.Length : 0,
                            Profiles = useTerrainProfiles && pProfiles.IsAllocated ? pProfiles.AddrOfPinnedObject() : IntPtr.Zero,
                            UseTerrainProfiles = useTerrainProfiles,
                            // Meteorology (Full CNOSSOS-EU 6-class statistical modeling)
                            NumMeteo = meteoData?.Length ?? 0,
                            MeteoClasses = pMeteo.IsAllocated ? pMeteo.AddrOfPinnedObject() : IntPtr.Zero
                        };
                        
                        // The kernel writes TotalLevels into the pinned results array, one float
                        // per receiver.
                        var resultNative = new KernelResultNative {
                            NumReceivers = targetPoints.Count,
                            TotalLevels = pRes.AddrOfPinnedObject()
                        };
                        
                        PanelLogger.LogToAcousticsLog($"Calling Nord2000_ComputeBatch: {sources.Count} sources x {targetPoints.Count} receivers = {(long)sources.Count * targetPoints.Count} pairs, UseCuda={snapshot.UseCuda}", "RunAcoustics", "NativeCall");
                        var nativeSw = System.Diagnostics.Stopwatch.StartNew();
                        // The blocking native call runs on a thread-pool thread so the caller is
                        // not held up; the arrays stay pinned because this method awaits the call
                        // before reaching the finally block.
                        await Task.Run(() => NativeMethods.Nord2000_ComputeBatch(ref snapshot, ref resultNative));
                        nativeSw.Stop();
                        PanelLogger.LogToAcousticsLog($"Nord2000_ComputeBatch completed in {nativeSw.ElapsedMilliseconds}ms", "RunAcoustics", "NativeCall");
                        // Stored before diagnostics and visualization, so LastResults is set even
                        // when visualization is suppressed.
                        LastResults = results;
                        
                        // Results diagnostics
                        var validResults = results.Where(r => !float.IsNaN(r) && !float.IsInfinity(r) && r > -999).ToArray();
                        // Levels that are NaN, infinite or at or below -999 are treated as invalid
                        // and left out of the statistics.
                        if (validResults.Length > 0)
                        {
                            PanelLogger.LogToAcousticsLog($"Results: min={validResults.Min():F1}dB, max={validResults.Max():F1}dB, avg={validResults.Average():F1}dB, valid={validResults.Length}/{results.Length}", "RunAcoustics", "Results");
                        }
                        else
                        {
                            PanelLogger.LogToAcousticsLog($"WARNING: All {results.Length} results are invalid (NaN/Inf/below -999dB)", "RunAcoustics", "Results");
                        }
                        
                        // Generate ray visualizations
                        var rays = new List<NoiseMapConduit.AcousticRay>();
                        if (config.ShowRays)
                        {
                            // For visualization, trace representative rays from first 5 sources
                            for (int i = 0; i < Math.Min(sources.Count, 5); i++)
                            {
                                // Up to five rays are drawn, from the first five emission points
                                // to the single receiver at index Count/2.
                                var source = sources[i];
                                // Sample a representative receiver (mid-point of grid)
                                var receiver = targetPoints[targetPoints.Count / 2];
                                
                                // Estimate ray path using wind-shear refraction heuristic
                                var tx = receiver.X - source.Position.X;
                                var ty = receiver.Y - source.Position.Y;
                                var bearingSR = Math.Atan2(ty, tx) * 180.0 / Math.PI;
                                // The wind component along the source-receiver bearing comes from
                                // the cosine of the angle between them. For example, 5 m/s wind
                                // along the bearing gives 5, and wind at 90° to it gives 0.
                                var windComponent = config.WindSpeed * Math.Cos((config.WindDirection - bearingSR) * Math.PI / 180.0);
                                double cSource = config.LinLogA * (windComponent / 10.0); // approx speed
                                double gradient = config.LinLogB;
                                
                                // Compute ray curvature radius (CNOSSOS-EU log-lin model)
                                // dC/dz = LinLogA + LinLogB/(z + Z0), evaluated at 1.6m ear height
                                double dCdz = cSource + (gradient / (1.6 + config.Z0)); // Approx
                                // Starts at 1e10 so a near-zero gradient draws an almost straight
                                // ray. For example, LinLogA 0.1 with a 5 m/s aligned wind gives
                                // 0.05, LinLogB 0.2 with Z0 0.05 adds 0.2/1.65 ≈ 0.121, and dCdz ≈
                                // 0.171 gives a radius of about -1988 m.
                                double rayRadius = 1e10; // Nearly straight
                                if (Math.Abs(dCdz) > 0.0001)
                                {
                                    rayRadius = -340.0 / dCdz; // Negative = bends down (downward refraction)
                                }
                                
                                // A negative radius draws the ray blue and any other radius draws
                                // it red.
                                rays.Add(new NoiseMapConduit.AcousticRay
                                {
                                    Start = source.Position,
                                    End = receiver,
                                    Radius = rayRadius,
                                    Color = rayRadius < 0 ? System.Drawing.Color.Blue : System.Drawing.Color.Red
                                });
                            }
                        }
                        
                        
                        // The log labels suppressed runs as episode-mode hourly runs: results are
                        // computed and stored, but the map and rays are left as they were.
                        if (!suppressVisualization)
                        {
                            PanelLogger.LogToAcousticsLog($"Visualizing: points={targetPoints.Count}, levels={results.Length}, grid={receiverGridNx}x{receiverGridNy}", "RunAcoustics", "Visualize");
                            VisualizeResults(doc, targetPoints, results, receiverGridNx, receiverGridNy, config);
                            // Fetched again after VisualizeResults so the rays go to the same
                            // conduit that just received the map.
                            var conduit = GetOrCreateConduit();
                            conduit.ShowRays = config.ShowRays;
                            conduit.UpdateRays(rays);
                            PanelLogger.LogToAcousticsLog($"Conduit state: Enabled={conduit.Enabled}, Instance={NoiseMapConduit.Instance != null}, GradientColors={conduit.GradientColors?.Length ?? 0}, MinDb={conduit.MinDb}, MaxDb={conduit.MaxDb}, ShowEdges={conduit.ShowEdges}, Rays={rays.Count}", "RunAcoustics", "Conduit");
                        }
                        else
                        {
                            PanelLogger.LogToAcousticsLog("Visualization suppressed (episode mode hourly run)", "RunAcoustics", "Visualize");
                        }
                    }
                    finally
                    {
                        // Every handle allocated before the try is released here; the optional
                        // ones are freed only when they were allocated.
                        pSrcX.Free(); pSrcY.Free(); pSrcZ.Free(); pSrcLw.Free();
                        pRecX.Free(); pRecY.Free(); pRecZ.Free(); pRes.Free();
                        if (pObstacles.IsAllocated) pObstacles.Free();
                        if (pMeteo.IsAllocated) pMeteo.Free();
                        if (pProfiles.IsAllocated) pProfiles.Free();
                        // Nested handles from the profile conversion are freed after the array
                        // that points to them is unpinned.
                        if (profileHandles != null) TerrainProfileService.FreeNativeHandles(profileHandles);
                    }
    
                PanelLogger.LogToAcousticsLog("=== SIMULATION COMPLETE ===", "RunAcoustics", "Done");
                // Marks the lifecycle scope as completed before the success response is returned.
                lifecycle.Complete();
                return new RunAcousticsResponse { Success = true, Message = "Simulation Complete" };
            }
            catch (Exception ex)
            {
                // Errors from source discovery, receivers, native preparation, the kernel or
                // visualization all end here as a failed response with the message; the stack
                // trace goes only to the acoustics log.
                PanelLogger.LogError($"AcousticsHandler: Failed: {ex.Message}");
                PanelLogger.LogToAcousticsLog($"=== SIMULATION FAILED === {ex.Message}\n{ex.StackTrace}", "RunAcoustics", "Error");
                lifecycle.Fail(ex);
                return new RunAcousticsResponse { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// One emission point; Lw27 holds 27 band levels, and points from the same curve share one
        /// array.
        /// </summary>
        private struct AcousticSource
        {
            public Point3d Position;
            public float[] Lw27;
        }

        /// <summary>
        /// Obstacles come from the selected scene objects when any of them resolve to geometry,
        /// otherwise from every object on a layer named "Buildings". Each object becomes four
        /// vertical wall segments along its axis-aligned bounding box.
        /// </summary>
        private List<ObstacleNative> ExtractObstacles(RhinoDoc doc, List<string> sceneObjectIds = null)
        {
            var obstacles = new List<ObstacleNative>();
            var buildingGeos = new List<Rhino.DocObjects.RhinoObject>();

            // If user explicitly selected scene objects, use those;
            // otherwise fall back to the "Buildings" layer
            if (sceneObjectIds != null && sceneObjectIds.Count > 0)
            {
                // IDs that fail to parse or refer to objects without geometry are dropped
                // silently; the log reports only how many resolved.
                foreach (var idStr in sceneObjectIds)
                {
                    if (Guid.TryParse(idStr, out Guid guid))
                    {
                        var obj = doc.Objects.FindId(guid);
                        if (obj?.Geometry != null)
                            buildingGeos.Add(obj);
                    }
                }
                PanelLogger.LogInfo($"AcousticsHandler: Using {buildingGeos.Count} user-selected scene objects as obstacles");
            }

            // Also reached when selected IDs were supplied but none resolved; with no Buildings
            // layer the list stays empty.
            if (buildingGeos.Count == 0)
            {
                var bLayer = doc.Layers.FindName("Buildings");
                if (bLayer != null)
                    buildingGeos.AddRange(doc.Objects.FindByLayer(bLayer));
            }

            foreach (var g in buildingGeos)
            {
                // Objects whose bounding box is invalid are skipped and add no segments.
                var bbox = g.Geometry.GetBoundingBox(true);
                if (!bbox.IsValid) continue;

                // Walls take the box's top Z as their height; the four segments trace the box
                // perimeter in the XY plane, ignoring the object's real footprint.
                double z = bbox.Max.Z;

                // Default building obstacle properties: 15 dB transmission loss, 0.1m thickness, 0.1 absorption
                double transmissionLoss = 15.0;
                double absCoef = 0.1;
                // Thickness stays at 0.1 m for every wall; only absorption and transmission loss
                // can be overridden from a preset.
                double thickness = 0.1;

                // Read overrides from Semantic Key 3 presets
                var semKeys = Normero.Features.Semantic.Services.SemanticKeyManagementService.Instance;
                var cat = "urban";
                var presetId = "3d";
                // Overrides come from the object's urban:3d preset when one is attached.
                var semData = semKeys.GetPresetData(g.Id, cat, presetId);
                
                if (semData != null)
                {
                    // A key that is present but unparsable makes TryParse write 0, replacing the
                    // default; a transmission_loss of "n/a" gives 0 dB instead of 15.
                    if (semData.Params.TryGetValue("acoustic_absorption", out var absObj))
                        double.TryParse(absObj?.ToString(), out absCoef);
                    if (semData.Params.TryGetValue("transmission_loss", out var tlObj))
                        double.TryParse(tlObj?.ToString(), out transmissionLoss);
                }

                // FTA Overhaul: Treat as surface barrier(s) rather than a horizontal line source.
                // Generate exactly 4 transverse faces between Ground (Z=0) and Roof (MaxZ).
                
                // Face 1: Y = MinY
                obstacles.Add(new ObstacleNative {
                    X1 = (float)bbox.Min.X, Y1 = (float)bbox.Min.Y,
                    X2 = (float)bbox.Max.X, Y2 = (float)bbox.Min.Y,
                    Height = (float)z,
                    Thickness = (float)thickness,
                    TransmissionLoss = (float)transmissionLoss
                });

                // Face 2: X = MaxX
                obstacles.Add(new ObstacleNative {
                    X1 = (float)bbox.Max.X, Y1 = (float)bbox.Min.Y,
                    X2 = (float)bbox.Max.X, Y2 = (float)bbox.Max.Y,
                    Height = (float)z,
                    Thickness = (float)thickness,
                    TransmissionLoss = (float)transmissionLoss
                });
                
                // Face 3: Y = MaxY
                obstacles.Add(new ObstacleNative {
                    X1 = (float)bbox.Max.X, Y1 = (float)bbox.Max.Y,
                    X2 = (float)bbox.Min.X, Y2 = (float)bbox.Max.Y,
                    Height = (float)z,
                    Thickness = (float)thickness,
                    TransmissionLoss = (float)transmissionLoss
                });
                
                // Face 4: X = MinX
                obstacles.Add(new ObstacleNative {
                    X1 = (float)bbox.Min.X, Y1 = (float)bbox.Max.Y,
                    X2 = (float)bbox.Min.X, Y2 = (float)bbox.Min.Y,
                    Height = (float)z,
                    Thickness = (float)thickness,
                    TransmissionLoss = (float)transmissionLoss
                });
            }
            
            if (buildingGeos.Count > 0)
            {
                // Each object adds exactly four segments, so dividing by 4 gives the number of
                // objects that passed the bounding-box check.
                PanelLogger.LogInfo($"AcousticsHandler: Extracted {obstacles.Count / 4} building obstacles (checked for semantic attributes)");
            }
            return obstacles;
        }

        /// <summary>
        /// Returns an empty list for a null curve, and otherwise at least two points at equal
        /// arc-length steps, including both ends of an open curve.
        /// </summary>
        private List<Point3d> DiscretizeCurve(Curve curve, double spacing)
        {
            var pts = new List<Point3d>();
            if (curve == null) return pts;
            
            // This is a simplified discretization. 
            // In a real scenario, we'd use curve.DivideByLength or similar.
            int count = (int)(curve.GetLength() / spacing);
            // Segments are length divided by spacing, rounded down, with a floor of 1. For
            // example, 35 m at 10 m gives 3 segments, while 6 m still gives 1.
            if (count < 1) count = 1;
            
            // DivideByCount with ends included returns count+1 parameters on an open curve, so 3
            // segments give 4 points about 11.67 m apart; a null result leaves the list empty.
            var t = curve.DivideByCount(count, true);
            if (t != null)
            {
                foreach (var tt in t) pts.Add(curve.PointAt(tt));
            }
            return pts;
        }

        /// <summary>
        /// Returns the static NoiseMapConduit.Instance whenever it exists and caches it locally; a
        /// new conduit is created only when neither the static nor the cached one is set.
        /// </summary>
        private NoiseMapConduit GetOrCreateConduit()
        {
            // ALWAYS prefer the static singleton instance if it exists.
            // This prevents orphaned conduits when the static instance 
            // is set by another flow path (e.g. VisibilityHandler or Rhino DisplayConduit scanning).
            if (NoiseMapConduit.Instance != null)
            {
                _conduit = NoiseMapConduit.Instance;
                return _conduit;
            }

            // The cached conduit is reused until clearing resets it to null.
            if (_conduit == null)
            {
                _conduit = new NoiseMapConduit();
            }
            return _conduit;
        }

        /// <summary>
        /// Called by SimulationCoordinator to visualize results manually
        /// </summary>
        public void VisualizeResults(RhinoDoc doc, List<Point3d> points, float[] levels, int nx, int ny, AcousticsConfig config)
        {
            // Clear SunStudy and ViewAnalysis conduits before switching to sound mode
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                Features.SunStudy.Visualization.SunStudyHighlightConduit.Clear();
                Features.SunStudy.Visualization.SunStudyHighlightConduit.Disable();
                Features.ViewAnalysis.Visualization.ViewStudyHighlightConduit.Clear();
                Features.ViewAnalysis.Visualization.ViewStudyHighlightConduit.Disable();
            }));
            
            // Colour range, edge display and smooth shading are copied from the config before the
            // new map is uploaded.
            var conduit = GetOrCreateConduit();
            conduit.MinDb = (float)config.SoundMinDb;
            conduit.MaxDb = (float)config.SoundMaxDb;
            conduit.ShowEdges = config.SoundShowEdges;
            conduit.UseSmoothShading = config.SoundMeshSmooth;
            
            // Convert hex color strings to System.Drawing.Color for gradient rendering
            if (config.GradientColors != null && config.GradientColors.Count >= 2)
            {
                // A custom palette needs at least two colours that parse; strings that fail to
                // parse are skipped. For example, ["#ff0000","bad","#00ff00"] keeps two colours,
                // while ["#ff0000","bad"] keeps one, which sets GradientColors to null.
                var colors = new List<System.Drawing.Color>();
                foreach (var hex in config.GradientColors)
                {
                    try
                    {
                        var color = System.Drawing.ColorTranslator.FromHtml(hex);
                        colors.Add(color);
                    }
                    catch { /* Skip invalid colors */ }
                }
                conduit.GradientColors = colors.Count >= 2 ? colors.ToArray() : null;
                PanelLogger.LogToAcousticsLog($"Gradient: custom palette with {colors.Count} colors (from {config.GradientColors.Count} hex values)", "Visualize", "Gradient");
            }
            else
            {
                conduit.GradientColors = null;
                PanelLogger.LogToAcousticsLog("Gradient: using default Turbo colormap", "Visualize", "Gradient");
            }
            
            PanelLogger.LogToAcousticsLog($"UpdateMap: points={points.Count}, levels={levels.Length}, grid={nx}x{ny}, MinDb={conduit.MinDb}, MaxDb={conduit.MaxDb}", "Visualize", "UpdateMap");
            // Point and level arrays must line up index by index; nx and ny are 0 when the
            // receivers form a point cloud.
            conduit.UpdateMap(points.ToArray(), levels, nx, ny);
            
            // Register disable action so other systems can kill this conduit
            SimulationVisualExclusion.Register("sound", () => conduit.SafeDisable());
            // The disable callback is registered under "sound" before OnActivating is called for
            // that key, and the conduit is enabled only after both.
            SimulationVisualExclusion.OnActivating("sound");
            conduit.Enabled = true;
            void RedrawAction() => doc.Views.Redraw();

            PanelLogger.LogToAcousticsLog($"Conduit enabled. Requesting viewport redraw.", "Visualize", "Redraw");
            // The redraw runs directly on the UI thread, and from any other thread it is
            // marshalled there through InvokeOnUiThread.
            if (RhinoApp.InvokeRequired)
            {
                RhinoApp.InvokeOnUiThread(RedrawAction);
            }
            else
            {
                RedrawAction();
            }
        }
        
        /// <summary>
        /// Handle 24-hour acoustic episode simulation (Lden/Ln)
        /// </summary>
        public async Task<RunAcousticsResponse> HandleRunEpisodeAsync(RunAcousticsRequest request)
        {
            // Unlike the single run, this path does not call EnsureNativeInitialized itself.
            using var lifecycle = AnalysisLifecycleScope.Begin("acoustics", "RunEpisode24h");
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null) return new RunAcousticsResponse { Success = false, Error = "No active document" };

                PanelLogger.LogToAcousticsLog("=== EPISODE (24h) START ===", "RunEpisode", "Init");
                var episodeSw = System.Diagnostics.Stopwatch.StartNew();
                // The service is given this handler instance, so any state it reaches on the
                // handler is shared with single runs.
                var episodeService = new Services.AcousticsEpisodeService(this);
                var result = await episodeService.Run24HourSimulationAsync(request);
                episodeSw.Stop();
                PanelLogger.LogToAcousticsLog($"Episode completed in {episodeSw.ElapsedMilliseconds}ms, success={result.Success}", "RunEpisode", "Done");

                if (result.Success)
                {
                    // Visualize Lden
                    var conduit = NoiseMapConduit.Instance; // Get static instance
                    // Lden is drawn only when a conduit already holds points from an earlier map;
                    // otherwise a warning is logged and the method still reports success.
                    if (conduit != null && conduit.Points != null)
                    {
                        PanelLogger.LogInfo("AcousticsHandler: Episode simulation successful. Visualizing Lden map.");
                        
                        // Log Lden results for diagnostics
                        var validLden = result.Lden.Where(v => !float.IsNaN(v) && !float.IsInfinity(v) && v > -999).ToArray();
                        PanelLogger.LogToAcousticsLog($"Lden results: min={(validLden.Length > 0 ? validLden.Min() : 0):F1}dB, max={(validLden.Length > 0 ? validLden.Max() : 0):F1}dB, avg={(validLden.Length > 0 ? validLden.Average() : 0):F1}dB, valid={validLden.Length}/{result.Lden.Length}", "RunEpisode", "Lden");
                        
                        // Only the colours change: the stored grid dimensions and points are
                        // reused, so Lden must have one value per existing map point in the same
                        // order.
                        conduit.UpdateColors(result.Lden, conduit.NX, conduit.NY);
                        
                        if (RhinoApp.InvokeRequired)
                            RhinoApp.InvokeOnUiThread(() => RhinoDoc.ActiveDoc?.Views.Redraw());
                        else
                            RhinoDoc.ActiveDoc?.Views.Redraw();
                    }
                    else
                    {
                        PanelLogger.LogToAcousticsLog($"WARNING: Cannot visualize Lden - conduit={conduit != null}, points={conduit?.Points?.Length ?? 0}", "RunEpisode", "Warn");
                    }
                    
                    PanelLogger.LogToAcousticsLog("=== EPISODE (24h) COMPLETE ===", "RunEpisode", "Done");
                    lifecycle.Complete();
                    return new RunAcousticsResponse { Success = true, Message = "24-hour Simulation (Lden) Complete" };
                }
                else
                {
                    PanelLogger.LogToAcousticsLog($"Episode failed: {result.Error}", "RunEpisode", "Error");
                    // A failed episode result is passed on as a failed response with the service's
                    // error text.
                    return new RunAcousticsResponse { Success = false, Error = result.Error };
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"AcousticsHandler: Episode failed: {ex.Message}");
                lifecycle.Fail(ex);
                PanelLogger.LogToAcousticsLog($"=== EPISODE FAILED === {ex.Message}\n{ex.StackTrace}", "RunEpisode", "Error");
                return new RunAcousticsResponse { Success = false, Error = ex.Message };
            }
        }

        
        /// <summary>
        /// Disables the static conduit if one exists, drops the cached conduit and the stored
        /// results, and redraws the active document's views; an exception becomes a failed
        /// response.
        /// </summary>
        public Task<ClearAcousticsResponse> HandleClearAcousticsAsync(ClearAcousticsRequest request)
        {
             try
             {
                 PanelLogger.LogToAcousticsLog($"Clear requested. Conduit.Instance={NoiseMapConduit.Instance != null}, _conduit={_conduit != null}, LastResults={LastResults != null}", "ClearAcoustics", "Start");
                 // SAFE DISABLE - guarantees CalculateBoundingBox stays disabled
                 var inst = NoiseMapConduit.Instance;
                 if (inst != null)
                 {
                     PanelLogger.LogToAcousticsLog($"Disabling conduit: Enabled={inst.Enabled}, Points={(inst.Points?.Length ?? 0)}", "ClearAcoustics", "Disable");
                     // The static conduit is disabled through SafeDisable rather than by setting
                     // Enabled directly.
                     inst.SafeDisable();
                 }
                 // The next visualization then takes the static instance, or creates a new conduit
                 // if none exists.
                 _conduit = null;
                 LastResults = null;
                 
                 // Force Rhino viewport refresh even if bounding box calculation is disabled
                 if (RhinoApp.InvokeRequired)
                 {
                     RhinoApp.InvokeOnUiThread(() => RhinoDoc.ActiveDoc?.Views.Redraw());
                 }
                 else
                 {
                     RhinoDoc.ActiveDoc?.Views.Redraw();
                 }
                 
                 PanelLogger.LogInfo("AcousticsHandler: Noise map cleared and conduit disabled");
                 PanelLogger.LogToAcousticsLog("Noise map cleared and conduit disabled successfully", "ClearAcoustics", "Done");
                 return Task.FromResult(new ClearAcousticsResponse { Success = true });
             }
             catch(Exception ex)
             {
                 PanelLogger.LogError($"AcousticsHandler: Failed to clear: {ex.Message}");
                 PanelLogger.LogToAcousticsLog($"Clear failed: {ex.Message}", "ClearAcoustics", "Error");
                 return Task.FromResult(new ClearAcousticsResponse { Success = false, Error = ex.Message });
             }
        }
        /// <summary>
        /// Estimates the world length of a surface along one parameter direction by sampling
        /// isocurves at 25 %, 50 % and 75 % of the opposite domain. direction 0 measures curves
        /// along U at fixed V values.
        /// </summary>
        internal static double AverageSurfaceEdgeLength(Rhino.Geometry.Surface srf, int direction, Interval oppDomain)
        {
            double total = 0;
            int count = 0;
            // Sample 3 points along the opposite domain
            double[] fractions = { 0.25, 0.5, 0.75 };
            foreach (double f in fractions)
            {
                // direction is the curve direction: 0 = vary U (horizontal isocurve → length along U)
                // oppDomain is the domain we sample along (e.g., V-domain when direction=0)
                double t = oppDomain.ParameterAt(f);
                // A null isocurve or a zero-length one is skipped, so it does not lower the
                // average.
                var iso = srf.IsoCurve(direction, t);
                double len = iso?.GetLength() ?? 0;
                if (len > 0) { total += len; count++; }
            }
            // Averages only the positive lengths, and returns 0 when none are positive. For
            // example, lengths of 10, 12 and 0 give 11.
            return count > 0 ? total / count : 0;
        }
    }
}
