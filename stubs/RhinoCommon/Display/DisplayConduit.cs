// Part of the stand-in for the Rhino host (RhinoCommon): display conduits and their draw events.
// A redraw of the headless host calls every enabled conduit with a pipeline whose draw calls do nothing.
using Rhino.Geometry;

namespace Rhino.Display
{
    public class DisplayConduit
    {
        private static readonly object Gate = new();
        private static readonly List<DisplayConduit> EnabledConduits = new();
        private bool _enabled;

        protected DisplayConduit() { }

        public bool Enabled
        {
            get => _enabled;
            set
            {
                lock (Gate)
                {
                    if (_enabled == value) return;
                    _enabled = value;
                    if (value) EnabledConduits.Add(this);
                    else EnabledConduits.Remove(this);
                }
            }
        }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PreDrawObjects(DrawEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }
        protected virtual void DrawOverlay(DrawEventArgs e) { }

        /// <summary>Draws one frame of the view through every enabled conduit, in Rhino's order.</summary>
        internal static void DrawFrame(RhinoView view)
        {
            DisplayConduit[] conduits;
            lock (Gate) conduits = EnabledConduits.ToArray();
            if (conduits.Length == 0) return;
            var pipeline = new DisplayPipeline(view.ActiveViewport);
            // This stub drops the box the conduits build once they return, unlike Rhino, which
            // widens the view's clipping bounds with it so that included geometry is not clipped.
            var bbox = new CalculateBoundingBoxEventArgs(pipeline, view);
            foreach (var c in conduits) Call(c, () => c.CalculateBoundingBox(bbox));
            var args = new DrawEventArgs(pipeline, view);
            foreach (var c in conduits) Call(c, () => c.PreDrawObjects(args));
            // This stub draws no document objects between PreDrawObjects and PostDrawObjects,
            // whereas Rhino draws the visible objects in between.
            foreach (var c in conduits) Call(c, () => c.PostDrawObjects(args));
            foreach (var c in conduits) Call(c, () => c.DrawForeground(args));
            foreach (var c in conduits) Call(c, () => c.DrawOverlay(args));
        }

        private static void Call(DisplayConduit conduit, Action draw)
        {
            try { draw(); }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Display conduit {conduit.GetType().FullName} threw: {ex.Message}");
            }
        }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(DisplayPipeline pipeline, RhinoView view)
        {
            Display = pipeline;
            View = view;
        }

        public DisplayPipeline Display { get; }
        public RhinoView View { get; }
        public RhinoViewport Viewport => Display.Viewport;
        public RhinoDoc RhinoDoc => View.Document;
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        private BoundingBox _bbox = BoundingBox.Empty;

        internal CalculateBoundingBoxEventArgs(DisplayPipeline pipeline, RhinoView view) : base(pipeline, view) { }

        public BoundingBox BoundingBox => _bbox;

        public void IncludeBoundingBox(BoundingBox box) => _bbox.Union(box);
    }
}
