/*
 * Finds where horizontal hatch lines cross a set of boundary segments in one upward sweep. Callers
 * add boundary segments and stroke lines, run Process, then read the crossings for each
 * caller-given index through IntersectionNum and FillIntersection. Each segment becomes two events
 * in a queue sorted by y, then x, then insertion order; Begin events put a segment into an active
 * set and End events take it out. When a stroke's End is reached, the stroke is intersected with
 * every boundary segment still active. Those x values are toggled into a sorted set, which Process
 * finally turns into point lists keyed by the stroke's index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Hatch
{
    /*
     同样属于扫描线算法，主要不同点是：处理新事件，同时包含处理边界线点和处理填充线点的逻辑，
     具体来说，按Y坐标优先和X优先的顺序事件来处理，
     实现方式上，包括事件点处理函数重置，扫描状态点做了优化，不取首点就删除，而用HashSet存储，
     然后有两个核心方法：AddBoundarySegmen，AddStrokeCandidate方法就行
    */
    /// <summary>
    /// 处理扫描线的引擎
    /// </summary>
    internal class HatchSweepLineEngineSimple
    {
        /// <summary>
        /// 事件类型，依次是开始、结束和交点
        /// </summary>
        enum EventPointType
        {
            Begin,
            End,
            Intersect,
        }
        /// <summary>
        /// 线段类型，边界的线段和参与交点计算的线段
        /// </summary>
        enum SegmentType
        {
            BoundaryLoop,
            StrokeLine,
        }
        /// <summary>
        /// 交点事件
        /// </summary>
        private class EventPoint
        {
            public double x;
            public double y;
            public EventPointType PointType;
            public HatchSimpleSegment Segment;
            public SegmentType SegmentType;
            /// <summary>
            /// 记录进入的优先级，先进入的线段优先，用于交点排序
            /// </summary>
            public long Code;
        }
        /// <summary>
        /// 事件队列，按Y坐标优先和X优先排序
        /// </summary>
        private class EventQueue : SortedSet<EventPoint>
        {
            /// <summary>
            /// 交点排序逻辑
            /// </summary>
            private class EventQueueComparer : IComparer<EventPoint>
            {
                private double m_tol;
                public EventQueueComparer(double t) { m_tol = t; }

                #region IComparer<EventPoint> 成员

                public int Compare(EventPoint x, EventPoint y)
                {
                    // Null entries are rejected with NullReferenceException before any field is
                    // read.
                    if (x == null || y == null)
                        throw new NullReferenceException();

                    // Coordinates compare exactly, with no tolerance. Code then separates events
                    // at the same point, so two distinct events never compare equal and the set
                    // never drops one as a duplicate.
                    if (x.y < y.y)
                        return -1;
                    else if (x.y > y.y)
                        return 1;
                    else if (x.x < y.x)
                        return -1;
                    else if (x.x > y.x)
                        return 1;
                    else if (x.Code < y.Code)
                        return -1;
                    else if (x.Code > y.Code)
                        return 1;
                    return 0;
                }
                #endregion
            }

            public EventQueue(double tol = 1e-6)
                : base(new EventQueueComparer(tol))
            { }

            /// <summary>
            /// 队列最小Y
            /// </summary>
            public double MinY()
            {
                // First and Last come from LINQ and throw InvalidOperationException on an empty
                // queue.
                return this.First().y;
            }
            /// <summary>
            /// 队列最大Y
            /// </summary>
            public double MaxY()
            {
                return this.Last().y;
            }

            /// <summary>
            /// 插入边界线段
            /// </summary>
            public void InsertBoundary(HatchSimpleSegment b)
            {
                InsertSegment(b, SegmentType.BoundaryLoop);
            }
            /// <summary>
            /// 插入填充线段
            /// </summary>
            public void InsertStroke(HatchSimpleSegment s)
            {
                InsertSegment(s, SegmentType.StrokeLine);
            }
            /// <summary>
            /// 插入线段，拆成头尾两个事件
            /// </summary>
            private void InsertSegment(HatchSimpleSegment s, SegmentType t)
            {
                var begin = new EventPoint();
                begin.x = s.p1.X;
                begin.y = s.p1.Y;
                begin.Segment = s;
                begin.SegmentType = t;
                // Count() is the number of events already queued, so codes rise with insertion
                // order: the first segment gets 0 and 1, the next 2 and 3.
                begin.Code = this.Count();

                var end = new EventPoint();
                end.x = s.p2.X;
                end.y = s.p2.Y;
                end.Segment = s;
                end.SegmentType = t;
                end.Code = this.Count() + 1;

                // The endpoint that sorts first becomes Begin. A segment from (0, 5) to (0, 1)
                // sorts p2 first, so p2 is Begin; for a zero-length segment, the lower Code makes
                // p1 Begin.
                var n = Comparer.Compare(begin, end);
                if (n < 0)
                {
                    begin.PointType = EventPointType.Begin;
                    end.PointType = EventPointType.End;
                }
                //向下的线段，取决于从待扫描队列中取点的方向是向上走的
                else if (n > 0)
                {
                    begin.PointType = EventPointType.End;
                    end.PointType = EventPointType.Begin;
                }
                else
                    throw new InvalidOperationException();

                Add(begin);
                Add(end);
            }
        }
        /// <summary>
        /// 扫描线位置
        /// </summary>
        private class LineStatus
        {
            /// <summary>
            /// 处理扫描点，根据类型不同，处理方式也不同
            /// </summary>
            public void Process(EventPoint point)
            {
                //线段起点，放到对应的列表
                if (point.PointType == EventPointType.Begin)
                {
                    // Boundary Begins enter ActiveSegments and stroke Begins enter ActiveStroke,
                    // so strokes are never tested against each other.
                    if (point.SegmentType != SegmentType.StrokeLine)
                        ActiveSegments.Add(point.Segment);
                    else
                        ActiveStroke.Add(point.Segment);
                }
                //扫描到线段结束点，要做的事情比较多
                else if (point.PointType == EventPointType.End)
                {
                    //先去掉边界和插值线
                    ActiveSegments.Remove(point.Segment);
                    // Both removals run because the event's set is not checked first;
                    // HashSet.Remove on a missing item just returns false.
                    ActiveStroke.Remove(point.Segment);
                    //填充线，计算交点
                    if (point.SegmentType == SegmentType.StrokeLine)
                    {
                        // The entry is created before any test, so a stroke that crosses nothing
                        // still ends with an empty set and later gets an empty point list.
                        if (!StrokeInt.ContainsKey(point.Segment))
                            StrokeInt.Add(point.Segment, new SortedSet<double>());

                        var v = new Vector2();
                        var intCollection = StrokeInt[point.Segment];
                        var index = 0;
                        // A stroke spans x from -1e25 to 1e25 at one y, so its End sorts after
                        // every other event at that y. The active boundary segments are then those
                        // whose lower endpoint is at or below y and whose upper endpoint is above
                        // it. A segment ending exactly at y has already left, so a vertex joining
                        // a segment that ends at y to one that starts there counts once.
                        foreach (var item in ActiveSegments)
                        {
                            var returnValue = item.intersectsCallFromBoundarySeg(point.Segment, ref v, CommonTol.GTol);
                            if (returnValue)
                            {
                                // Exact x matches toggle, so hits at 1, 4 and 4 leave {1}. Two
                                // segments that both start at a low vertex therefore cancel out.
                                if (intCollection.Contains(v.X))
                                    intCollection.Remove(v.X);
                                else
                                    intCollection.Add(v.X);
                            }
                            index++;
                        }
                    }
                }
            }
            /// <summary>
            /// 重置扫描线状态
            /// </summary>
            public void Reset()
            {
                // Clears the sweep state and the earlier per-stroke results, so Process can start
                // again from the whole queue.
                ActiveSegments.Clear();
                StrokeInt.Clear();
            }
            /// <summary>
            /// 包括边界线和填充线，都参与扫描
            /// </summary>
            public HashSet<HatchSimpleSegment> ActiveSegments = new ();
            /// <summary>
            /// 记录线段和交点集合的映射关系
            /// </summary>
            public Dictionary<HatchSimpleSegment, SortedSet<double>> StrokeInt = new ();
            /// <summary>
            /// 插值线为待扫描队列
            /// </summary>
            public HashSet<HatchSimpleSegment> ActiveStroke = new ();
        }

        /// <summary>
        /// 存放边界和填充线的待扫描列表
        /// </summary>
        private EventQueue MainQueue = new ();
        /// <summary>
        /// 扫描线位置
        /// </summary>
        private LineStatus MainLine = new ();
        /// <summary>
        /// 扫描线和填充线的映射关系
        /// </summary>
        private Dictionary<HatchSimpleSegment, int> StrokeLineMap = new ();
        /// <summary>
        /// 填充线和交点的映射关系
        /// </summary>
        private Dictionary<int, List<Vector2>> StrokePointMap = new ();

        /// <summary>
        /// 添加扫描线
        /// </summary>
        public void AddStrokeCandidate(double y, int index, int strokeIndex = 0)
        {
            // The stroke is a horizontal segment at y reaching far past any expected boundary
            // coordinate, so its events sort first and last among those at y.
            var segment = new HatchSimpleSegment(-1e25, y, 1e25, y);
            segment.stroke_index = strokeIndex;
            // Several strokes may share one index; Process merges their crossings into one list
            // for that index.
            StrokeLineMap[segment] = index;
            MainQueue.InsertStroke(segment);
        }
        /// <summary>
        /// 添加边界线
        /// </summary>
        public void AddBoundarySegmen(double _x1, double _y1, double _x2, double _y2)
        {
            // Boundary segments are stored only in the queue; they need no index because results
            // are reported per stroke.
            var segment = new HatchSimpleSegment(_x1, _y1, _x2, _y2);
            MainQueue.InsertBoundary(segment);
        }
        /// <summary>
        /// 填充一条扫描线，把交点加入列表
        /// </summary>
        public void FillIntersection(int index, ref List<RegionPoint2D> points)
        {
            // index must have been given to AddStrokeCandidate before the last Process, or the
            // lookup throws KeyNotFoundException. Points are appended to the caller's list without
            // clearing it.
            foreach (var iter in StrokePointMap[index])
                points.Add(new (iter.X, iter.Y));
        }
        /// <summary>
        /// 获取一条扫描线上交点数目
        /// </summary>
        public int IntersectionNum(int index)
        {
            // Same lookup rule as FillIntersection; a stroke that crosses no boundary gives 0.
            return StrokePointMap[index].Count();
        }
        /// <summary>
        /// 执行扫描，计算每条扫描线的交点
        /// </summary>
        public void Process()
        {
            // MainQueue is kept, so a second call sweeps every segment added so far again,
            // including any added since the last call.
            MainLine.Reset();
            //遍历队列中的交点，点队列按Y优先排序
            foreach (var e in MainQueue)
                MainLine.Process(e);

            //扫描完成后，将扫描线和交点的映射关系转出来，在外面继续进行处理
            StrokePointMap.Clear();
            // Each stroke's x values, already in ascending order, become points at the stroke's
            // own y.
            foreach (var k in MainLine.StrokeInt)
            {
                var index = StrokeLineMap[k.Key];
                var _y = k.Key.p1.Y;
                if (!StrokePointMap.ContainsKey(index))
                    StrokePointMap.Add(index, new ());
                var chain = StrokePointMap[index];
                foreach (var i in k.Value)
                    chain.Add(new (i, _y));
            }
        }
    }
}
