using System.Collections.Generic;
using Rhino.Geometry;

namespace Normero.Features.Area.Core
{
    /// <summary>
    /// Stores area breakdown per category (floor/roof/facade)
    /// </summary>
    public class AreaBreakdown
    {
        /// <summary>Numeric area value in millimeters²</summary>
        public double FloorArea { get; set; }

        /// <summary>Numeric area value in millimeters²</summary>
        public double FacadeArea { get; set; }

        /// <summary>Numeric area value in millimeters²</summary>
        public double RoofArea { get; set; }

        /// <summary>Number of levels calculated</summary>
        public int LevelCount { get; set; }

        /// <summary>Perimeter derived from Brep horizontal rings</summary>
        public double Perimeter { get; set; }

        /// <summary>Volume derived from Brep or mesh volume calculation</summary>
        public double Volume { get; set; }

        /// <summary>Geometry type detected during analysis</summary>
        public AreaGeometryType GeometryType { get; set; }

        /// <summary>Optional cluster id associated with this breakdown</summary>
        public int? ClusterId { get; set; }

        /// <summary>Optional context-derived weight affecting auto-classification</summary>
        public double? ContextWeight { get; set; }

        /// <summary>Id of matched SpaceNode from ContextGraph — null if no context match</summary>
        public System.Guid? SpaceId { get; set; }

        /// <summary>Semantic type from matched SpaceNode — null if no context match</summary>
        public string SemanticType { get; set; }

        /// <summary>Error message if deconstruction failed (for UI display)</summary>
        public string ErrorMessage { get; set; } = null;

        /// <summary>Coverage method label, e.g. "IntersectionSum (floors=2)" or "SingleFootprint (floors=1)"</summary>
        public string CoverageMethod { get; set; } = null;

        /// <summary>Stack method label, e.g. "SectionArea×2 (clean stack)" or "Impossible — ..."</summary>
        public string StackMethod { get; set; } = null;

        /// <summary>Total Brep surface area AFTER trim/Booleans — for conservation check.</summary>
        public double TotalBrepArea { get; set; } = 0.0;

        /// <summary>Sum of Floor + Roof + Facade + Soffit areas. Should ≈ TotalBrepArea.</summary>
        public double ClassifiedArea { get; set; } = 0.0;

        /// <summary>
        /// Face counts per category, kept beside the area totals so a gap between ClassifiedArea
        /// and TotalBrepArea can be traced to how many faces went to each bucket. Soffit faces have
        /// no area property of their own here; their area only shows up inside ClassifiedArea.
        /// </summary>
        public int FloorFaceCount { get; set; } = 0;
        public int RoofFaceCount { get; set; } = 0;
        public int FacadeFaceCount { get; set; } = 0;
        /// <summary>
        /// Soffit is counted separately from Floor, Roof and Facade so that underside faces are not
        /// folded into any of the three reported areas.
        /// </summary>
        public int SoffitFaceCount { get; set; } = 0;

        /// <summary>
        /// Per-face audit data captured during DetermineBuildingArea classification.
        /// Shows exactly what Area API returned and how each face was classified.
        /// </summary>
        public List<FaceAnalysisResult> FaceAnalysisResults { get; set; } = null;
    }
}
