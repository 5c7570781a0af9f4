/*
 * Bundles a viewport's name, its model-to-paper projection and its paper-space clip outline into
 * one object that only code in the same assembly can construct.
 */
namespace Alrato.CAD.Kit.Layouts.Viewports.Models;
/// <summary>已经准备好的视口摆放结果。</summary>
public sealed class ViewportPlacement
{
  /// <summary>视口名称。</summary>
  public string Name { get; }

  /// <summary>投影关系。</summary>
  public ViewportProjection Projection { get; }

  /// <summary>图纸空间剪裁边界。</summary>
  public IReadOnlyList<ViewportPoint> ClipPoints { get; }

  /// <summary>创建视口摆放结果。</summary>
  /// <param name="name">视口名称。</param>
  /// <param name="projection">投影关系。</param>
  /// <param name="clip">图纸空间剪裁边界。</param>
  internal ViewportPlacement(
    string name,
    ViewportProjection projection,
    IEnumerable<ViewportPoint> clip)
  {
    Name = name;
    Projection = projection;
    // The clip sequence is copied once here, so later changes to the caller's collection do not
    // reach ClipPoints.
    ClipPoints = Array.AsReadOnly(clip.ToArray());
  }
}
