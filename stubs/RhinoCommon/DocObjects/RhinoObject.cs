// Part of the stand-in for the Rhino host (RhinoCommon): an object of the document.
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class RhinoObject
    {
        private ObjectAttributes _attributes;
        private ObjectAttributes _committed;
        private int _selection;

        internal RhinoObject(RhinoDoc doc, Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc;
            Id = id;
            Geometry = geometry;
            _attributes = attributes;
            _attributes.ObjectId = id;
            _committed = attributes.Duplicate();
        }

        public RhinoDoc Document { get; }
        public Guid Id { get; }
        public GeometryBase Geometry { get; internal set; }

        public ObjectAttributes Attributes
        {
            get => _attributes;
            set
            {
                _attributes = value ?? new ObjectAttributes();
                _attributes.ObjectId = Id;
            }
        }

        public string Name
        {
            get => _attributes.Name;
            set => _attributes.Name = value;
        }

        public ObjectType ObjectType => Geometry?.ObjectType ?? ObjectType.None;

        public bool IsDeleted { get; internal set; }
        public bool IsHidden => _attributes.Mode == ObjectMode.Hidden;
        public bool IsLocked => _attributes.Mode == ObjectMode.Locked;
        public bool Visible => _attributes.Visible && !IsHidden && !IsDeleted;

        /// <summary>0 = not selected, 1 = selected, 2 = selected persistently (objects have no sub-objects here).</summary>
        public int IsSelected(bool checkSubObjects) => IsDeleted ? 0 : _selection;

        /// <summary>Selects or unselects the object; hidden and locked objects cannot be selected. Returns 1 when selected, else 0.</summary>
        public int Select(bool on)
        {
            if (IsDeleted) return 0;
            if (on && (IsHidden || IsLocked)) return 0;
            var was = _selection;
            _selection = on ? 2 : 0;
            if ((was != 0) != on) Document.OnSelectObjects(new[] { this }, on);
            return on ? 1 : 0;
        }

        internal void ClearSelectionQuietly() => _selection = 0;

        /// <summary>Makes changes made to Attributes part of the document (raises ModifyObjectAttributes when something changed).</summary>
        public bool CommitChanges()
        {
            if (IsDeleted) return false;
            if (_attributes.SameAs(_committed)) return true;
            var old = _committed;
            _committed = _attributes.Duplicate();
            Document.OnModifyObjectAttributes(this, old, _attributes);
            return true;
        }

        internal void SetCommittedAttributes(ObjectAttributes attributes)
        {
            _attributes = attributes;
            _attributes.ObjectId = Id;
            _committed = attributes.Duplicate();
        }

        // ---- render meshes: made from the geometry when first asked for, as a shaded view would ----
        private Mesh[]? _renderMeshes;

        public bool IsMeshable(MeshType meshType) => Geometry is Mesh or Brep or Surface;

        /// <summary>The object's meshes: a mesh object's own mesh; for breps, extrusions and surfaces their render meshes.</summary>
        public Mesh[] GetMeshes(MeshType meshType)
        {
            if (Geometry is Mesh mesh) return new[] { mesh };
            if (_renderMeshes == null && IsMeshable(meshType)) CreateMeshes(meshType, MeshingParameters.Default, false);
            return _renderMeshes ?? Array.Empty<Mesh>();
        }

        /// <summary>(Re)makes the render meshes with these parameters; returns how many there are.</summary>
        public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters)
        {
            _renderMeshes = Geometry switch
            {
                Brep brep => Mesh.CreateFromBrep(brep, parameters),
                Extrusion extrusion => extrusion.ToBrep() is Brep b ? Mesh.CreateFromBrep(b, parameters) : null,
                Surface surface => Mesh.CreateFromSurface(surface, parameters) is Mesh m ? new[] { m } : null,
                _ => null,
            };
            return _renderMeshes?.Length ?? 0;
        }

        public string ShortDescription(bool plural) => ObjectTypeName(ObjectType, plural);

        public override string ToString() => $"{ShortDescription(false)} {Id}";

        private static string ObjectTypeName(ObjectType type, bool plural)
        {
            var name = type switch
            {
                ObjectType.Point => "point",
                ObjectType.PointSet => "point cloud",
                ObjectType.Curve => "curve",
                ObjectType.Surface => "surface",
                ObjectType.Brep => "polysurface",
                ObjectType.Extrusion => "extrusion",
                ObjectType.Mesh => "mesh",
                ObjectType.TextDot => "text dot",
                ObjectType.InstanceReference => "block instance",
                _ => "object",
            };
            return plural ? name + "s" : name;
        }
    }
}
