/*
 * Turns a set of lines, arcs and polylines into closed Profile2d regions, each with an outer loop
 * and its directly nested inner loops. ExtractClosedRegions runs a fixed pipeline: polylines are
 * flattened into lines and arcs, every pair of curves adds split points, the curves are broken
 * there, endpoints are snapped to shared positions, and duplicate and dangling pieces are dropped.
 * The remaining pieces become a half-edge graph whose faces are traced using the angle order at
 * each vertex. Faces with positive signed area become loops, loops are nested by containment, and
 * each loop is emitted with counterclockwise outer and clockwise inner curves. A second group of
 * methods converts the input to and from a JSON request, and a static default path makes
 * extractions also write their request to a file unless a call passes its own path.
 */
using MathNet.Numerics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 从一组曲线中提取可用的封闭区域轮廓。
    /// 
    /// 设计目标：
    /// 1. 先拆卷，再建图，再抽环；
    /// 2. 中间节点曲线只使用已有的 AlbeDor.MathLib 曲线类：Line2d、Arc2d、Polyline2d；
    /// 3. 输出结果保持为 Profile2d 和 Loop 曲线，贴近 AlbeDor 里已有的区域表达方式；
    /// 4. 尽量不发明新的曲线类型，只在求解阶段内部使用临时节点与临时采样数组。
    /// 
    /// 输入约定：传入的曲线应当有相同的方向的，比如按照逆时针
    /// </summary>
    public static class CurveRegionExtractor
    {
        /// <summary>
        /// Process-wide default for where ExtractClosedRegions writes its request JSON. A null or
        /// blank value means no file is written unless the call supplies a path. Being static, it
        /// is shared by every caller and is changed only by ConfigureDefaultRequestJsonPath and
        /// ClearDefaultRequestJsonPath.
        /// </summary>
        private static string? DefaultRequestJsonFilePath { get; set; }

        /// <summary>
        /// Indentation flag paired with the default path. It is used only when the default path is
        /// the one in effect, and it goes back to true when the default is cleared.
        /// </summary>
        private static bool DefaultWriteIndentedRequestJson { get; set; } = true;

        /// <summary>
        /// 从原始曲线集合中提取简单封闭区域。
        /// 当前完整支持 Line2d / Arc2d / Polyline2d 输入，
        /// 在图构建过程中 Polyline2d 会被拆平成 Line2d / Arc2d。
        /// </summary>
        public static List<Profile2d> ExtractClosedRegions(
            IEnumerable<Curve2d> sourceCurves,
            double epsilon = 0.001,
            int arcDiv = 24,
            double areaEpsilon = -1,
            string? requestJsonFilePath = null,
            bool writeIndentedRequestJson = true)
        {
            // Null input gives an empty list rather than an exception; every early exit below
            // likewise returns a new empty list.
            if (sourceCurves == null)
            {
                return new List<Profile2d>();
            }

            // A non-positive areaEpsilon selects the derived threshold: the square of epsilon,
            // floored at 1e-8. With the default epsilon of 0.001 this gives 1e-6; with epsilon
            // 1e-5, epsilon squared is 1e-10, so the floor of 1e-8 is used.
            if (areaEpsilon <= 0)
            {
                areaEpsilon = Math.Max(epsilon * epsilon, 1e-8);
            }

            // Arcs are sampled with at least 8 divisions when areas are measured, so a request for
            // 4 becomes 8.
            arcDiv = Math.Max(8, arcDiv);

            // Null entries are dropped and each curve is cloned before the request is saved. The
            // saved JSON therefore reflects the input before flattening and filtering, together
            // with the already resolved areaEpsilon and the clamped arcDiv.
            var normalized = sourceCurves.Where(curve => curve != null).Select(curve => curve.Clone()).ToList();
            // Writes the request only when an explicit or default path is in effect. In that case,
            // a curve other than Line2d, Arc2d or Polyline2d makes ToCurveRequest throw here,
            // before flattening would have skipped it.
            SaveRequestJsonIfNeeded(
                normalized,
                epsilon,
                arcDiv,
                areaEpsilon,
                requestJsonFilePath,
                writeIndentedRequestJson);

            // Polylines are expanded into their line and arc children and other curve types are
            // dropped. Pieces no longer than epsilon are discarded so they cannot create extra
            // vertices.
            var flattened = FlattenSupportedCurves(normalized)
                .Where(curve => curve != null && curve.Length > epsilon)
                .Select(curve => curve.Clone())
                .ToList();

            if (flattened.Count == 0)
            {
                return new List<Profile2d>();
            }

            // splitPoints[i] collects the break positions for flattened[i], so the two lists stay
            // aligned by index.
            var splitPoints = flattened.Select(_ => new List<Vector2>()).ToList();
            // Each unordered pair is visited once (j > i), and one call fills the split lists of
            // both curves, so the cost grows with the square of the curve count.
            for (int i = 0; i < flattened.Count; i++)
            {
                for (int j = i + 1; j < flattened.Count; j++)
                {
                    CollectCurvePairSplitPoints(flattened[i], flattened[j], splitPoints[i], splitPoints[j], epsilon);
                }
            }

            // The order matters. Pieces are snapped to shared endpoint objects before duplicates
            // are compared. Duplicates are removed before dangling pieces are pruned, because a
            // spur drawn twice would give its free end a degree of 2 and survive the prune.
            var fragments = PruneDanglingFragments(
                RemoveDuplicateFragments(
                    SnapFragmentEndpoints(BreakCurves(flattened, splitPoints, epsilon), epsilon),
                    epsilon),
                epsilon);

            if (fragments.Count == 0)
            {
                return new List<Profile2d>();
            }

            // BuildHalfEdges fills this list. Each VertexNode's index here equals its Id, and
            // half-edges store that index as Origin and Target.
            var vertices = new List<VertexNode>();
            var halfEdges = BuildHalfEdges(fragments, vertices, epsilon);
            if (halfEdges.Count == 0)
            {
                return new List<Profile2d>();
            }

            // Outgoing edges must be sorted by angle before tracing, because FindNextHalfEdge
            // picks the next edge by its position in that order.
            SortOutgoingHalfEdges(vertices, halfEdges, epsilon);
            // Each returned loop carries its curves, sampled polygon and area into the containment
            // step.
            var loops = ExtractPositiveLoops(vertices, halfEdges, epsilon, arcDiv, areaEpsilon);
            if (loops.Count == 0)
            {
                return new List<Profile2d>();
            }

            // Sets the parent and child indices on the loops; BuildProfiles uses ChildrenIndices
            // to attach holes.
            BuildContainmentTree(loops);
            return BuildProfiles(loops, epsilon, arcDiv);
        }

        /// <summary>
        /// 把可序列化请求导出为 JSON 字符串。
        /// </summary>
        public static string ExportRequestJson(
            IEnumerable<Curve2d> sourceCurves,
            double epsilon = 0.001,
            int arcDiv = 24,
            double areaEpsilon = -1,
            bool writeIndented = true)
        {
            // The parameters are stored as given, so a default areaEpsilon of -1 is written as -1.
            // Only the call made from ExtractClosedRegions stores the resolved values.
            var request = CreateRequest(sourceCurves, epsilon, arcDiv, areaEpsilon);
            return JsonSerializer.Serialize(request, CreateJsonOptions(writeIndented));
        }

        /// <summary>
        /// 把可序列化请求导出为 JSON 文件，并返回写入的 JSON 字符串。
        /// </summary>
        public static string SaveRequestJson(
            string filePath,
            IEnumerable<Curve2d> sourceCurves,
            double epsilon = 0.001,
            int arcDiv = 24,
            double areaEpsilon = -1,
            bool writeIndented = true)
        {
            var json = ExportRequestJson(sourceCurves, epsilon, arcDiv, areaEpsilon, writeIndented);
            // File.WriteAllText creates or overwrites the file, and the same string is returned to
            // the caller.
            System.IO.File.WriteAllText(filePath, json);
            return json;
        }

        /// <summary>
        /// 预设一个默认的请求 JSON 导出路径，后续调用
        /// ExtractClosedRegions(...) 时就会自动把当前输入请求真正写到该文件里。
        /// 这条路径可以是完整路径，也可以只写文件名；只写文件名时会落到当前工作目录。
        /// </summary>
        public static void ConfigureDefaultRequestJsonPath(string filePath, bool writeIndented = true)
        {
            // This only stores the path; nothing is written until the next ExtractClosedRegions
            // call. An explicit requestJsonFilePath on that call takes precedence.
            DefaultRequestJsonFilePath = filePath;
            DefaultWriteIndentedRequestJson = writeIndented;
        }

        /// <summary>
        /// 清空默认的请求 JSON 导出路径。
        /// 清空以后，只有调用
        /// ExtractClosedRegions(..., requestJsonFilePath: ...) 时才会另存请求 JSON。
        /// </summary>
        public static void ClearDefaultRequestJsonPath()
        {
            DefaultRequestJsonFilePath = null;
            DefaultWriteIndentedRequestJson = true;
        }

        private static void SaveRequestJsonIfNeeded(
            IEnumerable<Curve2d> sourceCurves,
            double epsilon,
            int arcDiv,
            double areaEpsilon,
            string? requestJsonFilePath,
            bool writeIndentedRequestJson)
        {
            // A non-blank explicit argument wins; otherwise the configured default applies. The
            // indentation flag follows whichever path was chosen, so a call that passes
            // writeIndentedRequestJson without a path gets the default flag instead.
            var effectivePath = string.IsNullOrWhiteSpace(requestJsonFilePath)
                ? DefaultRequestJsonFilePath
                : requestJsonFilePath;

            if (string.IsNullOrWhiteSpace(effectivePath))
            {
                return;
            }

            var effectiveWriteIndented = string.IsNullOrWhiteSpace(requestJsonFilePath)
                ? DefaultWriteIndentedRequestJson
                : writeIndentedRequestJson;

            SaveRequestJson(effectivePath!, sourceCurves, epsilon, arcDiv, areaEpsilon, effectiveWriteIndented);
        }

        /// <summary>
        /// 根据当前输入曲线创建可序列化的请求对象。
        /// Line2d / Arc2d / Polyline2d 都已经覆盖。
        /// </summary>
        public static ExtractClosedRegionsRequest CreateRequest(
            IEnumerable<Curve2d> sourceCurves,
            double epsilon = 0.001,
            int arcDiv = 24,
            double areaEpsilon = -1)
        {
            // SourceCurves starts empty, so a null input yields a request that holds the
            // parameters and no curves.
            var request = new ExtractClosedRegionsRequest
            {
                Epsilon = epsilon,
                ArcDiv = arcDiv,
                AreaEpsilon = areaEpsilon
            };

            if (sourceCurves == null)
            {
                return request;
            }

            // Null curves are skipped. ToCurveRequest throws NotSupportedException for any curve
            // type other than Line2d, Arc2d or Polyline2d, including nested polyline children.
            foreach (var curve in sourceCurves)
            {
                if (curve == null)
                {
                    continue;
                }

                request.SourceCurves.Add(ToCurveRequest(curve));
            }

            return request;
        }

        /// <summary>
        /// 使用可序列化请求执行与原生 Curve2d 输入相同的区域提取流程。
        /// </summary>
        public static List<Profile2d> ExtractClosedRegions(ExtractClosedRegionsRequest request)
        {
            if (request == null)
            {
                return new List<Profile2d>();
            }

            // Each curve description is rebuilt into a Curve2d. Entries that come back null
            // because CurveType is missing or blank are dropped, while an unknown type name
            // throws. A null SourceCurves list becomes empty input, which yields no profiles.
            var sourceCurves = (request.SourceCurves?.Select(FromCurveRequest)
                .Where(curve => curve != null)
                .ToList()) ?? new List<Curve2d>();

            // Called without a path, so a configured default request path still applies and the
            // imported request is written out again.
            return ExtractClosedRegions(
                sourceCurves,
                request.Epsilon,
                request.ArcDiv,
                request.AreaEpsilon);
        }

        /// <summary>
        /// 直接从 JSON 字符串读取请求并执行区域提取。
        /// </summary>
        public static List<Profile2d> ExtractClosedRegionsFromJson(string requestJson)
        {
            if (string.IsNullOrWhiteSpace(requestJson))
            {
                return new List<Profile2d>();
            }

            // Property names are matched case-insensitively. A JSON literal null deserializes to a
            // null request, which the overload turns into an empty result; malformed JSON throws
            // from JsonSerializer.
            var request = JsonSerializer.Deserialize<ExtractClosedRegionsRequest>(requestJson, CreateJsonOptions(false));
            return ExtractClosedRegions(request);
        }

        /// <summary>
        /// 把 Polyline2d 递归拆平成 Line2d / Arc2d，其他类型忽略。
        /// </summary>
        private static IEnumerable<Curve2d> FlattenSupportedCurves(IEnumerable<Curve2d> sourceCurves)
        {
            foreach (var curve in sourceCurves)
            {
                if (curve == null)
                {
                    continue;
                }

                // The recursion flattens polylines nested inside polylines. Children are yielded
                // as they are, and the caller clones them afterwards.
                if (curve is Polyline2d polyline)
                {
                    foreach (var child in FlattenSupportedCurves(polyline.Curve2ds))
                    {
                        yield return child;
                    }

                    continue;
                }

                // Any other Curve2d type falls through and is omitted from the graph without an
                // error.
                if (curve is Line2d || curve is Arc2d)
                {
                    yield return curve;
                }
            }
        }

        private static void CollectCurvePairSplitPoints(
            Curve2d curveA,
            Curve2d curveB,
            List<Vector2> splitA,
            List<Vector2> splitB,
            double epsilon)
        {
            // Clones are passed to Intersect2d.CurveWithCurve, and a null result is treated as no
            // intersections. Each reported point is kept only if it lies on both curves.
            var intersections = Intersect2d.CurveWithCurve(curveA.Clone(), curveB.Clone()) ?? new List<Vector2>();
            foreach (var point in intersections)
            {
                AddSharedPoint(curveA, curveB, splitA, splitB, point, epsilon);
            }

            // Endpoints are tested as well. A T-junction, where one curve ends on the interior of
            // another, or two curves touching end to end, still adds the point to both split
            // lists.
            var endpointsA = GetCurveEndpoints(curveA);
            AddSharedPoint(curveA, curveB, splitA, splitB, endpointsA.Start, epsilon);
            AddSharedPoint(curveA, curveB, splitA, splitB, endpointsA.End, epsilon);

            var endpointsB = GetCurveEndpoints(curveB);
            AddSharedPoint(curveA, curveB, splitA, splitB, endpointsB.Start, epsilon);
            AddSharedPoint(curveA, curveB, splitA, splitB, endpointsB.End, epsilon);

            // Overlapping collinear lines or concentric arcs share a stretch rather than isolated
            // points, so that case is handled separately.
            CollectOverlapSplitPoints(curveA, curveB, splitA, splitB, epsilon);
        }

        private static void AddSharedPoint(
            Curve2d curveA,
            Curve2d curveB,
            List<Vector2> splitA,
            List<Vector2> splitB,
            Vector2 point,
            double epsilon)
        {
            // Points with NaN coordinates are rejected before any geometric test.
            if (!IsValidPoint(point))
            {
                return;
            }

            // The on-curve test uses twice epsilon, a looser tolerance than the one used to merge
            // points. A point that lies on only one of the two curves is ignored.
            if (!curveA.IsPointOn(point, epsilon * 2) || !curveB.IsPointOn(point, epsilon * 2))
            {
                return;
            }

            // Each curve gets its own entry. A point within epsilon of that curve's start or end
            // is replaced by the endpoint itself, so a hit near an end does not create a sliver
            // piece there. A point within epsilon of one already listed is skipped.
            AddPointIfMissing(splitA, SnapPointToCurveEndpoints(point, curveA, epsilon), epsilon);
            AddPointIfMissing(splitB, SnapPointToCurveEndpoints(point, curveB, epsilon), epsilon);
        }

        private static List<Curve2d> BreakCurves(List<Curve2d> curves, List<List<Vector2>> splitPoints, double epsilon)
        {
            var result = new List<Curve2d>();
            for (int i = 0; i < curves.Count; i++)
            {
                var curve = curves[i];
                // Split points are filtered, snapped and combined with the curve's own endpoints
                // before being handed to BreakLineByPoints.
                var points = NormalizeSplitPoints(curve, splitPoints[i], epsilon);
                foreach (var piece in curve.BreakLineByPoints(points))
                {
                    // Pieces no longer than epsilon, and pieces whose start and end coincide
                    // within epsilon, are discarded because they could not become an edge between
                    // two distinct vertices.
                    if (piece == null || piece.Length <= epsilon)
                    {
                        continue;
                    }

                    var endpoints = GetCurveEndpoints(piece);
                    if (GeoUtil.Vec2EQ(endpoints.Start, endpoints.End, epsilon))
                    {
                        continue;
                    }

                    result.Add(piece);
                }
            }

            return result;
        }

        private static List<Vector2> NormalizeSplitPoints(Curve2d curve, List<Vector2> splitPoints, double epsilon)
        {
            var result = new List<Vector2>();
            // The curve's two endpoints are added after the filtered points, so even a curve with
            // no split points gets a list holding its ends. The list is then ordered by the
            // curve's SortPoints.
            if (splitPoints != null)
            {
                foreach (var point in splitPoints)
                {
                    if (IsValidPoint(point) && curve.IsPointOn(point, epsilon * 2))
                    {
                        AddPointIfMissing(result, SnapPointToCurveEndpoints(point, curve, epsilon), epsilon);
                    }
                }
            }

            var endpoints = GetCurveEndpoints(curve);
            AddPointIfMissing(result, endpoints.Start, epsilon);
            AddPointIfMissing(result, endpoints.End, epsilon);
            return curve.SortPoints(result);
        }

        /// <summary>
        /// 共线直线或同圆圆弧重叠时，把彼此的端点互相作为打断点。
        /// </summary>
        private static void CollectOverlapSplitPoints(
            Curve2d curveA,
            Curve2d curveB,
            List<Vector2> splitA,
            List<Vector2> splitB,
            double epsilon)
        {
            // Only line–line and arc–arc pairs are checked for overlap, since a line and an arc
            // can share at most two points.
            if (curveA is Line2d lineA && curveB is Line2d lineB)
            {
                if (!lineA.HasCollinearOverlap(lineB, epsilon))
                {
                    return;
                }

                // Each of the four endpoints goes through AddSharedPoint, which keeps only those
                // lying on both lines. For (0,0)-(4,0) and (2,0)-(6,0), (2,0) splits the first
                // line and (4,0) splits the second, while (0,0) and (6,0) are rejected.
                var endpointsA = GetCurveEndpoints(lineA);
                var endpointsB = GetCurveEndpoints(lineB);
                AddSharedPoint(curveA, curveB, splitA, splitB, endpointsA.Start, epsilon);
                AddSharedPoint(curveA, curveB, splitA, splitB, endpointsA.End, epsilon);
                AddSharedPoint(curveA, curveB, splitA, splitB, endpointsB.Start, epsilon);
                AddSharedPoint(curveA, curveB, splitA, splitB, endpointsB.End, epsilon);
                return;
            }

            if (curveA is Arc2d arcA && curveB is Arc2d arcB)
            {
                if (!arcA.HasArcOverlap(arcB, epsilon))
                {
                    return;
                }

                var endpointsA = GetCurveEndpoints(arcA);
                var endpointsB = GetCurveEndpoints(arcB);
                AddSharedPoint(curveA, curveB, splitA, splitB, endpointsA.Start, epsilon);
                AddSharedPoint(curveA, curveB, splitA, splitB, endpointsA.End, epsilon);
                AddSharedPoint(curveA, curveB, splitA, splitB, endpointsB.Start, epsilon);
                AddSharedPoint(curveA, curveB, splitA, splitB, endpointsB.End, epsilon);
            }
        }

        private static List<Curve2d> SnapFragmentEndpoints(List<Curve2d> fragments, double epsilon)
        {
            // The first endpoint seen near a position becomes its representative. Later endpoints
            // within epsilon reuse that same object, so fragments meeting there end at identical
            // coordinates.
            var canonicalPoints = new List<Vector2>();
            var result = new List<Curve2d>();
            foreach (var fragment in fragments)
            {
                var endpoints = GetCurveEndpoints(fragment);
                var start = GetOrCreateCanonicalPoint(canonicalPoints, endpoints.Start, epsilon);
                var end = GetOrCreateCanonicalPoint(canonicalPoints, endpoints.End, epsilon);
                // Snapping can map both ends of a short fragment to the same representative; such
                // fragments are dropped.
                if (start.DistanceTo(end) <= epsilon)
                {
                    continue;
                }

                // RebuildCurve replaces the endpoints while keeping the line, or the arc's centre
                // and side of the circle.
                result.Add(RebuildCurve(fragment, start, end));
            }

            return result;
        }

        /// <summary>
        /// 反复删除存在度数为 1 端点的悬挂片段。
        /// </summary>
        private static List<Curve2d> PruneDanglingFragments(List<Curve2d> fragments, double epsilon)
        {
            // The pass repeats on clones until it removes nothing, because removing one spur can
            // expose another. A chain of two lines hanging from a square corner loses its outer
            // line in the first pass and the inner line in the second.
            var remaining = fragments.Select(curve => curve.Clone()).ToList();
            bool removed;
            do
            {
                removed = false;
                // Degrees are counted per grid key from BuildPointKey rather than by distance.
                // This relies on the endpoints having been snapped to identical coordinates.
                var degrees = new Dictionary<string, int>();

                void RegisterEndpoint(Vector2 point)
                {
                    var key = BuildPointKey(point, epsilon);
                    if (degrees.TryGetValue(key, out var count))
                    {
                        degrees[key] = count + 1;
                        return;
                    }

                    degrees[key] = 1;
                }

                foreach (var curve in remaining)
                {
                    var endpoints = GetCurveEndpoints(curve);
                    RegisterEndpoint(endpoints.Start);
                    RegisterEndpoint(endpoints.End);
                }

                var kept = new List<Curve2d>();
                foreach (var curve in remaining)
                {
                    var endpoints = GetCurveEndpoints(curve);
                    var startKey = BuildPointKey(endpoints.Start, epsilon);
                    var endKey = BuildPointKey(endpoints.End, epsilon);
                    // A fragment is removed when either end touches no other fragment. A pure loop
                    // such as a triangle keeps degree 2 at every corner and survives intact.
                    if (degrees[startKey] <= 1 || degrees[endKey] <= 1)
                    {
                        removed = true;
                    }
                    else
                    {
                        kept.Add(curve);
                    }
                }

                // The loop stops when a pass removes nothing or nothing is left; input made only
                // of open chains ends as an empty list.
                remaining = kept;
            } while (removed && remaining.Count > 0);

            return remaining;
        }

        private static List<Curve2d> RemoveDuplicateFragments(List<Curve2d> fragments, double epsilon)
        {
            var result = new List<Curve2d>();
            foreach (var fragment in fragments)
            {
                // The first of any group of matching fragments is kept. Each fragment is compared
                // against everything kept so far, so the cost is quadratic in the fragment count.
                if (!result.Any(item => IsSameUndirectedCurve(item, fragment, epsilon)))
                {
                    result.Add(fragment);
                }
            }

            return result;
        }

        private static bool IsSameUndirectedCurve(Curve2d curveA, Curve2d curveB, double epsilon)
        {
            // Curves of different Type never match. Direction is ignored, so a line and its
            // reverse count as the same curve.
            if (curveA == null || curveB == null || curveA.Type != curveB.Type)
            {
                return false;
            }

            if (curveA is Line2d lineA && curveB is Line2d lineB)
            {
                var sameDirection = GeoUtil.Vec2EQ(lineA.Start, lineB.Start, epsilon) && GeoUtil.Vec2EQ(lineA.End, lineB.End, epsilon);
                var oppositeDirection = GeoUtil.Vec2EQ(lineA.Start, lineB.End, epsilon) && GeoUtil.Vec2EQ(lineA.End, lineB.Start, epsilon);
                return sameDirection || oppositeDirection;
            }

            if (curveA is Arc2d arcA && curveB is Arc2d arcB)
            {
                if (!GeoUtil.Vec2EQ(arcA.Center, arcB.Center, epsilon) || !MathEx.FloatEQ(arcA.Radius, arcB.Radius, epsilon))
                {
                    return false;
                }

                var endpointsA = GetCurveEndpoints(arcA);
                var endpointsB = GetCurveEndpoints(arcB);
                var sameDirection = GeoUtil.Vec2EQ(endpointsA.Start, endpointsB.Start, epsilon) && GeoUtil.Vec2EQ(endpointsA.End, endpointsB.End, epsilon);
                var oppositeDirection = GeoUtil.Vec2EQ(endpointsA.Start, endpointsB.End, epsilon) && GeoUtil.Vec2EQ(endpointsA.End, endpointsB.Start, epsilon);
                if (!sameDirection && !oppositeDirection)
                {
                    return false;
                }

                // Two arcs on one circle with the same ends can still be different pieces, such as
                // the upper and lower halves between (1,0) and (-1,0). Each arc's midpoint must
                // therefore lie on the other arc for them to count as duplicates.
                return arcA.IsPointOn(arcB.Midp, epsilon * 2) && arcB.IsPointOn(arcA.Midp, epsilon * 2);
            }

            return false;
        }

        private static List<HalfEdgeNode> BuildHalfEdges(List<Curve2d> fragments, List<VertexNode> vertices, double epsilon)
        {
            var halfEdges = new List<HalfEdgeNode>();
            foreach (var fragment in fragments)
            {
                var endpoints = GetCurveEndpoints(fragment);
                // Endpoints within epsilon of an existing vertex reuse it, and the first point
                // seen at a location becomes the vertex position.
                var origin = GetOrCreateVertex(vertices, endpoints.Start, epsilon);
                var target = GetOrCreateVertex(vertices, endpoints.End, epsilon);
                // A fragment whose ends fall on the same vertex cannot form an edge and is
                // skipped.
                if (origin == target)
                {
                    continue;
                }

                // The curve is turned to run from the origin vertex to the target vertex, so each
                // half-edge's curve starts where the half-edge starts. Its twin holds the reversed
                // copy.
                var forward = EnsureCurveOrientation(fragment.Clone(), vertices[origin].Point, vertices[target].Point, epsilon);
                var backward = forward.Clone().Reverse();
                // Half-edges are appended in pairs starting from 0, so a forward edge always has
                // an even Id, its twin is Id + 1, and every Id equals its index in halfEdges.
                var forwardId = halfEdges.Count;
                var backwardId = halfEdges.Count + 1;

                halfEdges.Add(new HalfEdgeNode
                {
                    Id = forwardId,
                    Origin = origin,
                    Target = target,
                    Twin = backwardId,
                    Curve = forward
                });
                halfEdges.Add(new HalfEdgeNode
                {
                    Id = backwardId,
                    Origin = target,
                    Target = origin,
                    Twin = forwardId,
                    Curve = backward
                });

                // Each vertex lists the half-edges that leave it: the forward edge leaves the
                // origin and the backward edge leaves the target.
                vertices[origin].OutgoingHalfEdges.Add(forwardId);
                vertices[target].OutgoingHalfEdges.Add(backwardId);
            }

            return halfEdges;
        }

        /// <summary>
        /// 每个顶点的出边按出射角度从小到大排序，角度相同时短边在前。
        /// </summary>
        private static void SortOutgoingHalfEdges(List<VertexNode> vertices, List<HalfEdgeNode> halfEdges, double epsilon)
        {
            foreach (var vertex in vertices)
            {
                // Angles come from Math.Atan2, so the order runs counterclockwise from -π to π. At
                // a vertex at (1,0) with edges to (0,0) (angle π) and to (1,1) (angle π/2), the
                // edge to (1,1) comes first.
                vertex.OutgoingHalfEdges.Sort((leftId, rightId) =>
                {
                    var left = halfEdges[leftId];
                    var right = halfEdges[rightId];
                    var leftAngle = GetOutgoingAngle(left.Curve, epsilon);
                    var rightAngle = GetOutgoingAngle(right.Curve, epsilon);
                    var compare = leftAngle.CompareTo(rightAngle);
                    if (compare != 0)
                    {
                        return compare;
                    }

                    // When two edges leave at the same sampled angle, the shorter one is placed
                    // first, which gives ties a fixed order.
                    return left.Curve.Length.CompareTo(right.Curve.Length);
                });
            }
        }

        private static List<LoopNode> ExtractPositiveLoops(
            List<VertexNode> vertices,
            List<HalfEdgeNode> halfEdges,
            double epsilon,
            int arcDiv,
            double areaEpsilon)
        {
            var loops = new List<LoopNode>();
            // Each half-edge is handled once overall: a trace marks all the half-edges it walks,
            // so a new trace starts only on an edge no earlier trace used.
            for (int i = 0; i < halfEdges.Count; i++)
            {
                if (halfEdges[i].Visited)
                {
                    continue;
                }

                var faceIds = TraceFace(i, vertices, halfEdges);
                foreach (var id in faceIds)
                {
                    halfEdges[id].Visited = true;
                }

                // A face of fewer than two half-edges cannot enclose anything and is skipped.
                if (faceIds.Count < 2)
                {
                    continue;
                }

                var curves = faceIds.Select(id => halfEdges[id].Curve.Clone()).ToList();
                // The loop is sampled into a polygon, with arcDiv segments per arc, so its signed
                // area can be measured; fewer than 3 points means no area.
                var polygon = SampleLoop(curves, arcDiv, epsilon);
                if (polygon.Count < 3)
                {
                    continue;
                }

                var area = SignedArea(polygon);
                // Traced bounded faces run counterclockwise and have positive area. The outer
                // boundary around a connected group of pieces is traced clockwise and has negative
                // area, so it is skipped here together with faces whose positive area is too
                // small.
                if (area <= areaEpsilon)
                {
                    continue;
                }

                // Adjacent collinear lines are merged, and the polygon and area are then
                // recomputed because they must describe the merged curves that the loop stores.
                NormalizeLoopDirection(curves, false, arcDiv, epsilon);
                curves = MergeLoopSameDirectionLines(curves, epsilon);
                polygon = SampleLoop(curves, arcDiv, epsilon);
                area = SignedArea(polygon);
                if (area <= areaEpsilon)
                {
                    continue;
                }

                loops.Add(new LoopNode
                {
                    Curves = curves,
                    Polygon = polygon,
                    Area = area
                });
            }

            return loops;
        }

        private static List<int> TraceFace(int startHalfEdgeId, List<VertexNode> vertices, List<HalfEdgeNode> halfEdges)
        {
            var result = new List<int>();
            var seen = new HashSet<int>();
            var current = startHalfEdgeId;
            // The walk is bounded by halfEdges.Count + 1 steps and by the seen set. It ends when
            // it returns to the start, reaches a half-edge already in this face, or finds no next
            // edge; in the last two cases the ids form an open chain.
            for (int maxSteps = halfEdges.Count + 1, step = 0; step < maxSteps; step++)
            {
                if (!seen.Add(current))
                {
                    break;
                }

                result.Add(current);
                var next = FindNextHalfEdge(current, vertices, halfEdges);
                if (next < 0)
                {
                    break;
                }

                // Next and Prev record the face links on the half-edges as the walk proceeds.
                halfEdges[current].Next = next;
                halfEdges[next].Prev = current;
                current = next;
                if (current == startHalfEdgeId)
                {
                    break;
                }
            }

            return result;
        }

        private static int FindNextHalfEdge(int currentHalfEdgeId, List<VertexNode> vertices, List<HalfEdgeNode> halfEdges)
        {
            var current = halfEdges[currentHalfEdgeId];
            var vertex = vertices[current.Target];
            if (vertex.OutgoingHalfEdges.Count == 0)
            {
                return -1;
            }

            // The next edge is the predecessor of the incoming edge's twin in the angle order.
            // Arriving at (1,0) from (0,0), the twin points back to (0,0) at angle π and sits at
            // index 1, after the edge to (1,1) at π/2. Index 0 is chosen, so the walk turns left
            // toward (1,1) and traces the square counterclockwise.
            var twinIndex = vertex.OutgoingHalfEdges.IndexOf(current.Twin);
            if (twinIndex < 0)
            {
                return -1;
            }

            // Adding Count before the modulo wraps index 0 to the last entry. If the twin is the
            // only outgoing edge, the walk goes straight back along it.
            var nextIndex = (twinIndex - 1 + vertex.OutgoingHalfEdges.Count) % vertex.OutgoingHalfEdges.Count;
            return vertex.OutgoingHalfEdges[nextIndex];
        }

        /// <summary>
        /// 为每个环找到面积最小的、包含它的更大环作为父环。
        /// </summary>
        private static void BuildContainmentTree(List<LoopNode> loops)
        {
            for (int i = 0; i < loops.Count; i++)
            {
                // The parent is the smallest loop that has strictly larger area and whose polygon
                // contains this one according to Polygon2d.ContainPolygon. For nested squares of
                // area 100, 25 and 4, the area-4 square gets the area-25 square as its parent, not
                // the outer one.
                var parentIndex = -1;
                var parentArea = double.MaxValue;
                for (int j = 0; j < loops.Count; j++)
                {
                    if (i == j || loops[j].Area <= loops[i].Area)
                    {
                        continue;
                    }

                    if (!Polygon2d.ContainPolygon(loops[j].Polygon.ToArray(), loops[i].Polygon.ToArray()))
                    {
                        continue;
                    }

                    if (loops[j].Area < parentArea)
                    {
                        parentArea = loops[j].Area;
                        parentIndex = j;
                    }
                }

                loops[i].ParentIndex = parentIndex;
                if (parentIndex >= 0)
                {
                    // Only direct children are recorded, so a loop inside a hole is a child of the
                    // hole, not of the outer loop.
                    loops[parentIndex].ChildrenIndices.Add(i);
                }
            }
        }

        private static List<Profile2d> BuildProfiles(List<LoopNode> loops, double epsilon, int arcDiv)
        {
            var profiles = new List<Profile2d>();
            // Every loop becomes its own profile, including loops that are also children. A square
            // with a square hole yields two profiles: the large one with an inner loop and the
            // small one on its own. Profiles come out largest area first.
            foreach (var loop in loops.OrderByDescending(item => item.Area))
            {
                // The outer loop is prepared counterclockwise.
                var profile = new Profile2d
                {
                    Outloop = PrepareLoopForProfile(loop.Curves, false, epsilon, arcDiv)
                };

                // Child loops are prepared clockwise and added largest area first.
                foreach (var childIndex in loop.ChildrenIndices.OrderByDescending(index => loops[index].Area))
                {
                    var innerLoop = PrepareLoopForProfile(loops[childIndex].Curves, true, epsilon, arcDiv);
                    profile.Innerloops.Add(innerLoop);
                }

                profiles.Add(profile);
            }

            return profiles;
        }

        private static List<Curve2d> PrepareLoopForProfile(List<Curve2d> sourceLoop, bool needClockwise, double epsilon, int arcDiv)
        {
            // The caller's curves are cloned; a null or empty loop returns an empty list.
            var loop = sourceLoop?.Select(curve => curve.Clone()).ToList() ?? new List<Curve2d>();
            if (loop.Count == 0)
            {
                return loop;
            }

            // The curves may not be chained end to start even though every endpoint is shared by
            // exactly two curves. In that case they are reordered into a chain first, because the
            // direction is measured from the curves in list order.
            if (!IsLoopContinuous(loop, epsilon) && IsLoopEndpointClosed(loop, epsilon))
            {
                loop = ReorderClosedLoop(loop, epsilon);
            }

            NormalizeLoopDirection(loop, needClockwise, arcDiv, epsilon);
            loop = MergeLoopSameDirectionLines(loop, epsilon);

            // If the chain is still broken after the first pass, the reorder, direction and merge
            // steps run once more. After that the loop is returned as it stands.
            if (!IsLoopContinuous(loop, epsilon) && IsLoopEndpointClosed(loop, epsilon))
            {
                loop = ReorderClosedLoop(loop, epsilon);
                NormalizeLoopDirection(loop, needClockwise, arcDiv, epsilon);
                loop = MergeLoopSameDirectionLines(loop, epsilon);
            }

            return loop;
        }

        private static bool IsLoopContinuous(List<Curve2d> loop, double epsilon)
        {
            if (loop == null || loop.Count == 0)
            {
                return false;
            }

            // The check wraps from the last curve to the first, so a continuous result is a closed
            // chain; an empty list counts as not continuous.
            for (int i = 0; i < loop.Count; i++)
            {
                var current = GetCurveEndpoints(loop[i]);
                var next = GetCurveEndpoints(loop[(i + 1) % loop.Count]);
                if (!GeoUtil.Vec2EQ(current.End, next.Start, epsilon))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsLoopEndpointClosed(List<Curve2d> loop, double epsilon)
        {
            if (loop == null || loop.Count < 2)
            {
                return false;
            }

            // Endpoints are counted by grid key. The loop passes when there are at least two
            // distinct keys and each appears exactly twice, as for three lines of a triangle in
            // any order or direction. A T-junction gives a count of 3 and fails.
            var endpointCounts = new Dictionary<string, int>();

            void AddEndpoint(Vector2 point)
            {
                var key = BuildPointKey(point, epsilon);
                if (endpointCounts.TryGetValue(key, out var count))
                {
                    endpointCounts[key] = count + 1;
                    return;
                }

                endpointCounts[key] = 1;
            }

            foreach (var curve in loop)
            {
                var endpoints = GetCurveEndpoints(curve);
                AddEndpoint(endpoints.Start);
                AddEndpoint(endpoints.End);
            }

            if (endpointCounts.Count < 2)
            {
                return false;
            }

            return endpointCounts.Values.All(count => count == 2);
        }

        /// <summary>
        /// 按首尾相接重新排列闭合环，必要时反转片段；失败时返回原环的副本。
        /// </summary>
        private static List<Curve2d> ReorderClosedLoop(List<Curve2d> loop, double epsilon)
        {
            if (loop == null || loop.Count < 2)
            {
                return loop!;
            }

            // Curves are chained greedily from the first one. Each step takes the first pending
            // curve whose start or end meets the current tail, using a reversed clone when its end
            // is the match. If nothing connects, or the chain does not close back to its start, a
            // copy of the original order is returned.
            var pending = loop.Select(curve => curve.Clone()).ToList();
            var ordered = new List<Curve2d> { pending[0] };
            pending.RemoveAt(0);

            while (pending.Count > 0)
            {
                var tail = GetCurveEndpoints(ordered[ordered.Count - 1]).End;
                var foundIndex = -1;
                Curve2d? found = null;
                for (int i = 0; i < pending.Count; i++)
                {
                    var endpoints = GetCurveEndpoints(pending[i]);
                    if (GeoUtil.Vec2EQ(endpoints.Start, tail, epsilon))
                    {
                        foundIndex = i;
                        found = pending[i];
                        break;
                    }

                    if (GeoUtil.Vec2EQ(endpoints.End, tail, epsilon))
                    {
                        foundIndex = i;
                        found = pending[i].Clone().Reverse();
                        break;
                    }
                }

                if (foundIndex < 0 || found == null)
                {
                    return loop.Select(curve => curve.Clone()).ToList();
                }

                ordered.Add(found);
                pending.RemoveAt(foundIndex);
            }

            if (!IsLoopContinuous(ordered, epsilon))
            {
                return loop.Select(curve => curve.Clone()).ToList();
            }

            return ordered;
        }

        private static Curve2d EnsureCurveOrientation(Curve2d curve, Vector2 start, Vector2 end, double epsilon)
        {
            var endpoints = GetCurveEndpoints(curve);
            // An exact match or an exact reversal is tested first; otherwise the orientation with
            // the smaller summed endpoint distance wins. For a curve from (0,0) to (5,0) with
            // start (5,0.1) and end (0,0.1) requested at epsilon 0.001, the reversed cost 0.2
            // beats about 10.0, so the curve is reversed.
            if (GeoUtil.Vec2EQ(endpoints.Start, start, epsilon) && GeoUtil.Vec2EQ(endpoints.End, end, epsilon))
            {
                return curve;
            }

            if (GeoUtil.Vec2EQ(endpoints.Start, end, epsilon) && GeoUtil.Vec2EQ(endpoints.End, start, epsilon))
            {
                return curve.Reverse();
            }

            var sameCost = endpoints.Start.DistanceTo(start) + endpoints.End.DistanceTo(end);
            var reversedCost = endpoints.Start.DistanceTo(end) + endpoints.End.DistanceTo(start);
            return sameCost <= reversedCost ? curve : curve.Reverse();
        }

        /// <summary>
        /// Lines and arcs return clones of their stored endpoints. Any other curve falls back to
        /// the first and last points of GetPoints(1, 1).
        /// </summary>
        private static (Vector2 Start, Vector2 End) GetCurveEndpoints(Curve2d curve)
        {
            if (curve is Line2d line)
            {
                return (line.Start.Clone(), line.End.Clone());
            }

            if (curve is Arc2d arc)
            {
                return (arc.Startp.Clone(), arc.Endp.Clone());
            }

            var points = curve.GetPoints(1, 1);
            return (points.First().Clone(), points.Last().Clone());
        }

        private static Vector2 SnapPointToCurveEndpoints(Vector2 point, Curve2d curve, double epsilon)
        {
            var endpoints = GetCurveEndpoints(curve);
            // Start is tested before End, so when the curve's ends are within twice epsilon, a
            // point near both snaps to the start.
            if (point.DistanceTo(endpoints.Start) <= epsilon)
            {
                return endpoints.Start;
            }

            if (point.DistanceTo(endpoints.End) <= epsilon)
            {
                return endpoints.End;
            }

            return point.Clone();
        }

        private static void AddPointIfMissing(List<Vector2> points, Vector2 point, double epsilon)
        {
            if (!IsValidPoint(point))
            {
                return;
            }

            // Duplicates are judged by distance to every point already present, so the first of
            // several nearby points is the one kept.
            if (points.Any(item => item.DistanceTo(point) <= epsilon))
            {
                return;
            }

            points.Add(point.Clone());
        }

        private static bool IsValidPoint(Vector2 point)
        {
            return point != null && !double.IsNaN(point.X) && !double.IsNaN(point.Y);
        }

        private static Vector2 GetOrCreateCanonicalPoint(List<Vector2> canonicalPoints, Vector2 point, double epsilon)
        {
            foreach (var canonical in canonicalPoints)
            {
                if (canonical.DistanceTo(point) <= epsilon)
                {
                    return canonical;
                }
            }

            var created = point.Clone();
            canonicalPoints.Add(created);
            return created;
        }

        private static string BuildPointKey(Vector2 point, double epsilon)
        {
            // Points are binned on a grid with cell size epsilon, and epsilon is floored at 1e-9.
            // With epsilon 0.001, the point (1.2344, -0.5) becomes 1234_-500.
            var scale = 1.0 / Math.Max(epsilon, 1e-9);
            var x = Math.Round(point.X * scale);
            var y = Math.Round(point.Y * scale);
            return string.Format("{0}_{1}", x, y);
        }

        private static Curve2d RebuildCurve(Curve2d curve, Vector2 start, Vector2 end)
        {
            // Lines are rebuilt directly between the new endpoints.
            if (curve is Line2d)
            {
                return new Line2d(start.Clone(), end.Clone());
            }

            if (curve is Arc2d arc)
            {
                // The arc is rebuilt from the new start, the original centre and the new end, with
                // the original direction. If the original midpoint is not on the result within
                // 0.001, the other direction is taken, so the rebuilt arc stays on the same side
                // of the circle.
                var rebuilt = Arc2d.CreatePCE(start.Clone(), arc.Center.Clone(), end.Clone(), false);
                rebuilt.IsClockwise = arc.IsClockwise;
                rebuilt.Midp = rebuilt.GetMidPoint(rebuilt.IsClockwise);
                if (!rebuilt.IsPointOn(arc.Midp, 0.001))
                {
                    rebuilt.IsClockwise = !rebuilt.IsClockwise;
                    rebuilt.Midp = rebuilt.GetMidPoint(rebuilt.IsClockwise);
                }

                return rebuilt;
            }

            return curve.Clone();
        }

        private static int GetOrCreateVertex(List<VertexNode> vertices, Vector2 point, double epsilon)
        {
            // This is a linear search, so the first vertex within epsilon wins and building all
            // vertices costs time quadratic in the endpoint count.
            for (int i = 0; i < vertices.Count; i++)
            {
                if (vertices[i].Point.DistanceTo(point) <= epsilon)
                {
                    return i;
                }
            }

            vertices.Add(new VertexNode
            {
                Id = vertices.Count,
                Point = point.Clone()
            });
            return vertices.Count - 1;
        }

        private static double GetOutgoingAngle(Curve2d curve, double epsilon)
        {
            // An arc is sampled with 12 divisions, and the direction is taken toward the first
            // sample more than epsilon from the start, a chord that approximates the arc's
            // starting direction. A line uses its end point. The Dir, start tangent and endpoint
            // chord below are fallbacks when no sample is far enough away.
            var points = curve is Arc2d ? curve.GetPoints(12, 1) : curve.GetPoints(1, 1);
            if (points != null && points.Length > 1)
            {
                var origin = points[0];
                for (int i = 1; i < points.Length; i++)
                {
                    var delta = points[i] - origin;
                    if (delta.Length() > epsilon)
                    {
                        return Math.Atan2(delta.Y, delta.X);
                    }
                }
            }

            if (curve is Line2d line)
            {
                return Math.Atan2(line.Dir.Y, line.Dir.X);
            }

            if (curve is Arc2d arc)
            {
                var tangent = arc.GetStartTangent();
                return Math.Atan2(tangent.Y, tangent.X);
            }

            var endpoints = GetCurveEndpoints(curve);
            var direction = endpoints.End - endpoints.Start;
            return Math.Atan2(direction.Y, direction.X);
        }

        private static List<Vector2> SampleLoop(List<Curve2d> curves, int arcDiv, double epsilon)
        {
            var result = new List<Vector2>();
            foreach (var curve in curves)
            {
                // Consecutive curves share their junction point, so the first sample of each curve
                // is skipped when it lies within epsilon of the last point collected.
                var points = curve is Arc2d ? curve.GetPoints(arcDiv, 1) : curve.GetPoints(1, 1);
                if (points == null || points.Length == 0)
                {
                    continue;
                }

                for (int i = 0; i < points.Length; i++)
                {
                    if (result.Count > 0 && i == 0 && result.Last().DistanceTo(points[i]) <= epsilon)
                    {
                        continue;
                    }

                    result.Add(points[i].Clone());
                }
            }

            // Trailing points that repeat the first point are trimmed, leaving the closing edge
            // implicit; a single-point result is kept.
            while (result.Count > 1 && result.First().DistanceTo(result.Last()) <= epsilon)
            {
                result.RemoveAt(result.Count - 1);
            }

            return result;
        }

        private static double SignedArea(List<Vector2> polygon)
        {
            if (polygon == null || polygon.Count < 3)
            {
                return 0;
            }

            // This is the shoelace formula, which is positive for counterclockwise order. For
            // (0,0), (1,0), (1,1), (0,1) the cross terms sum to 0 + 1 + 1 + 0 = 2, giving area 1;
            // the reverse order gives -1.
            double sum = 0;
            for (int i = 0; i < polygon.Count; i++)
            {
                var p0 = polygon[i];
                var p1 = polygon[(i + 1) % polygon.Count];
                sum += (p0.X * p1.Y) - (p1.X * p0.Y);
            }

            return sum * 0.5;
        }

        private static void NormalizeLoopDirection(List<Curve2d> loopCurves, bool needClockwise, int arcDiv, double epsilon)
        {
            var polygon = SampleLoop(loopCurves, arcDiv, epsilon);
            var area = SignedArea(polygon);
            // A zero area counts as counterclockwise, so a degenerate loop is reversed only when a
            // clockwise result is requested.
            var isClockwise = area < 0;

            if (isClockwise == needClockwise)
            {
                return;
            }

            // Reversing the list order and reversing each curve together flip the travel direction
            // while keeping each curve's end on the next curve's start.
            loopCurves.Reverse();
            for (int i = 0; i < loopCurves.Count; i++)
            {
                loopCurves[i] = loopCurves[i].Clone().Reverse();
            }
        }

        /// <summary>
        /// 合并闭合环上的相邻直线。
        /// 典型场景：Breaking 提取后，同一条长边被切成首尾相接、方向相同的多段。
        /// </summary>
        private static List<Curve2d> MergeLoopSameDirectionLines(List<Curve2d> loop, double epsilon)
        {
            if (loop == null || loop.Count < 2)
            {
                return loop!;
            }

            var result = loop.Select(curve => curve.Clone()).ToList();
            bool merged;
            do
            {
                merged = false;
                for (int i = 0; i < result.Count; i++)
                {
                    // The pair check wraps from the last curve to the first, so a straight edge
                    // split at the loop's start point is merged too.
                    int j = (i + 1) % result.Count;
                    if (i == j)
                    {
                        break;
                    }

                    if (!(result[i] is Line2d first) || !(result[j] is Line2d second))
                    {
                        continue;
                    }

                    // Lines merge only when the first ends where the second starts and their Dir
                    // vectors agree within epsilon; for example, (0,0)-(1,0) and (1,0)-(3,0)
                    // become (0,0)-(3,0). After each merge the scan restarts, and it stops once a
                    // full pass merges nothing or one curve remains.
                    if (!GeoUtil.Vec2EQ(first.End, second.Start, epsilon)
                        || !GeoUtil.Vec2EQ(first.Dir, second.Dir, epsilon))
                    {
                        continue;
                    }

                    result[i] = new Line2d(first.Start.Clone(), second.End.Clone());
                    result.RemoveAt(j);
                    merged = true;
                    break;
                }
            } while (merged && result.Count > 1);

            return result;
        }

        private static JsonSerializerOptions CreateJsonOptions(bool writeIndented)
        {
            // Case-insensitive property matching lets requests written with different
            // capitalisation deserialize; the indentation setting affects only output.
            return new JsonSerializerOptions
            {
                WriteIndented = writeIndented,
                PropertyNameCaseInsensitive = true
            };
        }

        #region Request Import/Export

        /// <summary>
        /// 可序列化的提取请求。
        /// 这里描述的是原始输入曲线及提取参数。
        /// </summary>
        public sealed class ExtractClosedRegionsRequest
        {
            /// <summary>
            /// The defaults match ExtractClosedRegions' parameter defaults, so omitted JSON
            /// properties behave like omitted arguments; an AreaEpsilon of -1 selects the derived
            /// threshold.
            /// </summary>
            public List<CurveRequest> SourceCurves { get; set; } = new();

            public double Epsilon { get; set; } = 0.001;

            public int ArcDiv { get; set; } = 24;

            public double AreaEpsilon { get; set; } = -1;
        }

        /// <summary>
        /// 可序列化的曲线描述。
        /// CurveType 取值：Line2d / Arc2d / Polyline2d。
        /// </summary>
        public sealed class CurveRequest
        {
            /// <summary>
            /// Which members are read depends on CurveType: Start and End for lines; Center, Start,
            /// End, Radius, the angles and IsClockwise for arcs; and Children for polylines.
            /// </summary>
            public string? CurveType { get; set; }

            public Vector2Request? Start { get; set; }

            public Vector2Request? End { get; set; }

            public Vector2Request? Center { get; set; }

            /// <summary>
            /// On import, a non-positive Radius keeps the radius computed from the points and skips
            /// the direction check.
            /// </summary>
            public double Radius { get; set; }

            /// <summary>
            /// Nullable, so an absent angle leaves the value derived from the points unchanged on
            /// import.
            /// </summary>
            public double? StartAngle { get; set; }

            public double? EndAngle { get; set; }

            public bool IsClockwise { get; set; }

            public List<CurveRequest> Children { get; set; } = new();
        }

        public sealed class Vector2Request
        {
            public double X { get; set; }

            public double Y { get; set; }
        }


        /// <summary>
        /// 导出为 JSON 时仍然只序列化“原始输入曲线”，而不是中间提取结果。
        /// </summary>
        private static CurveRequest ToCurveRequest(Curve2d curve)
        {
            // Polylines are serialized recursively with their child curves. The type names come
            // from nameof, and FromCurveRequest matches them case-insensitively.
            switch (curve)
            {
                case Line2d line:
                    return new CurveRequest
                    {
                        CurveType = nameof(Line2d),
                        Start = ToVector2Request(line.Start),
                        End = ToVector2Request(line.End)
                    };
                case Arc2d arc:
                    return new CurveRequest
                    {
                        CurveType = nameof(Arc2d),
                        Center = ToVector2Request(arc.Center),
                        Start = ToVector2Request(arc.Startp),
                        End = ToVector2Request(arc.Endp),
                        Radius = arc.Radius,
                        StartAngle = arc.StartAngle,
                        EndAngle = arc.EndAngle,
                        IsClockwise = arc.IsClockwise
                    };
                case Polyline2d polyline:
                    return new CurveRequest
                    {
                        CurveType = nameof(Polyline2d),
                        Children = polyline.Curve2ds
                            .Select(ToCurveRequest)
                            .Where(item => item != null)
                            .ToList()
                    };
                default:
                    throw new NotSupportedException($"Curve type '{curve.Type}' is not supported for JSON export.");
            }
        }

        private static Curve2d? FromCurveRequest(CurveRequest request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.CurveType))
            {
                return null;
            }

            if (string.Equals(request.CurveType, nameof(Line2d), StringComparison.OrdinalIgnoreCase))
            {
                return new Line2d(FromVector2Request(request.Start), FromVector2Request(request.End));
            }

            if (string.Equals(request.CurveType, nameof(Arc2d), StringComparison.OrdinalIgnoreCase))
            {
                var startPoint = FromVector2Request(request.Start);
                var centerPoint = FromVector2Request(request.Center);
                var endPoint = FromVector2Request(request.End);
                // The arc is first built from the start, centre and end, then the stored radius,
                // angles, endpoints and direction are applied over it, and the midpoint is
                // recomputed for the final direction.
                var arc = Arc2d.CreatePCE(startPoint, centerPoint, endPoint, false);

                arc.IsClockwise = request.IsClockwise;
                arc.Radius = request.Radius > 0 ? request.Radius : arc.Radius;
                if (request.StartAngle.HasValue)
                {
                    arc.StartAngle = request.StartAngle.Value;
                }
                if (request.EndAngle.HasValue)
                {
                    arc.EndAngle = request.EndAngle.Value;
                }
                arc.Startp = startPoint;
                arc.Endp = endPoint;
                arc.Midp = arc.GetMidPoint(arc.IsClockwise);
                // When a positive radius was supplied and the recomputed midpoint is not on the
                // arc within 0.001, the direction flag is flipped and the midpoint recomputed.
                if (request.Radius > 0 && !arc.IsPointOn(arc.Midp, 0.001))
                {
                    arc.IsClockwise = !arc.IsClockwise;
                    arc.Midp = arc.GetMidPoint(arc.IsClockwise);
                }
                return arc;
            }

            if (string.Equals(request.CurveType, nameof(Polyline2d), StringComparison.OrdinalIgnoreCase))
            {
                // Children are rebuilt recursively. Children with a null or blank type are
                // dropped, and an unknown child type throws.
                var polyline = new Polyline2d
                {
                    Curve2ds = request.Children?
                        .Select(FromCurveRequest)
                        .Where(curve => curve != null)
                        .ToList() ?? new List<Curve2d>(),
                };

                return polyline;
            }

            // Non-blank but unrecognized type names throw rather than being skipped.
            throw new NotSupportedException($"Curve type '{request.CurveType}' is not supported for JSON import.");
        }

        private static Vector2Request? ToVector2Request(Vector2 point)
        {
            // A null point is written as a null property.
            if (point == null)
            {
                return null;
            }

            return new Vector2Request
            {
                X = point.X,
                Y = point.Y,
            };
        }

        private static Vector2 FromVector2Request(Vector2Request? point)
        {
            if (point == null)
            {
                return null;
            }

            return new Vector2(point.X, point.Y);
        }

        #endregion

        /// <summary>
        /// Graph vertex: Point is the merged position, and OutgoingHalfEdges holds half-edge ids
        /// that are sorted by angle before tracing.
        /// </summary>
        private sealed class VertexNode
        {
            public int Id { get; set; }

            public Vector2 Point { get; set; }

            public List<int> OutgoingHalfEdges { get; } = new();
        }

        /// <summary>
        /// Directed edge of the graph. Origin and Target are vertex indices and Twin is the
        /// opposite half-edge. Visited marks use by a traced face, and Next and Prev stay -1 until
        /// TraceFace links them.
        /// </summary>
        private sealed class HalfEdgeNode
        {
            public int Id { get; set; }

            public int Origin { get; set; }

            public int Target { get; set; }

            public int Twin { get; set; }

            public bool Visited { get; set; }

            public Curve2d Curve { get; set; }

            public int Next { get; set; } = -1;

            public int Prev { get; set; } = -1;
        }

        /// <summary>
        /// A traced loop with its counterclockwise curves, sampled polygon and positive area.
        /// ParentIndex and ChildrenIndices index into the list passed to BuildContainmentTree.
        /// </summary>
        private sealed class LoopNode
        {
            public double Area { get; set; }

            public List<Curve2d> Curves { get; set; } = new();

            public List<Vector2> Polygon { get; set; } = new();

            public int ParentIndex { get; set; } = -1;

            public List<int> ChildrenIndices { get; } = new();
        }
    }
}
