/*
 * Projects a Brep's boundary edges, meaning those counted exactly once across all faces' edge
 * lists, onto a plane as 2D curve loops, then computes the projected area and 2D bounding box.
 * ProjectToPlane runs the steps in order: extract boundary edges, chain them into loops through
 * shared vertices, project each edge, then sum the loop areas with holes subtracted. A closed
 * shell, where every edge is shared by two faces, produces no boundary edges and returns a
 * successful result with no loops and area 0. The extension class wraps construction and
 * projection in single calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Brep
{
    /// <summary>
    /// BRep解析投影器 - 将实体的边界边投影到平面
    /// </summary>
    public class BrepAnalyticProjector
    {
        private readonly Brep brep;
        private readonly double tolerance;

        public BrepAnalyticProjector(Brep brep, double tolerance = 1e-8)
        {
            // The projector never holds a null Brep; construction fails instead.
            this.brep = brep ?? throw new ArgumentNullException(nameof(brep));
            this.tolerance = tolerance;
        }

        /// <summary>
        /// 投影到平面
        /// </summary>
        public AnalyticProjectionResult ProjectToPlane(Plane plane, Vector3 direction = null)
        {
            if (brep == null || plane == null)
            {
                return new AnalyticProjectionResult { Success = false };
            }

            // 默认投影方向为平面法向的反方向
            if (direction == null)
            {
                // By default points travel against the plane normal.
                direction = -plane.Normal;
            }

            var result = new AnalyticProjectionResult
            {
                ProjectionPlane = plane,
                ProjectionDirection = direction,
                Success = true
            };

            // 提取边界边
            var boundaryEdges = ExtractBoundaryEdges(brep);
            // Still reported as success, with no loops, Area left at 0 and no bounding box
            // assigned.
            if (boundaryEdges.Count == 0)
            {
                return result; // 空结果但可能成功
            }

            // 投影边界边为曲线环
            var projectedLoops = ProjectBoundaryEdgesToLoops(boundaryEdges, plane, direction);
            if (projectedLoops.Count == 0)
            {
                return result;
            }

            result.ProjectedCurveLoops = projectedLoops;

            // 计算包围盒和面积
            CalculateBoundingBoxAndAreaFromCurves(projectedLoops, result);

            return result;
        }

        /// <summary>
        /// 提取BRep的边界边
        /// </summary>
        private List<BrepEdge> ExtractBoundaryEdges(Brep brep)
        {
            var boundaryEdges = new List<BrepEdge>();
            // An edge appearing in two faces counts 2 and is dropped. So does an edge listed twice
            // in one face's Edges.
            var edgeFaceCount = new Dictionary<BrepEdge, int>();

            // 统计每条边被多少个面共享
            foreach (var face in brep.Faces)
            {
                foreach (var edge in face.Edges)
                {
                    if (!edgeFaceCount.ContainsKey(edge))
                        edgeFaceCount[edge] = 0;
                    edgeFaceCount[edge]++;
                }
            }

            // 边界边是只被一个面引用的边
            foreach (var kvp in edgeFaceCount)
            {
                if (kvp.Value == 1)
                {
                    boundaryEdges.Add(kvp.Key);
                }
            }

            return boundaryEdges;
        }

        /// <summary>
        /// 投影边界边为环
        /// </summary>
        private List<List<Curve2d>> ProjectBoundaryEdgesToLoops(
            List<BrepEdge> edges, 
            Plane plane, 
            Vector3 direction)
        {
            var curveLoops = new List<List<Curve2d>>();
            var edgeSet = new HashSet<BrepEdge>(edges);
            var vertexToEdgesMap = BuildVertexEdgeMap(edges);
            var usedEdges = new HashSet<BrepEdge>();

            foreach (var edge in edges)
            {
                if (usedEdges.Contains(edge))
                    continue;

                var curveLoop = new List<Curve2d>();
                var currentEdge = edge;
                // The walk starts at the StartVertex and moves forward only. Boundary edges lying
                // behind the start are picked up later by the outer loop as a separate chain.
                var vertex = edge.StartVertex;

                // The walk moves on from the vertex it has reached; an edge entered at its
                // EndVertex is stored in the opposite direction, so its curve is reversed and the
                // walk leaves it from its StartVertex.
                while (currentEdge != null && !usedEdges.Contains(currentEdge))
                {
                    usedEdges.Add(currentEdge);
                    // Example: the walk has reached B and the next edge is stored as C→B. Its
                    // StartVertex C differs from B, so it is reversed: its curve is flipped and
                    // the walk continues from C.
                    bool reversed = currentEdge.StartVertex != vertex;

                    // 投影当前边
                    var projectedCurve = ProjectEdgeToPlane(currentEdge, plane, direction);
                    if (projectedCurve != null)
                    {
                        curveLoop.Add(reversed ? projectedCurve.Reverse() : projectedCurve);
                    }

                    // 找到下一条边
                    vertex = reversed ? currentEdge.StartVertex : currentEdge.EndVertex;
                    // The chain ends when no unused boundary edge touches the reached vertex, so
                    // open chains are also returned as loops.
                    currentEdge = FindNextEdge(vertex, vertexToEdgesMap, usedEdges, edgeSet);
                }

                // A chain whose edges all failed to project is dropped.
                if (curveLoop.Count > 0)
                {
                    curveLoops.Add(curveLoop);
                }
            }

            return curveLoops;
        }

        /// <summary>
        /// 构建顶点到边的映射
        /// </summary>
        private Dictionary<BrepVertex, List<BrepEdge>> BuildVertexEdgeMap(List<BrepEdge> edges)
        {
            var map = new Dictionary<BrepVertex, List<BrepEdge>>();

            foreach (var edge in edges)
            {
                // Edges with a null endpoint are indexed only under the endpoint that exists.
                if (edge.StartVertex != null)
                {
                    if (!map.ContainsKey(edge.StartVertex))
                        map[edge.StartVertex] = new List<BrepEdge>();
                    map[edge.StartVertex].Add(edge);
                }

                if (edge.EndVertex != null)
                {
                    if (!map.ContainsKey(edge.EndVertex))
                        map[edge.EndVertex] = new List<BrepEdge>();
                    map[edge.EndVertex].Add(edge);
                }
            }

            return map;
        }

        /// <summary>
        /// 找到下一条边
        /// </summary>
        private BrepEdge FindNextEdge(
            BrepVertex vertex,
            Dictionary<BrepVertex, List<BrepEdge>> vertexToEdges,
            HashSet<BrepEdge> usedEdges,
            HashSet<BrepEdge> remainingEdges)
        {
            // The first unused candidate at the vertex the walk has reached wins; where more than
            // two boundary edges meet, the chosen branch depends on the order edges were inserted.
            if (vertex == null || !vertexToEdges.ContainsKey(vertex))
                return null;

            foreach (var candidate in vertexToEdges[vertex])
            {
                if (!usedEdges.Contains(candidate) && remainingEdges.Contains(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// 投影单条边到平面
        /// </summary>
        private Curve2d ProjectEdgeToPlane(BrepEdge edge, Plane plane, Vector3 direction)
        {
            // Without a curve, the edge becomes a straight 2D line between its projected
            // endpoints, expressed in the frame built by PointToUV.
            if (edge.Curve == null)
            {
                // 如果没有曲线信息，用顶点投影
                if (edge.StartVertex == null || edge.EndVertex == null)
                    return null;

                var start2d = ProjectPointToPlane(edge.StartVertex.Point, plane, direction);
                var end2d = ProjectPointToPlane(edge.EndVertex.Point, plane, direction);

                if (start2d == null || end2d == null)
                    return null;

                return new Line2d(
                    PointToUV(start2d, plane),
                    PointToUV(end2d, plane)
                );
            }

            // 使用曲线的投影方法
            return edge.Curve.ProjectToPlane(plane, direction);
        }

        /// <summary>
        /// 投影点到平面
        /// </summary>
        private Vector3 ProjectPointToPlane(Vector3 point, Plane plane, Vector3 direction)
        {
            var ray = new Ray(point, direction);
            // 创建一条很长的线（通过延伸方向向量）
            Vector3 start = point.Clone().AddScaledVector(direction, -1e6);
            Vector3 end = point.Clone().AddScaledVector(direction, 1e6);
            var line = new Line3d(start, end);
            return plane.IntersectLine(line);
        }

        /// <summary>
        /// 从曲线环计算包围盒和面积
        /// </summary>
        private void CalculateBoundingBoxAndAreaFromCurves(
            List<List<Curve2d>> curveLoops,
            AnalyticProjectionResult result)
        {
            // An empty input gives a box with null corners and zero area.
            if (curveLoops.Count == 0)
            {
                result.BoundingBox = new Box2(null, null);
                result.Area = 0;
                return;
            }

            // 计算总面积（使用鞋带公式）
            double totalArea = 0;
            foreach (var loop in curveLoops)
            {
                // Loop areas are absolute values; a loop lying inside an odd number of other
                // loops is a hole and is subtracted.
                double loopArea = CalculateCurveLoopArea(loop);
                // Example: an outer square of area 100 with one square of area 4 inside it. The
                // outer square has depth 0 and adds 100; the inner one has depth 1 and subtracts
                // 4, giving a total of 96.
                totalArea += IsHoleLoop(loop, curveLoops) ? -loopArea : loopArea;
            }
            result.Area = totalArea;

            // 计算包围盒
            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;

            // The box is taken from each curve's default sample points.
            foreach (var loop in curveLoops)
            {
                foreach (var curve in loop)
                {
                    var points = curve.GetPoints();
                    foreach (var vec in points)
                    {
                        minX = Math.Min(minX, vec.X);
                        maxX = Math.Max(maxX, vec.X);
                        minY = Math.Min(minY, vec.Y);
                        maxY = Math.Max(maxY, vec.Y);
                    }
                }
            }

            result.BoundingBox = new Box2(
                new Vector2(minX, minY),
                new Vector2(maxX, maxY)
            );
        }

        /// <summary>
        /// 判断环是否位于奇数个其他环内（即为孔）
        /// </summary>
        private static bool IsHoleLoop(List<Curve2d> loop, List<List<Curve2d>> curveLoops)
        {
            // The probe is the first sample of the loop's first curve, tested against each other
            // loop approximated as a polygon of 50 samples per curve.
            var probe = loop[0].GetPoints(50).First();
            int depth = 0;
            foreach (var other in curveLoops)
            {
                if (ReferenceEquals(other, loop))
                    continue;
                if (Polygon2d.ContainPoint(other.SelectMany(c => c.GetPoints(50)).ToArray(), probe))
                    depth++;
            }
            return depth % 2 == 1;
        }

        /// <summary>
        /// 计算曲线环的面积（使用格林公式/鞋带公式的积分形式）
        /// </summary>
        private double CalculateCurveLoopArea(List<Curve2d> loop)
        {
            if (loop == null || loop.Count == 0)
                return 0;

            double area = 0;

            foreach (var curve in loop)
            {
                area += IntegrateCurveForArea(curve);
            }

            // The absolute value makes loop orientation irrelevant; halving completes the shoelace
            // formula.
            return Math.Abs(area) / 2.0;
        }

        /// <summary>
        /// 积分曲线用于面积计算
        /// 使用格林公式：A = (1/2) * ∮(x*dy - y*dx)
        /// </summary>
        private double IntegrateCurveForArea(Curve2d curve)
        {
            var points = curve.GetPoints(50).ToList();
            double area = 0;

            // Each curve contributes its consecutive sample pairs. The closing term between curves
            // comes from the next curve starting where this one ends, which the reversal during
            // chaining arranges. Example: for the unit square as four lines, (1,0)→(1,1) adds 1
            // and (1,1)→(0,1) adds 1; the other two add 0. The total of 2 halves to area 1.
            for (int i = 0; i < points.Count - 1; i++)
            {
                // x_i * y_{i+1} - x_{i+1} * y_i
                area += points[i].X * points[i + 1].Y;
                area -= points[i + 1].X * points[i].Y;
            }

            return area;
        }

        /// <summary>
        /// 将3D点转换为平面上的UV坐标（简化实现）
        /// </summary>
        private static Vector2 PointToUV(Vector3 point, Plane plane)
        {
            // 简化：使用平面的两个主方向作为U和V
            Vector3 u, v;
            Vector3 normal = plane.Normal;

            // The smallest normal component picks which axes to combine, so u is never near zero.
            // Example: normal (0,0,1) gives u=(-1,0,0) and v=n×u=(0,-1,0), so a point offset (x,y)
            // from the origin maps to (-x,-y).
            if (Math.Abs(normal.X) < Math.Abs(normal.Y) && Math.Abs(normal.X) < Math.Abs(normal.Z))
            {
                u = new Vector3(0, -normal.Z, normal.Y).Normalize();
            }
            else if (Math.Abs(normal.Y) < Math.Abs(normal.Z))
            {
                u = new Vector3(-normal.Z, 0, normal.X).Normalize();
            }
            else
            {
                u = new Vector3(-normal.Y, normal.X, 0).Normalize();
            }

            v = normal.Clone().Cross(u);
            // The plane's coplanar point serves as the UV origin.
            var origin = plane.CoplanarPoint(new Vector3());
            double x = point.Clone().Sub(origin).Dot(u);
            double y = point.Clone().Sub(origin).Dot(v);
            return new Vector2(x, y);
        }

        /// <summary>
        /// 解析投影结果
        /// </summary>
        public class AnalyticProjectionResult
        {
            /// <summary>
            /// 是否成功
            /// </summary>
            public bool Success { get; set; }

            /// <summary>
            /// 投影平面
            /// </summary>
            public Plane ProjectionPlane { get; set; }

            /// <summary>
            /// 投影方向
            /// </summary>
            public Vector3 ProjectionDirection { get; set; }

            /// <summary>
            /// 投影后的曲线环（一个环可能由多条曲线组成）
            /// </summary>
            public List<List<Curve2d>> ProjectedCurveLoops { get; set; } = 
                new List<List<Curve2d>>();

            /// <summary>
            /// 包围盒
            /// </summary>
            public Box2 BoundingBox { get; set; }

            /// <summary>
            /// 面积
            /// </summary>
            public double Area { get; set; }
        }
    }

    /// <summary>
    /// 扩展方法 - 为Brep类添加解析投影能力
    /// </summary>
    public static class BrepAnalyticProjectorExtensions
    {
        /// <summary>
        /// 创建解析投影器
        /// </summary>
        public static BrepAnalyticProjector CreateAnalyticProjector(
            this Brep brep, 
            double tolerance = 1e-8)
        {
            // Passes the tolerance on to the projector's constructor.
            return new BrepAnalyticProjector(brep, tolerance);
        }

        /// <summary>
        /// 投影到平面（快速调用）
        /// </summary>
        public static BrepAnalyticProjector.AnalyticProjectionResult ProjectToPlaneAnalytic(
            this Brep brep,
            Plane plane,
            Vector3 direction = null)
        {
            // Uses the projector's default tolerance and default direction handling, so a null
            // direction again projects against the plane normal.
            var projector = new BrepAnalyticProjector(brep);
            return projector.ProjectToPlane(plane, direction);
        }
    }
}
