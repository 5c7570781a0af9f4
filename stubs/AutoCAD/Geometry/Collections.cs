// Stand-in for the AutoCAD .NET API, namespace Autodesk.AutoCAD.Geometry (not the real library):
// the disposable value collections (points, doubles, integers, 2D curves).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public abstract class GeCollection<T> : IList<T>, IList, IDisposable
    {
        readonly List<T> _items = new List<T>();

        protected GeCollection() { }
        protected GeCollection(IEnumerable<T> items) { if (items != null) _items.AddRange(items); }

        public int Count => _items.Count;
        public bool IsReadOnly => false;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }

        public int Add(T value) { _items.Add(value); return _items.Count - 1; }
        void ICollection<T>.Add(T item) => _items.Add(item);
        public void AddRange(GeCollection<T> other) => _items.AddRange(other._items);
        public void Clear() => _items.Clear();
        public bool Contains(T value) => _items.Contains(value);
        public int IndexOf(T value) => _items.IndexOf(value);
        public void Insert(int index, T value) => _items.Insert(index, value);
        public bool Remove(T value) => _items.Remove(value);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public void CopyTo(T[] array, int index) => _items.CopyTo(array, index);
        public T[] ToArray() => _items.ToArray();
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
        public void Dispose() { }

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

    public class Point3dCollection : GeCollection<Point3d>
    {
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] points) : base(points) { }
    }

    public class Point2dCollection : GeCollection<Point2d>
    {
        public Point2dCollection() { }
        public Point2dCollection(int capacity) { }
        public Point2dCollection(Point2d[] points) : base(points) { }
    }

    public class DoubleCollection : GeCollection<double>
    {
        public DoubleCollection() { }
        public DoubleCollection(int capacity) { }
        public DoubleCollection(double[] values) : base(values) { }
    }

    public class IntegerCollection : GeCollection<int>
    {
        public IntegerCollection() { }
        public IntegerCollection(int[] values) : base(values) { }
    }

    public class Curve2dCollection : GeCollection<Curve2d>
    {
        public Curve2dCollection() { }
        public Curve2dCollection(Curve2d[] values) : base(values) { }
    }
}
