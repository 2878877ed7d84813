// Part of the stand-in for the Rhino host (RhinoCommon): the depth buffer of a view. Nothing is drawn in
// the headless host, so every pixel lies on the far plane.
using System.Drawing;

namespace Rhino.Display
{
    public class ZBufferCapture : IDisposable
    {
        private readonly RhinoViewport _viewport;

        public ZBufferCapture(RhinoViewport viewport) { _viewport = viewport ?? throw new ArgumentNullException(nameof(viewport)); }

        /// <summary>The depth as a grayscale image of the viewport's size (far = white). Needs System.Drawing on this OS.</summary>
        public Bitmap GrayscaleDib()
        {
            var bitmap = new Bitmap(_viewport.Size.Width, _viewport.Size.Height);
            using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.White);
            return bitmap;
        }

        public void Dispose() { }
    }
}
