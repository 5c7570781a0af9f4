/*
 * Models a ray as an origin and a unit direction whose parameter domain starts at 0, filling the
 * m_Point, m_Dir and m_Interval fields of its linear-entity base. The set methods normalise the
 * direction and fix the domain, and the copy members go through the base copy. The overlap methods
 * compare this ray with lines, segments, rays, polylines and composite curves. One overlap method
 * returns the shared piece as a new entity. The other returns the overlap as one parameter
 * interval per curve, and hands lines, polylines and composite curves to their own overlap method
 * with the intervals swapped.
 */
using System;

namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// 射线
    /// </summary>
    internal class RegionRay : RegionLinearEnt
    {
        #region 构造函数/析构函数
        /// <summary>
        /// 射线构造函数
        /// </summary>
        public RegionRay()
        {
            m_Point = new RegionPoint2D(0, 0);
            m_Dir = RegionVector2D.kXAxis();
            setInterval();
        }

        /// <summary>
        /// 射线拷贝构造函数
        /// </summary>
        /// <param name="source">源射线对象</param>
        public RegionRay(RegionRay source)
        {
            SelfCopyOperator(source);
        }

        /// <summary>
        /// 射线构造函数
        /// </summary>
        /// <param name="point">区域位置</param>
        /// <param name="vector">区域方向</param>
        public RegionRay(RegionPoint2D point, RegionVector2D vector)
        {
            set(point, vector);
        }

        /// <summary>
        /// 射线构造函数
        /// </summary>
        /// <param name="point1">区域位置1</param>
        /// <param name="point2">区域位置2</param>
        public RegionRay(RegionPoint2D point1, RegionPoint2D point2)
        {
            set(point1, point2);
        }
        #endregion

        #region 拷贝运算符
        /// <summary>
        /// 拷贝运算符
        /// </summary>
        /// <param name="source">射线源对象</param>
        public void SelfCopyOperator(RegionRay source)
        {
            base.SelfCopyOperator(source);
        }

        /// <summary>
        /// 拷贝运算符
        /// </summary>
        /// <param name="source">射线源对象</param>
        /// <returns>本对象</returns>
        public RegionRay CopyOperator(RegionRay source)
        {
            SelfCopyOperator(source);
            return this;
        }
        #endregion

        #region 类型判断
        /// <summary>
        /// 判断对象是否为指定类型
        /// </summary>
        /// <param name="type">类型</param>
        /// <returns>是true/非false</returns>
        public override Boolean isKindOf(RegionEntity.Type entityType)
        {
            // A ray also answers true for any type the base class accepts.
            return (entityType == RegionEntity.Type.kRay) || base.isKindOf(entityType);
        }

        /// <summary>
        /// 返回本对象类型
        /// </summary>
        /// <returns>本对象类型</returns>
        public override RegionEntity.Type type()
        {
            return RegionEntity.Type.kRay;
        }
        #endregion

        #region 拷贝函数
        /// <summary>
        /// 获取射线的拷贝
        /// </summary>
        /// <returns>射线拷贝</returns>
        public override RegionEntity Copy()
        {
            return new RegionRay(this);
        }

        /// <summary>
        /// 拷贝源射线
        /// </summary>
        /// <param name="pEntity">源射线</param>
        public override void CopyFrom(RegionEntity pEntity)
        {
            // Only another RegionRay can be copied in; any other entity throws
            // InvalidCastException.
            var ray = pEntity as RegionRay;
            if (ray == null)
                throw new InvalidCastException();
            SelfCopyOperator(ray);
            return;
        }
        #endregion
        #region 功能函数
        /// <summary>
        /// 获取有效区间
        /// </summary>
        /// <param name="interval">区间范围</param>
        public override void getNaturalDomain(ref RegionInterval interval)
        {
            // The domain is reset and then bounded below by 0, the parameter of the origin.
            interval.set();
            interval.setLower(0);
        }

        /// <summary>
        /// 设置有效区间
        /// </summary>
        /// <param name="interval">区间范围</param>
        public override bool setInterval(RegionInterval interval)
        {
            // The domain cannot be changed this way; only set() fixes it, and false tells the
            // caller the request was ignored.
            return false;
        }

        /// <summary>
        /// 反转参数
        /// </summary>
        public override void reverseParam()
        {
            // Only the direction flips and the origin stays, so afterwards the ray covers the
            // opposite half-line from the same start.
            m_Dir = -m_Dir;
        }

        /// <summary>
        /// 判断是否与其他曲线重叠
        /// </summary>
        /// <param name="pOtherCurve">其他曲线</param>
        /// <param name="overlapCurve">重叠区获取的线对象</param>
        /// <param name="tol">容差</param>
        /// <returns>True/false</returns>
        public override bool isOverlapWith(RegionLinearEnt pOtherCurve, ref RegionLinearEnt overlapCurve, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            // overlapCurve stays null whenever false is returned.
            overlapCurve = null;
            // Only colinear curves can overlap; the other curve's type then decides which piece is
            // returned.
            if (isColinearTo(pOtherCurve))
            {
                var type = pOtherCurve.type();
                switch (type)
                {
                    case RegionEntity.Type.kLine:
                        {
                            // A colinear line covers the whole ray, so the overlap is a copy of
                            // this ray.
                            overlapCurve = Copy() as RegionLinearEnt;
                            return true;
                        }
                    case RegionEntity.Type.kLineSeg:
                        {
                            var pLineSeg = pOtherCurve as RegionLineSeg;
                            if (pLineSeg == null)
                                throw new InvalidCastException();
                            var startPoint = pLineSeg.startPoint();
                            var endPoint = pLineSeg.endPoint();
                            RegionInterval interval = new RegionInterval();
                            // The endpoints' parameters on this ray are ordered so the interval
                            // runs in the ray's direction, whichever way the segment points.
                            if (m_Dir.isEqualTo(pLineSeg.direction(), tol))
                            {
                                interval.set(paramOf(startPoint, tol), paramOf(endPoint, tol));
                            }
                            else
                            {
                                interval.set(paramOf(endPoint, tol), paramOf(startPoint, tol));
                            }
                            // Example: endpoint parameters 1 and 3 lie wholly on the ray, so the
                            // segment itself is returned. Parameters -2 and 3 cross the origin, so
                            // the overlap runs from the origin to the point at parameter 3.
                            // Parameters -4 and -1 give no overlap.
                            if (interval.lowerBound() >= 0)//覆盖
                            {
                                overlapCurve = pLineSeg.Copy() as RegionLinearEnt;
                                return true;
                            }

                            else if (interval.upperBound() > 0)//相交
                            {
                                overlapCurve = new RegionLineSeg(evalPoint(0), evalPoint(interval.upperBound()));
                                return true;
                            }
                            break;
                        }

                    case RegionEntity.Type.kRay:
                        {
                            var pRay = pOtherCurve as RegionRay;
                            if (pRay == null)
                                throw new InvalidCastException();
                            // Same direction: the overlap is a ray from whichever origin lies
                            // further along, decided by the other origin's parameter on this ray.
                            if (m_Dir.isEqualTo(pRay.direction(), tol))
                            {
                                if (paramOf(pRay.pointOnLine(), tol) > 0)
                                {
                                    overlapCurve = new RegionRay(pRay.pointOnLine(), m_Dir);
                                }
                                else
                                {
                                    overlapCurve = new RegionRay(pointOnLine(), m_Dir);

                                }
                                return true;
                            }
                            else
                            {
                                // Opposite directions overlap only between the two origins, when
                                // the other origin lies on this ray and differs from this one.
                                // Example: this ray from (0,0) along +x and another from (4,0)
                                // along -x give the segment (0,0)-(4,0).
                                double param = 0;
                                if (isOn(pRay.pointOnLine(), ref param, tol) && !pointOnLine().isEqualTo(pRay.pointOnLine(), tol))
                                {
                                    overlapCurve = new RegionLineSeg(pointOnLine(), pRay.pointOnLine());
                                    return true;
                                }

                                break;
                            }
                        }
                }
            }
            return false;
        }

        /// <summary>
        /// 判断是否完全有曲线重叠
        /// </summary>
        /// <param name="curve">曲线</param>
        /// <param name="tol">容差</param>
        /// <returns>True/false</returns>
        public override bool isFullOverlapWith(RegionCurve curve, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            if (curve.type() == RegionEntity.Type.kRay)
            {
                var pRay = curve as RegionRay;
                if (pRay == null)
                    throw new InvalidCastException();
                // Only another ray with the same origin and direction, within tolerance, counts as
                // a full overlap; every other curve type gives false.
                return (m_Point.isEqualTo(pRay.m_Point, tol) && m_Dir.isEqualTo(pRay.m_Dir, tol));
            }
            return false;
        }

        /// <summary>
        /// 判断是否与其他曲线重叠
        /// </summary>
        /// <param name="curve">其他曲线</param>
        /// <param name="overlapDomain1">重叠部分区间</param>
        /// <param name="overlapDomain2">重叠曲线的区间</param>
        /// <param name="tol">容差</param>
        /// <returns>True/false</returns>
        public override bool isOverlapWith(RegionCurve curve, ref RegionInterval overlapDomain1, ref RegionInterval overlapDomain2, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            // overlapDomain1 always describes this ray and overlapDomain2 the other curve. Ray
            // against ray is handled here and other types below.
            if (type() == curve.type())
            {
                var pRay = curve as RegionRay;
                if (pRay == null)
                    throw new InvalidCastException();

                if (m_Dir.isEqualTo(pRay.direction(), tol))
                {
                    if (m_Point.isEqualTo(pRay.pointOnLine(), tol))
                    {
                        getInterval(ref overlapDomain1);
                        pRay.getInterval(ref overlapDomain2);
                        return true;
                    }
                    // The other origin's parameter on the infinite line through this ray shows
                    // which origin comes first. A positive value makes this ray's domain start
                    // there; otherwise the other ray's domain starts at this origin's parameter.
                    var param = new RegionLine(m_Point, m_Dir).paramOf(pRay.pointOnLine(), tol);
                    getInterval(ref overlapDomain1);
                    if (param > 0)
                    {
                        overlapDomain1.setLower(param);
                        pRay.getInterval(ref overlapDomain2);
                    }
                    else
                    {
                        pRay.getInterval(ref overlapDomain2);
                        param = pRay.paramOf(m_Point, tol);
                        overlapDomain2.setLower(param);
                    }
                    return true;
                }
                else if (m_Dir.isParallelTo(pRay.direction(), tol) && !m_Point.isEqualTo(pRay.pointOnLine(), tol))
                {
                    double param = 0;
                    if (pRay.isOn(m_Point, ref param, tol))
                    {
                        pRay.getInterval(ref overlapDomain2);
                        overlapDomain2.setUpper(param);
                        getInterval(ref overlapDomain1);
                        overlapDomain1.setUpper(paramOf(pRay.pointOnLine(), tol));
                        return true;
                    }
                }
                return false;
            }
            else if (curve.type() == RegionEntity.Type.kLine)
            {
                var pLine = curve as RegionLine;
                if (pLine == null)
                    throw new InvalidCastException();
                // The line handles this pairing itself. The domains are passed swapped so each
                // still describes its own curve; polylines and composite curves below do the same.
                return pLine.isOverlapWith(this, ref overlapDomain2, ref overlapDomain1, tol);
            }
            else if (curve.type() == RegionEntity.Type.kLineSeg)
            {
                var pLine = curve as RegionLineSeg;
                if (pLine == null)
                    throw new InvalidCastException();
                double param = 0;
                // Only the case where this ray's origin lies on the segment is handled; param then
                // holds the origin's parameter on the segment.
                if (pLine.isOn(m_Point, ref param, tol))
                {
                    if (m_Dir.isParallelTo(pLine.direction(), tol))
                    {
                        getInterval(ref overlapDomain1);
                        pLine.getInterval(ref overlapDomain2);
                        // Same direction: the segment's domain starts at the origin and this ray's
                        // domain ends at the segment end. Opposite direction: the segment's domain
                        // ends at the origin and this ray's domain ends at the segment start. Only
                        // the param output of isOn is used, not its result.
                        if (m_Dir.isEqualTo(pLine.direction(), tol))
                        {
                            overlapDomain2.setLower(param);
                            isOn(pLine.endPoint(), ref param, tol);
                        }
                        else
                        {
                            overlapDomain2.setUpper(param);
                            isOn(pLine.startPoint(), ref param, tol);
                        }
                        overlapDomain1.setUpper(param);
                        return true;
                    }
                }
                return false;
            }
            else if (curve.type() == RegionEntity.Type.kPolyline)
            {
                var pLine = curve as RegionPolyline;
                if (pLine == null)
                    throw new InvalidCastException();
                return pLine.isOverlapWith(this, ref overlapDomain2, ref overlapDomain1, tol);
            }
            else if (curve.type() == RegionEntity.Type.kCompositeCurve)
            {
                var pLine = curve as RegionCompositeCurve;
                if (pLine == null)
                    throw new InvalidCastException();
                return pLine.isOverlapWith(this, ref overlapDomain2, ref overlapDomain1, tol);
            }
            return false;
        }

        public override bool hasStartPoint(ref RegionPoint2D ptStart)
        {
            // The origin is the start point; a ray never reports an end point.
            ptStart = m_Point;
            return true;
        }

        public override bool hasEndPoint(ref RegionPoint2D endPoint)
        {
            return false;
        }

        public void set(RegionPoint2D point, RegionVector2D vector)
        {
            // A direction whose squared length is zero within 1e-18 gives a degenerate ray with
            // domain [0,0] and kIdentity() as direction. Otherwise the direction is normalised and
            // the domain runs to 1e25, which serves as an unbounded end. Example: vector (3,4) has
            // squared length 25, length 5, and becomes (0.6,0.8).
            var dDirLenSqrd = vector.lengthSqrd();
            if (CommonTol.isZero(dDirLenSqrd, 1e-18))
            {
                m_Interval.set(0, 0);
                m_Dir = RegionVector2D.kIdentity();
            }
            else
            {
                var dDirLen = System.Math.Sqrt(dDirLenSqrd);
                m_Interval.set(0, 1e25);
                m_Dir = vector / dDirLen;
            }
            m_Point = point;
        }

        public void set(RegionPoint2D point1, RegionPoint2D point2)
        {
            // Same rule as the point-and-vector form, with the direction taken from point1 to
            // point2, so two equal points give a degenerate ray at point1.
            var dir = (point2 - point1);
            var dDirLenSqrd = dir.lengthSqrd();
            if (CommonTol.isZero(dDirLenSqrd, 1e-18))
            {
                m_Interval.set(0, 0);
                m_Dir = RegionVector2D.kIdentity();
            }
            else
            {
                var dDirLen = System.Math.Sqrt(dDirLenSqrd);
                m_Interval.set(0, 1e25);
                m_Dir = dir / dDirLen;
            }
            m_Point = point1;
        }

        /// <summary>
        /// 判断指定参数下曲线的连续性
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public override int continuityAt(double param)
        {
            // A parameter from the lower bound, less the interval tolerance, upward is reported as
            // continuous (1). Parameters before the origin give -1; with lower bound 0, param 5
            // gives 1 and param -1 gives -1.
            if (param > m_Interval.lowerBound() - m_Interval.tolerance())
            {
                return 1;
            }
            return -1;
        }

        /// <summary>
        /// 获取子曲线
        /// </summary>
        /// <param name="fromParam">起点参数</param>
        /// <param name="toParam">终点参数</param>
        /// <returns>子曲线</returns>
        public override RegionCurve getSubCurve(double fromParam, double toParam)
        {
            // A piece ending at or before the origin, within 1e-9, has no part on the ray and
            // gives null.
            if (toParam < 1e-9)
                return null;
            RegionInterval tmpInt = new RegionInterval();
            // A start before the origin is clamped to 0. Example: (-2, 5) yields a segment over
            // [0,5], while (1, 5) yields one over [1,5].
            if (fromParam > 1e-9)
            {
                tmpInt.set(fromParam, toParam);
            }
            else
            {
                tmpInt.set(0, toParam);
            }
            // The result is a segment on this ray's line, limited to the chosen interval, not a
            // ray.
            RegionLineSeg tmpSubLine = new RegionLineSeg(m_Point, m_Dir);
            tmpSubLine.setInterval(tmpInt);
            return tmpSubLine;
        }
        #endregion
    }
}
