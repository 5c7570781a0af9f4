/*
 * Indexes items in a region quadtree so they can be found by point, by rectangle or by nearest
 * distance. The outer tree owns the root node, the spatial range, the depth limits and the
 * tolerance. It builds the root over the range on the first insertion and forwards every query to
 * it. Each node reads the depth limits and tolerance back from its owning tree at call time, so
 * setDepth and setTolerance affect later calls but never rebuild nodes already built. Insertion
 * pushes an item into every child cell its extents overlap, splitting full leaves. Removal prunes
 * nodes that become empty back toward the root.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Hatch
{
    #region RegionQuadTree 四叉树工具类
    /// <summary>
    /// 四叉树工具类
    /// </summary>
    internal class RegionQuadtreeImpl : RegionQuadTree
    {
        #region 私有属性
        /// <summary>
        /// Leaf capacity: a leaf deeper than the minimum depth keeps up to this many items, and the
        /// next insertion after that splits it. At or beyond the maximum depth this limit is
        /// ignored.
        /// </summary>
        private const int maxNumOfEntities = 10;         //每个节点最大储存的数据量

        /// <summary>
        /// Root node. It stays null until the first insertion, so every query checks it first and
        /// returns nothing for an empty tree.
        /// </summary>
        private NodeImpl m_pTree;                        //四叉树
        /// <summary>
        /// Nodes whose depth is not greater than this always pass new items down to children
        /// instead of keeping them, unless the maximum depth is also reached.
        /// </summary>
        private int m_MinDepth;                          //最小深度限制
        /// <summary>
        /// A node at this depth or deeper stores every item it receives, however many, so splitting
        /// stops here.
        /// </summary>
        private int m_MaxDepth;                          //最大深度限制

        /// <summary>
        /// Extents given to the root when it is created; also passed to the constructor of a copied
        /// tree.
        /// </summary>
        private RegionExtents m_Range;                   //空间容纳范围
        /// <summary>
        /// Tolerance read by every node for point equality, centre-line decisions and overlap
        /// tests. It starts as the global tolerance.
        /// </summary>
        private CommonTol m_Tolerance;                   //容差
        #endregion
        /// <summary>
        /// One cell of the tree. Items live in the list of a leaf, and a node that gains children
        /// moves its items down and clears its own list.
        /// </summary>
        public class NodeImpl : Node
        {
            public enum Location
            {
                kSouthEast,
                kNorthEast,
                kSouthWest,
                kNorthWest,
            };
            #region 私有属性
            private NodeImpl m_pParent;                            //父节点
            private RegionQuadtreeImpl m_pQuadtree;
            /// <summary>
            /// Quadrants split at this cell's centre: 0 spans min point to centre, 1 the
            /// upper-left, 2 the lower-right, 3 centre to max point. A null entry means no item has
            /// reached that quadrant yet.
            /// </summary>
            private NodeImpl[] m_Childern = new NodeImpl[4];       //左下，左上，右下，右上
            /// <summary>
            /// Holds items only on leaves once an insertion completes; the point lookup relies on
            /// this.
            /// </summary>
            private List<AppData> m_DataList = new List<AppData>();
            private RegionExtents m_Extents = new RegionExtents(); //本节点占据空间范围
            private int m_Depth = -1;                              //节点在四叉树中的深度
            #endregion
            #region 构造函数
            //构造函数
            public NodeImpl(RegionQuadtreeImpl pQuadtree, RegionExtents extents, NodeImpl pParent = null)
            {
                m_pQuadtree = pQuadtree;                                 //四叉树指针
                m_pParent = pParent;                                     //父节点指针
                // The node keeps its own copy of the extents, widened by swell(0.001), and its
                // children are cut from this widened cell.
                m_Extents = new RegionExtents(extents);
                m_Extents.swell(0.001);                   //节点范围
                m_Childern[0] = m_Childern[2] = m_Childern[1] = m_Childern[3] = null;                       //初始化子节点指针为空
                // The root has depth 0 and each child one more than its parent; insertData
                // compares this depth with the tree's limits.
                m_Depth = m_pParent != null ? m_pParent.m_Depth + 1 : 0; //计算节点深度
            }
            #endregion
            #region 功能函数
            /// <summary>
            /// 拷贝
            /// </summary>
            public virtual NodeImpl copy(RegionQuadtreeImpl pOwner, NodeImpl pParent = null)
            {
                // 创建新节点对象
                var pResult = new NodeImpl(pOwner, m_Extents, pParent);
                // Set again after construction so that a node copied without its parent keeps its
                // original depth instead of restarting at 0.
                pResult.m_Depth = m_Depth;

                // 拷贝数据列表
                for (int i = 0; i < m_DataList.Count(); i++)
                {
                    var pData = m_DataList.ElementAt(i);
                    if (pData == null)
                        throw new NullReferenceException();
                    // Each item is copied through its own copy(); a null entry aborts the whole
                    // copy.
                    pResult.m_DataList.Add(pData.copy());
                }

                // 拷贝子节点
                for (int i = 0; i < 4; i++)
                {
                    var pChild = m_Childern.ElementAt(i);
                    if (pChild != null)
                    {
                        // Children are copied recursively with the new node as parent, and every
                        // copied node points at the new owner tree.
                        pResult.m_Childern[i] = pChild.copy(pOwner, pResult);
                    }
                    else
                    {
                        pResult.m_Childern[i] = null;
                    }
                }

                return pResult;
            }

            /// <summary>
            /// 获得节点中储存的数据
            /// </summary>
            /// <param name="data">需要添加的数据</param>
            public override void getData(ref CommonArray<AppData> data)
            {
                // The list is cleared first, so the caller receives only this node's own items and
                // nothing from its children.
                data.Clear();
                var iSize = m_DataList.Count();
                for(var i = 0; i < iSize; ++i)
                {
                    data.AddLast(m_DataList.ElementAt(i));
                }
            }

            /// <summary>
            /// 节点是否为空
            /// </summary>
            /// <returns>true:空 / false:不空</returns>
            public override bool isEmpty()
            {
                // Counts only this node's own list, so an interior node reports empty even when
                // its children hold items.
                return m_DataList.Count() == 0;
            }

            /// <summary>
            /// 在节点中添加数据
            /// </summary>
            /// <param name="pData">需要添加的数据</param>
            /// <returns>是否添加成功</returns>
            public bool insertData(AppData pData)
            {
                // Stays false when the item is not enclosed by this cell or addToList finds it
                // already present. A failed split throws instead of returning false.
                bool bInserted = false;

                if (pData == null || m_pQuadtree == null)
                    throw new NullReferenceException();

                // An item outside this cell is refused here; this is how the parent's addToSubTree
                // learns that a quadrant did not take it.
                if (pData.isEnclosedBy(m_Extents))
                {
                    var minDepth = m_pQuadtree.minDepth();
                    var maxDepth = m_pQuadtree.maxDepth();
                    var numData = m_DataList.Count();
                    if (isLeaf())
                    {
                        // Example with minDepth 2 and maxDepth 8: nodes at depths 0, 1 and 2
                        // always split. A depth-3 leaf holds up to 10 items and splits when an
                        // 11th arrives. A depth-8 leaf holds any number.
                        if ((m_Depth > minDepth && numData < maxNumOfEntities) || m_Depth >= maxDepth)
                        {
                            bInserted = addToList(pData);
                        }
                        else
                        {
                            // Splitting: the new item goes down first, which creates the children
                            // it needs. Only if that succeeds are the existing items moved down as
                            // well.
                            if (addToSubTree(pData))
                            {
                                if (m_DataList.Count() != 0)
                                {
                                    AppData pTempData = null;
                                    for (int i = 0; i < m_DataList.Count(); i++)
                                    {
                                        pTempData = m_DataList.ElementAt(i);
                                        // Every item moved down must be accepted by some child,
                                        // otherwise it would drop out of the tree, so a refusal
                                        // throws.
                                        if (!addToSubTree(pTempData))
                                            throw new InvalidOperationException();
                                    }
                                    // Clearing afterwards keeps items only in leaves;
                                    // getData(point) throws if it meets items in a node that has
                                    // children.
                                    m_DataList.Clear();
                                }
                                bInserted = true;
                            }
                            else
                            {
                                // No child accepted the item even though this cell encloses it.
                                throw new InvalidOperationException();
                            }
                        }
                    }
                    else
                    {
                        // An interior node passes the item down; any items still in its own list
                        // are moved down by the same steps as a split.
                        if (addToSubTree(pData))
                        {
                            if (m_DataList.Count() != 0)
                            {
                                AppData pTempData = null;
                                for (int i = 0; i < m_DataList.Count(); i++)
                                {
                                    pTempData = m_DataList.ElementAt(i);
                                    if (!addToSubTree(pTempData))
                                        throw new InvalidOperationException();
                                }
                                m_DataList.Clear();
                            }
                            bInserted = true;
                        }
                        else
                        {
                            throw new InvalidOperationException();
                        }
                    }
                }
                return bInserted;
            }

            /// <summary>
            /// 在节点中查找并删除数据
            /// </summary>
            /// <param name="locaiton">需要查询数据的位置</param>
            /// <returns>查找到的数据</returns>
            public AppData removeData(RegionPoint2D locaiton)
            {
                // Descends by comparing the location with each cell's centre until it reaches a
                // node with items. It then removes the first item whose location equals the given
                // one within tolerance. Only that one leaf is searched, so copies of an item
                // stored in other leaves stay.
                var pFoundData = default(AppData);
                CommonTol tol = m_pQuadtree.tolerance();
                if (m_DataList.Count() != 0)
                {
                    AppData pData = null;
                    for (int i = 0; i < m_DataList.Count(); i++)
                    {
                        pData = m_DataList.ElementAt(i);
                        if (pData == null)
                            throw new NullReferenceException();
                        if (pData != null && locaiton.isEqualTo(pData.location(), tol))
                        {
                            pFoundData = pData;
                            m_DataList.RemoveAt(i);
                            break;
                        }
                    }
                    // An emptied leaf detaches itself from its parent, and remove() keeps pruning
                    // upward while parents are left with no children. The root is never detached.
                    if (m_DataList.Count() == 0 && m_pParent != null)
                    {
                        m_pParent.remove(this);//如果节点为空
                    }
                }
                else
                {
                    RegionPoint2D pCenter = m_Extents.center();
                    // Points within tolerance of the centre line go right and up, matching
                    // addToSubTree, where items starting on the centre line skip the left and
                    // lower cells. Example with centre (5,5): point (5,3) goes to child 2 and
                    // point (3,7) to child 1.
                    if (locaiton.x < pCenter.x - tol.equalReal())
                    {
                        if (locaiton.y < pCenter.y - tol.equalReal())
                        {
                            if (m_Childern[0] != null)
                                pFoundData = m_Childern[0].removeData(locaiton);
                        }
                        else
                        {
                            if (m_Childern[1] != null)
                                pFoundData = m_Childern[1].removeData(locaiton);
                        }
                    }
                    else
                    {
                        if (locaiton.y < pCenter.y - tol.equalReal())
                        {
                            if (m_Childern[2] != null)
                                pFoundData = m_Childern[2].removeData(locaiton);
                        }
                        else
                        {
                            if (m_Childern[3] != null)
                                pFoundData = m_Childern[3].removeData(locaiton);
                        }
                    }
                }

                return pFoundData;
            }

            /// <summary>
            /// 在节点中查找数据
            /// </summary>
            /// <param name="point">需要查询数据的位置</param>
            /// <returns>查找到的数据</returns>
            public AppData getData(RegionPoint2D point)
            {
                // Returns null when the reached leaf has no item within the equal-point tolerance
                // or when the needed child does not exist.
                var pFoundData = default(AppData);

                if (m_pQuadtree == null)
                    throw new NullReferenceException();

                CommonTol tol = m_pQuadtree.tolerance();
                if (m_DataList.Count() != 0)
                {
                    var fDist = 0.0;
                    // Distances must be strictly below the equal-point tolerance, and each closer
                    // item replaces the previous one. The nearest qualifying item therefore wins,
                    // and on a tie the earlier one is kept.
                    var fMinDist = tol.equalPoint();
                    if (!isLeaf())
                    {
                        // A node with items must be a leaf; insertData keeps this true after each
                        // completed insertion.
                        throw new InvalidOperationException();
                    }
                    for (int i = 0; i < m_DataList.Count(); i++)
                    {
                        var pData = m_DataList.ElementAt(i);
                        if(pData != null)
                        {
                            fDist = point.distanceTo(pData.location());
                            if (fDist < fMinDist)
                            {
                                pFoundData = pData;
                                fMinDist = fDist;
                            }
                        }
                        else
                        {
                            throw new InvalidOperationException();
                        }
                    }
                }
                else
                {
                    // Same centre-line rule as removeData, so a point reaches the same leaf that
                    // removeData would search.
                    RegionPoint2D pCenter = m_Extents.center();
                    if (point.x < pCenter.x - tol.equalReal())
                    {
                        if (point.y < pCenter.y - tol.equalReal())
                        {
                            if (m_Childern[0] != null)
                                return m_Childern[0].getData(point);
                        }

                        else
                        {
                            if (m_Childern[1] != null)
                                return m_Childern[1].getData(point);
                        }
                    }
                    else
                    {
                        if (point.y < pCenter.y - tol.equalReal())
                        {
                            if (m_Childern[2] != null)
                                return m_Childern[2].getData(point);
                        }
                        else
                        {
                            if (m_Childern[3] != null)
                                return m_Childern[3].getData(point);
                        }
                    }
                }
                return pFoundData;
            }

            /// <summary>
            /// 在节点中查找矩形范围内的数据
            /// </summary>
            /// <param name="extents">矩形范围</param>
            /// <param name="appData">数据</param>
            public void getData(RegionExtents extents, ref CommonArray<AppData> appData)
            {
                if (m_pQuadtree == null)
                    throw new NullReferenceException();
                
                CommonTol tol = m_pQuadtree.tolerance();
                // Whole subtrees whose cells are disjoint from the query, allowing the equal-point
                // tolerance, are skipped.
                if (extents.isDisjoint(m_Extents, tol.equalPoint()))
                {
                    return;
                }
                if (m_DataList.Count() != 0)
                {
                    // Results are appended without clearing or removing duplicates. An item stored
                    // in several leaves can therefore appear several times, and earlier contents
                    // of appData stay.
                    for (int i = 0; i < m_DataList.Count(); i++)
                    {
                        var pData = m_DataList.ElementAt(i);
                        if (pData != null && !pData.isDisjoint(extents))
                        {
                            appData.AddLast(pData);
                        }
                    }
                    return;
                }
                else
                {
                    if (m_Childern[0] != null)
                        m_Childern[0].getData(extents, ref appData);
                    if (m_Childern[1] != null)
                        m_Childern[1].getData(extents, ref appData);
                    if (m_Childern[2] != null)
                        m_Childern[2].getData(extents, ref appData);
                    if (m_Childern[3] != null)
                        m_Childern[3].getData(extents, ref appData);
                    return;
                }
            }

            /// <summary>
            /// 获取节点下所有非空的叶子节点
            /// </summary>
            /// <param name="leaveNodes">需要添加的数据</param>
            public void getLeafNodes(ref CommonArray<Node> leaveNodes)
            {
                // Only children are examined, never this node itself, so a root that is still a
                // leaf adds nothing. Interior children are descended, and empty leaves are left
                // out.
                for (int i = 0; i < 4; ++i)
                {
                    if (m_Childern[i] != null)
                    {
                        if (m_Childern[i].isLeaf())
                        {
                            if (!m_Childern[i].isEmpty())
                            {
                                leaveNodes.AddLast(m_Childern[i]);
                            }
                        }
                        else
                        {
                            m_Childern[i].getLeafNodes(ref leaveNodes);
                        }
                    }
                }
            }

            /// <summary>
            /// 在节点中查找离目标最近的数据
            /// </summary>
            /// <param name="point">需要查询数据的位置</param>
            /// <param name="maxSerachRadius">最大搜索半径</param>
            /// <returns>数据</returns>
            public AppData getClosestData(RegionPoint2D point, ref double? maxSerachRadius)
            {
                // Every child whose cell, widened by the best distance so far, still reaches the
                // point is searched, so the nearest item is found whichever cell it lies in. Only
                // items closer than the radius are taken (any item when it is null), and the
                // radius is set to the distance of the item found.
                var pResult = default(AppData);
                // With no radius this is a large sentinel distance, so any real distance replaces it.
                double fDist = maxSerachRadius ?? 1e25;
                var dist = 0.0;
                for (int i = 0; i < 4; ++i)
                {
                    if (m_Childern[i] != null && m_Childern[i].m_Extents.contains(point, fDist))
                    {
                        // Each child gets its own copy of the current best distance and lowers it
                        // only when it finds something closer.
                        double? searchRadius = fDist;
                        var pData = m_Childern[i].getClosestData(point, ref searchRadius);
                        if (pData != null)
                        {
                            fDist = searchRadius.Value;
                            pResult = pData;
                        }
                    }
                }
                // This node's own items are checked after its children with the same strict
                // comparison, so an item at exactly the best distance does not replace one found
                // earlier.
                if (m_DataList.Count() != 0)
                {
                    for (int i = 0; i < m_DataList.Count(); i++)
                    {
                        var pData = m_DataList.ElementAt(i);
                        if (pData == null)
                            throw new InvalidOperationException();
                        dist = point.distanceTo(pData.location());
                        if (dist < fDist)
                        {
                            fDist = dist;
                            pResult = pData;
                        }
                    }
                }
                // When nothing is found the radius is left as it was passed, null included.
                if (pResult != null)
                {
                    maxSerachRadius = fDist;
                }
                return pResult;
            }

            public override RegionExtents extents()
            {
                return m_Extents;
            }

            /// <summary>
            /// 是否为叶子节点
            /// </summary>
            /// <returns></returns>
            public bool isLeaf()
            {
                // A leaf has no children; it may still hold no items.
                return (m_Childern[0] == null && m_Childern[2] == null && m_Childern[1] == null && m_Childern[3] == null);
            }

            /// <summary>
            /// 在节点的下层添加数据
            /// </summary>
            /// <param name="pData"></param>
            /// <returns></returns>
            private bool addToSubTree(AppData pData)
            {
                if (m_pQuadtree == null || pData == null)
                    throw new NullReferenceException();
                // Tests the item's extents against each of the four quadrants in turn and inserts
                // it into every one it overlaps, creating the child on first use. Returns true if
                // any child accepted it.
                RegionPoint2D center = m_Extents.center();
                CommonTol tol = m_pQuadtree.tolerance();
                var bIsNewNodeCreated = false;
                RegionExtents extents = pData.extents();
                RegionExtents extentsTmp = new RegionExtents(m_Extents.minPoint(), center);//第一象限extent
                // Overlap test with tolerance: outer edges are widened by the tolerance, while
                // edges on the centre line are narrowed by it. An item whose minimum x or y sits
                // on the centre line is therefore not sent to this lower-left cell.
                if (!(extents.minPoint().x > extentsTmp.maxPoint().x - tol.equalReal()) &&
                    !(extents.minPoint().y > extentsTmp.maxPoint().y - tol.equalReal()) &&
                    !(extents.maxPoint().x < extentsTmp.minPoint().x - tol.equalReal()) &&
                    !(extents.maxPoint().y < extentsTmp.minPoint().y - tol.equalReal()))
                {
                    if (m_Childern[0] == null)
                    {
                        // The child is created before the insertion attempt and kept even when it
                        // refuses the item; getLeafNodes skips such empty leaves.
                        m_Childern[0] = new NodeImpl(m_pQuadtree, extentsTmp, this);
                    }
                    if (m_Childern[0].insertData(pData))
                    {
                        bIsNewNodeCreated = true;
                    }
                }
                extentsTmp.set(new RegionPoint2D(m_Extents.minPoint().x, center.y), new RegionPoint2D(center.x, m_Extents.maxPoint().y)); //第二象限extent
                // Upper-left cell: the top edge is an outer edge, widened by tolerance, while the
                // right edge lies on the centre line and is narrowed.
                if (!(extents.minPoint().x > extentsTmp.maxPoint().x - tol.equalReal()) &&
                    !(extents.minPoint().y > extentsTmp.maxPoint().y + tol.equalReal()) &&
                    !(extents.maxPoint().x < extentsTmp.minPoint().x - tol.equalReal()) &&
                    !(extents.maxPoint().y < extentsTmp.minPoint().y - tol.equalReal()))
                {
                    if (m_Childern[1] == null)
                    {
                        m_Childern[1] = new NodeImpl(m_pQuadtree, extentsTmp, this);
                    }
                    if (m_Childern[1].insertData(pData))
                    {
                        bIsNewNodeCreated = true;
                    }
                }
                extentsTmp.set(new RegionPoint2D(center.x, m_Extents.minPoint().y), new RegionPoint2D(m_Extents.maxPoint().x, center.y));//第三象限extent
                // Lower-right cell: the right edge is an outer edge, widened by tolerance, while
                // the top edge lies on the centre line and is narrowed.
                if (!(extents.minPoint().x > extentsTmp.maxPoint().x + tol.equalReal()) &&
                    !(extents.minPoint().y > extentsTmp.maxPoint().y - tol.equalReal()) &&
                    !(extents.maxPoint().x < extentsTmp.minPoint().x - tol.equalReal()) &&
                    !(extents.maxPoint().y < extentsTmp.minPoint().y - tol.equalReal()))
                {
                    if (m_Childern[2] == null)
                    {
                        m_Childern[2] = new NodeImpl(m_pQuadtree, extentsTmp, this);
                    }
                    if (m_Childern[2].insertData(pData))
                    {
                        bIsNewNodeCreated = true;
                    }
                }
                extentsTmp.set(center, m_Extents.maxPoint());//第四象限extent
                // Upper-right cell: both outer edges are widened, so an item starting on both
                // centre lines lands only here.
                if (!(extents.minPoint().x > extentsTmp.maxPoint().x + tol.equalReal()) &&
                    !(extents.minPoint().y > extentsTmp.maxPoint().y + tol.equalReal()) &&
                    !(extents.maxPoint().x < extentsTmp.minPoint().x - tol.equalReal()) &&
                    !(extents.maxPoint().y < extentsTmp.minPoint().y - tol.equalReal()))
                {
                    if (m_Childern[3] == null)
                    {
                        m_Childern[3] = new NodeImpl(m_pQuadtree, extentsTmp, this);
                    }
                    if (m_Childern[3].insertData(pData))
                    {
                        bIsNewNodeCreated = true;
                    }
                }
                return bIsNewNodeCreated;
            }

            /// <summary>
            /// 在节点中添加数据
            /// </summary>
            /// <param name="pData"></param>
            /// <returns></returns>
            private bool addToList(AppData pData)
            {
                if (m_pQuadtree == null || pData == null)
                    throw new NullReferenceException();
                CommonTol tol = m_pQuadtree.tolerance();
                AppData pTempData = null;
                // Rejects an item equal by == to one already in this list, so the same item is
                // never listed twice in one leaf; insertData then reports false.
                for (int i = 0; i < m_DataList.Count(); i++)
                {
                    pTempData = m_DataList.ElementAt(i);
                    if (pData == pTempData)//防止添加的数据为一个
                    {
                        return false;
                    }
                }
                m_DataList.Add(pData);
                return true;
            }

            /// <summary>
            /// 从节点中移除节点
            /// </summary>
            /// <param name="pChild"></param>
            private void remove(NodeImpl pChild)
            {
                if (m_Childern != null)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        // Clears the slot holding this child. pChild is only the local parameter,
                        // so setting it to null does not affect the caller.
                        if (m_Childern[i] == pChild)
                        {
                            pChild = null;
                            m_Childern[i] = null;
                            break;
                        }
                    }
                    // A parent left with no children detaches itself too, so pruning climbs until
                    // a node still has a child or the root is reached.
                    if(m_Childern[0] == null && m_Childern[1] == null && m_Childern[2] == null && m_Childern[3] == null && m_pParent != null)
                    {
                        m_pParent.remove(this);//如果节点为空
                    }
                }
            }

            /// <summary>
            /// 获取节点的中心点
            /// </summary>
            /// <returns></returns>
            private RegionPoint2D center()
            {
                return m_Extents.center();
            }
            #endregion
        }

        #region 构造/析构函数
        /// <summary>
        /// 四叉树构造函数
        /// </summary>
        /// <param name="range">四叉树的空间范围</param>
        /// <param name="minDepth">最小深度限制</param>
        /// <param name="maxDepth">最大深度限制</param>
        public RegionQuadtreeImpl(RegionExtents range, int minDepth, int maxDepth)
        {
            // The root is not built here; insertData builds it over this range on first use.
            m_MinDepth= minDepth;
            m_MaxDepth= maxDepth;
            m_Range = new RegionExtents(range);
            // Starts with the global tolerance; setTolerance replaces it.
            m_Tolerance = CommonTol.GlobalTol();
        }
        #endregion
        #region 接口函数

        /// <summary>
        /// 四叉树拷贝函数
        /// </summary>
        /// <returns></returns>
        public override RegionQuadTree copy()
        {
            // The copy takes this tree's range, depth limits and tolerance. Its nodes are then
            // copied with the new tree as owner, so they read the copy's settings.
            var pResult = new RegionQuadtreeImpl(m_Range, m_MinDepth, m_MaxDepth);
            pResult.m_Tolerance = m_Tolerance;
            if(m_pTree != null)
            {
                pResult.m_pTree = m_pTree.copy(pResult);
            }
            return pResult;
        }

        /// <summary>
        /// 设置容差
        /// </summary>
        /// <param name="tol">容差</param>
        public override void setTolerance(CommonTol tol)
        {
            // Affects later queries and insertions; items already placed are not moved.
            m_Tolerance = tol;
        }

        /// <summary>
        /// 获取容差
        /// </summary>
        /// <returns>容差</returns>
        public override CommonTol tolerance()
        {
            return m_Tolerance;
        }

        /// <summary>
        /// 设置最小和最大深度限制
        /// </summary>
        /// <param name="minDepth">最小深度限制</param>
        /// <param name="maxDepth">最大深度限制</param>
        public override void setDepth(Int32 minDepth, Int32 maxDepth)
        {
            // Only later insertions follow the new limits; existing nodes are not split or merged.
            m_MinDepth = minDepth;
            m_MaxDepth = maxDepth;
        }

        /// <summary>
        /// 获取最小深度限制
        /// </summary>
        /// <returns>最小深度限制</returns>
        public override Int32 minDepth()
        {
            return m_MinDepth;
        }

        /// <summary>
        /// 获取最大深度限制
        /// </summary>
        /// <returns>最大深度限制</returns>
        public override Int32 maxDepth()
        {
            return m_MaxDepth;
        }

        /// <summary>
        /// 在四叉树中插入数据
        /// </summary>
        /// <param name="pData">需要插入的数据</param>
        /// <returns>是否插入成功</returns>
        public override bool insertData(AppData pData)
        {
            // Builds the root over the stored range on first use. An item outside that range is
            // refused and false is returned.
            if (m_pTree == null)
            {
                m_pTree = new NodeImpl(this, m_Range);
            }
            return m_pTree.insertData(pData);
        }

        /// <summary>
        /// 从四叉树中移除数据
        /// </summary>
        /// <param name="location">移除数据的位置</param>
        /// <returns>获取到的数据</returns>
        public override AppData removeData(RegionPoint2D location)
        {
            if (m_pTree == null)
            {
                return null;
            }
            //访问四叉树中是否包含需要删除的数据
            return m_pTree.removeData(location);
        }

        /// <summary>
        /// 从四叉树中获取数据
        /// </summary>
        /// <param name="location">数据的位置</param>
        /// <returns>获取到的数据</returns>
        public override AppData getData(RegionPoint2D location)
        {
            if (m_pTree == null)
            {
                return null;
            }
            return m_pTree.getData(location);
        }

        /// <summary>
        /// 从四叉树中获取数据
        /// </summary>
        /// <param name="extents">矩形范围</param>
        /// <param name="appData">获取到的数据</param>
        public override void getData(RegionExtents extents, ref CommonArray<AppData> appData)
        {
            if (m_pTree != null)
            {
                m_pTree.getData(extents, ref appData);
            }
        }

        /// <summary>
        /// 获取四叉树中的叶子节点的数据
        /// </summary>
        /// <param name="leaveNodes">数据接收容器</param>
        public override void getLeafNodeData(ref CommonArray<Node> leaveNodes)
        {
            if (m_pTree != null)
            {
                // Appends to leaveNodes without clearing it.
                m_pTree.getLeafNodes(ref leaveNodes);
            }
        }

        /// <summary>
        /// 获取四叉树中距离目标最近的数据（不一定包含容差在内）
        /// </summary>
        /// <param name="location">目标位置</param>
        /// <param name="radius">范围半径</param>
        /// <returns>获取到的数据</returns>
        public override AppData getClosestData(RegionPoint2D location, ref double? radius)
        {
            if (m_pTree == null)
            {
                return null;
            }
            // The node search takes only items within the radius and sets it to the distance found.
            return m_pTree.getClosestData(location, ref radius); ;
        }

        /// <summary>
        /// 获取四叉树的空间范围
        /// </summary>
        /// <returns>空间范围</returns>
        public override RegionExtents extents()
        {
            return m_Range;
        }
        #endregion
    }

    #endregion
}
