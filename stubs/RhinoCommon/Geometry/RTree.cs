// Part of the stand-in for the Rhino host (RhinoCommon): a spatial index of boxes searched by overlap.
namespace Rhino.Geometry
{
    public class RTreeEventArgs : EventArgs
    {
        internal RTreeEventArgs(int id) { Id = id; }
        public int Id { get; }
        internal bool Cancel { get; set; }
    }

    /// <summary>Boxes with ids; a search reports every box that touches the search box.</summary>
    public class RTree : IDisposable
    {
        readonly List<(BoundingBox box, int id)> _items = new List<(BoundingBox, int)>();

        public bool Insert(BoundingBox box, int elementId)
        {
            if (!box.IsValid) return false;
            _items.Add((box, elementId));
            return true;
        }

        public bool Search(BoundingBox box, EventHandler<RTreeEventArgs> callback)
        {
            if (!box.IsValid || callback == null) return false;
            bool any = false;
            foreach (var (b, id) in _items)
            {
                if (b.Min.X > box.Max.X || b.Max.X < box.Min.X || b.Min.Y > box.Max.Y || b.Max.Y < box.Min.Y || b.Min.Z > box.Max.Z || b.Max.Z < box.Min.Z) continue;
                any = true;
                var e = new RTreeEventArgs(id);
                callback(this, e);
                if (e.Cancel) break;
            }
            return any;
        }

        /// <summary>For each needle, the indices of its amount nearest points of the hay, nearest first.</summary>
        public static IEnumerable<int[]> Point3dKNeighbors(IEnumerable<Point3d> hayPoints, IEnumerable<Point3d> needlePoints, int amount)
        {
            var hay = hayPoints.ToList();
            foreach (var needle in needlePoints)
                yield return Enumerable.Range(0, hay.Count).OrderBy(i => hay[i].DistanceTo(needle)).Take(amount).ToArray();
        }

        public void Dispose() { }
    }
}
