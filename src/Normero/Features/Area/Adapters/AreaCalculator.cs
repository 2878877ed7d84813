/*
 * Splits a Rhino object's surface area into floor, roof and facade parts, then moves roof area
 * that lies under other scene objects into floor area. Geometry is handled by type: breps and
 * extrusions are classified face by face, surfaces and meshes use sampled or per-face normals,
 * closed planar curves count as floor, and block instances add up the objects of their definition.
 * Roof coverage comes from an upward OptiX ray grid when a GPU scene has been uploaded, and always
 * also from a plan-overlap test on scene-index bounding boxes; the GPU answer wins when there is
 * one. EnsureOptiXSceneUploaded and ResetSceneUpload share static state under one lock, and a
 * generation counter discards uploads that began before a reset. Results can then be converted to
 * square metres or square feet.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Area.Config;
using Normero.Features.Area.Core;
using Normero.Features.Area.Services;
using Normero.Features.Semantic.Core;
using Normero.Features.Semantic.Services;
using Normero.Features.Semantic.Graph;
using Normero.Features.Semantic.Interop;
using static Normero.Features.Semantic.Interop.OptiXNative;

namespace Normero.Features.Area.Adapters
{
    /// <summary>
    /// All state is static: the scene-upload fields and the GPU circuit breaker are shared by every
    /// caller in the process, whatever document or thread they come from.
    /// </summary>
    public static class AreaCalculator
    {
        /// <summary>
        /// Set once per generation before the background task starts, so EnsureOptiXSceneUploaded
        /// launches at most one upload until ResetSceneUpload clears it. It stays true when the
        /// upload returns early or fails, so a failed or skipped attempt is not retried on its own.
        /// </summary>
        private static bool _sceneUploadAttempted = false;
        /// <summary>
        /// Guards the attempted flag, the generation counter, both mesh cache fields and the
        /// UploadMeshes call itself, so a reset and an upload never touch the cached meshes at the
        /// same time.
        /// </summary>
        private static readonly object _sceneUploadLock = new object();
        
        // Cache of the last non-empty mesh extraction, keyed by the sorted scene object ids,
        // so a repeated upload can skip the UI-thread round-trip.
        // Cleared by ResetSceneUpload() together with _sceneUploadAttempted.
        private static List<Mesh> _extractedMeshCache = null;
        private static string _extractedMeshCacheKey = null;
        // Incremented by ResetSceneUpload; an upload started under an older value is dropped.
        private static int _sceneGeneration = 0;

        /// <summary>
        /// Circuit breaker — if an OptiX ray cast for roof coverage fails,
        /// this flag is set so all subsequent OptiX coverage calls are skipped,
        /// forcing the geometric fallback path.
        /// Reset by ResetGpuOomFlag().
        /// </summary>
        private static volatile bool _gpuOomFired = false;

        /// <summary>
        /// Result of a coverage probe. CoverageRatio is the fraction of the object's plan box found
        /// covered, from 0 to 1. Both producers set IsCovered only when the ratio exceeds
        /// MIN_COVERAGE_THRESHOLD (0.1), so a ratio of 0.1 or less is always uncovered.
        /// </summary>
        private struct RoofCoverageResult
        {
            public bool IsCovered { get; set; }
            public double CoverageRatio { get; set; }
        }

        /// <summary>
        /// Filled by AnalyzeFaceOrientation and read by ClassifyFace and BuildClassificationReason.
        /// A default instance (ValidSamples 0, every flag false) means no normal could be sampled,
        /// and ClassifyFace then returns facade because IsHorizontal is false.
        /// </summary>
        private struct OrientationAnalysis
        {
            /// <summary>
            /// Mean Z component of the unit normals over the valid samples, so it lies between -1
            /// and 1; its sign gives NormalPointsUp and its magnitude drives both horizontal tests.
            /// </summary>
            public double AverageNormalZ;
            /// <summary>
            /// Mean world Z of the sample points. It is compared with the owning bounding box to
            /// pick the bottom, middle or top zone.
            /// </summary>
            public double CenterZ;
            /// <summary>
            /// Set when the absolute AverageNormalZ exceeds HORIZONTAL_NORMAL_THRESHOLD (0.966).
            /// Only horizontal faces can become floor, roof or soffit.
            /// </summary>
            public bool IsHorizontal;
            /// <summary>
            /// Tighter variant of IsHorizontal, set when the absolute AverageNormalZ exceeds 0.996.
            /// For example, an average of 0.98 is horizontal but not strictly horizontal.
            /// </summary>
            public bool IsStrictlyHorizontal;
            /// <summary>
            /// True only for a positive AverageNormalZ. An average of exactly zero counts as
            /// pointing down.
            /// </summary>
            public bool NormalPointsUp;
            /// <summary>
            /// Number of sample points that produced a usable normal: 1 for the single midpoint
            /// sample, up to 9 for the 3 x 3 grid.
            /// </summary>
            public int ValidSamples;
        }

        /// <summary>
        /// Reset the GPU OOM circuit breaker so OptiX will be retried.
        /// </summary>
        public static void ResetGpuOomFlag()
        {
            // The flag is volatile, so ray-cast threads reading it see the reset without taking a
            // lock. The next CheckRoofCoverageOptiX call casts rays again.
            _gpuOomFired = false;
            PanelLogger.LogInfo("AreaCalculator: GPU OOM circuit breaker reset — OptiX will be retried");
        }

        
        
        
        
        
        
        
        /// <summary>
        /// Horizontal test on the absolute unit-normal Z. A face whose normal Z is 0.97 is
        /// horizontal; one at 0.95 is facade.
        /// </summary>
        private const double HORIZONTAL_NORMAL_THRESHOLD = 0.966;   
        /// <summary>
        /// Looser horizontal test, used only by the borderline pass in ComputeBrepAreas when every
        /// face came out as facade. A face at 0.95 passes here even though it failed the 0.966
        /// test.
        /// </summary>
        private const double LENIENT_HORIZONTAL_THRESHOLD = 0.94;   
        private const double STRICT_HORIZONTAL_THRESHOLD = 0.996;    
        /// <summary>
        /// Faces, class totals and area results at or below this value are treated as zero. The
        /// same value also serves as the minimum bounding-box height below which a box counts as
        /// flat.
        /// </summary>
        private const double MIN_AREA_THRESHOLD = 0.0001;            
        /// <summary>
        /// A neighbour counts as stacked only when its bottom is more than this far above the
        /// current object's top. For example, a top at 3.0 needs a neighbour bottom above 3.05.
        /// </summary>
        private const double MIN_VERTICAL_OFFSET = 0.05;             
        /// <summary>
        /// Coverage ratio above which the whole roof is moved into floor area.
        /// </summary>
        private const double FULL_COVERAGE_THRESHOLD = 0.95;          
        /// <summary>
        /// Coverage ratio that a probe must exceed before any roof area is moved; IsCovered uses
        /// the same cut-off.
        /// </summary>
        private const double MIN_COVERAGE_THRESHOLD = 0.1;            
        /// <summary>
        /// Relative height bands inside the bounding box. A horizontal face whose centre sits below
        /// 0.3 of the height is in the bottom zone, and one above 0.7 is in the top zone; the band
        /// between them is the middle zone.
        /// </summary>
        private const double BBOX_BOTTOM_THRESHOLD = 0.3;             
        private const double BBOX_TOP_THRESHOLD = 0.7;               
        /// <summary>
        /// Sample grid side for normal averaging, giving 3 x 3 = 9 parameter points per face or
        /// surface.
        /// </summary>
        private const int SAMPLE_GRID_SIZE = 3;                      
        /// <summary>
        /// Ray hits count as cover only between 0.1 and 10 units from the ray origin. The 0.1 value
        /// is also the offset added to the object's top Z when placing ray origins.
        /// </summary>
        private const float MIN_HIT_DISTANCE = 0.1f;                
        private const float MAX_HIT_DISTANCE = 10.0f;                
        /// <summary>
        /// Maximum ray length passed to the OptiX cast.
        /// </summary>
        private const float MAX_RAY_DISTANCE = 100.0f;               
        /// <summary>
        /// Minimum number of the 9 stacking-check rays that must hit for an object to count as
        /// stacked.
        /// </summary>
        private const int MIN_HITS_FOR_COVERAGE = 2;                 
        private const double MIN_BBOX_HEIGHT = 0.0001;               
        /// <summary>
        /// Upper limit on the number of meshes sent to the GPU in one upload.
        /// </summary>
        private const int MAX_SCENE_MESHES_FOR_OPTIX = 600;          

        
        
        

        /// <summary>
        /// Starts a fire-and-forget background upload of scene meshes into the OptiX scene and
        /// returns at once; callers cannot await it. The flag check outside the lock is a cheap
        /// fast path, and it is repeated inside the lock so two racing callers start only one task.
        /// The generation captured under the lock lets the task detect a ResetSceneUpload that
        /// happened while it ran.
        /// </summary>
        public static void EnsureOptiXSceneUploaded(RhinoDoc doc)
        {
            if (_sceneUploadAttempted) return;

            int generation;
            lock (_sceneUploadLock)
            {
                if (_sceneUploadAttempted) return;
                _sceneUploadAttempted = true;
                generation = _sceneGeneration;
            }

            // The work runs on a thread-pool thread. Its own catch logs ordinary exceptions, so
            // the continuation below only sees faults that escape that catch.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    var sceneManager = OptiXSceneManager.Instance;
                    var lifecycleManager = OptiXLifecycleManager.Instance;

                    // OptiX is initialised on demand. If it cannot start, the attempt flag stays
                    // set and coverage uses the geometric path until ResetSceneUpload clears the
                    // flag.
                    if (!lifecycleManager.IsInitialized)
                    {
                        if (!lifecycleManager.Initialize())
                        {
                            PanelLogger.LogWarn("AreaCalculator: OptiX not available, will use geometric fallback");
                            return;
                        }
                    }

                    // Another caller may already have filled the GPU scene; in that case nothing
                    // is re-extracted or re-uploaded.
                    if (sceneManager.IsSceneUploaded)
                    {
                        return;
                    }

                    if (doc == null)
                    {
                        PanelLogger.LogWarn("AreaCalculator: No active document for scene upload");
                        return;
                    }

                    // Never index during the upload: reuse an existing index, otherwise
                    // schedule a deferred index and skip the upload this time.
                    var sceneIndex = SceneIndexService.Instance;
                    Dictionary<Guid, SceneObjectRecord> sceneObjects;
                    
                    // When the scene index already exists, its records supply the object set for
                    // extraction.
                    if (sceneIndex.HasBeenIndexed)
                    {
                        PanelLogger.LogInfo("AreaCalculator: Scene already indexed — reusing existing index for OptiX upload.");
                        sceneObjects = sceneIndex.GetAllRecords();
                    }
                    else
                    {
                        PanelLogger.LogInfo("AreaCalculator: Scene not indexed yet — scheduling deferred index, skipping OptiX upload this cycle.");
                        // Index the active document in the background after a 3 s delay.
                        System.Threading.Tasks.Task.Run(async () =>
                        {
                            // After the 3000 ms delay, RhinoDoc.ActiveDoc is read at that moment
                            // and may differ from the doc passed in. Finishing the index does not
                            // start an upload by itself: the attempt flag is still set, so another
                            // upload needs ResetSceneUpload first.
                            await System.Threading.Tasks.Task.Delay(3000);
                            try
                            {
                                var bgDoc = RhinoDoc.ActiveDoc;
                                if (bgDoc != null)
                                {
                                    await sceneIndex.IndexSceneAsync(bgDoc, null);
                                }
                            }
                            catch (Exception ex)
                            {
                                PanelLogger.LogError($"AreaCalculator: Deferred scene index failed: {ex.Message}");
                            }
                        });
                        return;
                    }
                    
                    // An index with no records means there is nothing to extract.
                    if (sceneObjects.Count == 0)
                    {
                        PanelLogger.LogWarn("AreaCalculator: No objects found for scene upload");
                        return;
                    }

                    // Cache key: the ordinal-sorted object ids of the scene.
                    var newCacheKey = string.Join(",", sceneObjects.Keys.Select(id => id.ToString()).OrderBy(s => s, System.StringComparer.Ordinal));

                    List<Rhino.Geometry.Mesh> extractedMeshes;
                    bool cacheHit;
                    lock (_sceneUploadLock)
                    {
                        // A hit needs the same id set and a non-null cache. ResetSceneUpload nulls
                        // both fields, so the first upload after a reset always extracts afresh.
                        cacheHit = _extractedMeshCacheKey == newCacheKey && _extractedMeshCache != null;
                    }
                    if (cacheHit)
                    {
                        // Read under the same lock that ResetSceneUpload holds while it clears and
                        // disposes the cache.
                        lock (_sceneUploadLock) { extractedMeshes = _extractedMeshCache; }
                        PanelLogger.LogInfo($"AreaCalculator: Using cached mesh extraction ({extractedMeshes.Count} meshes) — skipping UI-thread round-trip.");
                    }
                    else
                    {
                        PanelLogger.LogInfo($"AreaCalculator: Extracting meshes from {sceneObjects.Count} objects...");

                        // Fall through to an empty result on exception rather than hanging the await.
                        var meshTcs = new System.Threading.Tasks.TaskCompletionSource<List<Rhino.Geometry.Mesh>>();

                        // Mesh extraction is marshalled to Rhino's UI thread while this task
                        // awaits the TaskCompletionSource. TrySetResult runs on both the success
                        // and the error path, so the await always completes, with an empty list on
                        // failure.
                        Rhino.RhinoApp.InvokeOnUiThread(() =>
                        {
                            try
                            {
                                // Meshes returned here are stored in the cache below;
                                // ResetSceneUpload later disposes them, so the cache owns them
                                // from then on.
                                var meshes = sceneManager.ExtractSceneMeshesOnUiThread(sceneObjects);
                                meshTcs.TrySetResult(meshes);
                            }
                            catch (Exception ex)
                            {
                                PanelLogger.LogError($"AreaCalculator: Error extracting meshes on UI thread: {ex.Message}");
                                meshTcs.TrySetResult(new List<Rhino.Geometry.Mesh>());
                            }
                        });

                        extractedMeshes = await meshTcs.Task;
                        // An empty extraction returns before caching, so nothing empty is ever
                        // stored as the cached list.
                        if (extractedMeshes.Count == 0)
                        {
                            PanelLogger.LogWarn("AreaCalculator: No valid meshes extracted from scene");
                            return;
                        }

                        // Cap the mesh count to prevent GPU OOM.
                        if (extractedMeshes.Count > MAX_SCENE_MESHES_FOR_OPTIX)
                        {
                            PanelLogger.LogWarn(
                                $"AreaCalculator: Scene has {extractedMeshes.Count} meshes — " +
                                $"capping at {MAX_SCENE_MESHES_FOR_OPTIX} to prevent GPU OOM.");
                            extractedMeshes = extractedMeshes.Take(MAX_SCENE_MESHES_FOR_OPTIX).ToList();
                        }

                        lock (_sceneUploadLock)
                        {
                            // A reset during extraction has bumped the generation. These meshes
                            // come from an outdated scene, so they are neither cached nor
                            // uploaded.
                            if (generation != _sceneGeneration) return;
                            _extractedMeshCache = extractedMeshes;
                            _extractedMeshCacheKey = newCacheKey;
                        }
                    }

                    // This check also covers the cache-hit path, which skips the check above.
                    if (extractedMeshes.Count == 0)
                    {
                        PanelLogger.LogWarn("AreaCalculator: No valid meshes extracted from scene");
                        return;
                    }

                    PanelLogger.LogInfo($"AreaCalculator: Uploading {extractedMeshes.Count} meshes to OptiX GPU...");

                    // GpuAnalysisSemaphore serialises this upload with other GPU work that uses
                    // the same semaphore. The finally below releases it even when the generation
                    // check returns early from inside the try.
                    await OptiXLifecycleManager.GpuAnalysisSemaphore.WaitAsync();
                    // Watch the UploadMeshes GPU call for hangs.
                    using var uploadHang = Normero.Core.Observability.GpuHangWatchdog.Begin("AreaCalculator.UploadMeshes");
                    bool success;
                    try
                    {
                        // Held under the lock so ResetSceneUpload cannot dispose these meshes
                        // mid-upload; an upload from before the last reset is dropped.
                        lock (_sceneUploadLock)
                        {
                            if (generation != _sceneGeneration) return;
                            success = sceneManager.UploadMeshes(extractedMeshes);
                        }
                    }
                    finally
                    {
                        OptiXLifecycleManager.GpuAnalysisSemaphore.Release();
                    }

                    // After a successful upload, cached selection areas are cleared and a refresh
                    // is requested, so areas are recomputed now that ray casting is available.
                    if (success)
                    {
                        PanelLogger.LogInfo("AreaCalculator: OptiX scene uploaded successfully - ray casting enabled");

                        SelectionAreaService.Instance.ClearCache();

                        // The selection coordinator handles the refresh when one is registered.
                        // Otherwise the area service is asked directly for an update.
                        var coordinator = Normero.Core.Domain.Services.ServiceLocator.SelectionCoordinator;
                        if (coordinator != null)
                        {
                            coordinator.RequestRefresh();
                        }
                        else
                        {
                            SelectionAreaService.Instance.RequestAreaUpdate();
                        }
                    }
                    else
                    {
                        // The attempt flag stays set after a failed upload, so coverage stays
                        // geometric until ResetSceneUpload.
                        PanelLogger.LogWarn("AreaCalculator: OptiX scene upload failed - using geometric fallback");
                    }
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError($"AreaCalculator: Error uploading OptiX scene: {ex.Message}");
                }
            }).ContinueWith(t =>
            {
                // The continuation is registered OnlyOnFaulted, so it runs only for faults that
                // escape the task's own catch; the inner exception message is preferred when there
                // is one.
                if (t.IsFaulted)
                {
                    PanelLogger.LogError($"AreaCalculator: OptiX scene upload task faulted: {t.Exception?.InnerException?.Message ?? t.Exception?.Message}");
                }
            }, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Clears the attempt flag so the next EnsureOptiXSceneUploaded starts a new upload, bumps
        /// the generation so any running upload drops its result, resets the OptiX scene and
        /// disposes the cached meshes. All of this happens under the lock that a running upload
        /// also holds around UploadMeshes, so cached meshes are not disposed in the middle of an
        /// upload. The GPU circuit breaker is not touched here; ResetGpuOomFlag resets it.
        /// </summary>
        public static void ResetSceneUpload()
        {
            lock (_sceneUploadLock)
            {
                _sceneUploadAttempted = false;
                _sceneGeneration++;
                OptiXSceneManager.Instance.ResetScene();
                // Dispose old mesh clones to prevent leaks when scene changes.
                if (_extractedMeshCache != null)
                {
                    foreach (var mesh in _extractedMeshCache)
                    {
                        // Disposal errors are swallowed so one failing mesh does not stop the
                        // remaining meshes from being disposed or leave the cache field set.
                        try { mesh?.Dispose(); } catch { }
                    }
                    _extractedMeshCache = null;
                }
                _extractedMeshCacheKey = null;
            }
        }

        
        
        
        /// <summary>
        /// Classifies area only, without coverage, levels or context. Null geometry returns an
        /// empty breakdown without recording timing. For any other input, timing and face count go
        /// to the performance monitor, even when classification throws; the exception is swallowed
        /// and the breakdown keeps whatever was written before it. Unsupported geometry types leave
        /// the breakdown empty. Block children reach this method recursively with Guid.Empty as the
        /// id.
        /// </summary>
        public static AreaBreakdown ComputeDetailedArea(
            GeometryBase geometry,
            RhinoDoc doc,
            Guid objectId,
            double tolerance,
            bool enableDebugMode = false)
        {
            var breakdown = new AreaBreakdown();
            var sw = Stopwatch.StartNew();
            int faceCount = 0;

            if (geometry == null) return breakdown;

            
            // Only breps and meshes report a face count to the monitor; extrusions, surfaces,
            // curves and instances record zero.
            if (geometry is Brep brep)
            {
                faceCount = brep.Faces.Count;
            }
            else if (geometry is Mesh mesh)
            {
                faceCount = mesh.Faces.Count;
            }

            try
            {
                if (geometry is Brep b)
                {
                    ComputeBrepAreas(b, breakdown, enableDebugMode);
                }
                else if (geometry is Extrusion ext)
                {
                    
                    
                    // Extrusion derives from Surface in RhinoCommon, so this branch has to stay
                    // above the Surface case; otherwise an extrusion would be classified as one
                    // surface. The converted brep is disposed once its areas have been read.
                    var brepFromExt = ext.ToBrep();
                    if (brepFromExt != null)
                    {
                        ComputeBrepAreas(brepFromExt, breakdown, enableDebugMode);
                        brepFromExt.Dispose();
                    }
                }
                else if (geometry is Surface surface)
                {
                    ComputeSurfaceAreas(surface, breakdown);
                }
                else if (geometry is Mesh m)
                {
                    ComputeMeshAreas(m, breakdown);
                }
                else if (geometry is Curve c)
                {
                    ComputeCurveAreas(c, breakdown);
                }
                else if (geometry is InstanceReferenceGeometry instanceRef)
                {
                    ComputeInstanceRefAreas(instanceRef, doc, breakdown, tolerance);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                sw.Stop();
                try
                {
                    // A null coverage or stack method is logged as "None". Errors in the monitor
                    // are swallowed so logging cannot replace the returned breakdown with an
                    // exception.
                    AreaCalculationPerformanceMonitor.Instance.RecordCalculation(
                        objectId,
                        sw.ElapsedMilliseconds,
                        faceCount,
                        breakdown.CoverageMethod ?? "None",
                        breakdown.StackMethod ?? "None");
                }
                catch { /* Swallow logging errors */ }
            }

            return breakdown;
        }

        
        
        
        /// <summary>
        /// Full pipeline: classify faces through ComputeDetailedArea, move covered roof area into
        /// floor area, count stacked levels from the semantic graph, then attach context weight and
        /// semantic type. Debug mode comes from forceDebugMode when it is given, otherwise from
        /// AreaCalculationConfig.EnableDebugMode. The coverage and level steps catch their own
        /// errors. An exception in the context steps keeps the geometric areas, sets weight 1.0 and
        /// type "object", and records the message.
        /// </summary>
        public static AreaBreakdown ComputeContextAwareArea(
            GeometryBase geometry,
            RhinoDoc doc,
            Guid objectId,
            double tolerance,
            ContextFeatures contextFeatures = null,
            bool? forceDebugMode = null)
        {
            bool enableDebugMode = forceDebugMode ?? AreaCalculationConfig.EnableDebugMode;

            
            
            
            var breakdown = ComputeDetailedArea(geometry, doc, objectId, tolerance, enableDebugMode);

            try
            {
                

                
                
                
                
                bool isStacked = false;
                
                breakdown.StackMethod = "None";
                if (breakdown.RoofArea > MIN_AREA_THRESHOLD)
                {
                    try
                    {
                        // Stacking uses the same coverage check as the partial-coverage step
                        // below; only a fully covered roof (ratio above 0.95) moves whole to floor.
                        isStacked = CheckRoofCoverage(objectId, geometry, breakdown.RoofArea, doc, tolerance).CoverageRatio > FULL_COVERAGE_THRESHOLD;
                        breakdown.StackMethod = "Geometric";
                    }
                    catch (Exception) { /* Stack check failed - continue */ }
                }
                
                // The stack check above can already have moved the whole roof into floor area;
                // the coverage step below then only runs when the roof was not fully covered, so a
                // roof is never converted twice.
                if (isStacked && breakdown.RoofArea > MIN_AREA_THRESHOLD)
                {
                    
                    // For example, roof 80 and floor 100 become floor 180 and roof 0. The zero
                    // roof then fails the 0.0001 test below, so coverage is not checked a second
                    // time.
                    double roofToConvert = breakdown.RoofArea;
                    breakdown.FloorArea += roofToConvert;
                    breakdown.RoofArea = 0; 
                    
                    
                }

                
                
                
                
                
                // CoverageMethod is reset to "None" here, so it reports "None" whenever this step
                // is skipped because no roof area is left.
                breakdown.CoverageMethod = "None";
                if (breakdown.RoofArea > MIN_AREA_THRESHOLD)
                {
                    try
                    {
                        var coverageResult = CheckRoofCoverage(objectId, geometry, breakdown.RoofArea, doc, tolerance);
                        breakdown.CoverageMethod = "GeometricBBox";

                        if (coverageResult.IsCovered && coverageResult.CoverageRatio > FULL_COVERAGE_THRESHOLD)
                        {
                            
                            double roofToConvert = breakdown.RoofArea;
                            breakdown.FloorArea += roofToConvert;
                            breakdown.RoofArea = 0;
                            
                        }
                        else if (coverageResult.IsCovered && coverageResult.CoverageRatio > MIN_COVERAGE_THRESHOLD)
                        {
                            
                            // Partial cover moves only the covered share. For example, roof 80
                            // with ratio 0.4 moves 32 to floor and leaves 48 as roof. A ratio of
                            // 0.1 or less leaves the roof untouched, because IsCovered is false
                            // there.
                            double convertedArea = breakdown.RoofArea * coverageResult.CoverageRatio;
                            double remainingRoof = breakdown.RoofArea - convertedArea;
                            breakdown.FloorArea += convertedArea;
                            breakdown.RoofArea = remainingRoof;
                            
                        }
                    }
                    catch (Exception)
                    {
                        // A coverage exception leaves roof and floor as they were and marks the
                        // method "Failed".
                        breakdown.CoverageMethod = "Failed";
                    }
                }

                
                try
                {
                    // Levels come from the VerticalStack chain in the semantic graph. A missing
                    // graph or node gives 1, and an exception here also gives 1.
                    breakdown.LevelCount = ComputeLevelCount(objectId);
                    
                }
                catch (Exception)
                {
                    breakdown.LevelCount = 1; 
                }

                
                if (contextFeatures != null)
                {
                    
                    // Cluster and Topology are read without null checks. If either is null, the
                    // exception lands in the outer catch, which keeps the areas but resets weight
                    // and type.
                    breakdown.ClusterId = contextFeatures.Cluster.ClusterId;
                    breakdown.SpaceId = contextFeatures.Topology.SpaceId;
                    breakdown.ContextWeight = ContextInferenceService.Instance.ComputeAreaWeight(contextFeatures);
                    breakdown.SemanticType = ContextInferenceService.Instance.ClassifySemantics(contextFeatures);
                }
                else
                {
                    
                    // Without supplied context, basic features built from the id and geometry feed
                    // the same weight and classification calls.
                    var basicFeatures = ContextInferenceService.Instance.CreateBasicFeatures(objectId, geometry);
                    breakdown.ContextWeight = ContextInferenceService.Instance.ComputeAreaWeight(basicFeatures);
                    breakdown.SemanticType = ContextInferenceService.Instance.ClassifySemantics(basicFeatures);
                }

                
                // The payload file is written only when debug mode is on, file logging is enabled
                // and a document is present.
                if (enableDebugMode && AreaCalculationConfig.EnableFileLogging && doc != null)
                {
                    AreaCalculationLogger.LogCalculationPayload(
                        objectId,
                        breakdown,
                        doc,
                        breakdown.TotalBrepArea,
                        breakdown.ClassifiedArea,
                        breakdown.FloorFaceCount,
                        breakdown.RoofFaceCount,
                        breakdown.FacadeFaceCount,
                        breakdown.SoffitFaceCount);
                }
            }
            catch (Exception csEx)
            {
                
                
                // Areas already computed are kept. Only the context fields fall back to neutral
                // values, and the error text is recorded.
                breakdown.ContextWeight = 1.0;
                breakdown.SemanticType = "object";
                
                breakdown.ErrorMessage = $"Geometric fallback used (Context error: {csEx.Message})";
            }

            return breakdown;
        }

        
        
        
        /// <summary>
        /// Measures roof coverage over the object's axis-aligned box in plan. Both probes run every
        /// time: OptiX, which returns null when unavailable, and the geometric one. When OptiX
        /// answers, its ratio and flag are returned and the geometric ratio serves only as a logged
        /// cross-check. Any exception returns the uncovered default.
        /// </summary>
        private static RoofCoverageResult CheckRoofCoverage(Guid objectId, GeometryBase geometry, double roofArea, RhinoDoc doc, double tolerance)
        {
            var result = new RoofCoverageResult { IsCovered = false, CoverageRatio = 0.0 };

            try
            {
                if (geometry == null) return result;

                // Passing false asks for the fast bounding box, which can be larger than the exact
                // one, so the probe footprint can extend past the real geometry.
                var bbox = geometry.GetBoundingBox(false);
                if (!bbox.IsValid) return result;

                double objectTopZ = bbox.Max.Z;

                
                
                var optixResult = CheckRoofCoverageOptiX(objectId, bbox, objectTopZ);
                
                
                var geometricResult = CheckRoofCoverageGeometric(objectId, geometry, bbox, objectTopZ, tolerance, doc);
                
                
                if (optixResult.HasValue)
                {
                    result.IsCovered = optixResult.Value.IsCovered;
                    result.CoverageRatio = optixResult.Value.CoverageRatio;
                    
                    
                    double coverageDiff = Math.Abs(optixResult.Value.CoverageRatio - geometricResult.CoverageRatio);
                    // A difference above 0.15 is logged as a mismatch. For example, OptiX 0.60
                    // against geometric 0.40 differs by 0.20 and logs a warning, yet 0.60 is still
                    // the value returned.
                    if (coverageDiff > 0.15) 
                    {
                        PanelLogger.LogWarn(
                            $"AreaCalculator: Coverage mismatch for {objectId}: " +
                            $"OptiX={optixResult.Value.CoverageRatio:P0}, " +
                            $"Geometric={geometricResult.CoverageRatio:P0} (diff={coverageDiff:P0})");
                    }
                    else
                    {
                        PanelLogger.LogInfo(
                            $"AreaCalculator: Coverage validation OK for {objectId}: " +
                            $"OptiX={optixResult.Value.CoverageRatio:P0}, " +
                            $"Geometric={geometricResult.CoverageRatio:P0}");
                    }
                }
                else
                {
                    
                    // Without an OptiX answer, the geometric ratio and flag are used as they are.
                    result = geometricResult;
                }
            }
            catch (Exception ex)
            {
                
            }

            return result;
        }
        
        
        
        /// <summary>
        /// Returns null, meaning "use the geometric result", when the breaker is open, OptiX is not
        /// initialised, the scene is not uploaded, the cast fails or anything throws. Otherwise it
        /// casts a 5 x 5 grid of vertical rays upward from just above the object's top and reports
        /// the fraction that hit something between 0.1 and 10 units away.
        /// </summary>
        private static RoofCoverageResult? CheckRoofCoverageOptiX(Guid objectId, BoundingBox bbox, double objectTopZ)
        {
            try
            {
                if (_gpuOomFired) return null;

                var lifecycleManager = OptiXLifecycleManager.Instance;
                var sceneManager = OptiXSceneManager.Instance;

                if (!lifecycleManager.IsInitialized || !sceneManager.IsSceneUploaded)
                {
                    return null;  
                }

                
                
                
                
                // The 25 rays sit at cell centres, so u and v take 0.1, 0.3, 0.5, 0.7 and 0.9 of
                // the box extent in X and Y.
                const int gridSize = 5;  

                var rayOrigins = new OptiXNative.Float3[gridSize * gridSize];
                var rayDirections = new OptiXNative.Float3[gridSize * gridSize];

                int idx = 0;
                for (int i = 0; i < gridSize; i++)
                {
                    for (int j = 0; j < gridSize; j++)
                    {
                        
                        double u = (i + 0.5) / gridSize;
                        double v = (j + 0.5) / gridSize;
                        
                        double x = bbox.Min.X + u * (bbox.Max.X - bbox.Min.X);
                        double y = bbox.Min.Y + v * (bbox.Max.Y - bbox.Min.Y);
                        
                        
                        // Origins start 0.1 above the top of the box, which puts them just clear
                        // of the object's own highest point.
                        double z = objectTopZ + MIN_HIT_DISTANCE;
                        
                        rayOrigins[idx] = new OptiXNative.Float3 { x = (float)x, y = (float)y, z = (float)z };
                        // Every ray points straight up along +Z.
                        rayDirections[idx] = new OptiXNative.Float3 { x = 0, y = 0, z = 1 }; 
                        
                        idx++;
                    }
                }

                var hitDistances = new float[gridSize * gridSize];
                
                
                // The cast fills hitDistances with one value per ray, in the same order as
                // rayOrigins.
                int castResult = OptiXWrapper.ContextRayCast(rayOrigins, rayDirections, 1, MAX_RAY_DISTANCE, hitDistances);
                
                // Any nonzero result opens the circuit breaker, not just out-of-memory errors.
                // From then on every coverage call in the process uses the geometric path until
                // ResetGpuOomFlag.
                if (castResult != 0)
                {
                    var err = OptiXException.FromResult(castResult).Message;
                    PanelLogger.LogWarn($"AreaCalculator: OptiX ray cast failed ({err}), falling back to geometric method");
                    DiagnosticsLog.GpuOutOfMemory($"AreaCalculator ray cast: {err}");
                    _gpuOomFired = true; // Open circuit breaker — stop all further OptiX calls
                    return null; // Signal to use geometric fallback
                }

                
                int hitCount = 0;
                foreach (var dist in hitDistances)
                {
                    // A hit counts only within 0.1 to 10 units. For example, a slab 3 units above
                    // counts, while one 25 units up does not.
                    if (dist >= MIN_HIT_DISTANCE && dist <= MAX_HIT_DISTANCE)
                    {
                        hitCount++;
                    }
                }

                // For example, 12 hits out of 25 give a ratio of 0.48, which counts as covered
                // because it exceeds 0.1 but is below the 0.95 needed for full conversion.
                double coverageRatio = hitCount / (double)(gridSize * gridSize);
                bool isCovered = coverageRatio > MIN_COVERAGE_THRESHOLD;

                PanelLogger.LogInfo(
                    $"AreaCalculator: OptiX roof coverage for {objectId}: " +
                    $"{hitCount}/{gridSize*gridSize} rays hit ({coverageRatio:P0})");

                return new RoofCoverageResult
                {
                    IsCovered = isCovered,
                    CoverageRatio = coverageRatio
                };
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"AreaCalculator: OptiX roof coverage check failed: {ex.Message}");
                return null;
            }
        }
        
        
        
        /// <summary>
        /// Plan-overlap estimate. It queries the scene index for records meeting the column above
        /// the object, adds each record's XY box overlap with the object's box, and divides by the
        /// box's plan area, capping the result at 1. For example, a 10 x 10 box (area 100) under
        /// one record spanning 6 x 10 gives 0.6. Two records that each span the whole box add 200
        /// and are capped at 1.0.
        /// </summary>
        private static RoofCoverageResult CheckRoofCoverageGeometric(Guid objectId, GeometryBase geometry, BoundingBox bbox, double objectTopZ, double tolerance, RhinoDoc doc)
        {
            var result = new RoofCoverageResult { IsCovered = false, CoverageRatio = 0.0 };
            
            try
            {
                
                // The query box starts one tolerance above the object's top and runs to
                // double.MaxValue, so it covers everything above in plan.
                var rayBox = new BoundingBox(
                    new Point3d(bbox.Min.X, bbox.Min.Y, objectTopZ + tolerance),
                    new Point3d(bbox.Max.X, bbox.Max.Y, double.MaxValue)
                );

                
                var objectsAbove = SceneIndexService.Instance.QueryByBoundingBox(rayBox);
                
                // Nothing above means the uncovered default, with ratio 0.
                if (objectsAbove.Count == 0)
                {
                    return result; 
                }

                
                // The rectangle is centred on the box in plan, so its area equals width times
                // depth; a 10 x 4 box gives 40.
                var planeOrigin = new Point3d(bbox.Center.X, bbox.Center.Y, objectTopZ);
                var plane = new Plane(planeOrigin, Vector3d.ZAxis);
                var rectInterval = new Rectangle3d(plane, 
                    new Interval(bbox.Min.X - bbox.Center.X, bbox.Max.X - bbox.Center.X),
                    new Interval(bbox.Min.Y - bbox.Center.Y, bbox.Max.Y - bbox.Center.Y));

                double totalCoveredArea = 0.0;
                double rectangleArea = rectInterval.Area;

                foreach (var record in objectsAbove)
                {
                    // The object's own record is skipped so it cannot cover itself.
                    if (record.ObjectId == objectId) continue;
                    // The index matches in plan only; objects that stay below the box cover nothing.
                    if (record.BoundingBox.Max.Z < rayBox.Min.Z) continue;

                    
                    var intersection = record.BoundingBox;
                    if (!intersection.IsValid) continue;

                    
                    double overlapX = Math.Max(0, Math.Min(bbox.Max.X, intersection.Max.X) - Math.Max(bbox.Min.X, intersection.Min.X));
                    double overlapY = Math.Max(0, Math.Min(bbox.Max.Y, intersection.Max.Y) - Math.Max(bbox.Min.Y, intersection.Min.Y));
                    double intersectionArea = overlapX * overlapY;

                    // Overlaps no larger than tolerance squared are ignored. With tolerance 0.01,
                    // anything under 0.0001 square units is dropped.
                    if (intersectionArea > tolerance * tolerance)
                    {
                        totalCoveredArea += intersectionArea;
                    }
                }

                
                // A box with zero plan area, such as a wall with no depth, keeps ratio 0 and
                // counts as uncovered.
                if (rectangleArea > tolerance * tolerance)
                {
                    result.CoverageRatio = Math.Min(1.0, totalCoveredArea / rectangleArea);
                    result.IsCovered = result.CoverageRatio > MIN_COVERAGE_THRESHOLD;
                }
            }
            catch (Exception ex)
            {
                
            }

            return result;
        }
        
        
        
        /// <summary>
        /// Yes-or-no stacking check. It tries the OptiX 3 x 3 ray grid first and the graph edges
        /// when OptiX returns null; any exception gives false.
        /// </summary>
        [Obsolete("Use CheckRoofCoverage instead for more accurate coverage detection")]
        private static bool HasObjectsStackedAbove(Guid objectId)
        {
            try
            {
                
                var optixResult = HasObjectsStackedAboveOptiX(objectId);
                if (optixResult.HasValue)
                {
                    return optixResult.Value;
                }
                
                
                return HasObjectsStackedAboveGraph(objectId);
            }
            catch (Exception)
            {
            }
            return false;
        }

        
        
        
        /// <summary>
        /// Unlike the coverage probe, this looks the object up in RhinoDoc.ActiveDoc to get its
        /// box, does not consult the circuit breaker and does not open it after a failed cast.
        /// Stacked means at least 2 of the 9 rays hit between 0.1 and 10 units.
        /// </summary>
        private static bool? HasObjectsStackedAboveOptiX(Guid objectId)
        {
            try
            {
                
                var lifecycleManager = OptiXLifecycleManager.Instance;
                var sceneManager = OptiXSceneManager.Instance;

                if (!lifecycleManager.IsInitialized || !sceneManager.IsSceneUploaded)
                {
                    return null;  
                }

                
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null) return null;

                var rhinoObj = doc.Objects.FindId(objectId);
                if (rhinoObj?.Geometry == null) return null;

                var bbox = rhinoObj.Geometry.GetBoundingBox(false);
                if (!bbox.IsValid) return null;

                
                // The nine rays sit at 1/6, 1/2 and 5/6 of the box extent in X and Y, starting 0.1
                // above the top and pointing up.
                var rayOrigins = new OptiXNative.Float3[9];  
                var rayDirections = new OptiXNative.Float3[9];
                
                int idx = 0;
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        double u = (i + 0.5) / 3.0;
                        double v = (j + 0.5) / 3.0;
                        
                        double x = bbox.Min.X + u * (bbox.Max.X - bbox.Min.X);
                        double y = bbox.Min.Y + v * (bbox.Max.Y - bbox.Min.Y);
                        double z = bbox.Max.Z + MIN_HIT_DISTANCE; 
                        
                        rayOrigins[idx] = new Float3 { x = (float)x, y = (float)y, z = (float)z };
                        rayDirections[idx] = new Float3 { x = 0, y = 0, z = 1 }; 
                        
                        idx++;
                    }
                }

                var hitDistances = new float[9];
                int castResult = OptiXWrapper.ContextRayCast(rayOrigins, rayDirections, 1, MAX_RAY_DISTANCE, hitDistances);
                
                if (castResult != 0)
                {
                    var err = OptiXException.FromResult(castResult).Message;
                    PanelLogger.LogWarn($"AreaCalculator: OptiX stacking check ray cast failed ({err})");
                    return null; 
                }

                
                int hitCount = 0;
                foreach (var dist in hitDistances)
                {
                    if (dist >= MIN_HIT_DISTANCE && dist <= MAX_HIT_DISTANCE)
                    {
                        hitCount++;
                    }
                }

                return hitCount >= MIN_HITS_FOR_COVERAGE;
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"AreaCalculator: OptiX stacking check failed: {ex.Message}");
                return null;
            }
        }

        
        
        
        /// <summary>
        /// Walks upward through VerticalStack edges in the semantic graph. The object itself is
        /// level 1, and each hop to a neighbour whose bottom is more than 0.05 above the current
        /// top adds one level. The first qualifying edge at each node is taken. The visited set
        /// stops cycles; a missing graph or node, or any exception, gives 1. For example, slabs
        /// spanning 0–3, 3.2–6 and 6.3–9 give 3 levels, while a neighbour starting at 3.03 above a
        /// top at 3 does not count.
        /// </summary>
        private static int ComputeLevelCount(Guid objectId)
        {
            try
            {
                var graph = Normero.Features.Semantic.Services.GraphModelService.Instance?.GetGraph();
                if (graph == null)
                {
                    return 1; 
                }

                var startNode = graph.GetNode(objectId);
                if (startNode == null)
                {
                    return 1; 
                }

                
                var visited = new HashSet<Guid>();
                int currentLevel = 1;
                Guid currentId = objectId;

                
                while (currentId != Guid.Empty)
                {
                    if (visited.Contains(currentId))
                    {
                        break; 
                    }
                    visited.Add(currentId);

                    var edges = graph.GetEdges(currentId);
                    if (edges == null || edges.Count == 0)
                    {
                        break; 
                    }

                    
                    Guid? stackedNeighbor = null;
                    var currentNode = graph.GetNode(currentId);
                    // The fallback top of 0 applies only if the node lookup fails.
                    double currentTopZ = currentNode?.BoundingBox.Max.Z ?? 0;

                    foreach (var edge in edges)
                    {
                        
                        // Only the presence of the VerticalStack key matters; its weight value is
                        // not read.
                        if (edge.EdgeWeights.ContainsKey(EdgeType.VerticalStack))
                        {
                            var neighbor = graph.GetNode(edge.TargetId);
                            if (neighbor != null)
                            {
                                double neighborBottomZ = neighbor.BoundingBox.Min.Z;
                                
                                
                                if (neighborBottomZ > currentTopZ + MIN_VERTICAL_OFFSET)
                                {
                                    stackedNeighbor = edge.TargetId;
                                    break;
                                }
                            }
                        }
                    }

                    if (!stackedNeighbor.HasValue)
                    {
                        break; 
                    }

                    currentId = stackedNeighbor.Value;
                    currentLevel++;
                }

                return currentLevel;
            }
            catch (Exception)
            {
                return 1; 
            }
        }

        
        
        
        /// <summary>
        /// Single-hop version of the level walk: returns true as soon as any VerticalStack
        /// neighbour's bottom is more than 0.05 above this object's top. A null edge list throws
        /// and is caught, which gives false just like an empty list.
        /// </summary>
        private static bool HasObjectsStackedAboveGraph(Guid objectId)
        {
            try
            {
                var graph = Normero.Features.Semantic.Services.GraphModelService.Instance?.GetGraph();
                if (graph == null) return false;

                var node = graph.GetNode(objectId);
                if (node == null) return false;

                var edges = graph.GetEdges(objectId);
                if (edges.Count == 0) return false;

                double objectTop = node.BoundingBox.Max.Z;
                double objectBottom = node.BoundingBox.Min.Z;

                foreach (var edge in edges)
                {
                    if (edge.EdgeWeights.ContainsKey(EdgeType.VerticalStack))
                    {
                        var neighbor = graph.GetNode(edge.TargetId);
                        if (neighbor != null)
                        {
                            double neighborTop = neighbor.BoundingBox.Max.Z;
                            double neighborBottom = neighbor.BoundingBox.Min.Z;

                            if (neighborBottom > objectTop + MIN_VERTICAL_OFFSET)
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
            catch (Exception)
            {
            }
            
            return false;
        }

        
        
        
        /// <summary>
        /// Classifies each face as floor, roof, facade or soffit from its normal and its height
        /// inside the brep's box, then adds up the areas per class, with soffit counted as floor.
        /// When no face came out horizontal, faces passing the lenient 0.94 test are first
        /// reassigned by height. If only facade still remains, elements whose isTallElement flag is
        /// set get floor and roof inferred from their plan footprint. Results, face counts and
        /// total area go into the breakdown; volume is added for solids.
        /// </summary>
        private static void ComputeBrepAreas(Brep brep, AreaBreakdown breakdown, bool enableDebugMode = false)
        {
            if (brep == null || brep.Faces.Count == 0) return;

            // Every brep is labelled ClosedSolid, whether it is solid or open.
            breakdown.GeometryType = AreaGeometryType.ClosedSolid;

            
            if (brep.IsSolid)
            {
                try
                {
                    // Volume is recorded only for solid breps and only when it comes out positive.
                    var volumeProps = VolumeMassProperties.Compute(brep);
                    if (volumeProps != null && volumeProps.Volume > 0)
                    {
                        breakdown.Volume = volumeProps.Volume;
                    }
                }
                catch { /* Volume computation failed */ }
            }

            
            
            
            
            double totalBrepArea = 0;
            try
            {
                // The total comes from the whole brep and is independent of classification. It can
                // exceed the classified sum, because faces that are invalid, throw, or have area
                // 0.0001 or less are left out of the classes.
                totalBrepArea = brep.GetArea();
            }
            catch { /* Total area computation failed */ }

            double floorArea = 0;
            double roofArea = 0;
            double facadeArea = 0;

            var bbox = brep.GetBoundingBox(false);
            // An invalid box returns after volume and geometry type are set but before any area is
            // written.
            if (!bbox.IsValid) return;
            
            
            double bboxBottomZ = bbox.Min.Z;
            double bboxTopZ = bbox.Max.Z;
            double bboxHeight = bboxTopZ - bboxBottomZ;

            
            
            
            double bboxWidth = bbox.Max.X - bbox.Min.X;
            double bboxDepth = bbox.Max.Y - bbox.Min.Y;
            double bboxMaxPlanar = Math.Max(bboxWidth, bboxDepth);
            // isTallElement is true when the larger plan extent exceeds three times the height.
            // For example, 20 wide over 4 high gives 5, which is true, while a 2 x 2 x 10 column
            // gives 0.2, which is false. A zero-height box gives 0.
            double bboxAspect = (bboxHeight > MIN_AREA_THRESHOLD) ? bboxMaxPlanar / bboxHeight : 0.0; 
            bool isTallElement = bboxAspect > 3.0;

            
            
            
            
            
            // The bag collects results from concurrent ProcessFace calls, so result order is not
            // face order; FaceIndex identifies each face.
            var faceResultsBag = new System.Collections.Concurrent.ConcurrentBag<FaceAnalysisResult>();

            // Breps with more faces than ParallelFaceThreshold are processed in parallel; smaller
            // ones run in a plain loop to avoid scheduling overhead.
            if (brep.Faces.Count > AreaCalculationConfig.ParallelFaceThreshold)
            {
                System.Threading.Tasks.Parallel.For(0, brep.Faces.Count, i =>
                {
                    ProcessFace(brep.Faces[i], i, bboxBottomZ, bboxTopZ, bboxHeight, faceResultsBag);
                });
            }
            else
            {
                for (int i = 0; i < brep.Faces.Count; i++)
                {
                    ProcessFace(brep.Faces[i], i, bboxBottomZ, bboxTopZ, bboxHeight, faceResultsBag);
                }
            }

            var faceResults = faceResultsBag.ToList();

            
            
            
            foreach (var result in faceResults)
            {
                switch (result.Classification)
                {
                    // Soffit area is added to floor area; soffits still get their own face count
                    // below.
                    case FaceClassification.Floor:
                    case FaceClassification.Soffit:
                        floorArea += result.Area;
                        break;
                    case FaceClassification.Roof:
                        roofArea += result.Area;
                        break;
                    case FaceClassification.Facade:
                        facadeArea += result.Area;
                        break;
                }
            }

            
            // floorCount includes soffit faces, while SoffitFaceCount further down counts soffits
            // alone.
            int floorCount = faceResults.Count(f => f.Classification == FaceClassification.Floor || f.Classification == FaceClassification.Soffit);
            int roofCount = faceResults.Count(f => f.Classification == FaceClassification.Roof);
            int facadeCount = faceResults.Count(f => f.Classification == FaceClassification.Facade);

            
            
            
            
            
            // Captured before the recovery passes. Both passes only move area between classes, so
            // this sum still holds afterwards.
            double classifiedTotal = floorArea + roofArea + facadeArea;
            
            
            // Borderline pass, which runs only when every classified face came out as facade.
            if (floorArea <= MIN_AREA_THRESHOLD && roofArea <= MIN_AREA_THRESHOLD && facadeArea > MIN_AREA_THRESHOLD)
            {
                double borderlineFloorArea = 0;
                double borderlineRoofArea = 0;
                
                foreach (var result in faceResults.Where(f => f.Classification == FaceClassification.Facade))
                {
                    
                    // Because faces above 0.966 were never facade, this picks faces with an
                    // absolute normal Z in the range above 0.94 up to 0.966, such as 0.95.
                    if (Math.Abs(result.AverageNormalZ) > LENIENT_HORIZONTAL_THRESHOLD && bboxHeight > MIN_AREA_THRESHOLD)
                    {
                        
                        // For example, with a box from 0 to 10 and a face centre at 8, the
                        // relative position is 0.8, so the face becomes roof. Centres in the
                        // middle band go to floor whichever way the normal points.
                        double relativePosition = (result.CenterZ - bboxBottomZ) / bboxHeight;
                        
                        if (relativePosition < BBOX_BOTTOM_THRESHOLD)
                        {
                            borderlineFloorArea += result.Area;
                        }
                        else if (relativePosition > BBOX_TOP_THRESHOLD)
                        {
                            borderlineRoofArea += result.Area;
                        }
                        else
                        {
                            
                            borderlineFloorArea += result.Area;
                        }
                    }
                }
                
                if (borderlineFloorArea > MIN_AREA_THRESHOLD || borderlineRoofArea > MIN_AREA_THRESHOLD)
                {
                    floorArea += borderlineFloorArea;
                    roofArea += borderlineRoofArea;
                    facadeArea -= (borderlineFloorArea + borderlineRoofArea);
                }
            }

            
            
            
            // Runs only when no area has yet been moved into floor or roof, meaning the borderline
            // pass found nothing above the threshold.
            if (floorArea <= MIN_AREA_THRESHOLD && roofArea <= MIN_AREA_THRESHOLD && facadeArea > MIN_AREA_THRESHOLD && bboxHeight > MIN_AREA_THRESHOLD)
            {
                if (isTallElement)
                {
                    
                    
                    
                    
                    
                    
                    
                    
                    // For example, a 4 x 2 footprint (plan area 8) with 30 facade area gives
                    // inferred = min(30, 16) = 16, so floor 8, roof 8 and facade 14. With facade
                    // 10, all 10 is split 5 and 5 and facade becomes 0.
                    double planarArea = bboxWidth * bboxDepth;
                    double inferred = Math.Min(facadeArea, planarArea * 2.0);
                    double remainingFacade = facadeArea - inferred;
                    floorArea = inferred * 0.5;
                    roofArea = inferred * 0.5;
                    facadeArea = Math.Max(remainingFacade, 0.0);
                }
                else
                {
                    
                    ValidateAreaBreakdown(floorArea, roofArea, facadeArea, bbox, bboxHeight, faceResults.Count);
                }
            }
            else
            {
                
                ValidateAreaBreakdown(floorArea, roofArea, facadeArea, bbox, bboxHeight, faceResults.Count);
            }

            breakdown.FloorArea = floorArea;
            breakdown.RoofArea = roofArea;
            breakdown.FacadeArea = facadeArea;
            // Per-face results are kept only in debug mode, because they hold a record for every
            // classified face.
            if (enableDebugMode) breakdown.FaceAnalysisResults = faceResults;

            breakdown.TotalBrepArea = totalBrepArea;
            breakdown.ClassifiedArea = classifiedTotal; 
            breakdown.FloorFaceCount = floorCount;
            breakdown.RoofFaceCount = roofCount;
            breakdown.FacadeFaceCount = facadeCount;
            breakdown.SoffitFaceCount = faceResults.Count(f => f.Classification == FaceClassification.Soffit);
        }

        /// <summary>
        /// Computes one face's area and orientation and adds the result to the shared bag. Invalid
        /// faces, faces whose area comes back at or below 0.0001, and faces that throw are left
        /// out, so they count toward no class. It runs concurrently under Parallel.For, and its
        /// only shared write goes to the concurrent bag.
        /// </summary>
        private static void ProcessFace(
            BrepFace face,
            int i,
            double bboxBottomZ,
            double bboxTopZ,
            double bboxHeight,
            System.Collections.Concurrent.ConcurrentBag<FaceAnalysisResult> faceResultsBag)
        {
            if (face == null || !face.IsValid) return;

            try
            {
                var result = CalculateFaceArea(face, i);
                if (result.Area <= MIN_AREA_THRESHOLD) return;

                var orientation = AnalyzeFaceOrientation(face, i);
                result.AverageNormalZ = orientation.AverageNormalZ;
                result.CenterZ = orientation.CenterZ;

                result.Classification = ClassifyFace(orientation, bboxBottomZ, bboxTopZ, bboxHeight);
                result.ClassificationReason = BuildClassificationReason(
                    orientation, result.Classification, bboxBottomZ, bboxTopZ, bboxHeight);

                faceResultsBag.Add(result);
            }
            catch (Exception)
            {
            }
        }

        
        
        
        /// <summary>
        /// Prefers the exact trimmed area of a one-face duplicate. If that fails or is not
        /// positive, it scales the untrimmed underlying surface area by the ratio of the face's
        /// parameter domains to the surface's, which does not account for trims. For example,
        /// surface area 40, face U domain of length 5 against a surface U domain of 10, and full V
        /// give 40 × 0.5 × 1 = 20. If both fail, the method is "Failed".
        /// </summary>
        private static FaceAnalysisResult CalculateFaceArea(BrepFace face, int faceIndex)
        {
            var result = new FaceAnalysisResult
            {
                FaceIndex = faceIndex
            };

            
            
            
            // duplicateMeshes false copies the face geometry without its render meshes.
            var faceBrep = face.DuplicateFace(duplicateMeshes: false);
            if (faceBrep != null)
            {
                try
                {
                    var massProps = AreaMassProperties.Compute(faceBrep);
                    if (massProps != null && massProps.Area > 0)
                    {
                        result.Area = massProps.Area;
                        result.AreaCalculationMethod = "DuplicateFace";
                        return result;
                    }
                }
                finally
                {
                    // The duplicate is disposed in the finally block, also on the early return
                    // that follows a successful area.
                    faceBrep.Dispose();
                }
            }

            
            try
            {
                var surface = face.UnderlyingSurface();
                if (surface != null)
                {
                    var surfaceProps = AreaMassProperties.Compute(surface);
                    if (surfaceProps != null && surfaceProps.Area > 0)
                    {
                        var faceDomainU = face.Domain(0);
                        var faceDomainV = face.Domain(1);
                        var surfaceDomainU = surface.Domain(0);
                        var surfaceDomainV = surface.Domain(1);

                        if (surfaceDomainU.Length > 0 && surfaceDomainV.Length > 0)
                        {
                            double uScale = faceDomainU.Length / surfaceDomainU.Length;
                            double vScale = faceDomainV.Length / surfaceDomainV.Length;
                            double scaledArea = surfaceProps.Area * uScale * vScale;

                            result.Area = scaledArea;
                            result.AreaCalculationMethod = "DomainRatio";
                            return result;
                        }
                    }
                }
            }
            catch { /* Domain approach failed */ }
            
            result.AreaCalculationMethod = "Failed";
            return result;
        }

        
        
        
        /// <summary>
        /// Planar faces use one sample at the domain midpoint. Other faces average unit normals
        /// over a 3 x 3 grid of parameter points and skip points whose closest-point check moves
        /// them. If no grid point survives, the midpoint is used as a last resort. If that also
        /// fails, the default struct is returned, which is not horizontal.
        /// </summary>
        private static OrientationAnalysis AnalyzeFaceOrientation(BrepFace face, int faceIndex)
        {
            var analysis = new OrientationAnalysis();
            
            
            // A planar face has the same normal everywhere, and a horizontal one the same Z, so
            // one midpoint sample decides its class.
            if (face.IsPlanar())
            {
                try
                {
                    var domainU = face.Domain(0);
                    var domainV = face.Domain(1);
                    double u = domainU.Mid;
                    double v = domainV.Mid;
                    
                    var point = face.PointAt(u, v);
                    var normal = face.NormalAt(u, v);

                    
                    // An invalid or near-zero normal falls through to the grid sampling below
                    // instead of returning.
                    if (normal.IsValid && normal.Length > 0.001)
                    {
                        normal.Unitize();
                        analysis.AverageNormalZ = normal.Z;
                        analysis.CenterZ = point.Z;
                        analysis.ValidSamples = 1;

                        double absNormalZ = Math.Abs(analysis.AverageNormalZ);
                        analysis.IsStrictlyHorizontal = absNormalZ > STRICT_HORIZONTAL_THRESHOLD;
                        analysis.IsHorizontal = absNormalZ > HORIZONTAL_NORMAL_THRESHOLD;
                        analysis.NormalPointsUp = analysis.AverageNormalZ > 0;
                        return analysis;
                    }
                }
                catch { /* Single-sample normal failed */ }
            }

            
            
            double sumNormalZ = 0, sumCenterZ = 0;
            int validSamples = 0;
            var sampleErrors = new List<string>();

            for (int uIdx = 0; uIdx < SAMPLE_GRID_SIZE; uIdx++)
            {
                for (int vIdx = 0; vIdx < SAMPLE_GRID_SIZE; vIdx++)
                {
                    try
                    {
                        double u = (uIdx + 0.5) / SAMPLE_GRID_SIZE;
                        double v = (vIdx + 0.5) / SAMPLE_GRID_SIZE;
                        
                        
                        var domainU = face.Domain(0);
                        var domainV = face.Domain(1);
                        double paramU = domainU.ParameterAt(u);
                        double paramV = domainV.ParameterAt(v);
                        
                        
                        double closestU, closestV;
                        face.ClosestPoint(face.PointAt(paramU, paramV), out closestU, out closestV);
                        // The sample is skipped when the closest-point parameters differ from the
                        // sampled ones by more than 0.01 in parameter space. This distance is
                        // absolute, so it does not scale with the size of the domain.
                        double uvDistance = Math.Sqrt(Math.Pow(closestU - paramU, 2) + Math.Pow(closestV - paramV, 2));
                        
                        if (uvDistance > 0.01)
                        {
                            sampleErrors.Add($"[{uIdx},{vIdx}]: Outside trimmed region (UV distance={uvDistance:F4})");
                            continue;
                        }
                        
                        
                        var point = face.PointAt(paramU, paramV);
                        var normal = face.NormalAt(paramU, paramV);
                        
                        if (!normal.IsValid || normal.Length < 0.001)
                        {
                            sampleErrors.Add($"[{uIdx},{vIdx}]: Invalid normal");
                            continue;
                        }
                        
                        normal.Unitize();
                        sumNormalZ += normal.Z;
                        sumCenterZ += point.Z;
                        validSamples++;
                    }
                    catch (Exception ex)
                    {
                        sampleErrors.Add($"[{uIdx},{vIdx}]: {ex.Message}");
                    }
                }
            }

            // Last resort when every grid sample was rejected or threw: the domain midpoint, as in
            // the planar case.
            if (validSamples == 0)
            {
                
                
                
                
                
                
                try
                {
                    var domainU = face.Domain(0);
                    var domainV = face.Domain(1);
                    double u = domainU.Mid;
                    double v = domainV.Mid;
                    
                    var point = face.PointAt(u, v);
                    var normal = face.NormalAt(u, v);
                    
                    if (normal.IsValid && normal.Length > 0.001)
                    {
                        normal.Unitize();
                        analysis.AverageNormalZ = normal.Z;
                        analysis.CenterZ = point.Z;
                        analysis.ValidSamples = 1; 
                        
                        double absNormalZ = Math.Abs(analysis.AverageNormalZ);
                        analysis.IsStrictlyHorizontal = absNormalZ > STRICT_HORIZONTAL_THRESHOLD;
                        analysis.IsHorizontal = absNormalZ > HORIZONTAL_NORMAL_THRESHOLD;
                        analysis.NormalPointsUp = analysis.AverageNormalZ > 0;
                        return analysis;
                    }
                }
                catch (Exception ex) 
                {
                    
                }
                
                return analysis; 
            }

            // For example, 6 valid samples with normal Z values summing to 5.88 average 0.98,
            // which is horizontal but not strictly horizontal.
            analysis.AverageNormalZ = sumNormalZ / validSamples;
            analysis.CenterZ = sumCenterZ / validSamples;
            analysis.ValidSamples = validSamples;

            
            double normalZMagnitude = Math.Abs(analysis.AverageNormalZ);
            analysis.IsStrictlyHorizontal = normalZMagnitude > STRICT_HORIZONTAL_THRESHOLD;
            analysis.IsHorizontal = normalZMagnitude > HORIZONTAL_NORMAL_THRESHOLD;
            analysis.NormalPointsUp = analysis.AverageNormalZ > 0;

            return analysis;
        }

        
        
        
        /// <summary>
        /// A non-horizontal face is facade. In a zero-height box, a horizontal face is roof when
        /// its normal points up and floor otherwise. In any other box, the relative height decides:
        /// below 0.3 is floor and above 0.7 is roof, whatever the normal; in the middle band a
        /// downward normal gives soffit and an upward one floor. For example, in a box from 0 to
        /// 10, a centre at 5 facing down is soffit, while a centre at 9 facing down is roof.
        /// </summary>
        private static FaceClassification ClassifyFace(OrientationAnalysis analysis, double bboxBottomZ, double bboxTopZ, double bboxHeight)
        {
            
            if (!analysis.IsHorizontal)
            {
                return FaceClassification.Facade;
            }

            
            
            
            
            if (bboxHeight <= MIN_AREA_THRESHOLD)
            {
                return analysis.NormalPointsUp ? FaceClassification.Roof : FaceClassification.Floor;
            }

            
            // Relative position of the face centre inside the box height: 0 at the bottom, 1 at
            // the top.
            double relativePosition = (analysis.CenterZ - bboxBottomZ) / bboxHeight;
            
            
            
            
            
            
            
            
            
            
            
            
            
            
            
            
            
            
            
            

            if (relativePosition < BBOX_BOTTOM_THRESHOLD)
            {
                
                return FaceClassification.Floor;
            }
            
            if (relativePosition > BBOX_TOP_THRESHOLD)
            {
                
                
                
                
                
                return FaceClassification.Roof;
            }

            
            
            
            
            
            
            
            
            if (!analysis.NormalPointsUp)
            {
                return FaceClassification.Soffit;
            }
            
            
            
            return FaceClassification.Floor;
        }

        
        
        
        /// <summary>
        /// Builds the debug text for a face by following the same branch order and thresholds as
        /// ClassifyFace, so a change to one needs the same change in the other. A typical result is
        /// "Horizontal Middle zone (relPos=0.50, centerZ=5.00, normal Down)".
        /// </summary>
        private static string BuildClassificationReason(
            OrientationAnalysis analysis,
            FaceClassification classification,
            double bboxBottomZ,
            double bboxTopZ,
            double bboxHeight)
        {
            if (!analysis.IsHorizontal)
            {
                return $"Non-horizontal (absNormalZ={Math.Abs(analysis.AverageNormalZ):F3} < {HORIZONTAL_NORMAL_THRESHOLD:F3})";
            }

            if (bboxHeight <= MIN_AREA_THRESHOLD)
            {
                string orient = analysis.NormalPointsUp ? "Up" : "Down";
                return $"Horizontal no-height (normal {orient})";
            }

            double relativePosition = (analysis.CenterZ - bboxBottomZ) / bboxHeight;
            string normalDirection = analysis.NormalPointsUp ? "Up" : "Down";
            
            string zone;
            if (relativePosition < BBOX_BOTTOM_THRESHOLD)
            {
                zone = "Bottom zone";
            }
            else if (relativePosition > BBOX_TOP_THRESHOLD)
            {
                zone = "Top zone";
            }
            else
            {
                zone = "Middle zone";
            }

            return $"Horizontal {zone} (relPos={relativePosition:F2}, centerZ={analysis.CenterZ:F2}, normal {normalDirection})";
        }

        
        
        
        private static void ValidateAreaBreakdown(
            double floorArea,
            double roofArea,
            double facadeArea,
            BoundingBox bbox,
            double bboxHeight,
            int processedFaceCount)
        {
            
            double totalArea = floorArea + roofArea + facadeArea;
            
            if (totalArea <= MIN_AREA_THRESHOLD)
            {
                
                return;
            }

            
            bool hasFloorArea = floorArea > MIN_AREA_THRESHOLD;
            bool hasRoofArea = roofArea > MIN_AREA_THRESHOLD;
            
            if (!hasFloorArea && !hasRoofArea && bboxHeight > MIN_AREA_THRESHOLD)
            {
                
                
            }
        }

        
        
        
        /// <summary>
        /// Classifies a whole surface as a single piece using its untrimmed area, from the average
        /// of 9 sampled normals and points. If no sample succeeds, nothing is written apart from
        /// the geometry type. A flat horizontal surface has zero box height and goes by normal
        /// direction: up is roof, down is floor. With height, the bottom band is floor, the top
        /// band is roof, and the middle band is floor whichever way the normal points.
        /// </summary>
        private static void ComputeSurfaceAreas(Surface surface, AreaBreakdown breakdown)
        {
            if (surface == null) return;

            breakdown.GeometryType = AreaGeometryType.Surface;

            try
            {
                var fastProps = AreaMassProperties.Compute(surface);
                if (fastProps == null || fastProps.Area <= MIN_AREA_THRESHOLD)
                    return;

                var bbox = surface.GetBoundingBox(false);
                if (!bbox.IsValid) return;

                double bboxBottomZ = bbox.Min.Z;
                double bboxTopZ = bbox.Max.Z;
                double bboxHeight = bboxTopZ - bboxBottomZ;

                double sumNormalZ = 0;
                double sumCenterZ = 0;
                int validSamples = 0;

                for (int u = 0; u < SAMPLE_GRID_SIZE; u++)
                {
                    for (int v = 0; v < SAMPLE_GRID_SIZE; v++)
                    {
                        try
                        {
                            double parametricU = (u + 0.5) / SAMPLE_GRID_SIZE;
                            double parametricV = (v + 0.5) / SAMPLE_GRID_SIZE;
                            var domainU = surface.Domain(0);
                            var domainV = surface.Domain(1);
                            double paramU = domainU.ParameterAt(parametricU);
                            double paramV = domainV.ParameterAt(parametricV);

                            var point = surface.PointAt(paramU, paramV);
                            var normal = surface.NormalAt(paramU, paramV);
                            normal.Unitize();

                            sumNormalZ += normal.Z;
                            sumCenterZ += point.Z;
                            validSamples++;
                        }
                        catch { /* Skip invalid sample */ }
                    }
                }

                if (validSamples == 0) return;

                double avgNormalZ = sumNormalZ / validSamples;
                double absNormalZ = Math.Abs(avgNormalZ);
                double avgCenterZ = sumCenterZ / validSamples;

                // For example, an average normal Z of 0.5 fails the 0.966 test, so the whole area
                // becomes facade.
                if (absNormalZ > HORIZONTAL_NORMAL_THRESHOLD)
                {
                    if (bboxHeight > MIN_AREA_THRESHOLD)
                    {
                        double relativeZ = (avgCenterZ - bboxBottomZ) / bboxHeight;
                        if (relativeZ < BBOX_BOTTOM_THRESHOLD)
                        {
                            breakdown.FloorArea = fastProps.Area;
                        }
                        else if (relativeZ > BBOX_TOP_THRESHOLD)
                        {
                            breakdown.RoofArea = fastProps.Area;
                        }
                        else
                        {
                            if (avgNormalZ > 0)
                                breakdown.FloorArea = fastProps.Area;
                            else
                                breakdown.FloorArea = fastProps.Area;
                        }
                    }
                    else
                    {
                        if (avgNormalZ > 0)
                            breakdown.RoofArea = fastProps.Area;
                        else
                            breakdown.FloorArea = fastProps.Area;
                    }
                }
                else
                {
                    breakdown.FacadeArea = fastProps.Area;
                }
            }
            catch (Exception)
            {
            }
        }

        
        
        
        /// <summary>
        /// Classifies each mesh face by its face normal and centre height, like the surface case:
        /// bottom band floor, top band roof, middle band floor, and a flat box split by normal
        /// direction. There is no soffit class here. When the mesh has no face normals, they are
        /// computed on the mesh passed in, so the caller's mesh is modified.
        /// </summary>
        private static void ComputeMeshAreas(Mesh mesh, AreaBreakdown breakdown)
        {
            if (mesh == null || mesh.Faces.Count == 0) return;

            breakdown.GeometryType = AreaGeometryType.ClosedSolid;

            try
            {
                if (mesh.IsClosed)
                {
                    try
                    {
                        var volProps = VolumeMassProperties.Compute(mesh);
                        if (volProps != null && volProps.Volume > 0)
                        {
                            breakdown.Volume = volProps.Volume;
                        }
                    }
                    catch { /* Volume computation failed */ }
                }

                
                if (mesh.FaceNormals.Count == 0)
                {
                    mesh.FaceNormals.ComputeFaceNormals();
                }

                double floorArea = 0;
                double roofArea = 0;
                double facadeArea = 0;

                var bbox = mesh.GetBoundingBox(false);
                // An invalid box leads to height 0, which sends horizontal faces down the
                // normal-direction branch.
                double bboxBottomZ = bbox.IsValid ? bbox.Min.Z : double.MinValue;
                double bboxTopZ = bbox.IsValid ? bbox.Max.Z : double.MaxValue;
                double bboxHeight = bbox.IsValid ? (bboxTopZ - bboxBottomZ) : 0;

                
                double localFloorArea = 0, localRoofArea = 0, localFacadeArea = 0;
                object lockObj = new object();

                var meshFaces = mesh.Faces;
                // Partitioner.Create splits the face indices into ranges. Each range adds up its
                // own totals without locking and merges them once under lockObj, so the shared
                // totals are written once per range rather than once per face.
                System.Threading.Tasks.Parallel.ForEach(System.Collections.Concurrent.Partitioner.Create(0, meshFaces.Count), range =>
                {
                    double threadFloorArea = 0;
                    double threadRoofArea = 0;
                    double threadFacadeArea = 0;

                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        var face = meshFaces[i];
                        if (face.IsValid())
                        {
                            try
                            {
                                var normal = mesh.FaceNormals[i];
                                normal.Unitize();
                                double normalZ = normal.Z;

                                double faceArea = CalculateMeshFaceArea(mesh, face);
                                if (faceArea <= MIN_AREA_THRESHOLD) continue;

                                double faceCenterZ = CalculateMeshFaceCenterZ(mesh, face);

                                bool isHorizontal = Math.Abs(normalZ) > HORIZONTAL_NORMAL_THRESHOLD;

                                if (isHorizontal)
                                {
                                    if (bboxHeight > MIN_AREA_THRESHOLD)
                                    {
                                        double relativePosition = (faceCenterZ - bboxBottomZ) / bboxHeight;
                                        if (relativePosition < BBOX_BOTTOM_THRESHOLD)
                                        {
                                            threadFloorArea += faceArea;
                                        }
                                        else if (relativePosition > BBOX_TOP_THRESHOLD)
                                        {
                                            threadRoofArea += faceArea;
                                        }
                                        else
                                        {
                                            if (normalZ > 0)
                                            {
                                                threadFloorArea += faceArea;
                                            }
                                            else
                                            {
                                                threadFloorArea += faceArea;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (normalZ > 0)
                                        {
                                            threadRoofArea += faceArea;
                                        }
                                        else
                                        {
                                            threadFloorArea += faceArea;
                                        }
                                    }
                                }
                                else
                                {
                                    threadFacadeArea += faceArea;
                                }
                            }
                            catch { /* Individual mesh face error */ }
                        }
                    }

                    lock (lockObj)
                    {
                        localFloorArea += threadFloorArea;
                        localRoofArea += threadRoofArea;
                        localFacadeArea += threadFacadeArea;
                    }
                });

                floorArea = localFloorArea;
                roofArea = localRoofArea;
                facadeArea = localFacadeArea;

                breakdown.FloorArea = floorArea;
                breakdown.RoofArea = roofArea;
                breakdown.FacadeArea = facadeArea;
            }
            catch (Exception)
            {
            }
        }

        
        
        
        /// <summary>
        /// A triangle's area is half the length of the cross product of its two edges. A quad is
        /// split along the A–C diagonal into triangles ABC and ACD. For example, the unit square
        /// (0,0), (1,0), (1,1), (0,1) gives 0.5 + 0.5 = 1.
        /// </summary>
        private static double CalculateMeshFaceArea(Mesh mesh, MeshFace face)
        {
            var a = mesh.Vertices[face.A];
            var b = mesh.Vertices[face.B];
            var c = mesh.Vertices[face.C];

            if (face.IsTriangle)
            {
                var ab = b - a;
                var ac = c - a;
                double cross = 0.5;
                return cross * Vector3d.CrossProduct(ab, ac).Length;
            }
            else
            {
                var d = mesh.Vertices[face.D];
                
                var ab = b - a;
                var ac = c - a;
                double tri1Area = 0.5 * Vector3d.CrossProduct(ab, ac).Length;

                var ac2 = c - a;
                var ad = d - a;
                double tri2Area = 0.5 * Vector3d.CrossProduct(ac2, ad).Length;

                return tri1Area + tri2Area;
            }
        }

        
        
        
        /// <summary>
        /// The face centre height is the plain mean of its 3 or 4 vertex Z values.
        /// </summary>
        private static double CalculateMeshFaceCenterZ(Mesh mesh, MeshFace face)
        {
            var a = mesh.Vertices[face.A];
            var b = mesh.Vertices[face.B];
            var c = mesh.Vertices[face.C];

            if (face.IsTriangle)
            {
                return (a.Z + b.Z + c.Z) / 3.0;
            }
            else
            {
                var d = mesh.Vertices[face.D];
                return (a.Z + b.Z + c.Z + d.Z) / 4.0;
            }
        }

        
        
        
            /// <summary>
            /// Plain total area without classification. It returns null for null geometry,
            /// unsupported types, open or non-planar curves, failures, and instances whose summed
            /// area is zero. Brep is matched before Surface, so breps use GetArea. Block instances
            /// recurse through this same method, and each nested level reads RhinoDoc.ActiveDoc.
            /// </summary>
            public static double? ComputeArea(GeometryBase geometry)
        {
            if (geometry == null) return null;

            try
            {
                switch (geometry)
                {
                    case Brep b:
                        return b.GetArea();

                    case Surface s:
                        return AreaMassProperties.Compute(s)?.Area;

                    case Mesh m:
                        return AreaMassProperties.Compute(m)?.Area;

                    case Curve c:
                        // Open or non-planar curves enclose no area.
                        if (!c.IsClosed || !c.IsPlanar()) return null;
                        return AreaMassProperties.Compute(c)?.Area;

                    case InstanceReferenceGeometry instanceRef:
                        // Sum the areas of the definition's objects, each transformed by the
                        // reference's transform. Uses RhinoDoc.ActiveDoc because this
                        // signature has no doc parameter.
                        var idef = RhinoDoc.ActiveDoc?.InstanceDefinitions.FindId(instanceRef.ParentIdefId);
                        if (idef == null) return null;
                        double instanceTotal = 0.0;
                        var defObjs = idef.GetObjects();
                        var xform = instanceRef.Xform;
                        foreach (var defObj in defObjs)
                        {
                            if (defObj?.Geometry == null) continue;
                            var dup = defObj.Geometry.Duplicate();
                            dup.Transform(xform);
                            // Each duplicated child is transformed before its area is measured, so
                            // scaling in the block transform scales the area. The duplicate is
                            // disposed after use.
                            instanceTotal += ComputeArea(dup) ?? 0.0;
                            dup.Dispose();
                        }
                        return instanceTotal > 0.0 ? instanceTotal : null;
                }
            }
            catch
            {
                // Area computation can throw — surface as null.
            }
            return null;
        }

        /// <summary>
        /// Adds the floor, facade and roof areas of each transformed definition object, found
        /// through the given doc, to the breakdown. Volume, face counts and geometry type are not
        /// carried over from the children. Each child passes through ComputeDetailedArea, so nested
        /// blocks recurse and every child records its own timing under Guid.Empty.
        /// </summary>
        private static void ComputeInstanceRefAreas(InstanceReferenceGeometry instanceRef, RhinoDoc doc, AreaBreakdown breakdown, double tolerance)
        {
            if (instanceRef == null || doc == null) return;

            try
            {
                var idef = doc.InstanceDefinitions.FindId(instanceRef.ParentIdefId);
                if (idef == null) return;

                var xform = instanceRef.Xform;
                var objs = idef.GetObjects();
                foreach (var obj in objs)
                {
                    if (obj == null || obj.Geometry == null) continue;

                    var dup = obj.Geometry.Duplicate();
                    dup.Transform(xform);

                    var childBreakdown = ComputeDetailedArea(dup, doc, Guid.Empty, tolerance);
                    breakdown.FloorArea += childBreakdown.FloorArea;
                    breakdown.FacadeArea += childBreakdown.FacadeArea;
                    breakdown.RoofArea += childBreakdown.RoofArea;

                    dup.Dispose();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A closed planar curve contributes its enclosed area as one floor face, when that area
        /// exceeds 0.0001, together with its perimeter. An open curve gives only its perimeter. A
        /// closed non-planar curve sets only the geometry type.
        /// </summary>
        private static void ComputeCurveAreas(Curve curve, AreaBreakdown breakdown)
        {
            if (curve == null) return;

            try
            {
                breakdown.GeometryType = AreaGeometryType.Curve;

                if (curve.IsClosed && curve.IsPlanar())
                {
                    var curveProps = AreaMassProperties.Compute(curve);
                    if (curveProps != null)
                    {
                        if (curveProps.Area > MIN_AREA_THRESHOLD)
                        {
                            breakdown.FloorArea = curveProps.Area;
                            breakdown.FloorFaceCount = 1;
                        }
                        breakdown.Perimeter = curve.GetLength();
                    }
                }
                else if (!curve.IsClosed)
                {
                    breakdown.Perimeter = curve.GetLength();
                }
            }
            catch (Exception)
            {
            }
        }

        
        
        
        /// <summary>
        /// Area scales with the square of the length factor. For example, millimetres to metres is
        /// 0.001, giving a factor of 1e-6, so 2,500,000 mm² becomes 2.5 m². Only the fields listed
        /// here are copied: volume, perimeter, face counts and method labels are not carried into
        /// the result. A null input returns a new empty breakdown.
        /// </summary>
        public static AreaBreakdown ConvertToSquareMeters(AreaBreakdown breakdown, UnitSystem docUnitSystem)
        {
            if (breakdown == null) return new AreaBreakdown();

            double scaleFactor = RhinoMath.UnitScale(docUnitSystem, UnitSystem.Meters);
            double areaFactor = scaleFactor * scaleFactor;

            return new AreaBreakdown
            {
                FloorArea = breakdown.FloorArea * areaFactor,
                RoofArea = breakdown.RoofArea * areaFactor,
                FacadeArea = breakdown.FacadeArea * areaFactor,
                LevelCount = breakdown.LevelCount,
                ClusterId = breakdown.ClusterId,
                ContextWeight = breakdown.ContextWeight,
                SpaceId = breakdown.SpaceId,
                SemanticType = breakdown.SemanticType,
                ErrorMessage = breakdown.ErrorMessage
            };
        }

        
        
        
        /// <summary>
        /// Same as the metre conversion but to feet. Metres to feet is about 3.28084, giving an
        /// area factor of about 10.764, so 10 m² becomes about 107.6 ft². The same fields are
        /// copied.
        /// </summary>
        public static AreaBreakdown ConvertToSquareFeet(AreaBreakdown breakdown, UnitSystem docUnitSystem)
        {
            if (breakdown == null) return new AreaBreakdown();

            double scaleFactor = RhinoMath.UnitScale(docUnitSystem, UnitSystem.Feet);
            double areaFactor = scaleFactor * scaleFactor;

            return new AreaBreakdown
            {
                FloorArea = breakdown.FloorArea * areaFactor,
                RoofArea = breakdown.RoofArea * areaFactor,
                FacadeArea = breakdown.FacadeArea * areaFactor,
                LevelCount = breakdown.LevelCount,
                ClusterId = breakdown.ClusterId,
                ContextWeight = breakdown.ContextWeight,
                SpaceId = breakdown.SpaceId,
                SemanticType = breakdown.SemanticType,
                ErrorMessage = breakdown.ErrorMessage
            };
        }
    }
}
