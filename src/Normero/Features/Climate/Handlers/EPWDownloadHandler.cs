/*
 * Resolves a latitude and longitude, either from the request or from the shared project location,
 * and uses it to find the nearest EPW weather station. From that station the handler can download
 * its file, report its name and distance, build a visualization payload from the parsed file, or
 * look up an already cached file without downloading. All four handlers share the same flow: pick
 * the coordinates, call FindNearestStation, then act on the station returned. Each handler catches
 * every exception and returns it as Success = false with the message, so callers always get a
 * response object and never an exception.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Text.Json;
using Normero.Core.Domain.Climate;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Location.Services;

namespace Normero.Features.Climate.Handlers
{
    public class EPWDownloadHandler
    {
        private readonly IBridge _bridge;
        private readonly IPanelStateManager _stateManager;
        private readonly EPWStationDatabase _stationDb;
        private readonly EPWDownloaderService _downloader;
        private readonly EPWCacheManager _cacheManager;
        private readonly LocationService _locationService;

        /// <summary>
        /// The climate services come from their static Instance properties rather than from
        /// parameters, so every handler instance works against the same station database,
        /// downloader metadata and location state; only the bridge and the panel state manager are
        /// injected.
        /// </summary>
        public EPWDownloadHandler(IBridge bridge, IPanelStateManager stateManager)
        {
            _bridge = bridge;
            _stateManager = stateManager;
            _stationDb = EPWStationDatabase.Instance;
            _downloader = EPWDownloaderService.Instance;
            _cacheManager = EPWCacheManager.Instance;
            _locationService = LocationService.Instance;
        }

        /// <summary>
        /// Downloads the nearest station's EPW file and reports where it was stored. With
        /// AutoSelect true (the default), any Latitude or Longitude in the request is ignored and
        /// the project location is used instead. For example, AutoSelect = false with Latitude =
        /// 40.4 and Longitude = null returns the "required" error before any station lookup is
        /// made.
        /// </summary>
        public async Task<DownloadEPWResponse> HandleDownloadEPWAsync(DownloadEPWRequest request)
        {
            PanelLogger.LogInfo("EPWDownloadHandler: HandleDownloadEPWAsync CALLED");
            try
            {
                double lat, lon;
                string placeName = "Current Project";

                if (request.AutoSelect)
                {
                    var location = _locationService.GetLocation();
                    lat = location.Latitude;
                    lon = location.Longitude;
                    placeName = location.PlaceName;
                }
                else
                {
                    if (!request.Latitude.HasValue || !request.Longitude.HasValue)
                    {
                        return new DownloadEPWResponse { Success = false, Error = "Latitude and Longitude required for manual selection." };
                    }
                    lat = request.Latitude.Value;
                    lon = request.Longitude.Value;
                    placeName = "Manual Location";
                }

                // The distance is in kilometres. It is logged with two decimals and returned
                // unrounded in the response.
                var (station, distance) = _stationDb.FindNearestStation(lat, lon);
                PanelLogger.LogInfo($"EPWDownloadHandler: Nearest station to {placeName} is {station.DisplayName} ({distance:F2} km away)");

                var metadata = _downloader.GetMetadata();
                // This is read before the download call, so FromCache reports whether the metadata
                // already held an entry with this StationId when the request arrived, not what the
                // download call then did.
                bool alreadyCached = metadata.Downloads.Any(d => d.StationId == station.StationId);

                var location2 = new AssociatedLocation { Lat = lat, Lon = lon, PlaceName = placeName };
                string filePath = await _downloader.DownloadStationEPWAsync(station, location2);

                return new DownloadEPWResponse
                {
                    Success = true,
                    FilePath = filePath,
                    StationName = station.DisplayName,
                    Distance = distance,
                    FromCache = alreadyCached
                };
            }
            catch (Exception ex)
            {
                // Failures from the location lookup, the station search or the download all end
                // here as Success = false carrying the exception message. Nothing is rethrown.
                PanelLogger.LogError("EPWDownloadHandler: ERROR in HandleDownloadEPWAsync: " + ex.Message);
                return new DownloadEPWResponse { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Reports the nearest station's name and distance without any download or cache access.
        /// The work is synchronous and is wrapped in a completed Task. The request coordinates are
        /// used only when both are present; if either one is missing, the project location is used.
        /// </summary>
        public Task<GetEPWInfoResponse> HandleGetEPWInfoAsync(GetEPWInfoRequest request)
        {
            try
            {
                double lat, lon;
                if (request.Latitude.HasValue && request.Longitude.HasValue)
                {
                    lat = request.Latitude.Value;
                    lon = request.Longitude.Value;
                }
                else
                {
                    var location = _locationService.GetLocation();
                    lat = location.Latitude;
                    lon = location.Longitude;
                }

                var (station, distance) = _stationDb.FindNearestStation(lat, lon);
                return Task.FromResult(new GetEPWInfoResponse { Success = true, StationName = station.DisplayName, DistanceKm = distance });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("EPWDownloadHandler: GetEPWInfo error: " + ex.Message);
                return Task.FromResult(new GetEPWInfoResponse { Success = false, Error = ex.Message });
            }
        }

        /// <summary>
        /// Builds the visualization payload. A supplied EpwPath is used only when it is non-blank
        /// and the file exists. Otherwise the method falls back to the nearest station for the
        /// given or project coordinates and fetches its file through the downloader, so an invalid
        /// path does not produce an error by itself.
        /// </summary>
        public async Task<GetEPWVizResponse> HandleGetEPWVizAsync(GetEPWVizRequest request)
        {
            try
            {
                string filePath;

                if (!string.IsNullOrWhiteSpace(request.EpwPath) && File.Exists(request.EpwPath))
                {
                    // Use the attached EPW file directly — no network needed
                    filePath = request.EpwPath.Trim();
                    PanelLogger.LogInfo("EPWDownloadHandler: GetEPWViz using attached EPW file: " + filePath);
                }
                else
                {
                    double lat, lon;
                    if (request.Latitude.HasValue && request.Longitude.HasValue)
                    {
                        lat = request.Latitude.Value;
                        lon = request.Longitude.Value;
                    }
                    else
                    {
                        var location = _locationService.GetLocation();
                        lat = location.Latitude;
                        lon = location.Longitude;
                    }

                    var (station, _) = _stationDb.FindNearestStation(lat, lon);
                    // "Viz" is the place label recorded with the download for this path, in place
                    // of a project or manual place name.
                    var location2 = new AssociatedLocation { Lat = lat, Lon = lon, PlaceName = "Viz" };
                    filePath = await _downloader.DownloadStationEPWAsync(station, location2);
                }

                // Reading the file and aggregating it run inside Task.Run, so the file work
                // happens on a thread-pool thread. Because of ConfigureAwait(false), the response
                // that follows may also be built on that thread rather than on the caller's
                // context.
                var vizData = await Task.Run(() =>
                {
                    var reader = new EPWReader();
                    var data = reader.LoadFile(filePath);
                    return Normero.Features.Climate.Services.EPWVizAggregator.Aggregate(data);
                }).ConfigureAwait(false);

                return new GetEPWVizResponse { Success = true, Data = vizData };
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("EPWDownloadHandler: GetEPWViz error: " + ex.Message);
                return new GetEPWVizResponse { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Returns the absolute cached file path of the nearest EPW station for the given
        /// (or default) location. Unlike HandleGetEPWInfoAsync this also resolves the
        /// full path so callers can attach the file without triggering a download.
        /// Returns FilePath = null when no cached EPW exists for that station.
        /// </summary>
        public Task<GetEPWCachedPathResponse> HandleGetEPWCachedPathAsync(GetEPWCachedPathRequest request)
        {
            try
            {
                double lat, lon;
                if (request.Latitude.HasValue && request.Longitude.HasValue)
                {
                    lat = request.Latitude.Value;
                    lon = request.Longitude.Value;
                }
                else
                {
                    var location = _locationService.GetLocation();
                    lat = location.Latitude;
                    lon = location.Longitude;
                }

                var (station, distKm) = _stationDb.FindNearestStation(lat, lon);

                var metadata = _downloader.GetMetadata();
                // Entries are matched by StationId. If several entries share that id, the first
                // one wins.
                var entry = metadata.Downloads.FirstOrDefault(d => d.StationId == station.StationId);

                // A station with no cache entry is not treated as an error: the response has
                // Success = true, a null FilePath, and still carries the station name and
                // distance.
                if (entry == null)
                {
                    return Task.FromResult(new GetEPWCachedPathResponse
                    {
                        Success = true,
                        FilePath = null,
                        StationName = station.DisplayName,
                        DistanceKm = distKm
                    });
                }

                // The metadata stores paths relative to the cache directory. If an entry exists
                // but its file is no longer on disk, the result is the same null-path success as
                // when there is no entry at all.
                var absolutePath = Path.Combine(_downloader.GetCacheDirectory(), entry.RelativePath);
                if (!File.Exists(absolutePath))
                {
                    return Task.FromResult(new GetEPWCachedPathResponse
                    {
                        Success = true,
                        FilePath = null,
                        StationName = station.DisplayName,
                        DistanceKm = distKm
                    });
                }

                return Task.FromResult(new GetEPWCachedPathResponse
                {
                    Success = true,
                    FilePath = absolutePath,
                    StationName = station.DisplayName,
                    DistanceKm = distKm
                });
            }
            catch (System.Exception ex)
            {
                PanelLogger.LogError("EPWDownloadHandler: GetEPWCachedPath error: " + ex.Message);
                return Task.FromResult(new GetEPWCachedPathResponse { Success = false, Error = ex.Message });
            }
        }
    }
}
