/*
 * An immutable dimension-style record whose constructor replaces blank or non-positive inputs with
 * the Standard defaults, with computed display, summary and tooltip texts used by the combo box
 * template.
 */
namespace Alrato.UI.CAD.DimStyles;

public sealed record CadDimStyleItem
{
    public const string StandardName = "Standard";

    public string Name { get; init; }
    /// <summary>
    /// Shown with up to two decimals in the summary, so 1.0 appears as "1" and 2.5 as "2.5".
    /// </summary>
    public double DimScale { get; init; }
    public double TextHeight { get; init; }
    public double ArrowSize { get; init; }
    public bool IsAnnotative { get; init; }
    public bool IsMissing { get; init; }

    public CadDimStyleItem(string name, double dimScale = 1.0, double textHeight = 2.5, double arrowSize = 2.5, bool isAnnotative = false, bool isMissing = false)
    {
        // Normalizes input: new CadDimStyleItem("", 0, -1) yields Name "Standard", DimScale 1.0
        // and TextHeight 2.5.
        Name = string.IsNullOrWhiteSpace(name) ? StandardName : name;
        DimScale = dimScale > 0 ? dimScale : 1.0;
        TextHeight = textHeight > 0 ? textHeight : 2.5;
        ArrowSize = arrowSize > 0 ? arrowSize : 2.5;
        IsAnnotative = isAnnotative;
        IsMissing = isMissing;
    }

    // 默认的 Standard 标注样式
    public static CadDimStyleItem Standard { get; } = new(
        StandardName,
        dimScale: 1.0,
        textHeight: 2.5,
        arrowSize: 2.5,
        isAnnotative: false,
        isMissing: false);

    // 显示文本，缺失的样式附加未加载前缀
    public string DisplayText => IsMissing ? $"[未加载] {Name}" : Name;

    // 摘要描述，用于在下拉框右侧显示关键数据
    public string SummaryText => $"比例: {DimScale:0.##} | 字高: {TextHeight:0.##}";

    // Tooltip 描述内容
    public string DetailsText => IsMissing
        ? $"标注样式：{Name}\n当前图纸中不存在，保留原配置名称。"
        : $"标注样式：{Name}\n比例：{DimScale:0.###}\n字高（图纸单位）：{TextHeight:0.###}\n箭头尺寸（图纸单位）：{ArrowSize:0.###}\n注释性：{(IsAnnotative ? "是" : "否")}";

    /// <summary>
    /// Returns DisplayText, so a missing style turned into text shows the prefix.
    /// </summary>
    public override string ToString() => DisplayText;
}
