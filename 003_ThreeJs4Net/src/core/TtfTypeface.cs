using System.IO;

namespace ThreeJs4Net
{
    /// <summary>Reads the metrics of a TrueType font file for its TtfFont.</summary>
    public class TtfFontLoader
    {
        public TtfFontLoader(string path)
        {
            Typeface = TtfTypeface.Read(File.ReadAllBytes(path));
        }

        public TtfTypeface Typeface { get; }
    }

    /// <summary>
    /// The glyph metrics of a TrueType font, in em units (font units divided by units per em):
    /// the glyph of each character, each glyph's advance and side bearings, and the baseline
    /// (the distance from the top of the cell down to the baseline).
    /// </summary>
    public class TtfTypeface
    {
        public IDictionary<int, ushort> CharacterToGlyphMap { get; } = new Dictionary<int, ushort>();
        public IDictionary<ushort, double> AdvanceWidths { get; } = new Dictionary<ushort, double>();
        public IDictionary<ushort, double> LeftSideBearings { get; } = new Dictionary<ushort, double>();
        public IDictionary<ushort, double> RightSideBearings { get; } = new Dictionary<ushort, double>();
        public double Baseline { get; private set; }

        private byte[] _data;
        private readonly Dictionary<string, int> _tables = new Dictionary<string, int>();

        private int U16(int pos) => (_data[pos] << 8) | _data[pos + 1];
        private int S16(int pos) => (short)U16(pos);
        private uint U32(int pos) => (uint)((_data[pos] << 24) | (_data[pos + 1] << 16) | (_data[pos + 2] << 8) | _data[pos + 3]);

        private int Table(string tag)
        {
            if (!_tables.TryGetValue(tag, out int offset))
                throw new InvalidDataException("TrueType font has no '" + tag + "' table.");
            return offset;
        }

        /// <summary>Reads a .ttf file, or the first font of a .ttc collection.</summary>
        public static TtfTypeface Read(byte[] data)
        {
            var face = new TtfTypeface { _data = data };
            int fontOffset = 0;
            if (data.Length >= 16 && data[0] == 't' && data[1] == 't' && data[2] == 'c' && data[3] == 'f')
                fontOffset = (int)face.U32(12);
            int numTables = face.U16(fontOffset + 4);
            for (int i = 0; i < numTables; i++)
            {
                int record = fontOffset + 12 + i * 16;
                string tag = System.Text.Encoding.ASCII.GetString(data, record, 4);
                face._tables[tag] = (int)face.U32(record + 8);
            }
            face.ReadMetrics();
            face.ReadCharacterMap();
            return face;
        }

        private void ReadMetrics()
        {
            int head = Table("head");
            double unitsPerEm = U16(head + 18);
            bool longOffsets = S16(head + 50) != 0;
            int hhea = Table("hhea");
            int numberOfHMetrics = U16(hhea + 34);
            int numGlyphs = U16(Table("maxp") + 4);
            int hmtx = Table("hmtx");
            _tables.TryGetValue("loca", out int loca);
            _tables.TryGetValue("glyf", out int glyf);
            bool hasOutlines = _tables.ContainsKey("loca") && _tables.ContainsKey("glyf");

            // Windows' cell ascent (OS/2 usWinAscent), the one the glyph outlines are placed by;
            // the horizontal header's ascender when there is no OS/2 table.
            Baseline = (_tables.TryGetValue("OS/2", out int os2) ? U16(os2 + 74) : S16(hhea + 4)) / unitsPerEm;

            int advance = 0;
            for (int g = 0; g < numGlyphs; g++)
            {
                int lsb;
                if (g < numberOfHMetrics)
                {
                    advance = U16(hmtx + g * 4);
                    lsb = S16(hmtx + g * 4 + 2);
                }
                else
                {
                    // Glyphs past the last full metric share its advance.
                    lsb = S16(hmtx + numberOfHMetrics * 4 + (g - numberOfHMetrics) * 2);
                }
                int inkWidth = 0;
                if (hasOutlines)
                {
                    int start = longOffsets ? (int)U32(loca + g * 4) : U16(loca + g * 2) * 2;
                    int end = longOffsets ? (int)U32(loca + g * 4 + 4) : U16(loca + g * 2 + 2) * 2;
                    // An empty glyph (a space) has no outline and so no ink.
                    if (end > start)
                        inkWidth = S16(glyf + start + 6) - S16(glyf + start + 2);
                }
                var id = (ushort)g;
                AdvanceWidths[id] = advance / unitsPerEm;
                LeftSideBearings[id] = lsb / unitsPerEm;
                RightSideBearings[id] = (advance - lsb - inkWidth) / unitsPerEm;
            }
        }

        /// <summary>
        /// The Unicode character map: the full-repertoire subtable (format 12) when the font has
        /// one, else the basic one (format 4). Characters mapped to glyph 0 are left out.
        /// </summary>
        private void ReadCharacterMap()
        {
            int cmap = Table("cmap");
            int numSubtables = U16(cmap + 2);
            int format4 = -1, format12 = -1;
            for (int i = 0; i < numSubtables; i++)
            {
                int record = cmap + 4 + i * 8;
                int platform = U16(record), encoding = U16(record + 2);
                int sub = cmap + (int)U32(record + 4);
                bool unicode = platform == 0 || (platform == 3 && (encoding == 1 || encoding == 10));
                if (!unicode) continue;
                int format = U16(sub);
                if (format == 12 && format12 < 0) format12 = sub;
                else if (format == 4 && format4 < 0) format4 = sub;
            }
            if (format12 >= 0)
            {
                uint groups = U32(format12 + 12);
                for (uint i = 0; i < groups; i++)
                {
                    int group = format12 + 16 + (int)i * 12;
                    uint first = U32(group), last = U32(group + 4), glyph = U32(group + 8);
                    for (uint c = first; c <= last && c <= 0x10FFFF; c++)
                    {
                        uint g = glyph + (c - first);
                        if (g != 0 && g <= ushort.MaxValue) CharacterToGlyphMap[(int)c] = (ushort)g;
                    }
                }
            }
            else if (format4 >= 0)
            {
                int segCount = U16(format4 + 6) / 2;
                int endCodes = format4 + 14;
                int startCodes = endCodes + segCount * 2 + 2;
                int idDeltas = startCodes + segCount * 2;
                int idRangeOffsets = idDeltas + segCount * 2;
                for (int s = 0; s < segCount; s++)
                {
                    int end = U16(endCodes + s * 2), start = U16(startCodes + s * 2);
                    int delta = S16(idDeltas + s * 2);
                    int rangeOffsetPos = idRangeOffsets + s * 2;
                    int rangeOffset = U16(rangeOffsetPos);
                    for (int c = start; c <= end && c != 0xFFFF; c++)
                    {
                        int g;
                        if (rangeOffset == 0)
                            g = (c + delta) & 0xFFFF;
                        else
                        {
                            g = U16(rangeOffsetPos + rangeOffset + (c - start) * 2);
                            if (g != 0) g = (g + delta) & 0xFFFF;
                        }
                        if (g != 0) CharacterToGlyphMap[c] = (ushort)g;
                    }
                }
            }
        }
    }
}
