/*
 * Converts between library resources and the flat text attributes of a CAD title block.
 * CadResourceMetadata maps each node or edge attribute name to a JSON path and renders a
 * resource's values as strings. CadResourceDrawingEdits does the reverse: it parses edited
 * attributes into typed JSON values and passes only the changed ones to ResourceFieldDiff. Create
 * applies attributes to an empty placeholder, and ForCadAttachment clones a valid definition that
 * still lacks CAD assets. Merge checks that a save point, the current record and the incoming edit
 * share one identity and an unchanged drawing hash before a three-way merge.
 */
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace SoldaTor.Infrastructure.CloudLibraries;

/// <summary>收口 CAD 属性框的插入、编辑和入库契约。</summary>
public static class CadResourceDrawingEdits
{
    /// <summary>
    /// The snapshot is rejected unless assetHashes covers exactly the representation hosts, every
    /// non-null hash is valid SHA-256 text, and recomputing the fingerprint with these hashes gives
    /// the expected value. Null hashes pass the format check.
    /// </summary>
    public static void ValidateSnapshot(LibraryResource resource, string fingerprint, IReadOnlyDictionary<string, string> assetHashes)
    {
        if (assetHashes == null || assetHashes.Count != resource.Representations.Count || resource.Representations.Keys.Any(host => !assetHashes.ContainsKey(host))
            || assetHashes.Values.Any(hash => hash != null && !ManifestJson.IsValidSha256(hash))
            || ResourceRecord.CalculateFingerprint(resource, assetHashes) != fingerprint)
        {
            throw new ResourceContractException("图框的业务与资产快照不一致，请核对原资料后重新插入或入库。");
        }
    }

    /// <summary>
    /// Accepts only business-valid definitions whose kind equals the requested kind, which must not
    /// be "panel". It returns ResourceJson.Clone of the definition's resource.
    /// </summary>
    public static LibraryResource ForCadAttachment(ResourceRecord definition, string kind)
    {
        if (!definition.IsBusinessValid || definition.Key.Kind != kind || kind == "panel")
        {
            throw new ResourceContractException("请选择同类型且业务有效的节点或收边定义。");
        }
        // Refusing when CAD assets already exist keeps an attachment from overwriting a drawing
        // that was never read.
        if (ResourceHostAvailability.Evaluate(definition, "cad").HasRequiredAssets)
        {
            throw new ResourceContractException("该定义已有可用 CAD 资产，请从库中插入后编辑，避免覆盖未读取的图形。");
        }
        return ResourceJson.Clone(definition.Resource);
    }

    public static LibraryResource Create(string kind, string id, IReadOnlyDictionary<string, string> attributes,
        IReadOnlyList<string> edgeIds = null)
    {
        // Any kind other than "node" looks up the edge code. An unsupported kind therefore fails
        // on a missing SHOUBIAN_NUMBER if that is absent, and otherwise at the switch.
        string codeName = kind == "node" ? "JIEDIAN_NUMBER" : "SHOUBIAN_NUMBER";
        if (!attributes.TryGetValue(codeName, out string code) || string.IsNullOrWhiteSpace(code))
        {
            throw new ResourceContractException("入库图框缺少业务编号。");
        }
        LibraryResource placeholder = kind switch
        {
            "node" => new NodeResource { Id = id, Code = code },
            "edge" => new EdgeResource { Id = id, Code = code },
            _ => throw new ResourceContractException("此资源没有 CAD 定义框。"),
        };
        // An empty original map makes every supplied attribute count as changed, and an absent
        // attribute can never trigger the missing-value error. A node still needs a non-null
        // edgeIds.
        return Apply(placeholder, new Dictionary<string, string>(), attributes, edgeIds);
    }

    /// <summary>
    /// Walks every attribute path of the baseline's kind, parses only those whose displayed text
    /// differs from the original text into JSON values keyed by path, handles the node edge list
    /// separately, and hands that change set to ResourceFieldDiff.Apply.
    /// </summary>
    public static LibraryResource Apply(LibraryResource baseline, IReadOnlyDictionary<string, string> originalAttributes,
        IReadOnlyDictionary<string, string> attributes, IReadOnlyList<string> edgeIds = null,
        IReadOnlyList<string> originalEdgeIds = null)
    {
        ResourceJson.Validate(baseline);
        Dictionary<string, ResourceFieldDefinition> definitions = ResourceFields.ForKind(baseline.Kind).ToDictionary(
            field => field.Path, StringComparer.Ordinal);
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, string> pair in CadResourceMetadata.AttributePaths(baseline.Kind))
        {
            // A missing original leaves before as null, so dropping an attribute is only an error
            // when it previously held text.
            originalAttributes.TryGetValue(pair.Key, out string before);
            if (!attributes.TryGetValue(pair.Key, out string displayed))
            {
                if (!string.IsNullOrEmpty(before))
                {
                    throw new ResourceContractException($"图框缺少原有的非空属性：{definitions[pair.Value].Label}");
                }
                continue;
            }
            // SHOUBIAN_NUMBERS shows edge codes, not ids, so it is never parsed here; ids arrive
            // through edgeIds. The comparison is ordinal, so "1.0" against an original "1" counts
            // as a change.
            if (pair.Value == "/data/edgeIds" || string.Equals(displayed, before, StringComparison.Ordinal))
            {
                continue;
            }
            ResourceFieldDefinition field = definitions[pair.Value];
            Type underlying = Nullable.GetUnderlyingType(field.Type) ?? field.Type;
            // List fields must be a JSON string array. Doubles use the invariant culture with
            // NumberStyles.Float: "12.5" gives 12.5, "1e3" gives 1000, and "12,5" or "NaN" is
            // rejected. Blank double text falls through to field.ParseText.
            if (field.IsList)
            {
                values[pair.Value] = Element(CadResourceMetadata.ReadArray(displayed, field.Label));
            }
            else if (underlying == typeof(double) && !string.IsNullOrWhiteSpace(displayed))
            {
                if (!double.TryParse(displayed, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
                    || double.IsNaN(parsed) || double.IsInfinity(parsed))
                {
                    throw new ResourceContractException($"{field.Label}必须是使用小数点的有限数值。");
                }
                values[pair.Value] = Element(parsed);
            }
            else
            {
                values[pair.Value] = field.ParseText(displayed);
            }
        }
        // Edge ids must be valid and unique. They are compared in order with originalEdgeIds, or
        // with the baseline's own list when that is null, so [a,b] against [b,a] writes
        // /data/edgeIds.
        if (baseline is NodeResource node)
        {
            if (edgeIds == null)
            {
                throw new ResourceContractException("节点入库必须明确解析有序收边身份。");
            }
            if (edgeIds.Any(id => !ResourceLayout.IsValidId(id)) || edgeIds.Distinct(StringComparer.Ordinal).Count() != edgeIds.Count)
            {
                throw new ResourceContractException("节点入库的收边身份无效或重复。");
            }
            if (!edgeIds.SequenceEqual(originalEdgeIds ?? node.Data.EdgeIds, StringComparer.Ordinal))
            {
                values["/data/edgeIds"] = Element(edgeIds.ToArray());
            }
        }
        else if (edgeIds != null)
        {
            throw new ResourceContractException("收边入库不能附加节点关联。");
        }
        return ResourceFieldDiff.Apply(baseline, values);
    }

    /// <summary>
    /// The save point is read as the incoming kind. Source, id and kind must agree across all three
    /// resources, and current must be business-valid with a drawing hash, so an edit cannot land on
    /// another resource that shares its code.
    /// </summary>
    public static ResourceMergeResult Merge(CadLibrarySavePoint baseline, ResourceRecord current, LibraryResource incoming)
    {
        LibraryResource baseResource = baseline.ReadResource(incoming.Kind);
        if (baseline.SourceId != current.Key.SourceId || baseResource.Id != current.Resource.Id
            || incoming.Id != baseResource.Id || current.Resource.Kind != incoming.Kind
            || !current.IsBusinessValid || current.DrawingHash == null)
        {
            throw new ResourceContractException("图框与入库目标的来源或稳定身份不符，不能按编号覆盖其他资源。");
        }
        // Current must still have its required CAD assets, and the save point's cad representation
        // hash must equal current.DrawingHash. Otherwise a ResourceChangedException reports a
        // changed library rather than a contract violation.
        if (!ResourceHostAvailability.Evaluate(current, "cad").HasRequiredAssets
            || !baseResource.Representations.TryGetValue("cad", out ResourceRepresentation drawing)
            || drawing.Sha256 != current.DrawingHash)
        {
            throw new ResourceChangedException("库中的 CAD 资产已在图框读取后发生变化，请核对版本后重新读取。");
        }
        return ResourceFieldDiff.Merge(baseResource, current.Resource, incoming);
    }

    /// <summary>
    /// Round-trips the value through serializer text. Clone is needed because the root element
    /// becomes unusable once the document is disposed.
    /// </summary>
    private static JsonElement Element<T>(T value)
    {
        using JsonDocument document = JsonDocument.Parse(JsonSerializer.Serialize(value));
        return document.RootElement.Clone();
    }
}

/// <summary>集中维护 CAD 属性、范围哈希和从属收边连接串。</summary>
public static class CadResourceMetadata
{
    public static IReadOnlyDictionary<string, string> AttributePaths(string kind) => kind switch
    {
        "node" => NodePaths,
        "edge" => EdgePaths,
        _ => throw new ResourceContractException("此资源没有 CAD 定义框。"),
    };

    /// <summary>
    /// Strings render as-is, null renders as an empty string, and numbers, booleans and arrays
    /// render as raw JSON. For a node, SHOUBIAN_NUMBERS is replaced by a JSON array of related edge
    /// codes in the node's edge order. An id absent from relatedEdges throws, and so do duplicate
    /// ids in relatedEdges.
    /// </summary>
    public static Dictionary<string, string> Attributes(LibraryResource resource,
        IEnumerable<EdgeResource> relatedEdges = null)
    {
        ResourceJson.Validate(resource);
        IReadOnlyDictionary<string, JsonElement> values = ResourceFieldDiff.Values(resource);
        var result = AttributePaths(resource.Kind).ToDictionary(pair => pair.Key, pair =>
            AttributeValue(values[pair.Value]), StringComparer.Ordinal);
        if (resource is NodeResource node)
        {
            Dictionary<string, EdgeResource> edges = (relatedEdges ?? Array.Empty<EdgeResource>()).ToDictionary(
                edge => edge.Id, StringComparer.Ordinal);
            IEnumerable<string> edgeNumbers = node.Data.EdgeIds.Select(id => edges.TryGetValue(id, out EdgeResource edge)
                ? edge.Code : throw new ResourceContractException("关联收边不可用，请重新读取当前来源。"));
            result["SHOUBIAN_NUMBERS"] = JsonSerializer.Serialize(edgeNumbers.ToArray());
        }
        return result;
    }

    /// <summary>
    /// Sorts attributes by key, writes each as key:JSON-encoded value joined by newlines, and
    /// hashes that after the record key and fingerprint. For example, {B:"2",A:"1"} becomes
    /// A:"1"\nB:"2". Quoting the values keeps an embedded colon or newline from blurring entries,
    /// and any key order gives the same name.
    /// </summary>
    public static string ScopeName(ResourceRecord record, IReadOnlyDictionary<string, string> attributes)
    {
        string canonical = string.Join("\n", attributes.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => pair.Key + ":" + JsonSerializer.Serialize(pair.Value)));
        return "SOLDATOR_RSC_" + ResourceJson.Sha256(System.Text.Encoding.UTF8.GetBytes(
            record.Key + "\n" + record.Fingerprint + "\n" + canonical));
    }

    /// <summary>
    /// Blank text gives an empty list, and ["L1=20"] gives L1=20. Malformed JSON, a non-array
    /// value, or any non-string item such as [1] is reported as a ResourceContractException
    /// carrying the label.
    /// </summary>
    public static List<string> ReadArray(string text, string label)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new List<string>();
        }
        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Array
                || document.RootElement.EnumerateArray().Any(item => item.ValueKind != JsonValueKind.String))
            {
                throw new JsonException();
            }
            return document.RootElement.EnumerateArray().Select(item => item.GetString()).ToList();
        }
        catch (JsonException exception)
        {
            throw new ResourceContractException(label + "应为有序文本数组，如 [\"L1=20\",\"L2=80\"]。", exception);
        }
    }

    private static string AttributeValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Null => string.Empty,
        _ => value.GetRawText(),
    };

    /// <summary>
    /// Node attribute names mapped to resource JSON paths. The edge-list path is displayed as codes
    /// by Attributes and is skipped when parsing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NodePaths =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["JIEDIAN_NUMBER"] = "/code",
            ["JIEDIAN_NAME"] = "/name",
            ["PRODUCT_SYSTEM"] = "/data/productSystem",
            ["JIEDIAN_SYSTEM_TYPE"] = "/data/systemType",
            ["INSTALLATION_POSITION"] = "/data/installationPosition",
            ["SHOUBIAN_NUMBERS"] = "/data/edgeIds",
            ["JIEDIAN_ALIGNMENT"] = "/data/alignment",
            ["DRAWING_SCALE"] = "/data/drawingScale",
            ["PANEL_SETBACK"] = "/data/panelSetbackMm",
            ["PANEL_QIKOU"] = "/data/panelQiKou",
            ["IS_MODEL"] = "/data/isModel",
            ["ZHONGFENG_TYPE"] = "/data/zhongFengType",
            ["HENGFENG_TYPE"] = "/data/hengFengType",
            ["REVISION"] = "/revision",
            ["NOTES"] = "/notes",
        };

    /// <summary>
    /// Edge attribute names mapped to resource JSON paths. DRAWING_SCALE, PRODUCT_SYSTEM, REVISION
    /// and NOTES share names with the node table.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EdgePaths =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["SHOUBIAN_NUMBER"] = "/code",
            ["SHOUBIAN_NAME"] = "/name",
            ["PRODUCT_SYSTEM"] = "/data/productSystem",
            ["SHOUBIAN_THICKNESS"] = "/data/thicknessMm",
            ["SHOUBIAN_CATEGORY"] = "/data/category",
            ["ZHAN_KUAN"] = "/data/expandedWidthMm",
            ["LENGTHS"] = "/data/lengths",
            ["ANGLES"] = "/data/angles",
            ["ZHEWAN_COUNT"] = "/data/bendCount",
            ["MINBIAN_TYPE"] = "/data/minBianType",
            ["LAYOUT_MODE"] = "/data/layoutMode",
            ["MAX_SEGMENT_LENGTH"] = "/data/maxSegmentLengthMm",
            ["SEGMENT_DAJIE_LENGTH"] = "/data/segmentOverlapMm",
            ["DIVISION_LOGIC"] = "/data/divisionLogic",
            ["ITEM_LENGTH"] = "/data/itemLengthMm",
            ["ITEM_SPACING"] = "/data/itemSpacingMm",
            ["START_END_EXTENSION_LENGTH"] = "/data/startEndExtensionMm",
            ["MATERIAL"] = "/data/material",
            ["COLOR"] = "/data/color",
            ["DRAWING_SCALE"] = "/data/drawingScale",
            ["REVISION"] = "/revision",
            ["NOTES"] = "/notes",
        };
}
