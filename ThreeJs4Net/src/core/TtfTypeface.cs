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
        private int _loca, _glyf;
        private bool _longOffsets;
        private double _unitsPerEm;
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
            if (hasOutlines) { _loca = loca; _glyf = glyf; _longOffsets = longOffsets; _unitsPerEm = unitsPerEm; }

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
        /// The contours of a glyph in em units (y up, baseline at 0), each quadratic curve sampled
        /// in six steps; a composite glyph is put together from its parts. Empty for a glyph with
        /// no outline (a space) and for a font without TrueType outlines.
        /// </summary>
        public List<List<(double X, double Y)>> GetGlyphOutline(ushort glyph)
        {
            var contours = new List<List<(double X, double Y)>>();
            if (_glyf != 0) AddGlyph(glyph, 1, 0, 0, 1, 0, 0, contours);
            return contours;
        }

        private int GlyphOffset(int glyph) => _longOffsets ? (int)U32(_loca + glyph * 4) : U16(_loca + glyph * 2) * 2;

        private double F2Dot14(int pos) => S16(pos) / 16384.0;

        /// <summary>Adds the glyph's contours mapped by (x, y) → (a·x + c·y + dx, b·x + d·y + dy), in font units scaled to em.</summary>
        private void AddGlyph(ushort glyph, double a, double b, double c, double d, double dx, double dy, List<List<(double X, double Y)>> contours)
        {
            int start = GlyphOffset(glyph);
            if (GlyphOffset(glyph + 1) <= start) return;
            int pos = _glyf + start;
            int numberOfContours = S16(pos);
            if (numberOfContours < 0)
            {
                int q = pos + 10, flags;
                do
                {
                    flags = U16(q);
                    var part = (ushort)U16(q + 2);
                    q += 4;
                    double e, f;
                    if ((flags & 0x1) != 0) { e = S16(q); f = S16(q + 2); q += 4; }
                    else { e = (sbyte)_data[q]; f = (sbyte)_data[q + 1]; q += 2; }
                    // Arguments that are point numbers (not offsets) place the part unmoved.
                    if ((flags & 0x2) == 0) { e = 0; f = 0; }
                    double ca = 1, cb = 0, cc = 0, cd = 1;
                    if ((flags & 0x8) != 0) { ca = cd = F2Dot14(q); q += 2; }
                    else if ((flags & 0x40) != 0) { ca = F2Dot14(q); cd = F2Dot14(q + 2); q += 4; }
                    else if ((flags & 0x80) != 0) { ca = F2Dot14(q); cb = F2Dot14(q + 2); cc = F2Dot14(q + 4); cd = F2Dot14(q + 6); q += 8; }
                    AddGlyph(part, a * ca + c * cb, b * ca + d * cb, a * cc + c * cd, b * cc + d * cd,
                        a * e + c * f + dx, b * e + d * f + dy, contours);
                } while ((flags & 0x20) != 0);
                return;
            }
            if (numberOfContours == 0) return;
            int endPoints = pos + 10;
            int count = U16(endPoints + (numberOfContours - 1) * 2) + 1;
            int p = endPoints + numberOfContours * 2;
            p += 2 + U16(p);
            var pointFlags = new byte[count];
            for (int i = 0; i < count;)
            {
                byte flag = _data[p++];
                pointFlags[i++] = flag;
                if ((flag & 0x8) != 0)
                    for (int repeat = _data[p++]; repeat > 0 && i < count; repeat--) pointFlags[i++] = flag;
            }
            var xs = new int[count];
            var ys = new int[count];
            for (int axis = 0; axis < 2; axis++)
            {
                int shortBit = axis == 0 ? 0x2 : 0x4, sameBit = axis == 0 ? 0x10 : 0x20, value = 0;
                for (int i = 0; i < count; i++)
                {
                    if ((pointFlags[i] & shortBit) != 0) value += (pointFlags[i] & sameBit) != 0 ? _data[p++] : -_data[p++];
                    else if ((pointFlags[i] & sameBit) == 0) { value += S16(p); p += 2; }
                    (axis == 0 ? xs : ys)[i] = value;
                }
            }
            (double X, double Y) Map(double x, double y) =>
                ((a * x + c * y + dx) / _unitsPerEm, (b * x + d * y + dy) / _unitsPerEm);
            int first = 0;
            for (int k = 0; k < numberOfContours; k++)
            {
                int last = U16(endPoints + k * 2);
                int n = last - first + 1;
                bool On(int i) => (pointFlags[first + i % n] & 0x1) != 0;
                (double X, double Y) Pt(int i) => (xs[first + i % n], ys[first + i % n]);
                // The contour starts on its first on-curve point, or between two off-curve ones.
                int s = Enumerable.Range(0, n).FirstOrDefault(On);
                (double X, double Y) from = On(s) ? Pt(s) : ((Pt(0).X + Pt(n - 1).X) / 2, (Pt(0).Y + Pt(n - 1).Y) / 2);
                var contour = new List<(double X, double Y)> { Map(from.X, from.Y) };
                // From the first on-curve point round to it again; a contour of control points only
                // runs from the midpoint before its first point through all of them.
                for (int i = On(s) ? 1 : 0, end = On(s) ? n : n - 1; i <= end; i++)
                {
                    var point = Pt(s + i);
                    if (On(s + i)) { contour.Add(Map(point.X, point.Y)); from = point; continue; }
                    // An off-curve control point: the curve ends at the next on-curve point, or
                    // halfway to the next control point.
                    var next = Pt(s + i + 1);
                    (double X, double Y) to = On(s + i + 1) ? next : ((point.X + next.X) / 2, (point.Y + next.Y) / 2);
                    for (int step = 1; step <= 6; step++)
                    {
                        double t = step / 6.0, u = 1 - t;
                        contour.Add(Map(u * u * from.X + 2 * u * t * point.X + t * t * to.X,
                            u * u * from.Y + 2 * u * t * point.Y + t * t * to.Y));
                    }
                    from = to;
                    if (On(s + i + 1)) i++;
                }
                // The walk ends back on its first point, which the contour already holds.
                if (contour.Count > 1 && contour[contour.Count - 1] == contour[0]) contour.RemoveAt(contour.Count - 1);
                contours.Add(contour);
                first = last + 1;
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
