/*
 * Draws plot outlines, subdivision lines and text labels for plot attributes in Rhino viewports,
 * grouped by superplot id, through one shared conduit. SetPlotsForSuperplot and
 * SetSubdivisionLines store duplicated curves, so the conduit owns its copies and disposes them
 * when a superplot is replaced or cleared. Area, perimeter and centroid are worked out once when
 * plots arrive, not on every frame. CalculateBoundingBox and DrawOverlay copy the stored lists
 * under _dataLock and the label keys under _visibleLock, then render outside the locks.
 */
using System.Collections.Concurrent;
using System.Drawing;
using Normero.Core.Domain.Interfaces;
using Normero.Features.Urban.Services;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace Normero.Features.Systems.Visualization
{
    public class PlotDivisionConduit : DisplayConduit
    {
        /// <summary>
        /// Lazily created shared conduit; the lock in Instance makes concurrent first calls produce
        /// a single object.
        /// </summary>
        private static PlotDivisionConduit? _instance;
        private static readonly object _lock = new();

        public static PlotDivisionConduit Instance
        {
            get
            {
                lock (_lock)
                {
                    // ??= constructs the conduit only on the first call, and later calls return
                    // that same object.
                    return _instance ??= new PlotDivisionConduit();
                }
            }
        }

        /// <summary>
        /// Mirrors Enabled so SafeEnable and SafeDisable skip repeated toggles; it is written only
        /// by those two methods, under _dataLock.
        /// </summary>
        private bool _isConduitEnabled = false;

        // Unified data model mirroring BlockDisplayItem
        public class PlotDisplayItem
        {
            public Curve? Geometry { get; set; }
            /// <summary>
            /// Default outline colour is a semi-transparent (alpha 180) cyan blue, used whenever a
            /// caller leaves DisplayColor unset.
            /// </summary>
            public Color DisplayColor { get; set; } = Color.FromArgb(180, 0, 200, 255);
            public UrbanMetrics? Metrics { get; set; }
            public bool IsSelected { get; set; }

            // Cached geometry properties — computed once when data arrives, read during draw
            public double CachedArea { get; set; }
            public double CachedPerimeter { get; set; }
            public Point3d CachedCentroid { get; set; }
            /// <summary>
            /// False when AreaMassProperties threw or returned null; DrawOverlay then draws the
            /// outline but no label.
            /// </summary>
            public bool CachedPropertiesValid { get; set; }
        }

        // Reads are frequent (DrawOverlay / CalculateBoundingBox); writes are rare.
        // Dictionary + manual locking is more predictable than ConcurrentDictionary here.
        private readonly Dictionary<Guid, List<PlotDisplayItem>> _superplotPlots = [];
        /// <summary>
        /// Keyed by superplot id; the lists hold the conduit's own duplicated lines, which are
        /// disposed when replaced or cleared.
        /// </summary>
        private readonly Dictionary<Guid, List<LineCurve>> _subdivisionLines = [];
        /// <summary>
        /// Guards both dictionaries and the enable flag; drawing code holds it only long enough to
        /// copy the lists.
        /// </summary>
        private readonly object _dataLock = new();

        // Snapshot of plot attribute keys that should be rendered as text.
        private HashSet<string> _visibleAttributes = new(StringComparer.OrdinalIgnoreCase) { "area" };
        /// <summary>
        /// A separate lock, so swapping the label keys does not wait on geometry updates.
        /// </summary>
        private readonly object _visibleLock = new();

        private PlotDivisionConduit() { }

        /// <summary>
        /// Updates which plot attributes should be rendered as text in the viewport.
        /// </summary>
        public void SetVisibleAttributes(IEnumerable<string>? keys)
        {
            // Null keeps the current keys, while an empty or all-blank sequence falls back to
            // "area" below.
            if (keys is null)
                return;
            lock (_visibleLock)
            {
                // Builds a new set instead of mutating the old one, trimming keys and dropping
                // blanks. For example, [" Area ", "", "frontage"] gives {"Area", "frontage"},
                // which still matches "area" because comparison ignores case.
                _visibleAttributes = new HashSet<string>(
                    keys.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()),
                    StringComparer.OrdinalIgnoreCase
                );
                // Guarantees that at least one label key stays active.
                if (_visibleAttributes.Count == 0)
                    _visibleAttributes.Add("area");
            }
        }

        /// <summary>
        /// Sets plot geometry for a superplot with metrics.
        /// </summary>
        public void SetPlotsForSuperplot(Guid superplotId, IEnumerable<PlotDisplayItem> plots)
        {
            // The replacement list is built before taking the lock, so the duplication and
            // mass-property work below does not block drawing.
            var newList = new List<PlotDisplayItem>();
            foreach (var plot in plots)
            {
                // Duplicates the caller's curve so the conduit controls its lifetime; plots
                // without geometry are dropped from the new list.
                var curveClone = plot.Geometry?.DuplicateCurve();
                if (curveClone is null)
                    continue;

                var clonedItem = new PlotDisplayItem
                {
                    Geometry = curveClone,
                    Metrics = plot.Metrics,
                    DisplayColor = plot.DisplayColor,
                    IsSelected = plot.IsSelected,
                    CachedPropertiesValid = false,
                };

                // Compute display properties once here so DrawOverlay never recomputes them per-frame
                try
                {
                    // A null result leaves the cache invalid, and so does an exception caught
                    // below; either way the plot is still stored and outlined.
                    var amp = AreaMassProperties.Compute(curveClone);
                    if (amp is not null)
                    {
                        clonedItem.CachedArea = amp.Area;
                        clonedItem.CachedCentroid = amp.Centroid;
                        clonedItem.CachedPerimeter = curveClone.GetLength();
                        clonedItem.CachedPropertiesValid = true;
                    }
                }
                catch
                {
                    // leave CachedPropertiesValid = false; DrawOverlay will skip attribute labels
                }

                newList.Add(clonedItem);
            }

            // The old items for this superplot are disposed because the dictionary is the only
            // owner of those duplicated curves.
            lock (_dataLock)
            {
                if (_superplotPlots.TryGetValue(superplotId, out var oldItems))
                {
                    foreach (var item in oldItems)
                        item.Geometry?.Dispose();
                }
                // Replaces rather than merges, so an empty input stores an empty list and stops
                // drawing outlines for that superplot.
                _superplotPlots[superplotId] = newList;
            }
        }

        /// <summary>
        /// Sets subdivision lines for a superplot.
        /// </summary>
        public void SetSubdivisionLines(Guid superplotId, IEnumerable<LineCurve>? lines)
        {
            // Unlike the plot setter, this method disposes and duplicates while holding the lock.
            lock (_dataLock)
            {
                // Clean up old lines
                if (_subdivisionLines.TryGetValue(superplotId, out var oldLines))
                {
                    foreach (var line in oldLines)
                    {
                        line?.Dispose();
                    }
                }

                // A null argument removes the entry, while an empty sequence stores an empty list;
                // both stop drawing lines for the superplot.
                if (lines is not null)
                {
                    var newLines = new List<LineCurve>();
                    foreach (var line in lines)
                    {
                        // Null or invalid lines are skipped without error.
                        if (line is not null && line.IsValid)
                        {
                            newLines.Add((LineCurve)line.DuplicateCurve());
                        }
                    }
                    _subdivisionLines[superplotId] = newLines;
                }
                else
                {
                    _subdivisionLines.Remove(superplotId);
                }
            }
        }

        /// <summary>
        /// Clears plot data for a superplot.
        /// </summary>
        public void ClearPlotsForSuperplot(Guid superplotId)
        {
            List<PlotDisplayItem>? oldPlots = null;
            List<LineCurve>? oldLines = null;

            lock (_dataLock)
            {
                // Entries are detached under the lock, and their curves are disposed after the
                // lock is released.
                if (_superplotPlots.TryGetValue(superplotId, out oldPlots))
                    _superplotPlots.Remove(superplotId);
                if (_subdivisionLines.TryGetValue(superplotId, out oldLines))
                    _subdivisionLines.Remove(superplotId);
            }

            // Dispose outside lock to avoid holding lock during unmanaged resource cleanup
            if (oldPlots is not null)
            {
                foreach (var item in oldPlots)
                    item.Geometry?.Dispose();
            }

            if (oldLines is not null)
            {
                foreach (var line in oldLines)
                    line?.Dispose();
            }
        }

        /// <summary>
        /// Clears all plot data.
        /// </summary>
        public void ClearAll()
        {
            List<List<PlotDisplayItem>> allPlots;
            List<List<LineCurve>> allLines;

            lock (_dataLock)
            {
                // ToList copies the list references before Clear, so the curves can still be
                // reached for disposal outside the lock.
                allPlots = _superplotPlots.Values.ToList();
                _superplotPlots.Clear();

                allLines = _subdivisionLines.Values.ToList();
                _subdivisionLines.Clear();
            }

            // Dispose outside lock
            foreach (var plotList in allPlots)
            {
                foreach (var item in plotList)
                    item.Geometry?.Dispose();
            }

            foreach (var lineList in allLines)
            {
                foreach (var line in lineList)
                    line?.Dispose();
            }
        }

        public void SafeEnable()
        {
            // Taking _dataLock serialises enabling with data updates and keeps _isConduitEnabled
            // in step with Enabled.
            lock (_dataLock)
            {
                if (_isConduitEnabled)
                    return;
                // Setting Enabled hooks the conduit into Rhino's display pipeline, or unhooks it
                // when set to false.
                Enabled = true;
                _isConduitEnabled = true;
            }
        }

        public void SafeDisable()
        {
            lock (_dataLock)
            {
                if (!_isConduitEnabled)
                    return;
                Enabled = false;
                _isConduitEnabled = false;
            }
        }

        /// <summary>
        /// Rhino uses this box to size the view's clipping, so plots outside other objects' extents
        /// are not clipped away.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            List<PlotDisplayItem> allPlots;
            List<LineCurve> allLines;

            lock (_dataLock)
            {
                // Flattens every superplot's list into one snapshot, so the loops below run
                // without holding the lock.
                allPlots = _superplotPlots.Values.SelectMany(x => x).ToList();
                allLines = _subdivisionLines.Values.SelectMany(x => x).ToList();
            }

            // Process outside lock
            foreach (var item in allPlots)
            {
                if (item.Geometry is not null && item.Geometry.IsValid)
                {
                    try
                    {
                        // GetBoundingBox(true) asks for the tight box instead of a fast, looser
                        // estimate.
                        e.IncludeBoundingBox(item.Geometry.GetBoundingBox(true));
                    }
                    catch
                    {
                        // Ignore invalid geometry
                    }
                }
            }

            foreach (var line in allLines)
            {
                if (line is not null && line.IsValid)
                {
                    try
                    {
                        e.IncludeBoundingBox(line.GetBoundingBox(true));
                    }
                    catch
                    {
                        // Ignore invalid geometry
                    }
                }
            }
        }

        /// <summary>
        /// Runs after the scene has been drawn, so outlines and dots appear on top of the model.
        /// </summary>
        protected override void DrawOverlay(DrawEventArgs e)
        {
            List<PlotDisplayItem> allPlots;
            List<LineCurve> allLines;
            HashSet<string> visibleAttrs;

            lock (_dataLock)
            {
                allPlots = _superplotPlots.Values.SelectMany(x => x).ToList();
                allLines = _subdivisionLines.Values.SelectMany(x => x).ToList();
            }

            lock (_visibleLock)
            {
                // The label keys are copied under their own lock, so this frame reads one
                // consistent set.
                visibleAttrs = new HashSet<string>(_visibleAttributes, StringComparer.OrdinalIgnoreCase);
            }

            // Draw subdivision lines (orange)
            foreach (var line in allLines)
            {
                if (line is null || !line.IsValid)
                    continue;
                try
                {
                    // Subdivision lines are drawn before the plots, so plot outlines and
                    // highlights appear over them.
                    e.Display.DrawCurve(
                        line,
                        Color.FromArgb(200, 255, 140, 0),
                        2 // pixel thickness
                    );
                }
                catch { }
            }

            // Draw plots with highlighting for selected plots and metrics text
            foreach (var plotData in allPlots)
            {
                if (plotData.Geometry is null || !plotData.Geometry.IsValid)
                    continue;

                try
                {
                    // Every valid plot gets a 2-pixel outline; a selected plot also gets a 4-pixel
                    // yellow curve drawn over it.
                    e.Display.DrawCurve(plotData.Geometry, plotData.DisplayColor, 2);

                    // Draw highlight if selected
                    if (plotData.IsSelected)
                    {
                        e.Display.DrawCurve(plotData.Geometry, Color.Yellow, 4);
                    }

                    // Labels need valid cached properties, so plots whose mass properties failed
                    // show only their outline.
                    if (visibleAttrs.Count > 0 && plotData.CachedPropertiesValid)
                    {
                        var attributeTextLines = GetAttributeLines(plotData, visibleAttrs);
                        if (attributeTextLines.Count > 0)
                        {
                            // For example, with "area" and "perimeter" visible, the dot reads
                            // "Area: 125.0 m² | Perimeter: 46.0 m".
                            var displayText = string.Join(" | ", attributeTextLines);
                            e.Display.DrawDot(
                                plotData.CachedCentroid,
                                displayText,
                                Color.White,
                                Color.FromArgb(200, 40, 40, 40)
                            );
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Label order is fixed by the checks below, not by the order of the keys; keys that match
        /// no check produce nothing.
        /// </summary>
        private static List<string> GetAttributeLines(PlotDisplayItem plot, HashSet<string> visible)
        {
            var parts = new List<string>();

            if (visible.Contains("area"))
                parts.Add($"Area: {plot.CachedArea:F1} m²");

            if (visible.Contains("perimeter"))
                parts.Add($"Perimeter: {plot.CachedPerimeter:F1} m");

            var metrics = plot.Metrics;
            // Without metrics, only the area and perimeter labels, which come from the cache, can
            // appear.
            if (metrics is null)
                return parts;

            if (visible.Contains("compactness"))
                parts.Add($"Compactness: {metrics.Compactness:F2}");

            if (visible.Contains("aspect_ratio"))
                parts.Add($"Aspect: {metrics.AspectRatio:F2}");

            if (visible.Contains("orientation"))
                parts.Add($"Orientation: {metrics.Orientation}");

            if (visible.Contains("position"))
                parts.Add($"Position: {metrics.Position}");

            if (visible.Contains("accessibility_score"))
                parts.Add($"Access: {metrics.AccessibilityScore:F2}");

            if (visible.Contains("corner_count"))
                parts.Add($"Corners: {metrics.CornerCount}");

            if (visible.Contains("frontage"))
                parts.Add($"Frontage: {metrics.Frontage:F1} m");

            if (visible.Contains("neighbor_count"))
                parts.Add($"Neighbors: {metrics.NeighborCount}");

            return parts;
        }
    }
}
