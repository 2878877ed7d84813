/*
 * Draws a viewport overlay with two parts: a small "Inspect" badge in the top-left corner of the
 * active viewport, and a tooltip beside the mouse cursor describing the block or plot under it.
 * The static SetEnabled creates one shared conduit under a lock and switches its Enabled flag.
 * DrawForeground also checks the static flag. On each redraw the cursor becomes a pick ray,
 * SmartBlocksConduit is asked for a block hit first, and SmartPlotsConduit's plot hit-test is the
 * fallback. Drawing errors are swallowed and logged at most once every two seconds.
 */
using System;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Urban.Services;

namespace Normero.Features.Systems.Visualization
{
    public class BlockInspectConduit : DisplayConduit
    {
        /// <summary>
        /// The one shared conduit, created on the first enable. Disabling only turns its Enabled
        /// flag off and keeps the object.
        /// </summary>
        private static BlockInspectConduit _instance;
        /// <summary>
        /// Requested state. It is written only inside the lock in SetEnabled, but DrawForeground
        /// and IsEnabled read it without the lock.
        /// </summary>
        private static bool _enabled;
        private static readonly object _lock = new object();
        /// <summary>
        /// Time of the last logged draw error. It starts at MinValue so the first error is always
        /// logged.
        /// </summary>
        private DateTime _lastErrorLog = DateTime.MinValue;

        private BlockInspectConduit() { }

        public static void SetEnabled(bool enabled)
        {
            lock (_lock)
            {
                // A repeated call with the current value returns early, so it neither touches the
                // conduit nor logs again.
                if (_enabled == enabled) return;
                _enabled = enabled;
                if (enabled)
                {
                    if (_instance == null) _instance = new BlockInspectConduit();
                    _instance.Enabled = true;
                    PanelLogger.LogInfo("BlockInspectConduit: Enabled");
                }
                else
                {
                    if (_instance != null) _instance.Enabled = false;
                    PanelLogger.LogInfo("BlockInspectConduit: Disabled");
                }
            }
        }

        public static bool IsEnabled => _enabled;

        protected override void DrawForeground(DrawEventArgs e)
        {
            if (!_enabled) return;
            try
            {
                var viewport = e.Viewport;
                var display = e.Display;
                if (viewport == null || display == null) return;
                // Printing and view captures are skipped, so the overlay stays out of printed or
                // captured images.
                if (display.IsPrinting || display.IsInViewCapture) return;

                // A DpiScale of zero or less falls back to 1. Every pixel size below is multiplied
                // by this scale, so at 1.5 the 54-pixel button becomes 81 pixels wide.
                float dpi = display.DpiScale > 0 ? display.DpiScale : 1f;
                var bounds = viewport.Bounds;
                var activeView = e.RhinoDoc?.Views.ActiveView;

                // ── Button ──────────────────────────────────────────────────
                if (activeView == null || viewport.Id == activeView.ActiveViewportID)
                {
                    // The button appears only in the active viewport, or in every viewport when
                    // the document has no active view.
                    int margin = (int)Math.Round(8f * dpi);
                    int btnW   = (int)Math.Round(54f * dpi);
                    int btnH   = (int)Math.Round(18f * dpi);
                    int fontPx = (int)Math.Round(10f * dpi);
                    var borderColor = Color.FromArgb(180, 0, 100, 180);
                    var btnBg      = Color.FromArgb(160, 255, 255, 255);
                    var textColor  = Color.FromArgb(230, 255, 255, 255);

                    // DrawRoundedRectangle takes a center, so the center is the corner plus the
                    // margin plus half the size. At scale 1 with bounds at 0,0 that gives (8+27,
                    // 8+9) = (35, 17).
                    var btnCenter = new PointF(
                        bounds.Left + margin + btnW / 2f,
                        bounds.Top  + margin + btnH / 2f);
                    display.DrawRoundedRectangle(btnCenter, btnW, btnH, 4f * dpi, btnBg, 1f * dpi, borderColor);
                    display.Draw2dText("Inspect", textColor,
                        new Point2d(bounds.Left + margin + (int)Math.Round(6f * dpi),
                                    bounds.Top  + margin + (int)Math.Round(2f * dpi)),
                        false, fontPx);
                }

                // ── Tooltip ─────────────────────────────────────────────────
                var cursorGlobal = MouseCursor.Location;
                // The screen cursor position is rounded to whole pixels and then mapped into this
                // viewport's client coordinates.
                var screenPoint  = new System.Drawing.Point(
                    System.Convert.ToInt32(cursorGlobal.X),
                    System.Convert.ToInt32(cursorGlobal.Y));
                var clientPoint = viewport.ScreenToClient(screenPoint);
                // Each viewport runs this method, so only the viewport under the cursor draws a
                // tooltip; the button above has already been drawn either way.
                if (clientPoint.X < 0 || clientPoint.X >= bounds.Width ||
                    clientPoint.Y < 0 || clientPoint.Y >= bounds.Height)
                    return;

                // The pixel becomes a line through the view frustum; if that fails, no tooltip is
                // drawn.
                if (!viewport.GetFrustumLine(clientPoint.X, clientPoint.Y, out var ray))
                    return;

                // Try block hit-test first
                var blockHit = SmartBlocksConduit.Instance.HitTestRay(ray);
                string label;
                Color labelColor;

                if (blockHit.Hit)
                {
                    var plotMetrics = SmartPlotsConduit.Instance.GetPlotMetrics(blockHit.SourcePlotId);
                    string far = plotMetrics != null ? plotMetrics.Far.ToString("F2") : "—";
                    // One floor or fewer reads "G", and 4 floors reads "G+3". Without plot metrics
                    // FAR shows "—", giving for example "G+3 | Plot FAR: —".
                    string floorLabel = blockHit.TotalFloors <= 1 ? "G" : $"G+{blockHit.TotalFloors - 1}";
                    string unitType = !string.IsNullOrEmpty(blockHit.UnitType) ? blockHit.UnitType : "";
                    label = string.IsNullOrEmpty(unitType)
                        ? $"{floorLabel} | Plot FAR: {far}"
                        : $"{floorLabel} {unitType} | Plot FAR: {far}";
                    labelColor = Color.White;
                }
                else
                {
                    // Fall back to plot hit-test
                    var plotHit = SmartPlotsConduit.Instance.HitTestRay(ray);
                    // Plot fallback has three outcomes: a hit with metrics gets full white text, a
                    // hit without metrics gets a grey placeholder, and no hit gets a faint dash.
                    if (plotHit.Hit && plotHit.Metrics != null)
                    {
                        var m = plotHit.Metrics;
                        label = $"FAR: {m.Far:F2} | GFA: {m.Gfa:F0}m²  Cov: {m.Coverage:F0}%";
                        labelColor = Color.White;
                    }
                    else if (plotHit.Hit)
                    {
                        label = "Plot (no metrics)";
                        labelColor = Color.FromArgb(180, 180, 180);
                    }
                    else
                    {
                        label = "—";
                        labelColor = Color.FromArgb(130, 180, 180, 180);
                    }
                }

                int labelFontPx = (int)Math.Round(11f * dpi);
                int offsetX     = (int)Math.Round(20f * dpi);
                int offsetY     = (int)Math.Round(-20f * dpi);
                int padX        = (int)Math.Round(6f * dpi);
                int padY        = (int)Math.Round(3f * dpi);
                var labelOrigin = new Point2d(clientPoint.X + offsetX, clientPoint.Y + offsetY);
                // Width is estimated as 7 pixels per character plus 12, then scaled, so a
                // 20-character label is 152 pixels wide at scale 1. The label uses the monospaced
                // Consolas font, so this estimate roughly tracks the text length.
                int tw = (int)Math.Round((label.Length * 7 + 12) * dpi);
                int th = (int)Math.Round(20f * dpi);
                // The text sits 20 pixels right of and 20 pixels above the cursor. The box is
                // shifted up and left by the padding so the text sits inside it.
                var tooltipCenter = new PointF(
                    (float)labelOrigin.X - padX + tw / 2f,
                    (float)labelOrigin.Y - padY + th / 2f);
                display.DrawRoundedRectangle(tooltipCenter, tw, th, 4f * dpi,
                    Color.FromArgb(140, 255, 255, 255),
                    1f * dpi,
                    Color.FromArgb(210, 20, 20, 20));
                display.Draw2dText(label, labelColor, labelOrigin, false, labelFontPx, "Consolas");
            }
            catch (Exception ex)
            {
                // Throttles logging: errors within two seconds of the last logged one are dropped
                // silently.
                if ((DateTime.UtcNow - _lastErrorLog).TotalSeconds >= 2)
                {
                    PanelLogger.LogDebug("BlockInspectConduit draw error: " + ex.Message);
                    _lastErrorLog = DateTime.UtcNow;
                }
            }
        }
    }
}
