/*
 * Models a 2D line segment as two Vector2 ends and provides its geometry: lengths and angles,
 * projections and feet, side and on-segment tests, intersections, transforms, splitting, rounded
 * corners, snapping and differences between collinear segments. Most static helpers take raw
 * points, and the instance methods pass Start and End to them. Transform methods change this
 * instance and return it. Mid is not stored: it is worked out from Start and End on every read.
 * Some tests treat the segment as an infinite line (PointProjection, DistanceTo, GetIntersection,
 * IsPointOnLine), while others limit it to the segment (IsPointOn, PointToCurveDistance,
 * SortPoints). Several tolerances are compared with cross products or determinants rather than
 * with distances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using static System.Math;

namespace AlbeDor.MathLib
{
    public class Line2d : Curve2d, IPointToCurveDistance
    {

        //位置
        [JsonInclude]
        public Vector2 Start = new Vector2();
        [JsonInclude]
        public Vector2 End = new Vector2();
        /// <summary>
        /// Start与End的中点
        /// </summary>
        [JsonInclude]
        public Vector2 Mid { get => Start == null || End == null ? null : (Start + End) / 2; set { } }

        public override bool IsClosed => base.IsClosed;


        /// <summary>
        /// 直线的方向角（以度为单位），范围 [-180,180]
        /// </summary>
        public Double Angle => (End - Start).Angle();



        /// <summary>
        /// 构建Line2d不能使用Init()，顶点数组里没有元素，使用的话，若用Clone，会克隆出相同的的端点
        /// </summary>
        public Line2d()
        {
            // A bare Line2d keeps the fresh default vectors from the field initializers until a
            // caller assigns Start and End.
            isClosed = false;
            Type = Curve2dType.Line2d;
        }
        /// <summary>
        /// 构造直线 若相同按无法定义方向情况处理
        /// </summary>
        /// <param name="start">起点</param>
        /// <param name="end">终点</param>
        public Line2d(Vector2 start, Vector2 end) : this()
        {
            // The caller's point objects are kept as they are, not copied. Pass clones if the
            // caller will go on changing them.
            Start = start;
            End = end;
            Mid = (start + end) / 2;
        }

        /// <summary>方向</summary>
        [JsonIgnore]
        public Vector2 Dir => (End - Start).Normalize();

        /// <summary>线长</summary>
        [JsonIgnore]
        public override double Length => (End - Start).Length();

        /// <summary>线长的平方</summary>
        [JsonIgnore]
        public Double LengthSq => (End - Start).LengthSq();

        /// <summary>
        /// Snaps each coordinate to the nearest multiple of integer. Convert.ToInt32 rounds halves
        /// to even: with integer 10, X 27 gives 2.7→3→30, and X 25 gives 2.5→2→20. An integer of 0
        /// makes the division infinite, and Convert then throws OverflowException.
        /// </summary>
        public override Curve2d SetIntEger(int integer)
        {
            int startx = Convert.ToInt32(Start.X / integer) * integer;
            int starty = Convert.ToInt32(Start.Y / integer) * integer;
            int endx = Convert.ToInt32(End.X / integer) * integer;
            int endy = Convert.ToInt32(End.Y / integer) * integer;
            Start = new Vector2(startx, starty);
            End = new Vector2(endx, endy);
            return this;
        }
        /// <summary>
        /// 复制直线
        /// </summary>
        /// <param name="src"></param>
        public override void Copy(Curve2d src)
        {
            // src is cast with as, so a src that is not a Line2d leaves line null and the next
            // line throws. The ends are cloned, so the two lines share no point objects
            // afterwards.
            Line2d line = src as Line2d;
            this.Start = line.Start.Clone();
            this.End = line.End.Clone();
            this.Mid = line.Mid.Clone();
            this.Name = line.Name;
        }

        /// <summary>
        /// 克隆直线
        /// </summary>
        /// <returns></returns>
        public override Curve2d Clone()
        {
            // Copy clones the endpoints, so the result can be transformed without moving this
            // line.
            var ret = new Line2d();
            ret.Copy(this);
            return ret;
        }

        public override bool Equals(object obj)
        {
            // Two lines are equal only when Start matches Start and End matches End through
            // Vector2 equality. The same segment drawn in the opposite direction is therefore not
            // equal, and a non-Line2d obj gives false unless this Start is null.
            Line2d other = obj as Line2d;
            if (Equals(other?.Start, this.Start))
                if (Equals(other?.End, this.End))
                    return true;
            return false;
        }
        /// <summary>根据直线上两个不同的点计算直线投影点</summary>
        public Vector2 PointProjection(Vector2 p)
        {
            return PointProjection(p, this.Start, this.End);
        }
        /// <summary>获取两根直线的夹角</summary>
        public double GetAngle(Line2d line2)
        {
            // Returns the unsigned angle between the two direction vectors, from 0 to 180 degrees,
            // without regard to where the lines lie. For example, (1,0) against (0,1) gives a dot
            // product of 0, so 90. Opposite directions give 180, not 0.
            var ax = this.Start.X;
            var ay = this.Start.Y;
            var bx = this.End.X;
            var by = this.End.Y;

            var cx = line2.Start.X;
            var cy = line2.Start.Y;
            var dx = line2.End.X;
            var dy = line2.End.Y;

            //向量Start2 - Start1、向量End2 - End1
            var xx = bx - ax;
            var yy = by - ay;
            var zx = dx - cx;
            var zy = dy - cy;

            //两个向量点积
            var xa = xx * zx + yy * zy;
            //向量的模计算
            var xlen1 = Math.Sqrt((xx * xx + yy * yy));
            // When either line has zero length the product of lengths is 0 and the ratio is NaN.
            // The clamp does not remove NaN, so the result is NaN.
            var xlen2 = Math.Sqrt((zx * zx + zy * zy));
            //计算夹角
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, xa / (xlen1 * xlen2)))) * 180 / Math.PI;
        }

        /// <summary>根据直线上两个不同的点计算直线投影点</summary>
        public static Vector2 PointProjection(Vector2 p, Vector2 start, Vector2 end)
        {
            // Projects p onto the infinite line through start and end, with no limit to the
            // segment. For start (0,0), end (2,0) and p (5,3): ab = (1,0) and ax = 5, so the
            // result is (5,0), past end.
            Vector2 ap = p - start;
            Vector2 ab = (end - start).Normalize(); //方向
            double ax = Vector2.Dot(ap, ab);//标量
            return start + ab * ax;
        }

        /// <summary>获取一条线相当于起点或者终点沿着另外一个点的垂直方向旋转一定的角度（顺时针方向或逆时针）后的方向向量</summary>
        /// <param name="rotateAngle">旋转的角度（以角度为单位）</param>
        /// <param name="startToEnd">是否用起点到终点的连线进行旋转</param>
        /// <param name="clockwiseRotation">是否顺时针旋转</param>
        /// <returns>返回方向向量</returns>
        public Vector2 GetRotatedDirec(double rotateAngle, bool startToEnd = true, bool clockwiseRotation = false)
        {
            // Both points are cloned, so the rotation never moves this line's own ends.
            Matrix3 mat = new Matrix3();
            Vector2 newStart = Start.Clone();
            Vector2 rotatePt = End.Clone();

            // By default Start is the pivot and End is rotated. With startToEnd false the roles
            // swap and the direction points away from End.
            if (!startToEnd)
            {
                newStart = End.Clone();
                rotatePt = Start.Clone();
            }
            // The angle is in degrees and converted to radians. Clockwise rotation only negates
            // it, so which way a positive angle turns follows Matrix3.RotateInRadian.
            if (!clockwiseRotation)
            {
                mat = Matrix3.RotateInRadian(rotateAngle * Math.PI / 180, newStart);
            }
            else
            {
                mat = Matrix3.RotateInRadian(-rotateAngle * Math.PI / 180, newStart);
            }

            // Takes the rotated point minus the pivot and normalizes it, giving a unit direction
            // rather than a point.
            return (mat.MultiplyPoint(rotatePt) - newStart).Normalize();
        }

        /// <summary>对直线应用变换矩阵</summary>
        public Line2d ApplyMatrix(Matrix3 matrix) => (Line2d)ApplyMatrixCore(matrix);
        protected override Curve2d ApplyMatrixCore(Matrix3 matrix)
        {
            // Changes this line in place and returns it, so ApplyMatrix and TransformBy both alter
            // the caller's object.
            this.Start = matrix.MultiplyPoint(this.Start);
            this.End = matrix.MultiplyPoint(this.End);
            return this;
        }
        public override Curve2d TransformBy(Matrix3 matrix)
        {
            // Same as ApplyMatrix; the returned value is this same instance.
            ApplyMatrix(matrix);
            return this;
        }
        public int PointLocation(Vector2 point)
        {
            return PointLocation(point, Start, End);
        }
        /// <summary>
        /// 判断两根直线是否平行
        /// </summary>
        /// <param name="lineB"></param>
        /// <returns></returns>
        public bool IsParallel(Line2d lineB)
        {
            return IsParallel(this, lineB);
        }
        /// <summary>
        /// 判断两根直线是否平行
        /// </summary>
        /// <param name="lineA"></param>
        /// <param name="lineB"></param>
        /// <returns></returns>
        public static bool IsParallel(Line2d lineA, Line2d lineB)
        {
            // Decides parallelism from coordinates and slopes. It first checks exactly equal X
            // values (both lines vertical) and then exactly equal Y values (both horizontal).
            double aX1 = lineA.Start.X, aX2 = lineA.End.X, bX1 = lineB.Start.X, bX2 = lineB.End.X
                , aY1 = lineA.Start.Y, aY2 = lineA.End.Y, bY1 = lineB.Start.Y, bY2 = lineB.End.Y;
            if (aX1.Equals(aX2) && bX1.Equals(bX2))
            {
                return true;
            }
            if (aY1.Equals(aY2) && bY1.Equals(bY2))
            {
                return true;
            }
            // A vertical line gives an infinite slope here. When only one line is vertical the
            // slope difference is infinite and the result is false.
            var aK = (lineA.End.Y - lineA.Start.Y) / (lineA.End.X - lineA.Start.X);
            var bK = (lineB.End.Y - lineB.Start.Y) / (lineB.End.X - lineB.Start.X);
            // Slopes are compared with an absolute tolerance of 1e-12. For example, slopes 2 and
            // 2+1e-10 count as not parallel.
            if (Math.Abs(aK - bK) <= 1.0e-12)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 判断点是否在直线的左侧、右侧
        /// </summary>
        /// <param name="point"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns>0在直线上，1和-1分别表示在直线的两侧</returns>
        public static int PointLocation(Vector2 point, Vector2 start, Vector2 end)
        {
            // The expression is the negative of the cross product (end-start)×(point-start). For
            // start (0,0), end (1,0) and point (0,1) it gives -1, so -1; with the Y axis pointing
            // up, -1 means the left side and 1 the right. Values that MathEx.FloatEQ treats as 0
            // give 0.
            var p1 = end;
            var p2 = start;
            var angle = (p1.Y - p2.Y) * point.X + (p2.X - p1.X) * point.Y + p1.X * p2.Y - p2.X * p1.Y;
            if (MathEx.FloatEQ(angle, 0))
            {
                return 0;
            }
            else if (angle > 0)
            {
                return 1;
            }
            else
            {
                return -1;
            }
        }
        public static bool IsPointOnLine(Vector2 point, Line2d line2d, double es = 1e-9)
        {
            Vector2 p1 = line2d.Start;
            Vector2 p2 = line2d.End;
            // Tests against the infinite line with a raw cross product, so es scales with the
            // segment length and is not a distance. For example, p1 (0,0), p2 (10,0) and point
            // (5,1e-10) give 10×1e-10 = 1e-9, which is not below 1e-9, so the result is false.
            return Math.Abs((p2.X - p1.X) * (point.Y - p1.Y) - (p2.Y - p1.Y) * (point.X - p1.X)) < es;
        }
        /// <summary>
        /// 两根线将直线分成三段的实现
        /// </summary>
        /// <param name="line">直线</param>
        /// <param name="cline1">线1</param>
        /// <param name="cline2">线2</param>
        /// <param name="eps">精度</param>
        /// <returns></returns>
        public static List<Line2d> BreakLineBy2line(Line2d line, Line2d cline1, Line2d cline2, double eps = 0.0001)
        {
            // Cuts line where it meets cline1 and cline2 and keeps the outer parts. It returns two
            // pieces when both cutters meet it, one piece when only one does, and an empty list
            // when neither does.
            var ret = new List<Line2d>();
            //直线与两根线的交点
            var p1 = Intersect2d.LineWithLine(line, cline1, eps);
            var p2 = Intersect2d.LineWithLine(line, cline2, eps);
            // pb is the crossing nearer Start and pa the farther one. The pieces are Start→pb and
            // pa→End, and the middle stretch between the cutters is dropped.
            if (p1 != null && p2 != null)
            {
                var pa = p1;
                var pb = p2;
                if (line.Start.DistanceTo(p1) < line.Start.DistanceTo(p2))
                {
                    pa = p2;
                    pb = p1;
                }
                // These pieces hold line.Start and line.End themselves, not clones, unlike the
                // one-cut branches below.
                var line1 = new Line2d() {Start=line.Start,End=pb};
                var line2 = new Line2d() { Start = pa, End = line.End };
                ret.Add(line1); ret.Add(line2);
            }
            else if (p1 != null && p2 == null)
            {
                //将另外一个端点投影到cline2上
                p2 = Intersect2d.XLineWithXLine(line.Start, line.Dir, cline2.Start, cline2.Dir);
                // The missing crossing is found on the infinite lines. If it falls nearer Start,
                // the part from the real cut to End is kept; otherwise the part from Start to the
                // cut is kept.
                if (line.Start.DistanceTo(p2) < line.End.DistanceTo(p2))
                {
                    var line1 = new Line2d() { Start = p1, End = line.End.Clone() };
                    ret.Add(line1);
                }
                else
                {
                    var line2 = new Line2d() { Start = line.Start.Clone(), End = p1 };
                    ret.Add(line2); 
                }
            }
            else if (p1 == null && p2 != null)
            {
                // Mirror image of the branch above, with the roles of cline1 and cline2 swapped.
                p1 = Intersect2d.XLineWithXLine(line.Start, line.Dir, cline1.Start, cline1.Dir);
                if (line.Start.DistanceTo(p1) < line.End.DistanceTo(p1))
                {
                    var line1 = new Line2d() { Start = p2, End = line.End.Clone() };
                    ret.Add(line1);
                }
                else
                {
                    var line2 = new Line2d() { Start = line.Start.Clone(), End = p2 };
                    ret.Add(line2);
                }
            }
            return ret;
        }
        #region 以下为从CAD中改写得到的代码
        /// <summary>
        /// 直线平移
        /// </summary>
        /// <param name="offset">偏移量</param>
        /// <returns></returns>
        public override Curve2d Translate(Vector2 offset)
        {
            // The ends are moved as new point objects, as Arc2d does, so a segment sharing point
            // objects with this one, such as a neighbouring BreakLineByPoints piece, stays put.
            Start = Start.Clone().Add(offset);
            End = End.Clone().Add(offset);
            Mid.Add(offset);
            return this;
        }

        /// <summary>
        /// 绕指定点按指定角度旋转(弧度制)
        /// </summary>
        /// <param name="basePoint">旋转基点</param>
        /// <param name="angle">旋转角度</param>
        /// <returns></returns>
        public override Curve2d RotateAround(Vector2 basePoint, double angle)
        {
            // The angle is in radians. The ends are replaced by rotated clones, so lines sharing
            // the old point objects do not move.
            Start = Start.Clone().RotateAround(basePoint, angle);
            End = End.Clone().RotateAround(basePoint, angle);
            Mid.RotateAround(basePoint, angle);

            return this;
        }

        /// <summary>
        /// 以镜像对称轴镜像
        /// </summary>
        /// <param name="axisStart">镜像对称轴起点</param>
        /// <param name="axisDir">镜像对称轴方向</param>
        /// <returns></returns>
        public override Curve2d Mirror(Vector2 axisStart, Vector2 axisDir)
        {
            // The ends are replaced by mirrored clones, as in RotateAround, so shared point
            // objects stay put.
            Start = Start.Clone().Mirror(axisStart, axisDir);
            End = End.Clone().Mirror(axisStart, axisDir);
            Mid.Mirror(axisStart, axisDir);

            return this;
        }
        /// <summary>
        /// 以镜像对称轴镜像
        /// </summary>
        /// <param name="axisStart">镜像对称轴起点</param>
        /// <param name="axisDir">镜像对称轴方向</param> 
        /// <returns></returns>
        public override Curve2d newMirror(Vector2 axisStart, Vector2 axisDir)
        {
            // Reflects clones of the ends through the mirror matrix. The temporary Line2d only
            // carries the new points, so this line ends up with fresh objects.
            Matrix3 mat3 = Matrix3.GetMirror(axisStart, axisDir);
            var newStart = mat3.MultiplyPoint(Start.Clone());
            var newEnd = mat3.MultiplyPoint(End.Clone());
            Line2d newLine = new Line2d(newStart, newEnd);
            Start = newLine.Start; End = newLine.End; Mid = newLine.Mid;
            return this;
        }

        /// <summary>
        /// 绕任意指定点旋转
        /// </summary>
        /// <param name="basePoint">基点</param>
        /// <param name="rotateAngle">旋转角度（弧度制）</param>
        /// <returns></returns>
        public override Curve2d Rotate(Vector2 basePoint, double rotateAngle)
        {
            // Rotation in radians about basePoint through a matrix, applied to clones, so neither
            // basePoint nor the old ends are changed.
            Matrix3 mat3 = Matrix3.RotateInRadian(rotateAngle, basePoint);
            var newStart = mat3.MultiplyPoint(Start.Clone());
            var newEnd = mat3.MultiplyPoint(End.Clone());
            Line2d newLine = new Line2d(newStart, newEnd);
            Start = newLine.Start; End = newLine.End; Mid = newLine.Mid;
            return this;
        }

        /// <summary>
        /// 按照起点终点位移
        /// </summary>
        /// <param name="startPoint">起点</param>
        /// <param name="endPoint">终点</param>
        /// <returns></returns>
        public override Curve2d Move(Vector2 startPoint, Vector2 endPoint)
        {
            // The offset is endPoint - startPoint. For example, startPoint (1,1) and endPoint
            // (4,5) shift both ends by (3,4).
            double offX = (endPoint.X - startPoint.X);
            double offY = (endPoint.Y - startPoint.Y);
            Vector2 newStart = new Vector2(Start.X + offX, Start.Y + offY);
            Vector2 newEnd = new Vector2(End.X + offX, End.Y + offY);
            Line2d newLine = new Line2d(newStart, newEnd);
            Start = newLine.Start; End = newLine.End; Mid = newLine.Mid;
            return this;
        }

        /// <summary>
        /// 按照移动向量移动
        /// </summary>
        /// <param name="moveVector">移动向量</param>
        /// <returns></returns>
        public override Curve2d Move(Vector2 moveVector)
        {
            // Builds new end objects shifted by moveVector, leaving the previous Vector2 instances
            // unchanged.
            Vector2 newStart = new Vector2(Start.X + moveVector.X, Start.Y + moveVector.Y);
            Vector2 newEnd = new Vector2(End.X + moveVector.X, End.Y + moveVector.Y);
            Line2d newLine = new Line2d(newStart, newEnd);
            Start = newLine.Start; End = newLine.End; Mid = newLine.Mid;
            return this;
        }

        /// <summary>
        /// 比例缩放
        /// </summary>
        /// <param name="basePoint">比例缩放的基点</param>
        /// <param name="scaleFactor">缩放比例</param>
        /// <returns></returns>
        public override Curve2d Scale(Vector2 basePoint, double scaleFactor)
        {
            // Uniform scaling about basePoint: with factor 2 and base (0,0), the ends (1,0)-(3,0)
            // become (2,0)-(6,0).
            Matrix3 mat3 = Matrix3.GetScale(basePoint, scaleFactor);
            Vector2 newStart = mat3.MultiplyPoint(Start.Clone());
            Vector2 newEnd = mat3.MultiplyPoint(End.Clone());
            Line2d newLine = new Line2d(newStart, newEnd);
            this.Start = newLine.Start; this.End = newLine.End; this.Mid = newLine.Mid;
            return this;
        }

        /// <summary>
        /// 用指定堆成矩阵进行比例缩放
        /// </summary>
        /// <param name="scaleFactor">缩放比例</param>
        /// <param name="matrix3">缩放矩阵</param>
        /// <returns></returns>
        public override Curve2d Scale(double scaleFactor, Matrix3 matrix3)
        {
            // The ends are mapped by matrix3 through clones, so the input vectors are not altered.
            Vector2 newStart = matrix3.MultiplyPoint(Start.Clone());
            Vector2 newEnd = matrix3.MultiplyPoint(End.Clone());
            Line2d newLine = new Line2d(newStart, newEnd);
            this.Start = newLine.Start; this.End = newLine.End; this.Mid = newLine.Mid;

            return this;
        }

        public override Curve2d Scale(Vector2 basePoint, Vector2 scaleVector, Box2 box2)
        {
            // The matrix comes from Matrix3.GetScale with the box, and the ends are replaced by
            // new points.
            Matrix3 mat3 = Matrix3.GetScale(basePoint, scaleVector, box2);
            var newStart = mat3.MultiplyPoint(Start.Clone());
            var newEnd = mat3.MultiplyPoint(End.Clone());
            Line2d newLine = new Line2d(newStart, newEnd);
            Start = newLine.Start; End = newLine.End; Mid = newLine.Mid;
            return this;
        }


        public override Curve2d Scale(Vector2 basePoint, Vector2 scaleVector)
        {
            // Scales X and Y separately about basePoint. A scale vector of (2,1) stretches only
            // horizontally, so a diagonal line changes its angle.
            Matrix3 Matrix3 = Matrix3.GetScale(basePoint, scaleVector.X, scaleVector.Y);
            var newStart = Start.Clone().ApplyMatrix3(Matrix3);
            var newEnd = End.Clone().ApplyMatrix3(Matrix3);
            Start = newStart; End = newEnd; Mid = (newStart + newEnd) / 2;
            return this;
        }

        /// <summary>得到指定等分点</summary>
        public override Vector2[] GetPoints(int div, double scaleInFuture = 1)
        {
            // A div of 0, 1 or a negative value returns just the two ends as clones.
            if (div <= 1)
                return new[] { Start.Clone(), End.Clone() };

            // Returns div+1 evenly spaced points, including both ends. For example, (0,0)-(10,0)
            // with div 4 has a step of 2.5 and gives (0,0), (2.5,0), (5,0), (7.5,0), (10,0).
            var step = End.DistanceTo(Start) / div;
            var dir = Dir; //方向向量

            var pntList = new List<Vector2> { Start.Clone() };
            // The last point is computed as Start + dir×length rather than cloned from End, so it
            // can differ from End by rounding.
            for (int i = 1; i <= div; i++)
                pntList.Add(Start.Clone().Add(dir.Clone().MultiplyScalar(i * step)));

            return pntList.ToArray();
        }

        /// <summary>
        /// 反转线段方向
        /// </summary>
        /// <returns></returns>

        public override Curve2d Reverse()
        {
            // Swaps the references only. Mid stays the same because the average does not depend on
            // order.
            var temp = Start;
            Start = End;
            End = temp;
            return this;
        }
        /// <summary>
        /// Returns the two end clones.
        /// </summary>
        public override Vector2[] GetPoints() => GetPoints(1);

        public override Curve3d ToCurve3d()
        {
            // Lifts both ends onto the z = 0 plane.
            return new Line3d(Start.ToVector3(0), End.ToVector3(0));
        }

        public override bool IsPointOn(Vector2 pt, double epsilon = 0.001)
        {
            return IsPointOn(Start, End, pt, epsilon);
        }
        public static bool IsPointOn(Line2d line,Vector2 pt, double epsilon = 0.001)
        {
            return IsPointOn(line.Start, line.End, pt, epsilon);
        }
        public static bool IsPointOn(Vector2 start, Vector2 end, Vector2 pt, double epsilon = 0.001)
        {
            Vector2 p1 = start;
            Vector2 p2 = end;

            // A fast rejection: pt must lie inside the segment's bounding box widened by epsilon
            // on every side.
            if (pt.X - Max(p1.X, p2.X) > epsilon || Min(p1.X, p2.X) - pt.X > epsilon ||
                pt.Y - Max(p1.Y, p2.Y) > epsilon || Min(p1.Y, p2.Y) - pt.Y > epsilon)
                return false;

            // For a near-vertical segment, pt passes if its X is within epsilon of either end's X,
            // since the box test has already bounded Y.
            if (Abs(p2.X - p1.X) < epsilon)
                return Abs(p1.X - pt.X) < epsilon || Abs(p2.X - pt.X) < epsilon;

            // Same rule for a near-horizontal segment, using Y.
            if (Abs(p2.Y - p1.Y) < epsilon)
                return Abs(p1.Y - pt.Y) < epsilon || Abs(p2.Y - pt.Y) < epsilon;

            //在直线投影上
            double x = p1.X + (pt.Y - p1.Y) * (p2.X - p1.X) / (p2.Y - p1.Y);
            // x is the line's X at pt.Y and y is the line's Y at pt.X. For p1 (0,0), p2 (10,10)
            // and pt (5,5.0005): x = 5.0005, which is 0.0005 from 5 and under 0.001, so the result
            // is true.
            double y = p1.Y + (pt.X - p1.X) * (p2.Y - p1.Y) / (p2.X - p1.X);

            // Passing on either axis is enough, so a steep line is judged mostly by its X gap and
            // a shallow line by its Y gap.
            return Abs(pt.X - x) < epsilon || Abs(pt.Y - y) < epsilon;
        }
        public Double DistanceTo(Vector2 p)
        {
            // Distance to the infinite line, not to the segment. Use PointToCurveDistance for a
            // distance limited to the segment.
            return DistanceTo(p, Start, End);
        }
        public Vector2 GetMid()
        {
            // Gives the same value as Mid, but never null and always a new object.
            return new Vector2((Start.X + End.X) / 2, (Start.Y + End.Y) / 2);
        }
        public static double DistanceTo(Vector2 p, Vector2 start, Vector2 end)
        {
            return DistanceTo(p, start, end, out _, out _);
        }
        public static Double DistanceTo(Vector2 p, Vector2 start, Vector2 end, out Vector2 prjPoint, out double dirDistance)
        {
            // dirDistance is the signed position of the foot along start→end and prjPoint is that
            // foot. For start (0,0), end (4,0) and p (6,3): dirDistance = 6, prjPoint = (6,0), and
            // the result is 3, even though the foot is past end.
            Vector2 normal = (end - start).Normalize();
            //使用标量规避后续向量运算，单位化向量理论上比非单位化向量的运算更精确(这里更明显)
            dirDistance = Vector2.Dot(p - start, normal);
            prjPoint = start + normal * dirDistance;
            return Vector2.Distance(prjPoint, p);
        }
        public double AngleTo(Vector2 start, Vector2 end)
        {
            // A signed angle in degrees from this line to the given direction.
            return AngleTo(this.Start, this.End, start, end);
        }
        public static double AngleToInRadian(Vector2 line1start, Vector2 line1End, Vector2 line2start, Vector2 line2End)
        {
            // The same dot-product angle as GetAngle, in radians from 0 to π. It is clamped
            // against rounding and gives NaN if either line has zero length.
            double ax = line1start.X, ay = line1start.Y, bx = line1End.X, by = line1End.Y,
                   cx = line2start.X, cy = line2start.Y, dx = line2End.X, dy = line2End.Y;
            //向量Start2 - Start1、向量End2 - End1
            var xx = bx - ax;
            var yy = by - ay;
            var zx = dx - cx;
            var zy = dy - cy;

            //两个向量点积
            var xa = xx * zx + yy * zy;
            //向量的模计算
            var xlen1 = Math.Sqrt((xx * xx + yy * yy));
            var xlen2 = Math.Sqrt((zx * zx + zy * zy));
            //计算夹角
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, xa / (xlen1 * xlen2))));
        }
        /// <summary>//计算两个向量的夹角角度</summary>
        public static double AngleToInDegree(Vector2 line1start, Vector2 line1End, Vector2 line2start, Vector2 line2End)
        {
            // Converts the radian result to degrees, so it stays unsigned from 0 to 180.
            return AngleToInRadian(line1start, line1End, line2start, line2End) * 180 / Math.PI;
        }
        /// <summary>计算两个向量的夹角角度</summary>
        public static double AngleTo(Vector2 line1start, Vector2 line1End, Vector2 line2start, Vector2 line2End)
        {
            // Gives a signed angle in degrees. The magnitude comes from the dot product and the
            // sign from the cross product of the two directions.
            double ax = line1start.X, ay = line1start.Y, bx = line1End.X, by = line1End.Y,
                   cx = line2start.X, cy = line2start.Y, dx = line2End.X, dy = line2End.Y;
            //向量Start2 - Start1、向量End2 - End1
            var xx = bx - ax;
            var yy = by - ay;
            var zx = dx - cx;
            var zy = dy - cy;

            //两个向量点积
            var xa = xx * zx + yy * zy;
            //向量的模计算
            var xlen1 = Math.Sqrt((xx * xx + yy * yy));
            var xlen2 = Math.Sqrt((zx * zx + zy * zy));
            //计算夹角
            double angle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, xa / (xlen1 * xlen2)))) * 180 / Math.PI;
            //用行列式计算两个向量之间的方向是顺时针还是逆时针，就可以方便的计算出有向夹角。有向夹角不同于180外角，比如45度和-45度就表示了不同的方向。
            if ((xx * zy - yy * zx) < 0)
            {
                // A negative cross product flips the sign. For first direction (1,0), second (0,1)
                // gives +90 and (0,-1) gives -90, counterclockwise being positive with Y up.
                angle = -angle;
            }
            return angle;
        }
        /// <summary>根据一条线和一个点求另外一个点垂线的垂足的坐标</summary>
        public static Vector2 FindFoot(Vector2 pntSart, Vector2 pntEnd, Vector2 pA)
        {
            // Returns the foot of the perpendicular from pA to the infinite line. The returned
            // point can lie outside the segment.
            Vector2 pntFood = new Vector2();
            double slope = 0;

            // Exactly equal X values mean a vertical line, and the foot is then straight across at
            // pA.Y. This branch also handles coincident ends.
            if (pntSart.X == pntEnd.X)
            {
                pntFood.X = pntSart.X;
                pntFood.Y = pA.Y;
                return pntFood;
            }
            else
            {
                // The line is written as A·x + B·y + C = 0, with A = slope, B = -1 and C = the
                // intercept. For start (0,0), end (1,1) and pA (2,0): A = 1 and C = 0, so the foot
                // is ((2-0)/2, (0+2)/2) = (1,1).
                slope = (pntEnd.Y - pntSart.Y) * 1.0 / (pntEnd.X - pntSart.X);
                double A = slope;
                double B = -1;
                double C = pntSart.Y - slope * pntSart.X;
                pntFood.X = (B * B * pA.X - A * B * pA.Y - A * C) / (A * A + B * B);
                pntFood.Y = (A * A * pA.Y - A * B * pA.X - B * C) / (A * A + B * B);
                return pntFood;
            }
        }
        /// <summary>
        /// 判断两条线是否共线
        /// </summary>
        /// <param name="lineA"></param>
        /// <param name="lineB"></param>
        /// <param name="tolerance">公差</param>
        /// <returns></returns>
        public static bool IsCollinear(Line2d lineA, Line2d lineB, double tolerance = 0.0001)
        {
            // This wrapper's default tolerance of 1e-4 is looser than the 1e-8 of AreCollinear.
            return AreCollinear(lineA.Start, lineA.End, lineB.Start, lineB.End, tolerance);
        }
        /// <summary>
        /// 判断两条有限长线段是否共线
        /// </summary>
        /// <param name="p1">线段A起点</param>
        /// <param name="p2">线段A终点</param>
        /// <param name="q1">线段B起点</param>
        /// <param name="q2">线段B终点</param>
        /// <param name="tolerance">公差</param>
        /// <returns></returns>
        public static bool AreCollinear(Vector2 p1, Vector2 p2, Vector2 q1, Vector2 q2, double tolerance = 1E-8)
        {
            // Besides lying on one line, the segments must overlap or touch once projected onto
            // that line, so collinear but separate segments return false.
            double v1x = p2.X - p1.X, v1y = p2.Y - p1.Y;
            // The first test is the cross product of p2-p1 and q2-p2; the two vectors must be
            // parallel before the points are tested against a line.
            double b = q2.X - p2.X, c = q2.Y - p2.Y;
            if (Abs(v1x * c - v1y * b) > tolerance)
                return false;
            double px = p1.X, py = p1.Y;
            // This line runs through p1 along p2-p1, so when p2 equals p1 every point passes and
            // the result rests on the length check below.
            Func<double, double, bool> IsPointOnInfiniteLine = (x, y) => Abs((x - px) * v1y - (y - py) * v1x) <= tolerance;
            if (!(IsPointOnInfiniteLine(q1.X, q1.Y) && IsPointOnInfiniteLine(p2.X, p2.Y)
                && IsPointOnInfiniteLine(q2.X, q2.Y)))
                return false;
            double len = System.Math.Sqrt(v1x * v1x + v1y * v1y);
            // Coincident p1 and p2 give no usable direction, and the segments are then counted as
            // collinear.
            if (len < tolerance)
                return true;
            double ux = v1x / len, uy = v1y / len;
            Func<Vector2, double> proj = (pt) => (pt.X - px) * ux + (pt.Y - py) * uy;
            // The first interval is always [min(0,t(p2)), max(0,t(p2))], which is the projection
            // of p1..p2.
            double p1t = System.Math.Min(0, proj(p2)), p1t2 = System.Math.Max(0, proj(p2));
            // The second interval spans q1 and q2 along the same axis from p1. For p1 (0,0), p2
            // (2,0), q1 (3,0) and q2 (5,0), the intervals are [0,2] and [3,5], and 2 >= 3 - tol
            // fails, so the result is false.
            double p2t = System.Math.Min(proj(q1), proj(q2)), p2t2 = System.Math.Max(proj(q1), proj(q2));
            return p1t2 >= p2t - tolerance && p2t2 >= p1t - tolerance;
        }
        /// <summary>获取点到直线的垂足</summary>
        /// <param name="pt"></param>
        /// <param name="begin">直线起点</param>
        /// <param name="end">直线终点</param>
        /// <returns></returns>
        public static Vector2 GetFootofperpendicular(Vector2 pt, Vector2 begin, Vector2 end)
        {
            // Uses d = begin - end, and u is the projection of pt - begin onto d divided by |d|²,
            // so begin + u·d is the foot on the infinite line. u is not limited, so the foot can
            // lie outside the segment.
            double dx = begin.X - end.X;
            double dy = begin.Y - end.Y;
            if (Abs(dx) < 1e-8 && Abs(dy) < 1e-8)
            {
                // When the ends are within 1e-8 on both axes there is no direction, and the begin
                // object itself is returned, not a copy.
                return begin;
            }
            double u = (pt.X - begin.X) * (begin.X - end.X) +
                (pt.Y - begin.Y) * (begin.Y - end.Y);
            u = u / (dx * dx + dy * dy);
            return new Vector2(begin.X + u * dx, begin.Y + u * dy);
        }

        public override List<Vector2> SortPoints(List<Vector2> vectors)
        {
            // Keeps only points with non-NaN coordinates that IsPointOn accepts with its default
            // tolerance of 0.001, and pairs each with its distance from Start.
            List<Tuple<Vector2, double>> keyValuePairs = new List<Tuple<Vector2, double>>();
            for (int i = 0; i < vectors.Count; i++)
            {
                if (!double.IsNaN(vectors[i].X) && !double.IsNaN(vectors[i].Y) && IsPointOn(vectors[i]))
                {
                    keyValuePairs.Add(new Tuple<Vector2, double>(vectors[i], Vector2.Distance(Start, vectors[i])));
                }
            }
            // Sorts by distance from Start. OrderBy is stable, so points at equal distance,
            // duplicates included, keep their input order.
            return keyValuePairs.OrderBy(x => x.Item2).Select(x => x.Item1).ToList();
        }
        /// <summary>
        /// 获取两个直线的交点
        /// </summary>
        /// <param name="line1"></param>
        /// <param name="line2"></param>
        /// <param name="epsilon"></param>
        /// <returns></returns>
        public static Vector2 GetIntersection(Line2d line1, Line2d line2, double epsilon = 1e-9)
        {
            // Each line is written as A·x + B·y = C, and the crossing of the two infinite lines is
            // found by Cramer's rule.
            Vector2 p1 = line1.Start;
            Vector2 p2 = line1.End;
            Vector2 p3 = line2.Start;
            Vector2 p4 = line2.End;
            double A1 = p2.Y - p1.Y;
            double B1 = p1.X - p2.X;
            double C1 = A1 * p1.X + B1 * p1.Y;
            double A2 = p4.Y - p3.Y;
            double B2 = p3.X - p4.X;
            double C2 = A2 * p3.X + B2 * p3.Y;
            // D is the determinant, which is zero for parallel lines. Its size grows with the
            // product of the two lengths, so epsilon is not an angle.
            double D = A1 * B2 - A2 * B1;
            if (Math.Abs(D) < epsilon)
            {
                // 直线平行或者共线
                return null;
            }
            else
            {
                // For (0,0)-(2,2) against (0,2)-(2,0): D = -8, C1 = 0 and C2 = -4, so x = -8/-8 =
                // 1 and y = -8/-8 = 1, giving (1,1).
                double intersectX = (B2 * C1 - B1 * C2) / D;
                double intersectY = (A1 * C2 - A2 * C1) / D;
                return new Vector2(intersectX, intersectY);
            }
        }
        /// <summary>
        /// 通过定线段和不定线段计算判断线段是否相交
        /// </summary>
        /// <param name="finiteLine"></param>
        /// <param name="infiniteLine"></param>
        /// <param name="epsilon"></param>
        /// <returns></returns>
        public static bool IsIntersectionFiniteLine(Line2d finiteLine, Line2d infiniteLine, double epsilon = 1e-9)
        {
            // Crosses the infinite lines as GetIntersection does, then checks the crossing only
            // against the bounds of finiteLine. infiniteLine is never limited.
            Vector2 p1 = finiteLine.Start;
            Vector2 p2 = finiteLine.End;
            Vector2 p3 = infiniteLine.Start;
            Vector2 p4 = infiniteLine.End;
            double A1 = p2.Y - p1.Y;
            double B1 = p1.X - p2.X;
            double C1 = A1 * p1.X + B1 * p1.Y;
            double A2 = p4.Y - p3.Y;
            double B2 = p3.X - p4.X;
            double C2 = A2 * p3.X + B2 * p3.Y;
            double D = A1 * B2 - A2 * B1;
            if (Math.Abs(D) < epsilon)
            {
                //线段平行或者共线
                return false;
            }
            else
            {
                double intersectX = (B2 * C1 - B1 * C2) / D;
                double intersectY = (A1 * C2 - A2 * C1) / D;
                //线线相交
                Vector2 intersection = new Vector2(intersectX, intersectY);
                if (IsPointOnLineSegment(finiteLine, intersection, epsilon))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// 判断点在直线线段范围内
        /// </summary>
        /// <param name="line"></param>
        /// <param name="point"></param>
        /// <param name="epsilon"></param>
        /// <returns></returns>
        public static bool IsPointOnLineSegment(Line2d line, Vector2 point, double epsilon = 1e-9)
        {
            // Checks only the bounding box widened by epsilon, not the distance from the line. It
            // is meaningful for points already known to be on the line, such as a projection or an
            // intersection.
            Vector2 start = line.Start;
            Vector2 end = line.End;
            double minX = Math.Min(start.X, end.X);
            double maxX = Math.Max(start.X, end.X);
            double minY = Math.Min(start.Y, end.Y);
            double maxY = Math.Max(start.Y, end.Y);
            if (point.X >= minX - epsilon && point.X <= maxX + epsilon && point.Y >= minY - epsilon && point.Y <= maxY + epsilon)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 输出
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Prints the raw coordinates of both ends and leaves out the name.
            return $"Start:({Start.X},{Start.Y}), End:({End.X},{End.Y})";
        }
        /// <summary>
        /// 点到直线的最短距离
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>

        public double PointToCurveDistance(Vector2 p)
        {
            // The projection is onto the infinite line. If it lies within the segment's box, the
            // perpendicular distance is the answer.
            var projP = this.PointProjection(p);
            //如果垂足在直线上，则直接返回垂足距离
            if (IsPointOnLineSegment(this,projP))
            {
                return p.DistanceTo(projP);
            }
            else
            {
                //垂足不在直线上,则返回终点和起点的最小值
                var dis1=this.End.DistanceTo(p);
                // Otherwise the nearer end is used. For (0,0)-(4,0) and p (6,3), the foot (6,0) is
                // outside the box, so the result is min(√13, √45) ≈ 3.606.
                var dis2 = this.Start.DistanceTo(p);
                if (dis2 > dis1)
                {
                    return dis1;
                }
                else
                {
                    return dis2;
                }
            }
        }
        /// <summary>将直线按照某些点打断</summary>
        public override List<Curve2d> BreakLineByPoints(List<Vector2> ps)
        {
            // SortPoints drops points that are off the segment or NaN and orders the rest from
            // Start.
            ps = this.SortPoints(ps);
            // The ends are added only if missing, using Vector2 equality, so an end already in the
            // list is not doubled.
            if (!ps.Contains(this.Start))
            {
            ps.Insert(0, this.Start);
            }
            if (!ps.Contains(this.End))
	        {
            ps.Add(this.End);
        }
            List<Curve2d> lines = new List<Curve2d>();
            // Joins each pair of neighbours into a piece. For (0,0)-(10,0) with points (7,0),
            // (3,0) and (20,0): (20,0) is dropped, giving (0,0)-(3,0), (3,0)-(7,0) and
            // (7,0)-(10,0). Neighbouring pieces share their point objects.
            for (int i = 0; i < ps.Count; i++)
            {
                if (i + 1 > (ps.Count - 1))
                {
                    break;
                }
                lines.Add(new Line2d(ps[i], ps[i + 1]));
            }
            return lines;
        }
        /// <summary>
        /// 两条线段倒直角
        /// </summary>
        /// <param name="line1"></param>
        /// <param name="line2"></param>
        /// <param name="distance"></param>
        /// <returns>从靠近Line1、Line2的线排序</returns>
        public static List<Curve2d> Chamfer(Line2d line1,Line2d line2,double distance)
        {
            // Rounds the corner where line1.End meets line2.Start, so line2 is expected to start
            // at line1's end. The result is line1 trimmed, an arc, and line2 trimmed, each trimmed
            // end lying `distance` from the corner.
            List<Curve2d> ret = new List<Curve2d>();
            //方向相对Line1.dir是相反的
            var dir1 = -line1.Dir;
            var dir2 = line2.Dir;
            //交点
            var inp = line1.End;
            //方向夹角
            var angle12 = Acos(Vector2.Dot(dir1, dir2));
            //计算分割点
            var ds = distance * Tan(angle12 / 2);

            //Line1上的截断点
            var ep1 = line1.End + (dir1 * distance);
            //Line2上的截断点
            var sp2 = line2.Start + (dir2 * distance);

            //计算圆心
            var cp = (dir1 + dir2).Normalize();
            // ds is the radius, distance·tan(θ/2), and ds2 is the distance from the corner to the
            // centre along the bisector. For a right angle and distance 1: ds = 1, ds2 = √2, and
            // the arc meets both legs at the tangent points.
            var ds2 = Math.Sqrt(distance * distance + ds * ds);
            var cp2 = inp + cp * ds2;

            // The first piece runs from line1.Start to the tangent point on line1.
            ret.Add(new Line2d(line1.Start,ep1));
            // Arc2d.CreatePCE gets the first tangent point, the centre and the second tangent
            // point. Its direction is then set from which way dir2 turns from dir1.
            ret.Add(Arc2d.CreatePCE(ep1, cp2, sp2, false));
            if (Vector2.SignedAngle(dir1, dir2) > 0)
            {
                (ret[1] as Arc2d).IsClockwise = true;
            }
            // The last piece runs from the tangent point on line2 to line2.End.
            ret.Add(new Line2d(sp2, line2.End));
            return ret;
        }

        public override bool IntersectBox(Polygon2d testPoly)
        {
            // Hands the polygon's points and this segment's ends to Intersect2d.IsPolygonWithLine.
            return Intersect2d.IsPolygonWithLine(testPoly.Points, Start, End);
        }

        public override (SnapPointType, Vector2) SnapPoint(Vector2 curPoint, List<Vector2> prePoints, double maxDistance, SnapPointType snapPointType, Polygon2d testPoly = null)
        {
            //获取所有可以捕捉的点，然后通过到当前点的距离进行排序，再取出最小的那个
            CustomDictionary<Vector2, SnapPointType> ds = new CustomDictionary<Vector2, SnapPointType>();
            // When both ends are within reach, only Start is offered, because End is checked only
            // after Start fails.
            if (snapPointType.Has(SnapPointType.Endpoint))
            {
                if (curPoint.DistanceTo(this.Start) <= maxDistance)
                {
                    ds.Add(this.Start, SnapPointType.Endpoint);
                }
                else if (curPoint.DistanceTo(this.End) <= maxDistance)
                {
                    ds.Add(this.End, SnapPointType.Endpoint);
                }
                
            }
            // Mid is offered as a candidate when it is within maxDistance.
            if (snapPointType.Has(SnapPointType.Midpoint))
            {
                if (curPoint.DistanceTo(this.Mid) <= maxDistance)
                {
                    ds.Add(this.Mid, SnapPointType.Midpoint);
                }
            }
            if (snapPointType.Has(SnapPointType.Perpendicular))
            {
                // Each earlier point adds the foot of its perpendicular on the infinite line. The
                // foot counts only if it is near the cursor and MathEx.GetPointIsInLine accepts it
                // with tolerance 2.
                if (prePoints != null)
                {
                    foreach (var prePointIndex in prePoints)
                    {
                        var projP = FindFoot(this.Start, this.End, prePointIndex);
                        if (curPoint.DistanceTo(projP) <= maxDistance)
                        {
                            if(MathEx.GetPointIsInLine(projP, this.Start,this.End,2))
                            ds.Add(projP, SnapPointType.Perpendicular);
                        }
                    }
                }
                
            }
            // The nearest point on the line is offered only when no endpoint, midpoint or
            // perpendicular candidate was found.
            if (ds.Count == 0&&snapPointType.Has(SnapPointType.Nearest))
            {
                Vector2 nearPoint; double dis1;
                MathEx.PointToLineDistance(this.Start, this.End,curPoint,out nearPoint,out dis1);
                if (dis1 <= maxDistance)
                {
                    if(MathEx.GetPointIsInLine(nearPoint, this.Start, this.End, 0.01))
                    ds.Add(nearPoint, SnapPointType.Nearest);
                }
            }
            if (ds.Count > 0)
            {
                // Among all candidates the one closest to curPoint wins, and its type and point
                // are returned together.
                var distanceLines = ds.OrderBy(k => k.Key.DistanceTo(curPoint));
                return (distanceLines.First().Value, distanceLines.First().Key);
            }
            // With no candidate the base class decides, and it gets null in place of testPoly.
            return base.SnapPoint(curPoint, prePoints,maxDistance,snapPointType,null);
        }

        /// <summary>
        /// 判断两条线是否有重叠的（除了端点位置）
        /// </summary>
        /// <param name="lineB"></param>
        /// <param name="epsilon"></param>
        /// <returns></returns>
        public bool HasCollinearOverlap(Line2d lineB, double epsilon = 0.001)
        {
            // 1) 方向不平行，直接不考虑共线
            if (!GeoUtil.IsParallel(Dir,lineB.Dir, epsilon))
                return false;
            // 2) 任意端点不在对方直线上 ⇒ 不共线
            if (!Line2d.IsPointOnLine(Start, lineB) ||
                !Line2d.IsPointOnLine(lineB.Start, this))
                return false;

            // 3) 共线 ⇒ 投影到方向轴，比较 1-D 区间
            Vector2 axis = Dir.Clone();   // 方向已单位化
            if (axis.Length() <= epsilon) return false; // 退化情况保护

            Vector2 origin = this.Start;              // 任意点作投影原点

            // Both lines are projected onto this line's unit direction, with this Start as 0,
            // which turns the problem into comparing two intervals.
            double a1 = Vector2.Dot(this.Start - origin, axis);
            double a2 = Vector2.Dot(this.End - origin, axis);
            double b1 = Vector2.Dot(lineB.Start - origin, axis);
            double b2 = Vector2.Dot(lineB.End - origin, axis);

            double aMin = Math.Min(a1, a2);
            double aMax = Math.Max(a1, a2);
            double bMin = Math.Min(b1, b2);
            double bMax = Math.Max(b1, b2);

            // 把 epsilon 当成“最小重叠长度”，以免端点轻触边界时误判
            double overlap = Math.Min(aMax, bMax) - Math.Max(aMin, bMin);
            // Touching only at an end gives an overlap of 0, so the result is false. For
            // (0,0)-(5,0) against (4,0)-(8,0), the overlap is 5 - 4 = 1, which exceeds 0.001, so
            // the result is true.
            return overlap > epsilon;
        }

        /// <summary>
        /// 计算两条线不相交的部分
        /// eg:  ——线段的端点  ABCDEFG线段
        /// AB，CD，EFG   不相交的线段，并返回两条线段
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public Line2d[] GetDiffLines(Line2d line)
        {
            // Returns the parts of this line not covered by `line`. It returns null when the lines
            // are not judged collinear or do not overlap, and an empty array when this line is
            // wholly covered.
            double tolerance=0.01;
            var a1 = GeoUtil.Vec2EQ(this.Dir, line.Dir, tolerance);
            var a2 = GeoUtil.Vec2NegateEQ(this.Dir, line.Dir, tolerance);
            Orientation a;
            // The comparison axis is Y when this line's direction has X within 0.01 of zero, and X
            // otherwise. The flag is shared with sort and GetDiff through the struct.
            a.isVertical = this.Dir.X.FloatEQ(0, 0.01);

            var offset = 5;
            // The tolerance of 5 is compared with cross products, so it is quite loose on long
            // segments.
            if (AreCollinear(this.Start.Clone(), this.End.Clone(), line.Start.Clone(), line.End.Clone(), offset))
            {
                // Clones are sorted and cut, so neither input line is changed.
                Line2d lineL = (Line2d)this.Clone();
                Line2d lineR = (Line2d)line.Clone();
                bool negatedL,negatedR;
                // sort reverses a clone whose coordinate decreases along the axis, so both
                // intervals run upward before GetDiff compares them.
                sort(lineL, out negatedL,ref a);
                sort(lineR, out negatedR,ref a);
                var result = a.isVertical ? GetDiff(lineL, lineR,ref a) : GetDiff(lineL, lineR,ref a);
                // When this line was reversed, each piece is turned back to this line's direction.
                // The pieces are still listed in increasing axis order.
                if (negatedL && result != null)
                    for (var i = 0; i < result.Length;i++)
                    {
                        result[i].Reverse();
                    }
                return result;
            }
            return null;
        }
        /// <summary>
        /// Makes l's coordinate along the chosen axis increase from Start to End by reversing it in
        /// place, and reports in negated whether it did.
        /// </summary>
        private static void sort(Line2d l, out bool negated,ref Orientation a)
        {
            negated = false;
            if (a.isVertical)
            {
                if (l.Start.Y > l.End.Y)
                {
                    l.Reverse();
                    negated = true;
                }
            }
            else if (l.Start.X > l.End.X)
            { 
                l.Reverse();
                negated = true;
            }
        }

        /// <summary>
        /// Both lines must already be sorted so that a1 &lt;= a2 and b1 &lt;= b2. The method
        /// compares the interval [a1,a2] of l1 with the interval [b1,b2] of l2.
        /// </summary>
        private static Line2d[] GetDiff(Line2d l1, Line2d l2, ref Orientation a)
        {
            double a1, a2, b1, b2;
            if (a.isVertical)
            {
                a1 = l1.Start.Y;
                a2 = l1.End.Y;
                b1 = l2.Start.Y;
                b2 = l2.End.Y;
            }
            else
            {
                a1 = l1.Start.X;
                a2 = l1.End.X;
                b1 = l2.Start.X;
                b2 = l2.End.X;
            }
            // Separate intervals give null, not an empty array.
            if (a1 > b2 || a2 < b1) return null;
            // l1 starts before l2: it keeps l1.Start→l2.Start, and also l2.End→l1.End if it
            // reaches past l2. For example, l1 on 0..10 and l2 on 3..6 give 0..3 and 6..10.
            if (a1 < b1)
                if (a2.FloatLE(b2))
                {
                    return new[] { new Line2d(l1.Start, l2.Start) };
                }
                else
                {
                    return new[] { new Line2d(l1.Start, l2.Start), new Line2d(l2.End, l1.End) };
                }
            // l1 starts inside l2: it is fully covered when it also ends inside l2; otherwise only
            // the tail l2.End→l1.End remains.
            if (a2.FloatLE(b2)) return new Line2d[0];
            return new[] { new Line2d(l2.End, l1.End) };
        }
        /// <summary>
        /// Holds the axis choice for GetDiffLines. It is passed by ref so sort and GetDiff read the
        /// same flag.
        /// </summary>
        struct Orientation
        {
            public bool isVertical;
        }
        #endregion

    }
}
