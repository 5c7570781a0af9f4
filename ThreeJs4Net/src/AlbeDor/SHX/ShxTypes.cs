using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using AlbeDor.MathLib;

namespace AlbeDor.SHX
{
    public enum FontType
    {
        Shapes,
        Bigfont,
        Unifont,
    }

    /// <summary>Orientation byte of the font header: 0 horizontal only, 2 horizontal and vertical.</summary>
    public enum ShowMode : byte
    {
        Horizontal = 0,
        Dual = 2,
    }

    /// <summary>What an SHX file holds: symbols for line types, a text font or a big (double-byte) font.</summary>
    public enum ShxType
    {
        Shape,
        Font,
        BigFont,
    }

    internal struct ShapeIndexItem
    {
        public ushort Code;
        public ushort Length;
    }

    internal struct BigFontIndexItem
    {
        public ushort Code;
        public ushort Length;
        public uint Offset;
    }

    /// <summary>
    /// The outline of one glyph or shape: its strokes (PolyLines, in font units scaled to the requested size)
    /// or, for TrueType glyphs, its filled Shapes; Width is the advance; Matrix places it.
    /// </summary>
    public class TextShape
    {
        public List<Curve2d> PolyLines = new List<Curve2d>();
        public ListEx<ListEx<Vector2>> Points = new ListEx<ListEx<Vector2>>();
        public ListEx<ThreeJs4Net.Shape> Shapes = new ListEx<ThreeJs4Net.Shape>();
        public double Width;
        public double Height;
        public Matrix3 Matrix = new Matrix3();
    }

    /// <summary>A compiled SHX file opened from disk.</summary>
    public class ShxFile
    {
        public ShxType Type { get; private set; }
        public FontFile Font { get; private set; }
        public string FilePath { get; private set; }

        /// <summary>Reads the header ("AutoCAD-86 shapes 1.0", "... shapes 1.1" or "... bigfont 1.0") and the shape table.</summary>
        public static ShxFile Load(string path)
        {
            using (var stream = File.OpenRead(path))
                return Load(stream, path);
        }

        public static ShxFile Load(Stream stream, string path = null)
        {
            var reader = new BinaryReader(stream);
            var header = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != 0x1A)
                header.Add((byte)b);
            var text = Encoding.ASCII.GetString(header.ToArray()).Trim();
            var file = new ShxFile { FilePath = path };
            if (text.IndexOf("bigfont", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                file.Font = new BigFontFile();
                file.Type = ShxType.BigFont;
            }
            else if (text.IndexOf("shapes", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                file.Font = new ShapeFontFile();
            }
            else
            {
                throw new InvalidDataException("Not a compiled SHX file: " + text);
            }
            file.Font.Init(reader);
            if (file.Font is ShapeFontFile)
            {
                // A shapes file with shape 0 (the font header) is a text font; without it, a symbol file.
                file.Type = file.Font._datas.ContainsKey(0) ? ShxType.Font : ShxType.Shape;
            }
            return file;
        }
    }

    /// <summary>A symbol file used by complex line types.</summary>
    public class ShxShape
    {
        public ShxFile File { get; }
        public string FilePath { get; }
        public string Name { get; }

        public ShxShape(ShxFile file, string path)
        {
            File = file;
            FilePath = path;
            Name = Path.GetFileName(path);
        }

        /// <summary>The shape with this name at the given size, or null.</summary>
        public TextShape GetShape(string shapeName, double size)
        {
            var font = File.Font as ShapeFontFile;
            if (font == null || shapeName == null || !font.ShapeNameCodes.TryGetValue(shapeName.ToUpperInvariant(), out var code)
                && !font.ShapeNameCodes.TryGetValue(shapeName, out code))
                return null;
            return ShxInterpreter.Build(font, code, size, null);
        }
    }

    /// <summary>The symbol files found at start-up, by file name.</summary>
    public static class ShxShapeManager
    {
        private static readonly Dictionary<string, ShxShape> _shapes = new Dictionary<string, ShxShape>(StringComparer.OrdinalIgnoreCase);

        public static void AddShxShape(ShxShape shape)
        {
            _shapes[shape.Name] = shape;
            _shapes[Path.GetFileNameWithoutExtension(shape.Name)] = shape;
        }

        public static ShxShape GetShxShape(string fileName)
        {
            if (fileName == null) return null;
            return _shapes.TryGetValue(fileName, out var s) ? s : _shapes.TryGetValue(Path.GetFileName(fileName), out s) ? s : null;
        }
    }

    /// <summary>
    /// Runs the shape byte codes of an SHX glyph: vector bytes (length in the high nibble, one of 16 directions
    /// in the low one) and the special codes 0-14 (end, pen down/up, scale, push/pop, subshape, displacements,
    /// octant and fractional arcs, bulge arcs, vertical-only). The strokes are scaled so that the font's
    /// "above" height equals size.
    /// </summary>
    internal static class ShxInterpreter
    {
        private static readonly double[,] Directions =
        {
            { 1, 0 }, { 1, 0.5 }, { 1, 1 }, { 0.5, 1 }, { 0, 1 }, { -0.5, 1 }, { -1, 1 }, { -1, 0.5 },
            { -1, 0 }, { -1, -0.5 }, { -1, -1 }, { -0.5, -1 }, { 0, -1 }, { 0.5, -1 }, { 1, -1 }, { 1, -0.5 },
        };

        private sealed class State
        {
            public double X, Y;
            public double Scale = 1;
            public bool PenDown = true;
            public readonly Stack<(double, double)> Stack = new Stack<(double, double)>();
            public readonly List<List<Vector2>> Lines = new List<List<Vector2>>();
            public List<Vector2> Current;

            public void MoveTo(double x, double y)
            {
                if (PenDown)
                {
                    if (Current == null)
                    {
                        Current = new List<Vector2> { new Vector2(X, Y) };
                        Lines.Add(Current);
                    }
                    Current.Add(new Vector2(x, y));
                }
                else
                {
                    Current = null;
                }
                X = x;
                Y = y;
            }
        }

        public static TextShape Build(FontFile font, uint code, double size, FontFile fallback)
        {
            if (font?._datas == null || !font._datas.TryGetValue(code, out var data)) return null;
            var state = new State();
            Run(font, data, state, 0);
            double above = font.Above == 0 ? 1 : font.Above;
            double factor = size / above;
            var shape = new TextShape { Width = state.X * factor, Height = size };
            foreach (var line in state.Lines)
            {
                if (line.Count < 2) continue;
                var pts = new ListEx<Vector2>();
                foreach (var p in line) pts.Add(new Vector2(p.X * factor, p.Y * factor));
                shape.Points.Add(pts);
                shape.PolyLines.Add(new PointLine2d { Points = new List<Vector2>(pts) });
            }
            return shape;
        }

        private static void Run(FontFile font, byte[] data, State s, int depth)
        {
            if (depth > 8) return;
            int i = Array.IndexOf(data, (byte)0);
            i = i < 0 ? data.Length : i + 1;
            bool isBig = font is BigFontFile;
            while (i < data.Length)
            {
                byte c = data[i++];
                switch (c)
                {
                    case 0:
                        return;
                    case 1:
                        s.PenDown = true;
                        break;
                    case 2:
                        s.PenDown = false;
                        s.Current = null;
                        break;
                    case 3:
                        if (i < data.Length && data[i] != 0) s.Scale /= data[i];
                        i++;
                        break;
                    case 4:
                        if (i < data.Length) s.Scale *= data[i];
                        i++;
                        break;
                    case 5:
                        s.Stack.Push((s.X, s.Y));
                        break;
                    case 6:
                        if (s.Stack.Count > 0)
                        {
                            var (px, py) = s.Stack.Pop();
                            s.Current = null;
                            s.X = px; s.Y = py;
                        }
                        break;
                    case 7:
                    {
                        uint sub;
                        if (isBig && i < data.Length && data[i] == 0 && i + 2 < data.Length)
                        {
                            sub = (uint)((data[i + 1] << 8) | data[i + 2]);
                            i += 3;
                        }
                        else
                        {
                            sub = i < data.Length ? data[i] : 0u;
                            i++;
                        }
                        if (font._datas.TryGetValue(sub, out var subData))
                        {
                            bool pen = s.PenDown;
                            var scale = s.Scale;
                            Run(font, subData, s, depth + 1);
                            s.Scale = scale;
                            s.PenDown = pen;
                        }
                        break;
                    }
                    case 8:
                        if (i + 1 < data.Length)
                            s.MoveTo(s.X + (sbyte)data[i] * s.Scale, s.Y + (sbyte)data[i + 1] * s.Scale);
                        i += 2;
                        break;
                    case 9:
                        while (i + 1 < data.Length)
                        {
                            sbyte dx = (sbyte)data[i], dy = (sbyte)data[i + 1];
                            i += 2;
                            if (dx == 0 && dy == 0) break;
                            s.MoveTo(s.X + dx * s.Scale, s.Y + dy * s.Scale);
                        }
                        break;
                    case 10:
                        if (i + 1 < data.Length) OctantArc(s, data[i], (sbyte)data[i + 1], 0, 0);
                        i += 2;
                        break;
                    case 11:
                        if (i + 4 < data.Length)
                        {
                            int startOffset = data[i], endOffset = data[i + 1];
                            int radius = (data[i + 2] << 8) | data[i + 3];
                            OctantArc(s, radius, (sbyte)data[i + 4], startOffset, endOffset);
                        }
                        i += 5;
                        break;
                    case 12:
                        if (i + 2 < data.Length) BulgeArc(s, (sbyte)data[i], (sbyte)data[i + 1], (sbyte)data[i + 2]);
                        i += 3;
                        break;
                    case 13:
                        while (i + 1 < data.Length)
                        {
                            sbyte dx = (sbyte)data[i], dy = (sbyte)data[i + 1];
                            i += 2;
                            if (dx == 0 && dy == 0) break;
                            if (i < data.Length) BulgeArc(s, dx, dy, (sbyte)data[i]);
                            i++;
                        }
                        break;
                    case 14:
                        // The next command is for vertical text only: skip it in horizontal text.
                        i = SkipCommand(data, i, isBig);
                        break;
                    default:
                    {
                        int length = c >> 4;
                        int dir = c & 0x0F;
                        s.MoveTo(s.X + Directions[dir, 0] * length * s.Scale, s.Y + Directions[dir, 1] * length * s.Scale);
                        break;
                    }
                }
            }
        }

        private static int SkipCommand(byte[] data, int i, bool isBig)
        {
            if (i >= data.Length) return i;
            byte c = data[i++];
            switch (c)
            {
                case 3: case 4: return i + 1;
                case 7: return isBig && i < data.Length && data[i] == 0 ? i + 3 : i + 1;
                case 8: return i + 2;
                case 9:
                    while (i + 1 < data.Length) { bool end = data[i] == 0 && data[i + 1] == 0; i += 2; if (end) break; }
                    return i;
                case 10: return i + 2;
                case 11: return i + 5;
                case 12: return i + 3;
                case 13:
                    while (i + 1 < data.Length) { bool end = data[i] == 0 && data[i + 1] == 0; i += 2; if (end) break; i++; }
                    return i;
                default: return i;
            }
        }

        /// <summary>
        /// Arc of the given radius: the octant byte's sign gives the direction (negative clockwise), its bits 4-6
        /// the starting octant and bits 0-2 the number of octants (0 = full circle); fractional arcs move the
        /// start and end by offsets in 1/256 of an octant.
        /// </summary>
        private static void OctantArc(State s, int radius, sbyte octantByte, int startOffset, int endOffset)
        {
            double r = radius * s.Scale;
            bool clockwise = octantByte < 0;
            int ob = Math.Abs((int)octantByte);
            int startOctant = (ob >> 4) & 0x07;
            int octants = ob & 0x07;
            if (octants == 0) octants = 8;
            double octant = Math.PI / 4;
            double sign = clockwise ? -1 : 1;
            double startAngle = startOctant * octant + sign * startOffset / 256.0 * octant;
            double sweep = octants * octant;
            if (startOffset != 0 || endOffset != 0)
            {
                sweep = (octants - 1) * octant - startOffset / 256.0 * octant + endOffset / 256.0 * octant;
                if (endOffset == 0) sweep += octant;
            }
            double cx = s.X - r * Math.Cos(startAngle);
            double cy = s.Y - r * Math.Sin(startAngle);
            int segments = Math.Max(2, (int)Math.Ceiling(sweep / (Math.PI / 16)));
            for (int k = 1; k <= segments; k++)
            {
                double a = startAngle + sign * sweep * k / segments;
                s.MoveTo(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
            }
        }

        /// <summary>Arc to (dx, dy) with bulge/127 = 2h/d (0 = straight line; negative = clockwise).</summary>
        private static void BulgeArc(State s, int dx, int dy, int bulge)
        {
            double ex = s.X + dx * s.Scale, ey = s.Y + dy * s.Scale;
            if (bulge == 0)
            {
                s.MoveTo(ex, ey);
                return;
            }
            double b = bulge / 127.0;
            double theta = 4 * Math.Atan(b);
            double chord = Math.Sqrt(dx * dx + dy * dy) * s.Scale;
            if (chord == 0) return;
            double r = chord / (2 * Math.Sin(Math.Abs(theta) / 2));
            double mx = (s.X + ex) / 2, my = (s.Y + ey) / 2;
            double h = r * Math.Cos(theta / 2);
            double ux = -(ey - s.Y) / chord, uy = (ex - s.X) / chord;
            double cx = mx + ux * h * Math.Sign(b), cy = my + uy * h * Math.Sign(b);
            double start = Math.Atan2(s.Y - cy, s.X - cx);
            int segments = Math.Max(2, (int)Math.Ceiling(Math.Abs(theta) / (Math.PI / 16)));
            for (int k = 1; k < segments; k++)
            {
                double a = start + theta * k / segments;
                s.MoveTo(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
            }
            s.MoveTo(ex, ey);
        }
    }
}
