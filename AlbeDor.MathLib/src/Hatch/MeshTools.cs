/*
 * Orientation predicates and segment tests used to decide whether a segment between two polygon
 * vertices is a usable internal diagonal. Every predicate reduces to AreaSign, so nearly collinear
 * points count as collinear. Diagonal joins InCone at both ends with DiagonalWithoutIntersect,
 * which walks the vertex ring through Next.
 */
namespace AlbeDor.MathLib.Hatch
{
    public class MeshTools
    {
        /// <summary>
        /// The tolerance applies to the cross product, which grows with the square of the
        /// coordinates; values within ±1e-9 count as zero.
        /// </summary>
        const double EPS = 1e-9;

        /// <summary>
        /// Uses the sign of the cross product of b-a and c-a. Example: a=(0,0), b=(1,0), c=(0,1)
        /// gives (1,0)×(0,1)=1, so the result is 1.
        /// </summary>
        public static int AreaSign(Vector2 a, Vector2 b, Vector2 c)
        {
            var ab = b - a;
            var ac = c - a;

            var cross = Cross(ab, ac);

            if (cross > EPS) return 1;   // 左转
            if (cross < -EPS) return -1; // 右转
            return 0;                    // 共线
        }

        public static double Cross(Vector2 a, Vector2 b)
        {
            return a.X * b.Y - a.Y * b.X;
        }

        // ⭐ Left (strict)
        public static bool Left(Vector2 a, Vector2 b, Vector2 c)
        {
            return AreaSign(a, b, c) > 0;
        }

        // ⭐ LeftOn (左 OR 共线)
        public static bool LeftOn(Vector2 a, Vector2 b, Vector2 c)
        {
            return AreaSign(a, b, c) >= 0;
        }

        // ⭐ Collinear
        public static bool Collinear(Vector2 a, Vector2 b, Vector2 c)
        {
            return AreaSign(a, b, c) == 0;
        }

        // 是否在内部角域
        public static bool InCone(Vertex a, Vertex b)
        {
            // If a0, a, a1 turn left or are collinear, the angle at a is convex, and b must have
            // a0 strictly left of a→b and a1 strictly left of b→a. Otherwise the angle is reflex,
            // and b is accepted unless it falls in the opposite convex cone.
            var a0 = a.Prev;
            var a1 = a.Next;

            if (LeftOn(a0.Position, a.Position, a1.Position))
            {
                return Left(a.Position, b.Position, a0.Position) &&
                       Left(b.Position, a.Position, a1.Position);
            }
            else
            {
                return !(LeftOn(a.Position, b.Position, a1.Position) &&
                         LeftOn(b.Position, a.Position, a0.Position));
            }
        }

        public static bool IntersectStrictly(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            // 任一共线 → 直接 false（避免误判）
            if (Collinear(a, b, c) ||
                Collinear(a, b, d) ||
                Collinear(c, d, a) ||
                Collinear(c, d, b))
                return false;


            // Each XOR holds only when two endpoints lie on opposite sides of the other segment's
            // line. Example: a=(0,0), b=(2,2), c=(0,2), d=(2,0) gives true for both XORs.
            return (Left(a, b, c) ^ Left(a, b, d)) &&
                   (Left(c, d, a) ^ Left(c, d, b));

        }

        /// <summary>
        /// Adds the touching cases that the strict test rejects: an endpoint of one segment lying
        /// on the other, which includes shared endpoints.
        /// </summary>
        public static bool Intersect(Vector2 a, Vector2 b,
                            Vector2 c, Vector2 d)
        {
            // 1️⃣ 严格相交
            if (IntersectStrictly(a, b, c, d))
                return true;

            // 2️⃣ 端点重合或在线段上
            if (Between(a, b, c) ||
                Between(a, b, d) ||
                Between(c, d, a) ||
                Between(c, d, b))
                return true;

            return false;
        }
        public static bool Between(Vector2 a, Vector2 b, Vector2 c)
        {
            // 必须共线
            if (!Collinear(a, b, c))
                return false;

            // The range check uses X unless the segment is vertical; that test is exact. Example:
            // a=(0,0), b=(2,0) gives true for c=(1,0) and false for c=(3,0).
            if (a.X == b.X)
            {
                // 垂直线段
                return (a.Y <= c.Y && c.Y <= b.Y) ||
                       (b.Y <= c.Y && c.Y <= a.Y);
            }
            else
            {
                // 普通线段
                return (a.X <= c.X && c.X <= b.X) ||
                       (b.X <= c.X && c.X <= a.X);
            }
        }

        // 对角线是否与其他边相交
        public static bool DiagonalWithoutIntersect(Vertex a, Vertex b)
        {
            // The loop ends only when the Next chain returns to a, so the vertices must form a
            // closed ring. Edges touching a or b are skipped because they meet the diagonal at its
            // own endpoints.
            var curr = a.Next;

            while (curr.Next != a)
            {
                var nextCurr = curr.Next;

                if (curr != a && curr != b &&
                    nextCurr != a && nextCurr != b)
                {
                    if (Intersect(curr.Position, nextCurr.Position,
                                  a.Position, b.Position))
                        return false;
                }

                curr = nextCurr;
            }
            return true;
        }

        // 对角线是否可用
        public static bool Diagonal(Vertex a, Vertex b)
        {
            // Both cone tests are needed: a segment inside the angle at a can still leave the
            // polygon at b.
            return InCone(a, b) && InCone(b, a) &&
                   DiagonalWithoutIntersect(a, b);
        }
    }
}
