/*
 * Doubly linked list that exposes its nodes, so callers can insert, remove and splice in constant
 * time. This includes moving whole lists at once or replacing a run of nodes. The list keeps only
 * First and Last, with no count, and no operation checks that a node belongs to this list.
 * Whole-list operations link the other list's nodes in directly instead of copying them, so that
 * list then shares nodes with this one.
 */
using System.Collections.Generic;

namespace ThreeJs4Net
{
    public sealed class LightLinkedList<T>
    {
        internal LightLinkedListNode<T> First;
        internal LightLinkedListNode<T> Last;

        internal LightLinkedListNode<T> AddAfter(LightLinkedListNode<T> node, T data)
        {
            LightLinkedListNode<T> lightLinkedListNode2 = new LightLinkedListNode<T>();
            lightLinkedListNode2.Value = data;
            return AddAfter(node, lightLinkedListNode2);
        }

        /// <summary>
        /// Links newNode between node and node's successor, and moves Last forward when node was
        /// the tail.
        /// </summary>
        internal LightLinkedListNode<T> AddAfter(LightLinkedListNode<T> node, LightLinkedListNode<T> newNode)
        {
            newNode.Next = node.Next;
            newNode.Pre = node;
            if (node.Next != null)
            {
                node.Next.Pre = newNode;
            }
            node.Next = newNode;
            if (node == Last)
            {
                Last = newNode;
            }
            return newNode;
        }

        internal LightLinkedListNode<T> AddBefore(LightLinkedListNode<T> node, T data)
        {
            LightLinkedListNode<T> lightLinkedListNode2 = new LightLinkedListNode<T>();
            lightLinkedListNode2.Value = data;
            return AddBefore(node, lightLinkedListNode2);
        }

        /// <summary>
        /// Links newNode in front of node, and moves First back when node was the head.
        /// </summary>
        internal LightLinkedListNode<T> AddBefore(LightLinkedListNode<T> node, LightLinkedListNode<T> newNode)
        {
            newNode.Pre = node.Pre;
            newNode.Next = node;
            if (node.Pre != null)
            {
                node.Pre.Next = newNode;
            }
            node.Pre = newNode;
            if (node == First)
            {
                First = newNode;
            }
            return newNode;
        }

        /// <summary>
        /// Unlinks the node by joining its neighbours, and moves First or Last when the node was at
        /// an end. The removed node keeps its own Pre and Next links. Removing the only node leaves
        /// both First and Last null.
        /// </summary>
        internal void Remove(LightLinkedListNode<T> rmvNode)
        {
            if (rmvNode.Pre == null)
            {
                First = rmvNode.Next;
                if (First != null)
                {
                    First.Pre = null;
                }
            }
            else
            {
                rmvNode.Pre.Next = rmvNode.Next;
            }
            if (rmvNode.Next == null)
            {
                Last = rmvNode.Pre;
                if (Last != null)
                {
                    Last.Next = null;
                    return;
                }
            }
            else
            {
                rmvNode.Next.Pre = rmvNode.Pre;
            }
        }

        internal void AddLast(T val)
        {
            LightLinkedListNode<T> lightLinkedListNode = new LightLinkedListNode<T>();
            lightLinkedListNode.Value = val;
            AddLast(lightLinkedListNode);
        }

        /// <summary>
        /// On an empty list the node becomes both First and Last; otherwise it is linked after the
        /// old tail. node.Next is left as it was passed in.
        /// </summary>
        internal void AddLast(LightLinkedListNode<T> node)
        {
            if (Last == null)
            {
                First = node;
            }
            else
            {
                node.Pre = Last;
                Last.Next = node;
            }
            Last = node;
        }

        /// <summary>
        /// Appends the other list's chain as it is and takes Last from newList.
        /// </summary>
        internal void AddLast(LightLinkedList<T> newList)
        {
            if (Last == null)
            {
                First = newList.First;
            }
            else
            {
                newList.First.Pre = Last;
                Last.Next = newList.First;
            }
            Last = newList.Last;
        }

        /// <summary>
        /// Splices list's whole chain between node and node's successor, and updates Last when node
        /// was the tail. list must be non-empty.
        /// </summary>
        internal void AddAfter(LightLinkedListNode<T> node, LightLinkedList<T> list)
        {
            list.First.Pre = node;
            list.Last.Next = node.Next;
            if (node.Next != null)
            {
                node.Next.Pre = list.Last;
            }
            node.Next = list.First;
            if (node == Last)
            {
                Last = list.Last;
            }
        }

        internal LightLinkedListNode<T> AddFirst(T val)
        {
            LightLinkedListNode<T> lightLinkedListNode = new LightLinkedListNode<T>();
            lightLinkedListNode.Value = val;
            return AddFirst(lightLinkedListNode);
        }

        /// <summary>
        /// Puts node at the head and clears its Pre. On an empty list the node also becomes Last.
        /// </summary>
        internal LightLinkedListNode<T> AddFirst(LightLinkedListNode<T> node)
        {
            node.Next = First;
            if (First != null)
            {
                First.Pre = node;
            }
            else
            {
                Last = node;
            }
            First = node;
            First.Pre = null;
            return node;
        }

        /// <summary>
        /// Prepends list's chain. list must be non-empty because its First and Last are
        /// dereferenced.
        /// </summary>
        internal void AddFirst(LightLinkedList<T> list)
        {
            list.Last.Next = First;
            if (First != null)
            {
                First.Pre = list.Last;
            }
            else
            {
                Last = list.Last;
            }
            First = list.First;
            list.First.Pre = null;
        }

        /// <summary>
        /// Replaces the run from first to last with newList's chain: in A B C D, Swap(B, C, list of
        /// X) gives A X D. When newList is null or empty the run is cut out, so A B C D becomes A
        /// D. First or Last moves when the run touched an end.
        /// </summary>
        internal void Swap(LightLinkedListNode<T> first, LightLinkedListNode<T> last, LightLinkedList<T> newList)
        {
            LightLinkedListNode<T> nf = newList?.First;
            LightLinkedListNode<T> nl = newList?.Last;

            if (nf == null)
            {
                if (first == First)
                {
                    First = last.Next;
                }
                else
                {
                    first.Pre.Next = last.Next;
                }
                if (last == Last)
                {
                    Last = first.Pre;
                    return;
                }
                else
                {
                    last.Next.Pre = first.Pre;
                    return;
                }
            }
            if (first.Pre != null)
            {
                first.Pre.Next = nf;
            }
            if (last.Next != null)
            {
                last.Next.Pre = nl;
            }
            nf.Pre = first.Pre;
            nl.Next = last.Next;

            if (first == First)
            {
                First = nf;
            }
            if (last == Last)
            {
                Last = nl;
            }
        }

        /// <summary>
        /// Does the same replacement for the run bounded by oldList's First and Last. Both lists
        /// must be non-empty, and oldList's end nodes keep pointing at their old neighbours.
        /// </summary>
        internal void Swap(LightLinkedList<T> oldList, LightLinkedList<T> newList)
        {
            LightLinkedListNode<T> of = oldList.First;
            LightLinkedListNode<T> ol = oldList.Last;
            LightLinkedListNode<T> nf = newList.First;
            LightLinkedListNode<T> nl = newList.Last;

            if (of.Pre != null)
            {
                of.Pre.Next = nf;
            }
            if (ol.Next != null)
            {
                ol.Next.Pre = nl;
            }
            nf.Pre = of.Pre;
            nl.Next = ol.Next;

            if (of == First)
            {
                First = nf;
            }
            if (ol == Last)
            {
                Last = nl;
            }
        }

        /// <summary>
        /// Walks from First along Next and collects the nodes in order.
        /// </summary>
        private LightLinkedListNode<T>[] ToArray()
        {
            List<LightLinkedListNode<T>> _a = new List<LightLinkedListNode<T>>();
            for (var cursor = First; cursor != null; cursor = cursor.Next)
            {
                _a.Add(cursor);
            }

            return _a.ToArray();
        }
    }

    /// <summary>
    /// List node with links to both neighbours. A null Pre or Next marks an end of the list.
    /// </summary>
    public sealed class LightLinkedListNode<T>
    {
        internal LightLinkedListNode<T> Next;
        internal LightLinkedListNode<T> Pre;
        internal T Value;
    }
}
