/*
 * Models a circular arc in the plane as a center, a radius, a unit reference direction, a
 * clockwise flag and an interval of angles in radians, measured from the reference direction in
 * the arc's own turning sense. Constructors and the set overloads derive these fields from a
 * center and radius, three points, a bulge, explicit angles, or a fillet between two curves, and
 * most of them finish through normalizeIntervalIfRequired. evalPoint, paramOf, isOn and isInBound
 * form the core that the rest builds on. The intersection, overlap, bounding-box, area, splitting
 * and sampling routines all turn points into angles and back through them. orthoBoundBlock caches
 * the whole-arc extents in m_pOrthoExtents, which setInterval clears, and m_Interval is inherited
 * state shared with the base curve.
 */
using System;
using System.Linq;

namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// Parameter t maps to center + radius·(cos t·refDir ± sin t·perp(refDir)), with the sign set
    /// by m_bIsClockWise, so a full circle is any stored interval of length 2π.
    /// </summary>
    internal class RegionCircArc : RegionCurve
    {
        /// <summary>
        /// When true, evalPoint subtracts the perpendicular term and paramOf measures angles about
        /// −Z, so parameters still increase in the direction the arc is traversed.
        /// </summary>
        private bool m_bIsClockWise;
        private RegionPoint2D m_Center = RegionPoint2D.kOrigin();
        /// <summary>
        /// Direction from the center to the point at parameter 0; the members that assign it
        /// normalize the vector they are given.
        /// </summary>
        private RegionVector2D m_RefDir = RegionVector2D.kXAxis();
        /// <summary>
        /// A radius within 1e-9 of zero makes isValid false, and several setters use it as the
        /// degenerate or failure state.
        /// </summary>
        private double m_Radius = 1d;

        /// <summary>
        /// Starts from the field defaults: center at the origin, radius 1, X-axis reference,
        /// counter-clockwise.
        /// </summary>
        public RegionCircArc()
        {
            setInterval();
        }
        public RegionCircArc(RegionCircArc source)
        {
            //---- Copy constructor
            //
            SelfCopyOperator(source);
        }
        public RegionCircArc(RegionPoint2D center, double radius)
        {
            set(center, radius);
            setInterval();
        }


        /// <summary>
        /// error starts as eOk and changes only if set reports a failure; on failure radius and
        /// interval are zeroed, so isValid then reports false.
        /// </summary>
        public RegionCircArc(RegionPoint2D startPoint, RegionPoint2D pointOnArc, RegionPoint2D endPoint)
        {
            var error = IRegionBuilder.ErrorCode.eOk;
            set(startPoint, pointOnArc, endPoint, ref error);
            if (error != IRegionBuilder.ErrorCode.eOk)
            {
                m_Radius = 0.0;
                m_Interval.set(0.0, 0.0);
            }
        }
        public RegionCircArc(RegionPoint2D center, double radius, double startAngle, double endAngle, RegionVector2D refVec = null, bool bIsClockWise = false)
        {
            // A null reference vector means angles are measured from the X axis.
            if (refVec == null)
            {
                refVec = RegionVector2D.kXAxis();
            }
            set(center, radius, startAngle, endAngle, refVec, bIsClockWise);
        }

        /// <summary>
        /// bBulgeFlag selects how bulge is read; see the matching set overload for both formulas.
        /// </summary>
        public RegionCircArc(RegionPoint2D startPoint, RegionPoint2D endPoint, double bulge, bool bBulgeFlag = true)
        {
            set(startPoint, endPoint, bulge, bBulgeFlag);
        }

        //--------------- Public methods ----------------

        public void SelfCopyOperator(RegionCircArc source)
        {
            // Self-assignment is skipped; otherwise center, reference direction and interval are
            // rebuilt as new objects from the source's values, and the reference direction is
            // normalized again on the way in.
            if ((object)this != source)
            {
                base.SelfCopyOperator(source);

                m_Center = new RegionPoint2D(source.center());
                m_RefDir = new RegionVector2D(source.refVec().normal());
                m_Radius = source.radius();
                m_Interval = new RegionInterval(source.m_Interval);
                // Normalization does not depend on the clockwise flag, so copying that flag
                // afterwards gives the same result.
                normalizeIntervalIfRequired();
                m_bIsClockWise = source.m_bIsClockWise;
            }
        }

        /// <summary>
        /// Same as SelfCopyOperator but returns this so calls can be chained.
        /// </summary>
        public RegionCircArc CopyOperator(RegionCircArc source)
        {
            SelfCopyOperator(source);
            return this;
        }


        /// <summary>
        /// Returns true if this curve is of the given type or derived from it.  Derived
        /// classes must override this function to test for their type and call the
        /// base class function.
        /// </summary>
        /// <param name="entityType"></param>
        /// <returns></returns>
        public override bool isKindOf(RegionEntity.Type entityType)
        {
            return (entityType == RegionEntity.Type.kCircArc) || base.isKindOf(entityType);
        }

        /// <summary>
        /// Return the GeEntity type.
        /// </summary>
        /// <returns></returns>
        public override RegionEntity.Type type()
        {
            return RegionEntity.Type.kCircArc;
        }

        public override void CopyFrom(RegionEntity pEntity)
        {
            // Only another arc can be copied in; anything else raises InvalidCastException instead
            // of being partly copied.
            if (!(pEntity is RegionCircArc wantType))
            {
                throw new System.InvalidCastException();
            }
            SelfCopyOperator(wantType);

        }

        public override RegionEntity Copy()
        {
            return new RegionCircArc(this);
        }

        public override bool extend(double disToStart, double disFromEnd, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            // A closed arc cannot grow, so false is returned for it, and also when neither
            // distance is positive; the interval is rewritten only when at least one end moves.
            if (!isClosed())
            {
                if (disToStart > 0 || disFromEnd > 0)
                {
                    double newLowParam = m_Interval.lowerBound(), newHighParam = m_Interval.upperBound();
                    if (disToStart > 0.0)
                    {
                        // paramAtLength turns a distance into an angle as distance / radius;
                        // searching backward from the start lowers the low bound. Example: radius
                        // 2 and disToStart 1 move the start angle back by 0.5 rad.
                        newLowParam = paramAtLength(m_Interval.lowerBound(), disToStart, false, tol.equalPoint());
                    }
                    if (disFromEnd > 0.0)
                    {
                        newHighParam = paramAtLength(m_Interval.upperBound(), disFromEnd, true, tol.equalPoint());
                    }
                    // If the extension would cover more than a full turn, the arc becomes the full
                    // circle [0, 2π] instead of overlapping itself.
                    if (newHighParam - newLowParam > (2 * RegionUtil.kPI))
                    {
                        newLowParam = 0.0;
                        newHighParam = 2 * RegionUtil.kPI;
                    }
                    m_Interval.set(newLowParam, newHighParam);
                    return true;
                }
            }
            return false;
        }
        public override bool setInterval(RegionInterval interval)
        {
            if (m_Interval == interval)
            {
                return true;
            }
            // Requires a span longer than the interval's own tolerance, so a reversed or empty
            // range trips the assertion.
            RegionUtil.miniAssert(interval.upperBound() > interval.lowerBound() + interval.tolerance());
            m_Interval = new RegionInterval(interval);
            // Clearing the cache makes the next whole-arc orthoBoundBlock call recompute extents
            // for the new range.
            m_pOrthoExtents = null;

            // The copied interval is shifted by whole turns so its start lies near [0, 2π).
            normalizeIntervalIfRequired();
            return true;
        }
        
        
        /// <summary>
        /// Returns the natural (maximum) parameter range.
        /// </summary>
        /// <param name="interval"></param>
        public override void getNaturalDomain(ref RegionInterval interval)
        {
            // The natural domain is one full turn regardless of the arc's own interval.
            interval.set(0.0, 2 * RegionUtil.kPI);
        }

        public override bool getSelfIntersections(ref CommonArray<double> paramArray, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            // Only an interval longer than a full turn overlaps itself. The overlap runs from low
            // to high − 2π on the first lap and from low + 2π to high on the second, appended as
            // two pairs. Example: [0, 2.5π] yields 0, 0.5π, 2π, 2.5π.
            if (m_Interval.length() > (2.0 * RegionUtil.kPI + tol.equalReal()))
            {
                paramArray.append(m_Interval.lowerBound());
                paramArray.append(m_Interval.upperBound() - RegionUtil.kPI * 2);

                paramArray.append(m_Interval.lowerBound() + RegionUtil.kPI * 2);
                paramArray.append(m_Interval.upperBound());
                return true;
            }
            return false;
        }

        public override void reverseParam()
        {
            // The point at parameter t before the change equals the point at 2π − t after it,
            // because cos is even and the sine term changes sign with the direction. The geometry
            // therefore stays the same and only the traversal runs backward. Example: [0.5, 1.5]
            // becomes [2π − 1.5, 2π − 0.5].
            m_Interval.set(2.0 * RegionUtil.kPI - m_Interval.upperBound(), 2.0 * RegionUtil.kPI - m_Interval.lowerBound());
            m_bIsClockWise = !m_bIsClockWise;
        }

        public override bool isEqualTo(RegionEntity entity, CommonTol tol = null)
        {
            if ((object)entity == this)
            {
                return true;
            }
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            // Different entity types are unequal; the cast below can then only fail for an entity
            // that reports kCircArc without being an arc.
            if (type() != entity.type())
            {
                return false;
            }
            if (!(entity is RegionCircArc pCircArc))
            {
                throw new System.InvalidCastException();
            }
            // Needs the same turning sense, radius, center and parallel reference directions, plus
            // equal stored bounds. Bounds are compared as stored angles, so two arcs covering the
            // same points with reference directions that are not parallel give false.
            return (m_bIsClockWise == pCircArc.m_bIsClockWise
                && CommonTol.EqualDouble(pCircArc.m_Radius, m_Radius, tol.equalReal())
                && pCircArc.m_Center.isEqualTo(m_Center, tol)
                && pCircArc.m_RefDir.isParallelTo(m_RefDir, tol)
                && CommonTol.EqualDouble(m_Interval.lowerBound(), pCircArc.m_Interval.lowerBound(), tol.equalReal())
                && CommonTol.EqualDouble(m_Interval.upperBound(), pCircArc.m_Interval.upperBound(), tol.equalReal()));
        }

        public override void transformBy(RegionMatrix2D matrix)
        {
            var startPt = startPoint();
            var endPt = endPoint();
            // The angular span is captured before any field changes, because the arc is rebuilt
            // from it afterwards.
            var AngSpan = endAng() - startAng();
            startPt.transformBy(matrix);
            endPt.transformBy(matrix);
            m_Center.transformBy(matrix);
            double Scale = 0d;
            double get_rotate = 0d;
            bool isUni = true;
            var stretch = new RegionVector2D();
            // isConformal fills rotation, scale, isUni and stretch; only isUni is read below.
            matrix.isConformal(ref get_rotate, ref Scale, ref isUni, ref stretch);

            // A pure translation only moves the center, leaving radius, reference direction and
            // interval as they were.
            if (!matrix.isTranslation())   //--- If matrix isn't pure translation
            {
                RegionVector2D ptDif;
                ptDif = startPt - m_Center;
                // Radius and reference direction come from the transformed start point, so
                // parameter 0 lands on it and scaling is carried through the radius.
                m_Radius = ptDif.length();
                var vplus = new RegionVector2D(startPt - m_Center);
                _ = new RegionVector2D(endPt - m_Center);
                m_RefDir = vplus;
                m_RefDir.normalize();

                var start = 0d;
                var end = start + AngSpan;
                // With isUni true, the span is set negated and then complemented. Example: span 1
                // gives [0, 2π − 1] after normalization, and complementing flips the turning sense
                // and sets (2π, 1), which normalizes back to [0, 1]. The net result is [0, span]
                // in the opposite sense.
                if (isUni)
                {
                    setAngles(start, end * -1d);
                    setToComplement();
                    return;
                }
                else
                {
                    // Otherwise the arc keeps its turning sense and spans [0, span] from the new
                    // start.
                    setAngles(start, end);
                }
            }
        }

        public bool intersectWith(RegionLinearEnt linearCurve, ref int intNum, ref RegionPoint2D point1, ref RegionPoint2D point2, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            var ptNearest = new RegionPoint2D(0.0, 0.0);
            // For linear entities other than kLine, the foot of the perpendicular from the center
            // is taken on the infinite carrier line, so it exists even outside the entity's
            // extent. The entity's own bounds are applied later through linearCurve.isOn.
            if (linearCurve.type() != RegionEntity.Type.kLine)
            {
                var pt = linearCurve.pointOnLine();
                var vec = linearCurve.direction();
                RegionLine line = new RegionLine(pt, vec);
                ptNearest = line.closestPointTo(m_Center, tol);
            }
            else
            {

                ptNearest = linearCurve.closestPointTo(m_Center, tol);
            }
            double pyDist = ptNearest.distanceTo(m_Center);

            // Distance equal to the radius within equalPoint means tangency: the single touch
            // point is the foot itself, reported only if it lies on both this arc's range and the
            // linear entity.
            if (CommonTol.EqualDouble(pyDist, m_Radius, tol.equalPoint()))
            {
                if (isOn(ptNearest, tol) && linearCurve.isOn(ptNearest, tol))
                {
                    point1 = ptNearest;
                    intNum = 1;
                }
                else
                {
                    intNum = 0;
                }
            }
            else if (pyDist < m_Radius)
            {
                // intNum starts at 2 and drops once for each rejected candidate; point1 always
                // receives the first accepted candidate, and point2 is filled only when both are
                // kept.
                intNum = 2;
                if (CommonTol.isZero(pyDist, tol.equalReal()))      //If center is on the linearCurve
                {
                    // With the center on the line, the foot is the center itself, and the two
                    // candidates lie radius·direction away on either side.
                    var simPlers = m_Radius * linearCurve.direction();
                    point1 = m_Center + simPlers;
                    if (!isOn(point1, tol) || !linearCurve.isOn(point1, tol))
                    {
                        // The + candidate failed, so the − candidate is moved into point1, keeping
                        // any single hit in point1.
                        intNum--;
                        point1 = m_Center - simPlers;
                        if (!isOn(point1, tol) || !linearCurve.isOn(point1, tol))
                        {
                            intNum = 0;
                        }
                    }
                    else
                    {
                        point2 = m_Center - simPlers;
                        if (!isOn(point2, tol) || !linearCurve.isOn(point2, tol))
                        {
                            intNum--;
                        }
                    }
                }
                else
                {
                    // Candidates lie ±sqrt(r² − d²) along the line direction from the foot.
                    // Example: r 5 and d 3 give offsets of ±4.
                    double tmp = Math.Sqrt(m_Radius * m_Radius - pyDist * pyDist);
                    point1 = ptNearest + tmp * linearCurve.direction();
                    if (!isOn(point1, tol) || !linearCurve.isOn(point1, tol))
                    {
                        intNum--;
                        point1 = ptNearest - tmp * linearCurve.direction();
                        if (!isOn(point1, tol) || !linearCurve.isOn(point1, tol))
                        {
                            intNum = 0;
                        }
                    }
                    else
                    {
                        point2 = ptNearest - tmp * linearCurve.direction();
                        if (!isOn(point2, tol) || !linearCurve.isOn(point2, tol))
                        {
                            intNum--;
                        }
                    }
                }
            }
            else
            {
                intNum = 0;
            }
            return intNum > 0;
        }
        public bool intersectWith(RegionCircArc arc, ref int intNum, ref RegionPoint2D point1, ref RegionPoint2D point2, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            var paraThis = new CommonArray<double>();
            var paraOther = new CommonArray<double>();
            if (intersectWith(arc, ref paraThis, ref paraOther, tol))
            {
                // Points are evaluated on this arc from its parameters; point2 is written only
                // when exactly two intersections were found.
                intNum = paraThis.length();
                point1 = evalPoint(paraThis[0]);
                if (intNum == 2)
                {
                    point2 = evalPoint(paraThis[1]);
                }
            }
            else
            {
                intNum = 0;
            }
            return intNum > 0;
        }
        //********** Non Public methods ***********
        bool intersectWith(RegionCircArc pCircArcImpl, ref CommonArray<double> onThisCurve, ref CommonArray<double> onOtherCurve, CommonTol tol)
        {
            // Classifies the pair by center distance d against r1 + r2 and r1 − r2, then appends
            // matching parameter pairs to onThisCurve and onOtherCurve. The result is true when at
            // least one pair was appended.
            if (pCircArcImpl == null)
            {
                throw new System.NullReferenceException();
            }
            double pyDist = m_Center.distanceTo(pCircArcImpl.center());
            double pyCurDist = m_Radius + pCircArcImpl.radius();
            double pyDifDist = m_Radius - pCircArcImpl.radius();
            double param1 = 0.0, param2 = 0.0;
            // External tangency uses a fixed 1e-6 rather than tol. The touch point lies r1 along
            // the unit center-to-center direction. Example: centers (0,0) and (3,0) with radii 1
            // and 2 touch at (1,0).
            if (CommonTol.EqualDouble(pyDist, pyCurDist, 1e-6)) //--- Externally tangent
            {
                RegionVector2D normal = pCircArcImpl.center() - m_Center;
                normal.normalize();
                RegionPoint2D tangentPoint = m_Center + m_Radius * normal;
                // isOn also returns each arc's parameter for the touch point; a parameter equal to
                // 2π is stored as 0 so the same point gets one value, and every branch below
                // repeats that mapping.
                if (isOn(tangentPoint, ref param1) && pCircArcImpl.isOn(tangentPoint, ref param2))
                {
                    // convert the 2PI to 0.0
                    if (CommonTol.EqualDouble(param1, 2.0 * Math.PI, m_Interval.tolerance()))
                    {
                        param1 = 0.0;
                    }
                    if (CommonTol.EqualDouble(param2, 2.0 * Math.PI, m_Interval.tolerance()))
                    {
                        param2 = 0.0;
                    }
                    onThisCurve.append(param1);
                    onOtherCurve.append(param2);
                    return true;
                }
            }
            else if (CommonTol.isZero(pyDist, 1e-6) && CommonTol.EqualDouble(m_Radius, pCircArcImpl.radius(), 1e-6)) //--- 2 ArcCurves are equal, we are considering only degeneracy
            {
                // Coincident circles: if any end point of either arc lies on the other arc without
                // being one of its end points, the arcs overlap along a stretch rather than at
                // points, so false is returned.
                RegionPoint2D ptTmp = startPoint(), ptTmp2 = endPoint();
                RegionPoint2D ccpStart = pCircArcImpl.startPoint(), ccpEnd = pCircArcImpl.endPoint();
                double param = 0.0;
                if ((isOn(ccpStart, ref param) && !ccpStart.isEqualTo(ptTmp) && !ccpStart.isEqualTo(ptTmp2)) ||
                    (isOn(ccpEnd, ref param) && !ccpEnd.isEqualTo(ptTmp) && !ccpEnd.isEqualTo(ptTmp2)) ||
                    (pCircArcImpl.isOn(ptTmp, ref param) && !ptTmp.isEqualTo(ccpStart) && !ptTmp.isEqualTo(ccpEnd)) ||
                    (pCircArcImpl.isOn(ptTmp2, ref param) && !ptTmp2.isEqualTo(ccpStart) && !ptTmp2.isEqualTo(ccpEnd)))
                {
                    return false;
                }
                var bIntersect = false;
                // Only end points shared by both arcs count as intersections here, and their
                // parameters come from paramOf on each arc.
                if (ptTmp.isEqualTo(ccpStart) || ptTmp.isEqualTo(ccpEnd))   // 2 end point of this curve intersect the other curve
                {
                    param1 = paramOf(ptTmp, tol);
                    param2 = pCircArcImpl.paramOf(ptTmp, tol);
                    bIntersect = true;
                }
                if (ptTmp2.isEqualTo(ccpStart) || ptTmp2.isEqualTo(ccpEnd)) // 2 end point of this curve intersect the other curve
                {
                    param1 = paramOf(ptTmp2, tol);
                    param2 = pCircArcImpl.paramOf(ptTmp2, tol);
                    bIntersect = true;
                }
                if (bIntersect)
                {
                    // convert the 2PI to 0.0
                    if (CommonTol.EqualDouble(param1, 2.0 * Math.PI, m_Interval.tolerance()))
                    {
                        param1 = 0.0;
                    }
                    if (CommonTol.EqualDouble(param2, 2.0 * Math.PI, m_Interval.tolerance()))
                    {
                        param2 = 0.0;
                    }

                    onThisCurve.append(param1);
                    onOtherCurve.append(param2);
                }
            }
            else if (pyDist < pyCurDist) //--- Externally secant or internally tangent
            {
                // Internal tangency means d equals |r1 − r2| within tol.equalReal().
                if (CommonTol.EqualDouble(pyDist, Math.Abs(pyDifDist), tol.equalReal()))       // internally tangent
                {
                    RegionCircArc pArcAbove = null, pArcUnder = null;

                    // Same circle within tolerance: matching end points are recorded as angle
                    // pairs. When both ends matched and this arc's midpoint also lies on the other
                    // arc, the arcs overlap rather than touch, so the result is cleared.
                    if (CommonTol.isZero(pyDifDist, tol.equalReal()))   // 2 circle are same
                    {
                        RegionPoint2D ptStartThis, ptEndThis;
                        RegionPoint2D ptStartOther, ptEndOther;
                        ptStartThis = startPoint();
                        ptEndThis = endPoint();
                        ptStartOther = pCircArcImpl.startPoint();
                        ptEndOther = pCircArcImpl.endPoint();
                        if (ptStartThis.isEqualTo(ptStartOther, tol))
                        {
                            onThisCurve.append(startAng());
                            onOtherCurve.append(pCircArcImpl.startAng());
                        }
                        else if (ptStartThis.isEqualTo(ptEndOther, tol))
                        {
                            onThisCurve.append(startAng());
                            onOtherCurve.append(pCircArcImpl.endAng());
                        }
                        if (ptEndThis.isEqualTo(ptStartOther, tol))
                        {
                            onThisCurve.append(endAng());
                            onOtherCurve.append(pCircArcImpl.startAng());
                        }
                        else if (ptEndThis.isEqualTo(ptEndOther, tol))
                        {
                            onThisCurve.append(endAng());
                            onOtherCurve.append(pCircArcImpl.endAng());
                        }
                        // Test if the two arcs are tangent but not overlapping
                        RegionPoint2D ptMid = evalPoint(m_Interval.lowerBound() + m_Interval.length() * 0.5);
                        double param = 0;
                        if (onThisCurve.size() == 2 && pCircArcImpl.isOn(ptMid, ref param, tol))
                        {
                            onThisCurve.clear();
                            onOtherCurve.clear();
                        }
                        return onThisCurve.length() > 0;
                    }
                    else if (pyDifDist > 0)                       //--- pyDifDist > 0 ==> pCircArcImpl is internal to CircArc
                    {
                        // The larger circle is 'above' and the smaller 'under'. The touch point
                        // lies on the smaller circle, in the direction away from the larger
                        // center. Example: big center (0,0) r 3 and small center (1,0) r 2 touch
                        // at (3,0).
                        pArcAbove = this;
                        pArcUnder = pCircArcImpl;
                    }
                    else
                    {
                        pArcAbove = pCircArcImpl;
                        pArcUnder = this;
                    }

                    var normal = pArcUnder.center() - pArcAbove.center();
                    double param1_t = 0.0, param2_t = 0.0;
                    normal.normalize();

                    RegionPoint2D ptTangent = pArcUnder.center() + pArcUnder.radius() * normal;

                    if (pArcAbove.isOn(ptTangent, ref param1_t) && pArcUnder.isOn(ptTangent, ref param2_t))
                    {
                        // convert the 2PI to 0.0
                        if (CommonTol.EqualDouble(param1_t, 2.0 * Math.PI, m_Interval.tolerance()))
                        {
                            param1_t = 0.0;
                        }
                        if (CommonTol.EqualDouble(param2_t, 2.0 * Math.PI, m_Interval.tolerance()))
                        {
                            param2_t = 0.0;
                        }
                        // param1_t belongs to the 'above' arc, so the pair is swapped back when
                        // this arc is the smaller one.
                        if (pyDifDist > 0.0)
                        {
                            onThisCurve.append(param1_t);
                            onOtherCurve.append(param2_t);
                        }
                        else
                        {
                            onThisCurve.append(param2_t);
                            onOtherCurve.append(param1_t);
                        }
                        return true;
                    }
                }
                else if (Math.Abs(pyDifDist) > pyDist + tol.equalReal())
                {
                    // One circle lies wholly inside the other without touching, so there are no
                    // intersections.
                    return false;
                }
                else //--- Check for two intersection points
                {
                    // The law of cosines gives the angle alpha at this center between the center
                    // line and each intersection. The points sit absPT along that line and ±ordPT
                    // across it. Example: r1 5, r2 5 and d 6 give cos alpha 0.6, absPT 3 and ordPT
                    // 4.
                    double alpha = RegionUtil.icrbArcCos((m_Radius * m_Radius + pyDist * pyDist - pCircArcImpl.radius() * pCircArcImpl.radius()) / (2.0 * m_Radius * pyDist));
                    double ordPT = m_Radius * Math.Sin(alpha);
                    double absPT = m_Radius * Math.Cos(alpha);
                    RegionVector2D ptDif = pCircArcImpl.center() - m_Center;
                    double param1_t = 0.0, param2_t = 0.0;
                    ptDif.normalize();


                    var intPT = m_Center + absPT * ptDif;
                    RegionVector2D CirToDif = ptDif.perpVector();    //--- rotate 90 degrees
                    RegionPoint2D intPT1 = intPT + ordPT * CirToDif;
                    RegionPoint2D intPT2 = intPT - ordPT * CirToDif;

                    // Each candidate is kept only if it falls inside both arcs' angle ranges, so
                    // 0, 1 or 2 pairs can result.
                    if (isOn(intPT1, ref param1_t) && pCircArcImpl.isOn(intPT1, ref param2_t))
                    {
                        // convert the 2PI to 0.0
                        if (CommonTol.EqualDouble(param1_t, 2.0 * Math.PI, m_Interval.tolerance()))
                        {
                            param1_t = 0.0;
                        }
                        if (CommonTol.EqualDouble(param2_t, 2.0 * Math.PI, m_Interval.tolerance()))
                        {
                            param2_t = 0.0;
                        }
                        onThisCurve.append(param1_t);
                        onOtherCurve.append(param2_t);
                    }
                    if (isOn(intPT2, ref param1_t) && pCircArcImpl.isOn(intPT2, ref param2_t))
                    {
                        // convert the 2PI to 0.0
                        if (CommonTol.EqualDouble(param1_t, 2.0 * Math.PI, m_Interval.tolerance()))
                        {
                            param1_t = 0.0;
                        }
                        if (CommonTol.EqualDouble(param2_t, 2.0 * Math.PI, m_Interval.tolerance()))
                        {
                            param2_t = 0.0;
                        }
                        onThisCurve.append(param1_t);
                        onOtherCurve.append(param2_t);
                    }
                }
            }
            return onThisCurve.length() > 0;
        }


        public override bool isOverlapWith(RegionCurve curve, ref RegionInterval overlapDomain1, ref RegionInterval overlapDomain2, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            RegionBoundBlock thisBox = orthoBoundBlock();
            RegionBoundBlock curveBox = curve.orthoBoundBlock();
            // Disjoint bounding boxes rule out any overlap before the geometric tests.
            if (thisBox.isDisjoint(curveBox, tol))
            {
                return false;
            }
            if (type() == curve.type())
            {
                var pCircArcImpl = curve as RegionCircArc;
                if (pCircArcImpl == null)
                {
                    throw new System.NullReferenceException();
                }
                // Only arcs on the same circle can overlap; the radius is compared with
                // tol.equalVector().
                if (m_Center.isEqualTo(pCircArcImpl.center(), tol) && CommonTol.EqualDouble(m_Radius, pCircArcImpl.radius(), tol.equalVector()))
                {
                    // Two full circles on the same circle overlap entirely, and the domain outputs
                    // are left untouched.
                    if (isClosed() && pCircArcImpl.isClosed())
                    {
                        return true;
                    }
                    // A full circle covers any arc on it. overlapDomain2 is the other arc's
                    // interval, and overlapDomain1 maps that arc's end points into this circle's
                    // parameters, swapped when the turning senses differ. When the mapped range
                    // wraps, 2π is added to its end. Example: mapped 5.5 and 0.5 give [5.5, 0.5 +
                    // 2π].
                    if (isClosed() && !pCircArcImpl.isClosed())
                    {
                        pCircArcImpl.getInterval(ref overlapDomain2);
                        var ptLower = pCircArcImpl.evalPoint(overlapDomain2.lowerBound());
                        var ptUpper = pCircArcImpl.evalPoint(overlapDomain2.upperBound());
                        var paramL = paramOf(ptLower, tol);
                        var paramU = paramOf(ptUpper, tol);
                        if (isClockWise() != pCircArcImpl.isClockWise())
                        {
                            RegionUtil.SWAP(ref paramL, ref paramU);
                        }
                        if (paramU < paramL)
                        {
                            paramU += RegionUtil.kPI * 2;
                        }
                        overlapDomain1.set(paramL, paramU);
                        return true;
                    }
                    // Mirror of the case above, with this arc open and the other a full circle.
                    if (!isClosed() && pCircArcImpl.isClosed())
                    {
                        getInterval(ref overlapDomain1);
                        var ptLower = evalPoint(overlapDomain1.lowerBound());
                        var ptUpper = evalPoint(overlapDomain1.upperBound());
                        var paramL = pCircArcImpl.paramOf(ptLower, tol);
                        var paramU = pCircArcImpl.paramOf(ptUpper, tol);
                        if (isClockWise() != pCircArcImpl.isClockWise())
                        {
                            RegionUtil.SWAP(ref paramL, ref paramU);
                        }
                        if (paramU < paramL)
                        {
                            paramU += RegionUtil.kPI * 2;
                        }
                        overlapDomain2.set(paramL, paramU);
                        return true;
                    }
                    getInterval(ref overlapDomain1);
                    pCircArcImpl.getInterval(ref overlapDomain2);
                    var ptLower1 = evalPoint(overlapDomain1.lowerBound());
                    var ptUpper1 = evalPoint(overlapDomain1.upperBound());
                    var ptLower2 = pCircArcImpl.evalPoint(overlapDomain2.lowerBound());
                    var ptUpper2 = pCircArcImpl.evalPoint(overlapDomain2.upperBound());
                    // End points coinciding in either order mean the same stretch, and the domains
                    // stay as the full intervals.
                    if ((ptLower1.isEqualTo(ptLower2, tol) && ptUpper1.isEqualTo(ptUpper2, tol)) || (ptLower1.isEqualTo(ptUpper2, tol) && ptUpper1.isEqualTo(ptLower2, tol)))
                    {
                        return true;
                    }

                    // A full-circle copy with this arc's center, reference and sense maps the
                    // other arc's end points into this arc's parameter system, even where they
                    // fall outside this arc's range.
                    RegionCircArc pCircArcTmp = new RegionCircArc(m_Center, m_Radius, 0, 2 * RegionUtil.kPI, m_RefDir, m_bIsClockWise);
                    double param1 = pCircArcTmp.paramOf(ptLower2, tol);
                    double param2 = pCircArcTmp.paramOf(ptUpper2, tol);
                    if (isClockWise() != pCircArcImpl.isClockWise())
                    {
                        RegionUtil.SWAP(ref param1, ref param2);
                    }
                    if (param2 < param1)
                    {
                        param2 += RegionUtil.kPI * 2;
                    }
                    overlapDomain2.set(param1, param2);
                    // The common range is intersected in place into overlapDomain1, and its end
                    // points are then mapped back onto the other arc to give overlapDomain2.
                    if (overlapDomain1.intersectWith(overlapDomain2, ref overlapDomain1))
                    {
                        ptLower1 = evalPoint(overlapDomain1.lowerBound());
                        ptUpper1 = evalPoint(overlapDomain1.upperBound());
                        param1 = pCircArcImpl.paramOf(ptLower1, tol);
                        param2 = pCircArcImpl.paramOf(ptUpper1, tol);
                        if (isClockWise() != pCircArcImpl.isClockWise())
                        {
                            RegionUtil.SWAP(ref param1, ref param2);
                        }
                        if (param2 < param1)
                        {
                            param2 += RegionUtil.kPI * 2;
                        }
                        overlapDomain2.set(param1, param2);
                        return true;
                    }
                    return false;
                }
                return false;
            }
            if (curve.type() == RegionEntity.Type.kCompositeCurve)
            {
                var compCurve = curve as RegionCompositeCurve;
                if (compCurve == null)
                {
                    throw new System.InvalidCastException();
                }
                // Delegates with the domain arguments swapped, so each domain still refers to its
                // own curve.
                return compCurve.isOverlapWith(this, ref overlapDomain2, ref overlapDomain1, tol);
            }

            if (curve.type() == RegionEntity.Type.kNurbCurve)
            {
                return base.isOverlapWith(curve, ref overlapDomain1, ref overlapDomain2, tol);
            }
            return false;
        }
        public override bool isFullOverlapWith(RegionCurve curve, CommonTol tol = null)
        {
            if ((object)this == curve)
            {
                return true;
            }
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            if (curve.type() == RegionEntity.Type.kNurbCurve)
            {
                return base.isFullOverlapWith(curve, tol);
            }
            // Arcs of different closedness can never coincide fully.
            if (type() != curve.type() || (isClosed() != curve.isClosed()))
            {
                return false;
            }
            var pCircArcImpl = curve as RegionCircArc;
            if (pCircArcImpl == null)
            {
                throw new System.InvalidCastException();
            }
            if (!CommonTol.EqualDouble(pCircArcImpl.m_Radius, m_Radius, tol.equalReal()))
            {
                return false;
            }
            if (!pCircArcImpl.m_Center.isEqualTo(m_Center, tol))
            {
                return false;
            }
            if (!isClosed())
            {
                // Midpoints must coincide, which separates an arc from its complement through the
                // same end points. After that, the end points must match in either order.
                RegionPoint2D midPTThis = evalPoint((m_Interval.lowerBound() + m_Interval.upperBound()) / 2.0);
                RegionPoint2D midPTOther = curve.evalPoint((pCircArcImpl.m_Interval.lowerBound() + pCircArcImpl.m_Interval.upperBound()) / 2.0);
                if (!midPTThis.isEqualTo(midPTOther, tol))
                {
                    return false;
                }
                RegionPoint2D ptThisStart = new RegionPoint2D(), ptThisEnd = new RegionPoint2D(), ptOtherStart = new RegionPoint2D(), ptOtherEnd = new RegionPoint2D();
                hasStartPoint(ref ptThisStart);
                hasEndPoint(ref ptThisEnd);
                curve.hasStartPoint(ref ptOtherStart);
                curve.hasEndPoint(ref ptOtherEnd);

                if ((ptThisStart.isEqualTo(ptOtherStart, tol) && ptThisEnd.isEqualTo(ptOtherEnd, tol)) ||
                    (ptThisStart.isEqualTo(ptOtherEnd, tol) && ptThisEnd.isEqualTo(ptOtherStart, tol)))
                {
                    return true;
                }
                return false;
            }
            // Two full circles with the same center and radius coincide.
            return true;
        }
        /// <summary>
        /// check whether the current curve is covered by the another
        /// </summary>
        /// <param name="curve"></param>
        /// <param name="tol"></param>
        /// <returns></returns>
        public override bool isFullyOverlappedBy(RegionCurve curve, CommonTol tol = null)
        {
            // Only arcs or composite curves are considered as covering curves.
            if (!curve.isKindOf(RegionEntity.Type.kCircArc) && curve.type() != RegionEntity.Type.kCompositeCurve)
            {
                return false;
            }
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            // A closed arc is never reported as covered. The other curve's box must contain this
            // arc's box, as a cheap rejection before the geometric checks.
            RegionExtents orthExtsOther = curve.getOrthoExtents();
            RegionExtents orthExtsThis = getOrthoExtents();
            //if bound box is not contained, return directly
            if (isClosed() || !orthExtsOther.contains(orthExtsThis, tol.equalPoint()))
            {
                return false;
            }

            try
            {
                if (curve.isKindOf(RegionEntity.Type.kCircArc))
                {
                    var pCircArcImpl = curve as RegionCircArc;
                    if (pCircArcImpl == null)
                    {
                        throw new System.InvalidCastException();
                    }
                    // Covering needs the same circle, and any full circle on it covers the arc.
                    if (!CommonTol.EqualDouble(m_Radius, pCircArcImpl.m_Radius, tol.equalPoint()) || !m_Center.isEqualTo(pCircArcImpl.m_Center, tol))
                    {
                        return false;
                    }
                    if (curve.isClosed())
                    {
                        return true;
                    }
                    RegionInterval inputIntervals = new RegionInterval();
                    RegionInterval otherInterval = new RegionInterval();
                    getInterval(ref inputIntervals);
                    pCircArcImpl.getInterval(ref otherInterval);
             
                    //check mid-point
                    double midParam = (inputIntervals.lowerBound() + inputIntervals.upperBound()) / 2.0;
                    // The midpoint and both end points of this arc must map into the other arc's
                    // interval. The midpoint rejects the case where the other arc is the
                    // complement through the same end points.
                    double midParamOnOther = pCircArcImpl.paramOf(evalPoint(midParam), tol);
                    if (!otherInterval.contains(midParamOnOther))
                    {
                        return false;
                    }
                    //check end points
                    midParamOnOther = pCircArcImpl.paramOf(startPoint(), tol);
                    if (!otherInterval.contains(midParamOnOther))
                    {
                        return false;
                    }
                    midParamOnOther = pCircArcImpl.paramOf(endPoint(), tol);
                    if (!otherInterval.contains(midParamOnOther))
                    {
                        return false;
                    }
                    return true;
                }

                // For a composite curve, the arc counts as covered when any one member curve fully
                // overlaps it, as tested by isFullOverlapWith.
                var pCompImpl = curve as RegionCompositeCurve;
                if (pCompImpl == null)
                {
                    throw new System.InvalidCastException();
                }
                CommonArray<object> curveList = new CommonArray<object>();
                pCompImpl.getCurveList(ref curveList);
                for (int i = 0; i < curveList.size(); ++i)
                {
                    var pCurve = curveList[i] as RegionCurve;
                    if (pCurve == null)
                    {
                        throw new System.InvalidCastException();
                    }
                    if (isFullOverlapWith(pCurve, tol))
                    {
                        return true;
                    }
                }
                return false;


            }
            catch
            {
                // Any exception from the checks above, including the cast failures, surfaces as
                // InvalidOperationException.
                throw new System.InvalidOperationException();
            }

        }

        /// <summary>
        /// Returns true if the tangent line(s) could be determined.
        /// </summary>
        /// <param name="remotePoint"></param>
        /// <param name="tangentNum"></param>
        /// <param name="point1"></param>
        /// <param name="point2"></param>
        /// <param name="tol"></param>
        /// <returns></returns>
        public bool getTangentPointTo(RegionPoint2D remotePoint, ref int tangentNum, ref RegionPoint2D point1, ref RegionPoint2D point2, CommonTol tol = null)
        {
            // Builds an equivalent ellipse arc with both radii equal to this radius. Its second
            // axis is the perpendicular of refDir, negated for clockwise arcs so the traversal
            // sense matches, and the ellipse then finds the tangent points.
            RegionVector2D vec = m_RefDir.perpVector();
            if (m_bIsClockWise)
            {
                vec = -vec;
            }
            RegionEllipArc elips = new RegionEllipArc(m_Center, m_RefDir, vec, m_Radius, m_Radius);
            return elips.getTangentPointTo(remotePoint, ref tangentNum, ref point1, ref point2, tol);
        }

        //---- Sets the entity from one with the given center and radius.
        //
        public void set(RegionPoint2D center, double radius)
        {
            // The center is copied; the interval comes from the base class's parameterless
            // setInterval.
            m_Center = new RegionPoint2D(center);
            m_Radius = radius;
            setInterval();
        }

        //---- Sets the entity from a circle passing throw
        //  the three given points.
        //
        public void set(RegionPoint2D startPoint, RegionPoint2D pointOnArc, RegionPoint2D endPoint, ref IRegionBuilder.ErrorCode error)
        {
            // Repeated or collinear points cannot define a circle, so each case returns with its
            // own error code and no field changed.
            if (startPoint.isEqualTo(pointOnArc))
            {
                error = IRegionBuilder.ErrorCode.eEqualArg1Arg2;
                return;
            }
            if (endPoint.isEqualTo(pointOnArc))
            {
                error = IRegionBuilder.ErrorCode.eEqualArg2Arg3;
                return;
            }
            if (endPoint.isEqualTo(startPoint))
            {
                error = IRegionBuilder.ErrorCode.eEqualArg1Arg3;
                return;
            }
            if (startPoint.isColinearWith(pointOnArc, endPoint))
            {
                error = IRegionBuilder.ErrorCode.eLinearlyDependentArg1Arg2Arg3;
                return;
            }
            // The center solves the two perpendicular-bisector equations written relative to
            // startPoint; a is twice the cross product of the chords. Example: (1,0), (0,1) and
            // (−1,0) give a = 4, center (0,0) and radius 1.
            double b12 = startPoint.x * startPoint.x + startPoint.y * startPoint.y;
            double c1 = pointOnArc.x * pointOnArc.x + pointOnArc.y * pointOnArc.y - b12;
            double c2 = endPoint.x * endPoint.x + endPoint.y * endPoint.y - b12;
            double a1 = endPoint.x - startPoint.x;
            double b1 = endPoint.y - startPoint.y;
            double a2 = pointOnArc.x - startPoint.x;
            double b2 = pointOnArc.y - startPoint.y;
            double a = (2.0 * (a2 * b1 - a1 * b2));
            if (!CommonTol.isZero(a, 1e-15))
            {
                m_Center.x = (b1 * c1 - b2 * c2) / a;
                m_Center.y = (-1.0) * (a1 * c1 - a2 * c2) / a;
                m_RefDir = startPoint - m_Center;
                m_Radius = m_RefDir.length();
                m_RefDir /= m_RefDir.length();
                // The interval is set to the full turn first, so paramOf's pull into m_Interval
                // works against the whole circle before the real bounds are stored.
                m_Interval.set(0.0, RegionUtil.kPI * 2);
                RegionVector3D vec1 = new RegionVector3D(pointOnArc - startPoint);
                RegionVector3D vec2 = new RegionVector3D(endPoint - startPoint);
                RegionVector3D z_v = vec1.crossProduct(vec2);
                // ccw/cw
                if (z_v.dotProduct(RegionVector3D.kZAxis()) < 0)
                {
                    m_bIsClockWise = true;
                }
                else
                {
                    m_bIsClockWise = false;
                }
                m_Interval.set(paramOf(startPoint), paramOf(endPoint));
                normalizeIntervalIfRequired();
                error = IRegionBuilder.ErrorCode.eOk;
                return;
            }
        }

        public void set(RegionPoint2D startPoint, RegionPoint2D endPoint, double bulge, bool bBulgeFlag = true)
        {
            // Coincident end points give a zero-radius arc at the start point, which isValid
            // reports as invalid.
            if (startPoint.isEqualTo(endPoint, new CommonTol(1e-9, 1e-9, 1e-9)))
            {
                m_Radius = 0.0;
                m_RefDir = RegionVector2D.kXAxis();
                m_Center = new RegionPoint2D(startPoint);
                m_Interval.set(0.0, RegionUtil.kPI);
                return;
            }
            RegionVector2D dif = startPoint - endPoint;
            RegionVector2D inter = dif * 0.5;
            double fabsBulge = Math.Abs(bulge);
            double difLen = dif.length();
            // A near-zero bulge describes a straight segment, and the method returns without
            // changing any field.
            if (fabsBulge < 1e-11)
            {
                return;
            }
            double arcAngle;
            if (!bBulgeFlag)
            {
                // Here bulge is the tangent of a quarter of the included angle, and its sign gives
                // the turning sense. Example: start (1,0), end (−1,0) and bulge 1 give f = (1,0),
                // center (0,0), radius 1, angle π, counter-clockwise.
                arcAngle = 4 * Math.Atan(fabsBulge);
                RegionVector2D f = inter + inter.perpVector() * (0.5 * (1 / bulge - bulge));
                m_Center = startPoint - f;
                m_Radius = f.length();
                m_bIsClockWise = !(bulge >= 0);
            }
            else
            {
                // Here bulge is the sagitta height h over chord c: radius = (c² + 4h²)/(8h) and
                // half-angle = acos((r − h)/r), always counter-clockwise. Example: chord 2 and
                // height 1 give radius 1 and angle π.
                m_Radius = (difLen * difLen + 4 * fabsBulge * fabsBulge) / (8 * fabsBulge);
                arcAngle = 2 * RegionUtil.icrbArcCos((m_Radius - fabsBulge) / m_Radius);
                m_Center = startPoint - dif / 2 + (fabsBulge - m_Radius) * dif.perpVector().normal();
                m_bIsClockWise = false;
            }
            // The interval starts at 0 and refDir points at startPoint, so parameter 0 is the
            // start.
            m_Interval.set(0, arcAngle);
            normalizeIntervalIfRequired();
            m_RefDir = startPoint - m_Center;
            m_RefDir.normalize();

        }

        //---- Sets the entity from one with the given center and radius.  The
        // points are the start and end points of the arc and the vector is the
        // reference vector.
        //
        public void set(RegionPoint2D center, double radius, RegionPoint2D startPoint, RegionPoint2D endPoint, RegionVector2D radVec)
        {
            m_Center = new RegionPoint2D(center);
            m_Radius = radius;
            // refDir points at the start point; radius is taken as given and not checked against
            // the points.
            m_RefDir = (startPoint - m_Center).normal();

            RegionVector3D vec2 = new RegionVector3D(endPoint - startPoint);
            // The sense comes from radVec × (end − start): a negative Z component means clockwise.
            RegionVector3D z_v = new RegionVector3D(radVec).crossProduct(vec2);
            if (z_v.dotProduct(RegionVector3D.kZAxis()) < 0)
            {
                m_bIsClockWise = true;
            }
            else
            {
                m_bIsClockWise = false;
            }

            m_Interval.set(paramOf(startPoint), paramOf(endPoint));
            normalizeIntervalIfRequired();
        }

        public void set(RegionCurve curve1, RegionCurve curve2, double radius, ref double param1, ref double param2, ref bool bSuccess)
        {
            bSuccess = false;

            if (CommonTol.isZero(radius, 1e-9))      //当半径为0的时候，按照相交处理
            {
                RegionCurveCurveInt cuveCurve = new RegionCurveCurveInt(curve1, curve2);
                var intPointCount = cuveCurve.numIntPoints();
                if (intPointCount > 0)
                {
                    // Among all intersections, the one whose parameter pair is nearest to the
                    // incoming param1 and param2, by summed absolute difference, becomes a
                    // zero-radius arc.
                    RegionPoint2D idealPoint = new RegionPoint2D();
                    double lineBtw = 1e25;
                    for (int i = 0; i < intPointCount; i++)
                    {
                        double param11 = 0, param21 = 0;
                        cuveCurve.getIntParams(i, ref param11, ref param21);
                        var tt = Math.Abs(param1 - param11) + Math.Abs(param2 - param21);
                        if (tt < lineBtw)
                        {
                            idealPoint = cuveCurve.intPoint(i);
                            lineBtw = tt;
                        }
                    }
                    set(idealPoint, 0.0, 0.0, RegionUtil.kPI, null);
                    bSuccess = true;
                }
                return;
            }
            CommonArray<RegionVector2D> deriv1 = new CommonArray<RegionVector2D>();
            CommonArray<RegionVector2D> deriv2 = new CommonArray<RegionVector2D>();
            // First derivatives at the seed parameters give each curve's tangent direction there.
            RegionPoint2D point1 = curve1.evalPoint(param1, 1, ref deriv1);
            RegionPoint2D point2 = curve2.evalPoint(param2, 1, ref deriv2);
            RegionVector2D vec1 = deriv1[0];
            RegionVector2D vec2 = deriv2[0];

            double rDist = -1;
            RegionPoint2D intersectPoint = new RegionPoint2D();
            RegionVector2D vec1Prep, vec2Prep, lVec1, lVec2;
            // For non-parallel tangents, the normals through the two seed points meet at
            // intersectPoint. lVec1 and lVec2 point from each seed toward it, fixing which side of
            // each curve the fillet center lies on.
            if (!vec1.isParallelTo(vec2))
            {
                vec1Prep = vec1.perpVector();
                vec2Prep = vec2.perpVector();
                RegionLine line1 = new RegionLine(point1, vec1Prep);
                RegionLine line2 = new RegionLine(point2, vec2Prep);

                if (!line1.intersectWith(line2, ref intersectPoint))
                {
                    return;
                }
                lVec1 = intersectPoint - point1;
                lVec2 = intersectPoint - point2;
            }
            else
            {
                // With parallel tangents the normals do not meet, so each side comes from the
                // closest point on one curve to the other's seed point. Coincident points raise
                // ArgumentException because no side can be chosen, and rDist keeps the gap.
                var closePt1 = new RegionPointOnCurve(curve1);
                var closePt2 = new RegionPointOnCurve(curve2);
                curve1.getClosestPointTo(point2, ref closePt1);
                curve2.getClosestPointTo(point1, ref closePt2);
                lVec1 = point2 - closePt1.point();
                double lDist1 = lVec1.length();
                if (CommonTol.isZero(lDist1, 1e-9))
                {
                    throw new System.ArgumentException();
                }
                lVec1 /= lDist1;
                vec1 = closePt1.deriv(1);
                lVec2 = point1 - closePt2.point();
                double lDist2 = lVec2.length();
                if (CommonTol.isZero(lDist2, 1e-9))
                {
                    throw new System.ArgumentException();
                }
                vec2 = closePt2.deriv(1);
                vec1Prep = vec1.perpVector();
                vec2Prep = vec2.perpVector();
                lVec2 /= lDist2;
                point2 = closePt2.point();
                rDist = lDist2;
            }
            // Each offset is +radius when the side vector lies on the same side as the tangent's
            // perpVector, and −radius otherwise, so both offset curves move toward the fillet
            // center.
            double dPlus1 = (lVec1.dotProduct(vec1.perpVector()) > 0) ? radius : -radius;
            double dPlus2 = (lVec2.dotProduct(vec2.perpVector()) > 0) ? radius : -radius;
            RegionOffsetCurve offsetCurve1 = new RegionOffsetCurve(curve1, dPlus1);
            RegionOffsetCurve offsetCurve2 = new RegionOffsetCurve(curve2, dPlus2);
            // The fillet center is where the two offset curves cross; with several crossings, the
            // one nearest intersectPoint is taken.
            RegionCurveCurveInt curvecurve = new RegionCurveCurveInt(offsetCurve1, offsetCurve2);
            var intNum = curvecurve.numIntPoints();
            if (intNum > 0)
            {
                RegionPoint2D idealPoint = new RegionPoint2D();
                double lineBtw = 1e25;
                for (int i = 0; i < intNum; i++)
                {
                    var pt1 = curvecurve.intPoint(i);
                    rDist = pt1.distanceTo(intersectPoint);        //crossing position to this one
                    if (rDist < lineBtw)
                    {
                        idealPoint = new RegionPoint2D(pt1);
                        lineBtw = rDist;
                    }
                }
                var pointOnC1 = new RegionPointOnCurve(curve1);
                var pointOnC2 = new RegionPointOnCurve(curve2);
                // The tangent points are the feet of the normals from the center onto each curve,
                // and param1 and param2 are overwritten with their parameters.
                if (curve1.getNormalPoint(idealPoint, ref pointOnC1)
                    && curve2.getNormalPoint(idealPoint, ref pointOnC2))
                {
                    var tanPT1 = pointOnC1.point2d();
                    param1 = pointOnC1.parameter();
                    var tanPT2 = pointOnC2.point2d();
                    param2 = pointOnC2.parameter();

                    // A third point lies at radius from the center toward the midpoint of the
                    // tangent points, so the three-point set picks the arc between them that faces
                    // their chord.
                    var vecTmp = (tanPT1 + tanPT2) / 2 - idealPoint;
                    var vecIntTmp = idealPoint + radius * vecTmp.normalize();
                    IRegionBuilder.ErrorCode error = IRegionBuilder.ErrorCode.eOk;

                    set(tanPT1, vecIntTmp, tanPT2, ref error);
                    if (error == IRegionBuilder.ErrorCode.eOk)
                    {
                        bSuccess = true;
                    }
                    else
                    {
                        bSuccess = false;
                    }
                    return;
                }
            }
            else
            {
                // When the offsets do not cross, a fillet exists only for curves exactly 2·radius
                // apart. It is a half circle centered midway between the two points, starting at
                // point1.
                if (rDist < 0)
                {
                    point2 = curve2.closestPointTo(point1);
                    rDist = point2.distanceTo(point1);
                }

                if (CommonTol.EqualDouble(rDist, radius * 2, 1e-9))
                {
                    RegionPoint2D ptCen = (point1 + point2) / 2;
                    RegionVector2D vec = point1 - ptCen;
                    vec.normalize();
                    set(ptCen, radius, 0.0, RegionUtil.kPI, vec);
                    param1 = curve1.paramOf(point1);
                    param2 = curve2.paramOf(point2);
                    bSuccess = true;
                }
            }
        }
        public void set(RegionCurve curve1, RegionCurve curve2, RegionCurve curve3, ref double param1, ref double param2, ref double param3, ref bool bSuccess)
        {
            bSuccess = false;
        }
        //---- Sets the entity from one with the given center and radius and
        // starting and ending angles in radians.
        //
        public void set(RegionPoint2D center, double radius, double startAngle, double endAngle, RegionVector2D refVec = null, bool isClockWise = false)
        {
            if (refVec == null)
            {
                refVec = RegionVector2D.kXAxis();
            }
            m_bIsClockWise = isClockWise;
            m_Center = new RegionPoint2D(center);
            m_Radius = radius;
            m_RefDir = refVec.normal();
            // Angles are stored as given and then normalized. Example: (5π/2, 3π) becomes (π/2,
            // π).
            m_Interval.set(startAngle, endAngle);
            normalizeIntervalIfRequired();
        }

        //---- Sets the center to the given point.
        //
        public void setCenter(RegionPoint2D center)
        {
            m_Center = new RegionPoint2D(center);
        }

        //---- Sets the radius to the given double.
        //
        public void setRadius(double radius)
        {
            // The value is not checked; a radius within 1e-9 of zero makes isValid false.
            m_Radius = radius;
        }

        //---- Sets the start and end angles in radians.
        // THE ANGLES ARE DEFINED WRT TO THE ARC'S POINT OF START
        // (THE VECTOR m_RefDir).
        //
        public void setAngles(double startAngle, double endAngle)
        {
            m_Interval.set(startAngle, endAngle);
            normalizeIntervalIfRequired();
        }

        //---- Sets the reference vector to the given vector.
        //
        public void setRefVec(RegionVector2D vector)
        {
            m_RefDir = vector.normal();
        }

        public void setToComplement()
        {
            // The sense flips and both bounds are mirrored about 2π. Example: counter-clockwise
            // [0, π/2] becomes clockwise [0, 3π/2] after normalization, covering the other three
            // quarters between the same end points.
            if (m_bIsClockWise == true)
            {
                m_bIsClockWise = false;
            }
            else
            {
                m_bIsClockWise = true;
            }
            m_Interval.set(2.0 * RegionUtil.kPI - m_Interval.lowerBound(), 2.0 * RegionUtil.kPI - m_Interval.upperBound());
            normalizeIntervalIfRequired();
        }





        public override bool getNormalPoint(RegionPoint2D point, ref RegionPointOnCurve pointOnCurve, CommonTol tol = null)
        {
            // pointOnCurve must already be bound to a curve, because only its parameter is set
            // here.
            RegionUtil.miniAssert(pointOnCurve.curve() != null);
            // The normal foot lies on the circle along center→point; if it is outside the arc's
            // range, the diametrically opposite point, also normal to the circle, is tried.
            if (!point.isEqualTo(m_Center, tol))
            {
                RegionVector2D vec = point - m_Center;
                vec.normalize();
                RegionPoint2D ptPerp = m_Center + m_Radius * vec;
                double param = paramOf(ptPerp, tol);
                if (isInBound(ref param, tol))
                {
                    pointOnCurve.setParameter(param);
                }
                else
                {
                    // find the opposite point.
                    ptPerp = m_Center - m_Radius * vec;
                    param = paramOf(ptPerp, tol);
                    if (isInBound(ref param, tol))
                    {
                        pointOnCurve.setParameter(param);
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            else
            {
                // Every circle point is a normal foot for the center itself, so the start angle is
                // returned.
                pointOnCurve.setParameter(startAng());
            }
            return true;
        }
        public override bool getTangentPoint(RegionPoint2D point, ref RegionPointOnCurve pointOnCurve, CommonTol tol = null)
        {
            // A point strictly inside the circle has no tangent line to it.
            if (point.distanceTo(center()) < radius())
            {
                return false;
            }
            RegionUtil.miniAssert(pointOnCurve.curve() != null);
            double param = 0;
            if (isOn(point, ref param, tol))
            {
                pointOnCurve.setParameter(param);
                return true;
            }
            else
            {
                RegionVector2D vec = center() - point;
                double distOfP2C = vec.length();
                // a = asin(r/D) is the angle at the outside point between the line to the center
                // and each tangent. The parameter is the center direction rotated by π/2 − a,
                // measured from refDir, with 2π − param tried when the first is out of range.
                // Example: D 2 and r 1 give a π/6.
                double a = RegionUtil.icrbArcSin(radius() / distOfP2C);
                param = vec.rotateBy(RegionUtil.kPI / 2 - a).angleTo(m_RefDir);
                if (isInBound(ref param, tol))
                {
                    pointOnCurve.setParameter(param);
                    return true;
                }
                param = 2 * RegionUtil.kPI - param;
                if (isInBound(ref param, tol))
                {
                    pointOnCurve.setParameter(param);
                    return true;
                }
                return false;
            }

        }
        //---- Returns the parameter of the given point relative to the calling arc.
        //
        public override double paramOf(RegionPoint2D point, CommonTol tol = null)
        {
            // The angle from refDir to the point is measured about +Z for counter-clockwise arcs
            // and about −Z for clockwise ones, matching evalPoint. pullInDomain then shifts it by
            // whole turns toward m_Interval. Example: on [3π/2, 5π/2], a point at π/4 returns
            // 9π/4.
            RegionVector2D vecDif = point - m_Center;
            vecDif.normalize();
            RegionVector3D pointDir = new RegionVector3D(vecDif);
            RegionVector3D refDir = new RegionVector3D(m_RefDir);
            double ang;
            if (m_bIsClockWise)
            {
                ang = refDir.angleTo(pointDir, -RegionVector3D.kZAxis());
            }
            else
            {
                ang = refDir.angleTo(pointDir, RegionVector3D.kZAxis());
            }
            return pullInDomain(ang);

        }
        //---- Returns true if the curve is closed, that is, if
        // the start and end points are equal.
        //
        public override bool isClosed(CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            // Closed means the interval spans a full turn, less tol.equalReal().
            return m_Interval.length() > 2.0 * RegionUtil.kPI - tol.equalReal();
        }
        //---- An arc is never a geometric line.
        //
        public override bool isLinear(ref RegionLine line, CommonTol tol = null)
        {
            return false;
        }
        //---- Returns the bounding box of the curve.
        //


        public override RegionBoundBlock orthoBoundBlock(RegionInterval range)
        {
            // A zero-radius arc's box is just its center.
            if (CommonTol.isZero(m_Radius, 1e-9))
            {
                return new RegionBoundBlock(m_Center, m_Center);
            }
            // Do we have a valid cached Extents and do we want extents for the whole arc
            if (m_pOrthoExtents != null && m_pOrthoExtents.isValid() && range == m_Interval)
            {
                // No need to recompute extents
                return new RegionBoundBlock(m_pOrthoExtents.minPoint(), m_pOrthoExtents.maxPoint());
            }
            bool valid = true;

            RegionInterval interval = new RegionInterval(range);
            // A sub-range of a partial arc is shifted by whole turns toward m_Interval and clipped
            // to it. valid becomes false if nothing remains, and the default-constructed block is
            // then returned.
            if (interval != m_Interval && !CommonTol.EqualDouble(m_Interval.length(), 2 * RegionUtil.kPI, m_Interval.tolerance()))
            {
                interval = pullInDomain(interval, m_Interval);
                valid = interval.intersectWith(m_Interval, ref interval);
            }
            RegionBoundBlock extents = new RegionBoundBlock();
            if (valid)
            {
                var tol = CommonTol.GlobalTol();
                // Any full turn spans the circle's axis-aligned square.
                if (CommonTol.EqualDouble(interval.length(), 2 * RegionUtil.kPI, tol.equalReal()))
                {
                    extents.set(new RegionPoint2D(m_Center.x - m_Radius, m_Center.y - m_Radius),
                        new RegionPoint2D(m_Center.x + m_Radius, m_Center.y + m_Radius));
                }
                else
                {
                    // isInBound will potentially modify m_Interval
                    // so save the current state and restore after modifications
                    RegionInterval saveInterval = new RegionInterval(m_Interval);
                    m_Interval = interval;
                    double dParm = 0;

                    // With the clipped range swapped in, isOn tests the four axis-extreme points.
                    // The box is the hull of both end points and whichever of top, left, bottom
                    // and right the arc passes. Example: a counter-clockwise unit quarter from
                    // (1,0) to (0,1) gives [0,1]×[0,1].
                    extents.extend(evalPoint(interval.upperBound()));
                    RegionPoint2D ptToTest = new RegionPoint2D(m_Center.x, m_Center.y + m_Radius);    //Top point
                    if (isOn(ptToTest, ref dParm))
                    {
                        extents.extend(ptToTest);
                    }
                    ptToTest.set(m_Center.x - m_Radius, m_Center.y);    //Left point
                    if (isOn(ptToTest, ref dParm))
                    {
                        extents.extend(ptToTest);
                    }
                    ptToTest.set(m_Center.x, m_Center.y - m_Radius);    //Bottom point
                    if (isOn(ptToTest, ref dParm))
                    {
                        extents.extend(ptToTest);
                    }
                    ptToTest.set(m_Center.x + m_Radius, m_Center.y);    //Right point
                    if (isOn(ptToTest, ref dParm))
                    {
                        extents.extend(ptToTest);
                    }
                    extents.extend(evalPoint(interval.lowerBound()));
                    // Restore the interval
                    m_Interval = saveInterval;
                }
                // Is extents for the whole arc
                if (range == m_Interval)
                {
                    // Only whole-arc results are cached in m_pOrthoExtents, reusing the existing
                    // object when present.
                    RegionPoint2D min = new RegionPoint2D(), max = new RegionPoint2D();
                    extents.getMinMaxPoints(ref min, ref max);
                    if (m_pOrthoExtents == null)
                    {
                        m_pOrthoExtents = new RegionExtents(min, max);
                    }
                    else
                    {
                        // Cache a new extents object
                        m_pOrthoExtents.set(min, max);
                    }
                }
            }
            return extents;

        }
        //---- Returns true if the given point is on the curve.
        //
        public override bool isOn(RegionPoint2D point, ref double param, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            // Within equalPoint of the circle, the angle from refDir about +Z is mirrored to 2π −
            // angle for clockwise arcs. It is then range-checked with a fixed 5e-6 tolerance,
            // which can also rewrite param into the arc's range.
            if (CommonTol.isZero(point.distanceTo(m_Center) - m_Radius, tol.equalPoint()))
            {
                RegionVector2D difVec = point - m_Center;
                difVec.normalize();
                RegionVector3D pointDir = new RegionVector3D(difVec);
                RegionVector3D refDir = new RegionVector3D(m_RefDir);
                param = refDir.angleTo(pointDir, RegionVector3D.kZAxis());
                if (m_bIsClockWise)
                {
                    param = 2 * RegionUtil.kPI - param;
                }
                return isInBound(ref param, new CommonTol(5e-6, 5e-6, 5e-6));
            }
            return false;
        }


        //---- Returns the period of the curve.
        public override bool isPeriodic(ref double period)
        {
            // Always periodic with period 2π.
            period = RegionUtil.kPI * 2;
            return true;
        }
        //---- Returns the length of the curve betwen the given parameters
        public override double length(double fromParam, double toParam, double tol = 1e-6)
        {
            // For closed arcs a reversed pair is swapped. Whole turns are then removed from
            // toParam until the span is at most 2π, and the length is radius times the span.
            // Example: radius 2 from 0 to 3π gives span π and length 2π.
            if (toParam < fromParam && isClosed())
            {
                RegionUtil.SWAP(ref fromParam, ref toParam);
            }
            double dTemp = Math.Abs(toParam - fromParam);
            while (dTemp > RegionUtil.kPI * 2)
            {
                toParam -= RegionUtil.kPI * 2;
                dTemp = Math.Abs(toParam - fromParam);
            }
            return m_Radius * dTemp;
        }


        /// <summary>
        /// Returns the parameter at the given arc length from datumParam.
        /// </summary>
        /// <param name="datumParam"></param>
        /// <param name="length"></param>
        /// <param name="bPositiveParamDir"></param>
        /// <param name="tol"></param>
        /// <returns></returns>
        public override double paramAtLength(double datumParam, double length, bool bPositiveParamDir = true, double tol = 1e-6)
        {
            if (!isValid())
            {
                // An invalid, zero-radius arc raises NullReferenceException, which also prevents
                // the division by zero below.
                throw new System.NullReferenceException();
            }
            // The angle change is length / radius, added to or subtracted from datumParam without
            // clamping to the interval. Example: radius 4 and length 2 move 0.5 rad.
            double diff = length / m_Radius;
            if (!bPositiveParamDir)
            {
                return datumParam - diff;
            }
            else
            {
                return datumParam += diff;
            }

        }


        //---- Calculates the area under ccw arcs and over cw arcs
        public override bool area(double fromParam, double toParam, ref double value, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            // Only valid arcs with an ordered parameter pair are handled; otherwise false is
            // returned and value is left unchanged.
            if (isValid() && toParam >= fromParam)
            {

                RegionInterval n = normalize(new RegionInterval(fromParam, toParam));

                // Spans within tolerance of zero, a full turn or exactly π take closed forms: 0,
                // πr² and πr²/2.
                if (n.length() <= tol.equalReal())
                {
                    value = 0.0;
                }
                else if (n.length() >= 2.0 * RegionUtil.kPI - tol.equalReal())
                {
                    value = RegionUtil.kPI * m_Radius * m_Radius;
                }
                else
                {
                    double paramSpan = n.length();
                    if (CommonTol.EqualDouble(paramSpan, RegionUtil.kPI, tol.equalReal()))
                    {
                        value = RegionUtil.kPI * m_Radius * m_Radius / 2.0;
                    }
                    else
                    {
                        // The normalized interval is used to cater for clockwise curves by
                        // determining the starting and ending parameters
                        // with respect to the actual curve itself
                        var startPoint = (evalPoint(n.lowerBound())) - m_Center;
                        var endPoint = (evalPoint(n.upperBound())) - m_Center;
                        // The value is the circular segment between chord and arc, r²(θ − sin θ)/2
                        // for the angle θ between the end directions; spans above π use πr² minus
                        // that. Example: r 1 and span π/2 give about 0.285.
                        double angle = startPoint.angleTo(endPoint);
                        value = m_Radius * m_Radius * (angle - Math.Sin(angle)) / 2.0;

                        if (paramSpan > RegionUtil.kPI)
                        {
                            value = RegionUtil.kPI * m_Radius * m_Radius - value;
                        }
                    }
                }
                return true;
            }
            return false;
        }
        //---- Returns the degenerate type of the entity.  kCircArc is
        // returned if the entity is not degenerate.
        //
        public override bool isDegenerate(ref RegionEntity.Type degenerateType, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            // The arc counts as a point only when it is invalid, has zero angular length or zero
            // radius, and its box diagonal is within equalPoint squared. Otherwise kCircArc and
            // false are returned.
            if (!isValid() || CommonTol.isZero(m_Interval.length(), m_Interval.tolerance()) || CommonTol.isZero(m_Radius, tol.equalPoint()))
            {
                if (CommonTol.isZero(orthoBoundBlock().asExtents().diagonalLength(), tol.equalPoint() * tol.equalPoint()))
                {
                    degenerateType = RegionEntity.Type.kPointEnt;
                    return true;
                }
            }
            degenerateType = RegionEntity.Type.kCircArc;
            return false;
        }

        /// <summary>
        /// Returns true and the converted entity if the entity is degenerate (false otherwise)
        /// </summary>
        /// <param name="pConvertedEntity"></param>
        /// <param name="tol"></param>
        /// <returns></returns>
        public override bool isDegenerate(ref RegionEntity pConvertedEntity, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            if (!isValid() || CommonTol.isZero(m_Interval.length(), tol.equalReal()) || CommonTol.isZero(m_Radius, tol.equalReal()))
            {
                // Invalid arcs collapse to their center, and zero-length or zero-radius valid ones
                // to their start point.
                pConvertedEntity = new RegionPosition((!isValid()) ? m_Center : evalPoint(startAng()));
                return true;
            }
            pConvertedEntity = null;
            return false;
        }


        /// <summary>
        /// Splits this entity at the given parameter to form two new entities which are exactly coincident with this entity.
        /// NULL is returned in the pCurve1 if the param parameters is greater than the end angle of this entity.
        /// Similarly, NULL is returned in the pCurve2 if the param parameters is less than the start angle of this entity.
        /// </summary>
        /// <param name="param"></param>
        /// <param name="pCurve1"></param>
        /// <param name="pCurve2"></param>
        public override void getSplitCurves(double param, ref RegionCurve pCurve1, ref RegionCurve pCurve2)
        {
            pCurve1 = pCurve2 = null;

            RegionInterval pInt = new RegionInterval();
            getInterval(ref pInt);
            // Parameters outside the interval leave both outputs null.
            if (pInt.contains(param))
            {
                // Splitting exactly at an end returns a copy on one side and null on the other.
                if (CommonTol.EqualDouble(startAng(), param))
                {
                    pCurve2 =(RegionCurve)Copy();
                    return;
                }
                if (CommonTol.EqualDouble(endAng(), param))
                {
                    pCurve1 = (RegionCurve)Copy();
                    return;
                }
                // Each piece gets its own reference direction pointing at its start, so both start
                // at parameter 0 and span the angle up to the split. Example: an arc on [1, 3]
                // split at 2 gives two arcs on [0, 1].
                double pDeltAng = param - startAng();
                var pVec = startPoint();
                pCurve1 = new RegionCircArc(m_Center, m_Radius, 0.0, pDeltAng, pVec - m_Center, isClockWise());
                pDeltAng = endAng() - param;
                pVec = evalPoint(param);
                pCurve2 = new RegionCircArc(m_Center, m_Radius, 0.0, pDeltAng, pVec - m_Center, isClockWise());
            }

        }

        public override bool explode(ref CommonArray<object> explodedCurves, ref CommonArray<int> newExplodedCurves, RegionInterval pInterval = null)
        {
            // The result is one copy, clipped to pInterval when given, with 1 appended to
            // newExplodedCurves alongside it.
            var ptrEnt = Copy();
            var circ = ptrEnt as RegionCircArc;
            if (circ == null)
            {
                throw new System.InvalidCastException();
            }
            if (pInterval != null)
            {
                circ.setInterval(pInterval);
            }
            explodedCurves.append(circ);
            newExplodedCurves.append(1);
            return true;
        }


        //---- Computes the closest point on the entity to the given point.
        // pInterval specifies range of. approxPoint starts from interval's lowerbound to upperbound.  pInterval defaults to a NULL pointer
        public override void getLocalClosestPoint(RegionPoint2D point, ref RegionPointOnCurve approxPoint, RegionInterval pInterval = null, CommonTol tol = null)
        {
            var param = this.getClosestPointTo(point, tol);
            var ptNear = evalPoint(param);
            // With a range given, the closest parameter is shifted by whole turns toward it. If it
            // still falls outside, the range end whose point is nearer to the unrestricted closest
            // point is chosen.
            if (pInterval != null)
            {
                param = pullInDomain(param, pInterval);
                if (!pInterval.contains(param))
                {
                    var ppp1 = evalPoint(pInterval.lowerBound());
                    var ppp2 = evalPoint(pInterval.upperBound());
                    if (ppp1.distanceTo(ptNear) < ppp2.distanceTo(ptNear))
                    {
                        param = pInterval.lowerBound();
                    }
                    else
                    {
                        param = pInterval.upperBound();
                    }
                }
            }
            approxPoint.setParameter(param);
        }
        //---- Returns the parameter of the closest point on the entity to the
        // given point.
        public override double getClosestPointTo(RegionPoint2D point, CommonTol tol = null)
        {
            RegionVector2D idealVec = point - m_Center;
            idealVec.normalize();
            // The angle from refDir is mirrored to 2π − angle when the point lies on the negative
            // side of the perpendicular taken in the arc's turning sense, giving the arc parameter
            // of that direction.
            double idealParam = idealVec.angleTo(m_RefDir);
            RegionVector2D perpOfRef = m_RefDir.perpVector();
            if (m_bIsClockWise)
            {
                perpOfRef = -perpOfRef;
            }
            if (idealVec.dotProduct(perpOfRef) < 0)
            {
                idealParam = 2 * RegionUtil.kPI - idealParam;
            }
            // Outside the arc's range, the end point nearer to the projected point wins, compared
            // as 3D points.
            if (!isInBound(ref idealParam))
            {
                var intpoint = new RegionPoint3D(m_Center + idealVec * m_Radius);
                idealParam = intpoint.distanceTo(new RegionPoint3D(startPoint())) < intpoint.distanceTo(new RegionPoint3D(endPoint())) ? startAng() : endAng();
            }
            return idealParam;
        }
        public override double getClosestPointTo(RegionCurve curve, ref double pointOnOtherCurve, CommonTol tol = null)
        {
            double pointOnCurve = 0;
            // The pair computation fills both parameters; only this curve's is returned directly.
            RegionCurvePairComputing.getClosestPointTo(this, curve, ref pointOnCurve, ref pointOnOtherCurve, tol);
            return pointOnCurve;
        }
        //---- Returns the point on the calling curve for the given parameter.
        public override RegionPoint2D evalPoint(double param)
        {
            //currently don't address the refdir is not on XOY.
            RegionPoint2D point;
            if (m_bIsClockWise)
            {
                // Clockwise arcs subtract the sine term, so increasing the parameter moves the
                // other way round the center.
                point = m_Center + m_Radius * ((Math.Cos(param) * m_RefDir) - (Math.Sin(param) * m_RefDir.perpVector()));
            }
            else
            {
                point = m_Center + m_Radius * ((Math.Cos(param) * m_RefDir) + (Math.Sin(param) * m_RefDir.perpVector()));
            }
            return point;

        }


        //---- Returns a point on the curve, given an parameter.  Also returns
        // the numDeriv (<=2) derivatives at that point.
        public override RegionPoint2D evalPoint(double param, int numDeriv, ref CommonArray<RegionVector2D> derivArray)
        {
            // derivArray is cleared first, and a null array is an error only when a derivative is
            // requested.
            if (derivArray != null)
            {
                derivArray.clear();
            }
            RegionPoint2D point = evalPoint(param);
            if (numDeriv > 0)
            {
                double c = Math.Cos(param), s = Math.Sin(param);
                var perpOfRef = m_RefDir.perpVector();
                if (m_bIsClockWise)
                {
                    perpOfRef = -perpOfRef;
                }
                // The first derivative is r(−sin t·refDir + cos t·n) and the second is −r(cos
                // t·refDir + sin t·n), with n the perpendicular negated for clockwise arcs,
                // matching evalPoint.
                var deriv1 = (-m_Radius) * (s * m_RefDir - c * perpOfRef);
                if (derivArray == null)
                {
                    throw new System.NullReferenceException();
                }
                derivArray.append(deriv1);

                if (numDeriv > 1)
                {
                    var deriv2 = -m_Radius * (c * m_RefDir + s * perpOfRef);
                    derivArray.append(deriv2);
                }
            }
            return point;
        }


        //---- Gets sample points along the curve between the given parameters
        public override void getSamplePoints(double fromParam, double toParam, double approxEps, ref CommonArray<RegionPoint2D> pointArray)
        {
            // A null parameter array sends the other overload down its point-only path.
            CommonArray<double> paramArray = null;
            getSamplePoints(fromParam, toParam, approxEps, ref pointArray, ref paramArray); ;
        }

        //---- Gets the specified number of points along the curve.  The n-th point in the returned array is the point that corresponds to the n-th value in the parameter array.
        public override void getSamplePoints(double fromParam, double toParam, double approxEps, ref CommonArray<RegionPoint2D> pointArray, ref CommonArray<double> paramArray)
        {
            // A zero-radius arc samples to its center, with the lower bound as parameter.
            if (CommonTol.isZero(m_Radius, 1e-9))
            {
                pointArray.append(m_Center);
                if (paramArray != null)
                {
                    paramArray.append(m_Interval.lowerBound());
                }
                return;
            }
            double rangeAngle = toParam - fromParam;
            bool bIsZeroProj = CommonTol.isZero(rangeAngle, 1e-9);

            // A zero-width range yields at most one point, skipped when it repeats the last point
            // already in the array.
            if (bIsZeroProj)
            {
                if (isInBound(ref fromParam))
                {
                    RegionPoint2D ptAtParm = evalPoint(fromParam);

                    if (pointArray.size() == 0 || !ptAtParm.isEqualTo(pointArray.Last()))
                    {
                        pointArray.append(ptAtParm);

                        if (paramArray != null)
                        {
                            paramArray.append(fromParam);
                        }
                    }
                }
                return;
            }
            // Both ends must map into the arc's range; otherwise nothing is appended.
            if (isInBound(ref fromParam) && isInBound(ref toParam))
            {
                //We are going Counter clockwise -> make sure
                //   toParam Is "ahead" of fromParam

                if ((!bIsZeroProj && CommonTol.EqualDouble(fromParam, toParam, 1e-9)) || toParam < fromParam)
                {
                    // Equal or reversed bounds after mapping mean the range wraps, so one period
                    // is added to toParam.
                    double dPeriodParam = 0.0;                    //Add Period
                    if (isPeriodic(ref dPeriodParam))
                        toParam += dPeriodParam;
                }

                double dSpanParam = toParam - fromParam;

                double dMaxStepAngle = maxArcStepAngle(approxEps);

                // The segment count is the span divided by the largest step whose chord sag stays
                // within approxEps, rounded up. The per-step angle then follows, and the point
                // count is one more. Example: span π with a π/4 step gives 4 segments and 5
                // points.
                int numSegments = (int)Math.Ceiling(Math.Abs(dSpanParam) / dMaxStepAngle);
                if (numSegments != 0)
                {
                    dSpanParam = dSpanParam / numSegments;
                }
                numSegments++;

                RegionVector2D refNormal = new RegionVector2D(m_RefDir);
                RegionVector2D n = refNormal.perpVector();
                if (m_bIsClockWise)
                {
                    n = -n;
                }
                if (paramArray != null)
                {
                    getArcPoints(m_Center, m_Radius * refNormal, m_Radius * n, fromParam, dSpanParam, numSegments, ref pointArray, ref paramArray);
                }
                else
                {
                    getArcPoints(m_Center, m_Radius * refNormal, m_Radius * n, fromParam, dSpanParam, numSegments, ref pointArray);
                }
                // For a requested full turn, the first point is appended again so the polyline
                // closes, and the last parameter is repeated.
                if (CommonTol.EqualDouble(rangeAngle, 2.0 * RegionUtil.kPI,1e-9) && !pointArray.First().isEqualTo(pointArray.Last()))
                {
                    pointArray.append(pointArray.First());
                    if (paramArray != null)
                    {
                        paramArray.append(paramArray.Last());
                    }
                }
            }
        }

        //---- Gets the specified number of points along the curve.
        // n-th point in the returned array is the point
        // that corresponds to the n-th value in the parameter array.
        public override void getSamplePoints(int numSamplePoints, ref CommonArray<RegionPoint2D> pointArray)
        {
            // The array is cleared first, so fewer than one sample returns it empty.
            pointArray.clear();
            if (numSamplePoints < 1)
            {
                return;
            }
            // startPoint is appended first; getArcPoints then skips its first point when it equals
            // that start.
            pointArray.append(startPoint());

            if (numSamplePoints > 1)
            {
                RegionVector2D refnormal = m_Radius * m_RefDir; ;
                RegionVector2D n = m_Radius * m_RefDir.perpVector();
                if (m_bIsClockWise)
                {
                    n = -n;
                }

                int numSegments = numSamplePoints - 1;
                // Points are spaced evenly over the interval, so n samples give n − 1 equal steps.
                // Example: 5 samples on [0, π] step π/4.
                double dSpanParam = m_Interval.length() / numSegments;
                pointArray.setPhysicalLength(numSamplePoints);

                getArcPoints(m_Center, refnormal, n, m_Interval.lowerBound(), dSpanParam, numSegments + 1, ref pointArray);

                if (isClosed() && !pointArray.First().isEqualTo(pointArray.Last()))
                {
                    pointArray.append(pointArray.First());
                }
            }
        }

        //---- Returns true if the given parameter is in the predefined domain
        // of the curve.  If isInBound returns true and param is not equal
        // to the passed in value, the original value of param is replaced with a
        // value that is in bound.
        public override bool isInBound(ref double param, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            RegionInterval pIntAcRe = new RegionInterval();
            getInterval(ref pIntAcRe);

            // A zero-length interval accepts only its own lower bound.
            if (CommonTol.isZero(pIntAcRe.length(), tol.equalReal()))
            {
                return CommonTol.EqualDouble(pIntAcRe.lowerBound(), param, tol.equalReal());
            }

            // Check for start and end point
            double lowerBound = pIntAcRe.lowerBound();
            double upperBound = pIntAcRe.upperBound();
            double dAngle = param;
            // Parameters that land on the start or end point are snapped to the exact bound, which
            // also catches values off by whole turns.
            if (startPoint().isEqualTo(evalPoint(param), tol))
            {
                param = lowerBound;
                return true;
            }
            if (endPoint().isEqualTo(evalPoint(param), tol))
            {
                param = upperBound;
                return true;
            }
            // Otherwise the value is shifted by whole turns, at most 30 each way before
            // ArgumentException, and param is replaced only if the result is in range. Example: on
            // [0, π/2], 2π + 0.3 becomes 0.3.
            if (dAngle < lowerBound - tol.equalReal() || dAngle > upperBound + tol.equalReal())
            {
                // Move angle into range
                int dwTimes = 30;
                int i = 0;
                while (dAngle > upperBound)
                {
                    dAngle -= 2.0 * RegionUtil.kPI;
                    i++;
                    if (i == dwTimes)
                    {
                        throw new System.ArgumentException();
                    }
                }
                i = 0;
                while (dAngle < lowerBound)
                {
                    dAngle += 2.0 * RegionUtil.kPI;
                    i++;
                    if (i == dwTimes)
                    {
                        throw new System.ArgumentException();
                    }
                }

                if (dAngle < lowerBound - tol.equalReal() || dAngle > upperBound + tol.equalReal())
                {
                    return false;
                }
                param = dAngle;
            }

            return true;
        }
        protected override double pullInDomain(double param, RegionInterval refDomain = null)
        {
            double para = 0.0;
            double parF = param;
            RegionInterval rIa;
            rIa = refDomain != null ? refDomain : m_Interval;
            // Shifts param by whole periods toward refDomain, m_Interval by default, with each
            // loop capped at 50 steps. The downward shift runs only when the domain starts below
            // zero, and the upward only when it ends past one period. A value outside a domain
            // lying within [0, 2π] is therefore returned unchanged.
            if (!rIa.contains(parF))
            {
                if (isPeriodic(ref para))
                {
                    int count = 0;
                    int maxCount = 50;

                    double test = rIa.upperBound() + rIa.tolerance();
                    while ((parF > test) && (rIa.lowerBound() < -rIa.tolerance()))
                    {
                        parF -= para;
                        if (count == maxCount)
                        {
                            throw new System.ArgumentException();
                        }
                        count++;
                    }
                    count = 0;

                    test = rIa.lowerBound() - rIa.tolerance();
                    while ((parF < test) && (rIa.upperBound() > (para + rIa.tolerance())))
                    {
                        parF += para;
                        if (count == maxCount)
                        {
                            throw new System.ArgumentException();
                        }
                        count++;
                    }
                }
            }
            return parF;
        }
        protected override RegionInterval pullInDomain(RegionInterval interval, RegionInterval refDomain = null)
        {
            RegionInterval pullInt = new RegionInterval(interval);
            RegionInterval rIa;
            rIa = refDomain != null ? refDomain : m_Interval;
            double para = 0.0;
            // A reversed interval first gains a period on its upper bound. It is then shifted down
            // while it starts at or above the domain's end, and up while it ends at or below the
            // domain's start. Example: [2π + 0.1, 2π + 0.5] against [0, π] becomes [0.1, 0.5].
            if (!rIa.contains(pullInt))
            {
                if (isPeriodic(ref para))
                {
                    if (pullInt.lowerBound() > pullInt.upperBound())
                    {
                        pullInt.setUpper(pullInt.upperBound() + para);
                    }
                    int count = 0;
                    int maxCount = 50;

                    double test = rIa.upperBound() - rIa.tolerance();
                    while (pullInt.lowerBound() > test)
                    {
                        pullInt.set(pullInt.lowerBound() - para, pullInt.upperBound() - para);
                        if (count == maxCount)
                        {
                            throw new System.ArgumentException();
                        }
                        count++;
                    }

                    count = 0;
                    test = rIa.lowerBound() + rIa.tolerance();
                    while (pullInt.upperBound() < test)
                    {
                        pullInt.set(pullInt.lowerBound() + para, pullInt.upperBound() + para);
                        if (count == maxCount)
                        {
                            throw new System.ArgumentException();
                        }
                        count++;
                    }
                }
            }
            return pullInt;
        }
        public bool tangent(RegionPoint2D point, ref RegionLine line, CommonTol tol, ref int error)
        {

            // The point is tested against a new arc built from only this center and radius, so
            // this arc's own range plays no part.
            RegionCircArc circle_test = new RegionCircArc(m_Center, m_Radius);
            if (circle_test.isOn(point, tol))
            {
                // The tangent direction is the radius vector's perpendicular, negated for
                // clockwise arcs so it follows the traversal.
                RegionVector2D nonormalvec1 = (point - m_Center).perpVector();
                if (m_bIsClockWise)
                {
                    nonormalvec1 = -nonormalvec1;
                }
                nonormalvec1.normalize();
                line.set(point, nonormalvec1);    //Set equation
                error = 11;                          //value ok,return true
                return true;
            }
            else if (point.distanceTo(m_Center) < m_Radius)
            {
                error = 12;                          //invalid point
            }
            else
            {
                error = 10;
            }
            return false;
        }

        //---- Returns true if the given point is inside the boundries of the
        // curve.
        //
        public override bool isInside(RegionPoint2D point, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            // Only points strictly inside the disc by more than tol.equalReal() count; points on
            // the circle do not, and the arc's range is ignored.
            return isValid() && (m_Center.distanceTo(point) < (m_Radius - tol.equalReal()));
        }
        //---- Returns the continuity of the calling curve at the given parameter on the
        // curves's natural domain.  If param is not in the domain, -1
        // is returned.
        //
        public override int continuityAt(double param)
        {
            // Inside its interval an arc is smooth to every order, so kC2 is reported.
            if (!m_Interval.contains(param))
            {
                return -1;
            }

            return (int)Continuous.kC2;
        }

        //------- Old functions -----

        //---- Returns the center of the arc.
        //
        public RegionPoint2D center()
        {
            return m_Center;
        }
        public RegionVector2D refVec()
        {
            return m_RefDir;
        }

        //---- Returns the radius of the arc.
        //
        public double radius()
        {
            return m_Radius;
        }

        //---- Returns the start angle in radians.
        //
        public double startAng()
        {
            // Start and end angles are the stored interval bounds, so they follow normalization
            // rather than the values originally passed in.
            return m_Interval.lowerBound();
        }

        //---- Returns the end angle in radians.
        //
        public double endAng()
        {
            return m_Interval.upperBound();
        }


        //---- Returns the start point of the arc.
        //
        public RegionPoint2D startPoint()
        {
            return evalPoint(startAng());
        }

        //---- Returns the end point of the arc.
        //
        public RegionPoint2D endPoint()
        {
            return evalPoint(endAng());
        }

        //---- Returns true if the direction of the angles is clockwise (false if
        // counter-clockwise).  The angles are defined wrt the arc's starting
        // point: the vector centre  >>  m_RefDir
        //
        public bool isClockWise()
        {
            return m_bIsClockWise;
        }

        //---- Returns true if the entity is valid.  The entity is invalid if
        // the radius is zero.
        //
        public bool isValid()
        {
            // Valid means the radius is not within 1e-9 of zero.
            return ((CommonTol.isZero(m_Radius, 1e-9)) ? false : true);
        }
        private double maxArcStepAngle(double approxEps)
        {
            // The largest angle whose chord deviates by at most approxEps: sag = r(1 − cos(θ/2)),
            // so θ = 2·acos(1 − eps/r), capped at 45°. Non-positive eps gives π/16, tiny ratios a
            // fixed 0.002π, and eps of at least the diameter gives 90°.
            double dRatio = approxEps / m_Radius;
            if (dRatio <= 0.0)
            {
                return RegionUtil.kPI / 16.0;
            }
            if (dRatio < 5.0e-6)
            {
                return 0.001 * RegionUtil.kPI * 2;
            }
            double tempCos = 1 - dRatio;
            if (tempCos <= -1)
            {
                return RegionUtil.kPI * 90 / 180;
            }
            double dMaxStepAngle = RegionUtil.icrbArcCos(tempCos) * 2;
            if (dMaxStepAngle > RegionUtil.kPI * 45 / 180)
            {
                return RegionUtil.kPI * 45 / 180;
            }
            else
            {
                return dMaxStepAngle;
            }
        }
        private static void getArcPoints(RegionPoint2D center, RegionVector2D refVec, RegionVector2D perpVec, double startParam, double paramDetla, int numPoints, ref CommonArray<RegionPoint2D> pointArray)
        {
            // Points are center + refVec·cos t + perpVec·sin t for t = startParam, startParam +
            // delta, and so on. cos and sin advance by the angle-addition rotation instead of
            // calling the trig functions each step. The first point is dropped when it equals the
            // array's last point, so consecutive calls join without a duplicate.
            pointArray.reserve(numPoints);
            double newstartParam = startParam;
            double cosAngle = Math.Cos(paramDetla);
            double sinAngle = Math.Sin(paramDetla);

            double c0 = Math.Cos(newstartParam);
            double s0 = Math.Sin(newstartParam);

            int i = 0;
            while ((numPoints--) > 0)
            {
                RegionPoint2D newPoint = center + (refVec * c0) + (perpVec * s0);
                if (i != 0 || (i == 0 && (pointArray.size() == 0 || !newPoint.isEqualTo(pointArray.Last()))))
                {
                    pointArray.append(newPoint);
                }
                // ccCos keeps the old cosine, which the sine update still needs after c0 is
                // overwritten.
                var ccCos = c0;
                c0 = c0 * cosAngle - s0 * sinAngle;
                s0 = ccCos * sinAngle + s0 * cosAngle;
                i++;
            }
        }
        private static void getArcPoints(RegionPoint2D center, RegionVector2D refVec, RegionVector2D perpVec, double startParam, double paramDetla, int numPoints, ref CommonArray<RegionPoint2D> pointArray, ref CommonArray<double> paramArray)
        {
            pointArray.reserve(numPoints);
            paramArray.reserve(numPoints);

            double xparam = startParam;
            double cosAngle = Math.Cos(paramDetla);
            double sinAngle = Math.Sin(paramDetla);

            double c0 = Math.Cos(xparam);
            double s0 = Math.Sin(xparam);

            int i = 0;
            while ((numPoints--) > 0)
            {
                RegionPoint2D newPoint = center + refVec * c0 + perpVec * s0;
                // A first point dropped as a duplicate also drops its parameter, keeping the two
                // arrays index-aligned.
                if (i != 0 || (i == 0 && (pointArray.size() == 0 || !newPoint.isEqualTo(pointArray.Last()))))
                {
                    pointArray.append(newPoint);
                    paramArray.append(xparam);
                }

                var ccCos = c0;
                c0 = c0 * cosAngle - s0 * sinAngle;
                s0 = ccCos * sinAngle + s0 * cosAngle;
                // The parameter advances in step with the rotated cosine and sine.
                xparam += paramDetla;
                i++;
            }
        }
        private static void getArcPoints(RegionPoint2D center, RegionVector2D refVec, RegionVector2D perpVec, int iThread, int numThreads, double startParam, double paramDetla, int numPoints, ref CommonArray<RegionPoint2D> pointArray, ref CommonArray<double> paramArray)
        {
            // The points are split into chunks of ceil(numPoints / numThreads). For example, 10 points over
            // 3 threads starts at indices 0, 4 and 8.
            int realSize = (int)Math.Ceiling((double)numPoints / numThreads);
            int newStartIndex = iThread * realSize;
            if (iThread == numThreads - 1 && realSize * numThreads < numPoints)
            {
                realSize = numPoints - newStartIndex;
            }
            double newParam = newStartIndex * paramDetla;
            getArcPoints(center, refVec, perpVec, newParam, paramDetla, realSize, ref pointArray, ref paramArray);

        }
        private static void getArcPoints(RegionPoint2D center, RegionVector2D refVec, RegionVector2D perpVec, int iThread, int numThreads, double startParam, double paramDetla, int numPoints, ref CommonArray<RegionPoint2D> pointArray)
        {
            // Same chunking as the overload above, producing points without parameters.
            int realSize = (int)Math.Ceiling((double)numPoints / numThreads);
            int newStartIndex = iThread * realSize;
            if (iThread == numThreads - 1 && realSize * numThreads < numPoints)
            {
                realSize = numPoints - newStartIndex;
            }
            double newParam = newStartIndex * paramDetla;
            getArcPoints(center, refVec, perpVec, newParam, paramDetla, realSize, ref pointArray);

        }
        void normalizeIntervalIfRequired()
        {
            double lowerBound = m_Interval.lowerBound();
            double upperBound = m_Interval.upperBound();
            // The upper bound rises by whole turns until it is not below the lower. Then both
            // bounds drop by whole turns if the start is at or above 2π (less 1e-9), or both rise
            // if the end is at or below 1e-9, keeping the span. Example: (−π/2, −π/4) becomes
            // (3π/2, 7π/4).
            while (upperBound < lowerBound)
            {
                upperBound += 2.0 * RegionUtil.kPI;
            }
            if (lowerBound > 2.0 * RegionUtil.kPI - 1e-9)
            {
                // normalize both lowerBound and upperBound as lowerBound is too high
                do
                {
                    lowerBound -= 2.0 * RegionUtil.kPI;
                    upperBound -= 2.0 * RegionUtil.kPI;
                } while (lowerBound > 2.0 * RegionUtil.kPI);
            }
            else if (upperBound < 0.0 + 1e-9)
            {
                // normalize both lowerBound and upperBound as upperBound is too low
                do
                {
                    upperBound += 2.0 * RegionUtil.kPI;
                    lowerBound += 2.0 * RegionUtil.kPI;
                } while (upperBound < 0.0);
            }
            // A start within 1e-9 of zero is snapped to exactly 0, so full circles read as [0,
            // 2π].
            if (CommonTol.isZero(lowerBound, 1e-9))
            {
                lowerBound = 0.0;
            }
            RegionUtil.miniAssert(lowerBound <= upperBound);
            m_Interval.set(lowerBound, upperBound);
        }
    }
}
