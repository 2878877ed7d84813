/*
 * Captures the active Rhino view as a PNG after temporarily switching its viewport to a line-based
 * display mode, so the image shows geometry edges rather than shaded surfaces. The work is queued
 * onto Rhino's UI thread, and its outcome comes back through a TaskCompletionSource, so the
 * returned task completes only once that thread has run the capture. Afterwards the viewport's
 * previous display mode is restored and the views are redrawn. Failures come back as Success=false
 * with an error message rather than as a faulted task.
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
    /// Extracts an edge image from the current viewport by capturing in a line-based display mode.
    /// The capture shows Rhino's own B-Rep and mesh edges — source quality, not pixel-based.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class CannyEdgeHandler
    {
        private readonly IBridge _bridge;

        public CannyEdgeHandler(IBridge bridge)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        }

        public Task<GetCannyEdgeResponse> HandleGetCannyEdgeAsync(GetCannyEdgeRequest request)
        {
            // Completed from inside the UI-thread delegate. Callers awaiting the returned task
            // resume once a result, success or failure, has been set there.
            var tcs = new TaskCompletionSource<GetCannyEdgeResponse>();

            RhinoApp.InvokeOnUiThread(() =>
            {
                try
                {
                    var doc = RhinoDoc.ActiveDoc;
                    var view = doc?.Views?.ActiveView;
                    if (view == null || doc == null)
                    {
                        tcs.SetResult(new GetCannyEdgeResponse { Success = false, Error = "No active view found" });
                        return;
                    }

                    // Both dimensions must be positive to override the view size. For example,
                    // Width=1024 with Height=0 captures at the view's own size.
                    var captureSize = request.Width > 0 && request.Height > 0
                        ? new System.Drawing.Size(request.Width, request.Height)
                        : view.Size;

                    var viewport = view.ActiveViewport;
                    // Kept so the finally block can put the user's display mode back even when the
                    // capture throws or returns null.
                    var savedDisplayMode = viewport.DisplayMode;

                    try
                    {
                        // Line-based modes capture Rhino's B-Rep and mesh edges.
                        // Tries "Technical", then "Wireframe", then "Pen".
                        var wire = DisplayModeDescription.FindByName("Technical") ??
                                   DisplayModeDescription.FindByName("Wireframe") ??
                                   DisplayModeDescription.FindByName("Pen");
                        // If none of the three modes exists, the capture proceeds in whatever mode
                        // the viewport already uses.
                        if (wire != null) viewport.DisplayMode = wire;

                        // Redraws after the mode switch so the view shows the line-based mode
                        // before it is captured.
                        doc.Views.Redraw();

                        using var bmp = view.CaptureToBitmap(captureSize);
                        if (bmp == null)
                        {
                            tcs.SetResult(new GetCannyEdgeResponse { Success = false, Error = "Failed to capture edge image" });
                            return;
                        }

                        using var ms = new MemoryStream();
                        bmp.Save(ms, ImageFormat.Png);
                        // Prefixed as a PNG data URL so the string can be used directly as an
                        // image source.
                        string base64 = Convert.ToBase64String(ms.ToArray());
                        tcs.SetResult(new GetCannyEdgeResponse
                        {
                            Success = true,
                            ImageBase64 = "data:image/png;base64," + base64
                        });
                    }
                    finally
                    {
                        // Runs on every exit from the inner block, including the early return on a
                        // null bitmap.
                        if (savedDisplayMode != null) viewport.DisplayMode = savedDisplayMode;
                        doc.Views.Redraw();
                    }
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError($"CannyEdgeHandler: {ex.Message}");
                    tcs.SetResult(new GetCannyEdgeResponse { Success = false, Error = ex.Message });
                }
            });

            return tcs.Task;
        }

        public class GetCannyEdgeRequest
        {
            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class GetCannyEdgeResponse
        {
            public bool Success { get; set; }
            public string Error { get; set; }
            public string ImageBase64 { get; set; }
        }
    }
}
