// Stand-in for the AutoCAD .NET API, namespace Autodesk.AutoCAD.Colors (not the real library):
// entity colours (by layer, by block, index colours, true colours) and transparency.
using System;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod : byte
    {
        ByLayer = 0xC0,
        ByBlock = 0xC1,
        ByColor = 0xC2,
        ByAci = 0xC3,
        ByPen = 0xC4,
        Foreground = 0xC5,
        LayerOff = 0xC6,
        LayerFrozen = 0xC7,
        None = 0xC8,
    }

    /// <summary>The AutoCAD Color Index palette.</summary>
    internal static class AciPalette
    {
        internal static (byte R, byte G, byte B) ToRgb(short index)
        {
            switch (index)
            {
                case 1: return (255, 0, 0);
                case 2: return (255, 255, 0);
                case 3: return (0, 255, 0);
                case 4: return (0, 255, 255);
                case 5: return (0, 0, 255);
                case 6: return (255, 0, 255);
                case 7: return (255, 255, 255);
                case 8: return (128, 128, 128);
                case 9: return (192, 192, 192);
            }
            if (index >= 250 && index <= 255)
            {
                var g = (byte)new[] { 51, 91, 132, 173, 214, 255 }[index - 250];
                return (g, g, g);
            }
            if (index < 10 || index > 249) return (0, 0, 0);
            // Groups of ten: hue in 15° steps; pairs of shades at falling value, odd = half saturation.
            double hue = (index / 10 - 1) * 15.0;
            int shade = index % 10;
            double value = new[] { 1.0, 1.0, 0.8, 0.8, 0.6, 0.6, 0.5, 0.5, 0.3, 0.3 }[shade];
            double saturation = shade % 2 == 0 ? 1.0 : 0.5;
            return Hsv(hue, saturation, value);
        }

        static (byte, byte, byte) Hsv(double h, double s, double v)
        {
            double c = v * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - c;
            double r, g, b;
            if (h < 60) { r = c; g = x; b = 0; }
            else if (h < 120) { r = x; g = c; b = 0; }
            else if (h < 180) { r = 0; g = c; b = x; }
            else if (h < 240) { r = 0; g = x; b = c; }
            else if (h < 300) { r = x; g = 0; b = c; }
            else { r = c; g = 0; b = x; }
            return (Channel(r + m), Channel(g + m), Channel(b + m));
        }

        // The palette truncates: value 0.5 gives 127, not 128.
        static byte Channel(double v) => (byte)Math.Floor(v * 255 + 1e-9);

        internal static short Nearest(byte r, byte g, byte b)
        {
            short best = 1; long bestD = long.MaxValue;
            for (short i = 1; i <= 255; i++)
            {
                var c = ToRgb(i);
                long d = (long)(c.R - r) * (c.R - r) + (long)(c.G - g) * (c.G - g) + (long)(c.B - b) * (c.B - b);
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }
    }

    [Serializable]
    public sealed class Color : MarshalByRefObject, ICloneable, IDisposable, IEquatable<Color>
    {
        Color(ColorMethod method, short index, byte r, byte g, byte b, string colorName, string bookName)
        {
            ColorMethod = method;
            _index = index;
            Red = r; Green = g; Blue = b;
            ColorName = colorName ?? "";
            BookName = bookName ?? "";
        }

        readonly short _index;

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            switch (colorMethod)
            {
                case ColorMethod.ByLayer: return new Color(ColorMethod.ByLayer, 256, 0, 0, 0, null, null);
                case ColorMethod.ByBlock: return new Color(ColorMethod.ByBlock, 0, 0, 0, 0, null, null);
                case ColorMethod.ByAci:
                case ColorMethod.ByPen:
                    if (colorIndex == 256) return FromColorIndex(ColorMethod.ByLayer, 256);
                    if (colorIndex == 0) return FromColorIndex(ColorMethod.ByBlock, 0);
                    if (colorIndex < 0 || colorIndex > 256)
                        throw new ArgumentOutOfRangeException(nameof(colorIndex));
                    var rgb = AciPalette.ToRgb(colorIndex);
                    return new Color(colorMethod, colorIndex, rgb.R, rgb.G, rgb.B, null, null);
                case ColorMethod.Foreground: return new Color(ColorMethod.Foreground, 7, 255, 255, 255, null, null);
                case ColorMethod.None: return new Color(ColorMethod.None, 257, 0, 0, 0, null, null);
                default: throw new ArgumentException("An index colour needs an index method.", nameof(colorMethod));
            }
        }

        public static Color FromRgb(byte red, byte green, byte blue) =>
            new Color(ColorMethod.ByColor, AciPalette.Nearest(red, green, blue), red, green, blue, null, null);

        public ColorMethod ColorMethod { get; }
        public short ColorIndex => _index;
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public string ColorName { get; }
        public string BookName { get; }
        public bool HasBookName => BookName.Length != 0;
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public System.Drawing.Color ColorValue => System.Drawing.Color.FromArgb(Red, Green, Blue);

        public EntityColor EntityColor => ColorMethod == ColorMethod.ByColor
            ? new EntityColor(Red, Green, Blue)
            : new EntityColor(ColorMethod, ColorIndex);

        public object Clone() => new Color(ColorMethod, _index, Red, Green, Blue, ColorName, BookName);
        public void Dispose() { }

        public bool Equals(Color other) =>
            other != null && other.ColorMethod == ColorMethod && other._index == _index &&
            (ColorMethod != ColorMethod.ByColor || other.Red == Red && other.Green == Green && other.Blue == Blue);

        public override bool Equals(object obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => ((int)ColorMethod << 24) ^ (_index << 12) ^ (Red << 16 | Green << 8 | Blue);

        public override string ToString()
        {
            switch (ColorMethod)
            {
                case ColorMethod.ByLayer: return "BYLAYER";
                case ColorMethod.ByBlock: return "BYBLOCK";
                case ColorMethod.ByColor: return Red + "," + Green + "," + Blue;
                default: return ColorIndex.ToString();
            }
        }
    }

    public struct EntityColor : IEquatable<EntityColor>
    {
        public EntityColor(ColorMethod method, short index)
        {
            ColorMethod = method;
            ColorIndex = index;
            Red = Green = Blue = 0;
        }

        public EntityColor(byte red, byte green, byte blue)
        {
            ColorMethod = ColorMethod.ByColor;
            ColorIndex = AciPalette.Nearest(red, green, blue);
            Red = red; Green = green; Blue = blue;
        }

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;

        public bool Equals(EntityColor other) =>
            other.ColorMethod == ColorMethod && other.ColorIndex == ColorIndex && other.Red == Red && other.Green == Green && other.Blue == Blue;
        public override bool Equals(object obj) => obj is EntityColor c && Equals(c);
        public override int GetHashCode() => ((int)ColorMethod << 24) ^ ColorIndex ^ (Red << 16 | Green << 8 | Blue);
        public static bool operator ==(EntityColor a, EntityColor b) => a.Equals(b);
        public static bool operator !=(EntityColor a, EntityColor b) => !a.Equals(b);
    }

    public enum TransparencyMethod
    {
        ByLayer = 0,
        ByBlock = 1,
        ByAlpha = 2,
        ErrorValue = 3,
    }

    public struct Transparency : IEquatable<Transparency>
    {
        public Transparency(TransparencyMethod method)
        {
            TransparencyMethod = method;
            Alpha = 255;
        }

        /// <summary>An explicit alpha (255 = opaque).</summary>
        public Transparency(byte alpha)
        {
            TransparencyMethod = TransparencyMethod.ByAlpha;
            Alpha = alpha;
        }

        public TransparencyMethod TransparencyMethod { get; }
        public byte Alpha { get; }
        public bool IsByAlpha => TransparencyMethod == TransparencyMethod.ByAlpha;
        public bool IsByBlock => TransparencyMethod == TransparencyMethod.ByBlock;
        public bool IsByLayer => TransparencyMethod == TransparencyMethod.ByLayer;
        public bool IsSolid => IsByAlpha && Alpha == 255;

        public bool Equals(Transparency other) => other.TransparencyMethod == TransparencyMethod && (!IsByAlpha || other.Alpha == Alpha);
        public override bool Equals(object obj) => obj is Transparency t && Equals(t);
        public override int GetHashCode() => ((int)TransparencyMethod << 8) | (IsByAlpha ? Alpha : 0);
        public static bool operator ==(Transparency a, Transparency b) => a.Equals(b);
        public static bool operator !=(Transparency a, Transparency b) => !a.Equals(b);
        public override string ToString() => IsByAlpha ? Alpha.ToString() : TransparencyMethod.ToString();
    }
}
