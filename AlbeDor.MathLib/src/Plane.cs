using System;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 平面 Normal·p + Constant = 0（three.js Plane 语义）。
    /// </summary>
    public class Plane
    {
        public Vector3 Normal;
        public double Constant;

        public Plane(Vector3 normal = null, double constant = 0)
        {
            Normal = normal ?? new Vector3(1, 0, 0);
            Constant = constant;
        }

        public Plane Set(Vector3 normal, double constant)
        {
            Normal.Copy(normal);
            Constant = constant;
            return this;
        }

        public Plane SetFromNormalAndCoplanarPoint(Vector3 normal, Vector3 point)
        {
            Normal.Copy(normal);
            Constant = -point.Dot(Normal);
            return this;
        }

        /// <summary>
        /// Normal by the right hand from a to b to c.
        /// </summary>
        public Plane SetFromCoplanarPoints(Vector3 a, Vector3 b, Vector3 c)
        {
            var normal = c.Clone().Sub(b).Cross(a.Clone().Sub(b)).Normalize();
            return SetFromNormalAndCoplanarPoint(normal, a);
        }

        public Plane Clone()
        {
            return new Plane(Normal.Clone(), Constant);
        }

        public Plane Copy(Plane plane)
        {
            Normal.Copy(plane.Normal);
            Constant = plane.Constant;
            return this;
        }

        public Plane Negate()
        {
            Constant *= -1;
            Normal.Negate();
            return this;
        }

        /// <summary>
        /// Signed distance; positive on the side the normal points to.
        /// </summary>
        public double DistanceToPoint(Vector3 point)
        {
            return Normal.Dot(point) + Constant;
        }

        public Vector3 ProjectPoint(Vector3 point, Vector3 target = null)
        {
            target ??= new Vector3();
            return target.Copy(Normal).MulScalar(-DistanceToPoint(point)).Add(point);
        }

        public Vector3 CoplanarPoint(Vector3 target = null)
        {
            target ??= new Vector3();
            return target.Copy(Normal).MulScalar(-Constant);
        }

        /// <summary>
        /// The point where the segment meets the plane, or null when it does not.
        /// </summary>
        public Vector3 IntersectLine(Line3d line, Vector3 target = null)
        {
            target ??= new Vector3();
            var direction = line.End.Clone().Sub(line.Start);
            var denominator = Normal.Dot(direction);
            if (denominator == 0)
            {
                if (DistanceToPoint(line.Start) == 0) return target.Copy(line.Start);
                return null;
            }
            var t = -(line.Start.Dot(Normal) + Constant) / denominator;
            if (t < 0 || t > 1) return null;
            return target.Copy(line.Start).AddScaledVector(direction, t);
        }

        public bool IntersectsBox(Box3 box)
        {
            return box.IntersectsPlane(this);
        }

        public Plane ApplyMatrix4(Matrix4 matrix, Matrix3 optionalNormalMatrix = null)
        {
            var normalMatrix = optionalNormalMatrix ?? new Matrix3().GetNormalMatrix(matrix);
            var referencePoint = CoplanarPoint(new Vector3()).ApplyMatrix4(matrix);
            var normal = Normal.ApplyMatrix3(normalMatrix).Normalize();
            Constant = -referencePoint.Dot(normal);
            return this;
        }

        public Plane Translate(Vector3 offset)
        {
            Constant -= offset.Dot(Normal);
            return this;
        }

        public bool Equals(Plane plane)
        {
            return plane is not null && plane.Normal.Equals(Normal) && plane.Constant == Constant;
        }
    }

    /// <summary>
    /// Per-thread scratch objects for Plane work.
    /// </summary>
    public sealed class PlaneContext
    {
    }

    /// <summary>
    /// 射线（three.js Ray 语义）。相交方法在无交点时返回 null。
    /// </summary>
    public class Ray
    {
        public Vector3 Origin;
        public Vector3 Direction;

        public Ray(Vector3 origin = null, Vector3 direction = null)
        {
            Origin = origin ?? new Vector3();
            Direction = direction ?? new Vector3(0, 0, -1);
        }

        public Ray Copy(Ray ray)
        {
            Origin.Copy(ray.Origin);
            Direction.Copy(ray.Direction);
            return this;
        }

        public Vector3 At(double t, Vector3 target = null)
        {
            return (target ?? new Vector3()).Copy(Origin).AddScaledVector(Direction, t);
        }

        public Ray ApplyMatrix4(Matrix4 matrix4)
        {
            Origin.ApplyMatrix4(matrix4);
            Direction.TransformDirection(matrix4);
            return this;
        }

        public double DistanceSqToPoint(Vector3 point)
        {
            var directionDistance = point.Clone().Sub(Origin).Dot(Direction);
            if (directionDistance < 0) return Origin.DistanceToSquared(point);
            return At(directionDistance).DistanceToSquared(point);
        }

        /// <summary>
        /// Squared distance between the ray and the segment v0-v1; the closest points are written
        /// to the optional targets.
        /// </summary>
        public double DistanceSqToSegment(Vector3 v0, Vector3 v1, Vector3 optionalPointOnRay = null, Vector3 optionalPointOnSegment = null)
        {
            var segCenter = v0.Clone().Add(v1).MulScalar(0.5);
            var segDir = v1.Clone().Sub(v0).Normalize();
            var diff = Origin.Clone().Sub(segCenter);

            double segExtent = v0.DistanceTo(v1) * 0.5;
            double a01 = -Direction.Dot(segDir);
            double b0 = diff.Dot(Direction);
            double b1 = -diff.Dot(segDir);
            double c = diff.LengthSq();
            double det = Math.Abs(1 - a01 * a01);
            double s0, s1, sqrDist, extDet;

            if (det > 0)
            {
                s0 = a01 * b1 - b0;
                s1 = a01 * b0 - b1;
                extDet = segExtent * det;
                if (s0 >= 0)
                {
                    if (s1 >= -extDet)
                    {
                        if (s1 <= extDet)
                        {
                            double invDet = 1 / det;
                            s0 *= invDet;
                            s1 *= invDet;
                            sqrDist = s0 * (s0 + a01 * s1 + 2 * b0) + s1 * (a01 * s0 + s1 + 2 * b1) + c;
                        }
                        else
                        {
                            s1 = segExtent;
                            s0 = Math.Max(0, -(a01 * s1 + b0));
                            sqrDist = -s0 * s0 + s1 * (s1 + 2 * b1) + c;
                        }
                    }
                    else
                    {
                        s1 = -segExtent;
                        s0 = Math.Max(0, -(a01 * s1 + b0));
                        sqrDist = -s0 * s0 + s1 * (s1 + 2 * b1) + c;
                    }
                }
                else
                {
                    if (s1 <= -extDet)
                    {
                        s0 = Math.Max(0, -(-a01 * segExtent + b0));
                        s1 = s0 > 0 ? -segExtent : Math.Min(Math.Max(-segExtent, -b1), segExtent);
                        sqrDist = -s0 * s0 + s1 * (s1 + 2 * b1) + c;
                    }
                    else if (s1 <= extDet)
                    {
                        s0 = 0;
                        s1 = Math.Min(Math.Max(-segExtent, -b1), segExtent);
                        sqrDist = s1 * (s1 + 2 * b1) + c;
                    }
                    else
                    {
                        s0 = Math.Max(0, -(a01 * segExtent + b0));
                        s1 = s0 > 0 ? segExtent : Math.Min(Math.Max(-segExtent, -b1), segExtent);
                        sqrDist = -s0 * s0 + s1 * (s1 + 2 * b1) + c;
                    }
                }
            }
            else
            {
                s1 = a01 > 0 ? -segExtent : segExtent;
                s0 = Math.Max(0, -(a01 * s1 + b0));
                sqrDist = -s0 * s0 + s1 * (s1 + 2 * b1) + c;
            }

            optionalPointOnRay?.Copy(Origin).AddScaledVector(Direction, s0);
            optionalPointOnSegment?.Copy(segCenter).AddScaledVector(segDir, s1);
            return sqrDist;
        }

        /// <summary>
        /// Distance along the ray to the plane; null when parallel off the plane or behind.
        /// </summary>
        public double? DistanceToPlane(Plane plane)
        {
            var denominator = plane.Normal.Dot(Direction);
            if (denominator == 0)
            {
                if (plane.DistanceToPoint(Origin) == 0) return 0;
                return null;
            }
            var t = -(Origin.Dot(plane.Normal) + plane.Constant) / denominator;
            return t >= 0 ? t : (double?)null;
        }

        public Vector3 IntersectPlane(Plane plane, Vector3 target = null)
        {
            var t = DistanceToPlane(plane);
            if (t == null) return null;
            return At(t.Value, target);
        }

        public Vector3 IntersectBox(Box3 box, Vector3 target = null)
        {
            double tmin, tmax, tymin, tymax, tzmin, tzmax;
            double invdirx = 1 / Direction.X, invdiry = 1 / Direction.Y, invdirz = 1 / Direction.Z;

            if (invdirx >= 0) { tmin = (box.Min.X - Origin.X) * invdirx; tmax = (box.Max.X - Origin.X) * invdirx; }
            else { tmin = (box.Max.X - Origin.X) * invdirx; tmax = (box.Min.X - Origin.X) * invdirx; }

            if (invdiry >= 0) { tymin = (box.Min.Y - Origin.Y) * invdiry; tymax = (box.Max.Y - Origin.Y) * invdiry; }
            else { tymin = (box.Max.Y - Origin.Y) * invdiry; tymax = (box.Min.Y - Origin.Y) * invdiry; }

            if (tmin > tymax || tymin > tmax) return null;
            if (tymin > tmin || double.IsNaN(tmin)) tmin = tymin;
            if (tymax < tmax || double.IsNaN(tmax)) tmax = tymax;

            if (invdirz >= 0) { tzmin = (box.Min.Z - Origin.Z) * invdirz; tzmax = (box.Max.Z - Origin.Z) * invdirz; }
            else { tzmin = (box.Max.Z - Origin.Z) * invdirz; tzmax = (box.Min.Z - Origin.Z) * invdirz; }

            if (tmin > tzmax || tzmin > tmax) return null;
            if (tzmin > tmin || double.IsNaN(tmin)) tmin = tzmin;
            if (tzmax < tmax || double.IsNaN(tmax)) tmax = tzmax;

            if (tmax < 0) return null;
            return At(tmin >= 0 ? tmin : tmax, target);
        }

        public bool IntersectsBox(Box3 box)
        {
            return IntersectBox(box, new Vector3()) != null;
        }

        /// <summary>
        /// Möller–Trumbore style test as in three.js; null when missed (or hit from the back
        /// with backfaceCulling).
        /// </summary>
        public Vector3 IntersectTriangle(Vector3 a, Vector3 b, Vector3 c, bool backfaceCulling, Vector3 target = null)
        {
            var edge1 = b.Clone().Sub(a);
            var edge2 = c.Clone().Sub(a);
            var normal = edge1.Clone().Cross(edge2);

            double DdN = Direction.Dot(normal);
            int sign;
            if (DdN > 0)
            {
                if (backfaceCulling) return null;
                sign = 1;
            }
            else if (DdN < 0)
            {
                sign = -1;
                DdN = -DdN;
            }
            else
            {
                return null;
            }

            var diff = Origin.Clone().Sub(a);
            double DdQxE2 = sign * Direction.Dot(edge2.Clone().CrossVectors(diff, edge2));
            if (DdQxE2 < 0) return null;
            double DdE1xQ = sign * Direction.Dot(edge1.Cross(diff));
            if (DdE1xQ < 0) return null;
            if (DdQxE2 + DdE1xQ > DdN) return null;
            double QdN = -sign * diff.Dot(normal);
            if (QdN < 0) return null;
            return At(QdN / DdN, target);
        }
    }

    /// <summary>
    /// Per-thread scratch objects for Ray work.
    /// </summary>
    public sealed class RayContext
    {
    }

    /// <summary>
    /// 球（three.js Sphere 语义）。
    /// </summary>
    public class Sphere
    {
        public Vector3 Center;
        public double Radius;

        public Sphere(Vector3 center = null, double radius = -1)
        {
            Center = center ?? new Vector3();
            Radius = radius;
        }

        public Sphere Copy(Sphere sphere)
        {
            Center.Copy(sphere.Center);
            Radius = sphere.Radius;
            return this;
        }

        public Sphere ApplyMatrix4(Matrix4 matrix)
        {
            Center.ApplyMatrix4(matrix);
            var e = matrix.Elements;
            double scaleXSq = e[0] * e[0] + e[1] * e[1] + e[2] * e[2];
            double scaleYSq = e[4] * e[4] + e[5] * e[5] + e[6] * e[6];
            double scaleZSq = e[8] * e[8] + e[9] * e[9] + e[10] * e[10];
            Radius *= Math.Sqrt(Math.Max(scaleXSq, Math.Max(scaleYSq, scaleZSq)));
            return this;
        }

        public bool IntersectsBox(Box3 box)
        {
            return box.DistanceToPoint(Center) <= Radius;
        }
    }

    /// <summary>
    /// Per-thread scratch objects for Sphere work.
    /// </summary>
    public sealed class SphereContext
    {
    }

    /// <summary>
    /// 视锥（六个平面，法线朝内，three.js Frustum 语义）。
    /// </summary>
    public class Frustum
    {
        public Plane[] Planes;

        public Frustum()
        {
            Planes = new[] { new Plane(), new Plane(), new Plane(), new Plane(), new Plane(), new Plane() };
        }

        public static FrustumContext GetContext()
        {
            return ThreadContext.GetCurrThreadContext().FrustumCtx;
        }

        public bool IntersectsSphere(Sphere sphere)
        {
            foreach (var plane in Planes)
            {
                if (plane.DistanceToPoint(sphere.Center) < -sphere.Radius) return false;
            }
            return true;
        }

        public bool IntersectsBox(Box3 box)
        {
            var v = new Vector3();
            foreach (var plane in Planes)
            {
                // The corner furthest along the plane normal.
                v.X = plane.Normal.X > 0 ? box.Max.X : box.Min.X;
                v.Y = plane.Normal.Y > 0 ? box.Max.Y : box.Min.Y;
                v.Z = plane.Normal.Z > 0 ? box.Max.Z : box.Min.Z;
                if (plane.DistanceToPoint(v) < 0) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Per-thread scratch objects for Frustum work.
    /// </summary>
    public sealed class FrustumContext
    {
        public readonly Sphere _sphere = new Sphere();
    }
}
