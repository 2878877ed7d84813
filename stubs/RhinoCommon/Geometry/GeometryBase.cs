// Part of the stand-in for the Rhino host (RhinoCommon): the geometry base class and the small geometry kinds.
using System.Collections.Specialized;
using System.Drawing;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract class GeometryBase : IDisposable
    {
        readonly Dictionary<string, string> _userStrings = new Dictionary<string, string>();

        public abstract ObjectType ObjectType { get; }
        /// <summary>
        /// Every kind that does not override this reports itself valid without any check, unlike
        /// RhinoCommon, whose IsValid runs the host's native validity test.
        /// </summary>
        public virtual bool IsValid => true;
        internal bool IsDisposed { get; private set; }

        public abstract bool Transform(Transform xform);

        /// <summary>World-aligned bounding box.</summary>
        public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(BoxPoints());

        /// <summary>Bounding box in the coordinates of the plane.</summary>
        public BoundingBox GetBoundingBox(Plane plane)
        {
            var r = BoundingBox.Empty;
            foreach (var p in BoxPoints())
            {
                plane.RemapToPlaneSpace(p, out var q);
                r.Union(q);
            }
            return r;
        }

        /// <summary>The points whose hull bounds the geometry.</summary>
        internal abstract IEnumerable<Point3d> BoxPoints();

        public GeometryBase Duplicate()
        {
            var g = DuplicateGeometry();
            foreach (var kv in _userStrings) g._userStrings[kv.Key] = kv.Value;
            return g;
        }

        protected abstract GeometryBase DuplicateGeometry();

        /// <summary>
        /// This only sets the flag, because the stub holds no native memory; RhinoCommon's Dispose
        /// frees the unmanaged geometry, while here a disposed object keeps working as before.
        /// </summary>
        public void Dispose()
        {
            IsDisposed = true;
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>A single point object.</summary>
    public class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
        public override ObjectType ObjectType => ObjectType.Point;
        public override bool IsValid => Location.IsValid;
        public override bool Transform(Transform xform) { Location = xform.Apply(Location); return true; }
        internal override IEnumerable<Point3d> BoxPoints() { yield return Location; }
        protected override GeometryBase DuplicateGeometry() => new Point(Location);
    }

    /// <summary>A text label at a point.</summary>
    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { Text = text; Point = location; }
        internal string Text { get; set; }
        internal Point3d Point { get; set; }
        internal string SecondaryText { get; set; }
        internal int FontHeight { get; set; } = 14;
        internal string FontFace { get; set; } = "Arial";
        public override ObjectType ObjectType => ObjectType.TextDot;
        public override bool Transform(Transform xform) { Point = xform.Apply(Point); return true; }
        internal override IEnumerable<Point3d> BoxPoints() { yield return Point; }
        protected override GeometryBase DuplicateGeometry() => new TextDot(Text, Point) { SecondaryText = SecondaryText, FontHeight = FontHeight, FontFace = FontFace };
    }

    public class PointCloudItem
    {
        internal PointCloudItem(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
        public Color Color { get; set; } = Color.Black;
        internal Vector3d Normal { get; set; }
    }

    /// <summary>A set of points; nearest-point queries go through a uniform grid.</summary>
    public class PointCloud : GeometryBase
    {
        readonly List<PointCloudItem> _items = new List<PointCloudItem>();
        Dictionary<(long, long, long), List<int>>? _grid;
        double _cell;
        BoundingBox _gridBox;

        internal PointCloud() { }
        public PointCloud(IEnumerable<Point3d> points)
        {
            if (points != null) foreach (var p in points) _items.Add(new PointCloudItem(p));
        }

        public int Count => _items.Count;
        public PointCloudItem this[int index] => _items[index];
        public override ObjectType ObjectType => ObjectType.PointSet;

        /// <summary>Index of the point nearest to the test point, or -1 for an empty cloud.</summary>
        public int ClosestPoint(Point3d testPoint)
        {
            if (_items.Count == 0) return -1;
            if (_items.Count < 64) return BruteForce(testPoint);
            BuildGrid();
            var c = Cell(testPoint);
            int best = -1; double bd = double.MaxValue;
            for (int ring = 0; ; ring++)
            {
                for (long i = c.Item1 - ring; i <= c.Item1 + ring; i++)
                    for (long j = c.Item2 - ring; j <= c.Item2 + ring; j++)
                        for (long k = c.Item3 - ring; k <= c.Item3 + ring; k++)
                        {
                            if (Math.Max(Math.Abs(i - c.Item1), Math.Max(Math.Abs(j - c.Item2), Math.Abs(k - c.Item3))) != ring) continue;
                            if (!_grid!.TryGetValue((i, j, k), out var list)) continue;
                            foreach (int idx in list)
                            {
                                double d = _items[idx].Location.DistanceToSquared(testPoint);
                                if (d < bd) { bd = d; best = idx; }
                            }
                        }
                // Every point not yet visited is at least ring*cell away.
                if (best >= 0 && Math.Sqrt(bd) <= ring * _cell) return best;
                if (ring > 2 && ring * _cell > _gridBox.Diagonal.Length + _gridBox.ClosestPoint(testPoint).DistanceTo(testPoint))
                    return best >= 0 ? best : BruteForce(testPoint);
            }
        }

        int BruteForce(Point3d p)
        {
            int best = -1; double bd = double.MaxValue;
            for (int i = 0; i < _items.Count; i++)
            {
                double d = _items[i].Location.DistanceToSquared(p);
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        void BuildGrid()
        {
            if (_grid != null) return;
            _gridBox = new BoundingBox(_items.Select(i => i.Location));
            var d = _gridBox.Diagonal;
            double vol = Math.Max(d.X, 1e-9) * Math.Max(d.Y, 1e-9) * Math.Max(d.Z, 1e-9);
            double maxSide = Math.Max(d.X, Math.Max(d.Y, d.Z));
            _cell = Math.Max(Math.Max(Math.Cbrt(vol / _items.Count) * 2, maxSide / 256), 1e-9);
            _grid = new Dictionary<(long, long, long), List<int>>();
            for (int i = 0; i < _items.Count; i++)
            {
                var key = Cell(_items[i].Location);
                if (!_grid.TryGetValue(key, out var list)) _grid[key] = list = new List<int>();
                list.Add(i);
            }
        }

        (long, long, long) Cell(Point3d p) => (
            (long)Math.Floor((p.X - _gridBox.Min.X) / _cell),
            (long)Math.Floor((p.Y - _gridBox.Min.Y) / _cell),
            (long)Math.Floor((p.Z - _gridBox.Min.Z) / _cell));

        public override bool Transform(Transform xform)
        {
            foreach (var i in _items) i.Location = xform.Apply(i.Location);
            _grid = null;
            return true;
        }

        internal override IEnumerable<Point3d> BoxPoints() => _items.Select(i => i.Location);

        protected override GeometryBase DuplicateGeometry()
        {
            var c = new PointCloud();
            foreach (var i in _items) c._items.Add(new PointCloudItem(i.Location) { Color = i.Color, Normal = i.Normal });
            return c;
        }
    }

    /// <summary>A placed block: the definition's id and the placement transform.</summary>
    public class InstanceReferenceGeometry : GeometryBase
    {
        internal InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
        {
            ParentIdefId = instanceDefinitionId; Xform = transform;
        }

        public Guid ParentIdefId { get; }
        public Transform Xform { get; private set; }
        public override ObjectType ObjectType => ObjectType.InstanceReference;
        public override bool Transform(Transform xform) { Xform = Geometry.Transform.Multiply(xform, Xform); return true; }
        /// <summary>
        /// The only box point is where the origin lands after the placement transform, so a block
        /// placement's bounding box shrinks to that one point here, unlike RhinoCommon, whose box
        /// covers the transformed definition geometry.
        /// </summary>
        internal override IEnumerable<Point3d> BoxPoints() { yield return Xform.Apply(Point3d.Origin); }
        protected override GeometryBase DuplicateGeometry() => new InstanceReferenceGeometry(ParentIdefId, Xform);
    }

    // The kinds below only come up in type tests of the code: the stand-in never creates them.
    public abstract class AnnotationBase : GeometryBase
    {
    }

    public abstract class TextEntity : AnnotationBase
    {
    }

    public abstract class Dimension : AnnotationBase
    {
    }

    public abstract class Hatch : GeometryBase
    {
    }

    public abstract class SubD : GeometryBase
    {
    }
}
