using System;
using System.Drawing;

using Rhino;
using Rhino.DocObjects;

namespace Normero.Features.Area.Config
{
    /// <summary>
    /// Controls selection-highlight conduit (floor/roof/facade coloring) appearance.
    /// </summary>
    public static class ConduitAppearanceSettings
    {
        private const string Section = "Normero";
        private const string KeySelectionHighlightEnabled = "conduit_selection_highlight_enabled";
        private const string KeyFloorColor = "conduit_floor_color";
        private const string KeyRoofColor = "conduit_roof_color";
        private const string KeyFacadeColor = "conduit_facade_color";

        private static bool _selectionHighlightEnabled = true;
        /// <summary>
        /// Colours are stored as #AARRGGBB. The leading 37 is alpha 55, the same translucency that
        /// ParseHex uses for its defaults.
        /// </summary>
        private static string _floorColorHex = "#3764A0D2";
        private static string _roofColorHex = "#37BE504B";
        private static string _facadeColorHex = "#3750AA6E";

        /// <summary>Whether the floor/roof/facade selection-highlight conduit is drawn.</summary>
        public static bool SelectionHighlightEnabled
        {
            get => _selectionHighlightEnabled;
            // Only this flag checks for a change before firing. The colour setters below fire
            // OnSettingsChanged on every assignment, even when the value is unchanged.
            set { if (_selectionHighlightEnabled != value) { _selectionHighlightEnabled = value; OnSettingsChanged?.Invoke(); } }
        }

        /// <summary>Floor conduit ARGB hex string, e.g. "#3764A0D2".</summary>
        public static string FloorColorHex
        {
            get => _floorColorHex;
            // A null value keeps the previous colour, but the event still fires. Any non-null
            // string is accepted as-is, and invalid text only falls back when ParseHex reads it.
            set { _floorColorHex = value ?? _floorColorHex; OnSettingsChanged?.Invoke(); }
        }

        /// <summary>Roof conduit ARGB hex string, e.g. "#37BE504B".</summary>
        public static string RoofColorHex
        {
            get => _roofColorHex;
            set { _roofColorHex = value ?? _roofColorHex; OnSettingsChanged?.Invoke(); }
        }

        /// <summary>Facade conduit ARGB hex string, e.g. "#3750AA6E".</summary>
        public static string FacadeColorHex
        {
            get => _facadeColorHex;
            set { _facadeColorHex = value ?? _facadeColorHex; OnSettingsChanged?.Invoke(); }
        }

        /// <summary>Fires whenever any setting changes.</summary>
        public static event Action OnSettingsChanged;

        /// <summary>Converts an ARGB hex string to a Color.</summary>
        public static Color ParseHex(string hex)
        {
            // Null, empty or unparseable input gives the default translucent colour (A=55, R=100,
            // G=160, B=210), so drawing never fails on bad stored text.
            if (string.IsNullOrEmpty(hex)) return Color.FromArgb(55, 100, 160, 210);
            hex = hex.TrimStart('#');
            // Eight digits are read as full ARGB. A value with alpha above 7F overflows int under
            // HexNumber parsing, so TryParse rejects it and the default colour is used. For
            // example, "#3764A0D2" parses, but "#FF64A0D2" falls back to the default.
            if (hex.Length == 8 && int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out int argb))
                return Color.FromArgb(argb);
            // Six digits are read as RGB with alpha forced to 55. For example, "64A0D2" becomes
            // A=55, R=100, G=160, B=210.
            if (hex.Length == 6 && int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out int rgb))
                return Color.FromArgb(55, (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
            return Color.FromArgb(55, 100, 160, 210);
        }

        /// <summary>Converts a Color to an ARGB hex string (e.g. "#3764A0D2").</summary>
        public static string ToHex(Color c) => $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

        // --- Document persistence ---

        /// <summary>Loads persisted settings from the active RhinoDoc user strings.</summary>
        public static void LoadFromDocument()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            try
            {
                // Each value is applied only if present, so a document saved with fewer keys keeps
                // the defaults for the rest. As with the overlay settings, loading does not raise
                // OnSettingsChanged.
                var shEnabled = doc.Strings.GetValue(Section, KeySelectionHighlightEnabled);
                if (!string.IsNullOrEmpty(shEnabled))
                    _selectionHighlightEnabled = shEnabled.Equals("true", StringComparison.OrdinalIgnoreCase);

                var fc = doc.Strings.GetValue(Section, KeyFloorColor);
                if (!string.IsNullOrEmpty(fc)) _floorColorHex = fc;

                var rc = doc.Strings.GetValue(Section, KeyRoofColor);
                if (!string.IsNullOrEmpty(rc)) _roofColorHex = rc;

                var fac = doc.Strings.GetValue(Section, KeyFacadeColor);
                if (!string.IsNullOrEmpty(fac)) _facadeColorHex = fac;
            }
            catch (Exception) { /* Document string storage may not be available yet */ }
        }

        /// <summary>Saves current settings to the active RhinoDoc user strings.</summary>
        public static void SaveToDocument()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            try
            {
                doc.Strings.SetString(Section, KeySelectionHighlightEnabled, _selectionHighlightEnabled.ToString().ToLowerInvariant());
                // The hex strings are saved exactly as held, without validation, and are read back
                // the same way.
                doc.Strings.SetString(Section, KeyFloorColor, _floorColorHex);
                doc.Strings.SetString(Section, KeyRoofColor, _roofColorHex);
                doc.Strings.SetString(Section, KeyFacadeColor, _facadeColorHex);
            }
            catch (Exception) { /* Document string storage may not be available yet */ }
        }
    }
}
