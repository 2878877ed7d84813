// Part of the stand-in for the Rhino host (RhinoCommon): views and viewports of a headless host.
// A viewport is a perspective camera with a client size; a capture is a blank bitmap of the asked size.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class RhinoView
    {
        internal RhinoView(RhinoDoc doc, string name)
        {
            Document = doc;
            MainViewport = new RhinoViewport(name);
        }

        public RhinoDoc Document { get; }
        internal RhinoViewport MainViewport { get; }
        public RhinoViewport ActiveViewport => MainViewport;
        public Guid ActiveViewportID => MainViewport.Id;

        public Size Size
        {
            get => MainViewport.Size;
            set => MainViewport.Size = value;
        }

        public void Redraw() => Document.Views.Redraw();

        /// <summary>Whether redraws happen (shared with the document's view table).</summary>
        public bool RedrawEnabled
        {
            get => Document.Views.RedrawEnabled;
            set => Document.Views.RedrawEnabled = value;
        }

        public Bitmap CaptureToBitmap() => CaptureToBitmap(Size);

        /// <summary>A blank capture (the viewport background) of the asked size. Needs System.Drawing on this OS.</summary>
        public Bitmap CaptureToBitmap(Size size)
        {
            // Every capture is a plain white image of the asked size with nothing drawn, while
            // Rhino's capture renders the view's contents.
            var bitmap = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height));
            using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.White);
            return bitmap;
        }

        public override string ToString() => MainViewport.Name;
    }

    public class RhinoViewport
    {
        private Size _size = new(1280, 800);

        internal RhinoViewport(string name)
        {
            Name = name;
            Id = Guid.NewGuid();
            DisplayMode = DisplayModeDescription.FindByName("Shaded")!;
            SetCamera(new Point3d(-60, -100, 70), Point3d.Origin, Vector3d.ZAxis);
        }

        public Guid Id { get; }
        internal string Name { get; }
        public DisplayModeDescription DisplayMode { get; set; }
        private const double Camera35mmLensLength = 50.0;
        private const double FrustumNear = 0.1;
        private const double FrustumFar = 100000.0;

        private Point3d CameraLocation { get; set; }
        private Vector3d CameraDirection { get; set; }
        private Vector3d CameraUp { get; set; }

        public Size Size
        {
            get => _size;
            set => _size = new Size(Math.Max(1, value.Width), Math.Max(1, value.Height));
        }

        public Rectangle Bounds => new(0, 0, _size.Width, _size.Height);

        private void SetCamera(Point3d location, Point3d target, Vector3d up)
        {
            var dir = target - location;
            dir.Unitize();
            var right = Vector3d.CrossProduct(dir, up);
            if (right.Length < 1e-9) right = Vector3d.XAxis;
            right.Unitize();
            var camUp = Vector3d.CrossProduct(right, dir);
            camUp.Unitize();
            CameraLocation = location;
            CameraDirection = dir;
            CameraUp = camUp;
        }

        private Vector3d CameraRight
        {
            get
            {
                var r = Vector3d.CrossProduct(CameraDirection, CameraUp);
                r.Unitize();
                return r;
            }
        }

        /// <summary>Half extents of the view at distance 1: the shorter side spans a 24 mm frame at the lens length.</summary>
        private void HalfTangents(out double tanX, out double tanY)
        {
            var t = 12.0 / Camera35mmLensLength;
            if (_size.Width >= _size.Height) { tanY = t; tanX = t * _size.Width / _size.Height; }
            else { tanX = t; tanY = t * _size.Height / _size.Width; }
        }

        public bool GetFrustum(out double left, out double right, out double bottom, out double top, out double nearDistance, out double farDistance)
        {
            HalfTangents(out var tanX, out var tanY);
            // Near and far are fixed distances in this stub, while Rhino fits its clipping planes
            // to the extents of the scene.
            nearDistance = FrustumNear;
            farDistance = FrustumFar;
            left = -tanX * nearDistance;
            right = tanX * nearDistance;
            bottom = -tanY * nearDistance;
            top = tanY * nearDistance;
            return true;
        }

        /// <summary>The world line from the near to the far plane through the client point (x right, y down).</summary>
        public bool GetFrustumLine(double screenX, double screenY, out Line worldLine)
        {
            HalfTangents(out var tanX, out var tanY);
            var sx = 2.0 * screenX / _size.Width - 1.0;
            var sy = 1.0 - 2.0 * screenY / _size.Height;
            var d = CameraDirection + (sx * tanX) * CameraRight + (sy * tanY) * CameraUp;
            worldLine = new Line(CameraLocation + d * FrustumNear, CameraLocation + d * FrustumFar);
            return true;
        }

        public Point2d WorldToClient(Point3d worldPoint)
        {
            HalfTangents(out var tanX, out var tanY);
            var v = worldPoint - CameraLocation;
            var z = v * CameraDirection;
            if (Math.Abs(z) < 1e-12) z = 1e-12;
            var x = (v * CameraRight) / (z * tanX);
            var y = (v * CameraUp) / (z * tanY);
            return new Point2d((x + 1.0) * 0.5 * _size.Width, (1.0 - y) * 0.5 * _size.Height);
        }

        /// <summary>The headless view sits at the screen's origin.</summary>
        public System.Drawing.Point ScreenToClient(System.Drawing.Point screenPoint) => screenPoint;

        public bool IsVisible(Point3d point)
        {
            var z = (point - CameraLocation) * CameraDirection;
            if (z < FrustumNear || z > FrustumFar) return false;
            var c = WorldToClient(point);
            return c.X >= 0 && c.X <= _size.Width && c.Y >= 0 && c.Y <= _size.Height;
        }

        public bool IsVisible(BoundingBox bbox)
        {
            if (!bbox.IsValid) return false;
            if (bbox.Contains(CameraLocation)) return true;
            return bbox.GetCorners().Any(IsVisible) || IsVisible(bbox.Center);
        }

        /// <summary>
        /// This stub always gives World XY, while Rhino returns the viewport's own construction
        /// plane, which can be set to another plane.
        /// </summary>
        public Rhino.DocObjects.ConstructionPlane GetConstructionPlane() => new(Plane.WorldXY);

        public override string ToString() => Name;
    }
}

namespace Rhino.DocObjects
{
    public class ConstructionPlane
    {
        internal ConstructionPlane(Plane plane) { Plane = plane; }
        public Plane Plane { get; }
    }
}
