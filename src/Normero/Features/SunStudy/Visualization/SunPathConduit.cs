using System;
using System.Drawing;
using Rhino;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Normero.Core.Infrastructure.Services;
using Normero.Features.SunStudy.Core;

namespace Normero.Features.SunStudy.Visualization
{
    /// <summary>
    /// Diurnal sun-path arc overlay, conduit mechanics only.
    ///
    /// API:
    ///   public static SunPathConduit.IsEnabled (static bool)
    ///   public static SunPathConduit.Enable()
    ///   public static SunPathConduit.Disable()
    ///   public static SunPathConduit.SetDate(DateTime date,
    ///                                         double  latitudeDeg,
    ///                                         double  longitudeDeg,
    ///                                         double  tzOffsetHours)
    ///   public static SunPathConduit.SetCurrentTime(DateTime dt)
    ///   public static SunPathConduit.SetAnchor(Point3d center, double radius)
    /// </summary>
    public class SunPathConduit : DisplayConduit
    {
        // -------------------------------------------------------------- static

        private static SunPathConduit _instance;
        /// <summary>
        /// Mirrors the instance's Enabled flag under the static lock so callers don't touch the
        /// conduit directly.
        /// </summary>
        private static bool _isEnabled;
        private static readonly object _staticLock = new object();

        /// <summary>True when the conduit is currently subscribed to the active doc draw cycle.</summary>
        public static bool IsEnabled
        {
            get
            {
                lock (_staticLock)
                {
                    return _isEnabled;
                }
            }
        }

        /// <summary>Subscribe the singleton conduit to the active RhinoDoc draw cycle.</summary>
        public static void Enable()
        {
            lock (_staticLock)
            {
                // Repeat calls are no-ops, so Enable and Disable can be called freely without
                // double redraws.
                if (_isEnabled) return;
                if (_instance == null)
                {
                    // One conduit is shared by all callers; setters create it lazily too, so
                    // inputs may arrive before Enable.
                    _instance = new SunPathConduit();
                }
                _instance.Enabled = true;
                _isEnabled = true;
                RhinoDoc.ActiveDoc?.Views.Redraw();
                PanelLogger.LogInfo("SunPath: Enabled");
            }
        }

        /// <summary>Unsubscribe the conduit. Object data caches are retained for re-enable.</summary>
        public static void Disable()
        {
            lock (_staticLock)
            {
                if (!_isEnabled) return;
                if (_instance != null)
                {
                    // Only the conduit is switched off; date, anchor and path cache stay on the
                    // instance for re-enable.
                    _instance.Enabled = false;
                }
                _isEnabled = false;
                RhinoDoc.ActiveDoc?.Views.Redraw();
                PanelLogger.LogInfo("SunPath: Disabled");
            }
        }

        /// <summary>
        /// Update the analysis date and the geographic origin used for path computation.
        /// Triggers a cache recompute on the next PostDrawObjects pass and a viewport redraw.
        /// </summary>
        public static void SetDate(DateTime date, double lat, double lon, double tzOffset)
        {
            lock (_staticLock)
            {
                if (_instance == null)
                {
                    _instance = new SunPathConduit();
                }
                _instance.UpdateDateInputs(date, lat, lon, tzOffset);
                // Inputs are always stored, but the viewport is redrawn only while visible.
                if (_isEnabled) RhinoDoc.ActiveDoc?.Views.Redraw();
            }
        }

        /// <summary>
        /// Update the time-of-day for the moving sun marker.
        /// Triggers a viewport redraw if the conduit is currently enabled.
        /// Ignored if SetDate has not been called yet (no authoritative date).
        /// </summary>
        public static void SetCurrentTime(DateTime dt)
        {
            lock (_staticLock)
            {
                if (_instance == null)
                {
                    _instance = new SunPathConduit();
                }
                _instance.UpdateCurrentTime(dt);
                if (_isEnabled) RhinoDoc.ActiveDoc?.Views.Redraw();
            }
        }

        /// <summary>
        /// Set the arc centre and radius explicitly, replacing the bbox-derived anchor.
        /// A non-positive radius falls back to the default radius.
        /// </summary>
        public static void SetAnchor(Point3d center, double radius)
        {
            lock (_staticLock)
            {
                if (_instance == null)
                {
                    _instance = new SunPathConduit();
                }
                _instance.UpdateAnchor(center, radius);
                if (_isEnabled) RhinoDoc.ActiveDoc?.Views.Redraw();
            }
        }

        // ------------------------------------------------------------- instance

        private readonly object _lock = new object();

        // Input state
        private bool _hasDate;
        private DateTime _date;
        private double _lat;
        private double _lon;
        private double _tzOffset;

        // Anchor resolution (bbox-derived model centre + radius, or set explicitly)
        private bool _anchorResolved;
        private Point3d _anchor = Point3d.Origin;
        private double _radius = 50.0;

        // Cache
        private int _cacheYear = int.MinValue;
        private int _cacheDayOfYear = int.MinValue;
        private double _cacheLat = double.NaN;
        private double _cacheLon = double.NaN;
        private double _cacheTz = double.NaN;
        private Point3d _cacheAnchor = Point3d.Unset;
        private double _cacheRadius = double.NaN;

        // Path polyline (sunrise→sunset).
        private Point3d[] _pathPoints = Array.Empty<Point3d>();

        // Current-time marker.
        private bool _hasCurrentTime;
        private DateTime _currentTime;
        private SunPosition _currentSun;

        // Styling.
        //   ColShine    sun path curve
        //   ColRadiance current-time marker
        //   ColHorizon  horizon reference dial (translucent)
        private static readonly Color ColShine = Color.FromArgb(255, 190, 0);
        private static readonly Color ColRadiance = Color.FromArgb(255, 102, 0);
        private static readonly Color ColHorizon = Color.FromArgb(110, 250, 250, 240);

        private const int PathLineWeight = 2;
        private const int HorizonLineWeight = 1;
        private const int HorizonSegments = 96;
        private const int SampleIntervalMinutes = 1;

        public SunPathConduit() { }

        // ----------------------------------------------------------- input setters

        private void UpdateDateInputs(DateTime date, double lat, double lon, double tzOffset)
        {
            lock (_lock)
            {
                // Same calendar day and location within 1e-9 leaves everything untouched,
                // including the current-sun marker.
                if (_hasDate
                    && _date.Year == date.Year
                    && _date.DayOfYear == date.DayOfYear
                    && Math.Abs(_lat - lat) < 1e-9
                    && Math.Abs(_lon - lon) < 1e-9
                    && Math.Abs(_tzOffset - tzOffset) < 1e-9)
                {
                    return;
                }

                // The time of day is dropped, so the stored date is always midnight of that day.
                _date = date.Date;
                _lat = lat;
                _lon = lon;
                _tzOffset = tzOffset;
                _hasDate = true;

                // A marker time stored before any date is resolved now, so SetCurrentTime may come
                // first.
                if (_hasCurrentTime)
                {
                    try
                    {
                        _currentSun = SolarCalculator.Calculate(_currentTime, _lat, _lon, _tzOffset);
                    }
                    catch (Exception ex)
                    {
                        // A failed calculation clears the marker instead of leaving a position for
                        // the old location.
                        _currentSun = null;
                        PanelLogger.LogError($"SunPath: SolarCalculator (current) failed: {ex.Message}");
                    }
                }
            }
        }

        private void UpdateCurrentTime(DateTime dt)
        {
            lock (_lock)
            {
                _currentTime = dt;
                _hasCurrentTime = true;
                // The time is kept even without a date so that a later SetDate can place the
                // marker.
                if (!_hasDate)
                {
                    // No authoritative location/date — store the click time but skip
                    // solar math. Marker stays empty until SetDate is called.
                    _currentSun = null;
                    return;
                }
                try
                {
                    _currentSun = SolarCalculator.Calculate(dt, _lat, _lon, _tzOffset);
                }
                catch (Exception ex)
                {
                    _currentSun = null;
                    PanelLogger.LogError($"SunPath: SolarCalculator (current) failed: {ex.Message}");
                }
            }
        }

        private void UpdateAnchor(Point3d center, double radius)
        {
            lock (_lock)
            {
                _anchor = center;
                // Zero or negative radius falls back to 50, the same default as the empty-model
                // case.
                _radius = radius > 0.0 ? radius : 50.0;
                // Marking the anchor resolved stops a later draw from replacing it with the
                // bbox-derived one.
                _anchorResolved = true;
                // Clearing the key forces the path to be rebuilt at the new centre and radius on
                // the next draw.
                InvalidateCacheKeyUnlocked();
            }
        }

        // -------------------------------------------------------- anchor helpers

        private void InvalidateCacheKeyUnlocked()
        {
            // Must be called with _lock held. NaN never compares within tolerance, so after this
            // the key can't match.
            _cacheYear = int.MinValue;
            _cacheDayOfYear = int.MinValue;
            _cacheLat = double.NaN;
            _cacheLon = double.NaN;
            _cacheTz = double.NaN;
            _cacheAnchor = Point3d.Unset;
            _cacheRadius = double.NaN;
        }

        /// <summary>
        /// Resolve the diurnal arc centre + radius from the current document's active object
        /// bounding box. Resolved once; subsequent calls leave the anchor unchanged
        /// (mid-session model edits do NOT invalidate). Wrapped in try/catch so a corrupt
        /// object cannot throw inside the draw callback.
        /// </summary>
        private void ResolveAnchorUnlocked()
        {
            // Runs once per instance; later model edits never move the arc.
            if (_anchorResolved) return;

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            BoundingBox worldBbox = BoundingBox.Empty;
            if (doc != null)
            {
                try
                {
                    foreach (var rhinoObj in doc.Objects)
                    {
                        if (rhinoObj == null || rhinoObj.IsDeleted) continue;
                        var geom = rhinoObj.Geometry;
                        if (geom == null) continue;
                        // The fast, non-accurate box is enough here since it only sets an overlay
                        // size.
                        BoundingBox b = geom.GetBoundingBox(accurate: false);
                        if (b.IsValid)
                        {
                            worldBbox.Union(b);
                        }
                    }
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError($"SunPath: bbox derivation failed: {ex.Message}");
                    // Any failure during enumeration discards partial results and falls through to
                    // the default anchor.
                    worldBbox = BoundingBox.Empty;
                }
            }

            // A point-sized model counts as empty and gets the origin default.
            if (worldBbox.IsValid && worldBbox.Diagonal.Length > 1e-6)
            {
                _anchor = worldBbox.Center;
                // The radius is 1.5 times the model diagonal, at least 10: a 40-unit diagonal
                // gives 60.
                _radius = Math.Max(worldBbox.Diagonal.Length * 1.5, 10.0);
            }
            else
            {
                _anchor = new Point3d(0, 0, 0);
                _radius = 50.0;
            }
            _anchorResolved = true;
        }

        /// <summary>
        /// Recompute the 24-hour arc (1440 1-minute samples + endpoint) when the cache key
        /// changes, keeping only above-horizon samples in the cached polyline.
        /// </summary>
        private void EnsurePathUnlocked()
        {
            // Must be called with _lock held; nothing is computed before a date and an anchor
            // exist.
            if (!_hasDate || !_anchorResolved) return;

            int year = _date.Year;
            int doy = _date.DayOfYear;

            // Anchor and radius are part of the key because the cached points are world positions,
            // not directions.
            bool keyMatches =
                _cacheYear == year
                && _cacheDayOfYear == doy
                && Math.Abs(_cacheLat - _lat) < 1e-9
                && Math.Abs(_cacheLon - _lon) < 1e-9
                && Math.Abs(_cacheTz - _tzOffset) < 1e-9
                && _cacheAnchor.DistanceTo(_anchor) < 1e-6
                && Math.Abs(_cacheRadius - _radius) < 1e-6;
            if (keyMatches) return;

            // Sample midnight to 24 hour at 1-min steps (1441 samples — midnight → next-midnight).
            int sampleCount = (24 * 60) + 1;
            var pts = new Point3d[sampleCount];
            int actualCount = 0;

            DateTime dayStart = new DateTime(_date.Year, _date.Month, _date.Day, 0, 0, 0, DateTimeKind.Unspecified);
            for (int i = 0; i < sampleCount; i++)
            {
                DateTime dt = dayStart.AddMinutes(i); // T0=00:00 ... T1440=24:00 (next day)
                SunPosition sp;
                try
                {
                    sp = SolarCalculator.Calculate(dt, _lat, _lon, _tzOffset);
                }
                catch
                {
                    // Corrupt sample — skip without throwing.
                    continue;
                }
                // Only above-horizon samples are kept, so a polar night gives an empty path.
                if (sp.Elevation <= 0.0) continue; // Skip below-horizon samples (hide arc).

                // The sun direction is scaled to the radius, placing the arc on a sphere around
                // the anchor.
                Point3d endpoint = _anchor + sp.Direction * _radius;
                pts[actualCount++] = endpoint;
            }

            // The array is trimmed to the kept samples so the polyline holds no unused default
            // points.
            if (actualCount < sampleCount)
            {
                var filled = new Point3d[actualCount];
                Array.Copy(pts, filled, actualCount);
                _pathPoints = filled;
            }
            else
            {
                _pathPoints = pts;
            }

            // The key is written only after the path is stored, so it always describes the current
            // points.
            _cacheYear = year;
            _cacheDayOfYear = doy;
            _cacheLat = _lat;
            _cacheLon = _lon;
            _cacheTz = _tzOffset;
            _cacheAnchor = _anchor;
            _cacheRadius = _radius;
        }

        // -------------------------------------------------------------- conduit

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            Point3d anchor;
            double radius;
            bool resolved;
            lock (_lock)
            {
                resolved = _anchorResolved;
                anchor = _anchor;
                radius = _radius;
            }
            // Before the first draw resolves the anchor, the conduit adds nothing to the scene
            // extents.
            if (!resolved)
            {
                return; // Empty bbox — Rhino will not request anything from this conduit.
            }
            // A cube of half-size radius encloses the whole sphere the arc and marker lie on.
            var r = new Vector3d(radius, radius, radius);
            var bb = new BoundingBox(anchor - r, anchor + r);
            e.IncludeBoundingBox(bb);
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            Point3d[] pathPts;
            Point3d anchorPt;
            double radius;
            SunPosition sun;
            bool hasDate;

            // State is copied under the lock and drawn outside it, so setters are never blocked by
            // drawing.
            lock (_lock)
            {
                if (!_anchorResolved)
                {
                    ResolveAnchorUnlocked();
                }
                EnsurePathUnlocked();
                hasDate = _hasDate;
                pathPts = _pathPoints;
                anchorPt = _anchor;
                radius = _radius;
                sun = _currentSun;
            }

            // Even a resolved anchor draws nothing until a date has been set.
            if (!hasDate) return;

            try
            {
                DisplayPipeline display = e.Display;
                if (display == null) return;

                // 1) horizon reference dial
                DrawHorizonCircle(display, anchorPt, radius);

                // 2) sun path arc (shine gold)
                if (pathPts.Length >= 2)
                {
                    display.DrawPolyline(pathPts, ColShine, PathLineWeight);
                }

                // 3) current-time marker, drawn only while the sun is above the horizon.
                if (sun != null && sun.Elevation > 0.0)
                {
                    Point3d marker = anchorPt + (sun.Direction * radius);
                    display.DrawPoint(marker, PointStyle.ActivePoint, 8, ColRadiance);
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SunPath: PostDrawObjects error: {ex.Message}");
            }
        }

        private static void DrawHorizonCircle(DisplayPipeline display, Point3d center, double radius)
        {
            var pts = new Point3d[HorizonSegments + 1];
            for (int i = 0; i <= HorizonSegments; i++)
            {
                // i = HorizonSegments gives 2π, so the last point equals the first and closes the
                // ring.
                double theta = 2.0 * Math.PI * i / HorizonSegments;
                double x = center.X + Math.Cos(theta) * radius;
                double y = center.Y + Math.Sin(theta) * radius;
                // The circle lies in the world XY plane at the anchor's height.
                pts[i] = new Point3d(x, y, center.Z);
            }
            display.DrawPolyline(pts, ColHorizon, HorizonLineWeight);
        }
    }
}
