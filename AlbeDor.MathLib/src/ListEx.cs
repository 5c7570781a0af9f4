using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// List&lt;T&gt; with the JavaScript array calls the ported code uses.
    /// </summary>
    public class ListEx<T> : List<T>
    {
        public ListEx()
        {
        }

        public ListEx(int capacity) : base(capacity)
        {
        }

        public ListEx(IEnumerable<T> items) : base(items)
        {
        }

        public int Length => Count;

        /// <summary>
        /// Appends the items; returns this list, so that calls chain.
        /// </summary>
        public ListEx<T> Push(params T[] items)
        {
            AddRange(items);
            return this;
        }

        /// <summary>
        /// Appends each item not already held.
        /// </summary>
        public int PushNoRepeat(params T[] items)
        {
            foreach (var item in items)
            {
                if (!Contains(item)) Add(item);
            }
            return Count;
        }

        /// <summary>
        /// Removes and returns the last item; default when empty.
        /// </summary>
        public T Pop()
        {
            if (Count == 0) return default;
            var item = this[Count - 1];
            RemoveAt(Count - 1);
            return item;
        }

        /// <summary>
        /// Inserts the items at the front; returns the new length.
        /// </summary>
        public int Unshift(params T[] items)
        {
            InsertRange(0, items);
            return Count;
        }

        /// <summary>
        /// Items from start up to (not including) end, as a new list; negative indexes count
        /// from the end.
        /// </summary>
        public ListEx<T> Slice(int start = 0, int? end = null)
        {
            int s = start < 0 ? Math.Max(Count + start, 0) : Math.Min(start, Count);
            int e = end == null ? Count : end < 0 ? Math.Max(Count + end.Value, 0) : Math.Min(end.Value, Count);
            var result = new ListEx<T>();
            for (int i = s; i < e; i++) result.Add(this[i]);
            return result;
        }

        /// <summary>
        /// Removes deleteCount items at start and inserts items there; returns the removed ones.
        /// </summary>
        public ListEx<T> Splice(int start, int deleteCount, params T[] items)
        {
            int s = start < 0 ? Math.Max(Count + start, 0) : Math.Min(start, Count);
            int n = Math.Max(0, Math.Min(deleteCount, Count - s));
            var removed = new ListEx<T>(GetRange(s, n));
            RemoveRange(s, n);
            InsertRange(s, items);
            return removed;
        }

        /// <summary>
        /// A new list of these items followed by those of each argument.
        /// </summary>
        public ListEx<T> Concat(params IEnumerable<T>[] others)
        {
            var result = new ListEx<T>(this);
            foreach (var other in others) result.AddRange(other);
            return result;
        }

        /// <summary>
        /// A shallow copy.
        /// </summary>
        public ListEx<T> Clone()
        {
            return new ListEx<T>(this);
        }
    }

    public static class ListExt
    {
        public static ListEx<T> ToListEx<T>(this IEnumerable<T> items)
        {
            return new ListEx<T>(items);
        }

        /// <summary>
        /// A shallow copy.
        /// </summary>
        public static List<T> Clone<T>(this List<T> list)
        {
            return new List<T>(list);
        }

        /// <summary>
        /// A shallow copy.
        /// </summary>
        public static T[] Clone<T>(this T[] array)
        {
            return (T[])array.Clone();
        }
    }
}
