/*
 * Provides the abstract base for two-dimensional parametric curves used by the hatch region code.
 * Each curve keeps a trimmed parameter interval, a lazily filled cache of axis-aligned extents,
 * and an identity number drawn from a static counter shared by all curves. Concrete curves supply
 * evaluation, sampling, natural-domain and closest-parameter primitives. On top of these the base
 * builds distance and on-curve tests, arc length and length-to-parameter lookup, area and centroid
 * from sampled polygons, overlap tests, and a two-stage iterative closest-pair search between two
 * curves. Anything that changes the interval must clear or rebuild the extents cache, as
 * setInterval and shrink do, and most methods turn a null tolerance into CommonTol.GlobalTol().
 */
namespace AlbeDor.MathLib.Hatch
{
    using System;
    using System.Linq;

    /// <summary>
    /// Most queries here, such as sampling, end points, length and bounds, work on the trimmed
    /// range m_Interval rather than on the natural domain a subclass reports, and the two can
    /// differ.
    /// </summary>
    internal abstract class RegionCurve: RegionEntity
    {
        /// <summary>
        /// Set once per construction from the shared counter, so a curve built by the copy
        /// constructor gets a fresh value rather than the source's; identity() exposes it.
        /// </summary>
        protected int m_Identity;
        /// <summary>
        /// Trimmed parameter range the curve is used over. It starts as a default-constructed
        /// interval; setInterval, shrink and the copy operators replace or mutate it, and the
        /// extents cache must be cleared or rebuilt whenever it changes.
        /// </summary>
        protected RegionInterval m_Interval = new RegionInterval();
        /// <summary>
        /// Lazily built axis-aligned extents of the curve over m_Interval. Null means not yet
        /// computed; ExplicitOrthoBoundBlock and getOrthoExtents fill it on demand, and setInterval
        /// resets it to null.
        /// </summary>
        protected RegionExtents m_pOrthoExtents;
        /// <summary>
        /// Shared by every curve instance. Each constructor pre-increments it before storing it in
        /// m_Identity, so the first curve created gets identity 1 and the count never goes down.
        /// </summary>
        public static int s_CurveCount = 0;

        /// <summary>
        /// Fills interval with the full parameter domain of the concrete curve, without trimming;
        /// setInterval(), normalize, getInterval with bNaturalDomain and isFullCurve all adopt or
        /// compare against this value.
        /// </summary>
        public abstract void getNaturalDomain(ref RegionInterval interval);

        public abstract void reverseParam();

        public abstract bool getNormalPoint(RegionPoint2D point, ref RegionPointOnCurve pointOnCurve, CommonTol tol = null);

        public abstract bool getTangentPoint(RegionPoint2D point, ref RegionPointOnCurve pointOnCurve, CommonTol tol = null);

        public abstract RegionBoundBlock orthoBoundBlock(RegionInterval range);

        public abstract double paramOf(RegionPoint2D point, CommonTol tol = null);

        public abstract bool isClosed(CommonTol tol = null);

        public abstract bool isLinear(ref RegionLine line, CommonTol tol = null);

        public abstract bool isDegenerate(ref RegionEntity.Type degenerateType, CommonTol tol = null);

        public abstract bool isDegenerate(ref RegionEntity pConvertedEntity, CommonTol tol = null);

        public abstract void getSplitCurves(double param, ref RegionCurve pCurve1, ref RegionCurve pCurve2);

        public abstract bool explode(ref CommonArray<object> explodedCurves, ref CommonArray<int> newExplodedCurves, RegionInterval pInterval = null);

        public abstract void getLocalClosestPoint(RegionPoint2D point, ref RegionPointOnCurve approxPoint, RegionInterval pInterval = null, CommonTol tol = null);

        /// <summary>
        /// Evaluates the point at param and fills derivArray with numDeriv derivatives; the base
        /// code reads element 0 as the first derivative and element 1 as the second.
        /// </summary>
        public abstract RegionPoint2D evalPoint(double param);

        public abstract RegionPoint2D evalPoint(double param, int numDeriv, ref CommonArray<RegionVector2D> derivArray);

        public abstract void getSamplePoints(double fromParam, double toParam, double approxEps, ref CommonArray<RegionPoint2D> pointArray);

        /// <summary>
        /// Adaptive sampling between two parameters; callers here rely on pointArray and paramArray
        /// being filled in step, so that paramArray[i] is the parameter of pointArray[i].
        /// </summary>
        public abstract void getSamplePoints(double fromParam, double toParam, double approxEps, ref CommonArray<RegionPoint2D> pointArray, ref CommonArray<double> paramArray);

        public abstract void getSamplePoints(int numSample, ref CommonArray<RegionPoint2D> pointArray);

        /// <summary>
        /// Returns the parameter of the point on the curve nearest to point; closestPointTo,
        /// distanceTo, isOn and the hinted overload further down all build on it.
        /// </summary>
        public abstract double getClosestPointTo(RegionPoint2D point, CommonTol tol = null);

        /// <summary>
        /// m_pOrthoExtents is not assigned here and keeps the field default of null, so the cache
        /// starts empty as in the other constructors.
        /// </summary>
        protected RegionCurve()
        {
            m_Identity = ++s_CurveCount;
        }

        /// <summary>
        /// Copies only the two bounds of pInterval into the field's own interval object, so later
        /// changes to the caller's interval do not reach this curve; a null pInterval leaves the
        /// default-constructed interval.
        /// </summary>
        protected RegionCurve(RegionInterval pInterval)
        {
            m_pOrthoExtents = null;
            m_Identity = ++s_CurveCount;
            if (!(pInterval == null))
            {
                m_Interval.set(pInterval.lowerBound(), pInterval.upperBound());
            }
        }

        /// <summary>
        /// Takes base-entity data and a separate interval object from source through
        /// SelfCopyOperator, but gets its own identity and an empty extents cache, so extents are
        /// recomputed on first use.
        /// </summary>
        protected RegionCurve(RegionCurve source)
        {
            m_pOrthoExtents = null;
            m_Identity = ++s_CurveCount;
            SelfCopyOperator(source);
        }

        /// <summary>
        /// Unlike SelfCopyOperator, this assigns source's interval object itself, so afterwards
        /// both curves share one RegionInterval and an in-place change such as shrink on either
        /// moves the other's range too. The extents cache is left as it was. Returns this for
        /// chaining, and self-assignment does nothing.
        /// </summary>
        public RegionCurve CopyOperator(RegionCurve source)
        {
            if (this != source)
            {
                base.SelfCopyOperator(source);
                m_Interval = source.m_Interval;
            }

            return this;
        }

        /// <summary>
        /// Copies base data and allocates a RegionInterval separate from source's, so the two
        /// ranges stay independent; the extents cache is not touched, which is why the copy
        /// constructor nulls it first.
        /// </summary>
        public void SelfCopyOperator(RegionCurve source)
        {
            if (this != source)
            {
                base.SelfCopyOperator(source);
                m_Interval = new RegionInterval(source.m_Interval);
            }
        }

        /// <summary>
        /// Hook that maps a parameter into refDomain; the base returns param unchanged.
        /// getLocalClosestPoint calls it on both curves before every evaluation, so an override
        /// decides how steps that leave the domain are brought back.
        /// </summary>
        protected virtual double pullInDomain(double param, RegionInterval refDomain = null)
        {
            return param;
        }

        /// <summary>
        /// Interval form of the same hook; isInBound(RegionInterval) calls it for periodic curves,
        /// and the base returns the interval unchanged.
        /// </summary>
        protected virtual RegionInterval pullInDomain(RegionInterval interval, RegionInterval refDomain = null)
        {
            return interval;
        }

        /// <summary>
        /// Shifts a periodic interval by whole periods until it overlaps the natural domain; a
        /// non-periodic curve gets the argument back untouched. The interval passed in is modified
        /// in place and returned. Ignoring tolerance, with natural domain [0, 10], period 10 and
        /// input [25, 27], the first loop gives [15, 17] and then [5, 7], and the second loop
        /// leaves it there.
        /// </summary>
        protected virtual RegionInterval normalize(RegionInterval interval)
        {
            RegionInterval regionInterval = interval;
            double period = 0.0;
            if (isPeriodic(ref period))
            {
                // A reversed interval is taken to wrap past the end of the period: with period 10,
                // [8, 2] becomes [8, 12].
                if (regionInterval.lowerBound() > regionInterval.upperBound())
                {
                    regionInterval.setUpper(regionInterval.upperBound() + period);
                }

                RegionInterval interval2 = new RegionInterval();
                getNaturalDomain(ref interval2);
                int shiftCount = 0;
                int maxShifts = 50;
                // Moves the interval down while its lower bound lies at or past the top of the
                // natural domain. The check comes after each shift, so a 51st shift throws
                // ArgumentException instead of looping on a huge or non-finite value.
                double lowerShiftLimit = interval2.upperBound() - m_Interval.tolerance();
                while (regionInterval.lowerBound() > lowerShiftLimit)
                {
                    regionInterval.set(regionInterval.lowerBound() - period, regionInterval.upperBound() - period);
                    if (shiftCount == maxShifts)
                    {
                        throw new ArgumentException();
                    }

                    shiftCount++;
                }

                shiftCount = 0;
                // Then moves the interval up while its upper bound lies at or below the bottom of
                // the natural domain, with the same limit of 50 shifts.
                double upperShiftLimit = interval2.lowerBound() + m_Interval.tolerance();
                while (regionInterval.upperBound() < upperShiftLimit)
                {
                    regionInterval.set(regionInterval.lowerBound() + period, regionInterval.upperBound() + period);
                    if (shiftCount == maxShifts)
                    {
                        throw new ArgumentException();
                    }

                    shiftCount++;
                }
            }

            return regionInterval;
        }

        /// <summary>
        /// Answers true for kCurve and defers every other type to RegionEntity, so subclass
        /// overrides can chain up through here.
        /// </summary>
        public override bool isKindOf(Type entityType)
        {
            return entityType == Type.kCurve || base.isKindOf(entityType);
        }

        public override Type type()
        {
            return Type.kCurve;
        }

        /// <summary>
        /// Resets the trimmed range to the natural domain. The extents cache is dropped only when
        /// the interval actually changes, as judged by the RegionInterval inequality operator.
        /// </summary>
        public virtual void setInterval()
        {
            RegionInterval interval = new RegionInterval();
            getNaturalDomain(ref interval);
            if (m_Interval != interval)
            {
                m_Interval = interval;
                m_pOrthoExtents = null;
            }
        }

        /// <summary>
        /// Returns true without any change when interval already equals m_Interval. A bounded
        /// interval is copied in and the cache is cleared. An interval unbounded on either side is
        /// refused with false and the current range is kept; getSubCurve relies on this, so a clone
        /// whose narrowing fails keeps the original range.
        /// </summary>
        public virtual bool setInterval(RegionInterval interval)
        {
            if (m_Interval == interval)
            {
                return true;
            }

            if (interval.isBounded())
            {
                m_Interval = new RegionInterval(interval);
                m_pOrthoExtents = null;
            }

            return interval.isBounded();
        }

        /// <summary>
        /// With bNaturalDomain false the caller gets a fresh copy of m_Interval, so changing it
        /// does not alter the curve; with true the subclass fills interval from its natural domain.
        /// </summary>
        public virtual void getInterval(ref RegionInterval interval, bool bNaturalDomain = false)
        {
            if (!bNaturalDomain)
            {
                interval = new RegionInterval(m_Interval);
            }
            else
            {
                getNaturalDomain(ref interval);
            }
        }

        /// <summary>
        /// Writes the trimmed bounds into the caller's interval when one is given, then rebinds the
        /// local parameter to a private copy. start and end are assigned only on sides where the
        /// interval is bounded; otherwise they keep whatever the caller passed.
        /// </summary>
        public virtual void getInterval(RegionInterval interval, ref RegionPoint2D start, ref RegionPoint2D end)
        {
            if (interval != null)
            {
                interval.set(m_Interval.lowerBound(), m_Interval.upperBound());
            }

            interval = new RegionInterval(m_Interval);
            if (interval.isBoundedBelow())
            {
                start = evalPoint(interval.lowerBound());
            }

            if (interval.isBoundedAbove())
            {
                end = evalPoint(interval.upperBound());
            }
        }

        /// <summary>
        /// Builds a point-on-curve at param and asks it for the first derivative, so the result
        /// depends on RegionPointOnCurve evaluating this curve at that parameter.
        /// </summary>
        public RegionVector2D FirstDerivative(double param)
        {
            RegionPointOnCurve regionPointOnCurve = new RegionPointOnCurve(this, param);
            return regionPointOnCurve.deriv(1);
        }

        /// <summary>
        /// Base curves cannot be extended: the call changes nothing and reports false.
        /// </summary>
        public virtual bool extend(double disToStart, double disFromEnd, CommonTol tol = null)
        {
            return false;
        }

        /// <summary>
        /// Trims rangeOffset off each end of the parameter interval in place; for [0, 10] and
        /// offset 2 the range becomes [2, 8]. A negative offset is refused with false. Because the
        /// interval object is mutated rather than replaced, a curve sharing it through CopyOperator
        /// sees the change.
        /// </summary>
        public bool shrink(double rangeOffset)
        {
            if (rangeOffset >= 0.0)
            {
                m_Interval.set(m_Interval.lowerBound() + rangeOffset, m_Interval.upperBound() - rangeOffset);
                // Both branches leave the cache rebuilt for the narrowed interval. The else branch
                // goes through orthoBoundBlock(), which already fills the cache from the updated
                // m_Interval before this assignment replaces it.
                if (m_pOrthoExtents != null)
                {
                    m_pOrthoExtents = null;
                    m_pOrthoExtents = new RegionExtents(orthoBoundBlock(m_Interval).asExtents());
                }
                else
                {
                    m_pOrthoExtents = new RegionExtents(orthoBoundBlock().asExtents());
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Distance from point to its nearest point on the curve, found through closestPointTo.
        /// </summary>
        public virtual double distanceTo(RegionPoint2D point, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            return closestPointTo(point, tol).distanceTo(point);
        }

        /// <summary>
        /// Uses the point-on-curve overload of getClosestPointTo so that a closed curve's start
        /// point is resolved to one end, returns that parameter through param, and measures the
        /// distance at it.
        /// </summary>
        public virtual double distanceTo(RegionPoint2D point, ref double param, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            RegionPointOnCurve regionPointOnCurve = new RegionPointOnCurve(this);
            getClosestPointTo(point, ref regionPointOnCurve, tol);
            param = regionPointOnCurve.parameter();
            return point.distanceTo(evalPoint(param));
        }

        /// <summary>
        /// Asks RegionCurvePairComputing for one parameter on each curve and returns the distance
        /// between the two evaluated points.
        /// </summary>
        public virtual double distanceTo(RegionCurve curve, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            double pointOnThis = 0.0;
            double pointOnOtherCurve = 0.0;
            RegionCurvePairComputing.getClosestPointTo(this, curve, ref pointOnThis, ref pointOnOtherCurve, tol);
            RegionPoint2D thisPoint = evalPoint(pointOnThis);
            RegionPoint2D otherPoint = curve.evalPoint(pointOnOtherCurve);
            return thisPoint.distanceTo(otherPoint);
        }

        /// <summary>
        /// Evaluates the curve at the parameter returned by getClosestPointTo(point, tol).
        /// </summary>
        public virtual RegionPoint2D closestPointTo(RegionPoint2D point, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            return evalPoint(getClosestPointTo(point, tol));
        }

        /// <summary>
        /// Finds the parameter pair through getClosestPointTo(curve, ref double). The other curve's
        /// point is copied coordinate by coordinate into pointOnOtherCurve when that is not null,
        /// and this curve's point is returned. In this base class that helper returns 0.0 and
        /// leaves its output at 0.0, so both points are evaluated at parameter 0 unless a subclass
        /// overrides it.
        /// </summary>
        public virtual RegionPoint2D closestPointTo(RegionCurve curve, RegionPoint2D pointOnOtherCurve, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            double closestPointTo = 0.0;
            RegionPoint2D thisPoint = evalPoint(getClosestPointTo(curve, ref closestPointTo, tol));
            RegionPoint2D otherPoint = curve.evalPoint(closestPointTo);
            if (pointOnOtherCurve != null)
            {
                pointOnOtherCurve.x = otherPoint.x;
                pointOnOtherCurve.y = otherPoint.y;
            }
            return thisPoint;
        }

        /// <summary>
        /// Sets the parameter of pointOnCurve to the closest parameter. The parameter already
        /// stored in pointOnCurve acts as a hint, and only for closed curves.
        /// </summary>
        public virtual void getClosestPointTo(RegionPoint2D point, ref RegionPointOnCurve pointOnCurve, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            // On a closed curve the start and end parameters give the same point, so when point
            // coincides with the start, the bound nearer the stored parameter is kept. With
            // interval [0, 10] and a stored parameter of 9, |9 - 0| = 9 is not below |9 - 10| = 1,
            // so the parameter becomes 10.
            if (isClosed())
            {
                double startParam = m_Interval.lowerBound();
                double endParam = m_Interval.upperBound();
                RegionPoint2D startPoint = evalPoint(startParam);
                if (point.isEqualTo(startPoint, tol))
                {
                    if (Math.Abs(pointOnCurve.parameter() - startParam) < Math.Abs(pointOnCurve.parameter() - endParam))
                    {
                        pointOnCurve.setParameter(startParam);
                    }
                    else
                    {
                        pointOnCurve.setParameter(endParam);
                    }

                    return;
                }
            }

            // Every other case uses the plain closest-parameter search.
            double value = getClosestPointTo(point, tol);
            pointOnCurve.setParameter(value);
        }

        /// <summary>
        /// If the curves intersect, the first intersection found supplies both points and the
        /// distance is zero. Otherwise the pair comes from getClosestPointTo(curve, ref double),
        /// which in this base class gives 0.0 for both parameters.
        /// </summary>
        public virtual void getClosestPointTo(RegionCurve curve, ref RegionPointOnCurve pointOnThisCurve, ref RegionPointOnCurve pointOnOtherCurve, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            RegionCurveCurveIntImpl regionCurveCurveIntImpl = new RegionCurveCurveIntImpl(this, curve, null);
            if (regionCurveCurveIntImpl.numIntPoints() == 0)
            {
                double closestPointTo = 0.0;
                double parameter = getClosestPointTo(curve, ref closestPointTo, tol);
                pointOnThisCurve.setParameter(parameter);
                pointOnOtherCurve.setParameter(closestPointTo);
            }
            else
            {
                regionCurveCurveIntImpl.getPointOnCurve1(0, ref pointOnThisCurve);
                regionCurveCurveIntImpl.getPointOnCurve2(0, ref pointOnOtherCurve);
            }
        }

        /// <summary>
        /// Bounding block over the trimmed interval, served from the extents cache.
        /// </summary>
        public virtual RegionBoundBlock orthoBoundBlock()
        {
            return ExplicitOrthoBoundBlock();
        }

        /// <summary>
        /// Fills the cache from the abstract range overload on first use and returns a new block
        /// built from the cached minimum and maximum points. Because it is private, isOn uses it
        /// even when a subclass overrides orthoBoundBlock().
        /// </summary>
        private RegionBoundBlock ExplicitOrthoBoundBlock()
        {
            if (m_pOrthoExtents == null)
            {
                m_pOrthoExtents = new RegionExtents(orthoBoundBlock(m_Interval).asExtents());
            }

            return new RegionBoundBlock(m_pOrthoExtents.minPoint(), m_pOrthoExtents.maxPoint());
        }

        /// <summary>
        /// Discards the parameter from the two-argument form and keeps only the yes or no answer.
        /// </summary>
        public override bool isOn(RegionPoint2D point, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            double param = 0.0;
            return isOn(point, ref param, tol);
        }

        /// <summary>
        /// A point outside the tolerance-grown bounding box is rejected early with param set to 0.
        /// Otherwise param receives the closest parameter, and the point counts as on the curve
        /// when the curve point there equals it within tol; param is set even when the answer is
        /// false.
        /// </summary>
        public virtual bool isOn(RegionPoint2D point, ref double param, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            if (!ExplicitOrthoBoundBlock().contains(point, tol))
            {
                param = 0.0;
                return false;
            }

            param = getClosestPointTo(point, tol);
            return evalPoint(param).isEqualTo(point, tol);
        }

        /// <summary>
        /// Tests the parameter against the trimmed interval widened by equalReal on both sides,
        /// with strict comparisons. With interval [0, 10] and equalReal 0.001, 10 is accepted and
        /// 10.1 is not.
        /// </summary>
        public virtual bool isOn(double param, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            RegionInterval interval = new RegionInterval();
            getInterval(ref interval);
            return param > interval.lowerBound() - tol.equalReal() && param < interval.upperBound() + tol.equalReal();
        }

        /// <summary>
        /// Valid as long as the upper bound is not below the lower bound by more than equalReal, so
        /// a zero-length interval passes.
        /// </summary>
        public override bool isValid(CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            return m_Interval.upperBound() > m_Interval.lowerBound() - tol.equalReal();
        }

        /// <summary>
        /// Base curves are not periodic: the result is false and period is left unchanged.
        /// normalize and both isInBound overloads wrap values only when an override reports a
        /// period.
        /// </summary>
        public virtual bool isPeriodic(ref double period)
        {
            return false;
        }

        /// <summary>
        /// Approximates arc length as the sum of chord lengths between adaptive samples; tol is
        /// passed as the sampling tolerance, so a tighter tol gives more chords. Samples (0,0),
        /// (3,0), (3,4) give 3 + 4 = 7, and fewer than two samples give 0.
        /// </summary>
        public virtual double length(double fromParam, double toParam, double tol = 1E-06)
        {
            CommonArray<RegionPoint2D> pointArray = new CommonArray<RegionPoint2D>();
            getSamplePoints(fromParam, toParam, tol, ref pointArray);
            double totalLength = 0.0;
            int pointCount = pointArray.Count();
            if (pointCount > 1)
            {
                for (int i = 1; i < pointCount; i++)
                {
                    totalLength += pointArray.ElementAt(i).distanceTo(pointArray.ElementAt(i - 1));
                }
            }

            return totalLength;
        }

        public virtual double length(double tol = 1E-06)
        {
            // An end beyond ±1E+25 is treated as infinite, and -1 is returned to signal that there
            // is no finite length.
            if (m_Interval.lowerBound() > -1E+25 && m_Interval.upperBound() < 1E+25)
            {
                return length(m_Interval.lowerBound(), m_Interval.upperBound(), tol);
            }

            return -1.0;
        }

        /// <summary>
        /// Walks length along the curve from datumParam, forward or backward in parameter, and
        /// returns the parameter reached. A zero length, or a datum already at the end being walked
        /// towards, returns datumParam unchanged. If the samples run out before the length is used
        /// up, the interval end in that direction is returned.
        /// </summary>
        public virtual double paramAtLength(double datumParam, double length, bool bPositiveParamDir = true, double tol = 1E-06)
        {
            if (CommonTol.isZero(length, tol))
            {
                return datumParam;
            }

            RegionInterval interval = new RegionInterval();
            getInterval(ref interval);
            CommonArray<RegionPoint2D> pointArray = new CommonArray<RegionPoint2D>();
            CommonArray<double> paramArray = new CommonArray<double>();
            // Forward walks sample from the datum up to the upper bound.
            if (bPositiveParamDir)
            {
                if (!CommonTol.EqualDouble(datumParam, interval.upperBound(), interval.tolerance()))
                {
                    getSamplePoints(datumParam, interval.upperBound(), tol, ref pointArray, ref paramArray);
                }
                else
                {
                    return datumParam;
                }
            }
            else if (!CommonTol.EqualDouble(datumParam, interval.lowerBound(), interval.tolerance()))
            {
                // Backward walks sample from the lower bound up to the datum and then reverse both
                // arrays, so index 0 is the datum in either direction and the same loop below
                // serves both.
                getSamplePoints(interval.lowerBound(), datumParam, tol, ref pointArray, ref paramArray);
                pointArray.Reverse();
                paramArray.Reverse();
            }
            else
            {
                return datumParam;
            }

            // segmentIndex is the index of the segment where the running length reaches zero or goes below
            // it, or -1 if the samples run out first. lengthOwed keeps the length left before that
            // segment, and chordLength keeps that segment's chord length.
            int segmentIndex = -1;
            double lengthOwed = length;
            double remainingLength = length;
            double chordLength = 0.0;
            for (int i = 0; i < pointArray.Count() - 1; i++)
            {
                chordLength = pointArray.ElementAt(i).distanceTo(pointArray.ElementAt(i + 1));
                // Zero-length chords are skipped, so repeated samples never become the chosen
                // segment and never reach the division below.
                if (CommonTol.isZero(chordLength, tol))
                {
                    continue;
                }

                remainingLength -= chordLength;
                // A strictly positive remainder means the target lies beyond this chord. A
                // remainder of exactly zero stops at this segment with lengthOwed equal to its
                // chord, which gives its far end.
                if (remainingLength > 0.0)
                {
                    lengthOwed = remainingLength;
                    continue;
                }

                segmentIndex = i;
                break;
            }

            if (segmentIndex != -1)
            {
                if (CommonTol.isZero(chordLength, tol))
                {
                    throw new DivideByZeroException();
                }

                // Linear interpolation inside segment segmentIndex: lengthOwed is the length still owed when that
                // segment starts, so lengthOwed / chordLength is the fraction of the segment covered. For
                // example, length 5 over segments of 3 and 4 leaves lengthOwed = 2, and the result is
                // two sevenths of the way from paramArray[segmentIndex] to paramArray[segmentIndex + 1].
                return paramArray.ElementAt(segmentIndex) + lengthOwed * (paramArray.ElementAt(segmentIndex + 1) - paramArray.ElementAt(segmentIndex)) / chordLength;
            }

            // The requested length is longer than the sampled arc, so the result is clamped to the
            // bound in the walking direction.
            if (!bPositiveParamDir)
            {
                return interval.lowerBound();
            }

            return interval.upperBound();
        }

        /// <summary>
        /// Area enclosed by the samples between fromParam and toParam, closed back to the first
        /// sample when needed. The polygon is fanned from the first sample by summing cross
        /// products of consecutive fan edges, so the z part of the sum is twice the signed area.
        /// Taking the vector length makes the result non-negative whatever the orientation. Returns
        /// false when sampling yields no points.
        /// </summary>
        public virtual bool area(double fromParam, double toParam, ref double value, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            CommonArray<RegionPoint2D> pointArray = new CommonArray<RegionPoint2D>();
            // The sampling tolerance is the point-equality tolerance, so the polygon follows the
            // curve to that accuracy.
            getSamplePoints(fromParam, toParam, tol.equalPoint(), ref pointArray);
            if (pointArray.Count() == 0)
            {
                return false;
            }

            // For an open arc the closing edge back to the first point is added, so the area is
            // that of the region between the arc and its chord.
            if (!pointArray.ElementAt(0).isEqualTo(pointArray.ElementAt(pointArray.Count() - 1)))
            {
                pointArray.AddLast(pointArray.ElementAt(0));
            }

            // For the unit square (0,0), (1,0), (1,1), (0,1), closed by (0,0), the fan edges from
            // (0,0) are (1,0), (1,1), (0,1) and (0,0). Their successive cross products are 1, 1
            // and 0, so crossSum has length 2 and value becomes 1.
            RegionPoint3D firstPoint = new RegionPoint3D(pointArray.ElementAt(0).x, pointArray.ElementAt(0).y, 0.0);
            RegionPoint3D secondPoint = new RegionPoint3D(pointArray.ElementAt(1).x, pointArray.ElementAt(1).y, 0.0);
            RegionVector3D edge = new RegionVector3D();
            RegionVector3D crossSum = new RegionVector3D();
            RegionVector3D prevEdge = secondPoint - firstPoint;
            int lastIndex = pointArray.Count() - 1;
            for (int i = 1; i < lastIndex; i++)
            {
                edge = new RegionPoint3D(pointArray.ElementAt(i + 1).x, pointArray.ElementAt(i + 1).y, 0.0) - firstPoint;
                crossSum += prevEdge.crossProduct(edge);
                prevEdge = edge;
            }

            value = crossSum.length() / 2.0;
            return true;
        }

        /// <summary>
        /// Shoelace centroid of the polygon made by sampling the whole trimmed interval, closed
        /// back to its first point. Dividing by the signed twice-area makes orientation cancel: a
        /// clockwise outline has a negative twiceArea and negative moment sums, and gives the same
        /// centroid as the counter-clockwise one.
        /// </summary>
        public virtual bool centroid(ref RegionPoint2D centroid, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            CommonArray<RegionPoint2D> pointArray = new CommonArray<RegionPoint2D>();
            getSamplePoints(m_Interval.lowerBound(), m_Interval.upperBound(), tol.equalPoint(), ref pointArray);
            if (pointArray.Count() == 0)
            {
                return false;
            }

            // As in area, an open arc is closed with an edge back to its first sample before the
            // sums are taken.
            if (!pointArray.ElementAt(0).isEqualTo(pointArray.ElementAt(pointArray.Count() - 1)))
            {
                pointArray.AddLast(pointArray.ElementAt(0));
            }

            // The moment sums start from zero.
            centroid.x = 0.0;
            centroid.y = 0.0;
            int edgeCount = pointArray.Count() - 1;
            double twiceArea = 0.0;
            // Shoelace centroid: each edge contributes its cross term crossTerm to twice the signed
            // area twiceArea, and contributes (xi + xi+1)·crossTerm to the moment sums. Dividing by 3·twiceArea
            // gives the centroid. For the unit square, twiceArea = 2 and the moment sums are 6 and 6,
            // so the centroid is (0.5, 0.5).
            for (int i = 0; i < edgeCount; i++)
            {
                RegionPoint2D vertex = pointArray.ElementAt(i);
                RegionPoint2D nextVertex = pointArray.ElementAt(i + 1);
                double crossTerm = vertex.x * nextVertex.y - vertex.y * nextVertex.x;
                twiceArea += crossTerm;
                centroid.x += (vertex.x + nextVertex.x) * crossTerm;
                centroid.y += (vertex.y + nextVertex.y) * crossTerm;
            }

            // twiceArea is zero for a degenerate or zero-area outline, and the division then gives
            // non-finite coordinates.
            centroid = centroid / (3.0 * twiceArea);
            return true;
        }

        /// <summary>
        /// Performs the same sampling, closing and shoelace steps as centroid, so it gives the same
        /// result for the same curve and tol.
        /// </summary>
        public virtual bool centroidEX(ref RegionPoint2D centroid, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            CommonArray<RegionPoint2D> pointArray = new CommonArray<RegionPoint2D>();
            getSamplePoints(m_Interval.lowerBound(), m_Interval.upperBound(), tol.equalPoint(), ref pointArray);
            if (pointArray.Count() == 0)
            {
                return false;
            }

            if (!pointArray.ElementAt(0).isEqualTo(pointArray.ElementAt(pointArray.Count() - 1)))
            {
                pointArray.AddLast(pointArray.ElementAt(0));
            }

            centroid.x = 0.0;
            centroid.y = 0.0;
            int edgeCount = pointArray.Count() - 1;
            double twiceArea = 0.0;
            for (int i = 0; i < edgeCount; i++)
            {
                RegionPoint2D vertex = pointArray.ElementAt(i);
                RegionPoint2D nextVertex = pointArray.ElementAt(i + 1);
                double crossTerm = vertex.x * nextVertex.y - vertex.y * nextVertex.x;
                twiceArea += crossTerm;
                centroid.x += (vertex.x + nextVertex.x) * crossTerm;
                centroid.y += (vertex.y + nextVertex.y) * crossTerm;
            }

            centroid = centroid / (3.0 * twiceArea);
            return true;
        }

        /// <summary>
        /// Base curves have no inside: the answer is false whatever the point.
        /// </summary>
        public virtual bool isInside(RegionPoint2D point, CommonTol tol = null)
        {
            return false;
        }

        /// <summary>
        /// Refines the parameters held in approxPointOnThisCurve and approxPointOnOtherCurve
        /// towards a local closest pair, writing back the best pair seen. The search has two
        /// stages: a damped step that moves each parameter along its own tangent, then Newton's
        /// method on both perpendicularity conditions. Null intervals become default-constructed
        /// ones before they reach pullInDomain. Results leave only through setParameter on the two
        /// point objects.
        /// </summary>
        public virtual void getLocalClosestPoint(RegionCurve pOtherCurve, RegionPointOnCurve approxPointOnThisCurve, RegionPointOnCurve approxPointOnOtherCurve, RegionInterval pInterval1 = null, RegionInterval pInterval2 = null, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            if (pInterval1 == null)
            {
                pInterval1 = new RegionInterval();
            }

            if (pInterval2 == null)
            {
                pInterval2 = new RegionInterval();
            }

            // For these curve types the work is handed to the other curve with both argument pairs
            // swapped, so that curve's own override performs the search.
            if (pOtherCurve.isKindOf(Type.kPolyline) || pOtherCurve.isKindOf(Type.kCompositeCurve) || pOtherCurve.isKindOf(Type.kOffsetCurve) || pOtherCurve.isKindOf(Type.kExternalCurve))
            {
                pOtherCurve.getLocalClosestPoint(this, approxPointOnOtherCurve, approxPointOnThisCurve, pInterval2, pInterval1, tol);
                return;
            }

            bool converged = false;
            int iteration = 0;
            int maxIterations = 50;
            RegionPoint2D thisPoint;
            RegionPoint2D otherPoint = new RegionPoint2D();
            RegionVector2D thisTangent = new RegionVector2D();
            RegionVector2D otherTangent = new RegionVector2D();
            RegionVector2D separation = new RegionVector2D();
            double thisStep = 0.0;
            double otherStep = 0.0;
            double distSqrd = 0.0;
            // bestDistSqrd holds the smallest squared separation seen so far. It starts at 1E+25 so the
            // first evaluation always records a pair.
            double bestDistSqrd = 1E+25;
            double thisParam = approxPointOnThisCurve.parameter();
            double otherParam = approxPointOnOtherCurve.parameter();
            CommonArray<RegionVector2D> derivArray = new CommonArray<RegionVector2D>();
            CommonArray<RegionVector2D> derivArray2 = new CommonArray<RegionVector2D>();
            // Stage one, up to 50 passes: pull both parameters into range, evaluate points and
            // tangents, and record the pair whenever it is the closest yet.
            for (iteration = 0; iteration < maxIterations; iteration++)
            {
                thisParam = pullInDomain(thisParam, pInterval1);
                otherParam = pOtherCurve.pullInDomain(otherParam, pInterval2);
                thisPoint = evalPoint(thisParam, 1, ref derivArray);
                thisTangent = derivArray.ElementAt(0);
                otherPoint = pOtherCurve.evalPoint(otherParam, 1, ref derivArray2);
                otherTangent = derivArray2.ElementAt(0);
                separation = thisPoint - otherPoint;
                distSqrd = separation.lengthSqrd();
                if (distSqrd < bestDistSqrd)
                {
                    bestDistSqrd = distSqrd;
                    approxPointOnThisCurve.setParameter(thisParam);
                    approxPointOnOtherCurve.setParameter(otherParam);
                }

                // Each step is the first-order parameter change that would make the separation
                // perpendicular to that curve's tangent: -(sep·T1)/(T1·T1) for this curve and
                // +(sep·T2)/(T2·T2) for the other, since separation points from the other curve to
                // this one. A tangent whose squared length is below equalReal throws
                // DivideByZeroException.
                thisStep = thisTangent * thisTangent;
                if (Math.Abs(thisStep) < tol.equalReal())
                {
                    throw new DivideByZeroException();
                }

                thisStep = (0.0 - separation * thisTangent) / thisStep;
                otherStep = otherTangent * otherTangent;
                if (Math.Abs(otherStep) < tol.equalReal())
                {
                    throw new DivideByZeroException();
                }

                otherStep = separation * otherTangent / otherStep;
                // Only three quarters of each step is applied, to damp overshoot. For this curve
                // with separation (0, 2) and tangent (0, 1), the step is -2 and the parameter
                // moves by -1.5.
                thisParam += 0.75 * thisStep;
                otherParam += 0.75 * otherStep;
                // Stage one counts as converged when both full steps are below 0.01 in parameter;
                // otherwise the method returns after 50 passes with only the best pair recorded so
                // far.
                if (Math.Abs(thisStep) < 0.01 && Math.Abs(otherStep) < 0.01)
                {
                    converged = true;
                    break;
                }
            }

            if (!converged)
            {
                return;
            }

            // Stage two applies Newton's method to f1 = sep·T1 = 0 and f2 = sep·T2 = 0, again
            // keeping the best pair on each pass.
            converged = false;
            double[] rhs = new double[2];
            double[,] jacobian = new double[2, 2];
            RegionVector2D thisSecondDeriv = new RegionVector2D();
            RegionVector2D otherSecondDeriv = new RegionVector2D();
            for (iteration = 0; iteration < maxIterations; iteration++)
            {
                thisParam = pullInDomain(thisParam, pInterval1);
                otherParam = pOtherCurve.pullInDomain(otherParam, pInterval2);
                thisPoint = evalPoint(thisParam, 2, ref derivArray);
                thisTangent = derivArray.ElementAt(0);
                thisSecondDeriv = derivArray.ElementAt(1);
                otherPoint = pOtherCurve.evalPoint(otherParam, 2, ref derivArray2);
                otherTangent = derivArray2.ElementAt(0);
                otherSecondDeriv = derivArray2.ElementAt(1);
                separation = thisPoint - otherPoint;
                distSqrd = separation.lengthSqrd();
                if (distSqrd < bestDistSqrd)
                {
                    bestDistSqrd = distSqrd;
                    approxPointOnThisCurve.setParameter(thisParam);
                    approxPointOnOtherCurve.setParameter(otherParam);
                }

                // Jacobian of the two perpendicularity conditions. Each diagonal term adds the
                // separation dotted with that curve's second derivative. The right-hand side is
                // the negated pair of conditions. The 2x2 system is solved by Cramer's rule using
                // its determinant.
                jacobian[0, 0] = thisTangent * thisTangent + separation * thisSecondDeriv;
                jacobian[1, 0] = thisTangent * otherTangent;
                jacobian[0, 1] = 0.0 - jacobian[1, 0];
                jacobian[1, 1] = separation * otherSecondDeriv - otherTangent * otherTangent;
                rhs[0] = 0.0 - (separation * thisTangent);
                rhs[1] = 0.0 - (separation * otherTangent);
                double determinant = jacobian[0, 0] * jacobian[1, 1] - jacobian[1, 0] * jacobian[0, 1];
                // When the determinant's magnitude falls below the best squared distance so far,
                // the loop stops instead of taking a Newton step. The end-of-range checks only
                // choose between the two break paths, and either way the stored best pair is what
                // the caller sees.
                if (Math.Abs(determinant) < bestDistSqrd)
                {
                    if (Math.Abs(thisStep) >= tol.equalReal())
                    {
                        if ((thisParam == pInterval1.upperBound() && thisStep < 0.0) || (thisParam == pInterval1.lowerBound() && thisStep > 0.0))
                        {
                            break;
                        }
                    }
                    else if ((otherParam == pInterval1.upperBound() && otherStep < 0.0) || (otherParam == pInterval1.lowerBound() && otherStep > 0.0))
                    {
                        break;
                    }

                    converged = true;
                    break;
                }

                // By Cramer's rule, thisStep and otherStep solve jacobian · (dt, ds) = rhs.
                thisStep = (rhs[0] * jacobian[1, 1] - rhs[1] * jacobian[0, 1]) / determinant;
                otherStep = (jacobian[0, 0] * rhs[1] - jacobian[1, 0] * rhs[0]) / determinant;
                thisParam += thisStep;
                otherParam += otherStep;
                // Full Newton steps are taken here; the loop ends once both steps are below
                // equalReal, or after 50 passes.
                if (Math.Abs(thisStep) < tol.equalReal() && Math.Abs(otherStep) < tol.equalReal())
                {
                    converged = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Only a curve bounded below has a start point; otherwise startPoint keeps what was passed
        /// and false is returned. hasEndPoint does the same for the upper bound.
        /// </summary>
        public virtual bool hasStartPoint(ref RegionPoint2D startPoint)
        {
            if (m_Interval.isBoundedBelow())
            {
                startPoint = evalPoint(m_Interval.lowerBound());
                return true;
            }

            return false;
        }

        public virtual bool hasEndPoint(ref RegionPoint2D endPoint)
        {
            if (m_Interval.isBoundedAbove())
            {
                endPoint = evalPoint(m_Interval.upperBound());
                return true;
            }

            return false;
        }

        /// <summary>
        /// Fills the three arrays with numSamplePoints evenly spaced evaluations over the trimmed
        /// interval, clearing them first so earlier contents never remain. For [0, 4] and 5 samples
        /// the step is 1 and the parameters are 0, 1, 2, 3, 4. Derivatives are appended only when
        /// evalPoint returns them, so the derivative arrays can be shorter than pointArray. Zero or
        /// negative counts leave all three empty.
        /// </summary>
        public virtual void getSamplePoints(int numSamplePoints, ref CommonArray<RegionPoint2D> pointArray, ref CommonArray<RegionVector2D> firstDerivArray, ref CommonArray<RegionVector2D> secondDerivArray)
        {
            pointArray.Clear();
            firstDerivArray.Clear();
            secondDerivArray.Clear();
            if (numSamplePoints >= 1)
            {
                // Samples are spaced by the parameter range divided by numSamplePoints - 1.
                // With one sample, the division is by zero.
                double paramRange = m_Interval.upperBound() - m_Interval.lowerBound();
                int stepCount = numSamplePoints - 1;
                double paramStep = paramRange / (double)stepCount;
                CommonArray<RegionVector2D> derivArray = new CommonArray<RegionVector2D>();
                pointArray.AddLast(evalPoint(m_Interval.lowerBound(), 2, ref derivArray));
                if (derivArray.Count() > 0)
                {
                    firstDerivArray.AddLast(derivArray.ElementAt(0));
                }

                if (derivArray.Count() > 1)
                {
                    secondDerivArray.AddLast(derivArray.ElementAt(1));
                }

                // The lower-bound sample was taken above; this loop adds the remaining stepCount
                // samples.
                double param = m_Interval.lowerBound() + paramStep;
                for (int i = 0; i < stepCount; i++)
                {
                    pointArray.AddLast(evalPoint(param, 2, ref derivArray));
                    if (derivArray.Count() > 0)
                    {
                        firstDerivArray.AddLast(derivArray.ElementAt(0));
                    }

                    if (derivArray.Count() > 1)
                    {
                        secondDerivArray.AddLast(derivArray.ElementAt(1));
                    }

                    param += paramStep;
                }
            }
        }

        /// <summary>
        /// Intersects the trimmed interval with [fromParam, toParam] at tolerance 1E-09, clones the
        /// whole curve through Copy and narrows the clone, so this curve is not changed. Copy must
        /// yield a RegionCurve or InvalidCastException is thrown. If the intersection is not
        /// bounded, setInterval refuses it and the clone keeps this curve's range.
        /// </summary>
        public virtual RegionCurve getSubCurve(double fromParam, double toParam)
        {
            RegionInterval regionInterval = new RegionInterval();
            RegionInterval interval = new RegionInterval(fromParam, toParam, 1E-09);
            m_Interval.intersectWith(interval, ref regionInterval);
            if (!(Copy() is RegionCurve regionCurve))
            {
                throw new InvalidCastException();
            }

            regionCurve.setInterval(regionInterval);
            return regionCurve;
        }

        /// <summary>
        /// Tests whether two curves cover the same points, possibly in opposite directions, through
        /// a chain of cheaper rejections before any sampling: exact equality, a line or ray on
        /// either side, different closedness, and extents that differ. Only then are samples
        /// compared at approximation 0.1.
        /// </summary>
        public virtual bool isFullOverlapWith(RegionCurve curve, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            if (isEqualTo(curve, tol))
            {
                return true;
            }

            // Lines and rays that are not equal are reported as not overlapping, without further
            // tests.
            if (type() == Type.kLine || type() == Type.kRay || curve.type() == Type.kLine || curve.type() == Type.kRay)
            {
                return false;
            }

            if (isClosed() != curve.isClosed())
            {
                return false;
            }

            // The extents must agree within an absolute 0.001; calling getOrthoExtents fills both
            // curves' caches as a side effect.
            if (!getOrthoExtents().isEqualTo(curve.getOrthoExtents(), 0.001))
            {
                return false;
            }

            double approxEps = 0.1;
            // Open curves must share end points, either start to start and end to end or crosswise
            // for reversed curves; closed curves skip this and go straight to sampling.
            if (!isClosed())
            {
                RegionPoint2D thisStart = evalPoint(m_Interval.lowerBound());
                RegionPoint2D thisEnd = evalPoint(m_Interval.upperBound());
                RegionPoint2D otherStart = curve.evalPoint(curve.m_Interval.lowerBound());
                RegionPoint2D otherEnd = curve.evalPoint(curve.m_Interval.upperBound());
                if (!thisStart.isEqualTo(otherStart, tol) || !thisEnd.isEqualTo(otherEnd, tol))
                {
                    if (!thisStart.isEqualTo(otherEnd, tol) || !thisEnd.isEqualTo(otherStart, tol))
                    {
                        return false;
                    }
                }
            }

            return curveSamplePointsMatchTest(this, curve, approxEps, tol);
        }

        /// <summary>
        /// True when every sample of this open curve lies on curve with a parallel tangent there,
        /// meaning this curve sits within the other. A curve is overlapped by itself. Closed
        /// curves, type mismatches and extents not contained in the other's are rejected, and any
        /// exception raised during sampling or evaluation gives false.
        /// </summary>
        public virtual bool isFullyOverlappedBy(RegionCurve curve, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            if (this == curve)
            {
                return true;
            }

            // Closed curves are never treated as overlapped here, and the other curve must have
            // the same entity type.
            if (isClosed() || type() != curve.type() || isClosed() != curve.isClosed())
            {
                return false;
            }

            RegionExtents orthoExtents = curve.getOrthoExtents();
            RegionExtents orthoExtents2 = getOrthoExtents();
            if (!orthoExtents.contains(orthoExtents2, tol.equalPoint()))
            {
                return false;
            }

            double eps = 0.1;
            try
            {
                double closestParam = 0.0;
                CommonArray<RegionPoint2D> pointArray = new CommonArray<RegionPoint2D>();
                CommonArray<double> paramArray = new CommonArray<double>();
                getSamplePoints(startParam(), endParam(), eps, ref pointArray, ref paramArray);
                for (int i = 0; i < pointArray.Count(); i++)
                {
                    // Each sample must project onto curve within tol; closestParam then gives the
                    // spot on the other curve where the tangents are compared.
                    if (!curve.isOn(pointArray.ElementAt(i), ref closestParam, tol))
                    {
                        return false;
                    }

                    CommonArray<RegionVector2D> derivArray = new CommonArray<RegionVector2D>();
                    CommonArray<RegionVector2D> derivArray2 = new CommonArray<RegionVector2D>();
                    evalPoint(paramArray.ElementAt(i), 1, ref derivArray);
                    curve.evalPoint(closestParam, 1, ref derivArray2);
                    // The tangents only need to be parallel, so a curve running the opposite way
                    // along the other still counts.
                    if (!derivArray.ElementAt(0).isParallelTo(derivArray2.ElementAt(0), tol))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds a shared stretch between two bounded curves, with the parameter range on this
        /// curve in overlapDomain1 and on the other in overlapDomain2. Depending on the branch, a
        /// domain is either replaced by a fresh interval copy or has set called on it, so callers
        /// must pass non-null intervals. When both curves are closed no branch runs, and false is
        /// returned with the domains untouched.
        /// </summary>
        public virtual bool isOverlapWith(RegionCurve curve, ref RegionInterval overlapDomain1, ref RegionInterval overlapDomain2, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            RegionBoundBlock thisBox = orthoBoundBlock();
            RegionBoundBlock otherBox = curve.orthoBoundBlock();
            if (thisBox.isDisjoint(otherBox, tol))
            {
                return false;
            }

            bool overlaps = false;
            RegionInterval interval = new RegionInterval();
            RegionInterval interval2 = new RegionInterval();
            getInterval(ref interval);
            curve.getInterval(ref interval2);
            // An unbounded end on either curve ends the test, since the end-point logic below
            // evaluates both ends of both curves.
            if (!interval.isBoundedBelow() || !interval.isBoundedAbove() || !interval2.isBoundedBelow() || !interval2.isBoundedAbove())
            {
                return false;
            }

            if (orthoBoundBlock().isDisjoint(curve.orthoBoundBlock(), tol))
            {
                return false;
            }

            double approxEps = 0.1;
            // Closed this curve, open other: both ends of the other curve must lie on this one.
            // The whole other interval is the overlap there, and this curve's range runs between
            // the two projected parameters. Their order depends on whether this curve's tangent at
            // the first projection points the same way as the other curve's start tangent.
            if (isClosed() && !curve.isClosed())
            {
                RegionPoint2D otherStart = curve.evalPoint(interval2.lowerBound());
                RegionPoint2D otherEnd = curve.evalPoint(interval2.upperBound());
                double param = 0.0;
                double param2 = 0.0;
                if (isOn(otherStart, ref param, tol) && isOn(otherEnd, ref param2, tol))
                {
                    overlapDomain2 = interval2;
                    CommonArray<RegionVector2D> derivArray = new CommonArray<RegionVector2D>();
                    CommonArray<RegionVector2D> derivArray2 = new CommonArray<RegionVector2D>();
                    evalPoint(param, 1, ref derivArray);
                    curve.evalPoint(curve.startParam(), 1, ref derivArray2);
                    if (!derivArray.ElementAt(0).isCodirectionalTo(derivArray2.ElementAt(0), tol))
                    {
                        overlapDomain1.set(param2, param);
                    }
                    else
                    {
                        overlapDomain1.set(param, param2);
                    }

                    if (curveSamplePointsMatchTest(getSubCurve(overlapDomain1.lowerBound(), overlapDomain1.upperBound()), curve, approxEps, tol))
                    {
                        overlaps = true;
                    }
                }
            }
            else if (!isClosed() && curve.isClosed())
            {
                // Open this curve, closed other: the same test with the roles swapped, so
                // overlapDomain1 is this whole interval and overlapDomain2 is cut out of the
                // closed curve.
                RegionPoint2D thisStart = evalPoint(startParam());
                RegionPoint2D thisEnd = evalPoint(endParam());
                double param3 = 0.0;
                double param4 = 0.0;
                if (curve.isOn(thisStart, ref param3, tol) && curve.isOn(thisEnd, ref param4, tol))
                {
                    overlapDomain1 = interval;
                    CommonArray<RegionVector2D> derivArray3 = new CommonArray<RegionVector2D>();
                    CommonArray<RegionVector2D> derivArray4 = new CommonArray<RegionVector2D>();
                    evalPoint(startParam(), 1, ref derivArray3);
                    curve.evalPoint(param3, 1, ref derivArray4);
                    if (!derivArray3.ElementAt(0).isCodirectionalTo(derivArray4.ElementAt(0), tol))
                    {
                        overlapDomain2.set(param4, param3);
                    }
                    else
                    {
                        overlapDomain2.set(param3, param4);
                    }

                    RegionCurve subCurve = curve.getSubCurve(overlapDomain2.lowerBound(), overlapDomain2.upperBound());
                    if (curveSamplePointsMatchTest(this, subCurve, approxEps, tol))
                    {
                        overlaps = true;
                    }
                }
            }
            else if (!isClosed() && !curve.isClosed())
            {
                // Both open: each end of each curve is projected onto the other, giving four flags
                // and four parameters. param7 and param8 lie on the other curve for this curve's
                // start and end; param5 and param6 lie on this curve for the other's start and
                // end. The flags pick which ends bound the shared stretch, and sub-curves cut to
                // those ranges are compared by samples.
                RegionPoint2D thisStart = evalPoint(interval.lowerBound());
                RegionPoint2D thisEnd = evalPoint(interval.upperBound());
                RegionPoint2D otherStart = curve.evalPoint(interval2.lowerBound());
                RegionPoint2D otherEnd = curve.evalPoint(interval2.upperBound());
                double param5 = 0.0;
                double param6 = 0.0;
                double param7 = 0.0;
                double param8 = 0.0;
                bool startOnOther = curve.isOn(thisStart, ref param7, tol);
                bool endOnOther = curve.isOn(thisEnd, ref param8, tol);
                bool otherStartOnThis = isOn(otherStart, ref param5, tol);
                bool otherEndOnThis = isOn(otherEnd, ref param6, tol);
                RegionCurve regionCurve = null;
                // This curve lies within the other, so its whole interval is overlapDomain1, and
                // the other curve's range is chosen by which of the other's own ends also lie on
                // this curve.
                if (startOnOther && endOnOther)
                {
                    overlapDomain1 = interval;
                    if (otherStartOnThis && otherEndOnThis)
                    {
                        overlapDomain2 = interval2;
                        if (curveSamplePointsMatchTest(this, curve, approxEps, tol))
                        {
                            overlaps = true;
                        }
                    }
                    else if (!otherStartOnThis && !otherEndOnThis)
                    {
                        if (param8 < param7)
                        {
                            overlapDomain2.set(param8, param7);
                        }
                        else
                        {
                            overlapDomain2.set(param7, param8);
                        }

                        regionCurve = curve.getSubCurve(overlapDomain2.lowerBound(), overlapDomain2.upperBound());
                        if (curveSamplePointsMatchTest(this, regionCurve, approxEps, tol))
                        {
                            overlaps = true;
                        }
                    }
                    else if (otherStartOnThis && !otherEndOnThis)
                    {
                        // Only the other curve's start lies on this curve, so its range runs from
                        // its start to the projection of whichever end of this curve it does not
                        // touch.
                        if (otherStart.isEqualTo(thisEnd, tol))
                        {
                            overlapDomain2.set(curve.startParam(), param7);
                        }
                        else
                        {
                            overlapDomain2.set(curve.startParam(), param8);
                        }

                        regionCurve = curve.getSubCurve(overlapDomain2.lowerBound(), overlapDomain2.upperBound());
                        if (curveSamplePointsMatchTest(this, regionCurve, approxEps, tol))
                        {
                            overlaps = true;
                        }
                    }
                    else
                    {
                        if (otherEnd.isEqualTo(thisEnd, tol))
                        {
                            overlapDomain2.set(param7, curve.endParam());
                        }
                        else
                        {
                            overlapDomain2.set(param8, curve.endParam());
                        }

                        regionCurve = curve.getSubCurve(overlapDomain2.lowerBound(), overlapDomain2.upperBound());
                        if (curveSamplePointsMatchTest(this, regionCurve, approxEps, tol))
                        {
                            overlaps = true;
                        }
                    }
                }
                else if (startOnOther && !endOnOther)
                {
                    // Only this curve's start lies on the other, so the overlap on this curve
                    // begins at its start and ends where one of the other curve's ends projects
                    // onto it.
                    if (otherStartOnThis && otherEndOnThis)
                    {
                        overlapDomain2 = interval2;
                        if (otherStart.isEqualTo(thisStart, tol))
                        {
                            overlapDomain1.set(startParam(), param6);
                        }
                        else
                        {
                            overlapDomain1.set(startParam(), param5);
                        }

                        RegionCurve subCurve2 = getSubCurve(overlapDomain1.lowerBound(), overlapDomain1.upperBound());
                        if (curveSamplePointsMatchTest(subCurve2, curve, approxEps, tol))
                        {
                            overlaps = true;
                        }
                    }
                    else if (otherStartOnThis && !otherEndOnThis)
                    {
                        overlapDomain1.set(startParam(), param5);
                        overlapDomain2.set(curve.startParam(), param7);
                        RegionCurve subCurve3 = getSubCurve(overlapDomain1.lowerBound(), overlapDomain1.upperBound());
                        regionCurve = curve.getSubCurve(overlapDomain2.lowerBound(), overlapDomain2.upperBound());
                        if (curveSamplePointsMatchTest(subCurve3, regionCurve, approxEps, tol))
                        {
                            overlaps = true;
                        }
                    }
                    else if (!otherStartOnThis && otherEndOnThis)
                    {
                        overlapDomain1.set(startParam(), param6);
                        overlapDomain2.set(param7, curve.endParam());
                        RegionCurve subCurve4 = getSubCurve(overlapDomain1.lowerBound(), overlapDomain1.upperBound());
                        regionCurve = curve.getSubCurve(overlapDomain2.lowerBound(), overlapDomain2.upperBound());
                        if (curveSamplePointsMatchTest(subCurve4, regionCurve, approxEps, tol))
                        {
                            overlaps = true;
                        }
                    }
                    else
                    {
                        overlaps = false;
                    }
                }
                else if (!startOnOther && endOnOther)
                {
                    // Mirror of the previous branch: the overlap on this curve ends at its end and
                    // starts at a projected end of the other curve.
                    if (otherStartOnThis && otherEndOnThis)
                    {
                        overlapDomain2 = interval2;
                        if (otherEnd.isEqualTo(thisEnd, tol))
                        {
                            overlapDomain1.set(param5, endParam());
                        }
                        else
                        {
                            overlapDomain1.set(param6, endParam());
                        }

                        RegionCurve subCurve5 = getSubCurve(overlapDomain1.lowerBound(), overlapDomain1.upperBound());
                        if (curveSamplePointsMatchTest(subCurve5, curve, approxEps, tol))
                        {
                            overlaps = true;
                        }
                    }
                    else if (otherStartOnThis && !otherEndOnThis)
                    {
                        overlapDomain1.set(param5, endParam());
                        overlapDomain2.set(curve.startParam(), param8);
                        RegionCurve subCurve6 = getSubCurve(overlapDomain1.lowerBound(), overlapDomain1.upperBound());
                        regionCurve = curve.getSubCurve(overlapDomain2.lowerBound(), overlapDomain2.upperBound());
                        if (curveSamplePointsMatchTest(subCurve6, regionCurve, approxEps, tol))
                        {
                            overlaps = true;
                        }
                    }
                    else if (!otherStartOnThis && otherEndOnThis)
                    {
                        overlapDomain1.set(param6, endParam());
                        overlapDomain2.set(param8, curve.endParam());
                        RegionCurve subCurve7 = getSubCurve(overlapDomain1.lowerBound(), overlapDomain1.upperBound());
                        regionCurve = curve.getSubCurve(overlapDomain2.lowerBound(), overlapDomain2.upperBound());
                        if (curveSamplePointsMatchTest(subCurve7, regionCurve, approxEps, tol))
                        {
                            overlaps = true;
                        }
                    }
                    else
                    {
                        overlaps = false;
                    }
                }
                else if (otherStartOnThis && otherEndOnThis)
                {
                    // Neither end of this curve lies on the other, but both of the other's ends
                    // lie on this one, so the other curve sits inside this one and its end
                    // projections, in ascending order, bound overlapDomain1.
                    overlapDomain2 = interval2;
                    if (param5 < param6)
                    {
                        overlapDomain1.set(param5, param6);
                    }
                    else
                    {
                        overlapDomain1.set(param6, param5);
                    }

                    RegionCurve subCurve8 = getSubCurve(overlapDomain1.lowerBound(), overlapDomain1.upperBound());
                    if (curveSamplePointsMatchTest(subCurve8, curve, approxEps, tol))
                    {
                        overlaps = true;
                    }
                }
            }

            return overlaps;
        }

        /// <summary>
        /// Checks param against the trimmed interval with equalReal slack and, when it is accepted,
        /// may rewrite it: a value within tolerance of a bound is snapped to that bound, and on
        /// closed or periodic curves an out-of-range value is wrapped by whole periods. Returns
        /// false when the value is out of range and cannot be wrapped.
        /// </summary>
        public virtual bool isInBound(ref double param, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            RegionInterval interval = new RegionInterval();
            getInterval(ref interval);
            // Half-bounded interval: only the finite side is tested, and a value within tolerance
            // of it is snapped onto it.
            if (!interval.isBounded())
            {
                if (interval.isBoundedBelow())
                {
                    if (param > interval.lowerBound() + tol.equalReal())
                    {
                        return true;
                    }

                    if (CommonTol.EqualDouble(param, interval.lowerBound(), tol.equalReal()))
                    {
                        param = interval.lowerBound();
                        return true;
                    }

                    return false;
                }

                if (param < interval.upperBound() - tol.equalReal())
                {
                    return true;
                }

                if (CommonTol.EqualDouble(param, interval.upperBound(), tol.equalReal()))
                {
                    param = interval.upperBound();
                    return true;
                }

                return false;
            }

            double lower = interval.lowerBound();
            double upper = interval.upperBound();
            double wrapped = param;
            if (wrapped < lower - tol.equalReal() || wrapped > upper + tol.equalReal())
            {
                double period = 0.0;
                // A closed curve wraps by its interval length and a periodic one by its period;
                // any other curve rejects an out-of-range value.
                if (isClosed(tol))
                {
                    period = interval.length();
                }
                else if (!isPeriodic(ref period))
                {
                    return false;
                }

                if (period > 0.0)
                {
                    // Wraps down, then up, by whole periods. With interval [0, 10], a closed curve
                    // and param 23, two downward shifts give 3, which is returned in param with
                    // true. The counter is checked after each shift, so needing a 30th shift in
                    // either direction throws ArgumentException.
                    int maxShifts = 30;
                    int shiftCount = 0;
                    while (wrapped > upper + tol.equalReal())
                    {
                        wrapped -= period;
                        shiftCount++;
                        if (shiftCount == maxShifts)
                        {
                            throw new ArgumentException();
                        }
                    }

                    shiftCount = 0;
                    while (wrapped < lower - tol.equalReal())
                    {
                        wrapped += period;
                        shiftCount++;
                        if (shiftCount == maxShifts)
                        {
                            throw new ArgumentException();
                        }
                    }

                    if (wrapped < lower - tol.equalReal() || wrapped > upper + tol.equalReal())
                    {
                        return false;
                    }

                    if (wrapped < lower + tol.equalReal())
                    {
                        param = lower;
                    }
                    else if (wrapped > upper - tol.equalReal())
                    {
                        param = upper;
                    }
                    else
                    {
                        param = wrapped;
                    }

                    return true;
                }

                return false;
            }

            // An in-range value within equalReal of an end is replaced by that end; any other
            // in-range value is left as passed.
            if (wrapped < lower + tol.equalReal())
            {
                param = lower;
            }
            else if (wrapped > upper - tol.equalReal())
            {
                param = upper;
            }

            return true;
        }

        /// <summary>
        /// Tests whether range fits inside the trimmed interval. For a periodic curve whose
        /// interval spans a full period every range fits; otherwise the range is first mapped by
        /// pullInDomain, which the base leaves unchanged.
        /// </summary>
        public virtual bool isInBound(RegionInterval range)
        {
            double period = 0.0;
            if (!isPeriodic(ref period))
            {
                return m_Interval.contains(range);
            }

            if (CommonTol.EqualDouble(m_Interval.length(), period, m_Interval.tolerance()))
            {
                return true;
            }

            RegionInterval regionInterval = pullInDomain(range);
            return m_Interval.contains(regionInterval);
        }

        /// <summary>
        /// Sample comparison shared by the overlap tests. pCurve1 is sampled at approxEps. For open
        /// curves pCurve2 is sampled the same way, and the two lists must have equal length and
        /// match point by point. For closed curves each sample of pCurve1 except the last must lie
        /// on pCurve2. Null curves, a negative approxEps or differing closedness give false.
        /// </summary>
        private static bool curveSamplePointsMatchTest(RegionCurve pCurve1, RegionCurve pCurve2, double approxEps, CommonTol tol)
        {
            if (pCurve1 == null || pCurve2 == null || approxEps < 0.0 || pCurve1.isClosed() != pCurve2.isClosed())
            {
                return false;
            }

            double param = 0.0;
            CommonArray<RegionPoint2D> pointArray = new CommonArray<RegionPoint2D>();
            CommonArray<double> paramArray = new CommonArray<double>();
            pCurve1.getSamplePoints(pCurve1.startParam(), pCurve1.endParam(), approxEps, ref pointArray, ref paramArray);
            if (!pCurve1.isClosed())
            {
                CommonArray<RegionPoint2D> pointArray2 = new CommonArray<RegionPoint2D>();
                CommonArray<double> paramArray2 = new CommonArray<double>();
                pCurve2.getSamplePoints(pCurve2.startParam(), pCurve2.endParam(), approxEps, ref pointArray2, ref paramArray2);
                if (pointArray.Count() != pointArray2.Count())
                {
                    return false;
                }

                // Opposite directions are allowed: when the first points differ but pCurve1's
                // first equals pCurve2's last, pCurve2's samples and parameters are reversed
                // before the point-by-point check.
                if (!pointArray.ElementAt(0).isEqualTo(pointArray2.ElementAt(0), tol))
                {
                    if (pointArray.ElementAt(0).isEqualTo(pointArray2.ElementAt(pointArray2.Count() - 1), tol))
                    {
                        pointArray2.Reverse();
                        paramArray2.Reverse();
                    }
                    else
                    {
                        return false;
                    }
                }

                for (int i = 0; i < pointArray.Count(); i++)
                {
                    if (!pointArray.ElementAt(i).isEqualTo(pointArray2.ElementAt(i), tol))
                    {
                        return false;
                    }
                }
            }
            else
            {
                for (int j = 0; j < pointArray.Count() - 1; j++)
                {
                    if (!pCurve2.isOn(pointArray.ElementAt(j), ref param, tol))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Base version of the curve-to-curve closest search: it returns 0.0 and leaves
        /// pointOnOtherCurve as passed. Both closestPointTo(curve, ...) and the two-point
        /// getClosestPointTo depend on it.
        /// </summary>
        public virtual double getClosestPointTo(RegionCurve curve, ref double pointOnOtherCurve, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            return 0.0;
        }

        /// <summary>
        /// Clears paramArray and reports no self-intersections.
        /// </summary>
        public virtual bool getSelfIntersections(ref CommonArray<double> paramArray, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            paramArray.Clear();
            return false;
        }

        /// <summary>
        /// The base value for continuity at any parameter is -1.
        /// </summary>
        public virtual int continuityAt(double param)
        {
            return -1;
        }

        /// <summary>
        /// The start and end parameters are the bounds of the trimmed interval, not of the natural
        /// domain.
        /// </summary>
        public double startParam()
        {
            return m_Interval.lowerBound();
        }

        public double endParam()
        {
            return m_Interval.upperBound();
        }

        /// <summary>
        /// Base curves never report a modification, and invalidateCache does nothing here, so
        /// neither one touches m_pOrthoExtents.
        /// </summary>
        public virtual bool isModified()
        {
            return false;
        }

        public virtual void invalidateCache()
        {
        }

        /// <summary>
        /// True when the trimmed interval equals the natural domain under the RegionInterval
        /// equality operator.
        /// </summary>
        public bool isFullCurve()
        {
            RegionInterval interval = new RegionInterval();
            getNaturalDomain(ref interval);
            return m_Interval == interval;
        }

        /// <summary>
        /// The cache is filled lazily. Anything that changes m_Interval without clearing
        /// m_pOrthoExtents leaves stale extents behind; shrink refreshes it, and setInterval clears
        /// it.
        /// </summary>
        public virtual RegionExtents getOrthoExtents()
        {
            if (m_pOrthoExtents == null)
            {
                m_pOrthoExtents = new RegionExtents(orthoBoundBlock().asExtents());
            }

            // Returns the cached object itself, whereas orthoBoundBlock hands out a new block
            // built from it.
            return m_pOrthoExtents;
        }

        /// <summary>
        /// The number assigned at construction from s_CurveCount.
        /// </summary>
        public int identity()
        {
            return m_Identity;
        }
    }
}
