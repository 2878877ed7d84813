// Part of the stand-in for the Rhino host (RhinoCommon): the keyed dictionary kept on objects and documents.
namespace Rhino.Collections
{
    /// <summary>A dictionary of named values.</summary>
    public class ArchivableDictionary
    {
        readonly Dictionary<string, object> _items = new Dictionary<string, object>();

        public int Count => _items.Count;
        public ICollection<string> Keys => _items.Keys;

        public ArchivableDictionary Clone()
        {
            var d = new ArchivableDictionary();
            foreach (var kv in _items) d._items[kv.Key] = kv.Value;
            return d;
        }

        public bool TryGetString(string key, out string value)
        {
            if (key != null && _items.TryGetValue(key, out var o) && o is string s) { value = s; return true; }
            value = null;
            return false;
        }
    }
}
