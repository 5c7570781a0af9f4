using System;
using System.Globalization;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 颜色（R、G、B、A 为 0~1 的 double，three.js Color 语义）。A 小于 1 为半透明。
    /// </summary>
    public class Color : IIOArray
    {
        public double R = 1;
        public double G = 1;
        public double B = 1;
        public double A = 1;

        /// <summary>
        /// With g and b below zero, r is a hex number (int/uint, 0xRRGGBB), a css string
        /// ("#rrggbb", "rgb(r,g,b)") or a Color; otherwise r, g, b are components in 0~1.
        /// A null r leaves white.
        /// </summary>
        public Color(object r = null, double g = -1, double b = -1, double a = 1)
        {
            A = a;
            if (r == null) return;
            if (g < 0 || b < 0)
            {
                switch (r)
                {
                    case Color c: Set(c); break;
                    case string s: Set(s); break;
                    case uint u: Set(u); break;
                    default: Set(Convert.ToUInt32(Convert.ToInt64(r, CultureInfo.InvariantCulture) & 0xFFFFFFFF)); break;
                }
                A = a;
            }
            else
            {
                R = Convert.ToDouble(r, CultureInfo.InvariantCulture);
                G = g;
                B = b;
            }
        }

        /// <summary>
        /// Named colours: a new instance on each get.
        /// </summary>
        public static Color White => new Color(0xFFFFFF);
        public static Color Red => new Color(0xFF0000);
        public static Color Green => new Color(0x008000);
        public static Color Blue => new Color(0x0000FF);
        public static Color Yellow => new Color(0xFFFF00);
        public static Color Gray => new Color(0x808080);
        public static Color LightGray => new Color(0xD3D3D3);
        public static Color Silver => new Color(0xC0C0C0);
        public static Color Lime => new Color(0x00FF00);
        public static Color SkyBlue => new Color(0x87CEEB);

        /// <summary>
        /// Markers compared by reference: one instance each.
        /// </summary>
        public static Color ByBlock { get; } = new Color(0xFFFFFF);
        public static Color ByLayer { get; } = new Color(0xFFFFFF);

        public Color Set(Color color)
        {
            return Copy(color);
        }

        public Color Set(int hex)
        {
            return Set(unchecked((uint)hex));
        }

        /// <summary>
        /// Takes 0xRRGGBB; higher bits are ignored and A is kept.
        /// </summary>
        public Color Set(uint hex)
        {
            R = ((hex >> 16) & 255) / 255.0;
            G = ((hex >> 8) & 255) / 255.0;
            B = (hex & 255) / 255.0;
            return this;
        }

        /// <summary>
        /// "#rrggbb", "#rgb", "rgb(r,g,b)" or "rgba(r,g,b,a)" with r, g, b in 0~255.
        /// </summary>
        public Color Set(string style)
        {
            style = style.Trim();
            if (style.StartsWith("#"))
            {
                var hex = style.Substring(1);
                if (hex.Length == 3)
                    hex = new string(new[] { hex[0], hex[0], hex[1], hex[1], hex[2], hex[2] });
                return Set(uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            }
            var open = style.IndexOf('(');
            var close = style.LastIndexOf(')');
            if (open > 0 && close > open)
            {
                var parts = style.Substring(open + 1, close - open - 1).Split(',');
                R = double.Parse(parts[0].Trim(), CultureInfo.InvariantCulture) / 255.0;
                G = double.Parse(parts[1].Trim(), CultureInfo.InvariantCulture) / 255.0;
                B = double.Parse(parts[2].Trim(), CultureInfo.InvariantCulture) / 255.0;
                if (parts.Length > 3) A = double.Parse(parts[3].Trim(), CultureInfo.InvariantCulture);
                return this;
            }
            throw new ArgumentException($"Unknown color: {style}");
        }

        public Color SetHex(int hex, ColorSpace colorSpace = ColorSpace.SRGB)
        {
            return Set(hex);
        }

        /// <summary>
        /// alpha on a 0~255 scale for RGB_255, else in percent (0~100).
        /// </summary>
        public Color SetAlpha(int alpha, ColorSpace colorSpace = ColorSpace.SRGB)
        {
            A = colorSpace == ColorSpace.RGB_255 ? alpha / 255.0 : alpha / 100.0;
            return this;
        }

        /// <summary>
        /// 0xRRGGBB.
        /// </summary>
        public int GetHex(ColorSpace colorSpace = ColorSpace.SRGB)
        {
            return (ToByte(R) << 16) | (ToByte(G) << 8) | ToByte(B);
        }

        public uint GetHexABGR()
        {
            return ((uint)ToByte(A) << 24) | ((uint)ToByte(B) << 16) | ((uint)ToByte(G) << 8) | (uint)ToByte(R);
        }

        public uint GetHexARGB()
        {
            return ((uint)ToByte(A) << 24) | ((uint)ToByte(R) << 16) | ((uint)ToByte(G) << 8) | (uint)ToByte(B);
        }

        private static int ToByte(double v)
        {
            return (int)Math.Round(MathEx.Clamp(v, 0, 1) * 255);
        }

        public Color Clone()
        {
            return new Color(R, G, B, A);
        }

        public Color Copy(Color color)
        {
            R = color.R;
            G = color.G;
            B = color.B;
            A = color.A;
            return this;
        }

        public bool Equals(Color c)
        {
            return c is not null && c.R == R && c.G == G && c.B == B && c.A == A;
        }

        public bool Equals(IIOArray obj)
        {
            return Equals(obj as Color);
        }

        /// <summary>
        /// Appends r, g, b.
        /// </summary>
        public ListEx<double> ToJsArray(ListEx<double> array)
        {
            array.Push(R, G, B);
            return array;
        }

        /// <summary>
        /// r, g, b and, when the array holds it, a.
        /// </summary>
        public Color FromArray(double[] array, int offset = 0)
        {
            R = array[offset];
            G = array[offset + 1];
            B = array[offset + 2];
            if (array.Length > offset + 3) A = array[offset + 3];
            return this;
        }

        IIOArray IIOArray.FromArray(double[] array, int offset)
        {
            return FromArray(array, offset);
        }

        public double[] ToArray(double[] array = null, int offset = 0)
        {
            if (array == null) array = new double[4];
            array[offset] = R;
            array[offset + 1] = G;
            array[offset + 2] = B;
            if (array.Length > offset + 3) array[offset + 3] = A;
            return array;
        }
    }
}
