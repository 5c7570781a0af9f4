/*
 * Finds the points where two polyline curves cross and stores each one in the inherited
 * m_Intersections list as a pair of curve parameters. compute first gives up when the curves'
 * bounding boxes are apart, and it skips polylines that compare equal. Otherwise it calls the
 * public findPotentialIntsectSegments to collect candidate segments inside the overlap of the two
 * swelled bounding boxes. When the candidate sets are large, the private recursive overload
 * narrows them by splitting the area into quadrants down to MAX_SUBDIVIDE_LEVEL, using each
 * segment's selection flag so that a segment is collected once. compute then handles a point-sized
 * overlap by matching end points or by projection, and otherwise intersects every remaining
 * segment pair, appending parameter pairs that are not already present.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// Intersector for two polyline curves. The curves, the tolerance m_Tolerance, the result list
    /// m_Intersections and the m_bIsValid flag are inherited from the base class and shared by
    /// every method below.
    /// </summary>
    internal class RegionPolylinePolylineInt : RegionCurveCurveIntImpl
    {
        /// <summary>
        /// Depth cap for the quadrant recursion. Each level halves the box side, so a leaf at level
        /// 5 covers 1/32 of the starting width and height, and segments are then compared pair by
        /// pair whatever their count.
        /// </summary>
        private const int MAX_SUBDIVIDE_LEVEL = 5;
        public RegionPolylinePolylineInt() : base() { }
        public RegionPolylinePolylineInt(RegionCurve curve1, RegionCurve curve2, CommonTol tol = null):base(curve1, curve2, tol) 
        {
            // Throws ArgumentException when neither curve reports kPolyline; otherwise the base
            // constructor stores both curves and the tolerance.
            if (curve1.type() != RegionEntity.Type.kPolyline && curve2.type() != RegionEntity.Type.kPolyline)
                throw new ArgumentException();
        }
        public RegionPolylinePolylineInt(RegionCurve curve1, RegionCurve curve2, RegionInterval range1, RegionInterval range2, CommonTol tol = null) :
            base(curve1, curve2, range1, range2, tol) 
        {
            // Same type check as the two-curve constructor, here with the base also recording the
            // parameter ranges range1 and range2.
            if (curve1.type() != RegionEntity.Type.kPolyline && curve2.type() != RegionEntity.Type.kPolyline)
                throw new ArgumentException();
        }
        /// <summary>
        /// Private copy constructor used by Copy: the base default constructor runs first, then all
        /// state is copied through SelfCopyOperator.
        /// </summary>
        RegionPolylinePolylineInt(RegionPolylinePolylineInt source)
        {
            SelfCopyOperator(source);
        }
        void SelfCopyOperator(RegionPolylinePolylineInt source)
        {
            // Guards against copying an object onto itself. The class declares no fields of its
            // own, so the whole copy is delegated to the base.
            if (source != this)
            {
                base.SelfCopyOperator(source);
            }
        }
        public override RegionEntity Copy()
        {
            return new RegionPolylinePolylineInt(this);
        }
        public override void CopyFrom(RegionEntity pEntity)
        {
            RegionPolylinePolylineInt pSource = pEntity as RegionPolylinePolylineInt;
            // The as-cast yields null both for a null entity and for any entity that is not this
            // class, so either case raises InvalidCastException before any state is touched.
            if (pSource == null)
            {
                throw (new InvalidCastException());
            }
            SelfCopyOperator(pSource);
        }

        //-------------------------------------
        // 重新初始化
        public virtual void set(RegionCurve curve1, RegionCurve curve2, CommonTol tol = null)
        {
            // Repeats the constructors' type check before the base discards the old curves and
            // results and takes the new ones.
            if (curve1.type() != RegionEntity.Type.kPolyline && curve2.type() != RegionEntity.Type.kPolyline)
                throw new ArgumentException();
            base.set(curve1, curve2, tol);
        }
        //-------------------------------
        // 重新初始化同时指定曲线上的参数范围
        // 如果参数范围为空就判定求交结果为空。
        public virtual void set(RegionCurve curve1, RegionCurve curve2, RegionInterval range1, RegionInterval range2, CommonTol tol = null)
        {
            // Same check as the other set overload, before the base stores the curves together
            // with their parameter ranges.
            if (curve1.type() != RegionEntity.Type.kPolyline && curve2.type() != RegionEntity.Type.kPolyline)
                throw new ArgumentException();
            base.set(curve1, curve2, range1, range2, tol);
        }
        //---------------------------------
        // 字符标识派生类
        public override RegionCurveCurveIntImpl.ClassType classType()
        {
            // Tag that lets code working through the base type tell this polyline-polyline
            // intersector apart from other derived intersectors.
            return ClassType.kPolylinePolylineInt2d;
        }
        // 判等------------------------------------------------
        public override bool isEqualTo(RegionEntity entity, CommonTol tol = null)
        {
            // The generic kind test runs first and the exact class test second, so only another
            // polyline-polyline intersector reaches the base comparison of curves and results.
            if (entity.isKindOf(RegionEntity.Type.kCurveCurveInt) == false)
            {
                return false;
            }
            if (entity as RegionPolylinePolylineInt == null)
            {
                return false;
            }
            return base.isEqualTo(entity, tol);
        }
        /// <summary>
        /// Fills the two ref lists with each polyline's candidate segments and sets intersectArea
        /// to the swelled overlap box. It returns false when the boxes are disjoint or either side
        /// has no segments. The quadrant recursion runs only when count1*count2 is at least 50: 6
        /// and 8 segments give 48 and are returned as they are, while 7 and 8 give 56 and go on to
        /// be narrowed.
        /// </summary>
        public bool findPotentialIntsectSegments(ref List<RegionPolySegment> segmentArray1, ref List<RegionPolySegment> segmentArray2,
                                         ref RegionExtents intersectArea)
        {
            // 在方法调用前，必须确定curve1和curve2是RegionPolyline
            RegionPolyline polyline1 = this.polyline1();
            RegionPolyline polyline2 = this.polyline2();
            // 计算polyline1正交定界盒，并将定界盒swell equalPoint tolerance的范围
            RegionExtents range1 = polyline1.orthoBoundBlock().asExtents();
            // 计算polyline2正交定界盒，并将定界盒swell equalPoint tolerance的范围
            RegionExtents range2 = polyline2.orthoBoundBlock().asExtents();
            // Swelling both boxes by the equal-point tolerance lets curves that only touch within
            // tolerance still count as overlapping in the disjoint test below.
            range1.swell(this.m_Tolerance.equalPoint());
            range2.swell(this.m_Tolerance.equalPoint());

            // When the boxes are disjoint, both counts stay 0, so the final check returns false
            // and intersectArea keeps whatever value the caller passed in.
            int count1 = 0;
            int count2 = 0;
            if (!range1.isDisjoint(range2, m_Tolerance.equalPoint()))
            {
                // 计算重合范围
                intersectArea = range1.intersectWith(range2, m_Tolerance.equalPoint());
                // The overlap is widened by one more tolerance before the segments are gathered
                // from it.
                intersectArea.swell(m_Tolerance.equalPoint());
                // 取出重合范围内所有可能参与相交的polyline1数据段
                count1 = polyline1.getSegments(intersectArea, ref segmentArray1);
                // 取出重合范围内所有可能参与相交的polyline2数据段
                count2 = polyline2.getSegments(intersectArea, ref segmentArray2);
                // 如果重合范围内有一个polyline上没有数据段参与相交（可能是浮点误差引起的），直接退出
                if (count1 == 0 || count2 == 0)
                    return false;
                // 如果重合范围内所有可能参与相交的polylines的数据段的个数乘积比较小（小于50），那么返回这两个数据段数组。
                if (count1 * count2 < 50)
                    return true;
                // 否则，递归剔除不相交的数据段
                List<RegionPolySegment> result1 = new List<RegionPolySegment>();
                List<RegionPolySegment> result2 = new List<RegionPolySegment>();
                // The recursion starts at level 0 with the library tolerance. Because
                // count1*count2 is at least 50 here, count1+count2 is at least 15 (for example
                // 7+8), so the first call always subdivides rather than scanning. If it returns
                // false, the lists from getSegments are kept unfiltered.
                if (findPotentialIntsectSegments(intersectArea, segmentArray1, segmentArray2, 0,
                                            tolerance(), ref result1, ref result2) == true)
                {
                    segmentArray1 = result1;
                    segmentArray2 = result2;
                }
                // The lists are recounted because narrowing can gain segments on one side only,
                // leaving the other side empty, and the check below turns that into false.
                count1 = segmentArray1.Count();
                count2 = segmentArray2.Count();
            }

            if (count1 <= 0 || count2 <= 0)
                return false;

            return true;
        }
        /// <summary>
        /// Fills m_Intersections with the crossings of the two polylines, keeping only parameters
        /// inside each curve's interval. The result list is not cleared here, so the base is relied
        /// on to reset it before compute runs.
        /// </summary>
        protected override void compute()
        {
            RegionPolyline polyline1 = this.polyline1();
            RegionPolyline polyline2 = this.polyline2();

            // These extents are not swelled, but the disjoint test still uses the equal-point
            // tolerance, so curves that touch within it carry on.
            RegionExtents polyline1Range = polyline1.getOrthoExtents();
            RegionExtents polyline2Range = polyline2.getOrthoExtents();
            //  如果两条polyline的定界盒不相交，直接退出
            if (polyline1Range.isDisjoint(polyline2Range, m_Tolerance.equalPoint()))
                return;

            // 计算polyline1和polyline2的参数区间
            RegionExtents intersectArea = new RegionExtents();
            // Parameter intervals of both polylines. Every crossing found in the general branch
            // must have its parameter inside both intervals.
            RegionInterval interval1 = new RegionInterval();
            RegionInterval interval2 = new RegionInterval();
            polyline1.getInterval(ref interval1, false);
            polyline2.getInterval(ref interval2, false);
            // Polylines that compare equal are not intersected at all. No points are recorded, yet
            // m_bIsValid is still set at the end, so the result for identical curves is empty and
            // valid.
            if (polyline1.isEqualTo(polyline2, null) == false)
            {
                List<RegionPolySegment> segmentArray1 = new List<RegionPolySegment>();
                List<RegionPolySegment> segmentArray2 = new List<RegionPolySegment>();
                // When no candidate segments are found, nothing is appended and control goes
                // straight to the list cleanup.
                if (findPotentialIntsectSegments(ref segmentArray1, ref segmentArray2, ref intersectArea))
                {
                    // 此时，我们得到了intersectArea范围内可能包含相交点的数据段的集合
                    // 对于相交区域intersectArea较大的情况，这是有效的。
                    // 而如果intersectArea的大小比较小，这个方法将产生很多计算上的浪费，
                    // 我们绕过这个步骤，直接采用计算两条相连线段求交点的方法可以得到可靠的相交结果
                    if (CommonTol.isZero(intersectArea.diagonalLength(), m_Tolerance.equalPoint())) {
                        // 如果intersectArea退化成一个点，说明曲线在topology意义上是连通的，我们只需要计算其前后线段的相交情况
                        RegionPoint2D startPoint1 = polyline1.startPoint();
                        // A zero-length diagonal means the overlap has shrunk to a single point.
                        // The end points are compared within each point's own default tolerance,
                        // because null is passed to isEqualTo.
                        RegionPoint2D endPoint1 = polyline1.endPoint();
                        RegionPoint2D startPoint2 = polyline2.startPoint();
                        RegionPoint2D endPoint2 = polyline2.endPoint();
                        // The end-point cases are tried in order and only the first match is
                        // recorded, so at most one crossing is added here. Every case writes
                        // polyline1's parameter first.
                        if(endPoint1.isEqualTo(startPoint2, null)) 
                            // 一条mlsegment的终点与另外一条mlsegment的起点重合
                            this.m_Intersections.append(new RegionXPoint(polyline1.endParam(), 
                                                  polyline2.startParam(), 0, 0, m_Tolerance.equalReal()));
                        
                        else if(endPoint2.isEqualTo(startPoint1, null)) 
                            // 一条mlsegment的终点与另外一条mlsegment的起点重合
                            this.m_Intersections.append(new RegionXPoint(polyline1.startParam(), 
                                                  polyline2.endParam(), 0, 0, m_Tolerance.equalReal()));
                        
                        else if(startPoint1.isEqualTo(startPoint2, null)) 
                            // 两条mlsegment的起点相互重合
                            this.m_Intersections.append(new RegionXPoint(polyline1.startParam(), 
                                                  polyline2.startParam(), 0, 0, m_Tolerance.equalReal()));
                        

                        else if(endPoint1.isEqualTo(endPoint2, null)) 
                            // 两条mlsegment的终点相互重合
                            this.m_Intersections.append(new RegionXPoint(polyline1.endParam(), 
                                                  polyline2.endParam(), 0, 0, m_Tolerance.equalReal()));
                        
                        else
                        {
                            // 在此情况下，如果mlsegmengt1与mlsegmengt有交点，那么其交点
                            // 应该为退化成点的intersectArea的minPoint，而且需要验证
                            RegionPoint2D projectPoint = intersectArea.minPoint();
                            // No end points coincide, so the only possible crossing is the
                            // overlap's corner point. It is accepted only if the closest point on
                            // each polyline matches it within m_Tolerance, and the stored
                            // parameters come from those closest points.
                            RegionPointOnCurve closedOnPolyline1 = new RegionPointOnCurve(polyline1);
                            RegionPointOnCurve closedOnPolyline2 = new RegionPointOnCurve(polyline2);
                            polyline1.getClosestPointTo(projectPoint, ref closedOnPolyline1, this.m_Tolerance);
                            // polyline2 is projected only after polyline1 passes, so a point that
                            // is off the first curve costs a single projection.
                            if (closedOnPolyline1.point2d().isEqualTo(projectPoint, this.m_Tolerance))
                            {
                                // 如果投影点在mlsegment1上，继续投影点到mlsegment2
                                polyline2.getClosestPointTo(projectPoint, ref closedOnPolyline2, this.m_Tolerance);
                                if (closedOnPolyline2.point2d().isEqualTo(projectPoint, this.m_Tolerance))
                                {
                                    // 如果投影点也在mlsegment2上
                                    this.m_Intersections.append(new RegionXPoint(
                                        closedOnPolyline1.parameter(),
                                        closedOnPolyline2.parameter(), 0, 0, m_Tolerance.equalReal()));
                                }
                            }
                        }
                    }
                    else
                    {
                        // 由于计算中存在不确定性，对于polyline上有顶点落在另外一条polyline的边界上，应该计算为相交，
                        // 实际中并不是。作此以此来修正这个误差
                        
                        try
                        {
                            // General case: every candidate segment of polyline1 is intersected
                            // with every candidate of polyline2, so the work grows as
                            // count1*count2. This is why the narrowing above matters.
                            int count1 = segmentArray1.Count();
                            int count2 = segmentArray2.Count();

                            if(count1 > 0 && count2 > 0)
                            {
                                // info only receives lookup's output; its contents are never read,
                                // and lookup's boolean result alone decides whether a point is
                                // appended.
                                RegionXPoint info = new RegionXPoint();
                                RegionPoint2D point1 = new RegionPoint2D();
                                RegionPoint2D point2 = new RegionPoint2D();
                                double param1 = 0;
                                double param2 = 0;
                                RegionPolySegment pPolySegment1 = null;
                                RegionPolySegment pPolySegment2 = null;
                                for (int ii = 0; ii != segmentArray1.Count; ii++)
                                {
                                    pPolySegment1 = segmentArray1.ElementAt(ii);
                                    for (int jj = 0; jj != segmentArray2.Count; jj++)
                                    {
                                        pPolySegment2 = segmentArray2.ElementAt(jj);
                                        // Returns how many points were found: point1 holds the
                                        // first, and point2 is filled as well when the two
                                        // segments overlap over a stretch.
                                        int intersectionCount = pPolySegment1.intersectWith(pPolySegment2, ref point1, ref point2, 
                                                                              this.m_Tolerance);
                                        // 如果pPolySegment1与pPolySegment2有交点
                                        if (intersectionCount > 0)
                                        {
                                            // paramOf maps the point to a polyline parameter on
                                            // the given segment. The lookup on m_Intersections
                                            // with equalReal drops repeats, for example when a
                                            // vertex shared by two adjacent segments of polyline1
                                            // crosses polyline2 and is reported by both segment
                                            // pairs.
                                            param1 = pPolySegment1.polyline().paramOf(point1, pPolySegment1.segmentIndex());
                                            if (interval1.contains(param1))
                                            {
                                                // param2 is computed only when param1 lies inside
                                                // interval1, and it comes from the same point1
                                                // mapped onto polyline2's segment.
                                                param2 = pPolySegment2.polyline().paramOf(point1, pPolySegment2.segmentIndex());
                                                if (interval2.contains(param2) && !this.m_Intersections.lookup(param1, param2, ref info, this.m_Tolerance.equalReal()))
                                                    this.m_Intersections.append(new RegionXPoint(param1, param2, 0, 0, m_Tolerance.equalReal()));
                                                
                                            }
                                            // 如果返回2，表示两条mlsegment存在有限的重合部分，那么可以返回重合部分的起点为交点，以保证
                                            // 后续计算的正确
                                            if (intersectionCount == 2)
                                            {
                                                // Both ends of an overlapping stretch are recorded:
                                                // point1 above and point2 here, each under the same
                                                // interval and duplicate checks.
                                                param1 = pPolySegment1.polyline().paramOf(point2, pPolySegment1.segmentIndex());
                                                if (interval1.contains(param1))
                                                {
                                                    param2 = pPolySegment2.polyline().paramOf(point2, pPolySegment2.segmentIndex());
                                                    if (interval2.contains(param2) && !this.m_Intersections.lookup(param1, param2, ref info, this.m_Tolerance.equalReal()))
                                                        this.m_Intersections.append(new RegionXPoint(param1, param2, 0, 0, m_Tolerance.equalReal()));
                                                    
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                            throw;
                        }
                    }
                }
                // Only these local lists are emptied; any selection flags set on the segment
                // objects during narrowing are left as they are.
                if (segmentArray1.Count() > 0)
                    segmentArray1.Clear();
                if (segmentArray2.Count() != 0)
                    segmentArray2.Clear();
             
            }
            // Reached after the equal-curve, no-candidate and computed paths. The early return for
            // disjoint extents leaves m_bIsValid unchanged.
            this.m_bIsValid = true;
        }
        RegionPolyline polyline1()
        {
            // The as-cast yields null when the first curve is not a RegionPolyline.
            return this.m_pCurve1 as RegionPolyline;
        }
        RegionPolyline polyline2()
        {
            // The as-cast yields null when the second curve is not a RegionPolyline.
            return this.m_pCurve2 as RegionPolyline;
        }
        bool findSegmentInArea(List<RegionPolySegment> segments, RegionExtents area, ref List<RegionPolySegment> result)
        {
            // result is cleared first because the caller reuses the same list for every quadrant.
            // A segment is kept when its extents are not disjoint from the area with zero
            // tolerance, which is stricter than the tol.equalPoint() filter used in the leaf scan.
            result.Clear();
            RegionExtents range = new RegionExtents();
            RegionPolySegment pPolySegment = null;
            for (int index = 0; index != segments.Count(); index++)
            {
                pPolySegment = segments.ElementAt(index);
                if (!area.isDisjoint(pPolySegment.extents(), 0d))
                {
                    result.Add(pPolySegment);
                }
            }
            return result.Count() > 0;
        }
        void append(ref List<RegionPolySegment> segments1, ref List<RegionPolySegment> segments2)
        {
            // Moves every element of segments2 to the end of segments1 and then clears segments2,
            // so the shared per-quadrant lists start empty for the next quadrant.
            for (int index = 0; index != segments2.Count(); index++)
            {
                segments1.Add(segments2.ElementAt(index));
            }
            segments2.Clear();
        }

        /// <param name="range">指定的求交区域</param>
        /// <param name="segments1">该polyline上可能在指定区域中参与相交的数据段，</param>
        /// <param name="segments2">该polyline上可能在指定区域中参与相交的数据段，</param>
        /// <param name="subdivideLevel">递归嵌套的层数</param>
        /// <param name="result1">该polyline对象上一些可能参与相交的数据段</param>
        /// <param name="result2">该polyline对象上一些可能参与相交的数据段</param>
        /// <returns>
        /// true, 有可能参与相交的数据段
        /// false, 输入的数据段集合为空 or 输入的数据段集合中的数据段不可能参与相交
        /// </returns>
        bool findPotentialIntsectSegments(RegionExtents range,
                                                List<RegionPolySegment> segments1, List<RegionPolySegment> segments2, 
                                                int subdivideLevel, CommonTol tol,
                                                ref List<RegionPolySegment> result1, ref List<RegionPolySegment> result2)
        {
            // 如果数据段集合为空，结束
            int count1 = segments1.Count();
            int count2 = segments2.Count();

            // An empty side cannot take part in a crossing, so nothing is added and false is
            // returned.
            if (count1 == 0 || count2 == 0)
                return false;

            //递归结束，逐个线段扫描
            if (subdivideLevel == MAX_SUBDIVIDE_LEVEL || (count1 + count2) < 10)
            {
                // Leaf scan, reached at the depth cap or when fewer than 10 segments remain in
                // total, for example 4 and 5. At level 0 every segment of the first list is used;
                // deeper down, only those whose extents meet this quadrant within tolerance are
                // kept.
                RegionPolySegment pPolySegment = null;
                List<RegionPolySegment> mlsegmentArray1 = new List<RegionPolySegment>();
                // 添加范围内他们的范围相交的数据段结果集合
                if (subdivideLevel > 0)
                {
                    for (int ii = 0; ii != segments1.Count(); ii++)
                    {
                        pPolySegment = segments1.ElementAt(ii);
                        if (!range.isDisjoint(pPolySegment.extents(), tol.equalPoint()))
                        {
                            mlsegmentArray1.Add(pPolySegment);
                        }
                    }
                }
                else
                {
                    // At level 0 the input list itself is used rather than a copy; it is only read
                    // below.
                    mlsegmentArray1 = segments1;//全部数据段
                }

                if (mlsegmentArray1.Count() > 0)
                {
                    for (int jj = 0; jj != segments2.Count(); jj++)
                    {
                        RegionPolySegment temp = segments2.ElementAt(jj);
                        // The second list is filtered by the same rule: every segment at level 0,
                        // and only those touching the quadrant deeper down.
                        if (subdivideLevel <= 0 || !range.isDisjoint(temp.extents(), tol.equalPoint()))
                        {
                            //2线段
                            int ii = 0;
                            // For each segment pair, a segment is marked selected and added to its
                            // result unless the pair is already covered, their boxes are apart, or
                            // the pair is two coinciding overlapping segments. Because the flag is
                            // stored on the segment, one kept in a neighbouring quadrant is not
                            // added a second time.
                            while (ii < mlsegmentArray1.Count())
                            {
                                pPolySegment = mlsegmentArray1.ElementAt(ii);
                                // Both segments were already collected, from this quadrant or an
                                // earlier one, so the pair adds nothing new.
                                if (pPolySegment.isSelected() && temp.isSelected())
                                {
                                    ii++;
                                    continue;
                                }
                                if (pPolySegment.extents().isDisjoint(temp.extents(), tol.equalPoint()))
                                {
                                    ii++;
                                    continue;
                                }
                                // The more costly overlap test runs only when the two boxes are
                                // equal within tolerance.
                                if (pPolySegment.extents().isEqualTo(temp.extents(), tol.equalPoint()))
                                {
                                    if (pPolySegment.segment().isOverlappingWith(temp.segment(), tol))
                                    {
                                        // 如果是两条重合线段，结束，进行下笔迭代
                                        ii++;
                                        continue;
                                    }
                                }
                                if (!temp.isSelected())
                                {
                                    temp.setIsSelected(true); 
                                    result2.Add(temp);
                                 }
                                if (!pPolySegment.isSelected())
                                {
                                    pPolySegment.setIsSelected(true); 
                                    result1.Add(pPolySegment);
                                }
                                ii++;
                            } 
                        }
                    }
                }
                // Returns true even when nothing was added. The caller appends only non-empty
                // lists, so an empty leaf contributes nothing.
                return true;
            }
            
            try
            {
                // The box is split at its centre into lower-left range1, lower-right range2,
                // upper-left range3 and upper-right range4. For (0,0)-(10,6) the centre is (5,3),
                // giving range2 = (5,0)-(10,3) and range3 = (0,3)-(5,6).
                RegionPoint2D point = range.center();

                // 划分范围
                RegionExtents range1 = new RegionExtents(range.minPoint(), point);//左下
                RegionExtents range2 = new RegionExtents(new RegionPoint2D(point.x, range.minPoint().y),new RegionPoint2D(range.maxPoint().x, point.y));
                RegionExtents range3 = new RegionExtents(new RegionPoint2D(range.minPoint().x, point.y),new RegionPoint2D(point.x, range.maxPoint().y));
                RegionExtents range4 = new RegionExtents(point, range.maxPoint());

                // The level is raised once here, so all four child calls recurse at the same
                // depth.
                ++subdivideLevel;

                List<RegionPolySegment> segments1InQuad = new List<RegionPolySegment>();
                List<RegionPolySegment> segments2InQuad = new List<RegionPolySegment>();
                List<RegionPolySegment> intersectSegments1InQuad = new List<RegionPolySegment>();
                List<RegionPolySegment> intersectSegments2InQuad = new List<RegionPolySegment>();
                // The two branches differ only in which list is filtered first. Because &&
                // short-circuits, the smaller list is tested first, and when it has no segment in
                // a quadrant the larger list is never scanned.
                if (segments1.Count() < segments2.Count())
                {
                    // 添加于当前range1_Extents中的线段对象集合
                    if (findSegmentInArea(segments1, range1, ref segments1InQuad) && segments1InQuad.Count() > 0 &&
                        findSegmentInArea(segments2, range1, ref segments2InQuad) && segments2InQuad.Count() > 0)
                    {
                        // 求得range1_Extents中可能参与相交的线段对象集合
                        if (findPotentialIntsectSegments(range1, segments1InQuad, segments2InQuad, subdivideLevel, tol,
                                                    ref intersectSegments1InQuad, ref intersectSegments2InQuad) == true)
                        {
                            // 将range1_Extents中可能参与相交的线段对象集合引入到集合
                            if (intersectSegments1InQuad.Count() > 0)
                                append(ref result1, ref intersectSegments1InQuad);
                            if (intersectSegments2InQuad.Count() > 0)
                                append(ref result2, ref intersectSegments2InQuad);
                        }
                    }

                    // Each quadrant follows the same steps: filter both lists to the quadrant,
                    // recurse, and move any segments found into result1 and result2.
                    if (findSegmentInArea(segments1, range2, ref segments1InQuad) && segments1InQuad.Count() > 0 &&
                        findSegmentInArea(segments2, range2, ref segments2InQuad) && segments2InQuad.Count() > 0)
                    {
                        // 求得range2_Extents中可能参与相交的线段对象集合
                        if (findPotentialIntsectSegments(range2, segments1InQuad, segments2InQuad, subdivideLevel, tol,
                                                    ref intersectSegments1InQuad, ref intersectSegments2InQuad) == true)
                        {
                            // 将range2_Extents中可能参与相交的线段对象集合引入到集合
                            if (intersectSegments1InQuad.Count() > 0)
                                append(ref result1, ref intersectSegments1InQuad);
                            if (intersectSegments2InQuad.Count() > 0)
                                append(ref result2, ref intersectSegments2InQuad);
                        }
                    }

                    if (findSegmentInArea(segments1, range3, ref segments1InQuad) && segments1InQuad.Count() > 0 &&
                        findSegmentInArea(segments2, range3, ref segments2InQuad) && segments2InQuad.Count() > 0)
                    {
                        // 求得range3_Extents中可能参与相交的线段对象集合
                        if (findPotentialIntsectSegments(range3, segments1InQuad, segments2InQuad, subdivideLevel, tol,
                                                    ref intersectSegments1InQuad, ref intersectSegments2InQuad) == true)
                        {
                            // 将range3_Extents中可能参与相交的线段对象集合引入到集合
                            if (intersectSegments1InQuad.Count() > 0)
                                append(ref result1, ref intersectSegments1InQuad);
                            if (intersectSegments2InQuad.Count() > 0)
                                append(ref result2, ref intersectSegments2InQuad);
                        }
                    }

                    if (findSegmentInArea(segments1, range4, ref segments1InQuad) && segments1InQuad.Count() > 0 &&
                        findSegmentInArea(segments2, range4, ref segments2InQuad) && segments2InQuad.Count() > 0)
                    {
                        // 求得range4_Extents中可能参与相交的线段对象集合
                        if (findPotentialIntsectSegments(range4, segments1InQuad, segments2InQuad, subdivideLevel, tol,
                                                    ref intersectSegments1InQuad, ref intersectSegments2InQuad) == true)
                        {
                            // 将range4_Extents中可能参与相交的线段对象集合引入到集合
                            if (intersectSegments1InQuad.Count() > 0)
                                append(ref result1, ref intersectSegments1InQuad);
                            if (intersectSegments2InQuad.Count() > 0)
                                append(ref result2, ref intersectSegments2InQuad);
                        }
                    }
                }
                else
                {
                    // 添加于当前range1_Extents中的线段对象集合
                    if (findSegmentInArea(segments2, range1, ref segments2InQuad) && segments2InQuad.Count() > 0 &&
                        findSegmentInArea(segments1, range1, ref segments1InQuad) && segments1InQuad.Count() > 0)
                    {
                        // 求得range1_Extents中可能参与相交的线段对象集合
                        if (findPotentialIntsectSegments(range1, segments1InQuad, segments2InQuad, subdivideLevel, tol,
                                                    ref intersectSegments1InQuad, ref intersectSegments2InQuad) == true)
                        {
                            // 将range1_Extents中可能参与相交的线段对象集合引入到集合
                            if (intersectSegments1InQuad.Count() > 0)
                                append(ref result1, ref intersectSegments1InQuad);
                            if (intersectSegments2InQuad.Count() > 0)
                                append(ref result2, ref intersectSegments2InQuad);
                        }
                    }

                    if (findSegmentInArea(segments2, range2, ref segments2InQuad) && segments2InQuad.Count() > 0 &&
                        findSegmentInArea(segments1, range2, ref segments1InQuad) && segments1InQuad.Count() > 0)
                    {
                        // 求得range2_Extents中可能参与相交的线段对象集合
                        if (findPotentialIntsectSegments(range2, segments1InQuad, segments2InQuad, subdivideLevel, tol,
                                                    ref intersectSegments1InQuad, ref intersectSegments2InQuad) == true)
                        {
                            // 将range2_Extents中可能参与相交的线段对象集合引入到集合
                            if (intersectSegments1InQuad.Count() > 0)
                                append(ref result1, ref intersectSegments1InQuad);
                            if (intersectSegments2InQuad.Count() > 0)
                                append(ref result2, ref intersectSegments2InQuad);
                        }
                    }

                    if (findSegmentInArea(segments2, range3, ref segments2InQuad) && segments2InQuad.Count() > 0 &&
                        findSegmentInArea(segments1, range3, ref segments1InQuad) && segments1InQuad.Count() > 0)
                    {
                        // 求得range3_Extents中可能参与相交的线段对象集合
                        if (findPotentialIntsectSegments(range3, segments1InQuad, segments2InQuad, subdivideLevel, tol,
                                                    ref intersectSegments1InQuad, ref intersectSegments2InQuad) == true)
                        {
                            // 将range3_Extents中可能参与相交的线段对象集合引入到集合
                            if (intersectSegments1InQuad.Count() > 0)
                                append(ref result1, ref intersectSegments1InQuad);
                            if (intersectSegments2InQuad.Count() > 0)
                                append(ref result2, ref intersectSegments2InQuad);
                        }
                    }

                    if (findSegmentInArea(segments2, range4, ref segments2InQuad) && segments2InQuad.Count() > 0 &&
                        findSegmentInArea(segments1, range4, ref segments1InQuad) && segments1InQuad.Count() > 0)
                    {
                        // 求得range4_Extents中可能参与相交的线段对象集合
                        if (findPotentialIntsectSegments(range4, segments1InQuad, segments2InQuad, subdivideLevel, tol,
                                                    ref intersectSegments1InQuad, ref intersectSegments2InQuad) == true)
                        {
                            // 将range4_Extents中可能参与相交的线段对象集合引入到集合
                            if (intersectSegments1InQuad.Count() > 0)
                                append(ref result1, ref intersectSegments1InQuad);
                            if (intersectSegments2InQuad.Count() > 0)
                                append(ref result2, ref intersectSegments2InQuad);
                        }
                    }
                }
                // True when either side gained a segment. The public caller then replaces its
                // lists and checks that both are non-empty.
                return result1.Count() > 0 || result2.Count() > 0;
            }
            catch
            {
                // Any exception during subdivision is reported as false, so the public caller
                // keeps the unfiltered lists from getSegments.
                return false;
            }
        }


    }
}
