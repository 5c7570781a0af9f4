using System;
using System.Collections.Generic;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 二维轴对齐包围盒（three.js Box2 语义）。Min 大于 Max 时为空盒。
    /// </summary>
    public class Box2
    {
        public Vector2 Min;
        public Vector2 Max;

        /// <summary>
        /// A null corner leaves that side empty (+∞ for Min, -∞ for Max).
        /// </summary>
        public Box2(Vector2 min = null, Vector2 max = null)
        {
            Min = min ?? new Vector2(double.PositiveInfinity, double.PositiveInfinity);
            Max = max ?? new Vector2(double.NegativeInfinity, double.NegativeInfinity);
        }

        /// <summary>
        /// From the lower-left corner and a size.
        /// </summary>
        public Box2(Vector2 min, double width, double height)
            : this(min.Clone(), new Vector2(min.X + width, min.Y + height))
        {
        }

        public Box2(double minX, double minY, double maxX, double maxY)
            : this(new Vector2(minX, minY), new Vector2(maxX, maxY))
        {
        }

        /// <summary>
        /// A new empty box on each get.
        /// </summary>
        public static Box2 Empty => new Box2();

        public double Width => Max.X - Min.X;
        public double Height => Max.Y - Min.Y;
        public Vector2 Center => new Vector2((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2);
        public Vector2 LeftBottom => new Vector2(Min.X, Min.Y);
        public Vector2 LeftTop => new Vector2(Min.X, Max.Y);
        public Vector2 RightBottom => new Vector2(Max.X, Min.Y);
        public Vector2 RightTop => new Vector2(Max.X, Max.Y);

        public Box2 Set(Vector2 min, Vector2 max)
        {
            Min.Copy(min);
            Max.Copy(max);
            return this;
        }

        public Box2 SetFromPoints(params Vector2[] points)
        {
            return SetFromPoints((IEnumerable<Vector2>)points);
        }

        public Box2 SetFromPoints(IEnumerable<Vector2> points)
        {
            MakeEmpty();
            foreach (var p in points) ExpandByPoint(p);
            return this;
        }

        public Box2 SetFromCenterAndSize(Vector2 center, Vector2 size)
        {
            Min.Set(center.X - size.X / 2, center.Y - size.Y / 2);
            Max.Set(center.X + size.X / 2, center.Y + size.Y / 2);
            return this;
        }

        public Box2 Clone()
        {
            return new Box2(Min.Clone(), Max.Clone());
        }

        public Box2 MakeEmpty()
        {
            Min.X = Min.Y = double.PositiveInfinity;
            Max.X = Max.Y = double.NegativeInfinity;
            return this;
        }

        public bool IsEmpty()
        {
            return Max.X < Min.X || Max.Y < Min.Y;
        }

        public Vector2 GetCenter(Vector2 target = null)
        {
            target ??= new Vector2();
            return IsEmpty() ? target.Set(0, 0) : target.Set((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2);
        }

        public Vector2 GetSize(Vector2 target = null)
        {
            target ??= new Vector2();
            return IsEmpty() ? target.Set(0, 0) : target.Set(Max.X - Min.X, Max.Y - Min.Y);
        }

        public Box2 ExpandByPoint(Vector2 point)
        {
            return ExpandByPoint(point.X, point.Y);
        }

        public Box2 ExpandByPoint(double x, double y)
        {
            Min.X = Math.Min(Min.X, x);
            Min.Y = Math.Min(Min.Y, y);
            Max.X = Math.Max(Max.X, x);
            Max.Y = Math.Max(Max.Y, y);
            return this;
        }

        public Box2 ExpandByPoints(params Vector2[] points)
        {
            foreach (var p in points) ExpandByPoint(p);
            return this;
        }

        /// <summary>
        /// Grows each side by scalar (shrinks when negative).
        /// </summary>
        public Box2 ExpandByScalar(double scalar)
        {
            Min.Add(-scalar, -scalar);
            Max.Add(scalar, scalar);
            return this;
        }

        public Box2 Translate(Vector2 offset)
        {
            Min.Add(offset);
            Max.Add(offset);
            return this;
        }

        public Box2 Union(Box2 box)
        {
            Min.X = Math.Min(Min.X, box.Min.X);
            Min.Y = Math.Min(Min.Y, box.Min.Y);
            Max.X = Math.Max(Max.X, box.Max.X);
            Max.Y = Math.Max(Max.Y, box.Max.Y);
            return this;
        }

        /// <summary>
        /// Edges count as inside.
        /// </summary>
        public bool ContainsPoint(Vector2 point)
        {
            return !(point.X < Min.X || point.X > Max.X || point.Y < Min.Y || point.Y > Max.Y);
        }

        public bool ContainsBox(Box2 box)
        {
            return Min.X <= box.Min.X && box.Max.X <= Max.X && Min.Y <= box.Min.Y && box.Max.Y <= Max.Y;
        }

        /// <summary>
        /// Touching boxes intersect.
        /// </summary>
        public bool IntersectsBox(Box2 box)
        {
            return !(box.Max.X < Min.X || box.Min.X > Max.X || box.Max.Y < Min.Y || box.Min.Y > Max.Y);
        }

        public bool Equals(Box2 box)
        {
            return box is not null && box.Min.Equals(Min) && box.Max.Equals(Max);
        }

        /// <summary>
        /// The four corners, counter-clockwise from the lower left, each moved by matrix when given.
        /// </summary>
        public Polygon2d ToPolygon(Matrix3 matrix = null)
        {
            var points = new[] { LeftBottom, RightBottom, RightTop, LeftTop };
            if (matrix != null)
            {
                foreach (var p in points) p.ApplyMatrix3(matrix);
            }
            return new Polygon2d { Points = points };
        }

        public Rect2d ToRect()
        {
            return new Rect2d(Min.Clone(), Max.Clone());
        }
    }

    /// <summary>
    /// Per-thread scratch objects for Box2 work.
    /// </summary>
    public sealed class Box2Context
    {
    }
}
