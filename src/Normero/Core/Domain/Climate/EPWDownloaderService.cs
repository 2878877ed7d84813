/*
 * Downloads, caches and indexes weather files for climate stations. A single instance owns an HTTP
 * client, a cache folder under the user's local application data, and the metadata index saved
 * beside the files; the index is read once at construction and rewritten after each change. A
 * download request first looks for a cached file by station ID. Otherwise it builds an archive URL
 * from the station's WMO region and path fields, fetches and unpacks the zip, and records the new
 * entry. Other code reads the live index, asks for the newest file still on disk, or removes
 * entries one station at a time.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Normero.Core.Infrastructure.Services;
using System.Collections.Generic;
using System.Linq;

namespace Normero.Core.Domain.Climate
{
    public class EPWDownloaderService
    {
        private static readonly object _lock = new object();
        private static EPWDownloaderService? _instance;
        
        private readonly HttpClient _httpClient;
        private readonly string _cacheDir;
        private readonly string _metadataPath;
        private EPWDownloadMetadata _metadata = new EPWDownloadMetadata();

        /// <summary>
        /// Maps the region digit stored on a station to the folder-name suffix used in URLs; a
        /// region outside "1" to "7" makes the download throw.
        /// </summary>
        private static readonly Dictionary<string, string> WmoRegionNames = new Dictionary<string, string>
        {
            { "1", "Africa" },
            { "2", "Asia" },
            { "3", "South_America" },
            { "4", "North_and_Central_America" },
            { "5", "Southwest_Pacific" },
            { "6", "Europe" },
            { "7", "Antarctica" }
        };

        private EPWDownloaderService()
        {
            _httpClient = new HttpClient();
            // Five minutes, against HttpClient's default of 100 seconds, bounds each archive
            // request, including reading its body.
            _httpClient.Timeout = TimeSpan.FromMinutes(5);

            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _cacheDir = Path.Combine(localAppData, "Normero", "climate");
            if (!Directory.Exists(_cacheDir))
            {
                Directory.CreateDirectory(_cacheDir);
            }

            _metadataPath = Path.Combine(_cacheDir, "cache_metadata.json");
            // A missing or unreadable index leaves the empty metadata from the field initializer,
            // so the service starts with no cached entries.
            LoadMetadata();
        }

        public static EPWDownloaderService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new EPWDownloaderService();
                        }
                    }
                }
                return _instance;
            }
        }

        private void LoadMetadata()
        {
            try
            {
                if (File.Exists(_metadataPath))
                {
                    var json = File.ReadAllText(_metadataPath);
                    var metadata = JsonConvert.DeserializeObject<EPWDownloadMetadata>(json);
                    if (metadata != null)
                    {
                        _metadata = metadata;
                    }
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"EPWDownloaderService: Error loading metadata: {ex.Message}");
            }
        }

        /// <summary>
        /// Rewrites the whole index after every change. A failed write is only logged, so the
        /// in-memory list keeps the caller's change while the file keeps its older contents.
        /// </summary>
        private void SaveMetadata()
        {
            try
            {
                var json = JsonConvert.SerializeObject(_metadata, Formatting.Indented);
                File.WriteAllText(_metadataPath, json);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"EPWDownloaderService: Error saving metadata: {ex.Message}");
            }
        }

        public async Task<string> DownloadStationEPWAsync(EPWStationInfo station, AssociatedLocation location)
        {
            // 1. Check cache first
            var existing = _metadata.Downloads.FirstOrDefault(d => d.StationId == station.StationId);
            // A cache hit needs both the index entry and the file. An entry whose file was deleted
            // is dropped and saved, and then the station is downloaded again.
            if (existing != null)
            {
                var fullPath = Path.Combine(_cacheDir, existing.RelativePath);
                if (File.Exists(fullPath))
                {
                    PanelLogger.LogInfo($"EPWDownloaderService: Using cached EPW for {station.DisplayName}");
                    return fullPath;
                }
                // If file is missing, remove from metadata
                _metadata.Downloads.Remove(existing);
                SaveMetadata();
            }

            // 2. Build download URL and attempt download
            PanelLogger.LogInfo($"EPWDownloaderService: Downloading EPW for {station.DisplayName}...");
            
            string url;
            // An unset BaseUrl falls back to the default site. Only the site part of the URL can
            // be redirected; the folder layout after it stays fixed.
            var site = _metadata.BaseUrl ?? "https://climate.onebuilding.org";
            // Both branches look up the region name, so for WmoRegion "6" the path begins
            // WMO_Region_6_Europe. The throw comes before the try block, so it reaches the caller
            // without the download error log.
            if (!string.IsNullOrEmpty(station.OneBuildingRelPath))
            {
                // Format: https://climate.onebuilding.org/WMO_Region_1_Africa/AGO_Angola/Benguela_AB/AGO_Luanda_AB.003680_ASHRAE2017.zip
                if (!WmoRegionNames.TryGetValue(station.WmoRegion, out var regionName))
                {
                    throw new Exception($"Unknown WMO region: {station.WmoRegion}");
                }
                url = $"{site}/WMO_Region_{station.WmoRegion}_{regionName}/{station.OneBuildingRelPath}";
            }
            else
            {
                // Fallback format: https://climate.onebuilding.org/WMO_Region_1_Africa/DZA_Algeria/001_Algeria_Algiers/DZA_AG_Algiers_604050_TMYx.zip
                if (!WmoRegionNames.TryGetValue(station.WmoRegion, out var regionName))
                {
                    throw new Exception($"Unknown WMO region: {station.WmoRegion}");
                }
                // Without a stored relative path, the folder is CountryCode_StateCode and the
                // archive name is FileName plus .zip.
                url = $"{site}/WMO_Region_{station.WmoRegion}_{regionName}/{station.CountryCode}_{station.StateCode}/{station.FileName}.zip";
            }

            try
            {
                using (var response = await _httpClient.GetAsync(url))
                {
                    response.EnsureSuccessStatusCode();
                    using (var contentStream = await response.Content.ReadAsStreamAsync())
                    using (var archive = new ZipArchive(contentStream))
                    {
                        // Takes the first entry whose name ends in .epw, in any letter case; other
                        // files in the archive are ignored.
                        var entry = archive.Entries.FirstOrDefault(e => e.FullName.EndsWith(".epw", StringComparison.OrdinalIgnoreCase));
                        if (entry == null)
                        {
                            throw new Exception("EPW file not found in ZIP archive.");
                        }

                        // The saved name comes from the station's FileName, not from the archive
                        // entry, and an existing file of that name is overwritten.
                        var fileName = station.FileName + ".epw";
                        var localPath = Path.Combine(_cacheDir, fileName);
                        entry.ExtractToFile(localPath, true);

                        // Update metadata
                        var newEntry = new EPWDownloadEntry
                        {
                            StationId = station.StationId,
                            FileName = fileName,
                            RelativePath = fileName,
                            Latitude = station.Latitude,
                            Longitude = station.Longitude,
                            DownloadDate = DateTime.UtcNow,
                            AssociatedLocation = location
                        };

                        // The entry is added only after extraction succeeds, so a failed download
                        // leaves no index entry for the station.
                        _metadata.Downloads.Add(newEntry);
                        SaveMetadata();

                        PanelLogger.LogInfo($"EPWDownloaderService: Successfully downloaded and cached {fileName}");
                        return localPath;
                    }
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"EPWDownloaderService: Error downloading EPW from {url}: {ex.Message}");
                // Errors are logged with the URL and then rethrown, unlike in the metadata
                // methods, so callers see download failures.
                throw;
            }
        }

        public string GetCacheDirectory() => _cacheDir;

        /// <summary>
        /// Returns the service's own metadata object, so callers share its Downloads list and see
        /// later additions and removals.
        /// </summary>
        public EPWDownloadMetadata GetMetadata() => _metadata;

        public string? GetMostRecentEpwPath()
        {
            // Orders newest first by DownloadDate and skips entries whose file is gone, without
            // removing them; returns null when no cached file exists.
            var mostRecent = _metadata.Downloads
                .OrderByDescending(d => d.DownloadDate)
                .FirstOrDefault(d => File.Exists(Path.Combine(_cacheDir, d.RelativePath)));

            if (mostRecent == null) return null;
            return Path.Combine(_cacheDir, mostRecent.RelativePath);
        }

        public void RemoveEntry(string stationId)
        {
            // An unknown station ID does nothing. A file that cannot be deleted is left on disk,
            // but its entry is still removed and the index saved.
            var entry = _metadata.Downloads.FirstOrDefault(d => d.StationId == stationId);
            if (entry != null)
            {
                var fullPath = Path.Combine(_cacheDir, entry.RelativePath);
                if (File.Exists(fullPath))
                {
                    try
                    {
                        File.Delete(fullPath);
                    }
                    catch { /* Ignore if file is locked */ }
                }

                _metadata.Downloads.Remove(entry);
                SaveMetadata();
            }
        }
    }
}
