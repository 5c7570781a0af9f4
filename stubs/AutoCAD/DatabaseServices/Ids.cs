// Stand-in for the AutoCAD .NET API, namespace Autodesk.AutoCAD.DatabaseServices (not the real library):
// handles, object ids, typed values and the id/object collections of the in-memory drawing database.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>The persistent number of an object in its database (shown in hex).</summary>
    public struct Handle : IEquatable<Handle>, IComparable<Handle>
    {
        public Handle(long value) { Value = value; }

        public long Value { get; }

        public bool Equals(Handle other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Handle h && Equals(h);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(Handle other) => Value.CompareTo(other.Value);
        public static bool operator ==(Handle a, Handle b) => a.Value == b.Value;
        public static bool operator !=(Handle a, Handle b) => a.Value != b.Value;
        public override string ToString() => Value.ToString("X", CultureInfo.InvariantCulture);
        public static implicit operator long(Handle h) => h.Value;
    }

    /// <summary>One object's place in a database: what the ObjectIds point at.</summary>
    internal sealed class ObjectSlot
    {
        internal ObjectSlot(Database database, Handle handle, DBObject value)
        {
            Database = database;
            Handle = handle;
            Object = value;
        }

        internal Database Database { get; }
        internal Handle Handle { get; }
        internal DBObject Object { get; set; }
        internal bool Erased { get; set; }
        /// <summary>Gone from the database (its creating transaction was aborted).</summary>
        internal bool Removed { get; set; }
    }

    public struct ObjectId : IEquatable<ObjectId>, IComparable<ObjectId>
    {
        internal ObjectId(ObjectSlot slot) { Slot = slot; }

        internal ObjectSlot Slot { get; }

        public static ObjectId Null => default;

        public bool IsNull => Slot == null;
        public bool IsValid => Slot != null && !Slot.Removed;
        public bool IsErased => Slot != null && (Slot.Erased || Slot.Removed);
        public Database Database => Slot?.Database;
        public Handle Handle => Slot?.Handle ?? default;
        public RXClass ObjectClass => Slot?.Object == null ? null : RXClass.Get(Slot.Object.GetType());
        public long OldIdPtr => Slot == null ? 0 : Slot.Handle.Value;

        public DBObject GetObject(OpenMode mode) => GetObject(mode, false, false);
        public DBObject GetObject(OpenMode mode, bool openErased) => GetObject(mode, openErased, false);

        public DBObject GetObject(OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (Slot == null) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            return Slot.Database.TransactionManager.GetObjectInternal(this, mode, openErased);
        }

        public bool Equals(ObjectId other) => ReferenceEquals(Slot, other.Slot);
        public override bool Equals(object obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => Slot == null ? 0 : Slot.GetHashCode();
        public int CompareTo(ObjectId other) => OldIdPtr.CompareTo(other.OldIdPtr);
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public static bool operator <(ObjectId a, ObjectId b) => a.CompareTo(b) < 0;
        public static bool operator >(ObjectId a, ObjectId b) => a.CompareTo(b) > 0;
        public override string ToString() => "(" + (Slot == null ? "0" : Slot.Handle.Value.ToString(CultureInfo.InvariantCulture)) + ")";
    }

    public struct TypedValue : IEquatable<TypedValue>
    {
        public TypedValue(int typeCode) : this(typeCode, null) { }
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; }
        public object Value { get; }

        public bool Equals(TypedValue other) => TypeCode == other.TypeCode && Equals(Value, other.Value);
        public override bool Equals(object obj) => obj is TypedValue t && Equals(t);
        public override int GetHashCode() => TypeCode ^ (Value?.GetHashCode() ?? 0);
        public static bool operator ==(TypedValue a, TypedValue b) => a.Equals(b);
        public static bool operator !=(TypedValue a, TypedValue b) => !a.Equals(b);
        public override string ToString() => "(" + TypeCode + "," + Value + ")";
    }

    public sealed class ResultBuffer : DisposableWrapper, IEnumerable<TypedValue>, IEquatable<ResultBuffer>
    {
        readonly List<TypedValue> _values = new List<TypedValue>();

        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { if (values != null) _values.AddRange(values); }

        public void Add(TypedValue value) => _values.Add(value);
        public void Add(object value) => _values.Add((TypedValue)value);
        public TypedValue[] AsArray() => _values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => _values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _values.GetEnumerator();
        internal ResultBuffer Copy() => new ResultBuffer(_values.ToArray());
        public bool Equals(ResultBuffer other) => other != null && _values.SequenceEqual(other._values);
        public override bool Equals(object obj) => obj is ResultBuffer r && Equals(r);
        public override int GetHashCode() => _values.Count;
    }

    /// <summary>Base of the typed id/object lists.</summary>
    public abstract class ListWrapper<T> : DisposableWrapper, IList<T>, IList
    {
        readonly List<T> _items = new List<T>();

        protected ListWrapper() { }
        protected ListWrapper(IEnumerable<T> items) { if (items != null) _items.AddRange(items); }

        public int Count => _items.Count;
        public bool IsReadOnly => false;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public int Add(T value) { _items.Add(value); return _items.Count - 1; }
        void ICollection<T>.Add(T item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public bool Contains(T value) => _items.Contains(value);
        public int IndexOf(T value) => _items.IndexOf(value);
        public void Insert(int index, T value) => _items.Insert(index, value);
        public bool Remove(T value) => _items.Remove(value);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public void CopyTo(T[] array, int index) => _items.CopyTo(array, index);
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
        bool IList.IsFixedSize => false;
        object IList.this[int index] { get => _items[index]; set => _items[index] = (T)value; }
        int IList.Add(object value) => Add((T)value);
        bool IList.Contains(object value) => value is T t && Contains(t);
        int IList.IndexOf(object value) => value is T t ? IndexOf(t) : -1;
        void IList.Insert(int index, object value) => Insert(index, (T)value);
        void IList.Remove(object value) { if (value is T t) Remove(t); }
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => _items;
        void ICollection.CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
    }

    public sealed class ObjectIdCollection : ListWrapper<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) : base(ids) { }
    }

    public sealed class DBObjectCollection : ListWrapper<DBObject>
    {
        public DBObjectCollection() { }
    }

    public struct IdPair
    {
        public IdPair(ObjectId key, ObjectId value, bool isCloned) : this(key, value, isCloned, false, true) { }

        public IdPair(ObjectId key, ObjectId value, bool isCloned, bool isPrimary, bool isOwnerXlated)
        {
            Key = key;
            Value = value;
            IsCloned = isCloned;
            IsPrimary = isPrimary;
        }

        public ObjectId Key { get; }
        public ObjectId Value { get; }
        public bool IsCloned { get; }
        public bool IsPrimary { get; }
    }

    /// <summary>Source id → clone id pairs written by the clone operations.</summary>
    public sealed class IdMapping : DisposableWrapper, IEnumerable<IdPair>
    {
        readonly Dictionary<ObjectId, IdPair> _pairs = new Dictionary<ObjectId, IdPair>();
        readonly List<ObjectId> _order = new List<ObjectId>();

        public IdMapping() { }

        public DuplicateRecordCloning DuplicateRecordCloning { get; internal set; } = DuplicateRecordCloning.Ignore;

        public void Add(IdPair pair)
        {
            if (!_pairs.ContainsKey(pair.Key)) _order.Add(pair.Key);
            _pairs[pair.Key] = pair;
        }

        public void Delete(ObjectId key) { if (_pairs.Remove(key)) _order.Remove(key); }
        public bool Contains(ObjectId key) => _pairs.ContainsKey(key);
        public bool Lookup(IdPair pair) => _pairs.ContainsKey(pair.Key);

        public IdPair this[ObjectId key] =>
            _pairs.TryGetValue(key, out var pair) ? pair : throw new Runtime.Exception(ErrorStatus.KeyNotFound);

        internal bool TryGet(ObjectId key, out IdPair pair) => _pairs.TryGetValue(key, out pair);

        public IEnumerator<IdPair> GetEnumerator() => _order.Select(k => _pairs[k]).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
