/*
 * Models a dimension element whose style values resolve in two layers: a per-element StyleData
 * override when it differs from its unset marker (null, -1, ByStyle or '\0'), otherwise the named
 * DimStyle or the document's active one. Each settable property passes an integer id and value to
 * SetProps, and the matching SetProp case raises before/after change notifications, writes the
 * slot and resets the bounding box. A child LcText shows the measurement from virtual
 * GetMeasurement, formatted by Precision and Separator, unless ReplaceTextString is set.
 * Serialization keeps only overridden slots, and paste/copy hooks recreate missing dimension and
 * text styles in the target document.
 */
namespace AlbeDor.Core.Elements
{
    using System.Collections.Generic;
    using System.Linq;
    using AlbeDor.Core.Enums;
    using AlbeDor.Core.Text;
    using AlbeDor.MathLib;
    using System.Text.RegularExpressions;
    using System;
    using System.Drawing;

    /// <summary>
    /// 标注
    /// </summary>
    public class LcDim : LcElement
    {
        /// <summary>
        /// Child text that draws the dimension string. The constructor creates it, Copy replaces it
        /// with a clone of the source's text, and FromDictionary with the loaded element.
        /// ResetDimText, ResetDimTextString and the TextColor setter write into it without a null
        /// check, so it must exist whenever those run.
        /// </summary>
        public LcText DimText { get; set; }

        /// <summary>
        /// 标注样式
        /// </summary>
        protected LcDimStyle dimStyle;
        /// <summary>
        /// Style that every fallback getter below reads from. It returns the dimStyle cache, which
        /// the PN_DimStyleName case of SetProp fills by name lookup. Otherwise it returns the
        /// document's active dimension style, so an element whose name matched nothing still
        /// resolves against the active style.
        /// </summary>
        public LcDimStyle DimStyle
        {
            get
            {
                if (dimStyle != null)
                    return dimStyle;

                // Reached whenever the cache is null, for instance before any name has been set;
                // Document must already be attached at that point, since it is dereferenced here.
                return Document.ActiveDimStyle;
            }
        }

        /// <summary>
        /// 样式参数，控制特有属性的参数，赋值时 DimStyle 更改时，更新参数
        /// </summary>
        public StyleData StyleData { get; set; }

        #region -----------------【要素数据】-----------------

        #region 【标注数据】

        /// <summary>
        /// Integer ids identify properties for SetProps, GetProp and SetProp. GetProp and SetProp
        /// consult the base class first, so an id here only takes effect when the base does not
        /// claim it. Style ids start at 10100, text and position ids at 10201.
        /// </summary>
        public const int PN_DimData = 10100;
        /// <summary>
        /// Geometry record owned by the element. It also holds the text location that TextLocation
        /// reads and writes, so it has to be assigned before TextLocation is used.
        /// </summary>
        private DimData dimData;
        /// <summary>
        /// Assigning replaces the whole record through SetProp and resets the bounding box.
        /// Changing a member of the returned object instead raises no change notification from this
        /// class.
        /// </summary>
        public DimData DimData
        {
            get { return dimData; }
            set
            {
                // As in every setter here, the value is not stored directly. The id/value pair
                // goes to SetProps, and the backing field is written only in the matching case of
                // SetProp, which refuses null.
                SetProps(new (int, object)[]
                {
                    (PN_DimData, value),
                });
            }
        }

        #endregion

        #region 标注

        /// <summary>
        /// 标注样式名称
        /// </summary>
        public const int PN_DimStyleName = 10101;
        /// <summary>
        /// Name of the dimension style this element follows. Initilize fills it from the active
        /// style when it is still null, and each change through SetProp also refreshes the cached
        /// dimStyle object.
        /// </summary>
        private string dimStyleName;
        public string DimStyleName
        {
            get { return dimStyleName; }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_DimStyleName, value),
                });
            }
        }
        /// <summary>
        /// 标注注释性
        /// </summary>
        public const int PN_Annotation = 10102;
        /// <summary>
        /// Annotative flag. Within this class it is only stored, reported by GetProp and notified
        /// on change; it takes no part in the style fallback.
        /// </summary>
        private bool annotation;
        public bool Annotation
        {
            get { return annotation; }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_Annotation,value)
                });
            }
        }

        #endregion

        #region 标注 --- 标注线

        /// <summary>
        /// 标注线颜色
        /// </summary>
        public const int PN_Color_DimensionLine = 10103;
        /// <summary>
        /// Colour string for the dimension line. A null StyleData slot means "not overridden", so
        /// the style's colour is returned. GetDimensionLineColorValue turns the resolved string
        /// into a packed colour.
        /// </summary>
        public string Color_DimensionLine
        {
            get
            {
                if (StyleData.Color_DimensionLine != null)
                    return StyleData.Color_DimensionLine;
                else 
                    return DimStyle.Color_DimensionLine;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_Color_DimensionLine, value),
                });
            }
        }
        /// <summary>
        /// 标注线线型
        /// </summary>
        public const int PN_LineType_DimensionLine = 10104;
        /// <summary>
        /// Resolved the same way as the colour. GetDimensionLineLineType maps the resulting name to
        /// an LcLineType, or to null for a continuous line.
        /// </summary>
        public string LineType_DimensionLine
        {
            get
            {
                if (StyleData.LineType_DimensionLine != null)
                    return StyleData.LineType_DimensionLine;
                else
                    return DimStyle.LineType_DimensionLine;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_LineType_DimensionLine, value),
                });
            }
        }
        /// <summary>
        /// 标注线线宽
        /// </summary>
        public const int PN_LineWeight_DimensionLine = 10105;
        /// <summary>
        /// Line weights are kept as strings, and null in StyleData again means the style's value
        /// applies.
        /// </summary>
        public string LineWeight_DimensionLine
        {
            get
            {
                if (StyleData.LineWeight_DimensionLine != null)
                    return StyleData.LineWeight_DimensionLine;
                else
                    return DimStyle.LineWeight_DimensionLine;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_LineWeight_DimensionLine, value),
                });
            }
        }
        /// <summary>
        /// 超出标记
        /// </summary>
        public const int PN_ExceedingMark = 10106;
        /// <summary>
        /// Numeric slots use -1 as the unset marker. An override of exactly -1 therefore cannot be
        /// kept: it reads back as the style's value and ToDictionary does not write it.
        /// </summary>
        public double ExceedingMark
        {
            get
            {
                if (StyleData.ExceedingMark != -1)
                    return StyleData.ExceedingMark;
                else
                    return DimStyle.ExceedingMark;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_ExceedingMark, value),
                });
            }
        }
        /// <summary>
        /// 基线间距
        /// </summary>
        public const int PN_BaselineSpacing = 10107;
        /// <summary>
        /// Same -1 marker as ExceedingMark.
        /// </summary>
        public double BaselineSpacing
        {
            get
            {
                if (StyleData.BaselineSpacing != -1)
                    return StyleData.BaselineSpacing;
                else
                    return DimStyle.BaselineSpacing;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_BaselineSpacing, value),
                });
            }
        }
        /// <summary>
        /// 隐藏标注线1
        /// </summary>
        public const int PN_IsHide_Dimension1 = 10108;
        /// <summary>
        /// Boolean overrides are kept as strings so that null can mean unset. SetProp stores
        /// propVal.ToString(), so true becomes "True", which bool.Parse reads back here. Any text
        /// bool.Parse does not accept makes this getter throw FormatException.
        /// </summary>
        public bool IsHide_Dimension1
        {
            get
            {
                if (StyleData.IsHide_Dimension1 != null)
                    return bool.Parse(StyleData.IsHide_Dimension1);
                else
                    return DimStyle.IsHide_Dimension1;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_IsHide_Dimension1, value),
                });
            }
        }
        /// <summary>
        /// 隐藏标注线2
        /// </summary>
        public const int PN_IsHide_Dimension2 = 10109;
        /// <summary>
        /// Same string-backed override as IsHide_Dimension1, kept separately for the second
        /// dimension line so each side can be hidden on its own.
        /// </summary>
        public bool IsHide_Dimension2
        {
            get
            {
                if (StyleData.IsHide_Dimension2 != null)
                    return bool.Parse(StyleData.IsHide_Dimension2);
                else
                    return DimStyle.IsHide_Dimension2;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_IsHide_Dimension2, value),
                });
            }
        }

        #endregion
        #region 标注 ---- 尺寸界限

        /// <summary>
        /// 尺寸界限颜色
        /// </summary>
        public const int PN_Color_ExtensionLine = 10110;
        /// <summary>
        /// One colour covers both extension lines. GetExtensionLineColorValue resolves it the same
        /// way as the dimension-line colour.
        /// </summary>
        public string Color_ExtensionLine
        {
            get
            {
                if (StyleData.Color_ExtensionLine != null)
                    return StyleData.Color_ExtensionLine;
                else
                    return DimStyle.Color_ExtensionLine;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_Color_ExtensionLine, value),
                });
            }
        }
        /// <summary>
        /// 尺寸界限1线型
        /// </summary>
        public const int PN_LineType_ExtensionLine1 = 10111;
        /// <summary>
        /// Line type for the first extension line, read by GetExtensionLine1LineType; it is
        /// independent of the second line's override.
        /// </summary>
        public string LineType_ExtensionLine1
        {
            get
            {
                if (StyleData.LineType_ExtensionLine1 != null)
                    return StyleData.LineType_ExtensionLine1;
                else
                    return DimStyle.LineType_ExtensionLine1;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_LineType_ExtensionLine1, value),
                });
            }
        }
        /// <summary>
        /// 尺寸界限2线型
        /// </summary>
        public const int PN_LineType_ExtensionLine2 = 101112;
        /// <summary>
        /// Line type for the second extension line, read by GetExtensionLine2LineType.
        /// </summary>
        public string LineType_ExtensionLine2
        {
            get
            {
                if (StyleData.LineType_ExtensionLine2 != null)
                    return StyleData.LineType_ExtensionLine2;
                else
                    return DimStyle.LineType_ExtensionLine2;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_LineType_ExtensionLine2, value),
                });
            }
        }
        /// <summary>
        /// 尺寸界限线宽
        /// </summary>
        public const int PN_LineWeight_ExtensionLine = 10113;
        /// <summary>
        /// String-valued weight shared by both extension lines; null in StyleData means the style's
        /// weight is used.
        /// </summary>
        public string LineWeight_ExtensionLine
        {
            get
            {
                if (StyleData.LineWeight_ExtensionLine != null)
                    return StyleData.LineWeight_ExtensionLine;
                else
                    return DimStyle.LineWeight_ExtensionLine;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_LineWeight_ExtensionLine, value),
                });
            }
        }
        /// <summary>
        /// 隐藏尺寸界限1
        /// </summary>
        public const int PN_IsHide_ExtensionLine1 = 10114;
        /// <summary>
        /// String-backed boolean, parsed with bool.Parse like IsHide_Dimension1.
        /// </summary>
        public bool IsHide_ExtensionLine1
        {
            get
            {
                if (StyleData.IsHide_ExtensionLine1 != null)
                    return bool.Parse(StyleData.IsHide_ExtensionLine1);
                else
                    return DimStyle.IsHide_ExtensionLine1;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_IsHide_ExtensionLine1, value),
                });
            }
        }
        /// <summary>
        /// 隐藏尺寸界限2
        /// </summary>
        public const int PN_IsHide_ExtensionLine2 = 10115;
        /// <summary>
        /// Same as IsHide_ExtensionLine1, for the second extension line.
        /// </summary>
        public bool IsHide_ExtensionLine2
        {
            get
            {
                if (StyleData.IsHide_ExtensionLine2 != null)
                    return bool.Parse(StyleData.IsHide_ExtensionLine2);
                else
                    return DimStyle.IsHide_ExtensionLine2;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_IsHide_ExtensionLine2, value),
                });
            }
        }
        /// <summary>
        /// 超出尺寸线
        /// </summary>
        public const int PN_ExceedingLength_ExtensionLine = 10116;
        /// <summary>
        /// -1 in StyleData means the style's length is used.
        /// </summary>
        public double ExceedingLength_ExtensionLine
        {
            get
            {
                if (StyleData.ExceedingLength_ExtensionLine != -1)
                    return StyleData.ExceedingLength_ExtensionLine;
                else
                    return DimStyle.ExceedingLength_ExtensionLine;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_ExceedingLength_ExtensionLine, value),
                });
            }
        }
        /// <summary>
        /// 起点偏移
        /// </summary>
        public const int PN_OffsetLength_ExtensionLine = 10117;
        /// <summary>
        /// -1 in StyleData means the style's offset is used.
        /// </summary>
        public double OffsetLength_ExtensionLine
        {
            get
            {
                if (StyleData.OffsetLength_ExtensionLine != -1)
                    return StyleData.OffsetLength_ExtensionLine;
                else
                    return DimStyle.OffsetLength_ExtensionLine;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_OffsetLength_ExtensionLine, value),
                });
            }
        }
        /// <summary>
        /// 固定长度尺寸界限
        /// </summary>
        public const int PN_IsFixedLength_ExtensionLine = 10118;
        /// <summary>
        /// Switch for FixedLength_ExtensionLine. The switch and the length are separate overrides,
        /// so either can be overridden while the other still follows the style.
        /// </summary>
        public bool IsFixedLength_ExtensionLine
        {
            get
            {
                if (StyleData.IsFixedLength_ExtensionLine != null)
                    return bool.Parse(StyleData.IsFixedLength_ExtensionLine);
                else
                    return DimStyle.IsFixedLength_ExtensionLine;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_IsFixedLength_ExtensionLine, value),
                });
            }
        }
        public const int PN_FixedLength_ExtensionLine = 10119;
        /// <summary>
        /// Only the value is resolved here; whether it is applied is governed by
        /// IsFixedLength_ExtensionLine.
        /// </summary>
        public double FixedLength_ExtensionLine
        {
            get
            {
                if (StyleData.FixedLength_ExtensionLine != -1)
                    return StyleData.FixedLength_ExtensionLine;
                else
                    return DimStyle.FixedLength_ExtensionLine;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_FixedLength_ExtensionLine, value),
                });
            }
        }
        #endregion


        #region 标注 ---- 箭头
        /// <summary>
        /// 起点箭头类型
        /// </summary>
        public const int PN_ArrowType_Start = 10120;
        /// <summary>
        /// Arrow types are names, and null in StyleData means the style's arrow is used. SetProp
        /// stores them with ToString, so a value of any type is accepted.
        /// </summary>
        public string ArrowType_Start
        {
            get
            {
                if (StyleData.ArrowType_Start != null)
                    return StyleData.ArrowType_Start;
                else
                    return DimStyle.ArrowType_Start;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_ArrowType_Start,value),
                });
            }
        }
        /// <summary>
        /// 端点箭头类型
        /// </summary>
        public const int PN_ArrowType_End = 10121;

        /// <summary>
        /// Resolved independently of ArrowType_Start, so the two ends can carry different arrows.
        /// </summary>
        public string ArrowType_End
        {
            get
            {
                if (StyleData.ArrowType_End != null)
                    return StyleData.ArrowType_End;
                else
                    return DimStyle.ArrowType_End;
            }

            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_ArrowType_End,value),
                });
            }
        }
        /// <summary>
        /// 引出线箭头类型
        /// </summary>
        public const int PN_ArrowType_Lead = 10122;
        /// <summary>
        /// Arrow name for a leader, resolved like the other arrow types.
        /// </summary>
        public string ArrowType_Lead
        {
            get
            {
                if (StyleData.ArrowType_Lead != null)
                    return StyleData.ArrowType_Lead;
                else
                    return DimStyle.ArrowType_Lead;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_ArrowType_Lead,value),
                });
            }
        }
        /// <summary>
        /// 箭头大小
        /// </summary>
        public const int PN_ArrowSize = 10123;
        /// <summary>
        /// One size for all arrow types; -1 in StyleData defers to the style.
        /// </summary>
        public double ArrowSize
        {
            get
            {
                if (StyleData.ArrowSize != -1)
                    return StyleData.ArrowSize;
                else
                    return DimStyle.ArrowSize;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_ArrowSize, value),
                });
            }
        }
        #endregion
        #region 标注 ---- 其他
        /// <summary>
        /// 圆心标记类型
        /// </summary>
        public const int PN_CenterMarkType = 10124;
        /// <summary>
        /// Enum slots use ByStyle as their unset marker. While StyleData holds ByStyle, the style's
        /// value is returned; otherwise the override is returned.
        /// </summary>
        public DimCenterMark CenterMarkType
        {
            get
            {
                if (StyleData.CenterMarkType == DimCenterMark.ByStyle)
                    return DimStyle.CenterMarkType;
                else
                    return StyleData.CenterMarkType;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_CenterMarkType, value),
                });
            }
        }
        /// <summary>
        /// 圆心标记大小
        /// </summary>
        public const int PN_CenterMarkSize = 10125;
        /// <summary>
        /// -1 in StyleData defers to the style.
        /// </summary>
        public double CenterMarkSize
        {
            get
            {
                if (StyleData.CenterMarkSize != -1)
                    return StyleData.CenterMarkSize;
                else
                    return DimStyle.CenterMarkSize;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_CenterMarkSize, value),
                });
            }
        }
        /// <summary>
        /// 折断标注
        /// </summary>
        public const int PN_BreakSize = 10126;
        /// <summary>
        /// -1 in StyleData defers to the style.
        /// </summary>
        public double BreakSize
        {
            get
            {
                if (StyleData.BreakSize != -1)
                    return StyleData.BreakSize;
                else
                    return DimStyle.BreakSize;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_BreakSize, value),
                });
            }
        }
        /// <summary>
        /// 弧长符号
        /// </summary>
        public const int PN_ArcStyle = 10127;
        /// <summary>
        /// Written as a conditional expression but resolved like the others. SetProp converts
        /// incoming values with Convert.ToInt32, so setting 1.6 stores 2, and FromDictionary reads
        /// the slot with GetInt.
        /// </summary>
        public double ArcStyle
        {
            get
            {
                return StyleData.ArcStyle == -1 ? DimStyle.ArcStyle : StyleData.ArcStyle;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_ArcStyle, value),
                });
            }
        }
        /// <summary>
        /// 折弯角度
        /// </summary>
        public const int PN_BendAngle = 10128;
        /// <summary>
        /// -1 in StyleData defers to the style. The value is stored as given, with no unit
        /// conversion in this class.
        /// </summary>
        public double BendAngle
        {
            get
            {
                if (StyleData.BendAngle != -1)
                    return StyleData.BendAngle;
                else
                    return DimStyle.BendAngle;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_BendAngle, value),
                });
            }
        }
        /// <summary>
        /// 折弯高度比例
        /// </summary>
        public const int PN_BendHeightFactor = 10129;
        /// <summary>
        /// -1 in StyleData defers to the style.
        /// </summary>
        public double BendHeightFactor
        {
            get
            {
                if (StyleData.BendHeightFactor != -1)
                    return StyleData.BendHeightFactor;
                else
                    return DimStyle.BendHeightFactor;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_BendHeightFactor, value),
                });
            }
        }
        #endregion
        #region 标注 ---- 文字

        /// <summary>
        /// 文本样式名称
        /// </summary>
        public const int PN_TextStyle = 10130;
        /// <summary>
        /// Name of the text style used for the child text; setting it also updates
        /// DimText.TextStyleName inside SetProp. OnParseAfter and SetCopyRelatedObject rely on it
        /// to find or recreate the style in another document.
        /// </summary>
        public string TextStyle
        {
            get
            {
                if (StyleData.TextStyle != null)
                    return StyleData.TextStyle;
                else
                    return DimStyle.TextStyle;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_TextStyle, value),
                });
            }
        }
        /// <summary>
        /// 標注文字颜色
        /// </summary>
        public const int PN_TextColor = 10131;
        /// <summary>
        /// Colour string for the dimension text, taken from the override or the style.
        /// GetDimTextColorValue converts it to a packed colour.
        /// </summary>
        public string TextColor
        {
            get
            {
                if (StyleData.TextColor != null)
                    return StyleData.TextColor;
                else
                    return DimStyle.TextColor;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_TextColor, value),
                });
                // After the override is stored, the resolved colour is copied to the child text at
                // once, so its colour changes without waiting for ResetDimText; DimText must not
                // be null here.
                DimText.Color = TextColor;
            }
        }
        /// <summary>
        /// 标注文字背景色
        /// </summary>
        public const int PN_TextFillColor = 10132;
        /// <summary>
        /// Background colour of the text; null in StyleData defers to the style.
        /// </summary>
        public string TextFillColor
        {
            get
            {
                if (StyleData.TextFillColor != null)
                    return StyleData.TextFillColor;
                else
                    return DimStyle.TextFillColor;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_TextFillColor, value),
                });
            }
        }
        /// <summary>
        /// 文字高度
        /// </summary>
        public const int PN_TextHeight = 10133;
        /// <summary>
        /// Unscaled height. ResetDimText multiplies it by DimScale to get the child text's height.
        /// </summary>
        public double TextHeight
        {
            get
            {
                if (StyleData.TextHeight != -1)
                    return StyleData.TextHeight;
                else
                    return DimStyle.TextHeight;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_TextHeight,value),
                });
            }
        }
        /// <summary>
        /// 分数高度比例
        /// </summary>
        public string FractionType { get; } = "水平";
        public const int PN_FractionHeightScale = 10134;
        /// <summary>
        /// -1 in StyleData defers to the style. FractionType beside it is a fixed read-only value.
        /// </summary>
        public double FractionHeightScale
        {
            get
            {
                if (StyleData.FractionHeightScale != -1)
                    return StyleData.FractionHeightScale;
                else
                    return DimStyle.FractionHeightScale;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_FractionHeightScale,value),
                });
            }
        }
        /// <summary>
        /// 文字边框
        /// </summary>
        public const int PN_IsTextBorder = 10135;
        /// <summary>
        /// String-backed boolean like the hide flags.
        /// </summary>
        public bool IsTextBorder
        {
            get
            {
                if (StyleData.IsTextBorder != null)
                    return bool.Parse(StyleData.IsTextBorder);
                else
                    return DimStyle.IsTextBorder;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_IsTextBorder,value),
                });
            }
        }
        /// <summary>
        /// 垂直方向
        /// </summary>
        private bool usingDefaultTextPosition = true;
        public const int PN_TextVertical = 10136;
        /// <summary>
        /// ByStyle in StyleData defers to the style's vertical placement.
        /// </summary>
        public DimVertical TextVertical
        {
            get
            {
                if (StyleData.TextVertical == DimVertical.ByStyle)
                    return DimStyle.TextVertical;
                else
                    return StyleData.TextVertical;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_TextVertical, value),
                });
            }
        }
        /// <summary>
        /// 水平方向
        /// </summary>
        public const int PN_TextHorizontal = 10137;
        /// <summary>
        /// ByStyle in StyleData defers to the style's horizontal placement.
        /// </summary>
        public DimHorizontal TextHorizontal
        {
            get
            {
                if(StyleData.TextHorizontal == DimHorizontal.ByStyle )
                    return DimStyle.TextHorizontal;
                else
                    return StyleData.TextHorizontal;
            }

            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_TextHorizontal, value),
                });
            }
        }
        /// <summary>
        /// 文字方向
        /// </summary>
        public const int PN_TextDirection = 10138;
        /// <summary>
        /// ByStyle in StyleData defers to the style's text direction.
        /// </summary>
        public DimTextDirection TextDirection
        {
            get
            {
                if (StyleData.TextDirection == DimTextDirection.ByStyle)
                    return DimStyle.TextDirection;
                else
                    return StyleData.TextDirection;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_TextDirection, value),
                });
            }
        }
        /// <summary>
        /// 从尺寸线偏移
        /// </summary>
        public const int PN_TextOffset = 10139;
        /// <summary>
        /// -1 in StyleData defers to the style's offset of the text from the dimension line.
        /// </summary>
        public double TextOffset
        {
            get
            {
                if (StyleData.TextOffset != -1)
                    return StyleData.TextOffset;
                else
                    return DimStyle.TextOffset;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_TextOffset, value),
                });
            }
        }
        #endregion

        #region 标注 ---- 测量值

        /// <summary>
        /// 标注比例
        /// </summary>
        public const int PN_DimScale = 10140;
        /// <summary>
        /// Scale factor that multiplies TextHeight for the child text. Setting it goes through the
        /// virtual ResetDimScale rather than writing StyleData directly, so derived types can react
        /// to the new factor.
        /// </summary>
        public double DimScale
        {
            get
            {
                if (StyleData.DimScale != -1)
                    return StyleData.DimScale;
                else
                    return DimStyle.DimScale;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_DimScale,value),
                });
            }
        }
        /// <summary>
        /// 精度
        /// </summary>
        public const int PN_Precision = 10149;
        /// <summary>
        /// Numeric format string handed to double.ToString when the text is generated: with "0.00",
        /// a measurement of 12.5 becomes "12.50". A null value from both the override and the style
        /// gives the general format.
        /// </summary>
        public string Precision
        {
            get
            {
                if (StyleData.Precision != null)
                    return StyleData.Precision;
                else
                    return DimStyle.Precision;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_Precision,value),
                });
                // The shown text depends on Precision, so it is rebuilt right after the new value
                // is stored; the rebuild writes into DimText.
                ResetDimTextString();
            }
        }
        /// <summary>
        /// 小数分隔符
        /// </summary>
        public const int PN_Separator = 10150;
        /// <summary>
        /// '\0' is the unset marker. The resolved character replaces '.' in the formatted
        /// measurement, so with ',' the text "12.50" becomes "12,50". The '.' being replaced is
        /// whatever double.ToString produced under the current culture.
        /// </summary>
        public char Separator
        {
            get
            {
                if (StyleData.Separator != '\0')
                    return StyleData.Separator;
                else
                    return DimStyle.Separator;
            }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_Separator,value),
                });
                // Rebuilds the text for the same reason as the Precision setter.
                ResetDimTextString();
            }
        }
        #endregion       
        #endregion



        #region -----------------【文本信息】-----------------
        /// <summary>
        /// 文本位置
        /// </summary>
        public const int PN_TextLocation = 10201;
        /// <summary>
        /// Has no field of its own: it reads and writes DimData.TextLocation, so DimData must be
        /// non-null. ResetDimText treats a null location as "not placed yet" and computes one.
        /// </summary>
        public Vector2 TextLocation
        {
            get { return DimData.TextLocation; }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_TextLocation,value),
                });
            }
        }
        /// <summary>
        /// 文本旋转角度（弧度）
        /// </summary>
        public const int PN_TextRotation = 10202;
        private double textRotation;
        /// <summary>
        /// Copied to the child text by ResetDimTextLocation and returned by the base
        /// GetDimTextRoataion. ToDictionary skips it when it is 0.
        /// </summary>
        public double TextRotation
        {
            get { return textRotation; }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_TextRotation,value),
                });
            }
        }
        #endregion

        #region 尺寸标注


        public const int PN_IsTextOutSideLineAlignment = 10203;
        /// <summary>
        /// Starts true. SetProp accepts changes only while UsingDefaultTextPosition is true;
        /// otherwise it returns false without notifying.
        /// </summary>
        private bool isTextOutSideLineAlignment = true;
        public bool IsTextOutSideLineAlignment
        {
            get { return isTextOutSideLineAlignment; }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_IsTextOutSideLineAlignment, value),
                });
            }
        }


        public const int PN_IsTextInLineAlignment = 10204;
        /// <summary>
        /// Starts true and follows the same rule as IsTextOutSideLineAlignment.
        /// </summary>
        private bool isTextInLineAlignment = true;
        public bool IsTextInLineAlignment
        {
            get { return isTextInLineAlignment; }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_IsTextInLineAlignment, value),
                });
            }
        }

        //标注数值
        public double Measurement
        {
            // Delegates to the virtual GetMeasurement, which returns 0 in this class.
            get { return GetMeasurement(); }
        }

        public string AutoTextString
        {
            // Recomputed on every read from Measurement, Precision and Separator; nothing is
            // cached.
            get { return GetAutoTextString(); }
        }
        /// <summary>
        /// 替换标注文字
        /// </summary>
        public const int PN_ReplaceTextString = 10205;
        /// <summary>
        /// The empty string, not null, means "show the measured value". ResetDimText and
        /// ResetDimTextString test for "" exactly, and SetProp refuses null, so the field keeps a
        /// non-null value.
        /// </summary>
        private string replaceTextString = "";
        public string ReplaceTextString
        {
            get { return replaceTextString; }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_ReplaceTextString,value),
                });
            }
        }
        /// <summary>
        /// 强制标注
        /// </summary>
        public const int PN_IsForceDimension = 10206;
        /// <summary>
        /// Stored and notified through SetProp like the other plain fields.
        /// </summary>
        private bool isForceDimension;
        public bool IsForceDimension
        {
            get { return isForceDimension; }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_IsForceDimension,value),
                });
            }
        }
        /// <summary>
        /// 是否采用标准位置（未改变过文字位置）
        /// </summary>
        public const int PN_UsingDefaultTextPosition = 10207;
        /// <summary>
        /// Backed by usingDefaultTextPosition, which starts true. Once it is false, SetProp refuses
        /// changes to both text-alignment flags until it is set back to true.
        /// </summary>
        public bool UsingDefaultTextPosition
        {
            get { return usingDefaultTextPosition; }
            set
            {
                SetProps(new (int, object)[]
                {
                    (PN_UsingDefaultTextPosition, value),
                });
            }
        }
        /// <summary>
        /// 文字位置是否改变过
        /// </summary>
        public bool IsTextPositionChange { get; set; }
        #endregion

        /// <summary>
        /// 子元素
        /// </summary>
        public ElementCollection elements = new ElementCollection();
        /// <summary>
        /// A new element gets a new StyleData and a middle-aligned child text of height 2 in the
        /// "Standard" style. ResetDimText later overwrites the height, style name, colour, layer,
        /// location and rotation from the resolved values.
        /// </summary>
        public LcDim()
        {
            StyleData = new StyleData();

            DimText = new LcText();
            DimText.Height = 2;
            DimText.TextStyleName = "Standard";
            DimText.AlignmentMode = Alignment.Middle;
        }

        /// <summary>
        /// Initilize runs before Copy so the new element already has the source's document when
        /// Copy assigns DimStyleName, whose SetProp case looks the style up in Document.DimStyles.
        /// </summary>
        public override LcElement Clone()
        {
            LcDim dim = new();
            dim.Initilize(Document);
            dim.Copy(this);
            return dim;
        }

        /// <summary>
        /// Copies the shared element state through the base, then the dimension-specific parts: a
        /// cloned child text, the result of StyleData.Clone, the style name and the moved-text
        /// flag. src must be an LcDim, because the result of the as cast is dereferenced without a
        /// check.
        /// </summary>
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            LcDim lcDim = src as LcDim;
            if (lcDim.DimText != null)
                DimText = (LcText)lcDim.DimText.Clone();

            StyleData =lcDim.StyleData.Clone();

            // The name goes through SetProp, which refreshes the cached style object from this
            // element's document.
            DimStyleName = lcDim.DimStyleName;
            IsTextPositionChange = lcDim.IsTextPositionChange;
        }

        /// <summary>
        /// Attaches the element to a document. A missing style name is taken from the active style
        /// through SetProp, which also caches that style. The child text is given the same document
        /// and this element as its parent.
        /// </summary>
        public override void Initilize(LcDocument document)
        {
            base.Initilize(document);

            if (DimStyleName == null)
            {
                // Document.ActiveDimStyle is read only after base.Initilize(document) has run.
                DimStyleName = Document.ActiveDimStyle.Name;
            }

            // The child text is pointed at the same document, with this element as its parent.
            DimText.Document = document;
            DimText.Parent = this;
        }

        /// <summary>
        /// 为了显示时能第一时间能看到文本
        /// </summary>
        /// <param name="parent"></param>
        public override void OnInsertBefore(ILcCollection parent)
        {
            base.OnInsertBefore(parent);
            // Only an element without a parent rebuilds its text here. ResetDimText computes a
            // default text location when none is stored and copies the resolved style values into
            // DimText.
            if (this.Parent == null)
                ResetDimText();
        }

        /// <summary>
        /// For style ids this returns the raw StyleData slot, not the resolved value, so an unset
        /// override comes back as its marker (null, -1, ByStyle or '\0') rather than the style's
        /// value. Ids that neither the base nor this switch handles give null.
        /// </summary>
        protected override object GetProp(int propId)
        {
            // The base class is asked first and any non-null answer wins, so an id that the base
            // also serves never reaches this switch.
            object ret = base.GetProp(propId);
            if (ret != null)
                return ret;

            switch (propId)
            {
                case PN_DimData:
                    // Plain-field ids return the current value through the matching property.
                    return DimData;
                case PN_DimStyleName:
                    return DimStyleName;
                case PN_Annotation:
                    return Annotation;
                //标注线
                case PN_Color_DimensionLine:
                    // From here to the separator, each case returns the StyleData slot directly.
                    return StyleData.Color_DimensionLine;
                case PN_LineType_DimensionLine:
                    return StyleData.LineType_DimensionLine;
                case PN_LineWeight_DimensionLine:
                    return StyleData.LineWeight_DimensionLine;
                case PN_ExceedingMark:
                    return StyleData.ExceedingMark;
                case PN_BaselineSpacing:
                    return StyleData.BaselineSpacing;
                case PN_IsHide_Dimension1:
                    return StyleData.IsHide_Dimension1;
                case PN_IsHide_Dimension2:
                    return StyleData.IsHide_Dimension2;
                //尺寸界限
                case PN_Color_ExtensionLine:
                    return StyleData.Color_ExtensionLine;
                case PN_LineType_ExtensionLine1:
                    return StyleData.LineType_ExtensionLine1;
                case PN_LineType_ExtensionLine2:
                    return StyleData.LineType_ExtensionLine2;
                case PN_LineWeight_ExtensionLine:
                    return StyleData.LineWeight_ExtensionLine;
                case PN_IsHide_ExtensionLine1:
                    return StyleData.IsHide_ExtensionLine1;
                case PN_IsHide_ExtensionLine2:
                    return StyleData.IsHide_ExtensionLine2;
                case PN_ExceedingLength_ExtensionLine:
                    return StyleData.ExceedingLength_ExtensionLine;
                case PN_OffsetLength_ExtensionLine:
                    return StyleData.OffsetLength_ExtensionLine;
                case PN_IsFixedLength_ExtensionLine:
                    return StyleData.IsFixedLength_ExtensionLine;
                case PN_FixedLength_ExtensionLine:
                    return StyleData.FixedLength_ExtensionLine;
                //箭头
                case PN_ArrowType_Start:
                    return StyleData.ArrowType_Start;
                case PN_ArrowType_End:
                    return StyleData.ArrowType_End;
                case PN_ArrowType_Lead:
                    return StyleData.ArrowType_Lead;
                case PN_ArrowSize:
                    return StyleData.ArrowSize;
                //其他
                case PN_CenterMarkType:
                    return StyleData.CenterMarkType;
                case PN_CenterMarkSize:
                    return StyleData.CenterMarkSize;
                case PN_BreakSize:
                    return StyleData.BreakSize;
                case PN_ArcStyle:
                    return StyleData.ArcStyle;
                case PN_BendAngle:
                    return StyleData.BendAngle;
                case PN_BendHeightFactor:
                    return StyleData.BendHeightFactor;
                //文字
                case PN_TextStyle:
                    return StyleData.TextStyle;
                case PN_TextColor:
                    return StyleData.TextColor;
                case PN_TextFillColor:
                    return StyleData.TextFillColor;
                case PN_TextHeight:
                    return StyleData.TextHeight;
                case PN_FractionHeightScale:
                    return StyleData.FractionHeightScale;
                case PN_TextVertical:
                    return StyleData.TextVertical;
                case PN_TextHorizontal:
                    return StyleData.TextHorizontal;
                case PN_TextDirection:
                    return StyleData.TextDirection;
                case PN_IsTextBorder:
                    return StyleData.IsTextBorder;
                case PN_TextOffset:
                    return StyleData.TextOffset;
                //测量值
                case PN_DimScale:
                    return StyleData.DimScale;
                case PN_Precision:
                    return StyleData.Precision;
                case PN_Separator:
                    return StyleData.Separator;

                case PN_TextLocation:
                    // Read through DimData, so DimData must be set for this id.
                    return TextLocation;
                case PN_TextRotation:
                    return TextRotation;
                case PN_IsTextOutSideLineAlignment:
                    return IsTextOutSideLineAlignment;
                case PN_IsTextInLineAlignment:
                    return IsTextInLineAlignment;
                case PN_ReplaceTextString:
                    return ReplaceTextString;
                case PN_UsingDefaultTextPosition:
                    return UsingDefaultTextPosition;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns true when the base or a case below handled the id. Each case captures the old
        /// value, calls OnPropertyChangedBefore, stores the value, then calls
        /// OnPropertyChangedAfter. The cases that break out of the switch all end with
        /// ResetBoundingBox.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            // A null value is refused for every id, base ones included, so a string override
            // cannot be cleared back to null through this method; the previous value stays.
            if (propVal == null)
                return false;

            // The base class gets the first chance, and an id it accepts is not processed again
            // here.
            if (base.SetProp(propId, propVal))
                return true;

            switch (propId)
            {
                case PN_DimData:
                    // The before notification receives the current record and the proposed value;
                    // the after notification receives the old record and the one now stored.
                    OnPropertyChangedBefore("DimData", DimData, propVal);
                    var oldDimData = DimData;
                    dimData = propVal as DimData;
                    OnPropertyChangedAfter("DimData", oldDimData, DimData);
                    ResetBoundingBox();
                    break;
                case PN_DimStyleName:
                    OnPropertyChangedBefore("DimStyleName", DimStyleName, propVal);
                    string oldDimStyleName = DimStyleName;
                    dimStyleName = propVal.ToString();
                    // Caches the style object for the new name. DimStyle reads this cache and
                    // falls back to the active style when it is null.
                    dimStyle = Document.DimStyles.GetByName(DimStyleName);
                    OnPropertyChangedAfter("DimStyleName", oldDimStyleName, DimStyleName);
                    break;
                case PN_Annotation:
                    OnPropertyChangedBefore("Annotation", Annotation, propVal);
                    bool oldAnnotation = Annotation;
                    // (bool) unboxes, so only a boxed bool is accepted here.
                    annotation = (bool)propVal;
                    OnPropertyChangedAfter("Annotation", oldAnnotation, Annotation);
                    break;
                //标注线

                case PN_Color_DimensionLine:
                    var Color_DimensionLine_old = StyleData.Color_DimensionLine;
                    OnPropertyChangedBefore("Color_DimensionLine", Color_DimensionLine_old, propVal);
                    // String slots are cast with (string), so a value of another type throws
                    // InvalidCastException. The after notification receives the raw propVal rather
                    // than a value read back.
                    StyleData.Color_DimensionLine = (string)propVal;
                    OnPropertyChangedAfter("Color_DimensionLine", Color_DimensionLine_old, propVal);
                    break;
                case PN_LineType_DimensionLine:
                    var LineType_DimensionLine_old = StyleData.LineType_DimensionLine;
                    OnPropertyChangedBefore("LineType_DimensionLine", LineType_DimensionLine_old, propVal);
                    StyleData.LineType_DimensionLine = (string)propVal;
                    OnPropertyChangedAfter("LineType_DimensionLine", LineType_DimensionLine_old, propVal);
                    break;
                case PN_LineWeight_DimensionLine:
                    var LineWeight_DimensionLine_old = StyleData.LineWeight_DimensionLine;
                    OnPropertyChangedBefore("LineWeight_DimensionLine", LineWeight_DimensionLine_old, propVal);
                    StyleData.LineWeight_DimensionLine = (string)propVal;
                    OnPropertyChangedAfter("LineWeight_DimensionLine", LineWeight_DimensionLine_old, propVal);
                    break;
                case PN_ExceedingMark:
                    var ExceedingMark_old = StyleData.ExceedingMark;
                    OnPropertyChangedBefore("ExceedingMark", ExceedingMark_old, propVal);
                    // (double) unboxes, so the value must be a boxed double: a boxed int such as 5
                    // throws InvalidCastException instead of becoming 5.0.
                    StyleData.ExceedingMark = (double)propVal;
                    OnPropertyChangedAfter("ExceedingMark", ExceedingMark_old, propVal);
                    break;
                case PN_BaselineSpacing:
                    var BaselineSpacing_old = StyleData.BaselineSpacing;
                    OnPropertyChangedBefore("BaselineSpacing", BaselineSpacing_old, propVal);
                    StyleData.BaselineSpacing = (double)propVal;
                    OnPropertyChangedAfter("BaselineSpacing", BaselineSpacing_old, propVal);
                    break;
                case PN_IsHide_Dimension1:
                    var IsHide_Dimension1_old = StyleData.IsHide_Dimension1;
                    OnPropertyChangedBefore("IsHide_Dimension1", IsHide_Dimension1_old, propVal);
                    // Stored as text: true becomes "True", the form that bool.Parse reads back in
                    // the getter.
                    StyleData.IsHide_Dimension1 = propVal.ToString();
                    OnPropertyChangedAfter("IsHide_Dimension1", IsHide_Dimension1_old, propVal);
                    break;
                case PN_IsHide_Dimension2:
                    var IsHide_Dimension2_old = StyleData.IsHide_Dimension2;
                    OnPropertyChangedBefore("IsHide_Dimension2", IsHide_Dimension2_old, propVal);
                    StyleData.IsHide_Dimension2 = propVal.ToString();
                    OnPropertyChangedAfter("IsHide_Dimension2", IsHide_Dimension2_old, propVal);
                    break;
                //尺寸界限
                case PN_Color_ExtensionLine:
                    var Color_ExtensionLine_old = StyleData.Color_ExtensionLine;
                    OnPropertyChangedBefore("Color_ExtensionLine", Color_ExtensionLine_old, propVal);
                    StyleData.Color_ExtensionLine = (string)propVal;
                    OnPropertyChangedAfter("Color_ExtensionLine", Color_ExtensionLine_old, propVal);
                    break;
                case PN_LineType_ExtensionLine1:
                    var LineType_ExtensionLine1_old = StyleData.LineType_ExtensionLine1;
                    OnPropertyChangedBefore("LineType_ExtensionLine1", LineType_ExtensionLine1_old, propVal);
                    StyleData.LineType_ExtensionLine1 = (string)propVal;
                    OnPropertyChangedAfter("LineType_ExtensionLine1", LineType_ExtensionLine1_old, propVal);
                    break;
                case PN_LineType_ExtensionLine2:
                    var LineType_ExtensionLine2_old = StyleData.LineType_ExtensionLine2;
                    OnPropertyChangedBefore("LineType_ExtensionLine2", LineType_ExtensionLine2_old, propVal);
                    StyleData.LineType_ExtensionLine2 = (string)propVal;
                    OnPropertyChangedAfter("LineType_ExtensionLine2", LineType_ExtensionLine2_old, propVal);
                    break;
                case PN_LineWeight_ExtensionLine:
                    var LineWeight_ExtensionLine_old = StyleData.LineWeight_ExtensionLine;
                    OnPropertyChangedBefore("LineWeight_ExtensionLine", LineWeight_ExtensionLine_old, propVal);
                    StyleData.LineWeight_ExtensionLine = (string)propVal;
                    OnPropertyChangedAfter("LineWeight_ExtensionLine", LineWeight_ExtensionLine_old, propVal);
                    break;
                case PN_IsHide_ExtensionLine1:
                    var IsHide_ExtensionLine1_old = StyleData.IsHide_ExtensionLine1;
                    OnPropertyChangedBefore("IsHide_ExtensionLine1", IsHide_ExtensionLine1_old, propVal);
                    StyleData.IsHide_ExtensionLine1 = propVal.ToString();
                    OnPropertyChangedAfter("IsHide_ExtensionLine1", IsHide_ExtensionLine1_old, propVal);

                    break;
                case PN_IsHide_ExtensionLine2:
                    var IsHide_ExtensionLine2_old = StyleData.IsHide_ExtensionLine2;
                    OnPropertyChangedBefore("IsHide_ExtensionLine2", IsHide_ExtensionLine2_old, propVal);
                    StyleData.IsHide_ExtensionLine2 = propVal.ToString();
                    OnPropertyChangedAfter("IsHide_ExtensionLine2", IsHide_ExtensionLine2_old, propVal);
                    break;
                case PN_ExceedingLength_ExtensionLine:
                    var ExceedingLength_ExtensionLine_old = StyleData.ExceedingLength_ExtensionLine;
                    OnPropertyChangedBefore("ExceedingLength_ExtensionLine", ExceedingLength_ExtensionLine_old, propVal);
                    StyleData.ExceedingLength_ExtensionLine = (double)propVal;
                    OnPropertyChangedAfter("ExceedingLength_ExtensionLine", ExceedingLength_ExtensionLine_old, propVal);
                    break;
                case PN_OffsetLength_ExtensionLine:
                    var OffsetLength_ExtensionLine_old = StyleData.OffsetLength_ExtensionLine;
                    OnPropertyChangedBefore("OffsetLength_ExtensionLine", OffsetLength_ExtensionLine_old, propVal);
                    StyleData.OffsetLength_ExtensionLine = (double)propVal;
                    OnPropertyChangedAfter("OffsetLength_ExtensionLine", OffsetLength_ExtensionLine_old, propVal);
                    break;
                case PN_IsFixedLength_ExtensionLine:
                    var IsFixedLength_ExtensionLine_old = StyleData.IsFixedLength_ExtensionLine;
                    OnPropertyChangedBefore("IsFixedLength_ExtensionLine", IsFixedLength_ExtensionLine_old, propVal);
                    // Same text storage as the hide flags, so the getter's bool.Parse accepts it.
                    StyleData.IsFixedLength_ExtensionLine = propVal.ToString();
                    OnPropertyChangedAfter("IsFixedLength_ExtensionLine", IsFixedLength_ExtensionLine_old, propVal);
                    break;
                case PN_FixedLength_ExtensionLine:
                    var FixedLength_ExtensionLine_old = StyleData.FixedLength_ExtensionLine;
                    OnPropertyChangedBefore("FixedLength_ExtensionLine", FixedLength_ExtensionLine_old, propVal);
                    StyleData.FixedLength_ExtensionLine = (double)propVal;
                    OnPropertyChangedAfter("FixedLength_ExtensionLine", FixedLength_ExtensionLine_old, propVal);
                    break;
                //标注箭头
                case PN_ArrowType_Start:
                    var ArrowType_Start_old = StyleData.ArrowType_Start;
                    OnPropertyChangedBefore("ArrowType_Start", ArrowType_Start_old, propVal);
                    // Uses ToString rather than a cast, so any non-null value is accepted and
                    // stored as its text.
                    StyleData.ArrowType_Start = propVal.ToString();
                    OnPropertyChangedAfter("ArrowType_Start", ArrowType_Start_old, propVal);
                    break;
                case PN_ArrowType_End:
                    var ArrowType_End_old = StyleData.ArrowType_End;
                    OnPropertyChangedBefore("ArrowType_End", ArrowType_End_old, propVal);
                    StyleData.ArrowType_End = propVal.ToString();
                    OnPropertyChangedAfter("ArrowType_End", ArrowType_End_old, propVal);
                    break;
                case PN_ArrowType_Lead:
                    var ArrowType_Lead_old = StyleData.ArrowType_Lead;
                    OnPropertyChangedBefore("ArrowType_Lead", ArrowType_Lead_old, propVal);
                    StyleData.ArrowType_Lead = propVal.ToString();
                    OnPropertyChangedAfter("ArrowType_Lead", ArrowType_Lead_old, propVal);
                    break;
                case PN_ArrowSize:
                    var ArrowSize_old = StyleData.ArrowSize;
                    OnPropertyChangedBefore("ArrowSize", ArrowSize_old, propVal);
                    StyleData.ArrowSize = (double)propVal;
                    OnPropertyChangedAfter("ArrowSize", ArrowSize_old, propVal);
                    break;
                //其他
                case PN_CenterMarkType:
                    var CenterMarkType_old = StyleData.CenterMarkType;
                    OnPropertyChangedBefore("CenterMarkType", CenterMarkType_old, propVal);
                    // The enum cast unboxes, so the value has to be the enum itself or a boxed
                    // value of its underlying type.
                    StyleData.CenterMarkType = (DimCenterMark)propVal;
                    OnPropertyChangedAfter("CenterMarkType", CenterMarkType_old, propVal);
                    break;
                case PN_CenterMarkSize:
                    var CenterMarkSize_old = StyleData.CenterMarkSize;
                    OnPropertyChangedBefore("CenterMarkSize", CenterMarkSize_old, propVal);
                    StyleData.CenterMarkSize = (double)propVal;
                    OnPropertyChangedAfter("CenterMarkSize", CenterMarkSize_old, propVal);
                    break;
                case PN_BreakSize:
                    var BreakSize_old = StyleData.BreakSize;
                    OnPropertyChangedBefore("BreakSize", BreakSize_old, propVal);
                    StyleData.BreakSize = (double)propVal;
                    OnPropertyChangedAfter("BreakSize", BreakSize_old, propVal);
                    break;
                case PN_ArcStyle:
                    var ArcStyle_old = StyleData.ArcStyle;
                    OnPropertyChangedBefore("ArcStyle", ArcStyle_old, propVal);
                    // Convert.ToInt32 accepts any numeric type or numeric string and rounds
                    // fractional values, unlike the unboxing casts used elsewhere.
                    StyleData.ArcStyle = Convert.ToInt32(propVal);
                    OnPropertyChangedAfter("ArcStyle", ArcStyle_old, propVal);
                    break;
                case PN_BendAngle:
                    var BendAngle_old = StyleData.BendAngle;
                    OnPropertyChangedBefore("BendAngle", BendAngle_old, propVal);
                    StyleData.BendAngle = (double)propVal;
                    OnPropertyChangedAfter("BendAngle", BendAngle_old, propVal);
                    break;
                case PN_BendHeightFactor:
                    var BendHeightFactor_old = StyleData.BendHeightFactor;
                    OnPropertyChangedBefore("BendHeightFactor", BendHeightFactor_old, propVal);
                    StyleData.BendHeightFactor = (double)propVal;
                    OnPropertyChangedAfter("BendHeightFactor", BendHeightFactor_old, propVal);
                    break;
                //文字
                case PN_TextStyle:
                    var TextStyle_old = StyleData.TextStyle;
                    OnPropertyChangedBefore("TextStyle", TextStyle_old, propVal);
                    StyleData.TextStyle = (string)propVal;
                    // The child text takes the resolved style name right away. Because the
                    // override was stored on the previous line, that name is the new value.
                    if (DimText != null)
                        DimText.TextStyleName = TextStyle;

                    OnPropertyChangedAfter("TextStyle", TextStyle_old, propVal);
                    break;
                case PN_TextColor:
                    var TextColor_old = StyleData.TextColor;
                    OnPropertyChangedBefore("TextColor", TextColor_old, propVal);
                    // Stored with ToString, so a value of any type is accepted; the setter then
                    // copies the resolved colour into DimText.
                    StyleData.TextColor = propVal.ToString();
                    OnPropertyChangedAfter("TextColor", TextColor_old, propVal);
                    break;
                case PN_TextFillColor:
                    var TextFillColor_old = StyleData.TextFillColor;
                    OnPropertyChangedBefore("TextFillColor", TextFillColor_old, propVal);
                    StyleData.TextFillColor = propVal.ToString();
                    OnPropertyChangedAfter("TextFillColor", TextFillColor_old, propVal);
                    break;
                case PN_TextHeight:
                    var TextHeight_old = StyleData.TextHeight;
                    OnPropertyChangedBefore("TextHeight", TextHeight_old, propVal);
                    StyleData.TextHeight = (double)propVal;
                    OnPropertyChangedAfter("TextHeight", TextHeight_old, propVal);
                    break;
                case PN_FractionHeightScale:
                    var FractionHeightScale_old = StyleData.FractionHeightScale;
                    OnPropertyChangedBefore("FractionHeightScale", FractionHeightScale_old, propVal);
                    StyleData.FractionHeightScale = (double)propVal;
                    OnPropertyChangedAfter("FractionHeightScale", FractionHeightScale_old, propVal);
                    break;
                case PN_TextVertical:
                    var TextVertical_old = StyleData.TextVertical;
                    OnPropertyChangedBefore("TextVertical", TextVertical_old, propVal);
                    // (DimVertical) unboxes like the other enum cases.
                    StyleData.TextVertical = (DimVertical)propVal;
                    OnPropertyChangedAfter("TextVertical", TextVertical_old, propVal);
                    break;
                case PN_TextHorizontal:
                    var TextHorizontal_old = StyleData.TextHorizontal;
                    OnPropertyChangedBefore("TextHorizontal", TextHorizontal_old, propVal);
                    StyleData.TextHorizontal = (DimHorizontal)propVal;
                    OnPropertyChangedAfter("TextHorizontal", TextHorizontal_old, propVal);
                    break;
                case PN_TextDirection:
                    var TextDirection_old = StyleData.TextDirection;
                    OnPropertyChangedBefore("TextDirection", TextDirection_old, propVal);
                    StyleData.TextDirection = (DimTextDirection)propVal;
                    OnPropertyChangedAfter("TextDirection", TextDirection_old, propVal);
                    break;
                case PN_IsTextBorder:
                    var IsTextBorder_old = StyleData.IsTextBorder;
                    OnPropertyChangedBefore("IsTextBorder", IsTextBorder_old, propVal);
                    StyleData.IsTextBorder = propVal.ToString();
                    OnPropertyChangedAfter("IsTextBorder", IsTextBorder_old, propVal);
                    break;
                case PN_TextOffset:
                    var TextOffset_old = StyleData.TextOffset;
                    OnPropertyChangedBefore("TextOffset", TextOffset_old, propVal);
                    StyleData.TextOffset = (double)propVal;
                    OnPropertyChangedAfter("TextOffset", TextOffset_old, propVal);
                    break;
                //尺寸测量

                case PN_DimScale:
                    var DimScale_old = StyleData.DimScale;
                    OnPropertyChangedBefore("DimScale", DimScale_old, propVal);
                    // Storage is delegated to the virtual ResetDimScale so derived dimensions can
                    // react to the new factor; the base version only writes StyleData.DimScale.
                    ResetDimScale((double)propVal);
                    OnPropertyChangedAfter("DimScale", DimScale_old, propVal);
                    break;
                case PN_Precision:
                    var Precision_old = StyleData.Precision;
                    OnPropertyChangedBefore("Precision", Precision_old, propVal);
                    // Only the format string is stored here; the Precision setter rebuilds the
                    // text after SetProps returns.
                    StyleData.Precision = (string)propVal;
                    OnPropertyChangedAfter("Precision", Precision_old, propVal);
                    break;
                case PN_Separator:
                    var Separator_old = StyleData.Separator;
                    OnPropertyChangedBefore("Separator", Separator_old, propVal);
                    // (char) unboxes, so an int character code is not accepted here, although
                    // FromDictionary converts one.
                    StyleData.Separator = (char)propVal;
                    OnPropertyChangedAfter("Separator", Separator_old, propVal);
                    break;

                case PN_TextLocation:
                    OnPropertyChangedBefore("TextLocation", TextLocation, propVal);
                    var oldTextLocation = TextLocation;
                    // Writes into the existing DimData in place rather than replacing the record;
                    // DimData must be non-null.
                    DimData.TextLocation = (Vector2)propVal;
                    OnPropertyChangedAfter("TextLocation", oldTextLocation, TextLocation);
                    break;

                case PN_TextRotation:
                    // Text rotation is stored on the element itself, not in StyleData, so it never
                    // falls back to the style.
                    OnPropertyChangedBefore("TextRotation", TextRotation, propVal);
                    var oldTextRotation = TextRotation;
                    textRotation = (double)propVal;
                    OnPropertyChangedAfter("TextRotation", oldTextRotation, TextRotation);
                    break;

                case PN_IsTextOutSideLineAlignment:
                    // Alignment flags are frozen once the text has left its default position. The
                    // method returns false before any notification, and the bounding box is left
                    // alone.
                    if (UsingDefaultTextPosition == false)
                    {
                        return false;
                    }
                    OnPropertyChangedBefore("IsTextOutSideLineAlignment", IsTextOutSideLineAlignment, propVal);
                    bool oldIsTextOutLine = IsTextOutSideLineAlignment;
                    isTextOutSideLineAlignment = (bool)propVal;
                    OnPropertyChangedAfter("IsTextOutSideLineAlignment", oldIsTextOutLine, IsTextOutSideLineAlignment);
                    break;

                case PN_IsTextInLineAlignment:
                    if (UsingDefaultTextPosition == false)
                    {
                        return false;
                    }
                    OnPropertyChangedBefore("IsTextInLineAlignment", IsTextInLineAlignment, propVal);
                    bool oldIsTextInLine = IsTextInLineAlignment;
                    isTextInLineAlignment = (bool)propVal;
                    OnPropertyChangedAfter("IsTextInLineAlignment", oldIsTextInLine, IsTextInLineAlignment);
                    break;

                case PN_ReplaceTextString:
                    OnPropertyChangedBefore("ReplaceTextString", ReplaceTextString, propVal);
                    var oldTextString = ReplaceTextString;
                    replaceTextString = (string)propVal;
                    // The child text is refreshed between the two notifications, so handlers of
                    // the after event already see the new string.
                    ResetDimTextString();

                    OnPropertyChangedAfter("ReplaceTextString", oldTextString, ReplaceTextString);
                    break;
                case PN_IsForceDimension:
                    // Stored on the element itself, not in StyleData.
                    OnPropertyChangedBefore("IsForceDimension", IsForceDimension, propVal);
                    bool oldIsForceDimension = IsForceDimension;
                    isForceDimension = (bool)propVal;
                    OnPropertyChangedAfter("IsForceDimension", oldIsForceDimension, IsForceDimension);
                    break;
                case PN_UsingDefaultTextPosition:
                    OnPropertyChangedBefore("UsingDefaultTextPosition", UsingDefaultTextPosition, propVal);
                    bool isexist = UsingDefaultTextPosition;
                    // Clearing this flag is what freezes the two alignment flags handled above.
                    usingDefaultTextPosition = (bool)propVal;
                    OnPropertyChangedAfter("UsingDefaultTextPosition", isexist, UsingDefaultTextPosition);
                    break;
                default:
                    // Unknown ids return false without resetting the bounding box.
                    return false;
            }

            // Reached by every case that breaks out of the switch, after its after notification.
            ResetBoundingBox();
            return true;
        }

        /// <summary>
        /// Writes only overrides that differ from their unset marker, so a reloaded element keeps
        /// following its dimension style for every slot that was never overridden. Enums and the
        /// separator are written as integers, and the keys are the plain property names that
        /// FromDictionary looks for.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);

            //标注相关
            if (DimText != null)
            {
                // The child text is stored as a nested element under "DimText".
                dict.Add("DimText", DimText);
            }
            // The style name is written on every call, whether or not any override exists.
            dict.Add("DimStyleName", DimStyleName);
            if (StyleData.Color_DimensionLine != null)
            {
                dict.Add("Color_DimensionLine", StyleData.Color_DimensionLine);
            }
            if (StyleData.LineType_DimensionLine != null)
            {
                dict.Add("LineType_DimensionLine", StyleData.LineType_DimensionLine);
            }
            if (StyleData.LineWeight_DimensionLine != null)
            {
                dict.Add("LineWeight_DimensionLine", StyleData.LineWeight_DimensionLine);
            }
            if (StyleData.ExceedingMark != -1)
            {
                dict.Add("ExceedingMark", StyleData.ExceedingMark);
            }
            if (StyleData.BaselineSpacing != -1)
            {
                dict.Add("BaselineSpacing", StyleData.BaselineSpacing);
            }
            if (StyleData.IsHide_Dimension1 != null)
            {
                // Boolean overrides are written as their stored text, such as "True", not as bool
                // values.
                dict.Add("IsHide_Dimension1", StyleData.IsHide_Dimension1);
            }
            if (StyleData.IsHide_Dimension2 != null)
            {
                dict.Add("IsHide_Dimension2", StyleData.IsHide_Dimension2);
            }
            if (StyleData.Color_ExtensionLine != null)
            {
                dict.Add("Color_ExtensionLine", StyleData.Color_ExtensionLine);
            }
            if (StyleData.LineType_ExtensionLine1 != null)
            {
                dict.Add("LineType_ExtensionLine1", StyleData.LineType_ExtensionLine1);
            }
            if (StyleData.LineType_ExtensionLine2 != null)
            {
                dict.Add("LineType_ExtensionLine2", StyleData.LineType_ExtensionLine2);
            }
            if (StyleData.LineWeight_ExtensionLine != null)
            {
                dict.Add("LineWeight_ExtensionLine", StyleData.LineWeight_ExtensionLine);
            }
            if (StyleData.IsHide_ExtensionLine1 != null)
            {
                dict.Add("IsHide_ExtensionLine1", StyleData.IsHide_ExtensionLine1);
            }
            if (StyleData.IsHide_ExtensionLine2 != null)
            {
                dict.Add("IsHide_ExtensionLine2", StyleData.IsHide_ExtensionLine2);
            }
            if (StyleData.ExceedingLength_ExtensionLine != -1)
            {
                dict.Add("ExceedingLength_ExtensionLine", StyleData.ExceedingLength_ExtensionLine);
            }
            if (StyleData.OffsetLength_ExtensionLine != -1)
            {
                dict.Add("OffsetLength_ExtensionLine", StyleData.OffsetLength_ExtensionLine);
            }
            if (StyleData.IsFixedLength_ExtensionLine != null)
            {
                dict.Add("IsFixedLength_ExtensionLine", StyleData.IsFixedLength_ExtensionLine);
            }
            if (StyleData.FixedLength_ExtensionLine != -1)
            {
                dict.Add("FixedLength_ExtensionLine", StyleData.FixedLength_ExtensionLine);
            }
            if (StyleData.ArrowType_Start != null)
            {
                dict.Add("ArrowType_Start", StyleData.ArrowType_Start);
            }
            if (StyleData.ArrowType_End != null)
            {
                dict.Add("ArrowType_End", StyleData.ArrowType_End);
            }
            if (StyleData.ArrowType_Lead != null)
            {
                dict.Add("ArrowType_Lead", StyleData.ArrowType_Lead);
            }
            if (StyleData.ArrowSize != -1)
            {
                dict.Add("ArrowSize", StyleData.ArrowSize);
            }
            if (StyleData.CenterMarkType != DimCenterMark.ByStyle)
            {
                // Enums are written as their integer value; FromDictionary casts the GetInt result
                // back to the enum type.
                dict.Add("CenterMarkType", (int)StyleData.CenterMarkType);
            }
            if (StyleData.CenterMarkSize != -1)
            {
                dict.Add("CenterMarkSize", StyleData.CenterMarkSize);
            }
            if (StyleData.BreakSize != -1)
            {
                dict.Add("BreakSize", StyleData.BreakSize);
            }
            if (StyleData.ArcStyle != -1)
            {
                dict.Add("ArcStyle", StyleData.ArcStyle);
            }
            if (StyleData.BendAngle != -1)
            {
                dict.Add("BendAngle", StyleData.BendAngle);
            }
            if (StyleData.BendHeightFactor != -1)
            {
                dict.Add("BendHeightFactor", StyleData.BendHeightFactor);
            }
            if (StyleData.TextStyle != null)
            {
                dict.Add("TextStyle", StyleData.TextStyle);
            }
            if (StyleData.TextColor != null)
            {
                dict.Add("TextColor", StyleData.TextColor);
            }
            if (StyleData.TextFillColor != null)
            {
                dict.Add("TextFillColor", StyleData.TextFillColor);
            }
            if (StyleData.TextHeight != -1)
            {
                dict.Add("TextHeight", StyleData.TextHeight);
            }
            if (StyleData.FractionHeightScale != -1)
            {
                dict.Add("FractionHeightScale", StyleData.FractionHeightScale);
            }
            if (StyleData.TextVertical != DimVertical.ByStyle)
            {
                dict.Add("TextVertical", (int)StyleData.TextVertical);
            }
            if (StyleData.TextHorizontal != DimHorizontal.ByStyle)
            {
                dict.Add("TextHorizontal", (int)StyleData.TextHorizontal);
            }
            if (StyleData.TextDirection != DimTextDirection.ByStyle)
            {
                dict.Add("TextDirection", (int)StyleData.TextDirection);
            }
            if (StyleData.TextOffset != -1)
            {
                dict.Add("TextOffset", StyleData.TextOffset);
            }
            if (StyleData.DimScale != -1)
            {
                dict.Add("DimScale", StyleData.DimScale);
            }
            if (StyleData.Precision != null)
            {
                dict.Add("Precision", StyleData.Precision);
            }
            if (StyleData.Separator != '\0')
            {
                // The separator is written as its character code (44 for ','), and FromDictionary
                // turns it back with (char).
                dict.Add("Separator", (int)StyleData.Separator);
            }

            //自身相关
            dict.Add("TextLocation", TextLocation);
            // A rotation of 0 is left out. FromDictionary then keeps the field as it is, which is
            // 0 on a new element.
            if (textRotation != 0)
                dict.Add("TextRotation", textRotation);
            return dict;
        }

        /// <summary>
        /// Overrides are written straight into StyleData rather than through the setters, so
        /// loading raises no change notifications and does not touch the bounding box or the child
        /// text. DimStyleName is the one value that goes through SetProp.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            // Seeds the cached style with the document's first dimension style when nothing is
            // cached yet. The DimStyleName assignment below then replaces it with the result of
            // the name lookup.
            if (dimStyle == null && Document != null)
                dimStyle = Document.DimStyles.FirstOrDefault();

            base.FromDictionary(props);

            if (props.ContainsKey("DimText"))
            {
                // The loaded text element replaces the one made by the constructor.
                DimText = props.GetElement<LcText>("DimText", Document);
            }
            // Assigned through SetProp, so a non-null name also refreshes the cached style object.
            DimStyleName = props.GetString("DimStyleName");
            if (props.ContainsKey("Color_DimensionLine"))
            {
                StyleData.Color_DimensionLine = props.GetString("Color_DimensionLine");
            }
            if (props.ContainsKey("LineType_DimensionLine"))
            {
                StyleData.LineType_DimensionLine = props.GetString("LineType_DimensionLine");
            }
            if (props.ContainsKey("LineWeight_DimensionLine"))
            {
                StyleData.LineWeight_DimensionLine = props.GetString("LineWeight_DimensionLine");
            }
            if (props.ContainsKey("ExceedingMark"))
            {
                StyleData.ExceedingMark = props.GetDouble("ExceedingMark");
            }
            if (props.ContainsKey("BaselineSpacing"))
            {
                StyleData.BaselineSpacing = props.GetDouble("BaselineSpacing");
            }
            if (props.ContainsKey("IsHide_Dimension1"))
            {
                StyleData.IsHide_Dimension1 = props.GetString("IsHide_Dimension1");
            }
            if (props.ContainsKey("IsHide_Dimension2"))
            {
                StyleData.IsHide_Dimension2 = props.GetString("IsHide_Dimension2");
            }
            if (props.ContainsKey("Color_ExtensionLine"))
            {
                StyleData.Color_ExtensionLine = props.GetString("Color_ExtensionLine");
            }
            if (props.ContainsKey("LineType_ExtensionLine1"))
            {
                StyleData.LineType_ExtensionLine1 = props.GetString("LineType_ExtensionLine1");
            }
            if (props.ContainsKey("LineType_ExtensionLine2"))
            {
                StyleData.LineType_ExtensionLine2 = props.GetString("LineType_ExtensionLine2");
            }
            if (props.ContainsKey("LineWeight_ExtensionLine"))
            {
                StyleData.LineWeight_ExtensionLine = props.GetString("LineWeight_ExtensionLine");
            }
            if (props.ContainsKey("IsHide_ExtensionLine1"))
            {
                StyleData.IsHide_ExtensionLine1 = props.GetString("IsHide_ExtensionLine1");
            }
            if (props.ContainsKey("IsHide_ExtensionLine2"))
            {
                StyleData.IsHide_ExtensionLine2 = props.GetString("IsHide_ExtensionLine2");
            }
            if (props.ContainsKey("ExceedingLength_ExtensionLine"))
            {
                StyleData.ExceedingLength_ExtensionLine = props.GetDouble("ExceedingLength_ExtensionLine");
            }
            if (props.ContainsKey("OffsetLength_ExtensionLine"))
            {
                StyleData.OffsetLength_ExtensionLine = props.GetDouble("OffsetLength_ExtensionLine");
            }
            if (props.ContainsKey("IsFixedLength_ExtensionLine"))
            {
                StyleData.IsFixedLength_ExtensionLine = props.GetString("IsFixedLength_ExtensionLine");
            }
            if (props.ContainsKey("FixedLength_ExtensionLine"))
            {
                StyleData.FixedLength_ExtensionLine = props.GetDouble("FixedLength_ExtensionLine");
            }
            if (props.ContainsKey("ArrowType_Start"))
            {
                StyleData.ArrowType_Start = props.GetString("ArrowType_Start");
            }
            if (props.ContainsKey("ArrowType_End"))
            {
                StyleData.ArrowType_End = props.GetString("ArrowType_End");
            }
            if (props.ContainsKey("ArrowType_Lead"))
            {
                StyleData.ArrowType_Lead = props.GetString("ArrowType_Lead");
            }
            if (props.ContainsKey("ArrowSize"))
            {
                StyleData.ArrowSize = props.GetDouble("ArrowSize");
            }
            if (props.ContainsKey("CenterMarkType"))
            {
                // The stored integer is cast back to the enum without a range check, so any
                // integer loads.
                StyleData.CenterMarkType = (DimCenterMark)props.GetInt("CenterMarkType");
            }
            if (props.ContainsKey("CenterMarkSize"))
            {
                StyleData.CenterMarkSize = props.GetDouble("CenterMarkSize");
            }
            if (props.ContainsKey("BreakSize"))
            {
                StyleData.BreakSize = props.GetDouble("BreakSize");
            }
            if (props.ContainsKey("ArcStyle"))
            {
                StyleData.ArcStyle = props.GetInt("ArcStyle");
            }
            if (props.ContainsKey("BendAngle"))
            {
                StyleData.BendAngle = props.GetDouble("BendAngle");
            }
            if (props.ContainsKey("BendHeightFactor"))
            {
                StyleData.BendHeightFactor = props.GetDouble("BendHeightFactor");
            }
            if (props.ContainsKey("TextStyle"))
            {
                StyleData.TextStyle = props.GetString("TextStyle");
            }
            if (props.ContainsKey("TextColor"))
            {
                StyleData.TextColor = props.GetString("TextColor");
            }
            if (props.ContainsKey("TextFillColor"))
            {
                StyleData.TextFillColor = props.GetString("TextFillColor");
            }
            if (props.ContainsKey("TextHeight"))
            {
                StyleData.TextHeight = props.GetDouble("TextHeight");
            }
            if (props.ContainsKey("FractionHeightScale"))
            {
                StyleData.FractionHeightScale = props.GetDouble("FractionHeightScale");
            }
            if (props.ContainsKey("TextVertical"))
            {
                StyleData.TextVertical = (DimVertical)props.GetInt("TextVertical");
            }
            if (props.ContainsKey("TextHorizontal"))
            {
                StyleData.TextHorizontal = (DimHorizontal)props.GetInt("TextHorizontal");
            }
            if (props.ContainsKey("TextDirection"))
            {
                StyleData.TextDirection = (DimTextDirection)props.GetInt("TextDirection");
            }
            if (props.ContainsKey("TextOffset"))
            {
                StyleData.TextOffset = props.GetDouble("TextOffset");
            }
            if (props.ContainsKey("DimScale"))
            {
                StyleData.DimScale = props.GetDouble("DimScale");
            }
            if (props.ContainsKey("Precision"))
            {
                StyleData.Precision = props.GetString("Precision");
            }
            if (props.ContainsKey("Separator"))
            {
                // The stored character code becomes the separator again, so 44 becomes ','.
                StyleData.Separator = (char)props.GetInt("Separator");
            }

            if (props.ContainsKey("TextLocation"))
            {
                // The location goes into DimData, which must already exist when this key is
                // present.
                DimData.TextLocation = props.GetVector2("TextLocation");
            }
            if (props.ContainsKey("TextRotation"))
            {
                // Written to the field directly, bypassing SetProp and its notifications.
                textRotation = props.GetDouble("TextRotation");
            }
        }


        /// <summary>
        /// Window-selection test. It first checks cheaply whether the two bounding boxes overlap,
        /// then returns true only when all four corners of this element's box lie inside testPoly,
        /// so a partly covered dimension is not included.
        /// </summary>
        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            var box = this.BoundingBox;
            if (!box.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }

            Vector2[] testBoxPts = new Vector2[] {
                box.LeftTop, box.LeftBottom,
                box.RightBottom, box.RightTop
            };

            // ContainPolygon receives the selection polygon's points and the four corners listed
            // above.
            return Polygon2d.ContainPolygon(testPoly.Points, testBoxPts);
        }

        #region  --------其他-----

        /// <summary>
        /// 取得标注线颜色
        /// </summary>
        /// <returns></returns>
        public uint GetDimensionLineColorValue()
        {
            // Resolves the colour string in order: "ByLayer" takes the layer's colour, "ByBlock"
            // takes GetColorValue, a decimal unsigned integer is returned as is, and text matched
            // by the pattern goes through ColorTranslator.FromHtml. Anything else, null included,
            // gives 0xff000000. For example, "#FF0000" contains '#', which the pattern matches, so
            // FromHtml yields red and its ToArgb value -65536 is cast to 0xFFFF0000. The ByLayer
            // and ByBlock tests are case-sensitive.
            if (Color_DimensionLine == "ByLayer")
            {
                return layerValue.Color;
            }
            else if (Color_DimensionLine == "ByBlock")
            {
                return GetColorValue();
            }

            //16进制的正则表达式
            string pattern = @"([^A-Fa-f0-9]|\s+?)+";
            // uint.TryParse returns false for null, so a null colour falls through to the final
            // branch.
            if (uint.TryParse(Color_DimensionLine, out uint colorValue))
            {
                return colorValue;
            }
            else if (Color_DimensionLine != null && Regex.IsMatch(Color_DimensionLine, pattern))
            {
                //颜色转16进制
                return (uint)
                    System.Drawing.ColorTranslator.FromHtml(Color_DimensionLine).ToArgb();
            }
            else
            {
                // Opaque black in the ARGB layout that ToArgb produces.
                return 0xff000000;
            }

        }

        /// <summary>
        /// 取得标注文字颜色
        /// </summary>
        /// <returns></returns>
        public uint GetDimTextColorValue()
        {
            // Same resolution order as GetDimensionLineColorValue, applied to TextColor. A value
            // such as "255" is returned as the number 255 without further interpretation.
            if (TextColor == "ByLayer")
            {
                return layerValue.Color;
            }
            else if (TextColor == "ByBlock")
            {
                return GetColorValue();
            }

            //16进制的正则表达式
            string pattern = @"([^A-Fa-f0-9]|\s+?)+";
            if (uint.TryParse(TextColor, out uint colorValue))
            {
                return colorValue;
            }
            else if (TextColor != null && Regex.IsMatch(TextColor, pattern))
            {
                //颜色转16进制
                return (uint)
                    System.Drawing.ColorTranslator.FromHtml(TextColor).ToArgb();
            }
            else
            {
                return 0xff000000;
            }

        }

        /// <summary>
        /// 取得尺寸界限颜色
        /// </summary>
        /// <returns></returns>
        public uint GetExtensionLineColorValue()
        {
            // Same resolution order as GetDimensionLineColorValue, applied to the shared
            // extension-line colour.
            if (Color_ExtensionLine == "ByLayer")
            {
                return layerValue.Color;
            }
            else if (Color_ExtensionLine == "ByBlock")
            {
                return GetColorValue();
            }

            //16进制的正则表达式
            string pattern = @"([^A-Fa-f0-9]|\s+?)+";
            if (uint.TryParse(Color_ExtensionLine, out uint colorValue))
            {
                return colorValue;
            }
            else if (Color_ExtensionLine != null && Regex.IsMatch(Color_ExtensionLine, pattern))
            {
                //颜色转16进制
                return (uint)
                    System.Drawing.ColorTranslator.FromHtml(Color_ExtensionLine).ToArgb();
            }
            else
            {
                return 0xff000000;
            }

        }

        /// <summary>
        /// 取得标注线线型对象
        /// </summary>
        /// <returns></returns>
        public LcLineType GetDimensionLineLineType()
        {
            // Returns null for a continuous line and otherwise an LcLineType. Names are compared
            // case-insensitively through ToUpper, except the literal "连续", which must match
            // exactly. "ByLayer" defers to the layer's line-type name, where ByLayer, ByBlock or
            // Continuous also count as continuous; "ByBlock" defers to GetLineType; any other name
            // is looked up in Document.LineTypes. The resolved name must be non-null, because
            // ToUpper is called on it.
            var lineTypes = Document.LineTypes;
            if (LineType_DimensionLine.ToUpper() == "ByLayer".ToUpper())
            {
                string lineTypeName = layerValue?.LineTypeName;
                if (lineTypeName.ToUpper() == "ByLayer".ToUpper() ||
                    lineTypeName.ToUpper() == "ByBlock".ToUpper() ||
                    lineTypeName.ToUpper() == "Continuous".ToUpper() ||
                    lineTypeName == "连续")
                {
                    return null;
                }
                else
                {
                    // The layer's own line-type name is looked up in the document's table.
                    return lineTypes[lineTypeName];
                }
            }
            else if (LineType_DimensionLine.ToUpper() == "ByBlock".ToUpper())
            {
                return GetLineType();
            }
            else if (LineType_DimensionLine.ToUpper() == "Continuous".ToUpper() ||
                LineType_DimensionLine == "连续")
            {
                return null;
            }
            else
            {
                // A named line type such as "DASHED" is looked up as written, without
                // upper-casing.
                return lineTypes[LineType_DimensionLine];
            }
        }

        /// <summary>
        /// Same resolution as GetDimensionLineLineType, applied to LineType_ExtensionLine1.
        /// </summary>
        public LcLineType GetExtensionLine1LineType()
        {
            var lineTypes = Document.LineTypes;
            if (LineType_ExtensionLine1.ToUpper() == "ByLayer".ToUpper())
            {
                string lineTypeName = layerValue?.LineTypeName;
                if (lineTypeName.ToUpper() == "ByLayer".ToUpper() ||
                    lineTypeName.ToUpper() == "ByBlock".ToUpper() ||
                    lineTypeName.ToUpper() == "Continuous".ToUpper() ||
                    lineTypeName == "连续")
                {
                    return null;
                }
                else
                {
                    return lineTypes[lineTypeName];
                }
            }
            else if (LineType_ExtensionLine1.ToUpper() == "ByBlock".ToUpper())
            {
                return GetLineType();
            }
            else if (LineType_ExtensionLine1.ToUpper() == "Continuous".ToUpper() ||
                LineType_ExtensionLine1 == "连续")
            {
                return null;
            }
            else
            {
                return lineTypes[LineType_ExtensionLine1];
            }
        }

        /// <summary>
        /// Same resolution as GetDimensionLineLineType, applied to LineType_ExtensionLine2.
        /// </summary>
        public LcLineType GetExtensionLine2LineType()
        {
            var lineTypes = Document.LineTypes;
            if (LineType_ExtensionLine2.ToUpper() == "ByLayer".ToUpper())
            {
                string lineTypeName = layerValue?.LineTypeName;
                if (lineTypeName.ToUpper() == "ByLayer".ToUpper() ||
                    lineTypeName.ToUpper() == "ByBlock".ToUpper() ||
                    lineTypeName.ToUpper() == "Continuous".ToUpper() ||
                    lineTypeName == "连续")
                {
                    return null;
                }
                else
                {
                    return lineTypes[lineTypeName];
                }
            }
            else if (LineType_ExtensionLine2.ToUpper() == "ByBlock".ToUpper())
            {
                return GetLineType();
            }
            else if (LineType_ExtensionLine2.ToUpper() == "Continuous".ToUpper() ||
                LineType_ExtensionLine2 == "连续")
            {
                return null;
            }
            else
            {
                return lineTypes[LineType_ExtensionLine2];
            }
        }

        /// <summary>
        /// 移动标注文本
        /// </summary>
        /// <returns></returns>
        public virtual Vector2 ResetDimTextLocation()
        {

            // Copies the stored location and rotation into the child text and returns the
            // location, or returns null when there is no child text; derived types may override
            // it.
            if (DimText != null)
            {
                DimText.ResetLocation(this.TextLocation);
                DimText.ResetRotation(this.TextRotation);
                return TextLocation;
            }
            else
                return null;
        }

        /// <summary>
        /// 标注文本初始化
        /// </summary>
        private void ResetDimText()
        {
            // Computes a default location through the virtual GetTextLocation only when none is
            // stored. Assigning TextLocation goes through SetProp, so it writes into DimData and
            // raises change notifications.
            if (TextLocation == null)
            {
                TextLocation = GetTextLocation();
            }

            DimText.TextStyleName = TextStyle;
            // Replacement text wins whenever it is non-empty; otherwise the formatted measurement
            // is shown.
            DimText.TextString = ReplaceTextString == "" ? AutoTextString : ReplaceTextString;
            // With TextHeight 2.5 and DimScale 100, the child text is 250 high.
            DimText.Height = TextHeight * DimScale; //标注像素 = 文字高度 * 比例因子
            DimText.Color = TextColor;
            // The child text is put on the same layer as the dimension.
            DimText.Layer = Layer;
            // Location and rotation come from virtual hooks, so derived types decide where the
            // text sits relative to their geometry.
            DimText.Location = GetDimTextLocation();
            DimText.Rotation = GetDimTextRoataion();
        }

        /// <summary>
        /// Refreshes only the string and leaves location, height and colour untouched; it is called
        /// after Precision, Separator or ReplaceTextString change.
        /// </summary>
        private void ResetDimTextString()
        {
            DimText.TextString = ReplaceTextString == "" ? AutoTextString : ReplaceTextString;
        }

        /// <summary>
        /// 取值获取标注字符串
        /// </summary>
        /// <returns></returns>
        protected virtual string GetAutoTextString()
        {
            //1、直线标注值、半径标注值、对齐标注值
            return Measurement.ToString(Precision).Replace('.', Separator);
        }

        /// <summary>
        /// The base measurement is 0, so a plain LcDim shows 0 formatted by Precision; derived
        /// dimension types supply the real value.
        /// </summary>
        protected virtual double GetMeasurement()
        {
            return 0;
        }

        /// <summary>
        /// 标注文本默认位置
        /// </summary>
        /// <returns></returns>
        protected virtual Vector2 GetTextLocation()
        {
            // Default location used by ResetDimText when none is stored; the base answer is the
            // origin.
            return Vector2.Zero;
        }

        /// <summary>
        /// 文本的坐标，文本中的insert是左下角，而标注里面记录的是中心点，故有此函数
        /// </summary>
        /// <returns></returns>
        protected virtual Vector2 GetDimTextLocation()
        {
            // The base answer is the origin; ResetDimText assigns whatever this returns to
            // DimText.Location.
            return Vector2.Zero;
        }

        /// <summary>
        /// 文本的角度
        /// </summary>
        /// <returns></returns>
        protected virtual double GetDimTextRoataion()
        {
            // The base uses the stored rotation unchanged; derived types can compute it from their
            // geometry instead.
            return TextRotation;
        }


        /// <summary>
        /// 标注因子改变
        /// </summary>
        /// <param name="dimScale"></param>
        protected virtual void ResetDimScale(double dimScale)
        {
            // Only records the factor. It does not refresh the child text's height, which
            // ResetDimText computes as TextHeight times DimScale.
            StyleData.DimScale = dimScale;
        }
        public override void OnRemoveAfter(ILcCollection parent)
        {
            // Base removal runs first. The text-style name used below is the resolved one: the
            // override if set, otherwise the dimension style's.
            base.OnRemoveAfter(parent);
            // Releases this element's use of its text style, when the style still exists in the
            // document.
            var ts = Document.TextStyles.GetTextStyleByName(TextStyle);
            if (ts != null)
                ts.UsedNum--;
        }
        #endregion

        #region	----------【复制粘贴相关】-----
        /// <summary>
        /// （此和SetParseRelationship还不成熟，由于版本问题，可能粘贴不到可以相反的内容）
        /// 标注创建时，相关绑定的默认为此标注样式，但当绑定对象修改标注样式时，因该按文档中创建时的标注样式
        /// 故此方法后应继续判断此文档中是否含有被绑定的标注样式
        /// </summary>
        /// <param name="sourceDoc"></param>
        /// <param name="targetDoc"></param>
        public override void OnParseBefore(LcDocument sourceDoc, LcDocument targetDoc)
        {
            // Adds nothing to the base behaviour; style reconciliation for pasted dimensions
            // happens in OnParseAfter.
            base.OnParseBefore(sourceDoc, targetDoc);
        }

        /// <summary>
        /// 标注创建时，相关绑定的默认为此标注样式，但当绑定对象修改标注样式时，因该按文档中创建时的标注样式
        /// 故此方法应先进行判断，此文档中是否含有被绑定的标注样式，不含则新建，有则不用动
        /// </summary>
        /// <param name="sourceDoc"></param>
        /// <param name="targetDoc"></param>
        public override void OnParseAfter(LcDocument sourceDoc, LcDocument targetDoc, string raplaceOrNot = "")
        {
            {
                // After the base work, any dimension or text style the element names but targetDoc
                // lacks is rebuilt from sourceDoc's style through a ToDictionary/FromDictionary
                // round trip. The new style is initialised against targetDoc, added there and
                // assigned back by name. If sourceDoc has no such style either, the element keeps
                // the name it had.
                base.OnParseAfter(sourceDoc, targetDoc, "");

                //标注粘贴后应做判断，当前文档中是否包含这样的样式，如果包含则不用新建，如果不包含
                if (!targetDoc.DimStyles.Any(l => l.Name == this.DimStyleName))
                {
                    var originDimStyle = sourceDoc.DimStyles
                        .FirstOrDefault(s => s.Name == this.DimStyleName);

                    if (originDimStyle != null)
                    {
                        var propDict = originDimStyle.ToDictionary();
                        LcDimStyle newDimStyle = new LcDimStyle();
                        newDimStyle.FromDictionary(propDict);

                        // The new style is initialised against targetDoc before it is added to
                        // that document's collection.
                        newDimStyle.Initilize(targetDoc);

                        // After the style is added, the name is assigned again through SetProp,
                        // which re-caches the style object and raises change notifications.
                        targetDoc.DimStyles.Add(newDimStyle);

                        //粘贴的标注样式
                        this.DimStyleName = newDimStyle.Name;
                    }
                }

                //文字样式判断
                if (targetDoc.TextStyles.GetTextStyleByName(this.TextStyle) == null)
                {
                    // Text styles are matched through GetTextStyleByName using the resolved
                    // TextStyle name.
                    var originTextStyle = sourceDoc.TextStyles.GetTextStyleByName(this.TextStyle);

                    if (originTextStyle != null)
                    {
                        var propDict = originTextStyle.ToDictionary();
                        LcTextStyle newTextStyle = new LcTextStyle();
                        newTextStyle.FromDictionary(propDict);

                        newTextStyle.Initilize(targetDoc);

                        // After the style is added, the TextStyle assignment below stores its name
                        // as this element's own override, even if the name previously came from
                        // the dimension style, and also updates the child text.
                        targetDoc.TextStyles.Add(newTextStyle);

                        //粘贴的文字样式
                        this.TextStyle = newTextStyle.StyleName;
                    }
                }
            }
        }

        /// <summary>
        /// 获取绑定的关联对象的所有相关参数字典
        /// </summary>
        /// <param name="relatedObjDict"></param>
        /// <returns></returns>
        public override Dictionary<string, Dictionary<string, PropertyObject>> GetCopyRelatedObject(Dictionary<string, Dictionary<string, PropertyObject>> relatedObjDict = null)
        {
            // Adds the dimension-style and text-style definitions under the keys "DimStyleName"
            // and "TextStyle", which SetCopyRelatedObject reads back. Dictionary.Add throws if
            // either key is already present. Both styles are fetched by their resolved names
            // through the collection indexers.
            relatedObjDict = base.GetCopyRelatedObject(relatedObjDict);

            var dimStyle = Document.DimStyles[DimStyleName];
            relatedObjDict.Add("DimStyleName", dimStyle.ToDictionary());

            var textStyle = Document.TextStyles[TextStyle];
            relatedObjDict.Add("TextStyle", textStyle.ToDictionary());

            return relatedObjDict;
        }


        /// <summary>
        /// 标注创建时，相关绑定的默认为此标注样式，但当绑定对象修改标注样式时，因该按文档中创建时的标注样式
        /// 故此方法应先进行判断，此文档中是否含有被绑定的标注样式，不含则新建，有则不用动
        /// </summary>
        /// <param name="relatedObjDict"></param>
        public override void SetCopyRelatedObject(Dictionary<string, Dictionary<string, PropertyObject>> relatedObjDict)
        {
            // Counterpart of GetCopyRelatedObject, run in the receiving document. A style is
            // recreated from its stored dictionary only when the document has none by that name
            // and the dictionary carries one; otherwise the existing style is reused as is.
            base.SetCopyRelatedObject(relatedObjDict);

            //标注样式
            if (Document.DimStyles.Count(l => l.Name == this.DimStyleName) == 0
                && relatedObjDict.TryGetValue("DimStyleName", out Dictionary<string, PropertyObject> dict1))
            {
                // The style is rebuilt from the dictionary, initialised against this element's
                // document and added before the element is pointed at it.
                var dimStyle = new LcDimStyle();
                dimStyle.FromDictionary(dict1);

                dimStyle.Initilize(Document);

                Document.DimStyles.Add(dimStyle);

                //粘贴的标注样式
                this.DimStyleName = dimStyle.Name;
            }

            //文字样式
            if (Document.TextStyles.GetTextStyleByName(this.TextStyle) == null
                && relatedObjDict.TryGetValue("TextStyle", out Dictionary<string, PropertyObject> dict2))
            {
                // Same rebuild for the text style; the TextStyle assignment below then makes its
                // name an override on this element and updates the child text.
                LcTextStyle style = new ();
                style.FromDictionary(dict2);
                style.Initilize(Document);
                Document.TextStyles.Add(style);
                //粘贴的文字样式
                this.TextStyle = style.StyleName;
            }
        }

        #endregion
    }

}
