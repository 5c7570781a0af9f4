/*
 * Models a filled solid by four corner points, where a triangle stores its third point twice.
 * GetCurves turns the points into one closed Polygon2d and caches it in curves. ApplyMatrix,
 * Translate and SetProp replace the point list and then clear both that cache and the bounding
 * box, so the outline is rebuilt on next use. The box is taken from the points, and the window
 * test compares the cached outline polygon with the window.
 */
using System;
using System.Collections.Generic;

using AlbeDor.MathLib;

using System.Linq;
using static AlbeDor.MathLib.ListExt;

namespace AlbeDor.Core.Elements
{
    public class LcSolid : LcElement
    {
        private List<Vector2> points;
        /// <summary>
        /// Property id that GetProp and SetProp use to address Points.
        /// </summary>
        public const int PN_Points = 10100;

        public List<MathLib.Vector2> Points { get { return points; } set { points = value; } }

        /// <summary>
        /// Cached outline polygons, built lazily by GetCurves and cleared whenever the points are
        /// replaced or transformed.
        /// </summary>
        Curve2d[] curves = null;

        public LcSolid() : base()
        {
            Type = BuiltinElementType.Solid;
            points = new List<Vector2>();
        }
        public LcSolid(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4) : this()
        {
            points.Add(p1);
            points.Add(p2);
            points.Add(p3);
            points.Add(p4);
        }
        public LcSolid(Vector2 p1, Vector2 p2, Vector2 p3) : this()
        {
            points.Add(p1);
            points.Add(p2);
            points.Add(p3);
            // The third point is added twice as the same instance, so GetCurves sees points[2] ==
            // points[3] and draws a triangle.
            points.Add(p3);
        }
        public override LcElement Clone()
        {
            // The solid is created through the document, and Copy then appends clones of the
            // source points to the new element's empty list.
            var newLine = Document.CreateObject<LcSolid>();
            newLine.Copy(this);
            return newLine;
        }
        public override void Copy(LcElement src)
        {
            base.Copy(src);

            var sourceLine = src as LcSolid;
            foreach (var p in sourceLine.Points)
            {
                points.Add(p.Clone());
            }
        }

        public override Curve2d[] GetCurves()
        {
            if (curves != null)
                return curves;
            var result = new List<Curve2d>();
            // In the triangle case the outline runs p0, p1, p2 and closes on a copy of p0. Four
            // distinct corners are joined as p2, p0, p1, p3 and back to p2, which is cyclically
            // p0, p1, p3, p2, so the third and fourth points are crossed rather than taken in list
            // order. The list must hold at least four points.
            if (points[2] == points[3])
            {
                var poly = new Polygon2d();
                var ps = new List<Vector2>() { Points[0], Points[1], Points[2], Points[0].Clone() };
                poly.Points = ps.ToArray();
                result.Add(poly);
            }
            else
            {
                var ps = new List<Vector2>() { Points[2], Points[0], Points[1], Points[3], Points[2].Clone() };
                Polygon2d poly = new Polygon2d();
                poly.Points = ps.ToArray();
                result.Add(poly);
            }
            curves = result.ToArray();
            return curves;
        }
        private void ResetCurves()
        {
            curves = null;
        }
        public override Box2 GetBoundingBox()
        {
            return new Box2(null, null).SetFromPoints(Points);
        }
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
                return false;
            // GetCurves only ever returns Polygon2d items, so the cast in the loop holds; the
            // method returns true as soon as the outline overlaps the window polygon.
            foreach (Polygon2d poly in GetCurves())
            {
                if (Intersect2d.IsPolygonWithPolygon(testPoly.Points, poly.Points))
                    return true;
            }
            return false;
        }

        public override LcElement ApplyMatrix(Matrix3 matrix)
        {
            // ApplyMatrix, and Translate below, assign Points directly and then clear the cached
            // outline and bounding box so they are rebuilt from the new coordinates.
            Points = Points.Select(p => matrix.MultiplyPoint(p)).ToList();
            ResetBoundingBox();
            ResetCurves();
            return this;
        }

        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            // Rotation about basePoint goes through ApplyMatrix, so the caches are cleared in one
            // place.
            var matrix = Matrix3.RotateInRadian(rotateAngle, basePoint);
            ApplyMatrix(matrix);
        }

        public override void Translate(double dx, double dy)
        {
            List<Vector2> newPts = new List<Vector2>();
            foreach (var pt in Points)
            {
                // Each point is cloned before the offset, so the points in the old list are left
                // unchanged.
                newPts.Add(pt.Clone().Add(dx, dy));
            }
            Points = newPts;
            ResetBoundingBox();
            ResetCurves();
        }

        protected override object GetProp(int propId)
        {
            // Base properties take priority; PN_Points yields the live list, and any other id
            // gives null.
            var info = base.GetProp(propId);
            if (info != null)
                return info;
            if (propId == PN_Points) return Points;
            return info;
        }
        protected override bool SetProp(int propId, object propVal)
        {
            if (base.SetProp(propId, propVal)) return true;
            if (propId == PN_Points)
            {
                OnPropertyChangedBefore(nameof(Points), Points, propVal);
                var oldValue = Points;
                // A value that is not a List<Vector2> becomes null; the before and after events
                // receive the old and new lists.
                points = propVal as List<Vector2>;
                OnPropertyChangedAfter(nameof(Points), oldValue, Points);
                ResetBoundingBox();
                ResetCurves();
                return true;
            }
            return false;
        }

        public override Dictionary<String, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Points", Points);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Points = props.GetVector2Array<List<Vector2>>("Points");
        }

    }
}
