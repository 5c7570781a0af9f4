/*
 * Holds text style settings as public fields and derives from them whether text can be drawn.
 */
namespace AlbeDor.MathLib
{
    /// <summary>
    /// 文字样式
    /// </summary>
    public sealed class TextStyle
    {
        /// <summary>
        /// 标注性
        /// </summary>
        public static object Annotative { get; internal set; }

        /// <summary>
        /// 标准样式
        /// </summary>
        public static object Standard { get; internal set; }

        public bool Backward;
        public bool UpsideDown;
        public bool Vertical;
        public string ReplaceFontFileName;
        public bool IsFontMiss;
        public bool IsUseReplaceFont;
        public string FontFileName;
        public bool IsBigFontMiss;
        public bool IsUseReplaceBigFont;
        public string ReplaceBigFontFileName;
        public string BigFontFileName;
        public double AutoTextSize;
        public double TextSize;
        public double WidthFactor;
        public double ObliqueAngle;
        public bool Bold;
        public bool Italic;
        public bool Mapping;
        public bool Annotation;

        /// <summary>
        /// 渲染标记
        /// </summary>
        public bool Renderable
        {
            // The style can be drawn when the regular or big font is present or has a replacement,
            // and MathEx.IsEqualZero with tolerance 1e-5 does not treat TextSize as zero. Both
            // fonts missing with no replacement gives false whatever the size.
            get
            {
                // 防止字体完全丢失
                return (!IsFontMiss || IsUseReplaceFont || 
                        !IsBigFontMiss || IsUseReplaceBigFont) && 
                       !MathEx.IsEqualZero(TextSize, 1E-5);
            }
        }
    }
}
