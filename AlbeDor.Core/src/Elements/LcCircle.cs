/*
 * Represents a circle element whose geometry lives in a Circle2d held as the base class's Curve.
 * Center and Radius are read from that curve and written through SetProps, and this class's
 * SetProp applies them. When the center moves or the radius changes, the points of each bound
 * dimension are moved or rescaled to match. Serialization relies on the base class, because the
 * curve already carries the center and radius.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 圆形
    /// </summary>
    public class LcCircle : LcCurve2d
    {
        #region 属性
        /// <summary>
        /// Ids for center and radius. They are handled in SetProp only after the base class
        /// declines them.
        /// </summary>
        public const int PN_Center = 10110;
        public const int PN_Radius = 10111;

        public Vector2 Center
        {
            get => this.Circle.Center;
            set => SetProps((PN_Center, value));
        }

        public double Radius
        {
            get => this.Circle.Radius;
            set => SetProps((PN_Radius, value));
        }

        /// <summary>
        /// Circle is the base Curve cast to Circle2d, and it is null if another curve type has been
        /// assigned.
        /// </summary>
        public Circle2d Circle => base.Curve as Circle2d;

        public double Length => Circle.Length;

        #endregion

        #region 构造
        /// <summary>
        /// The constructor installs a fresh Circle2d and points it back at this element, before any
        /// Center or Radius write reads through Circle.
        /// </summary>
        public LcCircle() : base()
        {
            Type = BuiltinElementType.Circle;
            this.Curve = new Circle2d();
            this.Curve.ParentElement = this;
        }

        public override bool SetIntEger(int integer)
        {
            // Convert.ToInt32 rounds half to even. With integer 10, an X of 37 becomes 40, while
            // 25 becomes 20 because 2.5 rounds to 2. An integer of 0 makes the quotient infinite
            // or NaN, and the conversion then throws OverflowException.
            var centerX = Convert.ToInt32((this.Center.X / integer)) * integer;
            var centerY = Convert.ToInt32((this.Center.Y / integer)) * integer;
            var radius = Convert.ToInt32((this.Radius / integer)) * integer;

            this.Center = new Vector2(centerX, centerY);
            this.Radius = radius;

            return true;
        }



        public LcCircle(Vector2 center, double radius) : this()
        {
            this.Center = center;
            this.Radius = radius;
        }

        public LcCircle(double centerX, double centerY, double radius) : this()
        {
            // X and Y are written straight onto the existing center vector without going through
            // SetProps; only the radius raises change events here.
            this.Center.X = centerX;
            this.Center.Y = centerY;
            this.Radius = radius;
        }
        #endregion

        #region 实现方法
        public override LcElement Clone()
        {

            // The clone is created through the document, copied, and then initialized against this
            // element's document.
            LcCircle circle = this.Document.CreateObject<LcCircle>();
            circle.Copy(this);

            circle.Initilize(this.Document);

            return circle;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var vsrc = (LcCircle)src;
        }

        protected override bool SetProp(int propId, object propVal)
        {
            // Curve replacement goes straight to the base class; the switch below handles only
            // center and radius.
            if (propId == PN_Curve) return base.SetProp(propId, propVal);

            if (!base.SetProp(propId, propVal))
            {
                switch (propId)
                {
                    case PN_Center:
                        this.OnPropertyChangedBefore(nameof(this.Center), this.Center, propVal);
                        // The old center is captured before the new vector is stored, so the
                        // offset can be measured. Moving from (0, 0) to (5, 2) gives an offset of
                        // (5, 2).
                        var oldCenter = this.Center;
                        this.Circle.Center = propVal as Vector2;
                        var origMoveVector = Center - oldCenter;

                        // Each bound dimension's points are translated by that offset, and its
                        // text location is shifted by the same amount.
                        foreach (var iData in BingDimensionPoints)
                        {
                            foreach (var point in iData.Value)
                            {
                                point.ApplyMatrix3(new Matrix3().MakeTranslation(origMoveVector.X, origMoveVector.Y));
                            }
                            iData.Key.TextLocation += origMoveVector;
                        }
                        this.OnPropertyChangedAfter(nameof(this.Center), oldCenter, this.Center);
                        break;
                    case PN_Radius:
                        // The unboxing cast throws InvalidCastException unless the boxed value is
                        // a double.
                        var radius = (double)propVal;
                        this.OnPropertyChangedBefore(nameof(this.Radius), this.Radius, radius);
                        var oldRadius = this.Radius;
                        this.Circle.Radius = radius;
                        // The ratio of the new radius to the old one drives the rescale, so 10 to
                        // 15 gives 1.5. An old radius of 0 makes it infinite, or NaN if the new
                        // radius is also 0.
                        var realScale = Radius / oldRadius;
                        foreach (var iData in BingDimensionPoints)
                        {
                            foreach (var point in iData.Value)
                            {
                                // Each bound point is passed to LerpVectors together with the
                                // center and the ratio, and its dimension is marked as changed.
                                point.LerpVectors(Center, point, realScale);
                            }
                            iData.Key.DirtyType = DirtyType.Change;
                        }
                        this.OnPropertyChangedAfter(nameof(this.Radius), oldRadius, this.Radius);
                        break;

                    default:
                        return false;
                }

                // The bounding box is reset once, after either case has updated the curve.
                ResetBoundingBox();
            }

            return true;

        }

        protected override object GetProp(int propId)
        {
            // The base value wins when it is non-null. Otherwise center or radius is returned, and
            // an unknown id yields null.
            var propVal = base.GetProp(propId);

            if (propVal == null)
            {
                switch (propId)
                {
                    case PN_Center:
                        return this.Center;
                    case PN_Radius:
                        return this.Radius;
                    default:
                        return propVal;
                }
            }
            return propVal;
        }

        public override LcElement ApplyMatrix(Matrix3 matrix)
        {
            // The leftmost point is captured before the center moves. The new radius is that point
            // transformed, measured against the new center. For example, scaling by 2 about the
            // origin with center (1, 0) and radius 1 maps (0, 0) to (0, 0) and the center to (2,
            // 0), giving radius 2.
            Vector2 scaleVector = Center - new Vector2(Radius, 0);
            this.Center = matrix.MultiplyPoint(this.Center);
            this.Radius = (matrix.MultiplyPoint(scaleVector) - Center).Length();
            return this;
        }

        public override Box2 GetBoundingBox()
        {
            return new Box2(new Vector2(this.Center.X - this.Radius, this.Center.Y - this.Radius),
                new Vector2(this.Center.X + this.Radius, this.Center.Y + this.Radius));
        }

        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            // The radius is taken as the distance between the transformed center and the
            // transformed top point. The box is then built as a square around the transformed
            // center.
            var startPoint = matrix.MultiplyPoint(Center);
            var endPoint = matrix.MultiplyPoint(Center + new Vector2(0, Radius));
            var r = Vector2.Distance(startPoint, endPoint);
            return new Box2(new Vector2(startPoint.X - r, startPoint.Y - r), new Vector2(startPoint.X + r, startPoint.Y + r));
        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }

            // After the bounding-box rejection, the exact polygon-to-circle test decides.
            return Intersect2d.IsPolygonWithCircle(testPoly.Points, Center, Radius);
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }

            // After the same rejection, Polygon2d.ContainCircle decides whether the whole circle
            // lies inside the polygon points.
            return Polygon2d.ContainCircle(testPoly.Points, Center, Radius);

        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // Nothing is added here because the base class writes the curve, which holds the
            // center and radius.
            dict = base.ToDictionary(dict);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
        }

        public void ChangeBingDimensionRadiusPoint(double oldRadius, Vector2 center)
        {
        }
        #endregion

    }
}
