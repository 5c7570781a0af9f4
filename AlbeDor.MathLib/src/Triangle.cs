using System;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 三角形（three.js Triangle 语义）。
    /// </summary>
    public class Triangle
    {
        public Vector3 A;
        public Vector3 B;
        public Vector3 C;

        public Triangle(Vector3 a = null, Vector3 b = null, Vector3 c = null)
        {
            A = a ?? new Vector3();
            B = b ?? new Vector3();
            C = c ?? new Vector3();
        }

        public Triangle Copy(Triangle triangle)
        {
            A.Copy(triangle.A);
            B.Copy(triangle.B);
            C.Copy(triangle.C);
            return this;
        }

        public double GetArea()
        {
            return C.Clone().Sub(B).Cross(A.Clone().Sub(B)).Length() * 0.5;
        }

        public Vector3 GetNormal(Vector3 target)
        {
            return GetNormal(A, B, C, target);
        }

        /// <summary>
        /// Unit normal by the right hand from a to b to c; zero for a degenerate triangle.
        /// </summary>
        public static Vector3 GetNormal(Vector3 a, Vector3 b, Vector3 c, Vector3 target)
        {
            target ??= new Vector3();
            target.SubVectors(c, b).Cross(a.Clone().Sub(b));
            var lengthSq = target.LengthSq();
            if (lengthSq > 0) return target.MulScalar(1 / Math.Sqrt(lengthSq));
            return target.Set(0, 0, 0);
        }

        /// <summary>
        /// Barycentric weights of point in a, b, c; null for a degenerate triangle.
        /// </summary>
        public static Vector3 GetBarycoord(Vector3 point, Vector3 a, Vector3 b, Vector3 c, Vector3 target)
        {
            var v0 = c.Clone().Sub(a);
            var v1 = b.Clone().Sub(a);
            var v2 = point.Clone().Sub(a);
            double dot00 = v0.Dot(v0), dot01 = v0.Dot(v1), dot02 = v0.Dot(v2);
            double dot11 = v1.Dot(v1), dot12 = v1.Dot(v2);
            double denom = dot00 * dot11 - dot01 * dot01;
            if (denom == 0) return null;
            double invDenom = 1 / denom;
            double u = (dot11 * dot02 - dot01 * dot12) * invDenom;
            double v = (dot00 * dot12 - dot01 * dot02) * invDenom;
            return target.Set(1 - u - v, v, u);
        }

        public static Vector2 GetInterpolation(Vector3 point, Vector3 p1, Vector3 p2, Vector3 p3, Vector2 v1, Vector2 v2, Vector2 v3, Vector2 target)
        {
            var w = GetBarycoord(point, p1, p2, p3, new Vector3());
            if (w == null) return target.Set(0, 0);
            return target.Set(0, 0).AddScaledVector(v1, w.X).AddScaledVector(v2, w.Y).AddScaledVector(v3, w.Z);
        }

        public static Vector3 GetInterpolation(Vector3 point, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 v1, Vector3 v2, Vector3 v3, Vector3 target)
        {
            var w = GetBarycoord(point, p1, p2, p3, new Vector3());
            if (w == null) return target.Set(0, 0, 0);
            return target.Set(0, 0, 0).AddScaledVector(v1, w.X).AddScaledVector(v2, w.Y).AddScaledVector(v3, w.Z);
        }
    }

    /// <summary>
    /// Per-thread scratch objects for Triangle work.
    /// </summary>
    public sealed class TriangleContext
    {
    }

    /// <summary>
    /// 球坐标（three.js Spherical：Phi 自 +Y 轴的极角，Theta 绕 Y 轴的方位角）。
    /// </summary>
    public class Spherical
    {
        public double Radius;
        public double Phi;
        public double Theta;

        public Spherical(double radius = 1, double phi = 0, double theta = 0)
        {
            Radius = radius;
            Phi = phi;
            Theta = theta;
        }

        public Spherical Set(double radius, double phi, double theta)
        {
            Radius = radius;
            Phi = phi;
            Theta = theta;
            return this;
        }

        public Spherical Clone()
        {
            return new Spherical(Radius, Phi, Theta);
        }

        /// <summary>
        /// Keeps Phi a little off the poles.
        /// </summary>
        public Spherical MakeSafe(object _ = null)
        {
            const double eps = 0.000001;
            Phi = Math.Max(eps, Math.Min(Math.PI - eps, Phi));
            return this;
        }

        public Spherical SetFromVector3(Vector3 v)
        {
            Radius = v.Length();
            if (Radius == 0)
            {
                Theta = 0;
                Phi = 0;
            }
            else
            {
                Theta = Math.Atan2(v.X, v.Z);
                Phi = Math.Acos(MathEx.Clamp(v.Y / Radius, -1, 1));
            }
            return this;
        }
    }
}
