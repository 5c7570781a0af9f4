/*
 * Supplies the shared parts of a sweep-line hatch computation: a tolerance-ordered pair of doubles
 * used as an event key, a sorted event map and a removal map keyed by that pair, event items that
 * record which segment indices meet at a point, and a sweep status that keeps segment indices in a
 * linked list ordered by a comparer. HatchDoublePair.less gives the lexicographic order that
 * HatchDoublePairComparer turns into a three-way result for HatchQueueMap and QueueItemRemovalMap.
 * SweepLineStatus orders its indices through LineStatusItemComparer. That comparer measures
 * segments against an event point and a direction held in shared objects, so changing those
 * objects changes the order used by later inserts and lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Collections;

namespace AlbeDor.MathLib.Hatch
{
    #region Shared Utilities

    /// <summary>
    /// 表示一对双精度浮点数。
    /// </summary>
    internal class HatchDoublePair
    {
        /// <summary>
        /// higher
        /// </summary>
        public double higher;

        /// <summary>
        /// lower
        /// </summary>
        public double lower;

        /// <summary>
        /// 初始化HatchDoublePair结构。
        /// </summary>
        public HatchDoublePair()
        {
            higher = 0.0;
            lower = 0.0;
        }

        /// <summary>
        /// 初始化HatchDoublePair结构。
        /// </summary>
        /// <param name="_higher">更大值。</param>
        /// <param name="_lower">更小值。</param>
        public HatchDoublePair(double _higher, double _lower)
        {
            higher = _higher;
            lower = _lower;
        }

        /// <summary>
        /// 初始化HatchDoublePair结构。
        /// </summary>
        /// <param name="p">一个2D点</param>
        public HatchDoublePair(Vector2 p)
        {
            // A Vector2 maps X to higher and Y to lower, so the first key compared by less is the
            // X coordinate.
            higher = p.X;
            lower = p.Y;
        }

        /// <summary>
        /// 初始化HatchDoublePair结构。
        /// </summary>
        /// <param name="p">一个2D正则点</param>
        public HatchDoublePair(RegionPoint2D p)
        {
            // A RegionPoint2D maps the same way, x to higher and y to lower.
            higher = p.x;
            lower = p.y;
        }

        /// <summary>
        /// 比较两个HatchDoublePair对象的大小。
        /// </summary>
        /// <param name="i">第一个HatchDoublePair对象。</param>
        /// <param name="j">第二个HatchDoublePair对象。</param>
        /// <param name="tol">容差。</param>
        /// <returns>如果第一个对象小于第二个对象，则返回true；否则返回false。</returns>
        public static bool less(HatchDoublePair i, HatchDoublePair j, double tol)
        {
            // Orders first by higher, then by lower, treating differences within tol as ties. For
            // example, with tol 1e-6, (1, 5) is less than (1 + 1e-9, 6) because the higher values
            // tie and 6 - 5 exceeds tol. (1, 5) and (1, 5 + 1e-9) are not less than each other in
            // either direction.
            return (j.higher - i.higher > tol) || (Math.Abs(i.higher - j.higher) < tol && j.lower - i.lower > tol);
        }

    }

    /// <summary>
    /// 表示一个方向的包装类。
    /// </summary>
    internal class CompDirWrapper
    {
        /// <summary>
        /// 方向
        /// </summary>
        public CompDirEnum Dir;

        /// <summary>
        /// 初始化CompDirWrapper类的新实例。
        /// </summary>
        /// <param name="d">指定的方向。</param>
        public CompDirWrapper(CompDirEnum d)
        {
            // The direction lives in a reference object, so a comparer holding this wrapper sees
            // any later change to Dir.
            this.Dir = d;
        }
    }

    /// <summary>
    /// LineStatusItemComparer类用于比较线段状态项。
    /// </summary>
    internal class LineStatusItemComparer
    {
        /// <summary>
        /// Compare passes higher to getOrdinate and compares the resulting ordinates with lower.
        /// </summary>
        public HatchDoublePair m_peventPoint;
        public CompDirWrapper m_pDir;
        public CommonTol m_tol;
        /// <summary>
        /// Node of the segment with index 0; index n means the node reached after n Next steps from
        /// here.
        /// </summary>
        public LinkedListNode<HatchSimpleSegment> m_segments_iter;
        public HatchSimpleSegment m_segments { get { return m_segments_iter.Value; } }

        /// <summary>
        /// Stores the caller's objects themselves, so later changes to peventPoint or pDir affect
        /// every later Compare.
        /// </summary>
        public LineStatusItemComparer(CompDirWrapper pDir, HatchDoublePair peventPoint, CommonTol tol, LinkedListNode<HatchSimpleSegment> segments_iter)
        {
            m_peventPoint = peventPoint;
            m_pDir = pDir;
            m_tol = tol;
            this.m_segments_iter = segments_iter;
        }

        /// <summary>
        /// Walks n links from the starting node, so each lookup costs O(n). An n past the end of
        /// the list reaches a null node and throws NullReferenceException.
        /// </summary>
        HatchSimpleSegment SegmentFrom(int n)
        {
            LinkedListNode<HatchSimpleSegment> iter = m_segments_iter;
            for (int i = 0; i < n; ++i)
            {
                iter = iter.Next;
            }
            return iter.Value;
        }

        /// <summary>
        /// Returns true when segment i sorts before segment j at the current event. A clear gap in
        /// ordinate decides first: with pointTol 1e-6, ordinates 3 and 4 give true for (i, j) and
        /// false for (j, i). When the ordinates tie within tolerance, the r values decide. Where
        /// the tie lies relative to the event's lower value, and m_pDir, set which r sorts first.
        /// </summary>
        public bool Compare(int i, int j)
        {
            var segment1 = SegmentFrom(i);
            var ri = segment1.r;
            var yi = segment1.getOrdinate(m_peventPoint.higher);

            var segment2 = SegmentFrom(j);
            var rj = segment2.r;
            var yj = segment2.getOrdinate(m_peventPoint.higher);

            // Ordinates are compared with the point tolerance and r values with the vector
            // tolerance.
            var pointTol = m_tol.equalPoint();
            var vectorTol = m_tol.equalVector();

            if (yj - yi > pointTol)
                return true;
            if (yi - yj > pointTol)
                return false;
            // Both ordinates lie clearly above the event's lower value, so the segment with the
            // larger r sorts first.
            if (yi - m_peventPoint.lower > pointTol && yj - m_peventPoint.lower > pointTol)
                return ri - rj > vectorTol;
            // Both lie clearly below it, so the segment with the smaller r sorts first.
            if (m_peventPoint.lower - yi > pointTol && m_peventPoint.lower - yj > pointTol)
                return rj - ri > vectorTol;
            // Otherwise the two are neither both clearly above nor both clearly below, and the
            // direction picks the order. Right puts the smaller r first; any other value puts the
            // larger r first. r values within vectorTol give false both ways.
            if (m_pDir.Dir != CompDirEnum.Right)
                return ri - rj > vectorTol;
            return rj - ri > vectorTol;
        }
    }

    /// <summary>
    /// 表示扫描线状态的类。
    /// </summary>
    internal class SweepLineStatus
    {
        /// <summary>
        /// 线状态项比较器。
        /// </summary>
        public LineStatusItemComparer comparer;

        /// <summary>
        /// 存储扫描线状态的链表。
        /// </summary>
        private System.Collections.Generic.LinkedList<int> m_list = new System.Collections.Generic.LinkedList<int>();

        /// <summary>
        /// 初始化SweepLineStatus类的新实例。
        /// </summary>
        /// <param name="_comparer">比较器。</param>
        public SweepLineStatus(LineStatusItemComparer _comparer)
        {
            // The list stores only segment indices; their order comes from this comparer when
            // insert places them.
            comparer = _comparer;
        }

        /// <summary>
        /// 获取扫描线状态的大小。
        /// </summary>
        /// <returns>扫描线状态的大小。</returns>
        public int size()
        {
            // Count() on a LinkedList uses its Count property through ICollection, so this does
            // not walk the list.
            return m_list.Count();
        }

        /// <summary>
        /// 判断扫描线状态是否为空。
        /// </summary>
        /// <returns>如果扫描线状态为空，则返回true；否则返回false。</returns>
        public bool empty()
        {
            return this.size() == 0;
        }

        /// <summary>
        /// 比较两个扫描线状态的键值。
        /// </summary>
        /// <param name="x">第一个扫描线状态的键值。</param>
        /// <param name="y">第二个扫描线状态的键值。</param>
        /// <returns>如果第一个扫描线状态的键值大于第二个扫描线状态的键值，则返回true；否则返回false。</returns>
        public bool KeyCompare(int x, int y)
        {
            // Same sense as Compare: true when x sorts before y.
            return this.comparer.Compare(x, y);
        }

        /// <summary>
        /// 删除指定迭代器指向的扫描线状态。
        /// </summary>
        /// <param name="iter">指向要删除的扫描线状态的迭代器。</param>
        public void erase(SweepLineStatusIter iter)
        {
            // The iterator must hold a node of this list; LinkedList.Remove throws for a null node
            // or a node from another list.
            m_list.Remove(iter.node);
        }

        /// <summary>
        /// 在扫描线状态中插入一个值。
        /// </summary>
        /// <param name="value">要插入的值。</param>
        /// <returns>指向插入位置的迭代器。</returns>
        public SweepLineStatusIter insert(int value)
        {
            // Inserts after every element that value does not sort before, so an index tying with
            // existing ones within tolerance goes after them. Each insert is a linear scan with
            // one comparison per element passed.
            var upper = upper_bound(value);
            if (upper.node == null)
            {
                // No element sorts after value, so it joins the tail; this also covers the empty
                // list.
                m_list.AddLast(value);
                return new SweepLineStatusIter(m_list.Last);
            }
            return new SweepLineStatusIter(m_list.AddBefore(upper.node, value));
        }

        /// <summary>
        /// 在扫描线状态中插入一个值。
        /// </summary>
        /// <param name="w">插入位置的迭代器。</param>
        /// <param name="value">要插入的值。</param>
        /// <returns>指向插入位置的迭代器。</returns>
        public SweepLineStatusIter insert(SweepLineStatusIter w, int value)
        {
            // The position hint is ignored; placement comes from the comparer alone.
            return insert(value);
        }

        /// <summary>
        /// 返回扫描线状态中第一个大于等于指定值的迭代器。
        /// </summary>
        /// <param name="value">指定值。</param>
        /// <returns>指向扫描线状态中第一个大于等于指定值的迭代器。</returns>
        public SweepLineStatusIter lower_bound(int value)
        {
            // Linear scan from the head; every element passed sorts before value.
            for (SweepLineStatusIter it = begin(); it.node != null; it = it.next())
            {
                // Returns the first element that does not sort before the value.
                if (!comparer.Compare(it.value(), value))
                    return it;
            }
            // End iterator, holding a null node, when the list is empty or every element sorts
            // before value.
            return end();
        }

        /// <summary>
        /// 返回扫描线状态中第一个大于指定值的迭代器。
        /// </summary>
        /// <param name="value">指定值。</param>
        /// <returns>指向扫描线状态中第一个大于指定值的迭代器。</returns>
        public SweepLineStatusIter upper_bound(int value)
        {
            for (SweepLineStatusIter it = begin(); it.node != null; it = it.next())
            {
                // Stops at the first element that value sorts before; elements tying with value
                // within tolerance are skipped.
                if (comparer.Compare(value, it.value()))
                    return it;
            }
            return end();
        }

        /// <summary>
        /// 获取扫描线状态的起始迭代器。
        /// </summary>
        /// <returns>扫描线状态的起始迭代器。</returns>
        public SweepLineStatusIter begin()
        {
            return new SweepLineStatusIter(m_list.First);
        }

        /// <summary>
        /// 获取扫描线状态的结束迭代器。
        /// </summary>
        /// <returns>扫描线状态的结束迭代器。</returns>
        public SweepLineStatusIter end()
        {
            // A fresh iterator with a null node marks the position past the last element, so
            // iterators must be compared by node, not by reference.
            return new SweepLineStatusIter(null);
        }

        /// <summary>
        /// 在扫描线状态中查找指定的键值。
        /// </summary>
        /// <param name="key">要查找的键值。</param>
        /// <returns>指向扫描线状态中匹配键值的迭代器。</returns>
        public SweepLineStatusIter find_ex(int key)
        {
            SweepLineStatusIter begin = this.begin();
            SweepLineStatusIter end = this.end();

            // Scans while key does not sort before the current element and stops at the first one
            // it does. A match is by index equality, not by comparer equivalence.
            while (begin.node != end.node && !this.KeyCompare(key, begin.value()))
            {
                if (begin.value() == key)
                    return begin;
                begin = begin.next();
            }
            // Not found: returns an end iterator with a null node.
            return end;
        }

        /// <summary>
        /// 在指定范围内查找一个等于给定值的键，并返回找到的键的迭代器。
        /// </summary>
        /// <param name="start">起始迭代器。</param>
        /// <param name="end">结束迭代器。</param>
        /// <param name="key">要查找的键。</param>
        /// <returns>找到的键的迭代器，如果没有找到则返回<see cref="end"/>。</returns>
        public SweepLineStatusIter find_within(SweepLineStatusIter start, SweepLineStatusIter end, int key)
        {
            SweepLineStatusIter begin = start;

            // Same early-stopping scan as find_ex, limited to the range from start up to but not
            // including end.
            while (begin.node != end.node && !this.KeyCompare(key, begin.value()))
            {
                if (begin.value() == key)
                    return begin;
                begin = begin.next();
            }
            // On a miss, the caller's end iterator itself is returned.
            return end;
        }

        /// <summary>
        /// 表示扫描线状态的迭代器。
        /// </summary>
        public class SweepLineStatusIter
        {
            /// <summary>
            /// 迭代器中的节点。
            /// </summary>
            public System.Collections.Generic.LinkedListNode<int> node;

            /// <summary>
            /// 扫描线状态队列<see cref="SweepLineStatusIter"/>的新实例。
            /// </summary>
            /// <param name="s">扫描线状态队列。</param>
            public SweepLineStatusIter(System.Collections.Generic.LinkedListNode<int> s)
            {
                // A null node stands for end(); value, set, next and prev read the node and throw
                // NullReferenceException on it.
                node = s;
            }

            /// <summary>
            /// 在扫描线状态迭代器中设置值。
            /// </summary>
            /// <param name="value">要设置的值。</param>
            public void set(int value)
            {
                node.Value = value;
            }

            /// <summary>
            /// 获取扫描线状态迭代器的值。
            /// </summary>
            /// <returns>扫描线状态迭代器的值。</returns>
            public int value()
            {
                return node.Value;
            }

            /// <summary>
            /// 克隆扫描线状态迭代器。
            /// </summary>
            /// <returns>克隆的扫描线状态迭代器。</returns>
            public SweepLineStatusIter clone()
            {
                return this;
            }

            /// <summary>
            /// 返回扫描线状态中的下一个迭代器。
            /// </summary>
            /// <returns>扫描线状态中的下一个迭代器。</returns>
            public SweepLineStatusIter next()
            {
                // Past the last element this yields an end iterator with a null node.
                return new SweepLineStatusIter(node.Next);
            }

            /// <summary>
            /// 返回扫描线状态队列中前一个项目的迭代器。
            /// </summary>
            /// <returns>前一个项目的迭代器。</returns>
            public SweepLineStatusIter prev()
            {
                // Before the first element this also yields a null node, the same as end().
                return new SweepLineStatusIter(node.Previous);
            }
        }
    }

    /// <summary>
    /// Single event record that HatchQueueItem uses while it holds one event: its type, its segment
    /// index and, for an intersection, the second segment index.
    /// </summary>
    internal class s_type
    {
        public HatchQueueItemType type;
        public int segment;
        /// <summary>
        /// -1 when the HatchQueueItem constructor is given no second segment.
        /// </summary>
        public int higherSegment;
    }

    /// <summary>
    /// HatchQueueItemSegmentMap类表示队列项内的线段集合。键为线段的索引，值为线段的类型。
    /// </summary>
    internal class HatchQueueItemSegmentMap : Dictionary<int, HatchQueueItemType>
    {
    }

    /// <summary>
    /// 表示哈希队列中的项。
    /// </summary>
    internal class HatchQueueItem
    {
        /// <summary>
        /// 表示一个布尔值，用于指示是否需要处理复杂的路径。
        /// </summary>
        public bool complex;

        /// <summary>
        /// 对象的类型。
        /// </summary>
        public s_type s = new s_type();

        /// <summary>
        /// 线段映射。
        /// </summary>
        public HatchQueueItemSegmentMap segs = new HatchQueueItemSegmentMap();

        /// <summary>
        /// 初始化HatchQueueItem类的新实例。
        /// </summary>
        public HatchQueueItem()
        {
        }

        /// <summary>
        /// 初始化HatchQueueItem类的新实例，并设置指定的类型、段和高段。
        /// </summary>
        /// <param name="_type">指定的类型。</param>
        /// <param name="_segment">指定的段。</param>
        /// <param name="_higherSegment">指定的高段。</param>
        public HatchQueueItem(HatchQueueItemType _type, int _segment, int _higherSegment = -1)
        {
            // Starts in simple mode: complex is false and segs is empty, so this event lives only
            // in s.
            this.s.type = _type;
            this.s.segment = _segment;
            this.s.higherSegment = _higherSegment;
        }

        /// <summary>
        /// 添加一个项目到段映射中。
        /// </summary>
        /// <param name="_type">项目的类型。</param>
        /// <param name="s1">第一个段的索引。</param>
        /// <param name="s2">第二个段的索引，如果类型为Intersection；否则为-1。</param>
        public void addItem(HatchQueueItemType _type, int s1, int s2 = -1)
        {
            bool flag = false;

            if (!this.complex)
            {
                
                // Only an intersection stores a second index in higherSegment; for other types
                // that field takes no part in the match.
                bool flagSegments = (this.s.type != HatchQueueItemType.HatchQueueItemType_Intersection);

                // flag is set when the new item names a segment other than those already held in
                // s. With s = (Intersection, 4, 7), addItem(Begin, 7) leaves flag false and
                // changes nothing, while addItem(Begin, 9) sets it. A repeat of a stored segment
                // with a different type also leaves s unchanged.
                flag = ((s1 != this.s.segment) && (flagSegments || s1 != this.s.higherSegment))
                    || ((_type == HatchQueueItemType.HatchQueueItemType_Intersection) &&
                        (s2 != this.s.segment) && (flagSegments || s2 != this.s.higherSegment));
            }

            if (flag)
            {
                // The stored event moves into a fresh map before the mode switches, so it is kept
                // alongside the new one.
                var tmp = new HatchQueueItemSegmentMap();
                tmp.Add(this.s.segment, this.s.type);
                if (this.s.type == HatchQueueItemType.HatchQueueItemType_Intersection)
                {
                    tmp.Add(this.s.higherSegment, this.s.type);
                }
                this.complex = true;
                this.segs = tmp;
            }

            // In complex mode each distinct segment index is kept once; continuing the example,
            // segs becomes {4: Intersection, 7: Intersection, 9: Begin}.
            if (this.complex)
            {
                // A segment that is already in segs keeps its recorded type. This covers a repeat
                // of a stored segment, and s1 equal to s2 for an intersection.
                if (!this.segs.ContainsKey(s1))
                    this.segs.Add(s1, _type);
                if (_type == HatchQueueItemType.HatchQueueItemType_Intersection)
                {
                    if (!this.segs.ContainsKey(s2))
                        this.segs.Add(s2, _type);
                }
            }
        }

        /// <summary>
        /// 获取连续段的上下界，返回最高段和最低段的索引。
        /// </summary>
        /// <param name="higher">最高段的索引。</param>
        /// <param name="lower">最低段的索引。</param>
        /// <param name="segments">连续段的数组。</param>
        public void getBounds(ref int higher, ref int lower, HatchSimpleSegment[] segments)
        {
            // In complex mode the bounds are the entries with the smallest and largest r among
            // those whose type is not End. Every key in segs must be a valid index into segments.
            if (this.complex)
            {
                // Sentinels lie far beyond any expected r, so the first counted entry replaces
                // both. If every entry is End, both bounds stay -1.
                double r = 1e25;
                double tmp = -1e25;
                lower = higher = -1;

                foreach (var iter in this.segs)
                {
                    if (iter.Value != HatchQueueItemType.HatchQueueItemType_End)
                    {
                        int key = iter.Key;
                        var seg = segments[key];
                        double segr = seg.r;
                        // Strict comparisons keep the entry enumerated first when r values tie.
                        if (segr < r)
                        {
                            r = segr;
                            lower = key;
                        }
                        if (segr > tmp)
                        {
                            tmp = segr;
                            higher = key;
                        }
                    }
                }
            }
            else
            {
                // Simple mode reads s directly; a type outside these three cases leaves higher and
                // lower as the caller passed them.
                switch (s.type)
                {
                    case HatchQueueItemType.HatchQueueItemType_Begin:
                        higher = lower = s.segment;
                        break;
                    // An End alone contributes no bounds.
                    case HatchQueueItemType.HatchQueueItemType_End:
                        higher = lower = -1;
                        break;
                    case HatchQueueItemType.HatchQueueItemType_Intersection:
                        // higher takes s.segment and lower takes s.higherSegment, the two
                        // intersection indices as stored.
                        higher = s.segment;
                        lower = s.higherSegment;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// 实现了IComparer接口的比较器类，用于比较HatchDoublePair对象。
    /// </summary>
    internal class HatchDoublePairComparer : IComparer<HatchDoublePair>
    {
        private double m_tol;

        /// <summary>
        /// Parameterless construction always throws, so every instance must be given a tolerance.
        /// </summary>
        private HatchDoublePairComparer()
        {
            m_tol = 1e-6;
            throw (new InvalidOperationException());
        }

        /// <summary>
        /// 初始化HatchDoublePairComparer类的新实例，并指定比较的容差值。
        /// </summary>
        /// <param name="t">比较的容差值。</param>
        public HatchDoublePairComparer(double t)
        {
            m_tol = t;
        }

        /// <summary>
        /// 比较两个哈希队列的部分。
        /// </summary>
        /// <param name="i">第一个哈希队列。</param>
        /// <param name="j">第二个哈希队列。</param>
        /// <returns>如果第一个哈希队列小于第二个哈希队列，则返回true；否则返回false。</returns>
        private bool Ops(HatchDoublePair i, HatchDoublePair j)
        {
            return HatchDoublePair.less(i, j, m_tol);
        }

        /// <inheritdoc/>
        /// <summary>
        /// 比较哈希双对。
        /// </summary>
        /// <param name="i">第一个双浮点数对象。</param>
        /// <param name="j">第二个双浮点数对象。</param>
        /// <returns>如果第一个双浮点数小于第二个双浮点数，则返回负数；如果相等，则返回0；如果大于，则返回正数。</returns>
        public int Compare(HatchDoublePair i, HatchDoublePair j)
        {
            if (this.Ops(i, j))
                return -1;
            // Returns 0 when neither pair is less within tolerance, so a sorted map using this
            // comparer treats near-equal points as one key.
            return this.Ops(j, i) ? 1 : 0;
        }
    }

    /// <summary>
    /// 表示哈希队列映射的类。
    /// </summary>
    internal class HatchQueueMap : SortedDictionary<HatchDoublePair, HatchQueueItem>
    {
        /// <summary>
        /// Keys are ordered by the given comparer; with HatchDoublePairComparer, events whose
        /// points match within tolerance share one entry.
        /// </summary>
        public HatchQueueMap(IComparer<HatchDoublePair> _comparer): base(_comparer)
        {

        }
    }

    /// <summary>
    /// 表示队列项删除映射。
    /// </summary>
    internal class QueueItemRemovalMap : SortedDictionary<HatchDoublePair, System.Collections.Generic.List<int>>
    {
        public QueueItemRemovalMap(IComparer<HatchDoublePair> _comparer): base(_comparer)
        {

        }

        /// <summary>
        /// Appends value to the list for key and creates the list on first use, so several indices
        /// can be queued for one point. Lookup uses the map's comparer, so a key within tolerance
        /// of an existing one extends that key's list.
        /// </summary>
        public void Add(HatchDoublePair key, int value)
        {
            if (ContainsKey(key))
            {
                this[key].Add(value);
            }
            else
            {
                var list = new List<int>();
                list.Add(value);
                // Resolves to the base Add that takes a List<int>, not to this method.
                this.Add(key, list);
            }
        }
    }

    #endregion
}
