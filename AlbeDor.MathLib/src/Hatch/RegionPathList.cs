/*
 * Keeps an ordered linked list of region paths and, optionally, a quadtree index kept in step with
 * it so lookups by extents need not scan the whole list. Paths enter and leave through push_front,
 * push_back, erase and remove, which update the index before the list; the inherited LinkedList
 * add and remove members are hidden by versions that throw. Queries such as findPath, select,
 * findOverlapPaths, hasOverlapPath and contains use the index when m_pIndex is set and fall back
 * to a linear scan otherwise. Higher-level steps chain open paths into closed loops, find the
 * nearest path to a point or vertex, count and refine intersections, and split paths, choosing by
 * the builder's current operation which pieces replace which paths. Clear, sortBasedOnSize and the
 * two split methods drop the index, so afterwards lookups scan the list until an index is attached
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// RegionPathList A class to stores a list of RegionPaths or for indexed collection of RegionPath.
    /// </summary>
    internal class RegionPathList : LinkedList<RegionPath>, RegionObject
    {
        /// <summary>
        /// 过滤节点的公差值
        /// </summary>
        private const double _IcRbXNodeCompTol = 1e-9;

        /// <summary>
        /// PathList 类型标识
        /// </summary>
        public enum Type
        {
            /// <summary>
            /// Outer boundary loops
            /// </summary>
            kOuterBoundary,

            /// <summary>
            /// Island boundary loops
            /// </summary>
            kInnerBoundary,

            /// <summary>
            /// Island fill(hatch)
            /// </summary>
            kIslandBoundary,

            /// <summary>
            /// 未知
            /// </summary>
            kUndefined
        }

        /// <summary>
        /// 自增Id 类型
        /// </summary>
        private int m_Identity;

        /// <summary>
        /// 拥有实例 RegionBuilder
        /// </summary>
        public RegionBuilder m_pOwner;

        /// <summary>
        /// 是否岛屿
        /// </summary>
        private bool m_bIsIsland;

        /// <summary>
        /// 路径索引
        /// </summary>
        private RegionPathIndex m_pIndex;

        /// <summary>
        /// IcRbXNodeCompGrater 实现三元运算
        /// </summary>
        internal class SortGrater : IComparer<RegionPath>
        {
            /// <summary>
            /// Orders paths by the diagonal length of their extents, longest first, for
            /// sortBasedOnSize: for diagonals 5.0 and 3.0 it returns -1, so the 5.0 path sorts
            /// ahead. Equal lengths give 0, and a null argument throws NullReferenceException.
            /// </summary>
            public int Compare(RegionPath? value1, RegionPath? value2)
            {
                if (value1 == null || value2 == null)
                {
                    throw new NullReferenceException();
                }

                if (value1!.extents().diagonalLength() == value2!.extents().diagonalLength())
                {
                    return 0;
                }

                if (value1!.extents().diagonalLength() > value2!.extents().diagonalLength())
                {
                    return -1;
                }

                if (value1!.extents().diagonalLength() < value2!.extents().diagonalLength())
                {
                    return 1;
                }

                // Reached only when none of the three comparisons holds, which for doubles means
                // at least one diagonal is NaN.
                return 0;
            }
        }

        /// <summary>
        /// 路径列表的自定义索引类型，基于四叉树数据结构实现的快速搜索策略
        /// </summary>
        internal class RegionPathIndex
        {
            /// <summary>
            /// 一个包围路径索引的四叉树
            /// </summary>
            private RegionQuadTree m_pIndex;

            /// <summary>
            /// 比较阈值
            /// </summary>
            private CommonTol m_Tolerance;

            /// <summary>
            /// 缓存路径的节点
            /// </summary>
            internal class Node : RegionQuadTree.AppData
            {
                /// <summary>
                /// Paths whose extents map to this node's key point; insert appends here, remove
                /// erases from here, and the node leaves the quadtree once this list becomes empty.
                /// </summary>
                private LinkedList<RegionPath> m_list = new();

                /// <summary>
                /// 最小点，队友节点，与四叉树一维索引比较
                /// </summary>
                private RegionPoint2D m_Point;

                /// <summary>
                /// Union of the extents of the paths inserted into this node; insert widens it each
                /// time another path joins, while remove leaves it unchanged.
                /// </summary>
                private RegionExtents m_Extents;

                /// <summary>
                /// A null ext leaves the freshly created empty RegionExtents in place, so a node
                /// built without extents starts with an empty box rather than null.
                /// </summary>
                public Node(RegionPoint2D point, RegionExtents ext = null)
                {
                    m_Point = point;
                    m_Extents = new RegionExtents();

                    if (ext != null)
                    {
                        m_Extents = ext;
                    }
                }

                public LinkedList<RegionPath> get_list()
                {
                    return m_list;
                }

                /// <summary>
                /// Returns the list field by reference so RegionUtil.erase, which takes a ref list,
                /// can work on the node's own list inside remove.
                /// </summary>
                public ref LinkedList<RegionPath> get_list_ref()
                {
                    return ref m_list;
                }

                public virtual RegionObject.ClassType type()
                {
                    return RegionObject.ClassType.kPathIndexNode;
                }

                /// <summary>
                /// The quadtree places a node by its key point alone: it counts as inside a box
                /// when the box contains m_Point with zero tolerance, whatever the size of
                /// m_Extents.
                /// </summary>
                public override bool isEnclosedBy(RegionExtents extents)
                {
                    return (extents.contains(m_Point, 0.0));
                }

                /// <summary>
                /// The exact negation of isEnclosedBy, so for any one box a node is either enclosed
                /// or disjoint, never both or neither.
                /// </summary>
                public override bool isDisjoint(RegionExtents extents)
                {
                    return (!extents.contains(m_Point, 0.0));
                }

                public void setExtents(RegionExtents ext)
                {
                    m_Extents = ext;
                }

                /// <summary>
                /// AppData 中设置为虚接口
                /// </summary>
                /// <returns></returns>
                public override RegionExtents extents()
                {
                    return m_Extents;
                }

                public void setLocation(RegionPoint2D point)
                {
                    m_Point = point;
                }

                /// <summary>
                /// AppData 中设置为虚接口
                /// </summary>
                /// <returns></returns>
                public override RegionPoint2D location()
                {
                    // The key point the quadtree uses to place and find this node; insert sets it
                    // to the min corner of the first path's extents.
                    return m_Point;
                }
            }

            /// <summary>
            /// 按照最近使用的区域大小和路径的估计数量创建一个新的空索引
            /// </summary>
            /// <param name="range"></param>
            /// <param name="estimatedCapacity"></param>
            /// <param name="tol"></param>
            /// <exception cref="NullReferenceException"></exception>
            public RegionPathIndex(RegionExtents range, int estimatedCapacity, CommonTol tol)
            {
                // tol is stored as given and may be null; findPath then falls back to
                // CommonTol.GlobalTol(), while the overlap checks pass the stored value on
                // unchanged.
                m_Tolerance = tol;
                m_pIndex = RegionQuadTree.createObject(range, 2, 30);

                // A null tree from createObject raises NullReferenceException, so a constructed
                // index always starts with a quadtree.
                if (m_pIndex == null)
                {
                    throw new NullReferenceException();
                }

                // Depth is tuned from a quarter of the estimated capacity, rounded down: up to 10
                // keeps the depth createObject set, 11 to 21 gives setDepth(2, 3), 22 to 85 gives
                // (2, 4), and above 85 gives (2, 5). For example 50 paths give 12 and (2, 3), 400
                // paths give 100 and (2, 5), and a zero or negative capacity keeps the default.
                int quarterCapacity = (int)Math.Floor((double)estimatedCapacity / 4);
                if (quarterCapacity <= 10)
                {
                    return;
                }
                else if (quarterCapacity is > 10 and <= 21)
                {
                    m_pIndex.setDepth(2, 3);
                }
                else if (quarterCapacity is > 21 and <= 85)
                {
                    m_pIndex.setDepth(2, 4);
                }
                else if (quarterCapacity > 85)
                {
                    m_pIndex.setDepth(2, 5);
                }
            }

            public virtual RegionObject.ClassType type()
            {
                return RegionObject.ClassType.kPathIndex;
            }

            public void setTolerance(CommonTol tol)
            {
                m_Tolerance = tol;
            }

            public CommonTol tolernace()
            {
                return m_Tolerance;
            }

            /// <summary>
            /// 将 RegionPath::startPoint() 处的路径添加使用给定的范围索引创建到索引中
            /// </summary>
            /// <param name="pPath"></param>
            public void insert(RegionPath pPath)
            {
                // A null path is ignored, as is any call after removeAll has dropped the quadtree.
                if (pPath == null || m_pIndex == null) return;

                RegionExtents pExt = pPath.extents();
                // Paths are keyed by the min corner of their extents, not by a point on the path,
                // so a path whose corner leads getData to an existing Node joins that Node instead
                // of creating a new one.
                RegionPoint2D ptKey = pExt.minPoint();
                // The as cast yields null when getData finds nothing, which sends the path into a
                // new Node.
                Node pNode = (m_pIndex.getData(ptKey) as Node)!;

                if (pNode == null)
                {
                    pNode = new Node(ptKey, pExt);

                    m_pIndex.insertData(pNode);
                }
                else
                {
                    LinkedListNode<RegionPath>? node1;
                    for (node1 = pNode.get_list().First; node1 != null; node1 = node1.Next)
                    {
                        // The same reference is already stored in this node, so it is not added
                        // twice.
                        if (pPath != null && (pPath == node1.Value))
                        {
                            return;
                        }
                    }

                    // Widening the node's extents keeps them covering every path now in its list.
                    pNode.setExtents(pExt.unitedWith(pNode.extents())!);
                }

                // Reached for both a new and an existing node; the duplicate case has already
                // returned.
                pNode.get_list().AddLast(pPath!);
            }

            /// <summary>
            /// 从此路径的开始点位置的范围搜索构建的节点中移除节点
            /// </summary>
            /// <param name="pPath"></param>
            public void remove(RegionPath pPath)
            {
                // A null path or a dropped quadtree makes this a no-op.
                if (pPath == null || m_pIndex == null) return;

                // The node is found again from the path's current min corner, so if the path's
                // extents changed since insert the lookup may miss the node that holds it.
                RegionPoint2D pt = pPath.extents().minPoint();
                Node pData = (Node)m_pIndex.getData(pt)!;

                if (pData != null)
                {
                    // Remove from the data list
                    for (var node = pData.get_list().First; node != null; node = node.Next)
                    {
                        if (pPath != null && (pPath == node.Value))
                        {
                            // Only the first entry equal to pPath is erased; insert never stores
                            // the same reference twice in one node.
                            node = RegionUtil.erase<RegionPath>(ref pData.get_list_ref(), node);
                            break;
                        }
                    }

                    // Remove from the index if this is the last neighbor
                    if (pData.get_list().Count() == 0)
                    {
                        // The emptied node is taken out of the quadtree; if removeData at that
                        // point hands back any other object, the index and list are out of step
                        // and InvalidOperationException is thrown.
                        if (m_pIndex.removeData(pt) as Node != pData)
                        {
                            throw new InvalidOperationException();
                        }

                        pData = null!;
                    }
                }
            }

            /// <summary>
            /// 从索引中删除所有路径的指针并删除给定范围内的所有节点
            /// </summary>
            public void removeAll()
            {
                // Walks the leaves and then drops the quadtree; once m_pIndex is null, insert,
                // remove, findPath, findOverlapPaths and select in this index return early or find
                // nothing.
                if (m_pIndex != null)
                {
                    CommonArray<RegionQuadTree.Node> pNodes = new CommonArray<RegionQuadTree.Node>();
                    m_pIndex.getLeafNodeData(ref pNodes);
                    for (int i = 0; i < pNodes.size(); i++)
                    {
                        CommonArray<RegionQuadTree.AppData> pDataNodes = new CommonArray<RegionQuadTree.AppData>();
                        pNodes[i].getData(ref pDataNodes);
                        for (int j = 0; j < pDataNodes.size(); j++)
                        {
                            pDataNodes[j] = null!;
                        }
                    }

                    pNodes.clear();
                    m_pIndex = null!;
                }
            }

            /// <summary>
            /// 查找与搜索的范围匹配的环路
            /// </summary>
            /// <param name="ext"></param>
            /// <param name="tol"></param>
            /// <returns></returns>
            public RegionPath findPath(RegionExtents ext, CommonTol? tol = null)
            {
                // Returns null when the quadtree is gone or no stored path has extents equal to
                // ext.
                RegionPath foundPath = null!;

                if (m_pIndex != null)
                {
                    CommonArray<RegionQuadTree.AppData> pData = new CommonArray<RegionQuadTree.AppData>();
                    // Candidates are the nodes the quadtree reports inside ext; since a node is
                    // placed by its key point, only paths whose min corner lies in ext are
                    // compared.
                    m_pIndex.getData(ext, ref pData);
                    Node pNode = null!;
                    // Tolerance order is the tol argument, then the index's own tolerance, then
                    // the global one; whole extents are compared with equalReal.
                    CommonTol zeroTol = tol ?? m_Tolerance ?? CommonTol.GlobalTol();

                    for (int i = 0; i < pData.size(); i++)
                    {
                        pNode = (Node)pData[i];

                        if (pNode != null)
                        {
                            for (var node = pNode.get_list().First; node != null; node = node.Next)
                            {
                                if (ext.isEqualTo(node.Value.extents(), zeroTol.equalReal()))
                                {
                                    foundPath = node.Value;
                                    break;
                                }
                            }
                        }
                    }
                }

                return foundPath;
            }

            /// <summary>
            /// 查找一组与给定路径公差重叠的路径
            /// </summary>
            /// <param name="pPath"></param>
            /// <param name="paths"></param>
            /// <returns></returns>
            public bool findOverlapPaths(RegionPath pPath, ref LinkedList<RegionPath> paths)
            {
                // A null path or a dropped quadtree returns false before paths is cleared, so in
                // those cases the caller's list keeps its old content.
                if (pPath == null || m_pIndex == null) return false;

                paths.Clear();

                // Only paths in the node keyed by pPath's own min corner are tested, so an overlap
                // is found only between paths that share that key; the stored tolerance is used
                // and a partner of pPath is not excluded.
                RegionPoint2D pt = pPath.extents().minPoint();

                Node pData = (Node)m_pIndex.getData(pt)!;

                if (pData != null)
                {
                    RegionPath pItem = null!;

                    for (var node = pData.get_list().First; node != null; node = node.Next)
                    {
                        pItem = node.Value;

                        // ReferenceEquals keeps pPath from matching itself when it is already in
                        // the index.
                        if ((!ReferenceEquals(pItem, pPath)) && pPath.isFullOverlapWith(pItem, m_Tolerance))
                        {
                            paths.AddLast(pItem);
                        }
                    }

                    return paths.Count() > 0;
                }

                return false;
            }

            /// <summary>
            /// 标识在给定范围内与索引最接近的集合匹配所有路径 
            /// </summary>
            /// <param name="ext"></param>
            /// <param name="paths"></param>
            /// <returns></returns>
            public int select(RegionExtents ext, ref LinkedList<RegionPath> paths)
            {
                // paths is cleared even when the quadtree is gone, so the caller then gets an
                // empty list and 0.
                paths.Clear();

                if (m_pIndex != null)
                {
                    CommonArray<RegionQuadTree.AppData> pData = new CommonArray<RegionQuadTree.AppData>();
                    m_pIndex.getData(ext, ref pData);

                    for (int i = 0; i < pData.size(); i++)
                    {
                        // The cast relies on every AppData in this quadtree being a Node, which
                        // holds because insert only adds Node objects.
                        for (var node = ((Node)pData[i]).get_list().First; node != null; node = node.Next)
                        {
                            paths.AddLast(node.Value);
                        }
                    }
                }

                return paths.Count();
            }

            /// <summary>
            /// 通过索引查找与给定范围内的所有路径
            /// paths参数中传入的路径将被清除
            /// </summary>
            /// <param name="ext"></param>
            /// <param name="paths"></param>
            /// <returns></returns>
            public int select(RegionExtents ext, ref RegionPathList paths)
            {
                // paths.clear() also drops any index the target list had, so the push_back calls
                // below only fill its list; the result count is the target's size.
                paths.clear();

                if (m_pIndex != null)
                {
                    CommonArray<RegionQuadTree.AppData> pData = new CommonArray<RegionQuadTree.AppData>();
                    m_pIndex.getData(ext, ref pData);

                    for (int i = 0; i < pData.size(); i++)
                    {
                        for (var node = ((Node)pData[i]).get_list().First; node != null; node = node.Next)
                        {
                            paths.push_back(node.Value);
                        }
                    }
                }

                return paths.size();
            }

            /// <summary>
            /// 检测传入路径
            /// </summary>
            /// <param name="pPath"></param>
            /// <returns></returns>
            public bool hasOverlapPath(RegionPath pPath)
            {
                // Unlike findOverlapPaths this needs a live quadtree and a non-null pPath; it
                // stops at the first other path in the same key node that fully overlaps under the
                // stored tolerance.
                var pData = (Node)m_pIndex!.getData(pPath!.extents().minPoint())!;

                if (pData != null)
                {
                    RegionPath pItem = null!;

                    for (var node = pData.get_list().First; node != null; node = node.Next)
                    {
                        pItem = node.Value;

                        if ((!ReferenceEquals(pItem, pPath)) && pPath.isFullOverlapWith(pItem, m_Tolerance))
                        {
                            return true!;
                        }
                    }
                }

                return false;
            }
        }


        /// <summary>
        /// 棘手情况下的辅助类
        /// </summary>
        internal class RegionXNode : LinkedList<RegionPath>
        {
            /// <summary>
            /// 最小点坐标位置
            /// </summary>
            private double m_Location;

            /// <summary>
            /// 构造函数
            /// </summary>
            /// <param name="location"></param>
            /// <param name="pPath"></param>
            public RegionXNode(double location, RegionPath pPath = null!)
            {
                // RegionXNodeSet passes the x of a path's extents min corner as the location; an
                // optional first path starts the group.
                m_Location = location;
                if (pPath != null)
                {
                    AddLast(pPath);
                }
            }

            public double location()
            {
                return m_Location;
            }
        }


        /// <summary>
        /// 集合进行实际搜索的辅助类
        /// </summary>
        internal class RegionXNodeSet : SortedSet<RegionXNode>
        {
            /// <summary>
            /// 相关的trmmer
            /// </summary>
            private RegionPathList m_pPathList;

            /// <summary>
            /// 是否使用二分查找锚点成功的标识
            /// </summary>
            private bool m_bIsValid;

            /// <summary>
            /// 比较器
            /// </summary>
            internal class RegionXNodeComp : IComparer<RegionXNode>
            {
                public int Compare(RegionXNode? value1, RegionXNode? value2)
                {
                    if (value1 == null || value2 == null)
                    {
                        throw new NullReferenceException();
                    }

                    // Locations that CommonTol.EqualDouble finds equal within _IcRbXNodeCompTol
                    // compare as 0, otherwise nodes order ascending by x; the set keeps a single
                    // element for each key this comparer calls equal.
                    if (CommonTol.EqualDouble(value1.location(), value2.location(), _IcRbXNodeCompTol))
                    {
                        return 0;
                    }

                    if (value1!.location() > value2!.location())
                    {
                        return 1;
                    }

                    if (value1!.location() < value2!.location())
                    {
                        return -1;
                    }

                    // Reached only when a location is NaN.
                    return 0;
                }
            }

            /// <summary>
            /// 查找元素与返回指定索引或-1（如果没有找到）
            /// </summary>
            /// <param name="obj"></param>
            /// <returns></returns>
            public int find(RegionXNode obj)
            {
                // Walks the set in ascending order and returns the position of the first node
                // equal under the set's comparer, or -1; the caller then uses ElementAt with that
                // position, so both steps walk the set.
                int res = -1;
                int i = 0;

                // The search uses the set's comparer, so a probe node matches an existing node
                // whose x lies within tolerance, and the path joins that node.
                foreach (RegionXNode node in this)
                {
                    if (Comparer.Compare(node, obj) == 0)
                    {
                        res = i; break;
                    }

                    i++;
                }

                return res;
            }


            public RegionXNodeSet() : base(new RegionXNodeComp()) { }


            /// <summary>
            /// 构造函数重载
            /// </summary>
            /// <param name="pPathList"></param>
            public RegionXNodeSet(RegionPathList pPathList) : base(new RegionXNodeComp())
            {
                // Groups each path of pPathList by the x of its extents min corner: for min x
                // values 2.0, 2.0 and 5.0 the set ends with two nodes, the first holding two
                // paths.
                m_pPathList = pPathList;
                try
                {
                    RegionPoint2D pt;
                    RegionXNode pos = null!;
                    RegionPath pPath = null!;
                    int pIter = -1;

                    for (var node = pPathList.First; node != null; node = node.Next)
                    {
                        pPath = node.Value;

                        pt = pPath.extents().minPoint();

                        RegionXNode pXnode;

                        pXnode = new RegionXNode(pt.x);

                        pIter = find(pXnode);

                        if (pIter < 0)
                        {
                            pos = new RegionXNode(pt.x, pPath);

                            // find has already ruled out an equal key, so this Add is not refused;
                            // adding an equal key directly would be rejected by the set and the
                            // path lost.
                            Add(pos);
                        }
                        else
                        {
                            pos = this.ElementAt(pIter) ?? null!;
                            
                            if (pos != null)
                            {
                                pos.AddLast(pPath);
                            }
                        }
                    }

                    m_bIsValid = true;
                }
                catch
                {
                    // Any exception while grouping leaves the set partly filled with m_bIsValid
                    // false; a complete pass sets it true.
                    m_bIsValid = false;
                }
            }

            /// <summary>
            /// m_bIsValid 获取器
            /// </summary>
            /// <returns></returns>
            private bool isValid()
            {
                return m_bIsValid;
            }
        }

        /// <summary>
        /// 路径求交辅助类，用于路径间交点计算优化
        /// </summary>
        internal class IntPair
        {
            /// <summary>
            /// Holds two paths picked by getIntPairs as a candidate pair; computeIntersections
            /// reads them back with path1 and path2.
            /// </summary>
            private RegionPath m_pPath1;
            private RegionPath m_pPath2;

            public IntPair() { }

            public IntPair(RegionPath pPath1, RegionPath pPath2)
            {
                m_pPath1 = pPath1;
                m_pPath2 = pPath2;
            }

            public void set(RegionPath pPath1, RegionPath pPath2)
            {
                m_pPath1 = pPath1; m_pPath2 = pPath2;
            }

            public RegionPath path1()
            {
                return m_pPath1;
            }

            public RegionPath path2()
            {
                return m_pPath2;
            }
        }


        /// <summary>
        /// 移除路径节点
        /// </summary>
        /// <param name="node"></param>
        /// <exception cref="InvalidOperationException"></exception>
        public new void Remove(LinkedListNode<RegionPath> node)
        {
            // Direct LinkedList mutation through a RegionPathList reference is refused so changes
            // go through push_front, push_back, erase or remove, which keep m_pIndex in step with
            // the list.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// 移除指定路径
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        public new bool Remove(RegionPath value)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// 移除第一个路径
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        public new void RemoveFirst()
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// 移除最后一个路径
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        public new void RemoveLast()
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// 插入路径
        /// </summary>
        /// <param name="node"></param>
        /// <param name="newNode"></param>
        /// <exception cref="InvalidOperationException"></exception>
        public new void AddAfter(LinkedListNode<RegionPath> node, LinkedListNode<RegionPath> newNode)
        {
            // Positional inserts are refused in the same way, since the index is kept in step only
            // by the list's own add and remove methods.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// 插入路径
        /// </summary>
        /// <param name="node"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        public new LinkedListNode<RegionPath> AddAfter(LinkedListNode<RegionPath> node, RegionPath value)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// 插入路径
        /// </summary>
        /// <param name="node"></param>
        /// <param name="newNode"></param>
        /// <exception cref="InvalidOperationException"></exception>
        public new void AddBefore(LinkedListNode<RegionPath> node, LinkedListNode<RegionPath> newNode)
        {
            throw new InvalidOperationException();
        }


        /// <summary>
        /// 插入路径
        /// </summary>
        /// <param name="node"></param>
        /// <param name="value"></param>
        /// <exception cref="InvalidOperationException"></exception>
        public new LinkedListNode<RegionPath> AddBefore(LinkedListNode<RegionPath> node, RegionPath value)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// 插入路径
        /// </summary>
        /// <param name="node"></param>
        /// <exception cref="InvalidOperationException"></exception>
        public new void AddFirst(LinkedListNode<RegionPath> node)
        {
            // Adding at the ends is done with push_front and push_back, which skip null paths and
            // index the new path when an index is on.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// 插入路径
        /// </summary>
        /// <param name="pPath"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        public new LinkedListNode<RegionPath> AddFirst(RegionPath pPath)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// 插入路径
        /// </summary>
        /// <param name="node"></param>
        /// <exception cref="InvalidOperationException"></exception>
        public new void AddLast(LinkedListNode<RegionPath> node)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// 插入路径
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        public new LinkedListNode<RegionPath> AddLast(RegionPath value)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// 清除路径列表
        /// </summary>
        public new void Clear()
        {
            // Clearing also turns the index off: removeAll drops its quadtree and m_pIndex becomes
            // null before the base list is emptied, so later push_back calls are not indexed until
            // an index is attached again.
            if (m_pIndex != null)
            {
                m_pIndex.removeAll();
                m_pIndex = null!;
            }

            base.Clear();
        }

        /// <summary>
        /// 大小
        /// </summary>
        /// <returns></returns>
        public int size()
        {
            return this!.Count;
        }

        /// <summary>
        /// 对象状态
        /// </summary>
        /// <returns></returns>
        public bool empty()
        {
            return Count == 0;
        }

        /// <summary>
        /// 添加到队首
        /// </summary>
        /// <param name="pPath"></param>
        public void push_front(RegionPath pPath)
        {
            // Null paths are ignored, so push_front and push_back never put a null into the list.
            if (pPath == null)
            {
                return;
            }

            if (m_pIndex != null)
            {
                // The list takes every pushed path, even one already present, while insert skips a
                // repeat in its node, so the index can then hold one entry for two list entries.
                m_pIndex.insert(pPath);
            }

            base.AddFirst(pPath);
        }

        /// <summary>
        /// 移除队首
        /// </summary>
        public void pop_front()
        {
            // Needs a non-empty list: on an empty one First is null, which throws here when the
            // index is on, and the base RemoveFirst throws InvalidOperationException otherwise.
            if (m_pIndex != null)
            {
                m_pIndex.remove(First!.Value);
            }

            base.RemoveFirst();
        }

        /// <summary>
        /// 插入到尾部
        /// </summary>
        /// <param name="pPath"></param>
        public void push_back(RegionPath pPath)
        {
            if (pPath == null)
            {
                return;
            }

            if (m_pIndex != null)
            {
                m_pIndex.insert(pPath);
            }

            base.AddLast(pPath);
        }

        /// <summary>
        /// 移除尾部
        /// </summary>
        public void pop_back()
        {
            // Same precondition as pop_front, applied to the last node.
            if (m_pIndex != null)
            {
                m_pIndex.remove(Last!.Value);
            }

            base.RemoveLast();
        }

        /// <summary>
        /// 移除迭代器指向的元素
        /// 返回值为移除迭代器的下一个迭代器
        /// </summary>
        /// <param name="iter"></param>
        /// <returns></returns>
        public LinkedListNode<RegionPath> erase(LinkedListNode<RegionPath> iter)
        {
            if (m_pIndex != null)
            {
                m_pIndex.remove(iter.Value);
            }

            // Next is read before removal because a removed LinkedListNode no longer links into
            // the list; returning it lets remove and deleteOpenPaths erase while walking.
            var newIter = iter.Next;
            base.Remove(iter);

            return newIter;
        }

        /// <summary>
        /// 移除路径
        /// </summary>
        public void remove(RegionPath pPath)
        {
            if (m_pIndex != null)
            {
                // One index entry is dropped here; each erase below asks again and finds nothing
                // once the entry is gone.
                m_pIndex!.remove(pPath);
            }

            // Every list entry equal to pPath is removed, not just the first.
            var node = First;
            while (node is not null)
            {
                if (node.Value == pPath)
                {
                    node = erase(node);
                    // continue skips the Next step because erase already returned the following
                    // node.
                    continue;
                }

                node = node.Next;
            }
        }

        /// <summary>
        /// 清楚全部路径
        /// </summary>
        public void clear()
        {
            Clear();
        }

        /// <summary>
        /// 添加路径到尾部
        /// </summary>
        /// <param name="pPath"></param>
        public void append(RegionPath pPath)
        {
            push_back(pPath);  /// <see cref="push_back(RegionPath)"/>
        }

        /// <summary>
        /// 按最近使用的路径长度对路径进行排序
        /// 从长到短
        /// </summary>
        public void sortBasedOnSize()
        {
            // Sorting drops the index and does not rebuild it, so lookups scan the list
            // afterwards; List.Sort is not stable, so paths with equal diagonals may change their
            // relative order.
            if (m_pIndex != null)
            {
                m_pIndex.removeAll();
                m_pIndex = null!;
            }

            List<RegionPath> sortList = new();

            foreach (RegionPath item in this)
            {
                sortList.Add(item);
            }

            sortList.Sort(new SortGrater());

            // The base members refill the list directly; the index is already off, so there is
            // nothing to keep in step.
            base.Clear();

            foreach (RegionPath item in sortList)
            {
                base.AddLast(item);
            }
        }

        /// <summary>
        /// 自动自增的标识
        /// </summary>
        /// <returns></returns>
        public int identity()
        {
            return m_Identity;
        }

        /// <summary>
        /// 默认构造
        /// </summary>
        public RegionPathList() { }

        /// <summary>
        /// 路径列表初始化
        /// </summary>
        public RegionPathList(RegionPathList list)
        {
            // Takes contents, island flag and index from list; the source list loses its index in
            // the process.
            SelfCopyOperator(list);
        }

        /// <summary>
        /// 路径列表初始化
        /// </summary>
        public RegionPathList(LinkedList<RegionPath> list)
        {
            // Builds from a plain LinkedList by appending each path; there is no index and the
            // island flag stays false.
            SelfAssignOperator(list);
        }

        /// <summary>
        /// 自赋值
        /// </summary>
        /// <param name="list"></param>
        public void SelfAssignOperator(LinkedList<RegionPath> list)
        {
            // Appends to whatever is already here rather than replacing it, and uses base.AddLast,
            // so paths added here are not placed in an index even if one is on, and null entries
            // are kept.
            foreach (RegionPath path in list)
            {
                base.AddLast(path);
            }
        }

        /// <summary>
        /// 赋值
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public RegionPathList AssiginOperator(LinkedList<RegionPath> list)
        {
            // Appends list's paths after the current ones and returns this for chaining.
            SelfAssignOperator(list);

            return this;
        }

        /// <summary>
        /// 自动复制
        /// </summary>
        /// <param name="list"></param>
        public void SelfCopyOperator(RegionPathList list)
        {
            // Assigning a list to itself changes nothing; otherwise contents are replaced and
            // m_bIsIsland copied.
            if (!ReferenceEquals(this, list!))
            {
                base.Clear();

                foreach (RegionPath path in list!)
                {
                    base.AddLast(path!);
                }

                m_bIsIsland = list!.m_bIsIsland;

                if (m_pIndex != null)
                {
                    m_pIndex = null!;
                }

                if (list.m_pIndex != null)
                {
                    // The index is moved, not shared: this list takes list.m_pIndex and list is
                    // left without one, so only one list holds the index after the copy.
                    m_pIndex = list.m_pIndex;
                    list.m_pIndex = null!;
                }
            }
        }

        /// <summary>
        /// 复制路径列表
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public RegionPathList CopyOperator(RegionPathList list)
        {
            SelfCopyOperator(list);
            return this;
        }

        /// <summary>
        /// 创建闭合路径
        /// </summary>
        public void createClosedPaths(ref RegionPathList closePathList, CommonTol? tol = null)
        {
            // Consumes this list: each popped path goes to closePathList when it is or becomes
            // closed; an open chain that finds no continuation returns here at the end. Trace with
            // A (0,0)-(1,0), B (1,0)-(1,1), C (0,0)-(1,1): A's loose end (1,0) matches B's start,
            // so B is appended and the end moves to (1,1); that matches C's end, so C is reversed
            // and appended, and the chain goes to closePathList once isClosed reports true.
            RegionPathList islands = new();
            RegionPoint2D startPoint = new();
            RegionPoint2D endPoint = new();
            RegionPoint2D endPoint2 = new();
            RegionPath newTopPath = null!;
            bool bShareStartPoint = false;

            while (size() != 0)
            {
                newTopPath = First!.Value!;

                // Removing the head first keeps the private findPath, which scans this list, from
                // matching the chain against itself.
                pop_front();

                if (newTopPath.isClosed())
                {
                    closePathList.push_back(newTopPath);
                    continue;
                }

                newTopPath.getEndPoints(ref startPoint, ref endPoint);
                // endPoint2 tracks the chain's loose end; findPath moves it by ref to the far end
                // of each matched path, and the chain's start point is never searched from.
                endPoint2 = endPoint;

                while (size() != 0)
                {
                    // findPath overwrites this flag on a match: true means the matched path starts
                    // at the loose end and keeps its direction, false means it ends there and is
                    // reversed.
                    bShareStartPoint = true;

                    var newPathPos = findPath(ref endPoint2, ref bShareStartPoint, tol);

                    if (newPathPos == null)
                    {
                        // With no continuation the open chain is parked in islands and the outer
                        // loop takes the next head.
                        islands.push_back(newTopPath);
                        break;
                    }

                    var newPath = newPathPos.Value;

                    // Erased before reversing and appending so it cannot be matched again and also
                    // leaves the index.
                    erase(newPathPos);

                    if (!bShareStartPoint)
                    {
                        newPath.reverseDirection();
                    }

                    newTopPath.append(newPath);

                    if (newTopPath.isClosed())
                    {
                        closePathList.push_back(newTopPath);
                        break;
                    }
                }

                // The list ran out while chaining without closing, so the chain is parked; after a
                // no-match break the list is still non-empty, so no chain is parked twice.
                if (size() == 0 && !newTopPath.isClosed())
                {
                    islands.push_back(newTopPath);
                }
            }

            // append(RegionPathList) adds through push_back, so the leftovers are placed in the
            // index when it is on.
            append(islands);
        }

        /// <summary>
        /// 查找匹配限定矩形的Path 的第一个路径
        /// 如果没有找到路径，则返回NULL
        /// </summary>
        /// <param name="bbox"></param>
        /// <param name="tol"></param>
        /// <returns></returns>
        public RegionPath findPath(RegionExtents bbox, CommonTol? tol = null)
        {
            RegionPath findPath = null!;

            // With the index on, only paths whose min corner lies in bbox are candidates, and a
            // null tol falls back to the index's tolerance before the global one.
            if (m_pIndex != null)
            {
                findPath = m_pIndex.findPath(bbox, tol)!;
            }
            else
            {
                for (var node = First; node != null; node = node.Next)
                {
                    // Without the index, a null tol falls back to the global tolerance.
                    // This branch uses equalPoint, while the index path uses equalReal.
                    if (bbox.isEqualTo(node.Value.extents(), (tol ?? CommonTol.GlobalTol()).equalPoint()))
                    {
                        findPath = node.Value;
                        break;
                    }
                }
            }

            return findPath;
        }

        /// <summary>
        /// 查找一个给定标示符的路径
        /// 如果没有找到路径，则返回NULL
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public RegionPath getPath(int id)
        {
            // Scans by identity() even when the index is on, since the index is keyed by extents;
            // returns the first match or null.
            RegionPath foundPath = null!;

            for (var node = First; node != null; node = node.Next)
            {
                RegionPath pPath = node.Value;

                if (pPath.identity() == id)
                {
                    foundPath = pPath;
                    break;
                }
            }

            return foundPath;
        }

        /// <summary>
        /// 根据查找限定的矩形范围，返回与此匹配的所有路径
        /// paths参数中传入的路径将被清除
        /// </summary>
        /// <param name="ext"></param>
        /// <param name="paths"></param>
        /// <param name="tol"></param>
        /// <returns></returns>
        public int select(RegionExtents ext, ref RegionPathList paths, CommonTol? tol = null)
        {
            // paths.clear() also drops any index paths had. With an index tol is unused and
            // candidates come from the quadtree by key point; without one each path not disjoint
            // from ext under tol.equalPoint() is taken, so tol must be non-null in that case.
            paths.clear();

            if (m_pIndex != null)
            {
                m_pIndex.select(ext, ref paths);
            }
            else
            {
                for (var node = First; node != null; node = node.Next)
                {
                    if (!ext!.isDisjoint(node.Value.extents(), tol!.equalPoint()))
                    {
                        paths.push_back(node.Value);
                    }
                }
            }
            return paths.size();
        }

        /// <summary>
        /// 查找给定点距离最近的路径，并返回查找到的点  
        /// </summary>
        /// <param name="point"></param>
        /// <param name="searchRangeRadius"></param>
        /// <param name="closestPoint"></param>
        public RegionPath findNearestPath(RegionPoint2D point, double searchRangeRadius, ref RegionPoint2D closestPoint)
        {
            // NOTE: searchRangeRadius is used extensively. Must not change value inside this method.

            RegionExtents pSearchRange = new(new(point.x - searchRangeRadius, point.y - searchRangeRadius), new(point.x + searchRangeRadius, point.y + searchRangeRadius));

            // The search square spans searchRangeRadius on each side of point, e.g. radius 0.5 at
            // (3,3) gives (2.5,2.5)-(3.5,3.5); if it misses the list's overall extents no path can
            // qualify.
            if (pSearchRange.isDisjoint(extents(), 0))
            {
                return null!;
            }

            RegionPath pFoundPath = null!;
            RegionPathList mlist = new();
            // list points at mlist when the index supplies candidates, or at this list for a full
            // scan; select clears mlist before filling it.
            RegionPathList list = mlist;

            if (m_pIndex != null)
            {
                m_pIndex.select(pSearchRange, ref mlist);
            }
            else
            {
                list = this;
            }

            RegionVector2D foundPathTangent = new();
            double currDistance = 0;
            // The best distance starts at twice the radius, so a path whose closest point lies up
            // to that far away can win; with radius 1 a path 1.8 away qualifies.
            double foundPathDistance = 2 * searchRangeRadius;

            for (var node = list.First; node != null; node = node.Next)
            {
                RegionPath pTryPath = node.Value!;

                // Marked paths and paths whose extents diagonal is under the radius are skipped,
                // and without the index a path must also touch the search square; for radius 0.5 a
                // path with diagonal 0.3 is ignored.
                if (pTryPath != null && (m_pIndex != null || !pSearchRange.isDisjoint(pTryPath.extents(), 0d)) && (!pTryPath.isMarked() && !(pTryPath.extents().diagonalLength() < searchRangeRadius)))
                {
                    RegionVector2D pathTangent = new();

                    var path_closest_point = pTryPath.closestPointTo(point, ref currDistance, ref pathTangent);

                    // Check if this is the closest path from the start vertex..
                    if (currDistance > 0 && currDistance < foundPathDistance)
                    {
                        // A zero distance is excluded, so a path passing exactly through point is
                        // never returned; on a tie the earlier path stays.
                        pFoundPath = pTryPath;
                        foundPathTangent = pathTangent;
                        closestPoint = path_closest_point;
                        foundPathDistance = currDistance;
                    }
                }
            }

            // The side test needs a found path with a partner and a non-zero tangent: when the
            // tangent is parallel to the vector from the closest point to point and the
            // perpendicular's dot product with it is negative, the partner is returned instead.
            if (pFoundPath != null && pFoundPath.partner() != null && !foundPathTangent.isZeroLength(null))
            {
                // We need to check that the vertex lies on the correct side of the found path...
                RegionVector2D foundPathNormal = foundPathTangent.perpVector();
                RegionVector2D vertex_path_vector = point - closestPoint;

                if (foundPathTangent.isParallelTo(vertex_path_vector))
                {
                    if (foundPathNormal.dotProduct(vertex_path_vector) < 0)
                    {
                        pFoundPath = pFoundPath.partner();
                    }
                }
            }

            return pFoundPath;
        }

        /// <summary>
        /// 查找给定顶点的最近的路径，返回查找到的点
        /// </summary>
        /// <param name="pVertex"></param>
        /// <param name="searchRangeRadius"></param>
        /// <param name="closestPoint"></param>
        /// <returns></returns>
        public RegionPath findNearestPath(RegionVertex? pVertex, double searchRangeRadius, ref RegionPoint2D closestPoint)
        {
            // NOTE: searchRangeRadius is used extensively. Must not change value inside this method.

            if (pVertex == null) { return null!; }

            // Same square search as the point overload, but without the quick reject against the
            // list's extents, and the best distance starts at exactly the radius, so only
            // candidates strictly closer than the radius win.
            RegionPoint2D pVertexPoint = pVertex.point();
            RegionExtents pSearchRange = new(new(pVertexPoint.x - searchRangeRadius, pVertexPoint.y - searchRangeRadius), new(pVertexPoint.x + searchRangeRadius, pVertexPoint.y + searchRangeRadius));

            RegionPath pFoundPath = null!;
            RegionPathList mlist = new();
            RegionPathList list = mlist;

            if (m_pIndex != null)
            {
                m_pIndex.select(pSearchRange, ref mlist);
            }
            else
            {
                list = this;
            }

            RegionVector2D foundPathTangent = new();
            double currDistance = 0;
            double foundPathDistance = searchRangeRadius;

            for (var node = list.First; node != null; node = node.Next)
            {
                RegionPath pTryPath = node.Value!;

                if (pTryPath != null && (m_pIndex != null || !pSearchRange.isDisjoint(pTryPath.extents(), 0d)) && (!pTryPath.isMarked() && !(pTryPath.extents().diagonalLength() < searchRangeRadius)))
                {
                    // For the vertex's first path, or a path whose partner is that path, distance
                    // is measured from pVertex to the path's other end vertex; if that end is not
                    // closer than the best, findClosestInnerPointOnPath looks from that end's
                    // point for an inner point within the current best.
                    if (ReferenceEquals(pTryPath, pVertex.firstPath()) || ReferenceEquals(pTryPath.partner(), pVertex.firstPath()))
                    {
                        // Picks the end of pTryPath that is not pVertex; when pVertex is neither
                        // end, the start vertex is used.
                        RegionVertex pTestVertex = (((ReferenceEquals(pTryPath.startVertex(), pVertex)) ? pTryPath.endVertex() : pTryPath.startVertex()))!;

                        if (pTestVertex != null)
                        {
                            currDistance = pTestVertex.point().distanceTo(pVertex!.point())!;

                            if (currDistance < foundPathDistance)
                            {
                                // The tangent is not updated in this branch, so the side test
                                // below works only with a tangent from the general branch.
                                pFoundPath = pTryPath;
                                closestPoint = pTestVertex.point();
                                foundPathDistance = currDistance;
                            }
                            else
                            {
                                if (pTryPath.findClosestInnerPointOnPath(pTestVertex.point(), foundPathDistance, ref closestPoint, ref currDistance))
                                {
                                    pFoundPath = pTryPath;
                                    foundPathDistance = currDistance;
                                   
                                }
                            }
                        }
                    }
                    else
                    {
                        RegionVector2D pathTangent = new();

                        // Any other path is measured with closestPointTo, but a path that starts
                        // or ends at pVertex is skipped so paths already attached at the vertex do
                        // not count.
                        RegionPoint2D path_closest_point = pTryPath.closestPointTo(pVertexPoint, ref currDistance, ref pathTangent);

                        if (!ReferenceEquals(pTryPath.startVertex(), pVertex) && !ReferenceEquals(pTryPath.endVertex(), pVertex))
                        {
                            // Check if this is the closest path from the start vertex..
                            if (currDistance > 0 && currDistance < foundPathDistance)
                            {
                                pFoundPath = pTryPath;
                                foundPathTangent = pathTangent;
                                closestPoint = path_closest_point;
                                foundPathDistance = currDistance;
                            } 
                        }
                    }
                }
            }

            if (pFoundPath != null && pFoundPath.partner() != null && !foundPathTangent.isZeroLength(null))
            {
                // We need to check that the vertex lies on the correct side of the found path...
                RegionVector2D foundPathNormal = foundPathTangent.perpVector();
                RegionVector2D vertex_path_vector = pVertexPoint - closestPoint;

                if (foundPathTangent.isParallelTo(vertex_path_vector))
                {
                    if (foundPathNormal.dotProduct(vertex_path_vector) < 0)
                    {
                        pFoundPath = pFoundPath.partner();
                    }
                }
            }

            return pFoundPath;
        }

        /// <summary>
        /// 此方法用于在查找给定顶点的最近路径时查询给定的路径（pPath1 和 pPath2）
        /// </summary>
        /// <param name="pVertex"></param>
        /// <param name="pPath1"></param>
        /// <param name="pPath2"></param>
        /// <param name="searchRangeRadius"></param>
        /// <param name="closestPoint"></param>
        public RegionPath findNearestPathNotOnVertex(RegionVertex? pVertex, RegionPath? pPath1, RegionPath? pPath2, double searchRangeRadius, ref RegionPoint2D closestPoint)
        {
            // pVertex must join the two given paths, with pPath1 ending at it and pPath2 starting
            // from it; otherwise null is returned at once.
            if ((pVertex == null) ||
                (pPath1 == null) ||
                (!ReferenceEquals(pPath1.endVertex(), pVertex)) ||
                (pPath2 == null) ||
                (!ReferenceEquals(pPath2.startVertex(), pVertex)))
            {
                return null!;
            }

            RegionPoint2D pVertexPoint = pVertex.point();
            RegionExtents pSearchRange = new(new(pVertexPoint.x - searchRangeRadius, pVertexPoint.y - searchRangeRadius), new(pVertexPoint.x + searchRangeRadius, pVertexPoint.y + searchRangeRadius));

            RegionPath pFoundPath = null!;
            RegionPathList mlist = new();
            RegionPathList list = mlist;

            if (m_pIndex != null)
            {
                m_pIndex.select(pSearchRange, ref mlist);
            }
            else
            {
                list = this;
            }

            RegionVector2D pFoundPathTangent = new();
            double pCurrDistance = 0, pFoundPathDistance = searchRangeRadius;

            for (var node = list.First; node != null; node = node.Next)
            {
                RegionPath pTryPath = node!.Value!;

                // Candidates exclude any path with pVertex as an end, marked paths and paths whose
                // diagonal is under the radius; without the index they must also touch the search
                // square.
                if (pTryPath != null && (!ReferenceEquals(pVertex, pTryPath.startVertex()) && !ReferenceEquals(pVertex, pTryPath.endVertex())) && ((m_pIndex != null || !pSearchRange.isDisjoint(pTryPath.extents(), 0d)) && !pTryPath.isMarked() && !(pTryPath.extents().diagonalLength() < searchRangeRadius)))
                {
                    RegionVector2D pathTangent = new();

                    RegionPoint2D path_closest_point = pTryPath.closestPointTo(pVertexPoint, ref pCurrDistance, ref pathTangent);

                    // Check if this is the closest path from the start vertex..
                    if (pCurrDistance > 0 && pCurrDistance < pFoundPathDistance && !pTryPath.isOnVertex(path_closest_point, null))
                    {
                        // The closest point must also be off the candidate's own vertices, and the
                        // direction from pVertex to it must lie, as judged by isBetween, between
                        // pPath2's start derivative and the reversed end derivative of pPath1, the
                        // two directions leaving the vertex along pPath2 and back along pPath1.
                        RegionVector2D pPath1End = new();
                        RegionVector2D pPath2Start = new();

                        // Check if closestPoint lies between the 2 path derivitives...
                        RegionVector2D dir = path_closest_point - pVertex.point();

                        pPath1.getEndDerivatives(ref pPath1End);

                        pPath2.getStartDerivatives(ref pPath2Start);

                        if (dir!.isBetween(pPath2Start, -pPath1End))
                        {
                            pFoundPathTangent = pathTangent;
                            pFoundPathDistance = pCurrDistance;
                            closestPoint = path_closest_point;
                            pFoundPath = pTryPath;
                        }
                    }
                }
            }

            // The same partner side test as the other nearest-path searches, using the tangent of
            // the accepted candidate.
            if (pFoundPath != null && pFoundPath.partner() != null && !pFoundPathTangent.isZeroLength(null))
            {
                // We need to check that the vertex lies on the correct side of the found path...
                RegionVector2D foundPathNormal = pFoundPathTangent.perpVector();
                RegionVector2D vertex_path_vector = pVertexPoint - closestPoint;

                if (pFoundPathTangent.isParallelTo(vertex_path_vector))
                {
                    if (foundPathNormal.dotProduct(vertex_path_vector) < 0)
                    {
                        pFoundPath = pFoundPath.partner();
                    }
                }
            }

            return pFoundPath;
        }

        /// <summary>
        /// 查询路径一致的路径，返回路径列表
        /// paths参数中传入的路径将被清除
        /// </summary>
        /// <param name="pPath"></param>
        /// <param name="paths"></param>
        /// <param name="tol"></param>
        /// <returns></returns>
        public bool findOverlapPaths(RegionPath pPath, ref LinkedList<RegionPath> paths, CommonTol? tol = null)
        {
            // paths is cleared first, so a null pPath or no match leaves it empty.
            paths.Clear();

            if (pPath == null)
            {
                return false;
            }

            if (m_pIndex != null)
            {
                // With the index, tol is ignored in favour of the index's tolerance, only paths
                // sharing pPath's key node are checked, and pPath's partner is not excluded; the
                // scan below checks all paths and skips both pPath and its partner.
                return m_pIndex.findOverlapPaths(pPath, ref paths);
            }
            else
            {
                if (size() == 0) { return false; }

                RegionPath pItem = null!;

                for (var node = First; node != null; node = node.Next)
                {
                    pItem = node.Value!;

                    // The scan calls pItem.isFullOverlapWith(pPath), with the receiver and
                    // argument in the opposite roles to the index version.
                    if ((!ReferenceEquals(pItem, pPath)) && pItem != null && !ReferenceEquals(pItem!.partner(), pPath) && pItem!.isFullOverlapWith(pPath, tol))
                    {
                        paths.AddLast(pItem);
                    }
                }

                return paths.Count() > 0;
            }
        }


        /// <summary>
        /// 从此路径列表中删除给定路径列表中的所有路径，仅移除路径id一致的路径
        /// </summary>
        /// <param name="path"></param>
        public void subtract(LinkedList<RegionPath> path)
        {
            RegionPath pPath;

            // Each listed path goes through remove, which drops every entry equal to it; null
            // entries are skipped, and paths not in this list change nothing.
            for (var node = path.First; node != null; node = node.Next)
            {
                pPath = node.Value!;
                if (pPath != null)
                {
                    remove(pPath);
                }
            }
        }

        /// <summary>
        /// 与路径列表合并
        /// 注：此方法不会检查重复路径
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public RegionPathList append(RegionPathList list)
        {
            // No duplicate check is made; appending a list to itself throws
            // InvalidOperationException because push_back changes the collection being enumerated.
            foreach (RegionPath pPath in list)
            {
                push_back(pPath);
            }

            return this;
        }

        /// <summary>
        /// 使用给定的估计容量打开一个绑定给定范围的索引
        /// </summary>
        /// <param name="range"></param>
        /// <param name="estimatedCapacity"></param>
        /// <param name="tol"></param>
        public void turnOnIndex(RegionExtents range, int estimatedCapacity, CommonTol? tol = null)
        {
            // Does nothing while an index exists, so a new range or capacity needs turnOffIndex or
            // Clear first.
            if (m_pIndex == null)
            {
                RegionExtents ext = range;
                int cap = estimatedCapacity;

                if (Count != 0)
                {
                    ext.unitedWith(extents());

                    // Capacity is raised to at least the current count: asking for 10 with 60
                    // paths gives 60, whose quarter 15 sets depth (2, 3).
                    if (cap < Count)
                    {
                        cap = Count;
                    }
                }

                m_pIndex = new RegionPathIndex(ext, cap, tol!);

                if (m_pIndex != null)
                {
                    if (Count != 0)
                    {
                        // Existing paths are inserted in list order; a repeated reference ends up
                        // stored once in its node.
                        for (var node = First; node != null; node = node.Next)
                        {
                            m_pIndex.insert(node.Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 将此列表中的路径分成两个单独的列表 -- 开放路径和封闭路径
        /// </summary>
        public void separate(ref RegionPathList closedPathList, ref RegionPathList openPathList)
        {
            // Copies rather than moves: this list is unchanged, and each path is added to one
            // target through push_back, so a target's index, if on, is updated too.
            for (var node = First; node != null; node = node.Next)
            {
                RegionPath pPath = node.Value!;

                if (pPath.isClosed())
                {
                    closedPathList.push_back(pPath);
                }
                else
                {
                    openPathList.push_back(pPath);
                }
            }
        }

        /// <summary>
        /// 关闭索引
        /// </summary>
        public void turnOffIndex()
        {
            if (m_pIndex != null)
            {
                // Only drops the reference; the list keeps its paths and later lookups scan it.
                m_pIndex = null!;
            }
        }

        /// <summary>
        /// 检索是否是否存在与此PathList 中给定的路径重叠
        /// </summary>
        /// <param name="pPath"></param>
        /// <param name="tol"></param>
        public bool hasOverlapPath(RegionPath pPath, CommonTol? tol = null)
        {
            // The index branch ignores tol and needs a non-null pPath; the scan skips pPath and
            // its partner, returns on the first full overlap, and gives false for an empty list.
            if (m_pIndex != null)
            {
                return m_pIndex.hasOverlapPath(pPath);
            }
            else
            {
                if (size() != 0)
                {
                    RegionPath pItem = null!;
                    for (var node = First; node != null; node = node.Next)
                    {
                        pItem = node.Value!;

                        if ((!ReferenceEquals(pItem, pPath)) && pItem != null && !ReferenceEquals(pItem!.partner(), pPath) && pItem!.isFullOverlapWith(pPath, tol))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 检查路径列表是否是否已转向索引
        /// 如果索引已转向，则返回true ， 否则返回false
        /// </summary>
        public bool isIndexed()
        {
            return m_pIndex != null ? true : false;
        }

        /// <summary>
        /// 设置路径列表是否为岛屿
        /// </summary>
        /// <param name="isIsland"></param>
        public void setIsIsland(bool isIsland)
        {
            m_bIsIsland = isIsland;
        }

        /// <summary>
        /// 路径列表类型检测是否为岛屿
        /// 对于所有其他路径列表，请执行假
        /// </summary>
        public virtual bool isIsland()
        {
            // The flag changes only through setIsIsland or a copy by SelfCopyOperator.
            return m_bIsIsland;
        }

        /// <summary>
        /// 此方法返回路径列表边界矩形
        /// </summary>
        public virtual RegionExtents extents()
        {
            // An empty list returns a new default RegionExtents; otherwise the first path's
            // extents seed the result and each later non-null path's extents are united into it.
            RegionExtents compositeExtents = new();

            for (var node = First; node != null; node = node.Next)
            {
                if (node.Value != null)
                {
                    if (ReferenceEquals(node, First))
                    {
                        compositeExtents = node.Value.extents();
                    }
                    else
                    {
                        compositeExtents.unitedWith(node.Value.extents());
                    }
                }
            }

            return compositeExtents;
        }

        /// <summary>
        /// 类型判定
        /// </summary>
        /// <returns></returns>
        public virtual RegionObject.ClassType type()
        {
            return RegionObject.ClassType.kPathList;
        }

        /// <summary>
        /// 获取顶点的范围，包括开放路径上的顶点
        /// </summary>
        /// <returns></returns>
        public RegionExtents getVertexExtents()
        {
            RegionExtents bbox = new();

            // Find outer most polygon extents
            if (size() != 0)
            {
                // Only bounded ends contribute: an end's vertex point when it has one, else the
                // first or last segment's geometry evaluated at that segment's start or end
                // parameter; interior points do not widen the box.
                RegionPath pPath = null!;

                for (var node = First; node != null; node = node.Next)
                {
                    pPath = node.Value!;
                    if (pPath != null)
                    {
                        RegionPoint2D pstart_point;

                        if (pPath.isBoundedAtStart())
                        {
                            RegionVertex pStartVertex = pPath.startVertex()!;
                            if (pStartVertex != null)
                            {
                                pstart_point = pStartVertex.point();
                            }
                            else
                            {
                                RegionSegment pInterval = pPath.First();
                                pstart_point = (pInterval.geometry().evalPoint(pInterval.start()))!;
                            }

                            bbox!.extend(pstart_point!);
                        }

                        if (pPath.isBoundedAtEnd())
                        {
                            RegionVertex pEndVertex = pPath.endVertex()!;
                            if (pEndVertex != null)
                            {
                                pstart_point = pEndVertex.point();
                            }
                            else
                            {
                                RegionSegment pInterval = pPath.Last();
                                pstart_point = (pInterval.geometry().evalPoint(pInterval.end()))!;
                            }

                            bbox!.extend(pstart_point!);
                        }
                    }
                }

                // The box grows by CommonTol.ENLARGE_FACTOR times its own diagonal; an empty list
                // returns the default box without swelling.
                bbox!.swell(CommonTol.ENLARGE_FACTOR * bbox!.diagonalLength());
            }

            return bbox;
        }

        /// <summary>
        /// 计算路径列表中的路径之间的交叉点的数量
        /// </summary>
        /// <param name="paths"></param>
        public int computeIntersections(ref RegionPathList paths, CommonTol? tol = null)
        {
            int i = 0;

            // Every path here is tested against every path in paths with no extents prefilter and
            // the counts are summed, so m and n paths mean m×n calls.
            for (var node = First; node != null; node = node.Next)
            {
                RegionPath pPath = node.Value!;

                for (var newNode = paths.First; newNode != null; newNode = newNode.Next)
                {
                    RegionPath pNewPath = newNode.Value!;

                    i += (pPath.computeIntersections(pNewPath, tol));
                }
            }

            return i;
        }

        /// <summary>
        /// 计算路径列表中路径之间的交叉数
        /// </summary>
        public int computeIntersections(CommonTol? tol = null)
        {
            int intersectionCount = 0;

            if (size() == 0) { return intersectionCount; }

            // tol defaults to the global tolerance so getIntPairs and every pair test use the same
            // value.
            if (tol == null) { tol = CommonTol.GlobalTol(); }

            LinkedList<IntPair> intPairs = new();

            // getIntPairs keeps only pairs whose extents meet under tol.equalPoint(), so disjoint
            // pairs cost nothing in the loop below.
            getIntPairs(ref intPairs, tol);

            {
                IntPair p;

                for (var node = intPairs.First; node != null; node = node.Next)
                {
                    p = node.Value;

                    intersectionCount += (p.path1().computeIntersections(p.path2(), tol));
                }
            }

            return intersectionCount;
        }

        /// <summary>
        /// 计算路径中的自交（例如，绘制一个图「8」时所产生的就是自交） 
        /// </summary>
        /// <param name="tol"></param>
        public int computeSelfIntersections(CommonTol? tol = null)
        {
            int intersectionCount = 0;

            if (size() == 0)
            {
                return intersectionCount;
            }

            for (var node = First; node != null; node = node.Next)
            {
                // Sums each path's own crossings; pairs of different paths are not tested here.
                intersectionCount += node.Value.computeSelfIntersections(tol);
            }

            return intersectionCount;
        }

        /// <summary>
        /// 在此路径列表中的路径的路径的驻留点（ 平衡 ） 执行细化交点搜索
        /// </summary>
        public int refineIntersections(double tol = 0.0)
        {
            int intersectionCount = 0;

            for (var node = First; node != null; node = node.Next)
            {
                // Sums each path's refineIntersections result, with the same tol, 0.0 by default,
                // passed to each.
                intersectionCount += node.Value.refineIntersections(tol);
            }

            return intersectionCount;
        }

        /// <summary>
        /// 根据交点的样式和位置对路径进行分割
        /// </summary>
        public IRegionBuilder.ErrorCode splitAtIntersections(CommonTol? tol = null)
        {
            RegionPath pPath = null!;
            RegionPath pPath2 = null!;

            try
            {
                if (m_pIndex != null)
                {
                    // The index is dropped first, so findOverlapPaths, push_front and remove below
                    // scan the list, and it is not rebuilt afterwards.
                    m_pIndex = null!;
                }

                // Paths queued here are removed after the walk; being a set, it holds each queued
                // path once.
                SortedSet<RegionPath> replacement_paths = new();

                // New pieces are added with push_front, ahead of the walk, so the forward loop
                // never visits them and only paths present at the start are split.
                for (var node = First; node != null; node = node.Next)
                {
                    pPath = node.Value!;

                    if (pPath != null)
                    {
                        LinkedList<RegionPath> pSplitpaths = new();

                        // A path is handled only if isSplittable, split returns true and at least
                        // one piece results; the original is put at the head of the piece list so
                        // it gets the same overlap test as its pieces.
                        if (pPath.isSplittable() && pPath.split(ref pSplitpaths, tol) && pSplitpaths.Count() > 0)
                        {
                            pSplitpaths.AddFirst(pPath);

                            for (var subNode = pSplitpaths.First; subNode != null; subNode = subNode.Next)
                            {
                                pPath2 = subNode.Value!;

                                if (pPath2 != null)
                                {
                                    LinkedList<RegionPath> overlap_paths = new();

                                    // A piece that overlaps nothing goes to the front of this
                                    // list, while the original needs no re-adding. Outside
                                    // kTrimRegion, an overlapping original is queued for removal
                                    // and an overlapping new piece is dropped.
                                    if (!findOverlapPaths(pPath2, ref overlap_paths, tol))
                                    {
                                        /**
                                         * This path does not overlap with any other path so add it back into the list
                                         */
                                        if (pPath2 != pPath)
                                        {
                                            push_front(pPath2);
                                        }
                                    }
                                    else if (RegionBuilder.Object()!.operation() == RegionBuilder.Operation.kTrimRegion)
                                    {
                                        // In a trim operation, when the piece is itself a trimmer,
                                        // an overlapping original trimmer is queued for removal
                                        // and a new trimmer piece is simply not added.
                                        if (pPath2.pathClass() == RegionPath.PathClass.kTrimmer)
                                        {
                                            /**
                                             * This is the trimmer
                                             */
                                            if (pPath2 == pPath)
                                            {
                                                replacement_paths.Add(pPath);
                                            }
                                            else
                                            {
                                                pPath2 = null!;
                                            }
                                        } /**
                                                  * else it is a toolpath portion - push it back in
                                                  */
                                        else
                                        {
                                            // For a non-trimmer piece every trimmer among its
                                            // overlaps is queued, and the piece is kept only if
                                            // the queue grew; a trimmer already queued by an
                                            // earlier piece does not make it grow, so a piece
                                            // overlapping only that trimmer is dropped, or queued
                                            // if it is the original.
                                            int replacementCountBefore = replacement_paths.Count();

                                            for (var newNode = overlap_paths.First; newNode != null; newNode = newNode.Next)
                                            {
                                                var pNewPath = newNode.Value;

                                                if (pNewPath.pathClass() == RegionPath.PathClass.kTrimmer)
                                                {
                                                    replacement_paths.Add(pNewPath);
                                                }
                                            }

                                            if (replacementCountBefore < replacement_paths.Count())
                                            {
                                                /**
                                                 * A trimmer overlaps this path
                                                 */
                                                if (pPath2 != pPath)
                                                {
                                                    push_front(pPath2);
                                                }
                                            }
                                            else
                                            {
                                                /**
                                                 * No trimmer overlap..
                                                 */
                                                if (pPath2 == pPath)
                                                {
                                                    /**
                                                     * Need to make sure the original path is not
                                                     * placed back in the list later..
                                                     */
                                                    replacement_paths.Add(pPath);
                                                }
                                                else
                                                {
                                                    pPath2 = null!;
                                                }
                                            }
                                        }
                                    }
                                    else /** Region-op != kTrimRegion **/
                                    {
                                        /**
                                         * The original path overlaps another path that should be
                                         * replaced by this new set of paths - mark the original path 
                                         * to be deleted
                                         */
                                        if (pPath2 == pPath)
                                        {
                                            /**
                                             * Need to make sure the original path is not
                                             * placed back in the list later..
                                             */
                                            replacement_paths.Add(pPath);
                                        }
                                        else
                                        {
                                            /**
                                             * Remove this path from the set as it will be
                                             * deleted later..
                                             */
                                            pPath2 = null!;
                                        }
                                    } /**
                                              * Ok we have found at least one overlap with this path
                                              * so we will use those paths and mark the original for deletion
                                              */
                                }
                            }

                            pSplitpaths.Clear();
                        }
                    }
                }

                // Removal waits until the walk ends so the loop's node links stay valid; remove
                // also erases repeated entries. An original that was split but queued by no case
                // stays in the list beside its pieces.
                foreach (RegionPath item in replacement_paths)
                {
                    remove(item);
                }

                return IRegionBuilder.ErrorCode.eOk;
            }
            catch
            {
                // Any exception becomes eUnknownError; pieces pushed before the failure stay, and
                // queued removals are not done.
                return IRegionBuilder.ErrorCode.eUnknownError;
            }
        }

        /// <summary>
        /// 通过多线索点的坐标值进行拆分路径
        /// </summary>
        /// <param name="points"></param>
        /// <param name="tol"></param>
        public IRegionBuilder.ErrorCode splitAtPoints(CommonArray<RegionPoint2D> points, CommonTol? tol = null)
        {
            RegionPath pPath = null!;
            RegionPath pPath2 = null!;

            try
            {
                if (m_pIndex != null)
                {
                    // As in splitAtIntersections, the index is dropped and not rebuilt.
                    m_pIndex = null!;
                }

                SortedSet<RegionPath> replacement_paths = new();

                for (var node = First; node != null; node = node.Next)
                {
                    pPath = node.Value!;

                    if (pPath != null)
                    {
                        LinkedList<RegionPath> pSplitPaths = new();

                        // Unlike splitAtIntersections, the original is not put among the pieces;
                        // it is queued only if it is a trimmer overlapped by a non-trimmer piece.
                        if (pPath.split(points, ref pSplitPaths, tol) && pSplitPaths.Count() > 0)
                        {
                            for (var subNode = pSplitPaths.First; subNode != null; subNode = subNode.Next)
                            {
                                pPath2 = subNode.Value!;

                                if (pPath2 != null)
                                {
                                    LinkedList<RegionPath> overlap_paths = new();

                                    if (!findOverlapPaths(pPath2, ref overlap_paths, tol))
                                    {
                                        /**
                                         * This path does not overlap with any other path so add it back into the list
                                         */
                                        push_front(pPath2);
                                    }
                                    else if (RegionBuilder.Object()!.operation() == RegionBuilder.Operation.kTrimRegion)
                                    {
                                        // In a trim operation a trimmer piece is dropped, and a
                                        // non-trimmer piece is kept only if it newly queues a
                                        // trimmer; outside kTrimRegion every overlapping piece is
                                        // dropped.
                                        if (pPath2.pathClass() == RegionPath.PathClass.kTrimmer)
                                        {
                                            /**
                                             * don't push new trimmers back in - will delete this instead.
                                             */
                                            pPath2 = null!;
                                        } /**
                                                  * else it is a toolpath portion - push it back in if it overlaps a trimmer
                                                  */
                                        else
                                        {
                                            int replacementCountBefore = replacement_paths.Count();

                                            for (var newNode = overlap_paths.First; newNode != null; newNode = newNode.Next)
                                            {
                                                var pNewPath = newNode.Value;

                                                if (pNewPath.pathClass() == RegionPath.PathClass.kTrimmer)
                                                {
                                                    replacement_paths.Add(pNewPath);
                                                }
                                            }

                                            if (replacementCountBefore < replacement_paths.Count())
                                            {
                                                /**
                                                 * A trimmer overlaps this path
                                                 */
                                                push_front(pPath2);
                                            }
                                            else
                                            {
                                                /**
                                                 * No trimmer overlap..
                                                 */
                                                pPath2 = null!;
                                            }
                                        }
                                    }
                                    else /** Region-op != kTrimRegion **/
                                    {
                                        /**
                                         * The split of the original path is in the middle of another 
                                         * path that should be replaced by this new set of paths - get rid of new path(Cuts
                                         */
                                        pPath2 = null!;
                                    } /**
                                              * Ok we have found at least one overlap with this path
                                              * so we will use those paths and mark the original for deletion
                                              */
                                }
                            }

                            pSplitPaths.Clear();
                        }
                    }
                }

                foreach (RegionPath item in replacement_paths)
                {
                    remove(item);
                }

                return IRegionBuilder.ErrorCode.eOk;
            }
            catch
            {
                // Any exception becomes eUnknownError; pieces pushed before the failure stay, and
                // queued removals are not done.
                return IRegionBuilder.ErrorCode.eUnknownError;
            }
        }

        /// <summary>
        /// 从列表中删除任何公开 的开放的路径的清空
        /// </summary>
        public void deleteOpenPaths()
        {
            if (Count > 0)
            {
                RegionPath pPath;
                LinkedListNode<RegionPath>? node;

                for (node = First; node != null;)
                {
                    // Each open path is erased from the list and index before its start vertex
                    // releases it; erase returns the next node, so the loop carries on from there.
                    pPath = node.Value!;
                    if (!pPath!.isClosed())
                    {
                        node = erase(node!);
                        var pStartVertex = pPath!.startVertex();
                        if (pStartVertex != null)
                        {
                            pStartVertex!.releasePath(pPath!);
                        }

                        continue;
                    }

                    node = node.Next;
                }
            }
        }

        /// <summary>
        /// 从 PathList 中单独删除 Path 
        /// </summary>
        public void deleteAllPaths(RegionPath pExcludedPath = null!)
        {
            if (m_pOwner != null)
            {
                // The owner's setRemovePathFromLists is switched off while the vertices release
                // their paths and switched back on only after clear has emptied the list.
                m_pOwner.setRemovePathFromLists(false);
            }

            for (var node = First; node != null; node = node.Next)
            {
                RegionPath pPath = node.Value!;
                if (pPath == null)
                {
                    // A null entry records eNullPath on the builder, and the loop goes on with the
                    // next entry.
                    RegionBuilder.Object()!.setErrorCode(IRegionBuilder.ErrorCode.eNullPath);
                }
                else if (pPath != pExcludedPath)
                {
                    // pExcludedPath is not released by its vertex but is still removed from this
                    // list by clear.
                    RegionVertex? pStartVertex = pPath.startVertex(); 
                    if (pStartVertex != null)
                    {
                        pStartVertex!.releasePath(pPath!);
                    }
                }
            }

            clear();

            if (m_pOwner != null)
            {
                m_pOwner.setRemovePathFromLists(true);
            }
        }

        /// <summary>
        /// 使所有路径失效
        /// </summary>
        public void invalidateExtents()
        {
            for (var node = First; node != null; node = node.Next)
            {
                // Every path's extents are invalidated; an index, if on, keeps the nodes keyed by
                // the old min corners.
                node.Value!.invalidateExtents();
            }
        }

        /// <summary>
        /// 用 Patch 标记连接到此 PathList 中的所有开放 的路径
        /// 然后可以通过遍历列表 并检查标记的路径来识别开放 的路径
        /// </summary>
        public void setMark(bool bMarkAll)
        {
            for (var node = First; node != null; node = node.Next)
            {
                // Every path gets the same flag; the nearest-path searches skip paths whose
                // isMarked is true.
                node!.Value!.markIt(bMarkAll);
            }
        }

        /// <summary>
        /// 路径列表是否包含
        /// </summary>
        /// <param name="pPath"></param>
        /// <param name="tol"></param>
        /// <returns></returns>
        public bool contains(RegionPath? pPath, CommonTol? tol = null)
        {
            if (pPath == null || size() == 0)
            {
                return false;
            }

            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            // Quick reject: pPath's extents must fit inside the list's extents within
            // tol.equalReal(). Candidates then come from the index's same-key overlaps, which
            // exclude pPath itself, or from the whole list, and each is confirmed with
            // isFullOverlapWith under tol.
            if (extents().contains(pPath.extents(), tol.equalReal()))
            {
                LinkedList<RegionPath> paths = new();

                if (m_pIndex != null)
                {
                    m_pIndex.findOverlapPaths(pPath, ref paths);
                }
                else
                {
                    // paths aliases this list here; the loop below only reads it.
                    paths = this;
                }

                for (var node = paths.First; node != null; node = node.Next)
                {
                    if (node.Value.isFullOverlapWith(pPath, tol))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 路径列表的拥有实例
        /// </summary>
        /// <returns></returns>
        public RegionBuilder owner()
        {
            return m_pOwner;
        }


        /// <summary>
        /// 在路径查找的辅助函数
        /// </summary>
        /// <param name="point"></param>
        /// <param name="bShareStartPoint"></param>
        /// <param name="tol"></param>
        private LinkedListNode<RegionPath>? findPath(ref RegionPoint2D point, ref bool bShareStartPoint, CommonTol? tol = null)
        {
            RegionPoint2D startPoint = new(), endPoint = new();

            // Scans in list order and checks a path's start before its end, so a path whose start
            // and end both equal point counts as starting there; point is moved to the matched
            // path's other end, and tol is passed to isEqualTo as given, null included.
            for (var node = First; node != null; node = node.Next)
            {
                RegionPath pPath = node.Value!;

                if (pPath != null)
                {
                    pPath.getEndPoints(ref startPoint, ref endPoint);

                    if (point.isEqualTo(startPoint, tol))
                    {
                        bShareStartPoint = true;
                        point = endPoint;

                        return node;
                    }
                    else if (point.isEqualTo(endPoint, tol))
                    {
                        bShareStartPoint = false;
                        point = startPoint;

                        return node;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// 函数返回路径对列表，类似坐标对快速筛选结果
        /// </summary>
        /// <param name="intPairs"></param>
        /// <param name="tol"></param>
        private int getIntPairs(ref LinkedList<IntPair> intPairs, CommonTol tol)
        {
            intPairs.Clear();

            RegionPath pPath1 = null!;
            RegionPath pPath2 = null!;

            // The inner loop starts at the outer node and skips the same reference, so each
            // unordered pair is visited once: for A, B and C whose extents all meet the pairs are
            // (A,B), (A,C) and (B,C), and a path listed twice is never paired with itself.
            for (var node = First; node != null; node = node.Next)
            {
                pPath1 = node!.Value!;

                for (var newNode = node; newNode != null; newNode = newNode.Next)
                {
                    pPath2 = newNode!.Value!;

                    if (!ReferenceEquals(pPath1, pPath2) && !pPath1!.extents().isDisjoint(pPath2!.extents(), tol.equalPoint()))
                    {
                        intPairs.AddLast(new IntPair(pPath1, pPath2));
                    }
                }
            }

            return intPairs.Count();
        }
    }

}
