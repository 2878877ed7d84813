using System;
using System.Collections.Generic;
using Normero.Features.Area.Storage;

namespace Normero.Features.Reports.Core
{
    /// <summary>
    /// Base class for all report data models.
    /// Common properties across all report types.
    /// </summary>
    public abstract class ReportDataBase
    {
        /// <summary>Unique identifier for this report generation</summary>
        public string Id { get; set; } = System.Guid.NewGuid().ToString();

        /// <summary>Report type: "sunlight", "noise", "view"</summary>
        public string Type { get; set; } = string.Empty;

        /// <summary>When this report was generated (UTC)</summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;

        /// <summary>Project location used for the analysis</summary>
        public LocationState? Location { get; set; }

        /// <summary>Optional session metadata</summary>
        public Dictionary<string, object> Metadata { get; set; } = new();
    }
}
