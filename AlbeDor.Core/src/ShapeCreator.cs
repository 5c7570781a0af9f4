/*
 * Builds a list of 2D curves through simple drawing calls. Each Draw method appends one curve,
 * optionally transformed by a Matrix3 first. A creator built from an existing list appends into
 * that same list. Clear empties it and returns the creator for chaining.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core
{
    public class ShapeCreator
    {
        public IComponentInstance ComIns { get; set; }
        public ListEx<Curve2d> Curves { get; }

        public ShapeCreator()
        {
            Curves = new ListEx<Curve2d>();
        }
        public ShapeCreator(ListEx<Curve2d> curves)
        {
            Curves = curves;
        }
        public Vector2 Point(double x, double y)
        {
            return new Vector2(x, y);
        }
        /// <summary>
        /// angleDegree is passed unchanged to Vector2.RotateInRadian, so it must already be in
        /// radians.
        /// </summary>
        public Vector2 RotatePoint(Vector2 p0, Vector2 p1, double angleDegree)
        {
            return Vector2.RotateInRadian(p0, p1, angleDegree);
        }
        /// <summary>
        /// Converts degrees to radians before rotating; 90 becomes π/2.
        /// </summary>
        public Vector2 RotatePointByAngle(Vector2 p0, Vector2 p1, double angleDegree)
        {
            double angle = System.Math.PI * angleDegree / 180;
            return RotatePoint(p0, p1, angle);
        }
        /// <summary>
        /// startAngle and endAngle are used as radians.
        /// </summary>
        public void DrawArc(Vector2 center, double radius, double startAngle, double endAngle)
        {
            Arc2d arc2D = new Arc2d(startAngle, endAngle, center, radius, false);
            Curves.Add(arc2D);
        }
        public void DrawArc(Vector2 center, double radius, double startAngle, double endAngle, Matrix3 mat3)
        {
            Arc2d arc2D = (Arc2d)new Arc2d(startAngle, endAngle, center, radius, false).ApplyMatrix(mat3);
            Curves.Add(arc2D);
        }
        /// <summary>
        /// Converts both angles from degrees; 0 and 180 become 0 and π.
        /// </summary>
        public void DrawArcByAngle(Vector2 center, double radius, double startAngle, double endAngle)
        {
            double actionStartAngle = System.Math.PI * startAngle / 180;
            double actionEndAngle = System.Math.PI * endAngle / 180;
            this.DrawArc(center, radius, actionStartAngle, actionEndAngle);
        }
        public void DrawCircle(Vector2 center, double radius)
        {
            Circle2d circle2D = new Circle2d(center, radius);
            Curves.Add(circle2D);
        }
        public void DrawCircle(Vector2 center, double radius, Matrix3 mat3)
        {
            Circle2d circle2D = (Circle2d)new Circle2d(center, radius).ApplyMatrix(mat3);
            Curves.Add(circle2D);
        }
        public void DrawPoint(Vector2 v)
        {
            Curves.Push(new Point2d() { XY = v });
        }
        public void DrawPointLine(params Vector2[] vectors)
        {
            PointLine2d pointLine2d = new PointLine2d(vectors.ToList());
            Curves.Add(pointLine2d);
        }
        public void DrawLine(Vector2 start, Vector2 end)
        {
            Line2d line2D = new Line2d(start, end);
            Curves.Add(line2D);
        }
        public void DrawLine(Vector2 start, Vector2 end, Matrix3 mat3)
        {
            Line2d line2D = new Line2d(start, end).ApplyMatrix(mat3);
            Curves.Add(line2D);
        }
        public void DrawRect(Vector2 min, Vector2 max)
        {
            Rect2d rect2D = new Rect2d(min, max);
            Curves.Add(rect2D);
        }
        /// <summary>
        /// Each point is cloned, so later changes to the caller's vectors do not move the polygon.
        /// </summary>
        public void DrawPolygon(params Vector2[] points)
        {
            Polygon2d polygon2D = new Polygon2d()
            {
                Points = points.Select(p => p.Clone()).ToArray()
            };
            Curves.Add(polygon2D);
        }
        public ShapeCreator Clear()
        {
            Curves.Clear();
            return this;
        }
        /// <summary>
        /// Gives every curve the same start and end width; three curves with lineWide 2 get
        /// [(2,2),(2,2),(2,2)]. The curves list itself is stored, not copied.
        /// </summary>
        public void DrawPolyLine(List<Curve2d> curves, double lineWide)
        {
            var lineWides = curves.Select(c => (lineWide, lineWide)).ToList();
            Polyline2d polyline2D = new Polyline2d()
            {
                Curve2ds = curves,
                LineWidths = lineWides
            };
            Curves.Add(polyline2D);
        }
    }
}
