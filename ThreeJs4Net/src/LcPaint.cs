/*
 * Drawing state for rendering: LcPaint holds color, fill or stroke style, line type and offsets,
 * and LcTextPaint adds text layout values. LcTextParams is a value type that compares
 * per-character text settings. Copy overwrites the receiver from a source and returns it, and
 * Clone builds a fresh instance and then calls Copy, so both carry the same fields. Color and
 * vector members are cloned rather than shared, and a null source member stays null.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;

namespace ThreeJs4Net
{
    public class LcPaint
    {
        /// <summary>
        /// 0，渲染所有实体
        /// 1，渲染块定义（只能有一个）
        /// 2，渲染块图元（不包括BLock）
        /// 3，渲染非块图元（可以有BLock，嵌套Block会获取其图元）
        /// </summary>
        public RenderByBlockEnum RenderByBlockState;
        /// <summary>
        /// 虚线比例看透模式
        /// </summary>
        public bool IsScrDashLine;
        public double ZOffset;
        public Color Color;
        public LcPaintStyle Style = LcPaintStyle.Stroke;
        public RenderLineType LineType;
        public double LineTypeScale = 1;
        public double LineWidth;
        public Vector2 SizeByPixelAnchor;

        /// <summary>
        /// Each read builds a new white, stroked paint, so a caller can change the result without
        /// affecting later defaults.
        /// </summary>
        public static LcPaint Default { get => new LcPaint() { Color = new Color(0xFFFFFF), IsStroke = true}; }

        /// <summary>
        /// Style is the stored value. Any style other than Fill reads as stroke, and setting true
        /// or false writes Stroke or Fill.
        /// </summary>
        public bool IsStroke
        {
            get => Style != LcPaintStyle.Fill;
            set => Style = value ? LcPaintStyle.Stroke : LcPaintStyle.Fill;
        }

        /// <summary>
        /// Joins color, style, dash mode, line width and line type into one string. Paints that
        /// differ only in ZOffset, scale or anchor give the same string and hash.
        /// </summary>
        public string HashCodeStr { get => Color+""+Style+IsScrDashLine+LineWidth+LineType; }

        public override int GetHashCode()
        {
            return HashCodeStr.GetHashCode();
        }

        /// <summary>
        /// Copies color, ZOffset, style and pixel anchor from src. Color and anchor are cloned, so
        /// the two paints don't share those objects.
        /// </summary>
        public LcPaint Copy(LcPaint src)
        {
            Color = src.Color?.Clone();
            ZOffset = src.ZOffset;
            Style = src.Style;
            SizeByPixelAnchor = src.SizeByPixelAnchor?.Clone();
            return this;
        }

        public LcPaint Clone()
        {
            LcPaint clone = new LcPaint();
            clone.Copy(this);
            return clone;
        }
    }

    public class LcTextPaint : LcPaint
    {
        public string FontName;
        public string FontName2;
        public double Size;
        public double WordSpace;
        public Vector2 Position;
        public double Rotation;
        public double Oblique;
        public double WidthFactor;
        public bool Backward;
        public bool UpsideDown;
        public double StrokeWidth;

        public Vector2 RotateP;

        /// <summary>
        /// Runs the base copy first, then copies the text fields. Position is cloned, and the other
        /// text fields are plain values or strings.
        /// </summary>
        public LcTextPaint Copy(LcTextPaint src)
        {
            base.Copy(src);
            Position = src.Position?.Clone();
            FontName = src.FontName;
            FontName2 = src.FontName2;
            Size = src.Size;
            WordSpace = src.WordSpace;
            Rotation = src.Rotation;
            Oblique = src.Oblique;
            WidthFactor = src.WidthFactor;
            Backward = src.Backward;
            UpsideDown = src.UpsideDown;
            StrokeWidth = src.StrokeWidth;
            return this;
        }

        /// <summary>
        /// Hides the base Clone, so cloning a text paint returns an LcTextPaint that carries both
        /// the base and the text fields.
        /// </summary>
        public new LcTextPaint Clone()
        {
            LcTextPaint clone = new LcTextPaint();
            clone.Copy(this);
            return clone;
        }
    }

    public struct LcTextParams : IEqualityComparer<LcTextParams>
    {
        public char Code;
        public string TextStyleName;
        public string TextStyleName2;
        public double Size;
        public double Oblique;
        public double WidthFactor;
        public double StrokeWidth;
        public double WordSpace;

        /// <summary>
        /// Compares all eight members field by field. Strings compare by value and doubles by exact
        /// equality.
        /// </summary>
        public bool Equals(LcTextParams a, LcTextParams b)
        {
            return a.Code == b.Code && a.TextStyleName == b.TextStyleName && a.TextStyleName2 == b.TextStyleName2
                 && a.Size == b.Size && a.Oblique == b.Oblique && a.WidthFactor == b.WidthFactor && a.StrokeWidth == b.StrokeWidth
                 && a.WordSpace == b.WordSpace;
        }

        public int GetHashCode([System.Diagnostics.CodeAnalysis.DisallowNull] LcTextParams obj)
        {

            return GetHashCode();
        }

        public static bool operator ==(LcTextParams a, LcTextParams b)
        {
            return a.Code == b.Code && a.TextStyleName == b.TextStyleName && a.TextStyleName2 == b.TextStyleName2
                 && a.Size == b.Size && a.Oblique == b.Oblique && a.WidthFactor == b.WidthFactor && a.StrokeWidth == b.StrokeWidth;
        }

        public static bool operator !=(LcTextParams a, LcTextParams b)
        {
            return !(a == b);
        }
    }
}
