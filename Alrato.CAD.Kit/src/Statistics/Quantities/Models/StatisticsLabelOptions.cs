/*
 * Holds the layer, text style, height, per-kind templates and orientation that one labelling
 * operation reads. Everything is fixed at construction, and the templates are copied.
 */
using System.Collections.ObjectModel;
using System.Linq;

namespace Alrato.CAD.Kit.Statistics.Quantities.Models;

/// <summary>引用拥有者提供的统计标记标注设置。</summary>
/// <remarks>标注服务只读取这份稳定值，不写回拥有统计的 WPF 或运行时对象。</remarks>
public sealed class StatisticsLabelOptions
{
    /// <summary>创建一次标记操作需要的完整标注意图。</summary>
    /// <param name="layer">标记实际所在图层名。</param>
    /// <param name="textStyle">标记实际文字样式名。</param>
    /// <param name="height">字高，单位跟随当前图纸。</param>
    /// <param name="templates">标记类型到已经归一化的模板。</param>
    /// <param name="normal">读取方向设置还原后的法线。</param>
    /// <param name="direction">读取方向设置还原后的预留参考方向。</param>
    public StatisticsLabelOptions(string layer, string textStyle, double height,
        IReadOnlyDictionary<QuantityKind, string> templates, StatisticsPoint? normal = null, StatisticsPoint? direction = null)
    {
        Layer = layer;
        TextStyle = textStyle;
        Height = height;
        // Copying into a new dictionary means later edits to the caller's dictionary do not change
        // this snapshot.
        Templates = new ReadOnlyDictionary<QuantityKind, string>(templates.ToDictionary(x => x.Key, x => x.Value));
        // With no normal given, world Z (0,0,1) is used.
        Normal = normal ?? new StatisticsPoint(0, 0, 1);
        // With no direction given, world X (1,0,0) is used.
        Direction = direction ?? new StatisticsPoint(1, 0, 0);
    }
    /// <summary>标记所在图层名。</summary>
    public string Layer { get; }
    /// <summary>标记文字样式名。</summary>
    public string TextStyle { get; }
    /// <summary>标记文字高度。</summary>
    /// <remarks>为统一图幅显示而强制 1mm 是错误语义，真实单位必须来自图纸。</remarks>
    public double Height { get; }
    /// <summary>不可变的统计标记模板快照。</summary>
    public IReadOnlyDictionary<QuantityKind, string> Templates { get; }
    /// <summary>文字沿用的法线，默认世界 Z。</summary>
    public StatisticsPoint Normal { get; }
    /// <summary>预留参考方向，已工作卡片不能静默改变旧行为。</summary>
    public StatisticsPoint Direction { get; }
}
