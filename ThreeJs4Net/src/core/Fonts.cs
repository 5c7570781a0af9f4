using AlbeDor.MathLib;
using AlbeDor.SHX;

namespace ThreeJs4Net
{
    /// <summary>An SHX text font or big font read from a compiled .shx file.</summary>
    public class ShxFont : LcFont
    {
        private readonly ShxFile _file;

        public ShxFont(string path)
        {
            FilePath = path;
            Name = System.IO.Path.GetFileName(path);
            _file = ShxFile.Load(path);
            IsLoaded = true;
        }

        public FontFile Font => _file.Font;

        public bool IsBigFont() => _file.Type == ShxType.BigFont;

        /// <summary>The strokes of the character at the given height, or null when the font lacks it.</summary>
        public TextShape GetTextShape(char code, double size)
        {
            uint key = code;
            if (IsBigFont() && code > 0xFF)
            {
                // Big fonts are indexed by the character's code in the font's (ANSI double-byte) code page.
                var bytes = ((BigFontFile)_file.Font).FontEncoding.GetBytes(new[] { code });
                key = bytes.Length == 2 ? (uint)((bytes[0] << 8) | bytes[1]) : bytes[0];
            }
            return ShxInterpreter.Build(_file.Font, key, size, null);
        }
    }

    /// <summary>A TrueType font: its name through System.Drawing, its glyph outlines and advances from the font file.</summary>
    public class TtfFont : LcFont
    {
        private readonly System.Drawing.Text.PrivateFontCollection _collection = new System.Drawing.Text.PrivateFontCollection();
        private readonly System.Drawing.FontFamily _family;

        public TtfFont(string path)
        {
            FilePath = path;
            _collection.AddFontFile(path);
            _family = _collection.Families[0];
            Name = _family.Name;
            IsLoaded = true;
        }

        private TtfFontLoader _loader;

        /// <summary>The font file's glyph metrics, read on first use.</summary>
        public TtfFontLoader Loader => _loader ??= new TtfFontLoader(FilePath);

        /// <summary>Horizontal advance of the character at the given height; 0 when the font lacks it.</summary>
        public double GetAdvanceWidth(char c, double size)
        {
            var typeface = Loader.Typeface;
            return typeface.CharacterToGlyphMap.TryGetValue(c, out var glyph) ? typeface.AdvanceWidths[glyph] * size : 0;
        }

        /// <summary>The filled outline of the character (y up, baseline at 0), or null when the font has no glyph for it.</summary>
        public TextShape GetTextShape(char c, double size, double strokeWidth = 0)
        {
            var typeface = Loader.Typeface;
            var contours = typeface.CharacterToGlyphMap.TryGetValue(c, out var glyph)
                ? typeface.GetGlyphOutline(glyph) : new List<List<(double X, double Y)>>();
            if (contours.Count == 0) return char.IsWhiteSpace(c) ? new TextShape { Width = GetAdvanceWidth(c, size), Height = size } : null;
            var figures = contours.Select(contour => new ListEx<Vector2>(contour.Select(p => new Vector2(p.X * size, p.Y * size)))).ToList();
            var shape = new TextShape { Width = GetAdvanceWidth(c, size), Height = size };
            // Clockwise figures are outlines, the others holes of the outline that contains them.
            var outlines = figures.Where(f => f.Count > 2 && ShapeUtils.isClockWise(f)).ToList();
            var holes = figures.Where(f => f.Count > 2 && !ShapeUtils.isClockWise(f)).ToList();
            if (outlines.Count == 0) { outlines = holes; holes = new List<ListEx<Vector2>>(); }
            foreach (var outline in outlines)
            {
                var s = new Shape(outline);
                var box = new Box2().SetFromPoints(outline);
                foreach (var hole in holes.Where(h => box.ContainsPoint(h[0])))
                    s.holes.Add(new Shape(hole));
                shape.Shapes.Add(s);
                shape.Points.Add(outline);
            }
            return shape;
        }
    }

    /// <summary>Glyph geometry of a character: outlines with holes, their triangles (filled fonts) and boxes.</summary>
    public class TextShapeInfo
    {
        public ListEx<Shape.ShapePoints> GeometryInfo = new ListEx<Shape.ShapePoints>();
        public ListEx<int[]> TriangleIndices = new ListEx<int[]>();
        /// <summary>The advance box (0..width, 0..size) before obliquing.</summary>
        public Box2 NormalBox;
        /// <summary>The box of the glyph after the oblique angle is applied.</summary>
        public Box2 ObliqueBox;
    }

    /// <summary>Lays out single characters with the named fonts and caches the result per text parameters.</summary>
    public static class TextManager
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<LcTextParams, TextShapeInfo> _cache =
            new System.Collections.Concurrent.ConcurrentDictionary<LcTextParams, TextShapeInfo>(new LcTextParams());

        /// <summary>The cached geometry for the key (shared: callers must not change it), or null when no font has the character.</summary>
        public static TextShapeInfo GetShapeNoClone(ref LcTextParams key)
        {
            if (_cache.TryGetValue(key, out var info)) return info;
            info = Build(key);
            if (info != null) _cache[key] = info;
            return info;
        }

        /// <summary>The advance box of the text laid out with the key's font and size (0, 0 at the start).</summary>
        public static Box2 GetNormalBox(LcTextParams key, string text)
        {
            double width = 0;
            foreach (var c in text ?? "")
            {
                key.Code = c;
                var info = GetShapeNoClone(ref key);
                if (info != null) width += info.NormalBox.Width + key.WordSpace;
            }
            return new Box2(new Vector2(0, 0), new Vector2(width, key.Size));
        }

        /// <summary>
        /// The box of the text laid out with the key's font and size after the oblique angle is
        /// applied, the first character starting at 0, 0; the advance box when no character has
        /// a glyph.
        /// </summary>
        public static Box2 GetObliqueBox(LcTextParams key, string text)
        {
            var box = new Box2();
            double x = 0;
            foreach (var c in text ?? "")
            {
                key.Code = c;
                var info = GetShapeNoClone(ref key);
                if (info == null) continue;
                if (info.ObliqueBox != null && !info.ObliqueBox.IsEmpty())
                    box.Union(info.ObliqueBox.Clone().Translate(new Vector2(x, 0)));
                x += info.NormalBox.Width + key.WordSpace;
            }
            return box.IsEmpty() ? GetNormalBox(key, text) : box;
        }

        /// <summary>
        /// The oblique box of the text placed at position and turned by rotation (radians) about
        /// it: left-bottom, right-bottom, right-top, left-top.
        /// </summary>
        public static Polygon2d GetObliqueBoxPolygon(LcTextParams key, string text, Vector2 position, double rotation)
        {
            var box = GetObliqueBox(key, text).Translate(position);
            return box.ToPolygon(new Matrix3().MakeRotationAround(position, rotation));
        }

        private static TextShapeInfo Build(LcTextParams key)
        {
            // A font not registered under the style's name falls back to the first SHX font, else the first TrueType font.
            var font = FontManager.GetFont(key.TextStyleName) ?? FontManager.GetAllShxFont().Values.FirstOrDefault(f => !f.IsBigFont())
                ?? (LcFont)FontManager.GetAllTtfFont().Values.FirstOrDefault();
            double widthFactor = key.WidthFactor == 0 ? 1 : key.WidthFactor;
            double shear = Math.Tan(key.Oblique);
            TextShape shape = null;
            bool filled = false;
            if (font is ShxFont shx)
            {
                shape = shx.GetTextShape(key.Code, key.Size);
                if (shape == null && FontManager.GetFont(key.TextStyleName2) is ShxFont big)
                    shape = big.GetTextShape(key.Code, key.Size);
            }
            else if (font is TtfFont ttf)
            {
                shape = ttf.GetTextShape(key.Code, key.Size, key.StrokeWidth);
                filled = true;
            }
            if (shape == null) return null;

            Vector2 Map(Vector2 p) => new Vector2((p.X + p.Y * shear) * widthFactor, p.Y);

            var info = new TextShapeInfo
            {
                NormalBox = new Box2(new Vector2(0, 0), new Vector2(shape.Width * widthFactor, key.Size)),
            };
            var obliqueBox = new Box2().ExpandByPoints(info.NormalBox.Min.Clone(), info.NormalBox.Max.Clone());
            if (filled)
            {
                foreach (var s in shape.Shapes)
                {
                    var pts = s.extractPoints(12);
                    var outline = pts.shape.Select(Map).ToListEx();
                    var holes = pts.holes.Select(h => h.Select(Map).ToListEx()).ToListEx();
                    if (!ShapeUtils.isClockWise(outline)) outline.Reverse();
                    foreach (var h in holes) if (ShapeUtils.isClockWise(h)) h.Reverse();
                    var faces = ShapeUtils.triangulateShape(outline, holes);
                    info.GeometryInfo.Add(new Shape.ShapePoints { shape = outline, holes = holes });
                    info.TriangleIndices.Add(faces.SelectMany(f => f).ToArray());
                    obliqueBox.ExpandByPoints(outline.ToArray());
                }
            }
            else
            {
                foreach (var line in shape.Points)
                {
                    var pts = line.Select(Map).ToListEx();
                    info.GeometryInfo.Add(new Shape.ShapePoints { shape = pts, holes = new ListEx<ListEx<Vector2>>() });
                    obliqueBox.ExpandByPoints(pts.ToArray());
                }
            }
            info.ObliqueBox = obliqueBox;
            return info;
        }
    }

    /// <summary>A shape of a shape file used by a complex line type.</summary>
    public struct ShapeParams : IEqualityComparer<ShapeParams>
    {
        public string ShapeFileName;
        public string ShapeName;
        public double Size;

        public bool Equals(ShapeParams a, ShapeParams b) => a.ShapeFileName == b.ShapeFileName && a.ShapeName == b.ShapeName && a.Size == b.Size;

        public int GetHashCode(ShapeParams obj) => (obj.ShapeFileName, obj.ShapeName, obj.Size).GetHashCode();
    }

    /// <summary>Shapes of the shape files, as stroke geometry, cached per parameters.</summary>
    public static class ShapeManager
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<ShapeParams, TextShapeInfo> _cache =
            new System.Collections.Concurrent.ConcurrentDictionary<ShapeParams, TextShapeInfo>(new ShapeParams());

        /// <summary>The cached geometry (shared: callers must not change it); empty when the shape is unknown.</summary>
        public static TextShapeInfo GetShapeNoClone(ref ShapeParams key)
        {
            if (_cache.TryGetValue(key, out var info)) return info;
            info = new TextShapeInfo { NormalBox = new Box2(), ObliqueBox = new Box2() };
            var shape = ShxShapeManager.GetShxShape(key.ShapeFileName)?.GetShape(key.ShapeName, key.Size);
            if (shape != null)
            {
                foreach (var line in shape.Points)
                    info.GeometryInfo.Add(new Shape.ShapePoints { shape = line, holes = new ListEx<ListEx<Vector2>>() });
                info.NormalBox = new Box2(new Vector2(0, 0), new Vector2(shape.Width, key.Size));
                info.ObliqueBox = info.NormalBox.Clone();
            }
            _cache[key] = info;
            return info;
        }
    }
}
