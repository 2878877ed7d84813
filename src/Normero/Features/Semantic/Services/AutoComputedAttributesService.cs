/*
 * Computes derived geometric and analysis attributes for objects in the active Rhino document and
 * stores them as string keys through the shared key-management service. UpdateComputedAttributes
 * finds the object, duplicates its geometry and hands the copy to ComputeAttributes.
 * ComputeAttributes adds area, solid volume, bounding-box height and Z center, a compass label
 * from ComputeOrientation, a cached visibility score and a score from ComputeComplexity. The copy
 * is then disposed and the dictionary is written with replace set. UpdateClusteringAttributes and
 * UpdateGraphAttributes write their own key sets through the same SetKeys call, and each key set
 * includes a mirono:modified timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Normero.Features.Semantic.Core;
using Normero.Core.Infrastructure.Services;

namespace Normero.Features.Semantic.Services
{
    /// <summary>
    /// Service for automatically computing and updating non-renderable attributes.
    /// </summary>
    public class AutoComputedAttributesService
    {
        /// <summary>
        /// Lazily created singleton, built only through Instance and guarded by _lock.
        /// </summary>
        private static AutoComputedAttributesService _instance;
        private static readonly object _lock = new object();
        private readonly SemanticKeyManagementService _keyService;

        public static AutoComputedAttributesService Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists. The inner check stops
                // two threads that both passed the outer check from each building an instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new AutoComputedAttributesService();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Private, so Instance is the only way to construct it. It captures the key service
        /// singleton once for all later writes.
        /// </summary>
        private AutoComputedAttributesService()
        {
            _keyService = SemanticKeyManagementService.Instance;
        }

        /// <summary>
        /// Returns false when there is no active document, the id is not found, the object has no
        /// geometry, duplication fails, or anything throws. Otherwise it returns what SetKeys
        /// reports.
        /// </summary>
        public bool UpdateComputedAttributes(Guid objectId)
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null) return false;

                var rhinoObj = doc.Objects.FindId(objectId);
                if (rhinoObj?.Geometry == null) return false;

                // The attributes are computed on a copy, and the finally block disposes that copy
                // even if ComputeAttributes throws.
                var geometry = rhinoObj.Geometry.Duplicate();
                if (geometry == null) return false;

                Dictionary<string, string> computed;
                try
                {
                    // ComputeAttributes catches its own exceptions and returns whatever it had
                    // collected, so a failure partway through still passes the earlier keys to
                    // SetKeys.
                    computed = ComputeAttributes(objectId, geometry);
                }
                finally
                {
                    geometry.Dispose();
                }

                // Use key service to store computed attributes
                return _keyService.SetKeys(new[] { objectId }, computed, replace: true);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"AutoComputedAttributesService: Failed to update attributes for {objectId}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Each id is handled independently, so one failure does not stop the loop. An empty
        /// sequence returns 0, and a repeated id is processed and counted again.
        /// </summary>
        public int UpdateComputedAttributes(IEnumerable<Guid> objectIds)
        {
            int updated = 0;
            foreach (var id in objectIds)
            {
                if (UpdateComputedAttributes(id)) updated++;
            }
            return updated;
        }

        /// <summary>
        /// Each key is added only when its value could be derived. An invalid bounding box returns
        /// an empty dictionary before anything else runs.
        /// </summary>
        private Dictionary<string, string> ComputeAttributes(Guid objectId, GeometryBase geometry)
        {
            var computed = new Dictionary<string, string>();

            try
            {
                // With accurate set to false the box can be looser than the exact extents, so
                // height and elevation follow that looser box.
                var bbox = geometry.GetBoundingBox(accurate: false);
                if (!bbox.IsValid) return computed;

                var doc = RhinoDoc.ActiveDoc;
                if (doc != null)
                {
                    var tol = doc.ModelAbsoluteTolerance;
                    var areaBreakdown = Normero.Features.Area.Adapters.AreaCalculator.ComputeContextAwareArea(geometry, null, objectId, tol);
                    // Sums the three area components and stores the total only when it is
                    // positive. For example, a floor of 120, a facade of 80 and a roof of 0 give
                    // "200.000".
                    double totalArea = areaBreakdown.FloorArea + areaBreakdown.FacadeArea + areaBreakdown.RoofArea;
                    if (totalArea > 0)
                    {
                        computed["mirono:area"] = totalArea.ToString("F3");
                    }
                }

                // Compute volume if geometry is closed
                if (geometry is Brep brep && brep.IsSolid)
                {
                    // Volume is only attempted for solid Breps, and it is stored only when
                    // positive.
                    var volumeProps = VolumeMassProperties.Compute(brep);
                    if (volumeProps != null && volumeProps.Volume > 0)
                    {
                        computed["mirono:volume"] = volumeProps.Volume.ToString("F3");
                    }
                }

                // Compute height
                double height = bbox.Max.Z - bbox.Min.Z;
                // Flat geometry with zero height gets no height key, but it still gets an
                // elevation below.
                if (height > 0)
                {
                    computed["mirono:height"] = height.ToString("F3");
                }

                // Compute elevation (Z center)
                var center = bbox.Center;
                // Elevation is the box's middle Z rather than its base. A box from Z 0 to Z 6
                // gives "3.000".
                computed["mirono:elevation"] = center.Z.ToString("F3");

                // Compute orientation from faces
                var orientation = ComputeOrientation(geometry);
                if (!string.IsNullOrEmpty(orientation))
                {
                    computed["mirono:orientation"] = orientation;
                }

                // Compute visibility from OptiX (if available)
                var features = OptiXContextService.Instance.GetCachedFeatures(objectId);
                // Nothing is computed here; the score is copied only when cached features already
                // exist for this id.
                if (features != null)
                {
                    computed["mirono:visibilityScore"] = features.VisibilityScore.ToString("F3");
                }

                // Compute complexity
                double complexity = ComputeComplexity(geometry);
                // Always written, including the 0 that ComputeComplexity returns after an error.
                computed["mirono:complexity"] = complexity.ToString("F3");

                // Set computed timestamp
                computed["mirono:modified"] = DateTime.UtcNow.ToString("O");
            }
            catch (Exception ex)
            {
                // Because the timestamp is added last, a dictionary returned after an exception
                // never carries mirono:modified.
                PanelLogger.LogError($"AutoComputedAttributesService: Error computing attributes for {objectId}: {ex.Message}");
            }

            return computed;
        }

        /// <summary>
        /// Derives an eight-way compass label from the horizontal part of the normal of the largest
        /// Brep face. It returns an empty string for non-Brep geometry, a Brep with no faces, or an
        /// error.
        /// </summary>
        private string ComputeOrientation(GeometryBase geometry)
        {
            try
            {
                if (geometry is Brep brep)
                {
                    // Compute orientation from largest face normal
                    if (brep.Faces.Count == 0) return "";

                    BrepFace largestFace = null;
                    // The strict greater-than comparison below means zero-area faces are never
                    // chosen, and on a tie the first face found is kept.
                    double largestArea = 0;

                    foreach (var face in brep.Faces)
                    {
                        var props = AreaMassProperties.Compute(face);
                        if (props != null && props.Area > largestArea)
                        {
                            largestArea = props.Area;
                            largestFace = face;
                        }
                    }

                    if (largestFace == null) return "";

                    // Get normal at center of largest face
                    double u = (largestFace.Domain(0).T0 + largestFace.Domain(0).T1) / 2;
                    double v = (largestFace.Domain(1).T0 + largestFace.Domain(1).T1) / 2;

                    var normal = largestFace.NormalAt(u, v);
                    // Drops Z so only the plan direction counts. For a horizontal face the vector
                    // becomes zero, Unitize leaves it zero, Atan2(0, 0) is 0, and the label comes
                    // out as "E".
                    var horizontal = new Vector3d(normal.X, normal.Y, 0);
                    horizontal.Unitize();

                    // Compute angle from East (1,0,0), counter-clockwise
                    double angle = Math.Atan2(horizontal.Y, horizontal.X) * 180.0 / Math.PI;
                    if (angle < 0) angle += 360;

                    // Convert to cardinal directions
                    if (angle >= 337.5 || angle < 22.5) return "E";
                    if (angle >= 22.5 && angle < 67.5) return "NE";
                    if (angle >= 67.5 && angle < 112.5) return "N";
                    if (angle >= 112.5 && angle < 157.5) return "NW";
                    if (angle >= 157.5 && angle < 202.5) return "W";
                    if (angle >= 202.5 && angle < 247.5) return "SW";
                    if (angle >= 247.5 && angle < 292.5) return "S";
                    if (angle >= 292.5 && angle < 337.5) return "SE";
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"AutoComputedAttributesService: Error computing orientation: {ex.Message}");
            }

            return "";
        }

        /// <summary>
        /// For a Brep, the score adds capped terms: vertices/1000 up to 0.3, faces/50 up to 0.3,
        /// edges/100 up to 0.2, plus 0.2 if any face is non-planar, for at most 1.0. A planar box
        /// with 8 vertices, 6 faces and 12 edges gives 0.008 + 0.12 + 0.12 = 0.248.
        /// </summary>
        private double ComputeComplexity(GeometryBase geometry)
        {
            try
            {
                double complexity = 0;

                if (geometry is Brep brep)
                {
                    // Vertex count contribution (normalized)
                    int vertexCount = brep.Vertices.Count;
                    complexity += Math.Min(vertexCount / 1000.0, 0.3);

                    // Face count contribution
                    int faceCount = brep.Faces.Count;
                    complexity += Math.Min(faceCount / 50.0, 0.3);

                    // Edge count contribution
                    int edgeCount = brep.Edges.Count;
                    complexity += Math.Min(edgeCount / 100.0, 0.2);

                    // Check for non-planar surfaces
                    bool hasNonPlanar = false;
                    // The scan stops at the first non-planar underlying surface, because one is
                    // enough to add the 0.2.
                    foreach (var face in brep.Faces)
                    {
                        if (face.UnderlyingSurface() != null)
                        {
                            var surface = face.UnderlyingSurface();
                            if (surface != null && !surface.IsPlanar())
                            {
                                hasNonPlanar = true;
                                break;
                            }
                        }
                    }
                    if (hasNonPlanar) complexity += 0.2;
                }
                else if (geometry is Mesh mesh)
                {
                    // Mesh complexity is already encoded in vertex/face counts
                    complexity += Math.Min(mesh.Vertices.Count / 5000.0, 0.5);
                    // For a mesh, each count divided by 5000 is capped at 0.5, so 2500 vertices
                    // and 10000 faces give 0.5 + 0.5 = 1.0.
                    complexity += Math.Min(mesh.Faces.Count / 5000.0, 0.5);
                }
                else
                {
                    // Simple geometry (point, curve, surface)
                    complexity = 0.1;
                }

                // Rounded to three decimals. Any geometry that is neither a Brep nor a Mesh scores
                // a flat 0.1.
                return Math.Round(complexity, 3);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"AutoComputedAttributesService: Error computing complexity: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Writes the cluster id, floor level and a timestamp. The semantic type is included only
        /// when it is non-null and non-empty.
        /// </summary>
        public bool UpdateClusteringAttributes(Guid objectId, int clusterId, int floorLevel, string semanticType)
        {
            try
            {
                var attributes = new Dictionary<string, string>
                {
                    ["mirono:clusterId"] = clusterId.ToString(),
                    ["mirono:floorLevel"] = floorLevel.ToString(),
                    ["mirono:modified"] = DateTime.UtcNow.ToString("O")
                };

                if (!string.IsNullOrEmpty(semanticType))
                {
                    attributes["mirono:semanticType"] = semanticType;
                }

                return _keyService.SetKeys(new[] { objectId }, attributes, replace: true);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"AutoComputedAttributesService: Failed to update clustering attributes for {objectId}: {ex.Message}");
                return false;
            }
        }

        public bool UpdateGraphAttributes(Guid objectId, Guid graphNodeId, List<Guid> neighbors)
        {
            try
            {
                var attributes = new Dictionary<string, string>
                {
                    ["mirono:graphNodeId"] = graphNodeId.ToString(),
                    ["mirono:modified"] = DateTime.UtcNow.ToString("O")
                };

                // A null or empty list leaves out the neighbors key. Otherwise the list is stored
                // as a JSON array of GUID strings.
                if (neighbors != null && neighbors.Any())
                {
                    var neighborsJson = JsonSerializer.Serialize(neighbors.Select(g => g.ToString()));
                    attributes["mirono:neighbors"] = neighborsJson;
                }

                return _keyService.SetKeys(new[] { objectId }, attributes, replace: true);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"AutoComputedAttributesService: Failed to update graph attributes for {objectId}: {ex.Message}");
                return false;
            }
        }
    }
}
