/*
 * Reads, checks and writes the JSON metadata of node, edge and panel resources. Parse screens the
 * raw text for size, depth, repeated names and required members before System.Text.Json
 * deserializes it. It then runs Validate and the optional kind and ID checks. Serialize validates
 * and then rewrites the serializer output canonically, with ordinally sorted members and
 * normalized numbers, so equal resources give equal text. BusinessHash hashes that text, and Clone
 * round-trips through Serialize and Parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace SoldaTor.PublicLibrary.Contracts;

public static class ResourceJson
{
    /// <summary>
    /// Unknown JSON members make deserialization throw, null members are omitted when writing, and
    /// the depth limit matches the one Parse gives JsonDocument.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, MaxDepth = 32 };
    public const string FormatName = "lightning-public-library-resource";
    public const int SchemaVersion = 2;
    public const int MaxMetadataBytes = 1024 * 1024;
    /// <summary>
    /// Returns a NodeResource, EdgeResource or PanelResource chosen by the kind member;
    /// expectedKind and expectedId, when not null, must equal the parsed values exactly.
    /// </summary>
    public static LibraryResource Parse(string json, string? expectedKind = null, string? expectedId = null)
    {
        // The limit counts UTF-8 bytes, not characters: 400,000 three-byte characters are
        // 1,200,000 bytes and exceed the 1,048,576-byte limit.
        if (json is null || Encoding.UTF8.GetByteCount(json) > MaxMetadataBytes) throw new ResourceContractException("资源 JSON 为空或超过 1 MiB。");
        try
        {
            using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 32 });
            // JsonDocument accepts repeated names, so they are rejected here before the serializer
            // can resolve them to a single value.
            CheckDuplicateProperties(document.RootElement, "$");
            if (document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty("kind", out JsonElement kindElement) || kindElement.ValueKind != JsonValueKind.String)
                throw new ResourceContractException("资源 JSON 缺少 kind。");
            string kind = kindElement.GetString()!;
            Type type = kind switch { "node" => typeof(NodeResource), "edge" => typeof(EdgeResource), "panel" => typeof(PanelResource), _ => throw new ResourceContractException("不支持的资源类型：" + kind + "。") };
            // Presence is checked on the raw document because a missing member would otherwise
            // deserialize to its default value without error.
            foreach (string property in new[] { "format", "schemaVersion", "id", "kind", "name", "data", "representations" })
                if (!document.RootElement.TryGetProperty(property, out _)) throw new ResourceContractException("资源 JSON 缺少 " + property + "。");
            JsonElement data = document.RootElement.GetProperty("data");
            if (data.ValueKind != JsonValueKind.Object) throw new ResourceContractException("资源 data 必须为对象。");
            if (kind == "panel")
            {
                foreach (string property in new[] { "installationPosition", "panelKind" })
                    if (!data.TryGetProperty(property, out _)) throw new ResourceContractException("板材 data 缺少 " + property + "。");
            }
            LibraryResource resource = (LibraryResource?)JsonSerializer.Deserialize(json, type, Options) ?? throw new ResourceContractException("资源 JSON 为空。");
            Validate(resource);
            if (expectedKind is not null && resource.Kind != expectedKind) throw new ResourceContractException("资源类型与所在目录不一致。");
            if (expectedId is not null && resource.Id != expectedId) throw new ResourceContractException("资源 ID 与文件夹名称不一致。");
            return resource;
        }
        catch (JsonException exception)
        {
            // JsonException, including the one raised for an unmapped member, is rewrapped with
            // its JSON path so callers only handle ResourceContractException.
            throw new ResourceContractException("资源 JSON 无效（" + exception.Path + "）：" + exception.Message, exception);
        }
    }
    /// <summary>
    /// Parse and Serialize both call this, so an object breaking these rules can neither be read
    /// nor written.
    /// </summary>
    public static void Validate(LibraryResource resource)
    {
        if (resource is null) throw new ResourceContractException("资源为空。");
        if (resource.Format != FormatName || resource.SchemaVersion != SchemaVersion) throw new ResourceContractException("不支持的资源格式或 schemaVersion。");
        // Called only for its check: it throws unless the ID is valid and the kind is node, edge
        // or panel.
        _ = ResourceLayout.DirectoryPath(resource.Kind, resource.Id);
        if (resource.Name is null || resource.Extensions is null) throw new ResourceContractException("name 和 extensions 不能为 null。");
        if (resource.Representations is null) throw new ResourceContractException("representations 不能为 null。");
        foreach (var representation in resource.Representations) ResourceHosts.Validate(representation.Key, representation.Value);
        // Code is required for nodes and edges and optional for panels, but when present " A1" is
        // rejected for its surrounding whitespace.
        if (resource.Kind != "panel" && string.IsNullOrWhiteSpace(resource.Code)) throw new ResourceContractException("节点或收边编号不能为空。");
        if (resource.Code != null && resource.Code != resource.Code.Trim())
            throw new ResourceContractException("业务编号不能包含首尾空白。");
        // Rejects null data and any LibraryResource subclass other than the three known ones.
        object data = resource switch { NodeResource node => node.Data ?? throw new ResourceContractException("节点 data 不能为空。"), EdgeResource edge => edge.Data ?? throw new ResourceContractException("收边 data 不能为空。"), PanelResource panel => panel.Data ?? throw new ResourceContractException("板材 data 不能为空。"), _ => throw new ResourceContractException("资源类型无效。") };
        ValidateData(data);
        // A node's EdgeIds must exist, hold only valid IDs and contain no ordinal duplicate; two
        // equal entries make the Distinct count smaller than the list count.
        if (resource is NodeResource nodeResource && nodeResource.Data.EdgeIds is null || resource is NodeResource nodeWithEdges && (nodeWithEdges.Data.EdgeIds.Any(id => !ResourceLayout.IsValidId(id)) || nodeWithEdges.Data.EdgeIds.Distinct(StringComparer.Ordinal).Count() != nodeWithEdges.Data.EdgeIds.Count))
            throw new ResourceContractException("关联收边必须是非重复的有效 ID 列表。");
        if (resource is EdgeResource edgeResource)
        {
            if (edgeResource.Data.BendCount is < 0) throw new ResourceContractException("折弯数量不能为负数。");
            ValidateExpressions(edgeResource.Data.Lengths, "边长");
            ValidateExpressions(edgeResource.Data.Angles, "角度");
        }
        if (resource is PanelResource panelResource)
        {
            if (string.IsNullOrWhiteSpace(panelResource.Name)) throw new ResourceContractException("板材名称不能为空。");
            // Allowed values are matched case-sensitively, so "Wall" fails.
            if (!(new[] { "wall", "roof", "floorDeck" }).Contains(panelResource.Data.InstallationPosition)) throw new ResourceContractException("板材安装位置无效。");
            if (!(new[] { "profiled", "sandwich", "steelBarTrussDeck", "other" }).Contains(panelResource.Data.PanelKind)) throw new ResourceContractException("板材类别无效。");
            // 0 and 1 are accepted; 1.2 or -0.1 is rejected.
            if (panelResource.Data.YieldRate is < 0 or > 1) throw new ResourceContractException("得板率必须介于 0 和 1 之间。");
        }
        // A default JsonElement has kind Undefined and is refused, as is a blank key.
        foreach (var value in resource.Extensions)
            if (string.IsNullOrWhiteSpace(value.Key) || value.Value.ValueKind == JsonValueKind.Undefined) throw new ResourceContractException("扩展字段名称或值无效。");
    }
    /// <summary>
    /// The size check runs before the trailing newline is added to indented output.
    /// </summary>
    public static string Serialize(LibraryResource resource, bool indented = true)
    {
        Validate(resource);
        // Serializing with the runtime type includes the members declared on the concrete
        // subclass.
        using var document = JsonDocument.Parse(JsonSerializer.Serialize(resource, resource.GetType(), Options));
        string text = Canonicalize(document.RootElement, indented);
        if (Encoding.UTF8.GetByteCount(text) > MaxMetadataBytes) throw new ResourceContractException("资源 JSON 超过 1 MiB。");
        return indented ? text + "\n" : text;
    }
    /// <summary>
    /// The copy has passed Validate inside Serialize and the full checks in Parse.
    /// </summary>
    public static LibraryResource Clone(LibraryResource resource)
        => Parse(Serialize(resource, indented: true));
    /// <summary>
    /// Hashes the compact canonical form, so resources with equal member values get the same hash
    /// regardless of member order.
    /// </summary>
    public static string BusinessHash(LibraryResource resource)
        => Sha256(Encoding.UTF8.GetBytes(Serialize(resource, indented: false)));
    public static string Sha256(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(bytes).Select(value => value.ToString("x2")));
    }
    public static string Canonicalize(JsonElement value, bool indented = false)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = indented, Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) })) WriteCanonical(writer, value);
        return Encoding.UTF8.GetString(stream.ToArray());
    }
    /// <summary>
    /// Object members are sorted by ordinal name, array order is kept, numbers are normalized, and
    /// other values are copied unchanged.
    /// </summary>
    static void WriteCanonical(Utf8JsonWriter writer, JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in value.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal)) { writer.WritePropertyName(property.Name); WriteCanonical(writer, property.Value); }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in value.EnumerateArray()) WriteCanonical(writer, item);
                writer.WriteEndArray();
                break;
            case JsonValueKind.Number:
                // G29 drops trailing zeros, so 1.50 becomes 1.5 and 2.0 becomes 2; numbers outside
                // decimal's range keep their raw text.
                if (value.TryGetDecimal(out decimal number)) writer.WriteRawValue(number.ToString("G29", System.Globalization.CultureInfo.InvariantCulture), skipInputValidation: false);
                else writer.WriteRawValue(value.GetRawText(), skipInputValidation: false);
                break;
            default:
                value.WriteTo(writer);
                break;
        }
    }
    /// <summary>
    /// Throws at the first name repeated within one object: {"a":1,"a":2} at the root reports $.a,
    /// and array items add [] without an index.
    /// </summary>
    internal static void CheckDuplicateProperties(JsonElement value, string path)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new ResourceContractException("JSON 字段重复：" + path + "." + property.Name + "。");
                CheckDuplicateProperties(property.Value, path + "." + property.Name);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray()) CheckDuplicateProperties(item, path + "[]");
    }
    /// <summary>
    /// Checks only the public instance properties of the data object itself for NaN or infinite
    /// double values; nested objects are not inspected.
    /// </summary>
    static void ValidateData(object data)
    {
        foreach (var property in data.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            if (property.GetValue(data) is double number && (double.IsNaN(number) || double.IsInfinity(number)))
                throw new ResourceContractException(property.Name + " 必须为有限数值。");
    }
    /// <summary>
    /// A null list or any blank entry fails; entries are not parsed as expressions.
    /// </summary>
    static void ValidateExpressions(List<string> expressions, string label)
    {
        if (expressions is null || expressions.Any(string.IsNullOrWhiteSpace))
            throw new ResourceContractException(label + "表达式列表不能为 null 或包含空项。");
    }
}
