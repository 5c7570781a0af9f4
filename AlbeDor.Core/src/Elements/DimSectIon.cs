/*
 * Models a section-cut mark for a 2D drawing: a cut line between two points, a tick at each end
 * pointing toward the viewed side, and an index label at each end. SectIonData holds the geometry
 * (endpoints, view direction, label anchors) and transforms it. DimSectIon wraps that data as a
 * document element and routes every edit through SetProps into SetProp, which keeps the two LcText
 * labels in step with the stored anchors and raises before and after change notifications.
 * Geometric edits clone the data, transform the clone, then assign it back as one property change.
 * GetShapes, GetCurves and the hit tests all rebuild the same tick-and-line geometry from these
 * points.
 */
using AlbeDor.Core.Elements.Dim;
using AlbeDor.Core.Enums;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// Plain geometry holder for one section mark. It has no change notification, so DimSectIon
    /// edits a clone and then assigns it back through its own property setter.
    /// </summary>
    public class SectIonData
    {
        public Vector2 SectStart;//剖切线起点
        public Vector2 SectEnd;//剖切线终点
        public Vector2 SectDir;//剖切图指向，以剖切线为坐标系
        /// <summary>
        /// Anchor points of the start and end labels, in the same drawing coordinates as the
        /// endpoints.
        /// </summary>
        public Vector2 SectStartTextLocation;
        public Vector2 SectEndTextLocation;
        /// <summary>
        /// Computed on each read, so it always stays midway between the current endpoints.
        /// </summary>
        public Vector2 SectMid => (SectStart + SectEnd) / 2;

        public SectIonData() { }
        /// <summary>
        /// Copies each vector rather than the references, because Translate, Scale, Rotate and
        /// Mirror change the vectors in place through Add, ApplyMatrix3 and Mirror; a shallow copy
        /// would let edits to the clone change the original.
        /// </summary>
        public SectIonData Clone()
        {
            return new SectIonData
            {
                SectStart = SectStart.Clone(),
                SectEnd = SectEnd.Clone(),
                SectDir = SectDir.Clone(),
                SectStartTextLocation = SectStartTextLocation.Clone(),
                SectEndTextLocation = SectEndTextLocation.Clone(),
            };
        }

        /// <summary>
        /// Moves the points only. SectDir is a direction, so a translation leaves it unchanged.
        /// </summary>
        public void Translate(Vector2 vec)
        {
            SectStart.Add(vec);
            SectEnd.Add(vec);
            SectStartTextLocation.Add(vec);
            SectEndTextLocation.Add(vec);
        }

        /// <summary>
        /// Transforms the endpoints by the matrix and then places each label anchor again 1000
        /// units along SectDir from its endpoint, instead of transforming the anchors. scaleFactor
        /// is not read here and SectDir is not changed.
        /// </summary>
        public void Scale(double scaleFactor, Matrix3 matrix3)
        {
            SectStart.ApplyMatrix3(matrix3);
            SectEnd.ApplyMatrix3(matrix3);
            // Example: if SectStart becomes (200,0) and SectDir is (0,1), the start label anchor
            // becomes (200,1000).
            SectStartTextLocation = SectStart + SectDir * (1000 * 1);
            SectEndTextLocation = SectEnd + SectDir * (1000 * 1);
        }

        /// <summary>
        /// Rotates all four points about basePoint with a single rotation matrix built from the
        /// angle in radians.
        /// </summary>
        public void Rotate(Vector2 basePoint, double rotateAngle)
        {
            var matrix = Matrix3.RotateInRadian(rotateAngle, basePoint);
            SectStart.ApplyMatrix3(matrix);
            SectEnd.ApplyMatrix3(matrix);
            SectStartTextLocation.ApplyMatrix3(matrix);
            SectEndTextLocation.ApplyMatrix3(matrix);
            // SectDir is a direction, not a position, so it turns about the origin instead of
            // about basePoint.
            SectDir.RotateAround(Vector2.Zero, rotateAngle);
        }

        /// <summary>
        /// Mirrors the four points across the line through axisStart along the normalized axis
        /// direction.
        /// </summary>
        public void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            var dir = (axisEnd - axisStart).Normalize();
            SectStart.Mirror(axisStart, dir);
            SectEnd.Mirror(axisStart, dir);
            SectStartTextLocation.Mirror(axisStart, dir);
            SectEndTextLocation.Mirror(axisStart, dir);
            // Rebuilds SectDir from the mirrored start label minus the mirrored start point.
            // Example: start (0,0) with its label at (0,1000) gives SectDir (0,1).
            SectDir = (SectStartTextLocation - SectStart).Normalize();
        }
    }

    /// <summary>
    /// 剖视图号
    /// </summary>
    public class DimSectIon : LcElement, IDimDraw, IDimSect
    {
        /// <summary>
        /// Backing store for the geometry. It is created in the default constructor, and the
        /// property getters below read it without a null check.
        /// </summary>
        private SectIonData sectIonData;
        /// <summary>
        /// Property IDs passed to SetProps; SetProp and GetProp switch on them to apply and read
        /// each value.
        /// </summary>
        public const int PN_SectIonData = 10101;

        public const int PN_SectStart = 10102;
        public const int PN_SectEnd = 10103;
        public const int PN_SectMid = 10104;
        public const int PN_SectStartTextLocation = 10105;
        public const int PN_SectEndTextLocation = 10106;
        public const int PN_IndexNumber = 10107;
        public const int PN_TextHeight = 10108;
        /// <summary>
        /// Defaults for a new mark: index "1" and height 5. SetProp and FromDictionary multiply the
        /// height by 100 for the labels, so 5 gives labels 500 units tall.
        /// </summary>
        private string indexNumber = "1";
        private double textHeight = 5;

        /// <summary>
        /// Assigning a whole new SectIonData goes through SetProp, which moves both labels to the
        /// new anchors and resets the bounding box in one change.
        /// </summary>
        public SectIonData SectIonData
        {
            set { SetProps((PN_SectIonData, value)); }
            get { return sectIonData; }
        }

        public Vector2 SectStart
        {
            set { SetProps((PN_SectStart, value)); }
            get { return SectIonData.SectStart; }
        }

        public Vector2 SectEnd
        {
            set { SetProps((PN_SectEnd, value)); }
            get { return SectIonData.SectEnd; }
        }

        public Vector2 SectMid
        {
            set { SetProps((PN_SectMid, value)); }
            get { return SectIonData.SectMid; }
        }
        /// <summary>
        /// Unlike the other geometry properties, this setter writes straight into the data without
        /// SetProps, so it raises no change event and does not reset the bounding box.
        /// </summary>
        public Vector2 SectDir
        {
            set { SectIonData.SectDir = value; }
            get { return SectIonData.SectDir; }
        }

        public LcText SectStartText { get; set; }
        public Vector2 SectStartTextLocation
        {
            set { SetProps((PN_SectStartTextLocation, value)); }
            get { return SectIonData.SectStartTextLocation; }
        }

        public LcText SectEndText { get; set; }
        public Vector2 SectEndTextLocation
        {
            set { SetProps((PN_SectEndTextLocation, value)); }
            get { return SectIonData.SectEndTextLocation; }
        }

        public string IndexNumber
        {
            set { SetProps((PN_IndexNumber, value)); }
            get { return indexNumber; }
        }
        public double TextHeight
        {
            set { SetProps((PN_TextHeight, value)); }
            get { return textHeight; }
        }
        public string TextStyleName { get; set; }
        /// <summary>
        /// SectLenth is a second name for SectDepth and shares its storage.
        /// </summary>
        public double SectDepth { get; set; } = 500;
        public double SectLenth { get => SectDepth; set => SectDepth = value; }

        public ListEx<long> ViewDefs = new ListEx<long>();
        public const int PN_LeftDim = 10111;
        /// <summary>
        /// Defaults to true. FromDictionary also falls back to true when the saved data has no
        /// LeftDim entry.
        /// </summary>
        private bool leftDim = true;
        public bool LeftDim
        {
            set { SetProps((PN_LeftDim, value)); }
            get { return leftDim; }
        }
        public const int PN_RightDim = 10112;
        private bool rightDim = false;
        public bool RightDim
        {
            set { SetProps((PN_RightDim, value)); }
            get { return rightDim; }
        }

        /// <summary>
        /// Sets the element type and an empty SectIonData. The labels stay null until a caller,
        /// Copy or FromDictionary assigns them.
        /// </summary>
        public DimSectIon():base()
        {
            Type = BuiltinElementType.DimSectIon;
            sectIonData = new SectIonData();
        }

        /// <summary>
        /// Writes the fields directly instead of going through SetProps, so no change events fire
        /// during construction. The label anchors are taken from the given text objects, and the
        /// label strings are not set to indexNumber here.
        /// </summary>
        public DimSectIon(Vector2 sectStart,
            Vector2 sectEnd,
            Vector2 sectDir,
            LcText startText,
            LcText endText,
            string indexNumber) : this()
        {
            SectIonData.SectStart = sectStart;
            SectIonData.SectEnd = sectEnd;
            SectIonData.SectDir = sectDir;
            SectIonData.SectStartTextLocation = startText.Location;
            SectIonData.SectEndTextLocation = endText.Location;
            SectStartText = startText;
            SectEndText = endText;
            this.indexNumber = indexNumber;
        }

        /// <summary>
        /// Builds an empty element and copies this one into it, so the clone gets its own
        /// deep-copied geometry and labels.
        /// </summary>
        public override LcElement Clone()
        {
            var ret = new DimSectIon();
            ret.Copy(this);
            return ret;
        }

        /// <summary>
        /// Expects src to be a DimSectIon whose two labels are both set, since they are cloned
        /// without a null check. The geometry is deep-copied, so later edits to either element do
        /// not affect the other.
        /// </summary>
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var src2 = src as DimSectIon;
            sectIonData = src2.SectIonData.Clone();
            indexNumber = src2.IndexNumber;
            textHeight = src2.TextHeight;
            SectDepth = src2.SectDepth;
            SectStartText = src2.SectStartText.Clone() as LcText;
            SectEndText = src2.SectEndText.Clone() as LcText;
            // These two go through their property setters, so they raise change events on the
            // copy, while the fields above are assigned directly.
            LeftDim = src2.LeftDim;
            RightDim = src2.RightDim;
        }

        public override void OnRemoveAfter(ILcCollection parent)
        {
            base.OnRemoveAfter(parent);
            // Each label holds one use of its text style, so removing the element releases two
            // uses. If both labels share a style, it is released twice. A style missing from the
            // document is skipped.
            if (Document.TextStyles.GetTextStyleByName(SectStartText.TextStyleName) is { } startStyle) startStyle.UsedNum--;
            if (Document.TextStyles.GetTextStyleByName(SectEndText.TextStyleName) is { } endStyle) endStyle.UsedNum--;
        }

        /// <summary>
        /// Builds the drawable parts: two polylines, each made of a tick plus a stretch of the cut
        /// line, followed by the two label objects themselves.
        /// </summary>
        public List<LcElement> GetShapes()
        {
            var ret = new List<LcElement>();
            var p1 = new Polyline2d();
            var p2 = new Polyline2d();
            var dir = (SectEnd - SectStart).Normalize();
            // Each tick runs 600 units along SectDir from its endpoint, marking the side being
            // viewed.
            p1.Curve2ds.Add(new Line2d(SectStart + SectDir * 600, SectStart));
            p2.Curve2ds.Add(new Line2d(SectEnd + SectDir * 600, SectEnd));

            // Example: start (0,0) and end (3000,0) are 3000 apart, more than 2000, so each end
            // gets a 1000-unit stub: (0,0)-(1000,0) and (3000,0)-(2000,0). At 2000 or less, both
            // polylines meet at the midpoint.
            if (SectStart.DistanceTo(SectEnd) <= 2000)
            {
                p1.Curve2ds.Add(new Line2d(SectStart, SectMid));
                p2.Curve2ds.Add(new Line2d(SectEnd, SectMid));
            }
            else
            {
                p1.Curve2ds.Add(new Line2d(SectStart, SectStart + dir * 1000));
                p2.Curve2ds.Add(new Line2d(SectEnd, SectEnd - dir * 1000));
            }
            var polyLine1 = new LcPolyLine();
            polyLine1.PolyLine = p1;
            // One width pair for each of the two segments in the polyline: the tick and the line
            // stretch.
            polyLine1.LineWidths = new LcListLineWidths { (50, 50), (50, 50) };
            ret.Add(polyLine1);

            var polyLine2 = new LcPolyLine();
            polyLine2.PolyLine = p2;
            polyLine2.LineWidths = new LcListLineWidths { (50, 50), (50, 50) };
            ret.Add(polyLine2);

            ret.Add(SectStartText);
            ret.Add(SectEndText);

            return ret;
        }

        /// <summary>
        /// Gives the same tick and line geometry as GetShapes, but as bare curves and without the
        /// labels.
        /// </summary>
        public override Curve2d[] GetCurves()
        {
            var ret = new List<Curve2d>()
            {
                new Line2d(SectStart, SectStart + SectDir * 600),
                new Line2d(SectEnd + SectDir * 600, SectEnd),
            };
            // For short sections this adds the whole start-to-end segment as one line, where
            // GetShapes splits it at the midpoint.
            if (SectStart.DistanceTo(SectEnd) <= 2000)
            {
                ret.Add(new Line2d(SectStart, SectEnd));
            }
            else
            {
                var dir = (SectEnd - SectStart).Normalize();
                ret.Add(new Line2d(SectStart, SectStart + dir * 1000));
                ret.Add(new Line2d(SectEnd, SectEnd - dir * 1000));
            }
            return ret.ToArray();
        }

        /// <summary>
        /// The base class is asked first, and only a null result falls through to this element's
        /// own IDs. Unknown IDs return null.
        /// </summary>
        protected override object GetProp(int propId)
        {
            var val = base.GetProp(propId);
            if (val != null)
            {
                return val;
            }
            switch (propId)
            {
                case PN_SectIonData:
                    return SectIonData;
                case PN_SectStart:
                    return SectStart;
                case PN_SectEnd:
                    return SectEnd;
                case PN_SectMid:
                    return SectMid;
                case PN_SectStartTextLocation:
                    return SectStartTextLocation;
                case PN_SectEndTextLocation:
                    return SectEndTextLocation;
                case PN_IndexNumber:
                    return IndexNumber;
                case PN_TextHeight:
                    return TextHeight;
                case PN_RightDim:
                    return RightDim;
                case PN_LeftDim:
                    return LeftDim;
                default:
                    return null;
            }
        }

        /// <summary>
        /// If the base class handled the ID, only the layer case needs extra work here. Otherwise
        /// each case raises a before-change event, stores the value, updates any label affected,
        /// raises the after-change event with the old value, and resets the bounding box. Returns
        /// false for IDs that neither level knows.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (!base.SetProp(propId, propVal))
            {
                switch (propId)
                {
                    // Swaps in the whole geometry object. The labels are moved only when both
                    // exist.
                    case PN_SectIonData:
                        {
                            OnPropertyChangedBefore(nameof(SectIonData), SectIonData, propVal);
                            var curOld = SectIonData;
                            sectIonData = propVal as SectIonData;
                            if (SectStartText != null && SectEndText != null)
                            {
                                SectStartText.ResetLocation(SectStartTextLocation);
                                SectEndText.ResetLocation(SectEndTextLocation);
                            }
                            OnPropertyChangedAfter("SectIndexData", curOld, SectIonData);
                            ResetBoundingBox();
                            return true;
                        }
                    case PN_SectStart:
                        {
                            OnPropertyChangedBefore(nameof(SectStart), SectStart, propVal);
                            var curOld = SectStart;
                            SectIonData.SectStart = (Vector2)propVal;
                            // The start label moves by the same offset as the start point.
                            // Example: moving the start from (0,0) to (100,0) moves a label at
                            // (0,500) to (100,500).
                            SectIonData.SectStartTextLocation = SectStartTextLocation + SectStart - curOld;
                            if (SectStartText != null)
                            {
                                SectStartText.ResetLocation(SectStartTextLocation);
                            }
                            OnPropertyChangedAfter(nameof(SectStart), curOld, SectStart);
                            ResetBoundingBox();
                            return true;
                        }
                    case PN_SectEnd:
                        {
                            OnPropertyChangedBefore(nameof(SectEnd), SectEnd, propVal);
                            var curOld = SectEnd;
                            SectIonData.SectEnd = (Vector2)propVal;
                            SectIonData.SectEndTextLocation = SectEndTextLocation + SectEnd - curOld;
                            if (SectEndText != null)
                            {
                                SectEndText.ResetLocation(SectEndTextLocation);
                            }
                            OnPropertyChangedAfter(nameof(SectEnd), curOld, SectEnd);
                            ResetBoundingBox();
                            return true;
                        }
                    // Moving the midpoint shifts all four points by the same difference, so the
                    // mark keeps its shape and length.
                    case PN_SectMid:
                        {
                            OnPropertyChangedBefore(nameof(SectMid), SectMid, propVal);
                            var curOld = SectMid;
                            var diff = ((Vector2)propVal) - curOld;
                            SectIonData.SectStart += diff;
                            SectIonData.SectEnd += diff;
                            SectIonData.SectStartTextLocation += diff;
                            SectIonData.SectEndTextLocation += diff;
                            if (SectStartText != null && SectEndText != null)
                            {
                                SectStartText.ResetLocation(SectStartTextLocation);
                                SectEndText.ResetLocation(SectEndTextLocation);
                            }
                            OnPropertyChangedAfter(nameof(SectMid), curOld, SectMid);
                            ResetBoundingBox();
                            return true;
                        }
                    case PN_SectStartTextLocation:
                        {
                            OnPropertyChangedBefore(nameof(SectStartTextLocation), SectStartTextLocation, propVal);
                            var curOld = SectStartTextLocation;
                            SectIonData.SectStartTextLocation = (Vector2)propVal;
                            if (SectStartText != null)
                            {
                                SectStartText.ResetLocation(SectStartTextLocation);
                            }
                            // Compares the sign of the cross product of the line direction with
                            // the label offset before and after the move, to tell whether the
                            // label crossed to the other side of the cut line.
                            var op = curOld - SectStart;
                            var np = SectStartTextLocation - SectStart;
                            var dir = SectEnd - SectStart;
                            // Example: start (0,0), end (1000,0). A label moving from (0,500) to
                            // (0,-500) gives crosses of 500000 and -500000, so the product is
                            // negative and the mark flips. A label set exactly on the line gives
                            // zero, so nothing flips.
                            if (dir.Cross(op) * dir.Cross(np) < 0)
                            {
                                SectDir = -SectDir;
                                // On a flip, SectDir is reversed and the other label is mirrored
                                // across the cut line, so both labels stay on the viewing side.
                                SectIonData.SectEndTextLocation = SectEndTextLocation.Clone().Mirror(SectStart, dir.Normalize());
                                if (SectEndText != null)
                                {
                                    SectEndText.ResetLocation(SectEndTextLocation);
                                }
                            }
                            OnPropertyChangedAfter(nameof(SectStartTextLocation), curOld, SectStartTextLocation);
                            ResetBoundingBox();
                            return true;
                        }
                    case PN_SectEndTextLocation:
                        {
                            OnPropertyChangedBefore(nameof(SectEndTextLocation), SectEndTextLocation, propVal);
                            var curOld = SectEndTextLocation;
                            SectIonData.SectEndTextLocation = (Vector2)propVal;
                            if (SectEndText != null)
                            {
                                SectEndText.ResetLocation(SectEndTextLocation);
                            }
                            var op = curOld - SectEnd;
                            var np = SectEndTextLocation - SectEnd;
                            var dir = SectEnd - SectStart;
                            if (dir.Cross(op) * dir.Cross(np) < 0)
                            {
                                SectDir = -SectDir;
                                SectIonData.SectStartTextLocation = SectStartTextLocation.Clone().Mirror(SectStart, dir.Normalize());
                                if (SectStartText != null)
                                {
                                    SectStartText.ResetLocation(SectStartTextLocation);
                                }
                            }
                            OnPropertyChangedAfter(nameof(SectEndTextLocation), curOld, SectEndTextLocation);
                            ResetBoundingBox();
                            return true;
                        }
                    // The value is stored as its ToString text and copied into both labels when
                    // they both exist.
                    case PN_IndexNumber:
                        {
                            OnPropertyChangedBefore("IndexNumber", IndexNumber, propVal);
                            var curOld = IndexNumber;
                            this.indexNumber = propVal.ToString();
                            if (SectStartText != null && SectEndText != null)
                            {
                                SectStartText.TextString = indexNumber;
                                SectEndText.TextString = indexNumber;
                            }
                            OnPropertyChangedAfter("IndexNumber", curOld, IndexNumber);
                            ResetBoundingBox();
                            return true;
                        }
                    case PN_TextHeight:
                        {
                            OnPropertyChangedBefore("TextHeight", TextHeight, propVal);
                            var curOld = TextHeight;
                            // Both labels are updated here without a null check, so they must
                            // already be set. Their height is 100 times the stored value.
                            this.textHeight = (double)propVal;
                            SectStartText.Height = textHeight * 100;
                            SectEndText.Height = textHeight * 100;
                            OnPropertyChangedAfter("TextHeight", curOld, TextHeight);
                            ResetBoundingBox();
                            return true;
                        }
                    case PN_LeftDim:
                        {
                            OnPropertyChangedBefore("LeftDim", LeftDim, propVal);
                            var curOld = LeftDim;
                            this.leftDim = (bool)propVal;
                            OnPropertyChangedAfter("LeftDim", curOld, LeftDim);
                            ResetBoundingBox();
                            return true;
                        }
                    case PN_RightDim:
                        {
                            OnPropertyChangedBefore("RightDim", RightDim, propVal);
                            var curOld = RightDim;
                            this.rightDim = (bool)propVal;
                            OnPropertyChangedAfter("RightDim", curOld, RightDim);
                            ResetBoundingBox();
                            return true;
                        }
                    default:
                        break;
                }
            }
            else
            {
                // The base class has already stored the new layer, and the labels are moved onto
                // it so they share the element's layer.
                if (propId == PN_Layer)
                {
                    if (SectStartText != null && SectEndText != null)
                    {
                        SectStartText.Layer = Layer;
                        SectEndText.Layer = Layer;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The box covers the two endpoints and the two label anchors.
        /// </summary>
        public override Box2 GetBoundingBox()
        {
            var ret = new Box2();
            return ret.SetFromPoints(
                new Vector2[] { 
                    SectStart, 
                    SectEnd, 
                    SectStartTextLocation, 
                    SectEndTextLocation 
                });
        }

        /// <summary>
        /// A quick rejection on the two bounding boxes comes first. After that, the polygon is
        /// tested against each tick and line segment, using the same 2000-unit split as GetCurves.
        /// </summary>
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            var bbox = BoundingBox;
            if (!bbox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }

            // The start tick, 600 units along SectDir.
            if (Intersect2d.IsPolygonWithLine(testPoly.Points, SectStart, SectStart + SectDir * 600))
            {
                return true;
            }
            if (Intersect2d.IsPolygonWithLine(testPoly.Points, SectEnd, SectEnd + SectDir * 600))
            {
                return true;
            }

            // For short sections the whole cut line is tested. For long ones each 1000-unit end
            // stub is tested in turn.
            if (SectStart.DistanceTo(SectEnd) <= 2000)
            {
                if (Intersect2d.IsPolygonWithLine(testPoly.Points, SectStart, SectEnd))
                {
                    return true;
                }
            }
            else
            {
                var dir = (SectEnd - SectStart).Normalize();
                if (Intersect2d.IsPolygonWithLine(testPoly.Points, SectStart, SectStart + dir * 1000))
                {
                    return true;
                }
                if (Intersect2d.IsPolygonWithLine(testPoly.Points, SectEnd, SectEnd - dir * 1000))
                {
                    return true;
                }
                var sp = testPoly.BoundingBox.RightTop - testPoly.BoundingBox.LeftBottom;
                if (sp.X != sp.Y)
                {
                    if (!bbox.ContainsBox(testPoly.BoundingBox))
                    {
                        if (Intersect2d.IsPolygonWithLine(testPoly.Points, SectStart, SectEnd))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true only when all four corners of the element's bounding box lie inside the
        /// test polygon.
        /// </summary>
        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            var bbox = BoundingBox;
            if (!bbox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }

            var points = new Vector2[] { bbox.LeftTop, bbox.LeftBottom, bbox.RightBottom, bbox.RightTop };
            return Polygon2d.ContainPolygon(testPoly.Points, points);
        }

        /// <summary>
        /// Skips a zero move, so no change event is raised. Otherwise the moved clone is assigned
        /// back through SectIonData, which moves the labels as well.
        /// </summary>
        public override void Translate(Vector2 vec)
        {
            if (vec is null || vec.X != 0 || vec.Y != 0)
            {
                var curIonData = SectIonData.Clone();
                curIonData.Translate(vec);
                SectIonData = curIonData;
            }
        }

        public override void Translate(double dx, double dy)
        {
            Translate(new Vector2(dx, dy));
        }

        /// <summary>
        /// Builds a uniform scale matrix about basePoint and hands it on to the matrix overload.
        /// </summary>
        public override void Scale(Vector2 basePoint, double scaleFactor)
        {
            var matrix3 = Matrix3.GetScale(basePoint, scaleFactor);
            Scale(scaleFactor, matrix3);
        }

        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            // A factor of exactly 1 is skipped, so no change event is raised.
            if (scaleFactor != 1)
            {
                var curIonData = SectIonData.Clone();
                curIonData.Scale(scaleFactor, matrix3);
                SectIonData = curIonData;
            }
        }

        /// <summary>
        /// Non-uniform scale: the matrix carries separate X and Y factors, and 1 is passed as the
        /// uniform factor.
        /// </summary>
        public override void Scale(Vector2 basePoint, Vector2 scaleVector)
        {
            if (scaleVector is null || scaleVector.X != 1 || scaleVector.Y != 1)
            {
                var curIonData = SectIonData.Clone();
                curIonData.Scale(1, Matrix3.GetScale(basePoint, scaleVector.X, scaleVector.Y));//非等比缩放
                SectIonData = curIonData;
            }
        }

        /// <summary>
        /// Always applied, even for a degenerate axis. The mirrored clone replaces the geometry in
        /// one property change.
        /// </summary>
        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            var curSect = SectIonData.Clone();
            curSect.Mirror(axisStart, axisEnd);
            SectIonData = curSect;
        }

        /// <summary>
        /// A zero angle is skipped. The angle is passed through in radians.
        /// </summary>
        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            if (rotateAngle != 0)
            {
                var curSect = SectIonData.Clone();
                curSect.Rotate(basePoint, rotateAngle);
                SectIonData = curSect;
            }
        }

        /// <summary>
        /// Writes every value under a key that FromDictionary reads back, including SectDir. The
        /// label objects themselves are not saved.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("SectStart", SectStart);
            dict.Add("SectEnd", SectEnd);
            dict.Add("SectStartTextLocation", SectStartTextLocation);
            dict.Add("SectEndTextLocation", SectEndTextLocation);
            dict.Add("SectDir", SectDir);
            dict.Add("IndexNumber", IndexNumber);
            dict.Add("TextHeight", TextHeight);
            dict.Add("SectDepth", SectDepth);
            dict.Add("LeftDim", LeftDim);
            dict.Add("RightDim", RightDim);
            return dict;
        }

        /// <summary>
        /// Reads the scalar values into fields, then creates both labels from scratch using the
        /// saved index and height and the document's active text style. It reads the points last.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            indexNumber = props.GetString("IndexNumber");
            textHeight = props.GetDouble("TextHeight");
            SectDepth = props.GetDouble("SectDepth");
            LeftDim = props.GetBool("LeftDim");
            // GetBool is read before the key check, so a missing LeftDim key ends as true.
            if (!props.ContainsKey("LeftDim"))
            {
                LeftDim = true;
            }
            RightDim = props.GetBool("RightDim");

            // The labels are centred on their anchors and put on the element's layer, which the
            // base FromDictionary has already set.
            SectStartText = Document.CreateObject<LcText>();
            SectStartText.TextString = IndexNumber;
            SectStartText.Height = TextHeight * 100;
            SectStartText.TextStyleName = Document.ActiveTextStyle.StyleName;
            SectStartText.AlignmentMode = Alignment.MiddleCenter;
            SectStartText.Layer = Layer;

            SectEndText = Document.CreateObject<LcText>();
            SectEndText.TextString = IndexNumber;
            SectEndText.Height = TextHeight * 100;
            SectEndText.TextStyleName = Document.ActiveTextStyle.StyleName;
            SectEndText.AlignmentMode = Alignment.MiddleCenter;
            SectEndText.Layer = Layer;

            // The points are written into the data directly, without notifications. The labels are
            // then positioned at the loaded anchors in the last step.
            SectIonData.SectStartTextLocation = props.GetVector2("SectStartTextLocation");
            SectIonData.SectEndTextLocation = props.GetVector2("SectEndTextLocation");

            SectIonData.SectStart = props.GetVector2("SectStart");
            SectIonData.SectEnd = props.GetVector2("SectEnd");
            SectIonData.SectDir = props.GetVector2("SectDir");

            SectStartText.ResetLocation(SectStartTextLocation);
            SectEndText.ResetLocation(SectEndTextLocation);
        }
    }
}
