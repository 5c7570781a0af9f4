namespace Alrato.CAD.Kit.Layouts.Viewports.Models;
/// <summary>一组用于求边界的点。</summary>
/// <param name="name">名称。</param>
/// <param name="points">参与计算的点。</param>
/// <param name="clip">是否作为剪裁参考。</param>
public sealed class ViewportRange(
  string name,
  IEnumerable<ViewportPoint> points,
  bool clip)
{
  /// <summary>用于求边界的点。</summary>
  public IReadOnlyList<ViewportPoint> Points { get; } =
    Array.AsReadOnly((points ?? throw new ArgumentNullException(nameof(points))).ToArray());

  /// <summary>是否作为剪裁参考。</summary>
  public bool Clip { get; } = clip;

  /// <summary>名称。</summary>
  public string Name { get; } = name ?? string.Empty;
}
