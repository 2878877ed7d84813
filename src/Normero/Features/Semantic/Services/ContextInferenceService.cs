using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Core;

namespace Normero.Features.Semantic.Services
{
    /// <summary>
    /// Service for inferring context-rich properties from enriched geometric features.
    /// </summary>
    public class ContextInferenceService
    {
        /// <summary>
        /// Lock object guarding only the first creation of the single instance.
        /// </summary>
        private static readonly object _lock = new object();
        private static ContextInferenceService _instance;
        public static ContextInferenceService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new ContextInferenceService();
                        }
                    }
                }
                return _instance;
            }
        }
        
        private ContextInferenceService()
        {
        }
        
        /// <summary>
        /// Classify the semantic type of an object based on its features.
        /// </summary>
        /// <param name="features">Computed context features</param>
        /// <returns>Semantic type string</returns>
        public string ClassifySemantics(ContextFeatures features)
        {
            // Rules are checked in order and the first match wins, so a tall thin element matching
            // Wall is never a Column.
            try
            {
                // Wall classification: Thin and tall
                if (features.Geometric.IsThinVertical && 
                    features.Geometric.Height > 2.0 && 
                    features.Geometric.AspectRatio > 5.0)
                {
                    return "Wall";
                }
                
                // Floor classification: Low, wide, not vertical, and not above ground level
                if (features.Geometric.Height < 0.5 && 
                    features.Geometric.Area > 10.0 && 
                    !features.Geometric.IsThinVertical &&
                    !(features.Cluster.FloorLevel > 0))
                {
                    return "Floor";
                }
                
                // Roof classification: Low, wide, and above ground level
                if (features.Geometric.Height < 0.5 && 
                    features.Geometric.Area > 10.0 && 
                    features.Cluster.FloorLevel > 0)
                {
                    return "Roof";
                }
                
                // Column classification: Thin and tall but not too wide
                if (features.Geometric.IsThinVertical && 
                    features.Geometric.Height > 2.0 && 
                    features.Geometric.Area < 5.0)
                {
                    return "Column";
                }
                
                // Other classification for unclassified structures
                return "Other";
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"ContextInferenceService: Error classifying semantics: {ex.Message}");
                return "Other";
            }
        }
        
        /// <summary>
        /// Compute context weight for area calculations using OptiX visibility data.
        /// Returns a neutral weight (1.0) when OptiX data is missing or incomplete.
        /// </summary>
        /// <param name="features">Computed context features</param>
        /// <returns>Context weight multiplier</returns>
        public double ComputeAreaWeight(ContextFeatures features)
        {
            try
            {
                // Check if we have valid OptiX data
                if (!IsOptiXDataValid(features.OptiX))
                {
                    PanelLogger.LogWarn("ContextInferenceService: OptiX visibility data is missing or incomplete. Returning neutral weight (1.0).");
                    return 1.0; // Neutral weight when OptiX data is not available
                }
                
                // Apply weighting based on visibility and context
                double weight = 1.0;
                
                // Reduce weight for occluded areas (low visibility)
                if (features.OptiX.VisibilityScore < 0.5) // Threshold for "underground" or heavily occluded
                {
                    weight *= features.OptiX.VisibilityScore; // Scale by visibility
                    PanelLogger.LogInfo($"ContextInferenceService: Applying visibility adjustment - Score: {features.OptiX.VisibilityScore:F2}, Weight: {weight:F2}");
                }
                
                // Apply cluster-based weighting
                if (features.Cluster.ClusterSize > 10)
                {
                    weight *= 1.05; // Larger clusters may indicate buildings
                }
                else if (features.Cluster.ClusterSize > 0 && features.Cluster.ClusterSize < 3)
                {
                    weight *= 0.95; // Small isolated objects
                }
                
                // Apply spatial context weighting
                switch (features.Topology.SpaceType)
                {
                    case SpaceType.External:
                        weight *= 1.0; // Full weight for external surfaces
                        break;
                    case SpaceType.Internal:
                        weight *= 0.9;  // Reduced weight for internal surfaces
                        break;
                    case SpaceType.Underground:
                        weight *= 0.85; // Low weight for underground
                        break;
                }
                
                // Apply semantic weighting
                if (features.Geometric.IsThinVertical) // Walls, columns, etc.
                {
                    weight *= 0.8; // Vertical elements may be less relevant for area calculation
                }
                
                // Final weight should be between 0.1 and 2.0 to avoid extreme values
                double finalWeight = Math.Max(0.1, Math.Min(2.0, weight));
                
                PanelLogger.LogInfo($"ContextInferenceService: Final context weight: {finalWeight:F2} (from {weight:F2})");
                
                return finalWeight;
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"ContextInferenceService: Error computing area weight: {ex.Message}");
                // Unlike classification, a failure here is rethrown and not turned into a default.
                throw; // Re-throw to properly handle the error in the caller
            }
        }
        
        /// <summary>
        /// Infer context-rich properties for an object based on its features.
        /// </summary>
        /// <param name="features">Computed context features</param>
        /// <returns>Dictionary of inferred properties</returns>
        public Dictionary<string, object> InferProperties(ContextFeatures features)
        {
            // Created before the try so a failure partway through still returns the properties set
            // so far.
            var inferredProps = new Dictionary<string, object>();
            
            try
            {
                // Basic semantic classification
                inferredProps["semantic_type"] = ClassifySemantics(features);
                
                // Area weighting for calculations
                inferredProps["context_weight"] = ComputeAreaWeight(features);
                
                // Geometric context properties
                if (features.Cluster.ClusterId.HasValue)
                {
                    inferredProps["cluster_id"] = features.Cluster.ClusterId.Value;
                    inferredProps["cluster_size"] = features.Cluster.ClusterSize;
                    inferredProps["cluster_type"] = features.Cluster.ClusterType?.ToString() ?? "Unknown";
                }
                
                if (features.Topology.SpaceId.HasValue)
                {
                    inferredProps["space_id"] = features.Topology.SpaceId.Value;
                    inferredProps["space_type"] = features.Topology.SpaceType.ToString();
                    if (!string.IsNullOrEmpty(features.Topology.SpaceName))
                    {
                        inferredProps["space_name"] = features.Topology.SpaceName;
                    }
                }
                
                // Advanced geometric properties
                inferredProps["area"] = features.Geometric.Area;
                inferredProps["height"] = features.Geometric.Height;
                inferredProps["is_thin_vertical"] = features.Geometric.IsThinVertical;
                
                // OptiX visibility properties
                inferredProps["visibility_score"] = features.OptiX.VisibilityScore;
                
                PanelLogger.LogInfo($"ContextInferenceService: Inferred properties for object {features.ObjectId}: Type={inferredProps["semantic_type"]}, Weight={inferredProps["context_weight"]}");
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"ContextInferenceService: Error inferring properties: {ex.Message}");
            }
            
            return inferredProps;
        }
        
        /// <summary>
        /// Create basic context features for an object when OptiX is not available.
        /// Note: This creates geometric features only, OptiX features must be computed separately.
        /// </summary>
        /// <param name="objectId">Object ID</param>
        /// <param name="geometry">Rhino geometry for calculations</param>
        /// <returns>Basic context features (OptiX fields NOT initialized)</returns>
        public ContextFeatures CreateBasicFeatures(Guid objectId, GeometryBase geometry)
        {
            var features = new ContextFeatures
            {
                ObjectId = objectId
            };
            
            try
            {
                // Compute basic geometric features
                if (geometry != null)
                {
                    var bbox = geometry.GetBoundingBox(true);
                    // Unsupported geometry types and failed area or volume calls give 0.
                    features.Geometric.Area = GetGeometryArea(geometry) ?? 0;
                    features.Geometric.Height = bbox.Max.Z - bbox.Min.Z;
                    features.Geometric.Volume = GetGeometryVolume(geometry) ?? 0;
                    
                    // Determine if it's a thin vertical element (like a wall)
                    var maxDimH = Math.Max(bbox.Max.X - bbox.Min.X, bbox.Max.Y - bbox.Min.Y);
                    // A zero horizontal extent leaves AspectRatio and IsThinVertical at their
                    // defaults, so no division by zero.
                    if (maxDimH > 0)
                    {
                        features.Geometric.AspectRatio = features.Geometric.Height / maxDimH;
                        // This thin test (ratio above 3 and height above 1) is looser than the
                        // Wall rule, which also needs height above 2 and ratio above 5.
                        features.Geometric.IsThinVertical = features.Geometric.AspectRatio > 3.0 && features.Geometric.Height > 1.0;
                    }
                    
                    // Default values
                    features.Cluster.ClusterSize = 1;  // Single object by default
                    features.Topology.SpaceType = SpaceType.Unknown;
                    
                    // OptiX features are NOT initialized here - they must be computed separately
                    // The caller is responsible for ensuring OptiX data is available
                    
                    PanelLogger.LogInfo($"ContextInferenceService: Created basic geometric features for object {objectId}. OptiX data must be provided separately.");
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"ContextInferenceService: Error creating basic features: {ex.Message}");
            }
            
            return features;
        }
        
        /// <summary>
        /// Check if OptiX data is valid and complete.
        /// </summary>
        private static bool IsOptiXDataValid(OptiXFeatures optiXFeatures)
        {
            // Data counts as present if any field differs from its empty value: more than one ray,
            // a score other than 1.0, positive surrounding height or a non-zero drop. Real data
            // that equals all these values is treated as missing.
            return optiXFeatures.TotalRayCount > 1 || 
                   optiXFeatures.VisibilityScore != 1.0 ||
                   optiXFeatures.AverageSurroundingHeight > 0 ||
                   optiXFeatures.MaxDrop != 0;
        }
        
        /// <summary>
        /// Check whether context inference runs on a sample object without OptiX data.
        /// </summary>
        /// <returns>True if the sample yields the neutral weight, false otherwise</returns>
        public bool ValidateOptiXAvailability()
        {
            try
            {
                // The OptiX part is left at its defaults, so the result depends on those defaults
                // failing IsOptiXDataValid and giving exactly 1.0.
                var sample = new ContextFeatures
                {
                    ObjectId = Guid.NewGuid(),
                    Geometric = new GeometricFeatures { Area = 10.0, Height = 3.0 },
                    OptiX = new OptiXFeatures()
                };
                return ComputeAreaWeight(sample) == 1.0;
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"ContextInferenceService: OptiX validation error: {ex.Message}");
                return false;
            }
        }
        
        // Helper method to get geometry area
        private static double? GetGeometryArea(GeometryBase geometry)
        {
            try
            {
                // Breps use their own area; surfaces and meshes go through the area mass
                // properties, which may yield null.
                if (geometry is Brep brep)
                    return brep.GetArea();
                if (geometry is Surface surface)
                    return AreaMassProperties.Compute(surface)?.Area;
                if (geometry is Mesh mesh)
                    return AreaMassProperties.Compute(mesh)?.Area;
            }
            catch { }
            
            return null;
        }
        
        // Helper method to get geometry volume
        private static double? GetGeometryVolume(GeometryBase geometry)
        {
            try
            {
                // Only closed breps get a volume; open breps and other types return null.
                if (geometry is Brep brep && brep.IsSolid)
                    return VolumeMassProperties.Compute(brep)?.Volume;
                if (geometry is Mesh mesh)
                    return VolumeMassProperties.Compute(mesh)?.Volume;
            }
            catch { }
            
            return null;
        }
    }
}
