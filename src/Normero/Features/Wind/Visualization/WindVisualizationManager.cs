/*
 * Keeps one wind-study display conduit for the whole application and routes heatmaps, arrows,
 * streamlines, particles, slices and the domain box into it. Every member takes a shared lock and
 * creates the conduit on demand, so data can be staged before the overlay is switched on. Enable
 * and Disable toggle the conduit and report to SimulationVisualExclusion under the id "wind",
 * registering Disable as the callback. Viewport redraws happen only while the overlay is enabled
 * and are throttled, except for forced state changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Wind.Interop;
using Normero.Features.Viewport.Visualization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Normero.Features.Wind.Visualization
{
    public static class WindVisualizationManager
    {
        /// <summary>
        /// Created once by EnsureConduit and never replaced.
        /// </summary>
        private static WindStudyConduit? _conduit;
        private static bool _isEnabled;
        private static readonly object _lock = new();

        /// <summary>
        /// Time of the last redraw that actually ran; it is only touched in RequestRedraw, whose
        /// callers all hold _lock.
        /// </summary>
        private static DateTime _lastRedraw = DateTime.MinValue;
        private const int MIN_REDRAW_INTERVAL_MS = 33;
        private const string ExclusionId = "wind";

        public static bool IsEnabled { get { lock (_lock) return _isEnabled; } }

        /// <summary>
        /// The exclusion calls run before the lock on every call, even when the overlay is already
        /// enabled. The forced redraw shows any data staged earlier straight away.
        /// </summary>
        public static void Enable()
        {
            Normero.Core.Infrastructure.Services.SimulationVisualExclusion.Register(
                ExclusionId, Disable);
            Normero.Core.Infrastructure.Services.SimulationVisualExclusion.OnActivating(ExclusionId);
            lock (_lock)
            {
                if (_isEnabled) return;
                EnsureConduit();
                _conduit!.Enabled = true;
                _isEnabled = true;
                PanelLogger.LogInfo("WindVisualizationManager: Enabled");
                RequestRedraw(force: true);
            }
        }

        /// <summary>
        /// An early return when already disabled also skips OnDeactivated, so the exclusion service
        /// hears only real transitions. The conduit's data is cleared, so re-enabling shows nothing
        /// until the setters run again.
        /// </summary>
        public static void Disable()
        {
            lock (_lock)
            {
                if (!_isEnabled) return;
                if (_conduit != null) { _conduit.Enabled = false; _conduit.Clear(); }
                _isEnabled = false;
                PanelLogger.LogInfo("WindVisualizationManager: Disabled");
                RequestRedraw(force: true);
            }
            Normero.Core.Infrastructure.Services.SimulationVisualExclusion.OnDeactivated(ExclusionId);
        }

        /// <summary>
        /// Like each setter below, this stores data even while disabled. The redraw request may be
        /// dropped by the throttle.
        /// </summary>
        public static void SetHeatmap(float[] values, int nx, int ny,
            float physDx, float originX, float originY, float originZ,
            float? minVal = null, float? maxVal = null, Color[]? palette = null)
        {
            lock (_lock)
            {
                EnsureConduit();
                _conduit!.SetHeatmapFromSlice(values, nx, ny, physDx, originX, originY, originZ, minVal, maxVal, palette);
                if (_isEnabled) RequestRedraw();
            }
        }

        public static void SetComfortHeatmap(int[] comfortClasses, int nx, int ny,
            float physDx, float originX, float originY, float originZ)
        {
            lock (_lock)
            {
                EnsureConduit();
                _conduit!.SetComfortHeatmap(comfortClasses, nx, ny, physDx, originX, originY, originZ);
                if (_isEnabled) RequestRedraw();
            }
        }

        public static void SetArrows(float[] vx, float[] vy, float[] vz,
            int nx, int ny, float physDx, float originX, float originY, float originZ,
            int subsample = 4, Color[]? palette = null)
        {
            lock (_lock)
            {
                EnsureConduit();
                _conduit!.SetArrowsFromSlice(vx, vy, vz, nx, ny, physDx, originX, originY, originZ, subsample, palette);
                if (_isEnabled) RequestRedraw();
            }
        }

        public static void AddStreamline(float[] x, float[] y, float[] z, int pointCount)
        {
            lock (_lock)
            {
                EnsureConduit();
                _conduit!.AddStreamline(x, y, z, pointCount);
                if (_isEnabled) RequestRedraw();
            }
        }

        public static void AddColoredStreamline(float[] x, float[] y, float[] z,
            float[] speeds, int pointCount, float maxSpeed, Color[]? palette = null)
        {
            lock (_lock)
            {
                EnsureConduit();
                _conduit!.AddColoredStreamline(x, y, z, speeds, pointCount, maxSpeed, palette);
                if (_isEnabled) RequestRedraw();
            }
        }

        /// <summary>
        /// Set pre-traced streamlines.
        /// </summary>
        public static void SetStreamlines(List<Polyline> streamlines)
        {
            lock (_lock)
            {
                EnsureConduit();
                _conduit!.SetStreamlines(streamlines);
                if (_isEnabled) RequestRedraw();
            }
        }

        public static void AddSliceAt(float[] values, int nx, int ny,
            float physDx, float originX, float originY, float sliceZ,
            float? minVal = null, float? maxVal = null)
        {
            lock (_lock)
            {
                EnsureConduit();
                _conduit!.AddSliceAt(values, nx, ny, physDx, originX, originY, sliceZ, minVal, maxVal);
                if (_isEnabled) RequestRedraw();
            }
        }

        public static void SetParticles(float[] posX, float[] posY, float[] posZ,
            float[] speeds, int particleCount, float maxSpeed,
            float[]? trailX = null, float[]? trailY = null, float[]? trailZ = null,
            int trailLen = 0, Color[]? palette = null)
        {
            lock (_lock)
            {
                EnsureConduit();
                _conduit!.SetParticles(posX, posY, posZ, speeds, particleCount, maxSpeed, trailX, trailY, trailZ, trailLen, palette);
                if (_isEnabled) RequestRedraw();
            }
        }

        /// <summary>
        /// Applies several conduit changes under one hold of the lock and requests a single redraw
        /// afterwards.
        /// </summary>
        public static void BatchUpdate(Action<WindStudyConduit> updateAction)
        {
            lock (_lock)
            {
                EnsureConduit();
                updateAction(_conduit!);
                if (_isEnabled) RequestRedraw();
            }
        }

        /// <summary>
        /// Does not create the conduit, because with none there is nothing to clear.
        /// </summary>
        public static void ClearAdditionalSlices()
        {
            lock (_lock)
            {
                _conduit?.ClearAdditionalSlices();
                if (_isEnabled) RequestRedraw();
            }
        }

        public static void SetDomainBoundary(bool show)
        {
            lock (_lock)
            {
                EnsureConduit();

                if (show)
                {
                    int nx = LBWindNative.LBW_GetDomainNx();
                    int ny = LBWindNative.LBW_GetDomainNy();
                    int nz = LBWindNative.LBW_GetDomainNz();
                    float physDx = LBWindNative.LBW_GetPhysDx();
                    LBWindNative.LBW_GetDomainOrigin(out float originX, out float originY, out float originZ);

                    // The native grid is used only when all three counts and the cell size are
                    // positive; otherwise the box is derived from visible Breps, meshes and
                    // extrusions.
                    if (nx > 0 && ny > 0 && nz > 0 && physDx > 0f)
                    {
                        _conduit!.SetDomainBoundary(true, nx, ny, nz, physDx, originX, originY, originZ);
                    }
                    else
                    {
                        var doc = RhinoDoc.ActiveDoc;
                        if (doc != null)
                        {
                            var bboxUnion = BoundingBox.Empty;
                            foreach (var rhObj in doc.Objects.GetObjectList(ObjectType.Brep | ObjectType.Mesh | ObjectType.Extrusion))
                            {
                                if (rhObj?.Visible == true && rhObj.Geometry != null)
                                {
                                    bboxUnion.Union(rhObj.Geometry.GetBoundingBox(false));
                                }
                            }

                            // With no active document or no valid union box, the boundary is left
                            // unchanged, though a redraw is still requested.
                            if (bboxUnion.IsValid)
                            {
                                var size = bboxUnion.Max - bboxUnion.Min;
                                // The pad is 25% of the larger horizontal extent, added on both x
                                // and y sides and above the geometry, with a fixed 10 below. For
                                // example, a 40×20×30 box gives a pad of 10 and padded extents of
                                // 60, 40 and 50.
                                double pad = Math.Max(size.X, size.Y) * 0.25;
                                var paddedBbox = new BoundingBox(
                                    bboxUnion.Min - new Vector3d(pad, pad, 10),
                                    bboxUnion.Max + new Vector3d(pad, pad, pad)
                                );

                                float fallbackDx = 1.5f;
                                // The casts truncate. With a 1.5 cell, 60 gives 40, 40 gives 26
                                // (from 26.67) and 50 gives 33.
                                int fallbackNx = (int)((paddedBbox.Max.X - paddedBbox.Min.X) / fallbackDx);
                                int fallbackNy = (int)((paddedBbox.Max.Y - paddedBbox.Min.Y) / fallbackDx);
                                int fallbackNz = (int)((paddedBbox.Max.Z - paddedBbox.Min.Z) / fallbackDx);

                                _conduit!.SetDomainBoundary(true, fallbackNx, fallbackNy, fallbackNz, fallbackDx,
                                    (float)paddedBbox.Min.X, (float)paddedBbox.Min.Y, (float)paddedBbox.Min.Z);
                            }
                        }
                    }
                }
                else
                {
                    // Hiding sends zero sizes and a zero origin with the flag off.
                    _conduit!.SetDomainBoundary(false, 0, 0, 0, 0f, 0f, 0f, 0f);
                }

                if (_isEnabled) RequestRedraw(force: true);
            }
        }

        public static void ClearAll()
        {
            lock (_lock)
            {
                _conduit?.Clear();
                if (_isEnabled) RequestRedraw(force: true);
            }
        }

        /// <summary>
        /// Always returns a non-null conduit; the reference is then used outside the lock.
        /// </summary>
        public static WindStudyConduit? GetConduit()
        {
            lock (_lock)
            {
                EnsureConduit();
                return _conduit;
            }
        }

        public static void RegisterInspectProvider()
        {
            lock (_lock)
            {
                EnsureConduit();
                HeatmapInspectConduit.RegisterProvider(_conduit!);
            }
        }

        /// <summary>
        /// Has no lock of its own; every caller already holds _lock, so only one conduit is
        /// created.
        /// </summary>
        private static void EnsureConduit()
        {
            if (_conduit == null) _conduit = new WindStudyConduit();
        }

        /// <summary>
        /// Non-forced calls within 33 ms of the last redraw are dropped, not deferred. For example,
        /// after a redraw at t=0 a call at t=20 is skipped and a call at t=40 redraws. With no
        /// active document nothing is drawn, but the timestamp still advances.
        /// </summary>
        private static void RequestRedraw(bool force = false)
        {
            var now = DateTime.Now;
            if (force || (now - _lastRedraw).TotalMilliseconds >= MIN_REDRAW_INTERVAL_MS)
            {
                RhinoDoc.ActiveDoc?.Views.Redraw();
                _lastRedraw = now;
            }
        }
    }
}
