/*
 * An immutable layer entry that holds one layer's name, colour, state flags, linetype and source
 * document token, plus display strings built from those fields. The constructor replaces a null
 * name, colour or linetype with a default. CreateMissing builds the placeholder used for names
 * absent from the drawing, and each display property treats that placeholder as its own case.
 */
using System.Collections.Generic;
using System.Windows.Media;
using Alrato.UI.CAD.Values;

namespace Alrato.UI.CAD.Layers;

/// <summary>
/// As a record, two items with equal fields compare as equal, and collection lookups such as Remove
/// rely on that.
/// </summary>
public sealed record CadLayerItem
{
    public string Name { get; init; }
    public CadColorValue Color { get; init; }
    public bool IsOff { get; init; }
    public bool IsFrozen { get; init; }
    public bool IsLocked { get; init; }
    public bool IsPlottable { get; init; }
    public string LinetypeName { get; init; }
    public nint DocumentToken { get; init; }
    public bool IsMissing { get; init; }

    public CadLayerItem(string name, CadColorValue color, bool isOff = false, bool isFrozen = false, bool isLocked = false, bool isPlottable = true, string linetypeName = "Continuous", nint documentToken = 0, bool isMissing = false)
    {
        Name = name ?? string.Empty;
        Color = color ?? CadColorValue.ByLayer;
        IsOff = isOff;
        IsFrozen = isFrozen;
        IsLocked = isLocked;
        IsPlottable = isPlottable;
        LinetypeName = linetypeName ?? "Continuous";
        DocumentToken = documentToken;
        IsMissing = isMissing;
    }

    /// <summary>
    /// Placeholder for a name not in the drawing: colour from ACI index 7, other flags left at
    /// their defaults, and IsMissing set.
    /// </summary>
    public static CadLayerItem CreateMissing(string layerName)
    {
        return new CadLayerItem(
            name: layerName,
            color: CadColorValue.FromAci(7),
            isMissing: true
        );
    }

    /// <summary>
    /// Adds a missing-marker prefix for placeholders; ToString returns this text too.
    /// </summary>
    public string DisplayText => IsMissing ? $"[缺失] {Name}" : Name;

    /// <summary>
    /// Compact form: the on/off and frozen/thawed marks always appear, and the lock mark only when
    /// locked, so an item that is off, thawed and locked gives "关/解/锁".
    /// </summary>
    public string StatusText => $"{(IsOff ? "关" : "开")}/{(IsFrozen ? "冻" : "解")}{(IsLocked ? "/锁" : "")}";
    
    public string StatusSummary
    {
        get
        {
            if (IsMissing)
                return "缺失";

            var statuses = new List<string>();
            if (IsOff) statuses.Add("关闭");
            if (IsFrozen) statuses.Add("冻结");
            if (IsLocked) statuses.Add("锁定");
            if (!IsPlottable) statuses.Add("不打印");

            // Lists only the conditions that apply, so an item that is off and not plottable gives
            // "关闭 · 不打印"; with none, a single normal label is returned.
            return statuses.Count == 0 ? "正常" : string.Join(" · ", statuses);
        }
    }

    public string DetailsText
    {
        get
        {
            if (IsMissing)
                return $"图层：{Name}\n当前图纸中不存在，保留原配置名称。";

            return $"图层：{Name}\n" +
                   $"状态：{(IsOff ? "关闭" : "开启")} / {(IsFrozen ? "冻结" : "解冻")} / {(IsLocked ? "锁定" : "未锁定")}\n" +
                   $"打印：{(IsPlottable ? "是" : "否")}\n" +
                   $"线型：{LinetypeName}\n" +
                   $"颜色：{Color.ToSemanticString()}";
        }
    }

    /// <summary>
    /// Recomputed on each read; the combo box template binds it to the swatch background.
    /// </summary>
    public SolidColorBrush DisplayBrush => Color.ToDisplayBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));
    public override string ToString() => DisplayText;
}
