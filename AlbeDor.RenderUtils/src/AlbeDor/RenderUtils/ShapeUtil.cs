/*
 * Builds rectangle, circle and hexagon shapes, offsets outline vertices by a thickness, and tests
 * containment and intersection by area. The area tests sample outlines with getPoints(12) and
 * reject on bounding boxes first. Only then do they run a Clipper intersection and turn the
 * resulting polygons, with their holes, back into Shape objects.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ThreeJs4Net;

namespace AlbeDor.RenderUtils
{
    public static class ShapeUtil
    {
        /// <summary>
        /// Corners go in the order (minx,miny), (maxx,miny), (maxx,maxy), (minx,maxy),
        /// counter-clockwise with y up, and no closing duplicate is added.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Shape Rect(double minx, double miny, double maxx, double maxy)
        {
            ListEx<Vector2> pts = new ListEx<Vector2>();

            pts.Add(new Vector2(minx, miny));
            pts.Add(new Vector2(maxx, miny));
            pts.Add(new Vector2(maxx, maxy));
            pts.Add(new Vector2(minx, maxy));

            return new Shape(pts);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Shape Circle(double cx, double cy, double radius)
        {
            Shape roundedRectShape = new Shape();

            roundedRectShape.arc(
                cx, cy,                                    // ax, aY
                radius,                                    // xRadius
                0, Math.PI * 2,                   // aStartAngle, aEndAngle
                false                                          // aClockwise
            );

            return roundedRectShape;
        }

        public static Shape Hexagon(double cx, double cy, double radius)
        {
            ArcCurve curve = new ArcCurve(
                cx, cy,                                    // ax, aY
                radius,                                    // xRadius
                0, Math.PI * 2,                   // aStartAngle, aEndAngle
                false                                          // aClockwise
            );
            Shape roundedRectShape = new Shape(curve.getPoints(6));

            return roundedRectShape;
        }

        /// <summary>
        /// Returns a new list with one point per usable vertex, each placed thickness away from the
        /// lines of both adjacent edges; with isClose false the points form an open polyline whose
        /// two ends get perpendicular caps.
        /// </summary>
        public static ListEx<Vector2> ComputeRingPoints(ListEx<Vector2> shapePoints, double thickNess, bool isClose = true)
        {
            // Null or empty input comes back as the same reference.
            if (shapePoints == null || shapePoints.Count < 1)
                return shapePoints;

            ListEx<Vector2> newShapePoints = new ListEx<Vector2>();
            // The closing duplicate is popped here, and the winding fix below reverses the order;
            // both act on the caller's list itself.
            if (shapePoints[0].Equals(shapePoints[shapePoints.Length - 1]))
                shapePoints.Pop();

            int p_length = shapePoints.Length;

            if (!ShapeUtils.isClockWise(shapePoints))
                shapePoints.Reverse();

            if (isClose)
            {
                Vector2 v0;
                Vector2 v1;
                Vector2 v2;

                for (int h = 0; h < p_length; h++)
                {
                    LineCurve curEdge = new LineCurve() { v1 = shapePoints[h], v2 = shapePoints[(h + 1) % p_length] };
                    // Zero-length edges are skipped by advancing h, which also advances the outer
                    // loop, so repeated points produce no ring point.
                    while (MathEx.FloatEQ(curEdge.getLength(), 0, 1e-8))
                    {
                        h++;
                        if (h == p_length)
                            break;

                        curEdge = new LineCurve();
                        curEdge.v1 = shapePoints[h];
                        curEdge.v2 = shapePoints[(h + 1) % p_length];
                    }

                    LineCurve nextEdge = new LineCurve() { v1 = shapePoints[(h + 1) % p_length], v2 = shapePoints[(h + 2) % p_length] };
                    while (MathEx.FloatEQ(nextEdge.getLength(), 0, 1e-8))
                    {
                        h++;
                        if (h == p_length)
                            break;

                        nextEdge = new LineCurve();
                        nextEdge.v1 = shapePoints[(h + 1) % p_length];
                        nextEdge.v2 = shapePoints[(h + 2) % p_length];
                    }

                    v0 = new Vector2(0, 0);
                    v1 = new Vector2(0, 0);
                    v2 = new Vector2(0, 0);
                    v0.SubVectors(curEdge.v2, curEdge.v1);
                    v1.SubVectors(nextEdge.v1, nextEdge.v2);

                    v0.Normalize();
                    v1.Normalize();

                    // The cross product of the two unit directions is the sine of the corner
                    // angle, kept here as a magnitude. Nearly parallel edges would need lengths of
                    // thickness / sine that grow without bound, so that corner is dropped and the
                    // output can be shorter than the input.
                    double aSqrt2 = Math.Sqrt(Math.Pow(v0.Clone().Cross(v1), 2));

                    if (aSqrt2 < 0.0001)
                        continue;

                    // Stretching both directions to thickness / sine and adding them gives a point
                    // thickness away from each edge line. Example: vertex (1,1) between
                    // (0,1)→(1,1) and (1,1)→(1,0), thickness t: v0 = (1,0), v1 = (0,1), sine 1,
                    // sum (t,t); the negated v1 is (0,-1) and the cross is -1, so the sum flips to
                    // (-t,-t), giving (1-t,1-t).
                    v2.AddVectors(v0.SetLength(thickNess / aSqrt2), v1.SetLength(thickNess / aSqrt2));

                    // The sign of the turn decides the flip, so convex and concave corners are
                    // offset toward the same side of the outline.
                    v1.Negate();
                    if (v0.Cross(v1) < 0)
                        v2.Negate();

                    v2.Add(curEdge.v2);

                    // The last iteration handles the corner at shapePoints[0], so its point goes
                    // first and, when no corner is skipped, output index i matches input vertex i.
                    if (h == p_length - 1)
                        newShapePoints.Unshift(v2);    // s must be at last.
                    else
                        newShapePoints.Push(v2);
                }
            }
            else
            {
                Vector2 v0;
                Vector2 v1;
                Vector2 v2;

                // Start cap: the first edge direction rotated by -π/2, e.g. (1,0) becoming (0,-1),
                // moves the first point thickness to the right of the direction of travel.
                Vector2 v01 = shapePoints[1].Clone().Sub(shapePoints[0]).Normalize();
                Vector2 v_01 = v01.RotateAround(new Vector2(), -Math.PI / 2);
                Vector2 s_0 = shapePoints[0].Clone().Add(v_01.Clone().MultiplyScalar(thickNess));

                newShapePoints.Push(s_0);

                for (int h = 0; h < p_length - 2; h++)
                {
                    LineCurve curEdge = new LineCurve() { v1 = shapePoints[h], v2 = shapePoints[(h + 1) % p_length] };
                    LineCurve nextEdge = new LineCurve() { v1 = shapePoints[(h + 1) % p_length], v2 = shapePoints[(h + 2) % p_length] };

                    v0 = new Vector2(0, 0);
                    v1 = new Vector2(0, 0);
                    v2 = new Vector2(0, 0);
                    v0.SubVectors(curEdge.v2, curEdge.v1);
                    v1.SubVectors(nextEdge.v1, nextEdge.v2);

                    v0.Normalize();
                    v1.Normalize();

                    // As in the closed form, a straight run gives no usable corner point and
                    // would divide by almost zero, so that vertex produces no ring point.
                    double aSqrt2 = Math.Sqrt(Math.Pow(v0.Cross(v1), 2));
                    if (aSqrt2 < 0.0001)
                        continue;

                    v2.AddVectors(v0.SetLength(thickNess / aSqrt2), v1.SetLength(thickNess / aSqrt2));

                    v1.Negate();
                    if (v0.Cross(v1) < 0)
                        v2.Negate();
                    v2.Add(curEdge.v2);
                    newShapePoints.Push(v2);
                }

                v01 = shapePoints[p_length - 1].Clone().Sub(shapePoints[p_length - 2]).Normalize();
                v_01 = v01.RotateAround(new Vector2(), -Math.PI / 2);

                Vector2 s_0_2 = shapePoints[p_length - 1].Clone().Add(v_01.Clone().MultiplyScalar(thickNess));
                newShapePoints.Push(s_0_2);
            }

            return newShapePoints;
        }
        #region Mix

        /// <summary>
        /// The host contains the shape when its box holds the shape's box and the intersection
        /// pieces add up to the shape's area within 1. Pieces under the default threshold of 100
        /// are dropped first, so a shape smaller than that ends with no pieces and returns false.
        /// </summary>
        public static bool ContainShape(this Shape host, Shape shape)
        {
            //in the simple condition
            Box2 bnHost = new Box2().SetFromPoints(host.getPoints(12).ToArray());
            Box2 bnShape = new Box2().SetFromPoints(shape.getPoints(12).ToArray());

            if (!bnHost.ContainsBox(bnShape))
                return false;

            if (!IntersectShape(host, shape, out ListEx<Shape> isShapes))
                return false;

            return MathEx.FloatEQ(
                 isShapes.Select(s => OutArea(s)).ToList().Aggregate((a, b) => a + b), shape.OutArea(), 1);
        }

        /// <summary>
        /// Absolute shoelace area of the sampled outline, so winding does not matter; holes are not
        /// subtracted.
        /// </summary>
        public static double OutArea(this Shape shape) => Math.Abs(ShapeUtils.area(shape.getPoints(12)));

        public static bool IntersectShape(this Shape sub, Shape shape, double areaErrVal = 100) =>
            IntersectShape(sub, shape, out ListEx<Shape> isShapes, areaErrVal);

        /// <summary>
        /// Only overlapping boxes reach the Clipper intersection. Results under 3 points are not
        /// polygons and are dropped, and then pieces with an area under areaErrVal are dropped too;
        /// the result is true only if some remain.
        /// </summary>
        public static bool IntersectShape(this Shape host, Shape shape, out ListEx<Shape> interShapes, double areaErrVal = 100)
        {
            Box2 bnHost = new Box2().SetFromPoints(host.getPoints(12).ToArray());
            Box2 bnShape = new Box2().SetFromPoints(shape.getPoints(12).ToArray());
            // When the result is false, interShapes is null if the boxes do not touch and an empty
            // list otherwise.
            interShapes = null;

            if (bnHost.IntersectsBox(bnShape))
            {
                ClipperWrapper cw = new ClipperWrapper();
                cw.Set(new List<List<Vector2>> { host.getPoints(12).ToList<Vector2>() });
                cw.SetClips(new List<List<Vector2>> { shape.getPoints(12) });
                cw.Execute(BoolOpType.Intersection);
                interShapes = cw.GetShapes(0.01).Where(m => m.Points.Count >= 3).
                    Select(s => ToShape(s)).ToListEx();

                if (interShapes.Count == 0)
                    return false;

                interShapes.RemoveAll(s => s.OutArea() < areaErrVal);
                return interShapes.Count > 0;
            }

            return false;
        }

        internal static Shape ToShape(ClipperShape cs)
        {
            Shape shape = new Shape(cs.Points.ToListEx());
            shape.holes.Push(cs.Holes.Select(csh => ToShape(csh)).ToArray());
            return shape;
        }
        #endregion
    }
}
