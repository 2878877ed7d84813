// Part of the stand-in for the Rhino host (RhinoCommon): the document and its events.
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public sealed class RhinoDoc
    {
        private static readonly object ActiveGate = new();
        private static RhinoDoc? _activeDoc;
        private static uint _nextSerial;
        private uint _nextUndoRecord;

        private RhinoDoc()
        {
            RuntimeSerialNumber = Interlocked.Increment(ref _nextSerial);
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Views = new ViewTable(this);
            Strings = new StringTable(this);
            Materials = new MaterialTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
        }

        /// <summary>The document Rhino works on; the host starts with one empty document.</summary>
        public static RhinoDoc ActiveDoc
        {
            get
            {
                lock (ActiveGate)
                {
                    return _activeDoc ??= new RhinoDoc();
                }
            }
            set
            {
                bool changed;
                lock (ActiveGate)
                {
                    changed = !ReferenceEquals(_activeDoc, value);
                    _activeDoc = value;
                }
                if (changed && value != null) ActiveDocumentChanged?.Invoke(null, new DocumentEventArgs(value));
            }
        }

        public uint RuntimeSerialNumber { get; }
        public string Name { get; internal set; } = "";
        public string Path { get; internal set; } = "";
        public bool Modified { get; set; }
        public bool IsReadOnly { get; internal set; }

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public ViewTable Views { get; }
        public StringTable Strings { get; }
        public MaterialTable Materials { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }

        /// <summary>
        /// Fixed starting values in this stub; in Rhino a new document takes its units and
        /// tolerance from the template used or from the file opened.
        /// </summary>
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Meters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;

        public EarthAnchorPoint EarthAnchorPoint { get; set; } = new EarthAnchorPoint();

        /// <summary>
        /// This stub only hands out increasing serial numbers and records nothing, so no undo step
        /// exists for changes made between BeginUndoRecord and EndUndoRecord, unlike Rhino;
        /// EndUndoRecord just checks that the number is nonzero and not beyond the last one issued.
        /// </summary>
        public uint BeginUndoRecord(string description) => ++_nextUndoRecord;
        public bool EndUndoRecord(uint undoRecordSerialNumber) => undoRecordSerialNumber != 0 && undoRecordSerialNumber <= _nextUndoRecord;

        // ---- events, raised by the document and by the host (see Rhino.Runtime.HostStandIn) ----
        public static event EventHandler<DocumentEventArgs>? NewDocument;
        public static event EventHandler<DocumentEventArgs>? CloseDocument;
        public static event EventHandler<DocumentEventArgs>? ActiveDocumentChanged;
        public static event EventHandler<DocumentOpenEventArgs>? BeginOpenDocument;
        public static event EventHandler<DocumentOpenEventArgs>? EndOpenDocument;
        public static event EventHandler<DocumentSaveEventArgs>? BeginSaveDocument;
        public static event EventHandler<DocumentSaveEventArgs>? EndSaveDocument;
        public static event EventHandler<RhinoObjectEventArgs>? AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs>? DeleteRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs>? UndeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs>? ReplaceRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs>? ModifyObjectAttributes;
        public static event EventHandler<RhinoTransformObjectsEventArgs>? BeforeTransformObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs>? SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs>? DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs>? DeselectAllObjects;

        internal void OnAddRhinoObject(RhinoObject obj) { Modified = true; AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(this, obj)); }
        internal void OnDeleteRhinoObject(RhinoObject obj) { Modified = true; DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(this, obj)); }
        internal void OnUndeleteRhinoObject(RhinoObject obj) { Modified = true; UndeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(this, obj)); }
        internal void OnReplaceRhinoObject(RhinoObject oldObj, RhinoObject newObj) { Modified = true; ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(this, oldObj, newObj)); }
        /// <summary>
        /// The old and new attributes are taken but dropped here; RhinoCommon's event arguments
        /// also carry them as OldAttributes and NewAttributes, which this stub's arguments lack.
        /// </summary>
        internal void OnModifyObjectAttributes(RhinoObject obj, ObjectAttributes oldAttributes, ObjectAttributes newAttributes)
        {
            Modified = true;
            ModifyObjectAttributes?.Invoke(this, new RhinoModifyObjectAttributesEventArgs(this, obj));
        }
        internal void OnBeforeTransformObjects(Rhino.Geometry.Transform xform, RhinoObject[] objects, bool copy)
            => BeforeTransformObjects?.Invoke(this, new RhinoTransformObjectsEventArgs(this, xform, objects, copy));
        internal void OnSelectObjects(RhinoObject[] objects, bool selected)
        {
            if (objects.Length == 0) return;
            var args = new RhinoObjectSelectionEventArgs(this, objects, selected);
            if (selected) SelectObjects?.Invoke(this, args);
            else DeselectObjects?.Invoke(this, args);
        }
        internal void OnDeselectAllObjects(int count) => DeselectAllObjects?.Invoke(this, new RhinoDeselectAllObjectsEventArgs(this, count));

        // ---- host side (used by Rhino.Runtime.HostStandIn) ----
        internal static RhinoDoc CreateNew()
        {
            var doc = new RhinoDoc();
            NewDocument?.Invoke(doc, new DocumentEventArgs(doc));
            return doc;
        }

        /// <summary>
        /// Merge is always false from this stub, whereas Rhino sets it true when a file is imported
        /// into the open document.
        /// </summary>
        internal void RaiseBeginOpen(string fileName) => BeginOpenDocument?.Invoke(this, new DocumentOpenEventArgs(this, fileName, false));
        internal void RaiseEndOpen(string fileName)
        {
            Path = fileName;
            Name = System.IO.Path.GetFileName(fileName);
            Modified = false;
            EndOpenDocument?.Invoke(this, new DocumentOpenEventArgs(this, fileName, false));
        }
        internal void RaiseBeginSave(string fileName) => BeginSaveDocument?.Invoke(this, new DocumentSaveEventArgs(this, fileName));
        internal void RaiseEndSave(string fileName)
        {
            Path = fileName;
            Name = System.IO.Path.GetFileName(fileName);
            Modified = false;
            EndSaveDocument?.Invoke(this, new DocumentSaveEventArgs(this, fileName));
        }
        internal void RaiseClose() => CloseDocument?.Invoke(this, new DocumentEventArgs(this));

        internal static void ClearActive(RhinoDoc doc)
        {
            lock (ActiveGate)
            {
                if (ReferenceEquals(_activeDoc, doc)) _activeDoc = null;
            }
        }
    }

    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
    }

    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        internal DocumentOpenEventArgs(RhinoDoc doc, string fileName, bool merge) : base(doc)
        {
            FileName = fileName; Merge = merge;
        }
        public string FileName { get; }
        public bool Merge { get; }
    }

    public class DocumentSaveEventArgs : DocumentEventArgs
    {
        internal DocumentSaveEventArgs(RhinoDoc doc, string fileName) : base(doc)
        {
            FileName = fileName;
        }
        public string FileName { get; }
    }
}

namespace Rhino.DocObjects
{
    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoDoc doc, RhinoObject obj) { Document = doc; TheObject = obj; }
        public RhinoDoc Document { get; }
        public Guid ObjectId => TheObject.Id;
        public RhinoObject TheObject { get; }
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoDoc doc, RhinoObject oldObj, RhinoObject newObj)
        {
            Document = doc; OldRhinoObject = oldObj; NewRhinoObject = newObj;
        }
        public RhinoDoc Document { get; }
        public Guid ObjectId => NewRhinoObject.Id;
        public RhinoObject OldRhinoObject { get; }
        public RhinoObject NewRhinoObject { get; }
    }

    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs(RhinoDoc doc, RhinoObject obj)
        {
            Document = doc; RhinoObject = obj;
        }
        public RhinoDoc Document { get; }
        public RhinoObject RhinoObject { get; }
    }

    public class RhinoTransformObjectsEventArgs : EventArgs
    {
        internal RhinoTransformObjectsEventArgs(RhinoDoc doc, Rhino.Geometry.Transform xform, RhinoObject[] objects, bool copy)
        {
            Document = doc; Transform = xform; Objects = objects; ObjectsWillBeCopied = copy;
        }
        public RhinoDoc Document { get; }
        public Rhino.Geometry.Transform Transform { get; }
        public RhinoObject[] Objects { get; }
        public int ObjectCount => Objects.Length;
        public bool ObjectsWillBeCopied { get; }
    }

    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        internal RhinoObjectSelectionEventArgs(RhinoDoc doc, RhinoObject[] objects, bool selected)
        {
            Document = doc; RhinoObjects = objects; Selected = selected;
        }
        public RhinoDoc Document { get; }
        public bool Selected { get; }
        public RhinoObject[] RhinoObjects { get; }
    }

    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        internal RhinoDeselectAllObjectsEventArgs(RhinoDoc doc, int count) { Document = doc; ObjectCount = count; }
        public RhinoDoc Document { get; }
        public int ObjectCount { get; }
    }
}
