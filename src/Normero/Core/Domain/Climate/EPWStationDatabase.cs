/*
 * Holds the catalogue of weather stations and finds the one closest to a point. The station list
 * is read once, from a JSON resource embedded in the assembly, when the single instance is built.
 * If the resource is missing or fails to parse, the list stays empty and nearest-station lookups
 * throw. Distances are great-circle kilometres from the haversine formula, which the cache manager
 * also uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Normero.Core.Infrastructure.Services;

namespace Normero.Core.Domain.Climate
{
    public class EPWStationInfo
    {
        public string StationId { get; set; } = string.Empty;
        public string WmoRegion { get; set; } = string.Empty;
        public string CountryCode { get; set; } = string.Empty;
        public string StateCode { get; set; } = string.Empty;
        public string Location { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        /// <summary>
        /// When set, the download URL uses this path under the region folder instead of one built
        /// from CountryCode, StateCode and FileName.
        /// </summary>
        public string? OneBuildingRelPath { get; set; }

        /// <summary>
        /// Computed on read and left out of JSON; for Location Lyon and CountryCode FRA it gives
        /// "Lyon (FRA)".
        /// </summary>
        [JsonIgnore]
        public string DisplayName => $"{Location} ({CountryCode})";
    }

    public class EPWStationDatabase
    {
        private static readonly object _lock = new object();
        private static EPWStationDatabase? _instance;
        private List<EPWStationInfo> _stations = new List<EPWStationInfo>();

        private EPWStationDatabase()
        {
            LoadStations();
        }

        public static EPWStationDatabase Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new EPWStationDatabase();
                        }
                    }
                }
                return _instance;
            }
        }

        private void LoadStations()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                var resourceName = "Normero.Features.Climate.Data.epw-stations.json";
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    // A null stream means no resource has this exact name; the error is logged and
                    // the list stays empty.
                    if (stream == null)
                    {
                        PanelLogger.LogError($"EPWStationDatabase: Resource '{resourceName}' not found.");
                        return;
                    }
                    using (var reader = new StreamReader(stream))
                    {
                        var json = reader.ReadToEnd();
                        var stations = JsonConvert.DeserializeObject<List<EPWStationInfo>>(json);
                        if (stations != null)
                        {
                            _stations = stations;
                            PanelLogger.LogInfo($"EPWStationDatabase: Loaded {_stations.Count} stations.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"EPWStationDatabase: Error loading stations: {ex.Message}");
            }
        }

        /// <summary>
        /// Scans every station, and the strict comparison keeps the first of several stations at
        /// the same distance. The returned distance is in kilometres.
        /// </summary>
        public (EPWStationInfo Station, double DistanceKm) FindNearestStation(double latitude, double longitude)
        {
            if (_stations.Count == 0)
            {
                throw new InvalidOperationException("EPW station database is empty.");
            }

            EPWStationInfo? nearest = null;
            double minDistance = double.MaxValue;

            foreach (var station in _stations)
            {
                double distance = CalculateDistance(latitude, longitude, station.Latitude, station.Longitude);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    nearest = station;
                }
            }

            return (nearest!, minDistance);
        }

        /// <summary>
        /// Haversine distance on a sphere of radius 6371 km, taking degrees. From (0, 0) to (0, 1):
        /// dLon is 0.017453 rad, a is about 7.615e-5 and c is 0.017453, giving about 111.2 km.
        /// </summary>
        public static double CalculateDistance(double lat1, double lon1, double lat2, double lon2)
        {
            double dLat = ToRadians(lat2 - lat1);
            double dLon = ToRadians(lon2 - lon1);

            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                       Math.Cos(ToRadians(lat1)) * Math.Cos(ToRadians(lat2)) *
                       Math.Sin(dLon / 2) * Math.Sin(dLon / 2);

            // Using Atan2 of the two square roots stays well-behaved for points that are very
            // close together or nearly opposite.
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return 6371 * c; // Earth radius km
        }

        private static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

        /// <summary>
        /// Returns a new list, so callers cannot add or remove stations here, though the station
        /// objects themselves are shared.
        /// </summary>
        public List<EPWStationInfo> GetAllStations() => _stations.ToList();
    }
}
