// Part of the stand-in for the Rhino host (RhinoCommon): the display pipeline of a headless host.
// There is no screen: every draw call does nothing.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum PointStyle
    {
        Simple = 0,
        ControlPoint = 1,
        RoundControlPoint = 2,
        ActivePoint = 3,
        RoundActivePoint = 4,
        X = 5,
        RoundSimple = 6,
    }

    public class DisplayPipeline
    {
        private readonly Stack<Transform> _modelTransforms = new();

        internal DisplayPipeline(RhinoViewport viewport) { Viewport = viewport; }

        public RhinoViewport Viewport { get; }
        public bool IsPrinting => false;
        public bool IsInViewCapture => false;
        /// <summary>
        /// DpiScale is fixed at 1 in this stub, whereas Rhino reports the screen's scaling.
        /// </summary>
        public float DpiScale => 1f;

        public void PushModelTransform(Transform xform) => _modelTransforms.Push(xform);
        public void PopModelTransform() { if (_modelTransforms.Count > 0) _modelTransforms.Pop(); }

        public void DrawCurve(Curve curve, Color color, int thickness) { }
        public void DrawLine(Line line, Color color, int thickness) { }
        public void DrawLine(Point3d from, Point3d to, Color color, int thickness) { }
        public void DrawLines(IEnumerable<Line> lines, Color color, int thickness) { }
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) { }
        public void DrawArrow(Line line, Color color) { }
        public void DrawArrow(Line line, Color color, double screenSize, double relativeSize) { }
        public void DrawBox(Box box, Color color, int thickness) { }
        public void DrawBox(BoundingBox box, Color color, int thickness) { }
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) { }
        public void DrawPoints(IEnumerable<Point3d> points, PointStyle style, int radius, Color color) { }
        public void DrawPointCloud(PointCloud cloud, int size) { }
        public void DrawDot(Point3d worldPosition, string text, Color dotColor, Color textColor) { }
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) { }
        public void DrawMeshWires(Mesh mesh, Color color, int thickness) { }
        public void DrawMeshFalseColors(Mesh mesh) { }
        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height) { }
        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height, string fontface) { }
        public void Draw2dText(string text, Color color, Point3d worldPosition, bool middleJustified, int height) { }

        /// <summary>The screen rectangle the text would take: about 0.6 of the height per character, one height tall.</summary>
        public Rectangle Measure2dText(string text, Point2d definitionPoint, bool middleJustified, double rotationRadians, int height, string fontFace)
        {
            // Rhino measures the text as rendered in its font, but this stub estimates 0.6 of the
            // height per character and ignores rotationRadians and fontFace. For example, 10
            // characters at height 12 give a width of 72, and middle justification offsets the
            // corner by (-36, -6).
            var width = (int)Math.Ceiling((text?.Length ?? 0) * height * 0.6);
            var x = (int)Math.Round(definitionPoint.X) - (middleJustified ? width / 2 : 0);
            var y = (int)Math.Round(definitionPoint.Y) - (middleJustified ? height / 2 : 0);
            return new Rectangle(x, y, width, height);
        }

        public void Draw2dLine(System.Drawing.Point from, System.Drawing.Point to, Color color, float thickness) { }
        public void Draw2dRectangle(Rectangle rectangle, Color strokeColor, int thickness, Color fillColor) { }
        public void DrawRoundedRectangle(PointF center, float pixelWidth, float pixelHeight, float cornerRadius, Color strokeColor, float strokeWidth, Color fillColor) { }
    }

    public class DisplayMaterial
    {
        public DisplayMaterial() { }
        public DisplayMaterial(Color diffuse) { Diffuse = diffuse; }
        public DisplayMaterial(Color diffuse, double transparency) { Diffuse = diffuse; Transparency = transparency; }

        public Color Diffuse { get; set; } = Color.White;
        public Color Specular { get; set; } = Color.White;
        public double Shine { get; set; }
        public double Transparency { get; set; }
    }

    public class DisplayModeDescription
    {
        /// <summary>
        /// FindByName in this stub knows only these eight names, so a user-added display mode that
        /// Rhino would find gives null here.
        /// </summary>
        private static readonly DisplayModeDescription[] Modes =
        {
            new("Wireframe"), new("Shaded"), new("Rendered"), new("Ghosted"), new("X-Ray"), new("Technical"), new("Arctic"), new("Pen"),
        };

        private DisplayModeDescription(string name)
        {
            EnglishName = name;
        }

        public string EnglishName { get; }

        public static DisplayModeDescription? FindByName(string englishName)
            => Modes.FirstOrDefault(m => string.Equals(m.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));

    }
}
