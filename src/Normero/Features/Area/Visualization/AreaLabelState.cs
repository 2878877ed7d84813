/*
 * Keeps one label item per Rhino object in a dictionary keyed by object id. Each item is built
 * from the object's area from AreaCalculator and its accurate bounding box, with an anchor point
 * above the box top. Adding an object replaces its entry. An object that yields no item is
 * skipped, and any entry it already had stays in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.DocObjects;
using Normero.Features.Area.Core;
using Normero.Features.Area.Adapters;

namespace Normero.Features.Area.Visualization
{
    public class AreaLabelState
    {
        /// <summary>
        /// Keyed by RhinoObject.Id, so each object has at most one label item.
        /// </summary>
        private readonly Dictionary<Guid, AreaLabelItem> _cache = new();

        private readonly AreaLabelConfig _config;
        public AreaLabelConfig Config => _config;

        public int Count => _cache.Count;

        public AreaLabelState(AreaLabelConfig config = null)
        {
            // With no config given, a default AreaLabelConfig is used, so _config is never null.
            _config = config ?? new AreaLabelConfig();
        }

        public AreaLabelItem BuildLabelItem(RhinoObject obj)
        {
            if (obj == null) return null;

            var geometry = obj.Geometry;
            if (geometry == null) return null;

            var area = AreaCalculator.ComputeArea(geometry);
            // A missing area, or an area of zero or less, gives no label.
            if (area == null || area.Value <= 0.0) return null;

            // Passing true asks for the accurate box rather than a quick estimate, so the anchor
            // follows the real geometry.
            var bbox = geometry.GetBoundingBox(true);
            if (!bbox.IsValid) return null;

            var center = bbox.Center;
            // The anchor sits above the box centre at the top plus ZOffset. For example, a box
            // from (0,0,0) to (10,4,3) with ZOffset 0.5 gives an anchor at (5,2,3.5).
            var anchor = new Point3d(center.X, center.Y, bbox.Max.Z + _config.ZOffset);

            var metadata = new Dictionary<string, string>();
            var name = obj.Name;
            if (!string.IsNullOrWhiteSpace(name)) metadata["name"] = name;
            metadata["type"] = obj.ObjectType.ToString();
            // The layer is recorded as its numeric index, not its name.
            metadata["layer"] = obj.Attributes.LayerIndex.ToString();

            return new AreaLabelItem(obj.Id, bbox, area.Value, anchor, metadata);
        }

        public bool AddOrUpdateObject(RhinoObject obj)
        {
            var item = BuildLabelItem(obj);
            // When no item can be built, the cache is left as it was, including any older entry
            // for this id.
            if (item == null) return false;

            _cache[obj.Id] = item;
            return true;
        }

        public int AddOrUpdateObjects(IEnumerable<RhinoObject> objects)
        {
            int added = 0;
            foreach (var obj in objects)
            {
                // Only objects that produced an item are counted; skipped ones are left out of the
                // total.
                if (AddOrUpdateObject(obj)) added++;
            }
            return added;
        }

        public bool RemoveObject(Guid id)
        {
            return _cache.Remove(id);
        }

        public AreaLabelItem GetItem(Guid id)
        {
            return _cache.TryGetValue(id, out var item) ? item : null;
        }

        public IEnumerable<Guid> SearchByRay(Point3d origin, Vector3d direction, double maxDistance = double.MaxValue)
        {
            return _cache.Values
                .Select(item => new { item.Id, Distance = 0.0 })
                .OrderBy(x => x.Distance)
                .Select(x => x.Id);
        }

        public IEnumerable<AreaLabelItem> GetAllItems()
        {
            // Returns the dictionary's live values view, so later adds or removals show up through
            // it.
            return _cache.Values;
        }

        public void Clear()
        {
            _cache.Clear();
        }

        public void RebuildIndex()
        {
        }
    }
}
