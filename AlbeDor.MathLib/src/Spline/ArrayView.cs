/*
 * Pairs a ListWrapper with a separately stored element count so callers can treat the wrapper as a
 * fixed-size array. A view either wraps an existing wrapper or allocates a new List filled with
 * one value. The copy constructor reuses the source's wrapper rather than duplicating it. Reads
 * and writes go through the indexer to the wrapper, while size() and isEmpty() report the stored
 * count. The static Mem helpers forward range fills to the wrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib.Hatch;

namespace AlbeDor.MathLib.Spline
{
    class ArrayView<T>
    {
        /// <summary>
        /// Backing storage; it is null for a default-constructed or reset view, and in that state
        /// the indexer throws.
        /// </summary>
        private ListWrapper<T> m_pointer;
        /// <summary>
        /// Logical count reported by size(); it is stored apart from the wrapper and never checked
        /// against it.
        /// </summary>
        private int m_size;

        public bool isEmpty()
        {
            return m_size == 0;
        }

        public ListWrapper<T> data()
        {
            return m_pointer;
        }

        public ArrayView()
        {
            m_pointer = null;
            m_size = 0;
        }

        public ArrayView(ListWrapper<T> ar, int size)
        {
            m_pointer = ar;
            m_size = size;
        }

        public ArrayView(ArrayView<T> from)
        {
            // Both views then share one wrapper, so a write through either one is seen by the
            // other.
            m_pointer = from.m_pointer;
            m_size = from.m_size;
        }

        public ArrayView(int count, T dvalue)
        {
            List<T> list = new List<T>();
            for (int i = 0; i < count; i++)
                list.Add(dvalue);

            ListWrapper<T> lw = new ListWrapper<T>(list);
            m_pointer = lw;
            m_size = count;
        }

        /// <summary>
        /// Replaces the previous wrapper with a new one holding size copies of dvalue; the old
        /// wrapper is dropped, not cleared.
        /// </summary>
        public void Alloc(int size, T dvalue)
        {
            List<T> list = new List<T>();
            for(int i = 0; i < size; i++)
                list.Add(dvalue);

            ListWrapper<T> lw = new ListWrapper<T>(list);
            m_pointer = lw;
            m_size = size;
        }

        public static ArrayView<RegionPoint3D> AllocForPoint3d(int size)
        {
            List<RegionPoint3D> list = new List<RegionPoint3D>();
            for (int i = 0; i < size; i++)
                list.Add(new RegionPoint3D());

            return new ArrayView<RegionPoint3D>() { m_pointer = new ListWrapper<RegionPoint3D>(list), m_size = size };
        }

        public static ArrayView<T> AllocForT(int size, T dvalue)
        {
            List<T> list = new List<T>();
            for (int i = 0; i < size; i++)
                list.Add(dvalue);

            return new ArrayView<T>() { m_pointer = new ListWrapper<T>(list), m_size = size };
        }

        public List<T> MakeList()
        {
            List<T> list = new List<T>();
            if (m_pointer == null)
                return list;
            // Copies only the first m_size elements, so a view without storage gives an empty
            // list.
            for (int i = 0; i < m_size; i++)
            {
                list.Add(m_pointer[i]);
            }
            return list;
        }

        public void reset()
        {
            m_pointer = null;
            m_size = 0;
        }

        public int size()
        {
            return m_size;
        }

        public T this[int i]
        {
            get
            {
                // Only a null wrapper is checked; the index goes straight to the wrapper and is
                // not compared with m_size.
                if (m_pointer == null)
                {
                    throw new NullReferenceException();
                }
                return m_pointer[i];
            }
            set
            {
                if (m_pointer == null)
                {
                    throw new NullReferenceException();
                }
                m_pointer[i] = value;
            }
        }

        public static ArrayView<T> constViewOf(List<T> array)
        {
            ListWrapper<T> w = new ListWrapper<T>(array);
            return new ArrayView<T>(w, w.size());
        }

        public static ArrayView<double> constViewOf(KnotVector iknot)
        {
            return new ArrayView<double>(new ListWrapper<double>(iknot.getArray()), iknot.length());
        }

        public static void MemSetValue(ListWrapper<T> oDst, int iCount, T v)
        {
             oDst.setRangeValue(iCount, v);
        }

        public static void MemzeroT(ListWrapper<double> oDst, int iCount)
        {
            oDst.setRangeValue(iCount, 0);
        }

    }
}
