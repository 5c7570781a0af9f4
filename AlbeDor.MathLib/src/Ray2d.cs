/*
 * Models a 2D ray as an Origin point plus a Direction vector and implements the Curve2d operations
 * on it: copying, transforms, a point-on test and snapping. Every transform changes this instance
 * and returns it, so calls can be chained. Translation, the Move overloads and the Scale overloads
 * change only Origin and leave Direction as it is. Rotation and mirroring also turn Direction,
 * either directly or by mapping the point Origin + Direction and taking the difference from the
 * mapped origin. SnapPoint uses IsPointOn with a loose tolerance to reject candidates that lie
 * behind the origin.
 */
using System.Collections.Generic;
using System;
using System.Linq;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 2d射线
    /// </summary>
    public class Ray2d:Curve2d
    {
        /// <summary>
        /// 起点
        /// </summary>
        public Vector2 Origin;
        /// <summary>
        /// 方向
        /// </summary>
        public Vector2 Direction;
        /// <summary>
        /// 长度，返回PositiveInfinity
        /// </summary>
        public override double Length => Double.PositiveInfinity;
        /// <summary>
        /// Null arguments default to a zero origin and the vector (0,1), so a parameterless ray
        /// starts at the origin and points along +Y.
        /// </summary>
        public Ray2d(Vector2 origin = null, Vector2 direction = null) : base()
        {
            if(origin is null) origin = new Vector2();
            if(direction is null) direction = new Vector2(0,1);
            Origin = origin;
            Direction = direction;
            Type = Curve2dType.Ray2d;
        }

        /// <summary>
        /// Unlike CreateRAY, which stores the given vector references, Set calls Copy on the
        /// existing Origin and Direction objects instead of replacing them.
        /// </summary>
        public Ray2d Set(Vector2 origin, Vector2 direction)
        {
            Origin.Copy(origin);
            Direction.Copy(direction);

            return this;
        }

        ///<inheritdoc/>
        public override void Copy(Curve2d src) 
        {
            // src must be a Ray2d; any other type makes the as-cast yield null, and the member
            // access that follows then throws.
            var ray = src as Ray2d;
            Origin.Copy(ray.Origin);
            Direction.Copy(ray.Direction);
        }

        /// <inheritdoc/>
        public override Curve2d Clone()
        {
            // The default constructor supplies vectors for Copy to write into, since Copy works on
            // the existing Origin and Direction rather than assigning new ones.
            var c = new Ray2d();
            c.Copy(this);
            return c;
        }
        public static Ray2d CreateRAY(Vector2 origin, Vector2 direction)
        {
            // The nulls make the constructor build default vectors, which the initializer then
            // replaces, so the returned ray holds the caller's own origin and direction objects.
            return new Ray2d(null,null) { Origin = origin, Direction = direction };
        }

        /// <summary>
        /// 位移
        /// </summary>
        /// <param name="offset"></param>
        /// <returns></returns>
        public override Curve2d Translate(Vector2 offset)
        {
            // Direction is a free vector, so translating the ray moves only its origin.
            Origin.Add(offset);

            return this;
        }

        /// <summary>
        /// 旋转
        /// </summary>
        /// <param name="basePoint"></param>
        /// <param name="angle"></param>
        /// <returns></returns>
        public override Curve2d RotateAround(Vector2 basePoint, double angle)
        {
            Origin.RotateAround(basePoint, angle);
            // Direction is a vector, not a point, so it is turned about the zero vector rather
            // than about basePoint.
            Direction.RotateAround(new Vector2(), angle);

            return this;
        }

        ///<inheritdoc/>
        public override Curve2d Mirror(Vector2 axisStart, Vector2 axisDir)
        {
            // The point one direction-length ahead is mirrored along with the origin, and
            // Direction is rebuilt from the two images. Example: with the X axis as mirror, origin
            // (1,2) and direction (1,1) give end (2,3) → (2,-3) and origin (1,-2), so the new
            // direction is (1,-1).
            var end = Origin + Direction;
            Origin.Mirror(axisStart, axisDir);
            end.Mirror(axisStart, axisDir);
            Direction = end - Origin;

            return this;
        }

        public override Curve2d newMirror(Vector2 axisStart, Vector2 axisDir) 
        {
            var matrix = Matrix3.GetMirror(axisStart, axisDir);
            // Origin and origin plus direction both pass through the mirror matrix as points;
            // subtracting the mapped origin turns the mapped end point back into a vector relative
            // to the new origin.
            var o = matrix.MultiplyPoint(Origin.Clone());
            var d = matrix.MultiplyPoint(Origin + Direction);
            d = d - o;
            var newRay = Ray2d.CreateRAY(o, d);
            // CreateRAY stores o and d as they are, so these assignments replace Origin and
            // Direction with new objects rather than writing into the old ones.
            Origin = newRay.Origin;
            Direction = newRay.Direction;

            return this;
        }

        public override Curve2d Rotate(Vector2 basePoint, double rotateAngle) 
        {

            // Unlike RotateAround, which calls Vector2.RotateAround on the existing vectors, this
            // builds a rotation matrix about basePoint and swaps in new Origin and Direction
            // objects.
            var matrix = Matrix3.RotateInRadian(rotateAngle, basePoint);
            var o = matrix.MultiplyPoint(Origin.Clone());
            // Origin plus direction goes through the same point transform as the origin and is
            // then made relative to the new origin, as in newMirror.
            var d = matrix.MultiplyPoint(Origin + Direction);
            d = d - o;
            var newRay = Ray2d.CreateRAY(o, d);
            Origin = newRay.Origin;
            Direction = newRay.Direction;

            return this;
        }
        public override Curve2d Move(Vector2 startPoint, Vector2 endPoint) 
        {
            // The move is the offset from startPoint to endPoint. Example: start (1,1) and end
            // (4,5) give dx 3 and dy 4, so origin (0,0) becomes (3,4); Direction keeps the same
            // object.
            double dx = (endPoint.X - startPoint.X);
            double dy = (endPoint.Y - startPoint.Y);

            Ray2d newRay = Ray2d.CreateRAY(new Vector2(this.Origin.X + dx, this.Origin.Y + dy), Direction);

            Origin = newRay.Origin;
            Direction = newRay.Direction;

            return this;
        }
        public override Curve2d Move(Vector2 moveVector) 
        {

            // Same as the two-point Move, with the offset given directly.
            Ray2d newRay = Ray2d.CreateRAY(new Vector2(this.Origin.X + moveVector.X, this.Origin.Y + moveVector.Y), Direction);
            Origin = newRay.Origin;
            Direction = newRay.Direction;

            return this;
        }
        public override Curve2d Scale(Vector2 basePoint, double scaleFactor)
        {

            // Only the origin goes through the scale matrix; Direction keeps both its object and
            // its value.
            var o = Matrix3.GetScale(basePoint, scaleFactor).MultiplyPoint(Origin.Clone());
            Ray2d newRay = Ray2d.CreateRAY(o, this.Direction);
            Origin = newRay.Origin;
            Direction = newRay.Direction;
            return this;
        }
        public override Curve2d Scale(double scaleFactor, Matrix3 matrix3) 
        {
            // The mapping comes entirely from matrix3; scaleFactor is not read here.
            var o = matrix3.MultiplyPoint(Origin.Clone());
            Ray2d newRay = Ray2d.CreateRAY(o, this.Direction);
            Origin = newRay.Origin;
            Direction = newRay.Direction;
            return this;
        }
        public override Curve2d Scale(Vector2 basePoint, Vector2 scaleVector, Box2 box2) 
        {
            // Non-uniform scaling likewise maps only the origin, through the matrix built from
            // basePoint, scaleVector and box2.
            var o = Matrix3.GetScale(basePoint, scaleVector, box2).MultiplyPoint(Origin.Clone());
            Ray2d newRay = Ray2d.CreateRAY(o, Direction);
            Origin = newRay.Origin;
            Direction = newRay.Direction;
            return this;
        }
        /// <summary>
        /// 获得特征点
        /// </summary>
        /// <param name="div"></param>
        /// <param name="scaleInFuture"></param>
        /// <returns></returns>
        public override Vector2[] GetPoints(int div = 5, double scaleInFuture = 1)
        {
            // A ray has no finite end, so its only characteristic point is a copy of the origin;
            // div and scaleInFuture are not used.
            return new Vector2[] { Origin.Clone() };
        }

        /// <summary>
        /// 是否位于射线上
        /// </summary>
        /// <param name="point"></param>
        /// <param name="epsilon"></param>
        /// <returns></returns>
        public override bool IsPointOn(Vector2 point, double epsilon = 0.001)
        {
            double vx = point.X - Origin.X;
            double vy = point.Y - Origin.Y;
            // t 的计算方式：使用向量投影公式 P = Origin + t * Direction
            // 当 t > 0 时，点在射线正方向上
            if (Direction.X * Direction.X + Direction.Y * Direction.Y < epsilon * epsilon)
            {
                // 方向向量近似为零向量
                return vx * vx + vy * vy < epsilon * epsilon;
            }

            // t is solved from the component of Direction with the larger magnitude, so the
            // division never uses the smaller, possibly zero component; the other axis is then
            // checked through the projected point. Example: origin (0,0), direction (2,1) and
            // point (4,2.0005) give t = 2 and projection (4,2). Y is off by only 0.0005, so the
            // result is true. The point (-4,-2) gives t = -2 and returns false.
            double t;
            if (Math.Abs(Direction.X) > Math.Abs(Direction.Y))
            {
                t = vx / Direction.X;
            }
            else
            {
                t = vy / Direction.Y;
            }

            // 计算射线上的投影点
            double projX = Origin.X + t * Direction.X;
            double projY = Origin.Y + t * Direction.Y;
            // 检查该点是否与给定点接近
            if (Math.Abs(point.X - projX) > epsilon || Math.Abs(point.Y - projY) > epsilon)
            {
                return false;
            }
            // 检查点是否在原点以后
            return t >= -epsilon;
        }

        public override (SnapPointType, Vector2) SnapPoint(Vector2 curPoint, List<Vector2> prePoints, double maxDistance, SnapPointType snapPointType, Polygon2d testPoly = null)
        {
            // Candidates are collected with their snap type, and after all checks the one nearest
            // curPoint is returned.
            var pointDic = new CustomDictionary<Vector2, SnapPointType>();
            if (snapPointType.Has(SnapPointType.Endpoint))
            {
                if (curPoint.DistanceTo(Origin) <= maxDistance)
                {
                    // The origin is the only endpoint a ray has.
                    pointDic.Add(Origin, SnapPointType.Endpoint);
                }
            }
            if (snapPointType.Has(SnapPointType.Perpendicular))
            {
                if (prePoints != null)
                {
                    // The point 1000 direction-lengths along the ray serves as the second point
                    // for the foot computation. IsPointOn with tolerance 0.5 then drops feet that
                    // lie behind the origin.
                    var p2 = Origin + Direction * 1000;
                    foreach (var p1 in prePoints)
                    {
                        var pp = Line2d.FindFoot(Origin, p2, p1);
                        if (curPoint.DistanceTo(pp) <= maxDistance && IsPointOn(pp, 0.5))
                        {
                            pointDic.Add(pp, SnapPointType.Perpendicular);
                        }
                    }
                }
            }

            // Nearest is tried only when no endpoint or perpendicular candidate was found, so
            // those types take priority over a plain nearest point.
            if (pointDic.Count == 0 && snapPointType.Has(SnapPointType.Nearest))
            {
                MathEx.PointToLineDistance(Origin, Origin + Direction * 1000, curPoint, out var lastPoint, out var distance);
                if (distance <= maxDistance && IsPointOn(lastPoint, 0.5))
                {
                    pointDic.Add(lastPoint, SnapPointType.Nearest);
                }
            }
            if (pointDic.Count > 0)
            {
                var list = pointDic.OrderBy(k => k.Key.DistanceTo(curPoint)).ToList();
                return (list.First().Value, list.First().Key);
            }

            // With no candidate, snapping falls to the base class, and testPoly is not passed on.
            return base.SnapPoint(curPoint, prePoints, maxDistance, snapPointType);
        }
    }
}
