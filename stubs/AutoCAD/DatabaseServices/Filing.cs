// Stand-in for the AutoCAD .NET API, namespace Autodesk.AutoCAD.DatabaseServices (not the real library):
// the DwgFiler base class, and the field walker the stand-in uses to file, copy and re-point its objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class DwgFiler : RXObject
    {
        protected DwgFiler() { }

        public abstract ErrorStatus FilerStatus { get; set; }
        public abstract FilerType FilerType { get; }
        public abstract long Position { get; }
        public abstract void ResetFilerStatus();
        public abstract void Seek(long offset, int method);

        public abstract IntPtr ReadAddress();
        public abstract byte[] ReadBinaryChunk();
        public abstract bool ReadBoolean();
        public abstract byte ReadByte();
        public abstract void ReadBytes(byte[] value);
        public abstract double ReadDouble();
        public abstract Handle ReadHandle();
        public abstract ObjectId ReadHardOwnershipId();
        public abstract ObjectId ReadHardPointerId();
        public abstract short ReadInt16();
        public abstract int ReadInt32();
        public abstract long ReadInt64();
        public abstract Point2d ReadPoint2d();
        public abstract Point3d ReadPoint3d();
        public abstract Scale3d ReadScale3d();
        public abstract ObjectId ReadSoftOwnershipId();
        public abstract ObjectId ReadSoftPointerId();
        public abstract string ReadString();
        public abstract ushort ReadUInt16();
        public abstract uint ReadUInt32();
        public abstract ulong ReadUInt64();
        public abstract Vector2d ReadVector2d();
        public abstract Vector3d ReadVector3d();

        public abstract void WriteAddress(IntPtr value);
        public abstract void WriteBinaryChunk(byte[] chunk);
        public abstract void WriteBoolean(bool value);
        public abstract void WriteByte(byte value);
        public abstract void WriteBytes(byte[] value);
        public abstract void WriteDouble(double value);
        public abstract void WriteHandle(Handle handle);
        public abstract void WriteHardOwnershipId(ObjectId value);
        public abstract void WriteHardPointerId(ObjectId value);
        public abstract void WriteInt16(short value);
        public abstract void WriteInt32(int value);
        public abstract void WriteInt64(long value);
        public abstract void WritePoint2d(Point2d value);
        public abstract void WritePoint3d(Point3d value);
        public abstract void WriteScale3d(Scale3d value);
        public abstract void WriteSoftOwnershipId(ObjectId value);
        public abstract void WriteSoftPointerId(ObjectId value);
        public abstract void WriteString(string value);
        public abstract void WriteUInt16(ushort value);
        public abstract void WriteUInt32(uint value);
        public abstract void WriteUInt64(ulong value);
        public abstract void WriteVector2d(Vector2d value);
        public abstract void WriteVector3d(Vector3d value);
    }

    /// <summary>Walks the data fields of the stand-in's own objects.</summary>
    internal static class Fields
    {
        static readonly Dictionary<Type, FieldInfo[]> Cache = new Dictionary<Type, FieldInfo[]>();

        /// <summary>Instance data fields, base class first, in declaration order.</summary>
        internal static FieldInfo[] Of(Type type)
        {
            lock (Cache)
            {
                if (Cache.TryGetValue(type, out var fields)) return fields;
                var chain = new List<Type>();
                for (var t = type; t != null && t != typeof(Drawable) && t != typeof(object) && t != typeof(RXObject); t = t.BaseType) chain.Insert(0, t);
                fields = chain.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .OrderBy(f => f.MetadataToken))
                    .Where(f => f.GetCustomAttribute<NotFiledAttribute>() == null && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                    .ToArray();
                Cache[type] = fields;
                return fields;
            }
        }

        /// <summary>Gives a shallow copy its own lists, dictionaries and buffers.</summary>
        internal static void DeepenCollections(object copy)
        {
            foreach (var f in Of(copy.GetType()))
            {
                var value = f.GetValue(copy);
                var copied = CopyValue(value);
                if (!ReferenceEquals(copied, value)) f.SetValue(copy, copied);
            }
        }

        static object CopyValue(object value)
        {
            switch (value)
            {
                case null: return null;
                case ResultBuffer rb: return rb.Copy();
                case Array array: return array.Clone();
                case IDictionary dict when value.GetType().IsGenericType:
                {
                    var type = value.GetType();
                    var comparer = type.GetProperty("Comparer")?.GetValue(value);
                    var copy = (IDictionary)Activator.CreateInstance(type, comparer);
                    foreach (DictionaryEntry e in dict) copy[e.Key] = CopyValue(e.Value);
                    return copy;
                }
                case IList list when value.GetType().IsGenericType:
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) copy.Add(CopyValue(item));
                    return copy;
                }
                case ICloneable cloneable when value is Color || value is DBObject: return value;
                case IFiledPart part: return part.CopyPart();
                default: return value;
            }
        }

        /// <summary>Writes every data field to the filer; ids owned by the object as ownership ids.</summary>
        internal static void Write(object obj, DwgFiler filer)
        {
            foreach (var f in Of(obj.GetType()))
                WriteValue(filer, f.GetValue(obj), f.GetCustomAttribute<OwnsAttribute>() != null);
        }

        static void WriteValue(DwgFiler filer, object value, bool owned)
        {
            switch (value)
            {
                case null: filer.WriteInt32(-1); return;
                case bool b: filer.WriteBoolean(b); return;
                case byte b: filer.WriteByte(b); return;
                case short s: filer.WriteInt16(s); return;
                case ushort s: filer.WriteUInt16(s); return;
                case int i: filer.WriteInt32(i); return;
                case uint i: filer.WriteUInt32(i); return;
                case long l: filer.WriteInt64(l); return;
                case ulong l: filer.WriteUInt64(l); return;
                case double d: filer.WriteDouble(d); return;
                case float d: filer.WriteDouble(d); return;
                case string s: filer.WriteString(s); return;
                case Enum e: filer.WriteInt32(Convert.ToInt32(e)); return;
                case Handle h: filer.WriteHandle(h); return;
                case ObjectId id:
                    if (owned) filer.WriteHardOwnershipId(id); else filer.WriteHardPointerId(id);
                    return;
                case Point2d p: filer.WritePoint2d(p); return;
                case Point3d p: filer.WritePoint3d(p); return;
                case Vector2d v: filer.WriteVector2d(v); return;
                case Vector3d v: filer.WriteVector3d(v); return;
                case Scale3d s: filer.WriteScale3d(s); return;
                case Matrix3d m: foreach (var d in m.ToArray()) filer.WriteDouble(d); return;
                case byte[] bytes: filer.WriteBinaryChunk(bytes); return;
                case Color c:
                    filer.WriteInt32((int)c.ColorMethod); filer.WriteInt16(c.ColorIndex);
                    filer.WriteByte(c.Red); filer.WriteByte(c.Green); filer.WriteByte(c.Blue);
                    return;
                case EntityColor c:
                    filer.WriteInt32((int)c.ColorMethod); filer.WriteInt16(c.ColorIndex);
                    filer.WriteByte(c.Red); filer.WriteByte(c.Green); filer.WriteByte(c.Blue);
                    return;
                case Transparency t: filer.WriteInt32((int)t.TransparencyMethod); filer.WriteByte(t.Alpha); return;
                case FontDescriptor fd:
                    filer.WriteString(fd.TypeFace); filer.WriteBoolean(fd.Bold); filer.WriteBoolean(fd.Italic);
                    filer.WriteInt32(fd.CharacterSet); filer.WriteInt32(fd.PitchAndFamily);
                    return;
                case TypedValue tv: filer.WriteInt16(tv.TypeCode); WriteValue(filer, tv.Value, false); return;
                case ResultBuffer rb:
                {
                    var values = rb.AsArray();
                    filer.WriteInt32(values.Length);
                    foreach (var tv in values) WriteValue(filer, tv, false);
                    return;
                }
                case IDictionary dict:
                    filer.WriteInt32(dict.Count);
                    foreach (DictionaryEntry e in dict) { WriteValue(filer, e.Key, false); WriteValue(filer, e.Value, owned); }
                    return;
                case IEnumerable items:
                {
                    // An owner no longer files the objects of its own that are erased.
                    var list = items.Cast<object>().Where(item => !(owned && item is ObjectId id && id.IsErased)).ToList();
                    filer.WriteInt32(list.Count);
                    foreach (var item in list) WriteValue(filer, item, owned);
                    return;
                }
                case DBObject _: return;
                default:
                    // A nested part of the object's data (a vertex, a loop): its own fields.
                    foreach (var f in Of(value.GetType()))
                        WriteValue(filer, f.GetValue(value), owned || f.GetCustomAttribute<OwnsAttribute>() != null);
                    return;
            }
        }

        /// <summary>Ids in the fields marked as owned.</summary>
        internal static List<ObjectId> OwnedIds(object obj)
        {
            var ids = new List<ObjectId>();
            foreach (var f in Of(obj.GetType()))
                if (f.GetCustomAttribute<OwnsAttribute>() != null) CollectIds(f.GetValue(obj), ids);
            return ids;
        }

        /// <summary>Every id held in the object's data fields.</summary>
        internal static IEnumerable<ObjectId> Ids(object obj)
        {
            var ids = new List<ObjectId>();
            foreach (var f in Of(obj.GetType())) CollectIds(f.GetValue(obj), ids);
            return ids;
        }

        static void CollectIds(object value, List<ObjectId> ids)
        {
            switch (value)
            {
                case null: return;
                case ObjectId id: if (!id.IsNull) ids.Add(id); return;
                case TypedValue tv: CollectIds(tv.Value, ids); return;
                case ResultBuffer rb: foreach (var tv in rb) CollectIds(tv.Value, ids); return;
                case string _: return;
                case DBObject _: return;
                case IDictionary dict: foreach (DictionaryEntry e in dict) CollectIds(e.Value, ids); return;
                case IEnumerable items: foreach (var item in items) CollectIds(item, ids); return;
                case IFiledPart part: foreach (var f in Of(part.GetType())) CollectIds(f.GetValue(part), ids); return;
            }
        }

        /// <summary>Re-points every id in the object's data fields through <paramref name="map"/>.</summary>
        internal static void MapIds(object obj, Func<ObjectId, ObjectId> map)
        {
            foreach (var f in Of(obj.GetType()))
            {
                if (f.Name == "_ownerId") continue;
                var value = f.GetValue(obj);
                var mapped = MapValue(value, map);
                if (!ReferenceEquals(mapped, value)) f.SetValue(obj, mapped);
            }
        }

        static object MapValue(object value, Func<ObjectId, ObjectId> map)
        {
            switch (value)
            {
                case null: return null;
                case ObjectId id: return map(id);
                case TypedValue tv when tv.Value is ObjectId id: return new TypedValue(tv.TypeCode, map(id));
                case IList list when value.GetType().IsGenericType:
                    for (int i = 0; i < list.Count; i++)
                    {
                        var item = list[i];
                        var m = MapValue(item, map);
                        if (!ReferenceEquals(m, item)) list[i] = m;
                    }
                    return value;
                case IDictionary dict when value.GetType().IsGenericType:
                    foreach (var key in dict.Keys.Cast<object>().ToList())
                    {
                        var item = dict[key];
                        var m = MapValue(item, map);
                        if (!ReferenceEquals(m, item)) dict[key] = m;
                    }
                    return value;
                case IFiledPart part: MapIds(part, map); return value;
                default: return value;
            }
        }
    }

    /// <summary>A class-typed part of an object's data (a hatch loop, a vertex) that is copied with it.</summary>
    internal interface IFiledPart
    {
        object CopyPart();
    }

    /// <summary>Which ids the database's objects refer to (for Purge).</summary>
    internal static class References
    {
        internal static HashSet<ObjectId> ReferencedIds(Database database)
        {
            var set = new HashSet<ObjectId>();
            foreach (var slot in database.Slots)
            {
                if (slot.Erased || slot.Object == null) continue;
                var obj = slot.Object;
                // Tables and dictionaries own their entries; owning is not using.
                if (obj is SymbolTable || obj is DBDictionary) continue;
                var self = new ObjectId(slot);
                var owned = new HashSet<ObjectId>(obj.OwnedIds());
                foreach (var id in Fields.Ids(obj))
                    if (id != self && !owned.Contains(id)) set.Add(id);
            }
            return set;
        }
    }
}
