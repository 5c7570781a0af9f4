using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// A list whose operations take a lock; enumeration runs over a snapshot, so other threads may
    /// add or remove while one enumerates.
    /// </summary>
    public class ThreadSafeList<T> : IList<T>
    {
        private readonly List<T> _items = new List<T>();
        private readonly object _lock = new object();

        public int Count { get { lock (_lock) return _items.Count; } }

        public bool IsReadOnly => false;

        public T this[int index]
        {
            get { lock (_lock) return _items[index]; }
            set { lock (_lock) _items[index] = value; }
        }

        public void Add(T item) { lock (_lock) _items.Add(item); }

        public void Insert(int index, T item) { lock (_lock) _items.Insert(index, item); }

        public bool Remove(T item) { lock (_lock) return _items.Remove(item); }

        public void RemoveAt(int index) { lock (_lock) _items.RemoveAt(index); }

        public int RemoveAll(Predicate<T> match) { lock (_lock) return _items.RemoveAll(match); }

        public void Clear() { lock (_lock) _items.Clear(); }

        public bool Contains(T item) { lock (_lock) return _items.Contains(item); }

        public int IndexOf(T item) { lock (_lock) return _items.IndexOf(item); }

        public T Find(Predicate<T> match) { lock (_lock) return _items.Find(match); }

        /// <summary>Runs the action on a snapshot, so the action may change this list.</summary>
        public void ForEach(Action<T> action)
        {
            foreach (var item in ToArray())
                action(item);
        }

        public T[] ToArray() { lock (_lock) return _items.ToArray(); }

        public void CopyTo(T[] array, int arrayIndex) { lock (_lock) _items.CopyTo(array, arrayIndex); }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)ToArray()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
