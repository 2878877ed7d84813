using System;

using Rhino;
using Rhino.DocObjects;

namespace Normero.Features.Area.Config
{
    /// <summary>
    /// Controls whether area labels are displayed in the viewport
    /// and what unit is used for display.
    /// </summary>
    public static class AreaOverlaySettings
    {
        /// <summary>
        /// Section and keys are the names under which values are stored in the document. Renaming
        /// them leaves previously saved drawings with settings that are no longer read.
        /// </summary>
        private const string Section = "Normero";
        private const string KeyEnabled = "areaoverlay_enabled";
        private const string KeyDisplayUnit = "areaoverlay_displayunit";

        private static bool _isEnabled = true;
        private static AreaDisplayUnit _displayUnit = AreaDisplayUnit.Metric;

        /// <summary>Unit used when rendering area text in viewport</summary>
        public static AreaDisplayUnit DisplayUnit
        {
            get => _displayUnit;
            set
            {
                // The event fires only on a real change, so setting the current value again does
                // not trigger listeners.
                if (_displayUnit != value)
                {
                    _displayUnit = value;
                    OnSettingsChanged?.Invoke();
                }
            }
        }

        /// <summary>Fires whenever any setting changes.</summary>
        public static event Action OnSettingsChanged;

        /// <summary>Whether area labels are shown in the viewport</summary>
        public static bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    OnSettingsChanged?.Invoke();
                }
            }
        }

        // --- Document persistence ---

        /// <summary>Loads persisted settings from the active RhinoDoc user strings.</summary>
        public static void LoadFromDocument()
        {
            // Loading writes the fields directly and does not raise OnSettingsChanged, so
            // listeners are not told about the loaded values.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            try
            {
                // A missing or empty value keeps the current in-memory setting. Any stored text
                // other than "true", in any case, turns the overlay off.
                var enabled = doc.Strings.GetValue(Section, KeyEnabled);
                if (!string.IsNullOrEmpty(enabled))
                    _isEnabled = enabled.Equals("true", StringComparison.OrdinalIgnoreCase);

                var unit = doc.Strings.GetValue(Section, KeyDisplayUnit);
                // An unrecognised unit name leaves the current unit unchanged instead of throwing.
                if (!string.IsNullOrEmpty(unit) &&
                    Enum.TryParse<AreaDisplayUnit>(unit, ignoreCase: true, out var u))
                    _displayUnit = u;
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
                // The flag is stored in lowercase, which matches the case-insensitive "true" check
                // on load.
                doc.Strings.SetString(Section, KeyEnabled, _isEnabled.ToString().ToLowerInvariant());
                // The unit is stored by enum name, so renaming an AreaDisplayUnit member makes
                // older saved values fall back to the current unit.
                doc.Strings.SetString(Section, KeyDisplayUnit, _displayUnit.ToString());
            }
            catch (Exception) { /* Document string storage may not be available yet */ }
        }
    }
}
