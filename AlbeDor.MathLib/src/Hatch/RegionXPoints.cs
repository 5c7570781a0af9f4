/*
 * Keeps a list of region intersection points and sorts it on demand by one of each point's two
 * parameters, remembering the current order so a repeated request skips the work. Lookups either
 * scan with a tolerance or, when the list is already sorted by the requested side, index directly
 * by position. orderPoints picks the sorting routine by list size, and switchOrder swaps each
 * point's sides and flips the remembered order to match.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Policy;

namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// 区间交点
    /// </summary>
    class RegionXPoints : CommonArray<RegionXPoint>
    {
        public enum Order
        {
            kWrtFirst,
            kWrtSecond,
            kNotDefined
        }

        /// <summary>
        /// Starts undefined, so the first orderPoints call with kWrtFirst or kWrtSecond always
        /// sorts.
        /// </summary>
        private Order m_Order = Order.kNotDefined;
        
        public RegionXPoints()
        {
        }
        /// <summary>
        /// 排序交点索引
        /// </summary>
        /// <param name="order">排序</param>
        public Order orderPoints(Order order)
        {
            // The order is recorded before sorting, and lists of zero or one point are only
            // marked, not touched. Sizes up to 10 use insertion sort, 11 to 40 Shell sort, and
            // above 40 heap sort; each sorts ascending by parameter((int)order), so kWrtFirst
            // reads parameter 0 and kWrtSecond reads parameter 1.
            if (order != m_Order)
            {
                m_Order = order;

                int size = this.Count();
                if (size > 1)
                {
                    if (size <= 10)
                        return straightInsertSort(order);
                    else if (size > 10 && size <= 40)
                        return diminishingIncreaseSort(order);
                    else
                        return heapSort(order);
                }
            }
            return order;
        }
        /// <summary>
        /// 排序
        /// </summary>
        public Order order()
        {
            return m_Order;
        }
        /// <summary>
        /// 查找点
        /// </summary>
        public bool lookup(double parameter1, double parameter2, ref RegionXPoint xPoint, double? tol = null)
        {
            var dTol = tol != null ? tol.Value : 1e-9 ;
            for (int i = 0; i < this.Count(); i++)
            {
                // xPoint is overwritten on each visit, so after a miss it holds the last element,
                // or keeps its input value when the list is empty.
                xPoint = this.ElementAt(i);
                if (CommonTol.EqualDouble(parameter1, xPoint.parameter1(), dTol) && CommonTol.EqualDouble(parameter2, xPoint.parameter2(), dTol))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// 查找点
        /// </summary>
        public bool lookup(int index, bool isFirstParam, ref RegionXPoint xPoint)
        {
            // When the list is already sorted by the requested side, index is taken as a list
            // position; otherwise it is matched against each point's index1 or index2.
            if ((isFirstParam && m_Order == Order.kWrtFirst) || (!isFirstParam && m_Order == Order.kWrtSecond))
            {
                if (index >= 0 && index < this.Count())
                {
                    xPoint = this.ElementAt(index);
                    return true;
                }
                else
                    return false;
            }
            for (int i = 0; i < this.Count(); i++)
            {
                xPoint = this.ElementAt(i);
                if ((isFirstParam && xPoint.index1() == index) || (!isFirstParam && xPoint.index2() == index))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// 重叠点
        /// </summary>
        /// <returns>相交点的索引</returns>
        public int findOverlapPoint(RegionXPoint xPoint, double? tol = null)
        {
            var dTol = tol != null ? tol.Value : 1e-9;
            int lookupIndex = -1;
            for (int i = 0; i < this.Count(); i++)
            {
                var temp = this.ElementAt(i);
                // Both parameters must match within the tolerance and both points must be flagged
                // as overlapping; the first matching position is returned, or -1 if none matches.
                if ((CommonTol.EqualDouble(xPoint.parameter1(), temp.parameter1(), dTol)) && (CommonTol.EqualDouble(xPoint.parameter2(), temp.parameter2(), dTol))
                    && xPoint.isOverlap() && temp.isOverlap())
                {
                    lookupIndex = i;
                    break;
                }
            }
            return lookupIndex;
        }
        /// <summary>
        /// 交换顺序
        /// </summary>
        public void switchOrder()
        {
            for (int i = 0; i < this.Count(); i++)
            {
                this.ElementAt(i).switchOrder();
            }
            // Swapping sides turns a list sorted by the first parameter into one sorted by the
            // second, so the flag flips with it; kNotDefined stays as it is.
            m_Order = m_Order == Order.kWrtFirst ? Order.kWrtSecond : (m_Order == Order.kWrtSecond ? Order.kWrtFirst : m_Order);
        }
        private Order straightInsertSort(Order order)
        {
            var key = new RegionXPoint();
            new RegionXPoint();
            var haveSize = this.Count();
            for (int i = 1; i < haveSize; i++)
            {
                key = this.ElementAt(i);
                double tempparam = key.parameter((int)order);
                int j = i - 1;
                // The strict comparison leaves equal parameters in their original order, so this
                // sort is stable.
                for (; j >= 0 && this.ElementAt(j).parameter((int)order) > tempparam; --j)
                {
                    setAt(j + 1, this.ElementAt(j));
                }
                setAt(j + 1, key);
            }
            return order;
        }
        private Order diminishingIncreaseSort(Order order)
        {
            int size = this.Count();
            int step = 1;
            // The step grows through 1, 4, 13, 40 and so on until it reaches at least size. For 20
            // points it stops at 40, and the passes below then use steps of 13, 4 and finally 1.
            do
            {
                step *= 3;
                step++;
            } while (step < size);
            do
            {
                step /= 3;
                RegionXPoint key;
                int j;
                for (int i = step; i < size; ++i)
                {
                    key = this.ElementAt(i);
                    double tempParam = this.ElementAt(i).parameter((int)order);
                    j = i;
                    while (this.ElementAt(j - step).parameter((int)order) > tempParam)
                    {
                        setAt(j, this.ElementAt(j - step));
                        j -= step;
                        // Stops before j - step would go negative; the final pass with a step of 1
                        // completes the ordering left by the larger gaps.
                        if (j < step)
                            break;
                    }
                    setAt(j, key);
                }
            } while (step > 1);
            return order;
        }
        private Order heapSort(Order order)
        {
            int size = this.Count();
            int half = size >> 1;
            int nextStart = size - 1;
            // First builds a max-heap by sifting down positions half-1 through 0 (for 5 points: 1,
            // then 0). Then it repeatedly moves the root to nextStart and sifts the displaced last
            // element down from 0 over the shrinking heap, leaving the list in ascending order.
            while (true)
            {
                double param;
                int parent, child;
                RegionXPoint xPoint;
                if (half > 0)
                {
                    xPoint = this.ElementAt(--half);
                    param = xPoint.parameter((int)order);
                }
                else
                {
                    xPoint = this.ElementAt(nextStart);
                    param = xPoint.parameter((int)order);
                    setAt(nextStart, this.ElementAt(0));
                    if (--nextStart == 0)
                    {
                        setAt(0, xPoint);
                        break;
                    }
                }
                parent = half;
                child = (half << 1) + 1;
                while (child <= nextStart)
                {
                    // The children of parent p sit at 2p+1 and 2p+2; following the larger child
                    // keeps each parent at least as large as both of its children.
                    if ((child < nextStart) && (this.ElementAt(child).parameter((int)order) < this.ElementAt(child + 1).parameter((int)order)))
                        child++;
                    if (param < this.ElementAt(child).parameter((int)order))
                    {
                        setAt(parent, this.ElementAt(child));
                        parent = child;
                        child <<= 1;
                        child++;
                    }
                    else
                        child = nextStart + 1;
                }
                setAt(parent, xPoint);
            }
            return order;
        }

    }
}
