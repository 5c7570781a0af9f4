/*
 * Provides pointer-style storage helpers and a 3D NURBS curve wrapper. ListWrapper is the shared
 * building block: it pairs a List with a start offset, so TriDiagonalMatrix and MatrixView both
 * index through it, and several wrappers can alias one list so that a write through one is seen by
 * all. ListUtils grows or shrinks lists in place. NurbCurve3d holds no curve state of its own and
 * forwards every call to the NurbCurve3DImpl in m_impl, which each constructor creates with 3 as
 * its first argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using AlbeDor.MathLib.Hatch;
using static AlbeDor.MathLib.Spline.MathLibraryUtils;

namespace AlbeDor.MathLib.Spline
{
    /// <summary>
    /// Stores only the three diagonals of a square matrix in one flat list, so memory grows as
    /// 3*dim-2 instead of dim*dim.
    /// </summary>
    internal class TriDiagonalMatrix
    {
        private List<double> m_storage;
        private ListWrapper<double> m_pStartItem;
        private int m_dim;

        /// <summary>
        /// Row y is laid out contiguously at indices 3y-1 through 3y+1, so (0,0) maps to 0, (1,0)
        /// to 2, (1,1) to 3 and (1,2) to 4. The mapping is meaningful only for cells with |x-y|
        /// &lt;= 1.
        /// </summary>
        public int itemIndex(int x, int y)
        {
            return y * 3 + (x - y);
        }

        public TriDiagonalMatrix(int dim)
        {
            m_storage = new List<double>();
            // The last diagonal cell marks the end of the storage. With dim = 4 it maps to 9, so
            // the list holds 10 zeros.
            int len = itemIndex(dim - 1, dim - 1) + 1;
            for (int i = 0; i < len; ++i)
            {
                m_storage.Add(0.0);
            }
            // All reads and writes go through this wrapper, so an index outside the list throws
            // IndexOutOfRangeException rather than failing silently.
            m_pStartItem = new ListWrapper<double>(m_storage);
            m_dim = dim;
        }

        public void
        set(int x, int y, double value)
        {
            m_pStartItem[itemIndex(x, y)] = value;
        }
        public double
        at(int x, int y)
        {
            return m_pStartItem[itemIndex(x, y)];
        }
        public int
        dim()
        {
            return m_dim;
        }
    }


    internal class ListUtils
    {
        /// <summary>
        /// Truncates or pads the list in place to exactly length items, appending value for each
        /// new slot. For a reference type T, every padded slot holds the same object.
        /// </summary>
        public static void
        setLogicalLength<T>(List<T> N, int length, T value)
        {

            int newSize = length;
            if (N.Count > newSize)
            {
                int erase_num = (N.Count - newSize);
                N.RemoveRange(newSize, erase_num);
            }
            else if (N.Count < newSize)
            {
                int insert_num = newSize - (N.Count);
                for (int i = 0; i < insert_num; ++i)
                {
                    N.Add(value);
                }
            }
        }

        /// <summary>
        /// Works like setLogicalLength, but creates a separate RegionPoint3D for each new slot, so
        /// padded points never alias one another.
        /// </summary>
        public static void
        setLogicalLengthForPoint3D(List<RegionPoint3D> N, int length)
        {
            int newSize = length;
            if (N.Count > newSize)
            {
                int erase_num = (N.Count - newSize);
                N.RemoveRange(newSize, erase_num);
            }
            else if (N.Count < newSize)
            {
                int insert_num = newSize - (N.Count);
                for (int i = 0; i < insert_num; ++i)
                {
                    N.Add(new RegionPoint3D());
                }
            }
        }

        /// <summary>
        /// Works like setLogicalLength, but each padded slot gets its own new FitData instance.
        /// </summary>
        public static void
        setLogicalLengthForFitdata(List<NurbCurve3DImpl.FitData> N, int length)
        {
            int newSize = length;
            if (N.Count > newSize)
            {
                int erase_num = (N.Count - newSize);
                N.RemoveRange(newSize, erase_num);
            }
            else if (N.Count < newSize)
            {
                int insert_num = newSize - (N.Count);
                for (int i = 0; i < insert_num; ++i)
                {
                    N.Add(new NurbCurve3DImpl.FitData());
                }
            }
        }
    }

    /// <summary>
    /// Acts like a pointer into a List: m_start is the offset, and indexing is relative to it.
    /// Wrappers made by +, - or the copy constructor share the same list.
    /// </summary>
    internal class ListWrapper<T>
    {
        int m_start;
        List<T> m_raw = new List<T>();

        // construct
        public ListWrapper(ListWrapper<T> from, int step = 0)
        {
            m_raw = from.m_raw;
            m_start = from.m_start + step;
        }

        public ListWrapper(List<T> ar)
        {
            m_raw = ar;
            m_start = 0;
        }

        // companion function
        static public ListWrapper<T> CopyFrom(ListWrapper<T> from)
        {
            // The copy points at the same list and offset, so writes through it are visible
            // through the source.
            return new ListWrapper<T>(from.m_raw) { m_start = from.m_start };
        }
        /// <summary>
        /// Copies count elements starting at each wrapper's own offset. If either side runs past
        /// its list, it throws partway through and leaves the copied prefix in place.
        /// </summary>
        static public void MemcpyT(ListWrapper<T> dst, ListWrapper<T> src, int count)
        {
            for (int i = 0; i < count; ++i)
            {
                dst[i] = src[i];
            }
        }

        public int step()
        {
            return m_start;
        }

        public void setRangeValue(int count, T value)
        {
            // Stops early at the end of the list, so a count that reaches past the end fills only
            // the remaining elements and does not throw.
            for (int k = m_start, i = 0; k < m_raw.Count && i < count; ++k, ++i)
            {
                m_raw[k] = value;
            }
        }

        /// <summary>
        /// Returns the length of the whole underlying list, not the number of elements left after
        /// m_start.
        /// </summary>
        public int size()
        {
            return m_raw.Count;
        }

        public T this[int i]
        {
            get
            {
                if (m_raw == null)
                {
                    throw new NullReferenceException();
                }
                // The bounds check uses the absolute position, so a negative i is accepted as long
                // as i + m_start is still within the list.
                int inner_i = i + m_start;
                if (inner_i >= 0 && inner_i < m_raw.Count())
                {
                    return m_raw.ElementAt(inner_i);
                }
                else
                {
                    throw new IndexOutOfRangeException("Index out of range");
                }
            }
            set
            {
                if (m_raw == null)
                {
                    throw new NullReferenceException();
                }
                int inner_i = i + m_start;
                if (inner_i >= 0 && inner_i < m_raw.Count())
                {
                    m_raw[inner_i] = value;
                }
                else
                {
                    throw new IndexOutOfRangeException("Index out of range");
                }
            }
        }

        public static ListWrapper<T> operator +(ListWrapper<T> p, int step)
        {
            return new ListWrapper<T>(p, step);
        }

        public static ListWrapper<T> operator -(ListWrapper<T> p, int step)
        {
            return new ListWrapper<T>(p, -step);
        }

        /// <summary>
        /// Gives the distance between two offsets, like pointer subtraction. It does not check that
        /// both wrappers share a list.
        /// </summary>
        public static int operator -(ListWrapper<T> lhs, ListWrapper<T> rhs)
        {
            return lhs.m_start - rhs.m_start;
        }

        /// <summary>
        /// Scans from's list from from.m_start up to, but not including, to.m_start, and returns a
        /// wrapper at the first element greater than ivalue. For example, with [0,0,1,2,2], from at
        /// 0, to at 5 and ivalue 1, the result is offset 3. If no element is greater, the offset is
        /// the full length of to's list.
        /// </summary>
        public static ListWrapper<double>
        upper_bound(ListWrapper<double> from, ListWrapper<double> to, double ivalue)
        {
            int size = to.m_raw.Count;
            for (int i = from.m_start; i < to.m_start; i++)
            {
                if (from.m_raw[i] > ivalue)
                {
                    size = i;
                    break;
                }
            }
            return new ListWrapper<double>(from.m_raw) + size;
        }
    }

    /// <summary>
    /// Views a row-major block of storage as rows by cols. Row i begins cols*i elements past
    /// m_pointer.
    /// </summary>
    internal class MatrixView<T>
    {
        public ListWrapper<T> m_pointer;
        public int[] m_size = new int[2];
        // constructor
        public MatrixView(ListWrapper<T> pointer, int irows, int icols)
        {
            m_pointer = pointer;
            m_size[0] = irows;
            m_size[1] = icols;
        }

        /// <summary>
        /// An empty view gives a 0 by 0 matrix with a null pointer, so empty() is true and indexing
        /// a row throws NullReferenceException.
        /// </summary>
        public MatrixView(ArrayView<T> view, int irows, int icols)
        {
            if (view.isEmpty())
            {
                m_pointer = null;
                m_size[0] = 0;
                m_size[1] = 0;
                return;
            }
            m_pointer = view.data();
            m_size[0] = irows;
            m_size[1] = icols;
        }

        /// <summary>
        /// Allocates its own list of rows*cols copies of dvalue instead of viewing existing
        /// storage.
        /// </summary>
        public MatrixView(int rows, int cols, T dvalue)
        {
            List<T> data = new List<T>();
            int len = rows * cols;
            for (int i = 0; i < len; i++)
            {
                data.Add(dvalue);
            }
            ListWrapper<T> marrptr = new ListWrapper<T>(data);
            m_pointer = marrptr;
            m_size[0] = rows;
            m_size[1] = cols;
        }

        // operators
        public ListWrapper<T> this[int i]
        {
            get
            {
                if (m_pointer == null)
                {
                    throw new NullReferenceException();
                }
                // The returned wrapper shares the matrix storage, so m[i][j] = v writes into the
                // matrix itself.
                return m_pointer + i * m_size[1];
            }
        }
        // access
        public ListWrapper<T> data()
        {
            return m_pointer;
        }
        public int rows()
        {
            return m_size[0];
        }
        public int cols()
        {
            return m_size[1];
        }
        /// <summary>
        /// iDim 0 gives the row count and iDim 1 the column count. Any other value throws.
        /// </summary>
        public int size(int iDim)
        {
            return m_size[iDim];
        }
        public int size()
        {
            return m_size[0] * m_size[1];
        }
        public bool empty()
        {
            return m_size[0] == 0 || m_size[1] == 0;
        }

        /// <summary>
        /// The row view covers exactly cols elements and shares storage with the matrix.
        /// </summary>
        public ArrayView<T> getRow(int iIdx)
        {
            return new ArrayView<T>(m_pointer + (iIdx * m_size[1]), m_size[1]);
        }
    }

    /// <summary>
    /// Exposes a 3D NURBS curve by forwarding each call to m_impl.
    /// </summary>
    internal class NurbCurve3d : RegionCurve3d
    {
        public NurbCurve3DImpl m_impl;
        /// <param name="startTangent">Specify null to slect default end condition</param>
        /// <param name="endTangent">Specify null to select default end condition</param>
        /// <param name="startTangentDefined">Specify false to slect default end condition for interpClamped method</param>
        /// <param name="endTangentDefined">end tangent defined flag</param>
        public NurbCurve3d(List<RegionPoint3D> fitPoints, RegionVector3D startTangent, RegionVector3D endTangent,
                                                bool startTangentDefined, bool endTangentDefined,
                                                NurbCurve3DImpl.KnotParameterization knotParam,
                                                CommonTol fitTolerance = null)
        {
            // Builds the curve by interpolating the fit points, using the given end tangents and
            // knot parameterization.
            m_impl = new NurbCurve3DImpl(3, fitPoints, startTangent, endTangent,
                                                     startTangentDefined, endTangentDefined, knotParam, fitTolerance);
        }
        public NurbCurve3d(int degree, KnotVector knots, List<RegionPoint3D> cntrlPnts, List<double> weights,
                                                bool isPeriodic = false)
        {
            // Builds the curve directly from the given degree, knots, control points and weights.
            m_impl = new NurbCurve3DImpl(3, degree, knots, cntrlPnts, weights, isPeriodic);
        }
        public NurbCurve3d()
        {
            m_impl = new NurbCurve3DImpl(3);
        }

        public void
        getDefinitionData(ref int degree, ref bool rational, ref bool periodic, ref KnotVector knots,
                                ref List<RegionPoint3D> controlPoints, ref List<double> weights)
        {

            // The ref arguments are overwritten with the curve's current definition, so callers
            // must pass variables that can receive the results.
            m_impl.getDefinitionData(ref degree, ref rational, ref periodic, ref knots, ref controlPoints, ref weights);
        }

        /// <summary>
        /// build fit data if not exists
        /// </summary>
        /// <param name="knotParam">knot parameter</param>
        /// <returns>status</returns>
        public bool
        buildFitData(NurbCurve3DImpl.KnotParameterization knotParam = NurbCurve3DImpl.KnotParameterization.kChord)
        {
            // If no knotParam is given, chord-length parameterization (kChord) is used.
            return m_impl.buildFitData(knotParam);
        }

        public bool
        getFitData(ref List<RegionPoint3D> fitPoints, ref CommonTol fitTolerance,
                                 ref bool tangentsExist, ref RegionVector3D startTangent, ref RegionVector3D endTangent,
                                 ref NurbCurve3DImpl.KnotParameterization knotParam)
        {
            // This overload also returns the knot parameterization. The bool result from the
            // implementation is passed through unchanged.
            return m_impl.getFitData(ref fitPoints, ref fitTolerance,
                                                   ref tangentsExist, ref startTangent, ref endTangent, ref knotParam);
        }
        public bool
        getFitData(ref List<RegionPoint3D> fitPoints, ref CommonTol fitTolerance,
                                 ref bool tangentsExist, ref RegionVector3D startTangent, ref RegionVector3D endTangent)
        {
            // Same as the overload above, but without reporting the knot parameterization.
            return m_impl.getFitData(ref fitPoints, ref fitTolerance,
                                                   ref tangentsExist, ref startTangent, ref endTangent);
        }

        public void getInterval(ref RegionInterval invv)
        {
            // Fills invv with the curve's parameter interval.
            m_impl.getInterval(ref invv);
        }

        /// <summary>
        /// This function returns a copy of KnotVector that is stored by the curve
        /// </summary>
        public KnotVector
        knots()
        {
            // Returns whatever m_impl.knots() gives, without further processing.
            return m_impl.knots();
        }
    }
}
