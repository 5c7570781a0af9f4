/*
 * Models a one-dimensional interval that carries its own tolerance. A bound at 1e25 or -1e25
 * stands for no bound on that side, so one class covers bounded, half-bounded and unbounded
 * ranges. Containment, disjointness and the comparison operators check which sides are bounded
 * before testing endpoints, and most endpoint tests are widened by the tolerance. The inverted
 * sentinels set by invalidate mark an empty interval, which the first extends call fills. The
 * owner reference is only stored and returned.
 */
using System;

namespace AlbeDor.MathLib.Hatch;

public class RegionInterval
{
    protected double m_LowerBound;
    protected double m_UpperBound;
    protected double m_Tolerance;
    protected RegionInterval m_pOwner;

    /// <summary>
    /// The default is the full unbounded line with tolerance 1e-9.
    /// </summary>
    public RegionInterval()
    {
        m_Tolerance = 1e-9;
        m_LowerBound = -1e25;
        m_UpperBound = 1e25;
    }

    public RegionInterval(double lower, double upper, double tol = 1e-9)
    {
        m_Tolerance = tol;
        m_LowerBound = lower;
        m_UpperBound = upper;
    }

    public RegionInterval(bool bBoundedBelow, double bound, double tol = 1e-9)
    {
        m_Tolerance = tol;
        set(bBoundedBelow, bound);
    }

    public RegionInterval(RegionInterval interval)
    {
        SelfCopyOperator(interval);
    }

    /// <summary>
    /// Keeps the bounds and tolerance but not the owner reference; the copy constructor and the
    /// copy operators do not copy the owner either.
    /// </summary>
    public RegionInterval copy()
    {
        return new RegionInterval(m_LowerBound, m_UpperBound, m_Tolerance);
    }

    public void setOwner(RegionInterval pOwner)
    {
        m_pOwner = pOwner;
    }

    public RegionInterval getOwner()
    {
        return m_pOwner;
    }

    public void setUpper(double upper)
    {
        m_UpperBound = upper;
    }

    public double upperBound()
    {
        return m_UpperBound;
    }

    public void setLower(double lower)
    {
        m_LowerBound = lower;
    }

    public double lowerBound()
    {
        return m_LowerBound;
    }

    public double middle()
    {
        return (m_LowerBound + m_UpperBound) / 2.0;
    }

    public void getBounds(ref double lower, ref double upper)
    {
        lower = m_LowerBound;
        upper = m_UpperBound;
    }

    /// <summary>
    /// Prefers the upper bound, falls back to the lower one, and returns 0 for an unbounded
    /// interval.
    /// </summary>
    public double element()
    {
        if (isBoundedAbove())
        {
            return m_UpperBound;
        }

        if (isBoundedBelow())
        {
            return m_LowerBound;
        }

        return 0.0;
    }

    /// <summary>
    /// Grows the interval to include value. On an invalidated interval the first value sets both
    /// bounds, since it is above -1e25 and below 1e25.
    /// </summary>
    public void extends(double value)
    {
        if (value > m_UpperBound)
        {
            m_UpperBound = value;
        }

        if (value < m_LowerBound)
        {
            m_LowerBound = value;
        }
    }

    /// <summary>
    /// Returns -1 unless the interval is bounded on both sides; the absolute value makes an
    /// inverted pair report a positive length.
    /// </summary>
    public double length()
    {
        return isBounded() ? Math.Abs(m_UpperBound - m_LowerBound) : -1.0;
    }

    public void set(double lower, double upper)
    {
        m_LowerBound = lower;
        m_UpperBound = upper;
    }

    /// <summary>
    /// Makes a half-bounded interval: bounded below by bound and unbounded above when bBoundedBelow
    /// is true, else bounded above by bound and unbounded below.
    /// </summary>
    public void set(bool bBoundedBelow, double bound)
    {
        if (bBoundedBelow)
        {
            m_LowerBound = bound;
            m_UpperBound = 1e25;
        }
        else
        {
            m_LowerBound = -1e25;
            m_UpperBound = bound;
        }
    }

    public void set()
    {
        m_LowerBound = -1e25;
        m_UpperBound = 1e25;
    }

    public void setTolerance(double tol)
    {
        m_Tolerance = tol;
    }

    public double tolerance()
    {
        return m_Tolerance;
    }

    /// <summary>
    /// Writes the smallest lower and the largest upper into result without checking for overlap, so
    /// two separate intervals merge across their gap.
    /// </summary>
    public void getMerge(RegionInterval otherInterval, ref RegionInterval result)
    {
        result.set(Math.Min(m_LowerBound, otherInterval.lowerBound()), Math.Max(m_UpperBound, otherInterval.upperBound()));
    }

    /// <summary>
    /// Returns how many pieces of this interval remain after removing other, writing them to the
    /// ref arguments. The count is 0 when the two are disjoint (outputs untouched), 2 when other
    /// lies strictly inside, and 1 otherwise. For [0,10] minus [3,5] it writes [0,3] and [5,10];
    /// for [0,10] minus [5,10] it writes [0,5] to leftInterval only.
    /// </summary>
    public int subtract(RegionInterval otherInterval, ref RegionInterval leftInterval, ref RegionInterval rightInterval)
    {
        if (!isDisjoint(otherInterval))
        {
            if (contains(otherInterval))
            {
                bool equalAtUpper = isEqualAtUpper(otherInterval);
                bool equalAtLower = isEqualAtLower(otherInterval);
                // If other matches both ends, the upper branch wins and the single piece is the
                // degenerate [lower, lower].
                if (equalAtUpper || equalAtLower)
                {
                    if (equalAtUpper)
                    {
                        leftInterval.set(m_LowerBound, otherInterval.lowerBound());
                    }
                    else
                    {
                        leftInterval.set(otherInterval.upperBound(), m_UpperBound);
                    }

                    return 1;
                }

                leftInterval.set(m_LowerBound, otherInterval.lowerBound());
                rightInterval.set(otherInterval.upperBound(), m_UpperBound);
                return 2;
            }

            // Partial overlap: when this lies above other, the piece kept is built from other's
            // upper bound.
            if (otherInterval.lowerBound() < m_LowerBound)
            {
                leftInterval.set(otherInterval.upperBound(), m_UpperBound);
            }
            else
            {
                leftInterval.set(m_LowerBound, otherInterval.lowerBound());
            }

            return 1;
        }

        return 0;
    }

    /// <summary>
    /// On overlap, result gets the larger lower bound and the smaller upper bound; otherwise it is
    /// set to [0,0] and false is returned.
    /// </summary>
    public bool intersectWith(RegionInterval otherInterval, ref RegionInterval result)
    {
        if (!isDisjoint(otherInterval))
        {
            result.set(Math.Max(m_LowerBound, otherInterval.lowerBound()), Math.Min(m_UpperBound, otherInterval.upperBound()));
            return true;
        }

        result.set(0.0, 0.0);
        return false;
    }

    /// <summary>
    /// The inverted sentinels make isValid false and let extends rebuild the interval from scratch.
    /// </summary>
    public void invalidate()
    {
        m_UpperBound = -1e25;
        m_LowerBound = 1e25;
    }

    public bool isBounded()
    {
        return isBoundedAbove() && isBoundedBelow();
    }

    /// <summary>
    /// At 1e25 the default 1e-9 tolerance is far below the spacing of doubles, so this effectively
    /// tests upper &lt; 1e25.
    /// </summary>
    public bool isBoundedAbove()
    {
        return m_UpperBound < 1e25 - m_Tolerance;
    }

    public bool isBoundedBelow()
    {
        return m_LowerBound > -1e25 + m_Tolerance;
    }

    public bool isUnBounded()
    {
        return !isBoundedAbove() && !isBoundedBelow();
    }

    public bool isSingleton()
    {
        return isBounded() && CommonTol.EqualDouble(m_LowerBound, m_UpperBound, m_Tolerance);
    }

    public bool isValid()
    {
        return m_UpperBound >= m_LowerBound;
    }

    /// <summary>
    /// An interval unbounded on both sides is never disjoint. Otherwise the intervals meet if any
    /// finite endpoint of one lies in the other within tolerance. For example, [0,1] and
    /// [1.0000000005,2] with tolerance 1e-9 meet, because 1 &gt; 1.0000000005 - 1e-9.
    /// </summary>
    public bool isDisjoint(RegionInterval otherInterval)
    {
        if ((!isBoundedAbove() && !isBoundedBelow()) || (!otherInterval.isBoundedAbove() && !otherInterval.isBoundedBelow()))
        {
            return false;
        }

        if (isBoundedAbove() && otherInterval.contains(upperBound()))
        {
            return false;
        }

        if (otherInterval.isBoundedAbove() && contains(otherInterval.upperBound()))
        {
            return false;
        }

        if (isBoundedBelow() && otherInterval.contains(lowerBound()))
        {
            return false;
        }

        return !otherInterval.isBoundedBelow() || !contains(otherInterval.lowerBound());
    }

    /// <summary>
    /// An unbounded interval contains everything, and an unbounded other is contained only by such
    /// an interval. Other must also be longer than its own tolerance, so an interval shorter than
    /// that is never contained. Its ends may stick out by this interval's tolerance.
    /// </summary>
    public bool contains(RegionInterval otherInterval)
    {
        if (isUnBounded())
        {
            return true;
        }

        if (otherInterval.isUnBounded())
        {
            return false;
        }

        if (isDisjoint(otherInterval))
        {
            return false;
        }

        return otherInterval.lowerBound() <= otherInterval.upperBound() - otherInterval.tolerance() && otherInterval.lowerBound() >= lowerBound() - m_Tolerance && otherInterval.upperBound() <= upperBound() + m_Tolerance;
    }

    /// <summary>
    /// Endpoint tests are strict but widened by the tolerance, so a value exactly at a bound, or
    /// within tolerance outside it, counts as contained.
    /// </summary>
    public bool contains(double val)
    {
        if (isUnBounded())
        {
            return true;
        }

        if (isBoundedBelow() && !isBoundedAbove())
        {
            return val > m_LowerBound - m_Tolerance;
        }

        if (!isBoundedBelow() && isBoundedAbove())
        {
            return val < m_UpperBound + m_Tolerance;
        }

        return val > m_LowerBound - m_Tolerance && val < m_UpperBound + m_Tolerance;
    }

    public bool isContinuousAtUpper(RegionInterval otherInterval)
    {
        return isBoundedAbove() && otherInterval.isBoundedBelow() && CommonTol.EqualDouble(m_UpperBound, otherInterval.lowerBound(), m_Tolerance);
    }

    /// <summary>
    /// Reports whether this interval's finite upper bound lies strictly above other's finite lower
    /// bound.
    /// </summary>
    public bool isOverlapAtUpper(RegionInterval otherInterval, ref RegionInterval overlap)
    {
        return isBoundedAbove() && otherInterval.isBoundedBelow() && m_UpperBound > otherInterval.lowerBound();
    }

    public static bool operator ==(RegionInterval self, RegionInterval interval)
    {
        if (self is null)
        {
            return interval is null;
        }

        if (interval is null)
        {
            return self is null;
        }

        // Bounds are compared within the left operand's tolerance, so swapping operands can change
        // the result when the tolerances differ.
        return CommonTol.EqualDouble(self.m_LowerBound, interval.lowerBound(), self.m_Tolerance) && CommonTol.EqualDouble(self.m_UpperBound, interval.upperBound(), self.m_Tolerance);
    }

    public static bool operator !=(RegionInterval self, RegionInterval otherInterval)
    {
        return !(self == otherInterval);
    }

    public bool isEqualAtUpper(RegionInterval otherInterval)
    {
        return CommonTol.EqualDouble(m_UpperBound, otherInterval.upperBound(), m_Tolerance);
    }

    public bool isEqualAtUpper(double value)
    {
        return isBoundedAbove() && CommonTol.EqualDouble(m_UpperBound, value, m_Tolerance);
    }

    public bool isEqualAtLower(RegionInterval otherInterval)
    {
        return CommonTol.EqualDouble(m_LowerBound, otherInterval.lowerBound(), m_Tolerance);
    }

    public bool isEqualAtLower(double value)
    {
        return isBoundedBelow() && CommonTol.EqualDouble(m_LowerBound, value, m_Tolerance);
    }

    /// <summary>
    /// Sets val to the span left after removing whole periods; a span of 7 with period 2 gives 3
    /// periods and val 1. Returns false without writing val when period exceeds the span.
    /// </summary>
    public bool isPeriodicallyOn(double period, ref double val)
    {
        double span = m_UpperBound - m_LowerBound;
        if (period > span)
        {
            return false;
        }

        int count = (int)(span / period);
        val = span - (double)count * period;
        return true;
    }

    /// <summary>
    /// interval &gt; value means value lies below the lower bound, also counting a value within
    /// tolerance above it. interval &gt; interval means this interval lies wholly above other,
    /// decided by other's &lt; test against this lower bound.
    /// </summary>
    public static bool operator >(RegionInterval self, double val)
    {
        return self.isBoundedBelow() && val < self.m_LowerBound + self.m_Tolerance;
    }

    public static bool operator >(RegionInterval self, RegionInterval otherInterval)
    {
        return self.isBoundedBelow() && otherInterval < self.m_LowerBound;
    }

    public static bool operator >=(RegionInterval self, double val)
    {
        return self > val || self.isEqualAtLower(val);
    }

    public static bool operator >=(RegionInterval self, RegionInterval otherInterval)
    {
        return self > otherInterval || self == otherInterval;
    }

    /// <summary>
    /// Mirror of &gt;: the value is at or above the upper bound less the tolerance, or other lies
    /// wholly above this interval.
    /// </summary>
    public static bool operator <(RegionInterval self, double val)
    {
        return self.isBoundedAbove() && val > self.m_UpperBound - self.m_Tolerance;
    }

    public static bool operator <(RegionInterval self, RegionInterval otherInterval)
    {
        return self.isBoundedAbove() && otherInterval > self.m_UpperBound;
    }

    public static bool operator <=(RegionInterval self, double val)
    {
        return self < val || self.isEqualAtUpper(val);
    }

    public static bool operator <=(RegionInterval self, RegionInterval otherInterval)
    {
        return self < otherInterval || self == otherInterval;
    }

    public RegionInterval CopyOperator(RegionInterval source)
    {
        if (!ReferenceEquals(this, source))
        {
            m_LowerBound = source.m_LowerBound;
            m_UpperBound = source.m_UpperBound;
            m_Tolerance = source.m_Tolerance;
        }

        return this;
    }

    public void SelfCopyOperator(RegionInterval source)
    {
        if (!ReferenceEquals(this, source))
        {
            m_LowerBound = source.m_LowerBound;
            m_UpperBound = source.m_UpperBound;
            m_Tolerance = source.m_Tolerance;
        }
    }
}
