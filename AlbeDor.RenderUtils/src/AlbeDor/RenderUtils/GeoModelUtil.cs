/*
 * Geometry helpers for BufferGeometry meshes: planar UV generation, applying transforms with
 * winding repair, building extruded solids from paired 2D and 3D outlines, splitting triangles by
 * a plane, and tracing plane sections back into shapes. UV work reads vertex positions and
 * normals, builds a local frame from a cross product of the normal against a world axis, and
 * writes a new uv attribute. Extrusion runs from GetStretchGeometryData to
 * GetMappedShapeGeometryData, which triangulates each outline with triangulateShape and lays out
 * caps and walls in CreateMappedGeometryData. Sectioning runs GetSectionMeshShapes, which cuts
 * each world-space triangle with PlaneSplitTriangle and passes the cut segments to FindLoops,
 * which joins them into outlines and nests holes by containment. Several UV methods borrow
 * per-thread scratch vectors from ThreadContext and overwrite them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;
using ThreeJs4Net;
using AlbeDor.Core;
using System.Runtime.CompilerServices;

namespace AlbeDor.RenderUtils
{
    /// <summary>
    /// Extension and static helpers with no state of their own, apart from the per-thread scratch
    /// vectors borrowed from ThreadContext.
    /// </summary>
    public static class GeoModelUtil
    {
        /// <summary>
        /// 设置模型的二维投影坐标
        /// </summary>
        /// <param name="geo"></param>
        public static void SetUV2(this BufferGeometry geo)
        {
            // Two UV values per vertex: the position array stores three doubles per vertex, so a
            // 30-entry array means 10 vertices and a 20-entry UV array.
            double[] arr = new double[geo.attributes.position.array.Count() / 3 * 2];
            // Scratch vectors from the current thread's context are refilled for each vertex
            // instead of allocating new ones; whatever they held before this call is overwritten.
            var pos = ThreadContext.GetCurrThreadContext().Vector3;
            var normal = ThreadContext.GetCurrThreadContext().Vector3Ctx._vector;

            for (int i = 0; i < geo.attributes.position.array.Count() / 3; i++)
            {
                pos.FromBufferAttribute(geo.attributes.position, i);
                // Reads the normal attribute at the same index, so the geometry must carry normals
                // with as many entries as positions.
                normal.FromBufferAttribute(geo.attributes.normal, i);
                // A zero normal has no usable frame, so that vertex gets UV (0, 0).
                if (normal is (0, 0, 0))
                {
                    arr[i * 2 + 0] = 0;
                    arr[i * 2 + 1] = 0;
                    continue;
                }
                Vector3 vUp = new Vector3(0, 0, 1);
                // The reference up axis is swapped when the normal is nearly parallel to it, since
                // the Cross product would then collapse to zero. The second check covers the case
                // where the replacement axis is also parallel.
                if (GeoUtil.Vec3EQ(normal, vUp, 1e-3) || GeoUtil.Vec3EQ(normal, vUp.Clone().Negate(), 1e-3))
                {
                    vUp = new Vector3(0, 1, 0);
                }
                if (GeoUtil.Vec3EQ(normal, vUp, 1e-3) || GeoUtil.Vec3EQ(normal, vUp.Clone().Negate(), 1e-3))
                {
                    vUp = new Vector3(1, 0, 0);
                }

                // vX and vY are perpendicular unit vectors in the face plane, and together with
                // the normal they form the frame. Example: normal (0, 0, 1) swaps the up axis to
                // (0, 1, 0), giving vX = (1, 0, 0) and vY = (0, 1, 0).
                var vX = vUp.Clone().Cross(normal).Normalize();
                var vY = normal.Clone().Cross(vX).Normalize();
                // The basis carries no translation, so only orientation changes and the frame
                // passes through the world origin.
                var mat = new Matrix4().MakeBasis(vX, vY, normal);

                // Positions are mapped into the face frame, and their local X and Y become the UV,
                // in world units.
                var inv = new Matrix4().GetInverse(mat, false);
                // Continuing the example, the inverse is the identity, so a vertex at (3, 4, 5)
                // gets UV (3, 4); the local Z, the distance along the normal, is dropped.
                pos.ApplyMatrix4(inv);

                arr[i * 2 + 0] = pos.X;
                arr[i * 2 + 1] = pos.Y;
            }

            // Replaces any existing uv attribute with a new, non-normalized attribute of two
            // components per vertex.
            geo.attributes.uv = new BufferAttribute(arr, 2, false);
        }

        /// <summary>
        /// Projects UVs per face group rather than per vertex: triangles are bucketed by their
        /// averaged normal, and each bucket gets one frame and one origin, so UVs on a planar face
        /// stay continuous. Requires an index buffer and a normal attribute.
        /// </summary>
        public static void SetUV(this BufferGeometry geo)
        {
            List<Vector3> pointsList = new List<Vector3>();
            List<Vector3> normalsList = new List<Vector3>();
            var triList = new List<(Vector3, Vector3, Vector3, Vector3)>();
            var pos = ThreadContext.GetCurrThreadContext().Vector3;
            var normal = ThreadContext.GetCurrThreadContext().Vector3Ctx._vector;

            // 收集点和法线
            for (int pIndex = 0; pIndex < geo.attributes.position.array.Count() / 3; pIndex++)
            {
                pos.FromBufferAttribute(geo.attributes.position, pIndex);
                normal.FromBufferAttribute(geo.attributes.normal, pIndex);
                // Clones are stored because pos and normal are the shared scratch vectors that the
                // next iteration refills.
                pointsList.Add(pos.Clone());
                normalsList.Add(normal.Clone());
            }

            // 构建三角面及其平均法线
            for (int idx = 0; idx < geo.index.intArray.Length; idx += 3)
            {
                // Each index triple is one triangle. The index length must be a multiple of three,
                // otherwise idx + 1 or idx + 2 reads past the array.
                var p1 = pointsList[geo.index.intArray[idx]].Clone();
                var p2 = pointsList[geo.index.intArray[idx + 1]].Clone();
                var p3 = pointsList[geo.index.intArray[idx + 2]].Clone();
                var n1 = normalsList[geo.index.intArray[idx]].Clone();
                var n2 = normalsList[geo.index.intArray[idx + 1]].Clone();
                var n3 = normalsList[geo.index.intArray[idx + 2]].Clone();

                // The face normal is the plain mean of the three vertex normals and is not
                // renormalized. Example: three normals of (0, 0, 1) average to (0, 0, 1), but (1,
                // 0, 0), (0, 1, 0) and (0, 0, 1) average to (1/3, 1/3, 1/3).
                var normal2 = new Vector3((n1.X + n2.X + n3.X) / 3,
                                (n1.Y + n2.Y + n3.Y) / 3,
                                (n1.Z + n2.Z + n3.Z) / 3);

                triList.Add((p1, p2, p3, normal2));
            }
            // Any failure while building UVs leaves the existing uv attribute unchanged.
            try
            {
                var uvArr = GetUVArr(pointsList, normalsList, triList);
                geo.attributes.uv = new BufferAttribute(uvArr, 2, false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the UV array for SetUV. Each triangle carries three corner points plus a face
        /// normal in Item4. positions and normals are per vertex and must have equal counts.
        /// </summary>
        public static double[] GetUVArr(List<Vector3> positions, List<Vector3> normals, List<(Vector3, Vector3, Vector3, Vector3)> triangles)
        {
            var pos = ThreadContext.GetCurrThreadContext().Vector3;
            var normal = ThreadContext.GetCurrThreadContext().Vector3Ctx._vector;

            // 按法线方向将三角面分组
            var faceGroup = new Dictionary<Vector3, List<(Vector3, Vector3, Vector3, Vector3)>>();
            foreach (var tri in triangles)
            {
                // Triangles share a bucket only when their Item4 vectors compare equal as
                // dictionary keys under Vector3's equality.
                if (!faceGroup.ContainsKey(tri.Item4))
                {
                    faceGroup[tri.Item4] = new();
                }
                faceGroup[tri.Item4].Add(tri);
            }

            // One entry per group: the group normal, the minimum local X and Y of its corners, and
            // the world-to-local matrix.
            var matHelper = new List<(Vector3, Vector2, Matrix4)>();

            // 确定uv范围和归一化的矩阵
            foreach (var kv in faceGroup)
            {
                var groupNormal = kv.Key;
                // Same up-axis swap as in SetUV2, so the cross product below does not collapse to
                // zero.
                var tryUp = new Vector3(0, 0, 1);
                if (GeoUtil.Vec3EQ(groupNormal, tryUp, 1e-3) || GeoUtil.Vec3EQ(groupNormal, tryUp.Clone().Negate(), 1e-3))
                {
                    tryUp = new Vector3(0, 1, 0);
                }
                if (GeoUtil.Vec3EQ(groupNormal, tryUp, 1e-3) || GeoUtil.Vec3EQ(groupNormal, tryUp.Clone().Negate(), 1e-3))
                {
                    tryUp = new Vector3(1, 0, 0);
                }

                // 坐标系矩阵计算（标准化，构建局部到世界坐标变换矩阵和逆矩阵）
                var localX = tryUp.Clone().Cross(groupNormal).Normalize();
                var localY = groupNormal.Clone().Cross(localX).Normalize();
                var mat = new Matrix4().MakeBasis(localX, localY, groupNormal);
                var inv = new Matrix4().GetInverse(mat, false);  // world to local

                // The bounds start at the extremes so the first corner sets them. Each group is
                // created together with its first triangle, so the starting values are always
                // replaced.
                double minX = double.MaxValue, maxX = double.MinValue;
                double minY = double.MaxValue, maxY = double.MinValue;

                // 获取法线组全部点的坐标范围
                foreach (var tri in kv.Value)
                {
                    foreach (var v in new[] { tri.Item1, tri.Item2, tri.Item3 })
                    {
                        // Corners are cloned before transforming so the triangle points themselves
                        // are not moved.
                        var lv = v.Clone().ApplyMatrix4(inv);
                        var x = lv.X;
                        var y = lv.Y;
                        minX = Math.Min(minX, x);
                        maxX = Math.Max(maxX, x);
                        minY = Math.Min(minY, y);
                        maxY = Math.Max(maxY, y);
                    }
                }

                // Only the minimum corner is stored, and it becomes the UV origin for this group.
                matHelper.Add((groupNormal, new Vector2(minX, minY), inv));
            }

            double[] arr = new double[positions.Count * 2];
            // Meshes with more than 1000 vertices skip projection, and every vertex gets the
            // constant UV (0, 1).
            if (positions.Count > 1000)
            {
                for(int i = 0; i < positions.Count; i++)
                {
                    arr[i * 2 + 0] = 0;
                    arr[i * 2 + 1] = 1;
                }
                return arr;
            }
            // 计算该法线方向的顶点的UV
            for (int i = 0; i < positions.Count; i++)
            {
                // Each position is cloned so that applying the matrix leaves the caller's list
                // untouched.
                pos = positions[i].Clone();
                normal = normals[i];
                if (normal is (0, 0, 0))
                {
                    arr[i * 2 + 0] = 0;
                    arr[i * 2 + 1] = 0;
                    continue;
                }
                // A vertex gets the frame of the first face group whose averaged normal is within
                // 1e-3 of its own normal. If none matches, as at smoothed vertices, it falls back
                // to UV (0, 0).
                var mathMat = matHelper.FirstOrDefault(n => GeoUtil.Vec3EQ(n.Item1, normal, 0.001));
                // FirstOrDefault yields a default tuple whose Item1 is null when no group matched.
                if (mathMat.Item1 == null)
                {
                    arr[i * 2 + 0] = 0;
                    arr[i * 2 + 1] = 0;
                    continue;
                }
                // Example: group normal (0, 0, 1) with corners (2, 3, 0), (5, 3, 0) and (2, 7, 0)
                // has frame axes equal to world X and Y and a minimum of (2, 3), so the vertex (5,
                // 3, 0) gets UV (3, 0).
                var vec2 = mathMat.Item2;
                pos.ApplyMatrix4(mathMat.Item3);
                // UVs are shifted by the group's minimum local corner, so each normal group starts
                // near (0, 0).
                arr[i * 2 + 0] = pos.X - vec2.X;
                arr[i * 2 + 1] = pos.Y - vec2.Y;
            }
            return arr;
        }

        /// <summary>
        /// Stores the array under the "FaceRanges" key of geo.ext, replacing any earlier value;
        /// GetFaceRanges reads it back.
        /// </summary>
        public static void SetFaceRanges(this ThreeJs4Net.BufferGeometry geo, FaceRange[] faceRanges)
        {
            geo.ext.set("FaceRanges", faceRanges);
        }

        public static FaceRange[] GetFaceRanges(this ThreeJs4Net.BufferGeometry geo)
        {
            // Returns null both when the key is absent and when the stored value is not a
            // FaceRange[], since the as cast then yields null.
            if (geo.ext.TryGetValue("FaceRanges", out var value))
            {
                return value as FaceRange[];
            }
            return null;
        }

        /// <summary>
        /// 获取坐标轴上近似的坐标
        /// </summary>
        /// <param name="normal"></param>
        /// <returns></returns>
        static Vector3 GetDominantAxis(Vector3 normal)
        {
            var ax = Math.Abs(normal.X);
            var ay = Math.Abs(normal.Y);
            var az = Math.Abs(normal.Z);

            // Example: (0.2, -0.9, 0.1) has its largest magnitude on Y, so the result is (0, -1,
            // 0). A zero vector ties on all three axes and gives (0, 0, 0).
            var max = Math.Max(Math.Max(ax, ay), az);

            // On ties, every tied axis keeps its sign. Example: (1, 1, 0) gives (1, 1, 0), not a
            // single axis.
            return new Vector3(
                max == ax ? Math.Sign(normal.X) : 0,
                max == ay ? Math.Sign(normal.Y) : 0,
                max == az ? Math.Sign(normal.Z) : 0
            );
        }

        /// <summary>
        /// Reads a key of the form "x,y,z" into a vector. Fewer than three comma-separated parts
        /// make the indexing throw, and any extra parts are ignored.
        /// </summary>
        static Vector3 ParseAxisKey(string key)
        {
            var parts = key.Split(',');
            return new Vector3(
                float.Parse(parts[0]),
                float.Parse(parts[1]),
                float.Parse(parts[2])
            );
        }

        /// <summary>
        /// 根据transform仿射变换坐标系
        /// </summary>
        /// <param name="geo"></param>
        /// <param name="trans"></param>
        public static BufferGeometry ApplyTransform(this BufferGeometry geo, Transform3d trans)
        {
            // A null or identity transform returns the geometry untouched, with no matrix work.
            if (trans == null || trans.IsIdentity())
            {
                return geo;
            }
            // Pure translations take the cheaper translateQuick path and everything else goes
            // through the full matrix; unlike ApplyMeshTransform, nothing here reverses winding
            // after a mirroring matrix.
            if (trans.OnlyTranslate())
            {
                geo.translateQuick(trans.Position);
            }
            else
            {
                geo.applyMatrix(trans.Matrix);
            }

            return geo;
        }

        /// <summary>
        /// 将几何体按物体的变换应用到顶点数据上。
        /// 仅平移时直接平移；否则走矩阵，镜像等负行列式变换会同时反转三角形绕序。
        /// </summary>
        public static BufferGeometry ApplyMeshTransform(this BufferGeometry geo, Transform3d trans)
        {
            if (trans == null || trans.IsIdentity())
            {
                return geo;
            }

            if (trans.OnlyTranslate())
            {
                geo.translateQuick(trans.Position);
            }
            else
            {
                ApplyMeshMatrix(geo, trans.Matrix);
            }

            // Returns the same instance that was modified in place, so calls can be chained.
            return geo;
        }

        public static BufferGeometry ApplyMeshMatrix(this BufferGeometry geo, Matrix4 matrix)
        {
            if (matrix == null)
            {
                return geo;
            }
            // The matrix is applied before the determinant test, so the index reordering matches
            // the moved positions. Example: a mirror scale (-1, 1, 1) has determinant -1, so the
            // index order is reversed after the move.
            geo.applyMatrix4(matrix);
            // 镜像等负行列式变换会翻转三角形朝向，需重新反转三角形绕序，让法线仍然朝外。
            if (matrix.Determinant() < 0)
            {
                ReverseTriangleWinding(geo);
            }
            return geo;
        }

        private static void ReverseTriangleWinding(BufferGeometry geo)
        {
            // Works on the index array in place; non-indexed geometry is left as it is.
            var indices = geo.index?.intArray;
            // Winding is left unchanged when there is no index, or when the index length is not a
            // whole number of triangles.
            if (indices == null || indices.Length < 3 || indices.Length % 3 != 0)
            {
                return;
            }

            // Swapping the first and third index of each triangle flips its winding and keeps the
            // same three vertices. Example: [0, 1, 2, 2, 1, 3] becomes [2, 1, 0, 3, 1, 2].
            for (int i = 0; i < indices.Length; i += 3)
            {
                int temp = indices[i];
                indices[i] = indices[i + 2];
                indices[i + 2] = temp;
            }
        }

        /// <summary>
        /// Builds an extrusion: the same shape and coordinate matrix, placed once with the front
        /// value and once with the back value, give the top and bottom outlines that
        /// GetMappedShapeGeometryData joins into caps and side walls.
        /// </summary>
        public static ModelGeometryData GetStretchGeometryData(Shape shape, Matrix4 coordMat, double front, double back)
        {

            CoordShape3 mesh1Shape = new CoordShape3(shape, coordMat, front);   // 可预先存储
            CoordShape3 mesh2Shape = new CoordShape3(shape, coordMat, back);
           
            return GetMappedShapeGeometryData(mesh1Shape, mesh2Shape);
        }

        /// <summary>
        /// hasTopFace and hasBottomFace choose whether caps are emitted; walls are always built.
        /// Returns null when topShape has no outlines.
        /// </summary>
        public static ModelGeometryData GetMappedShapeGeometryData(CoordShape3 topShape, CoordShape3 bottomShape,
            bool hasTopFace = true, bool hasBottomFace = true)
        {
            ModelGeometryData geoRes = null;
            // Each outline in topShape pairs by index with the same outline in bottomShape, and
            // the results are merged into the first.
            for (int i = 0; i < topShape.Points.Length; i++)
            {
                // Points2d feeds triangulation and the matching 3D Points become vertex positions,
                // so the 2D and 3D lists must have the same length and order.
                var contour = topShape.Points2d[i];
                var contour3 = topShape.Points[i];
                var holes = topShape.Holes2d[i];
                var holes3 = topShape.Holes[i];

                var bottomContour = bottomShape.Points2d[i];
                var bottomContour3 = bottomShape.Points[i];
                var bottomHoles = bottomShape.Holes2d[i];
                var bottomHoles3 = bottomShape.Holes[i];

                TriangulateOutput triangleOutput = new TriangulateOutput();
                ListEx<ListEx<int>> faces = new ListEx<ListEx<int>>();
                ListEx<int> holeIndices = new ListEx<int>();

                // With no caps requested the outline is not triangulated, faces stays empty and no
                // cap triangles are produced.
                if (hasTopFace || hasBottomFace)
                {
                    var shape = topShape.shape;

                    // 三角化形状和洞口
                    faces = triangulateShape(contour, holes, triangleOutput);
                }

                // Vertices run as the outer outline followed by each hole in turn, the same order
                // triangulateShape uses for its face indices.
                var topPoints = new ListEx<Vector3>().Concat(contour3);
                foreach (var hole in holes3)
                {
                    topPoints = topPoints.Concat(hole);
                }

                var bottomPoints = new ListEx<Vector3>().Concat(bottomContour3);
                foreach (var hole in bottomHoles3)
                {
                    bottomPoints = bottomPoints.Concat(hole);
                }

                // Falls back to an empty list when the triangulation output has no hole indices;
                // the value decides where outer walls stop in CreateMappedGeometryData.
                holeIndices = triangleOutput.holeIndices ?? new ListEx<int>();

                var tmpGeoResBase = CreateMappedGeometryData(
                    topPoints, bottomPoints, faces, holeIndices,
                    hasTopFace, hasBottomFace);

                // The point lists and hole starts are kept on the result next to the mesh arrays.
                tmpGeoResBase.TopPoints = topPoints;
                tmpGeoResBase.BottomPoints = bottomPoints;
                tmpGeoResBase.HoleIndices = holeIndices;
                if (geoRes == null)
                {
                    geoRes = tmpGeoResBase;
                }
                else
                {
                    // Later outlines are merged into the first result through Add.
                    geoRes.Add(tmpGeoResBase);
                }
            }
            return geoRes;
        }

        /// <summary>
        /// Lays out the mesh arrays of one prism. Vertex blocks come in a fixed order: a copy of
        /// the top points, a copy of the bottom points (each only if its cap is requested), then
        /// four unshared vertices per outer wall quad, then four per hole wall quad. Example: a
        /// 4-point outline without holes and with both caps gives 4 + 4 + 16 = 24 vertices, with
        /// the walls starting at vertex 8.
        /// </summary>
        public static ModelGeometryData CreateMappedGeometryData(
            ListEx<Vector3> topPoints, ListEx<Vector3> bottomPoints, ListEx<ListEx<int>> faces, ListEx<int> holeIndices,
            bool hasTopFace, bool hasBottomFace)
        {
            var vertexCount = topPoints.Length;
            var indicesOffset = 0;
            // positions holds flat X, Y, Z triples, so vertex k sits at positions[3k] to
            // positions[3k + 2].
            var positions = new ListEx<double>();
            var indices = new ListEx<int>();
            var topFaceIndex = new ListEx<int>();
            var bottomFaceIndex = new ListEx<int>();
            var innerFaceIndex = new ListEx<int>();
            var curveFaceIndex = new ListEx<int>();
            var group2faceRange = new Dictionary<int, ListEx<Vector3>>();
            var groupIndex = -1;
            if (hasTopFace)
            {
                for (int i = 0; i < topPoints.Length; i++)
                {
                    positions.Push(topPoints[i].X, topPoints[i].Y, topPoints[i].Z);
                }
                for (int i = 0; i < faces.Length; i++)
                {
                    var face = faces[i];
                    // Cap faces index into topPoints directly, so the triangulation indices must
                    // follow the topPoints order.
                    indices.Push(face[0] + indicesOffset, face[1] + indicesOffset, face[2] + indicesOffset);
                    topFaceIndex.Push(face[0] + indicesOffset, face[1] + indicesOffset, face[2] + indicesOffset);
                }
                // Both caps are always offset by the full top-point count, so topPoints and
                // bottomPoints must have the same length and order.
                indicesOffset += vertexCount;
                groupIndex++;
                group2faceRange.Add(groupIndex, topPoints);
            }
            if (hasBottomFace)
            {
                for (int i = 0; i < bottomPoints.Length; i++)
                {
                    positions.Push(bottomPoints[i].X, bottomPoints[i].Y, bottomPoints[i].Z);
                }
                for (int i = 0; i < faces.Length; i++)
                {
                    var face = faces[i];
                    // The bottom cap reuses the top triangulation with its second and third
                    // indices swapped, so its faces point the other way from the top cap.
                    indices.Push(face[0] + indicesOffset, face[2] + indicesOffset, face[1] + indicesOffset);
                    bottomFaceIndex.Push(face[0] + indicesOffset, face[2] + indicesOffset, face[1] + indicesOffset);
                }
                indicesOffset += vertexCount;
                groupIndex++;
                group2faceRange.Add(groupIndex, bottomPoints);
            }

            var contour = topPoints;

            var sidesNum = contour.Length;
            if (holeIndices.Length > 0)
            {
                // When the outline has holes, holeIndices[0] is the first hole vertex, so only
                // vertices before it form the outer wall ring. Example: an outline of 4 points
                // plus a hole of 4 points gives holeIndices [4], 4 outer walls and 4 hole walls.
                sidesNum = holeIndices[0];
            }

            int faceNum = 0;

            // Each outer wall joins vertex j to the next one, and the last wraps back to 0. Vertex
            // order per quad is bottom j, bottom next, top next, top j.
            for (int i = 0; i < sidesNum; i++)
            {
                var faceVerticeArr = new ListEx<Vector3>();
                var j = i;

                var v1 = bottomPoints[j];
                var v2 = topPoints[j];
                var index = i;
                var nextposition1 = bottomPoints[j];
                var nextposition2 = topPoints[j];
                if ((j) == (sidesNum - 1))
                {
                    nextposition1 = bottomPoints[0];
                    nextposition2 = topPoints[0];
                }
                else
                {
                    nextposition1 = bottomPoints[j + 1];
                    nextposition2 = topPoints[j + 1];
                }
                positions.Push(v1.X, v1.Y, v1.Z);
                positions.Push(nextposition1.X, nextposition1.Y, nextposition1.Z);
                positions.Push(nextposition2.X, nextposition2.Y, nextposition2.Z);
                positions.Push(v2.X, v2.Y, v2.Z);
                faceVerticeArr.Push(v1, nextposition1, nextposition2, v2);
                groupIndex++;
                group2faceRange.Add(groupIndex, faceVerticeArr);

                // Each quad splits into triangles (0, 1, 2) and (0, 2, 3) of its four vertices.
                // Example: with both caps on 4 points, wall 1 uses vertices 12 to 15, giving
                // triangles (12, 13, 14) and (12, 14, 15).
                indices.Push(index * 4 + indicesOffset, index * 4 + 1 + indicesOffset, index * 4 + 2 + indicesOffset);
                indices.Push(index * 4 + indicesOffset, index * 4 + 2 + indicesOffset, index * 4 + 3 + indicesOffset);
                innerFaceIndex.Push(index * 4 + indicesOffset, index * 4 + 1 + indicesOffset, index * 4 + 2 + indicesOffset);
                innerFaceIndex.Push(index * 4 + indicesOffset, index * 4 + 2 + indicesOffset, index * 4 + 3 + indicesOffset);
                faceNum += 4;
            }

            if (holeIndices.Length > 0)
            {
                // Side walls use 4 unshared vertices each, so the vertex offset grows by 4 per
                // quad; faceNum counts vertices here, not faces.
                indicesOffset += faceNum;
                for (var h = 0; h < holeIndices.Length; h++)
                {
                    // Hole h runs from its start index to the next hole's start, or to the end of
                    // the vertex list for the last hole. Example: holeIndices [4, 8] with 12
                    // vertices gives holes at 4 to 7 and 8 to 11.
                    var end = vertexCount;
                    if (h + 1 < holeIndices.Length)
                    {
                        end = holeIndices[h + 1];
                    }
                    var start2 = holeIndices[h];

                    // faceNum restarts for each hole, and indicesOffset moves past each hole's
                    // quads after its loop, so wall vertices stay consecutive across holes.
                    faceNum = 0;
                    // Holes Wall Triangles
                    for (var i = start2; i < end; i++)
                    {
                        var faceVerticeArr = new ListEx<Vector3>();
                        var j = i;
                        var v1 = bottomPoints[j];
                        var v2 = topPoints[j];
                        Vector3 nextposition1;
                        Vector3 nextposition2;
                        // The last hole vertex wraps back to the hole's own start, not to vertex
                        // 0, so each hole's wall ring closes on itself.
                        if ((j) == end - 1)
                        {
                            nextposition1 = bottomPoints[start2];
                            nextposition2 = topPoints[start2];
                        }
                        else
                        {
                            nextposition1 = bottomPoints[j + 1];
                            nextposition2 = topPoints[j + 1];
                        }

                        positions.Push(v1.X, v1.Y, v1.Z);
                        positions.Push(nextposition1.X, nextposition1.Y, nextposition1.Z);
                        positions.Push(nextposition2.X, nextposition2.Y, nextposition2.Z);
                        positions.Push(v2.X, v2.Y, v2.Z);
                        faceVerticeArr.Push(v1, nextposition1, nextposition2, v2);
                        groupIndex++;
                        group2faceRange.Add(groupIndex, faceVerticeArr);

                        indices.Push(faceNum + indicesOffset, faceNum + 1 + indicesOffset, faceNum + 2 + indicesOffset);
                        indices.Push(faceNum + indicesOffset, faceNum + 2 + indicesOffset, faceNum + 3 + indicesOffset);
                        innerFaceIndex.Push(faceNum + indicesOffset, faceNum + 1 + indicesOffset, faceNum + 2 + indicesOffset);
                        innerFaceIndex.Push(faceNum + indicesOffset, faceNum + 2 + indicesOffset, faceNum + 3 + indicesOffset);
                        faceNum += 4;
                    }
                    indicesOffset += faceNum;
                }
            }

            var geoRes = new ModelGeometryData();
            geoRes.Position = positions;
            geoRes.Index = indices;
            geoRes.TopFaceIndex = topFaceIndex;
            geoRes.BottomFaceIndex = bottomFaceIndex;
            // The inner and outer wall ranges are cut out of innerFaceIndex at fixed offsets
            // around its midpoint. A wall list too short for these offsets makes Splice throw, and
            // OuterFaceIndex is then left unset.
            geoRes.InnerFaceIndex = innerFaceIndex.Take(innerFaceIndex.Count / 2 - 9).ToListEx();
            // curveFaceIndex keeps every wall triangle index, outer walls and hole walls together.
            geoRes.curveFaceIndex = innerFaceIndex;
            try
            {
                // Example: four outer walls without holes give 24 wall indices, so InnerFaceIndex
                // takes the first 3 and Splice is called with start 9 and count 3.
                geoRes.OuterFaceIndex = innerFaceIndex.Clone().Splice(innerFaceIndex.Count / 2 - 3, geoRes.InnerFaceIndex.Count);
            }
            catch (Exception)
            {
            }
            return geoRes;
        }

        /// <summary>
        /// Triangulates an outline with holes and turns every triangle counter-clockwise in 2D.
        /// Face indices refer to the outline points followed by each hole's points in order; output
        /// receives the triangulator's extra data, such as the hole start indices.
        /// </summary>
        public static ListEx<ListEx<int>> triangulateShape(ListEx<Vector2> contour, ListEx<ListEx<Vector2>> holes, TriangulateOutput output)
        {
            var faces = ShapeUtils.triangulateShape(contour, holes, output);

            // The combined vertex list follows the triangulator's indexing, so each face's indices
            // can be turned back into points.
            var vertices = new ListEx<Vector2>();
            vertices.Push(contour.ToArray());
            holes.ForEach((h) =>
            {
                vertices.Push(h.ToArray());
            });

            for (int i = 0; i < faces.Length; i++)
            {
                var face = faces[i];
                var ffa = GetIndexPoints(vertices, face);
                // Triangles whose 2D points run clockwise have their first and third indices
                // swapped, so all cap triangles wind counter-clockwise.
                var isClock = ShapeUtils.isClockWise(ffa);
                // Make sure triangles point up
                if (isClock)
                {
                    var tmp = face[0];
                    face[0] = face[2];
                    // The face list is edited in place, so the returned faces are the same lists
                    // the triangulator produced.
                    face[2] = tmp;
                }
            }
            return faces;
        }

        /// <summary>
        /// Grows box by the world-space bounds of the geometry nodes under obj. A node that carries
        /// geometry contributes its own box and its children are not visited; any other node
        /// recurses into all its children. Uses matrixWorld as it stands, without updating it.
        /// </summary>
        public static Box3 ComputeWorldBBox(Object3D obj, Box3 box = null)
        {
            // The same box instance is passed down the recursion and grown by Union at each
            // geometry node.
            box = box ?? new Box3();
            // 处理当前节点自身的几何体
            if (obj is IGeometry)
            {
                var geometry = (obj as IGeometry).getGeometry();
                // The local box is recomputed on each call, then a copy is moved to world space so
                // the geometry's cached box stays local.
                geometry.computeBoundingBox();
                box.Union(geometry.boundingBox.Clone().ApplyMatrix4(obj.matrixWorld));
            }
            else
            {
                // 递归处理所有子节点（使用 Children 成员）
                for (var i = 0; i < obj.children.Length; i++)
                {
                    ComputeWorldBBox(obj.children[i], box);
                }
            }

            return box;
        }

        /// <summary>
        /// Cuts triangle a, b, c by plane. The result always has two slots: index 0 holds the piece
        /// on the positive side of the plane's signed distance and index 1 the piece on the
        /// negative side. When ext is given it receives "type" (coin, front, back or split) and,
        /// where there is one, "line", a list of point pairs lying on the plane.
        /// </summary>
        public static ListEx<ListEx<Vector3>> PlaneSplitTriangle(Plane plane, Vector3 a, Vector3 b, Vector3 c, JsObj<object> ext = null, double? eps = null)
        {
            var res = new ListEx<ListEx<Vector3>>();
            // Pushes two empty slots so that res[0] and res[1] can be assigned below.
            res.Push(new ListEx<Vector3>[2]);
            var f = new ListEx<Vector3>();
            var b1 = new ListEx<Vector3>();
            var a0 = plane.DistanceToPoint(a);
            var a1 = plane.DistanceToPoint(b);
            var a2 = plane.DistanceToPoint(c);

            // 精度阈值 (可根据场景调整)
            double _eps = 1E-4;
            // When eps is omitted it is set to the default, so the later reads of eps.Value have a
            // value.
            if (eps.HasValue)
            {
                _eps = eps.Value;
            } else
            {
                eps = _eps;
            }

            // 判断三角面是否完全共面
            if (MathEx.FloatEQ(a0, 0, _eps) && MathEx.FloatEQ(a1, 0, _eps) && MathEx.FloatEQ(a2, 0, _eps))
            {
                // A coplanar triangle goes wholly into the front slot, and two of its edges are
                // reported as the line.
                if (ext != null)
                {
                    ext["type"] = "coin";
                }
                f.Push(a, b, c);
                res[0] = f;
                if (ext != null)
                {
                    var line = new ListEx<Vector3>();
                    line.Push(a, b);
                    line.Push(b, c);
                    ext["line"] = line;
                }
                return res;
            }

            var list = new List<double> { a0, a1, a2 };
            // 判断三角面是否在平面正面
            if (MathEx.FloatGE(a0, 0, _eps) && MathEx.FloatGE(a1, 0, _eps) && MathEx.FloatGE(a2, 0, _eps) && list.FindAll(d => d > _eps).Count >= 1)
            {
                if (ext != null)
                {
                    ext["type"] = "front";
                }
                f.Push(a, b, c);
                res[0] = f;
                var line = new ListEx<Vector3>();
                // Edges whose two ends both lie on the plane are reported as the line, so a
                // triangle touching the plane along an edge still yields a section segment.
                // Example: distances (0, 0, 2) report the edge a to b.
                if (MathEx.FloatEQ(a0, 0, eps.Value) && MathEx.FloatEQ(a1, 0, eps.Value))
                {
                    line.Push(a, b);
                }
                if (MathEx.FloatEQ(a0, 0, eps.Value) && MathEx.FloatEQ(a2, 0, eps.Value))
                {
                    line.Push(a, c);
                }
                if (MathEx.FloatEQ(a1, 0, eps.Value) && MathEx.FloatEQ(a2, 0, eps.Value))
                {
                    line.Push(b, c);
                }
                if (line.Length > 0 && ext != null)
                {
                    ext["line"] = line;
                }
                return res;
            }
            else if (MathEx.FloatLE(a0, 0, _eps) && MathEx.FloatLE(a1, 0, _eps) && MathEx.FloatLE(a2, 0, _eps) && list.FindAll(d => d < -_eps).Count >= 1)
            {
                // 判断三角面是否在平面后面
                if (ext != null)
                {
                    ext["type"] = "back";
                }
                b1.Push(a, b, c);
                res[1] = b1;
                var line = new ListEx<Vector3>();
                if (MathEx.FloatEQ(a0, 0, eps.Value) && MathEx.FloatEQ(a1, 0, eps.Value))
                {
                    line.Push(a, b);
                }
                if (MathEx.FloatEQ(a0, 0, eps.Value) && MathEx.FloatEQ(a2, 0, eps.Value))
                {
                    line.Push(a, c);
                }
                if (MathEx.FloatEQ(a1, 0, eps.Value) && MathEx.FloatEQ(a2, 0, eps.Value))
                {
                    line.Push(b, c);
                }
                if (line.Length > 0 && ext != null)
                {
                    ext["line"] = line;
                }
                return res;
            }

            // 求三边与平面交点
            var e = plane.IntersectLine(new(a, b), new Vector3());
            var g = plane.IntersectLine(new(b, c), new Vector3());
            var h = plane.IntersectLine(new(c, a), new Vector3());

            eps = _eps;
            // 平面切三角面
            if (ext != null)
            {
                ext["type"] = "split";
            }
            ListEx<Vector3> cutLine = new ListEx<Vector3>();
            if (ext != null)
            {
                ext["line"] = cutLine;
            }
            // A vertex lying on the plane splits the triangle into two triangles through that
            // vertex. Otherwise the two vertices on the same side form a quad with the two edge
            // hits, and the lone vertex forms a triangle. res[0] holds the front piece and res[1]
            // the back piece, and either is null when empty.
            if (MathEx.FloatEQ(a0, 0, eps.Value))
            {
                // Example: with a on the plane and distances (0, 2, -1), the plane cuts bc at g,
                // so a, b, g goes to the front, c, a, g goes to the back, and the cut runs from g
                // to a.
                if (a1 > 0)
                {
                    f.Push(a, b, g);
                    b1.Push(c, a, g);
                    cutLine.Push(g, a);
                }
                else
                {
                    f.Push(c, a, g);
                    b1.Push(a, b, g);
                    cutLine.Push(a, g);
                }
            }
            else if (MathEx.FloatEQ(a1, 0, eps.Value))
            {
                if (a0 > 0)
                {
                    f.Push(a, b, h);
                    b1.Push(b, c, h);
                    cutLine.Push(h, b);
                }
                else
                {
                    f.Push(b, c, h);
                    b1.Push(a, b, h);
                    cutLine.Push(b, h);
                }
            }
            else if (MathEx.FloatEQ(a2, 0, eps.Value))
            {
                if (a0 > 0)
                {
                    f.Push(c, a, e);
                    b1.Push(b, c, e);
                    cutLine.Push(e, c);
                }
                else
                {
                    f.Push(b, c, e);
                    b1.Push(c, a, e);
                    cutLine.Push(c, e);
                }
            }
            else if (a0 > 0 && (a1 > 0))
            {
                // Example: distances (1, 1, -1) put a and b in front, so the front piece is the
                // quad a, b, g, h, the back piece is the triangle c, h, g, and the cut runs from g
                // to h.
                f.Push(a, b, g, h);
                b1.Push(c, h, g);
                cutLine.Push(g, h);
            }
            else if (a0 < 0 && (a1 < 0))
            {
                // In this mirrored sign case the cut runs from h to g, the reverse of the case
                // above.
                f.Push(c, h, g);
                b1.Push(a, b, g, h);
                cutLine.Push(h, g);
            }
            else if (a1 > 0 && (a2 > 0))
            {
                f.Push(b, c, h, e);
                b1.Push(a, e, h);
                cutLine.Push(h, e);
            }
            else if (a1 < 0 && (a2 < 0))
            {
                f.Push(a, e, h);
                b1.Push(b, c, h, e);
                cutLine.Push(e, h);
            }
            else if (a2 > 0 && (a0 > 0))
            {
                f.Push(c, a, e, g);
                b1.Push(b, g, e);
                cutLine.Push(e, g);
            }
            else if (a2 < 0 && (a0 < 0))
            {
                f.Push(b, g, e);
                b1.Push(c, a, e, g);
                cutLine.Push(g, e);
            }
            // A slot with no points becomes null rather than an empty list.
            if (f.Length == 0)
            {
                f = null;
            }
            if (b1.Length == 0)
            {
                b1 = null;
            }
            res[0] = f;
            res[1] = b1;
            return res;
        }

        /// <summary>
        /// Applies a 2D transform to the X and Y of every vertex in place. Z is untouched, and no
        /// other attribute or cached bounds are changed here.
        /// </summary>
        public static BufferGeometry GeoApplyMatrix3d(BufferGeometry geo, Matrix3 m3d)
        {
            var posArr = geo.attributes.position.array;
            for (int i = 0; i < posArr.Length; i += 3)
            {
                var v2 = new Vector2(posArr[i], posArr[i + 1]);
                v2 = m3d.MultiplyPoint(v2);
                posArr[i] = v2.X;
                posArr[i + 1] = v2.Y;
            }
            return geo;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ListEx<Vector2> GetIndexPoints(IEnumerable<Vector2> contour, IList<int> indexArr)
        {
            // Maps each index to its point in order, so the result has as many points as indexArr
            // has entries.
            return indexArr.Select(i => contour.ElementAt(i)).ToListEx();
        }

        /// <summary>
        /// Builds one triangle per index triple from the raw position array, in the geometry's own
        /// space. Requires an index buffer and three doubles per vertex.
        /// </summary>
        public static ListEx<Triangle> GetTriangles(this BufferGeometry geo)
        {
            int[] indexArr = geo.index.intArray;
            double[] posArr = geo.attributes.position.array;
            ListEx<Triangle> triangles = new ListEx<Triangle>(indexArr.Length / 3);
            for (int i = 0; i < indexArr.Length; i += 3)
            {
                // Vertex k's coordinates are at posArr[3k], posArr[3k + 1] and posArr[3k + 2].
                // Example: index 5 reads entries 15, 16 and 17.
                Vector3 a = new Vector3(posArr[indexArr[i] * 3], posArr[indexArr[i] * 3 + 1], posArr[indexArr[i] * 3 + 2]);
                Vector3 b = new Vector3(posArr[indexArr[i + 1] * 3], posArr[indexArr[i + 1] * 3 + 1], posArr[indexArr[i + 1] * 3 + 2]);
                Vector3 c = new Vector3(posArr[indexArr[i + 2] * 3], posArr[indexArr[i + 2] * 3 + 1], posArr[indexArr[i + 2] * 3 + 2]);
                var triangle = new Triangle(a, b, c);
                triangles[i / 3] = triangle;
            }
            return triangles;
        }

        /// <summary>
        /// Sections a mesh by plane and returns the resulting outlines as shapes in a frame aligned
        /// with the plane. Triangles are read in local space and moved to world space with
        /// matrixWorld before cutting.
        /// </summary>
        public static ListEx<CoordShape3> GetSectionMeshShapes(Plane plane, Mesh mesh)
        {
            var geo = mesh.geometry;
            var mat = mesh.matrixWorld;
            // The bounding box is computed only when none is cached.
            if (geo.boundingBox == null) { geo.computeBoundingBox(); }
            // Triangles are split only when the world bounding box meets the plane; otherwise, or
            // when no segments result, null is returned.
            if (geo.boundingBox.Clone().ApplyMatrix4(mat).IntersectsPlane(plane))
            {
                var triangles = geo.GetTriangles();
                ListEx<ListEx<Vector3>> splitLines = new ListEx<ListEx<Vector3>>();
                for (int i = 0; i < triangles.Length; i++)
                {
                    var tri = triangles[i];
                    var ext = new JsObj<object>();
                    // The world-space first vertex is held in a variable named normal; it is the
                    // triangle's point A, not a direction.
                    var normal = tri.A.ApplyMatrix4(mat);
                    var b = tri.B.ApplyMatrix4(mat);
                    var c = tri.C.ApplyMatrix4(mat);

                    ext["eps"] = 1e-2;
                    // The 1E-3 argument is the tolerance actually used; the "eps" entry placed in
                    // ext is not read by PlaneSplitTriangle.
                    var res = PlaneSplitTriangle(plane, normal, b, c, ext, 1E-3);
                    // Every branch of PlaneSplitTriangle sets type when ext is given, so reading
                    // it here does not depend on which case ran.
                    var extType = ext["type"].ToString();
                    var line = ext["line"] as ListEx<Vector3>;
                    // Coplanar triangles are skipped, so faces lying in the plane add no segments;
                    // only crossing cuts and on-plane edges do.
                    if (extType != "coin" && line != null && line.Length > 0)
                    {
                        splitLines.Push(line);
                    }

                }
                if (splitLines.Length > 0)
                {
                    return FindLoops(splitLines, plane);
                }
            }
            return null;
        }

        /// <summary>
        /// Joins cut segments into loops and returns one CoordShape3 per outer loop, with its holes
        /// attached.
        /// </summary>
        private static ListEx<CoordShape3> FindLoops(ListEx<ListEx<Vector3>> splitLines, Plane clipPlane)
        {
            // 过滤空线
            splitLines.RemoveAll(sp => GeoUtil.Vec3EQ(sp[0], sp[1], 1e-4));

            // Segments whose first two points lie within 1e-4 were just removed because they have
            // no direction; with fewer than three left no closed outline can form, so null is
            // returned.
            if (splitLines.Count < 3) return null;

            var relEqVal = 1E-3;
            // The section frame uses the flipped plane normal as its local Z. Its local X comes
            // from world Y when the normal is horizontal, from world X when the normal is
            // vertical, and otherwise from the first segment's direction. This keeps the Cross
            // inputs from ever being parallel.
            var coordClipPlane = clipPlane.Clone().Negate();
            var dot = clipPlane.Normal.Dot(new Vector3(0, 1, 0));
            var coordMat4 = new Matrix4();
            if (MathEx.FloatEQ(dot, 0, 1E-8))
            {
                var dir = new Vector3(0, 1, 0);
                coordMat4.MakeBasis(dir.Clone().Cross(coordClipPlane.Normal).Normalize(), dir, coordClipPlane.Normal)
                    .SetPosition(splitLines[0][1]);
            }
            else if (MathEx.FloatEQ(1, Math.Abs(dot), 1E-8))
            {
                var dir = new Vector3(1, 0, 0);
                coordMat4.MakeBasis(dir, coordClipPlane.Normal.Clone().Cross(dir).Normalize(), coordClipPlane.Normal)
                    .SetPosition(splitLines[0][1]);
            }
            else
            {
                var dir = splitLines[0][1].Clone().Sub(splitLines[0][0]).Normalize();
                coordMat4.MakeBasis(dir, coordClipPlane.Normal.Clone().Cross(dir).Normalize(), coordClipPlane.Normal)
                    .SetPosition(splitLines[0][1]);
            }
            // The inverse maps world points into the section frame, where points on the plane have
            // a local Z near zero, and only the X and Y pair is kept as 2D.
            var inverseMat = coordMat4.Clone().Invert();
            // 转换为 2D 曲线对象
            var lineCurves = splitLines.Select(l => new LineCurve(
                l[0].ApplyMatrix4(inverseMat).ToVector2(), l[1].ApplyMatrix4(inverseMat).ToVector2())).ToListEx();
            // Computing lengths up front fills cacheLength, which the filtering and merging below
            // read.
            lineCurves.ForEach(e => e.getLength());

            var minLength = double.MaxValue;
            for (int i = 0; i < lineCurves.Count;)
            {
                var l = lineCurves[i];
                // Segments shorter than 1e-3 in plane space are dropped before tracing; if fewer
                // than three survive, no closed outline is possible and null is returned.
                if (l.cacheLength < relEqVal)
                {
                    lineCurves.RemoveAt(i);
                }
                else
                {
                    if (minLength > l.cacheLength)
                        minLength = l.cacheLength;
                    i++;
                }
            }
            if (lineCurves.Count < 3) return null;
            // The joining tolerance stays below the shortest remaining segment, so a segment's own
            // two ends never count as touching, and it is capped at 0.008. Example: with a
            // shortest length of 0.005 the tolerance is 0.0049995.
            var errVal = minLength * 0.9999;
            errVal = Math.Min(errVal, 0.008);
            // 分组成封闭路径
            var currList = new List<LineCurve>();
            var line = lineCurves[0];
            var closedLoops = new List<List<LineCurve>>();
            currList.Add(line);
            lineCurves.RemoveAt(0);
            // currStart and currEnd track the open ends of the trace. The head grows from segments
            // whose v1 meets currEnd, and the tail from segments whose v2 meets currStart.
            var currEnd = line.v2;

            var currStart = line.v1;
            var newCurveBreak = false;
            var backtrackTail = false;

            while (lineCurves.Count > 0)
            {
                int goalIdx = -1;
                int tailIdx = -1;
                // Each pass tries one head step and then one tail step. newCurveBreak marks that
                // the head found no neighbour and stops further head searches for this trace.
                if (!newCurveBreak)
                    goalIdx = lineCurves.FindIndex((e) =>
                    {
                        if (GeoUtil.Vec2EQ(e.v1, currEnd, errVal))
                        {
                            return true;
                        }
                        return false;
                    });

                var closed = false;
                if (goalIdx > -1)
                {
                    line = lineCurves[goalIdx];
                    currEnd = line.v2;
                    lineCurves.RemoveAt(goalIdx);
                    // Collinear 直线合并
                    // 去除回头路
                    if (GeoUtil.IsParallel(line.direction, currList.Last().direction, 1e-4))
                    {
                        var curLine = currList.Last();
                        // A parallel segment running the same way extends the last segment to the
                        // new end. A shorter opposite one only pulls the end back, and a longer
                        // opposite one replaces the segment only while it is the sole one in the
                        // trace.
                        if (GeoUtil.Vec2EQ(line.direction, curLine.direction, 1e-4))
                        {   // 同线
                            // Copy moves the stored end in place, and getLength refreshes
                            // cacheLength for later comparisons.
                            curLine.v2.Copy(currEnd);
                            curLine.getLength();
                        }
                        else if (curLine.cacheLength < line.cacheLength)
                        {   // 比较线段长度，查看是否是回头线
                            if (currList.Count == 1)
                            {
                                curLine.v1.Copy(line.v1);
                                curLine.v2.Copy(currEnd);
                                curLine.getLength();
                                currStart = curLine.v1;
                                currEnd = line.v2;
                            }
                        }
                        else
                        {
                            currEnd = curLine.v2;
                        }
                    }
                    else
                    {
                        currList.Add(line);
                    }

                    if (GeoUtil.Vec2EQ(currEnd, currStart, errVal))
                    {
                        closed = true;
                    }
                }
                else
                {
                    newCurveBreak = true;
                }

                // The tail search runs only while the trace is open and the start side has not
                // already failed, so each side stops trying once it finds no neighbour.
                if (!backtrackTail && !closed)
                    tailIdx = lineCurves.FindIndex((e) =>
                    {
                        if (GeoUtil.Vec2EQ(e.v2, currStart, errVal))
                        {
                            return true;
                        }
                        return false;
                    });

                if (tailIdx > -1)
                {
                    line = lineCurves[tailIdx];
                    currStart = line.v1;
                    lineCurves.RemoveAt(tailIdx);
                    if (GeoUtil.IsParallel(line.direction, currList[0].direction, 1e-4))
                    {
                        // The tail applies the same collinear rules to the first segment that the
                        // head applies to the last.
                        if (GeoUtil.Vec2EQ(line.direction, currList[0].direction, 1e-4))
                        {   // 同线合并
                            currList[0].v1.Copy(currStart);
                            currList[0].getLength();
                        }
                        else if (currList[0].cacheLength < line.cacheLength)
                        {   // 比较线段长度，查看是否是回头线
                            if (currList.Count == 1)
                            {
                                currStart = line.v1;
                                currEnd = line.v2;
                                currList[0].v1.Copy(line.v1);
                                currList[0].v2.Copy(line.v2);
                                currList[0].getLength();
                            }
                        }
                        else
                        {
                            currStart = currList[0].v1;
                        }
                    }
                    else
                    {
                        // A non-parallel tail segment goes to the front of the list, so the list
                        // stays in walking order from start to end.
                        currList.Insert(0, line);
                    }

                    // 首尾相接则闭合
                    if (GeoUtil.Vec2EQ(currStart, currEnd, errVal))
                    {
                        closed = true;
                    }
                }
                else
                {
                    backtrackTail = true;
                }
                // A trace ends when it closes, when neither end can be extended, or when no
                // segments remain; an unclosed trace is still stored as a loop, and the remaining
                // segments start the next trace.
                if (closed || (backtrackTail && newCurveBreak) || lineCurves.Count == 0)
                {
                    // The finished trace is stored before the reset; the first remaining segment
                    // then starts a fresh trace with both search flags cleared.
                    closedLoops.Add(currList);
                    // 收集剩下的线条为新轨迹
                    if (lineCurves.Count > 0)
                    {
                        backtrackTail = false;
                        newCurveBreak = false;
                        currList = new List<LineCurve>();
                        line = lineCurves[0];
                        currList.Add(line);
                        lineCurves.RemoveAt(0);
                        currEnd = line.v2;
                        currStart = line.v1;
                    }
                    continue;
                }
            }

            // Every loop is forced counter-clockwise, so hole versus outline is decided only by
            // containment, never by winding.
            var list = closedLoops.Select(l => LoopToShape(l, true)).ToListEx();

            Dictionary<Shape, List<Shape>> shapeHoles = new Dictionary<Shape, List<Shape>>();
            for (int i = 0; i < list.Length; i++)
            {
                var s1 = list[i];
                // A loop lying inside another loop that is not already marked as a hole becomes
                // that loop's hole. The test depends on list order, so a loop checked before its
                // container is marked may still end up as a parent.
                var parent = list.Find((s) => s != s1 && !s.ext.ContainsKey("IsHole") && ShapeUtil.ContainShape(s, s1));

                if (parent != null)
                {
                    if (!shapeHoles.ContainsKey(parent))
                    {
                        shapeHoles[parent] = new List<Shape>();
                    }
                    shapeHoles[parent].Add(s1);
                    // Marking the hole keeps it from being chosen as a parent for a later loop.
                    s1.ext["IsHole"] = true;
                }
                else
                {
                    if (!shapeHoles.ContainsKey(s1))
                    {
                        shapeHoles[s1] = new List<Shape>();
                    }
                }
            }
            var shapes = new ListEx<CoordShape3>();
            foreach (var items in shapeHoles)
            {
                var shape = items.Key;
                var holes = items.Value;
                // Each outer shape gets its holes attached and is lifted back into 3D through
                // coordMat4 with offset 0.
                shape.holes.Push(holes.ToArray());
                var coordShape = new CoordShape3(shape, coordMat4, 0);
                shapes.Push(coordShape);
            }
            return shapes;
        }

        /// <summary>
        /// Triangulates each shape with its holes and maps the 2D triangles back to 3D through
        /// coordMat4. Curves are sampled with 12 divisions through getPoints, and the combined
        /// point list follows the triangulator's indexing.
        /// </summary>
        private static ListEx<Triangle> TriLoops(Dictionary<Shape, List<Shape>> shapeHoles, Matrix4 coordMat4)
        {
            var triangles = new ListEx<Triangle>();
            foreach (var items in shapeHoles)
            {
                var shape = items.Key;
                var holes = items.Value;
                var points = shape.getPoints(12);
                var holePoints = holes.Select(s => s.getPoints(12)).ToListEx();
                var v2s = new ListEx<Vector2>();
                v2s.Push(points.ToArray());
                holePoints.ForEach((h) =>
                {
                    v2s.Push(h.ToArray());
                });

                var triangleOut = new TriangulateOutput();
                var faces = triangulateShape(points, holePoints, triangleOut);

                if (faces != null)
                {
                    for (int i = 0; i < faces.Length; i++)
                    {
                        var face = faces[i];
                        var p1 = face[0];
                        var p2 = face[1];
                        var p3 = face[2];
                        var tri = new Triangle(v2tov3(v2s[p1]), v2tov3(v2s[p2]), v2tov3(v2s[p3]));
                        triangles.Push(tri);
                    }
                }
            }

            Vector3 v2tov3(Vector2 v2)
            {
                // A 2D point becomes (x, y, 0) in the section frame before it is moved to world
                // space.
                return new Vector3(v2, 0).ApplyMatrix4(coordMat4);
            }

            return triangles;
        }

        /// <summary>
        /// Builds a Shape from the start point of each segment; with mustCCW the points are
        /// reversed when they run clockwise. Example: segments A to B, B to C and C to A give the
        /// points A, B, C.
        /// </summary>
        private static Shape LoopToShape(List<LineCurve> loop, bool mustCCW = false)
        {
            try
            {
                var points = loop.Select(l => l.v1).ToListEx();
                // The last segment's end is appended only when it does not already coincide with
                // the first start, so a closed loop does not repeat its start point.
                if (!GeoUtil.Vec2EQ(loop[0].v1, loop.Last().v2, 1e-8))
                {
                    points.Add(loop.Last().v2);
                }
                if (mustCCW)
                {
                    if (ShapeUtils.isClockWise(points))
                    {
                        points.Reverse();
                    }
                }
                return new Shape(points);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

    }
}
