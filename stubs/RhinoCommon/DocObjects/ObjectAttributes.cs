// Part of the stand-in for the Rhino host (RhinoCommon): object attributes with user strings.
using System.Collections.Specialized;
using System.Drawing;

namespace Rhino.DocObjects
{
    public class ObjectAttributes
    {
        private readonly Dictionary<string, string> _userStrings = new(StringComparer.Ordinal);
        private readonly List<string> _userStringOrder = new();

        public ObjectAttributes() { }

        public Guid ObjectId { get; set; }
        public string Name { get; set; } = "";
        public int LayerIndex { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;
        public int MaterialIndex { get; set; } = -1;
        public bool Visible { get; set; } = true;
        public ObjectMode Mode { get; set; } = ObjectMode.Normal;
        public Rhino.Collections.ArchivableDictionary UserDictionary { get; private set; } = new Rhino.Collections.ArchivableDictionary();

        /// <summary>True for geometry inside a block definition (the stand-in's documents hold no block definitions).</summary>
        public bool IsInstanceDefinitionObject { get; internal set; }

        public string? GetUserString(string key)
            => key != null && _userStrings.TryGetValue(key, out var v) ? v : null;

        /// <summary>Sets a user string; a null value deletes the key.</summary>
        public bool SetUserString(string key, string? value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (value == null)
            {
                if (_userStrings.Remove(key)) _userStringOrder.Remove(key);
                return true;
            }
            if (!_userStrings.ContainsKey(key)) _userStringOrder.Add(key);
            _userStrings[key] = value;
            return true;
        }

        public NameValueCollection GetUserStrings()
        {
            var nvc = new NameValueCollection();
            foreach (var k in _userStringOrder) nvc.Add(k, _userStrings[k]);
            return nvc;
        }

        /// <summary>
        /// IsInstanceDefinitionObject is not copied, unlike Rhino's Duplicate, which copies all
        /// attributes.
        /// </summary>
        public ObjectAttributes Duplicate()
        {
            var copy = new ObjectAttributes
            {
                ObjectId = ObjectId,
                Name = Name,
                LayerIndex = LayerIndex,
                ObjectColor = ObjectColor,
                ColorSource = ColorSource,
                MaterialIndex = MaterialIndex,
                Visible = Visible,
                Mode = Mode,
                UserDictionary = UserDictionary.Clone(),
            };
            foreach (var k in _userStringOrder) copy.SetUserString(k, _userStrings[k]);
            return copy;
        }

        /// <summary>True when both hold the same values (the stand-in's test for a real attribute change).</summary>
        internal bool SameAs(ObjectAttributes other)
        {
            if (other == null) return false;
            if (Name != other.Name || LayerIndex != other.LayerIndex || ObjectColor != other.ObjectColor ||
                ColorSource != other.ColorSource || MaterialIndex != other.MaterialIndex || Visible != other.Visible ||
                Mode != other.Mode || _userStrings.Count != other._userStrings.Count)
                return false;
            foreach (var kv in _userStrings)
            {
                if (!other._userStrings.TryGetValue(kv.Key, out var v) || v != kv.Value) return false;
            }
            return true;
        }
    }
}
