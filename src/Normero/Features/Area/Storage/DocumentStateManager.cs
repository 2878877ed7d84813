/*
 * Holds a single shared location and a preset-library JSON string in memory for the whole process.
 * Both are read and written under the same static lock that guards creating the instance. The
 * location is copied on the way in and on the way out, so no caller ever holds the stored object;
 * a null PlaceName is stored and returned as "". A null location passed to the setter is logged
 * and ignored, so the previous value stays.
 */
namespace Normero.Features.Area.Storage
{
    /// <summary>
    /// Manages state in memory (no persistence - fully standalone)
    /// </summary>
    public class DocumentStateManager
    {
        /// <summary>
        /// The same lock object serves both lazy creation and every state read or write.
        /// </summary>
        private static readonly object _lock = new object();
        private static DocumentStateManager _instance;

        public static DocumentStateManager Instance
        {
            get
            {
                // Double-checked creation: the unlocked check avoids taking the lock once the
                // instance exists, and the locked check stops two threads that both saw null from
                // building two instances.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new DocumentStateManager();
                        }
                    }
                }
                return _instance;
            }
        }

        private LocationState _locationState;

        private DocumentStateManager()
        {
            // Initialize with default values (Copenhagen)
            _locationState = new LocationState
            {
                Latitude = 55.6761,
                Longitude = 12.5683,
                PlaceName = "Copenhagen, Denmark",
                Timezone = 1.0
            };
        }

        public LocationState GetLocationState()
        {
            lock (_lock)
            {
                // A fresh copy is returned, so changes the caller makes to it never reach the
                // stored state.
                return new LocationState
                {
                    Latitude = _locationState.Latitude,
                    Longitude = _locationState.Longitude,
                    PlaceName = _locationState.PlaceName ?? "",
                    Timezone = _locationState.Timezone
                };
            }
        }

        public void SetLocationState(LocationState location)
        {
            if (location == null)
            {
                // A null argument leaves the current location unchanged; it only adds a log line.
                Normero.Core.Infrastructure.Services.PanelLogger.LogToFile(
                    "DocumentStateManager: Attempted to set null location state");
                return;
            }

            lock (_lock)
            {
                // The input is copied, so later changes to the caller's object do not change the
                // stored state.
                _locationState = new LocationState
                {
                    Latitude = location.Latitude,
                    Longitude = location.Longitude,
                    PlaceName = location.PlaceName ?? "",
                    Timezone = location.Timezone
                };
            }
        }
        
        private string _semanticPresetLibraryJson = "{}";

        /// <summary>
        /// Returns the Semantic preset library held in memory
        /// </summary>
        public string LoadSemanticPresetLibraryJson()
        {
            // Starts as an empty JSON object, so callers parse "{}" rather than null.
            lock (_lock) return _semanticPresetLibraryJson;
        }

        /// <summary>
        /// Holds the Semantic preset library in memory (not written to the document)
        /// </summary>
        public void SaveSemanticPresetLibraryJson(string json)
        {
            // Any string is stored as given, including null, so after a null is saved the loader
            // returns null rather than "{}".
            lock (_lock) _semanticPresetLibraryJson = json;
        }
    }

    /// <summary>
    /// Location state for panels
    /// </summary>
    public class LocationState
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        /// <summary>
        /// Defaults to "", so a new instance has an empty name rather than null.
        /// </summary>
        public string PlaceName { get; set; } = "";
        public double Timezone { get; set; }
    }
}
