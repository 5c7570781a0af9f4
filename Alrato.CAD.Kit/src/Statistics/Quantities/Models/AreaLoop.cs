using System;
using System.Collections.Generic;
using System.Linq;

namespace Alrato.CAD.Kit.Statistics.Quantities.Models;

/// <summary>
/// 单个闭合边界在实体本身尺度下的原始面积与周长。
/// </summary>
/// <param name="SourceKey">所属实体键。</param>
/// <param name="RawArea">在实体本身尺度下、孔洞已扣除的有向净面积；可见方向外边界为正，孔洞为负。</param>
/// <param name="RawPerimeter">在实体本身尺度下的周长。</param>
/// <param name="ParentIndex">在同一实体的已索引边界集合中，被当前边界直接包含的边界索引；无包含者为 <c>-1</c>。</param>
/// <remarks>
/// 记录在入队时保存物理面积与物理周长；对外部真实尺度求和后，每个区域仅在最后一次显示或导出时圆整一次。
/// </remarks>
public sealed record AreaLoop(string SourceKey, double RawArea, double RawPerimeter, int ParentIndex);

/// <summary>
/// 详单中的单个属性条目，对应详单文档中的一行多文本。键会被导出器转义，
/// 因而详单可由外部工具往返解析。
/// </summary>
/// <param name="Name">属性名称（不可为空，可含任意 Unicode 字符）。</param>
/// <param name="Type">属性类型（如 <c>Number</c> / <c>Area</c> / <c>Length</c> / <c>Volume</c> / <c>Text</c>）。</param>
/// <param name="Units">属性单位标签；无单位的属性可为空字符串。</param>
/// <param name="Value">已格式化的属性值，按其类型使用不变文化格式化并转义。</param>
/// <param name="AllowedValues">外部表格软件在首次创建表头时可使用的列表候选值；宿主原生详单会忽略该字段。</param>
public sealed record QuantityField(
    string Name,
    string Type,
    string Units,
    string Value,
    string AllowedValues = "");

/// <summary>
/// 由单位化后的标量及可选的命名属性组成的一个量化条目。属性对应详单中
/// 一行多文本内部的 key/value 文本对；原始 <c>RawValue</c> 仍为权威单位数值，
/// 属性用于富化详单呈现。
/// </summary>
/// <param name="SourceKey">可访问实体的首选 COM 句柄。</param>
/// <param name="Group">已验证的 <c>Layer</c> 或 <c>ColorAci</c> 标签分组。</param>
/// <param name="RawValue">单位化的 m² 或 m。</param>
/// <param name="Fields">可选属性；每项对应详单文档中一行多文本内部的键/值对，
/// 由导出器逐字转义键与值。</param>
public sealed class QuantityItem
{
    /// <summary>
    /// 使用可选属性创建量化条目；未提供时属性集合为空。
    /// </summary>
    public QuantityItem(
        string sourceKey,
        string group,
        double rawValue,
        IEnumerable<QuantityField>? fields = null)
    {
        // Strings are stored exactly as passed, with no trimming or checking. Grouping and
        // matching by source key therefore see the caller's exact text.
        SourceKey = sourceKey;
        Group = group;
        RawValue = rawValue;
        // A null fields argument becomes an empty list, so Fields is never null and readers need
        // no null check. ToArray copies the sequence once, so later changes to the caller's
        // collection do not reach this item. The read-only wrapper stops callers from replacing
        // entries through the interface.
        Fields = Array.AsReadOnly((fields ?? Array.Empty<QuantityField>()).ToArray());
    }

    /// <summary>
    /// 可访问实体的首选 COM 句柄。
    /// </summary>
    public string SourceKey { get; }

    /// <summary>
    /// 已验证的图层或颜色分组。
    /// </summary>
    public string Group { get; }

    /// <summary>
    /// 单位化后的面积或长度数值。
    /// </summary>
    public double RawValue { get; }

    /// <summary>
    /// 量化条目的可选命名属性。
    /// </summary>
    public IReadOnlyList<QuantityField> Fields { get; }
}

/// <summary>
/// 创建一份工程量详单所需的、经验证的选项。
/// </summary>
/// <param name="SourceUnit">读取坐标时使用的真实图纸单位。</param>
/// <param name="TargetUnit">详单显示与导出时采用的单位。</param>
/// <param name="PointTolerance">端点匹配的绝对容差（真实尺度）。</param>
/// <param name="LengthDigits">长度显示小数位数。</param>
/// <param name="AreaDigits">面积显示小数位数。</param>
public sealed record QuantityOptions(
    QuantityUnit SourceUnit,
    QuantityUnit TargetUnit,
    double PointTolerance,
    int LengthDigits = 3,
    int AreaDigits = 2);

/// <summary>
/// 一卷量化统计的重建证据。
/// </summary>
/// <param name="Id">卷标识（<c>Guid</c> 的 <c>D</c> 十六进制格式）。</param>
/// <param name="CreatedUtc">卷创建时的 UTC 时间。</param>
/// <param name="Request">生成该卷所用的范围、面积选项与图层/颜色分组请求。</param>
/// <param name="Items">写入详单时所依据的统计条目。</param>
/// <param name="Loops">用来复算写入图形内容的边界几何。</param>
/// <param name="Diagnostics">当时仍然适用的范围或分组诊断。</param>
/// <param name="Evidence">唯一存放的 DWG 标记证据。</param>
/// <param name="DrawingKey">重建该卷时来自图形标记的图纸归属键。</param>
/// <param name="IsUsable">卷内容是否仍可由图形标记重建。</param>
public sealed class QuantityRecord
{
    /// <summary>
    /// 创建不可变的量化统计记录。
    /// </summary>
    public QuantityRecord(
        string id,
        DateTime createdUtc,
        StatisticsRequest request,
        IEnumerable<QuantityItem> items,
        IEnumerable<AreaLoop> loops,
        IEnumerable<string> diagnostics,
        string evidence,
        string drawingKey,
        bool isUsable = true)
    {
        // The id and drawing key are stored as given. No Guid format or emptiness check happens
        // here.
        Id = id;
        CreatedUtc = createdUtc;
        Request = request;
        // Each sequence is copied here, once and in its original order. A lazy query therefore
        // runs at construction and not on every read, and the record keeps the state it was built
        // from. Passing null for items, loops or diagnostics throws from ToArray rather than
        // giving an empty list, unlike the fields argument of QuantityItem.
        Items = Array.AsReadOnly(items.ToArray());
        // Loops keep the order they arrive in. ParentIndex values point into the source entity's
        // own indexed boundary set, and this copy neither re-sorts nor re-indexes them.
        Loops = Array.AsReadOnly(loops.ToArray());
        // An empty diagnostics sequence gives an empty list, not null.
        Diagnostics = Array.AsReadOnly(diagnostics.ToArray());
        Evidence = evidence;
        DrawingKey = drawingKey;
        // Callers that omit isUsable get a record that counts as usable for rebuilding. Passing
        // false has to be done explicitly.
        IsUsable = isUsable;
    }

    /// <summary>
    /// 卷标识（<c>Guid</c> 的 <c>D</c> 十六进制格式）。
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// 卷创建时的 UTC 时间。
    /// </summary>
    public DateTime CreatedUtc { get; }

    /// <summary>
    /// 与本卷一同保存的统计请求。
    /// </summary>
    public StatisticsRequest Request { get; }

    /// <summary>
    /// 写入标记文本的原始量化条目。
    /// </summary>
    public IReadOnlyList<QuantityItem> Items { get; }

    /// <summary>
    /// 可用于重新验证标记数据的边界几何证据。
    /// </summary>
    public IReadOnlyList<AreaLoop> Loops { get; }

    /// <summary>
    /// 创建本卷时仍有效的诊断。
    /// </summary>
    public IReadOnlyList<string> Diagnostics { get; }

    /// <summary>
    /// 卷内容的 DWG 标记证据。
    /// </summary>
    public string Evidence { get; }

    /// <summary>
    /// 创建本卷时捕获的图纸归属键。
    /// </summary>
    public string DrawingKey { get; }

    /// <summary>
    /// 卷内容是否仍被视为可用于重建。
    /// </summary>
    public bool IsUsable { get; }
}

/// <summary>
/// 请求与可选详单输出都共有的规范汇总。
/// </summary>
/// <param name="Kind">请求的测量类型。</param>
/// <param name="TargetUnit">报告最终使用的单位。</param>
/// <param name="Value">求和、转换并圆整后的最终值。</param>
/// <param name="OuterPerimeter">外边界周长。</param>
/// <param name="BoundaryLength">闭合边界长度。</param>
/// <param name="DuplicateCount">被去除的重复项数量。</param>
/// <param name="Groups">最终存储状态的标量按图层或颜色分组。</param>
/// <param name="Diagnostics">范围、分组和修复跳过诊断。</param>
public sealed record QuantitySummary(
    QuantityKind Kind,
    QuantityUnit TargetUnit,
    double Value,
    double OuterPerimeter,
    double BoundaryLength,
    int DuplicateCount,
    IReadOnlyDictionary<string, double> Groups,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>
    /// 面积测量模式；默认为边界围成的有孔净面积。
    /// </summary>
    public AreaMeasureMode AreaMode { get; init; } = AreaMeasureMode.NetRegion;

    /// <summary>
    /// 仅当测量是面积且实际内外边界模式已被选中时为 True。
    /// </summary>
    public bool HasOuterPerimeter => Kind == QuantityKind.Area &&
                                     AreaMode == AreaMeasureMode.NetRegion;
}

/// <summary>
/// 一个数值及其面向显示的单位。
/// </summary>
/// <remarks>
/// <c>MetresPerUnit</c> 为 <c>null</c> 表示该单位未定义或自定义。
/// </remarks>
/// <param name="Name">单位显示名称。</param>
/// <param name="MetresPerUnit">每个单位对应的米数；为 <c>null</c> 表示未定义或自定义。</param>
public sealed record QuantityUnit(string Name, double? MetresPerUnit)
{
    /// <summary>
    /// 未定义或自定义的单位，禁止任何转换。
    /// </summary>
    public static QuantityUnit Undefined { get; } = new("图纸单位（未定义）", null);

    /// <summary>
    /// 毫米。
    /// </summary>
    public static QuantityUnit Millimetres { get; } = new("mm", 0.001);

    /// <summary>
    /// 厘米。
    /// </summary>
    public static QuantityUnit Centimetres { get; } = new("cm", 0.01);

    /// <summary>
    /// 米。
    /// </summary>
    public static QuantityUnit Metres { get; } = new("m", 1.0);

    /// <summary>
    /// 英寸。
    /// </summary>
    public static QuantityUnit Inches { get; } = new("in", 0.0254);

    /// <summary>
    /// 英尺。
    /// </summary>
    public static QuantityUnit Feet { get; } = new("ft", 0.3048);

    /// <inheritdoc />
    public override string ToString() => Name;
}
