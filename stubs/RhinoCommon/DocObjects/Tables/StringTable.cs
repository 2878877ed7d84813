// Part of the stand-in for the Rhino host (RhinoCommon): the document's user strings.
namespace Rhino.DocObjects.Tables
{
    public sealed class StringTable
    {
        private readonly RhinoDoc _doc;
        private readonly object _gate = new();
        private readonly List<KeyValuePair<string, string>> _entries = new();

        internal StringTable(RhinoDoc doc) { _doc = doc; }

        private static string Key(string section, string entry) => section + "\\" + entry;

        public string? GetValue(string key)
        {
            lock (_gate)
            {
                var i = _entries.FindIndex(e => e.Key == key);
                return i < 0 ? null : _entries[i].Value;
            }
        }

        public string? GetValue(string section, string entry) => GetValue(Key(section, entry));

        /// <summary>Sets the value (null deletes it); returns the previous value.</summary>
        public string? SetString(string key, string? value)
        {
            if (string.IsNullOrEmpty(key)) return null;
            string? previous;
            lock (_gate)
            {
                var i = _entries.FindIndex(e => e.Key == key);
                previous = i < 0 ? null : _entries[i].Value;
                if (value == null)
                {
                    if (i >= 0) _entries.RemoveAt(i);
                }
                else if (i < 0) _entries.Add(new KeyValuePair<string, string>(key, value));
                else _entries[i] = new KeyValuePair<string, string>(key, value);
            }
            _doc.Modified = true;
            return previous;
        }

        public string? SetString(string section, string entry, string? value) => SetString(Key(section, entry), value);

        public void Delete(string key) => SetString(key, null);
        public void Delete(string section, string entry) => SetString(Key(section, entry), null);
    }
}
