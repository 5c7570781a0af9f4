using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib.Hatch;

namespace AlbeDor.MathLib.Spline
{
    /// <summary>
    /// Sorted list of knot values with a tolerance. Two knots closer than m_Tolerance count as one
    /// knot for multiplicity, interval counting and lookups.
    /// </summary>
    class KnotVector
    {
        public const double globalKnotTolerance = 1e-9;
        /// <summary>
        /// The same knot tolerance applied in both directions, for two-parameter use.
        /// </summary>
        public static RegionVector2D globalKnotTolerance2d = new RegionVector2D(globalKnotTolerance, globalKnotTolerance);
        private List<Double> m_Data = new List<double>();
        private double m_Tolerance;

        //
        // Constructors
        //
        public KnotVector(double tol = globalKnotTolerance)
        {
            m_Tolerance = tol;
        }

        /**
        * Constructor
        * @param size: initial size of knot vector
        * @param growSize: grow size of knot vector
        * @param tol: tolerance of knot vector
        */
        public KnotVector(int size, int growSize, double tol = globalKnotTolerance)
        {
            m_Tolerance = tol;
        }

        /**
        * Constructor
        * @param size: initial size of knot vector
        * @param source: source knot array
        * @param tol: tolerance of knot vector
        */
        public KnotVector(int size, double[] source, double tol = globalKnotTolerance)
        {
            m_Tolerance = tol;
            m_Data.Clear();
            for (int i = 0; i < size; i++)
                m_Data.Add(source[i]);
        }

        /**
        * Copy constructor (with global plus multiplicity)
        * @param plusMult: global plus multiplicity
        * @param source: source knot vector
        */
        public KnotVector(int plusMult, KnotVector source)
        {
            m_Tolerance = source.m_Tolerance;
            for (int ii = source.length() * plusMult, i = 0; i < ii; i++)
                m_Data.Add(0);
            for (int i = 0; i < source.length(); i++)
                for (int j = 0; j < plusMult; j++)
                    m_Data[i * plusMult + j] = source[i];
        }

        public KnotVector(KnotVector source)
        {
            m_Data = new List<double>(source.m_Data);
            m_Tolerance = source.m_Tolerance;
        }

        /**
        * Copy constructor
        * @param List<Double>& source: source knot array
        * @param tol: tolerance of knot vector
        */
        public KnotVector(List<Double> source, double tol = globalKnotTolerance)
        {
            m_Data = new List<double>(source);
            m_Tolerance = tol;
        }

        //
        // Public methods
        //

        public KnotVector CopyFrom(KnotVector knotVector)
        {
            if (object.ReferenceEquals(this, knotVector))
                return this;
            m_Data = new List<double>(knotVector.m_Data);
            m_Tolerance = knotVector.m_Tolerance;
            return this;
        }

        /// <summary>
        /// Keeps the current tolerance; only the values are replaced.
        /// </summary>
        public KnotVector CopyFrom(List<Double> dblArray)
        {
            m_Data = new List<double>(dblArray);
            return this;
        }

        public double this[int index]
        {
            get
            {
                if (index >= 0 && index < m_Data.Count())
                {
                    return m_Data.ElementAt(index);
                }
                else
                {
                    throw new IndexOutOfRangeException("Index out of range");
                }
            }
            set
            {
                if (index >= 0 && index < m_Data.Count())
                {
                    m_Data[index] = value;
                }
                else
                {
                    throw new IndexOutOfRangeException("Index out of range");
                }
            }
        }

        /**
        * Check whether the given KV is the same as another
        */
        public Boolean isEqualTo(KnotVector knotVector)
        {
            // Knot values are compared exactly, not within the tolerance, and the tolerances must
            // also match exactly.
            return m_Tolerance == knotVector.m_Tolerance
                && m_Data.SequenceEqual(knotVector.m_Data);
        }

        /**
        * Get the initial parameter of the vector
        */
        public double startParam()
        {
            return m_Data.First();
        }
        /**
        * Get the ending parameter of the vector
        */
        public double endParam()
        {
            return m_Data.Last();
        }
        /**
        * Get the multiplicity of a knot with index n.
        * @param n: The index of a multiple knot whose multiplicity should be
        *           evaluated.
        * @return The multiplicity of a knot with index n. If the index n
        *         exceeds the range [_, length() - 1], zero is returned.
        */
        public int multiplicityAt(int n)
        {
            // Counts neighbours within tolerance on both sides of n, comparing each with knot n
            // rather than with the next knot in the chain. Example: [0,0,0,1] at n=1 gives 3.
            if (n < 0 || n >= length())
                return 0;
            int mult = 1;
            int i = n;

            // The post-decrement test visits indices n-1 down to 0 and stops after 0.
            for (; i-- != 0; )
            {
                if (!CommonTol.EqualDouble(m_Data[n], m_Data[i], m_Tolerance))
                    break;
                ++mult;
            }

            for (i = n + 1; i != m_Data.Count(); ++i)
            {
                if (!CommonTol.EqualDouble(m_Data[n], m_Data[i], m_Tolerance))
                    break;
                ++mult;
            }
            return mult;
        }

        /**
        * Get the number of intervals in the KV, i.e. the number of non-zero
        * knot spans.
        */
        public int numIntervals()
        {
            int retval = 0;
            // An interval is a span whose length exceeds the tolerance. Example: [0,0,1,2,2] has
            // 2.
            for (int i = 0; i < m_Data.Count() - 1; ++i)
            {
                if (CommonTol.NonZero(m_Data[i] - m_Data[i + 1], m_Tolerance))
                    ++retval;
            }
            return retval;
        }

        /**
        * Gets the interval of knot vector activated by a given parameter with
        * specified polynomial order.
        * @param order: The polynomial order.
        * @param param: The parameter.
        * @param interval: The interval. Set to a negative interval if no suitable
        *              knot is found or if client does not require it to be
        *              computed.
        * @return Index of interval if found, -1 if not.
        * @warning This method requires external cache for the interval because
        *          knot vectors do not store their values as a list of intervals
        */
        public int getInterval(int order, double param, RegionInterval interval)
        {
            // Needs at least 2*order knots. The search runs over spans from order-1 up to
            // length-order-1, and the result counts only non-zero spans before the match.
            if (order < 1 || order * 2 > m_Data.Count())
                return -1;

            int last = m_Data.Count() - order;
            int leftEnd = order - 1;

            if (param < m_Data.ElementAt(leftEnd) - m_Tolerance)
                return -1;
            int index = 0;

            for (; leftEnd < last; ++leftEnd)
            {
                // Spans are half-open [left, right), except the last one, which also includes
                // its right end.
                if (m_Data.ElementAt(leftEnd) <= param
                    && (m_Data.ElementAt(leftEnd + 1) > param
                        || (leftEnd + 1 == last && m_Data.ElementAt(leftEnd + 1) >= param)))
                {
                    interval.set(m_Data.ElementAt(leftEnd), m_Data.ElementAt(leftEnd + 1));
                    return index;
                }
                if (CommonTol.NonZero(m_Data.ElementAt(leftEnd) - m_Data.ElementAt(leftEnd + 1), m_Tolerance))
                    ++index;
            }
            return -1;
        }

        /// <summary>
        /// On an empty vector the output lists are left untouched rather than cleared. Knots are
        /// grouped against the last distinct knot kept, so a slow drift of values each within
        /// tolerance falls into one group.
        /// </summary>
        public void getDistinctKnots(List<double> knots, List<int> multiplicity = null)
        {
            if (m_Data.Count() == 0)
                return;
            knots.Clear();

            if (multiplicity != null)
            {
                multiplicity.Clear();

                int i, iEnd, oldIndex;
                i = 0;
                iEnd = m_Data.Count();
                oldIndex = i;
                knots.Add(m_Data.ElementAt(i));
                ++i;
                for (; i != iEnd; ++i)
                {
                    if (!CommonTol.EqualDouble(m_Data.ElementAt(i), knots.Last(), m_Tolerance))
                    {
                        knots.Add(m_Data.ElementAt(i));
                        // The multiplicity of the previous group is the count of knots since it
                        // began. Example: [0,0,1] gives knots [0,1] and multiplicity [2,1].
                        multiplicity.Add(i-oldIndex);
                        oldIndex = i;
                    }
                }
                multiplicity.Add(i-oldIndex);
                return;
            }
            int ii, iiEnd;
            ii = 0;
            iiEnd = m_Data.Count();
            knots.Add(m_Data.ElementAt(ii));
            ++ii;
            for (; ii != iiEnd; ++ii)
            {
                if (!CommonTol.EqualDouble(m_Data.ElementAt(ii), knots.Last(), m_Tolerance))
                {
                    knots.Add(m_Data.ElementAt(ii));
                }
            }
        }

        /**
        * Check whether the given parameter is a legal knot value for the knot vector.
        * @param param: The query parameter.
        * @return True if the query parameter is within the vector's range, false
        *         if not.
        */
        public Boolean contains(double param)
        {
            int count = m_Data.Count() - 1;
            // The range is widened by the tolerance at both ends; an empty vector contains
            // nothing.
            return count >= 0 && (param >= m_Data[0] - m_Tolerance && param <= m_Data[count] + m_Tolerance);
        }

        /**
        * Check whether the given parameter is a knot
        * @param u: The parameter
        * @return True if is a knot, false if not.
        */
        public Boolean isOn(double u)
        {

            for (int i = logicalLength(), j = 0; j < i; ++j)
            {
                // The two branches together test |knot - u| < tolerance.
                if (m_Data[j] >= u && (m_Data[j] - u) < m_Tolerance || m_Data[j] < u && (u - m_Data[j]) < m_Tolerance)
                {
                    return true;
                }
            }
            return false;
        }

        /**
        * Reverse the knot vector, mapping it onto (-b, -a) where (a, b) was its
        * original domain. Does not change the tolerance. The multiplicity of
        * knots is preserved.
        * @return Reference to the reversed knot vector.
        */
        public KnotVector reverse()
        {
            int i, end = m_Data.Count();

            for (i = 0; i < end / 2; i++)
            {
                int idx = end - i - 1;
                Double tmp = m_Data[i];
                m_Data[i] = m_Data[idx];
                m_Data[idx] = tmp;
            }
            for (i = 0; i < end; i++)
                m_Data[i] *= -1;
            return this;
        }

        /**
        * Removes a knot with a specified index.
        * @param knotIndex: The index of knot to remove
        */
        public KnotVector removeAt(int knotIndex)
        {
            if (knotIndex >= 0 && knotIndex < logicalLength())
            {
                m_Data.RemoveAt(knotIndex);
            }
            return this;
        }

        /**
        * Removes a range of knots.
        * @param startIndex: The index of the first knot to remove
        * @param endIndex: The end of the range to remove
        */
        public KnotVector removeSubVector(int startIndex, int endIndex)
        {
            if (startIndex >= 0 && startIndex < logicalLength() &&
                endIndex >= 0 && endIndex < logicalLength())
            {
                // The second argument to RemoveRange is a count, so it is taken as the number
                // of knots from startIndex to endIndex, both included.
                m_Data.RemoveRange(startIndex, endIndex - startIndex + 1);
            }
            return this;
        }

        /**
        * Insert a knot at specified position with a specified multiplicity
        * @param knotIndex: The index to insert new knot at
        * @param knot: Knot value to insert
        * @param multiplicity: Multiplicity of the new knot
        */
        public KnotVector insertAt(int knotIndex, double knot, int multiplicity = 1)
        {
            // Repeated inserts at the same index place multiplicity copies there. The index is not
            // checked, so an out-of-range index throws.
            for (int i = 0; i < multiplicity; i++)
            {
                m_Data.Insert(knotIndex, knot);
            }
            return this;
        }

        /**
        * Insert a new knot, preserving the order of values inside the knot
        * vector.
        * @param u: The new knot to insert.
        * @return Reference to this knot vector.
        */
        public KnotVector insert(double u)
        {

            // findKnot returns the first index whose value is >= u, so u goes before any equal
            // knots and the order stays sorted.
            int pos = KnotVector.findKnot(this, u, 0);
            m_Data.Insert(pos, u);

            return this;
        }

        /**
        * Insert knot into existing segment.
        * @param u: The new knot.
        * @return Reference to itself.
        */
        public KnotVector insertIn(double u)
        {
            int len = logicalLength();
            int pos = KnotVector.findKnot(this, u, 0);
            // A parameter past the last knot is put before the final knot, so it lands inside an
            // existing segment. findKnot never returns -1, so the empty-vector check below never
            // fires.
            pos = (pos == len) ? pos - 1 : pos;
            if (pos == -1)
            {
                throw new InvalidOperationException("Insertion in empty KnotVector");
            }
            m_Data.Insert(pos, u);
            return this;
        }
        /**
        * Append another knot.
        * @param knot: Another knot.
        * @return Number of knots after appending.
        */
        public int append(double knot)
        {
            m_Data.Add(knot);
            return m_Data.Count();
        }
        /**
        * Append another knot vector.
        * @param tail: The knot vector to append.
        * @param knotRatio: Not used.
        */
        public KnotVector append(KnotVector tail, double knotRatio = 0)
        {
            m_Data.AddRange(tail.m_Data);
            return this;
        }

        /**
        * Split the knot vector in two parts wth a specified parameter. Does not
        * modify this vector.
        * @param param: Parameter at which the vector should be split.
        * @param pKnotHead: Head of the knot array.
        * @param multLast: Multiplicity of last knot in the first part.
        * @param pKnotTail: Tail of the knot array.
        * @param multFirst: Multiplicity of first knot in the second part.
        * @return Index of knot before the split point.
        */
        public int split(double param, KnotVector pKnotHead, int multLast,
            KnotVector pKnotTail, int multFirst)
        {
            int k = 0;

            if (pKnotHead != null && pKnotTail != null)
            {
                pKnotHead.m_Data.Clear();
                pKnotTail.m_Data.Clear();

                int i = 0, iEnd = m_Data.Count();
                for (; i != iEnd && m_Data.ElementAt(i) < param; ++i)
                {
                    // append returns the new count, so k ends as the number of head knots before
                    // param, which is where param is inserted.
                    k = pKnotHead.append(m_Data.ElementAt(i));
                }
                //Insert new knot param in knot head
                pKnotHead.insertAt(k, param, multLast);

                //Insert new knot param in knot tail
                pKnotTail.insertAt(0, param, multFirst);

                for (; i != iEnd; ++i)
                {
                    if (m_Data.ElementAt(i) > param)
                    {
                        pKnotTail.append(m_Data.ElementAt(i));
                    }
                }
            }
            return k;
        }

        /**
        * Set the range of knot vector to a specific value
        * @param lower: lower value of KV
        * @param upper: upper value of KV
        * @return Reference to itself.
        */
        public KnotVector setRange(double lower, double upper)
        {
            // Affine map with the first knot sent to lower and the last to upper. Example: [0,1,2]
            // to (10,14) gives scale 2, shift 10, so [10,12,14]. If all knots are equal, the scale
            // divides by zero.
            if (lower < upper)
            {
                double scale = (upper - lower) / (m_Data.Last() - m_Data.First());
                double shift = lower - scale * m_Data.First();
                for (int i = 0; i < m_Data.Count(); i++)
                {
                    m_Data[i] = m_Data[i] * scale + shift;
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return this;
        }

        /**
        * Get the tolerance of knot vector.
        */
        public double tolerance()
        {
            return m_Tolerance;
        }

        public KnotVector setTolerance(double tol)
        {
            m_Tolerance = tol;
            return this;
        }

        public int length()
        {
            return m_Data.Count();
        }

        public Boolean isEmpty()
        {
            return length() == 0;
        }
        /**
        * Returns logical length of this vec.
        * @return Logical length.
        */
        public int logicalLength()
        {
            return m_Data.Count();
        }
        /**
        * Set logical length of this vec.
        * @param size: The wanted logical length.
        * @return Reference to this.
        */
        public KnotVector setLogicalLength(int size)
        {
            if (size > m_Data.Count())
            {
                for (int i = size - m_Data.Count(), j = 0; j < i; j++)
                    m_Data.Add(0);
            }
            else if (size < m_Data.Count())
            {
                m_Data.RemoveRange(size, m_Data.Count() - size);
            }
            return this;

        }
        /**
        * Get the physical length of the container underlying this vec.
        * @return Physical length of container.
        */
        public int physicalLength()
        {
            return m_Data.Count();
        }
        /**
        * Set the physical length of the container underlying this vec.
        * @return Reference to this.
        */
        public KnotVector setPhysicalLength(int physLength)
        {
            return this;
        }

        /**
        * Get the grow length of the container underlying this vec
        * @return Grow length of container.
        */
        public int growLength()
        {
            return 0;
        }

        /**
        * Set the grow length of the container underlying this vec
        * @return Reference to this.
        */
        public KnotVector setGrowLength(int rowLength)
        {
            return this;
        }

        /// <summary>
        /// Both return a copy, so writes to the array do not reach the knots.
        /// </summary>
        public double[] getPtr()
        {
            return m_Data.ToArray();
        }

        public Double[] asArrayPtr()
        {
            return m_Data.ToArray();
        }
        /// <summary>
        /// Unlike getPtr, this wraps the live list, so writes through it change the knots.
        /// </summary>
        public ListWrapper<Double> asListWrapper()
        {
            return new ListWrapper<double>(m_Data);
        }

        public KnotVector set(int size, double[] source, double tol = globalKnotTolerance)
        {
            m_Data.Clear();
            for (int i = 0; i < size; i++)
                m_Data.Add(source.ElementAt(i));
            m_Tolerance = tol;
            return this;
        }


        public int multiplicityAt(double param)
        {
            if (m_Data.Count() == 0 || param < m_Data.ElementAt(0) - m_Tolerance ||
                param - m_Tolerance > m_Data.ElementAt(m_Data.Count() - 1))
                return 0;

            // With the tolerance passed in, findKnot points at the first knot that is within
            // tolerance of param or larger.
            int mult = 0, i = KnotVector.findKnot(this, param, m_Tolerance);

            //count equal knots on the matter of tolerance in both directions
            //i - index of the first match
            for (int j = i; j != -1; --j)
            {
                if (CommonTol.EqualDouble(param, m_Data[j], m_Tolerance))
                {
                    ++mult;
                }
                else
                {
                    // The backward scan stops at the first knot that is not equal, except when i
                    // is 1, where it goes on to index 0.
                    if (i != 1)
                        break;
                }
            }

            for (int j = i + 1; j != m_Data.Count(); ++j)
            {
                if (!CommonTol.EqualDouble(param, m_Data[j], m_Tolerance))
                    break;
                ++mult;
            }
            return mult;
        }
        /// <summary>
        /// Returns the internal list itself, not a copy.
        /// </summary>
        public List<double> getArray()
        {
            return m_Data;
        }

        /// <summary>
        /// Negative indices also count as valid here.
        /// </summary>
        public bool isValid(int knotIndex)
        {
            return knotIndex < m_Data.Count();
        }

        /**
        * Find the knot that is the last one less than or equal to the given
        * value.
        * @param knots: Knot array to search through.
        * @param newVal: Knot value to search for.
        * @param tol: Equality tolerance
        * @return Index of knot found. If no knot was found, returns 0.
        */
        public static int findKnot(KnotVector knots, double newVal, double tol = 0)
        {
            double[] ptr = knots.getPtr();
            int index0 = 0;
            int index1 = knots.logicalLength();

            while (index0 < index1 - 1)
            {
                int i = (index0 + index1) / 2;
                if (CommonTol.LessOrEqualDouble(newVal, ptr[i], tol))
                    index1 = i;
                else
                    index0 = i;
            }
            return index1;
        }
    }
}
