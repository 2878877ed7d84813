using System;
using System.Collections.Generic;
using Normero.Features.SunStudy.Handlers;

namespace Normero.Features.SunStudy.Core
{
    /// <summary>
    /// Snapshot of all sun study results at a point in time.
    /// </summary>
    public class AnalysisSnapshot
    {
        public DateTime CapturedAt { get; set; }
        public SunStudyConfig Config { get; set; }
        /// <summary>
        /// Keyed by surface object id, matching SurfaceSnapshotData.ObjectId.
        /// </summary>
        public Dictionary<Guid, SurfaceSnapshotData> Surfaces { get; set; } = new();
    }
}
