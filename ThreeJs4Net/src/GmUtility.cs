/*
 * Geometry helpers for 2D and 3D work: segment and line intersection, lengthening lines and
 * polylines until they meet, building an orientation matrix from a direction, merging buffer
 * geometries, flattening points to 2D and testing winding. Each intersect overload first lengthens
 * its inputs by ExtLength and writes the new ends back into the caller's line or polyline. It then
 * tests segment pairs with lineIntersecLine in X and Y only, and returns the first hit with Z set
 * to 0, or null. The static merge helpers make two passes: the first sums buffer sizes, and the
 * second copies the data with index offsets.
 */
using System;
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public class GmUtility
    {
        /// <summary>
        /// extend and the intersect overloads lengthen an end by this distance, so two lines meet
        /// only if their crossing lies within it of the original ends.
        /// </summary>
        public const double ExtLength = 1000.0;

        GeometryMaker geoMaker;

        public GmUtility(GeometryMaker geoMaker)
        {
            this.geoMaker = geoMaker;
        }

        /// <summary>
        /// Intersects segment p0→p1 with segment p2→p3 in the plane, and returns true only when the
        /// crossing lies on both. With w = p0 − p2 and denominator = cross(p0p1, p2p3), the
        /// parameter along the first segment is cross(p2p3, w)/denominator and along the second is
        /// cross(p0p1, w)/denominator. The sign and size tests reject a parameter outside 0..1
        /// without dividing. Example: (0,0)-(2,2) against (0,2)-(2,0) gives denominator −8 and both
        /// numerators −4, so t = 0.5 and the point is (1,1).
        /// </summary>
        public bool lineIntersecLine(
            double p0_x, double p0_y, double p1_x, double p1_y,
            double p2_x, double p2_y, double p3_x, double p3_y,
            out double i_x, out double i_y)
        {
            // Outputs are zeroed first, so every false return leaves (0,0).
            i_x = 0.0;
            i_y = 0.0;

            //线段1
            double a = p1_x - p0_x;
            double b = p1_y - p0_y;
            //线段2
            double c = p3_x - p2_x;
            double d = p3_y - p2_y;

            double denominator = a * d - b * c;
            // Parallel or collinear segments, with a cross product within 1E-8 of zero, report no
            // intersection, even when they overlap.
            if (MathEx.FloatEQ(denominator,0,1E-8))
            {
                return false; // 平行，无交点
            }

            bool denominatorPositive = denominator > 0;

            //线段1的起点到线段2的起点
            double e = p0_x - p2_x;
            double f = p0_y - p2_y;

            //求线段1的参数方程的参数,代入线段1的参数方程
            double numeratorPositive = a * f - e * b;
            // Comparing the numerator's sign with the denominator's tests whether the second
            // segment's parameter is negative, without a division.
            if (numeratorPositive < 0 == denominatorPositive)
            {
                return false;
            }

            //求线段2的参数方程的参数,代入线段2的参数方程
            double numerator_2Positive = c * f - e * d;
            if (numerator_2Positive < 0 == denominatorPositive)
            {
                return false;
            }

            // A numerator beyond the denominator in the denominator's direction means a parameter
            // above 1, past a segment's end.
            if (numeratorPositive > denominator == denominatorPositive || numerator_2Positive > denominator == denominatorPositive)
            {
                return false;
            }

            // t is the parameter along the first segment, so the point is p0 plus t times its
            // direction (a, b).
            double t = numerator_2Positive / denominator;
            i_x = p0_x + t * a;
            i_y = p0_y + t * b;

            return true;
        }

        /// <summary>
        /// Intersects two infinite 3D lines p1 + s·v1 and p2 + u·v2 with s = ((p2 − p1) × v2) · (v1
        /// × v2) / |v1 × v2|². For lines that do not meet, this gives the point on the first line
        /// closest to the second. Example: p1 (0,0,0), v1 (1,0,0), p2 (2,−1,0), v2 (0,1,0) give v1
        /// × v2 = (0,0,1) and (p2 − p1) × v2 = (0,0,2), so s = 2 and the result is (2,0,0).
        /// </summary>
        public bool lineToLineIntersection(Vector3 p1, Vector3 v1, Vector3 p2, Vector3 v2, out Vector3 intersect)
        {
            intersect = new Vector3();
            // Only exactly parallel directions are rejected; unlike lineIntersecLine, no tolerance
            // is applied.
            if (v1.Clone().Cross(v2).Length() == 0)
                return false;

            Vector3 p = p2.Clone().Sub(p1);
            Vector3 vc = v1.Clone().Cross(v2);
            Vector3 va = p.Clone().Cross(v2);

            p.Clone().Dot(vc);
            double vcLength = vc.Length();
            double d = va.Clone().Dot(vc) / (vcLength * vcLength);
            intersect = p1.Clone().Add(v1.Clone().MulScalar(d));

            return true;
        }

        /// <summary>
        /// Returns a new point that lies length beyond end, along the direction from start to end.
        /// For start (0,0,0), end (1,0,0) and the default 1000 it gives (1001,0,0); passing the
        /// points in reverse order extends back past the line's start.
        /// </summary>
        public Vector3 extend(Vector3 start, Vector3 end, double length = ExtLength)
        {
            Vector3 dir = new Vector3().SubVectors(end, start).Normalize();
            return end.Clone().Add(dir.MulScalar(length));
        }

        /// <summary>
        /// 线性线延长后，与另外一条线的交点
        /// 因为获取交点是为了延长线，所以直接修改的传入的线
        /// </summary>
        /// <param name="line1"></param>
        /// <param name="line2"></param>
        /// <returns></returns>
        public Vector3 intersect(GmLine line1, GmLine line2)
        {
            // line1 is lengthened past its end and line2 back past its start, so a gap between
            // them can close. The new ends are written into the caller's lines with Z set to NaN,
            // whether or not a crossing is found.
            Vector3 endExt = extend(line1.start, line1.end);
            line1.end.Set(endExt.X, endExt.Y, double.NaN);
            Vector3 startExt = extend(line2.end, line2.start);
            line2.start.Set(startExt.X, startExt.Y, double.NaN);

            double p0_x = line1.start.X;
            double p0_y = line1.start.Y;
            double p1_x = line1.end.X;
            double p1_y = line1.end.Y;
            double p2_x = line2.start.X;
            double p2_y = line2.start.Y;
            double p3_x = line2.end.X;
            double p3_y = line2.end.Y;
            // line2 is passed as the first segment, and only X and Y take part in the test.
            bool isIntersection = lineIntersecLine(
                p2_x, p2_y, p3_x, p3_y,//线段1
                p0_x, p0_y, p1_x, p1_y,//线段2
                out double x, out double y);

            if (isIntersection)
            {
                return new Vector3(x, y, 0);
            }

            return null;
        }

        /// <summary>
        /// 线与多段线延长后，与另外一条线的交点
        /// </summary>
        /// <param name="pline"></param>
        /// <param name="line"></param>
        /// <returns></returns>
        public Vector3 intersect(GmPolyline pline, GmLine line)
        {
            // The polyline needs at least two points, since its last segment sets the extension
            // direction; the new point is appended to pline.points and stays in the caller's
            // polyline.
            Vector3 plineEnd_1 = pline.points[pline.points.Length - 2];
            Vector3 plineEnd_2 = pline.points[pline.points.Length - 1];
            Vector3 endExt = extend(plineEnd_1, plineEnd_2, ExtLength);
            pline.points.Push(endExt);

            // The line is lengthened backward, and the result overwrites its start.
            Vector3 extendv = extend(line.end, line.start, ExtLength);
            line.start.Set(extendv.X, extendv.Y, double.NaN);
            double p0_x = line.start.X;
            double p0_y = line.start.Y;
            double p1_x = line.end.X;
            double p1_y = line.end.Y;

            //倒序遍历，如果xy值都相等相当于第一个点和最后一个点是射线
            for (int i = pline.points.Length - 1; i >= 1; i--)
            {
                // Segments are scanned from the extended end toward the first point, so the
                // crossing returned is on the segment nearest the polyline's end.
                double p2_x = pline.points[i].X;
                double p2_y = pline.points[i].Y;
                double p3_x = pline.points[i - 1].X;
                double p3_y = pline.points[i - 1].Y;

                bool isIntersection = lineIntersecLine(
                    p2_x, p2_y, p3_x, p3_y,//线段1
                    p0_x, p0_y, p1_x, p1_y,//线段2
                    out double x, out double y);

                if (isIntersection)
                {
                    return new Vector3(x, y, 0);
                }
            }

            return null;
        }

        /// <summary>
        /// 线与多段线延长后，与另外一条线的交点
        /// </summary>
        /// <param name="pline"></param>
        /// <param name="line"></param>
        /// <returns></returns>
        public Vector3 intersect(GmLine line, GmPolyline pline)
        {
            // Extending from start through end lengthens the line forward; swapping the two would
            // lengthen it past its start instead.
            Vector3 lineEnd_1 = line.start;//这两个点的顺序需要注意
            Vector3 lineEnd_2 = line.end;
            Vector3 endExt = extend(lineEnd_1, lineEnd_2, ExtLength);
            line.end.Set(endExt.X, endExt.Y, double.NaN);

            // A new first point is inserted back from points[0], along points[1]→points[0]. This
            // needs at least two points and shifts every existing index by one.
            Vector3 extendv = extend(pline.points[1], pline.points[0], ExtLength);
            pline.points.Insert(0, extendv);
            double p0_x = line.start.X;
            double p0_y = line.start.Y;
            double p1_x = line.end.X;
            double p1_y = line.end.Y;

            for (int i = 0; i < pline.points.Length - 1; i++)
            {
                // Scanning forward from the inserted point returns the crossing on the segment
                // nearest the polyline's start.
                double p2_x = pline.points[i].X;
                double p2_y = pline.points[i].Y;
                double p3_x = pline.points[i + 1].X;
                double p3_y = pline.points[i + 1].Y;
                bool isIntersection = lineIntersecLine(
                    p2_x, p2_y, p3_x, p3_y,//线段1
                    p0_x, p0_y, p1_x, p1_y,//线段2
                    out double x, out double y);

                if (isIntersection)
                {
                    return new Vector3(x, y, 0);
                }
            }

            return null;
        }

        /// <summary>
        /// 多段线与多段线延长后，与另外一条线的交点
        /// </summary>
        /// <param name="pline1"></param>
        /// <param name="pline2"></param>
        /// <returns></returns>
        public Vector3 intersect(GmPolyline pline1, GmPolyline pline2)
        {
            // pline1 gains a point past its end and pline2 a point before its start, and both
            // polylines keep the added points.
            Vector3 plineEnd_1 = pline1.points[pline1.points.Length - 2];
            Vector3 plineEnd_2 = pline1.points[pline1.points.Length - 1];
            Vector3 endExt1 = extend(plineEnd_1, plineEnd_2, ExtLength);
            pline1.points.Push(endExt1);

            Vector3 extendv = extend(pline2.points[1], pline2.points[0], ExtLength);
            pline2.points.Insert(0, extendv);

            int len = Math.Min(pline1.points.Length, pline2.points.Length);

            for (int i = pline1.points.Length - 1; i > 0; i--)
            {
                // Each segment of pline1, from its end backward, is tested against every segment
                // of pline2 from its start forward, and the first crossing pair is returned. With
                // n and m original points that is up to n·m tests.
                Vector3 pline1_end = pline1.points[i];
                Vector3 pline1_start = pline1.points[i - 1];

                double p0_x = pline1_end.X;
                double p0_y = pline1_end.Y;
                double p1_x = pline1_start.X;
                double p1_y = pline1_start.Y;

                for (int j = 0; j < pline2.points.Length - 1; j++)
                {
                    Vector3 pline2_end = pline2.points[j];
                    Vector3 pline2_start = pline2.points[j + 1];

                    double p2_x = pline2_end.X;
                    double p2_y = pline2_end.Y;
                    double p3_x = pline2_start.X;
                    double p3_y = pline2_start.Y;

                    bool isIntersection = lineIntersecLine(
                        p2_x, p2_y, p3_x, p3_y,//线段1
                        p0_x, p0_y, p1_x, p1_y,//线段2
                        out double x, out double y);

                    if (isIntersection)
                    {
                        return new Vector3(x, y, 0);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// 获取矩阵，这里为垂直于dir的垂面矩阵
        /// </summary>
        /// <param name="dir"></param>
        /// <param name="angle"></param>
        /// <param name="pos"></param>
        /// <returns></returns>
        public Matrix4 getMatrix(Vector3 dir, double angle, Vector3 pos)
        {
            // Builds a basis whose Z axis is the normalized dir: right is dir × world Y and up is
            // right × dir. Example: dir (0,0,1) gives right (−1,0,0) and up (0,1,0).
            Vector3 dirn = dir.Normalize().Clone(); //Z
            Vector3 right = new Vector3();
            Vector3 up = new Vector3();
            Vector3 world_Y = new Vector3(0, 1, 0);
            Vector3 v1 = dirn.Clone().Cross(world_Y).Normalize();
            // Near the ±Y axis, where |dir.Y| is above 0.999, the cross product with Y is too
            // short to use, so right becomes +X or −X by the sign of dir.Y. For example, dir
            // (0,−1,0) gives right (−1,0,0) and up (0,0,1).
            if (((v1.Z == 0 && v1.X == 0 && v1.Y == 0) || (1 - Math.Abs(dirn.Y)) < 0.001))
            {
                right = dirn.Y < 0 ? new Vector3(-1, 0, 0) : new Vector3(1, 0, 0);
                up = right.Clone().Cross(dirn).Normalize();
            }
            else
            {
                right = v1.Clone();
                up = right.Clone().Cross(dirn).Normalize();
            }
            // MakeBasis takes right, up and dirn as the matrix's X, Y and Z axes, and SetPosition
            // then puts pos in the translation.
            Matrix4 m1 = new Matrix4();
            m1.MakeBasis(right, up, dirn);
            m1.SetPosition(pos);

            return m1;
        }

        /// <summary>
        /// 获取矩阵，这里为垂直于dir的垂面矩阵
        /// </summary>
        /// <param name="dir"></param>
        /// <param name="pos"></param>
        /// <returns></returns>
        public Matrix4 getMatrix(Vector3 dir, Vector3 pos)
        {
            // Builds the same basis as the overload above and translates it to pos.
            Vector3 dirn = dir.Normalize().Clone(); //Z
            Vector3 right = new Vector3();
            Vector3 up = new Vector3();
            Vector3 world_Y = new Vector3(0, 1, 0);
            Vector3 v1 = dirn.Clone().Cross(world_Y).Normalize();
            if (((v1.Z == 0 && v1.X == 0 && v1.Y == 0) || (1 - Math.Abs(dirn.Y)) < 0.001))
            {
                right = dirn.Y < 0 ? new Vector3(-1, 0, 0) : new Vector3(1, 0, 0);
                up = right.Clone().Cross(dirn).Normalize();
            }
            else
            {
                right = v1.Clone();
                up = right.Clone().Cross(dirn).Normalize();
            }
            Matrix4 m1 = new Matrix4();
            m1.MakeBasis(right, up, dirn);
            m1.SetPosition(pos);


            return m1;
        }

        public Matrix4 getMatrix(Vector3 dir)
        {
            // Builds the same basis again; with no SetPosition call, only the axes are set.
            Vector3 dirn = dir.Normalize().Clone(); //Z
            Vector3 right = new Vector3();
            Vector3 up = new Vector3();
            Vector3 world_Y = new Vector3(0, 1, 0);
            Vector3 v1 = dirn.Clone().Cross(world_Y).Normalize();
            if (((v1.Z == 0 && v1.X == 0 && v1.Y == 0) || (1 - Math.Abs(dirn.Y)) < 0.001))
            {
                right = dirn.Y < 0 ? new Vector3(-1, 0, 0) : new Vector3(1, 0, 0);
                up = right.Clone().Cross(dirn).Normalize();
            }
            else
            {
                right = v1.Clone();
                up = right.Clone().Cross(dirn).Normalize();
            }
            Matrix4 m1 = new Matrix4();
            m1.MakeBasis(right, up, dirn);


            return m1;
        }

        /// <summary>
        /// 合并几何体
        /// </summary>
        /// <param name="geos"></param>
        /// <returns></returns>
        public static BufferGeometry mergeGeometry(params BufferGeometry[] geos)
        {
            // Merges the inputs into one geometry with position, normal and a 32-bit index,
            // skipping any input without attributes. Each input's indices are shifted by the
            // number of vertices already copied, so they still address that input's own vertices.
            // Example: after a 4-vertex geometry, the next input's index 0 becomes 4.
            BufferGeometry geo = new BufferGeometry();

            //计算新几何体的参数
            int vertices_len = 0;
            int index_len = 0;
            int normal_len = 0;
            foreach (BufferGeometry bg in geos)
            {
                if (bg.attributes.Count == 0)
                    continue;
                // Each input counted here needs position and normal, with normals as long as
                // positions; an index is optional.
                vertices_len += bg.attributes["position"].array.Length;
                if (bg.index != null)
                    index_len += bg.index.intArray.Length;
                normal_len += bg.attributes["normal"].array.Length;
            }
            geo.setAttribute("position", new Float32BufferAttribute(vertices_len, 3, false), false);
            geo.setAttribute("normal", new Float32BufferAttribute(normal_len, 3, false), false);
            Uint32BufferAttribute idx = new Uint32BufferAttribute(index_len, 1, false);
            geo.setIndex(idx, false);

            int vnIndex = 0;
            int idxIndex = 0;
            double[] vertices_array = geo.attributes["position"].array;
            double[] normal_array = geo.attributes["normal"].array;
            int[] idx_array = geo.index.intArray;
            foreach (BufferGeometry bg in geos)
            {
                if (bg.attributes.Count == 0)
                    continue;
                double[] vertices = bg.attributes["position"].array;
                double[] normals = bg.attributes["normal"].array;
                // vnIndex counts the floats written so far, three per vertex, so dividing by 3
                // gives this input's vertex offset.
                int vertexOffset = vnIndex / 3;
                if (bg.index != null)
                {
                    int[] idxs = bg.index.intArray;
                    for (int j = 0; j < idxs.Length; j++)
                    {
                        idx_array[idxIndex + j] = idxs[j] + vertexOffset;
                    }
                    idxIndex += idxs.Length;
                }

                // Positions and normals share one offset because each vertex has three of each;
                // the loop runs over the position length.
                for (int i = 0; i < vertices.Length; i += 3)
                {
                    vertices_array[vnIndex + i] = vertices[i];
                    vertices_array[vnIndex + i + 1] = vertices[i + 1];
                    vertices_array[vnIndex + i + 2] = vertices[i + 2];
                    normal_array[vnIndex + i] = normals[i];
                    normal_array[vnIndex + i + 1] = normals[i + 1];
                    normal_array[vnIndex + i + 2] = normals[i + 2];
                }
                vnIndex += vertices.Length;
            }
            // When no input had an index, the merged index is dropped and the result is
            // non-indexed.
            if (geo.index.intArray.Length == 0)
                geo.index = null;

            geo.computeBoundingBox();

            return geo;
        }

        /// <summary>
        /// 合并线几何体
        /// </summary>
        /// <param name="geos"></param>
        /// <returns></returns>
        public static BufferGeometry mergeLineGeometry(params BufferGeometry[] geos)
        {
            // Uses the same two-pass merge as mergeGeometry, but copies only positions and the
            // index and computes no bounding box.
            BufferGeometry geo = new BufferGeometry();

            //计算新几何体的参数
            int vertices_len = 0;
            int index_len = 0;
            foreach (BufferGeometry bg in geos)
            {
                if (bg.attributes.Count == 0)
                    continue;
                vertices_len += bg.attributes["position"].array.Length;
                if (bg.index != null)
                    index_len += bg.index.intArray.Length;
            }
            geo.setAttribute("position", new Float32BufferAttribute(vertices_len, 3, false), false);
            Uint32BufferAttribute idx = new Uint32BufferAttribute(index_len, 1, false);
            geo.setIndex(idx, false);

            int vnIndex = 0;
            int idxIndex = 0;
            double[] vertices_array = geo.attributes["position"].array;
            int[] idx_array = geo.index.intArray;
            foreach (BufferGeometry bg in geos)
            {
                if (bg.attributes.Count == 0)
                    continue;
                double[] vertices = bg.attributes["position"].array;
                int vertexOffset = vnIndex / 3;
                if (bg.index != null)
                {
                    int[] idxs = bg.index.intArray;
                    for (int j = 0; j < idxs.Length; j++)
                    {
                        idx_array[idxIndex + j] = idxs[j] + vertexOffset;
                    }
                    idxIndex += idxs.Length;
                }

                for (int i = 0; i < vertices.Length; i += 3)
                {
                    vertices_array[vnIndex + i] = vertices[i];
                    vertices_array[vnIndex + i + 1] = vertices[i + 1];
                    vertices_array[vnIndex + i + 2] = vertices[i + 2];
                }
                vnIndex += vertices.Length;
            }
            if (geo.index.intArray.Length == 0)
                geo.index = null;

            return geo;
        }

        /// <summary>
        /// 转换到2维上
        /// </summary>
        /// <param name="points"></param>
        /// <returns></returns>
        public static ListEx<Vector2> point3dTo2d(ListEx<Vector3> points)
        {
            // Projects the points to 2D by dropping the axis that the plane of the first three
            // points faces most. That plane's normal is AB × BC, and the coordinate with the
            // largest absolute normal component is dropped, with ties preferring X, then Y. Fewer
            // than three points give an empty list. Example: (0,0,0), (1,0,0), (1,1,0) have normal
            // (0,0,1), so every point maps to (X, Y).
            ListEx<Vector2> pointList = new ListEx<Vector2>();
            if (points.Count < 3)
            {
                return pointList;
            }
            Vector3 pA = points[0];
            Vector3 pB = points[1];
            Vector3 pC = points[2];
            Vector3 AB = pB.Clone().Sub(pA).Normalize();
            Vector3 BC = pC.Clone().Sub(pB).Normalize();
            Vector3 refNorm = AB.Clone().Cross(BC).Normalize();
            double maxNorm = Math.Max(Math.Abs(refNorm.X), Math.Max(Math.Abs(refNorm.Y), Math.Abs(refNorm.Z)));
            bool dropX = false, dropY = false; //默认dropZ
            if (Math.Abs(refNorm.X) == maxNorm) dropX = true;
            else if (Math.Abs(refNorm.Y) == maxNorm) dropY = true;
            for (int i = 0; i < points.Count; i++)
            {
                Vector3 p = points[i];
                Vector2 v2 = dropX ? new Vector2(p.Z, p.Y) : (dropY ? new Vector2(p.X, p.Z) : new Vector2(p.X, p.Y));
                pointList.Add(v2);
            }
            return pointList;
        }

        /// <summary>
        /// 判断顺逆时针，暂时只支持轴对齐平面上的矩形
        /// </summary>
        /// <param name="pointList"></param>
        /// <returns></returns>
        public static bool isRevese(ListEx<Vector2> pointList)
        {
            // Decides winding from one corner that must be convex: the point with the largest X,
            // taking the smallest Y among ties. A positive 2D cross of its incoming and outgoing
            // edge directions returns false; otherwise the result is true. Example: (0,0), (1,0),
            // (1,1), (0,1) picks (1,0), whose edges (1,0) then (0,1) cross to 1, so the result is
            // false.
            Vector2 pt_target = null;
            int index = -1;
            bool isClose = false;
            Vector2 popPt = new Vector2();
            // A closing point that matches the first per GeoUtil.Vec2EQ is popped so it is not
            // scanned as a second copy. It is pushed back before any return, so the caller's list
            // ends unchanged.
            if (GeoUtil.Vec2EQ(pointList[0], pointList[pointList.Length - 1], 1))
            {
                popPt = pointList.Pop();
                isClose = true;
            }
            int len = pointList.Length;
            for (int i = 0; i < len; i++)
            {
                Vector2 pt = pointList[i];
                if (pt_target == null)
                {
                    pt_target = pt.Clone();
                    index = i;
                }
                else
                {
                    if (pt.X > pt_target.X)
                    {
                        pt_target = pt.Clone();
                        index = i;
                    }
                    else if (pt.X == pt_target.X)
                    {
                        if (pt.Y < pt_target.Y)
                        {
                            pt_target = pt.Clone();
                            index = i;
                        }
                    }
                }
            }

            if (isClose)
            {
                //补回来
                pointList.Push(popPt);
            }

            // index stays −1 only when no points remain after the pop.
            if (index < 0)
                return true;
            Vector2 pc = pointList[index];//中点
            // Neighbours wrap modulo len, the count without the closing point, so the first and
            // last distinct points are adjacent.
            Vector2 pb = pointList[((index - 1) + len) % len];//前点
            Vector2 pa = pointList[(index + 1) % len];//后点
            Vector2 dir2_a = pc.Clone().Sub(pb).Normalize();
            Vector2 dir2_b = pa.Clone().Sub(pc).Normalize();
            //判断方向
            if (dir2_a.Cross(dir2_b) > 0)
            {
                //顺时针
                return false;
            }
            else
            {
                //逆时针
                return true;
            }
        }
    }
}
