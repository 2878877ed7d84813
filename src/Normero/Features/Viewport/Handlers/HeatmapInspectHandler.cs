/*
 * Switches heatmap inspection on or off from a client request by updating a global flag and the
 * shared inspect conduit. It can also set the inspect dot size on the view-study or sun-study
 * highlight conduit. The work runs on the calling thread, and the result is wrapped in an already
 * completed task.
 */
using System;
using System.Drawing.Imaging;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Viewport.Visualization;
using System.Runtime.Versioning;

namespace Normero.Features.Viewport.Handlers
{
    /// <summary>
    /// Turns the viewport into a local heatmap inspector: while enabled, the shared
    /// HeatmapInspectConduit reads the value under the cursor and draws it
    /// over the viewport.
    /// </summary>
    public class HeatmapInspectHandler
    {
        private readonly IBridge _bridge;

        public HeatmapInspectHandler(IBridge bridge)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        }

        public System.Threading.Tasks.Task<SetHeatmapInspectResponse> HandleSetHeatmapInspectAsync(SetHeatmapInspectRequest request)
        {
            try
            {
                HeatmapInspectMode.Enabled = request.Enabled;
                // When the enabled state is unchanged, this only records the system id. Turning on
                // creates the conduit and starts its 150 ms redraw timer and mouse callback;
                // turning off stops both and clears all pins.
                HeatmapInspectConduit.SetEnabled(request.Enabled, request.SystemId);
                if (request.Enabled) HeatmapInspectConduit.SetActiveSystem(request.SystemId);

                if (request.InspectDotMaxSize.HasValue)
                {
                    // Uses exact, case-sensitive ids: only "view" and "sunlight" receive the dot
                    // size, and any other id ignores it.
                    if (request.SystemId == "view")
                        Normero.Features.ViewAnalysis.Visualization.ViewStudyHighlightConduit
                            .SetInspectDotMaxSize(request.InspectDotMaxSize.Value);
                    else if (request.SystemId == "sunlight")
                        Normero.Features.SunStudy.Visualization.SunStudyHighlightConduit
                            .SetInspectDotMaxSize(request.InspectDotMaxSize.Value);
                }

                return System.Threading.Tasks.Task.FromResult(new SetHeatmapInspectResponse
                {
                    Success = true,
                    Enabled = request.Enabled
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"HeatmapInspectHandler: {ex.Message}");
                // Reports the flag's current value, which may already hold the requested state if
                // the failure came after it was set.
                return System.Threading.Tasks.Task.FromResult(new SetHeatmapInspectResponse
                {
                    Success = false,
                    Enabled = HeatmapInspectMode.Enabled,
                    Error = ex.Message
                });
            }
        }

        public class SetHeatmapInspectRequest
        {
            public bool Enabled { get; set; }
            public string SystemId { get; set; }
            /// <summary>Optional: inspect dot max size for the active study conduit.</summary>
            public int? InspectDotMaxSize { get; set; }
        }

        public class SetHeatmapInspectResponse
        {
            public bool Success { get; set; }
            public bool Enabled { get; set; }
            public string Error { get; set; }
        }
    }

    /// <summary>Global flag for the heatmap inspect mode.</summary>
    public static class HeatmapInspectMode
    {
        /// <summary>
        /// Written by HandleSetHeatmapInspectAsync before the conduit is updated, and read back
        /// into the response when that update fails.
        /// </summary>
        public static bool Enabled { get; set; }
    }
}
