// Stand-in for the AutoCAD .NET API, namespace Autodesk.AutoCAD.DatabaseServices (not the real library):
// dictionaries, xrecords, draw order, layouts and the host services of the database (working database,
// file search, symbol names, unit conversion).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public ObjectId Value { get; }
    }

    /// <summary>Named owned objects, in the order they were added; keys compare without case.</summary>
    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        [Owns] List<KeyValuePair<string, ObjectId>> _entries = new List<KeyValuePair<string, ObjectId>>();
        bool _hard;

        public bool TreatElementsAsHard { get => _hard; set { Touch(); _hard = value; } }
        public int Count => Live.Count();

        IEnumerable<KeyValuePair<string, ObjectId>> Live => _entries.Where(e => e.Value.IsValid && !e.Value.IsErased);

        internal IEnumerable<DBDictionaryEntry> Entries() => Live.Select(e => new DBDictionaryEntry(e.Key, e.Value));

        internal bool TryGet(string key, out ObjectId id)
        {
            foreach (var e in Live)
                if (string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)) { id = e.Value; return true; }
            id = ObjectId.Null;
            return false;
        }

        public bool Contains(string searchKey) => TryGet(searchKey, out _);
        public bool Contains(ObjectId id) => Live.Any(e => e.Value == id);

        public ObjectId GetAt(string entryName) =>
            TryGet(entryName, out var id) ? id : throw new Runtime.Exception(ErrorStatus.KeyNotFound, "No entry named " + entryName + ".");

        public string NameAt(ObjectId id) => Live.Where(e => e.Value == id).Select(e => e.Key).FirstOrDefault();

        /// <summary>Adds or replaces an entry; a new object joins the database owned by this dictionary.</summary>
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (newValue == null) throw new ArgumentNullException(nameof(newValue));
            if (Slot == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            Touch();
            var id = newValue.ObjectId;
            if (id.IsNull) id = Database.AddInternal(newValue, ObjectId);
            else newValue.OwnerId = ObjectId;
            Put(searchKey, id);
            return id;
        }

        internal ObjectId SetAtInternal(string key, DBObject value)
        {
            var id = Database.AddInternal(value, ObjectId);
            Put(key, id);
            return id;
        }

        void Put(string key, ObjectId id)
        {
            var index = _entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase) && e.Value.IsValid && !e.Value.IsErased);
            if (index >= 0)
            {
                var old = _entries[index].Value;
                if (old != id && old.Slot?.Object != null && !old.IsErased) old.Slot.Object.Erase();
                _entries[index] = new KeyValuePair<string, ObjectId>(key, id);
            }
            else _entries.Add(new KeyValuePair<string, ObjectId>(key, id));
        }

        /// <summary>Takes the entry out; the object stays in the database without an owner.</summary>
        public ObjectId Remove(string key)
        {
            Touch();
            var index = _entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase) && e.Value.IsValid && !e.Value.IsErased);
            if (index < 0) throw new Runtime.Exception(ErrorStatus.KeyNotFound);
            var id = _entries[index].Value;
            _entries.RemoveAt(index);
            return id;
        }

        public void Remove(ObjectId id)
        {
            Touch();
            var index = _entries.FindIndex(e => e.Value == id);
            if (index < 0) throw new Runtime.Exception(ErrorStatus.KeyNotFound);
            _entries.RemoveAt(index);
        }

        public bool SetName(string oldName, string newName)
        {
            Touch();
            var index = _entries.FindIndex(e => string.Equals(e.Key, oldName, StringComparison.OrdinalIgnoreCase));
            if (index < 0 || Contains(newName)) return false;
            _entries[index] = new KeyValuePair<string, ObjectId>(newName, _entries[index].Value);
            return true;
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator() => Entries().ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override void AfterClone() { _entries = new List<KeyValuePair<string, ObjectId>>(); }
    }

    public class Xrecord : DBObject
    {
        ResultBuffer _data;
        bool _xlate = true;

        public ResultBuffer Data
        {
            get => _data == null ? null : _data.Copy();
            set { Touch(); _data = value?.Copy(); }
        }

        public bool XlateReferences { get => _xlate; set { Touch(); _xlate = value; } }
    }

    /// <summary>The draw order of a block's entities; entities not placed explicitly follow in block order.</summary>
    public class DrawOrderTable : DBObject
    {
        List<ObjectId> _order = new List<ObjectId>();

        public ObjectId BlockId { get; internal set; }

        List<ObjectId> Full()
        {
            var block = BlockId.Slot?.Object as BlockTableRecord;
            var entities = block == null ? new List<ObjectId>() : block.EntityOrder.ToList();
            var set = new HashSet<ObjectId>(entities);
            var order = _order.Where(set.Contains).ToList();
            var placed = new HashSet<ObjectId>(order);
            // Entities never placed keep their block position relative to the placed ones.
            foreach (var id in entities) if (!placed.Contains(id)) order.Add(id);
            return order;
        }

        public ObjectIdCollection GetFullDrawOrder(byte honorSortentsMask) => new ObjectIdCollection(Full().ToArray());

        public Handle GetSortHandle(ObjectId id) => id.Handle;

        void Set(List<ObjectId> order) { Touch(); _order = order; }

        public void MoveToTop(ObjectIdCollection ids)
        {
            var moving = ids.Cast<ObjectId>().ToList();
            var order = Full().Where(i => !moving.Contains(i)).ToList();
            order.AddRange(moving);
            Set(order);
        }

        public void MoveToBottom(ObjectIdCollection ids)
        {
            var moving = ids.Cast<ObjectId>().ToList();
            var order = moving.Concat(Full().Where(i => !moving.Contains(i))).ToList();
            Set(order);
        }

        public void MoveBelow(ObjectIdCollection ids, ObjectId target) => MoveNear(ids, target, 0);

        void MoveNear(ObjectIdCollection ids, ObjectId target, int after)
        {
            var moving = ids.Cast<ObjectId>().ToList();
            var order = Full().Where(i => !moving.Contains(i)).ToList();
            var index = order.IndexOf(target);
            if (index < 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The target is not in this block.");
            order.InsertRange(index + after, moving);
            Set(order);
        }

        /// <summary>Puts the given entities in the given order, in the slots they held between them.</summary>
        public void SetRelativeDrawOrder(ObjectIdCollection ids)
        {
            var wanted = ids.Cast<ObjectId>().ToList();
            var order = Full();
            var positions = order.Select((id, i) => (id, i)).Where(p => wanted.Contains(p.id)).Select(p => p.i).OrderBy(i => i).ToList();
            for (int k = 0; k < positions.Count && k < wanted.Count; k++) order[positions[k]] = wanted[k];
            Set(order);
        }
    }

    public class PlotSettings : DBObject
    {
        public PlotSettings(bool modelType) { ModelType = modelType; }

        public bool ModelType { get; set; }
        public PlotPaperUnit PlotPaperUnits { get; internal set; } = PlotPaperUnit.Millimeters;
    }

    public class Layout : PlotSettings
    {
        public Layout() : base(false) { }

        public string LayoutName { get; set; } = "";
        public int TabOrder { get; set; }
        public ObjectId BlockTableRecordId { get; set; }

        /// <summary>Prepares the layout's default viewport; the stand-in has no viewports to make.</summary>
        public void Initialize() { }

        public ObjectId AddToLayoutDictionary(Database database, ObjectId blockTableRecordId)
        {
            BlockTableRecordId = blockTableRecordId;
            var layouts = (DBDictionary)database.LayoutDictionaryId.GetObject(OpenMode.ForWrite);
            var id = layouts.SetAt(LayoutName, this);
            if (blockTableRecordId.Slot?.Object is BlockTableRecord block) block.LayoutId = id;
            return id;
        }
    }

    public sealed class PlotSettingsValidator : RXObject
    {
        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();

        public void SetPlotPaperUnits(PlotSettings plotSettings, PlotPaperUnit units) => plotSettings.PlotPaperUnits = units;
    }

    /// <summary>The layouts of the working database.</summary>
    public sealed class LayoutManager : RXObject
    {
        public static LayoutManager Current { get; } = new LayoutManager();

        static Database Db => HostApplicationServices.WorkingDatabase ?? throw new Runtime.Exception(ErrorStatus.NoDatabase);

        public string CurrentLayout
        {
            get => Db.CurrentLayoutName;
            set
            {
                if (GetLayoutId(value).IsNull) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "No layout named " + value + ".");
                Db.CurrentLayoutName = value;
            }
        }

        public ObjectId GetLayoutId(string name)
        {
            var layouts = Db.Get<DBDictionary>(Db.LayoutDictionaryId);
            return layouts.TryGet(name, out var id) ? id : ObjectId.Null;
        }
    }

    public sealed class RasterImageDef : DBObject
    {
        public string SourceFileName { get; set; } = "";
        public string ActiveFileName => SourceFileName;
        public bool IsEmbedded => false;
        public bool IsLoaded { get; private set; }
        public Vector2d Size { get; set; }
        public void Load() => throw new NotSupportedException("Loading images is not in the stand-in.");
        public void Unload(bool modifyDatabase) { IsLoaded = false; }

        /// <summary>The ACAD_IMAGE_DICT dictionary of the database, if there is one.</summary>
        public static ObjectId GetImageDictionary(Database database)
        {
            var nod = database.Get<DBDictionary>(database.NamedObjectsDictionaryId);
            return nod.TryGet("ACAD_IMAGE_DICT", out var id) ? id : ObjectId.Null;
        }
    }

    public class AnnotationScale : RXObject
    {
        public string Name { get; set; } = "1:1";
        public double PaperUnits { get; set; } = 1;
        public double DrawingUnits { get; set; } = 1;
        public double Scale => DrawingUnits == 0 ? 0 : PaperUnits / DrawingUnits;
    }

    public class HostApplicationServices : RXObject
    {
        public static HostApplicationServices Current { get; set; } = new HostApplicationServices();

        public static Database WorkingDatabase { get; set; }

        /// <summary>Looks for a file as given, then beside the drawing, then in the current and the application folder.</summary>
        public virtual string FindFile(string fileName, Database database, FindFileHint hint)
        {
            if (string.IsNullOrEmpty(fileName)) throw new Runtime.Exception(ErrorStatus.FileNotFound);
            var names = new List<string> { fileName };
            var ext = Path.GetExtension(fileName);
            if (ext.Length == 0)
            {
                if (hint == FindFileHint.FontFile || hint == FindFileHint.CompiledShapeFile) names.Add(fileName + ".shx");
                if (hint == FindFileHint.TrueTypeFontFile) names.Add(fileName + ".ttf");
                if (hint == FindFileHint.PatternFile) names.Add(fileName + ".pat");
            }
            var folders = new List<string>();
            if (!string.IsNullOrEmpty(database?.Filename)) folders.Add(Path.GetDirectoryName(database.Filename));
            folders.Add(Environment.CurrentDirectory);
            folders.Add(AppDomain.CurrentDomain.BaseDirectory);
            if (hint == FindFileHint.TrueTypeFontFile) folders.Add(Environment.GetFolderPath(Environment.SpecialFolder.Fonts));
            foreach (var name in names)
            {
                if (Path.IsPathRooted(name)) { if (File.Exists(name)) return name; continue; }
                foreach (var folder in folders)
                {
                    if (string.IsNullOrEmpty(folder)) continue;
                    var path = Path.Combine(folder, name);
                    if (File.Exists(path)) return path;
                }
            }
            throw new Runtime.Exception(ErrorStatus.FileNotFound, fileName + " was not found.");
        }

        /// <summary>True when the user asked to stop; the stand-in has no user to ask.</summary>
        public virtual bool UserBreak() => false;
    }

    public static class SymbolUtilityServices
    {
        const string Invalid = "<>/\\\":;?*|,=`";

        public static void ValidateSymbolName(string name, bool allowVerticalBar)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 255 || name.Trim() != name)
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Invalid symbol name.");
            foreach (var c in name)
                if (Invalid.IndexOf(c) >= 0 && !(allowVerticalBar && c == '|') || char.IsControl(c))
                    throw new Runtime.Exception(ErrorStatus.InvalidInput, "Invalid symbol name: " + name);
        }

        public static string RepairSymbolName(string oldName, bool allowVerticalBar)
        {
            if (string.IsNullOrEmpty(oldName)) return oldName;
            var chars = oldName.Select(c => Invalid.IndexOf(c) >= 0 && !(allowVerticalBar && c == '|') || char.IsControl(c) ? '_' : c).ToArray();
            return new string(chars).Trim();
        }

        public static ObjectId GetBlockModelSpaceId(Database db) => db.BlockTable[BlockTableRecord.ModelSpace];
    }

    public static class UnitsConverter
    {
        /// <summary>Metres per unit, for each insertion unit.</summary>
        static double Meters(UnitsValue unit)
        {
            switch (unit)
            {
                case UnitsValue.Inches: return 0.0254;
                case UnitsValue.Feet: return 0.3048;
                case UnitsValue.Miles: return 1609.344;
                case UnitsValue.Millimeters: return 0.001;
                case UnitsValue.Centimeters: return 0.01;
                case UnitsValue.Meters: return 1;
                case UnitsValue.Kilometers: return 1000;
                case UnitsValue.MicroInches: return 0.0254e-6;
                case UnitsValue.Mils: return 0.0254e-3;
                case UnitsValue.Yards: return 0.9144;
                case UnitsValue.Angstroms: return 1e-10;
                case UnitsValue.Nanometers: return 1e-9;
                case UnitsValue.Microns: return 1e-6;
                case UnitsValue.Decimeters: return 0.1;
                case UnitsValue.Dekameters: return 10;
                case UnitsValue.Hectometers: return 100;
                case UnitsValue.Gigameters: return 1e9;
                case UnitsValue.Astronomical: return 149597870700;
                case UnitsValue.LightYears: return 9460730472580800;
                case UnitsValue.Parsecs: return 3.0856775814913673e16;
                case UnitsValue.USSurveyFeet: return 1200.0 / 3937;
                case UnitsValue.USSurveyInch: return 100.0 / 3937;
                case UnitsValue.USSurveyYard: return 3600.0 / 3937;
                case UnitsValue.USSurveyMile: return 6336000.0 / 3937;
                default: return 0;
            }
        }

        /// <summary>The factor that turns a length in <paramref name="from"/> into <paramref name="to"/> (1 when either is unitless).</summary>
        public static double GetConversionFactor(UnitsValue from, UnitsValue to)
        {
            var a = Meters(from); var b = Meters(to);
            return a == 0 || b == 0 ? 1 : a / b;
        }
    }
}
