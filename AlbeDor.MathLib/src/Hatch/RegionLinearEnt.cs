/*
 * Shared geometry for straight curves stored as a base point m_Point and direction m_Dir, with
 * points at m_Point + t·m_Dir for t in the inherited m_Interval. Intersections with other linear
 * entities, circular arcs and elliptical arcs solve for parameters on both curves and keep a hit
 * only after isInBound accepts it on each side, snapping near-end values onto the bound. Point
 * queries chain getClosestPointTo, isOn and paramOf: a projection onto m_Dir gives a parameter,
 * which is clamped, evaluated and compared with the query point. Splitting, sampling, bounding
 * boxes and degeneracy checks all read the same members.
 */
using System;
using System.Linq;

namespace AlbeDor.MathLib.Hatch
{
    internal abstract class RegionLinearEnt : RegionCurve
    {
        /// <summary>
        /// intersectWith relies on this in the colinear case: a true result must come with a
        /// non-null overlapCurve, or intersectWith throws.
        /// </summary>
        public abstract bool isOverlapWith(RegionLinearEnt pLinearCurve, ref RegionLinearEnt overlapCurve, CommonTol tol = null);
        /// <summary>
        /// Base point of the carrier line; the point at parameter 0.
        /// </summary>
        protected RegionPoint2D m_Point = new RegionPoint2D();
        /// <summary>
        /// Direction of increasing parameter; parameters equal distances only while it has unit
        /// length.
        /// </summary>
        protected RegionVector2D m_Dir = new RegionVector2D();
        protected RegionLinearEnt() { }
        protected RegionLinearEnt(RegionInterval i) : base(i) { }
        protected RegionLinearEnt(RegionLinearEnt source) { SelfCopyOperator(source); }
        /// <summary>
        /// Copies the base curve state, then fresh copies of point and direction, so the two
        /// objects share no point or vector instance; copying onto itself does nothing.
        /// </summary>
        protected RegionLinearEnt CopyOperator(RegionLinearEnt source)
        {
            if (this != source)
            {
                base.SelfCopyOperator(source);
                m_Point = new RegionPoint2D(source.pointOnLine());
                m_Dir = new RegionVector2D(source.direction());
            }
            return this;
        }

        /// <summary>
        /// Same copy as CopyOperator without returning this, for use from constructors and
        /// CopyFrom.
        /// </summary>
        protected void SelfCopyOperator(RegionLinearEnt source)
        {
            if (this != source)
            {
                base.SelfCopyOperator(source);
                m_Point = new RegionPoint2D(source.pointOnLine());
                m_Dir = new RegionVector2D(source.direction());
            }
        }

        public override bool isKindOf(RegionEntity.Type entityType)
        {
            return (entityType == RegionEntity.Type.kLinearEnt || base.isKindOf(entityType));
        }

        public override RegionEntity.Type type()
        {
            return RegionEntity.Type.kLinearEnt;
        }

        /// <summary>
        /// Only the first parameter found on this curve is turned into a point; for a colinear
        /// overlap that is the parameter of the overlap's lower end.
        /// </summary>
        public virtual bool intersectWith(RegionLinearEnt linearCurve, ref RegionPoint2D intPoint, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            CommonArray<double> onThisLn = new CommonArray<double>();
            CommonArray<double> onOtherLn = new CommonArray<double>();

            if (intersectWith(linearCurve, ref onThisLn, ref onOtherLn, tol))
            {
                intPoint = evalPoint(onThisLn.ElementAt(0));
                return true;
            }

            return false;

        }

        /// <summary>
        /// Fills the arrays in matching order, one entry each for a point hit and two each for a
        /// colinear overlap. Only the first matching case is tried: this entity collapsed to a
        /// point, the other collapsed to a point, a crossing of non-parallel carriers, then
        /// colinear overlap; parallel but separate carriers end in false.
        /// </summary>
        public bool intersectWith(RegionLinearEnt pOtherCurveImpl, ref CommonArray<double> onThisLine, ref CommonArray<double> onOtherLine, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            if (m_Interval.isSingleton() || m_Dir.isZeroLength(tol))
            {
                RegionPoint2D pt = pointOnLine();

                double param = 0.0;
                if (pOtherCurveImpl.isOn(pt, ref param, tol))
                {
                    // A collapsed entity has only one parameter value, its lower bound.
                    onThisLine.append(m_Interval.lowerBound());
                    onOtherLine.append(param);
                    return true;
                }

            }
            else if (pOtherCurveImpl.m_Interval.isSingleton() || pOtherCurveImpl.direction().isZeroLength(tol))
            {

                RegionPoint2D pt = pOtherCurveImpl.pointOnLine();

                double param = 0.0;

                if (isOn(pt, ref param, tol))
                {
                    onThisLine.append(param);
                    onOtherLine.append(pOtherCurveImpl.m_Interval.lowerBound());
                    return true;
                }

            }
            else if (!isParallelTo(pOtherCurveImpl, tol))
            {
                // Solves m_Point + t·m_Dir = otherPoint + s·otherDir by cross products: t = (vect
                // × otherDir) / (m_Dir × otherDir). Example: this (0,0) direction (1,0), other
                // (2,-1) direction (0,1): denominator 1, vect (2,-1), numerator 1·2 - 0·(-1) = 2,
                // so t = 2 and hitPoint is (2,0).
                double d12 = m_Dir.x * pOtherCurveImpl.m_Dir.y - m_Dir.y * pOtherCurveImpl.m_Dir.x;
                RegionVector2D vect = pOtherCurveImpl.m_Point - m_Point;
                d12 = (pOtherCurveImpl.m_Dir.y * vect.x - pOtherCurveImpl.m_Dir.x * vect.y) / d12;

                RegionInterval ivl = new RegionInterval(m_Interval.lowerBound(), m_Interval.upperBound(), tol.equalReal());

                if (ivl.contains(d12))
                {
                    RegionPoint2D hitPoint = m_Point + d12 * m_Dir;
                    // The other curve's parameter is the distance from its base point, negated
                    // when the hit lies against its direction; this matches its parameter when its
                    // direction has unit length. In the example the distance is 1 and (0,1) points
                    // along (0,1), so d21 = 1.
                    double d21 = hitPoint.distanceTo(pOtherCurveImpl.m_Point);
                    if (!CommonTol.isZero(d21, tol.equalPoint()) && !(hitPoint - pOtherCurveImpl.m_Point).isCodirectionalTo(pOtherCurveImpl.m_Dir))
                        d21 = -d21;
                    // ivl is reused for the other curve's bounds; both parameters must be inside
                    // their own intervals for a hit.
                    ivl.@set(pOtherCurveImpl.m_Interval.lowerBound(), pOtherCurveImpl.m_Interval.upperBound());
                    if (ivl.contains(d21))
                    {
                        onThisLine.append(d12);
                        onOtherLine.append(d21);
                        return true;
                    }
                }

            }
            else if (isColinearTo(pOtherCurveImpl, tol))
            {
                // The overlap's two ends are evaluated to points and each point is mapped to a
                // parameter on both curves, giving two entries per array.
                RegionLinearEnt overlapCurve = null;
                if (isOverlapWith(pOtherCurveImpl, ref overlapCurve, tol))
                {
                    if (!(overlapCurve is null))
                    {
                        RegionInterval ivl = new RegionInterval();
                        overlapCurve.getInterval(ref ivl);
                        RegionPoint2D pt = overlapCurve.evalPoint(ivl.lowerBound());
                        RegionPoint2D pt_b = overlapCurve.evalPoint(ivl.upperBound());
                        overlapCurve = null;
                        onThisLine.append(paramOf(pt));
                        onThisLine.append(paramOf(pt_b));
                        onOtherLine.append(pOtherCurveImpl.paramOf(pt));
                        onOtherLine.append(pOtherCurveImpl.paramOf(pt_b));
                        return true;
                    }
                    else
                    {
                        // A true result from isOverlapWith without an overlap curve is raised as
                        // an error rather than reported as a miss.
                        throw new NullReferenceException();
                    }
                }
                else
                {
                    overlapCurve = null;
                }
            }
            return false;
        }

        /// <summary>
        /// Works with candidate points: each is turned into a parameter on both curves with paramOf
        /// and kept only when both isInBound calls accept it, so zero, one or two pairs are
        /// appended. The offsets of radius and sth along m_Dir are distances only when m_Dir has
        /// unit length.
        /// </summary>
        public bool intersectWith(RegionCircArc pCircArcImpl, ref CommonArray<double> onThisCurve, ref CommonArray<double> onOtherCurve, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            double thisParam = 0.0;
            double otherParam = 0.0;

            // isOn includes this entity's bounds, so this branch needs the center on the bounded
            // curve; the two hits are then the center ± radius along m_Dir.
            if (isOn(pCircArcImpl.center(), ref thisParam, tol))
            {
                RegionPoint2D point = pCircArcImpl.center() - m_Dir * pCircArcImpl.radius();
                thisParam = paramOf(point);
                otherParam = pCircArcImpl.paramOf(point);
                if (isInBound(ref thisParam, tol) && pCircArcImpl.isInBound(ref otherParam, tol))
                {
                    onThisCurve.append(thisParam);
                    onOtherCurve.append(otherParam);
                }
                point = pCircArcImpl.center() + m_Dir * pCircArcImpl.radius();
                thisParam = paramOf(point);
                otherParam = pCircArcImpl.paramOf(point);
                if (isInBound(ref thisParam, tol) && pCircArcImpl.isInBound(ref otherParam, tol))
                {
                    onThisCurve.append(thisParam);
                    onOtherCurve.append(otherParam);
                }
            }
            else
            {
                // th is the center's projection divided by |m_Dir|², so footPoint is the
                // perpendicular foot even for a non-unit direction. Example: m_Point (0,0), m_Dir
                // (1,0), center (3,4): th = 3, footPoint (3,0), d = 4.
                double th = (m_Dir.x * (pCircArcImpl.center().x - m_Point.x) + m_Dir.y * (pCircArcImpl.center().y - m_Point.y)) / (m_Dir.x * m_Dir.x + m_Dir.y * m_Dir.y);
                RegionPoint2D footPoint = m_Point + m_Dir * th;
                double d = footPoint.distanceTo(pCircArcImpl.center());
                // Farther than the radius beyond tolerance means the carrier misses the circle.
                if (d > pCircArcImpl.radius() && !CommonTol.EqualDouble(d, pCircArcImpl.radius(), tol.equalReal()))
                {
                    return false;
                }

                // Within tolerance of the radius the line is tangent and only the foot point is
                // tested.
                if (CommonTol.EqualDouble(d, pCircArcImpl.radius(), tol.equalReal()))
                {
                    thisParam = paramOf(footPoint);
                    otherParam = pCircArcImpl.paramOf(footPoint);

                    if (isInBound(ref thisParam, tol) && pCircArcImpl.isInBound(ref otherParam, tol))
                    {
                        onThisCurve.append(thisParam);
                        onOtherCurve.append(otherParam);
                    }
                }
                else
                {
                    // sth is the half-chord from Pythagoras; with radius 5 and d = 4 it is 3,
                    // giving hits (6,0) and (0,0) in the example.
                    double sth = System.Math.Sqrt(pCircArcImpl.radius() * pCircArcImpl.radius() - d * d);
                    RegionPoint2D hitPoint = footPoint + (m_Dir) * sth;
                    thisParam = paramOf(hitPoint);
                    otherParam = pCircArcImpl.paramOf(hitPoint);

                    if (isInBound(ref thisParam, tol) && pCircArcImpl.isInBound(ref otherParam, tol))
                    {
                        onThisCurve.append(thisParam);
                        onOtherCurve.append(otherParam);
                    }
                    hitPoint = footPoint - m_Dir * (sth);
                    thisParam = paramOf(hitPoint);
                    otherParam = pCircArcImpl.paramOf(hitPoint);

                    if (isInBound(ref thisParam, tol) && pCircArcImpl.isInBound(ref otherParam, tol))
                    {
                        onThisCurve.append(thisParam);
                        onOtherCurve.append(otherParam);
                    }
                }


                if (onThisCurve.length() != 0)
                {
                    return true;
                }
            }

            return onThisCurve.length() != 0;
        }

        /// <summary>
        /// Maps a copy of this curve into the ellipse's own frame, where the ellipse is x²/a² +
        /// y²/b² = 1, solves a quadratic in the line parameter and maps accepted hits back. An
        /// affine map sends m_Point + t·m_Dir to M(m_Point) + t·M(m_Dir), so roots on the copy are
        /// also parameters on this curve, which is why isInBound is called on this entity.
        /// </summary>
        public bool intersectWith(RegionEllipArc pEllipArc, ref CommonArray<double> onThisCurve, ref CommonArray<double> onOtherCurve, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            // capCoordSys maps ellipse-frame coordinates to world coordinates; its inverse takes
            // the copy into the ellipse frame.
            RegionMatrix2D capCoordSys = new RegionMatrix2D(pEllipArc.center(), pEllipArc.majorAxis(), pEllipArc.minorAxis());
            RegionMatrix2D wcsTOcaCoord = capCoordSys.inverse();

            // A copy is transformed so this entity keeps its world coordinates.
            RegionLinearEnt pLine = Copy() as RegionLinearEnt;

            if (pLine is null)
            {
                // 处理 pLine 为 null 的情况
                throw new NullReferenceException();
            }

            // 转换到椭圆坐标系
            pLine.transformBy(wcsTOcaCoord);
            double a = pEllipArc.majorRadius();
            double b = pEllipArc.minorRadius();

            RegionPoint2D v0 = pLine.pointOnLine();
            RegionVector2D dir = pLine.direction();

            // Substituting x = v0.x + t·dir.x and y = v0.y + t·dir.y into b²x² + a²y² - a²b² = 0
            // gives A1·t² + B1·t + C = 0. Example: a = 2, b = 1, v0 (0,0), dir (1,0): A1 = 1, B1 =
            // 0, C = -4, disc = 16, roots ±2, the ends of the major axis.
            double A1 = b * b * dir.x * dir.x + a * a * dir.y * dir.y;
            double B1 = 2.0 * (a * a * v0.y * dir.y + b * b * v0.x * dir.x);
            double C = a * a * v0.y * v0.y + b * b * v0.x * v0.x - a * a * b * b;

            // A double root of the quadratic appends at most one result and two real roots at
            // most two. The method reports true when the arrays hold a hit.
            double disc = B1 * B1 - 4 * A1 * C;
            double[] roots = CommonTol.isZero(disc, tol.equalReal()) ? new double[] { -B1 / (2 * A1) }
                : disc > 0 ? new double[] { (-B1 + System.Math.Sqrt(disc)) / (2 * A1), (-B1 - System.Math.Sqrt(disc)) / (2 * A1) }
                : new double[0];
            foreach (double root in roots)
            {
                double th = root;
                if (isInBound(ref th, tol))
                {
                    RegionPoint2D hitPoint = pLine.evalPoint(th);
                    // The hit is mapped back to world coordinates before the arc's own paramOf and
                    // bound test.
                    hitPoint.transformBy(capCoordSys);
                    double d = pEllipArc.paramOf(hitPoint, tol);

                    if (pEllipArc.isInBound(ref d, tol))
                    {
                        onThisCurve.append(th);
                        onOtherCurve.append(d);
                    }
                }
            }

            pLine = null;
            return onThisCurve.length() != 0;
        }

        /// <summary>
        /// Checks a parameter against the interval with tol.equalReal() slack and, when it lies
        /// within that slack of a bound, writes the bound back through param so callers get exact
        /// end parameters.
        /// </summary>
        public override bool isInBound(ref double param, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            RegionInterval ivl = new RegionInterval();
            getInterval(ref ivl);

            // One-sided interval: when bounded below, values above the lower bound pass; otherwise
            // the test is made against the upper bound.
            if (!ivl.isBounded())
            {
                if (ivl.isBoundedBelow())
                {
                    if (param > ivl.lowerBound() + tol.equalReal())
                        return true;
                    else if (CommonTol.EqualDouble(param, ivl.lowerBound(), tol.equalReal()))
                    {
                        param = ivl.lowerBound();
                        return true;
                    }
                    else return false;
                }
                else
                {
                    if (param < ivl.upperBound() - tol.equalReal())
                        return true;
                    else if (CommonTol.EqualDouble(param, ivl.upperBound(), tol.equalReal()))
                    {
                        param = ivl.upperBound();
                        return true;
                    }
                    else return false;
                }
            }

            // A bounded interval no longer than the tolerance raises InvalidOperationException
            // instead of giving an answer.
            if (!(ivl.length() > tol.equalReal()))
            {
                throw new InvalidOperationException();
            }
            double start = ivl.lowerBound();
            double end = ivl.upperBound();

            // Example with [0, 10] and tolerance 1e-6: -5e-7 snaps to 0 and returns true, 10.5
            // returns false, 5 comes back unchanged.
            if (param < start - tol.equalReal() || param > end + tol.equalReal())
            {
                return false;
            }
            if (param < start + tol.equalReal())
            {
                param = start;
            }
            else if (param > end - tol.equalReal())
            {
                param = end;
            }

            return true;
        }

        /// <summary>
        /// Projects the point onto m_Dir from m_Point and clamps to the interval; the dot product
        /// is the parameter when m_Dir has unit length. Example: m_Point (0,0), m_Dir (1,0),
        /// interval [0,10], point (12,3): projection 12, clamped to 10.
        /// </summary>
        public override double getClosestPointTo(RegionPoint2D point, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            double param = m_Dir.dotProduct(point - m_Point);
            if (m_Interval.contains(param))
            {
                return param;
            }

            if (param < m_Interval.lowerBound())
            {
                return m_Interval.lowerBound();
            }

            return m_Interval.upperBound();
        }

        /// <summary>
        /// Delegates the search to RegionCurvePairComputing; the return is this curve's parameter
        /// and the other curve's comes back through pointOnOtherCurve.
        /// </summary>
        public override double getClosestPointTo(RegionCurve curve, ref double pointOnOtherCurve, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            double pointParam = 0.0;
            RegionCurvePairComputing.getClosestPointTo(this, curve, ref pointParam, ref pointOnOtherCurve, tol);
            return pointParam;
        }

        /// <summary>
        /// A point off the curve yields its perpendicular foot's parameter, accepted only inside
        /// the interval; a point on the curve yields its own parameter.
        /// </summary>
        public override bool getNormalPoint(RegionPoint2D point, ref RegionPointOnCurve pointOnCurve, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            if (!base.isOn(point, tol))
            {
                double param = m_Dir.dotProduct(point - m_Point);
                if (m_Interval.contains(param))
                {
                    pointOnCurve.setParameter(param);
                    return true;
                }
                return false;
            }
            else
            {
                pointOnCurve.setParameter(paramOf(point, tol));
                return true;
            }
        }

        /// <summary>
        /// An off-curve point gets its perpendicular foot's parameter when that lies inside the
        /// interval; a point on the curve returns false.
        /// </summary>
        public override bool getTangentPoint(RegionPoint2D point, ref RegionPointOnCurve pointOnCurve, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            if (!base.isOn(point, tol))
            {
                double param = m_Dir.dotProduct(point - m_Point);
                if (m_Interval.contains(param))
                {
                    pointOnCurve.setParameter(param);

                    return true;
                }
            }
            return false;
        }

        public override bool isOn(RegionPoint2D point, ref double param, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            // Quick rejection: a point outside the axis-aligned extents grown by tol.equalPoint()
            // cannot lie on the curve.
            if (!getOrthoExtents().contains(point, tol.equalPoint()))
            {
                return false;
            }

            // param receives the clamped closest parameter even when the result is false.
            param = getClosestPointTo(point, tol);
            return evalPoint(param).isEqualTo(point, tol);
        }

        public override double paramOf(RegionPoint2D point, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            double param = 0.0;
            if (isOn(point, ref param, tol))
            {
                return param;
            }
            // Off the curve the result is the unclamped projection, so it may fall outside the
            // interval.
            return m_Dir.dotProduct(point - m_Point);
        }

        public override bool isClosed(CommonTol tol = null)
        {
            return false;
        }

        /// <summary>
        /// RegionLine.set normalizes the direction and resets the line's interval, so the line
        /// handed back is the full carrier without this entity's bounds.
        /// </summary>
        public override bool isLinear(ref RegionLine line, CommonTol tol = null)
        {
            line.set(m_Point, m_Dir);
            return true;
        }

        /// <summary>
        /// Parameter distance equals length when m_Dir has unit length; argument order does not
        /// matter.
        /// </summary>
        public override double length(double fromParam, double toParam, double tol = 1E-6)
        {
            return System.Math.Abs(toParam - fromParam);
        }
        /// <summary>
        /// Moves the parameter forward or backward by length without checking the interval.
        /// </summary>
        public override double paramAtLength(double datumParam, double length, bool bPositiveParamDir = true, double tol = 1E-6)
        {
            return bPositiveParamDir ? datumParam + length : datumParam - length;
        }

        public override bool area(double fromParam, double toParam, ref double value, CommonTol tol = null)
        {
            value = 0.0;
            return true;
        }

        /// <summary>
        /// A zero-length interval or a zero direction within tol.equalReal() reports the entity as
        /// a position.
        /// </summary>
        public override bool isDegenerate(ref RegionEntity.Type degenerateType, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            if (CommonTol.isZero(m_Interval.upperBound() - m_Interval.lowerBound(), tol.equalReal())
                || (CommonTol.isZero(m_Dir.x, tol.equalReal()) && CommonTol.isZero(m_Dir.y, tol.equalReal())))
            {
                degenerateType = RegionEntity.Type.kPosition;
                return true;
            }

            degenerateType = type();
            return false;
        }
        /// <summary>
        /// Same test as the overload above, but hands back a RegionPosition at m_Point.
        /// </summary>
        public override bool isDegenerate(ref RegionEntity pConvertedEntity, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            if (CommonTol.isZero(m_Interval.upperBound() - m_Interval.lowerBound(), tol.equalReal())
                    || (CommonTol.isZero(m_Dir.x, tol.equalReal()) && CommonTol.isZero(m_Dir.y, tol.equalReal())))
            {
                pConvertedEntity = new RegionPosition(m_Point);
                return true;
            }

            pConvertedEntity = null;
            return false;
        }
        /// <summary>
        /// Splits only at a parameter inside the interval and more than 1e-9 from either end;
        /// otherwise both outputs are null. Each side becomes a segment when that side of the
        /// interval is bounded, or else a ray starting at the split point; the lower ray points
        /// along -m_Dir.
        /// </summary>
        public override void getSplitCurves(double param, ref RegionCurve pCurve1, ref RegionCurve pCurve2)
        {
            if (m_Interval.contains(param) &&
                    !CommonTol.EqualDouble(m_Interval.lowerBound(), param, 1E-9) &&
                    !CommonTol.EqualDouble(m_Interval.upperBound(), param, 1E-9))
            {
                if (m_Interval.isBoundedBelow())
                {
                    pCurve1 = new RegionLineSeg(evalPoint(m_Interval.lowerBound()), evalPoint(param));
                }
                else
                {
                    pCurve1 = new RegionRay(evalPoint(param), -m_Dir);
                }

                if (m_Interval.isBoundedAbove())
                {
                    pCurve2 = new RegionLineSeg(evalPoint(param), evalPoint(m_Interval.upperBound()));
                }
                else
                {
                    pCurve2 = new RegionRay(evalPoint(param), m_Dir);
                }
            }
            else
            {
                pCurve1 = pCurve2 = null;
            }
        }

        /// <summary>
        /// Produces one copy carrying pInterval, or this entity's interval when none is given, and
        /// records 1 for it in newExplodedCurves.
        /// </summary>
        public override bool explode(ref CommonArray<object> explodedCurves, ref CommonArray<int> newExplodedCurves, RegionInterval pInterval = null)
        {
            RegionInterval pTempInterval;
            if (pInterval != null)
            {
                pTempInterval = new RegionInterval(pInterval);
            }
            else
            {
                pTempInterval = new RegionInterval(m_Interval);
            }

            RegionCurve pLine = Copy() as RegionCurve;
            if (pLine is null)
            {
                throw new InvalidCastException();
            }

            pLine.setInterval(pTempInterval);

            explodedCurves.AddLast(pLine);
            newExplodedCurves.AddLast(1);

            return true;
        }

        /// <summary>
        /// Same clamped projection as getClosestPointTo, then clamped again into pInterval when one
        /// is supplied.
        /// </summary>
        public override void getLocalClosestPoint(RegionPoint2D point, ref RegionPointOnCurve approxPoint, RegionInterval pInterval = null, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            double param = getClosestPointTo(point, tol);

            if (pInterval != null && !pInterval.contains(param))
            {
                if (param < pInterval.lowerBound())
                {
                    param = pInterval.lowerBound();
                }
                else
                {
                    param = pInterval.upperBound();
                }
            }

            approxPoint.setParameter(param);
        }

        public override RegionPoint2D evalPoint(double param)
        {
            return m_Point + param * m_Dir;
        }

        /// <summary>
        /// m_Dir is not used: the result lies param units along the x axis from m_Point, keeping
        /// its y value.
        /// </summary>
        public RegionPoint2D evalPointOnHatchSweepline(double param) {
            return new RegionPoint2D(m_Point.x + param, m_Point.y);
        }

        /// <summary>
        /// A straight curve has constant first derivative m_Dir and zero second derivative; counts
        /// above two add nothing more.
        /// </summary>
        public override RegionPoint2D evalPoint(double param, int numDeriv, ref CommonArray<RegionVector2D> derivArray)
        {
            if (derivArray.Count != 0)
            {
                derivArray.Clear();
            }
            RegionPoint2D pt = m_Point + param * m_Dir;
            if (numDeriv > 0)
            {
                derivArray.AddLast(m_Dir);
            }

            if (numDeriv > 1)
            {
                derivArray.AddLast(new RegionVector2D());
            }

            return pt;
        }
        public override void getSamplePoints(double fromParam, double toParam, double approxEps, ref CommonArray<RegionPoint2D> pointArray)
        {
            CommonArray<double> paramArray = null;
            getSamplePoints(fromParam, toParam, approxEps, ref pointArray, ref paramArray);
        }
        /// <summary>
        /// The two end points describe a straight span, so approxEps is not needed; paramArray may
        /// be null, and is then skipped.
        /// </summary>
        public override void getSamplePoints(double fromParam, double toParam, double approxEps, ref CommonArray<RegionPoint2D> pointArray, ref CommonArray<double> paramArray)
        {
            pointArray.AddLast(evalPoint(fromParam));
            pointArray.AddLast(evalPoint(toParam));

            if (paramArray != null)
            {
                paramArray.AddLast(fromParam);
                paramArray.AddLast(toParam);
            }
        }
        /// <summary>
        /// Evenly spaced samples including both ends, only for a bounded interval: [0, 10] with 3
        /// samples gives parameters 0, 5, 10. One sample is the lower end when bounded below; zero
        /// or negative counts, or an unbounded interval with more than one sample, leave the array
        /// empty.
        /// </summary>
        public override void getSamplePoints(int numSamplePoints, ref CommonArray<RegionPoint2D> pointArray)
        {
            pointArray.Clear();
            if (numSamplePoints > 1)
            {
                if (m_Interval.isBounded())
                {
                    double dParamIncr = m_Interval.length() / (numSamplePoints - 1);
                    double dParam = m_Interval.lowerBound();
                    for (int i = 0; i < numSamplePoints; i++)
                    {
                        pointArray.AddLast(evalPoint(dParam));
                        dParam += dParamIncr;
                    }
                }
            }
            else if (numSamplePoints == 1)
            {
                if (m_Interval.isBoundedBelow())
                {
                    pointArray.AddLast(evalPoint(m_Interval.lowerBound()));
                }
            }
        }
        /// <summary>
        /// The direction is transformed without renormalizing, so after a scaling a parameter step
        /// no longer equals distance.
        /// </summary>
        public override void transformBy(RegionMatrix2D matrix)
        {
            m_Point.transformBy(matrix);
            m_Dir.transformBy(matrix);
        }

        public virtual bool isParallelTo(RegionLinearEnt pLinearCurve, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            return m_Dir.isParallelTo(pLinearCurve.m_Dir, tol);
        }

        public virtual bool isPerpendicularTo(RegionLinearEnt pLinearCurve, CommonTol tol = null)
        {
            return m_Dir.isPerpendicularTo(pLinearCurve.m_Dir, tol);
        }
        /// <summary>
        /// Uses an unbounded RegionLine through m_Point so this entity's interval plays no part;
        /// colinear means parallel directions plus the other base point lying on that carrier.
        /// </summary>
        public virtual bool isColinearTo(RegionLinearEnt pLinearCurve, CommonTol tol = null)
        {
            RegionLine curline = new RegionLine(m_Point, m_Dir);
            double param = 0.0;
            return isParallelTo(pLinearCurve, tol)
                && curline.isOn(pLinearCurve.m_Point, ref param, tol);
        }

        public override bool isComplexEntity()
        {
            return (false);
        }
        public virtual RegionPoint2D pointOnLine()
        {
            return new RegionPoint2D(m_Point);
        }
        public virtual RegionVector2D direction()
        {
            return new RegionVector2D(m_Dir);
        }
        public virtual void getPerpLine(RegionPoint2D point, ref RegionLine line)
        {
            line.set(point, m_Dir.perpVector());
        }
        /// <summary>
        /// Builds the axis-aligned box of the part of the curve inside range; unbounded sides are
        /// stood for by points 1e25 along the direction.
        /// </summary>
        public override RegionBoundBlock orthoBoundBlock(RegionInterval range)
        {
            RegionBoundBlock outBlock = new RegionBoundBlock();

            if (m_Interval.isBounded() && range.isBounded())
            {
                RegionInterval ivl = new RegionInterval();
                // When both intervals are bounded, the box spans the evaluated ends of their
                // intersection; with no intersection the block stays as constructed.
                if (m_Interval.intersectWith(range, ref ivl))
                {
                    if (ivl.length() == -1.0)
                    {
                        throw new InvalidOperationException();
                    }
                    outBlock.extend(evalPoint(ivl.lowerBound()));
                    outBlock.extend(evalPoint(ivl.upperBound()));
                }
            }
            else if (!m_Interval.isBoundedBelow() && !m_Interval.isBoundedAbove())
            {
                // Unbounded both ways: the box is grown to points 1e25 along and against m_Dir.
                outBlock.extend(m_Point + 1e25 * m_Dir);
                outBlock.extend(m_Point - 1e25 * m_Dir);
            }
            else
            {
                RegionVector2D xDir = RegionVector2D.kXAxis();
                RegionVector2D yDir = RegionVector2D.kYAxis();

                // Half-bounded along a coordinate axis: the box runs from m_Point to the 1e25
                // coordinate on the side the direction points.
                if (m_Dir.isCodirectionalTo(xDir))
                {
                    outBlock.set(m_Point, new RegionPoint2D(1e25, m_Point.y));
                }
                else if (m_Dir.isCodirectionalTo(-xDir))
                {
                    outBlock.set(new RegionPoint2D(-1e25, m_Point.y), m_Point);
                }
                else if (m_Dir.isCodirectionalTo(yDir))
                {
                    outBlock.set(m_Point, new RegionPoint2D(m_Point.x, 1e25));
                }
                else if (m_Dir.isCodirectionalTo(-yDir))
                {
                    outBlock.set(new RegionPoint2D(m_Point.x, -1e25), m_Point);
                }
                else
                {
                    // Other directions: the box grows from m_Point out along m_Dir when bounded
                    // below, otherwise against it.
                    if (m_Interval.isBoundedBelow())
                    {
                        outBlock.extend(m_Point);
                        outBlock.extend(m_Point + 1e25 * m_Dir);
                    }
                    else
                    {
                        outBlock.extend(m_Point);
                        outBlock.extend(m_Point - 1e25 * m_Dir);
                    }
                }
            }

            return outBlock;
        }

        /// <summary>
        /// Equal only for linear entities of the same type whose base points and directions match
        /// within tolerance and whose intervals compare equal with ==.
        /// </summary>
        public override bool isEqualTo(RegionEntity entity, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            if (!(entity is RegionLinearEnt linearEnt))
            {
                return false;
            }

            return (type() == entity.type()
                 && linearEnt.m_Point.isEqualTo(m_Point, tol) && linearEnt.m_Dir.isEqualTo(m_Dir, tol)
                 && linearEnt.m_Interval == m_Interval);
        }
    }
}
