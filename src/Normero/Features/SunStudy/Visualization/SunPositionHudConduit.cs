using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Point = System.Drawing.Point;
using Normero.Core.Infrastructure.Services;
using Normero.Features.SunStudy.Core;

namespace Normero.Features.SunStudy.Visualization
{
    /// <summary>
    /// DisplayConduit that paints a 2D compass HUD with a sun-position dial in the
    /// bottom-right corner of the active Rhino viewport.
    /// </summary>
    public class SunPositionHudConduit : DisplayConduit
    {
        #region Singleton state

        private static readonly object _staticLock = new object();
        private static SunPositionHudConduit _instance;
        private static bool _isEnabled;

        public static bool IsEnabled
        {
            // Reads under the same lock that Enable and Disable write under, so a caller never
            // sees the flag half-way through a toggle.
            get { lock (_staticLock) { return _isEnabled; } }
        }

        /// <summary>Turns the HUD on (idempotent) and asks Rhino for a viewport redraw.</summary>
        public static void Enable()
        {
            lock (_staticLock)
            {
                // Returning early keeps repeated Enable calls from logging again or forcing extra
                // redraws.
                if (_isEnabled) return;

                if (_instance == null)
                {
                    // The instance may already exist because SetTime creates it on demand, so
                    // inputs given before the first Enable are kept and shown at once.
                    _instance = new SunPositionHudConduit();
                }

                _instance.Enabled = true;
                _isEnabled = true;

                RhinoDoc.ActiveDoc?.Views.Redraw();
                PanelLogger.LogInfo("SunPositionHud: Enabled");
            }
        }

        /// <summary>Turns the HUD off (idempotent) and asks Rhino for a viewport redraw.</summary>
        public static void Disable()
        {
            lock (_staticLock)
            {
                if (!_isEnabled) return;

                if (_instance != null)
                {
                    // The conduit only stops drawing; the instance and its cached inputs stay
                    // alive so a later Enable paints the last sun position without needing a new
                    // SetTime.
                    _instance.Enabled = false;
                }

                _isEnabled = false;
                RhinoDoc.ActiveDoc?.Views.Redraw();
                PanelLogger.LogInfo("SunPositionHud: Disabled");
            }
        }

        /// <summary>
        /// Updates the HUD parameters and triggers a redraw.
        /// </summary>
        public static void SetTime(DateTime dt, double lat, double lon, double tzOffset)
        {
            lock (_staticLock)
            {
                if (_instance == null)
                {
                    // SetTime may run before Enable, so it creates the instance itself; the HUD
                    // then has inputs ready when it is switched on.
                    _instance = new SunPositionHudConduit();
                }

                _instance.UpdateInputs(dt, lat, lon, tzOffset);

                // Inputs are always stored, but a redraw is only asked for while the HUD is
                // visible, so updates made while it is hidden cost no viewport refresh.
                if (_isEnabled)
                {
                    RhinoDoc.ActiveDoc?.Views.Redraw();
                }
            }
        }

        #endregion

        #region Private instance state

        private readonly object _lock = new object();
        private bool _hasInputs;
        private DateTime _localTime;
        private double _lat;
        private double _lon;
        private double _tzOffset;

        // Cached solar result so we only re-run SolarCalculator when inputs change.
        private SunPosition _cachedSun;

        #endregion

        #region Design constants

        // Colour palette (mid-tone charcoal + saffron + cream).
        private static readonly Color ColBright = Color.FromArgb(0xFA, 0xFA, 0xF0); // bone
        private static readonly Color ColShine = Color.FromArgb(0xFF, 0xBE, 0x00); // saffron
        private static readonly Color ColRadiance = Color.FromArgb(0xFF, 0x66, 0x00); // sunset orange
        private static readonly Color ColNightMark = Color.FromArgb(0xA0, 0xA0, 0xA0); // muted gray
        private static readonly Color ColRing = Color.FromArgb(0xC8, 0xFA, 0xFA, 0xF0); // bone @ 200
        private static readonly Color ColRingSpoke = Color.FromArgb(0x5A, 0xFA, 0xFA, 0xF0); // bone @ 90
        private static readonly Color ColPanelBg = Color.FromArgb(0xB4, 0x00, 0x00, 0x00); // black @ 180
        private static readonly Color ColPanelStroke = Color.FromArgb(0x78, 0xFA, 0xFA, 0xF0); // bone @ 120

        // Layout (HUD pixel budget; DpiScale applied at draw time).
        private const int HudMargin = 16;     // distance from viewport corner to HUD border
        private const int RingDiameter = 120; // compass disc diameter
        private const int LabelFontSize = 12; // time/azimuth label font size
        private const int CardFontSize = 11;  // "N E S W" label font size
        private const int MarkerRadius = 6;   // sun-position marker radius
        private const int PanelPad = 10;      // panel inner padding
        private const int PanelCorner = 8;    // panel rounded-rect corner radius
        private const string FontFace = "Segoe UI";

        #endregion

        #region DisplayConduit overrides

        public SunPositionHudConduit()
        {
        }

        private void UpdateInputs(DateTime dt, double lat, double lon, double tzOffset)
        {
            // The instance lock guards the inputs and the cached sun together, so DrawForeground
            // never sees new inputs next to an old or half-written SolarCalculator result.
            lock (_lock)
            {
                // Fast bail: nothing actually changed → keep cached panel state.
                if (_hasInputs
                    && _localTime == dt
                    && Math.Abs(_lat - lat) < 1e-9
                    && Math.Abs(_lon - lon) < 1e-9
                    && Math.Abs(_tzOffset - tzOffset) < 1e-9)
                {
                    return;
                }

                // Inputs are stored before the calculation, so a failing input is remembered; the
                // same input then hits the early return and is not recalculated or logged again.
                _localTime = dt;
                _lat = lat;
                _lon = lon;
                _tzOffset = tzOffset;
                _hasInputs = true;

                try
                {
                    _cachedSun = SolarCalculator.Calculate(dt, lat, lon, tzOffset);
                }
                catch (Exception ex)
                {
                    // Calculation failures must not escape UpdateInputs; the HUD simply
                    // paints nothing until inputs become valid.
                    _cachedSun = null;
                    PanelLogger.LogError(
                        "SunPositionHud: SolarCalculator failed: " + ex.Message);
                }
            }
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            DateTime snapshotTime;
            SunPosition snapshot;
            bool hasInputs;

            // Only a snapshot is taken under the lock, and drawing happens outside it, so a slow
            // frame never blocks SetTime.
            lock (_lock)
            {
                hasInputs = _hasInputs;
                snapshotTime = _localTime;
                snapshot = _cachedSun;
            }

            if (!hasInputs || snapshot == null)
            {
                return;
            }

            try
            {
                RhinoViewport vp = e.Viewport;
                DisplayPipeline dp = e.Display;

                if (vp == null || dp == null)
                {
                    return;
                }

                // Skip drawing if this viewport is inactive or the pipeline is capturing
                // a non-interactive snapshot (e.g. printing, render preview).
                RhinoView activeView = e.RhinoDoc?.Views.ActiveView;
                // When the document reports no active view, every viewport passes this check and
                // the HUD is drawn in each of them.
                if (activeView != null && vp.Id != activeView.ActiveViewportID)
                {
                    return;
                }

                if (dp.IsPrinting || dp.IsInViewCapture)
                {
                    return;
                }

                // A zero or negative DpiScale falls back to 1, which keeps every scaled size below
                // positive; at a scale of 1.5 the margin is 24 px and the ring radius is 90 px.
                float dpi = dp.DpiScale > 0 ? dp.DpiScale : 1f;
                int margin = (int)Math.Round(HudMargin * dpi);
                // The diameter is rounded before it is halved with integer division, so an odd
                // scaled diameter loses one pixel: a scale of 1.25 gives 150 and a radius of 75.
                int ringRad = (int)Math.Round(RingDiameter * dpi) / 2;
                int markerR = (int)Math.Round(MarkerRadius * dpi);
                int labelFs = (int)Math.Round(LabelFontSize * dpi);
                int cardFs = (int)Math.Round(CardFontSize * dpi);

                // Bottom-right corner anchor.
                Rectangle bounds = vp.Bounds;
                // The ring centre sits one margin plus one radius in from the bottom-right corner;
                // vertically it is also lifted by the panel padding and label band so they fit.
                int panelPad = (int)Math.Round(PanelPad * dpi);
                int labelBand = (labelFs + (int)Math.Round(4 * dpi)) * 2 + (int)Math.Round(6 * dpi);
                int centerX = bounds.Right - margin - ringRad;
                int centerY = bounds.Bottom - margin - ringRad - panelPad - labelBand;

                // The order sets the layering: the panel goes under the ring, the marker goes over
                // the spokes, and the labels are drawn last.
                DrawBackgroundPanel(dp, centerX, centerY, ringRad, dpi, labelFs);
                DrawCardinalRing(dp, centerX, centerY, ringRad, cardFs);
                DrawSunMarker(dp, centerX, centerY, snapshot, ringRad, markerR);
                DrawLabels(dp, centerX, centerY, snapshot, snapshotTime, ringRad, labelFs);
            }
            catch (Exception ex)
            {
                // Swallow per-frame exceptions so a single bad frame does not break the conduit.
                PanelLogger.LogError(
                    "SunPositionHud: DrawForeground error: " + ex.Message);
            }
        }

        #endregion

        #region Drawing helpers (static — no instance state needed in the per-frame path)

        private static void DrawBackgroundPanel(
            DisplayPipeline display,
            int cx, int cy,
            int ringRad,
            float dpi,
            int labelFs)
        {
            int pad = (int)Math.Round(PanelPad * dpi);
            // This is two text rows, each the font size plus 4 scaled pixels, plus 6 scaled pixels
            // of slack; at a scale of 1 with a 12 px font that gives 38 px.
            int labelBand = (labelFs + (int)Math.Round(4 * dpi)) * 2 + (int)Math.Round(6 * dpi);

            int panelW = ringRad * 2 + pad * 2;
            int panelH = ringRad * 2 + pad * 2 + labelBand;
            int panelL = cx - ringRad - pad;
            int panelT = cy - ringRad - pad;

            // DrawRoundedRectangle takes a centre rather than a corner, and the label band makes
            // the panel taller than wide, so its centre lies below the ring centre.
            PointF centre = new PointF(panelL + panelW / 2f, panelT + panelH / 2f);

            display.DrawRoundedRectangle(
                centre,
                panelW,
                panelH,
                (float)(PanelCorner * dpi),
                ColPanelStroke,
                1f * dpi,
                ColPanelBg);
        }

        private static void DrawCardinalRing(DisplayPipeline display, int cx, int cy, int ringRad, int cardFs)
        {
            // Hand-rasterised circle outline at 48 segments.
            const int segments = 48;
            Point prev = new Point(cx + ringRad, cy);
            for (int i = 1; i <= segments; i++)
            {
                // Screen Y points downward, so with a positive sine the circle is traced clockwise
                // on screen starting from the east point; the final segment closes back onto the
                // starting point.
                double angle = Math.PI * 2 * i / segments;
                int x = cx + (int)Math.Round(Math.Cos(angle) * ringRad);
                int y = cy + (int)Math.Round(Math.Sin(angle) * ringRad);
                display.Draw2dLine(prev, new Point(x, y), ColRing, 2);
                prev = new Point(x, y);
            }

            // Cross-spokes on the horizontal & vertical diameters (full, not just label dash).
            display.Draw2dLine(new Point(cx - ringRad, cy), new Point(cx + ringRad, cy), ColRingSpoke, 1);
            display.Draw2dLine(new Point(cx, cy - ringRad), new Point(cx, cy + ringRad), ColRingSpoke, 1);

            // Cardinal labels — offset from ring just enough to clear stroke + a 2 px gap.
            int labelOffset = ringRad + 2;
            // The N offset uses the unscaled LabelFontSize and fixed pixel nudges, so at scales
            // above 1 the letters sit closer to the ring than the scaled font would need.
            display.Draw2dText("N", ColRadiance, new Point2d(cx - 4, cy - labelOffset - LabelFontSize), false, cardFs, FontFace);
            display.Draw2dText("E", ColBright, new Point2d(cx + labelOffset + 2, cy - 6), false, cardFs, FontFace);
            display.Draw2dText("S", ColBright, new Point2d(cx - 4, cy + labelOffset - 2), false, cardFs, FontFace);
            display.Draw2dText("W", ColBright, new Point2d(cx - labelOffset - 10, cy - 6), false, cardFs, FontFace);
        }

        private static void DrawSunMarker(
            DisplayPipeline display,
            int cx, int cy,
            SunPosition sun,
            int ringRad,
            int markerR)
        {
            // Azimuth is degrees clockwise from north (0°,+Y). Convert to radians and
            // map onto the ring with a distance from the centre of cos(|elevation|),
            // so a high sun sits near the centre and a low sun near the outer ring.
            double azRad = sun.Azimuth * Math.PI / 180.0;
            // Taking the absolute elevation makes the Math.Max a no-op; a sun below the horizon is
            // placed by the size of its depression, just like a sun above it.
            double radius = Math.Cos(Math.Max(0, Math.Abs(sun.Elevation)) * Math.PI / 180.0)
                            * (ringRad - markerR - 2);

            // Clamp to keep the marker strictly inside the ring stroke.
            if (radius < 0) radius = 0;
            // cos() never exceeds 1, so the radius is already at most ringRad - markerR - 2, and
            // this clamp would only matter if that formula were changed.
            if (radius > ringRad - markerR) radius = ringRad - markerR;

            int mx = cx + (int)Math.Round(Math.Sin(azRad) * radius);
            // The Y term is subtracted because screen Y grows downward; an azimuth of 0 therefore
            // places the marker straight above the centre, on the N label.
            int my = cy - (int)Math.Round(Math.Cos(azRad) * radius);

            // Filled disc + 1 px outline ring so the marker reads against any viewport tint.
            Color fillCol = sun.Elevation > 0 ? ColShine : ColNightMark;
            FillDisc(display, mx, my, markerR, fillCol);
            DrawCircle(display, mx, my, markerR, ColPanelBg, 1);
        }

        private static void DrawLabels(
            DisplayPipeline display,
            int cx, int cy,
            SunPosition sun,
            DateTime localTime,
            int ringRad,
            int labelFs)
        {
            // The label rows start below the ring, inside the band that DrawBackgroundPanel
            // reserves, so the two gap constants are best changed together.
            int yLabel1 = cy + ringRad + 8; // clears compass outer stroke (1-2 px) + 6 px gap
            int yLabel2 = yLabel1 + labelFs + 4;

            // Row 1 — azimuth / elevation (or NIGHT)
            string azElStr = sun.Elevation > 0
                ? $"Az {sun.Azimuth:F1}°  El {sun.Elevation:F1}°"
                : "NIGHT";

            // The text is roughly centred by assuming about 6 px per character, so it drifts off
            // centre at other fonts or DPI scales.
            display.Draw2dText(azElStr, ColBright, new Point2d(cx - azElStr.Length * 3, yLabel1), false, labelFs, FontFace);

            // Row 2 — local clock time (HH:mm)
            string clockStr = localTime.ToString("HH:mm");
            display.Draw2dText(clockStr, ColBright, new Point2d(cx - clockStr.Length * 3, yLabel2), false, labelFs, FontFace);
        }

        private static void DrawCircle(DisplayPipeline display, int cx, int cy, int radius, Color color, int thickness)
        {
            const int segments = 24;
            Point prev = new Point(cx + radius, cy);
            for (int i = 1; i <= segments; i++)
            {
                double angle = Math.PI * 2 * i / segments;
                int x = cx + (int)Math.Round(Math.Cos(angle) * radius);
                int y = cy + (int)Math.Round(Math.Sin(angle) * radius);
                display.Draw2dLine(prev, new Point(x, y), color, thickness);
                prev = new Point(x, y);
            }
        }

        private static void FillDisc(DisplayPipeline display, int cx, int cy, int radius, Color color)
        {
            // One Draw2dLine per scan row — cheap and no per-pixel branching.
            for (int y = -radius; y <= radius; y++)
            {
                // The half-width of each row comes from the circle equation; for a radius of 6,
                // the row at y = ±3 has dx = round(√27) = 5.
                int dx = (int)Math.Round(Math.Sqrt(radius * radius - y * y));
                display.Draw2dLine(new Point(cx - dx, cy + y), new Point(cx + dx, cy + y), color, 1f);
            }
        }

        #endregion
    }
}
