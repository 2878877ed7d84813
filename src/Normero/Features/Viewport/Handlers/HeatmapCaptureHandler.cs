/*
 * Captures the active Rhino view, as currently displayed, to a PNG data URL and attaches a legend
 * chosen from the request's analysis type. The capture runs on Rhino's UI thread and reports back
 * through a TaskCompletionSource, so the returned task completes only after that thread has run
 * it. Unlike the edge capture, the display mode is left untouched, so the image shows whatever
 * colouring the viewport already carries. A missing view, a null bitmap or any exception yields
 * Success=false with a message rather than a faulted task.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Services;
using Rhino;
using Rhino.Display;

namespace Normero.Features.Viewport.Handlers
{
    /// <summary>
    /// Captures the Rhino 3D viewport as a PNG after a simulation result has been injected.
    /// The response includes a legend describing what the colours represent and their units,
    /// which the web UI renders as a heatmap overlay.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class HeatmapCaptureHandler
    {
        private readonly IBridge _bridge;

        public HeatmapCaptureHandler(IBridge bridge)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        }

        /// <summary>
        /// Captures the current Rhino viewport as a PNG after a simulation result has been injected.
        /// The response includes a legend describing colour-to-unit mapping for the web UI overlay.
        /// </summary>
        public Task<GetHeatmapVisualizationResponse> HandleGetHeatmapVisualizationAsync(GetHeatmapVisualizationRequest request)
        {
            // Completed inside the UI-thread delegate, which is the only place a result is set.
            var tcs = new TaskCompletionSource<GetHeatmapVisualizationResponse>();

            RhinoApp.InvokeOnUiThread(() =>
            {
                try
                {
                    var doc = RhinoDoc.ActiveDoc;
                    var view = doc?.Views?.ActiveView;
                    // The message points the user towards running a simulation, since this handler
                    // adds nothing to the view itself.
                    if (view == null || doc == null)
                    {
                        tcs.SetResult(new GetHeatmapVisualizationResponse
                        {
                            Success = false,
                            Error = "No active view found. Run a simulation first."
                        });
                        return;
                    }

                    // Capture at the requested resolution (or native view size if not specified).
                    var captureSize = request.Width > 0 && request.Height > 0
                        ? new System.Drawing.Size(request.Width, request.Height)
                        : view.Size;

                    // Disposed when the delegate returns, after its PNG bytes have been copied
                    // into the base64 string.
                    using var bmp = view.CaptureToBitmap(captureSize);
                    if (bmp == null)
                    {
                        tcs.SetResult(new GetHeatmapVisualizationResponse
                        {
                            Success = false,
                            Error = "Viewport capture failed. Ensure a simulation result is visible."
                        });
                        return;
                    }

                    using var ms = new MemoryStream();
                    bmp.Save(ms, ImageFormat.Png);
                    string base64 = Convert.ToBase64String(ms.ToArray());

                    // AnalysisType echoes the request value as sent, or "unknown" when it is null,
                    // while the legend is chosen from the same value lower-cased. For example,
                    // "Solar" keeps its casing here but selects the solar-exposure legend; null or
                    // an unlisted type gets the generic blue-to-red legend.
                    tcs.SetResult(new GetHeatmapVisualizationResponse
                    {
                        Success = true,
                        ImageBase64 = "data:image/png;base64," + base64,
                        AnalysisType = request.AnalysisType ?? "unknown",
                        Legend = BuildLegend(request.AnalysisType)
                    });
                }
                catch (Exception ex)
                {
                    // Logged and returned as the error message, so the client sees the same text
                    // as the panel log.
                    PanelLogger.LogError($"HeatmapCaptureHandler: {ex.Message}");
                    tcs.SetResult(new GetHeatmapVisualizationResponse
                    {
                        Success = false,
                        Error = ex.Message
                    });
                }
            });

            return tcs.Task;
        }

        // Blue→red gradient (low→high) for every analysis type.
        private static HeatmapLegend BuildLegend(string analysisType) => analysisType?.ToLowerInvariant() switch
        {
            "solar"    => new HeatmapLegend { Label = "Solar exposure (hours/day)", ColorRange = "Blue (low) → Red (high)" },
            "view"     => new HeatmapLegend { Label = "View quality score",          ColorRange = "Blue (poor) → Red (excellent)" },
            "acoustic" => new HeatmapLegend { Label = "Sound level (dB)",            ColorRange = "Blue (quiet) → Red (loud)" },
            "wind"     => new HeatmapLegend { Label = "Wind speed (m/s)",            ColorRange = "Blue (calm) → Red (high wind)" },
            "thermal"  => new HeatmapLegend { Label = "Surface temperature (°C)",    ColorRange = "Blue (cold) → Red (hot)" },
            _          => new HeatmapLegend { Label = "Simulation result",           ColorRange = "Blue (low) → Red (high)" }
        };

        public class GetHeatmapVisualizationRequest
        {
            /// <summary>
            /// Matched case-insensitively against solar, view, acoustic, wind and thermal when the
            /// legend is chosen. May be null.
            /// </summary>
            public string AnalysisType { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        /// <summary>
        /// Plain text for the web UI: a quantity label with its unit, plus a description of the
        /// blue-to-red colour scale.
        /// </summary>
        public class HeatmapLegend
        {
            public string Label { get; set; }
            public string ColorRange { get; set; }
        }

        public class GetHeatmapVisualizationResponse
        {
            public bool Success { get; set; }
            public string Error { get; set; }
            public string ImageBase64 { get; set; }
            /// <summary>
            /// The original request value, not the lower-cased key used for the legend.
            /// </summary>
            public string AnalysisType { get; set; }
            public HeatmapLegend Legend { get; set; }
        }
    }
}
