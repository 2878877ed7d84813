using System;
using System.Threading.Tasks;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Area.Storage;
using Normero.Features.Location.Services;
using Rhino;

namespace Normero.Features.Location.Handlers
{
    /// <summary>
    /// Location handler: the page's get/set/sync requests over LocationService.
    /// </summary>
    public class LocationHandler
    {
        /// <summary>
        /// Held to match the constructor of the other panel handlers; the requests are answered
        /// from LocationService alone.
        /// </summary>
        private readonly IBridge _bridge;
        private readonly IPanelStateManager _stateManager;

        public LocationHandler(IBridge bridge, IPanelStateManager stateManager)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
        }

        /// <summary>
        /// Request to get the current location.
        /// </summary>
        public class GetLocationRequest { }

        /// <summary>
        /// The location every response carries.
        /// </summary>
        public abstract class LocationResponse
        {
            public bool Success { get; set; }
            public string Error { get; set; }
            public double Latitude { get; set; }
            public double Longitude { get; set; }
            public string PlaceName { get; set; }
            public double Timezone { get; set; }
        }

        /// <summary>
        /// Response with the current location.
        /// </summary>
        public class GetLocationResponse : LocationResponse { }

        /// <summary>
        /// Request to set the location (and by default write it to the document).
        /// </summary>
        public class SetLocationRequest
        {
            public double Latitude { get; set; }
            public double Longitude { get; set; }
            public string PlaceName { get; set; } = string.Empty;
            public double Timezone { get; set; }
            public bool SyncToRhino { get; set; } = true;
        }

        /// <summary>
        /// Response with the location now stored.
        /// </summary>
        public class SetLocationResponse : LocationResponse { }

        /// <summary>
        /// Request to read the location from the active Rhino document.
        /// </summary>
        public class SyncLocationFromRhinoRequest { }

        /// <summary>
        /// Response with the location read from the document (or the default).
        /// </summary>
        public class SyncLocationFromRhinoResponse : LocationResponse { }

        /// <summary>
        /// Get the location held in memory (the default when none is stored).
        /// </summary>
        public Task<GetLocationResponse> HandleGetLocationAsync(GetLocationRequest request)
        {
            try
            {
                var location = LocationService.Instance.GetLocation();
                return Task.FromResult(Found<GetLocationResponse>(location));
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("LocationHandler: Error getting location: " + ex.Message);
                return Task.FromResult(new GetLocationResponse { Success = false, Error = ex.Message });
            }
        }

        /// <summary>
        /// Store the location; LocationService writes it to the document when SyncToRhino is set.
        /// </summary>
        public Task<SetLocationResponse> HandleSetLocationAsync(SetLocationRequest request)
        {
            try
            {
                LocationService.Instance.SetLocation(new LocationState
                {
                    Latitude = request.Latitude,
                    Longitude = request.Longitude,
                    PlaceName = request.PlaceName ?? string.Empty,
                    Timezone = request.Timezone
                }, request.SyncToRhino);

                var location = LocationService.Instance.GetLocation();
                return Task.FromResult(Found<SetLocationResponse>(location));
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("LocationHandler: Error setting location: " + ex.Message);
                return Task.FromResult(new SetLocationResponse { Success = false, Error = ex.Message });
            }
        }

        /// <summary>
        /// Read the location from the active document on the UI thread, where LocationService can
        /// read Rhino state.
        /// </summary>
        public Task<SyncLocationFromRhinoResponse> HandleSyncLocationFromRhinoAsync(SyncLocationFromRhinoRequest request)
        {
            var tcs = new TaskCompletionSource<SyncLocationFromRhinoResponse>();
            if (RhinoApp.InvokeRequired)
            {
                RhinoApp.InvokeOnUiThread((Action)(() => SyncFromRhino(tcs)));
            }
            else
            {
                SyncFromRhino(tcs);
            }
            return tcs.Task;
        }

        private static T Found<T>(LocationState location) where T : LocationResponse, new() => new T
        {
            Success = true,
            Latitude = location.Latitude,
            Longitude = location.Longitude,
            PlaceName = location.PlaceName,
            Timezone = location.Timezone
        };

        private static void SyncFromRhino(TaskCompletionSource<SyncLocationFromRhinoResponse> tcs)
        {
            try
            {
                var location = LocationService.Instance.SyncFromRhinoDocument();
                tcs.TrySetResult(Found<SyncLocationFromRhinoResponse>(location));
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("LocationHandler: Error syncing location from Rhino: " + ex.Message);
                tcs.TrySetResult(new SyncLocationFromRhinoResponse { Success = false, Error = ex.Message });
            }
        }
    }
}
