/*
 * Models a radial dimension as a center, a chord point and a text location, all held in a
 * RadialData object that serves as the element's DimData. Center and ChordPoint are read straight
 * from that data. Writes to them go through SetProps to SetProp, which wraps each change in
 * before/after notifications and a bounding-box reset. Length, Rotation and TextOffsetDir are
 * recomputed from the two points on every read. Geometric transforms clone the data, transform the
 * clone and assign it back through the RadialData property.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 径向标注实体
    /// </summary>
    public class DimRadial : LcDim
    {
        /// <summary>
        /// Property ids passed to SetProps and switched on in SetProp and GetProp, so a new point
        /// property needs a case in both methods.
        /// </summary>
        public const int PN_Center = 10301;
        public const int PN_ChordPoint = 10302;

        /// <summary>
        /// Typed view of the base DimData; the `as` cast yields null if DimData holds anything
        /// other than a RadialData, and every point accessor below would then throw.
        /// </summary>
        public RadialData RadialData
        {
            get { return DimData as RadialData; }
            set { DimData = value; }
        }
        public Vector2 Center
        {
            get { return RadialData.Center; }
            // Routed through SetProps instead of writing RadialData.Center, so the change goes
            // through SetProp and fires notifications and a bounding-box reset.
            set { SetProps((PN_Center, value)); }
        }
        public Vector2 ChordPoint
        {
            get { return RadialData.ChonrdPoint; }
            set { SetProps((PN_ChordPoint, value)); }
        }
        /// <summary>
        /// Recomputed on each read; for example, Center (0,0) and ChordPoint (3,4) give 5.
        /// </summary>
        public double Length { get => Center.DistanceTo(ChordPoint); }
        public double Rotation
        {
            get
            {
                // Converts the Angle() of the center-to-chord vector from radians to degrees; for
                // example, π/2 becomes 90.
                return (ChordPoint - Center).Angle() * 180 / Math.PI;
            }
        }

        public Vector2 TextOffsetDir
        {
            get
            {
                // For Rotation in (90, 270] both the line direction and the quarter turn are
                // reversed, which lands on the same perpendicular, so the offset side does not
                // depend on which way the points were picked.
                var index = (Rotation > 90 && Rotation <= 270) ? -1 : 1;
                // Works on clones so that RotateAround does not move the element's own Center and
                // ChordPoint.
                Line2d centerLine = new Line2d(Center.Clone(), ChordPoint.Clone());
                var centerPoint = (Center + ChordPoint) / 2;
                centerLine.RotateAround(centerPoint, index == 1 ? Math.PI * 0.5 : -Math.PI * 0.5);
                // Unit vector from the midpoint to the turned end, which is perpendicular to the
                // center-to-chord line.
                return (centerLine.End - centerPoint).Normalize();
            }
        }

        public DimRadial()
        {
            Type = BuiltinElementType.DimRadial;
            // The data object is created here so the accessors never meet a null DimData; the
            // three-point constructor chains to this one before filling it.
            RadialData = new RadialData();
        }
        public DimRadial(Vector2 center, Vector2 intersection, Vector2 textPoint) : this()
        {
            RadialData.Center = center;
            RadialData.ChonrdPoint = intersection;
            RadialData.TextLocation = textPoint;
        }

        protected override bool SetProp(int propId, object propVal)
        {
            // TextLocation is handled before base.SetProp is called, so the base handling never
            // runs for this id.
            if (propId == PN_TextLocation)
            {
                OnPropertyChangedBefore(nameof(TextLocation),
                    TextLocation, propVal);
                var oldPointNum = TextLocation;
                RadialData.TextLocation = (Vector2)propVal;
                // The text object is only repositioned when it exists.
                if (DimText != null)
                {
                    ResetDimTextLocation();
                }
                OnPropertyChangedAfter(nameof(TextLocation),
                    oldPointNum, TextLocation);
                ResetBoundingBox();
                return true;
            }
            // Other ids go to the base first; only the ids it does not handle reach the switch.
            if (base.SetProp(propId, propVal) == true)
            {
                return true;
            }
            switch (propId)
            {
                case PN_Center:
                    OnPropertyChangedBefore(nameof(Center),
                        Center, propVal);
                    // The old value is captured before the write so that the after-notification
                    // carries both the old and the new value.
                    var oldPMode = Center;
                    // Because of `as`, a value that is not a Vector2 is stored as null instead of
                    // throwing.
                    RadialData.Center = propVal as Vector2;
                    OnPropertyChangedAfter(nameof(Center),
                        oldPMode, Center);
                    ResetBoundingBox();
                    return true;
                case PN_ChordPoint:
                    OnPropertyChangedBefore(nameof(ChordPoint),
                       ChordPoint, propVal);
                    var oldPX = ChordPoint;
                    RadialData.ChonrdPoint = propVal as Vector2;
                    OnPropertyChangedAfter(nameof(ChordPoint),
                        oldPX, ChordPoint);
                    ResetBoundingBox();
                    return true;
                // An unknown id returns false, which reports it as not handled.
                default:
                    return false;
            }
        }

        protected override object GetProp(int propId)
        {
            // Base values take precedence; this class's ids are only looked up when the base
            // returns null.
            var result = base.GetProp(propId);
            if (result == null)
            {
                switch (propId)
                {
                    case PN_Center:
                        return Center;
                    case PN_ChordPoint:
                        return ChordPoint;
                    default:
                        return result;
                }
            }
            return result;
        }


        public override LcElement Clone()
        {
            var instance = new DimRadial();
            // Copy runs first, so the instance is initialized with the source's document only
            // after its data is in place.
            instance.Copy(this);
            instance.Initilize(Document);
            return instance;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var source = src as DimRadial;
            // Takes source.RadialData.Clone() as this element's DimData instead of reusing the
            // source's data object.
            RadialData = source.RadialData.Clone();
        }

        public override Box2 GetBoundingBox()
        {
            // The box spans only TextLocation and Center; ChordPoint is not included.
            return new Box2().SetFromPoints(RadialData.TextLocation, Center);
        }

        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            // The two points are transformed first and then boxed, so under a rotation the box
            // fits the moved points.
            return new Box2().SetFromPoints(
                    matrix.MultiplyPoint(RadialData.TextLocation),
                    matrix.MultiplyPoint(Center)
                ); ;
        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // A cheap box rejection runs before the exact segment tests.
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            // True when the TextLocation–Center segment either crosses the polygon or lies inside
            // it.
            return Intersect2d.IsPolygonWithLine(testPoly.Points, RadialData.TextLocation, Center) ||
                Polygon2d.ContainLine(testPoly.Points, Center, RadialData.TextLocation);
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            // Counts as included only when the whole TextLocation–Center segment lies inside the
            // polygon.
            return Polygon2d.ContainLine(testPoly.Points, RadialData.TextLocation, Center);
        }
        public override void Translate(Vector2 vec)
        {
            if (vec != null)
            {
                (var vecX, var vecY) = vec;
                // A zero vector returns early, so no new data object is assigned.
                if (vecX == 0 && vecY == 0)
                {
                    return;
                }
            }
            // The transform runs on a clone, and the result is assigned back through RadialData so
            // the data is swapped in a single assignment.
            var radialData = RadialData.Clone();
            radialData.Translate(vec);
            RadialData = radialData;
        }

        public override void Translate(double dx, double dy)
        {
            // Delegates so that both overloads share the zero check and the clone step.
            Translate(new Vector2(dx, dy));
        }

        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            var radialData = RadialData.Clone();
            radialData.Mirror(axisStart, axisEnd);
            RadialData = radialData;
        }

        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            // A zero angle is skipped and no data is replaced.
            if (rotateAngle != 0)
            {
                var radialData = RadialData.Clone();
                radialData.Rotate(basePoint, rotateAngle);
                RadialData = radialData;
            }
        }

        public override void Scale(Vector2 basePoint, double scaleFactor)
        {
            // Builds the uniform scale matrix and delegates, so point scaling and text height go
            // through one path.
            var matrix = Matrix3.GetScale(basePoint, scaleFactor);
            Scale(scaleFactor, matrix);
        }

        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            // A factor of exactly 1 leaves everything untouched, including the text height.
            if (scaleFactor != 1)
            {
                var radialData = RadialData.Clone();
                radialData.Scale(scaleFactor, matrix3);
                // DimText must be non-null here. Text height scales by the same factor; for
                // example, height 2.5 with factor 2 becomes 5.
                DimText.Height *= scaleFactor;
                RadialData = radialData;
            }
        }

        public override void Scale(Vector2 basePoint, Vector2 scaleVector)
        {
            if (scaleVector != null)
            {
                (var x, var y) = scaleVector;
                // Only (1,1) returns early; for example, (2,1) goes on to scale the x axis.
                if (x == 1 && y == 1)
                {
                    return;
                }
            }
            var matrix = Matrix3.GetScale(basePoint, scaleVector.X, scaleVector.Y);
            var radialData = RadialData.Clone();
            // Passes 1 as the factor while the matrix carries both axes, so the text height is not
            // changed on this path.
            radialData.Scale(1, matrix);
            RadialData = radialData;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            // These keys must match the ones written in ToDictionary.
            RadialData.Center = props.GetVector2("Center");
            RadialData.ChonrdPoint = props.GetVector2("ChordPoint");
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            // Dictionary.Add throws on an existing key, so these names must not clash with keys
            // that base.ToDictionary already wrote.
            dict.Add("Center", Center);
            dict.Add("ChordPoint", ChordPoint);
            return dict;
        }
    }
}
