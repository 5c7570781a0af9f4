/*
 * Describes a text style and keeps a document's styles in a collection indexed both by Id and by
 * case-insensitive name. A style holds its font and big-font files, substitution and missing-font
 * flags, size, width factor, oblique angle and orientation flags. The FontStyle setter keeps Bold
 * and Italic in step with the chosen enum value. ToDictionary and FromDictionary round-trip a
 * subset of the fields, and GetTextStyle copies the drawing-related fields into a TextStyle. The
 * collection starts with two predefined styles and enumerates through its name index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using AlbeDor.MathLib;
using AlbeDor.Core.Enums;

namespace AlbeDor.Core.Text
{
    public class LcTextStyle : LcObject
    {
        public LcTextStyle() { }

        /// <summary>
        /// 临时计算字体显示样式
        /// </summary>
        public string windowStyleName { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string StyleName { get; set; }

        /// <summary>
        /// 大字体文件名
        /// </summary>
        public string BigFontFileName { get; set; }

        /// <summary>
        /// 字体文件名
        /// </summary>
        public string FontFileName { get; set; }

        /// <summary>
        /// 是否缺少了字体文件
        /// </summary>
        public bool IsFontMiss { get; set; }

        /// <summary>
        /// 是否缺少了大字体文件
        /// </summary>
        public bool IsBigFontMiss { get; set; }

        /// <summary>
        /// 是否使用替代字体
        /// </summary>
        public bool IsUseReplaceFont { get; set; }

        /// <summary>
        /// 是否使用替代大字体
        /// </summary>
        public bool IsUseReplaceBigFont { get; set; }

        /// <summary>
        /// 替代字体文件名
        /// </summary>
        public string ReplaceFontFileName { get; set; }

        /// <summary>
        /// 替代大字体文件名
        /// </summary>
        public string ReplaceBigFontFileName { get; set; }

        /// <summary>
        /// 是否使用大字体，关联使用了其他大字体
        /// </summary>
        public bool IsUsingBigFont { get; set; }

        /// <summary>
        /// 是否将此文字对象设为注释性
        /// 注释性：会根据当前视窗的缩放比例自动调整文字大小，保证输出的文字大小始终正确
        /// </summary>
        public bool Annotation { get; set; }

        /// <summary>
        /// 是否按总体比例调整输出的文字大小
        /// 总体比例：如果模型空间中的总体比例为 1:20，则此选项会调整文字大小，以便在布局视图中（打印时）以正确大小显示注释
        /// </summary>
        public bool Mapping { get; set; }

        /// <summary>
        /// 文字对象的高度
        /// </summary>
        public double TextSize { get; set; }

        /// <summary>
        /// 自动计算文字时指定的默认值
        /// </summary>
        public double AutoTextSize { get; set; } = 500;

        /// <summary>
        /// 字体的宽度因子
        /// </summary>
        public double WidthFactor { get; set; } = 1;
        /// <summary>
        /// 反向显示字符串。此选项会沿水平轴翻转文字。可以将反向选项和倒向选项组合使用
        /// </summary>
        public bool UpsideDown { get; set; }

        /// <summary>
        /// 反向显示整个文字对象。此选项沿垂直轴翻转文字
        /// </summary>
        public bool Backward { get; set; }

        /// <summary>
        /// 文字是否垂直排列
        /// </summary>
        public bool Vertical { get; set; }

        /// <summary>
        /// 文字的倾斜角度
        /// </summary>
        public double ObliqueAngle { get; set; }

        /// <summary>
        /// 字体是否加粗，以普通、粗体、斜体等格式显示文字
        /// </summary>
        public bool Bold { get; set; }

        /// <summary>
        /// 字体是否倾斜
        /// </summary>
        public bool Italic { get; set; }

        /// <summary>
        /// This backing value for FontStyle is written only by the setter, so Bold or Italic
        /// assigned directly afterwards can disagree with it.
        /// </summary>
        AlbeDor.Core.Enums.FontStyle fontStyle;

        /// <summary>
        /// 文字的字体样式
        /// </summary>
        public AlbeDor.Core.Enums.FontStyle FontStyle
        {
            set
            {
                // Each of the four named values fixes both Bold and Italic. Any other enum value
                // leaves both flags unchanged but is still stored.
                switch (value)
                {
                    case AlbeDor.Core.Enums.FontStyle.Regular:
                        Bold = false;
                        Italic = false;
                        break;
                    case AlbeDor.Core.Enums.FontStyle.Bold:
                        Bold = true;
                        Italic = false;
                        break;
                    case AlbeDor.Core.Enums.FontStyle.Italic:
                        Bold = false;
                        Italic = true;
                        break;
                    case AlbeDor.Core.Enums.FontStyle.BoldItalic:
                        Bold = true;
                        Italic = true;
                        break;
                }
                fontStyle = value;
            }
            get
            {
                return fontStyle;
            }
        }

        /// <summary>
        /// 用了几个地方，默认样式不允许修改
        /// </summary>
        public int  UsedNum= 0;

        /// <summary>
        /// 字体描述符
        /// </summary>
        public LcFontDescriptor Font { get; set; }


        #region 序列化
        /// <summary>
        /// 对象属性序列化到字典
        /// </summary>
        /// <param name="dict"></param>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // Keys are the property names taken through nameof, so a stored dictionary matches
            // only while those names stay the same.
            dict = base.ToDictionary(dict);
            dict.Add(nameof(StyleName), StyleName);
            dict.Add(nameof(FontFileName), FontFileName);
            // BigFontFileName is written only when it is non-null. FromDictionary checks for the
            // key, so a null value is carried by the key's absence.
            if (BigFontFileName != null)
            {
                dict.Add(nameof(BigFontFileName), BigFontFileName);
            }

            dict.Add(nameof(IsUsingBigFont), IsUsingBigFont);
            // FontStyle is stored as its integer value, alongside the separate Bold and Italic
            // flags.
            dict.Add(nameof(FontStyle), (int)FontStyle);
            dict.Add(nameof(Bold), Bold);
            dict.Add(nameof(Italic), Italic);
            dict.Add(nameof(Annotation), Annotation);
            dict.Add(nameof(Mapping), Mapping);
            dict.Add(nameof(TextSize), TextSize);
            dict.Add(nameof(UpsideDown), UpsideDown);
            dict.Add(nameof(Backward), Backward);
            dict.Add(nameof(Vertical), Vertical);
            dict.Add(nameof(WidthFactor), WidthFactor);
            dict.Add(nameof(ObliqueAngle), ObliqueAngle);
            // The missing-font and replacement-font fields, AutoTextSize, windowStyleName, Font
            // and UsedNum are not written, so FromDictionary leaves them at whatever values the
            // object already holds.
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            StyleName = props.GetString(nameof(StyleName));
            FontFileName = props.GetString(nameof(FontFileName));
            // When the key is absent, BigFontFileName keeps its current value. When the key is
            // present, the value is read through ToString of the stored object rather than
            // GetString.
            if (props.ContainsKey(nameof(BigFontFileName)))
            {
                BigFontFileName = props[nameof(BigFontFileName)].ToString();
            }
            IsUsingBigFont = props.GetBool(nameof(IsUsingBigFont));
            // Setting FontStyle derives Bold and Italic, but the next two lines overwrite both
            // flags with the stored ones, so the stored flags win whenever they differ.
            FontStyle = (AlbeDor.Core.Enums.FontStyle)props.GetInt(nameof(FontStyle));
            Bold = props.GetBool(nameof(Bold));
            Italic = props.GetBool(nameof(Italic));
            Annotation = props.GetBool(nameof(Annotation));
            Mapping = props.GetBool(nameof(Mapping));
            TextSize = props.GetDouble(nameof(TextSize));
            UpsideDown = props.GetBool(nameof(UpsideDown));
            Backward = props.GetBool(nameof(Backward));
            Vertical = props.GetBool(nameof(Vertical));
            WidthFactor = props.GetDouble(nameof(WidthFactor));
            ObliqueAngle = props.GetDouble(nameof(ObliqueAngle));
        }

        #endregion

        /// <summary>
        /// GetTextStyle
        /// </summary>
        /// <param name="txtStyle"></param>
        /// <returns></returns>
        public TextStyle GetTextStyle(TextStyle txtStyle)
        {
            // Fills and returns the caller's own TextStyle instance. StyleName, IsUsingBigFont,
            // the replacement file names and Font are not passed on, so whatever txtStyle held for
            // them stays.
            txtStyle.Annotation = Annotation;
            txtStyle.Mapping = Mapping;
            txtStyle.TextSize = TextSize;
            txtStyle.AutoTextSize = AutoTextSize;
            txtStyle.UpsideDown = UpsideDown;
            txtStyle.Backward = Backward;
            txtStyle.Vertical = Vertical;
            txtStyle.WidthFactor = WidthFactor;
            txtStyle.ObliqueAngle = ObliqueAngle;
            txtStyle.Bold = Bold;
            txtStyle.Italic = Italic;
            txtStyle.FontFileName = FontFileName;
            txtStyle.BigFontFileName = BigFontFileName;
            txtStyle.IsUseReplaceBigFont = IsUseReplaceBigFont;
            txtStyle.IsUseReplaceFont = IsUseReplaceFont;
            txtStyle.IsBigFontMiss = IsBigFontMiss;
            txtStyle.IsFontMiss = IsFontMiss;
            return txtStyle;
        }
    }

    /// <summary>
    /// This is a value type, so assigning to a member through the Font property does not compile. A
    /// modified copy has to be assigned back to Font.
    /// </summary>
    public struct LcFontDescriptor
    {
        /// <summary>
        /// character-set identifier of the font you normally need.
        /// </summary>
        public int CharacterSet { get; set; }

        /// <summary>
        /// PitchAndFamily Specifies the font pitch and font family.
        /// Font pitch occupies bits 0 and 1 of PitchAndFamily.
        /// Bits 0 and 1 can be combined. Font 
        /// families occupy bits 4 through 7 of PitchAndFamily.
        /// If you don't care about pitch or family you can 
        /// just supply 0. If you do care you can use these values.
        /// </summary>
        public int PitchAndFamily { get; set; }

        /// <summary>
        /// TypeFace 
        /// </summary>
        public string TypeFace { get; set; }
    }
     
    /// <summary>
    /// 文字样式对象集合
    /// </summary>
    public class TextStyleCollection : LcObject, IEnumerable<LcTextStyle>
    {
        /// <summary>
        /// This Id index is updated together with the name index by Add, Remove and Clear.
        /// </summary>
        private Dictionary<long, LcTextStyle> textStylesById = new Dictionary<long, LcTextStyle>();

        /// <summary>
        /// The name index uses a case-insensitive ordinal comparer, so "standard" and "Standard"
        /// are the same key. It also backs ToArray and enumeration.
        /// </summary>
        public Dictionary<string, LcTextStyle> textStylesByName = 
            new Dictionary<string, LcTextStyle>(StringComparer.OrdinalIgnoreCase);

        public TextStyleCollection()
        {
            // Two styles exist from construction, both using the same FontFileName. A later Add
            // with either name replaces that style in the name index.
            Add(new LcTextStyle() { StyleName = "Standard", FontFileName = "仿宋"});
            Add(new LcTextStyle() { StyleName = "仿宋", FontFileName = "仿宋" });
        }


        /// <summary>
        /// 添加文字样式对象
        /// </summary>
        /// <param name="textStyle"></param>
        public void Add(LcTextStyle textStyle)
        {
            // Indexer assignment overwrites instead of throwing. A style with an existing Id, or
            // with an existing name ignoring case, replaces the earlier entry in that index only,
            // so a style replaced by name stays reachable by its Id. A null StyleName makes the
            // name index throw ArgumentNullException.
            textStylesById[textStyle.Id] = textStyle;
            textStylesByName[textStyle.StyleName] = textStyle;
        }

        /// <summary>
        /// 移除文字样式对象
        /// </summary>
        /// <param name="textStyle"></param>
        public void Remove(LcTextStyle textStyle) 
        {
            // Both keys come from the style's current values, so the name entry is removed only if
            // StyleName still equals, ignoring case, the name it was added under.
            textStylesById.Remove(textStyle.Id);
            textStylesByName.Remove(textStyle.StyleName);
        }

        /// <summary>
        /// 根据Id获取文字样式对象
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public LcTextStyle GetTextStyleById(long id)
        {
            // TryGetValue leaves textStyle null when the Id is absent, so a missing style yields
            // null.
            textStylesById.TryGetValue(id, out LcTextStyle textStyle);
            return textStyle;
        }

        /// <summary>
        /// 根据样式名称获取文字样式对象（不区分大小写）
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public LcTextStyle GetTextStyleByName(string name)
        {
            // The scan compares each key ignoring case, which gives the same match the
            // dictionary's own lookup would. name must not be null, because Equals is called on
            // it.
            foreach (var pair in textStylesByName)
            {
                if (name.Equals(pair.Key, StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// 根据样式名称获取文字样式对象（不区分大小写）
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public LcTextStyle this[string name]
        {
            get
            {
                return GetTextStyleByName(name);
            }
        }


        /// <summary>
        /// The array is built from the name index, so a style reachable only by its Id does not
        /// appear.
        /// </summary>
        public LcTextStyle[] ToArray()
        {
            return textStylesByName.Values.ToArray();
        }

        /// <summary>
        /// 检查是否包含指定名称的样式
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool Contains(string name)
        {
            // The dictionary's case-insensitive comparer makes this agree with GetTextStyleByName.
            // A null name throws ArgumentNullException.
            return textStylesByName.ContainsKey(name);
        }


        /// <summary>
        /// 清空集合
        /// </summary>
        public void Clear()
        {
            // This also removes the two predefined styles added by the constructor.
            textStylesById.Clear();
            textStylesByName.Clear();
        }

        public IEnumerator<LcTextStyle> GetEnumerator()
        {
            // Enumerates the name index values. Adding or removing styles during enumeration makes
            // the enumerator throw InvalidOperationException.
            return textStylesByName.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
