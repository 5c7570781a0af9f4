namespace Alrato.CAD.Kit.Layouts.Viewports.Models;
/// <summary>视口写入选项。默认使用图层 0 并锁定视口。</summary>
public sealed record ViewportWriteOptions
{
  /// <summary>目标图层。</summary>
  public string? LayerName { get; init; } = "0";

  /// <summary>目标图层不存在时是否创建。</summary>
  public bool CreateLayer { get; init; }

  /// <summary>新建图层是否可输出。</summary>
  public bool NewLayerPlottable { get; init; }

  /// <summary>是否锁定视口。</summary>
  public bool Locked { get; init; } = true;
}
