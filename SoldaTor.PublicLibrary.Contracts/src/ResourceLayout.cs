/*
 * Maps resource kinds and IDs to repository paths and back, and defines the key types that
 * identify resources. DirectoryPath is the shared check for a valid kind and ID, used by the other
 * path builders and by ResourceKey. ParseFilePath inverts those builders for the metadata file and
 * the three host files.
 */
using System;

namespace SoldaTor.PublicLibrary.Contracts;

public static class ResourceLayout
{
    public const string NodeKind = "node", EdgeKind = "edge", PanelKind = "panel";
    public const string MetadataFileName = "resource.json", DrawingFileName = "drawing.dwg";
    public static readonly string[] Kinds = { "panel", "node", "edge" };
    /// <summary>
    /// Any kind other than the three constants throws.
    /// </summary>
    public static string Root(string kind) => kind switch { PanelKind => "PanelLibrary", NodeKind => "JieDianLibrary", EdgeKind => "ShouBianLibrary", _ => throw new ResourceContractException("不支持的资源类型：" + kind + "。") };
    /// <summary>
    /// Accepts only 32 lowercase hex digits without hyphens, and rejects Guid.Empty; the round-trip
    /// comparison rejects uppercase input that TryParseExact accepts.
    /// </summary>
    public static bool IsValidId(string id) => id is not null && Guid.TryParseExact(id, "N", out Guid parsed) && parsed != Guid.Empty && parsed.ToString("N") == id;
    /// <summary>
    /// For kind node and a valid ID this gives "JieDianLibrary/" followed by the ID; the ID is
    /// checked before the kind.
    /// </summary>
    public static string DirectoryPath(string kind, string id) => IsValidId(id) ? Root(kind) + "/" + id : throw new ResourceContractException("资源 ID 必须为小写、不带连字符且非空的 UUID。");
    public static string MetadataPath(string kind, string id) => DirectoryPath(kind, id) + "/resource.json";
    public static string DrawingPath(string kind, string id) => RepresentationPath(kind, id, "cad");
    public static string RepresentationPath(string kind, string id, string host) => DirectoryPath(kind, id) + "/" + ResourceHosts.FileName(host);
    /// <summary>
    /// Expects exactly root/id/file: "ShouBianLibrary/&lt;id&gt;/model.rfa" gives kind edge and
    /// host revit, while resource.json gives IsMetadata true and a null host.
    /// </summary>
    public static ResourceFilePath ParseFilePath(string path)
    {
        string[] parts = (path ?? string.Empty).Split('/');
        if (parts.Length != 3) throw new ResourceContractException("资源文件路径无效：" + path + "。");
        string? kind = parts[0] switch { "PanelLibrary" => PanelKind, "JieDianLibrary" => NodeKind, "ShouBianLibrary" => EdgeKind, _ => null };
        if (kind is null) throw new ResourceContractException("资源目录无效：" + path + "。");
        _ = DirectoryPath(kind, parts[1]);
        string? host = parts[2] switch { DrawingFileName => "cad", "model.rfa" => "revit", "model.3dm" => "rhino", _ => null };
        if (parts[2] != MetadataFileName && host is null) throw new ResourceContractException("资源文件名无效：" + path + "。");
        return new ResourceFilePath(kind, parts[1], parts[2] == MetadataFileName, host);
    }
}
public sealed class ResourceFilePath
{
    public ResourceFilePath(string kind, string id, bool isMetadata, string? host = null)
    {
        Kind = kind; Id = id; IsMetadata = isMetadata; Host = host;
    }
    public string Kind { get; } public string Id { get; } public bool IsMetadata { get; } public string? Host { get; }
}
public sealed class ResourceKey : IEquatable<ResourceKey>
{
    public ResourceKey(string sourceId, string kind, string id)
    {
        if (string.IsNullOrWhiteSpace(sourceId)) throw new ArgumentException("来源 ID 不能为空。", nameof(sourceId));
        _ = ResourceLayout.DirectoryPath(kind, id);
        SourceId = sourceId; Kind = kind; Id = id;
    }
    public string SourceId { get; } public string Kind { get; } public string Id { get; }
    /// <summary>
    /// Equality compares all three strings ordinally, and the hash uses the same slash-joined text
    /// as ToString, so equal keys have equal hashes.
    /// </summary>
    public bool Equals(ResourceKey? other) => other is not null && SourceId == other.SourceId && Kind == other.Kind && Id == other.Id;
    public override bool Equals(object? obj) => Equals(obj as ResourceKey);
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(ToString());
    public override string ToString() => SourceId + "/" + Kind + "/" + Id;
}
