// Part of the stand-in for the Rhino host (RhinoCommon): the document's views. A redraw draws the
// enabled display conduits once on the UI thread (repeated requests before it runs make one frame).
using Rhino.Display;

namespace Rhino.DocObjects.Tables
{
    public sealed class ViewTable
    {
        private int _redrawPending;

        internal ViewTable(RhinoDoc doc)
        {
            ActiveView = new RhinoView(doc, "Perspective");
        }

        public RhinoView ActiveView { get; }
        public bool RedrawEnabled { get; set; } = true;

        public void Redraw()
        {
            if (!RedrawEnabled) return;
            if (Interlocked.Exchange(ref _redrawPending, 1) == 1) return;
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                Interlocked.Exchange(ref _redrawPending, 0);
                var view = ActiveView;
                if (view != null) DisplayConduit.DrawFrame(view);
            }));
        }

    }
}
