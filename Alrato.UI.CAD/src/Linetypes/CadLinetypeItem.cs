/*
 * Holds one linetype entry as an immutable record: its name, description, signed dash pattern and
 * whether it is a placeholder for a name absent from the drawing, plus display strings built from
 * these.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Alrato.UI.CAD.Linetypes;

/// <summary>
/// CAD 线型条目
/// </summary>
public sealed record CadLinetypeItem
{
    public const string ByLayerName = "ByLayer";
    public const string ByBlockName = "ByBlock";
    public const string ContinuousName = "Continuous";

    public string Name { get; init; }

    public string Description { get; init; }

    // 逻辑判断
    public bool IsByLayer => Name.Equals(ByLayerName, StringComparison.OrdinalIgnoreCase);
    public bool IsByBlock => Name.Equals(ByBlockName, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// All three name checks ignore case, so "continuous" counts as Continuous.
    /// </summary>
    public bool IsContinuous => Name.Equals(ContinuousName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 线型虚线与空格序列。
    /// 正数（> 0）代表实线/长线；
    /// 负数（&lt; 0）代表间距/空白。
    /// </summary>
    public IReadOnlyList<double> PatternSegments { get; init; }

    /// <summary>
    /// 是否为不存在于图纸、用于预留保存的占位符
    /// </summary>
    public bool IsMissing { get; init; }

    // UI 友好型格式化文本
    public string DisplayText => IsMissing ? $"[未加载] {Name}" : Name;

    public string DetailsText => IsMissing
        ? $"线型：{Name}\n未在当前图纸加载，保留原配置名称。"
        : $"线型：{Name}\n说明：{Description}";

    public CadLinetypeItem(string name, string description = "", IEnumerable<double> patternSegments = null,
        bool isMissing = false)
    {
        // A null name becomes Continuous and a null description becomes empty. Segments are copied
        // into a new list behind a read-only wrapper, or become an empty array when null, so
        // PatternSegments is never null.
        Name = name ?? ContinuousName;
        Description = description ?? string.Empty;
        PatternSegments = patternSegments != null
            ? new ReadOnlyCollection<double>(new List<double>(patternSegments))
            : Array.Empty<double>();
        IsMissing = isMissing;
    }

    // 预定义常见内置项
    public static CadLinetypeItem ByLayer { get; } = new(ByLayerName, "随层", isMissing: false);
    /// <summary>
    /// These are shared instances, and the snapshot provider adds the same ByLayer and ByBlock
    /// objects on every read.
    /// </summary>
    public static CadLinetypeItem ByBlock { get; } = new(ByBlockName, "随块", isMissing: false);
    public static CadLinetypeItem Continuous { get; } = new(ContinuousName, "实线 (Solid)", isMissing: false);
}
