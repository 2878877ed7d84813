using System.Collections.Generic;

namespace Normero.Features.Reports.Models
{
    /// <summary>
    /// Query parameters for generating a view report.
    /// </summary>
    public class ViewReportQuery
    {
        /// <summary>
        /// Optional set of observer IDs to filter results.
        /// If empty, all analyzed observers are included.
        /// </summary>
        public List<string> ObjectIds { get; set; } = new List<string>();

        /// <summary>
        /// Minimum visibility percentage to include in the distribution (bucket left edge).
        /// Defaults to 0.0.
        /// </summary>
        public float? MinVisibility { get; set; }

        /// <summary>
        /// Maximum visibility percentage to include in the distribution (bucket right edge).
        /// Defaults to 100.0.
        /// </summary>
        public float? MaxVisibility { get; set; }

        /// <summary>
        /// Preferred number of distribution buckets (3-14).
        /// Defaults to 10.
        /// </summary>
        public int? BucketCount { get; set; }
    }
}
