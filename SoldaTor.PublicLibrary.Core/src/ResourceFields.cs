/*
 * Describes each resource field as a path, label, group, CLR type and accepted header aliases, and
 * converts between cell text, stored JSON values and display text. It also creates, copies and
 * deletes catalog resources. ResourceFields.ForKind builds the field list from four fixed
 * top-level fields plus one field per public instance property of the kind's data class, taking
 * labels from the static Definitions table. ParseText and Display then use each field's Type and
 * Choices. ResourceOperations works on ResourceRecord lists, and AvailableCode picks the first
 * free numbered code for both new resources and copies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.PublicLibrary.Core
{
    public sealed class ResourceFieldDefinition
    {
        /// <summary>
        /// Paths ending in "Mm" (case-sensitive) get "（mm）" appended to the label, so a label L
        /// becomes "L（mm）". LegacyAliases keeps both the suffixed and the plain label ahead of the
        /// extra aliases, and duplicates are dropped case-insensitively with the first occurrence
        /// kept.
        /// </summary>
        public ResourceFieldDefinition(string path, string label, string group, Type type, params string[] aliases)
        {
            Path = path;
            Label = path.EndsWith("Mm", StringComparison.Ordinal) ? label + "（mm）" : label;
            Group = group;
            Type = type;
            LegacyAliases = new[] { Label, label }.Concat(aliases).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
        public string Path { get; }
        public string Label { get; }
        public string Group { get; }
        public Type Type { get; }
        public IReadOnlyList<string> LegacyAliases { get; }
        /// <summary>
        /// Only exactly List&lt;string&gt; counts as a list; any other collection type falls
        /// through to the invalid-type error in ParseText.
        /// </summary>
        public bool IsList => Type == typeof(List<string>);
        /// <summary>
        /// Keys are the stored values and values are their display labels, and a new dictionary is
        /// built on every read. An empty dictionary means free text. The installation-position
        /// choices apply only when the group is the panel-classification group, which ForKind
        /// assigns only for panel resources.
        /// </summary>
        public IReadOnlyDictionary<string, string> Choices
        {
            get
            {
                if (Path == "/data/panelKind") return new Dictionary<string, string>
                {
                    ["profiled"] = "压型板", ["sandwich"] = "夹芯板", ["steelBarTrussDeck"] = "钢筋桁架板", ["other"] = "其他"
                };
                if (Path == "/data/installationPosition" && Group == "板材分类") return new Dictionary<string, string>
                {
                    ["wall"] = "墙面", ["roof"] = "屋面", ["floorDeck"] = "楼承板"
                };
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Turns cell text into the JSON value stored for this field. Blank input becomes JSON
        /// null, except for "/name". Failures are reported as ResourceContractException with the
        /// field label.
        /// </summary>
        public JsonElement ParseText(string text)
        {
            // Null text is handled as empty text from here on.
            var trimmed = text ?? string.Empty;
            var underlying = Nullable.GetUnderlyingType(Type) ?? Type;
            if (IsList) throw new ResourceContractException("有序列表请在明细表中编辑。");
            object? value;
            if (underlying == typeof(string))
            {
                // An empty string is stored as null for every string field except "/name", which
                // keeps "".
                value = trimmed.Length == 0 && Path != "/name" ? null : trimmed;
                if (Choices.Count > 0 && value is string candidate)
                {
                    // Either the stored key or its display label is accepted, matched exactly. For
                    // panelKind, "other" and its label both store "other".
                    var pair = Choices.FirstOrDefault(pair => pair.Key == candidate || pair.Value == candidate);
                    // When nothing matches, FirstOrDefault returns a default pair whose Key is
                    // null.
                    if (pair.Key is null) throw new ResourceContractException(Label + "选项无效。");
                    value = pair.Key;
                }
            }
            else if (string.IsNullOrWhiteSpace(trimmed)) value = null;
            else if (underlying == typeof(double))
            {
                // Invariant culture with thousands separators and exponents allowed, so "1,200.5"
                // gives 1200.5 and "1e3" gives 1000. TryParse also accepts NaN and infinity
                // tokens, hence the explicit finite check.
                if (!double.TryParse(trimmed, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var number)
                    || double.IsNaN(number) || double.IsInfinity(number)) throw new ResourceContractException(Label + "必须为有限数值。");
                value = number;
            }
            else if (underlying == typeof(int))
            {
                // NumberStyles.Integer allows a sign and surrounding whitespace but not
                // separators, and values outside the int range fail TryParse.
                if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                    throw new ResourceContractException(Label + "必须为整数。");
                value = number;
            }
            else if (underlying == typeof(bool))
                value = trimmed.Trim().ToLowerInvariant() switch { "true" or "模数" or "1" or "是" => true, "false" or "非模数" or "0" or "否" => false, _ => throw new ResourceContractException(Label + "必须为“是”或“否”。") };
            else throw new ResourceContractException("字段类型无效：" + Label);
            // Serializing and re-parsing yields a JsonElement for any of the value shapes above.
            // Clone detaches the element so it stays valid after the document is disposed.
            using var document = JsonDocument.Parse(JsonSerializer.Serialize(value));
            return document.RootElement.Clone();
        }

        /// <summary>
        /// Reverses ParseText for display. Booleans map to the same yes/no words ParseText accepts,
        /// and choice keys map back to their labels.
        /// </summary>
        public string Display(JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Null || value.ValueKind == JsonValueKind.Undefined) return string.Empty;
            if (value.ValueKind == JsonValueKind.True) return "是";
            if (value.ValueKind == JsonValueKind.False) return "否";
            // Doubles use the "R" round-trip format, so redisplayed text parses back to the same
            // number. Integer fields fall through to Canonicalize.
            if (value.ValueKind == JsonValueKind.Number && (Nullable.GetUnderlyingType(Type) ?? Type) == typeof(double))
                return value.GetDouble().ToString("R", CultureInfo.InvariantCulture);
            if (value.ValueKind == JsonValueKind.String)
            {
                var raw = value.GetString()!;
                // A string outside the choices is shown as stored rather than rejected.
                return Choices.TryGetValue(raw, out var label) ? label : raw;
            }
            return ResourceJson.Canonicalize(value);
        }
    }

    public static class ResourceFields
    {
        private sealed class Definition
        {
            public Definition(string label, string group, params string[] aliases) { Label = label; Group = group; Aliases = aliases; }
            public string Label { get; }
            public string Group { get; }
            public string[] Aliases { get; }
        }
        /// <summary>
        /// Keyed by the C# property name on NodeData, EdgeData or PanelData. ForKind throws when a
        /// data-class property has no entry, so each new property needs one here. The Aliases
        /// entries are extra header names accepted on import.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, Definition> Definitions = new Dictionary<string, Definition>
        {
            ["ProductSystem"] = new Definition("产品系统名称", "基本信息", "ProductSystem"),
            ["SystemType"] = new Definition("节点系统类别", "基本信息", "JieDianSystemType"),
            ["InstallationPosition"] = new Definition("安装位置", "节点参数"),
            ["EdgeIds"] = new Definition("关联收边", "节点参数", "ShouBianNumbers"),
            ["Alignment"] = new Definition("对齐方式", "节点参数", "JieDianAlignment"),
            ["DrawingScale"] = new Definition("绘图比例", "基本信息"),
            ["PanelSetbackMm"] = new Definition("板材内缩", "节点参数", "PanelSetback"),
            ["PanelQiKou"] = new Definition("板材企口", "节点参数"),
            ["IsModel"] = new Definition("模数/非模数", "节点参数"),
            ["ZhongFengType"] = new Definition("中缝形式", "节点参数"),
            ["HengFengType"] = new Definition("横缝形式", "节点参数"),
            ["ThicknessMm"] = new Definition("厚度", "尺寸与截面", "ShouBianThickness", "产品厚度", "板厚", "钢板料厚"),
            ["Category"] = new Definition("收边分类", "基本信息", "ShouBianCategory"),
            ["ExpandedWidthMm"] = new Definition("展宽", "尺寸与截面", "ZhanKuan"),
            ["Lengths"] = new Definition("边长数组", "尺寸与截面"),
            ["Angles"] = new Definition("角度数组", "尺寸与截面"),
            ["BendCount"] = new Definition("折弯数量", "尺寸与截面", "ZheWanCount"),
            ["MinBianType"] = new Definition("抿边形式", "尺寸与截面"),
            ["LayoutMode"] = new Definition("布置模式", "分段与布置"),
            ["MaxSegmentLengthMm"] = new Definition("最大分段长度", "分段与布置", "MaxSegmentLength"),
            ["SegmentOverlapMm"] = new Definition("分段搭接长度", "分段与布置", "SegmentDaJieLength"),
            ["DivisionLogic"] = new Definition("分割算法", "分段与布置"),
            ["ItemLengthMm"] = new Definition("单件长度", "分段与布置", "ItemLength"),
            ["ItemSpacingMm"] = new Definition("单件间隔", "分段与布置", "ItemSpacing"),
            ["StartEndExtensionMm"] = new Definition("首尾端延伸长度", "分段与布置", "StartEndExtensionLength"),
            ["Material"] = new Definition("材质", "材质与表面"),
            ["Color"] = new Definition("颜色", "材质与表面", "色号"),
            ["PanelKind"] = new Definition("板材类别", "板材分类"),
            ["PanelType"] = new Definition("板材类型", "板材分类"),
            ["Profile"] = new Definition("板型", "板材分类"),
            ["EffectiveWidthMm"] = new Definition("有效宽度", "尺寸与截面", "排板板宽"),
            ["RawMaterialWidthMm"] = new Definition("原材宽度", "尺寸与截面", "材料板宽"),
            ["OuterRawMaterialWidthMm"] = new Definition("外板原材宽度", "外板参数", "外层原材宽度", "外板材料板宽"),
            ["InnerRawMaterialWidthMm"] = new Definition("内板原材宽度", "内板参数", "内层原材宽度", "内板材料板宽"),
            ["ExpandWidthMm"] = new Definition("展宽", "尺寸与截面"),
            ["RebarDiameter"] = new Definition("钢筋直径", "尺寸与截面"),
            ["YieldRate"] = new Definition("得板率", "尺寸与截面", "利用率"),
            ["DecorationSurface"] = new Definition("装饰面", "材质与表面"),
            ["ProfileHeightMm"] = new Definition("波峰高度", "尺寸与截面", "波高"),
            ["ProfilePitchMm"] = new Definition("波距", "尺寸与截面"),
            ["JointType"] = new Definition("企口", "尺寸与截面"),
            ["OuterThicknessMm"] = new Definition("外板料厚", "外板参数", "外板厚度"),
            ["OuterColor"] = new Definition("外板颜色", "外板参数", "外板色号"),
            ["OuterCoating"] = new Definition("外板涂层", "外板参数"),
            ["OuterCorrosionProtection"] = new Definition("外板防腐", "外板参数", "外板防腐要求"),
            ["OuterTexture"] = new Definition("外板纹理", "外板参数"),
            ["CoreThicknessMm"] = new Definition("芯材厚度", "芯材参数"),
            ["CoreMaterial"] = new Definition("芯材", "芯材参数", "芯材类型"),
            ["InnerThicknessMm"] = new Definition("内板料厚", "内板参数", "内板厚度"),
            ["InnerColor"] = new Definition("内板颜色", "内板参数", "内板色号"),
            ["InnerCoating"] = new Definition("内板涂层", "内板参数"),
            ["InnerCorrosionProtection"] = new Definition("内板防腐", "内板参数", "内板防腐要求"),
            ["InnerTexture"] = new Definition("内板纹理", "内板参数"),
            ["Coating"] = new Definition("涂层", "材质与表面", "镀层"),
            ["Substrate"] = new Definition("基材", "材质与表面", "材质"),
            ["Strength"] = new Definition("强度", "材质与表面", "屈服强度"),
            ["Manufacturer"] = new Definition("厂家", "材质与表面", "制造商", "品牌"),
            ["CorrosionProtection"] = new Definition("防腐", "材质与表面", "防腐要求"),
        };

        /// <summary>
        /// Returns the four fixed fields in a fixed order, followed by the data properties in
        /// reflection order. Any kind other than "node" or "edge" gets the panel labels and the
        /// PanelData type.
        /// </summary>
        public static IReadOnlyList<ResourceFieldDefinition> ForKind(string kind)
        {
            ResourceLayout.Root(kind);
            var fields = new List<ResourceFieldDefinition>();
            fields.Add(new ResourceFieldDefinition("/code", kind == "node" ? "节点编号" : kind == "edge" ? "收边编号" : "材料编码", "基本信息", typeof(string), "Id", "ID", "NodeId", "ShouBianId", "材料代码", "板材编号", "编码"));
            fields.Add(new ResourceFieldDefinition("/name", kind == "node" ? "节点名称" : kind == "edge" ? "收边名称" : "板材名称（板型）", "基本信息", typeof(string), "JieDianName", "ShouBianName", "PanelName", "板材名称(板型)", "板材名称", "材料名称"));
            fields.Add(new ResourceFieldDefinition("/revision", "文件版本", "基本信息", typeof(string), "Revision"));
            fields.Add(new ResourceFieldDefinition("/notes", "备注", "基本信息", typeof(string), "Notes", "Remark", "说明"));

            var dataType = kind == "node" ? typeof(NodeData) : kind == "edge" ? typeof(EdgeData) : typeof(PanelData);
            foreach (var property in dataType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!Definitions.TryGetValue(property.Name, out var definition))
                    throw new InvalidOperationException("字段缺少产品定义：" + property.Name);
                // "PanelSetbackMm" becomes "/data/panelSetbackMm", which also triggers the mm
                // label suffix.
                var path = "/data/" + JsonNamingPolicy.CamelCase.ConvertName(property.Name);
                // For panels, InstallationPosition is moved into the panel-classification group so
                // that Choices offers the wall/roof/floorDeck values. The property name itself is
                // always added as an alias.
                fields.Add(new ResourceFieldDefinition(path, definition.Label,
                    kind == "panel" && property.Name == nameof(PanelData.InstallationPosition) ? "板材分类" : definition.Group, property.PropertyType,
                    definition.Aliases.Concat(new[] { property.Name }).ToArray()));
            }
            return fields;
        }

        /// <summary>
        /// Strips the ends and removes every space, CR and LF inside the header, so " Item
        /// Length\r\n" becomes "ItemLength". Null becomes empty, and tabs inside are kept.
        /// </summary>
        public static string NormalizeHeader(string header)
        {
            return (header ?? string.Empty).Trim().Replace(" ", string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);
        }
    }

    public static class ResourceOperations
    {
        /// <summary>
        /// Panels start without a code. Nodes and edges get the first free "N-###" or "E-###" among
        /// same-kind resources in the whole catalog passed in, across all sources.
        /// </summary>
        public static LibraryResource NewDefinition(string kind, IEnumerable<ResourceRecord> catalog)
        {
            var resource = kind switch
            {
                "panel" => (LibraryResource)new PanelResource { Name = "新板材" },
                "node" => new NodeResource { Name = "新节点" },
                "edge" => new EdgeResource { Name = "新收边" },
                _ => throw new ResourceContractException("不支持的资源类型：" + kind + "。"),
            };
            if (kind != "panel") resource.Code = AvailableCode(kind == "node" ? "N" : "E", kind, catalog.Select(record => record.Resource));
            return resource;
        }

        /// <summary>
        /// Lists same-source nodes whose EdgeIds contain the target's id. The result is empty when
        /// the target is not an edge.
        /// </summary>
        public static IReadOnlyList<ResourceRecord> ReferencingNodes(ResourceRecord target, IEnumerable<ResourceRecord> catalog)
        {
            return catalog.Where(record => record.Key.SourceId == target.Key.SourceId
                && record.Resource is NodeResource node && target.Resource is EdgeResource
                && node.Data.EdgeIds.Contains(target.Key.Id)).ToList();
        }

        /// <summary>
        /// Returns unsaved copies: the source copy first, then, if requested, copies of its related
        /// edges in EdgeIds order. Codes are kept unique only within the source's own records.
        /// </summary>
        public static IReadOnlyList<LibraryResource> CopyDefinitions(ResourceRecord source, IEnumerable<ResourceRecord> catalog, bool includeRelatedEdges = false)
        {
            if (!source.IsBusinessValid) throw new ResourceContractException("业务定义无效，请先修复后复制。");
            var sourceRecords = catalog.Where(record => record.Key.SourceId == source.Key.SourceId).ToList();
            var occupied = sourceRecords.Select(record => record.Resource).ToList();
            var copies = new List<LibraryResource>();

            // Each copy gets a new 32-hex-digit id, no representations (so no assets), a suffixed
            // name and no revision. A code "N-001" becomes "N-001-COPY-001", or the next free
            // number after it.
            LibraryResource Duplicate(LibraryResource original)
            {
                var copy = ResourceJson.Clone(original);
                copy.Id = Guid.NewGuid().ToString("N");
                copy.Representations.Clear();
                copy.Name = original.Name + "（副本）";
                copy.Revision = null;
                if (copy.Code is not null)
                    copy.Code = AvailableCode(copy.Code + "-COPY", copy.Kind, occupied);
                // Registering the copy lets later copies in the same call see its code and avoid
                // it.
                occupied.Add(copy);
                copies.Add(copy);
                return copy;
            }

            var first = Duplicate(source.Resource);
            if (includeRelatedEdges && first is NodeResource firstNode)
            {
                var edgeIds = new List<string>();
                foreach (var edgeId in firstNode.Data.EdgeIds)
                {
                    // SingleOrDefault throws if the source holds two edges with the same id.
                    var edgeRecord = sourceRecords.SingleOrDefault(record => record.Resource is EdgeResource && record.Key.Id == edgeId);
                    // One missing or invalid edge aborts the whole set. Nothing is saved, because
                    // copies are only returned.
                    if (edgeRecord is null || !edgeRecord.IsBusinessValid)
                        throw new ResourceContractException("成套复制需要业务有效的同来源关联收边：" + edgeId + "。");
                    edgeIds.Add(Duplicate(edgeRecord.Resource).Id);
                }
                // The node copy is pointed at the new edge copies. Without includeRelatedEdges it
                // keeps referencing the original edges.
                firstNode.Data.EdgeIds = edgeIds;
            }
            return copies;
        }

        /// <summary>
        /// Checks references against a catalog read inside the opened session instead of the
        /// caller's view. It then issues only delete requests, each carrying the fingerprint held
        /// by the selected record.
        /// </summary>
        public static ResourceSaveResult Delete(ResourceStore store, string sourceId, string root, IEnumerable<ResourceRecord> selected)
        {
            var selectedList = selected.ToList();
            if (selectedList.Count == 0) throw new ResourceContractException("请先选择要删除的资料。");
            if (selectedList.Any(record => record.Key.SourceId != sourceId)) throw new ResourceContractException("不能跨来源删除资料。");
            using (var session = store.Open(sourceId, root))
            {
                var catalog = session.Read();
                // Keys are compared by their string form, ordinally.
                var removing = new HashSet<string>(selectedList.Select(record => record.Key.ToString()), StringComparer.Ordinal);
                // Referring nodes that are themselves selected are excluded, so a node and its
                // edges can be deleted together. Any other referrer blocks the whole deletion.
                var references = selectedList.SelectMany(record => ReferencingNodes(record, catalog.Resources))
                    .Where(record => !removing.Contains(record.Key.ToString())).Distinct().ToList();
                if (references.Count > 0) throw new ResourceContractException("收边仍被以下节点引用，请先调整关联：" + string.Join("、", references.Select(record => record.Resource.Code ?? record.Resource.Name)) + "。");
                return session.Save(Array.Empty<ResourceSaveRequest>(), selectedList.Select(record => new ResourceDeleteRequest(record.Key.Kind, record.Key.Id, record.Fingerprint)));
            }
        }

        /// <summary>
        /// Codes of other kinds are ignored, matching is case-insensitive, and null codes count as
        /// "". The scan returns the first gap: with N-001 and N-003 taken, it returns N-002. Past
        /// 999 the number simply widens, as in N-1000.
        /// </summary>
        private static string AvailableCode(string prefix, string kind, IEnumerable<LibraryResource> catalog)
        {
            var occupied = new HashSet<string>(catalog.Where(resource => resource.Kind == kind).Select(resource => resource.Code ?? string.Empty), StringComparer.OrdinalIgnoreCase);
            for (var value = 1; ; value++)
            {
                var code = prefix + "-" + value.ToString("000");
                if (!occupied.Contains(code)) return code;
            }
        }
    }
}
