/*
 * Models a rotated linear dimension from two extension-line origins and a point on the dimension
 * line, stored with the text location in a RotatedData object that serves as the element's
 * DimData. The dimension line's start point is derived and then cached between reads. It is found
 * by projecting DimLinePoint onto the line through XLine1Point that runs parallel to
 * XLine2Point→DimLinePoint. Length, Rotation and TextOffsetDir are all computed from that start
 * point and DimLinePoint, and ResetDimTextLocation uses them to place the text. Point writes go
 * through SetProps to SetProp, which raises notifications, clears the cache where needed,
 * repositions the text and refreshes the bounding box. Transforms clone the data, transform the
 * clone in place and assign it back.
 */
using AlbeDor.Core.Enums;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 旋转的数据管理
    /// </summary>
    public class RotatedData : DimData
    {
        /// <summary>
        /// 第一个标注初始点
        /// </summary>
        public Vector2 XLine1Point;
        /// <summary>
        /// 第二个标注初始点
        /// </summary>
        public Vector2 XLine2Point;
        /// <summary>
        /// 标注线上的点
        /// </summary>
        public Vector2 DimLinePoint;

        public RotatedData() : base()
        {
        }

        public RotatedData Clone()
        {
            // Carries over the three points and TextLocation, each cloned without a null check, so
            // all four must be set; any other DimData state starts from the new instance's
            // defaults.
            return new RotatedData()
            {
                XLine1Point = XLine1Point.Clone(),
                XLine2Point = XLine2Point.Clone(),
                DimLinePoint = DimLinePoint.Clone(),
                TextLocation = TextLocation.Clone()
            };
        }

        public void Translate(Vector2 vec)
        {
            // Mutates the points in place through Add, which is why DimRotated calls this on a
            // clone and never on its live data.
            XLine1Point.Add(vec);
            XLine2Point.Add(vec);
            DimLinePoint.Add(vec);
            TextLocation.Add(vec);
        }

        public void Scale(double scaleFactor, Matrix3 matrix3)
        {
            // scaleFactor is not read here; the matrix alone scales all four points.
            XLine1Point.ApplyMatrix3(matrix3);
            XLine2Point.ApplyMatrix3(matrix3);
            DimLinePoint.ApplyMatrix3(matrix3);
            TextLocation.ApplyMatrix3(matrix3);
        }

        public void Rotate(Vector2 basePoint, double rotateAngle)
        {
            // Builds a rotation by rotateAngle about basePoint and applies it to every point,
            // including the text location.
            var matrix = Matrix3.RotateInRadian(rotateAngle, basePoint);
            XLine1Point.ApplyMatrix3(matrix);
            XLine2Point.ApplyMatrix3(matrix);
            DimLinePoint.ApplyMatrix3(matrix);
            TextLocation.ApplyMatrix3(matrix);
        }

        public void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            // Reflects all four points across the line through axisStart and axisEnd.
            var matrix = Matrix3.GetMirror(axisStart, axisEnd);
            XLine1Point.ApplyMatrix3(matrix);
            XLine2Point.ApplyMatrix3(matrix);
            DimLinePoint.ApplyMatrix3(matrix);
            TextLocation.ApplyMatrix3(matrix);
        }
    }

    /// <summary>
    /// 平行标注实体
    /// </summary>
    public class DimRotated : LcDim
    {
        /// <summary>
        /// Ids switched on in SetProp and GetProp; a new point property needs a case in both
        /// methods.
        /// </summary>
        public const int PN_XLine1Point = 10301;
        public const int PN_XLine2Point = 10302;
        public const int PN_DimLinePoint = 103033;

        public RotatedData RotatedData
        {
            // The `as` cast yields null if DimData is not a RotatedData, and every point accessor
            // would then throw.
            get { return DimData as RotatedData; }
            set { DimData = value; }
        }

        public Vector2 XLine1Point
        {
            get { return RotatedData.XLine1Point; }
            // The setter goes through SetProps so that SetProp handles notifications, the cached
            // start point and the text.
            set { SetProps((PN_XLine1Point, value)); }
        }
        public Vector2 XLine2Point
        {
            get { return RotatedData.XLine2Point; }
            set { SetProps((PN_XLine2Point, value)); }
        }
        public Vector2 DimLinePoint
        {
            get { return RotatedData.DimLinePoint; }
            set { SetProps((PN_DimLinePoint, value)); }
        }

        /// <summary>
        /// Cached foot of the perpendicular; reset to null whenever XLine1Point, DimLinePoint or the
        /// whole data changes so it is recomputed on next read.
        /// </summary>
        private Vector2 dimStartPoint;
        /// <summary>
        /// 尺寸起始点
        /// </summary>
        public Vector2 DimStartPoint
        {
            get
            {
                if (dimStartPoint == null)
                {
                    // The offset has the direction of the extension line at XLine2Point. That
                    // direction is laid through XLine1Point, and DimLinePoint is projected onto
                    // the resulting line. For example, XLine1 (0,0), XLine2 (10,0) and DimLine
                    // (10,5) give offset (0,5), shifted point (0,5) and foot (0,5).
                    var offset = DimLinePoint - XLine2Point;
                    var shiftedPoint = XLine1Point + offset;
                    dimStartPoint = Line2d.FindFoot(XLine1Point, shiftedPoint, DimLinePoint);
                }
                return dimStartPoint;
            }
        }
        /// <summary>
        /// The distance is rounded to two decimals through a string round trip; the example above
        /// gives 10, and a distance of 10.456 would give 10.46.
        /// </summary>
        public double Length { get => double.Parse(DimStartPoint.DistanceTo(DimLinePoint).ToString("0.00")); }
        public double Rotation
        {
            get
            {
                // Direction from the start point to DimLinePoint in degrees; the example above
                // gives 0.
                return (DimLinePoint - DimStartPoint).Angle() * 180 / Math.PI;
            }
        }

        public Vector2 TextOffsetDir
        {
            get
            {
                // For Rotation in (90, 270] both the line direction and the quarter turn are
                // reversed, so the offset stays on the same side whichever way the points were
                // picked.
                var index = (Rotation > 90 && Rotation <= 270) ? -1 : 1;
                var centerPoint = (DimLinePoint + DimStartPoint) / 2;
                // Clones keep RotateAround from moving the cached start point object and
                // DimLinePoint.
                Line2d centerLine = new Line2d(DimStartPoint.Clone(), DimLinePoint.Clone());
                centerLine.RotateAround(centerPoint, index == 1 ? Math.PI * 0.5 : -Math.PI * 0.5);
                return (centerLine.End - centerPoint).Normalize();
            }
        }

        public DimRotated()
        {
            Type = BuiltinElementType.DimRotated;
            // The data object is created here so the accessors never meet a null DimData; the
            // three-point constructor fills it after chaining here.
            RotatedData = new RotatedData();
        }
        public DimRotated(Vector2 xLine1Point, Vector2 xLine2Point, Vector2 dimLinePoint) : this()
        {
            RotatedData.XLine1Point = xLine1Point;
            RotatedData.XLine2Point = xLine2Point;
            RotatedData.DimLinePoint = dimLinePoint;
        }
        protected override bool SetProp(int propId, object propVal)
        {
            if (propId == PN_DimData)
            {
                // The cache is cleared before base.SetProp runs, because the base may handle a
                // whole-data replacement and return early.
                dimStartPoint = null;
            }
            if (base.SetProp(propId, propVal) == true)
            {
                return true;
            }
            switch (propId)
            {
                case PN_XLine1Point:
                    OnPropertyChangedBefore(nameof(XLine1Point),
                        XLine1Point, propVal);
                    var oldXLine1Point = XLine1Point;
                    RotatedData.XLine1Point = propVal as Vector2;
                    // XLine1Point feeds DimStartPoint, so the cache is dropped before the text is
                    // repositioned from it.
                    dimStartPoint = null;
                    if (DimText != null)
                    {
                        ResetDimTextLocation();
                    }
                    OnPropertyChangedAfter(nameof(XLine1Point),
                        oldXLine1Point, XLine1Point);
                    break;
                case PN_XLine2Point:
                    OnPropertyChangedBefore(nameof(XLine2Point),
                        XLine2Point, propVal);
                    // DimStartPoint is read before the new XLine2Point is stored, and the new
                    // point is projected onto the current dimension line, so the line stays where
                    // it is and only DimLinePoint slides along it. For example, start (0,5),
                    // DimLinePoint (10,5) and new XLine2 (12,-3) give DimLinePoint (12,5). For a
                    // point off that line the new offset is still perpendicular to it, so the
                    // cache is kept.
                    var newDimLinePoint = Line2d.FindFoot(DimStartPoint, DimLinePoint, propVal as Vector2);
                    RotatedData.DimLinePoint = newDimLinePoint;
                    var oldXLine2Point = XLine2Point;
                    RotatedData.XLine2Point = propVal as Vector2;
                    if (DimText != null)
                    {
                        ResetDimTextLocation();
                    }
                    OnPropertyChangedAfter(nameof(XLine2Point),
                        oldXLine2Point, XLine2Point);
                    break;
                case PN_DimLinePoint:
                    OnPropertyChangedBefore(nameof(DimLinePoint),
                        DimLinePoint, propVal);
                    var oldDimLinePoint = DimLinePoint;
                    RotatedData.DimLinePoint = propVal as Vector2;
                    // DimLinePoint feeds both the offset and the projection, so the cache is
                    // dropped.
                    dimStartPoint = null;
                    if (DimText != null)
                    {
                        ResetDimTextLocation();
                    }
                    OnPropertyChangedAfter(nameof(DimLinePoint),
                        oldDimLinePoint, DimLinePoint);
                    break;
            }
            // The bounding box is refreshed after the switch for every id that reaches it.
            ResetBoundingBox();
            return true;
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
                    case PN_XLine1Point:
                        return XLine1Point;
                    case PN_XLine2Point:
                        return XLine2Point;
                    case PN_DimLinePoint:
                        return DimLinePoint;
                    default:
                        return result;
                }
            }
            return result;
        }


        public override LcElement Clone()
        {
            var instance = new DimRotated();
            // Here Initilize runs before Copy fills in the data.
            instance.Initilize(Document);
            instance.Copy(this);
            return instance;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var source = src as DimRotated;
            // Takes a clone of the source data, so later transforms on this copy leave the
            // source's points unchanged.
            RotatedData = source.RotatedData.Clone();
        }

        public override Box2 GetBoundingBox()
        {
            Box2 box = null;
            // The box is the union of the three segment boxes and the text's box, so DimText must
            // be non-null.
            box = new Box2().SetFromPoints(XLine1Point, DimStartPoint);
            box.Union(new Box2().SetFromPoints(DimStartPoint, DimLinePoint));
            box.Union(new Box2().SetFromPoints(DimLinePoint, XLine2Point));
            box.Union(DimText.BoundingBox);
            return box;
        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // Only the three segments are tested with IsPolygonWithLine, with no bounding-box
            // pre-check and no containment test.
            return Intersect2d.IsPolygonWithLine(testPoly.Points, XLine1Point, DimStartPoint) ||
                Intersect2d.IsPolygonWithLine(testPoly.Points, DimStartPoint, DimLinePoint) ||
                Intersect2d.IsPolygonWithLine(testPoly.Points, DimLinePoint, XLine2Point);
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            // All three segments and the text location must lie inside to count as included.
            return Polygon2d.ContainLine(testPoly.Points, XLine1Point, DimStartPoint) &&
                Polygon2d.ContainLine(testPoly.Points, DimStartPoint, DimLinePoint) &&
                Polygon2d.ContainLine(testPoly.Points, DimLinePoint, XLine2Point) &&
                Polygon2d.ContainPoint(testPoly.Points, TextLocation);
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
            // RotatedData.Translate mutates in place, so it runs on a clone, and the finished
            // result replaces the live data in one assignment through the property.
            var rotatedData = RotatedData.Clone();
            rotatedData.Translate(vec);
            RotatedData = rotatedData;
        }

        public override void Translate(double dx, double dy)
        {
            Translate(new Vector2(dx, dy));
        }

        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            var rotatedData = RotatedData.Clone();
            rotatedData.Mirror(axisStart, axisEnd);
            RotatedData = rotatedData;
        }

        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            // A zero angle is skipped and no data is replaced.
            if (rotateAngle != 0)
            {
                var rotatedData = RotatedData.Clone();
                rotatedData.Rotate(basePoint, rotateAngle);
                RotatedData = rotatedData;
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
            if (scaleFactor != 1)
            {
                var rotatedData = RotatedData.Clone();
                rotatedData.Scale(scaleFactor, matrix3);
                // DimText must be non-null here; text height scales with the same factor, which
                // the matrix applies to the points.
                DimText.Height *= scaleFactor;
                RotatedData = rotatedData;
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
            var rotatedData = RotatedData.Clone();
            // Passes 1 as the factor, so the text height is left unchanged on this path; the
            // matrix carries the separate x and y factors.
            rotatedData.Scale(1, Matrix3.GetScale(basePoint, scaleVector.X, scaleVector.Y));
            RotatedData = rotatedData;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            // These keys must match the ones written in ToDictionary.
            RotatedData.XLine1Point = props.GetVector2("XLine1Point");
            RotatedData.XLine2Point = props.GetVector2("XLine2Point");
            RotatedData.DimLinePoint = props.GetVector2("DimLinePoint");
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            // Dictionary.Add throws on an existing key, so these names must not clash with keys
            // that base.ToDictionary already wrote.
            dict.Add("XLine1Point", XLine1Point);
            dict.Add("XLine2Point", XLine2Point);
            dict.Add("DimLinePoint", DimLinePoint);
            return dict;
        }

        public override Vector2 ResetDimTextLocation()
        {
            Vector2 result;
            // Placement starts at the midpoint of the dimension line; for example, start (0,5) and
            // DimLinePoint (10,5) give (5,5).
            var centerPoint = (DimLinePoint + DimStartPoint) / 2;
            result = centerPoint;
            // The position is computed only while IsTextPositionChange is false; otherwise the
            // stored TextLocation is kept as it is.
            if (!IsTextPositionChange)
            {
                // All three horizontal modes compute identical positions, so only TextVertical
                // changes the result; an enum value that matches no case leaves the midpoint.
                switch (TextHorizontal)
                {
                    case DimHorizontal.Center:
                        switch (TextVertical)
                        {
                            case DimVertical.Center:
                                result = centerPoint;
                                break;
                            case DimVertical.Above:
                                // Above moves along TextOffsetDir by TextOffset × DimScale, and
                                // Below moves the opposite way; for example, TextOffset 2 and
                                // DimScale 1 move (5,5) two units.
                                result = centerPoint + TextOffsetDir * TextOffset * DimScale;
                                break;
                            case DimVertical.Below:
                                result = centerPoint - TextOffsetDir * TextOffset * DimScale;
                                break;
                        }
                        break;
                    case DimHorizontal.InFirstLine:
                        switch (TextVertical)
                        {
                            case DimVertical.Center:
                                result = centerPoint;
                                break;
                            case DimVertical.Above:
                                result = centerPoint + TextOffsetDir * TextOffset * DimScale;
                                break;
                            case DimVertical.Below:
                                result = centerPoint - TextOffsetDir * TextOffset * DimScale;
                                break;
                        }
                        break;
                    case DimHorizontal.InSecondLine:
                        switch (TextVertical)
                        {
                            case DimVertical.Center:
                                result = centerPoint;
                                break;
                            case DimVertical.Above:
                                result = centerPoint + TextOffsetDir * TextOffset * DimScale;
                                break;
                            case DimVertical.Below:
                                result = centerPoint - TextOffsetDir * TextOffset * DimScale;
                                break;
                        }
                        break;
                }
            }
            else
            {
                result = TextLocation;
            }
            // The result is written back into the data and the text object is moved, so DimText
            // must be non-null; SetProp checks this before calling.
            RotatedData.TextLocation = result;
            DimText.ResetLocation(result);
            return result;
        }
    }
}
