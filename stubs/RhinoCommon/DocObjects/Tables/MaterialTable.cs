// Part of the stand-in for the Rhino host (RhinoCommon): the document's materials and block definitions.

namespace Rhino.DocObjects.Tables
{
    public sealed class MaterialTable
    {
        /// <summary>
        /// Nothing fills this list, so every index gives the default material, while Rhino's table
        /// holds the document's materials.
        /// </summary>
        private readonly List<Material> _materials = new();

        internal MaterialTable(RhinoDoc doc) { }

        /// <summary>The material at this index; an index out of range gives the default material (as Rhino does).</summary>
        public Material this[int index] => index >= 0 && index < _materials.Count ? _materials[index] : Material.DefaultMaterial;
    }

    public sealed class InstanceDefinitionTable
    {
        /// <summary>
        /// Nothing fills this list, so FindId always gives null, while Rhino's table holds the
        /// document's block definitions.
        /// </summary>
        private readonly List<InstanceDefinition> _definitions = new();

        internal InstanceDefinitionTable(RhinoDoc doc) { }

        public InstanceDefinition? FindId(Guid id) => _definitions.FirstOrDefault(d => d.Id == id && !d.IsDeleted);
    }
}

namespace Rhino.DocObjects
{
    public class Material
    {
        internal static readonly Material DefaultMaterial = new() { Name = "Default", Index = -1 };

        public Material() { }

        public int Index { get; internal set; } = -1;
        public string Name { get; set; } = "";
    }

    public class InstanceDefinition
    {
        private readonly List<RhinoObject> _objects = new();

        internal InstanceDefinition(Guid id, string name) { Id = id; Name = name; }

        public Guid Id { get; }
        public string Name { get; }
        public bool IsDeleted { get; internal set; }
        public RhinoObject[] GetObjects() => _objects.ToArray();
    }

    /// <summary>The document's place on earth (Rhino's Location in the render settings).</summary>
    public class EarthAnchorPoint
    {
        public EarthAnchorPoint() { }

        public double EarthLocationLatitude { get; set; } = double.NaN;
        public double EarthLocationLongitude { get; set; } = double.NaN;
        public string EarthLocationName { get; set; } = "";

        /// <summary>True once a valid latitude and longitude have been set.</summary>
        public bool EarthLocationIsSet()
            => EarthLocationLatitude >= -90.0 && EarthLocationLatitude <= 90.0 &&
               EarthLocationLongitude >= -180.0 && EarthLocationLongitude <= 180.0;
    }

    public class ObjectEnumeratorSettings
    {
        public ObjectEnumeratorSettings() { }

        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public bool ActiveObjects { get; set; } = true;
        public bool IncludeLights { get; set; }
        public bool IncludeGrips { get; set; }
        public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;

        /// <summary>
        /// IncludeLights and IncludeGrips are ignored here, while Rhino skips lights and grips
        /// unless they are set.
        /// </summary>
        internal bool Accepts(RhinoObject o)
        {
            if (!ActiveObjects) return false;
            if ((o.ObjectType & ObjectTypeFilter) == 0) return false;
            if (o.IsHidden && !HiddenObjects) return false;
            if (o.IsLocked && !LockedObjects) return false;
            if (!o.IsHidden && !o.IsLocked && !NormalObjects) return false;
            return true;
        }
    }
}
