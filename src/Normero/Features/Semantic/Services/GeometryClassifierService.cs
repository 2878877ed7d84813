/*
 * Sorts Rhino objects into semantic classes and suggests a preset for each by testing the
 * geometry's runtime type and a few shape properties: closed, planar, made of straight pieces,
 * solid, or wide and tall enough to pass as terrain. Classify works from a RhinoObject and a
 * document tolerance. ClassifyGeometry runs a near copy of that decision tree for bare geometry,
 * and ClassifyMany loops Classify over a sequence. Every path starts from one default
 * GeometryClassification record and returns it or a with-copy of it, so unmatched geometry comes
 * back as "other" with null recommendations. The service holds no instance state and is reached
 * through a lazily created singleton.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Normero.Core.Infrastructure.Services;

namespace Normero.Features.Semantic.Services
{
    /// <summary>
    /// Geometry classification service.
    /// Produces GeometryClassification with ObjectId, ObjectTypeName, GeometryClassName, SemanticClass, SemanticCategory, etc.
    /// </summary>
    public class GeometryClassifierService
    {
        #region Singleton
        
        /// <summary>
        /// Backing field for Instance; it stays null until the first read of Instance creates the
        /// object.
        /// </summary>
        private static GeometryClassifierService _instance;
        /// <summary>
        /// Taken only while the instance is being created, so two threads reading Instance for the
        /// first time cannot both construct one.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Created on first access and shared by every caller after that.
        /// </summary>
        public static GeometryClassifierService Instance
        {
            get
            {
                // The outer check lets every read after creation skip the lock.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        // The inner check catches a thread that waited on the lock while another
                        // created the instance, which would otherwise build a second one.
                        if (_instance == null)
                        {
                            _instance = new GeometryClassifierService();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// The private constructor makes Instance the only way to obtain the service; there is
        /// nothing to initialise.
        /// </summary>
        private GeometryClassifierService()
        {
        }

        #endregion

        #region Main Classification Method

        /// <summary>
        /// Classifies a RhinoObject and returns a GeometryClassification record.
        /// </summary>
        public GeometryClassification Classify(RhinoObject rhinoObject, RhinoDoc doc = null)
        {
            // rhinoObject is not null-checked, so a null argument throws here. doc only supplies
            // the tolerance and is passed to the heightfield helpers; when it is null the active
            // document is used.
            var objectId = rhinoObject.Id;
            var objectType = rhinoObject.ObjectType;
            var geometry = rhinoObject.Geometry;
            // GetType().Name gives the runtime geometry class, e.g. PolylineCurve or Brep, not the
            // ObjectType name; null geometry yields "Unknown".
            var geometryClassName = geometry?.GetType().Name ?? "Unknown";
            // HexId is computed from ObjectType before the null-geometry check, so even an object
            // without geometry carries its type code.
            var hexId = GetHexIdForObjectType(objectType);

            // Baseline record: class "other", no category or preset, both flags false. A field
            // that a branch below does not name keeps this value; for example, WarningMessage
            // stays null except on non-planar open curves.
            var result = new GeometryClassification(
                ObjectId: objectId,
                ObjectTypeName: objectType.ToString(),
                GeometryClassName: geometryClassName,
                SemanticClass: "other",
                SemanticCategory: null,
                RecommendedPresetId: null,
                RecommendedCategory: null,
                RecommendedSubCategory: null,
                IsClosed: false,
                IsPlanar: false,
                HexId: hexId,
                WarningMessage: null
            );

            // Objects without geometry are reported through PanelLogger.LogWarn and returned as
            // the baseline, so callers still get one record per object.
            if (geometry == null) 
            {
                PanelLogger.LogWarn($"GeometryClassifier: Object {objectId} has null geometry");
                return result;
            }

            var currentDoc = doc ?? RhinoDoc.ActiveDoc;
            // The tolerance comes from the given document, else from the active one, and is 0.01
            // when there is neither. It only affects the curve planarity and polyline tests.
            double tolerance = currentDoc?.ModelAbsoluteTolerance ?? 0.01;

            // Curve decision order: an open non-planar curve gets infrastructure with a warning
            // and no preset; an open planar curve is a road path; a closed, planar curve made of
            // straight pieces is a plot; any other closed curve keeps "other" but records its
            // flags. Example: a closed rectangle drawn as a PolylineCurve in XY becomes a plot.
            if (geometry is Curve curve)
            {
                bool isClosed = curve.IsClosed;
                bool isPlanar = curve.IsPlanar(tolerance);

                if (!isClosed)
                {
                    if (!isPlanar)
                    {
                        // Non-planar open curves still get class infrastructure, but every
                        // recommendation is cleared and the warning explains why.
                        return result with
                        {
                            SemanticClass = "infrastructure",
                            SemanticCategory = null,
                            RecommendedPresetId = null,
                            RecommendedCategory = null,
                            RecommendedSubCategory = null,
                            IsClosed = false,
                            IsPlanar = false,
                            WarningMessage = "Non-planar curves are not supported for semantic presets"
                        };
                    }

                    return result with
                    {
                        SemanticClass = "infrastructure",
                        SemanticCategory = "Path",
                        RecommendedPresetId = "roads",
                        RecommendedCategory = "urban",
                        RecommendedSubCategory = "2d",
                        IsClosed = false,
                        IsPlanar = true
                    };
                }

                // Only closed curves reach this point. The polyline test is evaluated last, so it
                // never runs for non-planar curves.
                if (isClosed && isPlanar && IsPolylineBasedCurve(curve, tolerance))
                {
                    return result with
                    {
                        SemanticClass = "plot",
                        SemanticCategory = "Unit",
                        RecommendedPresetId = "plots",
                        RecommendedCategory = "urban",
                        RecommendedSubCategory = "2d",
                        IsClosed = true,
                        IsPlanar = true
                    };
                }

                // Closed curves that are non-planar or contain curved pieces end here. The class
                // stays "other" with no preset, but IsClosed and IsPlanar report what was
                // measured.
                return result with
                {
                    IsClosed = isClosed,
                    IsPlanar = isPlanar,
                    SemanticCategory = null
                };
            }

            // Brep, Extrusion and Mesh follow one pattern: a solid or closed body is a building
            // unit; an open one that passes the bounding-box heightfield test is terrain; any
            // other open one is suggested as a road surface.
            if (geometry is Brep brep)
            {
                // Solid Breps become building units; open polysurfaces and single faces go on to
                // the heightfield test.
                if (brep.IsSolid)
                {
                    return result with
                    {
                        SemanticClass = "solid",
                        SemanticCategory = "Unit",
                        RecommendedPresetId = "buildings",
                        RecommendedCategory = "urban",
                        RecommendedSubCategory = "3d",
                        IsClosed = true,
                        IsPlanar = false
                    };
                }

                // Terrain is decided from the bounding box alone; the thresholds are in
                // IsHeightfieldBoundingBox.
                if (IsHeightfield(brep, currentDoc))
                {
                    return result with
                    {
                        SemanticClass = "surface",
                        SemanticCategory = "Heightfield",
                        RecommendedPresetId = "terrain",
                        RecommendedCategory = "urban",
                        RecommendedSubCategory = "3d",
                        IsClosed = false,
                        IsPlanar = false
                    };
                }

                return result with
                {
                    SemanticClass = "surface",
                    SemanticCategory = "Open Unit",
                    RecommendedPresetId = "road_surfaces",
                    RecommendedCategory = "urban",
                    RecommendedSubCategory = "3d",
                    IsClosed = false,
                    IsPlanar = false
                };
            }

            // Extrusion is tested before Surface because in RhinoCommon Extrusion derives from
            // Surface and would otherwise be caught by the generic Surface branch.
            if (geometry is Extrusion extrusion)
            {
                if (extrusion.IsSolid)
                {
                    return result with
                    {
                        SemanticClass = "solid",
                        SemanticCategory = "Unit",
                        RecommendedPresetId = "buildings",
                        RecommendedCategory = "urban",
                        RecommendedSubCategory = "3d",
                        IsClosed = true,
                        IsPlanar = false
                    };
                }

                // An open extrusion is converted to a Brep only so that the Brep heightfield test
                // can be reused. ToBrep can return null, and the extrusion is then suggested as a
                // road surface.
                var extrusionBrep = extrusion.ToBrep();
                if (extrusionBrep != null && IsHeightfield(extrusionBrep, currentDoc))
                {
                    return result with
                    {
                        SemanticClass = "surface",
                        SemanticCategory = "Heightfield",
                        RecommendedPresetId = "terrain",
                        RecommendedCategory = "urban",
                        RecommendedSubCategory = "3d",
                        IsClosed = false,
                        IsPlanar = false
                    };
                }

                return result with
                {
                    SemanticClass = "surface",
                    SemanticCategory = "Open Unit",
                    RecommendedPresetId = "road_surfaces",
                    RecommendedCategory = "urban",
                    RecommendedSubCategory = "3d",
                    IsClosed = false,
                    IsPlanar = false
                };
            }

            if (geometry is Mesh mesh)
            {
                // Meshes use IsClosed rather than a solid test, so any watertight mesh counts as a
                // building unit.
                if (mesh.IsClosed)
                {
                    return result with
                    {
                        SemanticClass = "solid",
                        SemanticCategory = "Unit",
                        RecommendedPresetId = "buildings",
                        RecommendedCategory = "urban",
                        RecommendedSubCategory = "3d",
                        IsClosed = true,
                        IsPlanar = false
                    };
                }

                if (IsHeightfield(mesh, currentDoc))
                {
                    return result with
                    {
                        SemanticClass = "surface",
                        SemanticCategory = "Heightfield",
                        RecommendedPresetId = "terrain",
                        RecommendedCategory = "urban",
                        RecommendedSubCategory = "3d",
                        IsClosed = false,
                        IsPlanar = false
                    };
                }

                return result with
                {
                    SemanticClass = "surface",
                    SemanticCategory = "Open Unit",
                    RecommendedPresetId = "road_surfaces",
                    RecommendedCategory = "urban",
                    RecommendedSubCategory = "3d",
                    IsClosed = false,
                    IsPlanar = false
                };
            }

            // Reached by Surface-derived geometry not caught above. Category Plane is set without
            // measuring planarity, IsPlanar is reported false, and no preset is suggested.
            if (geometry is Surface)
            {
                return result with
                {
                    SemanticClass = "surface",
                    SemanticCategory = "Plane",
                    RecommendedPresetId = null,
                    RecommendedCategory = null,
                    RecommendedSubCategory = null,
                    IsClosed = false,
                    IsPlanar = false
                };
            }

            // Points are recognised by ObjectType rather than by geometry class and are proposed
            // as acoustic point sources. Any other geometry that reaches the end, e.g. a hatch or
            // text dot, returns the baseline "other" record.
            if (objectType == ObjectType.Point)
            {
                return result with
                {
                    SemanticClass = "other",
                    SemanticCategory = "Node",
                    RecommendedPresetId = "point_source",
                    RecommendedCategory = "climate",
                    RecommendedSubCategory = "acoustics",
                    IsClosed = false,
                    IsPlanar = false
                };
            }

            return result;
        }

        /// <summary>
        /// Simple classification method that takes geometry directly.
        /// </summary>
        public GeometryClassification ClassifyGeometry(GeometryBase geometry, Guid objectId, string objectTypeName)
        {
            // Classifies geometry that has no RhinoObject; the caller supplies the id and type
            // name. Unlike Classify, it uses a fixed 0.01 tolerance, logs nothing for null
            // geometry, and never classes open Breps, extrusions or meshes as terrain.
            var geometryClassName = geometry?.GetType().Name ?? "Unknown";
            // No ObjectType is available here, so no type code is derived; this is the same string
            // GetHexIdForObjectType returns for ObjectType.None.
            var hexId = "0x00000000";

            var result = new GeometryClassification(
                ObjectId: objectId,
                ObjectTypeName: objectTypeName,
                GeometryClassName: geometryClassName,
                SemanticClass: "other",
                SemanticCategory: null,
                RecommendedPresetId: null,
                RecommendedCategory: null,
                RecommendedSubCategory: null,
                IsClosed: false,
                IsPlanar: false,
                HexId: hexId,
                WarningMessage: null
            );

            if (geometry == null) return result;

            if (geometry is Curve curve)
            {
                var isClosed = curve.IsClosed;
                // The tolerance is fixed and independent of any document's units.
                var isPlanar = curve.IsPlanar(0.01);

                if (!isClosed)
                {
                    // One return covers both open cases through ternaries and yields the same
                    // values as the two open-curve branches of Classify. A non-planar open curve
                    // still gets class infrastructure, null recommendations and the warning.
                    return result with
                    {
                        SemanticClass = "infrastructure",
                        SemanticCategory = isPlanar ? "Path" : null,
                        RecommendedPresetId = isPlanar ? "roads" : null,
                        RecommendedCategory = isPlanar ? "urban" : null,
                        RecommendedSubCategory = isPlanar ? "2d" : null,
                        IsClosed = false,
                        IsPlanar = isPlanar,
                        WarningMessage = isPlanar ? null : "Non-planar curves are not supported for semantic presets"
                    };
                }

                if (isClosed && isPlanar && IsPolylineBasedCurve(curve, 0.01))
                {
                    return result with
                    {
                        SemanticClass = "plot",
                        SemanticCategory = "Unit",
                        RecommendedPresetId = "plots",
                        RecommendedCategory = "urban",
                        RecommendedSubCategory = "2d",
                        IsClosed = true,
                        IsPlanar = true
                    };
                }

                // Closed curves that are not planar or not made of straight pieces keep class
                // "other"; SemanticCategory is already null from the baseline.
                return result with { IsClosed = isClosed, IsPlanar = isPlanar };
            }

            if (geometry is Brep brep)
            {
                if (brep.IsSolid)
                {
                    return result with
                    {
                        SemanticClass = "solid",
                        SemanticCategory = "Unit",
                        RecommendedPresetId = "buildings",
                        RecommendedCategory = "urban",
                        RecommendedSubCategory = "3d",
                        IsClosed = true,
                        IsPlanar = false
                    };
                }

                // This overload has no heightfield test, so every open Brep is suggested as a road
                // surface.
                return result with
                {
                    SemanticClass = "surface",
                    SemanticCategory = "Open Unit",
                    RecommendedPresetId = "road_surfaces",
                    RecommendedCategory = "urban",
                    RecommendedSubCategory = "3d",
                    IsClosed = false,
                    IsPlanar = false
                };
            }

            if (geometry is Extrusion extrusion)
            {
                if (extrusion.IsSolid)
                {
                    return result with
                    {
                        SemanticClass = "solid",
                        SemanticCategory = "Unit",
                        RecommendedPresetId = "buildings",
                        RecommendedCategory = "urban",
                        RecommendedSubCategory = "3d",
                        IsClosed = true,
                        IsPlanar = false
                    };
                }

                return result with
                {
                    SemanticClass = "surface",
                    SemanticCategory = "Open Unit",
                    RecommendedPresetId = "road_surfaces",
                    RecommendedCategory = "urban",
                    RecommendedSubCategory = "3d",
                    IsClosed = false,
                    IsPlanar = false
                };
            }

            if (geometry is Mesh mesh)
            {
                if (mesh.IsClosed)
                {
                    return result with
                    {
                        SemanticClass = "solid",
                        SemanticCategory = "Unit",
                        RecommendedPresetId = "buildings",
                        RecommendedCategory = "urban",
                        RecommendedSubCategory = "3d",
                        IsClosed = true,
                        IsPlanar = false
                    };
                }

                return result with
                {
                    SemanticClass = "surface",
                    SemanticCategory = "Open Unit",
                    RecommendedPresetId = "road_surfaces",
                    RecommendedCategory = "urban",
                    RecommendedSubCategory = "3d",
                    IsClosed = false,
                    IsPlanar = false
                };
            }

            if (geometry is Surface)
            {
                // The recommendation fields are already null from the baseline, so only the class
                // and category change.
                return result with
                {
                    SemanticClass = "surface",
                    SemanticCategory = "Plane",
                    IsClosed = false,
                    IsPlanar = false
                };
            }

            // This is an exact, case-sensitive match on the caller's type name; "point" or
            // "Points" fall through to the baseline record.
            if (objectTypeName == "Point")
            {
                return result with
                {
                    SemanticClass = "other",
                    SemanticCategory = "Node",
                    RecommendedPresetId = "point_source",
                    RecommendedCategory = "climate",
                    RecommendedSubCategory = "acoustics",
                    IsClosed = false,
                    IsPlanar = false
                };
            }

            return result;
        }

        #endregion

        #region Batch Method

        /// <summary>
        /// Classifies multiple RhinoObjects at once.
        /// </summary>
        public List<GeometryClassification> ClassifyMany(IEnumerable<RhinoObject> rhinoObjects, RhinoDoc doc = null)
        {
            // Null entries are skipped, so the list can be shorter than the input and its indexes
            // need not line up with it; the remaining objects keep their order. A null sequence
            // throws when enumerated.
            var results = new List<GeometryClassification>();
            foreach (var obj in rhinoObjects)
            {
                if (obj != null)
                {
                    // doc is passed through unchanged, so every object is measured with the same
                    // tolerance.
                    results.Add(Classify(obj, doc));
                }
            }
            return results;
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Decides whether a curve is made only of straight pieces. Cheap type tests run first,
        /// with a three-point sample as the fallback. Both callers pass only closed, planar curves.
        /// </summary>
        private bool IsPolylineBasedCurve(Curve curve, double tolerance = 0.01)
        {
            try
            {
                if (curve is PolylineCurve) return true;
                // A PolyCurve passes when every segment is a line or polyline; a single arc or
                // nested PolyCurve segment fails it. Null segments are skipped, and a PolyCurve
                // with no segments passes.
                if (curve is PolyCurve polyCurve)
                {
                    for (int i = 0; i < polyCurve.SegmentCount; i++)
                    {
                        var segment = polyCurve.SegmentCurve(i);
                        if (segment != null && !(segment is LineCurve) && !(segment is PolylineCurve))
                        {
                            return false;
                        }
                    }
                    return true;
                }
                if (curve is LineCurve) return true;

                // Any other curve that has the form of a polyline, such as a degree-1 NURBS curve,
                // is accepted as well.
                if (curve.IsPolyline()) return true;

                // For any remaining curve only three samples are taken, start, end and the middle
                // of the parameter domain; the curve passes when the middle point lies within the
                // tolerance of the start-to-end line.
                var domain = curve.Domain;
                var start = curve.PointAt(domain.Min);
                var end = curve.PointAt(domain.Max);
                var mid = curve.PointAt(domain.Mid);
                var line = new Line(start, end);
                // With limitToFiniteSegment false, the distance is measured to the infinite line.
                // Example with tolerance 0.01: start (0,0,0), end (10,0,0) and mid (5,0.005,0)
                // give a distance of 0.005 and pass; mid (5,5,0) gives 5 and fails.
                return line.DistanceTo(mid, false) < tolerance;
            }
            catch (Exception)
            {
                // Any failure while querying the curve counts as "curved", so the caller falls
                // back to the non-plot result.
                return false;
            }
        }

        private static bool IsHeightfield(Brep brep, RhinoDoc doc)
        {
            // GetBoundingBox(true) requests an accurate box rather than a fast, looser estimate,
            // so the spans tested below follow the actual geometry.
            return IsHeightfieldBoundingBox(brep.GetBoundingBox(true));
        }

        private static bool IsHeightfield(Mesh mesh, RhinoDoc doc)
        {
            return IsHeightfieldBoundingBox(mesh.GetBoundingBox(true));
        }

        private static bool IsHeightfieldBoundingBox(BoundingBox bbox)
        {
            // An invalid box, such as the empty box, is never a heightfield.
            if (!bbox.IsValid) return false;
            var zSpan = bbox.Max.Z - bbox.Min.Z;
            // Anything less than 2 units tall is rejected, so flat or nearly flat sheets are never
            // terrain.
            if (zSpan < 2.0) return false;
            if (zSpan < 0.001) return false;
            var xySpan = (bbox.Max.X - bbox.Min.X) * (bbox.Max.Y - bbox.Min.Y);
            // Footprint area divided by height must exceed 10. Example: a 100 by 50 footprint that
            // is 5 tall gives 5000 / 5 = 1000, so it is terrain. A 3 by 3 footprint that is 3 tall
            // gives 9 / 3 = 3, so it is not terrain and becomes a road surface.
            return (xySpan / zSpan) > 10.0;
        }

        /// <summary>
        /// Gets HexId for object type based on MasterReferenceTable.
        /// </summary>
        private string GetHexIdForObjectType(ObjectType objectType)
        {
            // Each listed ObjectType maps to a fixed string that matches the HexId column of
            // MasterReferenceTable for the same ObjectTypeEnum name. Nothing links the two in
            // code, so an edit to one must be repeated in the other. Unlisted values, including
            // combined flags, return the None string.
            return objectType switch
            {
                ObjectType.None => "0x00000000",
                ObjectType.Point => "0x00000001",
                ObjectType.PointSet => "0x00000002",
                ObjectType.Curve => "0x00000004",
                ObjectType.Surface => "0x00000008",
                ObjectType.PolysrfFilter => "0x00000010",
                ObjectType.Annotation => "0x00000080",
                ObjectType.Light => "0x00000040",
                ObjectType.Mesh => "0x00000020",
                ObjectType.InstanceDefinition => "0x00000100",
                ObjectType.InstanceReference => "0x00000200",
                ObjectType.TextDot => "0x00000400",
                ObjectType.Hatch => "0x00000800",
                ObjectType.MorphControl => "0x00001000",
                ObjectType.SubD => "0x00002000",
                ObjectType.Brep => "0x00004000",
                ObjectType.Extrusion => "0x00008000",
                ObjectType.AnyObject => "0xFFFFFFFF",
                _ => "0x00000000"
            };
        }

        #endregion

        /// <summary>
        /// Result of classifying a single object.
        /// </summary>
        public record GeometryClassification(
            Guid ObjectId,
            string ObjectTypeName,
            string GeometryClassName,
            string SemanticClass,
            string SemanticCategory,
            string RecommendedPresetId,
            string RecommendedCategory,
            string RecommendedSubCategory,
            bool IsClosed,
            bool IsPlanar,
            string HexId,
            string WarningMessage);

        /// <summary>
        /// Master Reference Table for Rhino Object Types and Classes.
        /// Represents the complete mapping between UI categories, specific kinds,
        /// .NET geometry classes, ObjectType enum members, and their HexId equivalents.
        /// </summary>
        public static class MasterReferenceTable
        {
            /// <summary>
            /// No single column is unique across rows. Several Curve and Annotation kinds share one
            /// HexId, and Brep appears for both trimmed surfaces and Any Brep. A lookup by HexId or
            /// class must therefore decide whether it wants the first match or all matches.
            /// </summary>
            public static readonly List<RhinoObjectTypeInfo> AllTypes = new List<RhinoObjectTypeInfo>
            {
                // None type
                new RhinoObjectTypeInfo("None", "–", "–", "None", "0x00000000"),

                // Point objects
                new RhinoObjectTypeInfo("Point", "Point", "Point", "Point", "0x00000001"),

                // Point Cloud objects
                new RhinoObjectTypeInfo("Point Cloud", "Point Set", "PointCloud", "PointSet", "0x00000002"),

                // Curve types (mapped to Curve ObjectType)
                new RhinoObjectTypeInfo("Curve", "Line", "LineCurve", "Curve", "0x00000004"),
                new RhinoObjectTypeInfo("Curve", "Polyline", "PolylineCurve", "Curve", "0x00000004"),
                new RhinoObjectTypeInfo("Curve", "Arc", "ArcCurve", "Curve", "0x00000004"),
                new RhinoObjectTypeInfo("Curve", "Circle", "ArcCurve", "Curve", "0x00000004"),
                new RhinoObjectTypeInfo("Curve", "Ellipse", "NurbsCurve", "Curve", "0x00000004"),
                new RhinoObjectTypeInfo("Curve", "NURBS", "NurbsCurve", "Curve", "0x00000004"),
                new RhinoObjectTypeInfo("Curve", "Interpolated", "NurbsCurve", "Curve", "0x00000004"),
                new RhinoObjectTypeInfo("Curve", "Control Point", "NurbsCurve", "Curve", "0x00000004"),
                new RhinoObjectTypeInfo("Curve", "Helix / Spiral", "NurbsCurve", "Curve", "0x00000004"),
                new RhinoObjectTypeInfo("Curve", "PolyCurve (joined)", "PolyCurve", "Curve", "0x00000004"),

                // Surface types
                new RhinoObjectTypeInfo("Surface", "Untrimmed", "Surface / NurbsSurface", "Surface", "0x00000008"),
                new RhinoObjectTypeInfo("Surface", "Trimmed", "Brep", "Brep", "0x00004000"),

                // Polysurface types (mapped to PolysrfFilter ObjectType)
                new RhinoObjectTypeInfo("Polysurface", "Joined surfaces", "Brep", "PolysrfFilter", "0x00000010"),
                new RhinoObjectTypeInfo("Solid", "Closed polysurface", "Brep", "PolysrfFilter", "0x00000010"),

                // Extrusion objects
                new RhinoObjectTypeInfo("Extrusion", "Surface / Polysurface", "Extrusion", "Extrusion", "0x00008000"),

                // Mesh types
                new RhinoObjectTypeInfo("Mesh", "Polygon Mesh", "Mesh", "Mesh", "0x00000020"),

                // SubD types
                new RhinoObjectTypeInfo("SubD", "Subdivision Surface", "SubD", "SubD", "0x00002000"),

                // Annotation types (mapped to Annotation ObjectType)
                new RhinoObjectTypeInfo("Annotation", "Text", "TextEntity", "Annotation", "0x00000080"),
                new RhinoObjectTypeInfo("Annotation", "Dimension", "Dimension", "Annotation", "0x00000080"),
                new RhinoObjectTypeInfo("Annotation", "Leader", "Leader", "Annotation", "0x00000080"),
                new RhinoObjectTypeInfo("Annotation", "Angular / Radial Dim", "Dimension", "Annotation", "0x00000080"),

                // Text Dot objects
                new RhinoObjectTypeInfo("Text Dot", "Text Dot", "TextDot", "TextDot", "0x00000400"),

                // Hatch objects
                new RhinoObjectTypeInfo("Hatch", "Hatch", "Hatch", "Hatch", "0x00000800"),

                // Block objects
                new RhinoObjectTypeInfo("Block", "Definition", "InstanceDefinition", "InstanceDefinition", "0x00000100"),
                new RhinoObjectTypeInfo("Block", "Instance", "InstanceReferenceGeometry", "InstanceReference", "0x00000200"),

                // Light objects
                new RhinoObjectTypeInfo("Light", "Light Object", "Light", "Light", "0x00000040"),

                // Morph Control objects
                new RhinoObjectTypeInfo("Morph", "Morph Control", "MorphControl", "MorphControl", "0x00001000"),

                // Brep types
                new RhinoObjectTypeInfo("Brep", "Any Brep", "Brep", "Brep", "0x00004000"),

                // AnyObject type
                new RhinoObjectTypeInfo("Any", "Any Object", "–", "AnyObject", "0xFFFFFFFF")
            };

            /// <summary>
            /// Represents information about a Rhino object type
            /// </summary>
            public record RhinoObjectTypeInfo(
                string UICategory,
                string SpecificKind,
                string GeometryClass,
                string ObjectTypeEnum,
                string HexId);
        }
    }
}
