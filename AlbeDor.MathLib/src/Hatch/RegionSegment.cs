/*
 * Models a trimmed, directed piece of a base curve as the parameter range [m_Start, m_End] on the
 * curve's geometry, read forward or reversed. An optional extended range [m_AltStart, m_AltEnd]
 * appears when the geometry is lengthened. Segments find crossings with each other through
 * getIntersections and computeIntersections, and store the crossing parameters in a sorted set
 * that merges values lying within a tolerance. They are then split at those parameters by
 * subdivide or getSubSegments, and merge joins adjacent pieces of one curve again. Copies share
 * the base curve object, extents are a padded bounding box recomputed after range changes, and the
 * merge tolerance lives in one static comparer field that addIntersection resets on every call.
 */
namespace AlbeDor.MathLib.Hatch;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A segment with no base curve (m_spCurve null) is a null segment: geometry() returns null, and
/// many queries then return false or throw InvalidOperationException.
/// </summary>
internal class RegionSegment : IRegionBuilder.Segment, RegionObject
{
    public int identity() => m_Identity;

    /// <summary>
    /// Taken from the static counter RegionObjectIds.s_SegmentId, which every constructor
    /// increments, so a copy gets a new identity rather than its source's.
    /// </summary>
    private int m_Identity;
    /// <summary>
    /// Bounding box of the [m_Start, m_End] part of the geometry, normally padded by the point
    /// tolerance; extents() recomputes it only when it reports itself invalid.
    /// </summary>
    private RegionExtents m_Extents = new RegionExtents();

    /// <summary>
    /// Base curve, read through geometry(m_CurveDir). Copies hold the same curve object, and
    /// nulling it marks a degenerate, null segment.
    /// </summary>
    private IRegionBuilder.Curve? m_spCurve;
    private CommonTol m_Tolerance = CommonTol.GlobalTol();
    /// <summary>
    /// Reading direction of the base curve; reverse() and the reversing copy constructor flip it
    /// and remap m_Start/m_End into the flipped geometry's parameters.
    /// </summary>
    private IRegionBuilder.Curve.Dir m_CurveDir;
    /// <summary>
    /// Trimmed parameter range on the directed geometry; addIntersection may move these outward
    /// into the extended range, and the split methods cut between them.
    /// </summary>
    private double m_Start, m_End;
    /// <summary>
    /// Extended range left by extendEndPoints, extendStartPoint or extendEndPoint; equal to
    /// m_Start/m_End when there is no extension, and a difference between the two is what marks an
    /// extension for intersection and bound tests.
    /// </summary>
    private double m_AltStart, m_AltEnd;
    /// <summary>
    /// Set by setAsGapBridge and read by isGapBridge; SelfCopyOperator carries it into copies.
    /// </summary>
    private bool m_bIsBridge;

    /// <summary>
    /// Orders doubles but reports 0 for values within s_Tol, so the SortedSet treats near-equal
    /// parameters as one element and rejects them on Add.
    /// </summary>
    private class dblComp : System.Collections.Generic.IComparer<double>
    {
        public int Compare(double value1, double value2)
        {
            if (CommonTol.EqualDouble(value1, value2, s_Tol))
                return 0;
            if (value1 > value2)
                return 1;
            else if (value1 < value2)
                return -1;
            else
                return 0;

        }
        public void setTolerance(double tol)
        {
            s_Tol = tol;
        }
        /// <summary>
        /// Static, so one tolerance applies to every IntersectSet of every segment and the last
        /// setTolerance call wins; it starts at 1e-6.
        /// </summary>
        static double s_Tol = 1.0e-6;
    }
    /// <summary>
    /// Sorted, tolerance-merged set of intersection parameters. Example with tolerance 1e-6: adding
    /// 2.0 and then 2.0000004 leaves one element, 2.0, because the comparer returns 0 for the pair.
    /// </summary>
    private class IntersectSet : System.Collections.Generic.SortedSet<double>
    {
        /// <summary>
        /// Replaces the contents by the source values; each Add is filtered through this set's
        /// tolerance comparer.
        /// </summary>
        public void SelfCopyOperator(IntersectSet source)
        {
            this.Clear();
            foreach (double val in source)
            {
                this.Add(val);
            }
        }
        /// <summary>
        /// Writes the shared static tolerance, so it changes the merge rule for all sets at once,
        /// not only this one.
        /// </summary>
        public void setTol(double tol)
        {
            (Comparer as dblComp)!.setTolerance(tol);
        }
        public IntersectSet() : base(new dblComp())
        {

        }
        public IntersectSet(IntersectSet source) : base(source, new dblComp())
        {

        }
        /// <summary>
        /// Returns the zero-based position, in ascending order, of an element exactly equal to v,
        /// or null. Example: for {1, 3, 5}, find(3) gives 1 but find(3.0000001) gives null, since
        /// == is used here instead of the comparer's tolerance.
        /// </summary>
        public int? find(double v)
        {
            int? result = null;
            int i = 0;
            foreach (double val in this)
            {
                if (val == v)
                {
                    result = i;
                    break;
                }
                i++;
            }
            return result;
        }
    }
    private IntersectSet m_Intersections = new IntersectSet();

    /// <summary>
    /// Classification of a split parameter; getSplitType yields only kStartSplit, kEndSplit or
    /// kInteriorSplit.
    /// </summary>
    public enum SplitType
    {
        kNoSplit,
        kStartSplit,
        kEndSplit,
        kInteriorSplit,
        kSplitOpen
    }

    /// <summary>
    /// Default constructor
    /// </summary>
    public RegionSegment()
    {
        // With no curve the segment is null; its range and extended range are all zero.
        m_Identity = ++RegionObjectIds.s_SegmentId;
        m_AltStart = m_Start;
        m_AltEnd = m_End;
    }

    /// <summary>
    /// Copy Constructor
    /// </summary>
    /// <param Name="other"></param>
    /// <param Name="curveDir"></param>
    public RegionSegment(RegionSegment other, IRegionBuilder.Curve.Dir? curveDir = null)
    {
        m_Identity = ++RegionObjectIds.s_SegmentId;
        try
        {
            // Takes every field from other, then empties the intersection set so the copy starts
            // with none; when kReversed is requested the direction flips and the range is remapped
            // into the reversed geometry. Any exception in this work is rethrown as
            // InvalidOperationException.
            this.SelfCopyOperator(other);
            m_Intersections.Clear();

            m_CurveDir = other.curveDir(); //记下他的方向

            //如果这个线段方向和原来方向相反则做反转,这样减少原来线段的反复创建，提高程序效能
            if (curveDir != null && curveDir == IRegionBuilder.Curve.Dir.kReversed)
            {
                // The flip is relative to other's direction, so asking kReversed of an already
                // reversed source yields kForward.
                if (m_CurveDir == IRegionBuilder.Curve.Dir.kForward)
                    m_CurveDir = IRegionBuilder.Curve.Dir.kReversed;
                else
                    m_CurveDir = IRegionBuilder.Curve.Dir.kForward;

                // After the flip geometry() returns the base curve read the other way, while
                // pCurveBased_ is still the source's geometry.
                RegionCurve pCurve_ = this.geometry(); //反向
                RegionCurve pCurveBased_ = other.geometry();
                if (pCurve_ != null && pCurveBased_ != null)
                {
                    RegionInterval interval_ = new RegionInterval();
                    RegionInterval interval_2 = new RegionInterval();
                    // A closed source covers its whole curve, so the copy takes the whole reversed
                    // interval.
                    if (other.isClosed())
                    {
                        pCurve_.getInterval(ref interval_);
                        m_Start = interval_.lowerBound();
                        m_End = interval_.upperBound();
                    }
                    else
                    {
                        pCurveBased_.getInterval(ref interval_2);
                        // An unbounded domain cannot be mirrored by offsets, so the source end
                        // points are located on the reversed geometry instead: the old end point
                        // gives the new start.
                        if (interval_2.isUnBounded())
                        {
                            RegionPoint2D endPoint = pCurveBased_.evalPoint(other.m_End);
                            RegionPoint2D startPoint = pCurveBased_.evalPoint(other.m_Start);
                            m_Start = pCurve_.paramOf(endPoint);
                            m_End = pCurve_.paramOf(startPoint);
                        }
                        else
                        {
                            // Mirrors the range across the domain, p mapping to newLower +
                            // (oldUpper - p). Example: source domain [0, 10], range [2, 5],
                            // reversed domain [0, 10]: startOffset 5 and endOffset 8, so the copy
                            // spans [5, 8].
                            double startOffset_ = interval_2.upperBound() - other.m_End;
                            double endOffset_ = interval_2.upperBound() - other.m_Start;
                            pCurve_.getInterval(ref interval_);
                            m_Start = interval_.lowerBound() + startOffset_;
                            m_End = interval_.lowerBound() + endOffset_;

                        }
                        // The mapping can leave the range inverted where it wraps across the seam
                        // of a periodic or closed curve.
                        if (m_End < m_Start)
                        {
                            double period_ = 0;
                            // Periodic curves get one period added to the end, e.g. [5.9, 0.3]
                            // with period 2π becomes [5.9, 6.583].
                            if (pCurve_.isPeriodic(ref period_))
                            {
                                m_End += period_;
                            }
                            else
                            {
                                // Closed, non-periodic curves: a start sitting on the upper bound
                                // moves to the lower bound, an end on the lower bound moves to the
                                // upper bound, and otherwise the end is pushed on by the domain
                                // length.
                                if (pCurve_.isClosed())
                                {
                                    pCurve_.getInterval(ref interval_);
                                    if (CommonTol.EqualDouble(m_Start, interval_.upperBound(), m_Tolerance.equalReal()))
                                    {
                                        m_Start = interval_.lowerBound();
                                    }
                                    else if (CommonTol.EqualDouble(m_End, interval_.lowerBound(), m_Tolerance.equalReal()))
                                    {
                                        m_End = interval_.upperBound();
                                    }
                                    else
                                    {
                                        m_End += interval_.length();
                                    }
                                }
                                // A range still inverted at this point, open curves included,
                                // cannot be repaired and throws.
                                if (m_End < m_Start)
                                    throw new InvalidOperationException();
                            }
                        }
                    }
                }
            }
            // The extended range is not carried over; the copy starts with none.
            m_AltStart = m_Start;
            m_AltEnd = m_End;
        }
        catch
        {
            throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Construct an infinite segment.
    /// </summary>
    /// <param Name="spCurve"></param>
    public RegionSegment(IRegionBuilder.Curve spCurve, CommonTol? tol = null, IRegionBuilder.Curve.Dir dir = IRegionBuilder.Curve.Dir.kForward)
    {
        if (tol == null)
            tol = CommonTol.GlobalTol();
        m_spCurve = spCurve;
        m_Tolerance = tol;
        m_CurveDir = dir;

        m_Identity = ++RegionObjectIds.s_SegmentId;
        // Takes the full domain of the directed geometry as the range. A curve that degenerates to
        // a point leaves the segment null, while other degenerate kinds are kept.
        RegionCurve? pCurve = this.geometry();
        if (this.isNull() == false && pCurve != null)
        {
            RegionEntity.Type Ent_ = RegionEntity.Type.kEntity;

            if (pCurve.isDegenerate(ref Ent_, tol))
            {
                if (Ent_ == RegionEntity.Type.kPointEnt)
                {
                    m_spCurve = null; //如果生成的几何结构是一个点，则不产生生成的线
                    return;
                }

            }

            m_Extents = pCurve.getOrthoExtents();
            // Padding by the point tolerance lets later disjoint tests on extents accept geometry
            // that only touches.
            m_Extents.swell(m_Tolerance.equalPoint());

            RegionInterval Interval_ = new RegionInterval();

            pCurve.getInterval(ref Interval_);

            m_AltStart = m_Start = Interval_.lowerBound();//开始的时候AltStart与Start值相同

            m_AltEnd = m_End = Interval_.upperBound();  //开始的时候AltEnd与End值相同     

        }
    }
    /// <summary>
    /// Construct a sub-segment of the base curve.
    /// </summary>
    /// <param Name="spCurve"></param>
    public RegionSegment(IRegionBuilder.Curve spCurve, double start, double end, CommonTol? tol = null)
    {
        if (tol == null)
            tol = CommonTol.GlobalTol();
        m_spCurve = spCurve;
        m_Tolerance = tol;
        m_CurveDir = IRegionBuilder.Curve.Dir.kForward;
        m_Start = start;
        m_End = end;
        // Range taken as given and read forward. Any degeneracy, not only a point, nulls the
        // segment, and the extents cover [start, end] only.
        RegionCurve? pCurve = this.geometry();

        m_Identity = ++RegionObjectIds.s_SegmentId;
        if (this.isNull() == false && pCurve != null)
        {
            RegionEntity.Type Ent_ = RegionEntity.Type.kEntity;

            if (pCurve.isDegenerate(ref Ent_, tol))
            {
                m_spCurve = null;
                return; //判断是否为一个点，如果是一个点则不创建线
            }

            this.evalExtents(false);
        }
    }

    public void SelfCopyOperator(RegionSegment other)
    {
        // Curve reference and tolerance object end up shared with other, while extents and the
        // intersection set are fresh objects; copying onto itself does nothing.
        if (this == other)
        {
            return;
        }
        this.m_spCurve = other.m_spCurve;
        this.m_Extents = new RegionExtents(other.m_Extents);
        this.m_Start = other.m_Start;
        this.m_End = other.m_End;
        this.m_AltStart = other.m_AltStart;
        this.m_AltEnd = other.m_AltEnd;
        this.m_Tolerance = other.m_Tolerance;
        this.m_bIsBridge = other.m_bIsBridge;
        this.m_Intersections = new IntersectSet(other.m_Intersections);

        this.m_CurveDir = other.m_CurveDir;

    }

    public RegionSegment clone()
    {
        // Same direction as this one; per the copy constructor, intersections are dropped and the
        // extended range reset.
        return new RegionSegment(this);
    }

    /// <summary>
    /// Lengthens the geometry at both ends by dis and records the new domain as the extended range.
    /// m_Start and m_End stay where they are. This changes the shared geometry, and the extents are
    /// grown to cover the new end points.
    /// </summary>
    public bool extendEndPoints(double dis, CommonTol? tol = null)
    {
        RegionCurve? pCurve = this.geometry();
        // Closed segments are not extended. Both ends are lengthened by dis through the geometry's
        // own extend, and only on success is the new domain read back.
        if (this.isClosed() == false)
        {
            if (pCurve!.extend(dis, dis, tol))
            {
                RegionInterval intvl_ = new RegionInterval();
                pCurve.getInterval(ref intvl_);
                m_AltStart = intvl_.lowerBound(); //线段延长线的开始点
                m_AltEnd = intvl_.upperBound(); //线段延长线的结束点
                // The extents only grow to include the new end points; the tolerance padding is
                // not reapplied to them.
                m_Extents.extend(this.altStartPoint());
                m_Extents.extend(this.altEndPoint());
                return true;
            }
        }
        return false;
    }

    public bool extendStartPoint(double dis, CommonTol? tol = null)
    {
        RegionCurve? pCurve = this.geometry();
        // Only open line segments can be lengthened at the start alone; the end's extension state
        // is untouched.
        if (this.isClosed() == false && pCurve!.type() == RegionEntity.Type.kLineSeg)
        {
            if (pCurve.extend(dis, 0, tol))
            {
                RegionInterval intvl_ = new RegionInterval();
                pCurve.getInterval(ref intvl_);
                m_AltStart = intvl_.lowerBound(); //线段延长线的开始点
                m_Extents.extend(this.altStartPoint());
                return true;
            }
        }
        return false;
    }
    public bool extendEndPoint(double dis, CommonTol? tol = null)
    {
        RegionCurve? pCurve = this.geometry();
        // Mirror of extendStartPoint for the end, likewise limited to open line segments.
        if (this.isClosed() == false && pCurve!.type() == RegionEntity.Type.kLineSeg)
        {
            if (pCurve.extend(0, dis, tol))
            {
                RegionInterval intvl_ = new RegionInterval();
                pCurve.getInterval(ref intvl_);
                m_AltEnd = intvl_.upperBound(); //线段延长线的结束点
                m_Extents.extend(this.altEndPoint());
                return true;
            }
        }
        return false;
    }

    public void setAsGapBridge(bool bIsBridge)
    {
        m_bIsBridge = bIsBridge;
    }

    public virtual bool isGapBridge()
    {
        return m_bIsBridge;
    }

    public int computeIntersections(RegionSegment pOtherSegment, CommonTol? tol = null) //计算一条线段与其它线段重叠的信息
    {
        if (tol == null)
            tol = CommonTol.GlobalTol();
        // Records each crossing parameter on the segment it belongs to through addIntersection,
        // which merges within the point tolerance and rejects out-of-bound values. The return is
        // the solver's count, so it can exceed the number of parameters actually stored.
        int nNumIntPoints = 0;
        CommonArray<double> pParamArray1 = new CommonArray<double>();
        CommonArray<double> pParamArray2 = new CommonArray<double>();

        nNumIntPoints = this.getIntersections(pOtherSegment, ref pParamArray1, ref pParamArray2, tol); //求此线段与传入线段的参数值 
        if (nNumIntPoints != 0) //如果有重负的点
        {
            for (int i = 0; i < pParamArray1.Count(); i++)
            {
                this.addIntersection(pParamArray1[i], tol.equalPoint()); //将数组中的参数值进行相应的排序，并且将重复的参数值去掉
            }
            for (int i = 0; i < pParamArray2.Count(); i++)
            {
                pOtherSegment.addIntersection(pParamArray2[i], tol.equalPoint());
            }
        }

        return nNumIntPoints;
    }
    /// <summary>
    /// 获取线段交点参数值
    /// </summary>
    /// <param Name="pSegment"></param>
    /// <param Name="paramArray1"></param>
    /// <param Name="paramArray2"></param>
    /// <param Name="tol"></param>
    /// <returns></returns>
    public int getIntersections(RegionSegment pSegment, ref CommonArray<double> paramArray1, ref CommonArray<double> paramArray2, CommonTol? tol = null)
    {
        if (tol == null)
        {
            tol = CommonTol.GlobalTol();
        }
        int nNumIntPoints = 0;
        if (extents().isDisjoint(pSegment.extents(), tol.equalPoint()) != true)
        {
            try
            {
                // Both searches start on the trimmed ranges with an interval tolerance of 1e-9;
                // extended ranges are only searched on a second pass.
                RegionInterval interval1_ = new RegionInterval(this.start(), this.end(), 1e-9);
                RegionInterval interval2_ = new RegionInterval(pSegment.start(), pSegment.end(), 1e-9);
                bool bThisIsLine_ = this.geometry()!.type() == RegionEntity.Type.kLineSeg;
                bool bOtherIsLine_ = pSegment.geometry()!.type() == RegionEntity.Type.kLineSeg;
                // At most two passes: when the first finds nothing and either line segment has an
                // extension, its interval widens to the extended range and the solver runs again.
                // Parallel lines and segments without extensions stop after the first pass.
                for (int i = 0; i < 2; i++)
                {
                    RegionCurveCurveInt curveCurveInt_ = new RegionCurveCurveInt(this.geometry()!, pSegment.geometry()!, interval1_, interval2_, tol);
                    nNumIntPoints = curveCurveInt_.numIntPoints();
                    if (nNumIntPoints != 0)
                    {
                        RegionPoint2D point1_ = new RegionPoint2D();
                        RegionVector2D dirVec1_ = new RegionVector2D();
                        double disBetPointAndSeg_ = 0.0;
                        double param1_ = 0.0;
                        double param2_ = 0.0;
                        for (int j = 0; j < nNumIntPoints; j++)
                        {
                            curveCurveInt_.getIntParams(j, ref param1_, ref param2_);
                            // A hit at this segment's extended start, when an extension exists, is
                            // checked against the real start point: if that point lies on
                            // pSegment, both parameters snap to this.start() and the matching
                            // parameter on pSegment, so the crossing is reported at the trimmed
                            // end.
                            if (CommonTol.EqualDouble(param1_, this.altStart(), tol.equalReal()) && !CommonTol.EqualDouble(this.altStart(), this.start(), tol.equalReal()))//如果交点在此线段的起始点处
                            {
                                point1_ = this.evalPoint(this.start(), ref dirVec1_);
                                if (pSegment.isOn(point1_, ref disBetPointAndSeg_, tol))
                                {
                                    param1_ = this.start();
                                    param2_ = disBetPointAndSeg_;
                                }
                            }
                            else if (CommonTol.EqualDouble(param1_, this.altEnd(), tol.equalReal()) && !CommonTol.EqualDouble(this.altEnd(), this.end(), tol.equalReal()))//如果交点在此线段的结束点处
                            {
                                point1_ = this.evalPoint(this.end(), ref dirVec1_);
                                if (pSegment.isOn(point1_, ref disBetPointAndSeg_, tol))
                                {
                                    param1_ = this.end();
                                    param2_ = disBetPointAndSeg_;
                                }
                            }

                            // The same snapping with the roles swapped, testing pSegment's
                            // extended ends against this segment.
                            if (CommonTol.EqualDouble(param2_, pSegment.altStart(), tol.equalReal()) && !CommonTol.EqualDouble(pSegment.altStart(), pSegment.start(), tol.equalReal()))//如果交点在传入线段的起始点
                            {
                                point1_ = pSegment.evalPoint(pSegment.start(), ref dirVec1_);
                                if (this.isOn(point1_, ref disBetPointAndSeg_, tol))
                                {
                                    param1_ = disBetPointAndSeg_;
                                    param2_ = pSegment.start();
                                }
                            }
                            else if (CommonTol.EqualDouble(param2_, pSegment.altEnd(), tol.equalReal()) && !CommonTol.EqualDouble(pSegment.altEnd(), pSegment.end(), tol.equalReal()))//如果交点在传入线段的结束点处
                            {
                                point1_ = pSegment.evalPoint(pSegment.end(), ref dirVec1_);
                                if (this.isOn(point1_, ref disBetPointAndSeg_, tol))
                                {
                                    param1_ = disBetPointAndSeg_;
                                    param2_ = pSegment.end();
                                }
                            }
                            //当Oda返回给我们的交点重合点时，由OdaPlus计算重新交点
                            RegionPoint2D pt1_ = this.geometry()!.evalPoint(param1_); //通过Oda返回参数值计算实际交点在线段One中的坐标
                            RegionPoint2D pt2_ = pSegment.geometry()!.evalPoint(param2_); //通过Oda返回参数值计算实际交点在线段Two中的坐标
                            // The two parameters are re-evaluated; points farther apart than the
                            // point tolerance mean the pair is not one point. Each parameter is
                            // then kept only inside its segment's extended bounds (after pulling
                            // into the periodic domain), and a pair valid on both sides goes to
                            // the builder as unmatched points.
                            if (CommonTol.isZero(pt1_.distanceTo(pt2_), tol.equalPoint()) == false) //如果上述两交点之间的距离不为0，则出现交点重合情况
                            {
                                bool bIsthisValid_ = this.isInBound(ref param1_, true);
                                if (bIsthisValid_)
                                    paramArray1.append(param1_);
                                bool bIsOtherValid_ = pSegment.isInBound(ref param2_, true);
                                if (bIsOtherValid_)
                                    paramArray2.append(param2_);
                                if (bIsthisValid_ && bIsOtherValid_)
                                    RegionBuilder.Object()!.addUnmatchedPoints(pt1_, pt2_);
                            }
                            else
                            {
                                // Coinciding points keep both parameters as found, even outside
                                // the ranges; computeIntersections filters them through
                                // addIntersection.
                                paramArray1.append(param1_);
                                paramArray2.append(param2_);
                            }
                        }
                        // One productive pass ends the loop, so extended ranges are tried only
                        // when the trimmed ranges gave nothing.
                        break;
                    }
                    else
                    {
                        if (bThisIsLine_)
                        {
                            if (bOtherIsLine_)
                            {
                                if ((this.geometry() as RegionLinearEnt)!.isParallelTo(pSegment.geometry() as RegionLinearEnt, tol))
                                {
                                    break;
                                }
                            }

                        }
                        bool bExtended_ = false;
                        if (bThisIsLine_)
                        {
                            if (!(CommonTol.EqualDouble(this.altStart(), this.start(), tol.equalReal()) && CommonTol.EqualDouble(this.altEnd(), this.end(), tol.equalReal())))
                            {
                                interval1_.set(this.altStart(), this.altEnd());
                                bExtended_ = true;
                            }
                        }
                        if (bOtherIsLine_)
                        {
                            if (!(CommonTol.EqualDouble(pSegment.altStart(), pSegment.start(), tol.equalReal()) && CommonTol.EqualDouble(pSegment.altEnd(), pSegment.end(), tol.equalReal())))
                            {
                                interval2_.set(pSegment.altStart(), pSegment.altEnd());
                                bExtended_ = true;
                            }
                        }
                        // With nothing widened, a second pass would repeat the first.
                        if (!bExtended_)
                        {
                            break;
                        }
                    }
                }
            }
            catch
            {
                // Any failure inside, including a null geometry, is reported as
                // InvalidOperationException.
                throw new InvalidOperationException();
            }

        }
        return nNumIntPoints;
    }

    /// <summary>
    /// Check to see if this segment intersects with the speculfied line
    /// </summary>
    /// <param Name="line"></param>
    /// <param Name="tol"></param>
    /// <returns></returns>
    public bool isIntersectingWith(RegionLineSeg line, CommonTol? tol = null)
    {
        // True only for a crossing strictly inside both ranges: a hit that the range end checks
        // place at either end of this segment's range or of the line's range does not count.
        if (tol == null)
            tol = CommonTol.GlobalTol();
        RegionLineSeg? Other_ = line;
        //Check to make sure that the lines extents intersect
        if (extents().isDisjoint(Other_.getOrthoExtents(), tol.equalPoint()) != true)
        {
            RegionInterval range_ = new RegionInterval(this.start(), this.end(), 1e-9);
            RegionInterval Ortherrange_ = new RegionInterval(line.startParam(), line.endParam(), 1e-9);
            RegionCurveCurveInt curveCurveInt_ = new RegionCurveCurveInt(this.geometry()!, line, range_, Ortherrange_, tol);
            double param0_ = 0.0;
            double param1_ = 0.0;

            //求交点数目
            int cnt = curveCurveInt_.numIntPoints();
            if (cnt != 0)
            {
                for (int i = 0; i < cnt; i++)
                {
                    curveCurveInt_.getIntParams(i, ref param0_, ref param1_);

                    // One interior crossing is enough; the remaining ones are not examined.
                    if ((!range_.isEqualAtUpper(param0_) && !range_.isEqualAtLower(param0_)
                     && !Ortherrange_.isEqualAtUpper(param1_) && !Ortherrange_.isEqualAtLower(param1_)))
                    {
                        //OdGe精度在1e-06 

                        return true;
                    }
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Check to see if this segment intersects with the specified segment
    /// </summary>
    /// <param Name="pSegment"></param>
    /// <param Name="tol"></param>
    /// <returns></returns>
    public bool isIntersectingWith(RegionSegment pSegment, CommonTol? tol = null)
    {
        // Same test as the line overload against another segment's trimmed range; extended ranges
        // play no part.
        if (tol == null)
            tol = CommonTol.GlobalTol();
        if (!extents().isDisjoint(pSegment.extents(), tol.equalPoint()))
        {
            RegionInterval range1_ = new RegionInterval(this.start(), this.end(), 1e-9);
            RegionInterval range2 = new RegionInterval(pSegment.start(), pSegment.end(), 1e-9);
            RegionCurveCurveInt curveCurveInt_ = new RegionCurveCurveInt(this.geometry()!, pSegment.geometry()!, range1_, range2, tol);
            int num_ = curveCurveInt_.numIntPoints();
            if (num_ != 0)
            {
                double param1_ = 0, param2_ = 0;
                for (int i = 0; i < num_; i++)
                {
                    curveCurveInt_.getIntParams(i, ref param1_, ref param2_);
                    if (!range1_.isEqualAtUpper(param1_) && !range1_.isEqualAtLower(param1_) && !range2.isEqualAtUpper(param2_) && !range2.isEqualAtLower(param2_))
                    {//OdGe精度在1e-06 
                        return true;
                    }
                }
            }
        }
        return false;
    }

    // Gets the base curve of this segment.
    public IRegionBuilder.Curve? curve() => m_spCurve;

    // Gets the base curve's direction.
    public IRegionBuilder.Curve.Dir curveDir() => m_CurveDir;

    /// <summary>
    /// Return the list of curve geometeries that form
    ///  the contour of the segment 
    /// </summary>
    /// <param Name="curves"></param>
    /// <returns></returns>
    public virtual bool getEdgeList(ref CommonArray<Curve2d> curves)
    {
        // Fills curves with the geometry between m_Start and m_End, one entry per piece for
        // polylines and composite curves. Entries from asOdGeCurve2d are null when an interval
        // misses the curve's domain, and the result is true whenever anything was appended.
        curves.Clear();
        RegionInterval param_td_ = new RegionInterval();
        RegionCurve? pCurve = this.geometry();
        if (pCurve != null)
        {
            switch (pCurve.type())
            {
                case RegionEntity.Type.kPolyline:
                    {
                        RegionPolyline? HatchIc_ = pCurve as RegionPolyline;
                        // findSegment maps a global parameter to a polyline piece index, and every
                        // piece from the start's index to the end's is emitted.
                        int nStartSegment_ = HatchIc_!.findSegment(m_Start);
                        int nEndSegment_ = HatchIc_.findSegment(m_End);
                        RegionPoint2D point2D = HatchIc_.evalPoint(m_Start);
                        RegionPoint2D point2D2 = HatchIc_.evalPoint(m_End);
                        for (int i = nStartSegment_; i <= nEndSegment_; i++)
                        {
                            RegionLineSeg? geometry_ = HatchIc_.getSegment(i);
                            if (geometry_ != null)
                            {
                                // The first and last polyline pieces are trimmed to the segment's
                                // end points. When start and end fall in the same piece, it is
                                // trimmed at both.
                                var curveTmp_ = i == nStartSegment_ && i == nEndSegment_ ? new Line2d(point2D, point2D2) :
                                                 i == nStartSegment_ ? new Line2d(point2D, geometry_.endPoint()) :
                                                 i == nEndSegment_ ? new Line2d(geometry_.startPoint(), point2D2) :
                                                 new Line2d(geometry_.startPoint(), geometry_.endPoint());
                                curves.append(curveTmp_);
                            }
                        }
                        break;
                    }
                case RegionEntity.Type.kCompositeCurve:
                    {
                        RegionCompositeCurve? pRegionCompositeCurve_ = pCurve as RegionCompositeCurve;
                        int nStartSegIndex_ = 0;
                        int nEndSegIndex_ = 0;
                        // globalToLocalParam gives the parameter within a piece and sets that
                        // piece's index. Example: start in piece 1 and end in piece 3 emit piece 1
                        // from the local start to its upper bound, piece 2 whole, and piece 3 from
                        // its lower bound to the local end.
                        double param_start_ = pRegionCompositeCurve_!.globalToLocalParam(m_Start, ref nStartSegIndex_);
                        double param_end_ = pRegionCompositeCurve_.globalToLocalParam(m_End, ref nEndSegIndex_);
                        CommonArray<Object> curveList_ = new CommonArray<Object>();
                        pRegionCompositeCurve_.getCurveList(ref curveList_);
                        RegionCurve? geometry_ = null;
                        for (int i_ = nStartSegIndex_; i_ <= nEndSegIndex_; i_++)
                        {
                            geometry_ = curveList_.at(i_) as RegionCurve;
                            if (i_ == nStartSegIndex_)
                            {
                                geometry_!.getInterval(ref param_td_);
                                // When start and end fall in the same piece, that piece is cut at
                                // both local parameters.
                                curves.append(asOdGeCurve2d(geometry_, new RegionInterval(param_start_, i_ == nEndSegIndex_ ? param_end_ : param_td_.upperBound())));
                            }
                            else if (i_ == nEndSegIndex_)
                            {
                                geometry_!.getInterval(ref param_td_);
                                curves.append(asOdGeCurve2d(geometry_, new RegionInterval(param_td_.lowerBound(), param_end_)));
                            }
                            else
                            {
                                curves.append(asOdGeCurve2d(geometry_));
                            }
                        }
                        break;
                    }
                default:
                    // Other curve types are clipped to [m_Start, m_End] intersected with their
                    // domain.
                    curves.append(asOdGeCurve2d(pCurve, new RegionInterval(m_Start, m_End)));
                    break;
            }
        }
        return curves.Count() > 0;
    }

    public bool getRandomPoint(ref double param, ref RegionPoint2D point, ref RegionVector2D dir)
    {
        // Picks a parameter in the first 80% of the range, m_Start + r * 0.8 * (end - start) with
        // r from CommonTol.Frand, and falls back to m_Start plus that whole 80% span when the
        // result passes m_End. Example: range [2, 12] and r = 0.5 give 6. The point and first
        // derivative come back through the ref arguments; false when no derivative is returned,
        // and a null segment throws.
        if (isNull())
            throw new InvalidOperationException();
        RegionCurve? pCurve = this.geometry();
        if (pCurve == null)
        {
            return false;
        }
        param = 0.8 * (end() - start());
        CommonArray<RegionVector2D> dirArray = new CommonArray<RegionVector2D>();
        // A range of (near) zero length is sampled at its mid parameter instead.
        if (CommonTol.isZero(param))
        {
            point = pCurve.evalPoint((end() + start()) / 2, 1, ref dirArray);
        }
        else
        {
            double dbRandom_ = CommonTol.Frand();
            double dbTempPara_ = m_Start + dbRandom_ * param;
            if (dbTempPara_ > m_End)
                param = m_Start + param;
            else
                param = dbTempPara_;
            point = pCurve.evalPoint(param, 1, ref dirArray);
        }

        if (dirArray.Count() != 0)
        {
            dir = dirArray[0];
        }
        else
        {
            return false;
        }
        return true;
    }

    public RegionPoint2D getMidPoint()
    {
        // Midpoint by parameter: the point at (start + end) / 2, which need not lie halfway along
        // the length.
        RegionVector2D? dir = null;
        return getMidPoint(ref dir);
    }

    public RegionPoint2D getMidPoint(ref RegionVector2D tangent)
    {
        double mid = (start() + end()) / 2;
        RegionPoint2D result;
        if (tangent != null)
        {
            result = geometry()!.evalPoint(mid);
        }
        else
        {
            CommonArray<RegionVector2D> tangents = new CommonArray<RegionVector2D>();
            result = geometry()!.evalPoint(mid, 1, ref tangents);
            tangent = tangents[0];
        }
        return result;
    }

    public bool getEndPoints(ref RegionPoint2D startPoint, ref RegionPoint2D endPoint)
    {
        // Evaluates the directed geometry at the trimmed parameters; false only when the segment
        // has no geometry.
        RegionCurve? pCurve = this.geometry();
        if (pCurve != null)
        {
            startPoint = pCurve.evalPoint(start());
            endPoint = pCurve.evalPoint(end());
            return true;
        }
        return false;
    }

    public RegionVector2D getTangentDirection(double param)
    {
        // Evaluating with one derivative fills the list, and its first entry is taken as the
        // tangent.
        CommonArray<RegionVector2D> tangents = new CommonArray<RegionVector2D>();
        this.geometry()!.evalPoint(param, 1, ref tangents);
        return tangents[0];
    }

    public RegionPoint2D evalPoint(double param, ref RegionVector2D tangent)
    {
        CommonArray<RegionVector2D> tangents = new CommonArray<RegionVector2D>();
        RegionPoint2D result = geometry()!.evalPoint(param, 1, ref tangents);
        tangent = tangents[0];
        return result;
    }

    public RegionPoint2D startPoint()
    {
        return geometry()!.evalPoint(start());
    }

    public RegionPoint2D endPoint()
    {
        return geometry()!.evalPoint(end());
    }

    public RegionPoint2D altStartPoint()
    {
        // Evaluated at the extended range; equal to startPoint/endPoint when there is no
        // extension.
        return geometry()!.evalPoint(altStart());
    }

    public RegionPoint2D altEndPoint()
    {
        return geometry()!.evalPoint(altEnd());
    }

    /// <summary>
    /// 合并线段 当上一线段的结束点和下一条线段的开始点是同一个时，合并此线段
    /// </summary>
    /// <param Name="pSegment"></param>
    /// <returns></returns>
    public bool merge(RegionSegment? pSegment)
    {
        // Appends pSegment to this one when both share a base curve id and the same geometry
        // object, and this end meets pSegment's start within the real tolerance. End, extended end
        // and extents are taken over, and pSegment's intersections are added with tolerance
        // merging. Example: [0, 4] merged with [4, 7] gives [0, 7]; pSegment itself is left
        // unchanged.
        if (pSegment != null)
        {
            if (this.curve()!.objectId() != pSegment.curve()!.objectId())
            {
                return false;
            }
            RegionCurve? pCurveThis = this.geometry();
            RegionCurve? pCurveOther = pSegment.geometry();
            if (pCurveThis == null || pCurveOther == null)
            {
                return false;
            }
            //如果结尾的线段数据 与 从线段数据是**一个curve**，则进行数据的合并，这里只判断是同一个solution即可,不再需要判断pSegment.getIntersections().isEmpty()

            if (pCurveThis == pCurveOther && CommonTol.EqualDouble(m_End, pSegment.m_Start, m_Tolerance.equalReal()))
            {
                m_End = pSegment.m_End;
                m_AltEnd = pSegment.m_AltEnd;
                // Padded extents are recomputed over the grown range.
                updateExtents();
                foreach (var val in pSegment.m_Intersections)
                {
                    m_Intersections.Add(val); //新的线段在插入的时候会做出判断
                }
                pSegment = null;
                return true;
            }
        }
        return false;
    }




    public bool subdivide(ref LinkedList<RegionSegment> segments)
    {
        // The list is cleared first; with no intersections it stays empty and the method returns
        // false.
        segments.Clear();
        double start = m_Start, end = m_End;
        if (m_Intersections.Count() > 0)
        {
            try
            {
                int nNumber_ = 0;
                RegionCurve? pCurve_ = this.geometry();
                RegionSegment? pSegment_ = null;
                RegionPoint2D start_point_ = new RegionPoint2D();
                RegionPoint2D end_point_ = new RegionPoint2D();
                double old_intersection_ = 0;
                double cur_intersection_ = 0;
                // A fixed parameter tolerance of 1e-6 decides the cuts, independent of
                // m_Tolerance.
                double tol_ = 0.000001;
                for (int i = 0; i < m_Intersections.Count(); i++)
                {
                    if (nNumber_ == 0)
                    {
                        old_intersection_ = m_Intersections.ElementAt(i);
                        // An intersection at or before the start yields no leading piece; the cut
                        // point snaps to m_Start.
                        if (old_intersection_ <= m_Start + tol_)
                        {
                            old_intersection_ = m_Start;
                        }
                        else
                        {
                            // Each piece is a copy of this segment (same curve and direction, no
                            // intersections) with its range reset; setStart and setEnd also reset
                            // the extended range to the new bounds.
                            pSegment_ = new RegionSegment(this);
                            pSegment_.setStart(m_Start);
                            pSegment_.setEnd(old_intersection_);

                            pSegment_.evalExtents(false);
                            segments.AddLast(pSegment_);
                        }
                    }
                    else
                    {
                        cur_intersection_ = m_Intersections.ElementAt(i);

                        // Cut points within tol_ of the previous cut or of m_End are skipped
                        // without advancing old_intersection_, so a tiny piece is absorbed into
                        // the next one.
                        if (cur_intersection_ > (old_intersection_ + tol_) && cur_intersection_ < (m_End - tol_))
                        {
                            pSegment_ = new RegionSegment(this);
                            pSegment_.setStart(old_intersection_);
                            pSegment_.setEnd(cur_intersection_);

                            pSegment_.evalExtents(false);
                            segments.AddLast(pSegment_);
                            old_intersection_ = cur_intersection_;
                        }

                    }
                    nNumber_++;
                }


                // A last cut at the end stretches the last emitted piece to m_End. Example: range
                // [0, 10] with the single intersection 10 emits [0, 10] in the loop and keeps its
                // end at 10 here. Arriving here with no piece emitted throws, and the catch turns
                // that into InvalidOperationException.
                if (Math.Abs(m_End - old_intersection_) < tol_)
                {
                    if (pSegment_ != null)
                        pSegment_.setEnd(m_End);
                    else
                        throw new NullReferenceException();
                }
                else if (m_End > (old_intersection_ + tol_))
                {
                    // Example: range [0, 10] with intersections {0, 4, 9.9999995}: 0 snaps to the
                    // start, [0, 4] is emitted, 9.9999995 is skipped as within tol_ of the end,
                    // and this step adds [4, 10].
                    pSegment_ = new RegionSegment(this);
                    pSegment_.setStart(old_intersection_);
                    pSegment_.setEnd(m_End);
                    pSegment_.evalExtents(false);
                    segments.AddLast(pSegment_);
                }

                // A successful split consumes the intersections, so this segment holds none
                // afterwards.
                m_Intersections.Clear();
            }
            catch
            {
                throw new InvalidOperationException();
            }
        }
        return segments.Count() > 0;
    }

    public bool getSubSegments(ref LinkedList<RegionSegment> segments)
    {
        try
        {
            // Unlike subdivide, this appends without clearing, keeps this segment's intersections,
            // and with no intersections emits one whole copy; pieces come from subSegment as fresh
            // segments on the base curve.
            if (m_Intersections.Count() == 0)
            {
                segments.AddLast(new RegionSegment(this));
            }
            else
            {
                double nextPointPara = this.m_Start;
                double curPointPara = this.m_Intersections.First();
                // A leading piece is made only when the first intersection is not at m_Start; the
                // test applies the point tolerance to parameter values.
                if (!CommonTol.EqualDouble(m_Start, curPointPara, m_Tolerance.equalPoint()))
                {
                    segments.AddLast(subSegment(nextPointPara, curPointPara));
                }
                nextPointPara = curPointPara;
                // Each consecutive pair of intersections gives a piece with no minimum length, the
                // set having already merged near-equal values. Example: range [0, 10] and {0, 3,
                // 7} give [0, 3], [3, 7], [7, 10].
                for (int i = 1; i < m_Intersections.Count(); i++)
                {
                    curPointPara = this.m_Intersections.ElementAt(i);
                    segments.AddLast(subSegment(nextPointPara, curPointPara));
                    nextPointPara = curPointPara;
                }
                curPointPara = this.m_End;
                // The trailing piece is skipped when the last intersection sits on m_End.
                if (!CommonTol.EqualDouble(nextPointPara, curPointPara, m_Tolerance.equalPoint()))
                {
                    segments.AddLast(subSegment(nextPointPara, curPointPara));
                }
            }
            return true;
        }
        catch
        {
            throw new InvalidOperationException();
        }
    }

    public void reverse()
    {
        // Flips the reading direction in place and remaps [m_Start, m_End] into the flipped
        // geometry by the same rules as the reversing copy constructor. The extension lengths
        // measured before the flip, start - altStart and end - altEnd, are reapplied afterwards to
        // the new start and new end respectively.
        double startOffset = this.m_Start - this.m_AltStart;
        double endOffset = this.m_End - this.m_AltEnd;
        double tempStart = this.m_Start;
        double tempEnd = this.m_End;
        //闭合区域发生问题的原因在于m_Start与m_End在曲线上的起始点与终止点并不是完全重合
        //修改之后由于m_Start与m_AltStart之间的相对的偏移量并没有修改过，进行反转之后还是保持着之前那个偏移量，而m_CurveDir,m_CurveDir
        //却变化导致偏移的方向也跟着变化,具体问题点：因为两个参数的值并没有正常变化，导致偏移方向有误，再原有的曲线数据上进行地方做了8025的偏移量，
        //所以本该从0.0开始的，最后变成了从8.0开始（中间的数字是我们当前所见到现象，实际上应该是一个小数）
        RegionCurve? pCurveOrigin = this.geometry();
        if (this.m_CurveDir == IRegionBuilder.Curve.Dir.kForward)
            this.m_CurveDir = IRegionBuilder.Curve.Dir.kReversed;
        else
            this.m_CurveDir = IRegionBuilder.Curve.Dir.kForward;
        RegionCurve? pCurveNow = this.geometry();

        var interval_ = new RegionInterval();
        if (pCurveOrigin != null && pCurveNow != null)
        {
            pCurveOrigin.getInterval(ref interval_);
            //Cofirm the proper bounds
            if (pCurveOrigin.isClosed() && CommonTol.EqualDouble(m_Start, interval_.lowerBound(), interval_.tolerance()) && CommonTol.EqualDouble(m_End, interval_.upperBound(), interval_.tolerance()))
            {
                pCurveNow.getInterval(ref interval_);
                this.m_Start = interval_.lowerBound();
                this.m_End = interval_.upperBound();
            }
            else
            {
                if (interval_.isUnBounded())
                {
                    RegionPoint2D endPoint = pCurveOrigin.evalPoint(m_End);
                    RegionPoint2D startPoint = pCurveOrigin.evalPoint(m_Start);
                    m_Start = pCurveNow.paramOf(endPoint);
                    m_End = pCurveNow.paramOf(startPoint);
                }
                else
                {
                    // p maps to newLower + (oldUpper - p). Example: old and new domain [0, 1],
                    // range [0.25, 0.5]: startOffset 0.5 and endOffset 0.75, so the range becomes
                    // [0.5, 0.75].
                    double startOffset_ = interval_.upperBound() - m_End;
                    double endOffset_ = interval_.upperBound() - m_Start;
                    pCurveNow.getInterval(ref interval_);
                    m_Start = interval_.lowerBound() + startOffset_;
                    m_End = interval_.lowerBound() + endOffset_;
                }
                // Same repair of an inverted range as in the copy constructor: a period for
                // periodic curves, seam snapping or one domain length for closed ones, otherwise a
                // throw.
                if (m_End < m_Start)
                {
                    double period_ = 0;
                    if (pCurveNow.isPeriodic(ref period_))
                    {
                        m_End += period_;
                    }
                    else
                    {
                        if (pCurveNow.isClosed())
                        {
                            pCurveNow.getInterval(ref interval_);
                            if (CommonTol.EqualDouble(this.m_Start, interval_.upperBound(), this.m_Tolerance.equalReal()))
                            {
                                this.m_Start = interval_.lowerBound();
                            }
                            else if (CommonTol.EqualDouble(this.m_End, interval_.lowerBound(), this.m_Tolerance.equalReal()))
                            {
                                this.m_End = interval_.upperBound();
                            }
                            else
                            {
                                m_End += interval_.length();
                            }
                        }
                        if (m_End < m_Start)
                            throw new InvalidOperationException();
                    }
                }
            }
        }
        // Example: before the flip m_Start 2 and m_AltStart 1.5 gave startOffset 0.5; with the new
        // m_Start 5, m_AltStart becomes 4.5. Without an extension both offsets are 0 and the
        // extended range equals the new range.
        m_AltStart = m_Start - startOffset;
        m_AltEnd = m_End - endOffset;
    }
    /// <summary>
    /// Return a random ray with suggested extents
    /// </summary>
    /// <returns></returns>
    public RegionRay getRay()
    {
        if (isNull())
            throw new InvalidOperationException();

        double param = 0.0;
        RegionPoint2D point = new RegionPoint2D();
        RegionVector2D dir = new RegionVector2D();
        if (!this.getRandomPoint(ref param, ref point, ref dir))
        {
            return null;
        }
        // The tangent at a sampled point is turned by an angle whose cosine is dbRandom and sine
        // sqrt(1 - dbRandom²), which keeps its length. Example: dbRandom 0 turns (dx, dy) into
        // (-dy, dx), a quarter turn counterclockwise.
        double dbRandom = CommonTol.Frand() - 0.5;
        double newX = Math.Sqrt(1 - dbRandom * dbRandom);
        double y = dir[1] * dbRandom + dir[0] * newX;
        dir[0] = dir[0] * dbRandom - dir[1] * newX;
        dir[1] = y;

        return new RegionRay(point, dir);
    }
    /// <summary>
    /// //Gets/Sets the segment's base geometry.
    /// </summary>
    /// <returns></returns>
    public RegionCurve? geometry()
    {
        // Otherwise the base curve supplies its geometry read in m_CurveDir.
        if (m_spCurve == null)
            return null;
        return m_spCurve!.geometry(m_CurveDir);
    }
    /// <summary>
    /// Gets/Sets the segment's start param
    /// </summary>
    /// <param Name="start"></param>
    public void setStart(double start)
    {
        // A null segment throws. On a closed curve, a start equal to the end parameter wraps to
        // the start parameter; on an open curve, a start below the domain lowers the geometry's
        // interval to reach it. The extended start is reset to the new start.
        if (isNull())
            throw new InvalidOperationException();

        RegionCurve? pCurve = this.geometry();
        if (pCurve != null && pCurve.isClosed())
        {
            if (CommonTol.EqualDouble(start, pCurve.endParam(), m_Tolerance.equalReal()))
            {
                start = pCurve.startParam();
            }
        }
        else if (start < pCurve!.startParam())
        {
            var interval_ = new RegionInterval();
            pCurve.getInterval(ref interval_);
            interval_.setLower(start);
            pCurve.setInterval(interval_);
        }
        m_AltStart = m_Start = start;
    }

    public virtual double start()
    {
        return m_Start;
    }

    /// <summary>

    /// Gets/Sets the segment's end param
    /// </summary>
    /// <param Name="end"></param>
    public void setEnd(double end)
    {
        if (isNull())
            throw new InvalidOperationException();

        // Mirror of setStart for the end: a closed curve wraps an end at the start parameter to
        // the end parameter, and an open curve's interval is raised to reach an end beyond it.
        RegionCurve? pCurve = this.geometry();
        if (pCurve != null && pCurve.isClosed())
        {
            if (CommonTol.EqualDouble(end, pCurve.startParam(), m_Tolerance.equalReal()))
            {
                end = pCurve.endParam();
            }
        }
        else if (end > pCurve!.endParam())
        {
            var interval_ = new RegionInterval();
            pCurve.getInterval(ref interval_);
            interval_.setUpper(end);
            pCurve.setInterval(interval_);
        }
        m_AltEnd = m_End = end;

        // Circular and elliptical arcs whose end lands below the start get 2π added, e.g. start
        // 5.5 and end 0.5 give end 6.783.
        if (m_Start > m_End)
        {
            if (pCurve != null && (pCurve.type() == RegionEntity.Type.kCircArc || pCurve.type() == RegionEntity.Type.kEllipArc))
                this.m_AltEnd = this.m_End = this.m_End + Math.PI * 2;
        }
    }

    public virtual double end()
    {
        return m_End;
    }

    public double altStart()
    {
        return m_AltStart;
    }

    public double altEnd()
    {
        return m_AltEnd;
    }

    public virtual bool isClosed() //闭合的Segment是指有连续不断的几何数据（如果没有延长线则不存在这种情况），但首尾相连
    {
        if (this.isNull() == false)
        {
            // Exact equality of start and end parameters counts as closed.
            if (this.start() == this.end())
            {
                return true;
            }

            RegionCurve? pCurve = this.geometry();
            // Non-linear geometry counts as closed when its end points coincide within the point
            // tolerance and the extents diagonal exceeds their distance by more than 1e-6; linear
            // entities are closed only through the equality test above.
            if (pCurve != null && pCurve.isKindOf(RegionEntity.Type.kLinearEnt) == false)
            {
                RegionPoint2D pointStart_ = pCurve.evalPoint(this.start());
                RegionPoint2D pointEnd_ = pCurve.evalPoint(this.end());
                var dis_ = pointStart_.distanceTo(pointEnd_);
                if (CommonTol.isZero(dis_, this.m_Tolerance.equalPoint()))
                {
                    if (this.m_Extents.diagonalLength() > (dis_ + 1e-6))
                        return true;
                    else
                        return false;
                }
            }

        }
        else
        {
            // A null segment throws here.
            throw new InvalidOperationException();
        }

        return false;

    }

    public virtual bool isPeriodic()
    {
        bool res = false;
        if (this.isNull() == false)
        {
            RegionCurve? pCurve = this.geometry();
            double period = 0.0;
            // Whether the directed geometry is periodic; false for a null segment.
            return pCurve != null && pCurve.isPeriodic(ref period);

        }
        return res;
    }

    /// <summary>
    /// Return extents of this segment. This function may recalculate
    /// and update extents
    /// </summary>
    /// <param Name="bTightExtents"></param>
    /// <returns></returns>
    public RegionExtents updateExtents(bool bTightExtents = false)
    {
        // Always recomputes, unlike extents(); bTightExtents true skips the tolerance padding.
        this.evalExtents(bTightExtents);
        return m_Extents;
    }

    /// <summary>
    /// Return extents of this segment.
    /// </summary>
    /// <returns></returns>
    public RegionExtents extents()
    {
        // Recomputes padded extents lazily, only when the stored box reports invalid, and returns
        // a copy so callers cannot alter the stored box.
        if (m_Extents.isValid() == false)
        {
            this.evalExtents();
        }
        return new RegionExtents(m_Extents);
    }

    public Box2 getExtents()
    {
        RegionExtents extents = this.extents();
        return new Box2(extents.minPoint(), extents.maxPoint());
    }

    public virtual RegionObject.ClassType type()
    {
        return RegionObject.ClassType.kSegment;
    }

    /// <summary>
    /// Indicates that there is intersection in the curve geometry
    /// </summary>
    /// <param Name="param"></param>
    /// <param Name="tol"></param>
    /// <returns></returns>
    public bool addIntersection(double param, double? tol = null)
    {
        // The tolerance defaults to m_Tolerance.equalReal() and is pushed into the shared comparer
        // before any set operation. Parameters outside the extended bounds are rejected; isInBound
        // also pulls a periodic parameter into the curve's domain.
        double localTol_ = tol == null ? this.m_Tolerance.equalReal() : tol.Value;
        this.m_Intersections.setTol(localTol_);
        double paramTest_ = param;
        if (this.isInBound(ref paramTest_))
        {
            // A hit inside the start extension, between m_AltStart and m_Start, moves m_Start out
            // to it instead of being stored. Example: m_AltStart 1, m_Start 2 and hit 1.5 set
            // m_Start to 1.5 and return false.
            if ((!CommonTol.EqualDouble(this.m_AltStart, this.m_Start, localTol_)) && this.m_Start > paramTest_ && paramTest_ >= this.m_AltStart)
            {
                this.m_Start = paramTest_;
            }
            else if ((!CommonTol.EqualDouble(this.m_AltEnd, this.m_End, localTol_)) && this.m_End < paramTest_ && paramTest_ <= this.m_AltEnd)
            {
                // Likewise a hit between m_End and m_AltEnd becomes the new m_End and is not
                // stored.
                this.m_End = paramTest_;
            }
            else
            {
                double period_ = 0;
                // On periodic geometry the value is shifted by whole periods into [start - tol,
                // end + tol] before it is stored.
                if (this.geometry()!.isPeriodic(ref period_))
                {
                    while (paramTest_ < this.start() - localTol_)
                    {
                        paramTest_ += period_;
                    }
                    while (paramTest_ > this.end() + localTol_)
                    {
                        paramTest_ -= period_;
                    }
                }
                // find checks exact equality, then Add still rejects near-duplicates through the
                // comparer; the result says whether a new value was stored.
                if (this.m_Intersections.find(paramTest_) == null)
                    return this.m_Intersections.Add(paramTest_);
            }

        }
        return false;
    }

    /// <summary>
    /// Return intersections with base curve
    /// </summary>
    /// <param Name="xPoints"></param>
    public void getIntersections(ref LinkedList<double> xPoints)
    {
        // Replaces xPoints with the stored parameters in ascending order.
        xPoints.Clear();
        foreach (var val in m_Intersections)
        {
            xPoints.AddLast(val);
        }
    }

    public void getIntersections(ref CommonArray<RegionPoint2D> xPoints)
    {
        // Appends one point per stored parameter in ascending order, without clearing xPoints.
        if (m_Intersections.Count() > 0)
        {
            foreach (double val in m_Intersections)
            {
                xPoints.append(geometry()!.evalPoint(val));
            }
        }
    }

    public int numOfIntersections()
    {
        if (m_Intersections.Count() > 0)
        {
            return m_Intersections.Count(); //这里在计算的时候将重合的参数点去掉了，所以取到的是多少个不同的交点，用于填充导轨刀位的时候，是否有必要做点的微调
        }
        return 0;
    }

    public void purgeIntersections()
    {
        m_Intersections.Clear();
    }

    public void refineIntersections(double tol) //在进过消掉精度浮动点操作后，不在交点小于精度范围内的错误交点，在交点大于0时，正好直接创建Segment
    {
        // Thins the set so kept parameters are more than tol apart, measured in parameter units
        // from the last kept value. Example: {1.0, 1.0005, 1.002, 3.0} with tol 0.001 keeps {1.0,
        // 1.002, 3.0}. Nothing changes when tol is near zero or fewer than two values are stored.
        if (!CommonTol.isZero(tol, 1e-10) && m_Intersections.Count() > 1)
        {
            IntersectSet newIntersections = new IntersectSet();
            double param1 = 0.0, param2 = 0.0;
            RegionPoint2D ptStart = new RegionPoint2D(), ptEnd = new RegionPoint2D();
            foreach (double val in m_Intersections)
            {
                param2 = val;
                if (newIntersections.Count() == 0)
                {
                    newIntersections.Add(param2);
                    param1 = param2;
                }
                else
                {
                    double lengthSub = param2 - param1; //两个相交点的距离
                    ptEnd = geometry()!.evalPoint(param2);

                    if ((lengthSub > tol))
                    {
                        newIntersections.Add(param2);
                        param1 = param2;
                    }
                }
            }
            //不相等的情况做替换
            if (newIntersections.Count() != m_Intersections.Count())
            {
                // The thinned set replaces the old one only when something was dropped.
                m_Intersections = newIntersections;
            }
        }
    }

    public bool hasIntersectionAtStart()
    {
        if (m_Intersections.Count() > 0)
        {
            // True when the smallest stored parameter equals m_Start within the real tolerance.
            return CommonTol.EqualDouble(m_Start, m_Intersections.First(), m_Tolerance.equalReal());
        }
        return false;
    }

    public bool hasIntersectionAtEnd()
    {
        if (m_Intersections.Count() > 0)
        {
            // True when the largest stored parameter equals m_End within the real tolerance.
            return CommonTol.EqualDouble(m_End, m_Intersections.Last(), m_Tolerance.equalReal());
        }
        return false;
    }

    public double firstIntersection()
    {
        // Returns 0.0 when empty, which is also a valid parameter, so callers check
        // numOfIntersections first.
        if (m_Intersections.Count() > 0)
        {
            return m_Intersections.First();
        }
        return 0.0;
    }

    public double lastIntersection()
    {
        if (m_Intersections.Count() > 0)
        {
            // Returns 0.0 when empty, as firstIntersection does.
            return m_Intersections.Last();
        }
        return 0.0;
    }

    public bool removeFirstIntersection()
    {
        if (m_Intersections.Count() > 0)
        {
            m_Intersections.Remove(m_Intersections.First());
            return true;
        }
        return false;

    }

    public bool removeLastIntersection()
    {
        if (m_Intersections.Count() > 0)
        {
            double val = m_Intersections.Last();
            m_Intersections.Remove(val);
            return true;
        }
        return false;
    }
    /// <summary>
    /// /Check whether the param value is in bounds of this segment
    /// </summary>
    /// <param Name="param"></param>
    /// <returns></returns>
    public bool isInBound(ref double param, bool bExtendedBound = true)
    {
        // Negation of isOutOfBound, so it too may rewrite param into the curve's periodic domain.
        return !isOutOfBound(ref param, bExtendedBound);
    }

    public bool isOutOfBound(ref double param, bool bExtendedBound = true)
    {
        // param is overwritten with its in-domain value, visible to the caller through ref. Bounds
        // widen to the extended range only when asked and only on a side with an extension.
        // Example: range [2, 8] with m_AltStart 1: param 1.5 is in bound with bExtendedBound true
        // and out of bound with false.
        param = this.pullInDomain(param);
        double startBound_;
        double endBound_;
        startBound_ = bExtendedBound == true && this.m_AltStart < this.m_Start ? this.m_AltStart : this.m_Start;
        endBound_ = bExtendedBound == true && this.m_AltEnd > this.m_End ? this.m_AltEnd : this.m_End;
        return param < (startBound_ - m_Tolerance.equalReal()) || param > (endBound_ + m_Tolerance.equalReal());
    }



    /// <summary>
    /// Check if the param value is on bounds of segment
    /// </summary>
    /// <param Name="param"></param>
    /// <param Name="tol"></param>
    /// <returns></returns>
    public bool isOnBound(ref double param, CommonTol? tol = null)
    {
        if (tol == null)
            tol = CommonTol.GlobalTol();
        // Compares only with the trimmed ends, not the extended ones.
        return CommonTol.EqualDouble(m_Start, param, tol.equalReal()) || CommonTol.EqualDouble(m_End, param, tol.equalReal());
    }
    /// <summary>
    /// Check if the point lies on this segment
    /// </summary>
    /// <param Name="point"></param>
    /// <param Name="param"></param>
    /// <param Name="tol"></param>
    /// <returns></returns>
    public bool isOn(RegionPoint2D point, ref double param, CommonTol? tol = null)
    {
        // Quick rejection for a point outside the padded extents. A point matching either end
        // point returns that end's parameter; otherwise the geometry's projection supplies param,
        // which must then fall within the extended bounds after pulling into the periodic domain.
        if (m_Extents.contains(point, tol != null ? tol.equalPoint() : m_Tolerance.equalPoint()) == false)
        {
            return false;
        }

        RegionPoint2D startPoint = new RegionPoint2D();
        RegionPoint2D endPoint = new RegionPoint2D();
        if (this.getEndPoints(ref startPoint, ref endPoint))
        {
            if (startPoint.isEqualTo(point, tol))
            {
                param = this.start();
                return true;
            }
            else if (endPoint.isEqualTo(point, tol))
            {
                param = this.end();
                return true;
            }
        }

        RegionCurve? pGeometry = this.geometry();
        if (pGeometry != null && pGeometry.isOn(point, ref param, tol) && this.isOutOfBound(ref param) == false)
        {
            return true;
        }
        return false;
    }

    public virtual bool isNull()
    {
        return m_spCurve == null;
    }

    public bool isBoundedAtEnd()
    {
        // The end counts as bounded when it stops short of the directed geometry's far end (upper
        // bound read forward, lower bound read reversed); when it reaches that end, the base curve
        // decides through isBoundedAbove or isBoundedBelow. A null segment is unbounded.
        if (m_spCurve != null)
        {
            RegionCurve pCurve = this.geometry();
            var interval_ = new RegionInterval();
            pCurve.getInterval(ref interval_);
            if (m_CurveDir == IRegionBuilder.Curve.Dir.kForward)
            {
                if (!CommonTol.EqualDouble(m_End, interval_.upperBound(), interval_.tolerance()))
                {
                    return true;
                }
                return m_spCurve!.isBoundedAbove();
            }
            else
            {
                if (!CommonTol.EqualDouble(m_End, interval_.lowerBound(), interval_.tolerance()))
                {
                    return true;
                }
                return m_spCurve!.isBoundedBelow();
            }
        }
        return false;
    }

    public bool isBoundedAtStart()
    {
        // Mirror for the start: the near end is the lower bound read forward and the upper bound
        // read reversed.
        if (m_spCurve != null)
        {
            RegionCurve pCurve = this.geometry();
            var interval_ = new RegionInterval();
            pCurve.getInterval(ref interval_);
            if (m_CurveDir == IRegionBuilder.Curve.Dir.kForward)
            {
                if (!CommonTol.EqualDouble(m_Start, interval_.lowerBound(), interval_.tolerance()))
                {
                    return true;
                }
                return m_spCurve!.isBoundedBelow();
            }
            else
            {
                if (!CommonTol.EqualDouble(m_Start, interval_.upperBound(), interval_.tolerance()))
                {
                    return true;
                }
                return m_spCurve!.isBoundedAbove();
            }
        }
        return false;
    }

    public bool isBounded()
    {
        return isBoundedAtEnd() && isBoundedAtStart();
    }

    /// <summary>
    /// /Check if this segment is completely equal to the specified one
    /// </summary>
    /// <param Name="pOther"></param>
    /// <param Name="tol"></param>
    /// <returns></returns>
    public bool isEqualTo(RegionSegment pOther, CommonTol? tol = null)
    {
        // Both must have geometry or both lack it; then the geometries must be equal within the
        // tolerance and the trimmed start and end parameters must match. Extended ranges and
        // intersections are not compared.
        if (pOther == null || (geometry() != null && pOther.geometry() == null) || (geometry() == null && pOther.geometry() != null))
        {
            return false;
        }
        CommonTol tolerance_ = (tol != null) ? tol : m_Tolerance;
        if (geometry()!.isEqualTo(pOther.geometry()!, tolerance_) && CommonTol.EqualDouble(start(), pOther.start(), tolerance_.equalReal()) && CommonTol.EqualDouble(end(), pOther.end(), tolerance_.equalReal()))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// 如果此线段和已经选择的线段存在重叠（有交点）但是并不想等,剔除线段分割线，不做进一步的求交处理,删除此线段,此处消除删除边界线段，因为后边求交会进行一次求交计算，导致出现效率下降
    /// 此函数用于边界的分割线，分割线有两种情况，一：由原闭合的边界线构成，二：有原始的分割线。
    /// 对于第一种情况无需边界线与此相交，对于第二中情况，应该在求交之前比较，如果相等，直接删除该线段（线段边界线重叠，但是并不重合）,只有线段相等才删除
    /// </summary>
    /// <param Name="pOther"></param>
    /// <param Name="tol"></param>
    /// <returns></returns>
    public bool isFullOverlapWith(RegionSegment pOther, CommonTol? tol = null)
    {
        // A closed segment never fully overlaps an open one. Equality succeeds at once, differing
        // extents fail at once, and otherwise matching end points, or a closed this, lead on to
        // point sampling.
        if (pOther == null || (isClosed() && !pOther.isClosed()))
        {
            return false;
        }
        CommonTol tolerance_ = (tol != null) ? tol : m_Tolerance;
        if (this.isEqualTo(pOther, tolerance_))
        {
            return true;
        }
        if (extents().isEqualTo(pOther.extents(), tolerance_.equalReal()) == false)
        {
            return false;
        }
        RegionPoint2D start1Pt_ = geometry()!.evalPoint(start());
        RegionPoint2D end1Pt_ = geometry()!.evalPoint(end());
        RegionPoint2D start2Pt_ = pOther.geometry()!.evalPoint(pOther.start());
        RegionPoint2D end2Pt_ = pOther.geometry()!.evalPoint(pOther.end());
        //虽然相交但不想等
        if (this.isClosed() || ((start1Pt_.isEqualTo(start2Pt_, tolerance_) && end1Pt_.isEqualTo(end2Pt_, tolerance_)) || (start1Pt_.isEqualTo(end2Pt_, tolerance_) && end2Pt_.isEqualTo(start1Pt_, tolerance_))))
        {
            // Reached when this is closed, when start and end points coincide pairwise, or when
            // this start coincides with the other's end.
            double param = 0, otherParam = 0;
            // Same base curve: each parameter midpoint must lie on the other segment.
            if (m_spCurve == pOther.m_spCurve)
            {
                RegionPoint2D ptOnThis_ = this.getMidPoint();
                RegionPoint2D ptOnOther_ = pOther.getMidPoint();
                return this.isOn(ptOnOther_, ref param, tolerance_) && pOther.isOn(ptOnThis_, ref otherParam, tolerance_);
            }
            else
            {
                double random1_ = 0;
                double random2_ = 0;
                RegionPoint2D point_ = new RegionPoint2D();
                RegionVector2D vec_ = new RegionVector2D();
                // Different curves: three rounds, each taking a random point of each segment and
                // requiring it to lie on the other; any miss returns false.
                for (int i = 1; i <= 3; i++)
                {
                    if (!pOther.getRandomPoint(ref random1_, ref point_, ref vec_) || !isOn(point_, ref random2_, tol))
                    {
                        return false;
                    }
                    if (!getRandomPoint(ref random1_, ref point_, ref vec_) || !pOther.isOn(point_, ref random2_, tol))
                    {
                        return false;
                    }
                }
                return true;
            }

        }
        return false;
    }

    //i.e. For handle openSegment
    public virtual Curve2d asGeCurve()
    {
        // Converts [m_Start, m_End] of the directed geometry to a Curve2d: a sub-curve when the
        // range differs from the domain, otherwise a copy of the whole geometry. Any failure, a
        // null geometry included, comes out as InvalidOperationException.
        Curve2d? curve_ = null;
        try
        {
            RegionInterval prmIntvl_ = new RegionInterval(), mIntvl_ = new RegionInterval(m_Start, m_End);
            RegionCurve? pCurve_ = this.geometry();
            pCurve_!.getInterval(ref prmIntvl_);
            RegionCurve? geometry = null;
            //Take the subset of this geometry curve
            if (prmIntvl_ != mIntvl_)
            {
                geometry = pCurve_.getSubCurve(m_Start, m_End);
            }
            else
            {
                geometry = pCurve_.Copy() as RegionCurve;
            }
            if (geometry != null)
            {
                curve_ =  RegionToGeo.curve2d(geometry);
            }
            else
            {
                throw new NullReferenceException();
            }
        }
        catch
        {
            throw new InvalidOperationException();
        }
        return curve_;
    }

    public virtual bool getEndPoints(ref Point2d startPoint, ref Point2d endPoint) //闭合的Segment非常特殊
    {
        // Closed base curves report no end points through this overload; the RegionPoint2D
        // overload evaluates them regardless.
        if (this.m_spCurve!.isClosed())
        {
            return false;
        }

        startPoint = geometry()!.evalPoint(m_Start);
        endPoint = geometry()!.evalPoint(m_End);
        return true;
    }

    /// <summary>
    /// /Returns a sample points
    /// </summary>
    /// <param Name="approxEps"></param>
    /// <param Name="pointArray"></param>
    public void getSamplePoints(double approxEps, ref CommonArray<RegionPoint2D> pointArray)
    {
        CommonArray<RegionVector2D>? tangent = null;
        getSamplePoints(approxEps, ref pointArray, ref tangent);
    }

    public void getSamplePoints(double approxEps, ref CommonArray<RegionPoint2D> pointArray, ref CommonArray<RegionVector2D>? tangentArray)
    {
        // Appends samples taken between start and end to pointArray. When a tangent array is
        // supplied, the first derivative is evaluated at each sample parameter, with a default
        // RegionVector2D appended where none is returned, so both arrays grow in step.
        RegionCurve? pCurve = geometry();
        if (pCurve != null)
        {
            CommonArray<RegionPoint2D> points = new CommonArray<RegionPoint2D>();
            if (tangentArray != null)
            {
                CommonArray<double> parameters = new CommonArray<double>();
                pCurve.getSamplePoints(this.start(), this.end(), approxEps, ref points, ref parameters);

                CommonArray<RegionVector2D> tangents = new CommonArray<RegionVector2D>();
                for (int i = 0; i < parameters.Count(); i++)
                {
                    pCurve.evalPoint(parameters[i], 1, ref tangents);
                    if (tangents.Count() != 0)
                    {
                        tangentArray.append((tangents[0]));
                    }
                    else
                    {
                        tangentArray.append(new RegionVector2D());
                    }
                }
            }
            else
            {
                pCurve.getSamplePoints(this.start(), this.end(), approxEps, ref points);
            }
            pointArray.append(points);
        }
    }

    public void getSamplePoints(int numSamplePoints, ref CommonArray<RegionPoint2D> pointArray)
    {
        CommonArray<RegionVector2D>? tangent = null;
        getSamplePoints(numSamplePoints, ref pointArray, ref tangent);
    }

    public void getSamplePoints(int numSamplePoints, ref CommonArray<RegionPoint2D> pointArray, ref CommonArray<RegionVector2D>? tangentArray)
    {
        // Samples a sub-curve cut to [start, end], so no sample falls in the extended range;
        // nothing is appended when the sub-curve cannot be built.
        RegionCurve? pCurve = geometry();
        if (pCurve != null)
        {
            RegionCurve? subCurve = pCurve.getSubCurve(this.start(), this.end());//to get the sample points offset base upon this substringend line
            if (subCurve != null)
            {
                CommonArray<RegionPoint2D> points = new CommonArray<RegionPoint2D>();
                if (tangentArray != null)
                {
                    CommonArray<RegionVector2D> tangents = new CommonArray<RegionVector2D>();
                    CommonArray<RegionVector2D> samples = new CommonArray<RegionVector2D>();
                    subCurve.getSamplePoints(numSamplePoints, ref points, ref tangents, ref samples);
                    tangentArray.append(tangents);
                }
                else
                {
                    subCurve.getSamplePoints(numSamplePoints, ref points);
                }
                pointArray.append(points);
            }
        }
    }
    /// <summary>
    /// Returns the length of segment.
    /// </summary>
    /// <returns></returns>
    public double length()
    {
        // Arc length of the directed geometry between the trimmed parameters; 0 for a null
        // segment.
        if (m_spCurve != null && m_spCurve.geometry(m_CurveDir) != null)
        {
            return m_spCurve.geometry(m_CurveDir).length(m_Start, m_End);
        }
        return 0;
    }
    /// <summary>
    /// Evaluate extents
    /// </summary>
    /// <param Name="bTightExtents"></param>
    private void evalExtents(bool bTightExtents = false)
    {
        // Box of the geometry restricted to [start, end], taken from its orthogonal bound block
        // and padded by the point tolerance unless tight extents are asked for.
        RegionCurve pCurve = this.geometry();
        var boundBlock_ = pCurve.orthoBoundBlock(new RegionInterval(start(), end()));
        RegionPoint2D ptmin_ = new RegionPoint2D(), ptmax_ = new RegionPoint2D();
        boundBlock_.getMinMaxPoints(ref ptmin_, ref ptmax_);
        m_Extents.set(ptmin_, ptmax_);
        if (bTightExtents == false)
        {
            m_Extents.swell(m_Tolerance.equalPoint());
        }
    }

    private SplitType getSplitType(double param, SplitType splitType)
    {
        // Classifies param with a fixed 1e-7 tolerance: at or before the start, at or after the
        // end, else interior; the incoming splitType is always overwritten. Example: range [0, 1]
        // and param 0.00000005 give kStartSplit.
        double tol = 1e-7;

        if (param < start() + tol)
        { // slightly to the right of the start() will work
            splitType = SplitType.kStartSplit;
        }
        else if (param > end() - tol)
        { // slightly to the left of end() will work
            splitType = SplitType.kEndSplit;
        }
        else
        { // in the middle somewhere
            splitType = SplitType.kInteriorSplit;
        }

        return splitType;
    }

    /// <summary>
    /// /参数的自动标准化，判断当前参数是否超出限定范围
    /// </summary>
    private void normalizeDomain()
    {
        // Moves a range lying outside a periodic curve's domain back by whole periods, shifting
        // start and end together with 5e-6 slack at each bound. Example: domain [0, 2π] and range
        // [7, 8] become [0.717, 1.717]. The extended range is reset to the result, and failures
        // surface as NullReferenceException.
        if (isNull())
        {
            throw new InvalidOperationException();
        }
        try
        {
            RegionCurve? pCurve = geometry();
            if (pCurve == null)
                return;
            var interval_ = new RegionInterval();
            pCurve.getInterval(ref interval_, true);

            double period_ = 0;
            if (!interval_.contains(new RegionInterval(m_Start, m_End)) && pCurve.isPeriodic(ref period_))
            {
                double upper = interval_.upperBound() + 5e-6;
                while (m_Start > upper)
                {
                    m_Start -= period_;
                    m_End -= period_;
                }
                double lower = interval_.lowerBound() - 5e-6;
                if (m_End < lower)
                {
                    do
                    {
                        m_Start += period_;
                        m_End += period_;
                    } while (m_Start < lower);
                }
            }
            m_AltStart = m_Start;
            m_AltEnd = m_End;
        }
        catch
        {
            throw new NullReferenceException();
        }

    }

    private double pullInDomain(double param)
    {
        // On periodic geometry, shifts a parameter lying outside the domain by whole periods until
        // it is no more than the real tolerance outside it; other parameters come back unchanged.
        // Example: domain [0, 2π] turns -1 into 5.283 and 7 into 0.717. A null segment throws
        // NullReferenceException.
        RegionCurve? pCurve = geometry();
        if (pCurve == null)
            throw new NullReferenceException();

        RegionInterval interval = new RegionInterval();
        pCurve.getInterval(ref interval);
        double period = 0;
        double curCheckVal_ = param;
        if (!interval.contains(curCheckVal_) && pCurve.isPeriodic(ref period))
        {
            double lowerBound_ = interval.lowerBound() - m_Tolerance.equalReal();
            if (curCheckVal_ < lowerBound_)
            {
                while (curCheckVal_ < lowerBound_)
                {
                    curCheckVal_ += period;
                }
            }
            else
            {
                double upperBound_ = interval.upperBound() + m_Tolerance.equalReal();
                while (curCheckVal_ > upperBound_)
                {
                    curCheckVal_ -= period;
                }
            }
        }
        return curCheckVal_;
    }

    private Curve2d asOdGeCurve2d(RegionCurve? pCurve, RegionInterval? interval = null)
    {
        // Cuts pCurve to its domain, narrowed by interval when one is given, and converts the
        // piece with RegionToGeo; null for a null curve, or for an interval whose overlap with the
        // domain is empty or unbounded.
        if (pCurve == null)
            return null;
        RegionInterval param_rg_ = new RegionInterval();
        pCurve.getInterval(ref param_rg_);
        if (interval != null)
        {
            if (!param_rg_.intersectWith(interval, ref param_rg_) || param_rg_.isUnBounded())
            {
                return null;
            }
        }
        var geCurve = pCurve.getSubCurve(param_rg_.lowerBound(), param_rg_.upperBound());
        return RegionToGeo.curve2d(geCurve);
    }

    /// <summary>
    /// Builds a piece of the base curve read in this segment's direction.
    /// </summary>
    private RegionSegment subSegment(double start, double end)
    {
        // A fresh segment on the same base curve; the constructor reads it forward, so the
        // direction is copied afterwards and the extents recomputed for it. A degenerate piece
        // comes back null and is returned as is.
        RegionSegment segment = new RegionSegment(this.m_spCurve!, start, end, m_Tolerance);
        if (!segment.isNull())
        {
            segment.m_CurveDir = m_CurveDir;
            segment.evalExtents(false);
        }
        return segment;
    }
}
