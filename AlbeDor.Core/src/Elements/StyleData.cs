/*
 * Holds one set of dimension style values as public fields grouped by dimension line, extension
 * line, arrows, centre mark, break, bend, text and scale, and Clone copies them into a new
 * instance. Numeric fields start at -1, enum fields at ByStyle and string fields at null, so a
 * fresh instance has every field at its initial marker. Callers read and write the fields
 * directly; nothing here checks ranges or ties one field to another.
 */
using AlbeDor.Core.Enums;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 样式数据
    /// 样式管理器和标注变量，方便获取
    /// </summary>
    public class StyleData
    {
        //标注线数据
        public string Color_DimensionLine;
        /// <summary>
        /// Line type and line weight are held as strings, not enums, so unlike CenterMarkType or
        /// the text alignment fields they start as null.
        /// </summary>
        public string LineType_DimensionLine;
        public string LineWeight_DimensionLine;
        /// <summary>
        /// -1 marks this value as not overridden.
        /// </summary>
        public double ExceedingMark = -1;                                 //超出标记
        public double BaselineSpacing = -1;                               //基线间距
        /// <summary>
        /// The IsHide_ flags are strings rather than bool, so their initial value is null, not
        /// false; the same holds for IsHide_ExtensionLine1, IsHide_ExtensionLine2 and
        /// IsFixedLength_ExtensionLine.
        /// </summary>
        public string IsHide_Dimension1;
        public string IsHide_Dimension2;

        //尺寸界线数据
        public string Color_ExtensionLine;
        /// <summary>
        /// Each extension line has its own line type field, while colour and line weight are single
        /// fields shared by both.
        /// </summary>
        public string LineType_ExtensionLine1;
        public string LineType_ExtensionLine2;
        public string LineWeight_ExtensionLine;
        /// <summary>
        /// 超出尺寸线
        /// </summary>
        public double ExceedingLength_ExtensionLine = -1;
        /// <summary>
        /// 起点偏移量
        /// </summary>
        public double OffsetLength_ExtensionLine = -1;
        public string IsHide_ExtensionLine1;
        public string IsHide_ExtensionLine2;
        /// <summary>
        /// The flag and the fixed length are separate fields, so setting one leaves the other at
        /// its initial null or -1.
        /// </summary>
        public string IsFixedLength_ExtensionLine;
        public double FixedLength_ExtensionLine = -1;

        //箭头
        public string ArrowType_Start;
        /// <summary>
        /// Start, end and lead arrows each take their own type string but share the one ArrowSize
        /// below.
        /// </summary>
        public string ArrowType_End;
        public string ArrowType_Lead;
        public double ArrowSize = -1;

        //圆心符
        public DimCenterMark CenterMarkType = DimCenterMark.ByStyle;
        public double CenterMarkSize = -1;

        //折断大小
        //比率
        public double BreakSize = -1;

        /// <summary>
        /// 弧长符号
        /// </summary>
        public int ArcStyle = -1;

        //弯折角
        public double BendAngle = -1;
        //弯折高度
        public double BendHeightFactor = -1;

        //标注文字
        public string TextStyle;
        public string TextColor;
        public string TextFillColor;
        public string IsTextBorder;
        public double TextHeight = -1;
        public double FractionHeightScale = -1;
        /// <summary>
        /// The three text placement enums start at ByStyle, as CenterMarkType does above.
        /// </summary>
        public DimVertical TextVertical = DimVertical.ByStyle;
        public DimHorizontal TextHorizontal = DimHorizontal.ByStyle;
        public DimTextDirection TextDirection = DimTextDirection.ByStyle;//文字在尺寸界限外部的方向（左侧，右侧）
        public double TextOffset = -1;

        /// <summary>
        /// 尺寸比例
        /// </summary>
        public double DimScale = -1;

        /// <summary>
        /// 精度
        /// </summary>
        public string Precision;
        /// <summary>
        /// 小数分割符
        /// </summary>
        public char Separator;

        /// <summary>
        /// 标注样式数据
        /// </summary>
        public StyleData() { }

        /// <summary>
        /// 克隆
        /// </summary>
        /// <returns>样式数据</returns>
        public StyleData Clone()
        {
            // Every field is copied one by one; a field added to this class must also be added
            // here, or clones will silently lose it.
            StyleData style = new StyleData();

            //标注线
            style.Color_DimensionLine = Color_DimensionLine == null ? null : Color_DimensionLine;
            // The null check returns the same reference in both branches, so each string field is
            // simply shared with the source; since assigning a string field replaces the
            // reference, a later change to either object does not reach the other.
            style.LineType_DimensionLine = LineType_DimensionLine == null ? null : LineType_DimensionLine;
            style.LineWeight_DimensionLine = LineWeight_DimensionLine == null ? null : LineWeight_DimensionLine;
            style.ExceedingMark = ExceedingMark;
            style.BaselineSpacing = BaselineSpacing;
            style.IsHide_Dimension1 = IsHide_Dimension1 == null ? null : IsHide_Dimension1;
            style.IsHide_Dimension2 = IsHide_Dimension2 == null ? null : IsHide_Dimension2;

            //尺寸界线
            style.Color_ExtensionLine = Color_ExtensionLine == null ? null : Color_ExtensionLine;
            style.LineType_ExtensionLine1 = LineType_ExtensionLine1 == null ? null : LineType_ExtensionLine1;
            style.LineType_ExtensionLine2 = LineType_ExtensionLine2 == null ? null : LineType_ExtensionLine2;
            style.LineWeight_ExtensionLine = LineWeight_ExtensionLine == null ? null : LineWeight_ExtensionLine;
            style.IsHide_ExtensionLine1 = IsHide_ExtensionLine1 == null ? null : IsHide_ExtensionLine1;
            style.IsHide_ExtensionLine2 = IsHide_ExtensionLine2 == null ? null : IsHide_ExtensionLine2;
            style.ExceedingLength_ExtensionLine = ExceedingLength_ExtensionLine;
            style.OffsetLength_ExtensionLine = OffsetLength_ExtensionLine;
            style.IsFixedLength_ExtensionLine = IsFixedLength_ExtensionLine == null ? null : IsFixedLength_ExtensionLine;
            style.FixedLength_ExtensionLine = FixedLength_ExtensionLine;

            //箭头
            style.ArrowType_Start = ArrowType_Start == null ? null : ArrowType_Start;
            style.ArrowType_End = ArrowType_End == null ? null : ArrowType_End;
            style.ArrowType_Lead = ArrowType_Lead == null ? null : ArrowType_Lead;
            // Doubles, ints and enums are copied by value, so the clone's numbers can be changed
            // without touching the source.
            style.ArrowSize = ArrowSize;

            //圆心符
            style.CenterMarkType = CenterMarkType;
            style.CenterMarkSize = CenterMarkSize;

            //折断大小
            style.BreakSize = BreakSize;

            //弧长符号
            style.ArcStyle = ArcStyle;

            //弯折参数
            style.BendAngle = BendAngle;
            style.BendHeightFactor = BendHeightFactor;

            //标注文字
            style.TextStyle = TextStyle == null ? null : TextStyle;
            style.TextColor = TextColor == null ? null : TextColor;
            style.TextFillColor = TextFillColor == null ? null : TextFillColor;
            style.IsTextBorder = IsTextBorder == null ? null : IsTextBorder;
            style.TextHeight = TextHeight;
            style.FractionHeightScale = FractionHeightScale;
            style.TextVertical = TextVertical;
            style.TextHorizontal = TextHorizontal;
            style.TextDirection = TextDirection;
            style.TextOffset = TextOffset;

            style.DimScale = DimScale;
            // Precision is assigned without the null check used for the other strings; the result
            // is the same reference either way.
            style.Precision = Precision;
            // Separator is a char, whose default is '\0', not -1.
            style.Separator = Separator;
            // All fields are strings or value types, so the returned instance holds no mutable
            // state in common with the source.
            return style;
        }
    }
}
