/*
 * Exposes an ISet through IReadOnlySet by forwarding every query, the count and enumeration to the
 * wrapped set, and the view itself never changes that set. It keeps a reference rather than a
 * copy, so changes made through the original set show through the view at once.
 */
using System.Collections.Generic;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 只读集合的统一包装类：用于对外公开集合字段.
		/// 调用方可以枚举和查询，但不能修改内容。
    /// 这样可以避免外部误改内部集合。
    /// </summary>
    public sealed class ReadOnlySetView<T> : IReadOnlySet<T>
    {
        private readonly ISet<T> source;

        public ReadOnlySetView(ISet<T> source)
        {
            // A null set is rejected at construction, so none of the forwarding members needs its
            // own null check.
            this.source = source ?? throw new System.ArgumentNullException(nameof(source));
        }

        public int Count { get { return this.source.Count; } }

        public bool Contains(T item)
        {
            return this.source.Contains(item);
        }

        public bool IsProperSubsetOf(IEnumerable<T> other)
        {
            return this.source.IsProperSubsetOf(other);
        }

        public bool IsProperSupersetOf(IEnumerable<T> other)
        {
            return this.source.IsProperSupersetOf(other);
        }

        public bool IsSubsetOf(IEnumerable<T> other)
        {
            return this.source.IsSubsetOf(other);
        }

        public bool IsSupersetOf(IEnumerable<T> other)
        {
            return this.source.IsSupersetOf(other);
        }

        public bool Overlaps(IEnumerable<T> other)
        {
            return this.source.Overlaps(other);
        }

        public bool SetEquals(IEnumerable<T> other)
        {
            return this.source.SetEquals(other);
        }

        /// <summary>
        /// Enumeration uses the wrapped set's own enumerator and its rules, so changing that set
        /// during a loop can invalidate the enumerator.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return this.source.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
