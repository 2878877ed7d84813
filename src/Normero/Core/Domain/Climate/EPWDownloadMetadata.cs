/*
 * Holds the cache index that the downloader serializes to JSON: one entry per downloaded station
 * file, plus an optional site address.
 */
using System;
using System.Collections.Generic;

namespace Normero.Core.Domain.Climate
{
    public class EPWDownloadMetadata
    {
        public List<EPWDownloadEntry> Downloads { get; set; } = new List<EPWDownloadEntry>();
        /// <summary>Weather-file site to download from; unset means climate.onebuilding.org.</summary>
        public string? BaseUrl { get; set; }
    }

    public class EPWDownloadEntry
    {
        public string StationId { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        /// <summary>
        /// File path relative to the cache directory; readers combine it with that directory.
        /// </summary>
        public string RelativePath { get; set; } = string.Empty;
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public DateTime DownloadDate { get; set; }
        /// <summary>
        /// The location the download was requested for. Cache pruning measures distance from this,
        /// not from the station's Latitude and Longitude.
        /// </summary>
        public AssociatedLocation AssociatedLocation { get; set; } = new AssociatedLocation();
    }

    public class AssociatedLocation
    {
        public double Lat { get; set; }
        public double Lon { get; set; }
        public string PlaceName { get; set; } = string.Empty;
    }
}
