// Stand-in for the AutoCAD .NET API, namespace Autodesk.AutoCAD.DatabaseServices (not the real library):
// symbol tables and their records (blocks, layers, text styles, dimension styles, linetypes, views, regapps).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A table of named records; names compare without case. Enumeration skips erased records.</summary>
    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        [Owns] List<ObjectId> _records = new List<ObjectId>();

        protected SymbolTable() { }

        public ObjectId Add(SymbolTableRecord value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (Slot == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            if (string.IsNullOrEmpty(value.Name)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "A record needs a name.");
            if (Has(value.Name)) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, "The name " + value.Name + " is taken.");
            Touch();
            var id = Database.AddInternal(value, ObjectId);
            _records.Add(id);
            return id;
        }

        internal ObjectId AddInternal(SymbolTableRecord value)
        {
            var id = Database.AddInternal(value, ObjectId);
            _records.Add(id);
            return id;
        }

        IEnumerable<ObjectId> Live => _records.Where(id => id.IsValid && !id.IsErased);

        internal ObjectId Find(string key)
        {
            foreach (var id in Live)
                if (id.Slot.Object is SymbolTableRecord r && string.Equals(r.Name, key, StringComparison.OrdinalIgnoreCase)) return id;
            return ObjectId.Null;
        }

        public bool Has(string key) => !Find(key).IsNull;
        public bool Has(ObjectId id) => Live.Contains(id);

        public ObjectId this[string key]
        {
            get
            {
                var id = Find(key);
                return id.IsNull ? throw new Runtime.Exception(ErrorStatus.KeyNotFound, "No record named " + key + ".") : id;
            }
        }

        public IEnumerator<ObjectId> GetEnumerator() => Live.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { public void GenerateUsageData() { } }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class LinetypeTable : SymbolTable { }
    public sealed class ViewTable : SymbolTable { }
    public sealed class UcsTable : SymbolTable { }
    public sealed class ViewportTable : SymbolTable { }
    public sealed class RegAppTable : SymbolTable { }
    public sealed class DimStyleTable : SymbolTable { }

    public abstract class SymbolTableRecord : DBObject
    {
        string _name = "";

        protected SymbolTableRecord() { }

        public string Name { get => _name; set { Touch(); _name = value ?? ""; } }
        /// <summary>Records brought in by an external reference carry "xref|name".</summary>
        public bool IsDependent => _name.IndexOf('|') > 0;
    }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        Color _color = Color.FromColorIndex(ColorMethod.ByAci, 7);
        bool _off, _frozen, _locked, _hidden, _plottable = true;
        ObjectId _linetype, _material, _plotStyle;
        LineWeight _lineWeight = LineWeight.ByLineWeightDefault;
        string _description = "";
        Transparency _transparency = new Transparency((byte)255);

        public Color Color { get => _color; set { Touch(); _color = value; } }
        public bool IsOff { get => _off; set { Touch(); _off = value; } }
        public bool IsFrozen { get => _frozen; set { Touch(); _frozen = value; } }
        public bool IsLocked { get => _locked; set { Touch(); _locked = value; } }
        public bool IsPlottable { get => _plottable; set { Touch(); _plottable = value; } }
        public ObjectId LinetypeObjectId { get => _linetype; set { Touch(); _linetype = value; } }
        public ObjectId MaterialId { get => _material; set { Touch(); _material = value; } }
        public ObjectId PlotStyleNameId { get => _plotStyle; set { Touch(); _plotStyle = value; } }
        public LineWeight LineWeight { get => _lineWeight; set { Touch(); _lineWeight = value; } }
        public string Description { get => _description; set { Touch(); _description = value ?? ""; } }
        public Transparency Transparency { get => _transparency; set { Touch(); _transparency = value; } }

        internal override void OnAppended(Database database)
        {
            if (_linetype.IsNull) _linetype = database.ContinuousLinetype;
        }
    }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        string _fileName = "", _bigFontFileName = "";
        FontDescriptor _font = new FontDescriptor("", false, false, 0, 0);
        int _flagBits;
        bool _isShapeFile, _isVertical;
        double _obliquingAngle, _priorSize = 2.5, _textSize, _xScale = 1;

        /// <summary>A text style can be annotative, so it is not annotative (False) until set.</summary>
        public TextStyleTableRecord() { Annotative = AnnotativeStates.False; }

        public string FileName { get => _fileName; set { Touch(); _fileName = value ?? ""; } }
        public string BigFontFileName { get => _bigFontFileName; set { Touch(); _bigFontFileName = value ?? ""; } }
        public FontDescriptor Font { get => _font; set { Touch(); _font = value; } }
        /// <summary>Bit 2 backward, bit 4 upside down (DXF 71).</summary>
        public byte FlagBits { get => (byte)_flagBits; set { Touch(); _flagBits = value; } }
        public bool IsShapeFile { get => _isShapeFile; set { Touch(); _isShapeFile = value; } }
        public bool IsVertical { get => _isVertical; set { Touch(); _isVertical = value; } }
        public double ObliquingAngle { get => _obliquingAngle; set { Touch(); _obliquingAngle = value; } }
        public double PriorSize { get => _priorSize; set { Touch(); _priorSize = value; } }
        public double TextSize { get => _textSize; set { Touch(); _textSize = value; } }
        public double XScale { get => _xScale; set { Touch(); _xScale = value; } }
    }

    public sealed class LinetypeTableRecord : SymbolTableRecord
    {
        string _comments = "";
        List<double> _dashes = new List<double>();
        List<ObjectId> _shapeStyles = new List<ObjectId>();
        double _patternLength;
        bool _scaledToFit;

        public string Comments { get => _comments; set { Touch(); _comments = value ?? ""; } }
        public int NumDashes
        {
            get => _dashes.Count;
            set
            {
                Touch();
                while (_dashes.Count < value) { _dashes.Add(0); _shapeStyles.Add(ObjectId.Null); }
                while (_dashes.Count > value) { _dashes.RemoveAt(_dashes.Count - 1); _shapeStyles.RemoveAt(_shapeStyles.Count - 1); }
            }
        }
        public double DashLengthAt(int index) => _dashes[index];
        public ObjectId ShapeStyleAt(int index) => _shapeStyles[index];
        public void SetShapeStyleAt(int index, ObjectId id) { Touch(); _shapeStyles[index] = id; }
    }

    public sealed class RegAppTableRecord : SymbolTableRecord { }

    public sealed class UcsTableRecord : SymbolTableRecord
    {
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; } = Vector3d.XAxis;
        public Vector3d YAxis { get; set; } = Vector3d.YAxis;
    }

    public abstract class AbstractViewTableRecord : SymbolTableRecord
    {
        Point2d _center;
        double _height = 1, _width = 1, _lensLength = 50, _viewTwist, _frontClip, _backClip;
        Point3d _target;
        Vector3d _direction = Vector3d.ZAxis;
        bool _perspective, _frontClipOn, _backClipOn, _frontClipAtEye = true;

        public Point2d CenterPoint { get => _center; set { Touch(); _center = value; } }
        public double Height { get => _height; set { Touch(); _height = value; } }
        public double Width { get => _width; set { Touch(); _width = value; } }
        public double LensLength { get => _lensLength; set { Touch(); _lensLength = value; } }
        public double ViewTwist { get => _viewTwist; set { Touch(); _viewTwist = value; } }
        public Point3d Target { get => _target; set { Touch(); _target = value; } }
        public Vector3d ViewDirection { get => _direction; set { Touch(); _direction = value; } }
        public bool PerspectiveEnabled { get => _perspective; set { Touch(); _perspective = value; } }
        public bool FrontClipEnabled { get => _frontClipOn; set { Touch(); _frontClipOn = value; } }
        public bool BackClipEnabled { get => _backClipOn; set { Touch(); _backClipOn = value; } }
        public bool FrontClipAtEye { get => _frontClipAtEye; set { Touch(); _frontClipAtEye = value; } }
        public double FrontClipDistance { get => _frontClip; set { Touch(); _frontClip = value; } }
        public double BackClipDistance { get => _backClip; set { Touch(); _backClip = value; } }
    }

    public sealed class ViewTableRecord : AbstractViewTableRecord
    {
    }

    public sealed class ViewportTableRecord : AbstractViewTableRecord { }

    /// <summary>A block definition: an ordered list of owned entities plus its origin and flags.</summary>
    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";

        [Owns] List<ObjectId> _entities = new List<ObjectId>();
        [Owns] ObjectId _blockBegin, _blockEnd;
        ObjectId _layout;
        Point3d _origin;
        string _comments = "", _pathName = "";
        UnitsValue _units = UnitsValue.Undefined;
        BlockScaling _scaling = BlockScaling.Any;
        bool _explodable = true;

        public ObjectId AppendEntity(Entity entity)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            if (Slot == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            Touch();
            var id = Database.AddInternal(entity, ObjectId);
            _entities.Add(id);
            return id;
        }

        internal void RemoveEntity(ObjectId id) { Touch(); _entities.Remove(id); }

        internal override void OnAppended(Database database)
        {
            _blockBegin = database.AddInternal(new BlockBegin(), ObjectId);
            _blockEnd = database.AddInternal(new BlockEnd(), ObjectId);
        }

        IEnumerable<ObjectId> Live => _entities.Where(id => id.IsValid && !id.IsErased);

        public IEnumerator<ObjectId> GetEnumerator() => Live.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public ObjectId BlockBeginId => _blockBegin;
        public ObjectId BlockEndId => _blockEnd;

        /// <summary>The draw order table, kept in the extension dictionary under ACAD_SORTENTS; created on first use.</summary>
        public ObjectId DrawOrderTableId
        {
            get
            {
                if (Slot == null) return ObjectId.Null;
                CreateExtensionDictionary();
                var dictionary = (DBDictionary)ExtensionDictionary.Slot.Object;
                if (dictionary.TryGet("ACAD_SORTENTS", out var id)) return id;
                return dictionary.SetAt("ACAD_SORTENTS", new DrawOrderTable { BlockId = ObjectId });
            }
        }

        internal IReadOnlyList<ObjectId> EntityOrder => Live.ToList();

        public Point3d Origin { get => _origin; set { Touch(); _origin = value; } }
        public string Comments { get => _comments; set { Touch(); _comments = value ?? ""; } }
        public string PathName { get => _pathName; set { Touch(); _pathName = value ?? ""; } }
        public UnitsValue Units { get => _units; set { Touch(); _units = value; } }
        public BlockScaling BlockScaling { get => _scaling; set { Touch(); _scaling = value; } }
        public bool Explodable { get => _explodable; set { Touch(); _explodable = value; } }
        public ObjectId LayoutId { get => _layout; set { Touch(); _layout = value; } }

        public bool IsLayout => string.Equals(Name, ModelSpace, StringComparison.OrdinalIgnoreCase) ||
                                Name.StartsWith(PaperSpace, StringComparison.OrdinalIgnoreCase);
        /// <summary>Anonymous blocks have names starting with '*' (other than the layout blocks).</summary>
        public bool IsAnonymous => Name.StartsWith("*", StringComparison.Ordinal) && !IsLayout;
        public bool IsDynamicBlock => false;
        public bool IsFromExternalReference => false;
        public bool IsFromOverlayReference => false;
        public bool IsUnloaded => false;
        public XrefStatus XrefStatus => XrefStatus.NotAnXref;
        public Database GetXrefDatabase(bool includeUnresolved) => null;

        public bool HasAttributeDefinitions => Live.Any(id => id.Slot.Object is AttributeDefinition);
        public bool HasPreviewIcon => false;
        public System.Drawing.Bitmap PreviewIcon { get => null; set { } }

        /// <summary>The block references whose definition this is.</summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            var ids = new ObjectIdCollection();
            if (Slot == null) return ids;
            var self = ObjectId;
            foreach (var slot in Database.Slots)
                if (!slot.Erased && slot.Object is BlockReference r && r.BlockTableRecord == self) ids.Add(new ObjectId(slot));
            return ids;
        }

        internal override void AfterClone()
        {
            _entities = new List<ObjectId>();
            _blockBegin = _blockEnd = ObjectId.Null;
        }
    }

    public sealed class BlockBegin : Entity { }
    public sealed class BlockEnd : Entity { }
    public sealed class SequenceEnd : Entity { }
}
