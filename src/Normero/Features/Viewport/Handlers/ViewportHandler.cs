/*
 * Captures the active Rhino view exactly as it is currently displayed and returns it as a PNG
 * base64 data URI. HandleGetViewportCaptureAsync queues the capture on Rhino's UI thread and
 * returns a task that the callback completes with the image, a failure message or a caught
 * exception's message. Unlike the lineart and semantic mask handlers, it changes no display mode
 * or object attribute.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Rhino;
using Rhino.Display;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Services;
using System.Threading.Tasks;
using System.Runtime.Versioning;

namespace Normero.Features.Viewport.Handlers
{
    [SupportedOSPlatform("windows")]
    public class ViewportHandler
    {
        private readonly IBridge _bridge;

        public ViewportHandler(IBridge bridge)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        }

        /// <summary>
        /// Captura a imagem atual do viewport do Rhino
        /// </summary>
        public Task<GetViewportCaptureResponse> HandleGetViewportCaptureAsync(GetViewportCaptureRequest request)
        {
            // The callback completes this source, so the returned task stays pending until Rhino's
            // UI thread has run the capture.
            var tcs = new TaskCompletionSource<GetViewportCaptureResponse>();
            
            RhinoApp.InvokeOnUiThread(() =>
            {
                try
                {
                    // Null-conditional access treats a missing document, view table or active view
                    // alike, reporting each as "No active view found".
                    var activeView = RhinoDoc.ActiveDoc?.Views?.ActiveView;
                    if (activeView == null)
                    {
                        tcs.SetResult(new GetViewportCaptureResponse
                        {
                            Success = false,
                            Error = "No active view found"
                        });
                        return;
                    }
                    
                    // Obtém o tamanho da imagem
                    Size imageSize;
                    // Both dimensions must be positive, so 0 by 600 or a negative width falls back
                    // to the view's size.
                    if (request.Width > 0 && request.Height > 0)
                    {
                        imageSize = new Size(request.Width, request.Height);
                    }
                    else
                    {
                        imageSize = activeView.Size;
                    }
                    
                    // Captura o bitmap
                    using (var bitmap = activeView.CaptureToBitmap(imageSize))
                    {
                        // A null bitmap is reported as a failed response rather than as an
                        // exception.
                        if (bitmap == null)
                        {
                            tcs.SetResult(new GetViewportCaptureResponse
                            {
                                Success = false,
                                Error = "Failed to capture viewport"
                            });
                            return;
                        }
                        
                        // Converte bitmap para Base64
                        using (var ms = new System.IO.MemoryStream())
                        {
                            // The PNG is written into memory and base64-encoded, so the response
                            // carries the image without a temporary file.
                            bitmap.Save(ms, ImageFormat.Png);
                            var imageBytes = ms.ToArray();
                            var base64 = Convert.ToBase64String(imageBytes);

                            // The data URI prefix makes the string usable directly as an image
                            // source.
                            tcs.SetResult(new GetViewportCaptureResponse
                            {
                                Success = true,
                                ImageBase64 = $"data:image/png;base64,{base64}"
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and returned as a failed response with the exception's
                    // message.
                    PanelLogger.LogError($"ViewportHandler: Error capturing viewport: {ex.Message}");
                    tcs.SetResult(new GetViewportCaptureResponse
                    {
                        Success = false,
                        Error = ex.Message
                    });
                }
            });
            
            return tcs.Task;
        }
        
        #region Request/Response Types
        
        public class GetViewportCaptureRequest
        {
            public int Width { get; set; } = 0; // 0 = tamanho padrão do viewport
            public int Height { get; set; } = 0; // 0 = tamanho padrão do viewport
        }

        /// <summary>
        /// ImageBase64 is set only on success, and Error only on failure.
        /// </summary>
        public class GetViewportCaptureResponse
        {
            public bool Success { get; set; }
            public string? Error { get; set; }
            public string? ImageBase64 { get; set; }
        }

        #endregion
    }
}
