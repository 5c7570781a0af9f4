/*
 * Holds a point and a radius as one element whose extent is the square reaching one radius out
 * from the point on each axis. Writes to either value go through SetProps with PN_Point or
 * PN_Radius, and this class's SetProp handles those ids by raising before/after property events
 * and resetting the bounding box. Translate, ApplyMatrix, Copy and FromDictionary all assign
 * through the properties, so they reuse that path. Hit tests against a selection polygon try two
 * diameters and two inner circles, while the containment test looks only at the point.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 基点：移动使用的对位点
    /// </summary>
    public class LcBasePoint : LcElement
    {
        #region 属性
        /// <summary>
        /// These ids pick the field in SetProp and GetProp. The base class is asked first in both
        /// methods, so an id it already handles would never reach the cases here.
        /// </summary>
        public const int PN_Point = 10100;
        public const int PN_Radius = 10101;

        private Vector2 _point;
        public Vector2 Point
        {
            get { return _point; }
            set { SetProps((PN_Point, value)); }
        }

        private double _radius;
        public double Radius
        {
            get { return _radius; }
            set { SetProps((PN_Radius, value)); }
        }
        #endregion

        #region 构造
        /// <summary>
        /// The parameterless constructor tags the element type; the other constructor chains to it
        /// before assigning the point.
        /// </summary>
        public LcBasePoint() : base()
        {
            Type = BuiltinElementType.BasePoint;
        }

        public LcBasePoint(Vector2 point) : this()
        {
            this.Point = point;
        }
        #endregion

        #region 实现方法
        public override LcElement Clone()
        {
            // The clone is made through the document, takes this element's values through Copy,
            // and is then initialized against the same document.
            LcBasePoint cloned = Document.CreateObject<LcBasePoint>();
            cloned.Copy(this);
            cloned.Initilize(this.Document);
            return cloned;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var vsrc = (LcBasePoint)src;
            this.Radius = vsrc.Radius;
            // Both values are assigned through the properties, so the copy raises its own change
            // events and resets its bounding box.
            this.Point = vsrc.Point.Clone();
        }

        protected override bool SetProp(int propId, object propVal)
        {
            // The base class gets first pick of the id, and only an id it rejects falls through to
            // the switch.
            if (!base.SetProp(propId, propVal))
            {
                switch (propId)
                {
                    case PN_Point:
                        var oldPoint = _point;
                        OnPropertyChangedBefore(nameof(Point), oldPoint, propVal);
                        // A value that is not a Vector2 is stored as null. For Radius, the
                        // unboxing cast throws InvalidCastException unless the boxed value is
                        // exactly a double; a boxed int also throws.
                        _point = propVal as Vector2;
                        ResetBoundingBox();
                        OnPropertyChangedAfter(nameof(Point), oldPoint, propVal);
                        break;
                    case PN_Radius:
                        var oldRadius = _radius;
                        OnPropertyChangedBefore(nameof(Radius), oldRadius, propVal);
                        _radius = (double)propVal;
                        ResetBoundingBox();
                        OnPropertyChangedAfter(nameof(Radius), oldRadius, propVal);
                        break;
                    default:
                        return false;
                }
            }
            return true;
        }

        protected override object GetProp(int propId)
        {
            // The base value is returned when it is non-null. An id unknown to both levels yields
            // null.
            object propVal = base.GetProp(propId);
            if (propVal == null)
            {
                switch (propId)
                {
                    case PN_Point:
                        return _point;
                    case PN_Radius:
                        return _radius;
                }
            }
            return propVal;
        }

        public override LcElement ApplyMatrix(Matrix3 matrix)
        {
            // Only the point is transformed, and the radius keeps its value even under a scaling
            // matrix.
            this.Point = this.Point.Clone().ApplyMatrix3(matrix);
            return this;
        }

        public override Box2 GetBoundingBox()
        {
            // For example, point (10, 5) with radius 2 gives the box from (8, 3) to (12, 7).
            return new Box2(new Vector2(this.Point.X - this.Radius, this.Point.Y - this.Radius), new Vector2(this.Point.X + this.Radius, this.Point.Y + this.Radius));
        }

        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            // The radius is measured after transforming, as the distance from the transformed
            // point to the transformed point plus (0, Radius). A uniform scale of 2 on radius 3
            // gives 6.
            var startPoint = matrix.MultiplyPoint(Point);
            var endPoint = matrix.MultiplyPoint(Point + new Vector2(0, Radius));
            var r = Vector2.Distance(startPoint, endPoint);
            return new Box2(new Vector2(startPoint.X - r, startPoint.Y - r), new Vector2(startPoint.X + r, startPoint.Y + r));
        }

        public override void Translate(double dx, double dy)
        {
            Point = Point.Clone().Add(dx, dy);
        }

        /// <summary>
        /// 处理框交
        /// </summary>
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // This is a cheap bounding-box rejection before the segment and circle tests.
            if (!this.BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }

            // The horizontal diameter is tested as a segment from Point + (R, 0) to Point - (R,
            // 0); the vertical diameter follows.
            var startPoint = Point + new Vector2(Radius, 0);
            var endPoint = Point - new Vector2(Radius, 0);

            if (Intersect2d.IsPolygonWithLine(testPoly.Points, startPoint, endPoint))
            {
                return true;
            }

            startPoint = Point + new Vector2(0, Radius);
            endPoint = Point - new Vector2(0, Radius);

            if (Intersect2d.IsPolygonWithLine(testPoly.Points, startPoint, endPoint))
            {
                return true;
            }

            // Two inner circles are tested, at one third and two thirds of the radius. With radius
            // 9 they have radii 3 and 6.
            if (Intersect2d.IsPolygonWithCircle(testPoly.Points, this.Point, this.Radius / 3))
            {
                return true;
            }

            if (Intersect2d.IsPolygonWithCircle(testPoly.Points, this.Point, this.Radius / 3 * 2))
            {
                return true;
            }

            return false;
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            // Only the point is tested, and only against the polygon's bounding box, so the radius
            // plays no part here.
            return testPoly.BoundingBox.ContainsPoint(this.Point);
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            // These keys must match the ones FromDictionary reads back.
            dict.Add("Point", this.Point);
            dict.Add("Radius", this.Radius);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            this.Point = props.GetVector2("Point");
            this.Radius = props.GetDouble("Radius");
        }
        #endregion
    }
}
