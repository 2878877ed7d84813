using System;
using System.Collections.Generic;
using Rhino;

namespace Normero.Features.Systems.Visualization;

/// <summary>
/// Per-document settings for conduit curve visualization.
/// Stores line pattern and display color for each lane type in Rhino document user strings.
/// </summary>
public static class ConduitLineTypeSettings
{
    /// <summary>
    /// All keys live under this one user-string section, so renaming it orphans values already
    /// saved in existing documents.
    /// </summary>
    private const string Section = "Normero";
    /// <summary>
    /// The full key is the prefix plus the lane id, for example "conduit_linetype_bike-lane".
    /// </summary>
    private const string KeyPrefix = "conduit_linetype_";
    private const string HatchKeyPrefix = "conduit_hatch_";

    /// <summary>
    /// Fired when settings change (SetStyle or SetHatchStyle called).
    /// </summary>
    public static event Action? OnSettingsChanged;

    /// <summary>
    /// Display pattern for conduit curves.
    /// </summary>
    public enum LinePattern
    {
        Solid,
        Dashed,
        Dotted,
        DashDot,
        LongDash,
        Hidden
    }

    /// <summary>
    /// Lane/section types that can have custom styling. Order matches UI display order.
    /// </summary>
    public static readonly (string Id, string Label)[] KnownLaneTypes =
    [
        ("sidewalk", "Sidewalk"),
        ("drive-lane", "Drive Lane"),
        ("bike-lane", "Bike Lane"),
        ("parking", "Parking"),
        ("bus-lane", "Bus Lane"),
        ("tree", "Tree Strip"),
        ("median", "Median")
    ];

    /// <summary>
    /// Pattern preview data: dash, gap, dash2, gap2 lengths in world units (for UI preview scaling).
    /// </summary>
    public static readonly Dictionary<LinePattern, (double[] Dashes, double[] Gaps)> PatternDefinitions = new()
    {
        [LinePattern.Solid]    = ([], []),
        [LinePattern.Dashed]   = ([8], [4]),
        [LinePattern.Dotted]   = ([2], [3]),
        [LinePattern.DashDot]  = ([8, 2], [3, 3]),
        [LinePattern.LongDash] = ([14], [5]),
        [LinePattern.Hidden]   = ([], [])
    };

    /// <summary>
    /// Case-insensitive, so "Sidewalk" and "sidewalk" share one entry. This holds only lane types
    /// that were set or loaded; every other lane type falls back to Defaults.
    /// </summary>
    private static readonly Dictionary<string, LaneLineStyle> _styles = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, LaneHatchStyle> _hatchStyles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Default pattern when no user preference is set. Uses semantic defaults (pavement=solid, lanes=dash, transit=dash-dot, amenity=dot).
    /// </summary>
    private static readonly Dictionary<string, (LinePattern Pattern, int Thickness)> Defaults = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sidewalk"]   = (LinePattern.Solid,    1),
        ["drive-lane"] = (LinePattern.Dashed,   1),
        ["bike-lane"]  = (LinePattern.DashDot,  1),
        ["parking"]    = (LinePattern.Dotted,   1),
        ["bus-lane"]   = (LinePattern.LongDash, 1),
        ["tree"]       = (LinePattern.Dotted,   1),
        ["median"]     = (LinePattern.Solid,    1)
    };

    /// <summary>
    /// Gets the style for a lane type. Returns the cached style if set, otherwise the default.
    /// </summary>
    public static LaneLineStyle GetStyle(string laneTypeId)
    {
        // The lock covers only the lookup. Defaults is never written after initialisation, so it
        // is read outside the lock.
        lock (_styles)
        {
            if (_styles.TryGetValue(laneTypeId, out var cached))
                return cached;
        }

        // Each call builds a new default object, so edits to the returned value are not kept. Only
        // SetStyle stores a style.
        if (Defaults.TryGetValue(laneTypeId, out var d))
            return new LaneLineStyle { Pattern = d.Pattern, Thickness = d.Thickness };

        // Lane ids that are neither cached nor in Defaults get solid, thickness 1.
        return new LaneLineStyle { Pattern = LinePattern.Solid, Thickness = 1 };
    }

    /// <summary>
    /// Sets the style for a lane type.
    /// </summary>
    public static void SetStyle(string laneTypeId, LinePattern pattern, int thickness)
    {
        lock (_styles)
        {
            // Thickness is clamped to at least 1, so 0 or a negative value is stored as 1.
            _styles[laneTypeId] = new LaneLineStyle { Pattern = pattern, Thickness = Math.Max(1, thickness) };
        }
        // Handlers run after the lock is released, so they can call GetStyle freely.
        OnSettingsChanged?.Invoke();
    }

    /// <summary>
    /// Returns all known lane type styles (for populating UI).
    /// </summary>
    public static Dictionary<string, LaneLineStyle> GetAllStyles()
    {
        // Only KnownLaneTypes appear here; ids stored through SetStyle that are not in that list
        // are left out.
        var result = new Dictionary<string, LaneLineStyle>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, _) in KnownLaneTypes)
            result[id] = GetStyle(id);
        return result;
    }

    /// <summary>
    /// Hatch pattern types for curve surface fill.
    /// </summary>
    public enum HatchPattern
    {
        /// <summary>
        /// Saved documents store hatch patterns by integer value, so keep the member order stable.
        /// </summary>
        None,       // No hatch (default)
        Diagonal,   // 45-degree diagonal lines
        Cross,      // Crosshatch
        Horizontal, // Horizontal lines
        Vertical,   // Vertical lines
        DiagonalDense,
        Dots,       // Dot pattern
    }

    /// <summary>
    /// Default hatch settings per lane type. Sidewalk=dots (concrete), drive=none, bike=diagonal, parking=cross, bus=horizontal, tree=diagonal-dense, median=vertical.
    /// </summary>
    private static readonly Dictionary<string, (HatchPattern Pattern, double Scale)> HatchDefaults = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sidewalk"]   = (HatchPattern.Dots, 0.8),
        ["drive-lane"] = (HatchPattern.None, 1.0),
        ["bike-lane"]  = (HatchPattern.Diagonal, 0.6),
        ["parking"]    = (HatchPattern.Cross, 1.0),
        ["bus-lane"]   = (HatchPattern.Horizontal, 1.0),
        ["tree"]       = (HatchPattern.DiagonalDense, 0.5),
        ["median"]     = (HatchPattern.Vertical, 1.0)
    };

    public class LaneLineStyle
    {
        public LinePattern Pattern { get; set; }
        public int Thickness { get; set; } = 1;
    }

    public class LaneHatchStyle
    {
        public bool Enabled { get; set; }
        public HatchPattern Pattern { get; set; } = HatchPattern.Diagonal;
        /// <summary>Pattern scale multiplier (minimum 0.1). Default 1.0.</summary>
        public double Scale { get; set; } = 1.0;
    }

    /// <summary>
    /// Gets hatch style for a lane type. Returns the cached style if set, otherwise the default.
    /// </summary>
    public static LaneHatchStyle GetHatchStyle(string laneTypeId)
    {
        lock (_hatchStyles)
        {
            if (_hatchStyles.TryGetValue(laneTypeId, out var cached))
                return cached;
        }

        // Defaults come back with Enabled false, so hatching stays off until SetHatchStyle or a
        // loaded value turns it on.
        if (HatchDefaults.TryGetValue(laneTypeId, out var d))
            return new LaneHatchStyle { Enabled = false, Pattern = d.Pattern, Scale = d.Scale };

        return new LaneHatchStyle { Enabled = false, Pattern = HatchPattern.Diagonal, Scale = 1.0 };
    }

    /// <summary>
    /// Sets the hatch style for a lane type.
    /// </summary>
    public static void SetHatchStyle(string laneTypeId, bool enabled, HatchPattern pattern, double scale)
    {
        lock (_hatchStyles)
        {
            // Scale is clamped to a minimum of 0.1, so 0.05 or a negative value is stored as 0.1.
            _hatchStyles[laneTypeId] = new LaneHatchStyle
            {
                Enabled = enabled,
                Pattern = pattern,
                Scale = Math.Max(0.1, scale)
            };
        }
        OnSettingsChanged?.Invoke();
    }

    /// <summary>
    /// Returns all known lane type hatch styles (for populating UI).
    /// </summary>
    public static Dictionary<string, LaneHatchStyle> GetAllHatchStyles()
    {
        var result = new Dictionary<string, LaneHatchStyle>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, _) in KnownLaneTypes)
            result[id] = GetHatchStyle(id);
        return result;
    }

    /// <summary>
    /// Loads settings from Rhino document user strings. Call when document becomes active.
    /// </summary>
    public static void LoadFromDocument()
    {
        // Settings are read only from the active document; with no document open, the cache is
        // left as it is.
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null) return;

        // If an exception is thrown, entries loaded before it remain and the rest fall back to
        // defaults.
        try
        {
            lock (_styles)
            {
                // The cache is cleared first so styles from a previously active document do not
                // carry over. Lanes with no stored string then use defaults.
                _styles.Clear();
                foreach (var (id, _) in KnownLaneTypes)
                {
                    var key = KeyPrefix + id;
                    var v = doc.Strings.GetValue(Section, key);
                    // Only known lane ids are read; any other keys in the section are ignored.
                    if (string.IsNullOrEmpty(v)) continue;
                    // Format: "patternIndex,thickness" (e.g. "0,1" for Solid, 1px)
                    var parts = v.Split(',');
                    // An entry is skipped if it has fewer than two parts, a non-integer part, or
                    // an index that is not a defined LinePattern (e.g. "9,1"). Extra parts are
                    // ignored. The pattern is stored as its integer value, so reordering or
                    // inserting enum members changes what saved documents mean.
                    if (parts.Length >= 2 && int.TryParse(parts[0], out var tIdx) &&
                        int.TryParse(parts[1], out var th) &&
                        Enum.IsDefined(typeof(LinePattern), tIdx))
                    {
                        _styles[id] = new LaneLineStyle
                        {
                            Pattern = (LinePattern)tIdx,
                            Thickness = Math.Max(1, th)
                        };
                    }
                }
            }

            // The hatch cache is cleared and refilled the same way, under its own lock.
            lock (_hatchStyles)
            {
                _hatchStyles.Clear();
                foreach (var (id, _) in KnownLaneTypes)
                {
                    var key = HatchKeyPrefix + id;
                    var v = doc.Strings.GetValue(Section, key);
                    if (string.IsNullOrEmpty(v)) continue;
                    // Format: "enabled,pattern,scale" (e.g. "1,6,1.00" for dots enabled, scale 1.0)
                    var parts = v.Split(',');
                    // Parsing with the invariant culture matches the invariant "F2" used when
                    // saving, so "1.00" reads the same under comma-decimal locales. Any nonzero
                    // enabled value counts as on.
                    if (parts.Length >= 3 && int.TryParse(parts[0], out var enabledInt) &&
                        int.TryParse(parts[1], out var pIdx) &&
                        double.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var scale) &&
                        Enum.IsDefined(typeof(HatchPattern), pIdx))
                    {
                        _hatchStyles[id] = new LaneHatchStyle
                        {
                            Enabled = enabledInt != 0,
                            Pattern = (HatchPattern)pIdx,
                            Scale = Math.Max(0.1, scale)
                        };
                    }
                }
            }
        }
        catch (Exception) { /* Ignore corrupt state */ }
    }

    /// <summary>
    /// Saves current settings to Rhino document user strings. Call when user applies changes.
    /// </summary>
    public static void SaveToDocument()
    {
        // Writes go only to the active document; with none open, nothing is saved.
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null) return;

        try
        {
            lock (_styles)
            {
                foreach (var (id, _) in KnownLaneTypes)
                {
                    var key = KeyPrefix + id;
                    // Lanes with no cached entry have their key deleted, so the document mirrors
                    // the in-memory state rather than keeping stale values.
                    if (_styles.TryGetValue(id, out var style))
                    {
                        var v = $"{(int)style.Pattern},{style.Thickness}";
                        doc.Strings.SetString(Section, key, v);
                    }
                    else
                        doc.Strings.Delete(Section, key);
                }
            }

            lock (_hatchStyles)
            {
                foreach (var (id, _) in KnownLaneTypes)
                {
                    if (_hatchStyles.TryGetValue(id, out var h))
                    {
                        var enabled = h.Enabled ? 1 : 0;
                        // Two decimals with the invariant culture: 0.456 is saved as "0.46" and
                        // reloads as 0.46.
                        var scale = h.Scale.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                        doc.Strings.SetString(Section, HatchKeyPrefix + id, $"{enabled},{(int)h.Pattern},{scale}");
                    }
                    else
                        doc.Strings.Delete(Section, HatchKeyPrefix + id);
                }
            }
        }
        catch (Exception) { /* Ignore */ }
    }
}
