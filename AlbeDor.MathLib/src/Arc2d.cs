using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 二维圆弧。角度为弧度；不顺时针时从 StartAngle 逆时针转到 EndAngle，顺时针时从 StartAngle 顺时针转到 EndAngle。
    /// Startp/Endp/Midp 可单独设置；未设置或改了圆心、半径、角度后按这些值重新求出。
    /// </summary>
    public class Arc2d : Curve2d
    {
        private Vector2 _center;
        private double _radius;
        private double _startAngle;
        private double _endAngle;
        private bool _isClockwise;
        private Vector2 _startp;
        private Vector2 _endp;
        private Vector2 _midp;

        public Arc2d()
        {
            Type = Curve2dType.Arc2d;
            isClosed = false;
        }

        public Arc2d(double startAngle, double endAngle, Vector2 center, double radius, bool isClockwise) : this()
        {
            _startAngle = startAngle;
            _endAngle = endAngle;
            _center = center;
            _radius = radius;
            _isClockwise = isClockwise;
        }

        [JsonInclude]
        public Vector2 Center { get => _center; set { _center = value; ResetPoints(); } }
        public double Radius { get => _radius; set { _radius = value; ResetPoints(); } }
        public double StartAngle { get => _startAngle; set { _startAngle = value; ResetPoints(); } }
        public double EndAngle { get => _endAngle; set { _endAngle = value; ResetPoints(); } }
        public bool IsClockwise { get => _isClockwise; set { _isClockwise = value; _midp = null; } }

        /// <summary>
        /// Reference direction of the angles (the +X axis unless set).
        /// </summary>
        public Vector2 RefVec { get; set; } = new Vector2(1, 0);

        [JsonIgnore]
        public Vector2 Startp
        {
            get => _startp ??= GetArcPoint(_center, _startAngle, _radius);
            set
            {
                _startp = value;
                _midp = null;
            }
        }

        [JsonIgnore]
        public Vector2 Endp
        {
            get => _endp ??= GetArcPoint(_center, _endAngle, _radius);
            set
            {
                _endp = value;
                _midp = null;
            }
        }

        [JsonIgnore]
        public Vector2 Midp
        {
            get => _midp ??= GetMidPoint(_isClockwise);
            set => _midp = value;
        }

        /// <summary>
        /// Sweep in radians, [0, 2π); 0 for a full turn.
        /// </summary>
        [JsonIgnore]
        public double SweepAngle => (_isClockwise ? _startAngle - _endAngle : _endAngle - _startAngle).NormalizeAngle();

        /// <summary>
        /// Signed sweep: positive counter-clockwise, negative clockwise.
        /// </summary>
        [JsonIgnore]
        public double MoveAngle => _isClockwise ? -SweepAngle : SweepAngle;

        [JsonIgnore]
        public override double Length => SweepAngle * _radius;

        private void ResetPoints()
        {
            _startp = null;
            _endp = null;
            _midp = null;
        }

        public override void Copy(Curve2d src)
        {
            Copy((Arc2d)src);
        }

        public Arc2d Copy(Arc2d src)
        {
            _center = src._center?.Clone();
            _radius = src._radius;
            _startAngle = src._startAngle;
            _endAngle = src._endAngle;
            _isClockwise = src._isClockwise;
            _startp = src._startp?.Clone();
            _endp = src._endp?.Clone();
            _midp = src._midp?.Clone();
            RefVec = src.RefVec?.Clone();
            Name = src.Name;
            return this;
        }

        public override Curve2d Clone()
        {
            return new Arc2d().Copy(this);
        }

        public Circle2d ToCircle()
        {
            return new Circle2d(_center.Clone(), _radius);
        }

        public override Curve3d ToCurve3d()
        {
            return new Arc3d(_center.ToVector3(), _radius, _startAngle, _endAngle, _isClockwise);
        }

        /// <summary>
        /// The point half way along the arc in its own sense.
        /// </summary>
        public Vector2 GetMidPoint() => GetMidPoint(_isClockwise);

        /// <summary>
        /// The point half way along the arc, turning from the start in the given sense.
        /// </summary>
        public Vector2 GetMidPoint(bool isClockwise)
        {
            double sweep = (isClockwise ? _startAngle - _endAngle : _endAngle - _startAngle).NormalizeAngle();
            if (sweep == 0) sweep = Math.PI * 2;
            double angle = _startAngle + (isClockwise ? -sweep / 2 : sweep / 2);
            return GetArcPoint(_center, angle, _radius);
        }

        /// <summary>
        /// Unit tangent in the direction of travel at fraction t (0 start, 1 end) of the arc.
        /// </summary>
        public Vector2 GetTangentAt(double t)
        {
            double sweep = SweepAngle == 0 ? Math.PI * 2 : SweepAngle;
            double angle = _startAngle + (_isClockwise ? -1 : 1) * sweep * t;
            return TangentAtAngle(angle, _isClockwise);
        }

        public Vector2 GetStartTangent()
        {
            return TangentAtAngle(_startAngle, _isClockwise);
        }

        public Vector2 GetEndTangent()
        {
            return TangentAtAngle(_endAngle, _isClockwise);
        }

        private static Vector2 TangentAtAngle(double angle, bool isClockwise)
        {
            var tangent = new Vector2(-Math.Sin(angle), Math.Cos(angle));
            return isClockwise ? tangent.Negate() : tangent;
        }

        /// <summary>
        /// True when the angle (radians) lies within the arc's sweep.
        /// </summary>
        public bool ContainsAngle(double angle, double eps = 1e-9)
        {
            double sweep = SweepAngle == 0 ? Math.PI * 2 : SweepAngle;
            double delta = (_isClockwise ? _startAngle - angle : angle - _startAngle).NormalizeAngle();
            return delta <= sweep + eps || delta >= Math.PI * 2 - eps;
        }

        public override bool IsPointOn(Vector2 point, double epsilon = 0.001)
        {
            if (Math.Abs(point.DistanceTo(_center) - _radius) > epsilon) return false;
            return ContainsAngle(GetAngle(_center, point), _radius > 0 ? epsilon / _radius : 0);
        }

        /// <summary>
        /// True when both arcs lie on the same circle (within eps) and share more than a point.
        /// </summary>
        public bool HasArcOverlap(Arc2d other, double eps)
        {
            if (!_center.Vec2EQ(other._center, eps) || Math.Abs(_radius - other._radius) > eps) return false;
            double angleEps = _radius > 0 ? eps / _radius : eps;
            // Compare both counter-clockwise: [s, s + sweep].
            (double s1, double w1) = CcwSpan(this);
            (double s2, double w2) = CcwSpan(other);
            double d = (s2 - s1).NormalizeAngle();
            if (d < w1 - angleEps) return true;
            double d2 = (s1 - s2).NormalizeAngle();
            return d2 < w2 - angleEps;
        }

        private static (double start, double sweep) CcwSpan(Arc2d arc)
        {
            double sweep = arc.SweepAngle == 0 ? Math.PI * 2 : arc.SweepAngle;
            double start = arc._isClockwise ? arc._endAngle : arc._startAngle;
            return (start.NormalizeAngle(), sweep);
        }

        public Box2 GetBoundingBox()
        {
            return ComputeBoundingBox();
        }

        /// <summary>
        /// The end points plus each quadrant point the arc passes.
        /// </summary>
        public override Box2 ComputeBoundingBox(Box2 target = null)
        {
            target ??= new Box2();
            target.MakeEmpty();
            target.ExpandByPoint(GetArcPoint(_center, _startAngle, _radius));
            target.ExpandByPoint(GetArcPoint(_center, _endAngle, _radius));
            for (int i = 0; i < 4; i++)
            {
                double angle = i * Math.PI / 2;
                if (ContainsAngle(angle, 0)) target.ExpandByPoint(GetArcPoint(_center, angle, _radius));
            }
            return target;
        }

        /// <summary>
        /// div + 1 points from start to end; a div of zero or less takes the count from the radius
        /// times scaleInFuture.
        /// </summary>
        public override Vector2[] GetPoints(int div = 5, double scaleInFuture = 1)
        {
            return GetPoints(div, scaleInFuture, _center, _radius, _startAngle, _endAngle, _isClockwise);
        }

        public static Vector2[] GetPoints(int div, double scaleInFuture, Vector2 center, double radius, double startAngle, double endAngle, bool isClockwise)
        {
            double sweep = (isClockwise ? startAngle - endAngle : endAngle - startAngle).NormalizeAngle();
            if (sweep == 0) sweep = Math.PI * 2;
            if (div <= 0) div = MathEx.GetArcDiv(radius * scaleInFuture, sweep);
            var points = new Vector2[div + 1];
            double step = (isClockwise ? -sweep : sweep) / div;
            for (int i = 0; i < div; i++)
            {
                points[i] = GetArcPoint(center, startAngle + step * i, radius);
            }
            points[div] = GetArcPoint(center, startAngle + (isClockwise ? -sweep : sweep), radius);
            return points;
        }

        public override Curve2d Translate(Vector2 offset)
        {
            var startp = _startp?.Clone().Add(offset);
            var endp = _endp?.Clone().Add(offset);
            var midp = _midp?.Clone().Add(offset);
            _center.Add(offset);
            _startp = startp;
            _endp = endp;
            _midp = midp;
            return this;
        }

        public override Curve2d RotateAround(Vector2 basePoint, double angle)
        {
            _center.RotateAround(basePoint, angle);
            _startAngle += angle;
            _endAngle += angle;
            RefVec?.RotateAround(0, 0, angle);
            ResetPoints();
            return this;
        }

        public override Curve2d Rotate(Vector2 basePoint, double rotateAngle)
        {
            return RotateAround(basePoint, rotateAngle);
        }

        /// <summary>
        /// Reflection reverses the sense of travel.
        /// </summary>
        public override Curve2d Mirror(Vector2 axisStart, Vector2 axisDir)
        {
            var start = Startp.Clone().Mirror(axisStart, axisDir);
            var end = Endp.Clone().Mirror(axisStart, axisDir);
            _center.Mirror(axisStart, axisDir);
            _startAngle = GetAngle(_center, start);
            _endAngle = GetAngle(_center, end);
            _isClockwise = !_isClockwise;
            ResetPoints();
            return this;
        }

        public override Curve2d newMirror(Vector2 axisStart, Vector2 axisDir)
        {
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
            _center.Sub(basePoint).MultiplyScalar(scaleFactor).Add(basePoint);
            _radius *= Math.Abs(scaleFactor);
            if (scaleFactor < 0)
            {
                _startAngle += Math.PI;
                _endAngle += Math.PI;
            }
            ResetPoints();
            return this;
        }

        public override Curve2d Scale(double scaleFactor, Matrix3 matrix3)
        {
            _center = matrix3.MultiplyPoint(_center.Clone());
            _radius *= scaleFactor;
            ResetPoints();
            return this;
        }

        public override Curve2d Scale(Vector2 basePoint, Vector2 scaleVector, Box2 box2)
        {
            var center = Matrix3.GetScale(basePoint, scaleVector, box2).MultiplyPoint(_center.Clone());
            var scaleFactor = Vector2.Distance(basePoint, scaleVector) / (box2.Width / 2);
            _center = center;
            _radius *= scaleFactor;
            ResetPoints();
            return this;
        }

        public override Curve2d Reverse()
        {
            (_startAngle, _endAngle) = (_endAngle, _startAngle);
            _isClockwise = !_isClockwise;
            ResetPoints();
            return this;
        }

        /// <summary>
        /// Direction of p from center in radians, [0, 2π).
        /// </summary>
        public static double GetAngle(Vector2 center, Vector2 p)
        {
            return (p - center).Angle();
        }

        public static Vector2 GetArcPoint(Vector2 center, double angle, double radius)
        {
            return new Vector2(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));
        }

        /// <summary>
        /// Centre of the circle through three points; null when they are collinear.
        /// </summary>
        public static Vector2 GetCenter(Vector2 p1, Vector2 p2, Vector2 p3)
        {
            double ax = p1.X, ay = p1.Y, bx = p2.X, by = p2.Y, cx = p3.X, cy = p3.Y;
            double d = 2 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
            if (Math.Abs(d) < 1e-12) return null;
            double a2 = ax * ax + ay * ay, b2 = bx * bx + by * by, c2 = cx * cx + cy * cy;
            return new Vector2((a2 * (by - cy) + b2 * (cy - ay) + c2 * (ay - by)) / d,
                               (a2 * (cx - bx) + b2 * (ax - cx) + c2 * (bx - ax)) / d);
        }

        /// <summary>
        /// Unit tangent at the end of the arc, pointing on in the given sense of travel.
        /// </summary>
        public static Vector2 ArcTangential(Arc2d arc, bool isClockwise)
        {
            return TangentAtAngle(GetAngle(arc.Center, arc.Endp), isClockwise);
        }

        /// <summary>
        /// Unit tangent at point on the arc's circle in the given sense of travel.
        /// </summary>
        public static Vector2 ArcTangential1(Arc2d arc, Vector2 point, bool isClockwise)
        {
            return TangentAtAngle(GetAngle(arc.Center, point), isClockwise);
        }

        /// <summary>
        /// Nearest point of the arc to point, and its distance.
        /// </summary>
        public static Vector2 ClosestPointToArc(Arc2d arc, Vector2 point, out double distance)
        {
            Vector2 closest;
            if (point.DistanceTo(arc.Center) > 0 && arc.ContainsAngle(GetAngle(arc.Center, point)))
            {
                closest = GetArcPoint(arc.Center, GetAngle(arc.Center, point), arc.Radius);
            }
            else
            {
                var s = GetArcPoint(arc.Center, arc.StartAngle, arc.Radius);
                var e = GetArcPoint(arc.Center, arc.EndAngle, arc.Radius);
                closest = point.DistanceTo(s) <= point.DistanceTo(e) ? s : e;
            }
            distance = closest.DistanceTo(point);
            return closest;
        }

        public static double PointToArcDistance(Arc2d arc, Vector2 point)
        {
            ClosestPointToArc(arc, point, out double distance);
            return distance;
        }

        /// <summary>
        /// True when the ray from point towards +X crosses the arc an odd number of times.
        /// </summary>
        public static bool IsRayIntersectingArc(Vector2 point, Arc2d arc)
        {
            double dy = point.Y - arc.Center.Y;
            if (Math.Abs(dy) > arc.Radius) return false;
            double dx = Math.Sqrt(arc.Radius * arc.Radius - dy * dy);
            int count = 0;
            foreach (var x in dx == 0 ? new[] { arc.Center.X } : new[] { arc.Center.X - dx, arc.Center.X + dx })
            {
                var p = new Vector2(x, point.Y);
                if (x >= point.X && arc.ContainsAngle(GetAngle(arc.Center, p))) count++;
            }
            return count % 2 == 1;
        }

        private static Arc2d FromCenter(Vector2 center, double radius, Vector2 start, Vector2 end, bool isClockwise)
        {
            var arc = new Arc2d(GetAngle(center, start), GetAngle(center, end), center, radius, isClockwise);
            arc._startp = start.Clone();
            arc._endp = end.Clone();
            return arc;
        }

        /// <summary>
        /// Arc through three points: start, a point on the arc, end.
        /// </summary>
        public static Arc2d CreateARC(Vector2 start, Vector2 mid, Vector2 end)
        {
            var center = GetCenter(start, mid, end);
            if (center == null) return null;
            bool isClockwise = (mid - start).Cross(end - mid) < 0;
            var arc = FromCenter(center, center.DistanceTo(start), start, end, isClockwise);
            arc._midp = mid.Clone();
            return arc;
        }

        /// <summary>
        /// Start, centre and a point giving the end direction from the centre.
        /// </summary>
        public static Arc2d CreatePCE(Vector2 start, Vector2 center, Vector2 end, bool isClockwise = false)
        {
            double radius = center.DistanceTo(start);
            var endOnCircle = GetArcPoint(center, GetAngle(center, end), radius);
            return FromCenter(center.Clone(), radius, start, endOnCircle, isClockwise);
        }

        /// <summary>
        /// Start, centre and included angle in degrees; a negative angle turns clockwise.
        /// </summary>
        public static Arc2d CreatePCA(Vector2 start, Vector2 center, double angle)
        {
            double radius = center.DistanceTo(start);
            double startAngle = GetAngle(center, start);
            var end = GetArcPoint(center, startAngle + MathEx.DegToRad(angle), radius);
            return FromCenter(center.Clone(), radius, start, end, angle < 0);
        }

        /// <summary>
        /// Start, centre and a point whose direction from the centre ends the arc counter-clockwise.
        /// </summary>
        public static Arc2d CreatePCA(Vector2 start, Vector2 center, Vector2 point)
        {
            return CreatePCE(start, center, point, false);
        }

        /// <summary>
        /// Start, centre and chord length, counter-clockwise; a negative length turns clockwise.
        /// </summary>
        public static Arc2d CreatePCL(Vector2 start, Vector2 center, double chordLength)
        {
            double radius = center.DistanceTo(start);
            double half = MathEx.Clamp(Math.Abs(chordLength) / (2 * radius), -1, 1);
            double angle = 2 * Math.Asin(half) * Math.Sign(chordLength);
            return CreatePCA(start, center, MathEx.RadToDeg(angle));
        }

        /// <summary>
        /// Start, centre and a point whose distance from the start is the chord length.
        /// </summary>
        public static Arc2d CreatePCL(Vector2 start, Vector2 center, Vector2 point)
        {
            return CreatePCL(start, center, start.DistanceTo(point));
        }

        /// <summary>
        /// Start, end and included angle in degrees; a negative angle turns clockwise.
        /// </summary>
        public static Arc2d CreatePEA(Vector2 start, Vector2 end, double angle)
        {
            double included = MathEx.DegToRad(angle);
            if (Math.Abs(Math.Sin(included / 2)) < 1e-12) return null;
            double chord = start.DistanceTo(end);
            double radius = chord / (2 * Math.Abs(Math.Sin(included / 2)));
            var mid = (start + end) / 2;
            var dir = (end - start).Normalize();
            var left = new Vector2(-dir.Y, dir.X);
            // Distance from the chord middle to the centre, on the left for a counter-clockwise
            // arc under half a turn.
            double h = chord / 2 / Math.Tan(included / 2);
            var center = mid.Clone().AddScaledVector(left, h);
            return FromCenter(center, radius, start, end, included < 0);
        }

        /// <summary>
        /// Start, end and a point whose direction from the start gives the included angle.
        /// </summary>
        public static Arc2d CreatePEA(Vector2 start, Vector2 end, Vector2 point)
        {
            var v = point - start;
            return CreatePEA(start, end, MathEx.RadToDeg(Math.Atan2(v.Y, v.X)));
        }

        /// <summary>
        /// Start, end and the start tangent direction in degrees.
        /// </summary>
        public static Arc2d CreatePED(Vector2 start, Vector2 end, double direction)
        {
            double a = MathEx.DegToRad(direction);
            return CreatePED(start, end, start + new Vector2(Math.Cos(a), Math.Sin(a)));
        }

        /// <summary>
        /// Start, end and a point giving the start tangent direction from the start.
        /// </summary>
        public static Arc2d CreatePED(Vector2 start, Vector2 end, Vector2 point)
        {
            var tangent = (point - start).Normalize();
            var normal = new Vector2(-tangent.Y, tangent.X);
            var chord = end - start;
            double denom = 2 * normal.Dot(chord);
            if (Math.Abs(denom) < 1e-12) return null;
            double t = chord.LengthSq() / denom;
            var center = start.Clone().AddScaledVector(normal, t);
            bool isClockwise = tangent.Cross(chord) < 0;
            return FromCenter(center, Math.Abs(t), start, end, isClockwise);
        }

        /// <summary>
        /// Start, end and radius, counter-clockwise; the minor arc, or the major one for a
        /// negative radius.
        /// </summary>
        public static Arc2d CreatePER(Vector2 start, Vector2 end, double radius)
        {
            double r = Math.Abs(radius);
            double chord = start.DistanceTo(end);
            if (chord > 2 * r) r = chord / 2;
            double h = Math.Sqrt(Math.Max(0, r * r - chord * chord / 4));
            var mid = (start + end) / 2;
            var dir = (end - start).Normalize();
            var left = new Vector2(-dir.Y, dir.X);
            var center = mid.Clone().AddScaledVector(left, radius >= 0 ? h : -h);
            return FromCenter(center, r, start, end, false);
        }

        /// <summary>
        /// Start, end and a point whose distance from the end is the radius.
        /// </summary>
        public static Arc2d CreatePER(Vector2 start, Vector2 end, Vector2 point)
        {
            return CreatePER(start, end, end.DistanceTo(point));
        }

        /// <summary>
        /// Start, radius, included angle and chord direction, both in degrees.
        /// </summary>
        public static Arc2d CreatePRA(Vector2 start, double radius, double angle, double chordAngle)
        {
            double included = MathEx.DegToRad(angle);
            double chord = 2 * Math.Abs(radius) * Math.Abs(Math.Sin(included / 2));
            double c = MathEx.DegToRad(chordAngle);
            var end = start + new Vector2(Math.Cos(c), Math.Sin(c)) * chord;
            return CreatePEA(start, end, angle);
        }

        /// <summary>
        /// As above with the chord direction from the start to point.
        /// </summary>
        public static Arc2d CreatePRA(Vector2 start, double radius, double angle, Vector2 point)
        {
            var v = point - start;
            return CreatePRA(start, radius, angle, MathEx.RadToDeg(Math.Atan2(v.Y, v.X)));
        }

        /// <summary>
        /// Radius from the start to radiusPoint, included angle from the direction of anglePoint,
        /// chord direction towards chordPoint.
        /// </summary>
        public static Arc2d CreatePRA(Vector2 start, Vector2 radiusPoint, Vector2 anglePoint, Vector2 chordPoint)
        {
            var a = anglePoint - start;
            return CreatePRA(start, start.DistanceTo(radiusPoint), MathEx.RadToDeg(Math.Atan2(a.Y, a.X)), chordPoint);
        }
    }
}
