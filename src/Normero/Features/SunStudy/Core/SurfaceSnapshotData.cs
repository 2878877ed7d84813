using System;
using System.Collections.Generic;
using Normero.Core.Geometry;
using Normero.Features.SunStudy.Handlers;

namespace Normero.Features.SunStudy.Core
{
    /// <summary>
    /// Per-surface cached data stored in the analysis snapshot.
    /// </summary>
    public class SurfaceSnapshotData
    {
        /// <summary>
        /// Identity fields for the surface this snapshot entry belongs to.
        /// </summary>
        public string ObjectName { get; set; } = "";
        public Guid ObjectId { get; set; }
        public List<GridGenerator.GridPoint> GridPoints { get; set; } = new();
        public int GridU { get; set; }
        public int GridV { get; set; }

        /// <summary>
        /// Per-grid-point illuminance array: index [i] corresponds to
        /// GridPoints[i].
        ///
        /// Empty array means not yet computed.
        /// </summary>
        public float[] Values { get; set; } = Array.Empty<float>();
        /// <summary>
        /// The per-surface summary, defaulting to an empty result rather than null.
        /// </summary>
        public SunStudyResult SummaryResult { get; set; } = new();

        /// <summary>
        /// Routing strategy applied during ray-cast.
        /// </summary>
        public int Route { get; set; }

        /// <summary>
        /// Per-(sampleIdx, edgeIdx) projected T of the
        /// boundary ray. Null when boundary sampling was disabled or produced no samples
        /// on this surface.
        /// </summary>
        public Dictionary<(int SampleIdx, int EdgeIdx), float>? EdgeBoundaryT { get; set; }

        /// <summary>
        /// Per-cell-centre hit-validity dict.
        /// True when the cell-centre ray returned a valid face-hit on the surface; false
        /// when it missed.
        /// </summary>
        public Dictionary<int, bool>? CellCentreValid { get; set; }
    }
}
