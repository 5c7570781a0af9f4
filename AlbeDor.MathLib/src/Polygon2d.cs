/*
 * Represents a closed polygon as an array of vertices. It answers geometry queries on them:
 * point-in-polygon by ray casting, whether a segment, circle or vertex set lies inside, whether a
 * point is on an edge, and the nearest snap point. It also builds regular polygons as lists of
 * Line2d edges from a corner or from a center. The bounding box and the convexity flag are
 * computed lazily and cached in two fields. ApplyMatrix, Rotate and Reset clear both caches,
 * RotateAround and Mirror clear only the box, and Translate shifts the cached box instead of
 * clearing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// The vertex list is open: the closing edge from the last vertex back to vertex 0 is implied,
    /// and most edge loops here add it themselves through a wrap-around index.
    /// </summary>
    public class Polygon2d : Curve2d
    {
        /// <summary>
        /// 设置Points后IsConvex、BoundingBox的缓存不会自动失效，需调用Reset
        /// </summary>
        public Vector2[] Points { get; set; }
        public Polygon2d()
        {
            // IsClosed is set to true on every instance; SnapPoint depends on it when offering the
            // geometric center.
            Type = Curve2dType.Polygon2d;
            IsClosed = true;
            _boundingBox = null;
        }
        public override void Copy(Curve2d src)
        {
            var polygon = src as Polygon2d;
            // Replaces Points with a new array of cloned vertices and copies Name; src must be a
            // Polygon2d, since the as-cast result is dereferenced directly.
            Points = polygon.Points.Select(p => p.Clone()).ToArray();
            Name = polygon.Name;
        }
        public override Curve2d Clone()
        {
            // The new instance gets Type and IsClosed from the constructor, then Points and Name
            // from Copy.
            var clone = new Polygon2d();
            clone.Copy(this);
            return clone;
        }

        /// <summary>
        /// Null means "not computed yet"; IsConvex fills it on first read.
        /// </summary>
        private bool? _isConvex;
        /// <summary>
        /// Null means "not computed yet"; BoundingBox fills it on first read.
        /// </summary>
        private Box2 _boundingBox;

        //重置缓存的内容，避免数据使用数据缓存的缓存
        public void Reset()
        {
            _boundingBox = null;
            _isConvex = null;
        }
        public Box2 BoundingBox
        {
            get
            {
                if (_boundingBox == null)
                {
                    // Starts from Box2.Empty and grows it to cover every vertex.
                    _boundingBox = Box2.Empty;
                    _boundingBox = _boundingBox.ExpandByPoints(Points);
                }
                return _boundingBox;
            }
        }
        public override Curve2d ApplyMatrix(Matrix3 matrix)
        {
            for (int i = 0; i < Points.Length; i++)
            {
                // Transforms each vertex in place, then Reset drops both caches because they
                // describe the old coordinates.
                Points[i].ApplyMatrix3(matrix);
            }
            Reset();
            return this;
        }

        public Polygon2d Multiply(Matrix3 matrix)
        {
            // Unlike ApplyMatrix, this leaves the current polygon untouched and returns a new one
            // that holds only the transformed points; Name is not carried over.
            Polygon2d TransformPolygon = new Polygon2d
            {
                Points = new Vector2[this.Points.Length]
            };

            for (int i = 0; i < this.Points.Length; i++)
            {
                TransformPolygon.Points[i] = matrix.MultiplyPoint(this.Points[i]);
            }

            return TransformPolygon;
        }

        public bool IsConvex
        {
            get
            {
                if (!_isConvex.HasValue)
                {
                    // GeoUtil.IsConvexPolygon runs once; later reads return the cached result
                    // until Reset clears it.
                    _isConvex = GeoUtil.IsConvexPolygon(Points);
                }
                return _isConvex.Value;
            }
        }

        public override bool ContainPoint(Vector2 point)
        {
            return ContainPoint(Points, point);
        }
        public static bool ContainPoint(Vector2[] polygon, Vector2 point)
        {
            // Even-odd ray casting: a horizontal ray from the test point toward +X toggles c each
            // time it crosses an edge, so an odd count of crossings means inside. j trails i, so
            // the first pass tests the closing edge (last vertex, vertex 0).
            int i, j, nvert = polygon.Length;
            bool c = false;

            double testx = point.X, testy = point.Y;

            for (i = 0, j = nvert - 1; i < nvert; j = i++)
            {
                double xi = polygon[i].X, yi = polygon[i].Y;
                double xj = polygon[j].X, yj = polygon[j].Y;
                // The first test is true only when the edge straddles the ray's y, which also
                // guarantees yi != yj. Because && short-circuits, the division that finds the
                // crossing x never divides by zero on horizontal edges.
                if (((yi > testy) != (yj > testy)) &&
                    (testx < (xj - xi) * (testy - yi) / (yj - yi) + xi))
                    c = !c;
            }
            return c;
        }

        public bool ContainLine(Line2d line)
        {
            return ContainLine(Points, line.Start, line.End);
        }
        public bool ContainLine(Vector2 start, Vector2 end)
        {
            return ContainLine(Points, start, end);
        }

        public static bool ContainLine(Vector2[] polygon, Vector2 start, Vector2 end)
        {
            var polylength = polygon.Length;
            // If the array repeats its first vertex at the end, that duplicate is dropped from the
            // count, so no zero-length closing edge is tested.
            if (polygon.Last().Equals(polygon.First()))
                polylength--;
            for (int i = 0; i < polylength; i++)
            {
                var line1 = polygon[i];
                // The modulo wraps the last index to 0, so the closing edge is checked too.
                // Example: with four distinct vertices the edges are 0-1, 1-2, 2-3, 3-0.
                var line2 = polygon[(i + 1) % polylength];
                // Any non-null result means the segment meets an edge, and the segment is then
                // reported as not contained.
                var intersects = Intersect2d.LineWithLine(line1, line2, start, end);
                if (intersects != null)
                {
                    return false;
                }
            }
            // With no edge crossing, the whole segment lies on one side of the boundary, so
            // testing the start point alone decides containment.
            return ContainPoint(polygon, start);
        }
        public bool ContainPolygon(Vector2[] polygon)
        {
            return ContainPolygon(Points, polygon);
        }
        /// <summary>
        /// 判断一个多边形是否在另一个多边形内
        /// </summary>
        /// <param name="polygonA"></param>
        /// <param name="polygonB"></param>
        /// <returns></returns>
        public static bool ContainPolygon(Vector2[] polygonA, Vector2[] polygonB)
        {
            // Only polygonB's vertices are tested with ContainPoint; an empty polygonB returns
            // true.
            foreach (var pointB in polygonB)
            {
                if (!Polygon2d.ContainPoint(polygonA, pointB))
                {
                    return false;
                }
            }
            return true;
        }

        public static bool ContainCircle(Vector2[] polygon, Vector2 center, double radius)
        {
            // A non-null intersection result means the circle touches the boundary, so it cannot
            // lie fully inside.
            if (Intersect2d.PolygonWithCircle(polygon, center, radius) != null)
            {
                //圆和多边形相交
                return false;
            }
            // With no boundary contact the circle is wholly inside or wholly outside, and its
            // center decides which.
            return ContainPoint(polygon, center);
        }

        public override Curve2d Translate(Vector2 offset)
        {
            for (int i = 0; i < Points.Length; i++)
            {
                // Each vertex is shifted in place with Add.
                Points[i].Add(offset);
            }
            // When a box is cached, its Max and Min get the same Add call instead of being
            // cleared. _isConvex is left as it is.
            _boundingBox?.Max.Add(offset);
            _boundingBox?.Min.Add(offset);
            return this;
        }

        public override Curve2d RotateAround(Vector2 basePoint, double angle)
        {
            for (int i = 0; i < Points.Length; i++)
            {
                // Vertices are rotated in place; only the bounding-box cache is cleared afterward,
                // and _isConvex keeps its value.
                Points[i].RotateAround(basePoint, angle);
            }
            this._boundingBox = null;
            return this;
        }
        public override Curve2d Mirror(Vector2 axisStart, Vector2 axisDir)
        {
            for (int i = 0; i < Points.Length; i++)
            {
                // Mirrors each vertex in place; as in RotateAround, only _boundingBox is cleared.
                Points[i].Mirror(axisStart, axisDir);
            }
            _boundingBox = null;
            return this;
        }
        public override Curve2d newMirror(Vector2 axisStart, Vector2 axisDir)
        {
            return this;
        }

        public override Curve2d Rotate(Vector2 basePoint, double rotateAngle)
        {
            // Builds one rotation matrix about basePoint and applies it to a clone of each vertex,
            // so Points is replaced by a new array rather than changed in place.
            Matrix3 rotateMatrix3 = Matrix3.RotateInRadian(rotateAngle, basePoint);
            List<Vector2> Points = new List<Vector2>();
            foreach (var point in this.GetPoints())
            {
                Vector2 p = rotateMatrix3.MultiplyPoint(point.Clone());
                Points.Add(p);
            }
            this.Points = Points.ToArray();
            // The new array has new coordinates, so both caches are cleared.
            Reset();
            return this;
        }

        public override Curve2d Move(Vector2 startPoint, Vector2 endPoint)
        {
            return this;
        }

        public override Curve2d Move(Vector2 moveVector)
        {
            return this;
        }

        public override Curve2d Scale(Vector2 basePoint, double scaleFactor)
        {
            return this;
        }
        public override Curve2d Scale(double scaleFactor, Matrix3 matrix3)
        {
            return this;
        }
        public override Curve2d Scale(Vector2 basePoint, Vector2 scaleVector, Box2 box2)
        {
            return this;
        }

        public override Vector2[] GetPoints(int div = 5, double scaleInFuture = 1.0)
        {
            // div and scaleInFuture are not used. The result is a new array of Clone() values, so
            // changing the returned array does not change Points.
            return Points.Select(p => p.Clone()).ToArray();
        }
        public Vector2[] GetClosePoints()
        {
            // Returns n + 1 points with vertex 0 repeated at the end, which makes the closing edge
            // explicit. An empty Points array makes Points[0] throw IndexOutOfRangeException.
            var points = new Vector2[Points.Length + 1];
            for (int i = 0; i < Points.Length; i++)
            {
                points[i] = Points[i].Clone();
            }
            points[Points.Length] = Points[0].Clone();
            return points;
        }
        public override bool IsPointOn(Vector2 point, double epsilon = 0.001)
        {
            for (int i = 0; i < Points.Count(); i++)
            {
                Vector2 first_index;
                // On the last index the edge wraps to Points[0], so the closing edge is tested as
                // well.
                if ((i + 1) == Points.Count())
                {
                    first_index = Points[0];
                }
                else
                {
                    first_index = Points[i + 1];
                }
                Line2d line2d = new Line2d(Points[i], first_index);
                // Returns on the first edge that reports the point within epsilon; if no edge
                // does, the result is false.
                if (line2d.IsPointOn(point, epsilon))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 创建正多边形
        /// </summary>
        /// <param name="sides">边数</param>
        /// <param name="FirstPoint">第一个点(变换的基点)</param>
        /// <param name="SecondPoint">指向的点，决定边长和旋转角度</param>
        /// <returns></returns>
        public static List<Curve2d> CreateSide(int sides, Vector2 FirstPoint, Vector2 SecondPoint)
        {

            // Fewer than three sides gives null rather than an empty list.
            if (sides < 3)
            {
                return null;
            }
            // The distance between the two points becomes the side length; the direction from
            // FirstPoint to SecondPoint is applied later as a rotation.
            double distance = Vector2.Distance(FirstPoint, SecondPoint);
            // 正多边形的外角
            double exteriorAngle = 2 * System.Math.PI / sides;

            List<Curve2d> Curve2ds = new List<Curve2d>();

            Vector2 p_first = FirstPoint;

            // 逐个创建多边形的顶点
            //绘制正多边形 
            for (int i = 0; i < sides; i++)
            {
                // 计算当前顶点的角度
                double angle = i * exteriorAngle;
                // 计算顶点坐标
                double x = p_first.X + distance * System.Math.Cos(angle);
                // Walks the outline edge by edge from FirstPoint, turning by 2π/sides each step,
                // so the first edge points along +X. Example: sides = 4 and distance 2 with
                // FirstPoint at the origin gives corners (0,0), (2,0), (2,2), (0,2), and back to
                // (0,0).
                double y = p_first.Y + distance * System.Math.Sin(angle);


                //將每個點連成線
                Line2d line2d = new Line2d();
                line2d.Start = p_first;
                line2d.End = new Vector2(x, y);
                Curve2ds.Add(line2d);


                // The end of this edge is the start of the next one.
                p_first = line2d.End;
            }
            // The angle that Vector2.GetAngle returns for FirstPoint and SecondPoint is used to
            // rotate the finished outline about FirstPoint.
            double Rrorate = Vector2.GetAngle(FirstPoint, SecondPoint);
            //绘制多边形，设定旋转方向
            List<Curve2d> curve2ds = new List<Curve2d>();
            if (Curve2ds != null)
            {
                foreach (Curve2d c in Curve2ds)
                {
                    Matrix3 matrix = Matrix3.RotateInRadian(Rrorate, FirstPoint);
                    var s = matrix.MultiplyPoint((c as Line2d).Start);
                    var e = matrix.MultiplyPoint((c as Line2d).End);
                    Line2d l = new Line2d();
                    l.Start = s; l.End = e;
                    curve2ds.Add(l);
                }
            }
            Curve2ds = curve2ds;
            return Curve2ds;
        }

        public static List<Curve2d> ICreateCenter(int sides, Vector2 CenterPoint, double RadiusLength, Vector2 secc)
        {
            // Returns null for fewer than three sides or a radius that is not positive.
            if (sides < 3 || RadiusLength <= 0)
            {
                return null;
            }
            //存储所有顶点
            List<Vector2> allpoints = new List<Vector2>();
            // 正多边形的外角
            double exteriorAngle = 2 * System.Math.PI / sides;
            for (int i = 0; i < sides; i++)
            {
                // 计算当前顶点的角度
                double angle = i * exteriorAngle;
                // 计算顶点坐标
                double x = CenterPoint.X + RadiusLength * System.Math.Cos(angle);
                // Vertices lie on a circle of radius RadiusLength around CenterPoint, at angles
                // i·2π/sides starting on +X, so RadiusLength is the distance from center to
                // corner.
                double y = CenterPoint.Y + RadiusLength * System.Math.Sin(angle);
                allpoints.Add(new Vector2(x, y));
            }
            List<Curve2d> Curve2ds = new List<Curve2d>();

            //绘制正多边形
            for (int i = 0; i < sides - 1; i++)
            {
                Line2d line = new Line2d();
                line.Start = allpoints[i];
                line.End = allpoints[i + 1];
                Curve2ds.Add(line);
                // On the last loop pass (i = sides - 2), a closing edge from the last vertex back
                // to vertex 0 is added. Example: for sides = 3 the edges are 0-1, 1-2 and then
                // 2-0.
                if (i + 2 == sides)
                {
                    Line2d line2 = new Line2d();
                    line2.Start = allpoints[i + 1];
                    line2.End = allpoints[0];
                    Curve2ds.Add(line2);
                }
            }

            // The whole outline is then turned about CenterPoint by the angle that
            // Vector2.GetAngle returns for CenterPoint and secc.
            double Rrorate = Vector2.GetAngle(CenterPoint, secc);
            //绘制多边形，设定旋转方向
            List<Curve2d> curve2ds = new List<Curve2d>();
            if (Curve2ds != null)
            {
                foreach (Curve2d c in Curve2ds)
                {
                    Matrix3 matrix = Matrix3.RotateInRadian(Rrorate, CenterPoint);
                    var s = matrix.MultiplyPoint((c as Line2d).Start);
                    var e = matrix.MultiplyPoint((c as Line2d).End);
                    Line2d l = new Line2d();
                    l.Start = s; l.End = e;
                    curve2ds.Add(l);
                }
            }
            Curve2ds = curve2ds;
            return Curve2ds;
        }
        public static List<Curve2d> ICRreateCenter(int sides, Vector2 CenterPoint, double RadiusLength)
        {
            // Same construction as ICreateCenter without the final rotation, so the first vertex
            // stays on +X from the center.
            if (sides < 3 || RadiusLength <= 0)
            {
                return null;
            }
            //存储所有顶点
            List<Vector2> allpoints = new List<Vector2>();
            // 正多边形的外角
            double exteriorAngle = 2 * System.Math.PI / sides;
            for (int i = 0; i < sides; i++)
            {
                // 计算当前顶点的角度
                double angle = i * exteriorAngle;
                // 计算顶点坐标
                double x = CenterPoint.X + RadiusLength * System.Math.Cos(angle);
                double y = CenterPoint.Y + RadiusLength * System.Math.Sin(angle);
                allpoints.Add(new Vector2(x, y));
            }
            List<Curve2d> Curve2ds = new List<Curve2d>();

            //绘制正多边形
            for (int i = 0; i < sides - 1; i++)
            {
                Line2d line = new Line2d();
                line.Start = allpoints[i];
                line.End = allpoints[i + 1];
                Curve2ds.Add(line);
                if (i + 2 == sides)
                {
                    Line2d line2 = new Line2d();
                    line2.Start = allpoints[i + 1];
                    line2.End = allpoints[0];
                    Curve2ds.Add(line2);
                }
            }
            return Curve2ds;
        }
        public static List<Curve2d> CCreateCenter(int sides, Vector2 CenterPoint, double RadiusLength, Vector2 secc)
        {
            //正多边形圆半径逆推边长
            if (sides < 3 || RadiusLength <= 0)
            {
                return null;
            }
            //存储所有顶点
            List<Vector2> allpoints = new List<Vector2>();
            // 正多边形的外角
            double exteriorAngle = 2 * System.Math.PI / sides;
            //计算半径
            double angleRadians = exteriorAngle / 2;
            // Here RadiusLength is the distance from the center to the middle of each side. The
            // corner radius is therefore RadiusLength / cos(π/sides). Example: sides = 4 and
            // RadiusLength 1 give a corner radius of about 1.414.
            double radianLengthr = RadiusLength / System.Math.Cos(angleRadians);
            for (int i = 0; i < sides; i++)
            {
                // 计算当前顶点的角度
                double angle = i * exteriorAngle + System.Math.PI / sides;
                // 计算顶点坐标
                double x = CenterPoint.X + radianLengthr * System.Math.Cos(angle);
                // The extra π/sides offset places corners between the axes, so side midpoints land
                // on the axis directions. In the four-sided example, corners are at (1,1), (-1,1),
                // (-1,-1) and (1,-1).
                double y = CenterPoint.Y + radianLengthr * System.Math.Sin(angle);
                allpoints.Add(new Vector2(x, y));
            }
            List<Curve2d> Curve2ds = new List<Curve2d>();
            //绘制正多边形
            for (int i = 0; i < sides - 1; i++)
            {
                Line2d line = new Line2d();
                line.Start = allpoints[i];
                line.End = allpoints[i + 1];
                Curve2ds.Add(line);
                if (i + 2 == sides)
                {
                    Line2d line2 = new Line2d();
                    line2.Start = allpoints[i + 1];
                    line2.End = allpoints[0];
                    Curve2ds.Add(line2);
                }
            }
            double Rrorate = Vector2.GetAngle(CenterPoint, secc);
            //绘制多边形，设定旋转方向
            List<Curve2d> curve2ds = new List<Curve2d>();
            if (Curve2ds != null)
            {
                foreach (Curve2d c in Curve2ds)
                {
                    Matrix3 matrix = Matrix3.RotateInRadian(Rrorate, CenterPoint);
                    var s = matrix.MultiplyPoint((c as Line2d).Start);
                    var e = matrix.MultiplyPoint((c as Line2d).End);
                    Line2d l = new Line2d();
                    l.Start = s; l.End = e;
                    curve2ds.Add(l);
                }
            }
            Curve2ds = curve2ds;
            return Curve2ds;
        }
        public static List<Curve2d> CCRreateCenter(int sides, Vector2 CenterPoint, double RadiusLength)
        {
            //正多边形圆半径逆推边长
            if (sides < 3 || RadiusLength <= 0)
            {
                return null;
            }
            //存储所有顶点
            List<Vector2> allpoints = new List<Vector2>();
            // 正多边形的外角
            double exteriorAngle = 2 * System.Math.PI / sides;
            //计算半径
            double angleRadians = exteriorAngle / 2;
            // Same inscribed-radius construction as CCreateCenter without the final rotation.
            double radianLengthr = RadiusLength / System.Math.Cos(angleRadians);
            for (int i = 0; i < sides; i++)
            {
                // 计算当前顶点的角度
                double angle = i * exteriorAngle + System.Math.PI / sides;
                // 计算顶点坐标
                double x = CenterPoint.X + radianLengthr * System.Math.Cos(angle);
                double y = CenterPoint.Y + radianLengthr * System.Math.Sin(angle);
                allpoints.Add(new Vector2(x, y));
            }
            List<Curve2d> Curve2ds = new List<Curve2d>();
            //绘制正多边形
            for (int i = 0; i < sides - 1; i++)
            {
                Line2d line = new Line2d();
                line.Start = allpoints[i];
                line.End = allpoints[i + 1];
                Curve2ds.Add(line);
                if (i + 2 == sides)
                {
                    Line2d line2 = new Line2d();
                    line2.Start = allpoints[i + 1];
                    line2.End = allpoints[0];
                    Curve2ds.Add(line2);
                }
            }
            return Curve2ds;
        }

        public override List<Curve2d> BreakLineByPoints(List<Vector2> ps)
        {
            var result = new List<Curve2d>();
            for (int i = 0; i < Points.Length; i++)
            {
                int next_index = i + 1;
                // The last vertex pairs with vertex 0, so the closing edge is split too.
                if (next_index == Points.Length)
                {
                    next_index = 0;
                }
                Vector2 startPoint = Points[i];
                Vector2 endPoint = Points[next_index];
                Line2d line = new Line2d(startPoint, endPoint);
                // Each edge is split by Line2d.BreakLineByPoints, and the pieces are appended in
                // edge order, starting from the edge at vertex 0.
                List<Curve2d> curves = line.BreakLineByPoints(ps);
                result.AddRange(curves);
            }
            return result;
        }


        /// <summary>
        /// 多边形辅助捕捉
        /// </summary>
        /// <param name="curPoint"></param>
        /// <param name="prePoints"></param>
        /// <param name="maxDistance"></param>
        /// <param name="snapPointType"></param>
        /// <param name="testPoly"></param>
        /// <returns></returns>
        public override (SnapPointType, Vector2) SnapPoint(Vector2 curPoint, List<Vector2> prePoints, double maxDistance, SnapPointType snapPointType, Polygon2d testPoly = null)
        {
            var result = new CustomDictionary<Vector2, SnapPointType>();
            // Every edge is tested here, including the closing edge from the last vertex to
            // vertex 0.
            for (int i = 0; i < Points.Length; i++)
            {
                // Each edge gives one candidate, keyed by its snap point with its snap type as the
                // value.
                var (surtype, snapPoint) = new Line2d(Points[i], Points[(i + 1) % Points.Length]).SnapPoint(curPoint, prePoints, maxDistance, snapPointType);
                result.Add(snapPoint, surtype);
            }
            //如果多边形是闭合多边形
            if (snapPointType.Has(SnapPointType.GeometricCenter) && IsClosed)
            {
                //获取包围盒
                var box = BoundingBox;
                // The bounding-box center is offered as the geometric center only when the flag is
                // requested and it lies within maxDistance of the cursor.
                if (Vector2.Distance(box.Center, curPoint) <= maxDistance)
                {
                    result.Add(box.Center, SnapPointType.GeometricCenter);
                }
            }
            //如果字典数量大于0 按照 距离匹配度从低到高排序
            if (result.Count > 0)
            {
                // Among all candidates, the one nearest to curPoint wins.
                var order = result.OrderBy(k => k.Key.DistanceTo(curPoint));
                return (order.First().Value, order.First().Key);
            }
            // This fallback runs only when no candidate was collected, as with an empty Points
            // array.
            return base.SnapPoint(curPoint, prePoints, maxDistance, snapPointType);
        }
    }
}
