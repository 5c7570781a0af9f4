/*
 * Wraps a private List<LcElement> as IList<LcElement> and passes each member to the inner list
 * with no extra checks. Indexing, ordering, duplicates and exceptions therefore behave as they do
 * for List.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    public class ElementList : IList<LcElement>
    {
        /// <summary>
        /// The only storage. Elements keep insertion order, and duplicates are accepted.
        /// </summary>
        List<LcElement> _list = new List<LcElement>();

        /// <summary>
        /// An index outside 0 to Count-1 throws ArgumentOutOfRangeException from the inner list.
        /// </summary>
        public LcElement this[int index] { get => ((IList<LcElement>)_list)[index]; set => ((IList<LcElement>)_list)[index] = value; }

        public int Count => ((ICollection<LcElement>)_list).Count;

        public bool IsReadOnly => ((ICollection<LcElement>)_list).IsReadOnly;

        public void Add(LcElement item)
        {
            ((ICollection<LcElement>)_list).Add(item);
        }

        public void Clear()
        {
            ((ICollection<LcElement>)_list).Clear();
        }

        public bool Contains(LcElement item)
        {
            return ((ICollection<LcElement>)_list).Contains(item);
        }

        public void CopyTo(LcElement[] array, int arrayIndex)
        {
            ((ICollection<LcElement>)_list).CopyTo(array, arrayIndex);
        }

        public IEnumerator<LcElement> GetEnumerator()
        {
            return ((IEnumerable<LcElement>)_list).GetEnumerator();
        }

        /// <summary>
        /// Returns -1 when the element is absent, using the default equality comparer for
        /// LcElement.
        /// </summary>
        public int IndexOf(LcElement item)
        {
            return ((IList<LcElement>)_list).IndexOf(item);
        }

        /// <summary>
        /// An index equal to Count appends the item; a larger index throws.
        /// </summary>
        public void Insert(int index, LcElement item)
        {
            ((IList<LcElement>)_list).Insert(index, item);
        }

        /// <summary>
        /// Removes only the first equal occurrence, and returns false when there is none.
        /// </summary>
        public bool Remove(LcElement item)
        {
            return ((ICollection<LcElement>)_list).Remove(item);
        }

        public void RemoveAt(int index)
        {
            ((IList<LcElement>)_list).RemoveAt(index);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((System.Collections.IEnumerable)_list).GetEnumerator();
        }
    }
}
