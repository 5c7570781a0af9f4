using System;
using System.Text.Json.Serialization;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 二维椭圆（弧）。StartAngle/EndAngle 为相对长轴（X 半径方向）的几何角（弧度），Rotation 为 X 半径方向的转角。
    /// </summary>
    public class Ellipse2d : Curve2d
    {
        [JsonInclude]
        public Vector2 Center { get; set; }
        public double RadiusX { get; set; }
        public double RadiusY { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public bool IsClockwise { get; set; }
        public double Rotation { get; set; }

        public Ellipse2d()
        {
            Type = Curve2dType.Ellipse2d;
        }

        public Ellipse2d(double cx, double cy, double radiusX, double radiusY, double startAngle, double endAngle, bool isClockwise, double rotation) : this()
        {
            Center = new Vector2(cx, cy);
            RadiusX = radiusX;
            RadiusY = radiusY;
            StartAngle = startAngle;
            EndAngle = endAngle;
            IsClockwise = isClockwise;
            Rotation = rotation;
        }

        /// <summary>
        /// Rotation and the angles in degrees.
        /// </summary>
        public static Ellipse2d CreateEl(Vector2 center, double rotation, double radiusX, double radiusY, double startAngle, double endAngle)
        {
            return new Ellipse2d(center.X, center.Y, radiusX, radiusY, MathEx.DegToRad(startAngle), MathEx.DegToRad(endAngle), false, MathEx.DegToRad(rotation));
        }

        public override void Copy(Curve2d src)
        {
            var s = (Ellipse2d)src;
            Center = s.Center?.Clone();
            RadiusX = s.RadiusX;
            RadiusY = s.RadiusY;
            StartAngle = s.StartAngle;
            EndAngle = s.EndAngle;
            IsClockwise = s.IsClockwise;
            Rotation = s.Rotation;
            Name = s.Name;
        }

        public override Curve2d Clone()
        {
            var clone = new Ellipse2d();
            clone.Copy(this);
            return clone;
        }

        /// <summary>
        /// Parameter t (x = rx·cos t, y = ry·sin t) of the point at geometric angle.
        /// </summary>
        public double EvalParamFromAngle(double angle)
        {
            var t = Math.Atan2(RadiusX * Math.Sin(angle), RadiusY * Math.Cos(angle));
            return KeepTurn(t, angle);
        }

        /// <summary>
        /// Geometric angle of the point at parameter t, for ratio = ry / rx.
        /// </summary>
        public static double EvalAngleFromParam(double ratio, double param)
        {
            var angle = Math.Atan2(ratio * Math.Sin(param), Math.Cos(param));
            return KeepTurn(angle, param);
        }

        // Puts value in the same turn as reference (atan2 folds it into (-π, π]).
        private static double KeepTurn(double value, double reference)
        {
            var twoPi = Math.PI * 2;
            var turns = Math.Round((reference - value) / twoPi);
            return value + turns * twoPi;
        }

        /// <summary>
        /// The point at geometric angle (relative to the X radius).
        /// </summary>
        public Vector2 EvalPoint(double angle)
        {
            var t = EvalParamFromAngle(angle);
            return PointAtParam(Center, RadiusX, RadiusY, Rotation, t);
        }

        private static Vector2 PointAtParam(Vector2 center, double rx, double ry, double rotation, double t)
        {
            double x = rx * Math.Cos(t), y = ry * Math.Sin(t);
            double c = Math.Cos(rotation), s = Math.Sin(rotation);
            return new Vector2(center.X + x * c - y * s, center.Y + x * s + y * c);
        }

        /// <summary>
        /// The point at fraction t of the way from start to end (three.js EllipseCurve.getPoint);
        /// the angles are geometric, and equal start and end angles are a full turn.
        /// </summary>
        public static Vector2 getEllipsePoint(Vector2 center, double radiusX, double radiusY, double startAngle, double endAngle, double rotation, bool isClockwise, double t)
        {
            double ratio = radiusX == 0 ? 1 : radiusY / radiusX;
            double start = ParamOf(ratio, startAngle);
            double end = ParamOf(ratio, endAngle);
            double twoPi = Math.PI * 2;
            double delta = end - start;
            while (delta < 0) delta += twoPi;
            while (delta > twoPi) delta -= twoPi;
            if (delta < double.Epsilon) delta = twoPi;
            if (isClockwise) delta = delta == twoPi ? -twoPi : delta - twoPi;
            return PointAtParam(center, radiusX, radiusY, rotation, start + t * delta);
        }

        private static double ParamOf(double ratio, double angle)
        {
            var t = Math.Atan2(Math.Sin(angle), ratio * Math.Cos(angle));
            return KeepTurn(t, angle);
        }

        public static Vector2[] GetPoints(int div, double scaleInFuture, Vector2 center, double radiusX, double radiusY, double startAngle, double endAngle, double rotation, bool isClockwise)
        {
            if (div <= 0)
            {
                double sweep = (isClockwise ? startAngle - endAngle : endAngle - startAngle).NormalizeAngle();
                if (sweep == 0) sweep = Math.PI * 2;
                div = MathEx.GetArcDiv(Math.Max(radiusX, radiusY) * scaleInFuture, sweep);
            }
            var points = new Vector2[div + 1];
            for (int i = 0; i <= div; i++)
            {
                points[i] = getEllipsePoint(center, radiusX, radiusY, startAngle, endAngle, rotation, isClockwise, (double)i / div);
            }
            return points;
        }

        public override Vector2[] GetPoints(int div = 5, double scaleInFuture = 1)
        {
            return GetPoints(div, scaleInFuture, Center, RadiusX, RadiusY, StartAngle, EndAngle, Rotation, IsClockwise);
        }

        public static Vector2 GetEllipseSP(Ellipse2d e)
        {
            return getEllipsePoint(e.Center, e.RadiusX, e.RadiusY, e.StartAngle, e.EndAngle, e.Rotation, e.IsClockwise, 0);
        }

        public static Vector2 GetEllipseEP(Ellipse2d e)
        {
            return getEllipsePoint(e.Center, e.RadiusX, e.RadiusY, e.StartAngle, e.EndAngle, e.Rotation, e.IsClockwise, 1);
        }

        /// <summary>
        /// Nearest point of the full ellipse to point (Newton steps on the parameter).
        /// </summary>
        public static Vector2 Perpendicular(Vector2 point, Ellipse2d e)
        {
            var local = (point - e.Center).RotateAround(0, 0, -e.Rotation);
            double a = e.RadiusX, b = e.RadiusY;
            double t = Math.Atan2(a * local.Y, b * local.X);
            for (int i = 0; i < 20; i++)
            {
                double c = Math.Cos(t), s = Math.Sin(t);
                double f = (a * a - b * b) * c * s - local.X * a * s + local.Y * b * c;
                double df = (a * a - b * b) * (c * c - s * s) - local.X * a * c - local.Y * b * s;
                if (df == 0) break;
                double step = f / df;
                t -= step;
                if (Math.Abs(step) < 1e-12) break;
            }
            return PointAtParam(e.Center, a, b, e.Rotation, t);
        }

        public static bool IsPointOnEllipse2d(Vector2 point, Ellipse2d e, double epsilon = 0.001)
        {
            return e.IsPointOn(point, epsilon);
        }

        /// <summary>
        /// On the ellipse within epsilon and inside the swept part.
        /// </summary>
        public override bool IsPointOn(Vector2 point, double epsilon = 0.001)
        {
            var foot = Perpendicular(point, this);
            if (foot.DistanceTo(point) > epsilon) return false;
            var local = (foot - Center).RotateAround(0, 0, -Rotation);
            double angle = Math.Atan2(local.Y, local.X);
            double sweep = (IsClockwise ? StartAngle - EndAngle : EndAngle - StartAngle).NormalizeAngle();
            if (sweep == 0) return true;
            double delta = (IsClockwise ? StartAngle - angle : angle - StartAngle).NormalizeAngle();
            double eps = epsilon / Math.Max(Math.Min(RadiusX, RadiusY), 1e-12);
            return delta <= sweep + eps || delta >= Math.PI * 2 - eps;
        }

        public override Curve2d Translate(Vector2 offset)
        {
            Center.Add(offset);
            return this;
        }

        public override Curve2d RotateAround(Vector2 basePoint, double angle)
        {
            Center.RotateAround(basePoint, angle);
            Rotation += angle;
            return this;
        }

        public override Curve2d Rotate(Vector2 basePoint, double rotateAngle)
        {
            return RotateAround(basePoint, rotateAngle);
        }

        /// <summary>
        /// Reflection: the X radius direction is reflected and the sense of travel reverses.
        /// </summary>
        public override Curve2d Mirror(Vector2 axisStart, Vector2 axisDir)
        {
            double axisAngle = axisDir.Angle();
            Center.Mirror(axisStart, axisDir);
            Rotation = 2 * axisAngle - Rotation;
            StartAngle = -StartAngle;
            EndAngle = -EndAngle;
            IsClockwise = !IsClockwise;
            return this;
        }

        public override Curve2d newMirror(Vector2 axisStart, Vector2 axisDir)
        {
            Center = Center.Clone();
            return Mirror(axisStart, axisDir);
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
            RadiusX *= Math.Abs(scaleFactor);
            RadiusY *= Math.Abs(scaleFactor);
            return this;
        }

        public override Curve2d Scale(double scaleFactor, Matrix3 matrix3)
        {
            Center = matrix3.MultiplyPoint(Center.Clone());
            RadiusX *= scaleFactor;
            RadiusY *= scaleFactor;
            return this;
        }

        public override Curve2d Scale(Vector2 basePoint, Vector2 scaleVector, Box2 box2)
        {
            Center = Matrix3.GetScale(basePoint, scaleVector, box2).MultiplyPoint(Center.Clone());
            var scaleFactor = Vector2.Distance(basePoint, scaleVector) / (box2.Width / 2);
            RadiusX *= scaleFactor;
            RadiusY *= scaleFactor;
            return this;
        }
    }
}
