/*
 * Builds a boundary representation (Brep) from a Solid3d, using its topological face model when
 * one exists or can be created and otherwise its triangle mesh data. In the topological path each
 * surface becomes a face whose profile loops become chains of edges; vertices and edges are looked
 * up in the Brep being built, so faces that meet reuse the same objects. In the mesh path each
 * triangle group, or the whole mesh when there are no groups, becomes one planar face bounded by
 * the edges used by exactly one triangle, chained into a loop. Both paths then rebuild the
 * edge-to-face and vertex-to-edge links and set IsSolid and IsClosed from whether every edge
 * borders exactly two faces.
 */
using System;
using System.Collections.Generic;

namespace AlbeDor.MathLib.Brep
{
    /// <summary>
    /// Solid3d到Brep转换器
    /// </summary>
    public static class Solid3dToBrepConverter
    {
        /// <summary>
        /// 将Solid3d转换为Brep
        /// </summary>
        /// <param name="solid">输入的Solid3d对象</param>
        /// <param name="tolerance">转换容差</param>
        /// <returns>转换后的Brep对象</returns>
        public static Brep Convert(Solid3d solid, double tolerance = 1e-8)
        {
            if (solid == null)
                return null;
                
            // 优先使用TopoFaceModel，如果没有再使用GeometryData
            var topoModel = solid.TopoFaceModel;
            // A missing topology model is built only when the solid reports Topoable; otherwise,
            // or when the model has no surfaces, conversion falls through to the mesh data in
            // Geometry.
            if (topoModel == null && solid.Topoable)
            {
                // 如果拓扑模型不存在但可以创建，则创建拓扑模型
                topoModel = solid.CreateTopoModel();
            }
            
            // 如果有拓扑模型，使用它进行转换
            if (topoModel != null && topoModel.Surfaces?.Count > 0)
            {
                return ConvertFromTopoFaceModel(topoModel, tolerance);
            }
            else if (solid.Geometry != null)
            {
                // 否则使用几何数据进行转换
                return ConvertFromGeometryData(solid.Geometry, tolerance);
            }
            
            // Reached when there is no topology model with surfaces and no Geometry, so callers of
            // Convert must handle a null Brep.
            return null;
        }
        
        /// <summary>
        /// 从TopoFaceModel转换为Brep
        /// </summary>
        /// <param name="topoModel">拓扑模型</param>
        /// <param name="tolerance">转换容差</param>
        /// <returns>转换后的Brep对象</returns>
        public static Brep ConvertFromTopoFaceModel(TopoFaceModel topoModel, double tolerance = 1e-8)
        {
            if (topoModel == null || topoModel.Surfaces == null || topoModel.Surfaces.Count == 0)
                return null;
                
            Brep brep = new Brep();
            // The tolerance set here is passed down to every face, loop, edge and vertex created
            // below, and is the distance used when merging vertices and matching edge midpoints.
            brep.Tolerance = tolerance;
            
            // 转换每个面
            foreach (var surface in topoModel.Surfaces)
            {
                if (surface != null)
                {
                    BrepFace brepFace = ConvertSurface3dToBrepFace(surface, brep, tolerance);
                    // ConvertSurface3dToBrepFace returns null for a surface with no profiles, so
                    // such surfaces add no face.
                    if (brepFace != null)
                    {
                        brep.AddFace(brepFace);
                    }
                }
            }
            
            // 更新Brep拓扑关系
            UpdateBrepTopology(brep);
            
            // 更新Brep状态
            brep.IsSolid = IsSolidBrep(brep);
            // IsSolidBrep reads edge.Faces, which UpdateBrepTopology fills, so both flags must be
            // set after the topology update; IsClosed gets the same value as IsSolid.
            brep.IsClosed = IsClosedBrep(brep);
            
            return brep;
        }
        
        /// <summary>
        /// 将Surface3d转换为BrepFace
        /// </summary>
        private static BrepFace ConvertSurface3dToBrepFace(Surface3d surface, Brep brep, double tolerance)
        {
            // A null surface and a surface without profiles both give null, which the caller
            // skips.
            if (surface?.Profiles == null || surface.Profiles.Count == 0)
                return null;
                
            BrepFace brepFace = new BrepFace();
            brepFace.Tolerance = tolerance;
            
            // 根据面的类型设置基础面类型
            brepFace.FaceType = DetermineFaceType(surface);
            
            // 转换每个Profile3为BrepLoop
            foreach (var profile in surface.Profiles)
            {
                // Null profiles are skipped; each profile can add an outer loop and any number of
                // inner loops to the same face.
                if (profile != null)
                {
                    // 外环
                    if (profile.OuterLoop?.Count > 0)
                    {
                        // Edges and vertices of this loop are looked up in the whole Brep, so a
                        // boundary shared with an already converted face reuses that face's edge
                        // objects.
                        BrepLoop outerLoop = ConvertProfileLoopToBrepLoop(profile.OuterLoop, brep, tolerance);
                        if (outerLoop != null)
                        {
                            // The loop type is set on the loop itself and the isOuter flag is also
                            // given to the face, so both must agree.
                            outerLoop.LoopType = BrepLoopType.Outer;
                            brepFace.AddLoop(outerLoop, isOuter: true);
                        }
                    }
                    
                    // 内环
                    if (profile.InnerLoops?.Count > 0)
                    {
                        foreach (var innerLoopCurves in profile.InnerLoops)
                        {
                            // Null or empty inner loops are skipped rather than added as empty
                            // loops.
                            if (innerLoopCurves?.Count > 0)
                            {
                                BrepLoop innerLoop = ConvertProfileLoopToBrepLoop(innerLoopCurves, brep, tolerance);
                                if (innerLoop != null)
                                {
                                    innerLoop.LoopType = BrepLoopType.Inner;
                                    brepFace.AddLoop(innerLoop, isOuter: false);
                                }
                            }
                        }
                    }
                }
            }
            
            // 更新面的边和顶点缓存
            brepFace.UpdateEdges();
            // Run once after every loop is attached, so the face's edge and vertex caches cover
            // all of them; UpdateBrepTopology refreshes them again for the whole Brep.
            brepFace.UpdateVertices();
            
            return brepFace;
        }
        
        /// <summary>
        /// 将Profile3的环（曲线列表）转换为BrepLoop
        /// </summary>
        private static BrepLoop ConvertProfileLoopToBrepLoop(List<Curve3d> curves, Brep brep, double tolerance)
        {
            if (curves == null || curves.Count == 0)
                return null;
                
            BrepLoop brepLoop = new BrepLoop();
            // Returns null for an empty curve list; otherwise the loop is always registered in
            // brep, even if every curve in it is null.
            brepLoop.Tolerance = tolerance;
            
            // 提取或创建环上的所有顶点
            List<BrepVertex> loopVertices = ExtractVerticesFromCurves(curves, brep, tolerance);
            
            // 为每个曲线创建边并连接到相应的顶点
            for (int i = 0; i < curves.Count; i++)
            {
                Curve3d curve = curves[i];
                if (curve != null)
                {
                    BrepVertex startVertex = loopVertices[i];
                    // The end of curve i is taken as the start vertex of the next curve, and the
                    // modulo wraps the last curve back to the first vertex: with four curves,
                    // curve 3 runs from vertex 3 to vertex 0, closing the loop.
                    BrepVertex endVertex = loopVertices[(i + 1) % loopVertices.Count];
                    
                    // 创建边
                    BrepEdge brepEdge = FindExistingEdge(brep, startVertex, endVertex, curve, tolerance);
                    // A reused edge is only added to this loop, not to brep again; it is this
                    // sharing that later lets UpdateBrepTopology give one edge the two faces on
                    // either side of it.
                    if (brepEdge == null)
                    {
                        // New edges store a Clone of the curve, are typed from the curve and are
                        // registered in brep.Edges so later loops can find them.
                        brepEdge = new BrepEdge(startVertex, endVertex, curve.Clone());
                        brepEdge.Tolerance = tolerance;
                        
                        // 确定边的类型
                        brepEdge.EdgeType = DetermineEdgeType(curve);
                        
                        // 添加边到Brep
                        brep.AddEdge(brepEdge);
                    }
                    
                    // 添加边到环
                    brepLoop.AddEdge(brepEdge);
                }
            }
            
            // 添加环到Brep
            brep.AddLoop(brepLoop);
            
            return brepLoop;
        }
        
        /// <summary>
        /// 在Brep中查找连接相同两个顶点的同类型边
        /// Two curves can join the same two vertices, such as the halves of a circle, so the
        /// middle sample of the curves must match too where both curves give one.
        /// </summary>
        private static BrepEdge FindExistingEdge(Brep brep, BrepVertex startVertex, BrepVertex endVertex, Curve3d curve, double tolerance)
        {
            // An edge only matches if its type, computed the same way as for new edges, equals
            // that of the candidate curve.
            BrepEdgeType edgeType = DetermineEdgeType(curve);
            // GetPoints(2) is expected to give three points, of which index 1 is the middle sample
            // compared below.
            var middle = curve.GetPoints(2);
            foreach (var edge in brep.Edges)
            {
                // Vertices may match in either order, so an edge traversed backwards by a
                // neighbouring face is still found.
                if (edge.EdgeType == edgeType &&
                    ((edge.StartVertex == startVertex && edge.EndVertex == endVertex) ||
                     (edge.StartVertex == endVertex && edge.EndVertex == startVertex)))
                {
                    var other = edge.Curve?.GetPoints(2);
                    // When either curve does not give exactly three points, type and end vertices
                    // alone decide the match; the first matching edge in brep.Edges order is
                    // returned, after a linear search.
                    if (middle?.Count != 3 || other?.Count != 3 || AlbeDor.MathLib.GeoUtil.Vec3EQ(middle[1], other[1], tolerance))
                        return edge;
                }
            }
            return null;
        }
        
        /// <summary>
        /// 从曲线列表中提取顶点
        /// </summary>
        private static List<BrepVertex> ExtractVerticesFromCurves(List<Curve3d> curves, Brep brep, double tolerance)
        {
            // Only start points are collected because each curve's end is taken from the next
            // curve's start, so the list has one vertex per curve that has a start point.
            List<BrepVertex> vertices = new List<BrepVertex>();
            
            // 首先获取起点
            foreach (Curve3d curve in curves)
            {
                if (curve != null)
                {
                    Vector3 startPoint = curve.GetStartPoint();
                    if (startPoint != null)
                    {
                        // 检查是否已存在相近的顶点
                        BrepVertex existingVertex = FindExistingVertex(brep.Vertices, startPoint, tolerance);
                        if (existingVertex != null)
                        {
                            vertices.Add(existingVertex);
                        }
                        else
                        {
                            // 创建新顶点
                            BrepVertex newVertex = new BrepVertex(startPoint.Clone());
                            // New vertices hold a Clone of the start point and are added to brep
                            // at once, so later curves and loops can merge with them.
                            newVertex.Tolerance = tolerance;
                            brep.AddVertex(newVertex);
                            vertices.Add(newVertex);
                        }
                    }
                }
            }
            
            return vertices;
        }
        
        /// <summary>
        /// 在顶点列表中查找相近的顶点
        /// </summary>
        private static BrepVertex FindExistingVertex(List<BrepVertex> vertices, Vector3 point, double tolerance)
        {
            // Linear search returning the first vertex within tolerance in list order; null when
            // none is close enough.
            foreach (var vertex in vertices)
            {
                if (AlbeDor.MathLib.GeoUtil.Vec3EQ(vertex.Point, point, tolerance))
                {
                    return vertex;
                }
            }
            return null;
        }
        
        /// <summary>
        /// 从GeometryData转换为Brep
        /// </summary>
        /// <param name="geometryData">几何数据</param>
        /// <param name="tolerance">转换容差</param>
        /// <returns>转换后的Brep对象</returns>
        public static Brep ConvertFromGeometryData(GeometryData geometryData, double tolerance = 1e-8)
        {
            // Both the vertex and index arrays are required; without either there is no mesh to
            // convert and null is returned.
            if (geometryData?.Verteics == null || geometryData.Indics == null)
                return null;
                
            Brep brep = new Brep();
            brep.Tolerance = tolerance;
            
            // 获取几何数据
            double[] vertices = geometryData.Verteics;
            // Verteics is read as x, y, z triples, so vertex k occupies entries 3k to 3k+2, and
            // Indics as triangles of three vertex indices each.
            int[] indices = geometryData.Indics;
            // 转换每个组为BrepFace
            if (geometryData.Groups != null && geometryData.Groups.Length > 0)
            {
                // Each group becomes its own face; groups that yield no face are skipped.
                foreach (GeometryGroup group in geometryData.Groups)
                {
                    BrepFace brepFace = ConvertGeometryGroupToBrepFace(geometryData, group, brep, tolerance);
                    if (brepFace != null)
                    {
                        brep.AddFace(brepFace);
                    }
                }
            }
            else
            {
                // 如果没有分组信息，将全部几何体作为一个面
                BrepFace brepFace = ConvertTriangleMeshToBrepFace(vertices, indices, brep, tolerance);
                if (brepFace != null)
                {
                    brep.AddFace(brepFace);
                }
            }
            
            // 更新Brep拓扑关系
            UpdateBrepTopology(brep);
            
            // 更新Brep状态
            brep.IsSolid = IsSolidBrep(brep);
            // As in the topological path, IsClosed simply repeats the IsSolid result computed from
            // the edge-to-face links.
            brep.IsClosed = IsClosedBrep(brep);
            
            return brep;
        }
        
        /// <summary>
        /// 将GeometryGroup转换为BrepFace
        /// </summary>
        private static BrepFace ConvertGeometryGroupToBrepFace(GeometryData geometryData, GeometryGroup group, Brep brep, double tolerance)
        {
            if (group == null || geometryData?.Verteics == null || geometryData?.Indics == null)
                return null;

            double[] vertices = geometryData.Verteics;
            int[] indices = geometryData.Indics;
            // 提取组内的顶点和三角形索引
            List<Vector3> groupVertices = new List<Vector3>();
            List<int> groupIndices = new List<int>();
            // Maps global vertex indices to indices into groupVertices; for group indices
            // 10,11,12,12,11,13 it gives four vertices and local indices 0,1,2,2,1,3.
            Dictionary<int, int> localIndexMap = new Dictionary<int, int>();

            // Walks the group's index range three at a time, stopping at whichever comes first,
            // the group end or the end of Indics.
            for (int i = group.Start; i < group.Start + group.Count && i < indices.Length; i += 3)
            {
                // A trailing partial triangle with fewer than three indices left in the array is
                // dropped.
                if (i + 2 < indices.Length)
                {
                    // 获取三角形的三个顶点索引
                    int idx0 = indices[i];
                    int idx1 = indices[i + 1];
                    int idx2 = indices[i + 2];
                    
                    // 检查索引是否在有效范围内
                    if (idx0 * 3 + 2 < vertices.Length && idx1 * 3 + 2 < vertices.Length && idx2 * 3 + 2 < vertices.Length)
                    {
                        foreach (int idx in new[] { idx0, idx1, idx2 })
                        {
                            // 重新索引三角形
                            if (!localIndexMap.TryGetValue(idx, out int localIndex))
                            {
                                localIndex = groupVertices.Count;
                                groupVertices.Add(new Vector3(vertices[idx * 3], vertices[idx * 3 + 1], vertices[idx * 3 + 2]));
                                localIndexMap[idx] = localIndex;
                            }
                            groupIndices.Add(localIndex);
                        }
                    }
                }
            }

            return ConvertTriangleMeshToBrepFace(groupVertices, groupIndices, brep, tolerance);
        }
        
        /// <summary>
        /// 将三角形网格转换为BrepFace
        /// </summary>
        private static BrepFace ConvertTriangleMeshToBrepFace(double[] vertices, int[] indices, Brep brep, double tolerance)
        {
            // This overload chains the boundary edges into a connected sequence before adding them
            // to the loop.
            if (vertices == null || indices == null)
                return null;
                
            BrepFace brepFace = new BrepFace();
            brepFace.Tolerance = tolerance;
            // Every mesh face is typed Plane without looking at the triangles' geometry.
            brepFace.FaceType = BrepFaceType.Plane; // 默认为平面
            
            // 简化处理：创建一个外环包含所有边界边
            List<BrepEdge> boundaryEdges = ExtractBoundaryEdges(vertices, indices, brep, tolerance);
            if (boundaryEdges.Count > 0)
            {
                BrepLoop outerLoop = new BrepLoop();
                outerLoop.Tolerance = tolerance;
                outerLoop.LoopType = BrepLoopType.Outer;
                
                // OrderEdgesToFormLoop may reverse edges in place and returns only the chain
                // reached from the first edge.
                foreach (var edge in OrderEdgesToFormLoop(boundaryEdges))
                {
                    outerLoop.AddEdge(edge);
                }
                
                brep.AddLoop(outerLoop);
                // The loop is registered in brep and attached to the face; a mesh with no boundary
                // edges gives a face without loops.
                brepFace.AddLoop(outerLoop, isOuter: true);
            }
            
            // 更新面的边和顶点缓存
            brepFace.UpdateEdges();
            brepFace.UpdateVertices();
            
            return brepFace;
        }

        /// <summary>
        /// 将三角形网格转换为BrepFace（使用List参数的重载版本）
        /// </summary>
        private static BrepFace ConvertTriangleMeshToBrepFace(List<Vector3> vertices, List<int> indices, Brep brep, double tolerance)
        {
            // Null or empty vertex or index lists give null instead of an empty face.
            if (vertices == null || indices == null || vertices.Count == 0 || indices.Count == 0)
                return null;

            // 提取边界边缘
            List<BrepEdge> edges = new List<BrepEdge>();
            // Keys are index pairs with the smaller index first, so the two triangles sharing an
            // edge count it twice.
            Dictionary<(int, int), int> edgeCount = new Dictionary<(int, int), int>();
            
            // 统计每条边的使用次数
            for (int i = 0; i < indices.Count; i += 3)
            {
                // A trailing partial triangle is ignored.
                if (i + 2 < indices.Count)
                {
                    int idx0 = indices[i];
                    int idx1 = indices[i + 1];
                    int idx2 = indices[i + 2];
                    
                    // 添加三条边到计数中
                    AddEdgeToCount(edgeCount, idx0, idx1);
                    AddEdgeToCount(edgeCount, idx1, idx2);
                    AddEdgeToCount(edgeCount, idx2, idx0);
                }
            }
            
            // 找出边界边缘（只被一个三角形使用的边）
            foreach (var edgeEntry in edgeCount)
            {
                // An edge used by exactly one triangle is on the boundary: for triangles (0,1,2)
                // and (2,1,3), key (1,2) counts 2 and is interior, leaving four boundary edges.
                if (edgeEntry.Value == 1)
                {
                    var (idx0, idx1) = edgeEntry.Key;
                    
                    // Boundary edges that refer past the vertex list are skipped.
                    if (idx0 < vertices.Count && idx1 < vertices.Count)
                    {
                        Vector3 v0 = vertices[idx0];
                        Vector3 v1 = vertices[idx1];
                        
                        // 创建顶点
                        BrepVertex vertex0 = FindOrCreateVertex(brep, v0, tolerance);
                        // Endpoints are merged by position within tolerance with any vertex
                        // already in brep, including vertices of faces built earlier.
                        BrepVertex vertex1 = FindOrCreateVertex(brep, v1, tolerance);
                        
                        // 创建边
                        Line3d line = new Line3d(vertex0.Point, vertex1.Point);
                        // The edge runs from the smaller to the larger index of its key, not along
                        // the triangle's winding, which is why the ordering step may have to
                        // reverse edges.
                        BrepEdge edge = new BrepEdge(vertex0, vertex1, line);
                        edge.Tolerance = tolerance;
                        edge.EdgeType = BrepEdgeType.Line;
                        
                        // Each boundary edge is always a new object; unlike the profile path, no
                        // existing edge is looked up.
                        brep.AddEdge(edge);
                        edges.Add(edge);
                    }
                }
            }
            
            // 创建面
            BrepFace brepFace = new BrepFace();
            brepFace.Tolerance = tolerance;
            brepFace.FaceType = BrepFaceType.Plane; // 默认为平面
            
            // 创建外环包含所有边界边
            if (edges.Count > 0)
            {
                BrepLoop outerLoop = new BrepLoop();
                outerLoop.Tolerance = tolerance;
                outerLoop.LoopType = BrepLoopType.Outer;
                
                // 按照连接顺序排列边（简化处理）
                List<BrepEdge> orderedEdges = OrderEdgesToFormLoop(edges);
                foreach (var edge in orderedEdges)
                {
                    outerLoop.AddEdge(edge);
                }
                
                brep.AddLoop(outerLoop);
                brepFace.AddLoop(outerLoop, isOuter: true);
            }
            
            // 更新面的边和顶点缓存
            brepFace.UpdateEdges();
            brepFace.UpdateVertices();
            
            return brepFace;
        }
        
        /// <summary>
        /// 提取边界边
        /// </summary>
        private static List<BrepEdge> ExtractBoundaryEdges(double[] vertices, int[] indices, Brep brep, double tolerance)
        {
            // Same boundary-edge detection as the List overload, but coordinates are read straight
            // from the flat triple array.
            List<BrepEdge> edges = new List<BrepEdge>();
            
            // 统计每条边的使用次数
            Dictionary<(int, int), int> edgeCount = new Dictionary<(int, int), int>();
            
            // 遍历所有三角形
            for (int i = 0; i < indices.Length; i += 3)
            {
                if (i + 2 < indices.Length)
                {
                    // 获取三角形的三个顶点索引
                    int idx0 = indices[i];
                    int idx1 = indices[i + 1];
                    int idx2 = indices[i + 2];
                    
                    // 添加三条边到计数中
                    AddEdgeToCount(edgeCount, idx0, idx1);
                    AddEdgeToCount(edgeCount, idx1, idx2);
                    AddEdgeToCount(edgeCount, idx2, idx0);
                }
            }
            
            // 创建边界边（只被一个三角形使用的边）
            foreach (var edgeEntry in edgeCount)
            {
                if (edgeEntry.Value == 1)
                {
                    var (idx0, idx1) = edgeEntry.Key;
                    
                    // 获取顶点坐标
                    if (idx0 * 3 + 2 < vertices.Length && idx1 * 3 + 2 < vertices.Length)
                    {
                        Vector3 v0 = new Vector3(vertices[idx0 * 3], vertices[idx0 * 3 + 1], vertices[idx0 * 3 + 2]);
                        Vector3 v1 = new Vector3(vertices[idx1 * 3], vertices[idx1 * 3 + 1], vertices[idx1 * 3 + 2]);
                        
                        // 创建顶点
                        BrepVertex vertex0 = FindOrCreateVertex(brep, v0, tolerance);
                        BrepVertex vertex1 = FindOrCreateVertex(brep, v1, tolerance);
                        
                        // 创建边
                        Line3d line = new Line3d(vertex0.Point, vertex1.Point);
                        BrepEdge edge = new BrepEdge(vertex0, vertex1, line);
                        edge.Tolerance = tolerance;
                        edge.EdgeType = BrepEdgeType.Line;
                        
                        brep.AddEdge(edge);
                        edges.Add(edge);
                    }
                }
            }
            
            return edges;
        }
        
        /// <summary>
        /// 添加边到计数字典
        /// </summary>
        private static void AddEdgeToCount(Dictionary<(int, int), int> edgeCount, int idx0, int idx1)
        {
            // 创建无序边（较小索引在前）
            var edge = idx0 < idx1 ? (idx0, idx1) : (idx1, idx0);
            
            // Builds an unordered key so both directions count as one edge: (5,2) and (2,5) both
            // become (2,5).
            if (edgeCount.ContainsKey(edge))
                edgeCount[edge]++;
            else
                edgeCount[edge] = 1;
        }
        
        /// <summary>
        /// 查找或创建顶点
        /// </summary>
        private static BrepVertex FindOrCreateVertex(Brep brep, Vector3 point, double tolerance)
        {
            // 检查是否已存在相近的顶点
            BrepVertex existingVertex = FindExistingVertex(brep.Vertices, point, tolerance);
            // Reusing a vertex within tolerance is what lets edges from different triangles and
            // faces meet at the same vertex object.
            if (existingVertex != null)
                return existingVertex;
                
            // 创建新顶点
            BrepVertex newVertex = new BrepVertex(point.Clone());
            newVertex.Tolerance = tolerance;
            brep.AddVertex(newVertex);
            return newVertex;
        }
        
        /// <summary>
        /// 按照连接顺序排列边以形成环
        /// </summary>
        private static List<BrepEdge> OrderEdgesToFormLoop(List<BrepEdge> edges)
        {
            // Null or empty input is returned unchanged.
            if (edges == null || edges.Count == 0)
                return edges;
                
            List<BrepEdge> orderedEdges = new List<BrepEdge>();
            List<BrepEdge> remainingEdges = new List<BrepEdge>(edges);
            
            // 从第一条边开始
            orderedEdges.Add(remainingEdges[0]);
            remainingEdges.RemoveAt(0);
            
            // 逐步连接边
            while (remainingEdges.Count > 0)
            {
                // 获取当前边的终点
                BrepVertex currentEndVertex = orderedEdges[orderedEdges.Count - 1].EndVertex;
                bool foundConnectedEdge = false;
                
                // 查找连接到当前终点的边
                for (int i = 0; i < remainingEdges.Count; i++)
                {
                    BrepEdge edge = remainingEdges[i];
                    
                    // 检查边的起点是否与当前终点相同
                    if (edge.StartVertex == currentEndVertex)
                    {
                        orderedEdges.Add(edge);
                        remainingEdges.RemoveAt(i);
                        foundConnectedEdge = true;
                        break;
                    }
                    // 检查边的终点是否与当前终点相同（需要反转边）
                    else if (edge.EndVertex == currentEndVertex)
                    {
                        // Reverse is called on the edge object already stored in brep.Edges, so
                        // its direction changes there too. Example: A(1→2), B(3→2), C(3→1) gives
                        // A, then B reversed to 2→3, then C.
                        edge.Reverse();
                        orderedEdges.Add(edge);
                        remainingEdges.RemoveAt(i);
                        foundConnectedEdge = true;
                        break;
                    }
                }
                
                // 如果没找到连接的边，则退出循环（可能存在多个不连通的区域）
                if (!foundConnectedEdge)
                    break;
            }
            
            // Edges not reached before the first gap are left out of the result and so out of the
            // loop, though they stay in brep.Edges; the search is quadratic in the edge count.
            return orderedEdges;
        }
        
    /// <summary>
    /// 更新Brep的拓扑关系（包括面的边和顶点缓存）
    /// </summary>
    private static void UpdateBrepTopology(Brep brep)
    {
        // A null Brep is ignored.
        if (brep == null)
            return;

        // 更新所有面的边和顶点缓存
        foreach (var face in brep.Faces)
        {
            // Face caches are refreshed first because the edge-to-face pass below reads
            // face.Edges.
            face.UpdateEdges();
            face.UpdateVertices();
        }

        // 更新边和顶点的面引用
        foreach (var edge in brep.Edges)
        {
            // Links are cleared and rebuilt from scratch, so running the update again does not add
            // duplicates.
            edge.Faces.Clear();
            foreach (var face in brep.Faces)
            {
                // An edge gets one entry per face whose edge cache contains it; this pass costs
                // edges times faces.
                if (face.Edges.Contains(edge))
                    edge.Faces.Add(face);
            }
        }

        foreach (var vertex in brep.Vertices)
        {
            // Vertex-to-edge links are rebuilt from each edge's start and end vertex, costing
            // vertices times edges.
            vertex.Edges.Clear();
            foreach (var edge in brep.Edges)
            {
                if (edge.StartVertex == vertex || edge.EndVertex == vertex)
                    vertex.Edges.Add(edge);
            }
        }
    }
        
        /// <summary>
        /// 判断Brep是否为实体
        /// </summary>
        private static bool IsSolidBrep(Brep brep)
        {
            // A Brep without faces is never solid.
            if (brep?.Faces == null || brep.Faces.Count == 0)
                return false;
                
            // 检查所有边是否都被两个面共享
            foreach (var edge in brep.Edges)
            {
                // Any edge bordering fewer or more than two faces makes the Brep not solid; with
                // faces but no edges the loop finds nothing and the result is true.
                if (edge.Faces.Count != 2)
                    return false;
            }
            
            return true;
        }
        
        /// <summary>
        /// 判断Brep是否为闭合体
        /// </summary>
        private static bool IsClosedBrep(Brep brep)
        {
            // 简化处理：与实体判断相同
            return IsSolidBrep(brep);
        }
        
        /// <summary>
        /// 根据曲线类型确定边类型
        /// </summary>
        private static BrepEdgeType DetermineEdgeType(Curve3d curve)
        {
            // A null curve gives a null type and falls to Other, as do HermiteSpline3d,
            // PointLine3d, XLine3d and None.
            return curve?.Type switch
            {
                Curve3dType.Line3d => BrepEdgeType.Line,
                Curve3dType.Arc3d => BrepEdgeType.Arc,
                Curve3dType.Circle3d => BrepEdgeType.Circle,
                Curve3dType.Ellipse3d => BrepEdgeType.Ellipse,
                Curve3dType.EllipseArc3d => BrepEdgeType.EllipseArc,
                Curve3dType.NurbSpline3d => BrepEdgeType.Nurbs,
                Curve3dType.Polyline3d => BrepEdgeType.Polyline,
                Curve3dType.CylindricalHelix3d => BrepEdgeType.Helix,
                _ => BrepEdgeType.Other
            };
        }
        
        /// <summary>
        /// 根据面类型确定Brep面类型
        /// </summary>
        private static BrepFaceType DetermineFaceType(Surface3d surface)
        {
            // 使用类型判断
            return surface switch
            {
                PlanarSurface3d => BrepFaceType.Plane,
                CylindricalSurface3d => BrepFaceType.Cylinder,
                ConicalSurface3d => BrepFaceType.Cone,
                EllipsoidSurface3d => BrepFaceType.Sphere,
                RevolvedSurface3d => BrepFaceType.Revolved,
                _ => BrepFaceType.Other,
            };
        }
        
    }
}
