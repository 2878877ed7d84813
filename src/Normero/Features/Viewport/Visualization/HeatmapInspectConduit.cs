using System;
using System.Collections.Generic;
using System.Threading;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Services;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

using Color = System.Drawing.Color;

namespace Normero.Features.Viewport.Visualization
{
    /// <summary>
    /// DisplayConduit compartido: muestra en pantalla el valor exacto del heatmap en la
    /// posición del cursor (dibujado con DrawDot), y permite fijar
    /// (pin) valor en puntos que quedan marcados en el viewport al pinchar.
    ///
    /// Usa un IInspectable registrado por el sistema que sabe mapear un rayo del
    /// frustum → punto de impacto → valor.
    ///
    /// El sistema llama RegisterProvider en Startup y SetEnabled al activar/desactivar.
    /// Al desactivar, el conduit deja de dibujar y elimina los pins.
    /// </summary>
    public class HeatmapInspectConduit : DisplayConduit
    {
        /// <summary>
        /// Single shared conduit instance, created lazily on the first enable and reused
        /// afterwards; disabling only turns it off and never discards it.
        /// </summary>
        private static HeatmapInspectConduit _instance;
        private static bool _enabled;
        private static string _activeSystemId;  // el inspector activo
        private static readonly object _lock = new object();
        /// <summary>
        /// Providers are keyed by SystemId, so registering a second provider with the same id is
        /// silently ignored and the first one stays.
        /// </summary>
        private static readonly List<IInspectable> _providers = new List<IInspectable>();
        /// <summary>
        /// Pins are read by the draw thread and written by the click handler, so every access goes
        /// through _lock.
        /// </summary>
        private static readonly List<PinnedTag> _pinnedTags = new List<PinnedTag>();

        // --- Redibujo de la overlay en hover (150 ms, ~6 Hz) ---
        // Un Timer invalida las vistas periódicamente y descarta el tick cuando un
        // redraw anterior sigue en el UI thread (skip-if-busy).
        private static System.Threading.Timer _redrawTimer;
        private const int REDRAW_INTERVAL_MS = 150;
        /// <summary>
        /// Used only through Interlocked so the timer thread and the UI thread agree on whether a
        /// redraw is still queued.
        /// </summary>
        private static int _redrawBusy;    // 0 libre, 1 ocupado (redraw en curso)

        // --- Pin-on-click ---
        // El pin se gestiona con un MouseCallback propio que observa el botón izquierdo
        // mientras el modo inspect está activo.
        private const double PIN_SCREEN_RADIUS_SQ = 20 * 20;
        private static InspectMouseCallback _mouseCallback;
        /// <summary>
        /// A press that moves 8 pixels or more (64 squared) counts as an orbit or pan drag, not a
        /// click.
        /// </summary>
        private const double CLICK_DRAG_THRESHOLD_SQ = 8 * 8;

        // ==========================================================
        // Registro de providers (llamado una vez desde Startup)
        // ==========================================================
        public static void RegisterProvider(IInspectable provider)
        {
            lock (_lock)
            {
                foreach (var p in _providers)
                    if (p.SystemId == provider.SystemId) return;
                _providers.Add(provider);
            }
        }

        // ==========================================================
        // Activación / desactivación global
        // ==========================================================
        public static void SetEnabled(bool enabled, string systemId = null)
        {
            lock (_lock)
            {
                // The system id is updated even when the enabled state does not change, so a
                // repeated enable call can switch the active inspector.
                _activeSystemId = systemId;
                // Repeated calls with the same state return early, so the timer and mouse callback
                // are never started twice.
                if (_enabled == enabled) return;
                _enabled = enabled;

                if (enabled)
                {
                    if (_instance == null) _instance = new HeatmapInspectConduit();
                    _instance.Enabled = true;
                    // The hover value is read only inside DrawForeground, so without this periodic
                    // redraw it would not follow the cursor.
                    StartRedrawLoop();

                    // Callback nativo de mouse para capturar el click de pin.
                    if (_mouseCallback == null)
                    {
                        _mouseCallback = new InspectMouseCallback();
                        _mouseCallback.Enabled = true;
                    }
                    else
                    {
                        _mouseCallback.Enabled = true;
                    }

                    PanelLogger.LogInfo(
                        $"HeatmapInspectConduit: Enabled (system={systemId ?? "all"})");
                }
                else
                {
                    StopRedrawLoop();
                    if (_instance != null) _instance.Enabled = false;
                    if (_mouseCallback != null) _mouseCallback.Enabled = false;
                    // Pins do not survive a disable; re-enabling starts with an empty list.
                    _pinnedTags.Clear();
                    PanelLogger.LogInfo("HeatmapInspectConduit: Disabled");
                }
            }
        }

        /// <summary>
        /// Arranca un Timer periódico que redibuja las vistas del documento activo para que
        /// DrawForeground se re-ejecute mientras el cursor se mueve. Skip-if-busy: si un
        /// redraw previo sigue procesándose en el UI thread, descartamos el tick.
        /// </summary>
        private static void StartRedrawLoop()
        {
            // Disposes any previous timer first so that two timers never run at once.
            StopRedrawLoop();
            _redrawBusy = 0;
            _redrawTimer = new System.Threading.Timer(
                _ =>
                {
                    // Only the tick that swaps 0 to 1 queues a redraw; the rest return at once, so
                    // at most one redraw is pending on the UI thread.
                    if (System.Threading.Interlocked.CompareExchange(ref _redrawBusy, 1, 0) != 0)
                        return; // hay un redraw en curso, descarta este tick
                    try
                    {
                        RhinoApp.InvokeOnUiThread(() =>
                        {
                            try
                            {
                                var doc = RhinoDoc.ActiveDoc;
                                if (doc == null) return;
                                doc.Views.Redraw();
                            }
                            finally
                            {
                                // The flag is released in finally, so an exception in the redraw
                                // cannot block the loop forever.
                                System.Threading.Interlocked.Exchange(ref _redrawBusy, 0);
                            }
                        });
                    }
                    catch
                    {
                        // If queueing onto the UI thread throws, the lambda never runs, so the
                        // flag has to be released here instead.
                        System.Threading.Interlocked.Exchange(ref _redrawBusy, 0);
                    }
                },
                null,
                REDRAW_INTERVAL_MS,
                REDRAW_INTERVAL_MS);
        }

        private static void StopRedrawLoop()
        {
            // The field is cleared before Dispose so that a later call sees null and does not
            // dispose the same timer twice.
            var t = _redrawTimer;
            _redrawTimer = null;
            t?.Dispose();
        }

        /// <summary>
        /// El inspector activo puede cambiar sin desactivar (varios sistemas usan el
        /// mismo conduit).
        /// </summary>
        public static void SetActiveSystem(string systemId)
        {
            lock (_lock)
            {
                _activeSystemId = systemId;
            }
        }

        public static bool IsEnabled => _enabled;

        public static bool IsInspectActiveFor(string systemId)
        {
            lock (_lock)
            {
                // A null system id matches only a null active id, so this returns true for null
                // only when no specific system is active.
                return _enabled && _activeSystemId == systemId;
            }
        }

        // ==========================================================
        // Dibujado en foreground (overlay sobre el viewport)
        // ==========================================================
        protected override void DrawForeground(DrawEventArgs e)
        {
            if (!_enabled) return;

            try
            {
                var vp = e.Viewport;
                var display = e.Display;
                if (vp == null || display == null) return;

                // ------------------------------------------------------------
                // No anotaciones en impresiones ni capturas.
                var isPrintingOrCapture = display.IsPrinting || display.IsInViewCapture;
                // Overlays are skipped during printing and view capture, so exported images and
                // prints never contain the badge, pins or hover dot.
                if (isPrintingOrCapture) return;

                // ------------------------------------------------------------
                // DPI scale para que los labels se vean proporcionales en 4K.
                float dpi = display.DpiScale > 0 ? display.DpiScale : 1.0f;

                // ------------------------------------------------------------
                // Badge "Inspect" en la esquina superior izquierda del viewport.
                var bounds = vp.Bounds;
                var doc = e.RhinoDoc;
                var activeView = doc?.Views?.ActiveView;

                // The badge goes only on the active viewport; if there is no active view, every
                // viewport gets one.
                if (activeView == null || vp.Id == activeView.ActiveViewportID)
                {
                    // All badge sizes scale with DPI; at DpiScale 2 the badge is 108x36 px with 16
                    // px padding.
                    int paddingOuter = (int)Math.Round(8f * dpi);
                    int badgeW = (int)Math.Round(54f * dpi);
                    int badgeH = (int)Math.Round(18f * dpi);
                    int labelSize = (int)Math.Round(10f * dpi);

                    var badgeBg = Color.FromArgb(180, 0, 100, 180);
                    var badgeBorder = Color.FromArgb(160, 255, 255, 255);
                    Color badgeText = Color.FromArgb(230, 255, 255, 255);

                    var badgeCenter = new System.Drawing.PointF(
                        bounds.Left + paddingOuter + badgeW / 2f,
                        bounds.Top + paddingOuter + badgeH / 2f
                    );

                    display.DrawRoundedRectangle(badgeCenter, badgeW, badgeH, 4f * dpi, badgeBorder, 1f * dpi, badgeBg);
                    display.Draw2dText(
                        "Inspect",
                        badgeText,
                        new Point2d(bounds.Left + paddingOuter + (int)Math.Round(6f * dpi),
                                    bounds.Top + paddingOuter + (int)Math.Round(2f * dpi)),
                        false,
                        labelSize
                    );
                }

                // ------------------------------------------------------------
                // Pins fijados por clic.
                List<PinnedTag> pinnedCopy;
                lock (_lock)
                {
                    // Pins are drawn from a copy so the lock is not held during drawing calls.
                    pinnedCopy = new List<PinnedTag>(_pinnedTags);
                }

                foreach (var tag in pinnedCopy)
                {
                    display.DrawDot(
                        tag.WorldPoint,
                        tag.Text,
                        Color.FromArgb(240, 255, 255, 255),
                        Color.FromArgb(250, 20, 20, 20)
                    );
                }

                // ------------------------------------------------------------
                // Inspect en hover: convierto el cursor a coordenadas del viewport
                // y obtengo un rayo. El provider devuelve el valor en el punto de impacto.
                var cursorPos = Rhino.UI.MouseCursor.Location;
                var clientPt = new System.Drawing.Point(
                    Convert.ToInt32(cursorPos.X),
                    Convert.ToInt32(cursorPos.Y)
                );

                var localPt = vp.ScreenToClient(clientPt);
                // The client point is checked against the viewport size so no ray is cast while
                // the cursor is over another viewport or outside the window.
                if (localPt.X < 0 || localPt.X >= bounds.Width ||
                    localPt.Y < 0 || localPt.Y >= bounds.Height)
                {
                    return; // cursor fuera del viewport
                }

                Line ray;
                if (!vp.GetFrustumLine(localPt.X, localPt.Y, out ray))
                    return; // no se pudo construir el rayo

                IInspectable provider = null;
                lock (_lock)
                {
                    var activeId = _activeSystemId;
                    foreach (var p in _providers)
                    {
                        // An explicit active id picks only that provider; with no id, the first
                        // provider reporting IsActive is used.
                        if (activeId != null && p.SystemId == activeId) { provider = p; break; }
                        if (activeId == null && p.IsActive) { provider = p; break; }
                    }
                }

                if (provider == null) return;

                // Inspect is called outside the lock, so a slow provider does not block
                // registration or clicks.
                var result = provider.Inspect(ray);
                if (result == null)
                {
                    // Fallback: no hay datos en el rayo → mostrar "No data" en el punto
                    // de corte con el plano de construcción del viewport.
                    var plane = vp.GetConstructionPlane();
                    double tHit;
                    // If the ray is parallel to the construction plane there is no intersection,
                    // and nothing is drawn.
                    if (Intersection.LinePlane(ray, plane.Plane, out tHit))
                    {
                        var hit = ray.PointAt(tHit);
                        display.DrawDot(
                            hit,
                            "No data",
                            Color.FromArgb(180, 230, 230, 230),
                            Color.FromArgb(160, 100, 100, 100)
                        );
                    }
                    return;
                }

                var r = result.Value;

                // The "~" prefix is added when IsInterpolated is false; interpolated values are
                // shown without a prefix.
                string prefix = r.IsInterpolated ? "" : "~";
                // In diff mode positive values get an explicit sign; for example 2.345 becomes
                // "+2.3", while -1.2 stays "-1.2".
                string valueStr = provider.IsDiffMode && r.Value > 0 ? $"+{r.Value:F1}" : $"{r.Value:F1}";
                string tooltip = prefix + valueStr + " " + provider.Units;

                // Marca cruz en el hit point para que el usuario vea exactamente
                // dónde cae la lectura.
                var worldPt = vp.WorldToClient(r.HitPoint);
                // The cross and the dot offset depend on a valid screen projection of the hit
                // point; otherwise the dot is drawn at the raw hit point.
                if (worldPt.IsValid)
                {
                    int cx = (int)worldPt.X;
                    int cy = (int)worldPt.Y;
                    var crossColor = Color.FromArgb(220, 0, 220, 220);
                    display.Draw2dLine(
                        new System.Drawing.Point(cx - 7, cy),
                        new System.Drawing.Point(cx + 7, cy),
                        crossColor, 1f);
                    display.Draw2dLine(
                        new System.Drawing.Point(cx, cy - 7),
                        new System.Drawing.Point(cx, cy + 7),
                        crossColor, 1f);
                }

                // Dot con el valor: se proyecta el hit point sobre el rayo que pasa
                // 20 px por encima de su posición en pantalla.
                var hitPt = r.HitPoint;
                if (worldPt.IsValid)
                {
                    var offsetPt = new Rhino.Geometry.Point2d(worldPt.X, worldPt.Y - 20);
                    if (vp.GetFrustumLine(offsetPt.X, offsetPt.Y, out var upRay))
                    {
                        var upDir = upRay.Direction;
                        upDir.Unitize();
                        var dotVec = hitPt - upRay.From;
                        // Projects the hit point onto a ray cast 20 px higher on screen, so the
                        // dot keeps the hit point's depth but is drawn just above the cross.
                        double lambda = dotVec * upDir;
                        hitPt = upRay.From + upDir * lambda;
                    }
                }

                display.DrawDot(
                    hitPt,
                    tooltip,
                    Color.FromArgb(230, 255, 255, 255),
                    Color.FromArgb(240, 30, 30, 30)
                );
            }
            catch (Exception ex)
            {
                // Limitar el log de errores a uno cada 2 s.
                if ((DateTime.UtcNow - _lastErrorLog).TotalSeconds >= 2)
                {
                    PanelLogger.LogDebug($"HeatmapInspectConduit draw error: {ex.Message}");
                    _lastErrorLog = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Per-instance field; it is used only by the single shared instance.
        /// </summary>
        private DateTime _lastErrorLog = DateTime.MinValue;

        // ==========================================================
        // Pin-on-click: active provider → rayo → inspect/remove
        // ==========================================================
        private static IInspectable FindActiveProvider()
        {
            string activeId;
            List<IInspectable> snapshot;
            // The providers are copied under the lock and searched outside it, using the same
            // selection rule as DrawForeground.
            lock (_lock)
            {
                activeId = _activeSystemId;
                snapshot = new List<IInspectable>(_providers);
            }
            if (activeId != null)
            {
                foreach (var p in snapshot)
                    if (p.SystemId == activeId) return p;
                return null;
            }
            foreach (var p in snapshot)
                if (p.IsActive) return p;
            return null;
        }

        /// <summary>
        /// Pin handler: inspecciona el punto bajo el clic. Click encima de un pin
        /// existente lo elimina; si no, añade un pin con el valor.
        /// Llamado desde el <see cref="InspectMouseCallback"/> nativo.
        /// </summary>
        private static void HandleClick(RhinoView view, System.Drawing.Point clientPt)
        {
            if (!_enabled) return;
            var vp = view.ActiveViewport;
            if (vp == null) return;
            Line ray;
            // The click position is in viewport client coordinates, as expected by GetFrustumLine.
            if (!vp.GetFrustumLine(clientPt.X, clientPt.Y, out ray)) return;

            var provider = FindActiveProvider();
            if (provider == null) return;

            var result = provider.Inspect(ray);
            // Clicks over empty space neither add nor remove a pin.
            if (result == null) return;

            // Pin matching compares the new hit point with each pin in screen space, so the 20 px
            // radius is the same at any zoom.
            var worldPt = vp.WorldToClient(result.Value.HitPoint);
            lock (_lock)
            {
                // Remover pin existente si el clic cae encima de uno
                bool removed = false;
                // The loop runs backwards and stops after the first match, so one click removes at
                // most one pin, the most recently added one in range.
                for (int i = _pinnedTags.Count - 1; i >= 0; i--)
                {
                    var pinClient = vp.WorldToClient(_pinnedTags[i].WorldPoint);
                    double dx = worldPt.X - pinClient.X;
                    double dy = worldPt.Y - pinClient.Y;
                    if (dx * dx + dy * dy < PIN_SCREEN_RADIUS_SQ)
                    {
                        _pinnedTags.RemoveAt(i);
                        removed = true;
                        break;
                    }
                }

                if (!removed)
                {
                    // Formatting matches the hover text, so a pin shows the same string as the
                    // hover label did.
                    string prefix = result.Value.IsInterpolated ? "" : "~";
                    string valueStr = provider.IsDiffMode && result.Value.Value > 0
                        ? $"+{result.Value.Value:F1}"
                        : $"{result.Value.Value:F1}";
                    _pinnedTags.Add(new PinnedTag
                    {
                        WorldPoint = result.Value.HitPoint,
                        Text = prefix + valueStr + " " + provider.Units
                    });
                }
            }
            // Redraws the view right away instead of waiting for the next timer tick.
            view.Redraw();
        }

        // ==========================================================
        // Pin callback nativo
        // ==========================================================
        /// <summary>
        /// Observa el botón izquierdo para crear/borrar pins mientras el modo inspect
        /// está activo. El pin se procesa al soltar sin arrastre, en la misma vista.
        /// </summary>
        private sealed class InspectMouseCallback : Rhino.UI.MouseCallback
        {
            // Estado de arrastre: distinguimos un clic de un drag de orbit/pan.
            private bool _downCaptured;
            private System.Drawing.Point _downClient;
            private Rhino.Display.RhinoView _downView;

            protected override void OnMouseDown(Rhino.UI.MouseCallbackEventArgs e)
            {
                // Presses are ignored while inspect mode is off, so no click can be captured and
                // then handled after a later enable.
                if (!_enabled) return; // modo inspect desactivado: no procesar pin
                if (e.MouseButton != Rhino.UI.MouseButton.Left) return;

                _downCaptured = true;
                _downClient = e.ViewportPoint;
                _downView = e.View;
            }

            protected override void OnMouseUp(Rhino.UI.MouseCallbackEventArgs e)
            {
                if (!_downCaptured) return;
                // The captured press is reset before any other check, so a release with another
                // button also cancels the pending click.
                _downCaptured = false;

                if (e.MouseButton != Rhino.UI.MouseButton.Left) return;
                // Press and release must happen in the same view, because the two positions are
                // only comparable within one viewport.
                if (e.View == null || e.View != _downView) return;

                // Sin drag → es un clic de pin. Con drag → dejar que rote la vista.
                var upPt = e.ViewportPoint;
                double dx = upPt.X - _downClient.X;
                double dy = upPt.Y - _downClient.Y;
                if (dx * dx + dy * dy >= CLICK_DRAG_THRESHOLD_SQ) return;

                try
                {
                    // Errors are logged and swallowed so that an exception from a provider does
                    // not escape into the mouse callback.
                    HandleClick(e.View, upPt);
                }
                catch (Exception ex)
                {
                    PanelLogger.LogDebug($"HeatmapInspectConduit click error: {ex.Message}");
                }
            }
        }

        private struct PinnedTag
        {
            public Point3d WorldPoint;
            public string Text;
        }
    }
}
