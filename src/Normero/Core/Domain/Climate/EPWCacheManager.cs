/*
 * Keeps the weather-file cache small by pruning downloads after the model's location changes. The
 * single instance subscribes to the location service's sync event when it is first created, so
 * pruning only happens after Instance has been read once. Each prune reads the downloader's live
 * metadata and protects the three most recently downloaded stations. Every other entry whose
 * associated location lies more than 50 km from the new location is removed through the
 * downloader. A manual clear removes every entry the same way.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Location.Services;
using Normero.Features.Area.Storage;

namespace Normero.Core.Domain.Climate
{
    public class EPWCacheManager
    {
        private static readonly object _lock = new object();
        private static EPWCacheManager? _instance;
        
        private readonly EPWDownloaderService _downloader;
        private readonly LocationService _locationService;

        /// <summary>
        /// Compared against the great-circle distance from the current location to each entry's
        /// AssociatedLocation, not to the station itself. Half a degree of latitude is about 55.6
        /// km, so such an entry is pruned unless it is among the newest three.
        /// </summary>
        private const double DistanceThresholdKm = 50.0;
        private const int MaxCachedFiles = 3;

        private EPWCacheManager()
        {
            _downloader = EPWDownloaderService.Instance;
            _locationService = LocationService.Instance;
            _locationService.LocationSyncedFromRhino += OnLocationChanged;
            
            PanelLogger.LogInfo("EPWCacheManager: Subscribed to location change events.");
        }

        public static EPWCacheManager Instance
        {
            get
            {
                // Double-checked lock: the outer test avoids locking once the instance exists, and
                // the inner one stops two threads that both saw null from each building an
                // instance and subscribing twice.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new EPWCacheManager();
                        }
                    }
                }
                return _instance;
            }
        }

        private void OnLocationChanged(LocationState? newLocation)
        {
            // A null location means none is known, so nothing is pruned.
            if (newLocation == null) return;

            PanelLogger.LogInfo($"EPWCacheManager: Location changed to {newLocation.PlaceName}. Checking cache...");
            CleanupOldCache(newLocation);
        }

        public void CleanupOldCache(LocationState currentLocation)
        {
            try
            {
                var metadata = _downloader.GetMetadata();
                if (metadata.Downloads.Count == 0) return;

                // 1. Identify entries to keep (top 3 most recent)
                var toKeep = metadata.Downloads
                    .OrderByDescending(d => d.DownloadDate)
                    .Take(MaxCachedFiles)
                    .ToList();

                // 2. Identify entries to delete (far away AND not in toKeep)
                var toDelete = metadata.Downloads
                    .Where(d => !toKeep.Any(k => k.StationId == d.StationId))
                    .Where(d => {
                        double dist = EPWStationDatabase.CalculateDistance(
                            currentLocation.Latitude, currentLocation.Longitude,
                            d.AssociatedLocation.Lat, d.AssociatedLocation.Lon);
                        return dist > DistanceThresholdKm;
                    })
                    .ToList();

                // Both lists are built with ToList before this loop, so removing entries from
                // Downloads inside it does not disturb their enumeration.
                if (toDelete.Count > 0)
                {
                    PanelLogger.LogInfo($"EPWCacheManager: Cleaning up {toDelete.Count} old EPW files from cache.");
                    foreach (var entry in toDelete)
                    {
                        PanelLogger.LogInfo($"EPWCacheManager: Deleting far-away station {entry.StationId} ({entry.FileName})");
                        _downloader.RemoveEntry(entry.StationId);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a failed prune never reaches the location
                // event that triggered it. Entries removed before the failure stay removed.
                PanelLogger.LogError($"EPWCacheManager: Error during cache cleanup: {ex.Message}");
            }
        }

        public void ClearAllCache()
        {
            try
            {
                var metadata = _downloader.GetMetadata();
                // Station IDs are copied into a separate list first, because RemoveEntry removes
                // from this same Downloads list.
                var toDelete = metadata.Downloads.Select(d => d.StationId).ToList();
                PanelLogger.LogInfo($"EPWCacheManager: Manual clear of {toDelete.Count} cached files.");
                foreach (var stationId in toDelete)
                {
                    _downloader.RemoveEntry(stationId);
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"EPWCacheManager: Error during manual cache clear: {ex.Message}");
            }
        }
    }
}
