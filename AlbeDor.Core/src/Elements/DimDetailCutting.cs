/*
 * Models a section-cut index: a cut line from SectStart to SectEnd, a projection direction, and
 * two text labels showing the index number, one beside each end. All geometry lives in one
 * SectIonData object. The Sect* getters read it directly, and the setters pass a property number
 * to SetProps. SetProp then changes the data, moves the label texts to match, raises before and
 * after change events and resets the bounding box. Each transform clones the data, changes the
 * clone and assigns it back through SectIonData, so it counts as one change. FromDictionary
 * restores the geometry and numbers and builds both labels anew rather than reading them.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Enums;
using AlbeDor.MathLib;
using System.Collections.Generic;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 剖切索引
    /// </summary>
    public class DimDetailCutting : LcElement
    {
        /// <summary>
        /// Holds the cut-line ends, the direction and both label positions; when set through
        /// SectIonData it is swapped as a whole by SetProp, not edited in place.
        /// </summary>
        SectIonData sectIonData;
        /// <summary>
        /// 索引数据
        /// </summary>
        public SectIonData SectIonData
        {
            get
            {
                return sectIonData;
            }
            set
            {
                // Routed through SetProps so that SetProp can raise the change events and move
                // both labels to the new data's positions.
                SetProps((PN_SectIonData, value));
            }
        }

        /// <summary>
        /// Property numbers 10101 to 10108 each key one case in GetProp and SetProp. The base class
        /// is asked first, so a number the base also handles would never reach this class's switch.
        /// </summary>
        public const int PN_SectIonData = 10101;
        /// <summary>
        /// 剖切线起点
        /// </summary>
        public Vector2 SectStart
        {
            get
            {
                // Reads straight from the data object; there is no cached copy to keep in step.
                return SectIonData.SectStart;
            }
            set
            {
                // SetProp also moves the start label by the same offset as the point, so the label
                // keeps its place relative to the end.
                SetProps((PN_SectStart, value));
            }
        }
        public const int PN_SectStart = 10102;
        /// <summary>
        /// 剖切线终点
        /// </summary>
        public Vector2 SectEnd
        {
            get
            {
                return SectIonData.SectEnd;
            }
            set
            {
                // SetProp also moves the end label by the same offset as the point.
                SetProps((PN_SectEnd, value));
            }
        }
        public const int PN_SectEnd = 10103;

        /// <summary>
        /// 剖切线中点
        /// </summary>
        public Vector2 SectMid
        {
            get
            {
                // Comes from SectIonData; setting it moves the whole element, both ends and both
                // labels, rather than one end.
                return SectIonData.SectMid;
            }
            set
            {
                SetProps((PN_SectMid, value));
            }
        }
        public const int PN_SectMid = 10104;

        /// <summary>
        /// 投影方向
        /// </summary>
        public Vector2 SectDir
        {
            get
                => SectIonData.SectDir;
            // Writes straight into the data object, not through SetProps, so no change events fire
            // and the bounding box is not reset.
            set
                => SectIonData.SectDir = value;
        }

        /// <summary>
        /// 剖切方向任一端的标注文字
        /// </summary>
        public LcText SectStartText { get; set; }

        /// <summary>
        /// SectStartText的位置
        /// </summary>
        public Vector2 SectStartTextLocation
        {
            get
            {
                return SectIonData.SectStartTextLocation;
            }
            set
            {
                // If the new position lies across the cut line from the old one, SetProp also
                // reverses SectDir and mirrors the end label.
                SetProps((PN_SectStartTextLocation, value));
            }
        }
        public const int PN_SectStartTextLocation = 10105;

        /// <summary>
        /// 与剖切方向任一端代对应的标注文字
        /// </summary>
        public LcText SectEndText { get; set; }

        /// <summary>
        /// SectEndText的位置
        /// </summary>
        public Vector2 SectEndTextLocation
        {
            get
            {
                return SectIonData.SectEndTextLocation;
            }
            set
            {
                SetProps((PN_SectEndTextLocation, value));
            }
        }
        public const int PN_SectEndTextLocation = 10106;

        /// <summary>
        /// 剖切索引编号
        /// </summary>
        public string IndexNumber
        {
            get => indexNumber;
            set
            {
                // SetProp also copies the new number into both label strings.
                SetProps((PN_IndexNumber, value));
            }
        }
        /// <summary>
        /// Defaults to "1" until it is set, passed to the constructor or loaded.
        /// </summary>
        string indexNumber= "1";
        public const int PN_IndexNumber = 10107;

        /// <summary>
        /// 文字高度
        /// </summary>
        public double TextHeight
        {
            get 
            => textHeight; 
            set
            {
                // SetProp gives each label a Height of 100 times this value.
                SetProps((PN_TextHeight, value));
            }
        }
        /// <summary>
        /// Default 5; the labels only get the matching height of 500 when this is set or loaded,
        /// because the constructor does not apply it.
        /// </summary>
        double textHeight =5;
        public const int PN_TextHeight = 10108;

        /// <summary>
        /// 剖切深度
        /// </summary>
        public double SectDepth { get; set; } = 500;
        /// <summary>
        /// 剖视图互相关联列表
        /// </summary>
        public ListEx<long> ViewDefs = new ListEx<long>();       
        /// <summary>
        /// 文本样式名称
        /// </summary>
        public string TextStyleName { get; set; }

        /// <summary>
        /// The data object is created here so the Sect* getters never read through a null
        /// SectIonData, even before any points are given.
        /// </summary>
        public DimDetailCutting()
        {
            Type = BuiltinElementType.DimSectIon;
            sectIonData = new SectIonData();
        }

        /// <summary>
        /// Fills the data object directly rather than through the property setters, so construction
        /// raises no change events. Both label positions are read from the passed texts, so neither
        /// text may be null.
        /// </summary>
        public DimDetailCutting(Vector2 sectStart, Vector2 sectEnd, Vector2 sectDir,
            LcText startText, LcText endText, string indexNumber) : this()
        {
            SectIonData.SectStart = sectStart;
            SectIonData.SectEnd = sectEnd;
            SectIonData.SectDir = sectDir;
            SectIonData.SectStartTextLocation = startText.Location;
            SectIonData.SectEndTextLocation = endText.Location;

            SectStartText = startText;
            SectEndText = endText;
            // Sets the field only; the texts keep whatever strings they were created with.
            this.indexNumber = indexNumber;
        }

        /// <summary>
        /// 复制自身，并返回一个新的实例
        /// </summary>
        /// <returns></returns>
        public override LcElement Clone()
        {
            // The new instance makes its own SectIonData in the constructor; Copy then replaces it
            // with a clone of the source's.
            DimDetailCutting self = new DimDetailCutting();
            self.Copy(this);
            return self;
        }

        /// <summary>
        /// 复制图元的所有属性，参数为同类型的另一个图元
        /// </summary>
        /// <param name="src"></param>
        public override void Copy(LcElement src)
        {
            base.Copy(src);

            // src must be a DimDetailCutting with both labels set, since its data, labels and view
            // list are cloned without checks.
            var indexSrc = src as DimDetailCutting;
            // Deep copies keep the two elements from sharing data, labels or the view list.
            // Writing fields directly bypasses SetProp, so copying raises no events.
            this.sectIonData = indexSrc.SectIonData.Clone();
            this.SectStartText = indexSrc.SectStartText.Clone() as LcText;
            this.SectEndText = indexSrc.SectEndText.Clone() as LcText;
            this.indexNumber = indexSrc.indexNumber;
            this.textHeight = indexSrc.textHeight;
            this.SectDepth = indexSrc.SectDepth;
            this.ViewDefs = indexSrc.ViewDefs.Clone();
            this.TextStyleName = indexSrc.TextStyleName;
        }

        /// <summary>
        /// 从父元素集合移除时发生，做一些清理工作，如果有重载，需要调用该方法
        /// </summary>
        /// <param name="parent"></param>
        public override void OnRemoveAfter(ILcCollection parent)
        {
            // Base cleanup runs first, then the text-style use counts are released.
            base.OnRemoveAfter(parent);
            // Releases one use of each label's text style that still exists in the document. Both
            // labels must exist.
            if (Document.TextStyles.GetTextStyleByName(this.SectStartText.TextStyleName) is { } startStyle) startStyle.UsedNum--;
            if (Document.TextStyles.GetTextStyleByName(this.SectEndText.TextStyleName) is { } endStyle) endStyle.UsedNum--;
        }

        /// <summary>
        /// 获取属性，请在重载函数里先调用基类的此方法。
        /// 重载属性编号从MaxPropertyIndex开始，最小化属性映射表的大小
        /// </summary>
        /// <param name="propId"></param>
        /// <returns></returns>
        protected override object GetProp(int propId)
        {
            // The base class answers first; this switch is reached only when the base returns
            // null.
            object v = base.GetProp(propId);
            if (v != null)
            {
                return v;
            }
            else
            {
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
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// 设置属性，请在设置属性值前后通知系统发生变化，并接收变化的反馈。
        /// 请在重载函数里先调用基类的此方法。
        /// 重载属性编号从MaxPropertyIndex开始，最小化属性映射表的大小
        /// </summary>
        /// <param name="propId"></param>
        /// <param name="propVal"></param>
        /// <returns></returns>
        protected override bool SetProp(int propId, object propVal)
        {
            // The base class gets first claim; false means the number is not one of its own.
            if (base.SetProp(propId, propVal))
            {
                return true;
            }
            else
            {
                switch (propId)
                {
                    // The whole data object is swapped. Both labels are moved to the new text
                    // positions only when both labels exist.
                    case PN_SectIonData:
                        OnPropertyChangedBefore(nameof(SectIonData), sectIonData, propVal);
                        var bak = sectIonData;

                        // A value that is not a SectIonData leaves the field null after this 'as'
                        // cast.
                        sectIonData = propVal as SectIonData;
                        if (this.SectStartText != null && this.SectEndText != null)
                        {
                            this.SectStartText.ResetLocation(SectStartTextLocation);
                            this.SectEndText.ResetLocation(SectEndTextLocation);
                        }

                        OnPropertyChangedAfter("SectIndexData", bak, SectIonData);
                        // Each case ends by resetting the bounding box, so the next BoundingBox
                        // read recomputes it from GetBoundingBox.
                        ResetBoundingBox();
                        return true;
                    case PN_SectStart:
                        OnPropertyChangedBefore(nameof(SectStart), SectStart, propVal);
                        var bakStart = SectStart;
                        this.SectIonData.SectStart = (Vector2)propVal;
                        // The start label keeps its offset from SectStart. Moving the start from
                        // (0,0) to (10,5) with the label at (2,3) puts the label at (2,3) + (10,5)
                        // - (0,0) = (12,8).
                        this.SectIonData.SectStartTextLocation = this.SectStartTextLocation + this.SectStart - bakStart;
                        if (this.SectStartText != null)
                        {
                            this.SectStartText.ResetLocation(SectStartTextLocation);
                        }
                        OnPropertyChangedAfter(nameof(SectStart), bakStart, SectStart);
                        ResetBoundingBox();
                        return true;
                    case PN_SectEnd:
                        OnPropertyChangedBefore(nameof(SectEnd), SectEnd, propVal);
                        var bakEnd = SectEnd;
                        this.SectIonData.SectEnd = (Vector2)propVal;
                        // Same rule at the other end: the end label moves by exactly the change in
                        // SectEnd.
                        this.SectIonData.SectEndTextLocation = this.SectEndTextLocation + this.SectEnd - bakEnd;
                        if (this.SectEndText != null)
                        {
                            this.SectEndText.ResetLocation(SectEndTextLocation);
                        }
                        OnPropertyChangedAfter(nameof(SectEnd), bakEnd, SectEnd);
                        ResetBoundingBox();
                        return true;
                    case PN_SectMid:
                        OnPropertyChangedBefore(nameof(SectMid), SectMid, propVal);
                        var bakMid = SectMid;
                        // Moving the midpoint shifts everything by one vector. Mid (5,0) to (5,4)
                        // gives (0,4), which is added to both ends and both label positions, so
                        // the line keeps its length and direction, and SectDir is unchanged.
                        var vec2 = (Vector2)propVal - bakMid;
                        this.SectIonData.SectStart = this.SectIonData.SectStart + vec2;
                        this.SectIonData.SectEnd = this.SectIonData.SectEnd + vec2;

                        this.SectIonData.SectStartTextLocation = this.SectIonData.SectStartTextLocation + vec2;
                        this.SectIonData.SectEndTextLocation = this.SectIonData.SectEndTextLocation + vec2;
                        if (this.SectStartText != null && this.SectEndText != null)
                        {
                            this.SectStartText.ResetLocation(SectStartTextLocation);
                            this.SectEndText.ResetLocation(SectEndTextLocation);
                        }
                        OnPropertyChangedAfter(nameof(SectMid), bakMid, SectMid);
                        ResetBoundingBox();
                        return true;
                    case PN_SectStartTextLocation:
                        OnPropertyChangedBefore(nameof(SectStartTextLocation), SectStartTextLocation, propVal);
                        var bakStartTextLocation = SectStartTextLocation;
                        this.SectIonData.SectStartTextLocation = (Vector2)propVal;
                        if (this.SectStartText != null)
                        {
                            this.SectStartText.ResetLocation(SectStartTextLocation);
                        }

                        // These three vectors are used for a side test: the sign of the 2D cross
                        // product with the line vector tells which side of the cut line a point
                        // lies on.
                        var vectorS = bakStartTextLocation - SectStart;
                        var vector2S = SectStartTextLocation - SectStart;
                        var vectorLine = SectEnd - SectStart;
                        // A negative product means the label moved to the other side of the line.
                        // For line (0,0)→(10,0) and a label moving from (0,3) to (0,-3), the two
                        // cross products are equal in size and opposite in sign. A label landing
                        // exactly on the line gives zero and causes no flip.
                        if (vectorS.Cross(vectorLine) * vector2S.Cross(vectorLine) < 0)
                        {
                            // The view direction is reversed, and the end label is mirrored across
                            // the cut line so that both labels sit on the same side.
                            this.SectDir = -this.SectDir;
                            // Mirror acts on a clone of the position, not on the stored vector.
                            this.SectIonData.SectEndTextLocation = SectEndTextLocation.Clone().Mirror(SectStart, vectorLine.Normalize());
                            if(this.SectEndText != null)
                            {
                                SectEndText.ResetLocation(SectEndTextLocation);
                            }
                        }
                        OnPropertyChangedAfter(nameof(SectStartTextLocation), bakStartTextLocation, SectStartTextLocation);
                        ResetBoundingBox();
                        return true;
                    case PN_SectEndTextLocation:
                        OnPropertyChangedBefore(nameof(SectEndTextLocation), SectEndTextLocation, propVal);
                        var bakEndTextLocation = SectEndTextLocation;
                        this.SectIonData.SectEndTextLocation = (Vector2)propVal;
                        if (this.SectEndText != null)
                        {
                            this.SectEndText.ResetLocation(SectEndTextLocation);
                        }

                        var vectorE = bakEndTextLocation - SectEnd;
                        var vector2E = SectEndTextLocation - SectEnd;
                        var vectorLine2 = SectEnd - SectStart;
                        // This is the same side test taken from the end point. The operands are in
                        // line × offset order, but both factors change sign alike, so the
                        // product's sign is unchanged.
                        if (vectorLine2.Cross(vectorE) * vectorLine2.Cross(vector2E) < 0)
                        {
                            this.SectDir = -this.SectDir;
                            // Mirroring about the line through SectStart is the same as mirroring
                            // about the line through SectEnd, since both points lie on it.
                            this.SectIonData.SectStartTextLocation = SectStartTextLocation.Clone().Mirror(SectStart, vectorLine2.Normalize());
                            if(this.SectStartText != null)
                            {
                                this.SectStartText.ResetLocation(SectStartTextLocation);
                            }
                        }
                        OnPropertyChangedAfter(nameof(SectEndTextLocation), bakEndTextLocation, SectEndTextLocation);
                        ResetBoundingBox();
                        return true;
                    case PN_IndexNumber:
                        OnPropertyChangedBefore(nameof(IndexNumber), IndexNumber, propVal);
                        var bakIndexNumber = IndexNumber;
                        indexNumber = propVal.ToString();
                        // Both labels show the same number. If either label is missing, neither
                        // one is updated.
                        if (this.SectStartText != null && this.SectEndText != null)
                        {
                            this.SectStartText.TextString = indexNumber;
                            this.SectEndText.TextString = indexNumber;
                        }
                        OnPropertyChangedAfter(nameof(IndexNumber), bakIndexNumber, IndexNumber);
                        ResetBoundingBox();
                        return true;
                    case PN_TextHeight:
                        OnPropertyChangedBefore(nameof(TextHeight), TextHeight, propVal);
                        var bakHeight = TextHeight;
                        // Unboxing requires a boxed double; a boxed int here throws
                        // InvalidCastException.
                        textHeight = (double)propVal;
                        // Labels are drawn at 100 times TextHeight, so 5 gives 500. Both labels
                        // must exist at this point.
                        SectStartText.Height = textHeight * 100;
                        SectEndText.Height = textHeight * 100;
                        OnPropertyChangedAfter(nameof(TextHeight), bakHeight, TextHeight);
                        ResetBoundingBox();
                        return true;
                    default:
                        return false;
                }
            }
        }

        public override Box2 GetBoundingBox()
        {
            // The box covers only the two line ends and the two label anchor points; label glyph
            // extents are not included.
            return new Box2().SetFromPoints(SectStart, SectEnd, SectStartTextLocation, SectEndTextLocation);
        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // A cheap bounding-box reject comes first.
            var bbox = BoundingBox;
            if(!bbox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            // Each end is tested as a segment 600 units long along SectDir. That length is fixed
            // and does not follow scaling.
            if (Intersect2d.IsPolygonWithLine(testPoly.Points, this.SectStart, this.SectStart + this.SectDir * 600))
            {
                return true;
            }
            if (Intersect2d.IsPolygonWithLine(testPoly.Points, this.SectEnd, this.SectEnd + this.SectDir * 600))
            {
                return true;
            }
            // Lines up to 2000 long are tested whole. Longer lines are tested as 1000-long pieces
            // at each end, and as a whole only in the case below. For example, a 5000-long line
            // picked by a small square box near its middle is not hit.
            if (this.SectStart.DistanceTo(this.SectEnd) <= 2000)
            {                
                if (Intersect2d.IsPolygonWithLine(testPoly.Points, this.SectStart, this.SectEnd))
                {
                    return true;
                }
            }
            else
            {
                var lineDir = (this.SectEnd - this.SectStart).Normalize();
                if (Intersect2d.IsPolygonWithLine(testPoly.Points, this.SectStart, this.SectStart + lineDir * 1000))
                {
                    return true;
                }
                if (Intersect2d.IsPolygonWithLine(testPoly.Points, this.SectEnd, this.SectEnd - lineDir * 1000))
                {
                    return true;
                }
                var complexBBox = testPoly.BoundingBox;
                var boxSize = complexBBox.RightTop - complexBBox.LeftBottom;
                // The full line is tested only when the selection box is not square and does not
                // lie inside this element's bounding box.
                if (boxSize.X != boxSize.Y && !bbox.ContainsBox(complexBBox))
                {
                    if (Intersect2d.IsPolygonWithLine(testPoly.Points, this.SectStart, this.SectEnd))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            // The element counts as included only when all four corners of its bounding box lie in
            // the test polygon; the box test above only rejects early.
            var bbox = BoundingBox;
            if (!bbox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            var boxPoints = new Vector2[] {
                    bbox.LeftTop,
                    bbox.LeftBottom,
                    bbox.RightBottom,
                    bbox.RightTop
                };
            return Polygon2d.ContainPolygon(testPoly.Points, boxPoints);
        }

        /// <summary>
        /// 平移
        /// </summary>
        /// <param name="vec"></param>
        public override void Translate(Vector2 vec)
        {           
            // A zero vector is skipped, so no empty change is recorded.
            if (vec == null || vec.X != 0 || vec.Y != 0)
            {
                //通知变更
                SectIonData cloneData = this.SectIonData.Clone();
                cloneData.Translate(vec);
                // Assigning through the SectIonData setter goes through SetProp, which gives one
                // event pair, re-places both labels and resets the box.
                this.SectIonData = cloneData;
            }
        }

        /// <summary>
        /// 平移
        /// </summary>
        /// <param name="dx"></param>
        /// <param name="dy"></param>
        public override void Translate(double dx, double dy)
        {
            Translate(new Vector2(dx, dy));
        }

        public override void Scale(Vector2 basePoint, double scaleFactor)
        {
            // Builds a uniform scale about basePoint; the factor is passed along with the matrix
            // to SectIonData.Scale.
            var matrix = Matrix3.GetScale(basePoint, scaleFactor);
            this.Scale(scaleFactor, matrix);
        }

        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            // A factor of 1 is skipped as a no-op.
            if (scaleFactor != 1)
            {
                SectIonData cloneData = this.SectIonData.Clone();
                cloneData.Scale(scaleFactor, matrix3);
                this.SectIonData = cloneData;
            }
        }

        public override void Scale(Vector2 basePoint, Vector2 scaleVector)
        {
            if (scaleVector == null || scaleVector.X != 1 || scaleVector.Y != 1)
            {
                SectIonData cloneData = this.SectIonData.Clone();
                // A non-uniform scale is carried by the matrix alone, with a factor of 1.
                cloneData.Scale(1, Matrix3.GetScale(basePoint, scaleVector.X, scaleVector.Y));
                this.SectIonData = cloneData;
            }
        }

        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            // Mirroring has no no-op check; it always records a change.
            SectIonData cloneData = this.SectIonData.Clone();
            cloneData.Mirror(axisStart, axisEnd);
            this.SectIonData = cloneData;
        }

        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            // A zero angle is skipped.
            if (rotateAngle != 0)
            {
                SectIonData cloneData = this.SectIonData.Clone();
                cloneData.Rotate(basePoint, rotateAngle);
                this.SectIonData = cloneData;
            }
        }

        /// <summary>
        /// 完全序列化为字典
        /// </summary>
        /// <param name="dict"></param>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // The labels, ViewDefs and TextStyleName are not written; FromDictionary rebuilds both
            // labels from IndexNumber and TextHeight.
            dict = base.ToDictionary(dict);
            dict.Add("SectStart", SectStart);
            dict.Add("SectEnd", SectEnd);

            dict.Add("SectStartTextLocation", SectStartTextLocation);
            dict.Add("SectEndTextLocation", SectEndTextLocation);
            dict.Add("SectDir", SectDir);

            dict.Add("IndexNumber", IndexNumber);
            dict.Add("TextHeight", TextHeight);
            dict.Add("SectDepth", SectDepth);
            return dict;
        }

        /// <summary>
        /// 完全从字典序列化
        /// </summary>
        /// <param name="dict"></param>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // Loading writes into the existing data object directly, so no change events fire.
            SectIonData.SectStart = props.GetVector2("SectStart");
            SectIonData.SectEnd = props.GetVector2("SectEnd");

            SectIonData.SectDir = props.GetVector2("SectDir");

            SectIonData.SectStartTextLocation = props.GetVector2("SectStartTextLocation");
            SectIonData.SectEndTextLocation = props.GetVector2("SectEndTextLocation");

            indexNumber = props.GetString("IndexNumber");
            textHeight = props.GetDouble("TextHeight");
            SectDepth = props.GetDouble("SectDepth");

            // New label texts are created through the Document with the active text style, not any
            // saved style, and centred alignment. Their Location is not set here.
            SectStartText = Document.CreateObject<LcText>();
            SectStartText.TextString = IndexNumber;
            // Uses the same factor of 100 as the TextHeight setter.
            SectStartText.Height = TextHeight * 100;
            SectStartText.TextStyleName = Document.ActiveTextStyle.StyleName;
            SectStartText.AlignmentMode = Alignment.MiddleCenter;

            SectEndText = Document.CreateObject<LcText>();
            SectEndText.TextString = IndexNumber;
            SectEndText.Height = TextHeight * 100;
            SectEndText.TextStyleName = Document.ActiveTextStyle.StyleName;
            SectEndText.AlignmentMode = Alignment.MiddleCenter;
        }
    }
}
