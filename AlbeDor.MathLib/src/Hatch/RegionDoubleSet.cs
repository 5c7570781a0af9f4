/*
 * Keeps a sorted set of doubles in which values closer than a given tolerance count as the same
 * value, so a near-duplicate insert leaves the set unchanged.
 */
using System.Collections.Generic;

namespace AlbeDor.MathLib.Hatch
{
    class RegionDoubleSet : SortedSet<double>
    {

        internal class RegionDoubleSetComparer : IComparer<double>
        {
            private double m_RealTol = 1e-9;
            public RegionDoubleSetComparer(double tol)
            {
                m_RealTol = tol;
            }
            /// <summary>
            /// Values within m_RealTol compare as 0, so SortedSet.Add rejects the later value and
            /// the first one inserted stays.
            /// </summary>
            public int Compare(double value1, double value2)
            {
                if (CommonTol.EqualDouble(value1, value2, m_RealTol))
                    return 0;
                else if (value1 > value2)
                    return 1;
                else if (value1 < value2)
                    return -1;
                else
                    return 0;
            }
        }
        public RegionDoubleSet(double tol) : base(new RegionDoubleSetComparer(tol)) { }

        /// <summary>
        /// Appends in ascending order without clearing array, so earlier contents remain; returns
        /// the set's count, not the array's size.
        /// </summary>
        public int getArray(ref CommonArray<double> array)
        {
            foreach (var value in this)
            {
                array.AddLast(value);
            }
            return Count;
        }
        public int numOfElements()
        {
            return Count;
        }
        public void insert(double v) { Add(v); }

    }
}
