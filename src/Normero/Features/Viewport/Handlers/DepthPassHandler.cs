/*
 * Reads the active viewport's depth buffer through Rhino's ZBufferCapture and returns it as a
 * grayscale PNG data URL. The work is queued onto Rhino's UI thread, and the result is delivered
 * through a TaskCompletionSource, so the returned task completes when that thread has run the
 * capture. A missing document, view or viewport, a null bitmap and exceptions all produce
 * Success=false with a message. Exceptions during the capture are logged as warnings and any other
 * exception as an error.
 */
using System;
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
    /// Returns a z-buffer depth map from the active viewport as a PNG.
    /// Uses ZBufferCapture for the grayscale bitmap. Failures are reported as
    /// Success=false so the client can fall back to Depth Anything.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class DepthPassHandler
    {
        private readonly IBridge _bridge;

        public DepthPassHandler(IBridge bridge)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        }

        public Task<GetDepthPassResponse> HandleGetDepthPassAsync(GetDepthPassRequest request)
        {
            // Set from the UI-thread delegate. The caller's task stays pending until that delegate
            // runs.
            var tcs = new TaskCompletionSource<GetDepthPassResponse>();

            RhinoApp.InvokeOnUiThread(() =>
            {
                try
                {
                    var doc = RhinoDoc.ActiveDoc;
                    var view = doc?.Views?.ActiveView;
                    if (view == null || doc == null)
                    {
                        tcs.SetResult(new GetDepthPassResponse { Success = false, Error = "No active view found" });
                        return;
                    }

                    var viewport = view.ActiveViewport;
                    // Checked separately from the view so the client gets a distinct message when
                    // a view has no active viewport.
                    if (viewport == null)
                    {
                        tcs.SetResult(new GetDepthPassResponse { Success = false, Error = "No active viewport" });
                        return;
                    }

                    try
                    {
                        // The capture object is disposed at the end of this block, so the bitmap
                        // is encoded to PNG while the capture is still alive.
                        using (var capture = new ZBufferCapture(viewport))
                        {
                            var bmp = capture.GrayscaleDib();
                            if (bmp == null)
                            {
                                tcs.SetResult(new GetDepthPassResponse { Success = false, Error = "Failed to get depth buffer" });
                                return;
                            }
                            using (var ms = new MemoryStream())
                            {
                                bmp.Save(ms, ImageFormat.Png);
                                // Uses the same data URL form as the edge and heatmap captures, so
                                // the client can decode all of them the same way.
                                string base64 = Convert.ToBase64String(ms.ToArray());
                                tcs.SetResult(new GetDepthPassResponse
                                {
                                    Success = true,
                                    ImageBase64 = "data:image/png;base64," + base64
                                });
                            }
                        }
                    }
                    catch (Exception captureEx)
                    {
                        // Z-buffer capture failed: log it and return Success=false so the
                        // client falls back to Depth Anything.
                        PanelLogger.LogWarn($"DepthPassHandler: ZBufferCapture failed ({captureEx.Message}); use Depth Anything from UI as fallback.");
                        // This inner catch covers only the capture and encoding. An exception from
                        // the earlier document and view lookups reaches the outer catch and is
                        // logged at error level instead.
                        tcs.SetResult(new GetDepthPassResponse { Success = false, Error = captureEx.Message });
                        return;
                    }
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError($"DepthPassHandler: {ex.Message}");
                    tcs.SetResult(new GetDepthPassResponse { Success = false, Error = ex.Message });
                }
            });

            return tcs.Task;
        }

        public class GetDepthPassRequest
        {
            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class GetDepthPassResponse
        {
            public bool Success { get; set; }
            public string Error { get; set; }
            public string ImageBase64 { get; set; }
        }
    }
}
