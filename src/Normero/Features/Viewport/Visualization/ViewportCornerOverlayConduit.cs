using System;
using System.Drawing;
using Rhino.Display;
using Normero.Core.Infrastructure.Services;

namespace Normero.Features.Viewport.Visualization
{
    /// <summary>
    /// Configuration for the viewport corner overlay.
    /// </summary>
    public class ViewportOverlayConfig
    {
        /// <summary>
        /// Gets or sets the text to display in the overlay.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Gets or sets the text color.
        /// </summary>
        public Color TextColor { get; set; } = Color.White;

        /// <summary>
        /// Gets or sets the background color (used if ShowBackground is true).
        /// </summary>
        public Color BackgroundColor { get; set; } = Color.FromArgb(200, 0, 0, 0); // Semi-transparent black
        
        /// <summary>
        /// Optional stroke color for the background rectangle.
        /// </summary>
        public Color? StrokeColor { get; set; }

        /// <summary>
        /// Gets or sets the font size in pixels.
        /// </summary>
        public int FontSize { get; set; } = 12;

        /// <summary>
        /// Gets or sets the padding around the text in pixels.
        /// </summary>
        public int Padding { get; set; } = 10;

        /// <summary>
        /// Gets or sets the margin from viewport edges in pixels.
        /// </summary>
        public int Margin { get; set; } = 10;

        /// <summary>
        /// Gets or sets whether to show the background rectangle.
        /// </summary>
        public bool ShowBackground { get; set; } = true;

        /// <summary>
        /// Gets or sets the stroke width for the background rectangle (in pixels).
        /// </summary>
        public float StrokeWidth { get; set; } = 0f;

        /// <summary>
        /// Gets or sets the corner radius for rounded rectangle (in pixels).
        /// Set to 0 for sharp corners.
        /// </summary>
        public float CornerRadius { get; set; } = 0f;

        /// <summary>
        /// Optional font to use for the text. If null, Arial is used.
        /// </summary>
        public Font Font { get; set; }
    }

    /// <summary>
    /// DisplayConduit that renders a corner overlay with custom styling.
    /// This conduit draws only in the active viewport and persists across redraws.
    /// </summary>
    public class ViewportCornerOverlayConduit : DisplayConduit
    {
        /// <summary>
        /// Swapped whole under _lock by UpdateConfig and read under the same lock in
        /// DrawForeground, so a draw never sees half of an old and half of a new config.
        /// </summary>
        private ViewportOverlayConfig _config;
        private readonly object _lock = new object();

        public ViewportCornerOverlayConduit()
        {
            _config = new ViewportOverlayConfig();
        }

        /// <summary>
        /// Updates the configuration for this conduit.
        /// </summary>
        /// <param name="config">The new configuration to use.</param>
        public void UpdateConfig(ViewportOverlayConfig config)
        {
            lock (_lock)
            {
                // A null config falls back to defaults, whose Text is null, so the overlay draws
                // nothing until text is set.
                _config = config ?? new ViewportOverlayConfig();
            }
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            lock (_lock)
            {
                // Null or empty text is the "nothing to show" state; returning here skips
                // measuring and drawing entirely.
                if (string.IsNullOrEmpty(_config.Text))
                {
                    return;
                }

                try
                {
                    // Only draw in the active viewport
                    var viewport = e.Viewport;
                    var display = e.Display;

                    // Both must be present before any measurement; returning early leaves the
                    // frame unchanged.
                    if (viewport == null || display == null)
                    {
                        return;
                    }

                    // Check if this viewport is the active one
                    var activeView = e.RhinoDoc?.Views.ActiveView;
                    // When no active view can be resolved the check is skipped and the overlay
                    // draws in every viewport.
                    if (activeView != null && viewport.Id != activeView.ActiveViewportID)
                    {
                        return;
                    }

                    // Skip printing and view capture
                    if (display.IsPrinting || display.IsInViewCapture)
                    {
                        return;
                    }

                    // Calculate scaled sizes based on DPI
                    float dpiScale = display.DpiScale > 0 ? display.DpiScale : 1f;
                    // Sizes are configured in logical pixels and scaled here, e.g. FontSize 12 at
                    // DpiScale 1.5 gives 18; rounding keeps integer pixel positions.
                    int scaledFontSize = (int)Math.Round(_config.FontSize * dpiScale);
                    int scaledPadding = (int)Math.Round(_config.Padding * dpiScale);
                    int scaledMargin = (int)Math.Round(_config.Margin * dpiScale);
                    // Radius and stroke stay float because the rounded-rectangle call takes float
                    // values.
                    float scaledCornerRadius = _config.CornerRadius * dpiScale;
                    float scaledStrokeWidth = _config.StrokeWidth * dpiScale;

                    // Get viewport bounds
                    var viewportSize = viewport.Bounds;
                    
                    // Try to resolve font name
                    string fontName = _config.Font?.Name ?? "Arial";

                    // Measure text size
                    var textSize = display.Measure2dText(
                        _config.Text,
                        new Rhino.Geometry.Point2d(0, 0),
                        false, // middleJustified
                        0, // rotationDegrees
                        scaledFontSize,
                        fontName
                    );

                    // Measure2dText returns a rectangle; only its size is used, since position is
                    // computed from the viewport corner below.
                    int textWidth = textSize.Width;
                    int textHeight = textSize.Height;

                    // Calculate overlay dimensions
                    int overlayWidth = textWidth + (scaledPadding * 2);
                    // Padding is added on both sides, e.g. 80x14 text with padding 10 gives a
                    // 100x34 box.
                    int overlayHeight = textHeight + (scaledPadding * 2);

                    // Calculate position (top-right corner in screen coordinates)
                    int cornerX = viewportSize.Right - scaledMargin;
                    // Screen y grows downward, so adding the margin to Top moves the box down from
                    // the top edge.
                    int cornerY = viewportSize.Top + scaledMargin;

                    // Calculate overlay position (right-aligned, top)
                    int overlayX = cornerX - overlayWidth;
                    // The box's right edge sits exactly margin pixels from the viewport's right
                    // edge.
                    int overlayY = cornerY;

                    // Calculate text position (inset by padding within overlay)
                    int textX = overlayX + scaledPadding;
                    // Text is positioned by its top-left, inset by padding, because
                    // middleJustified is false.
                    int textY = overlayY + scaledPadding;

                    // Draw background if enabled
                    if (_config.ShowBackground)
                    {
                        // CornerRadius of 0 (the default) takes the sharp-rectangle path, where
                        // StrokeColor and StrokeWidth are not used.
                        if (scaledCornerRadius > 0)
                        {
                            // Draw rounded rectangle
                            var centerX = overlayX + (overlayWidth / 2f);
                            // DrawRoundedRectangle is placed by its centre, unlike Draw2dRectangle
                            // which takes the top-left.
                            var centerY = overlayY + (overlayHeight / 2f);
                            // No stroke colour means a transparent stroke, so only the fill shows.
                            var strokeColor = _config.StrokeColor ?? Color.Transparent;
                            
                            display.DrawRoundedRectangle(
                                new PointF(centerX, centerY),
                                overlayWidth,
                                overlayHeight,
                                scaledCornerRadius,
                                strokeColor,
                                scaledStrokeWidth,
                                _config.BackgroundColor
                            );
                        }
                        else
                        {
                            // Draw sharp rectangle
                            var rect = new Rectangle(overlayX, overlayY, overlayWidth, overlayHeight);
                            // Border colour equals fill colour and thickness is 0, so the
                            // rectangle shows as a plain fill.
                            display.Draw2dRectangle(rect, _config.BackgroundColor, 0, _config.BackgroundColor);
                        }
                    }

                    // Draw text
                    var textLocation = new Rhino.Geometry.Point2d(textX, textY);
                    display.Draw2dText(
                        _config.Text,
                        _config.TextColor,
                        textLocation,
                        false, // middleJustified
                        scaledFontSize,
                        fontName
                    );
                }
                catch (Exception ex)
                {
                    // Errors are logged, not rethrown, so a failing overlay does not break the
                    // viewport redraw; this runs every frame, so a persistent fault logs
                    // repeatedly.
                    PanelLogger.LogError($"ViewportCornerOverlayConduit: Error in DrawForeground: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Static helper class for managing the viewport corner overlay conduit.
    /// </summary>
    public static class ViewportCornerOverlay
    {
        /// <summary>
        /// Created lazily by Enable, SetText or UpdateConfig; once created it is kept for reuse.
        /// </summary>
        private static ViewportCornerOverlayConduit _conduit = null;
        private static bool _isEnabled = false;
        private static readonly object _lock = new object();

        /// <summary>
        /// Toggles the viewport corner overlay on/off.
        /// </summary>
        /// <param name="verbose">Whether to log toggle messages.</param>
        /// <returns>True if the overlay is now enabled, false otherwise.</returns>
        public static bool Toggle(bool verbose = false)
        {
            lock (_lock)
            {
                // Enable and Disable take the same lock again; C# Monitor locks are reentrant, so
                // this does not deadlock.
                if (_isEnabled)
                {
                    Disable();
                    if (verbose)
                    {
                        PanelLogger.LogInfo("ViewportCornerOverlay: Disabled");
                    }
                    return false;
                }
                else
                {
                    Enable();
                    if (verbose)
                    {
                        PanelLogger.LogInfo("ViewportCornerOverlay: Enabled");
                    }
                    return true;
                }
            }
        }

        /// <summary>
        /// Enables the viewport corner overlay.
        /// </summary>
        public static void Enable()
        {
            lock (_lock)
            {
                if (_isEnabled)
                {
                    return;
                }

                if (_conduit == null)
                {
                    _conduit = new ViewportCornerOverlayConduit();
                }

                // Setting Enabled registers the conduit with the display pipeline; the redraw
                // below makes the change visible at once.
                _conduit.Enabled = true;
                _isEnabled = true;

                // Trigger a redraw to show the overlay
                Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();

                PanelLogger.LogInfo("ViewportCornerOverlay: Enabled");
            }
        }

        /// <summary>
        /// Disables the viewport corner overlay.
        /// </summary>
        public static void Disable()
        {
            lock (_lock)
            {
                if (!_isEnabled)
                {
                    return;
                }

                if (_conduit != null)
                {
                    // The conduit and its config are kept, so a later Enable shows the same text
                    // again.
                    _conduit.Enabled = false;
                }

                _isEnabled = false;

                // Trigger a redraw to hide the overlay
                Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();

                PanelLogger.LogInfo("ViewportCornerOverlay: Disabled");
            }
        }

        /// <summary>
        /// Gets whether the overlay is currently enabled.
        /// </summary>
        public static bool IsEnabled => _isEnabled;

        /// <summary>
        /// Sets the text to display in the overlay.
        /// </summary>
        /// <param name="text">The text to display.</param>
        public static void SetText(string text)
        {
            lock (_lock)
            {
                if (_conduit == null)
                {
                    _conduit = new ViewportCornerOverlayConduit();
                }

                // This replaces the whole config, so any styling set before via UpdateConfig
                // returns to defaults.
                var config = new ViewportOverlayConfig { Text = text };
                _conduit.UpdateConfig(config);

                // Trigger a redraw to update the overlay if it's enabled
                if (_isEnabled)
                {
                    // While disabled, the text is only stored; it appears on the next Enable.
                    Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
                }
                
                PanelLogger.LogInfo($"ViewportCornerOverlay: Text set to '{text}'");
            }
        }

        /// <summary>
        /// Updates the overlay configuration for styling.
        /// </summary>
        /// <param name="config">The configuration to apply.</param>
        public static void UpdateConfig(ViewportOverlayConfig config)
        {
            lock (_lock)
            {
                if (_conduit == null)
                {
                    _conduit = new ViewportCornerOverlayConduit();
                }

                _conduit.UpdateConfig(config);

                // Trigger a redraw to update the overlay if it's enabled
                if (_isEnabled)
                {
                    Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
                }
                
                PanelLogger.LogInfo("ViewportCornerOverlay: Configuration updated");
            }
        }
    }
}
