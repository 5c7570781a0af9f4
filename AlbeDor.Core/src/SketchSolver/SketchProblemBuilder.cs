/*
 * Turns a drive model into 2D sketch constraint problems for a sketch solver, one for each
 * geometry-host node. For each host it takes the sketch plane's world-to-local matrix when the
 * host is an extrusion with a sketch. It converts the host's incoming lines, arcs, model lines and
 * reference lines into solver entities in plane-local coordinates and registers them in the
 * problem's context. Constraints are then added in order: lock-to-plane from reference-plane
 * edges, coincidence between endpoints closer than 0.001, then radius and angle constraints from
 * dimension nodes. Plane positions and axes supplied by the caller replace the origins stored in
 * reference-plane data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Compatibility;
using AlbeDor.Core.DriveEngine;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace AlbeDor.Core.SketchSolver
{
    /// <summary>
    /// 从 DriveModel 构建 Sketch 问题
    /// </summary>
    public sealed class SketchProblemBuilder
    {
        /// <summary>
        /// Supplies elements by id (hosts, sketch planes, curve elements) and the global parameter
        /// definitions read for dimension values.
        /// </summary>
        private readonly LcDocument _document;
        /// <summary>
        /// Graph of typed nodes and edges that is walked to find hosts, their curves, reference
        /// planes and dimensions.
        /// </summary>
        private readonly DriveModel _driveModel;
        /// <summary>
        /// Keyed by reference-plane node id. An entry replaces the plane's stored origin with an
        /// absolute offset along the plane axis when lock-to-plane offsets are computed.
        /// </summary>
        private readonly Dictionary<string, double> _resolvedPlanePositions;
        /// <summary>
        /// Optional axis per reference-plane node id, used together with the resolved offset. A
        /// missing or near-zero axis falls back to the plane's world normal.
        /// </summary>
        private readonly Dictionary<string, Vector3> _resolvedPlaneAxes;

        /// <summary>
        /// Document and drive model are required. Null position or axis maps become empty maps, so
        /// every plane then uses its own stored origin and normal.
        /// </summary>
        public SketchProblemBuilder(LcDocument document, DriveModel driveModel, Dictionary<string, double> resolvedPlanePositions, Dictionary<string, Vector3> resolvedPlaneAxes = null)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _driveModel = driveModel ?? throw new ArgumentNullException(nameof(driveModel));
            _resolvedPlanePositions = resolvedPlanePositions ?? new Dictionary<string, double>();
            _resolvedPlaneAxes = resolvedPlaneAxes ?? new Dictionary<string, Vector3>();
        }

        /// <summary>
        /// 构建所有 Sketch 问题（按 GeometryHost 分组）
        /// </summary>
        public List<SketchProblem> BuildAll()
        {
            var problems = new List<SketchProblem>();

            // Each GeometryHost node is built into a fresh SketchProblem of its own; only the
            // document and drive model are shared between them.
            var hostNodes = _driveModel.GetNodesByKind(DriveNodeKind.GeometryHost);

            foreach (var hostNode in hostNodes)
            {
                var problem = BuildForHost(hostNode);
                // A host whose context reports no free parameters is left out of the returned
                // list.
                if (problem != null && problem.Context.FreeParameterCount > 0)
                {
                    problems.Add(problem);
                }
            }

            return problems;
        }

        /// <summary>
        /// 为单个 GeometryHost 构建 Sketch 问题
        /// </summary>
        private SketchProblem BuildForHost(DriveNode hostNode)
        {
            // GeometryHost is null when the element id is empty, non-numeric, not positive or
            // unknown. In that case no matrices are set below.
            var problem = new SketchProblem
            {
                GeometryHostNodeId = hostNode.NodeId,
                GeometryHost = ResolveElement(hostNode.ElementId)
            };

            // 设置平面变换矩阵
            // 从 LcGeometryHost 获取平面引用，构建世界坐标 ↔ 局部坐标的变换矩阵
            if (problem.GeometryHost is LcRvtExtrude3d extrude && extrude.Sketch != null)
            {
                // 获取平面引用
                var planeId = extrude.Sketch.SketchPlaneId;
                // If the sketch's plane id does not resolve to an LcSketchPlane, both matrices
                // stay unset. Later conversions then use world X and Y directly as local
                // coordinates and drop Z.
                var plane = _document.GetElementById(planeId) as LcSketchPlane;

                if (plane != null)
                {
                    // 世界坐标 → 局部坐标矩阵
                    problem.InverseTransform = plane.GetInverseMatrix(_document);
                    // 局部坐标 → 世界坐标矩阵
                    problem.ForwardTransform = plane.GetForwardMatrix(_document);
                }
            }

            // 1. 收集 GeometryHost 下的所有草图曲线节点
            var sketchCurveNodes = _driveModel
                .GetIncomingEdges(hostNode.NodeId)
                .Where(e => e.Kind == DriveEdgeKind.SketchDrivesGeometry)
                .Select(e => _driveModel.FindNode(e.FromNodeId))
                .Where(n => n != null &&
                           (n.Kind == DriveNodeKind.SketchLine ||
                            n.Kind == DriveNodeKind.SketchArc ||
                            n.Kind == DriveNodeKind.ModelLine ||
                            n.Kind == DriveNodeKind.ReferenceLine))
                .ToList();

            // Curves are the sources of SketchDrivesGeometry edges into this host, limited to the
            // four curve kinds. With none, the problem is returned without entities or
            // constraints.
            if (sketchCurveNodes.Count == 0)
            {
                // 没有草图曲线，返回空问题
                return problem;
            }

            // 2. 为每个曲线节点创建辅助实体
            var nodeIdToEntity = new Dictionary<string, ISketchEntity>(StringComparer.OrdinalIgnoreCase);

            // The matrices are set before this loop, so every entity is built in plane-local
            // coordinates.
            foreach (var node in sketchCurveNodes)
            {
                var entity = CreateEntityFromNode(node, problem);
                if (entity != null)
                {
                    // The case-insensitive map lets the constraint builders find the entity for an
                    // edge's target node id. A node whose entity came back null gets no entry, so
                    // edges to it are skipped later.
                    nodeIdToEntity[node.NodeId] = entity;
                    problem.EntityToNodeId[entity] = node.NodeId;
                    problem.Context.RegisterEntity(entity);
                }
            }

            // 3. 从 DriveEdge 创建约束
            // 展开平面端点引用
            BuildLockToPlaneConstraints(problem, nodeIdToEntity);
            BuildClosureConstraints(problem, sketchCurveNodes, nodeIdToEntity);
            // Each builder only adds to the context; this order fixes the order in which
            // constraints enter it.
            BuildAngleAndRadiusConstraints(problem, nodeIdToEntity);

            return problem;
        }

        /// <summary>
        /// 从 DriveNode 创建辅助实体
        /// 优先通过元素引用获取 Curve3d 数据，回退到 DriveNode.Data
        /// </summary>
        private ISketchEntity CreateEntityFromNode(DriveNode node, SketchProblem problem)
        {
            // The lookup may give null or an element of another type; then the node-data fallback
            // below is used.
            var element = ResolveElement(node.ElementId);

            // 优先通过元素引用获取 Curve3d 数据
            if (node.Kind == DriveNodeKind.SketchLine ||
                node.Kind == DriveNodeKind.ModelLine ||
                node.Kind == DriveNodeKind.ReferenceLine)
            {
                // An element-backed line is built from the element's Start and End projected into
                // the plane. Its parameters keep the kinds the entity constructor gives them,
                // whereas the fallback path marks them all Fixed.
                if (element is LcLine3d lineElement && lineElement.Curve3d != null)
                {
                    var localStart = TransformToLocal(problem, lineElement.Start);
                    var localEnd = TransformToLocal(problem, lineElement.End);
                    // ReferenceLine nodes become SolverReferenceLine; the other line kinds become
                    // SolverLine.
                    ISketchEntity entity = node.Kind == DriveNodeKind.ReferenceLine
                        ? new SolverReferenceLine(localStart.X, localStart.Y, localEnd.X, localEnd.Y, node.Name)
                        : new SolverLine(localStart.X, localStart.Y, localEnd.X, localEnd.Y, node.Name);
                    // Only element-backed entities are mapped back to their element; fallback
                    // entities get no EntityToElement entry.
                    problem.EntityToElement[entity] = lineElement;
                    return entity;
                }

                return CreateLineFromNodeData(node, problem);
            }
            else if (node.Kind == DriveNodeKind.SketchArc)
            {
                if (element is LcArc3d arcElement && arcElement.Curve3d != null)
                {
                    // Only the arc centre is transformed. The element's radius and its start and
                    // end angles are passed on without conversion.
                    var localCenter = TransformToLocal(problem, arcElement.Center);
                    var entity = new SolverArc(
                        localCenter.X,
                        localCenter.Y,
                        arcElement.Radius,
                        arcElement.StartAngle,
                        arcElement.EndAngle,
                        node.Name);
                    problem.EntityToElement[entity] = arcElement;
                    return entity;
                }

                return CreateArcFromNodeData(node, problem);
            }

            // 拒绝静默吞掉未支持的实体类型
            problem.Diagnostics.Add(
                $"[Warning] SketchProblemBuilder: Unsupported sketch entity kind '{node.Kind}' (NodeId={node.NodeId}); skipped.");
            // Reached for any other node kind. The null return leaves that node without an entity.
            return null;
        }

        /// <summary>
        /// 从 DriveNode.Data 创建线段（回退方案）
        /// </summary>
        private ISketchEntity CreateLineFromNodeData(DriveNode node, SketchProblem problem)
        {
            // Missing or unparseable keys read as 0. A node without data therefore yields a line
            // from the local image of the world origin to itself.
            var startX = ParseDouble(node.Data, "StartX");
            var startY = ParseDouble(node.Data, "StartY");
            var startZ = ParseDouble(node.Data, "StartZ");
            var endX = ParseDouble(node.Data, "EndX");
            var endY = ParseDouble(node.Data, "EndY");
            var endZ = ParseDouble(node.Data, "EndZ");

            // 经平面变换矩阵将世界坐标变换到平面局部坐标
            var localStart = TransformToLocal(problem, new Vector3(startX, startY, startZ));
            var localEnd = TransformToLocal(problem, new Vector3(endX, endY, endZ));

            ISketchEntity entity = node.Kind == DriveNodeKind.ReferenceLine
                ? new SolverReferenceLine(localStart.X, localStart.Y, localEnd.X, localEnd.Y, node.Name)
                : new SolverLine(localStart.X, localStart.Y, localEnd.X, localEnd.Y, node.Name);

            // 所有参数设为 Fixed
            foreach (var p in entity.Parameters)
            {
                // Every parameter of a line rebuilt from node data is marked Fixed, so such a line
                // adds no free parameters to the context.
                p.Kind = ParameterKind.Fixed;
            }

            return entity;
        }

        /// <summary>
        /// 从 DriveNode.Data 创建圆弧（回退方案）
        /// </summary>
        private ISketchEntity CreateArcFromNodeData(DriveNode node, SketchProblem problem)
        {
            var centerX = ParseDouble(node.Data, "CenterX");
            var centerY = ParseDouble(node.Data, "CenterY");
            var centerZ = ParseDouble(node.Data, "CenterZ");
            // The radius is read as given and is not passed through the plane matrix.
            var radius = ParseDouble(node.Data, "Radius");

            // 退化半径跳过并登记诊断
            if (radius < 1e-9)
            {
                problem.Diagnostics.Add(
                    $"[Warning] SketchProblemBuilder: SketchArc node '{node.NodeId}' has degenerate Radius={radius:E3}; skipped.");
                return null;
            }

            // 经平面变换矩阵将世界坐标变换到平面局部坐标
            var localCenter = TransformToLocal(problem, new Vector3(centerX, centerY, centerZ));

            // 计算起始角和结束角
            var startX = ParseDouble(node.Data, "StartX");
            var startY = ParseDouble(node.Data, "StartY");
            var startZ = ParseDouble(node.Data, "StartZ");
            var endX = ParseDouble(node.Data, "EndX");
            var endY = ParseDouble(node.Data, "EndY");
            var endZ = ParseDouble(node.Data, "EndZ");

            var localStart = TransformToLocal(problem, new Vector3(startX, startY, startZ));
            var localEnd = TransformToLocal(problem, new Vector3(endX, endY, endZ));

            // Angles are measured in the local frame, from the centre to each transformed
            // endpoint, and fall in (-π, π].
            var startAngle = Math.Atan2(localStart.Y - localCenter.Y, localStart.X - localCenter.X);
            var endAngle = Math.Atan2(localEnd.Y - localCenter.Y, localEnd.X - localCenter.X);

            // Pushes the end angle above the start so the arc runs counterclockwise from start to
            // end. For example, start π/2 ≈ 1.571 and end 0 give end 2π ≈ 6.283, a sweep of 3π/2.
            // Equal angles become a full 2π sweep.
            if (endAngle <= startAngle)
            {
                endAngle += 2 * Math.PI;
            }

            // The stored radius is used, not the distance from centre to start, so the arc's ends
            // need not pass exactly through the given points.
            var entity = new SolverArc(localCenter.X, localCenter.Y, radius, startAngle, endAngle, node.Name);

            // 所有参数设为 Fixed
            foreach (var p in entity.Parameters)
            {
                p.Kind = ParameterKind.Fixed;
            }

            return entity;
        }

        /// <summary>
        /// 世界坐标 → 局部坐标
        /// </summary>
        private static Vector3 TransformToLocal(SketchProblem problem, Vector3 point)
        {
            // A null point yields a new default Vector3 rather than an exception.
            if (point == null)
            {
                return new Vector3();
            }

            // Without a plane matrix, world coordinates serve as local ones and the same instance
            // is returned.
            if (problem.InverseTransform == null)
            {
                return point; // 无矩阵时返回原始点
            }

            return point.Clone().ApplyMatrix4(problem.InverseTransform);
        }

        /// <summary>
        /// 将世界坐标方向向量变换到平面局部坐标。
        /// 方向向量仅允许旋转/缩放，不允许平移。
        /// </summary>
        private static Vector3 TransformDirectionToLocal(SketchProblem problem, Vector3 direction)
        {
            if (direction == null)
            {
                return new Vector3();
            }

            if (problem.InverseTransform == null)
            {
                return direction;
            }

            // The point transform also applies the matrix's translation. Transforming the origin
            // and subtracting it removes that part. With a pure translation of (5,0,0), direction
            // (1,0,0) becomes (6,0,0) minus (5,0,0) = (1,0,0).
            var local = direction.Clone().ApplyMatrix4(problem.InverseTransform);
            var origin = new Vector3(0, 0, 0).ApplyMatrix4(problem.InverseTransform);
            return local.Sub(origin);
        }

        /// <summary>
        /// 从 DriveEdge 创建锁定到平面约束
        /// 法向量和原点独立变换
        /// </summary>
        private void BuildLockToPlaneConstraints(SketchProblem problem, Dictionary<string, ISketchEntity> nodeIdToEntity)
        {
            // 区分整线锁定与端点锁定的语义：
            // - LockMode=Whole：整条直线共线，对 Start/End 各施加一条独立的 LockToPlaneConstraint。
            // - LockMode=Endpoint：仅施加在指定端点（Data["EndpointIndex"]="Start"|"End"|"0"|"1"）。
            //
            // 处理要点：
            // 1. RP 的 plane 参数（NormalX / NormalY / NormalZ + Origin）必须经变换矩阵转换到草图平面
            //    局部坐标，否则在非水平草图平面下残差永不收敛。
            // 2. 允许端点在垂直于 plane 法向的方向上浮动（tangent 残差不施加）。
            var constrainedPairs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Scans every edge of either kind in the whole model, not only edges of this host.
            foreach (var edge in _driveModel.Edges.Where(e => e.Kind == DriveEdgeKind.SketchLockToPlane ||
                                                               e.Kind == DriveEdgeKind.ImplicitAttachment))
            {
                // Edges whose target is not one of this host's entities are ignored. So are edges
                // whose source is not a ReferencePlane node.
                if (!nodeIdToEntity.TryGetValue(edge.ToNodeId, out var entity))
                    continue;

                var planeNode = _driveModel.FindNode(edge.FromNodeId);
                if (planeNode == null || planeNode.Kind != DriveNodeKind.ReferencePlane)
                    continue;

                // 法向量应用纯线性变换（无平移）
                // 世界坐标法向量 → 局部坐标法向量
                var normalX_world = ParseDouble(planeNode.Data, "NormalX");
                var normalY_world = ParseDouble(planeNode.Data, "NormalY");
                var normalZ_world = ParseDouble(planeNode.Data, "NormalZ");

                // 经平面变换矩阵将世界坐标方向向量变换到平面局部坐标
                // 使用 TransformDirectionToLocal 而非 TransformToLocal，因为只有方向向量允许旋转/缩放，
                // 不允许平移。
                var normalLocal = TransformDirectionToLocal(problem, new Vector3(normalX_world, normalY_world, normalZ_world));
                // Only the in-plane X and Y of the local normal are kept. For example, local (3,
                // 4, 12) becomes (0.6, 0.8) after 2D normalisation. A normal along local Z has no
                // in-plane part, and the edge is dropped.
                double localNormalX = normalLocal.X;
                double localNormalY = normalLocal.Y;

                // 归一化局部法向量（2D 草图已在视线方向投影过，normal 同样）
                var localNormalLen = Math.Sqrt(localNormalX * localNormalX + localNormalY * localNormalY);
                if (localNormalLen < 1e-9)
                    continue;
                localNormalX /= localNormalLen;
                localNormalY /= localNormalLen;

                // 优先使用求解快照中 LockToPlane 解析后的绝对 offset
                // （沿解析后的平面轴向，缺省为世界法向），否则退化到世界坐标原点投影。
                double localOffset;
                // Resolved branch: the plane passes through origin + axis·(resolved −
                // origin·axis). With origin (0,0,10), axis (0,0,1) and resolved offset 25 that
                // point is (0,0,25), whatever the stored origin's height.
                if (_resolvedPlanePositions.TryGetValue(planeNode.NodeId, out var resolvedWorldOffset))
                {
                    var originX = ParseDouble(planeNode.Data, "OriginX");
                    var originY = ParseDouble(planeNode.Data, "OriginY");
                    var originZ = ParseDouble(planeNode.Data, "OriginZ");
                    Vector3 planeAxis;
                    // A resolved axis counts only if it is longer than 1e-9; it is normalised on a
                    // clone.
                    if (_resolvedPlaneAxes.TryGetValue(planeNode.NodeId, out var resolvedAxis) && resolvedAxis.Length() > 1e-9)
                    {
                        planeAxis = resolvedAxis.Clone().Normalize();
                    }
                    else
                    {
                        planeAxis = new Vector3(normalX_world, normalY_world, normalZ_world).Normalize();
                    }
                    var originWorld = new Vector3(originX, originY, originZ);
                    var planeRefProj = originX * planeAxis.X + originY * planeAxis.Y + originZ * planeAxis.Z;
                    var planeOriginWorld = originWorld + planeAxis * (resolvedWorldOffset - planeRefProj);
                    var planeOriginLocal = TransformToLocal(problem, planeOriginWorld);
                    // The offset is the signed distance of the plane's trace from the local
                    // origin, measured along the unit local normal.
                    localOffset = planeOriginLocal.X * localNormalX + planeOriginLocal.Y * localNormalY;
                }
                else
                {
                    // Without a resolved offset, the stored origin's local image is projected on
                    // the local normal. Missing origin keys read as 0.
                    var originX = ParseDouble(planeNode.Data, "OriginX");
                    var originY = ParseDouble(planeNode.Data, "OriginY");
                    var originZ = ParseDouble(planeNode.Data, "OriginZ");
                    var planeOriginLocal = TransformToLocal(problem, new Vector3(originX, originY, originZ));
                    localOffset = planeOriginLocal.X * localNormalX + planeOriginLocal.Y * localNormalY;
                }
                // A new Driven parameter is registered for every matching edge, even when several
                // edges come from the same plane. All constraints added for this edge share it.
                var planeOffsetParam = new Parameter(
                    localOffset,
                    ParameterKind.Driven,
                    $"{planeNode.NodeId}.offset");
                problem.Context.RegisterParameter(planeOffsetParam);

                if (entity is SolverArc arc)
                {
                    // 圆弧约束：按 LockMode / EndpointIndex 区分整体中心锁定与端点锁定。
                    var lockMode = edge.Data?.GetValueOrDefault("LockMode", "Whole") ?? "Whole";

                    if (string.Equals(lockMode, "Endpoint", StringComparison.OrdinalIgnoreCase))
                    {
                        // 允许 ResolveArcEndpointRole 返回 null 跳过而非 throw，避免单条坏边拖垮整个求解流程。
                        var role = ResolveArcEndpointRole(edge, problem, planeNode.NodeId);
                        if (role != null)
                        {
                            AddLockConstraintIfNew(problem, constrainedPairs, arc, role.Value,
                                normalX: localNormalX, normalY: localNormalY,
                                planeOffsetParam: planeOffsetParam,
                                rpNodeId: planeNode.NodeId, entityNodeId: edge.ToNodeId);
                        }
                    }
                    else
                    {
                        // 整体锁定：把圆弧的 Center 视为一个端点，施加与线段相同的 Whole 分支约束。
                        AddLockConstraintIfNew(problem, constrainedPairs, arc, EndpointRole.Center,
                            normalX: localNormalX, normalY: localNormalY,
                            planeOffsetParam: planeOffsetParam,
                            rpNodeId: planeNode.NodeId, entityNodeId: edge.ToNodeId);
                    }
                    // Whole mode locks only the arc's Center role. Either way, arcs never reach
                    // the line logic below.
                    continue;
                }

                // Only SolverLine and SolverReferenceLine reach the direction test; other entity
                // types are reported and skipped.
                if (!(entity is SolverLine) && !(entity is SolverReferenceLine))
                {
                    // 除直线与圆弧外的其他几何暂不施加 LockToPlane，记录诊断。
                    problem.Diagnostics.Add(
                        $"[Warning] SketchProblemBuilder: LockToPlane for entity {edge.ToNodeId} of type {entity.GetType().Name} not handled.");
                    continue;
                }

                // 求直线方向与法向量的夹角（构造约束阶段：如几何垂直于 RP 法向则整体锁定）
                entity.EvalEndpoint(EndpointRole.Start, out var sx, out var sy);
                entity.EvalEndpoint(EndpointRole.End, out var ex, out var ey);
                var dirX = ex - sx;
                var dirY = ey - sy;
                var dirLen = Math.Sqrt(dirX * dirX + dirY * dirY);
                // A line shorter than 1e-9 has no direction, so only its Start is locked.
                if (dirLen < 1e-9)
                {
                    // 退化直线：仍然做端点锁（保持原行为）
                    AddLockConstraintIfNew(problem, constrainedPairs, entity, EndpointRole.Start,
                        normalX: localNormalX, normalY: localNormalY, planeOffsetParam: planeOffsetParam,
                        rpNodeId: planeNode.NodeId, entityNodeId: edge.ToNodeId);
                    continue;
                }
                // |cos θ| < τ 当且仅当直线方向接近垂直于法向量（直线平行于平面）。
                // 此时整条直线必然共面，整体锁定（两端点各一条独立约束）。
                var cosTheta = (dirX * localNormalX + dirY * localNormalY) / dirLen;
                // A near-zero cosine means the line runs along the plane's trace. With normal
                // (0,1), a line (0,0)–(10,0) gives 0 and a Whole lock. A line (0,0)–(10,10) gives
                // about 0.707 and an Endpoint lock.
                var isWholeLockByLocal = Math.Abs(cosTheta) < 0.001;

                // 字段一致性：
                // 字段 LockMode (Data["LockMode"]) 是上游（BuildSketchLockToPlaneEdges）基于**世界坐标**判定后写下的意图。
                // 但因变换矩阵 / 圆弧退化 / endpoint 接近平面等数值条件，局部几何判断（cosθ）可能给出不同结果。
                // 协议：Endpoint 字段优先；Whole 以局部几何为准。分歧走诊断，方便排查。
                bool isWholeLock;
                // Resolution rules: a Whole field yields to local geometry, an Endpoint field is
                // always kept, and a missing or unknown field defers to geometry. Each
                // disagreement is logged.
                var fieldLockMode = edge.Data?.GetValueOrDefault("LockMode", null);
                if (string.IsNullOrEmpty(fieldLockMode))
                {
                    // 上游没填 LockMode -> geometry 决定
                    isWholeLock = isWholeLockByLocal;
                    problem.Diagnostics.Add(
                        $"[Info] LockToPlane edge (RP={planeNode.NodeId} → line {edge.ToNodeId}) missing 'LockMode'; " +
                        $"geometry decided LockMode={(isWholeLock ? "Whole" : "Endpoint")}.");
                }
                else if (string.Equals(fieldLockMode, "Whole", StringComparison.OrdinalIgnoreCase))
                {
                    isWholeLock = isWholeLockByLocal;
                    if (!isWholeLockByLocal)
                    {
                        problem.Diagnostics.Add(
                            $"[Info] LockToPlane edge (RP={planeNode.NodeId} → line {edge.ToNodeId}) " +
                            $"field LockMode=Whole but local |dir·normal|={Math.Abs(cosTheta):G3} ≥ {0.001:G3}; " +
                            $"using Endpoint by local geometry (export-side world judgement may differ from local).");
                    }
                }
                else if (string.Equals(fieldLockMode, "Endpoint", StringComparison.OrdinalIgnoreCase))
                {
                    isWholeLock = false;
                    if (isWholeLockByLocal)
                    {
                        problem.Diagnostics.Add(
                            $"[Info] LockToPlane edge (RP={planeNode.NodeId} → line {edge.ToNodeId}) " +
                            $"field LockMode=Endpoint but line is geometrically parallel to RP; honoring field.");
                    }
                }
                else
                {
                    // 未知值（防御性），fallback 到 geometry。
                    isWholeLock = isWholeLockByLocal;
                    problem.Diagnostics.Add(
                        $"[Warning] LockToPlane edge (RP={planeNode.NodeId} → line {edge.ToNodeId}) " +
                        $"unknown LockMode='{fieldLockMode}'; geometry decided LockMode={(isWholeLock ? "Whole" : "Endpoint")}.");
                }

                // A Whole lock constrains both ends separately, against the same normal and offset
                // parameter.
                if (isWholeLock)
                {
                    // 整体锁定：两端点各施加一条独立的约束。
                    AddLockConstraintIfNew(problem, constrainedPairs, entity, EndpointRole.Start,
                        normalX: localNormalX, normalY: localNormalY, planeOffsetParam: planeOffsetParam,
                        rpNodeId: planeNode.NodeId, entityNodeId: edge.ToNodeId);
                    AddLockConstraintIfNew(problem, constrainedPairs, entity, EndpointRole.End,
                        normalX: localNormalX, normalY: localNormalY, planeOffsetParam: planeOffsetParam,
                        rpNodeId: planeNode.NodeId, entityNodeId: edge.ToNodeId);
                }
                else
                {
                    // 端点锁定：需确定具体锁哪个端点。优先读上游写入的 Data["EndpointIndex"]
                    // （BuildSketchLockToPlaneEdges 已基于世界坐标判定 — 全局最小余量判据），
                    // 缺失或无法解析时回退到根据端点距离当前 RP 绝对 offset 的局部判定。
                    EndpointRole pickedEndpoint;
                    string explicitIdx;
                    // EndpointIndex accepts Start or End in any case, or 0 or 1. Any other value,
                    // or no value, falls back to picking the end nearer the plane's trace.
                    if (edge.Data != null
                        && edge.Data.TryGetValue("EndpointIndex", out explicitIdx)
                        && !string.IsNullOrEmpty(explicitIdx))
                    {
                        if (string.Equals(explicitIdx, "Start", StringComparison.OrdinalIgnoreCase)
                            || explicitIdx == "0")
                        {
                            pickedEndpoint = EndpointRole.Start;
                        }
                        else if (string.Equals(explicitIdx, "End", StringComparison.OrdinalIgnoreCase)
                                 || explicitIdx == "1")
                        {
                            pickedEndpoint = EndpointRole.End;
                        }
                        else
                        {
                            // The distance is |p·n − offset|. With normal (1,0), offset 5, start
                            // (4,0) and end (20,0) the distances are 1 and 15, so Start is picked.
                            // Ties also pick Start.
                            double sd = Math.Abs(sx * localNormalX + sy * localNormalY - localOffset);
                            double ed = Math.Abs(ex * localNormalX + ey * localNormalY - localOffset);
                            pickedEndpoint = sd <= ed ? EndpointRole.Start : EndpointRole.End;
                            problem.Diagnostics.Add(
                                $"[Warning] LockToPlane edge (RP={planeNode.NodeId} → line {edge.ToNodeId}) " +
                                $"unrecognized EndpointIndex='{explicitIdx}'; geometry picked {pickedEndpoint}.");
                        }
                    }
                    else
                    {
                        double sd = Math.Abs(sx * localNormalX + sy * localNormalY - localOffset);
                        double ed = Math.Abs(ex * localNormalX + ey * localNormalY - localOffset);
                        pickedEndpoint = sd <= ed ? EndpointRole.Start : EndpointRole.End;
                    }
                    AddLockConstraintIfNew(problem, constrainedPairs, entity, pickedEndpoint,
                        normalX: localNormalX, normalY: localNormalY, planeOffsetParam: planeOffsetParam,
                        rpNodeId: planeNode.NodeId, entityNodeId: edge.ToNodeId);
                }
            }
        }

        /// <summary>
        /// 解析弧的 LockToPlane 端点角色。Endpoint 模式下必须由 Data["EndpointIndex"] 显式指定。
        /// 返回 null 表示无法解析，调用方应跳过该边。
        /// </summary>
        private static EndpointRole? ResolveArcEndpointRole(DriveEdge edge, SketchProblem problem, string rpNodeId)
        {
            // Null Data, a missing key or an empty value all return null and add a warning.
            if (edge.Data == null || !edge.Data.TryGetValue("EndpointIndex", out var idx) || string.IsNullOrEmpty(idx))
            {
                problem.Diagnostics.Add(
                    $"[Warning] SketchProblemBuilder: LockToPlane edge (RP={rpNodeId} → arc {edge.ToNodeId}) is LockMode=Endpoint but missing 'EndpointIndex'; skipped.");
                return null;
            }

            // The spellings accepted match those for lines, but here an unrecognised value skips
            // the edge instead of letting geometry decide.
            if (string.Equals(idx, "Start", StringComparison.OrdinalIgnoreCase) || idx == "0")
                return EndpointRole.Start;
            if (string.Equals(idx, "End", StringComparison.OrdinalIgnoreCase) || idx == "1")
                return EndpointRole.End;

            problem.Diagnostics.Add(
                $"[Warning] SketchProblemBuilder: LockToPlane edge (RP={rpNodeId} → arc {edge.ToNodeId}) has unrecognized 'EndpointIndex'='{idx}'; skipped.");
            return null;
        }

        /// <summary>
        /// 为给定实体端点添加 LockToPlaneConstraint，确保同一 (entityNodeId, role, rpNodeId) 三元组仅施加一次，
        /// 避免被多个上游规则重复触发而叠加冗余残差。
        /// </summary>
        private static void AddLockConstraintIfNew(SketchProblem problem, HashSet<string> constrainedPairs,
            ISketchEntity entity, EndpointRole role, double normalX, double normalY, Parameter planeOffsetParam,
            string rpNodeId, string entityNodeId)
        {
            // A key such as "L1:Start:RP2" is built from the entity node, role and plane node. The
            // set lives for one BuildLockToPlaneConstraints call, so a second edge to the same
            // endpoint and plane adds no further constraint. Its offset parameter was still
            // registered by the caller.
            var key = $"{entityNodeId}:{role}:{rpNodeId}";
            if (!constrainedPairs.Add(key))
                return;

            problem.Context.AddConstraint(new LockToPlaneConstraint(
                endpoint: new EntityEndpoint(entity, role),
                normalX: normalX,
                normalY: normalY,
                planeOffset: planeOffsetParam,
                weight: 1.0));
        }

        /// <summary>
        /// 构建闭合路径约束（对位置重合的端点施加重合约束）
        /// </summary>
        private void BuildClosureConstraints(SketchProblem problem, List<DriveNode> sketchCurveNodes,
            Dictionary<string, ISketchEntity> nodeIdToEntity)
        {
            // 收集所有实体的端点
            var endpoints = new List<(ISketchEntity entity, EndpointRole role, double x, double y)>();
            // Entities are visited in host edge order, and each contributes its Start and End. A
            // host with three lines therefore yields six endpoints.
            foreach (var node in sketchCurveNodes)
            {
                if (!nodeIdToEntity.TryGetValue(node.NodeId, out var entity))
                    continue;

                entity.EvalEndpoint(EndpointRole.Start, out var sx, out var sy);
                entity.EvalEndpoint(EndpointRole.End, out var ex, out var ey);
                endpoints.Add((entity, EndpointRole.Start, sx, sy));
                endpoints.Add((entity, EndpointRole.End, ex, ey));
            }

            // 检测重合端点：O(n^2) 两两比较并以并查集合并，再在每个连通分量上构造线性 Coincident 链。
            // 闭合路径必须同时维护内结点共点与首尾闭合，
            // 因此对分量内相邻成员逐对施加独立约束，
            // 总残差随路径长度线性增长，与语义对齐。
            var n = endpoints.Count;
            // Fewer than two endpoints means no entity was built, so nothing can coincide.
            if (n < 2)
                return;

            var parent = new int[n];
            var rank = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;

            // Find uses path halving: each step points a node at its grandparent, which shortens
            // later searches.
            int Find(int x)
            {
                while (parent[x] != x)
                {
                    parent[x] = parent[parent[x]];
                    x = parent[x];
                }
                return x;
            }

            // Union by rank attaches the shallower tree under the deeper one and raises the rank
            // only on a tie.
            void Union(int a, int b)
            {
                var ra = Find(a);
                var rb = Find(b);
                if (ra == rb) return;
                if (rank[ra] < rank[rb]) parent[ra] = rb;
                else if (rank[ra] > rank[rb]) parent[rb] = ra;
                else { parent[rb] = ra; rank[ra]++; }
            }

            // Squared tolerance: endpoints closer than sqrt(1e-6) = 0.001 local units are merged.
            // A gap of 0.0005 merges; a gap of 0.002 does not.
            const double tolSq = 1e-6;
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    // Ends of the same entity are never compared directly, so a very short line
                    // does not tie its own ends together. They can still join one group through
                    // other entities.
                    if (ReferenceEquals(endpoints[i].entity, endpoints[j].entity))
                        continue;
                    var dx = endpoints[i].x - endpoints[j].x;
                    var dy = endpoints[i].y - endpoints[j].y;
                    if (dx * dx + dy * dy < tolSq)
                        Union(i, j);
                }
            }

            // Grouping by root keeps each group's members in ascending endpoint order, which is
            // the order the chain below follows.
            var groups = new Dictionary<int, List<int>>();
            for (int i = 0; i < n; i++)
            {
                var r = Find(i);
                if (!groups.TryGetValue(r, out var g))
                {
                    g = new List<int>();
                    groups[r] = g;
                }
                g.Add(i);
            }

            // A group of k endpoints gets k−1 coincident constraints between neighbours. A closed
            // triangle of three lines gives three groups of two and so three constraints. Three
            // ends meeting at one point give two.
            foreach (var g in groups.Values)
            {
                if (g.Count < 2)
                    continue;
                for (int k = 0; k + 1 < g.Count; k++)
                {
                    var a = endpoints[g[k]];
                    var b = endpoints[g[k + 1]];
                    problem.Context.AddConstraint(new CoincidentConstraint(
                        new EntityEndpoint(a.entity, a.role),
                        new EntityEndpoint(b.entity, b.role),
                        1.0));
                }
            }
        }

        /// <summary>
        /// 从 DriveEdge 创建角度/半径约束
        /// </summary>
        private void BuildAngleAndRadiusConstraints(SketchProblem problem, Dictionary<string, ISketchEntity> nodeIdToEntity)
        {
            // 处理角度标注
            foreach (var constraintNode in _driveModel.Nodes.Where(n => n.Kind == DriveNodeKind.AngularDimension ||
                                                                         n.Kind == DriveNodeKind.RadialDimension).ToList())
            {
                // Every angular or radial dimension in the whole model is scanned for each host.
                // Its targets are matched against this host's entity map further down.
                var targetValue = GetConstraintTargetValue(constraintNode);
                // NaN marks a dimension with no usable value from GetConstraintTargetValue. NaN
                // and infinite values are both skipped with a warning.
                if (double.IsNaN(targetValue) || double.IsInfinity(targetValue))
                {
                    // 拒绝无效目标值（NaN/Infinity）
                    problem.Diagnostics.Add(
                        $"[Warning] SketchProblemBuilder: {constraintNode.Kind} '{constraintNode.NodeId}' has invalid target value ({targetValue}); skipped.");
                    continue;
                }

                // Targets are the DimensionDrivesTarget edges leaving the dimension node.
                var targetEdges = _driveModel.GetOutgoingEdges(constraintNode.NodeId)
                    .Where(e => e.Kind == DriveEdgeKind.DimensionDrivesTarget)
                    .ToList();

                // 根据约束类型分别处理
                if (constraintNode.Kind == DriveNodeKind.RadialDimension)
                {
                    BuildRadiusConstraint(problem, nodeIdToEntity, targetEdges, targetValue);
                }
                else if (constraintNode.Kind == DriveNodeKind.AngularDimension)
                {
                    BuildAngleConstraint(problem, nodeIdToEntity, targetEdges, targetValue);
                }
            }
        }

        /// <summary>
        /// 构建半径约束
        /// </summary>
        private void BuildRadiusConstraint(SketchProblem problem, Dictionary<string, ISketchEntity> nodeIdToEntity,
            List<DriveEdge> targetEdges, double targetRadiusMm)
        {
            // Each arc target gets its own Driven target parameter. One radial dimension on two
            // arcs therefore adds two parameters and two constraints. Non-arc targets and targets
            // outside this host are ignored.
            foreach (var targetEdge in targetEdges)
            {
                // 查找目标实体（SketchLine, SketchArc 等）
                if (!nodeIdToEntity.TryGetValue(targetEdge.ToNodeId, out var targetEntity))
                    continue;

                // 目前只处理圆弧的半径约束
                if (!(targetEntity is SolverArc arc))
                    continue;

                // 创建目标半径参数
                var targetRadiusParam = new Parameter(targetRadiusMm, ParameterKind.Driven, "radius_target");
                problem.Context.RegisterParameter(targetRadiusParam);

                // 添加半径约束
                problem.Context.AddConstraint(new RadiusConstraint(
                    radius: arc.Radius,
                    targetRadius: targetRadiusParam,
                    weight: 1.0));
            }
        }

        /// <summary>
        /// 构建角度约束
        /// </summary>
        private void BuildAngleConstraint(SketchProblem problem, Dictionary<string, ISketchEntity> nodeIdToEntity,
            List<DriveEdge> targetEdges, double targetAngleDegrees)
        {
            // 收集角度约束的目标实体和端点
            var entities = new List<(ISketchEntity entity, EndpointRole start, EndpointRole end)>();

            // 处理所有目标边
            foreach (var targetEdge in targetEdges)
            {
                // 1. 优先检查草图曲线实体
                if (nodeIdToEntity.TryGetValue(targetEdge.ToNodeId, out var targetEntity))
                {
                    // 支持所有类型的草图曲线实体与参考线
                    entities.Add((targetEntity, EndpointRole.Start, EndpointRole.End));
                    // Any entity of this host is used along its Start-to-End direction.
                    continue;
                }

                // 2. 检查是否为参考平面（角度引用垂直轴）
                var targetNode = _driveModel.FindNode(targetEdge.ToNodeId);
                // A ReferencePlane target stands for the direction of the plane's trace in the
                // sketch, which is the local normal turned by 90°.
                if (targetNode != null && targetNode.Kind == DriveNodeKind.ReferencePlane)
                {
                    // 对于朝向角度，参考平面通常为竖直平面（X=0 或 Y=0），其方向向量正是垂直于法向量
                    // 计算垂直于法向量的方向向量 (-NormalY, NormalX) 并归一化
                    var normalX_world = ParseDouble(targetNode.Data, "NormalX");
                    var normalY_world = ParseDouble(targetNode.Data, "NormalY");
                    var normalZ_world = ParseDouble(targetNode.Data, "NormalZ");

                    // 必须经平面变换矩阵转换到草图局部 2D 坐标系，否则角度计算错误。
                    // TransformDirectionToLocal 仅施加线性变换（无平移），符合方向向量变换协议。
                    var normalWorldVec = new Vector3(normalX_world, normalY_world, normalZ_world);
                    var normalLocalVec = TransformDirectionToLocal(problem, normalWorldVec);

                    // (−ny, nx) turns the in-plane normal 90° counterclockwise; a local normal
                    // (1,0) gives direction (0,1).
                    var localDirX = -normalLocalVec.Y;
                    var localDirY = normalLocalVec.X;
                    var len = Math.Sqrt(localDirX * localDirX + localDirY * localDirY);
                    // A normal with no in-plane part gives no direction, and that target is
                    // skipped.
                    if (len < 1e-9)
                        continue;

                    localDirX /= len;
                    localDirY /= len;

                    // 创建局部坐标系下的虚拟线段实体表达参考方向
                    var refLine = new SolverLine(0, 0, localDirX, localDirY, $"{targetNode.NodeId}.dir");
                    foreach (var p in refLine.Parameters)
                    {
                        p.Kind = ParameterKind.Fixed;
                    }
                    problem.Context.RegisterEntity(refLine);
                    entities.Add((refLine, EndpointRole.Start, EndpointRole.End));
                }
            }

            // Fewer than two usable directions adds no constraint. With more than two, only the
            // first two in edge order are used.
            if (entities.Count < 2)
                return;

            // 转换角度为弧度
            var targetAngleRadians = targetAngleDegrees * Math.PI / 180.0;

            // 计算每个实体的特征长度（平均线长），用于综合误差
            var characteristicLength = EstimateCharacteristicLength(entities);

            // 添加角度约束
            problem.Context.AddConstraint(new AngleConstraint(
                entity1: entities[0].entity,
                start1: entities[0].start,
                end1: entities[0].end,
                entity2: entities[1].entity,
                start2: entities[1].start,
                end2: entities[1].end,
                targetAngleRadians: targetAngleRadians,
                characteristicLength: characteristicLength,
                weight: 1.0));
        }

        /// <summary>
        /// 获取约束的目标值
        /// </summary>
        private double GetConstraintTargetValue(DriveNode constraintNode)
        {
            // 查找绑定的参数
            var labelEdge = _driveModel.GetIncomingEdges(constraintNode.NodeId)
                .FirstOrDefault(e => e.Kind == DriveEdgeKind.DimensionLabel);

            // Resolution order: first the global parameter named after the source node of the
            // first DimensionLabel edge, then the node's own Data["Value"], otherwise NaN.
            if (labelEdge != null)
            {
                var paramNode = _driveModel.FindNode(labelEdge.FromNodeId);
                if (paramNode != null)
                {
                    // 查找全局参数定义
                    var paramDef = _document.GlobalDef?.GetItemByName(paramNode.Name);
                    // A global value that is not a double, float, int or parseable string falls
                    // through to the node data.
                    if (paramDef?.Value != null)
                    {
                        // 尝试转换为 double
                        if (TryConvertToDouble(paramDef.Value, out var value))
                        {
                            return value;
                        }
                    }
                }
            }

            // 回退：使用 DriveNode.Data 中的 Value（如果有）
            if (constraintNode.Data != null && constraintNode.Data.ContainsKey("Value"))
            {
                // A Value key that is present but unparseable reads as 0 rather than NaN, so it
                // passes the validity check in the caller.
                return ParseDouble(constraintNode.Data, "Value");
            }

            return double.NaN;
        }

        /// <summary>
        /// 估算实体的特征长度（多边形边长求均值）
        /// </summary>
        private static double EstimateCharacteristicLength(List<(ISketchEntity entity, EndpointRole start, EndpointRole end)> entities)
        {
            // Only entities longer than 1e-9 are counted. If none are, 100 is returned, so the
            // angle constraint still gets a positive scale.
            double totalLength = 0;
            int count = 0;
            
            foreach (var (entity, start, end) in entities)
            {
                entity.EvalEndpoint(start, out var sx, out var sy);
                entity.EvalEndpoint(end, out var ex, out var ey);
                
                var dx = ex - sx;
                var dy = ey - sy;
                var length = Math.Sqrt(dx * dx + dy * dy);
                
                if (length > 1e-9)
                {
                    totalLength += length;
                    count++;
                }
            }
            
            // 如果没有实体的有效长度，使用默认 100 mm
            return count > 0 ? totalLength / count : 100.0;
        }

        /// <summary>
        /// 尝试将对象转换为 double
        /// </summary>
        private static bool TryConvertToDouble(object value, out double result)
        {
            result = 0.0;
            if (value == null)
                return false;
            
            // Only double, float, int and string are recognised; other types such as long or
            // decimal return false with result 0.
            if (value is double d)
            {
                result = d;
                return true;
            }
            if (value is float f)
            {
                result = f;
                return true;
            }
            if (value is int i)
            {
                result = i;
                return true;
            }
            // Strings are parsed with invariant culture and any number style, so "1,234.5" is read
            // as 1234.5.
            if (value is string s && double.TryParse(s, System.Globalization.NumberStyles.Any, 
                System.Globalization.CultureInfo.InvariantCulture, out result))
            {
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// 通过元素 ID（字符串形式）解析为 DOM 元素
        /// DriveNode.ElementId 是 string 类型，需转换为 long 后查询 LcDocument。
        /// </summary>
        private LcElement ResolveElement(string elementIdStr)
        {
            // Element ids are stored as strings. Null, empty, non-numeric, zero or negative ids
            // give null without querying the document.
            if (string.IsNullOrEmpty(elementIdStr))
            {
                return null;
            }

            if (!long.TryParse(elementIdStr, out var id) || id <= 0)
            {
                return null;
            }

            return _document.GetElementById(id);
        }

        /// <summary>
        /// 从字典解析 double
        /// </summary>
        private static double ParseDouble(Dictionary<string, string> data, string key)
        {
            // A missing map, a missing key and unparseable text all give 0, so a caller cannot
            // tell them from a real zero. GetConstraintTargetValue checks for the key itself
            // before calling this.
            if (data == null || !data.TryGetValue(key, out var s))
                return 0;
            
            if (!double.TryParse(s, System.Globalization.NumberStyles.Any, 
                System.Globalization.CultureInfo.InvariantCulture, out var value))
                return 0;
            
            return value;
        }
    }
}
