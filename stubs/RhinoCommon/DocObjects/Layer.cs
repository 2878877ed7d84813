// Part of the stand-in for the Rhino host (RhinoCommon): a document layer.
using System.Drawing;

namespace Rhino.DocObjects
{
    public class Layer
    {
        public Layer() { }

        internal Tables.LayerTable? Table { get; set; }

        public Guid Id { get; internal set; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public string Name { get; set; } = "";
        public Guid ParentLayerId { get; set; } = Guid.Empty;
        public Color Color { get; set; } = Color.Black;
        public bool IsVisible { get; set; } = true;

        /// <summary>Name with its parents' names, separated by "::".</summary>
        internal string FullPath
        {
            get
            {
                var parent = ParentLayerId == Guid.Empty ? null : Table?.FindId(ParentLayerId);
                return parent == null ? Name : parent.FullPath + "::" + Name;
            }
        }

        public Layer[] GetChildren()
            => Table == null ? Array.Empty<Layer>() : Table.ChildrenOf(Id);

        public override string ToString() => Name;
    }
}
