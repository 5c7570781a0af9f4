/*
 * Models an arc-length dimension defined by four points: a center, two extension-line origin
 * points and a point on the dimension arc, all held in the ArcData stored as the base DimData. The
 * drawn arc is rebuilt from these points each time DimArc2d is read, and that read can swap the
 * two extension points so the first one pairs with the arc's start. Property writes go through
 * SetProp, which raises before/after change events, recomputes ArcPoint when an extension point
 * moves, repositions the text and resets the bounding box. Geometric transforms work on a clone of
 * ArcData, and the clone then replaces the stored data.
 */
using AlbeDor.Core.Enums;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    public class DimArc : LcDim
    {
        /// <summary>
        /// Property ids handled by SetProp and GetProp below; each point setter passes its id with
        /// the new value to SetProps.
        /// </summary>
        public const int PN_XLine1Point = 10301;
        public const int PN_XLine2Point = 10302;
        public const int PN_ArcPoint = 10303;
        public const int PN_CenterPoint = 10344;

        /// <summary>
        /// 数据层数据封装
        /// </summary>
        public ArcData ArcData
        {
            // Yields null if DimData holds some other type; the parameterless constructor installs
            // a fresh ArcData so the point getters have something to read.
            get { return this.DimData as ArcData; }
            set { this.DimData = value; }
        }

        /// <summary>
        /// 第一条尺寸界线引出点
        /// </summary>
        public Vector2 XLine1Point
        {
            get { return ArcData.XLine1Point; }
            // Assignment goes through SetProps rather than ArcData, so SetProp's events, ArcPoint
            // recompute and text reset run; the four-point constructor and FromDictionary write
            // ArcData directly and skip all of that.
            set { SetProps((PN_XLine1Point, value)); }
        }
        /// <summary>
        /// 第二条尺寸界线引出点
        /// </summary>
        public Vector2 XLine2Point
        {
            get { return ArcData.XLine2Point; }
            set { SetProps((PN_XLine2Point, value)); }
        }
        /// <summary>
        /// 弧线上的点
        /// </summary>
        public Vector2 ArcPoint
        {
            get { return ArcData.ArcPoint; }
            set { SetProps((PN_ArcPoint, value)); }
        }
        /// <summary>
        /// 圆心点
        /// </summary>
        public Vector2 CenterPoint
        {
            get { return ArcData.CenterPoint; }
            set { SetProps((PN_CenterPoint, value)); }
        }
        /// <summary>
        /// 圆弧标注的圆弧线
        /// </summary>
        public Arc2d DimArc2d
        {
            get
            {
                if (CenterPoint != null && XLine1Point != null && XLine2Point != null && ArcPoint != null)
                {
                    // The radius comes from ArcPoint, so the arc passes through it; start and end
                    // are the extension-point directions projected onto that circle, e.g. center
                    // (0,0), ArcPoint (0,5), XLine1Point (2,0) gives radius 5 and start (5,0).
                    double radius = ArcPoint.DistanceTo(CenterPoint);
                    var xLine1direction = (XLine1Point - CenterPoint).Normalize();
                    Vector2 startPt = CenterPoint + xLine1direction * radius;
                    var xLine2direction = (XLine2Point - CenterPoint).Normalize();
                    Vector2 endPt = CenterPoint + xLine2direction * radius;

                    // These side tests of ArcPoint against the rays to start and end, and of start
                    // against the ray to end, choose whether the three-point arc is built start,
                    // ArcPoint, end or end, ArcPoint, start.
                    int direction2 = GeoUtil.PointLocationWithLine(CenterPoint, startPt, ArcPoint);
                    int direction3 = GeoUtil.PointLocationWithLine(CenterPoint, endPt, ArcPoint);
                    int directionx = GeoUtil.PointLocationWithLine(CenterPoint, endPt, startPt);

                    if ((direction2 == direction3 && directionx < 0) || (direction3 > 0 && direction2 < 0))
                    {
                        return Arc2d.CreateARC(startPt, ArcPoint, endPt);
                    }
                    else
                    {
                        Arc2d result = Arc2d.CreateARC(endPt, ArcPoint, startPt);
                        // Reading the property changes state here: the stored extension points are
                        // swapped so XLine1Point again projects onto the returned arc's Startp and
                        // XLine2Point onto its Endp, the pairing that Length, GetBoundingBox and
                        // the hit tests rely on.
                        var tempPoint = ArcData.XLine2Point.Clone();
                        this.ArcData.XLine2Point = this.ArcData.XLine1Point.Clone();
                        this.ArcData.XLine1Point = tempPoint;
                        return result;
                    }

                }
                // Any missing point gives null; the members below that use Startp, Endp, Center or
                // Radius need all four points set.
                return null;
            }
        }

        /// <summary>
        /// 标注弧长
        /// </summary>
        public double Length
        {
            get
            {
                // The cast of a null double? throws InvalidOperationException, so a missing point
                // fails here rather than yielding a length.
                double radius = (double)DimArc2d?.Radius, V;
                double d1 = XLine1Point.DistanceTo(DimArc2d?.Startp), d2 = XLine2Point.DistanceTo(DimArc2d?.Endp);
                // The larger of the two distances sets the factor: radius 10, d1 2, d2 3 gives V =
                // (10 - 3) / 10 = 0.7.
                V = d1 < d2 ? (radius - d2) / radius : (radius - d1) / radius;
                // Scaling a copy of the arc about its center by V scales its length by V; a
                // quarter arc of radius 10 (about 15.708) becomes about 10.996, and the
                // format-then-parse round trip rounds that to 11.
                return double.Parse(((DimArc2d?.Clone().Scale(DimArc2d.Center, V) as Arc2d).Length).ToString("0.00"));
            }
        }

        /// <summary>
        /// 标注文字旋转角度
        /// </summary>
        public double DimTextRotation
        {
            get
            {
                // The radial from the center to the text is turned a quarter turn
                // counter-clockwise and its angle shifted by 180 degrees, giving (0, 360]; text
                // straight above the center gives 360, text to its right gives 270.
                Vector2 radial = DimText.Location - CenterPoint;
                Vector2 normal = new Vector2(-radial.Y, radial.X);
                return Math.Atan2(normal.Y, normal.X) * 180 / Math.PI + 180;
            }
        }

        public Vector2 TextOffsetDir
        {
            get
            {
                // When the radial's angle in degrees lies in (0, 180] the unit radial is returned,
                // otherwise its negation, so Above and Below offsets flip with that range.
                double angle = (DimText.Location - CenterPoint).Normalize().Angle() * 180 / Math.PI;
                if (angle > 0 && angle <= 180)
                    return (DimText.Location - CenterPoint).Normalize();
                else
                    return -(DimText.Location - CenterPoint).Normalize();
            }
        }

        public DimArc()
            : base()
        {
            // The type tag and a fresh ArcData are set before any point is read or written.
            Type = BuiltinElementType.DimArc;
            ArcData = new ArcData();
        }
        /// <summary>
        /// Argument order is first extension point, center, second extension point, arc point;
        /// values go straight into ArcData, so no events fire and ArcPoint is not recomputed.
        /// </summary>
        public DimArc(Vector2 xLine1Point, Vector2 centerPoint, Vector2 xLine2Point, Vector2 arcPoint)
            : this()
        {
            this.ArcData.XLine1Point = xLine1Point;
            this.ArcData.XLine2Point = xLine2Point;
            this.ArcData.ArcPoint = arcPoint;
            this.ArcData.CenterPoint = centerPoint;
        } 

        protected override bool SetProp(int propId, object propVal)
        {
            // Ids the base class accepts stop here, so the cases below only see this class's four
            // ids or ones nobody handled.
            if (base.SetProp(propId, propVal)) return true;

            switch (propId)
            {
                case PN_ArcPoint:
                    {
                        OnPropertyChangedBefore(nameof(ArcPoint), this.ArcPoint, propVal);
                        var orgVal = this.ArcPoint;
                        // The as-cast stores null for a value that is not a Vector2, which makes
                        // DimArc2d return null afterwards.
                        this.ArcData.ArcPoint = propVal as Vector2;
                        if (this.DimText != null)
                        {
                            this.DimText.Location = ResetDimTextLocation();
                        }
                        OnPropertyChangedAfter(nameof(ArcPoint), orgVal, this.ArcPoint);
                        break;
                    }
                case PN_CenterPoint:
                    {
                        OnPropertyChangedBefore(nameof(CenterPoint), this.CenterPoint, propVal);
                        var orgVal = this.CenterPoint;
                        this.ArcData.CenterPoint = propVal as Vector2;
                        if (DimText != null)
                        {
                            this.DimText.Location = this.ResetDimTextLocation();
                        }
                        OnPropertyChangedAfter(nameof(CenterPoint), orgVal, this.CenterPoint);
                        break;
                    }
                case PN_XLine1Point:
                    {
                        OnPropertyChangedBefore(nameof(XLine1Point), this.XLine1Point, propVal);
                        var orgVal = this.XLine1Point;
                        this.ArcData.XLine1Point = propVal as Vector2;
                        // The new extension point must be stored first because ResetDimArcPoint
                        // reads DimArc2d built from it, and the text reset comes after because it
                        // uses the arc midpoint that depends on the new ArcPoint.
                        this.ArcData.ArcPoint = ResetDimArcPoint();
                        if (DimText != null)
                        {
                            this.DimText.Location = ResetDimTextLocation();
                        }
                        OnPropertyChangedAfter(nameof(XLine1Point), orgVal, this.XLine1Point);
                        break;
                    }
                case PN_XLine2Point:
                    {
                        OnPropertyChangedBefore(nameof(XLine2Point), this.XLine2Point, propVal);
                        var orgVal = this.XLine2Point;
                        this.ArcData.XLine2Point = propVal as Vector2;
                        this.ArcData.ArcPoint = ResetDimArcPoint();
                        if (this.DimText != null)
                        {
                            this.DimText.Location = ResetDimTextLocation();
                        }
                        OnPropertyChangedAfter(nameof(XLine2Point), orgVal, this.XLine2Point);
                        break;
                    }
            }
            // This runs after every branch, including ids no case matches, and true is returned
            // for those as well.
            ResetBoundingBox();
            return true;
        }

        protected override object GetProp(int propId)
        {
            // The base value wins; only a null from the base falls through to this class's ids,
            // and unknown ids return that null.
            var result = base.GetProp(propId);
            if (result == null)
            {
                switch (propId)
                {
                    case PN_ArcPoint: return this.ArcPoint;
                    case PN_CenterPoint: return this.CenterPoint;
                    case PN_XLine1Point: return this.XLine1Point;
                    case PN_XLine2Point: return this.XLine2Point;
                    default:
                        break;
                }
                return result;
            }
            return result;
        }
        public override LcElement Clone()
        {
            // Copy runs before Initilize so initialization sees the copied dimension data and this
            // element's Document.
            var clone = new DimArc();
            clone.Copy(this);
            clone.Initilize(this.Document);
            return clone;
        }
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var other = src as DimArc;
            // src must be a DimArc; the clone's ArcData is the result of the source's
            // ArcData.Clone() rather than the source's instance.
            this.ArcData = other.ArcData.Clone();
        }

        public override Box2 GetBoundingBox()
        {
            Box2 box = null;
            // The box covers the arc plus each extension-line segment from its origin point to the
            // matching arc end.
            box = DimArc2d.GetBoundingBox();
            box.Union(new Box2(null, null).SetFromPoints(new Vector2[] { XLine1Point, DimArc2d.Startp }));
            box.Union(new Box2(null, null).SetFromPoints(new Vector2[] { XLine2Point, DimArc2d.Endp }));
            return box;
        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // Tests short-circuit in order: arc first, then the first and second extension-line
            // segments.
            if (MathLib.Intersect2d.IsPolygonWithArc(testPoly.Points, DimArc2d)) return true;
            if (MathLib.Intersect2d.IsPolygonWithLine(testPoly.Points, XLine1Point, DimArc2d.Startp)) return true;
            if (MathLib.Intersect2d.IsPolygonWithLine(testPoly.Points, XLine2Point, DimArc2d.Endp)) return true;
            return false;
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            // The cheap box test runs first. Inclusion then needs both extension lines and the
            // box of the arc to lie inside the polygon.
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
                return false;
            if (!Polygon2d.ContainLine(testPoly.Points, XLine1Point, DimArc2d.Startp))
                return false;
            if (!Polygon2d.ContainLine(testPoly.Points, XLine2Point, DimArc2d.Endp))
                return false;
            return ContainBoxEdges(testPoly, DimArc2d.GetBoundingBox());
        }

        /// <summary>
        /// Corners run min-min, max-min, max-max, min-max, so the four checks cover the box outline
        /// edge by edge and stop at the first edge not contained.
        /// </summary>
        internal static bool ContainBoxEdges(Polygon2d poly, Box2 box)
        {
            var p1 = new Vector2(box.Min.X, box.Min.Y);
            var p2 = new Vector2(box.Max.X, box.Min.Y);
            var p3 = new Vector2(box.Max.X, box.Max.Y);
            var p4 = new Vector2(box.Min.X, box.Max.Y);
            return Polygon2d.ContainLine(poly.Points, p1, p2)
                && Polygon2d.ContainLine(poly.Points, p2, p3)
                && Polygon2d.ContainLine(poly.Points, p3, p4)
                && Polygon2d.ContainLine(poly.Points, p4, p1);
        }

        public override void Translate(Vector2 vec)
        {
            // A zero vector is skipped; otherwise the translated clone replaces DimData through
            // the ArcData setter instead of the stored instance being changed in place.
            if (vec == null || !(vec.X == 0 && vec.Y == 0))
            {
                var cloned = this.ArcData.Clone();
                cloned.Translate(vec);
                this.ArcData = cloned;
            }
        }
        public override void Translate(double dx, double dy)
        {
            // Convenience overload that packs the offsets into a vector for the overload above.
            this.Translate(new Vector2(dx, dy));
        }

        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            // Unlike the other transforms there is no identity check, so every call replaces
            // ArcData.
            var cloned = this.ArcData.Clone();
            cloned.Mirror(axisStart, axisEnd);
            this.ArcData = cloned;
        }

        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            // An angle of exactly zero leaves the data untouched.
            if (rotateAngle != 0)
            {
                var cloned = this.ArcData.Clone();
                cloned.Rotate(basePoint, rotateAngle);
                this.ArcData = cloned;
            }
        }

        public override void Scale(Vector2 basePoint, double scaleFactor)
        {
            // Builds the scale matrix about basePoint and defers to the matrix overload so both
            // uniform paths share one body.
            var matrix3 = Matrix3.GetScale(basePoint, scaleFactor);
            this.Scale(scaleFactor, matrix3);
        }

        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            if (scaleFactor != 1)
            {
                var cloned = this.ArcData.Clone();
                cloned.Scale(scaleFactor, matrix3);
                // Text height scales with the geometry, e.g. height 2.5 and factor 2 gives 5;
                // DimText must be non-null here.
                this.DimText.Height *= scaleFactor;
                this.ArcData = cloned;
            }
        }

        /// <summary>
        /// 伸缩变换， 坐标变换矩阵 (当沿坐标轴进行变换时)，
        /// [ 2, 0, 0 ] |x|   |2x|
        /// [ 0, 2, 0 ] |y| = |2y|
        /// </summary>
        /// <param name="basePoint">伸缩基点</param>
        /// <param name="scaleVector">X, Y轴伸缩比例</param>
        public override void Scale(Vector2 basePoint, Vector2 scaleVector)
        {
            if (scaleVector == null || !(scaleVector.X == 1 && scaleVector.Y == 1))
            {
                var cloned = this.ArcData.Clone();
                // Non-uniform scaling passes factor 1 with a per-axis matrix, so the text height
                // is left unchanged.
                cloned.Scale(1, Matrix3.GetScale(basePoint, scaleVector.X, scaleVector.Y));
                this.ArcData = cloned;
            }
        }
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // Points are read straight into ArcData after the base properties, so no change events
            // fire and ArcPoint is not recomputed.
            this.ArcData.XLine1Point = props.GetVector2("XLine1Point");
            this.ArcData.XLine2Point = props.GetVector2("XLine2Point");
            this.ArcData.ArcPoint = props.GetVector2("ArcPoint");
            this.ArcData.CenterPoint = props.GetVector2("CenterPoint");
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            // Keys match those FromDictionary reads; Dictionary.Add throws ArgumentException if a
            // passed-in dict already holds any of them.
            dict.Add("XLine1Point", XLine1Point);
            dict.Add("XLine2Point", XLine2Point);
            dict.Add("ArcPoint", ArcPoint);
            dict.Add("CenterPoint", CenterPoint);
            return dict;
        }

        public override Vector2 ResetDimTextLocation()
        {
            // DimText must exist here; SetProp only calls this when it does.
            DimText.TextString = this.Measurement.ToString();
            var circleCenter = DimArc2d.Midp;
            Vector2 tempVector2 = circleCenter;
            if (!IsTextPositionChange)
            {
                // All three horizontal modes place the text the same way: Center keeps the arc
                // midpoint, Above and Below move it along TextOffsetDir by TextOffset times
                // DimScale, e.g. offset 2 and scale 1.5 gives 3 units; other horizontal values
                // keep the midpoint.
                switch (TextHorizontal)
                {
                    case DimHorizontal.Center:
                        {
                            switch (TextVertical)
                            {
                                case DimVertical.Center:
                                    tempVector2 = circleCenter;
                                    break;
                                case DimVertical.Above:
                                    tempVector2 = circleCenter + TextOffsetDir * TextOffset * DimScale;
                                    break;
                                case DimVertical.Below:
                                    tempVector2 = circleCenter - TextOffsetDir * TextOffset * DimScale;
                                    break;
                            }
                        }
                        break;
                    case DimHorizontal.InFirstLine:
                        {
                            switch (TextVertical)
                            {
                                case DimVertical.Center:
                                    tempVector2 = circleCenter;
                                    break;
                                case DimVertical.Above:
                                    tempVector2 = circleCenter + TextOffsetDir * TextOffset * DimScale;
                                    break;
                                case DimVertical.Below:
                                    tempVector2 = circleCenter - TextOffsetDir * TextOffset * DimScale;
                                    break;
                            }
                        }
                        break;
                    case DimHorizontal.InSecondLine:
                        {
                            switch (TextVertical)
                            {
                                case DimVertical.Center:
                                    tempVector2 = circleCenter;
                                    break;
                                case DimVertical.Above:
                                    tempVector2 = circleCenter + TextOffsetDir * TextOffset * DimScale;
                                    break;
                                case DimVertical.Below:
                                    tempVector2 = circleCenter - TextOffsetDir * TextOffset * DimScale;
                                    break;
                            }
                        }
                        break;
                }
            }
            else
            {
                // The flag is one-shot: it is cleared here, so the next reset falls back to the
                // placement rules above.
                IsTextPositionChange = false;
                tempVector2 = this.ArcData.TextLocation + TextOffsetDir * TextOffset * DimScale;
            }
            // The result is stored in ArcData and pushed to DimText so the data and the displayed
            // text agree.
            this.ArcData.TextLocation = tempVector2;
            DimText.ResetLocation(tempVector2);
            return tempVector2;
        }

        public Vector2 ResetDimArcPoint()
        {
            // Sweep as the difference of the arc's end and start angles; the new point is the arc
            // midpoint rotated about the center by minus one eighth of it, e.g. a difference of
            // 0.8 rotates by -0.1.
            double arcAnge =  DimArc2d.EndAngle -  DimArc2d.StartAngle;
            double distance =  Vector2.Distance( DimArc2d.Center, ArcPoint);
            // The midpoint is cloned before rotating so the arc's own Midp is not moved.
            Vector2 temp =  DimArc2d.Midp.Clone().RotateAround( DimArc2d.Center, - arcAnge * 1/8);
            // The rotated point is pushed along its radial by the difference between ArcPoint's
            // distance to the center and the arc radius.
            return temp+(temp- DimArc2d.Center).Normalize()* (distance- DimArc2d.Radius);
        }
    }
}
