/*
 * Models an angular dimension given by two lines, each set by a start and an end point, plus an
 * ArcPoint that the dimension arc passes through. The five points live in a LineAngularData object
 * reached through DimData. The arc, the angle, the text rotation and the text offset direction are
 * all recomputed from those points on every read rather than cached. Property writes go through
 * SetProps into SetProp, which raises before and after change events, moves the arc point when a
 * line endpoint changes, and then repositions the text. Geometric transforms clone the data,
 * transform the copy and assign it back.
 */
using AlbeDor.Core.Enums;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlbeDor.Core.Elements
{
    public class DimLineAngular : DimAngular
    {
        /// <summary>
        /// Property ids for this class's points in the 10301–10305 range, passed to SetProps and
        /// matched in SetProp and GetProp.
        /// </summary>
        public const int PN_ArcPoint = 10301;
        /// <summary>
        /// Reads DimData through an as cast, so this is null whenever DimData holds some other data
        /// type.
        /// </summary>
        public LineAngularData LineAngularData
        {
            get
            {
                return DimData as LineAngularData;
            }
            set
            {
                DimData = value;
            }
        }
        /// <summary>
        /// The getter reads the stored point directly; the setter goes through SetProps so that
        /// change events fire and dependent values are recomputed.
        /// </summary>
        public Vector2 ArcPoint
        {
            get
            {
                return LineAngularData.ArcPoint;
            }
            set
            {
                SetProps((PN_ArcPoint, value));
            }
        }

        public const int PN_XLine1Start = 10302;
        public Vector2 XLine1Start
        {
            get
            {
                return LineAngularData.XLine1Start;
            }
            set
            {
                SetProps((PN_XLine1Start, value));
            }
        }

        public const int PN_XLine1End = 10303;
        public Vector2 XLine1End
        {
            get
            {
                return LineAngularData.XLine1End;
            }
            set
            {
                SetProps((PN_XLine1End, value));
            }
        }

        public const int PN_XLine2Start = 10304;
        public Vector2 XLine2Start
        {
            get
            {
                return LineAngularData.XLine2Start;
            }
            set
            {
                SetProps((PN_XLine2Start, value));
            }
        }

        public const int PN_XLine2End = 10305;
        public Vector2 XLine2End
        {
            get
            {
                return LineAngularData.XLine2End;
            }
            set
            {
                SetProps((PN_XLine2End, value));
            }
        }
        /// <summary>
        /// Rebuilt on every read, so each access repeats the intersection and arc construction from
        /// the current points.
        /// </summary>
        public Arc2d DimArc2d
        {
            get
            {
                // Returns null when any of the five points is missing.
                if (XLine1Start != null && XLine1End != null && XLine2Start != null && XLine2End != null && ArcPoint != null)
                {
                    var L1 = new Line2d(XLine1Start, XLine1End);
                    var L2 = new Line2d(XLine2Start, XLine2End);
                    var center = Line2d.GetIntersection(L1, L2); // 求解L1和L2的交点，即为圆弧的圆心
                    if (center == null)
                    {
                        throw new InvalidOperationException("两条线平行或重合，无法确定圆弧的圆心");
                    }
                    // The distance from the center to ArcPoint sets the arc radius, so the arc is
                    // drawn at ArcPoint's distance from the corner.
                    var radius = Vector2.Distance(ArcPoint, center); // 计算半径
                    var foot1 = Line2d.FindFoot(XLine1Start, XLine1End, ArcPoint);//根据ArcPoint找到L1的垂足
                    var foot2 = Line2d.FindFoot(XLine2Start, XLine2End, ArcPoint);//根据ArcPoint找到L2的垂足
                    var startp = Line2d.IsIntersectionFiniteLine(new Line2d(ArcPoint, foot1), L2) ? center + (center - foot1).Normalize() * radius : center + (foot1 - center).Normalize() * radius;
                    var endp = Line2d.IsIntersectionFiniteLine(new Line2d(ArcPoint, foot2), L1) ? center + (center - foot2).Normalize() * radius : center + (foot2 - center).Normalize() * radius;
                    // Gets the sides of ArcPoint relative to the rays center→start and center→end,
                    // and the side of start relative to center→end.
                    var refPointLoc1 = GeoUtil.PointLocationWithLine(center, startp, ArcPoint);
                    var refPointLoc2 = GeoUtil.PointLocationWithLine(center, endp, ArcPoint);
                    var loc = GeoUtil.PointLocationWithLine(center, endp, startp);

                    // Both calls give ArcPoint as the middle point and differ only in which
                    // endpoint comes first. That choice sets StartAngle and EndAngle, which
                    // DimAngle and ResetDimArcPoint read.
                    if ((refPointLoc1 == refPointLoc2 && loc < 0) ||
                        (refPointLoc2 > 0 && refPointLoc1 < 0)
                        )
                        return Arc2d.CreateARC(startp, ArcPoint, endp);
                    else
                        return Arc2d.CreateARC(endp, ArcPoint, startp);
                }
                return null;
            }
        }
        public double DimAngle { 
            get
            {
                // Works in degrees: the difference is taken as an absolute value, and a span of
                // 180 or more is replaced by its distance from 360, so 270 gives 90.
                var angle = Math.Abs((DimArc2d.EndAngle - DimArc2d.StartAngle) * 180 / Math.PI);
                // Rounds to two decimals by formatting and parsing back. Both steps use the
                // current culture, so the parse reads what ToString wrote.
                return double.Parse((angle < 180 ? angle : Math.Abs(angle - 360)).ToString("0.00"));
            }
        }
        public double DimTextRotation
        {
            get
            {
                // Finds the center the same way DimArc2d does, but without its null check.
                var L1 = new Line2d(XLine1Start, XLine1End);
                var L2 = new Line2d(XLine2Start, XLine2End);
                var center = Line2d.GetIntersection(L1, L2);
                var normalVec = DimText.Location - center;
                Vector2 tangentVec = new Vector2(-normalVec.Y, normalVec.X); // 垂直向量
                // 计算与x轴的夹角
                double angleInRadians = Math.Atan2(tangentVec.Y, tangentVec.X);//弧度
                double angleInDegrees = angleInRadians * (180.0 / Math.PI);//角度
                // Atan2 yields (-180, 180], so adding 180 yields (0, 360]. For example, text
                // straight above the center gives normal (0,1) and tangent (-1,0); Atan2 returns
                // 180 and the result is 360.
                angleInDegrees +=180;
                return angleInDegrees;
            }
        }
        public Vector2 TextOffsetDir
        {
            get
            {
                var L1 = new Line2d(XLine1Start, XLine1End);
                var L2 = new Line2d(XLine2Start, XLine2End);
                var center = Line2d.GetIntersection(L1, L2);
                // Angle() is converted with 180/π, so its result is read as radians here.
                var ans = (DimText.Location - center).Normalize().Angle() * 180 / Math.PI;
                // Keeps the center-to-text direction when its angle lies in (0, 180] and reverses
                // it otherwise. For example, text directly below the center, direction (0,-1), is
                // flipped to (0,1).
                if (ans > 0 && ans <= 180)
                {
                    return (DimText.Location - center).Normalize();
                }
                else
                {
                    return -(DimText.Location - center).Normalize();
                }
            }
        }
        /// <summary>
        /// Sets the element type and a fresh data object, which the other constructor writes into.
        /// </summary>
        public DimLineAngular() : base()
        {
            Type = BuiltinElementType.DimLineAngular;
            LineAngularData = new LineAngularData();
        }
        /// <summary>
        /// Writes the points straight into the data rather than through SetProps, so no change
        /// events fire and neither ArcPoint nor the text location is recalculated.
        /// </summary>
        public DimLineAngular(Vector2 xLine1Start, Vector2 xLine1End, Vector2 xLine2Start, Vector2 xLine2End, Vector2 arcPoint) : this()
        {
            LineAngularData.ArcPoint = arcPoint;
            LineAngularData.XLine1Start = xLine1Start;
            LineAngularData.XLine1End = xLine1End;
            LineAngularData.XLine2Start = xLine2Start;
            LineAngularData.XLine2End = xLine2End;
        }

        /// <summary>
        /// The base class handles its own ids first. For this class's ids, each case raises the
        /// before event and stores the value; anything that is not a Vector2 becomes null through
        /// the as cast. It then recomputes dependents and raises the after event with the previous
        /// value. For any id the base did not take, including unknown ones, the bounding box is
        /// reset and true is returned.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (base.SetProp(propId, propVal))
            {
                return true;
            }
            switch (propId)
            {
                case PN_ArcPoint:
                    OnPropertyChangedBefore(nameof(ArcPoint), ArcPoint, propVal);
                    var oldValue = ArcPoint;
                    LineAngularData.ArcPoint = propVal as Vector2;
                    if(DimText != null)
                    {
                        DimText.Location = ResetDimTextLocation();
                    }
                    OnPropertyChangedAfter(nameof(ArcPoint), oldValue, ArcPoint);
                    break;
                case PN_XLine1Start:
                    OnPropertyChangedBefore(nameof(XLine1Start), XLine1Start, propVal);
                    oldValue = XLine1Start;
                    LineAngularData.XLine1Start = propVal as Vector2;
                    // Moving a line endpoint shifts ArcPoint through ResetDimArcPoint, which
                    // builds the arc from the new lines and the old ArcPoint. This must run before
                    // the text reset, because the text is placed from the arc midpoint.
                    LineAngularData.ArcPoint = ResetDimArcPoint();
                    if (DimText != null)
                    {
                        DimText.Location = ResetDimTextLocation();
                    }
                    OnPropertyChangedAfter(nameof(XLine1Start), oldValue, XLine1Start);
                    break;
                case PN_XLine1End:
                    OnPropertyChangedBefore(nameof(XLine1End), XLine1End, propVal);
                    oldValue = XLine1End;
                    LineAngularData.XLine1End = propVal as Vector2;
                    LineAngularData.ArcPoint = ResetDimArcPoint();
                    if (DimText != null)
                    {
                        DimText.Location = ResetDimTextLocation();
                    }
                    OnPropertyChangedAfter(nameof(XLine1End), oldValue, XLine1End);
                    break;
                case PN_XLine2Start:
                    OnPropertyChangedBefore(nameof(XLine2Start), XLine2Start, propVal);
                    oldValue = XLine2Start;
                    LineAngularData.XLine2Start = propVal as Vector2;
                    LineAngularData.ArcPoint = ResetDimArcPoint();
                    if (DimText != null)
                    {
                        DimText.Location = ResetDimTextLocation();
                    }
                    OnPropertyChangedAfter(nameof(XLine2Start), oldValue, XLine2Start);
                    break;
                case PN_XLine2End:
                    OnPropertyChangedBefore(nameof(XLine2End), XLine2End, propVal);
                    oldValue = XLine2End;
                    LineAngularData.XLine2End = propVal as Vector2;
                    LineAngularData.ArcPoint = ResetDimArcPoint();
                    if (DimText != null)
                    {
                        DimText.Location = ResetDimTextLocation();
                    }
                    OnPropertyChangedAfter(nameof(XLine2End), oldValue, XLine2End);
                    break;
            }
            ResetBoundingBox();
            return true;
        }

        /// <summary>
        /// Falls back to this class's ids only when the base returns null; unknown ids give null.
        /// </summary>
        protected override object GetProp(int propId)
        {
            var d = base.GetProp(propId);
            if (d == null)
            {
                switch (propId)
                {
                    case PN_ArcPoint:
                        return ArcPoint;
                    case PN_XLine1Start:
                        return XLine1Start;
                    case PN_XLine1End:
                        return XLine1End;
                    case PN_XLine2Start:
                        return XLine2Start;
                    case PN_XLine2End:
                        return XLine2End;
                }                
            }
            return d;
        }

        public override LcElement Clone()
        {
            // Copy fills in the data before Initilize is called with this element's Document.
            var clone = new DimLineAngular();
            clone.Copy(this);
            clone.Initilize(Document);
            return clone;
        }

        /// <summary>
        /// Expects src to be a DimLineAngular and replaces this element's data with the result of
        /// the source data's Clone.
        /// </summary>
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var srcDim = src as DimLineAngular;
            LineAngularData = srcDim.LineAngularData.Clone();
        }

        /// <summary>
        /// Covers the arc plus the two extension segments, each running from a line's start point
        /// to the matching arc end.
        /// </summary>
        public override Box2 GetBoundingBox()
        {
            Box2 box= null;
            box = DimArc2d.GetBoundingBox();
            box.Union(new Box2(null, null).SetFromPoints(XLine1Start, DimArc2d.Startp)); 
            box.Union(new Box2(null, null).SetFromPoints(XLine2Start, DimArc2d.Endp)); 
            return box;
        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // True when the polygon touches the arc or either extension segment.
            return Intersect2d.IsPolygonWithArc(testPoly.Points, DimArc2d)
                || Intersect2d.IsPolygonWithLine(testPoly.Points, XLine1Start, DimArc2d.Startp)
                || Intersect2d.IsPolygonWithLine(testPoly.Points, XLine2Start, DimArc2d.Endp);
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            // A cheap rejection before the exact containment tests.
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            // Counts as included when both extension lines and the box of the arc lie inside the
            // polygon.
            return Polygon2d.ContainLine(testPoly.Points, XLine1Start, DimArc2d.Startp)
                && Polygon2d.ContainLine(testPoly.Points, XLine2Start, DimArc2d.Endp)
                && DimArc.ContainBoxEdges(testPoly, DimArc2d.GetBoundingBox());
        }

        public override void Translate(Vector2 vec)
        {
            // A null vector still reaches the data's Translate; only a non-null zero vector is
            // skipped.
            if (vec is null || vec.X != 0 || vec.Y != 0)
            {
                // Edits a clone and assigns it back, so DimData is replaced through the
                // LineAngularData setter in one assignment.
                var lineAngularData = LineAngularData.Clone();
                lineAngularData.Translate(vec);
                LineAngularData = lineAngularData;
            }
        }
        public override void Translate(double dx, double dy)
        {
            Translate(new Vector2(dx, dy));
        }

        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            // Applies on every call, with no identity check.
            var lineAngularData = LineAngularData.Clone();
            lineAngularData.Mirror(axisStart, axisEnd);
            LineAngularData = lineAngularData;
        }


        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            if (rotateAngle != 0)
            {
                var lineAngularData = LineAngularData.Clone();
                lineAngularData.Rotate(basePoint, rotateAngle);
                LineAngularData = lineAngularData;
            }
        }


        public override void Scale(Vector2 basePoint, double scaleFactor)
        {
            // Builds the scaling matrix about basePoint and defers to the matrix overload.
            Matrix3 matrix3 = Matrix3.GetScale(basePoint, scaleFactor);

            Scale(scaleFactor, matrix3);
        }
        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            if (scaleFactor != 1)
            {
                var lineAngularData = LineAngularData.Clone();
                lineAngularData.Scale(scaleFactor, matrix3);
                // Uniform scaling also scales the text height. The per-axis overload below passes
                // a factor of 1 to the data and leaves the height unchanged.
                DimText.Height *= scaleFactor;
                LineAngularData = lineAngularData;
            }
        }

        public override void Scale(Vector2 basePoint, Vector2 scaleVector)
        {
            // Skipped only for a non-null vector equal to (1,1).
            if (scaleVector is null || scaleVector.X != 1 || scaleVector.Y != 1)
            {
                Matrix3 matrix3 = Matrix3.GetScale(basePoint, scaleVector.X, scaleVector.Y);
                var lineAngularData = LineAngularData.Clone();
                lineAngularData.Scale(1, matrix3);
                LineAngularData = lineAngularData;
            }
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // Reads each point under its property name, which is the same key ToDictionary writes.
            LineAngularData.ArcPoint = props.GetVector2(nameof(ArcPoint));
            LineAngularData.XLine1Start = props.GetVector2(nameof(XLine1Start));
            LineAngularData.XLine1End = props.GetVector2(nameof(XLine1End));
            LineAngularData.XLine2Start = props.GetVector2(nameof(XLine2Start));
            LineAngularData.XLine2End = props.GetVector2(nameof(XLine2End));
        }
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            // Uses Dictionary.Add, so a key already present in dict from the base or the caller
            // raises an exception.
            dict.Add(nameof(ArcPoint), ArcPoint);
            dict.Add(nameof(XLine1Start), XLine1Start);
            dict.Add(nameof(XLine1End), XLine1End);
            dict.Add(nameof(XLine2Start), XLine2Start);
            dict.Add(nameof(XLine2End), XLine2End);

            return dict;
        }

        /// <summary>
        /// Refreshes the text string from Measurement, then starts from the arc midpoint. Above
        /// adds TextOffsetDir times TextOffset times DimScale, Below subtracts it, and Center
        /// leaves the midpoint; all three horizontal modes place the text the same way.
        /// TextOffsetDir reads the current DimText.Location, so the direction comes from where the
        /// text sat before this call. For example, with midpoint (0,5), center at the origin, text
        /// at (0,5), TextOffset 2 and DimScale 1, Above gives (0,7).
        /// </summary>
        public override Vector2 ResetDimTextLocation()
        {
            DimText.TextString = Measurement.ToString();
            Vector2 normalVec = DimArc2d.Midp; // 圆弧的中点


            Vector2 newTextLocation = normalVec;
            // Any TextHorizontal value not listed leaves the text at the midpoint.
            if (!IsTextPositionChange)
            {
                switch (TextHorizontal)
                {
                    case DimHorizontal.Center:
                        switch (TextVertical)
                        {
                            case DimVertical.Center:
                                newTextLocation = normalVec;
                                break;
                            case DimVertical.Above:
                                newTextLocation = normalVec +  TextOffsetDir * TextOffset * DimScale;
                                break;
                            case DimVertical.Below:
                                newTextLocation = normalVec -  TextOffsetDir * TextOffset * DimScale;
                                break;
                        }
                        break;
                    case DimHorizontal.InFirstLine:
                        switch (TextVertical)
                        {
                            case DimVertical.Center:
                                newTextLocation = normalVec;
                                break;
                            case DimVertical.Above:
                                newTextLocation = normalVec +  TextOffsetDir * TextOffset * DimScale;
                                break;
                            case DimVertical.Below:
                                newTextLocation = normalVec -  TextOffsetDir * TextOffset * DimScale;
                                break;
                        }
                        break;
                    case DimHorizontal.InSecondLine:
                        switch (TextVertical)
                        {
                            case DimVertical.Center:
                                newTextLocation = normalVec;
                                break;
                            case DimVertical.Above:
                                newTextLocation = normalVec +  TextOffsetDir * TextOffset * DimScale;
                                break;
                            case DimVertical.Below:
                                newTextLocation = normalVec -  TextOffsetDir * TextOffset * DimScale;
                                break;
                        }
                        break;
                }
            }
            else
            {
                // After a manual text move, the flag is cleared so that the next reset goes back
                // to the automatic placement, and this time the stored location is shifted
                // instead.
                IsTextPositionChange = false;
                newTextLocation = LineAngularData.TextLocation + TextOffsetDir * TextOffset * DimScale;
            }
            
            // Stores the location in the data as well as applying it to DimText.
            LineAngularData.TextLocation = newTextLocation;
            DimText.ResetLocation(newTextLocation);
            return newTextLocation;
        }
        /// <summary>
        /// Returns a point on the ray from the center through the arc midpoint turned by minus one
        /// eighth of the arc's signed sweep. That point is then pushed along the ray by the gap
        /// between the distance to the current ArcPoint and the arc radius. For example, an arc
        /// from 0 to π/2 has its midpoint at 45°, which is turned by −π/16 (11.25°) about the
        /// center. Each DimArc2d access here rebuilds the arc from the current points.
        /// </summary>
        public Vector2 ResetDimArcPoint()
        {
            var angle = DimArc2d.EndAngle - DimArc2d.StartAngle;
            var arcRadius = Vector2.Distance(DimArc2d.Center,ArcPoint);
            // Rotates a copy of the midpoint, not the arc's own point.
            var middlePoint = DimArc2d.Midp.Clone().RotateAround(DimArc2d.Center, -angle * 1 / 8);
            var newArcPoint = middlePoint + (middlePoint - DimArc2d.Center).Normalize() * (arcRadius - DimArc2d.Radius);

            return newArcPoint;
        }

    }

}
