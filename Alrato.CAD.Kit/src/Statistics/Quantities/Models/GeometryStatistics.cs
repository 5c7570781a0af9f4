/*
 * Defines a point type with no AutoCAD dependency and the request that fixes one statistics run.
 * The constructor checks the input source first, then normalizes handles to uppercase hex and
 * deduplicates and orders them. Settings that apply only to area or block statistics are reset for
 * other kinds, and area mode is validated after that reset. Each list property is a new read-only
 * array, so later changes to the caller's sequences do not reach the request. The shorter
 * constructor forwards here with net-region area mode.
 */
using System.Globalization;

namespace Alrato.CAD.Kit.Statistics.Quantities.Models;

/// <summary>不依赖 AutoCAD 的轻量三维坐标。</summary>
/// <param name="X">X 坐标。</param>
/// <param name="Y">Y 坐标。</param>
/// <param name="Z">Z 坐标。</param>
public readonly record struct StatisticsPoint(double X, double Y, double Z);
/// <summary>统计来源、选项和需要保留的元数据。</summary>
public sealed class StatisticsRequest
{
    /// <summary>使用默认对象面积语义创建通用请求。</summary>
    public StatisticsRequest(QuantityKind kind, string input, string spaceHandle, IEnumerable<string> handles,
        QuantityOptions options, bool includeNested = false, string referenceHandle = "",
        IEnumerable<string>? attributeTags = null, IEnumerable<string>? dynamicProperties = null, IEnumerable<StatisticsPoint>? points = null)
        : this(kind, input, spaceHandle, handles, AreaMeasureMode.NetRegion, options, includeNested, referenceHandle,
            attributeTags, dynamicProperties, points) { }
    /// <summary>创建一次统计意图。</summary>
    /// <param name="kind">统计类型。</param>
    /// <param name="input">输入来源。</param>
    /// <param name="spaceHandle">空间句柄；点取允许为空。</param>
    /// <param name="handles">明确对象句柄。</param>
    /// <param name="options">业务必要单位和草图选项。</param>
    /// <param name="includeNested">块内是否深入块。</param>
    /// <param name="referenceHandle">INSERT 句柄。</param>
    /// <param name="attributeTags">属性标签。</param>
    /// <param name="dynamicProperties">动态属性名。</param>
    /// <param name="points">手绘点。</param>
    /// <exception cref="ArgumentException">不支持的统计来源或非闭合对象面积选择。</exception>
    public StatisticsRequest(QuantityKind kind, string input, string spaceHandle, IEnumerable<string> handles,
        AreaMeasureMode areaMode, QuantityOptions options, bool includeNested = false, string referenceHandle = "",
        IEnumerable<string>? attributeTags = null, IEnumerable<string>? dynamicProperties = null, IEnumerable<StatisticsPoint>? points = null)
    {
        // Only these four exact, case-sensitive strings pass, and the check runs before any
        // argument is read, so an unknown source fails even when other arguments are valid.
        if (input is not ("selected" or "space" or "point" or "polygon"))
            throw new ArgumentException("未知统计输入。", nameof(input));
        Kind = kind;
        Input = input;
        SpaceHandle = NormalizeHandle(spaceHandle);
        // Deduplication runs after normalization, so "0a" and "A" collapse into one handle; the
        // ordinal sort is textual, not numeric, so "10" comes before "9".
        Handles = Array.AsReadOnly(handles.Select(NormalizeHandle).Distinct(StringComparer.Ordinal)
            .OrderBy(x => x, StringComparer.Ordinal).ToArray());
        Options = options;
        // Non-area kinds are forced to net region, so the check below can only reject an area
        // request.
        AreaMode = kind is QuantityKind.Area ? areaMode : AreaMeasureMode.NetRegion;
        // IsDefined rejects integers cast to the enum; object-sum mode is accepted only for the
        // "selected" source.
        if (!Enum.IsDefined(typeof(AreaMeasureMode), AreaMode) ||
            (AreaMode is AreaMeasureMode.ObjectSum && input is not "selected"))
            throw new ArgumentException("对象面积累加只支持明确选择闭合对象；点取和手绘使用净区域。", nameof(areaMode));
        // Block-only settings are dropped for every other kind: nesting becomes false and the
        // reference handle and both name lists become empty, whatever the caller passed.
        IncludeNested = kind is QuantityKind.Blocks && includeNested;
        ReferenceHandle = kind is QuantityKind.Blocks ? NormalizeHandle(referenceHandle) : "";
        // Tag names are deduplicated case-insensitively, while dynamic property names below are
        // compared case-sensitively; a null list becomes empty.
        AttributeTags = Array.AsReadOnly((kind is QuantityKind.Blocks ? attributeTags ?? [] : [])
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        DynamicProperties = Array.AsReadOnly((kind is QuantityKind.Blocks ? dynamicProperties ?? [] : [])
            .Distinct(StringComparer.Ordinal).ToArray());
        // Points are copied for every kind and every input, without deduplication.
        Points = Array.AsReadOnly((points ?? []).ToArray());
    }
    /// <summary>统计类型。</summary>
    public QuantityKind Kind { get; }
    /// <summary>输入来源。</summary>
    public string Input { get; }
    /// <summary>空间句柄。</summary>
    public string SpaceHandle { get; }
    /// <summary>明确对象句柄。</summary>
    public IReadOnlyList<string> Handles { get; }
    /// <summary>面积单位和草图选项。</summary>
    public QuantityOptions Options { get; }
    /// <summary>面积测量模式；只有闭合对象累加会接纳独占线型或阵列副本。</summary>
    public AreaMeasureMode AreaMode { get; }
    /// <summary>INSERT 是否递归读取拥有者块。</summary>
    public bool IncludeNested { get; }
    /// <summary>块统计的 INSERT 句柄；手动选择时为空。</summary>
    public string ReferenceHandle { get; }
    /// <summary>继续读取的属性标签。</summary>
    public IReadOnlyList<string> AttributeTags { get; }
    /// <summary>继续读取的动态块属性名。</summary>
    public IReadOnlyList<string> DynamicProperties { get; }
    /// <summary>点取或手绘坐标。</summary>
    public IReadOnlyList<StatisticsPoint> Points { get; }
    /// <summary>
    /// This accepts leading and trailing whitespace and strips leading zeros: " 00ab " becomes
    /// "AB". Text that is not hex, or too long for a long, is returned unchanged.
    /// </summary>
    private static string NormalizeHandle(string value) =>
        long.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var n)
        ? n.ToString("X", CultureInfo.InvariantCulture) : value;
}
