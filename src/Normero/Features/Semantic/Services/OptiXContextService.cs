/*
 * Computes per-object context features (surrounding height, largest downward drop, visibility
 * score and ray counts) by casting one fixed set of sphere directions from each object's centroid
 * through the native OptiX wrapper. When the GPU path can't run, it falls back to an estimate
 * built from nearby centroids. ComputeContextFeatures needs the geometry uploaded beforehand
 * through OptiXSceneManager, whose upload methods set IsSceneUploaded, and it initializes the
 * OptiX lifecycle manager on demand. Successful results go into a process-wide cache keyed by
 * object id and onto each SceneObjectRecord, while placeholder results are only returned.
 * UpdateFeaturesForObjects reruns the same path on a subset, and GetCachedFeatures and ClearCache
 * read and reset the shared cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Core;
using Normero.Features.Semantic.Interop;

namespace Normero.Features.Semantic.Services
{
    /// <summary>
    /// OptiX-based context feature computation service.
    /// Replaces the N² RhinoCommon ray casting with GPU-accelerated ray tracing.
    /// </summary>
    public class OptiXContextService
    {
        /// <summary>
        /// Lazily created single instance, built on the first read of Instance.
        /// </summary>
        private static OptiXContextService _instance;
        /// <summary>
        /// Guards only the creation of _instance, not the feature cache.
        /// </summary>
        private static readonly object _lock = new object();
        
        public static OptiXContextService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        // The second null check stops two threads that both passed the outer check
                        // from each constructing an instance; the outer check avoids taking the
                        // lock once the instance exists.
                        if (_instance == null)
                        {
                            _instance = new OptiXContextService();
                        }
                    }
                }
                return _instance;
            }
        }
        
        // Cache for computed context features
        private Dictionary<Guid, OptiXFeatures> _cachedFeatures = new Dictionary<Guid, OptiXFeatures>();
        private string _sceneVersionHash = null;
        
        /// <summary>
        /// Private so that Instance is the only way to obtain the service.
        /// </summary>
        private OptiXContextService()
        {
        }
        
        /// <summary>
        /// Computes context features for the entire scene using OptiX GPU ray tracing.
        /// </summary>
        /// <param name="objects">Scene objects dictionary</param>
        /// <param name="raysPerObject">Number of rays per object (default: 16)</param>
        /// <returns>Dictionary mapping ObjectId to OptiXFeatures</returns>
        public Dictionary<Guid, OptiXFeatures> ComputeContextFeatures(
            Dictionary<Guid, SceneObjectRecord> objects,
            int raysPerObject = 16)
        {
            // This runs before the try block, so a null dictionary throws to the caller instead of
            // falling back to placeholder features.
            PanelLogger.LogInfo($"OptiXContextService: Computing context features for {objects.Count} objects ({raysPerObject} rays each)");
            
            // Check if scene is uploaded (uploaded once via explicit command)
            if (!OptiXSceneManager.Instance.IsSceneUploaded)
            {
                // This check comes before the empty-input check, so an empty dictionary with no
                // uploaded scene returns an empty placeholder result.
                PanelLogger.LogWarn("OptiXContextService: Scene not uploaded to GPU - using placeholder features");
                return ComputePlaceholderFeatures(objects);
            }
            
            var results = new Dictionary<Guid, OptiXFeatures>();
            
            if (objects.Count == 0)
            {
                return results;
            }
            
            try
            {
                // Ensure OptiX is initialized (cheap check)
                var optixManager = OptiXLifecycleManager.Instance;
                if (!optixManager.IsInitialized)
                {
                    // Initialization is attempted only when the manager reports it is not yet
                    // initialized; a failed attempt falls back without throwing.
                    if (!optixManager.Initialize())
                    {
                        PanelLogger.LogWarn($"OptiXContextService: OptiX initialization failed: {optixManager.LastError}, using placeholder features");
                        return ComputePlaceholderFeatures(objects);
                    }
                }
                
                // ================================================================
                // Batch compute neighborhood heights (single GPU call)
                // ================================================================
                var positions = new OptiXNative.Float3[objects.Count];
                // Snapshot of the keys that fixes the index order: index i in positions,
                // hitDistances and the feature loop below always refers to objectIds[i].
                var objectIds = new List<Guid>(objects.Keys);
                
                for (int i = 0; i < objects.Count; i++)
                {
                    var obj = objects[objectIds[i]];
                    positions[i] = new OptiXNative.Float3
                    {
                        x = (float)obj.Centroid.X,
                        y = (float)obj.Centroid.Y,
                        z = (float)obj.Centroid.Z
                    };
                }
                
                // Compute neighborhood heights in one GPU call
                var neighborhoodHeights = new float[objects.Count];
                // The search radius here is 100 and the call's status decides whether the GPU path
                // continues; any non-success code falls back to placeholder features for every
                // object.
                int result = OptiXWrapper.GetNeighborhoodHeights(positions, 100.0f, neighborhoodHeights);
                
                if (result != OptiXException.OPTIX_SUCCESS)
                {
                    string errorMsg = OptiXException.FromResult(result).Message;
                    PanelLogger.LogWarn($"OptiXContextService: Neighborhood height computation failed ({errorMsg}), using placeholder features");
                    return ComputePlaceholderFeatures(objects);
                }
                
                // ================================================================
                // Limited ray casting for occlusion sampling
                // ================================================================
                var directions = GenerateSphereDirections(raysPerObject);
                // Despite the name, this holds direction vectors: the raysPerObject directions are
                // tiled once per object so slot i * raysPerObject + j is direction j for object i,
                // e.g. 3 objects with 16 rays give 48 entries.
                var repeatedPositions = new OptiXNative.Float3[objects.Count * raysPerObject];
                
                // Repeat directions for each object
                for (int i = 0; i < objects.Count; i++)
                {
                    for (int j = 0; j < raysPerObject; j++)
                    {
                        repeatedPositions[i * raysPerObject + j] = directions[j];
                    }
                }
                
                // Single batch ray cast for all objects
                var hitDistances = new float[objects.Count * raysPerObject];
                // One origin per object plus the tiled directions and a maximum distance of 100;
                // hitDistances is filled with one value per ray in the same i * raysPerObject + j
                // layout.
                result = OptiXWrapper.ContextRayCast(positions, repeatedPositions, raysPerObject, 100.0f, hitDistances);
                
                if (result != OptiXException.OPTIX_SUCCESS)
                {
                    string errorMsg = OptiXException.FromResult(result).Message;
                    PanelLogger.LogWarn($"OptiXContextService: Context ray cast failed ({errorMsg}), using placeholder features");
                    return ComputePlaceholderFeatures(objects);
                }
                
                // ================================================================
                // Compute occlusion factor from ray casting
                // ================================================================
                for (int i = 0; i < objects.Count; i++)
                {
                    var objId = objectIds[i];
                    var obj = objects[objId];
                    
                    // Seeding with the centroid height makes the object itself one sample, which
                    // the +1 divisor below accounts for.
                    double averageHeight = obj.Centroid.Z;
                    double maxDrop = 0;
                    int occludedCount = 0;
                    
                    // Find min/max hits from ray casting
                    for (int j = 0; j < raysPerObject; j++)
                    {
                        int rayIdx = i * raysPerObject + j;
                        float hitDist = hitDistances[rayIdx];
                        
                        // A negative distance is treated as a miss and skipped; a distance of zero
                        // counts as a hit at the centroid.
                        if (hitDist >= 0)
                        {
                            // Hit detected - compute hit position
                            var hitPoint = new Point3d(
                                obj.Centroid.X + directions[j].x * hitDist,
                                obj.Centroid.Y + directions[j].y * hitDist,
                                obj.Centroid.Z + directions[j].z * hitDist);
                            averageHeight += hitPoint.Z;
                            occludedCount++;
                            
                            // Track max drop from neighbors
                            double drop = obj.Centroid.Z - hitPoint.Z;
                            if (drop > maxDrop)
                                maxDrop = drop;
                        }
                    }
                    
                    // Compute visibility score
                    if (occludedCount > 0)
                    {
                        // Example: centroid Z 10 with hits at Z 12 and 8 gives (10 + 12 + 8) / 3 =
                        // 10; with no hits the value stays at the centroid height.
                        averageHeight /= (occludedCount + 1); // +1 for the object itself
                    }
                    
                    // Example: 4 hits out of 16 rays gives 1 - 4 / 16 = 0.75, and no hits gives
                    // 1.0.
                    double visibilityScore = 1.0 - ((double)occludedCount / raysPerObject);
                    
                    results[objId] = new OptiXFeatures
                    {
                        AverageSurroundingHeight = averageHeight,
                        MaxDrop = maxDrop,
                        VisibilityScore = visibilityScore,
                        OccludedRayCount = occludedCount,
                        TotalRayCount = raysPerObject
                    };
                }
                
                // Update cache
                foreach (var kvp in results)
                {
                    // Only ids computed in this call are overwritten; cached entries for other
                    // objects are kept.
                    _cachedFeatures[kvp.Key] = kvp.Value;
                }
                
                // Update individual object records
                foreach (var kvp in results)
                {
                    // Mutates the caller's records, so anyone holding these SceneObjectRecord
                    // instances sees the new features.
                    if (objects.TryGetValue(kvp.Key, out var obj))
                    {
                        obj.OptiXFeatures = kvp.Value;
                    }
                }
                
                PanelLogger.LogInfo($"OptiXContextService: Successfully computed features for {results.Count} objects");
                return results;
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown from the native wrapper, ends here; neither
                // the cache nor the records are updated on this path.
                PanelLogger.LogError($"OptiXContextService: Error computing features: {ex.Message}");
                return ComputePlaceholderFeatures(objects);
            }
        }
        
        /// <summary>
        /// Builds count unit vectors along a spiral: y steps evenly from 1 down to -1, radius is
        /// the ring radius at that height, and the angle around the axis grows by the golden angle
        /// each step. Example with count 16: i = 0 gives (0, 1, 0), i = 1 gives y = 1 - 2/15 ≈
        /// 0.867, and i = 15 gives (0, -1, 0).
        /// </summary>
        private OptiXNative.Float3[] GenerateSphereDirections(int count)
        {
            var directions = new OptiXNative.Float3[count];
            
            // Golden angle spiral for uniform sphere distribution
            double goldenAngle = Math.PI * (3.0 - Math.Sqrt(5.0));
            
            for (int i = 0; i < count; i++)
            {
                double y = 1.0 - (2.0 * i) / (count - 1);
                double radius = Math.Sqrt(1.0 - y * y);
                // The golden angle π(3 - √5) ≈ 2.39996 radians keeps consecutive points from
                // lining up in the same direction around the axis.
                double theta = goldenAngle * i;
                
                double x = Math.Cos(theta) * radius;
                double z = Math.Sin(theta) * radius;
                
                // Normalize
                double length = Math.Sqrt(x * x + y * y + z * z);
                // Since x² + z² equals radius² = 1 - y², each point already has length 1; this
                // step only removes rounding error, and the guard avoids dividing by zero.
                if (length > 0)
                {
                    x /= length;
                    y /= length;
                    z /= length;
                }
                
                directions[i] = new OptiXNative.Float3 { x = (float)x, y = (float)y, z = (float)z };
            }
            
            return directions;
        }
        
        /// <summary>
        /// Fallback used whenever the GPU path can't run; results are keyed by each record's
        /// ObjectId, and every object scans all others, so the work grows with the square of the
        /// object count.
        /// </summary>
        private Dictionary<Guid, OptiXFeatures> ComputePlaceholderFeatures(
            Dictionary<Guid, SceneObjectRecord> objects)
        {
            var results = new Dictionary<Guid, OptiXFeatures>();
            
            foreach (var obj in objects.Values)
            {
                results[obj.ObjectId] = ComputePlaceholderFeatures(obj, objects);
            }
            
            return results;
        }
        
        /// <summary>
        /// Estimates features from centroids lying closer than 5.0 to this object's centroid,
        /// excluding the object itself by id.
        /// </summary>
        private OptiXFeatures ComputePlaceholderFeatures(
            SceneObjectRecord obj,
            Dictionary<Guid, SceneObjectRecord> allObjects)
        {
            // Find neighbors within 5m
            var neighbors = allObjects.Values
                .Where(o => o.ObjectId != obj.ObjectId)
                .Where(o => o.Centroid.DistanceTo(obj.Centroid) < 5.0)
                .ToList();
            
            // No rays are cast here, so the counts are fixed at 16 total and 0 occluded regardless
            // of the raysPerObject the caller asked for.
            var features = new OptiXFeatures
            {
                TotalRayCount = 16,
                OccludedRayCount = 0
            };
            
            if (neighbors.Count > 0)
            {
                // Get average height of neighbors
                features.AverageSurroundingHeight = neighbors.Average(n => n.Centroid.Z);
                
                double objectHeight = obj.Centroid.Z;
                
                // Calculate drop from neighbors
                features.MaxDrop = Math.Max(0, objectHeight - neighbors.Min(n => n.Centroid.Z));
                
                // Both branches report full visibility because this fallback has no occlusion
                // information.
                features.VisibilityScore = 1.0;
            }
            else
            {
                features.AverageSurroundingHeight = obj.Centroid.Z;
                features.MaxDrop = 0;
                features.VisibilityScore = 1.0; // Fully visible
            }
            
            return features;
        }
        
        /// <summary>
        /// Gets cached context features for a specific object.
        /// </summary>
        public OptiXFeatures GetCachedFeatures(Guid objectId)
        {
            // An id that was never computed yields the default OptiXFeatures value rather than
            // throwing.
            _cachedFeatures.TryGetValue(objectId, out var features);
            return features;
        }
        
        /// <summary>
        /// Clears the feature cache.
        /// </summary>
        public void ClearCache()
        {
            // Only the in-memory cache is reset; object records and the GPU scene upload state are
            // left as they are.
            _cachedFeatures.Clear();
            _sceneVersionHash = null;
        }
        
        /// <summary>
        /// Updates features for objects affected by changes (selective recomputation).
        /// </summary>
        public void UpdateFeaturesForObjects(
            HashSet<Guid> affectedObjectIds,
            Dictionary<Guid, SceneObjectRecord> objects,
            int raysPerObject = 16)
        {
            PanelLogger.LogInfo($"OptiXContextService: Updating features for {affectedObjectIds.Count} affected objects");
            
            // Create a subset of objects to process
            var affectedObjects = new Dictionary<Guid, SceneObjectRecord>();
            // Ids absent from the objects dictionary are skipped without a warning.
            foreach (var id in affectedObjectIds)
            {
                if (objects.ContainsKey(id))
                {
                    affectedObjects[id] = objects[id];
                }
            }
            
            // Compute features for affected objects only
            if (affectedObjects.Count > 0)
            {
                // ComputeContextFeatures merges this subset into the cache, so features of
                // unaffected objects stay cached.
                var newFeatures = ComputeContextFeatures(affectedObjects, raysPerObject);
                
                // Update cache
                foreach (var kvp in newFeatures)
                {
                    // When ComputeContextFeatures falls back to placeholders it leaves the cache
                    // alone, so this loop is what stores those placeholder results in the cache.
                    _cachedFeatures[kvp.Key] = kvp.Value;
                }
            }
        }
    }
}
