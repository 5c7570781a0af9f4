/*
 * Models a section index symbol: a circle around Location, an index text and a map-name text, with
 * a horizontal divider when both texts are set. Numeric and position values sit in private fields
 * and are changed through SetProps with the PN_ ids, which SetProp turns into before/after change
 * notifications. Values that affect extent also reset the bounding box. ResetTextLocation lays out
 * the texts in unscaled units around Location, while the circle, divider and bounding box use
 * Radius times DimScale. Moving, rotating, scaling and mirroring only relocate Location, and the
 * texts follow through the Location setter.
 */
using AlbeDor.Core.Enums;
using AlbeDor.Core.Text;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 剖面编号
    /// 组成：圆、文字、剖面投影方向
    /// </summary>
    public class DimTextIndex : LcElement
    {
        /// <summary>
        /// 尺寸比例或倍数
        /// 调整比例因子可以成比例的按比例改变该块的所有尺寸
        /// </summary>
        public const int PN_DimScale = 10301;
        /// <summary>
        /// Multiplies Radius for every drawn size. With the default radius 4 and dimScale 100, the
        /// circle radius is 400.
        /// </summary>
        private double dimScale;
        public double DimScale
        {
            get => dimScale;
            set
            {
                // The field is only written inside SetProp, so the change notification is raised
                // there.
                SetProps((PN_DimScale, value));
            }
        }

        /// <summary>
        /// 圆半径
        /// </summary>
        public const int PN_Radius = 10302;
        private double radius;
        public double Radius
        {
            get => radius;
            set
            {
                // After the stored radius changes, text heights and positions are laid out again
                // from the new radius.
                SetProps((PN_Radius, value));
                //设置法测绘文字高度和位置
                ResetTextLocation();
            }
        }

        /// <summary>
        /// 文本高度比例
        /// </summary>
        public const int PN_TextHeightScale = 10303;
        private double textHeightScale;
        public double TextHeightScale
        {
            get => textHeightScale;
            set
            {
                // Only the text heights change here; false keeps the current text positions.
                SetProps((PN_TextHeightScale, value));
                ResetTextLocation(false);
            }
        }

        /// <summary>
        /// 剖面编号位置
        /// Location为投影方向的基点
        /// </summary>
        public const int PN_Location = 10304;
        /// <summary>
        /// Base point of the symbol and centre of the circle. Both texts are positioned relative to
        /// it.
        /// </summary>
        private Vector2 location;
        public Vector2 Location
        {
            get => location; set
            {
                // The offset must be taken before SetProps replaces the field. Otherwise it would
                // be zero and the texts would not move.
                Vector2 vector = value - location;
                SetProps((PN_Location, value));
                // Each text moves by the same offset, so the layout does not need to be
                // recomputed.
                Index.Location += vector;
                MapName.Location += vector;
            }
        }

        /// <summary>
        /// 剖面编号
        /// </summary>
        public LcText Index { get; set; }

        /// <summary>
        /// 剖面编号文本
        /// </summary>
        public string IndexTextString
        {
            get => Index.TextString;
            set
            {
                // A text that becomes empty or non-empty switches between the one-text and
                // two-text layouts, so positions are recomputed.
                Index.TextString = value;
                ResetTextLocation();
            }
        }

        /// <summary>
        /// 图号
        /// </summary>
        public LcText MapName { get; set; }

        /// <summary>
        /// 图号文本
        /// </summary>
        public string MapNameTextString
        {
            get => MapName.TextString;
            set
            {
                // Recomputes the layout for the same reason as IndexTextString.
                MapName.TextString = value;
                ResetTextLocation();
            }
        }

        /// <summary>
        /// Reads only the index text's colour and writes the same colour to both texts.
        /// </summary>
        public string TextColor
        {
            get => Index.Color;
            set
            {
                Index.Color = value;
                MapName.Color = value;
            }
        }

        /// <summary>
        /// 置文字样式
        /// </summary>
        public string IndexTextStyle
        {
            get => Index.TextStyleName;
            set
            {
                Index.TextStyleName = value;
                MapName.TextStyleName = value;
            }
        }

        /// <summary>
        /// 是否隐藏文字
        /// </summary>
        public const int PN_IsHideText = 10305;
        /// <summary>
        /// Stored and exposed as a property, but no method shown here reads it.
        /// </summary>
        private bool isHideText;
        public bool IsHideText
        {
            get => isHideText;
            set
            {
                SetProps((PN_IsHideText, value));
            }
        }

        /// <summary>
        /// Defaults are written straight to the fields, which skips change notifications and
        /// bounding-box resets during construction.
        /// </summary>
        public DimTextIndex() : base()
        {
            this.Type = BuiltinElementType.DimTextIndex;
            dimScale = 100;
            textHeightScale = 0.7;
            radius = 4;
            Index = new LcText();
            Index.AlignmentMode = Alignment.Middle;
            MapName = new LcText();
            MapName.AlignmentMode = Alignment.Middle;
            // Uses the IndexTextStyle and TextColor setters so both texts receive the same colour
            // and style.
            TextColor = ValueFrom.ColorList["白"];
            IndexTextStyle = "_FY_LABEL";
            Layer = "DIM_SYMB";//设置图层位置
        }

        /// <summary>
        /// Setting the fields and texts directly skips the setters' layout, so ResetTextLocation
        /// runs once after all values are in place.
        /// </summary>
        public DimTextIndex(Vector2 location, string indexString, string mapNameString) : this()
        {
            this.location = location;
            Index.TextString = indexString;
            MapName.TextString = mapNameString;
            //调整位置
            ResetTextLocation();
        }

        /// <summary>
        /// 设置编号文字和地图名字的高度和位置
        /// </summary>
        /// <param name="isChangePos">是否修改文字的位置</param>
        private void ResetTextLocation(bool isChangePos = true)
        {
            //剖面编号和图号文本设置
            if (IndexTextString == null || IndexTextString == "")
            {
                // With no index text, the map name is centred on Location at the full diameter
                // times the scale. With radius 4 and scale 0.7, the height is 5.6.
                MapName.Height = radius * 2 * textHeightScale;
                if (isChangePos)
                    MapName.Location = location.Clone();
            }
            else if (MapNameTextString == null || MapNameTextString == "")
            {
                // With no map name, the index text gets the same full-height, centred layout.
                Index.Height = radius * 2 * textHeightScale;
                if (isChangePos)
                    Index.Location = location.Clone();
            }
            else
            {
                // With both texts set, each is half the single-text height and sits half a radius
                // above or below Location. With radius 4 and scale 0.7, each is 2.8 high, at y
                // plus 2 and y minus 2.
                Index.Height = radius * textHeightScale;
                MapName.Height = radius * textHeightScale;
                if (isChangePos)
                {
                    Index.Location = location + radius * 0.5 * Vector2.UnitY;
                    MapName.Location = location - radius * 0.5 * Vector2.UnitY;
                }
            }
        }

        /// <summary>
        /// Copy fills in the values and then Initilize attaches the clone to this element's
        /// Document.
        /// </summary>
        public override LcElement Clone()
        {
            DimTextIndex dimIndex = new DimTextIndex();
            dimIndex.Copy(this);
            dimIndex.Initilize(Document);
            return dimIndex;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            DimTextIndex dimIndex = src as DimTextIndex;
            // Fields are assigned directly to avoid notifications. Location is cloned so the copy
            // does not share the vector with the source.
            this.dimScale = dimIndex.DimScale;
            this.radius = dimIndex.Radius;
            this.textHeightScale = dimIndex.TextHeightScale;
            this.location = dimIndex.Location.Clone();
            // These setters each recompute the layout while values are still half-copied. The
            // ResetTextLocation call at the end settles the final layout.
            this.IndexTextString = dimIndex.IndexTextString;
            this.MapNameTextString = dimIndex.MapNameTextString;
            this.TextColor = dimIndex.TextColor;
            this.IndexTextStyle = dimIndex.IndexTextStyle;
            ResetTextLocation();
        }

        /// <summary>
        /// Both texts are set up through SetText before the shared _FY_LABEL style is checked.
        /// </summary>
        public override void Initilize(LcDocument document)
        {
            base.Initilize(document);
            SetText(Index);
            SetText(MapName);
            // Adds the style only when it is absent, so repeated initialisation does not add a
            // duplicate.
            if (!document.TextStyles.Contains("_FY_LABEL"))
            {
                Create_FY_LABEL(document);
            }
        }

        public override Curve2d[] GetCurves()
        {
            // Draws the circle at the scaled radius, and draws the divider line across the full
            // diameter only when both texts are non-empty. With radius 4 and DimScale 100, the
            // line runs from x minus 400 to x plus 400.
            List <Curve2d> curves = new List<Curve2d>();
            //外部的大圆
            curves.Add(new Circle2d(Location, Radius * DimScale));
            //横线
            if (IndexTextString != null && IndexTextString != "" && MapNameTextString != null && MapNameTextString != "")
                curves.Add(new Line2d(Location.Clone().Add(-Radius * DimScale, 0), Location.Clone().Add(Radius * DimScale, 0)));
            return curves.ToArray();
        }

        public override Box2 GetBoundingBox()
        {
            // A square centred on Location with side twice the scaled radius, enclosing the
            // circle.
            return new Box2( null,  null).SetFromCenterAndSize(Location, new Vector2(Radius * 2 * DimScale, Radius * 2 * DimScale));
        }

        /// <summary>
        /// Tests the shapes in order of cost: first the bounding boxes, then the circle and
        /// divider, and finally each non-empty text.
        /// </summary>
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // Quick rejection, so polygons that cannot reach the symbol skip the curve and text
            // tests.
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }

            //相交或在多边形内
            var curves = GetCurves();

            if (Intersect2d.IsPolygonWithCurves(testPoly.Points, curves.ToList()))
            {
                return true;
            }
            // Text geometry is in unscaled units around Location. The inverse of the DimScale
            // scaling about Location brings the test polygon into that space before the texts test
            // it.
            Polygon2d testPoly1 = testPoly.Clone().ApplyMatrix(Matrix3.GetScale(Location, DimScale).Invert()) as Polygon2d;

            if (IndexTextString != null && IndexTextString != "")
                if (Index.IntersectWithBox(testPoly1, intersectChildren))
                {
                    return true;
                }
            if (MapNameTextString != null && MapNameTextString != "")
                if (MapName.IntersectWithBox(testPoly1, intersectChildren))
                {
                    return true;
                }

            return false;
        }

        /// <summary>
        /// Goes through the Location setter, so both texts shift too and the bounding box is reset.
        /// </summary>
        public override void Translate(double dx, double dy)
        {
            Vector2 vector = new Vector2(dx, dy);
            Location += vector;
        }

        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            // A zero angle returns early without changing anything.
            if (rotateAngle != 0)
            {
                Matrix3 matrix3 = Matrix3.RotateInRadian(rotateAngle, basePoint);
                Vector2 center = Location.Clone().ApplyMatrix3(matrix3);
                _ = center - Location;
                // Only the centre moves around basePoint, and the texts follow by translation. The
                // texts themselves are not rotated.
                this.Location = center;
            }
        }

        /// <summary>
        /// Moves Location by the matrix and multiplies DimScale by the factor, which enlarges the
        /// circle and divider. A factor of exactly 1 leaves everything unchanged.
        /// </summary>
        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            if (scaleFactor != 1)
            {
                Vector2 pos = this.Location.Clone().ApplyMatrix3(matrix3);
                _ = pos - this.Location;
                this.Location = pos;
                DimScale *= scaleFactor;
            }
        }

        /// <summary>
        /// Reflects Location across the axis through the two points. The texts are carried along
        /// unmirrored by the Location setter.
        /// </summary>
        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            Matrix3 matrix3 = Matrix3.GetMirror(axisStart, axisEnd);
            Vector2 pos = this.Location.Clone().ApplyMatrix3(matrix3);
            _ = pos - this.Location;
            this.Location = pos;
        }
        /// <summary>
        /// Returns only the outer circle at the scaled radius. The divider and texts are not
        /// included.
        /// </summary>
        public override List<LcElement> ExplodeLcElement()
        {
            List<LcElement> list = new List<LcElement>
            {
                new LcCircle(Location,Radius * DimScale)
            };
            return list;
        }
        protected override object GetProp(int propId)
        {
            // The base class answers first. A non-null base result takes precedence over the ids
            // below.
            var r = base.GetProp(propId);
            if (r != null)
            {
                return r;
            }
            switch (propId)
            {
                case PN_DimScale:
                    return DimScale;
                case PN_Radius:
                    return Radius;
                case PN_TextHeightScale:
                    return TextHeightScale;
                case PN_Location:
                    return Location;
                case PN_IsHideText:
                    return IsHideText;
            }
            // Unknown ids fall through and return the base result, which is null here.
            return r;
        }

        protected override bool SetProp(int propId, object propVal)
        {
            // Ids the base class handles stop here. The remaining cases cover this element's own
            // PN_ ids.
            if (base.SetProp(propId, propVal))
            {
                return true;
            }

            switch (propId)
            {
                case PN_DimScale:
                    OnPropertyChangedBefore("DimScale", DimScale, propVal);
                    var originalValue_DimScale = this.DimScale;
                    // The cast requires a boxed double; a value boxed as another type, such as
                    // int, throws InvalidCastException.
                    this.dimScale = (double)propVal;
                    OnPropertyChangedAfter("DimScale", originalValue_DimScale, DimScale);
                    // Radius, DimScale and Location set the circle's extent, so those cases reset
                    // the bounding box. TextHeightScale and IsHideText do not.
                    ResetBoundingBox();
                    return true;
                case PN_Radius:
                    OnPropertyChangedBefore("Radius", Radius, propVal);
                    var originalValue_Radius = this.Radius;
                    this.radius = (double)propVal;
                    OnPropertyChangedAfter("Radius", originalValue_Radius, Radius);
                    ResetBoundingBox();
                    return true;
                case PN_TextHeightScale:
                    OnPropertyChangedBefore("TextHeightScale", TextHeightScale, propVal);
                    var originalValue_TextHeightScale = this.TextHeightScale;
                    this.textHeightScale = (double)propVal;
                    OnPropertyChangedAfter("TextHeightScale", originalValue_TextHeightScale, TextHeightScale);
                    return true;
                case PN_Location:
                    OnPropertyChangedBefore("Location", Location, propVal);
                    var originalValue_Location = this.Location;
                    this.location = (Vector2)propVal;
                    OnPropertyChangedAfter("Location", originalValue_Location, Location);
                    ResetBoundingBox();
                    return true;
                case PN_IsHideText:
                    OnPropertyChangedBefore("IsHideText", IsHideText, propVal);
                    var originalValue_IsHideText = this.IsHideText;
                    this.isHideText = (bool)propVal;
                    OnPropertyChangedAfter("IsHideText", originalValue_IsHideText, IsHideText);
                    return true;
            }
            // Returning false tells the caller that the id was not recognised.
            return false;
        }

        /// <summary>
        /// The keys written here are the ones FromDictionary reads back.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("DimScale", DimScale);
            dict.Add("Radius", Radius);
            dict.Add("TextHeightScale", TextHeightScale);
            dict.Add("Location", Location);
            dict.Add("IndexTextString", IndexTextString);
            dict.Add("MapNameTextString", MapNameTextString);
            dict.Add("TextColor", TextColor);
            dict.Add("IndexTextStyle", IndexTextStyle);
            dict.Add("IsHideText", IsHideText);
            return dict;
        }
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // Fields are restored without notifications. The text strings go through their setters
            // so the texts are filled in.
            this.dimScale = props.GetDouble("DimScale");
            this.radius = props.GetDouble("Radius");
            this.textHeightScale = props.GetDouble("TextHeightScale");
            this.location = props.GetVector2("Location");
            // Each setter lays the texts out again with the radius and scale already loaded above.
            // The final ResetTextLocation repeats the layout once every value is set.
            this.IndexTextString = props.GetString("IndexTextString");
            this.MapNameTextString = props.GetString("MapNameTextString");
            this.TextColor = props.GetString("TextColor");
            this.IndexTextStyle = props.GetString("IndexTextStyle");
            this.isHideText = props.GetBool("IsHideText");
            //设置编号文字和地图名字的高度和位置
            ResetTextLocation();
        }

        /// <summary>
        /// 建立剖造符号样式
        /// </summary>
        /// <param name="document"></param>
        public static void Create_FY_LABEL(LcDocument document)
        {
            // Builds the shared text style used by both texts, with a big font enabled for the
            // second font file.
            LcTextStyle ts = new LcTextStyle();
            ts.StyleName = "_FY_LABEL";
            ts.FontFileName = "complex.shx";
            ts.BigFontFileName = "gbcbig.shx";
            ts.IsUsingBigFont = true;
            ts.TextSize = 0;
            ts.WidthFactor = 1;
            // The style is initialised against the document before it is added to the document's
            // style collection.
            ts.Initilize(document);
            document.TextStyles.Add(ts);
        }
    }
}
