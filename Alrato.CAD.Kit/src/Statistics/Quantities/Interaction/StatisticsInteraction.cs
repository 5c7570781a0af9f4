using Alrato.CAD.Kit.Statistics.Quantities.Models;

namespace Alrato.CAD.Kit.Statistics.Quantities.Interaction;

/// <summary>面板启动前从 CAD 主线程采集的不可变资料。</summary>
/// <param name="Tolerance">图纸半线性公差；只能解释一次交互期采集值。</param>
/// <param name="Layers">有效图层名快照。</param>
/// <param name="Styles">文字样式名快照。</param>
/// <param name="CurrentLayer">面板启动前的当前图层。</param>
/// <param name="CurrentStyle">面板启动前的当前文字样式。</param>
/// <param name="StaleIds">资料采集时已失效的工作卡标识。</param>
/// <param name="Declaration">点取或手绘专属声明。</param>
internal sealed record StatisticsResources(QuantityUnit DrawingUnit, double Tolerance,
    string[] Layers, string[] Styles, string CurrentLayer, string CurrentStyle,
    IReadOnlyList<string> StaleIds, string Declaration = "");
/// <summary>CAD 主线程采集的不可变面板输入快照。</summary>
/// <param name="Kind">选定类型。</param>
/// <param name="Input">选定来源。</param>
/// <param name="Options">统计选项。</param>
/// <param name="IncludeNested">块内是否深入块。</param>
/// <param name="ReferenceHandle">INSERT 句柄。</param>
/// <param name="Tags">属性标签。</param>
/// <param name="Properties">动态属性名。</param>
internal sealed record StatisticsCapture(QuantityKind Kind, string Input, QuantityOptions Options,
    bool IncludeNested, string ReferenceHandle, IReadOnlyList<string> Tags, IReadOnlyList<string> Properties,
    AreaMeasureMode AreaMode = AreaMeasureMode.NetRegion);
