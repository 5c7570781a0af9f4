using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SoldaTor.CAD.Common;
using SoldaTor.CAD.Common.FsXData;

namespace SoldaTor.CAD.AecEntity.Utils
{
    /// <summary>How an axis number counts on: 1, 2, 3 or A, B, C; None when it does not.</summary>
    public enum AxisNumberingMode
    {
        Numbers,
        Letters,
        None
    }

    /// <summary>
    /// Axis lines and their number bubbles: a block "FS_AXIS_NUMBER" of a circle of radius 400 and
    /// the attribute NUM, inserted at the bubble centre beyond the line end.
    /// </summary>
    public static class AxisLineHelper
    {
        public const string AxisNumberBlockName = "FS_AXIS_NUMBER";
        public const string AxisNumberAttributeTag = "NUM";
        public const double BubbleRadius = 400;
        const double TextHeight = 350;
        const double NearEndpointDistance = 600;

        /// <summary>
        /// Reads how a typed number counts on: trailing digits count as numbers ("1", "A1"), a
        /// trailing letter run as letters ("A", "1/A"). The start is the number itself.
        /// </summary>
        public static bool TryDetermineNumberingMode(string axisNumber, out AxisNumberingMode mode, out string start)
        {
            start = axisNumber?.Trim() ?? string.Empty;
            mode = AxisNumberingMode.None;
            if (start.Length == 0)
                return false;
            char last = start[start.Length - 1];
            if (char.IsDigit(last))
                mode = AxisNumberingMode.Numbers;
            else if (IsLatinLetter(last))
                mode = AxisNumberingMode.Letters;
            return mode != AxisNumberingMode.None;
        }

        /// <summary>
        /// The number <paramref name="index"/> steps after <paramref name="start"/>: ("1", 2) gives
        /// "3", ("A", 1) "B", ("Z", 1) "AA", ("A1", 1) "A2". With None the start stays as it is.
        /// </summary>
        public static string GetAxisNumber(AxisNumberingMode mode, string start, int index)
        {
            start = start?.Trim() ?? string.Empty;
            switch (mode)
            {
                case AxisNumberingMode.Numbers:
                {
                    int at = start.Length;
                    while (at > 0 && char.IsDigit(start[at - 1])) at--;
                    string digits = start.Substring(at);
                    long value = digits.Length == 0 ? 1 : long.Parse(digits, CultureInfo.InvariantCulture);
                    return start.Substring(0, at) + (value + index).ToString(CultureInfo.InvariantCulture);
                }
                case AxisNumberingMode.Letters:
                {
                    int at = start.Length;
                    while (at > 0 && IsLatinLetter(start[at - 1])) at--;
                    string letters = start.Substring(at);
                    bool lower = letters.Length > 0 && char.IsLower(letters[0]);
                    long value = letters.Length == 0 ? 1 : LettersToNumber(letters.ToUpperInvariant());
                    string next = NumberToLetters(value + index);
                    return start.Substring(0, at) + (lower ? next.ToLowerInvariant() : next);
                }
                default:
                    return start;
            }
        }

        /// <summary>The line end pulled back towards the start by the bubble radius.</summary>
        public static Point3d CalcTrimmedLineEnd(Point3d start, Point3d end)
        {
            var length = start.DistanceTo(end);
            if (length <= BubbleRadius)
                return start;
            return end - (end - start).GetNormal() * BubbleRadius;
        }

        /// <summary>
        /// Where a bubble near <paramref name="entityPosition"/> goes for a line: one radius beyond
        /// the line end that is nearer to it.
        /// </summary>
        public static Point3d CalcAxisNumberPosition(Point3d lineStart, Point3d lineEnd, Point3d entityPosition)
        {
            bool nearEnd = entityPosition.DistanceTo(lineEnd) <= entityPosition.DistanceTo(lineStart);
            var from = nearEnd ? lineStart : lineEnd;
            var to = nearEnd ? lineEnd : lineStart;
            return to + (to - from).GetNormal() * BubbleRadius;
        }

        public static Point3d GetEntityPosition(Entity entity)
        {
            switch (entity)
            {
                case BlockReference reference:
                    return reference.Position;
                case DBText text:
                    return text.Position;
                case MText mtext:
                    return mtext.Location;
                default:
                    var extents = entity.GeometricExtents;
                    return extents.MinPoint + (extents.MaxPoint - extents.MinPoint) / 2;
            }
        }

        public static bool IsAxisNumberBlock(BlockReference reference) =>
            string.Equals(reference.Name, AxisNumberBlockName, StringComparison.OrdinalIgnoreCase);

        /// <summary>Moves the bubble, its attributes with it, so its centre is at the target.</summary>
        public static void MoveAxisNumberBlock(BlockReference reference, Point3d target, Transaction trans)
        {
            var move = Matrix3d.Displacement(target - reference.Position);
            if (!reference.IsWriteEnabled)
                reference.UpgradeOpen();
            reference.TransformBy(move);
        }

        /// <summary>Adds a bubble with <paramref name="axisNumber"/> centred at <paramref name="center"/>.</summary>
        public static BlockReference InsertAxisNumberBlock(Transaction trans, Database db, BlockTableRecord space,
            Point3d center, string axisNumber, string circleLayer, string textLayer)
        {
            var definitionId = EnsureAxisNumberBlockDefinition(trans, db);
            var reference = new BlockReference(center, definitionId) { Layer = circleLayer };
            space.AppendEntity(reference);
            trans.AddNewlyCreatedDBObject(reference, true);
            var definition = (BlockTableRecord)trans.GetObject(definitionId, OpenMode.ForRead);
            foreach (ObjectId id in definition)
            {
                if (trans.GetObject(id, OpenMode.ForRead) is AttributeDefinition attributeDefinition)
                {
                    var attribute = new AttributeReference();
                    attribute.SetAttributeFromBlock(attributeDefinition, reference.BlockTransform);
                    attribute.TextString = axisNumber ?? string.Empty;
                    attribute.Layer = textLayer;
                    reference.AttributeCollection.AppendAttribute(attribute);
                    trans.AddNewlyCreatedDBObject(attribute, true);
                }
            }
            return reference;
        }

        /// <summary>Replaces a number text by a bubble at its position; the text is erased.</summary>
        public static BlockReference ConvertTextToAxisNumberBlock(Transaction trans, Database db, BlockTableRecord space,
            DBText text, string circleLayer, string textLayer)
        {
            var reference = InsertAxisNumberBlock(trans, db, space, text.Position, text.TextString, circleLayer, textLayer);
            if (!text.IsWriteEnabled)
                text.UpgradeOpen();
            text.Erase();
            return reference;
        }

        /// <summary>Every bubble in model space.</summary>
        public static List<BlockReference> CollectAxisNumberBlocks(Transaction trans, Database db)
        {
            var table = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
            var space = (BlockTableRecord)trans.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            var blocks = new List<BlockReference>();
            foreach (ObjectId id in space)
            {
                if (trans.GetObject(id, OpenMode.ForRead) is BlockReference reference && !reference.IsErased && IsAxisNumberBlock(reference))
                    blocks.Add(reference);
            }
            return blocks;
        }

        /// <summary>
        /// The number of an axis line: the bubble near one of its ends, else its AxisNumber XData,
        /// else empty.
        /// </summary>
        public static string GetAxisNumberValue(Entity entity, Transaction trans, IEnumerable<BlockReference> blocks)
        {
            var ends = GetEntityEndpoints(entity);
            foreach (var block in blocks)
            {
                if (ends.Any(end => block.Position.DistanceTo(end) <= NearEndpointDistance))
                {
                    var value = ReadAxisNumber(block, trans);
                    if (!string.IsNullOrEmpty(value))
                        return value;
                }
            }
            return entity.ReadXData().Where(p => p.Key == FsXDataTagType.AxisNumber).Select(p => p.Value).LastOrDefault() ?? string.Empty;
        }

        public static IReadOnlyList<Point3d> GetEntityEndpoints(Entity entity)
        {
            switch (entity)
            {
                case Line line:
                    return new[] { line.StartPoint, line.EndPoint };
                case Polyline polyline when polyline.NumberOfVertices > 0:
                    return new[] { polyline.GetPoint3dAt(0), polyline.GetPoint3dAt(polyline.NumberOfVertices - 1) };
                case Curve curve:
                    return new[] { curve.StartPoint, curve.EndPoint };
                default:
                    return Array.Empty<Point3d>();
            }
        }

        /// <summary>A line or polyline on the axis layer, or one tagged with an axis number.</summary>
        public static bool IsAxisLineEntity(Entity entity, Transaction trans, string axisTagLayerName)
        {
            if (entity is not (Line or Polyline))
                return false;
            if (!string.IsNullOrEmpty(axisTagLayerName) && string.Equals(entity.Layer, axisTagLayerName, StringComparison.OrdinalIgnoreCase))
                return true;
            return entity.ReadXData().Any(p => p.Key == FsXDataTagType.AxisNumber);
        }

        /// <summary>
        /// Spacings typed as "3000,3000,6000" (also "，" or ";"); "3*3000" repeats a value. Blank
        /// text gives none; a value that is not a positive number is refused.
        /// </summary>
        public static double[] ParseSpacings(string spacingText)
        {
            var spacings = new List<double>();
            foreach (var part in (spacingText ?? string.Empty).Split(new[] { ',', '，', ';', '；' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var item = part.Trim();
                if (item.Length == 0)
                    continue;
                int count = 1;
                int star = item.IndexOf('*');
                if (star > 0)
                {
                    if (!int.TryParse(item.Substring(0, star).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out count) || count <= 0)
                        throw new FormatException("间距格式不正确: " + item);
                    item = item.Substring(star + 1).Trim();
                }
                if (!double.TryParse(item, NumberStyles.Float, CultureInfo.InvariantCulture, out var spacing) || spacing <= 0)
                    throw new FormatException("间距必须是正数: " + part.Trim());
                for (int i = 0; i < count; i++)
                    spacings.Add(spacing);
            }
            return spacings.ToArray();
        }

        static string ReadAxisNumber(BlockReference reference, Transaction trans)
        {
            foreach (ObjectId id in reference.AttributeCollection)
            {
                if (trans.GetObject(id, OpenMode.ForRead) is AttributeReference attribute &&
                    string.Equals(attribute.Tag, AxisNumberAttributeTag, StringComparison.OrdinalIgnoreCase))
                    return attribute.TextString;
            }
            return null;
        }

        static ObjectId EnsureAxisNumberBlockDefinition(Transaction trans, Database db)
        {
            var table = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (table.Has(AxisNumberBlockName))
                return table[AxisNumberBlockName];
            table.UpgradeOpen();
            var definition = new BlockTableRecord { Name = AxisNumberBlockName, Origin = Point3d.Origin };
            var id = table.Add(definition);
            trans.AddNewlyCreatedDBObject(definition, true);
            var circle = new Circle(Point3d.Origin, Vector3d.ZAxis, BubbleRadius) { Layer = "0" };
            definition.AppendEntity(circle);
            trans.AddNewlyCreatedDBObject(circle, true);
            var attribute = new AttributeDefinition(Point3d.Origin, string.Empty, AxisNumberAttributeTag, "轴号", ObjectId.Null)
            {
                Layer = "0",
                Height = TextHeight,
                HorizontalMode = TextHorizontalMode.TextCenter,
                VerticalMode = TextVerticalMode.TextVerticalMid,
                AlignmentPoint = Point3d.Origin
            };
            definition.AppendEntity(attribute);
            trans.AddNewlyCreatedDBObject(attribute, true);
            return id;
        }

        static bool IsLatinLetter(char c) => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');

        static long LettersToNumber(string letters)
        {
            long value = 0;
            foreach (char c in letters)
                value = value * 26 + (c - 'A' + 1);
            return value;
        }

        static string NumberToLetters(long value)
        {
            var text = new StringBuilder();
            while (value > 0)
            {
                value--;
                text.Insert(0, (char)('A' + value % 26));
                value /= 26;
            }
            return text.ToString();
        }
    }
}
