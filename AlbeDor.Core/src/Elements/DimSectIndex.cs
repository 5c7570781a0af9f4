/*
 * Models a section index mark. It has a leader from an index point to a turn point, a horizontal
 * leg on to a text point, a row of circles each holding a number above and a symbol below, and a
 * thick section stroke beside the index point. SectIndexData holds the points and circle diameter
 * and applies raw transforms to them. The element's transform overrides clone that data, transform
 * the clone and assign it back through the SectIndexData property, so SetProp can raise
 * before/after events with the old and new objects and re-place the two texts. Most setters route
 * through SetProps into SetProp, which also turns SectDir when the leader's end points move.
 * Shapes, curves, bounds and hit tests are computed on demand from these fields.
 */
using AlbeDor.MathLib;
using AlbeDor.Core.Elements.Dim;
using System.Collections.Generic;
using System;
using System.Linq;
using AlbeDor.Core.Enums;

namespace AlbeDor.Core.Elements
{

    /// <summary>
    /// Geometry of one section index: leader start, turn point, leg end, section direction and
    /// circle diameter. Its methods change the points in place, so the element only calls them on a
    /// clone.
    /// </summary>
    public class SectIndexData 
    {
        public Vector2 IndexPoint;
        public Vector2 TurnPoint;
        public Vector2 TextIndexPoint;
        /// <summary>
        /// Direction of the section stroke. It is a direction, so Translate leaves it alone, Rotate
        /// and Mirror turn it about the origin, and Scale does not touch it.
        /// </summary>
        public Vector2 SectDir;
        /// <summary>
        /// Circle diameter; each circle in the row is this wide and the row advances by this much
        /// per circle.
        /// </summary>
        public double Diameter = 1000;

        public SectIndexData() { }

        /// <summary>
        /// Deep copy: each vector is cloned, so transforming the copy leaves this instance
        /// untouched. The element relies on that to pass the untouched old data to its
        /// property-changed events.
        /// </summary>
        public SectIndexData Clone() 
        {
            SectIndexData data = new SectIndexData();
            data.IndexPoint = IndexPoint.Clone();
            data.TurnPoint = TurnPoint.Clone();
            data.TextIndexPoint = TextIndexPoint.Clone();
            data.SectDir = SectDir.Clone();
            data.Diameter = Diameter;
            return data;
        }
        /// <summary>
        /// Moves the three points by vec. SectDir and Diameter are unchanged because a shift alters
        /// neither a direction nor a size.
        /// </summary>
        public void Translate(Vector2 vec)
        {
            IndexPoint.Add(vec);
            TurnPoint.Add(vec);
            TextIndexPoint.Add(vec);
        }

        /// <summary>
        /// The points go through the full matrix while Diameter is multiplied by scaleFactor alone.
        /// A non-uniform matrix paired with a factor of 1 therefore moves the points but keeps the
        /// circle size.
        /// </summary>
        public void Scale(double scaleFactor,Matrix3 matrix3) 
        {
            IndexPoint.ApplyMatrix3(matrix3);
            TurnPoint.ApplyMatrix3(matrix3);
            TextIndexPoint.ApplyMatrix3(matrix3);
            Diameter = Diameter * scaleFactor;
        }

        /// <summary>
        /// IndexPoint and TurnPoint are rotated about basePoint, but TextIndexPoint is rebuilt from
        /// its old offset to TurnPoint. This keeps the leg horizontal, pointing either the same way
        /// or the opposite way.
        /// </summary>
        public void Rotate(Vector2 basePoint,double rotateAngle) 
        {
            Matrix3 matrix3 = Matrix3.RotateInRadian(rotateAngle, basePoint);
            // Offset of the leg end from the turn point, captured before TurnPoint moves.
            Vector2 relVec = TextIndexPoint - TurnPoint;
            IndexPoint.ApplyMatrix3(matrix3);
            TurnPoint.ApplyMatrix3(matrix3);
            // SectDir is a direction, so it turns about the origin by the same angle rather than
            // about basePoint.
            SectDir.RotateAround(Vector2.Zero, rotateAngle);

            // For angles in (90°, 270°] the leg is reversed so it points to the other side of the
            // rotated turn point. Example: relVec (800,0) rotated by 180° gives TextIndexPoint =
            // TurnPoint - (800,0). Smaller or larger angles keep the original side.
            if (rotateAngle > Angle.AngleToRadians(90) && rotateAngle <= Angle.AngleToRadians(270))
            {
                TextIndexPoint = TurnPoint - relVec;
            }
            else
            {
                TextIndexPoint = TurnPoint + relVec;
            }
        }
        /// <summary>
        /// Reflects the leader across the axis through axisStart and axisEnd. SectDir is turned,
        /// not reflected, by the angle the leader itself turned, and the leg is flipped or kept by
        /// the axis slope.
        /// </summary>
        public void Mirror(Vector2 axisStart,Vector2 axisEnd)
        {
            // Leader direction before mirroring; comparing it with the direction afterwards gives
            // the rotation applied to SectDir.
            Vector2 oldDir = TurnPoint - IndexPoint;
            // The axis is normalized before the Vector2.Mirror calls, which take a point and a
            // direction.
            Vector2 axis = (axisEnd - axisStart).Normalize();
            Vector2 relVec = TextIndexPoint - TurnPoint;

            IndexPoint.Mirror(axisStart, axis);
            TurnPoint.Mirror(axisStart, axis);
            // Angle of the axis, used below to decide whether the horizontal leg changes sides.
            double axisAngle = axis.Angle();

            Vector2 newDir = TurnPoint - IndexPoint;
            // Signed angle from the old leader direction to the mirrored one. Example: leader
            // (0,1) mirrored across a horizontal axis becomes (0,-1), a 180° turn, so SectDir
            // turns 180° too.
            double rotateAngle = Vector2.SignedAngleInRadian(oldDir, newDir);
            SectDir.RotateAround(Vector2.Zero, rotateAngle);

            // Near-vertical axes, with angles in (45°,135°] or (225°,315°], swap left and right,
            // so the leg is reversed. Other axes keep it on the same side. Example: a vertical
            // axis at 90° turns relVec (800,0) into -(800,0).
            if ((axisAngle > Angle.AngleToRadians(45) && axisAngle <= Angle.AngleToRadians(135)) ||
                (axisAngle > Angle.AngleToRadians(225) && axisAngle <= Angle.AngleToRadians(315)))
            {
                TextIndexPoint = TurnPoint - relVec;
            }
            else
            {
                TextIndexPoint = TurnPoint + relVec;
            }
        }

        

    }

    /// <summary>
    /// 剖切索引标注
    /// </summary>
    public class DimSectIndex : LcElement, IDimDraw, IDimSect
    {
        /// <summary>
        /// Property ids passed to SetProps and resolved in GetProp and SetProp. Each public setter
        /// below sends its own id together with the new value.
        /// </summary>
        public const int PN_SectIndexData = 10100;
        public const int PN_IndexPoint = 10101;
        public const int PN_TurnPoint = 10102;
        public const int PN_TextIndexPoint = 10103;
        public const int PN_SectDir = 10104;
        public const int PN_SectLenth = 10105;
        public const int PN_IndexNumber = 10106;
        public const int PN_IndexSymbol = 10107;
        public const int PN_IndexNum = 10108;
        public const int PN_Diameter = 10109;
        public const int PN_DimScale = 10110;
        public const int PN_LeftDim = 10111;
        public const int PN_RightDim = 10112;

        /// <summary>
        /// Backing data; the point, direction and diameter properties read straight from it.
        /// </summary>
        SectIndexData sectIndexData;
        //索引数据
        public SectIndexData SectIndexData 
        {
            get { return sectIndexData; }
            set 
            {
                // Assigning a new SectIndexData replaces the whole object and re-places both texts
                // at the first circle. This is the path every transform override uses.
                SetProps((PN_SectIndexData, value));
            }
        }
        /// <summary>
        /// 索引起始点
        /// </summary>
        public Vector2 IndexPoint 
        {
            get
            {
                return SectIndexData.IndexPoint;
            }
            set
            {
                SetProps((PN_IndexPoint, value));
            }
        }
        /// <summary>
        /// 索引转折点
        /// </summary>
        public Vector2 TurnPoint 
        {
            get
            {
                return SectIndexData.TurnPoint;
            }
            set
            {
                SetProps((PN_TurnPoint, value));
            }
        }
        /// <summary>
        /// 索引结束点
        /// </summary>
        public Vector2 TextIndexPoint 
        {
            get
            {
                return SectIndexData.TextIndexPoint;
            }
            set
            {
                SetProps((PN_TextIndexPoint, value));
            }
        }
        /// <summary>
        /// 剖切方向
        /// </summary>
        public Vector2 SectDir 
        {
            get
            {
                return SectIndexData.SectDir;
            }
            set
            {
                SetProps((PN_SectDir, value));
            }
        }

        /// <summary>
        /// Length of the section stroke along the leader direction.
        /// </summary>
        double sectLenth = 500;
        public double SectLenth
        {
            get
            {
                return sectLenth;
            }
            set
            {
                SetProps((PN_SectLenth, value));
            }
        }
        string indexNumber = "1";
        public string IndexNumber 
        {
            get 
            { 
                return indexNumber;
            }
            set 
            {
                SetProps((PN_IndexNumber, value));
            }
        }
        /// <summary>
        /// Text element for the number; its string is kept in step with IndexNumber by SetProp and
        /// it is placed above the first circle's centre.
        /// </summary>
        public LcText TextIndexNumber { get; set; }

        string indexSymbol = "-";
        public string IndexSymbol
        {
            get
            {
                return indexSymbol;
            }
            set
            {
                SetProps((PN_IndexSymbol, value));
            }
        }
        /// <summary>
        /// Text element for the symbol, placed below the first circle's centre.
        /// </summary>
        public LcText TextIndexSymbol { get; set; }
        /// <summary>
        /// Count of circles drawn in a row along the leg.
        /// </summary>
        int indexNum = 1;
        public int IndexNum 
        {
            get
            {
                return indexNum;
            }
            set
            {
                SetProps((PN_IndexNum, value));
            }
        }
        /// <summary>
        /// 索引序号的图名起始点
        /// </summary>
        public Vector2 IndexNumPoint 
        {
            // Point just past the last circle in the row. Example: TextIndexPoint (0,0),
            // OffsetXDir -1, Diameter 1000 and IndexNum 2 give (-2000,0).
            get
            {
                return this.TextIndexPoint + new Vector2(this.OffsetXDir,0)*this.Diameter* this.IndexNum;
            }
        }

        /// <summary>
        /// 直径
        /// </summary>
        public double Diameter 
        {
            get
            {
                return SectIndexData.Diameter;
            }
            set
            {
                SetProps((PN_Diameter, value));
            }
        }
        /// <summary>
        /// Stored and exposed through GetProp and SetProp; no geometry in this class reads it.
        /// </summary>
        int dimScale = 100;
        public int DimScale 
        {
            get
            {
                return dimScale;
            }
            set
            {
                SetProps((PN_DimScale, value));
            }
        }
        public double TextHeightFactor = 0.5;
        public string IndexTextStyleName { get; set; }


        /// <summary>
        /// Unit vector from IndexPoint to TurnPoint. It sets the direction of the section stroke
        /// and is compared before and after edits to turn SectDir.
        /// </summary>
        public Vector2 Dir 
        {
            get
            {
                return (this.TurnPoint - this.IndexPoint).Normalize();
            }
        }

        public Vector2 SectPointStart 
        {
            get
            {
                // The stroke starts 150 units from IndexPoint along SectDir. Example: IndexPoint
                // (0,0) and SectDir (1,0) start it at (150,0).
                return IndexPoint + 150 * SectDir;
            }
        }
        public Vector2 SectPointEnd 
        {
            get
            {
                // The stroke runs SectLenth along the leader direction. Example: start (150,0),
                // Dir (0,1) and SectLenth 500 end it at (150,500), parallel to the leader.
                return SectPointStart + Dir * SectLenth;
            }
        }
        bool leftDim = true;
        public bool LeftDim 
        {
            get
            {
                return leftDim;
            }
            set
            {
                SetProps((PN_LeftDim, value));
            }
        }
        bool rightDim = false;
        public bool RightDim
        {
            get
            {
                return rightDim;
            }
            set
            {
                SetProps((PN_RightDim, value));
            }
        }
        /// <summary>
        /// Side of the turn point that the circles extend to: +1 to the right, -1 to the left.
        /// </summary>
        public double OffsetXDir 
        {
            get
            {
                // Equal X would divide by zero below, so a vertical leg counts as right-pointing,
                // matching the else branches in GetBoundingBox and IntersectWithBox.
                if (this.TextIndexPoint.X == this.TurnPoint.X) 
                {
                    return 1;
                }
                // |d|/d reduces the horizontal offset to its sign. Example: TextIndexPoint.X 300
                // and TurnPoint.X 1000 give -700/-700 as 700/-700 = -1.
                return Math.Abs(this.TextIndexPoint.X - this.TurnPoint.X) / (this.TextIndexPoint.X - this.TurnPoint.X);
            }
        }
        public DimSectIndex() 
        {
            Type = BuiltinElementType.DimSectIndex;
            // The point fields stay null until set by the other constructor, FromDictionary or the
            // SectIndexData setter; Diameter starts at 1000.
            sectIndexData = new SectIndexData();
        }

        public DimSectIndex(Vector2 indexPoint, Vector2 turnPoint, Vector2 textIndexPoint, Vector2 sectDir, string indexNumber, string indexSymbol, LcText textIndexNumber, LcText textIndexSymbol) : this()
        {
            // Writes into the data directly, so no change events fire and the passed texts keep
            // their own locations. The vectors are stored by reference, not copied.
            this.SectIndexData.IndexPoint = indexPoint;
            this.SectIndexData.TurnPoint = turnPoint;
            this.SectIndexData.TextIndexPoint = textIndexPoint;
            this.SectIndexData.SectDir = sectDir;
            // The texts are still null here, so the setter only stores the string and leaves the
            // text elements passed below unchanged.
            this.IndexNumber = indexNumber;
            this.TextIndexNumber = textIndexNumber;
            this.IndexSymbol = indexSymbol;
            this.TextIndexSymbol = textIndexSymbol;
        }

        public override LcElement Clone()
        {
            // Clone builds an empty element and fills it through Copy, so any state Copy misses is
            // left at its default.
            DimSectIndex dim = new DimSectIndex();
            dim.Copy(this);
            return dim;
        }

        /// <summary>
        /// src must be a DimSectIndex whose two texts are set, because both are dereferenced. The
        /// data and texts are deep-cloned so the copy can be transformed independently.
        /// </summary>
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            DimSectIndex dim = src as DimSectIndex;
            this.sectIndexData = dim.SectIndexData.Clone();
            // These setters go through SetProps and raise change events. In Clone the texts are
            // still null at this point, so only the strings are stored; the cloned texts already
            // carry them.
            this.IndexNumber = dim.IndexNumber;
            this.IndexSymbol = dim.IndexSymbol;
            // Stroke length and circle count are written to the fields, bypassing events.
            this.sectLenth = dim.SectLenth;
            this.indexNum = dim.IndexNum;
            this.TextIndexNumber = dim.TextIndexNumber.Clone() as LcText;
            this.TextIndexSymbol = dim.TextIndexSymbol.Clone() as LcText;
            this.LeftDim = dim.LeftDim;
            this.RightDim = dim.RightDim;
        }
        //关联tetxStyle中计数-1  
        public override void OnRemoveAfter(ILcCollection parent)
        {
            base.OnRemoveAfter(parent);
            // Removing the element releases one use of each child text's style that still exists in
            // the document. Both texts are expected to exist at this point.
            if (this.Document.TextStyles.GetTextStyleByName(this.TextIndexNumber.TextStyleName) is { } numberStyle) numberStyle.UsedNum--;
            if (this.Document.TextStyles.GetTextStyleByName(this.TextIndexSymbol.TextStyleName) is { } symbolStyle) symbolStyle.UsedNum--;
        }
        /// <summary>
        /// 获得构成索引的图元
        /// </summary>
        /// <returns></returns>
        public List<LcElement> GetShapes() 
        {
            // Builds drawable primitives in a fixed order: leader, leg, then for each circle the
            // circle, its horizontal diameter line, the number text and the symbol text, and
            // finally the section stroke.
            List<LcElement> result = new List<LcElement>();
            //创建起始线 
            LcLine cline = new LcLine(this.IndexPoint, this.TurnPoint);
            result.Add(cline);
            //创建转折线 
            LcLine line = new LcLine(this.TurnPoint, this.TextIndexPoint);
            result.Add(line);
            //创建N个圆 和线 
            double offsetX = Diameter * this.OffsetXDir;
            Vector2 endPoint = new Vector2(TextIndexPoint.X + offsetX, TextIndexPoint.Y);
            Vector2 center = new Vector2(TextIndexPoint.X + offsetX/2, TextIndexPoint.Y);

            for (int i = 0; i < IndexNum; i++)
            {
                // Circle i, its line and its texts are all shifted by i steps from the first
                // circle's geometry.
                Matrix3 matrix3 = new Matrix3().MakeTranslation(offsetX * i, 0);
                result.Add(new LcCircle(center.Clone().ApplyMatrix3(matrix3), Diameter / 2));
                // The line from the circle's left to its right edge splits the circle into top and
                // bottom halves for the two texts.
                result.Add(new LcLine(this.TextIndexPoint.Clone().ApplyMatrix3(matrix3), endPoint.Clone().ApplyMatrix3(matrix3)));
                //创建2个文字 
                LcText tText = TextIndexNumber.Clone() as LcText;
                tText.Location.ApplyMatrix3(matrix3);
                result.Add(tText);
                LcText bText = TextIndexSymbol.Clone() as LcText;
                bText.Location.ApplyMatrix3(matrix3);
                result.Add(bText);
            }
            //创建剖切索引 
            LcPolyLine sectLine = new LcPolyLine(false, new LcListCurve() { new Line2d(this.SectPointStart,this.SectPointEnd) });
            // A single-segment polyline given width 50 at both ends draws the section stroke as a
            // thick bar.
            sectLine.LineWidths = new LcListLineWidths() { (50, 50) };
            result.Add(sectLine);
            return result;
        }
        /// <summary>
        /// Curve outline for geometric queries: leader, section stroke as a plain line, the leg
        /// unless it has zero length, and the circles. Texts and diameter lines are left out.
        /// </summary>
        public override Curve2d[] GetCurves()
        {
            List<Curve2d> result = new List<Curve2d>() {new Line2d(this.IndexPoint,this.TurnPoint)
            ,new Line2d(this.SectPointStart,this.SectPointEnd)};
            if (TurnPoint != TextIndexPoint)
            {
                result.Add(new Line2d(this.TurnPoint, this.TextIndexPoint));
            }

            double offsetX = Diameter * this.OffsetXDir;
            Vector2 center = new Vector2(TextIndexPoint.X + offsetX / 2, TextIndexPoint.Y);
            for (int i = 0; i < IndexNum; i++)
            {
                // Circle centres step by offsetX just as in GetShapes.
                Matrix3 matrix3 = new Matrix3().MakeTranslation(offsetX * i, 0);
                result.Add(new Circle2d(center.Clone().ApplyMatrix3(matrix3), Diameter / 2));
            }
            return result.ToArray();
        }

        protected override object GetProp(int propId)
        {
            // Base properties take precedence; a non-null base value is returned before the ids of
            // this class are checked.
            object val = base.GetProp(propId);
            if (val != null)
            {
                return val;
            }
            switch (propId)
            {
                case PN_IndexPoint:
                    return this.IndexPoint;
                case PN_TurnPoint:
                    return this.TurnPoint;
                case PN_TextIndexPoint:
                    return this.TextIndexPoint;
                case PN_SectDir:
                    return this.SectDir;
                case PN_SectLenth:
                    return this.SectLenth;
                case PN_IndexNumber:
                    return this.IndexNumber;
                case PN_IndexSymbol:
                    return this.IndexSymbol;
                case PN_IndexNum:
                    return this.IndexNum;
                case PN_Diameter:
                    return this.Diameter;
                case PN_SectIndexData:
                    return this.SectIndexData;
                case PN_DimScale:
                    return this.DimScale;
                case PN_RightDim:
                    return RightDim;
                case PN_LeftDim:
                    return LeftDim;
                default:
                    return null;
            }
        }

        protected override bool SetProp(int propId, object propVal)
        {
            // When the base class does not handle the id, this class's ids are handled below. When
            // it does handle it and the id is the layer, the new layer is pushed to both texts.
            bool changed = base.SetProp(propId, propVal);
            if (!changed) 
            {
                switch (propId)
                {
                    case PN_SectIndexData:
                        // Each case raises the before event, keeps the old value, stores the new
                        // one, raises the after event and resets the bounding box so the next
                        // BoundingBox read is recomputed.
                        this.OnPropertyChangedBefore("SectIndexData", this.SectIndexData, propVal);
                        SectIndexData old = SectIndexData;
                        this.sectIndexData = propVal as SectIndexData;
                        // Half a diameter on the leg's side is the first circle's centre offset.
                        // Example: TextIndexPoint (0,0), right-pointing leg, Diameter 1000 puts
                        // the number at (500,250) and the symbol at (500,-250).
                        double oldOffsetX = this.OffsetXDir * (Diameter / 2);
                        if (this.TextIndexNumber != null && this.TextIndexSymbol != null)
                        {
                            this.TextIndexNumber.Location = this.TextIndexPoint + new Vector2(oldOffsetX, Diameter / 4);
                            this.TextIndexSymbol.Location = this.TextIndexPoint + new Vector2(oldOffsetX, -Diameter / 4);
                        }
                        this.OnPropertyChangedAfter("SectIndexData", old, this.sectIndexData);
                        this.ResetBoundingBox();
                        return true;
                    case PN_IndexPoint:
                        {
                            this.OnPropertyChangedBefore("IndexPoint", this.IndexPoint, propVal);
                            // SectDir is turned by the same signed angle the leader turns, so the
                            // stroke keeps its side and angle relative to the leader when the
                            // start point is dragged.
                            Vector2 oldDir = this.Dir;
                            Vector2 oldIndexPoint = this.IndexPoint;
                            this.SectIndexData.IndexPoint = propVal as Vector2;
                            Vector2 newDir = this.Dir;
                            double rotateAngle = Vector2.SignedAngleInRadian(oldDir, newDir);
                            this.SectIndexData.SectDir.RotateAround(Vector2.Zero, rotateAngle);
                            this.OnPropertyChangedAfter("IndexPoint", oldIndexPoint, this.IndexPoint);
                            this.ResetBoundingBox();
                        }
                        return true;
                    case PN_TurnPoint:
                        {
                            this.OnPropertyChangedBefore("TurnPoint", this.TurnPoint, propVal);
                            Vector2 oldDir = -this.Dir;
                            Vector2 oldTurnPoint = this.TurnPoint;
                            this.SectIndexData.TurnPoint = propVal as Vector2;
                            // Moving the turn point drags the leg end and both texts by the same
                            // delta, so the leg keeps its length and the circles follow.
                            Vector2 moveDir = this.TurnPoint - oldTurnPoint;
                            this.SectIndexData.TextIndexPoint.Add(moveDir);
                            if (this.TextIndexNumber != null && this.TextIndexSymbol != null)
                            {
                                this.TextIndexNumber.ResetLocation(this.TextIndexNumber.Location + moveDir);
                                this.TextIndexSymbol.ResetLocation(this.TextIndexSymbol.Location + moveDir);
                            }


                            // Leader direction seen from the turn point, after the move; comparing
                            // it with the pre-move value gives the angle SectDir turns.
                            Vector2 newDir = -this.Dir;
                            double rotateAngle = Vector2.SignedAngleInRadian(oldDir, newDir);
                            this.SectIndexData.SectDir.RotateAround(Vector2.Zero, rotateAngle);
                            this.OnPropertyChangedAfter("TurnPoint", oldTurnPoint, this.TurnPoint);
                            this.ResetBoundingBox();
                        }
                        return true;
                    case PN_TextIndexPoint:
                        {
                            this.OnPropertyChangedBefore("TextIndexPoint", this.TextIndexPoint, propVal);
                            Vector2 oldTextIndexPoint = this.TextIndexPoint;
                            this.SectIndexData.TextIndexPoint = propVal as Vector2;
                            // The texts are re-centred on the first circle for the new leg end.
                            // OffsetXDir is read after the point is stored, so the circles may
                            // switch sides.
                            double offsetX = Diameter * this.OffsetXDir;
                            if (this.TextIndexNumber != null && this.TextIndexSymbol != null)
                            {
                                this.TextIndexNumber.Location = this.TextIndexPoint + new Vector2(offsetX / 2, Diameter / 4);
                                this.TextIndexSymbol.Location = this.TextIndexPoint + new Vector2(offsetX / 2, -Diameter / 4);
                            }
                            this.OnPropertyChangedAfter("TextIndexPoint", oldTextIndexPoint, this.TextIndexPoint);
                            this.ResetBoundingBox();
                        }
                        return true;
                    case PN_SectDir:
                        {
                            this.OnPropertyChangedBefore("SectDir", this.SectDir, propVal);
                            Vector2 oldValue = this.SectDir;
                            this.SectIndexData.SectDir = propVal as Vector2;
                            this.OnPropertyChangedAfter("SectDir", oldValue, this.SectDir);
                            this.ResetBoundingBox();
                        }
                        return true;
                    case PN_SectLenth:
                        {
                            this.OnPropertyChangedBefore("SectLenth", this.SectLenth, propVal);
                            double oldValue = this.SectLenth;
                            // The casts below require the exact boxed type; a mismatched value
                            // type throws InvalidCastException.
                            this.sectLenth = (double)propVal;
                            this.OnPropertyChangedAfter("SectLenth", oldValue, this.SectLenth);
                            this.ResetBoundingBox();
                        }
                        return true;
                    case PN_IndexNumber:
                        {
                            this.OnPropertyChangedBefore("IndexNumber", this.IndexNumber, propVal);
                            string oldValue = this.IndexNumber;
                            this.indexNumber = propVal.ToString();
                            if(this.TextIndexNumber != null)
                            {
                                // The number text's string follows IndexNumber whenever the text
                                // exists.
                                this.TextIndexNumber.TextString = this.indexNumber;
                            }
                            this.OnPropertyChangedAfter("IndexNumber", oldValue, this.IndexNumber);
                            this.ResetBoundingBox();
                        }
                        return true;
                    case PN_IndexSymbol:
                        {
                            this.OnPropertyChangedBefore("IndexSymbol", this.IndexSymbol, propVal);
                            string oldValue = this.IndexSymbol;
                            this.indexSymbol = propVal.ToString();
                            if (this.TextIndexSymbol != null)
                            {
                                this.TextIndexSymbol.TextString = this.indexSymbol;
                            }
                            this.OnPropertyChangedAfter("IndexSymbol", oldValue, this.IndexSymbol);
                            this.ResetBoundingBox();
                        }
                        return true;
                    case PN_IndexNum:
                        {
                            this.OnPropertyChangedBefore("IndexNum", this.IndexNum, propVal);
                            int oldValue = this.IndexNum;
                            this.indexNum = (int)propVal;
                            this.OnPropertyChangedAfter("IndexNum", oldValue, this.IndexNum);
                            this.ResetBoundingBox();
                        }
                        return true;
                    case PN_Diameter:
                        {
                            this.OnPropertyChangedBefore("Diameter", this.Diameter, propVal);
                            double oldValue = this.Diameter;
                            this.SectIndexData.Diameter = (double)propVal;
                            this.OnPropertyChangedAfter("Diameter", oldValue, this.Diameter);
                            this.ResetBoundingBox();
                        }
                        return true;
                    case PN_DimScale:
                        {
                            this.OnPropertyChangedBefore("DimScale", this.DimScale, propVal);
                            int oldValue = this.DimScale;
                            // DimScale affects no geometry here, so the bounding box is not reset.
                            this.dimScale = (int)propVal;
                            this.OnPropertyChangedAfter("DimScale", oldValue, this.DimScale);
                        }
                        return true;
                    case PN_LeftDim:
                        {
                            this.OnPropertyChangedBefore("LeftDim", this.LeftDim, propVal);
                            bool oldValue = this.LeftDim;
                            this.leftDim = (bool)propVal;
                            this.OnPropertyChangedAfter("LeftDim", oldValue, this.LeftDim);
                            this.ResetBoundingBox();
                        }
                        return true;
                    case PN_RightDim:
                        {
                            this.OnPropertyChangedBefore("RightDim", this.RightDim, propVal);
                            bool oldValue = this.RightDim;
                            this.rightDim = (bool)propVal;
                            this.OnPropertyChangedAfter("RightDim", oldValue, this.RightDim);
                            this.ResetBoundingBox();
                        }
                        return true;
                    default:
                        return false;
                }
            }
            else if (propId == PN_Layer)
            {
                if (this.TextIndexNumber != null && this.TextIndexSymbol != null)
                {
                    this.TextIndexNumber.Layer = this.Layer;
                    this.TextIndexSymbol.Layer = this.Layer;
                }
            }
            // Reached when the base class handled the id, so the change is reported even though
            // none of this class's fields changed.
            return true;
        }

        public override Box2 GetBoundingBox()
        {
            // The section stroke is widened by 25 units on both sides along SectDir at both ends,
            // so its thickness is inside the box.
            Box2 rect = new Box2(null, null).
                SetFromPoints(this.IndexPoint, this.TurnPoint, this.TextIndexPoint
                , SectPointStart + 25 * SectDir
                , SectPointStart - 25 * SectDir
                , SectPointEnd + 25 * SectDir
                , SectPointEnd - 25 * SectDir);
            Box2 rect2;
            // Box around the circle row. For a left-pointing leg the circles run leftwards from
            // TextIndexPoint. Example: TextIndexPoint (0,0), Diameter 1000 and IndexNum 2 give
            // first centre (-500,0), last centre (-1500,0) and a box from (-2000,-500) to (0,500).
            if (this.TextIndexPoint.X < this.TurnPoint.X)
            {
                Vector2 firstCenter = this.TextIndexPoint - new Vector2(Diameter / 2, 0);
                Vector2 lastCenter = firstCenter - new Vector2(Diameter * (this.IndexNum - 1), 0);
                rect2 = new Box2(new Vector2(lastCenter.X - Diameter / 2, lastCenter.Y - Diameter / 2), new Vector2(firstCenter.X + Diameter / 2, firstCenter.Y + Diameter / 2));
            }
            else
            {
                Vector2 firstCenter = this.TextIndexPoint + new Vector2(Diameter / 2, 0);
                Vector2 lastCenter = firstCenter + new Vector2(Diameter * (this.IndexNum - 1), 0);
                rect2 = new Box2(new Vector2(firstCenter.X - Diameter / 2, firstCenter.Y - Diameter / 2), new Vector2(lastCenter.X + Diameter / 2, lastCenter.Y + Diameter / 2));
            }
            rect = rect.Union(rect2);
            return rect;
        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // The cheap box test rejects most misses before the per-part tests run.
            if (!this.BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            if (Intersect2d.IsPolygonWithLine(testPoly.Points, this.IndexPoint, this.TurnPoint))
            {
                return true;
            }
            if (Intersect2d.IsPolygonWithLine(testPoly.Points, this.TurnPoint, this.TextIndexPoint))
            {
                return true;
            }
            // The section stroke is tested as a rectangle 25 units to each side of its centre line
            // along SectDir.
            if (Intersect2d.IsPolygonWithPolygon(testPoly.Points
                ,new Vector2[] {SectPointStart + 25 * this.SectDir, this.SectPointStart - 25 * this.SectDir,this.SectPointEnd - 25 * this.SectDir
                ,this.SectPointEnd + 25 * this.SectDir }))
            {
                return true;
            }
            // Signed circle step; its sign follows the same X comparison as the bounding box.
            double offsetX = Diameter;
            if (this.TextIndexPoint.X < this.TurnPoint.X)
            {
                offsetX = 0 - offsetX; 
            }
            // One line covers the diameter lines of all circles, from TextIndexPoint to the far
            // edge of the last circle.
            if (Intersect2d.IsPolygonWithLine(testPoly.Points, this.TextIndexPoint, this.TextIndexPoint + new Vector2(offsetX * this.IndexNum, 0)))
            {
                return true;
            }
            Matrix3 matrix3 = new Matrix3().MakeTranslation(offsetX, 0);
            Vector2 center = this.TextIndexPoint + new Vector2(offsetX / 2, 0);
            int i = 0;
            // Each circle is tested in turn, advancing the centre by one step; the first circle is
            // tested before the count is checked.
            do
            {
                if (Intersect2d.IsPolygonWithCircle(testPoly.Points,center, Diameter / 2))
                {
                    return true;
                }
                center.ApplyMatrix3(matrix3);
                i++;
            } while (i < IndexNum);
            return false;
        }

        public override bool IncludedByBox(Polygon2d testPoly,List<RefChildElement> includedChildren = null)
        {
            // Inclusion is judged on the bounding box: the element counts as inside only when all
            // four box corners lie in the test polygon.
            Box2 rect = this.BoundingBox;
            if (!rect.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            Vector2[] points = { rect.LeftTop, rect.LeftBottom, rect.RightBottom, rect.RightTop };
            return Polygon2d.ContainPolygon(testPoly.Points, points);
        }

        public override void Translate(Vector2 vec)
        {
            // A zero vector skips the clone and the change events.
            if (vec == null || vec.X != 0 || vec.Y != 0)
            {
                SectIndexData data = this.SectIndexData.Clone();
                data.Translate(vec);
                SectIndexData = data;
            }
        }

        public override void Translate(double dx, double dy)
        {
            this.Translate(new Vector2(dx, dy));
        }

        public override void Scale(Vector2 basePoint, double scaleFactor)
        {
            Matrix3 matrix3 = Matrix3.GetScale(basePoint, scaleFactor);
            this.Scale(scaleFactor, matrix3);
        }

        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            // The text heights are scaled first. Assigning the data then fires the SectIndexData
            // case of SetProp, which re-places both texts at the scaled circle centre.
            if (scaleFactor != 1)
            {
                SectIndexData data = this.SectIndexData.Clone();
                data.Scale(scaleFactor, matrix3);

                this.TextIndexNumber.Height = this.TextIndexNumber.Height * scaleFactor;
                this.TextIndexSymbol.Height = this.TextIndexSymbol.Height * scaleFactor;
                this.SectIndexData = data;
            }
        }

        public override void Scale(Vector2 basePoint, Vector2 scaleVector)
        {
            if (scaleVector == null || scaleVector.X != 1 || scaleVector.Y != 1)
            {
                SectIndexData data = this.SectIndexData.Clone();
                // Factor 1 keeps Diameter and the text heights as they are; only the points are
                // moved by the non-uniform matrix.
                data.Scale(1, Matrix3.GetScale(basePoint, scaleVector.X, scaleVector.Y));
                this.SectIndexData = data;
            }
        }
        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            // No shortcut for a degenerate axis: the clone is always mirrored and assigned, so
            // change events always fire.
            SectIndexData data = this.SectIndexData.Clone();
            data.Mirror(axisStart, axisEnd);
            this.SectIndexData = data;
        }

        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            // A zero angle skips the clone and the change events.
            if (rotateAngle != 0)
            {
                SectIndexData data = this.SectIndexData.Clone();
                data.Rotate(basePoint, rotateAngle);
                this.SectIndexData = data;
            }
        }

        public override  Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // Stores the points, direction, sizes, strings and flags; the text elements are not
            // stored and are rebuilt in FromDictionary.
            dict = base.ToDictionary(dict);
            dict.Add("IndexPoint", this.IndexPoint);
            dict.Add("TurnPoint", this.TurnPoint);
            dict.Add("TextIndexPoint", this.TextIndexPoint);
            dict.Add("SectDir", this.SectDir);
            dict.Add("Diameter", this.Diameter);
            dict.Add("IndexNum", this.IndexNum);
            dict.Add("SectLenth", this.SectLenth);
            dict.Add("IndexNumber", this.IndexNumber);
            dict.Add("IndexSymbol", this.IndexSymbol);
            dict.Add("LeftDim", this.LeftDim);
            dict.Add("RightDim", this.RightDim);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // Values are written into the data and fields directly, bypassing SetProp events,
            // because the texts they would update do not exist yet.
            this.SectIndexData.IndexPoint = props.GetVector2("IndexPoint");
            this.SectIndexData.TurnPoint = props.GetVector2("TurnPoint");
            this.SectIndexData.SectDir = props.GetVector2("SectDir");
            this.SectIndexData.TextIndexPoint = props.GetVector2("TextIndexPoint");
            this.SectIndexData.Diameter = props.GetDouble("Diameter");
            this.indexNum = props.GetInt("IndexNum");
            this.sectLenth = props.GetDouble("SectLenth");
            // These setters run while the texts are still unset, so they only store the strings.
            // The texts created below take those strings.
            this.IndexNumber = props.GetString("IndexNumber");
            this.IndexSymbol = props.GetString("IndexSymbol");
            this.LeftDim = props.GetBool("LeftDim");
            // Older data without a LeftDim key falls back to true, the field's default.
            if (!props.ContainsKey("LeftDim")) 
            {
                this.LeftDim = true;
            }
            this.RightDim = props.GetBool("RightDim");

            // Both texts are rebuilt through the document with height 500, the active text style,
            // middle-centre alignment and the element's layer, so Document must already be set.
            this.TextIndexNumber = this.Document.CreateObject<LcText>();
            this.TextIndexNumber.TextString = indexNumber;
            this.TextIndexNumber.Height = 500;
            this.TextIndexNumber.TextStyleName = this.Document.ActiveTextStyle.StyleName;
            this.TextIndexNumber.AlignmentMode = Alignment.MiddleCenter;
            this.TextIndexNumber.Layer = this.Layer;
            this.TextIndexSymbol = this.Document.CreateObject<LcText>();
            this.TextIndexSymbol.TextString = indexSymbol;
            this.TextIndexSymbol.Height = 500;
            this.TextIndexSymbol.TextStyleName = this.Document.ActiveTextStyle.StyleName;
            this.TextIndexSymbol.AlignmentMode = Alignment.MiddleCenter;
            this.TextIndexSymbol.Layer = this.Layer;

            // Texts are centred on the first circle, a quarter diameter above and below the leg.
            // Example: TextIndexPoint (0,0), Diameter 1000 and a right-pointing leg give (500,250)
            // and (500,-250).
            double oldOffsetX = Diameter * this.OffsetXDir;
            if (this.TextIndexNumber != null && this.TextIndexSymbol != null)
            {
                this.TextIndexNumber.Location = this.TextIndexPoint + new Vector2(oldOffsetX/2, Diameter / 4);
                this.TextIndexSymbol.Location = this.TextIndexPoint + new Vector2(oldOffsetX/2, -Diameter / 4);
            }
        }
    }

}
