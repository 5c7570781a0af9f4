/*
 * Models a three-point angular dimension: a centre, two extension-line points, a point that fixes
 * the arc radius, and a text label. The arc is rebuilt from the four stored points on each read of
 * DimArc2d. The angle, bounding box, hit tests and text placement all derive from that arc. Point
 * edits go through SetProps into SetProp, which raises change events, re-derives ArcPoint when an
 * extension point moves, then repositions the text and resets the bounding box. Geometric
 * transforms replace the whole data object with a transformed clone instead of editing it in
 * place.
 */
using AlbeDor.Core.Enums;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
//标注-三点角度，包含两条尺寸界线，圆弧，圆心
namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// Each PN_ constant is a property id for SetProps, SetProp and GetProp. Both methods consult
    /// DimAngular first and fall back to these ids only when the base does not handle them.
    /// </summary>
    public class DimPoint3Angular : DimAngular
    {
        //角度dim的基础信息有XLine1Point，CenterPoint，XLine2Point，ArcPoint四个点
        public const int PN_XLine1Point = 10301;
        public const int PN_XLine2Point = 10302;
        public const int PN_ArcPoint = 10303;
        public const int PN_CenterPoint = 10304;



        /// <summary>
        /// Typed view of the inherited DimData. Reading it yields null when DimData holds another
        /// type, and every point property below dereferences it.
        /// </summary>
        public Point3AngularData Point3AngularData
        { get => DimData as Point3AngularData; set => DimData = value; }



        /// <summary>
        /// 圆弧起点
        /// </summary>
        public Vector2 XLine1Point
        {
            get => Point3AngularData.XLine1Point;
            set => SetProps((PN_XLine1Point, value));
        }
        /// <summary>
        /// 圆弧终点
        /// </summary>
        public Vector2 XLine2Point
        {
            get => Point3AngularData.XLine2Point;
            set => SetProps((PN_XLine2Point, value));
        }
        /// <summary>
        /// 圆弧上一点
        /// </summary>
        public Vector2 ArcPoint
        {
            get => Point3AngularData.ArcPoint;
            set => SetProps((PN_ArcPoint, value));
        }
        public Vector2 CenterPoint
        {
            get => Point3AngularData.CenterPoint;
            set => SetProps((PN_CenterPoint, value));
        }


        /// <summary>
        /// Rebuilt on every read, so repeated reads repeat the work. Returns null unless all four
        /// points are set.
        /// </summary>
        public Arc2d DimArc2d
        {
            get
            {
                if (CenterPoint != null && XLine1Point != null && XLine2Point != null && ArcPoint != null)
                {
                    // The radius is ArcPoint's distance from the centre, and both arc ends are
                    // projected along the extension directions to that radius. Example: centre
                    // (0,0), ArcPoint (0,5) and XLine1Point (10,0) give a start of (5,0).
                    double radius = ArcPoint.DistanceTo(CenterPoint);
                    Vector2 dir1 = (XLine1Point - CenterPoint).Normalize();
                    Vector2 dimArcStart = CenterPoint + dir1 * radius;
                    Vector2 dir2 = (XLine2Point - CenterPoint).Normalize();
                    Vector2 dimArcEnd = CenterPoint + dir2 * radius;
                    // The three signs from GeoUtil.PointLocationWithLine compare ArcPoint and the
                    // arc start against the lines from the centre to each arc end. The condition
                    // picks which end the three-point arc starts from.
                    int loc1 = GeoUtil.PointLocationWithLine(CenterPoint, dimArcStart, ArcPoint);
                    int loc2 = GeoUtil.PointLocationWithLine(CenterPoint, dimArcEnd, ArcPoint);
                    int loc3 = GeoUtil.PointLocationWithLine(CenterPoint, dimArcEnd, dimArcStart);
                    if ((loc1 == loc2 && loc3 < 0) || (loc2 > 0 && loc1 < 0))
                        return Arc2d.CreateARC(dimArcStart, ArcPoint, dimArcEnd);
                    else
                    {
                        // In the reversed case the stored XLine1Point and XLine2Point are swapped
                        // directly in the data, without change events, so that XLine1Point matches
                        // the returned arc's start. Reading this property can therefore mutate the
                        // element.
                        Arc2d arc = Arc2d.CreateARC(dimArcEnd, ArcPoint, dimArcStart);
                        Vector2 temp = Point3AngularData.XLine2Point.Clone();
                        Point3AngularData.XLine2Point = Point3AngularData.XLine1Point.Clone();
                        Point3AngularData.XLine1Point = temp;
                        return arc;
                    }
                    
                }
                else
                    return null;
            }
        }
        public double DimAngle
        {
            get
            {
                // Gives the span in degrees from the arc's end and start angles. Spans of 180 or
                // more are folded to 360 minus the span, keeping the result within [0, 180].
                // Example: a 270° difference gives 90.
                double rad = Math.Abs((DimArc2d.EndAngle - DimArc2d.StartAngle) * 180 / Math.PI);
                double angle = rad < 180 ? rad : Math.Abs(rad - 360);
                // Rounds to two decimals by formatting and re-parsing.
                return double.Parse((angle).ToString("0.00"));
            }
        }
        public double DimTextRotation
        {
            get
            {
                // Turning the centre-to-text direction 90° counterclockwise gives the tangent at
                // the text. Atan2 plus 180 puts the result in (0, 360] degrees. Example: text
                // straight above the centre gives tangent (-1,0), and 180 + 180 = 360.
                Vector2 dir0 = DimText.Location - CenterPoint;
                Vector2 dirr = new Vector2(-dir0.Y, dir0.X);
                double curRadian = Math.Atan2(dirr.Y, dirr.X);

                return curRadian * 180 / Math.PI + 180;
            }
        }
        public Vector2 TextOffsetDir
        {
            get 
            {
                // The centre-to-text unit vector is negated whenever its angle is outside (0, 180]
                // degrees, so the returned direction always lies in that range. Example: text
                // straight below the centre yields (0,1). DimText must be set and must not sit on
                // the centre.
                double angle = (DimText.Location - CenterPoint).Normalize().Angle() * 180 / Math.PI;
                if (angle > 0 && angle <= 180)
                    return (DimText.Location - CenterPoint).Normalize();
                else
                    return -(DimText.Location - CenterPoint).Normalize();
            }
        }

        /// <summary>
        /// The default constructor gives the element a fresh, empty data object.
        /// </summary>
        public DimPoint3Angular()
        {
            Type = BuiltinElementType.DimPoint3Angular;
            Point3AngularData = new Point3AngularData();
        }
        /// <summary>
        /// Writes the points straight into the data, so no change events fire and neither ArcPoint
        /// nor the text location is recomputed.
        /// </summary>
        public DimPoint3Angular(Vector2 xLine1Point, Vector2 centerPoint, Vector2 xLine2Point, Vector2 arcPoint):this()
        {
            Point3AngularData.XLine1Point = xLine1Point;
            Point3AngularData.XLine2Point = xLine2Point;
            Point3AngularData.ArcPoint = arcPoint;
            Point3AngularData.CenterPoint = centerPoint;
        }

        /// <summary>
        /// Returns true for every id, even ones neither the base nor this switch knows. It resets
        /// the bounding box whenever the base did not handle the id.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (base.SetProp(propId, propVal))
                return true;

            switch (propId)
            {
                
                case PN_ArcPoint:
                    OnPropertyChangedBefore(nameof(ArcPoint), ArcPoint, propVal);
                    // oldArcPoint holds the old value for the change event, because ArcPoint is overwritten
                    // before OnPropertyChangedAfter runs.
                    var oldArcPoint = ArcPoint;
                    // propVal is cast with as, so a value that is not a Vector2 stores null.
                    Point3AngularData.ArcPoint = propVal as Vector2;
                    // The text is moved only when a DimText exists, because ResetDimTextLocation
                    // dereferences it.
                    if(DimText!=null)
                        DimText.Location = ResetDimTextLocation();
                    OnPropertyChangedAfter(nameof(ArcPoint), oldArcPoint, ArcPoint);
                    
                    break;
                case PN_CenterPoint:
                    OnPropertyChangedBefore(nameof(CenterPoint), CenterPoint, propVal);
                    var oldCenterPoint = CenterPoint;
                    Point3AngularData.CenterPoint = propVal as Vector2;
                    if (DimText != null)
                        DimText.Location = ResetDimTextLocation();
                    OnPropertyChangedAfter(nameof(CenterPoint), oldCenterPoint, CenterPoint);
                    break;
                case PN_XLine1Point:
                    OnPropertyChangedBefore(nameof(XLine1Point), XLine1Point, propVal);
                    // oldXLine1Point holds the old extension-line point for the change event.
                    var oldXLine1Point = XLine1Point;
                    Point3AngularData.XLine1Point = propVal as Vector2;
                    // ArcPoint must be re-derived from the arc built with the new extension point
                    // before the text moves, since ResetDimTextLocation places the text at that
                    // arc's midpoint.
                    Point3AngularData.ArcPoint = ResetDimArcPoint();
                    if (DimText != null)
                        DimText.Location = ResetDimTextLocation();
                    OnPropertyChangedAfter(nameof(XLine1Point), oldXLine1Point, XLine1Point);
                    break;
                case PN_XLine2Point:
                    OnPropertyChangedBefore(nameof(XLine2Point), XLine2Point, propVal);
                    var oldXLine2Point = XLine2Point;
                    Point3AngularData.XLine2Point = propVal as Vector2;
                    Point3AngularData.ArcPoint = ResetDimArcPoint();
                    if (DimText != null)
                        DimText.Location = ResetDimTextLocation();
                    OnPropertyChangedAfter(nameof(XLine2Point), oldXLine2Point, XLine2Point);
                    break;
            }
            ResetBoundingBox();
            return true;
        }

        protected override object GetProp(int propId)
        {
            // A non-null base result wins. Ids unknown to both fall through to the default and
            // return null.
            object val = base.GetProp(propId);
            if (val != null)
                return val;

            switch (propId)
            {
               
                case PN_ArcPoint:
                    return ArcPoint;
                case PN_CenterPoint:
                    return CenterPoint;
                case PN_XLine1Point:
                    return XLine1Point;
                case PN_XLine2Point:
                    return XLine2Point;
                default:
                    return val;
            }
        }

        public override LcElement Clone()
        {
            // The copy is initialised against the source's Document.
            var newdim = new DimPoint3Angular();
            newdim.Copy(this);
            newdim.Initilize(Document);
            return newdim;
        }
        public override void Copy(LcElement src)
        {
            base.Copy(src);

            var dim = src as DimPoint3Angular;
            // The point data is cloned so the copy and the source do not share stored points. src
            // is expected to be a DimPoint3Angular.
            Point3AngularData = dim.Point3AngularData.Clone();

        }

        /// <summary>
        /// The box covers the arc plus both extension segments, each running from its stored point
        /// to the matching arc end.
        /// </summary>
        public override Box2 GetBoundingBox()
        {
            Box2 box2 = null;
            var arcBox = DimArc2d.GetBoundingBox();
            var box1 = new Box2(null, null).SetFromPoints(XLine1Point, DimArc2d.Startp);
            var box2X = new Box2(null, null).SetFromPoints(XLine2Point, DimArc2d.Endp);
            box2 = arcBox;
            box2.Union(box1);
            box2.Union(box2X);
            return box2;
        }
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // Counts as a hit when the polygon touches the arc or either extension segment.
            return   Intersect2d.IsPolygonWithArc(testPoly.Points, DimArc2d)
                || Intersect2d.IsPolygonWithLine(testPoly.Points, XLine1Point, DimArc2d.Startp)
                || Intersect2d.IsPolygonWithLine(testPoly.Points, XLine2Point, DimArc2d.Endp);
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            // A cheap bounding-box rejection runs before the exact containment checks.
            if (BoundingBox.IntersectsBox(testPoly.BoundingBox) == false)
                return false;
            return Polygon2d.ContainLine(testPoly.Points, XLine1Point, DimArc2d.Startp) &&  Polygon2d.ContainLine(testPoly.Points, XLine2Point, DimArc2d.Endp)
                && DimArc.ContainBoxEdges(testPoly, DimArc2d.GetBoundingBox());
        }

        public override void Translate(Vector2 vec)
        {
            // A zero vector returns early. Any other vector transforms a clone, which then
            // replaces the data through the Point3AngularData setter.
            if (vec != null && (vec.X == 0 && vec.Y == 0))
                return;
            var newData = Point3AngularData.Clone();
            newData.Translate(vec);
            Point3AngularData = newData;
        }

        public override void Translate(double dx, double dy)
        {
            Translate(new Vector2(dx, dy));
        }

        /// <summary>
        /// Has no shortcut: it always replaces the data with a mirrored clone.
        /// </summary>
        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            var newData = Point3AngularData.Clone();
            newData.Mirror(axisStart, axisEnd);
            Point3AngularData = newData;
        }
        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            // A zero angle leaves the data untouched.
            if (rotateAngle == 0)
                return;
            var newData = Point3AngularData.Clone();
            newData.Rotate(basePoint, rotateAngle);
            
            Point3AngularData = newData;
        }
        public override void Scale(Vector2 basePoint, double scaleFactor)
        {
            // Builds a uniform scale about basePoint and defers to the matrix overload.
            var matrix3 = Matrix3.GetScale(basePoint, scaleFactor);
            Scale(scaleFactor, matrix3);
        }
        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            if (scaleFactor == 1)
                return;
            var newData = Point3AngularData.Clone();
            newData.Scale(scaleFactor, matrix3);
            // Text height scales with the factor. A factor of 1 returns earlier and leaves both
            // data and height alone.
            DimText.Height *= scaleFactor;
            Point3AngularData = newData;
        }
        public override void Scale(Vector2 basePoint, Vector2 scaleVector)
        {
            if (scaleVector != null && scaleVector.X == 1 && scaleVector.Y == 1)
                return;
            var newData = Point3AngularData.Clone();
            // Non-uniform scaling passes a factor of 1 to the data and leaves the text height
            // unchanged; only the matrix carries the X and Y factors.
            newData.Scale(1, Matrix3.GetScale(basePoint, scaleVector.X, scaleVector.Y));
            Point3AngularData = newData;
        }


        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // Points are read by property name and written straight to the data, so no events fire
            // and neither ArcPoint nor the text location is recomputed.
            Point3AngularData.XLine1Point = props.GetVector2(nameof(XLine1Point));
            Point3AngularData.XLine2Point = props.GetVector2(nameof(XLine2Point));
            Point3AngularData.ArcPoint = props.GetVector2(nameof(ArcPoint));
            Point3AngularData.CenterPoint = props.GetVector2(nameof(CenterPoint));
        }
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            // Dictionary.Add throws if the base already stored a key with one of these names.
            dict.Add(nameof(XLine1Point), XLine1Point);
            dict.Add(nameof(XLine2Point), XLine2Point);
            dict.Add(nameof(ArcPoint), ArcPoint);
            dict.Add(nameof(CenterPoint), CenterPoint);
            return dict;
        }

        public override Vector2 ResetDimTextLocation()
        {
            // Refreshes the text string from Measurement and starts from the arc midpoint. DimText
            // must be set before calling.
            DimText.TextString = Measurement.ToString();
            var dimTextPos = DimArc2d.Midp;
            var pos = dimTextPos;

            if (IsTextPositionChange == false)
            {
                // All three horizontal modes place the text the same way, and any other
                // TextHorizontal value leaves it at the midpoint. Above shifts by TextOffset *
                // DimScale along TextOffsetDir and Below against it. Example: TextOffset 2,
                // DimScale 1, Above and TextOffsetDir (0,1) move a midpoint (3,4) to (3,6).
                switch (TextHorizontal)
                {
                    case DimHorizontal.Center:
                        {
                            switch (TextVertical)
                            {
                                case DimVertical.Center:
                                    pos = dimTextPos;
                                    break;
                                case DimVertical.Above:
                                    // TextOffsetDir is computed from the current DimText location,
                                    // not from the new midpoint.
                                    pos = dimTextPos + TextOffsetDir * TextOffset * DimScale;
                                    break;
                                case DimVertical.Below:
                                    pos = dimTextPos - TextOffsetDir * TextOffset * DimScale;
                                    break;
                            }
                            break;
                        }

                    case DimHorizontal.InFirstLine:
                        switch (TextVertical)
                        {
                            case DimVertical.Center:
                                pos = dimTextPos;
                                break;
                            case DimVertical.Above:
                                pos = dimTextPos + TextOffsetDir * TextOffset * DimScale;
                                break;
                            case DimVertical.Below:
                                pos = dimTextPos - TextOffsetDir * TextOffset * DimScale;
                                break;
                        }
                        break;
                    case DimHorizontal.InSecondLine:
                        switch (TextVertical)
                        {
                            case DimVertical.Center:
                                pos = dimTextPos;
                                break;
                            case DimVertical.Above:
                                pos = dimTextPos + TextOffsetDir * TextOffset * DimScale;
                                break;
                            case DimVertical.Below:
                                pos = dimTextPos - TextOffsetDir * TextOffset * DimScale;
                                break;
                        }
                        break;
                }
                
            }
            else
            {
                // When IsTextPositionChange is set, the flag is cleared and the offset is applied
                // to the stored TextLocation instead of the midpoint. The flag therefore affects
                // only one call.
                IsTextPositionChange = false;
                pos = Point3AngularData.TextLocation + TextOffsetDir * TextOffset * DimScale;
            }

                // The result is stored in the data and applied to DimText. SetProp also assigns
                // the returned value to DimText.Location.
                Point3AngularData.TextLocation = pos;
                DimText.ResetLocation(pos);
                return pos;
            

        }
        public Vector2 ResetDimArcPoint()
        {
           
                // The new ArcPoint is the current arc's midpoint rotated about the centre by minus
                // one eighth of the angular span, e.g. -11.25° for a 90° span. It is then moved
                // radially by ArcPoint's distance minus the arc radius, which lands it at
                // ArcPoint's distance from the centre.
                var thelta = DimArc2d.EndAngle - DimArc2d.StartAngle;
                var radius = Vector2.Distance(DimArc2d.Center, ArcPoint);
                var p1 = DimArc2d.Midp.Clone().RotateAround(DimArc2d.Center, -thelta*1/8);
                return (p1 + (p1 - DimArc2d.Center).Normalize() * (radius - DimArc2d.Radius));
            
        }
    }
}
