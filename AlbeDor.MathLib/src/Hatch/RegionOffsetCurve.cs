/*
 * Represents a 2D curve lying a signed distance away from a base curve, and answers curve queries
 * on that offset. offsetCurve builds the offset lazily and caches it in m_pOffsetCurve.
 * offsetNonCompositeCurve handles lines, rays, segments, arcs, ellipses, polylines, NURBS and
 * cubic splines. offsetCompositeCurve offsets a composite piece by piece and calls
 * getOffsetGapSegment at each corner, which trims the pieces or adds a fillet, chamfer or
 * extension, using getUnboundedCurve for the last two. Setters that change the base or the
 * distance drop the cache, and reverseParam and transformBy update it while recording the
 * direction and matrix for later rebuilds. Most queries build the offset and forward to it,
 * throwing InvalidOperationException when the build gives null; isLinear, isPeriodic, extend and
 * continuityAt read the base curve instead.
 */
using System;

namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// m_Interval comes from RegionCurve. The constructors and setCurve fill it from the base
    /// curve, and getInterval reads it back through base.getInterval.
    /// </summary>
    internal class RegionOffsetCurve : RegionCurve
    {
        /// <summary>
        /// Used only inside getUnboundedCurve, as the far bound given to extended line segments and
        /// polyline legs.
        /// </summary>
        private const double NEAR_INFINITY = 1e15;

        /// <summary>
        /// Chooses how offset pieces of a composite are joined where they leave a gap at a corner.
        /// kChamfer and kExtend fall back to kFillet inside getOffsetGapSegment whenever their
        /// construction fails, so a fillet is the last resort for every gap.
        /// </summary>
        public enum ExtType { kFillet = 0, kChamfer, kExtend };

        /// <summary>
        /// Null means no base, and then offsetCurve throws NullReferenceException. setCurve and
        /// SelfCopyOperator store a copy here, but the three-argument constructor stores the
        /// caller's object itself.
        /// </summary>
        private RegionCurve m_pBaseCurve;
        /// <summary>
        /// Null stands for identity. offsetCurve applies it to each freshly built offset.
        /// </summary>
        private RegionMatrix2D m_pTransform;
        /// <summary>
        /// Signed distance. For lines a positive value moves to the left of the direction (see
        /// getOffsetDisplacement). For arcs its sign is read together with the winding.
        /// </summary>
        private double m_OffsetDistance;
        private ExtType m_ExtType;
        /// <summary>
        /// Null means the offset has not been built yet or the last build failed. Either way the
        /// next offsetCurve call tries again.
        /// </summary>
        private RegionCurve m_pOffsetCurve;
        /// <summary>
        /// False means the cached offset is reversed relative to the base curve. offsetCurve
        /// applies this before the transform.
        /// </summary>
        private bool m_bParamDirection = true;

        /// <summary>
        /// With no base curve, every member that builds the offset fails until setCurve is called.
        /// </summary>
        public RegionOffsetCurve()
        {
                setInterval();
                m_pBaseCurve = null;
                m_pTransform = null;
                m_OffsetDistance = 0;
                m_ExtType = ExtType.kFillet;
                m_pOffsetCurve = null;
                m_bParamDirection = true;
        }

        /// <summary>
        /// The reference fields are nulled before SelfCopyOperator runs, so it starts from an empty
        /// object and takes all its state from source.
        /// </summary>
        public RegionOffsetCurve(RegionOffsetCurve source)
        {
            m_pBaseCurve = null;
            m_pTransform = null;
            m_pOffsetCurve = null;
            SelfCopyOperator(source);
        }

        /// <summary>
        /// Unlike setCurve, this constructor keeps the caller's curve reference rather than a copy,
        /// so later changes to that curve reach this object without clearing any cache.
        /// m_pTransform stays null, meaning identity.
        /// </summary>
        public RegionOffsetCurve(RegionCurve pBaseCurve, double offsetDistance, bool paramDir = true)
        {
            m_pBaseCurve = null;
            m_pTransform = null;
            m_pOffsetCurve = null;
            m_pBaseCurve = pBaseCurve;
            m_bParamDirection = paramDir;
            m_OffsetDistance = offsetDistance;
            m_ExtType = ExtType.kFillet;
            // When a base is given, m_Interval takes the base's interval. Otherwise it keeps the
            // value from the RegionCurve part.
            if (m_pBaseCurve != null && m_pBaseCurve != null)
            {
                m_pBaseCurve.getInterval(ref m_Interval);
            }
        }

        /// <summary>
        /// A call with exactly two arguments binds here rather than to the overload with paramDir,
        /// because C# prefers the candidate that needs no default arguments. This path copies the
        /// base through setCurve, so baseCurve must not be null.
        /// </summary>
        public RegionOffsetCurve(RegionCurve baseCurve, double offsetDistance)
        {
            m_pBaseCurve = null;
            m_pTransform = null;
            m_OffsetDistance = offsetDistance;
            m_ExtType = ExtType.kFillet;
            m_pOffsetCurve = null;
            m_bParamDirection = true;
            setCurve(baseCurve);
        }

        /// <summary>
        /// Makes deep copies of the base curve, the transform and the cache, so later edits to the
        /// source do not reach this object.
        /// </summary>
        public void SelfCopyOperator(RegionOffsetCurve source)
        {
            // Without this check, copying from itself would go wrong. Nulling m_pBaseCurve and the
            // other fields would also null source's, since they are the same object, and the base,
            // transform and cache would be lost.
            if (this != source)
            {
                base.SelfCopyOperator(source);

                if (m_pBaseCurve != null)
                {
                    m_pBaseCurve = null;
                }
                // as RegionCurve yields null if Copy returns something that is not a curve,
                // leaving this object without a base.
                m_pBaseCurve = source.m_pBaseCurve != null ? source.m_pBaseCurve.Copy() as RegionCurve : null;

                m_ExtType = source.m_ExtType;

                if (m_pTransform != null)
                {
                    m_pTransform = null;
                }
                // A new matrix is built from the source's, so transformBy on either object later
                // does not change the other's stored transform.
                m_pTransform = source.m_pTransform != null ? new RegionMatrix2D(source.m_pTransform) : null;

                if (m_pOffsetCurve != null)
                {
                    m_pOffsetCurve = null;
                }
                // If source has no cache, m_pOffsetCurve stays null and the offset is rebuilt on
                // first use from the copied base, distance, direction and transform. That matches
                // a copied cache, which already has the direction and transform applied.
                if (source.m_pOffsetCurve != null)
                {
                    m_pOffsetCurve = source.m_pOffsetCurve.Copy() as RegionCurve;
                }

                m_OffsetDistance = source.m_OffsetDistance;
                m_bParamDirection = source.m_bParamDirection;
            }
        }

        public RegionOffsetCurve CopyOperator(RegionOffsetCurve source)
        {
            // Returns this so calls can be chained, in the manner of an assignment operator.
            SelfCopyOperator(source);

            return this;
        }

        public virtual bool isKindOf(RegionEntity.Type entityType)
        {
            // kOffsetCurve is matched here. Every other type is answered by the RegionCurve check.
            return entityType == Type.kOffsetCurve ? true : base.isKindOf(entityType);
        }

        public override RegionEntity.Type type()
        {
            return Type.kOffsetCurve;
        }

        public override RegionEntity Copy()
        {
            // Goes through the copy constructor, so the copy owns its own base curve, transform
            // and cache.
            return new RegionOffsetCurve(this);
        }

        public override void CopyFrom(RegionEntity pEntity)
        {
            // A null pEntity also fails the as cast, so it too leads to InvalidCastException
            // rather than NullReferenceException.
            RegionOffsetCurve source = pEntity as RegionOffsetCurve;
            if (source == null)
            {
                throw new InvalidCastException();
            }
            SelfCopyOperator(source);
        }

        public void setExtType(ExtType extType)
        {
            // The base check comes first, so this throws even when extType is the current value.
            if (m_pBaseCurve == null)
            {
                throw new NullReferenceException();
            }
            // A composite offset that contains join pieces has more curves than its base. Only
            // then is the cache cleared, because the join style changes only the join pieces.
            if (m_pOffsetCurve != null && m_ExtType != extType && m_pBaseCurve.isKindOf(Type.kCompositeCurve))
            {
                RegionUtil.miniAssert(m_pOffsetCurve.isKindOf(Type.kCompositeCurve));

                RegionCompositeCurve ccOffset = m_pOffsetCurve as RegionCompositeCurve;
                RegionCompositeCurve ccBase = m_pBaseCurve as RegionCompositeCurve;
                // For example, a base of 3 sub-curves with a cached offset of 5 pieces (two joins)
                // differs in count, so the cache is dropped. With 3 and 3 the cache is kept as
                // built.
                if (ccOffset != null && ccBase != null && ccOffset.numOfCurves() != ccBase.numOfCurves())
                {
                    m_pOffsetCurve = null;
                }
            }
            // The stored type is updated even when the cache is kept, so it takes effect on the
            // next rebuild.
            m_ExtType = extType;
        }

        public ExtType extType()
        {
            return m_ExtType;
        }

        /// <summary>
        /// The natural domain is the base curve's, or the stored interval when there is no base.
        /// </summary>
        public override void getNaturalDomain(ref RegionInterval interval)
        {
            // The second argument to getInterval is forwarded as the base curve expects. The
            // result describes the base, not the built offset.
            if (m_pBaseCurve != null)
            {
                m_pBaseCurve.getInterval(ref interval, true);
            }
            else
            {
                interval = m_Interval;
            }
        }

        /// <summary>
        /// When the direction is reversed, start and end come from the upper and lower bounds, in
        /// that order.
        /// </summary>
        public virtual void getInterval(ref RegionInterval interval, ref RegionPoint2D start, ref RegionPoint2D end)
        {
            // Calling offsetCurve first builds the offset if needed, and a failed build ends in
            // InvalidOperationException below. The interval itself is m_Interval, read through
            // base.getInterval; only the two points come from the offset.
            RegionCurve pOffsetCurve = offsetCurve();
            if (pOffsetCurve != null)
            {
                base.getInterval(ref interval);
                if (m_bParamDirection)
                {
                    start = pOffsetCurve.evalPoint(interval.lowerBound());
                    end = pOffsetCurve.evalPoint(interval.upperBound());
                }
                else
                {
                    start = pOffsetCurve.evalPoint(interval.upperBound());
                    end = pOffsetCurve.evalPoint(interval.lowerBound());
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Two offset curves are equal when their built offsets match. Base curve, distance and
        /// join type are not compared.
        /// </summary>
        public override bool isEqualTo(RegionEntity entity, CommonTol tol = null)
        {
            // The type check comes first, so entities of other types return false. entity must not
            // be null, since its type() is called.
            if (this.type() != entity.type())
            {
                return false;
            }

            RegionCurve pThisOffsetCurve = offsetCurve();
            RegionOffsetCurve other = entity as RegionOffsetCurve;
            if (other == null)
            {
                throw new NullReferenceException();
            }
            RegionCurve pOtherOffsetCurve = other.offsetCurve();

            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            // If either side's offset cannot be built, the result is false, even when both objects
            // hold identical settings.
            if (pThisOffsetCurve != null && pOtherOffsetCurve != null && pThisOffsetCurve.isEqualTo(pOtherOffsetCurve, tol))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Toggles the direction and reverses the cache, which matches what a rebuild would
        /// produce.
        /// </summary>
        public override void reverseParam()
        {
            // Calling this twice restores both the flag and the cache's direction. With no cache,
            // only the flag changes, and offsetCurve applies it on the next build.
            if (m_bParamDirection)
            {
                m_bParamDirection = false;
            }
            else
            {
                m_bParamDirection = true;
            }

            if (m_pOffsetCurve != null)
            {
                m_pOffsetCurve.reverseParam();
            }
        }

        /// <summary>
        /// The pattern used by most queries below: assert a base exists, build the offset through
        /// offsetCurve, replace a null tol with the global tolerance, and forward to the offset. A
        /// failed build throws InvalidOperationException. The returned parameter belongs to the
        /// built offset.
        /// </summary>
        public override double getClosestPointTo(RegionPoint2D point, CommonTol tol = null)
        {
            RegionUtil.miniAssert(m_pBaseCurve != null);
            RegionCurve pCurve = offsetCurve();

            if (pCurve != null)
            {
                if (tol == null)
                {
                    tol = CommonTol.GlobalTol();
                }
                return pCurve.getClosestPointTo(point, tol);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// pointOnOtherCurve is filled by the offset curve's own method, and the return value is a
        /// parameter on the offset.
        /// </summary>
        public override double getClosestPointTo(RegionCurve curve, ref double pointOnOtherCurve, CommonTol tol = null)
        {
            RegionUtil.miniAssert(m_pBaseCurve != null);
            RegionCurve pCurve = offsetCurve();

            if (pCurve != null)
            {
                if (tol == null)
                {
                    tol = CommonTol.GlobalTol();
                }
                return pCurve.getClosestPointTo(curve, ref pointOnOtherCurve, tol);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        public override bool getNormalPoint(RegionPoint2D point, ref RegionPointOnCurve pointOnCurve, CommonTol tol = null)
        {
            RegionUtil.miniAssert(m_pBaseCurve != null);
            // pointOnCurve must already refer to a curve. The asserts run before the offset is
            // built.
            RegionUtil.miniAssert(pointOnCurve.curve() != null);
            RegionCurve pCurve = offsetCurve();

            if (pCurve != null)
            {
                if (tol == null)
                {
                    tol = CommonTol.GlobalTol();
                }
                return pCurve.getNormalPoint(point, ref pointOnCurve, tol);
            }
            else
            {
                throw new InvalidOperationException();
            }

        }

        public override bool getTangentPoint(RegionPoint2D point, ref RegionPointOnCurve pointOnCurve, CommonTol tol = null)
        {
            RegionUtil.miniAssert(m_pBaseCurve != null);
            RegionUtil.miniAssert(pointOnCurve.curve() != null);
            RegionCurve pCurve = offsetCurve();

            if (pCurve != null)
            {
                if (tol == null)
                {
                    tol = CommonTol.GlobalTol();
                }
                return pCurve.getTangentPoint(point, ref pointOnCurve, tol);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Unlike most members here, a failed build does not throw. It returns a default bound
        /// block.
        /// </summary>
        public override RegionBoundBlock orthoBoundBlock(RegionInterval range)
        {
            RegionUtil.miniAssert(m_pBaseCurve != null);
            RegionCurve pCurve = offsetCurve();

            if (pCurve != null)
            {
                return pCurve.orthoBoundBlock(range);
            }

            return new RegionBoundBlock();
        }

        /// <summary>
        /// param receives the offset curve's parameter of point when the point lies on it.
        /// </summary>
        public override bool isOn(RegionPoint2D point, ref double param, CommonTol tol = null)
        {
            RegionUtil.miniAssert(m_pBaseCurve != null);
            RegionCurve pCurve = offsetCurve();

            if (pCurve != null)
            {
                if (tol == null)
                {
                    tol = CommonTol.GlobalTol();
                }
                return pCurve.isOn(point, ref param, tol);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        public override double paramOf(RegionPoint2D point, CommonTol tol = null)
        {
            RegionUtil.miniAssert(m_pBaseCurve != null);
            RegionCurve pCurve = offsetCurve();

            if (pCurve != null)
            {
                if (tol == null)
                {
                    tol = CommonTol.GlobalTol();
                }
                // The parameter belongs to the built offset, which for a reversed direction is the
                // reversed curve.
                return pCurve.paramOf(point, tol);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        public override bool isClosed(CommonTol tol = null)
        {
            // The missing-base case is an explicit check, not an assert, so it throws even where
            // miniAssert would not stop execution.
            if (m_pBaseCurve == null)
            {
                throw new InvalidOperationException();
            }

            RegionCurve offsetCrv = offsetCurve();
            if (offsetCrv != null)
            {
                if (tol == null)
                {
                    tol = CommonTol.GlobalTol();
                }
                // Closure is judged on the built offset. A closed base whose offset could not be
                // built reads as open through the return false below.
                return offsetCrv.isClosed(tol);
            }
            return false;
        }

        public override bool isLinear(ref RegionLine line, CommonTol tol = null)
        {
            // Answered from the base curve without building the offset, so line is filled with the
            // base line, not the shifted one.
            if (m_pBaseCurve == null)
            {
                throw new NullReferenceException();
            }

            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            return m_pBaseCurve.isLinear(ref line, tol);
        }

        public override bool isPeriodic(ref double period)
        {
            if (m_pBaseCurve == null)
            {
                throw new NullReferenceException();
            }
            // Read from the base. The offset is not built, and period is the base's.
            return m_pBaseCurve.isPeriodic(ref period);
        }

        public override double length(double fromParam, double toParam, double tol = 1E-06)
        {
            // tol here is a plain distance with its own default, passed straight through. No
            // global tolerance is looked up.
            RegionUtil.miniAssert(m_pBaseCurve != null);
            RegionCurve pCurve = offsetCurve();
            if (pCurve != null)
            {
                return pCurve.length(fromParam, toParam, tol);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        public override double paramAtLength(double datumParam, double length, bool bPositiveParamDir, double tol)
        {
            RegionUtil.miniAssert(m_pBaseCurve != null);
            RegionCurve pCurve = offsetCurve();

            if (pCurve != null)
            {
                // datumParam and the result are parameters on the built offset.
                return pCurve.paramAtLength(datumParam, length, bPositiveParamDir, tol);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        public override bool area(double fromParam, double toParam, ref double value, CommonTol tol = null)
        {
            RegionUtil.miniAssert(m_pBaseCurve != null);
            // value is filled by the offset curve's area over [fromParam, toParam].
            RegionCurve pCurve = offsetCurve();
            if (pCurve != null)
            {
                if (tol == null)
                {
                    tol = CommonTol.GlobalTol();
                }
                return pCurve.area(fromParam, toParam, ref value, tol);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        public override bool isDegenerate(ref RegionEntity.Type degenerateType, CommonTol tol = null)
        {
            RegionUtil.miniAssert(m_pBaseCurve != null);
            // degenerateType is set by the offset curve. A failed build throws rather than
            // reporting degeneracy.
            RegionCurve pCurve = offsetCurve();

            if (pCurve != null)
            {
                if (tol == null)
                {
                    tol = CommonTol.GlobalTol();
                }
                return pCurve.isDegenerate(ref degenerateType, tol);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        public override bool isDegenerate(ref RegionEntity pConvertedEntity, CommonTol tol = null)
        {
            // Unlike the overload above, a failed build gives false instead of an exception.
            RegionUtil.miniAssert(m_pBaseCurve != null);
            // Cleared first, so it is null whenever false is returned because no offset was built.
            pConvertedEntity = null;
            RegionCurve pCurve = offsetCurve();
            if (pCurve != null)
            {
                if (tol == null)
                {
                    tol = CommonTol.GlobalTol();
                }
                return pCurve.isDegenerate(ref pConvertedEntity, tol);
            }
            return false;
        }

        public override bool isInside(RegionPoint2D point, CommonTol tol = null)
        {
            // An open curve never has an inside.
            if (!isClosed(null))
            {
                return false;
            }
            RegionCurve pCurve = offsetCurve();

            if (pCurve != null)
            {
                if (tol == null)
                {
                    tol = CommonTol.GlobalTol();
                }
                return pCurve.isInside(point, tol);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        public override void getSplitCurves(double param, ref RegionCurve pCurve1, ref RegionCurve pCurve2)
        {
            RegionUtil.miniAssert(m_pBaseCurve != null);
            // The two pieces are split from the built offset, so they are plain curves of its
            // type, not RegionOffsetCurve objects.
            RegionCurve pCurve = offsetCurve();
            if (pCurve != null)
            {
                pCurve.getSplitCurves(param, ref pCurve1, ref pCurve2);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        public override bool explode(ref CommonArray<object> explodedCurves, ref CommonArray<int> newExplodedCurves, RegionInterval pInterval = null)
        {
            if (m_pBaseCurve == null)
            {
                throw new InvalidOperationException();
            }
            // The exploded curves and the indices in newExplodedCurves come from the built offset,
            // restricted to pInterval when one is given.
            RegionCurve pCurve = offsetCurve();

            if (pCurve != null)
            {
                return pCurve.explode(ref explodedCurves, ref newExplodedCurves, pInterval);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        public override bool extend(double disToStart, double disFromEnd, CommonTol tol = null)
        {
            // Only the base curve is extended. m_pOffsetCurve and m_Interval are not touched here.
            if (m_pBaseCurve == null)
            {
                throw new NullReferenceException();
            }
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            return m_pBaseCurve.extend(disToStart, disFromEnd, tol);
        }

        public override void getLocalClosestPoint(RegionPoint2D point, ref RegionPointOnCurve approxPoint, RegionInterval pInterval = null, CommonTol tol = null)
        {
            RegionUtil.miniAssert(m_pBaseCurve != null);
            // approxPoint must already refer to a curve. The offset curve then refines it near
            // point within pInterval.
            RegionUtil.miniAssert(approxPoint.curve() != null);

            RegionCurve pCurve = offsetCurve();
            if (pCurve != null)
            {
                if (tol == null)
                {
                    tol = CommonTol.GlobalTol();
                }
                pCurve.getLocalClosestPoint(point, ref approxPoint, pInterval, tol);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        public virtual void getLocalClosestPoint(RegionCurve pOtherCurve, ref RegionPointOnCurve approxPointOnThisCurve, ref RegionPointOnCurve approxPointOnOtherCurve, RegionInterval pInterval1 = null, RegionInterval pInterval2 = null, CommonTol tol = null)
        {
            // A failed build throws NullReferenceException here, not InvalidOperationException as
            // elsewhere.
            RegionUtil.miniAssert(m_pBaseCurve != null);
            RegionCurve pThisCurve = offsetCurve();
            if (pThisCurve == null)
            {
                throw new NullReferenceException();
            }
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            pThisCurve.getLocalClosestPoint(pOtherCurve, approxPointOnThisCurve, approxPointOnOtherCurve, pInterval1, pInterval2, tol);
        }

        public override bool hasStartPoint(ref RegionPoint2D startPoint)
        {
            // With no base this throws NullReferenceException, while hasEndPoint throws
            // InvalidOperationException for the same case.
            if (m_pBaseCurve == null)
            {
                throw new NullReferenceException();
            }

            RegionCurve pCurve = offsetCurve();
            if (pCurve != null)
            {
                // startPoint is the offset's start, so with a reversed direction it lies beside
                // the base curve's end.
                return pCurve.hasStartPoint(ref startPoint);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        public override bool hasEndPoint(ref RegionPoint2D endPoint)
        {
            if (m_pBaseCurve == null)
            {
                throw new InvalidOperationException();
            }

            RegionCurve pCurve = offsetCurve();
            if (pCurve != null)
            {
                return pCurve.hasEndPoint(ref endPoint);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        public override RegionPoint2D evalPoint(double param)
        {
            RegionUtil.miniAssert(m_pBaseCurve != null);
            RegionCurve pCurve = offsetCurve();

            if (pCurve != null)
            {
                // param is read on the built offset. For arcs and line segments the offset is
                // built with the base's angles or interval, so the same parameter lands beside the
                // base point.
                return pCurve.evalPoint(param);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        public override RegionPoint2D evalPoint(double param, int numDeriv, ref CommonArray<RegionVector2D> derivArray)
        {
            RegionUtil.miniAssert(m_pBaseCurve != null);
            // The array is emptied before the build, so a caller that catches the exception does
            // not see stale derivatives.
            if (derivArray != null)
            {
                derivArray.clear();
            }
            RegionCurve pCurve = offsetCurve();

            if (pCurve != null)
            {
                return pCurve.evalPoint(param, numDeriv, ref derivArray);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        public override void getSamplePoints(double fromParam, double toParam, double approxEps, ref CommonArray<RegionPoint2D> pointArray)
        {
            CommonArray<double> paramArray = null;
            // Forwards to the five-argument overload with a null parameter array.
            getSamplePoints(fromParam, toParam, approxEps, ref pointArray, ref paramArray);
        }

        public override void getSamplePoints(double fromParam, double toParam, double approxEps, ref CommonArray<RegionPoint2D> pointArray, ref CommonArray<double> paramArray)
        {
            RegionUtil.miniAssert(m_pBaseCurve != null);
            RegionCurve pCurve = offsetCurve();

            if (pCurve != null)
            {
                // pointArray and paramArray are filled by the built offset.
                pCurve.getSamplePoints(fromParam, toParam, approxEps, ref pointArray, ref paramArray);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        public override void getSamplePoints(int numSamplePoints, ref CommonArray<RegionPoint2D> pointArray)
        {
            RegionUtil.miniAssert(m_pBaseCurve != null);
            RegionCurve pCurve = offsetCurve();

            if (pCurve != null)
            {
                // The point count is passed unchanged to the built offset.
                pCurve.getSamplePoints(numSamplePoints, ref pointArray);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// The matrix is folded into m_pTransform so a rebuilt offset gets the same transform. It
        /// is also applied to the cache so the current curve stays in step.
        /// </summary>
        public override void transformBy(RegionMatrix2D matrix)
        {
            // A new matrix is built from the argument rather than keeping the caller's object, so
            // later edits to that object do not reach this one.
            if (m_pTransform == null)
            {
                m_pTransform = new RegionMatrix2D(matrix);
            }
            else
            {
                // Later matrices are folded in so the stored transform matches the cache, which
                // has the earlier matrices applied before this one.
                m_pTransform.preMultBy(matrix);
            }
            if (m_pOffsetCurve != null)
            {
                m_pOffsetCurve.transformBy(matrix);
            }
        }

        /// <summary>
        /// Continuity is read from the base curve. The result is -1 when there is no base.
        /// </summary>
        public override int continuityAt(double param)
        {
            if (m_pBaseCurve != null)
            {
                // The base's continuity is returned unchanged. Join pieces of a composite offset
                // are not considered.
                return m_pBaseCurve.continuityAt(param);
            }
            return -1;
        }

        public RegionCurve curve()
        {
            // This is the stored object itself. Changes made through it do not clear
            // m_pOffsetCurve.
            return m_pBaseCurve;
        }

        public double offsetDistance()
        {
            return m_OffsetDistance;
        }

        public bool paramDirection()
        {
            return m_bParamDirection;
        }

        /// <summary>
        /// Returns a new identity matrix when nothing has been applied.
        /// </summary>
        public RegionMatrix2D transformation()
        {
            if (m_pTransform == null)
            {
                // When a transform is set, the stored object itself is returned, so changing it
                // alters what later rebuilds apply. The cache is not changed.
                return new RegionMatrix2D();
            }
            return m_pTransform;
        }

        private static RegionVector2D getOffsetDisplacement(RegionVector2D tanDir, double offsetDistance)
        {
            // This is the tangent turned 90° to the left and scaled to the distance, so a positive
            // distance moves to the left of the direction. Direction (1,0) with d = 2 gives (0,2).
            RegionVector2D offsetDispl = new RegionVector2D(-tanDir.y, tanDir.x);
            // normalize makes the length |d| whatever tanDir's length. (0,3) with d = 2 gives
            // (-3,0), then (-1,0), then (-2,0).
            offsetDispl.normalize();
            return offsetDispl * offsetDistance;
        }

        /// <summary>
        /// Stores a copy of baseCurve, takes its interval and clears the cache. baseCurve must not
        /// be null.
        /// </summary>
        public void setCurve(RegionCurve baseCurve)
        {
            if (m_pBaseCurve != null)
            {
                // Nulling first means a failed copy below leaves no base rather than the old one.
                m_pBaseCurve = null;
            }

                        m_pBaseCurve = baseCurve.Copy() as RegionCurve;
                        // An ArgumentException is raised when Copy does not return a RegionCurve.
                        // A null baseCurve fails earlier, at the Copy call.
                        if (m_pBaseCurve == null)
                        throw new ArgumentException();
            // m_Interval is reset to the new base's interval. m_pTransform and m_bParamDirection
            // are kept, so the new base is still reversed and transformed on rebuild.
            m_pBaseCurve.getInterval(ref m_Interval);

            if (m_pOffsetCurve != null)
            {
                m_pOffsetCurve = null;
            }
        }

        /// <summary>
        /// A new distance clears the cache, so the offset is rebuilt.
        /// </summary>
        public void setOffsetDistance(double offsetDistance)
        {
            // The cache is cleared even when the value is unchanged. A distance below the global
            // equal-real tolerance later yields a plain copy of the base.
            m_OffsetDistance = offsetDistance;
            if (m_pOffsetCurve != null)
            {
                m_pOffsetCurve = null;
            }
        }

        public RegionCurve getOffsetCurve()
        {
            // Returns the cached object itself, not a copy, so changes to it alter this curve's
            // geometry. It is null if the build failed.
            return offsetCurve();
        }

        /// <summary>
        /// Builds the offset lazily and caches it in m_pOffsetCurve. Setters that change its inputs
        /// (setCurve, setOffsetDistance, and setExtType when the piece count differs) clear the
        /// cache, so the next call rebuilds it. The build works on the untransformed base curve,
        /// then reverses, then applies the accumulated transform, so a rebuilt curve matches one
        /// kept up to date by reverseParam and transformBy.
        /// </summary>
        private RegionCurve offsetCurve()
        {
            if (m_pOffsetCurve == null)
            {
                if (m_pBaseCurve == null)
                {
                    throw new NullReferenceException();
                }

                // The global tolerance is used both for the near-zero distance test and, through
                // the built curve, for later queries that default to it.
                CommonTol tol = CommonTol.GlobalTol();
                // An offset smaller than the global equal-real tolerance gives a plain copy of the
                // base curve. No offsetting is attempted.
                if (Math.Abs(m_OffsetDistance) < tol.equalReal())
                {
                    m_pOffsetCurve = m_pBaseCurve.Copy() as RegionCurve;
                }
                else if (m_pBaseCurve.type() != Type.kCompositeCurve)
                {
                    m_pOffsetCurve = offsetNonCompositeCurve(m_pBaseCurve);
                }
                else
                {
                    m_pOffsetCurve = offsetCompositeCurve(m_pBaseCurve);
                }

                // A null result stays null, so every later call tries the build again. Most
                // delegating members then throw InvalidOperationException.
                if (m_pOffsetCurve != null)
                {
                    if (!m_bParamDirection)
                    {
                        // Reversal comes before the transform, matching the order in which
                        // reverseParam and transformBy act on a cache that already exists.
                        m_pOffsetCurve.reverseParam();
                    }
                    if (m_pTransform != null)
                    {
                        m_pOffsetCurve.transformBy(m_pTransform);
                    }
                }
            }

            return m_pOffsetCurve;
        }

        private RegionCurve offsetNonCompositeCurve(RegionCurve pBaseCurve)
        {
            // Works on any curve passed in, including sub-curves of a composite. It always uses
            // this object's m_OffsetDistance, and the result is neither reversed nor transformed.
            if (pBaseCurve == null)
            {
                throw new NullReferenceException();
            }

                        RegionCurve pOffsetCurve = null;

                        Type baseCurveType = pBaseCurve.type();
                        switch (baseCurveType)
                        {
                                // The new arc keeps the base's center, angles, reference vector
                                // and winding. Only the radius changes, so parameters stay the
                                // same.
                                case Type.kCircArc:
                                {
                                                    RegionCircArc circCurve = pBaseCurve as RegionCircArc;
                                                    if (circCurve == null)
                                                        throw new NullReferenceException();
                                                    double offsetRadius = circCurve.radius();
                                                    if (circCurve.isClockWise())
                                                                offsetRadius += m_OffsetDistance;
                                                    else
                                                                offsetRadius -= m_OffsetDistance;
                                                    // A clockwise arc grows by the offset and a
                                                    // counter-clockwise one shrinks. For radius 5,
                                                    // counter-clockwise, with d = 2, the new radius is
                                                    // 3. If the radius is 1e-9 or less, the arc
                                                    // collapses and null is returned.
                                                    if (offsetRadius > 1e-9)
                                                                pOffsetCurve = new RegionCircArc(circCurve.center(), offsetRadius, circCurve.startAng(), circCurve.endAng(),
                                                                        circCurve.refVec(), circCurve.isClockWise());
                                                    break;
                                }
                                case Type.kEllipArc:
                                {
                                                    RegionEllipArc ell = pBaseCurve as RegionEllipArc;
                                                    if (ell == null)
                                                                throw new InvalidCastException();
                                                    RegionNurbCurve nurbCurve = new RegionNurbCurve(ell);
                                                    // The ellipse is converted to a NURBS curve and
                                                    // offset as one. The result has whatever type the
                                                    // NURBS offset returns, not an elliptic arc.
                                                    pOffsetCurve = nurbCurve.offset(m_OffsetDistance, null);
                                                    break;
                                }
                                case Type.kLine:
                                case Type.kLineSeg:
                                // Lines, rays and segments are shifted sideways by one
                                // displacement vector. Each keeps its direction and type.
                                case Type.kRay:
                                {
                                                    RegionLinearEnt linenr = pBaseCurve as RegionLinearEnt;
                                                    if (m_pBaseCurve == null || linenr == null)
                                                                throw new NullReferenceException();
                                                    // For direction (1,0) and d = 2 the displacement is
                                                    // (0,2), so a segment on the x axis moves up by 2.
                                                    RegionVector2D offsetDispl = getOffsetDisplacement(linenr.direction(), m_OffsetDistance);
                                                    RegionPoint2D start = linenr.pointOnLine() + offsetDispl;
                                                    if (m_pBaseCurve.type() == Type.kLine)
                                                                pOffsetCurve = new RegionLine(start, linenr.direction());
                                                    else if (m_pBaseCurve.type() == Type.kRay)
                                                                pOffsetCurve = new RegionRay(start, linenr.direction());
                                                    else
                                                    {
                                                                // A segment is built from its shifted start point
                                                                // and its direction; the interval then fixes its
                                                                // extent.
                                                                pOffsetCurve = new RegionLineSeg(start, linenr.direction());
                                                                RegionInterval interval = new RegionInterval();
                                                                linenr.getInterval(ref interval);
                                                                // The offset segment keeps the base segment's
                                                                // parameter interval, so its ends sit beside the
                                                                // base ends.
                                                                pOffsetCurve.setInterval(interval);
                                                    }
                                                    break;
                                }
                                case Type.kPolyline:
                                {
                                                    RegionPolyline basePolyline = pBaseCurve as RegionPolyline;
                                                    if (basePolyline == null)
                                                                throw new NullReferenceException();
                                                    // The polyline's fit points are offset as a whole by
                                                    // the helper. Unlike a collapsed arc, a null result
                                                    // from the helper throws instead of returning null.
                                                    CommonArray<RegionPoint2D> ptArray = RegionUtil.icrbGetPolylineOffsetCurve(basePolyline.fitPoints(), m_OffsetDistance);
                                                    if (ptArray != null)
                                                    {
                                                                pOffsetCurve = new RegionPolyline(ptArray);
                                                                ptArray = null;
                                                    }
                                                    else
                                                                throw new InvalidOperationException();
                                                    break;
                                }
                                case Type.kNurbCurve:
                                {
                                                    RegionNurbCurve nurb = pBaseCurve as RegionNurbCurve;
                                                    if (nurb == null)
                                                                throw new InvalidCastException();
                                                    // NURBS curves are offset directly. The second
                                                    // argument is null, as in the other NURBS calls
                                                    // here.
                                                    pOffsetCurve = nurb.offset(m_OffsetDistance, null);
                                                    break;
                                }
                                case Type.kCubicSplineCurve:
                                {
                                                    RegionCubicSplineCurve cubicCurve = pBaseCurve as RegionCubicSplineCurve;
                                                    if (cubicCurve == null)
                                                                throw new InvalidCastException();
                                                    // Cubic splines are converted to NURBS first, as
                                                    // ellipses are.
                                                    RegionNurbCurve nurbCurve = new RegionNurbCurve(cubicCurve);
                                                    pOffsetCurve = nurbCurve.offset(m_OffsetDistance, null);
                                                    break;
                                }
                                default:
                                    // Any other type, including kCompositeCurve and kOffsetCurve,
                                    // yields null here.
                                    break;
                        }

                        return pOffsetCurve;
        }

        /// <summary>
        /// Returns a copy extended past one end. The caller's curve is not changed.
        /// </summary>
        private static RegionCurve getUnboundedCurve(RegionCurve pBoundedCurve, bool bExtendStart)
        {
            // Used only by getOffsetGapSegment for the chamfer and extend joins. A null result
            // there leads to a fillet instead.
            RegionCurve pUnboundedCurve = null;
            if (pBoundedCurve == null)
            {
                // The assert fires on this path and null is returned, so the caller sees a null
                // unbounded curve.
                RegionUtil.miniAssert(pBoundedCurve != null);
                return pUnboundedCurve;
            }
            RegionInterval interval = new RegionInterval();
            // interval starts as the bounded curve's own interval. Each branch widens one side of
            // it.
            pBoundedCurve.getInterval(ref interval);

                        Type pBoundedCurveType = pBoundedCurve.type();
                        switch (pBoundedCurveType)
                        {
                                case Type.kCircArc:
                                {
                                                    RegionCircArc circCurve = pBoundedCurve as RegionCircArc;

                                                    if (circCurve == null)
                                                                throw new InvalidCastException();
                                                    // The full-circle angles given here are overwritten
                                                    // by setInterval below with the widened interval.
                                                    pUnboundedCurve = new RegionCircArc(circCurve.center(), circCurve.radius(), 0.0, 2.0 * Math.PI, circCurve.refVec(), circCurve.isClockWise());

                                                    // Arcs are widened at the chosen end by the
                                                    // remaining angle, so the interval spans a full 2π.
                                                    // For [0, π/2] extended at the start, the new
                                                    // interval is [-3π/2, π/2].
                                                    double deltaAngle = (2.0 * Math.PI) - interval.length();
                                                    if (bExtendStart)
                                                    {
                                                                interval.setLower((interval.lowerBound() - deltaAngle));
                                                    }
                                                    else
                                                    {
                                                                interval.setUpper((interval.upperBound() + deltaAngle));
                                                    }
                                                    pUnboundedCurve.setInterval(interval);
                                                    break;
                                }
                                case Type.kEllipArc:
                                {
                                                    RegionEllipArc ell = pBoundedCurve as RegionEllipArc;
                                                    if (ell == null)
                                                                throw new InvalidCastException();
                                                    // A full ellipse is built from the base's axes and
                                                    // radii, and then bounded with the widened interval
                                                    // as for arcs.
                                                    pUnboundedCurve = new RegionEllipArc(ell.center(), ell.majorAxis(), ell.minorAxis(), ell.majorRadius(), ell.minorRadius());
                                                    // The same widening as for arcs. [0, π] extended at
                                                    // the end becomes [0, 2π].
                                                    double deltaAngle = (2.0 * Math.PI) - interval.length();
                                                    if (bExtendStart)
                                                    {
                                                                interval.setLower((interval.lowerBound() - deltaAngle));
                                                    }
                                                    else
                                                    {
                                                                interval.setUpper((interval.upperBound() + deltaAngle));
                                                    }
                                                    pUnboundedCurve.setInterval(interval);
                                                    break;
                                }
                                case Type.kLineSeg:
                                {
                                                    RegionLineSeg lineCurve = pBoundedCurve as RegionLineSeg;
                                                    if (lineCurve == null)
                                                                throw new InvalidCastException();
                                                    // The copy keeps the segment's line and its bound at
                                                    // the end not being extended.
                                                    pUnboundedCurve = lineCurve.Copy() as RegionCurve;
                                                    if (pUnboundedCurve == null)
                                                                throw new InvalidCastException();
                                                    if (bExtendStart)
                                                    {
                                                                // NEAR_INFINITY (1e15) is a finite bound that makes
                                                                // the segment behave as unbounded for intersection.
                                                                interval.setLower(-NEAR_INFINITY);
                                                    }
                                                    else
                                                    {
                                                                interval.setUpper(NEAR_INFINITY);
                                                    }
                                                    pUnboundedCurve.setInterval(interval);
                                                    break;
                                }
                                case Type.kPolyline:
                                {
                                                    RegionPolyline polyline = pBoundedCurve as RegionPolyline;
                                                    if (polyline == null)
                                                                throw new InvalidCastException();

                                                    // Only the polyline's first or last leg is extended,
                                                    // as a line segment.
                                                    if (bExtendStart)
                                                    {
                                                                // The leg from the first to the second fit point is
                                                                // extended backwards. Its interval is the new
                                                                // segment's own, not the polyline's.
                                                                pUnboundedCurve = new RegionLineSeg(polyline.fitPointAt(0), polyline.fitPointAt(1));
                                                                pUnboundedCurve.getInterval(ref interval);
                                                                interval.setLower(-NEAR_INFINITY);
                                                    }
                                                    else
                                                    {
                                                                // The leg between the last two fit points is used,
                                                                // so the polyline needs at least two fit points.
                                                                pUnboundedCurve = new RegionLineSeg((polyline.fitPointAt(polyline.numFitPoints() - 2)), (polyline.fitPointAt(polyline.numFitPoints() - 1)));
                                                                pUnboundedCurve.getInterval(ref interval);
                                                                interval.setUpper(NEAR_INFINITY);
                                                    }
                                                    pUnboundedCurve.setInterval(interval);
                                                    break;
                                }
                                // An offset curve is handled through a copy of its built offset,
                                // and that copy is extended recursively.
                                case Type.kOffsetCurve:
                                {
                                                    RegionOffsetCurve offsetCurve = pBoundedCurve as RegionOffsetCurve;
                                                    if (offsetCurve == null)
                                                                throw new InvalidCastException();
                                                    // getOffsetCurve builds the inner offset if needed.
                                                    // A failed build throws InvalidCastException here.
                                                    RegionCurve offsetRegionCurve = offsetCurve.getOffsetCurve();
                                                    if (offsetRegionCurve == null)
                                                                throw new InvalidCastException();
                                                    RegionCurve tempCurve = null;
                                                    tempCurve = offsetRegionCurve.Copy() as RegionCurve;
                                                    if (tempCurve == null)
                                                                throw new InvalidCastException();
                                                    // The copy is passed on, so the inner offset's
                                                    // cached curve is not widened by this call.
                                                    pUnboundedCurve = getUnboundedCurve(tempCurve, bExtendStart);
                                                    break;
                                }
                                default:
                                                    // Other types, such as NURBS curves and composites,
                                                    // are only copied, not extended. A join built from
                                                    // them can only find crossings within their current
                                                    // extent.
                                                    pUnboundedCurve = pBoundedCurve.Copy() as RegionCurve;
                                                    break;
                        }
            return pUnboundedCurve;
        }

        /// <summary>
        /// Joins two consecutive offset pieces at one corner of the base. The pieces may be trimmed
        /// or extended in place through setInterval, and the return value is an extra curve the
        /// caller must insert between them, or null when none is needed. commonEndPoint is the
        /// corner on the base curve, not on either offset.
        /// </summary>
        private static RegionCurve getOffsetGapSegment(RegionPoint2D commonEndPoint, RegionCurve pOffsetSegment1,
                        RegionCurve pOffsetSegment2, double offsetDistance, ExtType extType)
        {
            RegionInterval interval1 = new RegionInterval();
            RegionInterval interval2 = new RegionInterval();
            pOffsetSegment1.getInterval(ref interval1);
            pOffsetSegment2.getInterval(ref interval2);
            CommonArray<RegionVector2D> derivs = new CommonArray<RegionVector2D>();
            // evalPoint with one derivative fills derivs, and derivs[0] is the first derivative,
            // used as segment 1's end tangent.
            RegionPoint2D segment1EndPt = pOffsetSegment1.evalPoint(interval1.upperBound(), 1, ref derivs);

            RegionVector2D segment1EndDir = derivs[0];
            // derivs is reused, so from here derivs[0] is segment 2's start tangent.
            RegionPoint2D segment2StartPt = pOffsetSegment2.evalPoint(interval2.lowerBound(), 1, ref derivs);
            // If segment 1 ends where segment 2 starts and their tangents point the same way, the
            // pieces already join smoothly and no join curve is made.
            if (segment1EndPt.isEqualTo(segment2StartPt) && segment1EndDir.isCodirectionalTo(derivs[0]))
            {
                return null;
            }

            // segment1EndDir is turned into a normal here. From this point on it is not a tangent,
            // until it is reassigned in the chamfer and fillet branches.
            segment1EndDir = segment1EndDir.perpVector();
            int numIntPoints;
            double param1 = 0.0;
            double param2 = 0.0;
            // If segment 2 starts heading the same way segment 1 ends, the normal is perpendicular
            // to that tangent, the dot is 0, and the product below is not positive, so a gap join
            // is built.
            double intersectsNormalDot = segment1EndDir.dotProduct(derivs[0]);
            RegionCurve joinCurve = null;
            // The join is chosen by the sign of the offset times the dot product of segment 1's
            // end normal and segment 2's start tangent. A positive product means the offsets
            // overlap at the corner, so both are trimmed back to an intersection. Otherwise a gap
            // opens and is closed by a chamfer, an extension or a fillet.
            if ((offsetDistance * intersectsNormalDot) > 0.0)
            {
                // Crossings are sought between the bounded pieces as they are, without extending
                // them.
                RegionCurveCurveInt commonTangentInt = new RegionCurveCurveInt(pOffsetSegment1, pOffsetSegment2);

                numIntPoints = commonTangentInt.numIntPoints();

                // Overlapping offsets that never cross are bridged with a straight segment from
                // segment 1's end to segment 2's start. Neither piece is trimmed.
                if (numIntPoints == 0)
                {
                    return new RegionLineSeg(segment1EndPt, segment2StartPt);
                }

                // With several crossings, the one nearest the base curves' shared corner is used.
                // Farther crossings would cut away valid parts of the offsets.
                if (numIntPoints > 1)
                {
                    double distance;
                    // 1e25 is a starting distance larger than any crossing, so the first crossing
                    // always replaces it.
                    double initialDistance = 1e25;
                    for (int i = 0; i < numIntPoints; i++)
                    {
                        distance = commonTangentInt.intPoint(i).distanceTo(commonEndPoint);

                        if (distance < initialDistance)
                        {
                            commonTangentInt.getIntParams(i, ref param1, ref param2);
                            initialDistance = distance;
                        }
                    }
                }
                else
                {
                    // A single crossing is used directly, with no distance test.
                    commonTangentInt.getIntParams(0, ref param1, ref param2);
                }

                // Both pieces are trimmed to the crossing, so they meet there. joinCurve stays
                // null and nothing is inserted between them.
                interval1.setUpper(param1);
                pOffsetSegment1.setInterval(interval1);
                interval2.setLower(param2);
                pOffsetSegment2.setInterval(interval2);
            }
            else
            {
                // Chamfer and fillet geometry below is measured at |d| from the base corner
                // whatever the sign of the offset.
                double offsetDistanceAbs = Math.Abs(offsetDistance);

                // Chamfer and extend work on copies of the pieces that run without bound past the
                // corner. Segment 1 is extended at its end and segment 2 at its start, so they can
                // meet beyond their real ends.
                if (extType == ExtType.kChamfer || extType == ExtType.kExtend)
                {
                    RegionCurve unboundedSegment1 = getUnboundedCurve(pOffsetSegment1, false);
                    RegionCurve unboundedSegment2 = getUnboundedCurve(pOffsetSegment2, true);

                    // If either extension fails, nothing is trimmed and the fillet branch below
                    // takes over.
                    if (unboundedSegment1 != null && unboundedSegment2 != null)
                    {
                        if (extType == ExtType.kChamfer)
                        {
                            // Fresh tangents are needed because segment1EndDir was turned into a
                            // normal above.
                            pOffsetSegment1.evalPoint(interval1.upperBound(), 1, ref derivs);
                            segment1EndDir = derivs[0];
                            pOffsetSegment2.evalPoint(interval2.lowerBound(), 1, ref derivs);
                            // Segment 2's tangent is negated, so both vectors point along the
                            // pieces away from the corner's inside. End tangent (1,0) with start
                            // tangent (0,1) sums to (1,-1), the side the path bends away from.
                            RegionVector2D segment2StartDir = -derivs[0];
                            RegionVector2D chamferNormal = (segment1EndDir + segment2StartDir) / 2.0;
                            chamferNormal.normalize();
                            // The chamfer line runs along this direction, across the bisector.
                            RegionVector2D chamferDirection = chamferNormal.perpVector();
                            // The chamfer line is perpendicular to the averaged tangents and lies
                            // |d| from the base corner. It reaches 2|d| to each side, 4|d| in
                            // total, which is long enough to cross both extended pieces. For d = 1
                            // at corner (0,0) with a bisector of (0,1), the line runs from (-2,1)
                            // to (2,1).
                            RegionPoint2D chamferCenter = commonEndPoint + (offsetDistanceAbs * chamferNormal);
                            double chamferLength = 2 * offsetDistanceAbs;
                            segment1EndPt = chamferCenter - (chamferLength * chamferDirection);
                            segment2StartPt = chamferCenter + (chamferLength * chamferDirection);
                            RegionLineSeg ChamferSeg = new RegionLineSeg(segment1EndPt, segment2StartPt);
                            RegionCurveCurveInt unboundInt1 = new RegionCurveCurveInt(unboundedSegment1, ChamferSeg);
                            RegionCurveCurveInt unboundInt2 = new RegionCurveCurveInt(unboundedSegment2, ChamferSeg);
                            // If either extended piece misses the chamfer line, the code falls
                            // back to a fillet.
                            if (unboundInt1.numIntPoints() != 0 && unboundInt2.numIntPoints() != 0)
                            {
                                double param = 0.0;
                                double param3 = 0.0;
                                double param4 = 0.0;
                                // Only the first crossing with the chamfer line is used on each
                                // side. Parameters found on the unbounded copies are applied to
                                // the original pieces, which relies on the copies sharing the
                                // pieces' parameters.
                                unboundInt1.getIntParams(0, ref param, ref param4);
                                unboundInt2.getIntParams(0, ref param3, ref param4);
                                interval1.setUpper(param);
                                // Segment 1 is cut or extended to end at its crossing, and segment
                                // 2 to start at its own.
                                pOffsetSegment1.setInterval(interval1);
                                interval2.setLower(param3);
                                pOffsetSegment2.setInterval(interval2);
                                // The inserted chamfer runs between the two crossings, not over
                                // the full 4|d| probe line.
                                joinCurve = new RegionLineSeg(unboundInt1.intPoint(0), unboundInt2.intPoint(0));
                            }
                            else
                            {
                                extType = ExtType.kFillet;
                            }
                        }
                        else
                        {
                            // Extend joins the two extended pieces directly at their crossing. No
                            // join curve is created, and joinCurve stays null.
                            RegionCurveCurveInt unboundInt = new RegionCurveCurveInt(unboundedSegment1, unboundedSegment2);
                            numIntPoints = unboundInt.numIntPoints();
                            if (numIntPoints != 0)
                            {
                                param1 = 0.0;
                                param2 = 0.0;
                                if (numIntPoints > 1)
                                {
                                    double distance;
                                    double initialDistance = 1e25;
                                    for (int i = 0; i < numIntPoints; i++)
                                    {
                                        // As for the overlap case, the crossing nearest the base
                                        // corner wins when there are several.
                                        distance = unboundInt.intPoint(i).distanceTo(commonEndPoint);

                                        if (distance < initialDistance)
                                        {
                                            unboundInt.getIntParams(i, ref param1, ref param2);
                                            initialDistance = distance;
                                        }
                                    }
                                }
                                else
                                {
                                    unboundInt.getIntParams(0, ref param1, ref param2);
                                }
                                RegionInterval tempInterval1 = interval1, tempInterval2 = interval2;
                                // The original bounds are kept so the pieces can be restored if
                                // the extension closes a loop.
                                double savedUpper1 = interval1.upperBound(), savedLower2 = interval2.lowerBound();
                                double curvePeriod = 0.0;
                                // On a periodic curve the crossing may come back as a parameter
                                // before segment 1's current end. Adding one period moves it
                                // forward, so the piece grows instead of being cut short. The same
                                // applies to segment 2, with the period subtracted.
                                if (unboundedSegment1.isPeriodic(ref curvePeriod))
                                {
                                    if (param1 < interval1.upperBound() - interval1.tolerance())
                                {
                                        // For example, an arc piece ending at π/2 whose crossing
                                        // comes back as -π, with period 2π, gets param1 = π.
                                        param1 = param1 + curvePeriod;
                                    }
                                }
                                tempInterval1.setUpper(param1);
                                pOffsetSegment1.setInterval(tempInterval1);

                                if (unboundedSegment2.isPeriodic(ref curvePeriod))
                                {
                                    if (param2 > interval2.lowerBound() + interval2.tolerance())
                                {
                                        param2 = param2 - curvePeriod;
                                }
                                }
                                tempInterval2.setLower(param2);
                                pOffsetSegment2.setInterval(tempInterval2);

                                // If the extension closes a piece into a full loop, both original
                                // intervals are restored and a fillet is used instead.
                                if (pOffsetSegment1.isClosed() || pOffsetSegment2.isClosed())
                                {
                                    // Restoring uses the saved bounds, so both pieces return to
                                    // their extent from before this join.
                                    interval1.setUpper(savedUpper1);
                                    interval2.setLower(savedLower2);
                                    pOffsetSegment1.setInterval(interval1);
                                    pOffsetSegment2.setInterval(interval2);
                                    extType = ExtType.kFillet;
                                }
                            }
                            else
                            {
                                // The extended pieces never cross, so a fillet closes the gap
                                // instead.
                                extType = ExtType.kFillet;
                            }
                        }
                    }
                    else
                    {
                        extType = ExtType.kFillet;
                    }
                    if (unboundedSegment1 != null)
                    {
                        unboundedSegment1 = null;
                    }
                    if (unboundedSegment2 != null)
                    {
                        unboundedSegment2 = null;
                    }
                }
                // Reached directly when kFillet was requested, or after a chamfer or extend
                // failed. The pieces' current intervals give the arc's end points.
                if (extType == ExtType.kFillet)
                {
                    segment1EndPt = pOffsetSegment1.evalPoint(interval1.upperBound(), 1, ref derivs);

                    segment1EndDir = derivs[0];
                    segment1EndDir.normalize();

                    segment2StartPt = pOffsetSegment2.evalPoint(interval2.lowerBound(), 1, ref derivs);
                    // Negated as in the chamfer branch, so the averaged vector points to the outer
                    // side of the corner.
                    RegionVector2D segment2StartDir = -derivs[0];
                    segment2StartDir.normalize();
                    RegionVector2D filletCenterNormal = (segment1EndDir + segment2StartDir) / 2.0;
                    filletCenterNormal.normalize();
                    // The fillet is an arc through three points: segment 1's end, a point |d| from
                    // the base corner along the averaged tangent directions, and segment 2's
                    // start. A degenerate arc, for example when the points are collinear, is
                    // dropped, and the pieces are then joined with no gap curve.
                    joinCurve = new RegionCircArc(segment1EndPt, commonEndPoint + (offsetDistanceAbs * filletCenterNormal), segment2StartPt);
                    RegionEntity.Type degenerateType = Type.kEntity;

                    // Only a degenerate arc is dropped. The result is then null and the caller
                    // inserts nothing.
                    if ((joinCurve != null) && (joinCurve.isDegenerate(ref degenerateType)))
                    {
                        joinCurve = null;
                    }
                }
            }
            return joinCurve;
        }

        /// <summary>
        /// Offsets each sub-curve on its own and links neighbours with getOffsetGapSegment. The
        /// result is null if the sub-curves are not joined end to end.
        /// </summary>
        private RegionCurve offsetCompositeCurve(RegionCurve pCurve)
        {
            // Called on the base composite and, recursively, on composite sub-curves. pCurve must
            // be a RegionCompositeCurve, or InvalidCastException is thrown.
            RegionCompositeCurve pCompositeCurve = pCurve as RegionCompositeCurve;
            if (pCompositeCurve == null)
            {
                throw new InvalidCastException();
            }

            CommonArray<object> pCurveList = new CommonArray<object>();
            CommonArray<object> pOffsetCurveList = new CommonArray<object>();
            pCompositeCurve.getCurveList(ref pCurveList);
            int fromIndex = 0;
            // toIndex is the last sub-curve index. The loops below run from fromIndex to toIndex
            // inclusive.
            int toIndex = pCurveList.size() - 1;
            RegionCompositeCurve pOffsetCompositeCurve = null;
            // A single sub-curve is offset directly and wrapped in a new composite. The result is
            // null if that offset fails.
            if (pCurveList.length() == 1)
            {
                // If there is only one sub-curve, offsetCompositeCurve() may fail.
                // We'll try offsetNonCompositeCurve on its sub-curve.
                RegionCurve offsetCrv = offsetNonCompositeCurve(pCurveList[0] as RegionCurve);
                // A failed offset of the lone sub-curve returns null, which offsetCurve stores as
                // no cache.
                if (offsetCrv != null)
                {
                    pOffsetCurveList.append(offsetCrv);
                    pOffsetCompositeCurve = new RegionCompositeCurve(pOffsetCurveList);
                }
                return pOffsetCompositeCurve;
            }
            // The first pass only checks the sub-curves: line and ray types, and end-to-start
            // contact. Nothing is offset until it finishes.
            RegionCurve pCurve1 = pCurveList[fromIndex] as RegionCurve;
            if (pCurve1 == null)
            {
                throw new NullReferenceException();
            }
            // Unbounded lines and rays have no end points to join, so a composite holding one is
            // rejected.
            if (pCurve1.type() == Type.kLine || pCurve1.type() == Type.kRay)
            {
                // Line and ray don't make sense.
                throw new InvalidOperationException();
            }

            RegionCurve pCurve2 = null;
            RegionPoint2D segment1EndPt = new RegionPoint2D();
            RegionPoint2D segment2StartPt = new RegionPoint2D();
            for (int i = fromIndex + 1; i <= toIndex; i++)
            {
                pCurve2 = pCurveList[i] as RegionCurve;
                if (pCurve2 == null)
                {
                    throw new NullReferenceException();
                }

                if (pCurve2.type() == Type.kLine || pCurve2.type() == Type.kRay)
                {
                    // Line and ray don't make sense.
                    throw new InvalidOperationException();
                }
                // Every sub-curve must start where the previous one ends. Any gap stops the build
                // with a null result.
                pCurve1.hasEndPoint(ref segment1EndPt);
                // Each neighbour pair is compared with the default point tolerance, so the first
                // gap ends the build.
                pCurve2.hasStartPoint(ref segment2StartPt);
                if (!segment1EndPt.isEqualTo(segment2StartPt))
                {
                    // Gap is possible, it makes no sense to handle composite curve.
                    return pOffsetCompositeCurve;
                }
                // pCurve1 advances so the next pair is tested from this sub-curve's end.
                pCurve1 = pCurve2;
            }

            RegionCurve offsetSegment1;
            int curveCount = fromIndex;
            // Leading sub-curves whose offset fails, such as an arc that would collapse, are
            // skipped until one succeeds or the last is reached.
            for (; ; )
            {
                // Composite sub-curves are offset recursively with the same distance and join
                // type.
                pCurve1 = pCurveList[curveCount] as RegionCurve;
                if (pCurve1 == null)
                {
                    throw new NullReferenceException();
                }

                if (pCurve1.type() != Type.kCompositeCurve)
                {
                    offsetSegment1 = offsetNonCompositeCurve(pCurve1);
                }
                else
                {
                    offsetSegment1 = offsetCompositeCurve(pCurve1);
                }

                // The loop stops either at the first successful offset or at the last index,
                // whichever comes first.
                if (curveCount == toIndex || offsetSegment1 != null)
                {
                    break;
                }
                if (offsetSegment1 == null)
                {
                    curveCount++;
                }
            }
            // If only the last sub-curve gives an offset, it alone forms the result. If none does,
            // an exception is thrown.
            if (curveCount == toIndex)
            {
                // Only the last sub-curve is left here. Its offset alone forms the result, and a
                // failure throws.
                if (offsetSegment1 != null)
                {
                    pOffsetCurveList.append(offsetSegment1);
                    pOffsetCompositeCurve = new RegionCompositeCurve(pOffsetCurveList);
                }
                else
                {
                    throw new InvalidOperationException();
                }
                return pOffsetCompositeCurve;
            }
            // The first offset piece is kept so that a closed base curve can be joined back to it
            // after the loop.
            RegionCurve origSegment1 = offsetSegment1;
            pOffsetCurveList.append(offsetSegment1);
            RegionInterval interval1 = new RegionInterval(), interval2 = new RegionInterval();
            if (offsetSegment1 == null)
            {
                throw new InvalidCastException();
            }
            // interval1 holds the current left piece's upper bound for the corner evaluation
            // below.
            offsetSegment1.getInterval(ref interval1);
            RegionCurve offsetSegment2 = null;
            // Create a segment to join the 2 offset curves
            RegionCurve joinCurve = null;
            // Sub-curves are visited in base order, so the result lists pieces in the same order
            // with joins between them.
            for (int i = curveCount + 1; i <= toIndex; i++)
            {
                pCurve2 = pCurveList[i] as RegionCurve;
                if (pCurve2 == null)
                {
                    throw new InvalidOperationException();
                }
                pCurve2.getInterval(ref interval2);
                // Sub-curves with a zero-length interval are skipped. They add no geometry and
                // would give a meaningless corner.
                if (!CommonTol.isZero(interval2.length(), 1e-9))
                {
                    // A zero-length interval, such as [2, 2], is treated as zero under the 1e-9
                    // tolerance and skipped.
                    if (pCurve2.type() != Type.kCompositeCurve)
                    {
                        offsetSegment2 = offsetNonCompositeCurve(pCurve2);
                    }
                    else
                    {
                        offsetSegment2 = offsetCompositeCurve(pCurve2);
                    }
                    // A sub-curve whose offset fails is left out. The next good piece is then
                    // joined to the last good one.
                    if (offsetSegment2 == null)
                    {
                        // A failed sub-curve leaves offsetSegment1, pCurve1 and interval1
                        // unchanged, so the next good piece is joined across the gap.
                        continue;
                    }

                    // The corner passed on is the previous base sub-curve's end point, not a point
                    // on the offset. Fillet and chamfer geometry is measured from it.
                    joinCurve = getOffsetGapSegment(pCurve1.evalPoint(interval1.upperBound()), offsetSegment1, offsetSegment2,
                                    m_OffsetDistance, m_ExtType);

                    // The join goes before offsetSegment2, keeping the list in path order: piece,
                    // join, piece.
                    if (joinCurve != null)
                    {
                        pOffsetCurveList.append(joinCurve);
                    }
                    pOffsetCurveList.append(offsetSegment2);
                    // pCurve1 and interval1 move forward only when a piece is added, so the next
                    // corner is taken from the last sub-curve that was actually used.
                    offsetSegment1 = offsetSegment2;
                    pCurve1 = pCurve2;
                    interval1 = interval2;
                }
            }
            if (pCurve == null)
            {
                throw new NullReferenceException();
            }
            // For a closed base curve, the last offset piece is joined back to the first.
            // getOffsetGapSegment may trim origSegment1, which is already in the list.
            if (pCurve.isClosed())
            {
                // For the closing corner, pCurve1 is the last used sub-curve, whose end should
                // coincide with the base start. origSegment1 may be trimmed in place here.
                joinCurve = getOffsetGapSegment(pCurve1.evalPoint(interval1.upperBound()), offsetSegment1, origSegment1,
                                m_OffsetDistance, m_ExtType);
                if (joinCurve != null)
                {
                    // The closing join is appended at the end of the list, after the last piece,
                    // so it leads back to the first.
                    pOffsetCurveList.append(joinCurve);
                }
            }
            // The composite is built from the collected pieces and joins, and offsetCurve then
            // caches it.
            pOffsetCompositeCurve = new RegionCompositeCurve(pOffsetCurveList);
            return pOffsetCompositeCurve;
        }
    }
}
