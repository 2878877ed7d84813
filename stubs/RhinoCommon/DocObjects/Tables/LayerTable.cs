// Part of the stand-in for the Rhino host (RhinoCommon): the document's layers.
using System.Collections;
using System.Drawing;

namespace Rhino.DocObjects.Tables
{
    public sealed class LayerTable : IEnumerable<Layer>
    {
        private readonly RhinoDoc _doc;
        private readonly object _gate = new();
        private readonly List<Layer> _layers = new();

        internal LayerTable(RhinoDoc doc)
        {
            _doc = doc;
            Add(new Layer { Name = "Default" });
        }

        public int Count { get { lock (_gate) return _layers.Count; } }
        /// <summary>
        /// Internal here, so callers cannot read or set it as Rhino allows.
        /// </summary>
        internal int CurrentLayerIndex { get; set; }

        public Layer this[int index]
        {
            get { lock (_gate) return _layers[index]; }
        }

        /// <summary>Adds a copy of the layer; returns its index, or -1 when the name is empty or already used under that parent.</summary>
        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrWhiteSpace(layer.Name)) return -1;
            lock (_gate)
            {
                if (_layers.Any(l => l.ParentLayerId == layer.ParentLayerId &&
                                     string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase)))
                    return -1;
                var added = new Layer
                {
                    Name = layer.Name,
                    ParentLayerId = layer.ParentLayerId,
                    Color = layer.Color,
                    IsVisible = layer.IsVisible,
                    Index = _layers.Count,
                    Table = this,
                };
                _layers.Add(added);
                return added.Index;
            }
        }

        public int Add(string layerName, Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });

        public Layer? FindIndex(int index)
        {
            lock (_gate) return index >= 0 && index < _layers.Count ? _layers[index] : null;
        }

        internal Layer? FindId(Guid id)
        {
            lock (_gate) return _layers.FirstOrDefault(l => l.Id == id);
        }

        /// <summary>The first layer of this name (case-insensitive), wherever it sits in the tree.</summary>
        public Layer? FindName(string layerName)
        {
            lock (_gate) return _layers.FirstOrDefault(l => string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Index of the layer with this full path ("Parent::Child"), or notFoundReturnValue.</summary>
        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            if (string.IsNullOrEmpty(layerPath)) return notFoundReturnValue;
            foreach (var l in Snapshot())
            {
                if (string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase)) return l.Index;
            }
            return notFoundReturnValue;
        }

        public IEnumerator<Layer> GetEnumerator() => Snapshot().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal Layer[] ChildrenOf(Guid parentId)
        {
            lock (_gate) return _layers.Where(l => l.ParentLayerId == parentId).ToArray();
        }

        private List<Layer> Snapshot()
        {
            lock (_gate) return _layers.ToList();
        }
    }
}
