/*
 * Keeps the vertices of a hatch region in a linked list, together with an optional quadtree index
 * kept in step with it. The inherited LinkedList mutators are hidden and throw. Additions and
 * removals go through push_front, push_back, pop_front, pop_back, erase, remove and clear, which
 * tell the index first. findVertex builds the index once the list reaches s_MinIndexEntries
 * entries and the stored extents are valid. After that, getVertices and tolerance lookups go
 * through the tree. Geometry queries (closest vertex, coincident vertices, gap pairs) scan pairs
 * in the list, often using getVertices first to narrow candidates to a rectangle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// 区域参数顶点列表类
    /// </summary>
    class RegionVertexList : LinkedList<RegionVertex>, RegionObject
    {
        /// <summary>
        /// Threshold for building the index in findVertex. With 10 or more vertices and valid
        /// extents, the tree replaces the linear scan.
        /// </summary>
        public static int s_MinIndexEntries = 10;

        private int m_Identity;
        private RegionExtents m_Extents = new RegionExtents();
        private CommonTol m_Tolerance = new CommonTol();
        /// <summary>
        /// extents() recomputes the bounding box from the vertices whenever this flag is false.
        /// </summary>
        private bool m_bExtentsUpdated;
        /// <summary>
        /// Null until setIndexOn builds it. SelfCopyOperator moves it from one list to another.
        /// </summary>
        private RegionVertexIndex m_pIndex;
        private bool m_bModifed;

        private bool m_bVerifyData;

        public new int identity()
        {
            //获取类型标识
            return m_Identity;
        }
        /// <summary>
        /// These hidden LinkedList mutators throw so that nothing enters or leaves the list without
        /// the index being told. They are hidden with new, not overridden, so calls made through a
        /// LinkedList&lt;RegionVertex&gt; reference still reach the base methods.
        /// </summary>
        public new void Remove(LinkedListNode<RegionVertex> node)
        {
            throw new InvalidOperationException();
        }
        public new bool Remove(RegionVertex value)
        {
            throw new InvalidOperationException();
        }
        public new void RemoveFirst()
        {
            throw new InvalidOperationException();
        }
        public new void RemoveLast()
        {
            throw new InvalidOperationException();
        }
        public new void AddAfter(LinkedListNode<RegionVertex> node, LinkedListNode<RegionVertex> newNode)
        {
            throw new InvalidOperationException();
        }
        public new LinkedListNode<RegionVertex> AddAfter(LinkedListNode<RegionVertex> node, RegionVertex value)
        {
            throw new InvalidOperationException();
        }
        public new void AddBefore(LinkedListNode<RegionVertex> node, LinkedListNode<RegionVertex> newNode)
        {
            throw new InvalidOperationException();
        }
        public new LinkedListNode<RegionVertex> AddBefore(LinkedListNode<RegionVertex> node, RegionVertex value)
        {
            throw new InvalidOperationException();
        }
        public new void AddFirst(LinkedListNode<RegionVertex> node)
        {
            throw new InvalidOperationException();
        }
        public new LinkedListNode<RegionVertex> AddFirst(RegionVertex pPath)
        {
            throw new InvalidOperationException();
        }
        public new void AddLast(LinkedListNode<RegionVertex> node)
        {
            throw new InvalidOperationException();
        }
        public new LinkedListNode<RegionVertex> AddLast(RegionVertex value)
        {
            throw new InvalidOperationException();
        }
        /// <summary>
        /// The index is dropped rather than emptied, so findVertex rebuilds it from scratch once
        /// the list grows large again.
        /// </summary>
        public new void Clear()
        {
            //清除顶点列表中所有的顶点
            if (m_pIndex != null)
            {
                m_pIndex = null;
            }
            base.Clear();
        }
        /// <summary>
        /// A null vertex is ignored here, whereas push_back has no such check.
        /// </summary>
        public void push_front(RegionVertex pVertex)
        {
            if (pVertex == null)
            {
                return;
            }

            //remind index if any
            if (m_pIndex != null)
            {
                // The index is updated before the list, so both hold the vertex afterwards. The
                // insert result is not checked.
                m_pIndex.insert(pVertex);
            }

            base.AddFirst(pVertex);
        }

        public void pop_front()
        {
            //remind index if any
            if (m_pIndex != null)
            {
                // On an empty list First() throws InvalidOperationException, just as
                // base.RemoveFirst would.
                m_pIndex.remove(this.First());
            }

            base.RemoveFirst();
        }
        /// <summary>
        /// 在末尾加添加顶点
        /// </summary>
        /// <param name="pVertex"></param>
        public void push_back(RegionVertex pVertex)
        {
            //remind index if any
            if (m_pIndex != null)
            {
                m_pIndex.insert(pVertex);
            }
            base.AddLast(pVertex);
        }
        public void pop_back()
        {
            if (m_pIndex != null)
            {
                RegionVertex pVertex = this.Last();
                m_pIndex.remove(pVertex);
            }
            base.RemoveLast();
        }
        public LinkedListNode<RegionVertex> erase(LinkedListNode<RegionVertex> iter)
        {
            if (m_pIndex != null)
            {
                // The vertex is removed from the index first. Next is read before unlinking,
                // because a removed node's Next is null.
                m_pIndex.remove(iter.Value);
            }

            LinkedListNode<RegionVertex> nextNode = iter.Next;
            base.Remove(iter);

            return nextNode;
        }
        public void remove(RegionVertex pVertex)
        {
            if (m_pIndex != null)
            {
                m_pIndex.remove(pVertex);
            }

            // Removes every occurrence of the vertex from the list, while the index removal above
            // targets one entry by location.
            while (base.Remove(pVertex)) { }
        }
        public new void clear()
        {
            Clear();
        }
        public new int size()
        {
            return this.Count();
        }
        public new bool empty()
        {
            return this.Count() == 0;
        }
        public RegionVertexList(RegionExtents extents, CommonTol tol = null)
        {
            // The given extents are stored as they are and later size the index. m_bVerifyData
            // follows the global RegionBuilder.checkData() setting.
            m_bModifed = true;
            m_bVerifyData = false;
            m_pIndex = null;

            m_Extents = extents;
            m_bExtentsUpdated = false;
            m_bVerifyData = RegionBuilder.checkData() == 1;

            //创建定义为参数公差
            if (tol == null)
            {
                // Default tolerance is 1e-9 for reals and 1e-6 for point and vector equality.
                // findVertex uses equalPoint as its search radius.
                m_Tolerance.setEqualReal(1e-9);
                m_Tolerance.setEqualPoint(1e-6);
                m_Tolerance.setEqualVector(1e-6);
            }
            else
            {
                // The caller's tolerance object is shared, not copied, so later changes to it
                // affect this list.
                m_Tolerance = tol;
            }
        }

        /// <summary>
        /// 顶点列表copy元素
        /// #构造函数  将一个已经存在的顶点列表复制成一个新的顶点列表
        /// </summary>
        /// <param name="list"></param>
        //列表copy函数
        public RegionVertexList(RegionVertexList list)
        {
            // Copying takes the source's index away from it, leaving the source list without an
            // index.
            SelfCopyOperator(list);
        }
        public void SelfCopyOperator(RegionVertexList list)
        {
            // Self-assignment is skipped, since clearing first would empty the source.
            if (this != list)
            {
                base.Clear();
                //遍历列表节点
                foreach (var item in list)
                {
                    base.AddLast(item);
                }


                m_Extents = list.m_Extents;
                m_bModifed = list.m_bModifed;
                m_bVerifyData = list.m_bVerifyData;
                // The tolerance object is shared with the source list rather than duplicated.
                m_Tolerance = list.m_Tolerance;

                //destory index
                if (m_pIndex != null)
                {
                    m_pIndex = null;
                }

                if (list.m_pIndex != null)
                {
                    // The index is moved, not shared: the source loses it and can rebuild one on
                    // its next findVertex. The moved tree already holds the same vertices that
                    // were just copied.
                    m_pIndex = list.m_pIndex;
                    list.m_pIndex = null;
                }
            }
        }

        public virtual RegionObject.ClassType type()
        {
            //返回这个对象的定义计划标识。
            return RegionObject.ClassType.kVertexList;
        }
        public bool isIndexed()
        {
            //获取顶点列表中是否有索引
            return m_pIndex != null;
        }

        /// <summary>
        /// Each branch of the loop ends with break, so only the first vertex is examined. If the
        /// point lies left of that vertex's first path, nothing changes. Otherwise the start vertex
        /// of the path's partner is moved to the front of the list, with the partner path first in
        /// its own path order.
        /// </summary>
        public void adjustFirstVertex(RegionPoint2D point, RegionVertex pExcludedVertex = null)
        {
            try
            {
                //确保环路与列表中的第一个顶点是最小的。
                if (size() < 2)
                {
                    return;
                }
                LinkedListNode<RegionVertex> loopNode = First;

                while (loopNode != null)
                {
                    //调整顶点列表中的起始顶点
                    RegionVertex pVertex = loopNode.Value;
                    // Stops without change on a null vertex, a vertex with no paths, or the
                    // excluded vertex.
                    if (pVertex == null || pVertex.numOfPaths() <= 0 || pVertex == pExcludedVertex)
                    {
                        //返回顶点
                        break;
                    }

                    //获取起点
                    RegionPath pFirstPath = pVertex.firstPath();
                    //如果起点能连接到点
                    if (pFirstPath.isOnLeft(point))
                    {
                        //顶点是必须值
                        if (loopNode == First)
                        {
                            //参数无变化
                            break;
                        }
                        //将第一个顶点移动到开始位置。
                        pVertex.movePathToBegin(pFirstPath);
                        moveVertexToBegin(pVertex);
                        break;
                    }
                    else
                    {
                        //The first vertex is not the minimal, continue search from the vertex in partner path.
                        //Checks for null
                        if (pFirstPath.partner() == null)
                        {
                            //returns
                            break;
                        }

                        // The candidate becomes the vertex where the partner path starts, unless
                        // that is the excluded vertex.
                        RegionVertex pPartnerVertex = pFirstPath.partner().startVertex();
                        if (pPartnerVertex == pExcludedVertex)
                        {
                            //返回
                            break;
                        }

                        //Move first path to the beginning of this partner's vertex.
                        pPartnerVertex.movePathToBegin(pFirstPath.partner());
                        //Moves the vertex to the beginning of this vertex list.
                        moveVertexToBegin(pPartnerVertex);
                        break;
                    }
                }
            }
            catch { throw; }
        }

        /// <summary>
        /// Removes every occurrence, then re-adds one at the front, so duplicates collapse to a
        /// single entry. The index is not touched because the vertex's location is unchanged. Lists
        /// with 0 or 1 entries are left alone.
        /// </summary>
        public LinkedListNode<RegionVertex> moveVertexToBegin(RegionVertex pVertex)
        {
            //Move the vertex to the very beginning of the vertex list.
            //Moves the vertex to the beginning of this vertex list.
            if (size() > 1)
            {
                while (base.Remove(pVertex)) { }
                base.AddFirst(pVertex);
            }
            return First;
        }

        /// <summary>
        /// 按坐标和公差查找顶点
        /// </summary>
        /// <param name="point"></param>
        /// <param name="tol"></param>
        /// <returns></returns>
        public RegionVertex findVertex(RegionPoint2D point, CommonTol tol = null)
        {
            //Iterate through the vertices in this vertex list looking for a vertex with
            //the specified geometry within the specified tolerance.
            //迭代该顶点列表中的顶点，查找具有所需公差的指定几何图形的顶点。
            RegionVertex pVertex = null;
            CommonTol tolerance = tol != null ? tol : m_Tolerance;

            var numOfVertices = size();
            // A lookup builds the index as a side effect. For example, once 10 vertices are in the
            // list and m_Extents is valid, this call and every later one search the tree.
            if (m_pIndex == null && numOfVertices >= s_MinIndexEntries && m_Extents.isValid())
            {
                //创建索引
                setIndexOn();
            }

            if (pVertex == null)
            {
                //搜索指定的四叉树索引顶点
                if (m_pIndex != null)
                {
                    pVertex = m_pIndex.getVertex(point, tolerance);
                }
                else
                {
                    double distance;
                    // Uses the same rule as RegionVertexIndex.getVertex: the bound starts at
                    // equalPoint and shrinks with each closer hit, so the nearest vertex strictly
                    // inside the radius wins.
                    double dist = tolerance.equalPoint();
                    LinkedListNode<RegionVertex> listNode = this.First;
                    while (listNode != null)
                    {
                        //线性搜索
                        distance = point.distanceTo(listNode.Value.point());
                        if (distance < dist)
                        {
                            pVertex = listNode.Value;
                            dist = distance;
                        }
                        listNode = listNode.Next;
                    }
                }
            }
            return pVertex;
        }

        /// <summary>
        /// 根据ID获取顶点
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public RegionVertex findVertex(int id)
        {
            //按ID搜索顶点
            var listNode = First;
            // Linear scan that returns the first vertex whose identity matches. The index is not
            // consulted because it is keyed by location.
            while (listNode != null)
            {
                //遍历
                RegionVertex pVertex = listNode.Value;
                if (id == pVertex.identity())
                {
                    return pVertex;
                }
                listNode = listNode.Next;
            }
            return null;
        }

        /// <summary>
        /// 查找顶点是否存在于顶点列表中
        /// </summary>
        /// <param name="pVertex"></param>
        /// <returns></returns>
        public bool contain(RegionVertex pVertex)
        {
            //Return TRUE if the vertex is contained in this vertex list, FALSE otherwise.

            var list = First;
            // A linear scan over the list that does not use the index.
            while (list != null)
            {
                //遍历
                if (pVertex == list.Value)
                {
                    return true;
                }
                list = list.Next;
            }

            return false;

        }

        //返回指定顶点最近的顶点
        public RegionVertex findClosestVertex(RegionVertex pVertex, ref double dis, bool bNonPathConnected = false)
        {
            RegionVertex pFoundVertex = null;
            // dis stays at 1e+25 when nothing is found, so the null return is the reliable signal
            // of no match.
            dis = 1e+25;

            //The vertex to compare to cannot be NULL
            if (pVertex != null)
            {
                RegionVertex pVertexToCheck;
                LinkedListNode<RegionVertex> p = First;
                while (p != null)
                {
                    pVertexToCheck = p.Value;
                    // Skips the vertex itself and any other vertex with the same identity.
                    if (pVertexToCheck != null && pVertexToCheck != pVertex && //skip itself
                        pVertexToCheck.identity() != pVertex.identity())
                    {

                        //减少未连接顶点的相交
                        if (bNonPathConnected && pVertex.findPaths(pVertexToCheck))
                        {
                        }
                        else
                        {
                            // Reached for every candidate when bNonPathConnected is false. When it
                            // is true, only candidates that pVertex.findPaths does not report as
                            // path-linked reach this point.
                            double distance = pVertexToCheck.point().distanceTo(pVertex.point());

                            if (distance < dis)
                            {
                                dis = distance;
                                pFoundVertex = pVertexToCheck;
                            }
                        }
                    }
                    p = p.Next;
                }
            }
            return pFoundVertex;
        }
        //返回指定范围内及顶点最近的顶点
        public RegionVertex findClosestVertex(RegionVertex pVertex, RegionExtents ext, ref double dis, bool bNonPathConnected = false)
        {
            // Collects the candidates inside ext into a temporary list and runs the full-scan
            // overload over them. If none lie inside, it returns null and leaves dis as the caller
            // passed it.
            RegionVertexList vertexList = new RegionVertexList(ext, null);
            if (getVertices(ext, ref vertexList) != 0)
                return vertexList.findClosestVertex(pVertex, ref dis, bNonPathConnected);
            return null;
        }

        /// <summary>
        /// 查找顶点并与路径关联
        /// 返回顶点之间最近的距离
        /// </summary>
        /// <param name="pVertex"></param>
        /// <param name="pPath1"></param>
        /// <param name="pPath2"></param>
        /// <param name="searchRange"></param>
        /// <returns></returns>
        public RegionVertex findClosestVertexBetweenPaths(RegionVertex pVertex, RegionPath pPath1, RegionPath pPath2, double searchRange)
        {
            //验证三个指针
            RegionVertex pClosedVertex = null;
            // Preconditions: pVertex is the junction where pPath1 ends and pPath2 starts, and the
            // range is positive. Otherwise the result is null.
            if (pVertex != null && pPath1 != null && pPath2 != null &&
                pVertex == pPath1.endVertex() && pVertex == pPath2.startVertex() &&
                searchRange > 0)
            {
                double distance = 0;
                double searchDis = searchRange;

                //Assume the max search extents has nearly the same x, y points, no rotation.
                RegionVector2D pSearchOffsetVec = new RegionVector2D(searchDis, searchDis);
                RegionExtents searchExt = new RegionExtents(pVertex.point() - pSearchOffsetVec, pVertex.point() + pSearchOffsetVec);

                RegionVertexList vertices = new RegionVertexList(searchExt, null);
                if (getVertices(searchExt, ref vertices) > 0)
                {
                    //The vertex to compare to cannot be NULL
                    RegionVertex pVertexToCheck = null;
                    LinkedListNode<RegionVertex> p = vertices.First;
                    while (p != null)
                    {
                        pVertexToCheck = p.Value;
                        // Candidates already linked to pVertex in either direction are skipped.
                        if (pVertexToCheck != pVertex && //skip itself
                            pVertexToCheck.isConnectedTo(pVertex) == false &&  //skip vertex that is
                            pVertex.isConnectedTo(pVertexToCheck) == false)    //conencted to this vertex
                        {
                            // searchDis shrinks to each accepted distance, so later candidates
                            // must be strictly closer. The result is the nearest accepted vertex.
                            if ((distance = pVertex.point().distanceTo(pVertexToCheck.point())) < searchDis)
                            {
                                //Ensure that direction vector found from this vertex is
                                //smaller than tangetial vectors.
                                RegionVector2D dir1 = new RegionVector2D();
                                RegionVector2D dir2 = new RegionVector2D();
                                RegionVector2D vec = pVertexToCheck.point() - pVertex.point();

                                pPath1.getEndDerivatives(ref dir1);
                                pPath2.getStartDerivatives(ref dir2);

                                // Accepts only candidates whose direction, as isBetween decides,
                                // lies between pPath2's start tangent and the reversed end tangent
                                // of pPath1.
                                if (vec.isBetween(dir2, -dir1))
                                {
                                    searchDis = distance;
                                    pClosedVertex = pVertexToCheck;
                                }
                            }
                        }
                        p = p.Next;
                    }
                }
            }
            return pClosedVertex;
        }

        //！查找相同坐标的顶点，如果没有，创建新的
        public RegionVertex getVertex(RegionPoint2D point, CommonTol tol = null)
        {
            //Obtains a vertex with a specific point, if there is no vertex with that specific
            //point in the linked list, a new one is created and inserted into the linked list.
            RegionVertex pVertex = findVertex(point, tol);
            //查找实际点所在的是否节点
            if (pVertex == null)
            {
                //创建节点
                try { pVertex = new RegionVertex(point); }
                catch
                {
                    if (pVertex == null)
                        throw new OutOfMemoryException();
                    pVertex.release(false);
                    throw new InvalidOperationException();
                }
                //添加顶点
                push_back(pVertex);
            }
            // Returns either the vertex found within tolerance or the one just created, which
            // push_back also inserted into the index.
            return pVertex;
        }

        //公有函数  根据ID获取顶点
        public RegionVertex getVertex(int id)
        {
            RegionVertex pFoundVertex = null;
            // Candidates are limited to those getVertices returns for m_Extents, whereas
            // findVertex(int) scans every entry.
            var list = new RegionVertexList(m_Extents, null);
            //Search for a vertex with the id in the vertex list.
            if (getVertices(m_Extents, ref list) > 0)
            {
                //遍历列表节点
                var listNode = list.First;
                while (listNode != null)
                {
                    //获得比较的顶点
                    if (id == listNode.Value.identity())
                    {
                        pFoundVertex = listNode.Value;
                        break;
                    }
                    listNode = listNode.Next;
                }
            }
            return pFoundVertex;
        }

        //获取顶点列表中的点
        public int getVertices(RegionExtents ext, ref RegionVertexList vertices)
        {
            //Get vertices located in a given extents.
            if (m_pIndex != null)
            {
                // With an index, the tree's hit count is returned. Without one, the total size of
                // the target list is returned, which includes any vertices it already held.
                return m_pIndex.getVertices(ext, ref vertices);
            }

            int size = this.size();
            RegionVertex pVertex = null;
            //用指定的顶点填充顶点列表
            var list = this.First;
            while (list != null)
            {
                pVertex = list.Value;
                if (ext.contains(pVertex.point()))
                {
                    vertices.push_back(pVertex);
                }
                list = list.Next;
            }
            return vertices.size();
        }

        public RegionExtents extents()
        {
            //更新范围
            if (!m_bExtentsUpdated)
            {
                // Recomputing replaces the extents that were given to the constructor.
                updateExtents();
            }

            return m_Extents;
        }

        public RegionExtents getPathExtents()
        {
            //Returns extents of the paths connected with vertex list.
            RegionVertex pVertex = null;
            RegionExtents pathExtent = new RegionExtents();

            //Iterate through vertices.
            var p = First;
            while (p != null)
            {
                pVertex = p.Value;
                if (pVertex != null)
                {
                    // Combines each vertex's path extents, so the result can reach beyond the
                    // vertices' own points.
                    pathExtent.unitedWith(pVertex.getPathExtents());
                }

                p = p.Next;
            }

            return pathExtent;
        }

        //公有函数  将顶点列表的顶点添加到另一个顶点列表末尾
        public RegionVertexList append(RegionVertexList list)
        {
            //Appends vertices from a vertex list to the end of another vertex list.
            if (list.size() != 0)
            {
                // push_back keeps this list's index in step; the source list is not changed.
                var l = list.First;
                while (l != null)
                {
                    push_back(l.Value);
                    l = l.Next;
                }
            }

            return this;
        }

        //公有函数  查找移动的顶点与指定的公差
        public bool findCoincidentalVertices(ref LinkedList<int> indices, CommonTol tol = null)
        {
            //Find coincidental vertices with the tolerance. indices holds the identity of vertices
            //that are coincidental.
            CommonTol tolerance;
            // For each vertex, the output gains its identity followed by the identities of all
            // later vertices that coincide with it. For vertices A, B, C with only A and C
            // coincident, the output is [A, C]. Groups of three or more reappear in shorter form
            // for each later member. Because indices is never cleared, the call returns true
            // whenever it holds entries, including entries from before the call.
            tolerance = tol != null ? tol : m_Tolerance;
            RegionVertex pVertex1 = null;
            RegionVertex pVertex2 = null;

            var p = First;
            while (p != null)
            {
                //获得第一个顶点
                pVertex1 = p.Value;
                //将ID添加到列表
                indices.AddLast(pVertex1.identity());

                //第二点
                bool bAdded = false;

                var p2 = p.Next;
                while (p2 != null)
                {
                    pVertex2 = p2.Value;

                    //如果两个点重合操作
                    if (pVertex1.point().isEqualTo(pVertex2.point(), tolerance))
                    {

                        indices.AddLast(pVertex2.identity());
                        if (!bAdded)
                        {
                            bAdded = true;
                        }
                    }
                    p2 = p2.Next;
                }

                //删除最后一点元素
                if (!bAdded)
                {
                    // Removes the identity added for pVertex1 when no later vertex coincides with
                    // it.
                    indices.RemoveLast();
                }
                p = p.Next;
            }

            return indices.Count() > 0;
        }

        /// <summary>
        /// 查找顶部最接近的顶点
        /// 查找非封闭线的端点
        /// </summary>
        /// <param name="pVertex1"></param>
        /// <param name="pVertex2"></param>
        /// <param name="minDistance"></param>
        /// <returns></returns>
        public bool findClosestVerticePair(ref RegionVertex pVertex1, ref RegionVertex pVertex2, ref double minDistance)
        {
            //查找顶点列表中最近的一对顶点。
            bool bFound = false;
            // Checks every unordered pair once. Pairs within 1e-6 count as the same point and are
            // ignored, so the result is the closest distinct pair. With fewer than two distinct
            // locations, it returns false, with minDistance 1e+25 and both outputs null.
            minDistance = 1E+25;
            pVertex1 = pVertex2 = null;

            //求顶点距离
            var node = First;
            while (node != null)
            {
                RegionVertex pListVertex1 = node.Value;

                var node2 = node.Next;
                while (node2 != null)
                {
                    RegionVertex pListVertex2 = node2.Value;

                    double distance = pListVertex1.point().distanceTo(pListVertex2.point());
                    if (!CommonTol.isZero(distance, 1e-6) && distance < minDistance)
                    {
                        if (!bFound)
                        {
                            bFound = true;
                        }
                        minDistance = distance;
                        pVertex1 = pListVertex1;
                        pVertex2 = pListVertex2;
                    }
                    node2 = node2.Next;
                }
                node = node.Next;
            }

            return bFound;
        }

        public bool findVertexGaps(double gapDis, ref CommonArray<RegionVertexPair> vertexPairs)
        {
            //找到顶点列表中在指定距离内的任何顶点对。
            LinkedList<RegionVertexPair> pGapPointList = new LinkedList<RegionVertexPair>();
            //求子距离
            var node = First;
            while (node != null)
            {
                RegionVertex pListVertex1 = node.Value;

                var node2 = node.Next;
                while (node2 != null)
                {
                    RegionVertex pListVertex2 = node2.Value;

                    double distance = pListVertex1.point().distanceTo(pListVertex2.point());
                    // A pair is a gap when its points are more than 1e-6 apart but no more than
                    // gapDis apart, neither vertex is free, and the first is not connected to the
                    // second.
                    if (!CommonTol.isZero(distance, 1e-6) &&
                        distance <= gapDis &&
                        !pListVertex1.isFree() &&
                        !pListVertex2.isFree() &&
                        !pListVertex1.isConnectedTo(pListVertex2))
                    {
                        pGapPointList.AddLast(new RegionVertexPair(pListVertex1, pListVertex2));
                    }

                    node2 = node2.Next;
                }
                node = node.Next;
            }

            //Checks if there is another vertex located in between vertex1 and vertex2
            //Remove the vertex pair if there is such vertex exists.
            //检查vertex1和vertex2之间是否有另一个顶点
            var pPairIter = pGapPointList.First;
            while (pPairIter != null)
            {
                //取顶点
                RegionVertexPair vertexPair = pPairIter.Value;

                // The rectangle spanned by the pair's two points bounds any vertex that could lie
                // on the segment between them.
                RegionExtents extent = new RegionExtents(vertexPair.vertex1().point(),
                                                            vertexPair.vertex2().point());
                RegionVertexList vertices = new RegionVertexList(extent);
                if (getVertices(extent, ref vertices) > 0)
                {
                    bool bIsOneInbetween = false;
                    var vertexNode = vertices.First;
                    while (vertexNode != null)
                    {
                        // isInBetween rejects the pair's own endpoint locations, so the pair's own
                        // vertices never disqualify it.
                        bIsOneInbetween = vertexPair.isInBetween(vertexNode.Value);
                        if (bIsOneInbetween)
                        {
                            break;
                        }
                        vertexNode = vertexNode.Next;
                    }

                    if (bIsOneInbetween)
                    {
                        // The node returned by RegionUtil.erase is taken as the next one to visit,
                        // so continue skips the usual Next step.
                        pPairIter = RegionUtil.erase(ref pGapPointList, pPairIter);
                        continue;
                    }
                }
                pPairIter = pPairIter.Next;
            }

            if (pGapPointList.Count() > 0)
            {
                // Surviving pairs are appended to vertexPairs without clearing it.
                var pListNdoe = pGapPointList.First;
                while (pListNdoe != null)
                {
                    //附加顶点列表
                    vertexPairs.append(pListNdoe.Value);
                    pListNdoe = pListNdoe.Next;
                }
                return true;
            }
            return false;
        }

        private void updateExtents()
        {
            //Compute the extents of this vertex list.
            RegionVertex pVertex = null;
            // The extents are rebuilt from scratch over every non-null vertex, so vertices that
            // have since been removed no longer widen them. They are then swelled by 0.01.
            m_Extents.invalidate();
            var listNode = First;
            while (listNode != null)
            {
                pVertex = listNode.Value;
                if (pVertex != null)
                {
                    m_Extents.extend(pVertex.point());
                }
                listNode = listNode.Next;
            }
            m_Extents.swell(0.01);   //every small number (Fix STD85523).
        }

        private void setIndexOn()
        {
            //If the vertex list is a large one, we need some efficient
            //way to index vertices. We use quadtree in this case.
            if (m_pIndex == null)
            {
                // The tree uses the current m_Extents, which findVertex only checks for validity
                // and does not recompute, and the list's own tolerance object. Every existing
                // vertex is inserted, after which the list's mutators keep the tree current.
                m_pIndex = new RegionVertexIndex(m_Extents, m_Tolerance);
                var listNode = First;
                while (listNode != null)
                {
                    m_pIndex.insert(listNode.Value);
                    listNode = listNode.Next;
                }
            }
        }
    }
}
