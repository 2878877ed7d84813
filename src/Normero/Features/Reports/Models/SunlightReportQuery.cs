using System.Collections.Generic;

namespace Normero.Features.Reports.Models
{
    /// <summary>
    /// Query parameters for generating a sunlight report.
    /// </summary>
    public class SunlightReportQuery
    {
        /// <summary>
        /// Optional set of Rhino object IDs to filter results.
        /// If empty, all analyzed objects are included.
        /// </summary>
        public List<string> ObjectIds { get; set; } = new List<string>();

        /// <summary>
        /// Minimum hours to include in the distribution (bucket left edge).
        /// Defaults to 0.0.
        /// </summary>
        public float? MinHours { get; set; }

        /// <summary>
        /// Maximum hours to include in the distribution (bucket right edge).
        /// Defaults to 24.0.
        /// </summary>
        public float? MaxHours { get; set; }

        /// <summary>
        /// Preferred number of distribution buckets (3-14).
        /// Defaults to 10.
        /// </summary>
        public int? BucketCount { get; set; }
    }
}
