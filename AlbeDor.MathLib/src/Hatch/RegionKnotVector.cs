/*
 * Holds a spline knot sequence of doubles in m_Data, with a tolerance m_Tolerance that every knot
 * comparison in the class uses, so values closer than that count as one knot. Builders create
 * clamped or padded sequences. Queries find the span that holds a parameter, count multiplicities
 * and list distinct knots. getCoefficient and createBandMatrix turn a span and a parameter into
 * the nonzero basis values that fill a banded interpolation matrix. The distinct-knot list is
 * built on first request and cached in distinctKnots, and every method that changes m_Data or the
 * tolerance drops that cache first, so the next getDistinctKnots call rebuilds it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// 管理多段线的节点向量。节点向量是非递减序列。
    /// </summary>
    internal class RegionKnotVector
    {
        /// <summary>
        /// Knot values in index order. Most methods index them by position and expect them
        /// non-decreasing, but no method checks that.
        /// </summary>
        private CommonArray<double> m_Data = new CommonArray<double>();

        ///<summary> Default constructor for an empty knot vector </summary>
        public RegionKnotVector(double eps = 1e-09)
        {
            // m_Data stays empty; eps becomes the tolerance for every later comparison.
            m_Tolerance = eps;
        }
        ///<summary> constructor for a logically empty knot vector </summary>  
        public RegionKnotVector(int physicalLength, int growSize, double eps = 1e-09)
        {
            m_Tolerance = eps;
            m_Data.setPhysicalLength(physicalLength);
            m_Data.setGrowLength(growSize);
        }
        /// <summary> Constructor for a non-uniform knots </summary>
        /// <param name="numOfKnots"></param>
        /// <param name="pKnots"></param>
        /// <param name="eps"></param>
        public RegionKnotVector(int numOfKnots, ref double[] pKnots, double eps = 1e-09)
        {
            // pKnots must hold at least numOfKnots values. The values are read into m_Data, and
            // the ref on the array has no effect on the caller here.
            m_Tolerance = eps;
            // resize sets numOfKnots entries, which are then filled from pKnots.
            m_Data.resize(numOfKnots, 0.0);
            for (int i = 0; i < numOfKnots; ++i)
            {
                m_Data[i] = pKnots[i];
            }
        }
        /// <summary>
        /// Constructor fro an improper multiplicity
        /// </summary>
        /// <param name="plusMult"></param>
        /// <param name="source"></param>
        public RegionKnotVector(int plusMult, RegionKnotVector source)
        {
            // Gives every distinct value plusMult more copies. A copy is added after knot i only
            // when knot i+1 is larger by more than the tolerance, which is the last copy of a run.
            // The final knot is outside the loop, so it is written plusMult+1 times below.
            // Example: source [0,0,1,2,2] with plusMult 1 gives [0,0,0,1,1,2,2,2]. An empty source
            // gives an empty vector with the source's tolerance.
            m_Tolerance = source.m_Tolerance;
            if (source.m_Data.Count() != 0)
            {
                int size = source.m_Data.Count() - 1;
                m_Data.setPhysicalLength(source.m_Data.Count());
                for (int i = 0; i < size; ++i)
                {
                    m_Data.AddLast(source.m_Data.ElementAt(i));
                    if (source.m_Data.ElementAt(i + 1) > source.m_Data.ElementAt(i) + m_Tolerance)
                    {
                        for (int j = 0; j < plusMult; ++j)
                        {
                            m_Data.AddLast(source.m_Data.ElementAt(i));
                        }
                    }
                }
                size = plusMult + 1;
                for (int i = 0; i < size; ++i)
                {
                    m_Data.AddLast(source.m_Data.ElementAt(source.length() - 1));
                }
            }
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="source"></param>
        public RegionKnotVector(RegionKnotVector source)
        {
            // m_Data first gets a fresh empty array from its initializer. SelfCopyOperator then
            // replaces it with an array built from source's knots and takes source's tolerance and
            // its cached distinct knots.
            SelfCopyOperator(source);
        }
        public RegionKnotVector(CommonArray<double> source, double eps = 1e-09)
        {
            m_Tolerance = eps;
            m_Data = new CommonArray<double>(source);
        }
        /// <summary>
        /// Construct a unit interval knot vector for this degree curve. Assumes the unit knot vector times were already ield by usert in source in.
        /// Does not check to see if source is in [0,1].
        /// </summary>
        /// <param name="degree"></param>
        /// <param name="source"></param>
        /// <param name="eps"></param>
        public RegionKnotVector(int degree, CommonArray<double> source, double eps = 1e-09)
        {
            // Pads source with degree extra copies of its first and last value through set(int,
            // CommonArray<double>), which shows the layout.
            m_Tolerance = eps;
            this.set(degree, source);
        }

        /// <summary>
        /// 重新定义下标运算
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        /// <exception cref="IndexOutOfRangeException"></exception>
        public double this[int index]
        {
            // Every write through the indexer drops the cached distinct knots before m_Data
            // changes. Otherwise getDistinctKnots would keep returning the list for the old
            // values.
            set
            {
                if (index >= 0 && index < m_Data.Count())
                {
                    if (distinctKnots != null)
                    {
                        deleteDistinctKnots();
                    }
                    m_Data[index] = value;
                }
                else
                {
                    throw new IndexOutOfRangeException("Index out of range");
                }
            }
            get
            {
                // Both accessors accept only 0 to length()-1 and throw IndexOutOfRangeException
                // otherwise. Most other methods index m_Data directly, without this check.
                if (index >= 0 && index < m_Data.Count())
                {
                    return m_Data.ElementAt(index);
                }
                else
                {
                    throw new IndexOutOfRangeException("Index out of range");
                }
            }
        }

        /// <summary>
        /// Works like an assignment: this vector takes source's knots, tolerance and cache state.
        /// Copying onto itself does nothing, because of the reference check.
        /// </summary>
        public void SelfCopyOperator(RegionKnotVector source)
        {
            if ((object)source != (object)this)
            {
                // The cache is reproduced so the copy can answer getDistinctKnots without
                // rebuilding. When source has no cache, this one's is dropped so it cannot
                // describe the old knots.
                if (source.distinctKnots != null)
                {
                    if (this.distinctKnots != null)
                    {
                        distinctKnots.SelfCopyOperator(source.distinctKnots);
                    }
                    else
                    {
                        distinctKnots = new CommonArray<double>(source.distinctKnots);
                    }
                }
                else if (distinctKnots != null)
                {
                    deleteDistinctKnots();
                    distinctKnots = null;
                }
                m_Data = new CommonArray<double>(source.m_Data);
                m_Tolerance = source.m_Tolerance;
            }
        }
        /// <summary>
        /// Same as SelfCopyOperator but returns this, so calls can be chained.
        /// </summary>
        public RegionKnotVector CopyOperator(RegionKnotVector source)
        {
            SelfCopyOperator(source);
            return this;
        }

        /// <summary>
        /// Absolute tolerance under which two knot values count as equal. Constructors, the set
        /// overloads, setTolerance and validateTolerance write it.
        /// </summary>
        private double m_Tolerance;
        /// <summary>
        /// Cached list of distinct knot values, null when not built. Methods that change the data
        /// call deleteDistinctKnots before touching m_Data.
        /// </summary>
        private CommonArray<double> distinctKnots;

        /// <summary>
        /// Reads distinctKnots without a null check, so it may only run when the cache exists;
        /// every caller tests for that first. It clears the array and then drops the reference.
        /// </summary>
        private void deleteDistinctKnots()
        {
            distinctKnots.Clear();
            distinctKnots = null;
        }

        public RegionKnotVector clone()
        {
            return new RegionKnotVector(this);
        }
        /// <summary>
        /// Fills the vector with order copies of startParam followed by order copies of endParam.
        /// Example: order 3 with the default range gives [0,0,0,1,1,1].
        /// </summary>
        public void makeSingleSegment(int order, double startParam = 0.0, double endParam = 1.0)
        {
            if (distinctKnots != null)
            {
                deleteDistinctKnots();
                distinctKnots = null;
            }
            m_Data.resize(2 * order, 0.0);
            for (int i = 0; i < order; ++i)
            {
                m_Data[i] = startParam;
                m_Data[order + i] = endParam;
            }
        }
        /// <summary>
        /// it's at least degree. If that is max multiplicity we need to repeat the knot degree times
        /// </summary>
        /// <param name="degree"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public RegionKnotVector repeatByDegree(int degree, double param)
        {
            if (distinctKnots != null)
            {
                deleteDistinctKnots();
                distinctKnots = null;
            }
            // Raises the multiplicity of param to degree. If param matches the left or right knot
            // of its span within the tolerance, only the missing copies of that stored knot are
            // inserted. Otherwise param itself is inserted degree times at the span's right end.
            // Example: [0,0,0,1,1,1], degree 2, param 0.5: pieceNum gives 2, neither end matches,
            // so the result is [0,0,0,0.5,0.5,1,1,1]. When the count already reaches degree, the
            // copy count is zero or negative and nothing is inserted.
            int iLeft = pieceNum(param);
            int iright = iLeft + 1;
            if (CommonTol.EqualDouble(param, m_Data[iLeft], m_Tolerance))
            {
                insertAt(iLeft, m_Data[iLeft], degree - multiplicityAt(iLeft));
            }
            else if (CommonTol.EqualDouble(param, m_Data[iright], m_Tolerance))
            {
                insertAt(iright, m_Data[iright], degree - multiplicityAt(iright));
            }
            else
            {
                insertAt(iright, param, degree);
            }
            return this;
        }
        public void joinWith(RegionKnotVector knotVector, bool bC0 = false)
        {
            // Appends knotVector after this one. index walks back from the end to the last knot
            // that differs from this vector's final value, so that whole trailing run is
            // overwritten by knotVector's knots, written from index+1. When the two end values
            // differ, knotVector is shifted by (this last - knotVector first) so it starts where
            // this one ends. Example: [0,0,1,1] joined with [0,0,3,3] gives index 1, shift 1 and
            // the result [0,0,1,4,4].
            int cnt = m_Data.length();
            if (cnt > 0)
            {
                if (distinctKnots != null)
                {
                    deleteDistinctKnots();
                    distinctKnots = null;
                }
                double lastValue = m_Data[cnt - 1];
                int index = cnt - 2;
                while (CommonTol.EqualDouble(m_Data[index], lastValue, m_Tolerance))
                {
                    index--;
                }

                int cnt2 = index + knotVector.m_Data.length();
                // Example with matching ends: [0,0,0,1,1,1] joined with [1,1,1,2,2,2] gives
                // [0,0,0,1,1,2,2,2] without bC0, so the joint keeps two copies, and
                // [0,0,0,1,1,1,2,2,2] with bC0.
                if (bC0)
                {
                    cnt2++;   //last knot of the first KV (which was degenerate) ends up being joint to the first lknot of the knotVector
                }
                // The loops below fill every slot from index+1 to cnt2-1: knotVector.length()-1
                // entries without bC0, all of its entries with bC0.
                m_Data.resize(cnt2, 0.0);
                if (!CommonTol.EqualDouble(lastValue, knotVector.m_Data[0], m_Tolerance))
                {
                    lastValue -= knotVector.m_Data[0];
                    int pos = index + 1;
                    for (int i = (!bC0 ? 1 : 0); i < knotVector.m_Data.length(); ++i)
                    {
                        m_Data[pos++] = lastValue + knotVector.m_Data[i];
                    }
                }
                else
                {
                    // When the end values already match within tolerance, knotVector is copied
                    // unshifted, starting just after index. Without bC0 its first knot is skipped.
                    int pos = index + 1;
                    for (int i = (!bC0 ? 1 : 0); i < knotVector.m_Data.length(); ++i)
                    {
                        m_Data[pos++] = knotVector.m_Data[i];
                    }
                }
            }
            else
            {
                // An empty vector has no end value to join at, so it is rejected.
                throw new ArgumentException();
            }
        }
        /// <summary>
        /// Maps the knots linearly onto [0,1] using only the first and last knot. Example:
        /// [2,2,3,6] becomes [0,0,0.25,1].
        /// </summary>
        public RegionKnotVector normalize()
        {
            if (distinctKnots != null)
            {
                deleteDistinctKnots();
                distinctKnots = null;
            }
            int size = m_Data.size();
            double multFactor = m_Data[size - 1] - m_Data[0];
            double startValue = m_Data[0];
            for (int i = 0; i < size; ++i)
            {
                // Every knot is measured against the original first knot, saved before the loop.
                // An empty vector would fail on the index, and equal first and last knots
                // give a zero divisor.
                m_Data[i] = (m_Data[i] - startValue) / multFactor;
            }
            return this;
        }

        /// <summary>
        /// 返回等分p-1的中值数组。
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public CommonArray<double> getParameters(int order)
        {
            // Returns length()-order values. Value i is the average of the order-1 knots at
            // indices i+1 to i+order-1. Example: order 3, [0,0,0,1,2,2,2] gives the averages of
            // (0,0), (0,1), (1,2) and (2,2), which are [0,0.5,1.5,2].
            int parLength = length() - order;
            CommonArray<double> ret = new CommonArray<double>();
            ret.resize(parLength, 0.0);
            for (int i = 0; i < parLength; ++i)
            {
                ret[i] = 0.0;
                for (int j = 0; j < order - 1; ++j)
                {
                    ret[i] += m_Data[i + j + 1];
                }
                ret[i] /= order - 1;
            }
            return ret;
        }
        /// <summary>
        /// 检查节点向量n1和节点序列n2的相依性
        /// </summary>
        /// <param name="order"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public bool isParameterSequenceInvertable(int order, CommonArray<double> parameters)
        {
            // For each interior parameter i, requires knot[i] < parameters[i] < knot[i+order]
            // strictly and returns false at the first failure. The first and last parameters are
            // not checked, so fewer than three parameters always gives true. Example: order 3,
            // [0,0,0,1,2,2,2] with [0,0.5,1.5,2] passes, since 0<0.5<2 and 0<1.5<2.
            int nPara = parameters.length();
            for (int i = 1; i < nPara - 1; ++i)
            {
                if (!(m_Data[i] < parameters[i] && parameters[i] < m_Data[i + order]))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// 获取基函数带状矩阵
        /// </summary>
        /// <param name="iOrder"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public CommonArray<double> createBandMatrix(int iOrder, CommonArray<double> parameters)
        {
            // Returns a row-major band with one row per parameter and 2*iOrder-1 slots per row.
            // iLeft is the span index. It starts at iOrder-1, only moves forward and stops at
            // parCnt-1, so parameters must be non-decreasing for every row to find its span.
            int parCnt = parameters.length();
            CommonArray<double> retV = new CommonArray<double>();
            retV.resize((2 * iOrder - 1) * parCnt, 0.0);
            int coefCnt = 2 * iOrder - 1;
            int iLeft = iOrder - 1;
            for (int i = 0; i < parCnt; ++i)
            {
                while (iLeft < parCnt - 1)
                {
                    if (parameters[i] < m_Data[iLeft + 1])
                    {
                        break;
                    }
                    ++iLeft;
                }
                // getCoefficient returns the iOrder nonzero basis values of span iLeft, for basis
                // functions iLeft-iOrder+1 to iLeft.
                CommonArray<double> coefArr = getCoefficient(iOrder, parameters[i], iLeft);
                // In row i, column c is stored at slot c-i+iOrder-1, which puts the diagonal in
                // the middle slot. Basis function iLeft-iOrder+1+j therefore lands at offset
                // iLeft-i+j. Example: iOrder 3, row 1 in span 2 fills slots 1, 2 and 3 of the
                // five.
                int pos = i * coefCnt + iLeft - i;
                for (int j = 0; j < iOrder; ++j)
                {
                    retV[pos + j] += coefArr[j];
                }
            }
            return retV;
        }

        //makes the degenerate non-periodic structure
        public RegionKnotVector makeNonPeriodic(int degree)
        {
            // Returns a new vector and leaves this one unchanged. The first loop searches from
            // index degree for the first knot that differs from its successor and sets mStart =
            // 2*degree - d1. The second loop does the same from the end for mEnd. That many extra
            // copies are then added after knot degree and after knot iCnt-degree-1. Example:
            // degree 2, [0,1,2,3,4,5] gives mStart 2 and mEnd 2, and the result
            // [0,1,2,2,2,3,3,3,4,5]. If no differing pair is found, the count stays 0.
            int iCnt = m_Data.length();
            int mStart = 0;
            int mEnd = 0;
            int d1;
            for (d1 = degree; d1 < iCnt - degree - 1; ++d1)
            {
                if (!CommonTol.EqualDouble(m_Data[d1], m_Data[d1 + 1], m_Tolerance))
                {
                    mStart = 2 * degree - d1;
                    break;
                }
            }
            for (d1 = degree + 1; d1 < iCnt - degree; ++d1)
            {
                if (!CommonTol.EqualDouble(m_Data[iCnt - d1], m_Data[iCnt - d1 - 1], m_Tolerance))
                {
                    mEnd = 2 * degree - d1 + 1;
                    break;
                }
            }
            int i;
            var pRetVal = new RegionKnotVector(m_Tolerance);
            for (d1 = 0; d1 < iCnt; ++d1)
            {
                pRetVal.append(m_Data[d1]);
                if (d1 == degree)
                {
                    i = 0;
                    for (; i < mStart; ++i)
                    {
                        pRetVal.append(m_Data[d1]);
                    }
                }
                if (d1 == iCnt - degree - 1)
                {
                    for (i = 0; i < mEnd; ++i)
                    {
                        pRetVal.append(m_Data[d1]);
                    }
                }
            }
            return pRetVal;
        }
        /// <summary>
        /// 返回包含节点knotValue的第一个子区间序号。若index=-1，则表示节点值不在节点向量范围之内
        /// </summary>
        /// <param name="knotValue"></param>
        /// <returns></returns>
        public int pieceNum(double knotValue)
        {
            // Picks the first i whose right knot exceeds knotValue by more than the tolerance, so
            // with repeated knots the result is the last copy of the left value. Values within the
            // tolerance of either end of the range are still accepted. Example: [0,0,1,2,2] gives
            // 1 for 0.5 and 2 for 1.
            int index = -1;
            if (m_Data.length() != 0 &&
                knotValue > m_Data[0] - m_Tolerance &&
                knotValue < m_Data[m_Data.length() - 1] + m_Tolerance)
            {
                double knotRight = 0;
                int captureCnt = m_Data.length() - 2;
                for (int i = 0; i <= captureCnt; ++i)
                {
                    knotRight = m_Data[i + 1];
                    if (knotValue + m_Tolerance < knotRight)
                    {
                        index = i;
                        break;
                    }
                }
                #region 最后一个节点
                // At the last knot no right knot is larger, so the loop finds nothing, and the
                // final pair's index length()-2 is used. Example: [0,0,1,2,2] with 2 gives 3.
                if (index == -1 && CommonTol.EqualDouble(knotRight, knotValue, m_Tolerance))
                {
                    index = captureCnt;
                }
                #endregion
            }
            return index;
        }
        /// <summary>
        /// 获取给定区间左端点节点序号
        /// </summary>
        /// <param name="iInterval"></param>
        /// <returns></returns>
        public int getKnotArrayIndex(int iInterval)
        {
            // Counts spans whose left knot is below the right knot by more than the tolerance.
            // Returns the left index of the span whose zero-based count equals iInterval, or -1 if
            // there is none. Example: [0,0,0,1,2,2,2] with iInterval 1 gives 3.
            int v = -1;
            int nCapture = m_Data.length() - 2;
            for (int i = 0; i < nCapture; ++i)
            {
                if (m_Data[i] < m_Data[i + 1] - m_Tolerance)
                {
                    ++v;
                }
                if (v == iInterval)
                {
                    return i;
                }
            }
            return -1;
        }

        public bool isEqualTo(RegionKnotVector other)
        {
            // Vectors of different lengths are never equal. Otherwise every pair must match within
            // this vector's tolerance.
            if ((object)this == (object)other)
            {
                return true;
            }
            if (other.m_Data.size() != this.m_Data.size())
            {
                return false;
            }
            for (int i = 0; i < m_Data.size(); ++i)
            {
                if (!CommonTol.EqualDouble(m_Data[i], other.m_Data[i], m_Tolerance))
                {
                    return false;
                }
            }
            return true;
        }
        public double startParam()
        {
            // An empty vector gives 0 for both ends instead of throwing.
            return m_Data.size() > 0 ? m_Data.First() : 0;
        }
        public double endParam()
        {
            return m_Data.size() > 0 ? m_Data.Last() : 0;
        }
        /// <summary>
        /// nonvanishing basis function
        /// </summary>
        /// <param name="order"></param>
        /// <param name="param"></param>
        /// <param name="left"></param>
        /// <returns></returns>
        public CommonArray<double> getCoefficient(int order, double param, int left)
        {
            // Computes the order nonzero basis values at param in span left with a triangular
            // recurrence. Nleft and Nright hold the distances from param to the knots on each
            // side, and each pass of j raises the degree by one, splitting each earlier value
            // between two neighbours. Slot k belongs to basis function left-order+1+k. Knots
            // left+2-order through left+order-1 are read. Example: order 2, span knots 0 and 2,
            // param 0.5 gives [0.75, 0.25].
            CommonArray<double> Nright = new CommonArray<double>();
            CommonArray<double> Nleft = new CommonArray<double>();
            CommonArray<double> CoefficientArray = new CommonArray<double>();
            Nright.resize(order, 0.0);
            Nleft.resize(order, 0.0);
            CoefficientArray.resize(order, 0.0);
            CoefficientArray[0] = 1.0;
            double rsdValue;
            for (int j = 1; j < order;)
            {
                int jp = j + 1;
                Nright[j - 1] = m_Data[left + j] - param;
                Nleft[j - 1] = param - m_Data[left + 1 - j];
                double tempForSaveEachCoeffValue = 0.0;
                for (int r = 1; r <= j; ++r)
                {
                    // The denominator equals knot[left+r] - knot[left+r-j], a range that contains
                    // span left, so it is nonzero whenever span left has nonzero length.
                    rsdValue = CoefficientArray[r - 1] / (Nright[r - 1] + Nleft[jp - 1 - r]);
                    CoefficientArray[r - 1] = tempForSaveEachCoeffValue + Nright[r - 1] * rsdValue;
                    tempForSaveEachCoeffValue = Nleft[jp - 1 - r] * rsdValue;
                }
                CoefficientArray[jp - 1] = tempForSaveEachCoeffValue;
                j = jp;
                if (j >= order)
                {
                    break;
                }
            }
            return CoefficientArray;
        }
        public RegionKnotVector setMultiplicity(int index, int multiplicity)
        {
            if (distinctKnots != null)
            {
                deleteDistinctKnots();
                distinctKnots = null;
            }
            // Raises the total count of knots equal to knot[index] to multiplicity by inserting
            // copies at index. No knots are removed, so a count already at or above the target
            // leaves the vector unchanged. multiplicityAt counts matches in the whole vector, not
            // only in the adjacent run.
            int diff = multiplicity - multiplicityAt(index);
            if (diff > 0)
            {
                double kvValue = m_Data[index];
                for (int KVi = 0; KVi < diff; ++KVi)
                {
                    m_Data.insertAt(index, kvValue);
                }
            }
            return this;
        }
        public RegionKnotVector addMultiplicity(int multiplicity)
        {
            // Every knot, repeated or not, gets multiplicity extra copies right after it. Example:
            // [0,0,1] with 1 becomes [0,0,0,0,1,1]. An empty vector stays empty and its cache is
            // left alone.
            if (m_Data.size() != 0)
            {
                if (distinctKnots != null)
                {
                    deleteDistinctKnots();
                    distinctKnots = null;
                }
                CommonArray<double> reval = new CommonArray<double>();
                for (int KVi = 0; KVi < m_Data.size(); ++KVi)
                {
                    double theValue = m_Data[KVi];
                    reval.append(theValue);
                    for (int appCnt = 0; appCnt < multiplicity; ++appCnt)
                    {
                        reval.append(theValue);
                    }
                }
                m_Data = reval;
            }
            return this;
        }
        /// <summary>
        /// Returns the multiplacity of the knot. The tolerance is in the knot vector
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public int multiplicityAt(int index)
        {
            // Counts every knot within the tolerance of knot[index] anywhere in the vector. index
            // must be valid, because m_Data is read directly.
            int multiplicity = 0;
            double knotValue = m_Data[index];
            for (int i = 0; i < m_Data.length(); ++i)
            {
                if (CommonTol.EqualDouble(m_Data[i], knotValue, m_Tolerance))
                {
                    ++multiplicity;
                }
            }
            return multiplicity;
        }
        /// <summary>
        /// Returns the multiplicity of the knot value
        /// </summary>
        /// <param name="knotValue"></param>
        /// <returns></returns>
        public int multiplicityAt(double knotValue)
        {
            // Same count for an arbitrary value, so it returns 0 when no knot matches.
            int multiplicity = 0;
            for (int i = 0; i < m_Data.length(); ++i)
            {
                if (CommonTol.EqualDouble(m_Data[i], knotValue, m_Tolerance))
                {
                    ++multiplicity;
                }
            }
            return multiplicity;

        }
        /// <summary>
        /// Returns the index of the first knot with the given multiplicity, -1 if it does not exist
        /// </summary>
        /// <param name="multiplicity"></param>
        /// <returns></returns>
        public int getFirstKnotWithMultiplicity(int multiplicity)
        {
            // Returns the start of the first run of at least multiplicity knots within the
            // tolerance of the run's first knot, so a longer run also matches. Examples: [0,1,1,2]
            // with 2 gives 1; [0,0,0,1] with 2 gives 0. Multiplicity 1 gives 0 without reading the
            // data.
            if (multiplicity == 0)
            {
                return -1;
            }
            if (multiplicity == 1)
            {
                return 0;
            }
            int retIndex = -1;
            // The loop runs through size-multiplicity, so a run that ends exactly on the last knot
            // is examined too.
            for (int i = 0; i <= m_Data.size() - multiplicity; ++i)
            {
                bool mFound = true;
                double curKnotFirst = m_Data[i];
                int m = i + 1;
                for (int j = 1; j < multiplicity; ++j, ++m)
                {
                    if (!CommonTol.EqualDouble(curKnotFirst, m_Data[m], m_Tolerance))
                    {
                        mFound = false;
                        break;
                    }
                }
                if (mFound)
                {
                    retIndex = i;
                    break;
                }
            }
            return retIndex;
        }
        public int getLastKnotWithMultiplicity(int multiplicity)
        {
            // Mirrors the forward search but scans from the end. It returns the index of the final
            // knot of the last run of at least multiplicity equal knots, and size-1 for
            // multiplicity 1. Example: [0,0,1,2,2] with 2 gives 4.
            if (multiplicity == 0)
            {
                return -1;
            }
            if (multiplicity == 1)
            {
                return m_Data.size() - 1;
            }
            int retIndex = -1;
            for (int KVi = m_Data.size() - 1; KVi >= multiplicity - 1; --KVi)
            {
                bool mFound = true;
                double curKnotFirst = m_Data[KVi];
                int m = KVi - 1;
                for (int j = 1; j < multiplicity; ++j, --m)
                {
                    if (!CommonTol.EqualDouble(curKnotFirst, m_Data[m], m_Tolerance))
                    {
                        mFound = false;
                        break;
                    }
                }
                if (mFound)
                {
                    retIndex = KVi;
                    break;
                }
            }
            return retIndex;
        }
        /// <summary>
        /// 获取重复度为multiplicity的节点值。若无，则返回false
        /// </summary>
        /// <param name="multiplicity"></param>
        /// <param name="knots"></param>
        /// <param name="indices"></param>
        /// <returns></returns>
        public bool getMultiplicityKnots(int multiplicity, ref CommonArray<double> knots, ref CommonArray<int> indices)
        {
            // Fills knots with each value whose run has exactly multiplicity entries and indices
            // with that run's start. Returns true when at least one was found.
            knots.Clear();
            indices.Clear();
            if (multiplicity == 0 || m_Data.size() == 0)
            {
                return false;
            }
            int start, end;
            // When the length is exactly twice multiplicity, the vector is treated as two end runs
            // without comparing values, giving indices 0 and size-multiplicity.
            if (multiplicity * 2 == m_Data.size())
            {
                end = m_Data.size() - multiplicity;
                indices.append(0);
                indices.append(end);
                knots.append(m_Data[0]);
                knots.append(m_Data[end]);
                return true;
            }
            start = 0;
            int arrLen = m_Data.size();
            double firstValue = m_Data[start];
            // Each outer pass measures one run from start. count grows while values match
            // firstValue, and the first differing value closes the run and becomes the next start.
            // No later value can close the last run, so it is recorded when the last element
            // matches and count is multiplicity-1. Example: multiplicity 2, [0,0,1,1,2,2] gives
            // knots [0,1,2] and indices [0,2,4].
            do
            {
                int m = start + 1;
                int count = 1;
                for (; m < arrLen; ++m)
                {
                    double curValue = m_Data[m];
                    if (m != arrLen - 1)
                    {
                        if (!CommonTol.EqualDouble(firstValue, curValue, m_Tolerance))
                        {
                            if (count == multiplicity)
                            {
                                knots.append(firstValue);
                                indices.append(start);
                            }
                            firstValue = curValue;
                            start = m;
                            break;
                        }
                        else
                        {
                            ++count;
                        }
                    }
                    else
                    {
                        if (CommonTol.EqualDouble(firstValue, curValue, m_Tolerance) &&
                        count == multiplicity - 1)
                        {
                            knots.append(firstValue);
                            indices.append(start);
                        }
                        start = arrLen;
                        break;
                    }
                }
            } while (start < arrLen);
            if (knots.size() != indices.size())
            {
                throw new InvalidOperationException();
            }
            return knots.size() > 0;
        }
        /// <summary>
        /// 返回 KnotVector 中区间个数。
        /// </summary>
        /// <returns></returns>
        public int numIntervals()
        {
            // Counts neighbouring pairs whose gap is above the tolerance. Example: [0,0,0,1,2,2,2]
            // gives 2, from the pairs (0,1) and (1,2).
            int counter, i;
            int captureCount = m_Data.length() - 2;
            for (i = 0, counter = 0; i < captureCount; ++i)
            {
                if (m_Data[i] < m_Data[i + 1] - m_Tolerance)
                {
                    ++counter;
                }
            }
            return counter;
        }
        /// <summary>
        /// 获得par所在区间的左端点序号
        /// </summary>
        /// <param name="order"></param>
        /// <param name="par"></param>
        /// <param name="interval"></param>
        /// <returns></returns>
        public int getInterval(int order, double par, ref RegionInterval interval)
        {
            // Searches spans order-1 to length()-order-1 for the first whose right knot minus the
            // tolerance exceeds par. If none does, the last of those spans is used. A par that
            // equals the end knot is first replaced by endParm*(1-tolerance). Example: order 3,
            // [0,0,0,1,2,2,2]: par 0.5 gives 2 with [0,1], par 1.5 gives 3 with [1,2]. The span's
            // ends go into interval and its left index is returned.
            int index = order - 1;
            int dataLen = m_Data.length();
            double endParm = m_Data[dataLen - 1];
            if (CommonTol.EqualDouble(par, endParm, m_Tolerance))
            {
                par = endParm * (1 - m_Tolerance);
            }
            int c = dataLen - order - 1;
            int i;
            for (i = index; i < c; ++i)
            {
                double m_tolCompare = m_Data[i + 1] - m_Tolerance;
                if (par < m_tolCompare)
                {
                    break;
                }
            }
            index = i;
            interval.set(m_Data[index], m_Data[index + 1]);
            return index;
        }
        /// <summary>
        /// get the distinct knots in knotVector
        /// </summary>
        /// <param name="knots"></param>
        public void getDistinctKnots(ref CommonArray<double> knots)
        {
            // knots is cleared and then replaced by a new array built from the cache. An empty
            // vector throws InvalidOperationException after the clear.
            knots.Clear();
            int iCount = m_Data.length();
            if (iCount > 0)
            {
                // The distinct knot list is cached in distinctKnots. Every method that changes the
                // data must clear it. The caller receives a copy of this array.
                if (distinctKnots == null)
                {
                    distinctKnots = new CommonArray<double>();
                    // Each knot is compared with the last distinct value kept, not with its
                    // neighbour. So a chain of small gaps stays in one group until it drifts
                    // beyond the tolerance from that kept value.
                    double  prevValue = m_Data[0];
                    distinctKnots.append(prevValue);
                    for (int KVI=1; KVI < iCount; ++KVI)
                    {

                        var theValue = m_Data.at(KVI);
                        if (!CommonTol.isZero(Math.Abs(prevValue - theValue), m_Tolerance))
                        {
                            distinctKnots.append(theValue);
                            prevValue = theValue;
                        }
                    }
                }
                knots = new CommonArray<double>(distinctKnots);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// 将节点向量转化为非正规节点向量，以方便进行节点插入
        /// </summary>
        /// <param name="degree"></param>
        /// <param name="distinctKnots"></param>
        /// <param name="knotMaps"></param>
        public void getDistinctKnots(int degree, ref CommonArray<double> distinctKnots, ref CommonArray<int> knotMaps)
        {
            // This parameter hides the cached field of the same name, so this overload neither
            // reads nor fills the cache. It skips degree knots at each end and groups the rest
            // into distinct values. When knotMaps is not null, it gets one entry per remaining
            // knot: the index of that knot's distinct value. Example: degree 2, [0,0,0,1,1,2,2,2]
            // gives [0,1,2] and maps [0,1,1,2]. Fewer than 2*(degree+1) knots throw
            // InvalidOperationException.
            distinctKnots.Clear();
            int order = degree + 1;
            int pDataCount = m_Data.length();
            if (pDataCount >= 2 * order)
            {
                pDataCount -= 2 * degree; //Get the inner knots with multiplicity
                distinctKnots.setPhysicalLength(pDataCount);
                if (knotMaps != null)
                {
                    knotMaps.setPhysicalLength(pDataCount);
                }
                double prevValue = m_Data[degree];
                distinctKnots.append(prevValue);
                if (knotMaps != null)
                {
                    knotMaps.append(0);
                }
                if (pDataCount > 1)
                {
                    for (int KVi = 1; KVi < pDataCount; ++KVi)
                    {
                        var theValue = m_Data.at(KVi + degree);
                        if (!CommonTol.EqualDouble(prevValue, theValue, m_Tolerance))
                        {
                            distinctKnots.append(theValue);
                            prevValue = theValue;
                        }
                        if (knotMaps != null)
                        {
                            knotMaps.append(distinctKnots.size() - 1);
                        }
                    }
                }

            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        public bool contains(double param)
        {
            // Closed range test widened by the tolerance; an empty vector gives false.
            return m_Data.size() > 0 ? param >= m_Data.First() - m_Tolerance && param <= m_Data.Last() + m_Tolerance : false;
        }
        public bool isOn(double knot)
        {
            // Linear scan for any knot within the tolerance of the given value.
            for (int KVi = 0; KVi < m_Data.length(); ++KVi)
            {
                if (CommonTol.EqualDouble(m_Data[KVi], knot, m_Tolerance))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// remove subvector [startIndex, endIndex].
        /// </summary>
        /// <param name="startIndex"></param>
        /// <param name="endIndex"></param>
        public void removeSubVector(int startIndex, int endIndex)
        {
            if (distinctKnots != null)
            {
                deleteDistinctKnots();
                distinctKnots = null;
            }
            m_Data.removeSubArray(startIndex, endIndex);
        }
        public void removeAt(int i)
        {
            if (distinctKnots != null)
            {
                deleteDistinctKnots();
                distinctKnots = null;
            }
            m_Data.removeAt(i);
        }
        public void insertAt(int index, double u, int multiplicity = 1)
        {
            if (distinctKnots != null)
            {
                deleteDistinctKnots();
                distinctKnots = null;
            }
            // An index outside 0 to length()-1 makes this a silent no-op, so it cannot insert at
            // the end; append does that. A multiplicity of zero or less inserts nothing.
            if (index >= 0 && index < m_Data.length())
            {
                for (int KVi = 0; KVi < multiplicity; ++KVi)
                {
                    m_Data.insertAt(index, u);
                }
            }
        }
        public int insert(double u)
        {
            if (distinctKnots != null)
            {
                deleteDistinctKnots();
                distinctKnots = null;
            }
            // On an empty vector, u becomes the only knot.
            if (m_Data.length() == 0)
            {
                m_Data.append(u);
                return 0;
            }
            // Inside the range, pieceNum's span decides the place. A u that matches the span's
            // left or right knot adds another copy of that stored knot, not u itself. Otherwise u
            // goes between them. The return value is the new entry's index. Example: [0,0,1,1]
            // with 0.5: span 1, stored at 2, result [0,0,0.5,1,1].
            int KVi = pieceNum(u);
            if (KVi != -1)
            {
                int crv_index = KVi + 1;
                if (CommonTol.EqualDouble(u, m_Data[KVi], m_Tolerance))
                {
                    insertAt(KVi, m_Data[KVi]);
                    return KVi;
                }
                else if (CommonTol.EqualDouble(u, m_Data[crv_index], m_Tolerance))
                {
                    insertAt(crv_index, m_Data[crv_index]);
                    return crv_index;
                }
                else
                {
                    insertAt(crv_index, u);
                    return crv_index;
                }
            }
            else
            {
                // Outside the range, a lower u goes to the front and returns 0. A higher u is
                // appended, and the index returned is that of the knot before it.
                if (u < m_Data[0])
                {
                    m_Data.insertAt(0, u); //insert the value at the front
                    return 0;
                }
                else
                {
                    m_Data.append(u);
                    return m_Data.length() - 2;
                }
            }
        }
        public void insert(CommonArray<double> knots)
        {
            if (distinctKnots != null)
            {
                deleteDistinctKnots();
                distinctKnots = null;
            }
            // Inserts each given value that lies strictly inside an existing span by more than the
            // tolerance. Values at or near existing knots, or outside the range, are skipped. The
            // search for each value resumes at KVStart, just after the previous insertion, and
            // rCnt follows the growing end. A value below the previous insertion therefore meets
            // the break test at once and is dropped. Example: [0,1,2] with [0.5,1,1.5] gives
            // [0,0.5,1,1.5,2].
            int rCnt = m_Data.length() - 1;
            int KVStart = 0;
            for (int KVi = 0; KVi < knots.size(); ++KVi)
            {
                var insertKnot = knots[KVi];
                for (int j = KVStart; j < rCnt; ++j)
                {
                    int nextIdx = j + 1;
                    if (insertKnot < (m_Data[j] + m_Tolerance))
                    {
                        break;
                    }
                    else if ((insertKnot > m_Data[j] + m_Tolerance) && (insertKnot < (m_Data[nextIdx] - m_Tolerance)))
                    {
                        m_Data.insertAt(nextIdx, insertKnot);
                        KVStart = nextIdx;
                        ++rCnt;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// add the knot tail to the end of this, and re-normalize
        /// </summary>
        /// <param name="pTail"></param>
        /// <param name="knotRatio"></param>
        /// <exception cref="ArgumentException"></exception>
        public void append(RegionKnotVector pTail, double knotRatio = 0)
        {
            // Compares as object so the overloaded == operator is not invoked for the null check.
            if ((object)pTail == null)
            {
                throw new ArgumentException();
            }
            if (distinctKnots != null)
            {
                deleteDistinctKnots();
                distinctKnots = null;
            }

            // With knotRatio > 0 the tail is rescaled from this vector's last knot. Its first knot
            // lands at last + multFactor*(tail[0]-last), and the others at last +
            // multFactor*(tail[k]-tail[0]). Example: [0,0,1,1] with tail [1,1,3,3] and ratio 1
            // gives multFactor 0.5 and the result [0,0,1,1,1,1,2,2].
            if (knotRatio > 0)
            {
                double pr1 = m_Data[length() - 1] - m_Data[0];
                double pr2 = pTail.m_Data[pTail.length() - 1] - m_Data[length() - 1];
                double multFactor = pr1 / (pr2 * knotRatio);
                int oldLength = length();
                setLogicalLength(length() + pTail.length());
                double prDiff;
                for (int KVi = 0; KVi < pTail.length(); ++KVi)
                {
                    if (KVi == 0)
                    {
                        prDiff = pTail.m_Data[0] - m_Data[oldLength - 1];
                    }
                    else
                    {
                        prDiff = pTail.m_Data[KVi] - pTail.m_Data[0];
                    }
                    m_Data[KVi + oldLength] = m_Data[oldLength - 1] + multFactor * prDiff;
                }
            }
            else
            {
                // Without a positive ratio the tail's values are appended as they are, with no
                // shift.
                m_Data.append(pTail.m_Data);
            }

        }
        /// <summary>
        /// Appends one knot without any order check and returns its index.
        /// </summary>
        public int append(double val)
        {
            if (distinctKnots != null)
            {
                deleteDistinctKnots();
                distinctKnots = null;
            }
            m_Data.append(val);
            return m_Data.length() - 1;
        }
        public int split(double par, ref RegionKnotVector pKnotVector1, int multLast, ref RegionKnotVector pKnotVector2, int multFirst)
        {
            if (distinctKnots != null)
            {
                deleteDistinctKnots();
                distinctKnots = null;
            }
            // Cuts the vector at par and returns the index of the knot where the cut falls.
            // pKnotVector1 ends with par at multiplicity multLast, counting the copies already
            // present. pKnotVector2 starts with multFirst copies of par followed by the knots
            // after it. Example: [0,0,1,1], par 0.5, multLast 2, multFirst 2 returns 1 and gives
            // [0,0,0.5,0.5] and [0.5,0.5,1,1]. An empty vector returns -1 before the outputs are
            // touched.
            int retInt = -1;
            if (m_Data.size() == 0)
            {
                return retInt;
            }
            // Both outputs start as null. A par at or before the start fills only pKnotVector2,
            // and one at or past the end fills only pKnotVector1, so callers must test each output
            // for null.
            pKnotVector1 = pKnotVector2 = null;
            if (par < m_Data.First() + m_Tolerance)
            {
                pKnotVector2 = new RegionKnotVector(this);
                retInt = 0;
            }
            else if (par > m_Data.Last() - m_Tolerance)
            {
                pKnotVector1 = new RegionKnotVector(this);
                // The index is that of the last knot.
                retInt = m_Data.size() - 1;
            }
            else
            {
                pKnotVector1 = new RegionKnotVector(m_Tolerance);
                for (int KVi = 0; KVi < m_Data.length(); ++KVi)
                {
                    if ((object)pKnotVector2 == null)
                    {
                        // The cut knot is the first one equal to par within the tolerance, or else
                        // the left end of the open span that holds par. Once pKnotVector2 exists,
                        // every later knot goes to it.
                        if (CommonTol.EqualDouble(par, m_Data[KVi], m_Tolerance) ||
                            ((par > m_Data[KVi]) && (par < m_Data[KVi + 1])))
                        {
                            retInt = KVi;
                            int count = 1;
                            pKnotVector1.append(m_Data[KVi]);
                            if (CommonTol.EqualDouble(par, m_Data[KVi], m_Tolerance))
                            {
                                // KVi is advanced to the last repeated knot, so the outer loop
                                // resumes at the first knot after them.
                                while (CommonTol.EqualDouble(par, m_Data[KVi + 1], m_Tolerance))
                                {
                                    ++KVi;
                                    ++count;
                                    pKnotVector1.append(m_Data[KVi]);
                                }
                            }
                            else
                            {
                                // par lies strictly inside a span, so no copy of it is in
                                // pKnotVector1 yet, and multLast copies are appended.
                                count = 0;
                            }
                            // count becomes the number of extra copies of par that pKnotVector1
                            // still needs to reach multLast. If count ends above multLast, it goes
                            // negative and no copies are added.
                            count = multLast - count;
                            for (; count > 0; --count)
                            {
                                pKnotVector1.append(par);
                            }
                            pKnotVector2 = new RegionKnotVector(m_Tolerance);
                            for (; multFirst != 0; --multFirst)
                            {
                                pKnotVector2.append(par);
                            }
                        }
                        else
                        {
                            pKnotVector1.append(m_Data[KVi]);
                        }
                    }
                    else
                    {
                        pKnotVector2.append(m_Data[KVi]);
                    }
                }
            }
            return retInt;
        }
        public void setRange(double lower, double upper)
        {
            // Throws only when upper is below lower. Equal bounds, or a current range within the
            // tolerance of zero, leave the knots unchanged. Otherwise the knots are mapped
            // linearly so the first becomes lower and the last upper. Example: [2,3,4] onto [0,1]
            // gives [0,0.5,1].
            if (upper<lower && !(lower<upper))
            {
                throw new ArgumentException();
            }
            if (distinctKnots != null)
            {
                deleteDistinctKnots();
                distinctKnots = null;
            }
            double nrmFactor = (upper - lower);
            double curRange = m_Data.size() > 0 ? m_Data.Last() - m_Data.First() : 0;
            if (!CommonTol.isZero(curRange, m_Tolerance) && !CommonTol.isZero(nrmFactor, m_Tolerance))
            {
                double normal = nrmFactor / curRange;
                double value = m_Data.First();
                for (int i=0; i<m_Data.length(); ++i)
                {
                    m_Data.setAt(i, lower + normal * (m_Data[i] - value));
                }
            }
        }
        public double tolerance()
        {
            return m_Tolerance;
        }
        public void setTolerance(double tol)
        {
            // A new tolerance can group knots differently, so the cached distinct list is dropped.
            m_Tolerance = tol;
            if (distinctKnots != null)
            {
                deleteDistinctKnots();
                distinctKnots = null;
            }
        }
        public bool validateTolerance(int degree)
        {
            // Tests whether the tolerance merges too many knots for this degree. If so, it
            // replaces the tolerance with a smaller one from guessTolerance; false means no
            // different value was found. getDistinctKnots throws when there are fewer than
            // 2*(degree+1) knots.
            var dKnots = new CommonArray<double>();
            var knotMaps = new CommonArray<int>();
            getDistinctKnots(degree, ref dKnots, ref knotMaps);
            int distinctKnotsCount = dKnots.size();
            int totalKnotsCount = m_Data.length();
            // More knots than distinct inner values times degree plus two means several knots were
            // merged. guessTolerance returns the tolerance unchanged when no gap is below it, so
            // the tolerance is divided by 10 until a different value comes back or it falls to
            // 1e-15. m_Tolerance keeps those divisions even when false is returned.
            if ((distinctKnotsCount * degree + 2) < totalKnotsCount)
            {
                double minTol = guessTolerance();
                while (minTol == m_Tolerance && minTol > 1e-15)
                {
                    m_Tolerance /= 10.0;
                    minTol = guessTolerance();
                }
                if (minTol == m_Tolerance)
                {
                    return false; //更改knot tolerance也没有用
                }
                m_Tolerance = minTol;
                return true;
            }
            // Counts consecutive knotMaps entries that share one distinct value. A run above degree
            // means more than degree knots fell into one distinct value under the current tolerance.
            int curDif = 1;
            for (int i = 1; i < knotMaps.size(); ++i)
            {
                curDif = (knotMaps[i] == knotMaps[i - 1]) ? curDif + 1 : 1;
                if (curDif > degree)
                {
                    // Here guessTolerance is tried once, without the divide-by-ten search used
                    // above.
                    double minTol = guessTolerance();
                    if (minTol == m_Tolerance)
                    {
                        return false;
                    }
                    m_Tolerance = minTol;
                    return true;
                }
            }
            return true;
        }
        /// <summary>
        /// 翻转不造成kV 的局部差异
        /// </summary>
        public void reverse()
        {
            if (distinctKnots != null)
            {
                deleteDistinctKnots();
                distinctKnots = null;
            }
            int iCount = m_Data.length();
            if (iCount > 0)
            {
                // Every entry becomes val - entry, where val is the last knot read before
                // m_Data.Reverse(). This keeps the size of each gap between neighbouring knots.
                double val = m_Data[iCount - 1];
                m_Data.Reverse();
                for (int KVi = 0; KVi < iCount; ++KVi)
                {
                    m_Data[KVi] = val - m_Data[KVi];
                }
            }
        }

        public int length()
        {
            return m_Data.length();
        }
        public bool isEmpty()
        {
            return m_Data.isEmpty();
        }
        public void setLogicalLength(int length)
        {
            if (distinctKnots != null)
            {
                deleteDistinctKnots();
                distinctKnots = null;
            }
            // append(RegionKnotVector, double) uses this to make room before writing the rescaled
            // tail; new slots get 0.0.
            m_Data.resize(length, 0.0);
        }
        public int logicalLength()
        {
            return m_Data.logicalLength();
        }
        public void setPhysicalLength(int length)
        {
            if (distinctKnots != null)
            {
                deleteDistinctKnots();
                distinctKnots = null;
            }
            m_Data.setPhysicalLength(length);
        }
        public int physicalLength()
        {
            return m_Data.physicalLength();
        }
        public void setGrowLength(int length)
        {
            if (distinctKnots != null)
            {
                deleteDistinctKnots();
                distinctKnots = null;
            }
            m_Data.setGrowLength(length);
        }
        public int growLength()
        {
            return m_Data.growLength();
        }
        public double[] asArrayPtrConst()
        {
            return m_Data.ToArray();
        }
        public double[] asArrayPtrNormal()
        {
            if (distinctKnots != null)
            {
                deleteDistinctKnots();
                distinctKnots = null;
            }
            return m_Data.ToArray();
        }
        public void set(int size, double[] pKnots, double eps = 1e-09)
        {
            if (distinctKnots != null)
            {
                deleteDistinctKnots();
                distinctKnots = null;
            }
            // The tolerance is reset to eps even if validateTolerance had tuned it. pKnots needs
            // at least size entries.
            m_Tolerance = eps;
            m_Data.resize(size, 0);
            for (int i = 0; i < size; ++i)
            {
                m_Data[i] = pKnots[i];
            }
        }
        public void set(int degree, CommonArray<double> source)
        {
            if (distinctKnots != null)
            {
                deleteDistinctKnots();
                distinctKnots = null;
            }
            // Layout is degree copies of source[0], then all of source, then degree copies of its
            // last value. Example: degree 2 with [0,0.5,1] gives [0,0,0,0.5,1,1,1]. The tolerance
            // is left as it was.
            m_Data.resize(2 * degree + source.size(), 0.0);
            int index;
            int pos = 0;
            int cnt = source.length();
            for (index = 0; index < degree; ++index)
            {
                m_Data[pos++] = source[0];
            }
            for (index = 0; index < cnt; ++index)
            {
                m_Data[pos++] = source[index];
            }
            double lastValue = source[index - 1];
            for (index = 0; index < degree; ++index)
            {
                m_Data[pos++] = lastValue;
            }
        }
        public void set(int degree, CommonArray<double> source, int innerMultiplicity, double eps = 1e-09)
        {
            if (distinctKnots != null)
            {
                deleteDistinctKnots();
                distinctKnots = null;
            }
            m_Data.resize(0, 0.0);
            if (source.size() == 0)
            {
                return;
            }
            int index;
            // Each source value appears innerMultiplicity+1 times, and each end gets
            // degree-innerMultiplicity more copies, so the end values reach degree+1. Example:
            // degree 2, innerMultiplicity 1, [0,1,2] gives [0,0,0,1,1,2,2,2]. An empty source
            // returns before eps is stored, leaving the vector empty with its old tolerance.
            int pos = degree - innerMultiplicity;
            for (index = 0; index < pos; ++index)
            {
                m_Data.append(source[0]);
            }
            double val = 0;
            for (index = 0; index < source.size(); ++index)
            {
                val = source[index];
                m_Data.append(val);
                for (int i = 0; i < innerMultiplicity; ++i)
                {
                    m_Data.append(val);
                }
            }
            for (index = 0; index < pos; ++index)
            {
                m_Data.append(val);
            }
            m_Tolerance = eps;
        }
        public static bool operator ==(RegionKnotVector self, RegionKnotVector knotVector)
        {
            // Two nulls are equal and one null is not. Otherwise the lengths must match and each
            // pair must agree within the left operand's tolerance, so a == b can differ from b ==
            // a when the tolerances differ.
            if ((object)self == null)
            {
                return (object)knotVector == null;
            }
            if ((object)knotVector == null)
            {
                return (object)self == null;
            }
            if ((object)self == (object)knotVector)
            {
                return true;
            }
            if (self.m_Data.Count() == knotVector.m_Data.Count())
            {
                for (int i = 0; i < self.m_Data.Count(); ++i)
                {
                    if (!CommonTol.EqualDouble(self.m_Data.ElementAt(i),
                            knotVector.m_Data.ElementAt(i), self.m_Tolerance))
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }
        public static bool operator !=(RegionKnotVector self, RegionKnotVector knotVector)
        { 
            return !(self == knotVector);
        }

        /// <summary>
        /// Finds the smallest gap between neighbouring knots that is below the tolerance, ignoring
        /// gaps within 1e-15 of zero. It returns a power of ten one place below that gap's first
        /// significant digit. Example: a smallest gap of 0.0003 formats as "0.0003", the first
        /// nonzero digit is in the fourth decimal place, and 1e-5 is returned. With no such gap,
        /// the tolerance comes back unchanged.
        /// </summary>
        private double guessTolerance()
        {
            double minTol = m_Tolerance;
            for (int i = 0; i < (m_Data.Count() - 1); ++i)
            {
                double diff = (m_Data.ElementAt(i + 1) - m_Data.ElementAt(i));
                if (diff < minTol && !CommonTol.isZero(diff, 1e-15))
                {
                    minTol = diff;
                }
            }
            if (minTol < m_Tolerance)
            {
                // The gap is formatted as a decimal with the invariant culture so the separator is
                // '.'. Any second character other than '.' throws InvalidDataException.
                char[] precChar = ((decimal)minTol).ToString(CultureInfo.InvariantCulture).ToCharArray();
                int nLength = precChar.Length;
                double precTol = 0;
                for (int i = 1; i < nLength; ++i)
                {
                    // Get the first significant decimal digit
                    if (i == 1)
                    {
                        if (precChar[i] != '.')
                        {
                            throw new InvalidDataException();
                        }
                    }
                    else
                    {
                        if (precChar[i] != '0')
                        {
                            return 1.0 / Math.Pow(10, precTol + 1);
                        }
                    }
                    // precTol is i-1, which equals the decimal place of the character at i. At the
                    // first nonzero digit the result therefore uses that place plus one.
                    ++precTol;
                }
            }
            return m_Tolerance;
        }

    }
}
