/*
 * Index-based set, remove and insert on a LinkedList. Each one walks the list from its first node,
 * counting positions, so a call costs time linear in the list length.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Hatch
{
    class CommonArrayUtil
    {
        public static void SetAt<T>(ref LinkedList<T> target, int index, T value)
        {
            // An index at or past Count throws; a negative index matches no node, so the call
            // changes nothing.
            if (index >= target.Count())
            {
                throw new System.IndexOutOfRangeException();
            }
            int pos = 0;
            var cur = target.First;
            while (cur != null)
            {
                if(pos == index)
                {
                    // Only the node at index is changed, though the walk carries on to the end of
                    // the list.
                    cur.Value = value;
                }
                cur = cur.Next;
                ++pos;
            }
        }
        public static void RemoveAt<T>(ref LinkedList<T> target, int index)
        {
            if (index >= target.Count())
            {
                throw new System.IndexOutOfRangeException();
            }
            int pos = 0;
            var cur = target.First;
            while (cur != null)
            {
                if (pos == index)
                {
                    target.Remove(cur);
                }
                cur = cur.Next;
                ++pos;
            }
        }
        public static void InsertAt<T>(ref LinkedList<T> target, int index, T value)
        {
            if (index >= target.Count())
            {
                throw new System.IndexOutOfRangeException();
            }
            int pos = 0;
            var cur = target.First;
            while (cur != null)
            {
                if (pos == index)
                {
                    // The new value goes before the node at index, so index must name an existing
                    // node; inserting at Count, after the last node, throws instead.
                    target.AddBefore(cur, value);
                }
                cur = cur.Next;
                ++pos;
            }
        }
    }
}
