/*
 * Checks an extracted CAD document and throws InvalidDataException at the first rule it breaks; it
 * returns nothing. Validate first checks the schema version and which fields each version may use.
 * It then checks text styles, line types, header extents, layers, block definitions with their
 * entities, and model-space entities. One handle set is shared by block headers, entities and
 * block attributes, so handles must be unique across the whole document. A final memoized
 * depth-first walk resolves every block reference and rejects missing definitions, cycles and
 * nesting deeper than 64 levels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DwgPreview.AlbeDor.Adapters
{
    internal static class CadExtractionValidation
    {
        internal const string Schema = "dwg-preview.extraction.v1";
        internal const string SchemaV2 = "dwg-preview.extraction.v2";
        /// <summary>
        /// The match is exact and case-sensitive, so a schema string differing only in case is
        /// rejected.
        /// </summary>
        internal static bool IsSupportedSchema(string schema) => schema == Schema || schema == SchemaV2;

        internal static void Validate(ExtractedCadDocument document)
        {
            // Every collection is checked for null here, before any loop below iterates it.
            if (!IsSupportedSchema(document.Schema) || document.Header == null ||
                document.ModelSpace == null || document.Layers == null ||
                document.Blocks == null || document.TextStyles == null || document.LineTypes == null) throw new InvalidDataException("CAD 提取文档版本、header 或集合无效。");
            // In v2, SourceSha256 must be exactly 64 hex digits; a null value becomes "" and
            // fails. RequestId must be a Guid in "N" form (32 digits, no hyphens), and HostVersion
            // must be non-blank.
            if (document.Schema == SchemaV2 && (
                    !Regex.IsMatch(document.Header.SourceSha256 ?? "", "^[a-fA-F0-9]{64}$") ||
                    !Guid.TryParseExact(document.Header.RequestId, "N", out _) ||
                    string.IsNullOrWhiteSpace(document.Header.HostVersion))) throw new InvalidDataException("提取 v2 必须绑定 source_sha256、request_id 及 host_version。");
            if (!PreviewCompatibility.IsFinite(document.LineTypeScale) || document.LineTypeScale <= 0) throw new InvalidDataException("无效的全局线型比例。");
            // A v1 document must leave every v2 addition unused: no styles or line types, a scale
            // of exactly 1, and null provenance fields.
            if (document.Schema == Schema && (document.TextStyles.Count != 0 || document.LineTypes.Count != 0 ||
                    document.LineTypeScale != 1 || document.Header.SourceSha256 != null ||
                    document.Header.RequestId != null || document.Header.HostVersion != null))
                throw new InvalidDataException("新增提取资源和来源字段必须使用 v2。");

            // Names are compared case-insensitively, so "Standard" and "STANDARD" count as
            // duplicates; a false return from Add is the duplicate signal.
            var textStyles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var style in document.TextStyles)
            {
                // Height may be 0, but WidthFactor must be strictly positive; ObliqueAngle only
                // has to be finite.
                if (style == null || string.IsNullOrWhiteSpace(style.Name) || style.Font == null ||
                    !textStyles.Add(style.Name) || !PreviewCompatibility.IsFinite(style.WidthFactor) || style.WidthFactor <= 0 ||
                    !PreviewCompatibility.IsFinite(style.Height) || style.Height < 0 ||
                    !PreviewCompatibility.IsFinite(style.ObliqueAngle)) throw new InvalidDataException("无效或重复的提取文字样式。");
            }
            var lineTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var lineType in document.LineTypes)
            {
                // Dash values only need to be finite, so negative entries pass; Description may be
                // empty but not null.
                if (lineType == null || string.IsNullOrWhiteSpace(lineType.Name) ||
                    !lineTypes.Add(lineType.Name) || lineType.Description == null ||
                    lineType.Dashes == null || lineType.Dashes.Any(value => !PreviewCompatibility.IsFinite(value))) throw new InvalidDataException("无效或重复的提取线型。");
            }
            // Extents are optional, but when present each must hold exactly three finite numbers.
            Vector(document.Header.ExtentsMin, "header.extents_min", 3); Vector(document.Header.ExtentsMax, "header.extents_max", 3);

            var layers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var layer in document.Layers)
            {
                if (layer == null || string.IsNullOrWhiteSpace(layer.Name) || !layers.Add(layer.Name) || string.IsNullOrWhiteSpace(layer.LineType)) throw new InvalidDataException("图层缺少名称、重名或线型无效。");
                // Color allows indexes 0..256, which entities need. The next line narrows layers
                // to 1..255.
                Color(layer.ColorIndex, layer.TrueColor, layer.Name);
                if (layer.ColorIndex < 1 || layer.ColorIndex > 255) throw new InvalidDataException("图层 ACI 必须为 1..255，不能使用实体的 ByLayer/ByBlock 值。");
            }
            // One set collects block, entity and attribute handles, so a handle reused anywhere in
            // the document fails.
            var handles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keyed case-insensitively. The Depth walk below resolves references through this
            // dictionary, so a reference must match a definition name in everything but case.
            var blocks = new Dictionary<string, ExtractedBlock>(StringComparer.OrdinalIgnoreCase);
            foreach (var block in document.Blocks)
            {
                if (block == null || string.IsNullOrWhiteSpace(block.Name) ||
                    !blocks.TryAdd(block.Name, block) || block.Entities == null)
                    throw new InvalidDataException("块定义缺少名称、重名或缺少实体集合。");
                // Block origins are required and must have three components; two are not accepted
                // here.
                Vector(block.Origin, "block.origin", 3, required: true);
                // A block handle is optional, but when present it shares the uniqueness check with
                // all entity handles.
                if (block.Handle != null) Handle(block.Handle, handles);
                foreach (var entity in block.Entities)
                    Entity(entity, handles, version2: document.Schema == SchemaV2);
            }
            foreach (var entity in document.ModelSpace)
                Entity(entity, handles, version2: document.Schema == SchemaV2);

            // depths memoizes finished results; active holds the names on the current recursion
            // path.
            var depths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var active = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Every definition is walked, even unreferenced ones, so a cycle among unused blocks
            // still fails. Model-space references are then walked so that a name with no
            // definition is caught.
            foreach (var name in blocks.Keys) Depth(name);
            foreach (var entity in document.ModelSpace.Where(IsBlock)) Depth(entity.BlockName!);
            // Returns the nesting depth. A block with no block references has depth 1, and a block
            // that references it has depth 2.
            int Depth(string name)
            {
                if (depths.TryGetValue(name, out var known)) return known;
                if (!blocks.TryGetValue(name, out var block)) throw new InvalidDataException("引用的块定义不存在：" + name);
                // A name already active means a cycle, e.g. A references B and B references A. The
                // count cap stops recursion at 64 open frames.
                if (active.Count >= 64 || !active.Add(name))
                    throw new InvalidDataException("块定义循环引用或嵌套超过 64 层：" + name);
                // DefaultIfEmpty(0) keeps Max from throwing when a block contains no references.
                var depth = 1 + (block.Entities.Where(IsBlock)
                                 .Select(child => Depth(child.BlockName!)).DefaultIfEmpty(0).Max());
                if (depth > 64) throw new InvalidDataException("块定义嵌套超过 64 层：" + name);
                // The name leaves the path only after its children succeed, and the result is
                // cached so shared sub-blocks are walked once.
                active.Remove(name); depths[name] = depth; return depth;
            }
        }

        /// <summary>
        /// Dimension is treated as a block reference. It must name a block, takes part in the depth
        /// walk, and may carry a matrix and attributes.
        /// </summary>
        internal static bool IsBlock(ExtractedEntity entity) =>
            entity.Type is "BlockReference" or "Insert" or "Dimension";

        /// <summary>
        /// edge is true only for hatch boundary edges; those skip handle registration. When
        /// version2 is false, every v2-only field is rejected.
        /// </summary>
        private static void Entity(
            ExtractedEntity? entity, HashSet<string> handles, bool edge = false,
            bool version2 = false)
        {
            if (entity == null || string.IsNullOrWhiteSpace(entity.Type) ||
                string.IsNullOrWhiteSpace(entity.Layer)) throw new InvalidDataException("提取实体缺少类型或图层。");
            if (!edge) Handle(entity.Handle, handles);
            // v1 forbids the Dimension and Solid types and any non-null v2-only field.
            if (!version2 && (entity.Type is "Dimension" or "Solid" || entity.HatchPattern != null ||
                entity.NativeType != null || entity.Issues != null ||
                entity.Clockwise != null || entity.LineTypeScale != null ||
                entity.HorizontalMode != null || entity.VerticalMode != null ||
                entity.AlignmentPoint != null || entity.ObliqueAngle != null ||
                entity.MirroredInX != null || entity.MirroredInY != null ||
                entity.Attachment != null || entity.HatchStyle != null))
                throw new InvalidDataException("此实体字段要求提取 v2。");
            if (entity.Issues is { } issues &&
                issues.Any(issue => string.IsNullOrWhiteSpace(issue)))
                throw new InvalidDataException("提取 issues 必须为非空文本。");
            // Nullable patterns do not match null, so absent modes pass. Present values must lie
            // in these ranges: horizontal 0..5, vertical 0..3, attachment 1..9, hatch style 0..2.
            if (entity.HorizontalMode is < 0 or > 5 || entity.VerticalMode is < 0 or > 3 ||
                entity.Attachment is < 1 or > 9 || entity.HatchStyle is < 0 or > 2)
                throw new InvalidDataException("无效的提取文字对齐模式。");
            Color(entity.ColorIndex, entity.TrueColor, entity.Handle);
            // Bounds hold min x,y,z then max x,y,z; equal min and max, a zero-size box, is
            // allowed.
            if (entity.Bounds != null)
            {
                Vector(entity.Bounds, "bounds", 6, required: true);
                if (entity.Bounds[0] > entity.Bounds[3] || entity.Bounds[1] > entity.Bounds[4] || entity.Bounds[2] > entity.Bounds[5]) throw new InvalidDataException("提取实体范围倒置：" + entity.Handle);
            }
            // These points are optional here and may have 2 or 3 components; the type switch below
            // makes some of them required.
            foreach (var point in new[] { entity.StartPoint, entity.EndPoint, entity.Center, entity.Position, entity.MajorAxis, entity.AlignmentPoint })
                Vector(point, "point/vector", 2, allowThree: true);
            Vector(entity.Normal, "normal", 3); Vector(entity.Scale, "scale", 3);
            Vector(entity.Matrix, "matrix", 16);
            if (entity.Matrix != null && !IsBlock(entity)) throw new InvalidDataException("matrix 只能用于块参照。");
            // Only finiteness is checked here; null values are skipped, and signs are checked per
            // type below.
            foreach (var value in new double?[] { entity.Radius, entity.StartAngle, entity.EndAngle, entity.RadiusRatio, entity.StartParam, entity.EndParam, entity.ConstantWidth, entity.Height, entity.Width, entity.Rotation, entity.WidthFactor, entity.LineWeight, entity.LineTypeScale, entity.ObliqueAngle })
                if (value.HasValue && !PreviewCompatibility.IsFinite(value.Value)) throw new InvalidDataException("非有限几何参数：" + entity.Handle);
            if (entity.Vertices != null) Vertices(entity.Vertices);

            // Types not listed here get only the generic checks above.
            switch (entity.Type)
            {
                case "Line":
                    Point(entity.StartPoint, "start_point"); Point(entity.EndPoint, "end_point");
                    break;
                case "Circle":
                case "Arc":
                    Point(entity.Center, "center"); Positive(entity.Radius, "radius");
                    // The angles only need to be present and finite; their range is not checked.
                    if (entity.Type == "Arc" && (entity.StartAngle == null || entity.EndAngle == null))
                        throw new InvalidDataException("圆弧必须声明弧度制 start_angle/end_angle。");
                    break;
                case "Ellipse":
                    Point(entity.Center, "center"); Point(entity.MajorAxis, "major_axis"); Positive(entity.RadiusRatio, "radius_ratio");
                    // The ratio must lie in (0,1]. MajorAxis is non-null here because Point
                    // required it. Only x and y are tested, so [0,0,5] is rejected.
                    if (entity.RadiusRatio > 1D || (entity.MajorAxis![0] == 0 && entity.MajorAxis[1] == 0)) throw new InvalidDataException("椭圆主轴或轴比无效。");
                    break;
                case "Polyline":
                case "LwPolyline":
                    if (entity.Vertices == null || entity.Vertices.Count < 2) throw new InvalidDataException("多段线必须有至少两个顶点。");
                    // A null ConstantWidth passes, because comparing null with 0 is false.
                    if (entity.ConstantWidth < 0) throw new InvalidDataException("多段线宽度不得为负。");
                    break;
                case "Text":
                case "DBText":
                case "MText":
                    Point(entity.Position, "position"); Positive(entity.Height, "height");
                    if (entity.Text == null) throw new InvalidDataException("文字实体缺少 text。");
                    if (entity.WidthFactor != null) Positive(entity.WidthFactor, "width_factor");
                    if (entity.Width < 0) throw new InvalidDataException("文字框宽度不得为负。");
                    // Width is the MText paragraph box, so any other text type that sets it is
                    // rejected.
                    if (entity.Type != "MText" && entity.Width != null)
                        throw new InvalidDataException("width 为 MText 段落框宽度；DBText 请使用 width_factor。");
                    break;
                case "Insert":
                case "BlockReference":
                case "Dimension":
                    if (string.IsNullOrWhiteSpace(entity.BlockName)) throw new InvalidDataException("块参照缺少 block_name。");
                    // When a matrix supplies the placement, Position is not required.
                    if (entity.Matrix == null) Point(entity.Position, "position");
                    break;
                case "Solid":
                    // Unlike other vertex lists, every SOLID vertex must have exactly two
                    // components, with no bulge.
                    if (entity.Vertices == null || entity.Vertices.Count is not (3 or 4) ||
                        entity.Vertices.Any(point => point.Length != 2))
                        throw new InvalidDataException("SOLID 必须包含三个或四个二维顶点。");
                    break;
                case "Hatch":
                    // The loop list must exist but may be empty.
                    if (entity.HatchLoops == null) throw new InvalidDataException("填充缺少 hatch_loops。");
                    foreach (var loop in entity.HatchLoops)
                    {
                        if (loop == null) throw new InvalidDataException("填充边界不得为 null。");
                        if (loop.LoopType < 0) throw new InvalidDataException("填充环标记不得为负。");
                        if (loop.Vertices != null) Vertices(loop.Vertices);
                        if (loop.Edges != null)
                        {
                            foreach (var hatchEdge in loop.Edges)
                            {
                                if (hatchEdge == null || hatchEdge.Type is not ("Line" or "Arc" or "Circle" or "Ellipse"))
                                    throw new InvalidDataException("填充 edges 只能包含 Line、Arc、Circle、Ellipse 几何。");
                                // Edges recurse with edge: true, so they need a type and layer but
                                // register no handle. The version flag is passed on, so v1 edges
                                // still reject v2 fields.
                                Entity(hatchEdge, handles, edge: true, version2: version2);
                            }
                        }
                    }
                    // Only a v2 entity reaches this with a non-null pattern, because v1 already
                    // rejected HatchPattern above.
                    var pattern = entity.HatchPattern;
                    if (pattern != null)
                    {
                        if (string.IsNullOrWhiteSpace(pattern.Name) ||
                            pattern.Type is < 0 or > 2 || pattern.Style is < 0 or > 2 ||
                            !PreviewCompatibility.IsFinite(pattern.Angle) ||
                            !PreviewCompatibility.IsFinite(pattern.Scale) || pattern.Scale <= 0 ||
                            pattern.Lines == null || pattern.Lines.Count == 0)
                            throw new InvalidDataException("无效的提取填充图案。");
                        foreach (var line in pattern.Lines)
                        {
                            if (line == null || !PreviewCompatibility.IsFinite(line.Angle) ||
                                line.Dashes == null || line.Dashes.Any(value => !PreviewCompatibility.IsFinite(value)))
                                throw new InvalidDataException("无效的提取填充图案线。");
                            // Base and offset must each have exactly two components.
                            Vector(line.Base, "hatch_pattern.base", 2, required: true); Vector(line.Offset, "hatch_pattern.offset", 2, required: true);
                        }
                    }
                    break;
            }
            if (entity.Attributes != null)
            {
                // Attribute handles go into the same shared set as entity handles.
                if (!IsBlock(entity)) throw new InvalidDataException("只有块参照可以声明 attributes。");
                foreach (var attribute in entity.Attributes)
                {
                    if (attribute == null || attribute.Text == null || string.IsNullOrWhiteSpace(attribute.Tag) ||
                        string.IsNullOrWhiteSpace(attribute.Layer))
                        throw new InvalidDataException("块属性的 tag、text 或图层无效。");
                    Handle(attribute.Handle, handles);
                    if (!version2 && (attribute.ColorIndex != null || attribute.TrueColor != null ||
                        attribute.HorizontalMode != null || attribute.VerticalMode != null ||
                        attribute.AlignmentPoint != null || attribute.ObliqueAngle != null ||
                        attribute.MirroredInX != null || attribute.MirroredInY != null))
                        throw new InvalidDataException("此块属性字段要求提取 v2。");
                    Color(attribute.ColorIndex, attribute.TrueColor, attribute.Handle);
                    Vector(attribute.AlignmentPoint, "attribute.alignment_point", 2, allowThree: true);
                    if (attribute.HorizontalMode is < 0 or > 5 || attribute.VerticalMode is < 0 or > 3 ||
                        (attribute.ObliqueAngle is { } oblique && !PreviewCompatibility.IsFinite(oblique)))
                        throw new InvalidDataException("无效的块属性对齐或倾斜。");
                    // Positive also rejects null, so position, height and width factor must all be
                    // present and positive.
                    Point(attribute.Position, "attribute.position");
                    Positive(attribute.Height, "attribute.height");
                    Positive(attribute.WidthFactor, "attribute.width_factor");
                    if (!PreviewCompatibility.IsFinite(attribute.Rotation)) throw new InvalidDataException("块属性旋转值无效。");
                }
            }
        }
        /// <summary>
        /// A handle is 1 to 16 hex digits with no leading zero, so "0" and "01" fail. The set's
        /// comparer ignores case, so "1A" and "1a" collide.
        /// </summary>
        private static void Handle(string? handle, HashSet<string> handles)
        {
            if (handle == null || !Regex.IsMatch(handle, "^[1-9A-Fa-f][0-9A-Fa-f]{0,15}$") ||
                !handles.Add(handle)) throw new InvalidDataException("缺少、非法或重复的十六进制 handle：" + handle);
        }
        /// <summary>
        /// Index 0..256 and a 24-bit RGB value 0..0xFFFFFF; null skips either check.
        /// </summary>
        private static void Color(int? index, int? rgb, string subject)
        {
            if ((index != null && (index < 0 || index > 256)) || (rgb != null && (rgb < 0 || rgb > 0xFFFFFF)))
                throw new InvalidDataException("ACI/TrueColor 超出范围：" + subject);
        }
        private static void Vertices(List<double[]> vertices)
        {
            // Each vertex is [x,y] or [x,y,bulge].
            foreach (var vertex in vertices) Vector(vertex, "vertex [x,y,bulge]", 2, required: true, allowThree: true);
        }
        private static void Point(double[]? value, string name) => Vector(value, name, 2, required: true, allowThree: true);
        private static void Positive(double? value, string name)
        {
            if (value == null || !PreviewCompatibility.IsFinite(value.Value) || value.Value <= 0D)
                throw new InvalidDataException(name + " 必须为有限正数。");
        }
        /// <summary>
        /// A null value passes unless required. Otherwise the length must equal length, or be 3
        /// when allowThree is set. For example, length 2 with allowThree accepts [1,2] and [1,2,0]
        /// but rejects [1,2,3,4]; every number must be finite.
        /// </summary>
        private static void Vector(double[]? value, string name, int length,
            bool required = false, bool allowThree = false)
        {
            if (value == null && !required) return;
            if (value == null || (value.Length != length && !(allowThree && value.Length == 3)) ||
                value.Any(number => !PreviewCompatibility.IsFinite(number)))
                throw new InvalidDataException("无效的 " + name + "。");
        }
    }
}
