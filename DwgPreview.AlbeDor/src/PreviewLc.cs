/*
 * Classifies drawing files by extension and content, checks AlbeDor document JSON headers, and
 * picks the source entities that lie fully inside a world rectangle. DrawingQualification.Select
 * uses BoundsOf to sort sources into contained members, boundary-crossing handles and unlocatable
 * entities. DrawingScope.RequireAssociation then rejects that scope if any reason is found.
 * PolylinePatternHints keeps a per-element continuity flag beside SDK polylines, and DisplayIssue
 * reads it back. For plain .json files, SourceFormatOf and InspectNativeJson first check for gzip
 * and then parse the document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Runtime.CompilerServices;
using AlbeDor.Core;
using AlbeDor.Core.Elements;

namespace DwgPreview.AlbeDor;

/// <summary>单个绘制对象的诊断信息。</summary>
internal sealed record DrawDiagnostic(string Path, string Type, string Action, bool Renderable, bool Visible, int? PrimitiveCount, double[] Matrix, string Error, string Text);

/// <summary>选择矩形的完整纳入集合与独立排除原因。</summary>
internal sealed record DrawingScope(SourceEntity[] Members, string[] BoundaryExcluded, SourceEntity[] Unlocatable)
{
    /// <summary>
    /// Each member adds its Issues and PreviewIssues, plus a reason when Fact or AlbeDorId is null,
    /// each prefixed with handle and type. Unlocatable entities add a position reason unless they
    /// are known-empty hatches. Repeated strings are kept once.
    /// </summary>
    internal string[] AssociationIssues => Members.SelectMany(source =>
        source.Issues.Concat(source.PreviewIssues)
            .Concat(source.Fact is null ? ["Validated native facts unavailable"] : Array.Empty<string>())
            .Concat(source.AlbeDorId is null ? ["Converted object unavailable"] : Array.Empty<string>())
            .Select(reason => source.Handle + " (" + source.Type + "): " + reason))
        .Concat(Unlocatable.Where(source => !DrawingQualification.IsKnownEmpty(source))
            .Select(source => source.Handle + " (" + source.Type + "): Native WCS position unavailable"))
        .Distinct().ToArray();

    internal void RequireAssociation(string[]? expectedMembers = null)
    {
        string[] issues = AssociationIssues;
        // The issue check runs before the empty-membership check, and the message lists at most
        // the first 12 issues.
        if (issues.Length > 0) throw new InvalidDataException("选区不具备源实体关联资格：" + string.Join("; ", issues.Take(12)));
        if (Members.Length == 0) throw new InvalidDataException("选区没有完整包含的可关联对象。");
        // The expected handles must have no case-insensitive duplicates and must equal the member
        // handle set ignoring case. For example, ["A1","a1"] fails even when A1 is a member.
        if (expectedMembers is not null && (expectedMembers.Length != expectedMembers.Distinct(StringComparer.OrdinalIgnoreCase).Count()
            || !Members.Select(source => source.Handle).ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(expectedMembers)))
            throw new InvalidDataException("Explicit members differ from complete-contained qualified source objects.");
    }
}

static class DrawingQualification
{
    /// <summary>
    /// A hatch counts as known-empty only when it has zero area, no issues of either kind and a
    /// validated fact.
    /// </summary>
    internal static bool IsKnownEmpty(SourceEntity source) =>
        source.Type == "Hatch" && source.ZeroAreaHatch && source.Issues.Count == 0 && source.PreviewIssues.Count == 0 && source.Fact is not null;
    internal static double[]? BoundsOf(SourceEntity source)
    {
        double[] bounds = source.Bounds;
        // Finite native bounds give elements 0, 1, 3 and 4, in the four-value [minX, minY, maxX,
        // maxY] order that Select compares.
        if (source.BoundsState == "finite") return [bounds[0], bounds[1], bounds[3], bounds[4]];
        bounds = source.ConvertedBounds ?? [];
        // Converted bounds are a fallback only for known-empty hatches and must be four finite,
        // ordered values. Otherwise null marks the source as unlocatable.
        return IsKnownEmpty(source) && bounds.Length == 4 && bounds.All(PreviewCompatibility.IsFinite) && bounds[0] <= bounds[2] && bounds[1] <= bounds[3] ? bounds : null;
    }

    internal static DrawingScope Select(IEnumerable<SourceEntity> sources, double[] rectangle)
    {
        WorldRectangle.FromArray(rectangle);
        var members = new List<SourceEntity>(); var boundary = new List<string>(); var unlocatable = new List<SourceEntity>();
        foreach (SourceEntity source in sources)
        {
            // With rectangle [0,0,10,10], bounds [2,2,10,5] is a member because edges count,
            // [8,8,12,12] is a boundary handle, and [11,0,12,1] is dropped from every list.
            double[]? bounds = BoundsOf(source);
            if (bounds is null) unlocatable.Add(source);
            else if (bounds[0] >= rectangle[0] && bounds[1] >= rectangle[1] && bounds[2] <= rectangle[2] && bounds[3] <= rectangle[3]) members.Add(source);
            else if (bounds[2] >= rectangle[0] && bounds[0] <= rectangle[2] && bounds[3] >= rectangle[1] && bounds[1] <= rectangle[3]) boundary.Add(source.Handle);
        }
        return new(members.ToArray(), boundary.ToArray(), unlocatable.ToArray());
    }
}

/// <summary>保留连续 DWG Polyline 是否应显示线型，且不写入 SDK 命名实体。</summary>
static class PolylinePatternHints
{
    sealed record State(bool Continuous);
    /// <summary>
    /// Hints are keyed weakly on the element, so they add no reference that keeps it alive.
    /// </summary>
    static readonly ConditionalWeakTable<LcElement, State> states = new();
    /// <summary>
    /// Any existing entry is removed first because Add throws on an existing key, so the latest
    /// call wins.
    /// </summary>
    internal static void Set(LcPolyLine element, bool continuous)
    { states.Remove(element); states.Add(element, new(continuous)); }
    /// <summary>
    /// Null means no hint was ever set for this element.
    /// </summary>
    internal static bool? Continuous(LcElement element) => states.TryGetValue(element, out State? state) ? state.Continuous : null;
    internal static bool HasWidths(LcPolyLine element) => element.LineWidths.Any(width => width.Item1 != 0d || width.Item2 != 0d);
    /// <summary>
    /// Reports an issue only when the line type has draw commands, a hint exists with either value,
    /// and some polyline width is nonzero.
    /// </summary>
    internal static string? DisplayIssue(LcElement element, string effectiveType) =>
        element is LcPolyLine polyLine && element.Document.LineTypes[effectiveType]?.Definition?.DrawCommands is { Length: > 0 } &&
        Continuous(element).HasValue && HasWidths(polyLine)
            ? "Line-type generation with nonzero polyline widths is not verified; retained SDK drawing." : null;
}

/// <summary>识别所选图纸文件的格式并校验 AlbeDor 文档 JSON。</summary>
static class DrawingInput
{
    internal static bool IsSupported(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        // Lowercasing makes the extension match case-insensitive.
        return extension is ".dwg" or ".dxf" or ".ldwg" or ".json" or ".cadjson" or ".caddata";
    }

    internal static string ExtensionOf(string path)
    {
        if (!IsSupported(path)) throw new ArgumentException("请选择 DWG、DXF、LDWG、AlbeDor 文档 JSON 或 CAD 提取数据文件。", nameof(path));
        return Path.GetExtension(path).ToLowerInvariant();
    }

    internal static string SourceFormatOf(string path)
    {
        // Unsupported extensions throw ArgumentException here; only .json reaches the content
        // sniffing below.
        string extension = ExtensionOf(path);
        if (extension == ".dwg") return "dwg";
        if (extension == ".dxf") return "dxf";
        if (extension == ".ldwg") return "ldwg";
        if (extension is ".cadjson" or ".caddata") return "cad_extraction";

        using FileStream file = File.OpenRead(path);
        // These are the gzip magic bytes. If the first byte differs, the second is not read, and
        // the position is reset so parsing starts at byte zero.
        bool gzip = file.ReadByte() == 31 && file.ReadByte() == 139;
        file.Position = 0;
        // leaveOpen is true, so the FileStream's own using disposes the file. The cast gives ?? a
        // common Stream type.
        using var input = gzip ? new GZipStream(file, CompressionMode.Decompress, true) : null;
        using JsonDocument document = JsonDocument.Parse(input ?? (Stream)file);
        JsonElement root = document.RootElement;
        // A JSON file counts as extraction data when its schema string has that prefix or it has a
        // model_space property; anything else is treated as AlbeDor JSON without further checks.
        return root.ValueKind == JsonValueKind.Object &&
            ((root.TryGetProperty("schema", out JsonElement schema) && schema.ValueKind == JsonValueKind.String &&
                schema.GetString()!.StartsWith("dwg-preview.extraction", StringComparison.Ordinal)) ||
             root.TryGetProperty("model_space", out _)) ? "cad_extraction" : "albedor_json";
    }

    /// <summary>
    /// Validation works only through InspectNativeJson throwing, and the header it returns is
    /// discarded.
    /// </summary>
    internal static void ValidateNativeJson(string path) => InspectNativeJson(path);

    internal static NativeDocumentHeader InspectNativeJson(string path)
    {
        using FileStream file = File.OpenRead(path);
        bool gzip = file.ReadByte() == 31 && file.ReadByte() == 139;
        file.Position = 0;
        using var input = gzip ? new GZipStream(file, CompressionMode.Decompress, true) : null;
        using JsonDocument document = JsonDocument.Parse(input ?? (Stream)file);
        JsonElement root = document.RootElement;
        // ModelSpace may be an object or an array; any other kind, or a non-object root, is
        // rejected.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("ModelSpace", out JsonElement modelSpace) ||
            modelSpace.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array))
            throw new InvalidDataException("这不是 AlbeDor 文档 JSON：缺少 ModelSpace 对象或数组。");
        // The count is the ModelSpace array length, or the length of an Elements array inside a
        // ModelSpace object, and otherwise null.
        int? elementCount = modelSpace.ValueKind == JsonValueKind.Array ? modelSpace.GetArrayLength() :
            modelSpace.TryGetProperty("Elements", out JsonElement elements) && elements.ValueKind == JsonValueKind.Array ? elements.GetArrayLength() : null;
        // SerializationVersion is turned into text whatever its JSON kind, and is null when
        // absent.
        return new(root.TryGetProperty("SerializationVersion", out JsonElement version) ? version.ToString() : null, elementCount, gzip);
    }
}

/// <summary>AlbeDor 文档 JSON 的头部信息。</summary>
internal sealed record NativeDocumentHeader(string? SerializationVersion, int? DeclaredElementCount, bool Compressed);
