/*
 * Captures the active Rhino view as a PNG after temporarily switching its viewport to the first
 * available line-drawing display mode, and returns the image as a base64 data URI.
 * HandleGetLineartAsync queues its work on Rhino's UI thread and returns a task that the callback
 * completes with a GetLineartResponse. The display mode is swapped before capture and put back in
 * a finally block, so the view returns to its previous mode whether the capture succeeds, yields
 * no bitmap or throws. Failures are logged and reported through Success and Error.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Services;
using System.Threading.Tasks;
using System.Runtime.Versioning;

namespace Normero.Features.Viewport.Handlers
{
    [SupportedOSPlatform("windows")]
    public class LineartHandler
    {
        private readonly IBridge _bridge;

        public LineartHandler(IBridge bridge)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        }

        /// <summary>
        /// Extrai a imagem de lineart do viewport atual
        /// </summary>
        public Task<GetLineartResponse> HandleGetLineartAsync(GetLineartRequest request)
        {
            // The UI-thread callback completes this source, so the caller awaits the task instead
            // of blocking while Rhino renders.
            var tcs = new TaskCompletionSource<GetLineartResponse>();
            
            // Viewport, display-mode and capture calls run on Rhino's UI thread, and this method
            // returns before that callback has run.
            RhinoApp.InvokeOnUiThread(() =>
            {
                try
                {
                    var doc = RhinoDoc.ActiveDoc;
                    var activeView = doc?.Views?.ActiveView;
                    
                    if (activeView == null || doc == null)
                    {
                        tcs.SetResult(new GetLineartResponse
                        {
                            Success = false,
                            Error = "No active view found"
                        });
                        return;
                    }
                    
                    // Obtém o tamanho da imagem
                    Size imageSize;
                    // Both dimensions must be positive to override the view size, so a request of
                    // 800 by 0 falls back to the full view size.
                    if (request.Width > 0 && request.Height > 0)
                    {
                        imageSize = new Size(request.Width, request.Height);
                    }
                    else
                    {
                        imageSize = activeView.Size;
                    }
                    
                    // Configura modo de visualização para lineart (se disponível)
                    var viewport = activeView.ActiveViewport;
                    // Kept so the finally block can put the viewport back after the temporary mode
                    // change.
                    var originalDisplayMode = viewport.DisplayMode;
                    
                    try
                    {
                        // Tenta usar modo "Artistic" ou "Pen" para lineart
                        var lineartMode = DisplayModeDescription.FindByName("Artistic") 
                            ?? DisplayModeDescription.FindByName("Pen")
                            ?? DisplayModeDescription.FindByName("Technical")
                            ?? DisplayModeDescription.FindByName("Wireframe");
                        
                        // Modes are tried in the order Artistic, Pen, Technical, Wireframe; when
                        // none exists, the capture uses whatever mode the viewport already has.
                        if (lineartMode != null)
                        {
                            viewport.DisplayMode = lineartMode;
                        }
                        
                        // Força redesenho
                        doc.Views.Redraw();
                        
                        // Captura o bitmap
                        using (var bitmap = activeView.CaptureToBitmap(imageSize))
                        {
                            // Returning here still runs the finally block below, so the display
                            // mode is restored.
                            if (bitmap == null)
                            {
                                tcs.SetResult(new GetLineartResponse
                                {
                                    Success = false,
                                    Error = "Failed to capture lineart image"
                                });
                                return;
                            }

                            // Converte bitmap para Base64
                            using (var ms = new System.IO.MemoryStream())
                            {
                                bitmap.Save(ms, ImageFormat.Png);
                                var imageBytes = ms.ToArray();
                                var base64 = Convert.ToBase64String(imageBytes);

                                // The data URI prefix lets a consumer use the string directly as
                                // an image source.
                                tcs.SetResult(new GetLineartResponse
                                {
                                    Success = true,
                                    ImageBase64 = $"data:image/png;base64,{base64}"
                                });
                            }
                        }
                    }
                    finally
                    {
                        // Restaura modo original
                        if (originalDisplayMode != null)
                        {
                            viewport.DisplayMode = originalDisplayMode;
                        }
                        // Força redesenho
                        doc.Views.Redraw();
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in the callback becomes a failed response carrying its message
                    // instead of escaping on the UI thread.
                    PanelLogger.LogError($"LineartHandler: {ex.Message}");
                    tcs.SetResult(new GetLineartResponse
                    {
                        Success = false,
                        Error = ex.Message
                    });
                }
            });
            
            return tcs.Task;
        }

        #region Request/Response Types

        public class GetLineartRequest
        {
            public int Width { get; set; } = 0; // 0 = tamanho padrão do viewport
            public int Height { get; set; } = 0; // 0 = tamanho padrão do viewport
        }

        /// <summary>
        /// ImageBase64 is set only on success, and Error only on failure.
        /// </summary>
        public class GetLineartResponse
        {
            public bool Success { get; set; }
            public string? Error { get; set; }
            public string? ImageBase64 { get; set; }
        }

        #endregion
    }
}
