/*
 * Models an aligned dimension from two extension-line points and a dimension-line point, all
 * stored in an AlignedData object. The start of the dimension line is derived by shifting the
 * first extension point by the same offset that separates DimLinePoint from XLine2Point, so the
 * dimension line always runs parallel to, and as long as, XLine1Point→XLine2Point. Property writes
 * go through SetProp, which keeps that offset consistent, repositions DimText and marks the
 * element dirty. Geometric transforms work on a clone of AlignedData and then assign it back
 * through the AlignedData setter, and text placement and rotation are recomputed from the derived
 * geometry.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Collections.Specialized.BitVector32;

namespace AlbeDor.Core.Elements
{
    public class DimAligned : LcDim
    {
        public AlignedData AlignedData
        {
            get
            {
                return DimData as AlignedData;
            }
            set
            {
                DimData = value;
            }
        }

        public Vector2 XLine1Point
        {
            get
            {
                return AlignedData.XLine1Point;
            }
            set
            {
                SetProps((PN_XLine1Point, value));
            }
        }

        public Vector2 XLine2Point
        {
            get
            {
                return AlignedData.XLine2Point;
            }
            set
            {
                SetProps((PN_XLine2Point, value));
            }
        }

        public Vector2 DimLinePoint
        {
            get
            {
                return AlignedData.DimLinePoint;
            }
            set
            {
                SetProps((PN_DimLinePoint, value));
            }
        }

        public Vector2 DLineDir
        {
            get
            {
                return (XLine2Point - XLine1Point).Normalize();
            }
        }

        public Vector2 ELineDir
        {
            get
            {
                return (DimLinePoint - XLine2Point).Normalize();
            }
        }

        public double ELineLenth
        {
            get
            {
                return (DimLinePoint - XLine2Point).Length();
            }
        }

        public Vector2 DimStartPoint
        {
            get
            {
                // ELineDir * ELineLenth equals DimLinePoint - XLine2Point, so with XLine1 (0,0),
                // XLine2 (10,0) and DimLine (10,5) the start point is (0,5).
                return XLine1Point + ELineDir * ELineLenth;
            }
        }

        public double Length
        {
            get
            {
                // Rounds to two decimals by formatting and reparsing, so 3.14159 becomes 3.14;
                // both steps use the current culture. The distance equals |XLine2Point -
                // XLine1Point|, because both dimension-line ends carry the same offset.
                return double.Parse(DimStartPoint.DistanceTo(DimLinePoint).ToString("0.00"));
            }
        }

        public double Rotation
        {
            get
            {
                return (DimLinePoint - DimStartPoint).Angle() * 180 / Math.PI;
            }
        }

        public Vector2 TextOffsetDir
        {
            get
            {
                var rotation = Rotation;
                // Directions in (90,270] degrees use the opposite quarter turn, so a line drawn
                // right to left gets the same perpendicular side as one drawn left to right.
                double dir = ((rotation > 90) && (rotation <= 270)) ? -1 : 1;
                var center = (DimLinePoint + DimStartPoint) / 2;
                var line = new Line2d(DimStartPoint.Clone(), DimLinePoint.Clone());
                // Rotating the segment a quarter turn about its midpoint makes End - center
                // perpendicular to the dimension line; normalizing removes the segment length.
                line.RotateAround(center, dir == 1 ? Math.PI / 2 : -Math.PI / 2);
                return (line.End - center).Normalize();
            }
        }

        public const int PN_XLine1Point = 10301;
        public const int PN_XLine2Point = 10302;
        public const int PN_DimLinePoint = 10303;

        public DimAligned() : base()
        {
            Type = BuiltinElementType.DimAligned;
            AlignedData = new AlignedData();
        }

        public DimAligned(Vector2 xLine1Point, Vector2 xLine2Point, Vector2 dimLinePoint) : this()
        {
            AlignedData.XLine1Point = xLine1Point;
            AlignedData.XLine2Point = xLine2Point;
            AlignedData.DimLinePoint = dimLinePoint;
        }

        protected override bool SetProp(int propId, object propVal)
        {
            // Base-class properties win, and their ids are not handled here.
            if (base.SetProp(propId, propVal))
                return true;
            switch (propId)
            {
                case PN_XLine1Point:
                    OnPropertyChangedBefore("XLine1Point", XLine1Point, propVal);
                    // The new DimLinePoint is XLine2Point plus the vector from the FindFoot result
                    // to the old DimLinePoint, so the offset is carried over relative to the new
                    // first point.
                    var foot = Line2d.FindFoot(propVal as Vector2,XLine2Point,DimLinePoint);
                    AlignedData.DimLinePoint = XLine2Point + (DimLinePoint - foot);
                    // The old value is captured only now, after DimLinePoint has changed, so the
                    // after-event reports the XLine1Point before and after the change.
                    var xline1Point = XLine1Point;
                    AlignedData.XLine1Point = propVal as Vector2;
                    if (DimText!=null)
                    {
                        DimText.Location = ResetDimTextLocation();
                    }
                    OnPropertyChangedAfter("XLine1Point", xline1Point, XLine1Point);
                    break;
                case PN_XLine2Point:
                    OnPropertyChangedBefore("XLine2Point", XLine2Point, propVal);
                    // Mirrors the XLine1Point case, with the offset now anchored on the new second
                    // point.
                    var foot2 = Line2d.FindFoot(XLine1Point, propVal as Vector2, DimLinePoint);
                    AlignedData.DimLinePoint = (propVal as Vector2) + (DimLinePoint - foot2);
                    var xline2Point = XLine2Point;
                    AlignedData.XLine2Point = propVal as Vector2;
                    if (DimText != null)
                    {
                        DimText.Location = ResetDimTextLocation();
                    }
                    OnPropertyChangedAfter("XLine2Point", xline2Point, XLine2Point);
                    break;
                case PN_DimLinePoint:
                    OnPropertyChangedBefore("DimLinePoint", DimLinePoint, propVal);
                    var dimLinePoint = DimLinePoint;
                    AlignedData.DimLinePoint = propVal as Vector2;
                    if (DimText != null)
                    {
                        // The location is recomputed only when DimText exists;
                        // ResetDimTextLocation also stores it in AlignedData.TextLocation.
                        DimText.Location = ResetDimTextLocation();
                    }
                    OnPropertyChangedAfter("DimLinePoint", dimLinePoint, DimLinePoint);
                    break;
            }
            // These run after every case, so any change invalidates the cached bounds and flags
            // the element for redraw.
            ResetBoundingBox();
            DirtyType = DirtyType.Change;
            return true;
        }

        protected override object GetProp(int propId)
        {
            // A non-null value from the base means the id belongs to it; only a null value falls
            // through to the three point ids.
            var val = base.GetProp(propId);
            if (val == null)
            {
                switch (propId)
                {
                    case PN_XLine1Point:
                        return XLine1Point;
                    case PN_XLine2Point:
                        return XLine2Point;
                    case PN_DimLinePoint:
                        return DimLinePoint;
                }
            }
            return val;
        }

        public override LcElement Clone()
        {
            var element = new DimAligned();
            // Copy must precede Initilize so the clone is attached to the same Document with its
            // data already filled in.
            element.Copy(this);
            element.Initilize(Document);
            return element;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var srcAligned = src as DimAligned;
            // Assigns the result of the source's AlignedData.Clone() rather than the source's
            // AlignedData reference.
            AlignedData = srcAligned.AlignedData.Clone();
        }

        public override Box2 GetBoundingBox()
        {
            Box2 box2 = null;
            box2 = new Box2().SetFromPoints(new Vector2[] { XLine1Point, DimStartPoint });
            box2.Union(new Box2().SetFromPoints(new Vector2[] { DimStartPoint, DimLinePoint }));
            box2.Union(new Box2().SetFromPoints(new Vector2[] { DimLinePoint,XLine2Point }));
            // The text box is added only when it exists; DimText itself must not be null here.
            if(DimText.BoundingBox!=null)
                box2.Union(DimText.BoundingBox);
            return box2;
        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            return Intersect2d.IsPolygonWithLine(testPoly.Points, XLine1Point, DimStartPoint) ||
                Intersect2d.IsPolygonWithLine(testPoly.Points, DimStartPoint, DimLinePoint) ||
                Intersect2d.IsPolygonWithLine(testPoly.Points, DimLinePoint, XLine2Point);
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            // A cheap bounding-box rejection comes first; after that, all three segments and the
            // text location must lie inside the polygon.
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
                return false;
            return Polygon2d.ContainLine(testPoly.Points, XLine1Point, DimStartPoint) &&
                Polygon2d.ContainLine(testPoly.Points, DimStartPoint, DimLinePoint) &&
                Polygon2d.ContainLine(testPoly.Points, DimLinePoint, XLine2Point)
                && Polygon2d.ContainPoint(testPoly.Points, TextLocation);
        }

        public override void Translate(Vector2 vec)
        {
            // A zero vector is a no-op and leaves AlignedData untouched.
            if (vec == null || !(vec.x==0 && vec.y==0))
            {
                // The clone is transformed and then assigned, so the change passes through the
                // DimData setter instead of mutating the stored object in place.
                var d = AlignedData.Clone();
                d.Translate(vec);
                AlignedData = d;
            }
        }
        public override void Translate(double dx, double dy)
        {
            Translate(new Vector2(dx, dy));
        }

        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            var d = AlignedData.Clone();
            d.Mirror(axisStart, axisEnd);
            AlignedData = d;
        }

        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            if (rotateAngle != 0)
            {
                var d = AlignedData.Clone();
                d.Rotate(basePoint, rotateAngle);
                AlignedData = d;
            }
        }

        public override void Scale(Vector2 basePoint, double scaleFactor)
        {
            var matrix = Matrix3.GetScale(basePoint, scaleFactor);
            Scale(scaleFactor, matrix);
        }

        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            // A factor of 1 skips the work. Otherwise the text height is scaled by the same
            // factor, e.g. height 2.5 with factor 2 gives 5.
            if (scaleFactor != 1)
            {
                var d = AlignedData.Clone();
                d.Scale(scaleFactor, matrix3);
                DimText.Height *= scaleFactor;
                AlignedData = d;
            }
        }

        public override void Scale(Vector2 basePoint, Vector2 scaleVector)
        {
            if(scaleVector == null || !(scaleVector.x==1 && scaleVector.y==1))
            {
                var d = AlignedData.Clone();
                // Non-uniform scaling goes into the matrix with a factor of 1, and the text height
                // is left unchanged.
                d.Scale(1, Matrix3.GetScale(basePoint, scaleVector.x, scaleVector.y));
                AlignedData = d;
            }
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // The keys match the ones written by ToDictionary, so a round trip restores the three
            // points.
            AlignedData.XLine1Point = props.GetVector2("XLine1Point");
            AlignedData.XLine2Point = props.GetVector2("XLine2Point");
            AlignedData.DimLinePoint = props.GetVector2("DimLinePoint");
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("XLine1Point",XLine1Point);
            dict.Add("XLine2Point", XLine2Point);
            dict.Add("DimLinePoint", DimLinePoint);
            return dict;
        }

        public override Vector2 ResetDimTextLocation()
        {
            var location = (DimLinePoint + DimStartPoint) / 2;
            var TextLoc = location;
            // Computed placement applies only while the text has not been moved by hand; otherwise
            // the stored TextLocation is kept.
            if (!IsTextPositionChange)
            {
                switch (TextHorizontal)
                {
                    case Enums.DimHorizontal.Center:
                        switch (TextVertical)
                        {
                            case Enums.DimVertical.Center:
                                TextLoc = location;
                                break;
                            case Enums.DimVertical.Above:
                                // Above and Below shift by TextOffset * DimScale along the
                                // perpendicular in opposite directions, e.g. offset 1 and scale 2
                                // move the text 2 units. All three horizontal modes produce the
                                // same result.
                                TextLoc = location + TextOffsetDir * TextOffset * DimScale;
                                break;
                            case Enums.DimVertical.Below:
                                TextLoc = location - TextOffsetDir * TextOffset * DimScale;
                                break;
                        }
                        break;
                    case Enums.DimHorizontal.InFirstLine:
                        switch (TextVertical)
                        {
                            case Enums.DimVertical.Center:
                                TextLoc = location;
                                break;
                            case Enums.DimVertical.Above:
                                TextLoc = location + TextOffsetDir * TextOffset * DimScale;
                                break;
                            case Enums.DimVertical.Below:
                                TextLoc = location - TextOffsetDir * TextOffset * DimScale;
                                break;
                        }
                        break;
                    case Enums.DimHorizontal.InSecondLine:
                        switch (TextVertical)
                        {
                            case Enums.DimVertical.Center:
                                TextLoc = location;
                                break;
                            case Enums.DimVertical.Above:
                                TextLoc = location + TextOffsetDir * TextOffset * DimScale;
                                break;
                            case Enums.DimVertical.Below:
                                TextLoc = location - TextOffsetDir * TextOffset * DimScale;
                                break;
                        }
                        break;
                }
            }
            else
            {
                TextLoc = AlignedData.TextLocation;
            }
            // The result is written back so later reads and GetDimTextLocation see the same point.
            AlignedData.TextLocation = TextLoc;
            DimText.ResetLocation(TextLoc);
            return TextLoc;
        }

        protected override double GetMeasurement()
        {
            // Unrounded distance between the extension points, which matches Length before
            // Length's two-decimal rounding.
            return XLine1Point.DistanceTo(XLine2Point);
        }

        protected override Vector2 GetTextLocation()
        {
            var dLineDir = DLineDir;
            var eLineDir = ELineDir;
            var eLineLenth = ELineLenth;
            var textHeight = TextHeight*DimScale;
            var textOffSet = TextOffset* DimScale;
            var dirToOdegree = MathEx.RadianToDegree(dLineDir.Angle());
            var degree = (dirToOdegree > 90 && dirToOdegree <= 270);
            // Picks the extension direction or its reverse from the dimension line's angle and the
            // sign of the cross product, so the text ends up on the side that is consistent for
            // reading.
            var direct = degree ? (dLineDir.Cross(eLineDir) > 0 ? -eLineDir : eLineDir) : (dLineDir.Cross(eLineDir) <= 0 ? -eLineDir : eLineDir);
            // Averages the two shifted extension points, which is the midpoint of DimStartPoint
            // and DimLinePoint.
            var location = (XLine1Point + eLineDir * eLineLenth + XLine2Point + eLineDir * eLineLenth) / 2;
            // Shifts by half the scaled text height plus the scaled offset, so the text edge, not
            // its centre, sits at the offset distance.
            return location + direct * (textHeight / 2 + textOffSet);
        }

        protected override Vector2 GetDimTextLocation()
        {
            // While the default position is in use, the stored location is returned unchanged and
            // no offset is applied.
            if (UsingDefaultTextPosition)
                return TextLocation.Clone();
            var dLineDir = DLineDir;
            var eLineDir = ELineDir;
            var eLineLenth = ELineLenth;
            var textHeight = TextHeight * DimScale;
            var textOffSet = TextOffset * DimScale;
            var dirToOdegree = MathEx.RadianToDegree(dLineDir.Angle());
            var degree = (dirToOdegree > 90 && dirToOdegree <= 270);
            var direct = degree ? (dLineDir.Cross(eLineDir) > 0 ? -eLineDir : eLineDir) : (dLineDir.Cross(eLineDir) <= 0 ? -eLineDir : eLineDir);
            var location = TextLocation;
            return location + direct * (textHeight / 2 + textOffSet);
        }

        protected override double GetDimTextRoataion()
        {
            // A nonzero explicit rotation overrides the computed one.
            if (TextRotation != 0)
                return base.GetDimTextRoataion();
            var dirToOdegree = MathEx.RadianToDegree(DLineDir.Angle());
            var degree = (dirToOdegree > 90 && dirToOdegree <= 270);
            // Angles in (90,270] are turned by 180 so text never reads upside down, e.g. 200
            // becomes 20 while 45 stays 45.
            return degree ? dirToOdegree - 180 : dirToOdegree;
        }
    }
}
