// Part of the stand-in for the Rhino host (RhinoCommon): dockable panels. The host creates a registered
// panel (an Eto control) when it is first opened, keeps that one instance, and raises its Eto
// load and Shown events on opening and UnLoad on closing.
using System.Drawing;
using System.Reflection;
using Eto;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public static class Panels
    {
        private sealed class Registration
        {
            public required PlugIn PlugIn;
            public required Type PanelType;
            public required string Caption;
            public Icon? Icon;
            public Eto.Forms.Control? Instance;
            public bool IsOpen;
        }

        private static readonly object Gate = new();
        private static readonly Dictionary<Guid, Registration> Registered = new();

        public static void RegisterPanel(PlugIn plugIn, Type panelType, string caption, Icon icon)
        {
            if (plugIn == null) throw new ArgumentNullException(nameof(plugIn));
            if (panelType == null) throw new ArgumentNullException(nameof(panelType));
            if (!typeof(Eto.Forms.Control).IsAssignableFrom(panelType))
                throw new ArgumentException($"{panelType.FullName} is not an Eto control.", nameof(panelType));
            lock (Gate)
            {
                Registered[panelType.GUID] = new Registration { PlugIn = plugIn, PanelType = panelType, Caption = caption, Icon = icon };
            }
        }

        /// <summary>Shows the panel, creating it on first use. Runs on the UI thread.</summary>
        public static void OpenPanel(Guid panelId)
        {
            Registration? reg;
            lock (Gate) Registered.TryGetValue(panelId, out reg);
            if (reg == null)
            {
                RhinoApp.WriteLine($"Unable to open panel {panelId}: it is not registered.");
                return;
            }
            RunOnUi(() =>
            {
                if (reg.IsOpen) return;
                reg.Instance ??= (Eto.Forms.Control)Activator.CreateInstance(reg.PanelType)!;
                reg.IsOpen = true;
                var control = reg.Instance;
                CallProtected(control, "OnPreLoad");
                CallProtected(control, "OnLoad");
                CallProtected(control, "OnLoadComplete");
                ((Eto.Forms.Control.ICallback)((ICallbackSource)control).Callback).OnShown(control, EventArgs.Empty);
            });
        }

        /// <summary>Hides the panel (its instance is kept for the next opening) and raises UnLoad.</summary>
        internal static void ClosePanel(Guid panelId)
        {
            Registration? reg;
            lock (Gate) Registered.TryGetValue(panelId, out reg);
            if (reg?.Instance == null) return;
            RunOnUi(() =>
            {
                if (!reg.IsOpen) return;
                reg.IsOpen = false;
                CallProtected(reg.Instance, "OnUnLoad");
            });
        }

        internal static bool IsPanelVisible(Guid panelId)
        {
            lock (Gate) return Registered.TryGetValue(panelId, out var reg) && reg.IsOpen;
        }

        internal static Guid[] RegisteredPanelsOf(PlugIn plugIn)
        {
            lock (Gate) return Registered.Where(kv => ReferenceEquals(kv.Value.PlugIn, plugIn)).Select(kv => kv.Key).ToArray();
        }

        private static void RunOnUi(Action action)
        {
            if (!RhinoApp.InvokeRequired) action();
            else RhinoApp.InvokeOnUiThread(action);
        }

        private static void CallProtected(Eto.Forms.Control control, string method)
        {
            var m = typeof(Eto.Forms.Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(EventArgs) }, null);
            m?.Invoke(control, new object[] { EventArgs.Empty });
        }
    }

    public static class RhinoEtoApp
    {
        /// <summary>The headless host has no main window.</summary>
        public static Eto.Forms.Window? MainWindowForDocument(RhinoDoc doc) => null;
    }

    /// <summary>
    /// Location has no setter or initializer, so it always reads as the default Point2d value in
    /// this stub, unlike Rhino, where it reports where the cursor is on screen.
    /// </summary>
    public static class MouseCursor
    {
        /// <summary>The cursor position in screen coordinates.</summary>
        public static Rhino.Geometry.Point2d Location { get; }
    }

    public enum MouseButton
    {
        None = 0,
        Left = 1,
        Right = 2,
        Middle = 4,
    }

    public class MouseCallbackEventArgs : EventArgs
    {
        public Rhino.Display.RhinoView View { get; }
        public MouseButton MouseButton { get; }
        public System.Drawing.Point ViewportPoint { get; }
    }

    public abstract class MouseCallback
    {
        /// <summary>
        /// Enabled only stores the flag in this stub, while in Rhino enabling a MouseCallback is
        /// what makes the views call OnMouseDown and OnMouseUp.
        /// </summary>
        public bool Enabled { get; set; }

        protected virtual void OnMouseDown(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseUp(MouseCallbackEventArgs e) { }
    }
}
