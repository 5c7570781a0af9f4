using System;
using System.Collections.Generic;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 三维轴对齐包围盒（three.js Box3 语义）。Min 大于 Max 时为空盒。
    /// </summary>
    public class Box3
    {
        public Vector3 Min;
        public Vector3 Max;

        public Box3(Vector3 min = null, Vector3 max = null)
        {
            Min = min ?? new Vector3(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
            Max = max ?? new Vector3(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);
        }

        public Box3 Clone()
        {
            return new Box3(Min.Clone(), Max.Clone());
        }

        public Box3 Copy(Box3 box)
        {
            Min.Copy(box.Min);
            Max.Copy(box.Max);
            return this;
        }

        public Box3 MakeEmpty()
        {
            Min.SetScalar(double.PositiveInfinity);
            Max.SetScalar(double.NegativeInfinity);
            return this;
        }

        public bool IsEmpty()
        {
            return Max.X < Min.X || Max.Y < Min.Y || Max.Z < Min.Z;
        }

        public Box3 SetFromPoints(IEnumerable<Vector3> points)
        {
            MakeEmpty();
            foreach (var p in points) ExpandByPoint(p);
            return this;
        }

        public Vector3 GetCenter(Vector3 target = null)
        {
            target ??= new Vector3();
            return IsEmpty() ? target.Set(0, 0, 0) : target.AddVectors(Min, Max).MulScalar(0.5);
        }

        public Vector3 GetSize(Vector3 target = null)
        {
            target ??= new Vector3();
            return IsEmpty() ? target.Set(0, 0, 0) : target.SubVectors(Max, Min);
        }

        public Box3 ExpandByPoint(Vector3 point)
        {
            Min.Min(point);
            Max.Max(point);
            return this;
        }

        public Box3 ExpandByScalar(double scalar)
        {
            Min.AddScalar(-scalar);
            Max.AddScalar(scalar);
            return this;
        }

        public Box3 Union(Box3 box)
        {
            Min.Min(box.Min);
            Max.Max(box.Max);
            return this;
        }

        public bool ContainsPoint(Vector3 point)
        {
            return !(point.X < Min.X || point.X > Max.X || point.Y < Min.Y || point.Y > Max.Y || point.Z < Min.Z || point.Z > Max.Z);
        }

        public bool ContainsBox(Box3 box)
        {
            return Min.X <= box.Min.X && box.Max.X <= Max.X
                && Min.Y <= box.Min.Y && box.Max.Y <= Max.Y
                && Min.Z <= box.Min.Z && box.Max.Z <= Max.Z;
        }

        public bool IntersectsBox(Box3 box)
        {
            return !(box.Max.X < Min.X || box.Min.X > Max.X
                  || box.Max.Y < Min.Y || box.Min.Y > Max.Y
                  || box.Max.Z < Min.Z || box.Min.Z > Max.Z);
        }

        /// <summary>
        /// True when the plane passes through the box or touches it.
        /// </summary>
        public bool IntersectsPlane(Plane plane)
        {
            double min, max;
            var n = plane.Normal;
            if (n.X > 0) { min = n.X * Min.X; max = n.X * Max.X; }
            else { min = n.X * Max.X; max = n.X * Min.X; }
            if (n.Y > 0) { min += n.Y * Min.Y; max += n.Y * Max.Y; }
            else { min += n.Y * Max.Y; max += n.Y * Min.Y; }
            if (n.Z > 0) { min += n.Z * Min.Z; max += n.Z * Max.Z; }
            else { min += n.Z * Max.Z; max += n.Z * Min.Z; }
            return min <= -plane.Constant && max >= -plane.Constant;
        }

        public Vector3 ClampPoint(Vector3 point, Vector3 target)
        {
            return target.Copy(point).Max(Min).Min(Max);
        }

        /// <summary>
        /// 0 for a point inside the box.
        /// </summary>
        public double DistanceToPoint(Vector3 point)
        {
            return ClampPoint(point, new Vector3()).DistanceTo(point);
        }

        /// <summary>
        /// The box around the eight transformed corners.
        /// </summary>
        public Box3 ApplyMatrix4(Matrix4 matrix)
        {
            if (IsEmpty()) return this;
            var points = new[]
            {
                new Vector3(Min.X, Min.Y, Min.Z), new Vector3(Min.X, Min.Y, Max.Z),
                new Vector3(Min.X, Max.Y, Min.Z), new Vector3(Min.X, Max.Y, Max.Z),
                new Vector3(Max.X, Min.Y, Min.Z), new Vector3(Max.X, Min.Y, Max.Z),
                new Vector3(Max.X, Max.Y, Min.Z), new Vector3(Max.X, Max.Y, Max.Z),
            };
            foreach (var p in points) p.ApplyMatrix4(matrix);
            return SetFromPoints(points);
        }

        public Box2 ToBox2()
        {
            return new Box2(Min.ToVector2(), Max.ToVector2());
        }
    }

    /// <summary>
    /// Per-thread scratch objects for Box3 work.
    /// </summary>
    public sealed class Box3Context
    {
        public readonly Box3 _box = new Box3();
    }
}
