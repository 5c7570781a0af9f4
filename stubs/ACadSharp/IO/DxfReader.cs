// Stand-in for ACadSharp's DxfReader (not served): reads an ASCII DXF file (R12 to current) from its
// group codes: the header variables the callers use ($ACADVER, $DWGCODEPAGE, $LTSCALE), the LTYPE,
// LAYER, STYLE, DIMSTYLE, APPID and BLOCK_RECORD tables, the blocks, and the entities
// DwgPreview.AlbeDor converts. Other entities are skipped with a warning; binary DXF is refused.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;

namespace ACadSharp.IO
{
    public sealed class DxfReader : IDisposable
    {
        private const double DegToRad = Math.PI / 180.0;
        private const string BinarySentinel = "AutoCAD Binary DXF";

        private readonly Stream stream;
        private readonly NotificationEventHandler notification;
        private readonly HashSet<string> skippedTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Names used but not defined in the tables: one object and one warning per name.
        private readonly Dictionary<string, LineType> undefinedLineTypes = new Dictionary<string, LineType>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TextStyle> undefinedStyles = new Dictionary<string, TextStyle>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> undefinedDimensionStyles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private CadDocument document;

        public DxfReader(Stream stream, NotificationEventHandler notification = null)
        {
            this.stream = stream ?? throw new ArgumentNullException(nameof(stream));
            this.notification = notification;
        }

        /// <summary>The stream stays open: it belongs to the caller.</summary>
        public void Dispose()
        {
        }

        public CadDocument Read()
        {
            byte[] bytes = ReadAll(stream);
            if (bytes.Length >= BinarySentinel.Length &&
                Encoding.ASCII.GetString(bytes, 0, BinarySentinel.Length) == BinarySentinel)
                throw new NotSupportedException("Binary DXF cannot be read: this build's ACadSharp is a stand-in that reads ASCII DXF only.");

            document = new CadDocument();
            // Latin-1 maps every byte to one character, so the header can be read before the code page is known.
            var pairs = Tokenize(bytes, Encoding.GetEncoding(28591));
            ReadHeader(pairs);
            Encoding encoding = ChooseEncoding(bytes);
            if (encoding.CodePage != 28591) pairs = Tokenize(bytes, encoding);

            if (!pairs.Any(p => p.Code == 0 && p.Value == "SECTION"))
                throw new InvalidDataException("Not a DXF file: it has no SECTION.");

            int pos = 0;
            bool ended = false;
            while (pos < pairs.Count)
            {
                var pair = pairs[pos++];
                if (pair.Code != 0) continue;
                if (pair.Value == "EOF") { ended = true; break; }
                if (pair.Value != "SECTION") continue;
                string name = pos < pairs.Count && pairs[pos].Code == 2 ? pairs[pos++].Value.Trim() : "";
                List<DxfRecord> records = ReadRecords(pairs, ref pos);
                switch (name)
                {
                    case "TABLES": ReadTables(records); break;
                    case "BLOCKS": ReadBlocks(records); break;
                    case "ENTITIES": ReadEntities(records); break;
                }
            }
            if (!ended) Notify("The DXF file has no EOF marker; it may be cut short.", NotificationType.Warning);
            Link();
            return document;
        }

        private static byte[] ReadAll(Stream source)
        {
            using var buffer = new MemoryStream();
            source.CopyTo(buffer);
            return buffer.ToArray();
        }

        private readonly struct Pair
        {
            internal Pair(int code, string value, int line)
            {
                Code = code;
                Value = value;
                Line = line;
            }

            internal int Code { get; }
            internal string Value { get; }
            internal int Line { get; }
        }

        private static List<Pair> Tokenize(byte[] bytes, Encoding encoding)
        {
            int start = HasUtf8Mark(bytes) ? 3 : 0;
            string text = encoding.GetString(bytes, start, bytes.Length - start);
            string[] lines = text.Split('\n');
            var pairs = new List<Pair>(lines.Length / 2);
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                string codeLine = lines[i].TrimEnd('\r').Trim();
                if (codeLine.Length == 0 && i + 2 >= lines.Length) break;
                if (!int.TryParse(codeLine, NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                    throw new InvalidDataException($"Not an ASCII DXF file: line {i + 1} should be a group code, found '{codeLine}'.");
                string value = lines[i + 1].TrimEnd('\r');
                // A 0 group names an object type or a section marker, which some writers pad with spaces.
                pairs.Add(new Pair(code, code == 0 ? value.Trim() : DecodeUnicode(value), i + 1));
            }
            return pairs;
        }

        private static bool HasUtf8Mark(byte[] bytes) => bytes.Length >= 3 && bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF;

        /// <summary>DXF writes characters outside the code page as \U+XXXX.</summary>
        private static string DecodeUnicode(string value)
        {
            int at = value.IndexOf("\\U+", StringComparison.Ordinal);
            if (at < 0) return value;
            var result = new StringBuilder(value.Length);
            int i = 0;
            while (i < value.Length)
            {
                if (i + 7 <= value.Length && value[i] == '\\' && value[i + 1] == 'U' && value[i + 2] == '+' &&
                    int.TryParse(value.Substring(i + 3, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int ch))
                {
                    result.Append((char)ch);
                    i += 7;
                }
                else result.Append(value[i++]);
            }
            return result.ToString();
        }

        private string codePage = "";

        private void ReadHeader(List<Pair> pairs)
        {
            int start = -1;
            for (int i = 0; i + 1 < pairs.Count; i++)
            {
                if (pairs[i].Code == 0 && pairs[i].Value == "SECTION" && pairs[i + 1].Code == 2 && pairs[i + 1].Value.Trim() == "HEADER") { start = i + 2; break; }
                if (pairs[i].Code == 0 && pairs[i].Value == "SECTION") break;
            }
            if (start < 0) return;
            for (int i = start; i < pairs.Count && pairs[i].Code != 0; i++)
            {
                if (pairs[i].Code != 9 || i + 1 >= pairs.Count) continue;
                string name = pairs[i].Value.Trim();
                var value = pairs[i + 1];
                switch (name)
                {
                    case "$ACADVER": document.Header.Version = value.Value.Trim(); break;
                    case "$DWGCODEPAGE": codePage = value.Value.Trim(); break;
                    case "$LTSCALE":
                        if (double.TryParse(value.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double scale))
                            document.Header.LineTypeScale = scale;
                        else Notify($"$LTSCALE value '{value.Value}' is not a number; 1 is used.", NotificationType.Warning);
                        break;
                }
            }
        }

        /// <summary>
        /// DXF from AutoCAD 2007 (AC1021) on is UTF-8; older files use the code page named by $DWGCODEPAGE
        /// (e.g. ANSI_1252, ANSI_936).
        /// </summary>
        private Encoding ChooseEncoding(byte[] bytes)
        {
            if (HasUtf8Mark(bytes)) return Encoding.UTF8;
            if (string.CompareOrdinal(document.Header.Version, "AC1021") >= 0) return Encoding.UTF8;
            if (codePage.Length == 0)
            {
                // No code page named: UTF-8 when the bytes are valid UTF-8 (plain ASCII is), else Latin-1.
                try { new UTF8Encoding(false, true).GetString(bytes); return Encoding.UTF8; }
                catch (DecoderFallbackException) { return Encoding.GetEncoding(28591); }
            }
            string digits = new string(codePage.SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
            try
            {
                return digits.Length > 0 ? Encoding.GetEncoding(int.Parse(digits, CultureInfo.InvariantCulture)) : Encoding.GetEncoding(codePage);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException)
            {
                Notify($"Code page {codePage} is not available; text is read as Latin-1.", NotificationType.Warning);
                return Encoding.GetEncoding(28591);
            }
        }

        /// <summary>The records of one section, up to and including its ENDSEC.</summary>
        private static List<DxfRecord> ReadRecords(List<Pair> pairs, ref int pos)
        {
            var records = new List<DxfRecord>();
            DxfRecord current = null;
            while (pos < pairs.Count)
            {
                var pair = pairs[pos];
                if (pair.Code == 0)
                {
                    if (pair.Value == "ENDSEC") { pos++; break; }
                    if (pair.Value == "EOF") break;
                    current = new DxfRecord(pair.Value.Trim(), pair.Line);
                    records.Add(current);
                }
                else current?.Pairs.Add(new KeyValuePair<int, string>(pair.Code, pair.Value));
                pos++;
            }
            return records;
        }

        private void Notify(string message, NotificationType type)
            => notification?.Invoke(this, new NotificationEventArgs(message, type));

        // ---- TABLES ----

        private void ReadTables(List<DxfRecord> records)
        {
            string table = null;
            foreach (var record in records)
            {
                if (record.Type == "TABLE") { table = record.Str(2)?.Trim(); continue; }
                if (record.Type == "ENDTAB") { table = null; continue; }
                if (record.Type != table) continue;
                try
                {
                    switch (table)
                    {
                        case "LTYPE": document.LineTypes.Add(ReadLineType(record)); break;
                        case "LAYER": document.Layers.Add(ReadLayer(record)); break;
                        case "STYLE": document.TextStyles.Add(ReadTextStyle(record)); break;
                        case "DIMSTYLE":
                            document.DimensionStyles.Add(new DimensionStyle { Name = Name(record), Handle = record.Has(105) ? record.Handle(105) : record.Handle(), TextHeight = record.Dbl(140) });
                            break;
                        case "APPID": document.AppIds.Add(new AppId { Name = Name(record), Handle = record.Handle() }); break;
                        case "BLOCK_RECORD": document.BlockRecords.Add(new BlockRecord { Name = Name(record), Handle = record.Handle() }); break;
                    }
                }
                catch (InvalidDataException ex)
                {
                    Notify($"{table} entry at line {record.Line} skipped: {ex.Message}", NotificationType.Error);
                }
            }
        }

        private static string Name(DxfRecord record) => record.Str(2, "").Trim();

        private static LineType ReadLineType(DxfRecord record)
        {
            var lineType = new LineType { Name = Name(record), Handle = record.Handle(), Description = record.Str(3, "") };
            LineType.Segment segment = null;
            foreach (var pair in record.Pairs)
            {
                if (pair.Key == 49)
                {
                    segment = new LineType.Segment { Length = record.ParseDouble(pair) };
                    lineType.Segments.Add(segment);
                }
                else if (pair.Key == 74 && segment != null)
                {
                    int kind = record.ParseInt(pair);
                    segment.IsText = (kind & 2) != 0;
                    segment.IsShape = (kind & 4) != 0;
                }
            }
            return lineType;
        }

        private static Layer ReadLayer(DxfRecord record)
        {
            int index = record.Int(62, 7);
            return new Layer
            {
                Name = Name(record),
                Handle = record.Handle(),
                Flags = (LayerFlags)(record.Int(70) & 1),
                // A negative colour number means the layer is off.
                IsOn = index >= 0,
                Color = new Color((short)Math.Abs(index), record.Has(420) ? record.Int(420) & 0xFFFFFF : -1),
                LineTypeName = record.Str(6, "Continuous").Trim(),
            };
        }

        private TextStyle ReadTextStyle(DxfRecord record)
        {
            var style = new TextStyle
            {
                Name = Name(record),
                Handle = record.Handle(),
                Flags = (StyleFlags)record.Int(70),
                Height = record.Dbl(40),
                Width = record.Dbl(41, 1.0),
                ObliqueAngle = record.Dbl(50) * DegToRad,
                MirrorFlag = (TextMirrorFlag)(record.Int(71) & 6),
                LastHeight = record.Dbl(42),
                Filename = record.Str(3, ""),
                BigFontFilename = record.Str(4, ""),
            };
            ExtendedData current = null;
            foreach (var pair in record.Pairs)
            {
                if (pair.Key == 1001)
                {
                    string app = pair.Value.Trim();
                    if (!document.AppIds.TryGet(app, out AppId appId)) appId = new AppId { Name = app };
                    current = new ExtendedData();
                    style.ExtendedData.Add(appId, current);
                }
                else if (current == null) continue;
                else if (pair.Key == 1000) current.Records.Add(new ExtendedDataString(pair.Value));
                else if (pair.Key == 1071) style.TrueType = (FontFlags)(record.ParseInt(pair) & (int)(FontFlags.Bold | FontFlags.Italic));
            }
            return style;
        }

        // ---- BLOCKS and ENTITIES ----

        private void ReadBlocks(List<DxfRecord> records)
        {
            BlockRecord current = null;
            for (int i = 0; i < records.Count; i++)
            {
                var record = records[i];
                if (record.Type == "BLOCK")
                {
                    string name = record.Str(2) ?? record.Str(3, "");
                    name = name.Trim();
                    if (!document.BlockRecords.TryGet(name, out current))
                    {
                        // R12 files have no BLOCK_RECORD table: the BLOCK itself defines the record.
                        current = new BlockRecord { Name = name };
                        document.BlockRecords.Add(current);
                    }
                    var block = new Block { BasePoint = record.Point(10) };
                    ReadCommon(block, record);
                    if (current.Handle == 0) current.Handle = block.Handle;
                    current.BlockEntity = block;
                    continue;
                }
                if (record.Type == "ENDBLK") { current = null; continue; }
                Entity entity = ReadEntity(records, ref i);
                if (entity == null) continue;
                if (current != null) current.Entities.Add(entity);
                else Notify($"{record.Type} at line {record.Line} lies outside any block and is skipped.", NotificationType.Warning);
            }
        }

        private void ReadEntities(List<DxfRecord> records)
        {
            for (int i = 0; i < records.Count; i++)
            {
                Entity entity = ReadEntity(records, ref i);
                if (entity == null) continue;
                // Group 67 = 1 puts an entity in paper space.
                Space(entity.InPaperSpace ? "*Paper_Space" : "*Model_Space").Entities.Add(entity);
            }
        }

        private BlockRecord Space(string name)
        {
            // R12 names the spaces $MODEL_SPACE and $PAPER_SPACE.
            if (document.BlockRecords.TryGet(name, out BlockRecord record) ||
                document.BlockRecords.TryGet("$" + name.Substring(1).ToUpperInvariant(), out record)) return record;
            record = new BlockRecord { Name = name };
            document.BlockRecords.Add(record);
            return record;
        }

        private void ReadCommon(Entity entity, DxfRecord record)
        {
            entity.Handle = record.Handle();
            entity.LayerName = record.Str(8, "0").Trim();
            entity.LineTypeName = record.Str(6, "ByLayer").Trim();
            entity.Color = new Color((short)record.Int(62, 256), record.Has(420) ? record.Int(420) & 0xFFFFFF : -1);
            entity.LineTypeScale = record.Dbl(48, 1.0);
            entity.IsInvisible = record.Int(60) == 1;
            entity.LineWeight = (LineWeightType)record.Int(370, -1);
            entity.InPaperSpace = record.Int(67) == 1;
        }

        /// <summary>
        /// Reads the entity at records[i]; for POLYLINE and INSERT also the VERTEX or ATTRIB records and
        /// the SEQEND after them, leaving i on the last record used. Null for skipped records.
        /// </summary>
        private Entity ReadEntity(List<DxfRecord> records, ref int i)
        {
            var record = records[i];
            try
            {
                Entity entity;
                switch (record.Type)
                {
                    case "LINE": entity = new Line { StartPoint = record.Point(10), EndPoint = record.Point(11) }; break;
                    case "CIRCLE": entity = new Circle { Center = record.Point(10), Radius = record.Dbl(40), Normal = Normal(record) }; break;
                    case "ARC":
                        entity = new Arc
                        {
                            Center = record.Point(10), Radius = record.Dbl(40), Normal = Normal(record),
                            StartAngle = record.Dbl(50) * DegToRad, EndAngle = record.Dbl(51) * DegToRad,
                        };
                        break;
                    case "ELLIPSE":
                        entity = new Ellipse
                        {
                            Center = record.Point(10), MajorAxisEndPoint = record.Point(11), RadiusRatio = record.Dbl(40, 1.0),
                            StartParameter = record.Dbl(41), EndParameter = record.Dbl(42, 2 * Math.PI), Normal = Normal(record),
                        };
                        break;
                    case "LWPOLYLINE": entity = ReadLwPolyline(record); break;
                    case "POLYLINE": entity = ReadPolyline(records, ref i); break;
                    case "SPLINE": entity = ReadSpline(record); break;
                    case "RAY": entity = new Ray(); break;
                    case "XLINE": entity = new XLine(); break;
                    case "POINT": entity = new Point { Location = record.Point(10) }; break;
                    case "SOLID":
                        entity = new Solid
                        {
                            FirstCorner = record.Point(10), SecondCorner = record.Point(11), ThirdCorner = record.Point(12),
                            // Without a fourth corner the solid is a triangle: corner 4 is corner 3.
                            FourthCorner = record.Has(13) ? record.Point(13) : record.Point(12), Normal = Normal(record),
                        };
                        break;
                    case "TEXT": entity = ReadText(new TextEntity(), record, 73); break;
                    case "ATTDEF":
                        var main = record.SplitAt(101).Main;
                        var definition = ReadText(new AttributeDefinition(), main, 74);
                        definition.Tag = main.Str(2, "");
                        definition.Flags = (AttributeFlags)(main.Int(70) & 15);
                        entity = definition;
                        break;
                    case "MTEXT":
                        var (text, columns) = record.SplitAt(101);
                        var mtext = ReadMText(text);
                        // From AutoCAD 2018 on the column type (71) sits in the embedded object after group 101.
                        if (columns != null && columns.Int(71) != 0) mtext.HasColumns = true;
                        entity = mtext;
                        break;
                    case "INSERT": entity = ReadInsert(records, ref i); break;
                    case "DIMENSION": entity = ReadDimension(record); break;
                    case "HATCH": entity = ReadHatch(record); break;
                    case "LEADER":
                        var leader = new Leader();
                        leader.Vertices.AddRange(record.Points(10));
                        entity = leader;
                        break;
                    case "SEQEND":
                    case "VERTEX":
                    case "ATTRIB":
                        Notify($"{record.Type} at line {record.Line} follows no POLYLINE or INSERT and is skipped.", NotificationType.Warning);
                        return null;
                    default:
                        if (skippedTypes.Add(record.Type))
                            Notify($"Entity type {record.Type} is not read by this reader and is skipped.", NotificationType.Warning);
                        return null;
                }
                if (entity == null) return null;
                ReadCommon(entity, record);
                return entity;
            }
            catch (InvalidDataException ex)
            {
                Notify($"{record.Type} at line {record.Line} skipped: {ex.Message}", NotificationType.Error);
                return null;
            }
        }

        private static XYZ Normal(DxfRecord record) => record.Point(210, XYZ.AxisZ);

        private static LwPolyline ReadLwPolyline(DxfRecord record)
        {
            var polyline = new LwPolyline
            {
                Flags = (LwPolylineFlags)(record.Int(70) & 129),
                ConstantWidth = record.Dbl(43),
                Elevation = record.Dbl(38),
                Normal = Normal(record),
            };
            LwPolyline.Vertex vertex = null;
            foreach (var pair in record.Pairs)
            {
                switch (pair.Key)
                {
                    case 10:
                        vertex = new LwPolyline.Vertex { Location = new XY(record.ParseDouble(pair), 0) };
                        polyline.Vertices.Add(vertex);
                        break;
                    case 20 when vertex != null: vertex.Location = new XY(vertex.Location.X, record.ParseDouble(pair)); break;
                    case 40 when vertex != null: vertex.StartWidth = record.ParseDouble(pair); break;
                    case 41 when vertex != null: vertex.EndWidth = record.ParseDouble(pair); break;
                    case 42 when vertex != null: vertex.Bulge = record.ParseDouble(pair); break;
                }
            }
            return polyline;
        }

        /// <summary>POLYLINE, its VERTEX records and SEQEND.</summary>
        private Entity ReadPolyline(List<DxfRecord> records, ref int i)
        {
            var record = records[i];
            var vertices = new List<DxfRecord>();
            while (i + 1 < records.Count && records[i + 1].Type == "VERTEX") vertices.Add(records[++i]);
            if (i + 1 < records.Count && records[i + 1].Type == "SEQEND") i++;

            int flags = record.Int(70);
            // Polygon meshes (16) and polyface meshes (64) are surfaces, not lines.
            if ((flags & (16 | 64)) != 0)
            {
                if (skippedTypes.Add("POLYLINE mesh"))
                    Notify("POLYLINE meshes and polyface meshes are not read by this reader and are skipped.", NotificationType.Warning);
                return null;
            }
            // Vertex flag 16 marks a spline frame control point, which is not on the drawn line.
            var drawn = vertices.Where(v => (v.Int(70) & 16) == 0).ToList();
            if ((flags & 8) != 0)
            {
                var polyline3D = new Polyline3D { IsClosed = (flags & 1) != 0 };
                polyline3D.Vertices.AddRange(drawn.Select(v => v.Point(10)));
                return polyline3D;
            }
            var polyline = new Polyline2D
            {
                Flags = (PolylineFlags)(flags & 129),
                StartWidth = record.Dbl(40),
                EndWidth = record.Dbl(41),
                Elevation = record.Dbl(30),
                Normal = Normal(record),
            };
            foreach (var v in drawn)
                polyline.Vertices.Add(new Vertex2D { Location = v.Point(10), StartWidth = v.Dbl(40), EndWidth = v.Dbl(41), Bulge = v.Dbl(42) });
            return polyline;
        }

        private static Spline ReadSpline(DxfRecord record)
        {
            var spline = new Spline { IsClosed = (record.Int(70) & 1) != 0, Degree = record.Int(71) };
            foreach (var pair in record.Pairs)
            {
                if (pair.Key == 40) spline.Knots.Add(record.ParseDouble(pair));
                else if (pair.Key == 41) spline.Weights.Add(record.ParseDouble(pair));
            }
            spline.ControlPoints.AddRange(record.Points(10));
            spline.FitPoints.AddRange(record.Points(11));
            return spline;
        }

        /// <summary>TEXT, ATTDEF and ATTRIB share these groups; the vertical alignment is 73 in TEXT, 74 in attributes.</summary>
        private static T ReadText<T>(T text, DxfRecord record, int verticalCode) where T : TextEntity
        {
            text.Value = record.Str(1, "");
            text.StyleName = record.Str(7, "Standard").Trim();
            text.InsertPoint = record.Point(10);
            text.AlignmentPoint = record.Point(11);
            text.Height = record.Dbl(40);
            text.WidthFactor = record.Dbl(41, 1.0);
            text.Rotation = record.Dbl(50) * DegToRad;
            text.ObliqueAngle = record.Dbl(51) * DegToRad;
            text.Mirror = (TextMirrorFlag)(record.Int(71) & 6);
            text.HorizontalAlignment = (TextHorizontalAlignment)record.Int(72);
            text.VerticalAlignment = (TextVerticalAlignmentType)record.Int(verticalCode);
            text.Normal = Normal(record);
            return text;
        }

        private static MText ReadMText(DxfRecord record)
        {
            var mtext = new MText
            {
                InsertPoint = record.Point(10),
                Height = record.Dbl(40),
                RectangleWidth = record.Dbl(41),
                AttachmentPoint = (AttachmentPointType)record.Int(71, 1),
                StyleName = record.Str(7, "Standard").Trim(),
                LineSpacingStyle = (LineSpacingStyleType)record.Int(73, 1),
                LineSpacing = record.Dbl(44, 1.0),
                HasColumns = record.Int(75) != 0,
                Normal = Normal(record),
            };
            var text = new StringBuilder();
            string last = "";
            double directionX = double.NaN, directionY = 0;
            foreach (var pair in record.Pairs)
            {
                switch (pair.Key)
                {
                    case 3: text.Append(pair.Value); break;
                    case 1: last = pair.Value; break;
                    // The rotation (50) and the X direction (11/21) say the same; the later one wins. AutoCAD
                    // writes and reads 50 in degrees, though the DXF reference says radians.
                    case 50: mtext.Rotation = record.ParseDouble(pair) * DegToRad; directionX = double.NaN; break;
                    case 11: directionX = record.ParseDouble(pair); break;
                    case 21: directionY = record.ParseDouble(pair); break;
                }
            }
            if (!double.IsNaN(directionX) && (directionX != 0 || directionY != 0)) mtext.Rotation = Math.Atan2(directionY, directionX);
            mtext.Value = text.Append(last).ToString();
            return mtext;
        }

        /// <summary>INSERT, the ATTRIB records after it and SEQEND.</summary>
        private Entity ReadInsert(List<DxfRecord> records, ref int i)
        {
            var record = records[i];
            var insert = new Insert
            {
                BlockName = record.Str(2, "").Trim(),
                InsertPoint = record.Point(10),
                XScale = record.Dbl(41, 1.0),
                YScale = record.Dbl(42, 1.0),
                Rotation = record.Dbl(50) * DegToRad,
                Normal = Normal(record),
            };
            while (i + 1 < records.Count && records[i + 1].Type == "ATTRIB")
            {
                var attribRecord = records[++i];
                try
                {
                    var (main, embedded) = attribRecord.SplitAt(101);
                    var attribute = ReadText(new AttributeEntity(), main, 74);
                    attribute.Tag = main.Str(2, "");
                    attribute.Flags = (AttributeFlags)(main.Int(70) & 15);
                    // A multiline attribute carries its MTEXT as an embedded object after group 101.
                    if (embedded != null) attribute.MText = ReadMText(embedded);
                    ReadCommon(attribute, main);
                    insert.Attributes.Add(attribute);
                }
                catch (InvalidDataException ex)
                {
                    Notify($"ATTRIB at line {attribRecord.Line} skipped: {ex.Message}", NotificationType.Error);
                }
            }
            if (i + 1 < records.Count && records[i + 1].Type == "SEQEND") i++;
            return insert;
        }

        private static Dimension ReadDimension(DxfRecord record) => new Dimension
        {
            BlockName = record.Str(2)?.Trim(),
            StyleName = record.Str(3, "Standard").Trim(),
            DefinitionPoint = record.Point(10),
            TextMiddlePoint = record.Point(11),
            Text = record.Str(1),
            Measurement = record.Dbl(42),
            TextRotation = record.Dbl(53) * DegToRad,
            Normal = Normal(record),
        };

        /// <summary>HATCH: its groups are read in order, since the boundary reuses codes 10..97.</summary>
        private Hatch ReadHatch(DxfRecord record)
        {
            var hatch = new Hatch
            {
                Elevation = record.Dbl(30),
                Normal = Normal(record),
                IsSolid = record.Int(70) == 1,
            };
            hatch.Pattern.Name = record.Str(2, "").Trim();
            var cursor = new HatchCursor(record);
            cursor.SkipTo(91);
            int pathCount = cursor.Int(91);
            bool splineFitData = string.CompareOrdinal(document.Header.Version, "AC1024") >= 0;
            for (int p = 0; p < pathCount; p++)
            {
                var path = new Hatch.BoundaryPath { Flags = (BoundaryPathFlags)cursor.Int(92) };
                if (path.IsPolyline)
                {
                    bool hasBulge = cursor.Int(72) != 0;
                    cursor.Int(73);
                    int count = cursor.Int(93);
                    var polyline = new Hatch.BoundaryPath.Polyline();
                    for (int v = 0; v < count; v++)
                    {
                        double x = cursor.Dbl(10), y = cursor.Dbl(20);
                        double bulge = hasBulge && cursor.Peek(42) ? cursor.Dbl(42) : 0;
                        polyline.Vertices.Add(new XYZ(x, y, bulge));
                    }
                    path.Edges.Add(polyline);
                }
                else
                {
                    int edges = cursor.Int(93);
                    for (int e = 0; e < edges; e++) path.Edges.Add(ReadHatchEdge(cursor, splineFitData));
                }
                int sources = cursor.Peek(97) ? cursor.Int(97) : 0;
                for (int s = 0; s < sources; s++) cursor.Str(330);
                hatch.Paths.Add(path);
            }
            // After the paths: style, pattern type, angle, scale, pattern lines, seeds, gradient.
            while (!cursor.AtEnd)
            {
                int code = cursor.NextCode;
                switch (code)
                {
                    case 75: hatch.Style = (HatchStyleType)cursor.Int(75); break;
                    case 76: hatch.PatternType = (HatchPatternType)cursor.Int(76); break;
                    case 52: hatch.PatternAngle = cursor.Dbl(52) * DegToRad; break;
                    case 41: hatch.PatternScale = cursor.Dbl(41); break;
                    case 78:
                        int lines = cursor.Int(78);
                        for (int l = 0; l < lines; l++)
                        {
                            var line = new HatchPattern.Line { Angle = cursor.Dbl(53) * DegToRad };
                            line.BasePoint = new XY(cursor.Dbl(43), cursor.Dbl(44));
                            line.Offset = new XY(cursor.Dbl(45), cursor.Dbl(46));
                            int dashes = cursor.Int(79);
                            for (int d = 0; d < dashes; d++) line.DashLengths.Add(cursor.Dbl(49));
                            hatch.Pattern.Lines.Add(line);
                        }
                        break;
                    case 450: hatch.GradientColor.Enabled = cursor.Int(450) != 0; break;
                    default: cursor.Skip(); break;
                }
            }
            return hatch;
        }

        private static Hatch.BoundaryPath.Edge ReadHatchEdge(HatchCursor cursor, bool splineFitData)
        {
            int type = cursor.Int(72);
            switch (type)
            {
                case 1:
                    return new Hatch.BoundaryPath.Line
                    {
                        Start = new XY(cursor.Dbl(10), cursor.Dbl(20)),
                        End = new XY(cursor.Dbl(11), cursor.Dbl(21)),
                    };
                case 2:
                    return new Hatch.BoundaryPath.Arc
                    {
                        Center = new XY(cursor.Dbl(10), cursor.Dbl(20)),
                        Radius = cursor.Dbl(40),
                        StartAngle = cursor.Dbl(50) * DegToRad,
                        EndAngle = cursor.Dbl(51) * DegToRad,
                        CounterClockWise = cursor.Int(73) != 0,
                    };
                case 3:
                    cursor.Dbl(10); cursor.Dbl(20); cursor.Dbl(11); cursor.Dbl(21);
                    cursor.Dbl(40); cursor.Dbl(50); cursor.Dbl(51); cursor.Int(73);
                    return new Hatch.BoundaryPath.Ellipse();
                case 4:
                    cursor.Int(94);
                    bool rational = cursor.Int(73) != 0;
                    cursor.Int(74);
                    int knots = cursor.Int(95), controls = cursor.Int(96);
                    for (int k = 0; k < knots; k++) cursor.Dbl(40);
                    for (int c = 0; c < controls; c++)
                    {
                        cursor.Dbl(10); cursor.Dbl(20);
                        if (rational && cursor.Peek(42)) cursor.Dbl(42);
                    }
                    // From AutoCAD 2010 (AC1024) on, a spline edge also carries its fit data.
                    if (splineFitData && cursor.Peek(97))
                    {
                        int fits = cursor.Int(97);
                        for (int f = 0; f < fits; f++) { cursor.Dbl(11); cursor.Dbl(21); }
                        if (cursor.Peek(12)) { cursor.Dbl(12); cursor.Dbl(22); }
                        if (cursor.Peek(13)) { cursor.Dbl(13); cursor.Dbl(23); }
                    }
                    return new Hatch.BoundaryPath.Spline();
                default:
                    throw new InvalidDataException($"hatch boundary edge type {type} is unknown");
            }
        }

        /// <summary>Reads a record's pairs one after another, checking each group code.</summary>
        private sealed class HatchCursor
        {
            private readonly DxfRecord record;
            private int index;

            internal HatchCursor(DxfRecord record) => this.record = record;

            internal bool AtEnd => index >= record.Pairs.Count;
            internal int NextCode => record.Pairs[index].Key;
            internal bool Peek(int code) => !AtEnd && NextCode == code;
            internal void Skip() => index++;

            internal void SkipTo(int code)
            {
                while (!AtEnd && NextCode != code) index++;
            }

            internal string Str(int code) => Take(code).Value;
            internal double Dbl(int code) => record.ParseDouble(Take(code));
            internal int Int(int code) => record.ParseInt(Take(code));

            private KeyValuePair<int, string> Take(int code)
            {
                if (AtEnd) throw new InvalidDataException($"the record ends where group {code} was expected");
                var pair = record.Pairs[index];
                if (pair.Key != code) throw new InvalidDataException($"group {code} expected, found group {pair.Key}");
                index++;
                return pair;
            }
        }

        // ---- references by name ----

        /// <summary>Joins the names read (layer, line type, style, block) to the table entries.</summary>
        private void Link()
        {
            document.ModelSpace = Space("*Model_Space");
            if (!document.LineTypes.TryGet("Continuous", out _)) document.LineTypes.Add(new LineType { Name = "Continuous", Description = "Solid line" });
            foreach (var layer in document.Layers) layer.LineType = LineTypeFor(layer.LineTypeName);
            foreach (var record in document.BlockRecords.ToList())
                foreach (var entity in record.Entities) LinkEntity(entity);
            ulong next = document.BlockRecords.Select(r => r.Handle)
                .Concat(document.BlockRecords.SelectMany(r => r.Entities).Select(e => e.Handle)).DefaultIfEmpty(0UL).Max() + 1;
            // Files without handles (R12 with $HANDLING 0) get fresh ones, so every object can be named.
            foreach (var record in document.BlockRecords)
            {
                if (record.Handle == 0) record.Handle = next++;
                foreach (var entity in record.Entities) if (entity.Handle == 0) entity.Handle = next++;
            }
        }

        private void LinkEntity(Entity entity)
        {
            entity.Layer = LayerFor(entity.LayerName);
            entity.LineType = LineTypeFor(entity.LineTypeName);
            switch (entity)
            {
                case TextEntity text: text.Style = StyleFor(text.StyleName); break;
                case MText mtext: mtext.Style = StyleFor(mtext.StyleName); break;
                case Insert insert:
                    if (document.BlockRecords.TryGet(insert.BlockName, out BlockRecord block)) insert.Block = block;
                    else Notify($"INSERT {insert.Handle:X} names block '{insert.BlockName}', which the file does not define.", NotificationType.Error);
                    foreach (var attribute in insert.Attributes)
                    {
                        LinkEntity(attribute);
                        if (attribute.MText != null) attribute.MText.Style = attribute.Style;
                    }
                    break;
                case Dimension dimension:
                    if (dimension.BlockName != null && document.BlockRecords.TryGet(dimension.BlockName, out BlockRecord display)) dimension.Block = display;
                    if (document.DimensionStyles.TryGet(dimension.StyleName, out DimensionStyle style)) dimension.Style = style;
                    else if (undefinedDimensionStyles.Add(dimension.StyleName))
                        Notify($"Dimension style '{dimension.StyleName}' is not defined.", NotificationType.Warning);
                    break;
            }
        }

        /// <summary>A layer the tables lack exists all the same, with colour 7 and Continuous, as in AutoCAD.</summary>
        private Layer LayerFor(string name)
        {
            if (document.Layers.TryGet(name, out Layer layer)) return layer;
            layer = new Layer { Name = name, LineType = LineTypeFor("Continuous") };
            document.Layers.Add(layer);
            return layer;
        }

        /// <summary>ByLayer and ByBlock stand for themselves; any other name the table lacks is kept, undefined, with a warning.</summary>
        private LineType LineTypeFor(string name)
        {
            if (document.LineTypes.TryGet(name, out LineType lineType) || undefinedLineTypes.TryGetValue(name, out lineType)) return lineType;
            lineType = new LineType { Name = name };
            if (name.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) || name.Equals("ByBlock", StringComparison.OrdinalIgnoreCase))
                document.LineTypes.Add(lineType);
            else
            {
                undefinedLineTypes[name] = lineType;
                Notify($"Line type '{name}' is not defined.", NotificationType.Warning);
            }
            return lineType;
        }

        private TextStyle StyleFor(string name)
        {
            if (document.TextStyles.TryGet(name, out TextStyle style) || undefinedStyles.TryGetValue(name, out style)) return style;
            // Standard is always there in AutoCAD, so a file may leave it out of its STYLE table.
            if (!name.Equals("Standard", StringComparison.OrdinalIgnoreCase))
                Notify($"Text style '{name}' is not defined.", NotificationType.Warning);
            return undefinedStyles[name] = new TextStyle { Name = name };
        }
    }
}
