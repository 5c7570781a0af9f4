using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Brep
{
    /// <summary>
    /// BrepBuilder — 构建 B-rep：长方体、平面轮廓拉伸体，以及两个 B-rep 的合并。
    /// 面为平面，边为直线，相邻面共用边与顶点；面的外环按外法向逆时针。
    /// </summary>
    public static class BrepBuilder
    {
        /// <summary>
        /// 长方体（6 个平面面、12 条边、8 个顶点）
        /// </summary>
        public static Brep CreateBox(Box3 box)
        {
            var brep = new Brep { IsSolid = true, IsClosed = true };
            Vector3 a = box.Min, b = box.Max;
            var v = new[]
            {
                new Vector3(a.X, a.Y, a.Z), new Vector3(b.X, a.Y, a.Z), new Vector3(b.X, b.Y, a.Z), new Vector3(a.X, b.Y, a.Z),
                new Vector3(a.X, a.Y, b.Z), new Vector3(b.X, a.Y, b.Z), new Vector3(b.X, b.Y, b.Z), new Vector3(a.X, b.Y, b.Z),
            }.Select(p => new BrepVertex(p)).ToList();
            foreach (var vertex in v) brep.AddVertex(vertex);

            var edges = new Dictionary<(BrepVertex, BrepVertex), BrepEdge>();
            int[][] faces =
            {
                new[] { 0, 3, 2, 1 }, // bottom (-Z)
                new[] { 4, 5, 6, 7 }, // top (+Z)
                new[] { 0, 1, 5, 4 }, // front (-Y)
                new[] { 2, 3, 7, 6 }, // back (+Y)
                new[] { 1, 2, 6, 5 }, // right (+X)
                new[] { 3, 0, 4, 7 }, // left (-X)
            };
            foreach (var f in faces)
            {
                AddPlanarFace(brep, f.Select(i => v[i]).ToList(), edges);
            }
            return brep;
        }

        /// <summary>
        /// 平面轮廓沿方向拉伸 distance 得到的实体：底面、顶面和每条轮廓边一个侧面。
        /// </summary>
        public static Brep CreateExtruded(List<Vector3> profile, Vector3 direction, double distance)
        {
            var brep = new Brep { IsSolid = true, IsClosed = true };
            var ring = new List<Vector3>(profile);
            if (ring.Count > 1 && ring[0].Equals(ring[ring.Count - 1])) ring.RemoveAt(ring.Count - 1);
            if (ring.Count < 3) return brep;

            var offset = direction.Clone().Normalize().MulScalar(distance);
            // The bottom face must look against the extrusion, so the ring runs clockwise seen from
            // the extrusion side.
            var normal = NewellNormal(ring);
            if (normal.Dot(offset) > 0) ring.Reverse();

            var bottom = ring.Select(p => new BrepVertex(p)).ToList();
            var top = ring.Select(p => new BrepVertex(p.Clone().Add(offset))).ToList();
            foreach (var vertex in bottom.Concat(top)) brep.AddVertex(vertex);

            var edges = new Dictionary<(BrepVertex, BrepVertex), BrepEdge>();
            AddPlanarFace(brep, bottom, edges);
            var topRing = new List<BrepVertex>(top);
            topRing.Reverse();
            AddPlanarFace(brep, topRing, edges);
            int n = ring.Count;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                AddPlanarFace(brep, new List<BrepVertex> { bottom[j], bottom[i], top[i], top[j] }, edges);
            }
            return brep;
        }

        /// <summary>
        /// 合并：结果含两者的全部面；位置在 tolerance 内重合的顶点合为一个。缺一时为另一个的副本。
        /// </summary>
        public static Brep Merge(Brep brep1, Brep brep2, double tolerance = 1e-8)
        {
            var result = new Brep { Tolerance = Math.Max(brep1?.Tolerance ?? tolerance, brep2?.Tolerance ?? tolerance) };
            var vertexMap = new Dictionary<BrepVertex, BrepVertex>();
            var edges = new Dictionary<(BrepVertex, BrepVertex), BrepEdge>();
            foreach (var source in new[] { brep1, brep2 })
            {
                if (source == null) continue;
                foreach (var face in source.Faces)
                {
                    var loops = new List<BrepLoop>();
                    if (face.OuterLoop != null) loops.Add(face.OuterLoop);
                    loops.AddRange(face.InnerLoops.Where(l => l != null && l != face.OuterLoop));
                    BrepLoop outer = null;
                    var inner = new List<BrepLoop>();
                    foreach (var loop in loops)
                    {
                        var newLoop = new BrepLoop { LoopType = loop.LoopType };
                        foreach (var edge in loop.Edges)
                        {
                            var start = MapVertex(result, edge.StartVertex, vertexMap, tolerance);
                            var end = MapVertex(result, edge.EndVertex, vertexMap, tolerance);
                            newLoop.AddEdge(GetEdge(result, start, end, edges, edge.Curve?.Clone()));
                        }
                        result.AddLoop(newLoop);
                        if (outer == null) outer = newLoop; else inner.Add(newLoop);
                    }
                    result.AddFace(face.Surface, outer, inner);
                }
            }
            result.IsSolid = (brep1?.IsSolid ?? true) && (brep2?.IsSolid ?? true);
            return result;
        }

        private static BrepVertex MapVertex(Brep result, BrepVertex vertex, Dictionary<BrepVertex, BrepVertex> map, double tolerance)
        {
            if (map.TryGetValue(vertex, out var mapped)) return mapped;
            mapped = result.Vertices.FirstOrDefault(v => v.Point.DistanceTo(vertex.Point) <= tolerance);
            if (mapped == null)
            {
                mapped = vertex.Clone();
                result.AddVertex(mapped);
            }
            map[vertex] = mapped;
            return mapped;
        }

        private static BrepEdge GetEdge(Brep brep, BrepVertex start, BrepVertex end, Dictionary<(BrepVertex, BrepVertex), BrepEdge> edges, Curve3d curve = null)
        {
            if (edges.TryGetValue((start, end), out var edge) || edges.TryGetValue((end, start), out edge)) return edge;
            edge = brep.AddEdge(start, end, curve ?? new Line3d(start.Point.Clone(), end.Point.Clone()));
            edge.EdgeType = BrepEdgeType.Line;
            edges[(start, end)] = edge;
            return edge;
        }

        private static void AddPlanarFace(Brep brep, List<BrepVertex> ring, Dictionary<(BrepVertex, BrepVertex), BrepEdge> edges)
        {
            var loop = new BrepLoop { LoopType = BrepLoopType.Outer };
            var curves = new List<Curve3d>();
            for (int i = 0; i < ring.Count; i++)
            {
                var s = ring[i];
                var e = ring[(i + 1) % ring.Count];
                loop.AddEdge(GetEdge(brep, s, e, edges));
                curves.Add(new Line3d(s.Point.Clone(), e.Point.Clone()));
            }
            brep.AddLoop(loop);
            var normal = NewellNormal(ring.Select(r => r.Point).ToList());
            var plane = new Plane().SetFromNormalAndCoplanarPoint(normal, ring[0].Point);
            var face = brep.AddFace(new PlanarSurface3d(plane, curves), loop);
            face.FaceType = BrepFaceType.Plane;
        }

        /// <summary>
        /// Unit normal of a polygon (Newell's method), by the right hand along the points.
        /// </summary>
        internal static Vector3 NewellNormal(IList<Vector3> points)
        {
            var n = new Vector3();
            for (int i = 0; i < points.Count; i++)
            {
                var c = points[i];
                var d = points[(i + 1) % points.Count];
                n.X += (c.Y - d.Y) * (c.Z + d.Z);
                n.Y += (c.Z - d.Z) * (c.X + d.X);
                n.Z += (c.X - d.X) * (c.Y + d.Y);
            }
            return n.Normalize();
        }
    }

    /// <summary>
    /// BrepMesh — B-rep 网格化结果：位置、索引、法线与 UV（每面单独的顶点）。
    /// </summary>
    public class BrepMesh
    {
        public double[] Position { get; set; }
        public int[] Indices { get; set; }
        public double[] Normals { get; set; }
        public double[] Uvs { get; set; }

        /// <summary>
        /// 每个面按其环（外环与内环）三角化；曲线边按 density 分段。面不可三角化时写入 errorLog 并跳过。
        /// UV 为面平面内的坐标。
        /// </summary>
        public static BrepMesh Create(Brep brep, int density, System.Text.StringBuilder errorLog)
        {
            if (brep == null) return null;
            var positions = new List<double>();
            var normals = new List<double>();
            var uvs = new List<double>();
            var indices = new List<int>();

            foreach (var face in brep.Faces)
            {
                var outer = face.OuterLoop;
                if (outer == null)
                {
                    errorLog?.AppendLine($"face {face.FaceIndex} has no outer loop");
                    continue;
                }
                var outerPoints = LoopPoints(outer, density);
                if (outerPoints.Count < 3)
                {
                    errorLog?.AppendLine($"face {face.FaceIndex} outer loop has fewer than 3 points");
                    continue;
                }
                var innerPoints = face.InnerLoops.Where(l => l != null && l != outer).Select(l => LoopPoints(l, density)).Where(l => l.Count >= 3).ToList();

                var normal = BrepBuilder.NewellNormal(outerPoints);
                if (face.OrientationIsReversed) normal.Negate();
                var xAxis = outerPoints[1].Clone().Sub(outerPoints[0]).ProjectOnPlane(normal).Normalize();
                var yAxis = normal.Clone().Cross(xAxis).Normalize();
                var origin = outerPoints[0];
                Vector2 To2d(Vector3 p)
                {
                    var d = p.Clone().Sub(origin);
                    return new Vector2(d.Dot(xAxis), d.Dot(yAxis));
                }

                var contour = outerPoints.Select(To2d).ToListEx();
                var holes = innerPoints.Select(h => h.Select(To2d).ToListEx()).ToListEx();
                var faces = ShapeUtils.triangulateShape(contour, holes);
                if (faces.Count == 0)
                {
                    errorLog?.AppendLine($"face {face.FaceIndex} could not be triangulated");
                    continue;
                }

                int baseIndex = positions.Count / 3;
                var all3d = outerPoints.Concat(innerPoints.SelectMany(h => h)).ToList();
                var all2d = contour.Concat(holes.SelectMany(h => h)).ToList();
                for (int i = 0; i < all3d.Count; i++)
                {
                    positions.Add(all3d[i].X); positions.Add(all3d[i].Y); positions.Add(all3d[i].Z);
                    normals.Add(normal.X); normals.Add(normal.Y); normals.Add(normal.Z);
                    uvs.Add(all2d[i].X); uvs.Add(all2d[i].Y);
                }
                // Triangles follow the outer loop; a reversed face turns them over.
                bool contourCcw = !ShapeUtils.isClockWise(contour);
                foreach (var tri in faces)
                {
                    bool flip = !contourCcw;
                    indices.Add(baseIndex + tri[0]);
                    indices.Add(baseIndex + (flip ? tri[2] : tri[1]));
                    indices.Add(baseIndex + (flip ? tri[1] : tri[2]));
                }
            }

            return new BrepMesh
            {
                Position = positions.ToArray(),
                Indices = indices.ToArray(),
                Normals = normals.ToArray(),
                Uvs = uvs.ToArray(),
            };
        }

        /// <summary>
        /// The loop's points in order, each edge turned to continue from the previous one, without
        /// repeated corners.
        /// </summary>
        private static List<Vector3> LoopPoints(BrepLoop loop, int density)
        {
            var result = new List<Vector3>();
            foreach (var edge in loop.Edges)
            {
                var pts = edge.Curve?.GetPoints(Math.Max(1, density)) ?? new List<Vector3> { edge.StartVertex.Point, edge.EndVertex.Point };
                pts = pts.Select(p => p.Clone()).ToList();
                if (result.Count > 0)
                {
                    var last = result[result.Count - 1];
                    if (pts[pts.Count - 1].DistanceTo(last) < pts[0].DistanceTo(last)) pts.Reverse();
                }
                else if (loop.Edges.Count > 1)
                {
                    // The first edge is turned so that its end meets the second edge.
                    var next = loop.Edges[1];
                    var nextStart = next.StartVertex?.Point;
                    var nextEnd = next.EndVertex?.Point;
                    var s = pts[0];
                    var e = pts[pts.Count - 1];
                    double dEnd = Math.Min(Dist(e, nextStart), Dist(e, nextEnd));
                    double dStart = Math.Min(Dist(s, nextStart), Dist(s, nextEnd));
                    if (dStart < dEnd) pts.Reverse();
                }
                foreach (var p in pts)
                {
                    if (result.Count == 0 || result[result.Count - 1].DistanceTo(p) > 1e-12) result.Add(p);
                }
            }
            if (result.Count > 1 && result[0].DistanceTo(result[result.Count - 1]) <= 1e-12) result.RemoveAt(result.Count - 1);
            return result;
        }

        private static double Dist(Vector3 a, Vector3 b)
        {
            return b == null ? double.MaxValue : a.DistanceTo(b);
        }
    }
}
