/*
 * Cuts a triangle mesh with a plane and returns the closed section outlines as polygons.
 * GetSliceContour runs three stages in order: pick the triangles near or across the plane, turn
 * each one into segments, then chain the segments end to end into loops. A single 1-unit tolerance
 * is used for the near-plane test, point merging and endpoint matching. CreateContourGeometryData
 * separately packs vertex loops into line geometry.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core {
	/// <summary>
	/// 几何剖切器类，用于对3D网格模型进行平面剖切操作
	/// </summary>
	public class GeometrySliceCutter {
		/// <summary>
		/// 获取剖切平面与网格模型相交形成的轮廓线
		/// </summary>
		/// <param name="mesh">输入的网格几何数据</param>
		/// <param name="plane">剖切平面</param>
		/// <returns>剖切后形成的轮廓线列表，每条轮廓线由一组顶点构成</returns>
		public static List<Polygon> GetSliceContour(GeometryData mesh, Plane plane) {
			// 1. 找到所有与平面相交的三角面片
			var intersectingTriangles = FindIntersectingTriangles(mesh, plane);
			// 2. 计算每个相交三角面与平面的交线
			var segments = GetIntersectionSegments(mesh, plane, intersectingTriangles);
			// 3. 将交线段连接成闭合轮廓
			return ConnectSegments(segments);
		}

		/// <summary>
		/// 查找与平面相交的三角面片
		/// </summary>
		/// <param name="mesh">输入的网格几何数据</param>
		/// <param name="plane">剖切平面</param>
		/// <returns>与平面相交的三角面片列表</returns>
		private static List<TriangleData> FindIntersectingTriangles(GeometryData mesh, Plane plane) {
			// 从顶点数组中解析出顶点坐标列表（每3个浮点数构成一个顶点坐标）
			List<Vector3> vertices = new List<Vector3>();
			// Verteics is read as flat x,y,z triples, so its length should be a multiple of 3.
			// Vertex k comes from floats 3k to 3k+2, and the values in Indics refer to these
			// positions.
			for (var i = 0; i < mesh.Verteics.Length; i += 3) {
				var xyz = mesh.Verteics.Skip(i).Take(3).ToList();
				vertices.Add(new Vector3(xyz[0], xyz[1], xyz[2]));
			}
			// 获取三角面片索引列表（每3个索引指向同一三角形的3个顶点）
			var indices = mesh.Indics;

			var intersectingTriangles = new List<TriangleData>();

			// 遍历每个三角面片（每3个索引构成一个三角形）
			for (int i = 0; i < indices.Length; i += 3) {
				var idx0 = indices[i];
				var idx1 = indices[i + 1];
				var idx2 = indices[i + 2];

				// 获取三角形的三个顶点坐标
				var v0 = vertices[idx0];
				var v1 = vertices[idx1];
				var v2 = vertices[idx2];

				var d0 = DistancePointToPlane(v0, plane);
				var d1 = DistancePointToPlane(v1, plane);
				var d2 = DistancePointToPlane(v2, plane);
				// A triangle is kept if two of its vertices lie on opposite sides of the plane
				// (negative product) or any vertex is within 1 unit of it. For example, distances
				// 2, -3, 5 pass by sign, and 2, 3, 0.5 pass only by the tolerance.
				if (d0 * d1 < 0 || d1 * d2 < 0 || d2 * d0 < 0
					|| Math.Abs(d0) < 1 || Math.Abs(d1) < 1 || Math.Abs(d2) < 1
					) {
					intersectingTriangles.Add(new TriangleData { v0 = v0, v1 = v1, v2 = v2, d0 = d0, d1 = d1, d2 = d2 });
				}

			}

			return intersectingTriangles;
		}

		/// <summary>
		/// 计算3D网格与平面相交的线段
		/// </summary>
		/// <param name="mesh">输入的3D网格模型数据</param>
		/// <param name="plane">用于与网格求交的平面</param>
		/// <param name="triangles">包含交点信息的三角形列表</param>
		/// <returns>网格与平面的交线段列表</returns>
		private static List<Line3d> GetIntersectionSegments(GeometryData mesh, Plane plane, List<TriangleData> triangles) {
			var segments = new List<Line3d>();

			foreach (var tri in triangles) {
				var points2 = new List<Vector3>();
				// By operator precedence this reads: edge v0-v1 crosses, or v0 is near the plane
				// and d1 and d2 are both nonzero. Normal*Constant lies on the plane only when
				// Normal has unit length. Example: d0 = 2, d1 = -3 gives t = -2 / -5 = 0.4 along
				// v0 to v1.
				if (tri.d0 * tri.d1 < 0 || Math.Abs(tri.d0) < 1 && tri.d1 * tri.d2 != 0) {
					if (LineSegmentPlaneIntersection(tri.v0, tri.v1, plane.Normal.Clone().MulScalar(plane.Constant), plane.Normal, out var interPoint))
						points2.Add(interPoint);
				}
				if (tri.d1 * tri.d2 < 0 || Math.Abs(tri.d1) < 1 && tri.d2 * tri.d0 != 0) {
					if (LineSegmentPlaneIntersection(tri.v1, tri.v2, plane.Normal.Clone().MulScalar(plane.Constant), plane.Normal, out var interPoint1))
						points2.Add(interPoint1);
				}
				if (tri.d2 * tri.d0 < 0 || Math.Abs(tri.d2) < 1 && tri.d0 * tri.d1 != 0) {
					if (LineSegmentPlaneIntersection(tri.v2, tri.v0, plane.Normal.Clone().MulScalar(plane.Constant), plane.Normal, out var interPoint2))
						points2.Add(interPoint2);
				}
				// Near-plane vertices are added after the edge crossings, so a crossing that falls
				// at such a vertex is merged into the earlier point.
				if (Math.Abs(tri.d0) < 1) {
					points2.Add(tri.v0);
				}
				if (Math.Abs(tri.d1) < 1) {
					points2.Add(tri.v1);
				}
				if (Math.Abs(tri.d2) < 1) {
					points2.Add(tri.v2);
				}
				// Consecutive points that survive merging become segments. Two points give one
				// segment, three give a two-segment chain, and fewer than two add nothing.
				var points = DeduplicatePoints(points2);
				if (points.Count >= 2) {
					for (int i = 0; i < points.Count - 1; i++) {
						segments.Add(new Line3d() { Start = points[i].Clone(), End = points[i + 1].Clone() });
					}
				}
			}

			return segments;
		}

		/// <summary>
		/// 计算点到平面的带符号距离
		/// </summary>
		/// <param name="point">要计算距离的点坐标</param>
		/// <param name="plane">用于计算距离的平面</param>
		/// <returns>点到平面的带符号距离（正值表示点在平面法向量所指向的一侧，负值表示在反方向一侧）</returns>
		private static double DistancePointToPlane(Vector3 point, Plane plane) {
			return plane.Normal.Dot(point) - plane.Constant;
		}

		/// <summary>
		/// 计算线段与平面的交点
		/// </summary>
		/// <param name="p0">线段起点</param>
		/// <param name="p1">线段终点</param>
		/// <param name="planePoint">平面上的任意点</param>
		/// <param name="planeNormal">平面法向量</param>
		/// <param name="intersection">输出参数：交点坐标，如果无交点则为null</param>
		/// <returns>如果线段与平面相交返回true，否则返回false</returns>
		public static bool LineSegmentPlaneIntersection(Vector3 p0, Vector3 p1, Vector3 planePoint, Vector3 planeNormal, out Vector3 intersection) {
			// The output stays null whenever false is returned. t is the fraction from p0 to p1
			// and is accepted in [0, 1] inclusive, so crossings exactly at either end count.
			intersection = null;
			// 计算线段方向向量
			var lineDir = p1 - p0;

			// 计算分母（线段方向与平面法向量的点积）
			var denominator = planeNormal.Dot(lineDir);

			// 分母接近0说明线段与平面平行（无交点或共面）
			if (Math.Abs(denominator) < 1e-6f)
				return false;

			// 计算参数t：表示交点在线段上的位置比例（0-1之间）
			var t = planeNormal.Dot(planePoint - p0) / denominator;

			// t在[0,1]范围外说明交点不在线段上
			if (t < 0 || t > 1)
				return false;

			// 计算实际交点坐标：p0 + t * (p1 - p0)（参数化线段方程）
			intersection = p0 + (t * lineDir);
			return true;
		}

		/// <summary>
		/// 获取线段与平面的交点
		/// </summary>
		/// <param name="v0">线段起点</param>
		/// <param name="v1">线段终点</param>
		/// <param name="d0">起点到平面的带符号距离</param>
		/// <param name="d1">终点到平面的带符号距离</param>
		/// <param name="plane">相交平面</param>
		/// <returns>线段与平面的交点坐标，如果两端距离几乎相等则返回null</returns>
		private static Vector3 GetEdgeIntersection(Vector3 v0, Vector3 v1, double d0, double d1, Plane plane) {
			// 防止除零
			if (Math.Abs(d0 - d1) < 1e-10f) return null;

			// d0 = 2, d1 = -3 gives t = 2 / 5 = 0.4, the point where the interpolated distance
			// reaches zero.
			var t = d0 / (d0 - d1);
			return v0.Lerp(v1, t);
		}

		/// <summary>
		/// 去除距离小于指定容差的顶点（在容差1mm以内的点）。
		/// </summary>
		private static List<Vector3> DeduplicatePoints(List<Vector3> points, float tolerance = 1.0f) {
			// Each point is checked against every kept point, so input order decides which point
			// of a cluster survives.
			List<Vector3> uniquePoints = new List<Vector3>();

			foreach (var point in points) {
				// 检查当前点是否与已有的任意点距离小于容差
				if (!uniquePoints.Any(p => p.DistanceTo(point) < tolerance)) {
					uniquePoints.Add(point);
				}
			}

			return uniquePoints;
		}

		/// <summary>
		/// 连接线段为闭合轮廓
		/// </summary>
		/// <param name="segments">待连接的线段列表</param>
		/// <returns>连接后的闭合轮廓列表，每个轮廓由按顺序首尾相连的点集合构成</returns>
		private static List<Polygon> ConnectSegments(List<Line3d> segments) {
			// 结果列表，存储所有闭合轮廓
			var contours = new List<Polygon>();

			// 处理空输入情况
			if (segments == null || segments.Count == 0)
				return contours;

			// 初始化标记数组，记录每个线段是否已被处理
			bool[] used = new bool[segments.Count];

			// This is greedy chaining. Each unused segment starts a contour. The scan then appends
			// the far endpoint of the lowest-index unused segment whose Start or End lies within 1
			// unit of the current end, reversing that segment when needed.
			for (int i = 0; i < segments.Count; i++) {
				// 跳过已处理的线段
				if (used[i]) continue;

				var current = segments[i];
				used[i] = true;

				// 当前构建的轮廓（开始时只包含一条边的两个点）
				var contour = new ListEx<Vector3>();
				contour.Add(current.Start.Clone());
				contour.Add(current.End.Clone());

				// 持续寻找可连接的线段
				var lastPoint = contour.Last();
				bool found;
				// The loop ends when the chain returns to its first point or when no segment
				// attaches. Segments in a chain that never closes stay marked used and are
				// dropped.
				do {
					found = false;
					for (int j = 0; j < segments.Count; j++) {
						if (used[j]) continue;
						var seg = segments[j];
						if (PointsEqual(lastPoint, seg.Start)) {
							contour.Add(seg.End.Clone());
							lastPoint = contour.Last();
							used[j] = true;
							found = true;
							break;
						} else if (PointsEqual(lastPoint, seg.End)) {
							contour.Add(seg.Start.Clone());
							lastPoint = contour.Last();
							used[j] = true;
							found = true;
							break;
						}
					}
				} while (!PointsEqual(contour.First(), contour.Last()) && found != false);

				// Example: edges (0,0)-(10,0), (10,10)-(10,0), (10,10)-(0,10), (0,10)-(0,0) chain
				// to 5 points, with the last equal to the first. Removing the repeat leaves a
				// 4-point polygon.
				if (contour.Count > 2 && PointsEqual(contour.First(), contour.Last())) {
					contour.RemoveAt(contour.Count - 1);
					contours.Add(new Polygon(contour));
				}
			}

			return contours;

			// 辅助函数：比较两个点是否足够接近（考虑浮点精度）
			bool PointsEqual(Vector3 a, Vector3 b) {
				// Null points never match.
				return (a != null && b != null) && a.DistanceTo(b) < 1;
			}
		}

		/// <summary>
		/// 从封闭轮廓线集合中创建几何数据（用于渲染轮廓线）
		/// </summary>
		/// <param name="loops">轮廓线集合，每个轮廓线由一组顶点构成</param>
		/// <returns>包含轮廓线顶点和索引的3D几何数据</returns>
		public static GeometryData CreateContourGeometryData(List<List<Vector3>> loops) {
			// All loops share one vertex list, and the indices form line pairs with each loop
			// closed back to its own first vertex. For loops of 3 and 4 vertices the pairs are
			// (0,1),(1,2),(2,0), then (3,4),(4,5),(5,6),(6,3).
			var geo = new GeometryData();
			var vertices = new List<Vector3>();// 存储所有顶点的列表
			var indices = new List<int>();// 存储所有索引的列表

			int currentIndex = 0;
			foreach (var loop in loops) {
				int startIndex = currentIndex;
				// 添加顶点并创建连续的线段索引
				foreach (var vertex in loop) {
					vertices.Add(vertex);
					currentIndex++;
				}

				// 创建线段索引：每对相邻顶点（首尾相连）
				for (int i = startIndex; i < currentIndex; i++) {
					indices.Add(i);
					// (i+1)-startIndex is the next vertex's position within the loop. An empty
					// loop adds no pairs, and a one-vertex loop adds (i,i).
					indices.Add((i + 1) - startIndex < loop.Count ? i + 1 : startIndex);
				}
			}

			geo.Verteics = vertices.SelectMany(n => n.ToArray()).ToArray();
			geo.Indics = indices.ToArray();
			return geo;
		}

		/// <summary>
		/// 三角面片数据结构，包含三角形顶点坐标及其到平面的带符号距离
		/// </summary>
		private struct TriangleData {
			public Vector3 v0;// 三角形第一个顶点坐标
			public Vector3 v1;// 三角形第二个顶点坐标
			public Vector3 v2;// 三角形第三个顶点坐标
			public double d0;// 第一个顶点到平面的带符号距离
			public double d1;// 第二个顶点到平面的带符号距离
			public double d2;// 第三个顶点到平面的带符号距离
		}
	}
}
