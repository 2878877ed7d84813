using Normero.Features.Climate.Services;

namespace Normero.Features.Climate.Handlers
{
    /// <summary>
    /// Request for downloading EPW file
    /// </summary>
    public class DownloadEPWRequest
    {
        /// <summary>
        /// Latitude of the location (null to auto-select from Rhino geo-location)
        /// </summary>
        public double? Latitude { get; set; }

        /// <summary>
        /// Longitude of the location (null to auto-select from Rhino geo-location)
        /// </summary>
        public double? Longitude { get; set; }

        /// <summary>
        /// Whether to auto-select location from Rhino geo-location
        /// </summary>
        public bool AutoSelect { get; set; } = true;
    }

    /// <summary>
    /// Response from EPW download operation
    /// </summary>
    public class DownloadEPWResponse
    {
        /// <summary>
        /// Whether the download was successful
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Local path to the downloaded EPW file
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Station name from the EPW header
        /// </summary>
        public string StationName { get; set; }

        /// <summary>
        /// Distance to the weather station in kilometers
        /// </summary>
        public double Distance { get; set; }

        /// <summary>
        /// Error message if the operation failed
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// Whether the file was retrieved from cache
        /// </summary>
        public bool FromCache { get; set; }
    }

    /// <summary>
    /// Request for getting EPW station information without downloading
    /// </summary>
    public class GetEPWInfoRequest
    {
        /// <summary>
        /// Latitude of the location
        /// </summary>
        public double? Latitude { get; set; }

        /// <summary>
        /// Longitude of the location
        /// </summary>
        public double? Longitude { get; set; }
    }

    /// <summary>
    /// Response with EPW station information
    /// </summary>
    public class GetEPWInfoResponse
    {
        /// <summary>
        /// Whether the operation was successful
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Station name
        /// </summary>
        public string StationName { get; set; }

        /// <summary>
        /// Distance to station in kilometers
        /// </summary>
        public double DistanceKm { get; set; }

        /// <summary>
        /// Error message if failed
        /// </summary>
        public string Error { get; set; }
    }

    // Fase 7A — EPW Intelligence handlers (D-12.11C-63)
    /// <summary>
    /// Request for the EPW visualization payload.
    /// When EpwPath is given, parses that file; otherwise resolves the auto-downloaded file
    /// from the EPW cache (same selection as the Send to Rhino step).
    /// </summary>
    public class GetEPWVizRequest
    {
        /// <summary>
        /// Coordinates are optional. When EpwPath is set, the file at that path is parsed and the
        /// coordinates are not needed for selection.
        /// </summary>
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string EpwPath { get; set; }
    }

    /// <summary>
    /// Response with the EPW visualization payload
    /// </summary>
    public class GetEPWVizResponse
    {
        public bool Success { get; set; }
        /// <summary>
        /// The payload is null when Success is false, and Error explains the failure.
        /// </summary>
        public EPWVizAggregator.EPWVizDataDto Data { get; set; }
        public string Error { get; set; }
    }

    // Fase 7A — Scenario Intelligence handlers (D-12.11G-44)
    public class GetEPWCachedPathRequest
    {
        /// <summary>
        /// Both are nullable so callers can leave location unset.
        /// </summary>
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
    }

    public class GetEPWCachedPathResponse
    {
        /// <summary>
        /// On success, FilePath points to the cached file and the station fields describe it.
        /// Otherwise Error is set.
        /// </summary>
        public bool Success { get; set; }
        public string FilePath { get; set; }
        public string StationName { get; set; }
        public double DistanceKm { get; set; }
        public string Error { get; set; }
    }
}
