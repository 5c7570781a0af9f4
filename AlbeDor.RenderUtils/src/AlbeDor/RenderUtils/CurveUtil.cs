/*
 * Static 2D geometry helpers: drawing polylines and a circular grid through a ShapeCreator,
 * rotating and shifting points, and intersecting lines. The intersections cover two infinite
 * lines, a segment with a vertical line, and two lines widened into bands. LineWIntersectLineW2D
 * builds on LineIntersectLine2D by offsetting each center line to its two edges, so it inherits
 * that method's parallel test and null result. The other helpers stand alone.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;

namespace AlbeDor.RenderUtils
{
    public static class CurveUtil
    {

        /// <summary>
        /// Joins each point to the next, so n points give n−1 lines, and an array of zero or one
        /// point draws nothing.
        /// </summary>
        public static void DrawFoldLine(Vector2[] points, ShapeCreator creator)
        {
            for (int i = 0; i < points.Length; i++)
            {
                if (i + 1 < points.Length)
                    creator.DrawLine(points[i], points[i + 1]);
            }
        }

        /// <summary>
        /// Rotates (x, y) by −45 degrees about (x, 0). Because the pivot shares x, the result is (x
        /// + y·sin45°, y·cos45°); for example, (0, 2) gives about (1.414, 1.414).
        /// </summary>
        public static Vector2 Degrees45(double x, double y)
        {
            Vector2 pivot = new Vector2(x, y);
            Vector2 dyPivot = new Vector2(x, 0);
            double dyAngle = -45.0 / 360 * Math.PI * 2;
            double cos = Math.Cos(dyAngle), sin = Math.Sin(dyAngle);
            double x1 = cos * (pivot.X - dyPivot.X) - sin * (pivot.Y - dyPivot.Y) + dyPivot.X;
            double y1 = sin * (pivot.X - dyPivot.X) + cos * (pivot.Y - dyPivot.Y) + dyPivot.Y;
            return new Vector2(x1, y1);
        }

        /// <summary>
        /// Draws a circle of the given radius around the origin, then a grid clipped to it. For
        /// each offset i, stepping by 4 from 0 while below radius, it draws horizontal chords at y
        /// = ±i and vertical chords at x = ±i, each ending on the circle at half-length sqrt(r² −
        /// i²). For radius 10, i takes 0, 4 and 8, and at 8 each chord spans ±6.
        /// </summary>
        public static void DrawMeshSurface(double radius, Vector2 center, ShapeCreator creator)
        {
            creator.DrawArcByAngle(new Vector2(0, 0), radius, 0, 360);
            double distance = 4;
            for (double i = 0.0; i < radius;)
            {
                double j1 = Math.Sqrt(Math.Pow(radius, 2) - Math.Pow(i, 2));
                Vector2 p1 = new Vector2(-j1, i);
                Vector2 p2 = new Vector2(j1, i);

                Vector2 p3 = new Vector2(i, j1);
                Vector2 p4 = new Vector2(i, -j1);
                creator.DrawLine(p1, p2);
                creator.DrawLine(p3, p4);

                Vector2 p5 = new Vector2(-j1, -i);
                Vector2 p6 = new Vector2(j1, -i);

                Vector2 p7 = new Vector2(-i, -j1);
                Vector2 p8 = new Vector2(-i, j1);
                creator.DrawLine(p5, p6);
                creator.DrawLine(p7, p8);
                i = i + distance;
            }
        }

        public static Vector2 AdjustOrigin(double deltaX, double deltaY, Vector2 point)
        {
            return new Vector2()
            {
                X = point.X + deltaX,
                Y = point.Y + deltaY
            };
        }

        /// <summary>
        /// Intersects two infinite lines, each given by a point and a direction. It returns null
        /// when the directions' cross product is within eps of zero, that is, when the lines are
        /// parallel or a direction is degenerate.
        /// </summary>
        public static Vector2 LineIntersectLine2D(Vector2 p1, Vector2 dir1,
            Vector2 p2, Vector2 dir2, double eps = 1E-6)
        {
            double dCross = dir1.Clone().Cross(dir2);
            if (MathEx.FloatEQ(dCross, 0, eps))
            {
                return null;
            }
            // Axis-aligned pairs are answered straight from the coordinates, without the general
            // division.
            if (MathEx.FloatEQ(dir1.Y, 0, eps) && MathEx.FloatEQ(dir2.X, 0, eps))
            {
                return new Vector2(p2.X, p1.Y);
            }
            else if (MathEx.FloatEQ(dir1.X, 0, eps) && MathEx.FloatEQ(dir2.Y, 0, eps))
            {
                return new Vector2(p1.X, p2.Y);
            }
            // Each line is written as a·x + b·y + c = 0 with a = dir.Y and b = −dir.X, which the
            // given point satisfies, and Cramer's rule solves the pair. Here d is the 2D cross of
            // the directions. Example: (0,0) along (1,1) and (2,0) along (0,1) give a1=1, b1=−1,
            // c1=0, a2=1, b2=0, c2=−2 and d=1, so the result is (2, 2).
            double a1 = dir1.Y;
            double b1 = -dir1.X;
            double c1 = p1.Y * dir1.X - p1.X * dir1.Y;
            double a2 = dir2.Y;
            double b2 = -dir2.X;
            double c2 = p2.Y * dir2.X - p2.X * dir2.Y;
            double d = a1 * b2 - a2 * b1;
            double x = (b1 * c2 - b2 * c1) / d;
            double y = (c1 * a2 - c2 * a1) / d;
            return new Vector2(x, y);
        }
        /// <summary>
        /// Intersects segment p1–p2 with the vertical line at x, using MathEx.FloatEQ's default
        /// tolerance. Both ends on the line return both ends ("coin"); one end on it returns that
        /// end ("end1" or "end2"). An x outside the segment's span returns an empty array ("none");
        /// otherwise one interpolated point is returned ("cross"). ext_Type stays empty when isExt
        /// is false.
        /// </summary>
        public static Vector2[] LineIntersectX2D(Vector2 p1, Vector2 p2, double x,
    out string ext_Type, bool isExt = true)
        {
            ext_Type = "";
            if (MathEx.FloatEQ(p1.X, x) && MathEx.FloatEQ(p2.X, x))
            {
                if(isExt) ext_Type = "coin";
                return new Vector2[2] { p1, p2 };
            }
            if (MathEx.FloatEQ(p1.X, x))
            {
                if (isExt) ext_Type = "end1";
                return new Vector2[1] { p1 };
            }
            if (MathEx.FloatEQ(p2.X, x))
            {
                if (isExt) ext_Type = "end2";
                return new Vector2[1] { p2 };
            }
            // End matches are tested before this range check, so an endpoint lying just outside
            // the span by less than the tolerance still counts as a hit.
            var min_x = p1.X < p2.X ? p1.X : p2.X;
            var max_x = p1.X > p2.X ? p1.X : p2.X;
            if (x < min_x || x > max_x)
            {
                if (isExt) ext_Type = "none";
                return new Vector2[0] { };
            }
            if (isExt) ext_Type = "cross";
            if (MathEx.FloatEQ(p1.Y, p2.Y))
            {
                return new Vector2[1] { new Vector2(x, p1.Y) };
            }
            // Linear interpolation along the segment; for example, (0,0)–(4,2) at x = 1 gives y =
            // 0.5. The end checks above keep p2.X − p1.X from being zero at this point.
            var y = (p2.Y - p1.Y) / (p2.X - p1.X) * (x - p1.X) + p1.Y;

            return new Vector2[1] { new Vector2(x, y) };
        }

        /// <summary>
        /// Same intersection, but without the type code.
        /// </summary>
        public static Vector2[] LineIntersectX2D(Vector2 p1, Vector2 p2, double x)
        {
            return LineIntersectX2D(p1, p2, x, out _, false);
        }

        public static Vector2[] LineWIntersectLineW2D(
    Vector2 p1, Vector2 dir1, double width1,
    Vector2 p2, Vector2 dir2, double widith2)
        {
            double dCross = dir1.Clone().Cross(dir2);
            if (dCross == 0) return null;

            double offset1 = width1 / 2;
            double offset2 = widith2 / 2;
            Vector2 defaultV = new Vector2();
            // Each edge normal is its direction turned a quarter turn about the origin and then
            // normalized, so the offsets are in world units; a width of 2 shifts each edge by 1.
            var normal1 = dir1.Clone().RotateAround(defaultV, Math.PI / 2).Normalize();
            var normal2 = dir2.Clone().RotateAround(defaultV, Math.PI / 2).Normalize();
            var p1_outer0 = p1.Clone().Add(normal1.Clone().MultiplyScalar(offset1));
            var p1_outer1 = p1.Clone().Add(normal1.Clone().MultiplyScalar(-offset1));
            var p2_outLine0 = p2.Clone().Add(normal2.Clone().MultiplyScalar(offset2));
            var p2_outLine1 = p2.Clone().Add(normal2.Clone().MultiplyScalar(-offset2));

            var out00 = LineIntersectLine2D(p1_outer0, dir1, p2_outLine0, dir2);
            var out01 = LineIntersectLine2D(p1_outer0, dir1, p2_outLine1, dir2);
            var out10 = LineIntersectLine2D(p1_outer1, dir1, p2_outLine0, dir2);
            var out11 = LineIntersectLine2D(p1_outer1, dir1, p2_outLine1, dir2);
            return new Vector2[4] { out00, out01, out10, out11 };
        }

        /// <summary>
        /// Delegates to LcGeoUtils with the same list.
        /// </summary>
        public static List<ContainTreeNode> ConstructContainNodes(
    List<LcPolyLine> polylines)
        {
            return LcGeoUtils.ConstructContainNodes(polylines);
        }
    }
}
