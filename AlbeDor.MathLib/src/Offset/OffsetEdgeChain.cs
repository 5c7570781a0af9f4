/*
 * Offsets a chain of 2D base curves by a signed distance and assembles the results into connected
 * offset paths. AddOffsetEdge turns each line, arc or polyline into an OffsetEdge in
 * _edgesStorage. BuildOffset then runs a fixed sequence: join neighbouring edges by extension,
 * fillet or chamfer; split edges where they cross; optionally kill edges with zero winding number;
 * group edges that share endpoints into components; order each component end to start; and give
 * components separate curve copies. All edges must be added before BuildOffset, and results are
 * read afterwards per component index. Storage order matters throughout, since neighbours and tree
 * indices come from list positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Compatibility;

namespace AlbeDor.MathLib.Offset
{
    /// <summary>
    /// 偏移边链 - 对应ACIS的ACIS_OFFSET_EDGE_CHAIN类
    /// 来自 OffsetEdgeChain.hpp
    /// </summary>
    internal class OffsetEdgeChain
    {
        /// <summary>
        /// The distance as given. OffsetCurve flips its sign for each edge, and the extend and
        /// chamfer joins derive their lengths from it.
        /// </summary>
        private double _offsetDist;
        /// <summary>
        /// With true, a non-reversed base curve keeps the sign of _offsetDist and a reversed one
        /// gets it negated; with false the two cases swap.
        /// </summary>
        private bool _isPosDirLeft;
        /// <summary>
        /// Supplies equalPoint() for point coincidence, split margins, closure tests and curve
        /// intersections; the constructor falls back to the global tolerance when given null.
        /// </summary>
        private Hatch.CommonTol _tolerance;
        /// <summary>
        /// Set by ConnectEdges before the join loop; when false, the last edge in sorted order is
        /// not joined to the first.
        /// </summary>
        private bool _isClosed;          // 输入轮廓是否闭合
        private bool _isCCW;             // 是否逆时针
        private Hatch.CommonTol _accurateTol;

        // 存储所有偏移边
        private List<OffsetEdge> _edgesStorage = new List<OffsetEdge>();

        // 连接过程中生成的辅助边（连接结束后再加入存储）
        private List<OffsetEdge> _pendingAuxEdges = new List<OffsetEdge>();

        // 存储连通分量
        private List<List<OffsetEdge>> _compEdges = new List<List<OffsetEdge>>();

        // 存储偏移后的曲线
        private List<Hatch.RegionCurve> _curveStorage = new List<Hatch.RegionCurve>();

        // 曲线共享映射 (曲线 -> 使用该曲线的边列表)
        private Dictionary<Hatch.RegionCurve, List<OffsetEdge>> _curveShareMap = new Dictionary<Hatch.RegionCurve, List<OffsetEdge>>();

        // 偏移后的轮廓范围
        private Hatch.RegionExtents _offsetCurvesExt;

        /// <summary>
        /// 构造函数
        /// </summary>
        public OffsetEdgeChain(double offsetDist, bool isPosDirLeft = true, Hatch.CommonTol tol = null)
        {
            // Only stores settings; no edge or curve exists until AddOffsetEdge is called.
            _offsetDist = offsetDist;
            _isPosDirLeft = isPosDirLeft;
            _tolerance = tol ?? Hatch.CommonTol.GTol;
            _accurateTol = Hatch.CommonTol.GTol;
            _offsetCurvesExt = new Hatch.RegionExtents();
        }

        /// <summary>
        /// 添加待偏移的边缘
        /// </summary>
        /// <param name="baseCurve">基曲线</param>
        /// <param name="range">曲线参数范围</param>
        /// <param name="reversed">是否反转</param>
        /// <returns>是否添加成功</returns>
        public bool AddOffsetEdge(Hatch.RegionCurve baseCurve, InterRange range, bool reversed)
        {
            // 验证输入曲线
            if (!ValidateBaseEdge(baseCurve, range))
                return false;

            // 根据曲线类型调用不同的偏移方法
            Hatch.RegionCurve offsetCurve = OffsetCurve(baseCurve, range, reversed);
            // OffsetCurve gives null for unsupported curve types and for arcs whose new radius is
            // at or below equalPoint, so such inputs are rejected and storage is left unchanged.
            if (offsetCurve == null)
                return false;

            // 创建偏移边缘
            OffsetEdge edge = new OffsetEdge(offsetCurve, range);
            // The edge keeps its base curve, range and reversed flag so GetInputData can hand the
            // original input back; splits copy these fields to every piece.
            edge.BaseCurve = baseCurve;
            edge.BaseRange = range;
            edge.BaseReversed = reversed;

            // 添加到列表
            _edgesStorage.Add(edge);
            // _curveStorage collects every offset curve made here; ResolveSharedCurves later
            // appends its copies to the same list.
            _curveStorage.Add(offsetCurve);

            return true;
        }

        /// <summary>
        /// 构建偏移路径
        /// </summary>
        public uint BuildOffset(OffsetCrvExtType type, double minAngleForContinuation,
                               bool needEvalOrientation)
        {
            // 步骤1: 连接边缘
            ConnectEdges(type, minAngleForContinuation);

            // 步骤2: 边缘相互分割
            SplitEdgesByEachOther(type);

            // 步骤3: 移除多余的边缘（如果需要）
            if (needEvalOrientation)
            {
                // Only with needEvalOrientation are edges with winding number zero killed; any
                // failure there, including an empty storage, ends the build with 0.
                if (!RemoveExtraEdges())
                    return 0;
            }

            // 步骤4: 寻找连通分量
            int componentNum = FindConnectedComponents();
            // A result of 0 covers both failure and the case where no alive edge remains.
            if (componentNum <= 0)
                return 0;

            // 步骤5: 排序组件中的边缘
            if (!OrderEdgesInComponents())
                return 0;

            // 步骤6: 解决曲线共享问题
            ResolveSharedCurves((uint)componentNum);

            // The count returned is the range of valid compIdx values for GetCompCurves,
            // GetIntervals and GetReverseFlags.
            return (uint)componentNum;
        }

        /// <summary>
        /// 获取指定组件的偏移曲线
        /// </summary>
        public List<Hatch.RegionCurve> GetCompCurves(uint compIdx)
        {
            // An out-of-range index yields an empty list rather than an exception. All three
            // component getters use the same filter and the same order, so their lists stay
            // index-aligned.
            List<Hatch.RegionCurve> curves = new List<Hatch.RegionCurve>();
            if (compIdx < (uint)_compEdges.Count)
            {
                foreach (var edge in _compEdges[(int)compIdx])
                {
                    if (edge.Alive && !edge.Virtual)
                        curves.Add(edge.Curve);
                }
            }
            return curves;
        }

        /// <summary>
        /// 获取指定组件的参数区间
        /// </summary>
        public List<Hatch.RegionInterval> GetIntervals(uint compIdx)
        {
            // Intervals come from each edge's current Range, which splitting, trimming and merging
            // may have moved away from the base range.
            List<Hatch.RegionInterval> intervals = new List<Hatch.RegionInterval>();
            if (compIdx < (uint)_compEdges.Count)
            {
                foreach (var edge in _compEdges[(int)compIdx])
                {
                    if (edge.Alive && !edge.Virtual)
                        intervals.Add(new Hatch.RegionInterval(edge.Range.Min, edge.Range.Max, 1e-9));
                }
            }
            return intervals;
        }

        /// <summary>
        /// 获取指定组件的反转标志
        /// </summary>
        public List<bool> GetReverseFlags(uint compIdx)
        {
            // Reports the base curve's reversed flag for each kept edge; joint edges made by
            // fillet or chamfer never have it set in this class.
            List<bool> flags = new List<bool>();
            if (compIdx < (uint)_compEdges.Count)
            {
                foreach (var edge in _compEdges[(int)compIdx])
                {
                    if (edge.Alive && !edge.Virtual)
                        flags.Add(edge.BaseReversed);
                }
            }
            return flags;
        }

        /// <summary>
        /// 获取偏移输入数据（用于刷新）
        /// </summary>
        public void GetInputData(out List<Hatch.RegionCurve> curves,
                              out List<Hatch.RegionInterval> intervals,
                              out List<bool> reverseFlags)
        {
            // Unlike the component getters, this walks all of storage, dead edges included, and
            // skips only edges without a base curve, which leaves out the joint edges.
            curves = new List<Hatch.RegionCurve>();
            intervals = new List<Hatch.RegionInterval>();
            reverseFlags = new List<bool>();

            foreach (var edge in _edgesStorage)
            {
                if (edge.BaseCurve != null)
                {
                    curves.Add(edge.BaseCurve);
                    // The interval is the edge's current Range, not BaseRange, so after splitting
                    // every piece of one base curve shows up as its own entry.
                    intervals.Add(new Hatch.RegionInterval(edge.Range.Min, edge.Range.Max, 1e-9));
                    reverseFlags.Add(edge.BaseReversed);
                }
            }
        }

        // ========== 私有方法 ==========

        /// <summary>
        /// 连接边缘 - 对应ACIS的connectEdges()方法
        /// </summary>
        private void ConnectEdges(OffsetCrvExtType type, double minAngleForContinuation)
        {
            // With zero or one edge there is nothing to join, and _isClosed keeps whatever value
            // it already had.
            if (_edgesStorage.Count <= 1)
                return;

            // 判断输入轮廓是否闭合
            _isClosed = IsInputContourClosed();

            // 按位置排序边缘
            SortEdgesByPosition();

            // 遍历每个边缘，尝试与下一个边缘连接
            for (int i = 0; i < _edgesStorage.Count; i++)
            {
                // The loop walks the order set by SortEdgesByPosition, so each edge's successor is
                // its nearest chained neighbour; the wrap in GetNextEdge joins the last edge to
                // the first on a closed contour.
                var curEdge = _edgesStorage[i];
                if (!curEdge.Alive)
                    continue;

                // 如果是最后一条边缘且输入轮廓不闭合，不需要与下一条边缘连接
                if (i == _edgesStorage.Count - 1 && !_isClosed)
                    continue;

                // 获取下一条边缘
                var nextEdge = GetNextEdge(curEdge, true);
                // curEdge is alive and the search wraps round to it, so the result is never null
                // here; with a single alive edge it is curEdge itself.
                if (nextEdge == null)
                    continue;

                // 检查是否需要连接
                bool gap = false;
                double angle = 0.0;
                // Edges are joined only when the end of curEdge and the start of nextEdge are
                // farther apart than equalPoint, or their end tangents differ by more than 0.1
                // rad.
                if (!AreOffsetEdgesMakingGap(curEdge, nextEdge, gap, angle))
                    continue;

                // 如果当前边缘已经连接过，跳过
                if (curEdge.ConnectedWithNext)
                    continue;

                // 连接边缘
                ConnectEdgeWithNext(curEdge, type, minAngleForContinuation);
            }

            // Joint edges are appended only now, so the loop bound and the positions GetNextEdge
            // relies on stay fixed while joining. They end up after the sorted edges and never
            // take part in the join loop themselves.
            _edgesStorage.AddRange(_pendingAuxEdges);
            _pendingAuxEdges.Clear();
        }

        /// <summary>
        /// 获取边缘的下一条存活边缘
        /// </summary>
        private OffsetEdge GetNextEdge(OffsetEdge edge, bool onlyAlive = true)
        {
            if (edge == null)
                return null;

            // IndexOf is a linear search, so each call is O(n) and the join loop as a whole is
            // O(n²).
            int currentIndex = _edgesStorage.IndexOf(edge);
            if (currentIndex < 0)
                return null;

            // Wraps past the last element to index 0, so the successor of the last edge is the
            // first.
            int nextIndex = (currentIndex + 1) % _edgesStorage.Count;

            if (onlyAlive)
            {
                // 查找下一个存活的边缘
                int startIndex = nextIndex;
                // The do-while visits every index once, ending with edge's own index, so an alive
                // edge with no other alive edge returns itself.
                do
                {
                    OffsetEdge nextEdge = _edgesStorage[nextIndex];
                    if (nextEdge.Alive)
                        return nextEdge;
                    nextIndex = (nextIndex + 1) % _edgesStorage.Count;
                }
                while (nextIndex != startIndex);

                // Reached only when every stored edge, edge included, is dead.
                return null; // 所有边都不存活
            }
            else
            {
                // 返回下一个边（不管是否存活）
                return _edgesStorage[nextIndex];
            }
        }

        /// <summary>
        /// 边缘相互分割 - 对应ACIS的splitEdgesByEachOther()方法
        /// </summary>
        private void SplitEdgesByEachOther(OffsetCrvExtType type)
        {
            if (_edgesStorage.Count <= 1)
                return;

            // 构建BVH
            var bvh = BuildBVH(_edgesStorage, true);
            // BuildBVH gives null only for an empty list, which the count check above already
            // rules out.
            if (bvh == null)
                return;

            var intersectionsToProcess = new List<Tuple<OffsetEdge, OffsetEdge>>();

            // 找出所有潜在相交的边缘对
            for (int i = 0; i < _edgesStorage.Count; i++)
            {
                var edge1 = _edgesStorage[i];
                if (!edge1.Alive)
                    continue;

                var extents = edge1.GetExtents(false);

                // 在BVH中查找相交的边缘
                var intersectedIndices = new List<int>();
                bvh.Find(extents, intersectedIndices, 0.0);

                // 创建边缘副本列表用于迭代中修改
                var currentEdges = new List<OffsetEdge>();
                foreach (int idx in intersectedIndices)
                {
                    // Tree indices equal storage positions because BuildBVH adds a placeholder box
                    // for each dead edge. Pairs are only collected in this loop, so storage does
                    // not grow while the indices are in use.
                    currentEdges.Add(_edgesStorage[idx]);
                }

                foreach (var edge2 in currentEdges)
                {
                    if (edge2 == edge1 || !edge2.Alive)
                        continue;

                    // 检查相邻边缘是否已经连接
                    var nextEdge = GetNextEdge(edge1, true);
                    // An edge and its successor that were joined are not intersected, so their
                    // shared joint point is not taken as a crossing.
                    if (edge2 == nextEdge && edge1.ConnectedWithNext)
                        continue;

                    // 添加到待处理列表
                    intersectionsToProcess.Add(new Tuple<OffsetEdge, OffsetEdge>(edge1, edge2));
                }
            }

            // 处理每对相交的边缘
            foreach (var pair in intersectionsToProcess)
            {
                var edge1 = pair.Item1;
                var edge2 = pair.Item2;

                // 寻找相交点
                var intParams = new List<double>();
                var intParams2 = new List<double>();

                // Intersections are sought only within each edge's current range, using
                // _tolerance.
                var curveInt = new Hatch.RegionCurveCurveInt(
                    edge1.Curve,
                    edge2.Curve,
                    new Hatch.RegionInterval(edge1.Range.Min, edge1.Range.Max, 1e-9),
                    new Hatch.RegionInterval(edge2.Range.Min, edge2.Range.Max, 1e-9),
                    _tolerance);

                int intCount = curveInt.numIntPoints();
                if (intCount > 0)
                {
                    double t1 = 0.0, t2 = 0.0;
                    for (int i = 0; i < intCount; i++)
                    {
                        // For hit i, t1 is the parameter on edge1's curve and t2 the parameter on
                        // edge2's curve.
                        curveInt.getIntParams(i, ref t1, ref t2);
                        intParams.Add(t1);
                        intParams2.Add(t2);
                    }

                    intParams.Sort((a, b) => b.CompareTo(a));
                    intParams2.Sort((a, b) => b.CompareTo(a));

                    // 处理每个交点
                    for (int i = 0; i < intCount; i++)
                    {
                        double param1 = intParams[i];
                        double param2 = intParams2[i];

                        // 在edge1处分割（如果相交点在区间内且不在端点）
                        if (param1 > edge1.Range.Min + _tolerance.equalPoint() &&
                            param1 < edge1.Range.Max - _tolerance.equalPoint())
                        {
                            // This shrinks edge1 to [Min, param1]. Parameters are taken in
                            // descending order, so each later one still lies inside the
                            // shrunken range.
                            SplitEdgeAtParameter(edge1, param1);
                        }

                        // 在edge2处分割（如果相交点在区间内且不在端点）
                        if (param2 > edge2.Range.Min + _tolerance.equalPoint() &&
                            param2 < edge2.Range.Max - _tolerance.equalPoint())
                        {
                            // SplitEdgeAtParameter keeps edge2 as the lower piece, so later pairs
                            // that hold edge2 see only [Min, param2]. The upper piece is a new
                            // edge appended to storage and is not intersected again in this call.
                            SplitEdgeAtParameter(edge2, param2);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 移除多余的边缘 - 对应ACIS的removeExtraEdges()方法
        /// </summary>
        private bool RemoveExtraEdges()
        {
            // An empty storage counts as failure, which makes BuildOffset return 0.
            if (_edgesStorage.Count <= 0)
                return false;

            // 构建BVH
            var bvh = BuildBVH(_edgesStorage, true);
            if (bvh == null)
                return false;

            // 存储每条边的环绕数
            var edgeWindingNumbers = new Dictionary<OffsetEdge, int>();

            // 为每条存活的边计算环绕数
            foreach (var edge in _edgesStorage)
            {
                if (!edge.Alive)
                    continue;

                // 计算边上的一个点
                double param = (edge.Range.Min + edge.Range.Max) / 2;

                // 获取垂直于边的射线
                var ray = GetRandomPerpRay(edge.Curve, param, 0.33);
                // A null ray comes from a zero tangent at the midpoint; such an edge gets no
                // winding number and is never killed here.
                if (ray == null)
                    continue;

                // 评估射线盒
                Hatch.RegionPoint2D rayStart = new Hatch.RegionPoint2D();
                // GetRandomPerpRay builds its ray from a start point, so a ray without one is
                // treated as a broken invariant.
                if (!ray.hasStartPoint(ref rayStart))
                    throw new InvalidOperationException();

                Hatch.RegionVector2D rayDirection = ray.direction();

                // 在BVH中搜索射线相交的盒子
                int windingNumber = 0;

                // 寻找射线与当前边缘的交点，计算环绕数
                if (!EvaluateWindingNumberForEdge(edge, ray,
                    new Hatch.RegionInterval(0.0, double.MaxValue, 1e-9), bvh, out windingNumber))
                {
                    // A failure for any edge ends the pass before any edge has been marked dead.
                    return false;
                }

                // Winding numbers are gathered for all edges first and applied afterwards, so
                // killing one edge does not change the crossings counted for the others.
                edgeWindingNumbers[edge] = windingNumber;
            }

            // 根据环绕数标记要移除的边
            foreach (var kvp in edgeWindingNumbers)
            {
                OffsetEdge edge = kvp.Key;
                int windingNumber = kvp.Value;

                // 如果环绕数为0，标记为不存活
                if (windingNumber == 0)
                {
                    // Any nonzero count, of either sign, keeps the edge alive.
                    edge.Alive = false;
                }
            }

            return true;
        }

        /// <summary>
        /// 评估边缘的环绕数 - 对应ACIS的evalWindingNumberForEdge()方法
        /// </summary>
        private bool EvaluateWindingNumberForEdge(OffsetEdge edge,
                                                  Hatch.RegionRay ray,
                                                  Hatch.RegionInterval rayInterval,
                                                  RegionExtentsSearchTree2d bvh,
                                                  out int windingNumber)
        {
            // The out value starts at 0, so an edge whose ray hits nothing gets 0 and is later
            // killed.
            windingNumber = 0;

            // 计算射线的包围盒
            var rayExtents = new Hatch.RegionExtents();
            Hatch.RegionPoint2D start = new Hatch.RegionPoint2D();
            if (!ray.hasStartPoint(ref start))
                throw new InvalidOperationException();
            rayExtents.extend(start);
            // The box runs from the ray start to the point at the interval's upper bound; with the
            // double.MaxValue bound passed by RemoveExtraEdges it reaches very far along the ray.
            rayExtents.extend(start + ray.direction() * rayInterval.upperBound());

            // 在BVH中查找可能相交的盒子
            List<int> intersectedIndices = new List<int>();
            bvh.Find(rayExtents, intersectedIndices, 0.0);

            var currentEdges = new List<OffsetEdge>();
            foreach (int idx in intersectedIndices)
            {
                // The tree was built by the caller from _edgesStorage, so each found index maps
                // straight back to a stored edge.
                currentEdges.Add(_edgesStorage[idx]);
            }

            // 检查射线与每条边的交点
            foreach (var currentEdge in currentEdges)
            {
                // The edge the ray starts on is skipped, so its own start point is not counted as
                // a crossing.
                if (!currentEdge.Alive || currentEdge == edge)
                    continue;

                // 寻找射线与当前边的交点
                var intPoints = new List<double>();
                var intParams = new List<double>();

                // The ray is intersected as a curve over the given interval, against the other
                // edge's current range only.
                var curveInt = new Hatch.RegionCurveCurveInt(
                    ray,
                    currentEdge.Curve,
                    rayInterval,
                    new Hatch.RegionInterval(currentEdge.Range.Min, currentEdge.Range.Max, 1e-9),
                    _tolerance);

                int intCount = curveInt.numIntPoints();
                if (intCount > 0)
                {
                    double t1 = 0.0, t2 = 0.0;
                    for (int i = 0; i < intCount; i++)
                    {
                        // t1 is the parameter along the ray and t2 the parameter on the other
                        // edge's curve.
                        curveInt.getIntParams(i, ref t1, ref t2);
                        intPoints.Add(t1);
                        intParams.Add(t2);
                    }

                    // 计算环绕数
                    for (int i = 0; i < intCount; i++)
                    {
                        double edgeParam = intParams[i];

                        // 获取边缘在交点处的切线方向
                        var edgeDir = currentEdge.Curve.FirstDerivative(edgeParam);
                        edgeDir.normalize();

                        // 计算叉积判断方向
                        double cross = ray.direction().x * edgeDir.y - ray.direction().y * edgeDir.x;

                        // cross is the z part of ray × tangent: a curve crossing from the ray's
                        // right to its left adds 1, the opposite adds −1, and a hit with cross 0
                        // adds nothing. Example: ray (1,0) and tangent (0,1) give 1·1 − 0·0 = 1,
                        // so +1.
                        if (cross > 0)
                            windingNumber++;
                        else if (cross < 0)
                            windingNumber--;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// 获取垂直于曲线的射线 - 对应ACIS的getRandomPerpRay()方法
        /// </summary>
        private Hatch.RegionRay GetRandomPerpRay(Hatch.RegionCurve curve, double param, double stabilizationCoef)
        {
            if (curve == null)
                return null;

            Hatch.RegionPoint2D evalPoint = curve.evalPoint(param);

            // 计算垂直于曲线的方向
            Hatch.RegionVector2D curveDeriv = curve.FirstDerivative(param);
            // A zero first derivative gives no normal direction, so there is no ray.
            if (curveDeriv.x == 0 && curveDeriv.y == 0)
                return null;

            // 垂直方向（旋转90度）
            Hatch.RegionVector2D perpDir = new Hatch.RegionVector2D(-curveDeriv.y, curveDeriv.x);
            // (−dy, dx) is the tangent rotated 90° anticlockwise, so the ray starts out pointing
            // to the curve's left.
            perpDir.normalize();

            // 添加随机扰动进行稳定化
            if (stabilizationCoef > 0)
            {
                Random rand = new Random();
                // Rotates the normal by a random angle of up to stabilizationCoef·π either way;
                // with 0.33 that is about ±59.4°, so the ray still points to the left side. A new
                // Random is made on each call, so ray directions can differ between runs.
                double randomAngle = stabilizationCoef * (rand.NextDouble() * 2 - 1) * Math.PI;
                double cosA = Math.Cos(randomAngle);
                double sinA = Math.Sin(randomAngle);
                double newX = perpDir.x * cosA - perpDir.y * sinA;
                double newY = perpDir.x * sinA + perpDir.y * cosA;
                perpDir = new Hatch.RegionVector2D(newX, newY);
            }

            // The ray starts on the curve point itself.
            return new Hatch.RegionRay(evalPoint, perpDir);
        }

        /// <summary>
        /// 在指定参数处分割边缘
        /// </summary>
        private void SplitEdgeAtParameter(OffsetEdge edge, double param)
        {
            // Dead edges and parameters at or outside the range leave the edge unchanged;
            // SplitEdgesByEachOther already keeps param at least equalPoint away from both ends.
            if (!edge.Alive || param <= edge.Range.Min || param >= edge.Range.Max)
                return;

            // 创建两个新的参数区间
            InterRange range1 = new InterRange(edge.Range.Min, param);
            InterRange range2 = new InterRange(param, edge.Range.Max);

            // 创建新的边缘
            OffsetEdge newEdge = new OffsetEdge(edge.Curve, range2);
            // The upper piece shares the same curve object and inherits the base data and
            // component index, so both pieces map back to one input and one curve key.
            newEdge.BaseCurve = edge.BaseCurve;
            newEdge.BaseRange = edge.BaseRange;
            newEdge.BaseReversed = edge.BaseReversed;
            newEdge.ComponentIdx = edge.ComponentIdx;

            // 更新原边缘
            edge.Range = range1;
            edge.ConnectedWithNext = false; // 分割后需要重新连接

            // 添加到边列表中
            _edgesStorage.Add(newEdge);
        }

        /// <summary>
        /// 检查偏移边之间是否会产生间隙 - 对应ACIS的areOffsetEdgesMakingGap()方法
        /// </summary>
        private bool AreOffsetEdgesMakingGap(OffsetEdge curEdge, OffsetEdge nextEdge,
                                              bool gap, double angle)
        {
            if (curEdge == null || nextEdge == null)
                return false;

            // 获取两条边的端点
            Hatch.RegionPoint2D end1 = curEdge.GetEndPoint(1, false);
            Hatch.RegionPoint2D start2 = nextEdge.GetEndPoint(0, false);

            // 计算距离
            double gapDist = Math.Sqrt(Math.Pow(end1.x - start2.x, 2) + Math.Pow(end1.y - start2.y, 2));

            // Example: if equalPoint were 1e-6, ends 2e-6 apart would count as a gap.
            gap = gapDist > _tolerance.equalPoint();

            // 计算夹角
            List<Hatch.RegionVector2D> tangents1 = new List<Hatch.RegionVector2D>();
            List<Hatch.RegionVector2D> tangents2 = new List<Hatch.RegionVector2D>();

            // This overload fills a list of tangents at the chosen end; only the first entry is
            // used below.
            curEdge.GetEndPoint(1, tangents1, false);
            nextEdge.GetEndPoint(0, tangents2, false);

            if (tangents1.Count > 0 && tangents2.Count > 0)
            {
                Hatch.RegionVector2D t1 = tangents1[0];
                Hatch.RegionVector2D t2 = tangents2[0];
                t1.normalize();
                t2.normalize();

                // Clamp keeps Acos defined when rounding after normalisation pushes the dot
                // product just past ±1; the result is the unsigned turn between the tangents, in
                // [0, π].
                angle = Math.Acos(FrameworkCompatibility.Clamp(t1.x * t2.x + t1.y * t2.y, -1.0, 1.0));
            }

            // Example: tangents (1,0) and (0,1) give π/2 ≈ 1.571 > 0.1, so the pair is joined even
            // if the ends touch; touching ends with tangents within about 5.7° are left alone.
            return gap || angle > 0.1; // 0.1这个值可以根据实际情况调整
        }

        /// <summary>
        /// 在两个边之间创建连接 - 对应ACIS的connectEdgeWithNext()方法
        /// </summary>
        private void ConnectEdgeWithNext(OffsetEdge edge, OffsetCrvExtType type, double minAngleForContinuation)
        {
            if (edge == null)
                return;

            // The successor is found the same way as in ConnectEdges, skipping dead edges and
            // wrapping round.
            OffsetEdge nextEdge = GetNextEdge(edge, true);
            if (nextEdge == null)
                return;

            bool connectionMade = false;

            // Types not listed fall to default, which makes no joint and leaves ConnectedWithNext
            // unset.
            switch (type)
            {
                // All three extend variants are handled by the same call here.
                case OffsetCrvExtType.Extend:
                case OffsetCrvExtType.ExtendAtStart:
                case OffsetCrvExtType.ExtendAtEnd:
                    // 延伸连接
                    double extLength = _offsetDist * 2.0; // 延伸长度与偏移距离相关
                    // The extension length is twice the offset distance, e.g. 10 for an offset of
                    // 5.
                    connectionMade = ConnectEdgesByExtent(edge, nextEdge, extLength);
                    break;

                case OffsetCrvExtType.Fillet:
                    // 圆角连接
                    connectionMade = ConnectEdgesByFillet(edge, nextEdge);
                    break;

                case OffsetCrvExtType.Chamfer:
                    // 斜角连接
                    double chamferLength = _offsetDist;
                    // The chamfer length equals the offset distance.
                    connectionMade = ConnectEdgesByChamfer(edge, nextEdge, chamferLength);
                    break;

                default:
                    break;
            }

            // Fillet and chamfer set the flag themselves; this covers the extend path. A failed
            // join leaves the flag unset, so SplitEdgesByEachOther still intersects the pair.
            if (connectionMade)
            {
                edge.ConnectedWithNext = true;
            }
        }

        /// <summary>
        /// 通过延伸连接两个边
        /// </summary>
        private bool ConnectEdgesByExtent(OffsetEdge edge1, OffsetEdge edge2, double extLength)
        {
            if (edge1 == null || edge2 == null || !edge1.Alive || !edge2.Alive)
                return false;

            // 获取两条边的端点
            Hatch.RegionPoint2D end1 = edge1.GetEndPoint(1, false);
            Hatch.RegionPoint2D start2 = edge2.GetEndPoint(0, false);

            // 计算距离
            double distance = Distance(end1, start2);
            // Ends already within equalPoint count as joined, and no range is changed.
            if (distance <= _tolerance.equalPoint())
                return true;

            // 延长相关边缘
            bool edge1IsExtendable = edge1.Curve is Hatch.RegionLineSeg ||
                                    edge1.Curve is Hatch.RegionCircArc;
            bool edge2IsExtendable = edge2.Curve is Hatch.RegionLineSeg ||
                                    edge2.Curve is Hatch.RegionCircArc;

            // Only lines and arcs can be lengthened; if neither edge can be, the join fails with
            // both ranges untouched.
            if (!edge1IsExtendable && !edge2IsExtendable)
                return false;

            // 延伸曲线
            Hatch.RegionInterval extRange1 = new Hatch.RegionInterval(edge1.Range.Min, edge1.Range.Max + extLength, 1e-9);
            Hatch.RegionInterval extRange2 = new Hatch.RegionInterval(edge2.Range.Min - extLength, edge2.Range.Max, 1e-9);
            InterRange savedRange1 = edge1.Range;
            InterRange savedRange2 = edge2.Range;

            if (edge1IsExtendable)
                edge1.ExtendInterval(extLength, true); // 延伸末端
            if (edge2IsExtendable)
                edge2.ExtendInterval(extLength, false); // 延伸起点

            // 计算延伸曲线的相交点
            bool trimmed;
            // When both edges grow, each is trimmed against the other; otherwise only the
            // extendable edge is trimmed, against the other edge's unextended range.
            if (edge1IsExtendable && edge2IsExtendable)
            {
                // The && skips the second trim when the first fails.
                trimmed = edge1.TrimByOtherEdgeExtended(edge2, true, _tolerance, extRange1, extRange2)
                    && edge2.TrimByOtherEdgeExtended(edge1, false, _tolerance, extRange2, extRange1);
            }
            else if (edge1IsExtendable)
            {
                trimmed = edge1.TrimByOtherEdgeExtended(edge2, true, _tolerance, extRange1,
                    new Hatch.RegionInterval(edge2.Range.Min, edge2.Range.Max, 1e-9));
            }
            else
            {
                trimmed = edge2.TrimByOtherEdgeExtended(edge1, false, _tolerance, extRange2,
                    new Hatch.RegionInterval(edge1.Range.Min, edge1.Range.Max, 1e-9));
            }
            // A failed trim puts both edges back to their ranges before the extension.
            if (!trimmed)
            {
                edge1.Range = savedRange1;
                edge2.Range = savedRange2;
                return false;
            }

            // 验证连接是否成功
            end1 = edge1.GetEndPoint(1, false);
            start2 = edge2.GetEndPoint(0, false);

            // Success needs the trimmed ends within ten times equalPoint, looser than the check at
            // the start.
            return Distance(end1, start2) <= _tolerance.equalPoint() * 10; // 放宽容差
        }

        /// <summary>
        /// 通过圆角连接两个边
        /// </summary>
        private bool ConnectEdgesByFillet(OffsetEdge edge1, OffsetEdge edge2)
        {
            if (edge1 == null || edge2 == null || !edge1.Alive || !edge2.Alive)
                return false;

            // 获取两条边的端点
            Hatch.RegionPoint2D end1 = edge1.GetEndPoint(1, false);
            Hatch.RegionPoint2D start2 = edge2.GetEndPoint(0, false);

            double distance = Distance(end1, start2);
            if (distance <= _tolerance.equalPoint())
                return true;

            // 获取端点处的切线
            List<Hatch.RegionVector2D> tangents1 = new List<Hatch.RegionVector2D>();
            List<Hatch.RegionVector2D> tangents2 = new List<Hatch.RegionVector2D>();

            edge1.GetEndPoint(1, tangents1, false);
            edge2.GetEndPoint(0, tangents2, false);

            // Without end tangents neither the turn angle nor the fillet can be worked out.
            if (tangents1.Count == 0 || tangents2.Count == 0)
                return false;

            Hatch.RegionVector2D tangent1 = tangents1[0];
            Hatch.RegionVector2D tangent2 = tangents2[0];
            tangent1.normalize();
            tangent2.normalize();

            // 计算夹角
            double dotProduct = tangent1.x * tangent2.x + tangent1.y * tangent2.y;
            // Atan2 of the cross and dot products gives the signed turn from tangent1 to tangent2,
            // in (−π, π]; example: (1,0) to (0,1) gives +π/2.
            double angle = Math.Atan2(tangent1.x * tangent2.y - tangent1.y * tangent2.x, dotProduct);

            // 如果角度太小，不使用圆角
            if (Math.Abs(angle) < 1e-5 || Math.Abs(Math.Abs(angle) - Math.PI) < 1e-5)
            {
                // Tangents within 1e-5 rad of parallel or antiparallel fall back to an extend join
                // with a fixed length of 100, and that join's result becomes the return value.
                return ConnectEdgesByExtent(edge1, edge2, 100.0); // 使用延伸作为替代
            }

            // 计算圆角半径
            double filletRadius = distance / 2.0 * Math.Tan(Math.Abs(angle) / 4.0); // 基于经验公式

            // 调整两条边的范围以适应圆角
            if (edge1.Curve is Hatch.RegionLineSeg || edge1.Curve is Hatch.RegionCircArc)
            {
                // The trim is in parameter units. For a line it divides by the tangent length
                // after normalisation, so it equals filletRadius; for an arc it divides by the
                // radius to give an angle.
                double trimAmount = edge1.Curve is Hatch.RegionCircArc filletArc1 ? filletRadius / filletArc1.radius() : filletRadius / tangent1.length();
                // Example: ends 2 apart with a π/2 turn give filletRadius = 2/2·tan(π/8) ≈ 0.414,
                // so a line edge's Max moves down by about 0.414.
                double newParamMax = edge1.Range.Max - trimAmount;
                // The trim is skipped when it would use up the whole range, so a short edge keeps
                // its full extent.
                if (newParamMax > edge1.Range.Min)
                {
                    edge1.Range = new InterRange(edge1.Range.Min, newParamMax);
                }
            }

            if (edge2.Curve is Hatch.RegionLineSeg || edge2.Curve is Hatch.RegionCircArc)
            {
                double trimAmount = edge2.Curve is Hatch.RegionCircArc filletArc2 ? filletRadius / filletArc2.radius() : filletRadius / tangent2.length();
                // edge2 is trimmed at its start, in the same way edge1 was trimmed at its end.
                double newParamMin = edge2.Range.Min + trimAmount;
                if (newParamMin < edge2.Range.Max)
                {
                    edge2.Range = new InterRange(newParamMin, edge2.Range.Max);
                }
            }

            // 重新获取端点
            end1 = edge1.GetEndPoint(1, false);
            // The endpoints are read again so the arc is placed between the trimmed ends.
            start2 = edge2.GetEndPoint(0, false);

            // dir1 is the left-hand normal of edge1's end tangent.
            Hatch.RegionVector2D dir1 = new Hatch.RegionVector2D(-tangent1.y, tangent1.x);
            Hatch.RegionVector2D dir2 = new Hatch.RegionVector2D(-tangent2.y, tangent2.x);
            dir1.normalize();
            dir2.normalize();

            // 计算中心点：从第一条边的端点沿法向偏移
            Hatch.RegionPoint2D center = new Hatch.RegionPoint2D();
            double radius = filletRadius;
            // The centre lies one radius along that normal from edge1's trimmed end, so that end
            // lies on the arc.
            center.x = end1.x + dir1.x * radius;
            center.y = end1.y + dir1.y * radius;

            Hatch.RegionCircArc arc = new Hatch.RegionCircArc();
            arc.setCenter(center);
            arc.setRadius(radius);

            // 计算起始角度和结束角度
            Hatch.RegionVector2D v1 = new Hatch.RegionVector2D(end1.x - center.x, end1.y - center.y);
            Hatch.RegionVector2D v2 = new Hatch.RegionVector2D(start2.x - center.x, start2.y - center.y);

            // Angles are those of the two end points as seen from the centre, each in (−π, π].
            double startAngle = Math.Atan2(v1.y, v1.x);
            double endAngle = Math.Atan2(v2.y, v2.x);

            // 确保角度在正确范围内
            if (Math.Abs(endAngle - startAngle) > Math.PI)
            {
                // When the two angles differ by more than π, the smaller one is raised by 2π so
                // the span goes the short way round; example: 170° and −170° become 170° and 190°.
                if (endAngle > startAngle)
                    startAngle += 2 * Math.PI;
                else
                    endAngle += 2 * Math.PI;
            }

            // 设置圆弧参数
            Hatch.RegionInterval interval = new Hatch.RegionInterval(startAngle, endAngle, 1e-9);
            // The interval keeps start-to-end order, which may be descending, while the edge below
            // gets the ascending range.
            arc.setInterval(interval);

            // 将圆弧作为辅助边缘添加到边缘列表中
            OffsetEdge arcEdge = new OffsetEdge(arc, new InterRange(Math.Min(startAngle, endAngle), Math.Max(startAngle, endAngle)));
            // Auxiliary joint edges are appended to storage once the joining pass ends. They are
            // not in _curveStorage and carry no base curve, so GetInputData leaves them out.
            arcEdge.Auxiliary = true; // 标记为连接辅助边
            // The joint is queued rather than stored, so the ConnectEdges loop over storage is
            // unaffected until it ends.
            _pendingAuxEdges.Add(arcEdge);

            // 更新原始边缘的连接状态
            edge1.ConnectedWithNext = true;

            return true;
        }

        /// <summary>
        /// 通过斜角连接两个边
        /// </summary>
        private bool ConnectEdgesByChamfer(OffsetEdge edge1, OffsetEdge edge2, double chamferLength)
        {
            if (edge1 == null || edge2 == null || !edge1.Alive || !edge2.Alive)
                return false;

            // 获取两条边的端点
            Hatch.RegionPoint2D end1 = edge1.GetEndPoint(1, false);
            Hatch.RegionPoint2D start2 = edge2.GetEndPoint(0, false);

            double distance = Distance(end1, start2);
            if (distance <= _tolerance.equalPoint())
                return true;

            // 获取端点处的切线
            List<Hatch.RegionVector2D> tangents1 = new List<Hatch.RegionVector2D>();
            List<Hatch.RegionVector2D> tangents2 = new List<Hatch.RegionVector2D>();

            edge1.GetEndPoint(1, tangents1, false);
            edge2.GetEndPoint(0, tangents2, false);

            if (tangents1.Count == 0 || tangents2.Count == 0)
                return false;

            Hatch.RegionVector2D tangent1 = tangents1[0];
            Hatch.RegionVector2D tangent2 = tangents2[0];
            tangent1.normalize();
            tangent2.normalize();

            // 计算夹角
            double dotProduct = tangent1.x * tangent2.x + tangent1.y * tangent2.y;
            double angle = Math.Atan2(tangent1.x * tangent2.y - tangent1.y * tangent2.x, dotProduct);

            // 如果角度太小，不使用斜角
            if (Math.Abs(angle) < 1e-5 || Math.Abs(Math.Abs(angle) - Math.PI) < 1e-5)
            {
                // As with the fillet, near-parallel tangents fall back to an extend join of length
                // 100.
                return ConnectEdgesByExtent(edge1, edge2, 100.0); // 使用延伸作为替代
            }

            // 计算斜角线段
            double chamferSegmentLength = chamferLength / Math.Sin(Math.Abs(angle) / 2.0);

            // 调整两条边的范围以适应斜角
            if (edge1.Curve is Hatch.RegionLineSeg || edge1.Curve is Hatch.RegionCircArc)
            {
                // Example: chamferLength 5 with a π/2 turn gives 5 / sin(π/4) ≈ 7.07, taken off
                // edge1's end in parameter units; on an arc it is divided by the radius.
                double trimAmount = edge1.Curve is Hatch.RegionCircArc chamferArc1 ? chamferSegmentLength / chamferArc1.radius() : chamferSegmentLength / tangent1.length();
                double newParamMax = edge1.Range.Max - trimAmount;
                if (newParamMax > edge1.Range.Min)
                {
                    edge1.Range = new InterRange(edge1.Range.Min, newParamMax);
                }
            }

            if (edge2.Curve is Hatch.RegionLineSeg || edge2.Curve is Hatch.RegionCircArc)
            {
                double trimAmount = edge2.Curve is Hatch.RegionCircArc chamferArc2 ? chamferSegmentLength / chamferArc2.radius() : chamferSegmentLength / tangent2.length();
                double newParamMin = edge2.Range.Min + trimAmount;
                if (newParamMin < edge2.Range.Max)
                {
                    edge2.Range = new InterRange(newParamMin, edge2.Range.Max);
                }
            }

            // 重新获取端点
            end1 = edge1.GetEndPoint(1, false);
            start2 = edge2.GetEndPoint(0, false);

            // 直接在两个端点之间创建斜角线段
            OffsetEdge chamferEdge = new OffsetEdge(new Hatch.RegionLineSeg(end1, start2), new InterRange(0.0, 1.0));
            // The chamfer is a straight segment from edge1's trimmed end to edge2's trimmed start,
            // with range [0,1].
            chamferEdge.Auxiliary = true; // 标记为连接辅助边
            _pendingAuxEdges.Add(chamferEdge);

            // 更新原始边缘的连接状态
            edge1.ConnectedWithNext = true;

            return true;
        }

        /// <summary>
        /// 构建包围盒搜索树
        /// </summary>
        private RegionExtentsSearchTree2d BuildBVH(List<OffsetEdge> edges, bool recalcExtents)
        {
            if (edges == null || edges.Count == 0)
                return null;

            List<Hatch.RegionExtents> extentsList = new List<Hatch.RegionExtents>(edges.Count);
            for (int i = 0; i < edges.Count; i++)
            {
                var edge = edges[i];
                // Dead or empty edges get an empty box instead of being left out, so tree index i
                // always refers to edges[i].
                if (edge == null || !edge.Alive || edge.Curve == null)
                {
                    extentsList.Add(new Hatch.RegionExtents());
                    continue;
                }

                // 计算边缘的包围盒
                var extents = edge.GetExtents(recalcExtents);
                extentsList.Add(extents);
            }

            return new RegionExtentsSearchTree2d(extentsList);
        }

        /// <summary>
        /// 对边缘列表按位置排序 - 对应ACIS的sortEdgesByPosition()方法
        /// </summary>
        private void SortEdgesByPosition()
        {
            if (_edgesStorage.Count <= 1)
                return;

            var sortedEdges = new List<OffsetEdge>(_edgesStorage.Count);
            OffsetEdge currentEdge = null;

            // 寻找第一个存活的边缘
            foreach (var edge in _edgesStorage)
            {
                if (edge.Alive)
                {
                    currentEdge = edge;
                    break;
                }
            }

            // With no alive edge the storage order is left as it is.
            if (currentEdge == null)
                return;

            sortedEdges.Add(currentEdge);
            HashSet<OffsetEdge> usedEdges = new HashSet<OffsetEdge> { currentEdge };

            // 迭代添加相邻的边缘
            while (usedEdges.Count < _edgesStorage.Count(e => e.Alive))
            {
                // Greedy chaining with no distance limit: each step takes the unused alive edge
                // whose start is nearest the last chosen edge's end. Example: after an edge ending
                // at (1,0), starts at (1,0.001) and (5,5) choose the first.
                Hatch.RegionPoint2D currentEndPoint = sortedEdges.Last().GetEndPoint(1, false);
                OffsetEdge nextEdge = null;
                double minDistance = double.MaxValue;

                // 寻找距离当前边缘最近的下一个边缘
                foreach (var edge in _edgesStorage)
                {
                    if (!edge.Alive || usedEdges.Contains(edge))
                        continue;

                    // 计算当前边缘的端点与该边缘起点的距离
                    Hatch.RegionPoint2D edgeStartPoint = edge.GetEndPoint(0, false);
                    double dist = Distance(currentEndPoint, edgeStartPoint);

                    // Strict < keeps the earliest edge in storage on a tie.
                    if (dist < minDistance)
                    {
                        minDistance = dist;
                        nextEdge = edge;
                    }
                }

                // Reached only when no remaining distance passes the < test, such as a NaN
                // distance; the first unused alive edge is then taken.
                if (nextEdge == null)
                {
                    // 如果找不到连续的边缘，则可能输入曲线是断开的
                    foreach (var edge in _edgesStorage)
                    {
                        if (edge.Alive && !usedEdges.Contains(edge))
                        {
                            nextEdge = edge;
                            break;
                        }
                    }
                }

                if (nextEdge == null)
                    break;

                sortedEdges.Add(nextEdge);
                usedEdges.Add(nextEdge);
            }

            // 添加任何剩余未使用的边缘（包括不存活的）
            foreach (var edge in _edgesStorage)
            {
                // Dead edges go after the chain, in their previous order.
                if (!usedEdges.Contains(edge))
                {
                    sortedEdges.Add(edge);
                }
            }

            // Every edge's position may change, so any index or tree built before this point no
            // longer matches storage.
            _edgesStorage = sortedEdges;
        }

        /// <summary>
        /// 判断输入轮廓是否闭合 - 对应ACIS的isInputContourClosed()方法
        /// </summary>
        private bool IsInputContourClosed()
        {
            OffsetEdge firstEdge = null, lastEdge = null;

            // 找到第一个和最后一个存活的边缘
            for (int i = 0; i < _edgesStorage.Count; i++)
            {
                if (_edgesStorage[i].Alive)
                {
                    if (firstEdge == null)
                        firstEdge = _edgesStorage[i];
                    lastEdge = _edgesStorage[i];
                }
            }

            // With no alive edge, or only one, the result is true only when storage holds at most
            // one entry, dead ones counted.
            if (firstEdge == null || lastEdge == null || firstEdge == lastEdge)
                return _edgesStorage.Count <= 1; // 如果只有一个边缘，则认为是闭合的

            // 计算首尾边缘端点之间的距离
            Hatch.RegionPoint2D firstStart = firstEdge.GetEndPoint(0, true);
            Hatch.RegionPoint2D firstEnd = firstEdge.GetEndPoint(1, true);
            Hatch.RegionPoint2D lastStart = lastEdge.GetEndPoint(0, true);
            Hatch.RegionPoint2D lastEnd = lastEdge.GetEndPoint(1, true);

            // closedStartEnd tests the first edge's end against the last edge's start;
            // closedEndStart tests the first edge's start against the last edge's end.
            bool closedStartEnd = PointsAreEqual(firstEnd, lastStart, _tolerance.equalPoint());
            bool closedEndStart = PointsAreEqual(firstStart, lastEnd, _tolerance.equalPoint());

            // The count includes dead edges. Example: with three stored edges, one matching joint
            // is enough; with exactly two, both joints must match.
            return _edgesStorage.Count > 2 || _edgesStorage.Count == 1 ?
                   (closedStartEnd || closedEndStart) :  // 如果只有1个或更多超过2个，则一端闭合即可
                   (closedStartEnd && closedEndStart);   // 如果有2个，则两端都要闭合
        }

        /// <summary>
        /// 验证基曲线是否有效 - 对应ACIS的validateBaseEdge()方法
        /// </summary>
        private bool ValidateBaseEdge(Hatch.RegionCurve baseCurve, InterRange range)
        {
            return baseCurve != null && !range.IsEmpty();
        }

        /// <summary>
        /// 偏移曲线 - 根据曲线类型调用相应的偏移方法
        /// </summary>
        private Hatch.RegionCurve OffsetCurve(Hatch.RegionCurve baseCurve, InterRange range, bool curveReversed)
        {
            if (baseCurve == null || range.IsEmpty())
                return null;

            double offsetDist = _offsetDist;
            // Example: distance 2 with _isPosDirLeft false and reversed false gives −2; with
            // _isPosDirLeft true and reversed false it stays 2.
            if ((_isPosDirLeft && curveReversed) || (!_isPosDirLeft && !curveReversed))
                offsetDist = -offsetDist;

            // Only these three curve types are offset; any other gives null, which makes
            // AddOffsetEdge return false.
            switch (baseCurve)
            {
                case Hatch.RegionLineSeg line:
                    return OffsetLine(line, range, offsetDist);
                case Hatch.RegionCircArc circArc:
                    return OffsetCircArc(circArc, range, offsetDist);
                case Hatch.RegionPolyline polyline:
                    return OffsetPolyline(polyline, range, offsetDist);
                default:
                    // 不支持的曲线类型
                    return null;
            }
        }

        /// <summary>
        /// 偏移直线
        /// </summary>
        private Hatch.RegionCurve OffsetLine(Hatch.RegionLineSeg line, InterRange range, double offsetDist)
        {
            // Only the part of the base line within range is offset, so the result runs from
            // evalPoint(Min) to evalPoint(Max).
            Hatch.RegionPoint2D startPoint = line.evalPoint(range.Min);
            Hatch.RegionPoint2D endPoint = line.evalPoint(range.Max);

            // 计算垂直方向
            Hatch.RegionVector2D direction = endPoint - startPoint;
            // (−dy, dx) turns the direction 90° anticlockwise, so a positive offset moves the
            // segment to its left. Example: (0,0)-(2,0) with offset 1 gives (0,1)-(2,1).
            Hatch.RegionVector2D perpDirection = new Hatch.RegionVector2D(-direction.y, direction.x);
            perpDirection.normalize();

            // 偏移点
            Hatch.RegionVector2D offsetVec = perpDirection * offsetDist;
            Hatch.RegionPoint2D offsetStart = new Hatch.RegionPoint2D { x = startPoint.x + offsetVec.x, y = startPoint.y + offsetVec.y };
            Hatch.RegionPoint2D offsetEnd = new Hatch.RegionPoint2D { x = endPoint.x + offsetVec.x, y = endPoint.y + offsetVec.y };

            // 创建偏移线段
            Hatch.RegionLineSeg offsetLine = new Hatch.RegionLineSeg();
            offsetLine.set(offsetStart, offsetEnd);

            return offsetLine;
        }

        /// <summary>
        /// 偏移圆弧
        /// </summary>
        private Hatch.RegionCurve OffsetCircArc(Hatch.RegionCircArc arc, InterRange range, double offsetDist)
        {
            Hatch.RegionPoint2D center = arc.center();
            double radius = arc.radius();

            // 更新半径
            double newRadius = arc.isClockWise() ? radius + offsetDist : radius - offsetDist;
            // Example: a clockwise arc of radius 5 with offset 2 becomes radius 7, an
            // anticlockwise one radius 3; an offset of 5 or more on the anticlockwise arc returns
            // null.
            if (newRadius <= _tolerance.equalPoint())
                return null; // 如果半径太小或负，则移除圆弧

            // 创建偏移圆弧offsetArc
            Hatch.RegionCircArc offsetArc = new Hatch.RegionCircArc();
            // The start and end angles are read from the base arc itself.
            double startAng = arc.startAng();
            double endAng = arc.endAng();
            bool clockwise = arc.isClockWise();
            // The arc keeps its centre, its angles, its reference vector and its direction. Only
            // the radius changes, so a positive offset moves the arc to the left of its
            // direction, as for lines.
            offsetArc.set(center, newRadius, startAng, endAng, arc.refVec(), clockwise);

            return offsetArc;
        }

        /// <summary>
        /// 偏移多段线
        /// </summary>
        private Hatch.RegionCurve OffsetPolyline(Hatch.RegionPolyline polyline, InterRange range, double offsetDist)
        {
            // 多段线偏移：对每个线段单独偏移，然后连接
            var offsetPoints = new Hatch.CommonArray<Hatch.RegionPoint2D>();

            // 获取多段线的顶点
            foreach (var pt in polyline.fitPoints())
            {
                offsetPoints.append(new Hatch.RegionPoint2D(pt.x, pt.y));
            }

            // Fewer than two vertices make no segment, so there is nothing to offset.
            if (offsetPoints.Count < 2)
                return null;

            // 计算每个线段的偏移
            var resultPoints = new Hatch.CommonArray<Hatch.RegionPoint2D>();
            // Holds the previous segment's unit normal for the corner at the next vertex; its zero
            // start value is never used, because no corner is computed for i = 0.
            Hatch.RegionVector2D prevPerpDir = new Hatch.RegionVector2D(0, 0);

            for (int i = 0; i < offsetPoints.Count - 1; i++)
            {
                Hatch.RegionPoint2D start = offsetPoints[i];
                Hatch.RegionPoint2D end = offsetPoints[i + 1];

                // 计算方向向量
                Hatch.RegionVector2D dir = end - start;
                Hatch.RegionVector2D perpDir = new Hatch.RegionVector2D(-dir.y, dir.x);
                // Each segment moves by its own normal, and an interior vertex is placed where
                // the two adjacent offset lines meet, so corners are mitred. Example: with an
                // offset of 1 on (0,0)-(2,0)-(2,2), the result is (0,1), (1,1), (1,2).
                perpDir.normalize();

                // 计算偏移向量
                Hatch.RegionVector2D offsetVec = perpDir * offsetDist;

                // 偏移点
                Hatch.RegionPoint2D offsetStart = new Hatch.RegionPoint2D
                {
                    x = start.x + offsetVec.x,
                    y = start.y + offsetVec.y
                };
                if (i > 0)
                {
                    // denom is 1 + cos of the turn between the normals n1 and n2. The vertex start
                    // + (n1 + n2)·d/denom lies at distance d from both offset lines, since (n1 +
                    // n2)·n1 = denom.
                    double denom = 1.0 + prevPerpDir.x * perpDir.x + prevPerpDir.y * perpDir.y;
                    // When the normals are nearly opposite, at a turn back of almost 180°, denom
                    // nears 0, and the plain offset of the segment start is used instead of a
                    // corner point that grows without bound.
                    if (denom > _tolerance.equalPoint())
                    {
                        double scale = offsetDist / denom;
                        offsetStart.x = start.x + (prevPerpDir.x + perpDir.x) * scale;
                        offsetStart.y = start.y + (prevPerpDir.y + perpDir.y) * scale;
                    }
                }
                prevPerpDir = perpDir;
                resultPoints.append(offsetStart);

                // 如果是最后一个线段，还要添加终点
                if (i == offsetPoints.Count - 2)
                {
                    // The last vertex takes the last segment's plain offset, as the first vertex
                    // does, because there is no following segment to form a corner with.
                    Hatch.RegionPoint2D offsetEnd = new Hatch.RegionPoint2D
                    {
                        x = end.x + offsetVec.x,
                        y = end.y + offsetVec.y
                    };
                    resultPoints.append(offsetEnd);
                }
            }

            Hatch.RegionPolyline resultPoly = new Hatch.RegionPolyline();
            resultPoly.set(resultPoints, null);
            return resultPoly;
        }

        /// <summary>
        /// 查找连通分量 - 对应ACIS的findConnectedComponents方法
        /// </summary>
        private int FindConnectedComponents()
        {
            _compEdges.Clear();

            // 将不存活的边的分量索引设为-1
            for (int i = _edgesStorage.Count - 1; i >= 0; i--)
            {
                // Dead edges get −1, which matches no component index.
                if (!_edgesStorage[i].Alive)
                    _edgesStorage[i].ComponentIdx = -1;
            }

            // 创建边与连通分量的映射
            var edgeToComponentMap = new Dictionary<OffsetEdge, bool>();
            foreach (var edge in _edgesStorage)
            {
                if (edge.Alive)
                {
                    // Only alive edges are keys; every lookup below is made on an alive edge, so
                    // none of them misses.
                    edgeToComponentMap[edge] = false; // 初始化未访问标记
                }
            }

            int componentIndex = 0;
            foreach (var edge in _edgesStorage)
            {
                if (edge.Alive && !edgeToComponentMap[edge])
                {
                    // 开始新的连通分量搜索
                    var currentComponent = new List<OffsetEdge>();
                    // A stack, so the search is depth-first; an edge may be pushed more than once,
                    // and the visited check on pop drops the repeats.
                    var queue = new Stack<OffsetEdge>(); // 使用栈进行深度优先搜索

                    queue.Push(edge);
                    while (queue.Count > 0)
                    {
                        var currentEdge = queue.Pop();
                        if (!edgeToComponentMap[currentEdge]) // 如果尚未访问
                        {
                            edgeToComponentMap[currentEdge] = true; // 标记为已访问
                            currentEdge.ComponentIdx = componentIndex; // 设置分量索引
                            currentComponent.Add(currentEdge);

                            // 寻找与当前边相连的其他边
                            foreach (var otherEdge in _edgesStorage)
                            {
                                // Each pop scans the whole storage, so building components takes
                                // O(n²) endpoint comparisons.
                                if (otherEdge.Alive && !edgeToComponentMap[otherEdge])
                                {
                                    // 检查两个边是否有公共端点
                                    Hatch.RegionPoint2D curEdgeStart = currentEdge.GetEndPoint(0, false);
                                    Hatch.RegionPoint2D curEdgeEnd = currentEdge.GetEndPoint(1, false);
                                    Hatch.RegionPoint2D otherEdgeStart = otherEdge.GetEndPoint(0, false);
                                    Hatch.RegionPoint2D otherEdgeEnd = otherEdge.GetEndPoint(1, false);

                                    // Two edges link when any of their four end pairs lies within
                                    // equalPoint, whatever their direction, so two edges that both
                                    // end at (1,0) also link.
                                    if (PointsAreEqual(curEdgeStart, otherEdgeStart, _tolerance.equalPoint()) ||
                                        PointsAreEqual(curEdgeStart, otherEdgeEnd, _tolerance.equalPoint()) ||
                                        PointsAreEqual(curEdgeEnd, otherEdgeStart, _tolerance.equalPoint()) ||
                                        PointsAreEqual(curEdgeEnd, otherEdgeEnd, _tolerance.equalPoint()))
                                    {
                                        queue.Push(otherEdge); // 将相连的边入队
                                    }
                                }
                            }
                        }
                    }

                    // The start edge is always added, so every search yields one component.
                    if (currentComponent.Count > 0)
                    {
                        _compEdges.Add(currentComponent);
                        componentIndex++;
                    }
                }
            }

            // Component indices run from 0 to count−1 and match positions in _compEdges.
            return componentIndex;
        }

        /// <summary>
        /// 判断两个点是否相同
        /// </summary>
        private bool PointsAreEqual(Hatch.RegionPoint2D p1, Hatch.RegionPoint2D p2, double tolerance)
        {
            double dx = p1.x - p2.x;
            double dy = p1.y - p2.y;
            // Compares squared distance with squared tolerance, so no square root is needed; a
            // distance equal to the tolerance counts as equal.
            return dx * dx + dy * dy <= tolerance * tolerance;
        }

        /// <summary>
        /// 按边缘顺序重新排列组件中的边
        /// </summary>
        private bool OrderEdgesInComponents()
        {
            if (_compEdges.Count == 0)
                return false;

            for (int compIdx = 0; compIdx < _compEdges.Count; compIdx++)
            {
                var component = _compEdges[compIdx];
                // A component of one edge needs no ordering.
                if (component.Count <= 1)
                    continue;

                // 重新排序边，使它们按连接顺序排列
                var orderedEdges = new List<OffsetEdge>();
                // Ordering starts from the component's first entry, the edge the depth-first
                // search began from.
                var currentEdge = component[0];
                orderedEdges.Add(currentEdge);

                HashSet<OffsetEdge> usedEdges = new HashSet<OffsetEdge> { currentEdge };

                while (orderedEdges.Count < component.Count)
                {
                    // 获取当前边的端点
                    Hatch.RegionPoint2D currentEnd = currentEdge.GetEndPoint(1, false);

                    // 寻找与当前边终点最近的下一个边
                    OffsetEdge nextEdge = null;
                    double minDistance = double.MaxValue;

                    // A candidate is scored by whichever of its ends lies nearer; either way the
                    // walk then continues from the chosen edge's end point.
                    foreach (var edge in component)
                    {
                        if (usedEdges.Contains(edge))
                            continue;

                        // 检查边的起点
                        Hatch.RegionPoint2D start = edge.GetEndPoint(0, false);
                        double distToStart = Distance(currentEnd, start);
                        if (distToStart < minDistance)
                        {
                            minDistance = distToStart;
                            nextEdge = edge;
                        }

                        // 检查边的终点（可能需要反向）
                        Hatch.RegionPoint2D end = edge.GetEndPoint(1, false);
                        double distToEnd = Distance(currentEnd, end);
                        if (distToEnd < minDistance)
                        {
                            minDistance = distToEnd;
                            nextEdge = edge;
                        }
                    }

                    // A link needs the nearest end within ten times equalPoint; otherwise the walk
                    // restarts from the first unused edge in component order.
                    if (nextEdge != null && minDistance <= _tolerance.equalPoint() * 10)
                    {
                        orderedEdges.Add(nextEdge);
                        usedEdges.Add(nextEdge);
                        currentEdge = nextEdge;
                    }
                    else
                    {
                        // 如果找不到连续的边缘，选择第一个未使用的边
                        bool foundUnused = false;
                        foreach (var edge in component)
                        {
                            if (!usedEdges.Contains(edge))
                            {
                                currentEdge = edge;
                                orderedEdges.Add(currentEdge);
                                usedEdges.Add(currentEdge);
                                foundUnused = true;
                                break;
                            }
                        }

                        if (!foundUnused && orderedEdges.Count < component.Count)
                        {
                            // 如果没有找到未使用的边且还有边未添加，则可能存在问题
                            return false;
                        }
                    }
                }

                // 更新组件中的边缘列表
                _compEdges[compIdx] = orderedEdges;
            }

            return true;
        }

        /// <summary>
        /// 计算两点间距离
        /// </summary>
        private double Distance(Hatch.RegionPoint2D p1, Hatch.RegionPoint2D p2)
        {
            double dx = p1.x - p2.x;
            double dy = p1.y - p2.y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// 解决曲线共享问题 - 对应ACIS的解决曲线共享问题的处理
        /// </summary>
        private void ResolveSharedCurves(uint compNum)
        {
            if (compNum == 0) 
                return;

            // 为了解决共享曲线问题，我们需要确保每个组件中的每个边都有唯一的曲线实例
            // 当同一曲线被多次使用（例如在封闭路径的起点和终点处），需要创建曲线副本

            // 重新构建曲线到边的映射
            _curveShareMap.Clear();
            // For each curve object, gathers the alive component edges that use it; split pieces
            // share one curve and so land in one list.
            foreach (var component in _compEdges)
            {
                foreach (var edge in component)
                {
                    if (edge.Alive)
                    {
                        if (!_curveShareMap.ContainsKey(edge.Curve))
                            _curveShareMap[edge.Curve] = new List<OffsetEdge>();

                        _curveShareMap[edge.Curve].Add(edge);
                    }
                }
            }

            // 对每个组件中的边进行处理，确保共享曲线被正确处理
            for (int compIdx = 0; compIdx < compNum; compIdx++)
            {
                if (compIdx >= _compEdges.Count)
                    break;

                var componentEdges = _compEdges[compIdx];

                // 检查当前组件中是否有重复使用的曲线需要修复
                for (int i = 0; i < componentEdges.Count; i++)
                {
                    var currentEdge = componentEdges[i];
                    if (!currentEdge.Alive)
                        continue;

                    // 获取下一个边（可能是环形连接的）
                    int nextIndex = (i + 1) % componentEdges.Count;
                    // The index wraps, so the last edge is checked against the first, as on a
                    // closed loop.
                    var nextEdge = componentEdges[nextIndex];
                    if (!nextEdge.Alive)
                        continue;

                    // 如果当前边的终点正好是起点且自然连接，移除重复部分
                    if (currentEdge.Curve == nextEdge.Curve &&
                        currentEdge.Alive && nextEdge.Alive &&
                        Math.Abs(currentEdge.Range.Max - nextEdge.Range.Min) < _tolerance.equalPoint())
                    {
                        // 延伸当前边以包含下一个边的范围，并移除下一个边
                        currentEdge.Range = new InterRange(currentEdge.Range.Min, nextEdge.Range.Max);
                        // The dead piece stays in the component list; the getters skip it because
                        // they filter on Alive.
                        nextEdge.Alive = false; // 移除重复边
                        _curveShareMap[currentEdge.Curve].Remove(nextEdge);
                    }
                }
            }

            // 对于被多个组件共享的曲线，创建副本
            foreach (var kvp in _curveShareMap)
            {
                var curve = kvp.Key;
                var edges = kvp.Value;

                // A curve used by at most one edge needs no copy.
                if (edges.Count <= 1)
                    continue; // 没有共享，跳过

                // 检查是否跨多个组件共享
                var componentIndices = new Dictionary<int, List<OffsetEdge>>();
                foreach (var edge in edges)
                {
                    if (edge.Alive)
                    {
                        // Edges are grouped by the ComponentIdx set in FindConnectedComponents.
                        int compIdx = edge.ComponentIdx;
                        if (!componentIndices.ContainsKey(compIdx))
                            componentIndices[compIdx] = new List<OffsetEdge>();

                        componentIndices[compIdx].Add(edge);
                    }
                }

                // 如果该曲线被多个组件共享，需要为某些实例创建副本
                if (componentIndices.Count > 1)
                {
                    // 对于除了第一个组件之外的所有组件，创建曲线副本
                    int firstCompIdx = componentIndices.Keys.First();
                    foreach (var componentIdx in componentIndices.Keys)
                    {
                        if (componentIdx != firstCompIdx) // 不是第一个组件
                        {
                            foreach (var edge in componentIndices[componentIdx])
                            {
                                // 创建副本以避免共享
                                var copiedCurve = curve.Copy() as Hatch.RegionCurve;
                                if (copiedCurve != null)
                                {
                                    edge.Curve = copiedCurve;
                                    _curveStorage.Add(copiedCurve);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
