/*
 * Computes and caches the intersections of two 2D region curves, then answers queries about them:
 * how many there are, their points and parameters, how the curves lie against each other at each
 * one, and their overlap ranges. The two curves and the tolerance live in a RegionCurvePair, and
 * the results are stored in m_Intersections as RegionXPoint entries that hold one parameter on
 * each curve. Most queries call compute() lazily while m_bIsValid is false, so the curves must be
 * supplied first, through a constructor or set(). compute() picks a case by curve kind: the same
 * object twice, curves that collapse to a point, line, circle and ellipse pairs through the
 * curves' own intersectWith calls, composite curves one sub-curve at a time, and offset curves
 * through their underlying curve. When the stored order has been swapped, m_bSwitchOrder makes
 * parameter, configuration and ordering queries swap the two sides back.
 */
using System;
using System.Linq;

namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// An intersector for two 2D curves that is also a RegionEntity, so the entity operations
    /// (copy, compare, transform) act on its curve pair.
    /// </summary>
    internal class RegionCurveCurveIntImpl : RegionEntity
    {
        /// <summary>
        /// Kinds of intersector. classType() returns kCurveCurveInt2d here; it is virtual, so an
        /// overriding type can return another member.
        /// </summary>
        public enum ClassType
        {
            kCurveCurveInt2d,
            kNurbCurveNurbCurveInt2d,
            kPolylinePolylineInt2d,
            kCompositeCurveCompositeCurveInt2d,
            kPolylineCompositeCurveInt2d,
            kPolylineCurveInt2d,
            kCompositeCurveInt2d
        };

        /// <summary>
        /// The parameter step taken on each side of an intersection when configureIntersectionPoint
        /// samples nearby points, clamped to each curve's interval. For example, p1 = 0.5 samples
        /// at 0.49 and 0.51, while p1 = 0.005 on an interval starting at 0 samples at 0 and 0.015.
        /// </summary>
        private const double rParamDelta = 0.01;

        /// <summary>
        /// Holds both curves, their ranges and the tolerance. The m_pCurve1, m_pCurve2 and
        /// m_Tolerance properties read and write through it, and switchOrder() acts on it.
        /// </summary>
        protected RegionCurvePair m_RegionCurvePair = new RegionCurvePair();
        /// <summary>
        /// Set to true once compute() has produced results; queries recompute while it is false.
        /// compute() also leaves it false when it rules out any intersection (disjoint boxes, a
        /// point not on the other curve, co-circular arcs with no common span) and for pairs it has
        /// no case for.
        /// </summary>
        protected bool m_bIsValid;
        /// <summary>
        /// True when the pair holds the curves in the opposite order to the caller's. Parameter,
        /// point-on-curve, configuration and ordering queries then swap first and second before
        /// answering.
        /// </summary>
        protected bool m_bSwitchOrder;
        /// <summary>
        /// True only when both curve arguments are the same object (ReferenceEquals). Two distinct
        /// but identical curves count as different. compute() uses this flag for its self-overlap
        /// case and to reuse curve1's degenerate type for curve2.
        /// </summary>
        protected bool m_bSameGeometry;
        /// <summary>
        /// Computed intersections in the pair's current order. Each holds a parameter on the first
        /// and the second stored curve, two indices and a configuration that
        /// configureIntersectionPoint fills on first need.
        /// </summary>
        protected RegionXPoints m_Intersections = new RegionXPoints();

        // Default constructor
        public RegionCurveCurveIntImpl()
        {
        }
        // Copy constructor
        public RegionCurveCurveIntImpl(RegionCurveCurveIntImpl source)
        {
            // Routes through SelfCopyOperator, so the copy carries the validity flag, the swap
            // flag and the cached intersections, and is not recomputed.
            SelfCopyOperator(source);
        }
        // Constructor
        public RegionCurveCurveIntImpl(RegionCurve curve1, RegionCurve curve2, CommonTol tol = null)
        {
            // A null tolerance falls back to the global tolerance before the pair is built.
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            m_RegionCurvePair = new RegionCurvePair(curve1, curve2, tol);
            // Only the same instance counts as same geometry here; passing the same curve as both
            // arguments triggers the self-overlap case in compute().
            m_bSameGeometry = ReferenceEquals(curve1, curve2);
        }
        // Constructor
        public RegionCurveCurveIntImpl(RegionCurve curve1, RegionCurve curve2, RegionInterval range1, RegionInterval range2, CommonTol tol=null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            // The ranges go to the pair together with the curves. compute() itself reads each
            // curve's interval through getInterval.
            m_RegionCurvePair = new RegionCurvePair(curve1, curve2, range1, range2, tol);
            m_bSameGeometry = ReferenceEquals(curve1, curve2);
        }
        /// <summary>
        /// Writing through this property replaces the curve in the pair but leaves m_bIsValid and
        /// m_Intersections as they are, unlike set(), so any cached results are kept.
        /// </summary>
        public RegionCurve m_pCurve1
        {
            get => m_RegionCurvePair.m_pCurve1;
            set => m_RegionCurvePair.m_pCurve1 = value;
        }
        public RegionCurve m_pCurve2
        {
            get => m_RegionCurvePair.m_pCurve2;
            set => m_RegionCurvePair.m_pCurve2 = value;
        }
        /// <summary>
        /// Reads and writes the pair's tolerance. compute() takes its equalPoint and equalReal
        /// values for box swelling, parameter comparison and duplicate lookup.
        /// </summary>
        public CommonTol m_Tolerance
        {
            get => m_RegionCurvePair.m_Tolerance;
            set => m_RegionCurvePair.m_Tolerance = value;
        }


        /// <summary>
        /// Compares only the curve pair; the cached intersections and flags play no part.
        /// </summary>
        public bool isEqualTo(RegionCurvePair curvePair, CommonTol? tol = null)
        {
            return m_RegionCurvePair.isEqualTo(curvePair, tol);
        }

        /// <summary>
        /// Transforms the curves in the pair but does not reset m_bIsValid or clear
        /// m_Intersections.
        /// </summary>
        public void PairTransformBy(RegionMatrix2D matrix)
        {
            m_RegionCurvePair.transformBy(matrix);
        }

        /// <summary>
        /// Replaces the curves without resetting any flag or cached result. set() does those resets
        /// and then calls this.
        /// </summary>
        public void PairSet(RegionCurve curve1, RegionCurve curve2, CommonTol tol = null)
        {
            m_RegionCurvePair.set(curve1, curve2, tol);
        }

        public void PairSet(RegionCurve curve1, RegionCurve curve2, RegionInterval range1, RegionInterval range2, CommonTol tol = null)
        {
            m_RegionCurvePair.set(curve1,curve2, range1, range2, tol);
        }

        /// <summary>
        /// Swaps only within the pair. Each caller must update m_bSwitchOrder itself, as
        /// intersectionCompositeCurve and changeCurveOrder do.
        /// </summary>
        private void switchOrder()
        {
            m_RegionCurvePair.switchOrder();
        }

        private void purge()
        {
            m_RegionCurvePair.purge();
        }

        /// <summary>
        /// Reads the pair as it is currently ordered; it does not consult m_bSwitchOrder.
        /// </summary>
        public RegionCurve curve1()
        {
            return m_RegionCurvePair.curve1();
        }

        public RegionCurve curve2()
        {
            return m_RegionCurvePair.curve2();
        }

        public CommonTol tolerance()
        {
            return m_RegionCurvePair.tolerance();
        }

        /// <summary>
        /// Fills both ranges from the pair through the ref arguments.
        /// </summary>
        public void getIntRanges(ref RegionInterval range1, ref RegionInterval range2)
        {
            m_RegionCurvePair.getIntRanges(ref range1, ref range2);
        }

        /// <summary>
        /// Copies the pair, base state, same-geometry flag, validity, m_bSwitchOrder and the computed
        /// m_Intersections, so a valid copy answers as its source does.
        /// </summary>
        public RegionCurveCurveIntImpl CopyOperator(RegionCurveCurveIntImpl source)
        {
            m_RegionCurvePair = source.m_RegionCurvePair;
            base.CopyOperator(source);
            m_bSameGeometry = source.m_bSameGeometry;
            m_bIsValid = source.m_bIsValid;
            m_bSwitchOrder = source.m_bSwitchOrder;
            // m_Intersections is not reassigned. Its contents are replaced through
            // SelfCopyOperator from a new CommonArray built over the source list.
            m_Intersections.SelfCopyOperator(new CommonArray<RegionXPoint>(source.m_Intersections));
            return this;
        }

        /// <summary>
        /// Does the same work as CopyOperator but returns nothing. The copy constructor and
        /// CopyFrom rely on it.
        /// </summary>
        public void SelfCopyOperator(RegionCurveCurveIntImpl source)
        {
            m_RegionCurvePair = source.m_RegionCurvePair;
            base.CopyOperator(source);
            m_bSameGeometry = source.m_bSameGeometry;
            m_bIsValid = source.m_bIsValid;
            m_bSwitchOrder = source.m_bSwitchOrder;
            m_Intersections.SelfCopyOperator(new CommonArray<RegionXPoint>(source.m_Intersections));
        }

        /// <summary>
        /// Intersects a composite curve with the other curve. It intersects each sub-curve that
        /// falls within the composite's interval against that curve, maps each hit back to a global
        /// composite parameter and appends the points not already stored. When the composite is the
        /// second curve, the pair is swapped first, so m_pCurve1 must be the composite. If it is
        /// not, the cast to cc yields null and a NullReferenceException is thrown.
        /// </summary>
        protected void intersectionCompositeCurve(bool compositeCurveIsFirst)
        {
            if (!compositeCurveIsFirst)
            {
                // After the swap, the stored parameter1 belongs to the composite, and
                // m_bSwitchOrder records that queries must swap back to the caller's order.
                switchOrder();
                m_bSwitchOrder = true;
            }
            if (m_pCurve1 == null || m_pCurve2 == null)
            {
                throw new NullReferenceException();
            }
            RegionCompositeCurve cc = m_pCurve1 as RegionCompositeCurve;
            RegionCurve curve2 = m_pCurve2;
            RegionPointOnCurve pc1 = new RegionPointOnCurve(m_pCurve1);
            RegionPointOnCurve pc2 = new RegionPointOnCurve(m_pCurve2);
            RegionInterval interval1 = new RegionInterval(), interval2 = new RegionInterval();
            if (cc == null)
            {
                throw new NullReferenceException();
            }
            cc.getInterval(ref interval1);
            curve2.getInterval(ref interval2);
            int startIndex = 0, endIndex = 0;
            // Maps the composite's interval bounds to local parameters and, through the ref index,
            // to the sub-curves that hold them. The loop then visits sub-curves startIndex through
            // endIndex inclusive.
            double mappedStartParam = cc.globalToLocalParam(interval1.lowerBound(), ref startIndex);
            double mappedEndParam = cc.globalToLocalParam(interval1.upperBound(), ref endIndex);
            RegionCurve pIntCurve = null;
            CommonArray<object> curveList = new CommonArray<object>();
            cc.getCurveList(ref curveList);
            RegionExtents extents1 = new RegionExtents();
            // The bounding box of the whole composite. Each sub-curve's box is tested against this
            // box, within equalPoint, before that sub-curve is intersected.
            RegionExtents extents0 = cc.orthoBoundBlock(null).asExtents();
            // A running index across all sub-curves, taken as the first index of each appended
            // point. It advances only when a point is actually appended.
            int globalIntNum = 0;
            for (int i = startIndex; i <= endIndex; i++)
            {
                pIntCurve = curveList[i] as RegionCurve;
                // An entry that is not a RegionCurve trips the assert and is skipped, so the loop
                // goes on.
                if (pIntCurve == null)
                {
                    RegionUtil.miniAssert(pIntCurve != null);
                    continue;
                }
                RegionInterval intInterval = new RegionInterval();
                pIntCurve.getInterval(ref intInterval);
                // Only the first visited sub-curve is trimmed. Its lower bound becomes the mapped
                // start, and its upper bound becomes the mapped end only when it is also the last.
                // For example, with startIndex = endIndex = 1 the range becomes [mappedStart,
                // mappedEnd]; with startIndex 0 and endIndex 2, only sub-curve 0 gets a new lower
                // bound.
                if (i == startIndex)
                {
                    intInterval.setLower(mappedStartParam);
                    if (i == endIndex)
                    {
                        intInterval.setUpper(mappedEndParam);
                    }
                }
                extents1 = pIntCurve.orthoBoundBlock(intInterval).asExtents();
                if (pIntCurve != null && !extents0.isDisjoint(extents1, m_Tolerance.equalPoint()))
                {
                    // A NURBS sub-curve throws NotSupportedException. Inside compute() this
                    // surfaces to callers as an InvalidOperationException.
                    if (pIntCurve.type() == RegionEntity.Type.kNurbCurve)
                    {
                        throw new NotSupportedException();
                    }
                    // A separate intersector for this sub-curve and curve2 with the same
                    // tolerance; its results are read back by index.
                    RegionCurveCurveInt pInt = new RegionCurveCurveInt(pIntCurve, curve2, tolerance());
                    RegionInterval ii1 = new RegionInterval(), ii2 = new RegionInterval();
                    pIntCurve.getInterval(ref ii1);
                    curve2.getInterval(ref ii2);
                    int intNumLocal = pInt.numIntPoints();
                    for (int j = 0; j < intNumLocal; j++)
                    {
                        pInt.getPointOnCurve1(j, ref pc1);
                        pInt.getPointOnCurve2(j, ref pc2);
                        // The filter uses the sub-curve's full interval (ii1), not the trimmed
                        // intInterval, together with curve2's full interval.
                        if (ii1.contains(pc1.parameter()) && ii2.contains(pc2.parameter()))
                        {
                            // Converts the local hit parameter on sub-curve i to the composite's
                            // global parameter.
                            double globalParam1 = cc.localToGlobalParam(pc1.parameter(), i);
                            // On a closed composite, a hit at the end of the last sub-curve that
                            // equals the upper bound is folded onto the lower bound, so the
                            // start/end junction is stored once. For example, with interval [0,4],
                            // a hit at 4 becomes 0.
                            if (cc.isClosed() && i == curveList.length() - 1 && CommonTol.EqualDouble(globalParam1, interval1.upperBound(), m_Tolerance.equalReal()))
                            {
                                globalParam1 = interval1.lowerBound();
                            }
                            double param2 = pc2.parameter();
                            // The same folding applies on a closed curve2, moving a parameter at
                            // its upper bound to its lower bound.
                            if (curve2.isClosed() && CommonTol.EqualDouble(param2, interval2.upperBound(), m_Tolerance.equalReal()))
                            {
                                param2 = interval2.lowerBound();
                            }
                            // The point must also fall in the composite's interval and lie on
                            // curve2, which isOn checks with its default tolerance.
                            if (interval1.contains(globalParam1) && curve2.isOn(pc2.point()))
                            {
                                RegionXPoint p = new RegionXPoint();
                                // The lookup within equalReal stops duplicates. A crossing at a
                                // junction, found once by sub-curve i and once by i+1, maps to the
                                // same global parameter and is appended only once. j, the hit's
                                // index within its sub-curve, becomes the second index.
                                if (!(m_Intersections.lookup(globalParam1, param2, ref p, m_Tolerance.equalReal())))
                                {
                                    m_Intersections.append(new RegionXPoint(globalParam1, param2, globalIntNum++, j, m_Tolerance.equalReal()));
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Classifies how each curve lies against the other on each side of one intersection. It
        /// samples both curves rParamDelta before and after it, builds chords through the
        /// intersection point and takes the signs of 2D cross products. A value below -1e-9 maps to
        /// Left, above 1e-9 to Right, and anything in between to Overlap. config1 describes
        /// curve1's samples against curve2's chords, and config2 the reverse.
        /// </summary>
        private void configureIntersectionPoint(int indexOfXPoint)
        {
            if (m_pCurve1 == null || m_pCurve2 == null)
            {
                // Missing curves raise InvalidCastException here, not the
                // InvalidOperationException that the public queries throw.
                throw new InvalidCastException();
            }
            RegionXPoint rxp = m_Intersections.ElementAt(indexOfXPoint);
            double p1 = rxp.parameter1(), p2 = rxp.parameter2();
            // The intersection point is evaluated on curve1 only and then shared as the common
            // vertex of all four chords.
            RegionPoint2D mp = m_pCurve1.evalPoint(p1);
            RegionInterval range1 = new RegionInterval(), range2 = new RegionInterval();
            m_pCurve1.getInterval(ref range1);
            m_pCurve2.getInterval(ref range2);
            double l1 = p1 - rParamDelta;
            double u1 = p1 + rParamDelta;
            double l2 = p2 - rParamDelta;
            double u2 = p2 + rParamDelta;
            // Clamps the four sample parameters to each curve's interval, so an intersection at a
            // curve end samples the end itself.
            if (l1 < range1.lowerBound())
            {
                l1 = range1.lowerBound();
            }
            if (l2 < range2.lowerBound())
            {
                l2 = range2.lowerBound();
            }
            if (u1 > range1.upperBound())
            {
                u1 = range1.upperBound();
            }
            if (u2 > range2.upperBound())
            {
                u2 = range2.upperBound();
            }
            RegionPoint2D sp1 = m_pCurve1.evalPoint(l1);
            RegionPoint2D ep1 = m_pCurve1.evalPoint(u1);
            RegionPoint2D sp2 = m_pCurve2.evalPoint(l2);
            RegionPoint2D ep2 = m_pCurve2.evalPoint(u2);
            RegionLine line1Left = new RegionLine(sp1, mp);
            RegionLine line1Right = new RegionLine(mp, ep1);
            RegionLine line2Left = new RegionLine(sp2, mp);
            RegionLine line2Right = new RegionLine(mp, ep2);
            // These four distances decide which curve1 or curve2 sample is tested against each
            // chord in the cross products below.
            double minDist1 = sp1.distanceTo(sp2);
            double minDist2 = sp1.distanceTo(ep2);
            double minDist3 = ep1.distanceTo(sp2);
            double minDist4 = ep1.distanceTo(ep2);
            // Tests a curve1 sample against curve2's left chord, anchored at sp2. sp1 is used when
            // sp1 is nearer sp2 than ep2, otherwise ep1. For example, with a chord direction of
            // (1,0), sp2 = (-0.01,0) and sample (-0.01,0.01), the value is 0.01, which counts as
            // Right.
            double leftCross1 = minDist1 < minDist2 ? 
                (sp1.y - sp2.y) * line2Left.direction().x - (sp1.x - sp2.x) * line2Left.direction().y : 
                (ep1.y - sp2.y) * line2Left.direction().x - (ep1.x - sp2.x) * line2Left.direction().y;
            // Tests a curve1 sample against curve2's right chord, anchored at mp. sp1 is used when
            // ep1 is nearer sp2 than ep2, otherwise ep1.
            double rightCross1 = minDist3 < minDist4 ? 
                (sp1.y - mp.y) * line2Right.direction().x - (sp1.x - mp.x) * line2Right.direction().y : 
                (ep1.y - mp.y) * line2Right.direction().x - (ep1.x - mp.x) * line2Right.direction().y;
            // Tests a curve2 sample against curve1's left chord, anchored at sp1. sp2 is used when
            // sp1 is nearer sp2 than ep1 is, otherwise ep2.
            double leftCross2 = minDist1 < minDist3 ? 
                (sp2.y - sp1.y) * line1Left.direction().x - (sp2.x - sp1.x) * line1Left.direction().y : 
                (ep2.y - sp1.y) * line1Left.direction().x - (ep2.x - sp1.x) * line1Left.direction().y;
            // Tests a curve2 sample against curve1's right chord, anchored at mp, choosing sp2 or
            // ep2 by the same ep1 distances as rightCross1.
            double rightCross2 = minDist3 < minDist4 ? 
                (sp2.y - mp.y) * line1Right.direction().x - (sp2.x - mp.x) * line1Right.direction().y : 
                (ep2.y - mp.y) * line1Right.direction().x - (ep2.x - mp.x) * line1Right.direction().y;
            // Builds config1 with the first word from leftCross1 and the second from rightCross1.
            // For example, leftCross1 = -0.02 and rightCross1 = 0.03 give kLeftRight. A leftCross1
            // within ±1e-9 gives kOverlapOverlap whatever the right value is.
            if (leftCross1 < -1E-9)
            {
                if (rightCross1 < -1E-9)
                {
                    rxp.setConfig1(RegionXPoint.EGeXConfig.kLeftLeft);
                }
                else if (rightCross1 > 1E-9)
                {
                    rxp.setConfig1(RegionXPoint.EGeXConfig.kLeftRight);
                }
                else
                {
                    rxp.setConfig1(RegionXPoint.EGeXConfig.kLeftOverlap);
                }
            }
            else if (leftCross1 > 1E-9)
            {
                if (rightCross1 < -1E-9)
                {
                    rxp.setConfig1(RegionXPoint.EGeXConfig.kRightLeft);
                }
                else if (rightCross1 > 1E-9)
                {
                    rxp.setConfig1(RegionXPoint.EGeXConfig.kRightRight);
                }
                else
                {
                    rxp.setConfig1(RegionXPoint.EGeXConfig.kRightOverlap);
                }
            }
            else
            {
                rxp.setConfig1(RegionXPoint.EGeXConfig.kOverlapOverlap);
            }
            // Builds config2 the same way from leftCross2 and rightCross2.
            if (leftCross2 < -1E-9)
            {
                if (rightCross2 < -1E-9)
                {
                    rxp.setConfig2(RegionXPoint.EGeXConfig.kLeftLeft);
                }
                else if (rightCross2 > 1E-9)
                {
                    rxp.setConfig2(RegionXPoint.EGeXConfig.kLeftRight);
                }
                else
                {
                    rxp.setConfig2(RegionXPoint.EGeXConfig.kLeftOverlap);
                }
            }
            else if (leftCross2 > 1E-9)
            {
                if (rightCross2 < -1E-9)
                {
                    rxp.setConfig2(RegionXPoint.EGeXConfig.kRightLeft);
                }
                else if (rightCross2 > 1E-9)
                {
                    rxp.setConfig2(RegionXPoint.EGeXConfig.kRightRight);
                }
                else
                {
                    rxp.setConfig2(RegionXPoint.EGeXConfig.kRightOverlap);
                }
            }
            else
            {
                rxp.setConfig2(RegionXPoint.EGeXConfig.kOverlapOverlap);
            }
            // Stores the classified point back into the list at its original index.
            m_Intersections.setAt(indexOfXPoint, rxp);
        }

        /// <summary>
        /// Clears the output list, then copies in the stored points whose isOverlap is true, in
        /// stored order, and returns how many there are. It reads configurations as they stand and
        /// does not call configureIntersectionPoint, unlike overlapCount().
        /// </summary>
        private int getOverlapPoints(ref RegionXPoints points)
        {
            if(points.Count() != 0)
            {
                points.Clear();
            }
            for (int i = 0; i < m_Intersections.Count(); i++)
            {
                RegionXPoint rxp = m_Intersections.ElementAt(i);
                if(rxp.isOverlap())
                {
                    points.AddLast(rxp);
                }
            }
            return points.Count();
        }

        /// <summary>
        /// Appends intersections for the current pair, trying the cases in a fixed order: same
        /// object with differing intervals, disjoint boxes, point-degenerate curves, circle and
        /// line, two circles, two lines, ellipse and line, then composite and offset curves. It
        /// never clears m_Intersections first, so it relies on set() or the constructors to start
        /// from an empty list. Any exception raised inside is replaced by a bare
        /// InvalidOperationException, so callers lose the original type and message.
        /// </summary>
        protected virtual void compute()
        {
            try
            {
                if (m_pCurve1 == null || m_pCurve2 == null)
                {
                    // With a curve missing, it returns with nothing computed and m_bIsValid
                    // unchanged.
                    return;
                }
                RegionEntity.Type curve1Type = RegionEntity.Type.kEntity;
                RegionEntity.Type curve2Type = RegionEntity.Type.kEntity;
                int overlapCount = 0;
                RegionPoint2D pt1 = new RegionPoint2D(), pt2 = new RegionPoint2D();
                RegionPoint2D tempPt = new RegionPoint2D();
                bool intByLinearEntCircArc = false;
                RegionInterval interval1 = new RegionInterval(), interval2 = new RegionInterval();
                m_pCurve1.getInterval(ref interval1);
                m_pCurve2.getInterval(ref interval2);
                RegionInterval common = new RegionInterval();
                // With the same object twice, the common parameter span is reported as points
                // whose two parameters are equal. For example, interval1 [0,2] and interval2 [1,3]
                // give common [1,2] and the points (1,1) and (2,2). A common span of zero length
                // gives only the first point.
                if (m_bSameGeometry && interval1 != interval2 && interval1.intersectWith(interval2, ref common))
                {
                    m_Intersections.append(new RegionXPoint(common.lowerBound(), common.lowerBound(), 0, 0, m_Tolerance.equalReal()));
                    if (!CommonTol.isZero(common.length(), m_Tolerance.equalReal()))
                    {
                        m_Intersections.append(new RegionXPoint(common.upperBound(), common.upperBound(), 0, 0, m_Tolerance.equalReal()));
                    }
                    m_bIsValid = true;
                    return;
                }
                RegionBoundBlock ebb1 = m_pCurve1.orthoBoundBlock();
                RegionBoundBlock ebb2 = m_pCurve2.orthoBoundBlock();
                // Swelling both boxes by equalPoint lets curves that touch within tolerance reach
                // the exact tests. When the boxes are disjoint, m_bIsValid is false and no point
                // is stored.
                ebb1.swell(m_Tolerance.equalPoint());
                ebb2.swell(m_Tolerance.equalPoint());
                if (ebb1.isDisjoint(ebb2, m_Tolerance))
                {
                    m_bIsValid = false;
                    return;
                }
                // A curve whose type comes back as kPosition is then handled through its start
                // point alone. With the same object twice, curve2 reuses curve1's result.
                m_pCurve1.isDegenerate(ref curve1Type);
                if (!m_bSameGeometry)
                {
                    m_pCurve2.isDegenerate(ref curve2Type);
                }
                else
                {
                    curve2Type = curve1Type;
                }
                // Point against curve: the point side gets parameter 0.0, and the other side gets
                // the parameter that isOn finds.
                if (curve1Type == RegionEntity.Type.kPosition && curve2Type != RegionEntity.Type.kPosition)
                {
                    double param = 0.0;
                    RegionPoint2D ptTemp = new RegionPoint2D();
                    m_pCurve1.hasStartPoint(ref ptTemp);
                    if (m_pCurve2.isOn(ptTemp, ref param, m_Tolerance))
                    {
                        m_Intersections.append(new RegionXPoint(0.0, param, 0, 0, m_Tolerance.equalReal()));
                        m_bIsValid = true;
                    }
                    else
                    {
                        m_bIsValid = false;
                    }
                    return;
                }
                else if (curve1Type != RegionEntity.Type.kPosition && curve2Type == RegionEntity.Type.kPosition)
                {
                    double param = 0.0;
                    RegionPoint2D ptTemp = new RegionPoint2D();
                    m_pCurve2.hasStartPoint(ref ptTemp);
                    if (m_pCurve1.isOn(ptTemp, ref param, m_Tolerance))
                    {
                        m_Intersections.append(new RegionXPoint(param, 0.0, 0, 0, m_Tolerance.equalReal()));
                        m_bIsValid = true;
                    }
                    else
                    {
                        m_bIsValid = false;
                    }
                    return;
                }
                else if (curve1Type == RegionEntity.Type.kPosition && curve2Type == RegionEntity.Type.kPosition)
                {
                    RegionPoint2D ptT1 = new RegionPoint2D(), ptT2 = new RegionPoint2D();
                    m_pCurve1.hasStartPoint(ref ptT1);
                    m_pCurve2.hasStartPoint(ref ptT2);
                    if (ptT1.isEqualTo(ptT2, m_Tolerance))
                    {
                        m_Intersections.append(new RegionXPoint(0.0, 0.0, 0, 0, m_Tolerance.equalReal()));
                        m_bIsValid = true;
                    }
                    else
                    {
                        m_bIsValid = false;
                    }
                    return;
                }
                else if (m_pCurve1.isKindOf(RegionEntity.Type.kCircArc) && m_pCurve2.isKindOf(RegionEntity.Type.kLinearEnt))
                {
                    RegionCircArc pc = m_pCurve1 as RegionCircArc;
                    RegionLinearEnt pl = m_pCurve2 as RegionLinearEnt;
                    if (pc == null || pl == null)
                    {
                        throw new NullReferenceException();
                    }
                    pc.intersectWith(pl, ref overlapCount, ref pt1, ref pt2, m_Tolerance);
                    intByLinearEntCircArc = true;
                }
                else if (m_pCurve1.isKindOf(RegionEntity.Type.kLinearEnt) && m_pCurve2.isKindOf(RegionEntity.Type.kCircArc))
                {
                    // Line first and circle second: the circle still calls intersectWith, and
                    // paramOf later assigns the points to each curve.
                    RegionCircArc pc = m_pCurve2 as RegionCircArc;
                    RegionLinearEnt pl = m_pCurve1 as RegionLinearEnt;
                    if (pc == null || pl == null)
                    {
                        throw new NullReferenceException();
                    }
                    pc.intersectWith(pl, ref overlapCount, ref pt1, ref pt2, m_Tolerance);
                    intByLinearEntCircArc = true;
                }
                else if (m_pCurve1.isKindOf(RegionEntity.Type.kCircArc) && m_pCurve2.isKindOf(RegionEntity.Type.kCircArc))
                {
                    RegionCircArc pc1 = m_pCurve1 as RegionCircArc;
                    RegionCircArc pc2 = m_pCurve2 as RegionCircArc;
                    if (pc1 == null || pc2 == null)
                    {
                        throw new NullReferenceException();
                    }
                    // Same center and radius means the arcs lie on one circle. If both are closed,
                    // nothing is appended here and overlapCount stays 0, so the pair ends as valid
                    // with no points.
                    if (pc1.center().isEqualTo(pc2.center(), m_Tolerance) && CommonTol.EqualDouble(pc1.radius(), pc2.radius(), m_Tolerance.equalReal()))
                    {
                        if (!pc1.isClosed() || !pc2.isClosed())
                        {
                            double startParam1 = 0.0, endParam1 = 0.0, startParam2 = 0.0, endParam2 = 0.0;
                            if (!pc1.isClosed() && !pc2.isClosed())
                            {
                                // When the reference directions differ, the two arcs measure angle
                                // from different zeros, so curve1's endpoints are re-measured on
                                // curve2. If the end comes out below the start, 2π is added: for
                                // example, 5.5 and 0.5 become 5.5 and 6.78.
                                if (!pc1.refVec().isCodirectionalTo(pc2.refVec()))
                                {
                                    RegionPoint2D sp1 = new RegionPoint2D(), ep1 = new RegionPoint2D();
                                    pc1.hasStartPoint(ref sp1);
                                    pc1.hasEndPoint(ref ep1);
                                    double sp1OnC2 = pc2.paramOf(sp1, m_Tolerance), ep1OnC2 = pc2.paramOf(ep1, m_Tolerance);
                                    if (sp1OnC2 > ep1OnC2)
                                    {
                                        ep1OnC2 += 2.0 * Math.PI;
                                    }
                                    RegionInterval overlap1 = new RegionInterval();
                                    RegionInterval intervalC12 = new RegionInterval(sp1OnC2, ep1OnC2, 1e-9);
                                    // The common span is found in curve2's parameters, its ends
                                    // are evaluated as points, and those points are then measured
                                    // on each arc, with a 2π wrap where the end falls below the
                                    // start.
                                    if (intervalC12.intersectWith(interval2, ref overlap1))
                                    {
                                        sp1 = pc2.evalPoint(overlap1.lowerBound());
                                        ep1 = pc2.evalPoint(overlap1.upperBound());
                                        startParam1 = pc1.paramOf(sp1);
                                        endParam1 = pc1.paramOf(ep1);
                                        if (endParam1 < startParam1)
                                        {
                                            endParam1 += 2.0 * Math.PI;
                                        }
                                        startParam2 = pc2.paramOf(sp1);
                                        endParam2 = pc2.paramOf(ep1);
                                        if (endParam2 < startParam2)
                                        {
                                            endParam2 += 2.0 * Math.PI;
                                        }
                                    }
                                    else
                                    {
                                        m_bIsValid = false;
                                        //No intersections. isValid returns 0, the rest functions should not be called 
                                        return;
                                    }
                                }
                                else if (pc1.endPoint().isEqualTo(pc2.startPoint()) && pc2.endPoint().isEqualTo(pc1.startPoint()))
                                {
                                    startParam1 = interval1.lowerBound();
                                    startParam2 = interval2.upperBound();
                                    endParam1 = interval1.upperBound();
                                    endParam2 = interval2.lowerBound();
                                }
                                else
                                {
                                    // With the same reference direction, the parameters compare
                                    // directly, so the common interval serves both curves. For
                                    // example, [0,π] and [π/2,2π] give [π/2,π] on each.
                                    RegionInterval overlap1 = new RegionInterval();
                                    if (interval1.intersectWith(interval2, ref overlap1))
                                    {
                                        startParam1 = startParam2 = overlap1.lowerBound();
                                        endParam1 = endParam2 = overlap1.upperBound();
                                    }
                                    else
                                    {
                                        m_bIsValid = false;
                                        //No intersections. isValid returns 0, the rest functions should not be called 
                                        return;
                                    }                                   
                                }
                            }
                            else if (!pc1.isClosed() && pc2.isClosed())
                            {
                                // Open arc against a full circle: the arc's endpoints are measured
                                // on the circle, with 2π added if the end comes out below the
                                // start.
                                RegionPoint2D sp1 = new RegionPoint2D(), ep1 = new RegionPoint2D();
                                pc1.hasStartPoint(ref sp1);
                                pc1.hasEndPoint(ref ep1);
                                startParam1 = pc1.paramOf(sp1);
                                endParam1 = pc1.paramOf(ep1);
                                startParam2 = pc2.paramOf(sp1);
                                endParam2 = pc2.paramOf(ep1);
                                if (endParam2 < startParam2)
                                {
                                    endParam2 += 2.0 * Math.PI;
                                }
                            }
                            else if (pc1.isClosed() && !pc2.isClosed())
                            {
                                // Full circle against an open arc: the arc's endpoints are
                                // measured on the circle, with the 2π wrap applied to curve1's
                                // parameters.
                                RegionPoint2D sp2 = new RegionPoint2D(), ep2 = new RegionPoint2D();
                                pc2.hasStartPoint(ref sp2);
                                pc2.hasEndPoint(ref ep2);
                                startParam1 = pc1.paramOf(sp2);
                                endParam1 = pc1.paramOf(ep2);
                                if (endParam1 < startParam1)
                                {
                                    endParam1 += 2.0 * Math.PI;
                                }
                                startParam2 = pc2.paramOf(sp2);
                                endParam2 = pc2.paramOf(ep2);
                            }

                            // Every branch that reaches here stores both ends of the shared span
                            // as two points.
                            RegionXPoint xPoint1 = new RegionXPoint(startParam1, startParam2, 0, 0, m_Tolerance.equalReal());
                            RegionXPoint xPoint2 = new RegionXPoint(endParam1, endParam2, 0, 0, m_Tolerance.equalReal());

                            // config1 is marked kOverlapStart or kOverlapEnd when curve2's
                            // parameter sits at its interval's lower or upper bound, and config2
                            // likewise from curve1's parameter. A point that matches no bound
                            // keeps the configuration it was constructed with.
                            if (CommonTol.EqualDouble(startParam2, interval2.lowerBound(), m_Tolerance.equalReal()))
                            {
                                xPoint1.setConfig1(RegionXPoint.EGeXConfig.kOverlapStart);
                            }
                            if (CommonTol.EqualDouble(startParam2, interval2.upperBound(), m_Tolerance.equalReal()))
                            {
                                xPoint1.setConfig1(RegionXPoint.EGeXConfig.kOverlapEnd);
                            }
                            if (CommonTol.EqualDouble(endParam2, interval2.lowerBound(), m_Tolerance.equalReal()))
                            {
                                xPoint2.setConfig1(RegionXPoint.EGeXConfig.kOverlapStart);
                            }
                            if (CommonTol.EqualDouble(endParam2, interval2.upperBound(), m_Tolerance.equalReal()))
                            {
                                xPoint2.setConfig1(RegionXPoint.EGeXConfig.kOverlapEnd);
                            }
                            if (CommonTol.EqualDouble(startParam1, interval1.lowerBound(), m_Tolerance.equalReal()))
                            {
                                xPoint1.setConfig2(RegionXPoint.EGeXConfig.kOverlapStart);
                            }
                            if (CommonTol.EqualDouble(startParam1, interval1.upperBound(), m_Tolerance.equalReal()))
                            {
                                xPoint1.setConfig2(RegionXPoint.EGeXConfig.kOverlapEnd);
                            }
                            if (CommonTol.EqualDouble(endParam1, interval1.lowerBound(), m_Tolerance.equalReal()))
                            {
                                xPoint2.setConfig2(RegionXPoint.EGeXConfig.kOverlapStart);
                            }
                            if (CommonTol.EqualDouble(endParam1, interval1.upperBound(), m_Tolerance.equalReal()))
                            {
                                xPoint2.setConfig2(RegionXPoint.EGeXConfig.kOverlapEnd);
                            }
                            m_Intersections.append(xPoint1);
                            m_Intersections.append(xPoint2); 
                        }                       
                    }
                    else
                    {
                        // Distinct circles intersect at zero, one or two points, which the shared
                        // block after the chain filters.
                        pc1.intersectWith(pc2, ref overlapCount, ref pt1, ref pt2, m_Tolerance);
                    }
                    // The flag is set for every circle-circle case, including co-circular overlap.
                    // In that case overlapCount stays 0, so the shared block only marks the result
                    // valid.
                    intByLinearEntCircArc = true;
                }
                else if (m_pCurve1.isKindOf(RegionEntity.Type.kLinearEnt) && m_pCurve2.isKindOf(RegionEntity.Type.kLinearEnt))
                {
                    RegionLinearEnt pl1 = m_pCurve1 as RegionLinearEnt;
                    RegionLinearEnt pl2 = m_pCurve2 as RegionLinearEnt;
                    if (pl1 == null || pl2 == null)
                    {
                        throw new NullReferenceException();
                    }
                    RegionLinearEnt pOverlap = null;
                    // When the lines overlap, pOverlap receives the shared linear piece, and its
                    // ends become the stored points.
                    if (pl1.isOverlapWith(pl2, ref pOverlap, m_Tolerance))
                    {
                        if (pOverlap == null)
                        {
                            throw new NullReferenceException();
                        }
                        RegionBuilder rb = RegionBuilder.Object();
                        if(rb == null)
                        {
                            throw new InvalidCastException();
                        }
                        // While the builder's operation is kTrimRegion and neither line is a ray,
                        // no overlap point is stored, so overlapping lines end valid with no
                        // points.
                        if (rb.operation() != RegionBuilder.Operation.kTrimRegion || pl1.type() == RegionEntity.Type.kRay || pl2.type() == RegionEntity.Type.kRay)
                        {
                            RegionPoint2D sp = new RegionPoint2D(), ep = new RegionPoint2D();
                            bool hsp, hep;
                            hsp = pOverlap.hasStartPoint(ref sp);
                            hep = pOverlap.hasEndPoint(ref ep);
                            // A bounded overlap gives two points, with configurations set against
                            // interval bounds as in the co-circular case.
                            if (hsp && hep)
                            {
                                double startParam1, startParam2, endParam1, endParam2;
                                startParam1 = m_pCurve1.paramOf(sp, m_Tolerance);
                                startParam2 = m_pCurve2.paramOf(sp, m_Tolerance);
                                endParam1 = m_pCurve1.paramOf(ep, m_Tolerance);
                                endParam2 = m_pCurve2.paramOf(ep, m_Tolerance);
                                RegionXPoint xp1 = new RegionXPoint(startParam1, startParam2, 0, 0, m_Tolerance.equalReal());
                                RegionXPoint xp2 = new RegionXPoint(endParam1, endParam2, 0, 0, m_Tolerance.equalReal());
                                if (CommonTol.EqualDouble(startParam2, interval2.lowerBound(), m_Tolerance.equalReal()))
                                {
                                    xp1.setConfig1(RegionXPoint.EGeXConfig.kOverlapStart);
                                }
                                if (CommonTol.EqualDouble(startParam2, interval2.upperBound(), m_Tolerance.equalReal()))
                                {
                                    xp1.setConfig1(RegionXPoint.EGeXConfig.kOverlapEnd);
                                }
                                if (CommonTol.EqualDouble(endParam2, interval2.lowerBound(), m_Tolerance.equalReal()))
                                {
                                    xp2.setConfig1(RegionXPoint.EGeXConfig.kOverlapStart);
                                }
                                if (CommonTol.EqualDouble(endParam2, interval2.upperBound(), m_Tolerance.equalReal()))
                                {
                                    xp2.setConfig1(RegionXPoint.EGeXConfig.kOverlapEnd);
                                }
                                if (CommonTol.EqualDouble(startParam1, interval1.lowerBound(), m_Tolerance.equalReal()))
                                {
                                    xp1.setConfig2(RegionXPoint.EGeXConfig.kOverlapStart);
                                }
                                if (CommonTol.EqualDouble(startParam1, interval1.upperBound(), m_Tolerance.equalReal()))
                                {
                                    xp1.setConfig2(RegionXPoint.EGeXConfig.kOverlapEnd);
                                }
                                if (CommonTol.EqualDouble(endParam1, interval1.lowerBound(), m_Tolerance.equalReal()))
                                {
                                    xp2.setConfig2(RegionXPoint.EGeXConfig.kOverlapStart);
                                }
                                if (CommonTol.EqualDouble(endParam1, interval1.upperBound(), m_Tolerance.equalReal()))
                                {
                                    xp2.setConfig2(RegionXPoint.EGeXConfig.kOverlapEnd);
                                }
                                m_Intersections.append(xp1);
                                m_Intersections.append(xp2);
                            }
                            else if (hsp && !hep)
                            {
                                double startParam1, startParam2;
                                startParam1 = m_pCurve1.paramOf(sp, m_Tolerance);
                                startParam2 = m_pCurve2.paramOf(sp, m_Tolerance);
                                RegionXPoint xp1 = new RegionXPoint(startParam1, startParam2, 0, 0, m_Tolerance.equalReal());
                                if (CommonTol.EqualDouble(startParam2, interval2.lowerBound(), m_Tolerance.equalReal()))
                                {
                                    xp1.setConfig1(RegionXPoint.EGeXConfig.kOverlapStart);
                                }
                                else
                                {
                                    xp1.setConfig1(RegionXPoint.EGeXConfig.kOverlapEnd);
                                }
                                if (CommonTol.EqualDouble(startParam1, interval1.lowerBound(), m_Tolerance.equalReal()))
                                {
                                    xp1.setConfig2(RegionXPoint.EGeXConfig.kOverlapStart);
                                }
                                else
                                {
                                    xp1.setConfig2(RegionXPoint.EGeXConfig.kOverlapEnd);
                                }
                                m_Intersections.append(xp1);
                            }
                            else if(!hsp && hep)
                            {
                                double endParam1, endParam2;
                                endParam1 = m_pCurve1.paramOf(ep, m_Tolerance);
                                endParam2 = m_pCurve2.paramOf(ep, m_Tolerance);
                                RegionXPoint xp2 = new RegionXPoint(endParam1, endParam2, 0, 0, m_Tolerance.equalReal());
                                if (CommonTol.EqualDouble(endParam2, interval2.lowerBound(), m_Tolerance.equalReal()))
                                {
                                    xp2.setConfig1(RegionXPoint.EGeXConfig.kOverlapStart);
                                }
                                else
                                {
                                    xp2.setConfig1(RegionXPoint.EGeXConfig.kOverlapEnd);
                                }
                                if (CommonTol.EqualDouble(endParam1, interval1.lowerBound(), m_Tolerance.equalReal()))
                                {
                                    xp2.setConfig2(RegionXPoint.EGeXConfig.kOverlapStart);
                                }
                                else
                                {
                                    xp2.setConfig2(RegionXPoint.EGeXConfig.kOverlapEnd);
                                }
                                m_Intersections.append(xp2);
                            }
                                    
                        }
                        pOverlap = null;
                    }
                    else
                    {
                        CommonArray<double> params1 = new CommonArray<double>(), params2 = new CommonArray<double>();
                        // Lines that do not overlap fill two parameter lists, and only the first
                        // entry of each is stored.
                        if (pl1.intersectWith(pl2, ref params1, ref params2, m_Tolerance))
                        {
                            RegionXPoint xp = new RegionXPoint(params1[0], params2[0], 0, 0, m_Tolerance.equalReal());
                            m_Intersections.append(xp);
                        }
                    }
                    intByLinearEntCircArc = true;
                }
                else if (m_pCurve1.isKindOf(RegionEntity.Type.kEllipArc) && m_pCurve2.isKindOf(RegionEntity.Type.kLinearEnt))
                {
                    // Ellipse and line fill pt1 and pt2 like the circle-line case; a failed cast
                    // raises InvalidCastException.
                    RegionEllipArc pe = m_pCurve1 as RegionEllipArc;
                    RegionLinearEnt pl = m_pCurve2 as RegionLinearEnt;
                    if (pe == null || pl == null)
                    {
                        throw new InvalidCastException();
                    }
                    pe.intersectWith(pl, ref overlapCount, ref pt1, ref pt2, m_Tolerance);
                    intByLinearEntCircArc = true;
                }
                else if (m_pCurve1.isKindOf(RegionEntity.Type.kLinearEnt) && m_pCurve2.isKindOf(RegionEntity.Type.kEllipArc))
                {
                    RegionEllipArc pe = m_pCurve2 as RegionEllipArc;
                    RegionLinearEnt pl = m_pCurve1 as RegionLinearEnt;
                    if (pe == null || pl == null)
                    {
                        throw new InvalidCastException();
                    }
                    pe.intersectWith(pl, ref overlapCount, ref pt1, ref pt2, m_Tolerance);
                    intByLinearEntCircArc = true;
                }
                // The shared finish for line, circle and ellipse cases. Each found point is
                // measured on both curves with paramOf and kept only when both parameters fall in
                // the curves' intervals. The second point gets indices 1,1. The result is marked
                // valid even when nothing is kept.
                if (intByLinearEntCircArc)
                {    
                    if (overlapCount == 2)
                    {
                        double param1, param2;
                        param1 = m_pCurve1.paramOf(pt1, m_Tolerance);
                        param2 = m_pCurve2.paramOf(pt1, m_Tolerance);
                        if (interval1.contains(param1) && interval2.contains(param2))
                        {
                            m_Intersections.append(new RegionXPoint(param1, param2, 0, 0, m_Tolerance.equalReal()));
                        }
                        param1 = m_pCurve1.paramOf(pt2, m_Tolerance);
                        param2 = m_pCurve2.paramOf(pt2, m_Tolerance);
                        if (interval1.contains(param1) && interval2.contains(param2))
                        {
                            m_Intersections.append(new RegionXPoint(param1, param2, 1, 1, m_Tolerance.equalReal()));
                        }
                    }
                    else if (overlapCount == 1)
                    {
                        double param1, param2;
                        param1 = m_pCurve1.paramOf(pt1, m_Tolerance);
                        param2 = m_pCurve2.paramOf(pt1, m_Tolerance);
                        if (interval1.contains(param1) && interval2.contains(param2))
                        {
                            m_Intersections.append(new RegionXPoint(param1, param2, 0, 0, m_Tolerance.equalReal()));
                        }
                    }
                    m_bIsValid = true;
                    return;
                }
                else if(m_pCurve1.isKindOf(RegionEntity.Type.kCompositeCurve))
                {
                    intersectionCompositeCurve(true);
                    m_bIsValid = true;
                }
                else if(m_pCurve2.isKindOf(RegionEntity.Type.kCompositeCurve))
                {
                    intersectionCompositeCurve(false);
                    m_bIsValid = true;
                }
                else if(m_pCurve1.isKindOf(RegionEntity.Type.kOffsetCurve))
                {
                    RegionOffsetCurve pcoc = m_pCurve1 as RegionOffsetCurve;
                    if(pcoc == null)
                    {
                        throw new InvalidCastException();
                    }
                    RegionCurve pTempCurve = pcoc.getOffsetCurve();
                    if(pTempCurve == null)
                    {
                        throw new NullReferenceException();
                    }
                    RegionPointOnCurve pCurve1 = new RegionPointOnCurve(pTempCurve), pCurve2 = new RegionPointOnCurve(m_pCurve2);
                    RegionCurveCurveInt temp = new RegionCurveCurveInt(pTempCurve, m_pCurve2, m_Tolerance);
                    int intNumLocal = temp.numIntPoints();
                    for(int i = 0; i < intNumLocal; i++)
                    {
                        temp.getPointOnCurve1(i, ref pCurve1);
                        temp.getPointOnCurve2(i, ref pCurve2);
                        if(interval1.contains(pCurve1.parameter()) && interval2.contains(pCurve2.parameter()))
                        {
                            m_Intersections.append(new RegionXPoint(pCurve1.parameter(), pCurve2.parameter(), i, i, m_Tolerance.equalReal()));
                        }
                    }
                    m_bIsValid = true;
                }
                else if(m_pCurve2.isKindOf(RegionEntity.Type.kOffsetCurve))
                {
                    RegionOffsetCurve pcoc = m_pCurve2 as RegionOffsetCurve;
                    if (pcoc == null)
                    {
                        throw new InvalidCastException();
                    }
                    RegionCurve pTempCurve = pcoc.getOffsetCurve();
                    if (pTempCurve == null)
                    {
                        throw new NullReferenceException();
                    }
                    RegionPointOnCurve pCurve1 = new RegionPointOnCurve(m_pCurve1), pCurve2 = new RegionPointOnCurve(pTempCurve);
                    RegionCurveCurveInt temp = new RegionCurveCurveInt(m_pCurve1, pTempCurve, m_Tolerance);
                    int intNumLocal = temp.numIntPoints();
                    for (int i = 0; i < intNumLocal; i++)
                    {
                        temp.getPointOnCurve1(i, ref pCurve1);
                        temp.getPointOnCurve2(i, ref pCurve2);
                        if (interval1.contains(pCurve1.parameter()) && interval2.contains(pCurve2.parameter()))
                        {
                            m_Intersections.append(new RegionXPoint(pCurve1.parameter(), pCurve2.parameter(), i, i, m_Tolerance.equalReal()));
                        }
                    }
                    m_bIsValid = true;
                }
            }
            catch
            {
                throw new InvalidOperationException();
            }
        }
        
        /// <summary>
        /// Recognises kCurveCurveInt and defers every other kind to the base class.
        /// </summary>
        public override bool isKindOf(Type entityType)
        {
            return (entityType == RegionEntity.Type.kCurveCurveInt) || base.isKindOf(entityType);
        }

        public override RegionEntity.Type type()
        {
            return RegionEntity.Type.kCurveCurveInt;
        }

        /// <summary>
        /// Returns an independent intersector built through the copy constructor, including the
        /// cached results.
        /// </summary>
        public override RegionEntity Copy()
        {
            return new RegionCurveCurveIntImpl(this);       
        }

        /// <summary>
        /// Accepts only another RegionCurveCurveIntImpl; any other entity raises
        /// InvalidCastException.
        /// </summary>
        public override void CopyFrom(RegionEntity pEntity)
        {
            RegionCurveCurveIntImpl pRegionCCI = pEntity as RegionCurveCurveIntImpl;
            if(pRegionCCI == null)
            {
                throw new InvalidCastException();
            }
            SelfCopyOperator(pRegionCCI);
        }

        /// <summary>
        /// Another entity type gives false. Otherwise only the curve pairs are compared, and flags
        /// and intersections are ignored.
        /// </summary>
        public override bool isEqualTo(RegionEntity entity, CommonTol? tol = null)
        {
            RegionCurveCurveIntImpl pRegionCCI = entity as RegionCurveCurveIntImpl;
            if(pRegionCCI == null)
            {
                return false;
            }
            return m_RegionCurvePair.isEqualTo(pRegionCCI.m_RegionCurvePair, tol);
        }

        /// <summary>
        /// Moves the curves only; cached intersections and m_bIsValid are left as they are.
        /// </summary>
        public override void transformBy(RegionMatrix2D matrix)
        {
            m_RegionCurvePair.transformBy(matrix);
        }

        /// <summary>
        /// A point is on the intersector when it lies on each curve that is present. With both
        /// curves null, the result is true. No computation is triggered.
        /// </summary>
        public override bool isOn(RegionPoint2D point, CommonTol? tol = null)
        {
            if (m_pCurve1 != null && !m_pCurve1.isOn(point, tol))
            {
                return false;
            }
            if (m_pCurve2 != null && !m_pCurve2.isOn(point, tol))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Ignores tol and returns the flag without computing, so it reads false before the first
        /// query even when the curves do intersect.
        /// </summary>
        public override bool isValid(CommonTol? tol = null)
        {
            return m_bIsValid;
        }

        /// <summary>
        /// Resets the validity and swap flags and empties the list before replacing the curves, so
        /// the next query recomputes from scratch and an earlier swap cannot flip the new results.
        /// </summary>
        public virtual void set(RegionCurve curve1, RegionCurve curve2, CommonTol? tol = null)
        {
            m_bIsValid = false;
            m_bSwitchOrder = false;
            m_bSameGeometry = ReferenceEquals(curve1, curve2);
            m_Intersections.Clear();
            PairSet(curve1, curve2, tol);
        }

        public virtual void set(RegionCurve curve1, RegionCurve curve2, RegionInterval range1, RegionInterval range2, CommonTol? tol = null)
        {
            m_bIsValid = false;
            m_bSwitchOrder = false;
            m_bSameGeometry = ReferenceEquals(curve1, curve2);
            m_Intersections.Clear();
            PairSet(curve1, curve2, range1, range2, tol);
        }

        public virtual ClassType classType()
        {
            return ClassType.kCurveCurveInt2d;
        }

        /// <summary>
        /// Computes on demand. When compute() leaves the flag false (disjoint boxes, an unhandled
        /// pair), each call computes again and returns 0.
        /// </summary>
        public virtual int numIntPoints()
        {
            if (!m_bIsValid)
            {
                compute();
            }
            return m_Intersections.Count();
        }

        /// <summary>
        /// Evaluates the point on curve1 at parameter1, unless curve1 is a composite; then it uses
        /// curve2 at parameter2 if that is not a composite, and falls back to curve1 when both are.
        /// An out-of-range index returns a default RegionPoint2D.
        /// </summary>
        public virtual RegionPoint2D intPoint(int intNum)
        {
            if (m_pCurve1 == null || m_pCurve2 == null)
            {
                throw new InvalidOperationException();
            }
            if (!m_bIsValid)
            {
                compute();
            }
            if (intNum >= 0 && intNum < m_Intersections.Count())
            {
                RegionXPoint intPointXp = m_Intersections.ElementAt(intNum);
                double param = intPointXp.parameter1();
                if (m_pCurve1.type() != RegionEntity.Type.kCompositeCurve)
                {
                    return m_pCurve1.evalPoint(param);
                }
                else if (m_pCurve2.type() != RegionEntity.Type.kCompositeCurve)
                {
                    param = intPointXp.parameter2();
                    return m_pCurve2.evalPoint(param);
                }
                return m_pCurve1.evalPoint(param);
            }
            return new RegionPoint2D();
        }

        /// <summary>
        /// Appends to the caller's list without clearing it, one intPoint per stored intersection.
        /// </summary>
        public void getIntPoints(ref CommonArray<RegionPoint2D> intPoints)
        {
            if (m_pCurve1 == null || m_pCurve2 == null)
            {
                throw new InvalidOperationException();
            }
            if (!m_bIsValid)
            {
                compute();
            }
            int intNumLoacl = m_Intersections.Count();
            for (int i = 0; i < intNumLoacl; i++)
            {
                intPoints.AddLast(intPoint(i));
            }
        }

        /// <summary>
        /// Returns parameters in the caller's order. For example, stored (0.3, 1.7) with
        /// m_bSwitchOrder set gives param1 = 1.7 and param2 = 0.3. An out-of-range index leaves
        /// both unchanged.
        /// </summary>
        public void getIntParams(int intNum, ref double param1, ref double param2)
        {
            if (m_pCurve1 == null || m_pCurve2 == null)
            {
                throw new InvalidOperationException();
            }
            if (!m_bIsValid)
            {
                compute();
            }
            if (intNum >= 0 && intNum < m_Intersections.Count())
            {
                RegionXPoint XP = m_Intersections.ElementAt(intNum);
                if (!m_bSwitchOrder)
                {
                    param1 = XP.parameter1();
                    param2 = XP.parameter2();
                }   
                else
                {
                    param1 = XP.parameter2();
                    param2 = XP.parameter1();
                }       
                return;
            }
        }

        /// <summary>
        /// Sets the parameter, swapped when the order is switched, and then the curve to the stored
        /// m_pCurve1. An out-of-range index leaves pointOnCurve as it was.
        /// </summary>
        public void getPointOnCurve1(int intNum, ref RegionPointOnCurve pointOnCurve)
        {
            if (m_pCurve1 == null || m_pCurve2 == null)
            {
                throw new InvalidOperationException();
            }
            if (!m_bIsValid)
            {
                compute();
            }
            if (intNum >= 0 && intNum < m_Intersections.Count())
            {
                if (!m_bSwitchOrder)
                {
                    pointOnCurve.setParameter(m_Intersections.ElementAt(intNum).parameter1());
                }
                else
                {
                    pointOnCurve.setParameter(m_Intersections.ElementAt(intNum).parameter2());
                }          
                pointOnCurve.setCurve(m_pCurve1);
            }
        }

        /// <summary>
        /// Mirrors getPointOnCurve1, with the swapped parameter choice and the stored m_pCurve2.
        /// </summary>
        public void getPointOnCurve2(int intNum, ref RegionPointOnCurve pointOnCurve)
        {
            if (m_pCurve1 == null || m_pCurve2 == null)
            {
                throw new InvalidOperationException();
            }
            if (!m_bIsValid)
            {
                compute();
            }
            if (intNum >= 0 && intNum < m_Intersections.Count())
            {
                if (!m_bSwitchOrder)
                {
                    pointOnCurve.setParameter(m_Intersections.ElementAt(intNum).parameter2());
                }
                else
                {
                    pointOnCurve.setParameter(m_Intersections.ElementAt(intNum).parameter1());
                }              
                pointOnCurve.setCurve(m_pCurve2);
            }
        }

        /// <summary>
        /// Classifies the point on first request and reports config1 and config2 in the caller's
        /// order, swapping the two outputs when m_bSwitchOrder is set. An out-of-range index leaves
        /// both outputs untouched.
        /// </summary>
        public void getIntConfigs(int intNum, ref RegionXPoint.EGeXConfig config1to2, ref RegionXPoint.EGeXConfig config2to1)
        {
            if (m_pCurve1 == null || m_pCurve2 == null)
            {
                throw new InvalidOperationException();
            }
            if (!m_bIsValid)
            {
                compute();
            }
            if (intNum >= 0 && intNum < m_Intersections.Count())
            {
                RegionXPoint rxp = m_Intersections.ElementAt(intNum);
                if (rxp.isNotConfigured())
                {
                    configureIntersectionPoint(intNum);
                }
                if (!m_bSwitchOrder)
                {
                    rxp.getConfigs(ref config1to2, ref config2to1);
                }
                else
                {
                    rxp.getConfigs(ref config2to1, ref config1to2);
                }
            }
        }

        /// <summary>
        /// Classifies the point on first request; an out-of-range index gives false.
        /// </summary>
        public virtual bool isTangential(int intNum)
        {
            if (m_pCurve1 == null || m_pCurve2 == null)
            {
                throw new InvalidOperationException();
            }
            if (!m_bIsValid)
            {
                compute();
            }
            if (intNum >= 0 && intNum < m_Intersections.Count())
            {
                RegionXPoint rxp = m_Intersections.ElementAt(intNum);
                if (rxp.isNotConfigured())
                {
                    configureIntersectionPoint(intNum);
                }
                return rxp.isTangential();
            }
            return false;
        }

        /// <summary>
        /// Same as isTangential but reads the crossing flag.
        /// </summary>
        public virtual bool isTransversal(int intNum)
        {
            if (m_pCurve1 == null || m_pCurve2 == null)
            {
                throw new InvalidOperationException();
            }
            if (!m_bIsValid)
            {
                compute();
            }
            if (intNum >= 0 && intNum < m_Intersections.Count())
            {
                RegionXPoint rxp = m_Intersections.ElementAt(intNum);
                if (rxp.isNotConfigured())
                {
                    configureIntersectionPoint(intNum);
                }
                return rxp.isTransversal();
            }
            return false;
        }

        /// <summary>
        /// Returns the tolerance stored with the point, which is the equalReal value in effect when
        /// the point was built, or 0.0 for an out-of-range index.
        /// </summary>
        public double intPointTol(int intNum)
        {
            if (m_pCurve1 == null || m_pCurve2 == null)
            {
                throw new InvalidOperationException();
            }
            if (!m_bIsValid)
            {
                compute();
            }
            if (intNum >= 0 && intNum < m_Intersections.Count())
            {
                return m_Intersections.ElementAt(intNum).tolerance();
            }
            return 0.0;
        }

        /// <summary>
        /// Returns 0 instead of throwing when a curve is missing. It classifies every unconfigured
        /// point before counting the ones whose isOverlap is true.
        /// </summary>
        public virtual int overlapCount()
        { 
            if (m_pCurve1 == null || m_pCurve2 == null)
            {
                return 0;
            }
            if (!m_bIsValid)
            {
                compute();
            }
            int count = 0;
            for (int i = 0; i < m_Intersections.Count(); i++)
            {
                RegionXPoint rxp = m_Intersections.ElementAt(i);
                if (rxp.isNotConfigured())
                {
                    configureIntersectionPoint(i);
                }
                if (rxp.isOverlap())
                {
                    count++;
                }
            }
            return count;
        }
        // Returns true when the curves run the same way at the first overlap point, or when there is no overlap
        public virtual bool overlapDirection()
        {
            // Takes the first overlap point in stored order and uses the first entry that
            // evalPoint fills for derivative order 1 on each curve. The curves run the same way
            // when the product of those vectors is positive.
            if (m_pCurve1 == null || m_pCurve2 == null)
            {
                return false;
            }
            if (!m_bIsValid)
            {
                compute();
            }
            RegionXPoints points = new RegionXPoints();
            if (getOverlapPoints(ref points) == 0)
            {
                return true;
            }
            RegionXPoint rxp = points.ElementAt(0);
            CommonArray<RegionVector2D> n1 = new CommonArray<RegionVector2D>();
            CommonArray<RegionVector2D> n2 = new CommonArray<RegionVector2D>();
            m_pCurve1.evalPoint(rxp.parameter1(), 1, ref n1);
            m_pCurve2.evalPoint(rxp.parameter2(), 1, ref n2);
            return n1.ElementAt(0) * n2.ElementAt(0) > 0;
        }

        /// <summary>
        /// Finds overlap point overlapNum and, from its configuration, looks up a neighbouring
        /// point by index to bound the range. Both ranges are left unchanged when overlapNum is at
        /// or past the number of overlap points, or when the neighbour index is out of bounds.
        /// </summary>
        public virtual void getOverlapRanges(int overlapNum, ref RegionInterval range1, ref RegionInterval range2)
        {
            if (m_pCurve1 == null || m_pCurve2 == null)
            {
                throw new InvalidOperationException();
            }
            if (!m_bIsValid)
            {
                compute();
            }
            RegionXPoints points = new RegionXPoints();
            // The bound checks below use the total number of stored intersections, not the overlap
            // count. For example, index1() = 2 with 5 stored points gives 3 < 4, so the lookup
            // runs.
            int ptsCount = m_Intersections.Count();
            if (getOverlapPoints(ref points) <= overlapNum)
            {
                return;        
            }
            RegionXPoint rxp = points.ElementAt(overlapNum);
            RegionXPoint rxpt = new RegionXPoint();
            RegionXPoint.EGeXConfig configtoCurve2 = RegionXPoint.EGeXConfig.kNotDefined;
            RegionXPoint.EGeXConfig configtoCurve1 = RegionXPoint.EGeXConfig.kNotDefined;
            // Fills config1 into configtoCurve2 and config2 into configtoCurve1, matching the
            // order getIntConfigs uses when unswapped.
            rxp.getConfigs(ref configtoCurve2, ref configtoCurve1);
            if (configtoCurve2 == RegionXPoint.EGeXConfig.kLeftOverlap || configtoCurve2 == RegionXPoint.EGeXConfig.kRightOverlap)
            {
                int indexTemp = rxp.index1() + 1;
                if (indexTemp < ptsCount - 1)
                {
                    points.lookup(indexTemp, true, ref rxpt);
                    if (!m_bSwitchOrder)
                    {
                        range1.set(rxp.parameter1(), rxpt.parameter1());
                    }
                    else
                    {
                        range1.set(rxp.parameter2(), rxpt.parameter2());
                    }
                }
            }
            else if (configtoCurve1 == RegionXPoint.EGeXConfig.kOverlapLeft || configtoCurve1 == RegionXPoint.EGeXConfig.kOverlapRight)
            {
                int indexTemp = rxp.index1() - 1;
                if (indexTemp >= 0)
                {
                    points.lookup(indexTemp, true, ref rxpt);
                    if (!m_bSwitchOrder)
                    {
                        range1.set(rxpt.parameter1(), rxp.parameter1());
                    }
                    else
                    {
                        range1.set(rxpt.parameter2(), rxp.parameter2());
                    }
                }
            }

            if (configtoCurve2 == RegionXPoint.EGeXConfig.kLeftOverlap || configtoCurve2 == RegionXPoint.EGeXConfig.kRightOverlap)
            {
                int indexTemp = rxp.index2() + 1;
                if (indexTemp < ptsCount - 1)
                {
                    points.lookup(indexTemp, false, ref rxpt);
                    if (!m_bSwitchOrder)
                    {
                        range2.set(rxp.parameter1(), rxpt.parameter1());
                    }
                    else
                    {
                        range2.set(rxp.parameter2(), rxpt.parameter2());
                    }
                }
            }
            else if (configtoCurve2 == RegionXPoint.EGeXConfig.kOverlapLeft || configtoCurve2 == RegionXPoint.EGeXConfig.kOverlapRight)
            {
                int indexTemp = rxp.index2() - 1;
                if (indexTemp >= 0)
                {
                    points.lookup(indexTemp, false, ref rxpt);
                    if (!m_bSwitchOrder)
                    {
                        range2.set(rxpt.parameter1(), rxp.parameter1());
                    }
                    else
                    {
                        range2.set(rxpt.parameter2(), rxp.parameter2());
                    }
                }
            }
        }

        /// <summary>
        /// Swaps the pair and toggles the flag, so calling it twice restores both. Stored
        /// parameters are not rewritten; queries swap them when they read them.
        /// </summary>
        public void changeCurveOrder()
        {
            switchOrder();
            m_bSwitchOrder = !m_bSwitchOrder;
        }
        
        public bool isOrderChanged()
        {
            return m_bSwitchOrder;
        }

        /// <summary>
        /// Sorts the stored list by the caller's first curve, which is the stored second curve when
        /// the order is switched. Sorting renumbers the indices that every intNum query uses.
        /// </summary>
        public virtual void orderWrt1()
        {
            if (m_pCurve1 == null || m_pCurve2 == null)
            {
                throw new InvalidOperationException();
            }
            if (!m_bIsValid)
            {
                compute();
            }
            if (!m_bSwitchOrder)
            {
                m_Intersections.orderPoints(RegionXPoints.Order.kWrtFirst);
            }
            else
            {
                m_Intersections.orderPoints(RegionXPoints.Order.kWrtSecond);
            }
        }

        /// <summary>
        /// Sorts by the caller's second curve, with the same swap rule and the same renumbering.
        /// </summary>
        public virtual void orderWrt2()
        {
            if (m_pCurve1 == null || m_pCurve2 == null)
            {
                throw new InvalidOperationException();
            }
            if (!m_bIsValid)
            {
                compute();
            }
            if (!m_bSwitchOrder)
            {
                m_Intersections.orderPoints(RegionXPoints.Order.kWrtSecond);
            }
            else
            {
                m_Intersections.orderPoints(RegionXPoints.Order.kWrtFirst);
            }
        }
    }
}
