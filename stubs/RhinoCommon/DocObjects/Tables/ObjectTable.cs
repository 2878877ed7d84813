// Part of the stand-in for the Rhino host (RhinoCommon): the document's objects.
using System.Collections;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    /// <summary>A document table of components, found by id and enumerated.</summary>
    public abstract class CommonComponentTable<T> : IEnumerable<T> where T : class
    {
        public abstract T? FindId(Guid id);
        public abstract IEnumerator<T> GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ObjectTable : CommonComponentTable<RhinoObject>
    {
        private readonly RhinoDoc _doc;
        private readonly object _gate = new();
        private readonly List<RhinoObject> _objects = new();
        private readonly Dictionary<Guid, RhinoObject> _byId = new();

        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        /// <summary>Number of objects in the document (deleted ones not counted).</summary>
        public int Count
        {
            get { lock (_gate) return _objects.Count(o => !o.IsDeleted); }
        }

        // ---- adding ----
        public Guid Add(GeometryBase geometry, ObjectAttributes? attributes)
        {
            if (geometry == null) return Guid.Empty;
            var attrs = attributes?.Duplicate() ?? new ObjectAttributes();
            if (attrs.LayerIndex < 0 || attrs.LayerIndex >= _doc.Layers.Count) attrs.LayerIndex = _doc.Layers.CurrentLayerIndex;
            var id = attrs.ObjectId != Guid.Empty && FindId(attrs.ObjectId) == null ? attrs.ObjectId : Guid.NewGuid();
            var obj = new RhinoObject(_doc, id, geometry.Duplicate(), attrs);
            lock (_gate)
            {
                _objects.Add(obj);
                _byId[id] = obj;
            }
            _doc.OnAddRhinoObject(obj);
            return id;
        }

        public Guid AddCurve(Curve curve, ObjectAttributes? attributes) => Add(curve, attributes);
        public Guid AddMesh(Mesh mesh) => Add(mesh, null);
        public Guid AddMesh(Mesh mesh, ObjectAttributes? attributes) => Add(mesh, attributes);
        public Guid AddBrep(Brep brep, ObjectAttributes? attributes) => Add(brep, attributes);
        public Guid AddExtrusion(Extrusion extrusion, ObjectAttributes? attributes) => Add(extrusion, attributes);
        public Guid AddLine(Line line, ObjectAttributes? attributes) => Add(new LineCurve(line), attributes);
        public Guid AddPoint(Point3d point, ObjectAttributes? attributes) => Add(new Point(point), attributes);

        // ---- finding ----
        /// <summary>The object with this id, or null when there is none or it is deleted.</summary>
        public override RhinoObject? FindId(Guid id)
        {
            lock (_gate)
            {
                return _byId.TryGetValue(id, out var o) && !o.IsDeleted ? o : null;
            }
        }

        public RhinoObject[] FindByObjectType(ObjectType filter)
            => Active().Where(o => (o.ObjectType & filter) != 0).ToArray();

        public RhinoObject[] FindByLayer(Layer layer)
            => layer == null ? Array.Empty<RhinoObject>() : Active().Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();

        public RhinoObject[] FindByLayer(string layerName)
        {
            var layer = _doc.Layers.FindName(layerName);
            return layer == null ? Array.Empty<RhinoObject>() : FindByLayer(layer);
        }

        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter)
            => Active().Where(o => (o.ObjectType & typeFilter) != 0).ToList();

        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
        {
            settings ??= new ObjectEnumeratorSettings();
            return Active().Where(settings.Accepts).ToList();
        }

        /// <summary>
        /// includeLights and includeGrips are ignored here, while Rhino leaves selected lights and
        /// grips out when they are false.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips)
            => Active().Where(o => o.IsSelected(false) != 0).ToList();

        // ---- changing ----
        public bool Delete(Guid objectId, bool quiet)
        {
            var obj = FindId(objectId);
            return obj != null && Delete(obj, quiet);
        }

        public bool Delete(RhinoObject obj, bool quiet)
        {
            // Hidden and locked objects are deleted too and quiet is ignored, while in Rhino this
            // overload leaves hidden and locked objects in place.
            if (obj == null || obj.IsDeleted || !ReferenceEquals(obj.Document, _doc)) return false;
            if (obj.IsSelected(false) != 0) obj.Select(false);
            obj.IsDeleted = true;
            _doc.OnDeleteRhinoObject(obj);
            return true;
        }

        public bool Undelete(RhinoObject obj)
        {
            if (obj == null || !obj.IsDeleted || !ReferenceEquals(obj.Document, _doc)) return false;
            lock (_gate)
            {
                if (!_byId.TryGetValue(obj.Id, out var current) || !ReferenceEquals(current, obj)) return false;
            }
            obj.IsDeleted = false;
            _doc.OnUndeleteRhinoObject(obj);
            return true;
        }

        public bool Replace(Guid objectId, GeometryBase geometry)
        {
            if (geometry == null) return false;
            RhinoObject? old;
            RhinoObject replacement;
            lock (_gate)
            {
                if (!_byId.TryGetValue(objectId, out old) || old.IsDeleted) return false;
                replacement = new RhinoObject(_doc, old.Id, geometry.Duplicate(), old.Attributes.Duplicate());
                var i = _objects.IndexOf(old);
                _objects[i] = replacement;
                _byId[objectId] = replacement;
            }
            old.IsDeleted = true;
            // As in Rhino outside undo and redo, the replace event is followed by a delete event for
            // the old object and an add event for the new one.
            _doc.OnReplaceRhinoObject(old, replacement);
            _doc.OnDeleteRhinoObject(old);
            _doc.OnAddRhinoObject(replacement);
            return true;
        }


        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
        {
            var obj = FindId(objectId);
            return obj != null && ModifyAttributes(obj, newAttributes, quiet);
        }

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj == null || obj.IsDeleted || newAttributes == null) return false;
            var old = obj.Attributes.Duplicate();
            obj.SetCommittedAttributes(newAttributes.Duplicate());
            _doc.OnModifyObjectAttributes(obj, old, obj.Attributes);
            return true;
        }

        /// <summary>Transforms the object (BeforeTransformObjects, then a replace or an add); returns the resulting object's id.</summary>
        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
        {
            var obj = FindId(objectId);
            if (obj == null) return Guid.Empty;
            _doc.OnBeforeTransformObjects(xform, new[] { obj }, !deleteOriginal);
            var geometry = obj.Geometry.Duplicate();
            if (!geometry.Transform(xform)) return Guid.Empty;
            if (deleteOriginal) return Replace(objectId, geometry) ? objectId : Guid.Empty;
            var attrs = obj.Attributes.Duplicate();
            attrs.ObjectId = Guid.Empty;
            return Add(geometry, attrs);
        }

        public bool Select(Guid objectId, bool select, bool syncHighlight)
        {
            var obj = FindId(objectId);
            return obj != null && obj.Select(select) != 0 == select;
        }

        public int UnselectAll()
        {
            var selected = Active().Where(o => o.IsSelected(false) != 0).ToArray();
            foreach (var o in selected) o.ClearSelectionQuietly();
            if (selected.Length > 0) _doc.OnDeselectAllObjects(selected.Length);
            return selected.Length;
        }

        public override IEnumerator<RhinoObject> GetEnumerator() => Active().GetEnumerator();

        private List<RhinoObject> Active()
        {
            lock (_gate) return _objects.Where(o => !o.IsDeleted).ToList();
        }
    }
}
