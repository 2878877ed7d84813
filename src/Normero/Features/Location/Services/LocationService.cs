/*
 * Holds the current geographic location (latitude, longitude, place name, time zone) in memory
 * through DocumentStateManager and keeps it in step with the active Rhino document.
 * SyncFromRhinoDocument tries the document's EarthAnchorPoint through reflection, then location
 * strings in the document, and otherwise falls back to a fixed default. SetLocation writes to
 * memory and then, through SyncToRhinoDocument, to those same document strings. The single
 * instance subscribes to document-switch and document-open events and runs one delayed sync on the
 * UI thread after construction. LocationSyncedFromRhino is raised only when a location was
 * actually found in the document, and GetLocation replaces missing or non-finite values on the way
 * out.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Rhino;
using Rhino.DocObjects;
using Normero.Features.Area.Storage;
using Normero.Core.Infrastructure.Services;

namespace Normero.Features.Location.Services
{
    /// <summary>
    /// LocationService - Handles location state and syncing with Rhino document.
    /// Implements singleton pattern with in-memory storage.
    /// </summary>
    public class LocationService
    {
        /// <summary>
        /// Guards singleton creation in Instance; it is only taken while _instance is still null.
        /// </summary>
        private static readonly object _lock = new object();
        private static LocationService _instance;
        /// <summary>
        /// In-memory store for the location; every read and write of the location in this class
        /// goes through it.
        /// </summary>
        private readonly DocumentStateManager _stateManager;

        /// <summary>
        /// The state manager must be set before the event handlers and the delayed initialization
        /// can reach SyncFromRhinoDocument, which writes to it. A failure to get it is rethrown, so
        /// no half-built service is returned, while a failure to subscribe is only logged.
        /// </summary>
        private LocationService()
        {
            try
            {
                // Initialize state manager
                _stateManager = DocumentStateManager.Instance;
                PanelLogger.LogInfo("LocationService: DocumentStateManager initialized");
            }
            catch (Exception ex)
            {
                PanelLogger.LogError(
                    "LocationService: ERROR - Failed to initialize DocumentStateManager: " + ex.Message
                );
                throw; // Re-throw as this is critical
            }

            // Subscribe to Rhino document events to sync location
            try
            {
                RhinoDoc.ActiveDocumentChanged += OnActiveDocumentChanged;
                RhinoDoc.EndOpenDocument += OnEndOpenDocument;
                PanelLogger.LogInfo("LocationService: Successfully subscribed to Rhino document events");

                // Defer initialization to when Rhino's main window is fully ready
                // Using InvokeOnUiThread ensures we're on the UI thread and Rhino is fully initialized
                Task.Delay(500).ContinueWith(_ =>
                {
                    try
                    {
                        // The continuation runs on a thread-pool thread, and SyncFromRhinoDocument
                        // returns the default without reading the document when it is off the UI
                        // thread, so the call is moved to the UI thread here.
                        RhinoApp.InvokeOnUiThread(new Action(() =>
                        {
                            try
                            {
                                InitializeFromRhino();
                            }
                            catch (Exception ex)
                            {
                                PanelLogger.LogError(
                                    "LocationService: Error in InitializeFromRhino: " + ex.Message
                                );
                                if (ex.StackTrace != null)
                                {
                                    PanelLogger.LogError(
                                        "LocationService: Stack trace: " + ex.StackTrace
                                    );
                                }
                            }
                        }));
                    }
                    catch (Exception ex)
                    {
                        PanelLogger.LogError(
                            "LocationService: Error invoking delayed initialization: " + ex.Message
                        );
                    }
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogWarn(
                    "LocationService: WARNING - Failed to subscribe to Rhino events: " + ex.Message
                );
                // Continue anyway - events are optional
            }
        }

        public static LocationService Instance
        {
            get
            {
                // Double-checked creation: the outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both saw null from each building an
                // instance. If the constructor throws, _instance stays null and the next access
                // tries again.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            try
                            {
                                _instance = new LocationService();
                                PanelLogger.LogInfo(
                                    "LocationService: Singleton instance created successfully"
                                );
                            }
                            catch (Exception ex)
                            {
                                PanelLogger.LogError(
                                    "LocationService: CRITICAL - Failed to create singleton instance: " + ex.Message
                                );
                                if (ex.StackTrace != null)
                                {
                                    PanelLogger.LogError(
                                        "LocationService: Stack trace: " + ex.StackTrace
                                    );
                                }
                                throw; // Re-throw as this is critical
                            }
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Get the current location state from memory.
        /// </summary>
        public LocationState GetLocation()
        {
            // When the stored state is usable, the object from the state manager is returned after
            // the PlaceName fix below, which sets the property on that same object; any default
            // returned by this method is not written back to the state manager.
            LocationState location = _stateManager.GetLocationState();

            // Ensure we always return something, even if wrong
            if (location == null)
            {
                PanelLogger.LogInfo(
                    "LocationService: GetLocation returned null, creating default (Copenhagen)"
                );
                return GetDefaultLocation();
            }

            // Check for invalid values that might occur after Rhino crash
            bool needsDefault = false;
            if (double.IsNaN(location.Latitude) || double.IsInfinity(location.Latitude))
            {
                PanelLogger.LogWarn(
                    "LocationService: WARNING - Invalid Latitude, using default (Copenhagen)"
                );
                needsDefault = true;
            }
            if (double.IsNaN(location.Longitude) || double.IsInfinity(location.Longitude))
            {
                PanelLogger.LogWarn(
                    "LocationService: WARNING - Invalid Longitude, using default (Copenhagen)"
                );
                needsDefault = true;
            }
            // Exactly (0, 0) is treated as unset rather than as a real point.
            // SyncFromRhinoDocument can store that value when the anchor's coordinate properties
            // are not found, and this check turns it into the default.
            if (location.Latitude == 0 && location.Longitude == 0)
            {
                PanelLogger.LogInfo(
                    "LocationService: Location is (0, 0), using default (Copenhagen)"
                );
                needsDefault = true;
            }

            if (needsDefault)
            {
                return GetDefaultLocation();
            }

            // Ensure PlaceName is not null (convert to empty string)
            if (location.PlaceName == null)
            {
                PanelLogger.LogWarn(
                    "LocationService: WARNING - PlaceName was null, setting to empty string"
                );
                location.PlaceName = "";
            }

            return location;
        }

        /// <summary>
        /// Builds a new object on every call, so callers may change it freely. Its time zone is
        /// fixed at 1.0 rather than derived by CalculateTimezone, which would give 0.8 for this
        /// longitude (12.5683 / 15 = 0.838).
        /// </summary>
        private LocationState GetDefaultLocation()
        {
            return new LocationState
            {
                Latitude = 55.6761,
                Longitude = 12.5683,
                PlaceName = "Copenhagen, Denmark",
                Timezone = 1.0
            };
        }

        /// <summary>
        /// Event fired when location is synced from Rhino document.
        /// </summary>
        public event Action<LocationState> LocationSyncedFromRhino;

        /// <summary>
        /// Set the location and optionally sync to Rhino document.
        /// </summary>
        public void SetLocation(LocationState location, bool syncToRhino = true)
        {
            // A null location is ignored with a warning, and both memory and document are left
            // unchanged.
            if (location == null)
            {
                PanelLogger.LogWarn("LocationService: Attempted to set null location");
                return;
            }

            // Memory is updated first and unconditionally; the document write that follows may be
            // deferred to the UI thread or skipped for a read-only document without affecting the
            // stored state. LocationSyncedFromRhino is not raised by this path.
            _stateManager.SetLocationState(location);
            PanelLogger.LogInfo(
                $"LocationService: Location set to {location.PlaceName} ({location.Latitude:F4}, {location.Longitude:F4})"
            );

            if (syncToRhino)
            {
                SyncToRhinoDocument(location);
            }
        }

        /// <summary>
        /// Sync location from Rhino document.
        /// First attempts to read EarthAnchorPoint, then falls back to document strings.
        /// </summary>
        public LocationState SyncFromRhinoDocument()
        {
            // If called from a background thread, we cannot properly read Rhino state
            if (RhinoApp.InvokeRequired)
            {
                // Off the UI thread the document is not read at all, and the default is returned
                // without being stored or announced, so the in-memory state keeps its previous
                // value.
                PanelLogger.LogWarn(
                    "LocationService: SyncFromRhinoDocument called from background thread, returning default (cannot block)"
                );
                return GetDefaultLocation();
            }

            // Now we're on the main thread (or RhinoApp is not initialized yet)
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                // Without an active document the default is returned but, unlike the fall-through
                // at the end, it is not written to memory.
                PanelLogger.LogWarn("LocationService: No active document to sync from");
                return GetDefaultLocation();
            }

            string latStr = null;
            string lngStr = null;
            string placeName = null;

            try
            {
                // Try to read from EarthAnchorPoint first (if it's properly set up)
                // Rhino's EarthAnchorPoint is the location set via Render Settings > Properties > Location > Edit Location
                try
                {
                    EarthAnchorPoint earthAnchor = doc.EarthAnchorPoint;
                    if (earthAnchor != null)
                    {
                        // Check if EarthLocation is set using reflection (method vs property changes between Rhino versions)
                        bool isSet = false;
                        try
                        {
                            // EarthLocationIsSet is looked up first as a property, then as a
                            // parameterless method. If neither exists, or the value is not a bool
                            // and the cast throws, isSet ends up false and the anchor is ignored.
                            var locationIsSetProperty = earthAnchor.GetType().GetProperty("EarthLocationIsSet");
                            if (locationIsSetProperty != null)
                            {
                                var val = locationIsSetProperty.GetValue(earthAnchor);
                                if (val != null)
                                {
                                    isSet = (bool)val;
                                }
                            }
                            else
                            {
                                var locationIsSetMethod = earthAnchor.GetType().GetMethod("EarthLocationIsSet");
                                if (locationIsSetMethod != null)
                                {
                                    var val = locationIsSetMethod.Invoke(earthAnchor, null);
                                    if (val != null)
                                    {
                                        isSet = (bool)val;
                                    }
                                }
                            }
                        }
                        catch
                        {
                            isSet = false;
                        }

                        if (isSet)
                        {
                            // Try to read EarthAnchorPoint properties using reflection
                            double lat = 0.0;
                            double lng = 0.0;
                            string name = "";

                            try
                            {
                                // Each coordinate starts at 0.0 and is overwritten only when its
                                // property is found, so a missing latitude or longitude property
                                // yields 0.0, which passes the finite check below.
                                var latProp = earthAnchor.GetType().GetProperty("EarthLocationLatitude");
                                var lngProp = earthAnchor.GetType().GetProperty("EarthLocationLongitude");
                                var nameProp = earthAnchor.GetType().GetProperty("EarthLocationName");

                                if (latProp != null)
                                {
                                    var val = latProp.GetValue(earthAnchor);
                                    if (val != null) lat = (double)val;
                                }
                                if (lngProp != null)
                                {
                                    var val = lngProp.GetValue(earthAnchor);
                                    if (val != null) lng = (double)val;
                                }
                                if (nameProp != null)
                                {
                                    var val = nameProp.GetValue(earthAnchor);
                                    // A non-string name makes this cast throw; the catch below
                                    // logs it and keeps the coordinates already read.
                                    name = val != null ? (string)val : "";
                                }
                            }
                            catch (Exception ex)
                            {
                                PanelLogger.LogError(
                                    "LocationService: Error reading EarthAnchorPoint properties: " + ex.Message
                                );
                            }

                            // Only NaN and infinity are rejected here; the coordinate range is not
                            // checked.
                            if (!double.IsNaN(lat) && !double.IsInfinity(lat) &&
                                !double.IsNaN(lng) && !double.IsInfinity(lng))
                            {
                                // The time zone is recomputed from longitude rather than read from
                                // the anchor: longitude 12.5683 gives round(0.838, 1) = 0.8, and
                                // -74 gives -4.9.
                                LocationState location = new LocationState
                                {
                                    Latitude = lat,
                                    Longitude = lng,
                                    PlaceName = name,
                                    Timezone = CalculateTimezone(lng)
                                };

                                // Persist in memory
                                _stateManager.SetLocationState(location);

                                PanelLogger.LogInfo(
                                    $"LocationService: Synced location from Rhino EarthAnchorPoint: {location.PlaceName} ({lat:F4}, {lng:F4})"
                                );

                                // Fire event to notify listeners that location was synced
                                try
                                {
                                    // Listener exceptions are caught so that a failing subscriber
                                    // cannot stop this method from returning the location it has
                                    // already stored.
                                    LocationSyncedFromRhino?.Invoke(location);
                                }
                                catch (Exception ex)
                                {
                                    PanelLogger.LogError(
                                        "LocationService: Error invoking LocationSyncedFromRhino event: " + ex.Message
                                    );
                                }

                                return location;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError(
                        "LocationService: Error reading EarthAnchorPoint: " + ex.Message
                    );
                }

                // Fallback: read from document strings (our extension's own storage)
                latStr = doc.Strings.GetValue("Rhino.Location.Latitude");
                lngStr = doc.Strings.GetValue("Rhino.Location.Longitude");
                placeName = doc.Strings.GetValue("Rhino.Location.PlaceName");

                // Both coordinates must be present and must parse, while the place name is
                // optional and becomes empty when missing. Commas are turned into dots before
                // invariant parsing, so "55,676100" reads as 55.6761; the strings written by
                // SyncToRhinoDocument already use dots.
                if (
                    !string.IsNullOrEmpty(latStr)
                    && !string.IsNullOrEmpty(lngStr)
                    && double.TryParse(latStr.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedLat)
                    && double.TryParse(lngStr.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedLng)
                )
                {
                    // The stored Rhino.Location.Timezone string is not read back; the time zone is
                    // again derived from the longitude.
                    LocationState storedLocation = new LocationState
                    {
                        Latitude = parsedLat,
                        Longitude = parsedLng,
                        PlaceName = placeName ?? "",
                        Timezone = CalculateTimezone(parsedLng)
                    };

                    // Persist in memory
                    _stateManager.SetLocationState(storedLocation);

                    PanelLogger.LogInfo(
                        $"LocationService: Synced location from Rhino document strings: {storedLocation.PlaceName} ({parsedLat:F4}, {parsedLng:F4})"
                    );

                    // Fire event to notify listeners that location was synced
                    try
                    {
                        LocationSyncedFromRhino?.Invoke(storedLocation);
                    }
                    catch (Exception ex)
                    {
                        PanelLogger.LogError(
                            "LocationService: Error invoking LocationSyncedFromRhino event: " + ex.Message
                        );
                    }

                    return storedLocation;
                }

                // Falling out of this try, whether nothing was found or an exception was logged,
                // leads to the stored default below.
                PanelLogger.LogInfo(
                    "LocationService: No location found in Rhino document (no EarthAnchorPoint or location strings)"
                );
            }
            catch (Exception ex)
            {
                PanelLogger.LogError(
                    "LocationService: ERROR syncing from Rhino document: " + ex.Message
                );
                if (ex.StackTrace != null)
                {
                    PanelLogger.LogError(
                        "LocationService: Stack trace: " + ex.StackTrace
                    );
                }
            }

            PanelLogger.LogInfo(
                "LocationService: No location found in Rhino document, returning default"
            );
            // The default is stored in memory so state from an earlier document does not remain,
            // but the event is not fired.
            LocationState defaultLocation = GetDefaultLocation();
            _stateManager.SetLocationState(defaultLocation);
            return defaultLocation;
        }

        /// <summary>
        /// Sync location to Rhino document (write to document strings).
        /// Calls from a background thread are queued on the UI thread.
        /// </summary>
        private void SyncToRhinoDocument(LocationState location)
        {
            // Returns with only a log entry when the location is null, there is no active
            // document, the document is read-only or a coordinate is NaN or infinite; the caller
            // gets no result saying whether anything was written.
            if (location == null)
            {
                PanelLogger.LogWarn(
                    "LocationService: Cannot sync null location to Rhino document"
                );
                return;
            }

            try
            {
                // If called from a background thread, queue it on the main thread
                if (RhinoApp.InvokeRequired)
                {
                    // The queued call re-enters this method on the UI thread and repeats every
                    // check there. This call returns before the write happens, so the document
                    // written to is whichever one is active at that later moment.
                    RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        SyncToRhinoDocument(location);
                    }));
                    return;
                }

                // Now we're safely on the main thread
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    PanelLogger.LogWarn(
                        "LocationService: No active document to sync location to"
                    );
                    return;
                }

                // Check if document is being modified (read-only check)
                if (doc.IsReadOnly)
                {
                    PanelLogger.LogWarn(
                        "LocationService: Document is read-only, skipping location sync to document strings"
                    );
                    return;
                }

                // Validate coordinates before writing
                if (double.IsNaN(location.Latitude) || double.IsInfinity(location.Latitude) ||
                    double.IsNaN(location.Longitude) || double.IsInfinity(location.Longitude))
                {
                    PanelLogger.LogWarn(
                        $"LocationService: Invalid location coordinates, skipping sync: Lat={location.Latitude}, Lng={location.Longitude}"
                    );
                    return;
                }

                // Write location data to document strings
                bool success = false;

                try
                {
                    // Double-check document is still valid
                    var currentDoc = RhinoDoc.ActiveDoc;
                    // Confirms that the document captured above is still the active one before any
                    // write.
                    if (currentDoc == null || currentDoc != doc)
                    {
                        PanelLogger.LogWarn(
                            "LocationService: Document is no longer active, cannot sync location"
                        );
                        return;
                    }
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError(
                        "LocationService: Error checking document state: " + ex.Message
                    );
                    return;
                }

                try
                {
                    // Coordinates are written with six decimals in the invariant culture, so
                    // 55.6761 becomes "55.676100", which the fallback parser in
                    // SyncFromRhinoDocument reads back.
                    doc.Strings.SetString(
                        "Rhino.Location.Latitude",
                        location.Latitude.ToString("F6", CultureInfo.InvariantCulture)
                    );
                    // Each field is written in its own try so one failure does not stop the rest;
                    // success ends up true if at least one write succeeded.
                    success = true;
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError(
                        "LocationService: Error setting Latitude string: " + ex.Message
                    );
                    if (ex.StackTrace != null)
                    {
                        PanelLogger.LogError(
                            "LocationService: Stack trace: " + ex.StackTrace
                        );
                    }
                }

                try
                {
                    doc.Strings.SetString(
                        "Rhino.Location.Longitude",
                        location.Longitude.ToString("F6", CultureInfo.InvariantCulture)
                    );
                    success = true;
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError(
                        "LocationService: Error setting Longitude string: " + ex.Message
                    );
                    if (ex.StackTrace != null)
                    {
                        PanelLogger.LogError(
                            "LocationService: Stack trace: " + ex.StackTrace
                        );
                    }
                }

                // An empty or null place name writes nothing, so a name already in the document
                // from an earlier write stays in place.
                if (!string.IsNullOrEmpty(location.PlaceName))
                {
                    try
                    {
                        doc.Strings.SetString(
                            "Rhino.Location.PlaceName",
                            location.PlaceName
                        );
                        success = true;
                    }
                    catch (Exception ex)
                    {
                        PanelLogger.LogError(
                            "LocationService: Error setting PlaceName string: " + ex.Message
                        );
                        if (ex.StackTrace != null)
                        {
                            PanelLogger.LogError(
                                "LocationService: Stack trace: " + ex.StackTrace
                            );
                        }
                    }
                }

                try
                {
                    // Stored with one decimal, such as 0.8; SyncFromRhinoDocument never reads this
                    // key and recomputes the zone from the longitude.
                    doc.Strings.SetString(
                        "Rhino.Location.Timezone",
                        location.Timezone.ToString("F1")
                    );
                    success = true;
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError(
                        "LocationService: Error setting Timezone string: " + ex.Message
                    );
                    if (ex.StackTrace != null)
                    {
                        PanelLogger.LogError(
                            "LocationService: Stack trace: " + ex.StackTrace
                        );
                    }
                }

                if (success)
                {
                    PanelLogger.LogInfo(
                        "LocationService: Successfully synced location to Rhino document: " + location.PlaceName
                    );
                }
                else
                {
                    PanelLogger.LogWarn(
                        "LocationService: WARNING - Failed to sync any location strings to Rhino document"
                    );
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogError(
                    "LocationService: ERROR syncing to Rhino document: " + ex.Message
                );
                if (ex.StackTrace != null)
                {
                    PanelLogger.LogError(
                        "LocationService: Stack trace: " + ex.StackTrace
                    );
                }
            }
        }

        /// <summary>
        /// Calculate timezone from longitude (simple approximation: 15 degrees per hour).
        /// UTC+0 for Greenwich (longitude 0), UTC+1 for 15°E, UTC+2 for 30°E, etc.
        /// </summary>
        private double CalculateTimezone(double longitude)
        {
            // Round to one decimal place
            return Math.Round(longitude / 15.0, 1);
        }

        /// <summary>
        /// Runs the full document read on each switch to a non-null document, so the in-memory
        /// state and LocationSyncedFromRhino listeners follow the newly active document. A document
        /// with no stored location resets memory to the default.
        /// </summary>
        private void OnActiveDocumentChanged(object sender, DocumentEventArgs e)
        {
            if (e.Document != null)
            {
                PanelLogger.LogInfo(
                    "LocationService: Document changed, syncing location from Rhino"
                );
                try
                {
                    SyncFromRhinoDocument();
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError(
                        "LocationService: Error in OnActiveDocumentChanged: " + ex.Message
                    );
                }
            }
        }

        /// <summary>
        /// Runs the same sync when a document finishes opening, so memory takes that document's
        /// location, or the default if it has none.
        /// </summary>
        private void OnEndOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            if (e.Document != null)
            {
                PanelLogger.LogInfo(
                    "LocationService: Document opened, syncing location from Rhino"
                );
                try
                {
                    SyncFromRhinoDocument();
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError(
                        "LocationService: Error in OnEndOpenDocument: " + ex.Message
                    );
                }
            }
        }

        /// <summary>
        /// Initialize location state from current Rhino document.
        /// </summary>
        public void InitializeFromRhino()
        {
            // Used by the delayed start-up in the constructor; like any call into
            // SyncFromRhinoDocument, it reads the document only when run on the UI thread.
            try
            {
                PanelLogger.LogInfo(
                    "LocationService: Initializing location from Rhino document"
                );
                SyncFromRhinoDocument();
            }
            catch (Exception ex)
            {
                PanelLogger.LogError(
                    "LocationService: Error initializing from Rhino: " + ex.Message
                );
            }
        }

        /// <summary>
        /// Only detaches the two document event handlers. The instance stays in _instance and
        /// Instance keeps returning it, but it no longer syncs when documents switch or open.
        /// </summary>
        public void Dispose()
        {
            RhinoDoc.ActiveDocumentChanged -= OnActiveDocumentChanged;
            RhinoDoc.EndOpenDocument -= OnEndOpenDocument;
        }
    }
}
