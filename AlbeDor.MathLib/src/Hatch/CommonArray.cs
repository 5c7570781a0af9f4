/*
 * Gives a LinkedList<T> an array-style API (index access, resize, insert and remove by position,
 * range copy) under C++-like names. Each position is found by walking nodes from First or by
 * ElementAt, so an index operation takes time proportional to the index. Several members are
 * aliases of one another: length, size, logicalLength and physicalLength all return Count, and
 * append(T) and push_back both call AddLast. The int constructor, reserve, setLogicalLength and
 * setGrowLength do nothing. Value-setting members and Reverse overwrite node values in place, so
 * the existing LinkedListNode references stay valid.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Hatch
{
    public partial class CommonArray<T> : LinkedList<T>
    {
        public CommonArray() { }

        /// <summary>
        /// n is ignored and the list starts empty, so use resize to get n elements.
        /// </summary>
        public CommonArray(int n)
        {
        }

        public CommonArray(SortedSet<T> set) : base(set) { }

        public CommonArray(T[] s) : base(s) { }

        public CommonArray(List<T> list) : base(list) { }
        public CommonArray(LinkedList<T> s) : base(s) { }

        public CommonArray(CommonArray<T> s) : base(s) { }

        /// <summary>
        /// Scans positions start..Count-1 and writes index only on a match, so index keeps its old
        /// value when this returns false; a start at or past Count returns false. Each ElementAt(i)
        /// walks from the head, so a full scan is quadratic in the length.
        /// </summary>
        public bool find(T value, ref int index, int start = 0)
        {
            if (Count == 0)
                return false;

            int n = Count;
            for (int i = start; i < n; ++i)
            {
                if (this.ElementAt(i).Equals(value))
                {
                    index = i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces this list's contents with copies of s's values, appended in order after Clear.
        /// </summary>
        public void SelfCopyOperator(CommonArray<T> s)
        {
            Clear();
            foreach (var n in s)
            {
                AddLast(n);
            }
        }
        #region override

        /// <summary>
        /// Hides nothing on LinkedList, which has no indexer; it adds positional access that throws
        /// IndexOutOfRangeException for index &lt; 0 or index &gt;= Count, then walks to the node.
        /// </summary>
        public T this[int index]
        {
            get
            {
                if (index >= 0 && index < Count)
                {
                    return this.ElementAt(index);
                }
                else
                {
                    throw new IndexOutOfRangeException("Index out of range");
                }
            }
            // Walks from First to the node at index and overwrites its value, so the node object
            // itself is kept.
            set
            {
                if (index >= 0 && index < Count)
                {
                    int i = 0;
                    LinkedListNode<T> node = First;
                    while (node != null)
                    {
                        if (i == index)
                        {
                            node.Value = value;
                            break;
                        }
                        node = node.Next;
                        ++i;
                    }
                }
                else
                {
                    throw new IndexOutOfRangeException("Index out of range");
                }
            }
        }

        /// <summary>
        /// Returns the node after the removed one, or null if it was the last. This lets a caller
        /// erase while iterating. LinkedList.Remove throws InvalidOperationException if the node is
        /// not in this list.
        /// </summary>
        public LinkedListNode<T> erase(LinkedListNode<T> node)
        {
            LinkedListNode<T> ret;
            ret = node.Next;
            this.Remove(node);
            return ret;
        }

        /// <summary>
        /// Does nothing, because a linked list has no capacity to reserve.
        /// </summary>
        public void reserve(int num)
        {
        }

        public void reverse()
        {
            this.Reverse();
        }

        /// <summary>
        /// Swaps values pairwise from both ends rather than relinking nodes. For [1,2,3,4] it swaps
        /// 1 with 4, then 2 with 3, then stops when i=2 passes j=1. For an odd count the middle
        /// value stays put.
        /// </summary>
        public void Reverse()
        {
            LinkedListNode<T> frontNode = First;
            LinkedListNode<T> lastNode = Last;

            for (int i = 0, j = Count - 1; i < j; ++i, --j)
            {
                if (frontNode == null || lastNode == null)
                    break;
                T tmp = frontNode.Value;
                frontNode.Value = lastNode.Value;
                lastNode.Value = tmp;
                frontNode = frontNode.Next;
                lastNode = lastNode.Previous;
            }
        }

        public bool remove(T v, int start = 0)
        {
            return Remove(v, start);
        }

        public void clear()
        {
            Clear();
        }

        public int length()
        {
            return Count;
        }

        public bool isEmpty()
        {
            return Count == 0;
        }

        public int size()
        {
            return Count;
        }

        public void append(T value)
        {
            AddLast(value);
        }

        public void push_back(T value)
        {
            AddLast(value);
        }

        /// <summary>
        /// Appends source's values in order, fetching each one by ElementAt, so each fetch walks
        /// source from its head.
        /// </summary>
        public void append(CommonArray<T> source)
        {
            for (int i = 0; i < source.Count; ++i)
            {
                this.AddLast(source.ElementAt(i));
            }
        }

        /// <summary>
        /// Only shrinks the list, by removing from the end until Count equals length. A length at
        /// or above Count leaves the list unchanged.
        /// </summary>
        public void setPhysicalLength(int length)
        {
            if (length == 0)
                this.clear();
            while (length < Count)
                RemoveLast();
        }

        public void setLogicalLength(int length)
        {
        }

        public void setGrowLength(int length)
        {
        }

        /// <summary>
        /// The storage is the list itself, so its physical length is Count.
        /// </summary>
        public int physicalLength()
        {
            return Count;
        }

        /// <summary>
        /// No grow step is kept (see setGrowLength), so this is 0.
        /// </summary>
        public int growLength()
        {
            return 0;
        }

        /// <summary>
        /// Removes the first element equal to v at position start or later.
        /// </summary>
        public bool Remove(T v, int start)
        {
            int index = -1;
            if (!find(v, ref index, start)) return false;
            removeAt(index);
            return true;
        }

        public int logicalLength()
        {
            return Count;
        }

        /// <summary>
        /// Grows by appending defaultvalue or shrinks by removing from the end. For example, with
        /// Count 3, resize(5, x) adds two x values, and resize(1, x) removes the last two elements.
        /// </summary>
        public void resize(int newSize, T defaultvalue)
        {
            if (newSize == 0)
            {
                Clear();
                return;
            }

            int n = newSize - Count;
            if (n > 0)
            {
                for (int i = 0; i < n; ++i)
                {
                    AddLast(defaultvalue);
                }
            }
            else if (n < 0)
            {
                n = -n;
                for (int i = 0; i < n; ++i)
                {
                    RemoveLast();
                }
            }
        }

        public void setAll(T value)
        {
            LinkedListNode<T> node = First;
            while (node != null)
            {
                node.Value = value;
                node = node.Next;
            }
        }

        /// <summary>
        /// Throws only for index &gt;= Count. A negative index passes that check, no node matches,
        /// and nothing is written.
        /// </summary>
        public void setAt(int index, T value)
        {
            if (index >= Count)
                throw new IndexOutOfRangeException();
            int i = 0;
            LinkedListNode<T> node = First;
            while (node != null)
            {
                if (i == index)
                {
                    node.Value = value;
                    break;
                }
                node = node.Next;
                ++i;
            }
        }

        /// <summary>
        /// Inserts before the element now at index, so value takes position index and later
        /// elements shift by one. index == Count throws, so use append to add at the end.
        /// </summary>
        public void insertAt(int index, T value)
        {
            if (index >= Count)
                throw new IndexOutOfRangeException();
            int i = 0;
            LinkedListNode<T> node = First;
            while (node != null)
            {
                if (i == index)
                {
                    AddBefore(node, value);
                    break;
                }
                node = node.Next;
                ++i;
            }
        }

        /// <summary>
        /// Confirms that iter belongs to this list by scanning from First before calling AddBefore.
        /// If iter is not found, nothing is inserted.
        /// </summary>
        public void insert(LinkedListNode<T> iter, T value)
        {
            LinkedListNode<T> node = First;
            while (node != null)
            {
                if (node == iter)
                {
                    AddBefore(node, value);
                    break;
                }
                node = node.Next;
            }
        }

        /// <summary>
        /// Removes the node at index. As with setAt, only index &gt;= Count throws.
        /// </summary>
        public void removeAt(int index)
        {
            if (index >= Count)
                throw new IndexOutOfRangeException();
            int i = 0;
            LinkedListNode<T> node = First;
            while (node != null)
            {
                if (i == index)
                {
                    Remove(node);
                    break;
                }
                node = node.Next;
                ++i;
            }
        }

        /// <summary>
        /// Removes the inclusive range start..end. For [a,b,c,d,e], start 1 and end 3 removes b, c
        /// and d, leaving [a,e].
        /// </summary>
        public void removeSubArray(int start, int end)
        {
            if (start >= Count || end >= Count || start > end)
                throw new IndexOutOfRangeException();
            int i = 0;
            LinkedListNode<T> frontNode = null;
            LinkedListNode<T> curNode = First;
            LinkedListNode<T> lastNode = null;
            while (curNode != null)
            {
                if (i == start)
                {
                    frontNode = curNode;
                }
                if (i == end)
                {
                    lastNode = curNode;
                    break;
                }
                curNode = curNode.Next;
                ++i;
            }
            if (lastNode == null)
                throw new NullReferenceException();

            // Moves to the node just past the range, which becomes the exclusive stop. When end is
            // the last element this is null, and the loop runs to the list's end.
            lastNode = lastNode.Next;
            
            for (curNode = frontNode; curNode != null; )
            {
                if (curNode == lastNode)
                    break;
                // Saves Next before removal, because a removed node's Next is cleared.
                LinkedListNode<T> nextNode = curNode.Next;
                this.Remove(curNode);
                curNode = nextNode;
            }
        }

        /// <summary>
        /// ElementAt throws ArgumentOutOfRangeException for an index outside 0..Count-1.
        /// </summary>
        public T at(int index)
        {
            return this.ElementAt(index);
        }

        public void copy (int index, CommonArray<T> array, int src_index, int size, T defalut_value = default)
        {
            CommonArray<T>.copy(this, index, array, src_index, size, defalut_value);
        }

        /// <summary>
        /// Sets dist to exactly dist_index + size elements, then overwrites dist[dist_index..] with
        /// size values taken from src starting at src_index. For example, dist with 10 elements,
        /// dist_index 2 and size 3 leaves dist with 5 elements, of which 2..4 are copied. A shorter
        /// dist is padded with defalut_value first. src must hold at least src_index + size
        /// elements.
        /// </summary>
        public static void copy(CommonArray<T> dist, int dist_index, CommonArray<T> src, int src_index, int size, T defalut_value)
        {
            dist.resize(dist_index + size, defalut_value);

            int i = 0;
            LinkedListNode<T> iter = dist.First;
            while(iter != null)
            {
                if (i == dist_index)
                    break;
                iter = iter.Next;
                ++i;
            }

            i = 0;
            LinkedListNode<T> srcIter = src.First;
            while (srcIter != null)
            {
                if (i == src_index)
                    break;
                srcIter = srcIter.Next;
                ++i;
            }

            // Both iterators advance together, one node per copied value.
            for (i = 0; i < size; ++i)
            {
                iter.Value = srcIter.Value;
                iter = iter.Next;
                srcIter = srcIter.Next;
            }
        }
        #endregion

    }
}
