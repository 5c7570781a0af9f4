// Stand-in for the AutoCAD .NET API, namespace Autodesk.AutoCAD.DatabaseServices (not the real library):
// the in-memory drawing database with its symbol tables, named objects dictionary, header values and events.
// No DWG or DXF reading or writing.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
    public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);

    public class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(DBObject dbObject) { DBObject = dbObject; }
        public DBObject DBObject { get; }
    }

    public class ObjectErasedEventArgs : ObjectEventArgs
    {
        public ObjectErasedEventArgs(DBObject dbObject, bool erased) : base(dbObject) { Erased = erased; }
        public bool Erased { get; }
    }

    public class Database : RXObject
    {
        readonly Dictionary<long, ObjectSlot> _slots = new Dictionary<long, ObjectSlot>();
        long _nextHandle = 1;
        ObjectId _textstyle, _dimstyle, _clayer;

        public Database() : this(true, true) { }

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            FingerprintGuid = Guid.NewGuid().ToString("B").ToUpperInvariant();
            BuildTables();
        }

        void BuildTables()
        {
            BlockTableId = AddInternal(new BlockTable(), ObjectId.Null);
            LayerTableId = AddInternal(new LayerTable(), ObjectId.Null);
            TextStyleTableId = AddInternal(new TextStyleTable(), ObjectId.Null);
            LinetypeTableId = AddInternal(new LinetypeTable(), ObjectId.Null);
            ViewTableId = AddInternal(new ViewTable(), ObjectId.Null);
            UcsTableId = AddInternal(new UcsTable(), ObjectId.Null);
            ViewportTableId = AddInternal(new ViewportTable(), ObjectId.Null);
            RegAppTableId = AddInternal(new RegAppTable(), ObjectId.Null);
            DimStyleTableId = AddInternal(new DimStyleTable(), ObjectId.Null);
            NamedObjectsDictionaryId = AddInternal(new DBDictionary(), ObjectId.Null);

            var nod = (DBDictionary)NamedObjectsDictionaryId.Slot.Object;
            LayoutDictionaryId = nod.SetAtInternal("ACAD_LAYOUT", new DBDictionary());
            nod.SetAtInternal("ACAD_GROUP", new DBDictionary());
            MaterialDictionaryId = nod.SetAtInternal("ACAD_MATERIAL", new DBDictionary());
            nod.SetAtInternal("ACAD_PLOTSTYLENAME", new DBDictionary());
            nod.SetAtInternal("ACAD_SCALELIST", new DBDictionary());

            var linetypes = (SymbolTable)LinetypeTableId.Slot.Object;
            ByBlockLinetype = linetypes.AddInternal(new LinetypeTableRecord { Name = "ByBlock" });
            ByLayerLinetype = linetypes.AddInternal(new LinetypeTableRecord { Name = "ByLayer" });
            ContinuousLinetype = linetypes.AddInternal(new LinetypeTableRecord { Name = "Continuous", Comments = "Solid line" });

            var layers = (SymbolTable)LayerTableId.Slot.Object;
            LayerZero = layers.AddInternal(new LayerTableRecord { Name = "0", LinetypeObjectId = ContinuousLinetype });
            _clayer = LayerZero;

            var styles = (SymbolTable)TextStyleTableId.Slot.Object;
            _textstyle = styles.AddInternal(new TextStyleTableRecord { Name = "Standard", FileName = "txt" });
            var dimstyles = (SymbolTable)DimStyleTableId.Slot.Object;
            _dimstyle = dimstyles.AddInternal(new DimStyleTableRecord { Name = "Standard", Dimtxsty = _textstyle });
            ((SymbolTable)RegAppTableId.Slot.Object).AddInternal(new RegAppTableRecord { Name = "ACAD" });
            ((SymbolTable)ViewportTableId.Slot.Object).AddInternal(new ViewportTableRecord { Name = "*Active" });

            var blocks = (SymbolTable)BlockTableId.Slot.Object;
            var model = blocks.AddInternal(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            var paper = blocks.AddInternal(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            var layouts = (DBDictionary)LayoutDictionaryId.Slot.Object;
            var modelLayout = new Layout { LayoutName = "Model", TabOrder = 0, ModelType = true };
            var paperLayout = new Layout { LayoutName = "Layout1", TabOrder = 1 };
            modelLayout.BlockTableRecordId = model;
            paperLayout.BlockTableRecordId = paper;
            ((BlockTableRecord)model.Slot.Object).LayoutId = layouts.SetAtInternal("Model", modelLayout);
            ((BlockTableRecord)paper.Slot.Object).LayoutId = layouts.SetAtInternal("Layout1", paperLayout);
            CurrentLayoutName = "Model";
        }

        // ---- object bookkeeping -------------------------------------------------------------

        /// <summary>Gives an object an id and handle in this database and makes <paramref name="owner"/> its owner.</summary>
        internal ObjectId AddInternal(DBObject obj, ObjectId owner)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            if (!obj.ObjectId.IsNull)
            {
                if (obj.ObjectId.Database == this && !obj.ObjectId.Slot.Removed) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The object is already in the database.");
                throw new Runtime.Exception(ErrorStatus.WrongDatabase);
            }
            var slot = new ObjectSlot(this, new Handle(_nextHandle++), obj);
            _slots[slot.Handle.Value] = slot;
            obj.Attach(slot, owner);
            TransactionManager.Created(slot);
            obj.OnAppended(this);
            ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
            return new ObjectId(slot);
        }

        /// <summary>Takes an object out again (its creating transaction was aborted).</summary>
        internal void Unappend(ObjectSlot slot)
        {
            var obj = slot.Object;
            slot.Removed = true;
            _slots.Remove(slot.Handle.Value);
            if (obj != null)
            {
                ObjectUnappended?.Invoke(this, new ObjectEventArgs(obj));
                obj.Detach();
            }
        }

        internal IEnumerable<ObjectSlot> Slots => _slots.Values.Where(s => !s.Removed);

        internal void RaiseModified(DBObject obj) => ObjectModified?.Invoke(this, new ObjectEventArgs(obj));
        internal void RaiseOpenedForModify(DBObject obj) => ObjectOpenedForModify?.Invoke(this, new ObjectEventArgs(obj));
        internal void RaiseErased(DBObject obj, bool erased) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(obj, erased));
        internal void RaiseReappended(DBObject obj) => ObjectReappended?.Invoke(this, new ObjectEventArgs(obj));

        internal T Get<T>(ObjectId id) where T : DBObject => (T)id.Slot?.Object;

        internal BlockTable BlockTable => Get<BlockTable>(BlockTableId);
        internal LayerTable LayerTable => Get<LayerTable>(LayerTableId);

        // ---- events ---------------------------------------------------------------------------

        public event ObjectEventHandler ObjectAppended;
        public event ObjectEventHandler ObjectModified;
        public event ObjectErasedEventHandler ObjectErased;
        public event ObjectEventHandler ObjectOpenedForModify;
        public event ObjectEventHandler ObjectUnappended;
        public event ObjectEventHandler ObjectReappended;
        public event EventHandler DatabaseToBeDestroyed;

        protected override void DeleteUnmanagedObject() => DatabaseToBeDestroyed?.Invoke(this, EventArgs.Empty);

        // ---- tables and dictionaries ---------------------------------------------------------

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; private set; }
        public ObjectId LayerTableId { get; private set; }
        public ObjectId TextStyleTableId { get; private set; }
        public ObjectId LinetypeTableId { get; private set; }
        public ObjectId ViewTableId { get; private set; }
        public ObjectId UcsTableId { get; private set; }
        public ObjectId ViewportTableId { get; private set; }
        public ObjectId RegAppTableId { get; private set; }
        public ObjectId DimStyleTableId { get; private set; }
        public ObjectId NamedObjectsDictionaryId { get; private set; }
        public ObjectId LayoutDictionaryId { get; private set; }
        public ObjectId MaterialDictionaryId { get; private set; }
        public ObjectId ByBlockLinetype { get; private set; }
        public ObjectId ByLayerLinetype { get; private set; }
        public ObjectId ContinuousLinetype { get; private set; }
        public ObjectId LayerZero { get; private set; }

        // ---- header values -------------------------------------------------------------------

        public ObjectId Clayer { get => _clayer; set => _clayer = value; }
        public ObjectId Textstyle { get => _textstyle; set => _textstyle = value; }
        public ObjectId Dimstyle { get => _dimstyle; set => _dimstyle = value; }
        public double Dimscale { get; set; } = 1;
        public UnitsValue Insunits { get; set; } = UnitsValue.Millimeters;
        public Point3d Insbase { get; set; } = Point3d.Origin;
        public int Lunits { get; set; } = 2;
        public int Luprec { get; set; } = 4;
        public int Auprec { get; set; }
        public bool Measurement { get; set; } = true;
        public double Elevation { get; set; }
        public double Thickness { get; set; }
        public string Filename { get; internal set; } = "";
        public string FingerprintGuid { get; set; }
        public bool UndoRecording { get; private set; } = true;
        internal string CurrentLayoutName { get; set; }

        public void DisableUndoRecording(bool disable) => UndoRecording = !disable;

        /// <summary>Model space while TILEMODE is on, else paper space.</summary>
        public bool TileMode
        {
            get => CurrentLayoutName == "Model";
            set => CurrentLayoutName = value ? "Model" : PaperLayoutName();
        }

        string PaperLayoutName()
        {
            var layouts = Get<DBDictionary>(LayoutDictionaryId);
            foreach (var entry in layouts.Entries())
                if (entry.Value.Slot?.Object is Layout l && !l.ModelType) return l.LayoutName;
            return "Layout1";
        }

        public ObjectId CurrentSpaceId
        {
            get
            {
                var layouts = Get<DBDictionary>(LayoutDictionaryId);
                if (layouts.TryGet(CurrentLayoutName, out var id) && id.Slot?.Object is Layout layout) return layout.BlockTableRecordId;
                return BlockTable[BlockTableRecord.ModelSpace];
            }
        }

        // ---- lookups -------------------------------------------------------------------------

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (_slots.TryGetValue(objHandle.Value, out var slot) && !slot.Removed) return new ObjectId(slot);
            if (createIfNotFound) throw new NotSupportedException("Creating ids for unknown handles is not in the stand-in.");
            throw new Runtime.Exception(ErrorStatus.KeyNotFound, "No object has handle " + objHandle + ".");
        }

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            if (_slots.TryGetValue(handle.Value, out var slot) && !slot.Removed)
            {
                id = new ObjectId(slot);
                return true;
            }
            id = ObjectId.Null;
            return false;
        }

        public DimStyleTableRecord GetDimstyleData()
        {
            var current = Get<DimStyleTableRecord>(_dimstyle);
            var copy = new DimStyleTableRecord();
            if (current != null) copy.CopyFrom(current);
            return copy;
        }

        public void SetDimstyleData(DimStyleTableRecord record) => Get<DimStyleTableRecord>(_dimstyle)?.CopyFrom(record);

        /// <summary>Removes from <paramref name="ids"/> every object that something in the database still refers to.</summary>
        public void Purge(ObjectIdCollection ids)
        {
            var referenced = References.ReferencedIds(this);
            for (int i = ids.Count - 1; i >= 0; i--)
            {
                var id = ids[i];
                if (referenced.Contains(id) || IsBuiltIn(id)) ids.RemoveAt(i);
            }
        }

        public void Purge(ObjectIdGraph graph) => throw new NotSupportedException("Purge by graph is not in the stand-in.");

        bool IsBuiltIn(ObjectId id) =>
            id == LayerZero || id == ContinuousLinetype || id == ByBlockLinetype || id == ByLayerLinetype ||
            id == _textstyle || id == _dimstyle || id == _clayer ||
            id.Slot?.Object is BlockTableRecord b && b.IsLayout;

        public void DeepCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, bool deferXlation) =>
            ObjectCloner.DeepClone(this, identifiers, id, mapping);

        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation) =>
            ObjectCloner.WblockClone(this, identifiers, id, mapping, cloning);

        public XrefGraph GetHostDwgXrefGraph(bool includeGhosts) => new XrefGraph(this);

        // ---- file and external reference operations (not in the stand-in) -------------------

        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password) =>
            throw new NotSupportedException("Reading DWG files is not in the stand-in.");
        public void ReadDwgFile(string fileName, System.IO.FileShare shareMode, bool allowCPConversion, string password) =>
            throw new NotSupportedException("Reading DWG files is not in the stand-in.");
        public void DxfOut(string fileName, int precision, DwgVersion dwgVersion) => throw new NotSupportedException("Writing DXF files is not in the stand-in.");
        public void DxfIn(string fileName, string logFilename) => throw new NotSupportedException("Reading DXF files is not in the stand-in.");
        public void CloseInput(bool closeFile) { }
        public void DetachXref(ObjectId xrefId) => throw new NotSupportedException("External references are not in the stand-in.");
        public void ReloadXrefs(ObjectIdCollection xrefIds) => throw new NotSupportedException("External references are not in the stand-in.");
        public void UnloadXrefs(ObjectIdCollection xrefIds) => throw new NotSupportedException("External references are not in the stand-in.");
    }

    /// <summary>Placeholder of the purge graph type.</summary>
    public sealed class ObjectIdGraph : RXObject { }

    public sealed class XrefGraphNode : RXObject
    {
        internal XrefGraphNode(Database database, ObjectId blockId, bool nested)
        {
            Database = database;
            BlockTableRecordId = blockId;
            IsNested = nested;
        }

        public Database Database { get; }
        public ObjectId BlockTableRecordId { get; }
        public bool IsNested { get; }
        public string Name => BlockTableRecordId.Slot?.Object is BlockTableRecord b ? b.Name : Database.Filename;
        public XrefStatus XrefStatus => XrefStatus.NotAnXref;
    }

    /// <summary>The host drawing's external reference graph; the stand-in has no external references, only the host node.</summary>
    public sealed class XrefGraph : RXObject
    {
        readonly List<XrefGraphNode> _nodes = new List<XrefGraphNode>();

        internal XrefGraph(Database database)
        {
            _nodes.Add(new XrefGraphNode(database, ObjectId.Null, false));
        }

        public int NumNodes => _nodes.Count;
        public XrefGraphNode GetXrefNode(int index) => _nodes[index];
        public bool IsEmpty => _nodes.Count <= 1;
    }
}
