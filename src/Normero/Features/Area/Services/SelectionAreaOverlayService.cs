/*
 * Shows a short text summary of area, perimeter and volume for the current selection in a corner
 * overlay of the Rhino viewport. Enable and Disable subscribe to and detach from
 * AreaOverlaySettings change events and switch ViewportCornerOverlay on or off. UpdateAreaDisplay
 * sends each new breakdown to the Rhino UI thread, where UpdateDisplayInternal caches it, builds
 * text through FormatAreaText and GetUnitInfo, pushes a styled config and redraws. The cached
 * values let a settings change redraw the overlay without a new calculation, and _isEnabled is the
 * state shared between these paths.
 */
using Normero.Core.Infrastructure.Services;
using Normero.Features.Area.Config;
using Normero.Features.Area.Core;
using Normero.Features.Viewport.Visualization;
using Rhino;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Normero.Features.Area.Services
{
    /// <summary>
    /// Service that displays the Normero area calculation in a corner overlay
    /// when objects are selected in the Rhino viewport.
    /// Uses ViewportCornerOverlay for display.
    /// </summary>
    public class SelectionAreaOverlayService
    {
        /// <summary>
        /// Serializes Enable, Disable and OnSettingsChanged; UpdateAreaDisplay reads _isEnabled
        /// without taking it.
        /// </summary>
        private readonly object _lock = new object();
        private bool _isEnabled;
        /// <summary>
        /// These last-shown values are replayed by OnSettingsChanged when the overlay is switched
        /// back on.
        /// </summary>
        private int _lastObjectCount;
        private AreaBreakdown? _lastBreakdown;
        private UnitSystem _lastUnitSystem;
        private double _lastMetersPerUnit;

        /// <summary>
        /// Enables the selection area overlay service.
        /// </summary>
        public void Enable()
        {
            lock (_lock)
            {
                // Repeated calls return here, so the settings handler is never subscribed twice.
                if (_isEnabled)
                    return;

                // Load settings from document
                AreaOverlaySettings.LoadFromDocument();

                // Subscribe to settings changes
                AreaOverlaySettings.OnSettingsChanged += OnSettingsChanged;

                // The service counts as enabled even when the overlay setting is off, so a later
                // settings change can still turn the overlay on.
                _isEnabled = true;

                // Show the overlay with an empty selection, or hide it if disabled in settings
                if (AreaOverlaySettings.IsEnabled)
                {
                    ViewportCornerOverlay.Enable();
                    // Object count 0 makes FormatAreaText return "No selection"; this first draw
                    // runs on the calling thread, not through InvokeOnUiThread.
                    UpdateDisplayInternal(0, new AreaBreakdown(), UnitSystem.None, 1.0);
                }
                else
                {
                    ViewportCornerOverlay.Disable();
                }

                PanelLogger.LogInfo("SelectionAreaOverlayService: Enabled");
            }
        }

        /// <summary>
        /// Disables the selection area overlay service.
        /// </summary>
        public void Disable()
        {
            lock (_lock)
            {
                if (!_isEnabled)
                    return;

                // Detaching the handler added in Enable means later settings changes no longer
                // reach this service.
                AreaOverlaySettings.OnSettingsChanged -= OnSettingsChanged;
                ViewportCornerOverlay.Disable();
                _isEnabled = false;

                PanelLogger.LogInfo("SelectionAreaOverlayService: Disabled");
            }
        }

        /// <summary>
        /// Updates the display with the calculated area breakdown.
        /// </summary>
        /// <param name="breakdown">The area breakdown from AreaEngine</param>
        /// <param name="objectCount">Number of selected objects</param>
        /// <param name="unitSystem">Model unit system</param>
        /// <param name="metersPerUnit">Conversion factor to meters</param>
        public void UpdateAreaDisplay(AreaBreakdown breakdown, int objectCount, UnitSystem unitSystem, double metersPerUnit = 1.0)
        {
            // Updates are dropped while the service or the overlay setting is off; nothing is
            // cached then, so a later settings change redraws the breakdown shown before.
            if (!_isEnabled)
                return;

            // Check current settings
            if (!AreaOverlaySettings.IsEnabled)
                return;

            // Must run on UI thread
            RhinoApp.InvokeOnUiThread(() =>
            {
                // Formatting or overlay errors are logged here instead of propagating out of the
                // UI-thread callback.
                try
                {
                    UpdateDisplayInternal(objectCount, breakdown, unitSystem, metersPerUnit);
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError($"SelectionAreaOverlayService: UpdateDisplay error: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Switching the overlay on replays the cached values, and switching it off hides it, both
        /// only while the service is enabled.
        /// </summary>
        private void OnSettingsChanged()
        {
            lock (_lock)
            {
                if (!_isEnabled)
                    return;

                if (AreaOverlaySettings.IsEnabled)
                {
                    ViewportCornerOverlay.Enable();

                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        try
                        {
                            // Before any breakdown has been shown, an empty one is used; with the
                            // cached count still 0 the overlay reads "No selection".
                            UpdateDisplayInternal(_lastObjectCount, _lastBreakdown ?? new AreaBreakdown(), _lastUnitSystem, _lastMetersPerUnit);
                        }
                        catch (Exception ex)
                        {
                            PanelLogger.LogError($"SelectionAreaOverlayService: OnSettingsChanged redraw error: {ex.Message}");
                        }
                    });
                }
                else
                {
                    ViewportCornerOverlay.Disable();
                }
            }
        }

        private void UpdateDisplayInternal(int objectCount, AreaBreakdown breakdown, UnitSystem unitSystem, double metersPerUnit)
        {
            // With the setting off, the overlay text is cleared and the cached values are left as
            // they were.
            if (!AreaOverlaySettings.IsEnabled)
            {
                ViewportCornerOverlay.SetText(null);
                return;
            }

            // Caching happens before formatting so OnSettingsChanged can redraw exactly what was
            // last requested.
            _lastObjectCount = objectCount;
            _lastBreakdown = breakdown;
            _lastUnitSystem = unitSystem;
            _lastMetersPerUnit = metersPerUnit;

            var text = FormatAreaText(objectCount, breakdown, unitSystem, metersPerUnit);

            // Colours are ARGB: the text is fully opaque dark grey, while the white background has
            // alpha 85 of 255 and the border 60, so both stay mostly translucent.
            var config = new ViewportOverlayConfig
            {
                Text = text,
                // Neutral dark grey for light mode
                TextColor = Color.FromArgb(255, 45, 45, 50),
                // Semi-transparent background so it feels like floating text
                BackgroundColor = Color.FromArgb(85, 255, 255, 255),
                // Subtle border
                StrokeColor = Color.FromArgb(60, 255, 255, 255),
                StrokeWidth = 0.8f,
                CornerRadius = 10f,
                FontSize = 12,
                Padding = 10,
                Margin = 10,
                ShowBackground = true
            };

            ViewportCornerOverlay.UpdateConfig(config);

            // Trigger a redraw so changes show immediately
            if (ViewportCornerOverlay.IsEnabled)
            {
                // Without an active document the redraw is skipped and the new text appears on the
                // next redraw.
                var doc = RhinoDoc.ActiveDoc;
                doc?.Views.Redraw();
            }
        }

        private static string FormatAreaText(int objectCount, AreaBreakdown breakdown, UnitSystem unitSystem, double metersPerUnit)
        {
            // Get unit info
            var (areaUnit, lengthUnit, volumeUnit, areaFactor, lengthFactor, volumeFactor) = GetUnitInfo(metersPerUnit);

            // A count of zero wins over everything else, even an error message in the breakdown.
            if (objectCount == 0)
                return "No selection";

            // An error message replaces all figures, leaving only the object count line and the
            // message.
            if (!string.IsNullOrEmpty(breakdown.ErrorMessage))
                return objectCount == 1 ? $"1 object\n{breakdown.ErrorMessage}" : $"{objectCount} objects\n{breakdown.ErrorMessage}";

            var lines = new List<string>();

            // Object count
            lines.Add(objectCount == 1 ? "1 object" : $"Selection: {objectCount} objects");

            switch (breakdown.GeometryType)
            {
                // Floor, roof and facade are summed into one area for curves; values are rounded
                // to one decimal first, so anything rounding to 0.0, such as 0.04, is left out.
                case AreaGeometryType.Curve:
                {
                    // Curve geometry (line, polyline, circle, arc)
                    var area = Math.Round((breakdown.FloorArea + breakdown.RoofArea + breakdown.FacadeArea) * areaFactor, 1);
                    var perimeter = Math.Round(breakdown.Perimeter * lengthFactor, 1);

                    if (area > 0.01)
                        lines.Add($"Area: {area:N1} {areaUnit}");
                    if (perimeter > 0.01)
                        lines.Add($"Perimeter: {perimeter:N1} {lengthUnit}");
                    break;
                }
                case AreaGeometryType.Surface:
                {
                    // Surface/polysurface - show total area
                    var area = Math.Round((breakdown.FloorArea + breakdown.RoofArea + breakdown.FacadeArea) * areaFactor, 1);

                    if (area > 0.01)
                        lines.Add($"Area: {area:N1} {areaUnit}");
                    break;
                }
                // Any other geometry type, including solids, gets the split floor, roof and facade
                // line.
                default:
                {
                    // Solid geometry (box, mesh, extrusion) - show Floor/Roof/Facade/Total/Volume
                    // Single line: Floor: xx | Roof: xx | Facade: xx (stack-aware, coverage)
                    var floor = Math.Round(breakdown.FloorArea * areaFactor, 1);
                    var roof = Math.Round(breakdown.RoofArea * areaFactor, 1);
                    var facade = Math.Round(breakdown.FacadeArea * areaFactor, 1);
                    // Total is the sum of the rounded parts so it matches the printed figures:
                    // 10.04, 5.04 and 3.04 show as 10.0, 5.0 and 3.0 with Total 18.0, not 18.1.
                    var total = floor + roof + facade;

                    var areaParts = new List<string>();
                    if (floor > 0.01)
                        areaParts.Add($"Floor: {floor:N1} {areaUnit}");
                    if (roof > 0.01)
                        areaParts.Add($"Roof: {roof:N1} {areaUnit}");
                    if (facade > 0.01)
                        areaParts.Add($"Facade: {facade:N1} {areaUnit}");

                    if (areaParts.Count > 0)
                    {
                        // Add stack-aware and coverage info in parentheses at the end
                        var suffixes = new List<string>();
                        // Method strings that are empty or "None" add no suffix; StackMethod
                        // "OptiX" with CoverageMethod "None" gives "Floor: 12.0 m² | Roof: 12.0 m²
                        // (stack-aware)".
                        if (!string.IsNullOrEmpty(breakdown.StackMethod) && breakdown.StackMethod != "None")
                            suffixes.Add("stack-aware");
                        if (!string.IsNullOrEmpty(breakdown.CoverageMethod) && breakdown.CoverageMethod != "None")
                            suffixes.Add("coverage");
                        var suffixText = suffixes.Count > 0 ? $" ({string.Join(", ", suffixes)})" : "";
                        lines.Add(string.Join(" | ", areaParts) + suffixText);
                    }

                    if (total > 0.01)
                        lines.Add($"Total: {total:N1} {areaUnit}");

                    // Unlike the areas, the volume threshold is checked on the raw model-unit
                    // value before conversion.
                    if (breakdown.Volume > 0.0001)
                    {
                        var volume = Math.Round(breakdown.Volume * volumeFactor, 1);
                        lines.Add($"Volume: {volume:N1} {volumeUnit}");
                    }
                    break;
                }
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Length, area and volume factors are metersPerUnit to the first, second and third power;
        /// a millimetre model with 0.001 gives an area factor of 0.000001, so 2,000,000 mm² shows
        /// as 2.0 m².
        /// </summary>
        private static (string areaUnit, string lengthUnit, string volumeUnit, double areaFactor, double lengthFactor, double volumeFactor) GetUnitInfo(double metersPerUnit)
        {
            // Unit labels come only from the display setting, so any value other than Imperial
            // shows metric units.
            var isImperial = AreaOverlaySettings.DisplayUnit == AreaDisplayUnit.Imperial;

            // Convert from model unit to display unit:
            // Model unit -> meters (metersPerUnit) -> display unit (multiply by display units per meter)
            var areaFactor = metersPerUnit * metersPerUnit;
            var lengthFactor = metersPerUnit;
            var volumeFactor = metersPerUnit * metersPerUnit * metersPerUnit;

            if (isImperial)
            {
                // 1 m² = 10.7639111056 ft²
                // 1 m = 3.28084 ft
                // 1 m³ = 35.31467011169671 ft³
                areaFactor *= 10.7639111056;
                // Imperial factors multiply the metric ones, so 1 m² of model area shows as about
                // 10.8 ft².
                lengthFactor *= 3.28084;
                volumeFactor *= 35.31467011169671;

                return ("ft²", "ft", "ft³", areaFactor, lengthFactor, volumeFactor);
            }

            return ("m²", "m", "m³", areaFactor, lengthFactor, volumeFactor);
        }
    }
}
