// Stand-in for netDxf (not served): the AutoCAD Color Index (ACI) to RGB mapping that
// DwgPreview.AlbeDor calls (AciColor.FromCadIndex(index).ToColor()).
using System;

namespace netDxf
{
    /// <summary>A colour given by its AutoCAD Color Index, 1..255.</summary>
    public sealed class AciColor
    {
        private readonly byte r, g, b;

        private AciColor(byte r, byte g, byte b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }

        /// <summary>
        /// The fixed ACI palette: 1..9 are the named colours, 10..249 are 24 hues 15° apart, each
        /// at five brightness levels, full and half saturated, and 250..255 are greys.
        /// </summary>
        public static AciColor FromCadIndex(short index)
        {
            if (index < 1 || index > 255)
                throw new ArgumentOutOfRangeException(nameof(index), index, "An ACI colour index runs from 1 to 255.");
            switch (index)
            {
                case 1: return new AciColor(255, 0, 0);
                case 2: return new AciColor(255, 255, 0);
                case 3: return new AciColor(0, 255, 0);
                case 4: return new AciColor(0, 255, 255);
                case 5: return new AciColor(0, 0, 255);
                case 6: return new AciColor(255, 0, 255);
                case 7: return new AciColor(255, 255, 255);
                case 8: return new AciColor(128, 128, 128);
                case 9: return new AciColor(192, 192, 192);
            }
            if (index >= 250)
            {
                byte grey = Greys[index - 250];
                return new AciColor(grey, grey, grey);
            }
            double hue = (index / 10 - 1) * 15.0;
            int level = index % 10;
            double value = Brightness[level / 2];
            // Odd indexes are half saturated: the weakest channel is half the strongest.
            double low = level % 2 == 1 ? Math.Floor(value / 2) : 0;
            double sector = hue / 60.0;
            int i = (int)Math.Floor(sector);
            double f = sector - i;
            double rising = low + (value - low) * f, falling = low + (value - low) * (1 - f);
            double red, green, blue;
            switch (i)
            {
                case 0: red = value; green = rising; blue = low; break;
                case 1: red = falling; green = value; blue = low; break;
                case 2: red = low; green = value; blue = rising; break;
                case 3: red = low; green = falling; blue = value; break;
                case 4: red = rising; green = low; blue = value; break;
                default: red = value; green = low; blue = falling; break;
            }
            return new AciColor((byte)red, (byte)green, (byte)blue);
        }

        public System.Drawing.Color ToColor() => System.Drawing.Color.FromArgb(r, g, b);

        private static readonly double[] Brightness = { 255, 204, 153, 127, 76 };
        private static readonly byte[] Greys = { 51, 91, 132, 173, 214, 255 };
    }
}
