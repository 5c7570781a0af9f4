using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 二维圆（圆心、半径）。
    /// </summary>
    public class Circle2d : Curve2d
    {
        [JsonInclude]
        public Vector2 Center { get; set; } = new Vector2();
        public double Radius { get; set; }

        public override bool IsClosed => true;

        [JsonIgnore]
        public override double Length => Radius * Math.PI * 2;

        public Circle2d()
        {
            Type = Curve2dType.Circle2d;
            isClosed = true;
        }

        /// <summary>
        /// The centre is kept by reference.
        /// </summary>
        public Circle2d(Vector2 center, double radius) : this()
        {
            Center = center;
            Radius = radius;
        }

        public static Circle2d CreateCR(Vector2 center, double radius)
        {
            return new Circle2d(center, radius);
        }

        public override void Copy(Curve2d src)
        {
            var s = (Circle2d)src;
            Center = s.Center?.Clone();
            Radius = s.Radius;
            Name = s.Name;
        }

        public override Curve2d Clone()
        {
            var clone = new Circle2d();
            clone.Copy(this);
            return clone;
        }

        public override Curve3d ToCurve3d()
        {
            return new Circle3d(Center.ToVector3(), Radius);
        }

        public override bool IsPointOn(Vector2 point, double epsilon = 0.001)
        {
            return Math.Abs(point.DistanceTo(Center) - Radius) < epsilon;
        }

        /// <summary>
        /// div + 1 points counter-clockwise from angle 0, first and last the same.
        /// </summary>
        public override Vector2[] GetPoints(int div = 5, double scaleInFuture = 1)
        {
            return Arc2d.GetPoints(div, scaleInFuture, Center, Radius, 0, Math.PI * 2, false);
        }

        public override Box2 ComputeBoundingBox(Box2 target = null)
        {
            target ??= new Box2();
            target.Min.Set(Center.X - Radius, Center.Y - Radius);
            target.Max.Set(Center.X + Radius, Center.Y + Radius);
            return target;
        }

        public override Curve2d Translate(Vector2 offset)
        {
            Center.Add(offset);
            return this;
        }

        public override Curve2d RotateAround(Vector2 basePoint, double angle)
        {
            Center.RotateAround(basePoint, angle);
            return this;
        }

        public override Curve2d Rotate(Vector2 basePoint, double rotateAngle)
        {
            return RotateAround(basePoint, rotateAngle);
        }

        public override Curve2d Mirror(Vector2 axisStart, Vector2 axisDir)
        {
            Center.Mirror(axisStart, axisDir);
            return this;
        }

        public override Curve2d newMirror(Vector2 axisStart, Vector2 axisDir)
        {
            Center = Center.Clone().Mirror(axisStart, axisDir);
            return this;
        }

        public override Curve2d Move(Vector2 startPoint, Vector2 endPoint)
        {
            return Translate(endPoint - startPoint);
        }

        public override Curve2d Move(Vector2 moveVector)
        {
            return Translate(moveVector);
        }

        public override Curve2d Scale(Vector2 basePoint, double scaleFactor)
        {
            Center = Matrix3.GetScale(scaleFactor, basePoint).MultiplyPoint(Center.Clone());
            Radius *= Math.Abs(scaleFactor);
            return this;
        }

        public override Curve2d Scale(double scaleFactor, Matrix3 matrix3)
        {
            Center = matrix3.MultiplyPoint(Center.Clone());
            Radius *= scaleFactor;
            return this;
        }

        public override Curve2d Scale(Vector2 basePoint, Vector2 scaleVector, Box2 box2)
        {
            Center = Matrix3.GetScale(basePoint, scaleVector, box2).MultiplyPoint(Center.Clone());
            Radius *= Vector2.Distance(basePoint, scaleVector) / (box2.Width / 2);
            return this;
        }

        /// <summary>
        /// Nearest point of the circle to point, and its distance.
        /// </summary>
        public static Vector2 PointToCircleDisatance(Vector2 center, double radius, Vector2 point, out double distance)
        {
            var dir = point - center;
            if (dir.LengthSq() == 0) dir.Set(1, 0);
            var nearest = center.Clone().AddScaledVector(dir.Normalize(), radius);
            distance = nearest.DistanceTo(point);
            return nearest;
        }

        public static bool GetCircleBy3P(Vector2 p1, Vector2 p2, Vector2 p3, out Vector2 center, out double radius)
        {
            center = Arc2d.GetCenter(p1, p2, p3);
            radius = center == null ? 0 : center.DistanceTo(p1);
            return center != null;
        }

        /// <summary>
        /// Circle tangent at p2 to the line p1→p2 and through p3: (centre, radius, swept angle
        /// from p2 to p3 in radians); null when p3 lies on the line.
        /// </summary>
        public static Tuple<Vector2, double, double> GetCircleBylinePoint(Vector2 p1, Vector2 p2, Vector2 p3)
        {
            var tangent = (p2 - p1).Normalize();
            var normal = new Vector2(-tangent.Y, tangent.X);
            var chord = p3 - p2;
            double denom = 2 * normal.Dot(chord);
            if (tangent.LengthSq() == 0 || Math.Abs(denom) < 1e-12) return null;
            double t = chord.LengthSq() / denom;
            var center = p2.Clone().AddScaledVector(normal, t);
            double angle = Math.Abs(Vector2.SignedAngleInRadian(p2 - center, p3 - center));
            if (tangent.Dot(chord) < 0) angle = Math.PI * 2 - angle;
            return Tuple.Create(center, Math.Abs(t), angle);
        }

        /// <summary>
        /// Centre of the circle of the given radius tangent to both lines, in the angle between
        /// them that holds both segments; null for parallel lines.
        /// </summary>
        public static Vector2 GetCircleByT(Line2d line1, Line2d line2, double radius)
        {
            var cross = GetLineCross(line1, line2);
            if (cross == null) return null;
            var d1 = (line1.Mid - cross);
            var d2 = (line2.Mid - cross);
            if (d1.LengthSq() == 0) d1 = line1.Dir.Clone();
            if (d2.LengthSq() == 0) d2 = line2.Dir.Clone();
            d1.Normalize();
            d2.Normalize();
            var bisector = (d1 + d2).Normalize();
            double half = d1.AngleTo(d2) / 2;
            if (Math.Sin(half) == 0) return null;
            return cross.Clone().AddScaledVector(bisector, radius / Math.Sin(half));
        }

        /// <summary>
        /// Centre of the circle tangent to two parallel lines, on their middle line, nearest to point.
        /// </summary>
        public static Vector2 GetCircleByParallel(Vector2 point, Line2d line1, Line2d line2)
        {
            var foot1 = Line2d.GetFootofperpendicular(point, line1.Start, line1.End);
            var foot2 = Line2d.GetFootofperpendicular(point, line2.Start, line2.End);
            return (foot1 + foot2) / 2;
        }

        /// <summary>
        /// Circle tangent to three lines (the incircle of the triangle they make).
        /// </summary>
        public static bool GetCircleByTTT(out Vector2 center, out double radius, Line2d line1, Line2d line2, Line2d line3)
        {
            center = null;
            radius = 0;
            var a = GetLineCross(line2, line3);
            var b = GetLineCross(line1, line3);
            var c = GetLineCross(line1, line2);
            if (a == null || b == null || c == null) return false;
            double la = b.DistanceTo(c), lb = a.DistanceTo(c), lc = a.DistanceTo(b);
            double sum = la + lb + lc;
            if (sum == 0) return false;
            center = new Vector2((la * a.X + lb * b.X + lc * c.X) / sum, (la * a.Y + lb * b.Y + lc * c.Y) / sum);
            double area = Math.Abs((b - a).Cross(c - a)) / 2;
            radius = 2 * area / sum;
            return radius > 0;
        }

        /// <summary>
        /// Where the line through line.Start and line.End meets the circle, the crossing nearer
        /// line.Start; null when they do not meet.
        /// </summary>
        public static Vector2 GetCrossCircleLine(Line2d line, Vector2 center, double radius)
        {
            var d = line.End - line.Start;
            var f = line.Start - center;
            double a = d.Dot(d), b = 2 * f.Dot(d), c = f.Dot(f) - radius * radius;
            double disc = b * b - 4 * a * c;
            if (a == 0 || disc < 0) return null;
            double sq = Math.Sqrt(disc);
            double t1 = (-b - sq) / (2 * a), t2 = (-b + sq) / (2 * a);
            double t = Math.Abs(t1) <= Math.Abs(t2) ? t1 : t2;
            return line.Start.Clone().AddScaledVector(d, t);
        }

        private static Vector2 GetLineCross(Line2d l1, Line2d l2)
        {
            var d1 = l1.End - l1.Start;
            var d2 = l2.End - l2.Start;
            double denom = d1.Cross(d2);
            if (Math.Abs(denom) < 1e-12) return null;
            double t = (l2.Start - l1.Start).Cross(d2) / denom;
            return l1.Start.Clone().AddScaledVector(d1, t);
        }
    }
}
