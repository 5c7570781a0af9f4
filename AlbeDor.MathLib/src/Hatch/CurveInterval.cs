/*
 * Models a curve parameter range whose lower and upper bounds each have their own flag, so an
 * interval can be bounded on both sides, one side or neither. Each interval has a tolerance that
 * widens containment tests and loosens endpoint equality. When two intervals are compared, most
 * methods use the larger of their two tolerances. Setters return this so calls can be chained.
 * Merge, subtract, intersect and overlap write into CurveInterval objects the caller passes by ref
 * and do not allocate new ones.
 */
using System;
using System.Linq;

namespace AlbeDor.MathLib.Hatch
{
    internal class CurveInterval
    {
        private double m_Tol;
        private double m_UpperParam;
        private double m_LowerParam;
        
        private bool m_bBoundedAbove;
        private bool m_bBoundedBelow;

        /// <summary>
        /// Both flags start false, so the interval is unbounded on both sides with stored bounds of
        /// 0.
        /// </summary>
        public CurveInterval(double tol = 1e-12)
        {
            m_Tol = tol;
        }
        public CurveInterval(double lower, double upper, double tol = 1e-12)
        {
            m_UpperParam = upper;
            m_LowerParam = lower;
            m_Tol = tol;
            m_bBoundedAbove = true;
            m_bBoundedBelow = true;
        }
        /// <summary>
        /// Builds a half-bounded interval; set(bool, double) chooses which side bound applies to.
        /// </summary>
        public CurveInterval(bool boundedBelow, double bound, double tol = 1e-12)
        {
            m_Tol = tol;
            m_bBoundedAbove = false;
            m_bBoundedBelow = false;

            set(boundedBelow, bound);
        }

        public double lowerBound()
        {
            return m_LowerParam;
        }
        public double upperBound()
        {
            return m_UpperParam;
        }

        /// <summary>
        /// Averages the stored values without checking the flags.
        /// </summary>
        public double middle()
        {
            return (m_LowerParam + m_UpperParam) * 0.5;
        }

        /// <summary>
        /// Prefers the upper bound, falls back to the lower bound, and returns 0 when neither side
        /// is bounded.
        /// </summary>
        public double element()
        {
            if (isBoundedAbove())
                return upperBound();
            if (isBoundedBelow())
                return lowerBound();

            return 0.0;
        }

        public void getBounds(ref double lower, ref double upper)
        {
            lower = m_LowerParam;
            upper = m_UpperParam; 
        }

        /// <summary>
        /// Index 0 gives the lower value and 1 the upper value; any other index throws.
        /// </summary>
        public double getEnd(int index)
        {
            if (index == 0 || index == 1)
            {
                return index == 0 ? m_LowerParam : m_UpperParam;
            }
            else
            {
                throw new IndexOutOfRangeException();
            }
        }

        /// <summary>
        /// Returns -1 when either side is unbounded.
        /// </summary>
        public double length()
        {
            if (!isBounded())
                return -1.0;
            return m_UpperParam - m_LowerParam;
        }

        public double tolerance()
        {
            return m_Tol;
        }

        /// <summary>
        /// Linear interpolation between the bounds. For [2,6], ratio 0.25 gives 2*0.75 + 6*0.25 =
        /// 3. A ratio outside [0,1] extrapolates. Throws unless both sides are bounded.
        /// </summary>
        public double eval(double ratio)
        {
            if (isBounded())
                return m_LowerParam * (1 - ratio) + m_UpperParam * ratio;

            throw new InvalidOperationException();
        }

        public CurveInterval set(double lower, double upper)
        {
            setLower(lower);
            return setUpper(upper);
        }
        /// <summary>
        /// True gives [bound, +inf) and false gives (-inf, bound]; exactly one flag ends up set.
        /// The upper value is written with bound in both cases, even when its flag is false.
        /// </summary>
        public CurveInterval set(bool boundedBelow, double bound)
        {
            m_UpperParam = bound;
            if (boundedBelow)
                m_LowerParam = bound;
            m_bBoundedBelow = boundedBelow;
            m_bBoundedAbove = !boundedBelow;
            return this;
        }
        /// <summary>
        /// Resets to fully unbounded with both values 0.
        /// </summary>
        public CurveInterval set()
        {
            m_LowerParam = m_UpperParam = 0.0;
            m_bBoundedBelow = m_bBoundedAbove = false;
            return this;
        }
        public CurveInterval setUpper(double upper)
        {
            m_UpperParam = upper;
            m_bBoundedAbove = true;
            return this;
        }

        public CurveInterval setLower(double lower)
        {
            m_LowerParam = lower;
            m_bBoundedBelow = true;
            return this;
        }

        public CurveInterval setTolerance(double tol)
        {
            m_Tol = tol;
            return this;
        }

        /// <summary>
        /// result is reset first so that stale flags do not carry over. It is then bounded on a
        /// side only if both inputs are, taking the outer bound on that side. The gap is included,
        /// so [0,2] merged with [5,7] gives [0,7].
        /// </summary>
        public void getMerge(CurveInterval otherInterval, ref CurveInterval result)
        {
            result.set();
            if (isBoundedAbove() && otherInterval.isBoundedAbove())
                result.setUpper(Math.Max(upperBound(), otherInterval.upperBound()));

            if (isBoundedBelow() && otherInterval.isBoundedBelow())
                result.setLower(Math.Min(lowerBound(), otherInterval.lowerBound()));

            return;
        }


        /// <summary>
        /// Returns the number of pieces (0, 1 or 2) of this interval left outside otherInterval,
        /// reading stored bounds without checking the flags. A left piece goes to lInterval. A
        /// right piece goes to rInterval if a left piece exists, otherwise to lInterval. For
        /// example, [0,10] minus [3,5] gives [0,3] and [5,10], returning 2. [0,10] minus [0,5]
        /// gives only [5,10], in lInterval. If both ends match within m_Tol, it returns 0.
        /// </summary>
        public int subtract(CurveInterval otherInterval, ref CurveInterval lInterval, 
            ref CurveInterval rInterval)
        {
            int result = 0;
            if (    !CommonTol.EqualDouble(upperBound(), otherInterval.upperBound(), m_Tol)
                 || !CommonTol.EqualDouble(lowerBound(), otherInterval.lowerBound(), m_Tol))
            {
                if (    !CommonTol.EqualDouble(lowerBound(), 
                            otherInterval.lowerBound(), m_Tol)
                     && lowerBound() < otherInterval.lowerBound())
                {
                    // Min caps the piece at this interval's own upper bound when otherInterval
                    // lies wholly to the right, as in [0,2] minus [5,7], which gives [0,2].
                    lInterval.set(lowerBound(), Math.Min(upperBound(), otherInterval.lowerBound()));
                    ++result;
                }
                    
                if (    !CommonTol.EqualDouble(
                            upperBound(), otherInterval.upperBound(), m_Tol))
                {
                    if (upperBound() > otherInterval.upperBound())
                    {
                        if (result == 0)
                        {
                            lInterval.set(
                                Math.Max(lowerBound(), otherInterval.upperBound()), upperBound());
                        }
                        else {
                            rInterval.set(
                                Math.Max(lowerBound(), otherInterval.upperBound()), upperBound());
                        }
                        ++result;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns false only when a bounded end of one interval lies strictly past the opposite
        /// bounded end of the other, with no tolerance. Intervals that touch, such as [0,3] and
        /// [3,5], therefore intersect in [3,3]. On each side the result takes the tighter bound, or
        /// whichever bound exists. For example, [0,5] with [3, +inf) gives [3,5].
        /// </summary>
        public bool intersectWith(
            CurveInterval otherInterval, ref CurveInterval result)
        {
            if (isBoundedAbove() 
                && otherInterval.isBoundedBelow()
                && upperBound() < otherInterval.lowerBound())
                return false;

            if (isBoundedBelow() 
                && otherInterval.isBoundedAbove()
                && otherInterval.upperBound() < lowerBound())
                return false;

            result.set();

            if (isBoundedAbove() && otherInterval.isBoundedAbove())
            {
                result.setUpper(Math.Min(otherInterval.upperBound(), upperBound()));
            }
            else if (isBoundedAbove())
            {
                result.setUpper(upperBound());
            }
            else if (otherInterval.isBoundedAbove())
            {
                result.setUpper(otherInterval.upperBound());
            }

            if (otherInterval.isBoundedBelow() && isBoundedBelow())
            {
                result.setLower(Math.Max(otherInterval.lowerBound(), lowerBound()));
            }
            else if (isBoundedBelow())
            {
                result.setLower(lowerBound());
            }
            else if (otherInterval.isBoundedBelow())
            {
                result.setLower(otherInterval.lowerBound());
            }

            return true;
        }

        /// <summary>
        /// Unlike intersectWith, this succeeds only if the result is bounded on both sides, which
        /// needs at least one input bounded on each side. For example, (-inf,4] with [1,+inf) gives
        /// [1,4]. It returns false if the derived lower bound exceeds the upper bound, with no
        /// tolerance.
        /// </summary>
        public bool finiteIntersectWith(
            CurveInterval range, ref CurveInterval result)
        {
            if ((!isBoundedBelow() && !range.isBoundedBelow()) 
                || (!isBoundedAbove() && !range.isBoundedAbove()))
                return false;

            double aLowerInterval = (isBoundedBelow() ? range.isBoundedBelow() ? ((lowerBound() > range.lowerBound()) ? lowerBound() :
                range.lowerBound()) : lowerBound() : range.lowerBound());
            double aUpperInterval = (isBoundedAbove() ? (range.isBoundedAbove() ? ((upperBound() < range.upperBound()) ? upperBound() :
                range.upperBound()) : upperBound()) : range.upperBound());

            if (aLowerInterval > aUpperInterval)
                return false;

            result.set(aLowerInterval, aUpperInterval);
            return true;
        }
        public bool isBounded()
        {
            return m_bBoundedAbove && m_bBoundedBelow;
        }
        public bool isBoundedAbove()
        {
            return m_bBoundedAbove;
        }
        public bool isBoundedBelow()
        {
            return m_bBoundedBelow;
        }

        /// <summary>
        /// The complement of isBounded: true if at least one side is missing.
        /// </summary>
        public bool isUnBounded()
        {
            return !m_bBoundedAbove || !m_bBoundedBelow;
        }

        /// <summary>
        /// A bounded interval whose length is within m_Tol of zero.
        /// </summary>
        public bool isSingleton()
        {
            return isBounded() && CommonTol.isZero(length(), m_Tol);
        }

        /// <summary>
        /// An interval with no bounds at all overlaps everything, so either one being fully
        /// unbounded returns false. Otherwise the intervals are disjoint only if no present
        /// endpoint of either lies in the other, using the tolerance-widened contains.
        /// </summary>
        public bool isDisjoint(CurveInterval otherInterval)
        {
            if (!isBoundedAbove() && !isBoundedBelow())
                return false;
            if (!otherInterval.isBoundedAbove() && !otherInterval.isBoundedBelow())
                return false;

            if (isBoundedAbove() && otherInterval.contains(upperBound()))
                return false;
            if (otherInterval.isBoundedAbove() && contains(otherInterval.upperBound()))
                return false;
            if (isBoundedBelow() && otherInterval.contains(lowerBound()))
                return false;
            if (otherInterval.isBoundedBelow() && contains(otherInterval.lowerBound()))
                return false;

            return true;
        }

        /// <summary>
        /// In the half-bounded cases the other interval must be bounded on the same side and reach
        /// no further than this bound plus the larger tolerance, compared strictly. A fully
        /// unbounded interval contains anything.
        /// </summary>
        public bool contains(CurveInterval otherInterval)
        {
            if (isBounded())
            {
                return otherInterval.isBounded() && contains(otherInterval.lowerBound()) && contains(otherInterval.upperBound());
            }
            else if (isBoundedBelow())
            {
                return otherInterval.isBoundedBelow() && (m_LowerParam - Math.Max(tolerance(), otherInterval.tolerance()) < otherInterval.lowerBound());
            }
            else if (isBoundedAbove())
            {
                return otherInterval.isBoundedAbove() && (m_UpperParam + Math.Max(tolerance(), otherInterval.tolerance()) > otherInterval.upperBound());
            }
            return true;
        }
        /// <summary>
        /// Each present bound is widened by m_Tol. For example, [0,1] with tol 1e-12 contains 1 +
        /// 1e-13.
        /// </summary>
        public bool contains(double value)
        {
            return ((!m_bBoundedBelow || (m_LowerParam - m_Tol <= value)) 
                && (!m_bBoundedAbove || (m_UpperParam + m_Tol >= value)));
        }

        /// <summary>
        /// Only the bounded sides limit value.
        /// </summary>
        public double clamp(double value)
        {
            if (m_bBoundedAbove)
                value = Math.Min(value, m_UpperParam);
            if (m_bBoundedBelow)
                value = Math.Max(value, m_LowerParam);
            return value;
        }

        /// <summary>
        /// True when this interval ends where otherInterval begins, within this interval's
        /// tolerance.
        /// </summary>
        public bool isContinuousAtUpper(CurveInterval otherInterval )
        {
            if (!isBoundedAbove() || !otherInterval.isBoundedBelow())
                return false;

            return CommonTol.EqualDouble(upperBound(), otherInterval.lowerBound(), m_Tol);
        }

        /// <summary>
        /// Finds a proper overlap where this interval starts before otherInterval and ends inside
        /// it. For example, [0,5] and [3,8] give [3,5]. If this lower bound also lies inside
        /// otherInterval, as with [4,5] against [3,8], it returns false. Singletons never count as
        /// overlapping.
        /// </summary>
        public bool isOverlapAtUpper(CurveInterval otherInterval,
            ref CurveInterval overlap)
        {
            if (!isBoundedAbove() || !otherInterval.isBoundedBelow())
                return false;
            if (isSingleton() || otherInterval.isSingleton())
                return false;

            if (otherInterval.contains(upperBound()) && contains(otherInterval.lowerBound()))
            {
                if (!isBoundedBelow() || !otherInterval.contains(lowerBound()))
                {
                    overlap.set(otherInterval.lowerBound(), upperBound());
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Two nulls are equal, and null never equals an instance. Otherwise the flags must match,
        /// and the stored values are compared on both sides, even unbounded ones, using the default
        /// 1e-10 rather than either interval's tolerance.
        /// </summary>
        public static bool operator==(CurveInterval self, CurveInterval otherInterval)
        {
            if (self is null)
                return otherInterval is null;

            if (otherInterval is null)
                return self is null;

            return (self.m_bBoundedBelow == otherInterval.m_bBoundedBelow
                && self.m_bBoundedAbove == otherInterval.m_bBoundedAbove
                && CommonTol.EqualDouble(self.m_LowerParam, otherInterval.m_LowerParam)
                && CommonTol.EqualDouble(self.m_UpperParam, otherInterval.m_UpperParam));
        }

        public static bool operator!=(CurveInterval self, CurveInterval otherInterval)
        {
            return !(self == otherInterval);
        }

        /// <summary>
        /// Both intervals unbounded above counts as equal at the upper end. Only one of them
        /// bounded above counts as unequal.
        /// </summary>
        public bool isEqualAtUpper(CurveInterval otherInterval)
        {
            if (!isBoundedAbove() && !otherInterval.isBoundedAbove())
                return true;

            if (isBoundedAbove() && otherInterval.isBoundedAbove())
                return CommonTol.EqualDouble(upperBound(), otherInterval.upperBound(), Math.Max(tolerance(), otherInterval.tolerance()));

            return false;
        }

        /// <summary>
        /// False whenever this interval is unbounded above.
        /// </summary>
        public bool isEqualAtUpper(double value)
        {
            return (isBoundedAbove() && CommonTol.EqualDouble(upperBound(), value, tolerance()));
        }

        public bool isEqualAtLower(CurveInterval otherInterval)
        {
            if (!isBoundedBelow() && !otherInterval.isBoundedBelow())
                return true;

            if (isBoundedBelow() && otherInterval.isBoundedBelow())
                return CommonTol.EqualDouble(lowerBound(), otherInterval.lowerBound(), Math.Max(tolerance(), otherInterval.tolerance()));

            return false;
        }

        public bool isEqualAtLower(double value)
        {
            return (isBoundedBelow() && CommonTol.EqualDouble(lowerBound(), value, tolerance()));
        }
    }
}
