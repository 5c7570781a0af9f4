/*
 * Turns an extracted CAD document into objects inside an LcDocument: layers, entities, block
 * definitions with their references, and text, hatch and polyline geometry. InitializeLayers sets
 * up shared resources and the layers. Convert is then called once per entity: it picks a builder
 * by the entity's type string, fills the geometry, and ends by applying layer, visibility, color,
 * line type and line weight. Block definitions are converted lazily through Block, which caches
 * them by name and recurses into Convert for each inner entity, as hatch edge loops also do. The
 * "dwg-preview.extraction.v2" schema switches on color hints, CAD text placement and
 * resource-based line type handling. Problems go as messages into caller lists or ResourceIssues,
 * while geometry that cannot be rebuilt throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Enums;
using AlbeDor.Core.Text;
using AlbeDor.MathLib;
using AlbeDor.MathLib.Hatch;
using ThreeJs4Net;

namespace DwgPreview.AlbeDor.Adapters
{
    /// <summary>只把提取协议映射为 AlbeDor 模型。</summary>
    internal sealed class ExtractionModelBuilder
    {
        private readonly LcDocument document; private readonly ExtractedCadDocument input;
        /// <summary>
        /// Converted blocks keyed by name, case-insensitive, so each definition is converted at
        /// most once per builder.
        /// </summary>
        private readonly Dictionary<string, LcBlock> blocks;
        /// <summary>
        /// Messages produced while converting each block's entities, copied into the issue list of
        /// every reference to that block.
        /// </summary>
        private readonly Dictionary<string, string[]> blockIssues;
        private readonly ExtractionResources resources;
        public ExtractionModelBuilder(LcDocument document, ExtractedCadDocument input)
        { this.document = document; this.input = input; blocks = new Dictionary<string, LcBlock>(StringComparer.OrdinalIgnoreCase); blockIssues = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase); resources = new ExtractionResources(this.document, this.input); ResourceIssues = new List<string>(); }
        /// <summary>
        /// Messages not tied to one entity, such as layers that are used but have no definition and
        /// line type problems found while setting up layers.
        /// </summary>
        internal List<string> ResourceIssues { get; }
        /// <summary>
        /// Runs resources.Initialize, then creates or reuses each extracted layer through Layer and
        /// overwrites its color, off/frozen flags and line type. The layer color is parsed back
        /// from the decimal string that Color returns.
        /// </summary>
        internal void InitializeLayers()
        {
            resources.Initialize();
            foreach (ExtractedLayer l in input.Layers) { LcLayer layer = Layer(l.Name); layer.Color = uint.Parse(Color(l.ColorIndex, l.TrueColor), CultureInfo.InvariantCulture); if (input.Schema == "dwg-preview.extraction.v2") CadColorHints.SetLayer(document, layer.Name, ColorKind(l.ColorIndex, l.TrueColor)); layer.IsOff = l.IsOff; layer.IsFrozen = l.IsFrozen; layer.SetLineType(document.LineTypes[LineType(l.LineType, ResourceIssues)]); }
        }
        /// <summary>
        /// Copies the entity's own issues, rejects non-planar data, then builds the element for its
        /// type; missing required fields surface as exceptions from the null-forgiving `.Value`
        /// reads.
        /// </summary>
        internal LcElement Convert(ExtractedEntity item, List<string> issues)
        {
            issues.AddRange(item.Issues ?? new List<string>());
            // Point keeps only X and Y, so this check must run before any geometry is read;
            // otherwise a nonzero Z would be silently flattened.
            RequirePlanar(item);
            LcElement result;
            switch (item.Type)
            {
                case "Line": result = document.CreateObject<LcLine>(Point(item.StartPoint), Point(item.EndPoint)); break;
                case "Circle": result = document.CreateObject<LcCircle>(Point(item.Center), item.Radius!.Value); break;
                case "Arc":
                    LcArc arc = document.CreateObject<LcArc>(Point(item.Center), item.Radius!.Value, item.StartAngle!.Value, item.EndAngle!.Value, item.Clockwise ?? false);
                    // The stored start, end and mid points are recomputed from center, angles and
                    // radius so they agree with the arc just created.
                    arc.Arc.Startp = Arc2d.GetArcPoint(arc.Center, arc.StartAngle, arc.Radius);
                    arc.Arc.Endp = Arc2d.GetArcPoint(arc.Center, arc.EndAngle, arc.Radius);
                    arc.Arc.Midp = arc.Arc.GetMidPoint(false);
                    result = arc;
                    break;
                case "Ellipse":
                    // Only the X and Y of the major axis are used. For example, axis (3,4) gives
                    // length 5, minor length 5·RadiusRatio and rotation atan2(4,3) ≈ 0.927 rad;
                    // missing parameters default to a full 0..2π ellipse.
                    double[] major = item.MajorAxis!; double majorLength = Math.Sqrt(major[0] * major[0] + major[1] * major[1]);
                    result = document.CreateObject<LcEllipse>(Point(item.Center), majorLength, majorLength * item.RadiusRatio!.Value, Math.Atan2(major[1], major[0]), item.StartParam ?? 0.0, item.EndParam ?? Math.PI * 2.0);
                    break;
                case "Polyline": case "LwPolyline":
                    LcPolyLine polyline = document.CreateObject<LcPolyLine>(); polyline.Curve2ds = new LcListCurve(); polyline.LineWidths = new LcListLineWidths();
                    // Each segment gets the same (start, end) width pair, which is zero when no
                    // constant width is given.
                    foreach (Curve2d segment in Segments(item.Vertices, item.Closed ?? false)) { polyline.Curve2ds.Add(segment); polyline.LineWidths.Add((item.ConstantWidth ?? 0, item.ConstantWidth ?? 0)); }
                    polyline.IsClosed = item.Closed ?? false; result = polyline; break;
                case "Text": case "DBText":
                    // v2 uses the CadPreviewText subclass. ConfigureText converts the radians
                    // rotation to degrees.
                    LcText text = input.Schema == "dwg-preview.extraction.v2" ? document.CreateObject<CadPreviewText>() : document.CreateObject<LcText>(); ConfigureText(text, item.Text!, item.Position!, item.Height!.Value, item.Rotation ?? 0, item.WidthFactor ?? 1, item.TextStyle, issues);
                    // AlignmentPoint falls back to Position. The font comes from the matching
                    // extracted text style and is null when no style matches.
                    if (input.Schema == "dwg-preview.extraction.v2") CadTextPlacement.Apply(text, item.HorizontalMode ?? 0, item.VerticalMode ?? 0, Point(item.Position), Point(item.AlignmentPoint ?? item.Position), (item.Rotation ?? 0) * 180 / Math.PI, item.MirroredInX ?? false, item.MirroredInY ?? false, false, issues, input.TextStyles.FirstOrDefault(style => style.Name.Equals(item.TextStyle, StringComparison.OrdinalIgnoreCase))?.Font, item.ObliqueAngle ?? 0);
                    result = text; break;
                case "MText":
                    LcMText mtext = document.CreateObject<LcMText>();
                    // TextStyle returns an existing style name or "Standard", so the indexer
                    // lookup that follows finds a style.
                    mtext.TextStyleName = TextStyle(item.TextStyle, issues); mtext.TextStyle = document.TextStyles[mtext.TextStyleName]; mtext.TextHeight = item.Height!.Value;
                    mtext.Contents = item.Text; mtext.Mtext = item.Text; mtext.Rotation = (item.Rotation ?? 0) * 180 / Math.PI; mtext.Location = Point(item.Position); mtext.Firstpoint = mtext.Location.Clone();
                    // The endpoint is the first point moved along +X by the box width; it is not
                    // rotated.
                    mtext.BoxWidth = item.Width ?? 0; mtext.Endpoint = mtext.Firstpoint.Clone().Add(mtext.BoxWidth, 0);
                    // Attachment values 1–9 are shifted by 6 into the Alignment enum. Anything out
                    // of range falls back to BottomLeft.
                    mtext.TextAlignment = item.Attachment is >= 1 and <= 9 ? (Alignment)(item.Attachment.Value + 6) : Alignment.BottomLeft;
                    // Splits the contents into lines and fragments. The width factor is applied
                    // next, before GetCharsWidth measures the characters, so the measured widths
                    // include it.
                    mtext.ExplainToFragment();
                    // Multiplies each fragment's own width factor instead of replacing it.
                    if (item.WidthFactor.HasValue) foreach (LcMTextFragment fragment in mtext.MTextLines.SelectMany(line => line.TextLists)) fragment.WidthFactor *= item.WidthFactor.Value;
                    global::AlbeDor.Drawing.Actions.Action.MTextAction.GetCharsWidth(new LcCanvasGlobal(), mtext);
                    LcMTextFragment[] fragments = mtext.MTextLines.SelectMany(line => line.TextLists).ToArray();
                    // Width of the widest single fragment, or 0 when there are no fragments.
                    double minimumWidth = fragments.Select(fragment => fragment.Width).DefaultIfEmpty(0).Max();
                    // With no box width given, the box becomes the widest run between line breaks
                    // and never less than the text height. For example, fragment widths 2, 3,
                    // break, 4 give runs 5 and 4, so the box is max(height, 5).
                    if (mtext.BoxWidth <= 0)
                    {
                        double current = 0, widest = 0;
                        for (int k = 0; k < fragments.Length; k++)
                        {
                            LcMTextFragment fragment = fragments[k];
                            if (fragment.LineBreak) { widest = Math.Max(widest, current); current = 0; } else current += fragment.Width;
                        }
                        mtext.BoxWidth = Math.Max(mtext.TextHeight, Math.Max(widest, current)); mtext.Endpoint = mtext.Firstpoint.Clone().Add(mtext.BoxWidth, 0);
                    }
                    // A box narrower than one fragment could not hold it, so the box is widened to
                    // that fragment and a message is recorded.
                    if (mtext.BoxWidth < minimumWidth)
                    {
                        issues.Add("MText 段落框窄于单字宽度，按最小单字行宽排版。");
                        mtext.BoxWidth = minimumWidth; mtext.Endpoint = mtext.Firstpoint.Clone().Add(mtext.BoxWidth, 0);
                    }
                    // Every line gets the final box width before ExplainMTextLines lays the lines
                    // out; left and right are only its ref outputs and are not read afterwards.
                    foreach (LcMTextLine line in mtext.MTextLines) line.Width = mtext.BoxWidth;
                    int left = 0, right = 0; global::AlbeDor.Drawing.Actions.Action.MTextAction.ExplainMTextLines(mtext, ref left, ref right, false); result = mtext; break;
                case "Insert": case "BlockReference": case "Dimension":
                    // Block converts the definition on first use and fills blockIssues for it, so
                    // that name's messages are repeated for every reference.
                    LcBlock block = Block(item.BlockName!); issues.AddRange(blockIssues[item.BlockName!]);
                    LcBlockRef reference = document.CreateObject<LcBlockRef>(block);
                    // The transform maps the definition's origin onto the reference's insertion
                    // point; see BlockMatrix.
                    reference.Matrix = BlockMatrix(item, input.Blocks.First(definition => definition.Name.Equals(item.BlockName, StringComparison.OrdinalIgnoreCase)).Origin);
                    // Attributes get their layer through Layer, which creates it if missing.
                    // Visible and Invisible are set as opposites. In v2 they also get color, a
                    // color hint and placement in the same way as Text.
                    foreach (ExtractedAttribute attribute in item.Attributes ?? new List<ExtractedAttribute>())
                    { LcAttributeRef attributeRef = input.Schema == "dwg-preview.extraction.v2" ? document.CreateObject<CadPreviewAttributeRef>() : document.CreateObject<LcAttributeRef>(); attributeRef.Tag = attribute.Tag; ConfigureText(attributeRef, attribute.Text, attribute.Position, attribute.Height, attribute.Rotation, attribute.WidthFactor, attribute.TextStyle, issues); attributeRef.Layer = Layer(attribute.Layer).Name; attributeRef.Visible = attribute.Visible; attributeRef.Invisible = !attribute.Visible; if (input.Schema == "dwg-preview.extraction.v2") { attributeRef.Color = Color(attribute.ColorIndex, attribute.TrueColor); CadColorHints.Set(attributeRef, ColorKind(attribute.ColorIndex, attribute.TrueColor)); CadTextPlacement.Apply(attributeRef, attribute.HorizontalMode ?? 0, attribute.VerticalMode ?? 0, Point(attribute.Position), Point(attribute.AlignmentPoint ?? attribute.Position), attribute.Rotation * 180 / Math.PI, attribute.MirroredInX ?? false, attribute.MirroredInY ?? false, false, issues, input.TextStyles.FirstOrDefault(style => style.Name.Equals(attribute.TextStyle, StringComparison.OrdinalIgnoreCase))?.Font, attribute.ObliqueAngle ?? 0); } reference.AttributeCollection.Add(attributeRef); }
                    result = reference; break;
                case "Solid":
                    // A Solid becomes a hatch with one closed boundary loop built from its
                    // vertices, with loop type 1.
                    LcHatch solid = document.CreateObject<LcHatch>(); CommonArray<Curve2d> outer = new CommonArray<Curve2d>();
                    foreach (Curve2d curve in Segments(item.Vertices, true)) outer.append(curve); solid.BoundaryLoops.appendLoop(outer, 1); result = solid; break;
                case "Hatch":
                    // Only solid fills are allowed without saved pattern lines; the IsSolid flag
                    // or the name SOLID, in any case, is enough.
                    if (!(item.IsSolid ?? false) && item.PatternName?.Equals("SOLID", StringComparison.OrdinalIgnoreCase) != true && item.HatchPattern is null) throw new NotSupportedException("提取协议尚无图案线定义，不能重建非 SOLID 填充。");
                    // The style is set on the default pattern. If a saved pattern exists,
                    // FromSaved replaces the whole pattern, style included.
                    LcHatch hatch = document.CreateObject<LcHatch>(); hatch.Pattern.Style = (HatchStyle)(item.HatchStyle ?? 0);
                    ExtractedHatchPattern? pattern = item.HatchPattern;
                    if (pattern != null) hatch.Pattern = CadHatchPatterns.FromSaved(pattern.Name, pattern.Type, pattern.Style, pattern.Angle, pattern.Scale, pattern.Reflected, pattern.Lines.Select(line => new HatchPatternLine(line.Angle, line.Base[0], line.Base[1], line.Offset[0], line.Offset[1], line.Dashes)));
                    // The property pattern rejects both a null list and an empty one.
                    if (item.HatchLoops is not { Count: > 0 }) throw new NotSupportedException("填充没有可显示边界。");
                    foreach (ExtractedHatchLoop loop in item.HatchLoops)
                    {
                        CommonArray<Curve2d> loopCurve = new CommonArray<Curve2d>();
                        // Polyline loops need at least two vertices. Edge loops run each edge
                        // through the full Convert, so edge issues, planarity checks and common
                        // properties apply to edges too; an edge whose element is not an LcCurve2d
                        // fails the cast.
                        if (loop.IsPolyline && loop.Vertices is { Count: >= 2 }) foreach (Curve2d curve in Segments(loop.Vertices, true)) loopCurve.append(curve);
                        else if (!loop.IsPolyline && loop.Edges is { Count: > 0 }) foreach (ExtractedEntity edge in loop.Edges) loopCurve.append(((LcCurve2d)Convert(edge, issues)).Curve);
                        else throw new NotSupportedException("填充边界缺少顶点或 edges 几何；curve_types 名称不能代替曲线。");
                        hatch.BoundaryLoops.appendLoop(loopCurve, loop.LoopType);
                    }
                    result = hatch; break;
                default: throw new NotSupportedException("尚未实现提取实体转换：" + item.Type);
            }
            // Common properties for every type; an unknown layer name creates a default layer
            // through Layer.
            result.Layer = Layer(item.Layer).Name; result.Visible = item.Visible; result.Color = Color(item.ColorIndex, item.TrueColor);
            // v2 resolves the line type through resources, passing the layer's own line type and
            // the line type scale (default 1); older schemas look the name up directly, with a
            // Continuous fallback.
            if (input.Schema == "dwg-preview.extraction.v2") { CadColorHints.Set(result, ColorKind(item.ColorIndex, item.TrueColor)); resources.LineTypes.Apply(result, item.LineType ?? "ByLayer", input.Layers.FirstOrDefault(layer => layer.Name.Equals(item.Layer, StringComparison.OrdinalIgnoreCase))?.LineType, item.LineTypeScale ?? 1, issues); }
            else result.LineType = LineType(item.LineType ?? "ByLayer", issues);
            if (item.LineWeight.HasValue) result.LineWeight = item.LineWeight.Value.ToString(CultureInfo.InvariantCulture);
            return result;
        }
        /// <summary>
        /// The block is cached before its entities are converted, so a nested reference to the same
        /// name returns this block instead of converting it again. An existing document block of
        /// that name is reused with its elements cleared.
        /// </summary>
        private LcBlock Block(string name)
        {
            if (blocks.TryGetValue(name, out LcBlock existing)) return existing;
            ExtractedBlock definition = input.Blocks.First(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            LcBlock block = document.Blocks.FirstOrDefault(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (block is null) { block = document.CreateObject<LcBlock>(); block.Name = definition.Name; document.Blocks.Add(block); }
            else block.Elements.Clear();
            block.BasePoint = Point(definition.Origin); blocks.Add(name, block);
            List<string> convertIssues = new List<string>();
            // A failing entity is recorded with the block name and its handle and then skipped, so
            // the rest of the block still converts.
            foreach (ExtractedEntity entity in definition.Entities) { try { block.Elements.Add(Convert(entity, convertIssues)); } catch (Exception ex) { convertIssues.Add("Block " + name + "/" + entity.Handle + ": " + ex.Message); } }
            blockIssues[name] = convertIssues.ToArray(); return block;
        }
        /// <summary>
        /// Case-insensitive lookup. A new layer gets color uint.MaxValue and Continuous, and a
        /// message is added only when the input has no definition for that name.
        /// </summary>
        private LcLayer Layer(string name)
        {
            LcLayer existing = document.Layers.FirstOrDefault(layer => layer.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (existing is not null) return existing;
            LcLayer layer = document.CreateObject<LcLayer>(); layer.Name = name; layer.Color = uint.MaxValue; layer.SetLineType(document.LineTypes["Continuous"]); document.Layers.Add(layer);
            if (!input.Layers.Any(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) ResourceIssues.Add("图层缺少定义，使用默认样式：" + name);
            return layer;
        }
        /// <summary>
        /// v2 defers to resources. Otherwise an existing line type keeps its stored name, and an
        /// unknown one falls back to Continuous with a message.
        /// </summary>
        private string LineType(string name, List<string> issues)
        {
            if (input.Schema == "dwg-preview.extraction.v2") return resources.LineTypes.Resolve(name, issues);
            LcLineType existing = document.LineTypes.FirstOrDefault(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (existing is not null) return existing.Name;
            issues.Add("线型缺少定义，使用 Continuous：" + name); return "Continuous";
        }
        /// <summary>
        /// A null style maps to Standard without a message. Otherwise resources adds its style
        /// messages first, then the name is matched case-insensitively.
        /// </summary>
        private string TextStyle(string name, List<string> issues)
        {
            if (name is null) return "Standard";
            resources.AddStyleIssues(name, issues);
            LcTextStyle existing = document.TextStyles.FirstOrDefault(item => item.StyleName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (existing is not null) return existing.StyleName;
            issues.Add("文字样式缺少定义，使用 Standard：" + name); return "Standard";
        }
        /// <summary>
        /// Rotation arrives in radians and is stored in degrees; for example π/2 becomes 90.
        /// </summary>
        private void ConfigureText(LcText target, string text, double[] position, double height, double rotation, double widthFactor, string style, List<string> issues)
        {
            target.TextString = text; target.TextStyleName = TextStyle(style, issues); target.Location = Point(position); target.Height = height; target.Rotation = rotation * 180 / Math.PI; target.WidthFactor = widthFactor;
        }
        /// <summary>
        /// True color wins and gets a full alpha byte: rgb 0x00FF00 becomes 0xFF00FF00, written as
        /// "4278255360". Index null or 256 gives ByLayer, 0 gives ByBlock, and other indexes go
        /// through netDxf's ACI table to an unsigned ARGB string.
        /// </summary>
        private static string Color(int? index, int? rgb)
        {
            if (rgb is not null) return unchecked((uint)(0xff000000 | rgb.Value)).ToString(CultureInfo.InvariantCulture);
            if (index is null or 256) return "ByLayer";
            if (index == 0) return "ByBlock";
            return unchecked((uint)netDxf.AciColor.FromCadIndex((short)index.Value).ToColor().ToArgb()).ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// True color or index 1–255 is Explicit, except index 7, which is ByBackground; null, 0
        /// and 256 are Unknown.
        /// </summary>
        private static CadColorKind ColorKind(int? index, int? rgb)
        {
            if (rgb is not null) return CadColorKind.Explicit;
            return index == 7 ? CadColorKind.ByBackground : index is > 0 and < 256 ? CadColorKind.Explicit : CadColorKind.Unknown;
        }
        /// <summary>
        /// A supplied 4×4 matrix is read row by row, with translation in entries 3 and 7. It must
        /// not couple Z or be projective, and its 2D part must be invertible (m0·m5 ≠ m1·m4).
        /// Otherwise the transform is built from rotation and scale so that the origin lands on
        /// Position. For example, origin (1,0), position (10,0) and X scale 2 give X translation 10
        /// − 2 = 8.
        /// </summary>
        private static Matrix3 BlockMatrix(ExtractedEntity item, double[] origin)
        {
            if (item.Matrix is not null)
            {
                double[] m = item.Matrix;
                if (m[2] != 0 || m[6] != 0 || m[8] != 0 || m[9] != 0 || m[11] != 0 || m[12] != 0 || m[13] != 0 || m[14] != 0 || m[15] != 1 || m[0] * m[5] == m[1] * m[4]) throw new NotSupportedException("块矩阵必须是可逆的平面仿射变换。");
                return new Matrix3(m[0], m[1], m[3], m[4], m[5], m[7], 0, 0, 1);
            }
            double[] scale = item.Scale ?? new double[] { 1, 1, 1 };
            if (scale[0] == 0 || scale[1] == 0 || origin[2] != 0) throw new NotSupportedException("块缩放不得为零，块原点必须位于 XY 平面。");
            double angle = item.Rotation ?? 0, cos = Math.Cos(angle), sin = Math.Sin(angle);
            double a = cos * scale[0], b = -sin * scale[1], c = sin * scale[0], d = cos * scale[1];
            return new Matrix3(a, b, item.Position[0] - a * origin[0] - b * origin[1], c, d, item.Position[1] - c * origin[0] - d * origin[1], 0, 0, 1);
        }
        /// <summary>
        /// Yields one segment per vertex pair, n − 1 for open lists and n for closed ones, where
        /// the last segment wraps back to the first vertex. The bulge stored on a vertex shapes the
        /// segment that starts there.
        /// </summary>
        private static IEnumerable<Curve2d> Segments(List<double[]> vertices, bool closed)
        {
            int count = closed ? vertices.Count : vertices.Count - 1;
            for (int i = 0; i < count; i++)
            {
                double[] start = vertices[i], end = vertices[(i + 1) % vertices.Count];
                double bulge = start.Length == 3 ? start[2] : 0;
                if (bulge == 0) { yield return new Line2d(Point(start), Point(end)); continue; }
                double dx = end[0] - start[0], dy = end[1] - start[1];
                // Bulge b is tan(sweep/4). The center sits off the chord midpoint, perpendicular
                // to it, at chord·(1/b − b)/4. For example, (0,0)→(2,0) with b = 1 gives center
                // (1,0), radius 1 and a sweep from π to 2π; a negative bulge marks the arc
                // clockwise.
                double offset = (1 / bulge - bulge) / 4;
                Vector2 center = new Vector2(start[0] + dx / 2 - dy * offset, start[1] + dy / 2 + dx * offset);
                double radius = Math.Sqrt(dx * dx + dy * dy) * (Math.Abs(bulge) + 1 / Math.Abs(bulge)) / 4;
                // A zero-length chord with a bulge gives radius 0 and is rejected here.
                if (!PreviewCompatibility.IsFinite(radius) || radius <= 0 || !PreviewCompatibility.IsFinite(center.X) || !PreviewCompatibility.IsFinite(center.Y)) throw new NotSupportedException("多段线 bulge 不能生成有限圆弧。");
                double startAngle = Math.Atan2(start[1] - center.Y, start[0] - center.X);
                yield return new Arc2d(startAngle, startAngle + 4 * Math.Atan(bulge), center, radius, bulge < 0);
            }
        }
        /// <summary>
        /// Drops any Z; RequirePlanar guarantees it was zero.
        /// </summary>
        private static Vector2 Point(double[] point) { return new Vector2(point[0], point[1]); }
        /// <summary>
        /// A normal, when present, must be exactly (0,0,1). Points with only two coordinates pass,
        /// and three-coordinate points need Z == 0, attribute positions included.
        /// </summary>
        private static void RequirePlanar(ExtractedEntity item)
        {
            if (item.Normal is not null && (item.Normal[0] != 0 || item.Normal[1] != 0 || item.Normal[2] != 1)) throw new NotSupportedException("非 world-XY 法线需要生产端先完成 OCS/WCS 转换，不能直接丢弃法线。");
            foreach (double[] point in new[] { item.StartPoint, item.EndPoint, item.Center, item.Position, item.MajorAxis })
                if (point is not null && point.Length == 3 && point[2] != 0) throw new NotSupportedException("提取几何必须处于 XY 平面，不能直接丢弃 Z。");
            foreach (ExtractedAttribute attribute in item.Attributes ?? new List<ExtractedAttribute>())
                if (attribute.Position is not null && attribute.Position.Length == 3 && attribute.Position[2] != 0) throw new NotSupportedException("块属性必须处于 XY 平面。");
        }
    }
}
